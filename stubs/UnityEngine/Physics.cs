// Stand-in for the Unity engine's physics (see README.md): colliders as boxes, a flat ground with one step down along z,
// ray and overlap queries, bodies that move by their velocity and are stopped by the colliders they run into; no solver.
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

[Flags]
public enum RigidbodyConstraints
{
    None = 0,
    FreezePositionX = 2,
    FreezePositionY = 4,
    FreezePositionZ = 8,
    FreezeRotationX = 16,
    FreezeRotationY = 32,
    FreezeRotationZ = 64,
    FreezePosition = 14,
    FreezeRotation = 112,
    FreezeAll = 126,
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;

    // Stand-in only: height of the flat ground plane (normal up) that rays and bodies meet.
    public static float GroundHeight { get; set; }

    // Stand-in only: from this z on (along +z) the ground lies at LowGroundHeight instead, e.g. a sea floor; none unless set.
    public static float LowGroundFromZ { get; set; } = float.PositiveInfinity;
    public static float LowGroundHeight { get; set; }

    // Stand-in only: the ground's height at (x, z).
    public static float GroundHeightAt(float x, float z) => z >= LowGroundFromZ ? LowGroundHeight : GroundHeight;

    // The highest ground between two z.
    internal static float GroundTop(float minZ, float maxZ) =>
        minZ >= LowGroundFromZ ? LowGroundHeight : maxZ < LowGroundFromZ ? GroundHeight : Mathf.Max(GroundHeight, LowGroundHeight);

    private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

    // Stand-in only: the collider reported for ground hits (e.g. the terrain's); null when none was set.
    // That collider itself is not tested as a box: the plane stands for it.
    public static Collider GroundCollider { get; set; }

    public static bool queriesHitTriggers { get; } = true;
    public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

    static Physics()
    {
        EngineLoop.FixedStep += Simulate;
    }

    // Touching any static member runs the constructor above, hooking the physics step into the loop.
    internal static void EnsureHooked()
    {
    }

