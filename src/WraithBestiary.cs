using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace WraithMod;

// BESTIARY INTEGRATION
// --------------------
// The Wraith's file is added to the terminal's enemy files, and its unlock
// rides on the terminal's own scannedEnemyIDs list:
//
//   1. Terminal.Awake / Terminal.Start (postfix) — add our TerminalNode (a
//      "file") and a "wraith" keyword that's a noun of the vanilla "info"
//      verb, so the terminal's generic parser handles "info wraith".
//   2. Terminal.Start (postfix) — on the host, if this save has the Wraith
//      unlocked, push its file id into scannedEnemyIDs.
//   3. GameNetworkManager.SaveGameValues (postfix) — save our own flag and
//      write EnemyScans with our id removed, so the game's built-in bestiary
//      loader never sees our id. Host-only, since EnemyScans lives in the
//      host's save file.
[HarmonyPatch]
public static class WraithBestiary
{
    // Our flag in the save file. Independent of vanilla's EnemyScans list.
    const string SaveKey = "WraithMod_Scanned";

    const string FileText = "WRAITH\n\nSigurd's danger level: 80%\n\nScientific name: Umbra auditor\n\nNo one has recovered a body, a sample, or a clear photograph. It appears in interiors only, as a tall hooded shape that drifts through walls and floors as if they were not there. It has no eyes in any working sense. It hunts by sound.\n\nIt is drawn to running, jumping, slammed doors, dropped equipment, raised voices and radio chatter, and it remembers where the noise was. Up close it will hear ordinary footsteps. It does not seem to hear a crew member who stands perfectly still - unless it is close enough to touch them.\n\nSigurd's note: you hear it before you see it. Whispering, coming and going. If the whispers get louder, STOP MOVING. A flashlight held straight on it makes it shriek and leave for a while. Hitting it with a shovel does nothing. I tried.\n\n";

    // Add the entry as early as possible; Start repeats the call, which
    // only reuses the existing file.
    [HarmonyPatch(typeof(Terminal), "Awake")]
    [HarmonyPostfix]
    static void AddEntryEarly(Terminal __instance)
    {
        // Errors are logged instead of thrown, so a failure here doesn't interrupt the terminal's
        // own Awake.
        try { EnsureEntry(__instance); }
        catch (System.Exception e) { Plugin.Log.LogError("Bestiary entry (early) failed: " + e); }
    }

    static void EnsureEntry(Terminal t)
    {
        // The file may already be registered — reuse it rather than adding a
        // second copy. Two files with one name makes the terminal's keyword
        // search return both at once.
        int existing = t.enemyFiles.FindIndex(n => n != null && n.creatureName == "Wraith");
        if (existing >= 0)
        {
            // FileId is static and outlives a terminal, so it is re-read from each terminal's
            // list.
            FileId = existing;
            return;
        }

        var file = ScriptableObject.CreateInstance<TerminalNode>();
        file.name = "WraithFile";
        file.creatureName = "Wraith";
        file.displayText = FileText;
        file.clearPreviousText = true;
        file.maxCharactersToType = 35; // match vanilla files' typing speed

        // enemyFiles index == creatureFileID for vanilla entries, and the
        // terminal may look files up that way anywhere.
        FileId = t.enemyFiles.Count;
        file.creatureFileID = FileId;
        t.enemyFiles.Add(file);

        // "info wraith" -> WraithFile. A noun of the vanilla "info" verb,
        // not a verb of its own.
        var infoVerb = t.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "info");

        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = "WraithKeyword";
        keyword.word = "wraith";
        keyword.isVerb = false;
        keyword.defaultVerb = infoVerb;
        // The keyword array is replaced, not grown in place; the early return above keeps a second
        // call from adding the keyword again.
        t.terminalNodes.allKeywords = t.terminalNodes.allKeywords.Concat(new[] { keyword }).ToArray();

        if (infoVerb != null)
        {
            // Tolerates a null compatibleNouns array.
            var infoNouns = new System.Collections.Generic.List<CompatibleNoun>(infoVerb.compatibleNouns ?? new CompatibleNoun[0])
            {
                new CompatibleNoun(keyword, file),
            };
            infoVerb.compatibleNouns = infoNouns.ToArray();
        }
        else
        {
            Plugin.Log.LogWarning("Bestiary: couldn't find the terminal's INFO command");
        }

        Plugin.Log.LogInfo($"Bestiary entry added (file #{FileId})");
    }

    [HarmonyPatch(typeof(Terminal), "Start")]
    [HarmonyPostfix]
    static void AddEntry(Terminal __instance)
    {
        try
        {
            EnsureEntry(__instance);

            // On the host, mirror our saved unlock flag into the terminal's
            // list of scanned enemies.
            if (__instance.IsServer
                && !StartOfRound.Instance.isChallengeFile
                && ES3.Load(SaveKey, GameNetworkManager.Instance.currentSaveFileName, false)
                && !__instance.scannedEnemyIDs.Contains(FileId))
            {
                __instance.scannedEnemyIDs.Add(FileId);
            }
        }
        catch (System.Exception e) { Plugin.Log.LogError("Bestiary entry failed: " + e); }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    [HarmonyPostfix]
    static void SaveUnlock(GameNetworkManager __instance)
    {
        try
        {
            // Host-only: EnemyScans lives in the host's save file.
            if (FileId < 0 || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            // Without a terminal nothing is written, and both keys keep their previous values.
            var t = Object.FindObjectOfType<Terminal>();
            if (t == null) return;
            string file = __instance.currentSaveFileName;

            bool unlocked = t.scannedEnemyIDs.Contains(FileId);
            ES3.Save(SaveKey, unlocked, file);

            // Mirror the vanilla list with our id removed (see class comment
            // for why our id can't be in it).
            int[] withoutOurs = t.scannedEnemyIDs.Where(id => id != FileId).ToArray();
            // An empty list is never written; the key is deleted instead.
            if (withoutOurs.Length > 0) ES3.Save("EnemyScans", withoutOurs, file);
            else if (ES3.KeyExists("EnemyScans", file)) ES3.DeleteKey("EnemyScans", file);
        }
        catch (System.Exception e) { Plugin.Log.LogError("Saving the bestiary unlock failed: " + e); }
    }

    // Terminal file id, once it has been added. -1 = not added yet.
    public static int FileId = -1;
}
