/*
 * Builds a static registry of socket gem definitions keyed by prefab ID. Each gem is a
 * Definition<TRank> whose rank table is expanded through GemProgression and then read by level
 * through At. Support gems also carry one delegate that writes the rank into ResolvedSupports and
 * another that renders tooltip text. Every gem field is created through Add, which validates the
 * entry and registers its prefab ID and native cutting choice while the class's static fields are
 * initialized, so a bad or duplicate entry makes that initialization throw. Callers look gems up
 * with Find, TryGet and TryRead; TryRead takes a serialized record whose first string is the
 * prefab ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class SocketGemKinds
{
	/// <summary>
	/// Each member is a distinct bit, so a gem's tags are one OR-ed value and a single tag is
	/// tested with a bitwise AND, as Add does for Attack.
	/// </summary>
	[Flags]
	internal enum SkillTags
	{
		Spell = 1 << 0,
		Projectile = 1 << 1,
		Hit = 1 << 2,
		Fire = 1 << 3,
		Cold = 1 << 4,
		Lightning = 1 << 5,
		Attack = 1 << 6,
		Melee = 1 << 7,
		AoE = 1 << 8,
		Channelling = 1 << 9,
		Slam = 1 << 10,
		Physical = 1 << 11,
		Duration = 1 << 12,
		Bow = 1 << 13,
	}

	private const SkillTags SpellProjectile = SkillTags.Spell | SkillTags.Projectile | SkillTags.Hit;

	/// <summary>
	/// Non-generic base that lets Gems hold definitions with different rank types, so callers can
	/// apply or describe a support by level without knowing TRank.
	/// </summary>
	internal abstract class Definition
	{
		internal string PrefabId { get; }
		internal SocketGemKind Kind { get; }
		internal WeaponAttributes Attribute { get; }
		/// <summary>
		/// Socket colour follows the attribute: Strength gives Red, Dexterity gives Green, and any
		/// other value gives Blue, so Intelligence gems such as Fireball are Blue.
		/// </summary>
		internal SocketColor Color => Attribute == WeaponAttributes.Strength ? SocketColor.Red : Attribute == WeaponAttributes.Dexterity ? SocketColor.Green : SocketColor.Blue;
		internal SkillTags Tags { get; }
		internal string NativeChoice { get; }
		internal string Name { get; }
		internal GemVisualFamily VisualFamily { get; }
		internal string ItemName { get; }
		internal string Description { get; }
		internal string Donor { get; }
		internal string FallbackDonor { get; }
		internal string NameKey { get; }
		internal string DescriptionKey { get; }
		internal ProjectileSpellProfile Spell { get; }
		internal string SupportHeading { get; }
		internal int MaxLevel { get; }
		/// <summary>
		/// Pins a level into 1..GemProgression.EffectiveMax without throwing: 0 or a negative value
		/// becomes 1, and anything above EffectiveMax becomes EffectiveMax. At does not clamp, so
		/// this is the step that makes an arbitrary level usable there.
		/// </summary>
		internal int ClampLevel(int level) { return Math.Max(1, Math.Min(level, GemProgression.EffectiveMax)); }
		internal abstract bool HasSupportEffect { get; }
		/// <summary>
		/// The ref parameter lets the support's delegate change the caller's ResolvedSupports value
		/// in place rather than return a new one.
		/// </summary>
		internal abstract void ApplySupport(int level, ref ResolvedSupports effects);
		internal abstract string DescribeSupport(int level);
		internal abstract int RankCount { get; }
		/// <summary>
		/// The constructor throws unless maxLevel equals GemProgression.NaturalMax, which is why
		/// every gem below passes 8. ItemName falls back to name when itemName is null. All other
		/// values are stored as given and are validated later by Add.
		/// </summary>
		protected Definition(string prefabId, SocketGemKind kind, WeaponAttributes attribute, SkillTags tags, string nativeChoice, string name, GemVisualFamily visualFamily, int maxLevel, string itemName, string description, string donor, string fallbackDonor, string nameKey, string descriptionKey, ProjectileSpellProfile spell, string supportHeading)
		{ PrefabId = prefabId; Kind = kind; Attribute = attribute; Tags = tags; NativeChoice = nativeChoice; Name = name; VisualFamily = visualFamily; if (maxLevel != GemProgression.NaturalMax) throw new ArgumentOutOfRangeException(nameof(maxLevel)); MaxLevel = maxLevel; ItemName = itemName ?? name; Description = description; Donor = donor; FallbackDonor = fallbackDonor; NameKey = nameKey; DescriptionKey = descriptionKey; Spell = spell; SupportHeading = supportHeading; }
	}
	/// <summary>
	/// Pairs the shared gem data with a rank table of TRank values, one per effective level, plus
	/// optional delegates that turn a rank into a support effect and a tooltip line.
	/// </summary>
	internal sealed class Definition<TRank> : Definition where TRank : struct
	{
		/// <summary>
		/// ranks is the expanded, read-only table. apply and describe are null for active skills,
		/// and Add requires that.
		/// </summary>
		private readonly ReadOnlyCollection<TRank> ranks; private readonly SupportEffect<TRank> apply; private readonly Func<TRank, string> describe;
		/// <summary>
		/// The rank array passed in is expanded per kind by GemProgression.Expand before it is
		/// wrapped. A null array leaves ranks null, so RankCount is 0, and Add rejects that unless
		/// it matches EffectiveMax.
		/// </summary>
		internal Definition(string prefabId, SocketGemKind kind, WeaponAttributes attribute, SkillTags tags, string nativeChoice, string name, GemVisualFamily visualFamily, int maxLevel, TRank[] ranks, string description, string donor, string fallbackDonor = null, string itemName = null, string nameKey = null, string descriptionKey = null, ProjectileSpellProfile spell = null, SupportEffect<TRank> apply = null, Func<TRank, string> describe = null, string supportHeading = null) : base(prefabId, kind, attribute, tags, nativeChoice, name, visualFamily, maxLevel, itemName, description, donor, fallbackDonor, nameKey, descriptionKey, spell, supportHeading) { this.apply = apply; this.describe = describe; this.ranks = ranks == null ? null : Array.AsReadOnly(GemProgression.Expand(kind, ranks)); }
		/// <summary>
		/// A gem counts as a support effect only when it has both delegates, so a gem with just one
		/// of them fails Add's checks in either branch.
		/// </summary>
		internal override bool HasSupportEffect => apply != null && describe != null;
		/// <summary>
		/// Because of the null-conditional call, At is not evaluated when apply is null, so an
		/// out-of-range level does not throw on a gem with no effect.
		/// </summary>
		internal override void ApplySupport(int level, ref ResolvedSupports effects) { apply?.Invoke(At(level), ref effects); }
		/// <summary>
		/// Returns null when no describer is set; otherwise the describer formats the rank for the
		/// level, and At throws on an out-of-range level first.
		/// </summary>
		internal override string DescribeSupport(int level) { return describe?.Invoke(At(level)); }
		/// <summary>
		/// After expansion this should equal GemProgression.EffectiveMax; Add throws otherwise.
		/// </summary>
		internal override int RankCount => ranks?.Count ?? 0;
		/// <summary>
		/// Levels are 1-based: level 1 reads ranks[0] and level EffectiveMax reads the last entry.
		/// Any level that GemProgression.IsEffective rejects throws here instead of being clamped.
		/// </summary>
		internal TRank At(int level) { if (!GemProgression.IsEffective(level)) throw new ArgumentOutOfRangeException(nameof(level)); return ranks[level - 1]; }
	}

	/// <summary>
	/// Must be declared above every gem field: static field initializers run in textual order, and
	/// Add would find this null if it came later. Ordinal comparison makes IDs case-sensitive.
	/// </summary>
	private static readonly Dictionary<string, Definition> Gems = new(StringComparer.Ordinal);
	/// <summary>
	/// Records each (kind, native choice) pair, so one choice string may be reused by an active
	/// skill and a support but not twice within the same kind.
	/// </summary>
	private static readonly HashSet<(SocketGemKind Kind, string Choice)> Choices = new();
	/// <summary>
	/// Validates a definition, registers it, and returns it, so each static field below is assigned
	/// and registered in one expression. Any throw here stops the class's static initialization.
	/// </summary>
	private static Definition<T> Add<T>(Definition<T> definition) where T : struct
	{
		// Because && binds tighter than ||, an active skill is valid when it has no support effect
		// and either uses (int, int) ranks with a spell profile, or uses float or one of the
		// listed attack Rank types and carries the Attack tag. A support is valid only with no
		// spell profile and both delegates. Any other kind is invalid. A new attack Rank type must
		// be added to this list or its gem will throw.
		bool valid = definition.Kind == SocketGemKind.ActiveSkill
			? !definition.HasSupportEffect && (typeof(T) == typeof((int, int)) && definition.Spell != null || (typeof(T) == typeof(float) || typeof(T) == typeof(SpearLanceAttack.Rank) || typeof(T) == typeof(LacerateAttack.Rank) || typeof(T) == typeof(PunctureAttack.Rank) || typeof(T) == typeof(IceShotAttack.Rank) || typeof(T) == typeof(LightningArrowAttack.Rank) || typeof(T) == typeof(TornadoShotAttack.Rank) || typeof(T) == typeof(ToxicRainAttack.Rank)) && (definition.Tags & SkillTags.Attack) != 0)
			: definition.Kind == SocketGemKind.Support && definition.Spell == null && definition.HasSupportEffect;
		// Shared checks: the required strings must not be blank, the attribute must be one of the
		// three that map to a socket colour, the visual family must be a defined enum value, and
		// the expanded table must have exactly EffectiveMax entries.
		if (string.IsNullOrWhiteSpace(definition.PrefabId) || string.IsNullOrWhiteSpace(definition.Name) || string.IsNullOrWhiteSpace(definition.ItemName) || string.IsNullOrWhiteSpace(definition.Description) || string.IsNullOrWhiteSpace(definition.Donor) || (definition.Attribute != WeaponAttributes.Strength && definition.Attribute != WeaponAttributes.Dexterity && definition.Attribute != WeaponAttributes.Intelligence) || !Enum.IsDefined(typeof(GemVisualFamily), definition.VisualFamily) || definition.MaxLevel < 1 || definition.RankCount != GemProgression.EffectiveMax || !valid)
		throw new InvalidOperationException("Invalid gem definition for " + definition.PrefabId + ".");
		// Gems with a null NativeChoice skip this registration. The choice is recorded before the
		// ID check, so a duplicate ID still leaves its choice in Choices.
		if (definition.NativeChoice != null && !Choices.Add((definition.Kind, definition.NativeChoice))) throw new InvalidOperationException($"Duplicate native cutting choice {definition.NativeChoice} for {definition.Kind}.");
		// TryAdd returns false on an existing key, and that turns a repeated prefab ID into an
		// exception.
		if (!Gems.TryAdd(definition.PrefabId, definition)) throw new InvalidOperationException("Duplicate gem ID " + definition.PrefabId + ".");
		return definition;
	}
	/// <summary>
	/// Shared by the three direct spells; it is declared above them so it is already assigned when
	/// their initializers run.
	/// </summary>
	private static readonly (int, int)[] DirectSpellRanks = GemProgression.SpellRanks;
	/// <summary>
	/// Arguments are positional: the ninth is the rank table, followed by description, donor,
	/// fallback donor (null), item name, name key, description key and the spell profile. Being an
	/// (int, int) active skill with a profile is what passes Add's spell branch.
	/// </summary>
	internal static readonly Definition<(int, int)> Fireball = Add(new Definition<(int, int)>("VWG_GemActiveFire", SocketGemKind.ActiveSkill, WeaponAttributes.Intelligence, SkillTags.Spell | SkillTags.Projectile | SkillTags.Hit | SkillTags.Fire, "effect-fire", "Fireball", GemVisualFamily.Fire, 8, DirectSpellRanks, "Launches a fiery projectile that deals fire damage on impact.", "PT_Gem_effect_fire", null, "Fireball Skill Gem", null, null, new ProjectileSpellProfile(SpellElement.Fire, "VWG_FireballProjectile", "PT_StaffSpark", new Color(1f, 0.35f, 0.07f), "StaffFireball")));
	/// <summary>
	/// Unlike Fireball, this gem supplies a fallback donor next to its primary donor.
	/// </summary>
	internal static readonly Definition<(int, int)> Frostbolt = Add(new Definition<(int, int)>("VWG_GemActiveFrost", SocketGemKind.ActiveSkill, WeaponAttributes.Intelligence, SkillTags.Spell | SkillTags.Projectile | SkillTags.Hit | SkillTags.Cold, "ice-shards", "Frostbolt", GemVisualFamily.Cold, 8, DirectSpellRanks, "Launches an icy projectile that deals cold damage on impact.", "PT_Gem_ice_shards", "PT_GemUncutEffect", "Frostbolt Skill Gem", null, null, new ProjectileSpellProfile(SpellElement.Cold, "VWG_FrostboltProjectile", "StaffIceShards", new Color(0.42f, 0.80f, 1f), null, .55f, "Weapons_IceStaff_Shot_", "Weapons_IceStaff_Impact_", "fx_iceshard_launch", "fx_iceshard_hit")));
	/// <summary>
	/// The prefab ID here must match LightningBallId below, because both are separate literals.
	/// </summary>
	internal static readonly Definition<(int, int)> LightningBall = Add(new Definition<(int, int)>("VWG_GemActiveLightning", SocketGemKind.ActiveSkill, WeaponAttributes.Intelligence, SkillTags.Spell | SkillTags.Projectile | SkillTags.Hit | SkillTags.Lightning, "storm-proc", "Lightning Ball", GemVisualFamily.Lightning, 8, DirectSpellRanks, "Launches a bolt of lightning that deals damage on impact.", "PT_GemUncutEffect", null, "Lightning Ball Skill Gem", null, null, new ProjectileSpellProfile(SpellElement.Lightning, "VWG_LightningBallProjectile", "StaffLightning", new Color(.68f, .78f, 1f), null, .55f, "Player_Weapons_LightningStaff_Shot_", "Player_Weapons_Enchant_Lightning_Impact_", "sfx_staff_lightning_fire", "sfx_weapons_lightning_impact", "staff_lightning_projectile", "fx_lightningstaffprojectile_hit")));
	/// <summary>
	/// The second rank value is printed as its absolute percentage, with "Less" for zero or
	/// positive values and "More" for negatives: (1, 0.30) gives "+1 Additional Projectiles" and
	/// "30% Less Damage per Projectile", while (4, -0.10) gives "10% More". Item name is null, so
	/// ItemName becomes the gem name.
	/// </summary>
	internal static readonly Definition<(int Projectiles, float DamageMultiplier)> Multiple = Add(new Definition<(int Projectiles, float DamageMultiplier)>("VWG_GemSupportMultipleProjectiles", SocketGemKind.Support, WeaponAttributes.Dexterity, SkillTags.Projectile, "extra-projectile", "Multiple Projectiles", GemVisualFamily.Projectile, 8, new[] { (1, 0.30f), (1, 0.20f), (1, 0.10f), (2, 0.15f), (2, 0.05f), (2, 0f), (2, -0.05f), (3, 0.05f), (3, 0.02f), (3, 0f), (3, -0.03f), (3, -0.06f), (3, -0.10f), (4, -0.05f), (4, -0.10f) }, "Supports a projectile skill in the same linked socket group.", "PT_Gem_extra_projectile", "PT_GemUncutSupport", null, null, null, null, new SupportEffect<(int Projectiles, float DamageMultiplier)>(SupportEffects.Projectiles), rank => $"+{rank.Projectiles} Additional Projectiles\n{Math.Abs(rank.DamageMultiplier):P0} {(rank.DamageMultiplier < 0 ? "More" : "Less")} Damage per Projectile", "Projectile"));
	/// <summary>
	/// The P0 format multiplies by 100 and rounds to whole numbers, so rank 0.1 shows as a 10
	/// percent cast speed line and 0.8 as 80 percent.
	/// </summary>
	internal static readonly Definition<float> FasterCasting = Add(new Definition<float>("VWG_GemSupportFasterCasting", SocketGemKind.Support, WeaponAttributes.Intelligence, SkillTags.Spell, "chain", "Faster Casting", GemVisualFamily.CastSpeed, 8, new[] { 0.1f,0.15f,0.2f,0.25f,0.30f,0.35f,0.4f,0.45f,0.5f,0.55f,0.6f,0.65f,0.7f,0.75f,0.8f }, "Increases the casting speed of a linked spell.", "PT_GemUncutEffect", null, null, null, null, null, new SupportEffect<float>(SupportEffects.Casting), rank => $"+{rank:P0} Increased Cast Speed", "Intelligence · Spell, Cast Speed"));
	/// <summary>
	/// The conversion share stays at 0.50 at every rank while the extra-fire share grows from 0.10
	/// to 0.68. Both values are printed as whole percentages on two lines.
	/// </summary>
	internal static readonly Definition<(float ColdToFire, float ExtraFireFromCold)> ColdToFire = Add(new Definition<(float ColdToFire, float ExtraFireFromCold)>("VWG_GemSupportColdToFire", SocketGemKind.Support, WeaponAttributes.Strength, SkillTags.Hit, "support-heart", "Cold to Fire", GemVisualFamily.Conversion, 8, new[] { (0.50f,0.10f), (0.50f,0.15f), (0.50f,0.20f), (0.50f,0.25f), (0.50f,0.29f), (0.50f,0.32f), (0.50f,0.36f), (0.50f,0.40f), (0.50f,0.44f), (0.50f,0.48f), (0.50f,0.52f), (0.50f,0.56f), (0.50f,0.60f), (0.50f,0.64f), (0.50f,0.68f) }, "Converts part of a linked skill's cold damage into fire.", "PT_GemUncutEffect", null, null, null, null, null, new SupportEffect<(float ColdToFire, float ExtraFireFromCold)>(SupportEffects.ConvertCold), rank => $"{rank.ColdToFire:P0} Cold converted to Fire\n{rank.ExtraFireFromCold:P0} Cold gained as extra Fire", "Strength · Cold, Fire"));
	/// <summary>
	/// The rank is the number of added chains, and the noun is singular only for 1: a rank of 3
	/// renders "+3 Additional Chains". The prefab ID must match ChainSupportId below.
	/// </summary>
	internal static readonly Definition<int> ChainSupport = Add(new Definition<int>("VWG_GemSupportChain", SocketGemKind.Support, WeaponAttributes.Intelligence, SkillTags.Projectile, "pierce", "Chain Support", GemVisualFamily.Chain, 8, new[] { 1, 1, 2, 2, 3, 3, 4, 4, 4, 5, 5, 5, 6, 6, 6 }, "Lets linked projectiles chain to additional targets.", "PT_GemUncutSupport", null, null, null, null, null, new SupportEffect<int>(SupportEffects.Chain), rank => $"+{rank} Additional {(rank == 1 ? "Chain" : "Chains")}", "Intelligence · Projectile, Chain"));
	/// <summary>
	/// Float-ranked attacks pass Add through the float type test plus the Attack tag. Like every
	/// attack here, Cleave has no native choice and lists five ranks, which Expand must bring to
	/// EffectiveMax entries.
	/// </summary>
	internal static readonly Definition<float> Cleave = Add(new Definition<float>("VWG_GemActiveCleave", SocketGemKind.ActiveSkill, WeaponAttributes.Strength, SkillTags.Hit | SkillTags.Attack | SkillTags.Melee | SkillTags.AoE, null, "Cleave", GemVisualFamily.Area, 8, new[] { 1.25f, 1.30f, 1.35f, 1.40f, 1.45f }, "Sweep in front of you with a sword or axe, using your weapon's damage.", "PT_GemUncutEffect", null, "Cleave Skill Gem"));
	/// <summary>
	/// Each attack that uses its own Rank struct relies on that struct's type appearing in Add's
	/// list. Lacerate's table varies only the first value.
	/// </summary>
	internal static readonly Definition<LacerateAttack.Rank> Lacerate = Add(new Definition<LacerateAttack.Rank>("VWG_GemActiveLacerate", SocketGemKind.ActiveSkill, WeaponAttributes.Strength, SkillTags.Hit | SkillTags.Attack | SkillTags.Melee | SkillTags.AoE | SkillTags.Physical, null, "Lacerate", GemVisualFamily.Area, 8, new[] { new LacerateAttack.Rank(0.55f, 1f), new LacerateAttack.Rank(0.60f, 1f), new LacerateAttack.Rank(0.65f, 1f), new LacerateAttack.Rank(0.70f, 1f), new LacerateAttack.Rank(0.75f, 1f) }, "Two crimson sword or axe sweeps with an intrinsic chance to cause native PoV bleeding.", "PT_GemUncutEffect", null, "Lacerate Skill Gem"));
	/// <summary>
	/// Each rank has three values, and all three rise across the five entries.
	/// </summary>
	internal static readonly Definition<ToxicRainAttack.Rank> ToxicRain = Add(new Definition<ToxicRainAttack.Rank>("VWG_GemActiveToxicRain", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Attack | SkillTags.AoE | SkillTags.Duration | SkillTags.Bow, null, "Toxic Rain", GemVisualFamily.Duration, 8, new[] { new ToxicRainAttack.Rank(0.50f, 8f, 6), new ToxicRainAttack.Rank(0.56f, 29.6f, 8), new ToxicRainAttack.Rank(0.62f, 73.6f, 9), new ToxicRainAttack.Rank(0.68f, 160.3f, 10), new ToxicRainAttack.Rank(0.728f, 238.0f, 10) }, "Rain arrows onto an area, creating independently damaging toxic spore pods that slow enemies and burst on expiration.", "PT_GemUncutEffect", null, "Toxic Rain Skill Gem"));
	internal static readonly Definition<TornadoShotAttack.Rank> TornadoShot = Add(new Definition<TornadoShotAttack.Rank>("VWG_GemActiveTornadoShot", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Attack | SkillTags.Bow, null, "Tornado Shot", GemVisualFamily.Projectile, 8, new[] { new TornadoShotAttack.Rank(1.000f, 9), new TornadoShotAttack.Rank(1.053f, 10), new TornadoShotAttack.Rank(1.105f, 11), new TornadoShotAttack.Rank(1.158f, 12), new TornadoShotAttack.Rank(1.20f, 13) }, "Fire a native arrow that releases three non-homing secondary arrows at an eligible final termination. Native wall bounces take precedence.", "PT_GemUncutEffect", null, "Tornado Shot Skill Gem"));
	internal static readonly Definition<LightningArrowAttack.Rank> LightningArrow = Add(new Definition<LightningArrowAttack.Rank>("VWG_GemActiveLightningArrow", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Lightning | SkillTags.Attack | SkillTags.AoE | SkillTags.Bow, null, "Lightning Arrow", GemVisualFamily.Lightning, 8, new[] { new LightningArrowAttack.Rank(1.495f, 2f, 6), new LightningArrowAttack.Rank(1.567f, 2.5f, 8), new LightningArrowAttack.Rank(1.640f, 3f, 9), new LightningArrowAttack.Rank(1.712f, 3.5f, 10), new LightningArrowAttack.Rank(1.771f, 3.9f, 10) }, "Fire a Lightning-converting arrow that strikes up to three additional nearby enemies with its full attack damage.", "PT_GemUncutEffect", null, "Lightning Arrow Skill Gem"));
	internal static readonly Definition<IceShotAttack.Rank> IceShot = Add(new Definition<IceShotAttack.Rank>("VWG_GemActiveIceShot", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Cold | SkillTags.Attack | SkillTags.AoE | SkillTags.Bow, null, "Ice Shot", GemVisualFamily.Cold, 8, new[] { new IceShotAttack.Rank(1.495f, 2f, 6), new IceShotAttack.Rank(1.628f, 2.25f, 7), new IceShotAttack.Rank(1.762f, 2.5f, 8), new IceShotAttack.Rank(1.894f, 2.75f, 9), new IceShotAttack.Rank(2.001f, 2.95f, 10) }, "Fire a Cold-converting arrow that releases a Cold cone behind the enemy struck.", "PT_GemUncutEffect", null, "Ice Shot Skill Gem"));
	internal static readonly Definition<PunctureAttack.Rank> Puncture = Add(new Definition<PunctureAttack.Rank>("VWG_GemActivePuncture", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Attack | SkillTags.Physical | SkillTags.Duration | SkillTags.Bow, null, "Puncture", GemVisualFamily.Projectile, 8, new[] { new PunctureAttack.Rank(1.68f, 0.3f, 8), new PunctureAttack.Rank(1.77f, 0.35f, 10), new PunctureAttack.Rank(1.86f, 0.4f, 11), new PunctureAttack.Rank(1.96f, 0.45f, 13), new PunctureAttack.Rank(2.05f, 0.49f, 14) }, "Fire a piercing bow shot that causes native Bleeding. Uses your equipped bow and ammunition.", "PT_GemUncutEffect", null, "Puncture Skill Gem"));
	internal static readonly Definition<float> ViperStrike = Add(new Definition<float>("VWG_GemActiveViperStrike", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Hit | SkillTags.Attack | SkillTags.Melee, null, "Viper Strike", GemVisualFamily.AttackSpeed, 8, new[] { 1f, 1f, 1f, 1f, 1f }, "A dagger or fist strike converting 60% Physical damage to Poison, with 60% base Poison chance. Native modifiers and defenses apply.", "PT_GemUncutEffect", null, "Viper Strike Skill Gem"));
	internal static readonly Definition<float> FrostBlades = Add(new Definition<float>("VWG_GemActiveFrostBlades", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Cold | SkillTags.Attack | SkillTags.Melee, null, "Frost Blades", GemVisualFamily.Cold, 8, new[] { 1f, 1f, 1f, 1f, 1f }, "Strike with a one-handed weapon to release icy blades toward other enemies. Converts 60% Physical damage to Frost.", "PT_GemUncutEffect", null, "Frost Blades Skill Gem"));
	internal static readonly Definition<float> EtherealKnives = Add(new Definition<float>("VWG_GemActiveEtherealKnives", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Attack | SkillTags.Physical, null, "Ethereal Knives", GemVisualFamily.Projectile, 8, new[] { 0.35f, 0.40f, 0.45f, 0.50f, 0.55f }, "Throw five spectral knives in a forward fan using your dagger's damage.", "PT_GemUncutEffect", null, "Ethereal Knives Skill Gem"));
	internal static readonly Definition<float> RapidAssault = Add(new Definition<float>("VWG_GemActiveRapidAssault", SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Hit | SkillTags.Attack | SkillTags.Melee, null, "Rapid Assault", GemVisualFamily.AttackSpeed, 8, new[] { .45f, .50f, .55f, .60f, .65f }, "Perform three rapid spear thrusts using your equipped weapon's damage.", "PT_GemUncutEffect", null, "Rapid Assault Skill Gem"));
	/// <summary>
	/// Builds one lance gem that shares the rank table, description and Dexterity attribute with
	/// the other lances. Only the element tag, visual family, ID and name differ, and the item name
	/// is the name plus " Skill Gem". Each call registers a separate entry, so IDs must differ.
	/// </summary>
	private static Definition<SpearLanceAttack.Rank> Lance(string id, string name, SkillTags element, GemVisualFamily visual) { return Add(new Definition<SpearLanceAttack.Rank>(id, SocketGemKind.ActiveSkill, WeaponAttributes.Dexterity, SkillTags.Projectile | SkillTags.Hit | SkillTags.Attack | element, null, name, visual, 8, new[] { new SpearLanceAttack.Rank(.85f, 10), new SpearLanceAttack.Rank(.9f, 14), new SpearLanceAttack.Rank(.95f, 18), new SpearLanceAttack.Rank(1f, 22), new SpearLanceAttack.Rank(1.05f, 26) }, "Throw a spectral lance using your spear's damage without consuming the equipped weapon.", "PT_GemUncutEffect", null, name + " Skill Gem")); }
	internal static readonly Definition<SpearLanceAttack.Rank> LightningLance = Lance("VWG_GemActiveLightningLance", "Lightning Lance", SkillTags.Lightning, GemVisualFamily.Lightning);
	internal static readonly Definition<SpearLanceAttack.Rank> GlacialLance = Lance("VWG_GemActiveGlacialLance", "Glacial Lance", SkillTags.Cold, GemVisualFamily.Cold);
	/// <summary>
	/// Channelling is the only tag that sets this gem apart from the other sword or axe sweep,
	/// Cleave.
	/// </summary>
	internal static readonly Definition<float> Cyclone = Add(new Definition<float>("VWG_GemActiveCyclone", SocketGemKind.ActiveSkill, WeaponAttributes.Strength, SkillTags.Hit | SkillTags.Attack | SkillTags.Melee | SkillTags.AoE | SkillTags.Channelling, null, "Cyclone", GemVisualFamily.Area, 8, new float[5], "Channel a circular sweep while moving with a sword or axe.", "PT_GemUncutEffect", null, "Cyclone Skill Gem"));
	/// <summary>
	/// Ground Slam and Jump Slam share the same multiplier table and Slam tag and differ in ID,
	/// name and description.
	/// </summary>
	internal static readonly Definition<float> GroundSlam = Add(new Definition<float>("VWG_GemActiveGroundSlam", SocketGemKind.ActiveSkill, WeaponAttributes.Strength, SkillTags.Hit | SkillTags.Attack | SkillTags.Melee | SkillTags.AoE | SkillTags.Slam, null, "Ground Slam", GemVisualFamily.Area, 8, new[] { 1f, 1.05f, 1.10f, 1.15f, 1.20f }, "Strike the ground with an Iron Sledge.", "PT_GemUncutEffect", null, "Ground Slam Skill Gem"));
	internal static readonly Definition<float> JumpSlam = Add(new Definition<float>("VWG_GemActiveJumpSlam", SocketGemKind.ActiveSkill, WeaponAttributes.Strength, SkillTags.Hit | SkillTags.Attack | SkillTags.Melee | SkillTags.AoE | SkillTags.Slam, null, "Jump Slam", GemVisualFamily.Area, 8, new[] { 1f, 1.05f, 1.10f, 1.15f, 1.20f }, "Hop vertically and slam on landing.", "PT_GemUncutEffect", null, "Jump Slam Skill Gem"));
	/// <summary>
	/// Declared above the AddedElement calls so the table is assigned before they read it.
	/// </summary>
	private static readonly int[] FlatElementRanks = { 3, 5, 8, 11, 15, 23, 33, 45, 52, 59, 66, 73, 80, 87, 94 };
	/// <summary>
	/// Pairs the element with each flat amount, so Cold produces (Cold, 3) through (Cold, 94). The
	/// name comes from the enum text, giving "Added Cold Damage Support", and the description
	/// lowercases it to "adds cold damage".
	/// </summary>
	private static Definition<(SpellElement Element, int Amount)> AddedElement(string id, SpellElement element, GemVisualFamily visual)
	{ return Add(new Definition<(SpellElement Element, int Amount)>(id, SocketGemKind.Support, WeaponAttributes.Intelligence, SkillTags.Hit, null, $"Added {element} Damage Support", visual, 8, Array.ConvertAll(FlatElementRanks, amount => (element, amount)), "Adds " + element.ToString().ToLowerInvariant() + " damage to linked skills that hit.", "PT_GemUncutSupport", null, null, null, null, null, new SupportEffect<(SpellElement Element, int Amount)>(SupportEffects.FlatElement), rank => $"+{rank.Amount} {rank.Element} Damage", $"Intelligence · Hit, {element}"));
	}
	/// <summary>
	/// Both added-damage gems have a null native choice, so they never collide in Choices.
	/// </summary>
	internal static readonly Definition<(SpellElement Element, int Amount)> AddedCold = AddedElement("VWG_GemSupportAddedColdDamage", SpellElement.Cold, GemVisualFamily.Cold);
	internal static readonly Definition<(SpellElement Element, int Amount)> AddedLightning = AddedElement("VWG_GemSupportAddedLightningDamage", SpellElement.Lightning, GemVisualFamily.Lightning);
	/// <summary>
	/// Uses the same rank table as Chain Support with singular or plural wording: rank 1 renders
	/// "+1 Additional Pierce", and rank 2 renders "+2 Additional Pierces".
	/// </summary>
	internal static readonly Definition<int> PierceSupport = Add(new Definition<int>("VWG_GemSupportPierce", SocketGemKind.Support, WeaponAttributes.Dexterity, SkillTags.Projectile, null, "Pierce Support", GemVisualFamily.Projectile, 8, new[] { 1, 1, 2, 2, 3, 3, 4, 4, 4, 5, 5, 5, 6, 6, 6 }, "Lets linked projectiles continue through additional targets.", "PT_GemUncutSupport", null, null, null, null, null, new SupportEffect<int>(SupportEffects.Pierce), rank => $"+{rank} Additional {(rank == 1 ? "Pierce" : "Pierces")}", "Dexterity · Projectile, Pierce"));
	/// <summary>
	/// Ranks run from 0.10 to 0.80 in steps of 0.05, shown as whole percentages of increased
	/// projectile speed.
	/// </summary>
	internal static readonly Definition<float> FasterProjectiles = Add(new Definition<float>("VWG_GemSupportFasterProjectiles", SocketGemKind.Support, WeaponAttributes.Dexterity, SkillTags.Projectile, null, "Faster Projectiles Support", GemVisualFamily.Projectile, 8, new[] { 0.10f,0.15f,0.20f,0.25f,0.30f,0.35f,0.40f,0.45f,0.50f,0.55f,0.60f,0.65f,0.70f,0.75f,0.80f }, "Increases the travel speed of linked projectiles.", "PT_GemUncutSupport", null, null, null, null, null, new SupportEffect<float>(SupportEffects.Velocity), rank => $"+{rank:P0} Increased Projectile Speed", "Dexterity · Projectile, Projectile Speed"));
	/// <summary>
	/// Unlike the other percentage describers, this text has no leading plus sign: rank 0.20
	/// renders "20% Increased Area of Effect".
	/// </summary>
	internal static readonly Definition<float> IncreasedArea = Add(new Definition<float>("VWG_GemSupportIncreasedAreaOfEffect", SocketGemKind.Support, WeaponAttributes.Intelligence, SkillTags.AoE, null, "Increased Area of Effect Support", GemVisualFamily.Area, 8, new[] { 0.20f,0.25f,0.30f,0.35f,0.40f,0.45f,0.50f,0.55f,0.60f,0.65f,0.70f,0.75f,0.80f,0.85f,0.90f }, "Expands the area of a compatible linked skill.", "PT_GemUncutSupport", null, null, null, null, null, new SupportEffect<float>(SupportEffects.Area), rank => $"{rank:P0} Increased Area of Effect", "Intelligence · Area"));
	/// <summary>
	/// Exposes the live value collection of the registry. Dictionary enumeration order is not a
	/// documented order.
	/// </summary>
	internal static IEnumerable<Definition> Definitions => Gems.Values;
	/// <summary>
	/// These literals repeat the prefab IDs given to LightningBall and ChainSupport, so a renamed
	/// ID must be changed in both places.
	/// </summary>
	internal const string LightningBallId = "VWG_GemActiveLightning";
	internal const string ChainSupportId = "VWG_GemSupportChain";
	/// <summary>
	/// Succeeds only for gems whose rank type is (int, int), which in this class means the three
	/// direct spells. An unknown ID or any other rank type throws, and At throws for a level
	/// outside the effective range. Tuple element names do not affect the cast.
	/// </summary>
	internal static (int Damage, int Cost) ActiveRank(string id, int level) { return (Find(id) as Definition<(int, int)> ?? throw new InvalidOperationException("No active rank definition for " + id + ".")).At(level); }
	/// <summary>
	/// Checks for null first, because Dictionary lookups throw on a null key. An unknown ID returns
	/// null.
	/// </summary>
	internal static Definition Find(string prefabId) { return prefabId != null && Gems.TryGetValue(prefabId, out Definition definition) ? definition : null; }
	/// <summary>
	/// On failure kind is still set to ActiveSkill, so callers must check the return value before
	/// trusting kind.
	/// </summary>
	internal static bool TryGet(string prefabId, out SocketGemKind kind) { Definition definition = Find(prefabId); kind = definition?.Kind ?? SocketGemKind.ActiveSkill; return definition != null; }
	/// <summary>
	/// Convenience overload for callers that need only the kind.
	/// </summary>
	internal static bool TryRead(string record, out SocketGemKind kind) { return TryRead(record, out kind, out _); }
	/// <summary>
	/// Reads the first string of a ZPackage built from the record as the prefab ID, then looks it
	/// up. Any exception while parsing returns false with prefabId left null. An ID that parses but
	/// is not registered returns false with prefabId still set.
	/// </summary>
	internal static bool TryRead(string record, out SocketGemKind kind, out string prefabId)
	{ kind = SocketGemKind.ActiveSkill; prefabId = null; try { prefabId = new ZPackage(record).ReadString(); return TryGet(prefabId, out kind); } catch (Exception) { return false; } }
}