    public static void SyncTransforms()
    {
    }

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore) s_ignored.Add((collider1, collider2));
        else s_ignored.Remove((collider1, collider2));
    }

    internal static bool Ignored(Collider a, Collider b) => s_ignored.Contains((a, b)) || s_ignored.Contains((b, a));

    // Moves every live body by one step (the loop calls this once per fixed step). The colliders are listed once for
    // the step; each body meets them as they stand when it moves.
    public static void Simulate(float step)
    {
        Collider[] colliders = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
        foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
        {
            if (body != null) body.Step(step, colliders);
        }
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        bool any = false;
        foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
        {
            if (!any || h.distance < hitInfo.distance)
            {
                hitInfo = h;
                any = true;
            }
        }
        return any;
    }

    // Like the engine, the hits come in no particular order.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = new List<Collider>();
        foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
        {
            if (c.OverlapsSphere(position, radius)) found.Add(c);
        }
        Collider ground = Ground(layerMask);
        if (ground != null && position.y - radius <= GroundTop(position.z - radius, position.z + radius)) found.Add(ground);
        return found.ToArray();
    }

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default,
        int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
        Obb box = Obb.From(center, orientation, halfExtents);
        var found = new List<Collider>();
        foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
        {
            if (Obb.Overlap(box, c.WorldBox())) found.Add(c);
        }
        Collider ground = Ground(layerMask);
        Bounds aabb = box.Aabb();
        if (ground != null && aabb.min.y <= GroundTop(aabb.min.z, aabb.max.z)) found.Add(ground);
        return found.ToArray();
    }

    private static bool HitsTriggers(QueryTriggerInteraction q) =>
        q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

    internal static bool InMask(GameObject go, int layerMask) => (layerMask & (1 << (go.layer & 31))) != 0;

    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
        Candidates(Object.FindObjectsByType<Collider>(FindObjectsSortMode.None), layerMask, q);

    // The live, enabled colliders that pass the mask and trigger rule (the ground's own collider aside).
    internal static IEnumerable<Collider> Candidates(Collider[] colliders, int layerMask, QueryTriggerInteraction q)
    {
        bool triggers = HitsTriggers(q);
        Collider ground = GroundCollider;
        foreach (Collider c in colliders)
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            if (ground != null && ReferenceEquals(c, ground)) continue;
            if (c.isTrigger && !triggers) continue;
            if (!InMask(c.gameObject, layerMask)) continue;
            yield return c;
        }
    }

    // The ground's collider when it passes the mask (null = no collider set, the ground then takes any mask).
    private static Collider Ground(int layerMask)
    {
        Collider g = GroundCollider;
        if (g == null) return null;
        return InMask(g.gameObject, layerMask) ? g : null;
    }

    private static bool GroundInMask(int layerMask)
    {
        Collider g = GroundCollider;
        return g == null || InMask(g.gameObject, layerMask);
    }

    private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        Vector3 dir = direction.normalized;
        if (dir.sqrMagnitude < 0.5f || maxDistance < 0f) return hits;
        if (GroundInMask(layerMask) && GroundHit(origin, dir, out float t, out Vector3 n) && t <= maxDistance)
        {
            Collider g = GroundCollider;
            hits.Add(new RaycastHit(origin + dir * t, n, t, g == null ? null : g));
        }
        foreach (Collider c in Candidates(layerMask, q))
        {
            if (c.RayTest(origin, dir, out float dist, out Vector3 normal) && dist <= maxDistance)
                hits.Add(new RaycastHit(origin + dir * dist, normal, dist, c));
        }
        return hits;
    }

    // Where a ray from above meets the ground: the plane on the side of the step where it lands, or the step's face.
    private static bool GroundHit(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
    {
        distance = float.PositiveInfinity;
        normal = Vector3.up;
        float step = LowGroundFromZ;
        for (int side = 0; side < 2; side++)
        {
            float h = side == 0 ? GroundHeight : LowGroundHeight;
            if (dir.y >= -1e-6f || origin.y < h) continue;
            float t = (origin.y - h) / -dir.y;
            if ((origin.z + dir.z * t >= step) == (side == 1)) distance = Mathf.Min(distance, t);
        }
        // The face between the two heights looks toward the lower side; a ray from there moving back meets it.
        bool landHigher = GroundHeight > LowGroundHeight;
        if (!float.IsInfinity(step) && dir.z != 0f && (origin.z >= step) == landHigher && (dir.z < 0f) == landHigher)
        {
            float t = (step - origin.z) / dir.z;
            float y = origin.y + dir.y * t;
            if (t < distance && y >= Mathf.Min(GroundHeight, LowGroundHeight) && y <= Mathf.Max(GroundHeight, LowGroundHeight))
            {
                distance = t;
                normal = landHigher ? Vector3.forward : Vector3.back;
            }
        }
        return !float.IsPositiveInfinity(distance);
    }
}

// An oriented box: centre, three unit axes and the half size along each.
internal struct Obb
{
    public Vector3 c;
    public Vector3 u0, u1, u2;
    public Vector3 e;

    public Vector3 Axis(int i) => i == 0 ? u0 : i == 1 ? u1 : u2;

