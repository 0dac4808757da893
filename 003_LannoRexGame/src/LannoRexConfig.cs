using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Inspector-assigned defaults and file locations for the app. The user's own changes live in a
    /// JSON file in persistentDataPath, seeded from these defaults on first run.
    /// </summary>
    [CreateAssetMenu(menuName = "LannoRex/Config", fileName = "LannoRexConfig")]
    public sealed class LannoRexConfig : ScriptableObject
    {
        [Tooltip("Defaults used to create settings.json, and for any field missing from it.")]
        public LannoRexSettings defaults = new LannoRexSettings();

        [Tooltip("File name of the user settings file inside Application.persistentDataPath.")]
        public string settingsFileName = "settings.json";

        [Tooltip("Messages below this level are not logged.")]
        public LogLevel minimumLogLevel = LogLevel.Info;

        [Tooltip("Bounce and roll parameters per surface. Built-in defaults are used when empty.")]
        public SurfaceLibrary surfaceLibrary;

        public string SettingsPath
        {
            get
            {
                // A blank or whitespace name falls back to settings.json.
                string name = string.IsNullOrWhiteSpace(settingsFileName) ? "settings.json" : settingsFileName;
                return System.IO.Path.Combine(Application.persistentDataPath, name);
            }
        }

        public LannoRexSettings LoadSettings()
        {
            // Missing fields take the Inspector defaults, and a missing file is created from them.
            return SettingsStore.LoadOrCreate(SettingsPath, defaults);
        }

        /// <returns>True when the settings were saved.</returns>
        public bool SaveSettings(LannoRexSettings settings)
        {
            // Failure is reported by the return value rather than thrown, and callers keep running
            // on the unsaved values.
            return SettingsStore.TrySave(SettingsPath, settings);
        }
    }
}
