/*
 * Drives the example host's console end to end. A scripted list of commands replaces standard
 * input, Program.Main runs until quit, and the captured Output must hold each command's report of
 * what the plugins did.
 */
using System;
using System.IO;
using MELROVAN.Example;
using Xunit;

namespace MELROVAN.Tests.Host;

public sealed class HostCommandTests : HostTest
{
    [Fact]
    public void EveryHostCommandRunsAndPrintsWhatThePluginsDid()
    {
        // A temporary file is the target of both save and load, and it is deleted after the run.
        string save = Path.GetTempFileName();
        Console.SetIn(new StringReader(string.Join("\n",
            "research 1951", "key F8", "click introduction-start", "click resource-choice-1", "click resource-picker-back",
            "give 1002 400", "type quantity-input#1 300", "click deposit", "slide leverage 10", "frames 30", "pause on", "pause off",
            "sand 50", "research 1604", "build 11702", "station 1 0 1002", "station 1", "destroy 1",
            "language en", "screen", "language zh", "save " + save, "new", "load " + save, "reload", "key Escape", "quit", "frames 1")));
        Program.Main();
        string output = Output.ToString();
        File.Delete(save);
        foreach (string expected in new[] { "researched 1951", "pressed F8", "clicked deposit", "quantity-input#1 = 300", "leverage = 10",
            "paused True", "paused False", "sand 50", "backpack +400, now 400", "entity 1", "slot 0: 铜矿  count 0  max ∞",
            "destroyed 1", "DSP Trading Platform", "Leverage   10×", "saved at tick", "new game", "loaded at tick", "reloaded", "pressed Escape" })
            Assert.Contains(expected, output);
        // "frames 1" comes after quit, so its echo must be missing. None of the commands before it
        // may report an error.
        Assert.DoesNotContain("> frames 1", output);
        Assert.DoesNotContain("error:", output);
    }
}
