// Stand-in for BepInEx.Logging: log sources that write to the console.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly object Gate = new();

        /// <summary>Every line written, for listeners such as a test's capture.</summary>
        public static event Action<LogLevel, string, string> Written;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data?.ToString() ?? "";
            // Every level goes to the console here, whereas BepInEx hands each log event to its
            // registered listeners, which decide where it is written.
            lock (Gate) Console.Out.WriteLine($"[{level,-7}:{source,10}] {text}");
            Written?.Invoke(level, source, text);
        }
    }
}
