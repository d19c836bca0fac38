// Stand-in for the Unity engine API (not Unity's code): the log goes to stderr, so stdout holds
// only what the typed commands answer.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);

        private static void Write(string prefix, object message)
            => Console.Error.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
    }
}
