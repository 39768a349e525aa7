/*
 * Builds a merchant prefab by cloning the game's Haldor trader, strips it down to the bare NPC and
 * gives it empty inventory lists. Harmony patches then make any Trader carrying GemVendorIdentity
 * offer exactly two rank-1 items. Initialize binds config and installs the patches. The
 * ZNetScene.Awake postfix registers the prefab, and Update drives GemVendorPlacement only while
 * ready is true. Shop rows are rebuilt on demand from ObjectDB prefabs: the GetAvailableItems
 * postfix replaces the native list, the Interact prefix blocks opening unless both rows resolve,
 * and the FillList prefix and finalizer only log. Availability and price are read from the
 * vendor's ZDO, not from local config.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    /// <summary>Starting-area merchant for exactly the two rank-1 blanks.</summary>
    internal static class GemVendor
    {
        /// <summary>
        /// Its stable hash is the key in the scene's named-prefab table. A prefab already
        /// registered under this name without GemVendorIdentity is treated as a collision.
        /// </summary>
        internal const string PrefabId = "VWG_GemVendor";
        /// <summary>
        /// ActiveId and SupportId are ObjectDB item names looked up on every Resolve call;
        /// ReportRows expects the rows in this order, active first.
        /// </summary>
        internal const string ActiveId = "PT_GemUncutEffect";
        internal const string SupportId = "VWG_GemUncutSupport";
        /// <summary>
        /// These ZDO keys are read by GemVendorIdentity: a missing EnabledKey means unavailable
        /// (default false), and a missing PriceKey means price 1.
        /// </summary>
        internal const string PriceKey = "vwg.gemvendor.price";
        internal const string EnabledKey = "vwg.gemvendor.enabled";
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Price;
        internal static GameObject Prefab;
        internal static ManualLogSource Log;
        /// <summary>
        /// ready gates Update and, once cleared by a placement failure, is never set again here;
        /// warnedItems limits the missing-inventory warning to one per process.
        /// </summary>
        private static bool ready, warnedItems;

        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            Log = log;
            Enabled = config.Bind("GemVendor", "Enabled", true, "Enable the starting-area Gem Vendor. Server setting; restart the world after changing it. Existing vendor data is retained when disabled.");
            Price = config.Bind("GemVendor", "GemPrice", 1, new ConfigDescription("Ordinary coins per rank-1 blank. Server setting; restart the world after changing it.", new AcceptableValueRange<int>(1, 1000000)));
            // The callback receives the Harmony instance; Install's result decides whether
            // placement ever runs.
            ready = Plugin.Install(log, "gem-vendor", "starting-area Gem Vendor", h =>
            {
                GemVendorPlacement.Bind();
                // Priority -300 places these patches after ones at normal priority, so the Items
                // postfix overwrites __result after most other postfixes have run.
                h.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(GemVendor), nameof(TryRegister)) { priority = -300 });
                h.Patch(AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.GetAvailableItems)), postfix: new HarmonyMethod(typeof(GemVendor), nameof(Items)) { priority = -300 });
                h.Patch(AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.Interact)), prefix: new HarmonyMethod(typeof(GemVendor), nameof(Interact)));
                // The finalizer sees any exception thrown by FillList and decides what propagates.
                h.Patch(AccessTools.DeclaredMethod(typeof(StoreGui), "FillList"), prefix: new HarmonyMethod(typeof(GemVendor), nameof(ShopStarting)) { priority = -300 }, finalizer: new HarmonyMethod(typeof(GemVendor), nameof(ShopFailure)));
            });
        }

        internal static void Update()
        {
            if (!ready) return;
            try { GemVendorPlacement.Update(); }
            catch (Exception error) { ready = false; Log.LogError("[VWG GemVendor] placement stopped after a runtime failure; existing gameplay and inventory remain independent. " + error); }
        }

        /// <summary>
        /// Harmony injects the private m_namedPrefabs field through the triple-underscore
        /// parameter. On any exception Prefab is cleared, so nothing later spawns a partially built
        /// clone.
        /// </summary>
        private static void TryRegister(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
        {
            try { Register(__instance, ___m_namedPrefabs); }
            catch (Exception error) { Prefab = null; Log.LogError("[VWG GemVendor] prefab registration failed; other integrations continue. " + error); }
        }

        private static void Register(ZNetScene scene, Dictionary<int, GameObject> namedPrefabs)
        {
            // A prefab already present under this name is reused only if it carries the identity
            // marker.
            GameObject existing = scene.GetPrefab(PrefabId);
            if (existing)
            {
                if (!existing.GetComponent<GemVendorIdentity>()) { Log.LogError("[VWG GemVendor] prefab ID collision; creation disabled."); Prefab = null; }
                else Prefab = existing;
                return;
            }
            GameObject donor = scene.GetPrefab("Haldor");
            if (!donor || !donor.GetComponent<Trader>()) { Log.LogWarning("[VWG GemVendor] native Haldor Trader prefab unavailable."); return; }
            Trader original = donor.GetComponent<Trader>();
            // The donor's state is captured before cloning so it can be compared afterwards.
            object[] before = InventorySnapshot(original);
            // The holder is inactive, so the clone stays inactive in the hierarchy even after
            // SetActive(true) and its components do not wake while being edited.
            GameObject holder = new GameObject("[VWG GemVendor] templates");
            holder.SetActive(false); holder.transform.SetParent(scene.transform, false);
            GameObject clone = UnityEngine.Object.Instantiate(donor, holder.transform, false);
            clone.name = PrefabId;
            clone.SetActive(true);
            // Stripping happens before the Trader is touched; if it throws, registration stops
            // with the donor untouched.
            Standalone(clone);
            Trader trader = clone.GetComponent<Trader>();
            // The clone gets fresh empty lists, so it shares no list instance with the donor.
            OwnInventory(trader, original);
            trader.m_name = "Gem Vendor";
            ZNetView view = clone.GetComponent<ZNetView>() ?? clone.AddComponent<ZNetView>();
            // Persistent keeps the spawned vendor's ZDO, including the enabled and price keys,
            // saved with the world.
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Solid;
            // Frozen kinematic bodies keep the NPC from falling or being pushed, since its AI and
            // character components are gone.
            foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.useGravity = false; body.constraints = RigidbodyConstraints.FreezeAll; }
            // Every patch uses this marker to tell the vendor apart from native traders.
            clone.AddComponent<GemVendorIdentity>();
            // Throwing here sends control to TryRegister's catch, so a donor whose lists, entries
            // or field values changed blocks registration.
            if (!InventoryUnchanged(before, original)) throw new InvalidOperationException("Haldor inventory isolation validation failed; vendor will not register.");
            Log.LogInfo("[VWG GemVendor] Haldor isolation verified before/after clone initialization: original merchandise/use lists, entry references, prices and progression fields unchanged; VWG collections are independent.");
            // Dictionary.Add throws on a duplicate hash, which TryRegister also catches.
            namedPrefabs.Add(PrefabId.GetStableHashCode(), clone);
            scene.m_prefabs.Add(clone);
            Prefab = clone;
            Log.LogInfo("[VWG GemVendor] Prefab registered: VWG_GemVendor, donor Haldor NPC only; native Trader/animation retained, no health/AI/camp/protection area; persistent Solid ZNetView. Native merchants unchanged.");
        }

        internal static void OwnInventory(Trader clone, Trader original)
        {
            // This guard stops the donor's own lists from being replaced.
            if (ReferenceEquals(clone, original)) throw new InvalidOperationException("Cannot configure original Trader as Gem Vendor");
            clone.m_items = new List<Trader.TradeItem>();
            clone.m_useItems = new List<Trader.TraderUseItem>();
        }

        /// <summary>
        /// Flattens the name, both list references, each entry reference and each entry's public
        /// instance field values into one ordered array, so positions line up between two
        /// snapshots. For example, 2 trade entries with F public fields each give 3 + 2×(1+F)
        /// elements.
        /// </summary>
        internal static object[] InventorySnapshot(Trader trader)
        {
            List<object> values = new List<object> { trader.m_name, trader.m_items, trader.m_useItems };
            if (trader.m_items != null)
                foreach (Trader.TradeItem item in trader.m_items)
                {
                    values.Add(item);
                    // A null entry adds only itself and no field values.
                    if (item != null) foreach (var f in typeof(Trader.TradeItem).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) values.Add(f.GetValue(item));
                }
            if (trader.m_useItems != null)
                foreach (Trader.TraderUseItem item in trader.m_useItems)
                {
                    values.Add(item);
                    if (item != null) foreach (var f in typeof(Trader.TraderUseItem).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) values.Add(f.GetValue(item));
                }
            return values.ToArray();
        }

        /// <summary>
        /// Compares snapshots element by element: strings and value types by Equals, everything
        /// else by reference. A replaced list or entry fails even if its contents match, and a
        /// length difference fails at once.
        /// </summary>
        internal static bool InventoryUnchanged(object[] before, Trader trader)
        {
            object[] after = InventorySnapshot(trader);
            if (before.Length != after.Length) return false;
            for (int i = 0; i < before.Length; i++)
            {
                object left = before[i], right = after[i];
                // Two nulls match; one null against a value fails.
                if (left == null || right == null) { if (left != right) return false; }
                else if (left is string || left.GetType().IsValueType) { if (!left.Equals(right)) return false; }
                else if (!ReferenceEquals(left, right)) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes camp, structure, health and AI parts from the clone. Anything of those kinds
        /// that cannot be dropped safely aborts registration.
        /// </summary>
        private static void Standalone(GameObject clone)
        {
            // The Animator's position marks the model subtree; without one the clone is rejected.
            Animator animator = clone.GetComponentInChildren<Animator>(true);
            if (!animator) throw new InvalidOperationException("Haldor NPC has no Animator");
            foreach (Component component in clone.GetComponentsInChildren<Component>(true))
            {
                // Components destroyed earlier in this loop still appear in the array and fail
                // Unity's null check, so they are skipped.
                if (!component) continue;
                if (component is PrivateArea || component is Fireplace || component is Piece || component is WearNTear || component is Vagon || component is SpawnArea || component is CreatureSpawner || component is Location || component is LocationProxy || component is Character || component is BaseAI || component is IDestructible || component is EffectArea)
                {
                    GameObject owner = component.gameObject;
                    // A component counts as part of the NPC if it sits on the root, on an object
                    // with a Trader beneath it, or on an ancestor of the Animator.
                    if (owner == clone || owner.GetComponentInChildren<Trader>(true) || animator.transform.IsChildOf(owner.transform))
                    {
                        // On the NPC itself only these four kinds may be destroyed; health, AI or
                        // structure parts there throw instead.
                        if (component is PrivateArea || component is EffectArea || component is SpawnArea || component is CreatureSpawner)
                        {
                            Log.LogInfo("[VWG GemVendor] Removed attached NPC-only component: " + component.GetType().Name);
                            UnityEngine.Object.DestroyImmediate(component);
                        }
                        else { throw new InvalidOperationException("Unsafe camp/health component on NPC/model root: " + component.GetType().FullName); }
                    }
                    else
                    {
                        // A merchant prefab may include a neighbouring station/protection subtree.  It does not belong to the bare NPC.
                        Log.LogInfo("[VWG GemVendor] Removed attached non-NPC subtree: " + owner.name + " (" + component.GetType().Name + ")");
                        // The subtree is deactivated before it is destroyed.
                        owner.SetActive(false);
                        UnityEngine.Object.DestroyImmediate(owner);
                    }
                }
            }
            // A second pass re-checks the whole clone, so any listed type that survived the first
            // loop aborts registration.
            foreach (Component component in clone.GetComponentsInChildren<Component>(true))
                if (component is Character || component is BaseAI || component is IDestructible || component is PrivateArea || component is EffectArea || component is Fireplace || component is Piece || component is WearNTear || component is Vagon || component is SpawnArea || component is CreatureSpawner || component is Location || component is LocationProxy)
                    throw new InvalidOperationException("Unremoved non-NPC component: " + component.GetType().FullName);
            Log.LogInfo(string.Format("[VWG GemVendor] Standalone template validated: Animator={0}, renderers={1}. Invulnerable by absence of damage/health interfaces, independent of any dome.", animator.name, clone.GetComponentsInChildren<Renderer>(true).Length));
        }

        /// <summary>
        /// Either both rows or none are returned, so callers never see a single-item shop.
        /// </summary>
        internal static List<Trader.TradeItem> Catalogue(ItemDrop active, ItemDrop support, int price)
        {
            if (!ValidBlank(active) || !ValidBlank(support)) return new List<Trader.TradeItem>();
            return new List<Trader.TradeItem> { Row(active, price), Row(support, price) };
        }

        private static Trader.TradeItem Row(ItemDrop item, int price)
        {
            // The price is clamped to at least 1, and the display name comes from the item's
            // shared data or falls back to empty.
            return new Trader.TradeItem
            {
                m_prefab = item,
                m_stack = 1,
                m_price = Math.Max(1, price),
                m_name = item?.m_itemData?.m_shared?.m_name ?? "",
                m_tooltip = "",
                m_requiredGlobalKey = "",
                m_buyKey = "",
                m_incrementKey = "",
                m_incrementAmount = 0,
                m_levelUpEffect = false,
                m_buyPlayerEffects = new EffectList()
            };
        }

        /// <summary>
        /// Requires a live ItemDrop with shared data, quality exactly 1, a non-empty name and a
        /// non-null first icon.
        /// </summary>
        internal static bool ValidBlank(ItemDrop item)
        {
            if (!item || item.m_itemData?.m_shared == null || item.m_itemData.m_quality != 1 || string.IsNullOrEmpty(item.m_itemData.m_shared.m_name)) return false;
            Sprite[] icons = item.m_itemData.m_shared.m_icons;
            return icons != null && icons.Length > 0 && icons[0];
        }

        /// <summary>
        /// Rebuilds rows per call from current ObjectDB prefabs. An unavailable vendor gets an
        /// empty list. Fewer than two rows trigger diagnostics, deduplicated by ReportRows, and a
        /// one-time warning.
        /// </summary>
        private static List<Trader.TradeItem> Resolve(Trader trader)
        {
            GemVendorIdentity identity = trader.GetComponent<GemVendorIdentity>();
            if (!identity || !identity.Available) return new List<Trader.TradeItem>();
            GameObject activePrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(ActiveId) : null;
            GameObject supportPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(SupportId) : null;
            var rows = identity.Items(activePrefab ? activePrefab.GetComponent<ItemDrop>() : null, supportPrefab ? supportPrefab.GetComponent<ItemDrop>() : null);
            if (rows.Count != 2)
            {
                identity.ReportRows(rows);
                if (!warnedItems) { warnedItems = true; Log.LogWarning("[VWG GemVendor] inventory unavailable: both registered rank-1 blanks need valid names/icons. No substitute items or purchases offered."); }
            }
            return rows;
        }

        /// <summary>
        /// Only vendor instances have their result replaced; native traders keep whatever earlier
        /// postfixes produced.
        /// </summary>
        private static void Items(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            if (__instance.GetComponent<GemVendorIdentity>()) __result = Resolve(__instance);
        }

        /// <summary>
        /// Returning true lets native Interact run. Returning false skips it and reports false, so
        /// the shop never opens while either row is missing.
        /// </summary>
        private static bool Interact(Trader __instance, ref bool __result)
        {
            if (!__instance.GetComponent<GemVendorIdentity>()) return true;
            if (Resolve(__instance).Count == 2) return true;
            __result = false; return false;
        }

        /// <summary>
        /// Diagnostics only. GetAvailableItems passes through the Items postfix, so the logged rows
        /// are the ones the shop will show. Template details are logged once per vendor instance.
        /// </summary>
        private static void ShopStarting(Trader ___m_trader, GameObject ___m_listElement)
        {
            if (!___m_trader) return;
            GemVendorIdentity identity = ___m_trader.GetComponent<GemVendorIdentity>();
            if (!identity) return;
            var rows = ___m_trader.GetAvailableItems();
            identity.ReportRows(rows);
            if (!identity.TemplateLogged && ___m_listElement)
            {
                identity.TemplateLogged = true;
                var info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.GetAvailableItems)));
                if (info != null) Log.LogInfo("[VWG GemVendor] GetAvailableItems patch owners: " + string.Join(", ", info.Owners));
                foreach (var text in ___m_listElement.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    if (text.name == "price") Log.LogInfo("[VWG GemVendor] Native row template price text='" + text.text + "' (display placeholder only); actual row prices are read from server policy.");
            }
        }

        /// <summary>
        /// Returning the exception unchanged rethrows it; the vendor case is only logged first.
        /// </summary>
        private static System.Exception ShopFailure(System.Exception __exception, Trader ___m_trader)
        {
            if (__exception != null && ___m_trader && ___m_trader.GetComponent<GemVendorIdentity>())
                Log.LogError("[VWG GemVendor] Native FillList failed; no exception suppressed: " + __exception);
            return __exception;
        }
    }

    /// <summary>
    /// Marks a Trader as the vendor and caches its catalogue per instance, reading availability and
    /// price from its ZDO.
    /// </summary>
    internal sealed class GemVendorIdentity : MonoBehaviour
    {
        private ZNetView view;
        private List<Trader.TradeItem> catalogue;
        private string lastReport;
        internal bool TemplateLogged;
        private void Awake() { view = GetComponent<ZNetView>(); }
        /// <summary>
        /// False without a valid network view or before the enabled key is set to true.
        /// </summary>
        internal bool Available => view && view.IsValid() && view.GetZDO().GetBool(GemVendor.EnabledKey, false);
        /// <summary>
        /// Stored values of 0 or below become 1, and so does a missing or invalid view.
        /// </summary>
        internal int Price => view && view.IsValid() ? Math.Max(1, view.GetZDO().GetInt(GemVendor.PriceKey, 1)) : 1;
        /// <summary>
        /// The cache is rebuilt when either prefab reference or the price changes. For example, a
        /// ZDO price moving from 1 to 5 fails the price test and creates new rows. The caller gets
        /// a new list, but the entries are shared with the cache.
        /// </summary>
        internal List<Trader.TradeItem> Items(ItemDrop active, ItemDrop support)
        {
            if (!GemVendor.ValidBlank(active) || !GemVendor.ValidBlank(support)) return new List<Trader.TradeItem>();
            int price = Price;
            if (catalogue == null || catalogue.Count != 2 || catalogue[0].m_prefab != active || catalogue[1].m_prefab != support || catalogue[0].m_price != price) catalogue = GemVendor.Catalogue(active, support, price);
            return new List<Trader.TradeItem>(catalogue);
        }
        internal void ReportRows(List<Trader.TradeItem> rows)
        {
            // A null rows list reports count -1.
            string summary = string.Format("serverPrice={0}, localConfig={1}, server={2}, count={3}", Price, GemVendor.Price.Value, ZNet.instance && ZNet.instance.IsServer(), rows?.Count ?? -1);
            if (rows != null) foreach (var r in rows) summary += string.Format(" | {0}: price={1}, qty={2}, rank={3}, tooltipNull={4}", r?.m_prefab?.name ?? "MISSING", r?.m_price, r?.m_stack, r?.m_prefab?.m_itemData?.m_quality, r?.m_tooltip == null);
            // Identical summaries are skipped, so repeated shop opens log only on change.
            if (lastReport == summary) return;
            lastReport = summary;
            GemVendor.Log.LogInfo("[VWG GemVendor] Native shop entries: " + summary);
            foreach (var id in new[] { GemVendor.ActiveId, GemVendor.SupportId })
            {
                var p = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
                var item = p ? p.GetComponent<ItemDrop>()?.m_itemData : null;
                var shared = item?.m_shared;
                GemVendor.Log.LogInfo(string.Format("[VWG GemVendor] Prefab resolution {0}: found={1}, rank={2}, name='{3}', icons={4}, descriptionPresent={5}; configured server price={6}.", id, p != null, item?.m_quality, shared?.m_name, shared?.m_icons?.Length ?? 0, !string.IsNullOrEmpty(shared?.m_description), Price));
            }
            // Warns when the final rows break the contract: two rows in active-then-support order,
            // each at the ZDO price, stack 1 and a non-null tooltip.
            if (rows == null || rows.Count != 2 || rows[0]?.m_prefab?.name != GemVendor.ActiveId || rows[1]?.m_prefab?.name != GemVendor.SupportId || rows.Exists(r => r == null || r.m_price != Price || r.m_stack != 1 || r.m_tooltip == null))
                GemVendor.Log.LogWarning("[VWG GemVendor] Final shop entries differ from VWG's two-row/server-price contract; external modification or invalid metadata detected. Review this session's patch diagnostics.");
        }
    }
}
