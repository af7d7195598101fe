// Stand-in for SillyValuables' log suppressor (not the real mod): a Unity log handler that drops every exception,
// those of the game and other mods included, instead of passing it on to the handler it replaced.
using System;
using UnityEngine;

public class SuprimirLogsUnity
{
    public class CustomLogHandler : ILogHandler
    {
        readonly ILogHandler originalHandler;

        public CustomLogHandler(ILogHandler original) => originalHandler = original;

        public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args) => originalHandler.LogFormat(logType, context, format, args);

        public void LogException(Exception exception, UnityEngine.Object context) { }
    }
}
