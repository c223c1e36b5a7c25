// Stands in for UnityEngine.Debug, LogType and UnityEngine.Time (frame time from the host's fixed step).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>
    /// Unlike Unity, there is no LogWarning, LogFormat or Assert. Only these three calls reach
    /// Host.Log.
    /// </summary>
    public static class Debug
    {
        static void Write(LogType type, object message) => Host.Log?.Invoke(type, message?.ToString() ?? "Null");
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Time
    {
        static double now;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)now;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt) { deltaTime = dt; now += dt; frameCount++; }
        internal static void Reset() { now = 0; deltaTime = 0; frameCount = 0; }
    }
}
