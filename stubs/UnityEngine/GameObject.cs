// Stand-in for Unity's GameObject/Component/Behaviour model (UnityEngine): components, activation and message callbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        int m_layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(m_transform);
            foreach (Type t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        /// <summary>
        /// Any string can be set as a tag here, and CompareTag is plain string equality. Unity
        /// throws when setting a tag that is not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            // A destroyed object silently ignores SetActive here, where Unity throws
            // MissingReferenceException for a destroyed GameObject.
            if (m_activeSelf == value || m_destroyed) return;
            ChangeActivity(this, () => m_activeSelf = value);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.s_behaviours.Add(mb);
            if (c is Collider col) Physics.s_colliders.Add(col);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_transform;
            if (type == typeof(RectTransform)) return m_transform is RectTransform r ? r : m_transform.ToRect();
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) b.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => !c.m_destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => Collect<T>(false, false).ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Collect<T>(false, false)); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Collect<T>(true, includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => (Component)Collect<object>(true, includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => Collect<T>(true, false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(true, includeInactive).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Collect<T>(true, includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => Collect<Component>(true, includeInactive).Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy)
                    foreach (Component c in t.m_gameObject.m_components)
                        if (!c.m_destroyed && c is T found) return found;
            return default;
        }
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy)
                {
                    Component c = t.m_gameObject.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) list.AddRange(t.m_gameObject.Collect<T>(false, true));
            return list.ToArray();
        }

        IEnumerable<T> Collect<T>(bool children, bool includeInactive)
        {
            if (!includeInactive && children && !activeInHierarchy) yield break;
            foreach (Component c in m_components.ToArray()) if (!c.m_destroyed && c is T t) yield return t;
            if (!children) yield break;
            foreach (Transform child in m_transform.m_children.ToArray())
                foreach (T t in child.m_gameObject.Collect<T>(true, includeInactive)) yield return t;
        }

        /// <summary>
        /// options is ignored, so RequireReceiver with no matching method gives no error here.
        /// Unity logs one in that case.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in m_components.ToArray()) if (c is MonoBehaviour mb) EngineLoop.Send(mb, methodName, value, true);
        }

        /// <summary>
        /// Only an exact name is matched here. Unity's Find also accepts a slash-separated path and
        /// walks down the hierarchy along it.
        /// </summary>
        public static GameObject Find(string name) => AllOfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            // The renderer gets no material here, whereas Unity's primitives come with its default
            // material.
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: { var c = go.AddComponent<CapsuleCollider>(); c.height = 2f; break; }
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Plane and Quad get a flat BoxCollider here, 10 by 10 and 1 by 1, where Unity
                // gives both of them a MeshCollider.
                default: { var b = go.AddComponent<BoxCollider>(); b.size = type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : new Vector3(1, 1, 0); break; }
            }
            return go;
        }

        // Runs OnEnable/Awake or OnDisable on every object of the subtree whose activeInHierarchy flips during `change`.
        internal static void ChangeActivity(GameObject root, Action change)
        {
            var nodes = new List<GameObject>();
            root.m_transform.CollectTree(nodes);
            bool[] before = nodes.Select(n => n.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < nodes.Count; i++)
            {
                GameObject n = nodes[i];
                if (n.m_destroyed || before[i] == n.activeInHierarchy) continue;
                foreach (Component c in n.m_components.ToArray())
                {
                    if (c is not Behaviour b || b.m_destroyed) continue;
                    if (before[i]) b.Deactivate(); else if (n.activeInHierarchy) b.Activate();
                }
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying) return;
            m_destroying = true;
            if (activeInHierarchy)
                foreach (Component c in m_components.ToArray()) if (c is Behaviour b && !b.m_destroyed) b.Deactivate();
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) if (c is not Transform && !c.m_destroyed) c.DestroyNow();
            m_transform.Detach();
            m_transform.DestroyNowBase();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);
        internal override string GetName() => m_gameObject?.name ?? base.GetName();
        internal override void SetName(string value) { if (m_gameObject is null) base.SetName(value); else m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => m_gameObject.SendMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying) return;
            m_destroying = true;
            if (this is Behaviour b && m_gameObject is not null && m_gameObject.activeInHierarchy) b.Deactivate();
            if (this is Behaviour bb && bb.m_awoken) EngineLoop.Send(this, "OnDestroy");
            m_gameObject?.m_components.Remove(this);
            if (this is MonoBehaviour mb) EngineLoop.s_behaviours.Remove(mb);
            if (this is Collider col) Physics.s_colliders.Remove(col);
            base.DestroyNow();
        }
        internal void DestroyNowBase() => base.DestroyNow();
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true, m_awoken, m_onEnableCalled;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject is null || !m_awoken || !m_gameObject.activeInHierarchy) return;
                if (value && !m_onEnableCalled) { m_onEnableCalled = true; EngineLoop.Send(this, "OnEnable"); }
                else if (!value && m_onEnableCalled) { m_onEnableCalled = false; EngineLoop.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject is not null && m_gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!m_awoken) { m_awoken = true; EngineLoop.Send(this, "Awake"); }
            if (m_enabled && !m_onEnableCalled && !m_destroyed && m_gameObject.activeInHierarchy) { m_onEnableCalled = true; EngineLoop.Send(this, "OnEnable"); }
        }
        internal void Deactivate()
        {
            if (m_onEnableCalled) { m_onEnableCalled = false; EngineLoop.Send(this, "OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }
}
