/*
 * Adds a per-attack flat bleeding value to PoV's native cross-ailment payload, so the native bleed
 * logic applies it. Initialize first checks that the native read and write methods still have the
 * expected IL layout. It then computes the bleeding slot, binds delegates and installs postfixes.
 * Track accumulates a value per Attack, and Stamp copies it onto each HitData after ModifyDamage.
 * AfterCapture writes the value once into the hit's payload, while CopyPending hands a value that
 * has not been written yet to a critical-hit clone instead. GrantHit attaches a value to a hit
 * directly, and the remaining two postfixes only log when tracing is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using static ValheimWeaponGems.Plugin;

namespace ValheimWeaponGems
{
    // Bridges VWG's attack-scoped magnitude item to native Path of Valheiman.
    // PoV still owns the resulting ailment. A prefix on Attack must not be
    // used: native crits, lifesteal, recoil, recursive damage, and proc
    // clones create separate HitData objects through the same Attack class.
    internal static class AttackBleedingChance
    {
        /// <summary>
        /// Bound to native CrossAilments.Put; AfterCapture passes it a payload with only the
        /// bleeding slot set.
        /// </summary>
        private static Action<HitData, float[]>? put;
        /// <summary>
        /// Reads the native flat bleeding value of a hit; used only by the trace logs and their
        /// thresholds.
        /// </summary>
        private static Func<HitData, float>? nativeFlat;
        private static Func<Character, bool>? nativeBleeding;
        private static Func<HitData>? currentHit;
        private static float[]? lastChance;
        /// <summary>
        /// payloadSize is five rows of Kinds.Length floats, and bleedSlot is row three plus the
        /// bleeding index; these are the offsets the IL checks in Initialize confirm.
        /// </summary>
        private static int payloadSize, bleedSlot;
        private static ManualLogSource? logger;
        /// <summary>
        /// Entries go away with their Attack or HitData keys; ConditionalWeakTable.Add throws on a
        /// duplicate key, so every Add here is guarded by a TryGetValue check.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Grant> Attacks = new();
        private static readonly ConditionalWeakTable<HitData, Grant> Hits = new();
        internal static ConfigEntry<bool>? Diagnostics;
        internal static bool TraceEnabled => Diagnostics?.Value ?? false;
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Flat is the value to apply; Written marks a hit whose payload was put, and Forwarded
        /// marks one whose pending value moved to a clone. Either flag blocks any further write for
        /// that hit.
        /// </summary>
        private sealed class Grant { internal float Flat; internal bool Written, Forwarded; }

        internal static void Initialize(ManualLogSource log)
        {
            logger = log;
            Ready = Install(log, "attack-bleed-chance", "skill-scoped native bleeding chance", harmony =>
            {
                Assembly pov = PovAssembly;
                Type crossAilments = pov.GetType("PassiveTree.CrossAilments", true);
                Type subject = pov.GetType("PassiveTree.Subject", true);
                Array kinds = AccessTools.DeclaredField(crossAilments, "Kinds")?.GetValue(null) as Array
                              ?? throw new MissingFieldException(crossAilments.FullName, "Kinds");
                // The parsed Bleeding value is boxed and matched by equality against the boxed
                // Kinds entries; a result of -1 means the kind is absent.
                int bleeding = Array.IndexOf(ToEnums(kinds), Enum.Parse(subject, "Bleeding"));
                if (bleeding < 0 || kinds.Length == 0)
                    throw new InvalidOperationException("Native bleeding payload kind unavailable.");

                MethodInfo read = AccessTools.DeclaredMethod(crossAilments, "ReadFlat", new[] { typeof(HitData), subject })!;
                MethodInfo capture = AccessTools.DeclaredMethod(crossAilments, "Capture",
                    new[] { typeof(Character), typeof(HitData), pov.GetType("PassiveTree.StatSet", true), pov.GetType("PassiveTree.Subjects", true) })!;
                MethodInfo putMethod = AccessTools.DeclaredMethod(crossAilments, "Put", new[] { typeof(HitData), typeof(float[]) })!;
                if (read?.ReturnType != typeof(float) || capture?.ReturnType != typeof(void) || putMethod?.ReturnType != typeof(void))
                    throw new MissingMethodException("Native cross-ailment payload contract changed.");

                FieldInfo kindsField = AccessTools.DeclaredField(crossAilments, "Kinds")!;
                var readCode = Original(read);
                var putCode = Original(putMethod);
                // The pattern is intentionally tied to the reverse-engineered
                // layout while still whole-sequence checked. A changed native
                // layout must fail closed, not write magnitude to a guessed
                // offset or misclassify stamina/cost as bleed damage.
                int readAnchor = Enumerable.Count(Enumerable.Range(0, Math.Max(0, readCode.Count - 7)), i =>
                    readCode[i].opcode == OpCodes.Ldc_I4_3 && readCode[i + 1].LoadsField(kindsField) &&
                    readCode[i + 2].opcode == OpCodes.Ldlen && readCode[i + 3].opcode == OpCodes.Conv_I4 &&
                    readCode[i + 4].opcode == OpCodes.Mul && readCode[i + 5].opcode == OpCodes.Ldloc_0 &&
                    readCode[i + 6].opcode == OpCodes.Add && readCode[i + 7].opcode == OpCodes.Ldelem_R4);
                // Put must size its data by Kinds.Length * 5 exactly once, which matches
                // payloadSize below.
                int putAnchor = Enumerable.Count(Enumerable.Range(0, Math.Max(0, putCode.Count - 4)), i =>
                    putCode[i].LoadsField(kindsField) && putCode[i + 1].opcode == OpCodes.Ldlen &&
                    putCode[i + 2].opcode == OpCodes.Conv_I4 && putCode[i + 3].opcode == OpCodes.Ldc_I4_5 &&
                    putCode[i + 4].opcode == OpCodes.Mul);
                if (readAnchor != 1 || putAnchor != 1)
                    throw new InvalidOperationException("Native bleeding flat payload layout changed; skill adapter not installed.");

                put = AccessTools.MethodDelegate<Action<HitData, float[]>>(putMethod);
                object bleedingSubject = Enum.Parse(subject, "Bleeding");
                nativeFlat = hit => (float)read.Invoke(null, new[] { hit, bleedingSubject });
                nativeBleeding = AccessTools.MethodDelegate<Func<Character, bool>>(AccessTools.DeclaredMethod(
                    pov.GetType("PassiveTree.Combat", true), "Bleeding", new[] { typeof(Character) })!);
                currentHit = AccessTools.MethodDelegate<Func<HitData>>(AccessTools.DeclaredMethod(
                    pov.GetType("PassiveTree.Ailments", true), "get_Hit", Type.EmptyTypes)!);
                // May stay null; AfterPhysical guards its read with a length check.
                lastChance = AccessTools.DeclaredField(pov.GetType("PassiveTree.AilmentGauges", true), "LastChance")?.GetValue(null) as float[];
                payloadSize = kinds.Length * 5;
                // Example: with four kinds and bleeding at index 1, the payload holds 20 floats
                // and the value goes to index 13.
                bleedSlot = kinds.Length * 3 + bleeding;

                // Attack.ModifyDamage is the general channel for main attacks,
                // projectiles, explosions, and PoV procs. Only a pending
                // contribution may cross a CriticalHits handoff.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), "ModifyDamage", new[] { typeof(HitData), typeof(float) }),
                    postfix: new HarmonyMethod(typeof(AttackBleedingChance), nameof(Stamp)));
                harmony.Patch(capture, postfix: new HarmonyMethod(typeof(AttackBleedingChance), nameof(AfterCapture)));
                MethodInfo copyBudget = AccessTools.DeclaredMethod(pov.GetType("PassiveTree.CriticalHits", true), "CopyBudget",
                    new[] { typeof(HitData), typeof(HitData) }) ?? throw new MissingMethodException("CriticalHits.CopyBudget");
                harmony.Patch(copyBudget, postfix: new HarmonyMethod(typeof(AttackBleedingChance), nameof(CopyPending)));
                harmony.Patch(AccessTools.DeclaredMethod(pov.GetType("PassiveTree.AilmentGauges+Physical", true), "Postfix"),
                    postfix: new HarmonyMethod(typeof(AttackBleedingChance), nameof(AfterPhysical)));
                harmony.Patch(AccessTools.DeclaredMethod(pov.GetType("PassiveTree.Combat", true), "Wounded",
                    new[] { typeof(Character), typeof(Player), typeof(float), typeof(float) }),
                    postfix: new HarmonyMethod(typeof(AttackBleedingChance), nameof(AfterWounded)));

                log.LogInfo("VWG bleeding chance uses native CrossAilments flat payload, captured after native stats; no custom wound or DoT.");
            });
        }

        /// <summary>
        /// Gets a method's unpatched IL through the two-parameter GetOriginalInstructions overload
        /// whose second parameter is not by-ref, passing null for it.
        /// </summary>
        private static List<CodeInstruction> Original(MethodInfo method)
            => ((IEnumerable<CodeInstruction>)typeof(PatchProcessor).GetMethods(BindingFlags.Static | BindingFlags.Public).Single(m =>
                m.Name == "GetOriginalInstructions" && m.GetParameters().Length == 2 && !m.GetParameters()[1].ParameterType.IsByRef)
                .Invoke(null, new object?[] { method, null })!)
                .ToList();

        /// <summary>
        /// Boxes each element as Enum so that Array.IndexOf compares the entries by value.
        /// </summary>
        private static Enum[] ToEnums(Array values)
        {
            Enum[] enums = new Enum[values.Length];
            for (int i = 0; i < values.Length; i++) enums[i] = (Enum)values.GetValue(i)!;
            return enums;
        }

        /// <summary>
        /// Repeated calls for one attack add up; zero, negative, NaN and infinite values are
        /// ignored, as is everything while the adapter is not Ready.
        /// </summary>
        internal static void Track(Attack attack, float flat)
        {
            if (Ready && flat > 0f && !float.IsNaN(flat) && !float.IsInfinity(flat))
                Attacks.GetValue(attack, _ => new Grant()).Flat += flat;
        }

        /// <summary>
        /// The first grant for a hit wins; later calls for the same hit are ignored.
        /// </summary>
        internal static void GrantHit(HitData hit, float flat)
        {
            // Late native pipeline clones, such as ash-cloud residue, have no
            // Attack constructor hook and can miss ModifyDamage's clone copy.
            if (Ready && hit != null && flat > 0f && !Hits.TryGetValue(hit, out _))
                Hits.Add(hit, new Grant { Flat = flat });
        }

        /// <summary>
        /// Gives each hit an attack produces its own Grant, holding a snapshot of the attack's
        /// total at that moment; Track calls made afterwards do not change hits that were already
        /// stamped.
        /// </summary>
        private static void Stamp(Attack __instance, HitData __0)
        {
            if (__0 != null && Attacks.TryGetValue(__instance, out Grant? grant) && !Hits.TryGetValue(__0, out _))
                Hits.Add(__0, new Grant { Flat = grant.Flat });
        }

        /// <summary>
        /// __1 is Capture's HitData argument. Example: a grant of 0.25 puts 0.25 at bleedSlot with
        /// every other slot zero, and Written then blocks a second put if Capture runs on that hit
        /// again.
        /// </summary>
        private static void AfterCapture(HitData __1)
        {
            if (__1 == null || !Hits.TryGetValue(__1, out Grant? grant) || grant.Written || grant.Forwarded) return;
            float[] payload = new float[payloadSize];
            payload[bleedSlot] = grant.Flat;
            put!(__1, payload);
            grant.Written = true;
            if (TraceEnabled) logger!.LogInfo($"VWG bleed contribution accepted on prepared hit: +{grant.Flat:P0}, native flat={nativeFlat!(__1):P0}, Slash={__1.m_damage.m_slash:0.##}.");
        }

        /// <summary>
        /// __0 is the source hit and __1 the clone. Only an unwritten value moves, and the source
        /// is then marked Forwarded so it never writes. A clone that already has its own grant is
        /// left unchanged.
        /// </summary>
        private static void CopyPending(HitData __0, HitData __1)
        {
            if (__0 == null || __1 == null || !Hits.TryGetValue(__0, out Grant? grant) || grant.Written || grant.Forwarded || Hits.TryGetValue(__1, out _)) return;
            Hits.Add(__1, new Grant { Flat = grant.Flat });
            grant.Forwarded = true;
            if (TraceEnabled) logger!.LogInfo("VWG pending bleed contribution transferred to native damage clone.");
        }

        /// <summary>
        /// Trace only; prints lastChance index 2 as read, or -1 when the array is missing or too
        /// short, and only for hits whose native flat is at least 1 (100%).
        /// </summary>
        private static void AfterPhysical(Character __0, HitData __1)
        {
            if (!TraceEnabled || __1 == null || __0 == null || nativeFlat!(__1) < 1f) return;
            logger!.LogInfo($"VWG/native physical ailment hook entered: Slash={__1.m_damage.m_slash:0.##}, " +
                           $"flat={nativeFlat(__1):P0}, last bleed chance={(lastChance?.Length > 2 ? lastChance[2] : -1f):P0}, " +
                           $"native wound active={nativeBleeding!(__0)}. Native defenses/source rules still apply.");
        }

        /// <summary>
        /// Trace only; logs when the hit that PoV reports as current carries a native flat of at
        /// least 1.
        /// </summary>
        private static void AfterWounded(Character __0, float __2, float __3, bool __result)
        {
            if (!TraceEnabled || !__result) return;
            HitData? hit = currentHit!();
            if (hit != null && nativeFlat!(hit) >= 1f)
                logger!.LogInfo($"VWG/native wound created/refreshed: target={__0.name}, native DPS={__2:0.##}, duration={__3:0.##}s.");
        }
    }
}
