/*
 * Casts spells through the local player's attack buttons with skill gems socketed in a staff.
 * Results are observed through two recorders: HitLog for hits on the world's hostiles, and
 * ShotLog, a Harmony postfix on Projectile.Setup that keeps each projectile's name, a clone of its
 * HitData and its launch velocity. Cast is shared with the staff tests and returns the Eitr spent
 * during the press. Each recorder lives in a using block, so its patch is removed when the test
 * ends. ShotLog's list is static, and creating a new log clears whatever an earlier one recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

/// <summary>
/// Shares the world collection with the socket and staff tests, so none of them run at the same
/// time.
/// </summary>
[Collection("world")]
public class SpellTests
{
    /// <summary>Presses Attack (or SecondaryAttack) until an attack starts, releases it and lets a second pass; returns the Eitr paid.</summary>
    internal static float Cast(string button = "Attack", float after = 1f)
    {
        Player player = HostWorld.LocalPlayer;
        // Eitr is read before the press and again once an attack has started; the difference is
        // what the cast charged.
        float eitr = player.GetEitr();
        HostWorld.Button(button, true);
        // Waits at most 10 steps for InAttack; if no attack starts, e.g. for lack of Eitr, the
        // loop simply ends.
        for (int i = 0; i < 10 && !player.InAttack(); i++) HostWorld.Step();
        float paid = eitr - player.GetEitr();
        HostWorld.Button(button, false);
        // The trailing run gives projectiles time to fly and hit before callers read the logs.
        HostWorld.Run(after);
        return paid;
    }

    [Fact]
    public void FireballCastHitsAHostileForTheRanksFireDamageAndCostsItsEitr()
    {
        TestWorld.Ensure();
        ItemDrop.ItemData staff = Kit.Equip("PT_StaffSpark", Kit.Gem("VWG_GemActiveFire", 1));
        (int damage, int eitr) = SocketGemKinds.ActiveRank("VWG_GemActiveFire", 1);
        // Stamina is recorded to show the cast charges Eitr only.
        float stamina = HostWorld.LocalPlayer.GetStamina();
        using var hits = new HitLog();
        using var shots = new ShotLog();
        // Since(mark) later returns only log lines written after this point.
        int mark = TestWorld.Mark;
        Assert.Equal(eitr, Cast(), 0.2f);
        Assert.Equal(stamina, HostWorld.LocalPlayer.GetStamina());
        var shot = Assert.Single(shots.All);
        // At setup the projectile carries exactly the rank's fire and no blunt, before any staff
        // bonus.
        Assert.Equal(("VWG_FireballProjectile(Clone)", (float)damage, 0f), (shot.Name, shot.Hit.m_damage.m_fire, shot.Hit.m_damage.m_blunt));
        var (target, hit) = Assert.Single(hits.All);
        Assert.Same(HostWorld.Hostiles[1], target);
        // The hit carries the rank's fire, raised by the staff's own rolled fire implicit.
        int implicitRoll = int.Parse(staff.m_customData["pt.implicit"].Split('=')[1]);
        Assert.Equal(damage * (1f + implicitRoll / 100f), hit.m_damage.m_fire, 0.01f);
        // The log line reports the accepted cast's base elements, Eitr and projectile modifiers.
        Assert.Contains($"VWG VWG_GemActiveFire level 1 cast accepted. Base Cold 0, Fire {damage}, Lightning 0, Eitr {eitr}. Extra projectiles 0, chains 0.", TestWorld.Since(mark));
    }

    [Fact]
    public void FrostboltAndLightningBallFlyAsTheirOwnProjectilesWithCastAndImpactSounds()
    {
        // Each entry names a gem, the name root its projectile and sounds share, and a selector
        // for the damage element the shot should carry.
        foreach ((string gem, string root, Func<HitData.DamageTypes, float> element) in new (string, string, Func<HitData.DamageTypes, float>)[]
                 { ("VWG_GemActiveFrost", "VWG_Frostbolt", d => d.m_frost), ("VWG_GemActiveLightning", "VWG_LightningBall", d => d.m_lightning) })
        {
            TestWorld.Ensure();
            Kit.Equip("StaffIceShards", Kit.Gem(gem, 2));
            using var shots = new ShotLog();
            Cast(after: 0.5f);
            var shot = Assert.Single(shots.All);
            // Item1 of ActiveRank is the damage, as the tuple deconstruction in the Fireball test
            // names it.
            Assert.Equal((root + "Projectile(Clone)", (float)SocketGemKinds.ActiveRank(gem, 2).Item1), (shot.Name, element(shot.Hit.m_damage)));
            // The cast and impact sounds exist as ZSFX objects named after the same root.
            string[] sounds = UnityEngine.Object.FindObjectsOfType<ZSFX>().Select(z => z.name).ToArray();
            Assert.Contains(root + "CastSound(Clone)", sounds);
            Assert.Contains(root + "ImpactSound(Clone)", sounds);
            // Runs 4 s of world time before the next spell is cast.
            HostWorld.Run(4f);
        }
    }

    [Fact]
    public void SecondaryAttackWithASocketedSpellFiresTheNeutralBolt()
    {
        TestWorld.Ensure();
        Kit.Equip("PT_StaffSpark", Kit.Gem("VWG_GemActiveFire", 1));
        using var shots = new ShotLog();
        Cast("SecondaryAttack");
        // Even with Fireball socketed, the secondary attack launches exactly one neutral bolt.
        Assert.Equal("NeutralMagicProjectile(Clone)", Assert.Single(shots.Names));
    }

    [Fact]
    public void CastsAreRefusedWithoutEitrWithTheBagOpenAndWhileAButtonIsHeldAcrossAWeaponChange()
    {
        TestWorld.Ensure();
        Player player = HostWorld.LocalPlayer;
        Kit.Equip("PT_StaffSpark", Kit.Gem("VWG_GemActiveFire", 5));
        using var shots = new ShotLog();
        // Leaves one point less Eitr than the rank-5 cost; e.g. with 100 Eitr and a cost of 40,
        // UseEitr(61) leaves 39.
        player.UseEitr(player.GetEitr() - SocketGemKinds.ActiveRank("VWG_GemActiveFire", 5).Item2 + 1f);
        Cast();
        Assert.Empty(shots.Names);

        // Runs 30 s of world time, so that the refusal with the bag open is not down to low Eitr.
        HostWorld.Run(30f);
        InventoryGui.instance.Show();
        Cast();
        InventoryGui.instance.Hide();
        HostWorld.Step();
        Assert.Empty(shots.Names);

        // Attack is held across the weapon change; no shot may fire until the button is released
        // and pressed again, which the final Cast does.
        HostWorld.Button("Attack", true);
        Kit.Equip("PT_StaffCinder", Kit.Gem("VWG_GemActiveFire", 1));
        HostWorld.Run(0.5f);
        Assert.Empty(shots.Names);
        HostWorld.Button("Attack", false);
        HostWorld.Step();
        Cast();
        Assert.Equal("VWG_FireballProjectile(Clone)", Assert.Single(shots.Names));
    }

    [Fact]
    public void MultipleProjectilesFiresTheExtraShotsAtTheReducedFactorForOneEitrPayment()
    {
        TestWorld.Ensure();
        Kit.Equip("PT_StaffSpark", Kit.Gem("VWG_GemActiveFire", 1), Kit.Gem("VWG_GemSupportMultipleProjectiles", 1));
        (int extra, float less) = SocketGemKinds.Multiple.At(1);
        (int damage, int eitr) = SocketGemKinds.ActiveRank("VWG_GemActiveFire", 1);
        using var shots = new ShotLog();
        int mark = TestWorld.Mark;
        // All the shots are paid for with one Eitr cost.
        Assert.Equal(eitr, Cast(), 0.2f);
        Assert.Equal(1 + extra, shots.All.Count);
        // Every shot, the straight one included, carries damage × (1 − less); e.g. 20 and 0.25
        // give 15.
        Assert.All(shots.All, shot => Assert.Equal(damage * (1f - less), shot.Hit.m_damage.m_fire, 0.01f));
        // Shot 0 flies straight, the spread ones turn -4 and +4 degrees by turns.
        float[] turns = shots.All.Select(s => Mathf.Round(Vector3.SignedAngle(Vector3.forward, new Vector3(s.Velocity.x, 0f, s.Velocity.z), Vector3.up))).ToArray();
        // Take fits the alternating pattern to however many shots this rank fires.
        Assert.Equal(new[] { 0f, -4f, 4f, -4f, 4f, -4f }.Take(1 + extra), turns);
    }

    [Fact]
    public void LinkedSupportsChangeSpeedElementsChainPierceAndCastTime()
    {
        (List<(string Name, HitData Hit, Vector3 Velocity)> Shots, List<(Character Target, HitData Hit)> Hits, int Frames) Run(string gem, string support)
        {
            TestWorld.Ensure();
            // Puts hostile 2 straight ahead at 6 m, behind hostile 1, so chain and pierce have a
            // second target.
            HostWorld.Hostiles[2].transform.position = new Vector3(0f, 0f, 6f);
            // A Link staff: its implicit lowers Eitr cost and leaves damage alone.
            Kit.Equip("VWG_StaffLinkBlackForest", support == null ? [Kit.Gem(gem, 1)] : [Kit.Gem(gem, 1), Kit.Gem(support, 1)]);
            using var hits = new HitLog();
            using var shots = new ShotLog();
            HostWorld.Button("Attack", true);
            int frames = 0;
            // Counts steps until the first shot appears, capped at 100; Faster Casting is judged
            // by this count.
            for (; frames < 100 && shots.All.Count == 0; frames++) HostWorld.Step();
            HostWorld.Button("Attack", false);
            HostWorld.Run(1f);
            return (shots.All, hits.All, frames);
        }

        // 25 is the base projectile speed; e.g. a 0.2 bonus must give 30.
        Assert.Equal(25f * (1f + SocketGemKinds.FasterProjectiles.At(1)), Run("VWG_GemActiveFire", "VWG_GemSupportFasterProjectiles").Shots[0].Velocity.magnitude, 0.01f);

        (float converted, float gained) = SocketGemKinds.ColdToFire.At(1);
        float cold = SocketGemKinds.ActiveRank("VWG_GemActiveFrost", 1).Item1;
        HitData.DamageTypes frost = Run("VWG_GemActiveFrost", "VWG_GemSupportColdToFire").Hits.Single().Hit.m_damage;
        // Part of the cold moves to fire and a gain is added on top: cold 20, converted 0.5 and
        // gained 0.1 give 10 frost and 12 fire.
        Assert.Equal((cold * (1f - converted), cold * (converted + gained)), (frost.m_frost, frost.m_fire));

        // Hostile 1 stands 3.5 m ahead, hostile 2 behind it at 6 m, hostile 0 off to the left.
        var plain = Run("VWG_GemActiveFire", null);
        Assert.Equal([HostWorld.Hostiles[1]], plain.Hits.Select(h => h.Target));
        // Chain must reach a second distinct target; the order is not checked.
        Assert.Equal(2, Run("VWG_GemActiveFire", "VWG_GemSupportChain").Hits.Select(h => h.Target).Distinct().Count());
        var pierced = Run("VWG_GemActiveFire", "VWG_GemSupportPierce");
        // Pierce goes through hostile 1 and hits hostile 2, in that order.
        Assert.Equal([HostWorld.Hostiles[1], HostWorld.Hostiles[2]], pierced.Hits.Select(h => h.Target));

        Assert.True(Run("VWG_GemActiveFire", "VWG_GemSupportFasterCasting").Frames < plain.Frames, "Faster Casting shortens the cast");
    }

    private static string Hover(GameObject host)
    {
        // A pointer-enter event makes the host's UITooltip fill in; the topic and the text are
        // returned joined by a newline.
        UnityEngine.EventSystems.ExecuteEvents.Execute(host, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
            UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
        UITooltip tip = host.GetComponent<UITooltip>();
        return tip.m_topic + "\n" + tip.m_text;
    }

    [Fact]
    public void SocketTooltipShowsTheFireballsLiveRowsAndTheAdvancedRowsWithAlt()
    {
        TestWorld.Ensure();
        ItemDrop.ItemData staff = Kit.Equip("PT_StaffSpark", Kit.Gem("VWG_GemActiveFire", 1));
        Kit.Give("VWG_GemSupportChain");
        int roll = int.Parse(staff.m_customData["pt.implicit"].Split('=')[1]);
        InventoryGui gui = InventoryGui.instance;
        gui.Show();
        HostWorld.Step();
        try
        {
            // The middle click on cell (0,0), where the equipped staff sits, opens the socket
            // panel.
            UnityEngine.EventSystems.StandInPointer.Click(gui.m_playerGrid.GetElement(0, 0).m_go, UnityEngine.EventSystems.PointerEventData.InputButton.Middle);
            GameObject socket = gui.m_playerGrid.transform.Find("VWG Weapon Socket").GetComponentsInChildren<WeaponSocketTarget>().Single(t => t.Index == 0).gameObject;
            string basic = Hover(socket);
            Assert.StartsWith("Fireball +1\nActive Skill Gem · Fire, Spell, Projectile\n", basic);
            // With roll r, the estimated fire is 20 × (1 + r/100), printed with at most two
            // decimals.
            foreach (string row in new[] { "Base Fire Damage: 20", "Eitr Cost: 8", $"Estimated Fire Damage: {20f * (1f + roll / 100f):0.##}", "Hold ALT for advanced skill details." })
                Assert.Contains(row, basic.Split('\n'));
            Assert.DoesNotContain("Base Eitr Cost: 8", basic);

            // Holding left Alt and stepping switches the text to the advanced rows; it is read
            // again without a new hover.
            ZInput.SetKey(KeyCode.LeftAlt, true);
            HostWorld.Step();
            string advanced = socket.GetComponent<UITooltip>().m_text;
            foreach (string row in new[] { "Base Eitr Cost: 8", "Cast Speed: ×1", "Projectiles: 1 guaranteed", $"Critical Chance: {0.05f:P1}" })
                Assert.Contains(row, advanced.Split('\n'));
            Assert.DoesNotContain("Hold ALT for advanced skill details.", advanced);
            // Releases Alt so later tests do not see it held.
            ZInput.SetKey(KeyCode.LeftAlt, false);

            // The dependency's bag tooltip of a VWG support gem is rewritten as a support gem's.
            Assert.StartsWith("Chain Support +1\nSupport Gem\nSupport Gem · ", Hover(gui.m_playerGrid.GetElement(1, 0).m_tooltip.gameObject));
        }
        finally
        {
            // The bag is hidden even when an assertion fails, because the world is shared by the
            // whole collection.
            gui.Hide();
            HostWorld.Step();
        }
    }

    [Fact]
    public void TalentComparisonListsTheSocketedSpellOfACarriedStaff()
    {
        TestWorld.Ensure();
        Kit.Equip("PT_StaffSpark", Kit.Gem("VWG_GemActiveFire", 3));
        // Remembers the console output length so only lines from this command are compared.
        int from = Terminal.m_output.Count;
        HostWorld.RunConsoleLine("pov_talent fire");
        var lines = (System.Collections.IList)Plugin.PovAssembly.GetType("PassiveTree.Preview", true)!.GetField("Lines")!.GetValue(null)!;
        object line = lines.Cast<object>().Single(l => (string)l.GetType().GetField("Name")!.GetValue(l)! == "Fireball +3 · Spark Staff");
        // Formats one row as "label: now -> next", each value with at most two decimals, read from
        // the fields with the Now and Next suffixes.
        string Numbers(string label, string field) => $"  {label}: {line.GetType().GetField(field + "Now")!.GetValue(line):0.##} -> {line.GetType().GetField(field + "Next")!.GetValue(line):0.##}";
        // The spell's line prints the numbers PoV's Preview.Fill wrote into it that the talent changes.
        Assert.Equal(["Fireball +3 · Spark Staff", Numbers("Damage", "Hit"), Numbers("Average hit", "AverageHit"), Numbers("DPS", "Dps")],
            Terminal.m_output.Skip(from));
    }
}

/// <summary>Records the projectiles set up while alive: their names, hits and launch directions.</summary>
internal sealed class ShotLog : IDisposable
{
    /// <summary>
    /// Static so the static postfix can reach it; every ShotLog shares it, and the constructor
    /// clears it.
    /// </summary>
    private static readonly List<(string Name, HitData Hit, Vector3 Velocity)> Shots = new();
    private readonly Harmony harmony = new("tests.shot-log");

    public ShotLog()
    {
        Shots.Clear();
        // Adds Record as a postfix to Projectile.Setup, so every projectile set up while this log
        // is alive gets recorded.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Projectile), nameof(Projectile.Setup)), postfix: new HarmonyMethod(typeof(ShotLog), nameof(Record)));
    }

    /// <summary>
    /// The HitData is cloned so the record keeps the values from setup even if the live hit data
    /// changes later.
    /// </summary>
    private static void Record(Projectile __instance, Vector3 velocity, HitData hitData) => Shots.Add((__instance.name, hitData.Clone(), velocity));

    public string[] Names => Shots.Select(s => s.Name).ToArray();

    /// <summary>
    /// Returns a copy, so callers can keep it while more shots arrive.
    /// </summary>
    public List<(string Name, HitData Hit, Vector3 Velocity)> All => Shots.ToList();

    /// <summary>
    /// Removes every patch made under this Harmony id and ends recording; the list stays as it is
    /// until the next ShotLog clears it.
    /// </summary>
    public void Dispose() => harmony.UnpatchAll(harmony.Id);
}
