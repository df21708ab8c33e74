// Stand-in for BepInEx 5's BepInEx.Logging: log sources that print `[Level:Source] message`
// on stdout and pass every message to Logger.Logged for listeners.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message, Info }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            Console.Out.WriteLine(e.ToString());
            Logger.Raise(e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        // Every message from every source, for listeners such as tests.
        public static event EventHandler<LogEventArgs> Logged;

        internal static void Raise(LogEventArgs e) => Logged?.Invoke(e.Source, e);

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
