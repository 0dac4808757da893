using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Packing the finished map of a course into a single file.
    /// </summary>
    /// <remarks>
    /// What lies beside a course once it is made - its survey and the records
    /// it was made out of, its original map, its sources and its scenery - is
    /// a tree of small files, and a course has thousands of them: so it cannot
    /// be fetched file by file. One fetch of one file carries it, and the
    /// course that arrives is exactly as complete as the one that was made
    /// here.
    ///
    /// The archive wraps no further machinery: entries run one after another,
    /// each with its name and the length of its bytes, and the ceilings on
    /// their number and size are checked as a file is read rather than
    /// assumed of it.
    /// </remarks>
    public static class ReadyCourse
    {
        /// <summary>The path a course's finished map is served under.</summary>
        public const string Path = "/v1/maps/ready/";

        /// <summary>The version an archive is written to and is read by.</summary>
        public const int Version = 1;

        /// <summary>
        /// The head is always written first and under this name; Unpack refuses an archive without
        /// it.
        /// </summary>
        private const string About = "ready.json";
        private const string CoursePrefix = "courses/";
        private const string SourcePrefix = "source/";
        private const int MaxNameBytes = 1024;

        /// <summary>The most files an archive may hold.</summary>
        public const int MaxFiles = 50000;

        /// <summary>
        /// The most bytes a single file of an archive may hold.
        /// </summary>
        public const int MaxFileBytes = 256 * 1024 * 1024;

        /// <summary>The most bytes the files of an archive may hold together.</summary>
        public const long MaxTotalBytes = 512L * 1024 * 1024;

        /// <summary>The address of a course's finished map.</summary>
        public static string Url(string serverUrl, string reference, string selector)
        {
            // A trailing slash on the server is dropped so the path is not doubled, and a selector
            // is escaped because it travels in a query string.
            string url = serverUrl.TrimEnd('/') + Path + reference;
            return string.IsNullOrEmpty(selector) ? url : url + "?selector=" + Uri.EscapeDataString(selector);
        }

        /// <summary>
        /// The finished map of a course, made whole.
        /// </summary>
        /// <param name="result">The course and everything upon it.</param>
        /// <param name="head">What the course was asked for.</param>
        public static byte[] Pack(ImportResult result, Head head)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // The notes and completeness are always taken from the result, overwriting whatever
            // the caller put on the head.
            head = head != null ? head : new Head();
            head.Notes = new List<string>(result.Notes);
            head.MapComplete = result.MapComplete;

            var files = new List<KeyValuePair<string, byte[]>>();
            files.Add(new KeyValuePair<string, byte[]>(About, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(head))));
            // Courses are named by their index from zero with invariant digits; Unpack reads them
            // back in order and stops at the first gap.
            for (int course = 0; course < result.Courses.Count; course++)
            {
                files.Add(new KeyValuePair<string, byte[]>(
                    CoursePrefix + course.ToString(CultureInfo.InvariantCulture),
                    Encoding.UTF8.GetBytes(CourseStore.ToJson(result.Courses[course]))));
            }

            if (result.Sources != null)
            {
                // The same layout SourceCache keeps them in, so the cache lays
                // them out where its own reading finds them.
                var gathered = new MemorySourceFolder();
                SourceCache.Save(gathered, result.Sources);
                foreach (string name in gathered.Names())
                {
                    files.Add(new KeyValuePair<string, byte[]>(SourcePrefix + name, gathered.Read(name)));
                }
            }

            using (var stream = new MemoryStream())
            {
                // The gzip stream leaves the memory stream open and must be closed before ToArray,
                // or its last compressed block is never written.
                using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
                using (var writer = new BinaryWriter(gzip, Encoding.UTF8))
                {
                    // The layout is a file count, then for each file a length-prefixed name, an
                    // Int32 length and the bytes. Unpack reads exactly this order.
                    writer.Write(files.Count);
                    foreach (KeyValuePair<string, byte[]> file in files)
                    {
                        // BinaryWriter writes the name's UTF-8 length as a 7-bit encoded prefix,
                        // which ReadName reads back.
                        writer.Write(file.Key);
                        writer.Write(file.Value.Length);
                        writer.Write(file.Value);
                    }
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// The finished map of a course, put back together: its course, what it
        /// was built out of, upon a chest of its own - and its head, for the
        /// importer's name and its notes.
        /// </summary>
        public static ImportResult Unpack(byte[] pack, out Head head)
        {
            head = null;
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            try
            {
                // A null pack is read as empty, so it fails as unreadable data rather than with a
                // null reference.
                using (var stream = new MemoryStream(pack != null ? pack : new byte[0]))
                using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
                using (var reader = new PackReader(gzip))
                {
                    int count = reader.ReadInt32();
                    // An archive must hold at least the head and no more than MaxFiles files, so a
                    // forged count cannot make the loop run on.
                    if (count < 1 || count > MaxFiles)
                    {
                        throw new InvalidDataException("A ready course with " + count + " files is not one.");
                    }

                    long total = 0;
                    for (int i = 0; i < count; i++)
                    {
                        string name = reader.ReadName();
                        int length = reader.ReadInt32();
                        // Each length is checked before any bytes are read, so a forged length
                        // fails at once instead of allocating.
                        if (length < 0 || length > MaxFileBytes)
                        {
                            throw new InvalidDataException("A ready course's file is too large.");
                        }

                        // The running total is a long, so 512 MiB of files sums without overflow.
                        total += length;
                        if (total > MaxTotalBytes)
                        {
                            throw new InvalidDataException("A ready course is too large.");
                        }

                        // A repeated name overwrites the earlier file, and its bytes still count
                        // toward the total.
                        files[name] = reader.ReadFile(length);
                    }
                }
            }
            catch (Exception failure)
            {
                // Truncated or garbled input becomes InvalidDataException, so callers catch one
                // type; this method's own InvalidDataException, and anything else, passes through
                // unchanged.
                if (failure is EndOfStreamException || failure is FormatException ||
                    (failure is IOException && !(failure is InvalidDataException)))
                {
                    throw new InvalidDataException("The ready course could not be read: " + failure.Message, failure);
                }

                throw;
            }

            byte[] about;
            if (!files.TryGetValue(About, out about))
            {
                throw new InvalidDataException("A ready course without its description is not one.");
            }

            head = JsonConvert.DeserializeObject<Head>(Encoding.UTF8.GetString(about));
            // An archive of any other version is refused rather than read on a guess.
            if (head == null || head.Version != Version)
            {
                throw new InvalidDataException("This ready course is of a kind this game does not read.");
            }

            var result = new ImportResult { MapComplete = head.MapComplete };
            result.Notes.AddRange(head.Notes ?? new List<string>());

            var sources = new MemorySourceFolder();
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                if (file.Key.StartsWith(SourcePrefix, StringComparison.Ordinal))
                {
                    sources.Write(file.Key.Substring(SourcePrefix.Length), file.Value);
                }
            }

            // Courses are taken in index order until the first missing index, so courses after a
            // gap are ignored.
            for (int course = 0; ; course++)
            {
                byte[] bytes;
                string key = CoursePrefix + course.ToString(CultureInfo.InvariantCulture);
                if (!files.TryGetValue(key, out bytes))
                {
                    break;
                }

                result.Courses.Add(CourseStore.FromJson(Encoding.UTF8.GetString(bytes)));
            }

            if (result.Courses.Count == 0)
            {
                throw new InvalidDataException("The ready course holds no course.");
            }

            // Sources are optional: a pack made without them leaves Sources unset.
            if (SourceCache.Exists(sources))
            {
                result.Sources = SourceCache.Load(sources);
            }

            return result;
        }

        /// <summary>
        /// The account a ready course of a place is asked for, and what came of
        /// it, beside the course itself.
        /// </summary>
        public sealed class Head
        {
            [JsonProperty("version")]
            public int Version = Connectors.CourseImport.ReadyCourse.Version;

            [JsonProperty("reference")]
            public string Reference = string.Empty;

            [JsonProperty("selector")]
            public string Selector = string.Empty;

            [JsonProperty("built")]
            public DateTime Built;

            [JsonProperty("importer")]
            public string Importer = string.Empty;

            [JsonProperty("notes")]
            public List<string> Notes = new List<string>();

            [JsonProperty("mapComplete")]
            public bool MapComplete = true;
        }

        /// <summary>
        /// A file's bytes, copied out of a stream that does not always hand
        /// back as many as are asked for, taken in steps so that a lied length
        /// cannot be believed for all its gigabytes at once.
        /// </summary>
        private sealed class PackReader : BinaryReader
        {
            /// <summary>
            /// Lengths above 1 MiB are read one chunk at a time, so memory grows only as the bytes
            /// really arrive.
            /// </summary>
            private const int Chunk = 1024 * 1024;

            public PackReader(Stream input)
                : base(input, Encoding.UTF8)
            {
            }

            public string ReadName()
            {
                // This reads the same 7-bit length prefix that BinaryWriter.Write(string) writes.
                int length = Read7BitEncodedInt();
                if (length < 0 || length > MaxNameBytes)
                {
                    throw new InvalidDataException("A ready course's file has too long a name.");
                }

                return Encoding.UTF8.GetString(ReadFile(length));
            }

            public byte[] ReadFile(int length)
            {
                if (length <= Chunk)
                {
                    return Exactly(ReadBytes(length), length);
                }

                // A short stream fails at the first chunk that comes up short, before the declared
                // length is ever allocated.
                using (var file = new MemoryStream(Chunk))
                {
                    for (int remaining = length; remaining > 0; remaining -= Chunk)
                    {
                        int take = Math.Min(Chunk, remaining);
                        byte[] bytes = Exactly(ReadBytes(take), take);
                        file.Write(bytes, 0, bytes.Length);
                    }

                    return file.ToArray();
                }
            }

            private static byte[] Exactly(byte[] bytes, int length)
            {
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // short read means the archive was cut short.
                if (bytes.Length != length)
                {
                    throw new InvalidDataException("A ready course was cut short.");
                }

                return bytes;
            }
        }
    }
}
