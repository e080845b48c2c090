/*
 * Fills a boundary loop in one fixed mesh layout with a small domed cap, and binds points of that
 * cap to bones. TryApply checks the array sizes, removes two listed triangles, and uses FindRim to
 * confirm that the 19 listed rim vertices now form an open border. It then builds the cap with
 * BuildShape and shades it from the neighbouring mesh normals, and only after that writes the
 * reduced triangle list back. CreatePoints reuses BuildShape to bind the apex and two rim corners
 * to bones. GetHeight measures a point against the plane through three such points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace FirstPersonView
{
    internal static class NeckCap
    {
        /// <summary>
        /// Every array is indexed the same way: 0–18 copy the rim, 19–37 and 38–56 are the two
        /// inner rings, and 57 is the apex (19 × 3 + 1 = CapCount). Indices holds 95 triangles: two
        /// per rim edge in each of two bands, plus a 19-triangle fan to the apex.
        /// </summary>
        internal sealed class Shape
        {
            public readonly Vector3[] Positions = new Vector3[CapCount];
            public readonly BoneWeight[] Weights = new BoneWeight[CapCount];
            public readonly Vector3[] Normals = new Vector3[CapCount];
            public readonly Vector4[] Tangents = new Vector4[CapCount];
            public readonly Vector2[] Uvs = new Vector2[CapCount];
            public readonly List<int> Indices = new List<int>();
            public Vector3 Up;
            public Vector3 Mean;
        }

        /// <summary>
        /// Keys maps each rim vertex's welded position to its rim position 0–18. Edges[k] is the
        /// start offset, within the kept index list, of the single triangle carrying the edge from
        /// rim position k to k + 1, with 18 wrapping to 0.
        /// </summary>
        private sealed class Rim
        {
            public readonly Dictionary<(int, int, int), int> Keys = new Dictionary<(int, int, int), int>(RimCount);
            public readonly int[] Edges = new int[RimCount];
        }

        /// <summary>
        /// CapCount must equal RimCount × (RingCount + 1) + 1, and RimVertex, RingScale and
        /// RingBlend lengths must match RimCount and RingCount.
        /// </summary>
        private const int RimCount = 19;
        private const int RingCount = 2;
        private const int CapCount = 58;

        private const int GateFirst = 0;
        private const int GateSecond = 13;
        private const int SmoothRounds = 4;
        /// <summary>
        /// Two triangles as vertex triples; RemoveDropped must find each exactly once, in any
        /// corner order.
        /// </summary>
        private static readonly int[] DropTriangles = { 935, 933, 927, 921, 918, 995 };

        /// <summary>
        /// Rim vertex indices in loop order; FindRim requires each consecutive pair, wrapping, to
        /// be joined by exactly one kept triangle edge.
        /// </summary>
        internal static readonly int[] RimVertex =
        {
            1192, 929, 936, 969, 1018, 1016, 1014, 1007, 1008, 1011, 968, 966, 991, 995,
            918, 1174, 1177, 1187, 1190,
        };

        private const float Dome = 0.06f;
        private const float UvScale = 0.00035f; // metres to texture coordinates ...
        /// <summary>
        /// Both tolerances here are compared with squared lengths, so a copy must lie within 1e-4
        /// of its rim vertex. WeldScale snaps GetKey to a 1/2000 grid, and MinCross is the squared
        /// cross length below which FindRim skips a triangle.
        /// </summary>
        private const float PositionTolerance = 1e-8f;
        private const float WeightTolerance = 1e-5f;
        private const float MovedTolerance = 1e-12f;
        private const float WeldScale = 2000f;
        private const float MinCross = 1e-12f;
        /// <summary>
        /// Per inner ring, RingScale is the fraction of the apex-to-rim distance kept, and
        /// RingBlend is the share of the cap's own face normal in Shade's starting normals.
        /// </summary>
        private static readonly float[] RingScale = { 0.62f, 0.30f };
        private static readonly float[] RingBlend = { 0.50f, 1f };
        private static readonly Vector2 UvPatch = new Vector2(309.5f, 265.5f) / 1024f; // ... around the neck patch

        /// <summary>
        /// vertices and weights are the caller's arrays, and the cap is built from them; source
        /// supplies the stored positions and normals.
        /// </summary>
        public static bool TryApply(
            Mesh source,
            Vector3[] vertices,
            BoneWeight[] weights,
            List<int>[] triangles,
            [NotNullWhen(true)] out Shape cap)
        {
            // cap stays null on every failure path, and triangles[0] is replaced only after every
            // check has passed.
            cap = null;
            const int expected = 7998;
            if (source.vertexCount != expected || triangles.Length != 1
                || vertices.Length != expected || weights.Length != expected)
                return false;

            // FindRim counts edges only in the kept list, so a rim edge shared with a removed
            // triangle must then occur exactly once.
            var kept = RemoveDropped(triangles[0]);
            if (kept == null) return false;
            var rim = FindRim(vertices, weights, kept);
            if (rim == null) return false;

            // rest lets GetRimNormals tell corners that still sit at their stored position from
            // moved ones.
            var rest = source.vertices;
            var normals = source.normals;
            if (rest.Length != expected || normals.Length != expected) return false;
            var corners = new Vector3[RimCount];
            var cornerWeights = new BoneWeight[RimCount];
            for (var i = 0; i < RimCount; i++)
            {
                corners[i] = vertices[RimVertex[i]];
                cornerWeights[i] = weights[RimVertex[i]];
            }

            var result = BuildShape(corners, cornerWeights);
            if (result == null) return false;
            Shade(result, GetRimNormals(vertices, rest, normals, kept, rim));
            triangles[0] = kept;
            cap = result;
            return true;
        }

        /// <summary>
        /// The rim is projected onto a plane through its mean, perpendicular to Up, where its
        /// centroid is found. Mean value coordinates of that centroid then weight the 3D rim
        /// corners into the apex and its skin weights. Returns null when IsFacingUp rejects any
        /// triangle.
        /// </summary>
        private static Shape BuildShape(Vector3[] rim, BoneWeight[] rimWeights)
        {
            var result = new Shape();
            result.Up = GetNormal(rim);
            result.Mean = GetMean(rim);
            // axisX is perpendicular to both world up and Up, and axisY is perpendicular to Up and
            // axisX; only these two planar coordinates feed the centroid and weights.
            var axisX = Vector3.Cross(Vector3.up, result.Up).normalized;
            var axisY = Vector3.Cross(result.Up, axisX);
            var planeX = new double[RimCount];
            var planeY = new double[RimCount];
            var apex = Vector3.zero;
            for (var i = 0; i < RimCount; i++)
            {
                var offset = rim[i] - result.Mean;
                planeX[i] = Vector3.Dot(offset, axisX);
                planeY[i] = Vector3.Dot(offset, axisY);
            }

            GetCentroid(planeX, planeY, out var centreX, out var centreY);
            var coordinate = GetMeanValue(planeX, planeY, centreX, centreY);
            // The coordinates sum to 1, so the apex is an affine mix of rim corners; for a regular
            // 19-gon each is 1/19 and the apex equals Mean.
            for (var i = 0; i < RimCount; i++) apex += rim[i] * (float)coordinate[i];

            for (var i = 0; i < RimCount; i++)
            {
                result.Positions[i] = rim[i];
                result.Weights[i] = rimWeights[i];
            }

            for (var ring = 0; ring < RingCount; ring++)
            {
                var share = RingScale[ring];
                for (var i = 0; i < RimCount; i++)
                {
                    var vertex = RimCount * (ring + 1) + i;
                    // Each ring shrinks toward the apex and rises along Up. With share 0.62 the
                    // ring sits 62% out and 0.06 × (1 − 0.3844) ≈ 0.0369 up. With share 0.30 it
                    // sits 30% out and 0.0546 up, below the apex's full 0.06.
                    result.Positions[vertex] = apex + ((rim[i] - apex) * share)
                        + (result.Up * (Dome * (1f - (share * share))));
                    // The apex blend takes weight (1 − share) and the vertex's own rim weight
                    // takes share, so the outer ring follows its rim vertex more closely than the
                    // inner one.
                    result.Weights[vertex] = MixWeights(rimWeights, coordinate, share, i);
                }
            }

            result.Positions[(RingCount + 1) * RimCount] = apex + (result.Up * Dome);
            result.Weights[(RingCount + 1) * RimCount] = MixWeights(rimWeights, coordinate, 0f, -1);
            AddTriangles(result);
            return IsFacingUp(result) ? result : null;
        }

        /// <summary>
        /// Each band gets two triangles per rim edge, wrapping 18 to 0, and the last ring is fanned
        /// to the apex. Winding is judged from the first triangle only: if it faces against Up,
        /// every triangle swaps its second and third index.
        /// </summary>
        private static void AddTriangles(Shape shape)
        {
            for (var ring = 0; ring < RingCount; ring++)
            {
                var below = RimCount * ring;
                var above = RimCount * (ring + 1);
                for (var i = 0; i < RimCount; i++)
                {
                    var next = (i + 1) % RimCount;
                    AddTriangle(shape.Indices, below + i, below + next, above + i);
                    AddTriangle(shape.Indices, below + next, above + next, above + i);
                }
            }

            var top = RimCount * RingCount;
            for (var i = 0; i < RimCount; i++)
                AddTriangle(shape.Indices, top + i, top + ((i + 1) % RimCount), RimCount * (RingCount + 1));

            if (Vector3.Dot(GetFace(shape.Positions, shape.Indices, 0), shape.Up) >= 0f)
                return;
            for (var i = 0; i < shape.Indices.Count; i += 3)
            {
                var swapped = shape.Indices[i + 1];
                shape.Indices[i + 1] = shape.Indices[i + 2];
                shape.Indices[i + 2] = swapped;
            }
        }

        private static void AddTriangle(List<int> indices, int a, int b, int c)
        {
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }

        /// <summary>
        /// Every triangle must align strictly positively with Up. The negated test also rejects a
        /// NaN dot, and a zero-area triangle fails because its cross product is zero.
        /// </summary>
        private static bool IsFacingUp(Shape shape)
        {
            for (var i = 0; i < shape.Indices.Count; i += 3)
                if (!(Vector3.Dot(GetFace(shape.Positions, shape.Indices, i), shape.Up) > 0f)) return false;
            return true;
        }

        /// <summary>
        /// The unnormalised cross product's length is twice the triangle area, and its direction
        /// follows the winding.
        /// </summary>
        private static Vector3 GetFace(Vector3[] positions, List<int> indices, int start)
        {
            var first = positions[indices[start]];
            return Vector3.Cross(positions[indices[start + 1]] - first, positions[indices[start + 2]] - first);
        }

        private static Vector3 GetNormal(Vector3[] points)
        {
            // Newell's method over the polygon, with the normal up.
            var area = Vector3.zero;
            for (var i = 0; i < points.Length; i++)
            {
                var p = points[i];
                var n = points[(i + 1) % points.Length];
                area.x += (p.y - n.y) * (p.z + n.z);
                area.y += (p.z - n.z) * (p.x + n.x);
                area.z += (p.x - n.x) * (p.y + n.y);
            }
            var normal = area.normalized;
            return normal.z < 0f ? -normal : normal;
        }

        private static Vector3 GetMean(Vector3[] points)
        {
            var mean = Vector3.zero;
            foreach (var point in points)
                mean += point;
            return mean / points.Length;
        }

        /// <summary>
        /// Shoelace centroid: each edge's cross term adds to twice the signed area and to both
        /// sums, and reversed winding flips all three signs alike. For the square
        /// (0,0),(1,0),(1,1),(0,1), twiceArea is 2 and the centre is (0.5, 0.5).
        /// </summary>
        private static void GetCentroid(double[] x, double[] y, out double centreX, out double centreY)
        {
            var twiceArea = 0d;
            centreX = 0d;
            centreY = 0d;
            for (var i = 0; i < x.Length; i++)
            {
                var j = (i + 1) % x.Length;
                var cross = (x[i] * y[j]) - (x[j] * y[i]);
                twiceArea += cross;
                centreX += (x[i] + x[j]) * cross;
                centreY += (y[i] + y[j]) * cross;
            }

            centreX /= 3d * twiceArea;
            centreY /= 3d * twiceArea;
        }

        /// <summary>
        /// angle[i] is the signed angle that edge i → i+1 subtends at the point, and distance[i] is
        /// the length to vertex i. Vertex i gets (tan(α(i−1)/2) + tan(α(i)/2)) / r(i), normalised
        /// to sum to 1.
        /// </summary>
        private static double[] GetMeanValue(double[] x, double[] y, double pointX, double pointY)
        {
            var count = x.Length;
            var distance = new double[count];
            var angle = new double[count];
            for (var i = 0; i < count; i++)
            {
                var j = (i + 1) % count;
                var ax = x[i] - pointX;
                var ay = y[i] - pointY;
                var bx = x[j] - pointX;
                var by = y[j] - pointY;
                distance[i] = Math.Sqrt((ax * ax) + (ay * ay));
                angle[i] = Math.Atan2((ax * by) - (ay * bx), (ax * bx) + (ay * by));
            }

            var weight = new double[count];
            var total = 0d;
            for (var i = 0; i < count; i++)
            {
                weight[i] = (Math.Tan(angle[(i + count - 1) % count] / 2d) + Math.Tan(angle[i] / 2d)) / distance[i];
                total += weight[i];
            }

            for (var i = 0; i < count; i++) weight[i] /= total;
            return weight;
        }

        /// <summary>
        /// Each rim vertex adds its bone shares scaled by (1 − share) × lambda, and rim vertex
        /// rimIndex adds share more when rimIndex is not negative. Bones are ranked by total, ties
        /// going to the lower index. The top SkinBones.Count are renormalised and unused slots get
        /// bone 0 at weight 0. For example, totals 0.5, 0.3 and 0.2 with two bones give 0.625 and
        /// 0.375.
        /// </summary>
        private static BoneWeight MixWeights(BoneWeight[] rimWeights, double[] lambda, float share, int rimIndex)
        {
            var sums = new Dictionary<int, double>();
            for (var i = 0; i < rimWeights.Length; i++)
                AddWeights(sums, rimWeights[i], (1d - share) * lambda[i]);
            if (rimIndex >= 0) AddWeights(sums, rimWeights[rimIndex], share);

            var sorted = new List<KeyValuePair<int, double>>(sums);
            sorted.Sort((a, b) => a.Value == b.Value ? a.Key.CompareTo(b.Key) : b.Value.CompareTo(a.Value));
            var kept = Math.Min(SkinBones.Count, sorted.Count);
            var total = 0d;
            for (var i = 0; i < kept; i++) total += sorted[i].Value;

            return new BoneWeight
            {
                boneIndex0 = GetBone(sorted, 0, kept), weight0 = GetShare(sorted, 0, kept, total),
                boneIndex1 = GetBone(sorted, 1, kept), weight1 = GetShare(sorted, 1, kept, total),
                boneIndex2 = GetBone(sorted, 2, kept), weight2 = GetShare(sorted, 2, kept, total),
                boneIndex3 = GetBone(sorted, 3, kept), weight3 = GetShare(sorted, 3, kept, total),
            };
        }

        private static int GetBone(List<KeyValuePair<int, double>> sorted, int index, int kept)
        {
            return index < kept ? sorted[index].Key : 0;
        }

        private static float GetShare(List<KeyValuePair<int, double>> sorted, int index, int kept, double total)
        {
            return index < kept ? (float)(sorted[index].Value / total) : 0f;
        }

        /// <summary>
        /// GetShares already limits each rim weight to its SkinBones.Count largest shares,
        /// renormalised.
        /// </summary>
        private static void AddWeights(Dictionary<int, double> sums, BoneWeight weight, double share)
        {
            var bones = new int[4];
            var shares = new float[4];
            var count = SkinBones.GetShares(weight, bones, shares);
            for (var i = 0; i < count; i++) AddWeight(sums, bones[i], shares[i], share);
        }

        private static void AddWeight(Dictionary<int, double> sums, int bone, float weight, double share)
        {
            if (weight <= 0f) return;
            sums.TryGetValue(bone, out var current);
            sums[bone] = current + (share * weight);
        }

        /// <summary>
        /// Starting normals blend the mesh normal at the matching rim vertex with the area-weighted
        /// average of adjacent cap faces. Rings and apex are then smoothed while the rim stays
        /// fixed, so the border shades like the mesh it joins.
        /// </summary>
        private static void Shade(Shape shape, Vector3[] rimNormals)
        {
            var triangleNormal = new Vector3[CapCount];
            var neighbours = new HashSet<int>[CapCount];
            for (var i = 0; i < CapCount; i++) neighbours[i] = new HashSet<int>();
            for (var i = 0; i < shape.Indices.Count; i += 3)
            {
                var normal = GetFace(shape.Positions, shape.Indices, i);
                var a = shape.Indices[i];
                var b = shape.Indices[i + 1];
                var c = shape.Indices[i + 2];
                triangleNormal[a] += normal;
                triangleNormal[b] += normal;
                triangleNormal[c] += normal;
                neighbours[a].Add(b);
                neighbours[a].Add(c);
                neighbours[b].Add(a);
                neighbours[b].Add(c);
                neighbours[c].Add(a);
                neighbours[c].Add(b);
            }

            var normals = new Vector3[CapCount];
            for (var i = 0; i < CapCount; i++)
            {
                // level is 0 for the rim, 1 and 2 for the rings, and 3 for the apex, which is
                // tested first because RingBlend has no third entry. Shares are 0, 0.5, 1 and 1,
                // so the inner ring and apex start from face normals alone.
                var level = i / RimCount;
                var rim = i == (RingCount + 1) * RimCount ? shape.Up : rimNormals[i % RimCount];
                var share = level == 0 ? 0f : i == (RingCount + 1) * RimCount ? 1f : RingBlend[level - 1];
                normals[i] = (((1f - share) * rim) + (share * triangleNormal[i].normalized)).normalized;
            }

            for (var pass = 0; pass < SmoothRounds; pass++)
            {
                // Each pass reads only the previous pass through the clone, so vertex order does
                // not matter; starting at RimCount keeps rim normals untouched.
                var next = (Vector3[])normals.Clone();
                for (var i = RimCount; i < CapCount; i++)
                {
                    var sum = Vector3.zero;
                    foreach (var neighbour in neighbours[i]) sum += normals[neighbour];
                    // Every cap vertex is in some triangle, so Count is never zero.
                    next[i] = ((0.5f * normals[i]) + (0.5f * (sum / neighbours[i].Count))).normalized;
                }
                normals = next;
            }

            for (var i = 0; i < CapCount; i++)
            {
                var normal = normals[i];
                // The tangent is the +x axis projected into the normal's plane. w is +1 when the
                // binormal points along the projected −y axis, else −1.
                var tangent = (Vector3.right - (normal * Vector3.Dot(Vector3.right, normal))).normalized;
                var binormal = Vector3.Cross(normal, tangent);
                var intended = new Vector3(0f, -1f, 0f);
                intended -= normal * Vector3.Dot(intended, normal);
                shape.Normals[i] = normal;
                shape.Tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z,
                    Vector3.Dot(binormal, intended) > 0f ? 1f : -1f);
                // v falls as y rises, so the cap maps flat around UvPatch by its x and y offset
                // from Mean.
                var offset = shape.Positions[i] - shape.Mean;
                shape.Uvs[i] = new Vector2(UvPatch.x + (offset.x * UvScale), UvPatch.y - (offset.y * UvScale));
            }
        }

        /// <summary>
        /// For rim position i, reads the triangles of the edges entering and leaving it, Edges[i −
        /// 1] and Edges[i], and sums stored normals of corners welding to i. Corners still at their
        /// stored position are preferred, and all matching corners are used only if none are. A
        /// corner in both triangles counts twice.
        /// </summary>
        private static Vector3[] GetRimNormals(Vector3[] vertices, Vector3[] original, Vector3[] normals,
            List<int> kept, Rim rim)
        {
            var rimNormals = new Vector3[RimCount];
            for (var i = 0; i < RimCount; i++)
            {
                var unmoved = Vector3.zero;
                var all = Vector3.zero;
                AddRimNormals(vertices, original, normals, kept, rim, rim.Edges[(i + RimCount - 1) % RimCount], i, ref unmoved, ref all);
                AddRimNormals(vertices, original, normals, kept, rim, rim.Edges[i], i, ref unmoved, ref all);
                rimNormals[i] = (unmoved.sqrMagnitude > 0f ? unmoved : all).normalized;
            }
            return rimNormals;
        }

        private static void AddRimNormals(Vector3[] vertices, Vector3[] original, Vector3[] normals,
            List<int> kept, Rim rim, int triangle, int index, ref Vector3 unmoved, ref Vector3 all)
        {
            for (var j = 0; j < 3; j++)
            {
                var vertex = kept[triangle + j];
                if (rim.Keys.TryGetValue(GetKey(vertices[vertex]), out var rimIndex) && rimIndex == index)
                {
                    all += normals[vertex];
                    if ((vertices[vertex] - original[vertex]).sqrMagnitude <= MovedTolerance) unmoved += normals[vertex];
                }
            }
        }

        /// <summary>
        /// All 19 rim positions must weld to distinct keys. In each non-degenerate triangle, any
        /// corner on a rim key must be a copy of that rim vertex, or the search fails. An edge
        /// between cyclically consecutive rim positions, in either direction, counts for the
        /// position it leaves in loop order, so 18→0 counts for 18.
        /// </summary>
        private static Rim FindRim(Vector3[] vertices, BoneWeight[] weights, List<int> kept)
        {
            var rim = new Rim();
            for (var i = 0; i < RimCount; i++) rim.Keys[GetKey(vertices[RimVertex[i]])] = i;
            if (rim.Keys.Count != RimCount) return null;

            var degree = new int[RimCount];
            var rimIndices = new int[3];
            for (var i = 0; i < kept.Count; i += 3)
            {
                var a = vertices[kept[i]];
                var b = vertices[kept[i + 1]];
                var c = vertices[kept[i + 2]];
                if (Vector3.Cross(b - a, c - a).sqrMagnitude <= MinCross) continue;
                for (var j = 0; j < 3; j++)
                {
                    var index = kept[i + j];
                    rimIndices[j] = rim.Keys.TryGetValue(GetKey(vertices[index]), out var rimIndex) ? rimIndex : -1;
                    if (rimIndices[j] >= 0 && !IsCopy(vertices, weights, index, RimVertex[rimIndices[j]])) return null;
                }
                for (var j = 0; j < 3; j++)
                {
                    var from = rimIndices[j];
                    var to = rimIndices[(j + 1) % 3];
                    if (from < 0 || to < 0) continue;
                    if ((to - from + RimCount) % RimCount == 1) { degree[from]++; rim.Edges[from] = i; }
                    else if ((from - to + RimCount) % RimCount == 1) { degree[to]++; rim.Edges[to] = i; }
                }
            }

            // A count of 0 leaves a gap in the loop and 2 means an edge still shared by two
            // triangles; both reject the mesh.
            foreach (var count in degree)
                if (count != 1) return null;
            return rim;
        }

        /// <summary>
        /// Two corners count as one when within 1e-4 and their four weight slots match, so
        /// duplicated indices of a rim vertex pass.
        /// </summary>
        internal static bool IsCopy(Vector3[] vertices, BoneWeight[] weights, int vertex, int other)
        {
            return (vertices[vertex] - vertices[other]).sqrMagnitude <= PositionTolerance
                && SameWeights(weights[vertex], weights[other]);
        }

        private static bool SameWeights(BoneWeight a, BoneWeight b)
        {
            return SamePair(a.boneIndex0, a.weight0, b.boneIndex0, b.weight0)
                && SamePair(a.boneIndex1, a.weight1, b.boneIndex1, b.weight1)
                && SamePair(a.boneIndex2, a.weight2, b.boneIndex2, b.weight2)
                && SamePair(a.boneIndex3, a.weight3, b.boneIndex3, b.weight3);
        }

        private static bool SamePair(int indexA, float weightA, int indexB, float weightB)
        {
            // An empty first weight matches regardless of bone index.
            return Mathf.Abs(weightA - weightB) <= WeightTolerance && (weightA <= 0f || indexA == indexB);
        }

        /// <summary>
        /// Returns null unless each DropTriangles entry was found exactly once.
        /// </summary>
        private static List<int> RemoveDropped(List<int> triangles)
        {
            var counts = new int[DropTriangles.Length / 3];
            var kept = new List<int>(triangles.Count);
            for (var i = 0; i < triangles.Count; i += 3)
            {
                var a = triangles[i];
                var b = triangles[i + 1];
                var c = triangles[i + 2];
                var drop = FindDrop(a, b, c);
                if (drop >= 0) counts[drop]++;
                else
                {
                    kept.Add(a);
                    kept.Add(b);
                    kept.Add(c);
                }
            }

            foreach (var count in counts)
                if (count != 1) return null;
            return kept;
        }

        private static int FindDrop(int a, int b, int c)
        {
            // With three distinct corners, the membership test below matches only a permutation of
            // the listed triple.
            if (a == b || b == c || a == c) return -1;
            for (var i = 0; i < DropTriangles.Length; i += 3)
            {
                var v0 = DropTriangles[i];
                var v1 = DropTriangles[i + 1];
                var v2 = DropTriangles[i + 2];
                if ((a == v0 || a == v1 || a == v2) && (b == v0 || b == v1 || b == v2) && (c == v0 || c == v1 || c == v2))
                    return i / 3;
            }
            return -1;
        }

        /// <summary>
        /// Rounding to the grid: x = 0.10024 gives 200.48, which rounds to 200.
        /// </summary>
        private static (int, int, int) GetKey(Vector3 point)
        {
            return (Mathf.RoundToInt(point.x * WeldScale),
                Mathf.RoundToInt(point.y * WeldScale), Mathf.RoundToInt(point.z * WeldScale));
        }

        /// <summary>
        /// Samples the apex and rim corners GateFirst and GateSecond. Returns null if the mesh
        /// cannot be read or has the wrong size, the cap is rejected, or any point cannot be bound.
        /// </summary>
        internal static ClearancePoint[] CreatePoints(Mesh source, SkinnedMeshRenderer body)
        {
            var mesh = MeshSurgery.GetReadable(source);
            if (mesh == null) return null;
            var vertices = mesh.vertices;
            var weights = mesh.boneWeights;
            if (vertices.Length != 7998 || weights.Length != vertices.Length)
                return null;
            var corners = new Vector3[RimCount];
            var cornerWeights = new BoneWeight[RimCount];
            for (var i = 0; i < RimCount; i++)
            {
                corners[i] = vertices[RimVertex[i]];
                cornerWeights[i] = weights[RimVertex[i]];
            }
            var shape = BuildShape(corners, cornerWeights);
            if (shape == null) return null;
            var sampled = new[] { shape.Positions[(RingCount + 1) * RimCount], corners[GateFirst], corners[GateSecond] };
            var weightsAtPoint = new[] { shape.Weights[(RingCount + 1) * RimCount], cornerWeights[GateFirst], cornerWeights[GateSecond] };
            var bindposes = mesh.bindposes;
            var bones = body.bones;
            var points = new ClearancePoint[sampled.Length];
            for (var i = 0; i < points.Length; i++)
            {
                var point = CreatePoint(sampled[i], weightsAtPoint[i], bones, bindposes);
                if (point == null) return null;
                points[i] = point;
            }
            return points;
        }

        /// <summary>
        /// For each of the point's strongest bones, stores the position carried into that bone's
        /// space by its bindpose, with its renormalised share. Returns null with no positive share,
        /// an out-of-range index, or a missing Transform.
        /// </summary>
        private static ClearancePoint CreatePoint(Vector3 position, BoneWeight weight, Transform[] bones,
            Matrix4x4[] bindposes)
        {
            var bonesAtPoint = new int[4];
            var sharesAtPoint = new float[4];
            var count = SkinBones.GetShares(weight, bonesAtPoint, sharesAtPoint);
            if (count == 0) return null;
            var kept = new Transform[count];
            var locals = new Vector3[count];
            var shares = new float[count];
            for (var i = 0; i < count; i++)
            {
                var bone = bonesAtPoint[i];
                if (bone < 0 || bone >= bones.Length || bone >= bindposes.Length || bones[bone] == null)
                    return null;
                kept[i] = bones[bone];
                locals[i] = bindposes[bone].MultiplyPoint3x4(position);
                shares[i] = sharesAtPoint[i];
            }
            return new ClearancePoint { Bones = kept, Locals = locals, Weights = shares };
        }

        /// <summary>
        /// Signed distance from the plane, positive on the side up points to; near-collinear points
        /// give NaN. With apex at the origin, first (1,0,0), second (0,0,1) and up (0,1,0), the
        /// normal (0,−1,0) is flipped, and camera (0,0.2,0) gives 0.2.
        /// </summary>
        public static float GetHeight(Vector3 apex, Vector3 first, Vector3 second, Vector3 up,
            Vector3 camera)
        {
            var normal = Vector3.Cross(first - apex, second - apex);
            var magnitude = normal.magnitude;
            if (magnitude <= 1e-6f) return float.NaN;
            if (Vector3.Dot(normal, up) < 0f) normal = -normal;
            return Vector3.Dot(camera - apex, normal) / magnitude;
        }
    }
}
