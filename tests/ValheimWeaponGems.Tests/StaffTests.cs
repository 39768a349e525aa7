using System.Collections;
using System.Linq;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class StaffTests
{
    [Fact]
    public void BlazeStaffAttackFiresOneNeutralBoltThatHitsTheHostileInFront()
    {
        TestWorld.Ensure();
        ItemDrop.ItemData staff = Kit.Give("VWG_StaffMountain");
        HostWorld.LocalPlayer.EquipItem(staff);
        HostWorld.Step();
        float eitr = HostWorld.LocalPlayer.GetEitr();
        using var hits = new HitLog();
        using var shots = new ShotLog();
        HostWorld.Button("Attack", true);
        for (int i = 0; i < 10 && !HostWorld.LocalPlayer.InAttack(); i++) HostWorld.Step();
        // The Cinder-born tier keeps its own primary cost (12 Eitr), not Spark's.
        Assert.Equal(eitr - 12f, HostWorld.LocalPlayer.GetEitr(), 0.2f);
        HostWorld.Button("Attack", false);
        HostWorld.Run(1f);
        var all = hits.All;
        var (target, hit) = Assert.Single(all);
        Assert.Same(HostWorld.Hostiles[1], target);
        Assert.Equal(30f, hit.m_damage.m_blunt, 0.01f);
        Assert.Equal(30f, hit.m_damage.GetTotalDamage(), 0.01f);
        Assert.Equal("NeutralMagicProjectile(Clone)", Assert.Single(shots.Names));
    }
}
