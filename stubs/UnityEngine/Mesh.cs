// Stand-in for the Unity engine: Mesh (plain fields, so Instantiate's member copy duplicates it; array getters return copies).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every mesh array in plain fields and clones it on each get and set, so callers never
    /// share storage with the mesh.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector4[] t = new Vector4[0];
        Color32[] c = new Color32[0];
        BoneWeight[] w = new BoneWeight[0];
        Matrix4x4[] bp = new Matrix4x4[0];
        Vector4[][] uv = new Vector4[8][];
        List<int[]> tris = new List<int[]> { new int[0] };
        List<string> shapes = new List<string>();
        bool readable = true;
        static T[] C<T>(T[] a) => (T[])a.Clone();
        /// <summary>
        /// The getters ignore readable and still return data after UploadMeshData(true), unlike
        /// Unity, which logs an error and returns an empty array.
        /// </summary>
        public Vector3[] vertices { get => C(v); set => v = C(value); }
        public Vector3[] normals { get => C(n); set => n = C(value); }
        public Vector4[] tangents { get => C(t); set => t = C(value); }
        public Color32[] colors32 { get => C(c); set => c = C(value); }
        public BoneWeight[] boneWeights { get => C(w); set => w = C(value); }
        public Matrix4x4[] bindposes { get => C(bp); set => bp = C(value); }
        public int vertexCount => v.Length;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => readable;
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (uv[channel] != null) uvs.AddRange(uv[channel]); }
        public void SetUVs(int channel, Vector4[] uvs) => uv[channel] = C(uvs);
        public int subMeshCount
        {
            get => tris.Count;
            set { while (tris.Count > value) tris.RemoveAt(tris.Count - 1); while (tris.Count < value) tris.Add(new int[0]); }
        }
        public int[] GetTriangles(int submesh) => C(tris[submesh]);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            tris[submesh] = C(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = default; return; }
            Vector3 min = v[0], max = v[0];
            foreach (Vector3 p in v) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        // As in Unity, UploadMeshData(true) drops the CPU copy: the mesh is no longer readable.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }
        public int blendShapeCount => shapes.Count;
        public int GetBlendShapeIndex(string blendShapeName) => shapes.IndexOf(blendShapeName);
        // Only the shape's name is kept: the stand-in draws nothing, so frames have no effect.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!shapes.Contains(shapeName)) shapes.Add(shapeName);
        }
    }
}
