/*
 * Builds a fixed set of sample points on a skinned body mesh and turns their live positions into
 * offsets in a container's axes. GetOffsets calls GetPoints, which rebuilds the cache only when
 * the mesh or renderer reference changes. The rebuild runs CreatePoints and then SetSlots, which
 * gives every bone one shared matrix slot. GetOffsets then refreshes those matrices once per call,
 * and every point reads from them. GetFallback supplies a separate pitch-based curve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FirstPersonView;

/// <summary>
/// The four arrays are parallel: entry i pairs a bone, a point in that bone's space, a normalized
/// weight and that bone's index into the shared matrix array.
/// </summary>
internal sealed class ClearancePoint
{
    public Transform[] Bones = Array.Empty<Transform>();

    public Vector3[] Locals = Array.Empty<Vector3>();

    public float[] Weights = Array.Empty<float>();

    public int[] Slots = Array.Empty<int>();

    public Vector3 GetPosition()
    {
        var sum = Vector3.zero;
        for (var i = 0; i < Bones.Length; i++)
            sum += Bones[i].TransformPoint(Locals[i]) * Weights[i];
        return sum;
    }

    /// <summary>
    /// Needs Slots from SetSlots and matrices filled by GetOffsets; the other overload reads the
    /// transforms directly instead.
    /// </summary>
    public Vector3 GetPosition(Matrix4x4[] matrices)
    {
        var sum = Vector3.zero;
        for (var i = 0; i < Slots.Length; i++)
            sum += matrices[Slots[i]].MultiplyPoint3x4(Locals[i]) * Weights[i];
        return sum;
    }
}

internal static class BodyClearance
{
    private const int EdgeSteps = 10;
    private const int FaceSteps = 5;

    /// <summary>
    /// Gives 10 rim vertices, 9 interior points on each of 8 edges (72) and 6 interior grid points
    /// on each of 3 faces (18), for 100 blends. Edge step 3 weights the ends 0.7 and 0.3. Face
    /// steps 1 and 1 give 0.2, 0.2 and 0.6.
    /// </summary>
    private static (int Vertex, float Weight)[][] CreateBlends()
    {
        var blends = new List<(int Vertex, float Weight)[]>();
        foreach (var vertex in RimVertices)
            blends.Add([(vertex, 1f)]);

        for (var index = 1; index < EdgeSteps; index++)
        {
            var weight = index / (float)EdgeSteps;
            foreach (var (first, last) in RimEdges)
                blends.Add([(first, 1 - weight), (last, weight)]);
        }

        for (var firstIndex = 1; firstIndex < FaceSteps - 1; firstIndex++)
        {
            for (var secondIndex = 1; firstIndex + secondIndex < FaceSteps; secondIndex++)
            {
                var first = firstIndex / (float)FaceSteps;
                var second = secondIndex / (float)FaceSteps;
                foreach (var (x, y, z) in RimFaces)
                    blends.Add([(x, first), (y, second), (z, 1 - first - second)]);
            }
        }

        return [.. blends];
    }

    private static readonly int[] RimVertices =
    [
        960,
        965,
        969,
        1007,
        1009,
        1035,
        1194,
        5254,
        6430,
        7321
    ];

    private static readonly (int First, int Last)[] RimEdges =
    [
        (960, 968),
        (968, 1011),
        (969, 1018),
        (1008, 1011),
        (1009, 1011),
        (1035, 1036),
        (5254, 5255),
        (7059, 7061)
    ];

    private static readonly (int X, int Y, int Z)[] RimFaces =
    [
        (968, 974, 1011),
        (1008, 1009, 1011),
        (6906, 6908, 6909)
    ];

    /// <summary>
    /// Static fields initialize in textual order, so this must stay below the three tables
    /// CreateBlends reads. Above them, it would read null arrays.
    /// </summary>
    private static readonly (int Vertex, float Weight)[][] Points = CreateBlends();

    /// <summary>
    /// Parallel to FallbackNeed, with the same length and ascending values for the interpolation in
    /// GetFallback.
    /// </summary>
    private static readonly float[] FallbackPitch =
    [
        0f, 10f, 20f, 30f, 40f, 50f, 60f, 70f, 75f, 80f
    ];

    private static readonly float[] FallbackNeed =
    [
        0f, 0f, 0.010f, 0.086f, 0.159f, 0.255f, 0.365f, 0.483f, 0.550f, 0.623f
    ];

    public static NeedView CreateView(Camera camera, float pitch, float yaw)
    {
        // The base of 0.5 is always added to the configured margin.
        var margin = 0.5f + ConfigManager.LookDownMargin.Value;
        return new NeedView(pitch, yaw, camera.fieldOfView, camera.aspect,
            camera.nearClipPlane, margin);
    }

    /// <summary>
    /// Offsets are emptied first, so they stay empty on a false return. Each offset is the point's
    /// displacement from reference, projected onto the container's right, up and forward axes.
    /// </summary>
    public static bool GetOffsets(LocalBodyState state, Vector3 reference, Transform container,
        List<Vector3> offsets)
    {
        offsets.Clear();
        var points = GetPoints(state);
        if (points == null)
            return false;
        var clearance = state.Clearance;
        var bones = clearance.Bones;
        var matrices = clearance.Matrices;
        for (var index = 0; index < bones.Length; index++)
        {
            // Unity's null check catches destroyed bones, and any one of them fails the whole
            // call.
            if (bones[index] == null)
                return false;
            matrices[index] = bones[index].localToWorldMatrix;
        }
        var right = container.right;
        var up = container.up;
        var forward = container.forward;
        foreach (var point in points)
        {
            var local = point.GetPosition(matrices) - reference;
            offsets.Add(new Vector3(Vector3.Dot(local, right),
                Vector3.Dot(local, up), Vector3.Dot(local, forward)));
        }
        return true;
    }

    private struct EvaluationState
    {
        public Transform[] bones;
        public Matrix4x4[] bindposes;
        public List<Transform> pointBones;
        public List<Vector3> locals;
        public List<float> pointWeights;
    }

    public static float GetNeed(List<Vector3> offsets, in NeedView view)
    {
        return view.GetNeed(offsets);
    }

    /// <summary>
    /// Piecewise linear lookup: pitch 35 lies halfway between 30 and 40, giving (0.086 + 0.159) / 2
    /// = 0.1225. Pitches at or below 0 give 0, and pitches above 80 give 0.623.
    /// </summary>
    public static float GetFallback(float pitch)
    {
        if (pitch <= FallbackPitch[0])
            return FallbackNeed[0];
        for (var index = 1; index < FallbackPitch.Length; index++)
        {
            if (pitch <= FallbackPitch[index])
            {
                var weight = Mathf.InverseLerp(FallbackPitch[index - 1], FallbackPitch[index], pitch);
                return Mathf.Lerp(FallbackNeed[index - 1], FallbackNeed[index], weight);
            }
        }
        return FallbackNeed[^1];
    }

    private static ClearancePoint[] GetPoints(LocalBodyState state)
    {
        var clearance = state.Clearance;
        var mesh = state.OriginalBodyMesh;
        var body = state.BodyRenderer;
        if (mesh == null || body == null)
            return null;
        // Compared by reference. A null result from CreatePoints is cached as well, so it is not
        // retried until the mesh or renderer changes.
        if (!ReferenceEquals(clearance.Source, mesh) || !ReferenceEquals(clearance.Body, body))
        {
            clearance.Source = mesh;
            clearance.Body = body;
            clearance.Points = null;
            clearance.Version++;
            clearance.Points = CreatePoints(mesh, body);
            SetSlots(clearance);
        }
        return clearance.Points;
    }

    /// <summary>
    /// Each distinct bone gets the slot of its first appearance. With null Points, both arrays end
    /// up empty.
    /// </summary>
    private static void SetSlots(ClearanceState clearance)
    {
        var bones = new List<Transform>();
        foreach (var point in clearance.Points ?? Array.Empty<ClearancePoint>())
        {
            point.Slots = new int[point.Bones.Length];
            for (var index = 0; index < point.Bones.Length; index++)
            {
                var slot = bones.IndexOf(point.Bones[index]);
                if (slot < 0)
                {
                    slot = bones.Count;
                    bones.Add(point.Bones[index]);
                }
                point.Slots[index] = slot;
            }
        }
        clearance.Bones = [.. bones];
        clearance.Matrices = new Matrix4x4[bones.Count];
    }

    private static ClearancePoint[] CreatePoints(Mesh mesh, SkinnedMeshRenderer body)
    {
        // The hard-coded vertex indices assume a mesh with exactly this many vertices.
        if (mesh.vertexCount != 7998)
            return null;
        var readable = MeshSurgery.GetReadable(mesh);
        if (readable == null)
            return null;
        var vertices = readable.vertices;
        var weights = readable.boneWeights;
        var bindposes = readable.bindposes;
        var bones = body.bones;
        if (vertices.Length != 7998 || weights.Length != vertices.Length)
            return null;
        var evaluationState = new EvaluationState
        {
            bones = bones,
            bindposes = bindposes,
            pointBones = [],
            locals = [],
            pointWeights = []
        };

        // Reused buffers for up to four influences per vertex.
        var influences = new int[4];
        var shares = new float[4];
        var points = new ClearancePoint[Points.Length];
        for (var pointIndex = 0; pointIndex < points.Length; pointIndex++)
        {
            evaluationState.pointBones.Clear();
            evaluationState.locals.Clear();
            evaluationState.pointWeights.Clear();
            foreach (var (vertexIndex, vertexWeight) in Points[pointIndex])
            {
                // Any bad vertex or bone aborts the whole build with null, rather than skipping
                // one point.
                if (vertexIndex < 0 || vertexIndex >= vertices.Length)
                    return null;
                var count = SkinBones.GetShares(weights[vertexIndex], influences, shares);
                if (count == 0)
                    return null;
                var position = vertices[vertexIndex];
                for (var influenceIndex = 0; influenceIndex < count; influenceIndex++)
                {
                    // Adds one entry per vertex and influence pair, weighted by blend weight times
                    // influence share. The same bone can appear several times in one point.
                    if (!AddBone(influences[influenceIndex], vertexWeight * shares[influenceIndex],
                            position, evaluationState))
                        return null;
                }
            }
            var sum = 0f;
            foreach (var weight in evaluationState.pointWeights)
                sum += weight;
            // The negated comparison also catches NaN.
            if (!(sum > 0))
                return null;
            // For example, weights 0.2 and 0.6 sum to 0.8 and become 0.25 and 0.75.
            var normalized = evaluationState.pointWeights.ToArray();
            for (var index = 0; index < normalized.Length; index++)
                normalized[index] /= sum;
            points[pointIndex] = new ClearancePoint
            {
                Bones = [.. evaluationState.pointBones],
                Locals = [.. evaluationState.locals],
                Weights = normalized
            };
        }
        return points;
    }

    /// <summary>
    /// Skips zero or negative shares but still reports success. It fails only on a bone index
    /// outside either array or on a missing bone.
    /// </summary>
    private static bool AddBone(int index, float share, Vector3 position,
        in EvaluationState state)
    {
        if (share <= 0)
            return true;
        if (index < 0 || index >= state.bones.Length || index >= state.bindposes.Length ||
            state.bones[index] == null)
            return false;
        state.pointBones.Add(state.bones[index]);
        // The bind pose maps the mesh-space vertex into the bone's space, so the bone's current
        // local-to-world transform gives the vertex's present skinned position.
        state.locals.Add(state.bindposes[index].MultiplyPoint3x4(position));
        state.pointWeights.Add(share);
        return true;
    }
}
