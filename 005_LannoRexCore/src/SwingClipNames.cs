using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LannoRex.Core
{
    // What lines the folder of recorded swings: where it lives, what a clip is called,
    // how many clips are kept, and which clips may be deleted to stay within that.
    //
    // No UI and no timer.
    public static class SwingClipNames
    {
        public const string FolderName = "SwingClips";
        public const string VideoExtension = ".avi";
        public const string InfoExtension = ".json";

        public const int KeepLast = 50;                  // the newest N clips, whatever their age

        // The root folder of recordings, inside the save folder.
        public static string Root(string saveFolder) =>
            Path.Combine(saveFolder ?? string.Empty, FolderName);

        /// <summary>
        /// A blank session id becomes "session"; any other id passes through Safe.
        /// </summary>
        public static string SessionFolder(string saveFolder, string sessionId) =>
            Path.Combine(Root(saveFolder), Safe(string.IsNullOrWhiteSpace(sessionId) ? "session" : sessionId));

        // A recording is unique per shot, so its name is the shot's.
        public static string ForShot(string localShotId) => Safe(localShotId);

        // For a shot without an id: named by the moment it was saved and its number.
        public static string ForUnrecordedShot(DateTime utc, int shotNumber) =>
            utc.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + "-s" + Math.Max(0, shotNumber).ToString(CultureInfo.InvariantCulture);

        // One clip is several files, one per angle: "<clip>-<angle>.avi", and one shared
        // "<clip>.json".
        public static string VideoFile(string sessionFolder, string clipName, SwingAngle angle) =>
            Path.Combine(sessionFolder, clipName + "-" + SwingAngles.FileTag(angle) + VideoExtension);

        /// <summary>
        /// One info file is shared by every angle of the clip.
        /// </summary>
        public static string InfoFile(string sessionFolder, string clipName) =>
            Path.Combine(sessionFolder, clipName + InfoExtension);

        // The clip a file belongs to, or null for a file the recorder did not write.
        //   "<clip>.json"               -> "<clip>"
        //   "<clip>-faceon.avi"         -> "<clip>"
        // A video without one of this program's angle tags is not the recorder's.
        public static string ClipOf(string fileName)
        {
            // The extension checks ignore case, so "X-FACEON.AVI" is matched as well.
            if (string.IsNullOrEmpty(fileName)) return null;
            var name = Path.GetFileName(fileName);
            // Any .json file counts as a clip's info, with no tag needed.
            if (name.EndsWith(InfoExtension, StringComparison.OrdinalIgnoreCase))
                return name.Substring(0, name.Length - InfoExtension.Length);
            if (!name.EndsWith(VideoExtension, StringComparison.OrdinalIgnoreCase)) return null;
            var stem = name.Substring(0, name.Length - VideoExtension.Length);
            foreach (var angle in SwingAngles.All)
            {
                var tag = "-" + SwingAngles.FileTag(angle);
                // The tag needs a leading '-', so a stem that only ends in the tag's letters is
                // not matched.
                if (stem.EndsWith(tag, StringComparison.OrdinalIgnoreCase))
                    return stem.Substring(0, stem.Length - tag.Length);
            }
            return null;
        }

        // Which files to delete so that at most `keepLast` clips are left, counting the
        // newest first and a clip's angles as one clip. Pure, so the rule is tested
        // without a disk. `files` is path + last-write time, UTC.
        public static List<string> ToPrune(IEnumerable<KeyValuePair<string, DateTime>> files,
                                           SwingClipKeep keep,
                                           int keepLast = KeepLast)
        {
            var doomed = new List<string>();
            // Keep-all deletes nothing and skips grouping altogether.
            if (files == null || keep == SwingClipKeep.All) return doomed;

            // A clip's age is its newest file's, so its angles go together.
            var clips = new Dictionary<string, List<KeyValuePair<string, DateTime>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var clip = ClipOf(file.Key);
                // Files this program did not name are never deleted.
                if (clip == null) continue;
                // The key includes the folder, so clips with the same name in two sessions are
                // counted and pruned apart.
                var key = Path.Combine(Path.GetDirectoryName(file.Key) ?? string.Empty, clip);
                List<KeyValuePair<string, DateTime>> list;
                if (!clips.TryGetValue(key, out list)) clips[key] = list = new List<KeyValuePair<string, DateTime>>();
                list.Add(file);
            }

            // Off keeps none at all; otherwise the newest `keepLast` are spared.
            var allowed = keep == SwingClipKeep.Off ? 0 : Math.Max(0, keepLast);
            // Newest first by the newest file in each clip. A tie is settled by the first path in
            // the group, so the order does not depend on the dictionary.
            foreach (var clip in clips.Values
                                      .OrderByDescending(list => list.Max(f => f.Value))
                                      .ThenByDescending(list => list[0].Key, StringComparer.Ordinal)
                                      .Skip(allowed))
                doomed.AddRange(clip.Select(f => f.Key));

            return doomed;
        }

        // Delete what the policy says must go, then any folder the deletions left empty.
        // Returns how many files were deleted.
        //
        // Untouchable failures are neither fatal nor retried: recording must keep working.
        public static int Prune(string saveFolder, SwingClipKeep keep, int keepLast = KeepLast)
        {
            var root = Root(saveFolder);
            if (keep == SwingClipKeep.All || !Directory.Exists(root)) return 0;

            var listed = new List<KeyValuePair<string, DateTime>>();
            // The listing itself is not guarded; an error from GetFiles reaches the caller.
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // A file that cannot be read is left out of the listing, so it is never pruned.
                try { listed.Add(new KeyValuePair<string, DateTime>(file, File.GetLastWriteTimeUtc(file))); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            var deleted = 0;
            foreach (var file in ToPrune(listed, keep, keepLast))
            {
                // The count holds only files actually deleted.
                try { File.Delete(file); deleted++; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            // Only the session folders directly under the root are checked, never the root itself.
            foreach (var folder in Directory.GetDirectories(root))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return deleted;
        }

        // A file-system-safe label that is still readable: letters, digits, '-' and '_'.
        public static string Safe(string name)
        {
            // Blank or whitespace becomes "clip", so a file name is never empty.
            if (string.IsNullOrWhiteSpace(name)) return "clip";
            var chars = name.Trim().ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                var ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                // Every other character becomes '_', one for one, so the length is kept until the
                // cut.
                if (!ok) chars[i] = '_';
            }
            var safe = new string(chars);
            // Cut to 64 characters; two long names sharing their first 64 map to the same name.
            return safe.Length > 64 ? safe.Substring(0, 64) : safe;
        }
    }
}
