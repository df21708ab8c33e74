// Stand-in for BepInEx 5's BepInEx.Logging: log sources that print `[Level  :Source] message`
// on stdout (level padded to 7 like BepInEx's console) and raise LogEvent for listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName + "] " + Data;
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            if (Logger.ConsoleLevels.HasFlag(level) && level != LogLevel.None) Console.Out.WriteLine(e.ToString());
            LogEvent?.Invoke(this, e);
            Logger.Raise(e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        // Levels echoed on stdout (BepInEx's console default hides Debug).
        public static LogLevel ConsoleLevels { get; set; } = LogLevel.All & ~LogLevel.Debug;
        // Every message from every source, for listeners such as tests.
        public static event EventHandler<LogEventArgs> Logged;

        internal static void Raise(LogEventArgs e) => Logged?.Invoke(e.Source, e);

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            Sources.Add(s);
            return s;
        }
    }
}
