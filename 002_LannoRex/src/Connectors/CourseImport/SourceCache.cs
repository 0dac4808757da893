using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// A place that can hold one measurement, one answer or one refusal under a short name.
    /// </summary>
    public interface ISourceFolder
    {
        /// <summary>The bytes under <paramref name="name"/>, or <c>null</c> when nothing is stored.</summary>
        byte[] Read(string name);

        /// <summary>Stores <paramref name="data"/> under <paramref name="name"/>, replacing what was there.</summary>
        void Write(string name, byte[] data);
        /// <summary>Removes one stored name. Missing names are ignored.</summary>
        void Delete(string name);
        /// <summary>The names currently stored, in no particular order.</summary>
        IEnumerable<string> Names();

        /// <summary>Empties the folder or archive entirely.</summary>
        void DeleteAll();
    }

    /// <summary>A folder on disk.</summary>
    /// <remarks>
    /// Each write goes to a temporary file first and then replaces its name, so a file that was
    /// already usable is never left half written.
    /// </remarks>
    public sealed class DiskSourceFolder : ISourceFolder
    {
        /// <param name="path">The folder holding the files. Missing folders are created on the first write.</param>
        public DiskSourceFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("A folder is required.", nameof(path));

            Path = path;
        }

        /// <summary>The folder holding the files.</summary>
        public string Path { get; }

        public byte[] Read(string name)
        {
            string file = System.IO.Path.Combine(Path, name);
            // A missing file reads as null, which callers take as "nothing stored".
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        public void Write(string name, byte[] data)
        {
            Directory.CreateDirectory(Path);

            string file = System.IO.Path.Combine(Path, name);
            string staging = file + ".tmp";
            // A null body is stored as an empty file so Read later returns an empty array rather
            // than null.
            File.WriteAllBytes(staging, data ?? new byte[0]);
            // File.Move on .NET Standard will not overwrite, so the old file is deleted first;
            // between these two steps the name is briefly absent.
            if (File.Exists(file))
                File.Delete(file);

            File.Move(staging, file);
        }

        public void Delete(string name)
        {
            string file = System.IO.Path.Combine(Path, name);
            if (File.Exists(file))
                File.Delete(file);
        }

        public IEnumerable<string> Names()
        {
            if (!Directory.Exists(Path))
                return new string[0];

            var names = new List<string>();
            foreach (string file in Directory.GetFiles(Path))
                names.Add(System.IO.Path.GetFileName(file));

            return names;
        }

        public void DeleteAll()
        {
            // Removes the folder itself with all its files; later Names calls then return an empty
            // list.
            if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }

    /// <summary>A folder held in memory, for places without one and for tests.</summary>
    public sealed class MemorySourceFolder : ISourceFolder
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        public byte[] Read(string name)
        {
            byte[] data;
            return _files.TryGetValue(name, out data) ? data : null;
        }

        public void Write(string name, byte[] data)
        {
            _files[name] = data ?? new byte[0];
        }

        public void Delete(string name)
        {
            _files.Remove(name);
        }

        public IEnumerable<string> Names()
        {
            // A copy is returned so callers may Delete while iterating, as Save does.
            return new List<string>(_files.Keys);
        }

        public void DeleteAll()
        {
            _files.Clear();
        }
    }

    /// <summary>
    /// Saving and reading answers kept beside a built course.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A manifest keeps the place, when it was imported, every source address with what it returned,
    /// or the refusal in the server's own words, so "limit exceeded" and "1.6 degrees" remain
    /// different messages on a replay too.
    /// </para>
    /// <para>
    /// On reading, an answer is only used when it unpacks within the size limits and the manifest's
    /// digest says it is still whole; otherwise that entry is left out.
    /// </para>
    /// </remarks>
    public static class SourceCache
    {
        /// <summary>Folders whose names end with this hold one course's source answers.</summary>
        public const string FolderSuffix = ".source";

        /// <summary>The manifest file's name inside a source folder.</summary>
        public const string ManifestName = "manifest.json";

        /// <summary>The manifest version written today.</summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// Largest single answer read back from a folder once uncompressed.
        /// </summary>
        public const long MaxAnswerBytes = 256L * 1024 * 1024;

        /// <summary>
        /// Most answer bytes one folder may hold once its files are uncompressed.
        /// </summary>
        /// <remarks>
        /// The same per-file limit lets every file pass, so a manifest naming thousands of files each
        /// at its limit would otherwise be accepted.
        /// </remarks>
        public const long MaxLoadedBytes = 512L * 1024 * 1024;

        /// <summary>The folder beside <paramref name="courseFilePath"/> that holds that course's source answers.</summary>
        public static string FolderFor(string courseFilePath)
        {
            if (string.IsNullOrEmpty(courseFilePath))
                throw new ArgumentException("A course file is required.", nameof(courseFilePath));

            string name = System.IO.Path.GetFileName(courseFilePath);
            // A double extension is removed whole: "Pines.course.json" gives "Pines.source", while
            // "Pines.json" also gives "Pines.source".
            string suffix = ".course.json";
            string layout = name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - suffix.Length)
                : System.IO.Path.GetFileNameWithoutExtension(name);

            // A bare file name has no directory, and the empty string keeps the folder relative to
            // the current one.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(courseFilePath) ?? string.Empty, layout + FolderSuffix);
        }

        /// <summary>The same folder for a course and the folder its file is saved in.</summary>
        public static string FolderFor(string coursesFolder, CourseSpec course)
        {
            if (course == null)
                throw new ArgumentNullException(nameof(course));

            return FolderFor(System.IO.Path.Combine(coursesFolder ?? string.Empty, CourseStore.FileNameFor(course.name)));
        }

        /// <summary>True when a saved source folder holds a manifest.</summary>
        public static bool Exists(ISourceFolder folder)
        {
            return folder != null && folder.Read(ManifestName) != null;
        }

        /// <summary>Writes the manifest and compressed answers from <paramref name="sources"/> into <paramref name="folder"/>, replacing whatever was there.</summary>
        public static void Save(ISourceFolder folder, ImportSources sources)
        {
            if (folder == null)
                throw new ArgumentNullException(nameof(folder));
            if (sources == null)
                throw new ArgumentNullException(nameof(sources));

            var manifest = new SourceManifest
            {
                version = CurrentVersion,
                imported = SourceText.Stamp(sources.ImportedUtc),
                course = SourceCourse.Of(sources.Course),
                mapServers = new List<string>(sources.MapServers)
            };

            // The manifest is kept from the start so the cleanup pass below never deletes it.
            var kept = new HashSet<string>(StringComparer.Ordinal) { ManifestName };
            foreach (SourceEntry entry in sources.Entries)
            {
                var record = new SourceManifestEntry
                {
                    method = entry.Method,
                    url = entry.Url,
                    form = entry.Form,
                    kind = entry.Kind,
                    host = RetryingWebClient.HostOf(entry.Url),
                    fetched = SourceText.Stamp(entry.FetchedUtc),
                    text = entry.Text ? true : (bool?)null,
                    failure = entry.Failure,
                    message = entry.Failure != null ? entry.Message : null, // Detail only ever explains a refusal.
                    status = entry.Status == 0 ? (int?)null : entry.Status,
                    reason = string.IsNullOrEmpty(entry.Reason) ? null : entry.Reason,
                    refusal = string.IsNullOrEmpty(entry.RefusalBody) ? null : entry.RefusalBody
                };

                if (entry.Body != null)
                {
                    record.bytes = entry.Body.Length;
                    // The digest is taken over the uncompressed bytes, which is what Load compares
                    // after unpacking.
                    record.sha256 = Hex(Sha256(entry.Body));
                    // The file name comes from the entry's key, not its address, so entries with
                    // the same key share one file and the last write wins; 24 hex characters are
                    // 96 bits of the digest.
                    record.file = Hex(Sha256(Encoding.UTF8.GetBytes(entry.Key))).Substring(0, 24) + ".gz";
                    folder.Write(record.file, Compress(entry.Body));
                    kept.Add(record.file);
                }

                manifest.entries.Add(record);
            }

            // The manifest is written after all answer files, so it never names a file that has
            // not been written yet.
            folder.Write(ManifestName, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest, s_settings)));

            // Files from an earlier save that this one no longer names are removed, so the folder
            // matches the new manifest.
            foreach (string name in folder.Names())
            {
                if (!kept.Contains(name))
                    folder.Delete(name);
            }
        }

        /// <summary>
        /// Reads the answers back from <paramref name="folder"/>, or <c>null</c> when it holds no
        /// manifest. A manifest that cannot be read raises <see cref="InvalidDataException"/>.
        /// </summary>
        public static ImportSources Load(ISourceFolder folder)
        {
            if (folder == null)
                throw new ArgumentNullException(nameof(folder));

            byte[] manifest = folder.Read(ManifestName);
            if (manifest == null)
                return null;

            SourceManifest record;
            try
            {
                record = JsonConvert.DeserializeObject<SourceManifest>(Encoding.UTF8.GetString(manifest), s_settings);
            }
            catch (JsonException problem)
            {
                // The trailing period is removed so the parser's message sits cleanly inside the
                // parentheses.
                throw new InvalidDataException("The saved map data's list cannot be read (" + problem.Message.TrimEnd('.') + ").", problem);
            }

            if (record == null)
                throw new InvalidDataException("The saved map data's list is empty.");

            var sources = new ImportSources
            {
                Course = record.course != null ? record.course.ToResult() : new CourseSearchResult(),
                ImportedUtc = SourceText.ParseStamp(record.imported),
                MapServers = record.mapServers ?? new List<string>()
            };

            // Counts uncompressed bytes already accepted, so the folder-wide limit holds across
            // all entries.
            long loaded = 0;
            foreach (SourceManifestEntry item in record.entries ?? new List<SourceManifestEntry>())
            {
                // Entries without an address cannot be matched to a request and are skipped.
                if (item == null || string.IsNullOrEmpty(item.url))
                    continue;

                var entry = new SourceEntry
                {
                    Method = item.method ?? "GET",
                    Url = item.url,
                    Form = item.form,
                    Kind = item.kind ?? ImportSources.KindOf(item.url, item.form),
                    FetchedUtc = SourceText.ParseStamp(item.fetched),
                    Text = item.text == true,
                    Failure = item.failure,
                    Message = item.message,
                    Status = item.status ?? 0,
                    Reason = item.reason,
                    RefusalBody = item.refusal
                };

                // Refusals are kept without a body; only successful answers read a file.
                if (entry.Failure == null)
                {
                    byte[] packed = string.IsNullOrEmpty(item.file) ? null : folder.Read(item.file);
                    // Each answer gets the smaller of its own limit and what is left of the
                    // folder's, e.g. after 400 MiB loaded the next may unpack to at most 112 MiB.
                    long budget = Math.Min(MaxAnswerBytes, MaxLoadedBytes - loaded);
                    byte[] body = packed != null ? Decompress(packed, budget) : null;

                    // The digest is the contract: it was written from the exact bytes kept above, and
                    // anything that has been changed since — or that would take too much memory to
                    // undo — is a file to fetch again rather than an answer to trust.
                    if (body == null || (item.sha256 != null && !string.Equals(item.sha256, Hex(Sha256(body)), StringComparison.OrdinalIgnoreCase)))
                        continue;

                    entry.Body = body;
                    loaded += body.Length;
                }

                // Refusals are always added; answers only reach this line when their body passed
                // the checks.
                sources.Add(entry);
            }

            return sources;
        }

        /// <summary>
        /// Reads only enough of <paramref name="folder"/>'s manifest to show which course it belongs
        /// to, without touching a single answer file.
        /// </summary>
        /// <remarks>
        /// Unreadable folders simply return <c>false</c>; loading that course reports the reason.
        /// </remarks>
        public static bool TryReadHead(ISourceFolder folder, out CourseSearchResult course, out DateTime importedUtc)
        {
            course = null;
            importedUtc = default(DateTime);

            if (folder == null)
                return false;

            try
            {
                byte[] manifest = folder.Read(ManifestName);
                if (manifest == null)
                    return false;

                // Reads into the small head shape, so a large entry list is skipped rather than
                // built.
                SourceHead record = JsonConvert.DeserializeObject<SourceHead>(Encoding.UTF8.GetString(manifest), s_settings);
                if (record == null || record.course == null)
                    return false;

                course = record.course.ToResult();
                importedUtc = SourceText.ParseStamp(record.imported);
                return true;
            }
            catch (Exception problem) when (problem is JsonException || problem is IOException || problem is UnauthorizedAccessException)
            {
                return false; // Listing ignores it; loading the course raises the real reason.
            }
        }

        /// <summary>Removes everything in <paramref name="folder"/>.</summary>
        public static void Delete(ISourceFolder folder)
        {
            if (folder != null)
                folder.DeleteAll();
        }

        /// <summary>
        /// Dates are kept as strings so stamps round-trip through SourceText exactly, and nulls are
        /// left out to keep optional fields absent.
        /// </summary>
        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        };

        private static byte[] Compress(byte[] data)
        {
            using (var target = new MemoryStream())
            {
                // The gzip stream is closed before reading the buffer so its trailer is written;
                // leaveOpen keeps the target readable.
                using (var stream = new GZipStream(target, CompressionLevel.Optimal, true))
                    stream.Write(data, 0, data.Length);

                return target.ToArray();
            }
        }

        /// <returns>
        /// The uncompressed bytes, or <c>null</c> when they do not unpack or when they are more than
        /// the caller's budget — a kilobyte of compression can turn into gigabytes.
        /// </returns>
        private static byte[] Decompress(byte[] data, long limit)
        {
            try
            {
                using (var source = new MemoryStream(data))
                using (var stream = new GZipStream(source, CompressionMode.Decompress))
                using (var target = new MemoryStream())
                {
                    var chunk = new byte[81920];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // Checked before writing, so the buffer never grows past the limit; a body
                        // exactly at the limit is still accepted.
                        if (target.Length + read > limit)
                            return null;

                        target.Write(chunk, 0, read);
                    }

                    return target.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                // A corrupt or truncated gzip stream counts as missing, so that entry is skipped
                // and fetched again.
                return null;
            }
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        private static string Hex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
                builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));

            return builder.ToString();
        }

        // On-disk format only. Nothing outside this class sees any of these shapes.
        private sealed class SourceManifest
        {
            public int version;
            public string imported;
            public SourceCourse course;
            public List<string> mapServers = new List<string>();
            public List<SourceManifestEntry> entries = new List<SourceManifestEntry>();
        }

        /// <summary>The manifest's head, read without its entry list.</summary>
        private sealed class SourceHead
        {
            public SourceCourse course;
            /// <summary>
            /// Defaults to empty so a head without a stamp still parses.
            /// </summary>
            public string imported = string.Empty;
        }

        // On-disk format only.
        private sealed class SourceCourse
        {
            public string name;
            public string address;
            public string reference;
            public string selector;
            public bool? plainNames;
            public double latitude;
            public double longitude;
            public double south;
            public double north;
            public double west;
            public double east;

            public static SourceCourse Of(CourseSearchResult course)
            {
                course = course ?? new CourseSearchResult();
                return new SourceCourse
                {
                    name = course.Name,
                    address = course.Address,
                    reference = course.Reference,
                    selector = string.IsNullOrEmpty(course.Selector) ? null : course.Selector,
                    plainNames = course.PlainNames ? true : (bool?)null,
                    latitude = course.Latitude,
                    longitude = course.Longitude,
                    south = course.South,
                    north = course.North,
                    west = course.West,
                    east = course.East
                };
            }

            public CourseSearchResult ToResult()
            {
                return new CourseSearchResult
                {
                    Name = name ?? string.Empty,
                    Address = address ?? string.Empty,
                    Reference = reference ?? string.Empty,
                    Selector = selector ?? string.Empty,
                    PlainNames = plainNames == true,
                    Latitude = latitude,
                    Longitude = longitude,
                    South = south,
                    North = north,
                    West = west,
                    East = east
                };
            }
        }

        private sealed class SourceManifestEntry
        {
            public string method;
            public string url;
            public string form;
            public string kind;
            public string host;
            public string fetched;
            public long? bytes;
            public string sha256;
            public string file;
            public bool? text;
            public string failure;
            public string message;
            public int? status;
            public string reason;
            public string refusal;
        }
    }

    /// <summary>
    /// One grid of float values read from a source file.
    /// </summary>
    public sealed class FloatImage
    {
        /// <summary>Wraps already-decoded rows. Columns and rows are counted from <paramref name="values"/>'s order.</summary>
        public FloatImage(int width, int height, float[] values)
        {
            Width = width;
            Height = height;
            Values = values;
        }

        /// <summary>Columns across.</summary>
        public int Width { get; }

        /// <summary>Rows down.</summary>
        public int Height { get; }

        /// <summary>Pixel values, <c>Width * Height</c> of them, row after row.</summary>
        public float[] Values { get; }

        /// <summary>The value at <paramref name="column"/>, <paramref name="row"/>, which must lie inside the grid.</summary>
        public float this[int column, int row]
        {
            // No bounds check on either index: a column past Width wraps into the next row instead
            // of failing.
            get { return Values[row * Width + column]; }
        }

        /// <summary>What produced the grid, for problem reports.</summary>
        public string Description { get; internal set; }
    }
}
