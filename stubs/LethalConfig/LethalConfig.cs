// Stand-in for LethalConfig (LethalConfig, LethalConfig.ConfigItems): the in-game settings menu
// as a plain list of items, each wrapping one BepInEx config entry, readable by the host.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        private static readonly List<BaseConfigItem> items = new List<BaseConfigItem>();

        public static IReadOnlyList<BaseConfigItem> Items => items;

        // An item for an entry already in the menu is ignored.
        public static void AddConfigItem(BaseConfigItem configItem)
        {
            foreach (BaseConfigItem item in items)
            {
                if (item.BaseConfigEntry == configItem.BaseConfigEntry)
                {
                    return;
                }
            }

            items.Add(configItem);
        }

        public static void Clear() => items.Clear();
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase configEntry, bool requiresRestart)
        {
            // The requiresRestart argument is dropped in this stub; LethalConfig keeps it on the
            // item so the menu can flag entries that need a restart.
            BaseConfigEntry = configEntry;
        }

        public ConfigEntryBase BaseConfigEntry { get; }
        public string Name => BaseConfigEntry.Definition.Key;
    }

    public class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }

    public class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }

    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }
}
