using System;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Where the game gets its body tracker from: one factory, set by whatever bundles a pose
    /// model. When nobody set one, body tracking is off and the clip plays without the overlay.
    /// </summary>
    public static class SwingPoseModels
    {
        /// <summary>Null until a pose model has been installed.</summary>
        public static Func<ISwingPoseModel> Factory { get; set; }

        /// <summary>Whether a model is on hand to track with.</summary>
        public static bool Installed { get { return Factory != null; } }
    }

    /// <summary>
    /// Body tracking for a swing clip: decodes each recorded frame of each view and runs the pose
    /// model over it, one frame at a time, then measures the body from the first view that yields
    /// numbers. One clip at a time, on the main thread, a step per tick; a frame the model takes
    /// too long over ends the tracking of that clip.
    /// </summary>
    public sealed class SwingBodyTracker : IDisposable
    {
        /// <summary>
        /// How dark a frame may be before it is skipped rather than given to the model.
        /// </summary>
        public const float DarkestReadable = 0.06f;

        /// <summary>
        /// How long the model may take over one frame before the clip is finished without the rest
        /// of its poses.
        /// </summary>
        public const double MostSecondsAFrame = 2;

        /// <summary>
        /// Once set, the model is reused for every clip; _modelTried stops a failed load from being
        /// retried on every clip.
        /// </summary>
        ISwingPoseModel _model;
        bool _modelTried;
        Texture2D _picture;
        SwingClip _clip;
        int _view;
        int _frame;
        bool _waiting;
        double _waitingSince;

        /// <summary>The clip being tracked now, if any.</summary>
        public SwingClip Clip { get { return _clip; } }

        public bool Busy { get { return _clip != null; } }

        /// <summary>True when the bundled model is not there to be loaded.</summary>
        public bool NoModel { get; private set; }

        /// <summary>Reported once a clip is finished with, on the thread that runs Unity's main loop.</summary>
        public event Action<SwingClip> Tracked;

        /// <summary>
        /// Begins tracking the clip, finishing any clip still being tracked first. Returns false,
        /// with the clip marked tracked, when there is no pose model to ask, so the player never
        /// waits for this.
        /// </summary>
        public bool Start(SwingClip clip)
        {
            if (clip == null) return false;
            if (!EnsureModel())
            {
                // Marking the clip tracked lets the rig save it at once instead of waiting for
                // tracking that will never run.
                clip.Tracked = true;
                return false;
            }
            // Any clip still being tracked is finished first, so it is reported and marked tracked
            // rather than dropped silently.
            if (_clip != null) Finish();
            _clip = clip;
            _view = 0;
            _frame = 0;
            _waiting = false;
            return true;
        }

        /// <summary>Advances the tracking: answers outstanding frames, then starts the next one.</summary>
        public void Tick(double now)
        {
            if (_clip == null) return;
            if (_view >= _clip.Views.Count)
            {
                Finish();
                return;
            }
            SwingClipView view = _clip.Views[_view];
            if (_waiting)
            {
                float[] output;
                // Only one frame is ever with the model at a time; until TryEnd answers, nothing
                // else advances.
                if (_model.TryEnd(out output))
                {
                    _waiting = false;
                    // The answer goes into the slot of the frame that was sent, because _frame
                    // does not change while waiting.
                    view.Poses[_frame] = PoseDecoder.MoveNet(output, view.Width, view.Height);
                    Next(view);
                }
                else if (now - _waitingSince > MostSecondsAFrame)
                {
                    GolfLog.Warn("SwingCamera", "Body tracking took too long on a frame; the clip plays without the overlay.");
                    _waiting = false;
                    Finish();
                }
                return;
            }
            // A view with no frames, or one whose last frame is done, moves on to the next view.
            if (_frame >= view.Frames.Count)
            {
                Next(view);
                return;
            }
            SwingFrame frame = view.Frames[_frame];
            float x, y;
            // Dark frames and frames that cannot be decoded are skipped, leaving their pose slot
            // as it was.
            if (frame.Brightness < DarkestReadable || !Decode(frame))
            {
                Next(view);
                return;
            }
            PoseDecoder.SquareCrop(frame.Width, frame.Height, out x, out y);
            if (_model.Begin(_picture, x, y))
            {
                _waiting = true;
                _waitingSince = now;
            }
            else
            {
                Next(view);
            }
        }

        void Next(SwingClipView view)
        {
            // Moving past the last frame of a view goes to frame 0 of the next view; Tick finishes
            // once the view index passes the last view.
            _frame++;
            if (_frame >= view.Frames.Count)
            {
                _view++;
                _frame = 0;
            }
        }

        void Finish()
        {
            SwingClip clip = _clip;
            _clip = null;
            _waiting = false;
            if (clip == null) return;
            // Views are tried in the order of SwingAngles.All, and the first one that gives
            // numbers wins; later views are not measured.
            foreach (SwingAngle angle in SwingAngles.All)
            {
                SwingClipView view = clip.View(angle);
                if (view == null) continue;
                SwingBodyNumbers numbers = SwingBodyNumbers.OfClip(view.Poses, view.ImpactIndex, view.FramesPerSecond, view.Width, view.Height);
                if (numbers != null)
                {
                    clip.Numbers = numbers;
                    clip.NumbersFrom = angle;
                    break;
                }
            }
            // Done either way: a clip with no body found is still tracked, and nothing here is worth a retry.
            clip.Tracked = true;
            GolfLog.Info("SwingCamera", clip.Numbers != null
                ? "Body tracking done: " + SwingClipText.Numbers(clip.Numbers, DistanceUnit.Meters) +
                      " (" + SwingAngles.Title(clip.NumbersFrom).ToLowerInvariant() + ")."
                : "Body tracking found no body to measure in the clip.");
            if (Tracked != null) Tracked(clip);
        }

        bool Decode(SwingFrame frame)
        {
            if (_picture == null)
            {
                // One texture is reused for every frame; LoadImage resizes it to each JPEG, so the
                // 2×2 size is only a start.
                _picture = new Texture2D(2, 2, TextureFormat.RGB24, false, true) { name = "Swing pose frame" };
            }
            // An empty JPEG is refused here before LoadImage is called.
            return frame.Jpeg.Length > 0 && ImageConversion.LoadImage(_picture, frame.Jpeg, false);
        }

        bool EnsureModel()
        {
            if (_model != null) return true;
            if (_modelTried) return false;
            _modelTried = true;
            try
            {
                _model = SwingPoseModels.Factory != null ? SwingPoseModels.Factory() : null;
            }
            catch (Exception caught)
            {
                GolfLog.Warn("SwingCamera", "The pose model could not be loaded: " + caught.Message);
                _model = null;
            }
            // NoModel is decided once per tracker, so a factory installed later is not picked up
            // until Dispose resets _modelTried.
            NoModel = _model == null;
            if (NoModel) GolfLog.Info("SwingCamera", "No pose model is installed; swing clips play without the body overlay.");
            return _model != null;
        }

        public void Dispose()
        {
            _clip = null;
            if (_model != null) _model.Dispose();
            _model = null;
            _modelTried = false;
            // Destroyed through the rig's helper so it works both in play mode and in the editor.
            if (_picture != null) SwingCameraRig.DestroyThing(_picture);
            _picture = null;
        }
    }
}
