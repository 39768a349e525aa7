/*
 * Tests the bow skill gems Puncture, Ice Shot, Lightning Arrow, Tornado Shot and Toxic Rain in the
 * shared "world" collection. Each test calls TestWorld.Ensure, equips a bow through Bow and
 * records hits with a HitLog. It then drives the local player with HostWorld button presses and
 * timed Run or Step calls. The asserts check pierce, frost, lightning and poison amounts, stamina,
 * the arrows left, PoV ailment state read by reflection, log lines taken after TestWorld.Mark, and
 * how many visual objects are in the scene. Tests that move hostiles, tame them, or change the
 * water level or the Toxic Rain scale put the value back in a finally block, so later tests in the
 * collection start from the same world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class BowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for every test, so each test holds its own Kit.Certain handle
    /// until Dispose.
    /// </summary>
    private readonly IDisposable certain = Kit.Certain();

    public void Dispose()
    {
        certain.Dispose();
        // The handle is released before Kit.Calm runs, so Calm runs after it.
        Kit.Calm();
    }

    /// <summary>
    /// PoV's combat type is reached by reflection through Plugin.PovAssembly. GetType(..., true)
    /// throws if the type is absent instead of returning null, and the result is unboxed straight
    /// to bool.
    /// </summary>
    private static bool Bleeding(Character c) =>
        (bool)Plugin.PovAssembly.GetType("PassiveTree.Combat", true)!.GetMethod("Bleeding")!.Invoke(null, [c])!;

    /// <summary>A bow with the gem (and the supports linked to it) and arrows in the bag.</summary>
    private static ItemDrop.ItemData Bow(params string[] records)
    {
        // Stamina is set to exactly 100 through the private field, so the stamina asserts have a
        // known start. The 20 wood arrows give the arrow-count asserts a known start, 20 minus one
        // per fired arrow.
        AccessTools.FieldRefAccess<Player, float>("m_stamina")(HostWorld.LocalPlayer) = 100f;
        Kit.Give("ArrowWood", stack: 20);
        return Kit.Equip("Bow", records);
    }

    [Fact]
    public void PunctureDrawsSlowerForFreeThenFiresOneBleedingArrow()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActivePuncture", 1));
        Player player = HostWorld.LocalPlayer;
        using var hits = new HitLog();
        HostWorld.Button("Attack", true);
        HostWorld.Run(0.8f);
        // 0.8 s of a 0.8 s minimum draw slowed to 70% speed.
        Assert.Equal(0.7f, player.GetAttackDrawPercentage(), 0.03f);
        // Holding the skill's draw costs nothing: stamina is still the 100 that Bow set.
        Assert.Equal(100f, player.GetStamina());
        // The draw is held for 1.4 s in all before release. The cost is asserted only after the
        // release has been stepped through.
        HostWorld.Run(0.6f);
        HostWorld.Button("Attack", false);
        HostWorld.Step(2);
        PunctureAttack.Rank rank = PunctureAttack.Stats(1);
        // The whole cost is paid once, at release: 100 minus rank.Stamina.
        Assert.Equal(100f - rank.Stamina, player.GetStamina(), 0.01f);
        HostWorld.Run(0.5f);
        HitData hit = Assert.Single(hits.Struck(HostWorld.Hostiles[1]));
        // This is the unscaled 20 + 22 = 42 pierce of the native shot (as the secondary test
        // shows) times rank.Effectiveness. With an effectiveness of 1.2, for example, the test
        // would expect 50.4.
        Assert.Equal((20f + 22f) * rank.Effectiveness, hit.m_damage.m_pierce, 0.01f);
        // Bleeding from all the pierce (the marked source share), paid in untyped ticks.
        Assert.True(Bleeding(HostWorld.Hostiles[1]));
        Assert.Contains(hits.On(HostWorld.Hostiles[1]), h => h.m_damage.m_damage > 0f);
        // Exactly one arrow left the bag: 20 became 19.
        Assert.Equal(19, player.GetInventory().CountItems("$item_arrowwood"));
    }

    /// <summary>Draws (primary: the skill, secondary: the native shot) long enough for full speed and lets the arrow fly.</summary>
    private static void Shoot(string button = "Attack") => Kit.Press(button, 1.5f);

    /// <summary>
    /// Moves a hostile to ground height (y 0) at the given x and z. Tests that move hostiles 0 and
    /// 2 keep Hostiles[1] as the hostile that the shot strikes directly.
    /// </summary>
    private static void Place(int hostile, float x, float z) => HostWorld.Hostiles[hostile].transform.position = new Vector3(x, 0f, z);

    /// <summary>
    /// Counts every Transform in the scene whose name begins with the prefix, so spawned copies
    /// such as "name(Clone)" and children named with the same prefix are counted too.
    /// </summary>
    private static int Visuals(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith(name));

    /// <summary>A solid wall (4 m wide and high) across the shooting line at z.</summary>
    private static GameObject Wall(float z)
    {
        // The static_solid layer is what makes this wall block sight and arcs in the tests below.
        // Centred at y 1, it spans x −2 to 2 and y −1 to 3; for example, Wall(4.3) covers z 4.2 to
        // 4.4.
        var wall = new GameObject("test wall", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("static_solid") };
        wall.GetComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
        wall.transform.position = new Vector3(0f, 1f, z);
        return wall;
    }

    [Fact]
    public void PunctureSecondaryFiresTheNativeShotWithoutBleeding()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActivePuncture", 1));
        using var hits = new HitLog();
        Shoot("SecondaryAttack");
        HitData hit = Assert.Single(hits.Struck(HostWorld.Hostiles[1]));
        // The secondary shot deals the plain 42 pierce, with no rank scaling.
        Assert.Equal(20f + 22f, hit.m_damage.m_pierce, 0.01f);
        Assert.False(Bleeding(HostWorld.Hostiles[1]));
        // The native draw pays its stamina drain while held.
        Assert.True(HostWorld.LocalPlayer.GetStamina() < 100f);
    }

    [Fact]
    public void PunctureDrawNeedsAFreshPressAndEndsWhenTheInventoryOpens()
    {
        TestWorld.Ensure();
        using var hits = new HitLog();
        // A press held from before the skill was socketed draws nothing.
        HostWorld.Button("Attack", true);
        HostWorld.Step(2);
        // The gem is socketed while the earlier press is still down.
        Bow(Kit.Gem("VWG_GemActivePuncture", 1));
        Kit.Press("Attack", 1.5f);
        // Kit.Press with that stale press produced no shot.
        Assert.Empty(hits.Struck(HostWorld.Hostiles[1]));

        // Opening the inventory mid-draw ends the draw; releasing afterwards fires nothing.
        HostWorld.Button("Attack", true);
        HostWorld.Run(1.5f);
        InventoryGui.instance.Show();
        HostWorld.Step(2);
        InventoryGui.instance.Hide();
        HostWorld.Button("Attack", false);
        HostWorld.Run(1f);
        Assert.Empty(hits.Struck(HostWorld.Hostiles[1]));
        // No arrow was taken either: the bag still holds all 20.
        Assert.Equal(20, HostWorld.LocalPlayer.GetInventory().CountItems("$item_arrowwood"));

        // The next fresh press draws and fires.
        Shoot();
        // Only the first fresh press after all of this lands a hit.
        Assert.Single(hits.Struck(HostWorld.Hostiles[1]));
    }

    [Fact]
    public void IceShotHitsTheHostileInTheConeBehindItsTarget()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActiveIceShot", 1));
        // Hostile 0 stands off to the side at x −2, z 3.5, outside the cone. Hostile 2 stands on
        // the shooting line at z 5, behind the struck hostile.
        Place(0, -2f, 3.5f);
        Place(2, 0f, 5f);
        using var hits = new HitLog();
        Shoot();
        float effectiveness = SocketGemKinds.IceShot.At(1).Effectiveness;
        HitData arrow = Assert.Single(hits.Struck(HostWorld.Hostiles[1]));
        // The arrow's 42 × effectiveness is split 60% frost and 40% pierce; at effectiveness 1,
        // for example, that is 25.2 frost and 16.8 pierce.
        Assert.Equal(42f * effectiveness * 0.6f, arrow.m_damage.m_frost, 0.01f);
        Assert.Equal(42f * effectiveness * 0.4f, arrow.m_damage.m_pierce, 0.01f);
        HitData cone = Assert.Single(hits.Struck(HostWorld.Hostiles[2]));
        // The cone hit carries the full 42 × effectiveness, all of it frost, with no pierce.
        Assert.Equal(42f * effectiveness, cone.m_damage.m_frost, 0.01f);
        Assert.Equal(0f, cone.m_damage.m_pierce);
        Assert.Empty(hits.Struck(HostWorld.Hostiles[0]));
        // One cone shows as three visual objects.
        Assert.Equal(3, Visuals("VWG_IceShotConeVisual"));
        // The marked arrow chills as if its cold were the rank's chill factor (2) times larger.
        Assert.Equal(Chill(HostWorld.Hostiles[1], arrow.m_damage.m_frost * 2f), Chill(HostWorld.Hostiles[1]), 0.001f);
    }

    /// <summary>PoV's chill on c, or (with cold) the chill that much cold gives c.</summary>
    private static float Chill(Character c, float? cold = null)
    {
        System.Type gauges = Plugin.PovAssembly.GetType("PassiveTree.AilmentGauges", true)!;
        object chill = System.Enum.Parse(Plugin.PovAssembly.GetType("PassiveTree.Subject", true)!, "Chill");
        // The `cold is float amount` pattern picks AilmentGauges.Whole, the chill that amount
        // would give, only when a cold value is passed. Otherwise AilmentGauges.Of reads the chill
        // currently on c. The Chill member of PassiveTree.Subject is built with Enum.Parse,
        // because the enum type exists only in PoV's assembly.
        return (float)(cold is float amount ? gauges.GetMethod("Whole")!.Invoke(null, [c, chill, amount]) : gauges.GetMethod("Of")!.Invoke(null, [c, chill]))!;
    }

    [Fact]
    public void IceShotMarkTravelsWithTheSerializedHit()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActiveIceShot", 1));
        Character peer = HostWorld.Hostiles[0];
        // The peer stands 6 m to the side, clear of the shot.
        peer.transform.position = new Vector3(-6f, 0f, 0f);
        using var hits = new HitLog();
        Shoot();
        foreach (bool marked in new[] { true, false })
        {
            // The marked case resends the real arrow hit on Hostiles[1]. The unmarked case is a
            // fresh HitData carrying 30 frost.
            HitData sent = marked ? hits.Struck(HostWorld.Hostiles[1])[0] : new HitData { m_damage = { m_frost = 30f } };
            var package = new ZPackage();
            // A sentinel string is written right after the serialized hit. Writing and reading
            // share one stream position, so SetPos(0) rewinds before Deserialize. Reading "after"
            // back then proves Deserialize consumed exactly the hit's bytes.
            sent.Serialize(ref package);
            package.Write("after");
            package.SetPos(0);
            var received = new HitData();
            received.Deserialize(ref package);
            Assert.Equal("after", package.ReadString());
            received.SetAttacker(HostWorld.LocalPlayer);
            // Calm runs before each delivery, so the chill measured next comes from this received
            // hit alone.
            Kit.Calm();
            peer.Damage(received);
            float cold = hits.Struck(peer).Last().m_damage.m_frost;
            // A marked hit must chill as if its cold were doubled. An unmarked hit must chill as
            // its plain cold; for 30 frost that is Chill(peer, 30).
            Assert.Equal(Chill(peer, marked ? cold * 2f : cold), Chill(peer), 0.001f);
        }
    }

    [Fact]
    public void LightningArrowArcsToTheHostilesInRange()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActiveLightningArrow", 1));
        // Hostile 0 is placed at x −3, z 3.5, where no arc may reach it.
        Place(0, -3f, 3.5f);
        using var hits = new HitLog();
        Shoot();
        // The 42 × effectiveness is split evenly, with half as lightning and half as pierce. The
        // shot on Hostiles[1] and the arc to Hostiles[2] each get that split.
        float half = 42f * SocketGemKinds.LightningArrow.At(1).Effectiveness * 0.5f;
        foreach (int struck in new[] { 1, 2 })
        {
            HitData hit = Assert.Single(hits.On(HostWorld.Hostiles[struck]), h => h.m_damage.m_lightning > 0f);
            Assert.Equal(half, hit.m_damage.m_lightning, 0.01f);
            Assert.Equal(half, hit.m_damage.m_pierce, 0.01f);
        }
        Assert.Empty(hits.Struck(HostWorld.Hostiles[0]));
        // Each arc leaves at least one visual, so two struck hostiles mean at least two.
        Assert.True(Visuals("VWG_LightningArrowVisual") >= 2);
    }

    [Fact]
    public void PeersShowTheConeAndArcParticlesOfOtherPlayersOnly()
    {
        TestWorld.Ensure();
        Kit.Calm();
        // The packets below are routed from a made-up owner (self + 1) or from the local player's
        // own ID. Only the made-up owner's packets may show anything.
        long self = HostWorld.LocalPlayer.GetPlayerID();
        // Builds the Ice Shot cone packet (owner, origin (0, 1, 5), forward, radius) and invokes
        // it through ZRoutedRpc. It returns how many cone visuals appeared because of it.
        int Cone(long owner, Vector3 forward, float radius)
        {
            int before = Visuals("VWG_IceShotConeVisual");
            var package = new ZPackage();
            package.Write(owner);
            package.Write(new Vector3(0f, 1f, 5f));
            package.Write(forward);
            package.Write(radius);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "com.valheimweapongems.IceShotCone.v1", package);
            return Visuals("VWG_IceShotConeVisual") - before;
        }
        Assert.Equal(3, Cone(self + 1, Vector3.forward, 2.4f));
        // The shooter's own cone is not redrawn from the packet.
        Assert.Equal(0, Cone(self, Vector3.forward, 2.4f));
        // A zero forward vector draws nothing.
        Assert.Equal(0, Cone(self + 1, Vector3.zero, 2.4f));
        // A radius of 100 draws nothing.
        Assert.Equal(0, Cone(self + 1, Vector3.forward, 100f));

        // Builds the Lightning Arrow packet as owner, count, and then that many points along x at
        // height 1 and z 5. It returns how many arc visuals appeared.
        int Arc(long owner, int count)
        {
            int before = Visuals("VWG_LightningArrowVisual");
            var package = new ZPackage();
            package.Write(owner);
            package.Write(count);
            for (int i = 0; i < count; i++) package.Write(new Vector3(i, 1f, 5f));
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "com.valheimweapongems.LightningArrow.v1", package);
            return Visuals("VWG_LightningArrowVisual") - before;
        }
        Assert.Equal(2, Arc(self + 1, 2));
        Assert.Equal(0, Arc(self, 2));
        // A packet with five points shows no arcs at all.
        Assert.Equal(0, Arc(self + 1, 5));
    }

    [Fact]
    public void SecondaryHitsSkipANonHostileTargetAndBlockedSight()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActiveIceShot", 1));
        Place(2, 0f, 5f);
        using var hits = new HitLog();
        // Taming makes the target non-hostile. The finally block untames it even if Shoot throws,
        // so later tests get a hostile back.
        HostWorld.Hostiles[1].m_tamed = true;
        try { Shoot(); }
        finally { HostWorld.Hostiles[1].m_tamed = false; }
        Assert.NotEmpty(hits.Struck(HostWorld.Hostiles[1]));
        // The arrow still strikes the tamed target, but no cone spreads from it to hostile 2.
        Assert.Empty(hits.Struck(HostWorld.Hostiles[2]));

        // The wall stands at z 4.3, between the target and hostile 2 at z 5.
        GameObject wall = Wall(4.3f);
        try
        {
            Shoot();
            Assert.Empty(hits.Struck(HostWorld.Hostiles[2]));
            Kit.Equip("Bow", Kit.Gem("VWG_GemActiveLightningArrow", 1));
            Shoot();
            Assert.Empty(hits.Struck(HostWorld.Hostiles[2]));
            // The lightning arcs still reach Hostiles[0], which the wall does not shield, so only
            // the blocked line is skipped.
            Assert.Contains(hits.On(HostWorld.Hostiles[0]), h => h.m_damage.m_lightning > 0f);
        }
        finally { Object.Destroy(wall); }
    }

    [Fact]
    public void TornadoShotTerminationSendsThreeSecondaryArrows()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActiveTornadoShot", 1));
        // Hostiles 0 and 2 stand 2.5 m to either side, 1.5 m behind the middle hostile, where the
        // fan of secondary arrows can find them.
        Place(0, -2.5f, 6.5f);
        Place(2, 2.5f, 6.5f);
        // Only log lines written after this mark are searched, so earlier tests' lines cannot
        // match.
        int mark = TestWorld.Mark;
        using var hits = new HitLog();
        Shoot();
        Assert.Single(TestWorld.Since(mark), l => l.StartsWith("VWG Tornado Shot: one primary termination, 3 secondary arrows"));
        // The primary stops in the middle hostile; the fan's right arrow turns to the hostile standing right behind it.
        Assert.NotEmpty(hits.Struck(HostWorld.Hostiles[1]));
        // The middle hostile absorbs the primary arrow. Exactly one secondary arrow turns to
        // hostile 2.
        Assert.Single(hits.Struck(HostWorld.Hostiles[2]));
    }

    [Fact]
    public void TornadoShotArrowEndingInWaterSendsNothing()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActiveTornadoShot", 1));
        // All three hostiles are moved 20 m or more to the side, so the shot flies on without
        // striking anyone.
        for (int i = 0; i < 3; i++) Place(i, 20f + i, 3f);
        float level = ZoneSystem.instance.m_waterLevel;
        // Water at 0.55 lies above the ground at height 0, so the arrow comes down in water. The
        // old level is restored in finally.
        ZoneSystem.instance.m_waterLevel = 0.55f;
        int mark = TestWorld.Mark;
        try { Shoot(); }
        finally { ZoneSystem.instance.m_waterLevel = level; }
        Assert.Contains(TestWorld.Since(mark), l => l.StartsWith("VWG VWG_GemActiveTornadoShot native shot 1"));
        // The shot was fired, but a landing in water gives no termination and no secondary arrows.
        Assert.DoesNotContain(TestWorld.Since(mark), l => l.StartsWith("VWG Tornado Shot: one primary termination"));
    }

    [Fact]
    public void ToxicRainPodsPoisonAndSlowAHostileThenBurst()
    {
        TestWorld.Ensure();
        Bow(Kit.Gem("VWG_GemActiveToxicRain", 1));
        Character hostile = HostWorld.Hostiles[1];
        using var hits = new HitLog();
        int mark = TestWorld.Mark;
        // A scale of 1 makes the logged pod DPS equal to the rank's whole poison figure. The
        // finally block puts back 0.1, not the value found before.
        ToxicRainAttack.DotScale.Value = 1f;
        try
        {
            HostWorld.Button("Attack", true);
            HostWorld.Run(1.5f);
            HostWorld.Button("Attack", false);
            // After the 1.5 s draw, 0.55 s gives the rain time to fall.
            HostWorld.Run(0.55f);
        }
        finally { ToxicRainAttack.DotScale.Value = 0.1f; }
        // [ToxicRain] BasePodDotScale 1 gives the rank's whole 8 poison a second.
        Assert.Contains(TestWorld.Since(mark), l => l.StartsWith("VWG Toxic Rain rank 1:") && l.Contains("pod DPS=8,"));
        ToxicRainPod[] pods = Object.FindObjectsOfType<ToxicRainPod>();
        Assert.Equal(5, pods.Length);
        // The rain falls around the aim point 40 m ahead; the hostile walks onto a pod.
        Assert.All(pods, p => Assert.True(Vector3.Distance(p.transform.position, new Vector3(0f, 0f, 40f)) < 3.6f));
        // The hostile is put straight onto the first pod instead of being made to walk there.
        hostile.transform.position = pods[0].transform.position;
        // Pods are recounted for a character once every tick (0.1 s).
        HostWorld.Run(0.12f);
        float speed = 1f;
        // The speed factor is read from the status-effect manager through its private field,
        // starting from 1. Being slowed means it ends below 1, inside the asserted range.
        AccessTools.FieldRefAccess<Character, SEMan>("m_seman")(hostile).ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
        Assert.InRange(speed, 0.7f, 0.951f);
        HostWorld.Run(1.5f);
        List<HitData> taken = hits.On(hostile);
        // Over the next 1.5 s the pod's ticks add up to more than 1 untyped damage.
        Assert.True(taken.Sum(h => h.m_damage.m_damage) > 1f);
        // The final burst: the arrow's hit with 60% of its physical damage as poison.
        Assert.Contains(taken, h => h.m_damage.m_poison > 0f && h.m_damage.m_pierce > 0f);
    }
}
