/*
 * Defines a catalogue of 42 staff bases, six families with seven biome tiers each, and registers
 * them into ObjectDB. Catalogue fills each tier from per-tier stat tables, using either a native
 * item id or a generated VWG_ id. For every non-Fire entry, Register borrows the recipe, station
 * and attacks of the Fire staff at the same tier. It creates the prefab through FireStaffFamily
 * when the item is not native, rewrites the shared item data into a neutral blunt staff, and
 * creates or refreshes its recipe. Register can run repeatedly: the Configured and Logged sets
 * keep one-time work and log lines from repeating, and a failing entry is logged and skipped so
 * the others still register.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class MagicStaffFamilies
{
    /// <summary>
    /// Existing marks an Id that is set and lacks the VWG_ prefix. RecipeBase is the same-tier Fire
    /// staff whose recipe, animation, ammo and attacks are copied.
    /// </summary>
    internal sealed class Base
    {
        internal string Id = "", Name = "", Family = "", Model = "", RecipeBase = "";
        internal int Tier, Min, Max;
        internal float Blunt;
        internal bool Existing;
    }
    /// <summary>
    /// Biomes supplies display names for log lines, and Tokens supplies the pieces of generated
    /// ids. Both are indexed by tier 0–6.
    /// </summary>
    internal static readonly string[] Biomes = ["Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands"];
    private static readonly string[] Tokens = ["Meadows", "BlackForest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands"];
    private static readonly string[] FireIds = ["PT_StaffKindling", "PT_StaffSpark", "PT_StaffCinder",
        "VWG_StaffMountain", "VWG_StaffPlains", "StaffFireball", "VWG_StaffAshlands"];
    internal static readonly float[] Damage = [6f, 12, 20, 30, 42, 56, 72];
    /// <summary>
    /// The Link family reads LinkMin/LinkMax in place of these.
    /// </summary>
    private static readonly int[] Min = [3, 6, 10, 15, 21, 28, 36], Max = [6, 10, 15, 21, 28, 36, 45];
    private static readonly int[] LinkMin = [2, 3, 5, 7, 10, 13, 17], LinkMax = [3, 5, 7, 10, 13, 17, 22];
    /// <summary>
    /// Must be declared after the arrays above, because static initializers run in textual order
    /// and Catalogue would otherwise read null arrays.
    /// </summary>
    internal static readonly Base[] Definitions = Catalogue();
    internal static bool IsStaff(string? id) => id != null && Definitions.Any(b => b.Id == id);
    private static readonly HashSet<string> Logged = [], Configured = [];
    /// <summary>
    /// Reflection handle to object.MemberwiseClone, used to make shallow copies of SharedData and
    /// Piece.Requirement.
    /// </summary>
    private static readonly MethodInfo? Clone = typeof(object).GetMethod(
        "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    private static Base[] Catalogue()
    {
        var result = new List<Base>();
        // A null slot gets a generated id. For example, Frost tier 0 becomes
        // "VWG_StaffFrostMeadows".
        void AddFamily(string family, string model, string[] names, string[] ids)
        {
            for (var t = 0; t < 7; t++) result.Add(new Base { Family = family, Tier = t, Model = model,
                Name = names[t], Id = ids[t] ?? "VWG_Staff" + family + Tokens[t],
                Existing = ids[t] != null && !ids[t].StartsWith("VWG_", StringComparison.Ordinal),
                RecipeBase = FireIds[t], Blunt = Damage[t], Min = (family == "Link" ? LinkMin : Min)[t],
                Max = (family == "Link" ? LinkMax : Max)[t] });
        }
        // Returns seven slots that are null except for the two native ids. For example, Native(3,
        // "PT_StaffRime", 5, "StaffIceShards") makes Frost tiers 3 and 5 Existing, and its other
        // five tiers are generated.
        string[] Native(int tier, string id, int other, string otherId) { var slots = new string[7]; slots[tier] = id; slots[other] = otherId; return slots; }
        // VWG_StaffMountain and VWG_StaffPlains carry the VWG_ prefix and so are not Existing.
        // Register skips Fire entries in any case.
        AddFamily("Fire", "PT_StaffCinder", ["Kindling Staff", "Spark Staff", "Cinder Staff", "Blaze Staff", "Inferno Staff", "Staff of Embers", "Cataclysm Staff"], FireIds);
        AddFamily("Frost", "PT_StaffRime", ["Hoarfrost Staff", "Chill Staff", "Hail Staff", "Rimestaff", "Glacier Staff", "Staff of Frost", "Permafrost Staff"], Native(3, "PT_StaffRime", 5, "StaffIceShards"));
        AddFamily("Lightning", "PT_StaffStorm", ["Static Staff", "Charge Staff", "Arc Staff", "Thunder Staff", "Stormstaff", "Tempest Staff", "Dundr"], Native(4, "PT_StaffStorm", 6, "StaffLightning"));
        AddFamily("Poison", "PT_StaffRot", ["Spore Staff", "Venom Staff", "Rotstaff", "Blight Staff", "Pestilence Staff", "Virulence Staff", "Staff of the Wild"], Native(2, "PT_StaffRot", 6, "StaffGreenRoots"));
        AddFamily("Blood", "PT_StaffBloodSeal", ["Blood Seal Staff", "Bloodletting Staff", "Sanguine Staff", "Crimson Staff", "Bloodtide Staff", "Staff of Protection", "Exsanguination Staff"], Native(0, "PT_StaffBloodSeal", 5, "StaffShield"));
        AddFamily("Link", "StaffSkeleton", ["Thread Staff", "Weave Staff", "Bond Staff", "Tether Staff", "Confluence Staff", "Concord Staff", "Worldlink Staff"], new string[7]);
        return [.. result];
    }
    internal static void Register(ObjectDB db, ZNetScene scene, ManualLogSource log)
    {
        // The scene's private name-hash map. Without a scene it stays null, and the registry
        // consistency check below is skipped.
        var prefabs = scene == null ? null : AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(scene, "m_namedPrefabs");
        foreach (var spec in Definitions.Where(b => b.Family != "Fire"))
        {
            try
            {
                var source = db.GetItemPrefab(spec.RecipeBase)?.GetComponent<ItemDrop>();
                var recipe = db.m_recipes.FirstOrDefault(r => r && r.m_item == source);
                var model = db.GetItemPrefab(spec.Model);
                // Source, recipe, station and model must all resolve before anything is changed
                // for this entry.
                if (!source || !recipe || !recipe.m_craftingStation || !model) throw new InvalidOperationException("Missing Fire-tier recipe or family model; registration will retry.");
                GameObject? prefab = spec.Existing ? db.GetItemPrefab(spec.Id) : null;
                if (!spec.Existing)
                {
                    // Materials are passed as (item name, amount) pairs taken from the Fire
                    // recipe.
                    var materials = recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)).ToArray();
                    FireStaffFamily.Register(new(spec.Id, spec.Name, spec.Blunt, recipe.m_craftingStation.gameObject.name, materials), model, db, scene, prefabs, log!);
                    prefab = db.GetItemPrefab(spec.Id);
                }
                // The scene map entry under the id's stable hash must be this same prefab, not
                // just any object.
                if (!prefab || (prefabs is not null && (!prefabs.TryGetValue(spec.Id.GetStableHashCode(), out var named) || named != prefab)))
                    throw new InvalidOperationException("Prefab/scene registry mismatch.");
                var drop = prefab.GetComponent<ItemDrop>();
                // Only on the first pass per id, the shared data is replaced with a shallow copy:
                // the native item's own data, or the Fire source's for generated staffs.
                // Assignments below therefore don't land on the object it came from, and the
                // prefab keeps its own icons.
                if (Configured.Add(spec.Id))
                {
                    var icons = drop.m_itemData.m_shared.m_icons;
                    drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)Clone!.Invoke(spec.Existing
                        ? drop.m_itemData.m_shared : source!.m_itemData.m_shared, null);
                    drop.m_itemData.m_shared.m_icons = icons;
                }
                var staff = drop.m_itemData.m_shared;
                // Generated staffs take their name and max quality here, while native ones keep
                // their own.
                if (!spec.Existing) { staff.m_name = spec.Name; staff.m_maxQuality = source!.m_itemData.m_shared.m_maxQuality; }
                staff.m_description = "Casts a neutral magic bolt. Socket an Active Skill Gem to choose your spell.";
                staff.m_skillType = Skills.SkillType.ElementalMagic;
                staff.m_attackStatusEffect = null;
                staff.m_animationState = source!.m_itemData.m_shared.m_animationState;
                staff.m_ammoType = source.m_itemData.m_shared.m_ammoType;
                staff.m_damages = new() { m_blunt = spec.Blunt };
                // Per-level damage collapses to a single blunt total. Native staffs keep their own
                // total, and generated ones take the Fire source's.
                staff.m_damagesPerLevel = new() { m_blunt = spec.Existing
                    ? staff.m_damagesPerLevel.GetTotalDamage() : source.m_itemData.m_shared.m_damagesPerLevel.GetTotalDamage() };
                // Each staff gets its own Attack objects via Clone instead of sharing the Fire
                // staff's references.
                staff.m_attack = source.m_itemData.m_shared.m_attack.Clone();
                staff.m_secondaryAttack = source.m_itemData.m_shared.m_secondaryAttack?.Clone();
                FireStaffFamily.RegisterWeaponKind(spec.Id);
                // On repeat calls the recipe already made for this item is reused. A fresh
                // instance has no m_item, so it is named and added to the list only once.
                var created = db.m_recipes.FirstOrDefault(r => r && r.m_item == drop) ?? ScriptableObject.CreateInstance<Recipe>();
                if (!created.m_item) { created.name = spec.Id + "_Recipe"; created.m_item = drop; db.m_recipes.Add(created); }
                created.m_amount = 1; created.m_enabled = true; created.m_craftingStation = recipe.m_craftingStation; created.m_repairStation = recipe.m_repairStation;
                created.m_minStationLevel = recipe.m_minStationLevel; created.m_qualityResultAmountMultiplier = recipe.m_qualityResultAmountMultiplier;
                created.m_listSortWeight = recipe.m_listSortWeight; created.m_noCraftOnlyUpgrade = recipe.m_noCraftOnlyUpgrade; created.m_requireOnlyOneIngredient = recipe.m_requireOnlyOneIngredient;
                // Requirement entries are shallow-copied so this recipe does not share objects
                // with the Fire recipe.
                created.m_resources = recipe.m_resources.Select(r => (Piece.Requirement)Clone!.Invoke(r, null)).ToArray();
                if (Logged.Add(spec.Id)) log!.LogInfo($"VWG staff {spec.Id}: {spec.Family}/{Biomes[spec.Tier]}, {spec.Blunt} Blunt, model={spec.Model}, recipe={spec.RecipeBase}, Intelligence; native implicit pending.");
            }
            catch (Exception e) { if (Logged.Add(spec.Id + e.Message)) log!.LogWarning($"VWG staff {spec.Id} unavailable: {e.GetBaseException().Message}"); }
        }
        // Runs after the loop even when some entries failed.
        MagicStaffImplicits.Register(db, log!);
    }
}
