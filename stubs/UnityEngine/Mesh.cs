// Stand-in for UnityEngine.Mesh (the engine is not available here): keeps vertices, sub-mesh triangles,
// normals, uvs and colours; RecalculateBounds and RecalculateNormals compute real results from them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public int vertexCount => _vertices.Length;
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color32[] colors32 { get => _colors.Select(c => (Color32)c).ToArray(); set => _colors = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        public int blendShapeCount => 0; // no blend shapes are ever added here

        // Setting the triangles makes a single sub-mesh, as the engine does.
        public int[] triangles
        {
            get => _subMeshes.SelectMany(t => t).ToArray();
            set { _subMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (value < _subMeshes.Count) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // A sub-mesh index past the end grows subMeshCount here, whereas Unity reports it as
            // out of bounds and sets nothing; indices are also not checked against the vertex
            // count, as Unity checks them.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped, whereas Unity keeps up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => _colors = inColors.Select(c => (Color)c).ToArray();

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0];
            _subMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Empty: with markNoLongerReadable true, Unity frees the CPU-side data, but here the mesh
        /// stays readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // Tangents are not kept: nothing here reads them.
        public void RecalculateTangents() { }

        // A skinned renderer's current pose: with nothing animating, its mesh as authored.
        internal void CopyFrom(Mesh source)
        {
            _vertices = (Vector3[])source._vertices.Clone(); _normals = (Vector3[])source._normals.Clone();
            _uv = (Vector2[])source._uv.Clone(); _colors = (Color[])source._colors.Clone();
            _subMeshes = source._subMeshes.Select(s => (int[])s.Clone()).ToList();
            bounds = source.bounds;
        }
    }
}
