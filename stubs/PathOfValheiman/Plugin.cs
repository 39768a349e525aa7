// Stand-in for the Path of Valheiman plug-in class (guid treextr.pathofvalheiman): registers its items and installs its game hooks.
using System;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace PassiveTree
{
    [BepInPlugin(Guid, "Path of Valheiman", "0.9.4")]
    public sealed class PovPlugin : BaseUnityPlugin
    {
        public const string Guid = "treextr.pathofvalheiman";
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            harmony = new Harmony(Guid);
            Patch(typeof(ObjectDB), "Awake", postfix: nameof(Registries));
            Patch(typeof(ZNetScene), "Awake", postfix: nameof(Registries));
            Patch(typeof(Inventory), "Changed", postfix: nameof(RollImplicits));
            Patch(typeof(InventoryGui), "Awake", postfix: nameof(UseOnRightClick));
            Patch(typeof(Attack), "OnAttackTrigger", typeof(StarterStaves.Ward_Cast), "Prefix", "Postfix");
            Patch(typeof(Character), "Damage", typeof(StarterStaves.Ward_Cast), "Absorb", null);
            Patch(typeof(Attack), "Start", typeof(Series), null, nameof(Series.Started));
            Patch(typeof(Attack), "GetAttackStamina", typeof(CombatCategories.Attack_GetAttackStamina_Category), null, "Postfix");
            Patch(typeof(Attack), "GetAttackStamina", typeof(NextAttack.Cost), null, "Postfix");
            Patch(typeof(Attack), "DoMeleeAttack", typeof(Blasts), null, nameof(Blasts.AfterMelee));
            Patch(typeof(Attack), "Update", typeof(Effects), null, nameof(Effects.Pace));
            Patch(typeof(Character), "OnDeath", typeof(LootDrops), null, nameof(LootDrops.OnDeath));
            Patch(typeof(UITooltip), "OnPointerEnter", typeof(UI.ItemTooltip), null, nameof(UI.ItemTooltip.Hovered));
            Patch(typeof(InventoryGrid), "UpdateInventory", typeof(UI.ItemTooltip), null, nameof(UI.ItemTooltip.BindGrid));
            CombatPatches.Install(harmony);
            PovCommands.Register();
            // Items for a database or scene, and the bag of a window, that already exist.
            Registries();
            if (InventoryGui.instance != null) UseOnRightClick(InventoryGui.instance);
            Logger.LogInfo("Path of Valheiman loaded.");
        }

        private void Patch(Type type, string method, string prefix = null, string postfix = null)
            => Patch(type, method, typeof(PovPlugin), prefix, postfix);

        private void Patch(Type type, string method, Type owner, string prefix, string postfix)
        {
            var target = AccessTools.DeclaredMethod(type, method);
            if (target == null) { Logger.LogWarning($"PoV hook target {type.Name}.{method} is missing."); return; }
            harmony.Patch(target, prefix == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(owner, prefix)),
                postfix == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(owner, postfix)));
        }

        /// <summary>Both registries may be up in either order; each call fills what exists.</summary>
        private static void Registries()
        {
            if (ObjectDB.instance == null) return;
            GemItems.Make();
            StarterStaves.Ensure(ObjectDB.instance, ZNetScene.instance);
        }

        private static void RollImplicits(Inventory __instance)
        {
            foreach (var item in __instance.GetAllItems()) Implicits.Roll(item);
        }

        /// <summary>A right-click on a board item in the bag uses it; anything else goes to the window's own handler.</summary>
        private static void UseOnRightClick(InventoryGui __instance)
        {
            InventoryGrid grid = __instance.m_playerGrid;
            if (grid == null) return;
            var previous = grid.m_onRightClick;
            grid.m_onRightClick = (owner, item, pos) =>
            {
                if (Player.m_localPlayer == null || !GemItems.Use(Player.m_localPlayer, owner.GetInventory(), item)) previous?.Invoke(owner, item, pos);
            };
        }
    }
}
