// Stand-in for UnityEngine's physics (colliders, Rigidbody, Physics queries, RaycastHit; the engine is the host; written from the mod's callers only).
// Colliders answer queries with their world shape (oriented box, sphere, capsule; a MeshCollider as its mesh's bounds box).
// The step moves non-kinematic bodies by their velocity (no contact solver, so no gravity fall) and sends trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
[Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

// A collider's world shape: a core (point, segment or oriented box) grown by a radius.
struct Shape {
    public int kind; // 0 point (sphere), 1 segment (capsule), 2 box
    public Vector3 a, b, center, half;
    public Quaternion rot;
    public float radius;

    public static Shape Sphere(Vector3 c, float r) => new Shape { kind = 0, a = c, b = c, center = c, radius = r, rot = Quaternion.identity };
    public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { kind = 1, a = a, b = b, center = (a + b) * 0.5f, radius = r, rot = Quaternion.identity };
    public static Shape Box(Vector3 c, Quaternion q, Vector3 half) => new Shape { kind = 2, center = c, rot = q, half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) };

    public Bounds Aabb() {
        if (kind == 2) {
            Vector3 ax = rot * new Vector3(half.x, 0, 0), ay = rot * new Vector3(0, half.y, 0), az = rot * new Vector3(0, 0, half.z);
            Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(center, e * 2);
        }
        Bounds bb = new Bounds(a, Vector3.zero);
        bb.Encapsulate(b);
        bb.Expand(radius * 2);
        return bb;
    }
    // Closest point of the core to p.
    public Vector3 CoreClosest(Vector3 p) {
        if (kind == 0) return a;
        if (kind == 1) return OnSegment(a, b, p);
        Vector3 l = Quaternion.Inverse(rot) * (p - center);
        l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
        return center + rot * l;
    }
    public Vector3 Closest(Vector3 p) {
        Vector3 c = CoreClosest(p);
        if (radius <= 0) return c;
        Vector3 d = p - c;
        float m = d.magnitude;
        return m <= radius ? p : c + d / m * radius;
    }
    public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) {
        Vector3 ab = b - a;
        float l = ab.sqrMagnitude;
        return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
    }
    public bool Overlaps(Shape o) {
        if (kind == 2 && o.kind == 2) return BoxBox(this, o);
        if (kind == 2) return o.Overlaps(this);
        // this core is a point or a segment: walk both cores toward their closest pair.
        Vector3 p = kind == 0 ? a : OnSegment(a, b, o.center);
        Vector3 q = o.CoreClosest(p);
        for (int i = 0; i < 24 && kind == 1; i++) {
            Vector3 np = OnSegment(a, b, q);
            Vector3 nq = o.CoreClosest(np);
            bool still = (np - p).sqrMagnitude < 1e-12f && (nq - q).sqrMagnitude < 1e-12f;
            p = np; q = nq;
            if (still) break;
        }
        float r = radius + o.radius;
        return (p - q).sqrMagnitude <= r * r + 1e-9f;
    }
    static bool BoxBox(Shape s, Shape t) {
        Vector3[] A = { s.rot * Vector3.right, s.rot * Vector3.up, s.rot * Vector3.forward };
        Vector3[] B = { t.rot * Vector3.right, t.rot * Vector3.up, t.rot * Vector3.forward };
        Vector3 d = t.center - s.center;
        var axes = new List<Vector3>(15);
        axes.AddRange(A); axes.AddRange(B);
        foreach (Vector3 x in A) foreach (Vector3 y in B) { Vector3 c = Vector3.Cross(x, y); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
        foreach (Vector3 ax in axes) {
            float ra = s.half.x * Math.Abs(Vector3.Dot(A[0], ax)) + s.half.y * Math.Abs(Vector3.Dot(A[1], ax)) + s.half.z * Math.Abs(Vector3.Dot(A[2], ax));
            float rb = t.half.x * Math.Abs(Vector3.Dot(B[0], ax)) + t.half.y * Math.Abs(Vector3.Dot(B[1], ax)) + t.half.z * Math.Abs(Vector3.Dot(B[2], ax));
            if (Math.Abs(Vector3.Dot(d, ax)) > ra + rb + 1e-5f) return false;
        }
        return true;
    }
    // Ray from outside the shape: distance and normal of the first surface met.
    public bool Ray(Vector3 o, Vector3 dir, float max, out float dist, out Vector3 normal) {
        dist = 0; normal = Vector3.zero;
        if (kind == 2) {
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - center), ld = inv * dir;
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++) {
                if (Math.Abs(ld[i]) < 1e-12f) { if (lo[i] < -half[i] || lo[i] > half[i]) return false; continue; }
                float u = (-half[i] - lo[i]) / ld[i], v = (half[i] - lo[i]) / ld[i];
                float s = -1;
                if (u > v) { (u, v) = (v, u); s = 1; }
                if (u > t0) { t0 = u; axis = i; sign = s; }
                t1 = Math.Min(t1, v);
                if (t0 > t1) return false;
            }
            if (t0 < 0 || t0 > max || axis < 0) return false;
            Vector3 n = Vector3.zero; n[axis] = sign;
            dist = t0; normal = rot * n;
            return true;
        }
        if (kind == 0) return RaySphere(o, dir, a, radius, max, out dist, out normal);
        bool hit = false;
        dist = float.PositiveInfinity;
        if (RaySphere(o, dir, a, radius, max, out float d1, out Vector3 n1)) { hit = true; dist = d1; normal = n1; }
        if (RaySphere(o, dir, b, radius, max, out float d2, out Vector3 n2) && d2 < dist) { hit = true; dist = d2; normal = n2; }
        // the cylinder between the two end spheres
        Vector3 ab = b - a; float len = ab.magnitude;
        if (len > 1e-6f) {
            Vector3 ax = ab / len, m = o - a;
            Vector3 dp = dir - ax * Vector3.Dot(dir, ax), mp = m - ax * Vector3.Dot(m, ax);
            float qa = dp.sqrMagnitude, qb = 2 * Vector3.Dot(dp, mp), qc = mp.sqrMagnitude - radius * radius;
            float disc = qb * qb - 4 * qa * qc;
            if (qa > 1e-12f && disc >= 0 && qc > 0) {
                float t = (-qb - (float)Math.Sqrt(disc)) / (2 * qa);
                float along = Vector3.Dot(m + dir * t, ax);
                if (t >= 0 && t <= max && along >= 0 && along <= len && t < dist) {
                    hit = true; dist = t;
                    Vector3 p = o + dir * t;
                    normal = (p - (a + ax * along)).normalized;
                }
            }
        }
        return hit;
    }
    static bool RaySphere(Vector3 o, Vector3 dir, Vector3 c, float r, float max, out float dist, out Vector3 normal) {
        dist = 0; normal = Vector3.zero;
        Vector3 m = o - c;
        float bq = Vector3.Dot(m, dir), cq = m.sqrMagnitude - r * r;
        if (cq <= 0) return false;
        float disc = bq * bq - cq;
        if (disc < 0) return false;
        float t = -bq - (float)Math.Sqrt(disc);
        if (t < 0 || t > max) return false;
        dist = t; normal = (o + dir * t - c) / r;
        return true;
    }
}

