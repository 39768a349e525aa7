// Stand-in for the game's merchants (assembly_valheim): Trader stock, the StoreGui shop window, and the Interactable/Hoverable contracts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Trader : MonoBehaviour, Interactable, Hoverable
{
    [System.Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_name = "";
        public string m_tooltip = "";
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
        public bool m_levelUpEffect;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    [System.Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_dialog = "";
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();

    // Stock whose required global key (if any) is set in the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() => m_items.FindAll(item =>
        string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null) return false;
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Shows a fixed [E] label, whereas the game shows the bound use key through localization
    /// tokens.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] Trade");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    // Row template: TMP_Text children named "name" and "price".
    public GameObject m_listElement;
    public ItemDrop m_coinPrefab;
    private Trader m_trader;
    private readonly List<GameObject> m_itemList = new List<GameObject>();
    private List<Trader.TradeItem> m_rowItems = new List<Trader.TradeItem>();
    private Trader.TradeItem m_selectedItem;

    private void Awake()
    {
        instance = this;
        if (m_rootPanel == null) (m_rootPanel = new GameObject("Store", typeof(RectTransform))).transform.SetParent(transform, false);
        if (m_listRoot == null) m_listRoot = new GameObject("ItemList", typeof(RectTransform)).transform as RectTransform;
        m_listRoot.SetParent(m_rootPanel.transform, false);
        if (m_listElement == null)
        {
            m_listElement = new GameObject("ElementTemplate", typeof(RectTransform));
            m_listElement.transform.SetParent(m_rootPanel.transform, false);
            foreach (string name in new[] { "name", "price" })
                new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(m_listElement.transform, false);
            m_listElement.SetActive(false);
        }
        m_rootPanel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;
    public Trader GetTrader() => m_trader;
    public List<GameObject> GetRows() => m_itemList;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    // One row per available trade item, the first one selected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        foreach (Trader.TradeItem item in items)
        {
            GameObject row = Instantiate(m_listElement, m_listRoot, false);
            row.SetActive(true);
            foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(true))
                if (text.name == "name") text.text = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
                else if (text.name == "price") text.text = item.m_price.ToString();
            m_itemList.Add(row);
        }
        m_rowItems = items;
        m_selectedItem = items.Count > 0 ? items[0] : null;
    }

    public void SelectItem(int index) => m_selectedItem = index >= 0 && index < m_rowItems.Count ? m_rowItems[index] : null;

    // Pays with coins from the local player's inventory and adds the stack.
    public bool BuySelectedItem()
    {
        Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
        if (m_selectedItem == null || inventory == null || m_coinPrefab == null) return false;
        string coins = m_coinPrefab.m_itemData.m_shared.m_name;
        if (inventory.CountItems(coins) < m_selectedItem.m_price || !inventory.HaveEmptySlot()) return false;
        ItemDrop.ItemData bought = inventory.AddItem(m_selectedItem.m_prefab.name, m_selectedItem.m_stack, m_selectedItem.m_prefab.m_itemData.m_quality,
            m_selectedItem.m_prefab.m_itemData.m_variant, 0L, "", new Vector2i(-1, -1), true, false, true);
        if (bought == null) return false;
        // Only the coins are removed; the game's purchase also plays buy effects and shows a
        // message, neither of which happens here.
        inventory.RemoveItem(coins, m_selectedItem.m_price);
        return true;
    }
}
