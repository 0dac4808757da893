/*
 * Renders a top-down map of the current hole into a UI Toolkit view: a ground texture built from
 * the play area's ground samples, with traces, aim guide, pin, relief drops, other balls and pick
 * marks painted over it on each repaint. RebuildTexture fixes the map frame (_origin, _up, _right,
 * _regionLength, _regionWidth, _viewSize) that ToMap and FromMap share, so every overlay and label
 * placed in map pixels is rebuilt right after it. Update drives the deferred texture rebuild and
 * the dock's visibility. Shot, hole, settings and advice events refresh the traces, guide text and
 * repaints. When picks are enabled, pointer positions on the view are turned back into world
 * points and raised through Picked and Hovered.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace LannoRex.Game
{
    /// <summary>A picture of the hole from straight above.
    ///
    /// It draws the same ground the physics flies over, sampled through the play area's
    /// <see cref="IGround"/>, so the map cannot disagree with the course. The tee is at the bottom
    /// and the hole toward the top. Recent shots stay on it as traces, together with the pin, the
    /// ball, the other balls in play and the aim guide.</summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class OverheadMapPanel : MonoBehaviour
    {
        // Texture pixels per map pixel.
        private const float TextureScale = 1.5f;
        /// <summary>
        /// Tree disc radius on the map before each tree's widthScale is applied; DrawTrees converts
        /// it to texture pixels and never draws a tree smaller than 1.2 pixels.
        /// </summary>
        private const float TreeRadiusMeters = 4.2f;
        /// <summary>
        /// Number of equal time steps a flight is cut into; HandleShotStarted stores TraceSamples +
        /// 1 points, including both ends.
        /// </summary>
        private const int TraceSamples = 40;
        /// <summary>
        /// USS class marking the dock as moved into the HUD by MakeGuide.
        /// </summary>
        private const string GuideClass = "map-dock--guide";
        /// <summary>
        /// USS class toggled by PlaceGuide while the map should be set aside; TakesPicksNow also
        /// refuses picks while it is set, unless HoldOnScreen.
        /// </summary>
        private const string AwayClass = "map-dock--away";
        // How far past the pin the aim line is followed.
        private const double GuideBeyondThePin = 40;
        // The aim line is never followed further than this.
        private const double GuideLongest = 330;
        // Half the width of the carry arc, either side of the aim line.
        private const float CarryArcDegrees = 13;
        // Spacing of the dots along the out-of-bounds lines.
        private const float BoundaryDotPixels = 6;
        // Marks texels that lie outside the ground.
        private const byte NoSurface = 255;

        /// <summary>
        /// Source of the ball, play area, shot events and settings; Draw returns early and Update
        /// never rebuilds without it.
        /// </summary>
        [SerializeField] private ShotController controller;
        [Tooltip("Optional: the terrain, so trees appear on the map.")]
        [SerializeField] private CourseTerrain course;
        [Tooltip("World position toward the top of the map (the pin, or the far end of the range).")]
        [SerializeField] private Vector3 mapEnd = new Vector3(0, 0, 300);
        [Tooltip("World position at the bottom of the map (the tee).")]
        [SerializeField] private Vector3 mapStart;
        /// <summary>
        /// Meters of ground shown behind mapStart; DistanceLineY adds it back so distance lines
        /// count from mapStart.
        /// </summary>
        [SerializeField] private float marginBehind = 22f;
        /// <summary>
        /// Meters shown past mapEnd; together with marginBehind and the hole length this gives the
        /// map's length, unless the minWidth rule stretches it.
        /// </summary>
        [SerializeField] private float marginBeyond = 38f;
        [Tooltip("The map never shows less than this width, meters.")]
        [SerializeField] private float minWidth = 120f;
        [Tooltip("Spacing of the distance lines from the start, in display units (yards or meters). 0 = none.")]
        [SerializeField] private float distanceLineSpacing;
        [SerializeField] private string title = "OVERHEAD";
        [Tooltip("Optional: shows the pin and the aim line, and clears the traces when the hole restarts.")]
        [SerializeField] private HoleController hole;
        /// <summary>
        /// Traces kept at once; values below 1 are treated as 1, and the same figure sets how fast
        /// older traces fade.
        /// </summary>
        [SerializeField] private int maxTraces = 8;

        /// <summary>
        /// Oldest first; the last entry is the latest shot and is drawn in gold.
        /// </summary>
        private readonly List<Trace> _traces = new List<Trace>();
        /// <summary>
        /// Distance-line labels, owned by RebuildLabels and replaced on each call.
        /// </summary>
        private readonly List<Label> _labels = new List<Label>();
        /// <summary>
        /// Run-edge labels on the map, owned by RebuildGuide.
        /// </summary>
        private readonly List<Label> _guideLabels = new List<Label>();
        /// <summary>
        /// Positions in map pixels, so they hold only for the _viewSize they were built with.
        /// </summary>
        private readonly List<Vector2> _boundaryDots = new List<Vector2>();
        /// <summary>
        /// Surface runs along the aim line from the last RebuildGuide; DrawGuide reads them for the
        /// ticks.
        /// </summary>
        private List<AimLineRun> _runs = new List<AimLineRun>();
        private VisualElement _dock, _view;
        private Label _title, _note;
        /// <summary>
        /// Ground picture set as the view's background; it is created HideAndDontSave, so this
        /// class destroys it on replacement and in OnDisable.
        /// </summary>
        private Texture2D _texture;
        private VisualElement _guideLines;
        private VisualElement _hudRoot;
        private VisualElement _documentRoot;
        /// <summary>
        /// True once MakeGuide has placed the dock in the HUD; it enables PlaceGuide, the guide
        /// text and DrawGuide.
        /// </summary>
        private bool _guide;
        /// <summary>
        /// Expected carry for the club in hand, or 0 when there is none; values below 1 hide the
        /// carry arc.
        /// </summary>
        private double _carry;
        private ClubSelection _clubs;
        /// <summary>
        /// Makes the scene search for ClubSelection run once per enable, even when nothing is
        /// found.
        /// </summary>
        private bool _clubsLookedUp;
        /// <summary>
        /// Map frame: _origin sits marginBehind behind mapStart, _up points toward mapEnd, and
        /// _right is level and to its right. All three come from RebuildTexture.
        /// </summary>
        private Vector3 _origin, _up, _right;
        /// <summary>
        /// Meters covered along _up and _right; they keep the view's aspect, so one view pixel
        /// spans the same distance on both axes.
        /// </summary>
        private float _regionLength, _regionWidth;
        /// <summary>
        /// View size in pixels that the frame was built for; zero until the first successful
        /// rebuild.
        /// </summary>
        private Vector2 _viewSize;
        /// <summary>
        /// Set by anything that changes the frame or the ground. Update rebuilds once it is set,
        /// the play area exists and _rebuildNotBefore has passed.
        /// </summary>
        private bool _textureDirty;
        /// <summary>
        /// Unscaled time before which a pending rebuild waits, so a resize in progress does not
        /// rebuild the texture on every step.
        /// </summary>
        private float _rebuildNotBefore;

        /// <summary>
        /// Pixels kept free inside each edge of the view by KeepOnMap.
        /// </summary>
        private const float PickMargin = 6;
        private bool _acceptsPicks;
        /// <summary>
        /// World point shown as the gold picked-spot mark, or null for none.
        /// </summary>
        private Vector3? _pickMark;
        /// <summary>
        /// World point shown as a small white cross under the pointer, or null.
        /// </summary>
        private Vector3? _pickCursor;

        /// <summary>
        /// Raised with the world point under a left click while TakesPicksNow holds.
        /// </summary>
        public event Action<Vector3> Picked;
        /// <summary>
        /// Raised with the world point under the pointer as it moves, and with null when it leaves
        /// the view while picks are accepted.
        /// </summary>
        public event Action<Vector3?> Hovered;

        /// <summary>
        /// Turning picks on or off applies to the view at once if the view exists; otherwise
        /// ListenForPicks applies it when the panel is enabled.
        /// </summary>
        public bool AcceptsPicks
        {
            get => _acceptsPicks;
            set
            {
                // Skipping an unchanged value leaves the view's picking mode untouched.
                if (_acceptsPicks == value) return;
                _acceptsPicks = value;
                // While picks are off the view ignores the pointer, so it is not the target of
                // pointer events.
                if (_view != null) _view.pickingMode = value ? PickingMode.Position : PickingMode.Ignore;
            }
        }

        /// <summary>
        /// Keeps the dock displayed and not set aside, whatever PlaceGuide would otherwise decide.
        /// </summary>
        public bool HoldOnScreen { get; set; }

        public Vector3? PickMark
        {
            get => _pickMark;
            // Each set repaints, so the mark shows on the next frame.
            set { _pickMark = value; Repaint(); }
        }

        public Vector3? PickCursor
        {
            get => _pickCursor;
            // Each set repaints, so the cross follows the pointer as listeners update it.
            set { _pickCursor = value; Repaint(); }
        }

        /// <summary>
        /// True only once RebuildTexture has built a texture and a frame; ToMap and FromMap give
        /// meaningless results before that.
        /// </summary>
        public bool HasPicture
            => _texture != null && _regionLength > 0f && _viewSize.x > 0f && _viewSize.y > 0f;

        /// <summary>
        /// Falls back to world forward until the first rebuild has set _up.
        /// </summary>
        public Vector3 MapUp => _up.sqrMagnitude > 0.5f ? _up : Vector3.forward;
        /// <summary>
        /// Level and to the right of MapUp, derived the same way as _right.
        /// </summary>
        public Vector3 MapRight => Vector3.Cross(Vector3.up, MapUp);

        /// <summary>
        /// Pulls a world point back inside the visible map, PickMargin pixels in from each edge, by
        /// going to map pixels, clamping and coming back. The result is level with mapStart,
        /// because FromMap only moves along the level axes. Without a picture the point is returned
        /// as given.
        /// </summary>
        public Vector3 KeepOnMap(Vector3 world)
        {
            if (!HasPicture) return world;
            var at = ToMap(world);
            at.x = Mathf.Clamp(at.x, PickMargin, _viewSize.x - PickMargin);
            at.y = Mathf.Clamp(at.y, PickMargin, _viewSize.y - PickMargin);
            return FromMap(at);
        }

        /// <summary>
        /// Inverse of ToMap: y measured down from the top becomes distance along _up, and x from
        /// the centre becomes distance along _right. For a 200 x 400 view over 360 x 180 meters,
        /// pixel (100, 400) maps to _origin itself and (100, 0) to 360 meters up the map.
        /// </summary>
        private Vector3 FromMap(Vector2 at)
            => _origin
               + _up * ((1f - at.y / _viewSize.y) * _regionLength)
               + _right * ((at.x / _viewSize.x - 0.5f) * _regionWidth);

        /// <summary>
        /// Picks count only while the dock is actually displayed and, unless it is held, not set
        /// aside, so a hidden map cannot take clicks.
        /// </summary>
        private bool TakesPicksNow => _acceptsPicks && HasPicture && _dock != null
            && _dock.resolvedStyle.display == DisplayStyle.Flex
            && (HoldOnScreen || !_dock.ClassListContains(AwayClass));

        /// <summary>
        /// Adds or removes the three pointer handlers as a set; OnEnable and OnDisable call it in
        /// pairs.
        /// </summary>
        private void ListenForPicks(bool on)
        {
            if (_view == null) return;
            if (on)
            {
                // Re-applies the picking mode, since AcceptsPicks may have been set before the
                // view was found.
                _view.pickingMode = _acceptsPicks ? PickingMode.Position : PickingMode.Ignore;
                _view.RegisterCallback<PointerDownEvent>(HandlePointerDown);
                _view.RegisterCallback<PointerMoveEvent>(HandlePointerMove);
                _view.RegisterCallback<PointerLeaveEvent>(HandlePointerLeave);
            }
            else
            {
                _view.UnregisterCallback<PointerDownEvent>(HandlePointerDown);
                _view.UnregisterCallback<PointerMoveEvent>(HandlePointerMove);
                _view.UnregisterCallback<PointerLeaveEvent>(HandlePointerLeave);
            }
        }

        private void HandlePointerDown(PointerDownEvent evt)
        {
            // Only the left button picks; other buttons, and any click while picks are off, are
            // left alone.
            if (evt.button != (int)MouseButton.LeftMouse || !TakesPicksNow) return;
            // Stopping the event keeps the same click from also reaching elements further up the
            // tree.
            evt.StopPropagation();
            // localPosition is in the view's own pixels, the same space as ToMap's output.
            Picked?.Invoke(FromMap(new Vector2(evt.localPosition.x, evt.localPosition.y)));
        }

        private void HandlePointerMove(PointerMoveEvent evt)
        {
            if (!TakesPicksNow) return;
            Hovered?.Invoke(FromMap(new Vector2(evt.localPosition.x, evt.localPosition.y)));
        }

        private void HandlePointerLeave(PointerLeaveEvent evt)
        {
            // Clears the listener's hover point; this is gated on AcceptsPicks only, not on
            // whether the map is displayed.
            if (_acceptsPicks) Hovered?.Invoke(null);
        }

        private void DrawPick(Painter2D painter)
        {
            // The cursor is a plain 8-pixel white cross centred on the point.
            if (_pickCursor is { } cursor)
            {
                var at = ToMap(cursor);
                painter.strokeColor = new Color(1f, 1f, 1f, 0.85f);
                painter.lineWidth = 1.2f;
                painter.BeginPath();
                painter.MoveTo(at + new Vector2(-4, -4)); painter.LineTo(at + new Vector2(4, 4));
                painter.MoveTo(at + new Vector2(-4, 4)); painter.LineTo(at + new Vector2(4, -4));
                painter.Stroke();
            }

            // The mark is a ring of radius 7 and four ticks from 4 to 11 pixels out, leaving the
            // centre clear.
            if (_pickMark is not { } mark) return;
            var place = ToMap(mark);
            var gold = new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 1f);
            // Pass 0 lays a wider dark stroke and pass 1 draws the gold stroke over it, so the
            // mark reads on any ground color.
            for (int pass = 0; pass < 2; pass++)
            {
                painter.strokeColor = pass == 0 ? new Color(0, 0, 0, 0.6f) : gold;
                painter.lineWidth = pass == 0 ? 4f : 2f;
                painter.BeginPath();
                painter.Arc(place, 7, Angle.Degrees(0), Angle.Degrees(360));
                painter.Stroke();
                painter.BeginPath();
                painter.MoveTo(place + new Vector2(-11, 0)); painter.LineTo(place + new Vector2(-4, 0));
                painter.MoveTo(place + new Vector2(4, 0)); painter.LineTo(place + new Vector2(11, 0));
                painter.MoveTo(place + new Vector2(0, -11)); painter.LineTo(place + new Vector2(0, -4));
                painter.MoveTo(place + new Vector2(0, 4)); painter.LineTo(place + new Vector2(0, 11));
                painter.Stroke();
            }
        }

        private void OnEnable()
        {
            // Everything below needs the document's tree; if it is not built yet, the panel stays
            // inert until the next enable.
            var root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;
            _dock = root.Q<VisualElement>("map-dock");
            _view = root.Q<VisualElement>("map-view");
            _title = root.Q<Label>("map-title");
            _note = root.Q<Label>("map-scale");
            // Without the dock and the view nothing is hooked up, and OnDisable finds nothing on
            // the view to undo.
            if (_dock == null || _view == null) return;

            // Display is forced on here; once the guide exists, PlaceGuide takes it over every
            // frame.
            _dock.style.display = DisplayStyle.Flex;
            if (_title != null) _title.text = title;
            // The HUD guide is only built when a hole is assigned.
            if (hole != null) MakeGuide(root);
            _view.generateVisualContent += Draw;
            _view.RegisterCallback<GeometryChangedEvent>(HandleGeometryChanged);
            ListenForPicks(true);

            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.ShotFinished += HandleShotFinished;
                controller.BallReady += HandleBallReady;
                // Settings changes, such as units, relabel the distance lines and the guide.
                if (controller.App != null) controller.App.SettingsChanged += HandleSettingsChanged;
            }
            if (hole != null) hole.StateChanged += HandleHoleChanged;

            // The first Update with a laid-out view and a play area builds the picture.
            _textureDirty = true;
        }

        private void OnDisable()
        {
            if (_view != null)
            {
                _view.generateVisualContent -= Draw;
                _view.UnregisterCallback<GeometryChangedEvent>(HandleGeometryChanged);
                ListenForPicks(false);
                // Takes the texture off the view before it is destroyed below.
                _view.style.backgroundImage = StyleKeyword.None;
            }

            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.ShotFinished -= HandleShotFinished;
                controller.BallReady -= HandleBallReady;
                if (controller.App != null) controller.App.SettingsChanged -= HandleSettingsChanged;
            }
            if (hole != null) hole.StateChanged -= HandleHoleChanged;
            // Unhooks the lazily found ClubSelection and resets the lookup, so the next enable
            // searches again.
            if (_clubs != null) _clubs.AdviceChanged -= HandleAdviceChanged;
            _clubs = null;
            _clubsLookedUp = false;

            if (_texture != null) Destroy(_texture);
            _texture = null;

            // Companion labels are removed from the view and the pool is emptied;
            // PlaceCompanionLabels makes new ones as needed.
            foreach (var label in _companionLabels) label.RemoveFromHierarchy();
            _companionLabels.Clear();
        }

        private ClubSelection Clubs
        {
            get
            {
                // Looked up once, on first use; a failed search is remembered as null rather than
                // retried every frame.
                if (!_clubsLookedUp)
                {
                    _clubsLookedUp = true;
#pragma warning disable CS0618
                    _clubs = FindFirstObjectByType<ClubSelection>();
#pragma warning restore CS0618
                    // Subscribing at the lookup pairs with the unsubscribe in OnDisable.
                    if (_clubs != null) _clubs.AdviceChanged += HandleAdviceChanged;
                }
                return _clubs;
            }
        }

        private void HandleAdviceChanged()
        {
            // New advice can change the carry and the caddie line, so both the guide text and the
            // arc are refreshed.
            RebuildGuide();
            Repaint();
        }

        private void Update()
        {
            if (_view == null) return;
            // Runs every frame so the dock follows the screen-size classes and the game state
            // without events of its own.
            if (_guide) PlaceGuide();
            // A pending rebuild also waits for the delay set by HandleGeometryChanged and for a
            // play area to sample.
            if (_textureDirty && Time.unscaledTime >= _rebuildNotBefore && controller != null
                && controller.PlayArea != null)
                RebuildTexture();
            // While the ball flies, the trace head moves every frame, so the view is repainted
            // every frame too.
            if (controller != null && controller.IsBallMoving) _view.MarkDirtyRepaint();
        }

        // Moves the dock into the HUD, before the shot summary (or the scorecard), and adds the
        // guide lines to the map card.
        private void MakeGuide(VisualElement root)
        {
            var layout = GetComponent<HudLayout>();
            if (layout == null) layout = gameObject.AddComponent<HudLayout>(); // the scene may not have it
            layout.EnsureAttached();

            // Kept so PlaceGuide can read the hud--low and hud--narrow classes from the root.
            _documentRoot = root;
            _hudRoot = root.Q<VisualElement>("hud-root");
            var card = root.Q<VisualElement>("map-card");
            // Without the HUD root or the map card, the dock stays where it is and _guide stays
            // false.
            if (_hudRoot == null || card == null) return;

            // The dock goes before the shot summary, or before the scorecard if there is no
            // summary.
            var reference = _hudRoot.Q<VisualElement>("shot-summary") ?? _hudRoot.Q<VisualElement>("scorecard");
            // Detaching first lets Insert place the dock at an index counted without it.
            _dock.RemoveFromHierarchy();
            // Insert is used only when the reference is a direct child of the HUD root; otherwise
            // the dock goes to the end.
            if (reference != null && reference.parent == _hudRoot) _hudRoot.Insert(_hudRoot.IndexOf(reference), _dock);
            else _hudRoot.Add(_dock);
            _dock.AddToClassList(GuideClass);

            // An existing map-guide element from the layout is reused; one is created only if none
            // is found.
            _guideLines = card.Q<VisualElement>("map-guide");
            if (_guideLines == null)
            {
                _guideLines = new VisualElement { name = "map-guide", pickingMode = PickingMode.Ignore };
                _guideLines.AddToClassList("map-guide");
                card.Add(_guideLines);
            }
            _guide = true;
        }

        // Shows or hides the dock for the screen size, and sets it aside while it is not wanted.
        private void PlaceGuide()
        {
            // Low or narrow screens: the map goes away unless it is held on screen.
            bool shortScreen = _documentRoot == null
                || (!_documentRoot.ClassListContains("hud--low") && !_documentRoot.ClassListContains("hud--narrow"));
            // shortScreen is true when the root has neither hud--low nor hud--narrow, or when no
            // root was kept; in that case, or when held, the dock is displayed.
            _dock.style.display = shortScreen || HoldOnScreen ? DisplayStyle.Flex : DisplayStyle.None;

            // Set aside with no hole, after holing out, in a drill, while another mode or a
            // cinematic is active, and while the ball moves or a replay plays.
            bool away = hole == null || hole.IsHoledOut || hole.InDrill || RoundWatch.IsSelected
                        || ShortGameSession.IsSelected || GameInput.CinematicActive
                        || (controller != null && (controller.IsBallMoving || controller.IsReplaying));
            // HoldOnScreen overrides every one of these conditions.
            _dock.EnableInClassList(AwayClass, away && !HoldOnScreen);
        }

        private void RebuildGuide()
        {
            // Only the HUD guide has text lines; the standalone map skips all of this.
            if (!_guide || _guideLines == null) return;

            // All previous guide text, marks, runs and carry are dropped first, so an early return
            // below leaves an empty guide rather than stale lines.
            foreach (var label in _guideLabels) label.RemoveFromHierarchy();
            _guideLabels.Clear();
            _guideLines.Clear();
            _runs = new List<AimLineRun>();
            _carry = 0;

            // When the hole is holed out or there is no play area, the guide stays empty and
            // DrawGuide has no runs and no arc.
            if (hole == null || hole.IsHoledOut || controller == null || controller.PlayArea == null) return;

            var units = HudText.UnitsOf(controller);
            var setup = controller.PlayArea.GetShotSetup();
            // Same units as the runs' From and To, which are laid along the aim line as world
            // lengths below. The line is sampled to min(pin + 40, 330): 190 for a pin at 150, and
            // 330 for a pin at 310.
            double pin = hole.DistanceToPin;

            // What lies along the aim line, out a little past the pin.
            _runs = AimLine.Along(controller.PlayArea.Ground, setup.StartPosition, setup.AimHeadingRad,
                Math.Min(pin + GuideBeyondThePin, GuideLongest));

            var club = controller.ClubInHand;
            // On the green, or with a putter, no club line, no carry arc and no out-of-bounds line
            // are produced.
            bool online = hole.Lie == SurfaceType.Green || (club != null && club.IsPutter);
            if (club != null && !online)
            {
                var config = controller.App;
                // Per-player carries are read only when settings exist; otherwise null is passed
                // to CarryOf.
                var carries = config != null && config.Settings != null ? config.ActivePlayer.carries : null;
                // Without a ClubSelection in the scene, the carry is taken for a full swing.
                var advice = Clubs != null ? Clubs.SwingInHand : SwingLength.Full;
                // ShotPlaysLike adjusts the club's carry for this hole; the result also drives the
                // arc in DrawGuide.
                _carry = ShotPlaysLike.CarryHere(hole, config,
                    ClubCardText.CarryOf(club, carries, advice), club);
                AddGuideLine(HoleGuideText.ClubLine(club, _carry, units, advice), club: true);
            }
            // The caddie line is added whenever a ClubSelection exists, even on the green.
            if (Clubs != null) AddGuideLine(CaddieText.Line(Clubs.Advice, units), club: true);

            foreach (string line in HoleGuideText.Lines(_runs, pin, units))
                AddGuideLine(line, club: false);
            // The out-of-bounds check runs to the carry when there is one, capped at the pin, and
            // otherwise to the pin: a carry of 160 with the pin at 140 gives 140.
            if (!online && course != null && course.HasOutOfBounds)
                AddGuideLine(HoleGuideText.OutOfBoundsLine(course.IsOutOfBounds, setup.StartPosition,
                    setup.AimHeadingRad, _carry >= 1f ? Math.Min(_carry, pin) : pin, units), club: false);

            // The guide box is hidden when no line was added, since AddGuideLine skips empty text.
            _guideLines.style.display = _guideLines.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;

            // And where each run's edges lie on the map.
            if (_regionLength <= 0f || _viewSize.y <= 0f) return;
            var start = VectorConversions.ToUnity(setup.StartPosition);
            var ahead = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            // lastY starts far off, so the first mark is never rejected as too close.
            float lastY = float.MaxValue;
            foreach (var run in _runs)
            {
                // Runs that start more than 20 past the pin are skipped unless they are green.
                if (run.Surface != SurfaceType.Green && run.From > pin + 20) continue;
                lastY = AddMark(start + ahead * (float)run.From, HoleGuideText.Whole(run.From, units), lastY);
                // Open runs have no far edge, so only their start gets a mark.
                if (!run.Open) lastY = AddMark(start + ahead * (float)run.To, HoleGuideText.Whole(run.To, units), lastY);
            }
        }

        private void AddGuideLine(string text, bool club)
        {
            // Empty lines from the text helpers are dropped here, so callers need not check.
            if (string.IsNullOrEmpty(text)) return;
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("map-guide-line");
            // Club lines get an extra class so they can be styled apart.
            label.EnableInClassList("map-guide-line--club", club);
            _guideLines.Add(label);
        }

        private float AddMark(Vector3 world, string text, float lastY)
        {
            var at = ToMap(world);
            // Rejects marks within 6 pixels of the top or bottom, off the left edge, within 30
            // pixels of the right edge, or within 11 pixels vertically of the last placed mark.
            if (at.y < 6f || at.y > _viewSize.y - 6f || at.x < 0f || at.x > _viewSize.x - 30f
                || Mathf.Abs(at.y - lastY) < 11f) return lastY;
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("map-label");
            label.AddToClassList("map-label--mark");
            label.style.left = at.x + 9f;
            label.style.top = at.y - 7f;
            _view.Add(label);
            _guideLabels.Add(label);
            // The caller passes this back in as lastY; a rejected mark returns the old value, so
            // spacing is checked against the last label actually shown.
            return at.y;
        }

        /// <summary>Sets the region covered: tee at <paramref name="start"/>, hole at
        /// <paramref name="end"/>, and a label. Rebuilds the picture and clears the traces.</summary>
        public void Configure(Vector3 start, Vector3 end, string mapTitle, float lineSpacing)
        {
            mapStart = start;
            mapEnd = end;
            title = mapTitle;
            distanceLineSpacing = lineSpacing;
            if (_title != null) _title.text = title;
            // The old traces belong to the previous region, so they are dropped.
            _traces.Clear();
            _textureDirty = true;
            // Clearing the delay lets the next Update rebuild straight away instead of waiting out
            // a resize pause.
            _rebuildNotBefore = 0f;
        }

        public void SetCourse(CourseTerrain terrain)
        {
            course = terrain;
            // Trees and out-of-bounds dots come from the course, so the picture is rebuilt.
            _textureDirty = true;
        }

        private void HandleGeometryChanged(GeometryChangedEvent evt)
        {
            // Ignores layout passes that change the size by less than about a pixel.
            if ((evt.newRect.size - _viewSize).sqrMagnitude < 1f) return;
            _textureDirty = true;
            // The first build happens at once; later resizes wait 0.4 seconds of unscaled time,
            // and each further change pushes the wait back.
            _rebuildNotBefore = _texture == null ? 0f : Time.unscaledTime + 0.4f;
        }

        private void HandleSettingsChanged()
        {
            // A change of units affects both the distance labels and the guide text.
            RebuildLabels();
            RebuildGuide();
            Repaint();
        }

        private void HandleHoleChanged()
        {
            // A stroke count of zero marks a fresh start of the hole, so the traces from the last
            // play are cleared.
            if (hole != null && hole.Strokes == 0) _traces.Clear();
            RebuildGuide();
            Repaint();
        }

        private void HandleShotStarted(Core.Shot shot, ShotResult result)
        {
            // Builds the whole flight path up front from the result, so drawing only reads stored
            // points.
            var trace = new Trace
            {
                Result = result,
                EndTime = controller.Ball != null ? controller.Ball.EndTime : result.TotalTime
            };
            // Samples are taken at equal times: with an EndTime of 6 seconds, the points sit every
            // 0.15 seconds from 0 to 6, 41 in all.
            for (int i = 0; i <= TraceSamples; i++)
            {
                double t = trace.EndTime * i / TraceSamples;
                trace.Times.Add(t);
                trace.Points.Add(VectorConversions.ToUnity(result.PositionAt(t)));
            }
            // Only the new trace can be in flight, so any earlier trace still open is closed here.
            foreach (var earlier in _traces) earlier.Finished = true;
            _traces.Add(trace);
            while (_traces.Count > Mathf.Max(1, maxTraces)) _traces.RemoveAt(0);
            Repaint();
        }

        private void HandleShotFinished(Core.Shot shot, ShotResult result)
        {
            // Matches by reference, so only the trace built from this exact result is closed.
            foreach (var trace in _traces)
                if (ReferenceEquals(trace.Result, result)) trace.Finished = true;
            Repaint();
        }

        private void HandleBallReady()
        {
            RebuildGuide(); // the ball was just remade where it came to rest
            Repaint();
        }

        private void Repaint()
        {
            if (_view != null) _view.MarkDirtyRepaint();
        }

        /// <summary>
        /// Builds the ground picture and the map frame from the view's resolved size. Each texel is
        /// placed in the world through the frame, sampled from the play area's ground, colored by
        /// surface and shaded by slope; outlines and trees are added before upload.
        /// </summary>
        private void RebuildTexture()
        {
            // Cleared first; the size check below sets it again when the view has no usable size
            // yet, so Update retries on the next frame.
            _textureDirty = false;
            float width = _view.resolvedStyle.width;
            float height = _view.resolvedStyle.height;
            if (float.IsNaN(width) || float.IsNaN(height) || width < 8 || height < 8)
            {
                _textureDirty = true;
                return;
            }
            _viewSize = new Vector2(width, height);

            // Only the level part of the tee-to-hole span counts, so height differences do not
            // tilt the map.
            var span = mapEnd - mapStart;
            span.y = 0;
            float holeDistance = span.magnitude;
            // When start and end are on the same spot, the map falls back to world forward.
            _up = holeDistance > 0.01f ? span / holeDistance : Vector3.forward;
            _right = Vector3.Cross(Vector3.up, _up);
            // Worked case: a 300 meter hole with margins of 22 and 38 spans 360 meters, and a 200
            // x 400 view then shows 180 meters across. A 100 x 400 view would give 90, below a
            // minWidth of 120, so the width becomes 120 and the length 480.
            _regionLength = holeDistance + marginBehind + marginBeyond;
            _regionWidth = _regionLength * width / height;
            if (_regionWidth < minWidth)
            {
                _regionWidth = minWidth;
                _regionLength = _regionWidth * height / width;
            }
            // The map starts marginBehind behind mapStart, so mapStart sits that many meters up
            // from the bottom edge.
            _origin = mapStart - _up * marginBehind;

            // Uses 1.5 texels per view pixel, clamped to 16..1024 across and 16..2048 up; a 200 x
            // 400 view gives 300 x 600.
            int texWidth = Mathf.Clamp(Mathf.RoundToInt(width * TextureScale), 16, 1024);
            int texHeight = Mathf.Clamp(Mathf.RoundToInt(height * TextureScale), 16, 2048);
            var pixels = new Color32[texWidth * texHeight];
            // Parallel to pixels: the surface of each texel, or NoSurface. It is used for outlines
            // and to keep trees off empty ground.
            var surfaces = new byte[texWidth * texHeight];

            var ground = controller.PlayArea.Ground;
            var heightfield = ground as HeightfieldGround;
            // A level light from the top-left of the map, so slopes facing that way come out
            // brighter.
            Vector3 light = (_up - _right).normalized;
            Color32 background = new Color32(13, 20, 17, 255); // matches the panel's stylesheet

            // Texture rows count from the bottom, so row 0 lies at the near edge like the tee,
            // matching ToMap's y, which grows downward.
            for (int row = 0; row < texHeight; row++)
            {
                float v = (row + 0.5f) / texHeight;       // 0 at the tee, 1 beyond the hole
                for (int col = 0; col < texWidth; col++)
                {
                    // Runs from -0.5 at the left edge to 0.5 at the right, centred on the
                    // tee-to-hole line.
                    float right = (col + 0.5f) / texWidth - 0.5f;
                    Vector3 world = _origin + _up * (v * _regionLength) + _right * (right * _regionWidth);
                    int i = row * texWidth + col;

                    // Only a HeightfieldGround is checked for bounds; texels past it get the panel
                    // background and are marked as having no surface.
                    if (heightfield != null && !heightfield.Contains(world.x, world.z))
                    {
                        pixels[i] = background;
                        surfaces[i] = NoSurface;
                        continue;
                    }

                    var sample = ground.Sample(world.x, world.z);
                    // Flat ground gets 0.94; a normal whose level part has a dot of 0.1 with the
                    // light gives 1.09. The result stays within 0.72..1.18.
                    float shading = Mathf.Clamp(0.94f + 1.5f * (float)(
                        sample.Normal.X * light.x + sample.Normal.Z * light.z), 0.72f, 1.18f);
                    pixels[i] = Shade(SurfaceColor(sample.Surface), shading);
                    // Stores the surface as a byte so OutlineSurfaces can compare neighbours.
                    surfaces[i] = (byte)sample.Surface;
                }
            }

            // Outlines come before trees, so the tree discs paint over surface edges.
            OutlineSurfaces(pixels, surfaces, texWidth, texHeight);
            DrawTrees(pixels, surfaces, texWidth, texHeight);

            // The previous texture is destroyed before it is replaced, so repeated rebuilds do not
            // leave textures behind.
            if (_texture != null) Destroy(_texture);
            _texture = new Texture2D(texWidth, texHeight, TextureFormat.RGBA32, false)
            {
                name = "OverheadMap",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            _texture.SetPixels32(pixels);
            // makeNoLongerReadable releases the CPU copy; the pixels are never read back.
            _texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            _view.style.backgroundImage = new StyleBackground(_texture);
            // Boundary dots, labels, guide marks and companion labels are all in map pixels, so
            // each is recomputed for the new frame.
            RebuildBoundary();
            RebuildLabels();
            RebuildGuide();
            PlaceCompanionLabels();
            Repaint();
        }

        // Evenly spaced dots along the course's out-of-bounds lines, in map coordinates.
        private void RebuildBoundary()
        {
            _boundaryDots.Clear();
            // Dots are only drawn when a hole is assigned.
            if (course == null || hole == null) return;
            foreach (var line in course.OutOfBoundsLines)
            {
                // leftOver is the distance into the current segment where the next dot falls. It
                // carries across segments, so the spacing stays 6 pixels along the whole line.
                float leftOver = 0;
                for (int i = 1; i < line.Length; i++)
                {
                    var from = ToMap(line[i - 1]);
                    var to = ToMap(line[i]);
                    float length = Vector2.Distance(from, to);
                    // A 10 pixel segment starting at leftOver 0 gets dots at 0 and 6; leftOver
                    // ends at 12 and becomes 2 for the next segment.
                    for (; leftOver <= length; leftOver += BoundaryDotPixels)
                    {
                        // A zero-length segment places its dot at the segment start instead of
                        // dividing by zero.
                        var at = Vector2.Lerp(from, to, length > 0f ? leftOver / length : 0f);
                        // Only dots on the picture.
                        if (at.x < -2 || at.y < -2 || at.x > _viewSize.x + 2 || at.y > _viewSize.y + 2) continue;
                        _boundaryDots.Add(at);
                    }
                    leftOver -= length;
                }
            }
        }

        /// <summary>
        /// Flat color per surface; any surface not listed here gets the dark green default.
        /// </summary>
        private static Color32 SurfaceColor(SurfaceType surface)
        {
            switch (surface)
            {
                case SurfaceType.Fairway:  return new Color32(92, 158, 78, 255);
                case SurfaceType.Green:    return new Color32(142, 214, 120, 255);
                case SurfaceType.Rough:    return new Color32(120, 190, 100, 255);
                case SurfaceType.Bunker:   return new Color32(232, 218, 170, 255);
                case SurfaceType.Water:    return new Color32(66, 132, 196, 255);
                case SurfaceType.CartPath:     return new Color32(188, 186, 178, 255);
                default:                   return new Color32(46, 92, 52, 255);
            }
        }

        /// <summary>
        /// Scales each channel by factor, clamping at 255, and always returns full alpha.
        /// </summary>
        private static Color32 Shade(Color32 color, float factor)
        {
            return new Color32(
                (byte)Mathf.Clamp(color.r * factor, 0f, 255f),
                (byte)Mathf.Clamp(color.g * factor, 0f, 255f),
                (byte)Mathf.Clamp(color.b * factor, 0f, 255f), 255);
        }

        /// <summary>
        /// Darkens to 80% any texel whose surface differs from one of its four neighbours, which
        /// draws a thin line at every surface change. The outer ring of texels is skipped so the
        /// neighbour reads stay in range. Texels with no surface are never darkened, but ground
        /// texels next to them are.
        /// </summary>
        private static void OutlineSurfaces(Color32[] pixels, byte[] surfaces, int width, int height)
        {
            for (int row = 1; row < height - 1; row++)
            for (int col = 1; col < width - 1; col++)
            {
                int i = row * width + col;
                byte surface = surfaces[i];
                if (surface == NoSurface) continue;
                // surfaces is only read here, so the order of the scan does not change which
                // texels count as edges.
                bool edge = surfaces[i - 1] != surface || surfaces[i + 1] != surface
                            || surfaces[i - width] != surface || surfaces[i + width] != surface;
                if (edge) pixels[i] = Shade(pixels[i], 0.8f);
            }
        }

        /// <summary>
        /// Stamps each terrain tree as a dark disc with a smaller, offset disc inside it, in
        /// texture pixels, before the texture is uploaded.
        /// </summary>
        private void DrawTrees(Color32[] pixels, byte[] surfaces, int width, int height)
        {
            if (course == null) return;
            var terrain = course.Terrain;
            var data = terrain != null ? terrain.terrainData : null;
            if (data == null) return;
            // Tree positions are normalized to the terrain, so they are scaled by its size and
            // offset by its position to get world points.
            var origin = terrain.transform.position;
            var size = data.size;
            // Texels per meter across the map, used for the disc radius on both axes.
            float pixelsPerMeter = width / _regionWidth;
            var trunk = new Color32(30, 62, 38, 255);
            var foliage = new Color32(44, 84, 48, 255);

            var trees = data.treeInstances;
            for (int i = 0; i < trees.Length; i++)
            {
                var offset = origin + Vector3.Scale(trees[i].position, size) - _origin;
                float sideways = Vector3.Dot(offset, _right);
                float ahead = Vector3.Dot(offset, _up);
                // Same mapping as ToMap, but in texture rows counted from the bottom, so cy grows
                // toward the hole.
                float cx = (sideways / _regionWidth + 0.5f) * width;
                float cy = ahead / _regionLength * height;
                float radius = Mathf.Max(1.2f, TreeRadiusMeters * trees[i].widthScale * pixelsPerMeter);
                // Trees whose disc lies wholly off the texture are skipped.
                if (cx < -radius || cy < -radius || cx > width + radius || cy > height + radius) continue;

                FillDisc(pixels, surfaces, width, height, cx, cy, radius, trunk);
                // The second disc has half the radius and sits toward the upper-left of the first
                // on the map.
                FillDisc(pixels, surfaces, width, height, cx - radius * 0.28f, cy + radius * 0.28f,
                    radius * 0.5f, foliage);
            }
        }

        /// <summary>
        /// Fills the texels whose centres lie within radius of (cx, cy), searching only the clamped
        /// bounding box; texels with no surface keep the background.
        /// </summary>
        private static void FillDisc(Color32[] pixels, byte[] surfaces, int width, int height,
            float cx, float cy, float radius, Color32 color)
        {
            int left = Mathf.Max(0, Mathf.FloorToInt(cx - radius));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt(cx + radius));
            int bottom = Mathf.Max(0, Mathf.FloorToInt(cy - radius));
            int top = Mathf.Min(height - 1, Mathf.CeilToInt(cy + radius));
            float radiusSq = radius * radius;
            for (int row = bottom; row <= top; row++)
            for (int col = left; col <= right; col++)
            {
                float dx = col + 0.5f - cx, dy = row + 0.5f - cy;
                int i = row * width + col;
                if (dx * dx + dy * dy <= radiusSq && surfaces[i] != NoSurface) pixels[i] = color;
            }
        }

        /// <summary>
        /// Replaces the distance-line labels: one per spacing step from mapStart, placed 12 pixels
        /// above its line, until a line would fall within 12 pixels of the top.
        /// </summary>
        private void RebuildLabels()
        {
            foreach (var label in _labels) label.RemoveFromHierarchy();
            _labels.Clear();

            var units = HudText.UnitsOf(controller);
            if (_note != null)
                _note.text = distanceLineSpacing > 0f ? units == DistanceUnit.Yards ? "YARDS" : "METERS" : string.Empty;
            if (distanceLineSpacing <= 0f || _regionLength <= 0f) return;

            for (float distance = distanceLineSpacing; ; distance += distanceLineSpacing)
            {
                float y = DistanceLineY(units, distance);
                // This break is the loop's only exit; it is always reached because y falls as
                // distance grows and the region length was checked to be positive.
                if (y < 12f) break;
                var label = new Label(distance.ToString("F0"))
                {
                    pickingMode = PickingMode.Ignore
                };
                label.AddToClassList("map-label");
                label.style.left = 5f;
                label.style.top = y - 12f;
                _view.Add(label);
                _labels.Add(label);
            }
        }

        /// <summary>
        /// Converts a distance from mapStart, in display units, to a view y; the meters are offset
        /// by marginBehind because the map begins that far behind mapStart.
        /// </summary>
        private float DistanceLineY(DistanceUnit unit, float distance)
        {
            float meters = (float)UnitConversion.ToMeters(unit, distance);
            return (1f - (marginBehind + meters) / _regionLength) * _viewSize.y;
        }

        /// <summary>
        /// World to view pixels: the offset from _origin is projected on the level axes, with x
        /// measured from the centre line and y measured down from the far end; height is ignored.
        /// </summary>
        private Vector2 ToMap(Vector3 world)
        {
            var d = world - _origin;
            float x = (Vector3.Dot(d, _right) / _regionWidth + 0.5f) * _viewSize.x;
            float y = (1f - Vector3.Dot(d, _up) / _regionLength) * _viewSize.y;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Paints the overlays back to front: distance lines, boundary dots, traces, aim line and
        /// guide, pin, drops, other balls, the ball, and finally the pick marks.
        /// </summary>
        private void Draw(MeshGenerationContext context)
        {
            // Nothing is drawn until a texture and a frame exist, so the overlays never use an
            // unset frame.
            if (_texture == null || _regionLength <= 0f || controller == null) return;
            var painter = context.painter2D;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;

            DrawDistanceLines(painter);
            DrawBoundary(painter);
            DrawTraces(painter);

            bool holedOut = hole != null && hole.IsHoledOut;
            if (hole != null)
            {
                // The aim line and guide show only while the ball is at rest and the hole is still
                // in play.
                if (!holedOut && !controller.IsBallMoving)
                {
                    DrawAimLine(painter);
                    if (_guide) DrawGuide(painter);
                }
                DrawPin(painter, ToMap(VectorConversions.ToUnity(hole.CupPosition)));
                DrawDrops(painter);
            }

            DrawCompanions(painter);

            // The ball is hidden once the hole is holed out.
            if (!holedOut && controller.Ball != null)
                DrawBall(painter, ToMap(controller.Ball.ContactPoint));
            DrawPick(painter);
        }

        // The relief options' drop spots as rings, the chosen one larger and in gold. Local rule
        // options are not drawn.
        private void DrawDrops(Painter2D painter)
        {
            var offer = hole.Relief;
            if (offer == null) return;
            for (int i = 0; i < offer.Options.Count; i++)
            {
                var option = offer.Options[i];
                if (option.Kind == DropKind.FairwayDrop) continue;
                // ReliefChoice is compared with the option's index in Options; the chosen ring is
                // larger, 6 against 4.5, and drawn in gold.
                bool chosen = i == hole.ReliefChoice;
                var at = ToMap(VectorConversions.ToUnity(option.Spot));
                // Each ring is stroked twice, dark and wider underneath, so it stands out on pale
                // ground.
                painter.strokeColor = new Color(0, 0, 0, 0.6f);
                painter.lineWidth = chosen ? 4f : 3f;
                painter.BeginPath();
                painter.Arc(at, chosen ? 6f : 4.5f, Angle.Degrees(0), Angle.Degrees(360));
                painter.Stroke();
                painter.strokeColor = chosen
                    ? new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 1f)
                    : new Color(1f, 1f, 1f, 0.9f);
                painter.lineWidth = chosen ? 2f : 1.4f;
                painter.BeginPath();
                painter.Arc(at, chosen ? 6f : 4.5f, Angle.Degrees(0), Angle.Degrees(360));
                painter.Stroke();
            }
        }

        // Faint yard (or meter) lines across the picture, labeled along the left edge.
        private void DrawDistanceLines(Painter2D painter)
        {
            if (distanceLineSpacing <= 0f) return;
            var units = HudText.UnitsOf(controller);
            painter.strokeColor = new Color(1f, 1f, 1f, 0.2f);
            painter.lineWidth = 1f;
            // Same stepping and stopping rule as RebuildLabels, so each line matches its label.
            for (float distance = distanceLineSpacing; ; distance += distanceLineSpacing)
            {
                float y = DistanceLineY(units, distance);
                if (y < 12f) break;
                painter.BeginPath();
                painter.MoveTo(new Vector2(0, y));
                painter.LineTo(new Vector2(_viewSize.x, y));
                painter.Stroke();
            }
        }

        // White dots with a dark rim along every out-of-bounds line.
        private void DrawBoundary(Painter2D painter)
        {
            // Each dot is a 2.2 pixel dark disc under a 1.3 pixel white one.
            foreach (var dot in _boundaryDots)
            {
                painter.fillColor = new Color(0f, 0f, 0f, 0.5f);
                painter.BeginPath();
                painter.Arc(dot, 2.2f, Angle.Degrees(0), Angle.Degrees(360));
                painter.Fill();
                painter.fillColor = new Color(1f, 1f, 1f, 0.95f);
                painter.BeginPath();
                painter.Arc(dot, 1.3f, Angle.Degrees(0), Angle.Degrees(360));
                painter.Fill();
            }
        }

        private void DrawTraces(Painter2D painter)
        {
            // Playback time of the ball in flight, used to cut the latest trace at the current
            // moment.
            double now = controller.Ball != null ? controller.Ball.PlaybackTime : 0d;
            for (int t = 0; t < _traces.Count; t++)
            {
                var trace = _traces[t];
                bool latest = t == _traces.Count - 1;
                // Only the latest, unfinished trace is drawn in part, and only while the ball
                // moves.
                bool flying = latest && !trace.Finished && controller.IsBallMoving;
                // Age counts back from the newest: with maxTraces 8 and 8 traces, the oldest has
                // age 7/8 and alpha about 0.20, and the one just before the latest has 1/8 and
                // about 0.46.
                float age = (_traces.Count - 1 - t) / (float)Mathf.Max(1, maxTraces);
                Color color = latest
                    ? new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 1f)
                    : new Color(1f, 1f, 1f, Mathf.Lerp(0.5f, 0.16f, age));

                painter.strokeColor = color;
                painter.lineWidth = latest ? 2f : 1.2f;
                painter.BeginPath();
                painter.MoveTo(ToMap(trace.Points[0]));
                Vector2 headAt = ToMap(trace.Points[0]);
                for (int i = 1; i < trace.Points.Count; i++)
                {
                    // Stops at the first sample later than now; Times and Points have the same
                    // count by construction.
                    if (flying && trace.Times[i] > now) break;
                    headAt = ToMap(trace.Points[i]);
                    painter.LineTo(headAt);
                }
                // The line then runs to the ball itself, so the trace ends exactly at the ball
                // between samples.
                if (flying) { headAt = ToMap(controller.Ball.ContactPoint); painter.LineTo(headAt); }
                painter.Stroke();

                // Finished traces get a dot at their end point; a flying trace has the ball there
                // instead.
                if (!flying)
                {
                    painter.fillColor = color;
                    painter.BeginPath();
                    painter.Arc(headAt, latest ? 2.6f : 1.8f, Angle.Degrees(0), Angle.Degrees(360));
                    painter.Fill();
                }
            }
        }

        private void DrawAimLine(Painter2D painter)
        {
            var setup = controller.PlayArea.GetShotSetup();
            var start = VectorConversions.ToUnity(setup.StartPosition);
            var ahead = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            // The dashes cover the pin distance along the aim heading, held between 25 and 260
            // meters: a pin at 10 still gets 25, and a pin at 400 gets 260.
            float length = Mathf.Clamp((float)hole.DistanceToPin, 25f, 260f);
            var from = ToMap(start);
            var to = ToMap(start + ahead * length) - from;
            float pixels = to.magnitude;
            // Too short for a single dash.
            if (pixels < 2f) return;
            var dir = to / pixels;
            painter.strokeColor = new Color(1f, 1f, 1f, 0.75f);
            painter.lineWidth = 1.2f;
            // Dashes of 4 pixels every 8, starting 6 pixels out from the start; the last dash is
            // cut at the line's end.
            for (float d = 6f; d < pixels; d += 8f)
            {
                painter.BeginPath();
                painter.MoveTo(from + dir * d);
                painter.LineTo(from + dir * Mathf.Min(pixels, d + 4f));
                painter.Stroke();
            }
        }

        // Ticks across the aim line where each run along it starts and ends, and an arc at the
        // expected carry.
        private void DrawGuide(Painter2D painter)
        {
            if (controller.PlayArea == null) return;
            var setup = controller.PlayArea.GetShotSetup();
            var start = VectorConversions.ToUnity(setup.StartPosition);
            var ahead = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            var across = Vector3.Cross(Vector3.up, ahead); // the shot's sideways, in the map's plane
            // Converts 7 pixels to meters using the vertical scale; since the region keeps the
            // view's aspect, the tick spans about the same on screen in any direction.
            float tickHalf = 7f * _regionLength / Mathf.Max(1f, _viewSize.y); // ~7 px across
            foreach (var run in _runs)
            {
                // Water and bunker edges get their own tint; every other run is light green.
                Color tick = run.Surface == SurfaceType.Water ? new Color(0.55f, 0.82f, 1f, 1f)
                           : run.Surface == SurfaceType.Bunker ? new Color(1f, 0.93f, 0.68f, 1f)
                           : new Color(0.72f, 1f, 0.62f, 1f);
                Tick(painter, start + ahead * (float)run.From, across * tickHalf, tick);
                if (!run.Open) Tick(painter, start + ahead * (float)run.To, across * tickHalf, tick);
            }
            // With no carry, as on the green or with a putter, no arc is drawn.
            if (_carry < 1) return;

            // An arc out to CarryArcDegrees either way, at the carry the player will hit.
            painter.strokeColor = new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 0.95f);
            painter.lineWidth = 1.6f;
            painter.BeginPath();
            // Steps of 13/6 degrees give 13 points from -13 to 13; the 0.01 slack keeps the last
            // point despite rounding as the angle accumulates.
            for (float angle = -CarryArcDegrees; angle <= CarryArcDegrees + 0.01f; angle += CarryArcDegrees / 6f)
            {
                var p = ToMap(start + Quaternion.AngleAxis(angle, Vector3.up) * ahead * (float)_carry);
                // The first point starts the path and each later one extends it.
                if (angle <= -CarryArcDegrees + 0.01f) painter.MoveTo(p); else painter.LineTo(p);
            }
            painter.Stroke();
        }

        /// <summary>
        /// A line across the aim at a world point, drawn dark and wide first and then in color over
        /// it.
        /// </summary>
        private void Tick(Painter2D painter, Vector3 world, Vector3 half, Color color)
        {
            var from = ToMap(world - half);
            var to = ToMap(world + half);
            painter.strokeColor = new Color(0, 0, 0, 0.6f);
            painter.lineWidth = 3.2f;
            painter.BeginPath(); painter.MoveTo(from); painter.LineTo(to); painter.Stroke();
            painter.strokeColor = color;
            painter.lineWidth = 1.6f;
            painter.BeginPath(); painter.MoveTo(from); painter.LineTo(to); painter.Stroke();
        }

        /// <summary>
        /// A 12 pixel white staff above the cup with a dark outline, and a red triangular flag to
        /// the right of its top.
        /// </summary>
        private static void DrawPin(Painter2D painter, Vector2 cup)
        {
            var top = cup + new Vector2(0, -12f);
            painter.strokeColor = new Color(0, 0, 0, 0.55f);
            painter.lineWidth = 3f;
            painter.BeginPath(); painter.MoveTo(cup); painter.LineTo(top); painter.Stroke();
            painter.strokeColor = Color.white;
            painter.lineWidth = 1.4f;
            painter.BeginPath(); painter.MoveTo(cup); painter.LineTo(top); painter.Stroke();
            painter.fillColor = new Color(0.93f, 0.26f, 0.22f, 1f);
            painter.BeginPath();
            painter.MoveTo(top);
            painter.LineTo(top + new Vector2(8f, 3f));
            painter.LineTo(top + new Vector2(0f, 6f));
            painter.ClosePath();
            painter.Fill();
        }

        /// <summary>
        /// A white 3 pixel ball on a 4.6 pixel dark disc.
        /// </summary>
        private static void DrawBall(Painter2D painter, Vector2 position)
        {
            painter.fillColor = new Color(0, 0, 0, 0.65f);
            painter.BeginPath();
            painter.Arc(position, 4.6f, Angle.Degrees(0), Angle.Degrees(360));
            painter.Fill();
            painter.fillColor = Color.white;
            painter.BeginPath();
            painter.Arc(position, 3f, Angle.Degrees(0), Angle.Degrees(360));
            painter.Fill();
        }

        // The other balls in play, with their colors and letters, as pushed in by the caller.
        private readonly List<MapBall> _companions = new List<MapBall>();
        /// <summary>
        /// Pool of letter labels; entries past the used count are hidden, not removed.
        /// </summary>
        private readonly List<Label> _companionLabels = new List<Label>();

        /// <summary>
        /// A world position and a color for a dot, plus optional letters; the color's alpha is
        /// ignored when drawn.
        /// </summary>
        public struct MapBall
        {
            public Vector3 Position;
            public Color Color;
            public string Letters;
        }

        /// <summary>
        /// Copies the list, so the caller may reuse its own, and null clears all other balls. Their
        /// labels move only on this call and on texture rebuilds, not on repaints.
        /// </summary>
        public void ShowCompanions(IReadOnlyList<MapBall> balls)
        {
            _companions.Clear();
            if (balls != null) for (int i = 0; i < balls.Count; i++) _companions.Add(balls[i]);
            PlaceCompanionLabels();
            Repaint();
        }

        // Each ball's letters beside its dot; labels are reused, and hidden when not needed.
        private void PlaceCompanionLabels()
        {
            // Labels go only to balls with letters whose spot is on the view, with room left at
            // the top (8 pixels) and at the right (14 pixels).
            int used = 0;
            if (_view != null && _regionLength > 0f && _viewSize.y > 0f)
                foreach (var ball in _companions)
                {
                    var at = ToMap(ball.Position);
                    if (string.IsNullOrEmpty(ball.Letters) || at.x < 0 || at.y < 8f
                        || at.x > _viewSize.x - 14f || at.y > _viewSize.y) continue;
                    // The pool grows by one label when all existing labels are in use.
                    if (used == _companionLabels.Count)
                    {
                        var label = new Label { pickingMode = PickingMode.Ignore };
                        label.AddToClassList("map-label");
                        label.AddToClassList("map-label--mark");
                        _companionLabels.Add(label);
                    }
                    var labelEl = _companionLabels[used++];
                    // Re-adds a label that is not attached to the view.
                    if (labelEl.parent != _view) _view.Add(labelEl);
                    labelEl.text = ball.Letters;
                    labelEl.style.left = at.x + 4f;
                    labelEl.style.top = at.y - 14f;
                    labelEl.style.display = DisplayStyle.Flex;
                }
            // Labels left over from an earlier call are hidden.
            for (int i = used; i < _companionLabels.Count; i++)
                _companionLabels[i].style.display = DisplayStyle.None;
        }

        private void DrawCompanions(Painter2D painter)
        {
            // Every ball gets a dark 3.9 pixel disc and a 2.5 pixel disc in its color at full
            // opacity, with no check that it lies on the view.
            foreach (var ball in _companions)
            {
                var at = ToMap(ball.Position);
                painter.fillColor = new Color(0, 0, 0, 0.65f);
                painter.BeginPath();
                painter.Arc(at, 3.9f, Angle.Degrees(0), Angle.Degrees(360));
                painter.Fill();
                painter.fillColor = new Color(ball.Color.r, ball.Color.g, ball.Color.b, 1f);
                painter.BeginPath();
                painter.Arc(at, 2.5f, Angle.Degrees(0), Angle.Degrees(360));
                painter.Fill();
            }
        }

        /// <summary>
        /// One shot's sampled flight: Points and Times are parallel lists, and Finished stops the
        /// partial drawing.
        /// </summary>
        private sealed class Trace
        {
            public ShotResult Result;
            /// <summary>
            /// Seconds of flight sampled, taken from the ball's EndTime when a ball exists, and
            /// otherwise from the result's total time.
            /// </summary>
            public double EndTime;
            public bool Finished;
            public readonly List<Vector3> Points = new List<Vector3>();
            public readonly List<double> Times = new List<double>();
        }
    }
}
