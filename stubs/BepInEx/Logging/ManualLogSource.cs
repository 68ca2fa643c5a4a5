// Stand-in for BepInEx's ManualLogSource: a named log source writing "[Level  :Source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogError(object data) => Write("Error", data, true);
        public void LogWarning(object data) => Write("Warning", data, false);
        public void LogInfo(object data) => Write("Info", data, false);

        // Errors go to standard error, everything else to standard output.
        void Write(string level, object data, bool error)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            if (error) Console.Error.WriteLine(line); else Console.WriteLine(line);
        }
    }
}
