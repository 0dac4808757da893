using System;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;


namespace LannoRex.Game
{
    /// <summary>
    /// The scorecard side of a hole: where the tee is, where the cup is, the stroke count and what the last shot did about it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The hole reads its positions from the scene: the tee, the pin, an optional tee aim point, the shot controller,
    /// the OpenConnect host and an optional club selection.
    /// </para>
    /// <para>
    /// Aim points from the ball to the target (the tee aim point off the tee when one is set, otherwise the cup),
    /// and the aim offset is added on top.
    /// </para>
    /// </remarks>
    public sealed class HoleController : MonoBehaviour, IPlayArea
    {
        /// <summary>
        /// Tag used on every log line written by this hole, so its messages can be told apart from
        /// the rest of the game.
        /// </summary>
        private const string LogCategory = "Hole";

        [SerializeField] private CourseTerrain course;
        [SerializeField] private ShotController controller;
        [SerializeField] private OpenConnectHost openConnect;
        [Tooltip("Where the hole starts. Only its position is used.")]
        [SerializeField] private Transform tee;
        [Tooltip("Center of the cup.")]
        [SerializeField] private Transform pin;
        [Tooltip("What the tee shot is aimed at (the landing area). Without it the tee shot aims at the pin.")]
        [SerializeField] private Transform teeAimPoint;
        [Tooltip("Optional: the club in the player's hands is what gets announced to the launch monitor software.")]
        [SerializeField] private ClubSelection clubs;
        [Tooltip("Optional: says why a restart was refused during an event round. Found in the scene when not set.")]
        [SerializeField] private HudToast toast;
        private bool _toastLookedUp;
        [SerializeField] private int holeNumber = 1;
        [SerializeField] private int par = 4;
        [Tooltip("A ball resting closer than this to the edge of the terrain (meters) is out of bounds.")]
        [SerializeField] private float outOfBoundsMargin = 4f;

        /// <summary>
        /// Where the next shot starts, always snapped to the ground; set to the cup once the hole
        /// is finished.
        /// </summary>
        private Vec3 _ball;
        /// <summary>
        /// True when the ball was put down away from the tee (PlaceBall); such a hole is never on
        /// the tee and its strokes do not count against par.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// Set by an out of bounds tee shot or a teed-up relief choice, so the next shot is played
        /// from the tee again (IsTeeShot).
        /// </summary>
        private bool _teeAgain;
        /// <summary>
        /// Start of the last stroke; unplayable-ball relief needs it, so it is null until a stroke
        /// has been played.
        /// </summary>
        private Vec3? _lastStrokeFrom;
        private bool _lastStrokeFromTee;
        /// <summary>
        /// Set when penalty strokes were added after the last shot; an unplayable declaration is
        /// refused until another shot is played.
        /// </summary>
        private bool _penaltySinceShot;
        private HoleEnding _ending;
        private int _autoPutts;
        private int _fairwayDrops;

        // Relief choices waiting for a decision.
        private ReliefOffer _relief;
        /// <summary>
        /// Index into _relief.Options; it only has meaning while _relief is not null.
        /// </summary>
        private int _reliefChoice;

        // A taken drop is shown by the ball itself before play goes on.
        private bool _dropShowing;
        /// <summary>
        /// True while the drop animation is running, so a second BallReady cannot start another
        /// drop.
        /// </summary>
        private bool _dropUnderWay;
        private double _aimOffsetDeg;
        /// <summary>
        /// The cup capture time of the shot being played back; a value here means the shot was
        /// holed.
        /// </summary>
        private double? _pendingCaptureTime;
        private bool _initialized;
        private PlayableCupVisual _cupVisual;

        /// <remarks>
        /// The lines shown when a restart is refused (<see cref="RequestRestart"/>).
        /// </remarks>
        public const string NoRestartsInEvent = "NO RESTARTS IN TOUR WEEK   ·   PLAY IT OUT";
        public const string NoRestartsInDrill = "NO RESTARTS IN A DRILL   ·   EVERY BALL COUNTS";
        public const string NoRestartsByHouseRules =
            "NO RESTARTS UNDER THIS ROUND'S HOUSE RULES   ·   PLAY IT OUT";

        private IObstacleField _obstacles;
        private TreeField _obstacleTrees;
        private Vec3 _obstaclePin;
        private bool _obstaclesCombined;

        private Func<double, double, SurfaceType> _surfaceAt;

        public event Action StateChanged;

        public int HoleNumber => holeNumber;
        public int Par => par;
        public int Strokes { get; private set; }
        public bool IsHoledOut { get; private set; }
        public HoleOutcome LastOutcome { get; private set; }
        /// <summary>True when the last shot was played from this hole's tee.</summary>
        public bool LastShotFromTee { get; private set; }
        /// <summary>
        /// The distance still conceded when the ball was holed by a gimme or a concession, in meters; 0 when the
        /// ball was holed for real.
        /// </summary>
        public double GimmeFromMeters { get; private set; }
        /// <summary>
        /// The score at which the house rules pick the ball up (Rule 3.3e, see <see cref="HouseRules.PicksUp"/>).
        /// </summary>
        public int MaxScore { get; set; }
        /// <summary>How the hole ended for this player, for the scorecard. <see cref="HoleEnding.Holed"/> while in progress.</summary>
        public HoleEnding Ending => IsHoledOut ? _ending : HoleEnding.Holed;
        /// <summary>True when this player's ball was picked up at the max score.</summary>
        public bool PickedUp => IsHoledOut && _ending == HoleEnding.PickedUp;
        /// <summary>This hole's putting rule.</summary>
        public AutoPutt AutoPutt { get; set; }
        /// <summary>Strokes played this hole as an auto-putt rather than with a picked club.</summary>
        public int AutoPutts => _autoPutts;

        /// <summary>
        /// The round's house rules on a ball that finishes out of bounds.
        /// </summary>
        public OutOfBoundsRule OutOfBoundsRule { get; set; }

        /// <summary>
        /// The player's handicap, for the drop near the fairway after an out of bounds shot (18 when not set).
        /// </summary>
        public System.Func<double> HandicapOfPlayer { get; set; }

        /// <summary>Drops near the fairway taken on this hole so far.</summary>
        public int FairwayDrops => _fairwayDrops;

        /// <summary>The hole was restarted (scorecard button or its key): the player is back on the tee.</summary>
        public event Action Restarted;

        /// <summary>
        /// A restart is on offer while the round allows one: off in an event round, a drill, a watched round, and
        /// a round whose house rules hold restarts back (<see cref="RestartHeldByHouseRules"/>).
        /// </summary>
        public bool CanRestart => RestartsAllowed && !InDrill && !RestartHeldByHouseRules;

        /// <summary>True when no event round, drill or watched round is selected.</summary>
        public static bool RestartsAllowed => string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId) &&
            !CourseDrill.IsSelected && !RoundWatch.IsSelected;

        /// <summary>
        /// Whether the round's house rules hold a restart back. Unset, the hole allows the restart.
        /// </summary>
        public System.Func<bool> HeldByHouseRules { get; set; }

        /// <summary>Whether the house rules being played hold a hole-sized mulligan back on this hole.</summary>
        private bool RestartHeldByHouseRules => HeldByHouseRules != null && HeldByHouseRules();

