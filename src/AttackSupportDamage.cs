using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimWeaponGems;

/// <summary>
/// Carries a skill attack's linked supports into every hit it makes. Melee swings, area pulses,
/// arrows, thrown lances and the replayed secondary hits of Ice Shot, Lightning Arrow and Toxic
/// Rain all pass their HitData through Attack.ModifyDamage, so one prefix there reaches them all.
/// </summary>
internal static class AttackSupportDamage
{
    private sealed class Cast { internal ResolvedSupports Supports; internal bool ConvertCold; }

    private static readonly ConditionalWeakTable<Attack, Cast> Attacks = new();

    internal static bool Ready { get; private set; }

    internal static void Initialize(ManualLogSource log)
    {
        Ready = Plugin.Install(log, "attack-support-damage", "linked Support damage on skill attacks", harmony =>
        {
            var modify = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.ModifyDamage))
                ?? throw new MissingMethodException(nameof(Attack), nameof(Attack.ModifyDamage));
            // Default priority runs after the Ice Shot (900) and Toxic Rain (910) snapshots, so
            // their raw copies hold no support damage and each replay on a tracked clone adds it
            // once.
            harmony.Patch(modify, prefix: new HarmonyMethod(typeof(AttackSupportDamage), nameof(AddSupports)));
        });
    }

    /// <summary>
    /// convertCold true applies Cold to Fire here as well, for attacks with no FrostBladesConversion
    /// context (Puncture, lances, knives). Otherwise only Added Cold and Added Lightning are added,
    /// because that context converts the cold, the same split as ExtraGems.PipelineBase. With 5
    /// Added Cold, 0.5 converted and 0.2 extra fire, a 10 frost hit becomes 7.5 frost and 10.5 fire
    /// when true, and 15 frost when false.
    /// </summary>
    internal static void Track(Attack attack, string skillId, int rank, ItemDrop.ItemData weapon,
        ResolvedSupports supports, bool convertCold = false)
    {
        Attacks.AddOrUpdate(attack, new Cast { Supports = supports, ConvertCold = convertCold });
    }

    /// <summary>
    /// Adds to the base damage, before ModifyDamage applies the attack's multipliers.
    /// </summary>
    private static void AddSupports(Attack __instance, HitData __0)
    {
        if (__0 == null || !Attacks.TryGetValue(__instance, out Cast cast)) return;
        __0.m_damage = cast.ConvertCold ? cast.Supports.ApplyBaseDamage(__0.m_damage) : cast.Supports.AddFlatDamage(__0.m_damage);
    }
}
