using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class SlamCycloneTests
{
    /// <summary>Equips a fresh weapon whose first socket holds the gem at rank; supports go in the linked sockets after it.</summary>
    private static ItemDrop.ItemData Armed(string weapon, string gem, int rank, params string[] supports)
    {
        TestWorld.Ensure();
        Player player = HostWorld.LocalPlayer;
        ItemDrop.ItemData item = player.GetInventory().AddItem(weapon, 1, 1, 0, 0L, "", new Vector2i(0, 0), false, true, false);
        string[] sockets = new[] { gem }.Concat(supports).Select(g => Record(g, g == gem ? rank : 1)).ToArray();
        WeaponSockets.Write(item, sockets, WeaponSockets.FullLinks(sockets.Length));
        player.EquipItem(item);
        HostWorld.Step(2);
        return item;
    }

    private static string Record(string gem, int rank)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(gem);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = rank;
        var package = new ZPackage();
        package.Write(gem);
        package.Write((byte)Version.Item.Level);
        item.Save(package);
        return package.GetBase64();
    }

    private static float[] Health() => HostWorld.Hostiles.Select(h => h.GetHealth()).ToArray();

    [Fact]
    public void GroundSlamProbe()
    {
        Armed("SledgeIron", "VWG_GemActiveGroundSlam", 3);
        int mark = TestWorld.Mark;
        float[] before = Health();
        float stamina = HostWorld.LocalPlayer.GetStamina();
        HostWorld.Button("Attack", true);
        HostWorld.Step(1);
        HostWorld.Button("Attack", false);
        HostWorld.Run(1.2f);
        System.Console.WriteLine(string.Join("\n", TestWorld.Since(mark)));
        System.Console.WriteLine(string.Join(",", before) + " -> " + string.Join(",", Health()) + " stamina " + stamina + " -> " + HostWorld.LocalPlayer.GetStamina());
    }

    [Fact]
    public void JumpProbe()
    {
        Armed("SledgeIron", "VWG_GemActiveJumpSlam", 3);
        int mark = TestWorld.Mark;
        float[] before = Health();
        HostWorld.Button("Attack", true);
        HostWorld.Step(1);
        HostWorld.Button("Attack", false);
        float top = 0f;
        for (int i = 0; i < 80; i++) { HostWorld.Step(1); top = Mathf.Max(top, HostWorld.LocalPlayer.transform.position.y); System.Console.Write(HostWorld.LocalPlayer.transform.position.y.ToString("0.00") + " "); }
        System.Console.WriteLine(string.Join("\n", TestWorld.Since(mark)));
        System.Console.WriteLine(string.Join(",", before) + " -> " + string.Join(",", Health()) + " top " + top);
    }

    [Fact]
    public void CycloneProbe()
    {
        Armed("SwordIron", "VWG_GemActiveCyclone", 3);
        int mark = TestWorld.Mark;
        float[] before = Health();
        float stamina = HostWorld.LocalPlayer.GetStamina();
        HostWorld.Button("Attack", true);
        HostWorld.Run(1f);
        float mid = HostWorld.LocalPlayer.GetStamina();
        HostWorld.Button("Attack", false);
        HostWorld.Step(3);
        System.Console.WriteLine(string.Join("\n", TestWorld.Since(mark)));
        System.Console.WriteLine(string.Join(",", before) + " -> " + string.Join(",", Health()) + " stamina " + stamina + " -> " + mid);
    }
}
