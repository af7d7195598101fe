// Stand-in for Unity's Debug, logging and Application (not the real engine): Debug calls go through
// Debug.unityLogger's handler, at first the internal DebugLogHandler (patched by name), to
// Application.logMessageReceived, as in Unity, and into the player's log file at Application.consoleLogPath (set by
// the host).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger
    {
        ILogHandler logHandler { get; set; }
    }

    /// <summary>The engine's log handler; its two methods are the managed entry points of every Debug call.</summary>
    internal sealed class DebugLogHandler : ILogHandler
    {
        /// <summary>
        /// With no arguments the format is passed on as it is, where Unity formats it anyway, so a
        /// stray brace throws a FormatException there but not here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
            => Application.Dispatch(args == null || args.Length == 0 ? format : string.Format(format, args), logType, 2);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogException(Exception exception, Object context)
            => Application.Dispatch(exception.GetType().Name + ": " + exception.Message, LogType.Exception, 0, exception.StackTrace ?? "");
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new UnityLogger();
        static ILogHandler Handler => unityLogger.logHandler;
        sealed class UnityLogger : ILogger { public ILogHandler logHandler { get; set; } = new DebugLogHandler(); }
        /// <summary>
        /// Always false here; Unity gives true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        static string Text(object message) => message?.ToString() ?? "Null";

        public static void Log(object message) => Handler.LogFormat(LogType.Log, null, "{0}", Text(message));
        public static void Log(object message, Object context) => Handler.LogFormat(LogType.Log, context, "{0}", Text(message));
        public static void LogFormat(string format, params object[] args) => Handler.LogFormat(LogType.Log, null, format, args);
        public static void LogWarning(object message) => Handler.LogFormat(LogType.Warning, null, "{0}", Text(message));
        public static void LogWarning(object message, Object context) => Handler.LogFormat(LogType.Warning, context, "{0}", Text(message));
        public static void LogWarningFormat(string format, params object[] args) => Handler.LogFormat(LogType.Warning, null, format, args);
        public static void LogError(object message) => Handler.LogFormat(LogType.Error, null, "{0}", Text(message));
        public static void LogError(object message, Object context) => Handler.LogFormat(LogType.Error, context, "{0}", Text(message));
        public static void LogErrorFormat(string format, params object[] args) => Handler.LogFormat(LogType.Error, null, format, args);
        public static void LogException(Exception exception) => Handler.LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Handler.LogException(exception, context);
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        static readonly StackTraceLogType[] StackTypes = { StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly };

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => StackTypes[(int)logType];
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => StackTypes[(int)logType] = stackTraceType;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        // Setting it starts the player's log afresh there, as the player does at start; "" writes none.
        public static string consoleLogPath
        {
            get => _logPath;
            set
            {
                lock (LogGate)
                {
                    _log?.Dispose();
                    _logPath = value ?? "";
                    _log = _logPath.Length == 0 ? null
                        : new StreamWriter(new FileStream(_logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                }
            }
        }
        static readonly object LogGate = new object();
        static string _logPath = "";
        static StreamWriter _log;
        public static bool runInBackground { get; set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// Fixed to true here; in Unity it is true only when the player runs with -batchmode.
        /// </summary>
        public static bool isBatchMode => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "0";
        public static string unityVersion => "6000.0";
        public static string productName { get; set; } = "";
        public static string companyName { get; set; } = "";
        public static string dataPath { get; set; } = "";
        public static string persistentDataPath { get; set; } = "";
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        /// <summary>
        /// Any system that is not Windows reports LinuxPlayer here, macOS included, where Unity
        /// reports OSXPlayer.
        /// </summary>
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored here; Unity's player ends the process with it.
        /// </summary>
        public static void Quit(int exitCode) => PlayerLoopStandIn.Quit();
        internal static void RaiseQuitting() => quitting?.Invoke();

        /// <summary>Hands a message to the log listeners, with the stack trace the log type asks for.</summary>
        internal static void Dispatch(string message, LogType type, int skipFrames, string stackTrace = null)
        {
            // ScriptOnly and Full give the same managed trace here, skipping skipFrames frames;
            // only Full adds native frames in Unity.
            if (stackTrace == null)
                stackTrace = GetStackTraceLogType(type) == StackTraceLogType.None ? "" : new StackTrace(skipFrames, false).ToString();
            lock (LogGate)
            {
                _log?.WriteLine(message);
                if (stackTrace.Length > 0) _log?.WriteLine(stackTrace);
            }
            logMessageReceivedThreaded?.Invoke(message, stackTrace, type);
            logMessageReceived?.Invoke(message, stackTrace, type);
        }
    }
}