public class Collider : Component {
    bool m_enabled = true;
    public bool enabled { get => m_enabled; set => m_enabled = value; }
    public bool isTrigger;
    public Collider() { Physics.Register(this); }

    public Rigidbody attachedRigidbody {
        get {
            for (Transform t = transform; t != null; t = t.m_parent) {
                Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                if (rb != null) return rb;
            }
            return null;
        }
    }
    internal virtual bool GetShape(out Shape shape) { shape = default; return false; }
    internal new bool Live => !m_destroyed && m_enabled && gameObject != null && gameObject.activeInHierarchy;
    public Bounds bounds => Live && GetShape(out Shape s) ? s.Aabb() : new Bounds(Vector3.zero, Vector3.zero);
    public Vector3 ClosestPoint(Vector3 position) => GetShape(out Shape s) ? s.Closest(position) : position;
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) {
        hitInfo = default;
        if (!Live || !GetShape(out Shape s) || !s.Ray(ray.origin, ray.direction, maxDistance, out float d, out Vector3 n)) return false;
        hitInfo = new RaycastHit { m_Point = ray.origin + ray.direction * d, m_Normal = n, m_Distance = d, m_Collider = this };
        return true;
    }
    internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
}

public class BoxCollider : Collider {
    Vector3 m_center, m_size = Vector3.one;
    public Vector3 center { get => m_center; set => m_center = value; }
    public Vector3 size { get => m_size; set => m_size = value; }
    internal override bool GetShape(out Shape shape) {
        Transform t = transform;
        shape = Shape.Box(t.TransformPoint(m_center), t.rotation, Vector3.Scale(m_size, t.lossyScale) * 0.5f);
        return true;
    }
}

