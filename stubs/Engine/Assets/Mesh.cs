// Stand-in for the Unity engine (UnityEngine): meshes holding real vertex, normal, uv, color and index arrays.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        public bool isReadable => true;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set
            {
                m_SubMeshes.Clear();
                m_SubMeshes.Add((int[])value.Clone());
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (value < m_SubMeshes.Count) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UV = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes.Clear();
            m_SubMeshes.Add(new int[0]);
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_Vertices = (Vector3[])inVertices.Clone();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channel 0 is kept, and uvs for any other channel are dropped without notice;
            // Unity stores several UV channels.
            if (channel == 0) m_UV = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("Mesh.SetTriangles: index out of bounds of the vertex array.");
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(m_Normals); }
        public void GetTangents(List<Vector4> result) { result.Clear(); result.AddRange(m_Tangents); }
        public void GetColors(List<Color> result) { result.Clear(); result.AddRange(m_Colors); }
        public void GetUVs(int channel, List<Vector2> result)
        {
            result.Clear();
            if (channel == 0) result.AddRange(m_UV);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_Vertices[tris[i + 1]] - m_Vertices[tris[i]], m_Vertices[tris[i + 2]] - m_Vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        internal override Object CloneShallow()
        {
            var copy = (Mesh)base.CloneShallow();
            copy.m_SubMeshes = m_SubMeshes.Select(t => (int[])t.Clone()).ToList();
            return copy;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// The argument is ignored and isReadable stays true; in Unity, passing true frees the
        /// mesh's CPU-side data so it can no longer be read.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            var t = new List<int>();
            void Quad(Vector3 c, Vector3 u, Vector3 w)
            {
                int i = v.Count;
                v.Add(c - u - w); v.Add(c - u + w); v.Add(c + u + w); v.Add(c + u - w);
                t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            switch (type)
            {
                case PrimitiveType.Quad: Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f); break;
                // A single quad of 10 by 10 units; Unity's plane primitive has the same size but
                // is split into a 10 by 10 grid of quads.
                case PrimitiveType.Plane: Quad(Vector3.zero, Vector3.right * 5f, Vector3.forward * 5f); break;
                default:
                {
                    // Cube and Sphere both become a unit box, and every other type becomes a 1 by
                    // 2 by 1 box, with h holding the half sizes; Unity builds rounded meshes for
                    // spheres, capsules and cylinders.
                    Vector3 h = type == PrimitiveType.Cube || type == PrimitiveType.Sphere ? Vector3.one * 0.5f : new Vector3(0.5f, 1f, 0.5f);
                    Quad(new Vector3(h.x, 0, 0), Vector3.forward * h.z, Vector3.up * h.y);
                    Quad(new Vector3(-h.x, 0, 0), Vector3.up * h.y, Vector3.forward * h.z);
                    Quad(new Vector3(0, h.y, 0), Vector3.right * h.x, Vector3.forward * h.z);
                    Quad(new Vector3(0, -h.y, 0), Vector3.forward * h.z, Vector3.right * h.x);
                    Quad(new Vector3(0, 0, h.z), Vector3.up * h.y, Vector3.right * h.x);
                    Quad(new Vector3(0, 0, -h.z), Vector3.right * h.x, Vector3.up * h.y);
                    break;
                }
            }
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            return m;
        }
    }
}
