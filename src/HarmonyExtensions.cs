using HarmonyLib;

namespace ValheimWeaponGems;

/// <summary>
/// The feature teardowns call <c>UnpatchSelf</c>; Lib.Harmony spells it as UnpatchAll with the instance's own id.
/// </summary>
internal static class HarmonyExtensions
{
    internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
