// Stand-in for BepInEx.Logging: log sources that write to the console.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        // Levels written to the console; the host may widen or narrow them.
        public static LogLevel ConsoleLevels { get; set; } = LogLevel.All & ~LogLevel.Debug;

        // Every line, for a host that shows or checks the log.
        public static event Action<LogLevel, string, string> LogWritten;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            LogWritten?.Invoke(level, source, data?.ToString());
            if ((ConsoleLevels & level) == 0) return;
            lock (typeof(Logger)) Console.Out.WriteLine($"[{level,-7}:{source,10}] {data}");
        }
    }
}
