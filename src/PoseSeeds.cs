using UnityEngine;

namespace FirstPersonView;

// Built in knowledge of how far each posture's limbs rise into the screen, measured at its
// camera pose
internal static class PoseSeeds
{
    // The seed height a file's scale is measured against
    public const float Reference = 1.1216f;

    private readonly struct Step
    {
        public readonly float Pitch;
        public readonly float Slope;

        public Step(float pitch, float slope)
        {
            Pitch = pitch;
            Slope = slope;
        }
    }

    private static readonly int IdleHash = Animator.StringToHash("Idle1");
    private static readonly int WalkHash = Animator.StringToHash("Walk");
    private static readonly int SprintHash = Animator.StringToHash("Sprint");
    private static readonly int AirHash = Animator.StringToHash("Air");
    private static readonly int CrouchDownHash = Animator.StringToHash("CrouchDown");
    private static readonly int CrouchIdleHash = Animator.StringToHash("CrouchIdle");
    private static readonly int CrouchWalkHash = Animator.StringToHash("CrouchWalk");
    private static readonly int TiredHash = Animator.StringToHash("WalkTired");

    // Row indices
    private const int IdleRow = 0;
    private const int WalkRow = 1;
    private const int SprintRow = 2;
    private const int AirRow = 3;
    private const int CrouchDownRow = 4;
    private const int CrouchIdleRow = 5;
    private const int CrouchWalkRow = 6;
    private const int TiredRow = 7;

    // The highest pitch the curves are read at
    private const float MaxPitch = 85f;

    // The fov above which the curves shift
    private const float NarrowFov = 66f;

    // Pitch-slope steps for each standing pose curve, measured on the default character model
    private static readonly Step[] Idle =
    {
        new Step(43f, 0.74f),
        new Step(55f, 0.98f),
        new Step(75f, 1.22f)
    };

    private static readonly Step[] Walk =
    {
        new Step(29.5f, 0.83f),
        new Step(55f, 0.94f),
        new Step(70f, 1.22f)
    };

    private static readonly Step[] Sprint =
    {
        new Step(20.5f, 0.75f),
        new Step(40f, 0.99f),
        new Step(55f, 1.18f),
        new Step(75f, 1.54f)
    };

    private static readonly Step[] Air =
    {
        new Step(28f, 1.17f),
        new Step(55f, 1.36f),
        new Step(75f, 1.74f)
    };

    // Crouch pose curves
    private static readonly Step[] CrouchIdle =
    {
        new Step(12f, 0.37f),
        new Step(50f, 0.53f),
        new Step(70f, 0.71f)
    };

    private static readonly Step[] CrouchWalk =
    {
        new Step(6f, 0.30f),
        new Step(45f, 0.47f),
        new Step(70f, 0.66f)
    };

    private static readonly Step[] Tired =
    {
        new Step(16.5f, 0.71f),
        new Step(20f, 1.19f),
        new Step(30f, 1.08f),
        new Step(70f, 1.43f)
    };

    /// <summary>
    /// The crouch-down row reuses the crouch idle curve.
    /// </summary>
    private static readonly Step[][] Curves = { Idle, Walk, Sprint, Air, CrouchIdle, CrouchIdle, CrouchWalk, Tired };

    // Get the need for a pitch and fov (pose scale and weight are applied by the caller)
    public static float Get(PoseKey key, float pitch, float fov)
    {
        int row = GetRow(key);

        return row < 0 ? 0f : GetValue(row, pitch + ConfigManager.LookDownMargin.Value, fov);
    }

    // Get the idle pose's ramp toward looking straight down
    public static float GetRamp(PoseKey key, float pitch, float fov)
    {
        // The ramp is only for bare idle, with no overlay, emote or enemy.
        if (key.Base != IdleHash || key.Layer1 != 0 || key.Layer3 != 0 || key.Layer5 != 0 || key.Emote != 0 || key.Enemy != 0)
        {
            return 0f;
        }

        const float RampStart = 20f;
        const float RampEnd = 80f;
        float ahead = pitch + ConfigManager.LookDownMargin.Value;
        // It runs from 0 at 20 degrees to 1 at 80; at 50 degrees ahead the weight is 0.5, giving
        // half the idle value at 80.
        float weight = Mathf.Clamp((ahead - RampStart) / (RampEnd - RampStart), 0f, 1f);

        return weight * GetValue(IdleRow, RampEnd, fov);
    }

    // Check whether the key is the crouch landing; crouching down must never stick
    public static bool IsCrouchDown(PoseKey key)
    {
        return key.Base == CrouchDownHash;
    }

    // Get the curve value for a row at a view (pitch degrees)
    private static float GetValue(int row, float pitch, float fov)
    {
        // A wider fov shifts the curve by up to a degree
        float raise = Mathf.Clamp((fov - NarrowFov) / 2f, 0f, 1f);
        // Example: with fov 68 the raise is 1, so a pitch of 85 is read at 86.
        float ahead = Mathf.Clamp(pitch, 0f, MaxPitch) + raise;
        float value = 0f;
        float before = 0f;

        foreach (Step step in Curves[row])
        {
            // A piecewise linear curve where each step changes the slope past its pitch. For idle
            // at 60: 0.74*17 + 0.24*5 = 13.78, giving 0.1378.
            value += (step.Slope - before) * Mathf.Max(ahead - step.Pitch, 0f);
            before = step.Slope;
        }

        return value / 100f;
    }

    // Get the curve row for a pose ('-1' when we have no measurement for the pose)
    public static int GetRow(PoseKey key)
    {
        // Any layer, melee, emote or enemy pose has no seed curve.
        if (key.Layer1 != 0 || key.Layer3 != 0 || key.Layer5 != 0 || key.Melee != 0 || key.Emote != 0 || key.Enemy != 0)
        {
            return -1;
        }

        int state = key.Base;

        if (state == IdleHash)
        {
            return IdleRow;
        }

        if (state == WalkHash)
        {
            // Tired walking shares the Walk state and differs only by clip, so the clip picks the
            // row.
            return key.Clip == TiredHash ? TiredRow : WalkRow;
        }

        if (state == SprintHash)
        {
            return SprintRow;
        }

        if (state == AirHash)
        {
            return AirRow;
        }

        if (state == CrouchDownHash)
        {
            return CrouchDownRow;
        }

        if (state == CrouchIdleHash)
        {
            return CrouchIdleRow;
        }

        if (state == CrouchWalkHash)
        {
            return CrouchWalkRow;
        }

        return -1;
    }
}
