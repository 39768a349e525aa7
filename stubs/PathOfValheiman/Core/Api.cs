// Stand-in for Path of Valheiman's public API (Valheiman.Api): features, item levels and rarity, and the affix catalogue.
using System.Collections.Generic;
using System.Linq;
using PassiveTree;

namespace Valheiman.Api
{
    public static class Pov
    {
        private static readonly HashSet<string> Features = new HashSet<string> { "affixes.catalog", "items.level" };

        public static bool Has(string feature) => Features.Contains(feature);
    }

    public enum Rarity { Normal, Magic, Rare }

    public static class Items
    {
        internal const string AffixKey = "pt.affixes";

        /// <summary>An item's level: ten per quality step plus five per world level.</summary>
        public static int ItemLevel(ItemDrop.ItemData item) => 10 * item.m_quality + 5 * item.m_worldLevel;

        /// <summary>Normal without affixes, Magic with one or two, Rare with more.</summary>
        public static Rarity RarityOf(ItemDrop.ItemData item)
        {
            int count = item.m_customData != null && item.m_customData.TryGetValue(AffixKey, out string affixes) && affixes.Length > 0 ? affixes.Split(';').Length : 0;
            return count == 0 ? Rarity.Normal : count <= 2 ? Rarity.Magic : Rarity.Rare;
        }
    }

    public sealed class AffixDefinition
    {
        public string Id { get; internal set; }
        public IReadOnlyList<string> Families { get; internal set; }
        /// <summary>Tags an item must carry for the affix to roll on it.</summary>
        public IReadOnlyList<string> Requires { get; internal set; }
        public int MinLevel { get; internal set; }
        public int Tier { get; internal set; }
    }

    public static class AffixCatalog
    {
        private static readonly AffixDefinition[] All =
        {
            new AffixDefinition { Id = "fire-damage-1", Families = new[] { "ElementalDamage", "FireDamage" }, Requires = new[] { "weapon" }, MinLevel = 1, Tier = 1 },
            new AffixDefinition { Id = "cast-speed-1", Families = new[] { "CastSpeed" }, Requires = new[] { "elementalmagic" }, MinLevel = 10, Tier = 1 },
            new AffixDefinition { Id = "attack-speed-1", Families = new[] { "AttackSpeed" }, Requires = new[] { "weapon" }, MinLevel = 10, Tier = 1 },
            new AffixDefinition { Id = "spell-damage-2", Families = new[] { "SpellDamage" }, Requires = new[] { "elementalmagic" }, MinLevel = 30, Tier = 2 },
            new AffixDefinition { Id = "eitr-cost-2", Families = new[] { "EitrCost" }, Requires = new[] { "elementalmagic", "two-handed" }, MinLevel = 30, Tier = 2 }
        };

        /// <summary>The tags affixes key on: "weapon", its kind, grip and category.</summary>
        public static IReadOnlyList<string> TagsOf(ItemDrop.ItemData item)
        {
            if (!item.IsWeapon()) return new[] { item.m_shared.m_itemType.ToString().ToLowerInvariant() };
            WeaponProfile profile = WeaponAffixes.For(item, false, false, null);
            return new[] { "weapon", profile.Combat.ToString().ToLowerInvariant() }.Concat(profile.Groups).ToList();
        }

        /// <summary>The affixes that can roll on the item at its level; tier -1 means any tier.</summary>
        public static IEnumerable<AffixDefinition> RollableOn(ItemDrop.ItemData item, int tier)
        {
            var tags = TagsOf(item);
            int level = Items.ItemLevel(item);
            return All.Where(affix => (tier < 0 || affix.Tier == tier) && affix.MinLevel <= level && affix.Requires.All(tags.Contains));
        }
    }
}
