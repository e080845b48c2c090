/*
 * Once per call, if the local player is in the pickup animation with the body shown and the
 * vanilla arms hidden, moves the item being grabbed to the held pose that Players computes from
 * the server item holder.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace FirstPersonView
{
    internal static class PickupPose
    {
        /**
        * Places an item that is being picked up at its held pose on the body's item holder, unless the vanilla
        * arms are shown.
        */
        public static void Apply()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB player = round != null ? round.localPlayerController : null;
            if (player == null || !player.isGrabbingObjectAnimation || !LocalBodyViewController.LocalBodyShown)
            {
                return;
            }

            GrabbableObject item = player.currentlyGrabbingObject;
            Transform holder = player.serverItemHolder;
            // Items already held, or no longer parented to the local item holder, are left where
            // they are.
            if (item == null || holder == null || item.isHeld || item.parentObject != player.localItemHolder)
            {
                return;
            }

            Item properties = item.itemProperties;
            if (properties == null || FirstPersonBody.VanillaArmsShown)
            {
                return;
            }

            Players.GetHeldPose(holder, properties, out Vector3 position, out Quaternion rotation);
            item.transform.SetPositionAndRotation(position, rotation);
        }
    }
}
