// Stands in for UnityEngine.Application (names and version from the game assembly's build settings, as Unity takes
// them from Player Settings; a Linux desktop player; never a store-installed build), Screen, QualitySettings and
// ScreenCapture (nothing is rendered, so nothing is written).
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only three of Unity's many platform values.
    /// </summary>
    public enum RuntimePlatform { IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }

    public static class Application
    {
        static T Attr<T>() where T : Attribute => Host.GameAssembly?.GetCustomAttribute<T>();

        public static string companyName => Attr<AssemblyCompanyAttribute>()?.Company ?? "DefaultCompany";
        public static string productName => Attr<AssemblyProductAttribute>()?.Product ?? "";
        public static string version => Attr<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        public static string identifier => "com." + companyName + "." + productName;
        /// <summary>Like Unity on Linux: ~/.config/unity3d/&lt;company&gt;/&lt;product&gt;, unless the host points it elsewhere;
        /// the folder exists, as Unity makes it.</summary>
        public static string persistentDataPath => Directory.CreateDirectory(Host.PersistentDataPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", companyName, productName)).FullName;
        public static bool isEditor => false;
        /// <summary>This is not a store-installed build: always false.</summary>
        public static bool genuine => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Unlike Unity, setting it changes nothing; frames run when the host steps.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Opens nothing; the URL asked for is kept in Host.OpenedURLs.</summary>
        public static void OpenURL(string url) { Host.OpenedURLs.Add(url); }
        internal static void Reset() { targetFrameRate = -1; QualitySettings.vSyncCount = 1; Host.OpenedURLs.Clear(); }
    }

    public static class Screen
    {
        public static int width => Host.ScreenWidth;
        public static int height => Host.ScreenHeight;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }
}
