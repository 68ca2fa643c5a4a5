// Stand-in for BepInEx's Paths: the folders the loader uses (here only the config folder).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Where plug-in config files go: config/ under the working folder unless the
        /// host sets another.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }
}
