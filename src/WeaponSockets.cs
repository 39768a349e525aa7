/*
 * Keeps socket data for weapon items in each item's custom data as a pipe-separated record under
 * one key. It reads record versions 1 to 3 and an older single-socket key, and it always writes
 * version 3 and drops the older key. Harmony hooks on loot materialization, crafting, prefab
 * grants and world drops give random empty sockets to socket weapons that have no socket data. A
 * crafting upgrade of the same prefab copies the source item's sockets instead. The hooks share
 * static state: the upgrade source set during crafting, a depth counter held while DropItem runs,
 * and a ZDO key and Save delegate captured when the world group is installed.
 */
namespace ValheimWeaponGems;

using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;

internal static class WeaponSockets
{
    internal const int Maximum = 6;
    private const string Key = "com.valheimweapongems.prototype.sockets";
    private const string LegacyKey = "com.valheimweapongems.prototype.socket";
    /// <summary>
    /// Stays 0 until the world group is installed, then holds the ZDO key for spawn time that
    /// DetectNewDrop checks.
    /// </summary>
    private static int spawnTimeKey;
    private static ItemDropSave saveDrop;
    /// <summary>
    /// Set only between BeginCraft and EndCraft; NewInventoryItem treats null as meaning no upgrade
    /// is in progress.
    /// </summary>
    private static ItemDrop.ItemData upgradeSource;
    /// <summary>
    /// A counter rather than a flag, so nested DropItem calls balance; the finalizer decrements it
    /// even when DropItem throws.
    /// </summary>
    private static int existingDropDepth;
    private static readonly Random Random = new();

    internal static bool Compatible(ItemDrop.ItemData item) => WeaponFamilies.IsSocketWeapon(item, null);

    internal static bool TryRead(ItemDrop.ItemData item, out string[] sockets) =>
        TryRead(item, out sockets, out _);

    internal static bool TryRead(ItemDrop.ItemData item, out string[] sockets, out int links) =>
        TryRead(item, out sockets, out links, out _);

