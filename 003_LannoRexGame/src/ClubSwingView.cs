/*
 * Builds its own children and draws a top-view illustration of a club path and face near impact,
 * with a club head moving along the path. SetShot takes the path and face angles from a
 * ClubInsight, keeps only finite values within ±π, updates the note and buttons, and restarts
 * playback through Replay. A scheduled Tick runs every 33 ms and advances time only while playing
 * and visible. It turns that time into Progress on a −1 to 1 timeline and requests a repaint. Draw
 * then renders the target line, the path curve, the path arrow, and either a club head or a gold
 * dot at PathPoint for the current Progress. The timer pauses while the element is detached from a
 * panel.
 */
using System;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    public sealed class ClubSwingView : VisualElement
    {
        /// <summary>
        /// Gold strokes the path curve, the arrow and the face-less marker. Blue marks the face
        /// edge of the drawn club, matching the legend text.
        /// </summary>
        private static readonly Color Gold = new Color32(239, 200, 119, 255);
        private static readonly Color Blue = new Color32(102, 209, 240, 255);
        private readonly VisualElement _canvas;
        private readonly Label _note;
        private readonly Button _play;
        private readonly Button _replay;
        private readonly IVisualElementScheduledItem _timer;
        /// <summary>
        /// Null means the angle was missing or rejected by Finite. A null path disables playback
        /// and skips everything Draw renders after the centre dot.
        /// </summary>
        private float? _path;
        private float? _face;
        private bool _leftHanded;
        private bool _playing;
        private ClubCategory _category;
        /// <summary>
        /// Seconds of playback since Replay; paused or hidden time is not added.
        /// </summary>
        private float _elapsed;
        /// <summary>
        /// Real time of the last Tick, the base for the next delta.
        /// </summary>
        private float _lastTick;

        public bool HasPath => _path.HasValue;
        public bool IsPlaying => _playing;
        /// <summary>
        /// Runs from −1 at the start of the curve to 1 at its end, with 0 at the centre. It is −1
        /// right after Replay and rests at 0 once playback ends.
        /// </summary>
        public float Progress { get; private set; }

        public ClubSwingView()
        {
            name = "delivery-swing";
            AddToClassList("delivery-swing");
            Add(new Label("CLUB PATH · TOP VIEW") { name = "delivery-swing-title" });
            _canvas = new VisualElement { name = "delivery-swing-canvas", pickingMode = PickingMode.Ignore };
            _canvas.AddToClassList("delivery-swing-canvas");
            _canvas.generateVisualContent += Draw;
            var target = new Label("TARGET ↑") { pickingMode = PickingMode.Ignore };
            target.AddToClassList("delivery-swing-target");
            _canvas.Add(target);
            Add(_canvas);
            var legend = new Label("GOLD · PATH     BLUE · FACE") { pickingMode = PickingMode.Ignore };
            legend.AddToClassList("delivery-swing-note");
            Add(legend);
            var actions = new VisualElement();
            actions.AddToClassList("delivery-swing-actions");
            _play = new Button(TogglePlayback) { name = "delivery-swing-play", text = "PAUSE" };
            _replay = new Button(Replay) { name = "delivery-swing-replay", text = "REPLAY" };
            actions.Add(_play); actions.Add(_replay);
            Add(actions);
            _note = new Label();
            _note.AddToClassList("delivery-swing-note");
            Add(_note);
            // Runs about 30 times a second for as long as the element exists; Tick itself decides
            // whether anything advances.
            _timer = schedule.Execute(Tick).Every(33);
            RegisterCallback<DetachFromPanelEvent>(_ => _timer.Pause());
            // Resetting the tick base on attach keeps the detached time out of the first delta.
            RegisterCallback<AttachToPanelEvent>(_ => { _lastTick = Time.realtimeSinceStartup; _timer.Resume(); });
            // Starts in the "not read" state with both buttons disabled.
            SetShot(null, false);
        }

        /// <summary>
        /// The category only picks the head shape in DrawClub; the Iron default gives the iron
        /// outline.
        /// </summary>
        public void SetShot(ClubInsight insight, bool leftHanded, ClubCategory category = ClubCategory.Iron)
        {
            _path = Finite(insight?.PathRad);
            _face = Finite(insight?.FaceToTargetRad);
            _leftHanded = leftHanded;
            _category = category;
            _note.text = !HasPath
                ? "Club path not read for this shot."
                : "Illustration near impact, not a recorded swing. Arc and playback speed are illustrative." + (_face.HasValue ? string.Empty : " Face not read; marker shows path only.");
            _play.SetEnabled(HasPath);
            _replay.SetEnabled(HasPath);
            Replay();
        }

        /// <summary>
        /// Rejects NaN, infinities and angles beyond ±π. For example, 0.05 becomes 0.05f, while 4.0
        /// and NaN become null.
        /// </summary>
        private static float? Finite(double? value) =>
            value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && Math.Abs(value.Value) <= Math.PI ? (float)value.Value : (float?)null;

        public void Replay()
        {
            _elapsed = 0f;
            // Progress −1 puts the marker at the start of the curve on the immediate repaint,
            // before any tick.
            Progress = -1f;
            // Playback only starts when a path exists, so Replay on an empty shot leaves the
            // button reading PLAY.
            _playing = HasPath;
            _lastTick = Time.realtimeSinceStartup;
            _play.text = _playing ? "PAUSE" : "PLAY";
            _canvas.MarkDirtyRepaint();
        }

        private void TogglePlayback()
        {
            if (!HasPath)
            {
                return;
            }
            // Once 3 s have elapsed, toggling would play for a single tick before Tick stopped it
            // again, so finished playback restarts from the beginning.
            if (_elapsed >= 3f)
            {
                Replay();
                return;
            }
            _playing = !_playing;
            // Resets the tick base so the first delta after a press counts only from the press.
            _lastTick = Time.realtimeSinceStartup;
            _play.text = _playing ? "PAUSE" : "PLAY";
        }

        private void Tick()
        {
            var now = Time.realtimeSinceStartup;
            // Caps each step at 0.1 s and floors it at 0, so a stall advances playback by at most
            // 0.1 s. The base is updated even while paused or hidden, so that time is never
            // counted later.
            var delta = Mathf.Clamp(now - _lastTick, 0f, .1f);
            _lastTick = now;
            if (!_playing || !Visible())
            {
                return;
            }
            _elapsed += delta;
            // The timeline runs 0–1.2 s easing from −1 to 0, holds at 0 from 1.2 to 1.8 s, then
            // eases from 0 to 1 until 3 s. For example, 0.6 s gives SmoothStep(−1, 0, 0.5) = −0.5,
            // and 2.4 s gives 0.5.
            Progress = _elapsed < 1.2f ? Mathf.SmoothStep(-1f, 0f, _elapsed / 1.2f) : _elapsed < 1.8f ? 0f : Mathf.SmoothStep(0f, 1f, (_elapsed - 1.8f) / 1.2f);
            if (_elapsed >= 3f)
            {
                _playing = false;
                // When playback ends, the head rests at the centre point, progress 0.
                Progress = 0f;
                _play.text = "PLAY";
            }
            _canvas.MarkDirtyRepaint();
        }

        /// <summary>
        /// Walks from this element up through every ancestor. It returns false when detached, when
        /// any ancestor has display none or hidden visibility, or when an enclosing ScrollView's
        /// viewport does not overlap the canvas. Elapsed time therefore stops while the view is
        /// off-screen.
        /// </summary>
        private bool Visible()
        {
            if (panel == null)
            {
                return false;
            }
            for (var element = (VisualElement)this; element != null; element = element.parent)
            {
                if (element.resolvedStyle.display == DisplayStyle.None || element.resolvedStyle.visibility == Visibility.Hidden)
                {
                    return false;
                }
                if (element is ScrollView scroll && !scroll.contentViewport.worldBound.Overlaps(_canvas.worldBound))
                {
                    return false;
                }
            }
            return true;
        }

        public static Vector2 PathPoint(Rect bounds, float pathRadians, float progress, bool leftHanded)
        {
            // The curve's size follows the smaller of 32% of the width and 26% of the height.
            // Forward at 0 rad is (0, −1), pointing up the screen towards the target label, and
            // across is at right angles to it. The across term grows with progress², so both ends
            // bend to the same side: left for right-handed play at 0 rad, right for left-handed.
            // For example, a 200×100 box gives scale = min(64, 26) = 26, and progress −1 at 0 rad
            // right-handed gives centre + (−7.8, 26).
            var scale = Mathf.Min(bounds.width * .32f, bounds.height * .26f);
            var forward = new Vector2(Mathf.Sin(pathRadians), -Mathf.Cos(pathRadians));
            var across = new Vector2(Mathf.Cos(pathRadians), Mathf.Sin(pathRadians));
            return bounds.center + scale * (forward * progress + across * ((leftHanded ? 1 : -1) * .3f * progress * progress));
        }

        private void Draw(MeshGenerationContext context)
        {
            var bounds = _canvas.contentRect;
            // Canvases narrower or shorter than 20 px draw nothing.
            if (bounds.width < 20f || bounds.height < 20f)
            {
                return;
            }
            var pen = context.painter2D;
            void Line(Vector2 a, Vector2 b, Color color, float width)
            {
                pen.strokeColor = color; pen.lineWidth = width; pen.BeginPath(); pen.MoveTo(a); pen.LineTo(b); pen.Stroke();
            }
            pen.lineCap = LineCap.Round; pen.lineJoin = LineJoin.Round;
            var center = bounds.center;
            // Dashed centre line with 7 px dashes every 14 px, from 28 px below the top to 8 px
            // above the bottom. The last dash is clipped to the end.
            for (var y = bounds.yMin + 28f; y < bounds.yMax - 8f; y += 14f)
            {
                Line(new Vector2(center.x, y), new Vector2(center.x, Mathf.Min(y + 7f, bounds.yMax - 8f)), new Color32(112, 133, 148, 255), 1f);
            }
            // The white dot marks the centre, where progress 0 falls.
            pen.fillColor = Color.white; pen.BeginPath(); pen.Arc(center, 5f, 0f, 360f); pen.Fill();
            if (!HasPath)
            {
                return;
            }

            pen.strokeColor = Gold; pen.lineWidth = 2f; pen.BeginPath();
            // 61 samples with progress i/30 − 1, running from −1 to 1 in steps of 1/30.
            for (var i = 0; i <= 60; i++)
            {
                var point = PathPoint(bounds, _path.Value, i / 30f - 1f, _leftHanded);
                if (i == 0)
                {
                    pen.MoveTo(point);
                }
                else
                {
                    pen.LineTo(point);
                }
            }
            pen.Stroke();
            var pathForward = new Vector2(Mathf.Sin(_path.Value), -Mathf.Cos(_path.Value));
            // A 46 px arrow in the path direction, with two wings 8 px back and ±4 px to the side.
            Line(center, center + pathForward * 46f, Gold, 3f);
            var arrow = center + pathForward * 46f;
            var wing = new Vector2(-pathForward.y, pathForward.x);
            Line(arrow, arrow - pathForward * 8f + wing * 4f, Gold, 2f);
            Line(arrow, arrow - pathForward * 8f - wing * 4f, Gold, 2f);
            var front = PathPoint(bounds, _path.Value, Progress, _leftHanded);
            if (_face.HasValue)
            {
                var face = new Vector2(Mathf.Sin(_face.Value), -Mathf.Cos(_face.Value));
                var across = new Vector2(Mathf.Cos(_face.Value), Mathf.Sin(_face.Value));
                // A 44 px line through the centre, square to the face direction, shows the face
                // angle independently of the moving head.
                Line(center - across * 22f, center + across * 22f, new Color32(51, 110, 130, 255), 2f);
                // The head is drawn 7 px behind the path point along the face direction, because
                // DrawClub places the face edge at its front.
                var clubFront = front - face * 7f;
                DrawClub(pen, clubFront, face, across);
            }
            else
            {
                pen.fillColor = Gold; pen.BeginPath(); pen.Arc(front, 7f, 0f, 360f); pen.Fill();
            }
        }

        private void DrawClub(Painter2D pen, Vector2 front, Vector2 forward, Vector2 across)
        {
            // Woods, drivers and hybrids get the rounded dark head; every other category gets the
            // flat iron outline.
            var wood = _category == ClubCategory.Wood || _category == ClubCategory.Driver || _category == ClubCategory.Hybrid;
            var size = _category == ClubCategory.Hybrid ? .86f : _category == ClubCategory.Driver ? .94f : 1f;
            var hand = _leftHanded ? -1f : 1f;
            // Local head frame: x runs along across and is mirrored for left-handed play, and y
            // runs backwards from the face. Both are scaled by size (0.86 hybrid, 0.94 driver, 1
            // otherwise). For example, a hybrid's p(24, 2) lies 20.64 px across and 1.72 px behind
            // the front.
            Vector2 p(float x, float y) => front + (across * (x * hand) - forward * y) * size;
            void Segment(Vector2 a, Vector2 b, Color color, float width)
            {
                pen.BeginPath(); pen.MoveTo(a); pen.LineTo(b); pen.strokeColor = color; pen.lineWidth = width; pen.Stroke();
            }

            var shaftEnd = p(-21f, 8f);
            var grip = p(-69f, 39f);
            // A 6 px dark stroke with a 3.5 px lighter stroke on top gives the shaft an outline.
            // The 1 px highlight is shifted one unit forward.
            Segment(shaftEnd, grip, new Color32(19, 28, 35, 255), 6f);
            Segment(shaftEnd, grip, new Color32(151, 171, 184, 255), 3.5f);
            Segment(shaftEnd + forward, grip + forward, new Color32(221, 230, 235, 255), 1f);
            // The grip covers the shaft from 72% of the way to the grip end onward, with a light
            // band drawn over 72–75%.
            Segment(Vector2.Lerp(shaftEnd, grip, .72f), grip, new Color32(53, 65, 76, 255), 6f);
            Segment(Vector2.Lerp(shaftEnd, grip, .72f), Vector2.Lerp(shaftEnd, grip, .75f), new Color32(188, 200, 208, 255), 6f);

            pen.BeginPath();
            pen.MoveTo(p(-23f, 2f));
            pen.BezierCurveTo(p(-12f, -1f), p(12f, -1f), p(24f, 2f));
            // The wood outline reaches back to about y = 45; the iron outline stays within y = 17.
            if (wood)
            {
                pen.BezierCurveTo(p(33f, 11f), p(27f, 32f), p(12f, 39f));
                pen.BezierCurveTo(p(-2f, 45f), p(-22f, 34f), p(-26f, 19f));
                pen.BezierCurveTo(p(-28f, 12f), p(-27f, 6f), p(-23f, 2f));
            }
            else
            {
                pen.BezierCurveTo(p(30f, 4f), p(30f, 13f), p(23f, 16f));
                pen.BezierCurveTo(p(9f, 17f), p(-11f, 13f), p(-23f, 10f));
                pen.BezierCurveTo(p(-27f, 8f), p(-27f, 4f), p(-23f, 2f));
            }
            pen.ClosePath();
            pen.fillColor = wood ? new Color32(31, 46, 59, 255) : new Color32(157, 176, 188, 255);
            pen.Fill();
            pen.strokeColor = new Color32(196, 211, 221, 255); pen.lineWidth = 1.5f; pen.Stroke();
            if (wood)
            {
                pen.BeginPath();
                pen.MoveTo(p(-20f, 8f));
                pen.BezierCurveTo(p(-10f, 3f), p(15f, 4f), p(24f, 9f));
                pen.BezierCurveTo(p(20f, 19f), p(7f, 24f), p(-10f, 20f));
                pen.BezierCurveTo(p(-17f, 18f), p(-22f, 13f), p(-20f, 8f));
                pen.ClosePath(); pen.fillColor = new Color32(60, 80, 96, 255); pen.Fill();
                pen.BeginPath(); pen.MoveTo(p(-18f, 23f)); pen.BezierCurveTo(p(-9f, 34f), p(9f, 39f), p(19f, 28f));
                pen.strokeColor = new Color32(91, 114, 130, 255); pen.lineWidth = 1f; pen.Stroke();
                Segment(p(0f, 7f), p(0f, 13f), new Color32(217, 225, 230, 255), 1.5f);
            }
            else
            {
                pen.BeginPath(); pen.MoveTo(p(-19f, 8f)); pen.BezierCurveTo(p(-6f, 12f), p(13f, 15f), p(23f, 12f));
                pen.strokeColor = new Color32(75, 98, 115, 255); pen.lineWidth = 3f; pen.Stroke();
                Segment(p(-17f, 4f), p(21f, 4f), new Color32(232, 238, 241, 255), 2f);
            }

            // Two short segments near x = −25 join the shaft to the heel of the head.
            Segment(p(-25f, 10f), p(-19f, 6f), new Color32(203, 215, 223, 255), 7f);
            Segment(p(-29f, 13f), p(-25f, 10f), new Color32(47, 59, 70, 255), 5f);
            // The face edge is drawn last, a 5 px dark stroke under a 2 px blue one, so it sits on
            // top of the head.
            Segment(p(-20f, 1f), p(21f, 1f), new Color32(14, 24, 32, 255), 5f);
            Segment(p(-18f, 0f), p(19f, 0f), Blue, 2f);
        }
    }
}
