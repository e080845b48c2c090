using GameNetcodeStuff;
using HarmonyLib;

namespace FirstPersonView;

[HarmonyPatch(typeof(VehicleController))]
public static class VehicleControllerPatch
{
    // The cruiser whose key was last placed; its key is placed again as each camera begins.
    internal static VehicleController Placed;

    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    public static void Update_Key_Postfix(VehicleController __instance)
    {
        // Only acts for a spawned vehicle with ID 0, while the local body is shown with its own
        // arms and the local player drives with the key in hand.
        if (!__instance.IsSpawned || __instance.vehicleID != 0) return;
        if (!LocalBodyViewController.LocalBodyShown || FirstPersonBody.VanillaArmsShown) return;
        if (!__instance.keyIsInDriverHand || !__instance.localPlayerInControl) return;
        if (__instance.keyIsInIgnition) return;           // already seated by the game
        if (__instance.keyObject == null) return;

        PlayerControllerB driver = __instance.currentDriver;
        var holder = driver != null ? driver.serverItemHolder : null;
        if (holder == null) return;

        Placed = __instance;
        UnityEngine.Transform t = __instance.keyObject.transform;
        // As a postfix this runs after the game's Update, so this pose wins for the frame. The
        // position offset is rotated by the holder, not by the key.
        t.rotation = holder.rotation * UnityEngine.Quaternion.Euler(Constants.Cruiser.KeyRotationOffset);
        t.position = holder.position + holder.rotation * Constants.Cruiser.KeyPositionOffset;
    }
}
