/*
 * Shows the game overlay's drill card and keeps it following the active drill. Bind looks up the
 * panel's labels once. Update polls for the current course player's drill runner and, when it
 * changes, moves the Changed subscription to it and redraws. Each redraw builds a view through
 * DrillHudText.HudView and Draw writes it into the labels and score rows. ShowReview pins the card
 * to a given view, pausing both polling and event redraws until EndReview hands control back.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The game overlay's drill card — whose turn it is, what they scored and the scoreboard.
    /// A drill's review is shown with the same card via <see cref="ShowReview"/>.
    /// </summary>
    internal sealed class DrillHudPanel
    {
        /// <summary>
        /// Called on every refresh rather than stored, so a missing app or settings can fall back
        /// at that moment.
        /// </summary>
        private readonly Func<LannoRexApp> _app;
        private VisualElement _panel;
        private VisualElement _scores;
        private Label _title;
        private Label _station;
        private Label _last;
        private Label _hint;

        // The course player is looked up once per bind, not every frame.
        private CoursePlayer _course;
        /// <summary>
        /// A null lookup result is cached too, so a course player created later is only found after
        /// Bind or Disable clears this flag.
        /// </summary>
        private bool _lookedForCourse;
        private CourseDrillRunner _runner;
        private DrillHudView _review;

        public DrillHudPanel(Func<LannoRexApp> app)
        {
            _app = app;
        }

        public bool IsShowing => _panel != null && _panel.style.display == DisplayStyle.Flex;

        public void Bind(VisualElement root)
        {
            _panel = root.Q<VisualElement>(name: "drill-panel");
            if (_panel == null) return;
            _title = root.Q<Label>(name: "drill-title");
            if (_title != null) _title.enableRichText = false; // player names are free text
            _station = root.Q<Label>(name: "drill-station");
            _scores = root.Q<VisualElement>(name: "drill-scores");
            _last = root.Q<Label>(name: "drill-last");
            _hint = root.Q<Label>(name: "drill-hint");
            // Listen(null) leaves no runner, so the Refresh below hides the card; the next Update
            // then finds and attaches the current runner.
            _panel.style.display = DisplayStyle.None;
            _review = null;
            Listen(null);
            _lookedForCourse = false;
            Refresh();
        }

        public void Disable()
        {
            // Detaches from the runner and forgets the course lookup, but leaves the panel's
            // display as it was.
            Listen(null);
            _course = null;
            _lookedForCourse = false;
            _review = null;
        }

        public void Update()
        {
            // While a review is shown, the runner is not polled; the first Update after EndReview
            // picks up any runner change.
            if (_panel == null || _review != null) return;
            var found = RunnerHere;
            // Only a different runner instance triggers work, so steady frames cost one property
            // read.
            if (!ReferenceEquals(found, _runner)) { Listen(found); Refresh(); }
        }

        /// <summary>Shows a drill's end with its own scores until <see cref="EndReview"/>.</summary>
        public void ShowReview(DrillHudView view)
        {
            if (_panel == null || view == null) return;
            _review = view;
            Draw(view);
        }

        public void EndReview()
        {
            if (_review == null) return;
            _review = null;
            Refresh();
        }

        private CoursePlayer CourseHere
        {
            get
            {
                if (!_lookedForCourse)
                {
                    _course = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
                    _lookedForCourse = true;
                }
                return _course;
            }
        }

        private CourseDrillRunner RunnerHere => CourseHere != null ? CourseHere.Drill : null;

        private void Listen(CourseDrillRunner runner)
        {
            // Unsubscribing the old runner first keeps exactly one Refresh handler attached, on
            // the current runner only.
            if (_runner != null) _runner.Changed -= Refresh;
            _runner = runner;
            if (_runner != null) _runner.Changed += Refresh;
        }

        private void Refresh()
        {
            // Changed events arriving during a review are dropped so they cannot overwrite the
            // review's scores.
            if (_panel == null || _review != null) return;
            var runner = _runner;
            var game = runner != null ? runner.Game : null;
            // With no runner, or a runner without a game, the card is hidden rather than drawn
            // empty.
            if (game == null) { _panel.style.display = DisplayStyle.None; return; }

            var app = _app();
            // Yards are used when the app or its settings are missing.
            var units = app != null && app.Settings != null ? app.Settings.units : DistanceUnit.Yards;
            Draw(DrillHudText.HudView(game, null, PlayerNames(game.PlayerCount), units,
                runner.LastFeedback, runner.WaitingForNext));
        }

        private List<string> PlayerNames(int count)
        {
            var names = new List<string>(count);
            var course = CourseHere;
            var app = _app();
            for (int i = 0; i < count; i++)
            {
                // Course turn names take precedence over settings names. If neither source exists,
                // the entry is null and the formatter decides how to show it.
                if (course != null && course.Turns != null) names.Add(course.Turns.NameOf(i));
                else if (app != null && app.Settings != null) names.Add(app.Settings.PlayerAt(i).name);
                else names.Add(null);
            }
            return names;
        }

        private void Draw(DrillHudView view)
        {
            Set(_title, view.Title);
            Set(_station, view.Station);
            Set(_last, view.Last);
            Set(_hint, view.Hint);
            // Empty text hides the label entirely, so no blank line is left on the card.
            if (_last != null) _last.style.display = string.IsNullOrEmpty(view.Last) ? DisplayStyle.None : DisplayStyle.Flex;
            if (_hint != null) _hint.style.display = string.IsNullOrEmpty(view.Hint) ? DisplayStyle.None : DisplayStyle.Flex;
            if (_scores != null)
            {
                // Score rows are rebuilt from scratch on every draw, so the row count always
                // matches view.Scores.
                _scores.Clear();
                foreach (var row in view.Scores)
                {
                    var element = new VisualElement { pickingMode = PickingMode.Ignore };
                    element.AddToClassList("drill-score-row");
                    element.EnableInClassList("drill-score-row--current", row.Current);
                    // Rich text is disabled on player names, which are free text, in the same way
                    // as the title.
                    var name = new Label(row.Name) { pickingMode = PickingMode.Ignore }; name.enableRichText = false; name.AddToClassList("drill-score-name");
                    element.Add(name);
                    var points = new Label(row.Points) { pickingMode = PickingMode.Ignore }; points.AddToClassList("drill-score-points");
                    element.Add(points);
                    _scores.Add(element);
                }
            }
            // Drawing always makes the card visible, even when the view has no score rows.
            _panel.style.display = DisplayStyle.Flex;
        }

        private static void Set(Label label, string text)
        {
            // Null text is written as empty so a stale value from an earlier draw does not linger.
            if (label != null) label.text = text ?? string.Empty;
        }
    }
}
