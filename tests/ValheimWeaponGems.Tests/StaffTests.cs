/*
 * Checks that the fire staff tiers and the staff families are registered with their prefabs,
 * damage and recipes, and that fresh staves roll an implicit within their range. It also covers
 * the conditional patch of the Cinder recipe and checks that a failing family registration leaves
 * nothing in the PoV assembly's private registry, reached by reflection. Two staves are fired
 * through SpellTests.Cast with HitLog and ShotLog to check their bolt, Eitr cost and blunt damage.
 */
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
    private static Assembly Pov => Plugin.PovAssembly;
    /// <summary>
    /// A separate log source for calling FireStaffFamily.Initialize directly from a test.
    /// </summary>
    private static readonly BepInEx.Logging.ManualLogSource Quiet = BepInEx.Logging.Logger.CreateLogSource("tests");

    /// <summary>
    /// The private static bases dictionary of PassiveTree.Implicits, read by reflection so a test
    /// can see which prefab ids are registered.
    /// </summary>
    private static IDictionary Bases => (IDictionary)Pov.GetType("PassiveTree.Implicits", true)!
        .GetField("bases", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    /// <summary>The implicit a fresh staff of this prefab rolled on entering the bag, as (id, roll).</summary>
    private static (string Id, int Roll) Rolled(string prefab)
    {
        // Kit.Give puts a fresh staff in the bag, where its pt.implicit is stored as id=roll.
        string[] pair = Kit.Give(prefab).m_customData["pt.implicit"].Split('=');
        return (pair[0], int.Parse(pair[1]));
    }

    [Fact]
    public void FireTiersAndStaffFamiliesAreRegisteredWithRecipesAndImplicitRanges()
    {
        TestWorld.Ensure();
        ObjectDB db = ObjectDB.instance;
        foreach ((string id, string name, float blunt, string station, string first) in new[]
                 {
                     ("VWG_StaffMountain", "Blaze Staff", 30f, "forge", "FineWood"), ("VWG_StaffPlains", "Inferno Staff", 42f, "forge", "FineWood"),
                     ("VWG_StaffAshlands", "Cataclysm Staff", 72f, "blackforge", "Blackwood"),
                 })
        {
            ItemDrop staff = db.GetItemPrefab(id).GetComponent<ItemDrop>();
            Assert.Equal(name, staff.m_itemData.m_shared.m_name);
            // Total damage equal to the blunt value means the tier deals nothing else.
            Assert.Equal(blunt, staff.m_itemData.m_shared.m_damages.GetTotalDamage());
            Recipe recipe = db.m_recipes.Single(r => r.m_item == staff);
            // Station, minimum level 1 and first ingredient are compared together as one tuple.
            Assert.Equal((station, 1, first), (recipe.m_craftingStation.name, recipe.m_minStationLevel, recipe.m_resources[0].m_resItem.name));
            Assert.Same(staff.gameObject, ZNetScene.instance.GetPrefab(id));
        }
        foreach (MagicStaffFamilies.Base family in MagicStaffFamilies.Definitions)
        {
            ItemDrop staff = db.GetItemPrefab(family.Id).GetComponent<ItemDrop>();
            // Each family's prefab must carry its defined blunt damage and have exactly one
            // recipe.
            Assert.Equal(family.Blunt, staff.m_itemData.m_shared.m_damages.m_blunt);
            Assert.Single(db.m_recipes, r => r.m_item == staff);
        }
        // The existing staves' damage becomes blunt (Cinder: 20 base, its 2 blunt + 4 fire per level as 6 blunt).
        HitData.DamageTypes cinder = db.GetItemPrefab("PT_StaffCinder").GetComponent<ItemDrop>().m_itemData.m_shared.m_damagesPerLevel;
        Assert.Equal((0f, 6f), (cinder.m_fire, cinder.m_blunt));

        foreach ((string prefab, string id, int min, int max) in new[]
                 {
                     ("VWG_StaffMountain", "valheimweapongems-fire-damage", 15, 21), ("StaffFireball", "valheimweapongems-fire-damage", 28, 36),
                     ("VWG_StaffFrostSwamp", "valheimweapongems-frost-implicit", 10, 15), ("PT_StaffStorm", "valheimweapongems-lightning-implicit", 21, 28),
                     ("VWG_StaffPoisonMeadows", "valheimweapongems-poison-implicit", 3, 6), ("VWG_StaffBloodAshlands", "valheimweapongems-blood-implicit", 36, 45),
                     ("VWG_StaffLinkSwamp", "valheimweapongems-link-implicit", 5, 7),
                 })
        {
            (string rolled, int roll) = Rolled(prefab);
            Assert.Equal(id, rolled);
            // InRange is inclusive, so e.g. the link staff may roll 5, 6 or 7.
            Assert.InRange(roll, min, max);
        }
        Assert.Contains("Registered VWG_StaffAshlands (Cataclysm Staff) from PT_StaffCinder: 72 blunt, +6 per quality, max quality 4, " +
            "durability 100 + 50 per quality. blackforge L1, 20 Blackwood, 10 FlametalNew, 2 BlackCore, 4 SurtlingCore.", TestWorld.Log);
        Assert.Contains("VWG Link: seven native implicit registrations verified; prefab-bound ranges, native persistence/reroll.", TestWorld.Log);
    }

    [Fact]
    public void CinderRecipeTakesElderBarkOnlyWhileItStillMatchesTheNativeOne()
    {
        TestWorld.Ensure();
        ObjectDB db = ObjectDB.instance;
        Recipe recipe = db.m_recipes.Single(r => r.m_item == db.GetItemPrefab("PT_StaffCinder").GetComponent<ItemDrop>());
        // Kept to be restored in finally, because later tests share this recipe object.
        Piece.Requirement[] patched = recipe.m_resources;
        Assert.Equal("ElderBark", patched[0].m_resItem.name);
        Piece.Requirement Row(string item, int amount) => new() { m_resItem = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount };
        try
        {
            // Nine FineWood does not match the expected native ingredients, so Initialize must
            // leave the recipe alone and log why.
            recipe.m_resources = [Row("FineWood", 9), Row("GreydwarfEye", 12), Row("SurtlingCore", 3), Row("Resin", 8)];
            FireStaffFamily.Initialize(db, ZNetScene.instance, Quiet);
            Assert.Equal("FineWood", recipe.m_resources[0].m_resItem.name);
            Assert.Contains("Fire staff PT_StaffCinder: Cinder recipe differs from the expected native ingredients. Recipe was left intact.", TestWorld.Log);

            recipe.m_resources = [Row("FineWood", 10), Row("GreydwarfEye", 12), Row("SurtlingCore", 3), Row("Resin", 8)];
            FireStaffFamily.Initialize(db, ZNetScene.instance, Quiet);
            // With ten FineWood matching, Initialize swaps the first ingredient to ElderBark and
            // keeps the amount of 10.
            Assert.Equal(("ElderBark", 10), (recipe.m_resources[0].m_resItem.name, recipe.m_resources[0].m_amount));
        }
        finally { recipe.m_resources = patched; }
    }

    [Fact]
    public void AFailingFamilyImplicitRegistrationRollsTheRegistryBack()
    {
        TestWorld.Ensure();
        MethodInfo register = typeof(MagicStaffImplicits).GetMethod("RegisterFamily", BindingFlags.Static | BindingFlags.NonPublic)!;
        // B's range of 9 to 4 has its minimum above its maximum, so the registration fails after A
        // has been processed.
        var entries = new[]
        {
            new MagicStaffFamilies.Base { Id = "VWG_TestStaffA", Family = "Frost", Min = 3, Max = 6 },
            new MagicStaffFamilies.Base { Id = "VWG_TestStaffB", Family = "Frost", Min = 9, Max = 4 },
        };
        var arguments = new object[] { Pov, "Frost", entries, "" };
        // Reflection wraps the thrown exception in TargetInvocationException; the inner message
        // names the bad range.
        var error = Assert.Throws<TargetInvocationException>(() => register.Invoke(null, arguments));
        Assert.Equal("Invalid prefab implicit range", error.InnerException!.Message);
        // Neither id is in the registry afterwards, so A's entry was rolled back along with the
        // failure.
        Assert.False(Bases.Contains("VWG_TestStaffA"));
        Assert.False(Bases.Contains("VWG_TestStaffB"));
    }

    [Fact]
    public void BlazeStaffAttackFiresOneNeutralBoltThatHitsTheHostileInFront()
    {
        TestWorld.Ensure();
        // A right click on the staff in the bag equips it, and the step lets the equip take effect
        // before the cast.
        Kit.RightClick(Kit.Give("VWG_StaffMountain"));
        HostWorld.Step();
        using var hits = new HitLog();
        using var shots = new ShotLog();
        // The Cinder-born tier keeps its own primary cost (12 Eitr), not Spark's.
        Assert.Equal(12f, SpellTests.Cast(), 0.2f);
        Assert.Equal("NeutralMagicProjectile(Clone)", Assert.Single(shots.Names));
        var (target, hit) = Assert.Single(hits.All);
        Assert.Same(HostWorld.Hostiles[1], target);
        // The hit is 30 blunt and nothing else.
        Assert.Equal((30f, 30f), (hit.m_damage.m_blunt, hit.m_damage.GetTotalDamage()));
    }

    [Fact]
    public void BloodSealJoinsTheBoltWithSparksCostsAndItsOwnBluntDamage()
    {
        TestWorld.Ensure();
        Kit.RightClick(Kit.Give("PT_StaffBloodSeal"));
        HostWorld.Step();
        using var hits = new HitLog();
        using var shots = new ShotLog();
        // The expected cost is read from Spark's primary attack on its prefab, not written in as a
        // number.
        float spark = ObjectDB.instance.GetItemPrefab("PT_StaffSpark").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackEitr;
        Assert.Equal(spark, SpellTests.Cast(), 0.2f);
        Assert.Equal("NeutralMagicProjectile(Clone)", Assert.Single(shots.Names));
        // The hit on hostile 1 carries 6 blunt.
        Assert.Equal(6f, Assert.Single(hits.On(HostWorld.Hostiles[1])).m_damage.m_blunt, 0.01f);
    }
}
