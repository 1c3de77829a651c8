// Stand-in for Unity's Physics queries (UnityEngine): exact rays, sphere and capsule casts and overlap checks
// against the live box, sphere, capsule and mesh-bounds colliders, with layer masks and triggers. The world
// (PhysicsWorld) keeps the colliders, the layer collision matrix and the per-frame step.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Queries see transforms as of the last sync: each frame, and here.</summary>
        public static void SyncTransforms() => PhysicsWorld.Sync();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => PhysicsWorld.SetIgnore(layer1, layer2, ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            return PhysicsWorld.Raycast(origin, direction.normalized, maxDistance, c => PhysicsWorld.Passes(c, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every hit along the ray, nearest first, up to the array's length.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || direction.sqrMagnitude < 1e-12f) return 0;
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in PhysicsWorld.Colliders)
            {
                if (!c.TryGetShape(out var s, out var box) || !PhysicsWorld.Slab(box, origin, direction, out float tIn, out _) || tIn > maxDistance + 1e-4f) continue;
                if (!PhysicsWorld.Passes(c, layerMask, queryTriggerInteraction)) continue;
                if (s.Raycast(origin, direction, maxDistance, out float d, out var n)) hits.Add(new RaycastHit(c, origin + direction * d, n, d));
            }
            // Sorted nearest first here, while Unity leaves the order of these results undefined.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            float len = d.magnitude;
            return len > 1e-6f && Raycast(start, d / len, out _, len, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(origin, origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            direction = direction.normalized;
            return PhysicsWorld.Sweep(point1, point2, radius, direction, maxDistance, 0f, null,
                c => PhysicsWorld.Passes(c, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Bounds((start + end) * 0.5f, Abs(end - start));
            query.Expand(radius * 2f);
            foreach (var c in PhysicsWorld.Colliders)
            {
                if (!c.TryGetShape(out var s, out var box) || !box.Intersects(query)) continue;
                if (!PhysicsWorld.Passes(c, layerMask, queryTriggerInteraction)) continue;
                if (s.SegmentDistance(start, end, out _, out _) <= radius) return true;
            }
            return false;
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The physics scene of the stand-in: colliders, bodies, the layer matrix and the frame step.</summary>
    internal static class PhysicsWorld
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        /// <summary>
        /// Gravity is fixed here. Unity's Physics.gravity has this default but can be set, and this
        /// stub gives no way to change it.
        /// </summary>
        internal static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly bool[,] _ignore = new bool[32, 32];
        private static bool _hooked;

        /// <summary>Bumped on every sync: collider shapes are re-read from their transforms after it.</summary>
        internal static int Epoch { get; private set; }

        internal static void Sync() => Epoch++;

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Engine.FixedUpdate += Step;
        }

        internal static void Add(Collider c) { Hook(); Colliders.Add(c); }
        internal static void Remove(Collider c) => Colliders.Remove(c);
        internal static void Add(Rigidbody b) { Hook(); Bodies.Add(b); }
        internal static void Remove(Rigidbody b) => Bodies.Remove(b);

        internal static void SetIgnore(int a, int b, bool ignore)
        {
            if (a < 0 || a > 31 || b < 0 || b > 31) return;
            _ignore[a, b] = _ignore[b, a] = ignore;
        }

        internal static bool Ignores(int a, int b) => _ignore[a & 31, b & 31];

        internal static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Usable || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
            // UseGlobal follows Unity's default queriesHitTriggers = true.
            return !c.isTrigger || q != QueryTriggerInteraction.Ignore;
        }

        /// <summary>Physics' part of the frame: sync transforms, move the bodies, sync again.</summary>
        private static void Step()
        {
            Sync();
            float dt = Time.deltaTime;
            if (dt > 0f && Bodies.Count > 0)
            {
                int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.02f), 1, 8);
                for (int i = 0; i < steps; i++)
                {
                    foreach (var body in Bodies.ToArray()) body.Simulate(dt / steps);
                }
                Sync();
            }
        }

        /// <summary>The nearest hit of a ray (unit direction) on the colliders that pass the filter.</summary>
        internal static bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, Func<Collider, bool> filter, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (var c in Colliders)
            {
                if (!c.TryGetShape(out var s, out var box) || !Slab(box, origin, dir, out float tIn, out _) || tIn > maxDistance + 1e-4f) continue;
                if (any && tIn > hit.distance + 1e-4f || !filter(c)) continue;
                if (s.Raycast(origin, dir, maxDistance, out float d, out var n) && (!any || d < hit.distance))
                {
                    hit = new RaycastHit(c, origin + dir * d, n, d);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>The nearest first contact of a swept sphere or capsule (see Shape.Sweep) against the
        /// colliders that pass the filter.</summary>
        internal static bool Sweep(Vector3 p0, Vector3 p1, float radius, Vector3 dir, float maxDistance, float contactOffset,
            Collider self, Func<Collider, bool> filter, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            Vector3 mid = (p0 + p1) * 0.5f, half = Physics.Abs(p1 - p0) * 0.5f + Vector3.one * (radius + contactOffset);
            foreach (var c in Colliders)
            {
                if (c == self || !c.TryGetShape(out var s, out var box)) continue;
                // Broad phase: the query's box swept against the collider's box bounds the search.
                box.extents += half + Vector3.one * 1e-3f;
                if (!Slab(box, mid, dir, out float tIn, out float tOut) || tIn > maxDistance || (any && tIn > hit.distance + 1e-4f)) continue;
                if (!filter(c)) continue;
                float limit = Math.Min(maxDistance, tOut);
                if (limit < 0f) continue;
                if (!s.Sweep(p0, p1, radius, dir, limit, contactOffset, out float d, out var point, out var normal)) continue;
                if (!any || d < hit.distance)
                {
                    hit = new RaycastHit(c, point, normal, d);
                    any = true;
                }
            }
            return any;
        }

        internal static bool Slab(Bounds box, Vector3 o, Vector3 d, out float tIn, out float tOut)
        {
            tIn = float.NegativeInfinity;
            tOut = float.PositiveInfinity;
            Vector3 c = box.center, e = box.extents;
            return Axis(o.x, d.x, c.x - e.x, c.x + e.x, ref tIn, ref tOut) && Axis(o.y, d.y, c.y - e.y, c.y + e.y, ref tIn, ref tOut)
                && Axis(o.z, d.z, c.z - e.z, c.z + e.z, ref tIn, ref tOut) && tOut >= 0f;
        }

        private static bool Axis(float o, float d, float lo, float hi, ref float tIn, ref float tOut)
        {
            if (Math.Abs(d) < 1e-12f) return o >= lo && o <= hi;
            float inv = 1f / d, t1 = (lo - o) * inv, t2 = (hi - o) * inv;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tIn) tIn = t1;
            if (t2 < tOut) tOut = t2;
            return tIn <= tOut;
        }
    }
}
