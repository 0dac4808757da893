using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.CourseImport;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LannoRex.Game
{
    /// <summary>
    /// Brings every course's property lines up to date once, in the background
    /// and while the game is running, a little after startup.
    /// </summary>
    /// <remarks>
    /// Behind a small delay, so starting the game is not slowed down by it.
    /// Runs nothing at all when property-lines.hold sits in the Courses folder.
    /// </remarks>
    internal sealed class PropertyLineUpkeep : MonoBehaviour
    {
        /// <summary>
        /// Tag for every log line this host writes, so its messages group with the rest of the
        /// course logging.
        /// </summary>
        const string LogCategory = "Courses";

        /// <summary>
        /// Measured on the real-time clock from Awake, so a paused or slowed game still starts the
        /// sweep on time.
        /// </summary>
        public const float StartAfterSeconds = 10f;

        /// <summary>
        /// A file named property-lines.hold in the Courses folder keeps this
        /// from running at all.
        /// </summary>
        public const string HoldFileName = "property-lines.hold";

        /// <summary>
        /// Update does nothing between looks; twice a second is often enough to keep the snapshot
        /// current without working every frame.
        /// </summary>
        const float LookEverySeconds = .5f;
        /// <summary>
        /// How long the finished sweep's banner stays up once a toast can show it.
        /// </summary>
        const float BannerSeconds = 6f;
        const string TestSceneName = "InitTestScene";

        /// <summary>
        /// The one host for the whole run; Install returns early while it is set, so scene loads
        /// never add a second sweep.
        /// </summary>
        static PropertyLineUpkeep s_host;

        /// <summary>
        /// What the game is doing now: refreshed on the main thread and read
        /// by the worker. Null while nothing has refreshed it, which counts as
        /// in use.
        /// </summary>
        static volatile InUseNow s_now;

        /// <summary>
        /// The sweep this host started; null before it begins.
        /// </summary>
        static volatile PropertyLineSweep s_sweep;

        CancellationTokenSource _cancel;
        HttpWebClient _http;
        Task<PropertyLineSweepResult> _work;
        float _startAt;
        float _nextLook;
        bool _finished;
        bool _stopped;

        string _bannerTitle;
        string _bannerDetail;
        PauseMenu _menu;

        /// <summary>
        /// Static fields survive a play-mode start when domain reload is off, so they are cleared
        /// before any scene loads or Install would see a stale host.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget()
        {
            s_host = null;
            s_now = null;
            s_sweep = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Nothing is installed in batch runs or in test scenes.
            if (s_host != null || Application.isBatchMode
                || SceneManager.GetActiveScene().name.StartsWith(TestSceneName, StringComparison.Ordinal))
            {
                return;
            }
            var host = new GameObject("Property Line Upkeep");
            // The host must outlive scene changes, or loading a course would destroy it and cancel
            // the sweep partway.
            DontDestroyOnLoad(host);
            s_host = host.AddComponent<PropertyLineUpkeep>();
        }

        /// <summary>
        /// True while a sweep that has not finished still waits for the map
        /// before it writes this course's file.
        /// </summary>
        public static bool WaitsForTheMap(string file)
        {
            var sweep = s_sweep;
            return sweep != null && sweep.WaitsForTheMap(file);
        }

        /// <summary>
        /// A note telling why a course carries no property line, or null when
        /// there is nothing to tell. <paramref name="coming"/> is false when
        /// the game will not add one later.
        /// </summary>
        public static string NoLineNote(CourseSpec course, out bool coming)
        {
            coming = true;
            if (course == null || course.survey == null || course.downloadedFrom != null)
            {
                return null;
            }
            if (PropertyLineUpdate.KindOf(course.survey) != PropertyLineKind.None)
            {
                return null;
            }

            string folder = CoursePlayer.CoursesFolder;
            string file = CourseStore.FileNameFor(course.name);
            if (WaitsForTheMap(file))
            {
                return "The property line will be added the next time the game can reach the map.";
            }

            if (CourseCloudLinks.HoldsCloudCopy(folder, file, CourseStore.Fingerprint(course)))
            {
                coming = false;
                return "This course is saved in a cloud as it is, so the game leaves it without a property line.";
            }

            var record = PropertyLineRecord.Load(folder);
            var entry = record.Find(file);
            if (entry == null)
            {
                return null;
            }
            if (entry.state == "left")
            {
                coming = false;
                return "The game couldn't add a property line to this course's file without changing more of it, so it was left as it is.";
            }
            if (entry.state == "failed")
            {
                return "The game couldn't add a property line to this course last time. It will try again later.";
            }
            return null;
        }

        void Awake()
        {
            // Awake runs once, so the delay counts from when the host was made, not from each
            // scene load.
            _startAt = Time.realtimeSinceStartup + StartAfterSeconds;
            Application.quitting += Stop;
        }

        void OnDestroy()
        {
            Application.quitting -= Stop;
            Stop();
        }

        void Update()
        {
            float t = Time.realtimeSinceStartup;
            // Once stopped, either by the hold file or by shutdown, the host never looks or begins
            // again.
            if (_stopped || t < _nextLook)
            {
                return;
            }
            _nextLook = t + LookEverySeconds;

            // The snapshot is refreshed before Begin, so the worker's first read already sees the
            // current game rather than null.
            Look();

            if (_work == null)
            {
                if (t >= _startAt)
                {
                    Begin();
                }
                return;
            }
            // Finish runs at most once; _finished keeps a completed task from being handled on
            // every later look.
            if (!_finished && _work.IsCompleted)
            {
                Finish();
            }
            // A banner waits here across looks until Tell finds a place to show it.
            if (_bannerTitle != null)
            {
                Tell();
            }
        }

        static void Look()
        {
            bool inEditor = CourseMenu.AnyOpen;
            string playing = CoursePlayer.CourseInPlay;
            CourseSpec chosen = CoursePlayer.Selected;
            string chosenName = chosen == null ? null : chosen.name;
            ImportJob job = CourseImportWork.Current;
            var prev = s_now;
            // A new snapshot is published only when something changed; the worker reads s_now
            // without a lock, so each one is replaced whole and never edited in place.
            if (prev == null || !prev.Same(inEditor, playing, chosenName, job))
            {
                s_now = new InUseNow(inEditor, playing, chosenName, job);
            }
        }

        void Begin()
        {
            string folder = CoursePlayer.CoursesFolder;
            // The hold file is checked only at Begin, so adding it after the sweep has started
            // does not stop that sweep.
            if (File.Exists(Path.Combine(folder, HoldFileName)))
            {
                GolfLog.Info(LogCategory, "The courses' property lines wait: property-lines.hold is in the Courses folder.");
                _stopped = true;
                return;
            }
            var app = UnityEngine.Object.FindFirstObjectByType<LannoRexApp>();
            CloudService cloud = app == null ? null : app.Cloud;
            // No server is passed when the cloud is missing or not configured.
            string server = cloud == null || !cloud.Configured ? null : cloud.ServerUrl;
            // Reachability is read once; a network that comes or goes during the sweep is not seen
            // by it.
            bool network = Application.internetReachability != NetworkReachability.NotReachable;
            _http = new HttpWebClient(Application.version);
            var update = new PropertyLineUpdate(_http)
            {
                ServerUrl = server,
                NetworkAllowed = network,
                SavedInCloud = (file, fingerprint) => CourseCloudLinks.HoldsCloudCopy(folder, file, fingerprint),
            };
            var sweep = new PropertyLineSweep(folder, update)
            {
                InUse = InUse,
                WritesHeld = () =>
                {
                    // Read into a local once so the null check and Held come from the same
                    // snapshot.
                    var now = s_now;
                    // Nothing known about the game yet counts as held.
                    return now == null || now.Held;
                },
            };

            // Published before the task starts, so WaitsForTheMap can answer as soon as the sweep
            // can run.
            s_sweep = sweep;
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            // The token is passed to Task.Run as well, so a cancel before the task is scheduled
            // leaves it cancelled and never started.
            _work = Task.Run(() => sweep.RunAsync(token), token);
        }

        /// <summary>
        /// True while rewriting this course's file right now would be wrong:
        /// it is being played, it is chosen, or an unfinished import writes
        /// the same file or this course.
        /// </summary>
        static bool InUse(string file, string course)
        {
            var now = s_now;
            if (now == null)
            {
                // Nothing known yet means every file is treated as in use.
                return true;
            }
            if (Named(file, now.Playing) || Named(file, now.Chosen))
            {
                return true;
            }
            ImportJob job = now.Job;
            if (job != null && !job.IsDone)
            {
                // An unfinished import of a different file can still write this course under its
                // name, so that is asked of the job; the same file is always in use.
                if (!string.Equals(job.FileName, file, StringComparison.OrdinalIgnoreCase))
                {
                    // A missing course name is passed as empty so the job is never handed a null
                    // name.
                    return job.Writes(new CourseSpec { name = course ?? string.Empty });
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a file is the given course's, without regard to letter case.
        /// </summary>
        static bool Named(string file, string course)
        {
            return course != null
                   && string.Equals(file, CourseStore.FileNameFor(course), StringComparison.OrdinalIgnoreCase);
        }

        void Finish()
        {
            _finished = true;

            // A cancelled sweep shows no banner and logs nothing.
            if (_work.Status == TaskStatus.RanToCompletion)
            {
                if (PropertyLineSweep.Banner(_work.Result, out string title, out string detail))
                {
                    _bannerTitle = title;
                    _bannerDetail = detail;
                }
            }
            else if (_work.IsFaulted)
            {
                GolfLog.Warn(LogCategory, "The courses' property lines could not be brought up to date: "
                    + _work.Exception.GetBaseException().Message);
            }

            // The client is needed only by the sweep and is let go once the sweep has ended.
            _http?.Dispose();
            _http = null;
        }

        void Tell()
        {
            if (_menu == null)
            {
                _menu = UnityEngine.Object.FindFirstObjectByType<PauseMenu>();
            }
            // The banner is kept while the pause menu is closed, on its landing view, or a course
            // menu is open; it shows at the next look that finds none of these.
            if (_menu == null || !_menu.IsOpen || _menu.LandingVisible || CourseMenu.AnyOpen)
            {
                return;
            }
            var toast = _menu.GetComponent<HudToast>();
            if (toast == null)
            {
                toast = UnityEngine.Object.FindFirstObjectByType<HudToast>();
            }
            // A toast already up is not replaced; the banner waits for it to end.
            if (toast == null || toast.IsShowing)
            {
                return;
            }
            toast.Show(_bannerTitle, _bannerDetail, BannerSeconds);
            // Clearing the banner after Show makes it appear only once.
            _bannerTitle = null;
            _bannerDetail = null;
        }

        /// <summary>
        /// Winding down while the game is closing must not touch anything
        /// being torn down, so this only cancels and lets go: the sweep ends
        /// on its own and whatever it had saved is the record.
        /// </summary>
        void Stop()
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            // Cancel only asks; the sweep may still be writing, so the client is disposed after
            // the task ends, not now.
            _cancel?.Cancel();
            HttpWebClient http = _http;
            _http = null;
            if (_work != null)
            {
                _work.ContinueWith(done =>
                {
                    // Reading Exception marks a faulted task as observed, so its error is not
                    // raised again as unobserved.
                    _ = done.Exception;
                    http?.Dispose();
                }, TaskScheduler.Default);
            }
            else
            {
                http?.Dispose();
            }
        }

        /// <summary>
        /// A snapshot of what the game is doing, taken on the main thread and
        /// read by the sweep's.
        /// </summary>
        sealed class InUseNow
        {
            /// <summary>
            /// Held is filled from whether a course menu is open; while true, the sweep holds its
            /// writes.
            /// </summary>
            public readonly bool Held;
            public readonly string Playing;
            public readonly string Chosen;
            public readonly ImportJob Job;

            public InUseNow(bool held, string playing, string chosen, ImportJob job)
            {
                Held = held;
                Playing = playing;
                Chosen = chosen;
                Job = job;
            }

            /// <summary>
            /// Jobs are compared by reference, so a new import job counts as a change even when it
            /// writes the same file.
            /// </summary>
            public bool Same(bool held, string playing, string chosen, ImportJob job)
            {
                return held == Held
                       && string.Equals(playing, Playing, StringComparison.Ordinal)
                       && string.Equals(chosen, Chosen, StringComparison.Ordinal)
                       && ReferenceEquals(job, Job);
            }
        }
    }
}
