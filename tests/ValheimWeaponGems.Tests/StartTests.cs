/*
 * Checks plugin startup in the shared test world: the startup log lines, one Update and one
 * LateUpdate per frame, and how the PoV gem board resolves. It also starts a separate host process
 * with neutralization switched off in its config. The world tests read the log that `TestWorld`
 * keeps and restore any reflected static state they change.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Host;
using Xunit;

namespace ValheimWeaponGems.Tests;

[Collection("world")]
public class StartTests
{
    /// <summary>
    /// These are static because Harmony postfixes are static methods. They only grow while the
    /// postfixes below are attached.
    /// </summary>
    private static int updates, lateUpdates;

    [Fact]
    public void StartRunsAwakeToTheEndThenUpdateEachFrame()
    {
        TestWorld.Ensure();
        string[] log = TestWorld.Log;
        Assert.Contains(log, l => l.StartsWith("VWG detected PoV "));
        Assert.Contains(log, l => System.Text.RegularExpressions.Regex.IsMatch(l, "^PoV DLL SHA-256 [0-9A-F]{64}\\.$"));
        Assert.Contains("PoV skill-gem board neutralization patch installed.", log);
        Assert.DoesNotContain(log, l => l.StartsWith("VWG ") && l.Contains(" unavailable: "));

        // The counter patches use their own Harmony id, so `UnpatchAll(harmony.Id)` removes only
        // these postfixes and leaves the plugin's own patches in place.
        var harmony = new Harmony("tests.update-counter");
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Plugin), "Update"), postfix: new HarmonyMethod(typeof(StartTests), nameof(Counted)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Plugin), "LateUpdate"), postfix: new HarmonyMethod(typeof(StartTests), nameof(CountedLate)));
        try
        {
            // Three frames should give exactly three calls of each method. This shows that Awake
            // finished and that both per-frame callbacks are live.
            HostWorld.Step(3);
            Assert.Equal((3, 3), (updates, lateUpdates));
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    private static void Counted() => updates++;
    private static void CountedLate() => lateUpdates++;

    [Fact]
    public void BoardResolvesFromAFreshBoardAndLogsTheFirstResolutionOnce()
    {
        TestWorld.Ensure();
        Assembly pov = Plugin.PovAssembly;
        System.Type player = pov.GetType("PassiveTree.Gems.GemPlayer", true)!;
        FieldInfo state = player.GetField("state", BindingFlags.Static | BindingFlags.NonPublic)!;
        FieldInfo scheme = player.GetField("scheme", BindingFlags.Static | BindingFlags.NonPublic)!;
        // The live board is kept so the finally block can put it back for the other tests in the
        // collection.
        object saved = state.GetValue(null)!;
        object board = pov.GetType("PassiveTree.Gems.BoardState", true)!.GetMethod("Fresh")!.Invoke(null, null)!;
        var placed = (System.Collections.IDictionary)board.GetType().GetField("Placed")!.GetValue(board)!;
        // The fresh board gets a gem in cell c1. The empty `Active` list asserted below then shows
        // that resolution ignores what is placed on the real board.
        placed["c1"] = ("effect-fire", 3);
        state.SetValue(null, board);
        try
        {
            // The cached scheme is cleared on each pass so the `Scheme` getter resolves again. Two
            // resolutions must still produce the log line only once.
            for (int i = 0; i < 2; i++)
            {
                scheme.SetValue(null, null);
                object resolved = player.GetProperty("Scheme")!.GetValue(null)!;
                Assert.Empty((System.Collections.IList)resolved.GetType().GetField("Active")!.GetValue(resolved)!);
            }
            Assert.Single(TestWorld.Log, "PoV skill-gem board resolved from a temporary empty board.");
        }
        finally
        {
            state.SetValue(null, saved);
            // Clearing the cache again makes the next reader resolve from the restored board, not
            // from the test board.
            scheme.SetValue(null, null);
        }
    }

    [Fact]
    public void NeutralizationOffAppliesNoPatch()
    {
        // A separate process is needed because the setting is read at startup, and the shared
        // world has already started with neutralization on.
        string root = HostProcess.RootWithConfig("board-off", "[Prototype]\nNeutralizePovSkillGemBoard = false\n");
        string output = HostProcess.Run(root);
        Assert.Contains("PoV skill-gem board neutralization is disabled. No patch applied.", output);
        Assert.DoesNotContain("PoV skill-gem board neutralization patch installed.", output);
    }
}
