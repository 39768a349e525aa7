/*
 * Registers a console command that writes a plain-text report and a CSV of every weapon-like item
 * registered in ObjectDB, but only when the running BepInEx config folder matches one fixed
 * profile path. Export walks the item prefabs with duplicates removed, classifies each one through
 * WeaponFamilies and checks it for socket eligibility. It then asks Gems for one row per gem,
 * giving compatibility, a donor animation and whether routing would pass at rank 1. The source
 * column draws on two lookups built once per export: prefabs held in another plugin's item
 * registry, read by reflection, and weapon prefab names parsed from the game's streaming-assets
 * manifest. Counts per family and grip build up during the walk and are appended as a coverage
 * summary before both files are written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
internal static class WeaponCatalogueDiagnostics
{
    /// <summary>
    /// Header of the CSV. Each data row built in Export supplies its values in exactly this order,
    /// so adding or reordering a column means changing both places.
    /// </summary>
    private static readonly string[] Columns = {
        "Prefab","Source evidence","Display name","Item type","Skill","Skill ID","Nominal grip","Proposed family",
        "Classification evidence","Current sockets","Universal prefab check","Live tested","Ammo","Primary","Secondary",
        "Special mechanics","Active gem","Compatible","Donor","Route ready","Reason"
    };

    internal static void Initialize(ManualLogSource log)
    {
        string allowed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "com.kesomannen.gale", "valheim", "profiles", "Valheim POV TEST", "BepInEx");
        // Compares the full config path, ignoring case, with the fixed profile's config folder. On
        // any other profile the command is never registered, so it does not appear in the console
        // at all.
        if (!string.Equals(Path.GetFullPath(BepInEx.Paths.ConfigPath), Path.Combine(allowed, "config"), StringComparison.OrdinalIgnoreCase)) return;
        new Terminal.ConsoleCommand("vwg_weapon_catalogue", "Export live VWG weapon diagnostics for Valheim POV TEST.", _ => {
            // The export reads ObjectDB, ZNetScene and the local player, so it refuses to run
            // before a world and character are loaded rather than failing part way through.
            if (!Player.m_localPlayer || !ObjectDB.instance || !ZNetScene.instance) { log.LogInfo("VWG weapon catalogue: enter a world and wait for your character to load first."); return; }
            // Failures are logged with the innermost exception message instead of being rethrown,
            // so an IO or reflection error does not escape the console command.
            try { string directory = Path.Combine(allowed, "diagnostics", "ValheimWeaponGems"); Export(directory); log.LogInfo("VWG weapon catalogue written to " + directory + "."); }
            catch (Exception error) { log.LogWarning("VWG weapon catalogue export failed: " + error.GetBaseException().Message); }
        });
    }

    private static void Export(string directory)
    {
        HashSet<GameObject> genuineWarfare = WarfarePrefabs();
        HashSet<string> vanilla = VanillaWeaponAssets();
        StringBuilder csv = new StringBuilder(), text = new StringBuilder();
        csv.AppendLine(string.Join(",", Columns.Select(Csv)));
        text.AppendLine("VWG live weapon catalogue (observation only)");
        // Looks up the plugin info with the dictionary indexer. If that GUID is not loaded the
        // indexer throws, and the whole export ends in the logged warning.
        text.AppendLine(string.Format("PoV {0}", Chainloader.PluginInfos[Plugin.PovGuid].Metadata.Version));
        text.AppendLine("Observed fields are registered ObjectDB item data. Grip/family and proposed sockets are classifier results.");
        text.AppendLine("Route ready models a compatible gem at rank 1 on the registered definition. It is not a cast test.");
        text.AppendLine("Live tested records prior confirmed coverage only. Exact source is unknown unless backed by registration evidence.");
        text.AppendLine("Current sockets evaluates the existing predicate on registered ItemData; the prefab reference can differ on inventory instances.");
        // Keyed by "Family/Grip". Each tuple counts the items in that bucket: in total, passing
        // the current socket predicate, passing the universal prefab check, with at least one
        // compatible gem, and with at least one route-ready gem.
        var coverage = new Dictionary<string, (int Total,int Current,int Universal,int Compatible,int Ready)>();
        // Null entries are skipped, and of several prefabs sharing a name only the first
        // registration is kept. Ordinal ordering keeps the report order stable between runs.
        foreach (GameObject prefab in ObjectDB.instance.m_items.Where(prefab => prefab).GroupBy(prefab => prefab.name, StringComparer.Ordinal).Select(group => group.First()).OrderBy(prefab => prefab.name, StringComparer.Ordinal)) {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop?.m_itemData;
            ItemDrop.ItemData.SharedData s = item?.m_shared;
            // Prefabs without ItemDrop data, or outside the accepted item types, produce neither
            // rows nor coverage counts.
            if (s == null || !IsCandidate(item)) continue;
            string id = prefab.name;
            WeaponFamilies.Profile profile = WeaponFamilies.Classify(item, id);
            bool current = WeaponSockets.Compatible(item);
            // The first match wins. Reference identity with a registry prefab outranks a name
            // match in the manifest, which outranks the fixed IDs, and anything else is Unknown.
            string source = genuineWarfare.Contains(prefab) ? "Warfare ItemManager registration (same object)" :
                vanilla.Contains(id) ? "Valheim weapon asset manifest ID" : id == "PT_SceptrePious" ? "PoV registration IL" :
                id == "VWG_StaffMountain" || id == "VWG_StaffPlains" || id == "VWG_StaffAshlands" ? "VWG prefab registration" : "Unknown";
            string liveTested = id == "SledgeIron_TW" ? "Confirmed previously: Ground Slam" : "No per-prefab verification recorded";
            string primary = AttackDetails(s.m_attack), secondary = AttackDetails(s.m_secondaryAttack);
            string special = SpecialDetails(item);
            (string Gem, bool Compatible, string Donor, bool Ready, string Reason)[] gems = Gems(item, id).ToArray();
            string key = profile.Family + "/" + profile.Grip;
            // A missing key leaves the default all-zero tuple. The first item in a bucket that
            // passes only the current predicate therefore stores (1, 1, 0, 0, 0).
            coverage.TryGetValue(key, out var coverageCounts);
            bool universal = WeaponFamilies.IsSocketWeapon(item, prefab);
            coverage[key] = (coverageCounts.Total + 1, coverageCounts.Current + (current ? 1 : 0), coverageCounts.Universal + (universal ? 1 : 0),
                coverageCounts.Compatible + (gems.Any(gem => gem.Compatible) ? 1 : 0), coverageCounts.Ready + (gems.Any(gem => gem.Ready) ? 1 : 0));
            string display = Localization.instance?.Localize(s.m_name) ?? s.m_name;
            text.AppendLine().AppendLine(id + " — " + display + " | " + source);
            text.AppendLine(string.Format("  {0}, {1} ({2}); {3}; {4}", s.m_itemType, s.m_skillType, (int)s.m_skillType,
                key, profile.Evidence));
            text.AppendLine(string.Format("  Current sockets={0}; universal prefab check={1}; {2}; ammo={3}; {4}",
                current, universal, liveTested, s.m_ammoType, special));
            text.AppendLine("  Primary: " + primary);
            text.AppendLine("  Secondary: " + secondary);
            // Each gem writes one CSV row that repeats all the item columns, so an item appears
            // once in the text report but once per yielded gem in the CSV.
            foreach (var gem in gems)
            {
                text.AppendLine(string.Format("  {0}: compatible={1}; donor={2}; route ready={3}; {4}", gem.Gem, gem.Compatible, gem.Donor, gem.Ready, gem.Reason));
                string[] values = {id, source, display, s.m_itemType.ToString(), s.m_skillType.ToString(), ((int)s.m_skillType).ToString(CultureInfo.InvariantCulture),
                    profile.Grip.ToString(), profile.Family.ToString(), profile.Evidence, current.ToString(), universal.ToString(), liveTested, s.m_ammoType,
                    primary, secondary, special, gem.Gem, gem.Compatible.ToString(), gem.Donor, gem.Ready.ToString(), gem.Reason};
                csv.AppendLine(string.Join(",", values.Select(Csv)));
            }
        }
        text.AppendLine().AppendLine("Coverage (weapons with at least one compatible/route-ready Active)");
        foreach (var entry in coverage.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            text.AppendLine(string.Format("  {0}: {1} registered, {2} current sockets, ", entry.Key, entry.Value.Total, entry.Value.Current) +
                string.Format("{0} pass universal prefab check, {1} compatible, {2} route-ready", entry.Value.Universal, entry.Value.Compatible, entry.Value.Ready) +
                (entry.Value.Universal > 0 && entry.Value.Compatible == 0 ? " [orphan family]" : "") + ".");
        // Both files are overwritten on every run. The directory is created first because
        // WriteAllText does not create missing folders.
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "weapon-catalogue.txt"), text.ToString(), Encoding.UTF8);
        File.WriteAllText(Path.Combine(directory, "weapon-catalogue.csv"), csv.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Shields, torches and tools are accepted as well as weapons, so they also get rows; Classify
    /// places those types in OutsideMelee.
    /// </summary>
    private static bool IsCandidate(ItemDrop.ItemData item)
    {
        var type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow ||
            type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
            type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool ||
            type == ItemDrop.ItemData.ItemType.Attach_Atgeir || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    /// <summary>
    /// Yields four fixed melee gems, then one entry for each socket gem definition that has a
    /// spell. Each tuple holds the name, compatibility, a donor description, readiness at rank 1
    /// and a reason. Readiness always also requires the current socket predicate to pass.
    /// </summary>
    private static IEnumerable<(string Gem, bool Compatible, string Donor, bool Ready, string Reason)> Gems(ItemDrop.ItemData item, string id)
    {
        bool cleave = CleaveAttack.SupportsWeapon(item);
        Attack cleaveAttack = item.m_shared.m_attack;
        bool ammoFree = string.IsNullOrWhiteSpace(item.m_shared.m_ammoType);
        bool staff = MagicStaffFamilies.IsStaff(id);
        bool sockets = WeaponSockets.Compatible(item);
        // Cleave readiness also needs CleaveAttack.CanStart. The donor text names the primary
        // attack's animation only when Cleave is supported.
        yield return ("Cleave", cleave, cleave ? "Native primary: " + cleaveAttack.m_attackAnimation : "No eligible horizontal primary",
            sockets && cleave && CleaveAttack.CanStart(item), cleave ? "Existing sword/axe filter passes" : "Existing sword/axe filter rejects");
        bool cyclone = MeleeGemWeapons.Cyclone(item);
        // Cyclone readiness also needs an empty ammo type and CycloneChannel accepting rank 1.
        yield return ("Cyclone", cyclone, "No animation donor; native detached melee pulse",
            sockets && cyclone && ammoFree && CycloneChannel.CanRoute(1), cyclone ? "Melee family and no-ammo gate pass" : "Melee family or pulse safety gate rejects");
        bool blunt = GroundSlamAttack.SupportsWeapon(item);
        // The donor is selected even for non-blunt weapons. Its telegraph text serves as both the
        // donor description and the reason.
        Attack slamDonor = GroundSlamAttack.SelectDonor(item, 1, out string slamTelegraph);
        yield return ("Ground Slam", blunt, slamDonor == null ? "No usable donor" : slamTelegraph,
            sockets && blunt && slamDonor != null, slamTelegraph);
        Attack jumpDonor = JumpSlamAttack.SelectDonor(item, 1);
        // Jump Slam reuses the Ground Slam blunt check for compatibility but selects its own
        // donor, so the two can differ in readiness.
        yield return ("Jump Slam", blunt, jumpDonor?.m_attackAnimation ?? "No usable donor", sockets && blunt && jumpDonor != null,
            !blunt ? "Requires heavy blunt weapon" : jumpDonor == null ? "Warfare donor or execution gate unavailable" : "Warfare donor ready");
        // Spell gems count as compatible only for items that MagicStaffFamilies.IsStaff accepts by
        // prefab ID, whatever the item's skill.
        foreach (var gem in SocketGemKinds.Definitions.Where(gem => gem.Spell != null))
        {
            // The Spark donor is looked up again for each spell gem. For items that are not staves
            // no lookup happens, and the donor text reports that none applies.
            Attack sparkDonor = staff ? FireballSpell.SparkAttack() : null;
            bool ready = staff && sockets && FireballSpell.CanStart(gem.PrefabId);
            yield return (gem.Name, staff, sparkDonor == null ? "No applicable Spark donor" : sparkDonor.m_attackAnimation, ready,
                !staff ? "Outside the seven Fire Staff bases" : ready ? "Existing casting route passes" : "Registered item, projectile, donor or execution gate unavailable");
        }
    }

    private static string AttackDetails(Attack attack)
    {
        // A null attack, such as a missing secondary, prints "Unavailable" instead of throwing.
        if (attack == null) return "Unavailable";
        // Invariant formatting keeps decimals as "." whatever the game's locale, so the values
        // read the same in every export.
        return FormattableString.Invariant($"{attack.m_attackType} / {attack.m_attackAnimation}; range={attack.m_attackRange}; rayWidth={attack.m_attackRayWidth}; height={attack.m_attackHeight}; offset={attack.m_attackOffset}; stamina={attack.m_attackStamina}; effectiveness={attack.m_damageMultiplier}; chain={attack.m_attackChainLevels}; variants={attack.m_attackRandomAnimations}; loop={attack.m_loopingAttack}; perBurstCost={attack.m_perBurstResourceUsage}; projectile={attack.m_attackProjectile?.name}; spawnOnTrigger={attack.m_spawnOnTrigger?.name}; terrain={attack.m_hitTerrain}; consumesItem={attack.m_consumeItem}; reload={attack.m_requiresReload}");
    }

    /// <summary>
    /// Recognises two extra skills by comparing the numeric skill with the absolute stable hash of
    /// their names. Any other value that the enum does not define is flagged for review.
    /// </summary>
    private static string SpecialDetails(ItemDrop.ItemData item)
    {
        Skills.SkillType skill = item.m_shared.m_skillType;
        if ((int)skill == Math.Abs(StringExtensionMethods.GetStableHashCode("Throwing"))) return "Warfare Throwing skill ID";
        if ((int)skill == Math.Abs(StringExtensionMethods.GetStableHashCode("Scythes"))) return "Warfare Scythes skill ID";
        return Enum.IsDefined(typeof(Skills.SkillType), skill) ? "No special skill ID recognized" : "Non-vanilla skill ID; review";
    }

    /// <summary>
    /// Reads a static registeredItems collection from the ItemManager.Item type in another plugin's
    /// assembly and gathers each entry's Prefab. A missing plugin, type or field, or a value that
    /// cannot be enumerated, yields an empty set, so the source column falls back to the name-based
    /// checks.
    /// </summary>
    private static HashSet<GameObject> WarfarePrefabs()
    {
        var prefabs = new HashSet<GameObject>();
        if (!Chainloader.PluginInfos.TryGetValue("Therzie.Warfare", out BepInEx.PluginInfo warfare) || !warfare.Instance) return prefabs;
        Type itemType = warfare.Instance.GetType().Assembly.GetType("ItemManager.Item");
        if (itemType == null) return prefabs;
        FieldInfo prefabField = AccessTools.DeclaredField(itemType, "Prefab"), listField = AccessTools.DeclaredField(itemType, "registeredItems");
        if (prefabField == null || !(listField?.GetValue(null) is IEnumerable items)) return prefabs;
        foreach (object item in items)
            if (item != null && itemType.IsInstanceOfType(item) && prefabField.GetValue(item) is GameObject prefab && prefab) prefabs.Add(prefab);
        return prefabs;
    }

    /// <summary>
    /// Collects the names of prefabs listed in the game's streaming-assets manifest under the
    /// weapons folder. A missing manifest yields an empty set.
    /// </summary>
    private static HashSet<string> VanillaWeaponAssets()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        string manifest = Path.Combine(Application.streamingAssetsPath, "SoftRef", "manifest_extended");
        if (!File.Exists(manifest)) return names;
        const string prefix = "path in bundle: Assets/GameElements/Items/weapons/";
        foreach (string line in File.ReadLines(manifest))
        {
            string path = line.Trim();
            if (!path.StartsWith(prefix, StringComparison.Ordinal) || !path.EndsWith(".prefab", StringComparison.Ordinal)) continue;
            string relative = path.Substring(prefix.Length);
            // Only files directly inside the folder count. ".../weapons/AxeX.prefab" adds AxeX,
            // while ".../weapons/sub/AxeX.prefab" is ignored.
            if (!relative.Contains("/")) names.Add(Path.GetFileNameWithoutExtension(relative));
        }
        return names;
    }

    /// <summary>
    /// Quotes every field and doubles any embedded quotes, so commas and quotes inside values do
    /// not split columns. Null becomes an empty quoted field.
    /// </summary>
    private static string Csv(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
}
}
