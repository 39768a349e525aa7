// Stand-in for the game's inventory window (assembly_valheim): InventoryGui with drag and crafting, InventoryGrid, and the UI input helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    // Builds the parts a scene did not provide: root, player grid and the two dialogs.
    private void Awake()
    {
        instance = this;
        if (m_inventoryRoot == null) m_inventoryRoot = Child<RectTransform>("Inventory", transform);
        if (m_playerGrid == null) m_playerGrid = Child<InventoryGrid>("PlayerGrid", m_inventoryRoot);
        if (m_splitDialog == null) (m_splitDialog = Child<SplitDialog>("SplitDialog", m_inventoryRoot)).gameObject.SetActive(false);
        if (m_variantDialog == null) (m_variantDialog = Child<VariantDialog>("VariantDialog", m_inventoryRoot)).gameObject.SetActive(false);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static T Child<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;

    public void Show()
    {
        m_inventoryRoot.gameObject.SetActive(true);
        m_playerGrid.UpdateInventory(LocalInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        SetupDragItem(null, null, 1);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static Inventory LocalInventory() => Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;

    // "Inventory" toggles the window; a left release away from the grid ends a drag outside.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("Inventory")) { if (IsVisible()) Hide(); else Show(); }
        if (!IsVisible()) return;
        m_playerGrid.UpdateInventory(LocalInventory());
        if (m_dragGo != null && ZInput.GetMouseButtonUp(0) && !m_playerGrid.Contains(ZInput.pointerPosition)) OnReleasedOutside();
    }

    // No drag: picks the item up. Dragging: puts it down in the clicked cell, swapping with what is there.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Inventory inventory = grid.GetInventory();
        if (m_dragGo == null)
        {
            if (item != null) SetupDragItem(item, inventory, item.m_stack);
            return;
        }
        if (m_dragInventory == inventory && inventory.ContainsItem(m_dragItem) && item != m_dragItem)
        {
            if (item != null) item.m_gridPos = m_dragItem.m_gridPos;
            m_dragItem.m_gridPos = pos;
            inventory.Changed(false, false);
        }
        SetupDragItem(null, null, 1);
    }

    // A weapon or ammo: equips it, or unequips it when it is equipped.
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || !item.IsWeapon() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item);
        else player.EquipItem(item);
    }

    // Drops the dragged amount in front of the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnReleasedOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null && player != null && m_dragInventory != null && m_dragInventory.RemoveItem(m_dragItem, m_dragAmount))
            ItemDrop.DropItem(m_dragItem, m_dragAmount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        SetupDragItem(null, null, 1);
    }

    // A null item ends the drag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("DragItem", typeof(RectTransform), typeof(Image));
        m_dragGo.transform.SetParent(m_inventoryRoot, false);
        Image icon = m_dragGo.GetComponent<Image>();
        icon.sprite = item.GetIcon();
        icon.raycastTarget = false;
    }

    public void OnCraftPressed()
    {
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
    }

    // Crafts m_craftRecipe, or upgrades m_craftUpgradeItem one quality level, paying the recipe's resources.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Inventory inventory = player.GetInventory();
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        foreach (Piece.Requirement requirement in m_craftRecipe.m_resources)
            if (requirement.m_resItem != null && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(quality)) return;
        foreach (Piece.Requirement requirement in m_craftRecipe.m_resources)
            if (requirement.m_resItem != null) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
        int variant = 0;
        var position = new Vector2i(-1, -1);
        if (m_craftUpgradeItem != null)
        {
            variant = m_craftUpgradeItem.m_variant;
            position = m_craftUpgradeItem.m_gridPos;
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, variant, player.GetPlayerID(), player.name,
            position, false, false, true);
        m_craftUpgradeItem = null;
    }
}

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}