    public static Obb From(Vector3 center, Quaternion rotation, Vector3 halfExtents) => new Obb
    {
        c = center,
        u0 = rotation * Vector3.right,
        u1 = rotation * Vector3.up,
        u2 = rotation * Vector3.forward,
        e = new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z)),
    };

    // The box (local centre, size) carried into the world by a transform matrix.
    public static Obb From(Matrix4x4 m, Vector3 localCenter, Vector3 localSize)
    {
        Obb o = default;
        o.c = m.MultiplyPoint3x4(localCenter);
        Vector3 ax = m.MultiplyVector(new Vector3(localSize.x * 0.5f, 0f, 0f));
        Vector3 ay = m.MultiplyVector(new Vector3(0f, localSize.y * 0.5f, 0f));
        Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, localSize.z * 0.5f));
        o.e = new Vector3(ax.magnitude, ay.magnitude, az.magnitude);
        o.u0 = o.e.x > 1e-9f ? ax / o.e.x : m.MultiplyVector(Vector3.right).normalized;
        o.u1 = o.e.y > 1e-9f ? ay / o.e.y : m.MultiplyVector(Vector3.up).normalized;
        o.u2 = o.e.z > 1e-9f ? az / o.e.z : m.MultiplyVector(Vector3.forward).normalized;
        if (o.u0.sqrMagnitude < 0.5f) o.u0 = Vector3.right;
        if (o.u1.sqrMagnitude < 0.5f) o.u1 = Vector3.up;
        if (o.u2.sqrMagnitude < 0.5f) o.u2 = Vector3.forward;
        return o;
    }

    public Bounds Aabb()
    {
        Vector3 ext = new Vector3(
            Mathf.Abs(u0.x) * e.x + Mathf.Abs(u1.x) * e.y + Mathf.Abs(u2.x) * e.z,
            Mathf.Abs(u0.y) * e.x + Mathf.Abs(u1.y) * e.y + Mathf.Abs(u2.y) * e.z,
            Mathf.Abs(u0.z) * e.x + Mathf.Abs(u1.z) * e.y + Mathf.Abs(u2.z) * e.z);
        return new Bounds(c, ext * 2f);
    }

    // How far the box reaches along a unit axis from its centre.
    public float Reach(Vector3 axis) =>
        e.x * Mathf.Abs(Vector3.Dot(u0, axis)) + e.y * Mathf.Abs(Vector3.Dot(u1, axis)) + e.z * Mathf.Abs(Vector3.Dot(u2, axis));

    // The way out of 'box' for 'body' along one of box's face normals, taken on the side where the body's centre was
    // ('from', before it moved in): the normal, and how far the body must go along it to just touch.
    public static Vector3 PushOut(Obb box, Obb body, Vector3 from, out float depth)
    {
        Vector3 best = box.u0;
        depth = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            Vector3 ax = box.Axis(i);
            float side = Vector3.Dot(from - box.c, ax) >= 0f ? 1f : -1f;
            float need = box.e[i] + body.Reach(ax) - side * Vector3.Dot(body.c - box.c, ax);
            if (need < depth)
            {
                depth = need;
                best = ax * side;
            }
        }
        return best;
    }

    public Vector3 ToLocal(Vector3 p)
    {
        Vector3 d = p - c;
        return new Vector3(Vector3.Dot(d, u0), Vector3.Dot(d, u1), Vector3.Dot(d, u2));
    }

    public Vector3 ClosestPoint(Vector3 p)
    {
        Vector3 l = ToLocal(p);
        l = new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
        return c + u0 * l.x + u1 * l.y + u2 * l.z;
    }

    public bool Contains(Vector3 p)
    {
        Vector3 l = ToLocal(p);
        return Mathf.Abs(l.x) <= e.x && Mathf.Abs(l.y) <= e.y && Mathf.Abs(l.z) <= e.z;
    }

    // Ray (unit dir) against the box; a ray starting inside does not hit it, as in the engine.
    public bool RayTest(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
    {
        normal = Vector3.zero;
        distance = 0f;
        if (Contains(origin)) return false;
        Vector3 lo = ToLocal(origin);
        Vector3 ld = new Vector3(Vector3.Dot(dir, u0), Vector3.Dot(dir, u1), Vector3.Dot(dir, u2));
        var local = new Bounds(Vector3.zero, e * 2f);
        if (!local.RayTest(lo, ld, out distance, out Vector3 n)) return false;
        normal = (u0 * n.x + u1 * n.y + u2 * n.z).normalized;
        return true;
    }

    // Separating axis test between two oriented boxes.
    public static bool Overlap(Obb a, Obb b)
    {
        var axes = new List<Vector3>(15);
        for (int i = 0; i < 3; i++) axes.Add(a.Axis(i));
        for (int i = 0; i < 3; i++) axes.Add(b.Axis(i));
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                Vector3 cr = Vector3.Cross(a.Axis(i), b.Axis(j));
                if (cr.sqrMagnitude > 1e-8f) axes.Add(cr.normalized);
            }
        }
        Vector3 d = b.c - a.c;
        foreach (Vector3 ax in axes)
        {
            float ra = a.e.x * Mathf.Abs(Vector3.Dot(a.u0, ax)) + a.e.y * Mathf.Abs(Vector3.Dot(a.u1, ax)) + a.e.z * Mathf.Abs(Vector3.Dot(a.u2, ax));
            float rb = b.e.x * Mathf.Abs(Vector3.Dot(b.u0, ax)) + b.e.y * Mathf.Abs(Vector3.Dot(b.u1, ax)) + b.e.z * Mathf.Abs(Vector3.Dot(b.u2, ax));
            if (Mathf.Abs(Vector3.Dot(d, ax)) > ra + rb + 1e-5f) return false;
        }
        return true;
    }
}