        /// <summary>
        /// The player asked to be put back on the tee. Done only when <see cref="CanRestart"/>; a refusal is logged
        /// and shown to the player with its reason.
        /// </summary>
        public bool RequestRestart()
        {
            if (CanRestart)
            {
                Restart();
                return true;
            }

            // Reaching this point means CanRestart is false. If restarts are allowed in general
            // and no drill is on, the house rules must be what holds the restart back.
            bool house_rules = RestartsAllowed && !InDrill;
            GolfLog.Info(LogCategory, InDrill
                ? "No restart: a drill is on, so every ball counts."
                : house_rules
                    ? "No restart: the round's house rules allow no hole-sized mulligan, so the hole is played out."
                    : "No restart: this round is an event entry, so the hole is played out.");
            HudToast toast = Toast;
            if (toast != null)
            {
                toast.Show("No restart", InDrill
                    ? NoRestartsInDrill
                    : house_rules ? NoRestartsByHouseRules : NoRestartsInEvent, 2.4f, false, null);
            }
            return false;
        }

        private HudToast Toast
        {
            get
            {
                // _toastLookedUp limits the scene search to one attempt, so a scene with no toast
                // is not searched on every refused restart.
                if (toast == null && !_toastLookedUp)
                {
                    _toastLookedUp = true;
                    toast = UnityEngine.Object.FindFirstObjectByType<HudToast>();
                }
                return toast;
            }
        }

        /// <summary>Current aim offset from the centre line, in degrees (positive is to the right of the player).</summary>
        public double AimOffsetDeg => _aimOffsetDeg;

        /// <summary>Where the next shot starts, on the ground, in course coordinates.</summary>
        public Vec3 BallPosition { get { EnsureInitialized(); return _ball; } }

        /// <summary>Cup position, sitting exactly on the (possibly sloped) ground.</summary>
        public Vec3 CupPosition => SnapToGround(pin != null ? pin.position.ToVec3() : Vec3.Zero);

        public SurfaceType Lie => course.Ground.SurfaceAt(BallPosition.X, BallPosition.Z);

        public double DistanceToPin => (CupPosition - BallPosition).HorizontalMagnitude;

        /// <summary>Tee to cup, for labeling.</summary>
        public double HoleLength => (CupPosition - SnapToGround(tee.position.ToVec3())).HorizontalMagnitude;

        /// <summary>
        /// The next shot is played from the hole's tee: the ball was not placed, and either nothing has been played
        /// yet or the player was sent back to the tee (<see cref="TeeAgain"/>).
        /// </summary>
        public bool OnTee => IsTeeShot(Strokes, _placed, _teeAgain);

        /// <summary>The player was sent back to the tee (<see cref="OnTee"/>).</summary>
        public bool TeeAgain => _teeAgain;

        /// <summary>The tee-shot rule; see <see cref="OnTee"/>.</summary>
        public static bool IsTeeShot(int strokes, bool placed, bool teeAgain) =>
            !placed && (strokes == 0 || teeAgain);

        /// <summary>True when a position is inside the terrain's margin and not out of bounds.</summary>
        public bool InBounds(double x, double z) =>
            course.Ground.Contains(x, z, outOfBoundsMargin) && !course.IsOutOfBounds(x, z);

        /// <summary>The declared tee-shot target, or null when none is set.</summary>
        public Vec3? TeeAimPoint => teeAimPoint != null ? teeAimPoint.position.ToVec3() : null;

        public TreeField Trees => course.Obstacles;

        public IGround Ground => course.Ground;

        /// <summary>
        /// Every solid thing on the hole: the course's trees, the colliders standing on it and the flagstick,
        /// rebuilt when the trees or the cup change.
        /// </summary>
        public IObstacleField Obstacles
        {
            get
            {
                TreeField trees = course.Obstacles;
                Vec3 pin = CupPosition;
                // The field is rebuilt when the course hands out a different tree set or the cup
                // has moved more than 5 cm. The flagstick then stands where the cup now is.
                if (_obstacles == null || trees != _obstacleTrees || (pin - _obstaclePin).Magnitude > 0.05)
                {
                    _obstacleTrees = trees;
                    _obstaclePin = pin;
                    _obstacles = new CompositeObstacleField(new IObstacleField[]
                    {
                        ColliderObstacleField.Combine(trees),
                        new FlagstickObstacle(pin, 2.13),
                    });
                    _obstaclesCombined = true;
                }

                return _obstaclesCombined ? _obstacles : trees;
            }
        }

        /// <summary>
        /// Where the hole's flight line ends: the cup.
        /// </summary>
        public Vec3? TargetPosition => CupPosition;

        public Vec3? CupPositionForSimulation => CupPosition;

        /// <summary>
        /// A ball can be played while the hole is not finished, no drill holds the ball, no relief is on offer and
        /// no drop is being shown.
        /// </summary>
        public bool CanPlay => !IsHoledOut && Drill?.BallNotReady != true && ShortGame?.BallNotReady != true &&
                               _relief == null && _dropShowing == false;

        /// <summary>
        /// This player's course drill, found on the player once; null outside a drill.
        /// </summary>
        private CourseDrillRunner Drill
        {
            get
            {
                if (_drill == null && !_drillLookedUp)
                {
                    _drillLookedUp = true;
                    CoursePlayer owner = GetComponentInParent<CoursePlayer>() ??
                                         UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
                    _drill = owner != null ? owner.Drill : null;
                }
                return _drill;
            }
        }

        private CourseDrillRunner _drill;
        private bool _drillLookedUp;

        /// <summary>
        /// This player's short game drill, found on the player once; null outside one.
        /// </summary>
        private ShortGameRunner ShortGame
        {
            get
            {
                if (_shortGame == null && !_shortGameLookedUp)
                {
                    _shortGameLookedUp = true;
                    CoursePlayer owner = GetComponentInParent<CoursePlayer>() ??
                                         UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
                    _shortGame = owner != null ? owner.ShortGame : null;
                }
                return _shortGame;
            }
        }

        private ShortGameRunner _shortGame;
        private bool _shortGameLookedUp;

        /// <summary>Seconds the tap-in of a holed ball takes.</summary>
        public const float TapInSeconds = 0.9f;

        /// <summary>
        /// Where the next shot starts and which way to aim: off the tee at the tee aim point when one is set,
        /// otherwise at the cup, plus the aim offset.
        /// </summary>
        public ShotSetup GetShotSetup()
        {
            EnsureInitialized();
            Vec3 targetCenter = CupPosition;
            if (OnTee && teeAimPoint != null)
            {
                targetCenter = teeAimPoint.position.ToVec3();
            }

            Vec3 toward = (targetCenter - _ball).Horizontal;
            // The heading is measured from +Z towards +X. When the ball sits on the target there
            // is no direction, so the heading falls back to 0 and only the aim offset counts.
            double heading = toward.Magnitude > 1e-6 ? System.Math.Atan2(toward.X, toward.Z) : 0.0;
            return new ShotSetup(_ball, heading + UnitConversion.DegToRad(_aimOffsetDeg));
        }

        /// <summary>
        /// The hole's putting rules: a shot on a putting lie becomes a putt (<see cref="PuttRules"/>); a refused
        /// putt comes back as null and is not played.
        /// </summary>
        public Shot PrepareShot(Shot shot)
        {
            if (shot == null)
            {
                return null;
            }

            // Only a putter in hand counts; with no club selection the player is treated as not
            // holding one.
            bool holds_putter = clubs != null && clubs.Current != null && clubs.Current.IsPutter;
            if (!PuttRules.IsPutt(Lie, holds_putter, shot.Ball))
            {
                return shot;
            }

            // A null refusal means the putt may be played. Otherwise null is returned, so the shot
            // is not played.
            return PuttRules.Refusal(shot.Ball) == null ? shot.WithKind(ShotKind.Putt) : null;
        }