public class VariantDialog : MonoBehaviour { }

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public UITooltip m_tooltip;
    }

    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;
    public Element GetElement(int x, int y) => m_elements.Find(element => element.m_pos.x == x && element.m_pos.y == y);

    // One cell per slot, laid out from the grid's top-left corner, showing the icon and tooltip of the item there.
    public void UpdateInventory(Inventory inventory)
    {
        int width = inventory?.GetWidth() ?? 0, height = inventory?.GetHeight() ?? 0;
        if (inventory != m_inventory || m_elements.Count != width * height) Rebuild(width, height);
        m_inventory = inventory;
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_icon.sprite = item?.GetIcon();
            if (item == null) element.m_tooltip.Set("", "");
            else element.m_tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, -1, false));
        }
    }

    private void Rebuild(int width, int height)
    {
        foreach (Element element in m_elements) Destroy(element.m_go);
        m_elements.Clear();
        var grid = (RectTransform)transform;
        grid.anchorMin = grid.anchorMax = grid.pivot = new Vector2(0f, 1f);
        grid.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var go = new GameObject("Slot " + x + "," + y, typeof(RectTransform), typeof(Image), typeof(UIInputHandler), typeof(UITooltip));
                var rect = (RectTransform)go.transform;
                rect.SetParent(grid, false);
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
                rect.anchoredPosition = new Vector2((x + 0.5f) * m_elementSpace, -(y + 0.5f) * m_elementSpace);
                var handler = go.GetComponent<UIInputHandler>();
                handler.m_onLeftClick = h => m_onSelected?.Invoke(this, ItemAt(h), GetButtonPos(h.gameObject));
                handler.m_onRightClick = h => m_onRightClick?.Invoke(this, ItemAt(h), GetButtonPos(h.gameObject));
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_icon = go.GetComponent<Image>(), m_tooltip = go.GetComponent<UITooltip>() });
            }
    }

    private ItemDrop.ItemData ItemAt(UIInputHandler handler)
    {
        Vector2i pos = GetButtonPos(handler.gameObject);
        return m_inventory?.GetItemAt(pos.x, pos.y);
    }

    // The cell of a slot object, or (-1,-1) for anything else.
    public Vector2i GetButtonPos(GameObject go)
    {
        Element element = m_elements.Find(e => e.m_go == go);
        return element != null ? element.m_pos : new Vector2i(-1, -1);
    }

    public bool Contains(Vector2 screenPoint)
    {
        var grid = (RectTransform)transform;
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(grid, screenPoint, null, out Vector2 local) && grid.rect.Contains(local);
    }
}

public class UIInputHandler : MonoBehaviour, IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftClick, m_onRightClick, m_onMiddleClick;
    public Action<UIInputHandler> m_onLeftDown, m_onRightDown, m_onMiddleDown;
    public Action<UIInputHandler> m_onLeftUp, m_onRightUp, m_onMiddleUp;

    /// <summary>
    /// Only clicks are dispatched in this stub, so the down and up actions are never invoked. The
    /// game's UIInputHandler also reports presses and releases for each button.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick(PointerEventData eventData)
    {
        switch (eventData.button)
        {
            case PointerEventData.InputButton.Left: m_onLeftClick?.Invoke(this); break;
            case PointerEventData.InputButton.Right: m_onRightClick?.Invoke(this); break;
            case PointerEventData.InputButton.Middle: m_onMiddleClick?.Invoke(this); break;
        }
    }
}

// Reports a drag released on this object.
public class UIDragHandler : MonoBehaviour, IDropHandler
{
    public Action<UIDragHandler> m_onReleasedOn;

    public void OnDrop(PointerEventData eventData) => m_onReleasedOn?.Invoke(this);
}

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private static UITooltip m_current;
    private static GameObject m_hovered;
    public string m_topic = "";
    public string m_text = "";

    // The tooltip being shown, if any.
    public static UITooltip Current => m_current;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    /// <summary>
    /// This stub only records which tooltip is hovered and never draws anything. The game's
    /// UITooltip opens its tooltip window on hover.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        m_hovered = gameObject;
        m_current = this;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    public static void HideTooltip()
    {
        m_current = null;
        m_hovered = null;
    }
}
