/*
 * Runs the Frost Blades gem as a native melee swing that, on its first qualifying enemy hit,
 * launches a volley of secondary blades. TryStart sets a static request, asks the player to start
 * an attack, then clears the request. During that call GetRequestedAttack builds a fresh Attack
 * from the weapon's primary attack and records it in Live, while the Attack.Start prefix refuses
 * any other attack for that player. Harmony patches then gate the attack trigger, pin root motion
 * and observe melee hits, each keyed by the Attack instance through Live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace ValheimWeaponGems;

/// <summary>One-handed frost melee gem that launches five gem-powered blades from enemy contact.</summary>
internal static class FrostBladesAttack
{
  internal const string PrefabId = "VWG_GemActiveFrostBlades";
  /// <summary>
  /// Maps each attack built here to its cast state and tells every patch whether an attack belongs
  /// to this gem; weak keys let an entry go once its Attack is collected.
  /// </summary>
  static readonly ConditionalWeakTable<Attack, Cast> Live = new();
  /// <summary>
  /// Non-null only inside TryStart's StartAttack call; GetRequestedAttack and OnlyRequested read
  /// it, and CanStart refuses to begin a second cast while it is set.
  /// </summary>
  static Cast? request;
  static ManualLogSource log = null!;
  /// <summary>
  /// Holds the patch install result; while false, CanStart never passes.
  /// </summary>
  static bool ready;
  static AccessTools.FieldRef<Humanoid, Attack> currentAttack = null!;

  /// <summary>
  /// Released blocks a second trigger, InRelease marks the span inside OnAttackTrigger when hits
  /// count, and Volley limits the launch to one per attack.
  /// </summary>
  sealed class Cast { public Player Player = null!; public ItemDrop.ItemData Weapon = null!; public int Rank; public ResolvedSupports Supports; public FrostBladesConversion.Context Conversion = null!; public bool Released, InRelease, Volley; }

  /// <summary>Allows swords, one-handed axes, daggers and one-handed or paired fists/claws, not ranged or ammo weapons.</summary>
  internal static bool SupportsWeapon(ItemDrop.ItemData weapon)
  {
    if (!WeaponSockets.Compatible(weapon)) return false;
    var weaponName = weapon.m_dropPrefab.name;
    var profile = WeaponFamilies.Classify(weapon, weaponName);
    // The donor check keeps GetRequestedAttack's non-null assertion valid, and a weapon with any
    // ammo type is refused.
    return Eligible(profile.Family, profile.Grip) && Donor(weapon) != null && string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType);
  }

  /// <summary>
  /// Two-handed grips pass only for fists; every other family needs a one-handed grip.
  /// </summary>
  internal static bool Eligible(WeaponFamilies.Family family, WeaponFamilies.Grip grip) =>
    (grip == WeaponFamilies.Grip.OneHanded && family is WeaponFamilies.Family.Sword or WeaponFamilies.Family.Axe or WeaponFamilies.Family.Knife or WeaponFamilies.Family.Fist) ||
    (family == WeaponFamilies.Family.Fist && grip == WeaponFamilies.Grip.TwoHanded);

  static Attack? Donor(ItemDrop.ItemData weapon)
  {
    var source = weapon?.m_shared?.m_attack;
    // The donor must be a single horizontal or vertical swing that neither loops nor consumes the
    // item, with a positive range and a non-empty animation name.
    return source is { m_attackType: Attack.AttackType.Horizontal or Attack.AttackType.Vertical, m_loopingAttack: false, m_consumeItem: false, m_attackRange: > 0, m_attackAnimation.Length: > 0 } ? source : null;
  }

  internal static bool CanStart(ItemDrop.ItemData weapon, int rank) =>
    ready && CombatPatchSafety.MeleeHealthy && request == null && rank is >= 1 and <= GemProgression.EffectiveMax && StaffBasicAttack.AttackSelectionReady && AttackSupportDamage.Ready && FrostBladesConversion.Ready && FrostBladeProjectile.Ready && FireballSpell.ProjectilePipelineReady && SpellVolleyResources.Ready && SupportsWeapon(weapon);

  internal static string Describe(int rank) =>
    "Active Skill Gem · Attack · Melee · Projectile · Cold\n\n" +
    $"Skill Level: {rank}\n" +
    "One-handed swords, daggers, axes and equipped fists/claws (including paired fists).\n" +
    "Melee Weapon Damage: 100%\n" +
    "Secondary Weapon Damage per Blade: 60%\n" +
    "60% Physical Damage converted to Frost\n" +
    "Base Stamina Cost: 18 (once) · Eitr: 0\n" +
    "Strike an enemy to release 5 base icy blades from it. Blades seek other enemies at launch; unassigned blades fan across 100°. Secondary blades cannot hit the original enemy.\n" +
    "Projectile Supports affect secondary blades; Faster Casting and Area Supports do not apply.";

  internal static void Initialize(ManualLogSource logger)
  {
    log = logger; FrostBladesConversion.Initialize(logger); FrostBladeProjectile.Initialize(logger);
    // ready takes the install result, so a failed install leaves every later CanStart false.
    ready = Plugin.Install(log, "frost-blades-melee", "Frost Blades native melee and hit-triggered volley", harmony =>
    {
      currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
      var meleeAttack = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.DoMeleeAttack));
      CombatHitObservation.Prevalidate(meleeAttack);
      CombatPatchSafety.Patch(harmony, meleeAttack, transpiler: new(typeof(FrostBladesAttack), nameof(ObserveHit)));
      // The finalizer clears InRelease even when the trigger throws, so a later hit can't count as
      // inside the release.
      harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.OnAttackTrigger)), new(typeof(FrostBladesAttack), nameof(Release)), finalizer: new(typeof(FrostBladesAttack), nameof(EndRelease)));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.Start)), prefix: new(typeof(FrostBladesAttack), nameof(OnlyRequested)));
      harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), nameof(Character.AddRootMotion), new[] { typeof(Vector3) }), prefix: new(typeof(FrostBladesAttack), nameof(Stationary)));
    });
  }

  internal static void TryStart(Player player, ItemDrop.ItemData weapon, int rank)
  {
    if (!CanStart(weapon, rank)) return;
    var supports = ResolvedSupports.Resolve(weapon, PrefabId, Accepts);
    // The conversion context shares the same resolved supports as the cast.
    request = new() { Player = player, Weapon = weapon, Rank = rank, Supports = supports, Conversion = new() { Supports = supports } };
    try
    {
      // Any GetRequestedAttack or OnlyRequested call made during StartAttack sees this request;
      // the finally clears it afterwards whether the start is accepted, refused or throws.
      var accepted = player.StartAttack(null, secondaryAttack: false);
      log.LogDebug($"VWG Frost Blades rank {rank}: native melee accepted={accepted}, weapon={weapon.m_dropPrefab.name}; base stamina 18, five secondary blades on enemy contact.");
    }
    catch (Exception ex) { log.LogWarning($"VWG Frost Blades startup failed: {ex}"); }
    finally { request = null; }
  }

  static bool Accepts(SocketGemKinds.Definition support) =>
    SpearLanceAttack.AcceptsSupport(support);

  internal static Attack? GetRequestedAttack(Humanoid player, ItemDrop.ItemData weapon)
  {
    var cast = request;
    // Answers only for the player and the exact weapon instance that TryStart named.
    if (cast == null || cast.Player != player || !ReferenceEquals(cast.Weapon, weapon)) return null;
    var donor = Donor(weapon)!;
    // Copies the donor's reach geometry but fixes stamina at 18, one hit per swing and no speed
    // factor; a chained or randomized donor animation gets a 0 suffix, so X becomes X0, while a
    // single animation is used as is.
    Attack attack = new() { m_attackType = donor.m_attackType, m_attackAnimation = donor.m_attackChainLevels > 1 || donor.m_attackRandomAnimations > 1 ? donor.m_attackAnimation + "0" : donor.m_attackAnimation, m_attackOriginJoint = donor.m_attackOriginJoint, m_attackHeight = donor.m_attackHeight, m_attackOffset = donor.m_attackOffset, m_attackRange = donor.m_attackRange, m_attackAngle = donor.m_attackAngle, m_attackRayWidth = donor.m_attackRayWidth, m_multiHit = false, m_lowerDamagePerHit = false, m_attackStamina = 18f, m_damageMultiplier = 1f, m_speedFactor = 0f, m_consumeItem = false };
    Live.Add(attack, cast); AttackSupportDamage.Track(attack, PrefabId, cast.Rank, weapon, cast.Supports);
    FrostBladesConversion.Track(attack, cast.Conversion);
    return attack;
  }

  static bool OnlyRequested(Attack __instance, Humanoid __0, ref bool __result)
  {
    // Lets the start run when no request is pending, when another character is starting, or when
    // the attack was built by GetRequestedAttack; otherwise the start returns false without
    // running.
    if (request == null || request.Player != __0 || Live.TryGetValue(__instance, out _)) return true;
    __result = false; return false;
  }

  static bool Release(Attack __instance)
  {
    if (!Live.TryGetValue(__instance, out var cast)) return true;
    // Skipping the trigger when already released, not the local player, dead, dodging, staggering,
    // blocking, or holding a different weapon means the swing never opens a hit window.
    if (cast.Released || cast.Player != Player.m_localPlayer || cast.Player.IsDead() || cast.Player.InDodge() || cast.Player.IsStaggering() || cast.Player.IsBlocking() || !ReferenceEquals(cast.Player.GetCurrentWeapon(), cast.Weapon)) return false;
    cast.Released = cast.InRelease = true; return true;
  }

  static void EndRelease(Attack __instance) { if (Live.TryGetValue(__instance, out var cast)) cast.InRelease = false; }

  /// <summary>Pins native root motion while a Frost Blades attack is the player's current attack.</summary>
  static bool Stationary(Character __instance) =>
    !(__instance is Player player && currentAttack(player) != null && Live.TryGetValue(currentAttack(player), out _));

  /// <summary>
  /// Wraps the damage dispatch in DoMeleeAttack so that BeforeDamage's verdict is handed to
  /// AfterDamage.
  /// </summary>
  static IEnumerable<CodeInstruction> ObserveHit(IEnumerable<CodeInstruction> instructions, ILGenerator generator) =>
    CombatHitObservation.Inject(instructions, generator, AccessTools.DeclaredMethod(typeof(FrostBladesAttack), nameof(BeforeDamage)), AccessTools.DeclaredMethod(typeof(FrostBladesAttack), nameof(AfterDamage)));

  static bool BeforeDamage(IDestructible target, HitData hit, Attack attack)
  {
    // Any exception here yields false, so no volley follows from that hit.
    try
    {
      // A hit qualifies only inside the release, before any volley, against an enemy, with
      // positive total damage, and, when the hit is dodgeable, not on a dodge-invincible target.
      var valid = Live.TryGetValue(attack, out var cast) && cast.InRelease && !cast.Volley && FrostBladeProjectile.Enemy(cast.Player, target as Character) && hit != null && hit.m_damage.GetTotalDamage() > 0f && (!hit.m_dodgeable || !(target as Character)!.IsDodgeInvincible());
      if (valid) cast.Volley = true; // Only the first qualifying hit of an attack releases a volley.
      return valid;
    }
    catch (Exception ex) { log.LogWarning("VWG Frost Blades observer rejected before damage: " + ex.GetBaseException().Message); return false; }
  }

  static void AfterDamage(IDestructible target, HitData hit, Attack attack, bool valid)
  {
    // Launches only for a hit BeforeDamage accepted and only on a Character, passing the hit point
    // along with the cast's weapon, rank, supports and conversion.
    if (!valid || !Live.TryGetValue(attack, out var cast) || target is not Character enemy) return;
    // A launch failure is logged and swallowed once native damage has already been dispatched.
    try { FrostBladeProjectile.Launch(attack, cast.Player, cast.Weapon, cast.Rank, enemy, hit.m_point, cast.Supports, cast.Conversion); }
    catch (Exception ex) { log.LogWarning($"VWG Frost Blades secondary volley failed after native damage dispatch: {ex}"); }
  }
}
