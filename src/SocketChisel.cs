/*
 * Creates three craftable chisel items by cloning a donor item prefab, and lets a player spend one
 * to reroll a weapon whose sockets are all empty. Register runs RegisterItem once per chisel kind.
 * RegisterItem builds the prefab once, then makes sure it is in ObjectDB, the ZNetScene hash table
 * and the workbench recipe list, so repeated calls add nothing twice. Reroll checks the weapon and
 * inventory, rewrites the socket data through WeaponSockets and consumes one matching chisel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class SocketChisel
{
    internal const string PrefabId = "VWG_SocketChisel";
    internal const string LinkPrefabId = "VWG_LinkChisel";
    internal const string ChromaticPrefabId = "VWG_ChromaticChisel";
    private const string DonorId = "PT_GemPatternChisel";
    /// <summary>
    /// Shared by all three chisel kinds; it starts at negative infinity so the first use is never
    /// debounced.
    /// </summary>
    private static float lastUse = float.NegativeInfinity;
    private static GameObject? prefab;
    private static GameObject? linkPrefab;
    private static GameObject? chromaticPrefab;
    /// <summary>
    /// Last registration error message, kept so that a failure repeating on every call is logged
    /// only once until its message changes.
    /// </summary>
    private static string? lastError;

    internal static void Register(ObjectDB db, ZNetScene scene, ManualLogSource log)
    {
        RegisterItem(ref prefab, db, scene, log, PrefabId, "Socket Chisel", ChiselKind.Socket);
        RegisterItem(ref linkPrefab, db, scene, log, LinkPrefabId, "Link Chisel", ChiselKind.Link);
        RegisterItem(ref chromaticPrefab, db, scene, log, ChromaticPrefabId, "Chromatic Chisel", ChiselKind.Chromatic);
    }
    /// <summary>
    /// The ref parameter is the cached static prefab for this kind, so the template is built on the
    /// first successful call and reused afterwards. A missing ObjectDB, donor, Stone or Wood prefab
    /// makes it return silently, and a later call tries again.
    /// </summary>
    private static void RegisterItem(ref GameObject? prefab, ObjectDB db, ZNetScene scene, ManualLogSource log, string id,
        string name, ChiselKind kind)
    {
        if (db == null)
            return;
        GameObject? donor = db.GetItemPrefab(DonorId);
        ItemDrop? stone = db.GetItemPrefab("Stone")?.GetComponent<ItemDrop>();
        ItemDrop? wood = db.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
        if (donor == null || stone == null || wood == null)
            return;
        try
        {
            int hash = id.GetStableHashCode();
            Dictionary<int, GameObject>? namedPrefabs = scene != null
                ? AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(scene, "m_namedPrefabs")
                : null;
            var preexisting = db.GetItemPrefab(hash);
            // Because && binds tighter than ||, this throws when either ObjectDB or the scene's
            // name-hash table already holds a different object under this id's hash.
            if (preexisting != null && preexisting != prefab || namedPrefabs != null && namedPrefabs.TryGetValue(hash, out var existing) && existing != prefab)
                throw new InvalidOperationException(id + " prefab hash collision.");
            if (prefab == null)
            {
                // Parenting the clone under an inactive, persistent object keeps it out of the
                // live world and keeps it across scene loads.
                var templateParent = new GameObject(id + " template");
                templateParent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(templateParent);
                var instance = UnityEngine.Object.Instantiate(donor, templateParent.transform, false);
                instance.name = id;
                var itemDrop = instance.GetComponent<ItemDrop>();
                var item = itemDrop.m_itemData.Clone();
                // Shallow-copying the shared data gives the chisel its own name and description
                // without renaming the donor item.
                var memberwiseClone = AccessTools.DeclaredMethod(typeof(object), "MemberwiseClone");
                item.m_shared = (ItemDrop.ItemData.SharedData)memberwiseClone.Invoke(item.m_shared, null)!;
                item.m_shared.m_name = name;
                item.m_shared.m_description = kind switch
            {
                ChiselKind.Link => "Rerolls links on a weapon with empty sockets.",
                ChiselKind.Chromatic => "Rerolls colors on a weapon with empty sockets.",
                _ => "Rerolls sockets on a weapon with empty sockets.",
            };
                item.m_customData = new Dictionary<string, string>();
                item.m_dropPrefab = instance;
                itemDrop.m_itemData = item;
                instance.SetActive(true);
                prefab = instance; log.LogInfo($"VWG registered {id} from {DonorId}.");
            }
            if (!db.m_items.Contains(prefab))
            {
                var updateRegisters = AccessTools.DeclaredMethod(typeof(ObjectDB), "UpdateRegisters", Type.EmptyTypes)
                    ?? throw new MissingMethodException("ObjectDB.UpdateRegisters");
                db.m_items.Add(prefab);
                // If rebuilding the lookups fails, the prefab is removed from the list again
                // before rethrowing, so the list is not left holding it.
                try { updateRegisters.Invoke(db, null); } catch { db.m_items.Remove(prefab); throw; }
            }
            if (namedPrefabs != null)
            {
                if (!scene!.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                namedPrefabs[hash] = prefab;
            }
            var output = prefab.GetComponent<ItemDrop>();
            // An existing recipe for this output ends the call, so repeated registration never
            // adds a second recipe.
            if (db.m_recipes.Any(recipe => recipe != null && recipe.m_item == output)) return;
            var station = scene != null ? scene.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>() : null;
            // Falls back to the station of any loaded recipe whose object is named
            // piece_workbench; without a workbench, no recipe is made.
            station ??= db.m_recipes.Select(recipe => recipe == null ? null : recipe.m_craftingStation)
                .FirstOrDefault(station => station != null && station.gameObject.name == "piece_workbench");
            if (station == null) return;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = id + "_Recipe";
            recipe.m_item = output;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = 1;
            // Socket costs 1 wood and 1 stone, Link costs 2 wood and 1 stone, and Chromatic costs
            // 1 wood and 2 stone.
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wood, m_amount = kind == ChiselKind.Link ? 2 : 1 },
                new Piece.Requirement { m_resItem = stone, m_amount = kind == ChiselKind.Chromatic ? 2 : 1 },
            };
            db.m_recipes.Add(recipe);
        }
        catch (Exception ex)
        {
            string error = ex.GetBaseException().Message;
            if (error != lastError) log.LogWarning("VWG Socket Chisel registration failed. " + error);
            lastError = error;
        }
    }
    /// <summary>
    /// Returns a message for the player, or null when a repeated call is ignored; changed is true
    /// only once the weapon has been rewritten and a chisel spent. Checks run in this order: valid
    /// socket data with the weapon in the bag, no socketed gems, the per-kind limits, then a chisel
    /// present.
    /// </summary>
    internal static string? Reroll(Inventory? bag, ItemDrop.ItemData? weapon, ChiselKind kind, out bool changed)
    {
        changed = false;
        if (bag == null || !WeaponSockets.TryRead(weapon, out string?[] sockets, out int links) || !bag.ContainsItem(weapon!))
            return "This weapon has invalid socket data or cannot be rerolled.";
        bool link = kind == ChiselKind.Link;
        bool chromatic = kind == ChiselKind.Chromatic;
        string label = chromatic ? "Chromatic Chisel" : link ? "Link Chisel" : "Socket Chisel";
        if (Array.Exists(sockets, socket => socket != null)) return "Remove all socketed gems before using a " + label + ".";
        if (link && sockets.Length < 2) return "This weapon needs at least two sockets to create links.";
        if (link && links == WeaponSockets.FullLinks(sockets.Length)) return "This weapon already has the maximum number of links.";
        if (!link && !chromatic && sockets.Length == WeaponSockets.Maximum) return "This weapon already has the maximum number of sockets.";
        var items = bag.GetAllItems();
        string chiselId = chromatic ? ChromaticPrefabId : link ? LinkPrefabId : PrefabId;
        int chisel = items.FindIndex(item => item.m_dropPrefab?.name == chiselId && item.m_stack > 0);
        if (chisel < 0) return "You need a " + label + " in your inventory.";
        // A call within 0.35 unscaled seconds of the last successful use returns null, spending
        // nothing and changing nothing.
        if (Time.unscaledTime - lastUse < 0.35f) return null;  // Ignore duplicate callbacks.
        // Socket rolls fresh empty sockets, links and colours. Link keeps the sockets, rolls links
        // and passes no colours. Chromatic keeps sockets and links and rolls only colours.
        string[] rerolled = link || chromatic ? sockets : WeaponSockets.RollEmpty();
        int rerolledLinks = chromatic ? links : WeaponSockets.RollLinks(rerolled.Length);
        WeaponSockets.Write(weapon!, rerolled, rerolledLinks, link ? null : WeaponSockets.RollColors(weapon!, rerolled));
        var stack = items[chisel];
        // Using the last chisel in a stack removes that entry; otherwise the count drops by one.
        if (stack.m_stack == 1) items.RemoveAt(chisel);
        else --stack.m_stack;
        lastUse = Time.unscaledTime;
        changed = true;
        return chromatic ? "Chromatic Chisel used. Socket colors rerolled."
            : link ? "Link Chisel used. Socket links rerolled."
            : $"Socket Chisel used. Sockets: {rerolled.Length}/6.";
    }
}
