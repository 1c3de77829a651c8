/*
 * Collects positions, normals, UVs and per-submesh triangle index lists for solids such as boxes,
 * frusta, cylinders, tubes, discs and spheres, then turns them into a Unity Mesh and optionally
 * sets up a MeshRenderer. Every primitive emits its own unshared vertices through the private
 * QuadLocalSmooth or TriangleSmooth helpers, which fix the winding to match the requested normals
 * before calling Add. Add transforms each point by the current matrix and derives its UV. Push and
 * Pop manage that matrix; the box, cylinder, tube and disc methods also set it temporarily and
 * restore it. Submesh selects which index list receives later triangles, and ToMesh compacts away
 * the lists that stayed empty.
 */
using System.Collections.Generic;
using UnityEngine;
namespace HeadPoper.Core.Rendering
{
    /// <summary>
    /// Procedural mesh assembler. UVs are assigned by dominant face axis, scaled with
    /// <see cref="UvScale"/> and offset with <see cref="UvOffset"/>. Submeshes that received
    /// geometry map in order to the renderer's material slots.
    /// </summary>
    public sealed class MeshBuilder
    {
        /// <summary>
        /// Vertex attribute lists stay parallel: every Add or AddExplicit appends exactly one entry
        /// to each, so an index into one is valid for all three.
        /// </summary>
        private readonly List<Vector3> _vertices = new(1024);
        private readonly List<Vector3> _normals = new(1024);
        private readonly List<Vector2> _uvs = new(1024);
        /// <summary>
        /// One triangle index list per submesh index; lists are created on demand and kept through
        /// Clear, so an index that was once used still exists but may be empty.
        /// </summary>
        private readonly List<List<int>> _submeshes = new(8);
        /// <summary>
        /// Saved transforms for Push and Pop, in last-in first-out order.
        /// </summary>
        private readonly Stack<Matrix4x4> _stack = new(8);
        /// <summary>
        /// Transform from primitive-local space into builder space, applied to every vertex and
        /// normal as it is added.
        /// </summary>
        private Matrix4x4 _matrix = Matrix4x4.identity;
        /// <summary>
        /// Submesh index that Current appends triangles to; Submesh never sets it below zero.
        /// </summary>
        private int _submesh;

        /// <summary>Scales generated UVs.</summary>
        public float UvScale { get; set; } = 1f;
        /// <summary>
        /// Added after the scale in Add, so a point at builder x = 2 with UvScale 0.5 and offset
        /// (0.1, 0) gets u = 1.1; QuadUV vertices are not affected.
        /// </summary>
        public Vector2 UvOffset { get; set; }
        public int VertexCount => _vertices.Count;
        public bool IsEmpty => _vertices.Count == 0;

        /// <summary>
        /// Later geometry goes to this submesh until it is called again or Clear resets the index
        /// to 0; a negative index becomes 0, and any missing lists below the index are created
        /// empty.
        /// </summary>
        public MeshBuilder Submesh(int index)
        {
            _submesh = Mathf.Max(0, index);
            while (_submeshes.Count <= _submesh) _submeshes.Add(new List<int>(256));
            return this;
        }

        /// <summary>True if the submesh received any geometry since the last Clear.</summary>
        public bool HasGeometry(int index) => index < _submeshes.Count && _submeshes[index].Count > 0;

        /// <summary>
        /// Pushes the current matrix, then applies the new position, rotation and uniform scale
        /// inside the existing frame, so nested pushes compose from outer to inner.
        /// </summary>
        public MeshBuilder Push(Vector3 position, Quaternion rotation, float scale = 1f)
        {
            _stack.Push(_matrix);
            _matrix = _matrix * Matrix4x4.TRS(position, rotation, Vector3.one * scale);
            return this;
        }

        public MeshBuilder Push(Vector3 position) => Push(position, Quaternion.identity);

        /// <summary>
        /// Restores the matrix from before the matching Push; with nothing pushed it leaves the
        /// matrix unchanged.
        /// </summary>
        public MeshBuilder Pop()
        {
            if (_stack.Count > 0) _matrix = _stack.Pop();
            return this;
        }

        /// <summary>
        /// Empties the geometry but keeps the submesh lists for reuse, so HasGeometry is false for
        /// each of them afterwards; the matrix stack and submesh selection are reset, while UvScale
        /// and UvOffset keep their values.
        /// </summary>
        public void Clear()
        {
            _vertices.Clear();
            _normals.Clear();
            _uvs.Clear();
            // Each list is cleared rather than removed so its capacity is reused by the next
            // build.
            for (int i = 0; i < _submeshes.Count; i++) _submeshes[i].Clear();
            _stack.Clear();
            _matrix = Matrix4x4.identity;
            _submesh = 0;
        }

