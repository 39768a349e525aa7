// Stand-in for Path of Valheiman's projectile modifiers: extra projectiles and their cost, speed, chain, pierce and bounce continuations.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Per-projectile continuation state; continuations of one shot share the Hit and Created sets.</summary>
    public sealed class ProjMods : MonoBehaviour
    {
        public HashSet<Character> Hit;
        public HashSet<GameObject> Created;
        public int Pierce, Chain, Bounce, Volley;
        public bool Handled, Continuation;
        internal bool Owned;
        internal GameObject Prefab;
        internal Character Owner;
        internal HitData Packet;
        internal ItemDrop.ItemData Weapon, Ammo;
        internal float Ttl;
    }

    public static class ProjectileMods
    {
        public static Attack creatingProjectile;
        static int volleys, currentVolley;
        internal static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity = AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
        internal static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        internal static readonly AccessTools.FieldRef<Projectile, ZNetView> View = AccessTools.FieldRefAccess<Projectile, ZNetView>("m_nview");

        public static bool IsProjectileAttack(Attack attack) => attack != null && attack.m_attackType == Attack.AttackType.Projectile;

        public static float Of(StatSet stats, Stat stat, WeaponKind kind) => CombatStats.Projectile(stats, stat, kind);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float AdditionalFlat(WeaponKind kind, StatSet stats, Attack attack) => Of(stats, Stat.ProjectileCount, kind);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float AdditionalChance(WeaponKind kind, StatSet stats, Attack attack) => Of(stats, Stat.ProjectileCountChance, kind);

        /// <summary>The whole part of a chance always counts and the fraction is rolled: 1.3 gives 1, or 2 three times in ten.</summary>
        static int Roll(float chance)
        {
            if (chance <= 0f) return 0;
            int whole = (int)chance;
            return whole + (Random.value < chance - whole ? 1 : 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Rolled(StatSet stats, Stat flat, Stat chance, WeaponKind kind)
            => Discrete.Count(Of(stats, flat, kind)) + Roll(Of(stats, chance, kind));

        public static int NextVolley() => ++volleys;

        /// <summary>Adds the rolled extra projectiles and scales launch speed by 1 + ProjectileSpeedPct.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyShotBonuses(Attack attack, StatSet stats)
        {
            WeaponKind kind = CombatStats.KindOf(attack);
            attack.m_projectiles += Discrete.Count(AdditionalFlat(kind, stats, attack)) + Roll(AdditionalChance(kind, stats, attack));
            float speed = 1f + Of(stats, Stat.ProjectileSpeedPct, kind);
            attack.m_projectileVel *= speed;
            attack.m_projectileVelMin *= speed;
        }

        /// <summary>
        /// Unit direction that lands a shot of this speed and gravity on to, taking the flatter arc; fallback when out of reach.
        /// </summary>
        public static Vector3 AimPoint(Vector3 from, Vector3 to, float speed, float gravity, Vector3 fallback)
        {
            Vector3 delta = to - from, flat = new Vector3(delta.x, 0f, delta.z);
            float x = flat.magnitude, y = delta.y, v2 = speed * speed;
            if (x < 0.001f || gravity <= 0f) return delta.sqrMagnitude > 0f ? delta.normalized : fallback;
            float disc = v2 * v2 - gravity * (gravity * x * x + 2f * y * v2);
            if (disc < 0f) return fallback;
            float angle = Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (gravity * x));
            return (flat / x * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)).normalized;
        }

        internal static void BeginBurst(Attack __instance, out Attack __state)
        {
            __state = creatingProjectile;
            creatingProjectile = __instance;
            currentVolley = NextVolley();
        }

        internal static void EndBurst(Attack __state) => creatingProjectile = __state;

        /// <summary>Pays for the volley's extra projectiles once per started attack, and cuts them when the owner can't afford it.</summary>
        public static class VolleyResources
        {
            const float ExtraShare = 0.5f;
            /// <summary>Whether the last settled volley carried extra projectiles; its shots then share one volley id.</summary>
            static bool inBurst;
            internal static bool ExtraVolley => inBurst;

            internal static void Started(Attack __instance, bool __result) { if (__result) Postfix(__instance); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Attack __instance)
            {
                Humanoid owner = CombatStats.OwnerOf(__instance);
                StatSet stats = CombatStats.StatsOf(owner);
                if (stats == null || !IsProjectileAttack(__instance)) return;
                int count = __instance.m_projectiles;
                ApplyShotBonuses(__instance, stats);
                float eitr = (__instance.m_projectiles - count) * ExtraShare * __instance.m_attackEitr;
                float stamina = (__instance.m_projectiles - count) * ExtraShare * __instance.m_attackStamina;
                int extra = __instance.m_projectiles - count;
                if (eitr > owner.GetEitr() || stamina > owner.GetStamina()) extra = 0;
                __instance.m_projectiles = count + extra;
                inBurst = extra > 0;
                if (0 < extra)
                {
                    if (eitr > 0f) owner.UseEitr(eitr);
                    if (stamina > 0f) owner.UseStamina(stamina);
                }
            }
        }

        /// <summary>Gives each new projectile its rolled chain, pierce and bounce counts; continuations keep theirs.</summary>
        public static class Projectile_Setup
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Projectile __instance, Character __0, HitData __3, ItemDrop.ItemData __4, ItemDrop.ItemData __5)
            {
                ProjMods mods = __instance.GetComponent<ProjMods>();
                if (mods == null) mods = __instance.gameObject.AddComponent<ProjMods>();
                mods.Owner = __0; mods.Packet = __3; mods.Weapon = __4; mods.Ammo = __5;
                mods.Hit ??= new HashSet<Character>();
                mods.Created ??= new HashSet<GameObject>();
                CriticalHits.Shoot(__instance, __3);
                Attack attack = creatingProjectile;
                if (mods.Continuation || attack == null) return;
                mods.Prefab = attack.m_attackProjectile != null ? attack.m_attackProjectile : __5?.m_shared.m_attack.m_attackProjectile;
                mods.Ttl = __instance.m_ttl;
                mods.Volley = VolleyResources.ExtraVolley ? currentVolley : NextVolley();
                StatSet stats = CombatStats.StatsOf(__0);
                if (stats == null) return;
                WeaponKind kind = CombatStats.KindOf(attack);
                mods.Chain = Rolled(stats, Stat.ProjectileChain, Stat.ProjectileChainChance, kind);
                mods.Pierce = kind == WeaponKind.Crossbow ? Rolled(stats, Stat.ProjectilePierce, Stat.ProjectilePierceChance, kind) : 0;
                mods.Bounce = Rolled(stats, Stat.ProjectileBounce, Stat.ProjectileBounceChance, kind);
            }
        }

        /// <summary>After the native hit: pierce on through, chain to the next foe, or ricochet off a surface.</summary>
        public static class Projectile_OnHit
        {
            const float ChainRange = 10f;
            static int solid = -1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Projectile __instance, Collider __0, Vector3 __1, bool __2, Vector3 __3)
            {
                ProjMods mods = __instance != null ? __instance.GetComponent<ProjMods>() : null;
                if (mods == null || mods.Handled || !mods.Owned || __2 || !DidHit(__instance)) return;
                mods.Handled = true;
                GameObject struck = __0 != null ? Projectile.FindHitObject(__0) : null;
                Character foe = struck != null ? struck.GetComponent<Character>() : null;
                Vector3 velocity = Velocity(__instance);
                if (foe != null)
                {
                    mods.Hit.Add(foe);
                    if (mods.Pierce > 0)
                        Spawn(__instance, mods, __1, velocity, struck, mods.Pierce - 1, mods.Chain, mods.Bounce, 1f, 1f, mods.Hit, mods.Created);
                    else if (mods.Chain > 0 && NextLink(__1, mods.Owner, mods.Hit, ChainRange, out Character next))
                        Spawn(__instance, mods, __1, (next.GetCenterPoint() - __1).normalized * velocity.magnitude, struck, 0, mods.Chain - 1, mods.Bounce, 1f, 1f, mods.Hit, mods.Created);
                }
                else if (mods.Bounce > 0) Ricochet(__instance, mods, __1, __3, velocity);
            }

            /// <summary>The nearest hostile, living, unseen character within range and in sight of from.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool NextLink(Vector3 from, Character caster, HashSet<Character> seen, float range, out Character next)
            {
                next = null;
                var near = new List<Character>();
                AreaReach.InRange(from, range, near);
                float best = float.MaxValue;
                foreach (Character c in near)
                {
                    float d = (c.GetCenterPoint() - from).sqrMagnitude;
                    if (d < best && (seen == null || !seen.Contains(c)) && HitBuilder.Hostile(caster, c) && AreaReach.Reaches(from, c, null))
                    { best = d; next = c; }
                }
                return next != null;
            }

            /// <summary>Reflects the flight off the surface it met and continues it with one bounce fewer.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ProjMods Ricochet(Projectile projectile, ProjMods mods, Vector3 point, Vector3 normal, Vector3 velocity)
            {
                if (normal.sqrMagnitude < 0.0001f || velocity.sqrMagnitude < 0.0001f) return null;
                Vector3 n = normal.normalized;
                return Spawn(projectile, mods, point + n * 0.1f, Vector3.Reflect(velocity, n), null, mods.Pierce, mods.Chain, mods.Bounce - 1, 1f, 1f, mods.Hit, mods.Created);
            }

            /// <summary>
            /// Launches a continuation of parent from point: the same projectile prefab and hit (damage × step), ttl × the
            /// prefab's, with the given counts and shared sets. Returns the continuation's mods, or null when it can't.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ProjMods Spawn(Projectile parent, ProjMods mods, Vector3 point, Vector3 vel, GameObject ignore, int pierce, int chain, int bounce, float step, float ttl, HashSet<Character> hit, HashSet<GameObject> created)
            {
                if (parent == null || mods == null || mods.Prefab == null || mods.Packet == null || vel.sqrMagnitude < 0.0001f) return null;
                GameObject go = Object.Instantiate(mods.Prefab, point, Quaternion.LookRotation(vel));
                Projectile projectile = go.GetComponent<Projectile>();
                if (projectile == null) { Object.Destroy(go); return null; }
                ProjMods next = go.AddComponent<ProjMods>();
                next.Continuation = true;
                next.Prefab = mods.Prefab; next.Ttl = mods.Ttl; next.Volley = mods.Volley;
                next.Pierce = Mathf.Max(0, pierce); next.Chain = Mathf.Max(0, chain); next.Bounce = Mathf.Max(0, bounce);
                next.Hit = hit ?? new HashSet<Character>();
                next.Created = created ?? new HashSet<GameObject>();
                next.Created.Add(go);
                if (ignore != null && ignore.GetComponent<Character>() is Character skip) next.Hit.Add(skip);
                HitData packet = mods.Packet.Clone();
                packet.m_damage.Modify(step);
                CriticalHits.CopyBudget(mods.Packet, packet);
                CriticalHits.Inherit(parent, packet);
                projectile.Setup(mods.Owner, vel, -1f, packet, mods.Weapon, mods.Ammo);
                projectile.m_ttl = mods.Ttl * ttl;
                return next;
            }

            /// <summary>Refuses characters the shot (or its earlier links) already hit.</summary>
            internal static bool Unseen(Projectile __instance, IDestructible __0, ref bool __result)
            {
                if (!(__0 is Character c) || __instance.GetComponent<ProjMods>() is not ProjMods mods || mods.Hit == null || !mods.Hit.Contains(c)) return true;
                __result = false;
                return false;
            }

            /// <summary>Before the hit: the shot's critical budget becomes current, and whether this client owns the flight is noted
            /// (the hit may end it).</summary>
            internal static void BeginShot(Projectile __instance, out CriticalHits.Budget __state)
            {
                __state = CriticalHits.currentShot;
                ZNetView view = View(__instance);
                if (__instance.GetComponent<ProjMods>() is ProjMods mods) mods.Owned = view == null || !view.IsValid() || view.IsOwner();
                CriticalHits.currentShot = CriticalHits.ShotOf(__instance);
            }

            internal static void EndShot(CriticalHits.Budget __state) => CriticalHits.currentShot = __state;
        }
    }
}
