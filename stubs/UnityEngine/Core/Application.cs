// Stand-in for Unity's Application and Screen: paths under the working folder, OpenURL printed, a 1920x1080 screen.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static string unityVersion => "2019.4.40f1";
        public static string dataPath => Path.Combine(Environment.CurrentDirectory, "Data");
        public static string persistentDataPath
        {
            get
            {
                string p = Path.Combine(Environment.CurrentDirectory, "PersistentData");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static event Action quitting;

        public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL: " + url);
        public static void Quit() => quitting?.Invoke();
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
