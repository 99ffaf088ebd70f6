using UnityEngine;
using WraithMod;
using Xunit;
using static World;

public class HearingTests
{
    [Fact]
    public void SprintingIsHeardAndWalkingBeyondCloseHearingRangeIsNot()
    {
        var w = FreshAt(10f, 0f, 0f);
        Do("walk -2 0 0");
        Assert.Equal("Drift", State(w));
        Do("sprint -8 0 0");
        Assert.Equal("Hunt", State(w));
    }

    [Fact]
    public void GameNoiseReachRules()
    {
        // Reach is the range floored at 8 m, times HearingMultiplier (1.5): a 2 m noise carries 12 m.
        var w = FreshAt(0f, 0f, 11f);
        Do("noise 0 0 0 2 1 0");
        Assert.Equal("Hunt", State(w));
        w = FreshAt(0f, 0f, 13f);
        Do("noise 0 0 0 2 1 0");
        Assert.Equal("Drift", State(w));
        // Over 18 m from every AI node (outside), a noise doesn't count at all.
        w = FreshAt(0f, 0f, -10f);
        Do("noise 0 0 -25 60 1 0");
        Assert.Equal("Drift", State(w));
        Do("noise 0 0 -15 60 1 0");
        Assert.Equal("Hunt", State(w));
        // While fleeing it hears nothing.
        w = FreshAt(0f, 0f, 5f);
        w.HostFlee(new Vector3(0f, 0f, 40f));
        Do("noise 0 0 0 60 1 0");
        Assert.Equal("Flee", State(w));
    }

    [Fact]
    public void AJumpIsHeard()
    {
        // JumpNoiseRange 18 m, times 1.5; the quiet landing alone isn't heard this far.
        var w = FreshAt(20f, 0f, 0f);
        Do("jump");
        Assert.Equal("Hunt", State(w));
    }

    [Fact]
    public void APlayingBoomboxIsHeardThenIgnoredOnceReached()
    {
        // 36 m: past the boombox's own game noise, within ItemNoiseRange.
        var w = FreshAt(30f, 0f, 20f);
        var box = Host.Items["boombox"];
        Do("use boombox", "tp 0 50 0");
        Assert.Equal("Hunt", State(w));
        Assert.True(Until(() => Vector3.Distance(w.transform.position, box.transform.position) < 1.2f, 10f));
        Do("wait 10");
        Assert.Equal("Drift", State(w));
        Assert.False(Until(() => State(w) == "Hunt", 3f));
    }

    [Fact]
    public void ItemNoiseReachRules()
    {
        // ItemNoiseRange is 80 m, half that from a pocket, and not scaled by HearingMultiplier
        // (a horn's own game noise would carry 90 m).
        var w = FreshAt(45f, 0f, 0f);
        Do("use horn pocket");
        Assert.Equal("Drift", State(w));
        w = FreshAt(45f, 0f, 0f);
        Do("use horn");
        Assert.Equal("Hunt", State(w));
        w = FreshAt(85f, 0f, 0f);
        Do("use horn");
        Assert.Equal("Drift", State(w));
        foreach (string item in new[] { "toy", "whoopie", "radar" })
        {
            w = FreshAt(70f, 0f, 0f);
            Do("use " + item);
            Assert.Equal("Hunt", State(w));
        }
    }

    [Fact]
    public void VoiceSpikesCarryFurtherAndSteadyTalkingIsHeardWhenOn()
    {
        // A spike at 0.3 is an 18 m game noise, times SpikeRangeMultiplier (2) and HearingMultiplier.
        var w = FreshAt(40f, 0f, 0f);
        Do("talk 0.3 0.1");
        Assert.Equal("Hunt", State(w));

        // Steady talking below any spike: SteadyRange (14 m) times HearingMultiplier.
        w = FreshAt(15f, 0f, 0f);
        Host.Player.voicePlayerState.Amplitude = 0.02f;
        Assert.True(Until(() => State(w) == "Hunt", 1f));
        Plugin.VoiceSteadyDetection.Value = false;
        try
        {
            w = FreshAt(15f, 0f, 0f);
            Host.Player.voicePlayerState.Amplitude = 0.02f;
            Assert.False(Until(() => State(w) == "Hunt", 2f));
        }
        finally
        {
            Plugin.VoiceSteadyDetection.Value = true;
            Host.Player.voicePlayerState.Amplitude = 0f;
        }
    }
}
