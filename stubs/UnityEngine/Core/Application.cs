// Stand-in for Unity's Application and Screen: OpenURL printed, a 1920x1080 screen.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action quitting;

        public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL: " + url);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
