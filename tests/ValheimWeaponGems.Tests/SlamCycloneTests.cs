/*
 * Checks Ground Slam, Jump Slam and Cyclone: the damage they deal around the player, jump height,
 * the reasons a channel stops, their configuration entries, and the comparison preview line. Each
 * test arms a fresh weapon through the local Armed helper, presses or holds buttons, runs the
 * world, and then compares hostile health, log lines since a TestWorld mark, and fields of the
 * current Attack read through Harmony field references. Hostiles start at 400 health, so each
 * expected value is 400 minus the weapon's own damage times a rank or setting factor. The
 * Kit.Certain disposable held for each test keeps those numbers exact. Settings changed during a
 * test are restored in a finally block.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Host;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

/// <summary>While a test runs, PoV rolls no critical strike or poison and charges no rested swing, so the numbers are exact.</summary>
[Collection("world")]
public class SlamCycloneTests : IDisposable
{
    /// <summary>
    /// Names of the three support gems that Ground Slam links.
    /// </summary>
    private const string Cold = "VWG_GemSupportAddedColdDamage", Lightning = "VWG_GemSupportAddedLightningDamage",
        Area = "VWG_GemSupportIncreasedAreaOfEffect";

    /// <summary>
    /// Field references write and read private fields without reflection on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> stamina = AccessTools.FieldRefAccess<Player, float>("m_stamina");
    /// <summary>
    /// Gives the attack the player is running, so a test can check the stamina and width the slam
    /// set on it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, Attack> current = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private readonly IDisposable certain = Kit.Certain("crit.base-chance", "charged.stamina-more", "ailment.poison.base-chance");

    public void Dispose() => certain.Dispose();

    /// <summary>Equips a fresh rested weapon whose first socket holds the gem at rank; supports (rank 1) go in the linked sockets after it.</summary>
    private static ItemDrop.ItemData Armed(string weapon, string gem, int rank, params string[] supports)
    {
        TestWorld.Ensure();
        Player player = HostWorld.LocalPlayer;
        // The weapon goes into slot (0,0); a later test puts a second sledge at (1,0).
        ItemDrop.ItemData item = player.GetInventory().AddItem(weapon, 1, 1, 0, 0L, "", new Vector2i(0, 0), false, true, false);
        // No rolled PoV implicit: the weapon's own damage only.
        item.m_customData.Clear();
        item.m_customData["pt.implicit"] = "";
        // The first name gets the given rank and every support gets rank 1.
        string[] sockets = new[] { gem }.Concat(supports).Select(g => Kit.Gem(g, g == gem ? rank : 1)).ToArray();
        WeaponSockets.Write(item, sockets, WeaponSockets.FullLinks(sockets.Length));
        Kit.RightClick(item);
        // Runs 30 steps after the right-click before stamina is refilled.
        HostWorld.Step(30);
        stamina(player) = player.m_maxStamina;
        return item;
    }

    private static void Press()
    {
        HostWorld.Button("Attack", true);
        HostWorld.Step(1);
        HostWorld.Button("Attack", false);
    }

    /// <summary>
    /// 10000 blunt in one hit is far above the 400 health the tests expect; the same helper also
    /// kills the player.
    /// </summary>
    private static void Kill(Character character) => character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10000f } });

    /// <summary>
    /// Health of each hostile, in index order, matching the arrays the tests compare against.
    /// </summary>
    private static float[] Health() => HostWorld.Hostiles.Select(h => h.GetHealth()).ToArray();

    /// <summary>
    /// BepInEx's Bind returns the entry already bound under that section and key; the value given
    /// only acts as the default.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key, T value)
        => Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config.Bind(section, key, value);

    [Fact]
    public void GroundSlamHitsTheHostilesWithinItsAreaForRankDamageWithLinkedSupports()
    {
        Armed("SledgeIron", "VWG_GemActiveGroundSlam", 3, Cold, Lightning, Area);
        // Centre 1.5 m ahead, radius 3 m × √1.2 with Increased Area: 5.1 m out is inside only thanks to the support.
        HostWorld.Hostiles[1].transform.position = new Vector3(0f, 0f, 5.1f);
        // Hostile 2 at 8 m stays outside even the enlarged area.
        HostWorld.Hostiles[2].transform.position = new Vector3(0f, 0f, 8f);
        Press();
        // Read right after the press, while the slam is the current attack.
        Attack slam = current(HostWorld.LocalPlayer);
        Assert.Equal(18f, slam.m_attackStamina);
        // The ray width carries the slam radius: 3 × √1.2 ≈ 3.286.
        Assert.Equal(3f * Mathf.Sqrt(1.2f), slam.m_attackRayWidth, 3);
        HostWorld.Run(1f);
        // 70 is the sledge's own damage and the two 3s are the linked supports' flat additions,
        // all scaled by the rank-3 factor.
        float hit = (70f + 3f + 3f) * SocketGemKinds.GroundSlam.At(3);
        // Hostiles 0 and 1 take the hit and hostile 2 does not; FloatTolerance allows 0.01 either
        // way.
        Assert.Equal(new[] { 400f - hit, 400f - hit, 400f }, Health(), new FloatTolerance(0.01f));
        Assert.True(slam.IsDone());

        // The weapons mod's sledge, from where the slam began and with the shock ended: a grant rolls its sockets, and
        // Ground Slam in the first one slams with the sledge's own 2.5 m blow.
        Kit.Calm();
        HostWorld.LocalPlayer.transform.position = Vector3.zero;
        Inventory bag = HostWorld.LocalPlayer.GetInventory();
        Assert.True(bag.AddItem(ObjectDB.instance.GetItemPrefab("SledgeIron_TW"), 1));
        ItemDrop.ItemData sledge = bag.GetAllItems().Single(i => i.m_dropPrefab.name == "SledgeIron_TW");
        // Reading the sockets the grant rolled keeps their count and links; only the first socket
        // is replaced.
        Assert.True(WeaponSockets.TryRead(sledge, out string[] rolled, out int links, out _));
        rolled[0] = Kit.Gem("VWG_GemActiveGroundSlam", 3);
        WeaponSockets.Write(sledge, rolled, links);
        sledge.m_customData["pt.implicit"] = "";
        Kit.RightClick(sledge);
        HostWorld.Step(30);
        Press();
        HostWorld.Run(1f);
        // Only hostile 0, in reach of the 2.5 m blow, takes the second slam of 65 times the factor
        // on top of the first hit.
        Assert.Equal(new[] { 400f - hit - 65f * SocketGemKinds.GroundSlam.At(3), 400f - hit, 400f }, Health(), new FloatTolerance(0.01f));
    }

    [Fact]
    public void GroundSlamRefusesOtherWeaponsAndRanksAndKeepsTheNativeAttack()
    {
        ItemDrop.ItemData sledge = Armed("SledgeIron", "VWG_GemActiveGroundSlam", 3);
        // Rank 0 is refused, with its reason given through the out parameter.
        Assert.Null(GroundSlamAttack.SelectDonor(sledge, 0, out string reason));
        Assert.Equal("no usable Ground Slam rank", reason);
        Assert.Null(GroundSlamAttack.SelectDonor(sledge, 16, out _));

        ItemDrop.ItemData mace = Armed("MaceIron", "VWG_GemActiveGroundSlam", 3);
        // A mace is refused even at a usable rank.
        Assert.Null(GroundSlamAttack.SelectDonor(mace, 3, out reason));
        Assert.Equal("weapon is not a supported two-handed club", reason);
        int mark = TestWorld.Mark;
        Press();
        // The "mace" animation shows the native swing ran.
        Assert.Equal("mace", current(HostWorld.LocalPlayer).m_attackAnimation);
        HostWorld.Run(1f);
        Assert.DoesNotContain(TestWorld.Since(mark), l => l.StartsWith("VWG Ground Slam"));
    }

    [Fact]
    public void JumpSlamHopsAndHitsAroundThePlayerOnLanding()
    {
        Armed("SledgeIron", "VWG_GemActiveJumpSlam", 3);
        Player player = HostWorld.LocalPlayer;
        Press();
        float top = 0f;
        // Loops until the player has risen above 0.1 m and come back down, for at most 100 steps.
        for (int i = 0; i < 100 && (top < 0.1f || player.transform.position.y > 0.1f); i++)
        {
            HostWorld.Step(1);
            top = Mathf.Max(top, player.transform.position.y);
            // Nothing is hit while the player is in the air.
            if (player.transform.position.y > 0.1f) Assert.Equal(400f, HostWorld.Hostiles[0].GetHealth());
        }
        HostWorld.Step(5);
        Assert.True(player.IsOnGround());
        // v²/2g with the default launch speed 2.8 m/s.
        Assert.InRange(top, 0.3f, 0.45f);
        // On landing, hostile 0 beside the player loses 70 times the rank-3 effectiveness; hostile
        // 1 is out of reach.
        Assert.Equal(400f - 70f * JumpSlamAttack.Effectiveness(3), HostWorld.Hostiles[0].GetHealth(), 2);
        Assert.Equal(400f, HostWorld.Hostiles[1].GetHealth());
    }

    [Fact]
    public void JumpSlamRejectsOffGroundOrSwimmingAndCancelsWithoutAHitOnStaggerDodgeWeaponChangeOrDeath()
    {
        ItemDrop.ItemData sledge = Armed("SledgeIron", "VWG_GemActiveJumpSlam", 3);
        Player player = HostWorld.LocalPlayer;
        int mark = TestWorld.Mark;
        // The upward push leaves the player off the ground for the first press.
        player.ForceJump(Vector3.up * 3f);
        HostWorld.Step(3);
        Press();
        HostWorld.Run(1f);
        float water = ZoneSystem.instance.m_waterLevel;
        // Raising the water level to 10 makes the player count as swimming; finally puts it back.
        ZoneSystem.instance.m_waterLevel = 10f;
        try { Press(); }
        finally { ZoneSystem.instance.m_waterLevel = water; }
        string[] rejected = TestWorld.Since(mark).Where(l => l.StartsWith("VWG Jump Slam dispatch rejected")).ToArray();
        // The two rejections appear in press order: airborne first, then swimming.
        Assert.Equal(2, rejected.Length);
        Assert.Contains("grounded=False", rejected[0]);
        Assert.Contains("swimming=True", rejected[1]);

        ItemDrop.ItemData other = HostWorld.LocalPlayer.GetInventory().AddItem("SledgeIron", 1, 1, 0, 0L, "", new Vector2i(1, 0), false, true, false);
        // Each cancel is applied mid-jump and must leave hostile 0 at full health.
        foreach (Action cancel in new Action[] { () => player.Stagger(), () => player.Dodge(), () => player.EquipItem(other), () => Kill(player) })
        {
            // Each round first runs one second so the previous cancel has settled before the
            // sledge is equipped again.
            HostWorld.Run(1f);
            player.EquipItem(sledge);
            HostWorld.Step(30);
            Press();
            HostWorld.Step(5);
            // The player must be airborne when the cancel is applied.
            Assert.True(player.transform.position.y > 0.05f);
            cancel();
            HostWorld.Run(1.5f);
            Assert.Equal(400f, HostWorld.Hostiles[0].GetHealth());
        }
    }

    [Fact]
    public void CycloneHeldForASecondPulsesAndPaysStaminaWalksSlowerThenStopsOnRelease()
    {
        Armed("SwordIron", "VWG_GemActiveCyclone", 3);
        Player player = HostWorld.LocalPlayer;
        // Hostile 1 stands behind and to the side, √(0.25 + 2.25) ≈ 1.58 m away, inside the 2.5 m
        // circle.
        HostWorld.Hostiles[1].transform.position = new Vector3(0.5f, 0f, -1.5f);
        int mark = TestWorld.Mark;
        HostWorld.Button("Attack", true);
        HostWorld.Run(1.1f);
        // Two pulses of half weapon damage all around in a 2.5 m circle (the third hostile is beyond it); 12 stamina a second.
        Assert.Equal(new[] { 400f - 2 * 55f * 0.5f, 400f - 2 * 55f * 0.5f, 400f }, Health());
        // 12 a second over 1.1 s is about 13.2, inside the 12.6 to 13.8 range.
        Assert.InRange(player.m_maxStamina - player.GetStamina(), 12f * 1.05f, 12f * 1.15f);
        Assert.NotNull(GameObject.Find("VWG Cyclone ring"));
        Assert.NotNull(GameObject.Find("VWG Cyclone visual rig"));
        HostWorld.Button("Forward", true);
        HostWorld.Run(0.3f);
        // Worked: a walking speed of 4 × 0.7 = 2.8 m/s.
        Assert.Equal(4f * 0.7f, player.GetComponent<Rigidbody>().linearVelocity.magnitude, 2);
        HostWorld.Button("Forward", false);
        HostWorld.Button("Attack", false);
        HostWorld.Step(2);
        Assert.Contains("VWG Cyclone stopped: released.", TestWorld.Since(mark));
        Assert.Null(GameObject.Find("VWG Cyclone ring"));
        Assert.Null(GameObject.Find("VWG Cyclone visual rig"));
    }

    [Fact]
    public void CycloneStopsOnEachListedStateChangeWithItsReasonAndWaitsForRelease()
    {
        // Each action pairs with the stop reason Cyclone must log.
        var cases = new (string Reason, Action<Player> Act)[]
        {
            ("insufficient stamina", p => p.UseStamina(p.GetStamina())),
            ("stagger or knockback", p => p.Stagger()),
            ("native action or attack recovery", p => p.Dodge()),
            ("blocking", p => HostWorld.Button("Block", true)),
            ("sprint or crouch", p => { HostWorld.Button("Run", true); HostWorld.Button("Forward", true); }),
            ("left grounded movement", p => p.ForceJump(Vector3.up * 3f)),
            ("death or teleport", Kill),
            ("equipped weapon changed", p => Kit.RightClick(p.GetCurrentWeapon())),
        };
        foreach ((string reason, Action<Player> act) in cases)
        {
            Armed("SwordIron", "VWG_GemActiveCyclone", 3);
            int mark = TestWorld.Mark;
            HostWorld.Button("Attack", true);
            // Five steps in, the channel is running when the action happens.
            HostWorld.Step(5);
            act(HostWorld.LocalPlayer);
            HostWorld.Step(5);
            Assert.Contains("VWG Cyclone stopped: " + reason + ".", TestWorld.Since(mark));
            // Still held: no new channel until the button is let go.
            HostWorld.Step(10);
            // Exactly one start in the whole round, so holding the button after the stop did not
            // restart the channel.
            Assert.Single(TestWorld.Since(mark), l => l.StartsWith("VWG Cyclone started"));
        }

        Armed("SwordIron", "VWG_GemActiveCyclone", 3);
        // With stamina drained before the press, the channel must refuse to start.
        HostWorld.LocalPlayer.UseStamina(HostWorld.LocalPlayer.GetStamina());
        int before = TestWorld.Mark;
        Press();
        Assert.Contains("VWG Cyclone start rejected: insufficient stamina.", TestWorld.Since(before));
    }

    [Fact]
    public void JumpSlamAndCycloneSettingsApply()
    {
        var settings = new BepInEx.Configuration.ConfigEntryBase[]
        {
            Setting("JumpSlam", "BaseStamina", 18f), Setting("JumpSlam", "RankOneEffectiveness", 1f),
            Setting("JumpSlam", "EffectivenessPerRank", .05f), Setting("JumpSlam", "VerticalLaunchSpeed", 2.8f),
            Setting("Cyclone", "MovementMultiplier", .7f), Setting("Cyclone", "BaseRevolutionSeconds", 1f), Setting("Cyclone", "BaseRadius", 2.5f),
            Setting("Cyclone", "PulsesPerRevolution", 2), Setting("Cyclone", "DamageEffectiveness", .5f), Setting("Cyclone", "BaseStaminaPerSecond", 12f),
        };
        // Saves the current values so the finally block can restore them.
        object[] defaults = settings.Select(s => s.BoxedValue).ToArray();
        // Same order as the settings array: each value replaces the entry at the same index.
        object[] changed = { 30f, 2f, .5f, 3.5f, .5f, 2f, 4f, 4, 1f, 30f };
        try
        {
            for (int i = 0; i < settings.Length; i++) settings[i].BoxedValue = changed[i];
            Armed("SledgeIron", "VWG_GemActiveJumpSlam", 3);
            Player player = HostWorld.LocalPlayer;
            Press();
            Assert.Equal(30f, current(player).m_attackStamina);
            float top = 0f;
            for (int i = 0; i < 60; i++) { HostWorld.Step(1); top = Mathf.Max(top, player.transform.position.y); }
            // v²/2g with the 3.5 m/s launch: 12.25 / 19.62 ≈ 0.62 m.
            Assert.InRange(top, 0.55f, 0.65f);
            // At rank 3 the effectiveness is 2 + 2 × 0.5 = 3, so hostile 0 loses 70 × 3 = 210.
            Assert.Equal(400f - 70f * (2f + 2 * .5f), HostWorld.Hostiles[0].GetHealth(), 2);

            // 4 pulses in a 2 s revolution at full damage, 4 m radius, 30 stamina a second.
            Armed("SwordIron", "VWG_GemActiveCyclone", 3);
            player = HostWorld.LocalPlayer;
            HostWorld.Hostiles[1].transform.position = new Vector3(0f, 0f, 4f);
            HostWorld.Button("Attack", true);
            HostWorld.Run(1.1f);
            // 4 pulses per 2 s gives 2 pulses in 1.1 s, at full 55 each; hostile 1 at 4 m is on
            // the new radius.
            Assert.Equal(new[] { 400f - 2 * 55f, 400f - 2 * 55f }, Health().Take(2).ToArray());
            Assert.InRange(player.m_maxStamina - player.GetStamina(), 30f * 1.05f, 30f * 1.15f);
            HostWorld.Button("Forward", true);
            HostWorld.Run(0.3f);
            // Worked: 4 × 0.5 = 2 m/s while channelling.
            Assert.Equal(4f * 0.5f, player.GetComponent<Rigidbody>().linearVelocity.magnitude, 2);
        }
        finally
        {
            // Releasing the buttons first keeps a held channel from running into the next test.
            HostWorld.Button("Forward", false);
            HostWorld.Button("Attack", false);
            for (int i = 0; i < settings.Length; i++) settings[i].BoxedValue = defaults[i];
        }
    }

    [Fact]
    public void GroundSlamComparisonLineQuotesTheSlamWithItsRadiusRow()
    {
        Armed("SledgeIron", "VWG_GemActiveGroundSlam", 3);
        var now = new StatSet();
        // The next set adds 44% area and 50% less stamina cost against an empty current set.
        var next = new StatSet(new[] { new Mod(Stat.AreaPct, 0.44f, false), new Mod(Stat.StaminaCostPct, -0.5f, false) });
        Preview.Build(now, next, null);
        Preview.Line line = Assert.Single(Preview.Lines);
        Assert.EndsWith(" — Ground Slam (Rank 3)", line.Name);
        Assert.Same(ObjectDB.instance.GetItemPrefab("VWG_GemActiveGroundSlam").GetComponent<ItemDrop>().m_itemData.GetIcon(), line.Icon);
        Preview.Row radius = Assert.Single(line.Rows, r => r.Label == "Slam radius (circular)");
        Assert.Equal(3f, radius.Now, 3);
        // A 44% larger area widens the radius by √1.44 = 1.2, from 3 to 3.6.
        Assert.Equal(3f * 1.2f, radius.Next, 3);
        Preview.Row cost = Assert.Single(line.Rows, r => r.Label == "Stamina cost");
        // The gem's 18 stamina, quoted with each stat set.
        Assert.Equal(18f, cost.Now, 3);
        // Worked: 18 × 0.5 = 9.
        Assert.Equal(9f, cost.Next, 3);
        // The radius row comes first in the line.
        Assert.Equal("Slam radius (circular)", line.Rows[0].Label);
        // From the console: a talent that leaves the radius alone still prints the slam's changed cost, and a carried
        // sword's own line prints each changed number once.
        Kit.Give("SwordIron");
        // Counts the existing terminal lines so that only the command's output is compared.
        int from = Terminal.m_output.Count;
        HostWorld.RunConsoleLine("pov_talent endurance");
        // Worked: 18 × 0.85 = 15.3 for the slam and 10 × 0.85 = 8.5 for the sword.
        Assert.Equal([line.Name, "  Stamina cost: 18 -> 15.3", "$item_swordiron", "  Stamina cost: 10 -> 8.5"], Terminal.m_output.Skip(from));
    }

    /// <summary>
    /// Lets array equality accept float pairs that differ by at most the tolerance.
    /// </summary>
    private sealed class FloatTolerance(float tolerance) : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float x, float y) => Math.Abs(x - y) <= tolerance;
        /// <summary>
        /// A constant hash sends every pair to Equals, so the tolerance decides each comparison.
        /// </summary>
        public int GetHashCode(float value) => 0;
    }
}
