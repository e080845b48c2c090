// Stand-in for the game's items (Assembly-CSharp): item properties, the installed item list and
// the grabbable objects the plug-in tells apart by type.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public string grabAnim;
    public GameObject spawnPrefab;
    // Both in hand space.
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
    // The holder the item follows every frame while it has one.
    public Transform parentObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (parentObject == null || itemProperties == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }
}

public class Shovel : GrabbableObject
{
}

public class FlashlightItem : GrabbableObject
{
}

public class PatcherTool : GrabbableObject
{
}

public class SprayPaintItem : GrabbableObject
{
}

public class ShotgunItem : GrabbableObject
{
}

public class BeltBagItem : GrabbableObject
{
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Interact";
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
}
