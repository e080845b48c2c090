using System.Collections.Generic;
using UnityEngine;

namespace FirstPersonView;

// What a pose file learned about how far its poses bring body parts into view, per pose and per
// time in the animation, from the pitch at its camera with the lean it used there
internal sealed class PoseSamples
{
    // The reference lean curling bones count on to carry a point
    public const float LeanScale = 0.46f;
    public const float LeanWeight = 0.45f;

    private readonly Dictionary<PoseKey, KeyBins> keys = new Dictionary<PoseKey, KeyBins>();

    public int Version;
    public float Scale;
    public float Follow;

    // Clear the learned points
    public void Clear()
    {
        keys.Clear();
    }

    // Add the points measured at one pose and phase from its camera's pitch, yaw, and lean; the
    // crouch landing is never stored
    public void Add(PoseKey key, float phase, List<Vector3> offsets, Vector3 pivot, float lean, float pitch, float yaw)
    {
        // The crouch landing is a short pass-through, so storing it would hold a stretch it no
        // longer needs.
        if (PoseSeeds.IsCrouchDown(key))
        {
            return;
        }

        if (!keys.TryGetValue(key, out KeyBins bins))
        {
            bins = new KeyBins();
            keys[key] = bins;
        }

        // The phase is split into 24 bins; a phase of exactly 1 is clamped into the last bin.
        int index = Mathf.Clamp((int)(phase * 24f), 0, 23);
        Bin bin = bins.Bins[index];

        if (bin == null)
        {
            bin = new Bin();
            bins.Bins[index] = bin;
        }

        if (!bin.Filled)
        {
            bin.Filled = true;
            bins.Count += 1;
        }

        // A later sample replaces the bin's old one instead of merging with it.
        bin.Offsets.Clear();
        bin.Offsets.AddRange(offsets);
        bin.Pivot = pivot;
        bin.Lean = lean;
        bin.Pitch = pitch;
        bin.Yaw = yaw;
    }

    // Get the stretch a pose needs with this view, the deepest that pose ever asks for; without
    // follow the built in seed curve is the floor
    public float GetEnvelope(PoseKey key, in NeedView view)
    {
        // In follow mode the seed floor is dropped and only learned bins count; otherwise the seed
        // is rescaled from Reference to the file's Scale.
        float envelope = Follow > 0f ? 0f : PoseSeeds.Get(key, view.Pitch, view.Fov) * (Scale / PoseSeeds.Reference);

        if (!keys.TryGetValue(key, out KeyBins bins))
        {
            return envelope;
        }

        foreach (Bin bin in bins.Bins)
        {
            if (bin == null || !bin.Filled)
            {
                continue;
            }

            float corrected = GetCorrected(bin, in view);

            if (corrected > envelope)
            {
                envelope = corrected;
            }
        }

        return envelope;
    }

    // Get the seed ramp of a pose at this view, scaled to the file
    public float GetRamp(PoseKey key, in NeedView view)
    {
        if (Follow > 0f)
        {
            return 0f;
        }

        return PoseSeeds.GetRamp(key, view.Pitch, view.Fov) * (Scale / PoseSeeds.Reference);
    }

    // Projects a bin's measured points through the view's own pitch and fov, correcting for the
    // lean that goes with the pitch change; a sample taken facing another way is refused
    private static float GetCorrected(Bin bin, in NeedView view)
    {
        // A sample taken more than 30 degrees off in yaw adds nothing, since its bodies would
        // project differently.
        if (Mathf.Abs(Mathf.DeltaAngle(bin.Yaw, view.Yaw)) > 30f)
        {
            return 0f;
        }

        // Rolling the camera by the lean moves a point upward as much as this much pitch
        float correction = LeanScale * (bin.Lean / LeanWeight) * (view.Pitch - bin.Pitch);

        return view.GetNeed(bin.Offsets, bin.Pivot, correction);
    }

    // Whole-body bones measured at one pose, pivoted about the head base
    private sealed class Bin
    {
        public readonly List<Vector3> Offsets = new List<Vector3>();
        public Vector3 Pivot;
        public float Lean;
        public float Pitch;
        public float Yaw;
        public bool Filled;
    }

    // Time-in-animation bins of one pose
    private sealed class KeyBins
    {
        public readonly Bin[] Bins = new Bin[24];
        public int Count;
    }
}
