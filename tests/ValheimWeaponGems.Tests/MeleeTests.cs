/*
 * Checks the melee gem skills end to end: each test arms a fresh weapon with a gem and its linked
 * supports, places hostiles, presses a button, steps the world, and then reads the damage calls
 * that Fight recorded. Fight patches Character.RPC_Damage with a Harmony prefix that appends to a
 * static list. A Fight must therefore exist before the press and be disposed afterwards to remove
 * the patch. Expected numbers come from the weapon's own damage (55 slash for the iron sword, 30
 * pierce for the flint spear, 15 slash and 10 pierce for the flint knife) times a rank factor from
 * SocketGemKinds. Log lines read through TestWorld.Mark and Since show which path ran.
 */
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
    /// <summary>
    /// The hits characters take while it lives: target, damage before resistances, PoV's hit tag (1 = Area), ranged.
    /// Meanwhile PoV rolls no critical strikes and charges no rested attack extra stamina, so the numbers are exact.
    /// </summary>
    internal sealed class Fight : IDisposable
    {
        /// <summary>
        /// The list is static so that the static Harmony prefix can add to it. A second Fight's
        /// constructor clears it, which also wipes the first Fight's record.
        /// </summary>
        internal static readonly List<(Character Target, HitData.DamageTypes Damage, int Tag, bool Ranged)> Hits = new();
        /// <summary>
        /// Dispose removes every patch registered under this id.
        /// </summary>
        private readonly Harmony harmony = new("tests.melee-hits");
        private readonly IDisposable certain = Kit.Certain("crit.base-chance", "charged.stamina-more");

        internal Fight()
        {
            Hits.Clear();
            // The prefix on the non-public RPC_Damage records each hit as it arrives, before the
            // game applies it.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(Fight), nameof(Record)));
        }

        /// <summary>
        /// __1 is RPC_Damage's second argument, the HitData. The tag is read by reflection from
        /// PoV's PassiveTree.HitContext.Current at the moment of the call and converted to int, so
        /// the tests can check it bit by bit.
        /// </summary>
        private static void Record(Character __instance, HitData __1) =>
            Hits.Add((__instance, __1.m_damage, Convert.ToInt32(Plugin.PovAssembly.GetType("PassiveTree.HitContext")!.GetProperty("Current")!.GetValue(null)), __1.m_ranged));

        /// <summary>
        /// Keeps only hits whose total is larger than their untyped m_damage part, so hits that
        /// carry no typed damage are dropped.
        /// </summary>
        internal static HitData.DamageTypes[] On(int hostile) =>
            Hits.Where(h => h.Target == HostWorld.Hostiles[hostile] && h.Damage.GetTotalDamage() > h.Damage.m_damage).Select(h => h.Damage).ToArray();

        public void Dispose()
        {
            harmony.UnpatchAll(harmony.Id);
            certain.Dispose();
        }
    }

    /// <summary>Equips a fresh weapon whose first socket holds the gem at rank, the supports linked after it.</summary>
    internal static ItemDrop.ItemData Armed(string weapon, string gem, int rank, params string[] supports)
    {
        TestWorld.Ensure();
        Player player = HostWorld.LocalPlayer;
        // An attack an earlier test left running ends first.
        for (int i = 0; i < 300 && player.InAttack(); i++) HostWorld.Step(1);
        ItemDrop.ItemData item = Weapon(weapon);
        // The gem at the given rank goes first and every support at rank 1; a gem with two
        // supports fills three sockets.
        string[] sockets = new[] { Kit.Gem(gem, rank) }.Concat(supports.Select(s => Kit.Gem(s, 1))).ToArray();
        // FullLinks over every socket links all the supports to the gem.
        WeaponSockets.Write(item, sockets, WeaponSockets.FullLinks(sockets.Length));
        Kit.RightClick(item);
        // Sets the private stamina field to the maximum, so the cost of a press can be measured
        // from full.
        AccessTools.FieldRefAccess<Player, float>("m_stamina")(player) = player.m_maxStamina;
        HostWorld.Step(2);
        return item;
    }

    /// <summary>A fresh weapon in the bag, without a rolled PoV implicit: the weapon's own damage only.</summary>
    private static ItemDrop.ItemData Weapon(string name)
    {
        ItemDrop.ItemData item = HostWorld.LocalPlayer.GetInventory().AddItem(name, 1, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
        // Clearing first drops whatever custom data the new item was created with; Armed writes
        // its sockets afterwards.
        item.m_customData.Clear();
        item.m_customData["pt.implicit"] = "";
        return item;
    }

    /// <summary>Places hostiles; the others stay where the reset put them.</summary>
    private static void Place(params (int Index, float X, float Z)[] places)
    {
        // Only x and z are set, with y always 0.
        foreach (var (index, x, z) in places) HostWorld.Hostiles[index].transform.position = new Vector3(x, 0f, z);
    }

    internal static void Press(string button = "Attack")
    {
        HostWorld.Button(button, true);
        // Holding the button for a single step makes this a tap rather than a hold.
        HostWorld.Step(1);
        HostWorld.Button(button, false);
    }

    private static void Near(params (float Expected, float Actual)[] pairs)
    {
        // Precision 3 compares the two values rounded to three decimal places.
        foreach (var (expected, actual) in pairs) Assert.Equal(expected, actual, 3);
    }

    [Fact]
    public void CleaveSweepsTheHostilesInFrontOnceForWeaponDamageTimesRank()
    {
        Armed("SwordIron", "VWG_GemActiveCleave", 3);
        // Both hostiles stand 1.2 m ahead, 1 m to either side.
        Place((0, -1f, 1.2f), (1, 1f, 1.2f));
        using var fight = new Fight();
        float stamina = HostWorld.LocalPlayer.GetStamina();
        Press();
        // With precision 0, the stamina spent must round to 14.
        Assert.Equal(14f, stamina - HostWorld.LocalPlayer.GetStamina(), 0);
        int sweeps = 0;
        // Keeps the largest number of CleaveSweep objects alive at once over 60 steps; a result of
        // 1 means a single sweep.
        for (int i = 0; i < 60; i++, HostWorld.Step(1)) sweeps = Math.Max(sweeps, UnityEngine.Object.FindObjectsOfType<CleaveSweep>().Length);
        Assert.Equal(1, sweeps);
        foreach (int hostile in new[] { 0, 1 })
            Assert.Equal(55f * SocketGemKinds.Cleave.At(3), Assert.Single(Fight.On(hostile)).m_slash, 3);
        // Hostile 2 was not placed and stays out of reach.
        Assert.Empty(Fight.On(2));
        // Bit 1 of the tag is the Area flag, and every recorded hit must have it set.
        Assert.All(Fight.Hits, h => Assert.Equal(1, h.Tag & 1));
    }

    [Fact]
    public void LacerateLaunchesTwoWavesThatHitEachHostileOnceEachAndBleed()
    {
        Armed("SwordIron", "VWG_GemActiveLacerate", 3);
        Place((0, -0.5f, 1.2f), (1, 0.5f, 1.2f));
        using var fight = new Fight();
        Press();
        HostWorld.Run(1.5f);
        // The rank-3 effectiveness scales the sword's 55 slash for each wave.
        float slash = 55f * SocketGemKinds.Lacerate.At(3).Effectiveness;
        // All three hostiles, including the unplaced hostile 2, must each take both waves.
        for (int hostile = 0; hostile < 3; hostile++)
        {
            HitData.DamageTypes[] blows = Fight.On(hostile);
            Assert.Equal(2, blows.Length);
            Assert.All(blows, b => Assert.Equal(slash, b.m_slash, 3));
            // The waves' bleeding keeps taking health after the blows.
            Assert.True(HostWorld.Hostiles[hostile].GetHealth() < 400f - 2 * slash - 1f);
        }
        // Only typed hits are checked, because bleed ticks may carry no tag.
        Assert.All(Fight.Hits.Where(h => h.Damage.GetTotalDamage() > h.Damage.m_damage), h => Assert.Equal(1, h.Tag & 1));
    }

    [Fact]
    public void RapidAssaultThrustsThreeTimesPayingStaminaOnce()
    {
        Armed("SpearFlint", "VWG_GemActiveRapidAssault", 3);
        // One hostile stands straight ahead and the other two 3 m to either side.
        Place((0, 0f, 1.5f), (1, -3f, 0f), (2, 3f, 0f));
        using var fight = new Fight();
        int mark = TestWorld.Mark;
        float stamina = HostWorld.LocalPlayer.GetStamina(), lowest = stamina;
        Press();
        // Tracks the lowest stamina over 125 steps, since the final value can be higher than the
        // low point.
        for (int i = 0; i < 125; i++, HostWorld.Step(1)) lowest = Math.Min(lowest, HostWorld.LocalPlayer.GetStamina());
        // A total of 18 spent over three thrusts means the cost was paid only once.
        Assert.Equal(18f, stamina - lowest, 0);
        Assert.Equal(3, TestWorld.Since(mark).Count(l => l.StartsWith("VWG Rapid Assault native release ")));
        HitData.DamageTypes[] thrusts = Fight.On(0);
        Assert.Equal(3, thrusts.Length);
        // Each thrust deals the spear's 30 pierce times the rank-3 factor.
        Assert.All(thrusts, t => Assert.Equal(30f * SocketGemKinds.RapidAssault.At(3), t.m_pierce, 3));
        Assert.Contains("VWG Rapid Assault ended: three thrusts completed.", TestWorld.Since(mark));
    }

    [Fact]
    public void FrostBladesHitConvertsColdAndLaunchesTheVolleyAtTheOtherFoes()
    {
        Armed("SwordIron", "VWG_GemActiveFrostBlades", 3);
        // Hostile 1 stands to the side and further out, so only the volley can reach it.
        Place((0, 0f, 1.2f), (1, 1.5f, 3f));
        using var fight = new Fight();
        Press();
        HostWorld.Run(2f);
        // The typed hit: a poison the hit may roll ticks untyped.
        var melee = Assert.Single(Fight.Hits, h => h.Target == HostWorld.Hostiles[0] && h.Damage.GetTotalDamage() > h.Damage.m_damage);
        // The blow on hostile 0 is melee, not ranged.
        Assert.False(melee.Ranged);
        // Worked: 55 × 0.4 = 22 slash stays and 55 × 0.6 = 33 turns to frost.
        Near((55f * 0.4f, melee.Damage.m_slash), (55f * 0.6f, melee.Damage.m_frost));
        // The blades fly from the struck foe at the others, for 60% of the weapon's damage, 60% of it Cold.
        var blades = Fight.Hits.Where(h => h.Ranged).ToList();
        Assert.NotEmpty(blades);
        // No blade may hit the foe that was struck in melee.
        Assert.All(blades, b => Assert.NotEqual(HostWorld.Hostiles[0], b.Target));
        // 33 is 60% of 55; split as 13.2 slash and 19.8 frost.
        Assert.All(blades, b => Near((33f * 0.4f, b.Damage.m_slash), (33f * 0.6f, b.Damage.m_frost)));
    }

    [Fact]
    public void ViperStrikeHitsOnceWithAPoisonShareAndItsChanceAndShowsTheVenom()
    {
        Armed("KnifeFlint", "VWG_GemActiveViperStrike", 3);
        Place((0, 0f, 1.2f));
        using var fight = new Fight();
        int mark = TestWorld.Mark, venom = 0;
        Press();
        for (int i = 0; i < 60; i++, HostWorld.Step(1))
            venom = Math.Max(venom, UnityEngine.Object.FindObjectsOfType<TimedDestruction>().Count(t => t.name.StartsWith("VWG_ViperStrikeImpact")));
        HitData.DamageTypes blow = Assert.Single(Fight.On(0));
        // Worked from the knife's native 15 slash and 10 pierce: 60% of the 25 total becomes 15
        // poison, and the remaining 40% leaves 6 slash and 4 pierce.
        Near((6f, blow.m_slash), (4f, blow.m_pierce), (15f, blow.m_poison));
        Assert.Contains("VWG Viper Strike: 60% skill base Poison chance captured once before native flat/increased/more chance and defenses.", TestWorld.Since(mark));
        // Exactly one venom effect was shown.
        Assert.Equal(1, venom);
    }

    [Fact]
    public void SupportsAddTheirFlatDamageAndAreaToCleaveAndConvertColdToFireForViperStrike()
    {
        var (cold, lightning) = (SocketGemKinds.AddedCold.At(1).Amount, SocketGemKinds.AddedLightning.At(1).Amount);
        // The same placement is tried first without supports and then with them linked.
        foreach (bool linked in new[] { false, true })
        {
            Armed("SwordIron", "VWG_GemActiveCleave", 3, linked
                ? new[] { "VWG_GemSupportAddedColdDamage", "VWG_GemSupportAddedLightningDamage", "VWG_GemSupportIncreasedAreaOfEffect" }
                : Array.Empty<string>());
            // Past the sword's 1.8 m reach (after the swing's 0.35 m lunge), inside the reach Increased Area gives it.
            Place((0, 0f, 2.75f));
            using var fight = new Fight();
            Press();
            HostWorld.Run(1f);
            // Without Increased Area, hostile 0 at 2.75 m is out of reach and takes no hit.
            if (!linked) { Assert.Empty(Fight.On(0)); continue; }
            HitData.DamageTypes blow = Assert.Single(Fight.On(0));
            float rank = SocketGemKinds.Cleave.At(3);
            // The supports' flat cold and lightning are scaled by the same rank factor as the
            // sword's slash.
            Near((55f * rank, blow.m_slash), (cold * rank, blow.m_frost), (lightning * rank, blow.m_lightning));
        }

        Armed("KnifeFlint", "VWG_GemActiveViperStrike", 3, "VWG_GemSupportAddedColdDamage", "VWG_GemSupportColdToFire");
        Place((0, 0f, 1.2f));
        using (new Fight())
        {
            Press();
            HostWorld.Run(1f);
            HitData.DamageTypes viper = Assert.Single(Fight.On(0));
            // converted is the share of cold that turns to fire, and extra is fire added on top of
            // that share.
            var (converted, extra) = SocketGemKinds.ColdToFire.At(1);
            // Worked: cold × (1 − converted) stays frost and cold × (converted + extra) becomes
            // fire; the knife's split is unchanged.
            Near((6f, viper.m_slash), (4f, viper.m_pierce), (15f, viper.m_poison), (cold * (1f - converted), viper.m_frost), (cold * (converted + extra), viper.m_fire));
        }
    }

    [Fact]
    public void AWrongWeaponABadRankOrAnUnreadyAdapterKeepTheNativeAttack()
    {
        // Cleave on a mace (not a sword or axe): the mace's own swing, 55 blunt at 100%.
        Armed("MaceIron", "VWG_GemActiveCleave", 3);
        Place((0, 0f, 1.2f));
        int mark = TestWorld.Mark;
        // The block disposes the Fight, and with it the patch, before the log is checked.
        using (new Fight())
        {
            Press();
            HostWorld.Run(1f);
            Assert.Equal(55f, Assert.Single(Fight.On(0)).m_blunt, 3);
        }
        // No Cleave log line means the gem's path never started.
        Assert.DoesNotContain(TestWorld.Since(mark), l => l.StartsWith("VWG Cleave"));

        ItemDrop.ItemData knife = Armed("KnifeFlint", "VWG_GemActiveViperStrike", 3);
        ItemDrop.ItemData sword = Weapon("SwordIron"), spear = Weapon("SpearFlint");
        // The chosen ranks (15 for Viper Strike, 1 for the others) are accepted.
        Assert.True(ViperStrikeAttack.CanStart(knife, 15) && FrostBladesAttack.CanStart(sword, 1) && LacerateAttack.CanRoute(sword, 1) && RapidAssaultAttack.CanRoute(spear, 1));
        // Ranks 0 and 16 are refused by all four checks.
        foreach (int rank in new[] { 0, 16 })
            Assert.False(ViperStrikeAttack.CanStart(knife, rank) || FrostBladesAttack.CanStart(sword, rank) ||
                LacerateAttack.CanRoute(sword, rank) || RapidAssaultAttack.CanRoute(spear, rank));

        // Without the support-damage adapter Viper Strike stands aside: the knife's native stab, no Poison.
        var ready = AccessTools.PropertySetter(typeof(AttackSupportDamage), nameof(AttackSupportDamage.Ready));
        ready.Invoke(null, new object[] { false });
        try
        {
            Place((0, 0f, 1.2f));
            using var fight = new Fight();
            Press();
            HostWorld.Run(1f);
            HitData.DamageTypes stab = Assert.Single(Fight.On(0));
            // These are the knife's native numbers with no poison share.
            Near((15f, stab.m_slash), (10f, stab.m_pierce), (0f, stab.m_poison));
        }
        finally { ready.Invoke(null, new object[] { true }); }
    }

    [Fact]
    public void SequencesEndOnASecondaryPressAndLacerateAfterFiveStuckSeconds()
    {
        foreach ((string weapon, string gem, string skill) in new[]
                 { ("SwordIron", "VWG_GemActiveLacerate", "Lacerate"), ("SpearFlint", "VWG_GemActiveRapidAssault", "Rapid Assault") })
        {
            Armed(weapon, gem, 3);
            int mark = TestWorld.Mark;
            Press();
            HostWorld.Run(0.5f);
            // The secondary press ends the sequence 0.5 s in.
            Press("SecondaryAttack");
            HostWorld.Run(2f);
            string[] log = TestWorld.Since(mark);
            Assert.Contains($"VWG {skill} ended: native primary requested.", log);
            // Only one native release is logged, so the sequence stopped after its first step.
            Assert.Single(log, l => l.StartsWith($"VWG {skill} native release "));
        }

        // An animation that never reaches its hit frame: the sequence gives up after 5 s and the late release launches no wave.
        Armed("SwordIron", "VWG_GemActiveLacerate", 3);
        var harmony = new Harmony("tests.melee-stuck");
        // While the prefix returns false, Harmony skips the original Attack.Update, so the
        // attack's animation stops advancing.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.Update)), prefix: new HarmonyMethod(typeof(MeleeTests), nameof(Stuck)));
        int since = TestWorld.Mark;
        try
        {
            Press();
            // 5.5 s is past the sequence's 5 s limit.
            HostWorld.Run(5.5f);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
        // The extra second runs after the patch is removed, so the late release can happen and
        // must launch no wave.
        HostWorld.Run(1f);
        Assert.Contains("VWG Lacerate ended: native animation timeout.", TestWorld.Since(since));
        Assert.DoesNotContain(TestWorld.Since(since), l => l.StartsWith("VWG Lacerate wave "));
    }

    /// <summary>
    /// Returns false, which skips Attack.Update, only while LacerateAttack.Running is true.
    /// </summary>
    private static bool Stuck() => !LacerateAttack.Running;
}
