// Stand-in for the game's networking layer (assembly_valheim): ZNet, ZNetScene, ZNetView, ZDO store and routed RPCs, all in one local process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = new System.Random().NextInt64(1, long.MaxValue);
    public bool m_isServer = true;
    public long m_worldUID;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime = 3600.0;

    private void Awake()
    {
        instance = this;
        m_worldUID = new System.Random().NextInt64(1, long.MaxValue);
        new ZDOMan();
        new ZRoutedRpc();
    }

    private void Update() => m_netTime += Time.deltaTime;

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    // Creates the Unity instance of every stored object that has none yet and whose area is ready.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        // Objects are only ever created here: unlike in the game, an instance is not destroyed
        // when its area stops being loaded.
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs())
        {
            if (m_instances.ContainsKey(zdo) || !IsAreaReady(zdo.GetPosition())) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            try { Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.s_initZDO = null; }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);

    // Removes the object and its stored record.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        // The record is destroyed whoever owns it, whereas the game destroys it only when this
        // peer is the owner.
        if (zdo != null) { m_instances.Remove(zdo); ZDOMan.instance?.DestroyZDO(zdo); }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view)) m_instances.Remove(zdo);
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private bool m_initialized;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake() => Init();

    // Binds the object to its ZDO: the one being loaded by ZNetScene, or a new one. Runs once, on an active object.
    private void Init()
    {
        if (m_initialized || !gameObject.activeInHierarchy || ZDOMan.instance == null || ZNetScene.instance == null) return;
        m_initialized = true;
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
        // Only persistent records outlive their object.
        if (!m_zdo.Persistent) ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    public ZDO GetZDO() { Init(); return m_zdo; }
    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    /// <summary>
    /// Aims at everybody in this stub, whereas the game sends this overload to the owner of the
    /// object's ZDO.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // Calls aimed at any other peer are dropped, since nothing leaves this process; the game
        // routes them to that peer.
        if ((target == ZRoutedRpc.Everybody || target == ZNet.GetUID()) && m_functions.TryGetValue(method, out Delegate f))
            ZRoutedRpc.Dispatch(f, ZNet.GetUID(), parameters);
    }
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public ObjectType Type { get; set; }
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => m_valid;
    public ZDOID GetZDOID() => m_uid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, Vector3 value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID value) => m_values[name.GetStableHashCode()] = value;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextID;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextID), position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    internal List<ZDO> AllZDOs() => m_objectsByID.Values.ToList();

    // Collects every record of the prefab, resuming from index; true once the scan has covered all records.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = AllZDOs();
        for (; index < all.Count; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        // Scans every record in one call and always returns true, whereas the game walks the world
        // in chunks across calls and returns false until the scan is done.
        return true;
    }
}

public static class ZDOVars
{
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_itemData = "itemdata".GetStableHashCode();
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // Everything runs in this process: calls aimed at everybody or at this peer run here at once.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // A call to another peer is dropped, whereas the game forwards it to that peer through the
        // server.
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) Dispatch(f, ZNet.GetUID(), parameters);
    }

    // A client's only peer is the server.
    public long GetServerPeerID() => ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.m_peers.Count == 0
        ? ZNet.GetUID() : ZNet.instance.m_peers[0].m_uid;

    // Packages arrive as fresh copies read from the start, as after a network hop.
    internal static void Dispatch(Delegate f, long sender, object[] parameters)
    {
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[i];
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
