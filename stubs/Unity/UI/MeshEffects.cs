// Stand-in for uGUI's VertexHelper, UIVertex, BaseMeshEffect, Shadow and Outline (UnityEngine.UI): the vertex
// lists are real for code that fills them; the effects keep their values and change nothing, as nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _verts.Count;
        public int currentIndexCount => _indices.Count;

        public void Clear()
        {
            _verts.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            _verts.Add(v);
        }

        public void AddVert(UIVertex v) => _verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = _verts.Count;
            for (int i = 0; i < 4; i++) _verts.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => _verts[i] = vertex;

        public void Dispose() => Clear();
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected BaseMeshEffect() { }

        protected Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        protected Shadow() { }

        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        /// <summary>
        /// Unity clamps each component of this distance to ±600 and marks the graphic's vertices
        /// dirty when it is set; this stub stores the value as given and marks nothing.
        /// </summary>
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;

        /// <summary>The shadow would be a copy of the mesh under it; nothing is drawn, so the mesh stays.</summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    /// <summary>
    /// In Unity, Outline overrides ModifyMesh to add four shifted copies of the mesh; this stub
    /// inherits the empty ModifyMesh from Shadow, so the mesh stays unchanged.
    /// </summary>
    public class Outline : Shadow
    {
        protected Outline() { }
    }
}
