// Stand-in for the game's ice-shard hit effect look (the game's scene): its particles draw with a transparent material,
// the one Frost Blades copies for its blades' translucent edges and ribbon.
using UnityEngine;

namespace Host;

public static partial class HostWorld
{
    static partial void AddPrefabsMelee()
    {
        var particles = FindPrefab("fx_iceshard_hit").AddComponent<ParticleSystemRenderer>();
        particles.sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = "iceshard_particle_mat", renderQueue = 3000 };
    }
}
