// Stand-in for Unity's Instantiate (UnityEngine): copies a hierarchy with its components the way Unity serialises them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
        static readonly HashSet<Type> s_engineBases = new() { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject) };

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool keepWorldPose, (Vector3 pos, Quaternion rot)? pose = null)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is not GameObject && original is not Component)
            {
                Object copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            GameObject root = CreateTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is GameObject g) CopyObject(g, (GameObject)pair.Value, map);
                else if (pair.Key is Component c) CopyComponent(c, (Component)pair.Value, map);

            // Place the copy; the root is not yet parented, so its local pose is its world pose.
            Transform rt = root.transform;
            if (pose is { } p) { rt.m_parent = null; rt.SetPositionAndRotation(p.pos, p.rot); }
            else if (keepWorldPose || worldPositionStays) { rt.SetPositionAndRotation(src.transform.position, src.transform.rotation); rt.m_localScale = src.transform.lossyScale; }
            if (parent is not null)
            {
                Vector3 wp = rt.position; Quaternion wr = rt.rotation; Vector3 ws = rt.m_localScale;
                rt.m_parent = parent;
                parent.m_children.Add(rt);
                if (pose is not null || worldPositionStays)
                {
                    rt.position = wp; rt.rotation = wr;
                    Vector3 ps = parent.lossyScale;
                    rt.m_localScale = new(ws.x / (ps.x == 0 ? 1 : ps.x), ws.y / (ps.y == 0 ? 1 : ps.y), ws.z / (ps.z == 0 ? 1 : ps.z));
                }
            }

            // Unity runs Awake and OnEnable during Instantiate on everything active in the copy.
            var nodes = new List<GameObject>();
            rt.CollectTree(nodes);
            foreach (GameObject n in nodes)
                if (n.activeInHierarchy)
                    foreach (Component c in n.m_components.ToArray())
                        if (c is Behaviour b && !b.m_destroyed && n.activeInHierarchy) b.Activate();
            return (Object)map[original];
        }

        static GameObject CreateTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)New(c.GetType());
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.m_children)
            {
                GameObject cc = CreateTree(child.gameObject, map);
                cc.transform.m_parent = go.transform;
                go.transform.m_children.Add(cc.transform);
            }
            return go;
        }

        static void CopyObject(GameObject src, GameObject dst, Dictionary<object, object> map)
        {
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.isStatic = src.isStatic;
        }

        static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Transform st)
            {
                var dt = (Transform)dst;
                dt.m_localPosition = st.m_localPosition; dt.m_localRotation = st.m_localRotation; dt.m_localScale = st.m_localScale;
            }
            if (src is Behaviour sb) ((Behaviour)dst).m_enabled = sb.m_enabled;
            CopyFields(src, dst, map);
        }

        static object New(Type t)
        {
            object o = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            (o as Object)?.Register();
            return o;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] f)) return f;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && !s_engineBases.Contains(t); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsDefined(typeof(NonSerializedAttribute), false)));
            return s_fields[type] = list.ToArray();
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            foreach (FieldInfo f in Fields(src.GetType())) f.SetValue(dst, Map(f.GetValue(src), map, depth));
        }

        // References inside the copied hierarchy go to their copies; serialisable plain data is copied by value.
        static object Map(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object c) ? c : o;
                // Delegates are shared with the original here. Unity does not serialise delegate
                // fields, so its copy keeps whatever its own initialisation set.
                case string: case Delegate: return v;
            }
            Type t = v.GetType();
            if (t.IsValueType || depth > 10) return v;
            if (v is Array a)
            {
                Array r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Map(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (t.IsGenericType)
            {
                Type g = t.GetGenericTypeDefinition();
                Type[] args = t.GetGenericArguments();
                if (g == typeof(List<>))
                {
                    var r = (IList)Activator.CreateInstance(t, ((IList)v).Count);
                    foreach (object e in (IList)v) r.Add(Map(e, map, depth + 1));
                    return r;
                }
                // Unity does not serialise these; a copy (remapped like the rest) keeps the clone from sharing the original's collection.
                if (g == typeof(Dictionary<,>) || g == typeof(HashSet<>))
                {
                    object r = t.GetConstructor(new[] { typeof(IEqualityComparer<>).MakeGenericType(args[0]) }).Invoke(new[] { t.GetProperty("Comparer").GetValue(v) });
                    if (r is IDictionary d) foreach (DictionaryEntry e in (IDictionary)v) d[Map(e.Key, map, depth + 1)] = Map(e.Value, map, depth + 1);
                    else { MethodInfo add = t.GetMethod("Add"); foreach (object e in (IEnumerable)v) add.Invoke(r, new[] { Map(e, map, depth + 1) }); }
                    return r;
                }
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System"))
            {
                object r = New(t);
                CopyFields(v, r, map, depth + 1);
                return r;
            }
            // Anything else, such as an instance of a class without Serializable, is shared by
            // reference with the original. Unity does not serialise such a field, so its copy
            // would keep the value the new object was initialised with.
            return v;
        }
    }
}
