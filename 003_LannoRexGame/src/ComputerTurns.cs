using System;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
namespace LannoRex.Game
{
    /// <summary>Plays the computer's shots in a game of holes. When the active player is the machine, it plans a shot from where the ball lies, takes out a club,
    ///  aims and strikes. A fresh plan is made every time the ball comes to rest, and the shot is submitted like any other.</summary>
    public sealed class ComputerTurns : IDisposable
    {
        const string LogCategory = "Computer";
        /// <summary>
        /// Set every frame by Tick and cleared on Dispose; shared by all instances, so the last one
        /// to tick decides it.
        /// </summary>
        static bool _computerIsPlaying;

        /// <summary>True while a hole is being played, the active player is the machine, and it has not finished the hole.</summary>
        public static bool ComputerIsPlaying => _computerIsPlaying;

        /// <summary>Whether the active player at this play area is the machine. Static, so callers can ask it before the instance has been created.</summary>
        public static bool IsComputersTurn(LannoRexApp app, IPlayArea area)
        {
            // Only a hole counts: the drill and any other play area never hand the turn to the
            // machine.
            return area is HoleController && !CourseDrill.IsSelected
                && app != null && app.ActivePlayer != null && app.ActivePlayer.IsComputer;
        }

        readonly LannoRexApp _app;
        readonly ShotController _controller;
        readonly HoleController _hole;
        readonly HudToast _toast;
        readonly ClubSelection _clubs;
        readonly CoursePlayer _course;
        readonly int _roundSeed;

        /// <summary>
        /// A turn runs Waiting, Thinking, Addressing, Swinging and back to Waiting once the shot
        /// has started.
        /// </summary>
        enum Stage { Waiting, Thinking, Addressing, Swinging }

        Stage _stage;
        float _stageUntil;
        Task<OpponentPlan> _planning;
        OpponentPlan _plan;
        OpponentCaddie _caddie;
        // One planner per skill level, made once and reused for every shot at that level.
        readonly System.Collections.Generic.Dictionary<double, OpponentCaddie> _caddies = new System.Collections.Generic.Dictionary<double, OpponentCaddie>();

        // False from the moment a shot starts until the ball is reported ready again (or has stood still long enough).
        bool _ballSettled = true;
        float _stillSince = -1f;
        Vec3 _ball;
        /// <summary>
        /// Minus one until the first plan; NameOf clamps it to the first player for display.
        /// </summary>
        int _player = -1;
        int _holeNumber;
        /// <summary>
        /// Counts every stroke this instance plays, across holes and players; it is never reset.
        /// </summary>
        int _shotNumber;
        bool _hurried;

        public ComputerTurns(LannoRexApp app, ShotController controller, HoleController hole,
            HudToast toast, ClubSelection clubs)
        {
            _app = app; _controller = controller; _hole = hole; _toast = toast; _clubs = clubs;
            _course = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
            // A fresh seed for every game, logged so a round can be told apart afterwards.
            _roundSeed = Environment.TickCount;
            GolfLog.Info(LogCategory, "Computer players' dice for this game: seed " + _roundSeed + ".");
            if (_controller != null)
            {
                _controller.ShotStarted += HandleShotStarted;
                _controller.BallReady += HandleBallReady;
            }
            if (_hole != null) _hole.Restarted += Cancel;
            if (_app != null) _app.ShotRefused += HandleShotRefused;
        }

        public void Dispose()
        {
            if (_controller != null)
            {
                _controller.ShotStarted -= HandleShotStarted;
                _controller.BallReady -= HandleBallReady;
                if (_controller.Ball != null) _controller.Ball.PlaybackSpeed = 1f;
            }
            if (_hole != null) _hole.Restarted -= Cancel;
            if (_app != null) _app.ShotRefused -= HandleShotRefused;
            _computerIsPlaying = false;
        }

        /// <summary>Drops a plan that has not been played yet; a swing already under way is left alone.</summary>
        public void Cancel()
        {
            if (_stage == Stage.Thinking || _stage == Stage.Addressing)
                GolfLog.Info(LogCategory, "The plan for " + NameOf(_player) + "'s shot is dropped: the game moved on.");
            // A swing already handed to the club display still submits its shot, so the stage has
            // to stay Swinging until ShotStarted moves it on.
            if (_stage != Stage.Swinging) _stage = Stage.Waiting;
            // Hurrying is dropped with the plan, so a hurry never carries over to a later turn.
            _planning = null; _plan = null; _hurried = false;
        }

