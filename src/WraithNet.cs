using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace WraithMod;

// CLIENT -> HOST REPORTS
// ----------------------
// Only the host runs the Wraith's brain, but some things are known only on
// one client's machine: its player being hit or shining a light on a Wraith,
// and its player's own noises (steady talking, a jump). On the host a report
// acts at once; a client sends it to the host as a named message, which needs
// no generated network code. Handlers are registered on every machine when a
// session starts (StartOfRound.Awake).
[HarmonyPatch]
public static class WraithNet
{
    const string HitMessage = "WraithMod.Hit";
    const string FleeMessage = "WraithMod.Flee";
    const string NoiseMessage = "WraithMod.Noise";

    static bool OnHost => NetworkManager.Singleton.IsServer;

    // The Wraith is named by its network id, which is the same on every machine.
    public static void ReportHit(WraithAI wraith, Vector3 playerPos)
    {
        if (OnHost) { wraith.HostOnHit(playerPos); return; }
        using var w = new FastBufferWriter(32, Allocator.Temp);
        w.WriteValueSafe(wraith.NetworkObjectId);
        w.WriteValueSafe(playerPos);
        Send(HitMessage, w);
    }

    public static void ReportFlee(Vector3 playerPos)
    {
        if (OnHost) { Flee(playerPos); return; }
        using var w = new FastBufferWriter(16, Allocator.Temp);
        w.WriteValueSafe(playerPos);
        Send(FleeMessage, w);
    }

    // A noise of the local player's that only its own machine knows about.
    public static void ReportNoise(Vector3 pos, float range, float loudness, int noiseId)
    {
        if (OnHost) { HearNoise(pos, range, loudness, noiseId); return; }
        using var w = new FastBufferWriter(32, Allocator.Temp);
        w.WriteValueSafe(pos);
        w.WriteValueSafe(range);
        w.WriteValueSafe(loudness);
        w.WriteValueSafe(noiseId);
        Send(NoiseMessage, w);
    }

    static void Send(string name, FastBufferWriter w) =>
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    static void RegisterHandlers()
    {
        var messages = NetworkManager.Singleton.CustomMessagingManager;
        messages.RegisterNamedMessageHandler(HitMessage, OnHit);
        messages.RegisterNamedMessageHandler(FleeMessage, OnFlee);
        messages.RegisterNamedMessageHandler(NoiseMessage, OnNoise);
    }

    static void OnHit(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out Vector3 playerPos);
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj != null)
        {
            var wraith = obj.GetComponent<WraithAI>();
            if (wraith != null) wraith.HostOnHit(playerPos);
        }
    }

    static void OnFlee(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out Vector3 playerPos);
        Flee(playerPos);
    }

    static void OnNoise(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out Vector3 pos);
        r.ReadValueSafe(out float range);
        r.ReadValueSafe(out float loudness);
        r.ReadValueSafe(out int noiseId);
        HearNoise(pos, range, loudness, noiseId);
    }

    // The light report names no Wraith, so the one nearest the player flees.
    static void Flee(Vector3 playerPos)
    {
        WraithAI nearest = null;
        foreach (var w in WraithAI.Instances)
            if (nearest == null || Vector3.Distance(w.transform.position, playerPos) < Vector3.Distance(nearest.transform.position, playerPos))
                nearest = w;
        if (nearest != null) nearest.HostFlee(playerPos);
    }

    internal static void HearNoise(Vector3 pos, float range, float loudness, int noiseId)
    {
        foreach (var w in WraithAI.Instances) w.HostHearNoise(pos, range, loudness, noiseId);
    }
}
