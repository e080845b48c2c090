/*
 * Holds a source mesh, its skinned renderer, bone and matrix arrays that start empty, a points
 * array that starts null, and a version number.
 */
using UnityEngine;

namespace FirstPersonView
{
    internal sealed class ClearanceState
    {
        public Mesh Source;
        public SkinnedMeshRenderer Body;
        public Transform[] Bones = System.Array.Empty<Transform>();
        public Matrix4x4[] Matrices = System.Array.Empty<Matrix4x4>();
        public ClearancePoint[] Points;
        public int Version;
    }
}
