/*
 * Holds the ids, tooltip, fan geometry and visual for a dagger-only gem that throws knives.
 * CreateVisual copies the attach child of the KnifeFlint prefab under a parent and strips it with
 * FireballSpell.StripVisual. It then turns the longest axis of the meshes toward +Z, scales the
 * copy up, and swaps every material for a white, pale-blue tinted copy. Each failed step throws
 * InvalidOperationException, and the copy stays inactive until every step has passed.
 */
using System;
using UnityEngine;

namespace ValheimWeaponGems;
internal static class EtherealKnivesAttack
{
    internal const string PrefabId = "VWG_GemActiveEtherealKnives";
    internal const string ProjectileId = "VWG_EtherealKnifeProjectile";
    /// <summary>
    /// Effectiveness is the per-knife weapon damage fraction that the tooltip shows as a
    /// percentage.
    /// </summary>
    internal static float Effectiveness(int level) => SocketGemKinds.EtherealKnives.At(level);
    internal static bool SupportsWeapon(ItemDrop.ItemData weapon) =>
        WeaponSockets.Compatible(weapon) && WeaponFamilies.IsDagger(weapon);
    internal static string Describe(int level) =>
        $"Active Skill Gem · Attack · Projectile · Physical\nDaggers only\n\nSkill Level: {level}\n" +
        $"Weapon Damage per Knife: {Effectiveness(level):P0}\nBase Stamina Cost: 18 (once per fan)\n" +
        "Base Projectiles: 5 (plus applicable modifiers)\nFan: 60 degrees\nThrow spectral knives using your equipped dagger's damage. Not a spell or melee hit.";
    /// <summary>
    /// Knives spread evenly from -30 to +30 degrees; with 5 knives, indexes 0 to 4 give -30, -15,
    /// 0, 15 and 30. A total of 1 or less gives a straight 0.
    /// </summary>
    internal static float FanAngle(int index, int total) => total <= 1 ? 0f : -30f + 60f * index / (total - 1);

    internal static GameObject CreateVisual(ZNetScene scene, GameObject parent)
    {
        // The network scene is searched first, then the object database.
        var source = scene.GetPrefab("KnifeFlint") ?? ObjectDB.instance?.GetItemPrefab("KnifeFlint");
        var prefabAttach = source is null ? null : source.transform.Find("attach");
        if (!prefabAttach)
            throw new InvalidOperationException("KnifeFlint attachment unavailable for spectral knife visual.");
        var attach = UnityEngine.Object.Instantiate(prefabAttach.gameObject, parent.transform, false);
        // The copy is kept inactive while it is stripped and re-tinted, so it never renders
        // half-changed.
        attach.SetActive(false);
        attach.name = "Spectral knife visual";
        if (!FireballSpell.StripVisual(attach))
            throw new InvalidOperationException("Could not isolate KnifeFlint attachment.");
        attach.transform.localPosition = Vector3.zero;

        // Mesh bounds in the attachment's own space. The longest axis is the blade
        // length; it is turned to point along +Z so the blade flies toward aim.
        var filters = attach.GetComponentsInChildren<MeshFilter>(true);
        // The zero bounds are replaced by the first corner found, so the origin is not wrongly
        // enclosed.
        var localBounds = new Bounds(Vector3.zero, Vector3.zero);
        var foundMesh = false;
        foreach (var filter in filters)
        {
            if (!filter.sharedMesh) continue;
            var bounds = filter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner pick the sign of x, y and z, which covers all 8 box
                // corners.
                var point = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                // Each corner goes from the filter's local space to world space and back into
                // attach space, so child offsets, rotations and scales are counted.
                point = attach.transform.InverseTransformPoint(filter.transform.TransformPoint(point));
                if (!foundMesh) { localBounds = new Bounds(point, Vector3.zero); foundMesh = true; }
                else localBounds.Encapsulate(point);
            }
        }
        if (!foundMesh) throw new InvalidOperationException("KnifeFlint attachment has no mesh.");
        var size = localBounds.size;
        // Ties favour y, then x over z. For example, a size of (0.1, 0.6, 0.2) picks up, and the
        // rotation then maps up onto forward.
        var longAxis = size.y >= size.x && size.y >= size.z ? Vector3.up :
            size.x >= size.z ? Vector3.right : Vector3.forward;
        attach.transform.localRotation = Quaternion.FromToRotation(longAxis, Vector3.forward);
        attach.transform.localScale = Vector3.one * 1.4f;

        // A missing shader fails construction instead of rendering magenta;
        // every usable material gets the ethereal tint.
        foreach (var renderer in attach.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                var original = materials[i];
                if (!original || !original.shader || !original.shader.isSupported ||
                    original.shader.name == "Hidden/InternalErrorShader")
                    throw new InvalidOperationException("KnifeFlint has an unusable material.");
                // new Material(original) makes a copy, so KnifeFlint's own shared materials stay
                // unchanged.
                var tinted = new Material(original) { name = "VWG spectral knife " + original.name };
                // A white texture removes the flint pattern, so the tint alone sets the colour.
                if (tinted.HasProperty("_MainTex")) tinted.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (tinted.HasProperty("_BaseMap")) tinted.SetTexture("_BaseMap", Texture2D.whiteTexture);
                foreach (var colorProperty in new[] { "_Color", "_BaseColor", "_TintColor" })
                    if (tinted.HasProperty(colorProperty)) tinted.SetColor(colorProperty, new Color(0.78f, 0.9f, 1f));
                if (tinted.HasProperty("_EmissionColor"))
                { tinted.SetColor("_EmissionColor", new Color(0.3f, 0.4f, 0.5f)); tinted.EnableKeyword("_EMISSION"); }
                materials[i] = tinted;
            }
            // sharedMaterials returns an array copy, so the edited array has to be assigned back.
            renderer.sharedMaterials = materials;
        }
        attach.SetActive(true);
        return attach;
    }
}
