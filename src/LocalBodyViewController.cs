using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace FirstPersonView;

/// <summary>
/// Runs the local player's first-person body once a frame, after the game's own update, and the
/// per-camera passes around each camera the render pipeline draws.
/// </summary>
internal static class LocalBodyViewController
{
    private const string ModelName = "ScavengerModel";
    private const string HipsPath = "metarig/spine";
    private const string NeckPath = HipsPath + "/spine.001/spine.002/spine.003";
    private const string HeadPath = NeckPath + "/spine.004";
    private const string LeftArmPath = NeckPath + "/shoulder.L/arm.L_upper";
    private const string RightArmPath = NeckPath + "/shoulder.R/arm.R_upper";

    /// <summary>
    /// How far the game camera may stand from the eye anchored on the head bone for the anchor to
    /// count as verified.
    /// </summary>
    private const float EyeTolerance = 0.02f;

    private static readonly List<SkinnedMeshRenderer> RiggedRenderers = new();
    private static readonly List<CosmeticBodyView.RiggedBodyCandidate> RiggedCandidates = new();

    private static LocalBodyState state;
    private static bool hooked;
    private static bool armsHidden;
    private static StartOfRound publishedFor;

    /// <summary>
    /// The local player's body state, null until the first frame and after a reset.
    /// </summary>
    internal static LocalBodyState State => state;

    /// <summary>
    /// True while the local player is controlled and alive and no other mod holds the view back.
    /// </summary>
    public static bool LocalBodyShown { get; private set; }

    public static void Tick(PlayerControllerB player)
    {
        Hook();
        PublishNames();
        Refresh(player);

        var alive = player.isPlayerControlled && !player.isPlayerDead;
        var ready = state.BodyRenderer != null && state.HeadBone != null && state.GameplayCamera != null
            && player.cameraContainer != null;
        var suppression = FirstPersonViewApi.ExternalSuppression;
        LocalBodyShown = alive && ready && suppression < 1f;
        // Held back all the way, the body's model is hidden rather than shown.
        var hiddenWithBody = alive && ready && suppression >= 1f;

        var held = Players.IsActivelyHolding(player) ? player.currentlyHeldObjectServer : null;
        var vanillaArms = false;
        if (LocalBodyShown && held != null)
        {
            vanillaArms = ItemHands.UseVanillaArms(player, held);
            MovementArmsGate.Reset(state);
        }
        else if (LocalBodyShown)
        {
            vanillaArms = MovementArmsGate.Update(state, player, Time.deltaTime);
        }
        else
        {
            MovementArmsGate.Reset(state);
        }

        FirstPersonBody.Update(state, LocalBodyShown, vanillaArms);
        SetArms(player, FirstPersonBody.VanillaArmsShown);

        if (LocalBodyShown)
        {
            // The swing passes write the spine, so they run before anything reads the pose.
            SwingReturn.Apply(state, player);
            SwingTorsoSmoothing.Apply(state, player);
            UpdateShift(state, player);
            UpdateEye(state);
            UpdateRayGate(state, player);
            VisorGlass.Apply(player.localVisor);
        }
        else
        {
            state.Shift.Reset();
            VisorGlass.Restore();
        }

        HeldItemCopy.Track(state, player, held, LocalBodyShown, FirstPersonBody.VanillaArmsShown);

        MoreCompanyCompat.ApplyLocalCosmeticVisibility(state, player, LocalBodyShown, FirstPersonBody.VanillaArmsShown, hiddenWithBody);
        // Only a shown body has rigged cosmetics to draw headless; held back, they go with it.
        MoreCompanyCompat.CollectRiggedBodies(LocalBodyShown ? state.HeadBone : null, RiggedRenderers);
        RiggedCandidates.Clear();
        foreach (var renderer in RiggedRenderers)
        {
            RiggedCandidates.Add(new CosmeticBodyView.RiggedBodyCandidate
            {
                Renderer = renderer,
                HeadBone = state.HeadBone,
                LeftArmBone = state.LeftArmBone,
                RightArmBone = state.RightArmBone,
            });
        }
        CosmeticBodyView.Rebuild(RiggedCandidates);
        CosmeticBodyView.SetFrameState(state.GameplayCamera, FirstPersonBody.VanillaArmsShown);
    }

    /// <summary>
    /// Puts everything back, for the end of a round or a new connection of the local player.
    /// </summary>
    public static void Reset()
    {
        if (state != null)
        {
            MovementArmsGate.Reset(state);
            state.Shift.Reset();
            state.RayGate.Reset();
            SetArms(state.Player, true);
            // As for a body that is neither shown nor held back: the cosmetics' renderers go back on.
            MoreCompanyCompat.ApplyLocalCosmeticVisibility(state, state.Player, false, false, false);
        }
        state = null;
        LocalBodyShown = false;

        FirstPersonBody.Restore();
        BodyBack.Restore();
        VisorGlass.Restore();
        HeldItemCopy.Reset();
        SwingTorsoSmoothing.Reset();
        MoreCompanyCompat.Reset();
        CosmeticBodyView.Reset();
        ItemHands.Reset();
    }

