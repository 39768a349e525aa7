/*
 * Gives gem tooltips and base spell damage from SocketGemKinds definitions.
 */
namespace ValheimWeaponGems;
internal static class ExtraGems
{
    internal const string Frostbolt = "VWG_GemActiveFrost";
    internal const string Faster = "VWG_GemSupportFasterCasting";
    internal const string Conversion = "VWG_GemSupportColdToFire";
    /// <summary>
    /// An id counts as active only if its definition has a Spell; unknown ids give false.
    /// </summary>
    internal static bool Active(string id) => SocketGemKinds.Find(id)?.Spell is not null;
    internal static string SupportTooltip(string id, int level)
    {
        var definition = SocketGemKinds.Find(id);
        // The tooltip appears only for definitions with HasSupportEffect.
        return definition is not { HasSupportEffect: true } ? "Support effects unavailable." :
            $"Support Gem · {definition.SupportHeading}\nSkill Level: {level}\n{definition.DescribeSupport(level)}";
    }
    /// <summary>
    /// When FrostBladesConversion is ready, supports add only flat damage to the rank's spell
    /// damage; otherwise they go through the full ApplyBaseDamage path.
    /// </summary>
    internal static HitData.DamageTypes PipelineBase(string skill, int level, ResolvedSupports supports) =>
        FrostBladesConversion.Ready
            ? supports.AddFlatDamage(SocketGemKinds.Find(skill).Spell!.Damage(SocketGemKinds.ActiveRank(skill, level).Damage))
            : BaseDamage(skill, level, supports);
    internal static HitData.DamageTypes BaseDamage(string skill, int level, ResolvedSupports supports)
    {
        return supports.ApplyBaseDamage(SocketGemKinds.Find(skill).Spell!.Damage(SocketGemKinds.ActiveRank(skill, level).Damage));
    }
}
