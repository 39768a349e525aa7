/*
 * Adds three higher fire staff tiers cloned from the Cinder staff, rewrites the four existing fire
 * staves to fixed blunt damage, and swaps FineWood for ElderBark in the Cinder recipe.
 * InstallRegistration binds an optional weapon-classification call by reflection, hooks a Harmony
 * postfix onto StarterStaves.Ensure, and also runs that postfix at once in case an ObjectDB is
 * already loaded. New prefabs are built only once and cached on an inactive persistent shelf
 * object. Every pass re-adds them to ObjectDB and the ZNetScene hash map and rewrites their
 * recipes, so repeated passes reach the same state. Logged limits every info and warning line to
 * one emission per key.
 */
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace ValheimWeaponGems;

internal static class FireStaffFamily
{
    private const string Donor = "PT_StaffCinder";
    /// <summary>
    /// Base blunt damage that each existing fire staff gets, keyed by prefab ID; these IDs and the
    /// new tier IDs together define what IsFireStaff accepts.
    /// </summary>
    private static readonly Dictionary<string, float> Existing = new()
    { ["PT_StaffKindling"] = 6f, ["PT_StaffSpark"] = 12f,
      ["PT_StaffCinder"] = 20f, ["StaffFireball"] = 56f };
    private static readonly Tier[] NewTiers =
    {
        new("VWG_StaffMountain", "Blaze Staff", 30f, "forge",
            ("FineWood", 10), ("Obsidian", 8), ("Crystal", 4), ("SurtlingCore", 2)),
        new("VWG_StaffPlains", "Inferno Staff", 42f, "forge",
            ("FineWood", 10), ("BlackMetal", 8), ("LinenThread", 6), ("SurtlingCore", 3)),
        new("VWG_StaffAshlands", "Cataclysm Staff", 72f, "blackforge",
            ("Blackwood", 20), ("FlametalNew", 10), ("BlackCore", 2), ("SurtlingCore", 4))
    };
    /// <summary>
    /// Prefabs built by earlier passes, keyed by tier ID, so later passes reuse the same object
    /// instead of cloning again.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Prefabs = new();
    private static readonly HashSet<string> Logged = new();
    /// <summary>
    /// Object.MemberwiseClone is protected, so it is called through reflection to get a shallow
    /// copy of the donor's SharedData.
    /// </summary>
    private static readonly MethodInfo CopyShared =
        AccessTools.DeclaredMethod(typeof(object), "MemberwiseClone");
    /// <summary>
    /// Null when ObjectDB has no parameterless UpdateRegisters; Register then throws before adding
    /// any item.
    /// </summary>
    private static readonly MethodInfo UpdateItemRegistry =
        AccessTools.DeclaredMethod(typeof(ObjectDB), "UpdateRegisters", Type.EmptyTypes);
    /// <summary>
    /// Stays null when BindWeaponKind fails, which turns every classification call into a no-op
    /// through the null-conditional Invoke.
    /// </summary>
    private static MethodInfo registerWeaponKind;
    private static object fireWeaponKind;
    private static GameObject shelf;
    private static ManualLogSource log;

    internal static bool IsFireStaff(string id) =>
        id != null && (Existing.ContainsKey(id) || Array.Exists(NewTiers, tier => tier.Id == id));

    internal static void InstallRegistration(ManualLogSource logger)
    {
        // The logger must be stored before AfterEnsure can run, because AfterEnsure and its
        // helpers write through this field.
        log = logger;
        try { BindWeaponKind(Plugin.PovAssembly); }
        catch (Exception error)
        {
            registerWeaponKind = null;
            log.LogWarning("VWG staff classification unavailable: " + error.GetBaseException().Message);
        }
        // The direct AfterEnsure call runs after the patch is installed and covers an ObjectDB
        // that was built before the hook existed; with no ObjectDB yet, it returns at once.
        Plugin.Install(log, "staff-prefabs", "Fire Staff registration hook", harmony =>
        {
            Type type = Plugin.PovAssembly.GetType("PassiveTree.StarterStaves", true);
            MethodInfo ensure = AccessTools.DeclaredMethod(type, "Ensure",
                new[] { typeof(ObjectDB), typeof(ZNetScene) });
            if (ensure?.IsStatic != true || ensure.ReturnType != typeof(void))
                throw new MissingMethodException(type.FullName, "Ensure(ObjectDB, ZNetScene)");
            harmony.Patch(ensure, postfix: new(typeof(FireStaffFamily), nameof(AfterEnsure)));
        }); AfterEnsure(ObjectDB.instance, ZNetScene.instance);
    }

