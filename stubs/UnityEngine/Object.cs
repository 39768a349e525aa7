// Stand-in for Unity's Object base (UnityEngine): identity, Unity null semantics, Destroy, Instantiate, object lookup.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        internal static readonly Dictionary<int, Object> s_live = new();
        int m_id;
        string m_name;
        internal bool m_destroyed, m_destroying;

        public Object() => Register();
        // Also used for copies made without running a constructor.
        internal void Register() { if (m_id == 0) { m_id = ++s_nextId; s_live[m_id] = this; } }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name ?? "";
        internal virtual void SetName(string value) => m_name = value;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        // Marks the object dead; subclasses tear down their parts first.
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(m_id);
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || IsTransform(obj)) return;
            EngineLoop.s_pendingDestroy.Add((obj, t <= 0 ? float.NegativeInfinity : Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so every object that is not a Transform is
        /// destroyed. Unity refuses to destroy assets unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj) && !IsTransform(obj)) obj.DestroyNow();
        }
        static bool IsTransform(Object obj)
        {
            if (obj is not Transform) return false;
            Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            return true;
        }
        /// <summary>
        /// The body is empty, so the call does nothing. Unity moves the target's root GameObject
        /// into a scene that is kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Cloner.Clone(original, parent, false, false, (position, rotation));
            return copy;
        }

        static IEnumerable<T> Live<T>(bool includeInactive) where T : class
        {
            foreach (Object o in s_live.Values.OrderBy(o => o.m_id).ToList())
            {
                if (o.m_destroyed || o is not T t) continue;
                if (!includeInactive && o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (!includeInactive && o is GameObject g && !g.activeInHierarchy) continue;
                yield return t;
            }
        }
        /// <summary>
        /// sortMode is ignored because Live always yields objects in ascending instance ID order,
        /// which is creation order. With FindObjectsSortMode.None, Unity leaves the order
        /// unspecified.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => Live<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live<T>(includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        internal static T[] AllOfType<T>() where T : class => Live<T>(true).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Send(so, "Awake");
            EngineLoop.Send(so, "OnEnable");
            return so;
        }
        internal override void DestroyNow()
        {
            EngineLoop.Send(this, "OnDisable");
            EngineLoop.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>();
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }
}
