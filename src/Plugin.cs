/*
 * Is the BepInEx entry point that starts the weapon-gem features in a fixed order on Awake and
 * drives their per-frame hooks. Install gives each feature its own Harmony id and rolls back only
 * that feature when its setup throws. A transpiler, controlled by a setting, can make the
 * dependency's skill-gem board getter resolve from a fresh BoardState instead of the stored one.
 * ProjectileSpellProfile maps a spell element to a damage type. PunctureAttack hijacks native bow
 * input: it remaps buttons, cancels and resumes draws, zeroes draw drain and slows draw time for
 * routed bow skills, and supplies the attack that fires.
 */
namespace ValheimWeaponGems {
    /// <summary>
    /// HardDependency keeps BepInEx from loading this plugin without the PoV plugin, which
    /// PovAssembly and ReportPov index directly.
    /// </summary>
    [BepInEx.BepInPlugin("com.valheimweapongems.prototype", "Valheim Weapon Gems", "0.1.3")]
    [BepInEx.BepInDependency("treextr.pathofvalheiman", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BepInEx.BaseUnityPlugin {
        public const string PluginGuid = "com.valheimweapongems.prototype";
        internal const string PovGuid = "treextr.pathofvalheiman";
        private static BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// Makes LogFirstResolution log only once per session.
        /// </summary>
        private static bool loggedFirstResolution;

        /// <summary>
        /// Resolves the dependency's assembly from its loaded plugin instance on each read; it is
        /// not cached.
        /// </summary>
        internal static System.Reflection.Assembly PovAssembly {
            get {
                return BepInEx.Bootstrap.Chainloader.PluginInfos[PovGuid].Instance.GetType().Assembly;
            }
        }

        /// <summary>
        /// log is assigned first because LogFirstResolution, called from patched code, writes
        /// through it. Each feature's Initialize handles its own failures, and the board patch
        /// comes last so the setting's early return skips only that patch.
        /// </summary>
        private void Awake() {
            log = Logger;
            ReportPov();
            FireStaffImplicits.Configure(Config, Logger);
            AttackSupportDamage.Initialize(Logger);
            AttackBleedingChance.Initialize(Logger);
            // Bound after AttackBleedingChance.Initialize, so initialization code runs before
            // Diagnostics is set.
            AttackBleedingChance.Diagnostics = Config.Bind<bool>("Diagnostics", "LacerateCombat", false, "Temporary Lacerate wave/native bleeding diagnostics. Disabled by default.");
            StaffBasicAttack.Initialize(Logger);
            FireStaffFamily.InstallRegistration(Logger);
            WeaponSocketWindow.Initialize(Logger);
            WeaponSockets.Initialize(Logger);
            FireballGem.InstallRegistration(Logger);
            FireballGem.Initialize(Logger);
            FireballSkillPreview.Initialize(Logger);
            FireballSpell.Initialize(PovAssembly, Logger);
            CleaveAttack.Initialize(Logger);
            LacerateAttack.Initialize(Logger);
            RapidAssaultAttack.Initialize(Logger);
            SpearLanceAttack.Initialize(Logger);
            FrostBladesAttack.Initialize(Logger);
            ViperStrikeAttack.Initialize(Logger);
            PunctureAttack.Initialize(Logger);
            IceShotAttack.Initialize(Logger);
            LightningArrowAttack.Initialize(Logger);
            TornadoShotAttack.Initialize(Logger);
            ToxicRainAttack.Initialize(Config, Logger);
            GemVendor.Initialize(Config, Logger);
            GroundSlamAttack.Initialize(Logger);
            JumpSlamAttack.Initialize(Config, Logger);
            GroundSlamPreview.Initialize(Logger);
            CyclonePose.Initialize(Logger);
            CycloneChannel.Initialize(Config, Logger);
            FireStaffCombatInput.Initialize(Logger);
            LootSuppression.Initialize(Config, Logger);
            AffixCatalogueDiagnostics.Initialize(Config, Logger);
            WeaponCatalogueDiagnostics.Initialize(Logger);
            SpellCombatDiagnostics.Initialize(Config, Logger);
            // Read once at startup, so a changed value only takes effect after restart.
            if (!Config.Bind<bool>("Prototype", "NeutralizePovSkillGemBoard", true, "Resolve PoV's skill-gem board from a temporary empty board. Restart Valheim after changing this setting.").Value) {
                Logger.LogInfo("PoV skill-gem board neutralization is disabled. No patch applied.");
                return;
            }
            // Uses the bare plugin guid, separate from the per-feature ids that Install creates.
            HarmonyLib.Harmony harmony = new HarmonyLib.Harmony(PluginGuid);
            System.Reflection.MethodInfo getter = null;
            try {
                System.Type gemPlayer = PovAssembly.GetType("PassiveTree.Gems.GemPlayer", true);
                // ?? throw turns a missing getter into the same catch path as a failed type
                // lookup.
                getter = HarmonyLib.AccessTools.DeclaredMethod(gemPlayer, "get_Scheme", System.Type.EmptyTypes) ?? throw new System.MissingMethodException(gemPlayer.FullName, "get_Scheme");
                System.Reflection.MethodInfo transpiler = HarmonyLib.AccessTools.DeclaredMethod(typeof(Plugin), "UseEmptyBoard");
                // UseEmptyBoard throws when its pattern is absent, so Patch fails and the catch
                // below removes any partial transpiler.
                harmony.Patch(getter, transpiler: new HarmonyLib.HarmonyMethod(transpiler));
                Logger.LogInfo("PoV skill-gem board neutralization patch installed.");
            } catch (System.Exception e) {
                Logger.LogError(string.Format("PoV skill-gem patch initialization failed: {0}", e));
                // Unpatch runs only if the getter was found; it removes just the transpilers owned
                // by this guid.
                if (getter != null) {
                    try {
                        harmony.Unpatch(getter, HarmonyLib.HarmonyPatchType.Transpiler, PluginGuid);
                    } catch (System.Exception cleanupError) {
                        Logger.LogError(string.Format("Patch cleanup failed. Exit this test session: {0}", cleanupError));
                    }
                }
            }
        }

        /// <summary>
        /// Runs each feature's per-frame work from this one plugin MonoBehaviour.
        /// </summary>
        private void Update() {
            GemVendor.Update();
            CycloneChannel.Update();
            RapidAssaultAttack.Update();
            LacerateAttack.Update();
            AffixCatalogueDiagnostics.CheckEquippedStaff();
            FireStaffImplicits.CheckStoredRoll();
            FireballSkillPreview.RefreshSocketTooltip();
        }

        /// <summary>
        /// Flushes pending payments after all Update calls of the frame.
        /// </summary>
        private void LateUpdate() {
            ToxicRainPods.FlushPayments();
        }

        /// <summary>
        /// Stops channelled and ongoing attacks so no state is left behind when the plugin is
        /// destroyed.
        /// </summary>
        private void OnDestroy() {
            CycloneChannel.Shutdown();
            RapidAssaultAttack.Cancel("plugin teardown");
            LacerateAttack.Cancel("plugin teardown");
        }

        /// <summary>
        /// Runs bind with a fresh Harmony id of the form guid.id. On success it logs and returns
        /// true; on any exception it logs a warning, rolls back only that id's patches and returns
        /// false.
        /// </summary>
        internal static bool Install(BepInEx.Logging.ManualLogSource logger, string id, string feature, System.Action<HarmonyLib.Harmony> bind) {
            HarmonyLib.Harmony harmony = new HarmonyLib.Harmony(PluginGuid + "." + id);
            try {
                bind(harmony);
                logger.LogInfo("VWG initialized " + feature + ".");
                return true;
            } catch (System.Exception e) {
                logger.LogWarning("VWG " + feature + " unavailable: " + e.GetBaseException().Message);
                CombatPatchSafety.Rollback(harmony, logger);
                return false;
            }
        }

        /// <summary>
        /// Logs the dependency's version and a SHA-256 of its DLL file; a read failure only warns.
        /// </summary>
        private void ReportPov() {
            BepInEx.PluginInfo pov = BepInEx.Bootstrap.Chainloader.PluginInfos[PovGuid];
            Logger.LogInfo(string.Format("VWG detected PoV {0}.", pov.Metadata.Version));
            try {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(pov.Location)) {
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                        // BitConverter gives dash-separated uppercase hex, and the dashes are
                        // stripped to leave 64 hex characters.
                        Logger.LogInfo("PoV DLL SHA-256 " + System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") + ".");
                    }
                }
            } catch (System.Exception e) {
                Logger.LogWarning("PoV fingerprint unavailable: " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Finds the single ldsfld state / call ResolveNow / stsfld scheme sequence in the getter.
        /// It replaces the load with a call to BoardState.Fresh(), so the scheme is resolved from a
        /// new board, not the stored one.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> UseEmptyBoard(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original) {
            System.Type owner = original.DeclaringType;
            System.Type boardState = owner.Assembly.GetType("PassiveTree.Gems.BoardState", true);
            System.Type scheme = owner.Assembly.GetType("PassiveTree.Gems.Scheme", true);
            System.Reflection.FieldInfo stateField = HarmonyLib.AccessTools.DeclaredField(owner, "state");
            System.Reflection.FieldInfo schemeField = HarmonyLib.AccessTools.DeclaredField(owner, "scheme");
            System.Reflection.MethodInfo fresh = HarmonyLib.AccessTools.DeclaredMethod(boardState, "Fresh", System.Type.EmptyTypes);
            System.Reflection.MethodInfo resolveNow = HarmonyLib.AccessTools.DeclaredMethod(owner, "ResolveNow", new System.Type[] { boardState });
            System.Reflection.MethodInfo getter = original as System.Reflection.MethodInfo;
            // Every reflected member must exist, be static and have the expected type, or the
            // transpiler throws and the patch is not applied.
            if (getter == null || !getter.IsStatic || getter.ReturnType != scheme
                || stateField == null || !stateField.IsStatic || stateField.FieldType != boardState
                || schemeField == null || !schemeField.IsStatic || schemeField.FieldType != scheme
                || fresh == null || !fresh.IsStatic || fresh.ReturnType != boardState
                || resolveNow == null || !resolveNow.IsStatic || resolveNow.ReturnType != scheme) {
                throw new System.InvalidOperationException("Unexpected PoV board resolver signatures.");
            }
            System.Collections.Generic.List<HarmonyLib.CodeInstruction> codes = System.Linq.Enumerable.ToList(instructions);
            int found = -1;
            // The loop stops two short of the end so every three-instruction window stays in
            // range.
            for (int i = 0; i + 2 < codes.Count; i++) {
                if (codes[i].opcode == System.Reflection.Emit.OpCodes.Ldsfld && object.Equals(codes[i].operand, stateField)
                    && codes[i + 1].opcode == System.Reflection.Emit.OpCodes.Call && object.Equals(codes[i + 1].operand, resolveNow)
                    && codes[i + 2].opcode == System.Reflection.Emit.OpCodes.Stsfld && object.Equals(codes[i + 2].operand, schemeField)) {
                    // A second match throws, so an ambiguous method is never rewritten.
                    if (found >= 0) {
                        throw new System.InvalidOperationException("Found multiple PoV board resolution sequences.");
                    }
                    found = i;
                }
            }
            if (found < 0) {
                throw new System.InvalidOperationException("PoV board resolution sequence was not found.");
            }
            // Mutated in place, so any labels or blocks on the original load stay with the new
            // call, and the stack still gets one BoardState.
            codes[found].opcode = System.Reflection.Emit.OpCodes.Call;
            codes[found].operand = fresh;
            System.Reflection.MethodInfo logFirst = HarmonyLib.AccessTools.DeclaredMethod(typeof(Plugin), "LogFirstResolution");
            // Inserted between ResolveNow and stsfld; LogFirstResolution takes and returns
            // nothing, so the resolved scheme stays on the stack for the store.
            codes.Insert(found + 2, new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, logFirst));
            return codes;
        }

        private static void LogFirstResolution() {
            if (loggedFirstResolution) {
                return;
            }
            loggedFirstResolution = true;
            log.LogInfo("PoV skill-gem board resolved from a temporary empty board.");
        }
    }
}

namespace ValheimWeaponGems {
/// <summary>
/// Immutable settings for one projectile spell; the optional constructor arguments default to null
/// or 0.
/// </summary>
internal sealed class ProjectileSpellProfile {
		internal readonly SpellElement Element;
		internal readonly string PrefabId;
		internal readonly string VisualStaff;
		internal readonly string FallbackStaff;
		internal readonly UnityEngine.Color FallbackColor;
		internal readonly float ImpactScale;
		internal readonly string CastClipPrefix;
		internal readonly string ImpactClipPrefix;
		internal readonly string CastEffectFallback;
		internal readonly string ImpactEffectFallback;
		internal readonly string ExplicitProjectile;
		internal readonly string ImpactVisualFallback;

		internal ProjectileSpellProfile(SpellElement element, string prefabId, string visualStaff, UnityEngine.Color fallbackColor, string fallbackStaff = null, float impactScale = 0f, string castClipPrefix = null, string impactClipPrefix = null, string castEffectFallback = null, string impactEffectFallback = null, string explicitProjectile = null, string impactVisualFallback = null) {
			Element = element;
			PrefabId = prefabId;
			VisualStaff = visualStaff;
			FallbackColor = fallbackColor;
			FallbackStaff = fallbackStaff;
			ImpactScale = impactScale;
			CastClipPrefix = castClipPrefix;
			ImpactClipPrefix = impactClipPrefix;
			CastEffectFallback = castEffectFallback;
			ImpactEffectFallback = impactEffectFallback;
			ExplicitProjectile = explicitProjectile;
			ImpactVisualFallback = impactVisualFallback;
		}

		/// <summary>
		/// Puts the value into the element's single damage field; any other element yields an
		/// all-zero DamageTypes.
		/// </summary>
		internal HitData.DamageTypes Damage(float value) {
			switch (Element) {
			case SpellElement.Fire:
				return new HitData.DamageTypes { m_fire = value };
			case SpellElement.Cold:
				return new HitData.DamageTypes { m_frost = value };
			case SpellElement.Lightning:
				return new HitData.DamageTypes { m_lightning = value };
			default:
				return default(HitData.DamageTypes);
			}
		}
	}
/// <summary>
/// Routes bow skills. Each frame Route decides whether the held bow's active gem takes over input,
/// and Restore puts the raw flags back. While a skill draw is live, scope lets GetRequestedAttack,
/// DrawDrain and SlowDraw recognise it.
/// </summary>
internal static class PunctureAttack {
		internal const string PrefabId = "VWG_GemActivePuncture";
		/// <summary>
		/// draw persists across frames for the current bow draw; scope is set only during
		/// PlayerAttackInput, and only for a skill-button draw.
		/// </summary>
		private static Draw draw;
		private static Draw scope;
		private static bool ready;
		private static BepInEx.Logging.ManualLogSource log;
		/// <summary>
		/// Field references into the character's input flags, queued-attack timers, draw start time
		/// and animation component.
		/// </summary>
		private static HarmonyLib.AccessTools.FieldRef<Character, bool> primary;
		private static HarmonyLib.AccessTools.FieldRef<Character, bool> held;
		private static HarmonyLib.AccessTools.FieldRef<Character, bool> secondary;
		private static HarmonyLib.AccessTools.FieldRef<Character, bool> secondaryHeld;
		private static HarmonyLib.AccessTools.FieldRef<Player, float> queue;
		private static HarmonyLib.AccessTools.FieldRef<Player, float> secondQueue;
		private static HarmonyLib.AccessTools.FieldRef<Humanoid, float> drawTime;
		private static HarmonyLib.AccessTools.FieldRef<Character, ZSyncAnimation> animation;
		private static System.Func<Player, bool> takeInput;

		/// <summary>
		/// A socket-compatible bow whose primary attack passes the Donor checks.
		/// </summary>
		internal static bool SupportsWeapon(ItemDrop.ItemData weapon) {
			return WeaponFamilies.IsBow(weapon) && WeaponSockets.Compatible(weapon) && Donor(weapon) != null;
		}

		/// <summary>
		/// The bow's own attack, used as the template. It must be a non-looping bow-draw projectile
		/// with positive velocity, no item consumption, an animation and an ammo type; otherwise
		/// the result is null.
		/// </summary>
		private static Attack Donor(ItemDrop.ItemData weapon) {
			Attack attack = weapon != null ? weapon.m_shared?.m_attack : null;
			if (attack == null || !attack.m_bowDraw || attack.m_attackType != Attack.AttackType.Projectile || attack.m_loopingAttack || attack.m_consumeItem || !(attack.m_projectileVel > 0f) || string.IsNullOrEmpty(attack.m_attackAnimation) || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) {
				return null;
			}
			return attack;
		}

		/// <summary>
		/// Every dependent subsystem must be ready and the rank within 1..EffectiveMax.
		/// </summary>
		internal static bool CanRoute(ItemDrop.ItemData weapon, int rank) {
			return ready && PunctureBleeding.Ready && AttackBleedingChance.Ready && AttackSupportDamage.Ready && StaffBasicAttack.AttackSelectionReady && FireballSpell.ProjectilePipelineReady && SpellVolleyResources.Ready && rank >= 1 && rank <= GemProgression.EffectiveMax && SupportsWeapon(weapon);
		}

		internal static PunctureAttack.Rank Stats(int rank) {
			return SocketGemKinds.Puncture.At(rank);
		}

		internal static string Describe(int level) {
			Rank stats = Stats(level);
			return string.Format("Active Skill Gem · Attack · Bow · Projectile · Physical · Duration\n\nSkill Level: {0}\n", level)
				+ string.Format("Weapon Damage: {0:P0}\n{1:P0} More Bleeding Damage\n", stats.Effectiveness, stats.MoreBleeding)
				+ string.Format("Base Stamina Cost: {0} per release · Eitr: 0\n70% Native Draw Speed\n", stats.Stamina)
				+ "Guaranteed base Bleeding chance before native modifiers and defenses.\nUses your bow and ammunition. Native Bleeding duration applies.";
		}

		/// <summary>
		/// Puncture accepts the same supports as SpearLance.
		/// </summary>
		internal static bool Accepts(SocketGemKinds.Definition support) {
			return SpearLanceAttack.AcceptsSupport(support);
		}

		internal static void Initialize(BepInEx.Logging.ManualLogSource logger) {
			log = logger;
			// Bleeding setup runs before and independent of the bow patch install.
			PunctureBleeding.Initialize(logger);
			ready = Plugin.Install(log, "puncture-bow", "Puncture native bow input and draw", harmony => {
				primary = HarmonyLib.AccessTools.FieldRefAccess<Character, bool>("m_attack");
				held = HarmonyLib.AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
				secondary = HarmonyLib.AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttack");
				secondaryHeld = HarmonyLib.AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
				queue = HarmonyLib.AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
				secondQueue = HarmonyLib.AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
				drawTime = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
				animation = HarmonyLib.AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
				takeInput = HarmonyLib.AccessTools.MethodDelegate<System.Func<Player, bool>>(HarmonyLib.AccessTools.DeclaredMethod(typeof(Player), "TakeInput"), null, true);
				// Priority 900 puts this prefix ahead of default-priority prefixes on
				// PlayerAttackInput.
				HarmonyLib.HarmonyMethod route = new HarmonyLib.HarmonyMethod(typeof(PunctureAttack), "Route") { priority = 900 };
				harmony.Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(Player), "PlayerAttackInput"), prefix: route, finalizer: new HarmonyLib.HarmonyMethod(typeof(PunctureAttack), "Restore"));
				// Priority -100 runs this postfix after default-priority postfixes, so its zero
				// overrides their changes.
				harmony.Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain"), postfix: new HarmonyLib.HarmonyMethod(typeof(PunctureAttack), "DrawDrain") { priority = -100 });
				harmony.Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), "GetDrawEitrDrain"), postfix: new HarmonyLib.HarmonyMethod(typeof(PunctureAttack), "DrawDrain") { priority = -100 });
				harmony.Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(Humanoid), "GetAttackDrawPercentage"), transpiler: new HarmonyLib.HarmonyMethod(typeof(PunctureAttack), "DrawDuration"));
			});
		}

		/// <summary>
		/// Returns the effective rank of a socketed active gem, and only for the five listed bow
		/// skills. Anything else, a missing gem or a read failure gives 0.
		/// </summary>
		private static int Resolve(ItemDrop.ItemData weapon, string record) {
			if (record == null || !SocketGemKinds.TryRead(record, out SocketGemKind kind, out string gemId) || kind != SocketGemKind.ActiveSkill
				|| gemId != PrefabId && gemId != "VWG_GemActiveIceShot" && gemId != "VWG_GemActiveLightningArrow" && gemId != "VWG_GemActiveTornadoShot" && gemId != "VWG_GemActiveToxicRain") {
				return 0;
			}
			try {
				ItemDrop.ItemData gem = WeaponSocketWindow.RestoreGem(record);
				return gem == null ? 0 : GemProgression.Resolve(gem.m_quality).EffectiveRank;
			} catch (System.Exception e) {
				log.LogWarning("VWG Puncture socket could not be read: " + e.GetBaseException().Message);
				return 0;
			}
		}

		/// <summary>
		/// Resets the draw start time to -1, clears the draw animation flag and the queued attack
		/// timers, and frees the button; a draw without a player is ignored.
		/// </summary>
		private static void Cancel(Draw state) {
			if (state.Player == null) {
				return;
			}
			drawTime(state.Player) = -1f;
			string drawState = state.Weapon?.m_shared?.m_attack?.m_drawAnimationState;
			ZSyncAnimation zanim = animation(state.Player);
			if (!string.IsNullOrEmpty(drawState) && zanim != null) {
				zanim.SetBool(drawState, false);
			}
			queue(state.Player) = secondQueue(state.Player) = 0f;
			state.Button = 0;
		}

		/// <summary>
		/// Only the local player is handled. Switching away from a bow, changing the socket record
		/// or a non-routable gem cancels any live draw.
		/// </summary>
		private static void Route(Player __instance, out InputState __state) {
			__state = default(InputState);
			scope = null;
			if (__instance != Player.m_localPlayer) {
				return;
			}
			ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
			if (!WeaponFamilies.IsBow(weapon)) {
				if (draw != null) {
					Cancel(draw);
					draw = null;
				}
				return;
			}
			string record = WeaponSockets.ActiveGem(weapon);
			SocketGemKinds.TryRead(record, out SocketGemKind kind, out string skill);
			// The rank is read again only when the draw is new or changed, which avoids restoring
			// the gem every frame.
			bool sameDraw = draw != null && draw.Player == __instance && draw.Weapon == weapon && draw.Record == record;
			int rank = sameDraw ? draw.Rank : Resolve(weapon, record);
			if (draw != null && !sameDraw) {
				Cancel(draw);
				draw = null;
			}
			bool routed;
			// Puncture checks its own CanRoute; the other bow skills also need this class's
			// patches ready.
			if (skill == PrefabId) {
				routed = CanRoute(weapon, rank);
			} else if (!ready) {
				routed = false;
			} else if (skill == "VWG_GemActiveIceShot" && IceShotAttack.CanRoute(weapon, rank)) {
				routed = true;
			} else if (skill == "VWG_GemActiveLightningArrow" && LightningArrowAttack.CanRoute(weapon, rank)) {
				routed = true;
			} else if (skill == "VWG_GemActiveTornadoShot" && TornadoShotAttack.CanRoute(weapon, rank)) {
				routed = true;
			} else if (skill == "VWG_GemActiveToxicRain") {
				routed = ToxicRainAttack.CanRoute(weapon, rank);
			} else {
				routed = false;
			}
			if (!routed) {
				if (draw != null) {
					Cancel(draw);
					draw = null;
				}
				return;
			}
			// A new draw starts in Wait, so a button already held when routing begins does not
			// fire; both buttons must be released first.
			if (draw == null) {
				draw = new Draw { Player = __instance, Weapon = weapon, Record = record, Rank = rank, Skill = skill, Wait = true };
				Cancel(draw);
			}
			__state = new InputState {
				Restore = true,
				Primary = primary(__instance),
				Held = held(__instance),
				Secondary = secondary(__instance),
				SecondaryHeld = secondaryHeld(__instance)
			};
			bool primaryDown = __state.Primary || __state.Held;
			bool secondaryDown = __state.Secondary || __state.SecondaryHeld;
			// Blocked input, open inventory, build mode or death cancels the draw and waits for a
			// clean release.
			if (!takeInput(__instance) || InventoryGui.IsVisible() || __instance.InPlaceMode() || __instance.IsDead()) {
				Cancel(draw);
				draw.Wait = true;
			}
			// Both attack buttons are suppressed while waiting; the wait ends only on a frame with
			// neither pressed and input allowed.
			if (draw.Wait) {
				primary(__instance) = held(__instance) = false;
				secondary(__instance) = secondaryHeld(__instance) = false;
				if (!primaryDown && !secondaryDown && takeInput(__instance) && !InventoryGui.IsVisible()) {
					draw.Wait = false;
				}
				return;
			}
			// The first button pressed owns the draw, and primary wins if both go down together: 1
			// is the skill, 2 the native shot.
			if (draw.Button == 0 && (primaryDown || secondaryDown)) {
				draw.Button = primaryDown ? 1 : 2;
				log.LogDebug(string.Format("VWG bow draw: {0}, {1}, rank {2}.", weapon.m_dropPrefab.name, draw.Button == 1 ? draw.Skill : "native primary", rank));
			}
			bool skillButton = draw.Button == 1;
			// Either button drives the native primary attack flags, and the secondary flags and
			// queue timers are cleared so only this draw proceeds.
			primary(__instance) = skillButton ? __state.Primary : __state.Secondary;
			held(__instance) = skillButton ? __state.Held : __state.SecondaryHeld;
			secondary(__instance) = secondaryHeld(__instance) = false;
			queue(__instance) = secondQueue(__instance) = 0f;
			if (skillButton) {
				scope = draw;
			}
		}

		/// <summary>
		/// Finalizer: clears scope and restores the raw flags saved by Route, even if
		/// PlayerAttackInput threw.
		/// </summary>
		private static void Restore(Player __instance, InputState __state) {
			scope = null;
			if (!__state.Restore) {
				return;
			}
			if (draw != null && draw.Player == __instance && draw.Button != 0) {
				bool stillHeld = draw.Button == 1 ? __state.Primary || __state.Held : __state.Secondary || __state.SecondaryHeld;
				if (!stillHeld) {
					// On release, if the other button is still held the draw waits, so switching
					// buttons mid-draw needs a full release.
					draw.Wait = draw.Button == 1 ? __state.Secondary || __state.SecondaryHeld : __state.Primary || __state.Held;
					draw.Button = 0;
				}
			}
			primary(__instance) = __state.Primary;
			held(__instance) = __state.Held;
			secondary(__instance) = __state.Secondary;
			secondaryHeld(__instance) = __state.SecondaryHeld;
		}

		/// <summary>
		/// Zeroes draw stamina and eitr drain only while a skill-button draw of this weapon is in
		/// scope.
		/// </summary>
		private static void DrawDrain(ItemDrop.ItemData __instance, ref float __result) {
			if (scope != null && scope.Weapon == __instance) {
				__result = 0f;
			}
		}

		/// <summary>
		/// Lengthens the minimum draw time for a skill draw: Puncture divides by 0.7, so 1.0 s
		/// becomes about 1.43 s; Tornado Shot divides by 0.8, giving 1.25 s.
		/// </summary>
		private static float SlowDraw(float duration, Humanoid character) {
			if (draw == null || draw.Button != 1 || draw.Player != character || character.GetCurrentWeapon() != draw.Weapon) {
				return duration;
			}
			return duration / (draw.Skill == PrefabId ? 0.7f : draw.Skill == "VWG_GemActiveTornadoShot" ? 0.8f : 1f);
		}

		/// <summary>
		/// After each load of m_drawDurationMin it pushes argument 0 and calls SlowDraw(duration,
		/// character). Because this is an iterator, the count check runs once Harmony has read
		/// every instruction, and its exception then fails the install.
		/// </summary>
		private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> DrawDuration(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) {
			System.Reflection.FieldInfo durationField = HarmonyLib.AccessTools.DeclaredField(typeof(Attack), "m_drawDurationMin");
			int count = 0;
			foreach (HarmonyLib.CodeInstruction instruction in instructions) {
				yield return instruction;
				if (HarmonyLib.CodeInstructionExtensions.LoadsField(instruction, durationField, false)) {
					count++;
					yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
					yield return HarmonyLib.CodeInstruction.Call(typeof(PunctureAttack), "SlowDraw");
				}
			}
			if (count != 2) {
				throw new System.InvalidOperationException("Puncture native bow draw-duration pattern changed.");
			}
		}

		/// <summary>
		/// Outside a skill-button scope for this player and weapon it returns null. The other bow
		/// skills are tried first; Puncture itself must still pass CanRoute.
		/// </summary>
		internal static Attack GetRequestedAttack(Humanoid player, ItemDrop.ItemData weapon) {
			Draw current = scope;
			if (current == null || current.Player != player || current.Weapon != weapon) {
				return null;
			}
			if (current.Skill == "VWG_GemActiveToxicRain" && ToxicRainAttack.CanRoute(weapon, current.Rank)) {
				return ToxicRainAttack.Create(current.Player, weapon, current.Rank, Donor(weapon));
			}
			if (current.Skill == "VWG_GemActiveTornadoShot" && TornadoShotAttack.CanRoute(weapon, current.Rank)) {
				return TornadoShotAttack.Create(current.Player, weapon, current.Rank, Donor(weapon));
			}
			if (current.Skill == "VWG_GemActiveLightningArrow" && LightningArrowAttack.CanRoute(weapon, current.Rank)) {
				return LightningArrowAttack.Create(current.Player, weapon, current.Rank, Donor(weapon));
			}
			if (current.Skill == "VWG_GemActiveIceShot" && IceShotAttack.CanRoute(weapon, current.Rank)) {
				return IceShotAttack.Create(current.Player, weapon, current.Rank, Donor(weapon));
			}
			if (current.Skill != PrefabId || !CanRoute(weapon, current.Rank)) {
				return null;
			}
			Rank stats = Stats(current.Rank);
			// Clones the donor so the bow's own attack is untouched, then forces one projectile in
			// one burst with the rank's stamina, no eitr and the rank's damage multiplier.
			Attack attack = Donor(weapon).Clone();
			attack.m_projectiles = 1;
			attack.m_projectileBursts = 1;
			attack.m_perBurstResourceUsage = false;
			attack.m_attackStamina = stats.Stamina;
			attack.m_attackEitr = attack.m_attackEitrAdd = 0f;
			attack.m_damageMultiplier = stats.Effectiveness;
			ResolvedSupports supports = ResolvedSupports.Resolve(weapon, PrefabId, Accepts);
			SpearLanceAttack.TrackSecondary(attack, current.Player, weapon, PrefabId, current.Rank, supports);
			AttackSupportDamage.Track(attack, PrefabId, current.Rank, weapon, supports, true);
			AttackBleedingChance.Track(attack, 1f);
			PunctureBleeding.Track(attack, current.Rank);
			return attack;
		}

		/// <summary>
		/// Per-rank values: weapon damage multiplier, bleeding multiplier and stamina cost per
		/// release.
		/// </summary>
		internal readonly struct Rank {
			internal readonly float Effectiveness;
			internal readonly float MoreBleeding;
			internal readonly int Stamina;

			internal Rank(float effectiveness, float moreBleeding, int stamina) {
				Effectiveness = effectiveness;
				MoreBleeding = moreBleeding;
				Stamina = stamina;
			}
		}

		/// <summary>
		/// Button is 0 when idle, 1 for a skill draw and 2 for a native draw; Wait blocks input
		/// until both buttons are released.
		/// </summary>
		private sealed class Draw {
			internal Player Player;
			internal ItemDrop.ItemData Weapon;
			internal string Record;
			internal string Skill;
			internal int Rank;
			internal int Button;
			internal bool Wait;
		}

		/// <summary>
		/// Raw input flags saved by Route; Restore is false when Route left input untouched.
		/// </summary>
		private struct InputState {
			internal bool Restore;
			internal bool Primary;
			internal bool Held;
			internal bool Secondary;
			internal bool SecondaryHeld;
		}
	}
}
