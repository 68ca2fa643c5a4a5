// Stand-in for BepInEx's Chainloader: the registry of loaded plug-ins that BaseUnityPlugin reads its Info from.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Plug-ins by GUID. The host puts a plug-in's entry here (Metadata, Location)
        /// before it adds the plug-in's component; the plug-in's constructor picks it up and sets
        /// Instance.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
