// Stand-in's placeholder local player and items, shared by the start example and the tests: the
// player object the game spawns (model, animator, camera, item holders, visor, vanilla arms) and
// plain grabbable props. Blank art: boxes and the placeholder model.
using GameNetcodeStuff;
using UnityEngine;

public static class PlaceholderPlayer
{
    public const int PropLayer = 6;
    public const int InteractableLayer = 9;

    // A round with its item list, and a player standing at the origin, facing +z.
    public static PlayerControllerB Spawn()
    {
        if (StartOfRound.Instance == null)
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        }

        var root = new GameObject("Player");
        PlayerControllerB player = root.AddComponent<PlayerControllerB>();
        PlaceholderModel model = PlaceholderModel.Build(root.transform);
        player.thisPlayerModel = model.Body;
        player.playerBodyAnimator = model.ModelRoot.gameObject.AddComponent<Animator>();
        player.playerBodyAnimator.layerCount = 6;
        player.playerBodyAnimator.SetState(0, "Idle1", 0f, new AnimatorClipInfo(new AnimationClip { name = "Idle1" }, 1f));

        player.cameraContainer = Child("CameraContainer", model.Metarig, new Vector3(0f, 1.64f, -0.02f));
        player.gameplayCamera = Child("MainCamera", player.cameraContainer, Vector3.zero).gameObject.AddComponent<Camera>();
        player.gameplayCamera.fieldOfView = 66f;
        player.gameplayCamera.nearClipPlane = 0.05f;
        player.localItemHolder = Child("LocalItemHolder", player.gameplayCamera.transform, new Vector3(0.2f, -0.25f, 0.45f));
        player.serverItemHolder = Child("ServerItemHolder", model.HandR, new Vector3(0f, -0.08f, 0.02f));

        player.localVisor = Child("PlayerVisor", player.gameplayCamera.transform, new Vector3(0f, 0f, 0.03f));
        var glass = Child("VisorGlass", player.localVisor, Vector3.zero).gameObject;
        var glassMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "VisorGlass" };
        glassMaterial.SetFloat("_SurfaceType", 1f);
        glass.AddComponent<MeshRenderer>().sharedMaterials = new[] { glassMaterial, new Material(Shader.Find("HDRP/Lit")) { name = "VisorFrame" } };

        player.thisPlayerModelArms = Child("ScavengerModelArmsOnly", player.cameraContainer, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms.sharedMesh = new Mesh { name = "ArmsOnly" };
        return player;
    }

    // A prop on the floor, with a box mesh and a collider the interaction ray can hit.
    public static T SpawnItem<T>(string name, Vector3 position) where T : GrabbableObject
    {
        var go = new GameObject(name) { layer = PropLayer, tag = "PhysicsProp" };
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        T item = go.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.name = name;
        item.itemProperties.itemName = name;
        item.itemProperties.positionOffset = new Vector3(0f, 0.05f, 0.1f);
        item.itemProperties.rotationOffset = new Vector3(0f, 90f, 0f);
        item.itemProperties.spawnPrefab = go;
        var mesh = Child("Mesh", go.transform, Vector3.zero).gameObject;
        mesh.layer = PropLayer;
        mesh.AddComponent<MeshFilter>().sharedMesh = Box(0.3f);
        mesh.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = name } };
        return item;
    }

    // What the game does once the grab has gone through: the item is in the player's hand.
    public static void Hold(PlayerControllerB player, GrabbableObject item)
    {
        item.isHeld = true;
        item.isPocketed = false;
        item.playerHeldBy = player;
        item.parentObject = player.localItemHolder;
        player.currentlyHeldObjectServer = item;
        player.currentlyGrabbingObject = null;
        player.isGrabbingObjectAnimation = false;
    }

    // A belt bag worn in the item-only slot, its open trigger on the belt in front of the hips.
    public static BeltBagItem WearBeltBag(PlayerControllerB player)
    {
        BeltBagItem bag = SpawnItem<BeltBagItem>("Belt bag", Vector3.zero);
        bag.GetComponent<BoxCollider>().enabled = false;
        var trigger = Child("BagTrigger", bag.transform, Vector3.zero).gameObject;
        trigger.layer = InteractableLayer;
        trigger.tag = "InteractTrigger";
        trigger.AddComponent<BoxCollider>().size = new Vector3(0.25f, 0.2f, 0.15f);
        trigger.AddComponent<InteractTrigger>().hoverTip = "Open bag";
        bag.isHeld = true;
        bag.isPocketed = true;
        bag.playerHeldBy = player;
        bag.transform.SetParent(player.thisPlayerModel.rootBone, false);
        bag.transform.localPosition = new Vector3(0f, -0.05f, 0.2f);
        player.ItemOnlySlot = bag;
        return bag;
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    private static Mesh Box(float size)
    {
        float h = size * 0.5f;
        var mesh = new Mesh { name = "Box" };
        mesh.vertices = new[]
        {
            new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(-h, h, -h),
            new Vector3(-h, -h, h), new Vector3(h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h),
        };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        return mesh;
    }
}
