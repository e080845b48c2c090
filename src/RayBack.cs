using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView;

// How body bags pocketed in the belt stop blocking the use raycast, see LocalBodyViewController
internal static class RayBack
{
    // Set by GetHoverRay for the frame's raycast and read by GetHoverReach
    private static bool hoverFromEye;

    // Get the use ray with its origin moved back behind the body, none when the belt is empty
    public static Ray GetRay(Vector3 origin, Vector3 direction, PlayerControllerB player)
    {
        float back = LocalBodyViewController.GetRayBack(player);

        // With nothing to step back, the ray is left as it was.
        if (back <= 0f)
        {
            return new Ray(origin, direction);
        }

        return new Ray(origin - direction * back, direction);
    }

    // Get the use reach counted from the moved origin, so the arm stays the usual length
    public static float GetReach(float distance, PlayerControllerB player)
    {
        float back = LocalBodyViewController.GetRayBack(player);

        // The origin moved back by `back`, so the reach grows by the same amount and ends at the
        // same point.
        return back <= 0f ? distance : distance + back;
    }

    // Get the hover ray, falling back to the ray from the eye when the own worn bag is in the way
    public static Ray GetHoverRay(Vector3 origin, Vector3 direction, PlayerControllerB player)
    {
        // Cleared on every call so GetHoverReach never reads last frame's choice.
        hoverFromEye = false;

        Ray back = GetRay(origin, direction, player);
        float backValue = LocalBodyViewController.GetRayBack(player);

        if (backValue <= 0f || !HasWornBag(player) || !LocalBodyViewController.TryGetEye(player, out Vector3 eye))
        {
            return back;
        }

        int mask = player.interactableObjectsMask;

        // First look for something in front of the bag, within the reach from the moved origin
        if (Physics.Raycast(back, out RaycastHit front, player.grabDistance + backValue, mask) && !IsIgnored(front))
        {
            return back;
        }

        // Otherwise check the straight ray from the eye for the own bag
        Ray forward = new Ray(eye, direction);

        // The eye ray is used only when what it hits first is this player's own bag.
        if (Physics.Raycast(forward, out RaycastHit behind, player.grabDistance, mask) && IsOwnBag(behind, player))
        {
            hoverFromEye = true;

            return forward;
        }

        return back;
    }

    // Counts the hover distance from the eye when the frame used the eye-origin fallback, which
    // needs no back offset; otherwise same as GetReach
    public static float GetHoverReach(float distance, PlayerControllerB player)
    {
        return hoverFromEye ? distance : GetReach(distance, player);
    }

    // Check whether the hit is on one of the ignored layers
    private static bool IsIgnored(RaycastHit hit)
    {
        int layer = hit.collider.gameObject.layer;

        // Hits on layers 8 and 30 are passed over for the hit in front of the bag.
        return layer == 8 || layer == 30;
    }

    // Check whether a belt bag is currently pocketed in the item-only slot or an item slot
    internal static bool HasWornBag(PlayerControllerB player)
    {
        if (player.ItemOnlySlot is BeltBagItem && player.ItemOnlySlot.isPocketed)
        {
            return true;
        }

        foreach (GrabbableObject item in player.ItemSlots)
        {
            if (item is BeltBagItem && item.isPocketed)
            {
                return true;
            }
        }

        return false;
    }

    // Check whether the hit is this player's own pocketed bag
    private static bool IsOwnBag(RaycastHit hit, PlayerControllerB player)
    {
        if (!hit.collider.CompareTag("InteractTrigger"))
        {
            return false;
        }

        BeltBagItem bag = hit.collider.GetComponentInParent<BeltBagItem>();

        // A bag held by another player does not count.
        return bag != null && bag.isPocketed && bag.playerHeldBy == player;
    }
}
