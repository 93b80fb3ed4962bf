// Stand-in for the Unity engine (not the real one): just enough for the plug-in to build and run outside the game.
// Physics: colliders answer queries with their world-space axis-aligned boxes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
        // Host side: layer names by index (index 0..31).
        public static readonly string[] s_names = new string[32] { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);
        public bool Contains(Vector3 p)
        {
            Vector3 a = min, b = max;
            return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z;
        }
        public bool Intersects(Bounds o)
        {
            Vector3 a = min, b = max, c = o.min, d = o.max;
            return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z;
        }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public override string ToString() => "Center: " + center + ", Extents: " + extents;
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_collider;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        /// <summary>
        /// Setting position moves the transform at once; in Unity, setting it moves the body, and
        /// the transform follows at the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public Rigidbody attachedRigidbody => m_gameObject?.GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Every query below tests this axis-aligned box instead of the collider's true shape,
        /// unlike Unity. For a rotated box, sphere or capsule, the box is the one enclosing its
        /// eight transformed corners, so hits and overlaps can come sooner or reach wider than in
        /// the engine.
        /// </summary>
        public Bounds bounds => WorldBounds();
        // World-space box from a local centre and size.
        internal Bounds Box(Vector3 c, Vector3 s)
        {
            Transform t = transform;
            Vector3 e = s * 0.5f, mn = Vector3.one * float.MaxValue, mx = Vector3.one * float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z));
                mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
            }
            Bounds b = default; b.SetMinMax(mn, mx); return b;
        }
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Physics.Cast(this, ray.origin, ray.direction.normalized, 0f, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => Box(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds WorldBounds() => Box(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds WorldBounds()
        {
            Vector3 s = Vector3.one * (radius * 2f);
            s[direction] = Mathf.Max(height, radius * 2f);
            return Box(center, s);
        }
    }

    public class MeshCollider : Collider
    {
        // Host side: the local box the mesh fills.
        public Bounds m_localBounds = new Bounds(Vector3.zero, Vector3.one);
        internal override Bounds WorldBounds() => Box(m_localBounds.center, m_localBounds.size);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// isGrounded, velocity and collisionFlags can be set here, where Unity makes them
        /// read-only and only Move sets them.
        /// </summary>
        public bool isGrounded { get; set; }
        public Vector3 velocity { get; set; }
        public CollisionFlags collisionFlags { get; set; }
        internal override Bounds WorldBounds() => Box(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
        // Moves the transform by motion; a move down stops on the first solid surface under the capsule, and is then grounded.
        public CollisionFlags Move(Vector3 motion)
        {
            // Unlike Unity's controller, sideways and upward motion passes through everything
            // because only a downward ray from the feet is cast, so Sides and Above are never
            // reported.
            Vector3 feet = transform.position + center + Vector3.down * (Mathf.Max(height, radius * 2f) * 0.5f);
            RaycastHit ground = default;
            isGrounded = motion.y < 0f && Physics.Raycast(feet + Vector3.up * 0.05f, Vector3.down, out ground, 0.05f - motion.y,
                ~excludeLayers.value, QueryTriggerInteraction.Ignore);
            if (isGrounded) motion.y = ground.point.y - feet.y;
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            collisionFlags = isGrounded ? CollisionFlags.Below : CollisionFlags.None;
            return collisionFlags;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// Empty in this stub: queries read transforms directly, so there is nothing to sync.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            // Pairs are only recorded here, and neither Move nor the queries read them, whereas
            // Unity's character controller respects ignored pairs.
            if (ignore) { s_ignored.Add((a, b)); s_ignored.Add((b, a)); }
            else { s_ignored.Remove((a, b)); s_ignored.Remove((b, a)); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignored.Contains((a, b));

        // Enabled colliders on active objects, in the mask, triggers per q.
        static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> l = new List<Collider>();
            foreach (Object o in Object.s_live)
                if (o is Collider c && c.enabled && c.m_gameObject != null && c.m_gameObject.activeInHierarchy
                    && (mask & (1 << c.m_gameObject.layer)) != 0 && (triggers || !c.isTrigger)) l.Add(c);
            return l;
        }

        // Ray against a box; false when the ray misses, starts inside, or the hit is past max.
        internal static bool Slab(Bounds b, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            float tn = float.NegativeInfinity, tf = float.PositiveInfinity; n = Vector3.zero; t = 0f;
            Vector3 mn = b.min, mx = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tn) { tn = t1; n = Vector3.zero; n[i] = s; }
                if (t2 < tf) tf = t2;
                if (tn > tf) return false;
            }
            if (tn < 0f || tn > max) return false;
            t = tn; return true;
        }

        // A sphere of radius r moving along d (normalized) against one collider's box.
        internal static bool Cast(Collider c, Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            // The sphere is swept as the box widened by r on every side, so near edges and corners
            // it hits sooner than Unity's true sphere sweep.
            Bounds b = c.bounds; b.extents += Vector3.one * r;
            if (!Slab(b, o, d, max, out float t, out Vector3 n)) return false;
            hit = new RaycastHit { m_collider = c, distance = t, normal = n, point = c.bounds.ClosestPoint(o + d * t - n * r) };
            return true;
        }

        static RaycastHit[] CastAll(Vector3 o, float r, Vector3 d, float max, int mask, QueryTriggerInteraction q)
        {
            List<RaycastHit> l = new List<RaycastHit>();
            Vector3 dn = d.normalized;
            if (dn.sqrMagnitude == 0f) return l.ToArray();
            foreach (Collider c in Candidates(mask, q)) if (Cast(c, o, dn, r, max, out RaycastHit h)) l.Add(h);
            // Results are sorted nearest first, while Unity gives no order for RaycastAll and
            // SphereCastAll results.
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l.ToArray();
        }

        static bool First(RaycastHit[] hits, out RaycastHit hit) { hit = hits.Length > 0 ? hits[0] : default; return hits.Length > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            First(CastAll(origin, 0f, direction, maxDistance, layerMask, q), out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            First(CastAll(origin, 0f, direction, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            CastAll(origin, 0f, direction, maxDistance, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            First(CastAll(origin, radius, direction, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            CastAll(origin, radius, direction, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q) =>
            First(CastAll(start, 0f, end - start, (end - start).magnitude, layerMask, q), out hitInfo);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).FindAll(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            Bounds box = default;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x,
                    (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z);
                if (i == 0) box = new Bounds(p, Vector3.zero); else box.Encapsulate(p);
            }
            // This tests the axis-aligned box that encloses the rotated query box, so with a
            // rotation it can report colliders that Unity's oriented test would not.
            return Candidates(layerMask, q).FindAll(c => c.bounds.Intersects(box)).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            Collider[] all = OverlapBox(center, halfExtents, orientation, mask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        // Capsule from point0 to point1: an end inside a widened box, or the segment crossing it.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Candidates(layerMask, q))
            {
                Bounds b = c.bounds; b.extents += Vector3.one * radius;
                if (b.Contains(start) || b.Contains(end) || Slab(b, start, (end - start).normalized, (end - start).magnitude, out _, out _)) return true;
            }
            return false;
        }
    }
}
