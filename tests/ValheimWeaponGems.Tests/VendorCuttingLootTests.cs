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
    private static GameObject Panel => Object.FindObjectsByType<GemCuttingWindow>(FindObjectsSortMode.None).FirstOrDefault()?.gameObject;

    private static ItemDrop.ItemData Blank(string blank, int rank, int stack = 1) =>
        HostWorld.LocalPlayer.GetInventory().AddItem(blank, stack, rank, 0, 0L, "", new Vector2i(0, 0), false, true, true);

    /// <summary>Opens the bag and right-clicks the first cell, as a player opens PoV's cut window for a blank.</summary>
    private static GameObject OpenCutWindow()
    {
        HostWorld.Button("Inventory", true);
        HostWorld.Step();
        HostWorld.Button("Inventory", false);
        HostWorld.Step();
        StandInPointer.Click(InventoryGui.instance.m_playerGrid.GetElement(0, 0).m_go, PointerEventData.InputButton.Right);
        return Panel;
    }

    private static void Press(KeyCode key)
    {
        HostWorld.Step(2);
        ZInput.SetKey(key, true);
        HostWorld.Step();
        ZInput.SetKey(key, false);
        HostWorld.Step();
    }

    private static void CloseWindows()
    {
        PassiveTree.Gems.GemCutWindow.Close();
        InventoryGui.instance.Hide();
        HostWorld.Step();
    }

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
            var choice = SocketGemKinds.Definitions.Where(d => d.Kind == SocketGemKind.ActiveSkill).ElementAt(1);
            Assert.Equal("Uncut Skill Gem  /  Rank 3", Text(panel, "Title"));
            StandInPointer.Click(Child(panel, "Choice row", choice.Name), PointerEventData.InputButton.Left);
            Assert.StartsWith($"{choice.Name}\nRank 3", Text(panel, "Details"));
            StandInPointer.Click(Child(panel, "Cut gem"), PointerEventData.InputButton.Left);
            ItemDrop.ItemData gem = Assert.Single(HostWorld.LocalPlayer.GetInventory().GetAllItems());
            Assert.Equal((choice.PrefabId, 3), (gem.m_dropPrefab.name, gem.m_quality));
            HostWorld.Step();
            Assert.Null(Panel);
        }
        finally { CloseWindows(); }
    
    [Fact]
    public void CutRefusalsShowInTheStatusLineAndKeepTheBlank()
    {
        TestWorld.Ensure();
        Inventory bag = HostWorld.LocalPlayer.GetInventory();
        try
        {
            ItemDrop.ItemData blank = Blank("VWG_GemUncutSupport", 2, stack: 2);
            for (int i = 1; i < 32; i++) bag.AddItem("Wood", 1, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, true);
            GameObject panel = OpenCutWindow();
            var first = SocketGemKinds.Definitions.First(d => d.Kind == SocketGemKind.Support);
            Assert.Equal("Uncut Support Gem  /  Rank 2", Text(panel, "Title"));
            Assert.StartsWith($"{first.Name}\nRank 2", Text(panel, "Details"));

            Press(KeyCode.Return);
            Assert.Equal("No room in the bag for the cut gem.", Text(panel, "Status"));
            InventoryGui.instance.Hide();
            StandInPointer.Click(Child(panel, "Cut gem"), PointerEventData.InputButton.Left);
            Assert.Equal("The bag is no longer available.", Text(panel, "Status"));
            InventoryGui.instance.Show();
            bag.GetAllItems().Remove(blank);
            StandInPointer.Click(Child(panel, "Cut gem"), PointerEventData.InputButton.Left);
            Assert.Equal("The blank is no longer in the bag.", Text(panel, "Status"));
            Assert.Equal((31, 2), (bag.GetAllItems().Count, blank.m_stack));

            bag.GetAllItems().RemoveAll(i => i.m_gridPos.y == 3);
            bag.GetAllItems().Add(blank);
            Press(KeyCode.Return);
            Assert.Equal(1, blank.m_stack);
            Assert.Contains(bag.GetAllItems(), i => i.m_dropPrefab.name == first.PrefabId && i.m_quality == 2);
        }
        finally { CloseWindows(); }
    }

    [Fact]
    public void CutWithoutABlankIsUnavailableAndTestRowsCannotBeCut()
    {
        TestWorld.Ensure();
        if (!Terminal.m_cheat) HostWorld.RunConsoleLine("devcommands");
        try
        {
            ItemDrop.ItemData blank = Blank("PT_GemUncutEffect", 1);
            HostWorld.RunConsoleLine("vwg_cut_test");
            Assert.Contains("VWG cutting stress test on. Close and reopen a VWG blank to apply.", TestWorld.Log);
            GameObject panel = OpenCutWindow();
            Press(KeyCode.End);
            int rows = SocketGemKinds.Definitions.Count(d => d.Kind == SocketGemKind.ActiveSkill) + 200;
            Assert.Equal($"Test mode  /  {rows} of {rows}", Text(panel, "Status"));
            Assert.False(Child(panel, "Cut gem").GetComponent<UnityEngine.UI.Button>().interactable);
            Press(KeyCode.Return);
            Assert.Same(blank, Assert.Single(HostWorld.LocalPlayer.GetInventory().GetAllItems()));

            HostWorld.LocalPlayer.GetInventory().GetAllItems().Clear();
            int shown = MessageHud.Shown.Count;
            panel.GetComponentInParent<PassiveTree.Gems.GemCutWindow>().Fill("PT_GemUncutEffect");
            Assert.Equal("Gem cutting is unavailable.", MessageHud.Shown.Skip(shown).Single().Text);
            HostWorld.Step();
            Assert.Null(Panel);
        }
        finally
        {
            HostWorld.RunConsoleLine("vwg_cut_test");
            CloseWindows();
        }
    }
}
