/*
 * Creates and registers item prefabs for socket gems by cloning an existing donor item and giving
 * the clone its own shared data. Register builds the template once per id under an inactive,
 * scene-persistent parent and adds it to ObjectDB's item list. It then inserts the template into
 * ZNetScene's prefab list and hash map and checks both lookups. Registered returns a template only
 * while both registries still resolve to it, and Cut relies on that to hand out fresh item data at
 * a natural rank. Repeated calls for the same id reuse the stored template and only restore
 * missing registrations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    // Gem item templates are cloned from donor items beneath inactive parents,
    // then published in ObjectDB and in ZNetScene's prefab registry.
    internal static class GemItemFactory
    {
        private static readonly Dictionary<string, GameObject> Templates = new(StringComparer.Ordinal);
        /// <summary>
        /// Reflection handle to object.MemberwiseClone, used to take a shallow copy of SharedData.
        /// </summary>
        private static readonly MethodInfo CopyShared =
            AccessTools.DeclaredMethod(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Private ObjectDB method, invoked after every change this class makes to m_items, both
        /// when adding a template and when rolling the addition back.
        /// </summary>
        private static readonly MethodInfo UpdateRegisters =
            AccessTools.DeclaredMethod(typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// Direct access to ZNetScene's private hash-to-prefab map, which Register writes into
        /// alongside m_prefabs.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>>
            NamedPrefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        internal static void Register(ObjectDB db, ZNetScene scene, SocketGemKinds.Definition definition)
        {
            GameObject fallbackDonor = definition.FallbackDonor == null
                ? null : db.GetItemPrefab(definition.FallbackDonor);
            // The primary donor wins, the fallback is consulted only when it is missing, and
            // having neither is an error. Definitions always register with a stack size of 1.
            GameObject donor = db.GetItemPrefab(definition.Donor) ?? fallbackDonor;
            if (donor == null)
                throw new InvalidOperationException($"Gem donor {definition.Donor} is unavailable.");
            Register(db, scene, donor, definition.PrefabId, definition.ItemName,
                definition.Description, definition.MaxLevel, 1, definition.Color);
        }

        internal static GameObject Registered(string id)
        {
            // Requires a stored template that has not been destroyed and that both ObjectDB and
            // ZNetScene currently resolve the id to. A missing scene or database yields null.
            return id != null && Templates.TryGetValue(id, out GameObject template) && template != null
                && ObjectDB.instance?.GetItemPrefab(id) == template
                && ZNetScene.instance?.GetPrefab(id) == template
                ? template : null;
        }

        internal static ItemDrop.ItemData Cut(string id, int rank)
        {
            GameObject template = SocketGemKinds.Find(id) == null ? null : Registered(id);
            // Only known gem ids with a verified template and a rank of 1–8 are cut; anything else
            // returns null.
            if (template == null || !GemProgression.IsNatural(rank)) return null;
            ItemDrop.ItemData item = template.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_quality = rank;
            // Each cut item starts with its own empty custom data rather than the template's
            // dictionary.
            item.m_customData = new Dictionary<string, string>();
            return item;
        }

        internal static void Register(ObjectDB db, ZNetScene scene, GameObject donor, string id,
            string name, string description, int maxLevel, int stack, SocketColor? color = null)
        {
            Templates.TryGetValue(id, out GameObject template);
            // Both registries are keyed by this stable hash, which is what the collision check
            // below compares.
            int hash = id.GetStableHashCode();

            // Any item or scene prefab already holding this hash must be
            // this factory's own template.
            Dictionary<int, GameObject> scenePrefabs =
                scene != null ? NamedPrefabs(scene) : null;
            GameObject currentItem = db.GetItemPrefab(hash);
            // A hash already held by the stored template is allowed, which lets Register run again
            // for the same id.
            if ((currentItem != null && currentItem != template)
                || (scenePrefabs != null && scenePrefabs.TryGetValue(hash, out GameObject current)
                    && current != template))
                throw new InvalidOperationException($"Prefab collision for {id}.");

            if (template == null)
            {
                // The inactive parent keeps the clone asleep while it is configured.
                GameObject templateParent = new(id + " template");
                templateParent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(templateParent);
                try
                {
                    template = UnityEngine.Object.Instantiate(
                        donor, templateParent.transform, worldPositionStays: false);
                    template.name = id;
                    ItemDrop drop = template.GetComponent<ItemDrop>();
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    // MemberwiseClone gives the clone a shallow copy of SharedData. The name,
                    // description, quality and stack edits below therefore apply to the copy, not
                    // to the SharedData object the donor's data referred to.
                    data.m_shared = (ItemDrop.ItemData.SharedData)CopyShared.Invoke(data.m_shared, null);
                    data.m_shared.m_name = name;
                    data.m_shared.m_description = description;
                    data.m_shared.m_maxQuality = maxLevel;
                    data.m_shared.m_maxStackSize = stack;
                    data.m_stack = data.m_quality = 1;
                    data.m_customData = new Dictionary<string, string>();
                    // The item data refers back to the gem template, not to the donor.
                    data.m_dropPrefab = template;
                    drop.m_itemData = data;
                    if (color is SocketColor tint) GemVisuals.Apply(template, data, tint);
                    template.SetActive(true);
                    // The template is recorded only after every step has succeeded. On failure,
                    // the catch destroys the parent together with the clone under it.
                    Templates[id] = template;
                }
                catch
                {
                    UnityEngine.Object.Destroy(templateParent);
                    throw;
                }
            }

            if (!db.m_items.Contains(template))
            {
                db.m_items.Add(template);
                try
                {
                    UpdateRegisters.Invoke(db, null);
                }
                catch
                {
                    // Removes the template from the list and rebuilds the registers again so
                    // ObjectDB is not left half-updated, then rethrows.
                    db.m_items.Remove(template);
                    UpdateRegisters.Invoke(db, null);
                    throw;
                }
            }

            // Without a scene, only the ObjectDB side is registered and the final verification is
            // skipped.
            if (scenePrefabs == null) return;
            if (!scene.m_prefabs.Contains(template)) scene.m_prefabs.Add(template);
            scenePrefabs[hash] = template;

            // Both lookups by name must now return this exact template, or registration is
            // reported as failed. The registrations made above stay in place either way.
            if (db.GetItemPrefab(id) != template || scene.GetPrefab(id) != template)
                throw new InvalidOperationException(
                    $"Could not verify the item or scene registry for {id}.");
        }
    }
}
