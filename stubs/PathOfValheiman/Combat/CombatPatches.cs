// Stand-in for Path of Valheiman's combat hooks into the game, and its reads of the player's stats for combat.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Installs the game patches the combat pipeline runs on; the plug-in's Awake calls Install once.</summary>
    public static class CombatPatches
    {
        public static void Install(Harmony harmony)
        {
            Type mods = typeof(ProjectileMods), onHit = typeof(ProjectileMods.Projectile_OnHit);
            Patch(harmony, typeof(Attack), "Start", postfix: M(typeof(ProjectileMods.VolleyResources), "Started"));
            Patch(harmony, typeof(Attack), "FireProjectileBurst", prefix: M(mods, "BeginBurst"), finalizer: M(mods, "EndBurst"));
            Patch(harmony, typeof(Attack), "ModifyDamage", postfix: M(typeof(CombatPatches), nameof(Stamp)));
            Patch(harmony, typeof(Projectile), "Setup", postfix: M(typeof(ProjectileMods.Projectile_Setup), "Postfix"));
            Patch(harmony, typeof(Projectile), "IsValidTarget", prefix: M(onHit, "Unseen"));
            Patch(harmony, typeof(Projectile), "OnHit", prefix: M(onHit, "BeginShot"), postfix: M(onHit, "Postfix"), finalizer: M(onHit, "EndShot"));
            Patch(harmony, typeof(Projectile), "OnHit", postfix: M(typeof(GroundEffects.SpellImpact), "Postfix"));
            Patch(harmony, typeof(Character), "Damage", prefix: M(typeof(CombatPatches), nameof(Incoming)), postfix: M(typeof(AilmentGauges.Elemental), "Postfix"));
            Patch(harmony, typeof(Character), "Damage", postfix: M(typeof(AilmentGauges.Physical), "Postfix"));
            Patch(harmony, typeof(SEMan), "ApplyStatusEffectSpeedMods", postfix: M(typeof(AilmentGauges), "Slow"));
            Patch(harmony, typeof(HitData), "Clone", postfix: M(typeof(CombatPatches), nameof(Cloned)));
        }

        static HarmonyMethod M(Type type, string name) => new(AccessTools.DeclaredMethod(type, name));

        static void Patch(Harmony harmony, Type type, string name, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod finalizer = null)
        {
            var target = AccessTools.DeclaredMethod(type, name);
            if (target == null) PovPlugin.Log?.LogWarning($"PoV combat hook target {type.Name}.{name} is missing.");
            else harmony.Patch(target, prefix, postfix, null, finalizer);
        }

        static void Stamp(HitData __0) { if (__0 != null) CriticalHits.Stamp(__0); }

        /// <summary>A clone keeps what PoV knows of the original: already built, its critical budget and ailment payload.</summary>
        static void Cloned(HitData __instance, HitData __result)
        {
            if (__result == null) return;
            if (HitBuilder.IsBuilt(__instance)) HitBuilder.MarkBuilt(__result);
            CriticalHits.Cloned(__instance, __result);
            CrossAilments.Copy(__instance, __result);
        }

        /// <summary>The player's hits that nothing built yet get PoV's outgoing modifiers here; shock then raises what lands.</summary>
        static void Incoming(Character __instance, HitData __0)
        {
            if (__0 == null || DamagingAilments.IsTick(__0)) return;
            if (!HitBuilder.IsBuilt(__0) && __0.GetAttacker() is Humanoid attacker && attacker == Player.m_localPlayer)
                HitBuilder.Outgoing(attacker, __instance, __0, attacker.GetCurrentWeapon(), HitContext.Current);
            AilmentGauges.Shocked(__instance, __0);
        }
    }

    /// <summary>The combat pipeline's reads of the game's private fields and of PoV's stats.</summary>
    internal static class CombatStats
    {
        static AccessTools.FieldRef<Attack, Humanoid> character;
        static AccessTools.FieldRef<Attack, ItemDrop.ItemData> weapon;
        static AccessTools.FieldRef<SEMan, Character> seOwner;

        internal static Humanoid OwnerOf(Attack a) => (character ??= AccessTools.FieldRefAccess<Attack, Humanoid>("m_character"))(a);
        internal static ItemDrop.ItemData WeaponOf(Attack a) => (weapon ??= AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon"))(a);
        internal static Character SEOwner(SEMan s) => (seOwner ??= AccessTools.FieldRefAccess<SEMan, Character>("m_character"))(s);

        /// <summary>Only the local player has PoV stats; everyone else fights unmodified.</summary>
        internal static StatSet StatsOf(Character c) => c != null && c == Player.m_localPlayer ? Effects.S : null;

        internal static float Get(StatSet stats, Stat stat, params Subject[] subjects) => stats == null ? 0f : stats.Get(stat, Subjects.Of(subjects));

        internal static WeaponKind KindOf(Attack attack) => WeaponAffixes.For(attack).Kind;

        internal static WeaponProfile ProfileOf(ItemDrop.ItemData weapon, Character wielder)
            => weapon == null ? null : WeaponAffixes.For(weapon, false, false, wielder as Humanoid);

        internal static IEnumerable<Subject> KindSubjects(WeaponProfile profile) => profile == null ? Array.Empty<Subject>() : new[] { Subject.Weapon };

        internal static float Projectile(StatSet stats, Stat stat, WeaponKind kind) => Get(stats, stat, Subject.Projectile);

        internal static void Build(Character attacker, Character target, ref HitData hit, StatSet stats, Subjects scope)
            => Effects.BuildBlow(attacker, target, ref hit, stats, scope);

        internal static float CritChance(StatSet stats, Subjects scope) => Mathf.Clamp01(Tunables.Of("crit.base-chance") + stats.Get(Stat.CritChance, scope));
        internal static float CritMultiplier(StatSet stats, Subjects scope) => 1.5f + stats.Get(Stat.CritMulti, scope);

        internal static float ConversionShare(StatSet stats, Subjects scope, Subject from, Subject to) => stats.Get(Stat.Conversion, scope.And(from).And(to));
    }
}
