// Stand-in for BepInEx's PluginInfo: what the loader knows of a plug-in (its attribute, its file, its instance).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        /// <summary>Full path of the plug-in's assembly file.</summary>
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : base.ToString();
    }
}