    /// <summary>
    /// Harmony fills __0 and __1 by argument position from Ensure(ObjectDB, ZNetScene). The two
    /// guarded steps are separate, so a prefab registration failure still lets stat initialization
    /// run. The final two calls run outside both guards.
    /// </summary>
    private static void AfterEnsure(ObjectDB __0, ZNetScene __1)
    {
        if (__0 == null) return;
        try { Initialize(__0, __1, log); }
        catch (Exception error) { log.LogError($"VWG Fire Staff prefab registration failed: {error}"); }
        try
        {
            StaffBasicAttack.InitializeStaffDamage(__0, __1);
            if (StaffBasicAttack.DamageReplacementReady) SetExistingStaffDamage(__0, log);
        }
        catch (Exception error) { log.LogError($"VWG native staff stat initialization failed: {error}"); }
        FireStaffImplicits.Register(__0);
        MagicStaffFamilies.Register(__0, __1, log);
    }

    private static void BindWeaponKind(Assembly pov)
    {
        Type affixes = pov.GetType("PassiveTree.WeaponAffixes", true);
        Type kind = pov.GetType("PassiveTree.WeaponKind", true);
        MethodInfo register = AccessTools.DeclaredMethod(affixes, "Register", new[] { typeof(string), kind });
        if (!kind.IsEnum || register?.IsStatic != true || register.ReturnType != typeof(void))
            throw new MissingMethodException("PoV WeaponAffixes.Register(string, WeaponKind)");
        // Enum.Parse throws when the enum has no ElementalMagic member; the caller catches that
        // and leaves classification disabled.
        fireWeaponKind = Enum.Parse(kind, "ElementalMagic");
        registerWeaponKind = register;
    }

    internal static void RegisterWeaponKind(string id) =>
        registerWeaponKind?.Invoke(null, new object[] { id, fireWeaponKind });

    /// <summary>
    /// The Cinder staff is the template for every new tier, so nothing is done without it. The
    /// recipe patch and each tier are guarded one by one, so one failure does not stop the rest.
    /// registry is null when there is no scene, and Register then skips the scene map.
    /// </summary>
    internal static void Initialize(ObjectDB db, ZNetScene scene, ManualLogSource log)
    {
        if (db == null) return;
        GameObject donor = db.GetItemPrefab(Donor);
        if (donor == null) { Warn(log, Donor, "Cinder donor is missing from ObjectDB."); return; }
        try { PatchCinderRecipe(db, donor, log); }
        catch (Exception error) { Warn(log, "PT_StaffCinder recipe", error.GetBaseException().Message); }
        // m_namedPrefabs is the scene's private hash-to-prefab map, read by reference so that
        // later writes go straight into the scene.
        var registry = scene == null ? null : AccessTools.FieldRefAccess<ZNetScene,
            Dictionary<int, GameObject>>(scene, "m_namedPrefabs");
        foreach (Tier tier in NewTiers)
            try { Register(tier, donor, db, scene, registry, log); }
            catch (Exception error) { Warn(log, tier.Id, error.Message); }
    }

