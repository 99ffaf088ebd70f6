// What the loader and the game do on the host's machine, over the stand-ins: the loader adds the
// plug-in; the game sets up its scene (the network as host, the moons, the terminal, a building
// with AI nodes and a wall, the local player inside it) and then runs frames while the typed
// commands play the player. Nothing of the mod is built here: the Wraith comes through the game's
// spawning.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using WraithMod;
using Object = UnityEngine.Object;

/// <summary>
/// Builds the scene once in its constructor and then acts as a console front end. Do turns one
/// typed line into changes to the player, the items, the network or the terminal. Wait is the only
/// thing that advances time, and after every step it reports what changed in each Wraith and in the
/// player's health. Wraiths are found through WraithAI.Instances at each step, so nothing here
/// holds them except _last.
/// </summary>
public class Game
{
    /// <summary>
    /// The length of every step: Wait(1) runs 50 of them, and a walk's 60-second cap is 3000.
    /// </summary>
    public const float Frame = 0.02f;
    /// <summary>
    /// Printed for an unknown verb and whenever a command's arguments are missing or malformed.
    /// </summary>
    const string Usage = "Commands: enemies MOON | land MOON | walk X Y Z | sprint X Y Z | tp X Y Z | jump | talk LEVEL SECONDS"
        + " | use horn|toy|whoopie|boombox|radar [pocket] | noise X Y Z RANGE LOUDNESS ID | light on|off | helmet on|off"
        + " | look X Y Z | wait SECONDS | status | scan | type TEXT | save | reload | quit";

    public readonly PlayerControllerB Player;
    public readonly FlashlightItem Flashlight;
    public readonly Dictionary<string, GrabbableObject> Items = new Dictionary<string, GrabbableObject>();
    public Terminal Terminal;
    /// <summary>
    /// For each Wraith, its behaviour state index and the count of one-shot sounds on its "Sfx"
    /// source at the last step, so that Wait reports only changes. A Wraith seen for the first time
    /// is recorded without a report.
    /// </summary>
    readonly Dictionary<WraithAI, (int state, int shrieks)> _last = new Dictionary<WraithAI, (int, int)>();
    /// <summary>
    /// _lastHealth holds the health at the previous step. _round is pre-incremented on each
    /// landing, so the first LoadNewLevel gets 1.
    /// </summary>
    int _lastHealth = 100, _round;

