/*
 * Defines the Lightning Arrow bow skill. It reads per-rank stats, decides whether an attack can be
 * routed through it, builds tooltip text and turns a donor attack into a single-projectile
 * lightning attack. Create clones the donor, overrides its costs and multiplier, resolves supports
 * once and hands them to each damage tracker. TargetIndices picks which nearby enemies receive the
 * extra strikes.
 */
using BepInEx.Logging;
using System;
using HarmonyLib;
using UnityEngine;
namespace ValheimWeaponGems { internal static class LightningArrowAttack { internal const string PrefabId="VWG_GemActiveLightningArrow"; internal const int AdditionalTargets=3; internal const float BaseRadius=1.8f;
 internal static Rank Stats(int rank){return SocketGemKinds.LightningArrow.At(rank);}
 /// <summary>
 /// True only when rank is within 1..EffectiveMax, every listed subsystem reports ready and the
 /// weapon is supported; any false gate blocks routing.
 /// </summary>
 internal static bool CanRoute(ItemDrop.ItemData weapon,int rank)=>rank>=1&&rank<=GemProgression.EffectiveMax&&IceShotCone.LightningReady&&FrostBladesConversion.LightningReady&&AttackSupportDamage.Ready&&StaffBasicAttack.AttackSelectionReady&&FireballSpell.ProjectilePipelineReady&&SpellVolleyResources.Ready&&PunctureAttack.SupportsWeapon(weapon);
 internal static bool Accepts(SocketGemKinds.Definition support)=>SpearLanceAttack.AcceptsSupport(support)||support==SocketGemKinds.IncreasedArea;
 /// <summary>
 /// The Shock line prints (ShockFactor−1)×100, so a factor of 1.5 reads "50% More".
 /// </summary>
 internal static string Describe(int rank){var s=Stats(rank);return $"Active Skill Gem · Attack · Bow · Projectile · Lightning · Area\n\nSkill Level: {rank}\n"+
    $"Weapon Damage: {s.Effectiveness*100:0.0}%\nBase Stamina Cost: {s.Stamina} per release · Eitr: 0\n"+
    "50% Physical Damage converted to Lightning\nHits up to 3 additional nearby enemies\nBase Targeting Radius: 1.8m\n"+
    $"Shocks as though dealing {(s.ShockFactor-1)*100:0}% More Lightning Damage\n"+
    "Nearby strikes use the full converted attack damage. Area increases targeting radius, not hit damage. No intrinsic added Lightning or flat Shock chance.";}
 internal static void Initialize(ManualLogSource log){FrostBladesConversion.InitializeLightning(log);IceShotCone.InitializeLightning(log);LightningArrowVisual.Initialize(log);}
 /// <summary>
 /// Forces exactly one projectile in one burst with no per-burst charge, rank stamina, no eitr, and
 /// rank effectiveness as the damage multiplier. The same resolved supports go to every tracker.
 /// </summary>
 internal static Attack Create(Player player,ItemDrop.ItemData weapon,int rank,Attack donor){var c=donor.Clone();c.m_projectiles=c.m_projectileBursts=1;c.m_perBurstResourceUsage=false;c.m_attackStamina=Stats(rank).Stamina;c.m_attackEitr=c.m_attackEitrAdd=0f;c.m_damageMultiplier=Stats(rank).Effectiveness;var supports=ResolvedSupports.Resolve(weapon,PrefabId,Accepts);SpearLanceAttack.TrackSecondary(c,player,weapon,PrefabId,rank,supports);AttackSupportDamage.Track(c,PrefabId,rank,weapon,supports,false);FrostBladesConversion.Track(c,new FrostBladesConversion.Context{Supports=supports,PhysicalToLightning=true});IceShotCone.TrackSkill(c,player,weapon,rank,supports,PrefabId);return c;}
 /// <summary>
 /// A partial Fisher–Yates draw: pick(n) must return 0..n−1, or it throws. Each chosen slot is
 /// refilled from the end, so indices never repeat. Example: count 5 with picks 1, 3, 0 yields [1,
 /// 3, 0]; count 0 yields an empty array.
 /// </summary>
 internal static int[] TargetIndices(int count,Func<int,int> pick){var available=new int[count];for(int i=0;i<count;i++)available[i]=i;var selected=new int[Math.Min(count,AdditionalTargets)];for(int slot=0;slot<selected.Length;slot++){int choice=pick(count-slot);if(choice<0||choice>=count-slot)throw new ArgumentOutOfRangeException(nameof(pick));selected[slot]=available[choice];available[choice]=available[count-slot-1];}return selected;}
 internal readonly struct Rank{internal readonly float Effectiveness;internal readonly float ShockFactor;internal readonly int Stamina;internal Rank(float effectiveness,float shockFactor,int stamina){Effectiveness=effectiveness;ShockFactor=shockFactor;Stamina=stamina;}}
}}
