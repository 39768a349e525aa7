/*
 * Sorts registered items into a melee family and a grip using item type, skill and fixed prefab ID
 * lists, and decides separately whether an item can host melee sockets. Classify applies its
 * checks in a fixed order: explicit exclusions and non-melee types, the special list, magic and
 * ranged skills, unsupported grip, then optional overrides, before mapping skill to family.
 * IsDagger builds on Classify, while IsSocketWeapon checks the item and its registered prefab
 * without looking at family. GripOf is shared by both paths, so the item types it maps decide
 * which items can have a grip at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimWeaponGems
{
/// <summary>Family and grip evidence used by weapon gems.</summary>
internal static class WeaponFamilies
{
    /// <summary>Broad family generalized from current Warfare skill assignments.</summary>
    internal enum Family
    {
        /// <summary>
        /// Covers tools, shields, bows, torches, pickaxes, magic or ranged skills, unsupported
        /// grips and explicit exclusions.
        /// </summary>
        OutsideMelee,
        /// <summary>
        /// A supported grip whose skill maps to no family, including two-handed clubs that appear
        /// on neither club list.
        /// </summary>
        Unknown,
        Sword,
        Axe,
        Club,
        Sledge,
        HeavyClub,
        Spear,
        Polearm,
        Knife,
        Fist,
        Special
    }

    /// <summary>Nominal Valheim equipment grip.</summary>
    internal enum Grip
    {
        Unknown,
        OneHanded,
        TwoHanded
    }

    /// <summary>Evidence and conclusion for one registered item.</summary>
    internal readonly struct Profile
    {
        internal readonly Family Family;
        internal readonly Grip Grip;
        /// <summary>
        /// Set only for a known family with a usable single primary attack and a maximum stack size
        /// of one.
        /// </summary>
        internal readonly bool ProposedSockets;
        internal readonly string Evidence;

        internal Profile(Family family, Grip grip, bool proposedSockets, string evidence)
        {
            Family = family;
            Grip = grip;
            ProposedSockets = proposedSockets;
            Evidence = evidence;
        }
    }

    // Exact two-handed club stems.
    private static readonly HashSet<string> Sledges = Ids(
        "SledgeWood SledgeStagbreaker SledgeIron SledgeDemolisher SledgeGold SledgeGold_BloodLightning " +
        "SledgeGold_FrostFire SledgeStagbreaker_TW SledgeBronze_TW SledgeIron_TW SledgeSilver_TW " +
        "SledgeBlackmetal_TW SledgeDemolisher_TW SledgeBonemass_TW SledgeFlametal_TW");
    /// <summary>
    /// Two-handed club IDs classed as HeavyClub rather than Sledge. A two-handed club on neither
    /// list falls through to Unknown.
    /// </summary>
    private static readonly HashSet<string> HeavyClubs = Ids(
        "GreatClub_TW BattlehammerIron_TW BattlehammerSilver_TW BattlehammerBlackmetal_TW " +
        "BattlehammerDvergr_TW BattlehammerElder_TW BattlehammerTrollbone_TW");
    /// <summary>
    /// Checked before any skill mapping, so these IDs become Special whatever their skill, and they
    /// never get proposed sockets.
    /// </summary>
    private static readonly HashSet<string> Special = Ids(
        "PT_SceptrePious DualAxeDemonic_TW DualSwordScimitar_TW DualScytheBloodthirst_TW ScytheVampiric_TW " +
        "BladeYagluth_TW AxeBerzerkr AxeBerzerkrBlood AxeBerzerkrLightning AxeBerzerkrNature KnifeSkollAndHati " +
        "DualKnifeBone_TW DualKnifeChitin_TW DualKnifeIron_TW DualKnifeSilver_TW DualKnifeBM_TW DualKnifeFlametal_TW " +
        "ThrowAxeFlint_TW ThrowAxeBronze_TW ThrowAxeIron_TW ThrowAxeSilver_TW ThrowAxeBlackmetal_TW ThrowAxeDvergr_TW");
    /// <summary>
    /// Rejected both by Classify and by the prefab check in IsSocketWeapon.
    /// </summary>
    private static readonly HashSet<string> Excluded = Ids(
        "KnifeButcher SwordCheat SledgeCheat Asksvin_Bite pov_companion_whistle PT_MagicChisel PT_IronChisel PT_BlackMetalChisel PT_FlametalChisel");

    /// <summary>Whether an inventory item is a dagger under the current skill model.</summary>
    internal static bool IsDagger(ItemDrop.ItemData item)
    {
        // Uses the drop prefab name as the ID. A null item or prefab leads Classify to return
        // Unknown, so the result is false.
        string id = item?.m_dropPrefab?.name;
        var profile = Classify(item, id);
        if (profile.Family == Family.Knife)
            return true;

        // PoV's boss daggers are knife-skill specials, not the ordinary Knife family.
        return profile.Family == Family.Special && item.m_shared.m_skillType == Skills.SkillType.Knives &&
            (id == "KnifeSkollAndHati" || id == "DualKnifeBone_TW" || id == "DualKnifeChitin_TW" ||
             id == "DualKnifeIron_TW" || id == "DualKnifeSilver_TW" || id == "DualKnifeBM_TW" ||
             id == "DualKnifeFlametal_TW");
    }

    /// <summary>Whether a registered item is an eligible melee socket host under the current predicate.</summary>
    internal static bool IsSocketWeapon(ItemDrop.ItemData item, GameObject prefab = null)
    {
        ItemDrop.ItemData.SharedData shared = item?.m_shared;
        // Rejects items that can stack, stacks other than one, pickaxe-skill items and tamed-only
        // items before any prefab lookup.
        if (shared == null || shared.m_maxStackSize != 1 || item.m_stack != 1 || shared.m_skillType == Skills.SkillType.Pickaxes || shared.m_tamedOnly)
            return false;
        // Bows pass even though they have no grip; every other type needs OneHanded or TwoHanded
        // from GripOf.
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Bow && GripOf(shared.m_itemType) == Grip.Unknown)
            return false;
        // At least one of the two attacks must name an animation.
        if (string.IsNullOrEmpty(shared.m_attack?.m_attackAnimation) && string.IsNullOrEmpty(shared.m_secondaryAttack?.m_attackAnimation))
            return false;

        // Falls back to the item's drop prefab when no prefab is passed or the one passed is a
        // destroyed object.
        prefab = prefab ? prefab : item.m_dropPrefab;
        ObjectDB db = ObjectDB.instance;
        // The prefab must be the exact object ObjectDB returns for its name, so a copy or a second
        // object registered under the same name fails.
        if (!prefab || !db || Excluded.Contains(prefab.name) || db.GetItemPrefab(prefab.name) != prefab ||
            !prefab.TryGetComponent<ItemDrop>(out ItemDrop registeredDrop))
            return false;
        Sprite[] icons = registeredDrop.m_itemData?.m_shared?.m_icons;
        // Requires at least one live icon sprite on the registered item.
        if (icons == null || !Array.Exists(icons, icon => icon))
            return false;
        // Finally the prefab needs a direct child named attach or attach_skin.
        return prefab.transform.Find("attach") || prefab.transform.Find("attach_skin");
    }

    /// <summary>
    /// Needs both the Bow item type and the Bows skill, so a bow-type item trained with another
    /// skill is not a bow here.
    /// </summary>
    internal static bool IsBow(ItemDrop.ItemData item) =>
        item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Bow && item.m_shared.m_skillType == Skills.SkillType.Bows;

    /// <summary>
    /// Returns the first verdict that matches, so order matters: a Special ID with an
    /// ElementalMagic skill is Special, not OutsideMelee. Overrides are consulted only after all
    /// exclusions, so they cannot rescue an excluded or gripless item.
    /// </summary>
    internal static Profile Classify(
        ItemDrop.ItemData item,
        string canonicalId,
        IReadOnlyDictionary<string, Profile> modOverrides = null)
    {
        if (item?.m_shared == null || string.IsNullOrEmpty(canonicalId))
            return new Profile(Family.Unknown, Grip.Unknown, false, "Missing item data or canonical prefab");

        ItemDrop.ItemData.SharedData shared = item.m_shared;
        Grip grip = GripOf(shared.m_itemType);
        if (Excluded.Contains(canonicalId) || shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
            shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
            shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || shared.m_skillType == Skills.SkillType.Pickaxes)
            return new Profile(Family.OutsideMelee, grip, false, "Tool, shield, ranged item or explicit exclusion");
        if (Special.Contains(canonicalId))
            return new Profile(Family.Special, grip, false, "Known special or hybrid prefab; review individually");
        if (shared.m_skillType == Skills.SkillType.ElementalMagic || shared.m_skillType == Skills.SkillType.BloodMagic ||
            shared.m_skillType == Skills.SkillType.Bows || shared.m_skillType == Skills.SkillType.Crossbows)
            return new Profile(Family.OutsideMelee, grip, false, "Magic or ranged skill");
        if (grip == Grip.Unknown)
            return new Profile(Family.OutsideMelee, grip, false, "No supported inventory weapon grip");
        if (modOverrides != null && modOverrides.TryGetValue(canonicalId, out Profile modProfile))
            return modProfile;

        // Clubs split by grip and list. A one-handed club is Club, while a two-handed club is
        // Sledge or HeavyClub only if its ID is listed; SledgeIron_TW becomes Sledge, and an
        // unlisted two-handed club becomes Unknown.
        Family family = shared.m_skillType switch
        {
            Skills.SkillType.Swords => Family.Sword,
            Skills.SkillType.Axes => Family.Axe,
            Skills.SkillType.Clubs when grip == Grip.OneHanded => Family.Club,
            Skills.SkillType.Clubs when Sledges.Contains(canonicalId) => Family.Sledge,
            Skills.SkillType.Clubs when HeavyClubs.Contains(canonicalId) => Family.HeavyClub,
            Skills.SkillType.Spears => Family.Spear,
            Skills.SkillType.Polearms => Family.Polearm,
            Skills.SkillType.Knives => Family.Knife,
            Skills.SkillType.Unarmed => Family.Fist,
            _ => Family.Unknown
        };

        // True only for a primary that is a horizontal, vertical or area attack and names an
        // animation.
        bool singleAttack = shared.m_attack != null &&
            (shared.m_attack.m_attackType == Attack.AttackType.Horizontal ||
             shared.m_attack.m_attackType == Attack.AttackType.Vertical ||
             shared.m_attack.m_attackType == Attack.AttackType.Area) &&
            !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation);
        // A one-handed sword with a horizontal primary and maximum stack 1 is proposed. The same
        // sword with a stack of 20 is not, and its evidence gains the review note.
        bool proposed = family != Family.Unknown && singleAttack && shared.m_maxStackSize == 1;
        string evidence = family switch
        {
            Family.Unknown => "Unknown skill or unreviewed two-handed club",
            Family.Sledge or Family.HeavyClub => "Exact prefab family metadata plus live grip and skill",
            _ => "Inferred family from live item type and skill"
        };
        if (!singleAttack || shared.m_maxStackSize != 1) evidence += "; primary attack or stack rules require review";
        return new Profile(family, grip, proposed, evidence);
    }

    private static Grip GripOf(ItemDrop.ItemData.ItemType type) => type switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon => Grip.OneHanded,
        ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Attach_Atgeir =>
            Grip.TwoHanded,
        _ => Grip.Unknown
    };

    /// <summary>
    /// Splits on single spaces, so each ID in the lists must be separated by exactly one space; a
    /// double space would add an empty ID.
    /// </summary>
    private static HashSet<string> Ids(string ids) => new HashSet<string>(ids.Split(' '), StringComparer.Ordinal);
}
}
