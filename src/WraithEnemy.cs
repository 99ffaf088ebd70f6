using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace WraithMod;

// THE WRAITH AS AN ENEMY OF THE GAME
// ----------------------------------
//   1. GameNetworkManager.Start (postfix) — build the prefab and its EnemyType
//      once, and register the prefab with the network on every machine before
//      any session starts.
//   2. StartOfRound.Awake (postfix) — put the Wraith once into the indoor
//      enemy list of each moon that Spawning.Moons names. Only the host
//      spawns, so the host's setting is the one that counts.
[HarmonyPatch]
public static class WraithEnemy
{
    public static EnemyType WraithType;

    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    static void RegisterPrefab()
    {
        if (WraithType == null) WraithType = BuildType();
        NetworkManager.Singleton.AddNetworkPrefab(WraithType.enemyPrefab);
    }

    static EnemyType BuildType()
    {
        // The prefab sits under an inactive holder, so it never wakes or runs itself; the copies
        // the game spawns from it are active.
        var holder = new GameObject("WraithPrefabHolder") { hideFlags = HideFlags.HideAndDontSave };
        holder.SetActive(false);
        var prefab = new GameObject("Wraith");
        prefab.transform.SetParent(holder.transform, false);
        prefab.AddComponent<NetworkObject>();
        var ai = prefab.AddComponent<WraithAI>();
        // WraithAI finds the model, and the eye light in it, by this name.
        WraithModel.Build("WraithModel").transform.SetParent(prefab.transform, false);
        var scan = new GameObject("ScanNode");
        scan.transform.SetParent(prefab.transform, false);
        scan.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        // WraithAI.Start sets its creatureScanID to the bestiary file.
        scan.AddComponent<ScanNodeProperties>().headerText = "Wraith";

        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = "Wraith";
        type.enemyPrefab = prefab;
        type.PowerLevel = Plugin.PowerLevel.Value;
        ai.enemyType = type;
        return type;
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    static void AddToMoons(StartOfRound __instance)
    {
        // "Vow:30,Rend" names moons, with or without a rarity; "All" or "All:25" is every moon
        // not named.
        var named = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int? others = null;
        foreach (string part in Plugin.SpawnMoons.Value.Split(','))
        {
            string[] bits = part.Split(':');
            string moon = bits[0].Trim();
            if (moon.Length == 0) continue;
            int rarity = bits.Length > 1 && int.TryParse(bits[1].Trim(), out int r) ? r : Plugin.SpawnRarity.Value;
            if (moon.Equals("All", StringComparison.OrdinalIgnoreCase)) others = rarity;
            else named[moon] = rarity;
        }

        foreach (var level in __instance.levels)
        {
            string moon = MoonName(level);
            if (!named.TryGetValue(moon, out int rarity))
            {
                if (others == null) continue;
                rarity = others.Value;
            }
            if (level.Enemies.Any(e => e.enemyType == WraithType)) continue;
            level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = WraithType, rarity = rarity });
        }
    }

    // A level's PlanetName carries its number: "56 Vow" is Vow.
    public static string MoonName(SelectableLevel level) => level.PlanetName.TrimStart("0123456789".ToCharArray()).Trim();
}
