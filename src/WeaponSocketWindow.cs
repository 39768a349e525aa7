/*
 * Adds a socket panel to the player's inventory screen: middle-clicking a socketed weapon in the
 * player grid opens it, dragging a single gem onto a socket inserts it, clicking a filled socket
 * extracts the gem, and three chisel buttons reroll the weapon's sockets. Initialize patches the
 * game's inventory GUI through Harmony and resolves its private drag fields and methods by
 * reflection, so it must run before any other member is used. The selected weapon, its inventory
 * and the owning GUI are shared static state, which Close clears and each Update re-checks. Gems
 * are stored in socket records as Base64 packages that RestoreGem reads back.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimWeaponGems
{
    internal static class WeaponSocketWindow
    {
        /// <summary>
        /// Logger passed to Initialize; every later warning and debug message goes through it.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Private game methods resolved once in Initialize and later called through Invoke.
        /// </summary>
        private static System.Reflection.MethodInfo slotPosition,
            clearDrag, notifyInventory;
        /// <summary>
        /// Accessors for the GUI's private drag state, used to tell whether a drag is in progress
        /// and what it carries.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGui, GameObject> dragObject;
        private static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> draggedItem;
        private static AccessTools.FieldRef<InventoryGui, Inventory> dragSource;
        private static AccessTools.FieldRef<InventoryGui, int> dragAmount;
        /// <summary>
        /// Frame on which a socket release was last handled; it keeps the drag-handler callback,
        /// the outside-release prefix and ClickSocket from acting twice in one frame.
        /// </summary>
        private static int handledReleaseFrame = -1;
        /// <summary>
        /// Lazily built ring sprites, cached by the numeric value of the socket colour.
        /// </summary>
        private static readonly Sprite[] SocketFrames = new Sprite[4];
        /// <summary>
        /// InventoryGui the panel was built under; a different instance causes a rebuild.
        /// </summary>
        private static InventoryGui owner;
        private static RectTransform panel;
        private static TextMeshProUGUI heading;
        private static Image weaponIcon;
        private static Sprite linkSprite;
        private static readonly Image[] sockets = new Image[WeaponSockets.Maximum];
        /// <summary>
        /// Connector plates, where plate i joins socket i to socket i+1 when bit i of the link mask
        /// is set.
        /// </summary>
        private static readonly Image[] linksBehindSockets =
            new Image[5];
        private static readonly Image[] gemIcons =
            new Image[WeaponSockets.Maximum];
        private static readonly TextMeshProUGUI[] gemLevels =
            new TextMeshProUGUI[WeaponSockets.Maximum];
        private static TextMeshProUGUI socketCount;
        /// <summary>
        /// Currently selected weapon and the inventory it must remain in; both are null while the
        /// panel is closed.
        /// </summary>
        private static Inventory inventory;
        private static ItemDrop.ItemData weapon;

        /// <summary>
        /// Sets up all hooks as one unit: if any target is missing, every patch already applied is
        /// removed and the window stays disabled.
        /// </summary>
        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            var harmony = new Harmony("com.valheimweapongems.prototype.socket-window");

            // Applies a postfix from this class by name, throwing when the game method is absent
            // so the catch below undoes everything.
            void Patch(Type type, string method, string hook, params Type[] parameters)
            {
                var target = AccessTools.DeclaredMethod(type, method, parameters) ??
                             throw new MissingMethodException(type.FullName, method);
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.DeclaredMethod(
                    typeof(WeaponSocketWindow), hook)));
            }

            try
            {
                slotPosition = AccessTools.DeclaredMethod(typeof(InventoryGrid), "GetButtonPos",
                    new[] { typeof(GameObject) }) ??
                               throw new MissingMethodException("InventoryGrid.GetButtonPos(GameObject)");
                // The Invoke result is later cast to Vector2i, so a different return type is
                // rejected here.
                if (slotPosition.ReturnType != typeof(Vector2i))
                    throw new MissingMethodException("InventoryGrid.GetButtonPos(GameObject)");
                dragObject = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
                draggedItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>
                    ("m_dragItem");
                dragSource = AccessTools.FieldRefAccess<InventoryGui, Inventory>
                    ("m_dragInventory");
                dragAmount = AccessTools.FieldRefAccess<InventoryGui, int>
                    ("m_dragAmount");
                clearDrag = AccessTools.DeclaredMethod(typeof(InventoryGui), "SetupDragItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }) ??
                    throw new MissingMethodException("InventoryGui.SetupDragItem");
                notifyInventory = AccessTools.DeclaredMethod(typeof(Inventory), "Changed",
                    new[] { typeof(bool), typeof(bool) }) ?? throw new MissingMethodException("Inventory.Changed");
                var releaseOutside = AccessTools.DeclaredMethod(typeof(InventoryGui),
                    "OnReleasedOutside", Type.EmptyTypes) ??
                    throw new MissingMethodException("InventoryGui.OnReleasedOutside");
                // A socket owns its hitbox outside the native grid; release there.
                harmony.Patch(releaseOutside, prefix: new HarmonyMethod(AccessTools.DeclaredMethod(
                    typeof(WeaponSocketWindow), nameof(BeforeOutsideRelease))));
                // Postfix on every UI pointer click; OnSlotClick filters it down to middle clicks
                // on player grid slots.
                Patch(typeof(UIInputHandler), nameof(UIInputHandler.OnPointerClick),
                    nameof(OnSlotClick), new[] { typeof(PointerEventData) });
                Patch(typeof(InventoryGui), "Update", nameof(ValidateSelection));
                Patch(typeof(InventoryGui), "Hide", nameof(CloseOnHide));
                log.LogInfo("Weapon socket window installed for middle-click, Fireball insertion, and extraction.");
            }
            catch (Exception exception)
            {
                // Undoes patches applied before the failure, so the game is never left partly
                // patched.
                harmony.UnpatchSelf();
                log.LogWarning("Weapon socket window unavailable. " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Runs after the game handles a click; it opens the panel only for a middle click on a
        /// handler that has no middle-click behaviour of its own.
        /// </summary>
        private static void OnSlotClick(UIInputHandler __instance, PointerEventData __0)
        {
            if (__0.button != PointerEventData.InputButton.Middle || __instance.m_onMiddleClick != null ||
                __instance.m_onMiddleDown != null || __instance.m_onMiddleUp != null) return;
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // Opening is skipped while a drag is in progress or the split or variant dialog is
            // showing.
            if (gui == null || player == null || !InventoryGui.IsVisible() ||
                dragObject(gui) != null ||
                gui.m_splitDialog != null && gui.m_splitDialog.IsActive ||
                gui.m_variantDialog != null && gui.m_variantDialog.gameObject.activeInHierarchy) return;
            InventoryGrid grid = gui.m_playerGrid;
            if (grid == null || !__instance.transform.IsChildOf(grid.transform)) return;
            Inventory playerInventory = player.GetInventory();
            // Only the local player's own grid is accepted, not a container grid.
            if (playerInventory == null || grid.GetInventory() != playerInventory) return;
            try
            {
                // The slot coordinates come from the grid's private button lookup; a negative
                // coordinate means the clicked object is not a slot.
                Vector2i position = (Vector2i)slotPosition.Invoke(grid, new object[] { __instance.gameObject });
                if (position.x < 0 || position.y < 0) return;
                var item = playerInventory.GetItemAt(position.x, position.y);
                if (!WeaponSockets.TryRead(item, out string[] records)) return;
                // The panel is parented to one GUI instance, so a new InventoryGui gets a freshly
                // built panel and the old one is destroyed.
                if (panel == null || owner != gui) { if (panel != null) { panel.gameObject.SetActive(false); UnityEngine.Object.Destroy(panel.gameObject); } Build(gui); }
                inventory = playerInventory; weapon = item;
                // When older socket data is rewritten in the current format, the inventory is told
                // it changed.
                if (WeaponSockets.PersistLegacy(item, records)) NotifyChanged();
                heading.text = Localization.instance.Localize(item.m_shared.m_name); weaponIcon.sprite = item.GetIcon(); weaponIcon.enabled = weaponIcon.sprite != null;
                panel.SetAsLastSibling(); panel.gameObject.SetActive(true);
                RefreshSocket();
                if (GroundSlamAttack.SupportsSockets(weapon.m_dropPrefab?.name)) log.LogDebug("VWG opened " + weapon.m_dropPrefab.name + " sockets (" + records.Length + "/" + WeaponSockets.Maximum + ").");
            }
            catch (Exception exception)
            {
                Close();
                log.LogWarning("Could not open the weapon socket window. " +
                               exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Postfix on the GUI's Update, so it runs every frame and closes the panel once the weapon
        /// leaves the player's inventory or the inventory hides.
        /// </summary>
        private static void ValidateSelection(InventoryGui __instance)
        {
            if (weapon == null || owner != __instance) return;
            if (!InventoryGui.IsVisible() || Player.m_localPlayer == null ||
                inventory != Player.m_localPlayer.GetInventory() ||
                !inventory.ContainsItem(weapon)) Close();
        }

        private static void CloseOnHide(InventoryGui __instance)
        {
            if (owner == __instance) Close();
        }

        /// <summary>
        /// Hides the panel but keeps it built for reuse; preview bindings are released first so no
        /// tooltip points at a cleared socket.
        /// </summary>
        private static void Close()
        {
            FireballSkillPreview.UnbindSocket();
            FireballSkillPreview.UnbindSupport();
            weapon = null;
            inventory = null;
            if (panel != null) panel.gameObject.SetActive(false);
        }

        // Socket Chisels need the exact selected inventory, not merely a visible panel.
        private static bool HasSelection(InventoryGui gui) => owner == gui &&
            panel != null && panel.gameObject.activeInHierarchy && weapon != null &&
            Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory() &&
            inventory.ContainsItem(weapon);

        /// <summary>
        /// Prefix on the game's outside-release handler; returning false skips the game's method
        /// when the pointer is over a visible socket, because sockets lie outside the native grid.
        /// </summary>
        private static bool BeforeOutsideRelease(InventoryGui __instance)
        {
            if (owner != __instance || !ZInput.IsMouseActive()) return true;
            for (int index = 0; index < sockets.Length; index++)
            {
                Image socket = sockets[index];
                if (socket == null || !socket.gameObject.activeInHierarchy) continue;
                Canvas canvas = socket.canvas;
                // Screen-space overlay canvases need a null camera for the point conversion; other
                // render modes use the canvas camera.
                Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ?
                    null : canvas.worldCamera;
                if (SocketContains(socket.rectTransform, ZInput.pointerPosition, camera))
                {
                    HandleSocketRelease(__instance, index);
                    return false;
                }
            }
            return true;
        }

        // Pure inner-circle test.
        internal static bool SocketContains(RectTransform rect, Vector2 point, Camera camera)
        {
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, point, camera, out local)) return false;
            // The ring sprite's outer band fades out at radius 46 of its 96 pixels, and 46/96 is
            // about 0.4792, so the hit circle follows the drawn ring's edge rather than the square
            // rect.
            float radius = rect.rect.width * 0.479166667f;
            return local.sqrMagnitude <= radius * radius;
        }

        internal static void ReleaseOnSocket(int socketIndex) => HandleSocketRelease(InventoryGui.instance, socketIndex);

        /// <summary>
        /// Validates a dragged gem against the selected weapon and the target socket, then
        /// serializes it into the socket record and removes it from the inventory; each rejection
        /// shows a centred message.
        /// </summary>
        private static void HandleSocketRelease(InventoryGui gui, int socketIndex)
        {
            // This early return sits outside the try, so it leaves the drag untouched; every later
            // path ends in the finally, which clears the drag even when the gem is refused.
            if (gui == null || dragObject(gui) == null || handledReleaseFrame == Time.frameCount) return;
            handledReleaseFrame = Time.frameCount;
            try
            {
                ItemDrop.ItemData gem = draggedItem(gui);
                if (!HasSelection(gui)) return;
                SocketGemKind actualKind;
                // Only a single, unsplit gem that is taken from the selected inventory and still
                // inside it is accepted.
                if (dragSource(gui) != inventory ||
                    !SocketGemKinds.TryGet(gem?.m_dropPrefab?.name, out actualKind) ||
                    dragAmount(gui) != 1 || gem.m_stack != 1 || !inventory.ContainsItem(gem))
                { Say("Drag one compatible skill gem from your inventory."); return; }
                string[] records; int links; SocketColor[] colors;
                if (!WeaponSockets.TryRead(weapon, out records, out links, out colors) ||
                    socketIndex < 0 || socketIndex >= records.Length) return;
                // For active gems, a bow skill gem needs a weapon that supports Puncture, and a
                // bow accepts only these bow skill gems.
                if (actualKind == SocketGemKind.ActiveSkill && ((gem.m_dropPrefab.name == "VWG_GemActivePuncture" || gem.m_dropPrefab.name == "VWG_GemActiveIceShot" || gem.m_dropPrefab.name == "VWG_GemActiveLightningArrow" || gem.m_dropPrefab.name == "VWG_GemActiveTornadoShot" || gem.m_dropPrefab.name == "VWG_GemActiveToxicRain") &&
                    !PunctureAttack.SupportsWeapon(weapon) || WeaponFamilies.IsBow(weapon) && gem.m_dropPrefab.name != "VWG_GemActivePuncture" && gem.m_dropPrefab.name != "VWG_GemActiveIceShot" && gem.m_dropPrefab.name != "VWG_GemActiveLightningArrow" && gem.m_dropPrefab.name != "VWG_GemActiveTornadoShot" && gem.m_dropPrefab.name != "VWG_GemActiveToxicRain"))
                { Say("Bow skills require a compatible bow; this bow supports bow Active Skill Gems only."); return; }
                if (gem.m_dropPrefab.name == "VWG_GemActiveViperStrike" && !ViperStrikeAttack.SupportsWeapon(weapon))
                { Say("Viper Strike requires a genuine dagger or equipped fists/claws."); return; }
                if (gem.m_dropPrefab.name == "VWG_GemActiveFrostBlades" && !FrostBladesAttack.SupportsWeapon(weapon))
                { Say("Frost Blades requires a one-handed sword, dagger or axe, or equipped fists/claws."); return; }
                if (gem.m_dropPrefab.name == "VWG_GemActiveLacerate" && !LacerateAttack.SupportsWeapon(weapon))
                { Say("Lacerate requires a genuine sword or axe."); return; }
                if (gem.m_dropPrefab.name == "VWG_GemActiveEtherealKnives" && !EtherealKnivesAttack.SupportsWeapon(weapon))
                { Say("Ethereal Knives requires a genuine dagger weapon."); return; }
                if (SpearLanceAttack.IsLance(gem.m_dropPrefab.name) && !RapidAssaultAttack.SupportsWeapon(weapon))
                { Say("Lance skills require a genuine spear weapon."); return; }
                if (gem.m_dropPrefab.name == "VWG_GemActiveRapidAssault" && !RapidAssaultAttack.SupportsWeapon(weapon))
                { Say("Rapid Assault requires an equipped spear weapon family."); return; }
                if (gem.m_dropPrefab.name == "VWG_GemActiveCyclone" && !MeleeGemWeapons.Cyclone(weapon))
                { Say("Cyclone requires a compatible melee weapon."); return; }
                if ((gem.m_dropPrefab.name == "VWG_GemActiveGroundSlam" || gem.m_dropPrefab.name == "VWG_GemActiveJumpSlam") &&
                    !MeleeGemWeapons.HeavyBlunt(weapon))
                { Say("Slams require a compatible two-handed sledge or heavy blunt hammer."); return; }
                if (actualKind == SocketGemKind.ActiveSkill)
                {
                    var weaponPrefab = weapon.m_dropPrefab?.name;
                    // Weapons flagged by GroundSlamAttack accept only Cyclone and the two slam
                    // gems as their active skill.
                    if (GroundSlamAttack.SupportsSockets(weaponPrefab) &&
                        gem.m_dropPrefab.name != "VWG_GemActiveGroundSlam" &&
                        gem.m_dropPrefab.name != "VWG_GemActiveJumpSlam" &&
                        gem.m_dropPrefab.name != "VWG_GemActiveCyclone")
                    { Say("Iron Sledge supports Cyclone and Slam Active Skill Gems."); return; }
                }
                if (records[socketIndex] != null) { Say("This socket is already occupied."); return; }
                // A weapon without colour data rejects every insertion.
                if (colors == null || colors[socketIndex] != SocketColours.Required(gem.m_dropPrefab.name))
                { Say("This gem requires a " + SocketColours.Required(gem.m_dropPrefab.name) + " socket."); return; }
                // Scans the stored gems: any unreadable record blocks insertion, at most one
                // active gem is allowed, and a support gem may appear only once.
                foreach (string stored in records) if (stored != null)
                {
                    SocketGemKind kind; string storedPrefab;
                    if (!SocketGemKinds.TryRead(stored, out kind, out storedPrefab))
                    { Say("A stored socket gem could not be identified."); return; }
                    if (actualKind == SocketGemKind.ActiveSkill && kind == SocketGemKind.ActiveSkill) { Say("Only one Active Skill Gem can be socketed in a weapon."); return; }
                    if (actualKind == SocketGemKind.Support && storedPrefab == gem.m_dropPrefab.name)
                    { Say("You cannot socket two copies of the same Support Gem in one weapon."); return; }
                }
                var allItems = inventory.GetAllItems();
                int slot = allItems.IndexOf(gem);
                // Socketing needs an unstacked, unstackable weapon and a gem whose quality is
                // within its own range.
                if (slot < 0 || weapon.m_stack != 1 || weapon.m_shared.m_maxStackSize != 1 ||
                    gem.m_quality < 1 || gem.m_quality > gem.m_shared.m_maxQuality)
                { Say("This weapon or gem cannot be socketed."); return; }
                // A clone is saved at grid position (0,0), so the record does not depend on where
                // the gem sat in the inventory.
                var source = gem.Clone();
                source.m_gridPos = new Vector2i(0, 0);
                // Record layout is prefab name, one version byte, then the item's saved data;
                // RestoreGem reads the same fields in the same order.
                var package = new ZPackage();
                package.Write(gem.m_dropPrefab.name);
                package.Write((byte)Version.Item.Level);
                source.Save(package);
                string record = package.GetBase64();
                {
                    // The record is decoded again before anything changes, so a gem that cannot be
                    // restored at the same quality is never removed from the inventory.
                    if (RestoreGem(record)?.m_quality != gem.m_quality) throw new InvalidOperationException("The socket gem could not be read back.");
                    records[socketIndex] = record;
                    WeaponSockets.Write(weapon, records, links);
                    // The gem is removed by its index in the item list found above, then the
                    // inventory and the panel are updated.
                    allItems.RemoveAt(slot); NotifyChanged(); RefreshSocket();
                }
            }
            catch (Exception exception) { log.LogWarning("Socket insertion failed. " + exception.GetBaseException().Message); }
            finally { try { clearDrag.Invoke(gui, new object[] { null, null, 1 }); } catch (Exception clearException) { log.LogWarning("Could not clear the socket drag. " + clearException.GetBaseException().Message); } }
        }

        /// <summary>
        /// Called for a socket click; during a drag it acts as a release, otherwise it extracts the
        /// stored gem.
        /// </summary>
        internal static void ClickSocket(int socketIndex)
        {
            InventoryGui gui = InventoryGui.instance;
            // A release already handled this frame also ends the click, so an insertion is not
            // followed at once by an extraction.
            if (gui == null || handledReleaseFrame == Time.frameCount) return;
            if (dragObject(gui) != null) { HandleSocketRelease(gui, socketIndex); return; }
            if (!HasSelection(gui)) return;
            try
            {
                string[] records; int links;
                if (!WeaponSockets.TryRead(weapon, out records, out links) ||
                    socketIndex < 0 || socketIndex >= records.Length) return;
                string record = records[socketIndex];
                if (record == null) return;
                ItemDrop.ItemData gem = RestoreGem(record);
                if (gem == null) { Say("The stored gem could not be restored."); return; }
                // Searches row by row from the top-left for the first empty cell; in a 2-wide grid
                // with (0,0) filled, the gem goes to (1,0).
                for (int y = 0; y < inventory.GetHeight(); y++)
                    for (int x = 0; x < inventory.GetWidth(); x++)
                        if (inventory.GetItemAt(x, y) == null)
                        {
                            gem.m_gridPos = new Vector2i(x, y);
                            inventory.GetAllItems().Add(gem);
                            records[socketIndex] = null;
                            WeaponSockets.Write(weapon, records, links);
                            NotifyChanged(); RefreshSocket(); return;
                        }
                // With no free cell, the gem is dropped one unit ahead of and one unit above the
                // player; the socket is cleared only if the drop succeeds.
                var player = Player.m_localPlayer;
                Vector3 spawn = player.transform.position +
                    player.transform.forward + Vector3.up;
                if (ItemDrop.DropItem(gem, 1, spawn, Quaternion.identity) == null)
                { Say("The gem could not be dropped. It remains socketed."); return; }
                records[socketIndex] = null;
                WeaponSockets.Write(weapon, records, links);
                NotifyChanged(); RefreshSocket();
                Say("Inventory full. The gem was dropped at your feet.");
            }
            catch (Exception exception) { log.LogWarning("Socket extraction failed. " + exception.GetBaseException().Message); }
        }
        /// <summary>
        /// Runs a chisel reroll on the selected weapon; a null response means nothing happened and
        /// nothing is shown.
        /// </summary>
        private static void UseChisel(ChiselKind kind)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!HasSelection(gui) || dragObject(gui) != null) return;
            bool persisted;
            string response = SocketChisel.Reroll(inventory, weapon, kind, out persisted);
            if (response == null) return;
            // Changes are announced and redrawn only when the reroll reports it saved new socket
            // data.
            if (persisted) { NotifyChanged(); RefreshSocket(); }
            Say(response);
        }

        // Exact inverse of the item serializer used when a gem is socketed.
        internal static ItemDrop.ItemData RestoreGem(string record)
        {
            // Returns null for an unknown gem prefab, a different version byte, a missing item
            // prefab, or a result whose prefab, stack or quality does not match; callers treat
            // null as an unreadable gem.
            var package = new ZPackage(record);
            string prefabName = package.ReadString();
            SocketGemKind gemKind;
            if (!SocketGemKinds.TryGet(prefabName, out gemKind)) return null;
            var version = (Version.Item)package.ReadByte();
            if (version != Version.Item.Level) return null;
            var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            if (prefab == null || prefab.name != prefabName) return null;
            var template = prefab.GetComponent<ItemDrop>()?.m_itemData;
            if (template?.m_shared == null) return null;
            // Loading onto a clone of the prefab's item data fills in the shared data that the
            // saved package does not include.
            var restored = template.Clone();
            ItemDrop.ItemData.Load(package, restored, version);
            return restored.m_dropPrefab?.name == prefabName && restored.m_stack == 1 &&
                   restored.m_quality >= 1 && restored.m_quality <= template.m_shared.m_maxQuality ? restored : null;
        }

        /// <summary>
        /// Calls the inventory's private change method with both flags false; if it fails, the
        /// socket change stays in place and only a warning is logged.
        /// </summary>
        private static void NotifyChanged()
        {
            try { notifyInventory.Invoke(inventory, new object[] { false, false }); }
            catch (Exception exception) { log.LogWarning("Socket change committed, but inventory notification failed. " + exception.GetBaseException().Message); }
        }

        private static void Say(string message)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Redraws the panel from the weapon's socket data: count text, visible links, socket
        /// frames, gem icons and levels, and the preview bindings for each gem.
        /// </summary>
        private static void RefreshSocket()
        {
            FireballSkillPreview.UnbindSocket(); FireballSkillPreview.UnbindSupport();
            bool valid = WeaponSockets.TryRead(weapon, out string[] records, out int links, out SocketColor[] colours);
            // With unreadable data the count is 0, so every link and socket is hidden and the null
            // records array is never indexed.
            int count = valid ? records.Length : 0;
            string activeRecord = valid ? WeaponSockets.ActiveGem(weapon) : null;
            socketCount.text = !valid ? "Socket data unavailable" :
                "Sockets: " + count + "/" + WeaponSockets.Maximum +
                (count == WeaponSockets.Maximum ? " (MAX)" : "");
            for (int link = 0; link < linksBehindSockets.Length; link++)
            {
                Image plate = linksBehindSockets[link];
                // A plate appears only when both neighbouring sockets exist and its link bit is
                // set; for 3 sockets and mask 0b10, only the plate joining sockets 1 and 2 is
                // shown.
                bool show = link + 1 < count && (links & (1 << link)) != 0;
                plate.gameObject.SetActive(show);
                if (!show) continue;
                Vector2 from = SocketPosition(link, count), to = SocketPosition(link + 1, count), span = to - from;
                plate.rectTransform.anchoredPosition = (from + to) * 0.5f;
                // The plate spans the gap between socket centres minus 32, so horizontal
                // neighbours 58 apart get a 26-wide plate and vertical ones 49 apart get 17.
                plate.rectTransform.sizeDelta = new Vector2(span.magnitude - 32f, 9f);
                plate.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg);
            }
            for (int index = 0; index < sockets.Length; index++)
            {
                Image socket = sockets[index]; bool present = index < count;
                socket.gameObject.SetActive(present);
                if (!present) continue;
                socket.rectTransform.anchoredPosition = SocketPosition(index, count);
                SocketColor intendedColour = colours == null ? SocketColor.White : colours[index];
                // Each colour's ring is built once and reused by every socket of that colour.
                socket.sprite = SocketFrames[(int)intendedColour] ??=
                    MakeRing(intendedColour);
                ItemDrop.ItemData gem = null;
                if (records[index] != null) try { gem = RestoreGem(records[index]); }
                    catch (Exception exception) { log.LogWarning("Could not read socket " + (index + 1) + ". " + exception.GetBaseException().Message); }
                gemIcons[index].sprite = gem?.GetIcon();
                gemIcons[index].enabled = gemIcons[index].sprite != null;
                gemLevels[index].text = gem != null ? "Lv " + gem.m_quality : records[index] != null ? "Unavailable" : "";
                // The weapon's active gem gets the skill preview; support gems and the listed
                // active gems get the support preview.
                if (ExtraGems.Active(gem?.m_dropPrefab?.name) && string.Equals(records[index], activeRecord, StringComparison.Ordinal))
                    FireballSkillPreview.BindSocket(socket.gameObject, weapon, gem);
                else
                {
                    SocketGemKind boundKind;
                    if (SocketGemKinds.TryGet(gem?.m_dropPrefab?.name, out boundKind))
                    {
                        if (boundKind == SocketGemKind.Support || gem.m_dropPrefab.name == "VWG_GemActiveCleave" ||
                            gem.m_dropPrefab.name == "VWG_GemActiveCyclone" ||
                            gem.m_dropPrefab.name == "VWG_GemActiveGroundSlam" ||
                            gem.m_dropPrefab.name == "VWG_GemActiveJumpSlam" ||
                            gem.m_dropPrefab.name == "VWG_GemActiveRapidAssault" ||
                            SpearLanceAttack.IsWeaponProjectile(gem.m_dropPrefab.name) ||
                            gem.m_dropPrefab.name == "VWG_GemActiveLacerate" ||
                            gem.m_dropPrefab.name == "VWG_GemActiveFrostBlades" ||
                            gem.m_dropPrefab.name == "VWG_GemActiveViperStrike" ||
                            gem.m_dropPrefab.name == "VWG_GemActivePuncture" || gem.m_dropPrefab.name == "VWG_GemActiveIceShot" || gem.m_dropPrefab.name == "VWG_GemActiveLightningArrow" || gem.m_dropPrefab.name == "VWG_GemActiveTornadoShot" || gem.m_dropPrefab.name == "VWG_GemActiveToxicRain")
                            FireballSkillPreview.BindSupport(socket.gameObject, gem);
                    }
                }
            }
        }

        /// <summary>
        /// Places sockets two per row in a snake order, so each consecutive pair of sockets is
        /// adjacent for the link plates; with 5 sockets, index 2 sits at (29,-8), index 3 at
        /// (-29,-8) and index 4 at (0,-57).
        /// </summary>
        private static Vector2 SocketPosition(int index, int count)
        {
            int row = index / 2;
            int rows = (count + 2 - 1) /
                2;
            // A last row with one socket holds a single column, which centres that socket.
            int columns = Math.Min(2, count - row * 2);
            int column = row % 2 == 0 ? index % 2 : columns - 1 - (index % 2);
            return new Vector2((column - (columns - 1) / 2f) * 58f,
                -8f + ((rows - 1) / 2f - row) * 49f);
        }

        /// <summary>
        /// Creates the panel and all of its children once under the player grid; later openings
        /// only fill in data through RefreshSocket.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            // The pivot at the top-left corner and an offset of -16 place the panel's top-left
            // corner 16 units below the grid's centre.
            panel = Rect("VWG Weapon Socket", gui.m_playerGrid.transform, Vector2.zero,
                new Vector2(0f, 1f), new Vector2(0f, -16f), new Vector2(286f, 230f));
            // Owner is set before any text is created, because Text reads its font from the
            // owner's inventory root.
            owner = gui; panel.gameObject.SetActive(false);
            ImageOn(panel, new Color32(135, 105, 66, 255));
            ImageOn(At("Background", panel, 0f, 0f, 282f, 226f), new Color32(25, 25, 27, 247));
            ImageOn(At("Header rule", panel, 0f, 76f, 254f, 1f), new Color32(124, 91, 54, 255));
            weaponIcon = ImageOn(At("Weapon icon", panel, 0f, -23f, 164f, 164f), new Color(1f, 0.92f, 0.78f, 0.36f));
            weaponIcon.preserveAspect = true;
            if (linkSprite is null) linkSprite = MakeConnector();
            // Link plates are created before the sockets, so as earlier siblings they draw behind
            // the socket rings.
            for (int link = 0; link < linksBehindSockets.Length; link++)
            { linksBehindSockets[link] = ImageOn(At("Link " + (link + 1), panel, 0f, 0f, 0f, 7f), Color.white); linksBehindSockets[link].sprite = linkSprite; }
            for (int index = 0; index < sockets.Length; index++)
            {
                // The loop variable is copied so that each callback keeps its own socket index
                // instead of the shared counter.
                int captured = index;
                sockets[index] = ImageOn(At("Socket " + (index + 1), panel, 0f, 0f, 44f, 44f), Color.white);
                Image socket = sockets[index];
                socket.raycastTarget = true;
                // Receives a release when a drag ends on this socket; WeaponSocketTarget carries
                // the same index.
                socket.gameObject.AddComponent<UIDragHandler>().m_onReleasedOn += _ =>
                    ReleaseOnSocket(captured);
                socket.gameObject.AddComponent<WeaponSocketTarget>().Index = captured;
                (gemIcons[index] = ImageOn(At("Socket gem", socket.rectTransform, 0f, 4f, 31f, 31f),
                    Color.white)).preserveAspect = true;
                gemLevels[index] = Text(At("Gem level", socket.rectTransform, 0f, -13f, 44f, 14f), "", 10f);
            }
            socketCount = Text(At("Socket count", panel, 0f, 65f, 145f, 18f), "", 13f);
            AddChiselButton("Socket Chisel", -74f, ChiselKind.Socket);
            AddChiselButton("Link Chisel", 14f, ChiselKind.Link);
            AddChiselButton("Chromatic Chisel", 102f, ChiselKind.Chromatic);
            heading = Text(At("Weapon name", panel, -12f, 89f, 224f, 32f), "", 19f);
            heading.overflowMode = TextOverflowModes.Ellipsis;
            var close = At("Close", panel, 120f, 89f, 30f, 30f);
            var closeBackground = ImageOn(close, new Color32(71, 53, 38, 255));
            closeBackground.raycastTarget = true;
            var closeButton = close.gameObject.AddComponent<Button>();
            closeButton.targetGraphic = closeBackground;
            closeButton.navigation = new Navigation { mode = Navigation.Mode.None };
            closeButton.onClick.AddListener(Close);
            Text(At("Close label", close, 0f, 0f, 30f, 30f), "×", 22f);
        }

        /// <summary>
        /// Adds one chisel button; the 14 offset centres the three buttons at -88, 0 and 88 along
        /// the bottom edge.
        /// </summary>
        private static void AddChiselButton(string label, float x, ChiselKind kind)
        {
            RectTransform frame = At(label, panel, x - 14f, -94f, 78f, 28f);
            Image background = ImageOn(frame, new Color32(71, 53, 38, 255));
            background.raycastTarget = true;
            var button = frame.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => UseChisel(kind));
            Text(At("Chisel label", frame, 0f, 0f, 76f, 28f), label, 10f);
        }

        /// <summary>
        /// Creates a child that is anchored and pivoted at its parent's centre, so x and y are
        /// offsets from that centre.
        /// </summary>
        private static RectTransform At(string name, RectTransform parent, float x, float y,
                                        float width, float height)
        {
            return Rect(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(x, y), new Vector2(width, height));
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 anchor,
                                          Vector2 pivot, Vector2 position, Vector2 size)
        {
            // SetParent with false keeps the local values given here rather than preserving a
            // world position.
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot; rect.anchoredPosition = position; rect.sizeDelta = size;
            return rect;
        }

        private static Image ImageOn(RectTransform rect, Color color)
        {
            var image = rect.gameObject.AddComponent<Image>();
            // Images ignore the pointer by default; only sockets and buttons turn raycasting back
            // on.
            image.color = color; image.raycastTarget = false;
            return image;
        }

        // Use the game's own font.
        private static TextMeshProUGUI Text(RectTransform rect, string value, float size)
        {
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            // Takes the font of the first text component under the inventory root, including
            // inactive ones; without one, the component's default font stays.
            TMP_Text source = owner.m_inventoryRoot.GetComponentInChildren<TMP_Text>(true);
            if (source != null) text.font = source.font;
            text.text = value; text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color32(243, 223, 185, 255);
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Builds a 24 by 9 strip with a bronze border on rows 1 and 7 and columns 4 and 19, over a
        /// dark fill.
        /// </summary>
        private static Sprite MakeConnector()
        {
            var texture = new Texture2D(24, 9, TextureFormat.RGBA32, false);
            for (int y = 0; y < 9; y++) for (int x = 0; x < 24; x++)
                    texture.SetPixel(x, y, y is 1 or 7 || x is 4 or 19 ?
                        new Color32(159, 116, 70, 255) : new Color32(49, 48, 50, 255));
            // Uploads without mipmaps and frees the CPU copy of the pixels, so the texture cannot
            // be edited afterward.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, 24f, 9f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Draws a 96-pixel socket in bands by distance from the centre: a fading outer edge from
        /// 42, a bronze rim from 39 to 42 whose upper half is lighter, a dark band from 33 to 39,
        /// and a tinted interior.
        /// </summary>
        private static Sprite MakeRing(SocketColor color)
        {
            var pixels = new Color32[96 * 96];
            for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
            {
                float dx = x - 47.5f, dy = y - 47.5f, radius = new Vector2(dx, dy).magnitude;
                Color c;
                // Alpha is clamp(46 - radius), so the edge is opaque up to radius 45 and fully
                // clear from 46 outward.
                if (radius >= 42f) c = new Color(.13f, .13f, .15f, Mathf.Clamp01(46f - radius));
                else if (radius >= 39f) c = dy > 0f ? new Color(.65f, .47f, .29f) : new Color(.35f, .24f, .18f);
                else if (radius >= 33f) c = new Color(.14f, .15f, .17f);
                else { bool cross = Mathf.Abs(Mathf.Abs(dx) + Mathf.Abs(dy) - 22f) < 1.1f ||
                                    Mathf.Abs(dx) < 1f && Mathf.Abs(dy) < 23f;
                    // The diamond outline and vertical bar mix in 38 percent of the colour; the
                    // rest of the interior goes from 33 percent at the centre to 20 percent at
                    // radius 33.
                    c = Color.Lerp(new Color(.045f, .044f, .05f), SocketColours.Tint(color), cross ? .38f : .20f + .13f * (1f - radius / 33f)); }
                pixels[y * 96 + x] = c;
            }
            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels); texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f));
        }
    }
}
