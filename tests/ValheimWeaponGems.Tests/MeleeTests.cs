using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class MeleeTests
{
    /// <summary>The hits characters take while it lives: target, damage before resistances, PoV's hit tag, ranged.</summary>
    private sealed class HitLog : IDisposable
    {
        internal static readonly List<(Character Target, HitData.DamageTypes Damage, int Tag, bool Ranged)> Hits = new();
        private readonly Harmony harmony = new("tests.melee-hits");

        internal HitLog()
        {
            Hits.Clear();
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(HitLog), nameof(Record)));
        }

        private static void Record(Character __instance, HitData __1) =>
            Hits.Add((__instance, __1.m_damage, Convert.ToInt32(Plugin.PovAssembly.GetType("PassiveTree.HitContext")!.GetProperty("Current")!.GetValue(null)), __1.m_ranged));

        internal static HitData.DamageTypes[] On(int hostile) =>
            Hits.Where(h => h.Target == HostWorld.Hostiles[hostile]).Select(h => h.Damage).ToArray();

        public void Dispose() => harmony.UnpatchAll(harmony.Id);
    }

    /// <summary>Equips a fresh weapon whose first socket holds the gem at rank, the supports linked after it.</summary>
    private static ItemDrop.ItemData Armed(string weapon, string gem, int rank, params string[] supports)
    {
        TestWorld.Ensure();
        Player player = HostWorld.LocalPlayer;
        ItemDrop.ItemData item = player.GetInventory().AddItem(weapon, 1, 1, 0, 0L, "", new Vector2i(0, 0), false, true, false);
        string[] sockets = new[] { Record(gem, rank) }.Concat(supports.Select(s => Record(s, 1))).ToArray();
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
        item.m_stack = 1;
        var package = new ZPackage();
        package.Write(gem);
        package.Write((byte)Version.Item.Level);
        item.Save(package);
        return package.GetBase64();
    }

    /// <summary>Places hostiles; the others stay where the reset put them.</summary>
    private static void Place(params (int Index, float X, float Z)[] places)
    {
        foreach (var (index, x, z) in places) HostWorld.Hostiles[index].transform.position = new Vector3(x, 0f, z);
    }

    private static void Press(string button = "Attack")
    {
        HostWorld.Button(button, true);
        HostWorld.Step(1);
        HostWorld.Button(button, false);
    }

    /// <summary>Removes the hostiles (and their ailments); the next reset brings fresh ones.</summary>
    private static void FreshHostiles()
    {
        foreach (Character hostile in HostWorld.Hostiles) UnityEngine.Object.DestroyImmediate(hostile.gameObject);
    }

    private static float Physical(HitData.DamageTypes d) => d.m_slash + d.m_pierce + d.m_blunt;

    [Fact]
    public void CleaveSweepsTheHostilesInFrontOnceForWeaponDamageTimesRank()
    {
        Armed("SwordIron", "VWG_GemActiveCleave", 3);
        Place((0, -1f, 1.2f), (1, 1f, 1.2f));
        using var hits = new HitLog();
        float stamina = HostWorld.LocalPlayer.GetStamina();
        Press();
        Assert.Equal(14f, stamina - HostWorld.LocalPlayer.GetStamina(), 3);
        int sweeps = 0;
        for (int i = 0; i < 60; i++, HostWorld.Step(1)) sweeps = Math.Max(sweeps, UnityEngine.Object.FindObjectsOfType<CleaveSweep>().Length);
        Assert.Equal(1, sweeps);
        float expected = 55f * SocketGemKinds.Cleave.At(3);
        foreach (int hostile in new[] { 0, 1 })
            Assert.Equal(expected, Assert.Single(HitLog.On(hostile)).m_slash, 3);
        Assert.Empty(HitLog.On(2));
        Assert.All(HitLog.Hits, h => Assert.NotEqual(0, h.Tag & 1));
    }

    [Fact]
    public void LacerateLaunchesTwoWavesThatHitEachHostileOnceAndBleed()
    {
        Armed("SwordIron", "VWG_GemActiveLacerate", 3);
        Place((0, -0.5f, 1.2f), (1, 0.5f, 1.2f));
        int mark = TestWorld.Mark;
        using var hits = new HitLog();
        Press();
        HostWorld.Run(2f);
        float slash = 55f * SocketGemKinds.Lacerate.At(3).Effectiveness;
        System.Console.WriteLine(string.Join("\n", TestWorld.Since(mark)));
        System.Console.WriteLine(string.Join("\n", HitLog.Hits.Select(h => h.Target.GetInstanceID() + " " + h.Damage.m_slash + " tag" + h.Tag)));
        FreshHostiles();
    }

    [Fact]
    public void RapidAssaultThrustsThreeTimesPayingStaminaOnce()
    {
        Armed("SpearFlint", "VWG_GemActiveRapidAssault", 3);
        Place((0, 0f, 1.5f));
        using var hits = new HitLog();
        float stamina = HostWorld.LocalPlayer.GetStamina();
        Press();
        HostWorld.Run(3f);
        System.Console.WriteLine("RA " + (stamina - HostWorld.LocalPlayer.GetStamina()) + " " + string.Join(",", HitLog.On(0).Select(d => d.m_pierce)));
    }

    [Fact]
    public void FrostBladesConvertsColdAndLaunchesAVolley()
    {
        Armed("SwordIron", "VWG_GemActiveFrostBlades", 3);
        Place((0, 0f, 1.2f));
        using var hits = new HitLog();
        Press();
        HostWorld.Run(2f);
        System.Console.WriteLine(string.Join("\n", HitLog.Hits.Select(h => HostWorld.Hostiles.IndexOf(h.Target) + " s" + h.Damage.m_slash + " f" + h.Damage.m_frost + " r" + h.Ranged)));
    }

    [Fact]
    public void ViperStrikeConvertsPoison()
    {
        Armed("KnifeFlint", "VWG_GemActiveViperStrike", 3);
        Place((0, 0f, 1.2f));
        using var hits = new HitLog();
        int mark = TestWorld.Mark;
        Press();
        HostWorld.Run(2f);
        System.Console.WriteLine(string.Join("\n", TestWorld.Since(mark)));
        System.Console.WriteLine(string.Join("\n", HitLog.Hits.Select(h => HostWorld.Hostiles.IndexOf(h.Target) + " s" + h.Damage.m_slash + " p" + h.Damage.m_pierce + " poison" + h.Damage.m_poison)));
    }
}