    /// <summary>
    /// How far the use ray starts behind the eye: the body's look-down shift, while the body is shown
    /// with a bag worn on the belt and the ray gate is on; nothing otherwise.
    /// </summary>
    public static float GetRayBack(PlayerControllerB player)
    {
        if (state == null || player != state.Player || !LocalBodyShown || !state.RayGate.On || !RayBack.HasWornBag(player))
            return 0f;
        return state.Shift.BackAmount;
    }

    /// <summary>
    /// The eye anchored on the local player's head bone, in world space.
    /// </summary>
    public static bool TryGetEye(PlayerControllerB player, out Vector3 eye)
    {
        eye = Vector3.zero;
        if (state == null || player != state.Player || !state.Eye.Captured || state.HeadBone == null)
            return false;
        eye = state.HeadBone.TransformPoint(state.Eye.BoneLocal);
        return true;
    }

    private static void Refresh(PlayerControllerB player)
    {
        if (state == null || state.Player != player)
            state = new LocalBodyState { Player = player };

        if (state.ModelRoot == null || state.HeadBone == null || state.BodyRenderer != player.thisPlayerModel
            || state.GameplayCamera != player.gameplayCamera)
        {
            state.ModelRoot = player.transform.Find(ModelName);
            var model = state.ModelRoot;
            state.Hips = model != null ? model.Find(HipsPath) : null;
            state.HeadBone = model != null ? model.Find(HeadPath) : null;
            state.LeftArmBone = model != null ? model.Find(LeftArmPath) : null;
            state.RightArmBone = model != null ? model.Find(RightArmPath) : null;
            state.BodyRenderer = player.thisPlayerModel;
            state.GameplayCamera = player.gameplayCamera;
            state.MoreCompanyCosmeticApplication = null;
        }

        // A renderer caught holding a generated mesh never makes it the original.
        var mesh = state.BodyRenderer != null ? state.BodyRenderer.sharedMesh : null;
        if (mesh != null && mesh != state.OriginalBodyMesh && !MeshSurgery.IsGenerated(mesh.GetInstanceID()))
            state.OriginalBodyMesh = mesh;
    }

    private static void PublishNames()
    {
        var round = StartOfRound.Instance;
        if (round == null || round == publishedFor || round.allItemsList == null)
            return;
        publishedFor = round;
        ItemHands.PublishNames();
    }

    // The game's vanilla arms show only while the vanilla arms are in use.
    private static void SetArms(PlayerControllerB player, bool shown)
    {
        var arms = player != null ? player.thisPlayerModelArms : null;
        if (arms == null || (shown && !armsHidden))
            return;
        arms.enabled = shown;
        armsHidden = !shown;
    }

    /// <summary>
    /// Learns how far the body must move back to keep the neck and collar out of view at this look,
    /// and moves the shift toward it no faster than the head's own motion hides.
    /// </summary>
    private static void UpdateShift(LocalBodyState state, PlayerControllerB player)
    {
        var shift = state.Shift;
        var camera = state.GameplayCamera;
        var container = player.cameraContainer;
        var frame = Time.frameCount;

        TooManyEmotesCompat.TryGetEmote(player, out var emote, out var emotePhase, out var emoteBlend);
        shift.Pose.Update(player, emote, emotePhase, emoteBlend);

        // Pitch is positive looking down; both angles are measured in the camera container.
        var look = container.InverseTransformDirection(camera.transform.forward);
        var pitch = -Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg;
        var yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
        var view = BodyClearance.CreateView(camera, pitch, yaw);

        // Offsets are taken from the eye, held in the head base's own space, and pivot about the
        // head base.
        shift.ReferenceLocal = state.HeadBone.InverseTransformPoint(camera.transform.position);
        var reference = state.HeadBone.TransformPoint(shift.ReferenceLocal);
        var headBase = state.HeadBone.position - reference;
        var pivot = new Vector3(Vector3.Dot(headBase, container.right), Vector3.Dot(headBase, container.up),
            Vector3.Dot(headBase, container.forward));
        var hasPoints = BodyClearance.GetOffsets(state, reference, container, shift.Offsets);
        // Samples taken on earlier clearance points no longer match the points.
        if (shift.Samples.Version != state.Clearance.Version)
        {
            shift.Samples.Clear();
            shift.Samples.Version = state.Clearance.Version;
            shift.Samples.Scale = PoseSeeds.Reference;
        }

        var key = shift.Pose.Key;
        var need = hasPoints ? BodyClearance.GetNeed(shift.Offsets, view) : BodyClearance.GetFallback(pitch);
        if (hasPoints && shift.Pose.CanSample)
            shift.Samples.Add(key, shift.Pose.Phase, shift.Offsets, pivot, 0f, pitch, yaw);
        var target = Mathf.Max(need, Mathf.Max(shift.Samples.GetEnvelope(key, view), shift.Samples.GetRamp(key, view)));
        shift.Env = target;

        // The head offset is the eye's place above the head base.
        var rotation = camera.transform.rotation;
        var offset = -headBase;
        var cap = float.MaxValue;
        var release = float.MaxValue;
        if (shift.MotionFrame >= 0)
        {
            MotionCap.Get(rotation, shift.LastRotation, offset, shift.LastOffset, container.up, camera.fieldOfView,
                camera.aspect, Time.deltaTime, out cap, out release, out _);
        }
        shift.LastRotation = rotation;
        shift.LastOffset = offset;
        shift.MotionFrame = frame;

        shift.Value = target > shift.Value ? Mathf.Min(target, shift.Value + cap) : Mathf.Max(target, shift.Value - release);

        // The hips go back along the view flattened onto the container's ground plane, by the whole
        // need: it is measured from the eye, so the eye's lead over the head base is already in it.
        var flat = Vector3.ProjectOnPlane(camera.transform.forward, container.up);
        shift.BackDir = flat.sqrMagnitude > 1e-6f ? flat.normalized : container.forward;
        shift.BackAmount = BodyBack.GetAmount(shift.Value * (1f - FirstPersonViewApi.ExternalSuppression), 0f);
    }

