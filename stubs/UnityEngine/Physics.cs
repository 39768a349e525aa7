// Stand-in for Unity's physics queries and colliders (UnityEngine): exact sphere/capsule/box geometry, no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity-style physics queries against every registered collider using sphere, capsule
    /// and box geometry, with no simulation step. Cast grows each shape by the cast radius, keeps
    /// only hits within maxDistance and sorts them by distance. The overlap calls instead compare
    /// each collider's closest point with the query shape.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }

    public struct LayerMask
    {
        // Valheim's project layer table.
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "", "", "smoke",
        };
        int m_mask;
        public int value { get => m_mask; set => m_mask = value; }
        public static implicit operator int(LayerMask m) => m.m_mask;
        public static implicit operator LayerMask(int i) => new() { m_mask = i };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_collider;
        public Transform transform => m_collider != null ? m_collider.transform : null;
        public Rigidbody rigidbody => m_collider != null ? m_collider.attachedRigidbody : null;
        /// <summary>
        /// barycentricCoordinate is always zero and triangleIndex always -1 here, even for mesh
        /// colliders, where Unity reports the triangle that was hit.
        /// </summary>
        public Vector3 barycentricCoordinate => Vector3.zero;
        public int triangleIndex => -1;
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => m_gameObject.GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 p) => Closest(p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Intersect(ray.origin, ray.direction.normalized, 0f, out float d, out Vector3 n) || d > maxDistance) return false;
            hit = new RaycastHit { m_collider = this, distance = d, point = ray.origin + ray.direction.normalized * d, normal = n };
            return true;
        }

        internal virtual Vector3 Closest(Vector3 p) => bounds.ClosestPoint(p);
        // Distance along a unit ray to the shape grown by `grow` (sphere casts); false when starting inside.
        internal virtual bool Intersect(Vector3 o, Vector3 d, float grow, out float dist, out Vector3 normal)
        {
            Bounds b = bounds; b.extents += Vector3.one * grow;
            return Geometry.RayBox(o, d, b, out dist, out normal);
        }
        internal bool Queryable(int mask, QueryTriggerInteraction q) =>
            m_enabled && !m_destroyed && m_gameObject.activeInHierarchy && (mask & (1 << m_gameObject.layer)) != 0 &&
            (!isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers));
        internal float Scale { get { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius => radius * Scale;
        public override Bounds bounds => new(WorldCenter, Vector3.one * (2 * WorldRadius));
        internal override Vector3 Closest(Vector3 p) => Geometry.ClosestOnSphere(WorldCenter, WorldRadius, p);
        internal override bool Intersect(Vector3 o, Vector3 d, float grow, out float dist, out Vector3 normal)
            => Geometry.RayCapsule(o, d, WorldCenter, WorldCenter, WorldRadius + grow, out dist, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction]);
            float radial = 0;
            for (int i = 0; i < 3; i++) if (i != direction) radial = Math.Max(radial, Math.Abs(s[i]));
            r = radius * radial;
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[direction] = 1;
            Vector3 c = transform.TransformPoint(center), worldAxis = transform.TransformDirection(axis);
            a = c - worldAxis * half; b = c + worldAxis * half;
        }
        public override Bounds bounds
        {
            get { Segment(out Vector3 a, out Vector3 b, out float r); var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(2 * r); return bb; }
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Geometry.ClosestOnSphere(Geometry.ClosestOnSegment(a, b, p), r, p);
        }
        internal override bool Intersect(Vector3 o, Vector3 d, float grow, out float dist, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Geometry.RayCapsule(o, d, a, b, r + grow, out dist, out normal);
        }
    }

    // Axis-aligned in world space: the box's center moves with the transform, its size scales with lossyScale.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Unlike Unity, rotating the transform never turns the box, so a rotated box is tested as
        /// the world-aligned box of its scaled size.
        /// </summary>
        public override Bounds bounds
        {
            get { Vector3 s = Vector3.Scale(size, transform.lossyScale); return new(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))); }
        }
    }

    /// <summary>
    /// A mesh collider has no shape of its own here: rays, casts and overlaps all test the world
    /// box around the mesh bounds rather than the triangles Unity tests, and convex is ignored.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public override Bounds bounds
        {
            get
            {
                Mesh m = sharedMesh;
                if (m == null) return new(transform.position, Vector3.zero);
                Bounds local = m.bounds, world = new(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? local.max.x : local.min.x, (i & 2) != 0 ? local.max.y : local.min.y, (i & 4) != 0 ? local.max.z : local.min.z)));
                return world;
            }
        }
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// MovePosition and MoveRotation set the transform at once, where Unity applies them on the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += mode switch
            {
                ForceMode.Force => force * (Time.fixedDeltaTime / mass),
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }
        public void Sleep() { linearVelocity = angularVelocity = Vector3.zero; }
        /// <summary>
        /// WakeUp does nothing, and IsSleeping only checks for zero velocities rather than Unity's
        /// sleep threshold.
        /// </summary>
        public void WakeUp() { }
        public bool IsSleeping() => linearVelocity == Vector3.zero && angularVelocity == Vector3.zero;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public const int IgnoreRaycastLayer = 4;
        public static bool queriesHitTriggers { get; set; } = true;
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        internal static readonly List<Collider> s_colliders = new();

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) => s_colliders.ToArray().Where(c => c.Queryable(mask, q));

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            foreach (Collider c in Candidates(mask, q))
            {
                if (!c.Intersect(origin, d, radius, out float dist, out Vector3 n) || dist > maxDistance) continue;
                Vector3 center = origin + d * dist;
                hits.Add(new RaycastHit { m_collider = c, distance = dist, normal = n, point = center - n * radius });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.Closest(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction).ToList(), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => Geometry.SegmentDistance(c, point0, point1) <= radius).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion inv = Quaternion.Inverse(orientation);
            bool Overlaps(Collider c)
            {
                // Closest point of the collider to the box centre, refined once against the box, then tested in box space.
                Vector3 p = c.Closest(center);
                Vector3 local = inv * (p - center);
                Vector3 clamped = Vector3.Max(-halfExtents, Vector3.Min(halfExtents, local));
                if (local == clamped) return true;
                Vector3 boxPoint = center + orientation * clamped;
                Vector3 q = c.Closest(boxPoint);
                Vector3 lq = inv * (q - center);
                return Math.Abs(lq.x) <= halfExtents.x + 1e-4f && Math.Abs(lq.y) <= halfExtents.y + 1e-4f && Math.Abs(lq.z) <= halfExtents.z + 1e-4f;
            }
            return Candidates(layerMask, queryTriggerInteraction).Where(Overlaps).ToArray();
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation == default ? Quaternion.identity : orientation, layerMask, queryTriggerInteraction).Length > 0;

        static int Fill<T>(List<T> items, T[] results)
        {
            int n = Math.Min(items.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = items[i];
            return n;
        }
        /// <summary>
        /// IgnoreCollision and SyncTransforms have empty bodies; with no simulation there are no
        /// contacts for the first one to suppress.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void SyncTransforms() { }
    }

    internal static class Geometry
    {
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
        internal static Vector3 ClosestOnSphere(Vector3 c, float r, Vector3 p)
        {
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
        internal static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            Vector3 s = ClosestOnSegment(a, b, c.Closest((a + b) * 0.5f));
            for (int i = 0; i < 4; i++) s = ClosestOnSegment(a, b, c.Closest(s));
            return (c.Closest(s) - s).magnitude;
        }

        internal static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.zero;
            if (b.Contains(o)) return false;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0) return false;
            dist = tmin;
            normal[axis] = d[axis] > 0 ? -1 : 1;
            return true;
        }

        // Ray against a capsule (segment a-b, radius r); a == b makes it a sphere.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.zero;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0)
                {
                    float t = (-qb - MathF.Sqrt(h)) / qa, y = baoa + t * bard;
                    if (t >= 0 && y > 0 && y < baba) best = t;
                }
            }
            foreach (Vector3 c in new[] { a, b })
            {
                Vector3 oc = o - c;
                float pb = Vector3.Dot(oc, d), pc = Vector3.Dot(oc, oc) - r * r, h = pb * pb - pc;
                if (h < 0) continue;
                float t = -pb - MathF.Sqrt(h);
                if (t >= 0 && t < best) best = t;
            }
            if (float.IsPositiveInfinity(best)) return false;
            dist = best;
            Vector3 p = o + d * best;
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }
    }
}
