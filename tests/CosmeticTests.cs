/*
 * Tests how MoreCompany cosmetics on the local body are treated per camera. Wear registers test
 * prefabs in CosmeticRegistry and applies them through a CosmeticApplication on the player's
 * metarig. Prefab builds either a plain box or a skinned shell whose second triangle is weighted
 * to the head bone. Drawn lists which spawned cosmetics have their renderer enabled at the moment
 * it is read, so Host.Render can compare the first-person camera with the other camera within one
 * frame.
 */
using System.Linq;
using MoreCompany.Cosmetics;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FirstPersonView.Tests;

// Job 10: MoreCompany's cosmetics on the own body, per camera.
public class CosmeticTests
{
    /// <summary>
    /// Each prefab is registered under its id before any is applied, and every ApplyCosmetic call
    /// must report success, so a missing id fails here rather than later.
    /// </summary>
    private static CosmeticApplication Wear(Host host, params (string Id, CosmeticType Type, bool Rigged)[] cosmetics)
    {
        foreach (var (id, type, rigged) in cosmetics)
            CosmeticRegistry.cosmeticInstances[id] = Prefab(id, type, rigged);
        var application = host.Player.transform.Find("ScavengerModel/metarig").gameObject.AddComponent<CosmeticApplication>();
        foreach (var (id, _, _) in cosmetics)
            Assert.True(application.ApplyCosmetic(id, true));
        return application;
    }

