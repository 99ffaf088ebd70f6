using System.Linq;
using Unity.Netcode;
using UnityEngine;
using WraithMod;
using Xunit;
using static World;

public class NetworkTests
{
    [Fact]
    public void AHitOnThePlayerVanishesItAndItDrifts()
    {
        var w = FreshAt(1f, 0f, 0f);
        var p = Host.Player;
        Do("noise 0 0 0 10 1 0");
        Assert.Equal(100 - Plugin.Damage.Value, p.health);
        Assert.Equal(0f, p.sprintMeter);
        Assert.True(Vector3.Distance(w.transform.position, p.transform.position) >= Plugin.VanishDistance.Value);
        Assert.Equal("Drift", State(w));
        Assert.Equal((WraithAudio.Shriek, 0.8f), Game.Source(w, "Sfx").oneShots.Last());
        Do("wait 0.2");
        Assert.True(p.transform.position.x < -0.3f); // pushed away from it

        // At or below the damage, a hit kills.
        w = FreshAt(1f, 0f, 0f);
        p.health = Plugin.Damage.Value;
        Do("noise 0 0 0 10 1 0");
        Assert.True(p.isPlayerDead);
    }

    [Fact]
    public void ALightOnItMakesItFlee()
    {
        // Visibility is checked every 0.1 s: a light reaches only a Wraith seen.
        var w = FreshAt(0f, 0f, 8f);
        Do("wait 0.1", "light on");
        Assert.Equal("Flee", State(w));
        Vector3 before = w.transform.position;
        Do("wait 0.5");
        Assert.True(Vector3.Distance(before, w.transform.position) > 0.45f * Plugin.FleeSpeed.Value);
        // Every machine hears the shriek.
        var sfx = Game.Source(w, "Sfx");
        Assert.Equal((WraithAudio.Shriek, 1f), sfx.oneShots.Last());
        Assert.Equal(1f, sfx.pitch);
        Do("wait 10");
        Assert.Equal("Drift", State(w));
    }

    [Fact]
    public void FlashlightRules()
    {
        // Pocketed, too far (FlashlightRange 15 m), off-centre (FlashlightAngle 18 degrees) or
        // behind a wall, the light doesn't count; the helmet light does.
        var w = FreshAt(0f, 0f, 8f);
        Host.Flashlight.isPocketed = true;
        Do("wait 0.1", "light on", "light off");
        Host.Flashlight.isPocketed = false;
        Assert.Equal("Drift", State(w));
        w = FreshAt(0f, 0f, 16f);
        Do("wait 0.1", "light on", "light off");
        Assert.Equal("Drift", State(w));
        w = FreshAt(4f, 0f, 8f);
        Do("wait 0.1", "light on", "light off");
        Assert.Equal("Drift", State(w));
        w = FreshAt(34f, 0f, 6f);
        Do("tp 20 0 6", "look 34 1.5 6", "wait 0.1", "light on", "light off");
        Assert.Equal("Drift", State(w));
        w = FreshAt(0f, 0f, 8f);
        Do("wait 0.1", "helmet on");
        Assert.Equal("Flee", State(w));
    }

    [Fact]
    public void AClientsHitReportReachesTheNamedWraith()
    {
        Fresh("Rend");
        var near = WraithAI.Instances[0];
        var hitter = WraithAI.Instances[1];
        // The nearer one flees, so it neither hears nor hits: only the id in the report names the other.
        near.transform.position = new Vector3(0.5f, 0f, 0f);
        near.HostFlee(new Vector3(-40f, 0f, 0f));
        hitter.transform.position = new Vector3(-1.2f, 0f, 0f);
        NetworkManager.Singleton.IsServer = false; // this machine plays a client
        try { Do("noise 0 0 0 10 1 0"); }
        finally { NetworkManager.Singleton.IsServer = true; }
        Assert.Equal(100 - Plugin.Damage.Value, Host.Player.health);
        Assert.True(Vector3.Distance(hitter.transform.position, Vector3.zero) >= Plugin.VanishDistance.Value);
        Assert.Equal("Drift", State(hitter));
        Assert.True(Vector3.Distance(near.transform.position, Vector3.zero) < 3f);
        Assert.Equal("Flee", State(near));

        // The client's light report and its own player's jump arrive as messages too.
        var w = FreshAt(0f, 0f, 8f);
        Do("wait 0.1");
        AsClient("light on");
        Assert.Equal("Flee", State(w));
        w = FreshAt(20f, 0f, 0f);
        AsClient("jump");
        Assert.Equal("Hunt", State(w));
    }

    // The commands run with this machine playing a client, whose reports go to the host as messages.
    static void AsClient(string command)
    {
        NetworkManager.Singleton.IsServer = false;
        try { Do(command); }
        finally { NetworkManager.Singleton.IsServer = true; }
    }
}
