using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using FirstPersonView;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using MoreCompany.Cosmetics;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and its Harmony patches are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirstPersonView.Tests;

/// <summary>
/// The host's part for one test: BepInEx loading the plug-in from a fresh profile, the game's
/// placeholder local player, and the engine's frames over the first-person camera and one other.
/// </summary>
internal sealed class Host
{
    public const string MoreCompany = "me.swipez.melonloader.morecompany";
    public const string LethalConfig = "ainavt.lc.lethalconfig";

    public readonly string Root;
    public PlayerControllerB Player;
    public Camera Other;
    public List<Camera> Cameras;

    private Host(string root)
    {
        Root = root;
    }

    public string ConfigFolder => Paths.ConfigPath;
    public string LocalFile => Path.Combine(Paths.ConfigPath, "com.ralnotra.firstpersonview.cfg");
    public string BootFile => Path.Combine(Paths.ConfigPath, "com.ralnotra.firstpersonview.bootstrap.cfg");
    public string GlobalFile => Path.Combine(Application.persistentDataPath, "FirstPersonView", "global.cfg");
    public LocalBodyState State => LocalBodyViewController.State;

    /// <summary>
    /// Unloads any earlier plug-in and scene, then loads the plug-in as BepInEx would, with the
    /// given plug-ins installed.
    /// </summary>
    public static Host Load(params string[] installed)
    {
        var host = new Host(Path.Combine(Path.GetTempPath(), "fpv-tests", Guid.NewGuid().ToString("N")));
        Paths.ConfigPath = Path.Combine(host.Root, "BepInEx", "config");
        Application.persistentDataPath = Path.Combine(host.Root, "persistent");
        CosmeticRegistry.cosmeticInstances.Clear();
        host.Reload(installed);
        return host;
    }

    /// <summary>
    /// Loads the plug-in again over the same profile folders, as a restart of the game would.
    /// </summary>
    public void Reload(params string[] installed)
    {
        new Harmony("tests").UnpatchAll("com.ralnotra.firstpersonview");
        LocalBodyViewController.Reset();
        FirstPersonViewApi.ExternalSuppression = 0f;
        typeof(MoreCompanyCompat).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(LethalConfigCompat).GetField("_present", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        GameObject.DestroyAll();
        Chainloader.PluginInfos.Clear();
        LethalConfigManager.Clear();
        foreach (var guid in installed)
            Chainloader.PluginInfos[guid] = new PluginInfo();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// Spawns the placeholder local player, connects it and runs one frame.
    /// </summary>
    public PlayerControllerB Spawn()
    {
        Player = PlaceholderPlayer.Spawn();
        Player.ConnectClientToPlayerObject();
        Other = new GameObject("ExternalCamera").AddComponent<Camera>();
        Other.transform.position = new Vector3(0f, 1.5f, 3f);
        Other.transform.rotation = Quaternion.LookRotation(Vector3.back);
        Cameras = new List<Camera> { Player.gameplayCamera, Other };
        Frames(1);
        return Player;
    }

    public void Frames(int count)
    {
        for (var i = 0; i < count; i++)
            EngineLoop.RunFrame(1f / 60f, Cameras);
    }

    /// <summary>
    /// Turns the head to the pitch a degree a frame, as a player looks down or up.
    /// </summary>
    public void LookTo(float pitch)
    {
        while (Mathf.Abs(Player.cameraUp - pitch) > 0.01f)
        {
            Player.cameraUp = Mathf.MoveTowards(Player.cameraUp, pitch, 1f);
            Frames(1);
        }
    }

    /// <summary>
    /// Looks to the pitch, then sways the head a degree either side of it for a while, which lets
    /// the shift follow the need at that pitch.
    /// </summary>
    public void Settle(float pitch, int frames)
    {
        LookTo(pitch);
        for (var i = 0; i < frames; i++)
        {
            Player.cameraUp = pitch + (i % 2 == 0 ? 1f : -1f);
            Frames(1);
        }
        Player.cameraUp = pitch;
        Frames(1);
    }

    /// <summary>
    /// Runs one frame and returns what <paramref name="read"/> saw as each camera began to render,
    /// after the plug-in's own passes.
    /// </summary>
    public Dictionary<Camera, T> Render<T>(Func<Camera, T> read)
    {
        var seen = new Dictionary<Camera, T>();
        void Record(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera) => seen[camera] = read(camera);
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += Record;
        try
        {
            Frames(1);
        }
        finally
        {
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= Record;
        }
        return seen;
    }
}
