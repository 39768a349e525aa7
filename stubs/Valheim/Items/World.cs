// Stand-in for the game's world services (assembly_valheim): Game, ZoneSystem, terrain queries, locations and small scene components.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Flat-world imitation of the game's world services. GetDifficultyDamageScaleEnemy ignores the
/// point and returns the fixed m_enemyDamageScale, whereas the game scales enemy damage by the
/// players around the point.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_staminaRate = 1f, m_durabilityRate = 1f, m_localDamgeTakenRate = 1f, m_playerDamageRate = 1f;
    public string m_StartLocation = "StartTemple";
    public float m_enemyDamageScale = 1f;

    private void Awake() => instance = this;
    public float GetDifficultyDamageScaleEnemy(Vector3 point) => m_enemyDamageScale;
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public float m_exteriorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;
    // Stand-in world: the ground is where Heightmaps are (height 0 by default), the water below it.
    public float m_waterLevel = -30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public bool LocationsGenerated { get; set; } = true;

    private void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    /// <summary>
    /// A point counts as loaded whenever a Heightmap tile covers it, whereas the game checks its
    /// own record of loaded zones.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => Heightmap.FindHeightmap(point) != null;
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key);
    public ZoneLocation GetLocation(string name) => m_locations.Find(location => location.m_prefabName == name);

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance candidate in m_locationInstances.Values)
        {
            float distance = Vector3.Distance(candidate.m_position, point);
            if (candidate.m_location?.m_prefabName != name || distance >= best) continue;
            best = distance;
            closest = candidate;
        }
        return best < float.MaxValue;
    }

    // The map icon of a placed location of this name.
    public bool GetLocationIcon(string name, out Vector3 position)
    {
        bool found = FindClosestLocation(name, Vector3.zero, out LocationInstance location) && location.m_placed;
        position = found ? location.m_position : Vector3.zero;
        return found;
    }
}

public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;

    // A flat tile: its top face at the object's height, on the terrain layer, unless the scene gave it a collider.
    private void Awake()
    {
        s_heightmaps.Add(this);
        if (GetComponent<Collider>() != null) return;
        gameObject.layer = LayerMask.NameToLayer("terrain");
        var ground = gameObject.AddComponent<BoxCollider>();
        ground.size = new Vector3(m_width, 1f, m_width);
        ground.center = new Vector3(0f, -0.5f, 0f);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    // The terrain tile whose square (m_width wide, centred on its position) holds the point.
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h != null &&
        Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);
}

public class WorldGenerator
{
    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance ??= new WorldGenerator();

    // Flat tiles: the height of the covering Heightmap, 0 elsewhere.
    public float GetHeight(Vector3 point)
    {
        // The game computes this height from its world-generation noise; here only where the tiles
        // are placed matters.
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        return heightmap != null ? heightmap.transform.position.y : 0f;
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_locations = new List<Location>();
    public float m_exteriorRadius = 20f;

    private void Awake() => s_locations.Add(this);
    private void OnDestroy() => s_locations.Remove(this);

    public static Location GetLocation(Vector3 point) =>
        s_locations.Find(location => location != null && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius);
}

/// <summary>
/// These are empty here, whereas the game's classes of these names carry their own behaviour; code
/// that only looks them up finds the components but none of that behaviour.
/// </summary>
public class LocationProxy : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() => Destroy(gameObject, m_timeout);
}

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];

    private void Awake() { if (m_playOnAwake) Play(); }

    // Plays one of the clips, picked at random, on the object's AudioSource.
    public void Play()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source == null || m_audioClips.Length == 0) return;
        source.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        source.Play();
    }
}
