using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// After a shot holes out, waits a moment and then plays the shot back, if it is worth seeing:
    /// a hole in one, or a shot holed from far enough out. A key cuts the replay short; the next
    /// shot ends it.
    /// </summary>
    public sealed class HoleOutMoment : MonoBehaviour
    {
        public const float WaitSeconds = 2.4f;
        /// <summary>How far out a shot holed from off the green must have started to be replayed.</summary>
        public const double OffTheGreenMeters = 5;

        /// <summary>How long a holed putt must be to be replayed.</summary>
        public const double LongPuttMeters = 15;

        private const float LongestSeconds = 40f;

        private ShotController? _controller;
        private float _busySince;
        private bool _playing;
        private float _replayAt = -1f;

        /// <summary>True from a hole-out worth replaying until its replay is over.</summary>
        public static bool Busy { get; private set; }

        /// <summary>
        /// Statics survive a play session in the editor when domain reload is off; this clears Busy
        /// when play starts again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget() => Busy = false;

        /// <summary>Whether a holed-out shot is worth replaying: not conceded, and either a hole in
        /// one that counts against par or a shot holed from at least <see cref="LongPuttMeters"/>
        /// on the green or <see cref="OffTheGreenMeters"/> off it.</summary>
        public static bool Deserves(int strokes, SurfaceType from, double fromMeters, bool conceded, bool countsAgainstPar = true)
            => !conceded && strokes >= 1 && (strokes == 1 && countsAgainstPar || fromMeters >= (from == SurfaceType.Green ? LongPuttMeters : OffTheGreenMeters));

        /// <summary>Replays play unless the settings turn them off.</summary>
        public static bool Wanted(LannoRexSettings? settings) => settings == null || settings.autoReplay;

        /// <summary>Follows this controller's shots.</summary>
        public void Watch(ShotController controller)
        {
            Unsubscribe();
            _controller = controller;
            // A disabled component subscribes when it is next enabled, so the handlers are never
            // added twice.
            if (isActiveAndEnabled) Subscribe();
        }

        private void OnEnable() => Subscribe();

        private void OnDisable()
        {
            Unsubscribe();
            Over();
        }

        private void Subscribe()
        {
            if (_controller == null) return;
            _controller.ShotFinished += HandleShotFinished;
            _controller.ShotStarted += HandleShotStarted;
            _controller.ReplayFinished += HandleReplayFinished;
        }

        private void Unsubscribe()
        {
            if (_controller == null) return;
            _controller.ShotFinished -= HandleShotFinished;
            _controller.ShotStarted -= HandleShotStarted;
            _controller.ReplayFinished -= HandleReplayFinished;
        }

        private void HandleShotFinished(Shot shot, ShotResult? result)
        {
            if (result == null || _controller!.PlayArea is not HoleController hole || hole.LastOutcome != HoleOutcome.HoledOut
                || hole.InDrill || RoundWatch.IsSelected || ShortGameSession.IsSelected) return;
            if (!Wanted(_controller.App != null ? _controller.App.Settings : null)) return;
            double fromMeters = (hole.CupPosition - result.StartPosition).HorizontalMagnitude;
            // A hole finished by a gimme or a concession, with a distance still conceded, is never replayed.
            if (!Deserves(hole.Strokes, _controller.StrikeLie, fromMeters, hole.GimmeFromMeters > 0, hole.CountsAgainstPar)) return;
            // Busy is set from the moment the hole-out is seen, so during the 2.4 s wait the
            // flyover cannot be started.
            _replayAt = Time.unscaledTime + WaitSeconds;
            _busySince = Time.unscaledTime;
            _playing = false;
            Busy = true;
        }

        private void HandleShotStarted(Shot shot, ShotResult? result) => Over();
        private void HandleReplayFinished() { if (_playing) Over(); }

        private void Over()
        {
            _replayAt = -1f;
            // Busy is static; this component clears it only when it set it itself or it is still
            // set.
            if (_playing || Busy) Busy = false;
            _playing = false;
        }

        private void Update()
        {
            if (!Busy && _replayAt < 0f) return;   // nearly every frame of a round, idle here
            bool holedOut = _controller != null && _controller.PlayArea is HoleController currentHole ? currentHole.IsHoledOut : false;
            // Leaving a hole before the replay starts, or 40 s of being busy, ends the moment, so
            // Busy cannot stay set.
            if ((!_playing && !holedOut) || Time.unscaledTime - _busySince > LongestSeconds) { Over(); return; }
            if (_replayAt >= 0f && Time.unscaledTime >= _replayAt)
            {
                _replayAt = -1f;
                // A replay that does not start ends the moment at once, as there would be no
                // replay-finished event to do so.
                _playing = _controller!.ReplayMoment();
                if (!_playing) Over();
                return;
            }
            if (_playing && !GameInput.HotkeysBlocked && GameControls.Pressed(GameAction.GoOn))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;   // nothing else may take the same press for its own
                _controller!.CutReplay();
            }
        }
    }
}