        /// <summary>Where playback of this shot should stop showing the ball and the line: at the cup, if it is holed out.</summary>
        public double? GetPlaybackCutoff(Shot shot, ShotResult result)
        {
            // This is kept until OnShotFinished, which treats any value here as a holed ball and
            // then clears it.
            _pendingCaptureTime = result.CupCaptureTime;
            return _pendingCaptureTime;
        }

        public void OnShotFinished(Shot shot, ShotResult result)
        {
            // OnTee is read before Strokes and _teeAgain change, because both feed IsTeeShot.
            bool from_tee = OnTee;
            LastShotFromTee = from_tee;
            _teeAgain = false;
            Strokes++;
            _aimOffsetDeg = 0.0;
            GimmeFromMeters = 0.0;
            CloseRelief();
            _lastStrokeFrom = result.StartPosition;
            _lastStrokeFromTee = from_tee;
            _penaltySinceShot = false;
            _ending = HoleEnding.Holed;
            LastRelief = null;

            Vec3 rest = result.RestPosition;
            bool water = result.EndedInWater;
            // A ball that stays on the terrain can still be out of bounds: within
            // outOfBoundsMargin of the edge, or in the course's out of bounds.
            bool out_of_bounds = !InBounds(rest.X, rest.Z);
            // This is true only when the ball is past the course's property line. A ball that ends
            // there in water is handled as out of bounds, not as a penalty area.
            bool out_of_trees = out_of_bounds && course.IsOutOfBounds(rest.X, rest.Z);

            // A holed ball wins over every other outcome, even if its path touched water or left
            // the bounds.
            if (_pendingCaptureTime.HasValue)
            {
                IsHoledOut = true;
                LastOutcome = HoleOutcome.HoledOut;
                _ball = CupPosition;
                SetBallVisible(false);
                Message = Scored(Strokes) + "  ·  holed in " + Strokes + (Strokes == 1 ? " stroke" : " strokes");
                GolfLog.Info(LogCategory, "Hole " + holeNumber + " finished in " + Strokes +
                    " (par " + par + ").");
            }
            else if (water && !out_of_trees)
            {
                // Penalty area: one stroke, then relief is offered unless the ball is picked up.
                Strokes++;
                _penaltySinceShot = true;
                LastOutcome = HoleOutcome.Water;
                _ball = rest;
                Message = "Water hazard  ·  1 penalty stroke";
                // At the max score no relief is offered, since the pick-up below ends the hole
                // anyway.
                if (ComesToMaxScore)
                {
                    GolfLog.Info(LogCategory, "In the water. Now lying " + Strokes + ".");
                }
                else
                {
                    ReliefOffer water_offer = PenaltyAreaOffer(result, from_tee);
                    GolfLog.Info(LogCategory, "In the water (" + water_offer.Marking.ToString().ToLowerInvariant() +
                        " stakes). Now lying " + Strokes + ".");
                    Offer(water_offer);
                }
            }
            else if (out_of_bounds)
            {
                // Rule 18: stroke and distance, with a drop near the fairway where the round allows it.
                Strokes++;
                _penaltySinceShot = true;
                LastOutcome = HoleOutcome.OutOfBounds;
                // The ball is not moved in this branch. The next shot is replayed from the spot
                // the last one started from, or from the tee when it was a tee shot.
                _teeAgain = from_tee;
                Message = from_tee
                    ? "Out of bounds  ·  1 penalty stroke, hit again from the tee"
                    : "Out of bounds  ·  1 penalty stroke, replay from the same spot";
                GolfLog.Info(LogCategory, "Out of bounds" + (out_of_trees ? " (beyond the course's property line)" : string.Empty) + ". Now lying " + Strokes + ".");
                // The drop costs one stroke more than stroke and distance. It is offered only
                // while that extra stroke would not already reach the pick-up score.
                if (FairwayDropOffered && !HouseRules.PicksUp(Strokes + 1, MaxScore))
                {
                    ReliefOffer drop = OutOfBoundsOffer(result, from_tee);
                    // Drops.ForOutOfBounds can come back with nothing. The penalty then stays
                    // plain stroke and distance.
                    if (drop != null)
                    {
                        Message = "Out of bounds  ·  1 penalty stroke to play again, 2 to drop near the fairway";
                        Offer(drop);
                    }
                    else
                    {
                        GolfLog.Info(LogCategory,
                            "No drop near the fairway to be had from where it went out: stroke and distance.");
                    }
                }
            }
            else
            {
                _ball = rest;
                LastOutcome = HoleOutcome.InPlay;
                Message = string.Empty;
                // Gimmes are never given in a drill.
                double gimme = InDrill ? 0.0 : GimmeDistance;
                double distance_to_cup = DistanceToPin;
                if (gimme > 0 && distance_to_cup <= gimme)
                {
                    // Rule 3.2d: a conceded putt is holed and counts as one more stroke.
                    Strokes++;
                    // The floor of 1 mm keeps a gimme from right at the cup non-zero.
                    // GimmeFromMeters reads 0 only for a ball holed for real.
                    GimmeFromMeters = System.Math.Max(distance_to_cup, 0.001);
                    IsHoledOut = true;
                    LastOutcome = HoleOutcome.HoledOut;
                    _ball = CupPosition;
                    TapIn(result.RestPosition);
                    Message = Scored(Strokes) + "  ·  gimme, in for " + Strokes;
                    GolfLog.Info(LogCategory, "Gimme from " + distance_to_cup.ToString("F2", CultureInfo.InvariantCulture) +
                        " m. Hole " + holeNumber + " finished in " + Strokes + " (par " + par + ").");
                }
                else if (!InDrill && TourWeekEntry.DropsAndPropertyLineInForce && !ComesToMaxScore &&
                    course.Ground.SurfaceAt(rest.X, rest.Z) == SurfaceType.CartPath)
                {
                    // The ball finished on a path: relief from it is offered.
                    ReliefOffer path = Drops.ForPath(rest, CupPosition, DropGroundHere());
                    if (path != null)
                    {
                        Offer(path);
                    }
                }
            }

            // This runs after every branch. A relief offer opened above is closed again by PickUp
            // when the strokes now reach the max score.
            if (ComesToMaxScore)
            {
                // A ball the house rules take out of play is picked up (Rule 3.3e): the max score is the hole.
                PickUp();
            }

            // The capture time belongs to one shot only. Clearing it stops the next shot from
            // being read as holed.
            _pendingCaptureTime = null;

            Publish();
            // Offer may have taken the default for the player already. ReliefChanged is raised
            // only when an offer is still waiting.
            if (_relief != null)
            {
                ReliefChanged?.Invoke();
            }
        }

        /// <summary>
        /// The strokes have reached the round's max score on a ball that is not holed out (never in a drill).
        /// </summary>
        private bool ComesToMaxScore => !IsHoledOut && !InDrill && HouseRules.PicksUp(Strokes, MaxScore);

