/*
 * Turns shots that a watched ShotController ignores into toast notices, folding repeats of the
 * same notice into one growing count. Ignored shots that must wait for the screen are held in
 * static fields while the curtain is closed, and Tick shows them as one notice once it opens. When
 * the menu or a visible scorecard covers the toast row, the row is moved up among its siblings,
 * and Tick or Dispose restores it once the toast stops showing this notice's title. Also holds a
 * coaching panel that draws shot path and face angles in the scorecard, and a helper that finds or
 * adds a named label after an element.
 */
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// Puts readiness notices on the round's toast row, one slot, one message at a time.
    public sealed class ShotNotices
    {
        /// <summary>
        /// Duration handed to the toast with every notice, including folded ones.
        /// </summary>
        public const float ShowSeconds = 3.5f;
        /// How long a run of the same notice waits between shots joins the slot instead of starting over.
        public const float FoldSeconds = 2f;

        /// <summary>
        /// The "toast-dock" element under the HUD root, or null if there is none, in which case
        /// lifting and restoring do nothing.
        /// </summary>
        private VisualElement _dock;
        /// <summary>
        /// The sibling that followed the dock before its first lift, used by PutBack to return the
        /// dock to that slot; null if the dock was the last child.
        /// </summary>
        private VisualElement _dockHome;
        /// True while the notice's row is raised above the covering overlays.
        private bool _lifted;
        /// <summary>
        /// Static, so every instance shares one held reason and count, and the static Hold can add
        /// to them from Tick's loading loop as well as from the event handler; only the latest
        /// reason is kept.
        /// </summary>
        private static ShotReadiness s_waiting = ShotReadiness.Ready;
        private static int s_waitingCount;

        /// <summary>
        /// Runs when play starts, clearing held notices that would otherwise carry over when static
        /// state is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetWaiting()
        {
            s_waiting = ShotReadiness.Ready;
            s_waitingCount = 0;
        }
        private CoursePlayer _course;
        /// Set once the course has been looked up for the first notice.
        private bool _courseLookedUp;
        /// <summary>
        /// Running shot count put into the title; it grows while notices fold and restarts
        /// otherwise.
        /// </summary>
        private int _count;
        /// <summary>
        /// Far in the past, so the first notice can never fall inside the fold window.
        /// </summary>
        private float _lastAt = -100f;
        /// <summary>
        /// Upper-cased copy of the last title, compared with the toast's current title to tell
        /// whether our notice is still on screen.
        /// </summary>
        private string _shownTitle;
        private readonly HudToast _toast;
        private readonly VisualElement _hudRoot;
        private ShotController _controller;

        public ShotNotices(HudToast toast, VisualElement hudRoot)
        {
            _toast = toast;
            _hudRoot = hudRoot;
            _dock = hudRoot?.Q<VisualElement>("toast-dock");
            if (_dock == null) return;
            // Labels found now ignore picking, so the row does not catch pointer input aimed at
            // what lies under it.
            _dock.Query<Label>().ForEach(label => label.pickingMode = PickingMode.Ignore);
        }

        public void Watch(ShotController controller)
        {
            // Detaching the old controller before attaching the new one keeps HandleIgnored from
            // being subscribed twice; Watch(null) just detaches.
            if (_controller == controller) return;
            if (_controller != null) _controller.ShotIgnored -= HandleIgnored;
            _controller = controller;
            if (_controller != null) _controller.ShotIgnored += HandleIgnored;
        }

        public void Tick()
        {
            // Each shot dropped while loading is held as a Loading notice, so it is shown with the
            // others once the curtain opens.
            for (var i = OpenConnectLink.TakeDroppedWhileLoading(); i-- > 0;)
                Hold(ShotReadiness.Loading);
            // Held notices are discarded when a return home is pending, so none appears after
            // leaving.
            if (PauseMenu.HomePending) s_waitingCount = 0;
            // Held shots come out as one notice carrying their count; the count is cleared before
            // Say so a hold made meanwhile is kept for the next Tick.
            if (s_waitingCount > 0 && !GameInput.CurtainClosed)
            {
                var why = s_waiting;
                var count = s_waitingCount;
                s_waitingCount = 0;
                Say(why, count);
            }
            // Once the toast closes or shows another title, the lifted row goes back to its slot.
            if (_lifted && (_toast == null || !_toast.IsShowing || _toast.CurrentTitle != _shownTitle))
                PutBack();
        }

        public void Dispose()
        {
            // Detach first so no new notice can lift the row after it has been put back.
            Watch(null);
            PutBack();
        }

        private void HandleIgnored(Shot shot, ShotReadiness why)
        {
            // Reasons that wait for the screen are held while the curtain is closed; all others
            // are shown at once as a single shot.
            if (ShotNoticeText.WaitsForTheScreen(why) && GameInput.CurtainClosed) Hold(why);
            else Say(why, 1);
        }

        private static void Hold(ShotReadiness why)
        {
            s_waiting = why;
            s_waitingCount++;
        }

        private void Say(ShotReadiness why, int shots)
        {
            // No toast, or a Ready reason, means nothing to show.
            if (_toast == null || why == ShotReadiness.Ready) return;
            var now = Time.unscaledTime;
            // Folds only when the last notice came under 2 s ago and the toast still shows its
            // title: notices at 10.0 s and 11.5 s give count 2, then one at 14.0 s starts again at
            // 1, since the window is measured from the latest notice.
            var folds = now - _lastAt < FoldSeconds
                && _shownTitle != null && _toast.IsShowing && _toast.CurrentTitle == _shownTitle;
            _count = folds ? _count + shots : shots;
            _lastAt = now;
            var title = ShotNoticeText.Title(_count);
            _toast.Show(title, ShotNoticeText.Detail(why, RoundIsOver), ShowSeconds);
            _shownTitle = title.ToUpperInvariant();
            // A notice shown while covered lifts the row so it stays visible.
            if (Covered()) Lift();
        }

        private bool RoundIsOver
        {
            get
            {
                // The lookup is done once; if no CoursePlayer exists then, RoundIsOver stays false
                // for this instance.
                if (!_courseLookedUp)
                {
                    _courseLookedUp = true;
                    _course = Object.FindFirstObjectByType<CoursePlayer>();
                }
                return _course != null && _course.EndsRound && _course.WaitingToAdvance;
            }
        }

        /// True while the menu is open or the scorecard is shown over the row.
        private bool Covered()
        {
            if (GameInput.MenuOpen) return true;
            // The scorecard counts as covering only when it lacks the hidden class and its
            // resolved display is not None.
            var card = _hudRoot?.Q<VisualElement>("scorecard");
            return card != null && !card.ClassListContains("scorecard--hidden")
                && card.resolvedStyle.display != DisplayStyle.None;
        }

        private void Lift()
        {
            if (_dock == null || _dock.parent == null) return;
            // The home slot is recorded only on the first lift, so lifting again while lifted does
            // not record the dock's raised position.
            if (!_lifted)
            {
                var siblings = _dock.parent;
                var at = siblings.IndexOf(_dock);
                _dockHome = at + 1 < siblings.childCount ? siblings[at + 1] : null;
            }
            var curtain = _dock.parent.Q<VisualElement>("screen-curtain");
            // With a sibling named "screen-curtain", the row goes just behind it so the curtain
            // still covers it; otherwise it goes to the front.
            if (curtain != null && curtain.parent == _dock.parent) _dock.PlaceBehind(curtain);
            else _dock.BringToFront();
            _lifted = true;
        }

        private void PutBack()
        {
            // The flag is cleared before the parent check, so a detached dock is no longer treated
            // as lifted.
            if (!_lifted) return;
            _lifted = false;
            if (_dock == null || _dock.parent == null) return;
            // Restore the slot it came out of.
            if (_dockHome != null && _dockHome.parent == _dock.parent) _dock.PlaceBehind(_dockHome);
        }
    }

    /// The shot shape coach in the Skills scorecard, drawn in code and ignored by picking.
    public sealed class ShotShapeView : VisualElement
    {
        private readonly Label _title;
        private readonly Label _goals;
        private readonly Label _last;
        private readonly Label _compare;
        private readonly Label _band;
        private readonly VisualElement _diagram;
        /// <summary>
        /// The goal and last shot from the latest Show, kept for Draw to paint.
        /// </summary>
        private ShapeEvaluation _target;
        private ShapeEvaluation _shot;
        public ShotShapeView()
        {
            name = "shape-coach";
            pickingMode = PickingMode.Ignore;
            AddToClassList("card"); AddToClassList("shape-coach");
            _diagram = new VisualElement { name = "shape-diagram", pickingMode = PickingMode.Ignore };
            _diagram.AddToClassList("shape-diagram"); _diagram.generateVisualContent += Draw;
            var caption = new Label("TARGET ↑"); caption.AddToClassList("shape-diagram-label"); _diagram.Add(caption);
            Add(_diagram);
            var copy = new VisualElement(); copy.AddToClassList("shape-coach-copy"); Add(copy);
            _title = AddLabel(copy, "shape-title", "shape-coach-title");
            _goals = AddLabel(copy, "shape-goals", "shape-coach-line");
            _last = AddLabel(copy, "shape-last", "shape-coach-line");
            _compare = AddLabel(copy, "shape-comparison", "shape-coach-line");
            _band = AddLabel(copy, "shape-speed-band", "shape-coach-note");
            AddLabel(copy, "shape-legend", "shape-coach-note").text =
                "Gold goal · Green last · Gray previous · Blue face · Angles magnified 5×";
            // Starts hidden until Show finds a shape game in progress.
            style.display = DisplayStyle.None;
        }
        private static Label AddLabel(VisualElement parent, string id, string styleClass)
        {
            var label = new Label { name = id, pickingMode = PickingMode.Ignore };
            label.AddToClassList(styleClass); parent.Add(label); return label;
        }
        public void Show(SkillsGame game, LannoRexApp app)
        {
            // Hidden when there is no shape game or it is over; the texts and stored values are
            // then left as they were.
            bool visible = game?.Shape != null && !game.IsOver;
            style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible) return;
            int player = game.CurrentPlayer;
            // Without the app the player is treated as right-handed when asking for the target.
            bool left = app != null && app.Settings.PlayerAt(player).handedness == Handedness.Left;
            _target = game.Shape.Target(player, left);
            _shot = game.Shape.Last(player);
            // Without the app the name is "Player" with a 1-based number, so index 0 gives "Player
            // 1".
            string name = app != null ? app.Settings.PlayerAt(player).name : "Player " + (player + 1);
            _title.text = name.ToUpperInvariant() + " · " + _target.Name;
            _goals.text = "GOAL  Path " + ShotShapeRules.Degrees(_target.PathTarget) + " ±" + _target.PathTolerance.ToString("F1") +
                "°  ·  Face/path " + ShotShapeRules.Degrees(_target.FaceToPathTarget) + " ±" + _target.FaceTolerance.ToString("F1") +
                "°\nLand within ±" + _target.LineTolerance.ToString("F1") + "° of center · All goals + 85 pts to advance";
            _last.text = _shot == null ? "Start with a comfortable club. Aim along the white line."
                : "LAST " + _shot.Name + " · " + _shot.Points + " PTS\nPath " + ShotShapeRules.Degrees(_shot.Path) +
                " · Face/path " + ShotShapeRules.Degrees(_shot.FaceToPath) + " · Finish " + ShotShapeRules.Degrees(_shot.FinishAngle);
            string status = game.Shape.Status(player);
            // A status from the game replaces the comparison text; previous readings are added
            // only when the shot has a previous path.
            _compare.text = status ?? (_shot == null ? "Club path and face readings required." :
                _shot.Comparison + (_shot.PreviousPath.HasValue ? "\nPREVIOUS  Path " + ShotShapeRules.Degrees(_shot.PreviousPath.Value) +
                " · Face/path " + ShotShapeRules.Degrees(_shot.PreviousFaceToPath.Value) + " · Finish " +
                ShotShapeRules.Degrees(_shot.PreviousFinishAngle.Value) : "") + "\n" + _shot.Guidance);
            _band.text = (game.Shape.Calibrated(player) ? ShotShapeRules.BandName(game.Shape.Band(player)) +
                (game.Shape.UsesDefaultBand(player) ? " (DEFAULT: SPEED NOT READ)" : " (LOCKED)") : "SPEED BAND SET BY YOUR FIRST READABLE SHOT") + " · No speed/distance points";
            // Asks for a repaint so Draw runs with the new target and shot.
            _diagram.MarkDirtyRepaint();
        }
        private void Draw(MeshGenerationContext context)
        {
            if (_target == null) return;
            Vector2 Direction(double degrees)
            {
                // Angles are magnified five times and clamped to ±65°, so 4° draws at 20° and 15°
                // draws at 65°; 0° points straight up, because screen y grows downward.
                float radians = Mathf.Clamp((float)degrees * 5f, -65f, 65f) * Mathf.Deg2Rad;
                return new Vector2(Mathf.Sin(radians), -Mathf.Cos(radians));
            }
            var area = _diagram.contentRect;
            // Under 20 px in either side there is no room for the fan of lines.
            if (area.width < 20f || area.height < 20f) return;
            var painter = context.painter2D;
            void Line(Vector2 a, Vector2 b, Color color, float width)
            {
                painter.strokeColor = color; painter.lineWidth = width;
                painter.BeginPath(); painter.MoveTo(a); painter.LineTo(b); painter.Stroke();
            }
            // The lines start 22 px above the bottom and run 40 px shorter than the height, so
            // they stay inside the area.
            var center = new Vector2(area.center.x, area.yMax - 22f);
            float length = area.height - 40f;
            Line(center, center + Vector2.up * -length, Color.white, 1.5f);
            Line(center, center + Direction(_target.PathTarget) * length, new Color(1f, 0.76f, 0.3f), 3f);
            // Shot lines are drawn only when the last shot belongs to the target's stage.
            if (_shot != null && _shot.Stage == _target.Stage)
            {
                if (_shot.PreviousPath.HasValue)
                    Line(center, center + Direction(_shot.PreviousPath.Value) * length, Color.gray, 2f);
                Line(center, center + Direction(_shot.Path) * length, new Color(0.35f, 0.9f, 0.65f), 3f);
                Vector2 face = Direction(_shot.Path + _shot.FaceToPath);
                // Turning the face direction a quarter turn gives the cross line, 40 px long, for
                // the club face.
                Vector2 away = new Vector2(-face.y, face.x) * 20f;
                Line(center - away, center + away, Color.cyan, 3f);
            }
            painter.fillColor = Color.white;
            painter.BeginPath(); painter.Arc(center, 4f, Angle.Degrees(0f), Angle.Degrees(360f)); painter.Fill();
        }
    }

    /// A label placed just after a given element, found or raised by name.
    internal static class SkillsBestLine
    {
        /// Class of the expectation line under the scorecard total.
        public const string CardClass = "scorecard-best";
        /// And of the same line on the options screen's player row.
        public const string SettingClass = "setting-best";

        /// <summary>
        /// Returns the label it shows or hides, or null when the element or its parent is missing.
        /// </summary>
        public static Label Show(VisualElement after, string name, string className, string text)
        {
            if (after == null || after.parent == null) return null;
            // The name is looked up under the parent, so an existing label is reused and a second
            // call does not add another.
            var label = after.parent.Q<Label>(name);
            if (label == null)
            {
                label = new Label { name = name, pickingMode = PickingMode.Ignore };
                label.AddToClassList(className);
                // A new label goes right after the given element among its siblings.
                after.parent.Insert(after.parent.IndexOf(after) + 1, label);
            }
            label.text = text ?? string.Empty;
            // Null or empty text hides the label instead of leaving a blank line.
            label.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            return label;
        }
    }
}