        void HandleShotStarted(Shot shot, ShotResult result)
        {
            _ballSettled = false;
            // The swing has turned into a shot: the next turn starts from waiting.
            if (_stage == Stage.Swinging) _stage = Stage.Waiting;
            // Only shots whose source is this class's log category count as the machine's; Swing
            // relies on the caddie marking its shots that way.
            var mine = shot != null && shot.Source == LogCategory;
            // The machine's own shots play back faster when hurried and at the quick pace; everyone else's play at normal speed.
            if (_controller != null && _controller.Ball != null)
                _controller.Ball.PlaybackSpeed = mine ? (_hurried ? 3f
                        : _app != null && _app.Settings != null && _app.Settings.computerPace == ComputerPace.Quick ? 2f : 1f) : 1f;
            // A hurry applies to one shot only.
            _hurried = false;
        }

        void HandleBallReady()
        {
            _ballSettled = true;
            // The ready ball always goes back to normal speed, whatever sped it up.
            if (_controller != null && _controller.Ball != null) _controller.Ball.PlaybackSpeed = 1f;
        }

        void HandleShotRefused(Shot shot)
        {
            if (_toast != null && _app != null && _app.ActivePlayer != null && _app.ActivePlayer.IsComputer)
                _toast.Show("Not your turn", NameOf(ActiveIndex).ToUpperInvariant() + " IS PLAYING   ·   THAT SHOT WAS NOT COUNTED", 2.6f);
        }

        int ActiveIndex => _app != null ? _app.ActivePlayerIndex : 0;
        /// <summary>
        /// Without settings the category name stands in for a player's name.
        /// </summary>
        string NameOf(int player) => _app != null && _app.Settings != null ? _app.Settings.PlayerAt(Mathf.Max(0, player)).name : LogCategory;

        /// <summary>Called every frame while a hole is being played: moves the machine's turn on from thinking to addressing to swinging.</summary>
        /// <param name="everyoneIn">Every other player has played this hole.</param>
        public void Tick(bool everyoneIn)
        {
            var active = _app != null ? _app.ActivePlayer : null;
            var playing = _hole != null && active != null && active.IsComputer && !everyoneIn && !CourseDrill.IsSelected;
            _computerIsPlaying = playing;
            if (!playing)
            {
                // Leaving a turn halfway, such as when a person becomes active, drops the pending
                // plan so it is never played on someone else's ball.
                if (_stage != Stage.Waiting) Cancel();
                return;
            }
            // Go on hurries the machine: the current pause ends at once and its next shot plays back faster.
            if (!GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.GoOn) && _stage != Stage.Swinging)
            { _hurried = true; _stageUntil = Time.unscaledTime; }
            // Should the ready signal never come, a ball that has stood still long enough counts as settled.
            if (!_ballSettled && _controller != null && !_controller.IsBallMoving)
            {
                // The clock starts on the first still frame; four seconds of stillness later the
                // ball counts as settled. Any movement in between resets it.
                if (_stillSince < 0f) _stillSince = Time.unscaledTime;
                else if (Time.unscaledTime - _stillSince > 4f) _ballSettled = true;
            }
            else _stillSince = -1f;
            // Every check here can hold a turn mid-stage; the stage is kept and resumes when play
            // is possible again.
            if (GameInput.GameplayKeysBlocked || !_hole.CanPlay || _controller == null || _controller.IsBallMoving || _controller.IsReplaying
                || !_ballSettled || (_course != null && _course.WaitingToAdvance))
            {
                // Nothing can be played now: hold the swing back a little beyond the wait.
                if (_stage == Stage.Addressing) _stageUntil = Mathf.Max(_stageUntil, Time.unscaledTime + 0.3f);
                return;
            }
            switch (_stage)
            {
                case Stage.Waiting: StartThinking(active); break;
                case Stage.Thinking:
                    // The plan is used once it is ready and the thinking pause is over.
                    if (_planning != null && _planning.IsCompleted && Time.unscaledTime >= _stageUntil) Address(active);
                    break;
                case Stage.Addressing:
                    if (Time.unscaledTime >= _stageUntil) Swing(active);
                    break;
            }
        }

        /// <summary>The pause for one step of the machine's turn: the normal one, the quick one at the quick pace setting,
        /// and none at all once the player has hurried it.</summary>
        float Pause(float normal, float quick) => _hurried ? 0f
            : _app.Settings != null && _app.Settings.computerPace == ComputerPace.Quick ? quick : normal;

