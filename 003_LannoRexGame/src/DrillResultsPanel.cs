using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The drill's results card: places, points, each station's best, and the
    /// buttons to go on (again, another drill, export, save as my distances).
    /// It can also show a saved drill's results, read-only.
    /// </summary>
    internal sealed class DrillResultsPanel
    {
        private const string HiddenClass = "scorecard--hidden";

        /// <summary>
        /// Put on the HUD root while the card is up.
        /// </summary>
        private const string ResultsUpClass = "hud--drill-results";

        private readonly MonoBehaviour _host;
        private readonly Func<LannoRexApp> _app;
        private readonly Func<bool> _covered;
        private readonly Action _goToRange;

        private VisualElement _overlay;
        private VisualElement _hudRoot;
        private Label _title;
        private Label _subtitle;
        private Label _summary;
        private Label _note;
        private ScrollView _ranking;
        private ScrollView _stations;
        private Button _again;
        private Button _another;
        private Button _export;
        private Button _distances;
        private VisualElement _navRoot;

        private CoursePlayer _course;
        private bool _lookedForCourse;
        private CourseDrillRunner _runner;
        /// <summary>True when the open card is following the runner, so it can clear itself.</summary>
        private bool _showingLive;
        /// <summary>
        /// A saved report is open, so the live runner's results must not replace it.
        /// </summary>
        private bool _review;

        public DrillResultsPanel(MonoBehaviour host, Func<LannoRexApp> app, Func<bool> covered, Action goToRange)
        {
            _host = host;
            _app = app;
            _covered = covered;
            _goToRange = goToRange;
        }

        public bool IsShowing => _overlay != null && _overlay.panel != null && !_overlay.ClassListContains(HiddenClass);

        /// <summary>The card itself, for placing the viewfinder beside it. Null
        /// when it is not showing - the panel is hidden, but it stays in the
        /// tree, so the class has to be asked for.</summary>
        public VisualElement Card => IsShowing ? _overlay : null;

        /// <summary>Lets go of what was tied to the old root; the card is built
        /// again when it is next needed.</summary>
        public void Bind(VisualElement root)
        {
            Hide();
            Listen(null);
            ListenForNavigation(null);
            _lookedForCourse = false;
            // An overlay left with no panel belonged to the old root; dropping it makes Build make
            // a new one under the new root rather than reuse a detached card.
            if (_overlay != null && _overlay.panel == null) _overlay = null;
        }

        /// <summary>The course leaves the scene.</summary>
        public void Disable()
        {
            Listen(null);
            ListenForNavigation(null);
            _course = null;
            _lookedForCourse = false;
            _showingLive = false;
            _review = false;
        }

        /// <summary>
        /// Called each frame. Shows the card once the runner finishes.
        /// </summary>
        public void Update()
        {
            // A review ignores the runner entirely, so a drill ending under an open report cannot
            // swap the card's contents.
            if (_review)
            {
                KeepInput();
                return;
            }

            var runner = RunnerHere;
            // The runner is compared by reference each frame, so a new course or drill rebinds the
            // Changed handler once and redraws at once rather than waiting for its first event.
            if (!ReferenceEquals(runner, _runner))
            {
                Listen(runner);
                Refresh();
            }

            // While the card is up it keeps the menu input and the focus.
            if (IsShowing) KeepInput();
        }

        /// <summary>Shows a saved drill's results - the read-only view, built
        /// from the report.</summary>
        public void ShowReview(DrillResultsView view)
        {
            if (view == null || !Build()) return;
            _review = true;
            _showingLive = false;
            Show(view);
        }

        public void Hide()
        {
            _review = false;
            _showingLive = false;
            _hudRoot?.RemoveFromClassList(ResultsUpClass);
            // The HUD class is removed even when the card was never built or is already hidden, so
            // a stale marker cannot outlive the card.
            if (_overlay == null || _overlay.ClassListContains(HiddenClass)) return;
            _overlay.AddToClassList(HiddenClass);
            ListenForNavigation(null);
            _overlay.panel?.focusController?.focusedElement?.Blur();
            // The menu input is handed back only as far as another overlay still covers the HUD,
            // rather than cleared outright.
            GameInput.MenuOpen = _covered();
        }

        // ---- The runner -------------------------------------------------------------

        private CoursePlayer CourseHere
        {
            get
            {
                if (!_lookedForCourse)
                {
                    // The scene is searched only once per binding; a missing course is cached as
                    // null too, and only Bind or Disable clear the flag so the search runs again.
                    _course = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
                    _lookedForCourse = true;
                }
                return _course;
            }
        }

        private CourseDrillRunner RunnerHere => CourseHere != null ? CourseHere.Drill : null;

        private void Listen(CourseDrillRunner runner)
        {
            // Unhooking before rehooking keeps Refresh subscribed to at most one runner, and never
            // twice to the same one.
            if (_runner != null) _runner.Changed -= Refresh;
            _runner = runner;
            if (_runner != null) _runner.Changed += Refresh;
        }

        // ---- The card ---------------------------------------------------------------

        private void Refresh()
        {
            if (_review) return;
            var runner = _runner;
            var game = runner?.Game;
            if (game == null || !runner.IsOver)
            {
                // A new drill is under way. Take this one's results back down, but
                // only this one's - a report someone opened must stay put.
                if (_showingLive) Hide();
                return;
            }
            if (!Build()) return;

            var app = _app();
            var units = app != null && app.Settings != null ? app.Settings.units : DistanceUnit.Yards;

            var course = CourseHere;
            var courseName = course != null && course.Course != null ? course.Course.name : null;
            // Read before Show, so it is false only on the call that first brings the card up.
            var firstTime = IsShowing;
            var names = PlayerNames(game.PlayerCount);

            var view = DrillHudText.ResultsView(game, courseName, names, units);
            Show(view);
            _showingLive = true;
            // On first showing, say why the distances cannot be saved, if they cannot.
            if (!firstTime && _note != null)
                SetNote(view.OffersDistances && !view.CanSaveDistances
                    ? view.DistancesHint : string.Empty, null);
        }

        /// <summary>The names to show under each column, asked of the course's turns
        /// when there are any, else of the chosen players in the settings.</summary>
        private List<string> PlayerNames(int count)
        {
            var names = new List<string>(count);
            var course = CourseHere;
            var app = _app();
            for (int i = 0; i < count; i++)
            {
                // Each name is asked of the turns when a course is present, else of the settings,
                // else left null, so the list always holds exactly count entries.
                if (course != null && course.Turns != null)
                {
                    names.Add(course.Turns.NameOf(i));
                }
                else if (app != null && app.Settings != null)
                {
                    // Before the course is open, the chosen players are all there is.
                    names.Add(app.Settings.PlayerAt(i).name);
                }
                else names.Add(null);
            }
            return names;
        }

        private void Show(DrillResultsView view)
        {
            // Taken before the overlay loses its hidden class below; later redraws skip the
            // delayed focus so they do not pull the focus back off another button.
            var firstTime = IsShowing;
            _again.text = KeyCaps.Tagged("PLAY AGAIN", GameAction.Confirm);

            _title.text = view.Title ?? string.Empty;
            _subtitle.text = view.Subtitle ?? string.Empty;
            _summary.text = view.Summary ?? string.Empty;
            // The cards use this same "best:" treatment, so the set looks of one hand.
            SkillsBestLine.Show(_summary, "drill-results-best", "scorecard-best",
                _review || _runner == null ? null : SkillsBestsStore.ResultLine(_runner.Game));

            _ranking.Clear();
            foreach (var row in view.Ranking)
            {
                var block = new VisualElement { pickingMode = PickingMode.Ignore };
                block.AddToClassList("drill-result-block");

                var line = new VisualElement { pickingMode = PickingMode.Ignore };
                line.AddToClassList("skills-result-row");
                line.EnableInClassList("skills-result-row--winner", row.Current);
                line.Add(Cell(row.Place, "skills-result-place"));
                line.Add(Cell(row.Name, "skills-result-name"));
                line.Add(Cell(row.Points, "skills-result-score"));
                block.Add(line);

                if (!string.IsNullOrEmpty(row.Feedback))
                    block.Add(Cell(row.Feedback, "practice-feedback", wraps: true));
                _ranking.Add(block);
            }

            // The save button is hidden for the drills whose scoring is not
            // distance, and greyed once the machine is as it was.
            if (_distances != null)
            {
                _distances.style.display = view.OffersDistances ? DisplayStyle.Flex : DisplayStyle.None;
                // In a review the button stays enabled so pressing it can explain why nothing is
                // saved.
                _distances.SetEnabled(view.CanSaveDistances || _review);
            }

            // ---- By station - who played closest at each one ------------
            _stations.Clear();
            if (view.Stations.Count > 0)
            {
                var header = new VisualElement { pickingMode = PickingMode.Ignore };
                header.AddToClassList("drill-station-row");
                header.AddToClassList("drill-station-row--head");
                header.Add(Cell(view.ChartColumns != null ? "CLUB" : "STATION",
                    "drill-station-cell", false, "drill-station-cell--label"));
                foreach (var p in view.ChartColumns ?? view.PlayerNames)
                    header.Add(Cell(p, "drill-station-cell"));
                _stations.Add(header);

                // Who leads a station is only a useful thing to say when someone
                // has to beat the others.
                var two = view.ChartColumns == null && view.PlayerNames.Length > 1;
                foreach (var station in view.Stations)
                {
                    var row = new VisualElement { pickingMode = PickingMode.Ignore };
                    row.AddToClassList("drill-station-row");
                    row.Add(Cell(station.Label, "drill-station-cell", false,
                        "drill-station-cell--label"));
                    // A top of 0 marks nothing, so a station where no cell starts with a number
                    // gets no highlight.
                    var top = two ? TopOf(station.Best) : 0;
                    foreach (var d in station.Best)
                        row.Add(Cell(d, "drill-station-cell", false,
                            top > 0 && LeadingNumber(d) == top ? "drill-station-cell--top" : null));
                    _stations.Add(row);
                }
            }
            _stations.style.display = view.Stations.Count > 0
                ? DisplayStyle.Flex : DisplayStyle.None;

            // Shown before navigation is hooked so IsShowing is true by the time events and the
            // scheduled focus arrive.
            _overlay.RemoveFromClassList(HiddenClass);
            _hudRoot?.AddToClassList(ResultsUpClass);
            GameInput.MenuOpen = true;
            ListenForNavigation(_overlay.panel?.visualTree);
            // The 30 ms wait gives the newly shown card a moment before the focus is put on it.
            if (!firstTime) FocusDefault(30);
        }

        /// <summary>
        /// Keeps the menu input while the card is up, and puts the focus back on
        /// the default button whenever it has left the card.
        /// </summary>
        private void KeepInput()
        {
            if (!IsShowing || _covered()) return;
            GameInput.MenuOpen = true;

            var focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
            // Focus that has left the card, or never reached it, is taken straight back to the
            // default button.
            if (focused == null || !_overlay.Contains(focused)) FocusDefault(0);
        }

        /// <param name="delayMs">How long to wait before focusing; 0 or less
        /// focuses at once.</param>
        private void FocusDefault(long delayMs)
        {
            var target = _again;
            if (target == null) return;

            // The card can be put down between the schedule being made and it
            // running.
            bool Go()
            {
                // The check is made again when the scheduled call runs, because the card may have
                // been hidden or covered in between.
                if (!IsShowing || target.panel == null || _covered()) return false;
                target.Focus();
                return true;
            }

            if (delayMs <= 0) { Go(); return; }
            // Scheduled on the overlay itself, so the call is tied to the card's own element.
            _overlay.schedule.Execute(() => Go()).ExecuteLater(delayMs);
        }

        private void PlayAgain()
        {
            // Runner and review are read before Hide, because Hide clears the review flag.
            var runner = _runner;
            var review = _review;
            Hide();
            // A review has no runner behind it - there is nothing here to play
            // again with, only somewhere else to go.
            if (!review && runner != null) runner.PlayAgain();
        }

        private void AnotherDrill()
        {
            Hide();
            // The drill is cleared before going to the range, so the runner found there does not
            // bring this result back.
            CourseDrill.Clear();
            _goToRange?.Invoke();
        }

        private void ExportCsv()
        {
            if (_review)
            {
                SetNote(DrillHudText.ExportNote("Practice/drill-review.csv"), good: true);
                return;
            }

            var runner = _runner;
            string path = null;
            try
            {
                // A failed export leaves path null, so the note reads as not written, without
                // colour, and the card stays up.
                path = runner != null ? runner.ExportCsv() : null;
            }
            catch (Exception ex)
            {
                GolfLog.Warn("Practice", "Drill export failed: " + ex.Message);
            }
            // The note is coloured good only when a file was written.
            SetNote(DrillHudText.ExportNote(path), good: !string.IsNullOrEmpty(path));
        }

        private void SaveDistances()
        {
            // A report remembers what the player had when it was played, not what
            // they have now - there is nothing for this button to do but say so.
            if (_review)
            {
                // The names here are fixed sample names, not read from the report.
                SetNote(DrillHudText.DistancesNote(new[] { "Mia", "Alex", "Leo" }, true, null), true);
                return;
            }
            var runner = _runner;
            if (runner == null) return;

            bool saved;
            string message;
            try
            {
                saved = runner.SaveDistances(out message);
            }
            catch (Exception ex)
            {
                GolfLog.Warn("Practice", "Saving the wedge chart failed: " + ex.Message);
                saved = false;
                // A thrown save is turned into a failed note, so the button never lets the
                // exception past the card.
                message = "The distances could not be saved: " + ex.Message;
            }
            SetNote(message, saved);
        }

        private void SetNote(string text, bool? good)
        {
            if (_note == null) return;
            _note.text = text ?? string.Empty;
            _note.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            // A null good clears both colour classes; true and false each set one.
            _note.EnableInClassList("drill-results-note--good", good == true);
            _note.EnableInClassList("drill-results-note--bad", good == false);
        }

        // ---- Building it ------------------------------------------------------------

        private bool Build()
        {
            // A card still attached to a panel is reused; only a missing or detached one is built
            // again.
            if (_overlay != null && _overlay.panel != null) return true;
            var doc = _host != null ? _host.GetComponent<UIDocument>() : null;
            var root = doc != null ? doc.rootVisualElement : null;
            // Falls back to the document root when there is no hud-root element.
            var hud = root?.Q<VisualElement>(null, "hud-root") ?? root;
            if (hud == null) return false;
            _hudRoot = hud;

            _overlay = new VisualElement { name = "drill-results", pickingMode = PickingMode.Ignore };
            _overlay.AddToClassList("scorecard");
            _overlay.AddToClassList("drill-results");
            _overlay.AddToClassList(HiddenClass);

            var card = new VisualElement();
            card.AddToClassList("scorecard-card");
            _overlay.Add(card);

            _title = new Label { name = "drill-results-title" };
            _title.AddToClassList("scorecard-title");
            card.Add(_title);

            _subtitle = new Label { name = "drill-results-subtitle", enableRichText = false };
            _subtitle.AddToClassList("scorecard-subtitle");
            card.Add(_subtitle);

            _ranking = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "drill-results-rows",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            _ranking.AddToClassList("drill-result-rows");
            card.Add(_ranking);

            _stations = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "drill-results-stations",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            _stations.AddToClassList("drill-stations");
            card.Add(_stations);

            _summary = new Label { name = "drill-results-total" };
            _summary.AddToClassList("scorecard-total");
            card.Add(_summary);

            _note = new Label { name = "drill-results-note" };
            _note.AddToClassList("drill-results-note");
            _note.style.display = DisplayStyle.None;
            card.Add(_note);

            var buttons = new VisualElement();
            buttons.AddToClassList("drill-result-buttons");

            _another = new Button(AnotherDrill) { name = "drill-another", text = "ANOTHER DRILL" };
            _another.AddToClassList("menu-button");
            _another.AddToClassList("drill-result-button");
            buttons.Add(_another);

            _export = new Button(ExportCsv) { name = "drill-export", text = "EXPORT CSV" };
            _export.AddToClassList("menu-button");
            _export.AddToClassList("drill-result-button");
            buttons.Add(_export);

            _distances = new Button(SaveDistances) { name = "drill-distances", text = "SAVE AS MY DISTANCES" };
            _distances.AddToClassList("menu-button");
            _distances.AddToClassList("drill-result-button");
            _distances.style.display = DisplayStyle.None;
            buttons.Add(_distances);

            _again = new Button(PlayAgain) { name = "drill-again", text = KeyCaps.Tagged("PLAY AGAIN", GameAction.Confirm) };
            _again.AddToClassList("menu-button");
            _again.AddToClassList("menu-button--primary");
            _again.AddToClassList("drill-result-button");
            buttons.Add(_again);

            card.Add(buttons);

            // The card goes right after the session tally card (or the scorecard)
            // when there is one directly under the HUD, else just below the menu
            // overlay, else at the end.
            var tally = hud.Q("skills-results") ?? hud.Q("scorecard");
            var covering = hud.Q("menu-overlay");
            // Each anchor counts only as a direct child of the HUD, since IndexOf gives the
            // position among the HUD's own children.
            if (tally != null && tally.parent == hud) hud.Insert(hud.IndexOf(tally) + 1, _overlay);
            else if (covering != null && covering.parent == hud) hud.Insert(hud.IndexOf(covering), _overlay);
            else hud.Add(_overlay);
            return true;
        }

        /// <summary>The biggest of the station's numbers - whoever sits level on it
        /// all led it between them, which is exactly when the marking should show.</summary>
        private static int TopOf(string[] bests)
        {
            int top = 0;
            if (bests == null) return top;
            // Cells with no number count as 0; for bests "94","100","88" the top is 100 and only
            // the cell reading 100 is marked.
            foreach (var best in bests) top = Mathf.Max(top, LeadingNumber(best));
            return top;
        }

        /// <summary>The number at the front of a cell such as "14 FT", or 0 when
        /// there is none.</summary>
        private static int LeadingNumber(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var space = text.IndexOf(' ');
            // Only the text before the first space is read, with the invariant culture; "14 FT"
            // gives 14, "3.2 FT" gives 0 since only whole numbers parse.
            return int.TryParse(space < 0 ? text : text.Substring(0, space),
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out var n)
                ? n : 0;
        }

        /// <summary>
        /// A label that never reads rich text. Wrapping is set here rather than
        /// left to the stylesheet.
        /// </summary>
        private static Label Cell(string text, string className, bool wraps = false,
                                  string secondClass = null)
        {
            var label = new Label(text ?? string.Empty) { pickingMode = PickingMode.Ignore, enableRichText = false };
            label.AddToClassList(className);
            if (secondClass != null) label.AddToClassList(secondClass);
            if (wraps) label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        // ---- Navigation -------------------------------------------------------------

        private void ListenForNavigation(VisualElement panelRoot)
        {
            if (ReferenceEquals(_navRoot, panelRoot)) return;
            // Handled in the trickle-down phase at the panel root, so the card gets arrow moves
            // before any focused element does.
            _navRoot?.UnregisterCallback<NavigationMoveEvent>(OnNavigate, TrickleDown.TrickleDown);
            _navRoot = panelRoot;
            _navRoot?.RegisterCallback<NavigationMoveEvent>(OnNavigate, TrickleDown.TrickleDown);
        }

        private void OnNavigate(NavigationMoveEvent evt)
        {
            if (!IsShowing || _covered()) return;
            // Propagation is stopped only while the card is up and uncovered; otherwise the event
            // goes on as usual.
            evt.StopPropagation();
            // The card moves the focus itself, so the focus controller is told to
            // leave this event alone.
            var mine = _overlay.focusController ?? _navRoot?.focusController;
            if (mine != null) mine.IgnoreEvent(evt);

            var buttons = _overlay.Query<Button>()
                .Where(b => b.enabledInHierarchy && b.focusable && ShownWithin(b, _overlay)).ToList();
            if (buttons.Count == 0) return;

            var current = buttons.IndexOf(_overlay.panel?.focusController?.focusedElement as Button);
            // With nothing of the card focused, any move lands on the default button.
            var next = current < 0 ? buttons.IndexOf(_again) : -1;
            if (current >= 0)
            {
                // Otherwise the nearest button in the direction of the move.
                var rects = new Rect[buttons.Count];
                for (var i = 0; i < buttons.Count; i++) rects[i] = buttons[i].worldBound;
                next = MenuNav.Nearest(current, rects, evt.direction);
                // With no button in that direction, the focus stays where it is.
                if (next < 0) return;
            }
            // Clamped so that if the default button is not a candidate the first one is focused
            // instead.
            buttons[Mathf.Max(0, next)].Focus();
        }

        /// <summary>True when the element and every ancestor up to the card are
        /// displayed.</summary>
        private static bool ShownWithin(VisualElement element, VisualElement top)
        {
            for (var e = element; e != null; e = e.parent)
            {
                // Both the inline style and the resolved one are checked, since a stylesheet can
                // hide an element that sets no inline display.
                if (e.style.display == DisplayStyle.None || e.resolvedStyle.display == DisplayStyle.None) return false;
                if (e == top) return true;
            }
            // Reached only when the walk ran out of parents without meeting top, which counts as
            // shown only when no top was given.
            return top == null;
        }
    }
}
