using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Where the app's swing cameras live: a hidden object of their own with one camera session,
    /// which follows the settings and cuts a clip of the frames for every struck shot. Clips are
    /// named after the shot's record when it turns up, tracked for the body when the settings ask
    /// for it, and then written to the player's folder on a background thread. Touched from the
    /// app's main thread only.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingCameraRig : MonoBehaviour
    {
        public const string LogCategory = "SwingCamera";

        /// <summary>
        /// How long a clip may wait for the shot's record to turn up, to be named after it, before
        /// it is saved under the name it has.
        /// </summary>
        public const double LongestWaitForRecord = 20;

        /// <summary>
        /// How long a clip may wait for its frames to be read for a body before it is written
        /// without the body numbers.
        /// </summary>
        public const double LongestWaitForTracking = 60;

        static SwingCameraRig s_rig;
        SwingCameraSession _session;
        SwingBodyTracker _tracker;
        SwingCameraSettings _trying;             // the setup card's draft, while it is being tried
        LannoRexApp _app;
        string _saveFolder;
        bool _hooked;
        bool _ready;
        double _now;
        readonly Queue<SwingClip> _toTrack = new Queue<SwingClip>();

        /// <summary>A clip not yet saved, and what it is waiting for.</summary>
        sealed class Unsaved
        {
            public SwingClip Clip;
            public Shot Shot;
            public string Session;
            public double CutAt;
            public bool Named;
        }

        readonly List<Unsaved> _unsaved = new List<Unsaved>();

        /// <summary>The app's rig, once one is standing; set by Attach.</summary>
        public static SwingCameraRig Current { get { return s_rig; } }

        /// <summary>
        /// A clip has been cut. Reported on the thread that runs Unity's main loop.
        /// </summary>
        public event Action<SwingClip> ClipReady;

        /// <summary>
        /// The body pose model has finished with a clip, or there was no model to ask.
        /// </summary>
        public event Action<SwingClip> ClipTracked;

        /// <summary>The last clip the rig cut.</summary>
        public SwingClip LastClip { get; private set; }

        /// <summary>True when the pose model could not be loaded or none is installed; judged at the moment asked.</summary>
        public bool NoPoseModel { get { return _tracker != null && _tracker.NoModel || !SwingPoseModels.Installed; } }

        /// <summary>The camera session behind the rig, once built.</summary>
        public SwingCameraSession Session { get { return _session; } }

        /// <summary>
        /// The app's rig, made the first time asked for and kept across scenes, hooked to the
        /// given app.
        /// </summary>
        public static SwingCameraRig Attach(LannoRexApp app)
        {
            if (s_rig == null)
            {
                var holder = new GameObject("Swing cameras");
                // DontDestroyOnLoad is only called while playing, so the rig outlives scene loads
                // in play mode but not in the editor.
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(holder);
                s_rig = holder.AddComponent<SwingCameraRig>();
            }
            s_rig.EnsureReady();
            s_rig.Hook(app);
            return s_rig;
        }

        /// <summary>
        /// Gives the session its cameras: one source and one encoder per angle. EnsureReady does it
        /// for the machine's webcams; a test does it with a fake source or encoder.
        /// </summary>
        public void Use(SwingCameraSession.SourceMaker makeSource, Func<SwingAngle, ISwingFrameEncoder> makeEncoder)
        {
            if (_session != null) _session.Dispose();
            _session = new SwingCameraSession(makeSource, makeEncoder);
            _session.ClipCut += OnClipCut;
        }

        void Awake()
        {
            // A second rig destroys itself so the static always points at one rig and one camera
            // session.
            if (s_rig != null && s_rig != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            s_rig = this;
            EnsureReady();
        }

        /// <summary>
        /// Sets up the save folder, the session, the body tracker and the shot record hook the
        /// first time. Called by Attach as well as Awake.
        /// </summary>
        public void EnsureReady()
        {
            // Guarded so that Attach and Awake both calling this still subscribe to ShotRecorded
            // only once.
            if (_ready) return;
            _ready = true;
            if (_saveFolder == null) _saveFolder = Application.persistentDataPath;
            if (_session == null)
            {
                Use((angle, device, width, height) => new WebCamSwingSource(angle, device, width, height),
                    angle => new JpegSwingEncoder(SwingAngles.Title(angle)));
            }
            _tracker = new SwingBodyTracker();
            _tracker.Tracked += OnTracked;
            SessionRecorder.ShotRecorded += OnShotRecorded;
        }

        /// <summary>Where clips are kept.</summary>
        public string SaveFolder { get { return _saveFolder; } set { _saveFolder = value; } }

        void Hook(LannoRexApp app)
        {
            // Hooking the same app again does nothing, so its events are never subscribed twice; a
            // different app is unhooked first.
            if (_app == app && _hooked) return;
            Unhook();
            _app = app;
            if (_app != null)
            {
                _app.ShotReceived += OnShot;
                _app.SettingsChanged += OnSettingsChanged;
                _hooked = true;
            }
            // Runs even with no app, so the cameras follow the draft being tried, or get null when
            // there is neither.
            OnSettingsChanged();
        }

        void Unhook()
        {
            // ReferenceEquals skips Unity's destroyed-object check, so an app already destroyed is
            // still unsubscribed.
            if (_hooked && !ReferenceEquals(_app, null))
            {
                _app.ShotReceived -= OnShot;
                _app.SettingsChanged -= OnSettingsChanged;
            }
            _hooked = false;
        }

        /// <summary>
        /// The settings the cameras should follow: the setup card's draft copy while it is being
        /// tried, else the app's own.
        /// </summary>
        SwingCameraSettings Wanted
        {
            get
            {
                if (_trying != null) return _trying;
                if (_app == null || _app.Settings == null) return null;
                return _app.Settings.swingCamera;
            }
        }

        void OnSettingsChanged()
        {
            if (_session != null) _session.Follow(Wanted);
        }

        /// <summary>
        /// Tries a setting out on the cameras without saving it: the setup card's TRY button. The
        /// cameras follow a copy of the draft until StopTrying.
        /// </summary>
        public void Try(SwingCameraSettings draft)
        {
            // A copy is followed, so edits to the draft on the card do not reach the cameras until
            // Try is called again.
            _trying = draft != null ? draft.Clone() : null;
            if (_session != null) _session.Follow(Wanted);
        }

        /// <summary>
        /// Stops the trying and puts the saved setting back on the cameras.
        /// </summary>
        public void StopTrying()
        {
            if (_trying == null) return;
            _trying = null;
            if (_session != null) _session.Follow(Wanted);
        }

        /// <summary>
        /// The live picture of an angle's camera, for its setup card; null when there is no session
        /// or no picture.
        /// </summary>
        public Texture PreviewOf(SwingAngle angle)
        {
            if (_session == null) return null;
            ISwingFrameSource source = _session.SourceFor(angle);
            return source != null ? source.Preview : null;
        }

        /// <summary>
        /// The state of an angle's camera, as text, for the setting card: empty when there is no
        /// such camera or it is running, else why it is off.
        /// </summary>
        public string ProblemOf(SwingAngle angle)
        {
            ISwingFrameSource source = _session != null ? _session.SourceFor(angle) : null;
            if (source == null) return string.Empty;
            if (source.IsRunning) return string.Empty;
            if (!string.IsNullOrEmpty(source.Problem)) return source.Problem;
            return "The " + SwingAngles.Title(angle) + " camera is starting.";
        }

        void OnShot(Shot shot)
        {
            if (_session == null || !SwingClipTrigger.Wants(shot, RoundWatch.IsSelected)) return;
            SwingLink link = SwingClipTrigger.LinkOf(shot, DirectLink.Kind, DirectLink.DeviceName);
            NoteShot(shot, link, Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Hands a struck shot to the camera session, which cuts its clip when the settings let it
        /// (see OnClipCut). Returns false when there is no session or it did not take the shot.
        /// </summary>
        public bool NoteShot(Shot shot, SwingLink link, double now)
        {
            return _session != null && _session.NoteShot(shot, link, now);
        }

        void Update()
        {
            Tick(Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Advances the session and the body tracking, starting the next clip waiting to be
        /// tracked, and saves the clips that are ready.
        /// </summary>
        public void Tick(double now)
        {
            _now = now;
            if (_session != null) _session.Tick(now);
            if (_tracker != null)
            {
                // The tracker takes one clip at a time; a clip with no model to ask is reported
                // right away as tracked.
                if (!_tracker.Busy && _toTrack.Count > 0)
                {
                    SwingClip next = _toTrack.Dequeue();
                    if (!_tracker.Start(next))
                    {
                        if (ClipTracked != null) ClipTracked(next);
                    }
                }
                _tracker.Tick(now);
            }
            SaveWhatIsReady(now, false);
        }

        void OnClipCut(SwingClip clip, Shot shot)
        {
            LastClip = clip;
            SwingCameraSettings caps = _session.Settings;
            // CutAt uses the time of the latest Tick; both waits below are measured from it.
            _unsaved.Add(new Unsaved { Clip = clip, Shot = shot, Session = SessionStats.Log.SessionId, CutAt = _now });
            if (caps.bodyTracking)
            {
                // Only the newest clip waits to be tracked; an older one still waiting is saved
                // without its body numbers.
                _toTrack.Clear();
                _toTrack.Enqueue(clip);
            }
            else
            {
                clip.Tracked = true;
            }
            if (ClipReady != null) ClipReady(clip);
        }

        void OnTracked(SwingClip clip)
        {
            if (ClipTracked != null) ClipTracked(clip);
        }

        void OnShotRecorded(Shot shot, ShotRecord record)
        {
            if (record == null) return;
            // The first unnamed clip of the same shot is the one the record belongs to.
            foreach (Unsaved u in _unsaved)
            {
                // The first unnamed clip of a matching shot is named; one already named is
                // skipped, so a clip is never renamed.
                if (u.Named || !SwingClipTrigger.SameShot(u.Shot, shot)) continue;
                u.Clip.Name = SwingClipNames.ForShot(record.LocalShotId);
                u.Named = true;
                if (!string.IsNullOrEmpty(record.SessionId)) u.Session = record.SessionId;
                break;
            }
        }

        /// <summary>
        /// Saves every clip whose window is settled (its shot's record has turned up, or the
        /// wait ran out; and the pose model has finished with its frames, or given up
        /// on them), either on the spot (<c>everything</c>: quit) or on a background thread.
        /// </summary>
        /// <param name="now">The time to judge waits by.</param>
        void SaveWhatIsReady(double now, bool everything)
        {
            for (int i = 0; i < _unsaved.Count; i++)
            {
                Unsaved u = _unsaved[i];
                // Decided on the thread owning _unsaved: a clip is saved at most once, and a shot's
                // record names that clip before that (OnShotRecorded).
                bool namedOrSuperseded = u.Named || i < _unsaved.Count - 1 ||
                    now - u.CutAt > LongestWaitForRecord;
                // An older clip the tracker is not working on counts as tracked, because it was
                // dropped from the tracking queue and would otherwise wait a full minute.
                bool tracked = u.Clip.Tracked || now - u.CutAt > LongestWaitForTracking ||
                    i < _unsaved.Count - 1 && _tracker?.Clip != u.Clip;
                if (!everything && (!namedOrSuperseded || !tracked)) continue;
                // Removed before the keep check, so even a clip that is not kept leaves the list
                // and is never looked at again.
                _unsaved.RemoveAt(i--);
                SwingClipKeep keep = _session != null ? _session.Settings.keepClips : default(SwingClipKeep);
                if (keep == SwingClipKeep.Off || string.IsNullOrEmpty(_saveFolder)) continue;
                string folder = SwingClipNames.SessionFolder(_saveFolder, u.Session);
                SwingClip clip = u.Clip;
                // Values are copied into locals so the background task does not read fields the
                // main thread may change later.
                string save = _saveFolder;
                if (everything)
                {
                    Write(clip, folder, save, keep);
                }
                else
                {
                    // Writing happens off the main thread; only files are touched, and errors are
                    // caught and logged in Write.
                    Task.Run(() => Write(clip, folder, save, keep));
                }
            }
        }

        /// <summary>
        /// Writes a clip into its session folder: one AVI per view and the clip's numbers as JSON,
        /// then prunes old clips as the keep setting says. Touches only files, so it is safe to run
        /// on a background thread.
        /// </summary>
        public static void Write(SwingClip clip, string folder, string saveFolder, SwingClipKeep keep)
        {
            try
            {
                foreach (SwingClipView view in clip.Views)
                {
                    var jpegs = new List<byte[]>(view.Frames.Count);
                    foreach (SwingFrame frame in view.Frames) jpegs.Add(frame.Jpeg);
                    MjpegAviWriter.WriteFile(SwingClipNames.VideoFile(folder, clip.Name, view.Angle),
                        view.Width, view.Height, view.FramesPerSecond, jpegs);
                }
                System.IO.File.WriteAllText(SwingClipNames.InfoFile(folder, clip.Name), JsonConvert.SerializeObject(SwingClipInfo.Of(clip), Formatting.Indented));
                // After each save, older clips are pruned as the keep setting says, with 50 passed
                // as the limit.
                int pruned = SwingClipNames.Prune(saveFolder, keep, 50);
                GolfLog.Info(LogCategory, "Saved the swing clip " + clip.Name + " in " + folder +
                    (pruned > 0 ? "; " + pruned + " old clip file(s) deleted." : "."));
            }
            catch (Exception caught)
            {
                GolfLog.Warn(LogCategory, "The swing clip " + clip.Name + " could not be saved: " + caught.Message);
            }
        }

        void OnApplicationQuit()
        {
            // double.MaxValue makes every wait expire, and everything writes on this thread, since
            // a background task may not finish before the app exits.
            SaveWhatIsReady(double.MaxValue, true);
        }

        void OnDestroy()
        {
            // A rig that lost the singleton race has nothing to release and must not clear the
            // static of the one that won.
            if (s_rig != this) return;
            Release();
        }

        /// <summary>Unhooks, saves the clips that are left and stops the cameras and the tracker.</summary>
        public void Release()
        {
            Unhook();
            SessionRecorder.ShotRecorded -= OnShotRecorded;
            if (Application.isPlaying) SaveWhatIsReady(double.MaxValue, true);
            if (_session != null) _session.Dispose();
            _session = null;
            if (_tracker != null) _tracker.Dispose();
            _tracker = null;
            s_rig = null;
        }

        /// <summary>Destroys an object immediately when not playing; deferred otherwise.</summary>
        public static void DestroyThing(UnityEngine.Object thing)
        {
            if (thing == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(thing);
            else UnityEngine.Object.DestroyImmediate(thing);
        }
    }
}
