// Stand-in for Unity (UnityEngine): colliders, rigidbodies and queries against them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Every collider answers the queries in world space; the shapes are in Physics.Shapes.cs.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // The world-space box round the collider.
        public Bounds bounds => WorldBounds();
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }
        internal virtual bool OverlapsBox(PhysicsBox box) => false;
        internal virtual Vector3 Closest(Vector3 p) => p;
        // Active, enabled and not destroyed.
        internal bool Live => this != null && enabled && gameObject.activeInHierarchy;
        internal Rigidbody Body => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal PhysicsBox World => PhysicsBox.Of(transform, center, size * 0.5f);
        internal override Bounds WorldBounds() => World.Aabb();
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => World.Ray(o, d, max, out t, out n);
        internal override bool OverlapsBox(PhysicsBox box) => World.Overlaps(box);
        internal override Vector3 Closest(Vector3 p) => World.Closest(p);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        void World(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
        internal override Bounds WorldBounds() { World(out Vector3 c, out float r); return new Bounds(c, Vector3.one * (2f * r)); }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            World(out Vector3 c, out float r);
            n = Vector3.zero;
            if (!PhysicsShapes.RaySphere(o, d, c, r, out t) || t > max) return false;
            n = (o + d * t - c).normalized;
            return true;
        }
        internal override bool OverlapsBox(PhysicsBox box) { World(out Vector3 c, out float r); return box.Distance(c) <= r; }
        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 c, out float r);
            Vector3 v = p - c;
            return v.magnitude <= r ? p : c + v.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z
        public int direction { get; set; } = 1;
        internal PhysicsCapsule World => PhysicsCapsule.Of(transform, center, radius, height, direction);
        internal override Bounds WorldBounds() => World.Aabb();
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => World.Ray(o, d, max, out t, out n);
        internal override bool OverlapsBox(PhysicsBox box) => World.Overlaps(box);
        internal override Vector3 Closest(Vector3 p) => World.Closest(p);
    }

    // The player's controller: an upright capsule.
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal PhysicsCapsule World => PhysicsCapsule.Of(transform, center, radius, height, 1);
        internal override Bounds WorldBounds() => World.Aabb();
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => World.Ray(o, d, max, out t, out n);
        internal override bool OverlapsBox(PhysicsBox box) => World.Overlaps(box);
        internal override Vector3 Closest(Vector3 p) => World.Closest(p);
    }

    // As in Unity, the shape is taken from the mesh when sharedMesh is set; later edits of the mesh need a new set.
    public class MeshCollider : Collider
    {
        Mesh _mesh;
        internal Vector3[] _verts;
        internal int[] _tris;
        // The world-space vertices for the transform they were made at.
        internal Vector3[] _world;
        internal Bounds _worldBox;
        internal Vector3 _atPos, _atScale;
        internal Quaternion _atRot;
        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value; _world = null;
                bool ok = value != null && value.isReadable;
                _verts = ok ? value.vertices : null;
                _tris = ok ? value.triangles : null;
            }
        }
        public bool convex { get; set; }
        internal override Bounds WorldBounds() => PhysicsShapes.MeshBounds(this);
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => PhysicsShapes.MeshRay(this, o, d, max, out t, out n);
        internal override bool OverlapsBox(PhysicsBox box) => PhysicsShapes.MeshOverlaps(this, box);
        internal override Vector3 Closest(Vector3 p) => PhysicsShapes.MeshClosest(this, p);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        // A body that does not detect collisions gives no trigger messages.
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// Does nothing here because every query reads the colliders' transforms at the moment it
        /// runs. Unity's call instead pushes transform changes made since the last physics step
        /// into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        // No layer pair is set to ignore the other here.
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // Only Ignore leaves triggers out, so UseGlobal acts as Collide in this stub. In
                // Unity, UseGlobal follows Physics.queriesHitTriggers.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                list.Add(c);
            }
            return list;
        }

        // One hit per collider (its nearest), nearest first. A ray that starts inside a solid does not hit it.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits.ToArray();
            Vector3 d = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.RayHit(origin, d, maxDistance, out float t, out Vector3 n) && t >= 0f && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            // Sorting by distance is this stub's own doing: Unity's RaycastAll returns its hits in
            // no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = PhysicsBox.Of(center, halfExtents, orientation);
            Bounds aabb = box.Aabb();
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.WorldBounds().Intersects(aabb) && c.OverlapsBox(box)) found.Add(c);
            return found.ToArray();
        }

        // The trigger pairs that overlapped at the last update.
        static readonly HashSet<(Collider, Collider)> _inside = new HashSet<(Collider, Collider)>();

        // Called by the frame loop (EngineLoop) once a frame, after LateUpdate: sends OnTriggerEnter/OnTriggerExit.
        // A pair meets when one is a trigger and one has a rigidbody (or is a character controller), and the
        // trigger's shape overlaps the other's bounds. A pair that ends because a collider is gone or switched
        // off sends nothing, as in Unity.
        internal static void UpdateTriggers()
        {
            var live = new List<Collider>();
            var bodies = new Dictionary<Collider, Rigidbody>();
            var boxes = new Dictionary<Collider, Bounds>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.Live) continue;
                Rigidbody rb = c.Body;
                if (rb != null && !rb.detectCollisions) continue;
                live.Add(c); bodies[c] = rb;
            }
            Func<Collider, Bounds> bb = c => boxes.TryGetValue(c, out Bounds b) ? b : (boxes[c] = c.WorldBounds());
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider t in live)
            {
                if (!t.isTrigger) continue;
                foreach (Collider o in live)
                {
                    if (o == t || now.Contains((o, t))) continue;
                    Rigidbody rt = bodies[t], ro = bodies[o];
                    bool tMoves = rt != null || t is CharacterController, oMoves = ro != null || o is CharacterController;
                    if (!tMoves && !oMoves) continue;
                    if ((rt != null && rt == ro) || t.gameObject == o.gameObject) continue;
                    Bounds bt = bb(t), bo = bb(o);
                    if (!bt.Intersects(bo) || !t.OverlapsBox(PhysicsBox.Of(bo.center, bo.extents, Quaternion.identity))) continue;
                    if (o.isTrigger && !o.OverlapsBox(PhysicsBox.Of(bt.center, bt.extents, Quaternion.identity))) continue;
                    now.Add((t, o));
                }
            }
            var entered = new List<(Collider, Collider)>();
            foreach (var p in now)
                if (!_inside.Contains(p) && !_inside.Contains((p.Item2, p.Item1))) entered.Add(p);
            var left = new List<(Collider, Collider)>();
            foreach (var p in _inside)
                if (!now.Contains(p) && !now.Contains((p.Item2, p.Item1)) && p.Item1.Live && p.Item2.Live) left.Add(p);
            _inside.Clear();
            _inside.UnionWith(now);
            // Only enter and exit messages are sent, and no OnTriggerStay goes out while a pair
            // stays in _inside. Unity, by contrast, sends OnTriggerStay each physics step for
            // every pair that still overlaps.
            foreach (var p in entered) { Send(p.Item1, p.Item2, "OnTriggerEnter"); Send(p.Item2, p.Item1, "OnTriggerEnter"); }
            foreach (var p in left) { Send(p.Item1, p.Item2, "OnTriggerExit"); Send(p.Item2, p.Item1, "OnTriggerExit"); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> _handlers = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Handler(Type type, string name)
        {
            if (_handlers.TryGetValue((type, name), out MethodInfo m)) return m;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(F))
                {
                    if (mi.Name != name) continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(typeof(Collider)))) { m = mi; break; }
                }
            return _handlers[(type, name)] = m;
        }

        // The message goes to every MonoBehaviour (switched off ones too, as in Unity) on the collider's object
        // and, when different, on its rigidbody's object.
        static void Send(Collider to, Collider other, string name)
        {
            if (to == null || other == null) return;
            var targets = new List<GameObject> { to.gameObject };
            Rigidbody rb = to.Body;
            if (rb != null && rb.gameObject != to.gameObject) targets.Add(rb.gameObject);
            foreach (GameObject go in targets)
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                {
                    if (mb == null) continue;
                    MethodInfo m = Handler(mb.GetType(), name);
                    if (m == null) continue;
                    try { m.Invoke(mb, m.GetParameters().Length == 0 ? null : new object[] { other }); }
                    catch (TargetInvocationException e) { Console.Error.WriteLine(name + ": " + (e.InnerException ?? e)); }
                }
        }
    }
}
