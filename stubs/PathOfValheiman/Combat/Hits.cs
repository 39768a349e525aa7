// Stand-in for Path of Valheiman's hit pipeline: hit tags and context, hit building and delivery, critical hits, area reach.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    [System.Flags]
    public enum HitTag { None = 0, Area = 1 }

    public enum HitSource { Attack, Spell, Ailment }

    /// <summary>The tags of the hit being built or delivered now, and the action it belongs to.</summary>
    public static class HitContext
    {
        public static int ActionOverride;
        public static HitTag Current { get; private set; }

        public static HitTag Push(HitTag tag) { HitTag previous = Current; Current = previous | tag; return previous; }
        public static HitTag Replace(HitTag tag) { HitTag previous = Current; Current = tag; return previous; }
        public static void Pop(HitTag previous) => Current = previous;

        /// <summary>The subjects a hit's stats are read for: weapon, source, delivery and area.</summary>
        public static Subjects Of(WeaponProfile profile, HitSource source, bool spell, bool projectile, bool dot, HitTag tag)
        {
            var list = new List<Subject>(CombatStats.KindSubjects(profile));
            list.Add(spell || source == HitSource.Spell ? Subject.Spell : Subject.Attack);
            list.Add(projectile ? Subject.Projectile : Subject.Melee);
            if (dot || source == HitSource.Ailment) list.Add(Subject.DamageOverTime);
            if ((tag & HitTag.Area) != 0) list.Add(Subject.Area);
            return Subjects.Of(list.ToArray());
        }

        /// <summary>The action id new hits belong to: the override when set, else the live attack series.</summary>
        internal static int Action => ActionOverride != 0 ? ActionOverride : Series.CurrentAttack;
    }

    public static class HitBuilder
    {
        static readonly ConditionalWeakTable<HitData, object> Built = new();

        internal static bool IsBuilt(HitData hit) => Built.TryGetValue(hit, out _);
        internal static void MarkBuilt(HitData hit) { if (!IsBuilt(hit)) Built.Add(hit, null); }

        /// <summary>A fresh hit of the attack's weapon against target, through ModifyDamage and PoV's outgoing modifiers.</summary>
        public static HitData Make(Attack attack, Character target, Vector3 point, Vector3 dir, float mult, HitTag tag)
        {
            Humanoid owner = CombatStats.OwnerOf(attack);
            ItemDrop.ItemData weapon = CombatStats.WeaponOf(attack);
            var hit = new HitData { m_point = point, m_dir = dir, m_ranged = attack.m_attackType == Attack.AttackType.Projectile };
            if (weapon != null) hit.m_damage = weapon.GetDamage();
            hit.SetAttacker(owner);
            attack.ModifyDamage(hit, mult);
            Outgoing(owner, target, hit, weapon, tag);
            return hit;
        }

        /// <summary>Applies the attacker's PoV stats once per hit: conversion and damage, critical strike and ailment capture.</summary>
        public static void Outgoing(Character attacker, Character target, HitData hit, ItemDrop.ItemData weapon, HitTag tag)
        {
            if (hit == null || IsBuilt(hit)) return;
            MarkBuilt(hit);
            StatSet stats = CombatStats.StatsOf(attacker);
            if (stats == null) return;
            HitTag previous = HitContext.Push(tag);
            try
            {
                WeaponProfile profile = CombatStats.ProfileOf(weapon, attacker);
                bool spell = profile?.Combat == CombatCategory.Spell;
                Subjects scope = HitContext.Of(profile, spell ? HitSource.Spell : HitSource.Attack, spell, hit.m_ranged, false, HitContext.Current);
                CombatStats.Build(attacker, target, ref hit, stats, scope);
                CriticalHits.Apply(hit, stats, scope);
                CrossAilments.Capture(attacker, hit, stats, scope);
            }
            finally { HitContext.Pop(previous); }
        }

        /// <summary>Deals the hit with the tag in context, so the target's side sees it as such.</summary>
        public static void Deliver(Character target, HitData hit, HitTag tag)
        {
            if (target == null || hit == null) return;
            HitTag previous = HitContext.Push(tag);
            try { target.Damage(hit); }
            finally { HitContext.Pop(previous); }
        }

        public static bool Hostile(Character attacker, Character target)
            => attacker != null && target != null && attacker != target && !target.IsDead() && BaseAI.IsEnemy(attacker, target);
    }

    /// <summary>
    /// One critical roll per action: every hit of an attack (or a projectile's shot and its continuations) shares a budget, so
    /// the first hit decides and the rest follow.
    /// </summary>
    public static class CriticalHits
    {
        public sealed class Budget { public int Action; public bool Rolled, Crit; public float Multiplier = 1f; }

        public static Budget currentShot;
        static Budget latest;
        static readonly ConditionalWeakTable<HitData, Budget> Hits = new();
        static readonly ConditionalWeakTable<Projectile, Budget> Shots = new();

        public static int ActionOf(HitData hit) => hit != null && Hits.TryGetValue(hit, out Budget b) ? b.Action : HitContext.Action;

        /// <summary>The hit's budget: the current shot's, else the one of the action in context.</summary>
        internal static Budget Stamp(HitData hit)
        {
            if (Hits.TryGetValue(hit, out Budget b)) return b;
            b = currentShot;
            if (b == null)
            {
                int action = HitContext.Action;
                if (latest == null || latest.Action != action) latest = new Budget { Action = action };
                b = latest;
            }
            Hits.Add(hit, b);
            return b;
        }

        /// <summary>A plain clone of a hit stays in the same budget.</summary>
        internal static void Cloned(HitData src, HitData dst)
        {
            if (src == null || dst == null || !Hits.TryGetValue(src, out Budget b)) return;
            Hits.Remove(dst);
            Hits.Add(dst, b);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyBudget(HitData src, HitData dst)
        {
            if (src == null || dst == null) return;
            Hits.Remove(dst);
            Hits.Add(dst, Stamp(src));
            CrossAilments.Copy(src, dst);
        }

        /// <summary>A continuation's hit keeps its parent's shot, so it can't roll a second critical.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Inherit(Projectile parent, HitData hit)
        {
            if (parent == null || hit == null || !Shots.TryGetValue(parent, out Budget shot)) return;
            Hits.Remove(hit);
            Hits.Add(hit, shot);
        }

        internal static void Shoot(Projectile projectile, HitData hit)
        {
            Shots.Remove(projectile);
            if (hit != null) Shots.Add(projectile, Stamp(hit));
        }

        internal static Budget ShotOf(Projectile projectile) => Shots.TryGetValue(projectile, out Budget b) ? b : null;

        internal static void Apply(HitData hit, StatSet stats, Subjects scope)
        {
            Budget b = currentShot ?? Stamp(hit);
            if (!b.Rolled)
            {
                b.Rolled = true;
                b.Crit = Random.value < CombatStats.CritChance(stats, scope);
                b.Multiplier = CombatStats.CritMultiplier(stats, scope);
            }
            if (b.Crit) hit.m_damage.Modify(b.Multiplier);
        }
    }

    public static class AreaReach
    {
        static int solid = -1;

        /// <summary>Adds every living character whose centre lies within radius of centre.</summary>
        public static void InRange(Vector3 centre, float radius, List<Character> into)
        {
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && (c.GetCenterPoint() - centre).sqrMagnitude <= radius * radius) into.Add(c);
        }

        /// <summary>True when nothing solid stands between from and the target's centre.</summary>
        public static bool Reaches(Vector3 from, Character target, Transform ignore)
        {
            if (target == null) return false;
            if (solid < 0) solid = LayerMask.GetMask("terrain", "static_solid", "piece", "Default", "vehicle");
            return !Physics.Linecast(from, target.GetCenterPoint(), out RaycastHit hit, solid)
                || hit.collider == null || hit.collider.transform.IsChildOf(target.transform)
                || ignore != null && hit.collider.transform.IsChildOf(ignore);
        }
    }
}
