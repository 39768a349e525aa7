// Stand-in for Path of Valheiman's talent and board screens as console commands: talent comparison, sigil migration.
using System.Linq;
using PassiveTree.Gems;

namespace PassiveTree
{
    internal static class PovCommands
    {
        internal static void Register()
        {
            _ = new Terminal.ConsoleCommand("pov_talent", "pov_talent <talent>: compare your carried weapons with the talent taken.", args =>
            {
                Progress progress = Progress.Current;
                string talent = args.Args.Length > 1 ? args.Args[1] : "";
                if (progress == null || !Talents.Nodes.ContainsKey(talent)) { Terminal.AddString("No such talent."); return; }
                Preview.Build(progress.Stats, new StatSet(progress.Mods(talent)), null);
                foreach (var line in Preview.Lines)
                {
                    Terminal.AddString(line.Name);
                    foreach (var row in line.Rows) Terminal.AddString($"  {row.Label}: {row.Now.ToString(row.Fmt)}{row.Suffix} -> {row.Next.ToString(row.Fmt)}{row.Suffix}");
                    // The changed numbers the rows don't already show.
                    foreach (var pair in line.Pairs)
                        if (System.Math.Abs(pair.Now - pair.Next) >= pair.Eps && !line.Rows.Any(row => row.Label == pair.Label))
                            Terminal.AddString($"  {pair.Label}: {pair.Now:0.##} -> {pair.Next:0.##}");
                }
            });
            _ = new Terminal.ConsoleCommand("pov_sigils", "pov_sigils <gem>…: move gems of old sigils onto the skill-gem board.", args =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                if (!SigilMigration.Pending.TryGetValue(player.GetPlayerID(), out var pending)) SigilMigration.Pending[player.GetPlayerID()] = pending = new System.Collections.Generic.List<string>();
                pending.AddRange(args.Args.Skip(1));
                Terminal.AddString($"Sigil migration moved {SigilMigration.Run(player)} gem(s).");
            });
        }
    }
}
