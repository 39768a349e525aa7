// Stand-in for the Warfare plug-in class (guid Therzie.Warfare): builds its sledges and adds them to ObjectDB and ZNetScene.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ItemManager;

namespace Warfare
{
    [BepInPlugin("Therzie.Warfare", "Warfare", "1.8.4")]
    public sealed class WarfarePlugin : BaseUnityPlugin
    {
        private static Transform holder;

        private void Awake()
        {
            // Prefabs live under an inactive holder, as assets do: they never wake.
            var root = new GameObject("Warfare_Prefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            holder = root.transform;
            // Primary: a plain sledge swing; secondary: the forward jump these sledges add.
            Sledge("SledgeIron_TW", 65f, null);
            Sledge("SledgeDemolisher_TW", 100f, "JumpSecondaryAttack_TW");
            Sledge("SledgeFlametal_TW", 140f, "JumpSecondaryAttack_TW");
            var harmony = new Harmony("Therzie.Warfare");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(WarfarePlugin), nameof(AddToObjectDB)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(WarfarePlugin), nameof(AddToScene)));
        }

        private static void Sledge(string name, float blunt, string jump)
        {
            var go = new GameObject(name, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider));
            go.transform.SetParent(holder, false);
            go.layer = LayerMask.NameToLayer("item");
            new GameObject("attach").transform.SetParent(go.transform, false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            drop.m_itemData.m_dropPrefab = go;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_icons = [Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f))];
            shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedClub;
            shared.m_skillType = Skills.SkillType.Clubs;
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_damages = new HitData.DamageTypes { m_blunt = blunt };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = blunt * 0.1f };
            shared.m_attack = new Attack
            {
                m_attackType = Attack.AttackType.Area, m_attackAnimation = "swing_sledge", m_attackRange = 1.5f, m_attackRayWidth = 2.5f,
                m_attackAngle = 360f, m_attackStamina = 24f, m_attackHeight = 1f,
            };
            shared.m_secondaryAttack = jump == null ? new Attack() : new Attack
            {
                m_attackType = Attack.AttackType.Area, m_attackAnimation = jump, m_attackRange = 3f, m_attackRayWidth = 2.5f,
                m_attackStamina = 30f, m_damageMultiplier = 1.5f, m_attackHeight = 1f, m_speedFactor = 1f,
            };
            new Item(go);
        }

        private static void AddToObjectDB(ObjectDB __instance)
        {
            bool added = false;
            foreach (Item item in Item.Registered)
                if (!__instance.m_items.Contains(item.Prefab)) { __instance.m_items.Add(item.Prefab); added = true; }
            if (added) AccessTools.DeclaredMethod(typeof(ObjectDB), "UpdateRegisters").Invoke(__instance, null);
        }

        private static void AddToScene(ZNetScene __instance)
        {
            var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(__instance, "m_namedPrefabs");
            foreach (Item item in Item.Registered)
            {
                if (!__instance.m_prefabs.Contains(item.Prefab)) __instance.m_prefabs.Add(item.Prefab);
                named[item.Prefab.name.GetStableHashCode()] = item.Prefab;
            }
        }
    }
}
