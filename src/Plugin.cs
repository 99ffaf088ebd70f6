/*
 * A BepInEx plugin that creates the mod's settings and applies its Harmony patches. When Unity
 * calls Awake, it stores itself and its logger in static fields, binds every setting from the
 * config file, and then patches. Other code reads these settings through the static ConfigEntry
 * fields, so the entries exist only after Awake has run. The binding happens before PatchAll, so
 * code that patches reach can already find every entry.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WraithMod
{
    /// <summary>
    /// BepInEx loads the class through this attribute, using the constants below as the plugin's
    /// id, display name and version.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "CalteZa.Wraith";
        public const string Name = "Wraith";
        public const string Version = "1.0.2";

        /// <summary>
        /// Filled in Awake. Before that it is null, so any logging from other classes depends on
        /// Awake having run.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// Holds the single loaded plugin object. It is assigned in Awake and never cleared.
        /// </summary>
        public static Plugin Instance;

        /// <summary>
        /// Raw text in a comma-separated name:rarity format. This class only stores it and does not
        /// parse or check it.
        /// </summary>
        public static ConfigEntry<string> SpawnMoons;
        public static ConfigEntry<int> SpawnRarity;
        public static ConfigEntry<float> PowerLevel;
        public static ConfigEntry<int> Damage;
        public static ConfigEntry<float> CloseHearingRange;
        public static ConfigEntry<float> TouchSenseRange;
        public static ConfigEntry<float> VanishDistance;
        public static ConfigEntry<float> JumpNoiseRange;
        public static ConfigEntry<float> ItemNoiseRange;
        public static ConfigEntry<float> HuntSpeed;
        public static ConfigEntry<float> DriftSpeed;
        public static ConfigEntry<float> FleeSpeed;
        public static ConfigEntry<float> FleeSeconds;
        public static ConfigEntry<float> HearingMultiplier;
        public static ConfigEntry<bool> VoiceSteadyDetection;
        public static ConfigEntry<float> VoiceSpikeRangeMultiplier;
        public static ConfigEntry<float> VoiceThreshold;
        public static ConfigEntry<float> VoiceSteadyRange;
        public static ConfigEntry<float> FlashlightRange;
        public static ConfigEntry<float> FlashlightAngle;
        public static ConfigEntry<float> WhisperVolume;
        public static ConfigEntry<float> WhisperRange;
        public static ConfigEntry<float> EyeBrightness;
        public static ConfigEntry<float> EyeLightLumens;


        /// <summary>
        /// Unity calls this once when the plugin object wakes. Each Bind call creates a setting
        /// under a section and key with the default shown, or loads the value already in the config
        /// file. Callers read the live value through .Value when they need it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Just a config carrier; don't let it show up in the hierarchy.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // The default text is only a starting value. If the config file already has an entry
            // for Spawning/Moons, that entry is used.
            SpawnMoons = Config.Bind("Spawning", "Moons",
                "Vow:30,Offense:20,Adamance:40,Rend:15,Titan:10,Embrion:50",
                "Moons the Wraith can spawn on, comma-separated, each with an optional rarity: Vow:30,Rend:15. A name without a rarity uses the Rarity setting below. All (or All:25) means every other moon. Empty = it never spawns on its own. The host's setting is the one that counts.");
            SpawnRarity = Config.Bind("Spawning", "Rarity", 20,
                "Default spawn weight for moons listed without their own rarity (vanilla enemies are roughly 1-100).");
            PowerLevel = Config.Bind("Spawning", "PowerLevel", 2f,
                "How much of the moon's indoor enemy budget one Wraith uses.");
            Damage = Config.Bind("Behaviour", "Damage", 45, "Damage per hit. A hit that would leave you at 0 kills.");
            CloseHearingRange = Config.Bind("Behaviour", "CloseHearingRange", 8f, "Within this distance (m) it also hears normal walking steps. Further away only sprinting carries.");
            TouchSenseRange = Config.Bind("Behaviour", "TouchSenseRange", 2f, "Within this distance (m) it senses you even if you stand completely still.");
            VanishDistance = Config.Bind("Behaviour", "VanishDistance", 20f, "After hitting someone it vanishes to a spot at least this far (m) from them and forgets them.");
            JumpNoiseRange = Config.Bind("Behaviour", "JumpNoiseRange", 18f, "How far (m) the sound of a jump carries.");
            ItemNoiseRange = Config.Bind("Behaviour", "ItemNoiseRange", 80f, "How far (m) it hears noise-making items: horns, toys, boombox, whoopie cushion, radar booster. Half that if the item is in a pocket. A boombox it has already reached is ignored afterwards.");
            HuntSpeed = Config.Bind("Behaviour", "HuntSpeed", 6.5f, "Speed (m/s) when gliding toward a noise. Players sprint at about 7.");
            DriftSpeed = Config.Bind("Behaviour", "DriftSpeed", 2.2f, "Speed (m/s) when drifting around with nothing heard.");
            FleeSpeed = Config.Bind("Behaviour", "FleeSpeed", 10f, "Speed (m/s) when fleeing a flashlight.");
            FleeSeconds = Config.Bind("Behaviour", "FleeSeconds", 10f, "How long it flees after being lit up.");
            // The Voice entries are stored under the section "Voice" with shorter keys than the
            // field names, for example "SpikeRangeMultiplier" and "SteadyTalking".
            VoiceSpikeRangeMultiplier = Config.Bind("Voice", "SpikeRangeMultiplier", 2f, "Sudden loud talking (the game's voice detection: louder than your recent average) carries this many times further than normal. The game's own range is 3-36 m depending on how loud.");
            VoiceSteadyDetection = Config.Bind("Voice", "SteadyTalking", true, "Also hear steady, calm talking (the game alone only notices sudden loud bursts).");
            VoiceThreshold = Config.Bind("Voice", "Threshold", 0.015f, "Mic level that counts as talking for SteadyTalking. Lower = quieter talking is heard; whispers sit around 0.005.");
            VoiceSteadyRange = Config.Bind("Voice", "SteadyRange", 14f, "How far (m) steady talking carries (before HearingMultiplier). Spikes go much further.");
            // This multiplier is defined in Behaviour but also scales the voice ranges, as the
            // SteadyRange text says.
            HearingMultiplier = Config.Bind("Behaviour", "HearingMultiplier", 1.5f, "Multiplies how far away it hears each sound (1 = same as vanilla enemies).");
            FlashlightRange = Config.Bind("Behaviour", "FlashlightRange", 15f, "How close (m) a flashlight must be to scare it.");
            FlashlightAngle = Config.Bind("Behaviour", "FlashlightAngle", 18f, "How directly (degrees from the centre of your view) the light must point at it.");
            WhisperVolume = Config.Bind("Sound", "WhisperVolume", 0.45f, "Volume of the whisper bursts (0-1).");
            WhisperRange = Config.Bind("Sound", "WhisperRange", 20f, "Distance (m) at which the whispers fade to silence.");
            // The field is EyeBrightness, but the key in the file is "EyeGlow".
            EyeBrightness = Config.Bind("Look", "EyeGlow", 6f, "How strongly the eyes glow. Too high turns them white; too low and they look dull.");
            EyeLightLumens = Config.Bind("Look", "EyeLightLumens", 120f, "Brightness of the blue light the eyes cast in front of it.");

            // Uses the GUID as the Harmony id. PatchAll applies every Harmony patch class in this
            // assembly, and it runs after all Bind calls.
            new Harmony(Guid).PatchAll();
            Log.LogInfo("Wraith " + Version + " loaded");
        }
    }
}