public struct RaycastHit
{
    private Vector3 m_Point;
    private Vector3 m_Normal;
    private float m_Distance;
    private Collider m_Collider;

    internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
    {
        m_Point = point;
        m_Normal = normal;
        m_Distance = distance;
        m_Collider = collider;
    }

    public Vector3 point
    {
        get => m_Point;
    }

    public Vector3 normal
    {
        get => m_Normal;
    }

    public float distance
    {
        get => m_Distance;
    }

    public Collider collider => m_Collider;
}

public abstract class Collider : Component
{
    private bool m_Enabled = true;
    private bool m_IsTrigger;

    public bool enabled
    {
        get => m_Enabled;
        set => m_Enabled = value;
    }

    public bool isTrigger
    {
        get => m_IsTrigger;
        set => m_IsTrigger = value;
    }

    public Rigidbody attachedRigidbody
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Rigidbody body = t.GetComponent<Rigidbody>();
                if (body != null) return body;
            }
            return null;
        }
    }

    // World axis-aligned box around the collider's shape.
    public Bounds bounds => WorldBox().Aabb();

    public virtual Vector3 ClosestPoint(Vector3 position) => WorldBox().ClosestPoint(position);

    // The shape's box in the collider's own space.
    internal abstract void GetLocalBox(out Vector3 center, out Vector3 size);

    internal Obb WorldBox()
    {
        GetLocalBox(out Vector3 center, out Vector3 size);
        return Obb.From(transform.localToWorldMatrix, center, size);
    }

    internal virtual bool RayTest(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) =>
        WorldBox().RayTest(origin, dir, out distance, out normal);

    internal virtual bool OverlapsSphere(Vector3 position, float radius) =>
        (ClosestPoint(position) - position).sqrMagnitude <= radius * radius;
}

public class BoxCollider : Collider
{
    private Vector3 m_Center;
    private Vector3 m_Size = Vector3.one;

    public Vector3 center
    {
        get => m_Center;
        set => m_Center = value;
    }

    public Vector3 size
    {
        get => m_Size;
        set => m_Size = value;
    }

    internal override void GetLocalBox(out Vector3 center, out Vector3 size)
    {
        center = m_Center;
        size = m_Size;
    }
}

public class SphereCollider : Collider
{
    private Vector3 m_Center;
    private float m_Radius = 0.5f;

    public Vector3 center
    {
        get => m_Center;
    }

    internal override void GetLocalBox(out Vector3 center, out Vector3 size)
    {
        center = m_Center;
        size = Vector3.one * (2f * m_Radius);
    }

    // The world sphere: the largest scale axis sets the radius, as in the engine.
    private void WorldSphere(out Vector3 c, out float r)
    {
        Vector3 s = transform.lossyScale;
        c = transform.TransformPoint(m_Center);
        r = Mathf.Abs(m_Radius) * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
    }

    public override Vector3 ClosestPoint(Vector3 position)
    {
        WorldSphere(out Vector3 c, out float r);
        Vector3 d = position - c;
        return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
    }

    internal override bool RayTest(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
    {
        WorldSphere(out Vector3 c, out float r);
        distance = 0f;
        normal = Vector3.zero;
        Vector3 oc = origin - c;
        float cc = oc.sqrMagnitude - r * r;
        if (cc <= 0f) return false;
        float b = Vector3.Dot(oc, dir);
        float disc = b * b - cc;
        if (b > 0f || disc < 0f) return false;
        distance = -b - MathF.Sqrt(disc);
        normal = (origin + dir * distance - c).normalized;
        return true;
    }
}

public class CapsuleCollider : Collider
{
    private Vector3 m_Center;
    private float m_Radius = 0.5f;
    private float m_Height = 2f;
    private int m_Direction = 1;

