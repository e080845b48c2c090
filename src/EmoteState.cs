/*
 * Mutable record of emote data: three frame numbers that start at -1, two flags, two positions and
 * a camera pose whose rotation starts at identity.
 */
using UnityEngine;

namespace FirstPersonView
{
    internal sealed class EmoteState
    {
        public int Frame = -1;

        public int SourceFrame = -1;

        public int TickFrame = -1;

        public bool VanillaArms;

        public Vector3 Container;

        public Vector3 Source;

        public Vector3 CameraPosition;

        public Quaternion CameraRotation = Quaternion.identity;

        public bool Fallback;
    }
}
