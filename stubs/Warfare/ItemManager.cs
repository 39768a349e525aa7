// Stand-in for Warfare's ItemManager (Therzie.Warfare): the registry of the items the mod adds to the game.
using System.Collections.Generic;
using UnityEngine;

namespace ItemManager
{
    public class Item
    {
        private static readonly List<Item> registeredItems = new List<Item>();
        public readonly GameObject Prefab;

        public Item(GameObject prefab)
        {
            Prefab = prefab;
            registeredItems.Add(this);
        }

        internal static IEnumerable<Item> Registered => registeredItems;
    }
}
