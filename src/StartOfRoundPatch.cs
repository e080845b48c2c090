using HarmonyLib;

namespace FirstPersonView;

[HarmonyPatch(typeof(StartOfRound))]
public static class StartOfRoundPatch
{
    [HarmonyPatch("EndOfGame")]
    [HarmonyPrefix]
    public static void EndOfGame_Prefix()
    {
        // The end of a round puts everything back.
        LocalBodyViewController.Reset();
    }
}