    public Vector3 center
    {
        get => m_Center;
        set => m_Center = value;
    }

    public float radius
    {
        get => m_Radius;
        set => m_Radius = value;
    }

    public float height
    {
        get => m_Height;
        set => m_Height = value;
    }

    internal override void GetLocalBox(out Vector3 center, out Vector3 size)
    {
        center = m_Center;
        float d = 2f * Mathf.Abs(m_Radius);
        size = new Vector3(d, d, d);
        size[Mathf.Clamp(m_Direction, 0, 2)] = Mathf.Max(d, Mathf.Abs(m_Height));
    }
}

public struct ContactPoint
{
    private Vector3 m_Point;
    private Vector3 m_Normal;
    private Collider m_OtherCollider;

    // Stand-in only: lets a test play the physics' part.
    public ContactPoint(Vector3 point, Vector3 normal, Collider otherCollider)
    {
        m_Point = point;
        m_Normal = normal;
        m_OtherCollider = otherCollider;
    }

    public Vector3 point => m_Point;
    public Vector3 normal => m_Normal;
    public Collider otherCollider => m_OtherCollider;
}

public class Collision
{
    private readonly ContactPoint[] m_Contacts;

    // Stand-in only: lets a test play the physics' part (then deliver it as OnCollisionEnter/Stay).
    public Collision(Collider other, Vector3 relativeVelocity, params ContactPoint[] contacts)
    {
        collider = other;
        this.relativeVelocity = relativeVelocity;
        m_Contacts = contacts ?? Array.Empty<ContactPoint>();
    }

    public Vector3 relativeVelocity { get; }
    public Collider collider { get; }
    public int contactCount => m_Contacts.Length;

    // A fresh copy every time, as in the engine.
    public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();

    public ContactPoint GetContact(int index) => m_Contacts[index];
}

public class Rigidbody : Component
{
    private float m_Mass = 1f;
    private float m_LinearDamping;
    private float m_AngularDamping = 0.05f;
    private bool m_IsKinematic;
    private RigidbodyConstraints m_Constraints;
    private RigidbodyInterpolation m_Interpolation;
    private CollisionDetectionMode m_CollisionDetection;
    private Vector3 m_LinearVelocity;
    private Vector3 m_AngularVelocity;
    private Quaternion? m_TurnTo;
    private HashSet<Collider> m_Touching = new HashSet<Collider>();

    public Rigidbody()
    {
        Physics.EnsureHooked();
    }

    public float mass
    {
        get => m_Mass;
        set => m_Mass = value;
    }

    public float linearDamping
    {
        get => m_LinearDamping;
        set => m_LinearDamping = value;
    }

    public float angularDamping
    {
        get => m_AngularDamping;
        set => m_AngularDamping = value;
    }

    public bool isKinematic
    {
        get => m_IsKinematic;
    }

    public RigidbodyConstraints constraints
    {
        get => m_Constraints;
        set => m_Constraints = value;
    }

    public RigidbodyInterpolation interpolation
    {
        get => m_Interpolation;
        set => m_Interpolation = value;
    }

    public CollisionDetectionMode collisionDetectionMode
    {
        get => m_CollisionDetection;
        set => m_CollisionDetection = value;
    }

    public Vector3 linearVelocity
    {
        get => m_LinearVelocity;
        set => m_LinearVelocity = value;
    }

    public Vector3 angularVelocity
    {
        get => m_AngularVelocity;
        set => m_AngularVelocity = value;
    }

    // Position and rotation are the transform's; setting them moves the transform at once.
    public Vector3 position
    {
        get => transform.position;
        set
        {
            transform.position = value;
        }
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set
        {
            m_TurnTo = null;
            transform.rotation = value;
        }
    }

    public void MoveRotation(Quaternion rot) => m_TurnTo = rot;

    private bool Frozen(RigidbodyConstraints c) => (m_Constraints & c) == c;