    /// <summary>
    /// Record layout is version|count|[links|][colours|]sockets. For example, "3|2|1|RG|gemA|" has
    /// a header of 4 and 6 parts (2 + 4), links 1 &lt;= FullLinks(2) = 1, colours R and G, and
    /// sockets [gemA, null]. Versions 1 and 2 leave colours null, and version 1 leaves links at 0.
    /// </summary>
    internal static bool TryRead(ItemDrop.ItemData item, out string[] sockets, out int links, out SocketColor[] colors)
    {
        colors = null;
        sockets = null;
        links = 0;
        if (!Compatible(item))
            return false;
        var data = item.m_customData;
        if (data != null && data.TryGetValue(Key, out string value))
        {
            var parts = value?.Split('|');
            // A record is rejected whenever the older key is also present, so both keys are never
            // read together.
            if (parts == null ||
                parts.Length < 3 ||
                parts[0] is not "1" and not "2" and not "3" ||
                !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int count) ||
                count is < 1 or > Maximum ||
                data.ContainsKey(LegacyKey))
                return false;
            int header = parts[0] == "3" ? 4 : parts[0] == "2" ? 3 : 2;
            // The part count must equal count plus the header exactly, and stored links may not
            // exceed the all-linked mask for that count.
            if (parts.Length != count + header ||
                header >= 3 &&
                (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out links) ||
                 links > FullLinks(count)))
                return false;
            if (header == 4)
            {
                if (parts[3].Length != count)
                    return false;
                colors = new SocketColor[count];
                for (int i = 0; i < count; i++)
                {
                    // Each letter's index in "RGBW" is cast to SocketColor, and Write uses the
                    // same string for the reverse mapping.
                    int colour = "RGBW".IndexOf(parts[3][i]);
                    if (colour < 0)
                        return false;
                    colors[i] = (SocketColor)colour;
                }
            }
            sockets = new string[count];
            for (int i = 0; i < count; i++)
                sockets[i] = parts[i + header].Length == 0 ? null : parts[i + header];
            return true;
        }
        // With no current key, a non-empty older value becomes one socket and an empty older value
        // fails. With neither key, or no custom data at all, this yields one empty socket with no
        // links or colours.
        var legacy = data != null && data.TryGetValue(LegacyKey, out string previous) ? previous : null;
        if (data != null && data.TryGetValue(LegacyKey, out _) && string.IsNullOrEmpty(legacy))
            return false;
        sockets = [legacy];
        return true;
    }

    /// <summary>
    /// This returns null if any record fails to parse or more than one Active Skill gem is socketed.
    /// Otherwise it returns the single Active Skill record, or null if there is none.
    /// </summary>
    internal static string ActiveGem(ItemDrop.ItemData item)
    {
        if (!TryRead(item, out var sockets))
            return null;
        string gem = null;
        foreach (var record in sockets)
            if (record != null)
            {
                if (!SocketGemKinds.TryRead(record, out var kind))
                    return null;
                if (kind == SocketGemKind.ActiveSkill)
                {
                    if (gem != null)
                        return null;
                    gem = record;
                }
            }
        return gem;
    }

    /// <summary>
    /// Returns the raw stored strings without validating them, and (null, null) when the item has
    /// no custom data.
    /// </summary>
    internal static (string Current, string Legacy) StoredRecords(ItemDrop.ItemData item)
    {
        var data = item.m_customData;
        if (data == null)
            return default;
        data.TryGetValue(Key, out string current);
        data.TryGetValue(LegacyKey, out string legacy);
        return (current, legacy);
    }

    /// <summary>
    /// Reuses the stored colours only when the socket count is unchanged and no colours are passed
    /// in; otherwise it rolls new ones. Null sockets become empty fields because string.Join writes
    /// null as empty.
    /// </summary>
    internal static void Write(ItemDrop.ItemData item, string[] sockets, int links, SocketColor[] colors = null)
    {
        if (colors == null && TryRead(item, out var previous, out _, out var previousColors) && previous.Length == sockets.Length)
            colors = previousColors;
        colors ??= RollColors(item, sockets);
        var letters = Array.ConvertAll(colors, color => "RGBW"[(int)color]);
        string value = "3|" + sockets.Length.ToString(CultureInfo.InvariantCulture) + "|" +
            links.ToString(CultureInfo.InvariantCulture) + "|" + new string(letters) + "|" + string.Join("|", sockets);
        // Creates the dictionary when absent so the record can be stored on an item that had no
        // custom data.
        var custom = item.m_customData ?? [];
        custom[Key] = value;
        custom.Remove(LegacyKey);
        item.m_customData = custom;
    }

    /// <summary>
    /// Upgrades a readable record that has no colours (version 1 or 2, the older key, or no data)
    /// to version 3, keeping its links. Because TryRead finds no colours inside Write, the colours
    /// are rolled.
    /// </summary>
    internal static bool PersistLegacy(ItemDrop.ItemData item, string[] sockets)
    {
        if (!TryRead(item, out _, out int links, out var colors) || colors != null)
            return false;
        Write(item, sockets, links);
        return true;
    }

    /// <summary>
    /// A socket holding a gem whose kind parses takes the colour that gem requires. Empty or
    /// unparsable sockets roll from the profile of the weapon's drop prefab.
    /// </summary>
    internal static SocketColor[] RollColors(ItemDrop.ItemData item, string[] sockets)
    {
        var profile = SocketColours.Profile(item.m_dropPrefab.name);
        return Array.ConvertAll(sockets, record =>
            record != null && SocketGemKinds.TryRead(record, out var kind, out var gemPrefab) ?
            SocketColours.Required(gemPrefab) :
            SocketColours.Roll(profile, Random));
    }

    /// <summary>
    /// Between 1 and Maximum sockets, all empty.
    /// </summary>
    internal static string[] RollEmpty() => new string[Random.Next(1, Maximum + 1)];
    /// <summary>
    /// Bit i links socket i to socket i+1, so count sockets have count-1 link bits. For example,
    /// count 4 gives 0b111 = 7 and count 1 gives 0.
    /// </summary>
    internal static int FullLinks(int count) => (1 << (count - 1)) - 1;
    /// <summary>
    /// Uniform over every mask from 0 to the all-linked mask inclusive.
    /// </summary>
    internal static int RollLinks(int count) => Random.Next(FullLinks(count) + 1);

    /// <summary>
    /// Every link bit between the two sockets must be set. Sockets 0 and 2 with links 0b011 are
    /// linked, but with 0b010 slot 0 fails. A socket compared with itself is always linked.
    /// </summary>
    internal static bool Linked(int first, int second, int links)
    {
        for (int slot = Math.Min(first, second); slot < Math.Max(first, second); slot++)
            if ((links & 1 << slot) == 0)
                return false;
        return true;
    }

    /// <summary>
    /// Leaves any item that already has either key untouched, so existing data is never rerolled.
    /// It returns whether sockets were written.
    /// </summary>
    private static bool AssignNew(ItemDrop.ItemData item)
    {
        if (!Compatible(item) || (item.m_customData?.ContainsKey(Key) == true) || (item.m_customData?.ContainsKey(LegacyKey) == true))
            return false;
        var sockets = RollEmpty();
        Write(item, sockets, RollLinks(sockets.Length));
        return true;
    }

    /// <summary>
    /// Each install group resolves its target members by reflection and throws before patching if a
    /// signature differs from what the hooks expect.
    /// </summary>
    internal static void Initialize(global::BepInEx.Logging.ManualLogSource log)
    {
        Plugin.Install(log, "sockets-loot", "socket generation for PoV loot", harmony =>
        {
            var pov = Plugin.PovAssembly;
            Type type = pov.GetType("PassiveTree.Loot.LootDrops", true);
            Type context = pov.GetType("PassiveTree.Loot.LootDrops+Context", true);
            Type reward = pov.GetType("PassiveTree.Loot.LootDrops+Reward", true);
            MethodInfo materialize = AccessTools.DeclaredMethod(
                type, "Materialize",
                [context, typeof(System.Collections.Generic.List<>).MakeGenericType(reward), typeof(Random)]);
            // The postfix binds __result as List<ItemDrop.ItemData>, so the return type is checked
            // exactly.
            if (materialize?.IsStatic != true || materialize.ReturnType != typeof(System.Collections.Generic.List<ItemDrop.ItemData>))
                throw new MissingMethodException(type.FullName, "Materialize(Context, List<Reward>, Random)");
            harmony.Patch(materialize, postfix: Hook(nameof(NewLoot)));
        });
        Plugin.Install(log, "sockets-craft", "socket generation and upgrade preservation for native crafting", harmony =>
        {
            MethodInfo add = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem",
                [typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)]);
            if (add?.ReturnType != typeof(ItemDrop.ItemData))
                throw new MissingMethodException("Valheim Inventory.AddItem for crafting");
            MethodInfo crafting = AccessTools.DeclaredMethod(typeof(InventoryGui), "DoCrafting", [typeof(Player)])
                ?? throw new MissingMethodException("InventoryGui.DoCrafting(Player)");
            // The prefix and finalizer bracket DoCrafting, so upgradeSource is set only while
            // crafting runs and is restored even if crafting throws.
            harmony.Patch(crafting, prefix: Hook(nameof(BeginCraft)), finalizer: Hook(nameof(EndCraft)));
            // This AddItem overload produces the crafted item. It may also run outside crafting,
            // where upgradeSource is null and the item gets new sockets.
            harmony.Patch(add, postfix: Hook(nameof(NewInventoryItem)));
        });
        Plugin.Install(log, "sockets-grant", "socket generation for native prefab grants", harmony =>
        {
            MethodInfo add = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", [typeof(GameObject), typeof(int)]);
            if (add?.ReturnType != typeof(bool))
                throw new MissingMethodException("Inventory.AddItem(GameObject, int)");
            harmony.Patch(add, prefix: Hook(nameof(BeginPrefabGrant)), postfix: Hook(nameof(EndPrefabGrant)));
        });
        Plugin.Install(log, "sockets-world", "socket generation for fresh world drops", harmony =>
        {
            MethodInfo awake = AccessTools.DeclaredMethod(typeof(ItemDrop), "Awake", Type.EmptyTypes);
            MethodInfo save = AccessTools.DeclaredMethod(typeof(ItemDrop), "Save", Type.EmptyTypes);
            FieldInfo spawnTime = AccessTools.DeclaredField(typeof(ZDOVars), "s_spawnTime");
            var dropItem = AccessTools.DeclaredMethod(typeof(ItemDrop), nameof(ItemDrop.DropItem),
                [typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(Quaternion)]);
            if (awake == null || save == null || spawnTime?.FieldType != typeof(int) || dropItem?.ReturnType != typeof(ItemDrop))
                throw new MissingMemberException("Valheim ItemDrop.Awake, Save, DropItem, or ZDOVars.s_spawnTime");
            // Read once here, so DetectNewDrop does not use reflection on every Awake.
            spawnTimeKey = (int)spawnTime.GetValue(null);
            // An open-instance delegate, which lets the Save method be called on any drop passed
            // as its argument.
            saveDrop = (ItemDropSave)Delegate.CreateDelegate(typeof(ItemDropSave), save);
            // Drops of existing items pass through DropItem, and the counter keeps Awake from
            // treating them as fresh.
            harmony.Patch(dropItem, prefix: Hook(nameof(BeginExistingDrop)), finalizer: Hook(nameof(EndExistingDrop)));
            harmony.Patch(awake, prefix: Hook(nameof(DetectNewDrop)), postfix: Hook(nameof(NewWorldDrop)));
        });
    }

    private static HarmonyMethod Hook(string name) =>
        new(AccessTools.DeclaredMethod(typeof(WeaponSockets), name));

    private static void BeginExistingDrop() => existingDropDepth++;
    private static void EndExistingDrop() => existingDropDepth--;

    /// <summary>
    /// The earlier value is kept in __state and restored by EndCraft, so nested or repeated
    /// crafting leaves no stale source.
    /// </summary>
    private static void BeginCraft(ItemDrop.ItemData ___m_craftUpgradeItem, out ItemDrop.ItemData __state)
    {
        __state = upgradeSource;
        upgradeSource = ___m_craftUpgradeItem;
    }

    private static void EndCraft(ItemDrop.ItemData __state) => upgradeSource = __state;

    /// <summary>
    /// When upgrading the same prefab, a readable source's sockets, links and colours are copied.
    /// An unreadable source has its raw strings for both keys copied verbatim so its data is not
    /// lost. Any other new item goes through AssignNew.
    /// </summary>
    private static void NewInventoryItem(ItemDrop.ItemData __result)
    {
        if (Compatible(__result) && upgradeSource != null && __result.m_dropPrefab == upgradeSource.m_dropPrefab)
        {
            if (TryRead(upgradeSource, out var sockets, out var links, out var colors))
                Write(__result, sockets, links, colors);
            else if (upgradeSource.m_customData != null)
            {
                foreach (string key in new[] { Key, LegacyKey })
                    if (upgradeSource.m_customData.TryGetValue(key, out string stored))
                        (__result.m_customData ??= [])[key] = stored;
            }
            return;
        }
        AssignNew(__result);
    }

    /// <summary>
    /// The materialized list may be null; each item that already has socket data is skipped by
    /// AssignNew.
    /// </summary>
    private static void NewLoot(System.Collections.Generic.List<ItemDrop.ItemData> __result)
    {
        if (__result != null)
            foreach (var item in __result)
                AssignNew(item);
    }

    /// <summary>
    /// Snapshots the inventory only for socket-weapon prefabs. A null state tells the postfix to do
    /// nothing.
    /// </summary>
    private static void BeginPrefabGrant(Inventory __instance, GameObject __0,
        out System.Collections.Generic.HashSet<ItemDrop.ItemData> __state)
    {
        var item = __0 ? __0.GetComponent<ItemDrop>()?.m_itemData : null;
        __state = WeaponFamilies.IsSocketWeapon(item, __0) ? [.. __instance.GetAllItems()] : null;
    }

    /// <summary>
    /// Items missing from the snapshot are the ones this grant added.
    /// </summary>
    private static void EndPrefabGrant(Inventory __instance, System.Collections.Generic.HashSet<ItemDrop.ItemData> __state)
    {
        if (__state == null)
            return;
        foreach (var item in __instance.GetAllItems())
            if (!__state.Contains(item))
                AssignNew(item);
    }

    /// <summary>
    /// A drop counts as fresh only outside DropItem, when this client owns a valid ZDO whose spawn
    /// time is still 0. The check runs before Awake.
    /// </summary>
    private static void DetectNewDrop(ItemDrop __instance, out bool __state)
    {
        __state = false;
        var prefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(__instance.gameObject));
        if (existingDropDepth != 0 || !WeaponFamilies.IsSocketWeapon(__instance.m_itemData, prefab))
            return;
        var zview = __instance.GetComponent<ZNetView>();
        __state = zview && zview.IsValid() && zview.IsOwner() && zview.GetZDO().GetLong(spawnTimeKey, 0L) == 0L;
    }

    /// <summary>
    /// Save is called only after sockets were written, so the new custom data is stored on the
    /// drop.
    /// </summary>
    private static void NewWorldDrop(ItemDrop __instance, bool __state)
    {
        if (__state && AssignNew(__instance.m_itemData))
            saveDrop(__instance);
    }

    private delegate void ItemDropSave(ItemDrop drop);
}
