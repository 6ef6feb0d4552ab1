// Stand-in for BepInEx's logging (BepInEx.Logging): log sources, the listener list with the
// console and disk listeners, and the "Unity Log" source that republishes the engine's log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Publish(new LogEventArgs(data, level, this));
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        private static readonly ManualLogSource s_internal = new("BepInEx");

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        internal static void LogWarning(object data) => s_internal.LogWarning(data);

        internal static void Publish(LogEventArgs e)
        {
            foreach (ILogListener listener in new List<ILogListener>(Listeners)) listener.LogEvent(e.Source, e);
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level is printed, Debug included; BepInEx's console listener leaves Debug out by
        /// default.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => System.Console.Out.WriteLine(eventArgs.ToString());

        public void Dispose() { }
    }

    public class DiskLogListener : ILogListener
    {
        private readonly object m_lock = new();

        public DiskLogListener(string localPath)
        {
            FilePath = Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.WriteAllText(FilePath, "");
        }

        public string FilePath { get; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Every level is appended at once; BepInEx's disk listener leaves Debug out by
            // default.
            lock (m_lock) File.AppendAllText(FilePath, eventArgs + Environment.NewLine);
        }

        public void Dispose() { }
    }

    /// <summary>Republishes the engine's log messages, as the loader does, under "Unity Log".</summary>
    public class UnityLogSource : ILogSource
    {
        public UnityLogSource()
        {
            UnityEngine.Application.logMessageReceived += OnUnityLog;
        }

        public string SourceName => "Unity Log";

        private void OnUnityLog(string message, string stackTrace, UnityEngine.LogType type)
        {
            LogLevel level = type switch
            {
                UnityEngine.LogType.Error or UnityEngine.LogType.Assert or UnityEngine.LogType.Exception => LogLevel.Error,
                UnityEngine.LogType.Warning => LogLevel.Warning,
                _ => LogLevel.Info,
            };
            Logger.Publish(new LogEventArgs(message, level, this));
        }
    }
}
