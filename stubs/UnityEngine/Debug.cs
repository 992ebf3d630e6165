// Stand-in for Unity's UnityEngine.Debug (log lines to stdout; warnings and errors prefixed) and UnityException.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Writes each log line to the console under a lock, prefixed by severity.
    /// </summary>
    public static class Debug
    {
        static readonly object _lock = new object();

        static void Write(string prefix, object message)
        {
            lock (_lock) Console.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
        }

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("WARNING: ", message);
        public static void LogError(object message) => Write("ERROR: ", message);
        public static void LogException(Exception e) => Write("EXCEPTION: ", e);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
