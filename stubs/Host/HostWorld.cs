// The start's world (stand-in for BepInEx's chainloader and the game's scene set-up): one per process, callable
// in-process so tests start the same world the program does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public static partial class HostWorld
{
    /// <summary>Plug-in assemblies beside the program, loaded in dependency order.</summary>
    private static readonly string[] PluginAssemblies = ["PathOfValheiman", "Warfare", "ValheimWeaponGems"];

    public const float FrameTime = 0.02f;
    private static bool started;
    private static GameObject manager;

    public static Player LocalPlayer => Player.m_localPlayer;
    public static List<Character> Hostiles { get; } = new();

    /// <summary>
    /// BepInEx's part (paths, plug-ins in dependency order), then the game's part (the scene), as the game does it.
    /// The BepInEx root is the argument, else VWG_BEPINEX_ROOT, else BepInEx/ beside the program.
    /// </summary>
    public static void Start(string bepInExRoot = null)
    {
        if (started) return;
        started = true;
        string root = Path.GetFullPath(bepInExRoot ?? Environment.GetEnvironmentVariable("VWG_BEPINEX_ROOT")
            ?? Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        Paths.BepInExRootPath = root;
        Paths.ConfigPath = Path.Combine(root, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        LoadPlugins();
        BuildScene();
        Step();
    }

    private static void LoadPlugins()
    {
        manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        var found = new List<(Type Type, BepInPlugin Meta, string[] Needs)>();
        foreach (string name in PluginAssemblies)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name + ".dll");
            if (!File.Exists(path)) continue;
            Assembly assembly = Assembly.Load(name);
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                found.Add((type, type.GetCustomAttribute<BepInPlugin>(),
                    type.GetCustomAttributes<BepInDependency>().Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                        .Select(d => d.DependencyGUID).ToArray()));
        }
        // Dependencies first; a plug-in whose hard dependency is missing is skipped, as BepInEx does.
        var loaded = new HashSet<string>();
        for (bool progress = true; progress;)
        {
            progress = false;
            foreach (var plugin in found.Where(p => !loaded.Contains(p.Meta.GUID) && p.Needs.All(loaded.Contains)).ToList())
            {
                var info = new PluginInfo { Metadata = plugin.Meta, Location = plugin.Type.Assembly.Location };
                Chainloader.PluginInfos[plugin.Meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(plugin.Type);
                loaded.Add(plugin.Meta.GUID);
                progress = true;
            }
        }
        foreach (var plugin in found.Where(p => !loaded.Contains(p.Meta.GUID)))
            System.Console.WriteLine($"[Error  :   BepInEx] Could not load [{plugin.Meta.Name}] because of missing dependencies.");
    }

    /// <summary>One frame of the game loop: Update, LateUpdate, FixedUpdate and delayed Destroy.</summary>
    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) EngineLoop.Step(FrameTime);
    }

    /// <summary>Steps frames for the given game seconds.</summary>
    public static void Run(float seconds) => Step(Mathf.Max(1, Mathf.CeilToInt(seconds / FrameTime)));

    /// <summary>A line typed into the game console.</summary>
    public static void RunConsoleLine(string line)
    {
        if (!string.IsNullOrWhiteSpace(line)) Terminal.TryRunCommand(line);
    }

    /// <summary>Presses or releases a named button of the input stand-in.</summary>
    public static void Button(string name, bool down) => ZInput.SetButton(name, down);

    public static void Shutdown()
    {
        foreach (GameObject root in Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null))
            Object.DestroyImmediate(root);
    }
}
