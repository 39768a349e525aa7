/*
 * Drives the shared in-process world through real input to test three things: PoV's cut window for
 * gem blanks, the gem vendor's placement and store, and the suppression of PoV skill-gem rewards
 * in new loot. Helpers press buttons and keys over whole frames, click UI objects found by name,
 * and close windows afterwards so the next test starts clean. Vendor tests simulate a world
 * restart by bumping the world UID, and always restore the vendor to enabled at price 1. Tests
 * that need the vendor or suppression switched off share one separately started host process.
 */
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class VendorCuttingLootTests
{
    /// <summary>
    /// This is null once no cutting window exists, which is how the tests detect that the window
    /// closed.
    /// </summary>
    private static GameObject Panel => Object.FindObjectsByType<GemCuttingWindow>(FindObjectsSortMode.None).FirstOrDefault()?.gameObject;

    /// <summary>
    /// The blank goes into grid cell (0,0), which is the cell `OpenCutWindow` right-clicks. `rank`
    /// becomes the item's quality.
    /// </summary>
    private static ItemDrop.ItemData Blank(string blank, int rank, int stack = 1) =>
        HostWorld.LocalPlayer.GetInventory().AddItem(blank, stack, rank, 0, 0L, "", new Vector2i(0, 0), false, true, true);

    /// <summary>Opens the bag and right-clicks the first cell, as a player opens PoV's cut window for a blank.</summary>
    private static GameObject OpenCutWindow()
    {
        // The button is pressed and released over separate frames so the game sees one toggle and
        // opens the inventory.
        HostWorld.Button("Inventory", true);
        HostWorld.Step();
        HostWorld.Button("Inventory", false);
        HostWorld.Step();
        StandInPointer.Click(InventoryGui.instance.m_playerGrid.GetElement(0, 0).m_go, PointerEventData.InputButton.Right);
        return Panel;
    }

    private static void Press(KeyCode key)
    {
        // The two frames first let any just-opened window settle. The key is then held for one
        // frame and released on the next.
        HostWorld.Step(2);
        ZInput.SetKey(key, true);
        HostWorld.Step();
        ZInput.SetKey(key, false);
        HostWorld.Step();
    }

    private static void CloseWindows()
    {
        // Both windows are closed and a frame is stepped, so destroyed objects are gone before the
        // next test looks for `Panel`.
        PassiveTree.Gems.GemCutWindow.Close();
        InventoryGui.instance.Hide();
        HostWorld.Step();
    }

    /// <summary>
    /// `label` picks one of several same-named rows by the text of its first TMP_Text. `First`
    /// throws if nothing matches, which fails the test.
    /// </summary>
    private static GameObject Child(GameObject root, string name, string label = null) => root.GetComponentsInChildren<RectTransform>()
        .Select(r => r.gameObject).First(g => g.name == name && (label == null || g.GetComponentInChildren<TMP_Text>().text == label));

    private static string Text(GameObject root, string name) => Child(root, name).GetComponent<TMP_Text>().text;

    [Fact]
    public void CutWindowTurnsTheBlankIntoTheChosenGemAtItsRank()
    {
        TestWorld.Ensure();
        try
        {
            Blank("PT_GemUncutEffect", 3);
            GameObject panel = OpenCutWindow();
            // The second active-skill definition is chosen because the window starts on the first.
            // Clicking the second shows that the selection really changes.
            var choice = SocketGemKinds.Definitions.Where(d => d.Kind == SocketGemKind.ActiveSkill).ElementAt(1);
            Assert.Equal("Uncut Skill Gem  /  Rank 3", Text(panel, "Title"));
            StandInPointer.Click(Child(panel, "Choice row", choice.Name), PointerEventData.InputButton.Left);
            Assert.StartsWith($"{choice.Name}\nRank 3", Text(panel, "Details"));
            StandInPointer.Click(Child(panel, "Cut gem"), PointerEventData.InputButton.Left);
            // The rank-3 blank had a stack of 1, so after the cut the gem must be the only item
            // left.
            ItemDrop.ItemData gem = Assert.Single(HostWorld.LocalPlayer.GetInventory().GetAllItems());
            Assert.Equal((choice.PrefabId, 3), (gem.m_dropPrefab.name, gem.m_quality));
            HostWorld.Step();
            Assert.Null(Panel);
        }
        finally { CloseWindows(); }
    }

    [Fact]
    public void CutRefusalsShowInTheStatusLineAndKeepTheBlank()
    {
        TestWorld.Ensure();
        Inventory bag = HostWorld.LocalPlayer.GetInventory();
        try
        {
            ItemDrop.ItemData blank = Blank("VWG_GemUncutSupport", 2, stack: 2);
            // With the blank, these 31 Wood stacks leave no free cell. The blank's stack of 2
            // keeps one blank in its cell, so the gem has nowhere to go.
            for (int i = 1; i < 32; i++) bag.AddItem("Wood", 1, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, true);
            GameObject panel = OpenCutWindow();
            var first = SocketGemKinds.Definitions.First(d => d.Kind == SocketGemKind.Support);
            Assert.Equal("Uncut Support Gem  /  Rank 2", Text(panel, "Title"));
            Assert.StartsWith($"{first.Name}\nRank 2", Text(panel, "Details"));

            Press(KeyCode.Return);
            Assert.Equal("No room in the bag for the cut gem.", Text(panel, "Status"));
            // Hiding the inventory is enough for the window to treat the bag as gone.
            InventoryGui.instance.Hide();
            StandInPointer.Click(Child(panel, "Cut gem"), PointerEventData.InputButton.Left);
            Assert.Equal("The bag is no longer available.", Text(panel, "Status"));
            InventoryGui.instance.Show();
            // The blank is taken out of the item list directly, so its stack stays at 2 and the
            // refusals can be seen to consume nothing.
            bag.GetAllItems().Remove(blank);
            HostWorld.Step();
            StandInPointer.Click(Child(panel, "Cut gem"), PointerEventData.InputButton.Left);
            Assert.Equal("The blank is no longer in the bag.", Text(panel, "Status"));
            Assert.Equal((31, 2), (bag.GetAllItems().Count, blank.m_stack));

            // Emptying row 3 makes room. The same blank object is put back so the cut can find it
            // again.
            bag.GetAllItems().RemoveAll(i => i.m_gridPos.y == 3);
            bag.GetAllItems().Add(blank);
            Press(KeyCode.Return);
            // The cut uses one blank from the stack of 2.
            Assert.Equal(1, blank.m_stack);
            Assert.Contains(bag.GetAllItems(), i => i.m_dropPrefab.name == first.PrefabId && i.m_quality == 2);
        }
        finally { CloseWindows(); }
    }

    [Fact]
    public void CutWithoutABlankIsUnavailableAndTestRowsCannotBeCut()
    {
        TestWorld.Ensure();
        // The cheat state is recorded so it can be restored. `vwg_cut_test` is toggled on here and
        // toggled off again in finally.
        bool cheats = Terminal.m_cheat;
        if (!cheats) HostWorld.RunConsoleLine("devcommands");
        try
        {
            ItemDrop.ItemData blank = Blank("PT_GemUncutEffect", 1);
            int mark = TestWorld.Mark;
            HostWorld.RunConsoleLine("vwg_cut_test");
            Assert.Contains("VWG cutting stress test on. Close and reopen a VWG blank to apply.", TestWorld.Since(mark));
            GameObject panel = OpenCutWindow();
            Press(KeyCode.End);
            // The expected row count is the active-skill definitions plus 200 test rows. After End
            // the last row is selected, and it is a test row, so Cut is disabled and Return does
            // nothing.
            int rows = SocketGemKinds.Definitions.Count(d => d.Kind == SocketGemKind.ActiveSkill) + 200;
            Assert.Equal($"Test mode  /  {rows} of {rows}", Text(panel, "Status"));
            Assert.False(Child(panel, "Cut gem").GetComponent<UnityEngine.UI.Button>().interactable);
            Press(KeyCode.Return);
            Assert.Same(blank, Assert.Single(HostWorld.LocalPlayer.GetInventory().GetAllItems()));

            HostWorld.LocalPlayer.GetInventory().GetAllItems().Clear();
            int shown = MessageHud.Shown.Count;
            // With the bag emptied, refilling the window for that blank must show the unavailable
            // message and close the window on the next frame.
            panel.GetComponentInParent<PassiveTree.Gems.GemCutWindow>().Fill("PT_GemUncutEffect");
            Assert.Equal("Gem cutting is unavailable.", MessageHud.Shown.Skip(shown).Single().Text);
            HostWorld.Step();
            Assert.Null(Panel);
        }
        finally
        {
            HostWorld.RunConsoleLine("vwg_cut_test");
            if (!cheats) HostWorld.RunConsoleLine("devcommands");
            CloseWindows();
        }
    }

    /// <summary>
    /// `Single` fails if the world holds no vendor or more than one.
    /// </summary>
    private static Trader Vendor => Object.FindObjectsByType<GemVendorIdentity>(FindObjectsSortMode.None).Single().GetComponent<Trader>();

    /// <summary>Runs the server's vendor check as after a world restart (the saved records stay) with these settings.</summary>
    private static void RestartWorld(bool enabled, int price)
    {
        GemVendor.Enabled.Value = enabled;
        GemVendor.Price.Value = price;
        // Changing the world UID makes the server's vendor check run again as if on a new start,
        // while the saved records stay. The 0.6 s run gives that check time to happen.
        ZNet.instance.m_worldUID++;
        HostWorld.Run(0.6f);
    }

    private static string[] StoreRows() => StoreGui.instance.GetRows().Select(row => string.Join(" ",
        row.GetComponentsInChildren<TMP_Text>().Select(t => t.text))).ToArray();

    [Fact]
    public void VendorStandsOutsideTheStartCircleAndSellsBothBlanksAtTheConfiguredPrice()
    {
        TestWorld.Ensure();
        try
        {
            HostWorld.Run(0.5f);
            Trader vendor = Vendor;
            // This is the offset from the point (0, 0, -40). Its horizontal distance must fall
            // between 22.5 and 26.5 m.
            Vector3 fromTemple = vendor.transform.position - new Vector3(0f, 0f, -40f);
            Assert.InRange(new Vector2(fromTemple.x, fromTemple.z).magnitude, 22.5f, 26.5f);
            Assert.Equal("Gem Vendor", vendor.m_name);

            RestartWorld(true, 7);
            // "Use" facing the vendor from 2 m opens its store.
            Player player = HostWorld.LocalPlayer;
            player.transform.position = vendor.transform.position - new Vector3(0f, 0f, 2f);
            player.transform.rotation = Quaternion.identity;
            HostWorld.Button("Use", true);
            HostWorld.Step();
            HostWorld.Button("Use", false);
            Assert.True(StoreGui.IsVisible());
            // Both blanks are listed at the configured price of 7.
            Assert.Equal(["Uncut Skill Gem 7", "Uncut Support Gem 7"], StoreRows());

            // 20 coins buy one of each blank; the 6 left buy nothing.
            Inventory bag = player.GetInventory();
            // Two purchases cost 14 of the 20 coins. The remaining 6 are below the price, so the
            // third purchase fails.
            Kit.Give("Coins", stack: 20);
            Assert.True(StoreGui.instance.BuySelectedItem());
            StoreGui.instance.SelectItem(1);
            Assert.True(StoreGui.instance.BuySelectedItem());
            Assert.False(StoreGui.instance.BuySelectedItem());
            Assert.Equal(6, bag.CountItems("$item_coins"));
            // The bag must hold exactly the vendor's items, in the vendor's order, besides the
            // coins.
            Assert.Equal(vendor.GetAvailableItems().Select(t => t.m_prefab.name),
                bag.GetAllItems().Where(i => i.m_dropPrefab.name != "Coins").Select(i => i.m_dropPrefab.name));
        }
        finally
        {
            StoreGui.instance.Hide();
            // The vendor goes back to enabled at price 1, which the other tests expect.
            RestartWorld(true, 1);
        }
    }

    /// <summary>One start with the vendor and the reward suppression switched off, shared by the tests of both.</summary>
    private static readonly System.Lazy<string> SwitchedOff = new(() => HostProcess.Run(HostProcess.RootWithConfig("vendor-loot-off",
        "[GemVendor]\nEnabled = false\n[Prototype]\nSuppressPovSkillGemRewards = false\n")));

    [Fact]
    public void DisabledVendorIsNotPlacedAndAStandingOneOpensNothing()
    {
        TestWorld.Ensure();
        try
        {
            HostWorld.Run(0.5f);
            // After a restart with the vendor disabled, the existing vendor stays but refuses
            // interaction and offers nothing.
            RestartWorld(false, 1);
            Assert.False(Vendor.Interact(HostWorld.LocalPlayer, false, false));
            Assert.False(StoreGui.IsVisible());
            Assert.Empty(Vendor.GetAvailableItems());
        }
        finally { RestartWorld(true, 1); }

        // In the switched-off process the vendor spawn is deferred and no persistent vendor is
        // ever created.
        Assert.Contains("[VWG GemVendor] Spawn request deferred: not server/enabled/registered/scanned", SwitchedOff.Value);
        Assert.DoesNotContain("Persistent vendor created", SwitchedOff.Value);
    }

    private static string Loot(ItemDrop.ItemData item) => $"{item.m_dropPrefab.name}:{item.m_quality}x{item.m_stack}";

    [Fact]
    public void NewLootLosesPovSkillGemRewardsAndKeepsVwgBlanksAtTheirRank()
    {
        TestWorld.Ensure();
        // With Min and Max both 2 and a fixed seed, the expected output is deterministic.
        var rewards = new[] { "PT_GemUncutEffect", "PT_GemUncutSupport", "PT_GemUncutTrigger", "PT_GemPatternChisel", "PT_StaffKindling" }
            .Select(prefab => new PassiveTree.Loot.LootDrops.Reward { Prefab = prefab, Min = 2, Max = 2 }).ToList();
        int mark = TestWorld.Mark;
        var loot = PassiveTree.Loot.LootDrops.Materialize(new PassiveTree.Loot.LootDrops.Context { Level = 20 }, rewards, new System.Random(1));
        // The effect blank is kept, the support blank becomes the VWG blank at rank 2, and the
        // trigger blank and chisel are gone. Two stacks are reported as suppressed.
        Assert.Equal(["PT_GemUncutEffect:2x2", "VWG_GemUncutSupport:2x2", "PT_StaffKindling:1x1"], loot.Select(Loot));
        Assert.Contains("Suppressed 2 newly generated PoV skill-gem reward stack(s).", TestWorld.Since(mark));
    }

    [Fact]
    public void HallsRacksSigilsAndChiselsGrantNoPovSkillGems()
    {
        TestWorld.Ensure();
        int mark = TestWorld.Mark;
        // Every rack entry must be a staff. The log must report one or more suppressed Hall rack
        // stacks.
        string rack = PassiveTree.Encounters.Halls.HallsLoot.RackItems(new PassiveTree.Encounters.Halls.HallsRun { Depth = 3 }, 12, 0, new System.Random(2));
        Assert.All(rack.Split(','), entry => Assert.StartsWith("PT_Staff", entry));
        Assert.Contains(TestWorld.Since(mark), l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^Suppressed [1-9]\d* newly generated PoV Hall rack reward stack\(s\)\.$"));

        // The sigil command moves no gems, and the migration pass writes no receipts.
        HostWorld.RunConsoleLine("pov_sigils effect-fire");
        Assert.Equal("Sigil migration moved 0 gem(s).", Terminal.m_output[^1]);
        Assert.Contains("PoV sigil gem migration pass deferred. No migration receipts were written by the pass.", TestWorld.Log);

        Blank("PT_GemPatternChisel", 1);
        int shown = MessageHud.Shown.Count;
        // Opening the chisel only shows a message. The finally block still closes the inventory.
        try { OpenCutWindow(); }
        finally { CloseWindows(); }
        Assert.Equal("Awakening Chisels cannot unlock PoV skill-board cells while reward suppression is enabled.", MessageHud.Shown.Skip(shown).Single().Text);
        // The chisel is still in the bag after the refusal.
        Assert.Single(HostWorld.LocalPlayer.GetInventory().GetAllItems());
    }

    [Fact]
    public void SuppressionSwitchedOffPatchesNoRewards()
    {
        Assert.Contains("PoV skill-gem reward suppression is disabled. No reward patches applied.", SwitchedOff.Value);
        Assert.DoesNotContain("VWG initialized generated gem reward suppression.", SwitchedOff.Value);
    }
}
