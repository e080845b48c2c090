/*
 * Scores body points against a view bounded by a widened cone, a near plane and two side planes,
 * after turning each point by yaw, an optional lean about a pivot, and pitch. The constructor does
 * all the trigonometry once, so GetNeed can run cheaply over many point lists with the same view.
 * GetNeed keeps the best score over the points, floored at zero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FirstPersonView;

// The view's geometry, precomputed once per pitch, yaw, fov, and aspect
internal readonly struct NeedView
{
    public readonly float Pitch;
    public readonly float Yaw;
    public readonly float Fov;
    public readonly float Aspect;

    private readonly float sinPitch;
    private readonly float cosPitch;
    private readonly float flatCos;
    private readonly float sinTheta;
    private readonly float cosTheta;
    /// <summary>
    /// Sine of pitch plus the widened half-fov; GetNeed divides by it and gives up below 0.05.
    /// </summary>
    private readonly float spread;
    private readonly float sideSlope;
    private readonly float near;
    private readonly float sinYaw;
    private readonly float cosYaw;

    // Build the frustum bounds (pitch and yaw are in degrees)
    public NeedView(float pitch, float yaw, float fov, float aspect, float near, float margin)
    {
        Pitch = pitch;
        Yaw = yaw;
        Fov = fov;
        Aspect = aspect;

        float pitchRad = pitch * Mathf.Deg2Rad;
        float half = fov * 0.5f * Mathf.Deg2Rad;
        float marginRad = margin * Mathf.Deg2Rad;
        float cone = half + marginRad;
        // The horizontal half-angle comes from the vertical one; aspect is held at 0.1 or more.
        float side = Mathf.Atan(Mathf.Tan(half) * Mathf.Max(aspect, 0.1f));
        float yawRad = yaw * Mathf.Deg2Rad;

        sinPitch = Mathf.Sin(pitchRad);
        cosPitch = Mathf.Cos(pitchRad);
        // Held at 0.01 or more, so dividing by it stays finite near 90 degrees of pitch.
        flatCos = Mathf.Max(cosPitch, 0.01f);
        sinTheta = Mathf.Sin(cone);
        cosTheta = Mathf.Cos(cone);
        spread = Mathf.Sin(pitchRad + cone);
        // Cotangent of the widened horizontal half-angle, used as the side planes' slope.
        sideSlope = 1f / Mathf.Tan(side + marginRad);
        this.near = near;
        sinYaw = Mathf.Sin(yawRad);
        cosYaw = Mathf.Cos(yawRad);
    }

    // Get the smallest pitch that brings every point inside, at zero yaw
    public float GetNeed(List<Vector3> offsets)
    {
        return GetNeed(offsets, Vector3.zero, 0f);
    }

    // Get the smallest pitch that brings every point inside, with the side lean
    public float GetNeed(List<Vector3> offsets, Vector3 pivot, float angle)
    {
        // Below 0.05, dividing by spread would blow up the cone term, so zero is returned.
        if (spread < 0.05f)
        {
            return 0f;
        }

        float angleRad = angle * Mathf.Deg2Rad;
        float sinAngle = Mathf.Sin(angleRad);
        float cosAngle = Mathf.Cos(angleRad);
        // The pivot's forward coordinate, in the same yawed frame as xCamera below.
        float px = pivot.x * sinYaw + pivot.z * cosYaw;
        float maximum = 0f;

        for (int i = 0; i < offsets.Count; i++)
        {
            Vector3 offset = offsets[i];
            // Yaw turns the offset: zCamera runs across the view and xCamera along it; at zero yaw
            // they are offset.x and offset.z.
            float zCamera = offset.x * cosYaw - offset.z * sinYaw;
            float xCamera = offset.x * sinYaw + offset.z * cosYaw;
            float height = offset.y - pivot.y;
            float along = xCamera - px;
            // The lean rolls the point about the pivot in the vertical plane along the view; at
            // angle 0 this leaves offset.y and xCamera unchanged.
            float rolledHeight = pivot.y + height * cosAngle - along * sinAngle;
            float rolledHorizontal = px + height * sinAngle + along * cosAngle;
            // Pitch turns into the view; at pitch 0, upCamera is the rolled height and inward the
            // rolled horizontal.
            float upCamera = rolledHeight * cosPitch + rolledHorizontal * sinPitch;
            float inward = rolledHorizontal * cosPitch - rolledHeight * sinPitch;
            float cone = (upCamera * cosTheta + inward * sinTheta) / spread;
            float forward = (inward - near) / flatCos;
            float side = (inward - Mathf.Abs(zCamera) * sideSlope) / flatCos;
            // A point scores the smallest of its cone, near-plane and side-plane terms.
            float point = Mathf.Min(cone, Mathf.Min(forward, side));

            if (point > maximum)
            {
                maximum = point;
            }
        }

        // maximum starts at 0, so an empty list or only negative scores give 0.
        return maximum;
    }
}
