// Stand-in's blank placeholder player model: a bone hierarchy named like the game's, and a blank
// body mesh shaped to the raw vertex indices the plug-in names (the neck rim, the two dropped
// triangles and the collar points it samples for clearance).
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class PlaceholderModel
{
    public Transform ModelRoot;
    public Transform Metarig;
    public Transform HandR;
    public SkinnedMeshRenderer Body;

    private const int VertexCount = 7998;

    // Bone order of Body.bones.
    private const int Hip = 0, Spine1 = 1, Spine2 = 2, NeckBone = 3, HeadBone = 4;
    private const int ShoulderL = 5, UpperL = 6, LowerL = 7, HandL = 8;
    private const int ShoulderR = 9, UpperR = 10, LowerR = 11, HandRight = 12;
    private const int ThighL = 13, ShinL = 14, ThighR = 15, ShinR = 16;

    // The torso is a tube of 19 columns whose open top row is the neck rim, in rim order.
    private static readonly int[] Rim =
    {
        1192, 929, 936, 969, 1018, 1016, 1014, 1007, 1008, 1011, 968, 966, 991, 995, 918, 1174, 1177, 1187, 1190,
    };

    // Collar vertices the plug-in samples: index, torso column, rows below the rim.
    private static readonly int[,] Collar =
    {
        { 960, 10, 12 }, { 965, 11, 12 }, { 974, 9, 8 }, { 1009, 8, 8 }, { 1035, 5, 12 }, { 1036, 4, 12 },
        { 1194, 1, 14 }, { 5254, 13, 14 }, { 5255, 12, 14 }, { 6430, 2, 16 }, { 7321, 7, 18 },
        { 7059, 3, 10 }, { 7061, 3, 12 }, { 6906, 6, 10 }, { 6908, 7, 10 }, { 6909, 6, 11 },
    };

    // The two triangles the plug-in drops: a flap over the rim edge 995-918 and one on the chest.
    private const int RimFlap = 921;
    private static readonly int[] ChestFlap = { 935, 933, 927 };

    // Vertex budget: torso 19 * 101 + 1, head 32 * 23 + 2, four limbs 12 * 111 + 2 each, and the
    // 4 flap vertices, which is 1920 + 738 + 5336 + 4 = 7998.
    private const int TorsoRows = 101;
    private const float TorsoBottom = 0.88f;
    private const float RowStep = 0.006f;
    private const float RimHeight = TorsoBottom + (TorsoRows - 1) * RowStep;
    private const int LimbRows = 111;
    private const int LimbSides = 12;

    // Torso cross-sections (mesh z up): half width along x and half depth along y per height.
    private static readonly float[] TorsoHeights = { 0.88f, 1.00f, 1.15f, 1.30f, 1.36f, 1.41f, 1.44f, 1.48f };
    private static readonly float[] TorsoWidths = { 0.15f, 0.16f, 0.155f, 0.18f, 0.19f, 0.12f, 0.065f, 0.065f };
    private static readonly float[] TorsoDepths = { 0.10f, 0.105f, 0.10f, 0.11f, 0.11f, 0.085f, 0.065f, 0.065f };

    public static PlaceholderModel Build(Transform playerRoot)
    {
        var model = new PlaceholderModel();
        model.ModelRoot = AddBone("ScavengerModel", playerRoot, 0f, 0f);
        model.Metarig = AddBone("metarig", model.ModelRoot, 0f, 0f);
        var hips = AddBone("spine", model.Metarig, 0f, 1.00f);
        var spine1 = AddBone("spine.001", hips, 0f, 0.15f);
        var spine2 = AddBone("spine.002", spine1, 0f, 0.15f);
        var neck = AddBone("spine.003", spine2, 0f, 0.15f);
        var head = AddBone("spine.004", neck, 0f, 0.05f);
        var shoulderL = AddBone("shoulder.L", neck, -0.04f, -0.02f);
        var upperL = AddBone("arm.L_upper", shoulderL, -0.19f, -0.06f);
        var lowerL = AddBone("arm.L_lower", upperL, 0f, -0.27f);
        var handL = AddBone("hand.L", lowerL, 0f, -0.25f);
        var shoulderR = AddBone("shoulder.R", neck, 0.04f, -0.02f);
        var upperR = AddBone("arm.R_upper", shoulderR, 0.19f, -0.06f);
        var lowerR = AddBone("arm.R_lower", upperR, 0f, -0.27f);
        model.HandR = AddBone("hand.R", lowerR, 0f, -0.25f);
        var thighL = AddBone("thigh.L", hips, -0.09f, -0.06f);
        var shinL = AddBone("shin.L", thighL, 0f, -0.45f);
        var thighR = AddBone("thigh.R", hips, 0.09f, -0.06f);
        var shinR = AddBone("shin.R", thighR, 0f, -0.45f);

        var bones = new[]
        {
            hips, spine1, spine2, neck, head,
            shoulderL, upperL, lowerL, handL, shoulderR, upperR, lowerR, model.HandR,
            thighL, shinL, thighR, shinR,
        };
        var lod = new GameObject("LOD1");
        lod.transform.SetParent(model.ModelRoot, false);
        // The mesh is z-up, as exported from a z-up modeller: mesh +z is up and mesh -y forward.
        lod.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        model.Body = lod.AddComponent<SkinnedMeshRenderer>();
        model.Body.bones = bones;
        model.Body.rootBone = hips;
        model.Body.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "PlaceholderBody" } };

        var mesh = BuildMesh();
        var bindposes = new Matrix4x4[bones.Length];
        for (var i = 0; i < bones.Length; i++)
            bindposes[i] = bones[i].worldToLocalMatrix * lod.transform.localToWorldMatrix;
        mesh.bindposes = bindposes;
        model.Body.sharedMesh = mesh;
        return model;
    }

    private static Transform AddBone(string name, Transform parent, float x, float y)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = new Vector3(x, y, 0f);
        return bone;
    }

    private static Mesh BuildMesh()
    {
        var reserved = new HashSet<int>(Rim) { RimFlap };
        reserved.UnionWith(ChestFlap);
        var pins = new Dictionary<(int, int), int>();
        for (var i = 0; i < Rim.Length; i++)
            pins[(TorsoRows - 1, i)] = Rim[i];
        for (var i = 0; i < Collar.GetLength(0); i++)
        {
            reserved.Add(Collar[i, 0]);
            pins[(TorsoRows - 1 - Collar[i, 2], Collar[i, 1])] = Collar[i, 0];
        }
        var builder = new Builder(reserved);

        // Torso and neck: skinned up the spine, the rim mostly to spine.003 with a little head.
        int[] spine = { Hip, Spine1, Spine2, NeckBone, HeadBone };
        float[] spineHeights = { 1.00f, 1.15f, 1.30f, 1.45f, 1.64f };
        builder.AddTube(TorsoRows, Rim.Length, (row, column) => TorsoPoint(column, TorsoBottom + row * RowStep, 1f),
            point => Chain(point.z, spine, spineHeights), new Vector3(0f, 0f, TorsoBottom - 0.02f), null, pins);

        // Head: a closed ellipsoid above the rim, all on the head bone.
        var centre = new Vector3(0f, 0f, 1.62f);
        var radii = new Vector3(0.095f, 0.11f, 0.12f);
        builder.AddTube(23, 32, (row, column) =>
            {
                var polar = Mathf.PI * (row + 1) / 24f;
                var angle = 2f * Mathf.PI * column / 32f;
                return centre + new Vector3(radii.x * Mathf.Sin(polar) * Mathf.Cos(angle),
                    radii.y * Mathf.Sin(polar) * Mathf.Sin(angle), -radii.z * Mathf.Cos(polar));
            },
            point => new BoneWeight { boneIndex0 = HeadBone, weight0 = 1f },
            centre - new Vector3(0f, 0f, radii.z), centre + new Vector3(0f, 0f, radii.z));

        // Arms hang at the sides (left is -x) and end in the hands; legs stand on the root.
        float[] armHeights = { 0.74f, 0.86f, 1.10f, 1.40f };
        float[] armRadii = { 0.025f, 0.03f, 0.04f, 0.045f };
        float[] armBoneHeights = { 0.85f, 1.10f, 1.37f };
        AddLimb(builder, -0.23f, armHeights, armRadii, new[] { HandL, LowerL, UpperL }, armBoneHeights);
        AddLimb(builder, 0.23f, armHeights, armRadii, new[] { HandRight, LowerR, UpperR }, armBoneHeights);
        float[] legHeights = { 0.04f, 0.49f, 0.92f };
        float[] legRadii = { 0.045f, 0.05f, 0.07f };
        float[] legBoneHeights = { 0.49f, 0.94f };
        AddLimb(builder, -0.09f, legHeights, legRadii, new[] { ShinL, ThighL }, legBoneHeights);
        AddLimb(builder, 0.09f, legHeights, legRadii, new[] { ShinR, ThighR }, legBoneHeights);

        // The rim flap lies in the rim plane, just inside the hole over the edge 995-918; the chest
        // flap floats a few millimetres in front of the upper chest.
        var rimSkin = Chain(RimHeight, spine, spineHeights);
        builder.Add(TorsoPoint(13.5f, RimHeight, 0.7f), rimSkin, Vector2.zero, RimFlap);
        builder.AddTriangle(995, 918, RimFlap);
        builder.Add(TorsoPoint(6.2f, 1.385f, 1.03f), Chain(1.385f, spine, spineHeights), Vector2.zero, ChestFlap[0]);
        builder.Add(TorsoPoint(6.8f, 1.385f, 1.03f), Chain(1.385f, spine, spineHeights), Vector2.zero, ChestFlap[1]);
        builder.Add(TorsoPoint(6.5f, 1.40f, 1.03f), Chain(1.40f, spine, spineHeights), Vector2.zero, ChestFlap[2]);
        builder.AddTriangle(ChestFlap[0], ChestFlap[1], ChestFlap[2]);
        return builder.ToMesh();
    }

    // Column 6.5 faces forward (mesh -y), and columns run counter-clockwise seen from above.
    private static Vector3 TorsoPoint(float column, float z, float scale)
    {
        var angle = (-0.5f * Mathf.PI) + ((column - 6.5f) * 2f * Mathf.PI / Rim.Length);
        return new Vector3(Interpolate(TorsoHeights, TorsoWidths, z) * scale * Mathf.Cos(angle),
            Interpolate(TorsoHeights, TorsoDepths, z) * scale * Mathf.Sin(angle), z);
    }

    private static void AddLimb(Builder builder, float x, float[] heights, float[] radii, int[] bones, float[] boneHeights)
    {
        var bottom = heights[0];
        var step = (heights[heights.Length - 1] - bottom) / (LimbRows - 1);
        builder.AddTube(LimbRows, LimbSides, (row, column) =>
            {
                var z = bottom + row * step;
                var radius = Interpolate(heights, radii, z);
                var angle = 2f * Mathf.PI * column / LimbSides;
                return new Vector3(x + radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), z);
            },
            point => Chain(point.z, bones, boneHeights),
            new Vector3(x, 0f, bottom - 0.02f), new Vector3(x, 0f, heights[heights.Length - 1] + 0.02f));
    }

    private static float Interpolate(float[] keys, float[] values, float at)
    {
        if (at <= keys[0]) return values[0];
        for (var i = 1; i < keys.Length; i++)
            if (at <= keys[i]) return Mathf.Lerp(values[i - 1], values[i], (at - keys[i - 1]) / (keys[i] - keys[i - 1]));
        return values[values.Length - 1];
    }

    // Blends linearly between the two bones whose heights (ascending) bracket z.
    private static BoneWeight Chain(float z, int[] bones, float[] heights)
    {
        for (var i = 1; i < bones.Length; i++)
        {
            if (z < heights[i])
            {
                var share = Mathf.Clamp01((z - heights[i - 1]) / (heights[i] - heights[i - 1]));
                return new BoneWeight
                {
                    boneIndex0 = bones[i - 1], weight0 = 1f - share,
                    boneIndex1 = bones[i], weight1 = share,
                };
            }
        }
        return new BoneWeight { boneIndex0 = bones[bones.Length - 1], weight0 = 1f };
    }

    private sealed class Builder
    {
        private readonly Vector3[] positions = new Vector3[VertexCount];
        private readonly BoneWeight[] weights = new BoneWeight[VertexCount];
        private readonly Vector2[] uvs = new Vector2[VertexCount];
        private readonly List<int> triangles = new List<int>();
        private readonly HashSet<int> reserved;
        private int next;

        public Builder(HashSet<int> reserved)
        {
            this.reserved = reserved;
        }

        // Takes the next free index, or the given reserved one.
        public int Add(Vector3 position, BoneWeight weight, Vector2 uv, int index = -1)
        {
            if (index < 0)
            {
                while (reserved.Contains(next)) next++;
                index = next++;
            }
            positions[index] = position;
            weights[index] = weight;
            uvs[index] = uv;
            return index;
        }

        public void AddTriangle(int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        // Rows of vertices from bottom to top, faces wound outward; a pole closes an end when
        // given, and pins place chosen (row, column) vertices at reserved indices.
        public void AddTube(int rows, int sides, Func<int, int, Vector3> point, Func<Vector3, BoneWeight> skin,
            Vector3? bottom, Vector3? top, Dictionary<(int, int), int> pins = null)
        {
            var grid = new int[rows, sides];
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < sides; column++)
                {
                    var position = point(row, column);
                    var index = pins != null && pins.TryGetValue((row, column), out var pinned) ? pinned : -1;
                    grid[row, column] = Add(position, skin(position),
                        new Vector2((float)column / sides, (float)row / (rows - 1)), index);
                }
            }

            for (var column = 0; column < sides; column++)
            {
                var right = (column + 1) % sides;
                for (var row = 0; row + 1 < rows; row++)
                {
                    AddTriangle(grid[row, column], grid[row, right], grid[row + 1, right]);
                    AddTriangle(grid[row, column], grid[row + 1, right], grid[row + 1, column]);
                }
            }

            if (bottom.HasValue)
            {
                var pole = Add(bottom.Value, skin(bottom.Value), new Vector2(0.5f, 0f));
                for (var column = 0; column < sides; column++)
                    AddTriangle(pole, grid[0, (column + 1) % sides], grid[0, column]);
            }
            if (top.HasValue)
            {
                var pole = Add(top.Value, skin(top.Value), new Vector2(0.5f, 1f));
                for (var column = 0; column < sides; column++)
                    AddTriangle(grid[rows - 1, column], grid[rows - 1, (column + 1) % sides], pole);
            }
        }

        public Mesh ToMesh()
        {
            var mesh = new Mesh { name = "PlaceholderBody" };
            mesh.vertices = positions;
            mesh.boneWeights = weights;
            mesh.uv = uvs;
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            var normals = mesh.normals;
            var tangents = new Vector4[VertexCount];
            for (var i = 0; i < VertexCount; i++)
            {
                // Horizontal round the z-up body, or along x where the normal points straight up.
                var tangent = Vector3.Cross(Vector3.forward, normals[i]);
                tangent = tangent.sqrMagnitude > 1e-8f ? tangent.normalized : Vector3.right;
                tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
            }
            mesh.tangents = tangents;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
