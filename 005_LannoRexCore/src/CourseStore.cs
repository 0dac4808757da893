/*
 * Holds what course files and folders yield, keeps per-path summaries that stay valid only while a
 * file's size and last-write time are unchanged, and compares course names by their meaningful
 * words. CourseSummaryCache hands back a summary only when Matches agrees on both values, so a
 * caller re-reads any file whose size or write time has moved. CourseSelector splits names into
 * lowercase letter-and-digit words, drops filler words, and builds keys from what remains. This
 * lets names that differ only in punctuation, case or filler compare equal.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LannoRex.Core
{
    /// <summary>What a course file holds, read without building the world it describes.</summary>
    public sealed class CourseFileSummary
    {
        public string FilePath { get; set; } = String.Empty;
        public string FileName { get; set; } = String.Empty;
        public int Version { get; set; } = 1;
        public string Name { get; set; } = String.Empty;

        public int Seed { get; set; } = 1;
        public string Address { get; set; } = String.Empty;

        public string Attribution { get; set; } = String.Empty;
        public CourseStyle Style { get; set; }
        public CourseDownload DownloadedFrom { get; set; }
        public string SourceId { get; set; } = String.Empty;
        public string SourceCourse { get; set; } = String.Empty;

        public int HoleCount { get; set; }
        public int Par { get; set; }
        public double LengthMeters { get; set; }
        public bool IsSurveyed { get; set; }

        public long Bytes { get; set; }
        public DateTime WrittenUtc { get; set; }

        /// <summary>
        /// Both values must be equal. A file rewritten to the same size with a new write time no
        /// longer matches, and neither does one with the old time but a new size.
        /// </summary>
        public bool Matches(long bytes, DateTime writtenUtc) { return Bytes == bytes && WrittenUtc == writtenUtc; }
    }

    public sealed class CourseFileProblem
    {
        public CourseFileProblem(string filePath, CourseFileProblemKind kind, string reason)
        {
            // Null path and reason become empty strings, so FileName, Reason and Stem never start
            // from null.
            FilePath = filePath ?? String.Empty;
            FileName = Path.GetFileName(FilePath);
            Kind = kind;
            Reason = reason ?? String.Empty;
        }
        public string FilePath { get; private set; }
        public string FileName { get; private set; }
        public CourseFileProblemKind Kind { get; private set; }
        public string Reason { get; private set; }
        public string Stem { get { return CourseStore.StemOf(FileName); } }
    }

    /// <summary>Every course in a folder, summarised, and the files that could not be read.</summary>
    public sealed class CourseFolderScan
    {
        public List<CourseFileSummary> Courses { get; } = new List<CourseFileSummary>();
        public List<CourseFileProblem> Problems { get; } = new List<CourseFileProblem>();
    }

    /// <summary>A folder's course specs and the files that could not be read.</summary>
    public sealed class CourseFolderLoad
    {
        public List<CourseSpec> Courses { get; } = new List<CourseSpec>();
        public List<CourseFileProblem> Problems { get; } = new List<CourseFileProblem>();
    }

    /// <summary>Last-known course summaries, keyed by path and (size, last-write).</summary>
    public sealed class CourseSummaryCache
    {
        /// <summary>
        /// Read under the same lock as every other access to the dictionary.
        /// </summary>
        public int Count { get { lock (_gate) { return _byPath.Count; } } }

        public CourseFileSummary Find(string path, long bytes, DateTime writtenUtc)
        {
            if (String.IsNullOrEmpty(path)) { return null; }
            lock (_gate)
            {
                CourseFileSummary summary;
                // A path whose stored size or write time is stale gives null, just as a missing
                // path does. The stale summary stays until Remember replaces it or Forget drops
                // it.
                return _byPath.TryGetValue(path, out summary) && summary.Matches(bytes, writtenUtc) ? summary : null;
            }
        }

        public void Remember(CourseFileSummary summary)
        {
            if (summary == null || String.IsNullOrEmpty(summary.FilePath)) { return; }
            // The indexer replaces any earlier summary for the same path, so the last one
            // remembered wins.
            lock (_gate) { _byPath[summary.FilePath] = summary; }
        }

        public void Forget(string path)
        {
            if (String.IsNullOrEmpty(path)) { return; }
            lock (_gate) { _byPath.Remove(path); }
        }

        /// <summary>
        /// Paths compare ignoring case, so "Course" and "COURSE" share one entry.
        /// </summary>
        private readonly Dictionary<string, CourseFileSummary> _byPath =
            new Dictionary<string, CourseFileSummary>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();
    }

    /// <summary>Comparing course names by their words, with filler words left out.</summary>
    public static class CourseSelector
    {
        public const string UnnamedCourse = "Unnamed course";
        /// <summary>
        /// Compared ordinally, which works because Words lowercases each word before checking it
        /// here.
        /// </summary>
        private static readonly HashSet<string> s_filler =
            new HashSet<string>(StringComparer.Ordinal) { "the", "course", "courses", "no", "nr", "number", "hole", "holes", "golf", "links", "club", "of" };

        public static string Key(string name)
        {
            // "St Andrews No. 1" gives "st andrews 1" because "no" is filler, and "The Old Course"
            // gives just "old".
            return string.Join(" ", Words(name));
        }

        public static List<string> Words(string name)
        {
            List<string> words = new List<string>();
            if (String.IsNullOrEmpty(name)) { return words; }
            System.Text.StringBuilder word = new System.Text.StringBuilder();
            void Flush()
            {
                if (word.Length == 0) { return; }
                string text = word.ToString();
                word.Clear();
                if (!s_filler.Contains(text)) { words.Add(text); }
            }
            foreach (char c in name)
            {
                // Letters and digits are kept in lowercase, and any other character ends the
                // current word. "O'Brien's" therefore gives the single word "obriens".
                if (char.IsLetterOrDigit(c)) { word.Append(char.ToLowerInvariant(c)); continue; }
                switch (c)                         // a possessive's mark folds away without ending the word
                {
                    case '\'': case '’': continue;
                }
                Flush();
            }
            Flush();
            return words;
        }

        public static bool Same(string a, string b)
        {
            // Two names made only of filler words both key to an empty string, so "The Golf Club"
            // and null count as the same.
            return string.Equals(Key(a), Key(b), StringComparison.Ordinal);
        }

        public static bool Covers(string wider, string narrower)
        {
            List<string> shorter = Words(narrower);
            // A narrower name with no meaningful words is never covered.
            if (shorter.Count == 0) { return false; }
            HashSet<string> haveWords = new HashSet<string>(Words(wider), StringComparer.Ordinal);
            // Order and repeats are ignored, so "The Old Course" covers "Old".
            foreach (string word in shorter) { if (!haveWords.Contains(word)) { return false; } }   // superset
            return true;
        }

        /// <summary>Whether a name's first word is "unnamed".</summary>
        public static bool IsUnnamed(string name)
        {
            List<string> words = Words(name);
            return words.Count > 0 && words[0] == "unnamed";
        }

        public static string Tidy(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) { return String.Empty; }
            // Runs of spaces, tabs and line breaks collapse to single spaces.
            string oneLine = string.Join(" ", name.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // Only leading '#' marks are dropped, and only the bare-number case below uses the
            // result.
            string digits = oneLine.TrimStart('#').Trim();       // a placing already reads as "No. 27"
            bool bare = digits.Length > 0 && digits.Length <= 3;
            foreach (char c in digits) { bare &= c >= '0' && c <= '9'; }
            // Up to three digits become a placing: "#027" gives "No. 27", and "000" trims to empty
            // and pads back to "No. 0". "1234" is too long and is returned unchanged.
            return bare ? "No. " + digits.TrimStart('0').PadLeft(1, '0') : oneLine;
        }
    }
}
