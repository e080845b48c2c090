/*
 * Tests that the plug-in stores its settings in the profile's local file by default and in the
 * global file once the boot file turns global mode on. In global mode the local values are copied
 * over, LethalConfig lists the entries, item-hand lists are read again after each change, and
 * optional mods are detected from loaded assemblies. Each test starts from Host.Load. Host.Reload
 * reads the files again, so a value that survives a reload shows it was written to disk.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using UnityEngine;
using Xunit;

namespace FirstPersonView.Tests;

// Job 1: the plug-in loads its settings from this profile's file or the shared global file.
public class LoadingTests
{
    /// <summary>
    /// Every setting name the local file must contain; its length is also the number of
    /// LethalConfig items expected in global mode.
    /// </summary>
    private static readonly string[] Keys =
    {
        "LookDownMargin", "SmoothSwingReturn", "ItemInBodyHand", "Hands", "VanillaArmsItems", "BodyArmsItems",
        "InstalledItemNames", "VanillaArmsWhileSprinting", "VanillaArmsWhileCrouching", "VanillaArmsWhileJumping",
        "VanillaArmsWhileWalking", "VanillaArmsWhileEmoting", "VanillaArmsNearWall", "EnableMoreCompanyCompatibility",
        "ShowCosmetics", "HideCosmetics", "InstalledCosmeticIds", "ShowMoreCompanyHat", "ShowMoreCompanyChest",
        "ShowMoreCompanyHip", "ShowMoreCompanyRightLowerArm", "ShowMoreCompanyLeftShin", "ShowMoreCompanyRightShin",
    };

    /// <summary>
    /// Global mode is switched on only by rewriting the boot file, so it takes effect at the next
    /// Load or Reload.
    /// </summary>
    private static void UseGlobal(Host host)
    {
        File.WriteAllText(host.BootFile, "[Main]\nUse Global Config = true\n");
    }

    [Fact]
    public void LocalModeWritesEverySettingAndKeepsAChangedValue()
    {
        var host = Host.Load();
        var text = File.ReadAllText(host.LocalFile);
        foreach (var key in Keys)
            Assert.Contains(key + " = ", text);
        // A fresh load writes local mode into the boot file, and local mode creates no global
        // file.
        Assert.Contains("Use Global Config = false", File.ReadAllText(host.BootFile));
        Assert.False(File.Exists(host.GlobalFile));

        ConfigManager.LookDownMargin.Value = 3.5f;
        ConfigManager.Hands.Value = HandsMode.ThirdPerson;
        // The reload reads the local file again, so the asserted values show the changes reached
        // disk and were not just held in memory.
        host.Reload();

        Assert.Equal(3.5f, ConfigManager.LookDownMargin.Value);
        Assert.Equal(HandsMode.ThirdPerson, ConfigManager.Hands.Value);
    }

    [Fact]
    public void GlobalModeMigratesTheLocalFileOnceAndNeverOverwritesIt()
    {
        var host = Host.Load();
        ConfigManager.BodyArmsItems.Value = "Shovel";
        // The value is set in local mode before the switch, so finding it in the global file
        // afterwards shows the local file was migrated.
        UseGlobal(host);
        host.Reload();

        Assert.Equal("Shovel", ConfigManager.BodyArmsItems.Value);
        Assert.Contains("BodyArmsItems = Shovel", File.ReadAllText(host.GlobalFile));

        // Changes now go to the global file only, and a later local file is ignored.
        ConfigManager.BodyArmsItems.Value = "Key";
        // A different local value is written after the migration to check that the global file is
        // neither fed from it nor written back over it.
        File.WriteAllText(host.LocalFile, "[Hands]\nBodyArmsItems = Local\n");
        host.Reload();

        Assert.Equal("Key", ConfigManager.BodyArmsItems.Value);
        Assert.Contains("BodyArmsItems = Local", File.ReadAllText(host.LocalFile));
    }

    [Fact]
    public void LethalConfigListsTheGlobalEntriesOnly()
    {
        var host = Host.Load(Host.LethalConfig);
        // LethalConfig lists a plug-in's own Config by itself.
        Assert.Empty(LethalConfigManager.Items);

        UseGlobal(host);
        // After the switch each key shows up as exactly one item, with its control type chosen by
        // the value type: float slider, bool checkbox, text field or enum drop-down.
        host.Reload(Host.LethalConfig);

        var items = LethalConfigManager.Items;
        Assert.Equal(Keys.Length, items.Count);
        Assert.Contains(items, i => i is FloatSliderConfigItem && i.Name == "LookDownMargin");
        Assert.Contains(items, i => i is BoolCheckBoxConfigItem && i.Name == "ItemInBodyHand");
        Assert.Contains(items, i => i is TextInputFieldConfigItem && i.Name == "HideCosmetics");
        Assert.Contains(items, i => i is EnumDropDownConfigItem<HandsMode> && i.Name == "Hands");
        // The menu edits the very entries the plug-in reads.
        ((ConfigEntry<bool>)items.First(i => i.Name == "ItemInBodyHand").BaseConfigEntry).Value = false;
        Assert.False(ConfigManager.ItemInBodyHand.Value);
    }

    [Fact]
    public void ASettingChangeMakesItemHandsReadTheListsAgain()
    {
        var host = Host.Load();
        var player = host.Spawn();
        var item = PlaceholderPlayer.SpawnItem<GrabbableObject>("Walkie", Vector3.zero);
        // Nothing is reloaded between these changes, so UseVanillaArms must pick up each new list
        // value directly.
        Assert.False(ItemHands.UseVanillaArms(player, item));

        ConfigManager.VanillaArmsItems.Value = "Walkie";
        Assert.True(ItemHands.UseVanillaArms(player, item));
        ConfigManager.BodyArmsItems.Value = "walkie";
        ConfigManager.VanillaArmsItems.Value = "";
        Assert.False(ItemHands.UseVanillaArms(player, item));
    }

    [Fact]
    public void OptionalModsAreDetectedByTheirLoadedAssemblies()
    {
        Host.Load();
        // The LethalPhones assembly is not loaded yet, so the flag starts false.
        Assert.False(LethalPhonesCompat.Present);

        // An empty dynamic assembly with only the right name is enough, which shows detection goes
        // by assembly name alone.
        System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new System.Reflection.AssemblyName("LethalPhones"),
            System.Reflection.Emit.AssemblyBuilderAccess.Run);
        System.Reflection.Assembly.Load("TooManyEmotes");
        // Host.Load runs a second time so that both compatibility flags are worked out again.
        Host.Load();

        Assert.True(LethalPhonesCompat.Present);
        Assert.True(TooManyEmotesCompat.Present);
    }
}
