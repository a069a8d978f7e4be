/*
 * Runs the built example as its own dotnet process per test, writes a script of host actions to
 * its standard input and looks for lines in its output. Without options one host runs; with
 * --client a server and a client share the process, and the client's log lines carry a [client]
 * tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Each feature run through the example, as a user runs it: host actions on standard input, output read back.</summary>
public class ExampleTests
{
    static string Run(string input, params string[] options)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (var option in options) start.ArgumentList.Add(option);
        using var example = Process.Start(start)!;
        example.StandardInput.Write(input);
        // Closing input ends the example's read loop, so ReadToEnd returns once it exits.
        example.StandardInput.Close();
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return output;
    }

    [Fact]
    public void Plugin_starts_and_finds_Venture_Location_Reset() =>
        Assert.Contains("[Info   :      DrasaTro] Player dungeon reset is available.", Run(""));

    [Fact]
    public void Second_one_handed_weapon_goes_to_the_left_hand() =>
        Assert.Contains("[Hands] right: sword, left: axe", Run("equip sword\nequip axe\n"));

    [Fact]
    public void Host_resets_the_dungeon_then_the_cooldown_refuses()
    {
        // The grave stands within the location's radius, giving the reset something to clear.
        var output = Run("grave\nchat resetdungeon\nyes\nchat resetdungeon\n");

        Assert.Contains("[Center] Resetting Crypt2.", output);
        // The prompt appears once: the second command must not open another.
        Assert.Single(Regex.Matches(output, "Reset dungeon\\?"));
        Assert.Contains("[Center] You can reset a dungeon again in 10 minutes.", output);
    }

    [Fact]
    public void Client_resets_when_the_server_approves_then_the_server_cooldown_refuses()
    {
        var output = Run("chat resetdungeon\nchat resetdungeon\n", "--client");

        Assert.Contains("[client] [Info   :Location Reset] Reset Crypt2", output);
        Assert.Contains("[Center] You can reset a dungeon again in 10 minutes.", output);
    }

    [Fact]
    public void Client_that_joins_a_new_session_gets_its_replies_and_waits_for_its_rules()
    {
        // join 3 makes peer 3, which no machine registered, the client's server, so its second
        // request for the rules goes nowhere.
        var output = Run("join 1\nchat resetdungeon\njoin 3\nchat resetdungeon\n", "--client");

        Assert.Contains("[client] [Info   :Location Reset] Reset Crypt2", output);
        Assert.Contains("[Center] Still waiting on the server for dungeon reset rules.", output);
    }
}
