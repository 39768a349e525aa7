/*
 * Draws a flat, translucent ring on the ground as a procedural mesh rendered with the default UI
 * material. Create checks the material, makes a host object and builds the mesh. Place moves and
 * scales the ring whenever it is called, and Remove hides and destroys it. The component owns its
 * mesh and frees it in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace ValheimWeaponGems;
internal sealed class CycloneVisual : MonoBehaviour
{
    internal static CycloneVisual Create()
    {
        var material = Graphic.defaultGraphicMaterial;
        if (!material || !material.shader || !material.shader.isSupported ||
            material.shader.name == "Hidden/InternalErrorShader")
            throw new InvalidOperationException("The transparent native UI material is unavailable.");
        var host = new GameObject("VWG Cyclone ring");
        // If Build throws, the half-built host is hidden and destroyed before the exception is
        // rethrown.
        try { var result = host.AddComponent<CycloneVisual>(); result.Build(material); return result; }
        catch { host.SetActive(false); Destroy(host); throw; }
    }

    internal void Place(Vector3 center, float radius, float degrees)
    {
        // The ring sits 0.22 units above the center and turns about the vertical axis, so its two
        // bright arcs rotate with degrees.
        transform.SetPositionAndRotation(center + Vector3.up * 0.22f, Quaternion.Euler(0f, degrees, 0f));
        // The outer band lies at radius 1, so the x and z scale equal the outer world radius; y
        // has no effect on the flat mesh.
        transform.localScale = new Vector3(radius, 1f, radius);
    }
    internal void Remove()
    { if (!this) return; gameObject.SetActive(false); Destroy(gameObject); }

    private const int Segments = 64; private const int Bands = 4;
    private Mesh mesh;
    private void Build(Material material)
    {
        // There are 65 columns, because the last one repeats angle 0 to close the loop; 65 × 4
        // gives 260 vertices, and 64 × 3 quads × 6 gives 1152 indices.
        int count = (Segments + 1) * Bands;
        var vertices = new Vector3[count]; var colors = new Color32[count]; var uv = new Vector2[count];
        var triangles = new int[Segments * (Bands - 1) * 6];
        var levels = new[] { 0.77f, 0.86f, 0.96f, 1f };
        // A zero alpha on the inner and outer bands fades both rims to nothing.
        var alphas = new[] { 0f, 0.58f, 1f, 0f };
        for (int segment = 0; segment <= Segments; segment++)
        {
            float angle = Mathf.PI * 2f * segment / Segments;
            var direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            // Brightness is 1 at 0 and 180 degrees and 0 at 90 and 270. On the 0.96 band, alpha is
            // round(28 + 138) = 166 at its peak and 28 at its minimum.
            float brightness = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(angle * 2f), 8f);
            for (int band = 0; band < Bands; band++)
            {
                int vertex = segment * Bands + band;
                vertices[vertex] = direction * levels[band];
                uv[vertex] = new Vector2(0.5f, 0.5f);
                colors[vertex] = new Color32(221, 228, 232,
                    (byte)Mathf.RoundToInt((28f + 138f * brightness) * alphas[band]));
                // The last column and the outermost band have no next neighbour, so they start no
                // quad.
                if (segment == Segments || band == Bands - 1) continue;
                int index = (segment * (Bands - 1) + band) * 6;
                triangles[index] = vertex; triangles[index + 1] = vertex + 1;
                triangles[index + 2] = vertex + Bands; triangles[index + 3] = vertex + 1;
                triangles[index + 4] = vertex + Bands + 1; triangles[index + 5] = vertex + Bands;
            }
        }
        mesh = new Mesh { name = "VWG Cyclone ring", vertices = vertices, colors32 = colors, uv = uv, triangles = triangles };
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
    }
    /// <summary>
    /// A mesh made with new is not freed along with the GameObject, so it is destroyed here.
    /// </summary>
    private void OnDestroy() { if (mesh) Destroy(mesh); }
}
