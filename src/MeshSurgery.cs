using System.Collections.Generic;
using UnityEngine;

namespace FirstPersonView;

/// <summary>
/// Builds copies of a skinned mesh without the triangles carried by some bones: the head for the
/// first-person camera, and the upper arms too while the vanilla arms are shown.
/// </summary>
internal static class MeshSurgery
{
    /// <summary>
    /// Keyed by source mesh instance ID. A null value records a mesh that nothing could be cut
    /// from, so it is not tried again.
    /// </summary>
    private static readonly Dictionary<int, Mesh> Headless = new();
    private static readonly Dictionary<int, Mesh> HeadlessArmless = new();
    private static readonly Dictionary<int, Mesh> Readable = new();
    private static readonly HashSet<int> Generated = new();

    /// <summary>
    /// The mesh itself when its data can be read on the CPU, else a readable copy of it.
    /// </summary>
    public static Mesh GetReadable(Mesh mesh)
    {
        if (mesh == null || mesh.isReadable)
            return mesh;
        if (!Readable.TryGetValue(mesh.GetInstanceID(), out var copy) || copy == null)
        {
            copy = Object.Instantiate(mesh);
            copy.name = mesh.name;
            Readable[mesh.GetInstanceID()] = copy;
        }
        return copy.isReadable ? copy : null;
    }

    public static bool IsGenerated(int instanceId)
    {
        return Generated.Contains(instanceId);
    }

    public static Mesh GetOrCreateHeadlessMesh(Mesh source, SkinnedMeshRenderer renderer, Transform head)
    {
        return GetOrCreate(Headless, source, renderer, head, null, null);
    }

    public static Mesh GetOrCreateHeadlessArmlessMesh(Mesh source, SkinnedMeshRenderer renderer, Transform head,
        Transform leftArm, Transform rightArm)
    {
        return GetOrCreate(HeadlessArmless, source, renderer, head, leftArm, rightArm);
    }

    private static Mesh GetOrCreate(Dictionary<int, Mesh> cache, Mesh source, SkinnedMeshRenderer renderer,
        Transform head, Transform leftArm, Transform rightArm)
    {
        if (source == null || renderer == null || head == null)
            return null;
        var id = source.GetInstanceID();
        // A cached null is a mesh nothing could be cut from; a destroyed copy is built again.
        if (cache.TryGetValue(id, out var mesh) && (ReferenceEquals(mesh, null) || mesh != null))
            return mesh;
        mesh = Create(source, renderer, head, leftArm, rightArm);
        cache[id] = mesh;
        if (mesh != null)
            Generated.Add(mesh.GetInstanceID());
        return mesh;
    }

    private static Mesh Create(Mesh source, SkinnedMeshRenderer renderer, Transform head, Transform leftArm,
        Transform rightArm)
    {
        var readable = GetReadable(source);
        if (readable == null)
            return null;
        var vertices = readable.vertices;
        var weights = readable.boneWeights;
        if (weights.Length != vertices.Length)
            return null;

        // Each bone counts as cut when it is one of the roots or lies below one.
        var bones = renderer.bones;
        var cutBone = new bool[bones.Length];
        for (var i = 0; i < bones.Length; i++)
        {
            var bone = bones[i];
            cutBone[i] = bone != null && (bone.IsChildOf(head) || (leftArm != null && bone.IsChildOf(leftArm))
                || (rightArm != null && bone.IsChildOf(rightArm)));
        }

        var cut = new float[vertices.Length];
        for (var i = 0; i < weights.Length; i++)
            cut[i] = GetCut(weights[i], cutBone);

        // A triangle goes when its corners carry more than half their weight on cut bones.
        var removed = false;
        var triangles = new List<int>[readable.subMeshCount];
        for (var submesh = 0; submesh < triangles.Length; submesh++)
        {
            var indices = readable.GetTriangles(submesh);
            var kept = new List<int>(indices.Length);
            for (var i = 0; i + 2 < indices.Length; i += 3)
            {
                if (cut[indices[i]] + cut[indices[i + 1]] + cut[indices[i + 2]] > 1.5f)
                {
                    removed = true;
                    continue;
                }
                kept.Add(indices[i]);
                kept.Add(indices[i + 1]);
                kept.Add(indices[i + 2]);
            }
            triangles[submesh] = kept;
        }
        if (!removed)
            return null;

        var mesh = new Mesh { name = source.name + (leftArm != null || rightArm != null ? " (FPV Headless Armless)" : " (FPV Headless)") };
        // The neck of the known body is closed with the dome; any other mesh stays open.
        if (NeckCap.TryApply(readable, vertices, weights, triangles, out var cap))
        {
            var count = vertices.Length;
            mesh.vertices = Append(vertices, cap.Positions);
            mesh.boneWeights = Append(weights, cap.Weights);
            SetAppended(readable.normals, cap.Normals, count, normals => mesh.normals = normals);
            SetAppended(readable.tangents, cap.Tangents, count, tangents => mesh.tangents = tangents);
            SetAppended(readable.uv, cap.Uvs, count, uvs => mesh.uv = uvs);
            foreach (var index in cap.Indices)
                triangles[0].Add(count + index);
        }
        else
        {
            mesh.vertices = vertices;
            mesh.boneWeights = weights;
            mesh.normals = readable.normals;
            mesh.tangents = readable.tangents;
            mesh.uv = readable.uv;
        }

        mesh.bindposes = readable.bindposes;
        mesh.subMeshCount = triangles.Length;
        for (var submesh = 0; submesh < triangles.Length; submesh++)
            mesh.SetTriangles(triangles[submesh], submesh);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static float GetCut(BoneWeight weight, bool[] cutBone)
    {
        return Cut(weight.boneIndex0, weight.weight0, cutBone) + Cut(weight.boneIndex1, weight.weight1, cutBone)
            + Cut(weight.boneIndex2, weight.weight2, cutBone) + Cut(weight.boneIndex3, weight.weight3, cutBone);
    }

    private static float Cut(int bone, float weight, bool[] cutBone)
    {
        return weight > 0f && bone >= 0 && bone < cutBone.Length && cutBone[bone] ? weight : 0f;
    }

    private static T[] Append<T>(T[] first, T[] second)
    {
        var result = new T[first.Length + second.Length];
        first.CopyTo(result, 0);
        second.CopyTo(result, first.Length);
        return result;
    }

    // A channel the source lacks stays empty, since a partial channel would not match the vertices.
    private static void SetAppended<T>(T[] source, T[] cap, int count, System.Action<T[]> set)
    {
        if (source.Length == count)
            set(Append(source, cap));
    }
}
