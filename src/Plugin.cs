/*
 * BepInEx entry point. On Awake it publishes the instance, logger and Harmony handle, picks a
 * settings file, initializes settings and optional integrations, then applies every Harmony patch
 * in the assembly. The settings file is chosen through a small bootstrap file in the profile's
 * config folder. With its Use Global Config switch off, the profile's own Config is used. With it
 * on, a file under Unity's persistent data path is used, seeded once from the profile's file.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FirstPersonView;

[BepInPlugin("com.ralnotra.firstpersonview", "First-Person View", "2.1.0")]
[BepInDependency("me.swipez.melonloader.morecompany", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("FlipMods.TooManyEmotes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("LethalPhones", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Static so other classes can log and patch; set in Awake and null before it runs.
    /// </summary>
    public static Plugin Instance { get; private set; }
    public static ManualLogSource Log { get; private set; }
    internal static Harmony Harmony { get; private set; }

    private readonly Harmony _harmony = new("com.ralnotra.firstpersonview");

    // Folder under the game's persistent data that holds the shared settings file.
    private const string GlobalConfigFolder = "FirstPersonView";

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Harmony = _harmony;

        Log.LogInfo("Initializing First-Person View");

        ConfigFile config = GetConfigFile();
        // The second argument tells ConfigManager whether a separate global file is in use.
        ConfigManager.Initialize(config, config != Config);
        ItemHands.Init();
        MoreCompanyCompat.Initialize();
        TooManyEmotesCompat.Initialize();
        LethalPhonesCompat.Initialize();

        _harmony.PatchAll();

        Log.LogInfo("Hello First-Person View!");
    }

    // One settings file for every modpack profile instead of a copy in each.
    private ConfigFile GetConfigFile()
    {
        BepInPlugin metadata = MetadataHelper.GetMetadata(this);

        // saveOnInit writes the bootstrap file at once, so the switch is present for users to
        // edit.
        ConfigFile boot = new(Path.Combine(Paths.ConfigPath, "com.ralnotra.firstpersonview.bootstrap.cfg"), saveOnInit: true, metadata);
        // The value is read once here, so changing it takes effect only after a restart, as its
        // description says.
        bool useGlobal = boot.Bind("Main", "Use Global Config", false,
            "Share settings across all profiles via one global file instead of this profiles BepInEx/config. Requires a restart.").Value;

        if (!useGlobal)
        {
            return Config;
        }

        string localPath = Path.Combine(Paths.ConfigPath, "com.ralnotra.firstpersonview.cfg");
        string globalDirectory = Path.Combine(Application.persistentDataPath, GlobalConfigFolder);
        string globalPath = Path.Combine(globalDirectory, "global.cfg");

        MigrateLocalConfig(localPath, globalDirectory, globalPath);
        return new ConfigFile(globalPath, saveOnInit: false, metadata);
    }

    // No-op once the global file exists, or with nothing installed before the settings moved.
    private static void MigrateLocalConfig(string localPath, string globalDirectory, string globalPath)
    {
        // Copies only when the global file is absent and a profile file exists, so later runs
        // never overwrite global settings.
        if (File.Exists(globalPath) || !File.Exists(localPath))
        {
            return;
        }

        Directory.CreateDirectory(globalDirectory);
        File.Copy(localPath, globalPath);
        Log.LogInfo("Migrated existing profile config into the global config file.");
    }
}
