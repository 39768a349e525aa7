using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

/// <summary>Records the projectiles set up while alive: their names, hits and launch directions.</summary>
internal sealed class ShotLog : IDisposable
{
    private static readonly List<(string Name, HitData Hit, Vector3 Velocity)> Shots = new();
    private readonly Harmony harmony = new("tests.shot-log");

    public ShotLog()
    {
        Shots.Clear();
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Projectile), nameof(Projectile.Setup)), postfix: new HarmonyMethod(typeof(ShotLog), nameof(Record)));
    }

    private static void Record(Projectile __instance, Vector3 velocity, HitData hitData) => Shots.Add((__instance.name, hitData.Clone(), velocity));

    public string[] Names => Shots.Select(s => s.Name).ToArray();

    public List<(string Name, HitData Hit, Vector3 Velocity)> All => Shots.ToList();

    public void Dispose() => harmony.UnpatchAll(harmony.Id);
}
