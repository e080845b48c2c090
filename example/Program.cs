// Start example: plays the host's part around the plug-in, as BepInEx, the engine and the game
// would, and prints what each of the plug-in's jobs did. The optional plug-ins named on the
// command line (morecompany, lethalconfig, toomanyemotes, lethalphones) count as installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using FirstPersonView;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using MoreCompany.Cosmetics;
using TooManyEmotes;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The jobs share one player, two cameras and the Seen map, and each job drives the plug-in only by
/// changing game state and running frames through Frames.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Filled by the handler Main subscribes, with Describe's text for each camera as it began to
    /// render; every frame overwrites the entries, so readers get the last frame's view, and a
    /// camera that has never rendered is not a key.
    /// </summary>
    private static readonly Dictionary<Camera, string> Seen = new();
    /// <summary>
    /// Set once in Main before any job runs; Describe, PrintCameras and every job read this same
    /// player.
    /// </summary>
    private static PlayerControllerB player;
    private static Camera external;
    /// <summary>
    /// The first-person camera comes first in the list, so each frame renders it before the
    /// external one.
    /// </summary>
    private static List<Camera> cameras;

    private static void Main(string[] args)
    {
        // Lower-cased, so names on the command line match in any case; a name given twice counts
        // once.
        var installed = new HashSet<string>(args.Select(a => a.ToLowerInvariant()));
        // A folder of its own per process, so two runs at the same time do not share settings
        // files.
        var root = Path.Combine(Path.GetTempPath(), "fpv-example-" + Environment.ProcessId);
        // Both paths point under that folder before the plug-in loads, so every settings file it
        // writes is one PrintSettings finds.
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        Application.persistentDataPath = Path.Combine(root, "persistent");
        // Installed before the plug-in's component is added, so the optional plug-ins are there to
        // be found when it loads.
        Install(installed);

        Console.WriteLine("== Job 1: load with this profile's settings");
        // Adding the component to a manager object, as the host would, is what loads the plug-in.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        PrintSettings(root);
        Console.WriteLine($"  published cosmetic ids: '{ConfigManager.InstalledCosmeticIds.Value}'");

        player = PlaceholderPlayer.Spawn();
        player.ConnectClientToPlayerObject();
        player.transform.position = new Vector3(0f, 0f, 0f);
        external = new GameObject("ExternalCamera").AddComponent<Camera>();
        // Three units in front of the player and 1.5 up; looking along -z, it faces back toward
        // the player at the origin and sees the whole body.
        external.transform.position = new Vector3(0f, 1.5f, 3f);
        external.transform.rotation = Quaternion.LookRotation(Vector3.back);
        cameras = new List<Camera> { player.gameplayCamera, external };
        // The round's item list: an item that aims with itself, a plain one and a two-handed one,
        // kept as inactive prefabs.
        foreach (var item in new[] { PlaceholderPlayer.SpawnItem<FlashlightItem>("Pro-flashlight", Vector3.zero),
                     PlaceholderPlayer.SpawnItem<GrabbableObject>("Cup", Vector3.zero), PlaceholderPlayer.SpawnItem<GrabbableObject>("Large axle", Vector3.zero) })
        {
            // Only the axle is two-handed, the case that decides an unlisted item's arms in Hybrid
            // mode.
            item.itemProperties.twoHanded = item.name == "Large axle";
            item.gameObject.SetActive(false);
            // Added before the first frame: names are published once per round object, on the
            // first frame that sees its item list, so items added after that frame would be left
            // out.
            StartOfRound.Instance.allItemsList.itemsList.Add(item.itemProperties);
        }
        // The first frame hooks the render pipeline, publishes the item names and builds the body
        // state.
        Frames(1);
        Console.WriteLine("== Job 11: installed item names, once the round's item list exists");
        Console.WriteLine($"  VanillaArmsItems: '{ConfigManager.VanillaArmsItems.Value}'");
        Console.WriteLine($"  InstalledItemNames: '{ConfigManager.InstalledItemNames.Value}'");
        // Subscribed after the plug-in's hooks, so each camera is seen as the plug-in left it.
        RenderPipelineManager.beginCameraRendering += (_, camera) => Seen[camera] = Describe(camera);

        Body();
        Arms();
        HeldItem();
        Swing();
        LookDown();
        BeltBag();
        // Runs only when MoreCompany was named, since Install registers its cosmetics only then.
        if (installed.Contains("morecompany")) Cosmetics();
        if (installed.Contains("toomanyemotes")) Emote();
        Suppression();
        RoundEnd();

        Console.WriteLine("== Job 1: load again with \"Use Global Config\" on");
        // Removes the first load's patches by the plug-in's Harmony id, so the second load's
        // patches are not added on top of them.
        new Harmony("example").UnpatchAll("com.ralnotra.firstpersonview");
        // Written before the second load, so that load reads the switch turned on.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.ralnotra.firstpersonview.bootstrap.cfg"), "[Main]\nUse Global Config = true\n");
        // Emptied first, so the menu count printed next holds only the second load's items.
        LethalConfigManager.Clear();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        PrintSettings(root);
    }

    /// <summary>
    /// Makes each named plug-in look installed the way it is detected: MoreCompany and LethalConfig
    /// by their entries in the chainloader's plug-in table, TooManyEmotes and LethalPhones by a
    /// loaded assembly of that name.
    /// </summary>
    private static void Install(HashSet<string> installed)
    {
        if (installed.Contains("morecompany"))
        {
            // Keyed by MoreCompany's plug-in id; an empty PluginInfo is enough for a lookup by
            // key.
            Chainloader.PluginInfos["me.swipez.melonloader.morecompany"] = new PluginInfo();
            // MoreCompany loads first and registers its cosmetics at its own start.
            Register("hat", CosmeticType.HAT, false);
            Register("chestplate", CosmeticType.CHEST, false);
            Register("watch", CosmeticType.RIGHT_LOWER_ARM, false);
            Register("hoodie", CosmeticType.CHEST, true);
        }
        if (installed.Contains("lethalconfig"))
            Chainloader.PluginInfos["ainavt.lc.lethalconfig"] = new PluginInfo();
        // TooManyEmotes and LethalPhones are found by their loaded assemblies.
        if (installed.Contains("toomanyemotes"))
            Assembly.Load("TooManyEmotes");
        if (installed.Contains("lethalphones"))
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("LethalPhones"), AssemblyBuilderAccess.Run);
    }

    /// <summary>
    /// Lists every .cfg file under the run's folder in path order, counting lines that contain " =
    /// " as settings, then the LethalConfig menu's items grouped by kind.
    /// </summary>
    private static void PrintSettings(string root)
    {
        foreach (var file in Directory.GetFiles(root, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f))
            Console.WriteLine($"  file {Path.GetRelativePath(root, file)}: {File.ReadAllLines(file).Count(l => l.Contains(" = "))} settings");
        Console.WriteLine($"  LethalConfig menu: {LethalConfigManager.Items.Count} items"
            + (LethalConfigManager.Items.Count > 0 ? " (" + string.Join(", ", LethalConfigManager.Items.GroupBy(i => i.GetType().Name.Replace("ConfigItem", "").Split('`')[0]).Select(g => g.Count() + " " + g.Key)) + ")" : ""));
    }

    /// <summary>
    /// Each frame is a 60th of a second and renders both cameras; jobs that wait for smoothing run
    /// many frames.
    /// </summary>
    private static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
            EngineLoop.RunFrame(1f / 60f, cameras);
    }

    /// <summary>
    /// The camera is not read: the text differs by camera only because the plug-in's begin-camera
    /// hook changed the body's mesh and hips for that camera before this handler ran. The mesh name
    /// shows which mesh the camera got, and hips z shows how far the body was moved back.
    /// </summary>
    private static string Describe(Camera camera)
    {
        var mesh = player.thisPlayerModel.sharedMesh;
        var hips = player.thisPlayerModel.rootBone.position;
        return $"mesh '{mesh.name}' ({mesh.vertexCount} vertices), hips z {hips.z:F3}";
    }

    /// <summary>
    /// Reads the last frame's entries, so it must follow a frame that rendered both cameras.
    /// </summary>
    private static void PrintCameras(string indent = "  ")
    {
        Console.WriteLine($"{indent}first-person camera: {Seen[player.gameplayCamera]}");
        Console.WriteLine($"{indent}other camera:        {Seen[external]}");
    }

    private static void Body()
    {
        Console.WriteLine("== Job 2: the local body in first person");
        Frames(1);
        PrintCameras();
        Console.WriteLine($"  vanilla arms shown: {FirstPersonBody.VanillaArmsShown}, arms renderer enabled: {player.thisPlayerModelArms.enabled}");
        // When no proxy object exists, the ?. leaves the proxy's shadow mode empty in the output.
        Console.WriteLine($"  shadow: body {player.thisPlayerModel.shadowCastingMode}, proxy {GameObject.Find("FPVBodyShadowProxy")?.GetComponent<SkinnedMeshRenderer>().shadowCastingMode}");
    }

    private static void Arms()
    {
        Console.WriteLine("== Job 3: arms per held item (hybrid mode)");
        // Overrides for this job under the default Hybrid mode: the flashlight goes in the vanilla
        // list and the key in the body's list.
        ConfigManager.VanillaArmsItems.Value = "Flashlight";
        ConfigManager.BodyArmsItems.Value = "Key";
        foreach (var name in new[] { "Flashlight", "Key" })
        {
            var item = PlaceholderPlayer.SpawnItem<GrabbableObject>(name, Vector3.zero);
            PlaceholderPlayer.Hold(player, item);
            Frames(1);
            Console.WriteLine($"  holding {name}: vanilla arms {FirstPersonBody.VanillaArmsShown}, first-person mesh {Seen[player.gameplayCamera]}");
            Drop(item);
        }
        // With empty hands the movement gate decides; it advances by each frame's time, so it is
        // given several frames each way.
        player.isSprinting = true;
        Frames(5);
        Console.WriteLine($"  sprinting with empty hands: vanilla arms {FirstPersonBody.VanillaArmsShown}");
        player.isSprinting = false;
        Frames(20);
        Console.WriteLine($"  stopped: vanilla arms {FirstPersonBody.VanillaArmsShown}");
    }

    /// <summary>
    /// Clears the held slot before destroying, then runs a frame so the plug-in sees empty hands.
    /// </summary>
    private static void Drop(GrabbableObject item)
    {
        player.currentlyHeldObjectServer = null;
        UnityEngine.Object.Destroy(item.gameObject);
        Frames(1);
    }

    private static void HeldItem()
    {
        Console.WriteLine("== Job 4: held item copy and pickup pose");
        // Lies 0.9 in front and 0.15 up; a pitch of 56 degrees tilts the view down toward it
        // before the grab starts.
        var item = PlaceholderPlayer.SpawnItem<GrabbableObject>("Flashlight", new Vector3(0f, 0.15f, 0.9f));
        player.cameraUp = 56f;
        Frames(1);
        player.BeginGrabObject();
        Frames(1);
        // Asks for the pose of the body's hand holder while the grab is in progress, before Hold
        // finishes the pickup.
        Players.GetHeldPose(player.serverItemHolder, item.itemProperties, out var pose, out _);
        Console.WriteLine($"  grabbing {player.currentlyGrabbingObject?.name}: item at {item.transform.position}, body hand pose {pose}");
        PlaceholderPlayer.Hold(player, item);
        var source = item.GetComponentInChildren<MeshRenderer>();
        PrintEachCamera(_ =>
        {
            var copy = GameObject.Find("FPVHeldItemCopy");
            // Of the copy's renderers, the one drawn to view is the one without a shadow; Single
            // needs exactly one such renderer.
            var view = copy.GetComponentsInChildren<MeshRenderer>().Single(r => r.shadowCastingMode == ShadowCastingMode.Off);
            return $"item {(source.forceRenderingOff ? "hidden" : "drawn")} at {item.transform.position}, "
                + $"copy {(view.enabled && !view.forceRenderingOff ? "drawn" : "hidden")} at {copy.transform.position}";
        });
        Drop(item);
        player.cameraUp = 0f;
    }

    // Runs a frame and prints what the reader saw as each camera began to render.
    private static void PrintEachCamera(Func<Camera, string> read)
    {
        // Added after the plug-in's hooks and removed after one frame, so it prints once per
        // camera with the plug-in's per-camera changes in place.
        void Record(ScriptableRenderContext context, Camera camera) => Console.WriteLine($"  {camera.name}: {read(camera)}");
        RenderPipelineManager.beginCameraRendering += Record;
        Frames(1);
        RenderPipelineManager.beginCameraRendering -= Record;
    }

    private static void Swing()
    {
        Console.WriteLine("== Job 5: shovel swing returns to the hold");
        // A two-handed item held with the HoldLung grab animation, swung by setting layer 4 to
        // HitShovel at given fractions of its length.
        var shovel = PlaceholderPlayer.SpawnItem<Shovel>("Shovel", Vector3.zero);
        shovel.itemProperties.grabAnim = "HoldLung";
        shovel.itemProperties.twoHanded = true;
        PlaceholderPlayer.Hold(player, shovel);
        var animator = player.playerBodyAnimator;
        player.activatingItem = true;
        animator.SetState(4, "HitShovel", 0.5f);
        Frames(1);
        Console.WriteLine($"  at 50% of the swing: layer 4 {State(animator)}");
        animator.SetState(4, "HitShovel", 0.75f);
        Frames(1);
        Console.WriteLine($"  at 75% of the swing: layer 4 {State(animator)}, torso smoothing active {SwingTorsoSmoothing.IsActive}");
        player.activatingItem = false;
        Drop(shovel);

        Console.WriteLine("== Job 9: visor glass");
        // The visor glass's layer and materials as the plug-in left them after the last frames.
        var glass = player.localVisor.GetComponentInChildren<MeshRenderer>();
        Console.WriteLine($"  visor layer {glass.gameObject.layer}, materials {string.Join(", ", glass.sharedMaterials.Select(m => m.name))}");

        Console.WriteLine("== Job 8: cruiser key in the driver's body hand");
        var cruiser = new GameObject("Cruiser").AddComponent<VehicleController>();
        cruiser.keyObject = new GameObject("Key");
        cruiser.currentDriver = player;
        // The key counts as in the driver's hand only with this player driving and in control; one
        // frame places it, then its position is compared with both holders.
        cruiser.localPlayerInControl = true;
        cruiser.keyIsInDriverHand = true;
        Frames(1);
        Console.WriteLine($"  key at {cruiser.keyObject.transform.position}, body hand at {player.serverItemHolder.position}, first-person holder at {player.localItemHolder.position}");
        UnityEngine.Object.Destroy(cruiser.gameObject);
    }

    private static string State(Animator animator)
    {
        // Turns layer 4's short name hash back into one of the two names the job expects; any
        // other state prints as its raw hash.
        var hash = animator.GetCurrentAnimatorStateInfo(4).shortNameHash;
        return hash == Animator.StringToHash("HitShovel") ? "HitShovel" : hash == Animator.StringToHash("HoldLungApparatice") ? "HoldLungApparatice" : hash.ToString();
    }

    private static void LookDown()
    {
        Console.WriteLine("== Job 6: looking down (need, shift, hips z seen by each camera)");
        // The same Shift object is read after each frame, since the body state is not rebuilt
        // during the job.
        var shift = LocalBodyViewController.State.Shift;
        for (var pitch = 0; pitch <= 80; pitch += 10)
        {
            // The head turns 10 degrees over a few frames, as a player looks down.
            for (var step = 1; step <= 10; step++)
            {
                // For pitch 30 the steps set 21, 22 … 30, so each row ends at its pitch after ten
                // frames; the first row climbs from -9 to 0.
                player.cameraUp = pitch - 10 + step;
                Frames(1);
            }
            // Need is the target the shift moves toward, shift the smoothed value, and back the
            // distance the hips move; Split keeps the hips z part of each camera's text.
            Console.WriteLine($"  standing, pitch {pitch,2}: need {shift.Env:F3}, shift {shift.Value:F3}, back {shift.BackAmount:F3}; "
                + $"first-person {Seen[player.gameplayCamera].Split(", ")[1]}, other {Seen[external].Split(", ")[1]}");
        }
        player.isCrouching = true;
        // Crouching sets both the flag and a base-layer state with a clip of the same name, and 30
        // frames let the values settle before they print.
        player.playerBodyAnimator.SetState(0, "CrouchIdle", 0f, new AnimatorClipInfo(new AnimationClip { name = "CrouchIdle" }, 1f));
        Frames(30);
        Console.WriteLine($"  crouching, pitch 80: need {shift.Env:F3}, shift {shift.Value:F3}, back {shift.BackAmount:F3}");
        player.isCrouching = false;
        // Standing idle again, so the jobs that follow start upright.
        player.playerBodyAnimator.SetState(0, "Idle1", 0f, new AnimatorClipInfo(new AnimationClip { name = "Idle1" }, 1f));
        Frames(30);
    }

    private static void BeltBag()
    {
        Console.WriteLine("== Job 7: interaction ray with a belt bag worn");
        // A worn bag is one of the conditions under which GetRayBack moves the use ray's start
        // behind the eye.
        var bag = PlaceholderPlayer.WearBeltBag(player);
        // Lies 0.75 in front at a height of 0.15, where rays aimed down at 60 to 70 degrees are
        // meant to find it.
        var item = PlaceholderPlayer.SpawnItem<GrabbableObject>("Key", new Vector3(0f, 0.15f, 0.75f));
        Sway(70f);
        player.SetHoverTipAndCurrentInteractTrigger();
        // The eye is printed beside the ray's origin, so the two can be compared.
        Console.WriteLine($"  pitch 70: eye {player.gameplayCamera.transform.position}, hover ray origin {player.interactRay.origin}, tip '{player.cursorTip}'");
        Sway(60f);
        player.BeginGrabObject();
        Console.WriteLine($"  pitch 60: grab ray origin {player.interactRay.origin}, grabbing {(player.currentlyGrabbingObject != null ? player.currentlyGrabbingObject.name : "nothing")}");
        // Undoes the grab and the bag by hand; ten frames at level pitch then let the state
        // settle.
        player.isGrabbingObjectAnimation = false;
        player.currentlyGrabbingObject = null;
        UnityEngine.Object.Destroy(item.gameObject);
        player.ItemOnlySlot = null;
        UnityEngine.Object.Destroy(bag.gameObject);
        player.cameraUp = 0f;
        Frames(10);
    }

    // The head sways a degree either side of the pitch, so the shift can follow the need there.
    private static void Sway(float pitch)
    {
        // Alternates between pitch + 1 and pitch - 1 for 120 frames, then holds the exact pitch
        // for one frame: for 70 the head goes 71, 69, 71 … and ends at 70.
        for (var i = 0; i < 120; i++)
        {
            player.cameraUp = pitch + (i % 2 == 0 ? 1f : -1f);
            Frames(1);
        }
        player.cameraUp = pitch;
        Frames(1);
    }

    private static void Cosmetics()
    {
        Console.WriteLine("== Job 10: MoreCompany cosmetics");
        // Applied on the model's metarig, the path under which the plug-in finds the head and arm
        // bones.
        var application = player.transform.Find("ScavengerModel/metarig").gameObject.AddComponent<CosmeticApplication>();
        foreach (var id in new[] { "hat", "chestplate", "watch", "hoodie" })
            application.ApplyCosmetic(id, true);
        // For each camera: whether each spawned cosmetic's first renderer is drawn, and for a
        // skinned one which mesh it has at that moment.
        PrintEachCamera(_ => string.Join(", ", application.spawnedCosmetics.Select(c =>
        {
            var renderer = c.GetComponentInChildren<Renderer>();
            var shown = renderer.enabled ? "drawn" : "hidden";
            return renderer is SkinnedMeshRenderer skinned ? $"{c.cosmeticId} {shown} with '{skinned.sharedMesh.name}'" : $"{c.cosmeticId} {shown}";
        })));
    }

    // A blank cosmetic: a box, or a skinned shell rigged to the neck and head bones.
    private static void Register(string id, CosmeticType type, bool rigged)
    {
        // Kept inactive as a prefab in MoreCompany's registry.
        var prefab = new GameObject(id);
        prefab.SetActive(false);
        var instance = prefab.AddComponent<CosmeticInstance>();
        instance.cosmeticId = id;
        instance.cosmeticType = type;
        if (!rigged)
        {
            var box = new GameObject("Model");
            box.transform.SetParent(prefab.transform, false);
            box.AddComponent<MeshRenderer>();
        }
        else
        {
            // Named and nested like the neck and head bones in the body's rig.
            var neck = new GameObject("spine.003").transform;
            neck.SetParent(prefab.transform, false);
            var head = new GameObject("spine.004").transform;
            head.SetParent(neck, false);
            var skin = new GameObject("Hoodie").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(prefab.transform, false);
            var mesh = new Mesh { name = "Hoodie" };
            // Six vertices: the first three are weighted to the neck and the last three to the
            // head, one triangle on each bone; identity bind poses leave the vertices where they
            // are.
            mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(0.1f, 0, 0), new Vector3(0, 0.1f, 0), new Vector3(0, 0.2f, 0), new Vector3(0.1f, 0.2f, 0), new Vector3(0, 0.3f, 0) };
            mesh.boneWeights = new[] { Weight(0), Weight(0), Weight(0), Weight(1), Weight(1), Weight(1) };
            mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity };
            mesh.triangles = new[] { 0, 1, 2, 3, 4, 5 };
            skin.sharedMesh = mesh;
            skin.bones = new[] { neck, head };
        }
        // Registered under its id, the key ApplyCosmetic is given in the cosmetics job.
        CosmeticRegistry.cosmeticInstances[id] = instance;
    }

    /// <summary>
    /// Puts all of a vertex's weight on one bone.
    /// </summary>
    private static BoneWeight Weight(int bone) => new() { boneIndex0 = bone, weight0 = 1f };

    private static void Emote()
    {
        Console.WriteLine("== Job 12: TooManyEmotes emote as a pose");
        // Added on the parent of the body renderer's object.
        var controller = player.thisPlayerModel.transform.parent.gameObject.AddComponent<EmoteControllerPlayer>();
        controller.PerformEmote(new UnlockableEmote { emoteName = "Dance" });
        Frames(10);
        var pose = LocalBodyViewController.State.Shift.Pose;
        // Compares the pose key's emote with the hash of Dance, and prints sampling to show
        // whether the emote is learnt as a pose.
        Console.WriteLine($"  pose key emote {pose.Key.Emote} (Dance {Animator.StringToHash("Dance")}), posture {pose.Key.GetPosture()}, sampling {pose.CanSample}");
        controller.StopPerformingEmote();
        Frames(1);
    }

    private static void Suppression()
    {
        Console.WriteLine("== Job 13: another mod holds the view back");
        // Full suppression hides the body rather than showing it, so shown prints false; one more
        // frame at zero brings the view back.
        FirstPersonViewApi.ExternalSuppression = 1f;
        Frames(1);
        Console.WriteLine($"  shown {LocalBodyViewController.LocalBodyShown}, body shadow {player.thisPlayerModel.shadowCastingMode}; {Seen[player.gameplayCamera]}");
        FirstPersonViewApi.ExternalSuppression = 0f;
        Frames(1);
    }

    private static void RoundEnd()
    {
        Console.WriteLine("== Job 14: round end");
        // Looks down for ten frames first, so the reset has a shifted, headless body to undo.
        player.cameraUp = 60f;
        Frames(10);
        // Calls the game's round end; its reset shows in the body mesh, shadow, arms and visor
        // printed next.
        StartOfRound.Instance.EndOfGame();
        Console.WriteLine($"  after reset: body mesh '{player.thisPlayerModel.sharedMesh.name}', shadow {player.thisPlayerModel.shadowCastingMode}, "
            + $"arms renderer {player.thisPlayerModelArms.enabled}, visor layer {player.localVisor.GetComponentInChildren<MeshRenderer>().gameObject.layer}");
        player.cameraUp = 0f;
    }
}
