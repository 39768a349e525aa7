/*
 * Drives the weapon-socket feature in the shared game world. Tests put weapons and gems into the
 * local player's bag and write socket strings straight into an item's custom data under one key.
 * They then open the socket panel with a middle click and act on it through simulated clicks and
 * drops. Results are read back through WeaponSockets.TryRead, the bag's contents, ItemDrop objects
 * in the world, or the last centre message. Order matters: OpenSockets must run before Socket or
 * ChiselButton can find a target, LastMessage empties the message list after each read, and Close
 * hides the bag again.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Button = UnityEngine.EventSystems.PointerEventData.InputButton;
using Object = UnityEngine.Object;

namespace ValheimWeaponGems.Tests;

/// <summary>
/// Tests in the world collection share one host world and one player bag, so xUnit runs them one
/// after another rather than in parallel.
/// </summary>
[Collection("world")]
public class SocketTests
{
    /// <summary>
    /// The legacy-socket test proves the window writes its rewritten string under exactly this key,
    /// so reads and writes here see the same data the socket code uses.
    /// </summary>
    private const string Key = "com.valheimweapongems.prototype.sockets";
    /// <summary>
    /// Fetched on every use, so it always reflects the current local player's inventory.
    /// </summary>
    private static Inventory Bag => HostWorld.LocalPlayer.GetInventory();

    /// <summary>Puts one item of the prefab in the bag's cell (x, y), as the game's own AddItem does.</summary>
    private static ItemDrop.ItemData Put(string prefab, int x, int y, int quality = 1, int stack = 1) =>
        Bag.AddItem(prefab, stack, quality, 0, 0L, "", new Vector2i(x, y), false, true, false);

    /// <summary>A sword in cell (0,0) whose sockets are given as "3|count|links|colours|records".</summary>
    private static ItemDrop.ItemData Sword(string sockets, string prefab = "SwordIron")
    {
        // Always cell (0,0), which is why OpenSockets clicks (0,0) by default and the tests place
        // gems and chisels from column 1 onward.
        ItemDrop.ItemData sword = Put(prefab, 0, 0);
        // Overwrites whatever sockets the sword rolled on entering the bag, so the test fixes
        // count, links, colours and contents exactly; e.g. "3|2|1|GR||" is two sockets, one link,
        // green then red, both empty.
        sword.m_customData[Key] = sockets;
        return sword;
    }

    /// <summary>
    /// Builds one stored socket record: the gem's prefab id, the byte from Version.Item.Level, then
    /// the cut gem's own saved fields, all Base64-encoded so the record fits as one field of the
    /// socket string.
    /// </summary>
    private static string Record(string gem, int rank = 1)
    {
        // Cut gives the gem at this rank, so the saved fields carry its quality into the record.
        ItemDrop.ItemData item = GemItemFactory.Cut(gem, rank);
        var package = new ZPackage();
        package.Write(gem);
        package.Write((byte)Version.Item.Level);
        item.Save(package);
        return package.GetBase64();
    }

    private static string[] Sockets(ItemDrop.ItemData weapon)
    {
        // Fails the test outright when the string cannot be parsed; in the returned slots a null
        // entry is an empty socket.
        Assert.True(WeaponSockets.TryRead(weapon, out string[] sockets));
        return sockets;
    }

    /// <summary>
    /// Pointer events are sent to this cell's GameObject, the same object a player's click would
    /// reach.
    /// </summary>
    private static GameObject Cell(int x, int y) => InventoryGui.instance.m_playerGrid.GetElement(x, y).m_go;

    /// <summary>Opens the bag and middle-clicks the weapon's cell; returns the socket panel.</summary>
    private static Transform OpenSockets(int x = 0, int y = 0)
    {
        InventoryGui.instance.Show();
        // The step gives the opened inventory a frame before the middle click arrives.
        HostWorld.Step();
        StandInPointer.Click(Cell(x, y), Button.Middle);
        // The panel is found by name under the player grid, and the assertion fails the test if
        // the click did not open it.
        Transform panel = InventoryGui.instance.m_playerGrid.transform.Find("VWG Weapon Socket");
        Assert.True(panel != null && panel.gameObject.activeSelf);
        return panel;
    }

    /// <summary>
    /// Single throws when no target, or more than one, has this index, so a wrong index fails
    /// loudly instead of clicking the wrong socket.
    /// </summary>
    private static GameObject Socket(Transform panel, int index) =>
        panel.GetComponentsInChildren<WeaponSocketTarget>().Single(t => t.Index == index).gameObject;

    /// <summary>Picks the bag's item at (x, y) up with a left click, then releases it on the socket.</summary>
    private static void DragOnto(Transform panel, int x, int y, int socket)
    {
        StandInPointer.Click(Cell(x, y), Button.Left);
        StandInPointer.Drop(Socket(panel, socket));
        // The step lets the insertion or refusal and its message complete before callers assert on
        // them.
        HostWorld.Step();
    }

    /// <summary>The last centre message since the previous call, so every check needs a message of its own.</summary>
    private static string LastMessage()
    {
        // Only the last entry counts, so earlier messages from the same action are ignored; null
        // means nothing was shown.
        string text = MessageHud.Shown.Count == 0 ? null : MessageHud.Shown[^1].Text;
        // Without this clear, a loop of checks could match a message left over from the previous
        // case.
        MessageHud.Shown.Clear();
        return text;
    }

    private static void Close()
    {
        // Hiding and stepping deactivates the socket panel, which the insert-and-extract test
        // confirms through activeSelf.
        InventoryGui.instance.Hide();
        HostWorld.Step();
    }

    [Fact]
    public void EveryGemBlankAndChiselIsRegisteredWithIconsTintsAndRecipes()
    {
        // Every test begins this way, so any single test can run alone or in any order within the
        // collection.
        TestWorld.Ensure();
        var ids = SocketGemKinds.Definitions.Select(d => d.PrefabId).ToList();
        Assert.Equal(28, ids.Count);
        // The 28 gems plus the uncut support blank and the three chisels must each be the same
        // prefab object in ObjectDB and ZNetScene, and listed in ZNetScene's prefab list.
        foreach (string id in ids.Concat(new[] { "VWG_GemUncutSupport", "VWG_SocketChisel", "VWG_LinkChisel", "VWG_ChromaticChisel" }))
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            Assert.True(prefab != null, id);
            Assert.Same(prefab, ZNetScene.instance.GetPrefab(id));
            Assert.Contains(prefab, ZNetScene.instance.m_prefabs);
        }
        ItemDrop.ItemData cleave = ObjectDB.instance.GetItemPrefab("VWG_GemActiveCleave").GetComponent<ItemDrop>().m_itemData;
        Assert.Equal("Cleave Skill Gem", cleave.m_shared.m_name);
        // The icon must be the 192-pixel texture with the given name.
        Assert.Equal(192, cleave.GetIcon().texture.width);
        Assert.Equal("VWG active_red area", cleave.GetIcon().texture.name);
        Assert.Equal("VWG support_red conversion", ObjectDB.instance.GetItemPrefab("VWG_GemSupportColdToFire").GetComponent<ItemDrop>().m_itemData.GetIcon().texture.name);
        // GetComponentInChildren with true also searches inactive children; the model's material
        // colour must equal the red socket tint.
        Assert.Equal((Color)SocketColours.Tint(SocketColor.Red),
            ObjectDB.instance.GetItemPrefab("VWG_GemActiveCleave").GetComponentInChildren<Renderer>(true).sharedMaterial.color);

        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "VWG_LinkChisel");
        Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
        Assert.Equal(1, recipe.m_minStationLevel);
        // Both the ingredients and their order are compared: 2 Wood, then 1 Stone.
        Assert.Equal(new[] { ("Wood", 2), ("Stone", 1) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
    }

    [Fact]
    public void TooltipsDescribeBlanksActivesSupportsAndSpells()
    {
        TestWorld.Ensure();
        string Tip(string prefab, int quality)
        {
            // Cell (7,3) is the last cell of the 8-column bag, away from the cells the other tests
            // use.
            ItemDrop.ItemData item = Put(prefab, 7, 3, quality);
            // The item is taken out of the bag list again, leaving the bag as it was; GetTooltip
            // needs only the item object.
            Bag.GetAllItems().Remove(item);
            return ItemDrop.ItemData.GetTooltip(item, quality, false, 0f, -1, false);
        }
        Assert.Equal("Uncut Support Gem\nRank: 3\n\nCut into a gem of the same rank.", Tip("VWG_GemUncutSupport", 3));
        string cleave = Tip("VWG_GemActiveCleave", 2);
        // Cleave's tooltip must equal CleaveAttack.Describe for the same rank, and the next line
        // pins its header, so a change on either side is caught.
        Assert.Equal(CleaveAttack.Describe(2), cleave);
        Assert.StartsWith("Active Skill Gem · Attack · Melee · Area\n\nSkill Level: 2\n", cleave);
        Assert.StartsWith("Support Gem · ", Tip("VWG_GemSupportColdToFire", 4));
        Assert.Contains("Skill Level: 4", Tip("VWG_GemSupportColdToFire", 4));
        string fireball = Tip("VWG_GemActiveFire", 2);
        Assert.StartsWith("<color=orange>Active Skill Gem · Fire</color>", fireball);
        // The damage row prints the rank's table damage inside orange colour tags.
        Assert.Contains($"Fire Damage: <color=orange>{SocketGemKinds.ActiveRank("VWG_GemActiveFire", 2).Damage}</color>", fireball);
    }

    [Fact]
    public void NewWeaponsRollSocketsOnEveryPathAndKeepThemAfterwards()
    {
        TestWorld.Ensure();
        void Rolled(ItemDrop.ItemData weapon)
        {
            // A rolled weapon has 1 to 6 sockets, all empty, no more links than FullLinks allows
            // for that count, and one colour per socket.
            Assert.True(WeaponSockets.TryRead(weapon, out string[] sockets, out int links, out SocketColor[] colours));
            Assert.InRange(sockets.Length, 1, 6);
            Assert.All(sockets, Assert.Null);
            Assert.InRange(links, 0, WeaponSockets.FullLinks(sockets.Length));
            Assert.Equal(sockets.Length, colours.Length);
        }
        // Crafting at the workbench.
        Put("Wood", 1, 0, stack: 20);
        InventoryGui gui = InventoryGui.instance;
        // Setting m_craftRecipe and calling OnCraftPressed crafts without clicking the recipe
        // list; the 20 Wood were placed in cell (1,0) just before.
        gui.m_craftRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "SwordIron");
        gui.OnCraftPressed();
        ItemDrop.ItemData crafted = Bag.GetAllItems().Single(i => i.m_dropPrefab.name == "SwordIron");
        Rolled(crafted);
        // Kept so the upgrade and the world drop below can be compared with it string for string.
        string data = crafted.m_customData[Key];
        // An upgrade keeps the source's sockets.
        gui.m_craftUpgradeItem = crafted;
        // With m_craftUpgradeItem set, the same button upgrades instead; quality 2 and an
        // unchanged string show the sockets were carried over, not rolled again.
        gui.OnCraftPressed();
        ItemDrop.ItemData upgraded = Bag.GetAllItems().Single(i => i.m_dropPrefab.name == "SwordIron");
        Assert.Equal(2, upgraded.m_quality);
        Assert.Equal(data, upgraded.m_customData[Key]);
        // Dropping it into the world keeps them too.
        ItemDrop dropped = ItemDrop.DropItem(upgraded, 1, Vector3.forward, Quaternion.identity);
        Assert.Equal(data, dropped.m_itemData.m_customData[Key]);
        // Destroyed so no stray world drop is left for later checks that search ItemDrop objects.
        Object.Destroy(dropped.gameObject);
        // A grant of the prefab, a fresh world drop and PoV loot each roll.
        Bag.GetAllItems().Clear();
        // The bag was emptied first, so Single finds only the granted axe.
        Assert.True(Bag.AddItem(ObjectDB.instance.GetItemPrefab("AxeBronze"), 1));
        Rolled(Bag.GetAllItems().Single());
        // Instantiating the prefab directly is the fresh world-drop path.
        ItemDrop fresh = Object.Instantiate(ObjectDB.instance.GetItemPrefab("SwordBronze"), Vector3.forward, Quaternion.identity).GetComponent<ItemDrop>();
        Rolled(fresh.m_itemData);
        Object.Destroy(fresh.gameObject);
        // The loot path sits in the PoV assembly and is reached by reflection: a List of its
        // nested Reward type, each Prefab field set, and a call to the static Materialize with a
        // default Context.
        var lootDrops = Plugin.PovAssembly.GetType("PassiveTree.Loot.LootDrops", true)!;
        System.Type rewardType = lootDrops.GetNestedType("Reward")!;
        var rewards = (System.Collections.IList)System.Activator.CreateInstance(typeof(List<>).MakeGenericType(rewardType))!;
        // Wood is the non-weapon control and must come out without the socket key.
        foreach (string prefab in new[] { "Battleaxe", "Wood" })
        {
            object reward = System.Activator.CreateInstance(rewardType)!;
            rewardType.GetField("Prefab")!.SetValue(reward, prefab);
            rewards.Add(reward);
        }
        object context = System.Activator.CreateInstance(lootDrops.GetNestedType("Context")!)!;
        // Random(1) yields the same sequence on every run.
        var loot = (List<ItemDrop.ItemData>)lootDrops.GetMethod("Materialize")!.Invoke(null, new[] { context, rewards, new System.Random(1) })!;
        Rolled(loot.Single(i => i.m_dropPrefab.name == "Battleaxe"));
        Assert.False(loot.Single(i => i.m_dropPrefab.name == "Wood").m_customData.ContainsKey(Key));
        // Clears the recipe so the shared GUI is not left pointing at it.
        gui.m_craftRecipe = null;
    }

    [Fact]
    public void MiddleClickOpensTheWindowAndAGemGoesInAndComesBack()
    {
        TestWorld.Ensure();
        // Three fully linked sockets coloured red, green and blue, all empty.
        ItemDrop.ItemData sword = Sword("3|3|3|RGB|||");
        Put("VWG_GemActiveCleave", 2, 0, quality: 3);
        Transform panel = OpenSockets();
        // Cleave goes into socket 0, the red one; the refusal test shows Cleave needs Red.
        DragOnto(panel, 2, 0, 0);
        Assert.DoesNotContain(Bag.GetAllItems(), i => i.m_dropPrefab.name == "VWG_GemActiveCleave");
        // The stored record must restore to quality 3, as it went in, and ActiveGem must report
        // that same record.
        Assert.Equal(3, WeaponSocketWindow.RestoreGem(Sockets(sword)[0]).m_quality);
        Assert.Equal(Sockets(sword)[0], WeaponSockets.ActiveGem(sword));

        // A left click on a filled socket extracts its gem; it lands in (1,0), the first free cell
        // with the sword in (0,0), still at quality 3.
        StandInPointer.Click(Socket(panel, 0), Button.Left);
        ItemDrop.ItemData back = Bag.GetItemAt(1, 0);
        Assert.Equal("VWG_GemActiveCleave", back.m_dropPrefab.name);
        Assert.Equal(3, back.m_quality);
        Assert.All(Sockets(sword), Assert.Null);
        Close();
        Assert.False(panel.gameObject.activeSelf);
    }

    [Fact]
    public void AMouseReleaseOverASocketInsertsTheGemInsteadOfDroppingIt()
    {
        TestWorld.Ensure();
        // Two sockets, green then red, with one link; Cleave fits only socket 1.
        ItemDrop.ItemData sword = Sword("3|2|1|GR||");
        Put("VWG_GemActiveCleave", 2, 0);
        Transform panel = OpenSockets();
        // The gem is picked up with a click, then the real mouse button is pressed and released
        // over socket 1, the way a player releases it, instead of using StandInPointer.Drop.
        StandInPointer.Click(Cell(2, 0), Button.Left);
        ZInput.SetPointer(Socket(panel, 1).transform.position);
        ZInput.SetMouseButton(0, true);
        HostWorld.Step();
        ZInput.SetMouseButton(0, false);
        HostWorld.Step(2);
        Assert.NotNull(Sockets(sword)[1]);
        // Only the sword remains in the bag and no Cleave exists in the world, so the release
        // inserted the gem rather than dropping it.
        Assert.Single(Bag.GetAllItems());
        Assert.DoesNotContain(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_dropPrefab?.name == "VWG_GemActiveCleave");
        Close();
    }

    [Fact]
    public void ExtractionDropsTheGemAtTheFeetWhenTheBagIsFullAndKeepsUnknownGems()
    {
        TestWorld.Ensure();
        // One red socket that already holds a Cleave record.
        ItemDrop.ItemData sword = Sword("3|1|0|R|" + Record("VWG_GemActiveCleave"));
        // Fills cells 1 to 31 of the 8-column bag with Wood, e.g. i = 9 goes to (1,1); with the
        // sword in (0,0) no cell is left free.
        for (int i = 1; i < 32; i++) Put("Wood", i % 8, i / 8);
        Transform panel = OpenSockets();
        StandInPointer.Click(Socket(panel, 0), Button.Left);
        Assert.Equal("Inventory full. The gem was dropped at your feet.", LastMessage());
        Assert.Null(Sockets(sword)[0]);
        ItemDrop dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.m_itemData.m_dropPrefab?.name == "VWG_GemActiveCleave");
        // The dropped gem must lie within 2 m of the player.
        Assert.True(Vector3.Distance(HostWorld.LocalPlayer.transform.position, dropped.transform.position) < 2f);
        Object.Destroy(dropped.gameObject);
        // A record whose gem is unknown stays socketed.
        var unknown = new ZPackage();
        // This record holds only an unknown prefab id and no item data, so restoring it must fail.
        unknown.Write("VWG_GemUnknown");
        sword.m_customData[Key] = "3|1|0|R|" + unknown.GetBase64();
        // The panel is reopened after the socket string was replaced directly, and socket 0 is
        // clicked.
        StandInPointer.Click(Socket(OpenSockets(), 0), Button.Left);
        Assert.Equal("The stored gem could not be restored.", LastMessage());
        // After the failure the record stays in socket 0 unchanged instead of being discarded.
        Assert.Equal(unknown.GetBase64(), Sockets(sword)[0]);
        Close();
    }

    [Fact]
    public void OpeningALegacySocketRewritesItWithTheGemsColour()
    {
        TestWorld.Ensure();
        ItemDrop.ItemData sword = Put("SwordIron", 0, 0);
        string record = Record("VWG_GemActiveCleave");
        // Removes the rolled string so only the old single-socket key remains, the form the window
        // has to migrate.
        sword.m_customData.Remove(Key);
        sword.m_customData["com.valheimweapongems.prototype.socket"] = record;
        OpenSockets();
        // Merely opening the panel rewrites it as one red socket with no links holding the same
        // record, and the old key is then removed.
        Assert.Equal("3|1|0|R|" + record, sword.m_customData[Key]);
        Assert.False(sword.m_customData.ContainsKey("com.valheimweapongems.prototype.socket"));
        Close();
    }

    [Fact]
    public void InsertionRefusesWrongColourOccupiedSecondActiveDuplicateSupportAndNonGems()
    {
        TestWorld.Ensure();
        // Four sockets R, G, R, R with a link value of 7; socket 0 holds Cleave, socket 2 holds
        // Cold to Fire, and sockets 1 and 3 are empty.
        string stored = "3|4|7|RGRR|" + Record("VWG_GemActiveCleave") + "||" + Record("VWG_GemSupportColdToFire") + "|";
        ItemDrop.ItemData sword = Sword(stored);
        Put("VWG_GemActiveLacerate", 2, 0);
        Put("VWG_GemSupportColdToFire", 3, 0);
        Put("Wood", 4, 0);
        Put("VWG_GemActiveCleave", 5, 0);
        Transform panel = OpenSockets();
        // Each case tries one refusal in turn (wrong colour, a filled socket, a second active gem,
        // a second copy of a socketed support, a non-gem) and must show its own message.
        foreach ((int x, int socket, string message) in new[]
                 {
                     (5, 1, "This gem requires a Red socket."),
                     (5, 0, "This socket is already occupied."),
                     (2, 3, "Only one Active Skill Gem can be socketed in a weapon."),
                     (3, 3, "You cannot socket two copies of the same Support Gem in one weapon."),
                     (4, 3, "Drag one compatible skill gem from your inventory."),
                 })
        {
            DragOnto(panel, x, 0, socket);
            Assert.Equal(message, LastMessage());
        }
        // No refusal changed the stored string, and all five items (sword, Lacerate, support,
        // Wood, Cleave) are still in the bag.
        Assert.Equal(stored, sword.m_customData[Key]);
        Assert.Equal(5, Bag.GetAllItems().Count);
        Close();
    }

    [Fact]
    public void FamilyRulesRefuseGemsTheWeaponCannotUse()
    {
        TestWorld.Ensure();
        // A mace with two linked, empty red sockets.
        ItemDrop.ItemData mace = Sword("3|2|1|RR||", "MaceIron");
        Put("VWG_GemActiveLacerate", 2, 0);
        Transform panel = OpenSockets();
        DragOnto(panel, 2, 0, 0);
        // The family rule refuses Lacerate, and both sockets stay empty.
        Assert.Equal("Lacerate requires a genuine sword or axe.", LastMessage());
        Assert.All(Sockets(mace), Assert.Null);
        Close();
    }

    /// <summary>
    /// Matches the button's GameObject name to its label; Single fails if the panel has none or
    /// several.
    /// </summary>
    private static GameObject ChiselButton(Transform panel, string label) =>
        panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == label).gameObject;

    [Fact]
    public void ChiselsRerollTheirPartAndUseOneChisel()
    {
        TestWorld.Ensure();
        // Two green sockets with no links.
        ItemDrop.ItemData sword = Sword("3|2|0|GG||");
        // A stack of two, so using one must leave exactly 1 in (1,0).
        Put("VWG_SocketChisel", 1, 0, stack: 2);
        Put("VWG_LinkChisel", 2, 0);
        Put("VWG_ChromaticChisel", 3, 0);
        Transform panel = OpenSockets();

        StandInPointer.Click(ChiselButton(panel, "Socket Chisel"), Button.Left);
        // The count is random, so it is read back and the message must quote it out of 6.
        int count = Sockets(sword).Length;
        Assert.Equal($"Socket Chisel used. Sockets: {count}/6.", LastMessage());
        Assert.Equal(1, Bag.GetItemAt(1, 0).m_stack);
        // Two sockets with no link, so the Link Chisel has something to reroll.
        sword.m_customData[Key] = "3|2|0|GG||";
        // 0.4 s of world time passes between chisel clicks.
        HostWorld.Run(0.4f);
        StandInPointer.Click(ChiselButton(panel, "Link Chisel"), Button.Left);
        Assert.Equal("Link Chisel used. Socket links rerolled.", LastMessage());
        Assert.True(WeaponSockets.TryRead(sword, out string[] sockets, out _, out SocketColor[] colours));
        Assert.Equal(2, sockets.Length);
        // The Link Chisel leaves the count and the colours alone; only the links change.
        Assert.Equal(new[] { SocketColor.Green, SocketColor.Green }, colours);
        // The only Link Chisel was used up, so its cell is empty.
        Assert.Null(Bag.GetItemAt(2, 0));
        HostWorld.Run(0.4f);
        StandInPointer.Click(ChiselButton(panel, "Chromatic Chisel"), Button.Left);
        Assert.Equal("Chromatic Chisel used. Socket colors rerolled.", LastMessage());
        Assert.Equal(2, Sockets(sword).Length);
        Assert.Null(Bag.GetItemAt(3, 0));
        Close();
    }

    [Fact]
    public void ChiselsRefuseSocketedGemsTooFewOrFullSocketsFullLinksAndAMissingChisel()
    {
        TestWorld.Ensure();
        // One empty red socket; the bag holds one Socket Chisel and one Link Chisel but no
        // Chromatic Chisel.
        ItemDrop.ItemData sword = Sword("3|1|0|R|");
        Put("VWG_SocketChisel", 1, 0);
        Put("VWG_LinkChisel", 2, 0);
        Transform panel = OpenSockets();
        foreach ((string sockets, string chisel, string message) in new[]
                 {
                     ("3|2|0|RR|" + Record("VWG_GemActiveCleave") + "|", "Socket Chisel", "Remove all socketed gems before using a Socket Chisel."),
                     ("3|1|0|R|", "Link Chisel", "This weapon needs at least two sockets to create links."),
                     ("3|3|3|RRR|||", "Link Chisel", "This weapon already has the maximum number of links."),
                     ("3|6|0|RRRRRR||||||", "Socket Chisel", "This weapon already has the maximum number of sockets."),
                     ("3|2|0|RR||", "Chromatic Chisel", "You need a Chromatic Chisel in your inventory."),
                 })
        {
            // Each case writes its own string and the refusal must leave it unchanged; e.g. six
            // sockets, already at the cap of 6, refuse a Socket Chisel.
            sword.m_customData[Key] = sockets;
            StandInPointer.Click(ChiselButton(panel, chisel), Button.Left);
            Assert.Equal(message, LastMessage());
            Assert.Equal(sockets, sword.m_customData[Key]);
        }
        // No chisel was consumed: the sword and both chisels remain.
        Assert.Equal(3, Bag.GetAllItems().Count);
        Close();
    }
}
