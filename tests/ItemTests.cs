/*
 * Tests of held items, the shovel swing, the visor glass, the cruiser key and the published item
 * lists. GapToHand builds a per-camera reader that measures how far a placed transform is from the
 * pose the plug-in computes on the body hand. Settle at a downward pitch makes the body shift
 * back, so a zero gap for the first-person camera shows that placement follows the shifted body.
 * StartRound replaces StartOfRound with a fresh item list to stand for a round with the given
 * items installed.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FirstPersonView.Tests;

// Jobs 4, 5, 8, 9 and 11: the held item, the swing, the visor, the cruiser key and the item names.
public class ItemTests
{
    /// <summary>
    /// An item type with a muzzle transform, used to check that such an item is added to the
    /// vanilla arms list.
    /// </summary>
    public class Launcher : GrabbableObject
    {
        public Transform muzzle;
    }

    /// <summary>
    /// A similar item with only a claim point, which stays out of that list.
    /// </summary>
    public class Sign : GrabbableObject
    {
        public Transform claimPoint;
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");
    }

    // How far the placed object stands from the item's pose on the body hand, as each camera begins.
    private static System.Func<Camera, Vector3> GapToHand(PlayerControllerB player, GrabbableObject item, Transform placed) => camera =>
    {
        // This is evaluated inside the camera callback, so the hand pose is the one in force for
        // that camera at that moment.
        Players.GetHeldPose(player.serverItemHolder, item.itemProperties, out var hand, out _);
        return hand - placed.position;
    };

    [Fact]
    public void OtherCamerasSeeACopyOfTheHeldItemInTheBodyHand()
    {
        var host = Host.Load();
        var player = host.Spawn();
        ConfigManager.VanillaArmsItems.Value = "Flashlight";
        var item = PlaceholderPlayer.SpawnItem<FlashlightItem>("Flashlight", Vector3.zero);
        var source = item.GetComponentInChildren<MeshRenderer>();
        PlaceholderPlayer.Hold(player, item);
        host.Frames(1);
        var copy = GameObject.Find("FPVHeldItemCopy");
        // The copy's renderer that draws the item has shadows off, and Single requires exactly one
        // such renderer among the copy's children.
        var view = copy.GetComponentsInChildren<MeshRenderer>().Single(r => r.shadowCastingMode == ShadowCastingMode.Off);

        var seen = host.Render(_ => (source.forceRenderingOff, view.enabled && !view.forceRenderingOff, copy.transform.position));

        // The first-person camera sees the real item and no copy; the other camera sees the real
        // item forced off and the copy drawn at the body-hand pose.
        Assert.Equal((false, false), (seen[player.gameplayCamera].Item1, seen[player.gameplayCamera].Item2));
        Assert.Equal((true, true), (seen[host.Other].Item1, seen[host.Other].Item2));
        Players.GetHeldPose(player.serverItemHolder, item.itemProperties, out var hand, out _);
        AssertNear(hand, seen[host.Other].Item3);
        // The frame's end gives the item its own flags back.
        Assert.False(source.forceRenderingOff);
        Assert.Equal(ShadowCastingMode.On, source.shadowCastingMode);
        // Looking down, the first-person camera gets the copy's shadow at the hand as it draws the body.
        host.Settle(63f, 100);
        // Settling at 63 degrees for 100 frames moves the body back by more than 0.1, so a zero
        // gap means the copy moved with the body.
        Assert.True(host.State.Shift.BackAmount > 0.1f);
        var gaps = host.Render(GapToHand(player, item, copy.transform));
        AssertNear(Vector3.zero, gaps[player.gameplayCamera]);

        // With the body's own arms, or the setting off, there is no copy.
        ConfigManager.ItemInBodyHand.Value = false;
        host.Frames(1);
        Assert.Null(GameObject.Find("FPVHeldItemCopy"));
        ConfigManager.ItemInBodyHand.Value = true;
        ConfigManager.VanillaArmsItems.Value = "";
        host.Frames(1);
        // With the list emptied, the flashlight stays on the body's arms and the copy is removed.
        Assert.Null(GameObject.Find("FPVHeldItemCopy"));
    }

    [Fact]
    public void APickedUpItemGoesToTheBodyHandUnlessTheVanillaArmsShow()
    {
        var host = Host.Load();
        var player = host.Spawn();
        // The cup is placed low in front so that, after looking down at 63 degrees,
        // BeginGrabObject finds it.
        var item = PlaceholderPlayer.SpawnItem<GrabbableObject>("Cup", new Vector3(0f, 0.15f, 0.8f));
        host.Settle(63f, 100);
        player.BeginGrabObject();
        Assert.Same(item, player.currentlyGrabbingObject);

        // Each camera sees it in the hand as that camera draws the body, moved back or not.
        Assert.True(host.State.Shift.BackAmount > 0.1f);
        var gaps = host.Render(GapToHand(player, item, item.transform));
        AssertNear(Vector3.zero, gaps[player.gameplayCamera]);
        AssertNear(Vector3.zero, gaps[host.Other]);

        ConfigManager.VanillaArmsItems.Value = "Cup";
        player.isSprinting = true;
        host.Frames(5);
        var seen = host.Render(_ => item.transform.position);
        // Once the vanilla arms show for the cup, the other camera sees the item within 0.2 of the
        // local item holder rather than at the body hand.
        Assert.True((seen[host.Other] - player.localItemHolder.position).magnitude < 0.2f);
    }

    [Fact]
    public void AShovelSwingPastItsPointCrossFadesBackToTheHoldOnce()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var shovel = PlaceholderPlayer.SpawnItem<Shovel>("Shovel", Vector3.zero);
        shovel.itemProperties.grabAnim = "HoldLung";
        PlaceholderPlayer.Hold(player, shovel);
        player.activatingItem = true;
        var animator = player.playerBodyAnimator;
        var hit = Animator.StringToHash("HitShovel");
        var hold = Animator.StringToHash("HoldLungApparatice");

        // In layer 4, the hit state at 0.6 of its length is left alone; at 0.75 it is cross-faded
        // to the hold, so the cut-off lies between those two points.
        animator.SetState(4, hit, 0.6f);
        host.Frames(1);
        Assert.Equal(hit, animator.GetCurrentAnimatorStateInfo(4).shortNameHash);
        animator.SetState(4, hit, 0.75f);
        host.Frames(1);
        Assert.Equal(hold, animator.GetCurrentAnimatorStateInfo(4).shortNameHash);
        // The same swing still showing does not fade again.
        animator.SetState(4, hit, 0.8f);
        host.Frames(1);
        Assert.Equal(hit, animator.GetCurrentAnimatorStateInfo(4).shortNameHash);

        // A swing that hit something returns sooner.
        animator.SetState(4, "HoldLungApparatice", 0f);
        host.Frames(1);
        animator.SetState(4, "HitShovelCollide", 0.35f);
        host.Frames(1);
        // A colliding swing at 0.35 already returns, earlier than the 0.6 at which the plain swing
        // did not.
        Assert.Equal(hold, animator.GetCurrentAnimatorStateInfo(4).shortNameHash);
    }

    [Fact]
    public void TheTorsoIsSmoothedThroughASwingWithoutMovingTheHead()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var shovel = PlaceholderPlayer.SpawnItem<Shovel>("Shovel", Vector3.zero);
        PlaceholderPlayer.Hold(player, shovel);
        var spine = player.transform.Find("ScavengerModel/metarig/spine/spine.001");
        var head = host.State.HeadBone;
        var driven = Quaternion.Euler(30f, 0f, 0f);

        // A crouching swing eases the torso toward the pose the animation drives.
        player.isCrouching = true;
        player.activatingItem = true;
        host.Frames(1);
        // Set after the frame, this stands in for the animation's drive on the next frame.
        spine.localRotation = driven;
        var headRotation = head.rotation;
        host.Frames(1);
        Assert.True(SwingTorsoSmoothing.IsActive);
        // The spine ends strictly between its old and driven rotations, having moved part of the
        // 30 degrees, while the head's world rotation is unchanged.
        Assert.InRange(Quaternion.Angle(Quaternion.identity, spine.localRotation), 0.1f, 29.9f);
        Assert.True(Quaternion.Angle(headRotation, head.rotation) < 0.01f);

        // A standing swing holds the torso where it was shown.
        player.activatingItem = false;
        player.isCrouching = false;
        spine.localRotation = Quaternion.identity;
        host.Frames(60);
        player.activatingItem = true;
        host.Frames(1);
        var held = spine.localRotation;
        spine.localRotation = driven;
        host.Frames(1);
        // The standing swing keeps the rotation captured when it began and discards the 30 degrees
        // set afterwards.
        Assert.True(Quaternion.Angle(held, spine.localRotation) < 0.01f);

        ConfigManager.SmoothSwingReturn.Value = false;
        spine.localRotation = driven;
        host.Frames(1);
        Assert.False(SwingTorsoSmoothing.IsActive);
        // With the setting off, the driven rotation is kept as set.
        Assert.True(Quaternion.Angle(driven, spine.localRotation) < 0.01f);
    }

    [Fact]
    public void TheVisorGlassIsCopiedToDrawOverTheWorld()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var glass = player.localVisor.GetComponentInChildren<MeshRenderer>();
        var always = (float)CompareFunction.Always;
        var shown = glass.sharedMaterials;
        Assert.Equal(new[] { "VisorGlass (FPV)", "VisorFrame" }, shown.Select(m => m.name));
        // The copy is the first material, with both ZTest properties set to Always so it draws
        // over the world; the frame material is shared unchanged.
        Assert.Equal(always, shown[0].GetFloat("_ZTestTransparent"));
        Assert.Equal(always, shown[0].GetFloat("_ZTestDepthEqualForOpaque"));
        Assert.Equal(7, glass.gameObject.layer);

        player.isPlayerDead = true;
        host.Frames(1);
        var originals = glass.sharedMaterials;
        Assert.Equal(new[] { "VisorGlass", "VisorFrame" }, originals.Select(m => m.name));
        Assert.Same(shown[1], originals[1]);
        Assert.Equal(0, glass.gameObject.layer);
        // Death restores the original materials, keeps the same frame material object and drops
        // the glass to layer 0. The copy material is destroyed, which Unity's equality reports as
        // null.
        Assert.True(shown[0] == null);

        // The copy follows the original's changes and keeps drawing on top.
        player.isPlayerDead = false;
        host.Frames(1);
        originals[0].SetFloat("_Smoothness", 0.3f);
        originals[0].SetFloat("_ZTestTransparent", 4f);
        host.Frames(1);
        Assert.Equal(0.3f, glass.sharedMaterials[0].GetFloat("_Smoothness"));
        // Smoothness follows the original, but the ZTest value of 4 set on the original is not
        // carried over: the copy stays on Always.
        Assert.Equal(always, glass.sharedMaterials[0].GetFloat("_ZTestTransparent"));
    }

    [Fact]
    public void TheCruiserKeyFollowsTheDriversBodyHand()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var cruiser = new GameObject("Cruiser").AddComponent<VehicleController>();
        cruiser.keyObject = new GameObject("Key");
        cruiser.currentDriver = player;
        cruiser.localPlayerInControl = true;
        cruiser.keyIsInDriverHand = true;
        host.Frames(1);

        var hand = player.serverItemHolder;
        // The key sits on serverItemHolder, the body hand, offset in position and rotation by the
        // cruiser constants.
        AssertNear(hand.position + hand.rotation * Constants.Cruiser.KeyPositionOffset, cruiser.keyObject.transform.position);
        Assert.True(Quaternion.Angle(hand.rotation * Quaternion.Euler(Constants.Cruiser.KeyRotationOffset), cruiser.keyObject.transform.rotation) < 0.01f);

        // Each camera sees it in the hand as that camera draws the body, moved back or not.
        host.Settle(63f, 100);
        Assert.True(host.State.Shift.BackAmount > 0.1f);
        var gaps = host.Render(_ => hand.position + hand.rotation * Constants.Cruiser.KeyPositionOffset - cruiser.keyObject.transform.position);
        AssertNear(Vector3.zero, gaps[player.gameplayCamera]);
        AssertNear(Vector3.zero, gaps[host.Other]);

        // Another vehicle, the vanilla arms, or a hidden body, keeps the game's own placement.
        cruiser.vehicleID = 1;
        host.Frames(1);
        // A vehicle ID other than 0 leaves the key at the local item holder, the game's own
        // placement.
        AssertNear(player.localItemHolder.position, cruiser.keyObject.transform.position);
        cruiser.vehicleID = 0;
        ConfigManager.VanillaArmsItems.Value = "Flashlight";
        PlaceholderPlayer.Hold(player, PlaceholderPlayer.SpawnItem<FlashlightItem>("Flashlight", Vector3.zero));
        host.Frames(2);
        AssertNear(player.localItemHolder.position, cruiser.keyObject.transform.position);
    }

    [Fact]
    public void InstalledItemsArePublishedAndItemsThatAimAreAddedOnce()
    {
        var host = Host.Load();
        // The trailing comma is dropped when items are added, as the expected 'Shovel,
        // Pro-flashlight, Launcher' shows.
        ConfigManager.VanillaArmsItems.Value = "Shovel,";
        StartRound("Pro-flashlight", "Double-barrel", "Cup", "Launcher", "Sign");
        host.Spawn();

        // Only the flashlight and the launcher with its muzzle are added, in install order after
        // Shovel. The cup, the two-handed double-barrel and the sign with only a claim point are
        // not.
        Assert.Equal("Shovel, Pro-flashlight, Launcher", ConfigManager.VanillaArmsItems.Value);
        // Every installed item is published, sorted by name.
        Assert.Equal("Cup, Double-barrel, Launcher, Pro-flashlight, Sign", ConfigManager.InstalledItemNames.Value);

        // Removed by the player, an item seen before is never added again.
        ConfigManager.VanillaArmsItems.Value = "Shovel";
        StartRound("Pro-flashlight", "Laser");
        host.Frames(1);
        // Pro-flashlight, which the player removed, stays out; the new Laser, which has a
        // LineRenderer child, is added.
        Assert.Equal("Shovel, Laser", ConfigManager.VanillaArmsItems.Value);
        // Installed names accumulate across rounds: Laser is merged into the earlier set, which
        // stays sorted.
        Assert.Equal("Cup, Double-barrel, Laser, Launcher, Pro-flashlight, Sign", ConfigManager.InstalledItemNames.Value);
    }

    private static void StartRound(params string[] names)
    {
        // The local player is carried over to the replacement StartOfRound, and the old one is
        // destroyed.
        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (StartOfRound.Instance != null)
            Object.Destroy(StartOfRound.Instance.gameObject);
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.localPlayerController = player;
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        foreach (var name in names)
        {
            GrabbableObject item = name switch
            {
                "Pro-flashlight" => PlaceholderPlayer.SpawnItem<FlashlightItem>(name, Vector3.zero),
                "Double-barrel" => PlaceholderPlayer.SpawnItem<ShotgunItem>(name, Vector3.zero),
                "Launcher" => PlaceholderPlayer.SpawnItem<Launcher>(name, Vector3.zero),
                "Sign" => PlaceholderPlayer.SpawnItem<Sign>(name, Vector3.zero),
                _ => PlaceholderPlayer.SpawnItem<GrabbableObject>(name, Vector3.zero),
            };
            item.itemProperties.twoHanded = name == "Double-barrel";
            // Both fields point at the item's Mesh child.
            if (item is Launcher launcher)
                launcher.muzzle = item.transform.Find("Mesh");
            if (item is Sign sign)
                sign.claimPoint = item.transform.Find("Mesh");
            if (name == "Laser")
                new GameObject("Beam").AddComponent<LineRenderer>().transform.SetParent(item.transform, false);
            round.allItemsList.itemsList.Add(item.itemProperties);
        }
    }
}
