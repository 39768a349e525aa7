// Stand-in for Path of Valheiman's weapon maths: kinds, profiles, combat categories, swing factor, blows, element, attack series.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public enum WeaponKind { Other, Fists, Sword, Axe, Club, Knife, Spear, Polearm, Bow, Crossbow, ElementalMagic, BloodMagic }

    public enum CombatCategory { Melee, Ranged, Spell }

    /// <summary>How PoV sees a weapon in use: its kind, the groups affixes key on, and its combat category.</summary>
    public sealed class WeaponProfile
    {
        public WeaponKind Kind;
        public string[] Groups;
        public CombatCategory Combat;
    }

    public static class WeaponAffixes
    {
        private static readonly Dictionary<string, WeaponKind> Registered = new Dictionary<string, WeaponKind>();

        /// <summary>Classifies a prefab id as a weapon kind, overriding its skill.</summary>
        public static void Register(string prefab, WeaponKind kind) => Registered[prefab] = kind;

        internal static WeaponKind KindOf(ItemDrop.ItemData item)
        {
            if (item == null) return WeaponKind.Fists;
            if (item.m_dropPrefab != null && Registered.TryGetValue(item.m_dropPrefab.name, out WeaponKind kind)) return kind;
            return item.m_shared.m_skillType switch
            {
                Skills.SkillType.Swords => WeaponKind.Sword, Skills.SkillType.Axes => WeaponKind.Axe,
                Skills.SkillType.Clubs => WeaponKind.Club, Skills.SkillType.Knives => WeaponKind.Knife,
                Skills.SkillType.Spears => WeaponKind.Spear, Skills.SkillType.Polearms => WeaponKind.Polearm,
                Skills.SkillType.Bows => WeaponKind.Bow, Skills.SkillType.Crossbows => WeaponKind.Crossbow,
                Skills.SkillType.ElementalMagic => WeaponKind.ElementalMagic, Skills.SkillType.BloodMagic => WeaponKind.BloodMagic,
                Skills.SkillType.Unarmed => WeaponKind.Fists, _ => WeaponKind.Other
            };
        }

        /// <summary>The profile of a weapon; cast marks a spell use, secondary its secondary attack.</summary>
        public static WeaponProfile For(ItemDrop.ItemData item, bool cast, bool secondary, Humanoid wielder)
        {
            WeaponKind kind = KindOf(item);
            var combat = kind is WeaponKind.ElementalMagic or WeaponKind.BloodMagic ? CombatCategory.Spell
                : kind is WeaponKind.Bow or WeaponKind.Crossbow ? CombatCategory.Ranged : CombatCategory.Melee;
            var groups = new List<string> { kind.ToString().ToLowerInvariant() };
            if (item?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) groups.Add("two-handed");
            if (secondary) groups.Add("secondary");
            if (cast) groups.Add("cast");
            return new WeaponProfile { Kind = kind, Groups = groups.ToArray(), Combat = combat };
        }

        /// <summary>The profile of a started attack, with the dominant element of its damage as a group.</summary>
        public static WeaponProfile For(Attack attack)
        {
            var item = CombatStats.WeaponOf(attack);
            var profile = For(item, attack.m_attackType == Attack.AttackType.Projectile, SecondaryAttacks.Secondary(attack), CombatStats.OwnerOf(attack));
            int element = ElementWeaver.ElementOf(attack);
            if (element >= 0) profile.Groups = profile.Groups.Append(ElementWeaver.Names[element]).ToArray();
            if (Slams.IsSlam(attack)) profile.Groups = profile.Groups.Append("slam").ToArray();
            return profile;
        }

        /// <summary>The speed the weapon's own implicits give its attacks or casts.</summary>
        public static float SpeedBonus(ItemDrop.ItemData item, WeaponProfile profile)
        {
            Stat stat = profile?.Combat == CombatCategory.Spell ? Stat.CastSpeedPct : Stat.AttackSpeedPct;
            return Implicits.ModsOf(item).Where(mod => mod.Stat == stat).Sum(mod => mod.Value);
        }
    }

    public static class CombatCategories
    {
        internal static Subject SubjectOf(CombatCategory category) => category switch
        {
            CombatCategory.Spell => Subject.Spell, CombatCategory.Ranged => Subject.Projectile, _ => Subject.Melee
        };

        /// <summary>The stamina an attack costs, scaled by the local player's cost stat for its category; a charged
        /// melee attack costs more.</summary>
        public static class Attack_GetAttackStamina_Category
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Attack __instance, ref float __result)
            {
                if (__result <= 0f || CombatStats.OwnerOf(__instance) is not Player player || player != Player.m_localPlayer) return;
                Progress progress = Progress.Current;
                if (progress == null) return;
                StatSet stats = progress.Stats;
                CombatCategory category = WeaponAffixes.For(__instance).Combat;
                float charged = category == CombatCategory.Melee && ChargedAttacks.Ready ? 1f + Tunables.Of("charged.stamina-more") : 1f;
                __result *= Mathf.Max(0f, 1f + stats.Get(Stat.StaminaCostPct, Subjects.Of(SubjectOf(category)))) * charged;
            }
        }
    }

    public static class Effects
    {
        private static readonly ConditionalWeakTable<Attack, object> Paced = new ConditionalWeakTable<Attack, object>();
        private static AccessTools.FieldRef<Attack, CharacterAnimEvent> animEvent;

        /// <summary>The local player's live stats, or null while there is no player.</summary>
        public static StatSet S => Progress.Current?.Stats;

        /// <summary>The speed multiplier of a swing or cast: 1 plus the increases of the player's stats, the
        /// category and the weapon, times the multipliers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float SwingFactor(Player player, StatSet stats, ItemDrop.ItemData item, WeaponProfile profile, CombatCategory combat,
            bool secondary, bool cast, bool charged, bool moving)
        {
            Stat stat = cast || combat == CombatCategory.Spell ? Stat.CastSpeedPct : Stat.AttackSpeedPct;
            Subjects scope = Subjects.Of(CombatCategories.SubjectOf(combat));
            float tree = stats == null ? 0f : stats.Get(stat, scope);
            float situational = (charged ? -0.1f : 0f) + (moving ? -0.1f : 0f) + (secondary ? -0.05f : 0f);
            float increased = tree + (situational + WeaponAffixes.SpeedBonus(item, profile));
            float more = stats == null ? 1f : stats.MulOf(stat, scope);
            return Mathf.Max(0.1f, (1f + increased) * more);
        }

        /// <summary>Runs after each Attack.Update: once the local player's attack has begun, its animation runs at the swing factor.</summary>
        internal static void Pace(Attack __instance)
        {
            if (Paced.TryGetValue(__instance, out _) || CombatStats.OwnerOf(__instance) is not Player player || player != Player.m_localPlayer) return;
            Paced.Add(__instance, null);
            var events = (animEvent ??= AccessTools.FieldRefAccess<Attack, CharacterAnimEvent>("m_animEvent"))(__instance);
            if (events == null) return;
            ItemDrop.ItemData item = CombatStats.WeaponOf(__instance);
            WeaponProfile profile = WeaponAffixes.For(__instance);
            events.Speed(SwingFactor(player, S, item, profile, profile.Combat, SecondaryAttacks.Secondary(__instance),
                profile.Combat == CombatCategory.Spell, false, player.IsRunning()));
        }

        /// <summary>Builds a blow's damage from the attacker's stats: conversion first, then each element's increases.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildBlow(Character attacker, Character target, ref HitData hit, StatSet stats, Subjects scope)
        {
            if (hit == null || stats == null) return;
            scope ??= Subjects.Of();
            Conversion.Hit(ref hit.m_damage, stats, scope, new Conversion.Converted(), 1f);
            Scale(ref hit.m_damage, stats, scope);
        }

        /// <summary>Each damage type times its increases and multipliers in the scope plus its element.</summary>
        internal static void Scale(ref HitData.DamageTypes d, StatSet stats, Subjects scope)
        {
            float physical = stats.Apply(Stat.DamagePct, 1f, scope.And(Subject.Physical));
            d.m_blunt *= physical; d.m_slash *= physical; d.m_pierce *= physical;
            d.m_fire = stats.Apply(Stat.DamagePct, d.m_fire, scope.And(Subject.Fire));
            d.m_frost = stats.Apply(Stat.DamagePct, d.m_frost, scope.And(Subject.Frost));
            d.m_lightning = stats.Apply(Stat.DamagePct, d.m_lightning, scope.And(Subject.Lightning));
            d.m_poison = stats.Apply(Stat.DamagePct, d.m_poison, scope.And(Subject.Poison));
            d.m_spirit = stats.Apply(Stat.DamagePct, d.m_spirit, scope.And(Subject.Spirit));
        }
    }

    public static class ElementWeaver
    {
        internal static readonly string[] Names = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };

        /// <summary>The dominant element of the attack's weapon damage, or -1 without a weapon.</summary>
        public static int ElementOf(Attack attack)
        {
            ItemDrop.ItemData weapon = attack == null ? null : CombatStats.WeaponOf(attack);
            if (weapon == null) return -1;
            return Dominant(weapon.GetDamage());
        }

        /// <summary>The index (0 Blunt … 7 Spirit) of the largest damage type; -1 when all are zero.</summary>
        public static int Dominant(HitData.DamageTypes damage)
        {
            float[] values = { damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_fire, damage.m_frost, damage.m_lightning, damage.m_poison, damage.m_spirit };
            int best = -1;
            for (int i = 0; i < values.Length; i++)
                if (values[i] > 0f && (best < 0 || values[i] > values[best])) best = i;
            return best;
        }
    }

    /// <summary>Counts the local player's started attacks, so hits of one attack share an action id.</summary>
    public static class Series
    {
        public static int CurrentAttack { get; private set; }
        internal static float LastStart = float.NegativeInfinity;

        internal static void Started(Attack __instance, bool __result)
        {
            if (!__result || CombatStats.OwnerOf(__instance) != Player.m_localPlayer || Player.m_localPlayer == null) return;
            CurrentAttack++;
            LastStart = Time.time;
        }
    }
}
