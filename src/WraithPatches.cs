using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace WraithMod;

// WHAT THE WRAITH HEARS
// ---------------------
//   1. RoundManager.PlayAudibleNoise (postfix) — every game noise goes to each
//      Wraith's HostHearNoise; the game's voice spikes carry further.
//   2. PlayerControllerB.Jump (postfix) — a jump in the building is a noise.
//      Only the jumping player's machine sees it, so it goes through WraithNet.
//   3. Noisy items (prefix + postfix) — horns and toys, the whoopie cushion,
//      the radar booster and a playing boombox go to HostHearItemNoise, with
//      their own range and an id per item, instead of as game noises.
//   4. TickLocalVoice — steady talking, which the game alone doesn't notice.
[HarmonyPatch]
public static class WraithPatches
{
    // The game's noise id for voice chat.
    const int VoiceNoiseId = 75;

    // Set while an item makes its own game noise, which reaches the Wraith as an item noise instead.
    static bool _inItemNoise;
    static float _nextSteadyVoice;

    [HarmonyPatch(typeof(RoundManager), "PlayAudibleNoise")]
    [HarmonyPostfix]
    static void HearGameNoise(Vector3 noisePosition, float noiseRange, float noiseLoudness, int noiseID)
    {
        if (_inItemNoise) return;
        if (noiseID == VoiceNoiseId) noiseRange *= Plugin.VoiceSpikeRangeMultiplier.Value;
        WraithNet.HearNoise(noisePosition, noiseRange, noiseLoudness, noiseID);
    }

    // isJumping is false when the jump didn't happen (a dead player).
    [HarmonyPatch(typeof(PlayerControllerB), "Jump")]
    [HarmonyPostfix]
    static void HearJump(PlayerControllerB __instance)
    {
        if (!__instance.isInsideFactory || !__instance.isJumping) return;
        WraithNet.ReportNoise(__instance.transform.position, Plugin.JumpNoiseRange.Value, 0.8f, 0);
    }

    [HarmonyPatch]
    static class ItemNoise
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(NoisemakerProp), "ItemActivate");
            yield return AccessTools.Method(typeof(WhoopieCushionItem), "ItemActivate");
            yield return AccessTools.Method(typeof(RadarBoosterItem), "ItemActivate");
            yield return AccessTools.Method(typeof(BoomboxItem), "Update");
        }

        static void Prefix() => _inItemNoise = true;

        // A boombox counts only while it plays. The instance id is non-zero and stays the same
        // for one item, so a boombox that has been reached can be ignored afterwards.
        static void Postfix(GrabbableObject __instance)
        {
            _inItemNoise = false;
            if (__instance is BoomboxItem box && !box.isPlayingMusic) return;
            foreach (var w in WraithAI.Instances)
                w.HostHearItemNoise(__instance.transform.position, __instance.isPocketed, __instance.GetInstanceID());
        }
    }

    // Every Wraith calls this each frame for the local player. A steady talker makes a noise
    // every 0.3 s, often enough to keep a hunt fresh (the AI's 0.5 s), whatever the number of
    // Wraiths; the noise goes to the host through WraithNet.
    public static void TickLocalVoice(PlayerControllerB player)
    {
        if (!Plugin.VoiceSteadyDetection.Value || player.voicePlayerState == null) return;
        if (player.voicePlayerState.Amplitude < Plugin.VoiceThreshold.Value || Time.time < _nextSteadyVoice) return;
        _nextSteadyVoice = Time.time + 0.3f;
        WraithNet.ReportNoise(player.transform.position, Plugin.VoiceSteadyRange.Value, 0.5f, VoiceNoiseId);
    }
}
