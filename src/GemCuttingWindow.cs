/*
 * Builds and runs a scrolling gem-cutting catalogue inside another UI type's window, reached only
 * through reflection. Bind must run first: it caches that type's instance fields and its static
 * Close method. BeforeFill then runs ahead of the shell's fill method and, for custom cuts, resets
 * the shell state, finds the blank in the player's inventory and mounts a GemCuttingWindow on a
 * new panel. Build turns the matching gem definitions into rows, and RefreshRows draws them
 * through a small pool of row controls. Select, Update and Confirm handle mouse and key input and
 * pass the chosen cut to FireballGem.Cut.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimWeaponGems;

internal sealed class GemCuttingWindow : MonoBehaviour
{
    /// <summary>
    /// Number of preview-only rows added when the console toggle is on; they can be selected but
    /// can never be cut.
    /// </summary>
    private const int TestRows = 200;
    private const int VisibleRows = 9;
    private const float RowHeight = 38f;
    /// <summary>
    /// Height of the visible list: 9 rows × 38 = 342 units. The scroll maths in Select and
    /// RefreshRows depends on it.
    /// </summary>
    private const float ViewHeight = VisibleRows * RowHeight;
    private static readonly Color Ink = new(243f / 255f, 223f / 255f, 185f / 255f);
    private static readonly Color ButtonColor = new(67f / 255f, 48f / 255f, 35f / 255f);
    private static readonly Color SelectedColor = new(124f / 255f, 86f / 255f, 50f / 255f);
    /// <summary>
    /// Reflected instance fields of the shell type, filled once by Bind and then read or written on
    /// whatever shell instance BeforeFill receives.
    /// </summary>
    private static FieldInfo shellRoot, shellBody, shellCanvas, shellBlank, shellUncut, shellOpenedFrame;
    private static FieldInfo shellEntries, shellButtons, shellSelection, shellScroll, shellContent, shellBlankTip;
    private static Action closeShell;
    private static ManualLogSource log;
    private static bool testMode;
    /// <summary>
    /// The one window currently mounted. BeforeFill disables it before any refill, and OnDestroy
    /// clears it.
    /// </summary>
    private static GemCuttingWindow activeView;

    private ScrollRect scroll;
    private RectTransform content;
    private TextMeshProUGUI details, status;
    private Image previewIcon;
    private readonly List<Row> rows = new();
    private readonly List<VisibleRow> pool = new();
    private Button confirm;
    private TMP_FontAsset font;
    private ItemDrop.ItemData blank;
    /// <summary>
    /// lastConfirmFrame stops two cuts in one frame, for example a click and Enter together.
    /// mountedFrame lets Update ignore input for the frames right after opening.
    /// </summary>
    private int selected = -1, lastConfirmFrame = -1, mountedFrame;
    private bool testing, committed;

    internal static void Bind(Type shell)
    {
        // Resolves a declared instance field and checks that its type can be assigned to the
        // expected one. A missing or mismatched field throws at bind time instead of failing later
        // inside BeforeFill.
        FieldInfo Field(string name, Type type)
        {
            var field = AccessTools.DeclaredField(shell, name);
            if (field == null || field.IsStatic || !type.IsAssignableFrom(field.FieldType))
                throw new MissingFieldException(shell.FullName, name);
            return field;
        }

        shellRoot = Field("root", typeof(GameObject));
        shellBody = Field("cutBody", typeof(RectTransform));
        shellCanvas = Field("canvas", typeof(Canvas));
        shellBlank = Field("blank", typeof(ItemDrop.ItemData));
        shellUncut = Field("uncut", typeof(string));
        shellOpenedFrame = Field("openedFrame", typeof(int));
        shellEntries = Field("entries", typeof(IList));
        shellButtons = Field("cutButtons", typeof(IDictionary));
        shellSelection = Field("sel", typeof(int));
        shellScroll = Field("scroll", typeof(ScrollRect));
        shellContent = Field("content", typeof(RectTransform));
        shellBlankTip = Field("blankTip", typeof(UITooltip));

        var close = AccessTools.DeclaredMethod(shell, "Close", Type.EmptyTypes);
        // Close must be static, void and parameterless, because it is bound to a plain Action and
        // called without an instance.
        if (close?.IsStatic != true || close.ReturnType != typeof(void))
            throw new MissingMethodException(shell.FullName, "Close");
        closeShell = (Action)close.CreateDelegate(typeof(Action));
    }

    internal static void RegisterTestCommand(ManualLogSource logger)
    {
        log = logger;
        // Registers a cheat-only console command. It only flips the static flag, and Build reads
        // that flag when a window is created, so an open window keeps its old mode.
        _ = new Terminal.ConsoleCommand("vwg_cut_test",
            "Toggle 200 preview-only rows in VWG cutting menus for this session.",
            _ =>
            {
                testMode = !testMode;
                log.LogInfo("VWG cutting stress test " + (testMode ? "on" : "off") +
                    ". Close and reopen a VWG blank to apply.");
            }, isCheat: true, optionsFetcher: null);
    }

    /// <summary>
    /// Returns true to let the shell's own fill run for cuts that are not custom. Every custom path
    /// returns false, so the original never runs for them, even after an error.
    /// </summary>
    internal static bool BeforeFill(object __instance, string __0)
    {
        // Disabling the previous view triggers its OnDisable, which drops its blank and destroys
        // it before the body is rebuilt.
        if (activeView != null)
            activeView.gameObject.SetActive(false);
        if (!FireballGem.IsCustomCut(__0))
            return true;

        GemCuttingWindow view = null;
        try
        {
            var player = Player.m_localPlayer;
            // When several stacks share the prefab name, the highest-quality one is picked: with
            // ranks 1 and 3 in the inventory, the rank-3 item becomes the blank.
            var item = player?.GetInventory()?.GetAllItems()
                .Where(candidate => candidate.m_dropPrefab?.name == __0)
                .OrderByDescending(candidate => candidate.m_quality)
                .FirstOrDefault();
            if (item == null || !FireballGem.CanCut(__0))
            {
                closeShell();
                player?.Message(MessageHud.MessageType.Center, "Gem cutting is unavailable.");
                return false;
            }

            var opening = Stopwatch.StartNew();
            UITooltip.HideTooltip();
            var root = (GameObject)shellRoot.GetValue(__instance);
            var body = (RectTransform)shellBody.GetValue(__instance);
            ((IList)shellEntries.GetValue(__instance)).Clear();
            ((IDictionary)shellButtons.GetValue(__instance)).Clear();
            // Clears the shell's own selection, scroll and tooltip references so nothing points at
            // children about to be destroyed.
            shellSelection.SetValue(__instance, -1);
            shellScroll.SetValue(__instance, null);
            shellContent.SetValue(__instance, null);
            shellBlankTip.SetValue(__instance, null);
            // Snapshot field can hold last click's blank tip before Unity destroys children.
            for (int i = body.childCount - 1; i >= 0; i--)
            {
                var child = body.GetChild(i).gameObject;
                child.SetActive(false);
                // Destroy only takes effect at the end of the frame, so the children are
                // deactivated first. Otherwise the old layout could still draw or take clicks for
                // the rest of this frame.
                UnityEngine.Object.Destroy(child);
            }

            shellUncut.SetValue(__instance, __0);
            shellBlank.SetValue(__instance, item);
            shellOpenedFrame.SetValue(__instance, Time.frameCount);
            var rootCanvas = InventoryGui.instance.GetComponentInParent<Canvas>();
            ((Canvas)shellCanvas.GetValue(__instance)).sortingOrder = Mathf.Max(600, rootCanvas != null ? rootCanvas.rootCanvas.sortingOrder : 600) + 30;

            var panel = Rect("VWG catalogue", body, Vector2.one * .5f, Vector2.one * .5f, Vector2.zero, new(620f, 466f));
            view = panel.gameObject.AddComponent<GemCuttingWindow>();
            view.Build(panel, item, FireballGem.CutKind(__0));
            // Clears the UI focus so a button selected earlier does not react to the same submit
            // input as this window.
            EventSystem.current?.SetSelectedGameObject(null);
            activeView = view;
            root.SetActive(true);
            if (view.testing)
                log.LogInfo($"VWG cutting test opened {view.rows.Count} choices with {view.pool.Count} row controls in {opening.Elapsed.TotalMilliseconds:0.#} ms (UI build).");
        }
        catch (Exception error)
        {
            // Deactivating a half-built view runs OnDisable, which destroys it. The shell is then
            // closed and the reason is logged as a warning.
            if (view != null) view.gameObject.SetActive(false);
            closeShell();
            log.LogWarning("VWG cutting view unavailable. " + error.GetBaseException().Message);
        }
        return false;
    }

    /// <summary>
    /// Sets the blank and the test flag before any rows are made, because Select and RefreshRows
    /// rely on them. It builds every control once: later scrolling only moves and relabels the
    /// pooled rows.
    /// </summary>
    private void Build(RectTransform panel, ItemDrop.ItemData item, SocketGemKind kind)
    {
        blank = item;
        mountedFrame = Time.frameCount;
        testing = testMode;
        font = InventoryGui.instance.m_inventoryRoot.GetComponentInChildren<TMP_Text>(true)?.font;
        foreach (var definition in SocketGemKinds.Definitions)
        {
            // Only definitions of the kind chosen for this uncut prefab become rows. A prefab that
            // is not registered still gets a row, but with no icon.
            if (definition.Kind != kind) continue;
            var data = GemItemFactory.Registered(definition.PrefabId)?.GetComponent<ItemDrop>()?.m_itemData;
            rows.Add(new Row(definition.PrefabId, definition.Name, data?.GetIcon()));
        }

        if (testing)
            for (int number = 1; number <= TestRows; number++)
                rows.Add(new Row("preview-" + number, $"Preview entry {number:000}", null, true));

        Label(At("Title", panel, 0f, 206f, 590f, 32f),
            $"{Localization.instance.Localize(item.m_shared.m_name)}  /  Rank {item.m_quality}",
            24f, TextAlignmentOptions.Center);
        var region = At("Choices", panel, -142f, 0f, 302f, ViewHeight);
        Paint(region, new Color32(27, 23, 20, 245), true);
        region.gameObject.AddComponent<RectMask2D>();
        scroll = region.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = region;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.scrollSensitivity = RowHeight * 2f;
        // The content is as tall as all the rows together, but never shorter than the view. With
        // 209 rows it is 209 × 38 = 7942, so the scroll rect has 7942 − 342 = 7600 units of
        // travel.
        content = Rect("Choice content", region, new Vector2(0f, 1f), new Vector2(0f, 1f),
            Vector2.zero, new Vector2(302f, Mathf.Max(ViewHeight, rows.Count * RowHeight)));
        scroll.content = content;
        if (rows.Count > VisibleRows)
            AddScrollbar(panel);
        scroll.onValueChanged.AddListener(_ => RefreshRows());
        // Row virtualisation: at most 11 controls (9 visible plus 2 partly scrolled into view) are
        // created, however many rows exist. Each one is reused for whichever row index RefreshRows
        // gives it.
        for (int i = 0; i < Mathf.Min(rows.Count, VisibleRows + 2); i++)
        {
            var rowRect = Rect("Choice row", content, new(0f, 1f), new(0f, 1f), Vector2.zero, new(302f, RowHeight - 2f));
            var visible = new VisibleRow { Rect = rowRect, Background = Paint(rowRect, ButtonColor, true) };
            visible.Icon = Paint(At("Icon", rowRect, -129f, 0f, 32f, 32f), Color.white);
            visible.Icon.preserveAspect = true;
            visible.Label = Label(At("Name", rowRect, 16f, 0f, 256f, 36f), "", 18f, TextAlignmentOptions.MidlineLeft);
            // Reads visible.Index when clicked, not when created, so a click selects the row the
            // control shows at that moment.
            ButtonOn(visible.Background, () => Select(visible.Index, false));
            pool.Add(visible);
        }

        previewIcon = Paint(At("Selected gem", panel, 154f, 108f, 68f, 68f), Color.white);
        previewIcon.preserveAspect = true;
        details = Label(At("Details", panel, 154f, -30f, 262f, 192f), "", 18f, TextAlignmentOptions.TopLeft);
        Label(At("Controls", panel, 154f, -171f, 295f, 20f), "Arrows / D-pad to browse   Enter / A to cut", 13f);
        status = Label(At("Status", panel, 0f, -198f, 586f, 33f), "", 16f, TextAlignmentOptions.Center);
        confirm = AddButton(panel, "Cut gem", 220f, -143f, Confirm);
        AddButton(panel, "Close", 87f, -143f, closeShell);
        // With no rows, nothing is ever selected and the cut button stays disabled. Update returns
        // early for this case too.
        if (rows.Count > 0) Select(0, true);
        else confirm.interactable = false;
    }

    /// <summary>
    /// Maps the content's scroll offset to the first row drawn. An offset of 100 gives floor(100 /
    /// 38) = 2, so the pool shows rows 2 to 12, each placed at −index × 38. Pool controls past the
    /// last row are hidden but still get an index.
    /// </summary>
    private void RefreshRows()
    {
        if (content == null)
            return;

        int first = Mathf.Clamp(Mathf.FloorToInt(content.anchoredPosition.y / RowHeight),
            0, Mathf.Max(0, rows.Count - 1));
        for (int i = 0; i < pool.Count; i++)
        {
            var visible = pool[i];
            int index = first + i;
            visible.Rect.gameObject.SetActive(index < rows.Count);
            visible.Index = index;
            if (index >= rows.Count)
                continue;

            visible.Rect.anchoredPosition = new Vector2(0f, -index * RowHeight);
            visible.Label.text = rows[index].Label;
            visible.Icon.sprite = rows[index].Icon;
            visible.Icon.enabled = visible.Icon.sprite != null;
            visible.Background.color = index == selected ? SelectedColor : ButtonColor;
        }
    }

    /// <summary>
    /// Ignores indexes out of range, which makes Update's clamped navigation and stale row clicks
    /// harmless. With reveal set, it scrolls just far enough to bring the row into view.
    /// </summary>
    private void Select(int index, bool reveal)
    {
        if (blank == null || index < 0 || index >= rows.Count)
            return;

        bool changed = selected != index;
        selected = index;
        // Test mode logs only the first, middle and last selections, to confirm that the ends of a
        // long list are reachable.
        if (testing && changed && (index == 0 || index == rows.Count / 2 || index == rows.Count - 1))
            log.LogInfo($"VWG cutting test selected row {index + 1} of {rows.Count} ({rows[index].Id}).");

        var row = rows[index];
        if (reveal)
        {
            float top = content.anchoredPosition.y;
            float rowTop = index * RowHeight;
            // If the row is above the view, the view moves up to the row's top. Otherwise it moves
            // down only until the row's bottom fits. For row 20 with the view at 0: 760 + 38 − 342
            // = 456, and 1 − 456 / 7600 = 0.94, because a normalized position of 1 is the top.
            float next = rowTop < top ? rowTop : Mathf.Max(top, rowTop + RowHeight - ViewHeight);
            float scrollable = content.sizeDelta.y - ViewHeight;
            if (scrollable > 0f)
                scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(next / scrollable);
        }
        // Refreshes explicitly so the selection highlight moves even when the scroll position did
        // not change.
        RefreshRows();
        status.text = testing ? $"Test mode  /  {index + 1} of {rows.Count}" : $"{index + 1} of {rows.Count}";
        previewIcon.sprite = row.Icon;
        previewIcon.enabled = previewIcon.sprite != null;
        // Cutting is allowed only for real rows whose gem prefab is registered, and Confirm checks
        // this same flag again.
        confirm.interactable = !row.IsTest && GemItemFactory.Registered(row.Id) != null;
        if (row.IsTest)
        {
            details.text = row.Label + "\n\nUI test only. This entry cannot consume a blank.";
            return;
        }
        var definition = SocketGemKinds.Find(row.Id);
        int rank = blank.m_quality;
        // Support gems use the support tooltip, and listed actives use their attack's own
        // description. Any other active falls back to element damage and eitr cost from its rank
        // table, using the blank's quality as the rank.
        string secondary = definition.Kind == SocketGemKind.Support ? ExtraGems.SupportTooltip(row.Id, rank) :
            row.Id == "VWG_GemActiveToxicRain" ? ToxicRainAttack.Describe(rank) :
            row.Id == "VWG_GemActiveTornadoShot" ? TornadoShotAttack.Describe(rank) :
            row.Id == "VWG_GemActiveLightningArrow" ? LightningArrowAttack.Describe(rank) :
            row.Id == "VWG_GemActiveIceShot" ? IceShotAttack.Describe(rank) :
            row.Id == "VWG_GemActivePuncture" ? PunctureAttack.Describe(rank) :
            row.Id == "VWG_GemActiveLacerate" ? LacerateAttack.Describe(rank) :
            row.Id == "VWG_GemActiveFrostBlades" ? FrostBladesAttack.Describe(rank) :
            row.Id == "VWG_GemActiveViperStrike" ? ViperStrikeAttack.Describe(rank) :
            SpearLanceAttack.IsWeaponProjectile(row.Id) ? SpearLanceAttack.Describe(row.Id, rank) :
            row.Id == "VWG_GemActiveRapidAssault" ? RapidAssaultAttack.Describe(rank) :
            row.Id == "VWG_GemActiveCleave" ? CleaveAttack.Describe(rank) :
            row.Id == "VWG_GemActiveCyclone" ? CycloneChannel.Describe(rank) :
            row.Id == "VWG_GemActiveGroundSlam" ? GroundSlamAttack.Describe(rank) :
            row.Id == "VWG_GemActiveJumpSlam" ? JumpSlamAttack.Describe(rank) :
            $"{definition.Spell.Element} Damage: {SocketGemKinds.ActiveRank(row.Id, rank).Item1}\n" +
            $"Eitr Cost: {SocketGemKinds.ActiveRank(row.Id, rank).Item2}";
        details.text = $"{row.Label}\nRank {rank}  /  {definition.Attribute}\n\n{definition.Description}\n\n{secondary}";
    }

    private void Confirm()
    {
        // Stops a cut after a success, while the window is inactive, twice in one frame, with no
        // selection, or when the button is disabled.
        if (blank == null || committed || !isActiveAndEnabled || lastConfirmFrame == Time.frameCount ||
            selected < 0 || !confirm.interactable)
            return;
        lastConfirmFrame = Time.frameCount;

        var row = rows[selected];
        if (row.IsTest)
            return;
        // A non-null result is a message explaining why the cut failed, and the window stays open.
        // Null means success: the window is marked committed and the shell closes.
        string outcome = FireballGem.Cut(blank, row.Id);
        if (outcome != null)
            status.text = outcome;
        else
        {
            committed = true;
            closeShell();
        }
    }

    private void Update()
    {
        // Input is skipped until two frames after mounting so the press that opened the window is
        // not read again. It is also skipped while the console is open or the list is empty.
        if (blank == null || Time.frameCount <= mountedFrame + 1 || rows.Count == 0 || Console.IsVisible()) return;
        bool gamepad = ZInput.IsGamepadActive();
        // Arrow keys, D-pad and stick move one row, Page Up and Page Down move 9, and Home and End
        // jump to the ends. Every move is clamped and scrolls the row into view.
        if (ZInput.GetKeyDown(KeyCode.DownArrow) || (gamepad && (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")))) Select(Mathf.Min(rows.Count - 1, selected + 1), true);
        else if (ZInput.GetKeyDown(KeyCode.UpArrow) || (gamepad && (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")))) Select(Mathf.Max(0, selected - 1), true);
        else if (ZInput.GetKeyDown(KeyCode.PageDown)) Select(Mathf.Min(rows.Count - 1, selected + VisibleRows), true);
        else if (ZInput.GetKeyDown(KeyCode.PageUp)) Select(Mathf.Max(0, selected - VisibleRows), true);
        else if (ZInput.GetKeyDown(KeyCode.End)) Select(rows.Count - 1, true);
        else if (ZInput.GetKeyDown(KeyCode.Home)) Select(0, true);
        // Confirm is checked separately from navigation, so a move and a cut can happen in the
        // same frame. For gamepad, A's status is reset before cutting.
        if (ZInput.GetKeyDown(KeyCode.Return) || (gamepad && ZInput.GetButtonDown("JoyButtonA"))) { if (gamepad) ZInput.ResetButtonStatus("JoyButtonA"); Confirm(); }
    }

    /// <summary>
    /// Any deactivation, from the shell hiding or from BeforeFill replacing the view, drops the
    /// blank so no late input can cut, then destroys the window.
    /// </summary>
    private void OnDisable()
    {
        blank = null;
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (activeView == this)
            activeView = null;
    }

    private void AddScrollbar(RectTransform panel)
    {
        // The track sits at x 16, just right of the choices region, whose right edge is at −142 +
        // 151 = 9.
        var track = At("Scroll track", panel, 16f, 0f, 10f, ViewHeight);
        var trackImage = Paint(track, new(39f / 255f, 30f / 255f, 24f / 255f));
        trackImage.raycastTarget = true;
        var sliding = Rect("Sliding area", track, Vector2.zero, Vector2.one * .5f, Vector2.zero, Vector2.zero);
        // Rect makes both anchors the same point, so anchorMax is set to one afterwards to stretch
        // the sliding area and the thumb over their parent.
        sliding.anchorMax = Vector2.one;
        var handle = Rect("Scroll thumb", sliding, Vector2.zero, Vector2.one * .5f, Vector2.zero, Vector2.zero);
        handle.anchorMax = Vector2.one;
        var thumb = Paint(handle, SelectedColor, true);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle;
        bar.targetGraphic = thumb;
        // Bottom-to-top matches the scroll rect's normalized position, in which 1 is the top of
        // the list.
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.navigation = new Navigation { mode = Navigation.Mode.None };
        scroll.verticalScrollbar = bar;
    }

    private Button AddButton(RectTransform parent, string label, float x, float y, System.Action act)
    {
        var rect = At(label, parent, x, y, 120f, 32f);
        Label(At("Label", rect, 0f, 0f, 120f, 32f), label, 18f, TextAlignmentOptions.Center);
        return ButtonOn(Paint(rect, ButtonColor, true), act);
    }

    private static Button ButtonOn(Image image, System.Action act)
    {
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        // Unity navigation is turned off so only Update's own key handling moves the selection.
        button.navigation = new() { mode = Navigation.Mode.None };
        button.onClick.AddListener(() => act());
        return button;
    }

    private TextMeshProUGUI Label(RectTransform rect, string text, float size, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
    {
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) label.font = font;
        label.text = text;
        label.fontSize = size;
        label.alignment = alignment;
        label.color = Ink;
        // Labels do not take raycasts, so clicks on a row's text reach the background button
        // underneath.
        label.raycastTarget = false;
        return label;
    }

    private static Image Paint(RectTransform rect, Color color, bool raycast = false)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    /// <summary>
    /// Places a child by its centre, as an offset from the parent's centre.
    /// </summary>
    private static RectTransform At(string name, RectTransform parent, float x, float y, float width, float height)
        => Rect(name, parent, Vector2.one * .5f, Vector2.one * .5f, new(x, y), new(width, height));

    private static RectTransform Rect(string name, RectTransform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>
    /// One catalogue entry. The id is a gem prefab id, or a preview id when IsTest is set.
    /// </summary>
    private sealed class Row
    {
        internal readonly string Id, Label;
        internal readonly Sprite Icon;
        internal readonly bool IsTest;

        internal Row(string id, string label, Sprite icon, bool isTest = false)
        {
            Id = id;
            Label = label;
            Icon = icon;
            IsTest = isTest;
        }
    }

    /// <summary>
    /// A pooled row control. Index is the row it currently shows, set by RefreshRows and read when
    /// it is clicked.
    /// </summary>
    private sealed class VisibleRow
    {
        internal RectTransform Rect;
        internal TextMeshProUGUI Label;
        internal Image Icon, Background;
        internal int Index;
    }
}
