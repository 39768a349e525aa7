/*
 * Lets support gems add chains, pierces and projectile speed to projectiles handled by the
 * passive-tree assembly passed in as pov, by rewriting its IL with Harmony transpilers. Each
 * transpiler finds one call by the constant operands loaded just before it, then inserts an
 * adapter call. The adapter takes the native result plus the current Attack and returns that
 * result raised by FireballSpell.ProjectileSupports. The readiness flags report which rewrites
 * were installed, and chain and pierce also require CombatPatchSafety.NativeContinuationPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimWeaponGems
{
    internal static class SpellChains
    {
        /// <summary>
        /// Operands that the transpilers look for in the target IL. The three short ids must load
        /// as ldc.i4.s and the two chance ids as ldc.i4.
        /// </summary>
        private const int BonusChain = 66;
        private const int BonusChainChance = 967;
        private const int BonusPierce = 65;
        private const int BonusPierceChance = 966;
        private const int ShotSpeedBonus = 68;
        private static bool chainBound;
        private static bool pierceBound;
        internal static bool Ready
        {
            get => chainBound && CombatPatchSafety.NativeContinuationPath;
            private set => chainBound = value;
        }
        internal static bool PierceReady { get => pierceBound && CombatPatchSafety.NativeContinuationPath; private set => pierceBound = value; }
        internal static bool LancePierceReady => PierceReady;
        internal static bool SpeedReady { get; private set; }

        /// <summary>
        /// Mods resolves the nested type with throwOnError, so a missing type throws inside
        /// Plugin.Install and leaves that flag false rather than crashing startup.
        /// </summary>
        internal static void Initialize(Assembly pov, ManualLogSource log)
        {
            Ready = Install(() => AccessTools.DeclaredMethod(Mods().GetNestedType("Projectile_Setup",
                BindingFlags.Public | BindingFlags.NonPublic), "Postfix"),
                "AddChains", "Chain");
            PierceReady = Install(() => AccessTools.DeclaredMethod(Mods().GetNestedType("Projectile_Setup",
                BindingFlags.Public | BindingFlags.NonPublic), "Postfix"),
                "AddPierces", "Pierce");
            SpeedReady = Install(() => AccessTools.DeclaredMethod(Mods(), "ApplyShotBonuses"),
                "AddSpeed", "Faster Projectiles");

            Type Mods() => pov.GetType("PassiveTree.ProjectileMods", true);
            bool Install(Func<MethodInfo> find, string transpiler, string support)
                => Plugin.Install(log, "spell-" + transpiler, support + " Support", harmony =>
                {
                    MethodInfo target = find();
                    // Only a static void target is patched, because the inserted code reads no
                    // instance and leaves the method's return path unchanged.
                    if (target?.IsStatic != true || target.ReturnType != typeof(void))
                        throw new MissingMethodException("PoV projectile method for " + support);
                    harmony.Patch(target, transpiler: new HarmonyMethod(typeof(SpellChains), transpiler));
                });
        }
        private static IEnumerable<CodeInstruction> AddChains(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            => AddContinuation(instructions, __originalMethod, BonusChain, BonusChainChance, nameof(WithSupportChains));
        private static IEnumerable<CodeInstruction> AddPierces(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            => AddContinuation(instructions, __originalMethod, BonusPierce, BonusPierceChance, nameof(WithSupportPierces));
        /// <summary>
        /// Range(3, Count−3) scans indices 3..Count−1, so i−3 is always valid. Single throws unless
        /// exactly one Rolled call has the chance id two instructions earlier and the flat id three
        /// earlier. The int returned by Rolled stays on the stack, creatingProjectile is pushed
        /// after it, and the adapter consumes both and pushes the raised count.
        /// </summary>
        private static IEnumerable<CodeInstruction> AddContinuation(IEnumerable<CodeInstruction> instructions,
            MethodBase setup, int flatStat, int chanceStat, string adapter)
        {
            var code = instructions.ToList();
            Type mods = setup.DeclaringType.DeclaringType;
            FieldInfo field = AccessTools.DeclaredField(mods, "creatingProjectile");
            MethodInfo rolled = AccessTools.DeclaredMethod(mods, "Rolled");
            if (field?.FieldType != typeof(Attack) || !field.IsStatic || rolled?.ReturnType != typeof(int))
                throw new InvalidOperationException("Unexpected PoV continuation roll.");
            int roll = Enumerable.Range(3, code.Count - 3).Single(i =>
                code[i].Calls(rolled) && code[i - 2].opcode == OpCodes.Ldc_I4 &&
                Equals(code[i - 2].operand, chanceStat) && IsShortConstant(code[i - 3], flatStat));
            code.Insert(roll + 1, new CodeInstruction(OpCodes.Ldsfld, field));
            code.Insert(roll + 2, new CodeInstruction(OpCodes.Call,
                AccessTools.DeclaredMethod(typeof(SpellChains), adapter)));
            // Pierce also rewrites an earlier branch. It expects ldc.i4.0 at roll−6 followed by a
            // branch whose label sits on the instruction right after the inserted adapter pair
            // (now roll+3). Inserting before the branch turns that constant 0 into
            // WithLancePierces(0, attack), so the skipped path also carries support pierces.
            if (flatStat == BonusPierce)
            {
                if (roll < 6 || code[roll - 6].opcode != OpCodes.Ldc_I4_0
                    || (code[roll - 5].opcode != OpCodes.Br_S && code[roll - 5].opcode != OpCodes.Br)
                    || !((IEnumerable<Label>)AccessTools.DeclaredField(typeof(CodeInstruction), "labels")
                        .GetValue(code[roll + 3])).Contains((Label)code[roll - 5].operand))
                    throw new InvalidOperationException("Unexpected PoV crossbow-only Pierce branch.");
                code.Insert(roll - 5, new CodeInstruction(OpCodes.Ldsfld, field));
                code.Insert(roll - 4, new CodeInstruction(OpCodes.Call,
                    AccessTools.DeclaredMethod(typeof(SpellChains), nameof(WithLancePierces))));
            }
            return code;
        }
        /// <summary>
        /// The target's first parameter must be the Attack, so ldarg.0 loads it for the adapter.
        /// Range(2, Count−3) keeps both i−2 and i+1 in bounds. The match needs the speed id two
        /// instructions before the Of call and an add right after it. The adapter raises Of's float
        /// before that add.
        /// </summary>
        private static IEnumerable<CodeInstruction> AddSpeed(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            Type mods = __originalMethod.DeclaringType;
            Type statSet = mods.Assembly.GetType("PassiveTree.StatSet", true);
            Type stat = mods.Assembly.GetType("PassiveTree.Stat", true);
            Type kind = mods.Assembly.GetType("PassiveTree.WeaponKind", true);
            MethodInfo of = AccessTools.DeclaredMethod(mods, "Of", new[] { statSet, stat, kind });
            if (of?.ReturnType != typeof(float) || __originalMethod.GetParameters().FirstOrDefault()?.ParameterType != typeof(Attack))
                throw new InvalidOperationException("Unexpected PoV projectile speed lookup.");
            int bonus = Enumerable.Range(2, code.Count - 3).Single(i =>
                code[i].Calls(of) && IsShortConstant(code[i - 2], ShotSpeedBonus) && code[i + 1].opcode == OpCodes.Add);
            code.Insert(bonus + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(bonus + 2, new CodeInstruction(OpCodes.Call,
                AccessTools.DeclaredMethod(typeof(SpellChains), nameof(WithSupportSpeed))));
            return code;
        }
        private static bool IsShortConstant(CodeInstruction instruction, int value)
            => instruction.opcode == OpCodes.Ldc_I4_S && Convert.ToInt32(instruction.operand) == value;
        /// <summary>
        /// Each adapter adds support values to the native figure. For example, 1 native chain plus
        /// 2 support chains returns 3.
        /// </summary>
        private static int WithSupportChains(int native, Attack attack) => native + FireballSpell.ProjectileSupports(attack).Chains;
        private static int WithSupportPierces(int native, Attack attack) => native + FireballSpell.ProjectileSupports(attack).Pierces;
        private static int WithLancePierces(int native, Attack attack) => native + FireballSpell.ProjectileSupports(attack).Pierces;
        private static float WithSupportSpeed(float native, Attack attack) => native + FireballSpell.ProjectileSupports(attack).ProjectileSpeed;
    }
}
