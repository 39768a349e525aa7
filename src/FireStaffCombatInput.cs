/*
 * Remaps the local player's attack buttons when the equipped weapon carries a matching active gem,
 * by wrapping Player.PlayerAttackInput in a Harmony prefix and finalizer. Route reads the native
 * attack flags through field references. It caches the weapon, socket string and gem rank in
 * static fields. When a skill is ready, it feeds the secondary button into the native primary
 * attack and turns a fresh primary press into one skill start. Restore then writes back the flags
 * Route saved in InputState. Initialize must run before any of this; if a lookup fails, the patch
 * is removed and input stays native.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    internal sealed class SpellImpactLifetime : MonoBehaviour
    {
        private void Awake()
        {
            // Any object this component is added to destroys itself 1.25 seconds after Awake.
            Destroy(gameObject, 1.25f);
        }
    }

    internal static class FireStaffCombatInput
    {
        /// <summary>
        /// These references reach the game's private input fields by name, and they are set only in
        /// Initialize. Route and Restore read and overwrite the input fields through them.
        /// </summary>
        private static AccessTools.FieldRef<Character, bool> primary;
        private static AccessTools.FieldRef<Character, bool> primaryHeld;
        private static AccessTools.FieldRef<Character, bool> secondary;
        private static AccessTools.FieldRef<Character, bool> secondaryHeld;
        private static AccessTools.FieldRef<Player, float> primaryQueue;
        private static AccessTools.FieldRef<Player, float> secondaryQueue;
        private static Func<Player, bool> takeInput;
        private static ManualLogSource log;

        /// <summary>
        /// Together, player, weapon and socketRecord identify what skillRank and activeSkill were
        /// resolved for; a change in any of them forces re-resolution in Route.
        /// </summary>
        private static Player player;
        private static ItemDrop.ItemData weapon;
        private static string socketRecord;
        private static int skillRank;
        private static string activeSkill;
        /// <summary>
        /// Holds routing off until every attack button is up, so a press held across a weapon,
        /// socket or input change cannot fire a skill.
        /// </summary>
        private static bool waitForRelease;
        /// <summary>
        /// Latches once a skill start has been dispatched for the current primary press; it clears
        /// only when the primary flags are both false.
        /// </summary>
        private static bool requested;
        /// <summary>
        /// Remembers last frame's primary state, used only to detect a new press for Jump Slam
        /// tracing.
        /// </summary>
        private static Player diagnosticPlayer;
        private static bool diagnosticPrimaryHeld;

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            Harmony harmony = new Harmony(
                "com.valheimweapongems.prototype.fire-staff-input");
            // Any failed lookup or patch lands in the catch, which removes this Harmony id's
            // patches.
            try
            {
                primary = AccessTools.FieldRefAccess<Character, bool>("m_attack");
                primaryHeld = AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
                secondary = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttack");
                secondaryHeld = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
                primaryQueue = AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
                secondaryQueue = AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
                // Type.EmptyTypes selects the parameterless overload.
                MethodInfo take = AccessTools.DeclaredMethod(typeof(Player), "TakeInput", Type.EmptyTypes);
                MethodInfo attackInput = AccessTools.DeclaredMethod(
                    typeof(Player),
                    "PlayerAttackInput",
                    new[] { typeof(float) });
                // Fail rather than invoking an unrelated method if this signature changes.
                if (take?.ReturnType != typeof(bool) || attackInput?.ReturnType != typeof(void))
                {
                    throw new MissingMethodException("Player.TakeInput or Player.PlayerAttackInput");
                }
                // This is an open-instance delegate, so the Player passed in becomes the receiver.
                takeInput = (Func<Player, bool>)take.CreateDelegate(typeof(Func<Player, bool>));
                HarmonyMethod prefix = Hook("Route");
                // Priority.First makes this prefix run ahead of other prefixes on the same method.
                prefix.priority = Priority.First;
                // A finalizer runs even when the original method throws, so the saved flags are
                // restored either way.
                harmony.Patch(
                    attackInput,
                    prefix: prefix,
                    finalizer: Hook("Restore"));
                log.LogInfo("VWG Fire Staff and Cleave combat routing installed.");
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                log.LogWarning(
                    "VWG Fire Staff combat routing unavailable. " +
                    exception.GetBaseException().Message);
            }
        }

        private static HarmonyMethod Hook(string name)
        {
            // Harmony binds the hook's parameters by name, so __instance and __state must keep
            // those names.
            return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FireStaffCombatInput), name));
        }

        private static void Route(Player __instance, out InputState __state)
        {
            // The default state has Restore false, so every early return below leaves the
            // finalizer with nothing to undo.
            __state = new InputState();
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData equipped = __instance.GetCurrentWeapon();
            bool nativeInput = primary(__instance) || primaryHeld(__instance);
            // True only on the first frame of a press: false then true gives true, and true on the
            // next frame gives false.
            bool newInput = nativeInput && (diagnosticPlayer != __instance || !diagnosticPrimaryHeld);
            diagnosticPlayer = __instance;
            diagnosticPrimaryHeld = nativeInput;
            string equippedPrefab = equipped?.m_dropPrefab?.name;
            bool staffWeapon = StaffBasicAttack.StaffCombatReady(equippedPrefab);
            bool cleaveWeapon = CleaveAttack.SupportsWeapon(equipped);
            bool heavyBlunt = MeleeGemWeapons.HeavyBlunt(equipped);
            bool cycloneWeapon = MeleeGemWeapons.Cyclone(equipped);
            bool rapidWeapon = RapidAssaultAttack.SupportsWeapon(equipped);
            bool lacerateWeapon = LacerateAttack.SupportsWeapon(equipped);
            bool knivesWeapon = EtherealKnivesAttack.SupportsWeapon(equipped);
            bool frostWeapon = FrostBladesAttack.SupportsWeapon(equipped);
            bool viperWeapon = ViperStrikeAttack.SupportsWeapon(equipped);
            bool controlled = staffWeapon || cleaveWeapon || heavyBlunt ||
                cycloneWeapon || rapidWeapon || lacerateWeapon || knivesWeapon ||
                frostWeapon || viperWeapon;
            bool traceSlamInput = newInput && TraceJumpResolution(equipped, heavyBlunt);

            // A player change or an unsupported weapon clears the cache and ends any Cyclone
            // channel. Queues are cleared only when this same player previously had a routed
            // weapon.
            if (player != __instance || !controlled)
            {
                CycloneChannel.Interrupt(
                    "equipped weapon or local player changed",
                    primary(__instance) || primaryHeld(__instance));
                if (player == __instance && weapon != null)
                {
                    ClearQueues(__instance);
                }
                player = __instance;
                weapon = null;
                socketRecord = null;
                skillRank = 0;
                requested = false;
                waitForRelease = false;
                // Unsupported weapons keep fully native input.
                if (!controlled)
                {
                    if (traceSlamInput)
                    {
                        log.LogInfo("VWG Jump Slam input: native fallback before remapping; weapon family is outside routed melee.");
                    }
                    return;
                }
            }

            string socket = WeaponSockets.ActiveGem(equipped);
            // Reference identity means a different item instance re-resolves even when it has the
            // same prefab, and the ordinal socket compare catches a re-socketed gem.
            if (!ReferenceEquals(equipped, weapon) ||
                !string.Equals(socket, socketRecord, StringComparison.Ordinal))
            {
                weapon = equipped;
                socketRecord = socket;
                skillRank = 0;
                activeSkill = null;
                if (socket != null)
                {
                    try
                    {
                        ItemDrop.ItemData gem = WeaponSocketWindow.RestoreGem(socket);
                        string prefab = gem?.m_dropPrefab?.name;
                        // A gem that does not match the weapon family leaves skillRank 0 and
                        // activeSkill null.
                        if ((staffWeapon && ExtraGems.Active(prefab)) ||
                            (heavyBlunt && prefab == "VWG_GemActiveGroundSlam") ||
                            (heavyBlunt && prefab == "VWG_GemActiveJumpSlam") ||
                            (cleaveWeapon && prefab == "VWG_GemActiveCleave") ||
                            (lacerateWeapon && prefab == "VWG_GemActiveLacerate") ||
                            (knivesWeapon && prefab == "VWG_GemActiveEtherealKnives") ||
                            (frostWeapon && prefab == "VWG_GemActiveFrostBlades") ||
                            (viperWeapon && prefab == "VWG_GemActiveViperStrike") ||
                            (cycloneWeapon && prefab == "VWG_GemActiveCyclone") ||
                            (rapidWeapon &&
                                (prefab == "VWG_GemActiveRapidAssault" ||
                                    SpearLanceAttack.IsLance(prefab))))
                        {
                            skillRank = gem.m_quality;
                            activeSkill = gem.m_dropPrefab.name;
                        }
                    }
                    catch (Exception exception)
                    {
                        log.LogWarning(
                            "VWG could not read the equipped weapon socket. " +
                            exception.GetBaseException().Message);
                    }
                }
                // Any weapon or socket change drops buffered attacks and demands a full button
                // release before routing resumes.
                ClearQueues(__instance);
                requested = false;
                waitForRelease = true;
            }

            // These readiness checks are recomputed every frame, because cooldowns and weapon
            // state can change while the cached gem stays the same.
            bool groundSlam = activeSkill == "VWG_GemActiveGroundSlam";
            bool jumpSlam = activeSkill == "VWG_GemActiveJumpSlam";
            bool cleave = activeSkill == "VWG_GemActiveCleave";
            bool rapidAssault = activeSkill == "VWG_GemActiveRapidAssault" &&
                RapidAssaultAttack.CanRoute(equipped, skillRank);
            bool lance = SpearLanceAttack.CanStart(equipped, activeSkill, skillRank);
            bool frostBlades = activeSkill == "VWG_GemActiveFrostBlades" &&
                FrostBladesAttack.CanStart(equipped, skillRank);
            bool viperStrike = activeSkill == "VWG_GemActiveViperStrike" &&
                ViperStrikeAttack.CanStart(equipped, skillRank);
            bool lacerate = activeSkill == "VWG_GemActiveLacerate" &&
                LacerateAttack.CanRoute(equipped, skillRank);
            bool cyclone = activeSkill == "VWG_GemActiveCyclone" &&
                cycloneWeapon && CycloneChannel.CanRoute(skillRank);
            Attack slamDonor = null;
            if (groundSlam)
            {
                slamDonor = GroundSlamAttack.SelectDonor(
                    equipped, skillRank, out string traceDiagnostic);
                GroundSlamAttack.TraceRoute(equipped, socket != null, activeSkill,
                    skillRank, slamDonor, traceDiagnostic);
            }
            else if (jumpSlam)
            {
                slamDonor = JumpSlamAttack.SelectDonor(equipped, skillRank);
            }
            if (traceSlamInput)
            {
                log.LogInfo($"VWG Jump Slam input: cached Active={activeSkill ?? "none"}, " +
                    $"rank={skillRank}, selected for routing={jumpSlam}, " +
                    $"donor available={slamDonor != null}.");
            }
            // When nothing can run, native controls take over, except on staff weapons, which
            // continue to the rank check further down.
            if (!staffWeapon && slamDonor == null && !cyclone && !rapidAssault &&
                !lance && !lacerate && !frostBlades && !viperStrike &&
                (!cleave || !CleaveAttack.CanStart(equipped)))
            {
                if (traceSlamInput)
                {
                    log.LogInfo("VWG Jump Slam input: native fallback; no ready compatible Active execution path.");
                }
                return;
            }

            // Build mode leaves the flags untouched for native placement, but it still ends
            // Cyclone, clears queues and requires release afterwards.
            if (__instance.InPlaceMode())
            {
                if (traceSlamInput)
                {
                    log.LogInfo("VWG Jump Slam input: remap deferred in build mode.");
                }
                CycloneChannel.Interrupt(
                    "build mode",
                    primary(__instance) || primaryHeld(__instance));
                ClearQueues(__instance);
                waitForRelease = true;
                return;
            }

            // From this point every flag change is undone by Restore after the native method has
            // run.
            __state.Restore = true;
            __state.Primary = primary(__instance);
            __state.PrimaryHeld = primaryHeld(__instance);
            __state.Secondary = secondary(__instance);
            __state.SecondaryHeld = secondaryHeld(__instance);
            // Secondary is always suppressed while routing; its input survives only by being
            // copied into primary below.
            secondary(__instance) = false;
            secondaryHeld(__instance) = false;
            secondaryQueue(__instance) = 0f;
            // Input that cannot be taken, for example with the inventory open, forces another wait
            // for release.
            bool canTake = takeInput(__instance) && !InventoryGui.IsVisible();
            if (!canTake)
            {
                waitForRelease = true;
                requested = false;
            }

            // While waiting, primary is suppressed too. The wait ends only when all saved flags
            // and all four raw buttons are up, so holding Attack through a weapon swap keeps the
            // skill blocked until it is let go.
            if (waitForRelease)
            {
                if (traceSlamInput)
                {
                    log.LogInfo($"VWG Jump Slam input: intercepted, waiting for button release; canTakeInput={canTake}.");
                }
                CycloneChannel.Interrupt(
                    "input or equipped socket changed",
                    __state.Primary || __state.PrimaryHeld);
                primary(__instance) = false;
                primaryHeld(__instance) = false;
                primaryQueue(__instance) = 0f;
                if (canTake && !__state.Primary && !__state.PrimaryHeld &&
                    !__state.Secondary && !__state.SecondaryHeld &&
                    !ZInput.GetButton("Attack") && !ZInput.GetButton("SecondaryAttack") &&
                    !ZInput.GetButton("JoyAttack") && !ZInput.GetButton("JoySecondaryAttack"))
                {
                    waitForRelease = false;
                }
                return;
            }
            if (cyclone)
            {
                bool heavyRequest = __state.Secondary || __state.SecondaryHeld;
                // A queued primary timer counts as a heavy request, just like the secondary
                // button.
                CycloneChannel.Route(__instance, equipped, socket,
                    GemProgression.Resolve(skillRank).EffectiveRank,
                    __state.Primary, __state.PrimaryHeld,
                    heavyRequest || primaryQueue(__instance) > 0f);
                primary(__instance) = __state.Secondary;
                primaryHeld(__instance) = __state.SecondaryHeld;
                return;
            }
            // While Rapid Assault runs, pressing secondary cancels it and becomes a native primary
            // attack. Primary presses are swallowed, and queues are cleared so nothing buffers
            // behind the skill.
            if (rapidAssault && RapidAssaultAttack.Running)
            {
                if (__state.Secondary || __state.SecondaryHeld)
                {
                    RapidAssaultAttack.Cancel("native primary requested");
                }
                ClearQueues(__instance);
                primary(__instance) = __state.Secondary;
                primaryHeld(__instance) = __state.SecondaryHeld;
                return;
            }
            if (lacerate && LacerateAttack.Running)
            {
                if (__state.Secondary || __state.SecondaryHeld)
                {
                    LacerateAttack.Cancel("native primary requested");
                }
                ClearQueues(__instance);
                primary(__instance) = __state.Secondary;
                primaryHeld(__instance) = __state.SecondaryHeld;
                return;
            }
            // With rank 0 or no startable skill, primary passes through natively and secondary
            // stays blocked for this frame.
            if (skillRank == 0 || (slamDonor == null && !rapidAssault &&
                !lance && !lacerate && !frostBlades && !viperStrike &&
                !(cleave
                    ? CleaveAttack.CanStart(equipped)
                    : FireballSpell.CanStart(activeSkill))))
            {
                return;
            }

            // Routing is active, so the secondary button now drives the native primary attack.
            primary(__instance) = __state.Secondary;
            primaryHeld(__instance) = __state.SecondaryHeld;
            // The requested latch limits each press to one start. A press on frame 1 dispatches
            // and sets requested; holding on frame 2 returns here; releasing on frame 3 clears the
            // latch.
            if (!__state.Primary && !__state.PrimaryHeld)
            {
                requested = false;
            }
            if (!__state.Primary || requested)
            {
                return;
            }

            int effectiveRank = GemProgression.Resolve(skillRank).EffectiveRank;
            requested = true;
            ClearQueues(__instance);
            // Starters see a single fresh primary press. The finally block then clears it, so the
            // native method sees no primary attack on the frame a skill starts.
            primary(__instance) = true;
            primaryHeld(__instance) = false;
            try
            {
                // Only one starter runs per press, in this priority order: slam, viper, frost,
                // lacerate, lance, rapid, cleave, fireball.
                if (slamDonor != null)
                {
                    if (jumpSlam && traceSlamInput)
                    {
                        log.LogInfo("VWG Jump Slam input: left intercepted; dispatching native attack request for " +
                            equipped.m_dropPrefab.name + ".");
                    }
                    // Ground Slam and Jump Slam share one starter, distinguished by the jumpSlam
                    // flag.
                    GroundSlamAttack.TryStart(__instance, equipped, effectiveRank, slamDonor, jumpSlam);
                    return;
                }
                if (viperStrike)
                {
                    ViperStrikeAttack.TryStart(__instance, equipped, effectiveRank);
                    return;
                }
                if (frostBlades)
                {
                    FrostBladesAttack.TryStart(__instance, equipped, effectiveRank);
                    return;
                }
                if (lacerate)
                {
                    LacerateAttack.TryStart(__instance, equipped, effectiveRank);
                    return;
                }
                if (lance)
                {
                    SpearLanceAttack.TryStart(__instance, equipped, activeSkill, effectiveRank);
                    return;
                }
                if (rapidAssault)
                {
                    RapidAssaultAttack.TryStart(__instance, equipped, effectiveRank);
                    return;
                }
                if (cleave)
                {
                    CleaveAttack.TryStart(__instance, equipped, effectiveRank);
                    return;
                }
                // Staff weapons reach this line, and the active gem name selects the spell.
                FireballSpell.TryStart(__instance, equipped, effectiveRank, activeSkill);
            }
            finally
            {
                primary(__instance) = false;
            }
        }

        /// <summary>
        /// Diagnostic only: it logs how the socket resolves and returns true only for a Jump Slam
        /// gem. Exceptions are logged and give false, so tracing never breaks input.
        /// </summary>
        private static bool TraceJumpResolution(ItemDrop.ItemData equipped, bool heavyBlunt)
        {
            try
            {
                string socket = WeaponSockets.ActiveGem(equipped);
                if (socket == null)
                {
                    if (heavyBlunt)
                    {
                        log.LogInfo("VWG melee input hook: " +
                            $"{equipped?.m_dropPrefab?.name}, no unambiguous Active Gem; " +
                            "native controls.");
                    }
                    return false;
                }
                ItemDrop.ItemData gem = WeaponSocketWindow.RestoreGem(socket);
                if (gem?.m_dropPrefab?.name != "VWG_GemActiveJumpSlam")
                {
                    return false;
                }
                WeaponFamilies.Profile profile = WeaponFamilies.Classify(
                    equipped, equipped.m_dropPrefab.name, null);
                Attack donor = JumpSlamAttack.SelectDonor(
                    equipped, gem.m_quality, out string selected);
                log.LogInfo("VWG Jump Slam input hook executed: prefab=" +
                    $"{equipped.m_dropPrefab.name}, socket resolved=True, Active={gem.m_dropPrefab.name}, rank={gem.m_quality}, " +
                    $"family={profile.Family}, grip={profile.Grip}, item={equipped.m_shared.m_itemType}, " +
                    $"skill={equipped.m_shared.m_skillType}, heavyBlunt={heavyBlunt}, donor={donor?.m_attackAnimation ?? "none"}; {selected}.");
                return true;
            }
            catch (Exception exception)
            {
                log.LogWarning("VWG input diagnostic could not resolve the Active Gem on " +
                    $"{equipped?.m_dropPrefab?.name}: {exception.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Zeroing both timers stops attacks buffered before a remap from firing afterwards.
        /// </summary>
        private static void ClearQueues(Player instance)
        {
            primaryQueue(instance) = 0f;
            secondaryQueue(instance) = 0f;
        }

        /// <summary>
        /// Only the four button flags are restored; queue timers cleared by Route stay cleared.
        /// </summary>
        private static void Restore(Player __instance, InputState __state)
        {
            if (!__state.Restore)
            {
                return;
            }
            primary(__instance) = __state.Primary;
            primaryHeld(__instance) = __state.PrimaryHeld;
            secondary(__instance) = __state.Secondary;
            secondaryHeld(__instance) = __state.SecondaryHeld;
        }

        /// <summary>
        /// The default value has every field false, including Restore, which marks a frame Route
        /// did not modify.
        /// </summary>
        private struct InputState
        {
            internal bool Restore;
            internal bool Primary;
            internal bool PrimaryHeld;
            internal bool Secondary;
            internal bool SecondaryHeld;
        }
    }
}
