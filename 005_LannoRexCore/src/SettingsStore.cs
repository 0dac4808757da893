using System;
using System.IO;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    /// <summary>
    /// Persists <see cref="LannoRexSettings"/> as readable, hand-editable JSON.
    /// </summary>
    /// <remarks>
    /// Serialization is deliberately lenient in the places that matter long term. Unknown
    /// properties are ignored, so a config written by a newer build loads cleanly here, and
    /// anything the file leaves out keeps its current value instead of failing.
    /// </remarks>
    public static class SettingsStore
    {
        public const string DefaultFileName = "settings.json";

        const string LogCategory = "Settings";

        static readonly JsonSerializerSettings s_jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>Formats <paramref name="settings"/> as indented JSON, without touching a file.</summary>
        public static string ToJson(LannoRexSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            return JsonConvert.SerializeObject(settings, s_jsonSettings);
        }

        /// <summary>Reads JSON text onto a copy of <paramref name="defaults"/>.</summary>
        /// <param name="json">
        /// The text to read, or <see langword="null"/> when there is none. A value of the
        /// wrong type counts as text that cannot be read, just like text that does not parse
        /// at all: it raises <see cref="JsonException"/> for the caller to deal with.
        /// </param>
        /// <param name="defaults">
        /// The values the text overrides. The result starts as an independent copy of them, so
        /// they keep their own fields whether the text changes anything or <see langword="null"/>.
        /// </param>
        /// <returns>The defaults with the recognizable fields of the text applied, then <see cref="LannoRexSettings.Sanitize"/>d.</returns>
        public static LannoRexSettings FromJson(string json, LannoRexSettings defaults)
        {
            // Cloning first means PopulateObject writes onto the copy, never onto the caller's
            // defaults, even when the text sets every field.
            var settings = (defaults ?? new LannoRexSettings()).Clone();

            // Blank or whitespace-only text is treated as no text, so an empty file loads as the
            // defaults rather than raising a parse error.
            if (!string.IsNullOrWhiteSpace(json))
                JsonConvert.PopulateObject(json, settings, s_jsonSettings);

            // Sanitize runs on every path, including the no-text one, so a caller never gets
            // values the file could have pushed out of range.
            settings.Sanitize();
            return settings;
        }

        /// <summary>
        /// Loads the file at <paramref name="path"/>, or starts from <paramref name="defaults"/>
        /// when there is nothing usable there.
        /// </summary>
        /// <remarks>
        /// A missing or unreadable file must never stop the game from starting, so every
        /// problem here degrades to defaults. An unreadable file is moved aside first so it is
        /// not silently overwritten, and a missing one is written out so there is something to
        /// find and edit the next time.
        /// </remarks>
        public static LannoRexSettings LoadOrCreate(string path, LannoRexSettings defaults)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Settings path is required.", nameof(path));

            // Sanitized once here so every return below, whether created, loaded or degraded,
            // starts from the same checked values.
            var fallback = (defaults ?? new LannoRexSettings()).Clone();
            fallback.Sanitize();

            if (!File.Exists(path))
            {
                GolfLog.Info(LogCategory, "No settings file found, creating " + path);
                TrySave(path, fallback);
                return fallback;
            }

            try
            {
                // The fallback is passed as the defaults, so fields the file leaves out come from
                // the sanitized copy.
                var loaded = FromJson(File.ReadAllText(path), fallback);
                GolfLog.Info(LogCategory, "Loaded settings from " + path);
                return loaded;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "Could not read " + path + " (" + ex.Message + "). Using defaults.");

                // Keep the bad file for inspection, but move it out of the way so this run's
                // defaults are the ones that survive.
                if (ex is JsonException)
                {
                    // Only a parse failure quarantines and rewrites; an IO or access failure
                    // leaves the file in place, since it may read fine next run.
                    TryQuarantine(path);
                    // Written after the move, so the bad file survives as .corrupt and a fresh one
                    // stands at the path.
                    TrySave(path, fallback);
                }
                return fallback;
            }
        }

        /// <summary>
        /// Writes <paramref name="settings"/> to <paramref name="path"/> through a temporary file,
        /// so a crash mid-write cannot leave a truncated file that the next run fails to read.
        /// </summary>
        public static void Save(string path, LannoRexSettings settings)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Settings path is required.", nameof(path));
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            string directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, and CreateDirectory is skipped rather than
            // given an empty string.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // A fixed sibling name, so a temp file left by an interrupted save is simply
            // overwritten on the next one.
            string temp = path + ".tmp";
            File.WriteAllText(temp, ToJson(settings));

            // File.Move will not overwrite on every platform, so remove the old one first.
            if (File.Exists(path))
                File.Delete(path);
            // Between the delete and the move there is a moment with no file at the path; a crash
            // there leaves only the .tmp file.
            File.Move(temp, path);
        }

        /// <summary>Saves and returns whether it worked, for callers that should not throw on a read-only disk.</summary>
        public static bool TrySave(string path, LannoRexSettings settings)
        {
            try
            {
                Save(path, settings);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "Could not write " + path + ": " + ex.Message);
                return false;
            }
        }

        static void TryQuarantine(string path)
        {
            try
            {
                string aside = path + ".corrupt";
                // Only one quarantined copy is kept; an older .corrupt file is replaced by the
                // newest unreadable one.
                if (File.Exists(aside)) File.Delete(aside);
                File.Move(path, aside);
                GolfLog.Warn(LogCategory, "Kept the unreadable settings file as " + aside);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "Could not move the unreadable settings file aside: " + ex.Message);
            }
        }
    }
}
