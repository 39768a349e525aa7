/*
 * Builds a networked frost-blade projectile and an ice impact prefab inside each ZNetScene, then
 * fires a fan of blades outward from a melee-struck enemy by cloning the melee Attack into a
 * projectile attack. Launch stores a Volley for the cloned attack in a weak table before firing.
 * During the burst, the GetProjectileSpawnPoint prefix, Aim and AfterSetup all read that Volley.
 * Aim steers each blade toward a nearby enemy near its fan slot, and AfterSetup puts the struck
 * enemy into the blade's hit history, which the IsValidTarget prefix then refuses. Initialize must
 * run first: it binds compiled delegates into the passive-tree assembly and installs the Harmony
 * patches.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimWeaponGems
{
    /// <summary>
    /// Native Frost Blades projectile profile.
    /// </summary>
    internal static class FrostBladeProjectile
    {
        /// <summary>
        /// Hashed with GetStableHashCode as the key in ZNetScene's named prefab table; ImpactId is
        /// keyed the same way.
        /// </summary>
        private const string Id = "VWG_FrostBladeProjectile";
        private const string ImpactId = "VWG_FrostBladesIceImpact";
        /// <summary>
        /// Assigned only as the last step of a successful Register, so a failed registration never
        /// leaves a half-built template here.
        /// </summary>
        private static GameObject prefab;
        private static ManualLogSource log;
        private static bool ready;
        /// <summary>
        /// Layer mask shared by the line-of-sight filter in Launch and the wall check in Aim.
        /// </summary>
        private static int solidMask;
        private static Func<object> stats;
        private static Action<Attack, object> shotBonuses;
        private static Action<Attack> burst;
        /// <summary>
        /// Calls HitContext.Replace(HitTag.None) and returns the previous tag as an int;
        /// restoreTags hands that value back to HitContext.Pop.
        /// </summary>
        private static Func<int> clearTags;
        private static Action<int> restoreTags;
        private static Type modsType;
        /// <summary>
        /// Reflected ProjMods.Hit field, checked in Initialize to be a HashSet&lt;Character&gt;,
        /// which AfterSetup and ExcludeHistory cast to.
        /// </summary>
        private static FieldInfo history;
        /// <summary>
        /// Keyed by the cloned fan Attack. The weak table drops an entry once its Attack is
        /// collected, so nothing removes volleys explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Volley> Volleys =
            new ConditionalWeakTable<Attack, Volley>();

        /// <summary>
        /// Per-fan state written by Launch and read by SpawnPoint, Aim and AfterSetup while the
        /// burst fires.
        /// </summary>
        private sealed class Volley
        {
            internal Character Original;
            internal Bounds Bounds;
            internal Vector3 Forward, Point;
            internal List<Character> Targets;
            /// <summary>
            /// Targets already claimed by an earlier blade of the same fan; Angles holds their
            /// bearings so later blades avoid near-duplicate directions.
            /// </summary>
            internal readonly HashSet<Character> Assigned =
                new HashSet<Character>();
            internal readonly List<float> Angles = new List<float>();
        }

        /// <summary>
        /// True only when Initialize succeeded and the current scene resolves Id to this exact
        /// prefab, so a new scene that has not re-registered, or a destroyed prefab, reads false.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return ready && prefab && ZNetScene.instance &&
                       ZNetScene.instance.GetPrefab(Id) == prefab;
            }
        }

        /// <summary>
        /// A player target counts only if the owner is a player and both have PvP enabled; other
        /// targets go to BaseAI.IsEnemy. Self, dead and tamed targets are never enemies.
        /// </summary>
        internal static bool Enemy(Character owner, Character target)
        {
            return owner && target && owner != target && !target.IsDead() &&
                   !target.IsTamed() &&
                   (target.IsPlayer()
                        ? owner.IsPlayer() && owner.IsPVPEnabled() &&
                          target.IsPVPEnabled()
                        : BaseAI.IsEnemy(owner, target));
        }

        /// <summary>
        /// Spreads total slots evenly over -50 to +50 degrees. With total 5, indices 0 to 4 give
        /// -50, -25, 0, 25 and 50; a single blade flies at 0.
        /// </summary>
        internal static float FanAngle(int index, int total)
        {
            return total <= 1
                ? 0f
                : -50f + (100f * index / (total - 1));
        }

        /// <summary>
        /// Tolerance is 65 divided by the slot gap count, but never below 12 degrees: total 5 gives
        /// 16.25, total 2 gives 65, and total 1 also gives 65 because the divisor is clamped to 1.
        /// </summary>
        internal static bool NearSlot(float slot, float bearing, int total)
        {
            return Math.Abs(slot - bearing) <=
                   Math.Max(12f, 65f / Math.Max(1, total - 1));
        }

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            // ready keeps the result of Plugin.Install for this feature. The lambda builds every
            // delegate and patch, and any exception it throws, such as a missing type, happens
            // before the patches are applied.
            ready = Plugin.Install(log, "frost-blades-projectiles",
                "Frost Blades native secondary projectiles", harmony =>
                {
                    Assembly pov = Plugin.PovAssembly;
                    Type mods = pov.GetType("PassiveTree.ProjectileMods", true);
                    Type statSet = pov.GetType("PassiveTree.StatSet", true);
                    MethodInfo current = AccessTools.DeclaredMethod(
                        pov.GetType("PassiveTree.Progress", true), "get_Current");
                    // Compiles Progress.Current.Stats into a delegate that returns the value boxed
                    // as object, so Launch reads it without reflection on each call.
                    stats = System.Linq.Expressions.Expression.Lambda<Func<object>>(
                        System.Linq.Expressions.Expression.Convert(
                            System.Linq.Expressions.Expression.Field(
                                System.Linq.Expressions.Expression.Call(current),
                                AccessTools.DeclaredField(current.ReturnType,
                                    "Stats")), typeof(object))).Compile();
                    var attackParameter = System.Linq.Expressions.Expression.Parameter(
                        typeof(Attack));
                    var statsParameter = System.Linq.Expressions.Expression.Parameter(
                        typeof(object));
                    // Wraps ProjectileMods.ApplyShotBonuses(Attack, StatSet), casting the boxed
                    // stats back to StatSet.
                    shotBonuses = System.Linq.Expressions.Expression.Lambda<
                        Action<Attack, object>>(
                        System.Linq.Expressions.Expression.Call(
                            AccessTools.DeclaredMethod(mods, "ApplyShotBonuses",
                                new[] { typeof(Attack), statSet }),
                            attackParameter,
                            System.Linq.Expressions.Expression.Convert(
                                statsParameter, statSet)),
                        attackParameter, statsParameter).Compile();
                    burst = AccessTools.MethodDelegate<Action<Attack>>(
                        AccessTools.DeclaredMethod(typeof(Attack),
                            "FireProjectileBurst"));
                    modsType = pov.GetType("PassiveTree.ProjMods", true);
                    history = AccessTools.DeclaredField(modsType, "Hit");
                    // A missing field leaves history null, so this comparison also throws in that
                    // case, aborting the install before any patch exists.
                    if (history?.FieldType != typeof(HashSet<Character>))
                    {
                        throw new MissingFieldException("ProjMods.Hit");
                    }
                    Type context = pov.GetType("PassiveTree.HitContext", true);
                    Type tag = pov.GetType("PassiveTree.HitTag", true);
                    clearTags = System.Linq.Expressions.Expression.Lambda<
                        Func<int>>(
                        System.Linq.Expressions.Expression.Convert(
                            System.Linq.Expressions.Expression.Call(
                                AccessTools.DeclaredMethod(context, "Replace"),
                                System.Linq.Expressions.Expression.Constant(
                                    Enum.Parse(tag, "None"), tag)),
                            typeof(int))).Compile();
                    var tagParameter = System.Linq.Expressions.Expression.Parameter(
                        typeof(int));
                    restoreTags = System.Linq.Expressions.Expression.Lambda<
                        Action<int>>(
                        System.Linq.Expressions.Expression.Call(
                            AccessTools.DeclaredMethod(context, "Pop"),
                            System.Linq.Expressions.Expression.Convert(
                                tagParameter, tag)), tagParameter).Compile();
                    // Terrain, static solids, build pieces, Default and vehicles block both
                    // targeting and blade placement.
                    solidMask = LayerMask.GetMask("terrain", "static_solid",
                        "piece", "Default", "vehicle");
                    // Both patches are prefixes that return false to skip the game method only for
                    // this feature's attacks and blades.
                    harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack),
                        "GetProjectileSpawnPoint"),
                        new HarmonyMethod(typeof(FrostBladeProjectile),
                            "SpawnPoint"));
                    harmony.Patch(AccessTools.DeclaredMethod(typeof(Projectile),
                        "IsValidTarget"),
                        new HarmonyMethod(typeof(FrostBladeProjectile),
                            "ExcludeHistory"));
                    // The Awake postfix registers the templates in every new scene; Harmony
                    // supplies the private m_namedPrefabs through the triple-underscore parameter.
                    harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene),
                        "Awake"),
                        postfix: new HarmonyMethod(typeof(FrostBladeProjectile),
                            "Register"));
                    // Covers a scene that already exists when Initialize runs by passing the same
                    // private dictionary through FieldRefAccess.
                    if (ZNetScene.instance)
                    {
                        Register(ZNetScene.instance, AccessTools
                            .FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(
                                ZNetScene.instance, "m_namedPrefabs"));
                    }
                });
        }

        internal static void Launch(Attack melee, Player player,
            ItemDrop.ItemData weapon, int rank, Character original,
            Vector3 point, ResolvedSupports supports,
            FrostBladesConversion.Context conversion)
        {
            // Only the local player's client spawns the volley; blades reach others through the
            // networked prefab.
            if (!Ready || player != Player.m_localPlayer) return;
            // Horizontal direction from the player to the struck enemy. If the two centers are
            // under 0.1 m apart horizontally, the player's facing is used instead.
            Vector3 forward = original.GetCenterPoint() - player.GetCenterPoint();
            forward.y = 0f;
            if (forward.sqrMagnitude < .01f) forward = player.transform.forward;
            forward.Normalize();
            // Falls back to a 1 m box around the enemy's center when it has no collider.
            Bounds bounds = original.GetComponent<Collider>()?.bounds
                            ?? new Bounds(original.GetCenterPoint(),
                                Vector3.one);
            var origin = original.GetCenterPoint();
            var targets = new List<Character>();
            // Candidates are enemies within 10 m of the struck enemy, other than it, no more than
            // 60 degrees off forward horizontally, and with clear line of sight from its center.
            Character.GetCharactersInRange(origin, 10f, targets);
            targets.RemoveAll(c => !Enemy(player, c) || c == original ||
                Vector3.Angle(forward, Vector3.ProjectOnPlane(
                    c.GetCenterPoint() - origin, Vector3.up)) > 60f ||
                Physics.Linecast(origin, c.GetCenterPoint(), solidMask));
            // Nearest first, so Aim gives each slot the closest fitting enemy.
            targets.Sort((a, b) =>
            {
                var distanceA = a.GetCenterPoint() - origin;
                return distanceA.sqrMagnitude.CompareTo(
                    (b.GetCenterPoint() - origin).sqrMagnitude);
            });
            var volley = new Volley
            {
                Original = original, Bounds = bounds, Forward = forward,
                Point = point, Targets = targets
            };
            // The clone becomes a five-blade, single-burst projectile attack: speed 20, no spread,
            // 60% damage and no stamina, eitr, health or item cost.
            Attack fan = melee.Clone();
            fan.m_attackType = Attack.AttackType.Projectile;
            fan.m_attackProjectile = prefab;
            fan.m_projectiles = 5;
            fan.m_projectileBursts = 1;
            fan.m_projectileVel = fan.m_projectileVelMin = 20f;
            fan.m_projectileAccuracy = fan.m_projectileAccuracyMin = 0f;
            fan.m_damageMultiplier = .6f;
            fan.m_attackStamina = fan.m_attackEitr = fan.m_attackHealth = 0f;
            fan.m_perBurstResourceUsage = false;
            fan.m_consumeItem = false;
            // Must be stored before burst(fan), because SpawnPoint, Aim and AfterSetup look the
            // volley up during the burst.
            Volleys.Add(fan, volley);
            SpearLanceAttack.TrackSecondary(fan, player, weapon,
                FrostBladesAttack.PrefabId, rank, supports);
            AttackSupportDamage.Track(fan, FrostBladesAttack.PrefabId, rank,
                weapon, supports, false);
            FrostBladesConversion.Track(fan, conversion);
            // Hit tags are cleared only while the volley fires; the finally restores them even if
            // the bonuses or the burst throw.
            int tags = clearTags();
            try
            {
                // Shot bonuses may change fan.m_projectiles, so Aim spaces the fan by the attack's
                // count, and the log reports the count after bonuses.
                shotBonuses(fan, stats());
                // One impact effect at the hit point, facing forward, marks the volley's origin.
                prefab.GetComponent<Projectile>().m_hitEffects
                    .Create(point, Quaternion.LookRotation(forward),
                        null, 1f);
                burst(fan);
                log.LogDebug($"VWG Frost Blades volley: " +
                             $"{fan.m_projectiles} blades from " +
                             $"{original.name}; " +
                             $"{targets.Count} secondary candidates, rank " +
                             $"{rank}, 60% weapon damage, no additional " +
                             "payment.");
            }
            finally { restoreTags(tags); }
        }

        /// <summary>
        /// For fan attacks it replaces the spawn position and aim direction with the volley's hit
        /// point and forward, and skips the game method; every other attack runs it unchanged.
        /// </summary>
        private static bool SpawnPoint(Attack __instance, ref Vector3 __0,
            ref Vector3 __1)
        {
            if (!Volleys.TryGetValue(__instance, out var volley)) return true;
            __0 = volley.Point;
            __1 = volley.Forward;
            return false;
        }

        /// <summary>
        /// Starts from the blade's fan-slot direction. It takes the first sorted target that is
        /// alive, unclaimed, within NearSlot of the slot, and at least 10 degrees from every
        /// claimed bearing. For example, with five blades, slot 25 accepts a bearing of 30 (within
        /// 16.25) unless 22 was already claimed.
        /// </summary>
        internal static void Aim(Attack attack, IProjectile projectile,
            int index, ref Vector3 velocity)
        {
            if (!Volleys.TryGetValue(attack, out var volley) ||
                !(projectile is Component)) return;
            float slot = FanAngle(index, attack.m_projectiles);
            var direction = Quaternion.AngleAxis(slot, Vector3.up) * volley.Forward;
            foreach (var target in volley.Targets)
            {
                if (!target || volley.Assigned.Contains(target) ||
                    target.IsDead()) continue;
                // Bearings are measured from the enemy's bounds center, which is also where blades
                // start.
                var toTarget = (target.GetCenterPoint() -
                                volley.Bounds.center).normalized;
                float bearing = Vector3.SignedAngle(volley.Forward,
                    Vector3.ProjectOnPlane(toTarget, Vector3.up), Vector3.up);
                if (!NearSlot(slot, bearing, attack.m_projectiles) ||
                    volley.Angles.Exists(a =>
                        Mathf.Abs(Mathf.DeltaAngle(a, bearing)) < 10f))
                    continue;
                volley.Assigned.Add(target);
                volley.Angles.Add(bearing);
                direction = toTarget;
                break;
            }
            var extents = volley.Bounds.extents;
            // Distance from the bounds center to the box surface along the direction, plus 0.16 m,
            // so the blade starts just outside the enemy. Extents (0.5, 1, 0.5) with direction (1,
            // 0, 0) give 0.66.
            float radius = Mathf.Abs(direction.x) * extents.x +
                           Mathf.Abs(direction.y) * extents.y +
                           Mathf.Abs(direction.z) * extents.z + .16f;
            var source = volley.Bounds.center + direction * radius;
            // If geometry lies between the hit point and that spot, the blade is pulled back 0.1 m
            // in front of the obstruction.
            if (Physics.Linecast(volley.Point, source, out var hit, solidMask))
            {
                source = hit.point - direction * .1f;
            }
            var transform = ((Component)projectile).transform;
            transform.position = source;
            transform.rotation = Quaternion.LookRotation(direction);
            // Clears trails so moving the blade does not draw a streak from its earlier position.
            foreach (var ribbon in transform
                         .GetComponentsInChildren<TrailRenderer>()) ribbon.Clear();
            // Keeps the speed the burst chose and applies only the new direction.
            velocity = direction * velocity.magnitude;
        }

        /// <summary>
        /// Adds the ProjMods component and its Hit set when they are missing, then puts the struck
        /// enemy into that set so no blade can strike it again.
        /// </summary>
        internal static void AfterSetup(Attack attack, IProjectile projectile)
        {
            if (!Volleys.TryGetValue(attack, out var volley) ||
                !(projectile is Projectile native)) return;
            var mods = native.GetComponent(modsType) ??
                       native.gameObject.AddComponent(modsType);
            if (!(history.GetValue(mods) is HashSet<Character> set))
            {
                history.SetValue(mods, set = new HashSet<Character>());
            }
            set.Add(volley.Original);
        }

        /// <summary>
        /// Acts only on projectiles carrying FrostBladeIdentity. A Character found in the blade's
        /// Hit set is reported invalid and the game check is skipped; any other case runs the game
        /// check.
        /// </summary>
        private static bool ExcludeHistory(Projectile __instance,
            IDestructible __0, ref bool __result)
        {
            if (!(__0 is Character target) ||
                !__instance.GetComponent<FrostBladeIdentity>()) return true;
            var mods = __instance.GetComponent(modsType);
            if (mods == null ||
                !(history.GetValue(mods) is HashSet<Character> seen) ||
                !seen.Contains(target)) return true;
            __result = false;
            return false;
        }

        private static void Register(ZNetScene __instance,
            Dictionary<int, GameObject> ___m_namedPrefabs)
        {
            try
            {
                // An existing entry is accepted only if it is this live prefab. Any other owner of
                // the hash throws into the catch, leaving prefab unchanged and Ready false.
                if (___m_namedPrefabs.TryGetValue(Id.GetStableHashCode(),
                        out var existing))
                {
                    if (existing != prefab || !existing)
                        throw new InvalidOperationException(
                            "Frost blade prefab collision.");
                    return;
                }
                // An inactive parent under the scene keeps the templates dormant and destroys them
                // with the scene; copies spawned from the active children are active.
                var templates = new GameObject("Frost Blades templates");
                templates.SetActive(false);
                templates.transform.SetParent(__instance.transform, false);
                var root = new GameObject(Id);
                root.transform.SetParent(templates.transform, false);
                // Non-persistent network view: blades are synced while flying but never saved with
                // the world.
                root.AddComponent<ZNetView>().m_persistent = false;
                root.AddComponent<ZSyncTransform>();
                root.AddComponent<FrostBladeIdentity>();
                var projectile = root.AddComponent<Projectile>();
                // Straight, undamped flight with no area damage, a thin 0.08 ray and a 4 s
                // lifetime. Blades vanish on any hit and spawn no item.
                projectile.m_gravity = projectile.m_drag = projectile.m_aoe = 0f;
                projectile.m_rayRadius = .08f;
                projectile.m_ttl = 4f;
                projectile.m_hitMidFlight = projectile.m_stayAfterHitDynamic =
                    projectile.m_stayAfterHitStatic =
                    projectile.m_respawnItemOnHit = false;
                projectile.m_spawnItem = null;
                MakeCrystal(__instance, root);
                // The game's ice-shard hit effect is required for the impact visual, the crystal's
                // ribbon material and the audio profile.
                var nativeIce = __instance.GetPrefab("fx_iceshard_hit");
                if (!nativeIce)
                    throw new InvalidOperationException(
                        "Native fx_iceshard_hit unavailable.");
                // Transient impact prefab that destroys itself 0.8 s after it wakes.
                var impact = new GameObject(ImpactId);
                impact.transform.SetParent(templates.transform, false);
                impact.AddComponent<ZNetView>().m_persistent = false;
                var timed = impact.AddComponent<TimedDestruction>();
                timed.m_timeout = .8f;
                timed.m_triggerOnAwake = true;
                // The copy stays inactive while StripVisual edits it and is shrunk to 65% before
                // it is reactivated.
                var visual = UnityEngine.Object.Instantiate(nativeIce,
                    impact.transform, false);
                visual.SetActive(false);
                if (!FireballSpell.StripVisual(visual))
                    throw new InvalidOperationException(
                        "Could not isolate ice impact visual.");
                visual.transform.localScale = Vector3.one * .65f;
                visual.SetActive(true);
                if (___m_namedPrefabs.ContainsKey(ImpactId.GetStableHashCode()))
                    throw new InvalidOperationException(
                        "Frost impact prefab collision.");
                // Registered by hash and in m_prefabs so the hit effect can be spawned across the
                // network.
                ___m_namedPrefabs.Add(ImpactId.GetStableHashCode(), impact);
                __instance.m_prefabs.Add(impact);
                // Each hit spawns only the impact prefab, with variant -1.
                projectile.m_hitEffects = new EffectList
                {
                    m_effectPrefabs = new EffectList.EffectData[]
                    {
                        new EffectList.EffectData
                        { m_prefab = impact, m_enabled = true, m_variant = -1 }
                    }
                };
                var profile = new ProjectileSpellProfile(
                    SpellElement.Cold, Id, "StaffIceShards", Color.cyan,
                    null, 0f, null, "Weapons_IceStaff_Impact_", null,
                    "fx_iceshard_hit", null, null);
                // The profile gives FrostboltAudio the ice-staff names it uses to attach impact
                // audio to the blade.
                FrostboltAudio.Register(__instance, ___m_namedPrefabs,
                    templates.transform, projectile, profile);
                // Registered last, so any earlier throw leaves Id unregistered in this scene.
                ___m_namedPrefabs.Add(Id.GetStableHashCode(), root);
                __instance.m_prefabs.Add(root);
                prefab = root;
                log.LogInfo("VWG registered Frost Blades: independent crystalline blade mesh and short frost ribbon; isolated fx_iceshard_hit and native ice impact audio; networked transient projectile/impact.");
            }
            catch (Exception error)
            {
                // The error is only logged, so ZNetScene.Awake continues and the feature stays
                // unavailable.
                log.LogWarning($"VWG Frost Blades projectile registration failed: {error}");
            }
        }

        private static void MakeCrystal(ZNetScene scene, GameObject root)
        {
            var material = NeutralMagicProjectile.FindVisualMaterial(scene, log,
                new Color(.55f, .87f, 1f), Id);
            if (!material)
                throw new InvalidOperationException(
                    "No valid native ice blade material.");
            // Six points form a double pyramid: the tip at z 0.65, four waist points and the tail
            // at -0.32. Each of the eight triangles gets its own three vertices, 24 in all.
            var faceted = new GameObject("Faceted ice blade");
            faceted.transform.SetParent(root.transform, false);
            var points = new[] {
                new Vector3(0f,0f,.65f),new Vector3(-.14f,0f,0f),
                new Vector3(0f,.065f,0f),new Vector3(.14f,0f,0f),
                new Vector3(0f,-.065f,0f),new Vector3(0f,0f,-.32f)};
            var vertices = new[] {
                0,1,2, 0,2,3, 0,3,4, 0,4,1,
                5,2,1, 5,3,2, 5,4,3, 5,1,4}
                .Select(i => points[i]).ToArray();
            var mesh = new Mesh
            {
                name = "VWG crystalline ice blade",
                vertices = vertices,
                triangles = Enumerable.Range(0, vertices.Length).Select(i =>
                    i % 3 == 1 ? i + 1 : i % 3 == 2 ? i - 1 : i).ToArray(),
                uv = Enumerable.Range(0, vertices.Length).Select(i =>
                    i % 3 == 0 ? new Vector2(.5f,1f) : i % 3 == 1
                        ? new Vector2(0f,0f) : new Vector2(1f,0f)).ToArray()
            };
            // Because no vertices are shared, the recalculated normals are flat per face, which
            // gives the faceted look.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            faceted.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = faceted.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Looks through the ice-shard effect's particle materials for one with a working
            // shader and a render queue above 2500, past Unity's opaque queues.
            var sheet = scene.GetPrefab("fx_iceshard_hit");
            var frostMaterial = sheet?.GetComponentsInChildren<ParticleSystemRenderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .FirstOrDefault(m => m && m.shader && m.shader.isSupported &&
                                     m.shader.name != "Hidden/InternalErrorShader" &&
                                     m.renderQueue > 2500);
            // Without such a material, only the opaque core is kept, with no edge shell or ribbon.
            if (!frostMaterial)
            { log.LogWarning("VWG Frost Blades transparent ice material unavailable; keeping faceted core without opaque trail fallback."); return; }
            // The copy keeps the native effect's material unchanged while it is tinted.
            var translucent = new Material(frostMaterial)
            { name = "VWG frost blade translucent edges and ribbon" };
            // Tints whichever color property the shader exposes to pale cyan at 0.35 alpha.
            foreach (var property in new[] { "_Color", "_TintColor", "_BaseColor" })
            {
                if (translucent.HasProperty(property))
                    translucent.SetColor(property, new Color(.65f, .9f, 1f, .35f));
            }
            var edgePass = new GameObject("Translucent crystal edges");
            edgePass.transform.SetParent(root.transform, false);
            // The same mesh, slightly enlarged with the translucent material, forms a glassy shell
            // around the core.
            edgePass.transform.localScale = new Vector3(1.12f,1.12f,1.02f);
            edgePass.AddComponent<MeshFilter>().sharedMesh = mesh;
            var edgeRenderer = edgePass.AddComponent<MeshRenderer>();
            edgeRenderer.sharedMaterial = translucent;
            edgeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            edgeRenderer.receiveShadows = false;
            var ribbon = new GameObject("Short frost ribbon");
            ribbon.transform.SetParent(root.transform, false);
            // The ribbon starts 0.25 m behind center, lasts 0.12 s, tapers from 0.08 to 0 width
            // and fades from 0.55 alpha to 0.
            ribbon.transform.localPosition = new Vector3(0f,0f,-.25f);
            var trail = ribbon.AddComponent<TrailRenderer>();
            trail.sharedMaterial = translucent;
            trail.time = .12f; trail.startWidth = .08f; trail.endWidth = 0f;
            trail.startColor = new Color(.65f, .9f, 1f, .55f);
            trail.endColor = new Color(.65f, .9f, 1f, 0f);
            trail.minVertexDistance = .1f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            log.LogInfo($"VWG Frost Blades translucent material: {frostMaterial.name}, shader {frostMaterial.shader.name}; isolated native ice particles material.");
        }
    }

    /// <summary>
    /// Marker component that lets ExcludeHistory recognize this feature's blades.
    /// </summary>
    internal sealed class FrostBladeIdentity : MonoBehaviour { }
}
