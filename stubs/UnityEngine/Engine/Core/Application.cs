// Part of the stand-in for the Unity engine: Application (a development player on this machine, its folders real), Debug and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        static string s_persistentDataPath;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; set; }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The player's version; the host may set it.</summary>
        public static string version { get; set; } = "1.0";

        /// <summary>The folder the player's files sit in; the host may set it.</summary>
        public static string dataPath { get; set; } = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// <summary>A real folder kept between runs; the host may point it elsewhere.</summary>
        public static string persistentDataPath
        {
            get
            {
                s_persistentDataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    "unity3d", AppDomain.CurrentDomain.FriendlyName);
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
            set => s_persistentDataPath = value;
        }

        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log");

        public static RuntimePlatform platform
            => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
             : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
             : RuntimePlatform.LinuxPlayer;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static event Action quitting;

        internal static void RaiseQuitting() => Debug.Each(quitting, handler => handler());

        public static void Quit() => EngineLoop.Quit();

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.Builders.ContainsKey(levelName);

        /// <summary>No browser here: the address is written to the log.</summary>
        public static void OpenURL(string url) => Debug.Log("[OpenURL] " + url);
    }

    public static class Debug
    {
        static readonly object s_lock = new object();

        /// <summary>A development player (see the README): true.</summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);

        // Calls each handler of an event in turn; one that throws is logged and the rest still run, as in the engine.
        internal static void Each<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { call((T)handler); }
                catch (Exception e) { LogException(e); }
            }
        }

        // To standard error and the player log, so the host's screen on standard output stays clear.
        static void Write(string level, object message)
        {
            string line = level + message;
            lock (s_lock)
            {
                Console.Error.WriteLine(line);
                try { File.AppendAllText(Application.consoleLogPath, line + Environment.NewLine); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>Preferences kept as JSON in a real file in the persistent data folder.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (s_values != null) return s_values;
                try { s_values = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) : null; }
                catch (Exception) { s_values = null; }
                return s_values ??= new Dictionary<string, string>();
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
            => Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
    }
}
