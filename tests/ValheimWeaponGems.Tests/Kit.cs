using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimWeaponGems.Tests;

/// <summary>Gear for the skill tests: items in the bag, socket records written as the socket window writes them.</summary>
internal static class Kit
{
    public static ItemDrop.ItemData Give(string prefab, int quality = 1, int stack = 1)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        item.m_quality = quality;
        item.m_stack = stack;
        HostWorld.LocalPlayer.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>A gem's socket record: prefab name, layout version, the saved item.</summary>
    public static string Gem(string prefab, int quality)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData gem = go.GetComponent<ItemDrop>().m_itemData.Clone();
        gem.m_dropPrefab = go;
        gem.m_quality = quality;
        var package = new ZPackage();
        package.Write(prefab);
        package.Write((byte)Version.Item.Level);
        gem.Save(package);
        return package.GetBase64();
    }

    /// <summary>Puts the weapon in the bag with the records in fully linked sockets and equips it, in a calm world.</summary>
    public static ItemDrop.ItemData Equip(string weapon, params string[] records)
    {
        Calm();
        ItemDrop.ItemData item = Give(weapon);
        WeaponSockets.Write(item, records, WeaponSockets.FullLinks(records.Length));
        RightClick(item);
        HostWorld.Step();
        return item;
    }

    /// <summary>Opens the bag, right-clicks the item's cell (equipping or unequipping it) and closes the bag.</summary>
    public static void RightClick(ItemDrop.ItemData item)
    {
        InventoryGui gui = InventoryGui.instance;
        gui.Show();
        StandInPointer.Click(gui.m_playerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y).m_go, PointerEventData.InputButton.Right);
        gui.Hide();
    }

    /// <summary>
    /// Ends what earlier shots left behind: projectiles still flying, and the hostiles' ailments (bleeds and poisons,
    /// chill and shock).
    /// </summary>
    public static void Calm()
    {
        foreach (Projectile flying in Object.FindObjectsOfType<Projectile>())
            if (flying.GetComponent<ZNetView>() is ZNetView view && view.IsValid()) ZNetScene.instance.Destroy(flying.gameObject);
            else Object.Destroy(flying.gameObject);
        System.Type ticks = Plugin.PovAssembly.GetType("PassiveTree.AilmentTicks", true)!;
        object gauges = AccessTools.Field(Plugin.PovAssembly.GetType("PassiveTree.AilmentGauges", true), "Gauges").GetValue(null)!;
        foreach (Character hostile in HostWorld.Hostiles)
        {
            if (hostile == null) continue;
            if (hostile.GetComponent(ticks) is Component running) Object.DestroyImmediate(running);
            gauges.GetType().GetMethod("Remove", [typeof(Character)])!.Invoke(gauges, [hostile]);
        }
    }

    private static readonly Dictionary<string, float> Tunables =
        (Dictionary<string, float>)AccessTools.Field(typeof(PassiveTree.Tunables), "Values").GetValue(null)!;

    /// <summary>
    /// Sets the named PoV tunables (by default the base chances of critical hits and poison) to 0 until disposed, so
    /// hits come out exact.
    /// </summary>
    public static IDisposable Certain(params string[] tunables)
    {
        if (tunables.Length == 0) tunables = ["crit.base-chance", "ailment.poison.base-chance"];
        var saved = tunables.ToDictionary(key => key, key => Tunables[key]);
        foreach (string key in tunables) Tunables[key] = 0f;
        return new Restore(() => { foreach (var pair in saved) Tunables[pair.Key] = pair.Value; });
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>Holds a button for the given seconds, releases it and lets a second pass.</summary>
    public static void Press(string button, float hold, float after = 1f)
    {
        HostWorld.Button(button, true);
        HostWorld.Run(hold);
        HostWorld.Button(button, false);
        HostWorld.Run(after);
    }
}

/// <summary>Records the hits characters take (the damage as dealt, before resistances) while alive.</summary>
internal sealed class HitLog : IDisposable
{
    private static readonly List<(Character Target, HitData Hit)> Taken = new();
    private readonly Harmony harmony = new("tests.hit-log");

    public HitLog()
    {
        Taken.Clear();
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(HitLog), nameof(Record)));
    }

    private static void Record(Character __instance, HitData hit) => Taken.Add((__instance, hit.Clone()));

    public List<HitData> On(Character target) => Taken.Where(t => t.Target == target).Select(t => t.Hit).ToList();

    /// <summary>The typed hits only, without the untyped ticks of running bleeds and poisons.</summary>
    public List<HitData> Struck(Character target) => On(target).Where(h => h.m_damage.m_damage == 0f).ToList();

    public List<(Character Target, HitData Hit)> All => Taken.ToList();

    public void Dispose() => harmony.UnpatchAll(harmony.Id);
}