    // A blank box, or a shell skinned to the neck and the head bone with a plain trim.
    private static CosmeticInstance Prefab(string id, CosmeticType type, bool rigged)
    {
        var prefab = new GameObject(id);
        prefab.SetActive(false);
        var instance = prefab.AddComponent<CosmeticInstance>();
        instance.cosmeticId = id;
        instance.cosmeticType = type;
        var model = new GameObject("Model");
        model.transform.SetParent(prefab.transform, false);
        if (!rigged)
        {
            model.AddComponent<MeshRenderer>();
            return instance;
        }

        // The rigged shell gets bones named spine.003 and spine.004, the second a child of the
        // first, with a Trim renderer beside the model.
        var neck = new GameObject("spine.003").transform;
        neck.SetParent(prefab.transform, false);
        var head = new GameObject("spine.004").transform;
        head.SetParent(neck, false);
        var mesh = new Mesh { name = id };
        mesh.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up, new Vector3(0, 2, 0), new Vector3(1, 2, 0), new Vector3(0, 3, 0) };
        // Vertices 0 to 2 follow the neck bone and 3 to 5 follow the head bone, one triangle on
        // each, so a headless copy keeps only the first triangle: 3 indices.
        mesh.boneWeights = new[] { Bone(0), Bone(0), Bone(0), Bone(1), Bone(1), Bone(1) };
        mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity };
        mesh.triangles = new[] { 0, 1, 2, 3, 4, 5 };
        var skinned = model.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = mesh;
        skinned.bones = new[] { neck, head };
        new GameObject("Trim").AddComponent<MeshRenderer>().transform.SetParent(prefab.transform, false);
        return instance;
    }

    private static BoneWeight Bone(int index) => new() { boneIndex0 = index, weight0 = 1f };

    /// <summary>
    /// Gives, in spawn order, the ids of each cosmetic whose first child renderer is enabled,
    /// joined by commas; it is an empty string when none are drawn.
    /// </summary>
    private static string Drawn(CosmeticApplication application) =>
        string.Join(",", application.spawnedCosmetics.Where(c => c.GetComponentInChildren<Renderer>().enabled).Select(c => c.cosmeticId));

    [Fact]
    public void EachCosmeticIsShownInFirstPersonAsConfiguredAndToOtherCamerasAlways()
    {
        var host = Host.Load(Host.MoreCompany);
        var player = host.Spawn();
        // The hide list has spaces and a trailing comma and differs in case from the id 'scarf',
        // yet scarf is hidden: entries are trimmed, empty ones are skipped and matching ignores
        // case.
        ConfigManager.HideCosmetics.Value = " Scarf ,";
        var application = Wear(host, ("hat", CosmeticType.HAT, false), ("vest", CosmeticType.CHEST, false),
            ("scarf", CosmeticType.CHEST, false), ("watch", CosmeticType.RIGHT_LOWER_ARM, false));

        var seen = host.Render(_ => Drawn(application));
        // The hat is left out of first person until ShowMoreCompanyHat is turned on below; the
        // other camera sees all four.
        Assert.Equal("vest,watch", seen[player.gameplayCamera]);
        Assert.Equal("hat,vest,scarf,watch", seen[host.Other]);
        // Read after the frame, every renderer is on again.
        Assert.Equal("hat,vest,scarf,watch", Drawn(application));

        // The watch sits on the arm that the vanilla arms replace.
        ConfigManager.VanillaArmsItems.Value = "Flashlight";
        PlaceholderPlayer.Hold(player, PlaceholderPlayer.SpawnItem<FlashlightItem>("Flashlight", Vector3.zero));
        ConfigManager.ShowMoreCompanyHat.Value = true;
        host.Frames(1);
        seen = host.Render(_ => Drawn(application));
        // With the vanilla arms shown, the right-lower-arm watch drops out and the hat now shows;
        // the scarf stays hidden by the list.
        Assert.Equal("hat,vest", seen[player.gameplayCamera]);

        ConfigManager.ShowCosmetics.Value = false;
        host.Frames(1);
        seen = host.Render(_ => Drawn(application));
        Assert.Equal("", seen[player.gameplayCamera]);
        Assert.Equal("hat,vest,scarf,watch", seen[host.Other]);

        // Held back by another mod, the cosmetics go with the body for every camera.
        FirstPersonViewApi.ExternalSuppression = 1f;
        host.Frames(1);
        seen = host.Render(_ => Drawn(application));
        Assert.Equal("", seen[player.gameplayCamera]);
        Assert.Equal("", seen[host.Other]);

        // With the compatibility off they are given back inactive, their renderers on.
        ConfigManager.EnableMoreCompanyCompatibility.Value = false;
        host.Frames(1);
        // Each cosmetic ends inactive with its renderer enabled, including those that were hidden
        // earlier.
        Assert.All(application.spawnedCosmetics, c => Assert.False(c.gameObject.activeSelf));
        Assert.All(application.spawnedCosmetics, c => Assert.True(c.GetComponentInChildren<Renderer>(true).enabled));
    }

    [Fact]
    public void AHeadRiggedCosmeticIsHeadlessForTheFirstPersonCameraOnly()
    {
        var host = Host.Load(Host.MoreCompany);
        var player = host.Spawn();
        var application = Wear(host, ("hoodie", CosmeticType.CHEST, true));
        var skinned = application.spawnedCosmetics[0].GetComponentInChildren<SkinnedMeshRenderer>();
        var original = skinned.sharedMesh;
        // After application, the shell's second bone is the very head bone that the plug-in's
        // state holds.
        Assert.Same(host.State.HeadBone, skinned.bones[1]);
        host.Frames(1);

        var seen = host.Render(_ => skinned.sharedMesh);
        Assert.Equal("hoodie (FPV Headless)", seen[player.gameplayCamera].name);
        // The first-person copy is renamed with the suffix and keeps 3 indices, only the neck
        // triangle, while the proxy keeps the whole mesh for the shadow.
        Assert.Equal(3u, seen[player.gameplayCamera].GetIndexCount(0));
        Assert.Same(original, seen[host.Other]);
        var proxy = GameObject.Find("FPVCosmeticShadowProxy").GetComponent<SkinnedMeshRenderer>();
        Assert.Same(original, proxy.sharedMesh);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, proxy.shadowCastingMode);
        // The cosmetic that the plug-in draws headless stays whole with ShowCosmetics off.
        var trim = application.spawnedCosmetics[0].transform.Find("Trim").GetComponent<MeshRenderer>();
        ConfigManager.ShowCosmetics.Value = false;
        host.Frames(1);
        Assert.Equal((true, true), host.Render(_ => (skinned.enabled, trim.enabled))[player.gameplayCamera]);
        // Held back by another mod, it goes with the body for every camera, and comes back at the round's end.
        FirstPersonViewApi.ExternalSuppression = 1f;
        host.Frames(1);
        // Every camera's read must be false: neither renderer is drawn anywhere while the body is
        // held back.
        Assert.All(host.Render(_ => skinned.enabled || trim.enabled).Values, Assert.False);

        StartOfRound.Instance.EndOfGame();
        // EndOfGame gives back the renderers and the original mesh and removes the proxy, without
        // a frame.
        Assert.True(skinned.enabled && trim.enabled);
        Assert.Same(original, skinned.sharedMesh);
        Assert.Null(GameObject.Find("FPVCosmeticShadowProxy"));
    }

    [Fact]
    public void TheInstalledIdsArePublishedSorted()
    {
        var host = Host.Load();
        // These are registered before the reload with MoreCompany installed, so the ids exist when
        // the plug-in publishes them at load.
        foreach (var id in new[] { "zeta", "Alpha", "mid" })
            CosmeticRegistry.cosmeticInstances[id] = Prefab(id, CosmeticType.HAT, false);
        host.Reload(Host.MoreCompany);
        Assert.Equal("Alpha,mid,zeta", ConfigManager.InstalledCosmeticIds.Value);
    }

    [Fact]
    public void WithoutMoreCompanyTheCosmeticsAreLeftAlone()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var application = Wear(host, ("hat", CosmeticType.HAT, false), ("hoodie", CosmeticType.CHEST, true));
        var skinned = application.spawnedCosmetics[1].GetComponentInChildren<SkinnedMeshRenderer>();
        var original = skinned.sharedMesh;

        var seen = host.Render(_ => (Drawn(application), skinned.sharedMesh));
        // Without MoreCompany installed, both cosmetics draw in first person, the rigged mesh is
        // not swapped, and no ids are published.
        Assert.Equal(("hat,hoodie", original), seen[player.gameplayCamera]);
        Assert.Equal("", ConfigManager.InstalledCosmeticIds.Value);
    }
}
