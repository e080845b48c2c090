/*
 * Binds each setting the plug-in reads to one BepInEx settings file, in a fixed order of sections
 * and keys, and records every bound entry in a list as it goes. Other code reads the public entry
 * fields, which stay null until Initialize has run and point at the newest file's entries after a
 * repeat call. When the file is the global one and LethalConfig is installed, the whole list is
 * handed to LethalConfigCompat for its menu once binding is done.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace FirstPersonView;

/// <summary>
/// Every setting the plug-in reads, bound once at startup from the local or the global settings file.
/// </summary>
internal static class ConfigManager
{
    /// <summary>
    /// Every entry bound by the latest Initialize, in bind order; cleared at the start of each
    /// call, so a second load does not carry the first load's entries into the menu.
    /// </summary>
    private static readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

    public static ConfigEntry<float> LookDownMargin;
    public static ConfigEntry<bool> SmoothSwingReturn;
    public static ConfigEntry<bool> ItemInBodyHand;

    public static ConfigEntry<HandsMode> Hands;
    public static ConfigEntry<string> VanillaArmsItems;
    public static ConfigEntry<string> BodyArmsItems;
    /// <summary>
    /// InstalledItemNames and InstalledCosmeticIds are output rather than input: the plug-in writes
    /// them, and other settings are meant to be filled from them.
    /// </summary>
    public static ConfigEntry<string> InstalledItemNames;
    public static ConfigEntry<bool> VanillaArmsWhileSprinting;
    public static ConfigEntry<bool> VanillaArmsWhileCrouching;
    public static ConfigEntry<bool> VanillaArmsWhileJumping;
    public static ConfigEntry<bool> VanillaArmsWhileWalking;
    public static ConfigEntry<bool> VanillaArmsWhileEmoting;
    public static ConfigEntry<bool> VanillaArmsNearWall;

    public static ConfigEntry<bool> EnableMoreCompanyCompatibility;
    public static ConfigEntry<bool> ShowCosmetics;
    public static ConfigEntry<string> HideCosmetics;
    public static ConfigEntry<string> InstalledCosmeticIds;
    public static ConfigEntry<bool> ShowMoreCompanyHat;
    public static ConfigEntry<bool> ShowMoreCompanyChest;
    public static ConfigEntry<bool> ShowMoreCompanyHip;
    public static ConfigEntry<bool> ShowMoreCompanyRightLowerArm;
    public static ConfigEntry<bool> ShowMoreCompanyLeftShin;
    public static ConfigEntry<bool> ShowMoreCompanyRightShin;

    // With global set the entries come from a file LethalConfig does not list by itself, so they
    // are handed to its menu here.
    public static void Initialize(ConfigFile config, bool global)
    {
        Entries.Clear();

        // Each Bind call adds its entry to Entries, so the menu receives the entries in this
        // order.
        LookDownMargin = Bind(config, "View", "LookDownMargin", 0f,
            "Extra degrees of view kept clear of the neck and collar when looking down.");
        SmoothSwingReturn = Bind(config, "View", "SmoothSwingReturn", true,
            "Return shovel-like swings to the hold early and smooth the torso through the swing.");
        ItemInBodyHand = Bind(config, "View", "ItemInBodyHand", true,
            "While the vanilla arms hold an item, show other cameras a copy of it in the body's hand.");

        // The default is Hybrid, so on a fresh file the two item lists below decide the arms.
        Hands = Bind(config, "Hands", "Hands", HandsMode.Hybrid,
            "Arms used while holding an item: Vanilla arms, the body's arms (ThirdPerson), or Hybrid, chosen per item by the two lists below.");
        VanillaArmsItems = Bind(config, "Hands", "VanillaArmsItems", "",
            "Comma-separated item names held with the vanilla arms in Hybrid mode. Items that aim with themselves are added when first installed.");
        BodyArmsItems = Bind(config, "Hands", "BodyArmsItems", "",
            "Comma-separated item names held with the body's arms in Hybrid mode. Unlisted items use the vanilla arms only when two-handed.");
        InstalledItemNames = Bind(config, "Hands", "InstalledItemNames", "",
            "Written by the mod: the names of the installed items, to copy into the lists above. Changes here are overwritten.");
        VanillaArmsWhileSprinting = Bind(config, "Hands", "VanillaArmsWhileSprinting", true,
            "Show the vanilla arms while sprinting with empty hands.");
        VanillaArmsWhileCrouching = Bind(config, "Hands", "VanillaArmsWhileCrouching", false,
            "Show the vanilla arms while crouching with empty hands.");
        VanillaArmsWhileJumping = Bind(config, "Hands", "VanillaArmsWhileJumping", false,
            "Show the vanilla arms while jumping or falling with empty hands.");
        VanillaArmsWhileWalking = Bind(config, "Hands", "VanillaArmsWhileWalking", false,
            "Show the vanilla arms while walking with empty hands.");
        VanillaArmsWhileEmoting = Bind(config, "Hands", "VanillaArmsWhileEmoting", false,
            "Show the vanilla arms while performing an emote.");
        VanillaArmsNearWall = Bind(config, "Hands", "VanillaArmsNearWall", true,
            "Show the vanilla arms while the hands rest against a wall.");

        EnableMoreCompanyCompatibility = Bind(config, "MoreCompany", "EnableMoreCompanyCompatibility", true,
            "Control MoreCompany's cosmetics on the own body in first person.");
        ShowCosmetics = Bind(config, "MoreCompany", "ShowCosmetics", true,
            "Show MoreCompany cosmetics on the own body in first person.");
        HideCosmetics = Bind(config, "MoreCompany", "HideCosmetics", "",
            "Comma-separated MoreCompany cosmetic ids never shown in first person.");
        InstalledCosmeticIds = Bind(config, "MoreCompany", "InstalledCosmeticIds", "",
            "Written by the mod: the ids of the installed MoreCompany cosmetics, to copy into HideCosmetics. Changes here are overwritten.");
        ShowMoreCompanyHat = Bind(config, "MoreCompany", "ShowMoreCompanyHat", false,
            "Show hat cosmetics in first person.");
        ShowMoreCompanyChest = Bind(config, "MoreCompany", "ShowMoreCompanyChest", true,
            "Show chest cosmetics in first person.");
        ShowMoreCompanyHip = Bind(config, "MoreCompany", "ShowMoreCompanyHip", true,
            "Show hip cosmetics in first person.");
        ShowMoreCompanyRightLowerArm = Bind(config, "MoreCompany", "ShowMoreCompanyRightLowerArm", true,
            "Show right lower arm cosmetics in first person, except while the vanilla arms are shown.");
        ShowMoreCompanyLeftShin = Bind(config, "MoreCompany", "ShowMoreCompanyLeftShin", true,
            "Show left shin cosmetics in first person.");
        ShowMoreCompanyRightShin = Bind(config, "MoreCompany", "ShowMoreCompanyRightShin", true,
            "Show right shin cosmetics in first person.");

        // Needs both the global flag and LethalConfig's presence; otherwise the list is only kept
        // and nothing is registered.
        if (global && LethalConfigCompat.Present)
        {
            LethalConfigCompat.Register(Entries);
        }
    }

    /// <summary>
    /// Wraps ConfigFile.Bind and records the returned entry, so Entries holds exactly the settings
    /// bound in this Initialize.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description)
    {
        ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);
        Entries.Add(entry);
        return entry;
    }
}
