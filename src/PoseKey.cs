using System;
using UnityEngine;

namespace FirstPersonView;

// What the held body pose is 'about' right now, down to the individual behavior
internal readonly struct PoseKey : IEquatable<PoseKey>
{
    private static readonly int IdleHash = Animator.StringToHash("Idle1");
    private static readonly int WalkHash = Animator.StringToHash("Walk");
    private static readonly int SprintHash = Animator.StringToHash("Sprint");
    private static readonly int SidewaysHash = Animator.StringToHash("WalkSideways");
    private static readonly int WalkAltHash = Animator.StringToHash("Walk 0");
    private static readonly int HinderedHash = Animator.StringToHash("WalkHindered");
    private static readonly int LimpHash = Animator.StringToHash("LimpWalk");
    private static readonly int CrouchDownHash = Animator.StringToHash("CrouchDown");
    private static readonly int CrouchIdleHash = Animator.StringToHash("CrouchIdle");
    private static readonly int CrouchWalkHash = Animator.StringToHash("CrouchWalk");
    public static readonly int AirHash = Animator.StringToHash("Air");

    public readonly int Base;
    public readonly int Clip;
    public readonly int Layer1;
    public readonly int Layer3;
    public readonly int Layer5;
    public readonly int Melee;
    public readonly int Emote;
    public readonly int Enemy;

    // Build a key ('0' is a layer or tracker with nothing playing)
    public PoseKey(int baseState, int clip, int layer1, int layer3, int layer5, int melee, int emote, int enemy)
    {
        Base = baseState;
        Clip = clip;
        Layer1 = layer1;
        Layer3 = layer3;
        Layer5 = layer5;
        Melee = melee;
        Emote = emote;
        Enemy = enemy;
    }

    // Check equality with all eight parts
    public bool Equals(PoseKey other)
    {
        return Base == other.Base
               && Clip == other.Clip
               && Layer1 == other.Layer1
               && Layer3 == other.Layer3
               && Layer5 == other.Layer5
               && Melee == other.Melee
               && Emote == other.Emote
               && Enemy == other.Enemy;
    }

    // Check equality with an object
    public override bool Equals(object obj)
    {
        return obj is PoseKey other && Equals(other);
    }

    // Get the hash code
    public override int GetHashCode()
    {
        // Unchecked so the multiply and add wrap on overflow rather than throwing in a checked
        // build.
        unchecked
        {
            int hash = Base;

            hash = hash * 31 + Clip;
            hash = hash * 31 + Layer1;
            hash = hash * 31 + Layer3;
            hash = hash * 31 + Layer5;
            hash = hash * 31 + Melee;
            hash = hash * 31 + Emote;
            hash = hash * 31 + Enemy;

            return hash;
        }
    }

    // Get the posture
    public Posture GetPosture()
    {
        // Any overlay, emote or enemy pose makes the key Other, whatever the base state.
        if (Layer1 != 0 || Layer3 != 0 || Layer5 != 0 || Emote != 0 || Enemy != 0)
        {
            return Posture.Other;
        }

        // Air counts as moving, so jumps and landings share the standing group.
        if (Base == IdleHash || IsMoving())
        {
            return Posture.Standing;
        }

        if (Base == CrouchIdleHash || Base == CrouchWalkHash || Base == CrouchDownHash)
        {
            return Posture.Crouch;
        }

        return Posture.Other;
    }

    // Whether the posture is standing; only standing lets the aim roll sway
    public bool IsStanding()
    {
        // Unlike GetPosture, a playing layer 3 does not stop a standing result here.
        return Layer1 == 0 && Layer5 == 0 && Emote == 0 && Enemy == 0 && (Base == IdleHash || IsMoving());
    }

    // Whether the key is a ground locomotion state
    public bool IsMoving()
    {
        return Base == WalkHash
               || Base == SprintHash
               || Base == AirHash
               || Base == SidewaysHash
               || Base == WalkAltHash
               || Base == HinderedHash
               || Base == LimpHash;
    }

    // Whether two keys are close enough to share one envelope
    public bool InGroup(PoseKey other)
    {
        Posture posture = GetPosture();

        // Standing and crouch keys share across their variants; Other keys only match themselves
        // exactly.
        return posture == other.GetPosture() && (posture != Posture.Other || Equals(other));
    }
}
