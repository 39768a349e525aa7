// Stand-in for Path of Valheiman's loot: creature rewards rolled into items, and the reward racks of a Halls run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree.Loot
{
    public static class LootDrops
    {
        /// <summary>Where loot comes from; Level is the content level that sets its rank.</summary>
        public sealed class Context
        {
            public int Level;
            public Vector3 Point;
        }

        public sealed class Reward
        {
            public string Prefab;
            public int Min = 1, Max = 1;
            public float Chance = 1f;
        }

        private static readonly System.Random Rng = new System.Random();

        /// <summary>The rewards a slain creature rolls: board items and starter staves.</summary>
        internal static readonly List<Reward> Table = new List<Reward>
        {
            new Reward { Prefab = "PT_GemUncutEffect", Chance = 0.3f }, new Reward { Prefab = "PT_GemUncutSupport", Chance = 0.3f },
            new Reward { Prefab = "PT_GemUncutTrigger", Chance = 0.1f }, new Reward { Prefab = "PT_GemPatternChisel", Chance = 0.1f },
            new Reward { Prefab = "PT_StaffKindling", Chance = 0.15f }, new Reward { Prefab = "PT_StaffSpark", Chance = 0.1f }
        };

        /// <summary>Rolls each reward and makes its items: stack within Min..Max, rank from the content level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ItemDrop.ItemData> Materialize(Context context, List<Reward> rewards, System.Random rng)
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (Reward reward in rewards)
            {
                if (rng.NextDouble() >= reward.Chance) continue;
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(reward.Prefab);
                ItemDrop.ItemData template = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                if (template == null) continue;
                var item = template.Clone();
                item.m_dropPrefab = prefab;
                item.m_customData = new Dictionary<string, string>();
                item.m_stack = Mathf.Clamp(rng.Next(reward.Min, reward.Max + 1), 1, template.m_shared.m_maxStackSize);
                item.m_quality = Mathf.Clamp(1 + (context?.Level ?? 0) / 25, 1, template.m_shared.m_maxQuality);
                items.Add(item);
            }
            return items;
        }

        /// <summary>Runs after a creature dies: its loot drops where it fell, ranked by how tough it was.</summary>
        internal static void OnDeath(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer() || ObjectDB.instance == null) return;
            var context = new Context { Level = Mathf.RoundToInt(__instance.GetMaxHealth() / 5f), Point = __instance.transform.position };
            foreach (var item in Materialize(context, Table, Rng))
                ItemDrop.DropItem(item, item.m_stack, context.Point + Vector3.up, Quaternion.identity);
        }
    }
}

namespace PassiveTree.Encounters.Halls
{
    /// <summary>One run through the Halls: its depth and the seed its racks roll from.</summary>
    public sealed class HallsRun
    {
        public int Depth;
        public int Seed;
    }

    public static class HallsLoot
    {
        private static readonly (string Prefab, int Count, int FromDepth)[] Stock =
        {
            ("PT_GemUncutEffect", 1, 0), ("PT_GemUncutSupport", 1, 0), ("PT_GemUncutTrigger", 1, 2), ("PT_GemPatternChisel", 1, 3),
            ("PT_StaffSpark", 1, 1), ("PT_StaffCinder", 1, 3)
        };

        /// <summary>What one reward rack holds, as "prefab:count" entries joined by commas: a deeper run and a
        /// higher level put more on it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RackItems(HallsRun run, int slots, int level, System.Random rng)
        {
            var open = Stock.Where(entry => entry.FromDepth <= run.Depth).ToList();
            var entries = new List<string>();
            for (int i = 0; i < slots && open.Count > 0; i++)
            {
                var pick = open[rng.Next(open.Count)];
                entries.Add($"{pick.Prefab}:{pick.Count + level / 50}");
            }
            return string.Join(",", entries);
        }
    }
}
