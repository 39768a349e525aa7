// Stand-in for the game's ItemDrop and its ItemData/SharedData (assembly_valheim): item instances, world drops, item serialization.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each world instance owns its data; the prefab's template stays untouched.
        m_itemData = m_itemData.Clone();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance ? ZNet.instance.GetTime().Ticks : 1L);
        Load();
    }

    // Writes the item's instance data into the drop's ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var package = new ZPackage();
        m_itemData.Save(package);
        // Stores every instance field as one base64 package under a single key, whereas the game
        // writes each field (stack, durability, quality, crafter and so on) as its own ZDO value.
        m_nview.GetZDO().Set(ZDOVars.s_itemData, package.GetBase64());
    }

    private void Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_itemData, "");
        if (data.Length > 0) ItemData.Load(new ZPackage(data), m_itemData, Version.Item.Level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_tamedOnly;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public string m_ammoType = "";
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public bool m_pickedUp;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // Shallow copy that shares m_shared but owns its custom data.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            // Clamps the variant and gives null when there are no icons, whereas the game indexes
            // m_icons with m_variant directly.
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        // Base damages plus the per-level damages for every quality above 1.
        public HitData.DamageTypes GetDamage()
        {
            // Scales only by the item's own m_quality, whereas the game's GetDamage takes quality
            // and world level as arguments and also raises damage for world level.
            object total = m_shared.m_damages;
            foreach (var field in typeof(HitData.DamageTypes).GetFields())
                if (field.FieldType == typeof(float))
                    field.SetValue(total, (float)field.GetValue(total) + (float)field.GetValue(m_shared.m_damagesPerLevel) * (m_quality - 1));
            return (HitData.DamageTypes)total;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawEitrDrain() => m_shared.m_attack.m_drawEitrDrain;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool extended)
        {
            var text = new StringBuilder(Localization.instance.Localize(item.m_shared.m_description));
            // Only a few fixed English lines are built here, whereas the game assembles a much
            // longer tooltip from localization tokens.
            if (item.m_shared.m_maxQuality > 1) text.Append("\nQuality: ").Append(qualityLevel);
            if (item.m_shared.m_maxStackSize > 1) text.Append("\nStack: ").Append(stackOverride >= 0 ? stackOverride : item.m_stack).Append('/').Append(item.m_shared.m_maxStackSize);
            if (item.m_shared.m_useDurability && !crafting) text.Append("\nDurability: ").Append(Mathf.CeilToInt(item.m_durability));
            if (!crafting && !string.IsNullOrEmpty(item.m_crafterName)) text.Append("\nCrafted by: ").Append(item.m_crafterName);
            if (extended) text.Append("\nWorld level: ").Append(worldLevel);
            return text.ToString();
        }

        // Instance data only; the caller records which prefab the data belongs to.
        public void Save(ZPackage package)
        {
            package.Write(m_stack);
            package.Write(m_durability);
            package.Write(m_quality);
            package.Write(m_variant);
            package.Write(m_crafterID);
            package.Write(m_crafterName ?? "");
            package.Write(m_worldLevel);
            package.Write(m_gridPos.x);
            package.Write(m_gridPos.y);
            package.Write(m_pickedUp);
            package.Write(m_customData?.Count ?? 0);
            if (m_customData != null)
                foreach (var pair in m_customData) { package.Write(pair.Key); package.Write(pair.Value); }
        }

        public static void Load(ZPackage package, ItemData item, Version.Item version)
        {
            item.m_stack = package.ReadInt();
            item.m_durability = package.ReadSingle();
            int quality = package.ReadInt();
            if (version >= Version.Item.Level) item.m_quality = quality;
            item.m_variant = package.ReadInt();
            item.m_crafterID = package.ReadLong();
            item.m_crafterName = package.ReadString();
            item.m_worldLevel = package.ReadInt();
            item.m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt());
            item.m_pickedUp = package.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            for (int count = package.ReadInt(); count > 0; count--) item.m_customData[package.ReadString()] = package.ReadString();
        }
    }
}
