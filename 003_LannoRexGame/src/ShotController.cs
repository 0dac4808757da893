using System;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Connects the shot source, the play area and the ball: shot in, set-up ball out, physics
    /// result played by the ball and left there. Several instances share a scene (range, hole,
    /// course) – only the one assigned to the app's shot source should drive.
    /// </summary>
    public sealed class ShotController : MonoBehaviour
    {
        private const string LogCategory = "Shot";

        [SerializeField] private LannoRexApp? app;

        [Tooltip("Component implementing IPlayArea (DrivingRange or the hole controller).")]
        [SerializeField] private MonoBehaviour? playAreaBehaviour;

        [SerializeField] private BallPlayback? ball;

        [SerializeField] private BallTracer? tracer;

        [Tooltip("Seconds the ball stays where it stopped before the next ball is set up.")]
        [SerializeField] private float resetDelaySeconds = 3f;

        [Tooltip("Range behavior: a new shot replaces the one in flight. Off: shots are ignored until the ball has stopped.")]
        [SerializeField] private bool acceptShotsWhilePlaying = true;

        private IPlayArea? _playArea;
        private float _resetAt = -1f;
        private int _shotsPlayed;
        private double? _currentCutoff;
        private bool _replaying;
        private bool _watching;
        private bool _refusedWhileWatching;
        private bool _momentWanted;
        private CoursePlayer? _course;
        private bool _courseLookedUp;

        /// <summary>
        /// Toast title for a shot the play area refused.
        /// </summary>
        public const string PuttIgnored = "Putt ignored";

        /// <summary>
        /// Raised when a shot is accepted by the play area.
        /// </summary>
        public event Action<Shot, ShotResult>? ShotStarted;

        /// <summary>
        /// Raised when ball reaches landing moment.
        /// </summary>
        public event Action<Shot, ShotResult>? ShotLanded;

        /// <summary>
        /// Raised when ball stops for the current shot.
        /// </summary>
        public event Action<Shot, ShotResult>? ShotFinished;

        /// <summary>
        /// Raised when the next ball has been set up.
        /// </summary>
        public event Action? BallReady;

        /// <summary>
        /// Raised for flight-timing events while the controller owns the ball.
        /// </summary>
        public event Action<TrajectoryEvent>? BallEvent;

        /// <summary>
        /// Raised when someone chooses Replay from this controller.
        /// </summary>
        public event Action<Shot, ShotResult>? ReplayStarted;

        /// <summary>
        /// Raised for replay flight-timing events.
        /// </summary>
        public event Action<TrajectoryEvent>? ReplayBallEvent;

        /// <summary>
        /// Raised when replay has stopped.
        /// </summary>
        public event Action? ReplayFinished;

        /// <summary>
        /// Raised when a shot arrives while the play area is not ready for one.
        /// See <see cref="Readiness"/> for the reason; <see cref="ShotSender"/> reads it to say why.
        /// </summary>
        public event Action<Shot, ShotReadiness>? ShotIgnored;

        /// <summary>
        /// Whether the current flight is being watched again rather than played; its result is then not kept.
        /// </summary>
        public bool IsReplaying => _replaying;

        /// <summary>
        /// Why a shot would be ignored right now, most immediate cause first; Play when it would be accepted.
        /// </summary>
        public ShotReadiness Readiness
        {
            get
            {
                // The player's own gate, with no curtain or menu pass for the computer.
                ShotReadiness own = ReadinessFor(false);
                // While the computer is playing, a shot that would otherwise be accepted waits its turn.
                if (own == ShotReadiness.Ready && ComputerTurns.ComputerIsPlaying) return ShotReadiness.ComputerTurn;
                return own;
            }
        }

        /// <summary>
        /// Whether the current replay is of a moment rather than of the whole shot.
        /// </summary>
        public bool ReplayIsOfAMoment { get; private set; }

        /// <summary>
        /// Whether the current replay may be watched from the shot's own camera angles. False for a
        /// moment, and as asked for a watched flight.
        /// </summary>
        public bool ReplayHasAngles { get; private set; }

        /// <summary>Shot currently set up (replayed, watched or left lying there), null while nothing is set up.</summary>
        public Shot? CurrentShot { get; private set; }

        /// <summary>Physics result of the current shot, null while nothing is set up.</summary>
        public ShotResult? CurrentResult { get; private set; }

        /// <summary>
        /// How the current ball was struck, led by where it was played from (null while nothing is set up).
        /// </summary>
        public StanceUsed? CurrentStance { get; private set; }

        /// <summary>
        /// Surface the current shot was struck from.
        /// </summary>
        public SurfaceType StrikeLie { get; private set; } = SurfaceType.Fairway;

        /// <summary>The turf's charge on the current shot, None while nothing is set up or there is no lie penalty.</summary>
        public LieEffect CurrentLie { get; private set; } = LieEffect.None;

        /// <summary>
        /// How the current shot was struck against the face, null while nothing is set up.
        /// </summary>
        public StrikeAnalysis? CurrentStrike { get; private set; }

        /// <summary>
        /// The turf's charge on a fat shot, None while nothing is set up, there is no lie penalty
        /// or the play area does not use it.
        /// </summary>
        public LieEffect CurrentStrikeEffect { get; private set; } = LieEffect.None;

        /// <summary>
        /// Whether the current shot came without spin data and was flown with an estimated one
        /// (false while nothing is set up).
        /// </summary>
        public bool CurrentSpinEstimated { get; private set; }

        /// <summary>
        /// The club in hand, used for what a shot's report does not carry. Set by whatever
        /// owns the choice; null means the source's own default.
        /// </summary>
        public Club? ClubInHand { get; set; }

        /// <summary>The assigned play area, resolved from the component reference.</summary>
        public IPlayArea? PlayArea => _playArea ??= playAreaBehaviour as IPlayArea;

        /// <summary>Assigned ball; other components wire their own listeners to it (ghost ball, HUD).</summary>
        public BallPlayback? Ball => ball;

        /// <summary>
        /// The owning app.
        /// </summary>
        public LannoRexApp? App => app;

        /// <summary>
        /// Whether the ball is currently in flight (from shot acceptance until it stops).
        /// </summary>
        public bool IsBallMoving => ball != null && ball.IsPlaying;

        /// <summary>
        /// Two players' shots: one is played at a time, so the next launch waits until the ball
        /// has stopped instead of being refused. Set by whatever runs more than one shot at once.
        /// </summary>
        public bool SkillsRequireSettledShot { get; set; }

        /// <summary>The range keeps the ball in flight; the exercises require it down.</summary>
        public bool AcceptsShotsWhilePlaying => acceptShotsWhilePlaying && !SkillsRequireSettledShot && (app == null || app.PlayerCount <= 1);

        // ------------------------------------------------------------------
        // Unity lifecycle

        private void Awake()
        {
            _playArea = playAreaBehaviour as IPlayArea;
            if (_playArea == null)
                Debug.LogError("[LannoRex:Shot] ShotController needs a play area component that implements IPlayArea.", this);
        }

        private void OnEnable()
        {
            // Resolved again on enable, as well as in Awake, in case the reference changed while
            // the component was disabled.
            _playArea = playAreaBehaviour as IPlayArea;
            if (app != null)
            {
                app.ShotReceived += HandleShot;
                // The ball and tracer are tinted again whenever the turn passes to another player.
                app.ActivePlayerChanged += WearPlayersLook;
            }
            if (ball != null)
            {
                ball.Landed += HandleLanded;
                ball.Finished += HandleFinished;
                // The ball names its own flight moments.
                ball.EventReached += HandleBallEvent;
            }
        }

        /// <summary>
        /// Tints the ball and the tracer in the active player's look, or in the watched round's.
        /// </summary>
        private void WearPlayersLook()
        {
            WatchedRound? watched = RoundWatch.Selected;
            PlayerProfile? active = app != null ? app.ActivePlayer : null;
            // A watched round shows the round's colours; otherwise the player at the bay wears theirs.
            if (ball != null) ball.Tint = watched != null ? watched.BallColor : CosmeticLook.BallColor(active);
            if (tracer != null) tracer.Tint = watched != null ? watched.TracerColor : CosmeticLook.TracerColor(active);
        }

        private void HandleBallEvent(TrajectoryEvent trajectoryEvent)
        {
            // During a replay or a watched flight, the moments go to the replay listeners and
            // never to BallEvent, so the HUD does not take them for a live shot.
            if (_replaying) { ReplayBallEvent?.Invoke(trajectoryEvent); return; }
            BallEvent?.Invoke(trajectoryEvent);
        }

        private void OnDisable()
        {
            if (app != null)
            {
                app.ShotReceived -= HandleShot;
                app.ActivePlayerChanged -= WearPlayersLook;
            }
            if (ball != null)
            {
                ball.Landed -= HandleLanded;
                ball.Finished -= HandleFinished;
                ball.EventReached -= HandleBallEvent;
            }
        }

        private void Start()
        {
            WearPlayersLook();
            SetUpBall();
        }

        private void Update()
        {
            // The next ball waits while the player is still choosing where to play from.
            if (_resetAt >= 0f && Time.time >= _resetAt && !ChoosingWhereToPlayFrom)
            {
                _resetAt = -1f;
                SetUpBall();
            }

            // The replay key is dropped while a text box is open, and while the scorecard uses it
            // to play highlights.
            if (!GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.Replay) && !ScorecardPanel.ReplayPlaysHighlights)
                Replay();
        }

        /// <summary>Plays the recorded shot again from the start. False while another play is in progress,
        /// there is none recorded, or the next ball is being set up.</summary>
        public bool Replay()
        {
            if (_playArea == null || ball == null
                || !ReplayMayBegin(_replaying, ball.IsPlaying, CurrentShot != null && CurrentResult != null,
                                   CanReplayHere, ChoosingWhereToPlayFrom, DropShowing))
                return false;

            // ReplayMayBegin has already checked that both the shot and its result are set.
            Shot shot = CurrentShot!;
            ShotResult result = CurrentResult!;
            // The cut-off is captured before the ball is set up again, because setting it up does
            // not touch it but a later shot would.
            double? cutoff = _currentCutoff;

            // A held shot: the ball would otherwise already be waiting where the player wants
            // to watch it.
            if (_resetAt >= 0f)
            {
                _resetAt = -1f;
                SetUpBall();
            }

            // Setting the ball up may have changed what can be replayed here, so check again.
            if (ball.IsPlaying || !CanReplayHere) return false;

            _replaying = true;
            // A moment replay has no camera angles; a whole-shot replay always has them.
            if (_momentWanted) { ReplayIsOfAMoment = true; ReplayHasAngles = false; }
            else { ReplayIsOfAMoment = false; ReplayHasAngles = true; }
            GolfLog.Info(LogCategory, $"Replay of shot #{shot.ShotNumber}{(ReplayIsOfAMoment ? ", from the green." : ".")}");
            // Playing comes before activating the object, since a holed-out hole may have left the
            // ball hidden.
            ball.Play(result, cutoff);
            ball.gameObject.SetActive(true);
            if (tracer != null) tracer.Begin(result);
            ReplayStarted?.Invoke(shot, result);
            return true;
        }

        /// <summary>
        /// Whether a request to replay may begin. Pure gate shared by <see cref="Replay"/> and the
        /// replay key: none of these is allowed to interrupt — replay in progress, ball still
        /// moving, no recorded shot, replay not allowed here, relief being chosen, or a drop
        /// showing. Extracted so the rule is verifiable exactly.
        /// </summary>
        public static bool ReplayMayBegin(bool replaying, bool ballMoving, bool haveShot,
            bool canReplayHere, bool choosing, bool dropShowing)
            => !replaying && !ballMoving && haveShot && canReplayHere && !choosing && !dropShowing;

        /// <summary>
        /// Replays the last shot as a moment rather than as a whole shot.
        /// </summary>
        public bool ReplayMoment()
        {
            _momentWanted = true;
            // The flag is cleared in finally, so a failing Replay cannot leave the next replay
            // marked as a moment.
            try { return Replay(); }
            finally { _momentWanted = false; }
        }

        /// <summary>
        /// Copies the replayable part of the last shot, so it can be handed back later with
        /// <see cref="RestoreReplay"/>.
        /// </summary>
        public KeptReplay KeepReplay() => new KeptReplay(CurrentShot!, CurrentResult!, _currentCutoff);

        /// <summary>
        /// Sets a kept replay back as the last shot; ignored while a replay or the ball is moving.
        /// </summary>
        public void RestoreReplay(KeptReplay kept)
        {
            // A kept replay is not put back mid-flight, so the flight on screen and CurrentResult
            // always agree.
            if (_replaying || IsBallMoving || kept.Shot == null || kept.Result == null) return;
            CurrentShot = kept.Shot;
            CurrentResult = kept.Result;
            _currentCutoff = kept.Cutoff;
        }

        /// <summary>
        /// Cuts a replay of the own shot short; a watched flight is left to play out.
        /// </summary>
        public void CutReplay()
        {
            if (_replaying && !_watching)
                EndReplay();
        }

        /// <summary>True while the hole is waiting for the player to choose where to play from.</summary>
        private bool ChoosingWhereToPlayFrom => _playArea is HoleController { ReliefPending: true };

        /// <summary>
        /// True while the hole's drop is in progress: the drop replaces the finished flight.
        /// </summary>
        private bool DropShowing => _playArea is HoleController { DropInProgress: true };

        /// <summary>
        /// Sets the next ball up now instead of at the end of the hold.
        /// </summary>
        public void SetUpAgain()
        {
            if (ball == null || ball.IsPlaying || _replaying) return;
            _resetAt = -1f;
            SetUpBall();
        }

        /// <summary>Replays where the play area can play, or on a hole that has been holed out,
        /// unless it is a drill or a round is being watched.</summary>
        private bool CanReplayHere => _playArea.CanPlay || (_playArea is HoleController c && c.IsHoledOut && !c.InDrill && !RoundWatch.IsSelected);

        /// <summary>
        /// Plays a shot to be watched from the given lie, without keeping the result. True when
        /// the shot was accepted.
        /// </summary>
        public bool PlayWatched(Shot shot, ShotResult result, SurfaceType lie, bool fromTheAngles = false)
        {
            if (shot == null || result == null || ball == null || _playArea == null) return false;

            // A replay already in progress is ended before the watched ball takes over.
            EndReplay();
            _resetAt = -1f;
            // A watched flight also counts as replaying, so its landing and finish are not
            // reported as a shot and its result is never kept.
            _replaying = true;
            _watching = true;
            ReplayHasAngles = fromTheAngles;
            // The surface it was struck from, not this bay's.
            StrikeLie = lie;
            // The flight is cut at the cup-capture time, so a holed watched shot stops in the cup.
            ball.Play(result, result.CupCaptureTime);
            if (tracer != null) tracer.Begin(result);
            ReplayStarted?.Invoke(shot, result);
            return true;
        }

        /// <summary>
        /// Ends any replay, stops the ball, forgets the current shot and sets up a fresh ball.
        /// </summary>
        public void PlaceForWatching()
        {
            EndReplay();
            _resetAt = -1f;
            if (ball != null) ball.Stop();
            CurrentShot = null;
            CurrentResult = null;
            SetUpBall();
        }

        private void EndReplay()
        {
            if (!_replaying) return;
            _replaying = false;
            ReplayIsOfAMoment = false;
            ReplayHasAngles = false;

            if (ball != null) ball.Stop();
            // A watched flight returns early, so ReplayFinished is not raised for it.
            if (_watching)
            {
                // A watched flight has never been part of this play area; the ball stays where it settled.
                _watching = false;
                return;
            }

            if (_playArea != null && ball != null)
            {
                // The ball goes back to where the play area sets the next shot, which is not where
                // the replayed flight ended.
                UnityEngine.Vector3 start = _playArea.GetShotSetup().StartPosition.ToUnity();
                ball.PlaceAt(start);
                if (tracer != null && _playArea is HoleController) tracer.Settle(start);
                // A holed-out hole keeps its ball hidden.
                if (_playArea is HoleController { IsHoledOut: true }) ball.gameObject.SetActive(false);
            }

            ReplayFinished?.Invoke();
        }

        // ------------------------------------------------------------------
        // Shot handling

        /// <summary>
        /// Whether a shot would be ignored right now, most immediate cause first: the value is the
        /// reason, and <see cref="ShotReadiness.Ready"/> means it would be accepted. Passed with
        /// <see cref="ShotIgnored"/> so <see cref="ShotSender"/> decides what to say and where.
        /// </summary>
        /// <param name="computersShot">The shot is the computer's own: it is let through a closed
        /// curtain and an open menu. Nothing else about the gate changes.</param>
        private ShotReadiness ReadinessFor(bool computersShot)
        {
            IPlayArea? playArea = PlayArea;
            if (playArea == null || ball == null) return ShotReadiness.BallNotDown;
            HoleController? hole = playArea as HoleController;
            CoursePlayer? course = Course;
            bool holingOut = course != null && course.WaitingToAdvance;

            // The order of these arguments sets which refusal wins when several apply; the earlier
            // cause is the more immediate one.
            return ShotReadinessRule.Decide(
                RoundWatch.IsSelected && hole != null, GameInput.CurtainClosed && !computersShot,
                holingOut, GameInput.MenuOpen && !computersShot,
                hole != null && hole.ReliefPending,
                ball.IsPlaying && !_replaying && !AcceptsShotsWhilePlaying,
                playArea.CanPlay,
                course != null ? holingOut : hole != null && hole.IsHoledOut && !hole.InDrill);
        }

        /// <summary>
        /// The course player in the scene, looked up once; null when there is none.
        /// </summary>
        private CoursePlayer? Course
        {
            get
            {
                if (!_courseLookedUp)
                {
                    // The flag is set before the lookup, so an empty result is also remembered and
                    // the scene is not searched again.
                    _courseLookedUp = true;
                    _course = FindFirstObjectByType<CoursePlayer>();
                }
                return _course;
            }
        }

        /// <summary>
        /// Logs the refusal and raises <see cref="ShotIgnored"/>; a refusal while watching is
        /// logged once.
        /// </summary>
        private void Ignore(Shot shot, ShotReadiness why)
        {
            if (why == ShotReadiness.Watching)
            {
                if (!_refusedWhileWatching) GolfLog.Info(LogCategory, $"Ignored shot #{shot.ShotNumber}: a round is being watched. (Said once.)");
                // The flag is never cleared here, so watching refusals are logged once for the
                // life of this controller.
                _refusedWhileWatching = true;
            }
            else GolfLog.Info(LogCategory, $"Ignored shot #{shot.ShotNumber}: {LogReason(why)}");
            ShotIgnored?.Invoke(shot, why);
        }

        private static string LogReason(ShotReadiness why) => why switch
        {
            ShotReadiness.Loading => "the screen is covered while the game loads.",
            ShotReadiness.NextHoleComing => "the next hole is being set up.",
            ShotReadiness.MenuOpen => "the menu is open.",
            ShotReadiness.ChoosingRelief => "the player is choosing where to play from.",
            ShotReadiness.BallMoving => "the ball is still moving.",
            _ => "nothing to play right now."
        };

        private void HandleShot(Shot shot)
        {
            if (_playArea == null || ball == null) return;

            // Matched by the literal source name; only a shot tagged exactly this way gets the
            // curtain and menu pass.
            bool computersShot = shot.Source == "Computer";

            // Some refusals come before a running replay is ended.
            ShotReadiness why = ReadinessFor(computersShot);
            if (ShotReadinessRule.RefusedBeforeReplay(why)) { Ignore(shot, why); return; }

            // A running replay gives way to the new shot; then the gate is asked again.
            EndReplay();
            why = ReadinessFor(computersShot);
            if (why != ShotReadiness.Ready) { Ignore(shot, why); return; }

            // A held next ball is set up at once, so the shot is played from it.
            if (_resetAt >= 0f)
            {
                _resetAt = -1f;
                SetUpBall();
            }

            // A computer's shot outside its turn, or another shot during it, is refused.
            if (shot.Source == "Computer" != ComputerTurns.IsComputersTurn(app!, _playArea))
            {
                app!.RefuseShot(shot);
                return;
            }

            // The play area may rewrite the shot; null means it refused the shot outright.
            Shot? playedShot = _playArea.PrepareShot(shot);
            if (playedShot == null)
            {
                // A range that rolls from the start refuses a full swing; otherwise the putt rules say why.
                string statement;
                if (_playArea is DrivingRange { RollFromTheStart: true })
                    statement = $"Skee-ball is putted. A {UnitConversion.MpsToMph(shot.Ball.SpeedMps).ToString("F0", CultureInfo.InvariantCulture)} mph swing is too fast for a putt.";
                else
                    statement = PuttRules.Refusal(shot.Ball) ?? "The play area refused it.";
                GolfLog.Warn(LogCategory, $"Ignored shot #{shot.ShotNumber}: {statement}");
                // Toasted as well as logged, so the player learns why nothing happened.
                HudToast? toast = FindFirstObjectByType<HudToast>();
                if (toast != null)
                    toast.Show(PuttIgnored, statement.TrimEnd('.').ToUpperInvariant(), 3.5f);
                return;
            }

            shot = playedShot;
            // A report's own spin is kept; one without is flown with an estimate for the club in hand.
            shot = ShotEstimates.WithSpin(shot, ClubInHand, out bool spinEstimated);
            CurrentSpinEstimated = spinEstimated;
            if (spinEstimated) GolfLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture, "Shot #{0} came with no spin: flown with an estimated {1:F0} rpm.",
                shot.ShotNumber, shot.Ball.TotalSpinRpm));
            ShotSetup setup = _playArea.GetShotSetup();
            // The lie is sampled at the start of the flight.
            SurfaceType lie = _playArea.Ground.Sample(setup.StartPosition.X, setup.StartPosition.Z).Surface;
            StrikeLie = lie;
            Handedness handedness = app!.ActivePlayer.handedness;
            // The slope under the ball; null means level ground.
            StanceSlope? slope = UnevenLies.For(_playArea, app.Settings, handedness, shot.Kind);
            CurrentStance = slope.HasValue
                ? new StanceUsed(slope.Value, ClubInHand?.Code, handedness)
                : (StanceUsed?)null;
            // The stance changes what is launched; the shot itself is kept as it came.
            Shot stanced = CurrentStance is { } sw ? sw.Launch(shot) : shot;
            // Missing settings count as penalties on.
            bool penalties = app.Settings == null || app.Settings.liePenalties;
            // The lie's penalty is seeded per shot, so repeated shots differ.
            CurrentLie = penalties
                ? LieModel.For(lie, shot.Kind, shot.Ball.SpeedMps, shot.ShotNumber + 31 * _shotsPlayed)
                : LieEffect.None;
            // Counted even when penalties are off, so the seeds run on from the number of shots
            // actually played.
            _shotsPlayed++;
            Shot launched = CurrentLie.IsNone ? stanced : stanced.WithBall(LieModel.Apply(stanced.Ball, CurrentLie));

            // How the club met the ball, and on a fat shot what the turf takes on top of that.
            ImpactUnitMemory.Observe(shot);
            ImpactUnit unit = app.Settings != null ? app.Settings.faceImpactUnits : ImpactUnit.Millimeters;
            CurrentStrike = StrikeAnalysis.Of(shot, ClubInHand,
                ImpactUnitMemory.MillimetersPerUnit(shot.Source, unit));
            // The driving range takes no turf charge for a fat shot.
            bool fatShotsTakeTheTurf = penalties
                && !(_playArea is DrivingRange) && (app.Settings == null || app.Settings.fatShotPenalty);
            CurrentStrikeEffect = fatShotsTakeTheTurf ? StrikeModel.TurfEffect(CurrentStrike, lie, shot.Club?.AngleOfAttackRad) : LieEffect.None;
            if (!CurrentStrikeEffect.IsNone)
                launched = launched.WithBall(LieModel.Apply(launched.Ball, CurrentStrikeEffect));

            // An arcade range is one whose obstacles are a block field, or a combination that
            // contains one; the same test in skee-ball form follows.
            bool arcade = _playArea is DrivingRange && _playArea.Obstacles is BlockBlastField || (_playArea is DrivingRange playRange && _playArea.Obstacles is CompositeObstacleField playCombined && playCombined.Find<BlockBlastField>() != null);
            bool skeeball = _playArea is DrivingRange && _playArea.Obstacles is SkeeRingField || (_playArea is DrivingRange skeeRange && _playArea.Obstacles is CompositeObstacleField skeeCombined && skeeCombined.Find<SkeeRingField>() != null);
            // The arcade and skee-ball ranges bring their own surfaces.
            BallSimulator simulator = new BallSimulator(null, arcade ? BlockBlastField.ArcadeSurfaces() : skeeball ? SkeeRingField.LaneSurfaces(app.Surfaces) : app.Surfaces, null);
            ShotResult result = simulator.Simulate(
                launched, setup, app.Environment, _playArea.Ground, _playArea.Obstacles, _playArea.CupPositionForSimulation);

            // The kept shot is the reported one with its spin estimate, so a replay plays the
            // stored result, not a new simulation.
            CurrentShot = shot;
            CurrentResult = result;
            LogResult(shot, result);
            if (CurrentStance is { } kept && !kept.Slope.IsLevel) GolfLog.Info(LogCategory, $"  stance: {kept.Slope}");
            if (!CurrentLie.IsNone)
                GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "  lie: {0}, ball speed -{1:F0} %, spin -{2:F0} %",
                    lie, CurrentLie.SpeedLossPercent, (1.0 - CurrentLie.SpinFactor) * 100.0));
            if (CurrentStrike.IsMishit)
                GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "  strike: {0}{1}{2}",
                    CurrentStrike.Title,
                    CurrentStrike.Efficiency.HasValue
                        ? string.Format(CultureInfo.InvariantCulture, ", smash {0:F2} of a flush {1:F2}",
                            CurrentStrike.SmashFactor, CurrentStrike.FlushSmash)
                        : string.Empty,
                    CurrentStrikeEffect.IsNone ? string.Empty
                        : string.Format(CultureInfo.InvariantCulture, ", turf takes another {0:F0} % of the ball speed",
                            CurrentStrikeEffect.SpeedLossPercent)));
            // The cut-off is taken after the result is known and kept with it, so a replay stops
            // the ball at the same point.
            _currentCutoff = _playArea.GetPlaybackCutoff(shot, result);

            ball.Play(result, _currentCutoff);
            if (tracer != null) tracer.Begin(result);
            ShotStarted?.Invoke(shot, result);
        }

        /// <summary>Manual control: stops the ball and sets the next one up right away.</summary>
        public void ResetBall()
        {
            // A replay also puts the ball back at the start and lets the controller say so.
            EndReplay();
            _resetAt = -1f;
            if (ball != null) ball.Stop();
            if (tracer != null) tracer.Clear();
            CurrentShot = null;
            CurrentResult = null;
            // The strike analysis described a flight that is no longer there.
            CurrentStrike = null;
            CurrentStrikeEffect = LieEffect.None;
            CurrentStance = null;
            CurrentSpinEstimated = false;
            SetUpBall();
        }

        private void HandleLanded(ShotResult result)
        {
            // A replayed or watched flight is not reported as a landing.
            if (!_replaying && result == CurrentResult) ShotLanded?.Invoke(CurrentShot!, result);
        }

        private void HandleFinished(ShotResult result)
        {
            if (_replaying) { EndReplay(); return; }
            // A finish from a flight this controller no longer holds is ignored, so a replaced
            // shot does not start the hold.
            if (result != CurrentResult) return;

            // A play area may adjust the shot before the next ball is set up.
            _playArea.OnShotFinished(CurrentShot!, result);
            ShotFinished?.Invoke(CurrentShot!, result);

            // A negative delay is clamped to zero, which sets the next ball up on the next frame.
            _resetAt = Time.time + Mathf.Max(0f, resetDelaySeconds);
        }

        // ------------------------------------------------------------------

        private void SetUpBall()
        {
            // Never moves a ball still in flight; the caller has to stop it first.
            if (_playArea == null || ball == null || ball.IsPlaying) return;

            UnityEngine.Vector3 start = _playArea.GetShotSetup().StartPosition.ToUnity();
            ball.PlaceAt(start);
            // A hole, and play that requires a settled shot, settles the tracer at the new ball.
            if (tracer != null && (_playArea is HoleController || SkillsRequireSettledShot)) tracer.Settle(start);
            BallReady?.Invoke();
        }

        private static string DescribeObstacles(ShotResult result)
        {
            // Flagstick hits are among ObstacleHits but are neither trees nor solid obstacles.
            int solid = result.SolidHits;
            // Example: 5 hits with 1 solid and 1 flagstick leaves 3 trees.
            int trees = result.ObstacleHits - solid - result.FlagstickHits;
            if (result.FlagstickHits > 0 && trees <= 0 && solid <= 0) return ", hit the flagstick";
            if (trees <= 0 && solid <= 0) return string.Empty;

            string parts = ", hit ";
            if (trees > 0) parts += trees + (trees == 1 ? " tree" : " trees");
            if (trees > 0 && solid > 0) parts += " and ";
            if (solid > 0) parts += solid + (solid == 1 ? " obstacle" : " obstacles");
            return parts;
        }

        private void LogResult(Shot shot, ShotResult result)
        {
            // Missing app or settings fall back to the default unit, as the shot path tolerates
            // missing settings.
            DistanceUnit units = app != null && app.Settings != null ? app.Settings.units : default;

            string line = string.Format(CultureInfo.InvariantCulture,
                "#{0} carry {1}, total {2}, offline {3}, apex {4}, flight {5:F1} s, landed on {6}{7}{8}",
                shot.ShotNumber,
                UnitFormat.Distance(result.CarryDistance, units),
                UnitFormat.Distance(result.TotalDistance, units),
                UnitFormat.Offline(result.TotalOffline, units),
                UnitFormat.Height(result.ApexHeight, units),
                result.FlightTime,
                result.LandingSurface,
                DescribeObstacles(result),
                result.EndedInWater ? ", finished in water" : string.Empty);

            if (shot.ReportedCarryMeters.HasValue)
            {
                double reported = shot.ReportedCarryMeters.Value;
                // Compared against the flat carry: the monitor reports a number for level ground.
                if (reported > 0)
                {
                    double offset = result.CarryFlatDistance - reported;
                    line += string.Format(CultureInfo.InvariantCulture,
                        " | CALIBRATION: sim flat carry {0} vs launch monitor {1} ({2}{3:F1} %)",
                        UnitFormat.Distance(result.CarryFlatDistance, units),
                        UnitFormat.Distance(reported, units),
                        offset >= 0 ? "+" : string.Empty,
                        100.0 * offset / reported);
                }
            }

            GolfLog.Info(LogCategory, line);
        }

        /// <summary>
        /// The replayable part of a shot: the shot, its flight and the cut-off it was played with.
        /// </summary>
        public readonly struct KeptReplay
        {
            public KeptReplay(Shot shot, ShotResult result, double? cutoff)
            {
                Shot = shot;
                Result = result;
                Cutoff = cutoff;
            }

            /// <summary>The shot that was played.</summary>
            public Shot Shot { get; }

            /// <summary>The flight it was played with.</summary>
            public ShotResult Result { get; }

            /// <summary>The play area's cut-off for that flight, if it has one.</summary>
            public double? Cutoff { get; }
        }
    }
}
