// Stand-in for the game's round manager (Assembly-CSharp): the local player and the item list.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public AllItemsList allItemsList;

    private void Awake()
    {
        Instance = this;
    }

    // The round is over: the ship has left and the results are shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        yield break;
    }
}
