using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWeaponGems;

/// <summary>The two personalities a gem can have in a socket.</summary>
internal enum SocketGemKind { ActiveSkill, Support }

/// <summary>
/// Powers of two so attributes combine; Strength | Dexterity is 3.
/// </summary>
[Flags]
internal enum WeaponAttributes
{
    Strength = 1,
    Dexterity = 2,
    Intelligence = 4
}