        /// <summary>Rectangular solid. <paramref name="bevel"/> > 0 chamfers all edges and corners.</summary>
        public MeshBuilder Box(Vector3 center, Vector3 size, float bevel = 0f) =>
            Box(center, size, Quaternion.identity, bevel);

        /// <summary>
        /// Builds the box from six inset face quads, then, when beveled, twelve edge strips and
        /// eight corner triangles. That is 24 vertices without a bevel and 96 with one. The box
        /// frame is composed onto the current matrix and removed again before returning.
        /// </summary>
        public MeshBuilder Box(Vector3 center, Vector3 size, Quaternion rotation, float bevel)
        {
            // Negative size components are taken as positive, so the box keeps its shape whatever
            // their sign.
            Vector3 h = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;
            // The bevel is capped at 90% of the smallest half-extent; for size (2, 1, 4) the
            // half-extents are (1, 0.5, 2), so any bevel above 0.45 becomes 0.45.
            float b = Mathf.Clamp(bevel, 0f, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.9f);

            Matrix4x4 saved = _matrix;
            _matrix = _matrix * Matrix4x4.TRS(center, rotation, Vector3.one);

            // Half-extents reduced by the bevel.
            Vector3 r = h - Vector3.one * b;

            // Planar faces: x*h on the face's own axis, x*(h-b) on the other two.
            for (int axis = 0; axis < 3; axis++)
            {
                // The two axes u and v span the face; cycling axis+1 and axis+2 gives each face a
                // distinct tangent pair.
                int u = (axis + 1) % 3;
                int v = (axis + 2) % 3;
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    Vector3 normal = Vector3.zero;
                    normal[axis] = sgn;
                    Vector3 p0 = default, p1 = default, p2 = default, p3 = default;
                    // Each face lies on its own plane at the full half-extent but spans only the
                    // reduced extents r, leaving room for the bevel strips; with no bevel, r
                    // equals h and the faces meet at the edges.
                    p0[axis] = p1[axis] = p2[axis] = p3[axis] = sgn * h[axis];
                    p0[u] = -r[u]; p0[v] = -r[v];
                    p1[u] = r[u]; p1[v] = -r[v];
                    p2[u] = r[u]; p2[v] = r[v];
                    p3[u] = -r[u]; p3[v] = r[v];
                    QuadLocal(p0, p1, p2, p3, normal);
                }
            }

            // Bevel geometry is skipped for negligible bevels, because it would collapse to
            // zero-area quads and triangles.
            if (b > 1e-5f)
            {
                // Edge bevels: strip joining the reduced edges of two adjacent faces.
                // Edge runs along axis c1, between the a-side face and the b1-side face.
                for (int a = 0; a < 3; a++)
                {
                    int b1 = (a + 1) % 3;
                    int c1 = (a + 2) % 3;
                    for (int sa = -1; sa <= 1; sa += 2)
                    {
                        for (int sb = -1; sb <= 1; sb += 2)
                        {
                            Vector3 normal = Vector3.zero;
                            normal[a] = sa;
                            normal[b1] = sb;
                            Vector3 p0 = default, p1 = default, p2 = default, p3 = default;
                            // The strip's first edge lies on the a-side face at the full extent on
                            // a, inset on b1; the second lies on the b1-side face with the roles
                            // swapped, so the strip closes the gap between the two faces.
                            p0[a] = p1[a] = sa * h[a];
                            p0[b1] = p1[b1] = sb * r[b1];
                            p2[a] = p3[a] = sa * r[a];
                            p2[b1] = p3[b1] = sb * h[b1];
                            p0[c1] = p2[c1] = -r[c1];
                            p1[c1] = p3[c1] = r[c1];
                            // Passing p3 before p2 makes the four points a loop around the strip
                            // rather than a crossed bowtie; the diagonal normal (sa, sb) is
                            // normalized because both of its components are ±1.
                            QuadLocal(p0, p1, p3, p2, normal.normalized);
                        }
                    }
                }

                // Corner triangles: one per octant, joining the three faces' corner points.
                for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    // Each point is where one face's inset corner meets the corner's octant, so
                    // the triangle fills the hole left between three bevel strips.
                    Vector3 c = new Vector3(sx * h.x, sy * r.y, sz * r.z);
                    Vector3 cy = new Vector3(sx * r.x, sy * h.y, sz * r.z);
                    Vector3 cz = new Vector3(sx * r.x, sy * r.y, sz * h.z);
                    // The corner normal points along the octant diagonal, e.g. (1, 1, 1)/√3, and
                    // also drives the winding check in TriangleSmooth.
                    Vector3 n = new Vector3(sx, sy, sz).normalized;
                    TriangleLocal(c, cy, cz, n);
                }
            }

