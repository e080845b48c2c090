/*
 * Read-only queries about a player: whether it is the local one, whether it holds an item in hand,
 * and whether its arms are in certain animations. Also gives the world pose of a held item.
 * Animator checks read layer 4 and return false when the animator is missing or has 4 or fewer
 * layers.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView;

internal static class Players {
    private const int ArmsLayer = 4;

    private static readonly int ReelingUpHash = Animator.StringToHash("reelingUp");
    private static readonly int HitShovelHash = Animator.StringToHash("HitShovel");
    private static readonly int HoldLungHash = Animator.StringToHash("HoldLungApparatice");

    public static bool IsLocal(PlayerControllerB player) {
        var round = StartOfRound.Instance;
        return round != null && round.localPlayerController == player;
    }

    /// <summary>
    /// A pocketed item, or one whose playerHeldBy is someone else, does not count.
    /// </summary>
    public static bool IsActivelyHolding(PlayerControllerB player) {
        var held = player.currentlyHeldObjectServer;
        return held != null && held.isHeld && !held.isPocketed && held.playerHeldBy == player;
    }

    public static bool IsReelingUp(PlayerControllerB player) {
        var animator = player.playerBodyAnimator;
        return animator != null && animator.GetBool(ReelingUpHash);
    }

    public static bool IsSwingingShovelLike(PlayerControllerB player) {
        // Reeling up counts on its own; otherwise activatingItem is required, with a Shovel held
        // or the HitShovel state playing.
        if (IsReelingUp(player)) {
            return true;
        }

        if (!player.activatingItem) {
            return false;
        }

        var animator = player.playerBodyAnimator;
        return player.currentlyHeldObjectServer is Shovel
            || (animator != null && IsInHitShovel(animator));
    }

    private static bool IsInHitShovel(Animator animator) {
        if (animator.layerCount <= ArmsLayer) {
            return false;
        }

        if (animator.GetCurrentAnimatorStateInfo(ArmsLayer).shortNameHash == HitShovelHash) {
            return true;
        }

        // A blend into HitShovel also counts, so a swing is reported from its first transition
        // frames.
        return animator.IsInTransition(ArmsLayer)
            && animator.GetNextAnimatorStateInfo(ArmsLayer).shortNameHash == HitShovelHash;
    }

    public static bool IsInHoldLung(PlayerControllerB player) {
        var animator = player.playerBodyAnimator;
        if (animator == null || animator.layerCount <= ArmsLayer) {
            return false;
        }

        // Returns false during any transition, even while the current state is still HoldLung.
        return !animator.IsInTransition(ArmsLayer)
            && animator.GetCurrentAnimatorStateInfo(ArmsLayer).shortNameHash == HoldLungHash;
    }

    public static void GetHeldPose(Transform hand, Item properties, out Vector3 position, out Quaternion rotation) {
        rotation = hand.rotation * Quaternion.Euler(properties.rotationOffset);
        // The offset is rotated by the hand alone, not by rotationOffset: positionOffset (0,0,1)
        // with the hand turned 90° about Y gives +1 on world X.
        position = hand.position + hand.rotation * properties.positionOffset;
    }
}
