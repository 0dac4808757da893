using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Flies the camera over the current hole before play: it rises behind the tee, passes over
    /// the landing areas and comes down short of the pin, off to one side. A card names the course,
    /// the hole, its par, length and tees. A key or a click fades the pass out; a shot ends it at once.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class HoleFlyover : MonoBehaviour
    {
        [SerializeField] private HoleController hole = null!;
        [SerializeField] private ShotController controller = null!;
        [SerializeField] private ShotCameraDirector director = null!;
        [SerializeField] private HudToast toast = null!;
        [SerializeField] private UIDocument hud = null!;
        [SerializeField] private AimIndicator aimIndicator = null!;
        [SerializeField] private Transform tee = null!;      // where the pass starts
        [SerializeField] private Transform? landingArea = null;   // where a drive comes down; without one, 60% of the way to the pin
        [SerializeField] private Transform pin = null!;      // where it ends

        [SerializeField] private bool playOnStart = true;
        [SerializeField] private float fieldOfView = 50f;

        private const string FadeClass = "screen-fade--black";
        private const string IntroShownClass = "hole-intro--shown";

        private Camera _camera = null!;
        private VisualElement? _fade;
        private float _savedBallSize;

        // The card over the flyover: course, hole number, par, length and tees.
        private VisualElement? _intro;
        private Label _introCourse = null!;
        private Label _introTitle = null!;
        private Label _introDetail = null!;
        private CoursePlayer? _course;
        private bool _courseLookedUp;

        private TargetView? _targetView;
        private CameraFocus? _focus;

        // The path is rebuilt from the current hole every time the flyover plays.
        private Vector3[] _positions = System.Array.Empty<Vector3>();
        private Vector3[] _targets = System.Array.Empty<Vector3>();

        // How much higher the camera is raised along the path where it passes over an obstacle.
        // Through open country it is zero everywhere.
        private float[] _lifts = System.Array.Empty<float>();

        private float _duration = 7f;
        private float _time = -1f;
        private float _cutAt = -1f;

        /// <summary>How far above the top of an obstacle under the path the camera is kept, in meters.</summary>
        public const float RoofClearance = 7f;
        public const float ShortestSeconds = 7f;
        public const float LongestSeconds = 14f;
        public const float GreenLanding = 30f;
        private const float SecondNearest = 80f;
        private const float SecondFurthest = 140f;
        private const float SecondPastFirst = 60f;
        private const int LiftStepsPerLeg = 20;
        private const float LiftAround = 9f;
        private const int LiftSpread = 5;
        private const float FocusFrom = 0.7f;
        private const float FocusBeyond = 0.3f;
        private const float FlagTop = 2.35f;

        public bool IsPlaying => _time >= 0f;
        public float Duration => _duration;

        /// <summary>The pass can start now: the round is at rest on this hole and nothing else
        /// is being shown in its place.</summary>
        public bool CanPlayAgain => !IsPlaying
            && !GameInput.GameplayKeysBlocked && !RoundWatch.IsSelected && !HoleOutMoment.Busy
            && hole != null && !hole.IsHoledOut && !hole.InDrill && !ShortGameSession.IsSelected && controller != null
            && TargetView.BallWaits(controller.IsBallMoving, controller.IsReplaying,
                director != null && director.IsWatchingShot, ComputerTurns.IsComputersTurn(controller.App, hole))
            && (director == null || !director.Suspended || (TargetViewOnCamera != null && TargetViewOnCamera.IsUp));

        /// <summary>
        /// Looked up once and cached; an absent component is looked up again on the next call,
        /// since the cached field stays null.
        /// </summary>
        private TargetView? TargetViewOnCamera => _targetView != null ? _targetView : _targetView = GetComponent<TargetView>();
        private CameraFocus? Focus => _focus != null ? _focus : _focus = GetComponent<CameraFocus>();
        private CoursePlayer? Course
        {
            get
            {
                // The flag is set before the search, so a scene without a CoursePlayer is searched
                // only once and Course stays null after that.
                if (!_courseLookedUp) { _courseLookedUp = true; _course = FindFirstObjectByType<CoursePlayer>(); }
                return _course;
            }
        }

        /// <summary>How long the pass takes for a hole of this length: 7 s and one more for every
        /// 60 yards, 14 s at the most.</summary>
        public static float DurationFor(double lengthMeters)
            => Mathf.Min(LongestSeconds, ShortestSeconds + (float)(UnitConversion.MetersToYards(lengthMeters > 0 ? lengthMeters : 0) / 60d));

        /// <summary>How far short of the green a second landing sits: half of what is left of the
        /// hole past the first landing, held between 80 and 140 m, or -1 where that would leave
        /// less than 60 m past the first landing.</summary>
        public static float SecondLandingShortOfGreen(float lengthMeters, float firstLandingMeters)
        {
            // Example: a 480 m hole with the first landing at 250 m leaves a run of 230 m, half of
            // which is 115 m; 230 - 115 = 115 is at least 60, so the second landing sits 115 m
            // short of the green. On a 360 m hole the run of 110 m is raised to 80, leaving 30
            // past the first landing, so -1.
            float run = lengthMeters - firstLandingMeters;
            float near = Mathf.Clamp(run * 0.5f, SecondNearest, SecondFurthest);
            return run - near >= SecondPastFirst ? near : -1f;
        }

        private void Awake()
        {
            _camera = GetComponent<Camera>();
        }

        private void OnEnable()
        {
            if (controller != null) controller.ShotStarted += HandleShotStarted;
        }

        private void OnDisable()
        {
            if (controller != null) controller.ShotStarted -= HandleShotStarted;
            if (IsPlaying) Finish();
        }

        private void Start()
        {
            if (playOnStart) Play();
        }

        /// <summary>Starts the pass over the current hole.</summary>
        public void Play()
        {
            // Without a play area there is no ground to sample in Above and Apply, so the pass
            // does not start at all.
            if (IsPlaying || tee == null || pin == null || controller == null || controller.PlayArea == null) return;
            // The path is built before the duration and the clock are set, so Apply(0f) below
            // already has the new key points and lifts.
            BuildPath();
            System.Nullable<TeeSet> tees;
            _duration = DurationFor(CardLength(out tees));
            _time = 0f;
            _cutAt = -1f;
            GameInput.CinematicActive = true;
            SetCinematicHud(true);
            if (director != null) director.Suspended = true;
            var focus = Focus;
            if (focus != null) focus.Cut();
            if (aimIndicator != null) aimIndicator.Hidden = true;
            if (controller.Ball != null)
            {
                // The ball's smallest on-screen size is zeroed for the pass and the saved value
                // goes back in Finish; Play returns early while playing, so the saved value is
                // never overwritten with the zero.
                _savedBallSize = controller.Ball.MinAngularSizeDeg;
                controller.Ball.MinAngularSizeDeg = 0f;
            }
            _fade = hud != null && hud.rootVisualElement != null ? hud.rootVisualElement.Q<VisualElement>("screen-fade") : null;
            if (toast != null) toast.Hide();
            ShowIntro();
            // Placing the camera at once keeps the first frame from being drawn from wherever the
            // camera was before.
            Apply(0f);
        }

        /// <summary>Plays the pass again when nothing keeps it from playing, closing the target
        /// view first if it is up.</summary>
        public void PlayAgain()
        {
            // The target view is closed first because CanPlayAgain allows a suspended director
            // only while that view is up.
            if (CanPlayAgain) { if (TargetViewOnCamera != null && TargetViewOnCamera.IsUp) TargetViewOnCamera.EndNow(); Play(); }
        }

        public void Skip()
        {
            if (IsPlaying) Finish();
        }

        /// <summary>A played shot means the round is under way, so any flyover still running steps aside.</summary>
        private void HandleShotStarted(Shot shot, ShotResult result) => Skip();

        private void Update()
        {
            if (!IsPlaying)
            {
                // The same key that starts a pass is one of the keys that skips it; the early
                // return keeps a single press from doing both in one frame.
                if (GameControls.Pressed(GameAction.Flyover)) PlayAgain();
                return;
            }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            bool wantsToSkip = !GameInput.HotkeysBlocked && (GameControls.Pressed(GameAction.GoOn)
                || GameControls.Pressed(GameAction.Confirm) || GameControls.Pressed(GameAction.Back)
                || GameControls.Pressed(GameAction.Flyover) || (mouse != null && mouse.leftButton.wasPressedThisFrame));

            if (_cutAt < 0f)
            {
                // A skip or the end of the pass does not stop it at once: the screen fades to
                // black and the card goes, and the pass ends 0.32 s later. Setting _cutAt only
                // once keeps further presses from pushing the cut back.
                if (wantsToSkip || _time >= _duration) { _cutAt = Time.unscaledTime + 0.32f; if (_fade != null) _fade.AddToClassList(FadeClass); _intro?.RemoveFromClassList(IntroShownClass); }
            }
            if (_cutAt >= 0f && Time.unscaledTime >= _cutAt) { Finish(); return; }
            // Unscaled time keeps the pass running at real speed whatever the game's time scale
            // is; each frame adds at most 0.05 s, so a stall does not jump the camera ahead.
            _time += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        }

        private void LateUpdate()
        {
            // The 0.1 s floor keeps a zero duration from dividing by zero.
            if (IsPlaying) Apply(Mathf.Clamp01(_time / Mathf.Max(0.1f, _duration)));
        }

        private void SetCinematicHud(bool cinematic)
        {
            var root = hud != null && hud.rootVisualElement != null ? hud.rootVisualElement.Q<VisualElement>("hud-root") : null;
            if (root != null) root.EnableInClassList("hud--cinematic", cinematic);
            if (!cinematic) _intro?.RemoveFromClassList(IntroShownClass);
        }

        /// <summary>The card over the flyover: the course name where one is open, "HOLE n", and
        /// under it the par, the length and, with a course open, the tees played from.</summary>
        private void ShowIntro()
        {
            if (hole == null || !BuildIntro()) return;
            var course = Course;
            bool open = course != null && course.Course != null && !string.IsNullOrEmpty(course.Course.name);
            // Reading the name is only reached when open is true, which has already checked the
            // course and its name for null.
            _introCourse.text = open ? course.Course.name.Trim().ToUpperInvariant() : string.Empty;
            _introCourse.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            _introTitle.text = "HOLE " + hole.HoleNumber;
            var units = HudText.UnitsOf(controller);
            double length = CardLength(out System.Nullable<TeeSet> tees);
            // The tees are named only with a course open; without one CardLength leaves them null
            // anyway.
            string tee = open && tees is TeeSet played ? "   ·   " + TeeLabels.Phrase(played) : string.Empty;
            string detail = "PAR " + hole.Par + "   ·   " + UnitFormat.Distance(length, units, 0) + tee;
            _introDetail.text = detail;
            _intro!.AddToClassList(IntroShownClass);
        }

        /// <summary>The hole's length off the open course's card for the active player's tees,
        /// and those tees; without a course open, or without a card length, the hole's own length.</summary>
        private double CardLength(out System.Nullable<TeeSet> tees)
        {
            tees = null;
            double line = hole != null ? hole.HoleLength : 0;
            var course = Course;
            if (hole == null || course == null || course.Course == null || string.IsNullOrEmpty(course.Course.name)) return line;
            int player = controller != null && controller.App != null ? controller.App.ActivePlayerIndex : 0;
            var teesOfPlayer = course.TeedOffFrom(player) ?? course.TeesOf(player);
            tees = teesOfPlayer;
            float cardMeters = course.Yardage.Of(course.HoleIndex, teesOfPlayer);
            // The card gives meters, and any value below 1 counts as no card length, so the hole's
            // own length is used. The caller treats both results the same way.
            return cardMeters >= 1 ? cardMeters : line;
        }

        private bool BuildIntro()
        {
            var root = hud != null && hud.rootVisualElement != null ? hud.rootVisualElement.Q<VisualElement>("hud-root") : null;
            if (root == null) return false;
            // The card is built once per HUD root; if the root was rebuilt, the card is made again
            // and any earlier one left under that name is removed first.
            if (_intro != null && _intro.parent == root) return true;
            root.Q<VisualElement>("hole-intro")?.RemoveFromHierarchy();
            _intro = new VisualElement { name = "hole-intro", pickingMode = PickingMode.Ignore };
            _intro.AddToClassList("hole-intro");
            _intro.style.position = Position.Absolute;
            _introCourse = IntroLabel("hole-intro-course");
            _introTitle = IntroLabel("hole-intro-title");
            _introDetail = IntroLabel("hole-intro-detail");
            var hints = new VisualElement { pickingMode = PickingMode.Ignore };
            hints.AddToClassList("hole-intro-hints");
            HudText.AddHint(hints, KeyStyle.Upper, "SKIP", GameAction.GoOn);
            _intro.Add(hints);
            // Kept ahead of the stats overlay so that it is drawn over the card.
            var stats = root.Q<VisualElement>("stats-overlay");
            int before = stats != null && stats.parent == root ? root.IndexOf(stats) : -1;
            // Without a stats overlay directly under the root the card goes last.
            if (before >= 0) root.Insert(before, _intro); else root.Add(_intro);
            return true;
        }

        private Label IntroLabel(string className)
        {
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            _intro!.Add(label);
            return label;
        }

        private void Finish()
        {
            // Finish undoes everything Play set, in the same order, and can be called more than
            // once: OnDisable and Skip call it only while playing.
            _time = -1f;
            _cutAt = -1f;
            GameInput.CinematicActive = false;
            SetCinematicHud(false);
            if (_fade != null) _fade.RemoveFromClassList(FadeClass);
            if (controller != null && controller.Ball != null) controller.Ball.MinAngularSizeDeg = _savedBallSize;
            if (aimIndicator != null) aimIndicator.Hidden = false;
            var focus = Focus;
            if (focus != null) focus.Cut();
            if (director != null) director.Suspended = false;
        }

        private void BuildPath()
        {
            Vector3 teePosition = tee.position;
            Vector3 pinPosition = pin.position;
            // Without a landing area the drive is taken to come down 60% of the way from tee to
            // pin.
            Vector3 landing = landingArea != null ? landingArea.position : Vector3.Lerp(teePosition, pinPosition, 0.6f);
            KeyPoints(teePosition, landing, SecondLanding(teePosition, landing), pinPosition, out _positions, out _targets);
            // Each key point's height is taken as a height above the ground under it.
            for (int i = 0; i < _positions.Length; i++)
            {
                // KeyPoints gives heights above the ground, so each one is turned into a world
                // height here. Example: a height of 15 over ground at 40 m becomes y = 55.
                _positions[i] = Above(_positions[i], _positions[i].y);
                _targets[i] = Above(_targets[i], _targets[i].y);
            }
            // Along the path, the highest obstacle under the camera and around it, and how far
            // the camera must rise to stay RoofClearance above it.
            int steps = LiftStepsPerLeg * (_positions.Length - 1);
            float[] atEach = new float[steps + 1];
            for (int step = 0; step <= steps; step++)
            {
                Vector3 position = Spline(_positions, step / (float)steps * (_positions.Length - 1));
                float top = float.MinValue;
                for (int direction = 0; direction < 5; direction++)
                {
                    // The spot under the camera and four spots 9 m around it at 90° turns, so an
                    // obstacle just off the path also raises the camera.
                    Vector3 at = position + (direction == 0 ? Vector3.zero : Quaternion.Euler(0f, 90f * direction, 0f) * Vector3.forward * LiftAround);
                    // Rays start 300 m above the camera and reach 800 m down; only colliders
                    // carrying a BallObstacle count, and trigger colliders are ignored.
                    at.y = position.y + 300f;
                    if (UnityEngine.Physics.Raycast(at, Vector3.down, out RaycastHit hit, 800f, ~0, QueryTriggerInteraction.Ignore)
                        && hit.collider.GetComponent<BallObstacle>() != null)
                        top = Mathf.Max(top, hit.point.y);
                }
                // Without an obstacle top stays at float.MinValue and the lift is zero. Example: a
                // roof at 62 m under a camera at 60 m gives 62 + 7 - 60 = 9 m.
                atEach[step] = Mathf.Max(0f, top + RoofClearance - position.y);
            }
            _lifts = Lifts(atEach, LiftSpread);
        }

        /// <summary>Where a good second shot would come down on a par 5 or longer, off the open
        /// course's layout; none where there is no layout or the hole is too short for one.</summary>
        private Vector3? SecondLanding(Vector3 teePosition, Vector3 landing)
        {
            // Only holes of par 5 or more look for a second landing.
            var coursePlayer = hole != null && hole.Par >= 5 ? Course : null;
            var layout = coursePlayer != null ? coursePlayer.Layout : null;
            var terrain = coursePlayer != null ? coursePlayer.HoleTerrain : null;
            if (layout == null || terrain == null) return null;

            // The first landing's distance is measured flat, from the tee, in meters.
            float shortOf = SecondLandingShortOfGreen(layout.LengthFrom(coursePlayer!.Tees), Flat(landing - teePosition).magnitude);
            if (shortOf < 0) return null;
            layout.PointShortOfGreen(shortOf, out Vector2 land);
            return terrain.transform.position + new Vector3(land.x, 0f, land.y);
        }

        /// <summary>The camera's key positions and look-at points, heights above the ground: behind
        /// the tee, over the way to the landing, past each landing, and short of the pin off to one side.</summary>
        public static void KeyPoints(Vector3 tee, Vector3 landing, Vector3? secondLanding, Vector3 pin, out Vector3[] positions, out Vector3[] targets)
        {
            Vector3 outward = Flat(landing - tee).normalized;
            // Within 30 m of the pin the landing counts as on the green, so the pass has three key
            // points with no leg past a landing.
            if (Flat(pin - landing).magnitude < GreenLanding)
            {
                // The landing is on the green already: the pass goes straight for a spot short of
                // the pin and off to one side.
                Vector3 toPin = Flat(pin - tee);
                Vector3 along = toPin.normalized;
                Vector3 beyond = Vector3.Cross(Vector3.up, along);
                // The end point sits short of the pin by 35% of the tee-to-pin distance, at most
                // 44 m, and 9 m to the side. Example: a 100 m hole ends 35 m short of the pin.
                Vector3 floating = pin - along * Mathf.Min(44f, 0.35f * toPin.magnitude) + beyond * 9f;
                positions = new[] { Place(tee - outward * GreenLanding, 15f), Place(Vector3.Lerp(tee, floating, 0.5f), 27f), Place(floating, 7.5f) };
                targets = new[] { Place(tee + outward * 70f, 2f), Place(landing, 1f), Place(pin, 1.4f) };
                return;
            }
            // With a second landing the path has five key points; without one it has four.
            if (secondLanding is Vector3 second)
            {
                Vector3 past = Flat(second - landing).normalized;
                Vector3 toward = Flat(pin - second).normalized;
                Vector3 beyond = Vector3.Cross(Vector3.up, toward);
                positions = new[] { Place(tee - outward * GreenLanding, 15f), Place(Vector3.Lerp(tee, landing, 0.55f), 27f), Place(landing + past * 22f, 21f),
                    Place(second + toward * 22f, 21f), Place(pin - toward * 44f + beyond * 9f, 7.5f) };
                targets = new[] { Place(tee + outward * 70f, 2f), Place(landing, 1f),
                    Place(Vector3.Lerp(landing, second, 0.8f), 1f), Place(Vector3.Lerp(second, pin, 0.8f), 1f),
                    Place(pin, 1.4f) };
                return;
            }
            Vector3 onHole = Flat(pin - landing).normalized;
            Vector3 beyondHole = Vector3.Cross(Vector3.up, onHole);
            positions = new[] { Place(tee - outward * GreenLanding, 15f), Place(Vector3.Lerp(tee, landing, 0.55f), 27f), Place(landing + onHole * 22f, 21f), Place(pin - onHole * 44f + beyondHole * 9f, 7.5f) };
            targets = new[] { Place(tee + outward * 70f, 2f), Place(landing, 1f), Place(Vector3.Lerp(landing, pin, 0.8f), 1f), Place(pin, 1.4f) };
        }

        /// <summary>The camera's position and look-at point at this progress through the pass,
        /// eased in and out, and the eased progress.</summary>
        public static void Sample(Vector3[] positions, Vector3[] targets, float progress, out Vector3 position, out Vector3 target, out float eased)
        {
            progress = Mathf.Clamp01(progress);
            // Smootherstep: 6p⁵ - 15p⁴ + 10p³, which is 0 at 0, 1 at 1, 0.5 at 0.5, with zero
            // speed and acceleration at both ends.
            eased = progress * progress * progress * (progress * (progress * 6f - 15f) + 10f);
            float along = eased * (positions.Length - 1);
            position = Spline(positions, along);
            target = Spline(targets, along);
        }

        private static Vector3 Place(Vector3 at, float height) => new Vector3(at.x, height, at.z);

        /// <summary>Spreads each sample's lift over its neighbours: in full within <paramref name="spread"/>
        /// samples, easing off to nothing over as many again.</summary>
        public static float[] Lifts(float[] shortOf, int spread)
        {
            int count = shortOf != null ? shortOf.Length : 0;
            var lifts = new float[count];
            // A spread below 1 is taken as 1, which also keeps the division below from being by
            // zero.
            spread = Mathf.Max(1, spread);
            for (int i = 0; i < count; i++)
            {
                float edge = 0f;
                for (int j = Mathf.Max(0, i - 2 * spread); j <= Mathf.Min(count - 1, i + 2 * spread); j++)
                {
                    // Neighbours within spread samples give their lift in full; from spread to
                    // 2·spread away it eases off to zero. Example: with spread 5, a sample 7 away
                    // gives distance 0.4 and ease 1 - 0.16·2.2 = 0.648.
                    float distance = Mathf.Max(0, Mathf.Abs(j - i) - spread) / (float)spread;
                    float ease = 1f - distance * distance * (3 - 2 * distance);
                    // Taking the highest value, not the sum, means overlapping obstacles never
                    // raise the camera more than the highest one needs.
                    edge = Mathf.Max(edge, shortOf[j] * ease);
                }
                lifts[i] = edge;
            }
            return lifts;
        }

        /// <summary>The lift at this progress along the path, eased between its samples.</summary>
        private float LiftAt(float progress)
        {
            // A path that has no samples, or only one, gives no lift.
            if (_lifts.Length < 2) return 0f;
            float span = Mathf.Clamp01(progress) * (_lifts.Length - 1);
            // The last sample is reached with index at Length - 2 and ease 1, so index + 1 stays
            // in range.
            int index = Mathf.Min(_lifts.Length - 2, Mathf.FloorToInt(span));
            float ease = span - index;
            ease = ease * ease * (3f - 2f * ease);
            return Mathf.Lerp(_lifts[index], _lifts[index + 1], ease);
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        private Vector3 Above(Vector3 position, float height)
        {
            position.y = (float)controller.PlayArea.Ground.Sample(position.x, position.z).Height + height;
            return position;
        }

        private void Apply(float progress)
        {
            Vector3 position;
            Vector3 target;
            float eased;
            // The lift is taken at the eased progress, the same value that places the camera on
            // the spline, so the lift follows the camera's position.
            Sample(_positions, _targets, progress, out position, out target, out eased);
            // Never closer than 5 m to the ground under the camera.
            float going = (float)controller.PlayArea.Ground.Sample(position.x, position.z).Height;
            // The floor of 5 m above the ground is applied before the lift, so the lift always
            // adds to it.
            position.y = Mathf.Max(position.y, going + 5f) + LiftAt(eased);
            transform.position = position;
            Vector3 direction = target - position;
            // With the camera and the look-at point almost together the rotation is left as it
            // was, since a zero vector has no direction.
            if (direction.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            _camera.fieldOfView = fieldOfView;
            var focus = Focus;
            // From 70% of the pass on, the focus holds on the pin from its foot to the flag top,
            // 2.35 m up.
            if (focus != null && progress >= FocusFrom && pin != null) focus.HoldOn(pin.position, pin.position + Vector3.up * FlagTop, FocusBeyond, FocusBeyond, 1f, true);
        }

        /// <summary>A Catmull-Rom spline through the points, at a position counted in points.</summary>
        private static Vector3 Spline(Vector3[] points, float t)
        {
            int last = points.Length - 1;
            // The index is kept to at least two points from the end, so a t at the end gives the
            // last point with u = 1; at least two points are needed.
            int index = Mathf.Clamp(Mathf.FloorToInt(t), 0, last - 1);
            float u = Mathf.Clamp01(t - index);
            // At either end the first or last point stands in for the neighbour it lacks.
            Vector3 before = points[Mathf.Max(0, index - 1)];
            Vector3 from = points[index];
            Vector3 to = points[index + 1];
            Vector3 after = points[Mathf.Min(last, index + 2)];
            return 0.5f * (2f * from + (to - before) * u + (2f * before - 5f * from + 4f * to - after) * (u * u) + (3f * from - before - 3f * to + after) * (u * u * u));
        }
    }
}
