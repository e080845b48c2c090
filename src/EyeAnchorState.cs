/*
 * Mutable record of eye anchor offsets, a drift vector, capture and verification flags, and a
 * settled time.
 */
using UnityEngine;

namespace FirstPersonView
{
    internal sealed class EyeAnchorState
    {
        public Vector3 Local;

        public Vector3 BoneLocal;

        public Vector3 Drift;

        public bool Captured;

        public bool Verified;

        public float SettledTime;

        public EyeAnchorState() { }
    }
}
