/*
 * Gives Viper Strike attacks a 60% base Poison chance through PoV's native cross-ailment payload,
 * plus a one-shot visual flag per attack. Track registers an Attack with a VisualReceipt, and
 * Mark, run after ModifyDamage, gives each of its hits a Grant that points at that receipt.
 * AfterCapture writes the poison slot once per hit, and CopyPending moves a grant to a
 * critical-hit clone. TakeVisual and HasVisual consume or test the receipt, which all hits of one
 * attack share. BindNative resolves the slot and the tunable reader, and Initialize verifies the
 * native IL layout before patching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using static ValheimWeaponGems.Plugin;

namespace ValheimWeaponGems
{

    // Viper Strike: its 60% is a skill-specific base; native Poison receives
    // it and keeps the native chance modifiers and defenses.
    internal static class AttackPoisonChance
    {
        private static Action<HitData, float[]>? put;
        private static Func<string, float>? tuning;
        /// <summary>
        /// Same layout as the bleeding adapter: Kinds.Length * 5 floats, with the chance at
        /// Kinds.Length * 3 + the Poisoning index.
        /// </summary>
        private static int payloadSize, slot;
        private static ManualLogSource? log;
        /// <summary>
        /// One receipt per attack, shared by every Grant derived from it, so the visual can be
        /// taken only once per attack.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, VisualReceipt> Attacks = new();
        private static readonly ConditionalWeakTable<HitData, Grant> Hits = new();
        private sealed class VisualReceipt { internal bool Used; }
        private sealed class Grant { internal bool Written, Forwarded; internal VisualReceipt Visual = null!; }
        internal static bool Ready { get; private set; }

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            Ready = Plugin.Install(logger, "viper-poison-chance", "Viper Strike native Poison chance", harmony =>
            {
                Assembly pov = Plugin.PovAssembly;
                // Runs first so the slot, payload size and delegates exist before any patch can
                // fire; any exception it throws leaves this callback just like the layout checks
                // below.
                BindNative(pov);
                Type crossAilments = pov.GetType("PassiveTree.CrossAilments", true);
                MethodInfo readFlat = AccessTools.DeclaredMethod(crossAilments, "ReadFlat")!;
                FieldInfo kinds = AccessTools.DeclaredField(crossAilments, "Kinds")!;
                MethodInfo putMethod = AccessTools.DeclaredMethod(crossAilments, "Put")!;
                MethodInfo original = typeof(PatchProcessor).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Single(m => m.Name == "GetOriginalInstructions" && m.GetParameters().Length == 2 && !m.GetParameters()[1].ParameterType.IsByRef);
                var readCode = ((IEnumerable<CodeInstruction>)original.Invoke(null, new object?[] { readFlat, null })!).ToList();
                // Exactly one row-three read in ReadFlat and one five-row size in Put must be
                // found, or patching stops.
                if (Enumerable.Count(Enumerable.Range(0, Math.Max(0, readCode.Count - 7)), i =>
                        readCode[i].opcode == OpCodes.Ldc_I4_3 && readCode[i + 1].LoadsField(kinds) &&
                        readCode[i + 2].opcode == OpCodes.Ldlen && readCode[i + 3].opcode == OpCodes.Conv_I4 &&
                        readCode[i + 4].opcode == OpCodes.Mul && readCode[i + 5].opcode == OpCodes.Ldloc_0 &&
                        readCode[i + 6].opcode == OpCodes.Add && readCode[i + 7].opcode == OpCodes.Ldelem_R4) != 1)
                    throw new InvalidOperationException("Native Poison flat chance payload layout changed.");
                var putCode = ((IEnumerable<CodeInstruction>)original.Invoke(null, new object?[] { putMethod, null })!).ToList();
                if (Enumerable.Count(Enumerable.Range(0, Math.Max(0, putCode.Count - 4)), i =>
                        putCode[i].LoadsField(kinds) && putCode[i + 1].opcode == OpCodes.Ldlen &&
                        putCode[i + 2].opcode == OpCodes.Conv_I4 && putCode[i + 3].opcode == OpCodes.Ldc_I4_5 &&
                        putCode[i + 4].opcode == OpCodes.Mul) != 1)
                    throw new InvalidOperationException("Native Poison payload size contract changed.");
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), "ModifyDamage"), postfix: new HarmonyMethod(typeof(AttackPoisonChance), nameof(Mark)));
                harmony.Patch(AccessTools.DeclaredMethod(crossAilments, "Capture"), postfix: new HarmonyMethod(typeof(AttackPoisonChance), nameof(AfterCapture)));
                harmony.Patch(AccessTools.DeclaredMethod(pov.GetType("PassiveTree.CriticalHits", true), "CopyBudget"),
                    postfix: new HarmonyMethod(typeof(AttackPoisonChance), nameof(CopyPending)));
            });
        }

        internal static void BindNative(System.Reflection.Assembly pov)
        {
            Type crossAilments = pov.GetType("PassiveTree.CrossAilments", true), subject = pov.GetType("PassiveTree.Subject", true);
            Array? kinds = crossAilments.GetField("Kinds", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetValue(null) as Array;
            if (kinds == null || kinds.Length == 0) throw new MissingFieldException("CrossAilments.Kinds");
            int poison = -1;
            // Compares each boxed Kinds entry with the boxed Poisoning value; poison stays -1 when
            // nothing matches.
            for (int i = 0; i < kinds.Length; i++) if (kinds.GetValue(i).Equals(Enum.Parse(subject, "Poisoning"))) poison = i;
            if (poison < 0) throw new InvalidOperationException("Native Poisoning subject unavailable.");
            // Example: with four kinds and Poisoning at index 2, the payload holds 20 floats and
            // the chance goes to index 14.
            payloadSize = kinds.Length * 5; slot = kinds.Length * 3 + poison;
            MethodInfo putMethod = crossAilments.GetMethod("Put", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null,
                new[] { typeof(HitData), typeof(float[]) }, null);
            put = (Action<HitData, float[]>)Delegate.CreateDelegate(typeof(Action<HitData, float[]>), putMethod);
            MethodInfo of = pov.GetType("PassiveTree.Tunables", true).GetMethod("Of", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null,
                new[] { typeof(string) }, null);
            tuning = (Func<string, float>)Delegate.CreateDelegate(typeof(Func<string, float>), of);
        }

        /// <summary>
        /// 0.6 minus the native base: a native base of 0.25 gives 0.35, and a base of 0.6 or more
        /// gives zero or less.
        /// </summary>
        internal static float BaseContribution(float nativeBase) => 0.6f - nativeBase;

        /// <summary>
        /// Must be called only once per attack, since ConditionalWeakTable.Add throws on a key that
        /// is already present.
        /// </summary>
        internal static void Track(Attack attack) =>
            Attacks.Add(attack, new VisualReceipt());

        private static void Mark(Attack __instance, HitData __0)
        {
            if (__0 != null && Attacks.TryGetValue(__instance, out VisualReceipt? receipt) && !Hits.TryGetValue(__0, out _)) Hits.Add(__0, new Grant { Visual = receipt! });
        }

        /// <summary>
        /// Unlike the bleeding adapter, a grant that was already written still forwards; the clone
        /// inherits Written so it is not written again, and it shares the receipt so the visual
        /// stays one-shot.
        /// </summary>
        private static void CopyPending(HitData __0, HitData __1)
        {
            if (__0 == null || __1 == null || !Hits.TryGetValue(__0, out Grant? source) || source.Forwarded || Hits.TryGetValue(__1, out _)) return;
            Hits.Add(__1, new Grant { Visual = source.Visual, Written = source.Written }); source.Forwarded = true;
        }

        private static void AfterCapture(HitData __1)
        {
            if (__1 == null || !Hits.TryGetValue(__1, out Grant? grant) || grant.Written || grant.Forwarded) return;
            float[] payload = new float[payloadSize];
            // The tunable is read at write time, so the slot reflects the native base in force
            // when the hit is captured.
            payload[slot] = BaseContribution(tuning!("ailment.poison.base-chance"));
            put!(__1, payload);
            grant.Written = true;
            log?.LogDebug("VWG Viper Strike: 60% skill base Poison chance captured once before native flat/increased/more chance and defenses.");
        }

        /// <summary>
        /// Returns true once per receipt: the first hit or clone that asks marks it used, and every
        /// later hit of the same attack gets false.
        /// </summary>
        internal static bool TakeVisual(HitData? hit)
        {
            if (hit == null || !Hits.TryGetValue(hit, out Grant? grant) || grant.Visual.Used) return false;
            grant.Visual.Used = true; return true;
        }
        /// <summary>
        /// Tests the same receipt without marking it used.
        /// </summary>
        internal static bool HasVisual(HitData? hit) => hit != null && Hits.TryGetValue(hit, out Grant? grant) && !grant.Visual.Used;
    }
}
