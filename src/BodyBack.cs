/*
 * Shifts a hips transform back along a direction and undoes it later, holding at most one shift in
 * static state. Apply first undoes any earlier shift. Restore puts back the saved local position
 * only if the bone still sits where Apply left it, so moves made by other code in between are
 * kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FirstPersonView;

internal static class BodyBack
{
    private static Transform bone;
    private static Camera owner;
    private static Vector3 saved;
    private static Vector3 written;

    public static float GetAmount(float full, float travel)
    {
        // For example, full 0.3 and travel 0.1 give 0.2, and a travel of 0.3 or more gives 0.
        return Mathf.Max(0, full - travel);
    }

    public static void Apply(Transform hips, Camera camera, Vector3 direction, float distance)
    {
        Restore();
        // The negated comparison also rejects a NaN distance.
        if (hips == null || !(distance > 0))
            return;
        var position = hips.position - direction * distance;
        var sum = position.x + position.y + position.z;
        if (float.IsNaN(sum) || float.IsInfinity(sum))
            return;
        saved = hips.localPosition;
        hips.position = position;
        written = hips.localPosition;
        bone = hips;
        owner = camera;
    }

    public static void RestoreAfter(List<Camera> cameras)
    {
        if (bone == null)
            return;
        // While the owning camera is active and enabled, only that camera's turn in the list
        // triggers the undo.
        if (owner != null && owner.isActiveAndEnabled && !cameras.Contains(owner))
            return;
        Restore();
    }

    public static void Restore()
    {
        var changed = bone;
        bone = null;
        owner = null;
        if (changed == null || changed.localPosition != written)
            return;
        changed.localPosition = saved;
    }
}
