// Stand-in for Path of Valheiman's skill-gem items: uncut blanks, cut gems and the pattern chisel, their registration and use.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    public static class GemItems
    {
        internal const string Chisel = "PT_GemPatternChisel";
        /// <summary>Blank prefab → its role; each role cuts into its own choices.</summary>
        private static readonly Dictionary<string, string> Blanks = new Dictionary<string, string>
        { ["PT_GemUncutTrigger"] = "trigger", ["PT_GemUncutEffect"] = "effect", ["PT_GemUncutSupport"] = "support" };
        internal static readonly Dictionary<string, string[]> Choices = new Dictionary<string, string[]>
        {
            ["trigger"] = new[] { "on-crit" },
            ["effect"] = new[] { "effect-fire", "ice-shards", "storm-proc" },
            ["support"] = new[] { "extra-projectile", "chain", "support-heart", "pierce" }
        };
        private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();
        private static GameObject shelf;

        internal static string PrefabOf(string choice) => "PT_Gem_" + choice.Replace('-', '_');

        /// <summary>Creates the board items once and adds them to the ObjectDB and ZNetScene that exist now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Make()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (var blank in Blanks)
                Item(blank.Key, $"Uncut {char.ToUpper(blank.Value[0])}{blank.Value.Substring(1)} Gem",
                    $"Cut at the gem bench into a {blank.Value} gem of the same rank.", 20, 5, new Color32(150, 150, 160, 255));
            Item(Chisel, "Awakening Chisel", "Opens one more cell of your skill-gem board.", 20, 1, new Color32(200, 170, 90, 255));
            foreach (var role in Choices)
                foreach (string choice in role.Value)
                    Item(PrefabOf(choice), $"{choice} gem", $"A {role.Key} gem for your skill-gem board.", 1, 5,
                        new Color32((byte)(60 + choice.Length * 9), 90, (byte)(200 - choice.Length * 7), 255));
            Register(db, ZNetScene.instance, Made.Values);
        }

        private static void Item(string id, string name, string description, int stack, int quality, Color32 tint)
        {
            if (Made.ContainsKey(id)) return;
            var go = NewItem(id);
            var drop = go.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = name;
            shared.m_description = description;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = stack;
            shared.m_maxQuality = quality;
            shared.m_weight = 0.1f;
            shared.m_icons = new[] { Icon(tint) };
            // The gem's world model: one mesh with a tinted material.
            var model = new GameObject("model", typeof(MeshFilter), typeof(MeshRenderer));
            model.transform.SetParent(go.transform, false);
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = tint };
            drop.m_itemData.m_dropPrefab = go;
            Made[id] = go;
        }

        /// <summary>The inactive parent of PoV's item templates, so they never wake up as world objects.</summary>
        internal static GameObject Shelf
        {
            get
            {
                if (shelf != null) return shelf;
                shelf = new GameObject("PoV item templates");
                shelf.SetActive(false);
                Object.DontDestroyOnLoad(shelf);
                return shelf;
            }
        }

        /// <summary>An item template on the shelf: a networked, physical world object with an ItemDrop.</summary>
        internal static GameObject NewItem(string id)
        {
            var go = new GameObject(id);
            go.transform.SetParent(Shelf.transform, false);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<ItemDrop>();
            return go;
        }

        internal static Sprite Icon(Color32 tint)
        {
            var texture = new Texture2D(32, 32);
            texture.SetPixels32(Enumerable.Repeat(tint, 32 * 32).ToArray());
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Adds prefabs to the item database and, when there is one, the scene's prefab table.</summary>
        internal static void Register(ObjectDB db, ZNetScene scene, IEnumerable<GameObject> prefabs)
        {
            bool added = false;
            foreach (var prefab in prefabs)
                if (!db.m_items.Contains(prefab)) { db.m_items.Add(prefab); added = true; }
            if (added) AccessTools.DeclaredMethod(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            if (scene == null) return;
            var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(scene, "m_namedPrefabs");
            foreach (var prefab in prefabs)
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                named[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsUncut(string prefab) => prefab != null && Blanks.ContainsKey(prefab);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RoleOfUncut(string prefab) => prefab != null && Blanks.TryGetValue(prefab, out var role) ? role : null;

        /// <summary>True for every item that belongs to the skill-gem board.</summary>
        public static bool Any(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab?.name;
            return prefab != null && (Blanks.ContainsKey(prefab) || prefab == Chisel || prefab.StartsWith("PT_Gem_"));
        }

        /// <summary>The mod a cut gem grants on the board.</summary>
        internal static Mod Grant(string choice, int rank) => choice switch
        {
            "effect-fire" => new Mod(Stat.DamagePct, 0.05f * rank, false) { Overs = new[] { Subject.Fire } },
            "ice-shards" => new Mod(Stat.DamagePct, 0.05f * rank, false) { Overs = new[] { Subject.Frost } },
            "storm-proc" => new Mod(Stat.DamagePct, 0.05f * rank, false) { Overs = new[] { Subject.Lightning } },
            "extra-projectile" => new Mod(Stat.ProjectileCountChance, 0.1f * rank, false),
            "chain" => new Mod(Stat.ProjectileChainChance, 0.1f * rank, false),
            "pierce" => new Mod(Stat.ProjectilePierceChance, 0.1f * rank, false),
            "support-heart" => new Mod(Stat.EitrCostPct, -0.03f * rank, false),
            "on-crit" => new Mod(Stat.CritMulti, 0.05f * rank, false),
            _ => null
        };

        /// <summary>The local player's use of a board item: blanks open the cutting window, gems go onto the
        /// board and chisels open a cell. False when the item is not a board item.</summary>
        internal static bool Use(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab?.name;
            if (prefab == null || inventory == null) return false;
            if (IsUncut(prefab)) { GemCutWindow.Open(prefab); return true; }
            if (prefab == Chisel)
            {
                string cell = BoardState.Cells.FirstOrDefault(c => !GemPlayer.State.Unlocked.Contains(c));
                int open = GemPlayer.State.Unlocked.Count;
                string message = cell == null ? "Every board cell is already open." : GemPlayer.Unlock(cell, item.m_shared.m_name);
                if (GemPlayer.State.Unlocked.Count > open) inventory.RemoveItem(item, 1);
                player.Message(MessageHud.MessageType.Center, message);
                return true;
            }
            if (!prefab.StartsWith("PT_Gem_")) return false;
            string choice = prefab.Substring(7).Replace('_', '-');
            if (GemPlayer.Place(choice, item.m_quality)) inventory.RemoveItem(item, 1);
            else player.Message(MessageHud.MessageType.Center, "No open board cell is free.");
            return true;
        }

        /// <summary>Turns one blank of the stack into the chosen gem at the blank's rank. Null on success, else why not.</summary>
        internal static string Cut(Inventory inventory, ItemDrop.ItemData blank, string choice)
        {
            string role = RoleOfUncut(blank?.m_dropPrefab?.name);
            if (role == null || !Choices[role].Contains(choice)) return "That gem cannot be cut from this blank.";
            if (!inventory.ContainsItem(blank)) return "The blank is no longer in the bag.";
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(PrefabOf(choice));
            if (prefab == null) return "That gem is unavailable.";
            if (blank.m_stack > 1 && !inventory.HaveEmptySlot()) return "No room in the bag for the cut gem.";
            int rank = blank.m_quality;
            inventory.RemoveItem(blank, 1);
            inventory.AddItem(prefab.name, 1, rank, 0, 0L, "", new Vector2i(-1, -1), false, false, true);
            return null;
        }
    }
}
