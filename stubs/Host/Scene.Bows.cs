// Stand-in for the game's bow, spear and knife content (the game's scene): the looks the skill projectiles copy
// (a blade mesh under KnifeFlint's "attach", a shaft mesh on the thrown spear).
using UnityEngine;

namespace Host;

public static partial class HostWorld
{
    static partial void AddPrefabsBows()
    {
        foreach ((string prefab, string child, Vector3 size) in new[]
                 { ("KnifeFlint", "attach", new Vector3(0.04f, 0.3f, 0.02f)), ("spear_projectile", null, new Vector3(0.04f, 0.04f, 1.8f)) })
        {
            Transform parent = child == null ? FindPrefab(prefab).transform : FindPrefab(prefab).transform.Find(child);
            var mesh = new GameObject("model", typeof(MeshFilter), typeof(MeshRenderer));
            mesh.transform.SetParent(parent, false);
            Vector3 h = size * 0.5f;
            mesh.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = prefab + "_mesh", vertices = [-h, h] };
            mesh.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = prefab + "_mat" };
        }
    }
}
