// Stand-in for the Unity engine (UnityEngine): the console log.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context argument is ignored in this stub, and the message goes to standard output or
        /// standard error; in Unity, context ties the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
    }
}