            // Restores the caller's matrix so the box frame does not leak into later geometry.
            _matrix = saved;
            return this;
        }

        /// <summary>
        /// 8-vertex volume: corners 0..3 on the bottom ring (-Y), 4..7 on top, with the top
        /// optionally shifted.
        /// </summary>
        public MeshBuilder Frustum(Vector3 center, Vector2 bottomSize, Vector2 topSize, float height,
            Vector2 topShift = default, Quaternion rotation = default)
        {
            if (rotation == default) rotation = Quaternion.identity;
            float ch = height * 0.5f;
            Vector2 bs = bottomSize * 0.5f;
            Vector2 ts = topSize * 0.5f;
            Vector3[] v = new Vector3[8];
            v[0] = new Vector3(-bs.x, -ch, -bs.y);
            v[1] = new Vector3(bs.x, -ch, -bs.y);
            v[2] = new Vector3(bs.x, -ch, bs.y);
            v[3] = new Vector3(-bs.x, -ch, bs.y);
            v[4] = new Vector3(-ts.x + topShift.x, ch, -ts.y + topShift.y);
            v[5] = new Vector3(ts.x + topShift.x, ch, -ts.y + topShift.y);
            v[6] = new Vector3(ts.x + topShift.x, ch, ts.y + topShift.y);
            v[7] = new Vector3(-ts.x + topShift.x, ch, ts.y + topShift.y);
            // Corners are rotated about the local origin, then moved to center; they are passed to
            // Hexahedron as builder-local points with no frame change.
            for (int i = 0; i < 8; i++) v[i] = center + rotation * v[i];
            return Hexahedron(v);
        }

        /// <summary>
        /// Arbitrary convex hexahedron: corners 0-3 form one face (winding 0,1,2,3), corners 4-7
        /// the opposite face. Face normals are oriented away from the centroid automatically.
        /// </summary>
        public MeshBuilder Hexahedron(Vector3[] c)
        {
            // The centroid of the eight corners is the inside reference used by FaceAuto to orient
            // each face normal outward.
            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < 8; i++) centroid += c[i];
            centroid /= 8f;

            FaceAuto(c[0], c[1], c[2], c[3], centroid);
            FaceAuto(c[4], c[5], c[6], c[7], centroid);
            // The four side faces each join one edge of the first ring to the matching edge of the
            // second, in the order 0-1, 1-2, 2-3, 3-0.
            FaceAuto(c[0], c[1], c[5], c[4], centroid);
            FaceAuto(c[1], c[2], c[6], c[5], centroid);
            FaceAuto(c[2], c[3], c[7], c[6], centroid);
            FaceAuto(c[3], c[0], c[4], c[7], centroid);
            return this;
        }

        /// <summary>
        /// Emits one quad whose normal is computed from its corners and flipped to point away from
        /// the centroid, so the caller's corner winding does not matter.
        /// </summary>
        private void FaceAuto(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 centroid)
        {
            // Summing the cross products from two opposite corners averages both triangle halves,
            // which gives a usable normal even for a slightly non-planar quad.
            Vector3 n = Vector3.Cross(p1 - p0, p3 - p0) + Vector3.Cross(p3 - p2, p1 - p2);
            // Faces with almost no area are dropped entirely, for example the top of a frustum
            // whose topSize is zero.
            if (n.sqrMagnitude < 1e-12f) return;
            n.Normalize();
            Vector3 face = (p0 + p1 + p2 + p3) * 0.25f;
            // A normal pointing toward the centroid is reversed, because the face center minus the
            // centroid points outward for a convex solid.
            if (Vector3.Dot(n, face - centroid) < 0f) n = -n;
            QuadLocal(p0, p1, p2, p3, n);
        }

        /// <summary>
        /// Circular tube section: starts at local +X and runs counter-clockwise. Local +Z is
        /// the tube axis. Radii may differ at the ends.
        /// </summary>
        public MeshBuilder Cylinder(Vector3 center, Quaternion rotation, float radius, float length,
            int segments = 12, bool smooth = true, float bevel = 0f, float radiusEnd = -1f, bool caps = true,
            float startAngle = 0f)
        {
            // Segment counts below 3 or above 64 are clamped into that range; each segment adds
            // its own wall quad plus bevel, cap or inner-wall pieces.
            segments = Mathf.Clamp(segments, 3, 64);
            float rA = radius;
            // A negative radiusEnd means the far end uses the start radius, giving a straight
            // cylinder.
            float rB = radiusEnd >= 0f ? radiusEnd : radius;
            float hz = length * 0.5f;
            // The bevel is capped at 90% of the smaller of half the length and either radius, so
            // the inset side wall cannot invert.
            float bv = Mathf.Clamp(bevel, 0f, Mathf.Min(hz, Mathf.Min(rA, rB)) * 0.9f);

            Matrix4x4 saved = _matrix;
            _matrix = _matrix * Matrix4x4.TRS(center, rotation, Vector3.one);

            float z0 = -hz + bv;
            float z1 = hz - bv;
            // Radius change per unit length, used to tilt the wall normals of a cone; for rA = 1,
            // rB = 0.5 and length 1 it is 0.5, so normals become (u + 0.5·Z) normalized and lean
            // toward the narrow end.
            float dr = (rA - rB) / Mathf.Max(1e-5f, length);
            float step = Mathf.PI * 2f / segments;

            for (int i = 0; i < segments; i++)
            {
                float t0 = startAngle * Mathf.Deg2Rad + i * step;
                float t1 = t0 + step;
                Vector3 u0 = new Vector3(Mathf.Cos(t0), Mathf.Sin(t0), 0f);
                Vector3 u1 = new Vector3(Mathf.Cos(t1), Mathf.Sin(t1), 0f);

                // When beveled, the side wall starts and ends bv inside the ends, so its radius is
                // interpolated at those z values; for length 2 and bv 0.2, z0 = −0.8 lies 10%
                // along, giving rm0 = lerp(rA, rB, 0.1).
                float rm0 = Mathf.Lerp(rA, rB, (z0 + hz) / Mathf.Max(1e-5f, length));
                float rm1 = Mathf.Lerp(rA, rB, (z1 + hz) / Mathf.Max(1e-5f, length));
                Vector3 a0 = u0 * rm0 + Vector3.forward * z0;
                Vector3 a1 = u1 * rm0 + Vector3.forward * z0;
                Vector3 b1 = u1 * rm1 + Vector3.forward * z1;
                Vector3 b0 = u0 * rm1 + Vector3.forward * z1;

                if (smooth)
                {
                    // Smooth mode gives each wall corner the normal of its own angle, so adjacent
                    // segments share normals along their seam; flat mode uses one normal at the
                    // segment's mid-angle.
                    Vector3 nA0 = (u0 + Vector3.forward * dr).normalized;
                    Vector3 nA1 = (u1 + Vector3.forward * dr).normalized;
                    QuadLocalSmooth(a0, a1, b1, b0, nA0, nA1, nA1, nA0);
                }
                else
                {
                    Vector3 fn = (u0 + u1).normalized;
                    QuadLocal(a0, a1, b1, b0, (fn + Vector3.forward * dr).normalized);
                }

                if (bv > 1e-5f)
                {
                    // The bevel rings slope from the inset end radius at the end plane to the wall
                    // radius at z0 or z1; their normal mixes the mid-angle direction with the
                    // end-plane axis.
                    Vector3 rim = (u0 + u1).normalized;
                    // Seat bevel
                    Vector3 inner0 = u0 * (rA - bv) + Vector3.forward * -hz;
                    Vector3 inner1 = u1 * (rA - bv) + Vector3.forward * -hz;
                    QuadLocal(inner0, inner1, a1, a0, (rim - Vector3.forward).normalized);
                    // Tip bevel
                    Vector3 t_0 = u0 * (rB - bv) + Vector3.forward * hz;
                    Vector3 t_1 = u1 * (rB - bv) + Vector3.forward * hz;
                    QuadLocal(b0, b1, t_1, t_0, (rim + Vector3.forward).normalized);
                }

                // Cap triangles fan from the axis to the end radius minus the bevel, so they meet
                // the inner edge of each bevel ring.
                if (caps)
                {
                    float capA = rA - bv;
                    float capB = rB - bv;
                    TriangleLocal(Vector3.forward * -hz, u1 * capA + Vector3.forward * -hz,
                        u0 * capA + Vector3.forward * -hz, Vector3.back);
                    TriangleLocal(Vector3.forward * hz, u0 * capB + Vector3.forward * hz,
                        u1 * capB + Vector3.forward * hz, Vector3.forward);
                }
                else
                {
                    // Without caps, a second wall at the full end radii faces the axis, so the
                    // open section shows an inside surface from -hz to hz.
                    Vector3 sideA0 = u0 * rA + Vector3.forward * -hz;
                    Vector3 sideA1 = u1 * rA + Vector3.forward * -hz;
                    Vector3 sideB1 = u1 * rB + Vector3.forward * hz;
                    Vector3 sideB0 = u0 * rB + Vector3.forward * hz;
                    Vector3 n0 = -(u0 + Vector3.forward * dr).normalized;
                    Vector3 n1 = -(u1 + Vector3.forward * dr).normalized;
                    if (smooth)
                    {
                        QuadLocalSmooth(sideA0, sideA1, sideB1, sideB0, n0, n1, n1, n0);
                    }
                    else
                    {
                        QuadLocal(sideA0, sideA1, sideB1, sideB0, (n0 + n1).normalized);
                    }
                }
            }

            _matrix = saved;
            return this;
        }

        /// <summary>
        /// Thick-walled circular tube on the local +Z axis: outer wall with normals pointing
        /// away from the axis, inner wall facing back toward it, and annular end rings bridging
        /// the gap at both ends.
        /// </summary>
        public MeshBuilder Tube(Vector3 center, Quaternion rotation, float outerRadius, float innerRadius,
            float length, int segments = 16, bool smooth = true, float outerRadiusEnd = -1f,
            float innerRadiusEnd = -1f, float startAngle = 0f)
        {
            // The counts are clamped as in Cylinder; each segment emits an outer wall quad, an
            // inner wall quad when the bore is open, and one ring quad at each end.
            segments = Mathf.Clamp(segments, 3, 64);
            float ro0 = outerRadius;
            float ro1 = outerRadiusEnd >= 0f ? outerRadiusEnd : outerRadius;
            // The inner radius is kept non-negative and below the outer radius; with outer 1 and
            // inner 1.2 it becomes 0.999, so the wall keeps some thickness.
            float ri0 = Mathf.Clamp(innerRadius, 0f, ro0 * 0.999f);
            float ri1 = Mathf.Clamp(innerRadiusEnd >= 0f ? innerRadiusEnd : innerRadius, 0f, ro1 * 0.999f);
            float hz = length * 0.5f;
            // The length is floored at 1e-5 before dividing, so a zero-length tube yields finite
            // slopes rather than a division by zero.
            float l = Mathf.Max(1e-5f, length);
            float drO = (ro0 - ro1) / l;
            float drI = (ri0 - ri1) / l;

            Matrix4x4 saved = _matrix;
            _matrix = _matrix * Matrix4x4.TRS(center, rotation, Vector3.one);

            Vector3 z0 = Vector3.forward * -hz;
            Vector3 z1 = Vector3.forward * hz;
            float step = Mathf.PI * 2f / segments;

            for (int i = 0; i < segments; i++)
            {
                float t0 = startAngle * Mathf.Deg2Rad + i * step;
                float t1 = t0 + step;
                Vector3 u0 = new Vector3(Mathf.Cos(t0), Mathf.Sin(t0), 0f);
                Vector3 u1 = new Vector3(Mathf.Cos(t1), Mathf.Sin(t1), 0f);
                Vector3 no0 = (u0 + Vector3.forward * drO).normalized;
                Vector3 no1 = (u1 + Vector3.forward * drO).normalized;

                Vector3 o0 = u0 * ro0 + z0;
                Vector3 o1 = u1 * ro0 + z0;
                Vector3 o2 = u1 * ro1 + z1;
                Vector3 o3 = u0 * ro1 + z1;
                if (smooth)
                {
                    QuadLocalSmooth(o0, o1, o2, o3, no0, no1, no1, no0);
                }
                else
                {
                    QuadLocal(o0, o1, o2, o3, (no0 + no1).normalized);
                }

                Vector3 ni0 = -(u0 + Vector3.forward * drI).normalized;
                Vector3 ni1 = -(u1 + Vector3.forward * drI).normalized;
                Vector3 i0 = u0 * ri0 + z0;
                Vector3 i1 = u1 * ri0 + z0;
                Vector3 i2 = u1 * ri1 + z1;
                Vector3 i3 = u0 * ri1 + z1;
                // The inner wall is emitted only when either end has an open bore; with both inner
                // radii near zero it would collapse onto the axis.
                if (ri0 > 1e-5f || ri1 > 1e-5f)
                {
                    if (smooth)
                    {
                        QuadLocalSmooth(i0, i1, i2, i3, ni0, ni1, ni1, ni0);
                    }
                    else
                    {
                        QuadLocal(i0, i1, i2, i3, (ni0 + ni1).normalized);
                    }
                }

                // Annular end rings (fan when the end disc is solid).
                QuadLocal(i0, i1, o1, o0, Vector3.back);
                // Both ring quads run from the inner to the outer edge; with a zero inner radius
                // their two inner corners coincide and each becomes a fan triangle.
                QuadLocal(i3, i2, o2, o3, Vector3.forward);
            }

            _matrix = saved;
            return this;
        }

        /// <summary>
        /// Flat circular disc (fan) centered at <paramref name="center"/>, facing
        /// <paramref name="facing"/> (local -Z by default) in the rotated frame.
        /// </summary>
        public MeshBuilder Disc(Vector3 center, Quaternion rotation, float radius, int segments = 16,
            Vector3 facing = default)
        {
            segments = Mathf.Clamp(segments, 3, 64);
            // A zero facing vector falls back to local -Z.
            if (facing == default) facing = Vector3.back;

            Matrix4x4 saved = _matrix;
            _matrix = _matrix * Matrix4x4.TRS(center, rotation, Vector3.one);
            // The rotation turns the default -Z disc onto the requested direction, so n ends up
            // equal to the normalized facing.
            Quaternion local = Quaternion.FromToRotation(Vector3.back, facing.normalized);
            Vector3 n = local * Vector3.back;
            float step = Mathf.PI * 2f / segments;
            for (int i = 0; i < segments; i++)
            {
                float t0 = i * step;
                float t1 = t0 + step;
                Vector3 p0 = local * new Vector3(Mathf.Cos(t0), Mathf.Sin(t0), 0f) * radius;
                Vector3 p1 = local * new Vector3(Mathf.Cos(t1), Mathf.Sin(t1), 0f) * radius;
                // Each segment adds one triangle from the local center, so a disc has 3·segments
                // vertices.
                TriangleLocal(Vector3.zero, p0, p1, n);
            }
            _matrix = saved;
            return this;
        }

        /// <summary>Cylinder aligned between two world points. Radius applies at <paramref name="from"/>.</summary>
        public MeshBuilder CylinderBetween(Vector3 from, Vector3 to, float radius, int segments = 10,
            bool smooth = true, float bevel = 0f, float radiusEnd = -1f)
        {
            // Coincident points are rejected early, because no direction could be derived from
            // them.
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 1e-5f) return this;
            // Local +Z is aimed from `from` to `to`; when the direction is within about 8° of
            // vertical, world forward serves as the up hint, because an up hint parallel to the
            // direction gives no usable roll. Cylinder's start radius sits at local −Z, which is
            // the `from` end.
            Quaternion rot = Quaternion.LookRotation(d / len,
                Mathf.Abs(d.y) / len > 0.99f ? Vector3.forward : Vector3.up);
            return Cylinder((from + to) * 0.5f, rot, radius, len, segments, smooth, bevel, radiusEnd);
        }

        /// <summary>Rectangular strut between two world points (section: width x height).</summary>
        public MeshBuilder BoxBetween(Vector3 from, Vector3 to, Vector2 section, float bevel = 0f,
            Vector3 up = default)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 1e-5f) return this;
            // With no up supplied, the up hint switches to world forward once the strut is within
            // about 18° of vertical; a caller-supplied up sets the roll of the cross-section.
            if (up == default) up = Mathf.Abs(d.y) / len > 0.95f ? Vector3.forward : Vector3.up;
            Quaternion rot = Quaternion.LookRotation(d / len, up);
            // The section's x and y become the box's local width and height, and the strut length
            // runs along local +Z.
            return Box((from + to) * 0.5f, new Vector3(section.x, section.y, len), rot, bevel);
        }

        /// <summary>
        /// UV-sphere with separate radii per axis; <paramref name="scale"/> for ellipsoids.
        /// Smooth normals are the unit sphere's.
        /// </summary>
        public MeshBuilder Sphere(Vector3 center, float radius, int segments = 10, int rings = 6,
            bool smooth = true, Vector3 scale = default)
        {
            // A zero scale vector means uniform scale.
            if (scale == default) scale = Vector3.one;
            segments = Mathf.Clamp(segments, 3, 48);
            rings = Mathf.Clamp(rings, 2, 32);
            for (int r = 0; r < rings; r++)
            {
                // Theta runs from 0 at the +Y pole to π at −Y; phi wraps once around Y.
                float theta0 = Mathf.PI * r / rings;
                float theta1 = Mathf.PI * (r + 1) / rings;
                for (int s = 0; s < segments; s++)
                {
                    float phi0 = Mathf.PI * 2f * s / segments;
                    float phi1 = Mathf.PI * 2f * (s + 1) / segments;
                    Vector3 p00 = SpherePoint(theta0, phi0);
                    Vector3 p01 = SpherePoint(theta0, phi1);
                    Vector3 p10 = SpherePoint(theta1, phi0);
                    Vector3 p11 = SpherePoint(theta1, phi1);
                    Vector3 v00 = center + Vector3.Scale(p00, scale) * radius;
                    Vector3 v01 = center + Vector3.Scale(p01, scale) * radius;
                    Vector3 v10 = center + Vector3.Scale(p10, scale) * radius;
                    Vector3 v11 = center + Vector3.Scale(p11, scale) * radius;

                    if (smooth)
                    {
                        // In the first and last rings two of the four points coincide at a pole,
                        // so a triangle is emitted instead of a degenerate quad. With the defaults
                        // of 10 segments and 6 rings this gives 20 triangles and 40 quads, or 220
                        // vertices.
                        if (r == 0) TriangleSmooth(v00, v11, v10, p00, p11, p10);
                        else if (r == rings - 1) TriangleSmooth(v00, v01, v11, p00, p01, p11);
                        else QuadLocalSmooth(v00, v01, v11, v10, p00, p01, p11, p10);
                    }
                    else
                    {
                        // Flat mode uses the averaged direction of the patch's four unit-sphere
                        // points as one normal for the whole patch.
                        Vector3 n = (p00 + p01 + p10 + p11).normalized;
                        if (r == 0) TriangleLocal(v00, v11, v10, n);
                        else if (r == rings - 1) TriangleLocal(v00, v01, v11, n);
                        else QuadLocal(v00, v01, v11, v10, n);
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// Converts angles to a unit-sphere point: Y is the polar axis, and phi = 0 lies on +X.
        /// </summary>
        private static Vector3 SpherePoint(float theta, float phi) =>
            new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));

        /// <summary>Single quad, wound to face <paramref name="normal"/>.</summary>
        public MeshBuilder Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal)
        {
            QuadLocal(p0, p1, p2, p3, normal.normalized);
            return this;
        }

        /// <summary>
        /// Flat quad with explicit vertex UVs, wound to face <paramref name="normal"/>.
        /// </summary>
        public MeshBuilder QuadUV(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 uv0, Vector2 uv1,
            Vector2 uv2, Vector2 uv3, Vector3 normal)
        {
            // The vertices use the given UVs as they are, so UvScale, UvOffset and the axis-based
            // UV mapping do not apply here.
            normal.Normalize();
            // Flip the winding when it opposes the requested normal.
            Vector3 area = Vector3.Cross(p1 - p0, p2 - p0) + Vector3.Cross(p2 - p0, p3 - p0);
            // Swapping p1 with p3 reverses the winding while keeping p0 and p2 on the shared
            // diagonal; the UVs are swapped with them so each stays with its point.
            if (Vector3.Dot(area, normal) < 0f)
            {
                (p1, p3) = (p3, p1);
                (uv1, uv3) = (uv3, uv1);
            }

            int start = _vertices.Count;
            AddExplicit(p0, normal, uv0);
            AddExplicit(p1, normal, uv1);
            AddExplicit(p2, normal, uv2);
            AddExplicit(p3, normal, uv3);
            List<int> tris = Current;
            tris.Add(start);
            tris.Add(start + 1);
            tris.Add(start + 2);
            tris.Add(start);
            tris.Add(start + 2);
            tris.Add(start + 3);
            return this;
        }

        /// <summary>
        /// Adds two independent quads with opposite normals, so it costs eight vertices; the normal
        /// comes from the first triangle p0, p1, p2.
        /// </summary>
        public MeshBuilder QuadDoubleSided(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            Vector3 n = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            QuadLocal(p0, p1, p2, p3, n);
            QuadLocal(p0, p1, p2, p3, -n);
            return this;
        }

        /// <summary>
        /// Copies the accumulated data into a new Mesh. When usedSubmeshes is given, it is filled
        /// with the builder submesh index that went into each mesh slot.
        /// </summary>
        public Mesh ToMesh(string name, List<int> usedSubmeshes = null)
        {
            Mesh mesh = new Mesh { name = name };
            // Above 65000 vertices, 32-bit indices are used, since 16-bit indices cannot address
            // more than 65536 vertices.
            if (_vertices.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(_vertices);
            mesh.SetNormals(_normals);
            mesh.SetUVs(0, _uvs);

            usedSubmeshes?.Clear();
            int count = 0;
            for (int i = 0; i < _submeshes.Count; i++)
                if (_submeshes[i].Count > 0) count++;
            // Empty submeshes are compacted away: if submeshes 0 and 2 hold triangles and 1 is
            // empty, the mesh gets two slots and usedSubmeshes becomes [0, 2]. At least one slot
            // exists even when nothing was built.
            mesh.subMeshCount = Mathf.Max(1, count);
            int slot = 0;
            for (int i = 0; i < _submeshes.Count; i++)
            {
                if (_submeshes[i].Count == 0) continue;
                // Bounds are not recalculated per submesh; RecalculateBounds runs once after all
                // the triangles are set.
                mesh.SetTriangles(_submeshes[i], slot++, false);
                usedSubmeshes?.Add(i);
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds the mesh and puts it on the object's MeshFilter and MeshRenderer, adding either
        /// component only if it is missing. The mesh name defaults to the object's name.
        /// </summary>
        public MeshRenderer ToRenderer(GameObject go, IReadOnlyList<Material> materialsBySubmesh,
            string meshName = null, UnityEngine.Rendering.ShadowCastingMode shadows =
                UnityEngine.Rendering.ShadowCastingMode.On, bool receiveShadows = true)
        {
            List<int> used = new List<int>(8);
            Mesh mesh = ToMesh(meshName ?? go.name, used);
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf == null) mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr == null) mr = go.AddComponent<MeshRenderer>();
            Material[] materials = new Material[used.Count];
            for (int i = 0; i < used.Count; i++)
            {
                int s = used[i];
                // Materials are looked up by builder submesh index, not by compacted slot; an
                // index past the end of the list leaves that slot's material null.
                materials[i] = s < materialsBySubmesh.Count ? materialsBySubmesh[s] : null;
            }
            mr.sharedMaterials = materials;
            mr.shadowCastingMode = shadows;
            mr.receiveShadows = receiveShadows;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return mr;
        }

        // ---- internals ----------------------------------------------------------------

        private List<int> Current
        {
            // Grows the submesh list up to the current index on demand, so geometry can be added
            // without calling Submesh first.
            get
            {
                while (_submeshes.Count <= _submesh) _submeshes.Add(new List<int>(256));
                return _submeshes[_submesh];
            }
        }

        private void AddExplicit(Vector3 localPosition, Vector3 localNormal, Vector2 uv)
        {
            // The position gets the full transform, while the normal gets only the rotation and
            // scale of the matrix and is renormalized.
            _vertices.Add(_matrix.MultiplyPoint3x4(localPosition));
            _normals.Add(_matrix.MultiplyVector(localNormal).normalized);
            _uvs.Add(uv);
        }

        private void Add(Vector3 localPosition, Vector3 localNormal)
        {
            Vector3 p = _matrix.MultiplyPoint3x4(localPosition);
            Vector3 n = _matrix.MultiplyVector(localNormal).normalized;
            _vertices.Add(p);
            _normals.Add(n);

            // The UV projection plane is picked from the transformed normal, so UVs are continuous
            // across pieces placed in builder space.
            float ax = Mathf.Abs(n.x);
            float ay = Mathf.Abs(n.y);
            float az = Mathf.Abs(n.z);
            Vector2 uv;
            // Ties favor Y, then X. For a normal of (0, 0.9, 0.3) the Y axis dominates and the UV
            // is (p.x, p.z); a normal of (0.7, 0, 0.7) ties X with Z and projects onto (p.z, p.y).
            if (ay >= ax && ay >= az) uv = new Vector2(p.x, p.z);
            else if (ax >= az) uv = new Vector2(p.z, p.y);
            else uv = new Vector2(p.x, p.y);
            _uvs.Add(uv * UvScale + UvOffset);
        }

        /// <summary>
        /// A flat quad is a smooth quad with the same normal on all four corners.
        /// </summary>
        private void QuadLocal(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n) =>
            QuadLocalSmooth(p0, p1, p2, p3, n, n, n, n);

        private void QuadLocalSmooth(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
            Vector3 n0, Vector3 n1, Vector3 n2, Vector3 n3)
        {
            Vector3 wanted = n0 + n1 + n2 + n3;
            // The summed area vector of both triangles is compared with the summed requested
            // normals; if they point apart, swapping p1 and p3 reverses the winding so the front
            // face matches the normals.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0) + Vector3.Cross(p2 - p0, p3 - p0), wanted) < 0f)
            {
                (p1, p3) = (p3, p1);
                (n1, n3) = (n3, n1);
            }
            // Vertices are appended before the indices, so start is the index of p0 and the two
            // triangles fan from it.
            int start = _vertices.Count;
            Add(p0, n0);
            Add(p1, n1);
            Add(p2, n2);
            Add(p3, n3);
            List<int> tris = Current;
            tris.Add(start);
            tris.Add(start + 1);
            tris.Add(start + 2);
            tris.Add(start);
            tris.Add(start + 2);
            tris.Add(start + 3);
        }

        /// <summary>
        /// A flat triangle is a smooth triangle with the same normal on all three corners.
        /// </summary>
        private void TriangleLocal(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n) =>
            TriangleSmooth(p0, p1, p2, n, n, n);

        private void TriangleSmooth(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n0, Vector3 n1, Vector3 n2)
        {
            Vector3 wanted = n0 + n1 + n2;
            // If the triangle's winding opposes the summed normals, swapping p1 and p2 reverses
            // it; their normals move with them.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), wanted) < 0f)
            {
                (p1, p2) = (p2, p1);
                (n1, n2) = (n2, n1);
            }
            int start = _vertices.Count;
            Add(p0, n0);
            Add(p1, n1);
            Add(p2, n2);
            List<int> tris = Current;
            tris.Add(start);
            tris.Add(start + 1);
            tris.Add(start + 2);
        }
    }
}