        /// <summary>
        /// Counts the hole as the max score (Rule 3.3e) and takes the ball out of play: the hole ends picked up.
        /// </summary>
        private void PickUp(bool shownFirst = false)
        {
            int taken = Strokes;
            // The card shows the max score itself, not the strokes taken. Those are kept in taken
            // only for the log line.
            Strokes = MaxScore;
            IsHoledOut = true;
            _ending = HoleEnding.PickedUp;
            LastOutcome = HoleOutcome.PickedUp;
            _teeAgain = false;
            CloseRelief();
            LastRelief = null;
            _ball = CupPosition;
            // An auto-putt passes shownFirst so the ball stays visible for the roll; ShowPutt
            // hides it when the roll ends.
            if (!shownFirst)
            {
                SetBallVisible(false);
            }

            Message = "Picked up  ·  " + Strokes;
            GolfLog.Info(LogCategory, "Picked up on hole " + holeNumber + " after " + taken +
                (taken == 1 ? " stroke" : " strokes") + ": the max score is " + MaxScore + " (par " + par + ").");
        }

        /// <summary>
        /// Rule 3.2d: the player's next stroke is conceded. The hole is finished with one more stroke and the
        /// conceded distance recorded; a ball on the green is tapped in, elsewhere it vanishes. False while the hole
        /// is finished, relief is pending, a drop is showing or the ball is moving.
        /// </summary>
        public bool GiveNextStroke()
        {
            EnsureInitialized();
            // && binds tighter than ||. The moving-ball test applies only when a controller is
            // set.
            if (IsHoledOut || _relief != null || _dropShowing || controller != null && controller.IsBallMoving)
            {
                return false;
            }

            Vec3 from = _ball;
            double length_still_conceded = DistanceToPin;
            // The lie is read before _ball moves to the cup, since Lie looks at the ball's
            // position.
            bool on_the_green = Lie == SurfaceType.Green;
            Strokes++;
            IsHoledOut = true;
            _ending = HoleEnding.Given;
            LastOutcome = HoleOutcome.HoledOut;
            // The 1 mm floor marks the hole as conceded, not holed for real, even with the ball in
            // the cup.
            GimmeFromMeters = System.Math.Max(length_still_conceded, 0.001);
            _teeAgain = false;
            _ball = CupPosition;
            if (on_the_green)
            {
                TapIn(from);
            }
            else
            {
                SetBallVisible(false);
            }
            Message = Scored(Strokes) + "  ·  conceded, in for " + Strokes;
            GolfLog.Info(LogCategory, "The next stroke was conceded from " +
                length_still_conceded.ToString("F1", CultureInfo.InvariantCulture) +
                " m. Hole " + holeNumber + " finished in " + Strokes + " (par " + par + ").");
            Publish();
            return true;
        }

        /// <summary>
        /// The player gives up on the hole where it lies: the hole counts the likely score from there
        /// (<see cref="LikelyScore"/>), capped by the max score. No-op once holed out or while a shot is in flight;
        /// true when the hole was given up.
        /// </summary>
        public bool ConcedeHole(double handicap)
        {
            EnsureInitialized();
            if (IsHoledOut || controller != null && controller.IsBallMoving)
            {
                return false;
            }

            int taken = Strokes;
            // CaptureState is taken before IsHoledOut is set, so LikelyScore estimates from the
            // ball's lie. For example, 3 strokes plus an expected 2.4 from there, then passed to
            // HouseRules.LikelyScore with the max score.
            Strokes = LikelyScore(CaptureState(), handicap, MaxScore);
            IsHoledOut = true;
            _ending = HoleEnding.Conceded;
            LastOutcome = HoleOutcome.PickedUp;
            _teeAgain = false;
            CloseRelief();
            LastRelief = null;
            _ball = CupPosition;
            SetBallVisible(false);
            Message = "Hole conceded";
            GolfLog.Info(LogCategory, "Hole " + holeNumber + " conceded after " + taken +
                (taken == 1 ? " stroke" : " strokes") + ": it counts " + Strokes + ".");
            Publish();
            return true;
        }

        /// <summary>
        /// The score a hole state would likely end in: its strokes when holed out, otherwise the strokes plus the
        /// expected strokes from the ball's distance and lie (handicap 18 when NaN), capped by the max score.
        /// </summary>
        public int LikelyScore(PlayerHoleState state, double handicap, int maxScore)
        {
            if (state.HoledOut)
            {
                return state.Strokes;
            }

            double distance = (CupPosition - state.Ball).HorizontalMagnitude;
            SurfaceType lie = course.Ground.SurfaceAt(state.Ball.X, state.Ball.Z);
            bool from_tee = IsTeeShot(state.Strokes, state.Placed, state.TeeAgain);
            // A NaN handicap is read as 18, the same default HandicapOfPlayer falls back to.
            double expected = OpponentStrokes.Expected(distance, lie, double.IsNaN(handicap) ? 18.0 : handicap, from_tee);
            return HouseRules.LikelyScore(state.Strokes, expected, maxScore);
        }

        private void TapIn(Vec3 from)
        {
            BallPlayback ball = controller != null ? controller.Ball : null;
            // Outside play mode, or with no active ball, there is nothing to animate, so the ball
            // is simply hidden.
            if (ball == null || !Application.isPlaying || !ball.isActiveAndEnabled)
            {
                SetBallVisible(false);
                return;
            }

            ball.TapIn(from.ToUnity(), CupPosition.ToUnity(), TapInSeconds, () =>
            {
                // The callback can arrive after a restart or a new shot. It hides the ball only if
                // the hole is still finished and no other playback has started.
                if (IsHoledOut && !ball.IsPlaying)
                {
                    SetBallVisible(false);
                }
            });
        }

        /// <summary>The gimme length from the app's settings; 0 when the putting rule holes everything out or no app is set.</summary>
        private double GimmeDistance
        {
            get
            {
                // Under the hole-out putting rule every putt is played in, so no distance is
                // given.
                if (AutoPutt == AutoPutt.Off)
                {
                    return 0.0;
                }

                LannoRexApp app = controller != null ? controller.App : null;
                if (app == null || app.Settings == null)
                {
                    return 0.0;
                }

                return app.Settings.gimmeDistanceMeters;
            }
        }

        /// <summary>
        /// An automatic putt is due: the putting rule asks for it, no drill or watched round is on, the ball can be
        /// played and is at rest on the cup's green.
        /// </summary>
        public bool AutoPuttDue
        {
            get
            {
                // The putt is due only when nothing is holding the ball: no relief, no drop being
                // shown, no drill runner waiting.
                if (AutoPutt != AutoPutt.BySkill || InDrill || RoundWatch.IsSelected || !CanPlay)
                {
                    return false;
                }

                if (controller != null)
                {
                    // A moving, replaying or tapping-in ball must finish first, or the auto-putt
                    // would start over its playback.
                    if (controller.IsBallMoving || controller.IsReplaying ||
                        controller.Ball != null && controller.Ball.IsTappingIn)
                    {
                        return false;
                    }
                }

                return OnThisGreen;
            }
        }

        /// <summary>The ball lies on the same green as the cup.</summary>
        public bool OnThisGreen
        {
            get
            {
                EnsureInitialized();
                // The comparison is between the cup's green and the one the ball lies on, not just
                // any green surface.
                return AutoPutting.SharesTheGreen(_ball, CupPosition, SurfaceAt);
            }
        }

