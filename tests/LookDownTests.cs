/*
 * Tests for moving the body back while the player looks down, for starting the interaction ray
 * behind the body when a belt bag is worn, for the Harmony transpiler that patches the ray, and
 * for TooManyEmotes emotes counted as poses. The tests drive the view through host.Settle, which
 * holds a pitch for a number of frames, and through host.Frames. They then read the shift state
 * from host.State.Shift.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TooManyEmotes;
using UnityEngine;
using Xunit;

namespace FirstPersonView.Tests;

// Jobs 6, 7 and 12: the body moved back while looking down, the interaction ray, emotes as poses.
public class LookDownTests
{
    /// <summary>
    /// The camera position, which is the game's own ray origin and the reference for every eye
    /// comparison below.
    /// </summary>
    private static Vector3 Eye(PlayerControllerB player) => player.gameplayCamera.transform.position;

    [Fact]
    public void LookingDownMovesTheHipsBackForTheFirstPersonCameraOnly()
    {
        var host = Host.Load();
        var player = host.Spawn();
        // As on a real head, the eye stands ahead of the head base.
        var container = player.cameraContainer.localPosition;
        player.cameraContainer.localPosition = new Vector3(container.x, container.y, 0.06f);
        var hips = host.State.Hips;
        var rest = hips.position;
        host.Settle(70f, 100);
        var shift = host.State.Shift;
        Assert.True(shift.BackAmount > 0.05f, $"back {shift.BackAmount}");

        // The first-person camera must see the hips at rest minus BackDir times BackAmount. The
        // other camera sees them at rest, and after the render they are back at rest, so the shift
        // exists only during that camera's render.
        var seen = host.Render(_ => hips.position);
        var moved = rest - shift.BackDir * shift.BackAmount;
        Assert.True((seen[player.gameplayCamera] - moved).magnitude < 1e-4f);
        Assert.True((seen[host.Other] - rest).magnitude < 1e-4f);
        Assert.True((hips.position - rest).magnitude < 1e-4f);
        // BackDir points along the player's forward, so subtracting it moves the hips backwards.
        Assert.True(Vector3.Dot(shift.BackDir, player.transform.forward) > 0.99f);

        // Held back halfway by another mod, half the shift is carried out.
        FirstPersonViewApi.ExternalSuppression = 0.5f;
        host.Frames(1);
        // A suppression of 0.5 halves the applied amount: a Value of 0.2 gives a BackAmount of
        // 0.1, compared to five decimal places.
        Assert.Equal(shift.Value * 0.5f, shift.BackAmount, 5);
    }

    [Fact]
    public void TheShiftGrowsWithThePitchAndIsNothingLookingAhead()
    {
        var host = Host.Load();
        host.Spawn();
        var shift = host.State.Shift;
        host.Settle(0f, 30);
        Assert.Equal(0f, shift.Value);
        Assert.Equal(0f, shift.BackAmount);

        host.Settle(40f, 60);
        var at40 = shift.Value;
        host.Settle(80f, 60);
        Assert.True(at40 > 0f);
        // The shift at 80 degrees must beat the one at 40 by more than 0.05, so it keeps growing
        // with the pitch.
        Assert.True(shift.Value > at40 + 0.05f, $"{at40} then {shift.Value}");

        // The look back up releases the shift.
        host.Settle(0f, 200);
        // After 200 frames level, Value reaches exactly zero, so the release ends fully rather
        // than only nearing zero.
        Assert.Equal(0f, shift.Value);
    }

    [Fact]
    public void RebuiltClearancePointsRestartTheSamples()
    {
        var host = Host.Load();
        var player = host.Spawn();
        host.Settle(80f, 20);
        var shift = host.State.Shift;
        // The version is read first so the mesh swap below can be checked as exactly one rebuild.
        var version = host.State.Clearance.Version;
        var view = BodyClearance.CreateView(player.gameplayCamera, 80f, 0f);
        // Following the learned samples alone, without the seeds.
        shift.Samples.Follow = 1f;
        Assert.True(shift.Samples.GetEnvelope(shift.Pose.Key, view) > 0f);

        // A blend refuses sampling, so only a rebuild can empty the samples.
        player.playerBodyAnimator.SetTransition(0, Animator.StringToHash("Idle1"),
            new AnimatorClipInfo(new AnimationClip { name = "Idle1" }, 1f));
        // After the blend frame the envelope is still above zero, so the samples survive a blend.
        host.Frames(1);
        Assert.True(shift.Samples.GetEnvelope(shift.Pose.Key, view) > 0f);

        // A copied mesh counts as a new body, so the clearance rebuilds once and the envelope for
        // the same pose and view drops to zero.
        player.thisPlayerModel.sharedMesh = UnityEngine.Object.Instantiate(player.thisPlayerModel.sharedMesh);
        host.Frames(1);
        Assert.Equal(version + 1, host.State.Clearance.Version);
        Assert.Equal(0f, shift.Samples.GetEnvelope(shift.Pose.Key, view));
    }

    [Fact]
    public void AChangeIntoAnotherPoseGroupReleasesNoFasterThanTheCap()
    {
        var host = Host.Load();
        var player = host.Spawn();
        host.Settle(80f, 200);
        var shift = host.State.Shift;
        var before = shift.Value;
        Assert.True(before > 0.2f, $"shift {before}");

        // An overlay layer makes the pose another group, whose need is far lower.
        var animator = player.playerBodyAnimator;
        animator.SetLayerWeight(1, 1f);
        animator.SetState(1, "HoldFlashlight", 0f, new AnimatorClipInfo(new AnimationClip { name = "HoldFlashlight" }, 1f));
        host.Frames(1);

        Assert.Equal(Posture.Other, shift.Pose.Key.GetPosture());
        // The new group's target must sit more than 0.05 below the shift held before the change.
        Assert.True(shift.Env < before - 0.05f, $"target {shift.Env}");
        var camera = player.gameplayCamera;
        // With the rotation and offset unchanged, MotionCap.Get returns this frame's release cap.
        // The one-frame drop must then lie between zero and that cap with 1% slack, so a cap of
        // 0.02 allows at most 0.0202.
        MotionCap.Get(camera.transform.rotation, camera.transform.rotation, shift.LastOffset, shift.LastOffset,
            player.cameraContainer.up, camera.fieldOfView, camera.aspect, Time.deltaTime, out _, out var release, out _);
        Assert.InRange(before - shift.Value, 0f, release * 1.01f);
    }

    [Fact]
    public void WithoutAWornBagTheRayAndReachAreTheGamesOwn()
    {
        var host = Host.Load();
        var player = host.Spawn();
        host.Settle(70f, 100);
        Assert.True(host.State.Shift.BackAmount > 0f);

        player.SetHoverTipAndCurrentInteractTrigger();
        Assert.Equal(Eye(player), player.interactRay.origin);
        // Without a bag, GetReach hands back grabDistance unchanged.
        Assert.Equal(player.grabDistance, RayBack.GetReach(player.grabDistance, player));

        // Crouching shuts the ray's gate even with a bag worn.
        PlaceholderPlayer.WearBeltBag(player);
        player.isCrouching = true;
        player.playerBodyAnimator.SetState(0, "CrouchIdle", 0f, new AnimatorClipInfo(new AnimationClip { name = "CrouchIdle" }, 1f));
        host.Frames(1);
        // The shift is still above zero while crouching, so the origin stays at the eye because of
        // the gate and not because there is no shift.
        Assert.True(host.State.Shift.BackAmount > 0f);
        player.BeginGrabObject();
        Assert.Equal(Eye(player), player.interactRay.origin);
    }

    [Fact]
    public void WithAWornBagTheRayStartsBehindTheBodyAndKeepsItsReach()
    {
        var host = Host.Load();
        var player = host.Spawn();
        PlaceholderPlayer.WearBeltBag(player);
        host.Settle(60f, 150);
        var back = LocalBodyViewController.GetRayBack(player);
        Assert.True(back > 0.05f, $"back {back}");
        Assert.True(LocalBodyViewController.TryGetEye(player, out var eye));
        // TryGetEye must report a point within 0.02 of the camera even while the body is moved
        // back.
        Assert.True((eye - Eye(player)).magnitude < 0.02f);

        // The box's top is just inside the game's reach from the eye, so only a reach grown by the
        // step back still gets there from the moved origin.
        var direction = player.gameplayCamera.transform.forward;
        // grabDistance is 3 here, as NoRaySite's result of 6 shows. The looking-down direction has
        // a negative y, so the last term is positive. With a back of 0.2 and a y of -0.5 the item
        // sits 3 - 0.1 + 0.3 = 3.2 along the view.
        var item = PlaceholderPlayer.SpawnItem<GrabbableObject>("Key", Eye(player) + direction * (3f - back / 2f + 0.15f / -direction.y));
        player.BeginGrabObject();
        Assert.Same(item, player.currentlyGrabbingObject);
        // The ray origin is the eye moved back along the view direction by exactly the ray-back
        // distance.
        Assert.True((player.interactRay.origin - (Eye(player) - direction * back)).magnitude < 1e-4f);
    }

    [Fact]
    public void TheHoverFallsBackToTheEyeForTheOwnBag()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var bag = PlaceholderPlayer.WearBeltBag(player);
        host.Settle(70f, 150);
        var back = LocalBodyViewController.GetRayBack(player);
        Assert.True(back > 0.05f, $"back {back}");

        // Nothing in front of it: the hover keeps the moved origin and finds the bag.
        player.SetHoverTipAndCurrentInteractTrigger();
        Assert.Equal("Open bag", player.cursorTip);
        // The origin stays moved, at least 0.99 times the back distance away from the eye.
        Assert.True((player.interactRay.origin - Eye(player)).magnitude > back * 0.99f);

        // A ceiling between the moved origin and the eye is passed over for the eye's own view.
        var ceiling = new GameObject("Ceiling") { layer = 8 };
        // A thin box on layer 8 sits 0.4 times the back distance above the eye, between the moved
        // origin and the eye.
        ceiling.transform.position = Eye(player) + Vector3.up * (back * 0.4f);
        ceiling.AddComponent<BoxCollider>().size = new Vector3(2f, 0.01f, 2f);
        player.SetHoverTipAndCurrentInteractTrigger();
        Assert.Same(bag.GetComponentInChildren<InteractTrigger>(), player.hoveringOverTrigger);
        // The bag's own trigger is still found, and the origin falls back to within 0.02 of the
        // eye.
        Assert.True((player.interactRay.origin - Eye(player)).magnitude < 0.02f);

        // Another player's bag there is not the own bag.
        bag.playerHeldBy = null;
        player.SetHoverTipAndCurrentInteractTrigger();
        Assert.Null(player.hoveringOverTrigger);
    }

    /// <summary>
    /// A method with no interaction-ray site that returns twice grabDistance, which is 6 here; it
    /// is the target for the transpiler's failure case.
    /// </summary>
    private static float NoRaySite(PlayerControllerB player) => player.grabDistance * 2f;

    [Fact]
    public void TheTranspilerPatchesBothGameMethodsAndLeavesAMethodWithoutTheSiteAlone()
    {
        var host = Host.Load();
        var player = host.Spawn();
        foreach (var name in new[] { "SetHoverTipAndCurrentInteractTrigger", "BeginGrabObject" })
        {
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), name));
            // Both game methods must carry a transpiler owned by the plug-in's Harmony id.
            Assert.Contains(info.Transpilers, p => p.owner == "com.ralnotra.firstpersonview");
        }

        var warnings = new System.Collections.Generic.List<string>();
        // Warnings from the plug-in's log are collected so the transpiler's message can be
        // checked.
        Plugin.Log.LogEvent += (_, e) => { if (e.Level == LogLevel.Warning) warnings.Add(e.Data.ToString()); };
        var original = AccessTools.Method(typeof(LookDownTests), nameof(NoRaySite));
        var harmony = new Harmony("tests.transpiler");
        try
        {
            harmony.Patch(original, transpiler: new HarmonyMethod(AccessTools.Method(typeof(InteractRayPatch), "BeginGrabObject_Transpiler")));
            // Patching a method that has no site leaves its result at 6 and logs a warning naming
            // BeginGrabObject.
            Assert.Equal(6f, NoRaySite(player));
            Assert.Contains("Could not patch the interaction ray in BeginGrabObject.", warnings);
        }
        finally
        {
            // Only the test's own Harmony id is unpatched, so the plug-in's patches stay in place
            // for the other tests.
            harmony.UnpatchAll("tests.transpiler");
        }
    }

    [Fact]
    public void ATooManyEmotesEmoteIsItsOwnPose()
    {
        // The TooManyEmotes assembly is loaded before Host.Load so the emote support is detected.
        Assembly.Load("TooManyEmotes");
        var host = Host.Load();
        var player = host.Spawn();
        var controller = player.thisPlayerModel.transform.parent.gameObject.AddComponent<EmoteControllerPlayer>();
        controller.PerformEmote(new UnlockableEmote { emoteName = "Dance" });
        host.Frames(10);

        var pose = host.State.Shift.Pose;
        // The pose key's Emote is the Animator hash of the emote's name, and an emote pose counts
        // as posture Other.
        Assert.Equal(Animator.StringToHash("Dance"), pose.Key.Emote);
        Assert.Equal(Posture.Other, pose.Key.GetPosture());
        Assert.True(pose.CanSample);

        // While the emote still blends in, the pose is not sampled.
        controller.animator.SetTransition(0, Animator.StringToHash("Dance2"));
        host.Frames(1);
        Assert.False(pose.CanSample);

        controller.StopPerformingEmote();
        host.Frames(1);
        // Stopping the emote sets the key's Emote back to zero.
        Assert.Equal(0, pose.Key.Emote);
    }
}