    /// <summary>
    /// Records the eye's place on the head bone once the pose has settled, and checks it against the
    /// game camera every frame after.
    /// </summary>
    private static void UpdateEye(LocalBodyState state)
    {
        var eye = state.Eye;
        var camera = state.GameplayCamera.transform.position;
        if (!eye.Captured)
        {
            if (!state.Shift.Pose.CanSample)
                return;
            eye.BoneLocal = state.HeadBone.InverseTransformPoint(camera);
            eye.SettledTime = Time.time;
            eye.Captured = true;
        }
        eye.Drift = camera - state.HeadBone.TransformPoint(eye.BoneLocal);
        eye.Verified = eye.Drift.sqrMagnitude <= EyeTolerance * EyeTolerance;
    }

    /// <summary>
    /// Feeds the ray gate the camera's height above the neck cap's plane and the pose's posture.
    /// </summary>
    private static void UpdateRayGate(LocalBodyState state, PlayerControllerB player)
    {
        if (state.NeckVersion != state.Clearance.Version)
        {
            state.NeckPoints = NeckCap.CreatePoints(state.OriginalBodyMesh, state.BodyRenderer);
            state.NeckVersion = state.Clearance.Version;
        }

        var height = float.NaN;
        var points = state.NeckPoints;
        if (points != null && HasBones(points))
        {
            height = NeckCap.GetHeight(points[0].GetPosition(), points[1].GetPosition(), points[2].GetPosition(),
                player.cameraContainer.up, state.GameplayCamera.transform.position);
        }
        var posture = state.Shift.Pose.Key.GetPosture();
        state.RayGate.Update(height, posture == Posture.Standing, posture == Posture.Crouch);
    }

    private static bool HasBones(ClearancePoint[] points)
    {
        foreach (var point in points)
            foreach (var bone in point.Bones)
                if (bone == null)
                    return false;
        return true;
    }

    private static void Hook()
    {
        if (hooked)
            return;
        hooked = true;
        RenderPipelineManager.beginContextRendering += OnBeginContext;
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
        RenderPipelineManager.endContextRendering += OnEndContext;
    }

    // Runs after every LateUpdate of the frame, so the game has placed the items for it.
    private static void OnBeginContext(ScriptableRenderContext context, List<Camera> cameras)
    {
        HeldItemCopy.BeginFrame();
    }

    private static void OnBeginCamera(ScriptableRenderContext context, Camera camera)
    {
        // Any other camera only undoes the first-person camera's displacement.
        if (state != null && state.Hips != null)
        {
            var amount = LocalBodyShown && camera == state.GameplayCamera ? state.Shift.BackAmount : 0f;
            BodyBack.Apply(state.Hips, camera, state.Shift.BackDir, amount);
        }
        // Placed per camera, at the hand as this camera draws it, as are the cruiser key and the
        // held item's copies.
        PickupPose.Apply();
        if (VehicleControllerPatch.Placed != null)
            VehicleControllerPatch.Update_Key_Postfix(VehicleControllerPatch.Placed);
        HeldItemCopy.Place();
        FirstPersonBody.ApplyForCamera(camera);
        MoreCompanyCompat.ApplyForCamera(camera);
        CosmeticBodyView.ApplyForCamera(camera);
        HeldItemCopy.ApplyForCamera(camera);
    }

    private static void OnEndCamera(ScriptableRenderContext context, Camera camera)
    {
        FirstPersonBody.RestoreAfterCamera(camera);
        MoreCompanyCompat.RestoreAfterCamera(camera);
        CosmeticBodyView.RestoreAfterCamera(camera);
    }

    private static void OnEndContext(ScriptableRenderContext context, List<Camera> cameras)
    {
        BodyBack.RestoreAfter(cameras);
        HeldItemCopy.EndFrame();
    }
}
