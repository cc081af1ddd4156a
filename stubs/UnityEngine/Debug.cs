// Stand-in for UnityEngine.Debug (the engine is not here): messages go to the console (errors to standard error)
// and to Application.logMessageReceived; the Draw* calls draw nothing (no rendering here).
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here; Unity keeps it with the message so that clicking the
        /// message in the editor selects that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }

        static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log)
                Console.WriteLine(text);
            else if (type == LogType.Warning)
                Console.WriteLine("Warning: " + text);
            else
                Console.Error.WriteLine((type == LogType.Exception ? "Exception: " : "Error: ") + text + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace));
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }
}
