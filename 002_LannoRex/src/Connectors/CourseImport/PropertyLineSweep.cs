using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    #region model

    /// <summary>
    /// What a sweep of a whole folder of courses came to: what became of each course, and the requests it
    /// made to do it.
    /// </summary>
    public sealed class PropertyLineSweepResult
    {
        /// <summary>How many courses had their field of play written in for it.</summary>
        public int LinesAdded
        {
            // Counts only written outcomes, from map or approximate, so the banner and this count
            // agree.
            get { return Courses.Count(delegate(PropertyLineUpdateResult course) { return course.Written; }); }
        }

        /// <summary>How many requests the sweep made, in all.</summary>
        public int Requests
        {
            get { return Courses.Sum(delegate(PropertyLineUpdateResult course) { return course.Requests; }); }
        }

        /// <summary>What became of each course, in the order they were looked at.</summary>
        public System.Collections.Generic.List<PropertyLineUpdateResult> Courses = new System.Collections.Generic.List<PropertyLineUpdateResult>
        {
        };
    }

    #endregion

    #region sweep

    /// <summary>
    /// Works out where each due course in a folder has its field of play (<see cref="PropertyLineUpdate"/>),
    /// writes it back, and keeps what was learned in the record beside the courses
    /// (<see cref="PropertyLineRecord"/>) so that a file that has already been looked at is not asked about
    /// again before it is due.
    /// </summary>
    public sealed class PropertyLineSweep
    {
        /// <summary>The folder holds the courses and the record; the update works out each course's line.</summary>
        public PropertyLineSweep(string folder, PropertyLineUpdate update, Func<System.DateTime> clock = null)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new System.ArgumentException("A folder is required.", "folder");
            }

            _folder = folder;
            _update = update ?? throw new System.ArgumentNullException("update");
            // UTC by default, matching the file write times the record compares against.
            _clock = clock ?? (Func<System.DateTime>)(() => System.DateTime.UtcNow);
        }

        private readonly string _folder;
        private readonly PropertyLineUpdate _update;
        private readonly Func<System.DateTime> _clock;
        /// <summary>
        /// The set is swapped for a fresh copy rather than changed in place, so WaitsForTheMap may
        /// read it from another thread while the sweep runs.
        /// </summary>
        private volatile HashSet<string> _waiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tells, by file and course name, whether a course is in use; such a course is left for the next time.</summary>
        public Func<string, string, bool> InUse
        {
            get;
            set;
        }

        /// <summary>
        /// Whether writes are to be held back for now; a course that is ready to be written waits until they
        /// are not.
        /// </summary>
        public Func<bool> WritesHeld
        {
            get;
            set;
        }

        /// <summary>How long the sweep pauses after a course that made requests.</summary>
        public System.TimeSpan PauseAfterRequest
        {
            get;
            set;
        } = System.TimeSpan.FromSeconds(5);

        /// <summary>How often a held write asks again whether it may go ahead.</summary>
        public System.TimeSpan HeldCheckEvery
        {
            get;
            set;
        } = System.TimeSpan.FromSeconds(1);

        /// <summary>Raised with what became of each course as it is done.</summary>
        public event Action<PropertyLineUpdateResult> Finished;

        /// <summary>A pause to use in place of a real one, or null to wait for real.</summary>
        public Func<System.TimeSpan, CancellationToken, Task> Wait
        {
            get;
            set;
        }

        /// <summary>
        /// Whether a course is waiting for a map that could not be reached, or needs the network to be
        /// settled.
        /// </summary>
        public bool WaitsForTheMap(string file)
        {
            return !string.IsNullOrEmpty(file) && _waiting.Contains(file);
        }

        /// <summary>The courses worth looking at: surveyed, not downloaded from elsewhere, and due by the record.</summary>
        public System.Collections.Generic.List<CourseFileSummary> Due(PropertyLineRecord record, System.Collections.Generic.IEnumerable<CourseFileSummary> courses, System.DateTime now)
        {
            System.Collections.Generic.List<CourseFileSummary> due = new System.Collections.Generic.List<CourseFileSummary>();
            foreach (CourseFileSummary course in courses ?? System.Linq.Enumerable.Empty<CourseFileSummary>())
            {
                // Courses not surveyed, or downloaded from elsewhere, are never looked at,
                // whatever the record says.
                if (course == null || !course.IsSurveyed || course.DownloadedFrom != null)
                {
                    continue;
                }

                if (record.IsDue(course.FileName, course.Bytes, course.WrittenUtc, now))
                {
                    due.Add(course);
                }
            }

            return due;
        }

        /// <summary>Looks at every due course in the folder, pausing after each one that made requests.</summary>
        public async Task<PropertyLineSweepResult> RunAsync(CancellationToken cancellation)
        {
            PropertyLineSweepResult result = new PropertyLineSweepResult();
            PropertyLineRecord record = PropertyLineRecord.Load(_folder);
            CourseFolderScan scan = CourseStore.Scan(_folder);
            // Entries for files the folder no longer holds are forgotten before anything is judged
            // due.
            record.KeepOnly(scan.Courses.Select(delegate(CourseFileSummary course) { return course.FileName; }));
            // The waiting set starts from the record, so courses left waiting by an earlier sweep
            // show as waiting from the start of this one.
            _waiting = new HashSet<string>(record.courses.Where(delegate(PropertyLineRecordEntry entry)
            {
                return entry.state == "network";
            }).Select(delegate(PropertyLineRecordEntry entry) { return entry.file; }), StringComparer.OrdinalIgnoreCase);
            // The clock is read once, so every course is judged due at the same moment.
            foreach (CourseFileSummary course in Due(record, scan.Courses, _clock()))
            {
                cancellation.ThrowIfCancellationRequested();
                PropertyLineUpdateResult done;
                // A course in use gets a Skipped result, which the record ignores, so it stays
                // due.
                if (IsInUse(course.FileName, course.Name))
                {
                    done = new PropertyLineUpdateResult
                    {
                        File = course.FileName,
                        Course = course.Name,
                        Outcome = PropertyLineOutcome.Skipped,
                        Reason = "It is in use, so its line waits for the next time the game starts.",
                        InUse = true
                    };
                }
                else
                {
                    try
                    {
                        done = await DoAsync(course, cancellation).ConfigureAwait(false);
                        // Where the file changed while its line was worked out, it is worked out once more,
                        // with the requests made so far counted.
                        if (done.Outcome == PropertyLineOutcome.Skipped
                            && done.Reason == "Its file changed while its line was worked out, so its line waits for the next time the game starts.")
                        {
                            int asked = done.Requests;
                            done = await DoAsync(course, cancellation).ConfigureAwait(false);
                            done.Requests += asked;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cancellation ends the whole sweep; any other fault turns into a failed
                        // result for this course alone.
                        if (ex is OperationCanceledException)
                        {
                            throw;
                        }

                        done = new PropertyLineUpdateResult
                        {
                            File = course.FileName,
                            Course = course.Name,
                            Outcome = PropertyLineOutcome.Failed,
                            Reason = "Its line could not be worked out (" + ex.GetType().Name + ": "
                                + ex.Message.TrimEnd('.', ' ') + ").",
                        };
                    }
                }

                // The record is saved after every course, so a sweep cut short keeps all it had
                // learned.
                Note(record, done);
                result.Courses.Add(done);
                GolfLog.Info("Courses", "Property line: " + done.LogLine);
                if (Finished != null)
                {
                    Finished(done);
                }

                if (done.NetworkFailure)
                {
                    // A map that could not be reached is not asked again in this sweep.
                    _update.NetworkAllowed = false;
                }

                // A course that made requests is followed by a pause before the next one.
                if (done.Requests > 0)
                {
                    await Pause(PauseAfterRequest, cancellation).ConfigureAwait(false);
                }
            }

            return result;
        }

        /// <summary>
        /// The title and detail to show where lines were added; false, with neither, where none were.
        /// </summary>
        public static bool Banner(PropertyLineSweepResult result, out string title, out string detail)
        {
            System.Collections.Generic.List<PropertyLineUpdateResult> added = result == null
                ? new System.Collections.Generic.List<PropertyLineUpdateResult>()
                : result.Courses.Where(delegate(PropertyLineUpdateResult course) { return course.Written; }).ToList();
            title = detail = null;
            if (added.Count == 0)
            {
                return false;
            }

            if (added.Count == 1)
            {
                title = "Property line added";
                detail = ("A property line was added to " + added[0].Course.Trim().TrimEnd('.') + ".").ToUpperInvariant();
            }
            else
            {
                title = "Property lines added";
                detail = "PROPERTY LINES WERE ADDED TO " + added.Count.ToString(CultureInfo.InvariantCulture) + " COURSES.";
            }

            return true;
        }

        /// <summary>
        /// Works out one course's line, waits while writes are held where there is something to write, and
        /// keeps it.
        /// </summary>
        private async Task<PropertyLineUpdateResult> DoAsync(CourseFileSummary course, CancellationToken cancellation)
        {
            PropertyLineWork work = await _update.PrepareAsync(course.FilePath, cancellation).ConfigureAwait(false);
            // Only a result that would rewrite the file waits for writes to be let through.
            if (work.Result.Written)
            {
                while (WritesHeld != null && WritesHeld())
                {
                    await Pause(HeldCheckEvery, cancellation).ConfigureAwait(false);
                }
            }

            cancellation.ThrowIfCancellationRequested();

            // Keep asks this test again just before writing, so a course that has come into use,
            // or a write held back meanwhile, is not written.
            PropertyLineUpdateResult result = _update.Keep(work, delegate()
            {
                return !cancellation.IsCancellationRequested && !IsInUse(course.FileName, course.Name)
                    && (WritesHeld == null || !WritesHeld());
            });
            return result;
        }

        private bool IsInUse(string file, string course)
        {
            return InUse != null && InUse(file, course);
        }

        private void Note(PropertyLineRecord record, PropertyLineUpdateResult done)
        {
            DateTime now = _clock();
            try
            {
                // The file is read after Keep, so the record holds the length and time of what is
                // now on disk; a file that is gone or unreadable is not noted, though the record
                // is saved all the same.
                FileInfo file = new FileInfo(Path.Combine(_folder, done.File));
                if (file.Exists)
                {
                    record.Note(done, file.Length, file.LastWriteTimeUtc, now);
                }
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }

            record.Save(_folder);
            HashSet<string> nowWaiting = new HashSet<string>(_waiting, StringComparer.OrdinalIgnoreCase);
            if (done.NetworkFailure || done.NeedsNetwork)
            {
                // Waits until the map can be reached, and is tried again once it can.
                nowWaiting.Add(done.File);
            }
            else if (done.Outcome != PropertyLineOutcome.Skipped)
            {
                nowWaiting.Remove(done.File);
            }

            // The whole set is replaced at once; see the field.
            _waiting = nowWaiting;
        }

        private System.Threading.Tasks.Task Pause(TimeSpan delay, CancellationToken cancellation)
        {
            if (Wait != null)
            {
                return Wait(delay, cancellation);
            }

            // Task.Delay ends with a cancellation exception when the token fires, which ends the
            // sweep.
            return System.Threading.Tasks.Task.Delay(delay, cancellation);
        }
    }

    /// <summary>
    /// What became of one course's field of play, and how it is described to the log.
    /// </summary>
    public sealed class PropertyLineUpdateResult
    {
        public PropertyLineKind Line;
        public bool NetworkFailure;
        public bool NeedsNetwork;
        public bool InUse;
        public int Requests;
        public string Backup;

        /// <summary>Whether the sweep rewrote this course's file.</summary>
        public bool Written
        {
            // Unchanged, Left, Skipped and Failed never count as written.
            get { return Outcome == PropertyLineOutcome.Added || Outcome == PropertyLineOutcome.Approximate; }
        }

        /// <summary>One line for the log: the course, the reason and the requests made.</summary>
        public string LogLine
        {
            get
            {
                string wait = Requests > 0
                    ? Requests.ToString(CultureInfo.InvariantCulture) + (Requests == 1 ? " request" : " requests")
                        + (From.Length > 0 ? " to " + From : string.Empty)
                    : From.Length > 0 ? From + ", no request" : "no request";
                // The file name stands in where no course name is known; a trailing full stop is
                // taken off the reason so the sentence ends only once.
                return (Course.Length > 0 ? Course : File) + ": " + Reason.TrimEnd('.') + " (" + wait + ").";
            }
        }

        public string File = string.Empty;
        public string Course = string.Empty;
        public PropertyLineOutcome Outcome = PropertyLineOutcome.Unchanged;
        public string Reason = string.Empty;
        public string From = string.Empty;
    }

    /// <summary>
    /// Everything worked out about one course in a sweep, before and after its field of play is (or is not)
    /// written in: the file's text as found, and what it became.
    /// </summary>
    public sealed class PropertyLineWork
    {
        /// <summary>The file's text where a line was drawn against it, for its backup.</summary>
        public string OldText;
        public string NewText;
        public CourseSpec Course;
        public PropertyLineKind LineBefore;
        public SettledPropertyLine Settled;
        /// <summary>What this pass asked of the map.</summary>
        public string Query;
        public string Answer;
        public string Path = string.Empty;
        public PropertyLineUpdateResult Result = new PropertyLineUpdateResult();
    }

    #endregion
}
