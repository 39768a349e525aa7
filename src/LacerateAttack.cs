/*
 * Runs a two-slash melee skill for the local player by handing the game's own attack startup a
 * custom Attack built from one of the weapon's existing melee attacks. TryStart records a Sequence
 * in `active`. StartNext publishes it in `request` only while Player.StartAttack runs, so
 * GetRequestedAttack can build the slash and register it in `Live`. Update, polled per frame,
 * cancels on any state change, starts the second slash once the first has finished and released,
 * then ends the run. Harmony patches recognise these attacks through `Live` and replace the native
 * trigger with a wave launch, speed up the animation, waive the second slash's stamina, suppress
 * root motion and skip the zone check.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    /// <summary>
    /// All state is static, so at most one sequence runs at a time; TryStart refuses while `active`
    /// is set.
    /// </summary>
    internal static class LacerateAttack
    {
        internal const string PrefabId = "VWG_GemActiveLacerate";
        /// <summary>
        /// Stamina is put on the first slash only, and AnimationSpeed multiplies the animator speed
        /// while a live slash plays.
        /// </summary>
        private const float Stamina = 18f, AnimationSpeed = 1.35f;
        internal readonly struct Rank
        {
            internal readonly float Effectiveness, BleedChance;
            internal Rank(float effectiveness, float bleedChance)
            { Effectiveness = effectiveness; BleedChance = bleedChance; }
        }
        /// <summary>
        /// Started counts slashes begun and is incremented in GetRequestedAttack. Socket is a
        /// snapshot of the active gem that Valid compares on every check, so swapping gems
        /// mid-sequence cancels it.
        /// </summary>
        private sealed class Sequence
        {
            internal Player Player; internal ItemDrop.ItemData Weapon; internal string Socket;
            internal int Rank, Started; internal Slash Current; internal ResolvedSupports Supports;
        }
        /// <summary>
        /// Released is set on the first accepted trigger so a second trigger of the same animation
        /// is swallowed. Cancelled is set by Cancel so a late trigger or speed-up for an abandoned
        /// slash is ignored.
        /// </summary>
        private sealed class Slash
        {
            internal Sequence Sequence; internal Attack Attack;
            internal int Index; internal float StartedAt;
            internal bool Released, Cancelled;
        }
        private static AccessTools.FieldRef<Humanoid, Attack> currentAttack;
        private static AccessTools.FieldRef<CharacterAnimEvent, Character> character;
        private static Func<Player, bool> takeInput;
        private static ManualLogSource log;
        private static bool ready;
        /// <summary>
        /// `request` is non-null only inside StartNext's try block, which limits GetRequestedAttack
        /// to attacks started by this class.
        /// </summary>
        private static Sequence active, request;
        /// <summary>
        /// Presence in this weak table is what marks an Attack as a Lacerate slash for every patch
        /// below. Entries do not keep the Attack alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Slash> Live =
            new ConditionalWeakTable<Attack, Slash>();
        private static Func<int> enterArea;
        private static Action<int> leaveArea;
        /// <summary>
        /// Holds the last rejection message so the warning is logged only when the weapon or reason
        /// changes, not on every attempt.
        /// </summary>
        private static string lastRejected;
        /// <summary>
        /// Carries the Push result from the ReleaseOnce prefix to the RestoreArea finalizer.
        /// </summary>
        private struct ReleaseScope { internal bool Entered; internal int Previous; }

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            // `ready` holds the result of Plugin.Install, and CanRoute refuses every start while
            // it is false.
            ready = Plugin.Install(log, "lacerate", "Lacerate native two-slash sequence", h =>
            {
                currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
                character = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
                takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.DeclaredMethod(
                    typeof(Player), "TakeInput", Type.EmptyTypes));
                var context = Plugin.PovAssembly.GetType("PassiveTree.HitContext", true);
                var tag = Plugin.PovAssembly.GetType("PassiveTree.HitTag", true);
                MethodInfo push = AccessTools.DeclaredMethod(context, "Push", new[] { tag })
                    ?? throw new MissingMethodException(context.FullName, "Push");
                MethodInfo pop = AccessTools.DeclaredMethod(context, "Pop", new[] { tag });
                if (pop == null) throw new MissingMethodException(context.FullName, "Pop");
                // The compiled delegates call HitContext.Push(HitTag.Area), converting its result
                // to int, and Pop with that int cast back to HitTag. Together they bracket the
                // wave launch in the Area tag.
                ParameterExpression previous = Expression.Parameter(typeof(int));
                enterArea = Expression.Lambda<Func<int>>(Expression.Convert(Expression.Call(push,
                    Expression.Constant(Enum.Parse(tag, "Area"), tag)), typeof(int))).Compile();
                leaveArea = Expression.Lambda<Action<int>>(Expression.Call(pop,
                    Expression.Convert(previous, tag)), previous).Compile();
                // The finalizer runs even when the prefix skips the original or an exception
                // escapes, so an Area tag pushed by ReleaseOnce is always popped.
                h.Patch(AccessTools.DeclaredMethod(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes),
                    prefix: new HarmonyMethod(typeof(LacerateAttack), nameof(ReleaseOnce)),
                    finalizer: new HarmonyMethod(typeof(LacerateAttack), nameof(RestoreArea)));
                h.Patch(AccessTools.DeclaredMethod(typeof(CharacterAnimEvent), "Speed", new[] { typeof(float) }),
                    prefix: new HarmonyMethod(typeof(LacerateAttack), nameof(Accelerate)) { priority = 800 });
                // Priority.Last makes this postfix run after other postfixes, so its zero stands
                // over their changes.
                h.Patch(AccessTools.DeclaredMethod(typeof(Attack), "GetAttackStamina", Type.EmptyTypes),
                    postfix: new HarmonyMethod(typeof(LacerateAttack), nameof(ContinuationCost)) { priority = Priority.Last });
                h.Patch(AccessTools.DeclaredMethod(typeof(Character), "AddRootMotion", new[] { typeof(Vector3) }),
                    prefix: new HarmonyMethod(typeof(LacerateAttack), nameof(Stationary)));
                MethodInfo nearZone = AccessTools.DeclaredMethod(Plugin.PovAssembly.GetType(
                        "PassiveTree.Blasts", true), "NearZone", new[] { typeof(Attack) })
                    ?? throw new MissingMethodException("Blasts.NearZone");
                h.Patch(nearZone, prefix:
                    new HarmonyMethod(typeof(LacerateAttack), nameof(NoStationaryZone)));
            });
            LacerateWave.Initialize(logger);
        }
        internal static bool SupportsWeapon(ItemDrop.ItemData weapon)
        {
            if (!WeaponSockets.Compatible(weapon)) return false;
            WeaponFamilies.Family f = WeaponFamilies.Classify(
                weapon, weapon.m_dropPrefab.name, null).Family;
            return f == WeaponFamilies.Family.Sword || f == WeaponFamilies.Family.Axe;
        }
        /// <summary>
        /// At least two chain levels or random animations are required because GetRequestedAttack
        /// appends the slash number, 0 then 1, to the animation name.
        /// </summary>
        private static bool MeleeDonor(Attack attack) => attack != null &&
            (attack.m_attackType == Attack.AttackType.Horizontal ||
             attack.m_attackType == Attack.AttackType.Vertical) &&
            !string.IsNullOrEmpty(attack.m_attackAnimation) && attack.m_attackRange > 0f &&
            !attack.m_consumeItem && !attack.m_requiresReload && !attack.m_loopingAttack &&
            (attack.m_attackChainLevels >= 2 || attack.m_attackRandomAnimations >= 2);
        /// <summary>
        /// The primary attack is preferred over the secondary. Ammo weapons and unsupported
        /// families get no donor.
        /// </summary>
        private static Attack Donor(ItemDrop.ItemData weapon) =>
            !SupportsWeapon(weapon) || !string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType) ? null :
            MeleeDonor(weapon.m_shared.m_attack) ? weapon.m_shared.m_attack :
            MeleeDonor(weapon.m_shared.m_secondaryAttack) ? weapon.m_shared.m_secondaryAttack : null;

        internal static bool CanRoute(ItemDrop.ItemData weapon, int rank)
        {
            bool result = ready && LacerateWave.Ready && AttackBleedingChance.Ready &&
                AttackSupportDamage.Ready && StaffBasicAttack.AttackSelectionReady &&
                rank >= 1 && rank <= GemProgression.EffectiveMax &&
                Donor(weapon) != null;
            // When a supported weapon is refused, the reason reports either a missing adapter or a
            // missing donor or out-of-range rank.
            if (!result && SupportsWeapon(weapon))
            {
                string reason = !ready || !LacerateWave.Ready || !AttackBleedingChance.Ready ||
                    !AttackSupportDamage.Ready || !StaffBasicAttack.AttackSelectionReady
                    ? "required native attack/bleeding adapter unavailable"
                    : "no safe native two-stage melee animation or invalid rank";
                string message = weapon.m_dropPrefab.name + ": " + reason;
                if (message != lastRejected)
                {
                    lastRejected = message;
                    log.LogWarning("VWG Lacerate native fallback: " + message);
                }
            }
            return result;
        }
        internal static bool Running => active != null;
        internal static string Describe(int rank) =>
            "Active Skill Gem · Attack · Melee · Area · Physical\n\nSkill Level: " + rank + "\n" +
            "Weapon Damage per Slash: " + SocketGemKinds.Lacerate.At(rank).Effectiveness.ToString("P0") + "\nSlashes: 2\n" +
            "Intrinsic Bleeding Chance: +" + SocketGemKinds.Lacerate.At(rank).BleedChance.ToString("P0") + "\n" +
            "Base Stamina Cost: " + Stamina.ToString("0") + "\n" +
            "Two stationary slashes launch traveling crimson melee waves. " +
            "Bleeding uses native PoV rules.";

        internal static void TryStart(Player player, ItemDrop.ItemData weapon, int rank)
        {
            // Also refuses while a native attack is still unfinished, so the custom slash never
            // replaces an attack in progress.
            if (active != null || !CanRoute(weapon, rank) || player.InAttack() ||
                currentAttack(player)?.IsDone() == false)
                return;
            active = new Sequence {
                Player = player, Weapon = weapon, Rank = rank, Socket = WeaponSockets.ActiveGem(weapon),
                Supports = ResolvedSupports.Resolve(weapon, PrefabId,
                    support => support == SocketGemKinds.AddedCold ||
                        support == SocketGemKinds.AddedLightning ||
                        support == SocketGemKinds.IncreasedArea) };
            StartNext();
        }
        private static void StartNext()
        {
            // Sequence.Current, used in the debug line, was just set by GetRequestedAttack during
            // StartAttack.
            Sequence sequence = active;
            request = sequence;
            try
            {
                if (!sequence.Player.StartAttack(null, false)) Cancel("native attack startup rejected");
                else log.LogDebug("VWG Lacerate rank " + sequence.Rank + ": slash " +
                    sequence.Started + "/2, weapon=" + sequence.Weapon.m_dropPrefab.name +
                    ", animation=" + sequence.Current.Attack.m_attackAnimation +
                    ", effectiveness=" + sequence.Current.Attack.m_damageMultiplier.ToString("P0") +
                    ", base stamina=" + sequence.Current.Attack.m_attackStamina + ".");
            }
            catch (Exception error) { Cancel("startup failed: " + error.GetBaseException().Message);
                log.LogWarning("VWG Lacerate startup failed: " + error); }
            finally { request = null; }
        }
        internal static Attack GetRequestedAttack(Humanoid caster, ItemDrop.ItemData weapon)
        {
            Sequence sequence = request;
            if (sequence == null || sequence.Player != caster || sequence.Weapon != weapon)
                return null;
            // Throwing here surfaces in StartNext's catch, which cancels the sequence.
            Attack donor = Donor(weapon) ?? throw new InvalidOperationException(
                "Lacerate native two-stage melee donor unavailable.");
            // With Started 0 this is the donor animation plus "0", with stamina 18 and Index 1.
            // With Started 1 it gets "1", stamina 0 and Index 2.
            string animation = donor.m_attackAnimation + sequence.Started;
            var attack = new Attack {
                m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = animation,
                m_attackOriginJoint = donor.m_attackOriginJoint, m_attackHeight = donor.m_attackHeight,
                m_attackHeightChar1 = donor.m_attackHeightChar1, m_attackHeightChar2 = donor.m_attackHeightChar2,
                m_attackOffset = donor.m_attackOffset, m_attackRange = sequence.Supports.AreaRadius(donor.m_attackRange),
                m_attackRayWidth = donor.m_attackRayWidth,
                m_attackRayWidthCharExtra = donor.m_attackRayWidthCharExtra,
                m_maxYAngle = donor.m_maxYAngle, m_speedFactor = 0f, m_multiHit = true,
                m_lowerDamagePerHit = false, m_forceMultiplier = donor.m_forceMultiplier,
                m_staggerMultiplier = donor.m_staggerMultiplier,
                m_attackStamina = sequence.Started == 0 ? Stamina : 0f,
                m_damageMultiplier = SocketGemKinds.Lacerate.At(sequence.Rank).Effectiveness };
            var slash = new Slash { Sequence = sequence, Attack = attack,
                Index = ++sequence.Started, StartedAt = Time.time };
            sequence.Current = slash;
            Live.Add(attack, slash);
            AttackSupportDamage.Track(attack, PrefabId, sequence.Rank, weapon, sequence.Supports, false);
            AttackBleedingChance.Track(attack, SocketGemKinds.Lacerate.At(sequence.Rank).BleedChance);
            return attack;
        }
        /// <summary>
        /// Every condition must hold on each frame and at release; any failure ends the sequence.
        /// The Unity bool conversion also catches a destroyed player object.
        /// </summary>
        private static bool Valid(Sequence sequence) => sequence.Player &&
            sequence.Player == Player.m_localPlayer && !sequence.Player.IsDead() &&
            !sequence.Player.IsTeleporting() && !sequence.Player.IsStaggering() &&
            !sequence.Player.InDodge() && !sequence.Player.IsBlocking() &&
            !sequence.Player.InMinorAction() && !sequence.Player.IsSwimming() &&
            !sequence.Player.IsAttached() && !sequence.Player.InPlaceMode() &&
            takeInput(sequence.Player) && !InventoryGui.IsVisible() &&
            sequence.Player.GetCurrentWeapon() == sequence.Weapon &&
            string.Equals(WeaponSockets.ActiveGem(sequence.Weapon), sequence.Socket, StringComparison.Ordinal);

        internal static void Update()
        {
            Sequence sequence = active;
            if (sequence == null) return;
            // The checks run in order: validity, then attack identity, then timeout, and only then
            // completion. A stale slash is therefore never followed by a second one.
            if (!Valid(sequence)) { Cancel("player, weapon, socket or input state changed"); return; }
            Slash slash = sequence.Current;
            if (slash == null || currentAttack(sequence.Player) != slash.Attack) { Cancel("native attack replaced"); return; }
            // Example: a slash started at time 10.0 is abandoned at any frame past 15.0, even if
            // still animating.
            if (Time.time - slash.StartedAt > 5f) { Cancel("native animation timeout"); return; }
            // Both conditions are needed. The Attack can report done while the player is still
            // flagged as attacking.
            if (!slash.Attack.IsDone() || sequence.Player.InAttack()) return;
            // A slash whose trigger never fired, or was refused, does not chain into the second
            // slash.
            if (!slash.Released) { Cancel("animation ended without release"); return; }
            if (sequence.Started == 2) Cancel("two slashes completed");
            else StartNext();
        }
        internal static void Cancel(string reason)
        {
            if (active == null) return;
            // Marking the slash is what makes ReleaseOnce and Accelerate ignore it afterwards.
            // `active` alone would not, because the Attack may still be playing.
            if (active.Current != null) active.Current.Cancelled = true;
            log.LogDebug("VWG Lacerate ended: " + reason + ".");
            active = null;
        }
        /// <summary>
        /// Untracked attacks run the native trigger untouched. A tracked slash never runs it: the
        /// first valid trigger launches the wave instead and drains durability here, and any later
        /// trigger is dropped.
        /// </summary>
        private static bool ReleaseOnce(Attack __instance, out ReleaseScope __state)
        {
            __state = default;
            if (!Live.TryGetValue(__instance, out Slash slash)) return true;
            if (slash.Cancelled || slash.Released || active != slash.Sequence || !Valid(slash.Sequence)) return false;
            slash.Released = true;
            __state = new ReleaseScope { Entered = true, Previous = enterArea() };
            log.LogDebug("VWG Lacerate native release " + slash.Index + "/2.");
            LacerateWave.Launch(__instance, slash.Sequence.Player, slash.Sequence.Weapon,
                slash.Sequence.Supports, slash.Index);
            var item = slash.Sequence.Weapon;
            // Example: a drain of 1 at rate 1 removes 1 durability per released slash, 2 for the
            // full sequence.
            if (item.m_shared.m_useDurability) item.m_durability -=
                item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            return false;
        }
        private static void RestoreArea(ReleaseScope __state) { if (__state.Entered) leaveArea(__state.Previous); }
        private static void ContinuationCost(Attack __instance, ref float __result)
        {
            // Only the second slash (Index 2) is zeroed. The first keeps whatever cost the other
            // postfixes produced.
            if (Live.TryGetValue(__instance, out Slash slash) && slash.Index > 1) __result = 0f;
        }
        /// <summary>
        /// `__0` is the requested animator speed. A speed of 1.0 during a live, uncancelled slash
        /// becomes 1.35.
        /// </summary>
        private static void Accelerate(CharacterAnimEvent __instance, ref float __0)
        {
            if (!(character(__instance) is Player player) || player != Player.m_localPlayer) return;
            Attack attack = currentAttack(player);
            if (attack != null && Live.TryGetValue(attack, out Slash slash) && !slash.Cancelled && player.InAttack())
                __0 *= AnimationSpeed;
        }
        private static bool Stationary(Character __instance)
        {
            // Dodging and non-local characters keep native root motion.
            if (!(__instance is Player player) || player != Player.m_localPlayer || player.InDodge()) return true;
            Attack attack = currentAttack(player);
            // Returning false skips AddRootMotion, so the player stays in place while an
            // unfinished Lacerate slash is current.
            return attack == null || !Live.TryGetValue(attack, out _) || attack.IsDone();
        }
        /// <summary>
        /// Returning false skips NearZone for Lacerate slashes, leaving its return value at the
        /// type's default.
        /// </summary>
        private static bool NoStationaryZone(Attack __0) =>
            __0 == null || !Live.TryGetValue(__0, out _);
    }
}
