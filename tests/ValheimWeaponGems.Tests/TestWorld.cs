using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace ValheimWeaponGems.Tests;

/// <summary>The one host world of the test run, started as the program starts it, and the log lines it wrote.</summary>
public static class TestWorld
{
    private static readonly object Gate = new();
    private static readonly List<string> lines = new();

    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "vwg-tests-" + Environment.ProcessId);

    static TestWorld()
    {
        BepInEx.Logging.Logger.Written += (level, source, text) => { lock (Gate) lines.Add(text); };
    }

    /// <summary>
    /// The test world's plug-in settings: the defaults, with the diagnostics on so their lines can be checked.
    /// </summary>
    private const string Settings = "[Diagnostics]\nLogFireStaffAffixCatalogue = true\nLogFireStaffImplicits = true\n" +
        "LacerateCombat = true\nSpellCombatTrace = true\nSpellCombatTraceMaxEvents = 2000\nSpellCombatTraceMaxCasts = 100\n";

    /// <summary>Starts the world once; later calls reset the player and the hostiles.</summary>
    public static void Ensure()
    {
        string cfg = Path.Combine(Root, "config", Plugin.PluginGuid + ".cfg");
        if (!File.Exists(cfg))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
            File.WriteAllText(cfg, Settings);
        }
        HostWorld.Start(Root);
        HostWorld.ResetActors();
    }

    public static string[] Log
    {
        get { lock (Gate) return lines.ToArray(); }
    }

    public static int Mark => Log.Length;

    public static string[] Since(int mark) => Log.Skip(mark).ToArray();
}

[CollectionDefinition("world", DisableParallelization = true)]
public sealed class WorldCollection { }

/// <summary>The start program run as its own process, for settings that apply only at start.</summary>
public static class HostProcess
{
    /// <summary>Runs the start with the given BepInEx root and standard input; returns what it printed.</summary>
    public static string Run(string root, string input = "", params (string Name, string Value)[] environment)
    {
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{typeof(HostWorld).Assembly.Location}\" \"{root}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = System.Diagnostics.Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "the start did not end");
        Assert.Equal(0, process.ExitCode);
        return output + error.Result;
    }

    /// <summary>A fresh BepInEx root whose plug-in .cfg holds the given lines.</summary>
    public static string RootWithConfig(string name, string cfg)
    {
        string root = Path.Combine(TestWorld.Root, name);
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", Plugin.PluginGuid + ".cfg"), cfg);
        return root;
    }
}
