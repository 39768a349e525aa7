/*
 * Traces a bounded number of spell casts through Harmony hooks on Attack, Projectile and another
 * assembly's projectile-continuation and ground-effect methods, logging one line per observed
 * step. Track gives a chosen Attack a numbered Trace. Burst, Spawn, NativeImpact and GroundImpact
 * put the matching trace into the thread-static current while the hooked method runs, and save the
 * previous value in __state so it can be put back when the method ends. Setup copies that trace
 * onto each new projectile, so later hits and continuations log under the same cast number. Any
 * exception caught by Safe sets failed and silences every later hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class SpellCombatDiagnostics
{
    /// <summary>
    /// Identity shared by every log line of one tracked cast: Action is the sequence number taken
    /// from actions, starting at 1.
    /// </summary>
    private sealed class Trace
    {
        internal int Action;
        internal string Skill;
        internal int Rank;
    }

    /// <summary>
    /// Carries state from the Hit prefix to HitDone and HitEnd. The projectile id is copied because
    /// the projectile may already be destroyed by exit, and Before holds m_didHit as read on entry.
    /// </summary>
    private sealed class HitFrame
    {
        internal Trace Trace;
        internal int Projectile;
        internal bool Before;
    }

    /// <summary>
    /// ConditionalWeakTable does not keep its keys alive, so entries disappear with the game's
    /// Attack and Projectile objects without any cleanup here.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, Trace> Attacks = new();
    private static readonly ConditionalWeakTable<Projectile, Trace> Shots = new();
    /// <summary>
    /// Holds the trace in scope for the hook currently running on this thread; null means no
    /// tracked cast is in scope.
    /// </summary>
    [ThreadStatic] private static Trace current;

    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<int> maxEvents;
    private static ConfigEntry<int> maxCasts;
    private static ManualLogSource log;
    private static int events;
    private static int actions;
    private static bool failed;
    /// <summary>
    /// While enabled is unbound (before Initialize) this evaluates to false without touching
    /// maxEvents. Once events reaches maxEvents, or failed is set, every hook stops for the rest of
    /// the session.
    /// </summary>
    private static bool Active => enabled?.Value == true && !failed && events < maxEvents.Value;

    private static readonly BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private static readonly BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static Type mods;
    private static FieldInfo creating;
    private static FieldInfo didHit, owner, view, progressStats, groundReason, spellReason;
    private static MethodInfo progress, statGet, statMentions;
    private static object createGround;

    /// <summary>
    /// The three config entries are bound even when tracing is off. Member resolution has to
    /// succeed before any hook is installed, because the hooks use those fields without null checks
    /// of their own.
    /// </summary>
    internal static void Initialize(ConfigFile config, ManualLogSource logger)
    {
        log = logger;
        enabled = config.Bind("Diagnostics", "SpellCombatTrace", false,
            "Temporary bounded spell/continuation diagnostics. Restart after changing. No per-frame logging.");
        maxEvents = config.Bind("Diagnostics", "SpellCombatTraceMaxEvents", 500,
            new ConfigDescription("Maximum diagnostic events per session.", new AcceptableValueRange<int>(50, 2000)));
        maxCasts = config.Bind("Diagnostics", "SpellCombatTraceMaxCasts", 16,
            new ConfigDescription("Maximum tracked VWG spell casts per session.", new AcceptableValueRange<int>(1, 100)));
        // When disabled, no reflection runs and no patches are installed; Active stays false.
        if (!enabled.Value)
        {
            return;
        }

        Assembly pov = Plugin.PovAssembly;
        // GetType with throwOnError true throws when a type is absent, and Enum.Parse throws for
        // an unknown name. Only the returned flag is used to decide whether tracing continues.
        bool patched = Plugin.Install(log, "spell-trace-bindings", "read-only spell trace bindings", h =>
        {
            mods = pov.GetType("PassiveTree.ProjMods", true);
            creating = pov.GetType("PassiveTree.ProjectileMods", true).GetField("creatingProjectile", Static);
            didHit = typeof(Projectile).GetField("m_didHit", Instance);
            owner = typeof(Projectile).GetField("m_owner", Instance);
            view = typeof(Projectile).GetField("m_nview", Instance);
            Type progressType = pov.GetType("PassiveTree.Progress", true);
            progress = progressType.GetMethod("get_Current", Static);
            progressStats = progressType.GetField("Stats", Instance);
            Type stat = pov.GetType("PassiveTree.Stat", true);
            createGround = Enum.Parse(stat, "CreateGround");
            Type statSet = pov.GetType("PassiveTree.StatSet", true);
            statGet = statSet.GetMethod("Get", Instance, null, new[] { stat }, null);
            statMentions = statSet.GetMethod("Mentions", Instance, null, new[] { stat }, null);
            groundReason = pov.GetType("PassiveTree.GroundEffects", true).GetField("LastImpact", Static);
            spellReason = pov.GetType("PassiveTree.SpellGround", true).GetField("Last", Static);
            // spellReason is deliberately left out of this check; GroundImpactDone reads it with a
            // null-conditional.
            if (new MemberInfo[] { creating, didHit, owner, view, progress, progressStats, statGet, statMentions, groundReason }.Any(m => m == null))
            {
                throw new MissingMemberException("Spell trace member missing; diagnostics only disabled.");
            }
        });
        if (!patched)
        {
            // A failed resolution makes Active false permanently, so config alone cannot re-enable
            // tracing in this session.
            failed = true;
            return;
        }

        Bind("start", typeof(Attack).GetMethod("Start", Instance), postfix: nameof(Started));
        // The Restore finalizer puts current back even when FireProjectileBurst throws, which a
        // postfix would not do.
        Bind("burst", typeof(Attack).GetMethod("FireProjectileBurst", Instance), prefix: nameof(Burst), finalizer: nameof(Restore));
        Bind("setup", typeof(Projectile).GetMethod("Setup", Instance), postfix: nameof(Setup));
        // All three Hit hooks share one HitFrame through Harmony's __state.
        Bind("hit", typeof(Projectile).GetMethod("OnHit", Instance), prefix: nameof(Hit), postfix: nameof(HitDone), finalizer: nameof(HitEnd));
        var impact = pov.GetType("PassiveTree.ProjectileMods+Projectile_OnHit", true);
        Bind("spawn", impact.GetMethod("Spawn", Static), prefix: nameof(Spawn), postfix: nameof(SpawnDone), finalizer: nameof(Restore));
        Bind("next-link", impact.GetMethod("NextLink", Static), postfix: nameof(Link));
        Bind("ricochet", impact.GetMethod("Ricochet", Static), prefix: nameof(Ricochet));
        Bind("native-continuation", impact.GetMethod("Postfix", Static),
            prefix: nameof(NativeImpact), postfix: nameof(NativeImpactDone), finalizer: nameof(Restore));
        Bind("ground-impact", pov.GetType("PassiveTree.GroundEffects+SpellImpact", true).GetMethod("Postfix", Static),
            prefix: nameof(GroundImpact), postfix: nameof(GroundImpactDone), finalizer: nameof(Restore));
        Bind("ground-resolution", pov.GetType("PassiveTree.GroundEffects", true).GetMethod("FromSpell", Static),
            prefix: nameof(GroundResolve), postfix: nameof(GroundResolved));
        ChainFlightDiagnostics.Enabled = () => Active;
        // The logger captures current at the moment it is requested and returns null when no cast
        // is in scope, letting callers skip logging.
        ChainFlightDiagnostics.Logger = () => { Trace t = current; return t == null ? null : message => Write(t, message); };
        ChainFlightDiagnostics.Register = p =>
        {
            if (current != null)
            {
                // ConditionalWeakTable.Add throws on an existing key, so any older mapping is
                // removed first.
                Shots.Remove(p);
                Shots.Add(p, current);
            }
        };
        ChainFlightDiagnostics.Install((id, target, pre, post, end) => Plugin.Install(log, "spell-trace-" + id, id, h =>
        {
            if (target == null)
            {
                throw new MissingMethodException(id);
            }
            // Priority 1400 runs these prefixes before this class's 1300 prefixes. The postfix and
            // finalizer at -600 run after this class's -500 ones.
            CombatPatchSafety.Patch(h, target, ChainFlightHook(pre, 1400), ChainFlightHook(post, -600), finalizer: ChainFlightHook(end, -600));
        }));
        DumpPatches();
        log.LogInfo($"[VWG SpellTrace] Enabled; max casts={maxCasts.Value}, max events={maxEvents.Value}. Native decisions remain authoritative.");
    }

    /// <summary>
    /// Each hook gets its own Plugin.Install call and id, so a missing target is reported under
    /// that hook's name.
    /// </summary>
    private static void Bind(string id, MethodInfo target, string prefix = null, string postfix = null, string finalizer = null)
    {
        Plugin.Install(log, "spell-trace-" + id, "spell trace " + id, h =>
        {
            if (target == null)
            {
                throw new MissingMethodException(id);
            }
            // Under Harmony ordering, prefix priority 1300 runs ahead of default-priority
            // prefixes. Postfix and finalizer priority -500 runs after default-priority ones.
            CombatPatchSafety.Patch(h, target, TraceHook(prefix, 1300), TraceHook(postfix, -500), finalizer: TraceHook(finalizer, -500));
        });
    }

    /// <summary>
    /// A null method name yields a null HarmonyMethod, leaving that patch slot empty.
    /// </summary>
    internal static HarmonyMethod ChainFlightHook(string name, int priority) =>
        name == null ? null : new HarmonyMethod(typeof(ChainFlightDiagnostics), name) { priority = priority };
    internal static HarmonyMethod TraceHook(string name, int priority) =>
        name == null ? null : new HarmonyMethod(typeof(SpellCombatDiagnostics), name) { priority = priority };

    /// <summary>
    /// Any exception thrown by a diagnostic step sets failed, which turns off every later Safe and
    /// Write call. Only the base exception's message is logged.
    /// </summary>
    private static void Safe(Action operation)
    {
        if (!Active)
        {
            return;
        }
        try
        {
            operation();
        }
        catch (Exception exception)
        {
            failed = true;
            log.LogWarning("[VWG SpellTrace] Diagnostics stopped only: " + exception.GetBaseException().Message);
        }
    }

    private static void Write(Trace t, string message)
    {
        if (!Active)
        {
            return;
        }
        // The counter rises before logging. With maxEvents 500, the 500th line prints followed by
        // the limit notice, and the 501st call finds Active false.
        events++;
        // A null trace prints as A0 native rank=0, which is how DumpPatches lines appear.
        log.LogInfo($"[VWG SpellTrace] A{t?.Action ?? 0} {t?.Skill ?? "native"} rank={t?.Rank ?? 0}: {message}");
        if (events == maxEvents.Value)
        {
            log.LogInfo("[VWG SpellTrace] Event limit reached; restart for another trace.");
        }
    }

    /// <summary>
    /// Called for each selected cast. With maxCasts 16, the 17th call returns before creating a
    /// trace. Tracking an Attack already in the table makes Add throw, which Safe turns into a full
    /// stop.
    /// </summary>
    internal static void Track(Attack attack, string skill, int rank, ResolvedSupports supports) => Safe(() =>
    {
        if (actions >= maxCasts.Value)
        {
            return;
        }
        Trace t = new() { Action = ++actions, Skill = skill, Rank = rank };
        Attacks.Add(attack, t);
        ChainFlightDiagnostics.Compare(attack, message => Write(t, message));
        // A null Linked list prints as an empty support list.
        Write(t, $"selected Attack#{RuntimeHelpers.GetHashCode(attack)}, supports=[{string.Join(",", supports.Linked?.Select(s => $"{s.Support.Name}:{s.EffectiveRank}") ?? Array.Empty<string>())}], " +
            $"support CH={supports.Chains} PI={supports.Pierces} extra={supports.ExtraProjectiles}; {Stats()}");
    });

    /// <summary>
    /// Reads the current progress object through its static getter and prints each named stat from
    /// its stat set. A stat name missing from the enum makes Enum.Parse throw, which the caller's
    /// Safe catches.
    /// </summary>
    private static string Stats()
    {
        object currentProgress = progress.Invoke(null, null);
        object stats = currentProgress == null ? null : progressStats.GetValue(currentProgress);
        if (stats == null)
        {
            return "native stats absent";
        }
        // The enum type is taken from the already parsed CreateGround value instead of being
        // looked up again.
        Type stat = createGround.GetType();
        return string.Join(" ", new[] { "ProjectileChain", "ProjectileChainChance", "ProjectilePierce", "ProjectilePierceChance",
            "ProjectileBounce", "ProjectileBounceChance", "ProjectileSpeedPct", "CreateGround" }.Select(name => name + "=" +
            statGet.Invoke(stats, new object[] { Enum.Parse(stat, name) }))) +
            "; unscoped aggregates only, CreateGround mentioned=" + statMentions.Invoke(stats, new object[] { createGround });
    }

    private static string Info(Projectile p)
    {
        Component pm = p.GetComponent(mods);
        // Prints absent when the projectile has no component of the mods type. A field name
        // missing on that type makes GetField return null and the read throw.
        string Field(string name) => pm == null ? "absent" : Convert.ToString(mods.GetField(name, Instance).GetValue(pm));
        // The Unity bool conversion on net treats both null and destroyed views as false.
        ZNetView net = view.GetValue(p) as ZNetView;
        return $"P{p.GetInstanceID()} {p.name}, ownerLocal={ReferenceEquals(owner.GetValue(p), Player.m_localPlayer)}, " +
            $"netValid={net && net.IsValid()}, netOwner={net && net.IsValid() && net.IsOwner()}, " +
            $"ProjMods={pm != null}, " + "CH=" + Field("Chain") + " PI=" + Field("Pierce") + " BO=" + Field("Bounce") +
            " volley=" + Field("Volley") + " handled=" + Field("Handled") + " continuation=" + Field("Continuation");
    }

    private static void Started(Attack __instance, bool __result) => Safe(() =>
    {
        if (Attacks.TryGetValue(__instance, out Trace t))
        {
            Write(t, "Attack.Start=" + __result);
        }
    });
    /// <summary>
    /// Runs outside Safe. For an untracked attack, TryGetValue sets current to null, so its
    /// projectiles do not inherit an outer cast's trace. While inactive, current is left as it was.
    /// </summary>
    private static void Burst(Attack __instance, out Trace __state)
    {
        __state = current;
        if (Active)
        {
            Attacks.TryGetValue(__instance, out current);
        }
    }
    /// <summary>
    /// Shared finalizer that puts back the trace saved by the matching prefix.
    /// </summary>
    private static void Restore(Trace __state) => current = __state;

    private static void Setup(Projectile __instance) => Safe(() =>
    {
        Trace t = current;
        // When no trace is in scope, the attack read from the other assembly's creatingProjectile
        // static field is used to find one.
        if (t == null && creating.GetValue(null) is Attack a)
        {
            Attacks.TryGetValue(a, out t);
        }
        if (t == null)
        {
            return;
        }
        Shots.Remove(__instance);
        Shots.Add(__instance, t);
        Write(t, "Setup " + Info(__instance));
    });

    /// <summary>
    /// __0 is the hit collider and __2 the water flag. Untracked projectiles leave __state null,
    /// which makes HitDone and HitEnd do nothing.
    /// </summary>
    private static void Hit(Projectile __instance, Collider __0, bool __2, out HitFrame __state)
    {
        __state = null;
        if (!Active || !Shots.TryGetValue(__instance, out Trace t))
        {
            return;
        }
        var frame = new HitFrame { Trace = t, Projectile = __instance.GetInstanceID() };
        __state = frame;
        Safe(() =>
        {
            frame.Before = (bool)didHit.GetValue(__instance);
            // Surface is Character when the hit object has a Character parent, terrain/scenery for
            // any other live collider, and null otherwise.
            Character hit = __0 ? Projectile.FindHitObject(__0)?.GetComponentInParent<Character>() : null;
            Write(t, $"OnHit enter {Info(__instance)} water={__2}, surface={(hit ? "Character" : __0 ? "terrain/scenery" : "null")}, didHit={frame.Before}");
        });
    }
    private static void HitDone(Projectile __instance, bool __runOriginal, HitFrame __state) => Safe(() =>
    {
        if (__state != null)
        {
            // Unity's bool conversion on __instance guards the m_didHit read in case OnHit
            // destroyed the projectile.
            Write(__state.Trace, $"OnHit exit P{__state.Projectile}, originalRan={__runOriginal}, alive={__instance}, didHit={(__instance ? didHit.GetValue(__instance) : null)}");
        }
    });
    /// <summary>
    /// Only logs. Because it returns void, the exception itself is left as Harmony found it.
    /// </summary>
    private static void HitEnd(Exception __exception, HitFrame __state) => Safe(() =>
    {
        if (__state != null && __exception != null)
        {
            Write(__state.Trace, "OnHit exception=" + __exception.GetType().Name);
        }
    });

    private static void Spawn(Projectile __0, out Trace __state)
    {
        __state = current;
        if (Active)
        {
            // The projectile passed to Spawn selects the trace, and the Restore finalizer undoes
            // the switch.
            Shots.TryGetValue(__0, out current);
        }
        Safe(() => { if (current != null) { Write(current, "native Spawn begin " + Info(__0)); } });
    }
    /// <summary>
    /// Runs before the Restore finalizer, so current is still the spawn's trace here.
    /// </summary>
    private static void SpawnDone(object __result) => Safe(() => { if (current != null) { Write(current, "native Spawn result=" + (__result != null)); } });
    private static void Link(Vector3 __0, Character __1, HashSet<Character> __2, bool __result) => Safe(() =>
    {
        if (current != null)
        {
            Write(current, $"NextLink selected={__result}; from={__0}, previous-hit count={__2?.Count}; " +
                (__result ? "native target accepted" : "native selector rejected all candidates (range/hostility/history/visibility); no replacement selection"));
        }
        // Only on rejection, the three nearest characters other than the caster are listed,
        // ordered by squared distance from the link origin. seen shows whether each is in the
        // exclusion set. Nothing here changes the selection.
        if (current != null && !__result)
        {
            Vector3 from = __0;
            var caster = __1;
            HashSet<Character> exclude = __2;
            foreach (Character c in Character.GetAllCharacters().Where(c => c && c != caster).OrderBy(c => (c.GetCenterPoint() - from).sqrMagnitude).Take(3))
            {
                Write(current, $"NextLink rejection observations C{c.GetInstanceID()}: " +
                    $"distance={(c.GetCenterPoint() - from).magnitude:0.##}, dead={c.IsDead()}, tamed={c.IsTamed()}, " +
                    $"seen={exclude?.Contains(c)}, player={c.IsPlayer()}; native range/LOS/hostility decision not overridden");
            }
        }
    });
    /// <summary>
    /// Looks up the projectile directly instead of using current, so it logs even when no enclosing
    /// hook set a trace.
    /// </summary>
    private static void Ricochet(Projectile __0) => Safe(() => { if (Shots.TryGetValue(__0, out Trace t)) { Write(t, "Ricochet enter " + Info(__0)); } });
    private static void NativeImpact(Projectile __0, out Trace __state)
    {
        __state = current;
        if (Active)
        {
            Shots.TryGetValue(__0, out current);
        }
        Safe(() => { if (current != null) { Write(current, "native continuation Postfix entered " + Info(__0)); } });
    }
    /// <summary>
    /// Restores in the postfix, and the Restore finalizer restores again. If the original throws,
    /// the postfix is skipped and the finalizer alone restores.
    /// </summary>
    private static void NativeImpactDone(Trace __state) => current = __state;
    private static void GroundImpact(Projectile __0, out Trace __state)
    {
        __state = current;
        if (Active)
        {
            Shots.TryGetValue(__0, out current);
        }
        Safe(() => { if (current != null) { Write(current, $"GroundEffects.SpellImpact entered; {Stats()}"); } });
    }
    /// <summary>
    /// The restore here sits inside Safe, so it only happens while Active. The Restore finalizer
    /// bound for this hook puts current back in every case.
    /// </summary>
    private static void GroundImpactDone(Trace __state) => Safe(() => { if (current != null) { Write(current, $"GroundImpact exit; native LastImpact={groundReason.GetValue(null)}; SpellGround.Last={spellReason?.GetValue(null)}"); } current = __state; });
    /// <summary>
    /// Logs only when a trace is in scope, for example one set by GroundImpact. __2 is the raw
    /// damage, __4 the profile and __7 the projectile flag.
    /// </summary>
    private static void GroundResolve(HitData.DamageTypes __2, object __4, bool __7) => Safe(() =>
    {
        if (current == null)
        {
            return;
        }
        HitData.DamageTypes raw = __2;
        Write(current, $"FromSpell invoked projectile={__7}, profile={__4}, raw fire={raw.m_fire:0.##} cold={raw.m_frost:0.##} lightning={raw.m_lightning:0.##}");
    });
    private static void GroundResolved(object __result) => Safe(() => { if (current != null) { Write(current, "FromSpell created=" + (__result != null) + "; native reason=" + groundReason.GetValue(null)); } });

    /// <summary>
    /// Logs capability flags and the patches currently attached to each listed target. Because this
    /// goes through Write, these lines count toward the event limit.
    /// </summary>
    private static void DumpPatches() => Safe(() =>
    {
        Write(null, $"Capabilities: coreSpell={FireballSpell.ProjectilePipelineReady}, Chain={SpellChains.Ready}, Pierce={SpellChains.PierceReady}, " +
            $"bowObserver={BowProjectileHits.Ready}, projectileMethodHealthy={CombatPatchSafety.ProjectileHealthy}, meleeMethodHealthy={CombatPatchSafety.MeleeHealthy}");
        Assembly pov = Plugin.PovAssembly;
        MethodInfo[] targets =
        {
            typeof(Attack).GetMethod("Start", Instance), typeof(Attack).GetMethod("FireProjectileBurst", Instance),
            typeof(Attack).GetMethod("GetProjectileSpawnPoint", Instance), typeof(Projectile).GetMethod("Setup", Instance),
            typeof(Projectile).GetMethod("OnHit", Instance), pov.GetType("PassiveTree.ProjectileMods+Projectile_Setup", true).GetMethod("Postfix", Static),
            pov.GetType("PassiveTree.ProjectileMods+Projectile_OnHit", true).GetMethod("Postfix", Static),
            pov.GetType("PassiveTree.ProjectileMods+Projectile_OnHit", true).GetMethod("Spawn", Static),
            pov.GetType("PassiveTree.GroundEffects+SpellImpact", true).GetMethod("Postfix", Static),
        };
        foreach (MethodInfo t in targets)
        {
            // GetPatchInfo returns null for a method with no patches, which prints as an empty
            // list.
            Patches info = Harmony.GetPatchInfo(t);
            IEnumerable<Patch> patches = info == null ? Enumerable.Empty<Patch>() :
                info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers);
            Write(null, $"{t.DeclaringType.Name}.{t.Name} patches=[" + string.Join(";", patches.Select(p =>
                $"{p.owner}:{p.PatchMethod.DeclaringType?.FullName}.{p.PatchMethod.Name} priority={p.priority}")) + "]");
        }
    });
}
