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

    /// <summary>Starts the world once; later calls reset the player and the hostiles.</summary>
    public static void Ensure()
    {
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
