/*
 * Registers a replacement implicit modifier for each staff family in the PassiveTree.Implicits
 * registry of a separately loaded assembly, working through reflection, and builds each grant
 * delegate with expression trees. Register walks five families and skips any that are already done
 * or whose base prefabs are not loaded yet. It calls RegisterFamily, which checks the registry's
 * shape, snapshots each base's list, adds one shared definition and then strips the earlier
 * entries, restoring the snapshot on any failure. The Done and Warned sets are static, so later
 * calls retry only unfinished families. The same source also holds melee weapon classification
 * checks and an uncut support gem blank whose item data can stand in for a reward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace ValheimWeaponGems;
internal static class MagicStaffImplicits
{
    private const System.Reflection.BindingFlags Members = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

    /// <summary>
    /// Compiles a Func&lt;int, Mod&gt; at runtime, because Mod is only known through reflection.
    /// Blood maps to CritChance, Link to EitrCostPct and every other family to DamagePct. The roll
    /// is divided by 100, or by -100 for Link, so a roll of 15 gives 0.15 for Frost and -0.15 for
    /// Link.
    /// </summary>
    internal static Delegate CreateGrant(System.Reflection.Assembly pov, string family)
    {
        Type stat = pov.GetType("PassiveTree.Stat", true), form = pov.GetType("PassiveTree.Form", true), subject = pov.GetType("PassiveTree.Subject", true), mod = pov.GetType("PassiveTree.Mod", true);
        string statName = family == "Blood" ? "CritChance" : family == "Link" ? "EitrCostPct" : "DamagePct";
        System.Linq.Expressions.ParameterExpression roll = System.Linq.Expressions.Expression.Parameter(typeof(int), "roll");
        System.Linq.Expressions.Expression amount = System.Linq.Expressions.Expression.Divide(System.Linq.Expressions.Expression.Convert(roll, typeof(float)), System.Linq.Expressions.Expression.Constant(family == "Link" ? -100f : 100f));
        System.Reflection.ConstructorInfo ctor = mod.GetConstructor([stat, typeof(float), typeof(bool)]);
        // Link uses form Native and the rest use Inc. Enum.Parse throws when the enum lacks the
        // named member, and Register reports that as a failure.
        List<System.Linq.Expressions.MemberBinding> bindings = [System.Linq.Expressions.Expression.Bind(mod.GetField("Form"), System.Linq.Expressions.Expression.Constant(Enum.Parse(form, family == "Link" ? "Native" : "Inc"), form))];
        // Only the damage families restrict the mod with Overs, a one-element Subject array parsed
        // from the family name, so Subject must contain Frost, Lightning and Poison.
        if (family != "Blood" && family != "Link") bindings.Add(System.Linq.Expressions.Expression.Bind(mod.GetField("Overs"), System.Linq.Expressions.Expression.NewArrayInit(subject, System.Linq.Expressions.Expression.Constant(Enum.Parse(subject, family), subject))));
        System.Linq.Expressions.Expression body = System.Linq.Expressions.Expression.MemberInit(System.Linq.Expressions.Expression.New(ctor, System.Linq.Expressions.Expression.Constant(Enum.Parse(stat, statName), stat), amount, System.Linq.Expressions.Expression.Constant(false)), bindings);
        // The delegate type is built as Func<int, Mod> so that it matches the Grants field type
        // that RegisterFamily requires.
        return System.Linq.Expressions.Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(int), mod), body, roll).Compile();
    }

    /// <summary>
    /// Can be called repeatedly. A family that is skipped or fails stays out of Done and is
    /// attempted again on the next call.
    /// </summary>
    internal static void Register(ObjectDB db, BepInEx.Logging.ManualLogSource log)
    {
        foreach (string family in new[] { "Frost", "Lightning", "Poison", "Blood", "Link" })
        {
            if (Done.Contains(family)) continue;
            MagicStaffFamilies.Base[] entries = MagicStaffFamilies.Definitions.Where(b => b.Family == family).ToArray();
            // A family is deferred while any of its base prefabs lacks ItemDrop shared data.
            if (entries.Any(b => db.GetItemPrefab(b.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared == null)) continue;
            // stage is passed by ref so that the warning names the last step reached before an
            // exception.
            string stage = "binding native registry";
            try
            {
                RegisterFamily(Plugin.PovAssembly, family, entries, ref stage);
                Done.Add(family);
                log.LogInfo($"VWG {family}: seven native implicit registrations verified; prefab-bound ranges, native persistence/reroll.");
            }
            catch (Exception ex) { string warning = $"VWG {family} implicits failed at {stage}: {ex.GetBaseException().Message}"; if (Warned.Add(warning)) log.LogWarning(warning); }
        }
    }

    /// <summary>
    /// Families whose registration completed and verified; these are never redone.
    /// </summary>
    private static readonly HashSet<string> Done = [];
    /// <summary>
    /// Warning texts already logged, so a repeated identical failure is logged only once.
    /// </summary>
    private static readonly HashSet<string> Warned = [];
    private static void RegisterFamily(System.Reflection.Assembly pov, string family, MagicStaffFamilies.Base[] entries, ref string stage)
    {
        Type Type(string n) => pov.GetType($"PassiveTree.{n}", true);
        // The lists in the bases dictionary hold (Def, int, int) tuples, read below as definition,
        // min and max.
        Type defType = Type("Implicits+Def"), modType = Type("Mod"), tupleType = typeof(ValueTuple<,,>).MakeGenericType(defType, typeof(int), typeof(int));
        System.Collections.IDictionary bases = (System.Collections.IDictionary)Type("Implicits").GetField("bases", Members).GetValue(null);
        System.Reflection.MethodInfo register = Type("Implicits").GetMethod("Register", Members, null, [typeof(string), defType, typeof(int), typeof(int)], null);
        System.Reflection.FieldInfo idField = defType.GetField("Id", Members), grantsField = defType.GetField("Grants", Members), textField = defType.GetField("Text", Members);
        System.Reflection.FieldInfo defField = tupleType.GetField("Item1"), minField = tupleType.GetField("Item2"), maxField = tupleType.GetField("Item3");
        // The contract is checked before anything is mutated, so a mismatch leaves the registry
        // untouched.
        if (register?.ReturnType != typeof(void) || grantsField?.FieldType != typeof(Func<,>).MakeGenericType(typeof(int), modType) || idField == null || textField == null) throw new MissingMemberException("Unexpected native implicit definition/registration contract");
        // Forces these static constructors to run now, so their initialization cannot happen
        // later, after the snapshot and replacement below.
        foreach (string name in new[] { "Belts", "Rings", "JewelImplicits", "StaffImplicits", "BaseImplicits" }) System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(Type(name).TypeHandle);
        // A single Def instance is shared by every base in the family; the ranges differ per base
        // through Register's min and max.
        object def = Activator.CreateInstance(defType, true);
        // For example, Frost gives "valheimweapongems-frost-implicit".
        string id = "valheimweapongems-" + family.ToLowerInvariant() + "-implicit";
        // The doubled braces keep the {0} placeholder, so Frost yields "{0}% increased Frost
        // Damage".
        idField.SetValue(def, id); textField.SetValue(def, family == "Blood" ? "{0}% increased Critical Strike Chance" : family == "Link" ? "{0}% reduced Eitr Cost" : $"{{0}}% increased {family} Damage"); grantsField.SetValue(def, CreateGrant(pov, family));
        // A null snapshot marks a base that had no list, so rollback removes that key instead of
        // refilling it.
        Dictionary<string, object[]?> originals = [];
        foreach (MagicStaffFamilies.Base entry in entries)
        {
            // This uses ObjectDB.instance rather than the db passed to Register; when no prefab is
            // found, the stack check is skipped.
            ItemDrop.ItemData.SharedData validated = ObjectDB.instance?.GetItemPrefab(entry.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (validated != null && validated.m_maxStackSize != 1) throw new InvalidOperationException($"{entry.Id} must not stack");
            System.Collections.IList active = (System.Collections.IList)bases[entry.Id]; originals[entry.Id] = active is null ? null : active.Cast<object>().ToArray();
            // A base that already has entries is touched only if it is flagged Existing and every
            // entry's Def Id starts with "base-" or equals "staff-shotgun". All bases are
            // validated before any registration begins.
            if (active?.Count > 0 && (!entry.Existing || active.Cast<object>().Any(r => !((string)idField.GetValue(defField.GetValue(r))).StartsWith("base-", StringComparison.Ordinal) && (string)idField.GetValue(defField.GetValue(r)) != "staff-shotgun"))) throw new InvalidOperationException($"{entry.Id} contains an unexpected third-party implicit; left unchanged");
        }
        // Any exception rolls back every snapshotted base, including those already replaced, then
        // rethrows so that Register logs the stage.
        try
        {
            foreach (MagicStaffFamilies.Base entry in entries)
            {
                stage = "registering replacement for " + entry.Id;
                // Requires Min of 0 or more and Max of at least Min; 5..5 passes and 10..5 fails.
                if (entry.Min < 0 || entry.Max < entry.Min) throw new InvalidOperationException("Invalid prefab implicit range");
                register.Invoke(null, [entry.Id, def, entry.Min, entry.Max]);
                System.Collections.IList active = (System.Collections.IList)bases[entry.Id]; object[] replaced = originals[entry.Id] ?? Array.Empty<object>();
                // After the native Register call, the list must have grown by exactly one and
                // contain exactly one tuple with this def, min and max, with all original tuples
                // still present.
                if (active.Count != replaced.Length + 1 || active.Cast<object>().Count(r => defField.GetValue(r) == def && Equals(minField.GetValue(r), entry.Min) && Equals(maxField.GetValue(r), entry.Max)) != 1 || replaced.Any(r => !active.Contains(r))) throw new InvalidOperationException("Replacement not verified alongside original registrations");
                // The originals are then removed, and the list must hold only the new tuple.
                foreach (object original in replaced) active.Remove(original); if (active.Count != 1 || active[0] is var finalEntry && (defField.GetValue(finalEntry) != def || !Equals(minField.GetValue(finalEntry), entry.Min) || !Equals(maxField.GetValue(finalEntry), entry.Max))) throw new InvalidOperationException("Final native registration mismatch");
            }
        }
        catch { foreach (KeyValuePair<string, object[]?> restore in originals) if (restore.Value is null) bases.Remove(restore.Key); else { System.Collections.IList active = (System.Collections.IList)bases[restore.Key]; active.Clear(); foreach (object replaced in restore.Value) active.Add(replaced); } throw; }
    }
}

internal static class MeleeGemWeapons
{
    /// <summary>
    /// True for compatible weapons that use no ammo and consume no item, classed as Sword, Axe,
    /// Club, Sledge, HeavyClub or Polearm. A Special weapon also qualifies when its skill is Swords
    /// or Axes.
    /// </summary>
    internal static bool Cyclone(ItemDrop.ItemData item)
    {
        if (!WeaponSockets.Compatible(item) || !string.IsNullOrWhiteSpace(item.m_shared.m_ammoType) || (item.m_shared.m_attack?.m_consumeItem ?? false)) return false;
        WeaponFamilies.Family family = WeaponFamilies.Classify(item, item.m_dropPrefab.name, null).Family;
        if (family == WeaponFamilies.Family.Sword || family == WeaponFamilies.Family.Axe || family == WeaponFamilies.Family.Club || family == WeaponFamilies.Family.Sledge || family == WeaponFamilies.Family.HeavyClub || family == WeaponFamilies.Family.Polearm) return true;
        if (family != WeaponFamilies.Family.Special) return false;
        Skills.SkillType skill = item.m_shared.m_skillType;
        return skill == Skills.SkillType.Swords || skill == Skills.SkillType.Axes;
    }

    /// <summary>
    /// Requires the Clubs skill, no ammo and a two-handed grip, plus either the Sledge or HeavyClub
    /// family or a primary or secondary attack that is a single sledge-swing area attack.
    /// </summary>
    internal static bool HeavyBlunt(ItemDrop.ItemData item)
    {
        if (!WeaponSockets.Compatible(item) || item.m_shared.m_skillType != Skills.SkillType.Clubs || !string.IsNullOrWhiteSpace(item.m_shared.m_ammoType)) return false;
        WeaponFamilies.Profile profile = WeaponFamilies.Classify(item, item.m_dropPrefab.name, null);
        return profile.Grip == WeaponFamilies.Grip.TwoHanded && (profile.Family == WeaponFamilies.Family.Sledge || profile.Family == WeaponFamilies.Family.HeavyClub || IsGroundSlam(item.m_shared.m_attack) || IsGroundSlam(item.m_shared.m_secondaryAttack));
    }

    internal static bool IsGroundSlam(Attack attack) => IsSingleArea(attack, "swing_sledge");
    /// <summary>
    /// A null attack fails the pattern. A match needs an Area attack with at most one chain level
    /// and one random animation, no looping or per-burst usage, a positive ray width, no
    /// consumption or reload, and the given animation.
    /// </summary>
    internal static bool IsSingleArea(Attack attack, string trigger) => attack is { m_attackType: Attack.AttackType.Area, m_attackAnimation: var animation, m_attackChainLevels: <= 1, m_attackRandomAnimations: <= 1, m_loopingAttack: false, m_perBurstResourceUsage: false, m_attackRayWidth: > 0, m_consumeItem: false, m_requiresReload: false } && animation == trigger;
}

internal static class MultipleProjectiles
{
    internal const string PrefabId = "VWG_GemSupportMultipleProjectiles", BlankId = "VWG_GemUncutSupport", NativeBlank = "PT_GemUncutSupport";
    /// <summary>
    /// Both the blank and the multiple-projectiles gem must be registered.
    /// </summary>
    internal static bool Ready => GemItemFactory.Registered(BlankId) != null && GemItemFactory.Registered(PrefabId) != null;

    internal static void Register(ObjectDB db, ZNetScene scene)
    {
        // Returns without effect when the database or the native blank prefab is missing, so a
        // later call can complete it.
        if (db == null) return; GameObject blank = db.GetItemPrefab(NativeBlank); if (blank == null) return;
        GemItemFactory.Register(db, scene, blank, BlankId, "Uncut Support Gem", "Cut this blank into a rank-matched Support Gem.", GemProgression.NaturalMax, 20, null);
    }
    internal static ItemDrop.ItemData ReplaceReward(ItemDrop.ItemData reward)
    {
        // Registered(BlankId) is dereferenced directly, so the blank must already be registered.
        ItemDrop.ItemData replacement = GemItemFactory.Registered(BlankId).GetComponent<ItemDrop>().m_itemData.Clone();
        replacement.m_quality = reward.m_quality; replacement.m_stack = reward.m_stack; replacement.m_worldLevel = reward.m_worldLevel; return replacement;
    }
}
