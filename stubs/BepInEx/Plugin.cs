// Stand-in for BepInEx 5's plug-in model (BepInEx): the plug-in attributes, BaseUnityPlugin with its
// Logger and Config, metadata lookup, the config folder path and the loaded-plug-in record.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class MetadataHelper
    {
        // Accepts a plug-in instance or its Type; null when the type has no [BepInPlugin].
        public static BepInPlugin GetMetadata(object plugin)
        {
            if (plugin == null)
            {
                throw new ArgumentNullException(nameof(plugin));
            }

            return GetMetadata(plugin as Type ?? plugin.GetType());
        }

        public static BepInPlugin GetMetadata(Type pluginType)
        {
            return pluginType.GetCustomAttribute<BepInPlugin>(false);
        }
    }

    public static class Paths
    {
        private static string configPath;

        // Set by the host; defaults to BepInEx/config under the current directory.
        public static string ConfigPath
        {
            get => configPath ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => configPath = value;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = MetadataHelper.GetMetadata(this)
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");

            // Records this plug-in in the loaded-plug-in table, reusing a record the host put there.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = metadata };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }

            info.Metadata ??= metadata;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