public class SphereCollider : Collider {
    Vector3 m_center;
    float m_radius = 0.5f;
    public Vector3 center { get => m_center; set => m_center = value; }
    public float radius { get => m_radius; set => m_radius = value; }
    internal override bool GetShape(out Shape shape) {
        Transform t = transform;
        Vector3 s = t.lossyScale;
        shape = Shape.Sphere(t.TransformPoint(m_center), Math.Abs(m_radius) * MaxAbs(MaxAbs(s.x, s.y), s.z));
        return true;
    }
}

public class CapsuleCollider : Collider {
    Vector3 m_center;
    float m_radius = 0.5f, m_height = 2f;
    int m_direction = 1;
    public Vector3 center { get => m_center; set => m_center = value; }
    public float radius { get => m_radius; set => m_radius = value; }
    public float height { get => m_height; set => m_height = value; }
    public int direction { get => m_direction; set => m_direction = value; }
    internal override bool GetShape(out Shape shape) {
        Transform t = transform;
        Vector3 s = t.lossyScale;
        int d = Mathf.Clamp(m_direction, 0, 2);
        float along = Math.Abs(s[d]), across = d == 0 ? MaxAbs(s.y, s.z) : d == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
        float r = Math.Abs(m_radius) * across, half = Math.Max(0, Math.Abs(m_height) * along * 0.5f - r);
        Vector3 axis = Vector3.zero; axis[d] = 1;
        Vector3 c = t.TransformPoint(m_center), w = t.rotation * axis * half;
        shape = Shape.Capsule(c - w, c + w, r);
        return true;
    }
}

public class MeshCollider : Collider {
    public Mesh sharedMesh;
    /// <summary>
    /// Unity tests a MeshCollider against the mesh's own triangles, or against their convex hull
    /// when it is convex. This stub has no convex setting and answers every query with the oriented
    /// box of the mesh bounds, so a point in an empty corner of that box still counts as inside.
    /// </summary>
    internal override bool GetShape(out Shape shape) {
        shape = default;
        if (sharedMesh == null) return false;
        Transform t = transform;
        Bounds b = sharedMesh.bounds;
        shape = Shape.Box(t.TransformPoint(b.center), t.rotation, Vector3.Scale(b.size, t.lossyScale) * 0.5f);
        return true;
    }
}

public class Rigidbody : Component {
    Vector3 m_velocity, m_angularVelocity;
    public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f;
    public bool useGravity = true, isKinematic, freezeRotation;
    public RigidbodyConstraints constraints;
    bool m_sleeping;
    public Rigidbody() { Physics.Register(this); }

    public Vector3 velocity { get => m_velocity; set { m_velocity = value; m_sleeping = false; } }
    public Vector3 linearVelocity { get => velocity; set => velocity = value; }
    public Vector3 angularVelocity { get => m_angularVelocity; set { m_angularVelocity = value; m_sleeping = false; } }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public void WakeUp() => m_sleeping = false;

