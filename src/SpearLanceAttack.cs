/*
 * Adds spear lance and ethereal knife active skills that throw a spectral projectile through the
 * game's own attack pipeline without consuming the weapon. TryStart puts a pending Cast in the
 * static request field only while it calls Player.StartAttack, so GetRequestedAttack can return an
 * attack only inside that window. That attack copies a donor spear throw and is tied to its Cast
 * in a weak table. Harmony prefixes then let each tracked attack trigger once and keep the player
 * in place during knife throws. ModifyShot shapes every fired projectile, and Register builds the
 * projectile prefabs whenever ZNetScene wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    internal static class SpearLanceAttack
    {
        /// <summary>
        /// Per-level numbers for a lance: Effectiveness becomes the attack's damage multiplier, and
        /// Added is flat damage of the lance's own element, lightning or frost.
        /// </summary>
        internal readonly struct Rank
        {
            internal readonly float Effectiveness;
            internal readonly int Added;
            internal Rank(float effectiveness, int added) { Effectiveness = effectiveness; Added = added; }
        }
        internal const string LightningId = "VWG_GemActiveLightningLance";
        internal const string GlacialId = "VWG_GemActiveGlacialLance";
        private const string KnivesId = "VWG_GemActiveEtherealKnives";
        private const string FrostBladesId = "VWG_GemActiveFrostBlades";
        private const float BaseStamina = 18f;
        private const int KnifeProjectiles = 5;
        /// <summary>
        /// State for one tracked attack. Shots is the shot index within the current burst, Released
        /// guards the trigger, and FanVelocity stores the first knife's velocity so later knives
        /// fan around it.
        /// </summary>
        private sealed class Cast
        {
            internal Player Player;
            internal ItemDrop.ItemData Weapon;
            internal string Skill;
            internal int Level;
            internal int Shots;
            internal ResolvedSupports Supports;
            internal bool Released;
            internal Vector3 FanVelocity;
        }
        /// <summary>
        /// Weak keys let an entry disappear once its Attack is collected, so casts need no manual
        /// cleanup. Add throws if the same attack is tracked twice.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Cast> Casts = new ConditionalWeakTable<Attack, Cast>();
        private static ManualLogSource log;
        private static bool ready;
        /// <summary>
        /// Skill id mapped to the prefab this class registered. ProjectileFor compares it with the
        /// scene's current prefab before using it.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Projectiles = new Dictionary<string, GameObject>();
        /// <summary>
        /// Non-null only during TryStart's StartAttack call. While it is set, CanStart refuses any
        /// other start.
        /// </summary>
        private static Cast request;
        private static AccessTools.FieldRef<Humanoid, Attack> currentAttack;
        private static bool knivesMotionReady;

        internal static bool IsLance(string id) => id == LightningId || id == GlacialId;
        internal static bool IsWeaponProjectile(string id) => IsLance(id) || id == KnivesId;
        internal static bool IsCast(Attack attack) => attack != null && Casts.TryGetValue(attack, out _);
        internal static ResolvedSupports Supports(Attack attack) => attack != null && Casts.TryGetValue(attack, out var cast) ? cast.Supports : default;
        /// <summary>
        /// Throws for any id that SocketGemKinds does not define with Rank stats, so callers must
        /// pass a lance id and not the knives id.
        /// </summary>
        internal static Rank Stats(string id, int level)
        {
            if (SocketGemKinds.Find(id) is not SocketGemKinds.Definition<Rank> d)
                throw new InvalidOperationException("Unknown spear Lance skill: " + id);
            return d.At(level);
        }
        /// <summary>
        /// Knives text comes from EtherealKnivesAttack. Any other id is read as a lance, and
        /// non-lightning ids are labelled Frost. P0 prints an effectiveness of 1.25 as 125 %.
        /// </summary>
        internal static string Describe(string id, int level)
        {
            if (id == KnivesId) return EtherealKnivesAttack.Describe(level);
            Rank r = Stats(id, level);
            return $"Active Skill Gem · Attack · Projectile · Spear\n\nSkill Level: {level}\n"
                 + $"Weapon Damage: {r.Effectiveness:P0}\nAdded {(id == LightningId ? "Lightning" : "Frost")} Damage: {r.Added}\n"
                 + "Base Stamina Cost: 18\nBase Projectiles: 1 (before modifiers)\n"
                 + "Launch a spectral spear without consuming your equipped weapon.";
        }

        /// <summary>
        /// Runs three independent installs. Lance starts depend only on the release patch through
        /// ready, and knife starts also need knivesMotionReady. A failed projectile install instead
        /// shows up later when ProjectileFor returns null.
        /// </summary>
        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            Plugin.Install(log, "lance-projectiles", "spectral spear projectile registration", harmony =>
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes),
                    postfix: new HarmonyMethod(typeof(SpearLanceAttack), nameof(RegisterProjectiles)));
                // If the scene woke before the patch was applied, the postfix will not run for it,
                // so registration happens now with the named-prefab dictionary read through
                // reflection.
                if (ZNetScene.instance != null)
                    RegisterProjectiles(ZNetScene.instance,
                        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(ZNetScene.instance, "m_namedPrefabs"));
            });
            ready = Plugin.Install(log, "lance-release", "spectral spear native release", harmony =>
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes),
                    prefix: new HarmonyMethod(typeof(SpearLanceAttack), nameof(ReleaseOnce))));
            knivesMotionReady = Plugin.Install(log, "ethereal-knives-motion", "stationary spectral knife throw", harmony => {
                currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), "AddRootMotion", new[] { typeof(Vector3) }),
                    prefix: new HarmonyMethod(typeof(SpearLanceAttack), nameof(StationaryKnives)));
            });
        }

        /// <summary>
        /// Any skill that is neither knives nor lightning maps to the glacial projectile name.
        /// </summary>
        private static string ProjectileId(string skill) => skill == KnivesId ? EtherealKnivesAttack.ProjectileId : skill == LightningId ? "VWG_LightningLanceProjectile" : "VWG_GlacialLanceProjectile";
        /// <summary>
        /// Returns null when the cached prefab was destroyed, was never registered, or the scene
        /// now resolves the name to a different object. This keeps a stale prefab from being used
        /// after a scene reload.
        /// </summary>
        private static GameObject ProjectileFor(string skill) => IsWeaponProjectile(skill) && Projectiles.TryGetValue(skill, out var p) && p != null
            && ZNetScene.instance?.GetPrefab(ProjectileId(skill)) == p ? p : null;

        /// <summary>
        /// Knives always take SpearFlint's secondary. Returns null when ObjectDB or that prefab is
        /// unavailable.
        /// </summary>
        private static Attack Donor(ItemDrop.ItemData weapon, string skill = null)
        {
            // A spear's own throwable secondary is preferred; otherwise SpearFlint's
            // secondary serves as the base attack.
            if (skill != KnivesId && weapon?.m_shared?.m_secondaryAttack is Attack a
                && a.m_attackType == Attack.AttackType.Projectile && a.m_projectileVel > 0f
                && !string.IsNullOrEmpty(a.m_attackAnimation) && !a.m_loopingAttack)
                return a;
            return ObjectDB.instance?.GetItemPrefab("SpearFlint")
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;
        }

        /// <summary>
        /// Every gate must pass: all dependent patches are ready, no other start is in progress,
        /// the skill's helper accepts the weapon, the level lies in 1..EffectiveMax, the weapon
        /// uses no ammo, and both a donor attack and a live projectile prefab exist.
        /// </summary>
        internal static bool CanStart(ItemDrop.ItemData weapon, string skill, int level)
            => ready && StaffBasicAttack.AttackSelectionReady && AttackSupportDamage.Ready
            && FireballSpell.ProjectilePipelineReady && SpellVolleyResources.Ready && request == null
            && (IsLance(skill) ? RapidAssaultAttack.SupportsWeapon(weapon)
                : skill == KnivesId && knivesMotionReady && EtherealKnivesAttack.SupportsWeapon(weapon))
            && level >= 1 && level <= GemProgression.EffectiveMax && string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType)
            && Donor(weapon, skill) != null && ProjectileFor(skill) != null;

        /// <summary>
        /// Optional supports are accepted only when the patch that applies them reported ready.
        /// Otherwise linking them would have no effect.
        /// </summary>
        private static bool Accepts(SocketGemKinds.Definition support) =>
            support == SocketGemKinds.AddedCold || support == SocketGemKinds.AddedLightning || support == SocketGemKinds.ColdToFire
            || (support == SocketGemKinds.Multiple && FireballSpell.MultipleProjectilesReady)
            || (support == SocketGemKinds.ChainSupport && SpellChains.Ready)
            || (support == SocketGemKinds.PierceSupport && SpellChains.LancePierceReady)
            || (support == SocketGemKinds.FasterProjectiles && SpellChains.SpeedReady);
        internal static bool AcceptsSupport(SocketGemKinds.Definition support) => Accepts(support);
        /// <summary>
        /// Registers an attack built elsewhere so that ReleaseOnce, ModifyShot and Supports treat
        /// it as a cast. A second call for the same attack throws.
        /// </summary>
        internal static void TrackSecondary(Attack attack, Player player, ItemDrop.ItemData weapon,
            string skill, int rank, ResolvedSupports supports)
            => Casts.Add(attack, new Cast { Player = player, Weapon = weapon, Skill = skill,
                Level = rank, Supports = supports });
        /// <summary>
        /// The finally block clears request even if StartAttack throws. Otherwise every later
        /// CanStart would fail.
        /// </summary>
        internal static void TryStart(Player player, ItemDrop.ItemData weapon, string skill, int level)
        {
            if (!CanStart(weapon, skill, level)) return;
            var cast = new Cast { Player = player, Weapon = weapon, Skill = skill, Level = level,
                Supports = ResolvedSupports.Resolve(weapon, skill, Accepts) };
            request = cast;
            try
            {
                if (player.StartAttack(null, false))
                    log.LogDebug($"VWG {skill} rank {level} native throw accepted: {weapon.m_dropPrefab.name}; " +
                        $"effectiveness={Effectiveness(skill, level):P0}, " +
                        $"base stamina=18, base shots={(skill == KnivesId ? KnifeProjectiles : 1)}, linked shots={cast.Supports.ExtraProjectiles}, " +
                        $"chain={cast.Supports.Chains}, pierce={cast.Supports.Pierces}; no item consumption.");
            }
            catch (Exception error) { log.LogWarning($"VWG Lance attack startup failed: {error}"); }
            finally { request = null; }
        }

        /// <summary>
        /// Answers only the caster and weapon named in the pending request. CanStart has already
        /// ensured the donor is non-null. The copied throw has fixed speed (min equals max) and
        /// perfect accuracy, fires five knives or one lance per burst, costs 18 stamina, and scales
        /// damage by the rank's effectiveness.
        /// </summary>
        internal static Attack GetRequestedAttack(Humanoid caster, ItemDrop.ItemData weapon)
        {
            if (request is not Cast r || r.Player != caster || r.Weapon != weapon) return null;
            Attack donor = Donor(weapon, r.Skill);
            Attack attack = new Attack
            {
                m_attackType = Attack.AttackType.Projectile,
                m_attackAnimation = donor.m_attackChainLevels > 1 || donor.m_attackRandomAnimations > 1 ? donor.m_attackAnimation + "0" : donor.m_attackAnimation,
                m_attackOriginJoint = donor.m_attackOriginJoint, m_attackHeight = donor.m_attackHeight,
                m_attackOffset = donor.m_attackOffset, m_attackRange = donor.m_attackRange,
                m_attackProjectile = ProjectileFor(r.Skill), m_projectileVel = donor.m_projectileVel, m_projectileVelMin = donor.m_projectileVel,
                m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f, m_projectiles = r.Skill == KnivesId ? KnifeProjectiles : 1, m_projectileBursts = 1,
                m_attackStamina = BaseStamina, m_perBurstResourceUsage = false, m_consumeItem = false,
                m_damageMultiplier = Effectiveness(r.Skill, r.Level)
            };
            // Knives also zero the attack's speed factor, alongside the root-motion suppression in
            // StationaryKnives.
            if (r.Skill == KnivesId) attack.m_speedFactor = 0f;
            Casts.Add(attack, r);
            ResolvedSupports supports = r.Supports;
            // The rank's flat damage is added on top of linked supports before tracking. For
            // example, Added 12 with a linked FlatLightning of 5 is tracked as 17.
            if (r.Skill == LightningId) supports.FlatLightning += Stats(r.Skill, r.Level).Added;
            else if (r.Skill == GlacialId) supports.FlatCold += Stats(r.Skill, r.Level).Added;
            AttackSupportDamage.Track(attack, r.Skill, r.Level, weapon, supports, true);
            return attack;
        }
        private static float Effectiveness(string skill, int level)
        {
            if (skill == KnivesId) return EtherealKnivesAttack.Effectiveness(level);
            return Stats(skill, level).Effectiveness;
        }

        /// <summary>
        /// Harmony prefix on Character.AddRootMotion. Returning false skips root motion only while
        /// a player's current attack is a tracked knives cast. Everything else runs natively.
        /// </summary>
        private static bool StationaryKnives(Character __instance)
        {
            if (__instance is not Player p) return true;
            Attack attack = currentAttack(p);
            return attack == null || !Casts.TryGetValue(attack, out var cast) || cast.Skill != KnivesId;
        }
        /// <summary>
        /// Harmony prefix on Attack.OnAttackTrigger. Untracked attacks pass through. A tracked
        /// attack fires only for the local, living player who is not dodging, staggering, blocking
        /// or teleporting and still holds the same weapon. Released is set only on success, so a
        /// blocked trigger can still fire on a later call.
        /// </summary>
        private static bool ReleaseOnce(Attack __instance)
        {
            if (!Casts.TryGetValue(__instance, out var cast)) return true;
            if (cast.Released || cast.Player != Player.m_localPlayer || cast.Player.IsDead()
                || cast.Player.InDodge() || cast.Player.IsStaggering() || cast.Player.IsBlocking()
                || cast.Player.IsTeleporting() || cast.Player.GetCurrentWeapon() != cast.Weapon) return false;
            cast.Released = true;
            return true;
        }

        /// <summary>
        /// Resetting the counter restarts both the knife fan and the linked-shot spread at index 0
        /// for each burst.
        /// </summary>
        internal static void BeginBurst(Attack attack)
        {
            if (Casts.TryGetValue(attack, out Cast cast)) cast.Shots = 0;
        }

        /// <summary>
        /// Called once per spawned projectile. The post-increment gives the first shot index 0, the
        /// second index 1, and so on. Frost blades and knives steer their own shots. Lances with
        /// linked extra projectiles alternate small yaw offsets.
        /// </summary>
        internal static void ModifyShot(Attack attack, HitData hit, ref Vector3 velocity, IProjectile projectile)
        {
            if (!Casts.TryGetValue(attack, out Cast cast)) return;
            int index = cast.Shots++;
            if (cast.Skill == FrostBladesId)
                FrostBladeProjectile.Aim(attack, projectile, index, ref velocity);
            if (cast.Skill == KnivesId)
            {
                // Later knives rotate from the first knife's direction, not their own, while
                // keeping their own speed.
                if (index == 0) cast.FanVelocity = velocity;
                // Index 0 stays centred; later knives fan evenly instead of sampling a cone.
                Vector3 dir = Quaternion.AngleAxis(EtherealKnivesAttack.FanAngle(index, attack.m_projectiles), Vector3.up) * cast.FanVelocity.normalized;
                velocity = dir * velocity.magnitude;
                // A zero velocity has no direction to face, so the rotation is skipped.
                if (projectile as Component is Component p && velocity.sqrMagnitude > 0f) p.transform.rotation = Quaternion.LookRotation(velocity);
            }
            if (cast.Supports.ExtraProjectiles > 0)
            {
                // Every shot is rescaled once extra projectiles are linked, including shot 0.
                hit.m_damage.Modify(cast.Supports.ProjectileDamageFactor);
                // The offsets alternate without accumulating. Shot 0 stays on aim, shots 1 and 3
                // turn −4°, shot 2 turns +4°, and indices above SpreadProjectiles keep their
                // velocity.
                if (cast.Skill != KnivesId && cast.Skill != FrostBladesId && index > 0 && index <= cast.Supports.SpreadProjectiles)
                    velocity = Quaternion.AngleAxis(index % 2 == 1 ? -4f : 4f, Vector3.up) * velocity;
            }
            log.LogDebug($"VWG {cast.Skill} native shot {index + 1}: velocity={velocity.magnitude:0.##}, " +
                $"Pierce damage={hit.m_damage.m_pierce:0.##}, Lightning={hit.m_damage.m_lightning:0.##}, " +
                $"Frost={hit.m_damage.m_frost:0.##}.");
        }

        /// <summary>
        /// Harmony postfix on ZNetScene.Awake, which receives the private named-prefab map through
        /// the triple-underscore field injection. Each skill is isolated so that one failure does
        /// not skip the others.
        /// </summary>
        private static void RegisterProjectiles(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
        {
            foreach (string skill in new[] { LightningId, GlacialId, KnivesId })
            {
                try { Register(__instance, ___m_namedPrefabs, skill); }
                catch (Exception error) { log.LogWarning($"VWG {skill} projectile registration failed: {error}"); }
            }
        }

        /// <summary>
        /// Repeated calls are harmless: a hash that already points at the cached prefab returns
        /// early. Any other owner of that hash is treated as a collision and throws. Nothing is
        /// added to the registry unless the build reaches its end.
        /// </summary>
        private static void Register(ZNetScene scene, Dictionary<int, GameObject> registry, string skill)
        {
            string id = ProjectileId(skill);
            int hash = id.GetStableHashCode();
            if (registry.TryGetValue(hash, out GameObject existing))
            {
                if (!Projectiles.TryGetValue(skill, out GameObject expected) || existing != expected || existing == null)
                    throw new InvalidOperationException("Projectile hash collision: " + id);
                return;
            }
            bool knives = skill == KnivesId;
            GameObject donorVisual = knives ? null
                : scene.GetPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack.m_attackProjectile;
            if (!knives && donorVisual == null) throw new InvalidOperationException("Native SpearFlint projectile visual unavailable.");

            // The prefab sits under an inactive parent, so it stays inactive in the hierarchy and
            // its components do not wake as a live object. Spawned copies are then instantiated
            // from it.
            var templates = new GameObject(id + " templates"); templates.SetActive(false);
            templates.transform.SetParent(scene.transform, false);
            var go = new GameObject(id); go.transform.SetParent(templates.transform, false);
            // A non-persistent view keeps spawned projectiles out of saved world data.
            var network = go.AddComponent<ZNetView>(); network.m_persistent = false;
            go.AddComponent<ZSyncTransform>();
            var projectile = go.AddComponent<Projectile>();
            // Straight, undamped flight with a thin hit ray. It expires after 4 seconds, leaves
            // nothing behind on a hit, and spawns no item.
            projectile.m_gravity = 0f; projectile.m_drag = 0f; projectile.m_aoe = 0f;
            projectile.m_rayRadius = 0.08f; projectile.m_ttl = 4f; projectile.m_hitMidFlight = false;
            projectile.m_stayAfterHitDynamic = false; projectile.m_stayAfterHitStatic = false;
            projectile.m_spawnItem = null; projectile.m_respawnItemOnHit = false;
            if (knives)
            {
                EtherealKnivesAttack.CreateVisual(scene, go);
                // Knives get their own visual and skip the spear material, impact and audio setup
                // below.
                registry.Add(hash, go); scene.m_prefabs.Add(go); Projectiles[skill] = go;
                log.LogInfo($"VWG registered {id}: KnifeFlint attachment only; pale isolated materials; native Projectile, no AoE, item consumption, elemental impact or flight particles; SpearFlint throw animation.");
                return;
            }

            // The clone stays inactive while its transform is reset and stripped. StripVisual
            // returning false aborts registration before anything is added.
            GameObject visual = UnityEngine.Object.Instantiate(donorVisual, go.transform, false);
            visual.SetActive(false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            if (!FireballSpell.StripVisual(visual))
                throw new InvalidOperationException("Could not isolate native spear visuals.");
            bool lightning = skill == LightningId;
            var tint = lightning ? new Color(0.45f, 0.72f, 1f) : new Color(0.7f, 0.95f, 1f);
            Material material = NeutralMagicProjectile.FindVisualMaterial(scene, log, tint, id);
            // Each material slot of every mesh gets the tinted material, keeping the slot count.
            // If no material is found, the clone keeps its own.
            if (material != null)
                foreach (MeshRenderer renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(_ => material).ToArray();
            visual.SetActive(true);
            // Lightning and cold pick different staff sources, impact effects and sounds. The
            // glacial lance has no flight effect.
            var profile = new ProjectileSpellProfile(
                lightning ? SpellElement.Lightning : SpellElement.Cold, id,
                lightning ? "StaffLightning" : "StaffIceShards", tint, null, 0.35f,
                null, lightning ? "Player_Weapons_Enchant_Lightning_Impact_" : "Weapons_IceStaff_Impact_", null,
                lightning ? "sfx_weapons_lightning_impact" : "fx_iceshard_hit",
                lightning ? "staff_lightning_projectile" : null,
                lightning ? "fx_lightningstaffprojectile_hit" : "fx_iceshard_hit");
            FireballSpell.AddImpactVisual(scene, templates.transform, projectile, profile);
            FrostboltAudio.Register(scene, registry, templates.transform, projectile, profile);
            // The prefab is registered by hash, listed in the scene prefabs and cached. The cache
            // must match the registry for ProjectileFor and the early return above.
            registry.Add(hash, go); scene.m_prefabs.Add(go); Projectiles[skill] = go;
            log.LogInfo($"VWG registered {id}: visual={donorVisual.name}; native Projectile; no spawn item, AoE, status payload or item consumption.");
        }
    }
}
