using System;
using System.IO;
using System.Linq;
using UnityEngine;
using WraithMod;
using Xunit;

// One game per test run, as the loader loads the plug-in once (a second PatchAll would patch twice).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "CalteZa.Wraith.cfg");
    static readonly StringWriter Log = new StringWriter();
    static Game _game;

    public static Game Host
    {
        get
        {
            if (_game != null) return _game;
            // A user's edit, made before the game starts.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Sound]\nWhisperVolume = 0.5\n");
            Console.SetOut(Log);
            return _game = new Game();
        }
    }

    public static string Output => Log.ToString();

    // A new round on the moon, the player alive and still at the origin, looking along +Z, silent
    // and with both lights off; returns the first Wraith.
    public static WraithAI Fresh(string moon = "Vow")
    {
        var g = Host;
        var p = g.Player;
        // Landing with the player out of reach and the boombox off, so that neither the last
        // round's Wraith nor one spawned beside the origin hears or reaches it.
        g.Items["boombox"].ItemActivate(false);
        Do("tp 0 50 0", "land " + moon);
        p.health = 100;
        p.isPlayerDead = false;
        p.isPlayerControlled = true;
        p.sprintMeter = 1f;
        p.externalForces = Vector3.zero;
        p.voicePlayerState.Amplitude = 0f;
        Do("light off", "helmet off");
        p.gameplayCamera.transform.rotation = Quaternion.identity;
        p.transform.position = Vector3.zero;
        return WraithAI.Instances.FirstOrDefault();
    }

    public static void Do(params string[] commands)
    {
        var host = Host;
        foreach (string c in commands) host.Do(c);
    }

    // Frames pass until the condition holds, for at most that long.
    public static bool Until(Func<bool> condition, float seconds)
    {
        for (float t = 0f; t < seconds; t += Game.Frame)
        {
            if (condition()) return true;
            Host.Wait(Game.Frame);
        }
        return condition();
    }

    // A fresh round with its first Wraith put at that point.
    public static WraithAI FreshAt(float x, float y, float z)
    {
        var w = Fresh();
        w.transform.position = new Vector3(x, y, z);
        return w;
    }

    public static string State(WraithAI w) => w.currentBehaviourState.name;
}
