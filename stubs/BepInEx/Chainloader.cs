// Stand-in for BepInEx 5's plug-in loader (BepInEx.Bootstrap): only the table of loaded plug-ins,
// keyed by GUID. The host fills it with the plug-ins it pretends are installed; a BaseUnityPlugin
// adds itself when constructed.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
