/*
 * Drives the test world through spears and knives that carry lance or knife gems, presses Attack,
 * and checks the hits, projectiles and log lines that follow. Each test calls TestWorld.Ensure,
 * equips a weapon built from Kit.Equip and Kit.Gem, and reads the recorded hits through a HitLog
 * that is disposed when its block ends. The class is in the "world" collection, so xUnit runs its
 * tests one at a time alongside the other classes that share that world.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class LanceKnifeTests : System.IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this disposable covers exactly one test and
    /// is released in Dispose.
    /// </summary>
    private readonly System.IDisposable certain = Kit.Certain();

    public void Dispose()
    {
        certain.Dispose();
        // Runs after the disposable is released, at the end of every test.
        Kit.Calm();
    }

    [Fact]
    public void LightningLanceHitsAHostileWithItsAddedLightning()
    {
        TestWorld.Ensure();
        ItemDrop.ItemData spear = Kit.Equip("SpearFlint", Kit.Gem("VWG_GemActiveLightningLance", 1));
        using var hits = new HitLog();
        Kit.Press("Attack", 1.5f);
        // Assert.Single fails if hostile 1 was struck more than once or not at all.
        HitData hit = Assert.Single(hits.Struck(HostWorld.Hostiles[1]));
        SpearLanceAttack.Rank rank = SpearLanceAttack.Stats("VWG_GemActiveLightningLance", 1);
        // The added lightning joins the spear's damage before the rank's effectiveness scales both.
        Assert.Equal(rank.Added * rank.Effectiveness, hit.m_damage.m_lightning, 0.01f);
        // The expected pierce is the spear's 30 times the same rank effectiveness that scales the
        // lightning.
        Assert.Equal(30f * rank.Effectiveness, hit.m_damage.m_pierce, 0.01f);
        // The spear must still be in the inventory after the throw.
        Assert.Contains(spear, HostWorld.LocalPlayer.GetInventory().GetAllItems());
    }

    [Fact]
    public void LinkedSupportsApplyToLances()
    {
        TestWorld.Ensure();
        Kit.Equip("SpearBronze", Kit.Gem("VWG_GemActiveGlacialLance", 1), Kit.Gem("VWG_GemSupportColdToFire", 1),
            Kit.Gem("VWG_GemSupportAddedLightningDamage", 1), Kit.Gem("VWG_GemSupportChain", 1));
        using (var hits = new HitLog())
        {
            Kit.Press("Attack", 0.1f, 1.5f);
            HitData lance = Assert.Single(hits.Struck(HostWorld.Hostiles[1]));
            var rank = SpearLanceAttack.Stats("VWG_GemActiveGlacialLance", 1);
            // Part of the lance's own cold turns to fire; the support's lightning joins it.
            Assert.True(lance.m_damage.m_fire > 0f && lance.m_damage.m_lightning > 0f);
            // Frost must be above zero and below the lance's full scaled cold, so only part of the
            // cold was converted.
            Assert.InRange(lance.m_damage.m_frost, 0.01f, rank.Added * rank.Effectiveness - 0.01f);
            // The chained lance goes on to the nearest other hostile.
            Assert.Single(hits.Struck(HostWorld.Hostiles[0]));
        }

        Kit.Equip("SpearBronze", Kit.Gem("VWG_GemActiveLightningLance", 1), Kit.Gem("VWG_GemSupportMultipleProjectiles", 1),
            Kit.Gem("VWG_GemSupportPierce", 1), Kit.Gem("VWG_GemSupportFasterProjectiles", 1));
        // Hostile 2 goes 5 m straight ahead, where only a lance that pierces through can reach it.
        HostWorld.Hostiles[2].transform.position = new Vector3(0f, 0f, 5f);
        using (var hits = new HitLog())
        {
            // TestWorld.Since(mark) then returns only the log lines written after this point.
            int mark = TestWorld.Mark;
            Kit.Press("Attack", 0.1f, 1.5f);
            // 1 + 1 lances, each with the support's 30% less damage.
            var lances = hits.Struck(HostWorld.Hostiles[1]);
            Assert.Equal(2, lances.Count);
            // Worked: 30 × 0.85 × 0.7 = 17.85 pierce per lance, where 0.7 is the support's 30%
            // less.
            Assert.Equal(30f * 0.85f * 0.7f, lances[0].m_damage.m_pierce, 0.01f);
            // Both pierce on to the hostile behind, 10% faster than the spear's throw.
            Assert.Equal(2, hits.Struck(HostWorld.Hostiles[2]).Count);
            // Both native shots must log velocity=33.
            Assert.Equal(2, TestWorld.Since(mark).Count(l => l.Contains("LightningLance native shot") && l.Contains("velocity=33,")));
        }
    }

    [Fact]
    public void EtherealKnivesLeaveInAFanWhileThePlayerStays()
    {
        TestWorld.Ensure();
        Kit.Equip("KnifeFlint", Kit.Gem("VWG_GemActiveEtherealKnives", 1));
        // Holds Attack for 0.4 s of world time and then releases it, instead of using Kit.Press.
        HostWorld.Button("Attack", true);
        HostWorld.Run(0.4f);
        HostWorld.Button("Attack", false);
        // Takes each knife's signed yaw from world forward around the up axis and sorts them, so
        // the fan can be compared in order.
        float[] angles = Object.FindObjectsOfType<Projectile>().Where(p => p.name.StartsWith("VWG_EtherealKnifeProjectile"))
            .Select(p => Vector3.SignedAngle(Vector3.forward, p.transform.forward, Vector3.up)).OrderBy(a => a).ToArray();
        // Rounding to whole degrees absorbs float error: five knives 15° apart, centred on
        // forward.
        Assert.Equal(new[] { -30f, -15f, 0f, 15f, 30f }, angles.Select(a => Mathf.Round(a)));
        HostWorld.Run(0.6f);
        // After another 0.6 s the player must still be at the origin.
        Assert.Equal(Vector3.zero, HostWorld.LocalPlayer.transform.position);
    }

    [Fact]
    public void LancesAndKnivesLeaveOtherWeaponsToTheirNativeAttack()
    {
        TestWorld.Ensure();
        // Each pair puts a gem on a weapon kind it does not serve.
        foreach ((string weapon, string gem) in new[]
                 { ("SwordBronze", "VWG_GemActiveLightningLance"), ("SpearFlint", "VWG_GemActiveEtherealKnives"), ("KnifeFlint", "VWG_GemActiveGlacialLance") })
        {
            ItemDrop.ItemData item = Kit.Equip(weapon, Kit.Gem(gem, 1));
            HostWorld.Button("Attack", true);
            HostWorld.Run(0.4f);
            HostWorld.Button("Attack", false);
            // No projectile whose name has the VWG_ prefix may exist, so only the native attack
            // ran.
            Assert.DoesNotContain(Object.FindObjectsOfType<Projectile>(), p => p.name.StartsWith("VWG_"));
            HostWorld.Run(1f);
            // The item is removed so that the next pair starts without this weapon in the bag.
            HostWorld.LocalPlayer.GetInventory().RemoveItem(item);
        }
    }
}
