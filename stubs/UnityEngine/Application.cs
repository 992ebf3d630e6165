// Stand-in for Unity's UnityEngine.Application (paths from StandInEngine.Configure, OpenURL logged, Quit flags the player).
using System;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }

    public static class Application
    {
        public static string streamingAssetsPath { get; internal set; } = "StreamingAssets";
        public static string persistentDataPath { get; internal set; } = ".";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string unityVersion => "2022.3.0f1";
        // Empty outside a web player; tests set it.
        public static string absoluteURL { get; set; } = "";
        public static bool isEditor => false;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        // The last URL given to OpenURL (for tests).
        public static string lastOpenedUrl;

        public static void OpenURL(string url)
        {
            lastOpenedUrl = url;
            Debug.Log("OPEN_URL " + url);
        }

        public static void Quit() => StandInEngine.QuitRequested = true;
    }
}
