using GameNetcodeStuff;
using HarmonyLib;

namespace FirstPersonView;

[HarmonyPatch(typeof(PlayerControllerB))]
public static class PlayerControllerBPatch
{
    [HarmonyPatch("LateUpdate")]
    [HarmonyPostfix]
    public static void LateUpdate_Postfix(PlayerControllerB __instance)
    {
        // As a postfix this runs after the game's own update of the player, once a frame.
        if (!Players.IsLocal(__instance)) return;
        LocalBodyViewController.Tick(__instance);
    }

    [HarmonyPatch("ConnectClientToPlayerObject")]
    [HarmonyPostfix]
    public static void ConnectClientToPlayerObject_Postfix()
    {
        // A new connection of the local player starts from the game's own state.
        LocalBodyViewController.Reset();
    }
}
