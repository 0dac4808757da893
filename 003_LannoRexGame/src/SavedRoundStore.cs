using System;
using System.IO;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Game
{
    /// <summary>
    /// Puts a <see cref="SavedRound"/> away on the device and brings it back, kept in a folder
    /// with a copy of the course it was played on. A save that cannot be written, or a round
    /// that cannot be read, is logged and reported as nothing.
    /// </summary>
    public static class SavedRoundStore
    {
        /// <summary>The round itself, inside the round's folder.</summary>
        public const string RoundFile = "round.json";

        /// <summary>The course it was played on, copied beside it.</summary>
        public const string CourseFile = "course.json";

        private const string LogCategory = "Round";

        private static readonly JsonSerializerSettings s_json = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            // A round written by a later build is read by this one without a crash: what is not
            // understood is left out.
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
        };

        static SavedRoundStore()
        {
            // Enums are written and read by name, which keeps the file readable if an enum's
            // numbers change.
            s_json.Converters.Add(new StringEnumConverter());
        }

        public static string ToJson(SavedRound round)
        {
            return JsonConvert.SerializeObject(round, s_json);
        }

        public static SavedRound FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var round = JsonConvert.DeserializeObject<SavedRound>(json, s_json);
                // A round that parses but is not sound is treated as no round at all, so callers
                // only ever get a usable one or null.
                return round != null && round.IsSound ? round : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Puts a round away. The course goes with it the first time, and again whenever a
        /// different round is the one being kept.
        /// </summary>
        public static bool Save(string folder, SavedRound round, CourseSpec course)
        {
            if (string.IsNullOrEmpty(folder) || round == null) return false;
            try
            {
                Directory.CreateDirectory(folder);
                string coursePath = Path.Combine(folder, CourseFile);
                // The course is rewritten when there is no readable round, a different round, or
                // no course file, so course.json always belongs to the round beside it.
                var held = Load(folder);
                if (held == null || held.id != round.id || !File.Exists(coursePath))
                {
                    // Without a course the round is not written either, so a round is never left
                    // on disk without its course.
                    if (course == null) return false;
                    Write(coursePath, CourseStore.ToJson(course));
                }
                Write(Path.Combine(folder, RoundFile), ToJson(round));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                GolfLog.Warn(LogCategory, "The round could not be put away to be continued: " + ex.Message);
                return false;
            }
        }

        /// <summary>The round on disk, or null when there is none or it cannot be read.</summary>
        public static SavedRound Load(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            try
            {
                string path = Path.Combine(folder, RoundFile);
                return File.Exists(path) ? FromJson(File.ReadAllText(path)) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The round that was left could not be read: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The course the round was played on, back, or null when the copy is gone or is not the
        /// course that was being played on.
        /// </summary>
        public static CourseSpec LoadCourse(string folder, SavedRound round)
        {
            if (string.IsNullOrEmpty(folder) || round == null) return null;
            try
            {
                string path = Path.Combine(folder, CourseFile);
                if (!File.Exists(path)) return null;
                var course = CourseStore.FromJson(File.ReadAllText(path));
                // A copy that no longer matches the round's name and hole count is treated as
                // gone.
                return round.IsOn(course) ? course : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                GolfLog.Warn(LogCategory, "The course of the round that was left could not be read: " + ex.Message);
                return null;
            }
        }

        /// <summary>Throws the round (and the copy of its course) away.</summary>
        public static void Clear(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            try
            {
                foreach (string name in new[] { RoundFile, CourseFile })
                {
                    string path = Path.Combine(folder, name);
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The round that was left could not be cleared away: " + ex.Message);
            }
        }

        /// <summary>When the round was put away, or null when there is not one to look at.</summary>
        public static DateTime? WrittenUtc(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            try
            {
                string path = Path.Combine(folder, RoundFile);
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : (DateTime?)null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A failure here is not logged; it just means there is no time to show.
                return null;
            }
        }

        private static void Write(string path, string text)
        {
            // Written beside the file and only then moved over it.
            string staged = path + ".tmp";
            // A failed write leaves only the .tmp file and the previous file untouched. Between
            // the delete and the move there is briefly no file.
            File.WriteAllText(staged, text);
            if (File.Exists(path)) File.Delete(path);
            File.Move(staged, path);
        }
    }
}
