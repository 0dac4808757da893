/*
 * Plays a putt for the active golfer without input, as a small state machine driven by Tick, which
 * the owner calls each frame. A shot start clears the settled flag; BallReady, or four seconds of
 * the ball lying still, sets it again. Once the ball is settled and the hole reports a putt due,
 * Begin shows a notice and starts a pause. Play then hands a stroke built from the golfer's
 * handicap and seeded dice to the hole. The result toast appears after the roll time the hole
 * returns. Dispose must be called to unsubscribe from the controller and hole events.
 */
using System;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Plays a putt for the golfer once the hole says one is due (HoleController.AutoPuttDue)
    /// and the ball has settled: a short pause with a notice, the putt played for the golfer's
    /// handicap, and the result shown once the ball has run out.
    /// </summary>
    public sealed class AutoPutter : IDisposable
    {
        public const float PauseSeconds = 1.1f;
        public const float ResultSeconds = 1.4f;

        private const string LogCategory = "AutoPutt";

        /// <summary>
        /// Waiting has nothing pending; Pausing has the notice up and the putt fires when
        /// _stageUntil passes; Rolling has the putt under way and shows its result when _stageUntil
        /// passes.
        /// </summary>
        private enum Stage { Waiting, Pausing, Rolling }

        private readonly LannoRexApp _app;
        private readonly ShotController _controller;
        private readonly HoleController _hole;
        private readonly HudToast _toast;
        private readonly Func<int> _roundSeed;
        private readonly Action<float> _played;
        private readonly CoursePlayer _course;

        private Stage _stage;
        /// <summary>
        /// The end of the pause or of the roll, in unscaled seconds, depending on the stage.
        /// </summary>
        private float _stageUntil;
        /// <summary>
        /// Snapshots taken in Begin; the pause is abandoned when the live values drift from them,
        /// and Play uses them as its inputs.
        /// </summary>
        private Vec3 _ball;
        private int _holeNumber;
        private int _player = -1;

        /// <summary>
        /// Built in Play and shown when the roll ends; a null title means there is nothing to show.
        /// </summary>
        private string _resultTitle;
        private string _resultDetail;
        private string _resultTone;
        private bool _resultGood;

        // The ball is settled when its shot reports it ready (ShotController.BallReady), or
        // after it has been still for a few seconds.
        private bool _ballSettled = true;
        /// <summary>
        /// A negative value means no still-timer is running.
        /// </summary>
        private float _stillSince = -1f;

        public AutoPutter(LannoRexApp app, ShotController controller, HoleController hole,
            HudToast toast, Func<int> roundSeed, Action<float> played)
        {
            _app = app;
            _controller = controller;
            _hole = hole;
            _toast = toast;
            _roundSeed = roundSeed;
            _played = played;
            _course = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
            if (_controller != null)
            {
                _controller.ShotStarted += HandleShotStarted;
                _controller.BallReady += HandleBallReady;
            }

            if (_hole != null)
            {
                _hole.Restarted += Cancel;
            }
        }

        public void Dispose()
        {
            if (_controller != null)
            {
                _controller.ShotStarted -= HandleShotStarted;
                _controller.BallReady -= HandleBallReady;
            }

            if (_hole != null)
            {
                _hole.Restarted -= Cancel;
            }
        }

        /// <summary>Abandon a pending putt and its result.</summary>
        public void Cancel()
        {
            // Clearing the title also stops a result from being shown for the abandoned putt.
            _stage = Stage.Waiting;
            _resultTitle = null;
        }

        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            // From here the ball counts as unsettled until BallReady or the failsafe below.
            _ballSettled = false;
            Cancel();
        }

        private void HandleBallReady()
        {
            _ballSettled = true;
        }

        private int ActiveIndex => _app != null ? _app.ActivePlayerIndex : 0;

        private DistanceUnit Units => _app != null && _app.Settings != null ? _app.Settings.units : DistanceUnit.Yards;

        /// <param name="held">The shot key is down - no auto-putt starts while it is held.</param>
        public void Tick(bool held)
        {
            // Unscaled time keeps the pause and roll timers independent of Time.timeScale.
            float now = Time.unscaledTime;

            // Rolling returns early, so none of the gates below can interrupt a putt already
            // played.
            if (_stage == Stage.Rolling)
            {
                // The putt is rolling; its result shows when it is done.
                if (now >= _stageUntil)
                {
                    ShowResult();
                }

                return;
            }

            // Worked example: a ball that stops at t = 10 without BallReady counts as settled on
            // the first Tick after t = 14.
            if (!_ballSettled && _controller != null && !_controller.IsBallMoving)
            {
                if (_stillSince < 0)
                {
                    _stillSince = now;
                }
                else if (now - _stillSince > 4f)
                {
                    // Failsafe: a shot that never raised BallReady.
                    _ballSettled = true;
                }
            }
            else
            {
                _stillSince = -1f;
            }

            // When any gate blocks, a pending pause drops back to Waiting; the notice stays on
            // screen, but the putt does not fire, and Begin runs afresh once the gates clear.
            if (held
                || !_ballSettled
                || _hole == null
                || _app == null
                || GameInput.GameplayKeysBlocked
                || (_course != null && _course.WaitingToAdvance)
                || !_hole.AutoPuttDue)
            {
                if (_stage == Stage.Pausing)
                {
                    _stage = Stage.Waiting;
                }

                return;
            }

            if (_stage == Stage.Waiting)
            {
                Begin(now);
                return;
            }

            // While pausing, abandon it if something changed or the ball moved.
            if (ActiveIndex != _player || _hole.HoleNumber != _holeNumber || (_hole.BallPosition - _ball).Magnitude > 0.01)
            {
                // For example, a ball nudged 2 cm ends the pause; the next Tick begins again with
                // a new notice.
                _stage = Stage.Waiting;
            }
            else if (now >= _stageUntil)
            {
                Play(now);
            }
        }

        private void Begin(float now)
        {
            // _player starts at -1, so the first Begin always records a fresh index.
            _player = ActiveIndex;
            _ball = _hole.BallPosition;
            _holeNumber = _hole.HoleNumber;
            _stage = Stage.Pausing;
            _stageUntil = now + PauseSeconds;

            if (_toast == null)
            {
                return;
            }

            // Solo, the ball is anyone's, so no name.
            bool named = _app.PlayerCount > 1;
            string length = PuttHudText.PuttLength(_hole.DistanceToPin, Units);
            // Strokes + 1 is the number of the putt about to be played.
            _toast.Show("Auto-putt", AutoPuttText.Before(named ? NameOf(_player) : null, length, _hole.Strokes + 1, _hole.Par), 1.6f, false, null);
        }

        private void Play(float now)
        {
            PlayerProfile golfer = _app.Settings != null ? _app.Settings.PlayerAt(_player) : null;
            // A golfer without a profile putts as an 18 handicap.
            double handicap = golfer != null ? golfer.PlayingHandicap : 18;
            // The dice come from the round seed, the player, the hole, the stroke number and the
            // ball's position.
            OpponentDice dice = AutoPutting.DiceFor(
                _roundSeed != null ? _roundSeed() : 0, _player, _holeNumber, _hole.Strokes + 1, _ball);
            AutoPuttStroke putt = AutoPutting.Putt(
                _ball,
                _hole.CupPosition,
                handicap,
                dice,
                _hole.OnTheGreen);
            // The returned value is the roll time in seconds; a negative value means no putt was
            // played.
            float seconds = _hole.PlayAutoPutt(putt);
            if (seconds < 0)
            {
                // The ball cannot leave from here.
                _stage = Stage.Waiting;
                return;
            }

            // The result is built here, reading the hole's state as it stands after PlayAutoPutt,
            // but it is only shown when the roll ends.
            DescribeResult(putt);
            GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "{0} ({1}) from {2:F1} m on hole {3}: {4}, lying {5}.",
                NameOf(_player), AutoPuttText.Golfer(handicap), putt.FromMeters, _holeNumber,
                putt.Holed ? "holed" : _hole.IsHoledOut ? "missed, then given" : string.Format(CultureInfo.InvariantCulture, "missed by {0:F2} m", putt.LeftMeters),
                _hole.Strokes));

            _stage = Stage.Rolling;
            _stageUntil = now + seconds;
            _played?.Invoke(seconds);
        }

        private void DescribeResult(AutoPuttStroke putt)
        {
            string from = PuttHudText.PuttLength(putt.FromMeters, Units);

            int strokes = _hole.Strokes;
            int par = _hole.Par;
            _resultTone = null;
            // Checked in order: picked up wins over holed out, and anything else is a miss.
            if (_hole.PickedUp)
            {
                Scorecard card = _course != null ? _course.Card : null;
                _resultTitle = HouseRulesText.PickedUpTitle(strokes);
                _resultDetail = card != null ? HouseRulesText.PickedUpDetail(card.MaxScore, card.IsNet) : null;
                _resultGood = false;
            }
            else if (_hole.IsHoledOut)
            {
                // Holed, by the putt itself or given after a miss.
                _resultTitle = HoleController.ScoreName(strokes, par);
                // The hole holed out while putt.Holed is false means the miss was then given.
                _resultDetail = putt.Holed ? AutoPuttText.Holed(from, strokes) : AutoPuttText.HoledAfterGimme(from, strokes);
                _resultTone = HoleController.ScoreTone(strokes, par);
                _resultGood = true;
            }
            else
            {
                _resultTitle = "Auto-putt";
                _resultDetail = AutoPuttText.Missed(from, PuttHudText.PuttLength(putt.LeftMeters, Units));
                _resultGood = false;
            }
        }

        private void ShowResult()
        {
            // Returning to Waiting lets a later Tick start the next auto-putt if one is due.
            _stage = Stage.Waiting;
            if (_toast != null && _resultTitle != null)
            {
                _toast.Show(_resultTitle, _resultDetail, 3f, _resultGood, _resultTone);
            }

            _resultTitle = null;
        }

        /// <summary>
        /// The clamp covers a _player still at its initial -1.
        /// </summary>
        private string NameOf(int player) => _app != null && _app.Settings != null ? _app.Settings.PlayerAt(Mathf.Max(0, player)).name : "Player";
    }
}