    public Game()
    {
        // The loader adds the plug-in to its manager object.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // Added first so that its Awake sets NetworkManager.Singleton, through which StartHost is
        // called below.
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        // Each run is a new save file.
        ES3.DeleteFile(network.currentSaveFileName);
        // The main menu's first frame runs GameNetworkManager.Start; then the player hosts.
        Time.Step(Frame);
        NetworkManager.Singleton.StartHost();

        // The building: AI nodes every 6 m, and a wall across part of it.
        for (int x = 0; x <= 48; x += 6)
            for (int z = 0; z <= 24; z += 6)
                new GameObject("AINode") { tag = "AINode" }.transform.position = new Vector3(x, 0f, z);
        // The loops above give a 9 by 5 grid of nodes, with x from 0 to 48 and z from 0 to 24.
        // This wall is 0.4 m thick at x = 27, between node columns 24 and 30, and spans z from -3
        // to 15 and y from 0 to 4. It divides the node rows at z 0, 6 and 12, while the rows at 18
        // and 24 pass around its end.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "Wall";
        wall.layer = 8;
        wall.transform.position = new Vector3(27f, 2f, 6f);
        wall.transform.localScale = new Vector3(0.4f, 4f, 18f);

        // The player starts at the world origin, which is also a node's position, with the camera
        // at 1.6 m and the helmet light off.
        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        Player.isInsideFactory = true;
        Player.gameplayCamera = Child<Camera>(Player.transform, "Camera", new Vector3(0f, 1.6f, 0f));
        Player.helmetLight = Child<Light>(Player.transform, "HelmetLight", new Vector3(0f, 1.7f, 0.1f));
        Player.helmetLight.enabled = false;
        // The flashlight is a child of the player, so it follows every walk and tp. It gets its
        // bulb light before ItemActivate(false) leaves it off at the start, and it is then made
        // the held item.
        Flashlight = Child<FlashlightItem>(Player.transform, "Flashlight", new Vector3(0.3f, 1.2f, 0.3f));
        Flashlight.flashlightBulb = Flashlight.gameObject.AddComponent<Light>();
        Flashlight.ItemActivate(false);
        Player.currentlyHeldObjectServer = Flashlight;
        network.localPlayerController = Player;
        // The other items have no parent and stay at the origin until "use" moves one to the
        // player. They are keyed by the lower-case word that "use" looks up. Only the toy gets its
        // own range and loudness, 25 and 0.6; the horn keeps whatever NoisemakerProp sets.
        var horn = Child<NoisemakerProp>(null, "Horn", Vector3.zero);
        var toy = Child<NoisemakerProp>(null, "Toy", Vector3.zero);
        toy.noiseRange = 25f;
        toy.noiseLoudness = 0.6f;
        Items["horn"] = horn;
        Items["toy"] = toy;
        Items["whoopie"] = Child<WhoopieCushionItem>(null, "WhoopieCushion", Vector3.zero);
        Items["boombox"] = Child<BoomboxItem>(null, "Boombox", Vector3.zero);
        Items["radar"] = Child<RadarBoosterItem>(null, "RadarBooster", Vector3.zero);

        // Scene objects get their fields before they wake.
        var round = new GameObject("StartOfRound");
        // Built inactive so that AddComponent does not wake it. Its levels, player list and camera
        // are set first, and SetActive(true) then sends Awake with them in place.
        round.SetActive(false);
        var start = round.AddComponent<StartOfRound>();
        start.levels = new[] { Moon("41 Experimentation", 4), Moon("56 Vow", 2), Moon("85 Rend", 4), Moon("8 Titan", 6) };
        start.allPlayerScripts = new[] { Player };
        start.activeCamera = Player.gameplayCamera;
        round.SetActive(true);
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        NewTerminal();
        // This step sends Start to everything added since the first step, before any command runs.
        Time.Step(Frame);
    }

