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
    public void WeaponCatalogueCommandWritesOneRowPerWeaponOfTheWorld()
    {
        // The command exists only in the one test profile the code names, under the user's application data.
        string appData = Path.Combine(TestWorld.Root, "appdata");
        string root = Path.Combine(appData, "com.kesomannen.gale", "valheim", "profiles", "Valheim POV TEST", "BepInEx");
        string output = HostProcess.Run(root, "vwg_weapon_catalogue\n", ("XDG_CONFIG_HOME", appData));
        string directory = Path.Combine(root, "diagnostics", "ValheimWeaponGems");
        Assert.Contains("VWG weapon catalogue written to " + directory + ".", output);
        string[] rows = File.ReadAllLines(Path.Combine(directory, "weapon-catalogue.csv"));
        Assert.StartsWith("\"Prefab\",", rows[0]);
        foreach (string weapon in new[] { "SwordIron", "SledgeIron", "Bow", "StaffFireball", "SpearFlint" })
            Assert.Contains(rows, r => r.StartsWith("\"" + weapon + "\","));
        Assert.Contains("SwordIron", File.ReadAllText(Path.Combine(directory, "weapon-catalogue.txt")));
    }

    [Fact]
    public void WeaponCatalogueCommandIsAbsentElsewhereAndWaitsForAWorld()
    {
        TestWorld.Ensure();
        Assert.False(Terminal.commands.ContainsKey("vwg_weapon_catalogue"));

        string appData = Directory.CreateDirectory(Path.Combine(TestWorld.Root, "appdata-early")).FullName;
        string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), savedPath = BepInEx.Paths.ConfigPath;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        BepInEx.Paths.ConfigPath = Path.Combine(appData, "com.kesomannen.gale", "valheim", "profiles", "Valheim POV TEST", "BepInEx", "config");
        Player player = Player.m_localPlayer;
        try
        {
            WeaponCatalogueDiagnostics.Initialize(BepInEx.Logging.Logger.CreateLogSource("test"));
            Player.m_localPlayer = null;
            int mark = TestWorld.Mark;
            HostWorld.RunConsoleLine("vwg_weapon_catalogue");
            Assert.Contains("VWG weapon catalogue: enter a world and wait for your character to load first.", TestWorld.Since(mark));
        }
        finally
        {
            Player.m_localPlayer = player;
            Terminal.commands.Remove("vwg_weapon_catalogue");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            BepInEx.Paths.ConfigPath = savedPath;
        }
    }
}
