// Stand-in for the game's cruiser (Assembly-CSharp): while the driver holds the key, the game
// keeps it at the driver's first-person item holder.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class VehicleController : MonoBehaviour
{
    public bool IsSpawned = true;
    public int vehicleID;
    public PlayerControllerB currentDriver;
    public bool localPlayerInControl;
    public bool keyIsInDriverHand;
    public bool keyIsInIgnition;
    public GameObject keyObject;
    public Transform ignitionPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (keyObject == null) return;
        Transform holder = keyIsInIgnition ? ignitionPoint
            : keyIsInDriverHand && currentDriver != null ? currentDriver.localItemHolder : null;
        if (holder == null) return;
        keyObject.transform.SetPositionAndRotation(holder.position, holder.rotation);
    }
}
