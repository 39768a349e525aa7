/*
 * Gathers the qualified support gems linked to a weapon's active skill gem into one
 * ResolvedSupports value, and applies its damage and area rules. Resolve walks the sockets in
 * order and passes the struct by ref to each accepted definition's ApplySupport. The
 * SupportEffects methods take that same ref and add counts or multiply factors into it.
 */
using System;
using System.Collections.Generic;

namespace ValheimWeaponGems;

/// Every linked, qualified support active in socket order, independently of
/// its one native display slot. Combat consumers read only this contract.
internal struct ResolvedSupports
{
    internal int ExtraProjectiles;
    internal int SpreadProjectiles;
    internal int Chains;
    internal int Pierces;
    internal float CastSpeed;
    internal float ColdConverted;
    internal float ColdExtraFire;
    /// <summary>
    /// Multiplicative: Resolve starts it at 1 and each Projectiles support scales it; a default
    /// struct leaves it at 0.
    /// </summary>
    internal float ProjectileDamageFactor;
    internal float FlatCold;
    internal float FlatLightning;
    internal float ProjectileSpeed;
    internal float IncreasedArea;
    /// <summary>
    /// Accepted supports with their effective ranks, in socket order; stays null when none qualify.
    /// </summary>
    internal List<(SocketGemKinds.Definition Support, int EffectiveRank)> Linked;

    /// Base skill damage only; status multipliers and resistance stay downstream.
    internal HitData.DamageTypes ApplyBaseDamage(HitData.DamageTypes damage)
    {
        // Flat cold is added first, so it converts too: frost 10 with ColdConverted 0.6 and
        // ColdExtraFire 0.2 leaves 4 frost and adds 8 fire.
        damage = AddFlatDamage(damage);
        if (damage.m_frost == 0f || (ColdConverted == 0f && ColdExtraFire == 0f)) return damage;
        // Conversion is capped at all of the cold, while the extra fire is not capped.
        float converted = Math.Min(1f, ColdConverted), cold = damage.m_frost;
        damage.m_frost = cold * (1f - converted);
        damage.m_fire += cold * (converted + ColdExtraFire);
        return damage;
    }

    internal HitData.DamageTypes AddFlatDamage(HitData.DamageTypes damage)
    {
        damage.m_frost += FlatCold;
        damage.m_lightning += FlatLightning;
        return damage;
    }

    /// <summary>
    /// Scales the radius by a square root so the covered area grows by 1 + IncreasedArea: 0.44
    /// gives 1.2 times the radius.
    /// </summary>
    internal float AreaRadius(float baseRadius) => baseRadius * (float)Math.Sqrt(1f + IncreasedArea);

    internal static ResolvedSupports Resolve(ItemDrop.ItemData weapon, string skill,
        Func<SocketGemKinds.Definition, bool> accepts = null)
    {
        var effects = new ResolvedSupports { ProjectileDamageFactor = 1f };
        string activeGem = WeaponSockets.ActiveGem(weapon);
        var carrier = SocketGemKinds.Find(skill);
        // No active gem, an unknown skill or unreadable sockets yield the neutral default.
        if (activeGem == null || carrier == null ||
            !WeaponSockets.TryRead(weapon, out string[] gems, out int sockets)) return effects;
        int carrierIndex = Array.IndexOf(gems, activeGem);
        for (int offset = 0; offset < gems.Length; offset++)
        {
            if (gems[offset] == null || !WeaponSockets.Linked(carrierIndex, offset, sockets) ||
                !SocketGemKinds.TryRead(gems[offset], out var kind, out var support) ||
                kind != SocketGemKind.Support) continue;
            var definition = SocketGemKinds.Find(support);
            // A support applies only if every one of its tags is also on the carrier.
            if ((carrier.Tags & definition.Tags) != definition.Tags) continue;
            if (accepts != null && !accepts(definition)) continue;
            // A second copy of the same support is skipped; the first in socket order counts.
            if (effects.Linked?.Exists(entry => entry.Support == definition) == true) continue;
            int rank;
            // A gem whose rank cannot be restored is skipped instead of failing the whole
            // resolution.
            try { rank = WeaponSocketWindow.RestoreGem(gems[offset])?.m_quality ?? 0; }
            catch (Exception) { continue; }
            // Non-natural ranks are ignored; natural ones are mapped to their effective rank
            // before being applied.
            if (!GemProgression.IsNatural(rank)) continue;
            rank = GemProgression.Resolve(rank).EffectiveRank;
            (effects.Linked ??= new List<(SocketGemKinds.Definition, int)>())
                .Add((definition, rank));
            definition.ApplySupport(rank, ref effects);
        }
        return effects;
    }
}

/// Reviewable support semantics, isolated here from native casting plumbing.
internal static class SupportEffects
{
    internal static void Projectiles((int Count, float DamageFactor) rank, ref ResolvedSupports effects)
    {
        effects.ExtraProjectiles += rank.Count;
        effects.SpreadProjectiles += rank.Count;
        // Factors multiply: two supports at 0.25 leave 0.75 × 0.75 = 0.5625.
        effects.ProjectileDamageFactor *= 1f - rank.DamageFactor;
    }

    internal static void Casting(float rank, ref ResolvedSupports effects)
    {
        effects.CastSpeed += rank;
    }

    internal static void ConvertCold((float Convert, float GainedFire) rank, ref ResolvedSupports effects)
    {
        effects.ColdConverted += rank.Convert;
        effects.ColdExtraFire += rank.GainedFire;
    }

    internal static void FlatElement((SpellElement Element, int Damage) rank, ref ResolvedSupports effects)
    {
        switch (rank.Element)
        {
            case SpellElement.Cold: effects.FlatCold += rank.Damage; break;
            case SpellElement.Lightning: effects.FlatLightning += rank.Damage; break;
            // Only cold and lightning have flat fields; any other element throws.
            default: throw new ArgumentOutOfRangeException(nameof(rank));
        }
    }

    internal static void Pierce(int rank, ref ResolvedSupports effects)
    {
        effects.Pierces += rank;
    }

    internal static void Area(float rank, ref ResolvedSupports effects)
    {
        effects.IncreasedArea += rank;
    }

    internal static void Velocity(float rank, ref ResolvedSupports effects)
    {
        effects.ProjectileSpeed += rank;
    }

    internal static void Chain(int rank, ref ResolvedSupports effects)
    {
        effects.Chains += rank;
    }
}