    /// <summary>
    /// Base damage becomes the fixed blunt value, and per-quality growth becomes the old per-level
    /// total of all types as blunt. For example, 2 blunt plus 4 fire per level gives 6 blunt per
    /// level. A second pass finds only blunt and keeps the same 6, so the rewrite is idempotent.
    /// </summary>
    private static void SetExistingStaffDamage(ObjectDB db, ManualLogSource log)
    {
        foreach (var pair in Existing)
        {
            GameObject prefab = db.GetItemPrefab(pair.Key);
            ItemDrop.ItemData.SharedData shared =
                prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared == null) { Warn(log, pair.Key, "Existing fire staff is missing from ObjectDB."); continue; }
            HitData.DamageTypes oldPerLevel = shared.m_damagesPerLevel;
            float perLevelDamage = oldPerLevel.GetTotalDamage();
            if (Logged.Add(pair.Key))
                log.LogInfo($"{pair.Key}: {pair.Value} base blunt; native quality growth " +
                            $"{oldPerLevel.m_blunt} blunt + {oldPerLevel.m_fire} fire ({perLevelDamage} total) " +
                            $"-> {perLevelDamage} blunt.");
            shared.m_damages = new() { m_blunt = pair.Value };
            shared.m_damagesPerLevel = new() { m_blunt = perLevelDamage };
        }
    }

    /// <summary>
    /// Only an untouched native recipe is changed. It must have exactly four rows, and each
    /// expected item and amount must appear exactly once. The 10 FineWood row keeps its amount, and
    /// only its item becomes ElderBark.
    /// </summary>
    private static void PatchCinderRecipe(ObjectDB db, GameObject donor, ManualLogSource log)
    {
        ItemDrop drop = donor.GetComponent<ItemDrop>();
        Recipe recipe = db.m_recipes.FirstOrDefault(entry => entry != null && entry.m_item == drop);
        if (recipe?.m_resources == null) return;
        ItemDrop bark = db.GetItemPrefab("ElderBark")?.GetComponent<ItemDrop>();
        if (bark == null) { Warn(log, Donor, "Missing ElderBark. Cinder recipe was left intact."); return; }
        var native = new[] { ("FineWood", 10), ("GreydwarfEye", 12), ("SurtlingCore", 3), ("Resin", 8) };
        // This check must come before the native comparison. Once patched, the FineWood row is
        // gone, and the comparison would otherwise warn on every later pass.
        if (recipe.m_resources.Any(row => row?.m_resItem?.name == "ElderBark")) return;
        if (recipe.m_resources.Length != native.Length ||
            native.Any(pair => recipe.m_resources.Count(row =>
                row?.m_resItem?.name == pair.Item1 && row.m_amount == pair.Item2) != 1))
        {
            Warn(log, Donor, "Cinder recipe differs from the expected native ingredients. Recipe was left intact.");
            return;
        }
        recipe.m_resources.Single(row => row.m_resItem.name == "FineWood").m_resItem = bark;
        if (Logged.Add("cinder-recipe"))
            log.LogInfo("Cinder recipe: 10 ElderBark, 12 GreydwarfEye, 3 SurtlingCore, 8 Resin; " +
                        $"{recipe.m_craftingStation?.name} L{recipe.m_minStationLevel}.");
    }

    /// <summary>
    /// Throws on any ID or hash clash, a missing station, or a missing ingredient. Otherwise it
    /// makes sure the prefab exists, is registered in ObjectDB and the scene, and has a recipe
    /// built from the tier.
    /// </summary>
    internal static void Register(Tier tier, GameObject donor, ObjectDB db, ZNetScene scene,
        Dictionary<int, GameObject> registry, ManualLogSource log)
    {
        Prefabs.TryGetValue(tier.Id, out GameObject staff);
        int hash = tier.Id.GetStableHashCode();
        // && binds tighter than ||, so the scene check needs a registry, while the ObjectDB scan
        // always runs. On the first pass staff is null, so any item already using this hash counts
        // as a clash.
        if (registry != null && registry.TryGetValue(hash, out GameObject existing) && existing != staff ||
            db.m_items.Any(item => item != null && item.name.GetStableHashCode() == hash && item != staff))
            throw new InvalidOperationException("Prefab ID or stable hash is already registered by another item.");
        if (staff == null)
        {
            if (shelf == null)
            {
                // Clones parented under this inactive, load-persistent object stay inactive in the
                // hierarchy, so they never act as live world objects.
                shelf = new GameObject("ValheimWeaponGems staff templates");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            staff = UnityEngine.Object.Instantiate(donor, shelf.transform, false);
            staff.name = tier.Id;
            ItemDrop drop = staff.GetComponent<ItemDrop>();
            ItemDrop.ItemData donorData = donor.GetComponent<ItemDrop>().m_itemData;
            drop.m_itemData = donorData.Clone();
            drop.m_itemData.m_dropPrefab = staff;
            // The clone gets its own SharedData copy so that renaming it or changing its damage
            // leaves the Cinder staff untouched. Because the copy is shallow, the attack objects
            // are cloned separately below.
            var shared = (ItemDrop.ItemData.SharedData)CopyShared.Invoke(donorData.m_shared, null);
            drop.m_itemData.m_shared = shared;
            shared.m_name = tier.Name;
            shared.m_description = "Casts a neutral magic bolt.";
            shared.m_attack = donorData.m_shared.m_attack.Clone();
            shared.m_secondaryAttack = donorData.m_shared.m_secondaryAttack?.Clone();
            shared.m_damages = new() { m_blunt = tier.Blunt };
            // Growth is the donor's per-level total. SetExistingStaffDamage keeps that total
            // unchanged, so the result is the same whichever of the two runs first.
            shared.m_damagesPerLevel = new()
            {
                m_blunt = donorData.m_shared.m_damagesPerLevel.GetTotalDamage()
            };
            // This marks the template itself active, while the inactive shelf keeps it inactive in
            // the hierarchy.
            staff.SetActive(true);
            Prefabs[tier.Id] = staff;
            try { registerWeaponKind?.Invoke(null, new object[] { tier.Id, fireWeaponKind }); }
            catch (Exception error) { Warn(log, tier.Id + " classification", error.GetBaseException().Message); }
        }
        if (!db.m_items.Contains(staff))
        {
            if (UpdateItemRegistry == null) throw new MissingMethodException("ObjectDB.UpdateRegisters");
            db.m_items.Add(staff);
            // If the registry rebuild fails, the item is removed and the registry is rebuilt again
            // before rethrowing, so ObjectDB does not keep a half-added entry.
            try { UpdateItemRegistry.Invoke(db, null); }
            catch { db.m_items.Remove(staff); UpdateItemRegistry.Invoke(db, null); throw; }
        }
        if (registry != null)
        {
            if (!scene.m_prefabs.Contains(staff)) scene.m_prefabs.Add(staff);
            registry[hash] = staff;
        }
        // Reads back through the normal lookups to confirm that both registrations resolve to this
        // exact object.
        if (db.GetItemPrefab(tier.Id) != staff || (scene != null && scene.GetPrefab(tier.Id) != staff))
            throw new InvalidOperationException("Could not verify the item or scene registry for " + tier.Id + ".");
        GameObject stationObject = scene != null ? scene.GetPrefab(tier.Station) : null;
        var station = stationObject != null ? stationObject.GetComponent<CraftingStation>() : null;
        // Fallback for when the scene has no such prefab: it takes any crafting station already
        // used by a recipe whose object has the tier's station name.
        if (station == null)
            station = db.m_recipes.Select(recipe => recipe != null ? recipe.m_craftingStation : null)
                .FirstOrDefault(candidate => candidate != null && candidate.gameObject.name == tier.Station);
        if (station == null) throw new InvalidOperationException("Missing crafting station " + tier.Station + ".");
        var requirements = new Piece.Requirement[tier.Materials.Length];
        for (int i = 0; i < requirements.Length; i++)
        {
            var material = tier.Materials[i];
            GameObject ingredientObject = db.GetItemPrefab(material.Item);
            ItemDrop ingredient = ingredientObject != null ? ingredientObject.GetComponent<ItemDrop>() : null;
            // GetItemPrefab resolves by hash, so the name is compared as well, to reject an item
            // that merely shares the hash.
            if (ingredient == null || ingredientObject.name != material.Item)
                throw new InvalidOperationException("Missing ingredient " + material.Item + " in ObjectDB.");
            requirements[i] = new() { m_resItem = ingredient, m_amount = material.Amount };
        }
        ItemDrop weapon = staff.GetComponent<ItemDrop>();
        // A recipe from an earlier pass is found through its item and overwritten, so repeated
        // passes never add duplicates.
        Recipe recipe = db.m_recipes.FirstOrDefault(entry => entry != null && entry.m_item == weapon);
        if (recipe == null)
        {
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = tier.Id + "_Recipe";
            recipe.m_item = weapon;
            db.m_recipes.Add(recipe);
        }
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_minStationLevel = 1;
        recipe.m_resources = requirements;
        if (Logged.Add(tier.Id))
        {
            ItemDrop.ItemData.SharedData shared = weapon.m_itemData.m_shared;
            log.LogInfo($"Registered {tier.Id} ({tier.Name}) from {donor.name}: {tier.Blunt} blunt, " +
                        $"+{shared.m_damagesPerLevel.m_blunt} per quality, max quality {shared.m_maxQuality}, " +
                        $"durability {shared.m_maxDurability} + {shared.m_durabilityPerLevel} per quality. " +
                        tier.Station + " L1, " + string.Join(", ", tier.Materials.Select(x => $"{x.Amount} {x.Item}")) + ".");
        }
    }

    private static void Warn(ManualLogSource log, string id, string message)
    {
        // The ID and message together form the key, so each distinct warning is written only once
        // per session.
        if (Logged.Add(id + ":" + message)) log.LogWarning("Fire staff " + id + ": " + message);
    }

    internal sealed class Tier
    {
        internal readonly string Id;
        internal readonly string Name;
        internal readonly string Station;
        internal readonly float Blunt;
        internal readonly (string Item, int Amount)[] Materials;
        /// <summary>
        /// Blunt is the tier's base blunt damage; materials are item-name and amount pairs, in the
        /// order they appear in the recipe.
        /// </summary>
        internal Tier(string id, string name, float blunt, string station, params (string, int)[] materials)
        { Id = id; Name = name; Blunt = blunt; Station = station; Materials = materials; }
    }
}
