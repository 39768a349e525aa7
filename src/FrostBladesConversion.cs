/*
 * Adds extra damage conversion to hits built by the PassiveTree assembly, using Harmony patches
 * and delegates compiled from reflection. Track ties an Attack to a Context. Mark stamps each
 * HitData passing through that attack's ModifyDamage, and Copy carries the stamp to hits copied by
 * CriticalHits.CopyBudget. On the first Effects.BuildBlow for a stamped hit, Enter puts its
 * Context in the thread-static current, the transpiled start of BuildBlow swaps in a stat set with
 * an added native Physical conversion, and the Conversion.Hit postfix moves cold toward fire.
 * Leave then restores the previous current, and Preview runs a calculation under a supports-only
 * Context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimWeaponGems
{
    internal static class FrostBladesConversion
    {
        /// <summary>
        /// Per-hit marker. Built turns true once BuildBlow has consumed the Context, so later
        /// BuildBlow calls for the same hit run without it.
        /// </summary>
        private sealed class Stamp
        {
            internal Context Context;
            internal bool Built;
        }

        /// <summary>
        /// Element indices passed to the Converted delegates in ColdToFire.
        /// </summary>
        private const int Fire = 3;
        private const int Frost = 4;

        /// <summary>
        /// Weak tables: an entry lives only as long as its Attack or HitData key, so nothing here
        /// removes entries.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Context> Attacks = new ConditionalWeakTable<Attack, Context>();
        private static readonly ConditionalWeakTable<HitData, Stamp> Hits = new ConditionalWeakTable<HitData, Stamp>();
        /// <summary>
        /// Thread-static, so each thread has its own active Context. It is null outside a stamped
        /// BuildBlow or a Preview.
        /// </summary>
        [ThreadStatic] private static Context current;
        /// <summary>
        /// Compiled in the Bind methods. Each takes a StatSet typed as object and returns the set
        /// that With produces for a fixed one-element Mod array.
        /// </summary>
        private static Func<object, object> withConversion;
        private static Func<object, object> withPoisonConversion;
        private static Func<object, object> withFullColdConversion;
        private static Func<object, object> withLightningConversion;
        private static Func<object, int> version;
        /// <summary>
        /// From, Into, Add and ScaleInto on a Conversion+Converted instance. They are bound only by
        /// BindNative, which ColdToFire depends on.
        /// </summary>
        private static Func<object, int, int, float> from;
        private static Func<object, int, float> into;
        private static Action<object, int, int, float> add;
        private static Action<object, int, float> scaleInto;

        /// <summary>
        /// Holds what Plugin.Install returned for the main binding. The three properties below also
        /// require their own delegate to be compiled.
        /// </summary>
        internal static bool Ready { get; private set; }
        internal static bool PoisonReady { get { return Ready && withPoisonConversion != null; } }
        internal static bool FullColdReady { get { return Ready && withFullColdConversion != null; } }
        internal static bool LightningReady { get { return Ready && withLightningConversion != null; } }

        internal static void InitializeLightning(ManualLogSource log)
        {
            Plugin.Install(log, "lightning-arrow-conversion", "Lightning Arrow native Physical-to-Lightning binding",
                _ => { BindLightning(Plugin.PovAssembly); });
        }

        internal static void BindLightning(Assembly pov)
        {
            // Each GetType passes true, so a missing type throws and no delegate is assigned.
            Type set = pov.GetType("PassiveTree.StatSet", true);
            Type modType = pov.GetType("PassiveTree.Mod", true);
            Type subject = pov.GetType("PassiveTree.Subject", true);
            // Same shape as BindNative, but with a 0.5 conversion value and Lightning as the
            // second Overs entry.
            object mod = Activator.CreateInstance(modType, Enum.Parse(pov.GetType("PassiveTree.Stat", true), "Conversion"), 0.5f, false);
            modType.GetField("Form").SetValue(mod, Enum.Parse(pov.GetType("PassiveTree.Form", true), "Native"));
            Array overs = Array.CreateInstance(subject, 2);
            overs.SetValue(Enum.Parse(subject, "Physical"), 0);
            overs.SetValue(Enum.Parse(subject, "Lightning"), 1);
            modType.GetField("Overs").SetValue(mod, overs);
            Array mods = Array.CreateInstance(modType, 1);
            mods.SetValue(mod, 0);
            ParameterExpression stats = Expression.Parameter(typeof(object), "stats");
            withLightningConversion = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Call(
                Expression.Convert(stats, set), set.GetMethod("With", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), Expression.Constant(mods, modType.MakeArrayType())), typeof(object)), stats).Compile();
        }

        internal static void InitializeFullCold(ManualLogSource log)
        {
            Plugin.Install(log, "ice-shot-conversion", "Ice Shot cone native full Physical-to-Cold binding", _ => { BindFullCold(Plugin.PovAssembly); });
        }

        internal static void BindFullCold(Assembly pov)
        {
            Type set = pov.GetType("PassiveTree.StatSet", true);
            Type modType = pov.GetType("PassiveTree.Mod", true);
            Type subject = pov.GetType("PassiveTree.Subject", true);
            // Conversion value 1 with Frost as the target, unlike BindNative's 0.6.
            object mod = Activator.CreateInstance(modType, Enum.Parse(pov.GetType("PassiveTree.Stat", true), "Conversion"), 1f, false);
            modType.GetField("Form").SetValue(mod, Enum.Parse(pov.GetType("PassiveTree.Form", true), "Native"));
            Array overs = Array.CreateInstance(subject, 2);
            overs.SetValue(Enum.Parse(subject, "Physical"), 0);
            overs.SetValue(Enum.Parse(subject, "Frost"), 1);
            modType.GetField("Overs").SetValue(mod, overs);
            Array mods = Array.CreateInstance(modType, 1);
            mods.SetValue(mod, 0);
            ParameterExpression stats = Expression.Parameter(typeof(object), "stats");
            withFullColdConversion = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Call(
                Expression.Convert(stats, set), set.GetMethod("With", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), Expression.Constant(mods, modType.MakeArrayType())), typeof(object)), stats).Compile();
        }

        internal static void InitializePoison(ManualLogSource log)
        {
            // Cleared first, so a failure in BindPoison leaves it null and keeps PoisonReady
            // false, since the field is assigned only as the last step.
            withPoisonConversion = null;
            Plugin.Install(log, "viper-strike-conversion", "Viper Strike native Physical-to-Poison binding", _ => { BindPoison(Plugin.PovAssembly); });
        }

        internal static void Initialize(ManualLogSource log)
        {
            Ready = Plugin.Install(log, "frost-blades-conversion", "Frost Blades native conversion", harmony =>
            {
                Assembly pov = Plugin.PovAssembly;
                BindNative(pov);
                Type set = pov.GetType("PassiveTree.StatSet", true);
                MethodInfo build = AccessTools.DeclaredMethod(pov.GetType("PassiveTree.Effects", true), "BuildBlow");
                // Checks that parameter 2 is ref HitData and parameter 3 is the StatSet. Enter
                // reads __2, and the transpiler replaces argument 3. The throw comes before any
                // Patch call in this block.
                if (build.GetParameters()[2].ParameterType != typeof(HitData).MakeByRefType() || build.GetParameters()[3].ParameterType != set)
                    throw new MissingMethodException("Effects.BuildBlow signature");
                // The prefix sets current, the transpiler rewrites the stats argument, and the
                // finalizer restores current even when BuildBlow throws.
                harmony.Patch(build,
                    prefix: new HarmonyMethod(typeof(FrostBladesConversion), "Enter"),
                    transpiler: new HarmonyMethod(typeof(FrostBladesConversion), "UseScopedStats"),
                    finalizer: new HarmonyMethod(typeof(FrostBladesConversion), "Leave"));
                MethodInfo hit = pov.GetType("PassiveTree.Conversion", true).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Single(m => m.Name == "Hit" && m.GetParameters().Length == 5);
                harmony.Patch(hit, postfix: new HarmonyMethod(typeof(FrostBladesConversion), "ColdToFire"));
                // The ModifyDamage prefix stamps hits for tracked attacks.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), "ModifyDamage"),
                    prefix: new HarmonyMethod(typeof(FrostBladesConversion), "Mark"));
                harmony.Patch(AccessTools.DeclaredMethod(pov.GetType("PassiveTree.CriticalHits", true), "CopyBudget"),
                    postfix: new HarmonyMethod(typeof(FrostBladesConversion), "Copy"));
            });
        }

        internal static void BindNative(Assembly pov)
        {
            Type set = pov.GetType("PassiveTree.StatSet", true);
            Type modType = pov.GetType("PassiveTree.Mod", true);
            Type stat = pov.GetType("PassiveTree.Stat", true);
            Type subject = pov.GetType("PassiveTree.Subject", true);
            Type form = pov.GetType("PassiveTree.Form", true);
            // One Mod: Stat.Conversion with value 0.6 and Form Native, whose Overs array holds
            // Physical then Frost. The same array instance becomes a constant inside the compiled
            // lambda and is reused on every call.
            object mod = Activator.CreateInstance(modType, Enum.Parse(stat, "Conversion"), 0.6f, false);
            modType.GetField("Form").SetValue(mod, Enum.Parse(form, "Native"));
            Array overs = Array.CreateInstance(subject, 2);
            overs.SetValue(Enum.Parse(subject, "Physical"), 0);
            overs.SetValue(Enum.Parse(subject, "Frost"), 1);
            modType.GetField("Overs").SetValue(mod, overs);
            Array mods = Array.CreateInstance(modType, 1);
            mods.SetValue(mod, 0);
            ParameterExpression stats = Expression.Parameter(typeof(object), "stats");
            MethodInfo with = set.GetMethod("With", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            withConversion = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Call(
                Expression.Convert(stats, set), with, Expression.Constant(mods, modType.MakeArrayType())), typeof(object)), stats).Compile();
            // Reads StatSet.Version, which ScopedStats compares to decide whether its cached set
            // is stale.
            version = Expression.Lambda<Func<object, int>>(Expression.Property(Expression.Convert(stats, set), "Version"), stats).Compile();
            Type converted = pov.GetType("PassiveTree.Conversion+Converted", true);
            ParameterExpression index = Expression.Parameter(typeof(int));
            ParameterExpression other = Expression.Parameter(typeof(int));
            ParameterExpression amount = Expression.Parameter(typeof(float));
            from = Expression.Lambda<Func<object, int, int, float>>(Expression.Call(Expression.Convert(stats, converted), converted.GetMethod("From"), index, other), stats, index, other).Compile();
            into = Expression.Lambda<Func<object, int, float>>(Expression.Call(Expression.Convert(stats, converted), converted.GetMethod("Into"), index), stats, index).Compile();
            add = Expression.Lambda<Action<object, int, int, float>>(Expression.Call(Expression.Convert(stats, converted), converted.GetMethod("Add"), index, other, amount), stats, index, other, amount).Compile();
            scaleInto = Expression.Lambda<Action<object, int, float>>(Expression.Call(Expression.Convert(stats, converted), converted.GetMethod("ScaleInto"), index, amount), stats, index, amount).Compile();
        }

        internal static void BindPoison(Assembly pov)
        {
            Type set = pov.GetType("PassiveTree.StatSet", true);
            Type modType = pov.GetType("PassiveTree.Mod", true);
            Type subject = pov.GetType("PassiveTree.Subject", true);
            object mod = Activator.CreateInstance(modType, Enum.Parse(pov.GetType("PassiveTree.Stat", true), "Conversion"), 0.6f, false);
            modType.GetField("Form").SetValue(mod, Enum.Parse(pov.GetType("PassiveTree.Form", true), "Native"));
            Array overs = Array.CreateInstance(subject, 2);
            overs.SetValue(Enum.Parse(subject, "Physical"), 0);
            overs.SetValue(Enum.Parse(subject, "Poison"), 1);
            modType.GetField("Overs").SetValue(mod, overs);
            Array mods = Array.CreateInstance(modType, 1);
            mods.SetValue(mod, 0);
            ParameterExpression stats = Expression.Parameter(typeof(object), "stats");
            MethodInfo with = set.GetMethod("With", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            withPoisonConversion = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Call(
                Expression.Convert(stats, set), with, Expression.Constant(mods, modType.MakeArrayType())), typeof(object)), stats).Compile();
        }

        internal static void Track(Attack attack, Context context)
        {
            // ConditionalWeakTable.Add throws if this attack is already tracked.
            Attacks.Add(attack, context);
        }

        internal static T Preview<T>(ResolvedSupports supports, Func<T> calculate)
        {
            Context old = current;
            // Nests safely: the outer Context is saved and restored in finally. When the main
            // binding is not ready, calculate runs with no Context.
            current = Ready ? new Context { Supports = supports, SupportsOnly = true } : null;
            try { return calculate(); }
            finally { current = old; }
        }

        private static void Mark(Attack __instance, HitData __0)
        {
            // Only the first ModifyDamage for a hit stamps it. Hits that are untracked or null
            // stay unstamped.
            if (__0 != null && Attacks.TryGetValue(__instance, out Context context) && !Hits.TryGetValue(__0, out _))
                Hits.Add(__0, new Stamp { Context = context });
        }

        private static void Copy(HitData __0, HitData __1)
        {
            // Copies the Built flag as well, so a copy of an already built hit does not get the
            // Context applied again in BuildBlow.
            if (__0 != null && __1 != null && Hits.TryGetValue(__0, out Stamp source) && !Hits.TryGetValue(__1, out _))
                Hits.Add(__1, new Stamp { Context = source.Context, Built = source.Built });
        }

        private static void Enter(HitData __2, out Context __state)
        {
            // The outer current is saved for Leave, then cleared, so BuildBlow for an unstamped or
            // already built hit runs with no Context.
            __state = current;
            current = null;
            if (__2 != null && Hits.TryGetValue(__2, out Stamp stamp) && !stamp.Built)
            {
                current = stamp.Context;
                stamp.Built = true;
            }
        }

        private static void Leave(Context __state)
        {
            current = __state;
        }

        private static object ScopedStats(object stats)
        {
            Context context = current;
            // Null stats or no active Context pass through unchanged. So does a Preview Context,
            // which carries supports but no stat conversion.
            if (context == null || stats == null) return stats;
            if (context.SupportsOnly) return stats;
            int statsVersion = version(stats);
            // The cache is rebuilt when a different set object arrives, when the same set's
            // Version has changed, or on first use.
            if (!ReferenceEquals(context.Original, stats) || context.Version != statsVersion || context.Modified == null)
            {
                context.Original = stats;
                context.Version = statsVersion;
                // Priority when several flags are set: Poison, then Lightning, then full Cold,
                // else the default 0.6 Physical-to-Frost set.
                context.Modified = context.PhysicalToPoison ? withPoisonConversion(stats)
                    : context.PhysicalToLightning ? withLightningConversion(stats)
                    : context.FullPhysicalToCold ? withFullColdConversion(stats) : withConversion(stats);
            }
            return context.Modified;
        }

        private static IEnumerable<CodeInstruction> UseScopedStats(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Prepended before the original body: argument 3 is passed through ScopedStats, cast
            // back to the parameter type, and stored back, so the whole method sees the
            // replacement set.
            yield return new CodeInstruction(OpCodes.Ldarg_3);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(FrostBladesConversion), "ScopedStats"));
            yield return new CodeInstruction(OpCodes.Castclass, __originalMethod.GetParameters()[3].ParameterType);
            yield return new CodeInstruction(OpCodes.Starg_S, (byte)3);
            foreach (CodeInstruction instruction in instructions) yield return instruction;
        }

        private static void ColdToFire(ref HitData.DamageTypes __0, object __3)
        {
            // Acts only inside a stamped BuildBlow or a Preview.
            if (current == null) return;
            ResolvedSupports supports = current.Supports;
            // Conversion is capped at 1. The method returns when there is no frost damage, or when
            // both the conversion and the extra fire are zero.
            float converted = Math.Min(1f, supports.ColdConverted);
            if (__0.m_frost <= 0f || (converted == 0f && supports.ColdExtraFire == 0f)) return;
            // Example: ColdConverted 0.5 and ColdExtraFire 0.2 give ratio 0.7.
            float ratio = converted + supports.ColdExtraFire;
            if (__3 != null)
            {
                // Frost not reported by Into(Frost). With m_frost 100 and Into 60, frost is 40.
                float frost = Math.Max(0f, __0.m_frost - into(__3, Frost));
                for (int element = 0; element < 8; element++)
                    add(__3, element, Fire, @from(__3, element, Frost) * ratio);
                // The remaining 40 adds 28 under Frost to Fire. Into(Frost) is then scaled by 1
                // minus converted, which is 0.5 in the example.
                add(__3, Frost, Fire, frost * ratio);
                scaleInto(__3, Frost, 1f - converted);
            }
            // Zeroed on this supports value so that the ApplyBaseDamage call below adds no flat
            // cold or flat lightning.
            supports.FlatCold = supports.FlatLightning = 0f;
            __0 = supports.ApplyBaseDamage(__0);
        }

        /// <summary>
        /// Per-attack settings plus the ScopedStats cache. Original and Version identify the stat
        /// set that Modified was built from.
        /// </summary>
        internal sealed class Context
        {
            internal ResolvedSupports Supports;
            internal bool PhysicalToPoison;
            internal bool FullPhysicalToCold;
            internal bool PhysicalToLightning;
            internal bool SupportsOnly;
            internal object Original;
            internal object Modified;
            internal int Version;
        }
    }
}
