using LannoRex.Core;
using LannoRex.Physics;
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Turns the camera away from the ball to look where the shot is going: over the
    /// landing area, at the green, or across a putt, with distance tags laid along the
    /// aim line. The same key, or the HUD chip, turns it back to the address view.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class TargetView : MonoBehaviour
    {
        /// <summary>How far above the landing spot you stand when the shot carries the fairway.</summary>
        const float OverLanding = 18f;
        /// <summary>Higher for the longer carry.</summary>
        const float OverLandingPerMeter = .08f;
        const float LowestOverLanding = 25f;
        /// <summary>The highest you stand over the landing spot.</summary>
        const float HighestOverLanding = 40f;

        const float BackPerHeight = 1.3f;
        const float LookBeyond = 22f;
        /// <summary>The lens the view settles to.</summary>
        const float Lens = 50f;

        const float GreenReach = 25f;
        const float GreenBack = 30f;
        const float GreenHeight = 16f;
        const float PuttBack = 4f;
        const float PuttBackPerMeter = .15f;
        const float PuttHeight = 1.6f;
        const float PuttHeightPerMeter = .12f;
        /// <summary>Side by side rather than behind, so a ball you are about to putt with is not between you and everything else.</summary>
        const float PuttSide = .8f;
        const float PuttClearance = .8f;

        /// <summary>How close a gallery has to come to the putting view before the view stands above it.</summary>
        const float GalleryReach = 1.5f;
        const float OverTheGallery = 3.2f;

        const float QuickestLens = 7f;

        const float LookAhead = 60f;
        const float Clearance = 2f;
        /// <summary>How high over the ground a distance tag is pinned.</summary>
        const float TagHeight = 2.2f;
        /// <summary>The space kept between tags stacked to stay clear of each other.</summary>
        const float TagGap = 4f;

        const float FadeSeconds = .32f;
        const string FadeClass = "screen-fade--black";

        const string ChipName = "target-view-toggle";

        /// <summary>Marks the button while the view is unavailable.</summary>
        const string ChipAbsentClass = "chip-button--absent";
        /// <summary>The state the button raises while the view is up.</summary>
        const string ChipOnClass = "chip-button--on";
        enum Stage { Off, Going, Up, Returning }

        ShotController _controller;
        ShotCameraDirector _director;
        CameraFocus _focus;
        Camera _camera;

        Stage _stage;
        Vector3 _position, _look;
        float _lens;
        Vector3 _fromPosition;
        Quaternion _fromRotation;
        bool _cut;
        Vector3 _wantPosition, _wantLook;
        Vector3 _headedPosition, _headedLook;
        Vector3 _positionVelocity, _lookVelocity;
        float _glide, _glideSeconds;
        /// <summary>0..1 along the way to where the view stands.</summary>
        float _progress, _rate;
        bool _stopping;
        Stage _then;
        int _returnedAtFrame;

        /// <summary>The plan, while it still fits: the aim heading it was measured from, and the club and unit it was worded for.</summary>
        double _plannedHeading = double.NaN;

        /// <summary>Whose shot the line there was measured for.</summary>
        int _plannedPlayer = -1;

        /// <summary>Where the ball sat when the view opened, so Update can see it has moved.</summary>
        Vector3 _ball;
        Club _plannedClub;
        DistanceUnit _plannedUnit;

        VisualElement _hudRoot;
        VisualElement _card;
        VisualElement _fade;
        Label _pinTag;
        int _tagCount;
        bool _hudLookedUp;
        Button _chip;
        bool _chipAbsent;
        bool _chipOn;
        float _nextHudLook;
        bool _noFooter;

        readonly Label[] _tags = new Label[5];
        readonly Vector3[] _tagPlaces = new Vector3[5];
        readonly bool[] _tagShown = new bool[5];
        /// <summary>The tags' boxes, and the pin tag's, while they are being kept apart.</summary>
        readonly Rect[] _tagBoxes = new Rect[6];

        public bool IsUp => _stage != Stage.Off;
        public Subject Of => _subject;
        public void Watch(ShotController controller)
        {
            Unsubscribe();
            _controller = controller;
            // Subscribing only while enabled keeps OnEnable and OnDisable balanced with the
            // handlers added here.
            if (isActiveAndEnabled) Subscribe();
        }

        /// <summary>
        /// Whether the view can be entered now: a playable hole, a ball at rest that is
        /// the player's to hit, and a follow camera that is not already set aside.
        /// </summary>
        public bool CanEnter
        {
            get
            {
                if (_stage != Stage.Off
                    || GameInput.GameplayKeysBlocked || RoundWatch.IsSelected
                    || HoleOutMoment.Busy) return false;
                if (_controller == null || !(_controller.PlayArea is HoleController hole)
                    || !hole.CanPlay || _director == null) return false;
                if (!BallWaits(_controller.IsBallMoving, _controller.IsReplaying,
                    _director.IsWatchingShot, ComputerTurns.IsComputersTurn(_controller.App, hole))) return false;
                return _director.isActiveAndEnabled && !_director.Suspended;
            }
        }

        HoleController? Hole => _controller == null ? null : _controller.PlayArea as HoleController;

        /// <summary>
        /// The focus component is fetched once and then cached.
        /// </summary>
        CameraFocus Focus => _focus != null ? _focus : (_focus = GetComponent<CameraFocus>());

        /// <summary>
        /// Whether the ball is waiting to be hit: not in flight, not being replayed,
        /// not still being watched after the last shot, and not the computer's to play.
        /// </summary>
        public static bool BallWaits(bool ballMoving, bool replaying, bool watchingLastShot, bool computersTurn)
        {
            return !ballMoving && !replaying && !watchingLastShot && !computersTurn;
        }
        void Awake()
        {
            _camera = GetComponent<Camera>();
            _director = GetComponent<ShotCameraDirector>();
        }

        void OnEnable() => Subscribe();

        void Start() => FindHud();

        void OnDisable()
        {
            Unsubscribe();
            // The view is dropped at once, and the director resumed, when the component is
            // disabled.
            if (IsUp) EndNow();    // a screen change carries the button away with it
        }
        void Subscribe()
        {
            if (_controller == null) return;
            _controller.ShotStarted += HandleShot;
            _controller.ReplayStarted += HandleShot;
        }

        void Unsubscribe()
        {
            if (_controller == null) return;
            _controller.ShotStarted -= HandleShot;
            _controller.ReplayStarted -= HandleShot;
        }

        void HandleShot(Shot shot, ShotResult result)
        {
            // A shot or replay starting ends the view immediately, without a glide.
            if (IsUp) EndNow();    // the camera is coming back for it
        }

        void Update()
        {
            KeepChip();
            ShowChip();
            if (_stage == Stage.Off)
            {
                if (GameControls.Pressed(GameAction.TargetView) && CanEnter) Enter();
                return;
            }
            // The director must still be suspended. If anything else has resumed it or a cinematic
            // has started, the view releases its state without touching the director.
            if (GameInput.CinematicActive || _director == null || !_director.Suspended)
            {
                LetGo(); return;
            }

            var hole = Hole;
            // The hole can no longer be played from where the view opened, or the ball has moved.
            if (GameInput.CurtainClosed || hole == null || !hole.CanPlay
                || _controller.IsBallMoving || _controller.IsReplaying
                || Flat(VectorConversions.ToUnity(hole.GetShotSetup().StartPosition) - _ball).sqrMagnitude > .09f)
            { EndNow(); return; }

            // Begin records its frame, so LookingAhead is cleared only from a later frame of the
            // return, never in the frame it was set.
            if (_stage == Stage.Returning && GameInput.LookingAhead && Time.frameCount > _returnedAtFrame)
                GameInput.LookingAhead = false;

            if (GameInput.TextEntryActive || GameInput.MenuOpen) return;
            if (GameControls.Pressed(GameAction.TargetView)) { Toggle(); return; }
            if (GameControls.Pressed(GameAction.Back) && _stage != Stage.Returning)
                Return();
        }

        /// <summary>The one press of V: look, or back where you came from.</summary>
        public void Toggle()
        {
            switch (_stage)
            {
                case Stage.Off:
                    Enter();
                    return;
                case Stage.Going:
                case Stage.Up:
                    // While a turn-round is pending, a second press cancels it and the glide
                    // carries on toward where it was going.
                    if (_stopping) { _stopping = false; return; }   // the press that was not wanted after all
                    Return();
                    return;
                default:
                    // Same as above: a press during a pending turn-round on the way back cancels
                    // it instead of reversing again.
                    if (_stopping) { _stopping = false; return; }   // the press that was not wanted after all
                    // On the way back: head out again, straight there after a cut.
                    if (_cut) Begin(Stage.Going);
                    else TurnRound(Stage.Going);
                    return;
            }
        }

        /// <summary>Up: swing around to look up the fairway.</summary>
        public void Enter()
        {
            if (!CanEnter) return;

            _director.Suspended = true;
            _position = transform.position;
            _look = _position + transform.forward * LookAhead;
            _lens = _camera.fieldOfView;

            // Enter runs only after CanEnter passed, which requires the play area to be a
            // HoleController, so Hole is not null here.
            var setup = Hole!.GetShotSetup();
            _ball = VectorConversions.ToUnity(setup.StartPosition);

            // NaN never compares equal, so PlanChanged reports a change until Plan has run at
            // least once for this opening.
            _plannedHeading = double.NaN;    // so the first look plans whatever is in hand now
            FindHud();
            // A screen change destroys the pin tag along with the HUD, so one that is no
            // longer on a live panel is looked up again.
            if (_hudRoot != null && (_pinTag == null || _pinTag.panel == null))
                _pinTag = _hudRoot.Q<Label>("pin-tag");
            Plan();

            _headedPosition = _wantPosition;
            _headedLook = _wantLook;
            _positionVelocity = _lookVelocity = Vector3.zero;

            ShowHud(true);
            Begin(Stage.Going);
        }

        /// <summary>V again, or Escape: back the way it came.</summary>
        public void Return()
        {
            // A cut on the way out has not moved the camera before the fade has covered the
            // screen, so handing back at once loses nothing.
            if (_stage == Stage.Going && _cut && _glide < FadeSeconds) { EndNow(); return; }
            if (_stage == Stage.Up || (_stage == Stage.Going && _cut)) Begin(Stage.Returning);
            else if (_stage == Stage.Going) TurnRound(Stage.Returning);
        }

        /// <summary>Hand the camera back where it turned away without glancing up.</summary>
        public void EndNow()
        {
            if (!IsUp) return;
            LetGo();
            if (_director != null) _director.Suspended = false;
        }

        void LetGo()
        {
            _stage = Stage.Off;
            _stopping = false;
            GameInput.LookingAhead = false;
            SetFade(false);
            ShowHud(false);
        }

        /// <summary>Slow to a stop where the turn is, and only then go back.</summary>
        void TurnRound(Stage then) { _stopping = true; _then = then; }

        void Begin(Stage stage)
        {
            _stage = stage;
            _fromPosition = _position;
            _fromRotation = transform.rotation;
            _glide = 0;
            _progress = 0;
            _stopping = false;
            GameInput.LookingAhead = true;
            // This frame number lets Update tell that a return has moved past its first frame.
            _returnedAtFrame = Time.frameCount;

            // A turn too wide to glide through goes with a hard cut behind a fade instead.
            var toPosition = _headedPosition;
            var toLook = _headedLook;
            if (stage == Stage.Returning) AddressView(out toPosition, out toLook, out _);
            var turn = TurnTo(_fromRotation, toPosition, toLook);
            // Wide turns cut behind black and get no turn-based lengthening, since the camera
            // jumps rather than glides.
            _cut = turn > WidestGlideTurn;
            // A cut passes 0 for the turn, so its duration depends on distance alone.
            _glideSeconds = GlideSeconds(Vector3.Distance(_fromPosition, toPosition),
                _cut ? 0 : turn);
            // The rate is the inverse of the duration, floored at 0.1 s so that a zero duration
            // cannot make the rate infinite.
            _rate = 1f / Mathf.Max(.1f, _glideSeconds);

            SetFade(_cut);
        }

        /// <summary>Whether looking there is a turn too wide to glide through.</summary>
        public static bool TurnsTooFar(Quaternion from, Vector3 toPosition, Vector3 toLook)
            => TurnTo(from, toPosition, toLook) > WidestGlideTurn;

        /// <summary>How far facing a bearing from a turned direction is, in degrees.</summary>
        public static float TurnTo(Quaternion from, Vector3 toPosition, Vector3 toLook)
        {
            var direction = toLook - toPosition;
            // Points that coincide, or nearly so, count as no turn at all, which avoids
            // LookRotation on a zero vector.
            return direction.sqrMagnitude > 1e-6f ? Quaternion.Angle(from, Quaternion.LookRotation(direction.normalized, Vector3.up)) : 0;
        }

        /// <summary>Take the view to black, or back.</summary>
        void SetFade(bool black)
        {
            if (black == _faded) return;
            if (_fade == null && _hudRoot != null) _fade = _hudRoot.Q<VisualElement>("screen-fade");
            _faded = black;
            _fade?.EnableInClassList(FadeClass, black);
        }
        void LateUpdate()
        {
            if (_stage == Stage.Off || _controller == null || _controller.PlayArea == null) return;

            if (GameInput.CinematicActive) { LetGo(); return; }

            // The step is capped at 50 ms, so a long hitch moves the glide and the follow
            // smoothing at most one capped step instead of jumping ahead.
            var dt = Mathf.Min(Time.unscaledDeltaTime, .05f);
            // A stale plan is remade before smoothing, so the damped targets below chase the fresh
            // positions in the same frame.
            if (PlanChanged()) Plan();    // a new aim, club, unit or player gets a new look

            // Follow the plan softly, so a change of aim reads as a settling move rather than a jump.
            _headedPosition = Vector3.SmoothDamp(_headedPosition, _wantPosition,
                ref _positionVelocity, FollowSeconds, float.PositiveInfinity, dt);
            _headedLook = Vector3.SmoothDamp(_headedLook, _wantLook,
                ref _lookVelocity, FollowSeconds, float.PositiveInfinity, dt);

            var lens = Lens;
            var rotation = transform.rotation;

            if (_stage == Stage.Up)
            {
                _position = _headedPosition;
                _look = _headedLook;
                rotation = LookingAt(_position, _look, rotation);
            }
            else
            {
                var returning = _stage == Stage.Returning;
                var toPosition = _headedPosition;
                var toLook = _headedLook;
                if (returning) AddressView(out toPosition, out toLook, out lens);

                _glide += dt;
                if (_cut)
                {
                    // Hold still until the fade has covered the screen.
                    if (_glide < FadeSeconds) return;

                    SetFade(false);
                    // Returning: the cut has carried it all the way back to the address.
                    if (returning) { EndNow(); return; }
                    _position = toPosition;
                    _look = toLook;
                    _lens = lens;
                    rotation = LookingAt(_position, _look, rotation);
                    _stage = Stage.Up;
                    Focus?.Cut();
                }
                else
                {
                    StepGlide(ref _progress, ref _rate, 1f / Mathf.Max(.1f, _glideSeconds), _stopping, dt);
                    GlidePose(_fromPosition, _fromRotation, toPosition, toLook, _progress, !returning, out _position, out rotation);
                    _look = toLook;

                    // Never through the ground, whatever the path did.
                    var clearance = Mathf.Min(Clearance,
                        Mathf.Lerp(_fromPosition.y - GroundAt(_fromPosition), toPosition.y - GroundAt(toPosition), _progress));
                    _position.y = Mathf.Max(_position.y, GroundAt(_position) + clearance);

                    // Once braking has brought the rate to zero the turn-round starts. The pose is
                    // written first because Begin reads transform.rotation as the starting
                    // rotation.
                    if (_stopping && _rate <= 0)
                    {
                        transform.SetPositionAndRotation(_position, rotation);
                        // Begin resets the progress to 0, so the new leg starts from wherever the
                        // braking stopped.
                        Begin(_then);
                    }
                    else if (!_stopping && _progress >= 1)
                    {
                        if (returning) { EndNow(); return; }
                        _stage = Stage.Up;
                    }
                }
            }

            // The lens eases at 7 degrees per second at most, even after a cut, so the field of
            // view keeps sliding after the position has jumped.
            _lens = Mathf.MoveTowards(_lens, lens, QuickestLens * dt);
            transform.SetPositionAndRotation(_position, rotation);
            _camera.fieldOfView = _lens;
            PlaceTags();
        }

        static Quaternion LookingAt(Vector3 position, Vector3 look, Quaternion otherwise)
        {
            var direction = look - position;
            // With no usable direction the current rotation is kept instead.
            return direction.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(direction.normalized, Vector3.up) : otherwise;
        }

        /// <summary>Where the follow camera stands at address, and what it looks at.</summary>
        void AddressView(out Vector3 position, out Vector3 look, out float lens)
        {
            _director.GetAddressView(out position, out Quaternion rotation, out lens);
            look = position + rotation * Vector3.forward * LookAhead;
        }

        /// <summary>The aim, club, unit or player changed since the plan was made.</summary>
        bool PlanChanged()
        {
            var hole = Hole;
            if (hole == null) return false;
            var app = _controller.App;
            // Exact equality is used deliberately; a NaN heading always counts as changed.
            return !(hole.GetShotSetup().AimHeadingRad == _plannedHeading
                && _controller.ClubInHand == _plannedClub
                && HudText.UnitsOf(_controller) == _plannedUnit
                && (app != null ? app.ActivePlayerIndex : 0) == _plannedPlayer);
        }
        void Plan()
        {
            var hole = Hole;
            if (hole == null) return;
            var app = _controller.App;

            var setup = hole.GetShotSetup();
            var club = _controller.ClubInHand;
            var unit = HudText.UnitsOf(_controller);
            _plannedHeading = setup.AimHeadingRad;
            _plannedClub = club;
            _plannedUnit = unit;
            _plannedPlayer = app != null ? app.ActivePlayerIndex : 0;

            var ball = VectorConversions.ToUnity(setup.StartPosition);
            var aim = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            var pin = VectorConversions.ToUnity(hole.CupPosition);
            var onGreen = hole.Lie == SurfaceType.Green;
            var carry = club != null && !club.IsPutter
                ? ShotPlaysLike.CarryHere(hole, app, ClubSet.CarryOf(club, app != null && app.Settings != null ? app.ActivePlayer.carries : null), club)
                : 0;
            var toPin = hole.DistanceToPin;
            _subject = SubjectOf(onGreen, carry, toPin);
            var landing = ball + aim * (float)carry;
            landing.y = GroundAt(landing);

            Frame(_subject, ball, aim, landing, pin, (float)carry, out _wantPosition, out _wantLook);
            // Putts may stand lower than other views; this floor is measured from the ground under
            // the planned spot.
            var floor = (_subject == Subject.Putt ? PuttClearance : Clearance) + GroundAt(_wantPosition);
            _wantPosition.y = Mathf.Max(_wantPosition.y, floor);

            // A putt, where the gallery stands close enough to be in the way: up over it.
            if (_subject == Subject.Putt && CourseGallery.Crowds(_wantPosition, GalleryReach))
                _wantPosition.y = Mathf.Max(_wantPosition.y, GroundAt(_wantPosition) + OverTheGallery);

            _tagCount = 0;
            if (_subject != Subject.Putt)
            {
                // Walk the aim line a little past the pin, never farther than any shot goes,
                // and tag what lies along it.
                var lineLength = Math.Min(toPin + 40d, 330d);
                const double step = 1d;
                var line = AimLine.Along(hole.Ground, setup.StartPosition, setup.AimHeadingRad, lineLength, step);
                var tags = TargetViewText.Tags(line, toPin, club, carry, unit);
                // At most five tags are placed; any beyond the label pool are dropped.
                for (int i = 0; i < tags.Count && _tagCount < _tags.Length; i++)
                {
                    var label = Tag(_tagCount);
                    // A null label means there is no HUD to hold labels, so no later ones can be
                    // made either.
                    if (label == null) break;
                    var at = ball + aim * (float)tags[i].Along;
                    at.y = GroundAt(at) + TagHeight;
                    _tagPlaces[_tagCount] = at;
                    // The text is only written when it differs, which avoids a relayout every
                    // plan.
                    if (label.text != tags[i].Text) label.text = tags[i].Text;
                    label.EnableInClassList("target-tag--carry", tags[i].IsCarry);
                    _tagCount++;
                }
            }
            // Only the leftover labels are hidden here; the ones this plan wrote are shown
            // or hidden by PlaceTags from where they project.
            for (int i = _tagCount; i < _tags.Length; i++) ShowTag(i, false);
        }

        /// <summary>The height of the ground under a position.</summary>
        float GroundAt(Vector3 position) => (float)_controller!.PlayArea!.Ground.Sample(position.x, position.z).Height;
        public static Subject SubjectOf(bool onGreen, double carryMeters, double toPinMeters)
        {
            if (onGreen) return Subject.Putt;
            // Landing well short of the green: the landing area is what to look at.
            if (carryMeters >= 1 && carryMeters < toPinMeters - GreenReach) return Subject.Landing;
            return Subject.Green;
        }

        /// <summary>
        /// Where the camera stands and what it looks at for each of the three looks:
        /// over the landing area, back from the pin toward the ball, or beside the line
        /// of a putt.
        /// </summary>
        public static void Frame(Subject subject, Vector3 ball, Vector3 aim, Vector3 landing, Vector3 pin, float carryMeters,
            out Vector3 position, out Vector3 look)
        {
            var direction = Flat(aim).sqrMagnitude > 1e-6f ? Flat(aim).normalized : Vector3.forward;
            switch (subject)
            {
                case Subject.Green:
                    // Back from the pin along the line to the ball, and up over it.
                    {
                        var fromBall = Flat(pin - ball);
                        // With the ball within 1 m of the pin across the ground, the aim direction
                        // stands in for the line back.
                        var back = fromBall.sqrMagnitude > 1 ? fromBall.normalized : direction;
                        position = pin - back * GreenBack + Vector3.up * GreenHeight;
                        look = pin;
                        break;
                    }
                case Subject.Putt:
                    {
                        // Beyond the pin and off to one side of the line, looking back
                        // over the putt.
                        var toPinFlat = Flat(pin - ball);
                        var d = toPinFlat.magnitude;
                        var toPin = d > .3f ? toPinFlat / d : direction;
                        var right = new Vector3(toPin.z, 0, -toPin.x);
                        // The camera goes to the side of the pin line opposite to where the aim
                        // points, so it stays off the line the ball is sent along.
                        var side = Vector3.Dot(direction, right) > 0 ? -1 : 1;
                        // Example: a 10 m putt stands 5.5 m beyond the pin, 0.8 m aside and 2.8 m
                        // up.
                        position = pin + toPin * (PuttBack + PuttBackPerMeter * d)
                            + right * (side * PuttSide)
                            + Vector3.up * (PuttHeight + PuttHeightPerMeter * d);
                        // It looks just past the middle of the putt, toward the pin.
                        look = Vector3.Lerp(ball, pin, .55f);
                        break;
                    }
                default:
                    // Up and back from the landing spot, looking a little past it toward the pin.
                    {
                        // Example: a 150 m carry gives 18 + 12 = 30 m up and stands 39 m back.
                        // Anything under 87.5 m clamps to 25 m, and anything over 275 m clamps to
                        // 40 m.
                        var over = Mathf.Clamp(OverLanding + OverLandingPerMeter * carryMeters, LowestOverLanding, HighestOverLanding);
                        position = landing - direction * (BackPerHeight * over) + Vector3.up * over;
                        var farPin = Flat(pin - landing);
                        var d = farPin.magnitude;
                        // The look is pulled toward the pin by at most 22 m and never past
                        // halfway, so a landing near the pin stays centred.
                        look = d > 1 ? landing + farPin / d * Mathf.Min(LookBeyond, .5f * d) : landing;
                        break;
                    }
            }
        }

        /// <summary>How long gliding the whole way takes: 1.5s plus the distance at 150 m/s, held between 1.5 and 3s, and longer for a wide turn.</summary>
        public static float GlideSeconds(float meters, float turnDegrees = 0f) =>
            Mathf.Max(Mathf.Clamp(1.5f + Mathf.Max(0, meters) / 150f, 1.5f, 3f), 2.25f * Mathf.Max(0, turnDegrees) / PeakTurn);

        /// <summary>
        /// One frame of the glide: its rate climbs toward the full one and brakes back to
        /// nothing over BrakeSeconds, and the rate integrates into the progress that the
        /// pose is read from.
        /// </summary>
        public static void StepGlide(ref float progress, ref float rate, float fullRate, bool stopping, float deltaTime)
        {
            // The rate changes by fullRate per BrakeSeconds, so it takes 0.35 s to reach full
            // speed from rest or to brake to nothing from full speed.
            rate = Mathf.MoveTowards(rate, stopping ? 0 : fullRate, fullRate / BrakeSeconds * Mathf.Max(0, deltaTime));
            // Progress is clamped to 0..1, so overshoot on the last frame lands exactly on 1.
            progress = Mathf.Clamp01(progress + rate * Mathf.Max(0, deltaTime));
        }

        /// <summary>Smooth in and out: no speed at either end.</summary>
        public static float Eased(float progress)
        {
            progress = Mathf.Clamp01(progress);
            // This is 6t^5 - 15t^4 + 10t^3. Its slope and curvature are zero at 0 and at 1. It
            // equals 0.5 at t = 0.5, where its slope peaks at 1.875.
            return progress * progress * progress * (progress * (progress * 6f - 15f) + 10f);
        }

        /// <summary>
        /// Along the way from one place to another. Going out the height comes early, so
        /// the camera rises before it travels; coming back it comes late.
        /// </summary>
        public static Vector3 Glide(Vector3 from, Vector3 to, float progress, bool rising)
        {
            var along = Eased(progress);
            // Rising, the height finishes by 70% of the way. Falling, it starts at 30% and
            // finishes at the end, because Eased clamps values outside 0..1.
            var up = rising ? Eased(progress / RiseShare) : Eased((progress - .3f) / RiseShare);
            var position = Vector3.Lerp(from, to, along);
            position.y = Mathf.Lerp(from.y, to.y, up);
            return position;
        }

        public static void GlidePose(Vector3 fromPosition, Quaternion fromRotation, Vector3 toPosition, Vector3 toLook,
            float progress, bool rising, out Vector3 position, out Quaternion rotation)
        {
            position = Glide(fromPosition, toPosition, progress, rising);
            // The rotation turns toward the final facing rather than toward the moving position's
            // look point, so the turn follows the same easing as the travel.
            rotation = Quaternion.Slerp(fromRotation, LookingAt(toPosition, toLook, fromRotation), Eased(progress));
        }

        static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

        void ShowHud(bool shown)
        {
            if (shown) FindHud();
            _card?.EnableInClassList("target-view--shown", shown);
            if (!shown)
                for (int i = 0; i < _tags.Length; i++) ShowTag(i, false);
        }

        /// <summary>
        /// Find the HUD and put the view's card and the toggle chip into it. Looked up
        /// again only once the HUD it found has left its panel.
        /// </summary>
        void FindHud()
        {
            // After the first lookup, the search only repeats when the found HUD has been detached
            // from its panel, or none was found.
            if (_hudLookedUp && (_hudRoot == null || _hudRoot.panel != null)) return;
            _hudLookedUp = true;
            _hudRoot = null;
            _chip = null;
            foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var root = document.rootVisualElement != null ? document.rootVisualElement.Q<VisualElement>("hud-root") : null;
                if (root != null) { _hudRoot = root; break; }
            }
            // A new HUD holds a new fade element that starts clear, so the cached fade state is
            // reset along with it.
            _fade = null;
            _faded = false;
            if (_hudRoot == null) return;

            // Any card left over from an earlier lookup is removed, so there is only ever one.
            _hudRoot.Q<VisualElement>("target-view")?.RemoveFromHierarchy();
            _card = new VisualElement { name = "target-view", pickingMode = PickingMode.Ignore };
            _card.AddToClassList("target-view");
            _card.style.position = Position.Absolute;
            var panel = new VisualElement { pickingMode = PickingMode.Ignore };
            panel.AddToClassList("target-view-card");
            var title = new Label("TARGET VIEW") { pickingMode = PickingMode.Ignore };
            title.AddToClassList("target-view-title");
            panel.Add(title);
            HudText.AddHint(panel, KeyStyle.Title, "Aim", new[] { GameAction.AimLeft, GameAction.AimRight });
            HudText.AddHint(panel, KeyStyle.Title, "Back", new[] { GameAction.TargetView });
            _card.Add(panel);
            var stats = _hudRoot.Q<VisualElement>("stats-overlay");
            // The card goes just before the stats overlay so that it draws beneath it.
            if (stats != null && stats.parent == _hudRoot) _hudRoot.Insert(_hudRoot.IndexOf(stats), _card);
            else _hudRoot.Add(_card);

            for (int i = 0; i < _tags.Length; i++)
            {
                // Old labels belonged to the previous HUD; they are dropped and remade on demand
                // by Tag.
                _tags[i]?.RemoveFromHierarchy();
                _tags[i] = null;
                _tagShown[i] = false;
            }

            var footer = _hudRoot.Q<VisualElement>(className: "footer-right");
            // There is no footer to wait for only when the HUD is already live on a panel. A HUD
            // not yet attached is tried again by KeepChip.
            _noFooter = footer == null && _hudRoot.panel != null;
            if (footer == null) return;
            footer.Q<Button>(ChipName)?.RemoveFromHierarchy();
            _chip = new Button(Toggle) { name = ChipName, text = "TARGET VIEW", focusable = false };
            _chip.AddToClassList("chip-button");
            _chip.AddToClassList(ChipAbsentClass);
            _chipAbsent = true;
            _chipOn = false;
            var grid = footer.Q<Button>("grid-toggle");
            // The chip sits just before the grid toggle when that shares its parent, otherwise at
            // the end of the footer.
            if (grid != null && grid.parent == footer) footer.Insert(footer.IndexOf(grid), _chip);
            else footer.Add(_chip);
        }

        /// <summary>Put the chip back, at most twice a second, when the HUD it was in has gone.</summary>
        void KeepChip()
        {
            if ((_chip != null && _chip.panel != null) || _noFooter || Time.unscaledTime < _nextHudLook) return;
            // A missing chip is searched for at most twice a second rather than every frame.
            _nextHudLook = Time.unscaledTime + .5f;
            _hudLookedUp = false;
            FindHud();
        }

        void ShowChip()
        {
            if (_chip == null) return;
            var absent = Hole == null || RoundWatch.IsSelected;
            if (absent != _chipAbsent)
            {
                _chipAbsent = absent;
                _chip.EnableInClassList(ChipAbsentClass, absent);
            }
            var on = IsUp;
            if (on != _chipOn)
            {
                _chipOn = on;
                _chip.EnableInClassList(ChipOnClass, on);
            }
        }

        Label Tag(int index)
        {
            if (_hudRoot == null) return null;
            if (_tags[index] != null) return _tags[index];
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("pin-tag");
            label.AddToClassList("target-tag");
            label.style.position = Position.Absolute;
            label.style.display = DisplayStyle.None;
            // Index 0 puts tags under every other HUD element.
            _hudRoot.Insert(0, label);
            _tags[index] = label;
            _tagShown[index] = false;
            return label;
        }

        void ShowTag(int index, bool shown)
        {
            // The cached flag skips redundant style writes, so a label must only be shown or
            // hidden through here.
            if (_tags[index] == null || _tagShown[index] == shown) return;
            _tagShown[index] = shown;
            _tags[index].style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Pin each tag over its place on the ground, hide the ones off screen, and lift
        /// a tag above any it would overlap, the pin tag included.
        /// </summary>
        void PlaceTags()
        {
            if (_hudRoot == null || _hudRoot.panel == null) return;
            int boxes = 0;
            // The pin tag's box is taken first, so distance tags give way to it and never the
            // other way round.
            if (_pinTag != null && _pinTag.panel != null && _pinTag.resolvedStyle.display == DisplayStyle.Flex)
                _tagBoxes[boxes++] = _hudRoot.WorldToLocal(_pinTag.worldBound);
            for (int i = 0; i < _tagCount; i++)
            {
                var label = _tags[i];
                if (label == null) continue;
                var viewport = _camera.WorldToViewportPoint(_tagPlaces[i]);
                // Points behind the camera, or within a thin margin of the screen edge, are hidden
                // rather than clamped.
                var onScreen = viewport.z > 0 && viewport.x > .02f && viewport.x < .98f && viewport.y > .04f && viewport.y < .96f;
                if (!onScreen) { ShowTag(i, false); continue; }

                var at = _hudRoot.WorldToLocal(RuntimePanelUtils.CameraTransformWorldToPanel(_hudRoot.panel, _tagPlaces[i], _camera));
                var width = label.resolvedStyle.width;
                var height = label.resolvedStyle.height;
                // Not laid out yet: a guess from the text.
                if (float.IsNaN(width) || width < 1) width = 7.5f * label.text.Length;
                if (float.IsNaN(height) || height < 1) height = 18f;
                var box = new Rect(at.x - .5f * width, at.y - height, width, height);
                // Each pass can move the box at most once per earlier box, so the loop is bounded
                // by the number of boxes already placed.
                for (int pass = 0; pass < boxes; pass++)
                {
                    var moved = false;
                    for (int k = 0; k < boxes; k++)
                        if (box.Overlaps(_tagBoxes[k]))
                        {
                            // An overlapping box is raised to sit TagGap above the box it hit.
                            box.y = _tagBoxes[k].yMin - TagGap - height;
                            moved = true;
                        }
                    if (!moved) break;
                }
                _tagBoxes[boxes++] = box;
                // The label is anchored at the bottom centre of its box.
                label.style.left = box.center.x;
                label.style.top = box.yMax;
                ShowTag(i, true);
            }
        }

        bool _faded;

        const double LookedAlongPastPin = 40;
        const double LookedAlongLongest = 330;
        const float ShortestGlide = 1.5f, LongestGlide = 3;
        const float GlideMetersPerSecond = 150;
        /// <summary>The share of the glide over which the height changes.</summary>
        const float RiseShare = .7f;

        /// <summary>A turn wider than this, in degrees, is cut through black rather than glided.</summary>
        public const float WidestGlideTurn = 100;

        public const float PeakTurn = 28;

        const float PeakEase = 1.875f;

        const float UnevenTurn = 1.2f;

        /// <summary>How long the glide takes to reach its full rate, and to brake from it.</summary>
        public const float BrakeSeconds = .35f;

        const float FollowSeconds = .6f;
        Subject _subject;
        public enum Subject { Landing, Green, Putt }
    }
}
