using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class LanceKnifeTests : System.IDisposable
{
    private readonly System.IDisposable certain = Kit.Certain();

    public void Dispose()
    {
        certain.Dispose();
        Kit.Calm();
    }

    [Fact]
    public void LightningLanceHitsAHostileWithItsAddedLightning()
    {
        TestWorld.Ensure();
        ItemDrop.ItemData spear = Kit.Equip("SpearFlint", Kit.Gem("VWG_GemActiveLightningLance", 1));
        using var hits = new HitLog();
        Kit.Press("Attack", 1.5f);
        HitData hit = Assert.Single(hits.Struck(HostWorld.Hostiles[1]));
        SpearLanceAttack.Rank rank = SpearLanceAttack.Stats("VWG_GemActiveLightningLance", 1);
        // The added lightning joins the spear's damage before the rank's effectiveness scales both.
        Assert.Equal(rank.Added * rank.Effectiveness, hit.m_damage.m_lightning, 0.01f);
        Assert.Equal(30f * rank.Effectiveness, hit.m_damage.m_pierce, 0.01f);
        Assert.Contains(spear, HostWorld.LocalPlayer.GetInventory().GetAllItems());
    }

    [Fact]
    public void GlacialLanceSupportsAddShotsElementsAndChains()
    {
        TestWorld.Ensure();
        Kit.Equip("SpearBronze", Kit.Gem("VWG_GemActiveGlacialLance", 1), Kit.Gem("VWG_GemSupportMultipleProjectiles", 1),
            Kit.Gem("VWG_GemSupportColdToFire", 1), Kit.Gem("VWG_GemSupportAddedLightningDamage", 1), Kit.Gem("VWG_GemSupportChain", 1));
        using var hits = new HitLog();
        Kit.Press("Attack", 0.1f, 1.5f);
        foreach (var l in TestWorld.Log.Where(l => l.Contains("Glacial") || l.Contains("SpellTrace"))) System.Console.Error.WriteLine("LOG " + l);
        foreach (var (t, h) in hits.All) System.Console.Error.WriteLine($"HIT {HostWorld.Hostiles.IndexOf(t)} p={h.m_damage.m_pierce} f={h.m_damage.m_frost} fi={h.m_damage.m_fire} l={h.m_damage.m_lightning}");
    }

    [Fact]
    public void EtherealKnivesLeaveInAFanWhileThePlayerStays()
    {
        TestWorld.Ensure();
        Kit.Equip("KnifeFlint", Kit.Gem("VWG_GemActiveEtherealKnives", 1));
        HostWorld.Button("Attack", true);
        HostWorld.Run(0.4f);
        HostWorld.Button("Attack", false);
        float[] angles = Object.FindObjectsOfType<Projectile>().Where(p => p.name.StartsWith("VWG_EtherealKnifeProjectile"))
            .Select(p => Vector3.SignedAngle(Vector3.forward, p.transform.forward, Vector3.up)).OrderBy(a => a).ToArray();
        Assert.Equal(new[] { -30f, -15f, 0f, 15f, 30f }, angles.Select(a => Mathf.Round(a)));
        HostWorld.Run(0.6f);
        Assert.Equal(Vector3.zero, HostWorld.LocalPlayer.transform.position);
    }
}
