using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Saves a finished import or rebuild into the courses folder.
    ///
    /// Before a course file is overwritten, the course as it was is copied beside it as a backup
    /// file. The source data an import brought is cached beside the course, so the course can be
    /// rebuilt from the map data later without downloading it again.
    /// </summary>
    public static class ImportKeeper
    {
        /// <summary>Shown once a backup has been written beside a course.</summary>
        public const string BackupNote = "The course as it was before is kept as a backup file.";

        /// <summary>Shown with the backup when area outlines of the earlier course are not in the new one.</summary>
        public const string OutlinesNote = "Outlines that differ from the map were not carried over. The course as it was before is kept as a backup file.";

        /// <summary>Shown when the name is taken by a different course, so the backup is not mistaken for just another re-import.</summary>
        public const string OtherCourseNote = "Another course had this name. It is kept as a backup file.";

        /// <summary>Shown when a rebuild brought back exactly the course that was saved, so the player is not left wondering whether it worked.</summary>
        public const string SameAsSavedNote = "The rebuilt course is the same as the saved one, so nothing changed.";

        /// <summary>
        /// Shown when source data could not be written beside a course. The course itself is
        /// saved all the same, so it plays; only a later rebuild needs a download.
        /// </summary>
        public const string NoCacheNote = "The map data could not be kept, so this course cannot be rebuilt without a download.";

        /// <summary>
        /// Saves every course of an import into the courses folder.
        ///
        /// A course with no holes is skipped. Each course already in the folder under the same
        /// file name is copied aside as a backup file before it is overwritten. When it is the
        /// same course from the same source, the player's work on it is carried into the new copy
        /// first - see <see cref="ImportMerge.Carry"/>. The import's source data is cached beside
        /// each saved course.
        /// </summary>
        public static KeptCourses KeepImport(string folder, ImportResult result, DateTime now)
        {
            if (string.IsNullOrEmpty(folder)) throw new ArgumentException("A folder is required.", "folder");
            if (result == null) throw new ArgumentNullException("result");

            var kept = new KeptCourses();
            // Blank notes from the import are dropped here; later notes go through AddOnce, which
            // also skips blanks and repeats.
            kept.WorkNotes.AddRange(result.Notes.Where(note => !string.IsNullOrWhiteSpace(note)));

            // Set by any course whose source data failed to write, so the cache note is added once
            // after the loop however many courses failed.
            bool unkept = false;
            foreach (var course in result.Courses)
            {
                if (course == null) continue;
                // Sanitize runs before the hole count is checked, so the emptiness test sees the
                // course as it would be saved.
                course.Sanitize();
                if (course.holes.Count == 0) continue; // a course with no holes is not saved

                string path = Path.Combine(folder, CourseStore.FileNameFor(course.name));
                // Read before the existence check: a file that exists but cannot be parsed gives
                // null here, and SameCourse then treats it as another course rather than a
                // re-import.
                CourseSpec previous = Read(path);

                if (File.Exists(path))
                {
                    // A different course under the same file name still gets a backup, but none of
                    // its work is carried into the new one.
                    bool sameCourse = ImportMerge.SameCourse(previous, course);
                    // The same course carries the player's work in, then is saved over its own
                    // earlier copy - the old copy stays behind as the backup.
                    if (sameCourse) AddOnce(kept.Notes, ImportMerge.Carry(previous, course, ImportMerge.RoundsOf(course, result.Courses)));
                    // The backup is copied before CourseStore.Save below overwrites the file;
                    // swapping these two steps would back up the new course instead of the old.
                    kept.Backups.Add(Backup(path, "reimport", now));
                    // The note chosen depends on order: another course outranks lost outlines,
                    // which outranks the plain backup note.
                    AddOnce(kept.Notes, !sameCourse ? OtherCourseNote
                        : OutlinesDiffer(previous, course) ? OutlinesNote
                        : BackupNote);
                }

                CourseStore.Save(folder, course);
                kept.Courses.Add(course);
                kept.Files.Add(path);

                // A course that cannot be rebuilt without a download is still a course, so a
                // failed write of its source data costs this save nothing else.
                if (result.Sources != null)
                {
                    // Every course of the import gets the whole of result.Sources, not only the
                    // part that made it.
                    try { SourceCache.Save(new DiskSourceFolder(SourceCache.FolderFor(path)), result.Sources); }
                    catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
                    {
                        unkept = true;
                        GolfLog.Warn("Courses", "The map data of " + course.name + " could not be kept: " + failure.Message);
                    }
                }
            }
            // Added without AddOnce, once per call, after all the courses are saved.
            if (unkept) kept.Notes.Add(NoCacheNote);
            return kept;
        }

        /// <summary>
        /// Saves a course rebuilt from the cached map data over the course the player was flying.
        ///
        /// The rebuilt course keeps the saved name and gets the player's work carried into it.
        /// When it is the same as the saved course nothing is written; otherwise the saved file is
        /// copied aside as a backup before it is overwritten.
        /// </summary>
        public static KeptCourses KeepRebuild(string folder, CourseSpec previous, ImportResult rebuilt, DateTime now)
        {
            if (string.IsNullOrEmpty(folder)) throw new ArgumentException("A folder is required.", "folder");
            if (previous == null) throw new ArgumentNullException("previous");
            if (rebuilt == null) throw new ArgumentNullException("rebuilt");

            // Match throws nothing; a null here means the cached data no longer yields a course
            // that can be told apart, and the player is asked to import again.
            CourseSpec course = Match(previous, rebuilt.Courses);
            if (course == null)
                throw new CourseImportException(
                    "The saved map data no longer makes this course. Import the course again to refresh it.", null);

            var kept = new KeptCourses();
            kept.WorkNotes.AddRange(rebuilt.Notes.Where(note => !string.IsNullOrWhiteSpace(note)));

            // The name the player saved the course under is kept; the map does not rename it.
            course.name = previous.name;
            // Sanitize runs after the rename so the saved name is cleaned the same way an import's
            // would be.
            course.Sanitize();

            // Carry changes course in place before the Same check below, so a rebuild counts as
            // unchanged only once the player's work has been carried in.
            System.Collections.Generic.List<string> notes = ImportMerge.Carry(previous, course, ImportMerge.RoundsOf(course, rebuilt.Courses));

            // The path comes from the saved name, so a course the map renamed is still written
            // over the file the player was flying.
            string path = Path.Combine(folder, CourseStore.FileNameFor(previous.name));
            kept.Courses.Add(course);
            kept.Files.Add(path);

            // A rebuild that changes nothing writes nothing, so no backup is made for it.
            if (CourseStore.Same(previous, course))
            {
                // Nothing is written or backed up on this path; the notes from Carry are left out,
                // and only SameAsSavedNote is shown.
                kept.Changed = false;
                kept.Notes.Add(SameAsSavedNote);
                return kept;
            }

            AddOnce(kept.Notes, notes);
            // The file may be gone from disk by now; then the course is saved without a backup.
            if (File.Exists(path))
            {
                kept.Backups.Add(Backup(path, "rebuild", now));
                kept.Notes.Add(OutlinesDiffer(previous, course) ? OutlinesNote : BackupNote);
            }
            CourseStore.Save(folder, course);
            return kept;
        }

        /// <summary>
        /// Merges newer source data into the cache that is already beside a course. A cache that
        /// cannot be read is left as it is.
        /// </summary>
        public static void AddToSources(string sourceFolder, ImportSources newer)
        {
            // An empty or missing addition returns before the cache is touched, so nothing is read
            // or rewritten for nothing.
            if (string.IsNullOrEmpty(sourceFolder) || newer == null || newer.Count == 0) return;

            var folder = new DiskSourceFolder(sourceFolder);
            ImportSources cached = SourceCache.Load(folder);
            // A cache that cannot be read is left as it is rather than replaced by the newer part
            // alone.
            if (cached == null) return; // a cache that cannot be read is not grown: there is nothing safe to merge into

            cached.Merge(newer);
            SourceCache.Save(folder, cached);
        }

        /// <summary>
        /// The source cache kept beside a course, if one can be found.
        ///
        /// The usual spot is the <c>.source</c> folder named after the course. Otherwise it is the
        /// first other <c>.source</c> folder in the courses folder whose cached answer is for the
        /// same source and the same course.
        /// </summary>
        public static string SourceFolderOf(string folder, CourseSpec course)
        {
            if (string.IsNullOrEmpty(folder) || course == null || course.survey == null) return null;
            // A course with a downloadedFrom value, or no source id, has no source cache and is
            // not searched for.
            if (course.downloadedFrom != null || string.IsNullOrEmpty(course.survey.sourceId)) return null;

            string beside = SourceCache.FolderFor(folder, course);
            if (IsFor(beside, course.survey)) return beside;

            if (!Directory.Exists(folder)) return null;
            string[] candidates;
            try { candidates = Directory.GetDirectories(folder, "*.source"); }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException) { return null; }
            // The folders are sorted so that the first match is the same whatever order the file
            // system lists them in.
            Array.Sort(candidates, StringComparer.OrdinalIgnoreCase);
            return candidates.FirstOrDefault(delegate(string other)
            {
                // The usual folder was already checked above and is skipped here.
                return !string.Equals(other, beside, StringComparison.OrdinalIgnoreCase) && IsFor(other, course.survey);
            });
        }

        /// <summary>
        /// When the cached sources were downloaded, as recorded at the head of the cache, or
        /// nothing when that is not known.
        /// </summary>
        public static DateTime? DownloadedOn(string sourceFolder)
        {
            if (string.IsNullOrEmpty(sourceFolder)) return null;
            DateTime when;
            CourseSearchResult ignored;
            // A head that reads but holds the default date counts as unknown, not as the year 1.
            return SourceCache.TryReadHead(new DiskSourceFolder(sourceFolder), out ignored, out when)
                && when != default(DateTime)
                    ? (DateTime?)when
                    : null;
        }

        /// <summary>
        /// The course in a rebuild's answer that is the one the player was flying.
        ///
        /// Only courses with a survey and holes are considered. The one saved under the same file
        /// name wins; failing that, the one whose first hole has the same number and line; failing
        /// that, the only course in the answer. Where it is ambiguous, nothing is guessed.
        /// </summary>
        public static CourseSpec Match(CourseSpec previous, IList<CourseSpec> rebuilt)
        {
            // Only courses with a survey and at least one hole are candidates; the rest are
            // dropped before any test.
            if (previous == null || rebuilt == null) return null;

            var around = rebuilt.Where(delegate(CourseSpec course)
            {
                return course != null && course.survey != null && course.holes.Count > 0;
            }).ToList();

            CourseSpec namedAlike = around.FirstOrDefault(
                delegate(CourseSpec course) { return string.Equals(CourseStore.FileNameFor(course.name), CourseStore.FileNameFor(previous.name), StringComparison.OrdinalIgnoreCase); });
            // File names are compared, not raw names, so names that save to the same file count as
            // alike.
            if (namedAlike != null) return namedAlike;

            // Renamed, but still the course that was played: the course with the same first hole.
            SurveyHole first = previous.survey != null && previous.survey.holes.Count > 0 ? previous.survey.holes[0] : null;
            if (first != null)
            {
                CourseSpec byHole = around.FirstOrDefault(delegate(CourseSpec course)
                {
                    // The number and the exact line of the first hole must both match; the first
                    // such course wins.
                    return course.survey.holes.Count > 0 && course.survey.holes[0] != null
                        && course.survey.holes[0].number == first.number
                        && string.Equals(course.survey.holes[0].line, first.line, StringComparison.Ordinal);
                });
                if (byHole != null) return byHole;
            }

            // With no name or hole match, a single candidate is taken; two or more give null
            // rather than a guess.
            return around.Count == 1 ? around[0] : null;
        }

        /// <summary>Where a backup of <paramref name="coursePath"/> written now would be kept.</summary>
        public static string BackupPath(string coursePath, string why, DateTime now)
        {
            // The date has only the day in it, in the invariant culture; for example a re-import
            // on 5 March 2024 of "Oak.json" goes to "Oak.json.before-reimport-20240305.bak".
            return coursePath + ".before-" + why + "-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".bak";
        }

        private static string Backup(string path, string why, DateTime now)
        {
            string keep = BackupPath(path, why, now);
            // An existing backup of the same day is never overwritten, so it keeps the course as
            // it stood before that day's first save.
            if (!File.Exists(keep)) File.Copy(path, keep, false); // several saves in one day keep the first bytes of the day
            return keep;
        }

        /// <summary>The course as it is on disk now, or nothing when there is nothing or nothing legible.</summary>
        public static CourseSpec Read(string path)
        {
            try
            {
                // Files that are missing, unreadable or not valid JSON all give null; other
                // failures are still thrown.
                return File.Exists(path) ? CourseStore.FromJson(File.ReadAllText(path)) : null;
            }
            catch (Exception failure) when (failure is JsonException || failure is IOException || failure is UnauthorizedAccessException)
            {
                return null; // an unreadable file counts as no course
            }
        }

        /// <summary>Whether the earlier course has area outlines, other than water, that the fresh copy no longer has.</summary>
        public static bool OutlinesDiffer(CourseSpec previous, CourseSpec fresh)
        {
            if (previous == null || previous.survey == null || fresh == null || fresh.survey == null) return false;
            // Areas are keyed by kind and exact outline text, so an outline moved even slightly
            // counts as missing.
            var now = new HashSet<string>(StringComparer.Ordinal);
            foreach (SurveyArea area in fresh.survey.areas)
                if (area != null) now.Add(((int)area.kind) + ":" + area.outline);
            // Water areas are left out of the comparison.
            return previous.survey.areas.Any(area => area != null && area.kind != SurveyAreaKind.Water && !now.Contains(((int)area.kind) + ":" + area.outline));
        }

        private static bool IsFor(string sourceFolder, CourseSurvey survey)
        {
            CourseSearchResult answered;
            DateTime bought;
            // A cache counts as this course's only when both the source reference and the course
            // selector match its head.
            return SourceCache.TryReadHead(new DiskSourceFolder(sourceFolder), out answered, out bought)
                && string.Equals(answered.Reference, survey.sourceId, StringComparison.Ordinal)
                && CourseSelector.Same(answered.Selector, survey.sourceCourse);
        }

        private static void AddOnce(List<string> notes, IEnumerable<string> more)
        {
            // Ordinal Contains keeps every note once in the order it first came.
            foreach (string note in more)
                if (!string.IsNullOrWhiteSpace(note) && !notes.Contains(note)) notes.Add(note);
        }

        private static void AddOnce(List<string> notes, string note)
        {
            AddOnce(notes, new[] { note });
        }
    }
}
