/*
 * Turns one frame's change in head rotation and offset into per-frame caps by probing three screen
 * points. For each point, its angular speed is set against a scale built from the view's flattened
 * forward axis and a probe distance along that ray, and the tightest point sets each cap. Get is
 * static and keeps no state between calls, so the caller passes the previous rotation and offset
 * every frame.
 */
using UnityEngine;

namespace FirstPersonView;

// Caps the head's closing speed toward visible geometry (see MotionCap.Get)
internal static class MotionCap
{
    /// <summary>
    /// Probe points in screen units are the centre, the lower middle at -0.75 and the bottom-right
    /// corner; index 1 also supplies motion.
    /// </summary>
    private static readonly float[] PointX = new[] { 0f, 0f, 1f };
    private static readonly float[] PointY = new[] { 0f, -0.75f, -1f };

    private const float MinSlope = 0.001f;
    private const float MinPush = 1e-06f;
    private const float MinLength = 1e-04f;
    private const float MinDistance = 0.2f;
    private const float FarDistance = 8f;
    private const float ProbeStep = 0.01f;

    // Get the gate and release caps for a single look sample
    public static void Get(Quaternion look, Quaternion last, Vector3 offset, Vector3 lastOffset, Vector3 up, float fov, float aspect, float delta,
        out float cap, out float release, out float motion)
    {
        Get(look, last, offset, lastOffset, up, fov, aspect, delta, 0.25f, 0.50f, out cap, out release, out motion);
    }

    // Get the caps from the head's rotation, offset, fov, aspect, and the time since last frame
    public static void Get(Quaternion look, Quaternion last, Vector3 offset, Vector3 lastOffset, Vector3 up, float fov, float aspect, float delta,
        float gateAlpha, float releaseAlpha, out float cap, out float release, out float motion)
    {
        Quaternion inverse = Quaternion.Inverse(look);
        // look times the inverse of last is the world turn since the last frame; the leading
        // inverse moves it, the drift and down into the look's own axes.
        Vector3 spin = inverse * GetSpin(look * Quaternion.Inverse(last));
        Vector3 drift = inverse * (offset - lastOffset);
        Vector3 down = inverse * -up;
        Vector3 flat = GetFlat(down);
        // A ray's probe distance is this reserve divided by how steeply the ray descends.
        float reserve = Vector3.Dot(offset, up) + 0.04f;
        float scale = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        // This floor grows with frame time, so a still head still gets a small finite cap.
        float baseline = 0.036f * delta;

        cap = float.MaxValue;
        release = float.MaxValue;
        motion = 0f;

        for (int i = 0; i < PointX.Length; i++)
        {
            // Scaling by the half-fov tangent, and by aspect for x, puts ±1 on the screen edges
            // before normalizing.
            Vector3 ray = new Vector3(PointX[i] * scale * aspect, PointY[i] * scale, 1f).normalized;
            float descent = Vector3.Dot(ray, down);
            // Rays descending by 0.001 or less use 8; for example, reserve 1.6 and descent 0.4
            // give 4.
            float probeDistance = descent > MinSlope ? reserve / descent : FarDistance;

            probeDistance = Mathf.Max(probeDistance, MinDistance);

            // Degrees per frame: the rotation's sweep of the ray plus the drift turned into
            // degrees at the probe distance.
            float angularSpeed =
                Vector3.Cross(spin, ray).magnitude
                + Vector3.Cross(drift, ray).magnitude / probeDistance * Mathf.Rad2Deg;
            float push = Mathf.Max(Vector3.Cross(flat, ray).magnitude / probeDistance * Mathf.Rad2Deg * ProbeStep, MinPush);
            // push is at least 1e-6, so pixels stays finite, at most 900000.
            float pixels = 0.9f / push;

            cap = Mathf.Min(cap, pixels * (gateAlpha * angularSpeed + baseline));
            release = Mathf.Min(release, pixels * (releaseAlpha * angularSpeed + baseline));

            if (i == 1)
            {
                motion = angularSpeed;
            }
        }

        // A negative cap means no cap; otherwise ProbeStep cancels the one folded into push.
        cap = cap >= 0f ? cap * ProbeStep : float.MaxValue;
        release = release >= 0f ? release * ProbeStep : float.MaxValue;
    }

    // Get the axis-angle spin between two orientations
    private static Vector3 GetSpin(Quaternion turn)
    {
        // Flipping to w ≥ 0 takes the short way round, so the angle is at most 180 degrees.
        if (turn.w < 0f)
        {
            turn = new Quaternion(-turn.x, -turn.y, -turn.z, -turn.w);
        }

        Vector3 axis = new Vector3(turn.x, turn.y, turn.z);
        float sine = axis.magnitude;

        // For 90° about y, the turn is (0, 0.707, 0, 0.707); atan2 gives 45°, doubled to 90°, so
        // the result is (0, 90, 0). Tiny turns return zero instead of dividing by almost nothing.
        return sine < 1e-09f ? Vector3.zero : axis * (2f * Mathf.Atan2(sine, turn.w) * Mathf.Rad2Deg / sine);
    }

    // Get the component of world down lying in the screen plane
    private static Vector3 GetFlat(Vector3 down)
    {
        // This removes from the view axis (0,0,1) its part along down, down.z times down; looking
        // level, down (0,-1,0) gives (0,0,1).
        Vector3 flat = new Vector3(-down.z * down.x, -down.z * down.y, 1f - down.z * down.z);
        float len = flat.magnitude;

        // When the view axis lies along down, nothing is left, so the plain view axis is used.
        if (len <= MinLength)
        {
            return new Vector3(0f, 0f, 1f);
        }

        return flat / len;
    }
}
