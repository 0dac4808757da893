using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Physics;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>The three labels that travel with the ball's picture.</summary>
    public enum TracerTagKind
    {
        /// <summary>Ball speed, where the shot leaves the face.</summary>
        BallSpeed = 0,

        /// <summary>Apex — the trace's one peak above the horizon.</summary>
        Apex = 1,

        /// <summary>Carry — shown at touchdown.</summary>
        Carry = 2,
    }

    /// <summary>The side of its point a label stands on.</summary>
    public enum TagSide
    {
        None = 0,
        Right,
        Above,
        Left,
        Below,
    }

    /// <summary>The decision and the growth curves, with no UI in them, so they're tested.</summary>
    public static class TracerTagRules
    {
        public const int MostTags = 3;

        /// <summary>The top and bottom of the trace's screen band, as fractions of the screen height.</summary>
        public const float TopBand = 0.14f;
        public const float BottomBand = 0.18f;

        /// <summary>The narrowest gap kept from either screen edge, as a fraction of its width.</summary>
        public const float SideMargin = 0.03f;

        /// <summary>How close to the ball a label may come, as a fraction of the screen height.</summary>
        public const float BallClearance = 0.022f;

        /// <summary>The gap left between a label and the line it names, in pixels.</summary>
        public const float Gap = 12f;

        /// <summary>How close a label may come to where the ball waits, in pixels.</summary>
        public const float RestingBallClearance = 8f;

        /// <summary>The room kept between two labels, in pixels.</summary>
        public const float TagSpare = 4f;

        /// <summary>When the speed label writes itself, counted from the start of the flight.</summary>
        public const double SpeedFrom = 0.1d;

        /// <summary>When the speed label steps back.</summary>
        public const double SpeedUntil = 1.6d;
        public const double FadeIn = 0.3d;
        public const double FadeOut = 0.35d;

        /// <summary>How close a trace is to full for a label to belong to it.</summary>
        public const float FullTrace = 0.999f;

        /// <summary>Whether a shot gets these labels: switched on, not a putt, fast enough and fully traced.</summary>
        public static bool Wanted(bool switchedOn, bool putt, float traceStrength, double ballSpeedMps)
        {
            return switchedOn && !putt && ballSpeedMps >= 24d && traceStrength >= FullTrace;
        }

        /// <summary>How present a label is, between 0 and 1, given how far the trace has reached.</summary>
        public static float Presence(TracerTagKind kind, double reached, double apexTime, double flightTime)
        {
            switch (kind)
            {
                case TracerTagKind.BallSpeed:
                    // The label appears 0.1 s into the flight over 0.3 s, then fades out from 1.25
                    // s over 0.35 s, so it is fully gone at SpeedUntil, 1.6 s.
                    return Ramp(reached - SpeedFrom, FadeIn) * (1f - Ramp(reached - 1.25d, FadeOut));
                case TracerTagKind.Apex:
                    return Ramp(reached - apexTime, FadeIn);
                default:
                    return Ramp(reached - flightTime, FadeIn);
            }
        }

        static float Ramp(double since, double length)
        {
            if (since <= 0d) return 0f;
            if (since >= length) return 1f;
            float t = (float)(since / length);
            // Smoothstep, so the fade starts and ends with zero slope; halfway through the length,
            // t = 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        /// <summary>What a label reads, in the units it will go on reading in.</summary>
        public static string Text(TracerTagKind kind, double value, DistanceUnit unit)
        {
            bool imperial = unit == DistanceUnit.Yards;
            switch (kind)
            {
                case TracerTagKind.BallSpeed:
                    return "BALL SPEED " + Whole(imperial ? UnitConversion.MpsToMph(value) : value * 3.6d)
                         + (imperial ? " MPH" : " KM/H");
                case TracerTagKind.Apex:
                    return "APEX " + Whole(imperial ? UnitConversion.MetersToFeet(value) : value)
                         + (imperial ? " FT" : " M");
                default:
                    return "CARRY " + Whole(UnitConversion.MetersTo(unit, value))
                         + (imperial ? " YD" : " M");
            }
        }

        static string Whole(double value)
        {
            return Math.Max(0d, value).ToString("F0", CultureInfo.InvariantCulture);
        }

        /// <summary>The trace's one peak above the horizon, before the ball lands.</summary>
        public static bool ApexOf(IReadOnlyList<TrajectoryPoint> points, double flightTime, out TrajectoryPoint apex)
        {
            apex = default;
            bool found = false;
            if (points == null) return false;
            for (int i = 0; i < points.Count; i++)
            {
                TrajectoryPoint point = points[i];
                // The scan stops at the first point that has left flight or reached the flight
                // time, so a bounce after landing never counts as the apex.
                if (point.Phase != BallPhase.Flight || point.Time >= flightTime) break;
                // Strict greater-than keeps the earliest of equal peaks.
                if (!found || point.Position.Y > apex.Position.Y) { apex = point; found = true; }
            }
            return found;
        }

        static readonly TagSide[] s_speedSides = { TagSide.Right, TagSide.Left, TagSide.Below, TagSide.Above };
        static readonly TagSide[] s_apexSides = { TagSide.Above, TagSide.Right, TagSide.Left, TagSide.Below };
        static readonly TagSide[] s_carrySides = { TagSide.Above, TagSide.Right, TagSide.Left };

        /// <summary>The edges a label is tried on, for the kind of label it is.</summary>
        public static TagSide[] Sides(TracerTagKind kind)
        {
            switch (kind)
            {
                case TracerTagKind.BallSpeed: return s_speedSides;
                case TracerTagKind.Apex: return s_apexSides;
                default: return s_carrySides;
            }
        }

        /// <summary>Where a label of this size would sit on a given side of its point.</summary>
        public static TagBox BoxAt(TagSide side, float x, float y, float width, float height)
        {
            switch (side)
            {
                case TagSide.Right: return new TagBox(x + Gap, y - 0.5f * height, width, height);
                case TagSide.Left: return new TagBox(x - Gap - width, y - 0.5f * height, width, height);
                case TagSide.Below: return new TagBox(x - 0.5f * width, y + Gap, width, height);
                default: return new TagBox(x - 0.5f * width, y - Gap - height, width, height);
            }
        }

        /// <summary>Whether a label box is visible within the flight band.</summary>
        public static bool InBounds(TagBox box, float screenWidth, float screenHeight)
        {
            return box.X >= screenWidth * SideMargin
                && box.XMax <= screenWidth * (1f - SideMargin)
                && box.Y >= screenHeight * TopBand
                && box.YMax <= screenHeight * (1f - BottomBand);
        }

        /// <summary>
        /// Fails on the first rule broken: out of the band, too near a clear point, or within
        /// TagSpare of a box already taken.
        /// </summary>
        static bool Fits(TagSide side, float x, float y, float width, float height,
                         float screenWidth, float screenHeight, float clearance,
                         float[] clearX, float[] clearY, int clearCount,
                         TagBox[] taken, int takenCount, out TagBox box)
        {
            box = BoxAt(side, x, y, width, height);
            if (!InBounds(box, screenWidth, screenHeight)) return false;
            // The bounds are re-checked on every pass, so short or null arrays end the loop
            // instead of throwing.
            for (int i = 0; i < clearCount && clearX != null && clearY != null && i < clearX.Length && i < clearY.Length; i++)
                if (box.DistanceTo(clearX[i], clearY[i]) < clearance) return false;
            for (int i = 0; i < takenCount && taken != null && i < taken.Length; i++)
                if (box.Overlaps(taken[i], TagSpare)) return false;
            return true;
        }

        /// <summary>
        /// Where a label stands: the side it already holds while it still fits, otherwise the first of the
        /// kind's sides that fits — clear of the ball, of every label already standing, and inside the band.
        /// TagSide.None means nowhere this frame; the caller hides it.
        /// </summary>
        public static TagSide Choose(TracerTagKind kind, TagSide current, float x, float y, float width, float height,
                                     float screenWidth, float screenHeight,
                                     float[] clearX, float[] clearY, int clearCount,
                                     TagBox[] taken, int takenCount, out TagBox box,
                                     bool ballAtRest = false)
        {
            box = default;
            // NaN or off-screen points give no label; a point just outside the screen could
            // otherwise push a box back into the band.
            if (float.IsNaN(x) || float.IsNaN(y) || x < 0f || y < 0f || x > screenWidth || y > screenHeight)
                return TagSide.None;
            // At rest the clearance is a fixed 8 px; in flight it scales with the screen, e.g.
            // 0.022 × 1080 = 23.76 px.
            float clearance = ballAtRest ? RestingBallClearance : BallClearance * screenHeight;
            // The side already held is tried first so a label does not hop between sides while it
            // still fits.
            if (current != TagSide.None && Fits(current, x, y, width, height, screenWidth, screenHeight,
                                                clearance, clearX, clearY, clearCount, taken, takenCount, out box))
                return current;
            foreach (TagSide side in Sides(kind))
            {
                // The held side has already been tried and failed above.
                if (side == current) continue;
                if (Fits(side, x, y, width, height, screenWidth, screenHeight,
                         clearance, clearX, clearY, clearCount, taken, takenCount, out box))
                    return side;
            }

            // The last failed Fits call leaves a box in the out value; it is reset so None never
            // comes with a stale box.
            box = default;
            return TagSide.None;
        }
    }

    /// <summary>
    /// The three labels that put numbers on the ball's trace: its speed where it leaves the face,
    /// its apex at the top of the flight, its carry where it comes back down. Each takes the first side
    /// of its point that keeps clear of the ball, the pin tag, the banner and the labels already placed,
    /// and hides when none fits. They step back for the cinematic camera, when the view looks ahead or up,
    /// and while the curtain is closed.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(Camera))]
    public sealed class TracerTags : MonoBehaviour
    {
        /// <summary>
        /// Relies on the kinds being numbered 0, 1, 2 with Carry last; adding a kind after Carry
        /// needs this to change.
        /// </summary>
        const int Count = (int)TracerTagKind.Carry + 1;

        /// <summary>How long a label takes to settle on its edge, or to fall off it and go.</summary>
        const float PlaceSeconds = 0.25f;

        const float DotSize = 8f;

        /// <summary>
        /// Seconds ahead of the playback time at which the ball's future positions are also kept
        /// clear, so labels don't stand in the ball's path.
        /// </summary>
        static readonly double[] s_ahead = { 0.25d, 0.5d };

        ShotController _controller;
        BallTracer _tracer;
        bool _tracerLookedUp;
        Camera _camera;
        TargetView _targetView;
        Shot _shot;
        ShotResult _result;
        bool _tagged;
        double _reached;
        double _apexTime;
        readonly Vector3[] _places = new Vector3[Count];
        VisualElement _hudRoot;
        bool _hudLookedUp;
        Label _pinTag;
        bool _pinTagLookedUp;
        VisualElement _banner;
        readonly Label[] _tags = new Label[Count];
        readonly bool[] _visible = new bool[Count];
        readonly TagSide[] _sides = new TagSide[Count];
        readonly TagBox[] _boxes = new TagBox[Count];
        readonly float[] _standing = new float[Count];
        /// <summary>
        /// Room for every label plus the pin tag and the banner.
        /// </summary>
        readonly TagBox[] _taken = new TagBox[Count + 2];
        readonly float[] _clearX = new float[Count];
        readonly float[] _clearY = new float[Count];
        VisualElement _dot;
        bool _dotVisible;

        public void Watch(ShotController controller)
        {
            // Drops the handlers on the old controller before switching, so a re-Watch never
            // leaves handlers on two controllers or doubles them on one.
            Unsubscribe();
            _controller = controller;
            if (isActiveAndEnabled) Subscribe();
        }

        void Awake()
        {
            _camera = GetComponent<Camera>();
            _targetView = GetComponent<TargetView>();
        }

        void OnEnable() => Subscribe();

        void OnDisable()
        {
            Unsubscribe();
            HideAll();
        }

        void Subscribe()
        {
            if (_controller == null) return;
            _controller.ShotStarted += Begin;
            _controller.ReplayStarted += Begin;
            // Settings changes re-run the text so a switch of units takes effect on labels already
            // showing.
            if (_controller.App != null) _controller.App.SettingsChanged += Retext;
        }

        void Unsubscribe()
        {
            if (_controller == null) return;
            _controller.ShotStarted -= Begin;
            _controller.ReplayStarted -= Begin;
            if (_controller.App != null) _controller.App.SettingsChanged -= Retext;
        }

        BallTracer Tracer
        {
            get
            {
                if (!_tracerLookedUp)
                {
                    _tracerLookedUp = true;
                    _tracer = FindFirstObjectByType<BallTracer>();
                }
                return _tracer;
            }
        }

        void Begin(Shot shot, ShotResult result)
        {
            HideAll();
            _shot = shot;
            _result = result;
            _reached = 0d;
            // Forces the pin tag and banner to be looked up again on the next frame.
            _pinTagLookedUp = false;

            _tagged = false;
            // Wanted is always passed true here; the tracer-numbers setting is checked each frame
            // in LateUpdate instead, so toggling it hides and shows without a new shot.
            if (shot != null && result != null
                && TracerTagRules.Wanted(true, shot.Kind == ShotKind.Putt,
                                         BallTracer.TraceStrength(result.ApexHeight), shot.Ball.SpeedMps)
                && TracerTagRules.ApexOf(result.Points, result.FlightTime, out TrajectoryPoint apex))
            {
                Remember(result, apex);
                _tagged = true;
            }
            // Cleared after Remember so every label starts from no side and zero standing, fading
            // in afresh.
            for (int i = 0; i < Count; i++) { _sides[i] = default; _standing[i] = 0f; }
            Retext();
        }

        void Remember(ShotResult result, TrajectoryPoint apex)
        {
            // The places are lifted by this fixed amount in world units along Unity's up axis.
            const float sink = 0.021335f;
            Vector3 up = Vector3.up * sink;
            _places[(int)TracerTagKind.BallSpeed] = VectorConversions.ToUnity(result.StartPosition) + up;
            _places[(int)TracerTagKind.Apex] = VectorConversions.ToUnity(apex.Position) + up;
            _places[(int)TracerTagKind.Carry] = VectorConversions.ToUnity(result.CarryPosition) + up;
            _apexTime = apex.Time;
        }

        void Retext()
        {
            if (!_tagged || _shot == null || _result == null) return;
            FindHud();
            if (_hudRoot == null) return;
            DistanceUnit unit = HudText.UnitsOf(_controller);
            SetText(TracerTagKind.BallSpeed, TracerTagRules.Text(TracerTagKind.BallSpeed, _shot.Ball.SpeedMps, unit));
            SetText(TracerTagKind.Apex, TracerTagRules.Text(TracerTagKind.Apex, _result.ApexHeight, unit));
            SetText(TracerTagKind.Carry, TracerTagRules.Text(TracerTagKind.Carry, _result.CarryDistance, unit));
        }

        void SetText(TracerTagKind kind, string text)
        {
            Label label = Tag((int)kind);
            if (label != null && label.text != text) label.text = text;
        }

        void LateUpdate()
        {
            if (!_tagged || _result == null) return;
            BallPlayback ball = _controller != null ? _controller.Ball : null;
            bool playingThis = ball != null && ball.IsPlaying && ReferenceEquals(ball.Current, _result);
            // Max keeps the reached time from going backwards, so labels already shown stay up if
            // playback stops or rewinds.
            if (playingThis) _reached = Math.Max(_reached, ball.PlaybackTime);

            BallTracer tracer = Tracer;
            float traceAlpha = tracer != null ? tracer.LatestTraceAlpha : 1f;
            if (traceAlpha <= 0f)
            {
                // Once the trace has gone the labels stay off until the next shot or replay calls
                // Begin.
                _tagged = false;
                HideAll();
                return;
            }

            LannoRexSettings settings = _controller != null && _controller.App != null
                ? _controller.App.Settings
                : null;
            bool on = settings == null || settings.tracerNumbers;
            bool cinematic = GameInput.CinematicActive && !HighlightReel.IsPlaying;
            bool above = GameInput.LookingAhead || (_targetView != null && _targetView.IsUp);
            if (!on || _camera == null || cinematic || above || GameInput.CurtainClosed)
            {
                HideAll();
                return;
            }

            FindHud();
            if (_hudRoot == null || _hudRoot.panel == null) return;
            float width = _hudRoot.layout.width;
            float height = _hudRoot.layout.height;
            // Negated form also rejects NaN layout sizes before the first layout pass.
            if (!(width > 1f) || !(height > 1f)) return;

            int clearCount = 0;
            bool ballAtRest = false;
            if (ball != null && ball.gameObject.activeInHierarchy)
            {
                clearCount = AddClear(ball.Center, clearCount);
                ballAtRest = !ball.IsPlaying;
                if (playingThis)
                {
                    for (int a = 0; a < s_ahead.Length; a++)
                        clearCount = AddClear(VectorConversions.ToUnity(_result.PositionAt(ball.PlaybackTime + s_ahead[a])), clearCount);
                }
            }

            int takenCount = 0;
            // Re-queries when either element has been detached from its panel, such as after the
            // HUD is rebuilt.
            if (!_pinTagLookedUp || (_pinTag != null && _pinTag.panel == null) || (_banner != null && _banner.panel == null))
            {
                _pinTagLookedUp = true;
                _pinTag = _hudRoot.Q<Label>("pin-tag");
                _banner = _hudRoot.Q<VisualElement>("toast");
            }
            // Adds the pin tag only while it is shown and the HUD is not in its cinematic class.
            if (_pinTag != null && _pinTag.panel != null && _pinTag.resolvedStyle.display != DisplayStyle.None && !_hudRoot.ClassListContains("hud--cinematic"))
            {
                Rect pin = _hudRoot.WorldToLocal(_pinTag.worldBound);
                _taken[takenCount++] = new TagBox(pin.x, pin.y, pin.width, pin.height);
            }
            if (_banner != null && _banner.panel != null && !_banner.ClassListContains("toast--hidden") && _banner.resolvedStyle.display != DisplayStyle.None && _banner.resolvedStyle.opacity > 0.01f)
            {
                Rect bn = _hudRoot.WorldToLocal(_banner.worldBound);
                _taken[takenCount++] = new TagBox(bn.x, bn.y, bn.width, bn.height);
            }

            float delta = Time.unscaledDeltaTime;
            for (int i = 0; i < Count; i++)
            {
                TracerTagKind kind = (TracerTagKind)i;
                Label tag = _tags[i];
                float presence = TracerTagRules.Presence(kind, _reached, _apexTime, _result.FlightTime);
                if (tag == null || presence <= 0f)
                {
                    _sides[i] = TagSide.None;
                    _standing[i] = 0f;
                    ShowTag(i, false);
                    if (kind == TracerTagKind.Apex) ShowDot(false);
                    continue;
                }

                TagSide side = TagSide.None;
                Vector2 point = default;
                // A point behind the lens is junk to a projection; a label never comes from there.
                bool inFront = _camera.WorldToViewportPoint(_places[i]).z > 0f;
                if (inFront)
                {
                    point = _hudRoot.WorldToLocal(RuntimePanelUtils.CameraTransformWorldToPanel(
                        _hudRoot.panel, _places[i], _camera));
                    float width0 = tag.resolvedStyle.width;
                    float height0 = tag.resolvedStyle.height;
                    // Before the first layout the label has no size, so it is estimated: 20
                    // characters give 150 px wide and DotSize × 2.25 = 18 px high.
                    if (float.IsNaN(width0) || width0 < 1f) width0 = 7.5f * tag.text.Length;
                    if (float.IsNaN(height0) || height0 < 1f) height0 = DotSize * 2.25f;
                    side = TracerTagRules.Choose(kind, _sides[i], point.x, point.y, width0, height0,
                                                 width, height, _clearX, _clearY, clearCount,
                                                 _taken, takenCount, out TagBox box, ballAtRest);
                    if (side != TagSide.None)
                    {
                        _boxes[i] = box;
                        // Each placed label is added to the taken list, so the labels placed later
                        // (apex, then carry) keep clear of it; placement order is kind order.
                        _taken[takenCount++] = box;
                    }
                }

                _sides[i] = side;
                // Standing moves from 0 to 1 over PlaceSeconds, e.g. at 60 fps each frame adds
                // 0.0167/0.25 ≈ 0.067.
                _standing[i] = Mathf.MoveTowards(_standing[i], side != TagSide.None ? 1f : 0f, delta / PlaceSeconds);
                // The label fades with how long it has stood on its side, as well as with its presence.
                float placed = presence * traceAlpha * Mathf.SmoothStep(0f, 1f, _standing[i]);
                // When no side fits, the label keeps its last box and fades out there over
                // PlaceSeconds rather than vanishing.
                if (placed < 0.01f) { ShowTag(i, false); if (kind == TracerTagKind.Apex) ShowDot(false); continue; }

                // Positions by the box's centre and bottom edge, which assumes the style sheet
                // translates the label back by its own size.
                tag.style.left = _boxes[i].CenterX;
                tag.style.top = _boxes[i].YMax;
                tag.style.opacity = placed;
                ShowTag(i, true);
                if (kind == TracerTagKind.Apex)
                {
                    bool markOnScreen = inFront && _dot != null;
                    if (markOnScreen)
                    {
                        _dot.style.left = point.x;
                        _dot.style.top = point.y;
                        _dot.style.opacity = placed;
                    }
                    ShowDot(markOnScreen);
                }
            }
        }

        /// <summary>Adds a view-plane point to the clear-zone list, dropping it when it is behind the lens or full.</summary>
        int AddClear(Vector3 place, int count)
        {
            // Points past the three slots are dropped silently, as are points behind the camera.
            if (count >= _clearX.Length || _camera.WorldToViewportPoint(place).z <= 0f) return count;
            Vector2 point = _hudRoot.WorldToLocal(RuntimePanelUtils.CameraTransformWorldToPanel(
                _hudRoot.panel, place, _camera));
            _clearX[count] = point.x;
            _clearY[count] = point.y;
            return count + 1;
        }

        void FindHud()
        {
            // Looks again only when the root found earlier has left its panel; a null root found
            // earlier is not searched for again.
            if (_hudLookedUp && (_hudRoot == null || _hudRoot.panel != null)) return;
            _hudLookedUp = true;
            _hudRoot = null;
            UIDocument[] documents = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            for (int i = 0; i < documents.Length; i++)
            {
                VisualElement root = documents[i].rootVisualElement;
                if (root == null) continue;
                VisualElement hud = root.Q<VisualElement>("hud-root");
                if (hud != null) { _hudRoot = hud; break; }
            }

            // A document swap leaves the old labels behind on the dead root; show nothing until they are remade.
            for (int i = 0; i < Count; i++)
            {
                _tags[i]?.RemoveFromHierarchy();
                _tags[i] = null;
                _visible[i] = false;
            }
            _dot?.RemoveFromHierarchy();
            _dot = null;
            _dotVisible = false;
            _pinTag = null;
            _banner = null;
            _pinTagLookedUp = false;
        }

        Label Tag(int index)
        {
            if (_hudRoot == null) return null;
            if (_tags[index] != null) return _tags[index];
            var tag = new Label { name = "tracer-tag", pickingMode = PickingMode.Ignore };
            tag.AddToClassList("pin-tag");
            tag.AddToClassList("tracer-tag");
            tag.style.position = Position.Absolute;
            tag.style.display = DisplayStyle.None;

            // Inserted at index 0 so the labels draw beneath the rest of the HUD.
            _hudRoot.Insert(0, tag);
            _tags[index] = tag;
            _visible[index] = false;

            if (index == (int)TracerTagKind.Apex && _dot == null)
            {
                _dot = new VisualElement { name = "tracer-dot", pickingMode = PickingMode.Ignore };
                _dot.AddToClassList("tracer-dot");
                _dot.style.position = Position.Absolute;
                _dot.style.width = DotSize;
                _dot.style.height = DotSize;
                _dot.style.display = DisplayStyle.None;
                _hudRoot.Insert(0, _dot);
                _dotVisible = false;
            }
            return tag;
        }

        void ShowTag(int index, bool shown)
        {
            // The cached flag skips writing the style when nothing changed.
            if (_tags[index] == null || _visible[index] == shown) return;
            _visible[index] = shown;
            _tags[index].style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void ShowDot(bool shown)
        {
            if (_dot == null || _dotVisible == shown) return;
            _dotVisible = shown;
            _dot.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void HideAll()
        {
            for (int i = 0; i < Count; i++) { ShowTag(i, false); _standing[i] = 0f; _sides[i] = default; }
            ShowDot(false);
        }
    }
}
