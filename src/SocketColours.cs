/*
 * Picks socket colours from a weapon's attribute profile, maps gems to the colour they require and
 * gives each colour a display tint.
 */
using System;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class SocketColours
{
    /// <summary>
    /// Staves count as Intelligence, bows as Dexterity, and everything else as Strength.
    /// </summary>
    internal static WeaponAttributes Profile(string prefab) =>
        MagicStaffFamilies.IsStaff(prefab) ? WeaponAttributes.Intelligence
        : WeaponFamilies.IsBow(ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData)
            ? WeaponAttributes.Dexterity : WeaponAttributes.Strength;
    /// <summary>
    /// Draws 0–7. Red takes 2 slots plus a bonus for Strength, green takes 2 plus a bonus for
    /// Dexterity, and blue takes the rest. The bonus is 2 for a single-attribute profile and 1
    /// otherwise: Strength gives 4/2/2, Intelligence 2/2/4.
    /// </summary>
    internal static SocketColor Roll(WeaponAttributes profile, System.Random random)
    {
        int count = profile == WeaponAttributes.Strength || profile == WeaponAttributes.Dexterity || profile == WeaponAttributes.Intelligence ? 2 : 1;
        int red = 2 + (profile.HasFlag(WeaponAttributes.Strength) ? count : 0);
        int green = 2 + (profile.HasFlag(WeaponAttributes.Dexterity) ? count : 0);
        int roll = random.Next(8);
        return roll < red ? SocketColor.Red : roll < red + green ? SocketColor.Green : SocketColor.Blue;
    }
    /// <summary>
    /// Throws for prefabs that are not a known gem.
    /// </summary>
    internal static SocketColor Required(string prefab) =>
        (SocketGemKinds.Find(prefab) ?? throw new ArgumentException("Unknown skill gem prefab.", nameof(prefab))).Color;
    internal static Color32 Tint(SocketColor color) => color switch
    {
        SocketColor.Red => new Color32(234, 70, 56, 255),
        SocketColor.Green => new Color32(78, 213, 116, 255),
        SocketColor.Blue => new Color32(78, 153, 255, 255),
        _ => new Color32(237, 226, 210, 255),
    };
}
