using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimWeaponGems;

/// <summary>
/// Spell-trace companion that follows PoV chain continuations in flight: how fast and how far each
/// one was sent, next to the cast's own projectile, and how far it got before it hit something.
/// SpellCombatDiagnostics fills the delegates and installs the hooks only while its trace is on.
/// </summary>
internal static class ChainFlightDiagnostics
{
    private sealed class Flight { internal Action<string> Write; internal Vector3 From; internal float Started; }

    private static readonly ConditionalWeakTable<Projectile, Flight> Flights = new();

    internal static Func<bool> Enabled;
    /// <summary>
    /// Returns the current cast's writer, or null outside a traced cast.
    /// </summary>
    internal static Func<Action<string>> Logger;
    /// <summary>
    /// Ties a continuation to the current cast, so the trace's own hooks follow it too.
    /// </summary>
    internal static Action<Projectile> Register;

    /// <summary>
    /// install(id, target, prefix, postfix, finalizer) patches the named methods of this class. A
    /// missing PoV type gives a null target, which turns off only that hook.
    /// </summary>
    internal static void Install(Func<string, MethodBase, string, string, string, bool> install)
    {
        Type impact = Plugin.PovAssembly.GetType("PassiveTree.ProjectileMods+Projectile_OnHit", false);
        install("chain-flight-spawn", impact?.GetMethod("Spawn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static),
            null, nameof(Launched), null);
        install("chain-flight-hit", typeof(Projectile).GetMethod("OnHit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            nameof(Landed), null, null);
    }

    /// <summary>
    /// The cast's own flight, for comparison with its continuations: speed 20 and ttl 3 reach 60 m.
    /// </summary>
    internal static void Compare(Attack attack, Action<string> write)
    {
        Projectile shot = attack.m_attackProjectile ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
        float ttl = shot ? shot.m_ttl : 0f;
        write($"chain flight baseline: projectile={(attack.m_attackProjectile ? attack.m_attackProjectile.name : "none")}, " +
            $"speed={attack.m_projectileVel:0.##}, ttl={ttl:0.##}, reach={attack.m_projectileVel * ttl:0.##} m");
    }

    /// <summary>
    /// Postfix on PoV's Spawn(parent, mods, point, vel, ignore, pierce, chain, bounce, step, ttl,
    /// …). It runs inside the trace's own Spawn scope, so Logger still names the cast.
    /// </summary>
    private static void Launched(Projectile __0, Vector3 __2, Vector3 __3, int __6, float __8, float __9, object __result) => Safe(() =>
    {
        Action<string> write = Logger();
        Projectile child = (__result as Component)?.GetComponent<Projectile>();
        if (write == null || !child) return;
        Register(child);
        Flights.AddOrUpdate(child, new Flight { Write = write, From = __2, Started = Time.time });
        write($"chain flight P{child.GetInstanceID()} launched from P{(__0 ? __0.GetInstanceID() : 0)}: chain={__6}, step={__8:0.##}, " +
            $"speed={__3.magnitude:0.##}, ttl={__9:0.##}, reach={__3.magnitude * __9:0.##} m");
    });

    private static void Landed(Projectile __instance, Collider __0, Vector3 __1) => Safe(() =>
    {
        if (!Flights.TryGetValue(__instance, out Flight flight)) return;
        flight.Write($"chain flight P{__instance.GetInstanceID()} hit {(__0 ? __0.name : "nothing")} after " +
            $"{Vector3.Distance(flight.From, __1):0.##} m and {Time.time - flight.Started:0.##} s");
    });

    /// <summary>
    /// Any exception is written to the cast, if one is current, and switches these hooks off for
    /// the session rather than disturbing combat.
    /// </summary>
    private static void Safe(Action operation)
    {
        if (Enabled?.Invoke() != true) return;
        try { operation(); }
        catch (Exception e)
        {
            Enabled = () => false;
            try { Logger?.Invoke()?.Invoke("chain flight stopped: " + e.GetBaseException().Message); } catch (Exception) { }
        }
    }
}
