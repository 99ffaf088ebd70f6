/*
 * Replays the scripted session in round.txt through the host one line at a time, and checks that
 * the session ends by quitting and that its output logs a Wraith spawn, a Drift-to-Hunt change and
 * a hit.
 */
using System;
using System.IO;
using Xunit;

public class ExampleTests
{
    [Fact]
    public void TheSampleSessionRunsToItsEnd()
    {
        World.Fresh();
        int mark = World.Output.Length;
        bool quit = false;
        foreach (string line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "round.txt")))
            if (!World.Host.Do(line)) { quit = true; break; }
        string output = World.Output.Substring(mark);
        Assert.True(quit);
        Assert.Contains("Wraith spawned at", output);
        Assert.Contains("Drift -> Hunt", output);
        Assert.Contains("You were hit", output);
    }
}
