// Stand-in for BepInEx's logging (not the real loader): sources raise events that every listener receives.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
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

    public static class Logger
    {
        private static readonly object Gate = new();
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new SourceList();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Gate) { listeners = new List<ILogListener>(Listeners).ToArray(); }
            foreach (var listener in listeners) listener.LogEvent(sender, args);
        }

        // Adding a source subscribes every listener to it, as removing one unsubscribes.
        private sealed class SourceList : List<ILogSource>, ICollection<ILogSource>
        {
            void ICollection<ILogSource>.Add(ILogSource item) { Add(item); item.LogEvent += Dispatch; }
            bool ICollection<ILogSource>.Remove(ILogSource item) { item.LogEvent -= Dispatch; return Remove(item); }
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    /// <summary>Forwards Unity's log messages into BepInEx as the "Unity Log" source.</summary>
    public class UnityLogSource : ILogSource
    {
        private static ManualLogSource _source;

        public UnityLogSource()
        {
            _source ??= Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived += OnUnityLogMessageReceived;
        }

        public string SourceName => "Unity Log";
        /// <summary>
        /// Handlers added to this event are discarded. In BepInEx, UnityLogSource raises its own
        /// LogEvent. Here, Unity messages arrive through a separate "Unity Log" ManualLogSource
        /// created by the first instance.
        /// </summary>
        public event EventHandler<LogEventArgs> LogEvent { add { } remove { } }

        private static void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
        {
            LogLevel level = type switch
            {
                LogType.Error or LogType.Assert or LogType.Exception => LogLevel.Error,
                LogType.Warning => LogLevel.Warning,
                _ => LogLevel.Info,
            };
            if (type == LogType.Exception) message += "\nStack trace:\n" + stackTrace;
            _source.Log(level, message);
        }

        public void Dispose() => Application.logMessageReceived -= OnUnityLogMessageReceived;
    }

    /// <summary>Writes every event to standard output, as BepInEx's console does.</summary>
    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// This listener prints every level, unlike BepInEx's console listener, which prints only
        /// the levels set in its configuration.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>Writes every event to a file in the BepInEx folder, a line each as soon as it is logged, as BepInEx's LogOutput.log.</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _writer;

        public DiskLogListener(string localPath) =>
            _writer = new StreamWriter(new FileStream(Path.Combine(Paths.BepInExRootPath, localPath), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };

        /// <summary>
        /// This listener writes every level, while BepInEx's disk listener drops events outside its
        /// configured displayed levels.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (_writer) _writer.WriteLine(eventArgs.ToString()); }
        public void Dispose() { lock (_writer) _writer.Dispose(); }
    }
}
