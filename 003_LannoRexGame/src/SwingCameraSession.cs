using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The cameras of the swing views, together with the clips cut from what they saw. The
    /// sources and encoders are made by the caller, so this part works without a real camera.
    /// </summary>
    public sealed class SwingCameraSession : IDisposable
    {
        /// <summary>Makes the source of one camera. It is asked again whenever the chosen
        /// device or its size changes.</summary>
        public delegate ISwingFrameSource SourceMaker(SwingAngle angle, string device, int width, int height);

        private readonly SourceMaker _makeSource;
        private readonly Func<SwingAngle, ISwingFrameEncoder> _makeEncoder;
        private readonly Dictionary<SwingAngle, Camera> _cameras = new Dictionary<SwingAngle, Camera>();
        private readonly List<Pending> _pending = new List<Pending>();
        private SwingCameraSettings _settings = new SwingCameraSettings();

        public SwingCameraSession(SourceMaker makeSource, Func<SwingAngle, ISwingFrameEncoder> makeEncoder)
        {
            _makeSource = makeSource ?? throw new ArgumentNullException(nameof(makeSource));
            _makeEncoder = makeEncoder ?? throw new ArgumentNullException(nameof(makeEncoder));
        }

        /// <summary>Raised when a clip is ready, together with the shot it belongs to.</summary>
        public event System.Action<SwingClip, Shot> ClipCut;

        public SwingCameraSettings Settings => _settings;

        /// <summary>The live sources in angle order.</summary>
        public IEnumerable<ISwingFrameSource> Sources
        {
            get
            {
                foreach (var angle in SwingAngles.All)
                    if (_cameras.TryGetValue(angle, out var camera)) yield return camera.Source;
            }
        }

        /// <summary>The source for an angle, or null if its camera is not making pictures.</summary>
        public ISwingFrameSource SourceFor(SwingAngle angle)
            => _cameras.TryGetValue(angle, out var camera) ? camera.Source : null;

        /// <summary>The frames held for an angle, or null if it has no camera.</summary>
        public SwingFrameRing RingFor(SwingAngle angle)
            => _cameras.TryGetValue(angle, out var camera) ? camera.Ring : null;

        public bool Capturing
        {
            get
            {
                foreach (var camera in _cameras.Values)
                    if (camera.Source.IsRunning) return true;
                return false;
            }
        }

        /// <summary>How many shots are still waiting for their clip to be cut.</summary>
        public int PendingCount => _pending.Count;

        /// <summary>
        /// Takes the cameras up to the chosen devices. Called whenever the player changes one;
        /// a camera whose device and size are unchanged is left running.
        /// </summary>
        public void Follow(SwingCameraSettings settings)
        {
            // The settings are copied before they are sanitized, so the caller's object is never
            // altered.
            _settings = settings != null ? settings.Clone() : new SwingCameraSettings();
            _settings.Sanitize();
            SwingCameraSettings.SizeOf(_settings.resolution, out int width, out int height);

            foreach (var angle in SwingAngles.All)
            {
                var device = _settings.DeviceFor(angle);
                _cameras.TryGetValue(angle, out var camera);

                // A camera is reopened only when its device or its size changes; any other
                // settings change leaves it running with its buffer intact.
                if (camera != null && camera.Source.Device == device && camera.Width == width && camera.Height == height) continue;
                // The old camera is closed before its replacement is made, so the same device is
                // never held open twice.
                if (camera != null) { Close(camera); _cameras.Remove(angle); }
                if (string.IsNullOrEmpty(device)) continue;

                camera = new Camera { Width = width, Height = height, Source = _makeSource(angle, device, width, height) };
                // A maker that returns null leaves the angle without a camera, and the angle
                // counts as not capturing.
                if (camera.Source == null) continue;

                camera.Encoder = _makeEncoder(angle);
                camera.Source.Start();
                _cameras[angle] = camera;
            }
        }

        /// <summary>
        /// Asks for a clip for a shot that has just arrived. The clip is cut once the expected
        /// strike, worked out from the arrival time and the link, has come due.
        /// </summary>
        public bool NoteShot(Shot shot, SwingLink link, double now)
        {
            if (shot == null) return false;
            // With no camera there is nothing to cut from, so the shot is never queued.
            if (_cameras.Count == 0) return false;

            var predicted = SwingClipTiming.ExpectedImpact(now, link, _settings.clipTimingSeconds);
            _pending.Add(new Pending { Shot = shot, Link = link,
                Expected = predicted, CutAt = SwingClipTiming.CutTime(predicted, link) });
            return true;
        }

        /// <summary>Call once a frame: fills the buffers and cuts whatever has come due.</summary>
        public void Tick(double now)
        {
            foreach (var camera in _cameras.Values)
            {
                // Each callback reads its own camera through this copy, so frames never land in
                // another angle's ring.
                var owner = camera;
                camera.Source.Poll(now, raw =>
                {
                    if (owner.Encoder != null) owner.Encoder.Submit(raw, frame => owner.Ring.Add(frame));
                });
            }

            for (int i = 0; i < _pending.Count; i++)
            {
                // Shots come due in any order, so the whole list is walked rather than stopping at
                // the first that is not yet due.
                if (_pending[i].CutAt > now) continue;
                // The index steps back after the removal so the entry that slides into this slot
                // is still checked.
                var due = _pending[i]; _pending.RemoveAt(i--);
                var clip = Cut(due);
                if (clip != null) ClipCut?.Invoke(clip, due.Shot);
            }
        }

        /// <summary>
        /// Cuts one clip from what the cameras hold: the window is taken around the predicted
        /// strike, the cameras' own times are lined up and the strike is found, the window is
        /// re-taken around it, and every angle is given its own nearest frame of it.
        /// </summary>
        private SwingClip Cut(Pending due)
        {
            var search = SwingClipTiming.SearchSeconds(due.Link);
            var windows = new List<IReadOnlyList<SwingFrame>>();
            foreach (var camera in _cameras.Values)
                windows.Add(camera.Ring.Window(due.Expected - search - 0.1, due.Expected + search + 0.1));

            var offset = SwingClipTiming.RefineAll(windows, due.Expected, search, out bool measured);

            var views = new List<SwingClipView>();
            foreach (var angle in SwingAngles.All)
            {
                if (!_cameras.TryGetValue(angle, out var camera)) continue;
                // The clip runs from 2.5 s before the strike to 1.5 s after it, about 4 s in all,
                // and it must fit inside the 8 s each ring holds.
                var frames = camera.Ring.Window(offset - 2.5, offset + 1.5);
                // A single frame cannot be played back as motion, so an angle with fewer than two
                // frames is left out of the clip.
                if (frames.Count < 2) continue;
                views.Add(new SwingClipView(angle, frames, SwingClipTiming.NearestFrame(frames, offset)));
            }

            if (views.Count == 0)
            {
                GolfLog.Info("SwingCamera", $"No swing clip for shot #{due.Shot.ShotNumber}: the cameras had no pictures of it.");
                return null;
            }

            var clip = new SwingClip(SwingClipNames.ForUnrecordedShot(due.Shot.TimestampUtc, due.Shot.ShotNumber),
                offset, measured, due.Link, views);
            GolfLog.Info("SwingCamera", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Swing clip of shot #{0}: {1:F1} s, {2} camera(s), strike {3} ({4}).",
                due.Shot.ShotNumber, clip.Seconds, views.Count, measured ? "seen in the pictures" : "from the shot's arrival", due.Link));
            return clip;
        }

        /// <summary>Forgets the shots waiting for their clip.</summary>
        public void ForgetPending() => _pending.Clear();

        private static void Close(Camera camera)
        {
            camera.Encoder?.Dispose();
            camera.Source?.Dispose();
            // The ring is cleared so that, once a camera is reopened at a new size, frames of the
            // old size never mix with the new ones.
            camera.Ring.Clear();
        }

        public void Dispose()
        {
            foreach (var camera in _cameras.Values) Close(camera);
            _cameras.Clear();
            _pending.Clear();
        }

        private sealed class Camera
        {
            public ISwingFrameSource Source;
            public ISwingFrameEncoder Encoder;
            public int Width;
            public int Height;
            /// <summary>
            /// Each ring holds up to 8 seconds or 600 frames, which is 20 seconds at 30 frames a
            /// second, so at that rate the time limit is the one reached first.
            /// </summary>
            public readonly SwingFrameRing Ring = new SwingFrameRing(8d, 600);
        }

        private sealed class Pending
        {
            public Shot Shot;
            public SwingLink Link;
            public double Expected;
            public double CutAt;
        }
    }
}
