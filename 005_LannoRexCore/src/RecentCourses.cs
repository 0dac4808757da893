/*
 * Keeps a newest-first list of courses played, capped at Kept entries, and saves and loads it as
 * an indented JSON file. Each entry has a UTC time, an optional hole-range word and an optional
 * 1-based single hole. Names are matched through CourseStore.FileNameFor, ignoring case, so names
 * that map to the same file count as one course. Record loads the file, moves the course to the
 * front through Played and PutFirst, and saves. FromJson and Load return a sanitized list, or an
 * empty one when the file is missing, unreadable or malformed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    public sealed class RecentCourses
    {
        public const int CurrentVersion = 1;
        /// <summary>
        /// Upper bound on entries; PutFirst and Sanitize cut everything past this index, so the
        /// oldest go first.
        /// </summary>
        public const int Kept = 60;

        /// <summary>
        /// Shared by ToJson and FromJson; unknown members are ignored on reading and null holes or
        /// oneHole values are left out on writing.
        /// </summary>
        private static readonly JsonSerializerSettings s_json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        public int version = CurrentVersion;
        public List<RecentCourse> courses = new List<RecentCourse>();

        [JsonIgnore]
        public RecentCourse Latest => courses.Count > 0 ? courses[0] : null;

        public RecentCourse Find(string courseName)
        {
            if (string.IsNullOrWhiteSpace(courseName)) return null;
            // Matching on file names means two names that FileNameFor maps to the same file,
            // ignoring case, find the same entry.
            var file = CourseStore.FileNameFor(courseName);
            return courses.Find(entry => string.Equals(
                CourseStore.FileNameFor(entry.name), file, StringComparison.OrdinalIgnoreCase));
        }

        public DateTime? LastPlayed(string courseName)
        {
            var found = Find(courseName);
            return found == null ? (DateTime?)null : found.playedUtc;
        }

        public void Played(string courseName, DateTime utc)
            => PutFirst(courseName, utc, Find(courseName)?.holes, Find(courseName)?.oneHole);

        public void Played(string courseName, DateTime utc, RoundHoles holes)
        {
            var found = Find(courseName);
            // A practice round stores First plus one, for example 5 for First 4, and OneHoleFor
            // subtracts it back; other rounds carry over any stored single hole.
            var restore = holes.IsPractice ? (int?)(holes.First + 1)
                : (found == null ? (int?)null : found.oneHole);
            PutFirst(courseName, utc,
                holes.IsWholeCourse || holes.CourseHoles <= 0 ? null : holes.Word, restore);
        }

        private void PutFirst(string courseName, DateTime utc, string holes, int? oneHole)
        {
            if (string.IsNullOrWhiteSpace(courseName)) return;

            // Removing the earlier entry first keeps one entry per course; the new entry takes the
            // trimmed name.
            var found = Find(courseName);
            if (found != null) courses.Remove(found);

            courses.Insert(0, new RecentCourse
            {
                name = courseName.Trim(),
                playedUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc),
                holes = holes,
                oneHole = oneHole,
            });

            // For example, 61 entries become 60, dropping the oldest.
            if (courses.Count > Kept) courses.RemoveRange(Kept, courses.Count - Kept);
        }

        public RoundHoles HolesFor(string courseName, int holeCount)
        {
            var found = Find(courseName);
            return RoundHoles.Parse(found == null ? null : found.holes, holeCount);
        }

        public int OneHoleFor(string courseName, int holeCount)
        {
            var found = Find(courseName);
            // Stored value is 1-based; -1 when absent or out of range, so stored 19 with holeCount
            // 18 gives -1.
            var hole = found != null && found.oneHole.HasValue ? found.oneHole.Value - 1 : -1;
            return hole >= 0 && hole < holeCount ? hole : -1;
        }

        public static bool Record(string path, string courseName, RoundHoles holes, DateTime utc)
        {
            if (string.IsNullOrWhiteSpace(courseName)) return false;
            var recent = Load(path);
            recent.Played(courseName, utc, holes);
            return recent.Save(path);
        }

        public void Sanitize()
        {
            courses = courses ?? new List<RecentCourse>();
            // Nulls and blank names go first so the steps below can read entry.name.
            courses.RemoveAll(entry => entry == null || string.IsNullOrWhiteSpace(entry.name));

            foreach (var entry in courses)
            {
                if (entry.holes != null)
                {
                    RoundHolesKind kind;
                    int count;
                    if (!RoundHoles.TryParse(entry.holes, out kind, out count)
                        || kind == RoundHolesKind.All)
                        entry.holes = null;
                }
                // Single holes outside 1..36 are dropped.
                if (entry.oneHole.HasValue && (entry.oneHole.Value < 1 || entry.oneHole.Value > 36))
                    entry.oneHole = null;
            }

            // Newest first, so the duplicate removal below keeps each course's most recent entry.
            courses.Sort((a, b) => b.playedUtc.CompareTo(a.playedUtc));

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            courses.RemoveAll(entry => !seen.Add(CourseStore.FileNameFor(entry.name)));

            if (courses.Count > Kept) courses.RemoveRange(Kept, courses.Count - Kept);
            version = CurrentVersion;
        }

        public string ToJson() => JsonConvert.SerializeObject(this, s_json);

        public static RecentCourses FromJson(string json)
        {
            RecentCourses recent = null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                // Malformed JSON, or the literal null, leaves recent null and an empty list is
                // used below.
                try { recent = JsonConvert.DeserializeObject<RecentCourses>(json, s_json); }
                catch (JsonException) { recent = null; }
            }
            recent = recent ?? new RecentCourses();
            recent.Sanitize();
            return recent;
        }

        public static RecentCourses Load(string path)
        {
            try
            {
                string json = !string.IsNullOrEmpty(path) && File.Exists(path)
                    ? File.ReadAllText(path) : null;
                return FromJson(json);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return new RecentCourses();
            }
        }

        public bool Save(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // The full text goes to a side file first and only then replaces or becomes the
                // target.
                var temp = path + ".tmp";
                File.WriteAllText(temp, ToJson());
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // I/O and permission failures are logged and reported as false.
                GolfLog.Warn("Courses", "The record of courses played could not be saved: " + e.Message);
                return false;
            }
        }
    }
}
