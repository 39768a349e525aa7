// Stand-in for Path of Valheiman's item implicits: the per-prefab registry, the tables that fill it, and rolls stored on items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class Implicits
    {
        public const string Key = "pt.implicit";

        /// <summary>An implicit: its id, its text ("{0}" takes the roll) and the mod a roll grants.</summary>
        public sealed class Def
        {
            public string Id;
            public string Text;
            public Func<int, Mod> Grants;
        }

        /// <summary>Prefab id → the implicits it rolls, each with its inclusive roll range.</summary>
        private static readonly Dictionary<string, List<(Def, int, int)>> bases = new Dictionary<string, List<(Def, int, int)>>();
        private static readonly System.Random Rng = new System.Random();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register(string prefab, Def def, int min, int max)
        {
            if (!bases.TryGetValue(prefab, out var list)) bases[prefab] = list = new List<(Def, int, int)>();
            list.Add((def, min, max));
        }

        /// <summary>Runs every table's registrations.</summary>
        private static void Load()
        {
            foreach (Type table in new[] { typeof(Belts), typeof(Rings), typeof(JewelImplicits), typeof(StaffImplicits), typeof(BaseImplicits) })
                RuntimeHelpers.RunClassConstructor(table.TypeHandle);
        }

        /// <summary>Rolls the implicits of a fresh item once and stores them as "id=value;…".</summary>
        internal static void Roll(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab?.name;
            if (prefab == null || item.m_customData == null || item.m_customData.ContainsKey(Key)) return;
            Load();
            if (!bases.TryGetValue(prefab, out var list) || list.Count == 0) return;
            item.m_customData[Key] = string.Join(";", list.Select(entry => entry.Item1.Id + "=" + Rng.Next(entry.Item2, entry.Item3 + 1)));
        }

        /// <summary>The mods an item's stored rolls grant, found by implicit id among its prefab's entries.</summary>
        internal static IEnumerable<Mod> ModsOf(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab?.name, stored = null;
            if (prefab == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out stored)) yield break;
            Load();
            if (!bases.TryGetValue(prefab, out var list)) yield break;
            foreach (string part in stored.Split(';'))
            {
                string[] pair = part.Split('=');
                Def def = list.Select(entry => entry.Item1).FirstOrDefault(d => d.Id == pair[0]);
                if (def != null && pair.Length == 2 && int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    yield return def.Grants(value);
            }
        }

        /// <summary>The stored rolls as text lines, e.g. "28% increased Fire Damage".</summary>
        internal static IEnumerable<string> Lines(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab?.name, stored = null;
            if (prefab == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out stored)) yield break;
            Load();
            if (!bases.TryGetValue(prefab, out var list)) yield break;
            foreach (string[] pair in stored.Split(';').Select(part => part.Split('=')))
            {
                Def def = list.Select(entry => entry.Item1).FirstOrDefault(d => d.Id == pair[0]);
                if (def != null && pair.Length == 2) yield return string.Format(def.Text, pair[1]);
            }
        }
    }

    /// <summary>Implicits every base item of a kind carries.</summary>
    public static class BaseImplicits
    {
        public static readonly Implicits.Def D_fire_area = new Implicits.Def
        {
            Id = "base-fire-area", Text = "{0}% increased Area of Effect for Fire skills",
            Grants = roll => new Mod(Stat.AreaPct, roll / 100f, false) { Overs = new[] { Subject.Fire } }
        };

        static BaseImplicits() { Implicits.Register("StaffFireball", D_fire_area, 12, 20); }
    }

    /// <summary>Staff implicits beyond the base ones.</summary>
    public static class StaffImplicits
    {
        public static readonly Implicits.Def D_shotgun = new Implicits.Def
        {
            Id = "staff-shotgun", Text = "{0}% increased Projectile Speed",
            Grants = roll => new Mod(Stat.ProjectileSpeedPct, roll / 100f, false)
        };

        static StaffImplicits() { Implicits.Register("StaffIceShards", D_shotgun, 10, 20); }
    }

    /// <summary>Belt, ring and jewel implicits; the stand-in's world carries none of those items, so their tables are empty.</summary>
    public static class Belts { static Belts() { } }

    public static class Rings { static Rings() { } }

    public static class JewelImplicits { static JewelImplicits() { } }
}
