// The game's part of the start (stand-in for the game's scene): the prefabs src/ names, the networked world,
// the UI, the local player and a few hostile creatures in front of the player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Host;

public static partial class HostWorld
{
    private static Transform prefabRoot;
    private static readonly List<GameObject> prefabs = new();
    private static readonly List<GameObject> items = new();
    private static readonly List<Recipe> recipes = new();

    /// <summary>The prefabs' holder: inactive, so that prefabs never wake or update (like assets).</summary>
    public static Transform PrefabRoot => prefabRoot;

    private static void BuildScene()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        prefabRoot = holder.transform;
        AddPrefabs();

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<Game>();
        ZoneSystem zones = main.AddComponent<ZoneSystem>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        db.m_recipes.AddRange(recipes);
        ZNetScene scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        main.AddComponent<Console>();
        main.AddComponent<MessageHud>();
        main.AddComponent<StoreGui>().m_coinPrefab = FindPrefab("Coins").GetComponent<ItemDrop>();
        main.SetActive(true);

        // Flat ground around the start temple at the origin.
        var ground = new GameObject("Terrain", typeof(BoxCollider), typeof(Heightmap));
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.GetComponent<Heightmap>().m_width = 512f;
        var box = ground.GetComponent<BoxCollider>();
        // The ground is one flat 512 by 512 box collider here, not the game's generated terrain.
        box.size = new Vector3(512f, 2f, 512f);
        box.center = new Vector3(0f, -1f, 0f);
        var start = new ZoneSystem.ZoneLocation { m_prefabName = Game.instance.m_StartLocation, m_exteriorRadius = 20f };
        zones.m_locations.Add(start);
        var temple = new Vector3(0f, 0f, -40f);
        zones.m_locationInstances[ZoneSystem.GetZone(temple)] = new ZoneSystem.LocationInstance { m_location = start, m_position = temple, m_placed = true };
        // The start temple itself: its location object and the ring of boss stones around it.
        var templeObject = new GameObject(start.m_prefabName, typeof(Location));
        templeObject.transform.position = temple;
        templeObject.GetComponent<Location>().m_exteriorRadius = start.m_exteriorRadius;
        for (int i = 0; i < 5; i++)
        {
            var stone = new GameObject("BossStone", typeof(BossStone));
            stone.transform.SetParent(templeObject.transform, false);
            stone.transform.localPosition = Quaternion.Euler(0f, i * 72f, 0f) * new Vector3(0f, 0f, 20f);
        }

        var ui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        ui.AddComponent<InventoryGui>();

