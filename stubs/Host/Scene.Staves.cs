// Stand-in for the game's staff content (the game's scene): the fire tiers' materials and stations, the staff
// projectiles' looks (mesh renderers with materials), their cast and impact sounds and hit effects.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Host;

public static partial class HostWorld
{
    static partial void AddPrefabsStaves()
    {
        foreach (string material in new[] { "Obsidian", "LinenThread", "GreydwarfEye", "SurtlingCore" })
            if (FindPrefab(material) == null) Item(material, ItemType.Material, SkillType.None);
        if (FindPrefab("blackforge") == null)
        {
            Prefab("blackforge", typeof(ZNetView), typeof(Piece), typeof(CraftingStation)).GetComponent<CraftingStation>().m_name = "$piece_blackforge";
            AddRecipe(Item("ShieldFlametal", ItemType.Shield, SkillType.Blocking), "blackforge", ("FlametalNew", 8));
        }

        // Each staff projectile gets a lit mesh and its hit effect, whose impact sound sits on a child; the staves their cast sounds.
        foreach ((string projectile, string staff, string cast, string impact, string hit) in new[]
                 {
                     ("staff_fireball_projectile", "StaffFireball", "Weapons_FireStaff_Shot_01", "Weapons_FireStaff_Impact_01", "fx_fireball_staff_explosion"),
                     ("staff_iceshard_projectile", "StaffIceShards", "Weapons_IceStaff_Shot_01", "Weapons_IceStaff_Impact_01", "fx_iceshard_hit"),
                     ("staff_lightning_projectile", "StaffLightning", "Player_Weapons_LightningStaff_Shot_01", "Player_Weapons_Enchant_Lightning_Impact_01", "fx_lightningstaffprojectile_hit"),
                 })
        {
            GameObject go = FindPrefab(projectile), fx = FindPrefab(hit);
            var mesh = new GameObject("mesh", typeof(MeshFilter), typeof(MeshRenderer));
            mesh.transform.SetParent(go.transform, false);
            mesh.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = projectile + "_mat" };
            StaffSound(impact, fx.transform);
            go.GetComponent<Projectile>().m_hitEffects = StaffEffects(fx);
            GameObject fire = Prefab(staff + "_sfx_fire", typeof(TimedDestruction));
            fire.GetComponent<TimedDestruction>().m_timeout = 2f;
            fire.GetComponent<TimedDestruction>().m_triggerOnAwake = true;
            StaffSound(cast, fire.transform);
            FindPrefab(staff).GetComponent<ItemDrop>().m_itemData.m_shared.m_triggerEffect = StaffEffects(fire);
        }
        foreach (string solid in new[] { "Crystal", "Silver", "Stone" })
            FindPrefab(solid).AddComponent<MeshRenderer>().sharedMaterial =
                new Material(Shader.Find("Standard")) { name = solid + "_mat" };
    }

    // A one-shot emitter child of an (inactive) prefab, so it never wakes here.
    private static void StaffSound(string clip, Transform parent)
    {
        var go = new GameObject("sfx");
        go.transform.SetParent(parent, false);
        go.AddComponent<AudioSource>();
        go.AddComponent<ZSFX>().m_audioClips = [AudioClip.Create(clip, 4410, 1, 44100, false)];
    }

    private static EffectList StaffEffects(params GameObject[] prefabs) =>
        new() { m_effectPrefabs = System.Array.ConvertAll(prefabs, p => new EffectList.EffectData { m_prefab = p }) };
}
