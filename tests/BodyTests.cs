/*
 * Tests of the local body view, driven through the test host: each test loads the plug-in into a
 * fresh profile, spawns the placeholder player and advances frames of 1/60 s. Host.Render reads
 * values per camera as each camera begins to draw, so a swapped mesh or a toggled renderer is seen
 * while it is in force and can be compared with the state left after the frame. A setting changed
 * mid-test is followed by a frame before its effect is checked.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FirstPersonView.Tests;

// Jobs 2, 3, 13 and 14: the body in first person, its arms, the public hold-back and the reset.
public class BodyTests
{
    /// <summary>
    /// Runs one frame and returns the mesh the body renderer held as the given camera began to
    /// draw; read after the frame, the renderer holds the game's mesh again.
    /// </summary>
    private static Mesh Seen(Host host, Camera camera) => host.Render(_ => host.Player.thisPlayerModel.sharedMesh)[camera];

    [Fact]
    public void TheFirstPersonCameraGetsTheHeadlessBodyWithTheNeckClosed()
    {
        var host = Host.Load();
        var player = host.Spawn();
        // The body's own arms from the first frame it is shown.
        Assert.False(player.thisPlayerModelArms.enabled);
        var original = player.thisPlayerModel.sharedMesh;
        var seen = host.Render(_ => player.thisPlayerModel.sharedMesh);

        var headless = seen[player.gameplayCamera];
        // The first-person mesh has exactly 58 more vertices than the game's mesh yet fewer
        // indices, so faces are dropped while vertices are added.
        Assert.Equal(original.vertexCount + 58, headless.vertexCount);
        Assert.True(headless.GetIndexCount(0) < original.GetIndexCount(0));
        // The other camera gets the very same mesh object, so the swap is made per camera within
        // the frame.
        Assert.Same(original, seen[host.Other]);
        // The body is drawn without a shadow; a proxy of the whole body casts it.
        Assert.Equal(ShadowCastingMode.Off, player.thisPlayerModel.shadowCastingMode);
        var proxy = GameObject.Find("FPVBodyShadowProxy").GetComponent<SkinnedMeshRenderer>();
        Assert.Same(original, proxy.sharedMesh);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, proxy.shadowCastingMode);
        // Between cameras the renderer holds its own mesh again.
        Assert.Same(original, player.thisPlayerModel.sharedMesh);
        Assert.False(player.thisPlayerModelArms.enabled);
    }

    [Fact]
    public void HybridModeChoosesTheArmsByTheItemLists()
    {
        var host = Host.Load();
        var player = host.Spawn();
        // No hands mode is set here, so the lists take effect in the mode a fresh profile starts
        // with.
        ConfigManager.VanillaArmsItems.Value = "Flashlight";
        ConfigManager.BodyArmsItems.Value = "Boombox";

        var flashlight = PlaceholderPlayer.SpawnItem<FlashlightItem>("Flashlight", Vector3.zero);
        PlaceholderPlayer.Hold(player, flashlight);
        var armless = Seen(host, player.gameplayCamera);
        Assert.True(FirstPersonBody.VanillaArmsShown);
        Assert.True(player.thisPlayerModelArms.enabled);

        var boombox = PlaceholderPlayer.SpawnItem<GrabbableObject>("Boombox", Vector3.zero);
        boombox.itemProperties.twoHanded = true;
        PlaceholderPlayer.Hold(player, boombox);
        var headless = Seen(host, player.gameplayCamera);
        Assert.False(FirstPersonBody.VanillaArmsShown);
        Assert.False(player.thisPlayerModelArms.enabled);
        Assert.Equal(headless.vertexCount, armless.vertexCount);
        // The vertex count is the same, but there are fewer indices while the vanilla arms show:
        // the body's arm faces are left out and the vertex layout is kept.
        Assert.True(armless.GetIndexCount(0) < headless.GetIndexCount(0));

        // An unlisted two-handed item gets the vanilla arms.
        var crate = PlaceholderPlayer.SpawnItem<GrabbableObject>("Crate", Vector3.zero);
        crate.itemProperties.twoHanded = true;
        PlaceholderPlayer.Hold(player, crate);
        host.Frames(1);
        Assert.True(FirstPersonBody.VanillaArmsShown);

        // An item in both lists gets the vanilla arms, with the warning logged once.
        var warnings = new List<string>();
        Plugin.Log.LogEvent += (_, e) => { if (e.Level == LogLevel.Warning) warnings.Add(e.Data.ToString()); };
        ConfigManager.BodyArmsItems.Value = "Boombox, Flashlight";
        PlaceholderPlayer.Hold(player, flashlight);
        // Two frames run with the item in both lists, yet exactly one warning names 'Flashlight',
        // so the clash is not reported every frame.
        host.Frames(2);
        Assert.True(FirstPersonBody.VanillaArmsShown);
        Assert.Single(warnings, w => w.Contains("'Flashlight'"));
    }

    [Fact]
    public void HandsModesOutsideHybridIgnoreTheLists()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var item = PlaceholderPlayer.SpawnItem<GrabbableObject>("Key", Vector3.zero);
        PlaceholderPlayer.Hold(player, item);
        ConfigManager.VanillaArmsItems.Value = "Key";

        // Key is listed for the vanilla arms, yet ThirdPerson keeps the body arms.
        ConfigManager.Hands.Value = HandsMode.ThirdPerson;
        host.Frames(1);
        Assert.False(FirstPersonBody.VanillaArmsShown);

        ConfigManager.Hands.Value = HandsMode.Vanilla;
        ConfigManager.VanillaArmsItems.Value = "";
        host.Frames(1);
        Assert.True(FirstPersonBody.VanillaArmsShown);

        // Inspecting shows the vanilla arms whatever the mode.
        ConfigManager.Hands.Value = HandsMode.ThirdPerson;
        // This is set while ThirdPerson is chosen, so inspecting outranks the mode.
        player.IsInspectingItem = true;
        host.Frames(1);
        Assert.True(FirstPersonBody.VanillaArmsShown);
    }

    [Fact]
    public void MovementSwitchesToTheVanillaArmsAfterItsDelays()
    {
        var host = Host.Load();
        var player = host.Spawn();
        player.isSprinting = true;
        host.Frames(2);
        Assert.False(FirstPersonBody.VanillaArmsShown);
        host.Frames(2);
        // At 1/60 s a frame, two sprinting frames still show the body arms and four show the
        // vanilla ones, so the switch falls on the third or fourth frame.
        Assert.True(FirstPersonBody.VanillaArmsShown);

        // Returning waits a quarter second, and a short sprint in between starts the wait again.
        player.isSprinting = false;
        host.Frames(10);
        player.isSprinting = true;
        host.Frames(1);
        player.isSprinting = false;
        host.Frames(10);
        // Ten frames without sprinting are about 0.167 s, short of the quarter second. The single
        // sprinting frame restarts the wait, so ten more frames still show the vanilla arms. Six
        // further frames, 16 in all or about 0.267 s, bring the body arms back.
        Assert.True(FirstPersonBody.VanillaArmsShown);
        host.Frames(6);
        Assert.False(FirstPersonBody.VanillaArmsShown);

        ConfigManager.VanillaArmsWhileSprinting.Value = false;
        player.isSprinting = true;
        // With this setting off, ten sprinting frames, well past the delay seen above, leave the
        // body arms in place.
        host.Frames(10);
        Assert.False(FirstPersonBody.VanillaArmsShown);
    }

    [Fact]
    public void ADeadPlayerGetsTheGameBodyBack()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var original = player.thisPlayerModel.sharedMesh;
        player.isPlayerDead = true;

        Assert.Same(original, Seen(host, player.gameplayCamera));
        Assert.False(LocalBodyViewController.LocalBodyShown);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, player.thisPlayerModel.shadowCastingMode);
        Assert.True(player.thisPlayerModelArms.enabled);
        Assert.Null(GameObject.Find("FPVBodyShadowProxy"));

        player.isPlayerDead = false;
        // Seen runs a frame, and that one frame after reviving is enough for the headless mesh to
        // return.
        Assert.NotSame(original, Seen(host, player.gameplayCamera));
    }

    [Fact]
    public void OtherModsHoldTheViewBackThroughTheApi()
    {
        var host = Host.Load();
        var player = host.Spawn();
        // A stored 1.5 reads back as 1, so values above 1 are clamped.
        FirstPersonViewApi.ExternalSuppression = 1.5f;
        Assert.Equal(1f, FirstPersonViewApi.ExternalSuppression);

        Assert.Same(player.thisPlayerModel.sharedMesh, Seen(host, player.gameplayCamera));
        Assert.False(LocalBodyViewController.LocalBodyShown);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, player.thisPlayerModel.shadowCastingMode);

        // NaN does not hold the body back: one frame after it is set, the local body is shown
        // again.
        FirstPersonViewApi.ExternalSuppression = float.NaN;
        host.Frames(1);
        Assert.True(LocalBodyViewController.LocalBodyShown);
    }

    [Fact]
    public void TheRoundEndAndAReconnectPutEverythingBack()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var original = player.thisPlayerModel.sharedMesh;
        var glass = player.localVisor.GetComponentInChildren<MeshRenderer>();
        var flashlight = PlaceholderPlayer.SpawnItem<FlashlightItem>("Flashlight", Vector3.zero);
        ConfigManager.VanillaArmsItems.Value = "Flashlight";
        PlaceholderPlayer.Hold(player, flashlight);
        host.Frames(1);
        Assert.Equal(7, glass.gameObject.layer);
        Assert.NotNull(GameObject.Find("FPVHeldItemCopy"));

        // EndOfGame restores everything at once, with no frame run: the mesh, the shadow mode, the
        // glass layer and the arms. It also removes the held copy and the shadow proxy, and the
        // controller's state drops to null.
        StartOfRound.Instance.EndOfGame();

        Assert.Same(original, player.thisPlayerModel.sharedMesh);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, player.thisPlayerModel.shadowCastingMode);
        Assert.Equal(0, glass.gameObject.layer);
        Assert.True(player.thisPlayerModelArms.enabled);
        Assert.Null(GameObject.Find("FPVHeldItemCopy"));
        Assert.Null(GameObject.Find("FPVBodyShadowProxy"));
        Assert.Null(LocalBodyViewController.State);

        // One frame later the glass is on layer 7 again, and connecting the player object puts it
        // back to 0 without waiting for a frame.
        host.Frames(1);
        Assert.Equal(7, glass.gameObject.layer);
        player.ConnectClientToPlayerObject();
        Assert.Equal(0, glass.gameObject.layer);
    }
}
