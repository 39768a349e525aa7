/*
 * Lets a socketed gem turn a heavy blunt weapon's swing into a Ground Slam that runs through the
 * game's own attack start. TryStart fills the static request slot with a Cast, calls
 * Player.StartAttack and clears the slot in a finally block. While that call runs,
 * GetRequestedAttack can hand back a clone of a donor attack with the gem's stamina, damage and
 * area values, and registers it in Live. Harmony hooks on Attack.Start, OnAttackTrigger, Stop and
 * Character.AddRootMotion look the attack up in Live to block other attacks during a request,
 * release once and log. GroundSlamPreview builds a preview weapon around the same attack to fill a
 * comparison line, quoting stamina under the compared stats. Initialize must run before any of
 * this, because the delegates, field accessors and reflected members are only set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    /// <summary>
    /// Runs Ground Slam through the native attack pipeline for a guarded heavy blunt weapon,
    /// using PoV's Slam classification for the donor attack.
    /// </summary>
    internal static class GroundSlamAttack
    {
        /// <summary>
        /// Gem prefab name; the preview compares the restored gem's prefab name with it, and
        /// ground-slam casts are tracked and their supports resolved under it.
        /// </summary>
        internal const string PrefabId = "VWG_GemActiveGroundSlam";
        private const string IronSledge = "SledgeIron";
        private const string WarfareIronSledge = "SledgeIron_TW";
        private const string Animation = "swing_sledge";
        private const float Stamina = 18f;

        /// <summary>
        /// Maps each attack built by GetRequestedAttack to its Cast so the patches can tell gem
        /// attacks from others. The table holds its keys weakly, so an entry goes away once its
        /// Attack is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Cast> Live = new();
        private static ManualLogSource log;
        private static Func<Attack, bool> isSlam;
        private static Func<Attack, bool> isAlt;
        private static AccessTools.FieldRef<Humanoid, Attack> currentAttack;
        /// <summary>
        /// Non-null only while TryStart is inside StartAttack. It also keeps a second TryStart from
        /// starting while one is in progress.
        /// </summary>
        private static Cast request;
        private static bool ready;
        /// <summary>
        /// Set once the vanilla Iron Sledge definitions have been logged, so they are printed at
        /// most once per process.
        /// </summary>
        private static bool comparedVanilla;
        /// <summary>
        /// The last route values TraceRoute logged; a call with identical values logs nothing.
        /// </summary>
        private static ItemDrop.ItemData loggedWeapon;
        private static string loggedGem, loggedReason;
        private static int loggedRank;
        private static bool loggedSocket;

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            // ready keeps what Plugin.Install returns. SelectDonor and Ready refuse to work while
            // it is false.
            ready = Plugin.Install(logger, "ground-slam", "Ground Slam native attack", harmony =>
            {
                var pov = Plugin.PovAssembly;
                var povSlams = pov.GetType("PassiveTree.Slams", true);
                var povAlt = pov.GetType("PassiveTree.SecondaryAttacks", true);
                isSlam = Bind(povSlams, "IsSlam");
                isAlt = Bind(povAlt, "Secondary");
                currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
                // Empty parameter arrays make Patch look the target up by name alone; the last
                // argument picks the overload only for AddRootMotion.
                Patch(harmony, typeof(Attack), "Start", "OnlyRequested", false, Array.Empty<Type>());
                Patch(harmony, typeof(Attack), "OnAttackTrigger", "ReleaseOnce", false, Array.Empty<Type>());
                Patch(harmony, typeof(Attack), "Stop", "LogStop", false, Array.Empty<Type>());
                Patch(harmony, typeof(Character), "AddRootMotion", "ObserveRootMotion", true, new[] { typeof(Vector3) });
            });
        }

        /// <summary>
        /// Accepts only a static method taking one Attack and returning bool, and throws
        /// MissingMethodException otherwise so the installer fails instead of binding the wrong
        /// shape. The returned delegate avoids a reflection call on each use.
        /// </summary>
        private static Func<Attack, bool> Bind(Type type, string name)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, new[] { typeof(Attack) });
            if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
                throw new MissingMethodException(type.FullName, name);
            return AccessTools.MethodDelegate<Func<Attack, bool>>(method);
        }

        /// <summary>
        /// Only these two prefabs take sockets, while SupportsWeapon accepts any weapon
        /// MeleeGemWeapons calls heavy blunt.
        /// </summary>
        internal static bool SupportsSockets(string prefab)
        {
            return prefab == IronSledge || prefab == WarfareIronSledge;
        }

        internal static bool SupportsWeapon(ItemDrop.ItemData weapon)
        {
            return MeleeGemWeapons.HeavyBlunt(weapon);
        }

        internal static bool Ready
        {
            // Both this installer and StaffBasicAttack's attack-selection hook must be in place.
            get { return ready && StaffBasicAttack.AttackSelectionReady; }
        }

        /// <summary>
        /// Source order is primary, then secondary, then the guarded vanilla Iron Sledge.
        /// Exactly one native Area Slam with animation swing_sledge is accepted.
        /// </summary>
        internal static Attack SelectDonor(ItemDrop.ItemData weapon, int rank, out string reason)
        {
            // reason is overwritten before each check, so on a null return it names the first
            // check that failed. For example, rank 0 on a supported weapon returns null with "no
            // usable Ground Slam rank".
            reason = "Ground Slam or native attack selection hook unavailable";
            if (!ready || !StaffBasicAttack.AttackSelectionReady)
                return null;
            reason = "weapon is not a supported two-handed club";
            if (!SupportsWeapon(weapon))
                return null;
            reason = "no usable Ground Slam rank";
            // Valid ranks run from 1 through GemProgression.EffectiveMax, inclusive.
            if (rank < 1 || rank > GemProgression.EffectiveMax)
                return null;

            if (UsableDonor(weapon.m_shared.m_attack))
            {
                reason = "native primary donor";
                return weapon.m_shared.m_attack;
            }
            if (UsableDonor(weapon.m_shared.m_secondaryAttack))
            {
                reason = "native secondary definition, started as primary";
                return weapon.m_shared.m_secondaryAttack;
            }
            // The null-conditional chain yields null when ObjectDB, the prefab or any link on the
            // way is missing.
            Attack vanilla = ObjectDB.instance?.GetItemPrefab(IronSledge)
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
            if (UsableDonor(vanilla))
            {
                reason = "native Iron Sledge donor, started as primary";
                return vanilla;
            }
            reason = "neither native definition is a single-release swing_sledge Area Slam";
            return null;
        }

        private static bool UsableDonor(Attack source)
        {
            // The Slam test from PoV runs only after the single-area swing_sledge check passes.
            return MeleeGemWeapons.IsSingleArea(source, Animation) && isSlam.Invoke(source);
        }

        internal static void TraceRoute(ItemDrop.ItemData weapon, bool socket, string gem, int rank,
            Attack donor, string reason)
        {
            // Weapons are compared by reference, so a different ItemData for the same prefab
            // counts as a change.
            bool weaponChanged = loggedWeapon != weapon;
            if (!weaponChanged && loggedSocket == socket && loggedGem == gem && loggedRank == rank && loggedReason == reason)
                return;
            loggedWeapon = weapon;
            loggedSocket = socket;
            loggedGem = gem;
            loggedRank = rank;
            loggedReason = reason;
            // A null weapon is still stored, so the next call with a real weapon counts as a
            // weapon change and prints its definitions.
            if (weapon == null)
                return;
            log.LogDebug("VWG Ground Slam route: " + weapon.m_dropPrefab.name +
                ", active socket record=" + socket + ", gem=" + (gem ?? "unresolved") +
                ", rank=" + rank + ", weapon eligible=" + SupportsWeapon(weapon) +
                ", remap=" + (donor != null) + ". " + reason + ".");
            if (weaponChanged)
                TraceDefinitions(weapon.m_dropPrefab.name, weapon);
            // Retried on each logged call until ObjectDB can supply the Iron Sledge, then never
            // again.
            if (!comparedVanilla)
            {
                var item = ObjectDB.instance?.GetItemPrefab(IronSledge)?.GetComponent<ItemDrop>()?.m_itemData;
                if (item != null)
                {
                    comparedVanilla = true;
                    TraceDefinitions(IronSledge, item);
                }
            }
        }

        private static void TraceDefinitions(string prefab, ItemDrop.ItemData item)
        {
            log.LogDebug("VWG " + prefab + ": " + item.m_shared.m_itemType + "/" +
                item.m_shared.m_skillType + "; primary [" + DescribeNative(item.m_shared.m_attack) +
                "]; secondary [" + DescribeNative(item.m_shared.m_secondaryAttack) + "].");
        }

        internal static string Describe(int rank)
        {
            // The multiplier from At(rank) is shown with "P0", so 1.5 reads as 150%.
            return "Active Skill Gem · Attack · Melee · Area · Slam\n\nSkill Level: " + rank + "\n" +
                "Weapon Damage: " + SocketGemKinds.GroundSlam.At(rank).ToString("P0") +
                "\nBase Stamina Cost: " + Stamina.ToString("0") +
                "\nStrike the ground with a two-handed sledge or heavy blunt hammer.";
        }

        internal static void TryStart(Player player, ItemDrop.ItemData weapon, int rank, Attack donor, bool jump = false)
        {
            // Refuses when there is no donor, when a request is already running, or when a jump
            // slam is asked for off the ground or while swimming. Only jump rejections are logged.
            if (donor == null || request != null || (jump && (!player.IsOnGround() || player.IsSwimming())))
            {
                if (jump)
                    log.LogInfo("VWG Jump Slam dispatch rejected: donor=" + (donor != null) + ", request busy=" + (request != null) + ", grounded=" + player.IsOnGround() + ", swimming=" + player.IsSwimming() + ".");
                return;
            }
            try
            {
                // Supports are resolved under the jump or ground prefab id but always filtered by
                // SupportsGroundSlam, so only cold, lightning and area supports count.
                request = new Cast
                {
                    Player = player,
                    Weapon = weapon,
                    Rank = rank,
                    Started = Time.time,
                    Donor = donor,
                    Jump = jump,
                    Supports = ResolvedSupports.Resolve(weapon, jump ? JumpSlamAttack.PrefabId : PrefabId, SupportsGroundSlam)
                };
                // The attack is started with no item of its own. The request set above is what
                // lets GetRequestedAttack swap in the gem attack during this call.
                bool started = player.StartAttack(null, false);
                if (jump) log.LogInfo("VWG Jump Slam dispatch: native StartAttack accepted=" + started + ", weapon=" + weapon.m_dropPrefab.name + ", rank=" + rank + ".");
                log.LogDebug("VWG Ground Slam rank " + rank + ": native StartAttack accepted=" + started + ".");
            }
            catch (Exception error) { log.LogWarning("VWG Ground Slam start failed: " + error.GetBaseException().Message); }
            finally { request = null; }
        }

        private static string DescribeNative(Attack attack)
        {
            // A missing definition prints as "absent" instead of throwing.
            if (attack == null)
                return "absent";
            return attack.m_attackType + ", '" + attack.m_attackAnimation + "', radius " +
                attack.m_attackRayWidth.ToString("0.##") + ", center forward " +
                attack.m_attackRange.ToString("0.##") + ", height " +
                attack.m_attackHeight.ToString("0.##") + ", lateral " +
                attack.m_attackOffset.ToString("0.##") + ", joint '" +
                attack.m_attackOriginJoint + "', movement factor " +
                attack.m_speedFactor.ToString("0.##") + ", stamina " +
                attack.m_attackStamina.ToString("0.##") + ", effectiveness " +
                attack.m_damageMultiplier.ToString("P0") + ", terrain " +
                attack.m_hitTerrain + ", Slam " + isSlam?.Invoke(attack) +
                ", combos " + attack.m_attackChainLevels + ", variants " +
                attack.m_attackRandomAnimations + ", looping " +
                attack.m_loopingAttack + ", per-burst cost " +
                attack.m_perBurstResourceUsage + ", trigger effects " +
                (attack.m_triggerEffect?.m_effectPrefabs?.Length ?? 0) +
                ", hit effects " + (attack.m_hitEffect?.m_effectPrefabs?.Length ?? 0) +
                ", spawn on trigger '" + attack.m_spawnOnTrigger?.name + "'";
        }

        /// <summary>
        /// The only supports that change a Ground Slam: flat cold, flat lightning and increased
        /// area.
        /// </summary>
        internal static bool SupportsGroundSlam(SocketGemKinds.Definition support)
        {
            return support == SocketGemKinds.AddedCold ||
                support == SocketGemKinds.AddedLightning ||
                support == SocketGemKinds.IncreasedArea;
        }

        internal static Attack GetRequestedAttack(Humanoid caster, ItemDrop.ItemData weapon)
        {
            // Reads the slot once so the checks and the build below see the same Cast.
            Cast cast = request;
            // Returns null for any caster or weapon other than the pending request's, compared by
            // reference.
            if (cast == null || cast.Player != caster || weapon != cast.Weapon)
                return null;
            // Each call builds a new attack from the donor, so edits never reach the donor's own
            // definition.
            Attack attack = CreateAttack(cast.Donor, cast.Rank, cast.Supports, cast.Jump);
            if (cast.Jump)
                JumpSlamAttack.Track(attack, cast.Player, weapon);
            Live.Add(attack, cast);
            // Damage tracking is keyed by the jump or ground prefab id to match how the supports
            // were resolved.
            AttackSupportDamage.Track(attack, cast.Jump ? JumpSlamAttack.PrefabId : PrefabId, cast.Rank,
                weapon, cast.Supports, false);
            log.LogDebug("VWG Ground Slam native selection: " + weapon.m_dropPrefab.name +
                ", " + attack.m_attackAnimation + ", " + attack.m_attackType + ".");
            return attack;
        }

        internal static Attack CreateAttack(Attack donor, int rank, ResolvedSupports supports, bool jump = false)
        {
            Attack attack = donor.Clone();
            // The donor's stamina and damage multiplier are replaced outright. The jump and ground
            // variants take their values from different sources.
            attack.m_attackStamina = jump ? JumpSlamAttack.Stamina : Stamina;
            attack.m_damageMultiplier = jump ? JumpSlamAttack.Effectiveness(rank) : SocketGemKinds.GroundSlam.At(rank);
            // Both the hit width and the extra width against characters are passed through the
            // area supports.
            attack.m_attackRayWidth = supports.AreaRadius(attack.m_attackRayWidth);
            attack.m_attackRayWidthCharExtra = supports.AreaRadius(attack.m_attackRayWidthCharExtra);
            if (jump)
                attack.m_attackRange = 0f;
            return attack;
        }

        /// <summary>
        /// Prefix on Attack.Start, where __0 is the starting Humanoid. While a request runs for
        /// that player, any attack not in Live is refused with a false result, so only the gem
        /// attack can start.
        /// </summary>
        private static bool OnlyRequested(Attack __instance, Humanoid __0, ref bool __result)
        {
            Cast cast = request;
            if (cast == null || cast.Player != __0 || Live.TryGetValue(__instance, out _))
                return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Prefix on OnAttackTrigger. Attacks not in Live pass untouched. A gem attack skips the
        /// trigger after its first release or after Stop, and a jump slam also waits until
        /// JumpSlamAttack.CanRelease allows it.
        /// </summary>
        private static bool ReleaseOnce(Attack __instance)
        {
            if (!Live.TryGetValue(__instance, out Cast cast))
                return true;
            if (cast.Released || cast.Stopped || (cast.Jump && !JumpSlamAttack.CanRelease(__instance)))
                return false;
            // Marked before logging so a later trigger of the same attack is skipped by the check
            // above.
            cast.Released = true;
            log.LogDebug("VWG " + (cast.Jump ? "Jump Slam" : "Ground Slam") + " " + cast.Weapon.m_dropPrefab.name +
                " rank " + cast.Rank + " release after " +
                (Time.time - cast.Started).ToString("0.000") + "s. Attack/Melee/Area, PoV Slam=" +
                isSlam.Invoke(__instance) + ", Alt=" + isAlt.Invoke(__instance) + ". " +
                "Effectiveness " + __instance.m_damageMultiplier.ToString("P0") + "; linked Frost +" +
                cast.Supports.FlatCold.ToString("0.##") + ", Lightning +" +
                cast.Supports.FlatLightning.ToString("0.##") + ", Area " +
                cast.Supports.IncreasedArea.ToString("P0") + ".");
            return true;
        }

        private static void ObserveRootMotion(Character __instance, Vector3 __0)
        {
            // Only the local player's motion is counted. currentAttack reads the private
            // m_currentAttack field through the accessor bound in Initialize.
            if (__instance != Player.m_localPlayer || !(__instance is Humanoid humanoid))
                return;
            Attack current = currentAttack(humanoid);
            // Motion is summed over the attack's life and printed once by LogStop.
            if (current != null && Live.TryGetValue(current, out Cast cast))
                cast.RootMotion += __0;
        }

        private static void LogStop(Attack __instance)
        {
            // Stop can be reached more than once for an attack; only the first call logs.
            if (!Live.TryGetValue(__instance, out Cast cast) || cast.Stopped)
                return;
            cast.Stopped = true;
            log.LogDebug("VWG Ground Slam stopped, animation release=" + cast.Released +
                ", root motion=" + cast.RootMotion + ".");
        }

        private static void Patch(Harmony harmony, Type type, string method, string hook, bool postfix, Type[] parameters)
        {
            // An empty parameter array is passed as null, so DeclaredMethod matches by name alone.
            // A missing target throws and fails the installer.
            MethodInfo original = AccessTools.DeclaredMethod(type, method, parameters.Length == 0 ? null : parameters)
                ?? throw new MissingMethodException(type.FullName, method);
            var patch = new HarmonyMethod(typeof(GroundSlamAttack), hook);
            if (postfix)
                harmony.Patch(original, postfix: patch);
            else
                harmony.Patch(original, prefix: patch);
        }

        /// <summary>
        /// Holds the state of one attempt, from TryStart through selection, release, root motion
        /// and stop.
        /// </summary>
        private sealed class Cast
        {
            internal Player Player;
            internal ItemDrop.ItemData Weapon;
            internal Attack Donor;
            internal bool Jump;
            internal int Rank;
            internal ResolvedSupports Supports;
            internal bool Released;
            internal bool Stopped;
            internal float Started;
            internal Vector3 RootMotion;
        }
    }

    /// <summary>
    /// Replaces PoV's comparison line for a socketed Ground Slam with the gem's own attack,
    /// quoting stamina with the compared stats and adding Slam radius when it changes.
    /// </summary>
    internal static class GroundSlamPreview
    {
        private static ManualLogSource log;
        private static Type lineType, rowType;
        private static MethodInfo fill, changed, profile, swingScope, areaFactor, cloneShared;
        private static FieldInfo lines, name, icon, rows;
        private static FieldInfo staminaNow, staminaNext, statsField, characterField, weaponField;
        private static Func<Attack, float> stamina;
        private static Attack quote;
        private static object quoteStats;
        private static bool warned;

        /// <summary>
        /// Resolves every PoV type and member by name before installing any patch, so the hooks
        /// never see unset fields. Any lookup that fails throws inside the installer.
        /// </summary>
        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            Plugin.Install(logger, "ground-slam-preview", "Ground Slam talent comparison", harmony =>
            {
                Type preview = PovType("Preview"), stat = PovType("StatSet"), weaponType = typeof(ItemDrop.ItemData);
                lineType = PovType("Preview+Line");
                rowType = PovType("Preview+Row");
                fill = Method(preview, "Fill", lineType, weaponType, typeof(Attack), stat, typeof(bool));
                changed = Method(lineType, "get_Changed");
                lines = Field(preview, "Lines");
                name = Field(lineType, "Name");
                icon = Field(lineType, "Icon");
                rows = Field(lineType, "Rows");
                staminaNow = Field(lineType, "StamNow");
                staminaNext = Field(lineType, "StamNext");
                // MemberwiseClone is protected, so it is reached by reflection to make a shallow
                // copy of SharedData.
                cloneShared = Method(typeof(object), "MemberwiseClone");
                // The type holding the Stats field is taken from the return type of
                // Progress.get_Current.
                Type progressType = Method(PovType("Progress"), "get_Current").ReturnType;
                statsField = Field(progressType, "Stats");
                characterField = Field(typeof(Attack), "m_character");
                weaponField = Field(typeof(Attack), "m_weapon");
                stamina = AccessTools.MethodDelegate<Func<Attack, float>>(
                    Method(typeof(Attack), "GetAttackStamina"));
                profile = Method(PovType("WeaponAffixes"), "For", typeof(Attack));
                Type blasts = PovType("Blasts");
                swingScope = Method(blasts, "SwingScope", profile.ReturnType, typeof(bool), typeof(bool));
                areaFactor = Method(blasts, "AreaFactor", stat, swingScope.ReturnType);
                // Transpiles PoV's stamina-category postfix so it reads the stats ComparisonStats
                // supplies for the attack being quoted.
                harmony.Patch(Method(PovType("CombatCategories+Attack_GetAttackStamina_Category"), "Postfix",
                    typeof(Attack), typeof(float).MakeByRefType()), transpiler: Hook("UseComparisonStats"));
                // Prefix on PoV's NextAttack cost postfix; SkipRandomCost stops it from running
                // for the quoted attack.
                harmony.Patch(Method(PovType("NextAttack+Cost"), "Postfix", typeof(Attack), typeof(float).MakeByRefType()),
                    Hook("SkipRandomCost"));
                harmony.Patch(Method(preview, "AddAlt", weaponType, typeof(string), typeof(Sprite), stat, stat),
                    Hook("ReplaceInaccessibleAlt"));
            });
        }

        /// <summary>
        /// Prefix on PoV's AddAlt: __0 is the weapon, __1 the line's name, __3 and __4 the current
        /// and next stat sets. Returning true lets PoV's own line be built; false replaces it.
        /// </summary>
        private static bool ReplaceInaccessibleAlt(ItemDrop.ItemData __0, string __1, object __3, object __4)
        {
            Player player = Player.m_localPlayer;
            // Only the local player's equipped weapon is handled, and only when both stat sets are
            // present.
            if (player == null || __0 == null || player.GetCurrentWeapon() != __0 ||
                !GroundSlamAttack.SupportsWeapon(__0) || __3 == null || __4 == null)
                return true;
            try
            {
                // No active gem record means PoV builds its line as usual.
                if (WeaponSockets.ActiveGem(__0) is not { } id)
                    return true;
                ItemDrop.ItemData gem = WeaponSocketWindow.RestoreGem(id);
                if (gem?.m_dropPrefab?.name != GroundSlamAttack.PrefabId)
                    return true;
                Attack donor = GroundSlamAttack.SelectDonor(__0, gem.m_quality, out _);
                if (donor == null)
                    return true;
                ResolvedSupports supports = ResolvedSupports.Resolve(__0, GroundSlamAttack.PrefabId,
                    GroundSlamAttack.SupportsGroundSlam);
                Attack attack = GroundSlamAttack.CreateAttack(donor, gem.m_quality, supports);
                // The preview gets its own SharedData object, so assigning m_attack and m_damages
                // below leaves the field values on __0.m_shared unchanged.
                ItemDrop.ItemData preview = __0.Clone();
                preview.m_shared = (ItemDrop.ItemData.SharedData)cloneShared.Invoke(__0.m_shared, null);
                preview.m_shared.m_attack = attack;
                preview.m_shared.m_damages = supports.AddFlatDamage(preview.m_shared.m_damages);
                // Flat damage from supports is added first, so the gem's multiplier applies to it
                // as well.
                preview.m_shared.m_damages.Modify(attack.m_damageMultiplier);
                preview.m_shared.m_damagesPerLevel.Modify(attack.m_damageMultiplier);
                object line = Activator.CreateInstance(lineType, true);
                name.SetValue(line, __1 + " — Ground Slam (Rank " + gem.m_quality + ")");
                icon.SetValue(line, gem.GetIcon());
                // The line is filled twice from the same preview and attack: first with the
                // current stats (true), then with the next stats (false).
                fill.Invoke(null, new[] { line, preview, attack, __3, true });
                fill.Invoke(null, new[] { line, preview, attack, __4, false });
                // The attack needs its character and weapon set before ReadCost can call
                // GetAttackStamina on it.
                characterField.SetValue(attack, player);
                weaponField.SetValue(attack, __0);
                staminaNow.SetValue(line, ReadCost(attack, __3));
                staminaNext.SetValue(line, ReadCost(attack, __4));
                // Both radii use the same swing scope and differ only in the stat set passed to
                // AreaFactor.
                object profileCurrent = profile.Invoke(null, new object[] { attack });
                object scopeCurrent = swingScope.Invoke(null, new[] { profileCurrent, false, true });
                float before = attack.m_attackRayWidth *
                    (float)areaFactor.Invoke(null, new[] { __3, scopeCurrent });
                float after = attack.m_attackRayWidth *
                    (float)areaFactor.Invoke(null, new[] { __4, scopeCurrent });
                // Rows are rebuilt only when the radius moves by at least 0.001 m.
                if (Math.Abs(before - after) >= 0.001f)
                    AddGeometryRows(line, before, after);
                // The line is added only when PoV reports a change; either way PoV's own AddAlt is
                // skipped.
                if ((bool)changed.Invoke(line, null))
                    ((System.Collections.IList)lines.GetValue(null)).Add(line);
                return false;
            }
            catch (Exception error)
            {
                // Only the first failure is logged; after any failure PoV's own line is used.
                if (!warned)
                    log.LogDebug("VWG Ground Slam comparison failed. " + error.GetBaseException().Message);
                warned = true;
                return true;
            }
        }

        /// <summary>
        /// Replaces the line's Rows with a new list that starts with Slam radius, then copies each
        /// standard stat from the line's Now and Next fields. Each row is added only when its
        /// values differ by at least the threshold.
        /// </summary>
        private static void AddGeometryRows(object line, float before, float after)
        {
            var list = (System.Collections.IList)Activator.CreateInstance(rows.FieldType);
            AddValue("Slam radius (circular)", before, after, 0.001f, "0.##", " m");
            AddField("Stamina cost", "Stam", 0.05f, "0.0");
            AddField("Damage", "Hit", 0.005f);
            AddField("Average hit", "AverageHit", 0.005f);
            AddField("Attacks per second", "Aps", 0.005f);
            AddField("DPS", "Dps", 0.005f);
            // Critical chance is scaled by 100 along with its threshold, so 0.25 shows as 25% and
            // rows differing by under 0.1 points are left out.
            AddField("Critical chance", "Crit", 0.001f, "0.#", "%", 100f);
            AddField("Critical multiplier", "CritMult", 0.005f, suffix: "×");
            AddField("Eitr cost", "Eitr", 0.05f, "0.0");
            rows.SetValue(line, list);

            void AddField(string label, string field, float threshold,
                string format = "0.##", string suffix = "", float scale = 1f)
            {
                // Fields are looked up by name on every call, so a missing Now or Next field
                // throws into the caller's catch.
                AddValue(label, (float)Field(lineType, field + "Now").GetValue(line) * scale,
                    (float)Field(lineType, field + "Next").GetValue(line) * scale,
                    threshold * scale, format, suffix);
            }

            void AddValue(string label, float now, float next, float threshold,
                string format, string suffix)
            {
                if (Math.Abs(now - next) < threshold)
                    return;
                object row = Activator.CreateInstance(rowType);
                Field(rowType, "Label").SetValue(row, label);
                Field(rowType, "Now").SetValue(row, now);
                Field(rowType, "Next").SetValue(row, next);
                Field(rowType, "Fmt").SetValue(row, format);
                Field(rowType, "Suffix").SetValue(row, suffix);
                Field(rowType, "Eps").SetValue(row, threshold);
                list.Add(row);
            }
        }

        /// <summary>
        /// Sets quote and quoteStats so the transpiled PoV postfix reads the given stats and the
        /// NextAttack cost postfix is skipped. The result is clamped at zero and the fields are
        /// reset even if the call throws.
        /// </summary>
        private static float ReadCost(Attack attack, object stats)
        {
            quote = attack;
            quoteStats = stats;
            try { return Math.Max(0f, stamina.Invoke(attack) * Game.m_staminaRate); }
            finally { quote = null; quoteStats = null; }
        }

        /// <summary>
        /// Substitutes the quoted stats only when PoV's postfix is running for the attack being
        /// quoted; any other attack keeps the original stats.
        /// </summary>
        private static object ComparisonStats(object original, Attack attack)
        {
            return attack == quote ? quoteStats : original;
        }

        /// <summary>
        /// Returning false as a prefix skips PoV's cost postfix for the attack being quoted.
        /// </summary>
        private static bool SkipRandomCost(Attack __0) { return __0 != quote; }

        /// <summary>
        /// Finds the single ldfld of the Stats field and, right after it, pushes argument 0 (the
        /// postfix's Attack), calls ComparisonStats with the loaded stats and that attack, then
        /// casts the result back to the field's type. Zero or several matches throw, which fails
        /// the installer.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseComparisonStats(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            var loads = code.Select((step, index) => (step, index))
                .Where(entry => entry.step.opcode == OpCodes.Ldfld && Equals(entry.step.operand, statsField))
                .ToArray();
            if (loads.Length != 1)
                throw new InvalidOperationException("Expected exactly one PoV stamina stats load.");
            code.InsertRange(loads[0].index + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Method(typeof(GroundSlamPreview), "ComparisonStats",
                    typeof(object), typeof(Attack))),
                new CodeInstruction(OpCodes.Castclass, statsField.FieldType)
            });
            return code;
        }

        /// <summary>
        /// Looks up a method of this class by name only.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(GroundSlamPreview), name));
        }

        private static MethodInfo Method(Type owner, string name, params Type[] parameters)
        {
            return AccessTools.DeclaredMethod(owner, name, parameters)
                ?? throw new MissingMethodException(owner.FullName, name);
        }

        private static FieldInfo Field(Type owner, string name)
        {
            return AccessTools.DeclaredField(owner, name)
                ?? throw new MissingFieldException(owner.FullName, name);
        }

        /// <summary>
        /// The true argument makes GetType throw when the PoV type is missing, so the installer
        /// fails.
        /// </summary>
        internal static Type PovType(string name) { return Plugin.PovAssembly.GetType("PassiveTree." + name, true); }
    }
}
