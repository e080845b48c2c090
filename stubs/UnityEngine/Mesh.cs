// Stand-in for the Unity engine's Mesh and skinning data (UnityEngine.CoreModule): stores
// vertices, normals, tangents, uvs, bone weights, bind poses and per-submesh triangles.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = Vector3.Min(min, point);
            Vector3 high = Vector3.Max(max, point);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = Array.Empty<Vector3>();
        private Vector3[] normalArray = Array.Empty<Vector3>();
        private Vector4[] tangentArray = Array.Empty<Vector4>();
        private Vector2[] uvArray = Array.Empty<Vector2>();
        private BoneWeight[] weightArray = Array.Empty<BoneWeight>();
        private Matrix4x4[] bindposeArray = Array.Empty<Matrix4x4>();
        private List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };

        // Every mesh the stand-in makes keeps its data on the CPU.
        public bool isReadable => true;

        public int vertexCount => vertexArray.Length;

        public Vector3[] vertices
        {
            get => Copy(vertexArray);
            set => vertexArray = Copy(value);
        }

        public Vector3[] normals
        {
            get => Copy(normalArray);
            set => normalArray = Copy(value);
        }

        public Vector4[] tangents
        {
            get => Copy(tangentArray);
            set => tangentArray = Copy(value);
        }

        public Vector2[] uv
        {
            get => Copy(uvArray);
            set => uvArray = Copy(value);
        }

        public BoneWeight[] boneWeights
        {
            get => Copy(weightArray);
            set => weightArray = Copy(value);
        }

        public Matrix4x4[] bindposes
        {
            get => Copy(bindposeArray);
            set => bindposeArray = Copy(value);
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(Array.Empty<int>());
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        /// <summary>
        /// Set-only in this stub; Unity's triangles getter returns the indices of all submeshes
        /// together.
        /// </summary>
        public int[] triangles
        {
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int[] GetTriangles(int submesh) => Copy(submeshes[submesh]);

        public uint GetIndexCount(int submesh) => (uint)submeshes[submesh].Length;

        public void SetTriangles(int[] list, int submesh) => SetTriangles((IEnumerable<int>)list, submesh);

        public void SetTriangles(List<int> list, int submesh) => SetTriangles((IEnumerable<int>)list, submesh);

        private void SetTriangles(IEnumerable<int> list, int submesh)
        {
            int[] indices = new List<int>(list).ToArray();
            // Bad input throws here, whereas Unity logs an error and leaves the triangles
            // unchanged.
            if (indices.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3.");
            foreach (int index in indices)
                if (index < 0 || index >= vertexArray.Length) throw new ArgumentException("Triangle index out of range: " + index);
            // A submesh index past the last one grows the list here; Unity logs an error for such
            // an index instead.
            if (submesh >= submeshes.Count) subMeshCount = submesh + 1;
            submeshes[submesh] = indices;
        }

        public Bounds bounds
        {
            get
            {
                if (vertexArray.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                var result = new Bounds(vertexArray[0], Vector3.zero);
                foreach (Vector3 vertex in vertexArray) result.Encapsulate(vertex);
                return result;
            }
        }

        /// <summary>
        /// Empty because bounds is recomputed from the vertices on each read; Unity stores bounds
        /// and refreshes them through this call.
        /// </summary>
        public void RecalculateBounds() { }

        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            foreach (int[] list in submeshes)
            {
                for (int i = 0; i + 2 < list.Length; i += 3)
                {
                    Vector3 a = vertexArray[list[i]];
                    Vector3 face = Vector3.Cross(vertexArray[list[i + 1]] - a, vertexArray[list[i + 2]] - a);
                    sums[list[i]] += face;
                    sums[list[i + 1]] += face;
                    sums[list[i + 2]] += face;
                }
            }

            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        private static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();
    }
}
