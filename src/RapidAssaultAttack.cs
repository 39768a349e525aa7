/*
 * Runs three spear thrusts from one activation by feeding the native attack pipeline a synthetic
 * Attack for each thrust. TryStart builds a Sequence, and StartNext calls Player.StartAttack with
 * request set, so GetRequestedAttack returns a thrust only during that call. The thrust is built
 * from a donor melee attack and scaled by rank. Update, called repeatedly, cancels the run when
 * player or weapon state changes, the attack is replaced, an animation times out or a thrust never
 * released. Otherwise it starts the next thrust once the previous one finishes, until three have
 * run. Harmony patches let each thrust trigger only once, charge stamina only on the first, and
 * speed up the local player's animation during a live thrust. active and request are single static
 * slots, so at most one sequence exists.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    // Rank-scaled native melee spear sequence.
    internal static class RapidAssaultAttack
    {
        internal const string PrefabId = "VWG_GemActiveRapidAssault";
        private const float Stamina = 18f;
        private const float AnimationSpeed = 1.65f;
        /// <summary>
        /// Socket is the active gem seen at start; Valid cancels if it changes. Started counts
        /// thrusts issued so far.
        /// </summary>
        private sealed class Sequence
        {
            internal Player Player;
            internal ItemDrop.ItemData Weapon;
            internal string Socket;
            internal int Rank;
            internal int Started;
            internal Thrust Current;
            internal ResolvedSupports Supports;
        }
        /// <summary>
        /// Per-thrust state: Released is set once by ReleaseOnce, and Cancelled is set by Cancel,
        /// which shuts off the patches for that thrust.
        /// </summary>
        private sealed class Thrust
        {
            internal Sequence Sequence;
            internal Attack Attack;
            internal int Index;
            internal float StartedAt;
            internal bool Released;
            internal bool Cancelled;
        }
        /// <summary>
        /// Maps each synthetic attack to its thrust; every patch ignores attacks not found here.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Thrust> Live =
            new ConditionalWeakTable<Attack, Thrust>();
        private static AccessTools.FieldRef<Humanoid, Attack> currentAttack;
        private static AccessTools.FieldRef<CharacterAnimEvent, Character> character;
        private static Func<Player, bool> takeInput;
        private static ManualLogSource log;
        private static bool ready;
        /// <summary>
        /// active is the running sequence; request is non-null only inside StartNext.
        /// </summary>
        private static Sequence active, request;

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            ready = Plugin.Install(log, "rapid-assault",
                "Rapid Assault native spear sequence", delegate(Harmony harmony)
            {
                currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>(
                    "m_currentAttack");
                character = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>(
                    "m_character");
                takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
                    AccessTools.DeclaredMethod(typeof(Player), "TakeInput",
                        Type.EmptyTypes));
                // A prefix returning false skips native OnAttackTrigger, which is how a thrust is
                // kept from releasing twice.
                harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(Attack), "OnAttackTrigger", Type.EmptyTypes),
                    new HarmonyMethod(typeof(RapidAssaultAttack), "ReleaseOnce"));
                // Priority 800 runs this prefix before default-priority prefixes see the speed
                // value.
                harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(CharacterAnimEvent), "Speed", new[] { typeof(float) }),
                    prefix: new HarmonyMethod(
                        typeof(RapidAssaultAttack), "Accelerate") { priority = 800 });
                // Priority 0 runs this postfix after default-priority postfixes, so its zero cost
                // is not replaced by them.
                harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(Attack), "GetAttackStamina", Type.EmptyTypes),
                    postfix: new HarmonyMethod(
                        typeof(RapidAssaultAttack), "ContinuationCost") {
                            priority = 0 });
            });
        }

        internal static bool SupportsWeapon(ItemDrop.ItemData weapon) =>
            WeaponSockets.Compatible(weapon) && WeaponFamilies.Classify(weapon,
                weapon.m_dropPrefab.name).Family == WeaponFamilies.Family.Spear;

        /// <summary>
        /// Only plain horizontal or vertical swings with an animation and a positive range qualify;
        /// consuming, reloading and looping attacks are rejected.
        /// </summary>
        private static bool MeleeDonor(Attack attack) => attack != null &&
            (attack.m_attackType == Attack.AttackType.Horizontal ||
             attack.m_attackType == Attack.AttackType.Vertical) &&
            !string.IsNullOrEmpty(attack.m_attackAnimation) &&
            attack.m_attackRange > 0f && !attack.m_consumeItem &&
            !attack.m_requiresReload && !attack.m_loopingAttack;

        /// <summary>
        /// Ammo-using weapons are refused. The weapon's own primary attack is preferred, then the
        /// SpearFlint prefab's attack; if neither qualifies, the result is null.
        /// </summary>
        private static Attack Donor(ItemDrop.ItemData weapon)
        {
            if (!SupportsWeapon(weapon) || !string.IsNullOrWhiteSpace(
                weapon.m_shared.m_ammoType)) return null;
            var own = weapon.m_shared.m_attack;
            if (MeleeDonor(own)) return own;
            var template = ObjectDB.instance?.GetItemPrefab("SpearFlint")?
                .GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
            return MeleeDonor(template) ? template : null;
        }

        internal static bool CanRoute(ItemDrop.ItemData weapon, int rank) =>
            ready && StaffBasicAttack.AttackSelectionReady && rank >= 1 && rank <= GemProgression.EffectiveMax &&
            Donor(weapon) != null;

        internal static bool Running => active != null;

        internal static string Describe(int rank) =>
            string.Format("Active Skill Gem · Attack · Melee · Spear\n\nSkill " +
                "Level: {0}\nWeapon Damage per Thrust: {1:P0}\nThrusts: 3\n" +
                "Base Stamina Cost: {2:0}\nPerform three rapid spear thrusts with " +
                "one activation.", rank, SocketGemKinds.RapidAssault.At(rank),
                Stamina);

        internal static void TryStart(Player player, ItemDrop.ItemData weapon, int rank)
        {
            // With no current attack, the null-conditional yields null, which is not false, so
            // startup proceeds; a current attack that is not done blocks it.
            if (active != null || !CanRoute(weapon, rank) || player.InAttack() ||
                currentAttack(player)?.IsDone() == false) return;
            active = new Sequence {
                Player = player, Weapon = weapon, Rank = rank,
                Socket = WeaponSockets.ActiveGem(weapon),
                Supports = ResolvedSupports.Resolve(weapon, PrefabId,
                    support => support == SocketGemKinds.AddedCold ||
                               support == SocketGemKinds.AddedLightning),
            };
            StartNext();
        }

        private static void StartNext()
        {
            var sequence = active;
            request = sequence;
            try
            {
                // The success log reads sequence.Current, which GetRequestedAttack filled in
                // during StartAttack.
                if (!sequence.Player.StartAttack(null, false))
                    Cancel("native attack startup rejected");
                else
                    log.LogDebug(string.Format("VWG Rapid Assault rank {0}: thrust {1}/3, ",
                            sequence.Rank, sequence.Started) + "weapon=" +
                            sequence.Weapon.m_dropPrefab.name + ", animation=" +
                            sequence.Current.Attack.m_attackAnimation + string.Format(
                            ", effectiveness={0:P0}, base stamina={1}.",
                            sequence.Current.Attack.m_damageMultiplier,
                            sequence.Current.Attack.m_attackStamina));
            }
            catch (Exception e)
            {
                Cancel("startup failed: " + e.GetBaseException().Message);
                log.LogWarning(string.Format("VWG Rapid Assault startup failed: {0}", e));
            }
            finally
            {
                // Clearing in finally, even when StartAttack throws, keeps later unrelated attacks
                // from being replaced by a thrust.
                request = null;
            }
        }

        internal static Attack GetRequestedAttack(Humanoid caster, ItemDrop.ItemData weapon)
        {
            var sequence = request;
            if (sequence == null || sequence.Player != caster || sequence.Weapon != weapon)
                return null;
            var donor = Donor(weapon) ?? throw new InvalidOperationException(
                "Rapid Assault spear donor unavailable.");
            // For chained or randomized animations, the suffix "0" selects the first variant.
            string animation = donor.m_attackChainLevels > 1 ||
                donor.m_attackRandomAnimations > 1
                ? donor.m_attackAnimation + "0" : donor.m_attackAnimation;
            // Hit geometry and force come from the donor. Base stamina is charged only on the
            // first thrust, and damage uses the rank's multiplier.
            var attack = new Attack {
                m_attackType = donor.m_attackType, m_attackAnimation = animation,
                m_attackOriginJoint = donor.m_attackOriginJoint,
                m_attackHeight = donor.m_attackHeight,
                m_attackHeightChar1 = donor.m_attackHeightChar1,
                m_attackHeightChar2 = donor.m_attackHeightChar2,
                m_attackOffset = donor.m_attackOffset, m_attackRange = donor.m_attackRange,
                m_attackRayWidth = donor.m_attackRayWidth,
                m_attackRayWidthCharExtra = donor.m_attackRayWidthCharExtra,
                m_maxYAngle = donor.m_maxYAngle, m_attackAngle = donor.m_attackAngle,
                m_multiHit = donor.m_multiHit,
                m_lowerDamagePerHit = donor.m_lowerDamagePerHit,
                m_forceMultiplier = donor.m_forceMultiplier,
                m_staggerMultiplier = donor.m_staggerMultiplier,
                m_attackStamina = sequence.Started == 0 ? Stamina : 0f,
                m_damageMultiplier = SocketGemKinds.RapidAssault.At(sequence.Rank),
            };
            var state = new Thrust {
                Sequence = sequence, Attack = attack,
                Index = ++sequence.Started, StartedAt = Time.time,
            };
            sequence.Current = state;
            Live.Add(attack, state);
            AttackSupportDamage.Track(attack, PrefabId, sequence.Rank, weapon,
                sequence.Supports, false);
            return attack;
        }

        /// <summary>
        /// Player's Unity bool conversion treats a destroyed player as invalid. Every listed
        /// condition must still hold for a thrust to continue or release.
        /// </summary>
        private static bool Valid(Sequence sequence) =>
            sequence.Player && sequence.Player == Player.m_localPlayer &&
            !sequence.Player.IsDead() && !sequence.Player.IsTeleporting() &&
            !sequence.Player.IsStaggering() && !sequence.Player.InDodge() &&
            !sequence.Player.IsBlocking() && !sequence.Player.InMinorAction() &&
            !sequence.Player.IsSwimming() && !sequence.Player.IsAttached() &&
            !sequence.Player.InPlaceMode() && takeInput(sequence.Player) &&
            !InventoryGui.IsVisible() &&
            sequence.Player.GetCurrentWeapon() == sequence.Weapon &&
            string.Equals(WeaponSockets.ActiveGem(sequence.Weapon),
                sequence.Socket, StringComparison.Ordinal);

        internal static void Update()
        {
            var sequence = active;
            if (sequence == null) return;
            if (!Valid(sequence)) { Cancel("player, weapon, socket or input state changed"); return; }
            var state = sequence.Current;
            // If the native current attack is no longer this thrust's Attack, something else took
            // over and the sequence stops.
            if (state == null || currentAttack(sequence.Player) != state.Attack)
            {
                Cancel("native attack replaced"); return;
            }
            // A thrust that has not finished within 5 seconds of starting ends the sequence.
            if (Time.time - state.StartedAt > 5f) { Cancel("native animation timeout"); return; }
            // Wait while the animation is still running.
            if (!state.Attack.IsDone() || sequence.Player.InAttack()) return;
            if (!state.Released) { Cancel("animation ended without release"); return; }
            // Started equals 3 only after the third thrust has finished, so this ends the run
            // normally.
            if (sequence.Started == 3) { Cancel("three thrusts completed"); return; }
            StartNext();
        }

        internal static void Cancel(string reason)
        {
            if (active == null) return;
            // Marking the current thrust stops ReleaseOnce and Accelerate from acting on it, even
            // if its native animation keeps playing.
            if (active.Current != null) active.Current.Cancelled = true;
            log.LogDebug("VWG Rapid Assault ended: " + reason + ".");
            active = null;
        }

        private static bool ReleaseOnce(Attack __instance)
        {
            // Attacks this class did not create pass through untouched.
            if (!Live.TryGetValue(__instance, out var state)) return true;
            if (state.Cancelled || state.Released || active != state.Sequence ||
                !Valid(state.Sequence)) return false;
            state.Released = true;
            log.LogDebug("VWG Rapid Assault native release " + state.Index + "/3.");
            return true;
        }

        private static void ContinuationCost(Attack __instance, ref float __result)
        {
            // The first thrust keeps its cost; later ones are forced to zero however the cost was
            // computed.
            if (Live.TryGetValue(__instance, out var state) && state.Index > 1) __result = 0f;
        }

        private static void Accelerate(CharacterAnimEvent __instance, ref float __0)
        {
            // Only the local player's animation events are changed.
            if (!(character(__instance) is Player player) || player != Player.m_localPlayer)
                return;
            var current = currentAttack(player);
            // Example: an incoming speed of 1.0 becomes 1.65 while a live, uncancelled thrust
            // runs.
            if (current != null && Live.TryGetValue(current, out var state) &&
                !state.Cancelled && player.InAttack()) __0 *= AnimationSpeed;
        }
    }
}
