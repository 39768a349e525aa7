/*
 * Tests the plug-in's diagnostics: the fire-staff affix catalogue log, the spell trace, the
 * Lacerate wave and bleed lines, and the vwg_weapon_catalogue console command. Log output is
 * checked by taking TestWorld.Mark before an action and searching TestWorld.Since(mark)
 * afterwards. The world-level tests rely on the shared test world already having diagnostics
 * switched on. The command test instead runs a separate host process under a profile path that it
 * builds itself. Anything changed on shared state is restored in finally blocks: PoV's feature
 * set, environment variables, BepInEx.Paths.ConfigPath and the registered console command.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class DiagnosticsTests
{
    [Fact]
    public void EquippedStaffLogsItsAffixCatalogueAndStoredImplicitRoll()
    {
        TestWorld.Ensure();
        // This line is written once while the world starts, so the full log is searched, not a
        // marked slice.
        Assert.Contains(TestWorld.Log, l => l.StartsWith("PT_StaffSpark: registered ") && l.EndsWith("PoV DamagePct (12), Inc (2), Fire (46)."));
        Player player = HostWorld.LocalPlayer;
        Assert.True(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("VWG_StaffFrostMeadows"), 1));
        ItemDrop.ItemData staff = player.GetInventory().GetAllItems().Single();
        // The custom-data value stands in for an implicit roll stored on the item; both expected
        // lines echo it back in brackets.
        staff.m_customData["pt.implicit"] = "frost-roll";
        int mark = TestWorld.Mark;
        Kit.RightClick(staff);
        // The catalogue lines appear within 2.1 s of the right-click.
        HostWorld.Run(2.1f);
        string[] lines = TestWorld.Since(mark);
        Assert.Single(lines, l => l.StartsWith("Fire staff catalogue: VWG_StaffFrostMeadows: PoV item level ") && l.EndsWith("stored native implicit rolls [frost-roll]."));
        Assert.Single(lines, "VWG_StaffFrostMeadows: stored pt.implicit [frost-roll].");
    }

    [Fact]
    public void AffixLogIsUnavailableWhenPovDoesNotAdvertiseItsCatalogue()
    {
        TestWorld.Ensure();
        // Features is a private static set in PoV's API type, reached by reflection. Taking
        // "affixes.catalog" out of it makes PoV stop advertising the catalogue.
        var features = (System.Collections.Generic.HashSet<string>)Plugin.PovAssembly.GetType("Valheiman.Api.Pov", true)!
            .GetField("Features", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        string path = Path.Combine(TestWorld.Root, "affix-on.cfg");
        // The catalogue log is switched on in a private config file, so Initialize reaches the
        // feature check.
        File.WriteAllText(path, "[Diagnostics]\nLogFireStaffAffixCatalogue = true\n");
        features.Remove("affixes.catalog");
        try
        {
            int mark = TestWorld.Mark;
            // saveOnInit is false, so creating the ConfigFile does not write the file back.
            AffixCatalogueDiagnostics.Initialize(new BepInEx.Configuration.ConfigFile(path, false), BepInEx.Logging.Logger.CreateLogSource("test"));
            Assert.Contains("Fire staff catalogue diagnostic unavailable: PoV does not advertise affixes.catalog.", TestWorld.Since(mark));
        }
        finally { features.Add("affixes.catalog"); }
    }

    [Fact]
    public void FireballCastWithTheTraceOnPrintsItsTraceLines()
    {
        TestWorld.Ensure();
        Kit.Equip("PT_StaffSpark", Kit.Gem("VWG_GemActiveFire", 2));
        int mark = TestWorld.Mark;
        SpellTests.Cast();
        string[] trace = TestWorld.Since(mark).Where(l => l.StartsWith("[VWG SpellTrace] A")).ToArray();
        // The action ID is the third space-separated word. For example, "[VWG SpellTrace] A7
        // VWG_GemActiveFire rank=2: selected Attack#..." splits into "[VWG", "SpellTrace]", "A7",
        // and so on.
        string action = trace.First(l => l.Contains(" VWG_GemActiveFire rank=2: selected Attack#")).Split(' ')[2];
        Assert.Contains(trace, l => l.StartsWith($"[VWG SpellTrace] {action} VWG_GemActiveFire rank=2: ") && l.Contains("chain flight"));
        // That same ID must appear on at least three trace lines, including the chain-flight one,
        // so the lines are tied to one cast.
        Assert.True(trace.Count(l => l.Contains($" {action} ")) >= 3);
    }

    [Fact]
    public void LacerateWithItsDiagnosticsOnLogsTheWaveAndBleedLines()
    {
        MeleeTests.Armed("SwordIron", "VWG_GemActiveLacerate", 3);
        using var fight = new MeleeTests.Fight();
        int mark = TestWorld.Mark;
        MeleeTests.Press();
        HostWorld.Run(1.5f);
        string[] lines = TestWorld.Since(mark);
        // A rank-3 Lacerate swing launches exactly two waves.
        Assert.Equal(2, lines.Count(l => l.StartsWith("VWG Lacerate wave ") && l.Contains(" launched: travel=")));
        Assert.Contains(lines, l => l.StartsWith("VWG bleed contribution accepted on prepared hit: "));
    }

    [Fact]
    public void WeaponCatalogueCommandWritesOneRowPerWeaponOfTheWorld()
    {
        // The command exists only in the one test profile the code names, under the user's application data.
        string appData = Path.Combine(TestWorld.Root, "appdata");
        string root = Path.Combine(appData, "com.kesomannen.gale", "valheim", "profiles", "Valheim POV TEST", "BepInEx");
        // The command is typed into the process as a console line. XDG_CONFIG_HOME points .NET's
        // application-data folder at appData, so the process finds the profile built above.
        string output = HostProcess.Run(root, "vwg_weapon_catalogue\n", ("XDG_CONFIG_HOME", appData));
        string directory = Path.Combine(root, "diagnostics", "ValheimWeaponGems");
        Assert.Contains("VWG weapon catalogue written to " + directory + ".", output);
        string[] rows = File.ReadAllLines(Path.Combine(directory, "weapon-catalogue.csv"));
        // The CSV quotes every field, starting with the Prefab header.
        Assert.StartsWith("\"Prefab\",", rows[0]);
        // A sword, sledge, bow, staff and spear from the base game must each have their own row.
        foreach (string weapon in new[] { "SwordIron", "SledgeIron", "Bow", "StaffFireball", "SpearFlint" })
            Assert.Contains(rows, r => r.StartsWith("\"" + weapon + "\","));
        Assert.Contains("SwordIron", File.ReadAllText(Path.Combine(directory, "weapon-catalogue.txt")));
        // With the default settings the other diagnostics stay silent.
        Assert.DoesNotContain("[VWG SpellTrace]", output);
        Assert.DoesNotContain("PT_StaffSpark: registered ", output);
    }

    [Fact]
    public void WeaponCatalogueCommandIsAbsentElsewhereAndWaitsForAWorld()
    {
        TestWorld.Ensure();
        // The shared test world does not run under the named profile, so the command was never
        // registered there.
        Assert.False(Terminal.commands.ContainsKey("vwg_weapon_catalogue"));

        string appData = Directory.CreateDirectory(Path.Combine(TestWorld.Root, "appdata-early")).FullName;
        string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), savedPath = BepInEx.Paths.ConfigPath;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        // Both the application-data variable and BepInEx's config path are pointed at the test
        // profile, so Initialize registers the command.
        BepInEx.Paths.ConfigPath = Path.Combine(appData, "com.kesomannen.gale", "valheim", "profiles", "Valheim POV TEST", "BepInEx", "config");
        Player player = Player.m_localPlayer;
        try
        {
            WeaponCatalogueDiagnostics.Initialize(BepInEx.Logging.Logger.CreateLogSource("test"));
            // With no local player, the command must refuse instead of writing a catalogue.
            Player.m_localPlayer = null;
            int mark = TestWorld.Mark;
            HostWorld.RunConsoleLine("vwg_weapon_catalogue");
            Assert.Contains("VWG weapon catalogue: enter a world and wait for your character to load first.", TestWorld.Since(mark));
        }
        finally
        {
            Player.m_localPlayer = player;
            // The command is removed again, so the ContainsKey assert above still holds for later
            // runs in this process.
            Terminal.commands.Remove("vwg_weapon_catalogue");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            BepInEx.Paths.ConfigPath = savedPath;
        }
    }
}
