using System;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game {
    /// <summary>Starts a finished round someone put on the cloud for their friends to <i>watch</i>: sign in, fetch it, get its course, hand
    /// both to <see cref="RoundStarter.StartWatching"/>. Your own rounds come straight off this PC's saved-round record, so the
    /// list test was never the safety one.</summary>
    public sealed class RoundWatchStarter {
        const string LogCategory = "Watch";

        /// <summary>What's said when you're signed out, for Play's bar and the menu's.</summary>
        public const string SignInFirst = "Sign in to watch rounds.";
        /// <summary>The answer for a round you can't see — a typo, someone else's private round — shared by both refusals.</summary>
        public const string NotYours = "This round isn't one you can watch.";
        public const string Fetching = "Getting the round…";

        readonly Func<LannoRexApp> _app;
        CloudCourseLibrary _library;

        Task<Outcome> _job;
        TournamentSummary _event;
        int _eventRound;
        string _askedAs;

        public RoundWatchStarter(Func<LannoRexApp> app) {
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        /// <summary>The scene a watched round loads — <c>Course</c>.</summary>
        public string CourseSceneName { get; set; } = "Course";

        public bool Busy => _job != null;

        public string Note { get; private set; } = string.Empty;

        /// <summary>The id the last <see cref="Start"/>, kept for <i>Try again</i>.</summary>
        public string RoundId { get; private set; }

        public event Action Changed;

        /// <summary>Ask the cloud for one round. False if there's nothing to watch, a start is already running, or the seat says no.
        /// A refused fetch still comes back <i>true</i>: that is not a click that did nothing, and Play's bar must track the Note.
        /// <paramref name="eventOf"/> ties the round to a season, deciding whether -- and with which score -- it joins the Leagues;
        /// <paramref name="eventRound"/> is the round it played.</summary>
        public bool Start(CloudSeat seat, string roundId, TournamentSummary eventOf = null, int eventRound = 0) {
            // A second Start while one is running is dropped, since only one job is tracked at a
            // time.
            if (Busy || string.IsNullOrWhiteSpace(roundId)) return false;
            RoundId = roundId.Trim();
            _event = eventOf;
            _eventRound = Math.Max(0, eventRound);
            // Recorded before the sign-in test so the round keeps the account it was asked for
            // even if the seat changes during the fetch.
            _askedAs = seat?.AccountId ?? string.Empty;
            var app = _app();
            var cloud = app != null ? app.Cloud : null;
            if (cloud == null || !cloud.Configured || seat == null || !seat.IsSignedIn) {
                Say(SignInFirst);
                return false;
            }
            // Capture the library and its search paths on the main thread; the worker only does file IO on them.
            var library = Library;
            library.Update();
            library.ReloadLinks();
            _job = Task.Run(() => RunAsync(cloud, seat, RoundId, library, cloud.ServerUrl));
            Say(Fetching);
            GolfLog.Info(LogCategory, "Fetching round " + RoundId + " to watch.");
            return true;
        }

        /// <summary>Call once a frame.</summary>
        public void Update() {
            var job = _job;
            if (job == null || !job.IsCompleted) return;
            // Cleared before anything else so Busy is false by the time Say raises Changed and a
            // retry can start.
            _job = null;
            // A faulted or cancelled task has no Result to read, so it becomes a refusal here
            // instead of throwing on the main thread.
            var outcome = job.Status == TaskStatus.RanToCompletion ? job.Result : new Outcome { Refusal = "The cloud could not be reached." };
            if (job.Exception != null) GolfLog.Warn(LogCategory, "Fetching the round failed: " + job.Exception.GetBaseException().Message);
            if (outcome.Round == null || outcome.Course == null) {
                Say(string.IsNullOrEmpty(outcome.Refusal) ? NotYours : outcome.Refusal);
                GolfLog.Info(LogCategory, "Round " + RoundId + " can't be watched: " + Note);
                return;
            }
            // An empty note marks success, so any earlier refusal stays on screen only until a
            // round actually loads.
            Say(string.Empty);
            // The event and whose round this is, kept on the round: Finish reads both to decide the season's scorecard.
            outcome.Round.Event = _event;
            outcome.Round.EventRound = _eventRound;
            outcome.Round.AskedAs = _askedAs ?? string.Empty;
            GolfLog.Info(LogCategory, "Loading " + outcome.Round.PlayerName + "'s round on " + outcome.Course.name + " to watch" + (outcome.Round.CourseChanged ? " (the course has changed since)." : "."));
            RoundStarter.StartWatching(outcome.Round, outcome.Course, CourseSceneName);
        }

        public void ClearNote() {
            // The note is left alone during a fetch so the Fetching text stays until Update
            // replaces it.
            if (Busy || Note.Length == 0) return;
            Say(string.Empty);
        }

        void Say(string note) {
            Note = note ?? string.Empty;
            Changed?.Invoke();
        }

        // Built-ins in the sort order the course list uses, for the same reason SavedRounds sorts them.
        CloudCourseLibrary Library {
            get {
                // Built once and reused, so the built-in names are gathered from the menu only on
                // the first start.
                if (_library != null) return _library;
                var names = new System.Collections.Generic.List<string>();
                foreach (var course in CourseMenu.BuiltInCourses()) if (course != null && !string.IsNullOrWhiteSpace(course.name)) names.Add(course.name);
                _library = new CloudCourseLibrary(() => _app() != null ? _app().Cloud : null, CoursePlayer.CoursesFolder, names);
                return _library;
            }
        }

        /// <summary>The fetch and the course fetch, off the main thread. Handed pieces so it touches no Unity API.</summary>
        static async Task<Outcome> RunAsync(CloudService cloud, CloudSeat seat, string roundId, CloudCourseLibrary library, string server) {
            // A null task means the cloud had no seat to ask with, so it reads as signed out
            // rather than as a refused round.
            var fetching = cloud.RoundReplayAsync(seat, roundId);
            if (fetching == null) return new Outcome { Refusal = SignInFirst };
            var response = await fetching.ConfigureAwait(false);
            // A missing round and a private one both read as not_found, so both get the same
            // answer and neither reveals which it was.
            if (!response.Ok) return new Outcome { Refusal = response.Result.Code == "not_found" ? NotYours : response.Result.Message };
            var replay = response.Value;
            var why = WatchedRound.WhyNot(replay);
            if (why != null) return new Outcome { Refusal = why };
            var round = new WatchedRound(replay);
            var courseName = string.IsNullOrWhiteSpace(replay.courseName) ? "The course" : replay.courseName.Trim();
            // A copy already on disk with the round's own digest is used first, so no course
            // request is made when the exact version it was played on is here.
            var course = CourseAt(library, replay.courseId, replay.courseSha256, server);
            if (course == null) {
                var fetchingCourse = cloud.CourseAsync(seat, replay.courseId);
                if (fetchingCourse == null) return new Outcome { Refusal = SignInFirst };
                var courseResponse = await fetchingCourse.ConfigureAwait(false);
                if (!courseResponse.Ok || courseResponse.Value == null) return new Outcome { Refusal = courseResponse.Result.Code == "not_found" ? CourseUnavailable(courseName) : courseResponse.Result.Message };
                var row = courseResponse.Value;
                // Different digest from theirs, and we're on their ID: their shot record stands either way, and the watch says so.
                round.CourseChanged = !string.Equals(row.sha256?.Trim(), replay.courseSha256?.Trim(), StringComparison.OrdinalIgnoreCase);
                // One already here and linked to this course — maybe the course above, maybe a different version. Reading that,
                // not the server's current version, keeps a published course behind the classics from refusing a round it played to the end.
                course = CourseAt(library, row.id, row.sha256, server);
                if (course == null) {
                    // The links are reloaded after every download attempt, successful or not, so
                    // the next lookup on the main thread sees whatever file the download linked.
                    var downloaded = await library.Download(row).ConfigureAwait(false);
                    library.ReloadLinks();
                    if (!downloaded.Ok) return new Outcome { Refusal = string.IsNullOrEmpty(downloaded.Note) ? CourseUnavailable(courseName) : downloaded.Note };
                    // The download may hand back the parsed course or only the file it wrote; the
                    // file is read back in the second case.
                    course = downloaded.Course ?? CourseInFile(library, downloaded.FileName);
                }
            }
            if (course == null) return new Outcome { Refusal = courseName + " could not be read." };
            // Even a course that was found or downloaded can still turn the round down, such as a
            // changed layout, so this check comes last.
            why = round.WhyNotOn(course);
            return why == null ? new Outcome { Round = round, Course = course } : new Outcome { Refusal = why };
        }

        /// <summary>What's said when someone else's round can't be shown because its course is no longer published. The round stays in
        /// the account; signing in can't change that, so it isn't offered, and a refusal says the state before anything else does.</summary>
        public static string CourseUnavailable(string courseName) =>
            (string.IsNullOrWhiteSpace(courseName) ? "The course" : courseName.Trim()) + " isn't published or has been taken down, so this round can't be shown.";

        /// <summary>The file a course's digest is already saved at here, if any — found through the links record, the same route
        /// <see cref="CloudCourseLibrary"/> keeps a save back to its cloud row by.</summary>
        static CourseSpec CourseAt(CloudCourseLibrary library, string courseId, string sha256, string server) {
            // Without both an id and a digest there is nothing to match a link against, so the
            // course counts as not here.
            if (string.IsNullOrWhiteSpace(courseId) || string.IsNullOrWhiteSpace(sha256)) return null;
            var links = library.Links;
            if (links == null) return null;
            foreach (var link in links.LinkedTo(courseId.Trim(), server)) {
                // Only a link with the same digest counts; a link to the same course at another
                // version is skipped, so a changed course is never silently swapped in.
                if (!string.Equals(link.cloudSha256, sha256.Trim(), StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(link.file)) continue;
                var course = CourseInFile(library, link.file);
                if (course != null) return course;
            }
            return null;
        }

        static CourseSpec CourseInFile(CloudCourseLibrary library, string fileName) {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            try {
                var path = System.IO.Path.Combine(library.CoursesFolder, fileName);
                return System.IO.File.Exists(path) ? CourseStore.FromJson(System.IO.File.ReadAllText(path)) : null;
            } catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is System.ArgumentException || e is Newtonsoft.Json.JsonException) {
                GolfLog.Warn(LogCategory, fileName + " could not be read: " + e.Message);
                return null;
            }
        }

        sealed class Outcome {
            public WatchedRound Round;
            public CourseSpec Course;
            public string Refusal;
        }
    }
}
