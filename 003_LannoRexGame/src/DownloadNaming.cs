using System;
using System.Collections.Generic;
using System.IO;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The name a download gets, its Courses-folder file name, and whether that name is
    /// already a file of this course that the download rewrites in place.
    /// </summary>
    public readonly struct DownloadName
    {
        public DownloadName(string name, bool updatesInPlace)
        {
            // Name and FileName always agree, since the file name is derived from the name here.
            Name = name;
            FileName = CourseStore.FileNameFor(name);
            UpdatesInPlace = updatesInPlace;
        }

        public string Name { get; }
        public string FileName { get; }
        public bool UpdatesInPlace { get; }
    }

    /// <summary>
    /// What a downloaded course is called on this device, and what its file is named —
    /// deterministic, and free of any portal or Unity dependency.
    ///
    /// The published name is tried first; a name taken by another local file or by a
    /// built-in course gets a publisher suffix (or " (cloud)"), then a counter, until no
    /// local file holds it.
    /// </summary>
    public static class DownloadNaming
    {
        /// <summary>A name is never longer than this.</summary>
        public const int MaxNameLength = 40;

        /// <summary>A publisher name inside a suffix stops at this length, before the whole name truncates.</summary>
        public const int MaxPublisherLength = 20;

        public const string FallbackName = "Downloaded Course";

        /// <summary>
        /// Choose a name whose file rewrites no other file.  A file already linked to this
        /// course may be reused, and is then updated in place.
        /// </summary>
        /// <param name="localFiles">The course files already on this device.</param>
        /// <param name="filesLinkedToThisCourse">Every linked local file name for this course.</param>
        /// <param name="builtInNames">Built-in course names — a download can never be one of them.</param>
        public static DownloadName Choose(string publishedName, string publisher, bool yours,
            IEnumerable<string> localFiles, IEnumerable<string> filesLinkedToThisCourse, IEnumerable<string> builtInNames)
        {
            // Names are compared case-blind as file names, so "Links.course.json" and
            // "links.course.json" are one file.
            var taken = FileSet(localFiles);
            var linked = FileSet(filesLinkedToThisCourse);
            var builtIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (builtInNames != null)
            {
                foreach (var name in builtInNames)
                {
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // Built-ins are held as file names, so a download whose file would clash
                        // with a built-in's is refused even when the names differ.
                        builtIn.Add(CourseStore.FileNameFor(name));
                    }
                }
            }

            var stem = Collapse(publishedName);
            if (stem.Length == 0)
            {
                // A name that is only whitespace or empty after Plain gets a fixed name instead of
                // an empty file name.
                stem = FallbackName;
            }

            // The published name itself, when nothing else holds it.
            if (TryName(Fit(stem, string.Empty), taken, linked, builtIn, out var first))
            {
                return first;
            }

            // The suffix marks a name another file, or a built-in, already holds.
            var suffix = yours || string.IsNullOrWhiteSpace(publisher)
                ? " (cloud)"
                : " (" + Cut(Collapse(publisher), MaxPublisherLength) + ")";

            // Bounded by how many names could be taken, so a free one is always among them.
            var candidates = taken.Count + builtIn.Count + 1;
            for (var attempt = 1; attempt <= candidates; attempt++)
            {
                // The first try is "Name (Pub)", then "Name (Pub) 2", "Name (Pub) 3", and so on.
                var tried = Fit(stem, attempt == 1 ? suffix : suffix + " " + attempt);
                if (TryName(tried, taken, linked, builtIn, out var chosen))
                {
                    return chosen;
                }
            }

            // Reached only if every try was refused; the next counter is returned unchecked.
            return new DownloadName(Fit(stem, suffix + " " + (candidates + 1)), updatesInPlace: false);
        }

        /// <summary>
        /// Whether <paramref name="name"/> is allowed: never a built-in; a file linked to this
        /// course is reused (in place when it exists); any other existing file is refused.
        /// </summary>
        private static bool TryName(string name, HashSet<string> taken, HashSet<string> linked, HashSet<string> builtIn, out DownloadName chosen)
        {
            var file = CourseStore.FileNameFor(name);
            chosen = default(DownloadName);

            if (builtIn.Contains(file))
            {
                return false;
            }

            // A linked file is accepted even when it exists; that is the only way an existing file
            // is reused.
            if (linked.Contains(file))
            {
                chosen = new DownloadName(name, updatesInPlace: taken.Contains(file));
                return true;
            }

            if (taken.Contains(file))
            {
                return false;
            }

            chosen = new DownloadName(name, updatesInPlace: false);
            return true;
        }

        /// <summary>
        /// <paramref name="stem"/> with <paramref name="suffix"/> on the end, the stem cut down
        /// where the result would pass <see cref="MaxNameLength"/>.
        /// </summary>
        private static string Fit(string stem, string suffix)
        {
            // At least one stem character stays even if the suffix alone reaches 40, so the name
            // may then run past the limit.
            var room = Math.Max(1, MaxNameLength - suffix.Length);
            return Cut(stem, room) + suffix;
        }

        /// <summary>
        /// <paramref name="text"/> cut to at most <paramref name="length"/> characters, never
        /// severing a surrogate pair, with trailing spaces and dashes dropped unless that leaves
        /// nothing.
        /// </summary>
        private static string Cut(string text, int length)
        {
            if (text.Length <= length)
            {
                return text;
            }

            // If the cut would leave a lone high surrogate, one character fewer is kept.
            var cut = char.IsHighSurrogate(text[length - 1]) ? length - 1 : length;
            var trimmed = text.Substring(0, cut).TrimEnd(' ', '-');
            // "Pine ---" cut to 8 becomes "Pine"; if trimming leaves nothing, the untrimmed cut is
            // kept.
            return trimmed.Length == 0 ? text.Substring(0, cut) : trimmed;
        }

        private static string Collapse(string text)
        {
            // Runs of any whitespace collapse to single spaces, with ends trimmed.
            return string.Join(" ", CourseDownload.Plain(text).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        private static HashSet<string> FileSet(IEnumerable<string> files)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (files == null)
            {
                return set;
            }

            foreach (var file in files)
            {
                if (!string.IsNullOrWhiteSpace(file))
                {
                    // Paths are reduced to their file names, so a full path and a bare name count
                    // as one file.
                    set.Add(Path.GetFileName(file.Trim()));
                }
            }

            return set;
        }
    }
}
