// Stand-in for BepInEx's BaseUnityPlugin: the base of every plug-in; its constructor fills Info, Logger and Config.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plug-in's entry as the loader registered it (Chainloader.PluginInfos,
        /// filled by the host before it adds the component), or one made from the plug-in's own
        /// attribute and assembly when it was added by other means.</summary>
        public PluginInfo Info { get; }

        /// <summary>A log source named after the plug-in.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>The plug-in's settings: &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        // Runs inside AddComponent, before Awake, as in the loader: so Awake finds all three set.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                    " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
