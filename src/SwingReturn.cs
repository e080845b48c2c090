using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView;

// Drops the swing's lazy ease-out once enough of the swing is done, applied every frame
internal static class SwingReturn
{
    private const int ArmsLayer = 4;

    // The grabAnim of the weapons this targets
    private const string GrabAnim = "HoldLung";

    private static readonly int HitShovelHash = Animator.StringToHash("HitShovel");
    private static readonly int HitShovelCollideHash = Animator.StringToHash("HitShovelCollide");
    private static readonly int HoldHash = Animator.StringToHash("HoldLungApparatice");

    // Cut the swing pose back to the hold once enough of the swing is done
    public static void Apply(LocalBodyState state, PlayerControllerB player)
    {
        GrabbableObject item = player.currentlyHeldObjectServer;

        // Only weapons that use this grab animation are handled; any other item clears the flag so
        // the next swing can start fresh.
        if (!ConfigManager.SmoothSwingReturn.Value || !player.isPlayerControlled || player.isPlayerDead || item == null
            || item.itemProperties == null || item.itemProperties.grabAnim != GrabAnim)
        {
            state.SwingReturnStarted = false;

            return;
        }

        Animator animator = player.playerBodyAnimator;

        if (animator == null || animator.layerCount <= ArmsLayer)
        {
            return;
        }

        // The flag is left untouched here, so a swing seen mid-transition is not counted as
        // finished.
        if (animator.IsInTransition(ArmsLayer))
        {
            return; // Re-check once the layer settles
        }

        AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(ArmsLayer);
        bool hitShovel = info.shortNameHash == HitShovelHash;
        bool collide = info.shortNameHash == HitShovelCollideHash;

        if (!hitShovel && !collide)
        {
            state.SwingReturnStarted = false;

            return;
        }

        // Once the cross-fade has run, nothing more happens until the state leaves the swing.
        if (state.SwingReturnStarted)
        {
            return;
        }

        // A swing that hits something returns sooner than one that misses.
        float threshold = hitShovel ? 0.7f : 0.3f;

        if (info.normalizedTime < threshold)
        {
            return;
        }

        // Cross-fade back to the hold once per swing
        animator.CrossFadeInFixedTime(HoldHash, 0.3f, ArmsLayer);
        // Set right after the cross-fade, so it fires only once per swing.
        state.SwingReturnStarted = true;
    }
}
