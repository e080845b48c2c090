/*
 * Reduces a BoneWeight to its largest positive shares, capped by the quality setting's bone count,
 * and renormalises them to sum to 1.
 */
using UnityEngine;

namespace FirstPersonView
{
    internal static class SkinBones
    {
        /// <summary>
        /// Read once during type initialisation; any setting other than one or two bones maps to 4.
        /// </summary>
        public static readonly int Count = GetCount();

        private static int GetCount()
        {
            switch (QualitySettings.skinWeights)
            {
                case SkinWeights.OneBone:
                    return 1;
                case SkinWeights.TwoBones:
                    return 2;
                default:
                    return 4;
            }
        }

        public static int GetShares(BoneWeight weight, int[] bones, float[] shares)
        {
            return GetShares(weight, Count, bones, shares);
        }

        /// <summary>
        /// Each round picks the largest remaining positive weight, ties going to the lower slot.
        /// Weights 0.5, 0.3 and 0.2 with count 2 give 0.625 and 0.375. The arrays need room for
        /// that many entries, and 0 is returned when no weight is positive.
        /// </summary>
        public static int GetShares(BoneWeight weight, int count, int[] bones, float[] shares)
        {
            var indices = new[] { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
            var values = new[] { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
            var kept = 0;
            var sum = 0f;
            while (kept < count && kept < 4)
            {
                var biggest = -1;
                for (var j = 0; j < 4; j++)
                    if (values[j] > 0f && (biggest < 0 || values[j] > values[biggest])) biggest = j;
                if (biggest < 0) break;
                bones[kept] = indices[biggest];
                shares[kept] = values[biggest];
                sum += values[biggest];
                values[biggest] = 0f;
                kept++;
            }
            for (var i = 0; i < kept; i++) shares[i] /= sum;
            return kept;
        }
    }
}
