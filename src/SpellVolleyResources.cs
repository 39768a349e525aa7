/*
 * Lets fireball and spear-lance casts skip the extra resource check and payment that PoV's volley
 * postfix adds for extra projectiles. Initialize finds that postfix and patches it with
 * SkipSurcharge, storing success in Ready. The transpiler finds the affordability and payment
 * blocks by shape and puts a SharesPayment test before each that jumps to the block's own exit.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ValheimWeaponGems;

internal static class SpellVolleyResources {
	/// <summary>
	/// False when the patch was not installed; volleys then keep PoV's extra costs.
	/// </summary>
	internal static bool Ready { get; private set; }

	private static bool SharesPayment(Attack attack) =>
		FireballSpell.IsCast(attack) || SpearLanceAttack.IsCast(attack);

	internal static void Initialize(Assembly pov, BepInEx.Logging.ManualLogSource log) {
		Ready = Plugin.Install(log, "spell-volley-resources",
			"single-payment spell volleys", harmony => {
				var volley = AccessTools.DeclaredMethod(
					pov.GetType("PassiveTree.ProjectileMods+VolleyResources", true),
					"Postfix", new[] { typeof(Attack) });
				// A missing, instance or non-void method differs from the shape the transpiler
				// expects, so installation stops.
				if (volley?.IsStatic != true ||
					volley.ReturnType != typeof(void)) {
					throw new MissingMethodException(
						"PoV VolleyResources.Postfix(Attack)");
				}
				harmony.Patch(volley, transpiler: new HarmonyMethod(
					typeof(SpellVolleyResources),
					nameof(SkipSurcharge)));
			});
		if (!Ready) {
			log.LogWarning("VWG spells retain PoV's native additional-projectile " +
				"costs and affordability limits.");
		}
	}

	private static IEnumerable<CodeInstruction> SkipSurcharge(
		IEnumerable<CodeInstruction> instructions) {
		var code = instructions.ToList();
		var count = AccessTools.DeclaredField(typeof(Attack), "m_projectiles");
		var store = code.Single(instruction => instruction.StoresField(count));
		// The affordability block ends four instructions before the projectile-count store, at the
		// ldarg.0 that begins the add feeding it.
		var firstEnd = code.IndexOf(store) - 4;
		var first = code.FindIndex(instruction =>
			instruction.opcode == OpCodes.Ldloc_3);
		var burst = code.Single(instruction =>
			instruction.opcode == OpCodes.Stsfld &&
			instruction.operand is FieldInfo { Name: "inBurst" });
		// The payment block runs from just after the burst flag is set to the final ret.
		var second = code.IndexOf(burst) + 1;
		var end = code.Count - 1;
		// Each block must call each resource getter or spender exactly once, or the patch is
		// refused.
		if (first < 1 || first >= firstEnd || firstEnd + 4 >= second ||
			second >= end || code[first - 1].opcode != OpCodes.Stloc_S ||
			code[firstEnd].opcode != OpCodes.Ldarg_0 ||
			code[firstEnd + 3].opcode != OpCodes.Add ||
			code[second].opcode != OpCodes.Ldc_I4_0 ||
			code[end].opcode != OpCodes.Ret ||
			!Calls(first, firstEnd, "GetEitr") || !Calls(first, firstEnd, "GetStamina") ||
			!Calls(second, end, "UseEitr") || !Calls(second, end, "UseStamina")) {
			throw new InvalidOperationException(
				"Unexpected PoV volley affordability or payment blocks.");
		}
		// The later block is patched first so its insertion leaves the earlier block's indices
		// unchanged.
		Skip(second, Exit(second, end));
		Skip(first, Exit(first, firstEnd));
		return code;

		bool Calls(int start, int end, string name) =>
			code.Skip(start).Take(end - start).Count(instruction =>
				instruction.opcode == OpCodes.Callvirt &&
				instruction.operand is MethodInfo method && method.Name == name) == 1;

		object Exit(int start, int end) {
			var exit = code.Skip(start).Take(end - start).Last(instruction =>
				instruction.opcode == OpCodes.Ble_Un_S ||
				instruction.opcode == OpCodes.Ble_Un);
			var labels = (IList<Label>)AccessTools
				.DeclaredField(typeof(CodeInstruction), "labels")
				.GetValue(code[end]);
			// The block's last ble.un must already target a label on the block's end, so jumping
			// there matches the original skip.
			if (exit.operand == null || !labels.Contains((Label)exit.operand)) {
				throw new InvalidOperationException("Unexpected PoV volley block exit.");
			}
			return exit.operand;
		}

		void Skip(int start, object target) {
			var load = new CodeInstruction(OpCodes.Ldarg_0);
			// Moving labels and blocks to the new first instruction makes branches into the block
			// reach the test.
			code[start].MoveLabelsTo(load);
			code[start].MoveBlocksTo(load);
			code.InsertRange(start, new[] {
				load, new CodeInstruction(OpCodes.Call,
					AccessTools.DeclaredMethod(typeof(SpellVolleyResources),
						nameof(SharesPayment))), new CodeInstruction(OpCodes.Brtrue,
				target) });
		}
	}
}
