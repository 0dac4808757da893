using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LannoRex.Core
{
    /// <summary>What one hole asks of the generator. Everything the hole is
    /// made of lives here; given the same values the same hole is built.</summary>
    public sealed class HoleSpec
    {
        public int par = 4;
        /// <summary>Tee to green, in metres, measured along the line of play.</summary>
        public double lengthMeters = 360;
        /// <summary>Positive drops towards the green.</summary>
        public double elevationDropMeters = 6;
        /// <summary>0 is flat, 1 is the far edge of gentle.</summary>
        public double hilliness = 0.5;
        public double fairwayWidthMeters = 34;
        public int fairwayBunkers = 2;
        public int greensideBunkers = 2;
        public double treeDensity = 0.7;
        public double greenSizeMeters = 30;
        /// <summary>The way the line bends. 0 is dead straight.</summary>
        public double doglegDeg;
        public WaterKind water;
        public int seed = 1;

        public HoleSpec Clone() { return (HoleSpec)MemberwiseClone(); }

        /// <summary>Brings a hand-written file inside what the generator can
        /// build. NaN becomes the lower limit. Returns true when anything
        /// changed.</summary>
        public bool Sanitize()
        {
            bool changed = false;
            changed |= Clamp(ref par, 3, 5);
            // Par is clamped first because the length band depends on it. A par 3 written as 300 m
            // comes back as 230 m, and a par 5 written as 350 m as 410 m.
            double minimum = par == 3 ? 90 : par == 4 ? 230 : 410;
            double maximum = par == 3 ? 230 : par == 4 ? 450 : 580;
            changed |= Clamp(ref lengthMeters, minimum, maximum);
            changed |= Clamp(ref doglegDeg, -45, 45);
            // A par 3 is always built straight, whatever the file says.
            if (par == 3 && doglegDeg != 0) { doglegDeg = 0; changed = true; }
            changed |= Clamp(ref elevationDropMeters, -10, 22);
            changed |= Clamp(ref hilliness, 0, 1);
            changed |= Clamp(ref fairwayWidthMeters, 20, 55);
            // A par 3 never gets fairway bunkers. Par 4 and 5 may have up to four.
            changed |= Clamp(ref fairwayBunkers, 0, par == 3 ? 0 : 4);
            changed |= Clamp(ref greensideBunkers, 0, 4);
            changed |= Clamp(ref treeDensity, 0, 1);
            changed |= Clamp(ref greenSizeMeters, 18, 42);
            if (!Enum.IsDefined(typeof(WaterKind), water)) { water = WaterKind.None; changed = true; }
            return changed;
        }

        /// <summary>For a hole that was measured rather than generated: only
        /// the par and the length, which the scorecard and the display use,
        /// are kept within bounds.</summary>
        public bool SanitizeSurveyed()
        {
            return Clamp(ref par, 3, 6) | Clamp(ref lengthMeters, 30, 900);
        }

        private static bool Clamp(ref int value, int min, int max)
        {
            int clamped = Math.Max(min, Math.Min(max, value));
            bool changed = clamped != value;
            value = clamped;
            return changed;
        }

        private static bool Clamp(ref double value, double min, double max)
        {
            double clamped = double.IsNaN(value) ? min : Math.Max(min, Math.Min(max, value));
            // Equals rather than != is used for the comparison. A NaN input becomes the minimum
            // and is reported as changed.
            bool changed = !clamped.Equals(value);
            value = clamped;
            return changed;
        }
    }

    /// <summary>A whole course.</summary>
    public sealed class CourseSpec
    {
        /// <summary>Which version of the format the file was written by.</summary>
        public const int CurrentVersion = 1;

        public int version = CurrentVersion;
        public string name = "New Course";
        public CourseStyle style;
        public int seed = 1;
        public List<HoleSpec> holes = new List<HoleSpec>();
        /// <summary>Where the course came from, when the shape was fetched off
        /// a map. Null for one anybody typed in.</summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public CourseDownload downloadedFrom;
        /// <summary>What was measured, when the shape is real. Null for a
        /// generated course.</summary>
        public CourseSurvey survey;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsSurveyed { get { return survey != null; } }

        public int Par { get { int total = 0; foreach (HoleSpec hole in holes) total += hole.par; return total; } }

        public double LengthMeters { get { double total = 0; foreach (HoleSpec hole in holes) total += hole.lengthMeters; return total; } }

        public CourseSpec Clone()
        {
            // Only the holes are copied one by one. The survey and the download record are the
            // same objects in both copies.
            CourseSpec copy = (CourseSpec)MemberwiseClone();
            copy.holes = new List<HoleSpec>();
            foreach (HoleSpec hole in holes) copy.holes.Add(hole.Clone());
            return copy;
        }

        /// <summary>Brings a hand-edited file inside what the rest of the game
        /// can play: at most 18 holes and in-bounds numbers. A surveyed course's
        /// holes are held only to its own band of pars and lengths, and a survey
        /// that cannot be used leaves the course with no holes. Returns true
        /// when anything changed.</summary>
        public bool Sanitize()
        {
            bool changed = false;
            if (string.IsNullOrWhiteSpace(name)) { name = "New Course"; changed = true; }
            if (!Enum.IsDefined(typeof(CourseStyle), style)) { style = CourseStyle.Parkland; changed = true; }
            if (downloadedFrom != null)
                changed |= downloadedFrom.Sanitize();
            // This must run before RemoveAll, which would throw on a null list.
            if (holes == null) { holes = new List<HoleSpec>(); changed = true; }
            changed |= holes.RemoveAll(delegate (HoleSpec hole) { return hole == null; }) > 0;
            // The list is cut to 18 before the holes are sanitized and before the survey check.
            // That check compares the survey's hole count with what is left here.
            if (holes.Count > 18) { holes.RemoveRange(18, holes.Count - 18); changed = true; }
            foreach (HoleSpec hole in holes) changed |= survey != null ? hole.SanitizeSurveyed() : hole.Sanitize();
            string problem;
            // The survey is checked against the final hole count. A mismatch empties the course
            // rather than throwing, and Read then reports why.
            if (survey != null && !survey.IsUsable(holes.Count, out problem)) { holes.Clear(); changed = true; }
            return changed;
        }
    }

    /// <summary>Courses as files, one per course. A file that will not parse
    /// is skipped and reported, and one that parses is brought inside bounds,
    /// so a hand-edited course cannot take the rest down with it.</summary>
    public static class CourseStore
    {
        public const string Extension = ".course.json";
        /// <summary>Where a course archived from the list waits, inside the
        /// folder it was listed from. The scans read only the folder itself,
        /// so a file in here is not listed.</summary>
        public const string RemovedFolder = "Removed";
        private const string LogCategory = "Courses";

        private static readonly Newtonsoft.Json.JsonSerializerSettings s_jsonSettings = new Newtonsoft.Json.JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            // What a file does not carry is what every new course starts with.
            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
            // An absent value is written as nothing and reads back as null.
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
        };

        /// <summary>Serialises writes to the course files.</summary>
        public static readonly object WriteLock = new object();

        public static string ToJson(CourseSpec course)
        {
            if (course == null) throw new ArgumentNullException("course");
            // The fingerprint and Same both rest on this exact text. Changing the settings or the
            // field order changes every fingerprint.
            return Newtonsoft.Json.JsonConvert.SerializeObject(course, s_jsonSettings);
        }

        /// <summary>The SHA-256 of the course's JSON, as lower-case hex.</summary>
        public static string Fingerprint(CourseSpec course)
        {
            return FingerprintOfJson(ToJson(course));
        }

        /// <summary>The same fingerprint, computed from JSON already in hand.</summary>
        public static string FingerprintOfJson(string json)
        {
            if (json == null) throw new ArgumentNullException("json");
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(json));
                System.Text.StringBuilder hex = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte piece in hash) hex.Append(piece.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>Whether two courses are the same course: both null, the
        /// same object, or written as the same JSON.</summary>
        public static bool Same(CourseSpec one, CourseSpec other)
        {
            if (one == null || other == null) return one == null && other == null;
            // The comparison is ordinal on the serialised text, so two courses only count as the
            // same when every field writes identically.
            return ReferenceEquals(one, other) || string.Equals(ToJson(one), ToJson(other), System.StringComparison.Ordinal);
        }

        /// <summary>Whatever the file, the result is a course the generator
        /// can build. Unknown keys are ignored.</summary>
        public static CourseSpec FromJson(string json)
        {
            // A file holding just "null" deserialises to null and is replaced with a default
            // course, which Sanitize then accepts.
            CourseSpec course = Newtonsoft.Json.JsonConvert.DeserializeObject<CourseSpec>(json, s_jsonSettings) ?? new CourseSpec();
            course.Sanitize();
            return course;
        }

        /// <summary>The course's name as a file name: letters, digits, dashes
        /// and underscores, with spaces as dashes. Everything else goes, so a
        /// course named "North/South Links" is NorthSouth-Links.course.json.
        /// An empty name is course.course.json.</summary>
        public static string FileNameFor(string courseName)
        {
            System.Text.StringBuilder safe = new System.Text.StringBuilder();
            string trimmed = (courseName ?? string.Empty).Trim();
            for (int index = 0; index < trimmed.Length; index++)
            {
                char character = trimmed[index];
                if (char.IsLetterOrDigit(character) || character == '-' || character == '_') safe.Append(character);
                else if (character == ' ' && safe.Length > 0 && safe[safe.Length - 1] != '-') safe.Append('-');
            }
            string name = safe.ToString().Trim('-');
            return (name.Length == 0 ? "course" : name) + Extension;
        }

        public static string Save(string folder, CourseSpec course)
        {
            if (string.IsNullOrEmpty(folder)) throw new ArgumentException("Folder is required.", "folder");
            if (course == null) throw new ArgumentNullException("course");
            Directory.CreateDirectory(folder);
            // Two courses whose names give the same file name, such as "North South" and
            // "North-South", share one file, so saving either overwrites the other.
            string path = Path.Combine(folder, FileNameFor(course.name));
            string temporary = path + ".tmp";
            string json = ToJson(course);

            // Written to a temporary file and swapped in under the lock, so two
            // saves do not interleave.
            lock (WriteLock)
            {
                // The temporary file sits beside the target, so it is on the same volume and can
                // be swapped in by Replace or Move without copying.
                File.WriteAllText(temporary, json);
                // File.Replace needs an existing destination, so the first save of a course has to
                // use Move instead.
                if (File.Exists(path))
                    // The previous version is kept as a .bak file.
                    File.Replace(temporary, path, path + ".bak");
                else
                    File.Move(temporary, path);
            }
            return path;
        }

        /// <summary>Everything in the folder that reads: a file that will not
        /// is skipped and a log entry left behind. Sorted by name.</summary>
        public static List<CourseSpec> LoadAll(string folder)
        {
            CourseFolderLoad load = LoadFolder(folder);
            foreach (CourseFileProblem problem in load.Problems) GolfLog.Warn(LogCategory, "Skipped " + problem.FilePath + ": " + problem.Reason);
            return load.Courses;
        }

        /// <summary>Every course file in the folder that reads and has holes,
        /// with the files that could not be read and those that hold no hole
        /// told apart. Sorted by name.</summary>
        public static CourseFolderLoad LoadFolder(string folder)
        {
            CourseFolderLoad loaded = new CourseFolderLoad();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return loaded;
            // Only the folder itself is searched, so the Removed subfolder and .bak and .tmp files
            // are never read.
            foreach (string path in Directory.GetFiles(folder, "*" + Extension))
            {
                try
                {
                    string unplayable;
                    CourseSpec course = Read(File.ReadAllText(path), out unplayable);
                    if (unplayable == null)
                        loaded.Courses.Add(course);
                    else
                        loaded.Problems.Add(new CourseFileProblem(path, CourseFileProblemKind.NoHoles, unplayable));
                }
                catch (Exception exception) when (exception is Newtonsoft.Json.JsonException || exception is IOException || exception is UnauthorizedAccessException)
                {
                    loaded.Problems.Add(new CourseFileProblem(path, CourseFileProblemKind.Unreadable, exception.Message));
                }
            }
            loaded.Courses.Sort(delegate (CourseSpec one, CourseSpec other)
            { return string.Compare(one.name, other.name, StringComparison.OrdinalIgnoreCase); });
            return loaded;
        }

        /// <summary>A course file's text into a course, sanitized the way
        /// <see cref="FromJson"/> sanitizes any other. A course left with no
        /// holes comes back with the reason in <paramref name="unplayable"/>
        /// rather than as a failure: the file read fine, what it says is what
        /// is wrong.</summary>
        public static CourseSpec Read(string json, out string unplayable)
        {
            CourseSpec course = Newtonsoft.Json.JsonConvert.DeserializeObject<CourseSpec>(json, s_jsonSettings) ?? new CourseSpec();
            // Counted before Sanitize, which clears the holes of a survey it
            // cannot use.
            int kept = HolesKept(course.holes);
            course.Sanitize();
            unplayable = null;
            if (course.holes.Count == 0)
            {
                string problem = null;
                // With no survey, or a survey that is usable, the only thing wrong is that the
                // file listed no holes, so the generic reason is used.
                if (course.survey != null && !course.survey.IsUsable(kept, out problem)) unplayable = problem;
                unplayable = string.IsNullOrEmpty(unplayable) ? "it has no holes" : unplayable;
            }
            return course;
        }

        /// <summary>How many holes the list holds that are not null, at most 18.</summary>
        private static int HolesKept(List<HoleSpec> holes)
        {
            if (holes == null) return 0;
            int kept = 0;
            // This follows Sanitize's own steps: null holes removed, then at most 18 kept.
            // Changing one without the other makes Read give the wrong reason.
            foreach (HoleSpec hole in holes) kept += hole == null ? 0 : 1;
            return Math.Min(kept, 18);
        }

        /// <summary>A file's name without the course extension.</summary>
        public static string StemOf(string fileName)
        {
            string name = Path.GetFileName(fileName ?? string.Empty);
            // The extension check ignores case. A name without the extension is returned whole.
            if (!name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) return name;
            return name.Substring(0, name.Length - Extension.Length);
        }

        /// <summary>The head of one course file, with its path, size and
        /// time written, read as a stream so a large survey is not read into
        /// memory.</summary>
        public static CourseFileSummary ReadSummary(string path)
        {
            FileInfo onDisk = new FileInfo(path);
            // Sharing ReadWrite and Delete lets a save replace the file while the listing is
            // reading it.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 16384))
            using (StreamReader text = new StreamReader(stream))
            {
                CourseFileSummary summary = SummaryOf(text);
                summary.FilePath = path;
                summary.FileName = Path.GetFileName(path);
                // The size and time are from the FileInfo made before the file is opened. They are
                // the key the summary cache matches on.
                summary.Bytes = onDisk.Length;
                summary.WrittenUtc = onDisk.LastWriteTimeUtc;
                return summary;
            }
        }

        /// <summary>A forward-only read of a course file's head: its name,
        /// style, seed, download, the survey's plain values and the holes,
        /// sanitized and limited to 18 the way the course would be. Once the
        /// holes are read and the survey reaches its nested data, the rest of
        /// the file is not read. A JsonException propagates.</summary>
        public static CourseFileSummary SummaryOf(TextReader text)
        {
            if (text == null) throw new ArgumentNullException("text");
            CourseFileSummary summary = new CourseFileSummary();
            Newtonsoft.Json.JsonSerializer serializer = Newtonsoft.Json.JsonSerializer.Create(s_jsonSettings);
            List<HoleSpec> holes = null;
            bool holesFound = false;
            string name = null;

            using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(text) { CloseInput = false })
            {
                // Anything but a top-level object is reported as a JsonException, so Scan treats
                // the file as unreadable.
                if (!reader.Read() || reader.TokenType != Newtonsoft.Json.JsonToken.StartObject) throw new Newtonsoft.Json.JsonReaderException("A course file is one JSON object.");
                bool decided = false;
                while (!decided && reader.Read())
                {
                    if (reader.TokenType == Newtonsoft.Json.JsonToken.EndObject) break;
                    if (reader.TokenType != Newtonsoft.Json.JsonToken.PropertyName) continue;
                    string member = (string)reader.Value;
                    // After this Read the reader sits on the member's value, which each branch
                    // must consume fully, or skip.
                    if (!reader.Read()) throw new Newtonsoft.Json.JsonReaderException("The course file ends inside '" + member + "'.");
                    // Member names match whatever their case, the same as the deserialiser does
                    // for a full read.
                    if (Is(member, "version")) summary.Version = serializer.Deserialize<int>(reader);
                    else if (Is(member, "name")) name = serializer.Deserialize<string>(reader);
                    else if (Is(member, "style")) summary.Style = serializer.Deserialize<CourseStyle>(reader);
                    else if (Is(member, "seed")) summary.Seed = serializer.Deserialize<int>(reader);
                    else if (Is(member, "downloadedFrom")) summary.DownloadedFrom = serializer.Deserialize<CourseDownload>(reader);
                    else if (Is(member, "holes"))
                    {
                        holes = serializer.Deserialize<List<HoleSpec>>(reader);
                        holesFound = true;
                    }
                    else if (Is(member, "survey") && reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                    {
                        summary.IsSurveyed = true;
                        if (ReadSurveyHead(reader, serializer, summary))
                        {
                            // The survey has reached its nested data: stop when
                            // the holes are already read, otherwise skip the rest
                            // of the survey and go on.
                            if (holesFound) decided = true;
                            else SkipToEndOfObject(reader);
                        }
                    }
                    else reader.Skip();
                }
            }

            summary.Name = string.IsNullOrWhiteSpace(name) ? "New Course" : name;
            if (!Enum.IsDefined(typeof(CourseStyle), summary.Style)) summary.Style = CourseStyle.Parkland;
            if (summary.DownloadedFrom != null) summary.DownloadedFrom.Sanitize();

            // The holes sanitized the way the course they belong to would be.
            List<HoleSpec> kept = new List<HoleSpec>();
            if (holes != null)
                foreach (HoleSpec hole in holes)
                {
                    if (hole == null || kept.Count >= 18) continue;
                    // The summary does not check the survey's usability the way Read does. A
                    // surveyed file that Read would empty can still list with its holes here.
                    if (summary.IsSurveyed) hole.SanitizeSurveyed(); else hole.Sanitize();
                    kept.Add(hole);
                }
            // A throwaway course is used only to reuse its Par and LengthMeters sums.
            CourseSpec described = new CourseSpec { holes = kept };
            summary.HoleCount = kept.Count;
            summary.Par = described.Par;
            summary.LengthMeters = described.LengthMeters;
            return summary;
        }

        private static bool ReadSurveyHead(Newtonsoft.Json.JsonTextReader reader, Newtonsoft.Json.JsonSerializer serializer, CourseFileSummary summary)
        {
            while (reader.Read())
            {
                if (reader.TokenType == Newtonsoft.Json.JsonToken.EndObject) return false;
                if (reader.TokenType != Newtonsoft.Json.JsonToken.PropertyName) continue;
                string member = (string)reader.Value;
                if (!reader.Read()) throw new Newtonsoft.Json.JsonReaderException("The course file ends inside the survey.");
                // Stops at the first nested object or array and leaves the reader on its start
                // token. The plain values are only seen if they come before any nested data.
                // ToJson writes fields in declaration order, so moving a nested field above
                // address or sourceId in CourseSurvey hides them from the summary.
                if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject || reader.TokenType == Newtonsoft.Json.JsonToken.StartArray) return true;
                if (Is(member, "address")) summary.Address = serializer.Deserialize<string>(reader) ?? string.Empty;
                else if (Is(member, "attribution")) summary.Attribution = serializer.Deserialize<string>(reader) ?? string.Empty;
                else if (Is(member, "sourceId")) summary.SourceId = serializer.Deserialize<string>(reader) ?? string.Empty;
                else if (Is(member, "sourceCourse")) summary.SourceCourse = serializer.Deserialize<string>(reader) ?? string.Empty;
            }
            throw new Newtonsoft.Json.JsonReaderException("The course file ends inside the survey.");
        }

        private static void SkipToEndOfObject(Newtonsoft.Json.JsonTextReader reader)
        {
            // The first Skip consumes the nested value the reader was left on. The loop then skips
            // the survey's remaining members up to its closing brace.
            reader.Skip();
            while (reader.Read())
            {
                if (reader.TokenType == Newtonsoft.Json.JsonToken.EndObject) return;
                if (reader.TokenType != Newtonsoft.Json.JsonToken.PropertyName) continue;
                // Read moves onto the member's value and Skip consumes it whole, so nested objects
                // do not end the loop early.
                reader.Read();
                reader.Skip();
            }
            throw new Newtonsoft.Json.JsonReaderException("The course file ends inside the survey.");
        }

        private static bool Is(string member, string name) { return string.Equals(member, name, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Everything in the folder, for the screen that lists it: the
        /// head of each file that reads and has holes, and the problems, with
        /// the files that did not read and the ones that held no hole told
        /// apart. Both lists are sorted by name.</summary>
        public static CourseFolderScan Scan(string folder, CourseSummaryCache cache = null)
        {
            CourseFolderScan scan = new CourseFolderScan();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return scan;
            string[] paths;
            try { paths = Directory.GetFiles(folder, "*" + Extension); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The courses in " + folder + " could not be listed: " + exception.Message);
                return scan;
            }
            foreach (string path in paths)
            {
                CourseFileSummary summary;
                try
                {
                    FileInfo onDisk = new FileInfo(path);
                    // A cached summary is used only while the file's size and write time still
                    // match. Otherwise the head is read again.
                    summary = cache?.Find(path, onDisk.Length, onDisk.LastWriteTimeUtc) ?? ReadSummary(path);
                }
                catch (Exception exception) when (exception is Newtonsoft.Json.JsonException || exception is IOException || exception is UnauthorizedAccessException)
                {
                    // A cached summary of a file that no longer reads is dropped.
                    cache?.Forget(path);
                    scan.Problems.Add(new CourseFileProblem(path, CourseFileProblemKind.Unreadable, exception.Message));
                    continue;
                }
                // Only a file with no holes at all is refused here. The survey is not checked
                // against the holes as it is in Read.
                if (summary.HoleCount == 0)
                {
                    cache?.Forget(path);
                    scan.Problems.Add(new CourseFileProblem(path, CourseFileProblemKind.NoHoles, "it has no holes"));
                    continue;
                }
                cache?.Remember(summary);
                scan.Courses.Add(summary);
            }
            scan.Courses.Sort(delegate (CourseFileSummary one, CourseFileSummary other) { return string.Compare(one.Name, other.Name, StringComparison.OrdinalIgnoreCase); });
            scan.Problems.Sort(delegate (CourseFileProblem one, CourseFileProblem other) { return string.Compare(one.FileName, other.FileName, StringComparison.OrdinalIgnoreCase); });
            return scan;
        }

        /// <summary>Moves a course file into the folder's Removed subfolder.
        /// A file already there under the same name is kept, and the moved one
        /// gets a numbered name instead.</summary>
        public static string MoveAside(string folder, string path)
        {
            if (string.IsNullOrEmpty(folder)) throw new ArgumentException("Folder is required.", "folder");
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A file is required.", "path");
            string removedFolder = Path.Combine(folder, RemovedFolder);
            Directory.CreateDirectory(removedFolder);
            // The stem and the extension are kept apart, so a numbered name
            // still ends in the course extension.
            string stem = StemOf(path);
            // The tail is the extension as the file spells it, or nothing when the name lacks the
            // course extension. Links.course.json that already exists becomes Links
            // (2).course.json, then Links (3), and so on.
            string tail = Path.GetFileName(path).Substring(stem.Length);
            string target = Path.Combine(removedFolder, stem + tail);
            int copies = 2;
            while (File.Exists(target))
            {
                target = Path.Combine(removedFolder, stem + " (" + copies.ToString(CultureInfo.InvariantCulture) + ")" + tail);
                copies++;
            }
            // Moving into a subfolder of the same folder keeps the file on the same volume.
            File.Move(path, target);
            return target;
        }

        public static bool Delete(string folder, CourseSpec course)
        {
            if (string.IsNullOrEmpty(folder) || course == null) return false;
            // The file is found from the course's current name. A course renamed since it was
            // saved is not found, and false is returned.
            string path = Path.Combine(folder, FileNameFor(course.name));
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }
}
