using UnityEngine;

namespace FirstPersonView;

internal static class Constants
{
    internal static class Cruiser
    {
        // The key's pose in the driver's body hand (serverItemHolder), in hand space.
        public static readonly Vector3 KeyPositionOffset = new Vector3(0f, 0.03f, 0.02f);
        public static readonly Vector3 KeyRotationOffset = new Vector3(0f, 90f, 0f);
    }

    internal static class Camera
    {
        // Quicklooked gestures are kept out of the pose key and refuse sampling while they play.
        public const Trigger Release = Trigger.Quick;
    }
}
