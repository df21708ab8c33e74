// Stand-in for Unity's UnityEngine.Debug and Screen: logs go to stdout as "[Level:Unity] message";
// the screen is a fixed size.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
        public static void LogException(Exception exception, Object context) => Write("Error", exception);

        static void Write(string level, object message) => Console.WriteLine("[" + level + ":Unity] " + (message?.ToString() ?? "Null"));
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}
