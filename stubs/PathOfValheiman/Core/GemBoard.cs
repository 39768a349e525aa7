// Stand-in for Path of Valheiman's skill-gem board: the saved board, its resolution into stat mods, cell unlocks and sigil migration.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PassiveTree.Gems
{
    /// <summary>The player's skill-gem board: unlocked cells and the gem (choice id and rank) set in each.</summary>
    public sealed class BoardState
    {
        public static readonly string[] Cells = { "c1", "c2", "c3", "c4", "c5", "c6" };
        public readonly HashSet<string> Unlocked = new HashSet<string>();
        public readonly Dictionary<string, (string Gem, int Rank)> Placed = new Dictionary<string, (string, int)>();

        /// <summary>An empty board: only the first cell open, no gems set.</summary>
        public static BoardState Fresh()
        {
            var board = new BoardState();
            board.Unlocked.Add(Cells[0]);
            return board;
        }

        public string FreeCell() => Cells.FirstOrDefault(cell => Unlocked.Contains(cell) && !Placed.ContainsKey(cell));
    }

    /// <summary>What a board resolves to: the gems on open cells and the stat mods they grant.</summary>
    public sealed class Scheme
    {
        public readonly List<(string Gem, int Rank)> Active = new List<(string, int)>();
        public readonly List<Mod> Mods = new List<Mod>();
    }

    public static class GemPlayer
    {
        private static BoardState state = BoardState.Fresh();
        private static Scheme scheme;

        /// <summary>The resolved board, cached until the board changes.</summary>
        public static Scheme Scheme
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (scheme == null)
                    scheme = ResolveNow(state);
                return scheme;
            }
        }

        internal static BoardState State => state;

        private static Scheme ResolveNow(BoardState board)
        {
            var result = new Scheme();
            foreach (string cell in BoardState.Cells)
            {
                if (!board.Unlocked.Contains(cell) || !board.Placed.TryGetValue(cell, out var gem)) continue;
                result.Active.Add(gem);
                Mod mod = GemItems.Grant(gem.Gem, gem.Rank);
                if (mod != null) result.Mods.Add(mod);
            }
            return result;
        }

        private static void Changed()
        {
            scheme = null;
            Progress.MarkDirty();
        }

        /// <summary>Opens a board cell (an Awakening Chisel's use). Returns the message for the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Unlock(string cell, string chisel)
        {
            if (!BoardState.Cells.Contains(cell)) return $"There is no board cell {cell}.";
            if (!state.Unlocked.Add(cell)) return $"Cell {cell} is already open.";
            Changed();
            return $"{chisel} opened board cell {cell}.";
        }

        /// <summary>Sets a gem in the first open, empty cell; false when none is free.</summary>
        internal static bool Place(string gem, int rank)
        {
            string cell = state.FreeCell();
            if (cell == null) return false;
            state.Placed[cell] = (gem, rank);
            Changed();
            return true;
        }
    }

    /// <summary>Moves gems granted by old sigils onto the board, once per sigil.</summary>
    public static class SigilMigration
    {
        /// <summary>Sigil gems granted before the board existed, per player id, and those already moved.</summary>
        internal static readonly Dictionary<long, List<string>> Pending = new Dictionary<long, List<string>>();
        private static readonly HashSet<string> Receipts = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Run(Player player)
        {
            if (player == null || !Pending.TryGetValue(player.GetPlayerID(), out var sigils)) return 0;
            int moved = 0;
            foreach (string gem in sigils)
            {
                string receipt = player.GetPlayerID() + ":" + gem;
                if (Receipts.Contains(receipt) || !GemPlayer.Place(gem, 1)) continue;
                Receipts.Add(receipt);
                moved++;
            }
            return moved;
        }
    }
}
