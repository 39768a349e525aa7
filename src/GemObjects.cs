/*
 * Declares the enumerations for chisel kinds, gem visual families and socket colors; no behavior
 * is defined here.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWeaponGems;

internal enum ChiselKind
{
    Socket,
    Link,
    Chromatic
}

internal enum GemVisualFamily
{
    None,
    Fire,
    Cold,
    Lightning,
    Projectile,
    CastSpeed,
    AttackSpeed,
    Conversion,
    Area,
    Critical,
    Defense,
    Duration,
    Minion,
    Chain
}

internal enum SocketColor
{
    Red,
    Green,
    Blue,
    White
}
