/*
 * Declares three spell elements and a delegate that updates resolved supports by reference.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

internal enum SpellElement { Fire, Cold, Lightning }

internal delegate void SupportEffect<TRank>(TRank rank, ref ResolvedSupports effects);
