/*
 * Checks the mod as the game host loads it: the logged load line, the config file's values and
 * setting count, and the Wraith's entry in the terminal. It also checks that landing on a listed
 * moon spawns a networked Wraith with its model and scan node, which starts drifting and is gone
 * after the next landing. Finally it checks how SpawnMoons settings become per-moon rarities. The
 * tests share World's static state and output, so each one matches only the output that follows a
 * mark it takes before its own steps.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using WraithMod;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadsAsTheLoaderLoadsIt()
    {
        var game = World.Host;
        Assert.Contains("[Info   :Wraith] Wraith 1.0.2 loaded", World.Output);
        // The value edited in the file is the one used; the file now holds every setting.
        Assert.Equal(0.5f, Plugin.WhisperVolume.Value);
        string cfg = File.ReadAllText(World.ConfigPath);
        // Counts lines that begin with a word followed by " = ", so each setting written to the
        // file counts once.
        Assert.Equal(24, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("WhisperVolume = 0.5", cfg);
        Assert.Contains("EyeLightLumens = 120", cfg);
        // The patches run: the terminal the game woke holds the Wraith's file.
        Assert.Contains(game.Terminal.enemyFiles, f => f.creatureName == "Wraith");
    }

    [Fact]
    public void LandingOnANamedMoonSpawnsTheWraithThroughTheGamesSpawning()
    {
        World.Do();
        var prefab = WraithEnemy.WraithType.enemyPrefab;
        Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(prefab));
        Assert.Equal(Plugin.PowerLevel.Value, WraithEnemy.WraithType.PowerLevel);

        int mark = World.Output.Length;
        var w = World.Fresh("Vow");
        Assert.Single(WraithAI.Instances);
        Assert.NotNull(w.GetComponent<NetworkObject>());
        Assert.NotNull(w.transform.Find("WraithModel"));
        Assert.NotNull(w.GetComponentInChildren<ScanNodeProperties>(true));
        Assert.Same(WraithEnemy.WraithType, w.enemyType);
        Assert.Matches(@"Wraith spawned at \(.+\) \(owner: True\)", World.Output.Substring(mark));
        Vector3 start = w.transform.position;
        World.Do("tp 0 50 0", "wait 2");
        Assert.Equal("Drift", World.State(w));
        Assert.True(Vector3.Distance(start, w.transform.position) > 1f);

        World.Do("land Experimentation");
        Assert.Empty(WraithAI.Instances);
    }

    // Each moon's Wraith rarity after a session starts with that setting, or null where it isn't listed.
    static int?[] Rarities(string setting, params string[] moons)
    {
        // Swaps in the setting and a new StartOfRound, then puts both back so later tests see the
        // old values, and reads each level's Enemies list once the component has woken.
        string old = Plugin.SpawnMoons.Value;
        var previous = StartOfRound.Instance;
        Plugin.SpawnMoons.Value = setting;
        var levels = moons.Select(m => { var l = ScriptableObject.CreateInstance<SelectableLevel>(); l.PlanetName = m; return l; }).ToArray();
        // Twice, as when a second session starts: the Wraith is still listed once.
        for (int i = 0; i < 2; i++)
        {
            var go = new GameObject("StartOfRound");
            // The object starts inactive so that levels is assigned before SetActive(true) wakes
            // the component.
            go.SetActive(false);
            go.AddComponent<StartOfRound>().levels = levels;
            go.SetActive(true);
            Object.Destroy(go);
        }
        // Restored because building the component may replace the shared instance.
        StartOfRound.Instance = previous;
        Plugin.SpawnMoons.Value = old;
        return levels.Select(l => (int?)l.Enemies.SingleOrDefault(e => e.enemyType == WraithEnemy.WraithType)?.rarity).ToArray();
    }

    [Fact]
    public void SpawningMoonsRules()
    {
        World.Do();
        string[] moons = { "56 Vow", "85 Rend", "8 Titan", "Gordion" };
        // Names match regardless of case and of the moon's leading number: "vow:30, REND" gives
        // Vow 30 and Rend 20 (a name with no number takes 20), and Titan and Gordion get nothing.
        Assert.Equal(new int?[] { 30, 20, null, null }, Rarities("vow:30, REND", moons));
        // An All entry covers every moon that is not named, Gordion included, while a named moon
        // keeps its own rarity.
        Assert.Equal(new int?[] { 30, 25, 25, 25 }, Rarities("Vow:30,All:25", moons));
        Assert.Equal(new int?[] { 20, 20, 20, 20 }, Rarities("All", moons));
        // An empty setting lists the Wraith on no moon.
        Assert.Equal(new int?[] { null, null, null, null }, Rarities("", moons));
    }
}
