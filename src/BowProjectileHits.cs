using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

/// <summary>
/// One shared observer around the single native damage dispatch in Projectile.OnHit. Each
/// subscriber's before runs just ahead of it and its after just behind it, with the same HitData
/// and the velocity the projectile arrived with.
/// </summary>
internal static class BowProjectileHits
{
    private static readonly Dictionary<string, (Action<Projectile, IDestructible, HitData, Vector3> Before,
        Action<Projectile, IDestructible, HitData, Vector3> After)> Subscribers = new();
    private static AccessTools.FieldRef<Projectile, Vector3> velocity;
    private static ManualLogSource log;

    internal static bool Ready { get; private set; }

    /// <summary>
    /// Puncture and Ice Shot both call this; only the first call installs.
    /// </summary>
    internal static void Initialize(ManualLogSource logger)
    {
        if (log != null) return;
        log = logger;
        Ready = Plugin.Install(log, "bow-projectile-hits", "projectile hit observation", harmony =>
        {
            velocity = AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
            var hit = AccessTools.DeclaredMethod(typeof(Projectile), "OnHit");
            CombatHitObservation.Prevalidate(hit);
            CombatPatchSafety.Patch(harmony, hit, transpiler: new(typeof(BowProjectileHits), nameof(Observe)));
        });
    }

    internal static bool Subscribed(string name) => Subscribers.ContainsKey(name);

    /// <summary>
    /// after may be null. A second subscription under the same name replaces the first.
    /// </summary>
    internal static void Subscribe(string name, Action<Projectile, IDestructible, HitData, Vector3> before,
        Action<Projectile, IDestructible, HitData, Vector3> after) => Subscribers[name] = (before, after);

    private static IEnumerable<CodeInstruction> Observe(IEnumerable<CodeInstruction> instructions, ILGenerator generator) =>
        CombatHitObservation.Inject(instructions, generator, AccessTools.DeclaredMethod(typeof(BowProjectileHits), nameof(Before)),
            AccessTools.DeclaredMethod(typeof(BowProjectileHits), nameof(After)));

    /// <summary>
    /// The velocity is read once, before the dispatch, and handed to after unchanged.
    /// </summary>
    private static Vector3 Before(IDestructible target, HitData hit, Projectile projectile)
    {
        Vector3 incoming = velocity(projectile);
        Notify(true, projectile, target, hit, incoming);
        return incoming;
    }

    private static void After(IDestructible target, HitData hit, Projectile projectile, Vector3 incoming) =>
        Notify(false, projectile, target, hit, incoming);

    /// <summary>
    /// A failing subscriber is logged and skipped, so it never breaks the native hit.
    /// </summary>
    private static void Notify(bool before, Projectile projectile, IDestructible target, HitData hit, Vector3 incoming)
    {
        foreach (var subscriber in Subscribers)
        {
            try { (before ? subscriber.Value.Before : subscriber.Value.After)?.Invoke(projectile, target, hit, incoming); }
            catch (Exception e) { log.LogWarning($"VWG {subscriber.Key} projectile hit observer failed: {e.GetBaseException().Message}"); }
        }
    }
}
