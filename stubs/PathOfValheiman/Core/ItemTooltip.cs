// Stand-in for Path of Valheiman's item tooltips: binds tooltips to items and renders PoV's model of an item into them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree.UI
{
    public static class ItemTooltip
    {
        /// <summary>What a tooltip shows of an item.</summary>
        public sealed class Model
        {
            public string Name, Desc, UseHint, TypeWord, Tags, Plus;
            public List<string> Unknown = new List<string>(), AttackTags = new List<string>();
            public bool NoRarity;
        }

        private static readonly Dictionary<UITooltip, ItemDrop.ItemData> Bound = new Dictionary<UITooltip, ItemDrop.ItemData>();
        private static UITooltip pinned;

        /// <summary>Makes the host's tooltip show this item.</summary>
        public static UITooltip ForItem(GameObject host, ItemDrop.ItemData item)
        {
            UITooltip tip = host.GetComponent<UITooltip>() ?? host.AddComponent<UITooltip>();
            Bound[tip] = item;
            return tip;
        }

        public static void Unbind(UITooltip tip)
        {
            if (tip == null) return;
            Bound.Remove(tip);
            if (pinned == tip) pinned = null;
        }

        /// <summary>Releases the tooltip held open by the last hover.</summary>
        public static void Unpin() => pinned = null;

        /// <summary>ALT held: tooltips show details.</summary>
        public static bool Details => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);

        /// <summary>True while the tooltip on screen is one of PoV's, so a rebuild redraws it.</summary>
        public static bool Wanted => UITooltip.Current != null && Bound.ContainsKey(UITooltip.Current);

        /// <summary>Rebuilds the tooltip on screen (or the last hovered one, while pinned) from its item.</summary>
        public static void RefreshCurrent()
        {
            UITooltip tip = UITooltip.Current ?? pinned;
            if (tip != null && Bound.TryGetValue(tip, out var item)) Render(tip, Build(item));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Model Build(ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            var model = new Model
            {
                Name = Localization.instance.Localize(shared.m_name), Plus = item.m_quality > 1 ? $" +{item.m_quality - 1}" : "",
                Desc = Localization.instance.Localize(shared.m_description), TypeWord = shared.m_itemType.ToString(), UseHint = "",
                NoRarity = !item.IsWeapon()
            };
            if (item.IsWeapon())
            {
                WeaponProfile profile = WeaponAffixes.For(item, false, false, Player.m_localPlayer);
                model.Tags = string.Join(", ", profile.Groups);
                model.AttackTags.Add(profile.Combat.ToString());
                model.Unknown.AddRange(Implicits.Lines(item));
                if (Details) model.Unknown.Add($"Damage: {item.GetDamage().GetTotalDamage():0.#}");
            }
            if (Gems.GemItems.IsUncut(item.m_dropPrefab?.name)) model.UseHint = "Use to open the gem cutting window.";
            return model;
        }

        /// <summary>Runs after the bag grid shows an inventory: each slot's tooltip shows its item the PoV way.</summary>
        internal static void BindGrid(InventoryGrid __instance, Inventory __0)
        {
            if (__0 == null) return;
            for (int y = 0; y < __0.GetHeight(); y++)
                for (int x = 0; x < __0.GetWidth(); x++)
                {
                    UITooltip tip = __instance.GetElement(x, y)?.m_tooltip;
                    ItemDrop.ItemData item = __0.GetItemAt(x, y);
                    if (tip == null) continue;
                    if (item == null) { Unbind(tip); continue; }
                    Bound[tip] = item;
                    if (UITooltip.Current == tip) Render(tip, Build(item));
                }
        }

        /// <summary>Runs after a tooltip is hovered: PoV's tooltips render their item and stay pinned.</summary>
        internal static void Hovered(UITooltip __instance)
        {
            if (!Bound.TryGetValue(__instance, out var item)) return;
            pinned = __instance;
            Render(__instance, Build(item));
        }

        private static void Render(UITooltip tip, Model model)
        {
            var lines = new List<string> { model.TypeWord + (string.IsNullOrEmpty(model.Tags) ? "" : " · " + model.Tags) };
            if (model.AttackTags.Count > 0) lines.Add(string.Join(", ", model.AttackTags));
            lines.AddRange(model.Unknown);
            if (!string.IsNullOrEmpty(model.Desc)) lines.Add(model.Desc);
            if (!string.IsNullOrEmpty(model.UseHint)) lines.Add(model.UseHint);
            tip.Set(model.Name + model.Plus, string.Join("\n", lines.Where(line => line != null)));
        }
    }
}
