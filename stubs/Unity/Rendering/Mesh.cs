// Stand-in for Unity's Mesh (UnityEngine): keeps its vertex data, submeshes and bounds; the bounds and
// normals are computed for real, since colliders and placement read them. Nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Color[] _colors = Array.Empty<Color>();
        private readonly List<int[]> _submeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }

        /// <summary>A primitive's mesh is a built-in asset: Unity refuses to destroy it.</summary>
        internal bool BuiltIn { get; set; }

        /// <summary>
        /// Unity refuses more than 65535 vertices while the index format is UInt16. This stub
        /// ignores the format and keeps any vertex count.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = Copy(value);
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = Copy(value);
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = Copy(value);
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = Copy(value);
        }

        public Color32[] colors32
        {
            get => Array.ConvertAll(_colors, c => (Color32)c);
            set => _colors = value == null ? Array.Empty<Color>() : Array.ConvertAll(value, c => (Color)c);
        }

        /// <summary>All submeshes' triangles; setting them makes one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                var tris = Checked(value);
                if (tris == null) return;
                _submeshes.Clear();
                _submeshes.Add(tris);
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (_submeshes.Count > value) _submeshes.RemoveAt(_submeshes.Count - 1);
                while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>());
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity keeps UV channels 0 to 7, but this stub throws for any channel other than 0.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "only UV channel 0 is kept");
            _uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _submeshes.Count) throw new IndexOutOfRangeException("Mesh.SetTriangles: submesh index out of bounds.");
            var tris = Checked(triangles.ToArray());
            if (tris == null) return;
            _submeshes[submesh] = tris;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// <summary>Area-weighted face normals summed per vertex, then normalized.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Unity uploads the data to the GPU and, when markNoLongerReadable is true, frees the CPU
        /// copy so the mesh can no longer be read. This stub does nothing, and the mesh stays
        /// readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal override void DestroyNow()
        {
            if (BuiltIn)
            {
                Debug.LogError("Destroying assets is not permitted to avoid data loss.");
                return;
            }
            base.DestroyNow();
        }

        private static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();

        /// <summary>Bad indices are refused with Unity's error and leave the mesh as it was (null).</summary>
        private int[] Checked(int[] indices)
        {
            if (indices == null) return Array.Empty<int>();
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return null;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + indices.Length + ", VertexCount: " + _vertices.Length);
                    return null;
                }
            }
            return (int[])indices.Clone();
        }
    }
}