    internal void Step(float dt) {
        if (isKinematic || m_sleeping || !gameObject.activeInHierarchy) return;
        Vector3 v = m_velocity * Math.Max(0, 1 - drag * dt);
        if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
        if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
        if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
        m_velocity = v;
        if (v.sqrMagnitude > 0) transform.position += v * dt;
        Vector3 w = m_angularVelocity * Math.Max(0, 1 - angularDrag * dt);
        // Unity freezes each rotation axis on its own. Here the X, Y and Z rotation flags act only
        // when all three are set, or through freezeRotation, so FreezeRotationY alone leaves every
        // axis turning.
        if (freezeRotation || (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation) w = Vector3.zero;
        w = Vector3.ClampMagnitude(w, maxAngularVelocity);
        m_angularVelocity = w;
        if (w.sqrMagnitude > 1e-12f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
    }
}

public struct RaycastHit {
    internal Vector3 m_Point, m_Normal;
    internal float m_Distance;
    internal Collider m_Collider;
    public Vector3 point { get => m_Point; set => m_Point = value; }
    public Vector3 normal { get => m_Normal; set => m_Normal = value; }
    public float distance { get => m_Distance; set => m_Distance = value; }
    public Collider collider => m_Collider;
    public Transform transform => m_Collider != null ? m_Collider.transform : null;
}

public static class Physics {
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = ~0;
    public static bool queriesHitTriggers { get; set; } = true;

    static readonly List<Collider> s_colliders = new List<Collider>();
    static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
    static readonly Dictionary<(int, int), (Collider, Collider)> s_touching = new Dictionary<(int, int), (Collider, Collider)>();
    internal static void Register(Collider c) => s_colliders.Add(c);
    internal static void Register(Rigidbody b) => s_bodies.Add(b);

    static IEnumerable<(Collider c, Shape s)> Candidates(int layerMask, QueryTriggerInteraction q) {
        s_colliders.RemoveAll(c => c.m_destroyed);
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        foreach (Collider c in s_colliders.ToArray()) {
            if (!c.Live || c.isTrigger && !triggers || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
            if (c.GetShape(out Shape s)) yield return (c, s);
        }
    }

    // ---- rays ----
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        var hits = new List<RaycastHit>();
        Vector3 dir = direction.normalized;
        if (dir.sqrMagnitude < 1e-12f) return hits.ToArray();
        foreach ((Collider c, Shape s) in Candidates(layerMask, queryTriggerInteraction))
            if (s.Ray(origin, dir, maxDistance, out float d, out Vector3 n))
                hits.Add(new RaycastHit { m_Point = origin + dir * d, m_Normal = n, m_Distance = d, m_Collider = c });
        return hits.ToArray();
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        hitInfo = default;
        bool any = false;
        foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            if (!any || h.m_Distance < hitInfo.m_Distance) { hitInfo = h; any = true; }
        return any;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
    static int Fill<T>(T[] found, T[] results) {
        int n = Math.Min(found.Length, results.Length);
        Array.Copy(found, results, n);
        return n;
    }

    // ---- overlaps ----
    static Collider[] Overlap(Shape q, int layerMask, QueryTriggerInteraction qti) {
        Bounds qb = q.Aabb();
        var found = new List<Collider>();
        foreach ((Collider c, Shape s) in Candidates(layerMask, qti))
            if (qb.Intersects(s.Aabb()) && q.Overlaps(s)) found.Add(c);
        return found.ToArray();
    }
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Overlap(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction);
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Overlap(Shape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction);
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Overlap(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);

    /// <summary>
    /// In Unity this pushes Transform changes into the physics scene. It is empty here because
    /// every query and step in this stub reads the colliders' transforms afresh, so there is
    /// nothing to push.
    /// </summary>
    public static void SyncTransforms() {}

    // The physics step of a fixed update: bodies move by their velocity, then trigger messages
    // (OnTriggerEnter/Stay/Exit(Collider)) go to both objects of each pair where one side is a trigger and a Rigidbody takes part.
    internal static void Step(float dt) {
        s_bodies.RemoveAll(b => b.m_destroyed);
        foreach (Rigidbody b in s_bodies.ToArray()) if (!b.m_destroyed) b.Step(dt);
        s_colliders.RemoveAll(c => c.m_destroyed);
        var live = new List<(Collider c, Shape s, Bounds b)>();
        foreach (Collider c in s_colliders) if (c.Live && c.GetShape(out Shape s)) live.Add((c, s, s.Aabb()));
        var now = new Dictionary<(int, int), (Collider, Collider)>();
        foreach (var t in live) {
            if (!t.c.isTrigger) continue;
            Rigidbody tb = t.c.attachedRigidbody;
            foreach (var o in live) {
                if (ReferenceEquals(o.c, t.c)) continue;
                var key = t.c.m_id < o.c.m_id ? (t.c.m_id, o.c.m_id) : (o.c.m_id, t.c.m_id);
                if (now.ContainsKey(key)) continue;
                Rigidbody ob = o.c.attachedRigidbody;
                if (tb == null && ob == null || tb != null && ReferenceEquals(tb, ob)) continue;
                if (t.b.Intersects(o.b) && t.s.Overlaps(o.s)) now[key] = (t.c, o.c);
            }
        }
        foreach (var pair in now) Send(pair.Value, s_touching.ContainsKey(pair.Key) ? "OnTriggerStay" : "OnTriggerEnter");
        foreach (var pair in s_touching.ToArray())
            if (!now.ContainsKey(pair.Key) && pair.Value.Item1 && pair.Value.Item2) Send(pair.Value, "OnTriggerExit");
        s_touching.Clear();
        foreach (var pair in now) s_touching[pair.Key] = pair.Value;
    }
    static void Send((Collider a, Collider b) pair, string message) {
        Tell(pair.a, pair.b, message);
        Tell(pair.b, pair.a, message);
    }
    static void Tell(Collider self, Collider other, string message) {
        if (!self || !other) return;
        GameObject go = self.gameObject, body = self.attachedRigidbody?.gameObject;
        foreach (GameObject g in body != null && body != go ? new[] { go, body } : new[] { go })
            foreach (Component c in g.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed && Lifecycle.Find(mb.GetType(), message, typeof(Collider)) != null)
                    Lifecycle.Call(mb, message, other, typeof(Collider));
    }
}
}
