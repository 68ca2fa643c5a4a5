// Stand-in for Unity's Debug: logging to the console (errors and exceptions to standard error).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + Text(message));
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + Text(message));
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception?.ToString() ?? "null exception");

        static string Text(object message) => message is null ? "Null" : message.ToString();
    }
}
