// Stand-in for Path of Valheiman's talent and board screens as console commands: talents, sigil migration, Halls racks.
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gems;

namespace PassiveTree
{
    internal static class PovCommands
    {
        private static readonly System.Random Rng = new System.Random();

        internal static void Register()
        {
            _ = new Terminal.ConsoleCommand("pov_take", "pov_take <talent>: take a passive talent.", args =>
            {
                Progress progress = Progress.Current;
                string talent = args.Args.Length > 1 ? args.Args[1] : "";
                Terminal.AddString(progress != null && progress.Take(talent) ? $"Talent {talent} taken." : $"Talents: {string.Join(", ", Talents.Nodes.Keys)}.");
            });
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
            _ = new Terminal.ConsoleCommand("pov_halls", "pov_halls <depth> <level>: take a Halls reward rack.", args =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                var run = new HallsRun { Depth = args.Args.Length > 1 && int.TryParse(args.Args[1], out int depth) ? depth : 0, Seed = Rng.Next() };
                int level = args.Args.Length > 2 && int.TryParse(args.Args[2], out int l) ? l : 0;
                string rack = HallsLoot.RackItems(run, 3, level, new System.Random(run.Seed));
                Terminal.AddString($"Halls rack [{rack}]: {HallsLoot.Take(player, rack)} stack(s) taken.");
            });
        }
    }
}
