/*
 * Builds a networked projectile prefab at runtime: a small untextured sphere with no gravity, drag
 * or area effect and a three-second lifetime. It is added to the scene's named prefab table. The
 * prefab sits under an inactive holder parented to the scene, so it serves only as a template. Its
 * material is cloned from the first usable opaque material found on existing game prefabs and
 * tinted ivory. The prefab and material are cached statically, and GetRegisteredPrefab hands back
 * the prefab only while the scene still maps the name to that same object.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class NeutralMagicProjectile
{
    internal const string PrefabName = "NeutralMagicProjectile";
    private static readonly Color Ivory = new(1f, .98f, .92f, 1f);
    private static GameObject registeredPrefab;
    private static Material whiteMaterial;

    /// <summary>
    /// Returns null when the scene resolves the name to some other object.
    /// </summary>
    internal static GameObject GetRegisteredPrefab(ZNetScene scene) => scene != null && registeredPrefab != null && scene.GetPrefab(PrefabName) == registeredPrefab ? registeredPrefab : null;
    internal static void Register(ZNetScene scene, Dictionary<int, GameObject> namedPrefabs, BepInEx.Logging.ManualLogSource log)
    {
        // Skips registration when the name or its stable hash is already known, so
        // namedPrefabs.Add cannot hit a duplicate key.
        if (scene.GetPrefab(PrefabName) != null) return;
        int hash = PrefabName.GetStableHashCode();
        if (namedPrefabs.ContainsKey(hash)) return;
        // Children of an inactive object do not run Awake, so the template's components stay
        // dormant.
        GameObject inactive = new("ValheimWeaponGems projectile templates"); inactive.SetActive(false); inactive.transform.SetParent(scene.transform, false);
        GameObject root = new(PrefabName); root.transform.SetParent(inactive.transform, false);
        root.AddComponent<ZNetView>().m_persistent = false; Projectile projectile = root.AddComponent<Projectile>(); projectile.m_gravity = 0; projectile.m_drag = 0; projectile.m_aoe = 0; projectile.m_rayRadius = .08f; projectile.m_ttl = 3; root.AddComponent<ZSyncTransform>();
        GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere); visual.transform.SetParent(root.transform, false); visual.transform.localScale = Vector3.one * .32f;
        // Disabled first because Destroy only takes effect at the end of the frame.
        Collider collider = visual.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
        MeshRenderer renderer = visual.GetComponent<MeshRenderer>(); renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        // The material is searched for once and then reused; a null result leaves the cache empty,
        // so the next registration searches again.
        if (whiteMaterial == null) whiteMaterial = FindVisualMaterial(scene, log, Ivory, PrefabName);
        renderer.sharedMaterial = whiteMaterial; renderer.enabled = whiteMaterial != null;
        if (whiteMaterial == null) log.LogWarning("NeutralMagicProjectile found no suitable donor material. Sphere rendering disabled.");
        namedPrefabs.Add(hash, root); registeredPrefab = root;
    }
    internal static Material FindVisualMaterial(ZNetScene scene, BepInEx.Logging.ManualLogSource log, Color tint, string label)
    {
        // Candidates are tried in order: the ice staff's projectile, then Crystal, Silver and
        // Stone. The first qualifying material wins.
        GameObject ice = scene.GetPrefab("StaffIceShards"), projectile = ice != null ? ice.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
        foreach (GameObject prefab in new[] { projectile, scene.GetPrefab("Crystal"), scene.GetPrefab("Silver"), scene.GetPrefab("Stone") })
        {
            if (prefab == null) continue;
            foreach (MeshRenderer child in prefab.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material source in child.sharedMaterials)
                {
                    Shader shader = source != null ? source.shader : null;
                    // Rejects unsupported or error shaders, render queues above 2500 (Unity's
                    // transparent range), and materials without a colour property.
                    if (shader == null || !shader.isSupported || shader.name == "Hidden/InternalErrorShader" || source.renderQueue > 2500 || !(source.HasProperty("_Color") || source.HasProperty("_BaseColor"))) continue;
                    // Copies the donor so that its shared material stays unchanged.
                    Material material = new(source) { name = "VWG " + label };
                    if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
                    // White textures let the tint show as a flat colour.
                    if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                    if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
                    if (material.HasProperty("_EmissionColor"))
                    {
                        if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                        // The emission takes the same tint, so the sphere glows in its body
                        // colour.
                        material.SetColor("_EmissionColor", tint); material.EnableKeyword("_EMISSION");
                    }
                    log.LogInfo($"{label} visual donor {prefab.name}, material {source.name}, shader {shader.name}, tint {tint}.");
                    return material;
                }
        }
        return null;
    }
}