        SpawnActors();
    }

    /// <summary>
    /// Between uses of the one world: releases the input, closes the inventory, clears projectiles and world drops, and
    /// puts a fresh local player at the origin (facing +z) and fresh hostiles in front of it, as after a respawn.
    /// </summary>
    public static void ResetActors()
    {
        ZInput.Reset();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        foreach (Projectile projectile in Object.FindObjectsOfType<Projectile>()) Object.DestroyImmediate(projectile.gameObject);
        foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
            if (drop.transform.parent == null) Object.DestroyImmediate(drop.gameObject);
        foreach (Character character in Character.GetAllCharacters().ToArray()) Object.DestroyImmediate(character.gameObject);
        Hostiles.Clear();
        SpawnActors();
        Step();
    }

    private static void SpawnActors()
    {
        GameObject player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        player.name = "Player";
        for (int i = 0; i < 3; i++)
        {
            GameObject greyling = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), new Vector3(i - 1f, 0f, 2.5f + i), Quaternion.Euler(0f, 180f, 0f));
            Hostiles.Add(greyling.GetComponent<Character>());
        }
    }

    // Each area of the game's content adds its prefabs in its own file.
    static partial void AddPrefabsSockets();
    static partial void AddPrefabsVendor();
    static partial void AddPrefabsStaves();
    static partial void AddPrefabsMelee();
    static partial void AddPrefabsSlams();
    static partial void AddPrefabsBows();

    private static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(prefabRoot, false);
        prefabs.Add(go);
        return go;
    }

    private static Sprite Icon(string name)
    {
        var texture = new Texture2D(64, 64) { name = name };
        return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }

    private static ItemDrop Item(string name, ItemType type, SkillType skill, Action<ItemDrop.ItemData.SharedData> setup = null)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider));
        go.layer = LayerMask.NameToLayer("item");
        new GameObject("attach").transform.SetParent(go.transform, false);
        var drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_icons = [Icon(name)];
        shared.m_itemType = type;
        shared.m_skillType = skill;
        bool weapon = type is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeaponLeft;
        shared.m_maxStackSize = weapon ? 1 : type == ItemType.Ammo ? 100 : 50;
        shared.m_maxQuality = weapon ? 4 : 1;
        shared.m_useDurability = weapon;
        setup?.Invoke(shared);
        items.Add(go);
        return drop;
    }

    private static ItemDrop Melee(string name, ItemType type, SkillType skill, string animation, Attack.AttackType attackType,
        HitData.DamageTypes damage, int chain = 0, float range = 1.8f, float angle = 90f)
    {
        ItemDrop drop = Item(name, type, skill, shared =>
        {
            shared.m_damages = damage;
            shared.m_damagesPerLevel = damage;
            shared.m_damagesPerLevel.Modify(0.2f);
            shared.m_attack = new Attack
            {
                m_attackType = attackType, m_attackAnimation = animation, m_attackChainLevels = chain, m_attackRange = range,
                m_attackAngle = angle, m_attackStamina = 10f, m_attackHeight = 1f,
            };
            shared.m_secondaryAttack = new Attack
            {
                m_attackType = attackType, m_attackAnimation = animation + "_secondary", m_attackRange = range, m_attackAngle = angle,
                m_attackStamina = 20f, m_damageMultiplier = 1.5f, m_attackHeight = 1f,
            };
        });
        // Every melee weapon gets the same 4 Wood recipe at the workbench here, unlike the game,
        // where for example the iron sword is made at the forge from iron.
        AddRecipe(drop, "piece_workbench", ("Wood", 4));
        return drop;
    }

    private static GameObject ProjectilePrefab(string name, float gravity = 0f, float ttl = 4f)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Projectile));
        var projectile = go.GetComponent<Projectile>();
        projectile.m_gravity = gravity;
        projectile.m_ttl = ttl;
        projectile.m_rayRadius = 0.1f;
        return go;
    }

    private static GameObject Effect(string name, bool sound = false)
    {
        GameObject go = Prefab(name, typeof(TimedDestruction));
        var timed = go.GetComponent<TimedDestruction>();
        timed.m_timeout = 2f;
        timed.m_triggerOnAwake = true;
        if (sound)
        {
            go.AddComponent<AudioSource>();
            go.AddComponent<ZSFX>().m_audioClips = [AudioClip.Create(name, 4410, 1, 44100, false)];
        }
        else go.AddComponent<ParticleSystem>();
        return go;
    }

    private static void AddRecipe(ItemDrop item, string station, params (string Item, int Amount)[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_craftingStation = FindPrefab(station)?.GetComponent<CraftingStation>();
        recipe.m_resources = Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = FindPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount });
        recipes.Add(recipe);
    }

    private static GameObject FindPrefab(string name) => prefabs.Find(p => p.name == name);

    private static HitData.DamageTypes Damage(float slash = 0f, float blunt = 0f, float pierce = 0f, float fire = 0f, float frost = 0f,
        float lightning = 0f, float poison = 0f, float spirit = 0f) => new()
    {
        m_slash = slash, m_blunt = blunt, m_pierce = pierce, m_fire = fire, m_frost = frost, m_lightning = lightning,
        m_poison = poison, m_spirit = spirit,
    };

    private static void AddPrefabs()
    {
        foreach (string effect in new[] { "fx_iceshard_hit", "fx_iceshard_launch", "fx_lightningstaffprojectile_hit", "vfx_HitSparks", "fx_fireball_staff_explosion", "vfx_arrowhit" })
            Effect(effect);
        foreach (string sound in new[] { "sfx_weapons_lightning_impact", "sfx_staff_lightning_fire", "sfx_fireball_staff_fire", "sfx_arrow_hit", "sfx_bow_fire" })
            Effect(sound, sound: true);

        CraftingStation workbench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(CraftingStation)).GetComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        CraftingStation forge = Prefab("forge", typeof(ZNetView), typeof(Piece), typeof(CraftingStation)).GetComponent<CraftingStation>();
        forge.m_name = "$piece_forge";

        foreach (string material in new[] { "Wood", "Stone", "Coins", "Resin", "Flint", "Copper", "Bronze", "Iron", "Silver", "Crystal", "ElderBark",
                     "FineWood", "Blackwood", "BlackMetal", "BlackCore", "FlametalNew", "TrophyGreydwarf" })
            Item(material, ItemType.Material, SkillType.None);

        foreach (string name in new[] { "bow_projectile", "arrow_poison_projectile", "spear_projectile" })
            ProjectilePrefab(name, gravity: 5f);
        foreach (string name in new[] { "staff_fireball_projectile", "staff_iceshard_projectile", "staff_lightning_projectile", "staff_greenroots_projectile", "staff_bloodball_projectile" })
            ProjectilePrefab(name);

        Melee("SwordBronze", ItemType.OneHandedWeapon, SkillType.Swords, "swing_longsword", Attack.AttackType.Horizontal, Damage(slash: 35f), chain: 3);
        Melee("SwordIron", ItemType.OneHandedWeapon, SkillType.Swords, "swing_longsword", Attack.AttackType.Horizontal, Damage(slash: 55f), chain: 3);
        Melee("AxeBronze", ItemType.OneHandedWeapon, SkillType.Axes, "swing_axe", Attack.AttackType.Horizontal, Damage(slash: 30f), chain: 3);
        Melee("Battleaxe", ItemType.TwoHandedWeapon, SkillType.Axes, "battleaxe", Attack.AttackType.Horizontal, Damage(slash: 70f), chain: 2, range: 2.2f);
        Melee("MaceIron", ItemType.OneHandedWeapon, SkillType.Clubs, "mace", Attack.AttackType.Horizontal, Damage(blunt: 55f), chain: 3);
        Melee("SledgeIron", ItemType.TwoHandedWeapon, SkillType.Clubs, "swing_sledge", Attack.AttackType.Area, Damage(blunt: 70f), range: 4f, angle: 360f);
        Melee("AtgeirBronze", ItemType.TwoHandedWeapon, SkillType.Polearms, "atgeir", Attack.AttackType.Horizontal, Damage(pierce: 45f), chain: 3, range: 2.4f);
        Melee("KnifeFlint", ItemType.OneHandedWeapon, SkillType.Knives, "knife_stab", Attack.AttackType.Horizontal, Damage(slash: 15f, pierce: 10f), chain: 3, range: 1.5f);
        Melee("KnifeSkollAndHati", ItemType.OneHandedWeapon, SkillType.Knives, "knife_stab", Attack.AttackType.Horizontal, Damage(slash: 40f), chain: 3, range: 1.5f);
        Melee("FistFenrirClaw", ItemType.OneHandedWeapon, SkillType.Unarmed, "fist_fenrir", Attack.AttackType.Horizontal, Damage(slash: 40f), chain: 3, range: 1.5f);
        foreach (string spear in new[] { "SpearFlint", "SpearBronze" })
        {
            ItemDrop drop = Melee(spear, ItemType.OneHandedWeapon, SkillType.Spears, "spear_poke", Attack.AttackType.Horizontal, Damage(pierce: 30f), range: 2f, angle: 30f);
            drop.m_itemData.m_shared.m_secondaryAttack = new Attack
            {
                m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "spear_throw", m_attackProjectile = FindPrefab("spear_projectile"),
                m_projectileVel = 30f, m_attackStamina = 15f, m_consumeItem = true,
            };
        }

        foreach (string bow in new[] { "Bow", "BowFineWood" })
        {
            ItemDrop drop = Item(bow, ItemType.Bow, SkillType.Bows, shared =>
            {
                shared.m_damages = Damage(pierce: 20f);
                shared.m_ammoType = "$ammo_arrows";
                shared.m_attack = new Attack
                {
                    m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "bow_fire", m_bowDraw = true, m_drawDurationMin = 0.8f,
                    m_drawStaminaDrain = 5f, m_drawAnimationState = "bow_aim", m_projectileVel = 50f, m_projectileVelMin = 2f,
                    m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f, m_attackStamina = 0f,
                };
                shared.m_secondaryAttack = new Attack();
            });
            AddRecipe(drop, "piece_workbench", ("Wood", 10));
        }
        foreach ((string arrow, string projectile, HitData.DamageTypes damage) in new[]
                 { ("ArrowWood", "bow_projectile", Damage(pierce: 22f)), ("ArrowPoison", "arrow_poison_projectile", Damage(pierce: 26f, poison: 26f)) })
            Item(arrow, ItemType.Ammo, SkillType.Bows, shared =>
            {
                shared.m_damages = damage;
                shared.m_ammoType = "$ammo_arrows";
                shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = FindPrefab(projectile) };
            });

        foreach ((string staff, string projectile, SkillType skill, HitData.DamageTypes damage) in new[]
                 {
                     ("StaffFireball", "staff_fireball_projectile", SkillType.ElementalMagic, Damage(blunt: 20f, fire: 70f)),
                     ("StaffIceShards", "staff_iceshard_projectile", SkillType.ElementalMagic, Damage(pierce: 10f, frost: 20f)),
                     ("StaffLightning", "staff_lightning_projectile", SkillType.ElementalMagic, Damage(lightning: 60f)),
                     ("StaffGreenRoots", "staff_greenroots_projectile", SkillType.ElementalMagic, Damage(poison: 30f)),
                     ("StaffSkeleton", "staff_bloodball_projectile", SkillType.BloodMagic, Damage()),
                     ("StaffShield", "staff_bloodball_projectile", SkillType.BloodMagic, Damage()),
                 })
        {
            ItemDrop drop = Item(staff, ItemType.TwoHandedWeapon, skill, shared =>
            {
                shared.m_damages = damage;
                shared.m_animationState = ItemDrop.ItemData.AnimationState.Staves;
                shared.m_attack = new Attack
                {
                    m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_fireball", m_attackProjectile = FindPrefab(projectile),
                    m_projectileVel = 25f, m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f, m_attackStamina = 0f, m_attackEitr = 20f,
                };
                shared.m_secondaryAttack = new Attack();
            });
            AddRecipe(drop, "forge", ("FineWood", 10), ("Iron", 4));
        }

        GameObject haldor = Prefab("Haldor", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Trader));
        haldor.layer = LayerMask.NameToLayer("character");

        AddPrefabsSockets();
        AddPrefabsVendor();
        AddPrefabsStaves();
        AddPrefabsMelee();
        AddPrefabsSlams();
        AddPrefabsBows();

        GameObject player = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncAnimation), typeof(VisEquipment), typeof(CharacterAnimEvent));
        player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<Player>();
        AddPlayerRig(player);
        GameObject greyling = Prefab("Greyling", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncAnimation));
        greyling.layer = LayerMask.NameToLayer("character");
        greyling.GetComponent<CapsuleCollider>().center = new Vector3(0f, 0.5f, 0f); // the centre above the ground
        // The greyling is a bare Character with a BaseAI here, whereas the game's creatures carry
        // Humanoid and MonsterAI components.
        greyling.AddComponent<Character>().m_health = 400f;
        greyling.AddComponent<BaseAI>();
    }
}
