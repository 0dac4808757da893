using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Game
{
    /// <summary>
    /// What this machine knows about a cloud course on disk: which published version it is,
    /// what its file hashes to, and whether the file still matches.  Kept beside the course
    /// files rather than inside them, so the course file itself stays bytes-only.
    /// </summary>
    public sealed class CourseCloudLink
    {
        /// <summary>
        /// Stored lower-case by Tidy and compared case-blind, so a hand-edited "Mine" still counts.
        /// </summary>
        public const string KindMine = "mine";
        public const string KindDownloaded = "downloaded";

        /// <summary>The Courses-folder file name this link describes — no path.</summary>
        public string file = string.Empty;

        /// <summary>
        /// Normalised (<see cref="CourseCloudLinks.NormalizeServer"/>) as written, and compared
        /// on that same normalisation.
        /// </summary>
        public string server = string.Empty;

        /// <summary>"mine" — this account can republish — or "downloaded".</summary>
        public string kind = KindMine;

        public string accountId = string.Empty;
        public string accountName = string.Empty;

        /// <summary>
        /// The course's cloud id, never its display name.  Two courses can share a name; they
        /// cannot share an id.
        /// </summary>
        public string courseId = string.Empty;

        /// <summary>The published name as of the last open, for labels that must survive the file.</summary>
        public string cloudName = string.Empty;

        /// <summary>The published version's fingerprint, stored lower-case.</summary>
        public string cloudSha256 = string.Empty;

        /// <summary>The file's own SHA-256 at open — the drift baseline, and also the "unchanged" test.</summary>
        public string localSha256 = string.Empty;

        /// <summary>
        /// Never negative once tidied; a negative value read or set becomes 0.
        /// </summary>
        public int revision;

        public DateTime linkedUtc;

        /// <summary>The rules version this file is written to; 0 when written before it was recorded.</summary>
        public int rules;

        /// <summary>
        /// Whether a round played under <paramref name="rulesVersion"/> measures the same
        /// course as this file does now: from rules 3 on, only a file at rules 3 or later does.
        /// </summary>
        public bool HoldsEverythingPlayedUnder(int rulesVersion)
        {
            // Rounds before rules 3 are measured the same by any file; from rules 3 on, a file
            // still at rules 0 to 2 does not hold them.
            return rulesVersion < 3 || rules >= 3;
        }

        [JsonIgnore]
        public bool IsMine => string.Equals(kind, KindMine, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsDownloaded => string.Equals(kind, KindDownloaded, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whether this link belongs to <paramref name="serverUrl"/> — normalised the same way
        /// on both sides, same scheme and host and port.
        /// </summary>
        public bool IsFor(string serverUrl)
        {
            var normalised = CourseCloudLinks.NormalizeServer(serverUrl);
            // An unparsable URL on either side never matches, not even another unparsable one.
            return normalised.Length > 0
                && string.Equals(normalised, CourseCloudLinks.NormalizeServer(server), StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether this is a "mine" link of <paramref name="account"/> — compared case-blind on
        /// the trimmed ids; an empty account matches nothing.
        /// </summary>
        public bool IsInCloudOf(string account)
        {
            return IsMine
                && !string.IsNullOrWhiteSpace(account)
                && !string.IsNullOrEmpty(accountId)
                && string.Equals(accountId.Trim(), account.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the file's current fingerprint is the one recorded at the last open — i.e.
        /// nobody has edited it since.
        /// </summary>
        public bool IsUnchanged(string fingerprint)
        {
            // An empty baseline is never unchanged, so a link saved without a fingerprint cannot
            // pass as an untouched cloud copy.
            return !string.IsNullOrEmpty(localSha256)
                && string.Equals(localSha256, fingerprint, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shallow copy; every field is a string or value type, so Set can tidy the copy without
        /// touching the caller's link.
        /// </summary>
        public CourseCloudLink Clone() => (CourseCloudLink)MemberwiseClone();
    }

    /// <summary>
    /// A versioned, crash-safe store of <see cref="CourseCloudLink"/> beside the course files,
    /// written through a temporary file and <c>File.Replace</c>.  One link per file name.
    /// </summary>
    public sealed class CourseCloudLinks
    {
        public const string FileName = "cloud-links.json";
        public const int CurrentVersion = 1;

        private const string LogCategory = "Cloud";

        /// <summary>
        /// One lock for every folder, so two saves in one process never interleave their
        /// read-modify-write.
        /// </summary>
        private static readonly object s_gate = new object();

        private static readonly JsonSerializerSettings s_jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        /// <summary>
        /// Returned for an empty folder; its links list is empty, and nothing here writes through
        /// it.
        /// </summary>
        public static readonly CourseCloudLinks None = new CourseCloudLinks(string.Empty, new List<CourseCloudLink>(), null);

        private readonly List<CourseCloudLink> _links;

        /// <summary>Where the links live — the Courses folder, beside the files they describe.</summary>
        public static string PathIn(string coursesFolder)
        {
            // An empty folder gives just the file name, which is relative to the working
            // directory.
            return Path.Combine(coursesFolder ?? string.Empty, FileName);
        }

        /// <summary>
        /// The value to compare and store for a server: an absolute URI with a host, scheme and
        /// host lower-cased, default port dropped, any other port kept.  Empty for anything else.
        /// </summary>
        public static string NormalizeServer(string url)
        {
            var value = (url ?? string.Empty).Trim();
            if (value.Length == 0 || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || string.IsNullOrEmpty(uri.Host))
            {
                // Relative URLs and hostless URIs such as file paths normalise to empty, and
                // nothing matches empty.
                return string.Empty;
            }

            // A default port spelt out names the same server as one left out.
            var normalised = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant()
                + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
            return normalised;
        }

        public string Folder { get; }

        public IReadOnlyList<CourseCloudLink> Links => _links;

        /// <summary>Null when the last save succeeded, else a short reason to show the player.</summary>
        public string SaveError { get; }

        private CourseCloudLinks(string folder, List<CourseCloudLink> links, string saveError)
        {
            Folder = folder ?? string.Empty;
            _links = links;
            SaveError = saveError;
        }

        /// <summary>
        /// The link for one file, only if it came from this server.  Null when there is none.
        /// </summary>
        public CourseCloudLink Find(string fileName, string serverUrl)
        {
            var link = FindAnyServer(fileName);
            return link != null && link.IsFor(serverUrl) ? link : null;
        }

        /// <summary>
        /// Find by a course name, through <c>CourseStore.FileNameFor</c>.  Same server filter as
        /// <see cref="Find"/>.
        /// </summary>
        public CourseCloudLink FindByName(string courseName, string serverUrl)
        {
            return Find(CourseStore.FileNameFor(courseName), serverUrl);
        }

        /// <summary>Find regardless of server.</summary>
        public CourseCloudLink FindAnyServer(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            var name = fileName.Trim();
            foreach (var link in _links)
            {
                if (SameFile(link.file, name))
                {
                    return link;
                }
            }

            return null;
        }

        /// <summary>
        /// Whether this file has a link whose recorded fingerprint still matches
        /// <paramref name="fingerprint"/>.
        /// </summary>
        public static bool HoldsCloudCopy(string coursesFolder, string fileName, string fingerprint)
        {
            var link = Load(coursesFolder).FindAnyServer(fileName);
            return link != null && link.IsUnchanged(fingerprint);
        }

        /// <summary>Every link for <paramref name="courseId"/> from <paramref name="serverUrl"/>.</summary>
        public IReadOnlyList<CourseCloudLink> LinkedTo(string courseId, string serverUrl)
        {
            var found = new List<CourseCloudLink>();
            if (string.IsNullOrWhiteSpace(courseId))
            {
                return found;
            }

            var normalised = NormalizeServer(serverUrl);
            if (normalised.Length == 0)
            {
                return found;
            }

            foreach (var link in _links)
            {
                // Each stored server is normalised again, so links written before normalisation
                // still match.
                if (string.Equals(link.courseId, courseId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(NormalizeServer(link.server), normalised, StringComparison.Ordinal))
                {
                    found.Add(link);
                }
            }

            return found;
        }

        /// <summary>Every link in the folder, pruned of links whose file is gone.</summary>
        public static CourseCloudLinks Load(string coursesFolder)
        {
            if (string.IsNullOrWhiteSpace(coursesFolder))
            {
                return None;
            }

            lock (s_gate)
            {
                var links = Read(coursesFolder, out _);
                // Load only prunes in memory; the file keeps stale links until the next change
                // writes it.
                return new CourseCloudLinks(coursesFolder, Prune(coursesFolder, links, keep: null), saveError: null);
            }
        }

        /// <summary>
        /// Record a link, replacing any existing one for the same file name, whatever server it
        /// came from.
        /// </summary>
        public static CourseCloudLinks Set(string coursesFolder, CourseCloudLink link)
        {
            if (string.IsNullOrWhiteSpace(coursesFolder))
            {
                throw new ArgumentException("The Courses folder is required.", nameof(coursesFolder));
            }
            if (link == null)
            {
                throw new ArgumentNullException(nameof(link));
            }

            // Tidied on a clone, so rejecting or normalising never changes the caller's link.
            var entry = Tidy(link.Clone());
            if (entry == null)
            {
                throw new ArgumentException(
                    "A link needs its course's file name (CourseStore.FileNameFor), not a path.",
                    nameof(link));
            }
            // A link with no time is stamped now; one carrying a time keeps it.
            if (entry.linkedUtc == default)
            {
                entry.linkedUtc = DateTime.UtcNow;
            }

            lock (s_gate)
            {
                var links = ReadForChange(coursesFolder, out var problem);
                // Matched on file name only, so a link for the same file from another server is
                // replaced too.
                links.RemoveAll(existing => SameFile(existing.file, entry.file));
                links.Add(entry);
                // The new entry is kept even if its course file does not exist yet, so a link can
                // be saved before its file is written.
                links = Prune(coursesFolder, links, keep: entry);
                // If the file could not be read, nothing is written and the read problem is
                // reported instead.
                return new CourseCloudLinks(coursesFolder, links, problem ?? Write(coursesFolder, links));
            }
        }

        /// <summary>
        /// Forget the link for this file — and, when <paramref name="courseId"/> is given, only
        /// if the link is for that course, so a stale caller cannot delete a newer link.
        /// </summary>
        public static CourseCloudLinks Remove(string coursesFolder, string fileName, string courseId = null)
        {
            if (string.IsNullOrWhiteSpace(coursesFolder) || string.IsNullOrWhiteSpace(fileName))
            {
                return Load(coursesFolder);
            }

            lock (s_gate)
            {
                var links = ReadForChange(coursesFolder, out var problem);
                var before = links.Count;
                // With a courseId, a link now pointing at another course survives, so a late
                // remove from an earlier download cannot drop a newer link.
                links.RemoveAll(existing => SameFile(existing.file, fileName.Trim())
                    && (courseId == null || string.Equals(existing.courseId, courseId.Trim(), StringComparison.OrdinalIgnoreCase)));
                links = Prune(coursesFolder, links, keep: null);
                if (problem != null)
                {
                    return new CourseCloudLinks(coursesFolder, links, problem);
                }

                // Written only when something was removed; links pruned for missing files alone do
                // not cause a write.
                return new CourseCloudLinks(coursesFolder, links, links.Count == before ? null : Write(coursesFolder, links));
            }
        }

        /// <summary>
        /// The links to build a write from.  An unreadable file would otherwise be rewritten
        /// without every other file's link, so it is re-read a few times first; still unreadable,
        /// the file stays as it is and the caller is told.
        /// </summary>
        private static List<CourseCloudLink> ReadForChange(string folder, out string problem)
        {
            const int MaxReads = 3;
            const int DelayMilliseconds = 50;

            for (var attempt = 0; ; attempt++)
            {
                var links = Read(folder, out var loaded);
                // Missing or corrupt counts as readable here: writing over it loses nothing worth
                // keeping.
                if (loaded != ReadOutcome.Unreadable)
                {
                    problem = null;
                    return links;
                }

                if (attempt + 1 >= MaxReads)
                {
                    problem = "The cloud links file could not be read, so it was left as it was.";
                    GolfLog.Warn(LogCategory, problem + " (" + PathIn(folder) + ")");
                    // The caller sees the problem and must not write these partial links.
                    return links;
                }

                // Three reads with 50 ms between them, about 100 ms in all, to ride out a file
                // briefly held by another process.
                Thread.Sleep(DelayMilliseconds);
            }
        }

        private static List<CourseCloudLink> Read(string folder, out ReadOutcome outcome)
        {
            var found = new List<CourseCloudLink>();
            var path = PathIn(folder);
            string text;
            try
            {
                if (!File.Exists(path))
                {
                    outcome = ReadOutcome.Missing;
                    return found;
                }
                text = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "Could not read " + path + ": " + ex.Message);
                outcome = ReadOutcome.Unreadable;
                return found;
            }

            LinksFile document;
            try
            {
                document = JsonConvert.DeserializeObject<LinksFile>(text, s_jsonSettings);
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException)
            {
                GolfLog.Warn(LogCategory, "Ignored " + path + ", which is not a links file: " + ex.Message);
                outcome = ReadOutcome.Corrupt;
                return found;
            }

            // JSON "null" deserialises to null and counts as corrupt, so it may be overwritten.
            outcome = document == null ? ReadOutcome.Corrupt : ReadOutcome.Read;
            if (document?.links == null)
            {
                return found;
            }

            foreach (var incoming in document.links)
            {
                var entry = Tidy(incoming);
                if (entry == null)
                {
                    continue;
                }

                // Case-blind, the same as writing: a hand-edited file must not hold one file
                // name twice just because two cases were in it.
                found.RemoveAll(existing => SameFile(existing.file, entry.file));
                found.Add(entry);
            }

            return found;
        }

        private static string Write(string folder, List<CourseCloudLink> links)
        {
            var path = PathIn(folder);
            var temporary = path + ".tmp";
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(temporary, JsonConvert.SerializeObject(
                    new LinksFile { links = links }, s_jsonSettings));
                if (File.Exists(path))
                {
                    // File.Replace swaps in the new file and keeps the old one as .bak, so a crash
                    // mid-save leaves either the old or the new file whole.
                    File.Replace(temporary, path, path + ".bak");
                }
                else
                {
                    // File.Replace needs an existing target, so the first save moves the temporary
                    // file into place.
                    File.Move(temporary, path);
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "Could not write " + path + ": " + ex.Message);
                // A leftover temporary file would be overwritten next time anyway; removing it is
                // best effort and its failure is ignored.
                try { if (File.Exists(temporary)) { File.Delete(temporary); } }
                catch (Exception cleanup) when (cleanup is IOException || cleanup is UnauthorizedAccessException) { }
                return ex.Message;
            }
        }

        /// <summary>
        /// Drop links whose course file is gone — a stale link must never make a missing file
        /// look available.  Pruning checks existence only.
        /// </summary>
        private static List<CourseCloudLink> Prune(string folder, List<CourseCloudLink> links, CourseCloudLink keep)
        {
            var kept = new List<CourseCloudLink>(links.Count);
            foreach (var link in links)
            {
                // The entry being set is kept by reference even when its file is missing.
                if (ReferenceEquals(link, keep) || CourseFileExists(folder, link.file))
                {
                    kept.Add(link);
                }
            }

            // Sorted by name so the written file is stable and differs only where links changed.
            kept.Sort((a, b) => string.Compare(a.file, b.file, StringComparison.OrdinalIgnoreCase));
            return kept;
        }

        /// <summary>File existence only.</summary>
        private static bool CourseFileExists(string folder, string file)
        {
            try
            {
                return File.Exists(Path.Combine(folder, file));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
                // A name the file system cannot use counts as a missing file, so its link is
                // pruned.
                return false;
            }
        }

        private static CourseCloudLink Tidy(CourseCloudLink link)
        {
            if (link == null)
            {
                return null;
            }

            // Just the file name — never a path.
            var fileName = (link.file ?? string.Empty).Trim();
            // Needs a non-empty name before ".course.json"; separators and ".." are refused so a
            // link can never point outside the Courses folder.
            if (fileName.Length <= ".course.json".Length
                || !fileName.EndsWith(".course.json", StringComparison.OrdinalIgnoreCase)
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || fileName.IndexOf('/') >= 0 || fileName.IndexOf('\\') >= 0
                || fileName.Contains(".."))
            {
                return null;
            }

            link.file = fileName;
            link.server = NormalizeServer(link.server);
            // An empty kind reads as "mine", the same as a new link.
            link.kind = string.IsNullOrWhiteSpace(link.kind) ? CourseCloudLink.KindMine : link.kind.Trim().ToLowerInvariant();
            link.accountId = (link.accountId ?? string.Empty).Trim();
            link.accountName = (link.accountName ?? string.Empty).Trim();
            link.courseId = (link.courseId ?? string.Empty).Trim();
            link.cloudName = link.cloudName ?? string.Empty;
            link.cloudSha256 = (link.cloudSha256 ?? string.Empty).Trim().ToLowerInvariant();
            link.localSha256 = (link.localSha256 ?? string.Empty).Trim().ToLowerInvariant();
            if (link.revision < 0)
            {
                link.revision = 0;
            }

            return link;
        }

        private static bool SameFile(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class LinksFile
        {
            public int version = CurrentVersion;
            public List<CourseCloudLink> links = new List<CourseCloudLink>();
        }

        private enum ReadOutcome
        {
            Read = 0,
            Missing = 1,
            Corrupt = 2,
            Unreadable = 3,
        }
    }
}
