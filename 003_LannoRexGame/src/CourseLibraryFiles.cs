/*
 * Works out where the save folder, the recent-courses record and each course's photo and map files
 * live, and keeps those files. Every path starts from SaveFolder, which is SaveFolderElsewhere
 * when that is set and Application.persistentDataPath otherwise. The photo and map of a course
 * share one stem taken from CourseStore's file naming. RecordPlayed loads the record, marks the
 * course as played at the current UTC time and saves it back. ForgetPictures deletes both
 * pictures, and WriteWhole writes picture bytes through a scratch file; all three log their
 * failures as warnings rather than throwing them.
 */
using System;
using System.IO;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    public static class CourseLibraryFiles
    {
        public const string RecentFileName = "recent-courses.json";
        public const string PicturesFolderName = "Pictures";
        public const string PhotoExtension = ".jpg";
        public const string MapExtension = ".map.png";

        /// <summary>
        /// A null or empty value makes SaveFolder fall back to Application.persistentDataPath; any
        /// other value replaces it for every path built below.
        /// </summary>
        public static string SaveFolderElsewhere { get; set; }

        // Release a redirect that has outlived its stage.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetSaveFolder() => SaveFolderElsewhere = null;

        public static string SaveFolder =>
            string.IsNullOrEmpty(SaveFolderElsewhere) ? Application.persistentDataPath : SaveFolderElsewhere;

        public static string RecentPath => Path.Combine(SaveFolder, RecentFileName);
        public static string PicturesFolder => Path.Combine(SaveFolder, PicturesFolderName);

        /// <summary>
        /// The course name goes through CourseStore's file naming and back to a stem, so the
        /// pictures take the base name that the course's own file gets.
        /// </summary>
        public static string Stem(string courseName) => CourseStore.StemOf(CourseStore.FileNameFor(courseName));

        /// <summary>
        /// A null folder counts as empty, which leaves just the file name, stem plus ".jpg".
        /// </summary>
        public static string PhotoPath(string picturesFolder, string courseName) =>
            Path.Combine(picturesFolder ?? string.Empty, Stem(courseName) + PhotoExtension);

        public static string MapPath(string picturesFolder, string courseName) =>
            Path.Combine(picturesFolder ?? string.Empty, Stem(courseName) + MapExtension);

        public static RecentCourses LoadRecent() => RecentCourses.Load(RecentPath);

        // A failure to keep the record is only logged.
        public static void RecordPlayed(string courseName)
        {
            // Blank names are ignored, so the record never gains an entry for them.
            if (string.IsNullOrWhiteSpace(courseName)) return;
            try
            {
                // The path is read once, so the load and the save use the same file even if
                // SaveFolderElsewhere changes in between.
                string path = RecentPath;
                RecentCourses recent = RecentCourses.Load(path);
                recent.Played(courseName, DateTime.UtcNow);
                recent.Save(path);
            }
            catch (Exception error)
            {
                GolfLog.Warn("Courses", "The record of courses played could not be kept: " + error.Message);
            }
        }

        // A picture that cannot be deleted is only logged.
        public static void ForgetPictures(string courseName)
        {
            if (string.IsNullOrWhiteSpace(courseName)) return;
            string folder = PicturesFolder;
            // Each file is deleted in its own try, so failing on the photo does not stop the map
            // from going.
            string[] files = { PhotoPath(folder, courseName), MapPath(folder, courseName) };
            foreach (string file in files)
            {
                try
                {
                    if (File.Exists(file)) File.Delete(file);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    GolfLog.Warn("Courses", "A picture of a deleted course was left at " + file + ": " + error.Message);
                }
            }
        }

        // A file is either the whole picture or none of it: the bytes go to a
        // scratch file first, which then replaces the target.
        public static bool WriteWhole(string path, byte[] bytes)
        {
            // Bad arguments return false without a log entry; an empty array is written as an
            // empty file.
            if (string.IsNullOrEmpty(path) || bytes == null) return false;
            // The GUID in "N" form gives each call its own scratch name beside the target, so two
            // writes to one path never share a scratch file.
            string scratch = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(scratch, bytes);
                // File.Move here does not overwrite, so an existing target is removed first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(scratch, path);
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                GolfLog.Warn("Courses", "A course picture could not be saved to " + path + ": " + error.Message);
                // The scratch file is removed on a best-effort basis; a failure here is swallowed
                // so that the call still returns false after the warning above.
                try { if (File.Exists(scratch)) File.Delete(scratch); }
                catch (Exception cleanup) when (cleanup is IOException || cleanup is UnauthorizedAccessException) { }
                return false;
            }
        }
    }
}
