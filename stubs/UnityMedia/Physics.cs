// Stand-in for UnityEngine's physics (Unity engine): colliders with world bounds, ray/sphere casts and overlaps against the colliders the world holds, a rigidbody that falls and stops on them, joints as holders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine's physics. Queries go through Physics.Cast: it takes every enabled
    /// collider that passes the layer mask and trigger rule, asks each for its entry distance along
    /// a unit direction, and sorts the hits nearest first. Raycasts, linecasts, sphere casts and
    /// the rigidbody's per-frame step are all built on it. CharacterController uses a short
    /// downward raycast to decide whether it is grounded.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // A ray (unit direction) that starts outside the shape grown by radius: distance and surface normal where it enters.
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            // Boxes are tested as their world axis-aligned bounds, grown by the radius along each
            // axis. A rotated box is therefore hit as the larger box that encloses it, and a
            // sphere cast meets square corners. Unity tests the oriented shape with rounded edges.
            var b = bounds;
            b.extents += Vector3.one * radius;
            Vector3 min = b.min, max = b.max;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            t = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), lo = Axis(min, i), hi = Axis(max, i);
                if (Math.Abs(di) < 1e-8f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (near < 0f) return false;
            t = near;
            float s = Axis(d, axis) > 0f ? -1f : 1f;
            normal = axis == 0 ? new Vector3(s, 0f, 0f) : axis == 1 ? new Vector3(0f, s, 0f) : new Vector3(0f, 0f, s);
            return true;
        }

        internal virtual bool Overlaps(Vector3 p, float radius) => (bounds.ClosestPoint(p) - p).sqrMagnitude <= radius * radius;

        static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        internal static Vector3 AbsScale(Transform t) { var s = t.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var t = transform;
                var b = new Bounds(t.TransformPoint(center), Vector3.zero);
                Vector3 h = size * 0.5f;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        float WorldRadius { get { var s = AbsScale(transform); return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center), m = o - c;
            float r = WorldRadius + radius, b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r;
            t = 0f;
            normal = Vector3.zero;
            if (k < 0f || b > 0f || b * b - k < 0f) return false;
            t = -b - (float)Math.Sqrt(b * b - k);
            normal = (o + d * t - c).normalized;
            return true;
        }

        internal override bool Overlaps(Vector3 p, float radius)
        {
            float r = WorldRadius + radius;
            return (transform.TransformPoint(center) - p).sqrMagnitude <= r * r;
        }
    }

    // The player's body: moved by Move, grounded when a collider lies just under its feet.
    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }

        public override Bounds bounds
        {
            get { var s = AbsScale(transform); return new Bounds(transform.TransformPoint(center), new Vector3(2f * radius * s.x, height * s.y, 2f * radius * s.z)); }
        }

        public CollisionFlags Move(Vector3 motion)
        {
            // The motion is applied in full with no collision, so the controller passes through
            // walls, and only Below or None is ever returned. Unity's Move slides along colliders,
            // stops against them, and can also report Sides and Above.
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            var feet = new Vector3(transform.position.x, bounds.min.y + 0.05f, transform.position.z);
            isGrounded = Physics.Raycast(feet, Vector3.down, 0.15f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    public class Rigidbody : Component
    {
        Vector3 _velocity;
        bool _sleeping;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 angularVelocity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 velocity { get => _velocity; set { _velocity = value; _sleeping = false; } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public bool IsSleeping() => _sleeping;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity = _velocity + Change(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += Change(torque, mode);

        Vector3 Change(Vector3 v, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return v * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return v * Time.fixedDeltaTime;
                case ForceMode.Impulse: return v / mass;
                default: return v;
            }
        }

        // One step per frame: gravity, then the move, stopping (and sleeping) at the first collider in the way.
        void Update()
        {
            // This steps once per rendered frame with deltaTime, where Unity uses fixed steps. On
            // its first hit the body stops dead and sleeps until its velocity is set, instead of
            // bouncing or sliding. angularVelocity and angularDrag are stored but never turn the
            // body.
            if (isKinematic || _sleeping) return;
            float dt = Time.deltaTime;
            if (useGravity) _velocity += Physics.gravity * dt;
            Vector3 step = _velocity * dt;
            float d = step.magnitude;
            if (d < 1e-7f)
            {
                _sleeping = !useGravity;
                return;
            }
            Vector3 from = transform.position;
            foreach (var hit in Physics.Cast(from, step / d, 0f, d, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.attachedRigidbody == this) continue;
                transform.position = hit.point + hit.normal * 0.001f;
                _velocity = Vector3.zero;
                _sleeping = true;
                return;
            }
            transform.position = from + step;
        }
    }

    public struct JointLimits
    {
        public float min { get; set; }
        public float max { get; set; }
    }

    public struct JointSpring
    {
        public float spring, damper, targetPosition;
    }

    /// <summary>
    /// Joints here only hold their settings. Nothing ties a body to connectedBody or enforces
    /// limits or springs, as Unity's joints do.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
    }

    public class HingeJoint : Joint
    {
        public bool useLimits { get; set; }
        public JointLimits limits { get; set; }
        public bool useSpring { get; set; }
        public JointSpring spring { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastNonAlloc(ray.origin, 0f, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            // The results come out sorted nearest first. Unity's non-allocating queries promise no
            // order.
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n == results.Length) break;
                if (c.Overlaps(position, radius)) results[n++] = c;
            }
            return n;
        }

        // Hits of the enabled colliders of active objects, nearest first.
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-8f) return hits;
            Vector3 d = direction / len;
            foreach (var c in Colliders(layerMask, q))
                if (c.Cast(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }
    }
}
