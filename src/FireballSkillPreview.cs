/*
 * Builds gem tooltips for staff sockets and support gems by reaching, through reflection, into the
 * assembly of the plugin registered under Plugin.PovGuid. Initialize must run first: it resolves
 * that plugin's preview, stat and tooltip types into the static MethodInfo and FieldInfo fields
 * and installs two Harmony postfixes. The first postfix rewrites the tooltip model for gems, and
 * the second adds one comparison line per carried staff to the plugin's preview list. One socket
 * binding at a time is held in shared static fields, which UnbindSocket clears.
 * RefreshSocketTooltip is meant to be polled, and rebuilds the text at most every half second
 * unless the details flag changes. Failures are caught and logged once for each area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

/// <summary>
/// Borrows Path of Valheiman's current stat calculation for Fireball.
/// </summary>
internal static class FireballSkillPreview
{
	/// <summary>
	/// Header row used only when the gem's element is Fire; other elements get a tag line built in
	/// Evaluate.
	/// </summary>
	private const string SkillTags = "Active Skill Gem · Fire · Spell · Projectile";
	/// <summary>
	/// MemberwiseClone is protected, so it is fetched by reflection and invoked on an item's shared
	/// data in PreviewItem to get a separate shallow copy.
	/// </summary>
	private static readonly MethodInfo CloneShared = AccessTools.DeclaredMethod(typeof(object), nameof(MemberwiseClone));
	/// <summary>
	/// Maps each tooltip bound by BindSupport to its gem. AddSocketDetails uses ContainsValue to
	/// decide whether to keep the gem description, and UnbindSupport empties it.
	/// </summary>
	private static readonly Dictionary<UITooltip, ItemDrop.ItemData> SupportTooltips = new();
	private static ManualLogSource log;
	/// <summary>
	/// Set only after every required lookup and the tooltip Build patch succeed; BindSocket and
	/// BindSupport do nothing while it is false.
	/// </summary>
	private static bool ready;
	private static Harmony harmony;
	/// <summary>
	/// These reflection handles are filled once by Initialize. The ones from lineType through
	/// previewLines and lineName/lineIcon belong to the optional comparison block and may stay null
	/// while ready is true.
	/// </summary>
	private static Type statSet;
	private static Type weaponKind;
	private static Type lineType;
	private static MethodInfo typed;
	private static MethodInfo swing;
	private static MethodInfo crit;
	private static MethodInfo swingFactor;
	private static MethodInfo profileOf;
	private static MethodInfo currentProgress;
	private static MethodInfo extraFlat;
	private static MethodInfo extraChance;
	private static MethodInfo projectileOf;
	private static MethodInfo discreteCount;
	private static MethodInfo forItem;
	private static MethodInfo unbind;
	private static MethodInfo unpin;
	private static MethodInfo details;
	private static MethodInfo wanted;
	private static MethodInfo refresh;
	private static MethodInfo carried;
	private static MethodInfo fill;
	private static MethodInfo changed;
	private static FieldInfo progressStats;
	private static FieldInfo profileKind;
	private static FieldInfo profileCombat;
	private static FieldInfo currentTooltip;
	private static FieldInfo hoverTooltip;
	private static FieldInfo previewLines;
	private static FieldInfo lineName;
	private static FieldInfo lineIcon;
	private static FieldInfo modelName;
	private static FieldInfo modelDesc;
	private static FieldInfo modelHint;
	private static FieldInfo modelUnknown;
	private static FieldInfo modelType;
	private static FieldInfo modelTags;
	private static FieldInfo modelAttackTags;
	private static FieldInfo modelPlus;
	private static FieldInfo modelNoRarity;
	/// <summary>
	/// The current socket binding. BindSocket sets these three fields and UnbindSocket clears them.
	/// </summary>
	private static UITooltip socketTooltip;
	private static ItemDrop.ItemData socketGem;
	private static ItemDrop.ItemData socketWeapon;
	/// <summary>
	/// Gem record read from WeaponSockets.ActiveGem at bind time; RefreshSocketTooltip unbinds when
	/// the weapon's current record no longer matches it.
	/// </summary>
	private static string record;
	/// <summary>
	/// Throttle state for RefreshSocketTooltip: the earliest unscaled time for a rebuild, the
	/// details flag last used, and the last body text written.
	/// </summary>
	private static float nextRefresh;
	private static bool lastAdvanced;
	private static string lastBody;
	/// <summary>
	/// Each flag limits its area (socket tooltip or talent comparison) to one logged warning.
	/// </summary>
	private static bool warnedTooltip;
	private static bool warnedTree;
	/// <summary>
	/// Accessors for Humanoid's private hidden hand items, read by IsSelectedWeaponEquipped.
	/// </summary>
	private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> hiddenRight;
	private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> hiddenLeft;

	/// <summary>
	/// Resolves every needed member with exact signature checks, so any renamed or retyped member
	/// throws. A failure in the required part lands in the outer catch and disables the feature. A
	/// failure in the second, inner block only loses the talent comparison.
	/// </summary>
	internal static void Initialize(ManualLogSource logger)
	{
		log = logger;
		// UnpatchSelf in the catch removes only patches made under this id, so a partial install
		// is rolled back without touching other mods.
		harmony = new Harmony("com.valheimweapongems.prototype.fireball-preview");
		try
		{
			// The Chainloader indexer throws if that plugin is not loaded, which sends control to
			// the outer catch with ready still false.
			PluginInfo plugin = Chainloader.PluginInfos[Plugin.PovGuid];
			Assembly assembly = plugin.Instance.GetType().Assembly;
			// GetType with throwOnError true makes a missing type throw instead of returning null.
			// Nested types use the '+' form, as in "Preview+Line".
			Type Pov(string name) { return assembly.GetType("PassiveTree." + name, true); }
			Type item = typeof(ItemDrop.ItemData);
			hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
			hiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
			Type attackType = typeof(Attack);
			Type preview = Pov("Preview");
			statSet = Pov("StatSet");
			weaponKind = Pov("WeaponKind");
			Type combat = Pov("CombatCategory");
			Type profileType = Pov("WeaponProfile");
			Type effects = Pov("Effects");
			Type mods = Pov("ProjectileMods");
			Type tooltipType = Pov("UI.ItemTooltip");
			Type model = Pov("UI.ItemTooltip+Model");
			Type damageType = typeof(HitData.DamageTypes);
			typed = Method(preview, "TypedRest", damageType, item, statSet, attackType, damageType);
			// By-ref types are needed to match ref/out parameters. Swing takes a bool by
			// reference, and Crit takes two float references.
			swing = Method(preview, "Swing", typeof(float), item, statSet, typeof(bool).MakeByRefType(), attackType);
			Type floatRef = typeof(float).MakeByRefType();
			crit = Method(preview, "Crit", typeof(void), item, statSet, floatRef, floatRef, attackType);
			swingFactor = Method(effects, "SwingFactor", typeof(float), typeof(Player), statSet, item, profileType, combat, typeof(bool), typeof(bool), typeof(bool), typeof(bool));
			profileOf = Method(Pov("WeaponAffixes"), "For", profileType, item, typeof(bool), typeof(bool), typeof(Humanoid));
			profileKind = Field(profileType, "Kind", weaponKind);
			profileCombat = Field(profileType, "Combat", combat);
			// The getter of a static property is looked up directly. The ?? throw turns a missing
			// getter into an exception, and the Stats field is then looked up on whatever type
			// that getter returns.
			currentProgress = AccessTools.DeclaredMethod(Pov("Progress"), "get_Current", Type.EmptyTypes) ?? throw new MissingMethodException("PoV Progress.get_Current");
			progressStats = Field(currentProgress.ReturnType, "Stats", statSet);
			extraFlat = Method(mods, "AdditionalFlat", typeof(float), weaponKind, statSet, attackType);
			extraChance = Method(mods, "AdditionalChance", typeof(float), weaponKind, statSet, attackType);
			Type stat = Pov("Stat");
			projectileOf = Method(mods, "Of", typeof(float), statSet, stat, weaponKind);
			discreteCount = Method(Pov("Discrete"), "Count", typeof(int), typeof(float));
			forItem = Method(tooltipType, "ForItem", typeof(UITooltip), typeof(GameObject), item);
			unbind = Method(tooltipType, "Unbind", typeof(void), typeof(UITooltip));
			unpin = Method(tooltipType, "Unpin", typeof(void));
			details = Method(tooltipType, "get_Details", typeof(bool));
			wanted = Method(tooltipType, "get_Wanted", typeof(bool));
			refresh = Method(tooltipType, "RefreshCurrent", typeof(void));
			currentTooltip = Field(typeof(UITooltip), "m_current", typeof(UITooltip));
			hoverTooltip = Field(typeof(UITooltip), "m_hovered", typeof(GameObject));
			modelName = Field(model, "Name", typeof(string));
			modelDesc = Field(model, "Desc", typeof(string));
			modelHint = Field(model, "UseHint", typeof(string));
			modelUnknown = Field(model, "Unknown", typeof(List<string>));
			modelType = Field(model, "TypeWord", typeof(string));
			modelTags = Field(model, "Tags", typeof(string));
			modelAttackTags = Field(model, "AttackTags", typeof(List<string>));
			modelPlus = Field(model, "Plus", typeof(string));
			modelNoRarity = Field(model, "NoRarity", typeof(bool));
			// The tooltip Build patch is installed before ready becomes true, so a throw here is
			// undone by the outer catch.
			Patch(Method(tooltipType, "Build", model, item), nameof(AddSocketDetails));
			ready = true;
			// Optional block: failures only log a warning and leave ready and the tooltip patch in
			// place.
			try
			{
				lineType = Pov("Preview+Line");
				carried = Method(preview, "Carried", typeof(List<ItemDrop.ItemData>));
				fill = Method(preview, "Fill", typeof(void), lineType, item, attackType, statSet, typeof(bool));
				changed = Method(lineType, "get_Changed", typeof(bool));
				// Line is only known at runtime, so the expected List<Line> field type is built
				// with MakeGenericType.
				previewLines = Field(preview, "Lines", typeof(List<>).MakeGenericType(lineType));
				lineName = Field(lineType, "Name", typeof(string));
				lineIcon = Field(lineType, "Icon", typeof(Sprite));
				// Builds the Func<ItemData, bool, StatSet> type matching Preview.Build's third
				// parameter; AddTalentLines receives it as __2.
				Type statsFor = typeof(Func<,,>).MakeGenericType(item, typeof(bool), statSet);
				Patch(Method(preview, "Build", typeof(void), statSet, statSet, statsFor), nameof(AddTalentLines));
				log.LogInfo("VWG Fireball socket tooltip and PoV talent comparison installed.");
			}
			catch (Exception error) { log.LogWarning("VWG native Fireball talent comparison unavailable. " + error.GetBaseException().Message); }
		}
		catch (Exception error)
		{
			// Clears ready and removes any patch already applied, so no half-installed hook stays
			// active.
			ready = false;
			harmony.UnpatchSelf();
			log.LogWarning("VWG Fireball tooltip unavailable. " + error.GetBaseException().Message);
		}
	}

	/// <summary>
	/// DeclaredMethod matches only members declared on owner with exactly these parameter types. A
	/// missing method or a different return type throws MissingMethodException.
	/// </summary>
	private static MethodInfo Method(Type owner, string name, Type result, params Type[] parameters)
	{
		MethodInfo method = AccessTools.DeclaredMethod(owner, name, parameters);
		return method?.ReturnType == result ? method : throw new MissingMethodException(owner.FullName, name);
	}

	/// <summary>
	/// The field type must equal the expected type exactly; a subtype or interface type counts as
	/// missing and throws.
	/// </summary>
	private static FieldInfo Field(Type owner, string name, Type type)
	{
		FieldInfo field = AccessTools.DeclaredField(owner, name);
		return field?.FieldType == type ? field : throw new MissingFieldException(owner.FullName, name);
	}

	/// <summary>
	/// Postfixes are found on this class by name. Their __0, __1, __2 and __result parameters bind
	/// by argument position and to the return value.
	/// </summary>
	private static void Patch(MethodInfo target, string name) => harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FireballSkillPreview), name)));

	/// <summary>
	/// Always drops the previous socket binding first, so at most one socket tooltip exists. Only
	/// staves with a gem get a new one.
	/// </summary>
	internal static void BindSocket(GameObject host, ItemDrop.ItemData weapon, ItemDrop.ItemData gem)
	{
		UnbindSocket();
		if (!ready || gem == null || !MagicStaffFamilies.IsStaff(weapon?.m_dropPrefab?.name)) return;
		socketGem = gem; socketWeapon = weapon;
		// lastBody is reset so the next RefreshSocketTooltip call writes text even if it matches
		// the previous binding's text.
		record = WeaponSockets.ActiveGem(weapon); lastBody = null;
		try
		{
			socketTooltip = (UITooltip)forItem.Invoke(null, new object[] { host, gem });
			// A null tooltip leaves gem and weapon recorded but socketTooltip null, so
			// RefreshSocketTooltip returns straight away.
			if (socketTooltip == null) return;
			socketTooltip.enabled = true;
			// Writes the basic, non-advanced text at once so the tooltip is filled before the
			// first refresh.
			SetFallback(false);
		}
		catch (Exception error) { WarnTooltip(error); }
	}

	internal static void UnbindSocket()
	{
		// Fields are cleared before the old tooltip is unbound, so the socket state is already
		// empty even if unbinding throws.
		UITooltip old = socketTooltip; socketTooltip = null; socketGem = null; socketWeapon = null; record = null;
		Unbind(old);
	}

	/// <summary>
	/// Does not unbind earlier support tooltips. Binding the same tooltip again replaces its gem in
	/// SupportTooltips.
	/// </summary>
	internal static void BindSupport(GameObject host, ItemDrop.ItemData gem)
	{
		if (!ready) return;
		try
		{
			UITooltip tip = (UITooltip)forItem.Invoke(null, new object[] { host, gem });
			if (tip != null)
			{
				SupportTooltips[tip] = gem;
				// Title reads as "name +quality". The body is the static details, a blank line,
				// then the gem description.
				tip.enabled = true; tip.Set($"{gem.m_shared.m_name} +{gem.m_quality}", StaticGemDetails(gem) + "\n\n" + gem.m_shared.m_description);
			}
		}
		catch (Exception error) { WarnTooltip(error); }
	}

	/// <summary>
	/// Chooses the describer by drop prefab name and passes each the rank resolved from quality.
	/// Names not listed go to ExtraGems.SupportTooltip. A null m_dropPrefab throws here, and every
	/// caller catches it.
	/// </summary>
	private static string StaticGemDetails(ItemDrop.ItemData gem)
	{
		return gem.m_dropPrefab!.name switch
		{
			"VWG_GemActiveToxicRain" => ToxicRainAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveTornadoShot" => TornadoShotAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveLightningArrow" => LightningArrowAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveIceShot" => IceShotAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActivePuncture" => PunctureAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveViperStrike" => ViperStrikeAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveFrostBlades" => FrostBladesAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveEtherealKnives" => EtherealKnivesAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveLacerate" => LacerateAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveLightningLance" => SpearLanceAttack.Describe("VWG_GemActiveLightningLance", GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveGlacialLance" => SpearLanceAttack.Describe("VWG_GemActiveGlacialLance", GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveRapidAssault" => RapidAssaultAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveCleave" => CleaveAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveCyclone" => CycloneChannel.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveGroundSlam" => GroundSlamAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			"VWG_GemActiveJumpSlam" => JumpSlamAttack.Describe(GemProgression.Resolve(gem.m_quality).EffectiveRank),
			_ => ExtraGems.SupportTooltip(gem.m_dropPrefab.name, GemProgression.Resolve(gem.m_quality).EffectiveRank)
		};
	}

	/// <summary>
	/// Unbind does not touch the dictionary, so iterating its keys and then clearing is consistent.
	/// </summary>
	internal static void UnbindSupport() { foreach (var tip in SupportTooltips.Keys) Unbind(tip); SupportTooltips.Clear(); }

	/// <summary>
	/// If the tooltip is the one shown, it is unpinned and hidden. Otherwise a hover reference to
	/// its game object is cleared. In both cases it is then unbound and disabled.
	/// </summary>
	private static void Unbind(UITooltip tip)
	{
		if (tip == null) return;
		try
		{
			// Casting to object makes this a plain reference comparison rather than
			// UnityEngine.Object's overloaded equality.
			if ((object)currentTooltip.GetValue(null) == tip) { unpin.Invoke(null, null); UITooltip.HideTooltip(); }
			else if (hoverTooltip.GetValue(null) == tip.gameObject) hoverTooltip.SetValue(null, null);
			unbind.Invoke(null, new object[] { tip }); tip.enabled = false;
		}
		catch (Exception error) { WarnTooltip(error); }
	}

	/// <summary>
	/// Works only while the socket tooltip is the current one, and unbinds if the weapon's active
	/// gem record changed.
	/// </summary>
	internal static void RefreshSocketTooltip()
	{
		if (socketTooltip == null || currentTooltip.GetValue(null) != socketTooltip) return;
		if (WeaponSockets.ActiveGem(socketWeapon) != record) { UnbindSocket(); return; }
		try
		{
			bool advanced = (bool)details.Invoke(null, null);
			// Throttle example: a rebuild at time 10.0 sets nextRefresh to 10.5. A call at 10.2
			// returns early unless the details flag flipped, in which case it rebuilds at once.
			if (advanced == lastAdvanced && Time.unscaledTime < nextRefresh) return;
			lastAdvanced = advanced; nextRefresh = Time.unscaledTime + .5f;
			string body = string.Join("\n", Describe(advanced));
			// Identical text is not written again, which avoids needless tooltip updates.
			if (body == lastBody) return;
			lastBody = body;
			// When the tooltip module reports Wanted, it is asked to refresh its current view;
			// otherwise the title and body are set directly.
			if ((bool)wanted.Invoke(null, null)) refresh.Invoke(null, null);
			else socketTooltip.Set($"{SkillName(socketGem)} +{socketGem.m_quality}", body);
		}
		catch (Exception error) { WarnTooltip(error); }
	}

	/// <summary>
	/// Requires socketTooltip and socketGem to be set; BindSocket calls it only after both are.
	/// </summary>
	private static void SetFallback(bool advanced) => socketTooltip.Set($"{SkillName(socketGem)} +{socketGem.m_quality}", string.Join("\n", Describe(advanced)));

	/// <summary>
	/// Postfix on the tooltip's Build(ItemData). Support gems and the listed active gems get static
	/// rank details and return early. Any other item changes the model only when it is the bound
	/// socket gem, which gets live rows from Describe.
	/// </summary>
	private static void AddSocketDetails(ItemDrop.ItemData __0, object __result)
	{
		// gemKind is set only when TryGet succeeds, and the && order keeps every later use
		// behind that check.
		if (__result != null && SocketGemKinds.TryGet(__0?.m_dropPrefab?.name, out SocketGemKind gemKind) && (gemKind == SocketGemKind.Support || __0.m_dropPrefab!.name == "VWG_GemActiveCleave" || __0.m_dropPrefab!.name == "VWG_GemActiveCyclone" || __0.m_dropPrefab!.name == "VWG_GemActiveGroundSlam" || __0.m_dropPrefab!.name == "VWG_GemActiveJumpSlam" || __0.m_dropPrefab!.name == "VWG_GemActiveToxicRain" || __0.m_dropPrefab!.name == "VWG_GemActiveTornadoShot" || __0.m_dropPrefab!.name == "VWG_GemActiveLightningArrow" || __0.m_dropPrefab!.name == "VWG_GemActiveIceShot" || __0.m_dropPrefab!.name == "VWG_GemActivePuncture" || __0.m_dropPrefab!.name == "VWG_GemActiveViperStrike" || __0.m_dropPrefab!.name == "VWG_GemActiveFrostBlades" || __0.m_dropPrefab!.name == "VWG_GemActiveRapidAssault" || SpearLanceAttack.IsWeaponProjectile(__0.m_dropPrefab!.name) || __0.m_dropPrefab!.name == "VWG_GemActiveLacerate"))
		{
			try
			{
				modelName.SetValue(__result, __0.m_shared.m_name);
				modelPlus.SetValue(__result, $" +{__0.m_quality}");
				modelType.SetValue(__result, gemKind == SocketGemKind.Support ? "Support Gem" : "Active Skill Gem");
				modelNoRarity.SetValue(__result, true);
				modelTags.SetValue(__result, "");
				((List<string>)modelAttackTags.GetValue(__result)).Clear();
				// The description is kept only for gems currently bound through BindSupport and
				// blanked for all others.
				modelDesc.SetValue(__result, SupportTooltips.ContainsValue(__0) ? __0.m_shared.m_description : "");
				modelHint.SetValue(__result, "");
				List<string> rows = (List<string>)modelUnknown.GetValue(__result);
				// Each newline-separated line of the static details becomes its own row.
				rows.Clear(); rows.AddRange(StaticGemDetails(__0).Split('\n'));
			}
			catch (Exception error) { WarnTooltip(error); }
			return;
		}
		// The bound socket gem is matched by reference, so an equal but separate item instance is
		// not rewritten.
		if (__result == null || socketGem == null || __0 != socketGem) return;
		try
		{
			List<string> rows = Describe((bool)details.Invoke(null, null));
			modelName.SetValue(__result, SkillName(socketGem));
			modelPlus.SetValue(__result, $" +{socketGem.m_quality}");
			modelType.SetValue(__result, "Active Skill Gem");
			modelNoRarity.SetValue(__result, true);
			// Tags come from the gem's spell element, for example "Fire, Spell, Projectile".
			modelTags.SetValue(__result, $"{SocketGemKinds.Find(socketGem.m_dropPrefab!.name).Spell.Element}, Spell, Projectile");
			((List<string>)modelAttackTags.GetValue(__result)).Clear();
			modelDesc.SetValue(__result, ""); modelHint.SetValue(__result, "");
			List<string> target = (List<string>)modelUnknown.GetValue(__result);
			target.Clear(); target.AddRange(rows);
		}
		catch (Exception error) { WarnTooltip(error); }
	}

	/// <summary>
	/// Needs socketGem and socketWeapon to be bound. Supports linked on the weapon are resolved
	/// once and passed both to the preview attack and to Evaluate. CurrentStats may return null,
	/// which Evaluate handles.
	/// </summary>
	private static List<string> Describe(bool advanced)
	{
		Player player = Player.m_localPlayer;
		bool equipped = IsSelectedWeaponEquipped(player, socketWeapon);
		string gemPrefab = socketGem!.m_dropPrefab!.name;
		ResolvedSupports linked = ResolvedSupports.Resolve(socketWeapon, gemPrefab, null);
		return Evaluate(player, socketWeapon!, socketGem, FireballSpell.CreatePreviewAttack(GemProgression.Resolve(socketGem.m_quality).EffectiveRank, gemPrefab, linked), CurrentStats(), advanced, equipped, linked);
	}

	// Count hidden weapons (for example while a torch is in hand) as equipped so their socket supports still apply.
	private static bool IsSelectedWeaponEquipped(Player player, ItemDrop.ItemData selected)
	{
		// The item must be in the player's inventory before any equip check counts.
		if (player == null || selected == null || player.GetInventory()?.ContainsItem(selected) != true) return false;
		if (player.GetCurrentWeapon() == selected || player.IsItemEquiped(selected)) return true;
		// Hidden hand slots count as equipped, per the comment above.
		return hiddenRight(player) == selected || hiddenLeft(player) == selected;
	}

	/// <summary>
	/// Returns null when there is no current progress, which Evaluate treats as unavailable
	/// modifiers.
	/// </summary>
	private static object CurrentStats() { object progress = currentProgress.Invoke(null, null); return progress == null ? null : progressStats.GetValue(progress); }
	private static string SkillName(ItemDrop.ItemData gem) => SocketGemKinds.Find(gem.m_dropPrefab!.name).Name;

	/// <summary>
	/// The stat name is parsed into the enum type of ProjectileMods.Of's second parameter. An
	/// unknown name throws ArgumentException, which the callers' catch blocks absorb.
	/// </summary>
	private static float StatValue(object stats, object kind, string name) => (float)projectileOf.Invoke(null, new object[] { stats, Enum.Parse(projectileOf.GetParameters()[1].ParameterType, name), kind });

	/// <summary>
	/// Rows start with a tag line and a blank line, then base damage for each element above zero.
	/// Without an equipped staff, an attack or stats, it stops with the base Eitr cost and a
	/// message. Otherwise it adds estimates. Basic mode ends with the ALT hint, and advanced mode
	/// adds supports, casting and projectile figures.
	/// </summary>
	private static List<string> Evaluate(Player player, ItemDrop.ItemData weapon, ItemDrop.ItemData gem, Attack attack, object stats, bool advanced, bool equipped, ResolvedSupports linked)
	{
		int gemRank = GemProgression.Resolve(gem.m_quality).EffectiveRank;
		string gemPrefab = gem.m_dropPrefab!.name;
		int baseEitr = SocketGemKinds.ActiveRank(gemPrefab, gemRank).Cost;
		SpellElement element = SocketGemKinds.Find(gemPrefab).Spell.Element;
		HitData.DamageTypes baseDamage = ExtraGems.BaseDamage(gemPrefab, gemRank, linked);
		List<string> rows = new() { element == SpellElement.Fire ? SkillTags : $"{element} · Spell · Projectile", "" };
		if (baseDamage.m_frost > 0f) rows.Add($"Base Cold Damage: {baseDamage.m_frost:0.##}");
		if (baseDamage.m_fire > 0f) rows.Add($"Base Fire Damage: {baseDamage.m_fire:0.##}");
		if (baseDamage.m_lightning > 0f) rows.Add($"Base Lightning Damage: {baseDamage.m_lightning:0.##}");
		// The message depends on equipped: an unequipped staff asks to be equipped, and an
		// equipped one reports missing modifiers.
		if (!equipped || attack == null || stats == null) { rows.Add($"Base Eitr Cost: {baseEitr}"); rows.Add(equipped ? "Current skill modifiers are unavailable." : "Equip this staff to see current modifiers."); return rows; }
		HitData.DamageTypes pipelineBase = ExtraGems.PipelineBase(gemPrefab, gemRank, linked);
		// Damage is estimated on a preview item carrying the gem's attack and pipeline base,
		// inside FrostBladesConversion.Preview for the linked supports.
		ItemDrop.ItemData view = PreviewItem(weapon, attack, pipelineBase, linked);
		HitData.DamageTypes previewDamage = FrostBladesConversion.Preview(linked, () =>
			(HitData.DamageTypes)typed.Invoke(null, new object[] { view, stats, attack, pipelineBase }));
		rows.Add($"Eitr Cost: {attack.GetAttackEitr(player, view):0.##}");
		// Each estimate is scaled by the projectile damage factor. For example, 40 preview fire
		// damage with a factor of 0.75 shows "30".
		if (baseDamage.m_frost > 0f) rows.Add($"Estimated Cold Damage: {previewDamage.m_frost * linked.ProjectileDamageFactor:0.##}");
		if (baseDamage.m_fire > 0f) rows.Add($"Estimated Fire Damage: {previewDamage.m_fire * linked.ProjectileDamageFactor:0.##}");
		if (baseDamage.m_lightning > 0f) rows.Add($"Estimated Lightning Damage: {previewDamage.m_lightning * linked.ProjectileDamageFactor:0.##}");
		if (advanced && linked.Linked != null)
		foreach ((SocketGemKinds.Definition definition, int rank) in linked.Linked) rows.Add($"Linked Support: {definition.Name} +{rank}");
		if (!advanced) { rows.Add(""); rows.Add("Hold ALT for advanced skill details."); return rows; }
		rows.Add($"Base Eitr Cost: {baseEitr}");
		object profile = profileOf.Invoke(null, new object[] { weapon, true, false, player });
		object kind = profileKind.GetValue(profile), combat = profileCombat.GetValue(profile);
		// The combat category is compared by enum name. Non-spell profiles stop after the base
		// Eitr cost.
		if (combat.ToString() != "Spell") return rows;
		float speed = (float)swingFactor.Invoke(null, new object[] { player, stats, view, profile, combat, false, true, false, false });
		// The argument arrays are kept so ref/out results can be read back. Swing's bool slot
		// starts false, and Crit writes the chance and multiplier into critArgs[2] and [3].
		object[] swingArgs = { view, stats, false, attack }; float cadence = (float)swing.Invoke(null, swingArgs);
		object[] critArgs = { view, stats, 0f, 0f, attack }; crit.Invoke(null, critArgs);
		rows.Add(""); rows.Add($"Cast Speed: ×{speed:0.##}");
		// Cadence is seconds per cast, so 0.8 shows 1.25 casts per second. Zero or less is skipped
		// to avoid dividing by zero.
		if (cadence > 0f) rows.Add($"Estimated Casts/s: {1f / cadence:0.##}");
		// P1 prints the fraction as a percentage with one decimal, so 0.125 prints as 12.5 with a
		// percent sign.
		rows.Add($"Critical Chance: {(float)critArgs[2]:P1}");
		if ((float)critArgs[2] > 0f) rows.Add($"Critical Multiplier: ×{(float)critArgs[3]:0.##}");
		rows.Add("");
		float flat = (float)extraFlat.Invoke(null, new object[] { kind, stats, attack });
		float chance = (float)extraChance.Invoke(null, new object[] { kind, stats, attack });
		AddCounts(rows, "Projectiles", attack.m_projectiles, flat, chance, "Additional Projectile");
		if (linked.ExtraProjectiles > 0 && !FireballSpell.MultipleProjectilesReady) rows.Add("Multiple Projectiles Support integration unavailable.");
		if (linked.CastSpeed > 0f && !FireballSpell.CastSpeedReady) rows.Add("Faster Casting Support integration unavailable.");
		if (linked.Chains > 0 && !SpellChains.Ready) rows.Add("Chain Support integration unavailable.");
		// Support chains add to the count only when SpellChains.Ready; the tree's flat and chance
		// chain stats are always included.
		AddCounts(rows, "Additional Chains", SpellChains.Ready ? linked.Chains : 0, StatValue(stats, kind, "ProjectileChain"), StatValue(stats, kind, "ProjectileChainChance"), "Additional Chain");
		if (linked.Pierces > 0 && !SpellChains.PierceReady) rows.Add("Pierce Support integration unavailable.");
		AddCounts(rows, "Additional Pierces", SpellChains.PierceReady ? linked.Pierces : 0, 0f, 0f, "Additional Pierce");
		if (linked.ProjectileSpeed > 0f && !SpellChains.SpeedReady) rows.Add("Faster Projectiles Support integration unavailable.");
		// The support's projectile speed is added only when SpellChains.SpeedReady. The format
		// prints a signed percentage, so 0.15 shows "+15%".
		float speedMod = StatValue(stats, kind, "ProjectileSpeedPct") + (SpellChains.SpeedReady ? linked.ProjectileSpeed : 0f);
		if (speedMod != 0f) rows.Add($"Projectile Speed Modifier: {speedMod:+0.##%;-0.##%}");
		return rows;
	}

	/// <summary>
	/// Chance above 1 is split into whole guaranteed counts and a leftover. For example, baseline 1
	/// with chance 1.3 gives whole 1, guaranteed 2 plus Discrete.Count(flat), and about 30% left.
	/// Negative chance is clamped to 0.
	/// </summary>
	private static void AddCounts(List<string> rows, string label, int baseline, float flat, float chance, string chanceLabel)
	{
		int whole = Mathf.FloorToInt(Mathf.Max(0f, chance));
		int guaranteed = baseline + whole + (int)discreteCount.Invoke(null, new object[] { flat });
		float remainder = Mathf.Max(0f, chance) - whole;
		if (guaranteed > 0) rows.Add($"{label}: {guaranteed} guaranteed");
		if (remainder > 0f) rows.Add($"{chanceLabel} Chance: {remainder:P1}");
	}

	/// <summary>
	/// Clones the weapon and gives it its own shallow copy of shared data, so the preview attack
	/// and damages do not alter the original shared object. Per-level damages are zeroed so the
	/// item's quality adds nothing on top of the supplied base.
	/// </summary>
	private static ItemDrop.ItemData PreviewItem(ItemDrop.ItemData weapon, Attack attack, HitData.DamageTypes baseDamage, ResolvedSupports supports)
	{
		ItemDrop.ItemData view = weapon.Clone();
		ItemDrop.ItemData.SharedData data = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(weapon.m_shared, null);
		view.m_shared = data; data.m_attack = attack; data.m_damages = baseDamage;
		FireballSpell.RegisterPreviewWeapon(view, supports);
		data.m_damagesPerLevel = default;
		return view;
	}

	// Native PoV inventory comparison, run on a temporary weapon clone that carries the socketed gem.
	private static void AddTalentLines(object __0, object __1, Delegate __2)
	{
		if (Player.m_localPlayer == null || __0 == null || __1 == null) return;
		try
		{
			// The HashSet removes the current weapon if the carried list already holds it.
			HashSet<ItemDrop.ItemData> owned = new((List<ItemDrop.ItemData>)carried.Invoke(null, null));
			ItemDrop.ItemData current = Player.m_localPlayer.GetCurrentWeapon();
			if (current != null) owned.Add(current);
			IList lines = (IList)previewLines.GetValue(null);
			foreach (ItemDrop.ItemData weapon in owned)
			{
				// This local shadows the static socket record; only the weapon being iterated is
				// read.
				string record = WeaponSockets.ActiveGem(weapon);
				if (record == null || !MagicStaffFamilies.IsStaff(weapon?.m_dropPrefab?.name)) continue;
				ItemDrop.ItemData gem;
				// A gem record that cannot be restored skips that weapon instead of aborting the
				// loop.
				try { gem = WeaponSocketWindow.RestoreGem(record); }
				catch (Exception) { continue; }
				if (!ExtraGems.Active(gem?.m_dropPrefab?.name)) continue;
				ResolvedSupports supports = ResolvedSupports.Resolve(weapon, gem.m_dropPrefab!.name, null);
				Attack attack = FireballSpell.CreatePreviewAttack(GemProgression.Resolve(gem.m_quality).EffectiveRank, gem.m_dropPrefab!.name, supports);
				if (attack == null) continue;
				ItemDrop.ItemData view = PreviewItem(weapon, attack, ExtraGems.PipelineBase(gem.m_dropPrefab!.name, GemProgression.Resolve(gem.m_quality).EffectiveRank, supports), supports);
				// With the delegate, stats are computed for this weapon with false for before and
				// true for after. Without it, the two stat sets passed to Build are used.
				object before = __2?.DynamicInvoke(weapon, false) ?? __0, after = __2?.DynamicInvoke(weapon, true) ?? __1;
				// The true argument permits a non-public constructor for the Line type.
				object line = Activator.CreateInstance(lineType, true);
				lineName.SetValue(line, $"{SkillName(gem)} +{gem.m_quality} · {Localization.instance.Localize(weapon.m_shared.m_name)}");
				lineIcon.SetValue(line, gem.GetIcon());
				// Both fills run inside the conversion preview, so the before (true) and after
				// (false) passes see the same linked-support state.
				FrostBladesConversion.Preview(supports, () =>
				{
					fill.Invoke(null, new object[] { line, view, attack, before, true });
					fill.Invoke(null, new object[] { line, view, attack, after, false });
					return true;
				});
				if ((bool)changed.Invoke(line, null)) lines.Add(line);
			}
		}
		catch (Exception error)
		{
			// Only the first comparison failure is logged; the flag silences later ones.
			if (!warnedTree) log.LogWarning("VWG Fireball talent comparison failed. " + error.GetBaseException().Message);
			warnedTree = true;
		}
	}

	/// <summary>
	/// Logs only the first socket tooltip failure; later exceptions are swallowed without a
	/// message.
	/// </summary>
	private static void WarnTooltip(Exception error)
	{
		if (!warnedTooltip) log.LogWarning("VWG Fireball socket tooltip failed. " + error.GetBaseException().Message);
		warnedTooltip = true;
	}
}
