/*
 * Drives the main camera through a golf shot and its replays. When the controller reports a shot
 * or a replay, TakeUp works out a plan up front: the landing vantage, the cup close-up, the
 * fairway fly-along, the gate view, a table of flight pitch angles and a slow-motion window. Each
 * LateUpdate then compares the ball's playback time with those planned times to switch views, and
 * UpdateView places and turns the camera. EnterView records the view and its lens; a snap places
 * the camera at once and cuts focus, while otherwise rotation and lens ease toward their targets
 * frame by frame. A launch-speed lens kick and an optional screen alignment are layered on last,
 * and the alignment is undone at the start of the next UpdateView so smoothing never builds on the
 * aligned pose.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Controls the main camera's position and orientation during and after a shot.
    /// Watches the <see cref="ShotController"/>: in the idle state the camera holds a
    /// behind-the-ball view, while <c>ShotStarted</c> switches it to the view of the
    /// current mode.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class ShotCameraDirector : MonoBehaviour
    {
        /// <summary>
        /// Half the picture height, in metres at the ball's distance, that FairwayFieldOfView
        /// frames once the ball has landed.
        /// </summary>
        private const float FairwayHalfHeight = 5f;
        private const float FairwayTightest = 20f;
        /// <summary>
        /// Seconds over which the fairway view's turning sharpness ramps up from zero after the
        /// planned fairway start time.
        /// </summary>
        private const float FairwayTurnIn = 1f;
        /// <summary>
        /// Seconds before the ball crosses the obstacle plane that the gate view cuts in, and
        /// seconds after the crossing that it holds.
        /// </summary>
        private const double GateLead = 0.5;
        private const double GateHold = 0.7;
        private const float GateFieldOfView = 50f;
        /// <summary>
        /// Share of half the gate lens that the obstacle is sized to fill when the stand-off
        /// distance is worked out.
        /// </summary>
        private const float GateFill = 0.8f;
        private const float GateRoom = 1.5f;
        private const float GateShort = 0.3f;
        private const float GateEyeLowest = 1.6f;
        private const float GateEyeHighest = 6f;
        /// <summary>
        /// Flat start-to-cup distance range, in metres, for which the cup close-up is planned; a
        /// moment replay lifts the upper limit.
        /// </summary>
        private const float CupCamShortest = 3f;
        private const float CupCamLongest = 30f;
        /// <summary>
        /// A finish that is not holed earns the cup close-up only if the ball rests within this
        /// many metres of the cup.
        /// </summary>
        private const float CupCamClose = 1.2f;
        /// <summary>
        /// The cup close-up cuts in at the first moment the ball comes within this flat distance of
        /// the cup.
        /// </summary>
        private const float CupCamRange = 2.2f;
        private const float CupCamBeyond = 1.35f;
        private const float CupCamSide = 0.45f;
        private const float CupCamHeight = 0.22f;
        private const float CupCamFieldOfView = 32f;
        /// <summary>
        /// The slow-motion window runs from SlowBefore seconds before cup capture to SlowAfter
        /// seconds after it, at SlowMotion time scale.
        /// </summary>
        private const double SlowBefore = 0.55;
        private const double SlowAfter = 0.35;
        private const float SlowMotion = 0.4f;
        private const float GalleryClearance = 5f;
        /// <summary>
        /// Clearance passed to the trunk test between the camera and the ball.
        /// </summary>
        private const double TrunkClearance = 0.35;
        /// <summary>
        /// The sideways step last used to clear a trunk, kept so the camera stays on the same side
        /// while that side remains clear instead of jumping between candidates from frame to frame.
        /// </summary>
        private float _trunkStep;
        private const float ApproachRange = 32f;
        private const float ApproachShare = 0.3f;
        /// <summary>
        /// A stage counts as reached when the carry or the rest lies within its radius plus this
        /// many metres.
        /// </summary>
        private const float StageReach = 12f;
        private const float StageRoom = 2.5f;
        private const float StageFill = 0.75f;
        private const float StageLookDown = 22f;
        private const float StageShort = 0.25f;
        /// <summary>
        /// Extra reach around the stage used when a shot that does not otherwise cut to landing is
        /// tested for rolling up to the stage.
        /// </summary>
        private const float StageRollLead = 9f;
        private const float TightestFieldOfView = 17f;
        private const float ApproachSpare = 7f;
        private const float RestHalfHeight = 3.4f;
        private const float ZoomSharpness = 1.3f;
        private const float LandingSettle = 1.5f;
        /// <summary>
        /// Shares of the picture height kept free between the ball and the top edge, and between
        /// the ground point and the bottom edge; ReachUp and ReachDown turn them into angles.
        /// </summary>
        public const float BallFromTop = 0.14f;
        public const float GroundFromBottom = 0.18f;
        /// <summary>
        /// Share of the picture width kept free at each side when framing horizontally.
        /// </summary>
        private const float FromTheSides = 0.15f;
        /// <summary>
        /// The widest lens, in degrees, that the flight framing may open up to.
        /// </summary>
        private const float WidestFlightLens = 60f;
        private const float LensSharpness = 1.6f;
        private const float FlightSharpness = 3f;
        private const float QuickestLens = 7f;
        /// <summary>
        /// Sampling step, in seconds, for the flight tables; _highestAhead is indexed by playback
        /// time divided by this step, so both must use the same value.
        /// </summary>
        private const double FlightStep = 0.1;
        /// <summary>
        /// The landing cut is never later than this many seconds before touchdown.
        /// </summary>
        private const double ShortestLead = 0.9;
        /// <summary>
        /// The framed ground point moves from the carry spot to the rest position between
        /// SettleBefore seconds before landing and SettleAfter seconds after.
        /// </summary>
        private const double SettleBefore = 0.6;
        private const double SettleAfter = 1.2;
        /// <summary>
        /// Launch kick: up to KickFieldOfView extra degrees of lens, fading over KickSeconds,
        /// scaled by ball speed between KickFrom and KickFull metres per second.
        /// </summary>
        private const float KickFieldOfView = 1.2f;
        private const float KickSeconds = 0.5f;
        private const float KickFrom = 22f;
        private const float KickFull = 72f;

        /// <summary>
        /// The shot controller whose events drive this camera; nearly every method reads its play
        /// area.
        /// </summary>
        [SerializeField] private ShotController controller;
        [SerializeField] private ShotCameraMode mode;

        /// <summary>
        /// Distance from the target within which a start on the green is treated as a putt
        /// position.
        /// </summary>
        private const float PuttingRange = 12f;
        private const float PuttingHeight = 1.55f;
        private const float FlagTop = 2.35f;
        private const float OrbitDegreesPerSecond = 4f;
        private const float HoleOutFieldOfView = 50f;
        private const float HoleOutHeight = 1.5f;
        private const float HoleOutAimBelowCup = 1.8f;
        private const float HoleOutTurnLeft = 11f;
        /// <summary>
        /// Orbit positions must stay this far outside tree crowns, both at camera height and
        /// OrbitHeadroom metres above it.
        /// </summary>
        private const double OrbitCrownMargin = 2.5;
        private const float OrbitHeadroom = 2f;
        private const float CupFocusMargin = 0.2f;
        private const float CupFocusSoftest = 1f;
        private const float LandingFocusNear = 0.15f;
        private const float LandingFocusFar = 0.2f;
        private const float LandingFocusSoftest = 0.6f;
        private const float OrbitFocusMargin = 0.2f;
        private const float OrbitFocusSoftest = 0.8f;
        /// <summary>
        /// The replay stills sample the path at this many points in flight and this many on the
        /// ground.
        /// </summary>
        private const int StillFlightPoints = 20;
        private const int StillGroundPoints = 8;
        /// <summary>
        /// A still may not stand within this many metres of the heightfield's edge, and needs this
        /// much room around it.
        /// </summary>
        private const float StillEdgeMargin = 6f;
        private const float StillRoom = 2f;
        /// <summary>
        /// Sight lines are tested at sixteenths of their length; the last stretch before the
        /// target, the larger of SightNear metres and SightNearShare of the length, is left out.
        /// </summary>
        private const int SightSteps = 16;
        private const float SightNear = 2f;
        private const float SightNearShare = 0.08f;

        private Camera _camera;
        /// <summary>
        /// Found once and cached; it supplies the screen-alignment settings.
        /// </summary>
        private LannoRexApp _alignmentApp;
        /// <summary>
        /// Set while the camera carries the aligned pose, whose unaligned pose and projection are
        /// saved in the three fields below.
        /// </summary>
        private bool _alignmentApplied;
        private Vector3 _unalignedPosition;
        private Quaternion _unalignedRotation;
        private Matrix4x4 _unalignedProjection;
        private CameraFocus _focus;
        private View _view;
        private ShotResult _result;
        private Vector3 _followVelocity;
        private Vector3 _landingPosition;
        private Vector3? _approachCup;
        private float _stageRadius;
        /// <summary>
        /// The lens the camera currently shows, eased toward each view's wanted lens; the kick is
        /// added on top of it.
        /// </summary>
        private float _lens;
        private bool _putt;
        /// <summary>
        /// True while a replay of a particular moment is playing; such replays open on the landing
        /// view and allow longer cup close-ups.
        /// </summary>
        private bool _moment;
        /// <summary>
        /// For each flight sample from the tee view, the highest rise the ball reaches from that
        /// sample on; FrameBoth reads it to widen ahead of the climb.
        /// </summary>
        private float[] _highestAhead;
        /// <summary>
        /// Playback time at which the Auto tee view cuts to the landing view, used only when
        /// _cutsToLanding is true.
        /// </summary>
        private double _landingCut;
        private bool _cutsToLanding;
        private FairwayFlight _fairway;
        /// <summary>
        /// Clock that drives the fairway camera path; it follows playback and keeps running after
        /// playback stops.
        /// </summary>
        private double _fairwayTime;
        /// <summary>
        /// Seconds since touchdown, used to glide from holding the ball and cup together to
        /// following the ball.
        /// </summary>
        private float _sinceDown;
        private bool _shotActive;
        private bool _suspended;
        /// <summary>
        /// Aim heading of the last shot, kept after the shot ends so the hole-out orbit can be laid
        /// out relative to it.
        /// </summary>
        private double _lastAimHeading;
        private bool _holeOutFraming;
        /// <summary>
        /// Current orbit angle in degrees around the cup, measured from the position behind and to
        /// the right of the last aim.
        /// </summary>
        private float _orbitDeg;
        /// <summary>
        /// Playback time at which the cup close-up cuts in; null when no close-up is planned.
        /// </summary>
        private double? _cupCutTime;
        private Vector3 _cupCamPosition;
        private Vector3 _cupCamCup;
        /// <summary>
        /// Playback time at which the gate view cuts in; cleared once the gate view has been left
        /// so it is not entered again.
        /// </summary>
        private double? _gateCutIn;
        private double _gateCutOut;
        private Vector3 _gatePosition;
        private Vector3 _gateLook;
        /// <summary>
        /// Playback window for slow motion; both ends are set together or both are null.
        /// </summary>
        private double? _slowFrom;
        private double? _slowTo;
        /// <summary>
        /// Whether this component has lowered the time scale, so EndSlowMotion only restores what
        /// it changed.
        /// </summary>
        private bool _slowed;
        /// <summary>
        /// Strength of the launch kick from 0 to 1; zero disables it.
        /// </summary>
        private float _kick;
        private bool _replayAngles;
        private ReplayAngle _replayAngle;
        /// <summary>
        /// The replay still currently shown by the Replay view.
        /// </summary>
        private ReplayStill _still;
        /// <summary>
        /// The shot whose stills are cached, and whether they were planned as a putt; a change of
        /// either throws the cache away.
        /// </summary>
        private ShotResult _stillsOf;
        private bool _stillsOfAPutt;
        /// <summary>
        /// The shot whose replay has been offered and framed in advance; cleared when a shot starts
        /// or the ball is ready.
        /// </summary>
        private ShotResult _prepared;
        /// <summary>
        /// Delegates made once and reused, so planning each still does not create new ones.
        /// </summary>
        private Func<Vector3, float> _groundAt;
        private Func<Vector3, bool> _canStand;
        private Func<Vector3, Vector3, bool> _canSee;

        /// <summary>
        /// Metres a camera position must keep from a tree crown.
        /// </summary>
        private const double CrownClearance = 2.5;
        private const float RoofClearance = 4f;
        /// <summary>
        /// Building tests cast down from this height above a place.
        /// </summary>
        private const float LookDownFrom = 300f;
        private const float BuiltClearance = 1.5f;
        /// <summary>
        /// Metres added to the landing height when no landing candidate is clear.
        /// </summary>
        private const float OverTheRoofs = 9f;

        [Header("Tee view")]
        [SerializeField] private float teeDistance = 7f;
        [SerializeField] private float teeHeight = 2.3f;
        [SerializeField] private float teeLookAhead = 70f;
        [SerializeField] private float teeLookHeight = 5f;
        [SerializeField] private float teeFieldOfView = 45f;
        /// <summary>
        /// Used both when framing at address and when checking that the putting view holds the
        /// flag.
        /// </summary>
        [Tooltip("At address the ball is kept no lower than this many degrees below the middle of the picture, so the HUD's data bar never covers it.")]
        [SerializeField] private float maxBallAngleBelowCenter = 13.5f;

        [Header("Follow view")]
        [SerializeField] private float followDistance = 10f;
        [SerializeField] private float followHeight = 3.5f;
        [SerializeField] private float followSmoothTime = 0.18f;

        [Header("Landing view")]
        [Tooltip("In Auto mode, a shot that cuts to the landing view (one finishing by the green) does so this many seconds before the ball lands.")]
        [SerializeField] private float landingLeadSeconds = 1.8f;
        /// <summary>
        /// In Auto mode the landing cut requires both this carry and a place to watch the landing
        /// from.
        /// </summary>
        [Tooltip("Shots carrying less than this (meters) are watched from the tee in Auto mode.")]
        [SerializeField] private float minCarryForLandingView = 35f;
        [SerializeField] private float landingBeyond = 12f;
        [SerializeField] private float landingSide = 5f;
        [SerializeField] private float landingHeight = 2.6f;
        [SerializeField] private float landingFieldOfView = 38f;

        [Header("Tracking")]
        [Tooltip("How quickly the camera turns to keep the ball in frame (higher = snappier).")]
        [SerializeField] private float trackingSharpness = 6f;
        /// <summary>
        /// Also scales the tee view's distance and height: starts closer to the target than this
        /// stand nearer and lower.
        /// </summary>
        [Tooltip("Within this distance of the target (meters) the behind-the-ball view moves in and frames the pin.")]
        [SerializeField] private float shortShotRange = 40f;
        [Tooltip("The camera is kept at least this far above the ground, meters.")]
        [SerializeField] private float minHeightAboveGround = 0.6f;

        /// <summary>
        /// Starts past KickSeconds so Kick does nothing until a shot sets it to zero.
        /// </summary>
        private float _kickAge = float.MaxValue;
        /// <summary>
        /// Still cache indexed by the replay angle's integer value: the still, whether it was asked
        /// for, and whether planning found one.
        /// </summary>
        private readonly ReplayStill[] _stills = new ReplayStill[3];
        private readonly bool[] _stillAsked = new bool[3];
        private readonly bool[] _stillFound = new bool[3];
        /// <summary>
        /// The shot's path points and the points every still must see, rebuilt by TheWay and reused
        /// to avoid allocation.
        /// </summary>
        private readonly List<Vector3> _way = new List<Vector3>(32);
        private readonly List<Vector3> _mustSee = new List<Vector3>(4);

        /// <summary>
        /// Sideways steps, in metres, tried on each side in turn when a trunk or building hides the
        /// ball.
        /// </summary>
        private static readonly float[] TrunkSteps = { 0.8f, 1.6f, 2.4f, 3.2f, 4.2f };
        /// <summary>
        /// Shared non-allocating query buffers; a query reporting more than eight colliders only
        /// has eight examined.
        /// </summary>
        private static readonly Collider[] s_near = new Collider[8];
        private static readonly Collider[] s_builtNear = new Collider[8];
        private static readonly RaycastHit[] s_builtHits = new RaycastHit[8];

        /// <summary>
        /// The camera's current framing; each value is placed and aimed by its own case in
        /// UpdateView.
        /// </summary>
        private enum View
        {
            Tee,
            Follow,
            Landing,
            Cup,
            Replay,
            Gate,
            Fairway,
        }

        /// <summary>
        /// Raised after the mode changes, with the new mode.
        /// </summary>
        public event Action<ShotCameraMode> ModeChanged;

        /// <summary>
        /// The replay's camera moved to a new angle. The bool is whether the angles are
        /// those of a putt.
        /// </summary>
        public static event Action<ReplayAngle, bool> ReplayAngleShown;

        /// <summary>True while a replay is being watched from its own angles.</summary>
        public bool WatchingFromReplayAngles => _replayAngles && _shotActive;

        /// <summary>True from the shot being taken until the ball is ready again.</summary>
        public bool IsWatchingShot => _shotActive;

        /// <summary>The replay angle now in use or asked for.</summary>
        public ReplayAngle ReplayAngleNow => _replayAngle;

        /// <summary>The current follow-cam mode. Assign to switch modes at runtime.</summary>
        public ShotCameraMode Mode
        {
            get { return mode; }
            set
            {
                // Assigning the current mode does nothing and raises no event.
                if (mode == value) return;
                mode = value;
                ModeChanged?.Invoke(mode);
                // During a shot the new mode takes effect at once by snapping to its starting
                // view.
                if (_shotActive)
                {
                    EnterView(InitialViewFor(mode), true);
                }
            }
        }

        /// <summary>
        /// While suspended the camera is left alone; resuming snaps back to the view that was
        /// current.
        /// </summary>
        public bool Suspended
        {
            get { return _suspended; }
            set
            {
                if (_suspended == value) return;
                // The aligned pose is undone before the flag changes, so no aligned pose is left
                // on the camera while suspended.
                RestoreScreenAlignment();
                _suspended = value;

                // Snaps back to the live view when the player returns.
                if (!_suspended) EnterView(_view, true);
            }
        }

        /// <summary>
        /// Adds the helper components this camera relies on when they are missing; only newly added
        /// ones are handed the controller here, while the focus helper is handed it in every case.
        /// </summary>
        private void Awake()
        {
            _camera = GetComponent<Camera>();
            if (GetComponent<PhotoMode>() == null) gameObject.AddComponent<PhotoMode>();
            if (GetComponent<HoleOutMoment>() == null) gameObject.AddComponent<HoleOutMoment>().Watch(controller);
            if (GetComponent<TargetView>() == null) gameObject.AddComponent<TargetView>().Watch(controller);
            if (GetComponent<TracerTags>() == null) gameObject.AddComponent<TracerTags>().Watch(controller);
            if (GetComponent<BallInSight>() == null) gameObject.AddComponent<BallInSight>().Watch(controller);

            _focus = GetComponent<CameraFocus>();
            if (_focus == null) _focus = gameObject.AddComponent<CameraFocus>();
            _focus.Watch(controller);
        }

        /// <summary>
        /// The end of a replay is routed to HandleBallReady, so it returns to the idle tee view
        /// just as a ready ball does.
        /// </summary>
        private void OnEnable()
        {
            if (controller == null) return;
            controller.ShotStarted += HandleShotStarted;
            controller.BallReady += HandleBallReady;
            controller.ReplayStarted += HandleReplayStarted;
            controller.ReplayFinished += HandleBallReady;
        }

        /// <summary>
        /// The alignment and the time scale are put back before unsubscribing, even when no
        /// controller is assigned.
        /// </summary>
        private void OnDisable()
        {
            RestoreScreenAlignment();
            EndSlowMotion();
            if (controller == null) return;
            controller.ShotStarted -= HandleShotStarted;
            controller.BallReady -= HandleBallReady;
            controller.ReplayStarted -= HandleReplayStarted;
            controller.ReplayFinished -= HandleBallReady;
        }

        private void Update()
        {
            // The camera key steps through the replay angles while they are shown,
            // otherwise through the camera modes.
            if (!GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.Camera)
                && !NextReplayAngle())
            {
                // Steps through the first four mode values, wrapping back to zero.
                Mode = (ShotCameraMode)(((int)mode + 1) % 4);
            }
        }

        /// <summary>
        /// Plans the shot, then picks the opening view: Landing for a moment replay, Gate when the
        /// gate cut is due at time zero, otherwise the mode's own view.
        /// </summary>
        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            TakeUp(shot, result);

            // A shot that reaches the gate straight away starts on the gate view.
            bool hasPastGate = _gateCutIn.HasValue && _gateCutIn.Value <= 0.0;
            EnterView(_moment ? View.Landing : hasPastGate ? View.Gate : InitialViewFor(mode), true);

            // Kick strength from launch speed: 22 m/s or less gives 0, 72 m/s or more gives 1, so
            // 47 m/s gives 0.5; putts get none.
            _kick = shot != null && shot.Kind != ShotKind.Putt
                ? Mathf.InverseLerp(KickFrom, KickFull, (float)shot.Ball.SpeedMps)
                : 0f;
            _kickAge = 0f;
        }

        /// <summary>
        /// Without replay angles, or with no result, a replay is watched exactly like a live shot.
        /// </summary>
        private void HandleReplayStarted(Shot shot, ShotResult result)
        {
            if (controller == null || !controller.ReplayHasAngles || result == null)
            {
                HandleShotStarted(shot, result);
                return;
            }

            // The opening angle is read before TakeUp, because TakeUp clears _prepared; a replay
            // prepared in advance keeps the angle already shown.
            bool shownInAdvance = result == _prepared;
            bool asAPutt = WatchedAsAPutt(shot, result);
            ReplayAngle opening = shownInAdvance ? _replayAngle : ReplayAngles.Opening(asAPutt);
            TakeUp(shot, result);
            _replayAngles = true;
            // Replays watched from their own angles get no launch kick.
            _kick = 0f;
            StillsFor(result, asAPutt);
            ShowReplayAngle(opening, false);
        }

        /// <summary>
        /// Resets the per-shot state and builds every plan for the shot; both live shots and
        /// replays go through here.
        /// </summary>
        private void TakeUp(Shot shot, ShotResult result)
        {
            _result = result;
            _shotActive = true;
            _replayAngles = false;
            _prepared = null;

            // Remembered for the hole-out orbit.
            if (result != null)
            {
                _lastAimHeading = result.AimHeadingRad;
            }

            _putt = shot != null && shot.Kind == ShotKind.Putt;
            // A moment replay changes several plans below: it opens on Landing, skips the fairway
            // and gate plans, and permits longer cup close-ups.
            _moment = controller != null && controller.IsReplaying && controller.ReplayIsOfAMoment;
            // ComputeLandingPosition also sets _approachCup and _stageRadius, so it has to run
            // before the landing-cut decision and the stage test that read them.
            if (result != null) _landingPosition = ComputeLandingPosition(result);
            else
            {
                _landingPosition = transform.position;
                _approachCup = null;
                _stageRadius = 0f;
            }

            HoleController drillStation = controller.PlayArea as HoleController;
            bool shortGameDrill = drillStation != null && drillStation.InDrill;
            // Cutting to the landing area needs a long enough carry and either a cup to approach
            // or a short-game drill.
            _cutsToLanding = result != null && CutsToTheLandingArea(result.CarryDistance,
                minCarryForLandingView, _approachCup.HasValue || shortGameDrill);
            _landingCut = LandingCut(result);

            // A shot that rolls up to the stage still earns the cut.
            if (!_cutsToLanding && _stageRadius > 0f && mode == ShotCameraMode.Auto && !_moment
                && result != null)
            {
                double reached = RollsUpTo(result, _approachCup.Value,
                    _stageRadius + StageRollLead);
                // RollsUpTo returns -1 when the ball does not come to rest near the stage, which
                // leaves the cut off.
                _cutsToLanding = reached >= 0.0;
                _landingCut = reached;
            }
            // Order matters: PlanTheFairway reads _cutsToLanding, and PlanTheFlight reads both
            // _fairway and _landingCut.
            PlanTheFinish(result);
            PlanTheFairway(result);
            PlanTheFlight(result);
            PlanTheGate(result);
        }

        /// <summary>
        /// Clears every per-shot plan, restores the time scale and snaps to the tee view for the
        /// next address.
        /// </summary>
        private void HandleBallReady()
        {
            _shotActive = false;
            _moment = false;
            _replayAngles = false;
            _prepared = null;
            _result = null;
            _cupCutTime = null;
            _gateCutIn = null;
            _fairway = null;
            _slowFrom = _slowTo = null;
            EndSlowMotion();
            EnterView(View.Tee, true);
        }

        /// <summary>
        /// Moves to the next of the replay's angles. Only while watching a replay.
        /// Returns whether it did anything.
        /// </summary>
        public bool NextReplayAngle()
        {
            // Returning false lets Update fall back to cycling camera modes.
            if (!WatchingFromReplayAngles || _suspended || _stillsOf == null) return false;
            ShowReplayAngle(ReplayAngles.Next(_replayAngle), false);
            return true;
        }

        /// <summary>
        /// Moves to the next angle that can be shown while the replay is offered rather
        /// than playing. Returns whether it did anything.
        /// </summary>
        public bool NextPreparedAngle()
        {
            // Works only while a replay is offered and not yet playing.
            if (_prepared == null || _shotActive || _suspended || _stillsOf == null) return false;
            ShowReplayAngle(ReplayAngles.NextBeforeTheShot(_replayAngle, _stillsOfAPutt), true);
            return true;
        }

        /// <summary>
        /// Switches to the replay's opening view as soon as the replay is offered, so the
        /// camera is already there when it starts.
        /// </summary>
        public void PrepareReplay(Shot shot, ShotResult result)
        {
            // Cleared first, so any early return leaves no replay marked as prepared.
            _prepared = null;
            if (result == null || controller == null || controller.PlayArea == null || _suspended) return;

            bool asAPutt = WatchedAsAPutt(shot, result);
            StillsFor(result, asAPutt);
            _replayAngle = ReplayAngles.Opening(asAPutt);

            // Putts keep the current view until the replay starts; other shots move to the Side
            // still, or to DownTheLine when no Side still can be planned.
            if (!asAPutt)
            {
                ReplayStill still;
                if (Still(ReplayAngle.Side, out still)) _still = still;
                else if (Still(ReplayAngle.DownTheLine, out still))
                {
                    _replayAngle = ReplayAngle.DownTheLine;
                    _still = still;
                }
                else
                {
                    // With neither still, _prepared stays null, so HandleReplayStarted later picks
                    // the opening angle afresh.
                    return;
                }
                EnterView(View.Replay, true);
            }
            _prepared = result;
        }

        /// <summary>
        /// Shows the given angle, or the next one that has something to look at.
        /// </summary>
        /// <param name="beforeTheShot">
        /// Only angles that can be shown before the replay is started are considered.
        /// </param>
        private void ShowReplayAngle(ReplayAngle angle, bool beforeTheShot = false)
        {
            // Tries at most as many angles as the cache holds, so a shot with nothing to show
            // stops instead of looping.
            for (int tried = 0; tried < _stills.Length; tried++)
            {
                if (!beforeTheShot || ReplayAngles.ShownBeforeTheShot(angle, _stillsOfAPutt))
                {
                    View view = View.Tee;
                    bool shown = true;
                    // A non-putt Landing angle uses the live Landing view, and a putt's
                    // DownTheLine uses the mode's live view; any other angle needs a planned
                    // still, except DownTheLine, which falls back to the tee view.
                    if (!_stillsOfAPutt && angle == ReplayAngle.Landing)
                    {
                        view = View.Landing;
                    }
                    else if (_stillsOfAPutt && angle == ReplayAngle.DownTheLine)
                    {
                        view = InitialViewFor(mode);
                    }
                    else
                    {
                        ReplayStill still;
                        if (Still(angle, out still))
                        {
                            _still = still;
                            view = View.Replay;
                        }
                        else if (angle == ReplayAngle.DownTheLine) view = View.Tee;
                        else shown = false;
                    }

                    if (shown)
                    {
                        _replayAngle = angle;
                        EnterView(view, true);
                        ReplayAngleShown?.Invoke(angle, _stillsOfAPutt);
                        return;
                    }
                }

                // An angle that cannot be shown passes to the next one, restricted to pre-shot
                // angles when beforeTheShot is set.
                angle = beforeTheShot ? ReplayAngles.NextBeforeTheShot(angle, _stillsOfAPutt)
                    : ReplayAngles.Next(angle);
            }
        }

        /// <summary>Whether the replay should be watched as a putt: a struck putt, or a
        /// shot played from the green near the hole.</summary>
        private bool WatchedAsAPutt(Shot shot, ShotResult result)
        {
            return (shot != null && shot.Kind == ShotKind.Putt)
                || (result != null && OnTheGreenByTheHole(VectorConversions.ToUnity(result.StartPosition)));
        }

        /// <summary>Throws away the remembered stills when the shot changes or the way it is watched does.</summary>
        private void StillsFor(ShotResult result, bool putt)
        {
            // Same shot object and same putt flag keep the cached stills.
            if (_stillsOf == result && _stillsOfAPutt == putt) return;
            _stillsOf = result;
            _stillsOfAPutt = putt;
            // Resets the asked and found flags, so each angle is planned again on its first
            // request.
            for (int i = 0; i < _stillAsked.Length; i++) _stillAsked[i] = _stillFound[i] = false;
        }

        /// <summary>
        /// Plans each angle at most once per cached shot; a failed plan is remembered as failed and
        /// not retried.
        /// </summary>
        private bool Still(ReplayAngle angle, out ReplayStill still)
        {
            int index = (int)angle;
            if (!_stillAsked[index])
            {
                _stillAsked[index] = true;
                _stillFound[index] = PlanStill(angle, out _stills[index]);
            }
            still = _stills[index];
            return _stillFound[index];
        }

        /// <summary>Works out where the camera stands for one replay angle of this shot.</summary>
        private bool PlanStill(ReplayAngle angle, out ReplayStill still)
        {
            still = default(ReplayStill);
            ShotResult result = _stillsOf;
            if (result == null || controller == null || controller.PlayArea == null) return false;
            // A non-putt landing angle has no still; ShowReplayAngle uses the live Landing view
            // for it.
            if (angle == ReplayAngle.Landing && !_stillsOfAPutt) return false;

            // Delegates are created on first use and kept for later stills.
            _groundAt = _groundAt ?? new Func<Vector3, float>(GroundHeight);
            _canStand = _canStand ?? new Func<Vector3, bool>(CanStand);
            _canSee = _canSee ?? new Func<Vector3, Vector3, bool>(CanSee);
            // Falls back to a 16:9 aspect when there is no camera.
            float aspect = _camera != null ? _camera.aspect : 16f / 9f;
            float offline = (float)result.TotalOffline;
            Vec3? hole = controller.PlayArea.TargetPosition;
            // Without a target, the rest position stands in for the cup when framing from behind
            // the hole.
            Vector3 cup = hole.HasValue
                ? VectorConversions.ToUnity(hole.Value)
                : VectorConversions.ToUnity(result.RestPosition);

            // The cup is appended to the path only on a hole with a target.
            TheWay(result, _stillsOfAPutt, hole.HasValue && controller.PlayArea is HoleController
                ? cup : (Vector3?)null);

            switch (angle)
            {
                case ReplayAngle.Side:
                    // The side still of a full shot must see the start, apex, carry and rest; a
                    // putt's side still is given none of these.
                    return ReplayAngles.Side(_way, _way.Count, _stillsOfAPutt ? null : _mustSee,
                        offline, _stillsOfAPutt, aspect, _groundAt, _canStand, _canSee, out still);

                case ReplayAngle.DownTheLine:
                    // Down-the-line stills are planned only for full shots.
                    return !_stillsOfAPutt && ReplayAngles.DownTheLine(_way, _way.Count,
                        aspect, _groundAt, _canStand, out still);

                // The remaining angle frames from behind the hole and is planned only on a hole.
                default:
                    return controller.PlayArea is HoleController && ReplayAngles.BehindTheHole(
                        VectorConversions.ToUnity(result.StartPosition), cup, _way, _way.Count,
                        offline, aspect, _groundAt, _canStand, out still);
            }
        }

        /// <summary>The shot's path and the points every angle must manage to see.</summary>
        private void TheWay(ShotResult result, bool putt, Vector3? hole)
        {
            // Builds the path as the start, twenty evenly timed flight samples, up to eight evenly
            // timed ground samples and the rest position; a six-second flight is sampled every 0.3
            // s.
            _way.Clear();
            _mustSee.Clear();
            Vector3 start = VectorConversions.ToUnity(result.StartPosition);
            _way.Add(start);

            // A putt is treated as having no flight, so all its samples come from the ground
            // phase.
            double flight = putt ? 0.0 : Math.Max(0.0, result.FlightTime);
            if (flight > 0.0)
            {
                for (int i = 1; i <= StillFlightPoints; i++)
                {
                    _way.Add(VectorConversions.ToUnity(result.PositionAt(flight * i / StillFlightPoints)));
                }
            }
            double rolling = Math.Max(0.0, result.TotalTime - flight);
            // The loop condition skips every ground sample when nothing remains after the flight.
            for (int i = 1; i <= StillGroundPoints && rolling > 0.0; i++)
            {
                _way.Add(VectorConversions.ToUnity(result.PositionAt(flight + rolling * i / (double)StillGroundPoints)));
            }
            _way.Add(VectorConversions.ToUnity(result.RestPosition));
            // A putt on a hole also adds the cup and a point 0.3 m above it, so the stills frame
            // the finish.
            if (putt && hole.HasValue)
            {
                _way.Add(hole.Value);
                _way.Add(hole.Value + Vector3.up * 0.3f);
            }

            int top = 0;
            // Index of the highest path point; on equal heights the earliest wins.
            for (int i = 1; i < _way.Count; i++) if (_way[i].y > _way[top].y) top = i;
            _mustSee.Add(start);
            _mustSee.Add(_way[top]);
            _mustSee.Add(VectorConversions.ToUnity(result.CarryPosition));
            _mustSee.Add(VectorConversions.ToUnity(result.RestPosition));
        }

        /// <summary>
        /// Rejects spots within 6 m of the heightfield edge, in a crowded part of the gallery,
        /// inside a tree crown at foot height or 2 m up, or within 2 m of a collider carrying
        /// BallObstacle.
        /// </summary>
        private bool CanStand(Vector3 position)
        {
            HeightfieldGround ground = controller.PlayArea.Ground as HeightfieldGround;
            if (ground != null && !ground.Contains(position.x, position.z, StillEdgeMargin)) return false;
            if (CourseGallery.Crowds(position, GalleryClearance)) return false;

            TreeField trees = Crowns();
            if (trees != null)
            {
                if (trees.IsInsideCrown(VectorConversions.ToVec3(position), CrownClearance)
                    || trees.IsInsideCrown(VectorConversions.ToVec3(position + Vector3.up * StillRoom), CrownClearance)) return false;
            }

            // Queries every layer and ignores triggers.
            int found = UnityEngine.Physics.OverlapSphereNonAlloc(position, StillRoom, s_near, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                if (s_near[i] != null && s_near[i].GetComponent<BallObstacle>() != null) return false;
            }
            return true;
        }

        /// <summary>
        /// Tests a sight line by sampling it against the ground and the tree crowns, then
        /// raycasting it for obstacles, leaving out the last stretch before the target.
        /// </summary>
        private bool CanSee(Vector3 from, Vector3 to)
        {
            Vector3 span = to - from;
            float far = span.magnitude;
            // For a 100 m line the left-out stretch is 8 m: steps 1 to 14 are sampled, step 15 is
            // within 8 m of the target and stops the loop, and the raycast runs 92 m.
            float near = Mathf.Max(SightNear, SightNearShare * far);
            // Lines no longer than 2.5 m count as visible without any test.
            if (far <= near + 0.5f) return true;

            TreeField trees = Crowns();
            for (int step = 1; step < SightSteps; step++)
            {
                float fraction = step / (float)SightSteps;
                if ((1f - fraction) * far < near) break;

                Vector3 world = from + span * fraction;
                // A sample less than 0.1 m above the ground counts as blocked.
                if (world.y < GroundHeight(world) + 0.1f) return false;
                if (trees != null && trees.IsInsideCrown(VectorConversions.ToVec3(world), 0.0)) return false;
            }

            RaycastHit hit;
            // The line is blocked only when the first collider the raycast hits carries
            // BallObstacle.
            return !UnityEngine.Physics.Raycast(from, span / far, out hit, far - near, ~0, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponent<BallObstacle>() == null;
        }

        /// <summary>
        /// Works out, once a shot is taken, whether the finish should be cut into close
        /// by the cup with the ball slowed down, and where from.
        /// </summary>
        private void PlanTheFinish(ShotResult result)
        {
            // Both plans are cleared first, so every early return leaves no close-up and no slow
            // motion.
            _cupCutTime = null;
            _slowFrom = _slowTo = null;
            // Only planned in Auto mode or for a moment replay, on a hole with a target.
            if ((mode != ShotCameraMode.Auto && !_moment) || result == null
                || !(controller.PlayArea is HoleController)
                || !controller.PlayArea.TargetPosition.HasValue) return;

            Vector3 cup = VectorConversions.ToUnity(controller.PlayArea.TargetPosition.Value);
            Vector3 start = VectorConversions.ToUnity(result.StartPosition);

            bool blastFinish = result.CupCaptureTime.HasValue;
            // A cup capture time sets slow motion from 0.55 s before capture to 0.35 s after it.
            if (blastFinish)
            {
                _slowFrom = result.CupCaptureTime.Value - SlowBefore;
                _slowTo = result.CupCaptureTime.Value + SlowAfter;
            }
            else if (result.CupOutcome == CupDynamics.Outcome.Holed
                || result.CupOutcome == CupDynamics.Outcome.Holed)
            {
                // For a holed ball, the first cup event sets slow motion from 0.55 s before it to
                // 0.7 s after it.
                foreach (TrajectoryEvent e in result.Events)
                {
                    if (e.Type == TrajectoryEventType.CupEntry
                        || e.Type == TrajectoryEventType.CupBottom
                        || e.Type == TrajectoryEventType.CupBottom)
                    {
                        _slowFrom = e.Time - SlowBefore;
                        _slowTo = e.Time + GateHold;
                        break;
                    }
                }
            }

            // A finish with a slow-motion window counts as going in; otherwise the ball must rest
            // within 1.2 m of the cup.
            bool onCourse = blastFinish || _slowFrom.HasValue;
            float carry = Flat(start - cup).magnitude;
            // For example, a start 25 m from the cup resting 0.8 m away qualifies; a start 2 m
            // away does not.
            if (carry < CupCamShortest || (carry > CupCamLongest && !_moment)
                || (!onCourse && Flat(VectorConversions.ToUnity(result.RestPosition) - cup).magnitude > CupCamClose))
            {
                return;
            }

            double cutTime = -1.0;
            Vector3 ballNow = start;
            // Scans in 0.02 s steps for the first time the ball is within 2.2 m of the cup, flat.
            for (double t = 0.0; t <= result.TotalTime; t += 0.02)
            {
                Vector3 along = VectorConversions.ToUnity(result.PositionAt(t));
                if (Flat(along - cup).magnitude < CupCamRange)
                {
                    cutTime = t;
                    ballNow = along;
                    break;
                }
            }
            // No cut when the ball never comes close, or does so within the first half second.
            if (cutTime < 0.5) return;

            // Set back beyond the cup, opposite the ball's approach, a little to one side and low.
            Vector3 heading = Flat(ballNow - cup).normalized;
            // Side is horizontal and at right angles to the ball's approach line.
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            Vector3 position = cup - heading * CupCamBeyond + side * CupCamSide;
            // Height is the greater of 0.22 m above the ground there and the lowest height whose
            // sight line to just over the cup clears the ground by 0.02 m.
            position.y = Mathf.Max(GroundHeight(position) + CupCamHeight,
                SightOverGround(position, cup.y + 0.02f, cup, 0.02f));
            _cupCamPosition = position;
            _cupCamCup = cup;
            _cupCutTime = cutTime;
        }

        /// <summary>
        /// Builds _highestAhead for the tee view, sampling the flight for as long as the tee view
        /// is planned to watch it.
        /// </summary>
        private void PlanTheFlight(ShotResult result)
        {
            _highestAhead = null;
            if (result == null || controller == null || controller.PlayArea == null) return;

            Vector3 start = VectorConversions.ToUnity(result.StartPosition);
            Vector3 aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(result.AimHeadingRad));

            Vector3 teePosition, teeLook;
            // The camera position is taken as at address, raised to the minimum height above
            // ground.
            ComputeTeeView(start, aim, false, start, out teePosition, out teeLook);
            teePosition.y = Mathf.Max(teePosition.y, GroundHeight(teePosition) + minHeightAboveGround);

            // How long the tee view watches the ball: until the fairway close-up, the
            // landing cut, or the end of the carry.
            bool cutsTo = mode == ShotCameraMode.Auto && _cutsToLanding;
            bool fairwayCut = mode == ShotCameraMode.Auto && _fairway != null;
            // Horizon: the fairway start time, else the landing cut, else the end of the carry,
            // never under 0.1 s; a 4.25 s horizon gives 44 samples, the last one clamped to 4.25
            // s.
            double horizon = Math.Max(FlightStep, fairwayCut ? _fairway.LeavesAt : cutsTo
                ? _landingCut : result.FlightTime);
            Vector3[] along = new Vector3[(int)Math.Ceiling(horizon / FlightStep) + 1];
            for (int i = 0; i < along.Length; i++)
            {
                along[i] = VectorConversions.ToUnity(result.PositionAt(Math.Min(i * FlightStep, horizon)));
            }
            _highestAhead = HighestAhead(teePosition, along);
        }

        /// <summary>
        /// Plans the fairway close-up for a shot watched from the tee; a short shot only
        /// gets it when it is a chip that finishes by the hole.
        /// </summary>
        private void PlanTheFairway(ShotResult result)
        {
            _fairway = null;
            // Only for Auto-mode live shots that are not putts and do not cut to the landing view.
            if (mode != ShotCameraMode.Auto || _moment || _putt || _cutsToLanding
                || result == null || controller == null || controller.PlayArea == null) return;

            Vector3 start = VectorConversions.ToUnity(result.StartPosition);
            // Shots played from the green near the hole get no fairway close-up.
            if (OnTheGreenByTheHole(start)) return;

            FairwayFlight.Shape shape = FairwayFlight.Shape.Fairway;
            Vector3? run = null;
            // A short carry gets the close-up only as a chip from beyond putting range to a rest
            // near the hole, and then runs toward the hole.
            if (result.CarryDistance < minCarryForLandingView)
            {
                Vec3? hole = controller.PlayArea is HoleController ? controller.PlayArea.TargetPosition : null;
                if (!hole.HasValue || !FollowsAChip(start, VectorConversions.ToUnity(result.RestPosition),
                    VectorConversions.ToUnity(hole.Value)))
                {
                    return;
                }
                shape = FairwayFlight.Shape.Chip;
                run = VectorConversions.ToUnity(hole.Value);
            }

            Vector3 aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(result.AimHeadingRad));
            Vector3 teePosition, teeLook;
            ComputeTeeView(start, aim, false, start, out teePosition, out teeLook);
            teePosition.y = Mathf.Max(teePosition.y, GroundHeight(teePosition) + minHeightAboveGround);

            // The plan receives the tee position, a sampler of the ball's path, a ground sampler
            // and a clearance measure to steer the camera path with.
            _fairway = FairwayFlight.Plan(start, VectorConversions.ToUnity(result.RestPosition),
                teePosition, t => VectorConversions.ToUnity(result.PositionAt(t)), result.FlightTime,
                result.TotalTime, GroundHeight, ShortOfClearing, shape, run);
        }

        /// <summary>
        /// How far, in metres, a place stands short of clearing the tree crowns and
        /// buildings above it.
        /// </summary>
        private float ShortOfClearing(Vector3 place)
        {
            // Climbs in 1 m steps, up to 40 m, while the point is still inside a crown; inside at
            // 0, 1 and 2 m but clear at 3 m gives 3.
            float overBar = 0f;

            TreeField trees = Crowns();
            if (trees != null)
            {
                for (int up = 0; up <= 40; up++)
                {
                    if (!trees.IsInsideCrown(VectorConversions.ToVec3(place + Vector3.up * up), CrownClearance)) break;
                    overBar = up + 1;
                }
            }

            RaycastHit column;
            // Casts down from 300 m above the place; when the first hit is a building, the place
            // must rise to 4 m over that hit point.
            if (UnityEngine.Physics.Raycast(place + Vector3.up * LookDownFrom, Vector3.down, out column, 600f,
                UnityEngine.Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && Built(column.collider))
            {
                overBar = Mathf.Max(overBar, column.point.y + RoofClearance - place.y);
            }

            return overBar;
        }

        /// <summary>
        /// The first time the ball comes within reach of the centre, or -1 when it
        /// doesn't come to rest within it.
        /// </summary>
        private static double RollsUpTo(ShotResult result, Vector3 center, float reach)
        {
            // A ball that does not rest within reach never counts; otherwise the first 0.1 s
            // sample within reach is returned.
            if (Flat(VectorConversions.ToUnity(result.RestPosition) - center).magnitude > reach) return -1.0;

            for (double t = 0.0; t < result.TotalTime; t += FlightStep)
            {
                if (Flat(VectorConversions.ToUnity(result.PositionAt(t)) - center).magnitude <= reach) return t;
            }

            return -1.0;
        }

        /// <summary>
        /// Picks when the Auto tee view cuts to the landing view: as early as landingLeadSeconds
        /// before touchdown, but held back while the ball is too high above the cup to share the
        /// widest picture, and never later than 0.9 s before touchdown.
        /// </summary>
        private double LandingCut(ShotResult result)
        {
            if (result == null) return 0.0;

            double fixedCut = result.FlightTime - landingLeadSeconds;
            double nearestCut = result.FlightTime - ShortestLead;
            // With the default 1.8 s lead the nearest cut is later than the fixed one, so the scan
            // below runs; a lead of 0.9 s or less returns the fixed cut at once.
            if (nearestCut <= fixedCut) return fixedCut;

            // The earliest moment from which the landing view can hold both the ball and
            // the cup (or the carry spot) within its widest lens.
            Vector3 cup = _approachCup.HasValue
                ? _approachCup.Value : VectorConversions.ToUnity(result.CarryPosition);
            float attentionPitch = -PitchDown(_landingPosition, cup);
            // For a 60 degree lens this is about 22.6 degrees above centre plus 20.3 degrees below
            // it, roughly 42.9 degrees in all.
            float widestLens = ReachUp(WidestFlightLens) + ReachDown(WidestFlightLens);

            // Scans in 0.1 s steps from the fixed cut, never earlier than zero, and returns the
            // first time the ball sits no further above the cup's direction than that span.
            for (double t = Math.Max(0.0, fixedCut); t < nearestCut; t += FlightStep)
            {
                Vector3 at = VectorConversions.ToUnity(result.PositionAt(t));
                float downFet = -PitchDown(_landingPosition, at) - attentionPitch;
                if (downFet <= widestLens) return t;
            }

            return nearestCut;
        }

        /// <summary>
        /// Plans the side-on view of a driving-range obstacle that the ball flies through, with
        /// times to cut to it and away.
        /// </summary>
        private void PlanTheGate(ShotResult result)
        {
            _gateCutIn = null;
            if (mode != ShotCameraMode.Auto || _moment || _putt || result == null || controller == null) return;

            DrivingRange range = controller.PlayArea as DrivingRange;
            if (range == null || !range.Obstacle.HasValue) return;

            ObstacleStage obstacle = range.Obstacle.Value;
            Vector3 foot = obstacle.Foot;
            Vector3 forward = obstacle.Forward;
            // Skipped when the obstacle has no usable forward direction or the start is not behind
            // the obstacle's foot.
            if (forward.sqrMagnitude < 0.5f || Vector3.Dot(VectorConversions.ToUnity(result.StartPosition) - foot, forward) >= 0f) return;

            double reached = -1.0;
            float rideHeight = 0f;
            // Scans the flight in 0.02 s steps for the first sample past the foot plane, and
            // records the ball's height over the foot at that moment.
            for (double t = 0.0; t <= result.FlightTime; t += FlightStep * 0.2)
            {
                Vector3 at = VectorConversions.ToUnity(result.PositionAt(t));
                if (Vector3.Dot(at - foot, forward) < 0f) continue;
                reached = t;
                rideHeight = at.y - foot.y;
                break;
            }
            if (reached < 0.0) return;

            float topCell = Mathf.Max(obstacle.TopMeters, rideHeight + 0.5f);
            // Stand-off puts the larger of half the top and half the width, plus 1.5 m, at 80
            // percent of half the 50 degree lens; a 10 m top and 3 m half width give 6.5 / tan 20
            // degrees, about 17.9 m.
            float standOff = (Mathf.Max(topCell * 0.5f, obstacle.HalfWidthMeters) + GateRoom)
                / Mathf.Tan(GateFieldOfView * 0.5f * GateFill * Mathf.Deg2Rad);
            float lookHeight = Mathf.Clamp(topCell * 0.5f, GateEyeLowest, GateEyeHighest);
            // The side opposite the offline direction is tried first, then the other; each
            // candidate stands 30 percent of the stand-off back from the foot.
            float aim = result.TotalOffline >= 0.0 ? -1f : 1f;
            TreeField trees = Crowns();
            foreach (float sideOf in new[] { aim, -aim })
            {
                Vector3 candidate = foot + obstacle.Right * (sideOf * standOff) - forward * (standOff * GateShort);
                candidate.y = GroundHeight(candidate) + lookHeight;
                if (trees != null && trees.IsInsideCrown(VectorConversions.ToVec3(candidate), CrownClearance)) continue;

                _gatePosition = candidate;
                _gateLook = foot + Vector3.up * (topCell * 0.5f);
                // A crossing within 0.5 s of launch gives zero, which makes HandleShotStarted open
                // on the gate view.
                _gateCutIn = Math.Max(0.0, reached - GateLead);
                _gateCutOut = reached + GateHold;
                return;
            }
        }

        /// <summary>
        /// Would cutting to the landing view at this moment still fit the ball and the
        /// cup (or carry spot) within the widest lens?
        /// </summary>
        private bool FitsLandingPicture(double time)
        {
            // Applies LandingCut's fit test at a single moment; used when leaving the gate view.
            if (_result == null) return false;

            Vector3 cup = _approachCup.HasValue
                ? _approachCup.Value : VectorConversions.ToUnity(_result.CarryPosition);
            float landingPitch = -PitchDown(_landingPosition, cup);
            float widestLens = ReachUp(WidestFlightLens) + ReachDown(WidestFlightLens);

            float downFet = -PitchDown(_landingPosition, VectorConversions.ToUnity(_result.PositionAt(time))) - landingPitch;
            return downFet <= widestLens;
        }

        /// <summary>
        /// For each point of a flight, the highest angle above the horizontal, seen from
        /// the camera, that the flight reaches from that point on.
        /// </summary>
        public static float[] HighestAhead(Vector3 camera, Vector3[] places)
        {
            // A null array gives an empty table.
            float[] highest = new float[places != null ? places.Length : 0];
            // Runs backwards keeping the running maximum: rises of 5, 12 and 8 degrees give 12, 12
            // and 8.
            for (int i = highest.Length - 1; i >= 0; i--)
            {
                float rise = -PitchDown(camera, places[i]);
                highest[i] = i == highest.Length - 1 ? rise : Mathf.Max(rise, highest[i + 1]);
            }
            return highest;
        }

        /// <summary>
        /// Drops the height so distances and directions are measured in the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>
        /// Slow motion covers the planned window, both ends included, while the ball plays and the
        /// camera is not suspended.
        /// </summary>
        private void UpdateSlowMotion(BallPlayback ball)
        {
            bool inWindow = _slowFrom.HasValue && ball != null && ball.IsPlaying && !_suspended
                && ball.PlaybackTime >= _slowFrom.Value && ball.PlaybackTime <= _slowTo.Value;

            // The time scale is set once on entering the window and restored as soon as the window
            // no longer holds.
            if (inWindow && !_slowed)
            {
                Time.timeScale = SlowMotion;
                _slowed = true;
            }
            else if (!inWindow)
            {
                EndSlowMotion();
            }
        }

        private void EndSlowMotion()
        {
            // Only restores the time scale when this component lowered it.
            if (!_slowed) return;
            Time.timeScale = 1f;
            _slowed = false;
        }

        /// <summary>
        /// Auto and any other mode start on the tee view.
        /// </summary>
        private static View InitialViewFor(ShotCameraMode cameraMode)
        {
            switch (cameraMode)
            {
                case ShotCameraMode.Follow: return View.Follow;
                case ShotCameraMode.Landing: return View.Landing;
                default: return View.Tee;
            }
        }

        private void LateUpdate()
        {
            if (controller == null || controller.PlayArea == null) return;

            BallPlayback ball = controller.Ball;
            // Gate timing: the tee view cuts to the gate inside its window, and leaving the gate
            // clears the cut so it is not taken again.
            if (_shotActive && _gateCutIn.HasValue && !_replayAngles && _result != null
                && ball != null && ball.IsPlaying)
            {
                if (_view == View.Tee && ball.PlaybackTime >= _gateCutIn.Value
                    && ball.PlaybackTime < _gateCutOut)
                {
                    EnterView(View.Gate, true);
                }
                else if (_view == View.Gate && ball.PlaybackTime >= _gateCutOut)
                {
                    _gateCutIn = null;
                    // After the gate, the landing view is taken only if the ball still fits its
                    // picture; otherwise the fairway close-up, or back to the tee view.
                    bool cutBack = _cutsToLanding && FitsLandingPicture(ball.PlaybackTime);
                    _fairwayTime = ball.PlaybackTime;
                    EnterView(cutBack ? View.Landing : _fairway != null ? View.Fairway : View.Tee, true);
                }
            }

            // Auto-mode cuts away from the tee view: the landing cut takes precedence over the
            // fairway close-up.
            if (_shotActive && mode == ShotCameraMode.Auto && _view == View.Tee && !_replayAngles
                && _result != null && ball != null && ball.IsPlaying)
            {
                if (_cutsToLanding && ball.PlaybackTime >= _landingCut)
                {
                    EnterView(View.Landing, true);
                }
                else if (_fairway != null && ball.PlaybackTime >= _fairway.LeavesAt)
                {
                    _fairwayTime = ball.PlaybackTime;
                    // The fairway view snaps only when entered more than 0.25 s late; otherwise it
                    // begins smoothly.
                    EnterView(View.Fairway, ball.PlaybackTime > _fairway.LeavesAt + 0.25);
                }
            }

            if (_view == View.Fairway && ball != null)
            {
                // The fairway clock follows playback and keeps advancing by frame time once
                // playback stops.
                _fairwayTime = ball.IsPlaying ? ball.PlaybackTime : _fairwayTime + Time.deltaTime;
            }

            // The cup close-up overrides any view except the replay's landing still.
            if (_shotActive && _cupCutTime.HasValue && _view != View.Cup
                && !(_view == View.Replay && _replayAngle == ReplayAngle.Landing)
                && ball != null && ball.IsPlaying && ball.PlaybackTime >= _cupCutTime.Value)
            {
                EnterView(View.Cup, true);
            }

            // Order: slow motion, then the orbit on unscaled time so slow motion does not slow it,
            // then the view, then the kick over the lens, and the alignment last over the final
            // pose.
            UpdateSlowMotion(ball);
            if (_holeOutFraming && !_suspended) AdvanceOrbit(Time.unscaledDeltaTime);
            UpdateView(false);
            Kick();
            ApplyScreenAlignment();
        }

        private void RestoreScreenAlignment()
        {
            if (!_alignmentApplied) return;
            transform.SetPositionAndRotation(_unalignedPosition, _unalignedRotation);
            // Returns the projection to being derived from the camera's field of view.
            if (_camera != null) _camera.ResetProjectionMatrix();
            _alignmentApplied = false;
        }

        private void ApplyScreenAlignment()
        {
            // Alignment applies only in Auto or tee mode, on a live shot or at address, with no
            // replay prepared and no hole-out orbit.
            if (_suspended || _camera == null || controller == null || controller.PlayArea == null
                || controller.IsReplaying || _prepared != null || _holeOutFraming
                || mode == ShotCameraMode.Landing || mode == ShotCameraMode.Follow) return;

            if (_alignmentApp == null) _alignmentApp = FindFirstObjectByType<LannoRexApp>();
            LannoRexSettings settings = _alignmentApp != null ? _alignmentApp.Settings : null;
            if (settings == null || !settings.screenAlignmentEnabled) return;
            // Block-blast ranges are framed by FrameBlastCastle and are not aligned.
            if (controller.PlayArea is DrivingRange drivingRange
                && (drivingRange.Obstacles is BlockBlastField || drivingRange.Obstacles is CompositeObstacleField composite
                    && composite.Find<BlockBlastField>() != null))
            {
                return;
            }
            ShotSetup setup = _result != null
                ? new ShotSetup(_result.StartPosition, _result.AimHeadingRad) : controller.PlayArea.GetShotSetup();
            Vector3 ball = VectorConversions.ToUnity(setup.StartPosition);
            // Putts and shots from the green are not aligned.
            if (_shotActive && _putt || controller.PlayArea.Ground.Sample(ball.x, ball.z).Surface == SurfaceType.Green) return;

            // During a shot the blend weight comes from playback time; at address it is fully
            // applied.
            float weight = _shotActive && controller.Ball != null ? ScreenAlignment.Weight(controller.Ball.PlaybackTime) : 1f;
            if (weight <= 0f) return;
            // The unaligned pose is saved before it is changed, for RestoreScreenAlignment to put
            // back.
            _unalignedPosition = transform.position;
            _unalignedRotation = transform.rotation;
            _unalignedProjection = _camera.projectionMatrix;
            Vector3 aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            // Blends the position toward just above the ball and the rotation toward the aim
            // heading, both by the weight.
            transform.SetPositionAndRotation(
                Vector3.Lerp(_unalignedPosition, ball + Vector3.up * 0.021335f, weight),
                Quaternion.Slerp(_unalignedRotation, Quaternion.LookRotation(aim, Vector3.up), weight));
            Matrix4x4 projection = ScreenAlignment.Projection(settings,
                _camera.aspect, _camera.nearClipPlane, _camera.farClipPlane);
            // Each of the sixteen projection entries is blended separately by the same weight.
            for (int i = 0; i < 16; i++) projection[i] = Mathf.Lerp(_unalignedProjection[i], projection[i], weight);
            _camera.projectionMatrix = projection;
            _alignmentApplied = true;
        }

        /// <summary>The shot's own speed, turned into a brief widening of the lens at the start of it.</summary>
        private void Kick()
        {
            // Does nothing without a kick, once half a second has passed, or without a camera.
            if (_kick <= 0f || _kickAge >= KickSeconds || _camera == null) return;

            // Age runs on unscaled time even when the kick is not drawn, so the kick expires on
            // schedule in every view.
            _kickAge += Time.unscaledDeltaTime;
            if (_suspended || _holeOutFraming || _view == View.Cup || _view == View.Replay
                || _view == View.Gate) return;
            // Quadratic fade: at 0.25 s the age share is 0.5 and the decay 0.25, so a full kick
            // adds 1.2 x 0.25 = 0.3 degrees.
            float age = Mathf.Clamp01(_kickAge / KickSeconds);
            float decay = (1f - age) * (1f - age);
            _camera.fieldOfView = _lens + (age < 1f ? KickFieldOfView * _kick * decay : 0f);
        }

        /// <summary>
        /// Switches the current view, resets its lens and damping, and places the camera; snapping
        /// also cuts focus.
        /// </summary>
        private void EnterView(View view, bool snap)
        {
            _view = view;
            // Resets the follow damping, so a new view does not inherit the old one's velocity.
            _followVelocity = Vector3.zero;

            // Each view has its own lens.
            _lens = FieldOfViewFor(view);

            // While suspended only the view and lens are recorded; the Suspended setter re-enters
            // the view on resume.
            if (_suspended) return;
            if (_camera != null) _camera.fieldOfView = _lens;
            if (snap) CutFocus();

            UpdateView(snap);
        }

        /// <summary>
        /// Fetches the focus component again if the cached one is missing.
        /// </summary>
        private CameraFocus Focus => _focus != null ? _focus : _focus = GetComponent<CameraFocus>();

        private void CutFocus()
        {
            CameraFocus focus = Focus;
            if (focus != null) focus.Cut();
        }

        /// <summary>
        /// Follow, Tee and Fairway all use the tee lens; Replay uses the current still's lens.
        /// </summary>
        private float FieldOfViewFor(View view)
        {
            switch (view)
            {
                case View.Landing: return landingFieldOfView;
                case View.Cup: return CupCamFieldOfView;
                case View.Replay: return _still.Lens;
                case View.Gate: return GateFieldOfView;
                default: return teeFieldOfView;
            }
        }

        private void UpdateView(bool snap)
        {
            // Undone first, so smoothing starts from the unaligned pose left by the previous
            // frame.
            RestoreScreenAlignment();
            if (_suspended || controller == null || controller.PlayArea == null) return;

            // A block-blast range hands the whole camera to FrameBlastCastle.
            if (FrameBlastCastle()) return;

            // During a shot the start and aim come from the result; at address from the play
            // area's setup.
            ShotSetup setup = _result != null
                ? new ShotSetup(_result.StartPosition, _result.AimHeadingRad)
                : controller.PlayArea.GetShotSetup();
            Vector3 start = VectorConversions.ToUnity(setup.StartPosition);
            Vector3 aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            BallPlayback ball = controller.Ball;
            bool inFlight = _shotActive && ball != null;
            Vector3 ballPosition = ball != null ? ball.Center : start;

            // Once the hole is finished, the idle tee view orbits the cup instead.
            Vector3 cup = default(Vector3);
            // The idle tee view turns into an orbit around the cup once the hole is holed out.
            bool orbiting = _view == View.Tee && !_shotActive && HoledOutCup(out cup);
            if (orbiting != _holeOutFraming)
            {
                _holeOutFraming = orbiting;
                // Entering the orbit starts at the first clear angle; leaving it restores the
                // view's own lens; either change cuts focus.
                _orbitDeg = orbiting ? FirstClearOrbitAngle(cup) : 0f;
                if (!orbiting && _camera != null) _camera.fieldOfView = FieldOfViewFor(_view);
                CutFocus();
            }

            if (orbiting)
            {
                if (_camera != null) _camera.fieldOfView = HoleOutFieldOfView;
                Vector3 orbit = OrbitPosition(cup, _orbitDeg);
                transform.position = orbit;
                // Aims at a point 1.8 m below the cup, then turns the view 11 degrees about the
                // vertical.
                Vector3 toCup = cup - Vector3.up * HoleOutAimBelowCup - orbit;
                if (toCup.sqrMagnitude > 0.000001f)
                {
                    Quaternion look = Quaternion.LookRotation(toCup.normalized, Vector3.up);
                    transform.rotation = Quaternion.AngleAxis(-HoleOutTurnLeft, Vector3.up) * look;
                }
                CameraFocus orbitFocus = Focus;
                if (orbitFocus != null)
                {
                    orbitFocus.HoldOn(cup, cup + Vector3.up * FlagTop, OrbitFocusMargin, OrbitFocusMargin,
                        OrbitFocusSoftest, false);
                }
                return;
            }

            // The ball counts as landed once playback passes the flight time.
            bool landed = _shotActive && _result != null && ball != null
                && ball.PlaybackTime >= _result.FlightTime;
            // The flight is framed along with a ground point for any non-putt shot in progress
            // with a result.
            bool readingLine = inFlight && _result != null && !_putt;

            // The ground point the framing holds along with the ball: it moves from the
            // carry spot to the rest position around the landing.
            Vector3 ground = default(Vector3);
            if (readingLine)
            {
                // With a 4 s flight, playback at 4.3 s gives InverseLerp(3.4, 5.2, 4.3) = 0.5, so
                // the ground point lies halfway from carry to rest.
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp((float)(_result.FlightTime - SettleBefore),
                    (float)(_result.FlightTime + SettleAfter), (float)ball.PlaybackTime));
                ground = Vector3.Lerp(VectorConversions.ToUnity(_result.CarryPosition),
                    VectorConversions.ToUnity(_result.RestPosition), settle);
            }

            bool frameBoth = false;
            bool holdLanding = false;
            bool teeLaunch = false;
            float fieldOfView = FieldOfViewFor(_view);

            Vector3 position;
            Vector3 lookTarget;

            switch (_view)
            {
                case View.Follow:
                {
                    // Stands behind and above the ball along the aim, damped unless snapping, and
                    // looks 8 m ahead of it.
                    Vector3 target = ballPosition - aim * followDistance + Vector3.up * followHeight;
                    position = snap ? target : Vector3.SmoothDamp(transform.position, target, ref _followVelocity, followSmoothTime);
                    lookTarget = ballPosition + aim * 8f;
                    break;
                }
                case View.Landing:
                    position = _landingPosition;
                    // With a cup or stage, looks 30 percent of the way from the ball toward 1 m
                    // above it.
                    lookTarget = _approachCup.HasValue
                        ? Vector3.Lerp(ballPosition, _approachCup.Value + Vector3.up, ApproachShare)
                        : ballPosition;

                    // For a stage, the ball is framed with the stage centre throughout the shot.
                    if (_stageRadius > 0f)
                    {
                        frameBoth = readingLine;
                        ground = _approachCup.Value;
                    }
                    else
                    {
                        // Otherwise the lens follows LandingFieldOfView after touchdown; before it
                        // the ball is framed with the cup, and after it with a cup the view glides
                        // via holdLanding.
                        if (landed) fieldOfView = LandingFieldOfView(position, ballPosition, _approachCup, landingFieldOfView);
                        if (readingLine && (!landed || !_approachCup.HasValue))
                        {
                            frameBoth = true;
                            if (_approachCup.HasValue) ground = _approachCup.Value;
                        }
                        holdLanding = readingLine && landed && _approachCup.HasValue;
                    }
                    break;
                case View.Cup:
                    position = _cupCamPosition;
                    // Looks 40 percent of the way from the cup toward the ball, 4 cm up.
                    lookTarget = Vector3.Lerp(_cupCamCup, ballPosition, 0.4f) + Vector3.up * 0.04f;
                    break;
                case View.Replay:
                    position = _still.Position;
                    // Replay stills look along their fixed forward direction.
                    lookTarget = _still.Position + _still.Forward * 50f;
                    fieldOfView = _still.Lens;
                    break;
                case View.Gate:
                    position = _gatePosition;
                    lookTarget = _gateLook;
                    fieldOfView = GateFieldOfView;
                    break;
                case View.Fairway:
                    // Without a plan the camera stays where it is; after landing the lens narrows
                    // to frame the ball.
                    position = _fairway != null ? _fairway.At(_fairwayTime) : transform.position;
                    lookTarget = ballPosition;
                    if (landed) fieldOfView = FairwayFieldOfView(position, ballPosition, teeFieldOfView);
                    break;
                default: // Tee
                {
                    // First framed as at address; when the launch is not framed and the ball is
                    // more than 3 m away, the view is recomputed to look at the ball.
                    ComputeTeeView(start, aim, false, ballPosition, out position, out lookTarget);
                    bool seesBallLaunch = readingLine && !OnTheGreenByTheHole(start);
                    teeLaunch = seesBallLaunch;
                    frameBoth = seesBallLaunch;
                    if (!frameBoth && inFlight && IsBallAirborneOrAway(ballPosition, start))
                    {
                        ComputeTeeView(start, aim, true, ballPosition, out position, out lookTarget);
                    }
                    break;
                }
            }

            // Never below the terrain under the camera.
            position.y = Mathf.Max(position.y,
                GroundHeight(position) + ((_view == View.Cup || _view == View.Replay) ? 0.12f : minHeightAboveGround));

            transform.position = position;

            Vector3 toTarget = lookTarget - position;
            // A zero-length look direction leaves the rotation as it was.
            if (toTarget.sqrMagnitude < 0.000001f) return;

            Quaternion targetRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);

            // Keeps the ball clear of the data bar at address, while framing the launch (aimed at
            // the starting spot), or while the ball is within 3 m.
            if (_view == View.Tee && (teeLaunch || !inFlight || !IsBallAirborneOrAway(ballPosition, start)))
            {
                targetRotation = KeepBallInFrame(targetRotation, position,
                    teeLaunch ? start + Vector3.up * 0.021335f : ballPosition);
            }

            if (frameBoth)
            {
                // Framing the launch passes the tee rotation as the rest pose, which brings in the
                // _highestAhead table.
                targetRotation = FrameBoth(position, ballPosition, ground,
                    teeLaunch ? targetRotation : (Quaternion?)null, fieldOfView, out fieldOfView);
            }

            if (_view == View.Fairway && readingLine)
            {
                targetRotation = FrameFairway(position, ballPosition, ground, fieldOfView);
            }

            if (holdLanding)
            {
                // After touchdown the view glides from holding the ball and the cup
                // together to following the ball.
                _sinceDown = snap ? LandingSettle : _sinceDown + Time.deltaTime;
                float heldLens;
                Quaternion held = FrameBoth(position, ballPosition, _approachCup.Value, null, landingFieldOfView,
                    out heldLens);
                targetRotation = Quaternion.Slerp(held, targetRotation,
                    Mathf.SmoothStep(0f, 1f, _sinceDown / LandingSettle));
            }
            else _sinceDown = 0f;

            // Framing the flight turns more slowly than the ordinary tracking.
            float sharpness = frameBoth || holdLanding ? FlightSharpness : trackingSharpness;

            if (_view == View.Fairway)
            {
                // Sharpness ramps from zero over one second after the planned fairway start; 0.8 s
                // stands in when no plan exists.
                sharpness = FlightSharpness * Mathf.SmoothStep(0f, 1f,
                    (float)(_fairwayTime - (_fairway != null ? _fairway.LeavesAt : 0.8)) / FairwayTurnIn);
            }
            transform.rotation = snap ? targetRotation
                : Quaternion.Slerp(transform.rotation, targetRotation, 1f - Mathf.Exp(-sharpness * Time.deltaTime));

            // Zooming out is eased more gently than zooming in.
            float zoom = fieldOfView > _lens ? LensSharpness : ZoomSharpness;
            float smoothedFov = Mathf.Lerp(_lens, fieldOfView, 1f - Mathf.Exp(-zoom * Time.deltaTime));
            // The lens change is also capped at 7 degrees per second.
            _lens = snap ? fieldOfView : Mathf.MoveTowards(_lens, smoothedFov, QuickestLens * Time.deltaTime);

            // While a kick runs, Kick writes the camera lens instead.
            if (_camera != null && !(_kick > 0f && _kickAge < KickSeconds)) _camera.fieldOfView = _lens;

            AskForFocus(ballPosition, landed);
        }

        /// <summary>
        /// Takes over the camera on a block-blast range in Auto mode: it chases the ball from
        /// behind, then blends to an overview of the board as the ball travels toward it.
        /// </summary>
        private bool FrameBlastCastle()
        {
            if (mode != ShotCameraMode.Auto || _replayAngles || _camera == null) return false;

            DrivingRange range = controller.PlayArea as DrivingRange;
            if (range == null) return false;
            CompositeObstacleField composite = range.Obstacles as CompositeObstacleField;
            BlockBlastField blast = composite != null
                ? composite.Find<BlockBlastField>()
                : range.Obstacles as BlockBlastField;
            if (blast == null) return false;

            float fillAspect = Mathf.Max(1f, _camera.aspect);
            float lens = 44f;
            bool cubed = blast.Board.Layout.Index > 0;
            // Distance puts the board's half width plus 1 m at 60 percent (flat) or 82 percent
            // (cubed) of the horizontal half-extent of a 44 degree lens, at least 36 m; a half
            // width of 9 gives about 23 m, so 36 m.
            float forFaceAlone = Mathf.Max(36f,
                ((float)blast.Board.Layout.HalfWidth + 1f)
                / (Mathf.Tan(lens * 0.5f * Mathf.Deg2Rad) * fillAspect * (cubed ? 0.82f : 0.6f)));
            // A cubed board also needs enough distance to fit its height.
            if (cubed) forFaceAlone = Mathf.Max(forFaceAlone,
                (float)blast.Board.Layout.Height * 0.62f / (Mathf.Tan(lens * 0.5f * Mathf.Deg2Rad) * 0.78f));
            Vector3 rest = VectorConversions.ToUnity(blast.Origin);
            Vector3 forward = VectorConversions.ToUnity(blast.Forward);
            Vector3 right = VectorConversions.ToUnity(blast.Right);
            Vector3 boardCentre = rest + Vector3.up * ((float)blast.Board.Layout.Height * 0.45f);
            float boardDepth = (float)blast.Board.Layout.Depth;
            float aside = cubed ? (float)blast.Board.Layout.HalfWidth * 0.65f : 4f;
            float rise = cubed ? (float)blast.Board.Layout.Height * 0.55f + 5f : 13f + boardDepth * 0.3f;
            // The overview stands behind the board, to one side and raised, looking at the board's
            // centre.
            Vector3 fromBehind = rest - forward * (forFaceAlone + boardDepth * 0.3f)
                + right * aside + Vector3.up * rise;

            ShotSetup setup = _result != null && _shotActive
                ? new ShotSetup(_result.StartPosition, _result.AimHeadingRad)
                : range.GetShotSetup();
            Vector3 start = VectorConversions.ToUnity(setup.StartPosition);
            Vector3 aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            bool inFlight = _shotActive && controller.Ball != null;
            Vector3 ball = inFlight ? controller.Ball.ContactPoint : start;

            // How far along the way to the board the ball has travelled decides how far
            // the view has moved from chasing the ball to the overview of the board.
            float carry = Mathf.Max(1f, Vector3.Dot(rest - start, forward));
            float so = inFlight ? Vector3.Dot(ball - start, forward) / carry : 0f;
            // The blend is 0 until 35 percent of the way and 1 by 85 percent; at rest it is
            // complete while the game settles.
            float settle = !inFlight && range.GameSettling ? 1f
                : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.85f, so));

            // Chasing in flight stands 8 m behind and 4 m above the ball; at address the offsets
            // grow with the board height.
            Vector3 chase = ball - aim * (inFlight ? 8f : Mathf.Max(8f, (float)blast.Board.Layout.Height * 0.55f))
                + Vector3.up * (inFlight ? 4f : Mathf.Max(3.2f, (float)blast.Board.Layout.Height * 0.15f));
            Vector3 ahead = inFlight ? ball + aim * 8f + Vector3.up : Vector3.Lerp(start, boardCentre, 0.55f);
            transform.position = Vector3.Lerp(chase, fromBehind, settle);
            float chaseLens;
            // The chase frames the ball with a point ahead of it, or with the board top at
            // address, opening up to the widest lens.
            Quaternion chaseRotation = FrameBoth(chase, ball + Vector3.up * 0.35f,
                inFlight ? ahead : rest + Vector3.up * (float)blast.Board.Layout.Height,
                null, WidestFlightLens, out chaseLens);
            transform.rotation = Quaternion.Slerp(chaseRotation, Quaternion.LookRotation(boardCentre - fromBehind), settle);
            // The lens blends from the chase lens to 44 degrees as the view settles.
            lens = Mathf.Lerp(chaseLens, lens, settle);
            _camera.fieldOfView = _lens = lens;
            // The kick is cancelled so it does not fight this lens.
            _kick = 0f;
            // Focus holds on the board once the view has nearly settled.
            if (settle > 0.95f)
            {
                Focus?.HoldOn(rest, rest + Vector3.up * (float)blast.Board.Layout.Height, 12f, 12f, 0f, false);
            }
            return true;
        }

        /// <summary>Keeps the ball, and the cup or rest spot, in focus.</summary>
        private void AskForFocus(Vector3 ballPosition, bool landed)
        {
            CameraFocus focus = Focus;
            // Asks for focus only during a shot with a result; other cases leave focus to the
            // focus component.
            if (focus == null || !_shotActive || _result == null) return;

            if (_view == View.Cup)
            {
                focus.HoldOn(_cupCamCup, ballPosition, CupFocusMargin, CupFocusMargin, CupFocusSoftest, false);
            }
            else if ((_view == View.Landing || _view == View.Fairway) && landed)
            {
                Vector3 landingRest = VectorConversions.ToUnity(_result.RestPosition);
                // With a cup or stage, focus holds on it as well as the ball and the rest spot.
                if (_approachCup.HasValue)
                {
                    focus.HoldOn(ballPosition, landingRest, _approachCup.Value,
                        LandingFocusNear, LandingFocusFar, LandingFocusSoftest, false);
                }
                else
                {
                    focus.HoldOn(ballPosition, landingRest,
                        LandingFocusNear, LandingFocusFar, LandingFocusSoftest, false);
                }
            }
        }

        /// <summary>
        /// True only within 12 m of the target and on a green surface.
        /// </summary>
        private bool OnTheGreenByTheHole(Vector3 start)
        {
            Vec3? target = controller.PlayArea.TargetPosition;
            if (target.HasValue && Vector3.Distance(VectorConversions.ToUnity(target.Value), start) < PuttingRange)
            {
                return controller.PlayArea.Ground.Sample(start.x, start.z).Surface == SurfaceType.Green;
            }
            return false;
        }

        /// <summary>
        /// A rotation that holds both the ball and a ground point in frame, widening the
        /// lens when they don't fit.
        /// </summary>
        private Quaternion FrameBoth(Vector3 position, Vector3 ball, Vector3 ground, Quaternion? rest, float lens, out float fieldOfView)
        {
            // Angles are in degrees: rises above the horizontal and compass headings from the
            // camera.
            float ballUp = -PitchDown(position, ball);
            float groundUp = -PitchDown(position, ground);
            float ballHeading = Heading(ball - position);
            float groundHeading = Heading(ground - position);
            bool fromRest = rest.HasValue;
            float ballUpNow = ballUp;
            BallPlayback playback = controller.Ball;
            // Framing from a rest pose raises the ball's rise to the highest it will reach from
            // now on, so the picture makes room before the ball climbs.
            if (fromRest && _highestAhead != null && _highestAhead.Length != 0 && playback != null && playback.IsPlaying)
            {
                // The table is indexed by playback time in 0.1 s steps and clamped to its ends.
                ballUp = Mathf.Max(ballUp, _highestAhead[Mathf.Clamp((int)(playback.PlaybackTime / FlightStep), 0, _highestAhead.Length - 1)]);
            }

            float restUp, restHeading;
            if (fromRest)
            {
                Vector3 euler = rest.Value.eulerAngles;
                // Euler pitch is turned into the range -180 to 180 and negated, so looking up is
                // positive.
                restUp = -Mathf.DeltaAngle(0f, euler.x);
                restHeading = euler.y;
            }
            else
            {
                // Without a rest pose the view rests with the ground a third of the half-height
                // below centre, turned halfway from the ground toward the ball.
                restUp = groundUp + Reach(lens, 1f / 3f);
                restHeading = groundHeading + 0.5f * Mathf.DeltaAngle(groundHeading, ballHeading);
            }

            float lookUp;
            // From a rest pose the lens cannot widen and the ball keeps priority; otherwise it may
            // open to the widest flight lens and the ground keeps priority.
            HoldBoth(ballUp, groundUp, restUp, lens, fromRest ? lens : WidestFlightLens, !fromRest, out lookUp, out fieldOfView);
            // Keeps the ball's current position from slipping past the bottom edge while the view
            // is pulled up for the climb ahead.
            if (fromRest) lookUp = Mathf.Min(lookUp, ballUpNow + ReachDown(fieldOfView));

            float aspect = _camera != null ? _camera.aspect : 16f / 9f;
            // Horizontal reach keeps 15 percent of the width free at each side.
            float across = Reach(Camera.VerticalToHorizontalFieldOfView(fieldOfView, aspect), 1f - 2f * FromTheSides);
            float toBall = Mathf.DeltaAngle(restHeading, ballHeading);
            float toGround = Mathf.DeltaAngle(restHeading, groundHeading);
            // Heading stays near the rest heading while both fit, with the ball kept first from a
            // rest pose and the ground kept first otherwise.
            float heading = restHeading + (fromRest ? Hold(toBall, toGround, 0f, across, across) : Hold(toGround, toBall, 0f, across, across));
            return Quaternion.Euler(-lookUp, heading, 0f);
        }

        /// <summary>
        /// Frames the fairway close-up at a fixed lens: the pitch keeps the ball first, and the
        /// heading stays on the ground point unless the ball would leave the frame sideways.
        /// </summary>
        private Quaternion FrameFairway(Vector3 position, Vector3 ball, Vector3 ground, float lens)
        {
            float ballUp = -PitchDown(position, ball);
            float groundUp = -PitchDown(position, ground);
            float lookUp, heldLens;
            HoldBoth(ballUp, groundUp, groundUp + Reach(lens, 1f / 3f), lens, lens, false, out lookUp, out heldLens);
            float aspect = _camera != null ? _camera.aspect : 16f / 9f;
            float across = Reach(Camera.VerticalToHorizontalFieldOfView(lens, aspect), 1f - 2f * FromTheSides);
            float groundHeading = Heading(ground - position);
            float heading = groundHeading + Hold(Mathf.DeltaAngle(groundHeading, Heading(ball - position)), 0f, 0f, across, across);
            return Quaternion.Euler(-lookUp, heading, 0f);
        }

        /// <summary>
        /// Lens spanning 10 m of height at the ball's distance: 50 m gives about 11.4 degrees,
        /// clamped up to 20.
        /// </summary>
        public static float FairwayFieldOfView(Vector3 camera, Vector3 ball, float widest)
        {
            float distance = Mathf.Max(1f, Vector3.Distance(camera, ball));
            return Mathf.Clamp(2f * Mathf.Atan(FairwayHalfHeight / distance) * Mathf.Rad2Deg,
                Mathf.Min(FairwayTightest, widest), widest);
        }

        /// <summary>
        /// Compass heading in degrees, zero along +z and positive toward +x.
        /// </summary>
        private static float Heading(Vector3 direction)
        {
            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The angle from centre at which a point sits a given share of the half-height away: a 60
        /// degree lens and a third give about 10.9 degrees.
        /// </summary>
        private static float Reach(float lens, float share)
        {
            return Mathf.Atan(share * Mathf.Tan(lens * 0.5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// For a 45 degree lens this is about 16.6 degrees.
        /// </summary>
        public static float ReachUp(float lens)
        {
            return Reach(lens, 1f - 2f * BallFromTop);
        }

        /// <summary>
        /// For a 45 degree lens this is about 14.8 degrees.
        /// </summary>
        public static float ReachDown(float lens)
        {
            return Reach(lens, 1f - 2f * GroundFromBottom);
        }

        /// <summary>
        /// The angle closest to <paramref name="rest"/> that keeps both angles within
        /// <paramref name="high"/> above and <paramref name="low"/> below it; when both
        /// can't fit, the first one is kept.
        /// </summary>
        public static float Hold(float first, float second, float rest, float high, float low)
        {
            float upper = Mathf.Max(first, second);
            float lower = Mathf.Min(first, second);
            // When both fit, the rest angle is clamped into the range that keeps both inside.
            if (upper - lower <= high + low)
            {
                return Mathf.Clamp(rest, upper - high, lower + low);
            }
            // Otherwise the first is pinned at the far edge: first 10, second -30, high 15 and low
            // 14 give -5, putting the first at the top edge.
            return first >= second ? first - high : first + low;
        }

        /// <summary>
        /// Fits the ball and ground rises into the frame, widening the lens only as far as needed,
        /// then picks the pitch with Hold.
        /// </summary>
        public static void HoldBoth(float ballUp, float groundUp, float restUp, float lens, float widest, bool keepTheGround, out float lookUp, out float fieldOfView)
        {
            fieldOfView = lens;
            float spread = Mathf.Abs(ballUp - groundUp);
            // The lens widens only when the spread does not fit and a wider lens is allowed.
            if (spread > ReachUp(lens) + ReachDown(lens) && widest > lens)
            {
                float narrow = lens;
                float wide = widest;
                // Fourteen halvings find the narrowest lens that fits, to within about a
                // thousandth of a degree for a 15 degree range; a spread beyond the widest lens
                // takes the widest.
                if (spread < ReachUp(widest) + ReachDown(widest))
                {
                    for (int i = 0; i < 14; i++)
                    {
                        float middle = 0.5f * (narrow + wide);
                        if (spread <= ReachUp(middle) + ReachDown(middle)) wide = middle;
                        else narrow = middle;
                    }
                }
                fieldOfView = wide;
            }
            float up = ReachUp(fieldOfView);
            float down = ReachDown(fieldOfView);
            // The angle kept first, when both can't fit, is the ground when keepTheGround is set
            // and the ball otherwise.
            lookUp = keepTheGround ? Hold(groundUp, ballUp, restUp, up, down) : Hold(ballUp, groundUp, restUp, up, down);
        }

        /// <summary>
        /// With a cup, the lens is the widest angle between the ball, the cup and the flag top plus
        /// 7 degrees spare on each side; without, it spans 6.8 m of height at the ball's distance;
        /// both clamp to 17 degrees and the widest.
        /// </summary>
        public static float LandingFieldOfView(Vector3 camera, Vector3 ball, Vector3? cup, float widest)
        {
            float lens;
            if (cup.HasValue)
            {
                Vector3 toCup = cup.Value - camera;
                Vector3 toFlag = cup.Value + Vector3.up * FlagTop - camera;
                Vector3 toBall = ball - camera;
                lens = Mathf.Max(Vector3.Angle(toBall, toCup), Mathf.Max(Vector3.Angle(toBall, toFlag), Vector3.Angle(toCup, toFlag)))
                    + 2f * ApproachSpare;
            }
            else
            {
                float distance = Mathf.Max(1f, Vector3.Distance(camera, ball));
                lens = 2f * Mathf.Atan(RestHalfHeight / distance) * Mathf.Rad2Deg;
            }
            return Mathf.Clamp(lens, Mathf.Min(TightestFieldOfView, widest), widest);
        }

        /// <summary>
        /// The landing is by the green when the rest is within 32 m of the cup, flat, and the start
        /// is farther than that.
        /// </summary>
        public static bool ByTheGreen(Vector3 start, Vector3 rest, Vector3 cup)
        {
            return Flat(rest - cup).magnitude <= ApproachRange && Flat(start - cup).magnitude > ApproachRange;
        }

        /// <summary>
        /// Like ByTheGreen, except the start only has to be beyond putting range.
        /// </summary>
        public static bool FollowsAChip(Vector3 start, Vector3 rest, Vector3 cup)
        {
            return Flat(rest - cup).magnitude <= ApproachRange && Flat(start - cup).magnitude > PuttingRange;
        }

        public static bool CutsToTheLandingArea(double carry, float shortestCarry, bool watchedWhereItLands)
        {
            return watchedWhereItLands && carry >= shortestCarry;
        }

        /// <summary>
        /// Works out the behind-the-ball camera spot and look point for a start and aim, with a
        /// separate putting view on the green near the hole.
        /// </summary>
        private void ComputeTeeView(Vector3 start, Vector3 aim, bool trackBall, Vector3 ballPosition, out Vector3 position, out Vector3 lookTarget)
        {
            Vec3? target = controller.PlayArea.TargetPosition;
            // With no target the distance counts as endless, so the full tee distance and height
            // are used.
            float toTarget = target.HasValue ? Vector3.Distance(VectorConversions.ToUnity(target.Value), start) : float.MaxValue;

            // On the green near the hole: a putting view that keeps the flag in frame.
            if (target.HasValue && toTarget < PuttingRange
                && controller.PlayArea.Ground.Sample(start.x, start.z).Surface == SurfaceType.Green)
            {
                Vector3 cup = VectorConversions.ToUnity(target.Value);
                Vector3 look = cup + Vector3.up * 0.75f;
                Vector3 flagTop = cup + Vector3.up * FlagTop;
                Vector3 ball = start + Vector3.up * 0.021335f;
                // Stands back 3.8 m plus 0.12 m per metre to the hole, at most 5.5 m; 10 m to the
                // hole gives 5 m.
                float back = Mathf.Clamp(3.8f + 0.12f * toTarget, 3.8f, 5.5f);
                position = PuttingPosition(start, aim, back);
                // Steps back up to eight more times by 0.25 m while the flag does not fit.
                for (int i = 0; i < 8 && !FlagInFrame(position, look, flagTop, ball); i++)
                {
                    back += 0.25f;
                    position = PuttingPosition(start, aim, back);
                }
                position = ClearOfTrunks(start, aim, position);
                lookTarget = trackBall && IsBallAirborneOrAway(ballPosition, start) ? ballPosition : look;
                return;
            }

            // A start 20 m from the target with a 40 m range gives 0.5: with the defaults about
            // 5.1 m back and 1.8 m up.
            float near = Mathf.Clamp01(toTarget / shortShotRange);
            float distance = Mathf.Lerp(teeDistance * 0.45f, teeDistance, near);
            float height = Mathf.Lerp(teeHeight * 0.6f, teeHeight, near);
            position = ClearOfTrunks(start, aim, start - aim * distance + Vector3.up * height);
            if (trackBall && IsBallAirborneOrAway(ballPosition, start))
            {
                lookTarget = ballPosition;
                return;
            }
            // A short shot looks 60 percent of the way to the target, 0.3 m up.
            if (target.HasValue && toTarget < shortShotRange)
            {
                lookTarget = Vector3.Lerp(start, VectorConversions.ToUnity(target.Value), 0.6f) + Vector3.up * 0.3f;
                return;
            }
            // Otherwise looks 70 m down the aim line, 5 m above the ground there.
            lookTarget = start + aim * teeLookAhead;
            lookTarget.y = GroundHeight(lookTarget) + teeLookHeight;
        }

        /// <summary>
        /// Steps the camera sideways when a tree trunk or a building stands between it
        /// and the ball.
        /// </summary>
        private Vector3 ClearOfTrunks(Vector3 ball, Vector3 aim, Vector3 position)
        {
            TreeField trees = Crowns();
            Vec3 seen = new Vec3(ball.x, ball.y + 0.021335, ball.z);
            Vector3 seenAt = VectorConversions.ToUnity(seen);

            // Hidden when a trunk stands between camera and ball, or a building is near the camera
            // or on the line.
            bool Hidden(Vector3 camera)
            {
                return (trees != null && trees.TrunkBetween(VectorConversions.ToVec3(camera), seen, TrunkClearance))
                    || BuiltInTheWay(camera, seenAt);
            }

            if (!Hidden(position))
            {
                // A clear view resets the remembered step.
                _trunkStep = 0f;
                return position;
            }

            Vector3 right = new Vector3(aim.z, 0f, -aim.x).normalized;
            // The previous step is reused while it still clears.
            if (_trunkStep != 0f && !Hidden(Stepped(position, right, _trunkStep)))
            {
                return Stepped(position, right, _trunkStep);
            }
            // Tries +0.8, -0.8, +1.6, -1.6 and so on up to 4.2 m; with none clear the original
            // position is returned.
            for (int i = 0; i < TrunkSteps.Length * 2; i++)
            {
                float step = TrunkSteps[i / 2] * (i % 2 == 0 ? 1f : -1f);
                Vector3 stepped = Stepped(position, right, step);
                if (!Hidden(stepped))
                {
                    _trunkStep = step;
                    return stepped;
                }
            }
            return position;
        }

        /// <summary>
        /// True when an obstacle collider lies within 1.5 m of the camera or anywhere along the
        /// line to the target.
        /// </summary>
        private static bool BuiltInTheWay(Vector3 camera, Vector3 target)
        {
            int near = UnityEngine.Physics.OverlapSphereNonAlloc(camera, BuiltClearance, s_builtNear,
                UnityEngine.Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < near; i++)
            {
                if (Built(s_builtNear[i])) return true;
            }

            Vector3 span = target - camera;
            float length = span.magnitude;
            if (length < 0.01f) return false;

            int hits = UnityEngine.Physics.RaycastNonAlloc(camera, span / length, s_builtHits, length,
                UnityEngine.Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (Built(s_builtHits[i].collider)) return true;
            }
            return false;
        }

        /// <summary>
        /// A collider counts as built when it carries BallObstacle.
        /// </summary>
        private static bool Built(Collider collider)
        {
            return collider != null && collider.GetComponent<BallObstacle>() != null;
        }

        /// <summary>
        /// A stepped position is raised to at least the minimum height above the ground there.
        /// </summary>
        private Vector3 Stepped(Vector3 position, Vector3 right, float step)
        {
            Vector3 stepped = position + right * step;
            stepped.y = Mathf.Max(stepped.y, GroundHeight(stepped) + minHeightAboveGround);
            return stepped;
        }

        private Vector3 PuttingPosition(Vector3 start, Vector3 aim, float back)
        {
            Vector3 position = start - aim * back + Vector3.up * PuttingHeight;
            position.y = Mathf.Max(position.y, GroundHeight(position) + minHeightAboveGround);
            return position;
        }

        /// <summary>
        /// The lower of the look point and the ball, after the ball's allowance, must sit within
        /// half the tee lens less 2 degrees of the flag top: 20.5 degrees for a 45 degree lens.
        /// </summary>
        private bool FlagInFrame(Vector3 position, Vector3 lookTarget, Vector3 flagTop, Vector3 ball)
        {
            return Mathf.Max(PitchDown(position, lookTarget), PitchDown(position, ball) - maxBallAngleBelowCenter)
                - PitchDown(position, flagTop) <= teeFieldOfView * 0.5f - 2f;
        }

        /// <summary>
        /// Degrees below the horizontal; negative when the target is above.
        /// </summary>
        private static float PitchDown(Vector3 from, Vector3 to)
        {
            Vector3 span = to - from;
            return Mathf.Atan2(-span.y, new Vector2(span.x, span.z).magnitude) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Only a holed-out hole with a target gives a cup.
        /// </summary>
        private bool HoledOutCup(out Vector3 cup)
        {
            cup = default(Vector3);
            HoleController hole = controller != null ? controller.PlayArea as HoleController : null;
            if (hole == null || !hole.IsHoledOut) return false;

            Vec3? target = hole.TargetPosition;
            if (!target.HasValue) return false;
            cup = VectorConversions.ToUnity(target.Value);
            return true;
        }

        /// <summary>
        /// Starts 9 m behind and 4.5 m to the right of the cup along the last aim, 1.5 m up, then
        /// turns about the cup by the given degrees.
        /// </summary>
        private Vector3 OrbitPosition(Vector3 cup, float degrees)
        {
            Vector3 forward = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(_lastAimHeading));
            Vector3 right = VectorConversions.ToUnity(LaunchVectors.HeadingToRight(_lastAimHeading));
            Vector3 position = cup + Quaternion.Euler(0f, degrees, 0f) * (-forward * 9f + right * 4.5f)
                + Vector3.up * HoleOutHeight;
            // Raised to clear the ground and to see the cup over the ground between.
            position.y = Mathf.Max(position.y,
                Mathf.Max(GroundHeight(position) + minHeightAboveGround, SightOverGround(position, cup)));
            return position;
        }

        private float SightOverGround(Vector3 position, Vector3 cup)
        {
            return SightOverGround(position, cup.y + 0.3f, cup, 0.15f);
        }

        /// <summary>
        /// The lowest height at the position from which the line down to
        /// <paramref name="foot"/> over the cup clears the ground in between by the margin.
        /// </summary>
        private float SightOverGround(Vector3 position, float foot, Vector3 cup, float margin)
        {
            float lowest = float.MinValue;
            // For each eighth f toward the cup, a line meeting foot at the cup passes over the
            // ground there when the start height is at least (over - foot·f)/(1-f); at f = 0.5
            // with over 2 and foot 1 that is 3 m.
            for (int i = 1; i < 8; i++)
            {
                float fraction = i / 8f;
                float over = GroundHeight(Vector3.Lerp(position, cup, fraction)) + margin;
                lowest = Mathf.Max(lowest, (over - foot * fraction) / (1f - fraction));
            }
            return lowest;
        }

        /// <summary>
        /// A clear orbit spot is away from the gallery and outside tree crowns at camera height and
        /// 2 m above.
        /// </summary>
        private bool OrbitClear(Vector3 cup, float degrees)
        {
            Vector3 position = OrbitPosition(cup, degrees);
            if (CourseGallery.Crowds(position, GalleryClearance)) return false;

            TreeField trees = Crowns();
            if (trees == null) return true;
            return !trees.IsInsideCrown(VectorConversions.ToVec3(position), OrbitCrownMargin)
                && !trees.IsInsideCrown(VectorConversions.ToVec3(position + Vector3.up * OrbitHeadroom), OrbitCrownMargin);
        }

        /// <summary>
        /// Tries 0, +20, -20, +40 and so on out to 180 and -180 degrees; with none clear it uses 0.
        /// </summary>
        private float FirstClearOrbitAngle(Vector3 cup)
        {
            for (int i = 0; i <= 18; i++)
            {
                float degrees = (i % 2 == 1 ? 1f : -1f) * 20f * ((i + 1) / 2);
                if (OrbitClear(cup, degrees)) return degrees;
            }
            return 0f;
        }

        /// <summary>
        /// Turns 4 degrees per second, wrapping at 360, and holds still while the next angle is
        /// blocked.
        /// </summary>
        private void AdvanceOrbit(float deltaTime)
        {
            Vector3 cup;
            if (!HoledOutCup(out cup)) return;

            float next = Mathf.Repeat(_orbitDeg + OrbitDegreesPerSecond * deltaTime, 360f);
            if (OrbitClear(cup, next)) _orbitDeg = next;
        }

        /// <summary>
        /// The tree field on its own or inside a composite field; null when there is none.
        /// </summary>
        private TreeField Crowns()
        {
            IObstacleField obstacles = controller.PlayArea.Obstacles;
            CompositeObstacleField composite = obstacles as CompositeObstacleField;
            if (composite == null) return obstacles as TreeField;
            return composite.Find<TreeField>();
        }

        /// <summary>
        /// The camera's view at address, as the tee view would frame it.
        /// </summary>
        public void GetAddressView(out Vector3 position, out Quaternion rotation, out float fieldOfView)
        {
            ShotSetup setup = controller.PlayArea.GetShotSetup();
            Vector3 start = VectorConversions.ToUnity(setup.StartPosition);
            Vector3 aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));

            Vector3 look;
            ComputeTeeView(start, aim, false, start, out position, out look);
            position.y = Mathf.Max(position.y, GroundHeight(position) + minHeightAboveGround);

            Vector3 ballPosition = controller.Ball != null ? controller.Ball.Center : start;
            // Applies the same ball-in-frame tilt as the live tee view at address.
            rotation = KeepBallInFrame(Quaternion.LookRotation((look - position).normalized, Vector3.up), position, ballPosition);
            fieldOfView = teeFieldOfView;
        }

        /// <summary>
        /// Tilts the view down so the ball is no more than maxBallAngleBelowCenter below
        /// the middle of the picture. A view already looking down far enough is left as it is.
        /// </summary>
        private Quaternion KeepBallInFrame(Quaternion rotation, Vector3 cameraPosition, Vector3 ballPosition)
        {
            Vector3 toBall = ballPosition - cameraPosition;
            float bearing = new Vector2(toBall.x, toBall.z).magnitude;
            if (bearing < 0.01f) return rotation;

            float depression = Mathf.Atan2(-toBall.y, bearing) * Mathf.Rad2Deg;
            Vector3 euler = rotation.eulerAngles;
            float pitch = Mathf.DeltaAngle(0f, euler.x);
            float pitchDown = depression - maxBallAngleBelowCenter;
            // Unity pitch is positive looking down; a view already pitched down enough is kept.
            if (pitch >= pitchDown)
            {
                return rotation;
            }

            // A ball 20 degrees below the horizontal with a 13.5 degree limit needs a pitch of 6.5
            // degrees, and the roll is dropped.
            return Quaternion.Euler(pitchDown, euler.y, 0f);
        }

        /// <summary>
        /// Reads the play area's ground height under a point; the camera's own height is ignored.
        /// </summary>
        private float GroundHeight(Vector3 position)
        {
            return (float)controller.PlayArea.Ground.Sample(position.x, position.z).Height;
        }

        /// <summary>
        /// True once the ball is more than 3 m from its start.
        /// </summary>
        private static bool IsBallAirborneOrAway(Vector3 ballPosition, Vector3 start)
        {
            return (ballPosition - start).sqrMagnitude > 9f;
        }

        /// <summary>
        /// Works out where the Landing view's static vantage point goes, off to one side
        /// of where the ball finishes, clear of trees, spectators and buildings.
        /// </summary>
        private Vector3 ComputeLandingPosition(ShotResult result)
        {
            Vector3 start = VectorConversions.ToUnity(result.StartPosition);
            Vector3 aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(result.AimHeadingRad));
            Vector3 right = VectorConversions.ToUnity(LaunchVectors.HeadingToRight(result.AimHeadingRad));
            Vector3 carry = VectorConversions.ToUnity(result.CarryPosition);
            Vector3 rest = VectorConversions.ToUnity(result.RestPosition);

            // Anchor the view on whichever reached further down the line - the carry or
            // the rest position.
            Vector3 anchor = Vector3.Dot(rest - start, aim) > Vector3.Dot(carry - start, aim) ? rest : carry;
            _approachCup = null;
            _stageRadius = 0f;
            if (controller.PlayArea is HoleController && controller.PlayArea.TargetPosition.HasValue)
            {
                Vector3 cup = VectorConversions.ToUnity(controller.PlayArea.TargetPosition.Value);
                // A shot finishing by the green also moves the anchor to the cup when the cup lies
                // further down the line.
                if (ByTheGreen(start, rest, cup))
                {
                    _approachCup = cup;
                    if (Vector3.Dot(cup - start, aim) > Vector3.Dot(anchor - start, aim)) anchor = cup;
                }
            }

            // A shot that reaches the stage is watched from the stage's view.
            DrivingRange range = controller.PlayArea as DrivingRange;
            if (range != null && range.Stage.HasValue)
            {
                InflatableStage platform = range.Stage.Value;
                if (Flat(carry - platform.Center).magnitude <= platform.Radius + StageReach
                    || Flat(rest - platform.Center).magnitude <= platform.Radius + StageReach)
                {
                    // A stage's own vantage point is preferred; otherwise one is worked out, and
                    // when none is found the ordinary landing spot below is used.
                    Vector3? stage = platform.ViewFrom.HasValue ? platform.ViewFrom : StagePosition(range, platform, start, result.TotalOffline);
                    if (stage.HasValue)
                    {
                        _approachCup = platform.Center;
                        _stageRadius = platform.Radius;
                        return stage.Value;
                    }
                }
            }

            // Stands on the side opposite the offline direction first.
            float side = result.TotalOffline >= 0.0 ? -landingSide : landingSide;
            TreeField trees = Crowns();

            // The first candidate that is clear is chosen.
            Vector3[] offsets =
            {
                aim * landingBeyond + right * side,
                aim * landingBeyond - right * side,
                aim * (landingBeyond * 0.45f) + right * (side * 2.2f),
                aim * (landingBeyond * 0.45f) - right * (side * 2.2f),
                -aim * landingBeyond + right * side,
                -aim * (landingBeyond * 0.5f),
            };
            // When no candidate is clear, the loop leaves the last candidate in place.
            Vector3 position = anchor + offsets[0];
            bool clear = false;
            foreach (Vector3 offset in offsets)
            {
                position = anchor + offset;
                position.y = (float)controller.PlayArea.Ground.Sample(position.x, position.z).Height + landingHeight;

                if (trees != null && trees.IsInsideCrown(VectorConversions.ToVec3(position), CrownClearance)) continue;
                if (CourseGallery.Crowds(position, GalleryClearance)) continue;
                // The line to just above the rest spot must also be free of buildings.
                if (BuiltInTheWay(position, rest + Vector3.up * 0.3f)) continue;

                clear = true;
                break;
            }

            if (!clear)
            {
                // Lifted over the roofs when no candidate is clear.
                Vector3 high = anchor + offsets[0];
                high.y = (float)controller.PlayArea.Ground.Sample(high.x, high.z).Height + landingHeight
                    + OverTheRoofs;
                // Lifted over the roofs only when that height clears the line to the rest spot.
                if (!BuiltInTheWay(high, rest + Vector3.up * 0.3f)) position = high;
            }

            if (_approachCup.HasValue)
            {
                // Lifts just enough to see the cup and the rest position over the ground between.
                float over = Mathf.Max(SightOverGround(position, _approachCup.Value),
                    SightOverGround(position, rest.y + 0.1f, rest, 0.15f));
                // Raised enough to see the cup and the rest spot over the ground, but by at most 6
                // m.
                position.y = Mathf.Min(Mathf.Max(position.y, over), position.y + 6f);
            }

            return position;
        }

        /// <summary>
        /// Finds a side-on spot that frames the stage within the landing lens, looking down on it,
        /// outside tree crowns and away from other target greens.
        /// </summary>
        private Vector3? StagePosition(DrivingRange range, InflatableStage stage, Vector3 start, double offline)
        {
            Vector3 toBall = Flat(stage.Center - start);
            if (toBall.sqrMagnitude < 1f) return null;
            toBall.Normalize();

            Vector3 lateral = new Vector3(toBall.z, 0f, -toBall.x);
            float aspect = _camera != null && _camera.aspect > 0.1f ? _camera.aspect : 16f / 9f;
            // Horizontal half-angle of the landing lens, in radians, reduced to 75 percent.
            float halfFov = Mathf.Atan(Mathf.Tan(landingFieldOfView * 0.5f * Mathf.Deg2Rad) * aspect) * StageFill;
            float distance = (stage.Radius + StageRoom) / Mathf.Tan(halfFov);
            // Height makes the view look down on the stage at 22 degrees.
            float height = distance * Mathf.Tan(StageLookDown * Mathf.Deg2Rad);
            TreeField trees = Crowns();
            float side = offline >= 0.0 ? -1f : 1f;
            foreach (float sideOf in new[] { side, -side })
            {
                // Stands sideways from the stage centre, shifted back toward the start by a
                // quarter of the radius.
                Vector3 candidate = stage.Center - toBall * (stage.Radius * StageShort) + lateral * (sideOf * distance);
                candidate.y = (float)controller.PlayArea.Ground.Sample(candidate.x, candidate.z).Height + height;
                if (trees != null && trees.IsInsideCrown(VectorConversions.ToVec3(candidate), CrownClearance)) continue;

                // Not inside the area of another target green.
                bool inTheGame = false;
                foreach (DrivingRange.TargetGreen other in range.TargetGreens)
                {
                    float offLimits = (float)InflatableScoring.Radius(other.radius) + 4f;
                    // The stage's own green, whose centre is within 1 m of the stage centre, is
                    // not counted as another.
                    if (Flat(other.center - stage.Center).sqrMagnitude <= 1f) continue;
                    if (Flat(candidate - other.center).magnitude < offLimits) inTheGame = true;
                }
                if (inTheGame) continue;

                return candidate;
            }
            return null;
        }
    }
}
