// Stand-in for the collision geometry behind Unity's physics (UnityEngine): exact ray, distance and
// sweep tests for oriented boxes, spheres and capsules in world space.
using System;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Only boxes, spheres and capsules are modelled, while Unity's physics also handles mesh and
    /// terrain colliders.
    /// </summary>
    internal enum ShapeKind { Box, Sphere, Capsule }

    /// <summary>One collider's shape in world space: a box (center, rotation, half size), a sphere
    /// (center, radius) or a capsule (segment a-b, radius).</summary>
    internal struct Shape
    {
        public ShapeKind kind;
        public Vector3 center, a, b, extents;
        public Quaternion rotation, inverse;
        public float radius;

        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 extents) => new Shape
        {
            kind = ShapeKind.Box, center = center, rotation = rotation, inverse = Quaternion.Inverse(rotation),
            extents = new Vector3(Math.Abs(extents.x), Math.Abs(extents.y), Math.Abs(extents.z)),
        };

        public static Shape Sphere(Vector3 center, float radius) => new Shape
        {
            kind = ShapeKind.Sphere, center = center, a = center, b = center, radius = radius,
            rotation = Quaternion.identity, inverse = Quaternion.identity,
        };

        public static Shape Capsule(Vector3 a, Vector3 b, float radius) => new Shape
        {
            kind = ShapeKind.Capsule, center = (a + b) * 0.5f, a = a, b = b, radius = radius,
            rotation = Quaternion.identity, inverse = Quaternion.identity,
        };

        public Bounds Bounds
        {
            get
            {
                switch (kind)
                {
                    case ShapeKind.Box:
                        Vector3 r = rotation * Vector3.right, u = rotation * Vector3.up, f = rotation * Vector3.forward;
                        var half = new Vector3(
                            Math.Abs(r.x) * extents.x + Math.Abs(u.x) * extents.y + Math.Abs(f.x) * extents.z,
                            Math.Abs(r.y) * extents.x + Math.Abs(u.y) * extents.y + Math.Abs(f.y) * extents.z,
                            Math.Abs(r.z) * extents.x + Math.Abs(u.z) * extents.y + Math.Abs(f.z) * extents.z);
                        return new Bounds(center, half * 2f);
                    default:
                        var bounds = new Bounds(a, Vector3.zero);
                        bounds.Encapsulate(b);
                        bounds.Expand(radius * 2f);
                        return bounds;
                }
            }
        }

        // ---- rays ----

        /// <summary>First entry of a ray (unit direction) into the shape within maxDistance. A ray that
        /// starts inside the shape does not hit it, as in Unity.</summary>
        public bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            switch (kind)
            {
                case ShapeKind.Box: return RayBox(origin, dir, maxDistance, out distance, out normal);
                case ShapeKind.Sphere: return RaySphere(center, radius, origin, dir, maxDistance, out distance, out normal);
                default: return RayCapsule(origin, dir, maxDistance, out distance, out normal);
            }
        }

        private bool RayBox(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 o = inverse * (origin - center), d = inverse * dir;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float e = extents[i];
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -e || o[i] > e) return false;
                    continue;
                }
                float t1 = (-e - o[i]) / d[i], t2 = (e - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tEnter) { tEnter = t1; axis = i; }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            if (axis < 0 || tEnter < 0f || tEnter > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            distance = tEnter;
            normal = rotation * n;
            return true;
        }

        private static bool RaySphere(Vector3 c, float r, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 oc = origin - c;
            float bq = Vector3.Dot(oc, dir), cq = Vector3.Dot(oc, oc) - r * r;
            if (cq < 0f) return false;
            float disc = bq * bq - cq;
            if (disc < 0f) return false;
            float t = -bq - MathF.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            normal = (origin + dir * t - c) / Math.Max(r, 1e-12f);
            return true;
        }

        private bool RayCapsule(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if ((ClosestOnSegment(a, b, origin) - origin).sqrMagnitude < radius * radius) return false;
            float best = float.PositiveInfinity;
            if (RaySphere(a, radius, origin, dir, maxDistance, out float t, out _)) best = t;
            if (RaySphere(b, radius, origin, dir, maxDistance, out t, out _) && t < best) best = t;
            Vector3 ba = b - a, oa = origin - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa);
                float qa = baba - bard * bard;
                if (qa > 1e-12f)
                {
                    float qb = baba * Vector3.Dot(dir, oa) - baoa * bard;
                    float qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - radius * radius * baba;
                    float h = qb * qb - qa * qc;
                    if (h >= 0f)
                    {
                        t = (-qb - MathF.Sqrt(h)) / qa;
                        float y = baoa + t * bard;
                        if (t >= 0f && t <= maxDistance && y > 0f && y < baba && t < best) best = t;
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            Vector3 p = origin + dir * best;
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        // ---- distances ----

        /// <summary>Closest point of the solid shape to p (p itself when inside) and the distance (0 inside).</summary>
        public float PointDistance(Vector3 p, out Vector3 closest)
        {
            switch (kind)
            {
                case ShapeKind.Box:
                    Vector3 l = inverse * (p - center);
                    var c = new Vector3(Clamp(l.x, extents.x), Clamp(l.y, extents.y), Clamp(l.z, extents.z));
                    closest = center + rotation * c;
                    return (l - c).magnitude;
                default:
                    Vector3 s = kind == ShapeKind.Sphere ? center : ClosestOnSegment(a, b, p);
                    Vector3 d = p - s;
                    float m = d.magnitude;
                    if (m <= radius) { closest = p; return 0f; }
                    closest = s + d * (radius / m);
                    return m - radius;
            }
        }

        /// <summary>Signed distance of p to the surface (negative inside) and the outward direction there.</summary>
        public float SignedDistance(Vector3 p, out Vector3 normal)
        {
            switch (kind)
            {
                case ShapeKind.Box:
                    Vector3 l = inverse * (p - center);
                    Vector3 q = new Vector3(Math.Abs(l.x) - extents.x, Math.Abs(l.y) - extents.y, Math.Abs(l.z) - extents.z);
                    if (q.x > 0f || q.y > 0f || q.z > 0f)
                    {
                        var c = new Vector3(Clamp(l.x, extents.x), Clamp(l.y, extents.y), Clamp(l.z, extents.z));
                        Vector3 d = l - c;
                        float m = d.magnitude;
                        normal = rotation * (d / m);
                        return m;
                    }
                    int axis = q.x > q.y ? (q.x > q.z ? 0 : 2) : (q.y > q.z ? 1 : 2);
                    var n = Vector3.zero;
                    n[axis] = l[axis] >= 0f ? 1f : -1f;
                    normal = rotation * n;
                    return q[axis];
                default:
                    Vector3 s = kind == ShapeKind.Sphere ? center : ClosestOnSegment(a, b, p);
                    Vector3 dd = p - s;
                    float mm = dd.magnitude;
                    normal = mm > 1e-9f ? dd / mm : Vector3.up;
                    return mm - radius;
            }
        }

        /// <summary>Distance from a segment (a point when p0 == p1) to the solid shape, with the closest
        /// points on the segment and on the shape.</summary>
        public float SegmentDistance(Vector3 p0, Vector3 p1, out Vector3 onSegment, out Vector3 onShape)
        {
            if (kind != ShapeKind.Box)
            {
                Vector3 axisPoint;
                if (kind == ShapeKind.Sphere) { onSegment = ClosestOnSegment(p0, p1, center); axisPoint = center; }
                else SegmentSegment(p0, p1, a, b, out onSegment, out axisPoint);
                Vector3 d = onSegment - axisPoint;
                float m = d.magnitude;
                if (m <= radius) { onShape = onSegment; return 0f; }
                onShape = axisPoint + d * (radius / m);
                return m - radius;
            }
            if ((p1 - p0).sqrMagnitude < 1e-12f)
            {
                onSegment = p0;
                return PointDistance(p0, out onShape);
            }
            if (AxisSegment(p0, p1, out onSegment, out onShape, out float exact)) return exact;
            // Distance to a convex set is convex along the segment.
            var self = this;
            onSegment = Vector3.LerpUnclamped(p0, p1, MinAlong(p0, p1, p => self.PointDistance(p, out _)));
            return PointDistance(onSegment, out onShape);
        }

        /// <summary>Where along p0..p1 (0..1) a function that is convex along the segment is least:
        /// golden-section search, then the ends if they are lower.</summary>
        private static float MinAlong(Vector3 p0, Vector3 p1, Func<Vector3, float> f)
        {
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = f(Vector3.LerpUnclamped(p0, p1, x1)), f2 = f(Vector3.LerpUnclamped(p0, p1, x2));
            for (int i = 0; i < 32; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(Vector3.LerpUnclamped(p0, p1, x1)); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(Vector3.LerpUnclamped(p0, p1, x2)); }
            }
            float best = 0.5f * (lo + hi);
            float f0 = f(p0), fe = f(p1), fb = f(Vector3.LerpUnclamped(p0, p1, best));
            if (f0 <= fb && f0 <= fe) return 0f;
            return fe <= fb ? 1f : best;
        }

        /// <summary>Exact box distance of a segment that runs along one of the box's axes (an upright capsule
        /// against a box turned about y, the common case).</summary>
        private bool AxisSegment(Vector3 p0, Vector3 p1, out Vector3 onSegment, out Vector3 onShape, out float distance)
        {
            onSegment = onShape = Vector3.zero;
            distance = 0f;
            Vector3 l0 = inverse * (p0 - center), l1 = inverse * (p1 - center), d = l1 - l0;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) <= 1e-6f) continue;
                if (axis >= 0) return false;
                axis = i;
            }
            if (axis < 0) return false;
            float lo = Math.Min(l0[axis], l1[axis]), hi = Math.Max(l0[axis], l1[axis]), e = extents[axis];
            // The segment's point nearest the box's slab along the axis.
            float along = hi < -e ? hi : lo > e ? lo : Mathf.Clamp(0f, Math.Max(lo, -e), Math.Min(hi, e));
            Vector3 l = l0;
            l[axis] = along;
            var c = new Vector3(Clamp(l.x, extents.x), Clamp(l.y, extents.y), Clamp(l.z, extents.z));
            onSegment = center + rotation * l;
            onShape = center + rotation * c;
            distance = (l - c).magnitude;
            return true;
        }

        /// <summary>Signed distance from a segment to the shape (negative when it dips inside) and the
        /// outward direction at the deepest (or nearest) point.</summary>
        public float SegmentSignedDistance(Vector3 p0, Vector3 p1, out Vector3 normal, out Vector3 onSegment)
        {
            if (kind != ShapeKind.Box)
            {
                Vector3 axisPoint;
                if (kind == ShapeKind.Sphere) { onSegment = ClosestOnSegment(p0, p1, center); axisPoint = center; }
                else SegmentSegment(p0, p1, a, b, out onSegment, out axisPoint);
                Vector3 d = onSegment - axisPoint;
                float m = d.magnitude;
                normal = m > 1e-9f ? d / m : Vector3.up;
                return m - radius;
            }
            var self = this;
            onSegment = Vector3.LerpUnclamped(p0, p1, MinAlong(p0, p1, p => self.SignedDistance(p, out _)));
            return SignedDistance(onSegment, out normal);
        }

        // ---- sweeps ----

        /// <summary>
        /// Sweeps a sphere (p0 == p1) or capsule of the given radius along dir (unit) up to maxDistance.
        /// The distance between two convex shapes is convex in the travel, so the first contact is the
        /// first root, found by a minimum search and bisection. A query that starts overlapping the
        /// shape misses it, as Unity's casts do; with contactOffset > 0 (character controller) a start
        /// within that band counts as a contact at 0 when moving into the surface.
        /// </summary>
        public bool Sweep(Vector3 p0, Vector3 p1, float r, Vector3 dir, float maxDistance, float contactOffset,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            float f0 = Gap(p0, p1, r, dir, 0f, out var s0, out var h0);
            if (contactOffset <= 0f)
            {
                if (f0 <= 0f) return false;
            }
            else
            {
                if (f0 <= -contactOffset) return false;
                if (f0 < contactOffset)
                {
                    normal = Direction(s0, h0);
                    if (Vector3.Dot(normal, dir) >= -1e-4f) return false;
                    point = h0;
                    return true;
                }
            }
            float target = Math.Max(contactOffset, 0f);
            float lo = 0f, hi;
            if (Gap(p0, p1, r, dir, maxDistance, out _, out _) <= target) hi = maxDistance;
            else
            {
                // No contact at the end: the gap's minimum decides, and its left side holds the root.
                float a0 = 0f, b0 = maxDistance, found = -1f;
                const float g = 0.618034f;
                float x1 = b0 - g * (b0 - a0), x2 = a0 + g * (b0 - a0);
                float g1 = Gap(p0, p1, r, dir, x1, out _, out _), g2 = Gap(p0, p1, r, dir, x2, out _, out _);
                for (int i = 0; i < 40 && found < 0f; i++)
                {
                    if (g1 <= target) found = x1;
                    else if (g2 <= target) found = x2;
                    else if (g1 <= g2) { b0 = x2; x2 = x1; g2 = g1; x1 = b0 - g * (b0 - a0); g1 = Gap(p0, p1, r, dir, x1, out _, out _); }
                    else { a0 = x1; x1 = x2; g1 = g2; x2 = a0 + g * (b0 - a0); g2 = Gap(p0, p1, r, dir, x2, out _, out _); }
                }
                if (found < 0f) return false;
                hi = found;
            }
            for (int i = 0; i < 40 && hi - lo > 1e-6f; i++)
            {
                float mid = 0.5f * (lo + hi);
                if (Gap(p0, p1, r, dir, mid, out _, out _) > target) lo = mid; else hi = mid;
            }
            Gap(p0, p1, r, dir, lo, out var s, out var h);
            distance = lo;
            point = h;
            normal = Direction(s, h);
            // A true first contact closes the gap; a tangent one (moving along the surface) is no contact.
            return Vector3.Dot(normal, dir) < -1e-4f;
        }

        private float Gap(Vector3 p0, Vector3 p1, float r, Vector3 dir, float t, out Vector3 onSegment, out Vector3 onShape) =>
            SegmentDistance(p0 + dir * t, p1 + dir * t, out onSegment, out onShape) - r;

        private Vector3 Direction(Vector3 onSegment, Vector3 onShape)
        {
            Vector3 d = onSegment - onShape;
            if (d.sqrMagnitude > 1e-14f) return d.normalized;
            SignedDistance(onSegment, out var n);
            return n;
        }

        /// <summary>Whether the shape overlaps an axis-aligned box (exact separating-axis test for boxes).</summary>
        public bool OverlapsAabb(Vector3 min, Vector3 max)
        {
            Vector3 c = (min + max) * 0.5f, e = (max - min) * 0.5f;
            if (kind != ShapeKind.Box)
            {
                var box = Box(c, Quaternion.identity, e);
                return box.SegmentDistance(a, b, out _, out _) <= radius;
            }
            Vector3 ax0 = rotation * Vector3.right, ax1 = rotation * Vector3.up, ax2 = rotation * Vector3.forward;
            Vector3[] axes = { ax0, ax1, ax2 };
            Vector3 t = center - c;
            for (int i = 0; i < 3; i++)
            {
                var n = Vector3.zero;
                n[i] = 1f;
                if (Separated(n, t, e, axes)) return false;
                if (Separated(axes[i], t, e, axes)) return false;
                for (int j = 0; j < 3; j++)
                {
                    Vector3 cross = Vector3.Cross(n, axes[j]);
                    if (cross.sqrMagnitude > 1e-10f && Separated(cross, t, e, axes)) return false;
                }
            }
            return true;
        }

        private bool Separated(Vector3 axis, Vector3 t, Vector3 e, Vector3[] axes)
        {
            float ra = Math.Abs(axis.x) * e.x + Math.Abs(axis.y) * e.y + Math.Abs(axis.z) * e.z;
            float rb = Math.Abs(Vector3.Dot(axis, axes[0])) * extents.x + Math.Abs(Vector3.Dot(axis, axes[1])) * extents.y
                + Math.Abs(Vector3.Dot(axis, axes[2])) * extents.z;
            return Math.Abs(Vector3.Dot(t, axis)) > ra + rb + 1e-6f;
        }

        /// <summary>Where a vertical line at (x, z) enters the shape from above and leaves it below, with the
        /// surface normal at the top. False when the line misses.</summary>
        public bool VerticalSpan(float x, float z, float top, out float hi, out float lo, out Vector3 normal)
        {
            hi = lo = 0f;
            normal = Vector3.up;
            var origin = new Vector3(x, top, z);
            float far = top - Bounds.min.y + 1f;
            if (!Raycast(origin, Vector3.down, far, out float tIn, out normal)) return false;
            var below = new Vector3(x, top - far, z);
            if (!Raycast(below, Vector3.up, far, out float tOut, out _)) return false;
            hi = top - tIn;
            lo = top - far + tOut;
            return true;
        }

        // ---- helpers ----

        private static float Clamp(float v, float e) => v < -e ? -e : (v > e ? e : v);

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f) return a;
            float t = Vector3.Dot(p - a, ab) / len;
            return a + ab * (t < 0f ? 0f : (t > 1f ? 1f : t));
        }

        /// <summary>Closest points of two segments (Ericson's method).</summary>
        public static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float bb = Vector3.Dot(d1, d2), denom = a * e - bb * bb;
                    s = denom > 1e-12f ? Mathf.Clamp01((bb * f - c * e) / denom) : 0f;
                    t = (bb * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((bb - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }
    }
}
