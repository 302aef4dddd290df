// Stand-in for the engine's physics (UnityEngine.Physics, Collider and its shapes, Rigidbody, joints, hits,
// collisions and contact modification; the engine is not available here). The queries test the live colliders'
// shapes (box, sphere, capsule; any other by its bounds) in world space. Forces change velocity directly; each
// fixed step a non-kinematic body moves by its velocity under gravity (no turning), stops against the solid
// colliders it meets (a body without a collider of its own, as many of the stand-ins' parts are, is a 0.1 m ball
// resting on its origin), is pushed out of what it overlaps, and slides with friction 0.6 (or what the handlers of
// ContactModifyEvent set, where a collider asks for modifiable contacts); it and what it touches get OnCollisionEnter,
// then OnCollisionStay (no OnCollisionExit, no trigger messages, no joints).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Collider : Component
    {
        // Every collider made, so a query need not walk every object.
        internal static readonly List<Collider> Made = new List<Collider>();
        public Collider() { Made.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public bool hasModifiableContacts { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;
        // World-space box around the shape, from its local box and the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        // The shape in world space; one without a shape of its own (a mesh, say) is its bounds.
        internal virtual PhysicsShape Shape() { Bounds b = bounds; return new PhysicsShape(b.center, Quaternion.identity, b.extents, 0f); }
        public Vector3 ClosestPoint(Vector3 position) => Shape().Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy || !Shape().Ray(ray.origin, ray.direction, maxDistance, out float t, out Vector3 normal)) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, normal = normal, distance = t, collider = this };
            return true;
        }
        // The transform's scale without its sign.
        internal Vector3 Scale { get { Vector3 s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
        internal override PhysicsShape Shape() => new PhysicsShape(transform.TransformPoint(center), transform.rotation, Vector3.Scale(size, Scale) * 0.5f, 0f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
        internal override PhysicsShape Shape()
        {
            Vector3 s = Scale;
            return new PhysicsShape(transform.TransformPoint(center), transform.rotation, Vector3.zero, radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0 = X, 1 = Y, 2 = Z
        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
        // The radius scales with the larger of the two cross axes, the length with the axis itself.
        internal override PhysicsShape Shape()
        {
            Vector3 s = Scale, half = Vector3.zero;
            float r = radius * Mathf.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            half[direction] = Mathf.Max(0f, height * 0.5f * s[direction] - r);
            return new PhysicsShape(transform.TransformPoint(center), transform.rotation, half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }

    public class Rigidbody : Component
    {
        // Every body made, so a fixed step need not walk every object.
        internal static readonly List<Rigidbody> Made = new List<Rigidbody>();
        public Rigidbody() { Made.Add(this); }
        // The body's pose is its transform's.
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        // The centre of mass sits at the body's origin here.
        public Vector3 worldCenterOfMass => position;
        public void WakeUp() { }
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rotation) => this.rotation = rotation;

        // The change of velocity a push gives, by the engine's meaning of each mode.
        Vector3 Change(Vector3 v, ForceMode mode) => mode switch
        {
            ForceMode.Force => v / mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => v * Time.fixedDeltaTime,
            ForceMode.Impulse => v / mass,
            _ => v,
        };
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) linearVelocity += Change(force, mode); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        // Each of the body's colliders swept along direction; what it ignores (its own, IgnoreCollision) is not hit.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = Mathf.Infinity, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider own in gameObject.GetComponentsInChildren<Collider>())
                if (own.enabled && own.attachedRigidbody == this)
                    hits.AddRange(Physics.Sweep(own.Shape(), direction, maxDistance, -1, q, true,
                        c => c.attachedRigidbody != this && !Physics.GetIgnoreCollision(own, c)));
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
    }

    public class HingeJoint : Component
    {
        // No simulation turns the hinge; the angle is the engine's to report.
        public float angle { get; internal set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
    }

    // A shape in world space: the points within r of a box (centre c, rotation q, half extents h). A box has
    // r = 0, a sphere h = 0, a capsule h along its axis only.
    internal struct PhysicsShape
    {
        public Vector3 c, h;
        public Quaternion q;
        public float r;
        public PhysicsShape(Vector3 c, Quaternion q, Vector3 h, float r)
        {
            this.c = c; this.h = h; this.r = r;
            this.q = Quaternion.Dot(q, q) < 1e-6f ? Quaternion.identity : Quaternion.Normalize(q); // a default(Quaternion) means none
        }
        public bool Empty => h == Vector3.zero && r <= 0f;
        // Half the shape's width along a unit axis.
        public float Extent(Vector3 n)
            => h.x * Mathf.Abs(Vector3.Dot(q * Vector3.right, n)) + h.y * Mathf.Abs(Vector3.Dot(q * Vector3.up, n)) + h.z * Mathf.Abs(Vector3.Dot(q * Vector3.forward, n)) + r;
        Vector3 Local(Vector3 p) => Quaternion.Inverse(q) * (p - c);
        Vector3 Clamp(Vector3 l) => new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        // The closest point of the inner box.
        public Vector3 Core(Vector3 p) => c + q * Clamp(Local(p));
        public bool Contains(Vector3 p) { Vector3 l = Local(p); return (l - Clamp(l)).sqrMagnitude <= r * r; }
        public Vector3 Closest(Vector3 p)
        {
            Vector3 k = Core(p), d = p - k;
            float m = d.magnitude;
            return m <= r ? p : k + d * (r / m);
        }

        // This shape grown by another: a ray from the other's centre meets it where the two first touch when
        // the other moves along the ray. Exact for a sphere; a box part is grown along this shape's own axes,
        // which is exact for aligned boxes and a little wide elsewhere.
        public PhysicsShape Grown(PhysicsShape by)
        {
            if (h == Vector3.zero) return new PhysicsShape(c, by.q, by.h, r + by.r);
            Quaternion rel = Quaternion.Inverse(q) * by.q;
            Vector3 x = rel * new Vector3(by.h.x, 0f, 0f), y = rel * new Vector3(0f, by.h.y, 0f), z = rel * new Vector3(0f, 0f, by.h.z);
            Vector3 grow = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new PhysicsShape(c, q, h + grow, r + by.r);
        }

        // The first entry of a ray (unit direction) within max distance; a ray that starts inside does not hit,
        // as in the engine. A capsule or sphere is met exactly; a box with a radius (grown by a cast) is met as
        // the box with the radius added to its half extents, corners square (an approximation).
        public bool Ray(Vector3 origin, Vector3 direction, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (Contains(origin)) return false;
            Quaternion back = Quaternion.Inverse(q);
            Vector3 o = back * (origin - c), d = back * direction;
            int axes = (h.x > 1e-4f ? 1 : 0) + (h.y > 1e-4f ? 1 : 0) + (h.z > 1e-4f ? 1 : 0); // rounding may leave a trace on the others
            if (r > 0f && axes <= 1)
            {
                t = Mathf.Infinity;
                RayCylinder(o, d, -h, h, r, ref t);
                RaySphere(o, d, -h, r, ref t);
                RaySphere(o, d, h, r, ref t);
                if (t == Mathf.Infinity || t > max) return false;
                normal = q * (o + d * t - Clamp(o + d * t)).normalized;
                return true;
            }
            Vector3 e = h + Vector3.one * r;
            float enter = float.NegativeInfinity, exit = Mathf.Infinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (Mathf.Abs(o[i]) > e[i]) return false; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Mathf.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > max) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            t = enter; normal = q * n;
            return true;
        }
        // The side of the capsule between its end centres a and b.
        static void RayCylinder(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, ref float t)
        {
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float A = baba - bard * bard;
            if (A <= 1e-6f * baba) return; // along the axis only the ends can be met
            float B = baba * Vector3.Dot(oa, d) - baoa * bard, C = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba, disc = B * B - A * C;
            if (disc < 0f) return;
            float s = (-B - Mathf.Sqrt(disc)) / A, y = baoa + s * bard;
            if (s >= 0f && y > 0f && y < baba && s < t) t = s;
        }
        static void RaySphere(Vector3 o, Vector3 d, Vector3 center, float r, ref float t)
        {
            Vector3 oc = o - center;
            float b = Vector3.Dot(oc, d), disc = b * b - (Vector3.Dot(oc, oc) - r * r);
            if (disc < 0f) return;
            float s = -b - Mathf.Sqrt(disc);
            if (s >= 0f && s < t) t = s;
        }

        // Whether two shapes meet: their inner boxes' closest points, found by projecting from one to the other
        // and back (which closes in on them for convex shapes; a few rounds are near enough), lie within the sum
        // of the radii.
        public static bool Overlap(PhysicsShape a, PhysicsShape b)
        {
            float reach = a.r + b.r + 1e-4f;
            Vector3 pa = a.c, pb = b.Core(pa);
            for (int i = 0; i < 16 && (pa - pb).sqrMagnitude > reach * reach; i++) { pa = a.Core(pb); pb = b.Core(pa); }
            return (pa - pb).sqrMagnitude <= reach * reach;
        }

        // How far a must move, and along which unit direction, to stop overlapping b: the least overlap of the two
        // shapes' widths along the line between their inner boxes' closest points and along either box's axes
        // (exact for spheres, capsules and aligned boxes, near elsewhere).
        public static bool Penetration(PhysicsShape a, PhysicsShape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = Mathf.Infinity;
            if (!Overlap(a, b)) return false;
            Vector3 pa = a.c, pb = b.Core(pa);
            for (int i = 0; i < 16; i++) { pa = a.Core(pb); pb = b.Core(pa); }
            Vector3[] axes = { pa - pb, b.q * Vector3.right, b.q * Vector3.up, b.q * Vector3.forward, a.q * Vector3.right, a.q * Vector3.up, a.q * Vector3.forward };
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-10f) continue;
                Vector3 n = axis.normalized;
                float s = Vector3.Dot(a.c - b.c, n), depth = a.Extent(n) + b.Extent(n) - Mathf.Abs(s);
                if (depth < distance) { distance = depth; direction = s >= 0f ? n : -n; }
            }
            distance = Mathf.Max(0f, distance);
            return true;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float separation { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public struct PhysicsScene { }

    // A pair of touching shapes handed to ContactModifyEvent; friction changes are kept per contact.
    public struct ModifiableContactPair
    {
        // The friction arrays are shared by every copy of the pair, as the engine's native buffer is.
        readonly ContactPoint[] contacts;
        readonly float[] staticFriction, dynamicFriction;
        public ModifiableContactPair(int colliderInstanceID, int otherColliderInstanceID, int bodyInstanceID, int otherBodyInstanceID, ContactPoint[] contacts)
        {
            this.colliderInstanceID = colliderInstanceID; this.otherColliderInstanceID = otherColliderInstanceID;
            this.bodyInstanceID = bodyInstanceID; this.otherBodyInstanceID = otherBodyInstanceID;
            this.contacts = contacts; staticFriction = new float[contacts.Length]; dynamicFriction = new float[contacts.Length];
            for (int i = 0; i < contacts.Length; i++) staticFriction[i] = dynamicFriction[i] = Physics.Friction;
        }
        public int colliderInstanceID { get; }
        public int otherColliderInstanceID { get; }
        public int bodyInstanceID { get; }
        public int otherBodyInstanceID { get; }
        public int contactCount => contacts?.Length ?? 0;
        public Vector3 GetPoint(int i) => contacts[i].point;
        public Vector3 GetNormal(int i) => contacts[i].normal;
        public void SetStaticFriction(int i, float friction) => staticFriction[i] = friction;
        public void SetDynamicFriction(int i, float friction) => dynamicFriction[i] = friction;
        internal float GetDynamicFriction(int i) => dynamicFriction[i];
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEvent;
        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEventCCD;

        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(Pair(collider1, collider2));
        public static void SyncTransforms() { }

        const float Inf = Mathf.Infinity;
        const QueryTriggerInteraction G = QueryTriggerInteraction.UseGlobal;

        // --- queries: against the live, enabled colliders on the mask's layers ---
        static IEnumerable<(Collider collider, PhysicsShape shape)> Live(int layerMask, QueryTriggerInteraction q)
        {
            Collider.Made.RemoveAll(c => c.destroyed);
            foreach (Collider c in Collider.Made.ToArray())
            {
                // UseGlobal hits triggers, as the engine's queriesHitTriggers is on by default.
                if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0
                    || c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                PhysicsShape shape = c.Shape();
                if (!shape.Empty) yield return (c, shape);
            }
        }
        static PhysicsShape Point(Vector3 p) => new PhysicsShape(p, Quaternion.identity, Vector3.zero, 0f);
        static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius)
            => new PhysicsShape((a + b) * 0.5f, Quaternion.FromToRotation(Vector3.up, b - a), new Vector3(0f, (b - a).magnitude * 0.5f, 0f), radius);

        // Every collider that the shape meets moving along direction up to max, nearest first. For a shape
        // (not a ray) touching one at the start, startHits gives a hit at distance 0 (point zero, normal against
        // the motion), as the engine's Cast*All/NonAlloc do; otherwise that collider is not hit.
        internal static List<RaycastHit> Sweep(PhysicsShape query, Vector3 direction, float max, int layerMask, QueryTriggerInteraction q, bool startHits, Func<Collider, bool> allow = null)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            bool ray = query.Empty;
            foreach (var (c, shape) in Live(layerMask, q))
            {
                if (allow != null && !allow(c)) continue;
                if (!ray && startHits && PhysicsShape.Overlap(query, shape))
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = c });
                else if (shape.Grown(query).Ray(query.c, dir, max, out float t, out Vector3 normal))
                    hits.Add(new RaycastHit { point = ray ? query.c + dir * t : shape.Closest(query.c + dir * t), normal = normal, distance = t, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo) { hitInfo = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }
        static int Fill<T>(List<T> found, T[] results) { int n = Mathf.Min(found.Count, results.Length); found.CopyTo(0, results, 0, n); return n; }
        static List<Collider> Overlap(PhysicsShape query, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var (c, shape) in Live(layerMask, q)) if (PhysicsShape.Overlap(query, shape)) found.Add(c);
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => First(Sweep(Point(origin), direction, maxDistance, layerMask, q, false), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => Sweep(Point(origin), direction, maxDistance, layerMask, q, false).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => Fill(Sweep(Point(origin), direction, maxDistance, layerMask, q, false), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G) => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        // The casts below sweep a ray against each shape grown by the cast's (see PhysicsShape.Grown): near, not exact.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => First(Sweep(new PhysicsShape(origin, Quaternion.identity, Vector3.zero, radius), direction, maxDistance, layerMask, q, false), out hitInfo);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => Fill(Sweep(new PhysicsShape(origin, Quaternion.identity, Vector3.zero, radius), direction, maxDistance, layerMask, q, true), results);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => Fill(Sweep(Capsule(point1, point2, radius), direction, maxDistance, layerMask, q, true), results);
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => Fill(Sweep(new PhysicsShape(center, orientation, halfExtents, 0f), direction, maxDistance, layerMask, q, true), results);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = G)
            => Overlap(new PhysicsShape(position, Quaternion.identity, Vector3.zero, radius), layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = G)
            => Fill(Overlap(new PhysicsShape(position, Quaternion.identity, Vector3.zero, radius), layerMask, q), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = -1, QueryTriggerInteraction q = G)
            => Overlap(new PhysicsShape(center, orientation, halfExtents, 0f), layerMask, q).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = -1, QueryTriggerInteraction q = G)
            => Fill(Overlap(new PhysicsShape(center, orientation, halfExtents, 0f), layerMask, q), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = G)
            => Fill(Overlap(Capsule(point0, point1, radius), layerMask, q), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => Overlap(new PhysicsShape(position, Quaternion.identity, Vector3.zero, radius), layerMask, q).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = G)
            => Overlap(Capsule(start, end, radius), layerMask, q).Count > 0;
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            bool overlap = PhysicsShape.Penetration(Posed(colliderA, positionA, rotationA), Posed(colliderB, positionB, rotationB), out direction, out distance);
            if (!overlap) distance = 0f;
            return overlap;
        }
        // The collider's shape with its transform moved to the given pose.
        static PhysicsShape Posed(Collider collider, Vector3 position, Quaternion rotation)
        {
            PhysicsShape shape = collider.Shape();
            Quaternion back = Quaternion.Inverse(collider.transform.rotation);
            return new PhysicsShape(position + rotation * (back * (shape.c - collider.transform.position)), rotation * back * shape.q, shape.h, shape.r);
        }

        // --- the fixed step (EngineLoop runs it after FixedUpdate) ---
        internal const float Friction = 0.6f;
        // The pairs (collider, or a body without one, and the collider it touches) that touched at the last step.
        static HashSet<(int, int)> touching = new HashSet<(int, int)>();

        internal static void Simulate(float dt)
        {
            var contacts = new Dictionary<(int, int), (Rigidbody body, Collider own, Collider other, ContactPoint contact, Vector3 velocity)>();
            Rigidbody.Made.RemoveAll(b => b.destroyed);
            foreach (Rigidbody body in Rigidbody.Made.ToArray())
                if (!body.isKinematic && body.gameObject.activeInHierarchy) Move(body, dt, contacts);
            var now = new HashSet<(int, int)>();
            foreach (var pair in contacts)
            {
                now.Add(pair.Key);
                var (body, own, other, contact, velocity) = pair.Value;
                string message = touching.Contains(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Rigidbody otherBody = other.attachedRigidbody;
                Vector3 relative = (otherBody != null ? otherBody.linearVelocity : Vector3.zero) - velocity;
                Tell(message, body.gameObject, own?.gameObject, new Collision { collider = other, relativeVelocity = relative, contacts = new[] { contact } });
                // A body without a collider has none for the other side to be told of.
                if (own != null) Tell(message, other.gameObject, otherBody?.gameObject, new Collision
                {
                    collider = own, relativeVelocity = -relative,
                    contacts = new[] { new ContactPoint { point = contact.point, normal = -contact.normal, separation = contact.separation } }
                });
            }
            touching = now;
        }

        // The body's solid colliders, or a small ball resting on its origin when it has none.
        const float Ball = 0.1f;
        static List<(Collider own, PhysicsShape shape)> Shapes(Rigidbody body)
        {
            var shapes = new List<(Collider, PhysicsShape)>();
            foreach (Collider own in body.gameObject.GetComponentsInChildren<Collider>())
                if (own.enabled && !own.isTrigger && own.attachedRigidbody == body) shapes.Add((own, own.Shape()));
            if (shapes.Count == 0) shapes.Add((null, new PhysicsShape(body.position + Vector3.up * Ball, Quaternion.identity, Vector3.zero, Ball)));
            return shapes;
        }

        // One body's step: gravity, out of what it overlaps as it stands, then along its velocity to the first solid
        // collider on its way; each touch takes away the velocity into the surface and, by friction, some along it.
        static void Move(Rigidbody body, float dt, Dictionary<(int, int), (Rigidbody, Collider, Collider, ContactPoint, Vector3)> contacts)
        {
            Vector3 before = body.linearVelocity, v = before, start = body.position;
            if (body.useGravity) v += gravity * dt;
            v = Free(v, body.constraints);
            var shapes = Shapes(body);
            Func<Collider, bool> solid = c => c.attachedRigidbody != body && !shapes.Exists(s => s.own != null && GetIgnoreCollision(s.own, c));
            Func<Collider, bool> still = c => c.attachedRigidbody == null && solid(c);
            void Touch(Collider own, Collider other, Vector3 point, Vector3 normal, float separation)
            {
                var contact = new ContactPoint { point = point, normal = normal, separation = separation };
                v = Stop(v, normal, ContactFriction(body, own, other, contact));
                int key = own != null ? own.GetInstanceID() : body.GetInstanceID(), otherKey = other.GetInstanceID();
                if (!contacts.ContainsKey((otherKey, key)))
                    contacts[(key, otherKey)] = (body, own, other, contact, before);
            }
            PhysicsShape Now(PhysicsShape at) { at.c += body.position - start; return at; }

            foreach (var (own, at) in shapes)
                foreach (var (other, otherShape) in Live(-1, QueryTriggerInteraction.Ignore))
                    if (solid(other) && PhysicsShape.Penetration(Now(at), otherShape, out Vector3 normal, out float depth))
                    {
                        Vector3 push = Free(normal * depth, body.constraints);
                        // Out of another body, a push slides along the static colliders that the shape touches and stops
                        // at the first one on its way.
                        if (other.attachedRigidbody != null)
                        {
                            foreach (var (wall, wallShape) in Live(-1, QueryTriggerInteraction.Ignore))
                                if (still(wall) && PhysicsShape.Penetration(Now(at), wallShape, out Vector3 away, out _))
                                    push -= away * Mathf.Min(0f, Vector3.Dot(push, away));
                            foreach (RaycastHit hit in Sweep(Now(at), push, push.magnitude, -1, QueryTriggerInteraction.Ignore, false, still))
                                push = Vector3.ClampMagnitude(push, hit.distance);
                        }
                        body.position += push;
                        Touch(own, other, otherShape.Closest(Now(at).c), normal, -depth);
                    }

            Vector3 move = v * dt;
            float travel = move.magnitude;
            foreach (var (own, at) in shapes)
                foreach (RaycastHit hit in Sweep(Now(at), move, travel, -1, QueryTriggerInteraction.Ignore, false, solid))
                    if (hit.distance < travel && !Joint(Now(at), hit, move, travel))
                    { travel = hit.distance; Touch(own, hit.collider, hit.point, hit.normal, 0f); }
            if (travel > 0f) body.position += move.normalized * travel;
            body.linearVelocity = v;
        }

        // A side face whose top stands less than the contact offset (1 cm) above the moving shape's underside, as at
        // the joint of two level floors: the shape passes over it, and the next step lifts it out onto the top.
        static bool Joint(PhysicsShape shape, RaycastHit hit, Vector3 move, float travel)
        {
            if (hit.normal.y > 0.5f) return false;
            shape.c += Vector3.up * 0.01f;
            return !(hit.collider.Shape().Grown(shape).Ray(shape.c, move.normalized, travel, out float t, out _) && t < travel);
        }

        // The contact's friction: the default, or what ContactModifyEvent's handlers set when either collider asks
        // for modifiable contacts.
        static float ContactFriction(Rigidbody body, Collider own, Collider other, ContactPoint contact)
        {
            if (ContactModifyEvent == null || !(own != null && own.hasModifiableContacts || other.hasModifiableContacts)) return Friction;
            Rigidbody otherBody = other.attachedRigidbody;
            var pair = new ModifiableContactPair(own != null ? own.GetInstanceID() : 0, other.GetInstanceID(), body.GetInstanceID(),
                otherBody != null ? otherBody.GetInstanceID() : 0, new[] { contact });
            ContactModifyEvent(default, new NativeArray<ModifiableContactPair>(new[] { pair }));
            return pair.GetDynamicFriction(0);
        }

        static Vector3 Stop(Vector3 v, Vector3 normal, float friction)
        {
            float into = -Vector3.Dot(v, normal);
            if (into <= 0f) return v;
            Vector3 along = v + normal * into;
            return along - along.normalized * Mathf.Min(along.magnitude, friction * into);
        }

        static Vector3 Free(Vector3 v, RigidbodyConstraints frozen)
            => new Vector3((frozen & RigidbodyConstraints.FreezePositionX) != 0 ? 0f : v.x, (frozen & RigidbodyConstraints.FreezePositionY) != 0 ? 0f : v.y, (frozen & RigidbodyConstraints.FreezePositionZ) != 0 ? 0f : v.z);

        // A collision message goes to the scripts on the body's (or collider's) object and on its own collider's.
        static void Tell(string message, GameObject first, GameObject second, Collision collision)
        {
            foreach (GameObject target in second == null || second == first ? new[] { first } : new[] { first, second })
                foreach (MonoBehaviour mb in target.GetComponents<MonoBehaviour>())
                    if (mb.live && !mb.destroyed) Messages.Send(mb, message, collision);
        }
    }
}

namespace Unity.Collections
{
    // Stand-in for Unity.Collections.NativeArray<T>: a plain array with the members the mod reads.
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}
