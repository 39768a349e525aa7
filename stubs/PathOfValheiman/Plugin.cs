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
            Patch(typeof(Humanoid), "UseItem", prefix: nameof(UseBoardItem));
            Patch(typeof(Attack), "OnAttackTrigger", typeof(StarterStaves.Ward_Cast), "Prefix", "Postfix");
            Patch(typeof(Character), "Damage", typeof(StarterStaves.Ward_Cast), "Absorb", null);
            Patch(typeof(Attack), "Start", typeof(Series), null, nameof(Series.Started));
            Patch(typeof(Attack), "GetAttackStamina", typeof(CombatCategories.Attack_GetAttackStamina_Category), null, "Postfix");
            Patch(typeof(Attack), "GetAttackStamina", typeof(NextAttack.Cost), null, "Postfix");
            Patch(typeof(Attack), "DoMeleeAttack", typeof(Blasts), null, nameof(Blasts.AfterMelee));
            Patch(typeof(Attack), "Update", typeof(Effects), null, nameof(Effects.Pace));
            Patch(typeof(Character), "OnDeath", typeof(LootDrops), null, nameof(LootDrops.OnDeath));
            Patch(typeof(UITooltip), "OnPointerEnter", typeof(UI.ItemTooltip), null, nameof(UI.ItemTooltip.Hovered));
            CombatPatches.Install(harmony);
            PovCommands.Register();
            // Items for a database or scene that already exists.
            Registries();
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

        private static bool UseBoardItem(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
            => !(__instance == Player.m_localPlayer && GemItems.Use((Player)__instance, __0, __1));
    }
}