        void StartThinking(PlayerProfile active)
        {
            // Handicaps are rounded to the nearest half, so 12.3 and 12.6 give skills 12.5 and
            // 12.5, and share one planner.
            var skill = Math.Round(active.computerHandicap * 2d) / 2d;
            var surfaces = _app.Surfaces;
            // The planner is made once per skill level, not once per shot; later shots reuse it.
            if (!_caddies.TryGetValue(skill, out _caddie)) { _caddie = new OpponentCaddie(OpponentSkill.ForHandicap(skill), surfaces); _caddies[skill] = _caddie; }
            var view = new OpponentHole(_hole.Ground, _hole.CupPosition,
                (x, y) => _hole.InBounds(x, y),
                _hole.TeeAimPoint, default, _hole.Trees);
            var ball = _hole.BallPosition;
            var onTee = _hole.OnTee;
            var air = _app.Environment;
            var fine = _app.Settings == null || _app.Settings.liePenalties;
            var unevenLies = UnevenLies.PlayedOn(_hole, _app.Settings);
            var handedness = active.handedness;
            var caddie = _caddie;
            // The ball and hole are captured so NothingMoved can tell if the game moved on while
            // the plan was being made.
            _player = ActiveIndex; _ball = ball; _holeNumber = _hole.HoleNumber; _plan = null;
            // Planned off the main thread; collected in Tick once it has finished.
            _planning = Task.Run(() => caddie.Plan(view, ball, onTee, air, fine, handedness, unevenLies));
            _stage = Stage.Thinking;
            // Normal pace waits 1.4 s, slower pace 0.4 s; the pause plays back more slowly there
            // instead.
            _stageUntil = Time.unscaledTime + Pause(1.4f, 0.4f);
        }

        /// <summary>True while the same player is still at the same hole and the ball is still where it was when the shot was planned.</summary>
        bool NothingMoved() => ActiveIndex == _player && _hole.HoleNumber == _holeNumber && (_hole.BallPosition - _ball).Magnitude < 0.01;

        void Address(PlayerProfile active)
        {
            var task = _planning; _planning = null;
            // Reading Result on a faulted task would throw; the fault is logged and the turn
            // starts over with a fresh plan.
            if (task.IsFaulted || task.Result == null)
            {
                Debug.LogException(task.Exception != null ? task.Exception : new InvalidOperationException("No plan."));
                _stage = Stage.Waiting;
                return;
            }
            // The plan was made for a ball, player and hole that no longer hold, so it is dropped
            // rather than played.
            if (!NothingMoved()) { Cancel(); return; }
            _plan = task.Result;
            if (_clubs != null) _clubs.Select(_plan.Club);
            // Turn the aim from where it points now to the plan's heading.
            var ready = _hole.GetShotSetup();
            // The setup heading includes the player's own aim offset; taking it out leaves the
            // camera's heading.
            var cameraHeading = ready.AimHeadingRad - _hole.AimOffsetDeg * Math.PI / 180d;
            // IEEERemainder wraps the turn into minus pi to pi, so the aim takes the short way
            // round: 350 degrees becomes minus 10.
            var aimError = Math.IEEERemainder(_plan.AimHeadingRad - cameraHeading, 2d * Math.PI) * 180d / Math.PI;
            // AdjustAim takes a change relative to the current offset, so the offset already set
            // is taken off.
            _hole.AdjustAim(aimError - _hole.AimOffsetDeg);
            var units = _app.Settings != null ? _app.Settings.units : DistanceUnit.Yards;
            var toFlag = (_plan.Target - _ball).HorizontalMagnitude;
            GolfLog.Info(LogCategory, NameOf(_player) + " (" + OpponentSkill.Label(active.computerHandicap) + "): " + _plan);
            if (_toast != null)
                _toast.Show(ComputerText.Level(active.computerHandicap),
                    ComputerText.Shot(NameOf(_player), _plan, toFlag, units), 2.4f);
            _stage = Stage.Addressing;
            _stageUntil = Time.unscaledTime + Pause(0.8f, 0.2f);
        }

        void Swing(PlayerProfile active)
        {
            // The state can change in the addressing pause; a stale plan is never struck.
            if (_plan == null || !NothingMoved()) { Cancel(); return; }
            // The spread of this stroke is dealt from the round's seed, the player, the hole and the stroke number.
            var dice = OpponentDice.ForShot(_roundSeed, _player, _holeNumber, _hole.Strokes + 1);
            // With millimetre face-impact units the factor is 25.4, otherwise one.
            var metres = _app.Settings != null && _app.Settings.faceImpactUnits == ImpactUnit.Millimeters ? 25.4 : 1d;
            var strike = _caddie.Play(_plan, dice, active.handedness, ++_shotNumber, metres);
            // The plan is cleared at once so a second Swing cannot strike it again.
            _stage = Stage.Swinging; _plan = null;
            // With a club display, the shot is submitted once its swing has been shown.
            var app = _app;
            if (_clubs != null) _clubs.SwingThen(() => app.SubmitShot(strike.Shot));
            else app.SubmitShot(strike.Shot);
        }
    }
}
