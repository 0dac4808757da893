using System;
using System.Globalization;
using System.Collections.Generic;
using LannoRex.Game;
using LannoRex.Physics;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class HoleHudPanel : MonoBehaviour
    {
        [SerializeField] private HoleController hole;
        [SerializeField] private ShotController controller;
        [SerializeField] private HudToast toast;
        // Optional: shows the wind in the hole strip (relative to the aim: an arrow pointing
        // up is a wind from behind).
        [Tooltip("Optional: shows the wind in the hole strip (relative to the aim: an arrow pointing up is a wind from behind).")]
        [SerializeField] private WindController wind;
        // Optional: a round on a generated course; the venue card then carries the score so far.
        [Tooltip(
            "Optional: a round on a generated course; the venue card then carries the score so far.")]
        [SerializeField] private CoursePlayer course;
        // Optional: the weather and the course's set-up, shown under the hole, and what they
        // make a shot play like.
        [Tooltip("Optional: the weather and the course's set-up, shown under the hole, and what " +
                 "they make a shot play like.")]
        [SerializeField] private ConditionsController conditions;

        // Distance units live in the game settings menu (Yards or Meters); this just mirrors
        // whatever is selected there.
        private DistanceUnit Units => HudText.UnitsOf(controller);

        // Beyond this distance to the pin (70 yards) the flag carries a distance tag.
        private const double PinTagBeyondMeters = 64.008;
        // How far above the cup the tag is anchored.
        private const float PinTagHeight = 3.2f;

        private VisualElement _panel;
        private VisualElement _hudRoot;
        // The course's name, on its own line above the hole's name.
        private Label _venueCourse;
        private Label _venueTitle;
        private Label _venueSubtitle;
        private Label _strokes;
        private Label _distance;
        private VisualElement _distanceDivider;
        private Label _elevation;
        private Label _lie;
        private VisualElement _lieStat;
        private VisualElement _lieDivider;
        // The note under the lie figure.
        private Label _lieSurface;
        // What the stance tile last said, and where the ball lay then; forgotten once the ball moves.
        private StanceHudText.Mentioned _stanceSaid;
        private Vec3? _stanceSaidAt;
        // Under the distance to the pin: what the shot plays like, and the climb to the cup beside
        // it with a triangle pointing the way the ground goes.
        private Label _distancePlays;
        private VisualElement _distanceArrow;
        private Label _distanceClimb;
        private double? _playsLikeMeters;   // the figure the plays-like block is carrying
        private bool _playsLikeShown;       // ...and that block is on for this shot
        private int _climbSign;             // which way the last climb triangle pointed
        private Label _aim;
        private VisualElement _windStat;
        private VisualElement _windDivider;
        private VisualElement _windArrow;
        private Label _windSpeed;
        private Label _venueConditions;
        private VisualElement _playsLike;
        private VisualElement _playsLikeDivider;
        private Label _playsLikeValue;
        private string _playsLikeKey;   // what the "plays like" figure was worked out for
        // On the green, the read of the putt: the break and the pace to roll the ball to the cup;
        // see PuttRead.
        private VisualElement _read;
        private VisualElement _readDivider;
        private Label _readValue;
        private VisualElement _pace;
        private VisualElement _paceDivider;
        private Label _paceLabel;
        private Label _paceValue;
        // The club selection, looked up once.
        private ClubSelection _clubs;
        private bool _clubsLookedUp;
        // The pin distance beside the flag itself, for shots made from far back.
        private Label _pinTag;
        /// <summary>
        /// -1 is never a distance to the pin, so the first frame the tag shows always writes its
        /// text.
        /// </summary>
        private double _pinTagMeters = -1;
        private DistanceUnit _pinTagUnit = DistanceUnit.Yards;
        private HoleFlyover _flyover;
        private bool _flyoverLookedUp;
        // The watched round being replayed, when there is one.
        private RoundWatchRunner _watch;

        private void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;

            // The safe-area layout component, added at runtime so existing scenes need no change.
            var layout = GetComponent<HudLayout>();
            // The component is added when missing, so the HUD works without it being set up in the
            // scene.
            if (layout == null) layout = gameObject.AddComponent<HudLayout>();
            layout.EnsureAttached();

            _panel = root.Q<VisualElement>("hole-panel");
            _hudRoot = root.Q<VisualElement>("hud-root");
            _venueTitle = root.Q<Label>("venue-title");
            _venueSubtitle = root.Q<Label>("venue-subtitle");
            _venueCourse = VenueCourse(_venueTitle);
            _strokes = root.Q<Label>("hole-strokes");
            _distance = root.Q<Label>("hole-distance");
            _distanceDivider = DividerBefore(_distance?.parent);
            _elevation = root.Q<Label>("hole-elevation");
            _lie = root.Q<Label>("hole-lie");
            _lieStat = _lie?.parent;
            _lieDivider = DividerBefore(_lieStat);
            _lieSurface = root.Q<Label>("hole-lie-surface");
            _distancePlays = root.Q<Label>("hole-distance-plays");
            _distanceArrow = root.Q<VisualElement>("hole-distance-climb-arrow");
            _distanceClimb = root.Q<Label>("hole-distance-climb");
            // The plays-like state is reset on every enable, so a figure from before a disable is
            // never shown.
            _playsLikeMeters = null; _playsLikeShown = false; _climbSign = 0;
            // Draw callbacks added here are removed in OnDisable, so they are not added twice
            // across enable cycles.
            if (_distanceArrow != null) _distanceArrow.generateVisualContent += DrawClimbArrow;
            _aim = root.Q<Label>("hole-aim");
            _windStat = root.Q<VisualElement>("hole-wind");
            _windDivider = root.Q<VisualElement>("hole-wind-divider");
            _windArrow = root.Q<VisualElement>("hole-wind-arrow");
            _windSpeed = root.Q<Label>("hole-wind-speed");
            _venueConditions = root.Q<Label>("venue-conditions");
            _playsLike = root.Q<VisualElement>("hole-playslike");
            _playsLikeDivider = root.Q<VisualElement>("hole-playslike-divider");
            _playsLikeValue = root.Q<Label>("hole-playslike-value");
            _playsLikeKey = null;
            _read = root.Q<VisualElement>("hole-read");
            _readDivider = root.Q<VisualElement>("hole-read-divider");
            _readValue = root.Q<Label>("hole-read-value");
            _pace = root.Q<VisualElement>("hole-pace");
            _paceDivider = root.Q<VisualElement>("hole-pace-divider");
            _paceLabel = root.Q<Label>("hole-pace-label");
            _paceValue = root.Q<Label>("hole-pace-value");
            AddPinTag();
            if (_windArrow != null) _windArrow.generateVisualContent += DrawWindArrow;
            if (wind != null) wind.Changed += Refresh;
            if (conditions != null) conditions.Changed += Refresh;

            if (_panel != null) _panel.style.display = DisplayStyle.Flex;

            if (hole != null)
            {
                hole.StateChanged += Refresh;
                hole.Restarted += HandleRestarted;
                hole.PickedUpWithoutAStroke += ShowPickedUp;
            }

            if (controller != null)
            {
                controller.ShotFinished += HandleShotFinished;
                if (controller.App != null)
                {
                    controller.App.SettingsChanged += Refresh;
                    controller.App.ActivePlayerChanged += Refresh;
                }
            }

            // The watcher is cached so OnDisable unsubscribes from the same object it subscribed
            // to, even if course.Watcher changes meanwhile.
            _watch = course != null ? course.Watcher : null;
            if (_watch != null) _watch.Changed += Refresh;
        }

        private void OnDisable()
        {
            if (_pinTag != null) _pinTag.RemoveFromHierarchy();
            _pinTag = null;
            if (_windArrow != null) _windArrow.generateVisualContent -= DrawWindArrow;
            if (_distanceArrow != null) _distanceArrow.generateVisualContent -= DrawClimbArrow;
            if (wind != null) wind.Changed -= Refresh;
            if (conditions != null) conditions.Changed -= Refresh;
            if (hole != null)
            {
                hole.StateChanged -= Refresh;
                hole.Restarted -= HandleRestarted;
                hole.PickedUpWithoutAStroke -= ShowPickedUp;
            }

            if (controller != null)
            {
                controller.ShotFinished -= HandleShotFinished;
                if (controller.App != null)
                {
                    controller.App.SettingsChanged -= Refresh;
                    controller.App.ActivePlayerChanged -= Refresh;
                }
            }

            if (_watch != null) _watch.Changed -= Refresh;
            _watch = null;
        }

        /// <summary>
        /// The first refresh waits for Start, by which point other components' OnEnable calls have
        /// run.
        /// </summary>
        private void Start() => Refresh();

        // The pin tag, hidden; LateUpdate shows it when the flag is far.
        private void AddPinTag()
        {
            if (_hudRoot == null) return;
            // A tag left behind by an earlier enable is removed first, so only one "pin-tag" ever
            // exists.
            _hudRoot.Q<Label>("pin-tag")?.RemoveFromHierarchy();
            _pinTag = new Label { name = "pin-tag", pickingMode = PickingMode.Ignore };
            _pinTag.AddToClassList("pin-tag");
            _pinTag.style.position = Position.Absolute;
            _pinTag.style.display = DisplayStyle.None;
            _pinTagMeters = -1;
            // Index 0 makes the tag the HUD root's first child, so it draws beneath the rest of
            // the HUD.
            _hudRoot.Insert(0, _pinTag);
        }

        // Decides whether the tag is wanted this frame and, if so, places it over the cup.
        // When it isn't (or the cup is off-screen or behind the camera) the tag is hidden.
        private void LateUpdate()
        {
            if (_pinTag == null) return;
            var cam = Camera.main;

            bool wanted = cam != null && _pinTag.panel != null && PinTagWanted();
            var cup = Vector3.zero;
            if (wanted)
            {
                cup = VectorConversions.ToUnity(hole.CupPosition);
                var viewport = cam.WorldToViewportPoint(cup);
                // z > 0 means the cup is in front of the camera. The 2% side and 4% top and bottom
                // margins hide the tag before it can be clipped at the screen's edge.
                wanted = viewport.z > 0f && viewport.x > 0.02f && viewport.x < 0.98f
                         && viewport.y > 0.04f && viewport.y < 0.96f;
            }

            _pinTag.style.display = wanted ? DisplayStyle.Flex : DisplayStyle.None;
            if (!wanted) return;

            double meters = hole.DistanceToPin;
            var unit = Units;
            // The text is rebuilt only when the distance or the unit changes, not every frame.
            if (meters != _pinTagMeters || unit != _pinTagUnit)
            {
                _pinTagMeters = meters;
                _pinTagUnit = unit;
                _pinTag.text = UnitFormat.Distance(meters, unit, 0);
            }

            // The point above the cup in panel space, then in the HUD root's local space, where
            // the tag is absolutely positioned.
            var panelPoint = RuntimePanelUtils.CameraTransformWorldToPanel(
                _pinTag.panel, cup + Vector3.up * PinTagHeight, cam);
            // Absolute left/top are relative to the HUD root, so the panel point is moved into its
            // local space.
            var hudPoint = _hudRoot.WorldToLocal(panelPoint);
            _pinTag.style.left = hudPoint.x;
            _pinTag.style.top = hudPoint.y;
        }

        // Whether the pin tag is wanted at all: the HUD shown, the hole in play, the ball at
        // rest, no cinematic, menu or flyover running, and the pin far off the green.
        private bool PinTagWanted()
        {
            if (hole == null || _hudRoot == null || _panel == null ||
                _panel.resolvedStyle.display != DisplayStyle.Flex || hole.IsHoledOut)
                return false;
            if (controller != null && controller.IsBallMoving) return false;
            if (_hudRoot.ClassListContains("hud--cinematic") || _hudRoot.ClassListContains("hud--menu-open"))
                return false;
            if (course != null && course.Drill != null && course.Drill.Station != null
                && course.Drill.Station.Drop == DrillDropKind.Tee) return false;
            if (!_flyoverLookedUp)
            {
                _flyoverLookedUp = true;
                // The flyover is searched for once. A HoleFlyover added later is never found.
                _flyover = FindFirstObjectByType<HoleFlyover>();
            }

            if (_flyover != null && _flyover.IsPlaying) return false;
            // 64.008 m is 70 yards. A ball on the green never gets the tag, however far the putt.
            return hole.DistanceToPin > PinTagBeyondMeters && hole.Lie != SurfaceType.Green;
        }

        // The distance to the pin: whole units off the green; on it, feet, or metres to a tenth.
        private string PinDistance(double meters, bool onGreen)
        {
            var unit = Units;
            if (!onGreen) return UnitFormat.Distance(meters, unit, 0);
            if (unit != DistanceUnit.Yards)
                return UnitFormat.Distance(meters, unit, 1);
            // On the green in yards the distance is in whole feet. For example, 3 m shows "10 FT".
            return UnitConversion.MetersToFeet(meters).ToString("F0", CultureInfo.InvariantCulture) + " FT";
        }

        private void Refresh()
        {
            if (hole == null || _panel == null) return;

            // The unit is a game setting now (Yards or Meters), chosen in the settings menu.
            var unit = Units;

            var app = controller != null ? controller.App : null;
            bool multi = app != null && app.PlayerCount > 1;
            // With no app the first player, index 0, is used for the tees and the card.
            int active = app != null ? app.ActivePlayerIndex : 0;
            bool drilling = course != null && course.Drill != null;
            bool longDrive = drilling && course.Drill.Station != null && course.Drill.Station.Drop == DrillDropKind.Tee;
            // HoleNumber counts from 1; the drill and short-game names are indexed from 0.
            string hname = drilling ? CourseDrillRunner.HoleName(hole.HoleNumber - 1)
                : (course != null && course.ShortGame != null)
                    ? course.ShortGame.HoleName(hole.HoleNumber - 1)
                    : "HOLE " + hole.HoleNumber;
            // A watched round names its player after the hole; everything else leads with whose
            // go it is when more than one is playing.
            var watch = course != null ? course.Watcher : null;
            if (watch != null)
                Set(_venueTitle, hname + "   ·   " + watch.Round.PlayerName.ToUpperInvariant());
            else
                Set(_venueTitle, multi
                    ? "TO PLAY · " + app.ActivePlayer.name.ToUpperInvariant() + " · P" + (active + 1) + " · " + hname
                    : hname);

            bool courseKnown = course != null && course.Course != null && !string.IsNullOrEmpty(course.Course.name);
            Set(_venueCourse, courseKnown ? course.Course.name.Trim().ToUpperInvariant() : string.Empty);
            if (_venueCourse != null) _venueCourse.style.display = courseKnown ? DisplayStyle.Flex : DisplayStyle.None;

            // The subtitle is rebuilt each refresh from parts; the pieces that don't apply
            // simply aren't there.
            var parts = new List<string>();
            bool shortGame = course != null && course.ShortGame != null;
            if (shortGame)
            {
                parts.Add("SHORT GAME");
                if (app != null && app.Conditions != null)
                    parts.Add(ShortGameText.Stimp(app.Conditions.greens));
            }
            else if (!drilling)
            {
                // The hole's length from the tees played, when the course knows it.
                double length = hole.HoleLength;
                if (course != null && course.Course != null)
                {
                    var museum = course.Yardage;
                    int index = course.HoleIndex;
                    float teed = museum.Of(index, course.TeedOffFrom(active) ?? course.TeesOf(active));
                    // A yardage under 1 counts as unknown and the hole's own length is kept.
                    if (teed >= 1f) length = teed;
                }
                parts.Add("PAR " + hole.Par);
                parts.Add(UnitFormat.Distance(length, unit, 0));
            }
            // Tees are named for a course round and for the long-drive drill only.
            if (course != null && course.Course != null && !shortGame && (!drilling || longDrive))
                parts.Add(TeeLabels.Phrase(course.TeedOffFrom(active) ?? course.TeesOf(active)));
            if (watch != null)
            {
                if (watch.ScoreLine.Length > 0) parts.Add(watch.ScoreLine);
            }
            else if (!drilling && !shortGame && course != null && course.Card != null)
            {
                string through = RoundTally.ThroughLine(course.Card, active);
                string payable = RoundTally.StrokesHereText(
                    ScorecardPanel.DotsFor(course.Card, active, course.HoleIndex, course.Format));
                if (through.Length > 0) parts.Add(through);
                if (payable.Length > 0) parts.Add(payable);
                // The cap the round's tally carries on this hole.
                if (hole.MaxScore > 0) parts.Add("MAX " + hole.MaxScore.ToString(CultureInfo.InvariantCulture));
                if (hole.AutoPutt == AutoPutt.BySkill) parts.Add("AUTO-PUTT");
            }
            // When the conditions line below is shown it carries the altitude, so it isn't
            // repeated on this strip.
            string alt = null;
            // Altitudes within 150 m of sea level are left off. For example, 1600 m reads "ALT
            // 5,249 FT" in yards and "ALT 1,600 M" in metres.
            if (app != null && app.PlaysAtPlaceAltitude && Math.Abs(app.AltitudeInEffect) >= 150)
                alt = "ALT " + (unit == DistanceUnit.Yards
                    ? UnitConversion.MetersToFeet(app.AltitudeInEffect).ToString("N0", CultureInfo.InvariantCulture) + " FT"
                    : app.AltitudeInEffect.ToString("N0", CultureInfo.InvariantCulture) + " M");
            bool liveCourse = _venueConditions != null && conditions != null && conditions.Current != null;
            // When the conditions line shows, RefreshConditions appends the altitude there
            // instead.
            if (alt != null && !liveCourse) parts.Add(alt);
            // Non-breaking spaces inside each part, so a part never wraps apart.
            for (int i = 0; i < parts.Count; i++) parts[i] = parts[i].Replace(' ', '\u00A0');
            // The separator ends in ordinary spaces, so the line can wrap only after a dot and
            // never inside a part.
            string sub = string.Join("\u00A0\u00A0\u00A0·   ", parts);
            Set(_venueSubtitle, sub);
            if (_venueSubtitle != null) _venueSubtitle.style.display = sub.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (hole.IsHoledOut)
            {
                Set(_strokes, hole.Strokes.ToString());
                Set(_distance, hole.Ending == HoleEnding.PickedUp || hole.Ending == HoleEnding.Conceded ? "PICKED UP" : "HOLED");
                Set(_elevation, "–");
            }
            else
            {
                // Strokes counts strokes taken, so the number shown is the stroke about to be
                // played.
                Set(_strokes, (hole.Strokes + 1).ToString());
                Set(_distance, HudText.WithSmallUnit(PinDistance(hole.DistanceToPin, hole.Lie == SurfaceType.Green)));
                Set(_elevation, HudText.WithSmallUnit(Elevation(hole.CupPosition.Y - hole.BallPosition.Y, unit)));
            }
            // An aim within 0.01° of the pin counts as aiming straight at it.
            Set(_aim, Math.Abs(hole.AimOffsetDeg) < 0.01 ? "PIN" : UnitFormat.Direction(UnitConversion.DegToRad(hole.AimOffsetDeg)));
            // The line from a fresh tee tells you where to aim rather than where the pin is.
            bool shotHole = !drilling || longDrive;
            // This rewrites the "PIN" set just above when the ball sits on the tee.
            if (_aim != null && !hole.IsHoledOut && hole.OnTee
                && Math.Abs(hole.AimOffsetDeg) < 0.01 && shotHole)
                _aim.text = hole.Par == 3 ? "GREEN" : "FAIRWAY";

            // The long-drive station has no pin to measure to.
            Show(_distance != null ? _distance.parent : null, _distanceDivider, !longDrive);

            // Order matters: RefreshPlaysLike sets _playsLikeShown, _playsLikeMeters and the read
            // block's display, which RefreshDistanceNote, RefreshLie and RefreshWind then read.
            bool readingPutt = RefreshPlaysLike(unit, app);
            RefreshDistanceNote(unit, app, readingPutt, longDrive);
            RefreshLie(app, readingPutt);
            RefreshWind(unit);
            RefreshConditions(unit, alt);
        }

        // The notes under the distance to the pin: what the shot plays like, and the climb of
        // the cup over the ball with its triangle.
        private void RefreshDistanceNote(DistanceUnit unit, LannoRexApp app, bool putting, bool longDrive)
        {
            bool shotSetup = app != null && !hole.IsHoledOut && !putting && !longDrive;
            double climb = hole.CupPosition.Y - hole.BallPosition.Y;
            string claim = shotSetup && _playsLikeShown
                ? HoleNoteText.PlaysLike(_playsLikeMeters, hole.DistanceToPin, unit) : string.Empty;
            int sign = shotSetup ? HoleNoteText.ClimbSign(climb, unit) : 0;
            Set(_distancePlays, claim);
            Set(_distanceClimb, sign != 0 ? HoleNoteText.Climb(climb, unit) : string.Empty);
            if (_distanceArrow == null) return;
            _distanceArrow.style.display = sign != 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // With no plays-like text beside it, the triangle loses its left margin and sits
            // flush. Otherwise the stylesheet's margin applies.
            _distanceArrow.style.marginLeft = claim.Length > 0 ? StyleKeyword.Null : new StyleLength(0f);
            // DrawClimbArrow reads _climbSign, so the mesh is repainted only when the triangle's
            // direction actually flips.
            if (sign != _climbSign) { _climbSign = sign; _distanceArrow.MarkDirtyRepaint(); }
        }

        // The lie tile: what staying in this lie costs, and the slope of the stance when the
        // uneven-lies setting puts one under the ball.
        private void RefreshLie(LannoRexApp app, bool putting)
        {
            bool liePenaltiesOn = app == null || app.Settings == null || app.Settings.liePenalties;
            bool puttingClub = putting || PutterInHand;
            int lossPercent = hole.IsHoledOut ? 0
                : LieHudText.CarryLossPercent(hole.Lie, hole.DistanceToPin, liePenaltiesOn, puttingClub);
            StanceSlope? sloping = !hole.IsHoledOut && app != null
                ? UnevenLies.For(hole, app.Settings, app.ActivePlayer.handedness,
                    puttingClub ? ShotKind.Putt : ShotKind.Full) : null;
            // What the tile said holds only while the ball stays where it was said.
            if (!sloping.HasValue || !_stanceSaidAt.HasValue ||
                (hole.BallPosition - _stanceSaidAt.Value).HorizontalMagnitude > 0.01)
                _stanceSaid = default;
            // The position is recorded only while there is a stance slope. With none, the next
            // slope always counts as new.
            _stanceSaidAt = sloping.HasValue ? hole.BallPosition : (Vec3?)null;
            var stance = StanceHudText.For(
                lossPercent, hole.Lie, sloping, ShotPlaysLike.StanceShare(sloping, HeldClub), _stanceSaid, out _stanceSaid);
            Set(_lie, stance.Shown ? stance.Value : "–");
            Set(_lieSurface, stance.Note);
            Show(_lieStat, _lieDivider, stance.Shown);
        }

        // A triangle in the text's colour, pointing up when the cup sits above the ball and
        // down when below.
        private void DrawClimbArrow(MeshGenerationContext context)
        {
            var rect = context.visualElement.contentRect;
            if (rect.width < 2f || rect.height < 2f || _climbSign == 0) return;

            var color = context.visualElement.resolvedStyle.color;
            // The arrow takes the text's colour but is always drawn fully opaque.
            color.a = 1f;
            var painter = context.painter2D;
            painter.fillColor = color;
            painter.BeginPath();
            // A positive sign puts the tip at the top, meaning the cup is above the ball.
            float tipY = _climbSign > 0 ? 0f : rect.height;
            float baseY = _climbSign > 0 ? rect.height : 0f;
            painter.MoveTo(new Vector2(rect.width * 0.5f, tipY));
            painter.LineTo(new Vector2(rect.width, baseY));
            painter.LineTo(new Vector2(0f, baseY));
            painter.ClosePath();
            painter.Fill(FillRule.NonZero);
        }

        // The conditions line under the hole: a watched round's own record, or the current
        // weather and course set-up, plus the altitude when it matters.
        private void RefreshConditions(DistanceUnit unit, string alt)
        {
            if (_venueConditions == null) return;

            var watch = course != null ? course.Watcher : null;
            if (watch != null)
            {
                string recorded = (watch.Round.Replay.conditions ?? string.Empty).Trim();
                _venueConditions.style.display = recorded.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // The recorded text's ", " separators become the HUD's dot separator.
                _venueConditions.text = recorded.Replace(", ", "   ·   ").ToUpperInvariant();
                return;
            }

            var current = conditions != null ? conditions.Current : null;
            // No current conditions hides the line entirely.
            _venueConditions.style.display = current != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (current == null) return;

            string line = current.TemperatureText(unit) + "   ·   " + current.SkyText;
            if (current.greens != GreenSpeed.Medium)
                line = line + "   ·   GREENS " + current.greens.ToString().ToUpperInvariant();
            if (current.firmness != Firmness.Normal)
                line = line + "   ·   " + current.firmness.ToString().ToUpperInvariant();
            var pins = course != null && course.Layout != null ? course.Layout.CutWith : PinChoice.Usual;
            if (pins != PinChoice.Usual)
                line = line + "   ·   " + PinChoices.Name(pins) + " PINS";
            if (current.isLive) line += "   ·   LIVE";
            if (!string.IsNullOrEmpty(alt)) line = line + "   ·   " + alt;
            _venueConditions.text = line;
        }

        // The plays-like block off the green, or the putt's read on it. Returns whether the
        // putt is being read.
        private bool RefreshPlaysLike(DistanceUnit unit, LannoRexApp app)
        {
            bool ready = app != null && !hole.IsHoledOut && controller != null && controller.PlayArea != null;
            bool reading = ready && PuttHudText.Reads(hole.Lie == SurfaceType.Green, PutterInHand,
                hole.DistanceToPin, ShortGameSession.PuttRead(app.Settings));
            // The plays-like figure is offered only from 35 m or more and off the green.
            bool playsLike = ready && !reading && hole.Lie != SurfaceType.Green && hole.DistanceToPin >= 35;
            Show(_read, _readDivider, reading);
            Show(_pace, _paceDivider, reading);
            Show(_playsLike, _playsLikeDivider, playsLike || reading);
            // The block is counted as carrying a figure only when its value label exists, so the
            // code below never writes to a missing label.
            _playsLikeShown = playsLike && _playsLikeValue != null;
            if (reading)
            {
                RefreshPuttRead(unit, app);
                return true;
            }

            if (!_playsLikeShown) return false;

            var environment = app.Environment;
            double aim = controller.PlayArea.GetShotSetup().AimHeadingRad;
            double climb = hole.CupPosition.Y - hole.BallPosition.Y;
            string key = string.Format(CultureInfo.InvariantCulture,
                "{0:F0}|{1:F1}|{2:F1}|{3:F1}|{4:F1}|{5:F3}|{6}",
                hole.DistanceToPin, climb, environment.Wind.X, environment.Wind.Z,
                UnitConversion.RadToDeg(aim), environment.Atmosphere.Density, unit);
            // The key holds the inputs rounded to the shown precision, so the costly plays-like
            // figure is worked out again only when one of them visibly changes. A pin moving from
            // 152.3 to 152.4 m keeps "152" and is skipped. The "putt|" prefix in RefreshPuttRead
            // keeps a putt key from ever matching this one.
            if (key == _playsLikeKey) return false;
            _playsLikeKey = key;

            double meters = ShotPlaysLike.Meters(hole.DistanceToPin, climb, environment, aim);
            _playsLikeMeters = meters;
            _playsLikeValue.text = HudText.WithSmallUnit(UnitFormat.Distance(meters, unit, 0));
            return false;
        }

        // The putt's read, worked out again only when the ball, the cup, the green's speed or
        // the unit changes.
        private void RefreshPuttRead(DistanceUnit unit, LannoRexApp app)
        {
            var head = hole.BallPosition;
            var cup = hole.CupPosition;
            // Without surfaces the rolling resistance is 0 in the key, and the reader still runs.
            double stimp = app.Surfaces != null ? app.Surfaces.green.rollingResistance : 0;
            string key = string.Format(CultureInfo.InvariantCulture,
                "putt|{0:F2}|{1:F2}|{2:F2}|{3:F2}|{4:F2}|{5:F4}|{6}",
                head.X, head.Z, cup.X, cup.Z, cup.Y - head.Y, stimp, unit);
            if (key == _playsLikeKey) return;
            _playsLikeKey = key;

            // A read that fails leaves dashes.
            PuttRead read = null;
            // A reader failure is logged and the read shows dashes. The key is already stored, so
            // the same position is not retried.
            try { read = PuttReader.Read(head, cup, app.Environment, controller.PlayArea.Ground, app.Surfaces); }
            catch (Exception e) { Debug.LogException(e, this); }
            Set(_playsLikeValue, read != null ? HudText.WithSmallUnit(PuttHudText.PlaysLike(read, unit)) : "–");
            Set(_readValue, read != null ? ReadText(PuttHudText.Line(read, unit)) : "–");
            Set(_paceLabel, read != null ? PuttHudText.PaceLabel(read, unit) : "PACE");
            Set(_paceValue, read != null ? HudText.WithSmallUnit(PuttHudText.PlaysLike(read, unit)) : "–");
        }

        // The reading, its direction in small words beside the units ("12.5<size>FT LEFT</size>"),
        // so the line carries it all; straight keeps the plain figure.
        private static string ReadText(string line)
        {
            // The line's last two characters (" L" or " R") give the side. For example, "12.5 FT
            // L" becomes "12.5 FT" with a small "LEFT".
            bool left = line.EndsWith(" L", StringComparison.Ordinal);
            if (!left && !line.EndsWith(" R", StringComparison.Ordinal)) return HudText.WithSmallUnit(line);
            return HudText.WithSmallUnit(line.Substring(0, line.Length - 2))
                   + "<size=62%> " + (left ? "LEFT" : "RIGHT") + "</size>";
        }

        // The club held, or none, and whether it is a putter.
        private bool PutterInHand { get { var c = HeldClub; return c != null && c.IsPutter; } }
        private Club HeldClub
        {
            get
            {
                // _clubsLookedUp stops the scene search from running every refresh when no
                // ClubSelection exists.
                if (_clubs == null && !_clubsLookedUp) { _clubsLookedUp = true; _clubs = FindFirstObjectByType<ClubSelection>(); }
                return _clubs != null ? _clubs.Current : null;
            }
        }

        // The divider standing right before a stat in its row, if there is one.
        private static VisualElement DividerBefore(VisualElement stat)
        {
            var row = stat?.parent;
            int at = row != null ? row.IndexOf(stat) : -1;
            // Only an element directly before the stat with class "hole-divider" counts. A stat
            // first in its row has none.
            return at > 0 && row[at - 1].ClassListContains("hole-divider") ? row[at - 1] : null;
        }

        // The course's name line in the title's block, created once.
        private static Label VenueCourse(Label title)
        {
            var panel = title?.parent;
            if (panel == null) return null;
            // An existing line is reused, so enabling again never adds a second course-name line.
            var found = panel.Q<Label>("venue-course");
            if (found != null) return found;
            found = new Label { name = "venue-course", pickingMode = PickingMode.Ignore };
            found.AddToClassList("venue-course");
            // First child, ahead of the title: the course above the hole's name.
            panel.Insert(0, found);
            return found;
        }

        private static void Show(VisualElement stat, VisualElement divider, bool show)
        {
            if (stat != null) stat.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (divider != null) divider.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Hidden while the putt's read is shown. A calm draws no arrow and reads "CALM"; the
        // arrow is rotated by the wind's heading off the aim's.
        private void RefreshWind(DistanceUnit unit)
        {
            // This reads the inline display that Show set on the read block in RefreshPlaysLike,
            // so Refresh must call RefreshPlaysLike before RefreshWind, or the wind would follow
            // the previous refresh's putt state.
            bool show = wind != null && wind.isActiveAndEnabled && (_read == null || _read.style.display != DisplayStyle.Flex);
            if (_windStat != null) _windStat.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (_windDivider != null) _windDivider.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            // Wind under 0.45 m/s shows "CALM" and hides the arrow.
            bool calm = wind.SpeedMps < 0.45;
            Set(_windSpeed, calm ? "CALM" : HudText.WithSmallUnit(UnitFormat.WindSpeed(wind.SpeedMps, unit)));
            if (_windArrow == null) return;
            _windArrow.style.display = calm ? DisplayStyle.None : DisplayStyle.Flex;
            double aim = controller != null && controller.PlayArea != null
                ? controller.PlayArea.GetShotSetup().AimHeadingRad : 0.0;
            _windArrow.style.rotate = new Rotate(
                new Angle((float)UnitConversion.RadToDeg(wind.HeadingRad - aim), AngleUnit.Degree));
        }

        private static void DrawWindArrow(MeshGenerationContext context)
        {
            var rect = context.visualElement.contentRect;
            if (rect.width < 2f || rect.height < 2f) return;

            float cx = rect.width * 0.5f;
            var painter = context.painter2D;
            // The gold's own alpha is replaced with 1, so the arrow is always opaque.
            painter.fillColor = new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 1f);
            painter.BeginPath();
            painter.MoveTo(new Vector2(cx, 0f));
            painter.LineTo(new Vector2(rect.width * 0.92f, rect.height * 0.5f));
            painter.LineTo(new Vector2(cx + rect.width * 0.14f, rect.height * 0.5f));
            painter.LineTo(new Vector2(cx + rect.width * 0.14f, rect.height));
            painter.LineTo(new Vector2(cx - rect.width * 0.14f, rect.height));
            painter.LineTo(new Vector2(cx - rect.width * 0.14f, rect.height * 0.5f));
            painter.LineTo(new Vector2(rect.width * 0.08f, rect.height * 0.5f));
            painter.ClosePath();
            painter.Fill(FillRule.NonZero);
        }

        // A restart clears the toast and the shot history.
        private void HandleRestarted()
        {
            if (toast != null) toast.Hide();
            var history = GetComponent<ShotHistoryPanel>();
            if (history != null) history.Clear();
        }

        private static string Elevation(double meters, DistanceUnit unit)
        {
            double height = unit == DistanceUnit.Yards ? UnitConversion.MetersToFeet(meters) : meters;
            // The format always signs the figure. For example, 2.4 m is 7.87 ft and shows "+8 FT"
            // in yards or "+2.4 M" in metres; level ground shows "0".
            string figure = unit == DistanceUnit.Yards
                ? Math.Round(height).ToString("+0;-0;0", CultureInfo.InvariantCulture)
                : height.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
            return figure + (unit == DistanceUnit.Yards ? " FT" : " M");
        }

        // The hole picked up: the toast names the strokes, and the card's cap when there is one.
        private void ShowPickedUp()
        {
            if (toast == null || hole == null) return;
            var card = course != null ? course.Card : null;
            // The detail line is left null when there is no scorecard.
            toast.Show(HouseRulesText.PickedUpTitle(hole.Strokes),
                card != null ? HouseRulesText.PickedUpDetail(card.MaxScore, card.IsNet) : null, 4f);
        }

        // The line under the toast naming the restart key, or nothing while it is unbound.
        public static string PlayAgainLine(string restartKey) =>
            string.IsNullOrEmpty(restartKey) ? string.Empty : "   ·   PRESS " + restartKey + " TO PLAY AGAIN";

        private void HandleShotFinished(Shot shot, ShotResult result)
        {
            if (toast == null || hole == null) return;

            // Outcomes not listed, or listed outcomes while relief is pending, show no toast.
            switch (hole.LastOutcome)
            {
                case HoleOutcome.HoledOut when !hole.InDrill:
                    // A conceded putt says how far it was given from, and the strokes it counts.
                    string made = hole.GimmeFromMeters > 0
                        ? "GIMME FROM " + PinDistance(hole.GimmeFromMeters, true).ToUpperInvariant()
                          + "   ·   IN FOR " + hole.Strokes
                        : "HOLED IN " + hole.Strokes + (hole.Strokes == 1 ? " STROKE" : " STROKES");
                    if (!hole.CountsAgainstPar)
                    {
                        toast.Show(hole.Scored(hole.Strokes), made,
                                   seconds: course != null ? 4f : 0f, highlight: true);
                        break;
                    }

                    // The score's name and tone against par; away from a course the line also
                    // says how to play the hole again.
                    string banner = HoleController.ScoreTone(hole.Strokes, hole.Par);
                    toast.Show(HoleController.ScoreName(hole.Strokes, hole.Par),
                               course != null ? made : made + PlayAgainLine(KeyCaps.Now(GameAction.RestartHole)),
                               seconds: course != null ? (banner == "ace" ? 6f : 4f) : 0f, highlight: true, tone: banner);
                    break;

                case HoleOutcome.OutOfBounds when !hole.ReliefPending:
                    // Which way the ball went out, judged against the tee's aim point off the tee
                    // and against the cup otherwise.
                    var from = hole.LastShotFromTee
                        ? (hole.TeeAimPoint ?? hole.CupPosition)
                        : hole.CupPosition;
                    var way = result != null
                        ? ShotCallouts.OutOfBoundsWay(result.StartPosition, from, result.RestPosition)
                        : null;
                    var loss = ShotCallouts.OutOfBounds(way, hole.TeeAgain,
                        hole.LastRelief.HasValue && hole.LastRelief.Value.Kind == DropKind.Lateral);
                    toast.Show(loss.Title, loss.Detail, 4.5f, loss.Good);
                    break;

                case HoleOutcome.Water when !hole.ReliefPending:
                    toast.Show("In the water", DropText.WaterBanner(hole.LastRelief), 4.5f);
                    break;

                case HoleOutcome.PickedUp:
                    ShowPickedUp();
                    break;

                case HoleOutcome.InPlay when !hole.ReliefPending:
                    // The callout for a ball still in play: where it came to rest, which side it
                    // missed on, and how far it went.
                    int missSide = result != null ? ShotCallouts.MissSide(result.StartPosition, hole.TeeAimPoint, result.RestPosition) : 0;
                    var callout = ShotCallouts.For(hole.Lie, hole.Strokes, hole.Par,
                        shot.Kind == ShotKind.Putt, hole.CountsAgainstPar,
                        PinDistance(hole.DistanceToPin, hole.Lie == SurfaceType.Green),
                        result != null ? UnitFormat.Distance(result.TotalDistance, Units, 0) : string.Empty,
                        missSide, hole.LastShotFromTee);
                    if (callout.HasValue) toast.Show(callout.Value.Title, callout.Value.Detail, 3f, callout.Value.Good);
                    break;
            }
        }

        private static void Set(Label label, string text)
        {
            if (label != null) label.text = text;
        }
    }
}