    /// <summary>
    /// SetParent with worldPositionStays false makes localPosition relative to the parent; with a
    /// null parent it is a world position. The component is added last, so when it wakes it is
    /// already in place.
    /// </summary>
    static T Child<T>(Transform parent, string name, Vector3 localPosition) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// One moon asset for StartOfRound.levels; power goes into maxEnemyPowerCount, from 2 for Vow
    /// up to 6 for Titan.
    /// </summary>
    static SelectableLevel Moon(string planetName, int power)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = planetName;
        level.maxEnemyPowerCount = power;
        return level;
    }

    // The terminal as the game's scene has it: the INFO verb and one creature file of its own.
    void NewTerminal()
    {
        var info = ScriptableObject.CreateInstance<TerminalKeyword>();
        info.word = "info";
        info.isVerb = true;
        var lurker = ScriptableObject.CreateInstance<TerminalKeyword>();
        lurker.word = "lurker";
        lurker.defaultVerb = info;
        var file = ScriptableObject.CreateInstance<TerminalNode>();
        file.creatureName = "Lurker";
        file.creatureFileID = 0;
        file.displayText = "LURKER\n\nA creature of the example's own bestiary.\n\n";
        // The info verb's single compatible noun pairs the lurker keyword with this file, and
        // lurker names info as its default verb.
        info.compatibleNouns = new[] { new CompatibleNoun(lurker, file) };
        var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        nodes.allKeywords = new[] { info, lurker };

        var go = new GameObject("Terminal");
        // The object stays inactive until its keyword list and enemy file are set, so the terminal
        // wakes with both already there.
        go.SetActive(false);
        Terminal = go.AddComponent<Terminal>();
        Terminal.terminalNodes = nodes;
        Terminal.enemyFiles.Add(file);
        go.SetActive(true);
    }

    /// <summary>
    /// Returns false only for quit, telling the caller to stop; a blank line does nothing and
    /// returns true. Missing arguments, unparsable numbers and unknown items or moons all end in
    /// the catch below and print Usage. Other exceptions leave the method.
    /// </summary>
    public bool Do(string line)
    {
        string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        try
        {
            switch (a[0].ToLowerInvariant())
            {
                case "quit":
                    return false;
                case "enemies":
                    // FindMoon throws KeyNotFoundException for an unknown name, which the catch
                    // turns into Usage.
                    var level = FindMoon(a[1]);
                    Console.WriteLine(level.PlanetName + ": " + (level.Enemies.Count == 0 ? "no indoor enemies"
                        : string.Join(", ", level.Enemies.Select(e => e.enemyType.enemyName + " (rarity " + e.rarity + ")"))));
                    break;
                case "land":
                    // Clearing _last drops the states recorded for earlier Wraiths, so a Wraith
                    // spawned here is first recorded silently by Wait.
                    RoundManager.Instance.LoadNewLevel(++_round, FindMoon(a[1]));
                    _last.Clear();
                    Console.WriteLine("Landed on " + RoundManager.Instance.currentLevel.PlanetName + "; spawned: "
                        + (RoundManager.Instance.SpawnedEnemies.Count == 0 ? "nothing" : string.Join(", ", RoundManager.Instance.SpawnedEnemies.Select(e => e.enemyType.enemyName))));
                    // One step after landing lets the spawned enemies get Start and a first Update
                    // before the next command.
                    Wait(Frame);
                    break;
                case "walk":
                case "sprint":
                    Player.isSprinting = a[0] == "sprint";
                    Player.walkTarget = Vec(a, 1);
                    // The walk ends when walkTarget becomes null or after 60 simulated seconds,
                    // whichever comes first. Clearing walkTarget after the loop stops a walk that
                    // timed out.
                    for (float t = 0f; Player.walkTarget != null && t < 60f; t += Frame) Wait(Frame);
                    Player.walkTarget = null;
                    Console.WriteLine("You are at " + Player.transform.position);
                    break;
                case "tp":
                    Player.transform.position = Vec(a, 1);
                    Console.WriteLine("You are at " + Player.transform.position);
                    break;
                case "jump":
                    Player.Jump();
                    Wait(1f);
                    break;
                case "talk":
                    // The amplitude stays at LEVEL for every step of SECONDS and drops to 0
                    // afterwards; "talk 0.5 2" holds 0.5 for 100 steps.
                    Player.voicePlayerState.Amplitude = Num(a[1]);
                    Wait(Num(a[2]));
                    Player.voicePlayerState.Amplitude = 0f;
                    break;
                case "use":
                    var item = Items[a[1].ToLowerInvariant()];
                    // The item is moved to the player first, so that whatever it does happens at
                    // the player's position.
                    item.transform.position = Player.transform.position;
                    // Only an exact third word "pocket" marks the item pocketed; anything else
                    // leaves it unpocketed.
                    item.isPocketed = a.Length > 2 && a[2] == "pocket";
                    // A boombox that is playing gets ItemActivate(false), so "use boombox" toggles
                    // it; every other item always gets true.
                    item.ItemActivate(!(item is BoomboxItem box && box.isPlayingMusic));
                    Console.WriteLine("Used the " + a[1] + (item is BoomboxItem b2 ? (b2.isPlayingMusic ? ": playing" : ": stopped") : ""));
                    Wait(Frame);
                    break;
                case "noise":
                    // The position comes from words 1 to 3, the range from word 4, the loudness
                    // from word 5 and the ID from word 6. The other two arguments are fixed at 0
                    // and false.
                    RoundManager.Instance.PlayAudibleNoise(Vec(a, 1), Num(a[4]), Num(a[5]), 0, false, int.Parse(a[6], CultureInfo.InvariantCulture));
                    Wait(Frame);
                    break;
                case "light":
                    Flashlight.ItemActivate(On(a[1]));
                    Wait(Frame);
                    break;
                case "helmet":
                    Player.helmetLight.enabled = On(a[1]);
                    Wait(Frame);
                    break;
                case "look":
                    var cam = Player.gameplayCamera.transform;
                    // Turns the camera to face the point from the camera's own world position, 1.6
                    // m above the player's.
                    cam.rotation = Quaternion.LookRotation(Vec(a, 1) - cam.position, Vector3.up);
                    Wait(Frame);
                    break;
                case "wait":
                    Wait(Num(a[1]));
                    break;
                case "status":
                    // Source uses Single, so a Wraith without exactly one "Whisper" source throws
                    // an exception that the catch below does not take.
                    foreach (var w in WraithAI.Instances)
                    {
                        var whisper = Source(w, "Whisper");
                        Console.WriteLine("Wraith #" + w.NetworkObjectId + ": " + w.currentBehaviourState.name + " at " + w.transform.position
                            + ", " + (w.GetComponentInChildren<Renderer>(true).enabled ? "visible" : "hidden")
                            + FormattableString.Invariant($", whisper {whisper.volume:F2} at pitch {whisper.pitch:F2}, eye light {w.GetComponentInChildren<Light>(true).intensity:F0} lm"));
                    }
                    if (WraithAI.Instances.Count == 0) Console.WriteLine("No Wraith here");
                    Console.WriteLine("You: at " + Player.transform.position + ", health " + Player.health + (Player.isPlayerDead ? ", dead" : ", alive"));
                    break;
                case "scan":
                    var found = HUDManager.Instance.PingScan();
                    Console.WriteLine("Scan: " + (found.Count == 0 ? "nothing" : string.Join(", ", found)));
                    break;
                case "type":
                    // The words after "type" are joined with single spaces, so runs of spaces in
                    // the text collapse.
                    Console.WriteLine(Terminal.Submit(string.Join(" ", a.Skip(1))).TrimEnd());
                    break;
                case "save":
                    GameNetworkManager.Instance.SaveGameValues();
                    Console.WriteLine("Saved to " + GameNetworkManager.Instance.currentSaveFileName);
                    break;
                case "reload":
                    Object.Destroy(Terminal.gameObject);
                    NewTerminal();
                    Wait(Frame);
                    Console.WriteLine("The game started again from " + GameNetworkManager.Instance.currentSaveFileName);
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is OverflowException)
        {
            Console.WriteLine(Usage);
        }
        return true;
    }

    // Time passes frame by frame; a Wraith's change of state, its shriek and a hit on the player
    // are told.
    public void Wait(float seconds)
    {
        // The 0.0001 s margin keeps float sums from adding a step. Wait(0.02) runs one step,
        // because afterwards t is 0.02, which is not below 0.0199; Wait(1) runs 50 steps rather
        // than 51.
        for (float t = 0f; t < seconds - 0.0001f; t += Frame)
        {
            Time.Step(Frame);
            foreach (var w in WraithAI.Instances)
            {
                // A shriek is counted as a new one-shot on the Wraith's "Sfx" source since the
                // previous step.
                int shrieks = Source(w, "Sfx").oneShots.Count;
                if (_last.TryGetValue(w, out var last))
                {
                    if (last.state != w.currentBehaviourStateIndex)
                        Console.WriteLine("Wraith #" + w.NetworkObjectId + ": " + w.enemyBehaviourStates[last.state].name + " -> " + w.currentBehaviourState.name);
                    if (shrieks > last.shrieks) Console.WriteLine("Wraith #" + w.NetworkObjectId + " shrieks");
                }
                // Stored after the comparison, so each step is compared only with the one before
                // it.
                _last[w] = (w.currentBehaviourStateIndex, shrieks);
            }
            // Any drop since the previous step is reported; several hits within one step show as a
            // single report.
            if (Player.health < _lastHealth)
                Console.WriteLine("You were hit: health " + Player.health + (Player.isPlayerDead ? ", dead" : ""));
            _lastHealth = Player.health;
        }
    }

    // A moon by its name without the number, in any case: "vow" is "56 Vow".
    SelectableLevel FindMoon(string name) =>
        StartOfRound.Instance.levels.FirstOrDefault(l => WraithEnemy.MoonName(l).Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException(name);

    // One of the audio sources a Wraith makes for itself: "Whisper" or "Sfx".
    public static AudioSource Source(WraithAI w, string name) =>
        w.GetComponentsInChildren<AudioSource>(true).Single(s => s.name == name);

    /// <summary>
    /// InvariantCulture makes "1.5" parse the same on every locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads three numbers starting at word i: "walk 10 0 6" gives (10, 0, 6), and fewer words
    /// throw IndexOutOfRangeException.
    /// </summary>
    static Vector3 Vec(string[] a, int i) => new Vector3(Num(a[i]), Num(a[i + 1]), Num(a[i + 2]));
    /// <summary>
    /// Only lower-case "on" and "off" are accepted; anything else throws FormatException, which Do
    /// turns into Usage.
    /// </summary>
    static bool On(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException();
}
