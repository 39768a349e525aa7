/*
 * Defines the Ice Shot bow skill gem: per-rank stats, a gate on whether the attack can be routed,
 * which support gems apply, tooltip text, start-up of its cold-conversion, visual and cone parts,
 * and building the attack. Create copies a donor attack, forces one stamina-only projectile, and
 * registers it with the secondary-hit, support-damage, cold-conversion and cone trackers.
 */
using BepInEx.Logging;

namespace ValheimWeaponGems;

internal static class IceShotAttack
{
    internal const string PrefabId = "VWG_GemActiveIceShot";

    internal static Rank Stats(int rank) => SocketGemKinds.IceShot.At(rank);

    /// <summary>
    /// Ranks from 1 to EffectiveMax are allowed, every listed subsystem must report ready, and the
    /// weapon must pass PunctureAttack's check.
    /// </summary>
    internal static bool CanRoute(ItemDrop.ItemData? weapon, int rank) => rank is >= 1 and <= GemProgression.EffectiveMax &&
        IceShotCone.Ready && FrostBladesConversion.FullColdReady && AttackSupportDamage.Ready &&
        StaffBasicAttack.AttackSelectionReady && FireballSpell.ProjectilePipelineReady &&
        SpellVolleyResources.Ready && PunctureAttack.SupportsWeapon(weapon);
    /// <summary>
    /// Takes whatever the spear lance takes, plus the IncreasedArea gem, matched by reference
    /// identity.
    /// </summary>
    internal static bool Accepts(SocketGemKinds.Definition? support) => SpearLanceAttack.AcceptsSupport(support) ||
        ReferenceEquals(support, SocketGemKinds.IncreasedArea);

    internal static string Describe(int rank)
    {
        Rank stats = Stats(rank);
        // The chill line shows the excess over 1, so a ChillFactor of 1.5 reads "50% More".
        return $"Active Skill Gem · Attack · Bow · Projectile · Cold · Area\n\nSkill Level: {rank}\n" +
            $"Weapon Damage: {stats.Effectiveness * 100f:0.0}%\nBase Stamina Cost: {stats.Stamina} per release · Eitr: 0\n" +
            "60% Physical Damage converted to Cold (arrow)\n100% Physical Damage converted to Cold (cone)\nImpact Cone: 2.4m base radius, 90° adapted angle\n" +
            $"Chills as though dealing {(stats.ChillFactor - 1f) * 100f:0}% More Cold Damage\n" +
            "Fire a native arrow, releasing a Cold cone behind the enemy struck. The cone cannot hit that arrow's initial target.";
    }

    internal static void Initialize(ManualLogSource log)
    {
        FrostBladesConversion.InitializeFullCold(log);
        IceShotVisual.Initialize(log);
        IceShotCone.Initialize(log);
    }

    internal static Attack Create(Player player, ItemDrop.ItemData weapon, int rank, Attack donor)
    {
        Attack attack = donor.Clone();
        attack.m_projectiles = attack.m_projectileBursts = 1;
        // Charges the cost once per release rather than per burst.
        attack.m_perBurstResourceUsage = false;
        attack.m_attackStamina = Stats(rank).Stamina;
        // Zeroing eitr leaves stamina as the only cost, matching "Eitr: 0" in the tooltip.
        attack.m_attackEitr = attack.m_attackEitrAdd = 0f;
        attack.m_damageMultiplier = Stats(rank).Effectiveness;
        // Resolved once, so all four trackers below see the same support set.
        ResolvedSupports supports = ResolvedSupports.Resolve(weapon, PrefabId, Accepts);
        SpearLanceAttack.TrackSecondary(attack, player, weapon, PrefabId, rank, supports);
        AttackSupportDamage.Track(attack, PrefabId, rank, weapon, supports, false);
        FrostBladesConversion.Track(attack, new FrostBladesConversion.Context { Supports = supports });
        IceShotCone.Track(attack, player, weapon, rank, supports);
        return attack;
    }

    internal readonly struct Rank(float effectiveness, float chillFactor, int stamina)
    {
        internal readonly float Effectiveness = effectiveness;
        internal readonly float ChillFactor = chillFactor;
        internal readonly int Stamina = stamina;
    }
}
