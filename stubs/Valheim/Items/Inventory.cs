// Stand-in for the game's grid Inventory (assembly_valheim): items on a width x height grid with stacking.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is discarded in this stub. The game's Inventory stores it for its
    /// window and also tracks total weight, which this stub never computes.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    // The live list: callers may edit it and then call Changed.
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    public bool HaveEmptySlot() => FindEmptySlot().x >= 0;

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    // Scans rows top to bottom, then columns; (-1,-1) when full.
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    // Creates a fresh item of the named prefab at position when that cell is free; otherwise at the first empty cell,
    // unless exactPosition asks for that cell only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool exactPosition, bool notify)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_customData = new Dictionary<string, string>();
        bool free = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height && GetItemAt(position.x, position.y) == null;
        if (!free) position = exactPosition ? new Vector2i(-1, -1) : FindEmptySlot();
        if (position.x < 0) return null;
        item.m_gridPos = position;
        m_inventory.Add(item);
        if (notify) Changed(false, false);
        return item;
    }

    // Tops up matching stacks first, then places the rest in empty cells, one full stack per cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            if (moved <= 0) continue;
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        for (ItemDrop.ItemData part = null; item.m_stack > 0 && part != item;)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0) { Changed(false, false); return false; }
            part = item;
            if (item.m_stack > item.m_shared.m_maxStackSize) { part = item.Clone(); part.m_stack = item.m_shared.m_maxStackSize; item.m_stack -= part.m_stack; }
            part.m_gridPos = slot;
            m_inventory.Add(part);
        }
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed(false, false);
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    // Removes amount items with this shared name, smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        var matches = m_inventory.FindAll(item => item.m_shared.m_name == name);
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (var item in matches)
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool sorted, bool silent)
    {
        if (sorted) m_inventory.Sort((a, b) => (a.m_gridPos.y * m_width + a.m_gridPos.x).CompareTo(b.m_gridPos.y * m_width + b.m_gridPos.x));
        if (!silent) m_onChanged?.Invoke();
    }
}