    // One physics step: pending moves, then velocity (with gravity) for a non-kinematic body, then the ground.
    internal void Step(float dt, Collider[] colliders)
    {
        Transform t = transform;
        Vector3 start = t.position;
        if (m_TurnTo.HasValue)
        {
            t.rotation = m_TurnTo.Value;
            m_TurnTo = null;
        }
        else if (!m_IsKinematic && m_AngularVelocity.sqrMagnitude > 0f)
        {
            Vector3 w = m_AngularVelocity;
            if (Frozen(RigidbodyConstraints.FreezeRotationX)) w.x = 0f;
            if (Frozen(RigidbodyConstraints.FreezeRotationY)) w.y = 0f;
            if (Frozen(RigidbodyConstraints.FreezeRotationZ)) w.z = 0f;
            if (w.sqrMagnitude > 0f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
        }
        if (!m_IsKinematic)
        {
            m_LinearVelocity += Physics.gravity * dt;
            if (Frozen(RigidbodyConstraints.FreezePositionX)) m_LinearVelocity.x = 0f;
            if (Frozen(RigidbodyConstraints.FreezePositionY)) m_LinearVelocity.y = 0f;
            if (Frozen(RigidbodyConstraints.FreezePositionZ)) m_LinearVelocity.z = 0f;
            if (m_LinearVelocity.sqrMagnitude > 0f) t.position += m_LinearVelocity * dt;
        }
        if (m_IsKinematic) return;
        List<Collider> own = SolidColliders();
        float lowest = float.PositiveInfinity, minZ = t.position.z, maxZ = t.position.z;
        foreach (Collider c in own)
        {
            Bounds b = c.WorldBox().Aabb();
            lowest = Mathf.Min(lowest, b.min.y);
            minZ = Mathf.Min(minZ, b.min.z);
            maxZ = Mathf.Max(maxZ, b.max.z);
        }
        if (float.IsPositiveInfinity(lowest)) lowest = t.position.y;
        float ground = Physics.GroundTop(minZ, maxZ);
        if (lowest < ground)
        {
            t.position += new Vector3(0f, ground - lowest, 0f);
            if (m_LinearVelocity.y < 0f) m_LinearVelocity.y = 0f;
        }
        if (own.Count > 0) Meet(own, t.position - start, colliders);
        else m_Touching.Clear();
    }

    // The body's own solid colliders (its children's without a body of their own).
    private List<Collider> SolidColliders()
    {
        var own = new List<Collider>();
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (c != null && c.enabled && !c.isTrigger && ReferenceEquals(c.attachedRigidbody, this)) own.Add(c);
        }
        return own;
    }

    // A solid collider of another object that the body's own colliders now overlap stops it: the body goes back out of
    // that box and loses its velocity into it, and its object hears OnCollisionEnter on the contact's first step and
    // OnCollisionStay on the steps after, with the other collider, the velocity from before the stop and the contact.
    private void Meet(List<Collider> own, Vector3 moved, Collider[] colliders)
    {
        var touching = new HashSet<Collider>();
        Vector3 velocity = m_LinearVelocity;
        foreach (Collider other in Physics.Candidates(colliders, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (ReferenceEquals(other.attachedRigidbody, this)) continue;
            Obb box = other.WorldBox();
            foreach (Collider mine in own)
            {
                Obb body = mine.WorldBox();
                if (Physics.Ignored(mine, other) || !Obb.Overlap(box, body)) continue;
                Vector3 normal = Obb.PushOut(box, body, body.c - moved, out float depth);
                transform.position += normal * Mathf.Max(0f, depth);
                float into = Vector3.Dot(m_LinearVelocity, normal);
                if (into < 0f) m_LinearVelocity -= normal * into;
                Rigidbody otherBody = other.attachedRigidbody;
                var hit = new Collision(other, velocity - (otherBody != null ? otherBody.linearVelocity : Vector3.zero),
                    new ContactPoint(box.ClosestPoint(body.c), normal, other));
                EngineLoop.SendMessageTo(gameObject, m_Touching.Contains(other) ? "OnCollisionStay" : "OnCollisionEnter", hit);
                touching.Add(other);
                break;
            }
            if (!IsAlive(this)) return;
        }
        m_Touching = touching;
    }
}
