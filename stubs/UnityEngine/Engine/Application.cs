// Stand-in for the Unity engine (core): Application, Debug, Time, Screen, SystemInfo and clipboard.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum SystemLanguage { Chinese = 6, English = 10, ChineseSimplified = 40, ChineseTraditional = 41 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        internal static volatile bool quitting;
        internal static int exitCode;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static bool isEditor => false;
        public static string productName => Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        /// <summary>
        /// Fixed here; Unity returns the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0";
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Only a Chinese UI culture maps to ChineseSimplified and every other culture to English,
        /// whereas Unity reports the system's actual language.
        /// </summary>
        public static SystemLanguage systemLanguage =>
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? SystemLanguage.ChineseSimplified : SystemLanguage.English;

        /// <summary>There is no browser or file manager here: the URL goes to the log.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        /// <summary>The loop ends after the current frame; PlayerHost.ExitCode becomes exitCode.</summary>
        public static void Quit(int exitCode) { Application.exitCode = exitCode; quitting = true; }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
            Application.Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.WriteLine(text); else Console.Error.WriteLine(text);
            Application.Raise(text, "", type);
        }
    }

    public static partial class Time
    {
        internal static double lastFrame;

        /// <summary>Seconds since start on the real clock plus PlayerHost.Advance, fixed for the frame.</summary>
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        internal static int frameCount;
    }

    public static partial class Screen
    {
        public static int width { get; internal set; } = 1440;
        public static int height { get; internal set; } = 820;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public sealed partial class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static partial class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
        /// <summary>
        /// A fixed name here; Unity reports the graphics device in use.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
    }

    public partial class GUIUtility
    {
        /// <summary>
        /// A plain string that never touches the system clipboard, unlike Unity, which reads and
        /// writes it.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Placeholder so the namespace exists; scenes are not used.</summary>
    public partial struct Scene { }
}
