/*
 * Drives a spawned Wraith through a game host with xUnit facts: each test spawns a fresh Wraith,
 * issues text commands through Do, lets time pass, then checks its state, motion, visibility,
 * audio, model and bestiary entry. Expected values come from the Plugin config entries, so the
 * tests follow any change to those settings. Polling with Until gives behaviour that happens
 * within a time window room to land on any frame in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using WraithMod;
using Xunit;
using static World;

public class WraithJobTests
{
    [Fact]
    public void WithNothingHeardItDriftsFromNodeToNode()
    {
        var w = Fresh();
        Do("tp 0 50 0");
        var nodes = GameObject.FindGameObjectsWithTag("AINode").Select(n => n.transform.position).ToList();
        var passed = new HashSet<Vector3>();
        // Each frame's step may be no longer than DriftSpeed times the frame time, plus a small
        // tolerance for float error, and the state must stay Drift throughout.
        for (int i = 0; i < 1500; i++)
        {
            Vector3 before = w.transform.position;
            Host.Wait(Game.Frame);
            Assert.True(Vector3.Distance(before, w.transform.position) <= Plugin.DriftSpeed.Value * Game.Frame + 1e-4f);
            Assert.Equal("Drift", State(w));
            // A node counts as passed when the Wraith comes within 1.5 units of it. The set
            // records each node once, so the count below is of distinct nodes visited.
            passed.UnionWith(nodes.Where(n => Vector3.Distance(n, w.transform.position) < 1.5f));
        }
        Assert.True(passed.Count >= 3);
    }

    [Fact]
    public void StandingStillWithinTouchRangeStartsAHunt()
    {
        // Sensed, it hunts, and may hit the player in the same frame.
        var w = FreshAt(1.2f, 0f, 0f);
        Assert.True(Until(() => State(w) == "Hunt" || Host.Player.health < 100, 0.5f));
        // A second spawn at the same spot, with the player lifted 3 units up and out of touch
        // range, must produce neither a hunt nor any damage.
        w = FreshAt(1.2f, 0f, 0f);
        Do("tp 0 3 0");
        Assert.False(Until(() => State(w) == "Hunt" || Host.Player.health < 100, 0.5f));
    }

    [Fact]
    public void AWallHidesItAndLineOfSightShowsIt()
    {
        var w = FreshAt(34f, 0f, 6f);
        // The player is at x 20 and the Wraith at x 34, on the far side of the wall, so everything
        // that shows it must be switched off.
        Do("tp 20 0 6", "wait 0.2");
        var renderers = w.GetComponentsInChildren<Renderer>(true);
        var scan = w.GetComponentInChildren<ScanNodeProperties>(true).gameObject;
        Assert.All(renderers, r => Assert.False(r.enabled));
        Assert.False(scan.activeSelf);
        Assert.False(w.GetComponentInChildren<Light>(true).enabled);
        Assert.False(w.GetComponentInChildren<WraithIdle>(true).enabled);
        // At x 24 the Wraith is on the player's side, where renderers, the scan node and the idle
        // motion must all come back on.
        w.transform.position = new Vector3(24f, 0f, 6f);
        Do("wait 0.2");
        Assert.All(renderers, r => Assert.True(r.enabled));
        Assert.True(scan.activeSelf);
        Assert.True(w.GetComponentInChildren<WraithIdle>(true).enabled);
    }

    [Fact]
    public void TheWhisperIsLouderAndHigherWhileHuntingAndTheShriekPlaysOnFlee()
    {
        Assert.Equal(10f, WraithAudio.Whisper.length, 3);
        Assert.Equal(1.7f, WraithAudio.Shriek.length, 3);
        var w = Fresh();
        Do("tp 0 50 0", "wait 3");
        var whisper = Game.Source(w, "Whisper");
        Assert.Same(WraithAudio.Whisper, whisper.clip);
        Assert.True(whisper.loop && whisper.isPlaying);
        Assert.Equal(Plugin.WhisperRange.Value, whisper.maxDistance);
        // Pitch stays below 1 while drifting and must rise above 1.1 once hunting, which the noise
        // below triggers.
        Assert.True(whisper.pitch < 1f);

        // Kept hunting by a noise where it is, each second, until a burst is at full volume.
        Do(FormattableString.Invariant($"noise {w.transform.position.x} 0 {w.transform.position.z} 10 1 0"));
        Assert.True(Until(() => whisper.pitch > 1.1f, 1f));
        bool loud = false;
        // Up to 12 noises, each allowed one second for the volume to reach WhisperVolume, keep the
        // hunt going until the whisper is fully loud.
        for (int i = 0; i < 12 && !loud; i++)
        {
            Do(FormattableString.Invariant($"noise {w.transform.position.x} 0 {w.transform.position.z} 10 1 0"));
            loud = Until(() => whisper.volume >= Plugin.WhisperVolume.Value - 1e-4f, 1f);
        }
        Assert.True(loud);
        Assert.Equal("Hunt", State(w));

        w.HostFlee(Vector3.zero);
        Do("wait 0.1");
        // The shriek must be the latest one-shot played on the Sfx source.
        Assert.Equal(WraithAudio.Shriek, Game.Source(w, "Sfx").oneShots.Last().clip);
    }

    [Fact]
    public void TheModelHasItsPartsAndTheIdleMotionMovesIt()
    {
        // In sight, where the idle motion runs.
        var w = FreshAt(0f, 0f, 6f);
        var body = w.transform.Find("WraithModel/Scaler/Body");
        foreach (string part in new[] { "Cloak", "Ribcage", "HoodPivot/Hood", "HoodPivot/Void", "HoodPivot/Eyes/EyeL", "HoodPivot/Eyes/EyeR",
                     "ShoulderL/Sleeve", "ShoulderL/Bones", "ShoulderR/Sleeve", "ShoulderR/Bones" })
            Assert.True(body.Find(part).GetComponent<Renderer>() != null, part);
        var cloak = body.Find("Cloak").GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(2, cloak.subMeshCount);
        // The hem (radius 0.5, pleats 5% out) isn't widened: that starts above the waist.
        Assert.InRange(cloak.vertices.Where(p => p.y < 0.25f).Max(p => Mathf.Abs(p.x)), 0.52f, 0.526f);
        Assert.Equal(14, body.Find("Tatters").childCount);
        Assert.Null(body.Find("HoodPivot/Void").GetComponent<Collider>());
        var eye = body.Find("HoodPivot/Eyes/EyeL").GetComponent<Renderer>().sharedMaterial;
        // The emissive blue channel must equal the eye colour's blue times EyeBrightness times 4.
        Assert.Equal(WraithModel.EyeColor.b * Plugin.EyeBrightness.Value * 4f, eye.GetColor("_EmissiveColor").b, 3);
        var light = body.Find("HoodPivot/Eyes/EyeLight");
        Assert.Equal(LightUnit.Lumen, light.GetComponent<HDAdditionalLightData>().lightUnit);
        // The eye light uses lumens, and its intensity may range from 85% of EyeLightLumens up to
        // the full value.
        Assert.InRange(light.GetComponent<Light>().intensity, 0.85f * Plugin.EyeLightLumens.Value, Plugin.EyeLightLumens.Value);

        // The rest pose is recorded so that, after half a second, both the body position and the
        // left shoulder rotation can be shown to have changed.
        Vector3 rest = body.localPosition;
        Quaternion arm = body.Find("ShoulderL").localRotation;
        Do("wait 0.5");
        Assert.NotEqual(rest, body.localPosition);
        Assert.NotEqual(arm, body.Find("ShoulderL").localRotation);
    }

    [Fact]
    public void TheBestiaryFileUnlocksOnAScanAndIsKeptWithTheSave()
    {
        FreshAt(0f, 0f, 6f);
        var terminal = Host.Terminal;
        // Clearing the scanned IDs locks the Wraith file, so info must not show it yet.
        terminal.scannedEnemyIDs.Clear();
        Assert.DoesNotContain("WRAITH", terminal.Submit("info wraith"));
        Do("wait 0.2", "scan");
        Assert.StartsWith("WRAITH", terminal.Submit("info wraith"));
        terminal.scannedEnemyIDs.Add(0); // another creature's file
        Do("save", "reload");
        // Only the other creature's ID ends up under EnemyScans, yet the Wraith file still opens
        // after the reload.
        Assert.Equal(new[] { 0 }, ES3.Load<int[]>("EnemyScans", GameNetworkManager.Instance.currentSaveFileName));
        Assert.StartsWith("WRAITH", Host.Terminal.Submit("wraith"));
        // The new terminal woke twice (Awake and Start): the file and its keyword are there once.
        Assert.Single(Host.Terminal.enemyFiles, f => f.creatureName == "Wraith");
        Assert.Single(Host.Terminal.terminalNodes.allKeywords, k => k.word == "wraith");
    }
}
