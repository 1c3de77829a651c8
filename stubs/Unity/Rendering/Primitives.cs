// Stand-in for Unity's GameObject.CreatePrimitive (UnityEngine): the object gets a MeshFilter with the
// built-in mesh of that shape (real vertices, triangles and bounds), a MeshRenderer with the default
// material, and the collider Unity gives that shape.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshOf(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    /// <summary>The built-in meshes: Cube 1x1x1, Sphere of diameter 1, Capsule and Cylinder 2 high and 1
    /// across, Plane 10x10 facing up, Quad 1x1 facing -Z; all centred on the origin.</summary>
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> _meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material _default;

        public static Material DefaultMaterial
        {
            get
            {
                if (!Object.IsAlive(_default)) _default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                return _default;
            }
        }

        public static Mesh MeshOf(PrimitiveType type)
        {
            if (_meshes.TryGetValue(type, out var mesh) && Object.IsAlive(mesh)) return mesh;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                // The sphere built here has 17 rows of 25 vertices, so 425 vertices and 720
                // triangles, while Unity's built-in sphere has 515 vertices and 768 triangles;
                // code that counts or indexes sphere vertices or triangles sees other numbers
                // here.
                case PrimitiveType.Sphere: b.Revolve(24, 16, 0.5f, 0f); break;
                case PrimitiveType.Capsule: b.Revolve(24, 16, 0.5f, 0.5f); break;
                case PrimitiveType.Cylinder: b.Cylinder(20, 0.5f, 1f); break;
                case PrimitiveType.Plane: b.Grid(10, 10f); break;
                case PrimitiveType.Quad: b.Quad(); break;
            }
            mesh = b.ToMesh(type.ToString());
            _meshes[type] = mesh;
            return mesh;
        }

        private sealed class Builder
        {
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name, BuiltIn = true };
                mesh.SetVertices(_v);
                mesh.SetNormals(_n);
                mesh.SetUVs(0, _uv);
                mesh.SetTriangles(_t, 0);
                return mesh;
            }

            private int Vertex(Vector3 p, Vector3 n, Vector2 uv)
            {
                _v.Add(p);
                _n.Add(n);
                _uv.Add(uv);
                return _v.Count - 1;
            }

            /// <summary>Adds a triangle wound so its face normal agrees with the vertices' normals (Unity's clockwise fronts).</summary>
            private void Triangle(int a, int b, int c)
            {
                Vector3 face = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
                if (Vector3.Dot(face, _n[a] + _n[b] + _n[c]) < 0f) (b, c) = (c, b);
                _t.Add(a);
                _t.Add(b);
                _t.Add(c);
            }

            private void Face(Vector3 center, Vector3 normal, Vector3 u, Vector3 v)
            {
                int a = Vertex(center - u - v, normal, new Vector2(0f, 0f));
                int b = Vertex(center + u - v, normal, new Vector2(1f, 0f));
                int c = Vertex(center + u + v, normal, new Vector2(1f, 1f));
                int d = Vertex(center - u + v, normal, new Vector2(0f, 1f));
                Triangle(a, b, c);
                Triangle(a, c, d);
            }

            public void Cube()
            {
                Vector3 x = new Vector3(0.5f, 0f, 0f), y = new Vector3(0f, 0.5f, 0f), z = new Vector3(0f, 0f, 0.5f);
                Face(x, Vector3.right, z, y);
                Face(-x, Vector3.left, z, y);
                Face(y, Vector3.up, x, z);
                Face(-y, Vector3.down, x, z);
                Face(z, Vector3.forward, x, y);
                Face(-z, Vector3.back, x, y);
            }

            public void Quad() => Face(Vector3.zero, Vector3.back, new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f));

            /// <summary>A cells x cells grid of the given size in the XZ plane, facing up.</summary>
            public void Grid(int cells, float size)
            {
                int row = cells + 1;
                for (int j = 0; j <= cells; j++)
                {
                    for (int i = 0; i <= cells; i++)
                    {
                        float u = (float)i / cells, v = (float)j / cells;
                        Vertex(new Vector3((u - 0.5f) * size, 0f, (v - 0.5f) * size), Vector3.up, new Vector2(u, v));
                    }
                }
                for (int j = 0; j < cells; j++)
                {
                    for (int i = 0; i < cells; i++)
                    {
                        int a = j * row + i;
                        Triangle(a, a + 1, a + row + 1);
                        Triangle(a, a + row + 1, a + row);
                    }
                }
            }

            /// <summary>A sphere of the radius, its halves pulled apart by halfGap along Y (a capsule when halfGap > 0).</summary>
            public void Revolve(int segments, int rings, float radius, float halfGap)
            {
                int half = rings / 2;
                int row = segments + 1;
                // Rings 0..half are the upper hemisphere, half+1..rings+1 the lower one (the equator is doubled for a capsule).
                var latitudes = new List<(float angle, float offset)>();
                for (int r = 0; r <= half; r++) latitudes.Add((Mathf.PI * 0.5f - Mathf.PI * r / rings, halfGap));
                for (int r = half; r <= rings; r++) latitudes.Add((Mathf.PI * 0.5f - Mathf.PI * r / rings, -halfGap));
                if (halfGap <= 0f) latitudes.RemoveAt(half + 1);
                float height = 2f * (radius + halfGap);
                foreach (var (angle, offset) in latitudes)
                {
                    float y = Mathf.Sin(angle), ring = Mathf.Cos(angle);
                    for (int s = 0; s <= segments; s++)
                    {
                        float phi = 2f * Mathf.PI * s / segments;
                        var n = new Vector3(ring * Mathf.Cos(phi), y, ring * Mathf.Sin(phi));
                        var p = n * radius + new Vector3(0f, offset, 0f);
                        Vertex(p, n, new Vector2((float)s / segments, p.y / height + 0.5f));
                    }
                }
                for (int r = 0; r + 1 < latitudes.Count; r++)
                {
                    for (int s = 0; s < segments; s++)
                    {
                        int a = r * row + s, b = a + row;
                        if (r > 0) Triangle(a, a + 1, b + 1);
                        if (r + 2 < latitudes.Count) Triangle(a, b + 1, b);
                    }
                }
            }

            public void Cylinder(int segments, float radius, float halfHeight)
            {
                int start = _v.Count;
                for (int s = 0; s <= segments; s++)
                {
                    float phi = 2f * Mathf.PI * s / segments;
                    var n = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                    float u = (float)s / segments;
                    Vertex(n * radius + new Vector3(0f, halfHeight, 0f), n, new Vector2(u, 1f));
                    Vertex(n * radius - new Vector3(0f, halfHeight, 0f), n, new Vector2(u, 0f));
                }
                for (int s = 0; s < segments; s++)
                {
                    int a = start + s * 2;
                    Triangle(a, a + 2, a + 3);
                    Triangle(a, a + 3, a + 1);
                }
                foreach (float sign in new[] { 1f, -1f })
                {
                    var n = new Vector3(0f, sign, 0f);
                    int center = Vertex(n * halfHeight, n, new Vector2(0.5f, 0.5f));
                    for (int s = 0; s <= segments; s++)
                    {
                        float phi = 2f * Mathf.PI * s / segments;
                        Vertex(new Vector3(Mathf.Cos(phi) * radius, sign * halfHeight, Mathf.Sin(phi) * radius), n,
                            new Vector2(0.5f + 0.5f * Mathf.Cos(phi), 0.5f + 0.5f * Mathf.Sin(phi)));
                    }
                    for (int s = 0; s < segments; s++) Triangle(center, center + 1 + s, center + 2 + s);
                }
            }
        }
    }
}
