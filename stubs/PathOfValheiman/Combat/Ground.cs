// Stand-in for Path of Valheiman's spell ground effects: damaging ground left where a spell projectile lands.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The last decision on whether a spell impact may leave ground.</summary>
    public static class SpellGround
    {
        public static string Last;

        internal static bool Qualifies(ProjMods mods, out WeaponProfile profile)
        {
            profile = mods?.Weapon != null ? CombatStats.ProfileOf(mods.Weapon, mods.Owner) : null;
            Last = mods == null ? "no projectile modifiers" : profile == null ? "no weapon profile"
                : profile.Combat.ToString() != "Spell" ? "not a spell" : mods.Continuation ? "continuation" : "spell impact";
            return Last == "spell impact";
        }
    }

    public static class GroundEffects
    {
        public static string LastImpact;

        /// <summary>
        /// Rolls the caster's CreateGround chance and, when it lands, leaves ground at point that deals 20% of the spell's
        /// damage per second for seconds to hostiles within radius.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GroundPatch FromSpell(Character owner, Vector3 point, HitData.DamageTypes damage, StatSet stats, WeaponProfile profile, float radius, float seconds, bool projectile)
        {
            float chance = CombatStats.Get(stats, Stat.CreateGround, Subject.Spell, projectile ? Subject.Projectile : Subject.Area);
            if (!(chance > 0f)) { LastImpact = "no CreateGround"; return null; }
            if (Random.value >= chance) { LastImpact = "CreateGround roll missed"; return null; }
            var go = new GameObject("PoV spell ground");
            go.transform.position = point;
            GroundPatch patch = go.AddComponent<GroundPatch>();
            patch.Owner = owner; patch.Damage = damage; patch.Damage.Modify(0.2f); patch.Radius = radius; patch.Until = Time.time + seconds;
            LastImpact = $"created for {seconds:0.#}s";
            return patch;
        }

        /// <summary>Projectile.OnHit postfix: a spell projectile's first impact may leave ground.</summary>
        public static class SpellImpact
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Projectile __instance, Collider __0, Vector3 __1, bool __2)
            {
                ProjMods mods = __instance != null ? __instance.GetComponent<ProjMods>() : null;
                if (__2 || mods?.Packet == null || !SpellGround.Qualifies(mods, out WeaponProfile profile)) return;
                FromSpell(mods.Owner, __1, mods.Packet.m_damage, CombatStats.StatsOf(mods.Owner), profile, 2f, 3f, true);
            }
        }
    }

    /// <summary>Ground that hits every hostile inside it once per second until it expires.</summary>
    public sealed class GroundPatch : MonoBehaviour
    {
        internal Character Owner;
        internal HitData.DamageTypes Damage;
        internal float Radius, Until;
        float next;

        void Update()
        {
            if (Time.time >= Until || Owner == null) { Destroy(gameObject); return; }
            if (Time.time < next) return;
            next = Time.time + 1f;
            var near = new List<Character>();
            AreaReach.InRange(transform.position, Radius, near);
            foreach (Character c in near)
            {
                if (!HitBuilder.Hostile(Owner, c)) continue;
                var hit = new HitData { m_damage = Damage, m_point = c.GetCenterPoint(), m_dir = Vector3.down };
                hit.SetAttacker(Owner);
                HitBuilder.MarkBuilt(hit);
                HitBuilder.Deliver(c, hit, HitTag.Area);
            }
        }
    }
}
