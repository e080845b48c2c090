/*
 * Adds config entries to LethalConfig's in-game menu, choosing a widget from each entry's value
 * type. Present checks whether that plugin is loaded and remembers the result, while Register
 * turns each entry it recognises into one menu item.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;

namespace FirstPersonView
{
    internal static class LethalConfigCompat
    {
        /// <summary>
        /// Null until Present is first read. After that the stored answer is reused, so the plugin
        /// list is searched only once.
        /// </summary>
        private static bool? _present;
        public static bool Present => _present ??= Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig");

        //Kept out of any inlining so the LC assembly is only asked for when LC is actually installed.
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void Register(IReadOnlyList<ConfigEntryBase> entries)
        {
            foreach (ConfigEntryBase entry in entries)
            {
                // An entry whose value type matches no case gets no menu item and is skipped
                // without error.
                switch (entry)
                {
                    case ConfigEntry<float> f:        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(f, false)); break;
                    case ConfigEntry<bool> b:         LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(b, false)); break;
                    case ConfigEntry<string> s:       LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(s, false)); break;
                    // Each enum needs its own case because the generic dropdown type must be fixed
                    // at compile time.
                    case ConfigEntry<HandsMode> hm:   LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<HandsMode>(hm, false)); break;
                    case ConfigEntry<HeldItemFadeMode> hf:  LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<HeldItemFadeMode>(hf, false)); break;
                    case ConfigEntry<ItemDitherMode> dm:    LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<ItemDitherMode>(dm, false)); break;
                }
            }
        }
    }
}