        private Func<double, double, SurfaceType> SurfaceAt =>
            _surfaceAt ?? (_surfaceAt = (x, z) => course.Ground.SurfaceAt(x, z));

        /// <summary>True when a position is in bounds on the green the cup is on.</summary>
        public bool OnTheGreen(double x, double z)
        {
            // The position must be on green, in bounds, and on the cup's own green.
            if (course.Ground.SurfaceAt(x, z) != SurfaceType.Green || !InBounds(x, z))
            {
                return false;
            }

            return AutoPutting.SharesTheGreen(new Vec3(x, 0.0, z), CupPosition, SurfaceAt);
        }

        /// <summary>
        /// Plays an automatic putt: counts the stroke, holes the ball or leaves it where the putt stops (holed as a
        /// gimme when close enough, picked up at the max score), and shows the roll. Returns the seconds the putt
        /// takes to show, or -1 when no auto-putt is due.
        /// </summary>
        public float PlayAutoPutt(AutoPuttStroke putt)
        {
            EnsureInitialized();
            if (!AutoPuttDue)
            {
                return -1f;
            }

            Vec3 from = _ball;
            Strokes++;
            _autoPutts++;
            _aimOffsetDeg = 0.0;
            GimmeFromMeters = 0.0;
            _teeAgain = false;
            // An auto-putt is a stroke from the ball's spot, never from the tee. This keeps
            // unplayable relief and tee logic correct afterwards.
            _lastStrokeFrom = from;
            _lastStrokeFromTee = false;
            _penaltySinceShot = false;
            _ending = HoleEnding.Holed;
            LastShotFromTee = false;
            LastRelief = null;
            // A missed putt's rest point is snapped to the ground, so the ball sits on the green's
            // surface.
            Vec3 stop = putt.Holed ? CupPosition : SnapToGround(putt.RestsAt);
            // The roll time follows the horizontal length of the roll; a holed putt rolls to the
            // cup.
            float roll_seconds = (float)AutoPutting.RollSeconds((stop - from).HorizontalMagnitude);
            float tap_in_seconds = 0f;
            if (putt.Holed)
            {
                IsHoledOut = true;
                LastOutcome = HoleOutcome.HoledOut;
                _ball = CupPosition;
                Message = Scored(Strokes) + "  ·  auto-putt, holed in " + Strokes;
                GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Auto-putt from {0:F1} m: holed. Hole {1} finished in {2} (par {3}).",
                    putt.FromMeters, holeNumber, Strokes, par));
            }
            else
            {
                _ball = stop;
                LastOutcome = HoleOutcome.InPlay;
                Message = string.Empty;
                double gimme = GimmeDistance;
                double distance_to_cup = DistanceToPin;
                GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Auto-putt from {0:F1} m: missed, {1:F2} m left. Now lying {2}.",
                    putt.FromMeters, distance_to_cup, Strokes));
                // Unlike a played shot, this gimme is not checked against a drill: AutoPuttDue has
                // already ruled drills out.
                if (gimme > 0 && distance_to_cup <= gimme)
                {
                    Strokes++;
                    GimmeFromMeters = System.Math.Max(distance_to_cup, 0.001);
                    IsHoledOut = true;
                    LastOutcome = HoleOutcome.HoledOut;
                    _ball = CupPosition;
                    // The tap-in is shown as part of the same putt animation, so its seconds are
                    // added to the time returned.
                    tap_in_seconds = TapInSeconds;
                    Message = Scored(Strokes) + "  ·  gimme, in for " + Strokes;
                }
                else if (ComesToMaxScore)
                {
                    // shownFirst keeps the ball visible so the missed roll can still be shown
                    // before it disappears.
                    PickUp(true);
                }
            }

            ShowPutt(from, stop, putt.Holed, roll_seconds, tap_in_seconds);
            Publish();
            // Callers wait this many seconds for the roll, and for the tap-in when there is one.
            return BallPlayback.PuttSeconds(putt.Holed, roll_seconds, tap_in_seconds);
        }

        private void ShowPutt(Vec3 from, Vec3 stop, bool holed, float rollSeconds, float tapInSeconds)
        {
            BallPlayback ball = controller != null ? controller.Ball : null;
            if (ball == null || !Application.isPlaying || !ball.isActiveAndEnabled)
            {
                // Without an animation a holed ball is hidden at once. A missed ball simply stays
                // where it is.
                if (IsHoledOut)
                {
                    SetBallVisible(false);
                }
                return;
            }

            HeightfieldGround ground = course.Ground;
            ball.Putt(from.ToUnity(), stop.ToUnity(), CupPosition.ToUnity(), holed, rollSeconds, tapInSeconds,
                point => new Vector3(point.x, (float)ground.HeightAt(point.x, point.z), point.z),
                () =>
                {
                    if (IsHoledOut && !ball.IsPlaying)
                    {
                        SetBallVisible(false);
                    }
                });
        }

        /// <summary>The choices on the player's ball right now, or null when there is no relief on offer.</summary>
        public ReliefOffer Relief => _relief;

        /// <summary>True while a relief offer waits for the player's choice.</summary>
        public bool ReliefPending => _relief != null;

        /// <summary>The highlighted choice (<see cref="Relief"/> options).</summary>
        public int ReliefChoice => _reliefChoice;

        /// <summary>
        /// Where the highlighted choice would put the ball: null when there is no relief on offer; the ball's own
        /// spot for a choice that keeps it where it lies.
        /// </summary>
        public Vec3? ReliefPreview
        {
            get
            {
                // A choice index outside the options gives no preview, not an exception.
                if (_relief == null || _reliefChoice < 0 || _reliefChoice >= _relief.Options.Count)
                {
                    return null;
                }

                DropOption option = _relief.Options[_reliefChoice];
                // A choice that keeps the ball where it lies previews the ball's current spot; any
                // other choice previews its spot on the ground.
                return option.Kind == DropKind.AsItLies ? _ball : SnapToGround(option.Spot);
            }
        }

        /// <summary>True while a taken drop is being shown.</summary>
        public bool DropInProgress => _dropShowing;

        /// <summary>The relief taken since the last stroke, if any.</summary>
        public DropOption? LastRelief { get; private set; }

        public event Action ReliefChanged;
        public event Action<ReliefOffer, DropOption> ReliefTaken;
        public event Action DropFinished;
        public event Action PickedUpWithoutAStroke;

        /// <summary>When set, relief is always taken for the player with the default choice.</summary>
        public bool AutomaticDrops { get; set; }

        private DropGround DropGroundHere()
        {
            // Drop spots are judged against the current ground, this hole's bounds and the
            // course's trees.
            return new DropGround(course.Ground, InBounds, course.Obstacles);
        }

        private ReliefOffer PenaltyAreaOffer(ShotResult result, bool fromTee)
        {
            HeightfieldGround ground = course.Ground;
            // The crossing point is where the flight line first entered water, found from the
            // shot's points and its start position.
            Vec3 crossing = Drops.CrossingPoint(result.Points, result.StartPosition,
                (x, z) => ground.SurfaceAt(x, z) == SurfaceType.Water);
            return Drops.ForPenaltyArea(course.PenaltyAreaAt(result.RestPosition.X, result.RestPosition.Z),
                result.RestPosition, crossing, result.StartPosition, fromTee, CupPosition, DropGroundHere());
        }

        /// <summary>
        /// The drop near the fairway is offered only under the fairway-drop rule and when the
        /// player chooses relief. Automatic drops never choose it.
        /// </summary>
        private bool FairwayDropOffered => OutOfBoundsRule == OutOfBoundsRule.FairwayDrop && !AutomaticDrops &&
            CoursePlayer.LocalChoicesApplyTo(InDrill, RoundWatch.IsSelected);

        private ReliefOffer OutOfBoundsOffer(ShotResult result, bool fromTee)
        {
            // The crossing point is where the flight line first left the bounds.
            Vec3 crossing = Drops.CrossingPoint(result.Points, result.StartPosition, (x, z) => !InBounds(x, z));
            // 18 is used when no handicap source is set.
            double handicap = HandicapOfPlayer != null ? HandicapOfPlayer() : 18.0;
            return Drops.ForOutOfBounds(result.RestPosition, crossing, result.StartPosition, fromTee, CupPosition,
                DropGroundHere(), course.OnThisHole, handicap);
        }

        /// <summary>Puts an offer before the player, or takes its default choice when the player does not choose.</summary>
        private void Offer(ReliefOffer offer)
        {
            // When the player does not choose, the default is taken without setting the ball up,
            // since OnShotFinished goes on and publishes afterwards.
            if (!PlayerChooses)
            {
                GolfLog.Info(LogCategory, "Taken for the player: " + DropText.Name(offer.Default.Kind) + ".");
                Take(offer, offer.DefaultIndex, false);
                return;
            }

            _relief = offer;
            _reliefChoice = offer.DefaultIndex;
        }

        // The player picks relief only in a live round with drops in force and not on a computer's turn.
        private bool PlayerChooses => !AutomaticDrops && !InDrill && !RoundWatch.IsSelected &&
            TourWeekEntry.DropsAndPropertyLineInForce &&
            (controller == null || !ComputerTurns.IsComputersTurn(controller.App, this));

        /// <summary>Moves the highlight to a choice that is on offer and not already highlighted.</summary>
        public void HighlightRelief(int index)
        {
            // Re-highlighting the current choice does nothing, so listeners are not woken for
            // nothing.
            if (_relief == null || index < 0 || index >= _relief.Options.Count || index == _reliefChoice)
            {
                return;
            }

            _reliefChoice = index;
            Publish();
            ReliefChanged?.Invoke();
        }

        /// <summary>Takes a choice and sets the ball up at once; true when one was on offer.</summary>
        public bool TakeRelief(int index)
        {
            if (_relief == null || index < 0 || index >= _relief.Options.Count)
            {
                return false;
            }

            Take(_relief, index, true);
            return true;
        }

        /// <summary>
        /// Plays the ball as it lies: an unplayable offer takes its keep-the-ball choice, an optional offer is
        /// closed; false when the offer cannot be declined.
        /// </summary>
        public bool DeclineRelief()
        {
            if (_relief == null)
            {
                return false;
            }

            if (_relief.Situation == ReliefSituation.Unplayable)
            {
                // For an unplayable ball, declining means taking the keep-the-ball choice. This
                // still adds any penalty it carries.
                return TakeRelief(_relief.IndexOf(DropKind.AsItLies));
            }

            // A penalty-area or out of bounds offer cannot be declined; a choice has to be taken.
            if (_relief.Situation != ReliefSituation.Unplayable)
            {
                return false;
            }

            _relief = null;
            GolfLog.Info(LogCategory, "Not unplayable after all: played as it lies.");
            Publish();
            ReliefChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Takes a choice: adds the penalty not yet counted, and either picks the ball up when that reaches the max
        /// score, or moves the ball to the choice's spot (optionally setting it up at once).
        /// </summary>
        private void Take(ReliefOffer offer, int index, bool setUpNow)
        {
            DropOption option = offer.Options[index];
            // The offer is closed first, so CanPlay and the pick-up below see no pending relief.
            _relief = null;
            // Only penalty strokes not already counted are added. For example, with 1 already
            // counted and a choice of 2, one more stroke is added; never fewer than 0.
            int extra_penalty = System.Math.Max(0, option.Penalty - offer.PenaltyCounted);
            if (extra_penalty > 0)
            {
                Strokes += extra_penalty;
                _penaltySinceShot = true;
            }

            string what = option.Penalty > 0
                ? ", " + option.Penalty + (option.Penalty == 1 ? " penalty stroke" : " penalty strokes")
                : string.Empty;

            // A penalty that reaches the max score ends the hole instead of moving the ball.
            if (extra_penalty > 0 && ComesToMaxScore)
            {
                GolfLog.Info(LogCategory, DropText.Name(option.Kind) + what + ": now lying " + Strokes + ".");
                PickUp();
                Publish();
                ReliefChanged?.Invoke();
                if (setUpNow)
                {
                    // The hole ended without a stroke. A player who chose now is told, because no
                    // shot will follow.
                    PickedUpWithoutAStroke?.Invoke();
                }

                return;
            }

            if (option.Kind == DropKind.FairwayDrop)
            {
                _fairwayDrops++;
            }

            // The keep-the-ball choice uses the offer's ball, not _ball. This matters when the
            // offer was made before _ball was updated.
            _ball = option.Kind == DropKind.AsItLies ? SnapToGround(offer.Ball) : SnapToGround(option.Spot);
            // A teed-up choice sends the next shot back to the tee rules, so the tee aim point
            // applies.
            _teeAgain = option.TeedUp;
            LastRelief = option;
            Message = DropText.Taken(option);
            GolfLog.Info(LogCategory, DropText.Name(option.Kind) + what + ": now lying " + Strokes +
                string.Format(System.Globalization.CultureInfo.InvariantCulture, ", {0:F1} m from the hole on {1}.", DistanceToPin, option.Lie));
            // The drop is shown only when there is a ball to animate in play mode. Otherwise play
            // goes on at once.
            _dropShowing = option.Dropped && Application.isPlaying && controller != null && controller.Ball != null;
            _dropUnderWay = false;
            Publish();
            ReliefChanged?.Invoke();
            ReliefTaken?.Invoke(offer, option);

            // A choice taken by default during OnShotFinished is not set up here; the shot-end
            // flow handles it.
            if (setUpNow && controller != null)
            {
                controller.SetUpAgain();
            }
        }

        /// <summary>Closes any open relief offer and drop.</summary>
        private void CloseRelief()
        {
            // ReliefChanged is raised only when an offer was really open. Drop flags are cleared
            // either way.
            bool was_open = _relief != null;
            _relief = null;
            _dropShowing = false;
            _dropUnderWay = false;
            if (was_open)
            {
                ReliefChanged?.Invoke();
            }
        }

        /// <summary>
        /// When a taken drop is to be shown, the ball drops to its spot (<see cref="BallPlayback.Drop"/>) and the
        /// drop finishes when it has come to rest; without a playing ball it finishes at once.
        /// </summary>
        private void HandleBallReady()
        {
            // Once a drop is under way, later BallReady events are ignored until it finishes.
            if (!_dropShowing || _dropUnderWay)
            {
                return;
            }

            BallPlayback ball = controller != null ? controller.Ball : null;
            if (ball == null || !ball.isActiveAndEnabled || !Application.isPlaying)
            {
                // With no ball to animate the drop finishes at once, so play is not left blocked
                // by _dropShowing.
                FinishDrop();
                return;
            }

            _dropUnderWay = true;
            ball.Drop(_ball.ToUnity(), FinishDrop);
        }

        void FinishDrop()
        {
            // This guard makes a late callback harmless when CloseRelief or a restart has already
            // ended the drop.
            if (!_dropShowing)
            {
                return;
            }

            _dropShowing = false;
            _dropUnderWay = false;
            Publish();
            DropFinished?.Invoke();
        }

        /// <summary>
        /// Why the ball cannot be declared unplayable right now: empty when nothing can be declared at all, a line
        /// for the player otherwise, null when it can.
        /// </summary>
        public string UnplayableRefusal()
        {
            // These are states where declaring makes no sense at all. The empty string tells the
            // caller to show nothing.
            if (IsHoledOut || _relief != null || _dropShowing ||
                controller != null && controller.IsBallMoving || RoundWatch.IsSelected)
            {
                return string.Empty;
            }

            if (InDrill)
            {
                return "THERE ARE NO DROPS IN A DRILL.";
            }

            if (!TourWeekEntry.DropsAndPropertyLineInForce)
            {
                return "THIS EVENT HAS NO UNPLAYABLE BALL.";
            }

            // The _lastStrokeFrom check also guarantees the .Value read in DeclareUnplayable.
            if (OnTee || !_lastStrokeFrom.HasValue)
            {
                return "THE BALL IS STILL ON THE TEE.";
            }

            if (_penaltySinceShot)
            {
                return "PLAY A SHOT FROM HERE FIRST.";
            }

            return null;
        }

        /// <summary>
        /// The player declares the ball unplayable (Rule 19.2): the relief choices are laid out for the player to
        /// pick. False when <see cref="UnplayableRefusal"/> gives a reason.
        /// </summary>
        public bool DeclareUnplayable()
        {
            if (UnplayableRefusal() != null)
            {
                return false;
            }
            // _lastStrokeFrom has a value here, because UnplayableRefusal returned null.
            ReliefOffer offer = Drops.ForUnplayable(_ball, _lastStrokeFrom.Value, _lastStrokeFromTee, CupPosition,
                DropGroundHere());
            GolfLog.Info(LogCategory, "Declared unplayable on " + Lie + ": " + offer.Options.Count +
                " choices.");
            _relief = offer;
            _reliefChoice = offer.DefaultIndex;
            Publish();
            ReliefChanged?.Invoke();
            return true;
        }

        /// <summary>Re-points the component at a new course and hole.</summary>
        public void Configure(CourseTerrain terrain, int number, int holePar, bool restart)
        {
            // The previous hole's cup visual is released before the new one is installed.
            if (_cupVisual != null)
            {
                // The cup visual belongs to the old course's terrain, so it is released before
                // course is replaced.
                _cupVisual.Release();
                _cupVisual = null;
            }

            // Relief for the old hole is closed before the course changes, since its spots belong
            // to that terrain.
            CloseRelief();
            course = terrain;
            holeNumber = number;
            par = holePar;
            // A new hole's trees and flagstick (rebuilt on first use).
            _obstacles = null;
            _obstacleTrees = null;
            _obstaclesCombined = false;

            // Clearing the flag makes the next read put the ball on the new tee, unless restart
            // does so at once.
            _initialized = false;
            // The visual is installed after course is set, so it lands on the new terrain at the
            // new cup.
            EnsureCupVisual();
            if (restart)
            {
                Restart();
            }
        }

        /// <summary>Per-player round state (<see cref="CoursePlayer"/>): the hole where it stands.</summary>
        public PlayerHoleState CaptureState()
        {
            EnsureInitialized();
            return new PlayerHoleState
            {
                Ball = _ball,
                Strokes = Strokes,
                HoledOut = IsHoledOut,
                Placed = _placed,
                TeeAgain = _teeAgain,
                LastStrokeFrom = _lastStrokeFrom,
                LastStrokeFromTee = _lastStrokeFromTee,
                PenaltySinceShot = _penaltySinceShot,
                Ending = Ending,
                AutoPutts = _autoPutts,
                FairwayDrops = _fairwayDrops,
            };
        }

        public void ResumeState(PlayerHoleState state)
        {
            // Saved values are cleaned up: negative strokes and counters become 0.
            Strokes = Mathf.Max(0, state.Strokes);
            IsHoledOut = state.HoledOut;
            GimmeFromMeters = 0.0;
            LastOutcome = HoleOutcome.None;
            Message = string.Empty;
            _aimOffsetDeg = 0.0;
            _pendingCaptureTime = null;
            // A holed-out hole is not placed, and a placed ball is never also back on the tee.
            _placed = state.Placed && !IsHoledOut;
            // These are the same conditions IsTeeShot needs, so a saved TeeAgain cannot turn a
            // fresh or placed hole into a re-tee.
            _teeAgain = state.TeeAgain && !IsHoledOut && !_placed && Strokes > 0;
            // With no strokes there is no last stroke, so unplayable relief stays refused.
            _lastStrokeFrom = Strokes > 0 ? state.LastStrokeFrom : null;
            _lastStrokeFromTee = state.LastStrokeFromTee;
            _penaltySinceShot = state.PenaltySinceShot;
            _ending = IsHoledOut ? state.Ending : HoleEnding.Holed;
            _autoPutts = System.Math.Max(0, state.AutoPutts);
            // A hole on no strokes has no drops.
            _fairwayDrops = Strokes > 0 ? System.Math.Max(0, state.FairwayDrops) : 0;
            LastShotFromTee = false;
            LastRelief = null;
            CloseRelief();
            // Holed: the cup. Played or placed: the saved ball, on the ground. Otherwise: the tee.
            _ball = IsHoledOut ? CupPosition :
                (Strokes > 0 || state.Placed) ? SnapToGround(state.Ball) : SnapToGround(tee.position.ToVec3());
            // _initialized is set so EnsureInitialized will not move the resumed ball back to the
            // tee.
            _initialized = true;
            SetBallVisible(!IsHoledOut);
            if (controller != null)
            {
                controller.ResetBall();
            }

            Publish();
        }

        /// <summary>
        /// Plays from a position placed away from the tee, with no strokes counted yet (<see cref="PlacedAt"/>).
        /// </summary>
        public void PlaceBall(Vec3 position) => ResumeState(PlacedAt(position));

        /// <summary>A hole state with the ball placed at a position and no strokes.</summary>
        public static PlayerHoleState PlacedAt(Vec3 position) => new PlayerHoleState
        {
            Ball = position,
            Strokes = 0,
            HoledOut = false,
            Placed = true,
        };

        /// <summary>The strokes count against par: not in a drill and not from a placed ball.</summary>
        public bool CountsAgainstPar => !InDrill && !_placed;

        /// <summary>
        /// Sets the hole up for a watched round: the ball at the given position with the strokes played before it.
        /// </summary>
        public void WatchFrom(Vec3 ball, int strokesBefore)
        {
            // Strokes played before the watched ball are carried over; negative values become 0.
            Strokes = Mathf.Max(0, strokesBefore);
            IsHoledOut = false;
            GimmeFromMeters = 0.0;
            LastOutcome = HoleOutcome.None;
            Message = string.Empty;
            _aimOffsetDeg = 0.0;
            _pendingCaptureTime = null;
            _placed = false;
            _teeAgain = false;
            _lastStrokeFrom = null;
            _penaltySinceShot = false;
            _ending = HoleEnding.Holed;
            _autoPutts = 0;
            _fairwayDrops = 0;
            LastShotFromTee = false;
            LastRelief = null;
            CloseRelief();
            _ball = SnapToGround(ball);
            _initialized = true;
            SetBallVisible(true);
            if (controller != null)
            {
                controller.PlaceForWatching();
            }
            Publish();
        }

        /// <summary>Hides or shows the player's ball: <see cref="RoundWatch"/> clears the course to watch alone.</summary>
        internal void ShowBall(bool visible) => SetBallVisible(visible);

        public void Restart()
        {
            Strokes = 0;
            IsHoledOut = false;
            GimmeFromMeters = 0.0;
            LastOutcome = HoleOutcome.None;
            Message = string.Empty;
            _aimOffsetDeg = 0.0;
            _pendingCaptureTime = null;
            _placed = false;
            _teeAgain = false;
            _lastStrokeFrom = null;
            _penaltySinceShot = false;
            _ending = HoleEnding.Holed;
            _autoPutts = 0;
            _fairwayDrops = 0;
            LastShotFromTee = false;
            LastRelief = null;
            CloseRelief();
            // The tee is required here; EnsureInitialized falls back to this object's position
            // when it is missing.
            _ball = SnapToGround(tee.position.ToVec3());
            _initialized = true;
            SetBallVisible(true);
            if (controller != null)
            {
                controller.ResetBall();
            }

            Publish();
            Restarted?.Invoke();
        }

        private void SetBallVisible(bool visible)
        {
            if (controller != null && controller.Ball != null)
            {
                controller.Ball.gameObject.SetActive(visible);
            }
        }

        /// <summary>Nudges the aim line. Positive is to the right of the player.</summary>
        public void AdjustAim(double degrees)
        {
            // The running offset is clamped to ±90°. Nudging past 90 stays at 90.
            _aimOffsetDeg = System.Math.Max(-90.0, System.Math.Min(90.0, _aimOffsetDeg + degrees));
            Publish();
        }

        private void OnEnable()
        {
            if (clubs != null)
            {
                // Changing club re-publishes, so the launch monitor is sent the new club.
                clubs.Changed += HandleClubChanged;
            }
            if (controller != null)
            {
                // A taken drop is shown once the ball is ready.
                controller.BallReady += HandleBallReady;
            }
        }

        private void OnDisable()
        {
            if (clubs != null)
            {
                clubs.Changed -= HandleClubChanged;
            }
            if (controller != null)
            {
                controller.BallReady -= HandleBallReady;
            }
        }

        private void HandleClubChanged(Club club)
        {
            Publish();
        }

        private void Start()
        {
            EnsureInitialized();
            EnsureCupVisual();
            Publish();
            // The card that shows the relief choices is added at play time.
            if (Application.isPlaying && GetComponent<DropChoiceCard>() == null)
            {
                // The card is added only if none is there, so a restart of play does not stack a
                // second card.
                gameObject.AddComponent<DropChoiceCard>().Watch(this);
            }
        }

        private void EnsureCupVisual()
        {
            // Installed once, and only when both a course and a pin exist.
            if (_cupVisual == null && course != null && pin != null)
            {
                _cupVisual = PlayableCupVisual.Install(course.Terrain, CupPosition.ToUnity(), transform);
            }
        }

        private void Update()
        {
            if (GameInput.GameplayKeysBlocked)
            {
                return;
            }

            // A watched round has its own keys (RoundWatch).
            if (RoundWatch.IsSelected)
            {
                return;
            }

            // The restart key is read before the aim keys, also while the ball is moving.
            if (GameControls.Pressed(GameAction.RestartHole))
            {
                // This returns even when the restart is refused, so the aim keys are not read in
                // the same frame.
                RequestRestart();
                return;
            }

            // The aim is frozen while the ball moves and after the hole is finished.
            if (IsHoledOut || (controller != null && controller.IsBallMoving))
            {
                return;
            }

            // The big-step key turns each aim press into 5° instead of 1°.
            double step = GameControls.Held(GameAction.AimBigSteps) ? 5.0 : 1.0;
            if (GameControls.Pressed(GameAction.AimLeft))
            {
                AdjustAim(-step);
            }
            else if (GameControls.Pressed(GameAction.AimRight))
            {
                AdjustAim(step);
            }
        }

        private void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            // Without a tee the ball starts at this object's position.
            _ball = SnapToGround(tee != null ? tee.position.ToVec3() : transform.position.ToVec3());
        }

        private Vec3 SnapToGround(Vec3 position)
        {
            // The ball takes the ground height; any height given in the position is dropped.
            return new Vec3(position.X, course.Ground.HeightAt(position.X, position.Z), position.Z);
        }

        /// <summary>The text shown for the last thing that happened on the hole.</summary>
        public string Message { get; private set; } = string.Empty;

        private void Publish()
        {
            // Reports the club and the distance to the pin to the launch monitor.
            if (openConnect != null && openConnect.Server != null)
            {
                // The distance is converted to the app's unit, or metres when there is no app.
                DistanceUnit units = controller != null && controller.App != null
                    ? controller.App.Settings.units : DistanceUnit.Meters;
                // While the hole is finished, or with no club selection, the suggested club is
                // reported instead of the club in hand.
                string code = clubs != null && !IsHoledOut ? clubs.Current.Code : SuggestClub();
                // The distance is measured to the pin; once holed out the ball is at the cup, so
                // it is 0.
                openConnect.Server.SetPlayer(null, code,
                    UnitConversion.MetersTo(units, DistanceToPin));
            }

            StateChanged?.Invoke();
        }

        /// <summary>
        /// The club code to report: the putter on the green, otherwise the plays-like suggestion
        /// (<see cref="ShotPlaysLike.Suggest"/>).
        /// </summary>
        public string SuggestClub()
        {
            if (Lie == SurfaceType.Green)
            {
                // On any green the putter is suggested, whichever green it is.
                return "PT";
            }

            return ShotPlaysLike.Suggest(this, controller != null ? controller.App : null).Code;
        }

        /// <summary>Scorecard name for a finished hole; "Holed" in a drill or from a placed ball.</summary>
        public string Scored(int strokes) =>
            Drill == null && !_placed ? ScoreName(strokes, par) : "Holed";

        /// <summary>True while a course drill runs this hole.</summary>
        public bool InDrill => Drill != null;

        /// <summary>The tone of a score: "ace" for a hole in one or an albatross or better, "under", "over", or null at par.</summary>
        public static string ScoreTone(int strokes, int par) =>
            strokes < 1 ? null :
            strokes == 1 || strokes - par <= -3 ? "ace" :
            strokes < par ? "under" :
            strokes > par ? "over" : null;

        public static string ScoreName(int strokes, int par)
        {
            // A hole in one is checked first, so a 1 on a par 4 reads "Hole in one!" rather than
            // "Albatross!".
            if (strokes == 1)
            {
                return "Hole in one!";
            }

            switch (strokes - par)
            {
                case -3: return "Albatross!";
                case -2: return "Eagle!";
                case -1: return "Birdie!";
                case 0: return "Par";
                case 1: return "Bogey";
                case 2: return "Double bogey";
                case 3: return "Triple bogey";
                default:
                    // Scores past the named ones fall through here. 2 on a par 6 gives "4 under
                    // par", and 9 on a par 4 gives "+5".
                    return strokes < par ? (par - strokes) + " under par" : "+" + (strokes - par);
            }
        }
    }
}
