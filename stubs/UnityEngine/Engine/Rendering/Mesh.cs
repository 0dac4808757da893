// Part of the stand-in for the Unity engine: Mesh, holding real vertex and index data so the game's mesh building runs.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Color[] _colors = new Color[0];
        Vector4[][] _uvs = new Vector4[8][];
        int[] _indices = new int[0];
        List<SubMeshDescriptor> _subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };

        public Mesh() { }

        internal override void AfterClone()
        {
            base.AfterClone();
            _uvs = _uvs.Select(uv => uv == null ? null : (Vector4[])uv.Clone()).ToArray();
            _subMeshes = new List<SubMeshDescriptor>(_subMeshes);
        }

        /// <summary>
        /// The format is only stored. Unity limits a UInt16 mesh to 65535 vertices, but no limit is
        /// checked here.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])value.Clone(); }
        public Vector2[] uv
        {
            get => (_uvs[0] ?? new Vector4[0]).Select(v => (Vector2)v).ToArray();
            set => _uvs[0] = value.Select(v => (Vector4)v).ToArray();
        }
        public int[] triangles
        {
            get => Enumerable.Range(0, subMeshCount).SelectMany(s => GetTriangles(s)).ToArray();
            set
            {
                _subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
                _indices = new int[0];
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add(new SubMeshDescriptor(_indices.Length, 0));
                if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _colors = new Color[0];
            _uvs = new Vector4[8][];
            _indices = new int[0];
            _subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            boneWeights = new BoneWeight[0];
        }

        public void MarkDynamic() { }
        /// <summary>
        /// The vertex and index arrays are kept after the mesh is marked no longer readable, so
        /// later reads still return data. Unity frees its CPU copy of the mesh, and later reads
        /// fail.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { isReadable = !markNoLongerReadable; }

        public void SetVertices(IEnumerable<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(IEnumerable<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetTangents(IEnumerable<Vector4> inTangents) => _tangents = inTangents.ToArray();
        public void SetColors(IEnumerable<Color> inColors) => _colors = inColors.ToArray();
        public void SetColors(IEnumerable<Color32> inColors) => _colors = inColors.Select(c => (Color)c).ToArray();
        public void SetUVs(int channel, IEnumerable<Vector2> uvs) => _uvs[channel] = uvs.Select(v => (Vector4)v).ToArray();
        public void SetUVs(int channel, IEnumerable<Vector3> uvs) => _uvs[channel] = uvs.Select(v => (Vector4)v).ToArray();
        public void SetUVs(int channel, IEnumerable<Vector4> uvs) => _uvs[channel] = uvs.ToArray();

        public SubMeshDescriptor GetSubMesh(int index) => _subMeshes[index];
        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].topology;

        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);

        /// <summary>
        /// applyBaseVertex is ignored and baseVertex is never added. Unity adds a sub-mesh's
        /// baseVertex to each index when applyBaseVertex is true.
        /// </summary>
        public int[] GetTriangles(int submesh, bool applyBaseVertex)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            SubMeshDescriptor sub = _subMeshes[submesh];
            var result = new int[sub.indexCount];
            Array.Copy(_indices, sub.indexStart, result, 0, sub.indexCount);
            return result;
        }

        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public void SetTriangles(IEnumerable<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);

        // Lays the sub-meshes' indices out one after another, with this sub-mesh's replaced.
        public void SetTriangles(IEnumerable<int> triangles, int submesh, bool calculateBounds)
        {
            // When the sub-mesh index is past the end, the mesh grows to fit it. Unity logs an
            // out-of-range error instead. No index is checked against vertexCount, whereas Unity
            // rejects indices that point past the last vertex.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            var lists = Enumerable.Range(0, subMeshCount).Select(s => s == submesh ? triangles.ToArray() : GetTriangles(s)).ToList();
            var flat = new List<int>();
            for (int s = 0; s < lists.Count; s++)
            {
                _subMeshes[s] = new SubMeshDescriptor(flat.Count, lists[s].Length) { topology = MeshTopology.Triangles };
                flat.AddRange(lists[s]);
            }
            _indices = flat.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            // The index buffer is enlarged to fit the data, and the sub-mesh descriptors are left
            // as they were. Unity requires SetIndexBufferParams to size the buffer first and
            // rejects a range that runs past it.
            if (_indices.Length < meshBufferStart + count) Array.Resize(ref _indices, meshBufferStart + count);
            for (int i = 0; i < count; i++) _indices[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
        }

        public NativeArray<byte> GetBonesPerVertex()
            => new NativeArray<byte>(boneWeights.Select(w => (byte)((w.weight0 > 0 ? 1 : 0) + (w.weight1 > 0 ? 1 : 0) + (w.weight2 > 0 ? 1 : 0) + (w.weight3 > 0 ? 1 : 0))).ToArray());

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var all = new List<BoneWeight1>();
            foreach (BoneWeight w in boneWeights)
            {
                if (w.weight0 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 });
                if (w.weight1 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 });
                if (w.weight2 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 });
                if (w.weight3 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 });
            }
            return new NativeArray<BoneWeight1>(all.ToArray());
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals, summed at each vertex.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            for (int s = 0; s < subMeshCount; s++)
            {
                int[] tris = GetTriangles(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a >= sums.Length || b >= sums.Length || c >= sums.Length) continue;
                    Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sums[a] += n; sums[b] += n; sums[c] += n;
                }
            }
            _normals = sums.Select(n => n.normalized).ToArray();
        }

        /// <summary>
        /// UV coordinates are not used. Each tangent is only a unit vector at right angles to its
        /// normal, with w = 1. Unity derives tangents from the mesh's UVs.
        /// </summary>
        public void RecalculateTangents()
        {
            if (_normals.Length != _vertices.Length) RecalculateNormals();
            _tangents = _normals.Select(n =>
            {
                Vector3 t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.forward).normalized;
                return new Vector4(t.x, t.y, t.z, 1f);
            }).ToArray();
        }

        /// <summary>
        /// The result keeps only positions, normals, UV channel 0 and colours. Tangents, the other
        /// UV channels, bone weights and bind poses are dropped, which Unity's CombineMeshes
        /// carries over.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv0 = new List<Vector4>();
            var colors = new List<Color>();
            var perSub = new List<List<int>>();
            foreach (CombineInstance part in combine)
            {
                if (part.mesh == null) continue;
                Matrix4x4 m = useMatrices ? part.transform : Matrix4x4.identity;
                int offset = vertices.Count;
                vertices.AddRange(part.mesh._vertices.Select(v => m.MultiplyPoint3x4(v)));
                Vector3[] partNormals = part.mesh._normals.Length == part.mesh._vertices.Length ? part.mesh._normals : new Vector3[part.mesh._vertices.Length];
                normals.AddRange(partNormals.Select(n => m.MultiplyVector(n).normalized));
                Vector4[] partUv = part.mesh._uvs[0] != null && part.mesh._uvs[0].Length == part.mesh._vertices.Length ? part.mesh._uvs[0] : new Vector4[part.mesh._vertices.Length];
                uv0.AddRange(partUv);
                Color[] partColors = part.mesh._colors.Length == part.mesh._vertices.Length ? part.mesh._colors : Enumerable.Repeat(Color.white, part.mesh._vertices.Length).ToArray();
                colors.AddRange(partColors);
                IEnumerable<int> subs = mergeSubMeshes ? Enumerable.Range(0, part.mesh.subMeshCount) : new[] { part.subMeshIndex };
                var tris = subs.SelectMany(s => part.mesh.GetTriangles(s)).Select(i => i + offset).ToList();
                if (mergeSubMeshes && perSub.Count > 0) perSub[0].AddRange(tris);
                else perSub.Add(tris);
            }
            Clear();
            _vertices = vertices.ToArray();
            _normals = normals.ToArray();
            _uvs[0] = uv0.ToArray();
            _colors = colors.ToArray();
            subMeshCount = Math.Max(1, perSub.Count);
            for (int s = 0; s < perSub.Count; s++) SetTriangles(perSub[s], s, false);
            RecalculateBounds();
        }

        // The engine's built-in shapes: a box of the shape's size stands in for each.
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 half = type switch
            {
                PrimitiveType.Capsule => new Vector3(0.5f, 1f, 0.5f),
                PrimitiveType.Cylinder => new Vector3(0.5f, 1f, 0.5f),
                PrimitiveType.Plane => new Vector3(5f, 0f, 5f),
                PrimitiveType.Quad => new Vector3(0.5f, 0.5f, 0f),
                _ => new Vector3(0.5f, 0.5f, 0.5f)
            };
            var mesh = new Mesh { name = type.ToString() };
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++) corners.Add(Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            mesh.SetVertices(corners);
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) : this()
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
    }
}
