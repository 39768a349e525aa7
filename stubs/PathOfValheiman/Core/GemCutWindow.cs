// Stand-in for Path of Valheiman's gem-cutting window: lists the cuts an uncut blank offers and cuts the chosen one.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    public sealed class GemCutWindow : MonoBehaviour
    {
        private static GemCutWindow instance;
        private GameObject root;
        private RectTransform cutBody;
        private Canvas canvas;
        private ScrollRect scroll;
        private RectTransform content;
        private UITooltip blankTip;
        private ItemDrop.ItemData blank;
        private string uncut;
        private int openedFrame;
        private readonly List<string> entries = new List<string>();
        private readonly Dictionary<string, Button> cutButtons = new Dictionary<string, Button>();
        private int sel = -1;

        /// <summary>Opens the window for the local player's blanks of this prefab.</summary>
        internal static void Open(string prefab)
        {
            if (instance == null)
            {
                var go = new GameObject("PoV gem cutting", typeof(RectTransform));
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GemCutWindow>();
                instance.root = go;
                instance.canvas = go.AddComponent<Canvas>();
                instance.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                instance.cutBody = Rect("Body", (RectTransform)go.transform, new Vector2(480f, 420f));
            }
            instance.Fill(prefab);
        }

        public static void Close()
        {
            if (instance == null) return;
            instance.blank = null;
            instance.root.SetActive(false);
        }

        /// <summary>Builds the list of cuts for the blank kind and shows the window.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fill(string prefab)
        {
            Player player = Player.m_localPlayer;
            string role = GemItems.RoleOfUncut(prefab);
            var item = player?.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == prefab)
                .OrderByDescending(i => i.m_quality).FirstOrDefault();
            if (role == null || item == null) { Close(); return; }
            for (int i = cutBody.childCount - 1; i >= 0; i--) Destroy(cutBody.GetChild(i).gameObject);
            entries.Clear();
            cutButtons.Clear();
            uncut = prefab;
            blank = item;
            openedFrame = Time.frameCount;
            var icon = Rect("Blank", cutBody, new Vector2(64f, 64f));
            icon.gameObject.AddComponent<Image>().sprite = item.GetIcon();
            blankTip = UI.ItemTooltip.ForItem(icon.gameObject, item);
            var view = Rect("Cuts", cutBody, new Vector2(300f, 300f));
            scroll = view.gameObject.AddComponent<ScrollRect>();
            content = Rect("Content", view, new Vector2(300f, 0f));
            scroll.viewport = view;
            scroll.content = content;
            foreach (string choice in GemItems.Choices[role])
            {
                int index = entries.Count;
                entries.Add(choice);
                var row = Rect(choice, content, new Vector2(300f, 32f));
                row.anchoredPosition = new Vector2(0f, -32f * index);
                row.gameObject.AddComponent<Image>();
                row.gameObject.AddComponent<TextMeshProUGUI>().text = choice;
                var button = row.gameObject.AddComponent<Button>();
                button.onClick.AddListener(() => sel = index);
                cutButtons[choice] = button;
            }
            content.sizeDelta = new Vector2(300f, 32f * entries.Count);
            sel = entries.Count > 0 ? 0 : -1;
            var cut = Rect("Cut gem", cutBody, new Vector2(120f, 32f));
            cut.gameObject.AddComponent<Image>();
            cut.gameObject.AddComponent<Button>().onClick.AddListener(CutSelected);
            root.SetActive(true);
        }

        private void CutSelected()
        {
            // The click that opened the window must not also cut.
            if (blank == null || sel < 0 || sel >= entries.Count || Time.frameCount == openedFrame) return;
            string outcome = GemItems.Cut(Player.m_localPlayer.GetInventory(), blank, entries[sel]);
            if (outcome == null) Close();
            else Player.m_localPlayer.Message(MessageHud.MessageType.Center, outcome);
        }

        private static RectTransform Rect(string name, RectTransform parent, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            return rect;
        }
    }
}
