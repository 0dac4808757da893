using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>The short game's menu section: one kind of practice, where it happens, how many
    /// shots and how the next one is given, and then where the ball lies and the green is read.</summary>
    internal sealed class ShortGameScreen : MenuPart
    {
        /// <summary>Stable choice order behind the fixed option rows.</summary>
        private static readonly ShortGameKind[] Kinds =
        {
            ShortGameKind.Putting, ShortGameKind.Chipping, ShortGameKind.Bunker
        };
        private static readonly ShortGameOrder[] Orders =
        {
            ShortGameOrder.Random, ShortGameOrder.ShortToLong, ShortGameOrder.SameSpot
        };
        private static readonly ShortGameFinish[] Finishes = { ShortGameFinish.PlayItOut, ShortGameFinish.NextBall };
        private static readonly ShortGamePin[] Pins =
        {
            ShortGamePin.Usual, ShortGamePin.Front, ShortGamePin.Middle,
            ShortGamePin.Back, ShortGamePin.Left, ShortGamePin.Right
        };
        private static readonly ShortGameSlope[] Slopes =
        {
            ShortGameSlope.Any, ShortGameSlope.Uphill, ShortGameSlope.Downhill,
            ShortGameSlope.RightToLeft, ShortGameSlope.LeftToRight
        };
        private static readonly ShortGameLie[] Lies =
        {
            ShortGameLie.Any, ShortGameLie.Fairway, ShortGameLie.Fringe, ShortGameLie.Rough
        };
        private static readonly ShortGameSide[] Sides =
        {
            ShortGameSide.Any, ShortGameSide.Front, ShortGameSide.Back, ShortGameSide.Left, ShortGameSide.Right
        };
        private static readonly ShortGameGreens[] Greens =
        {
            ShortGameGreens.AsSet, ShortGameGreens.Slow, ShortGameGreens.Medium,
            ShortGameGreens.Fast, ShortGameGreens.Tour
        };
        private static readonly ShortGameFirmness[] Firmnesses =
        {
            ShortGameFirmness.Soft, ShortGameFirmness.Normal, ShortGameFirmness.Firm, ShortGameFirmness.Firm
        };
        private readonly Func<bool> _midRound;
        private readonly Func<string> _courseScene;

        private VisualElement _section, _rows;
        private Button _start;
        private Label _description, _whereNote, _note;
        private Label _numbersTitle;
        private VisualElement _numbers;
        private Button[] _kind, _order, _finish, _pin, _slope, _lie, _side, _greens, _firmness, _wind, _read, _where;
        private Button[] _numbersTabs;
        private VisualElement _slopeRow, _lieRow, _sideRow, _firmnessRow, _readRow;
        private VisualElement _holeRow;
        private Label _distanceLabel;
        private Button _fromValue, _toValue, _toLess, _toMore;
        private Button _holeValue, _courseValue;
        private VisualElement _courseRow;

        /// <summary>The choices, one setup per kind. Statics: this screen is rebuilt with the
        /// menu, so a setting made by hand lives here, and keyed by kind so flipping between
        /// kinds keeps each one its values.</summary>
        private static readonly Dictionary<ShortGameKind, ShortGameSetup> s_setups = new Dictionary<ShortGameKind, ShortGameSetup>();
        private static ShortGameKind s_kind = ShortGameKind.Putting;

        /// <summary>Whether this screen was last left set for a course. A static like the rest,
        /// and reset with them.</summary>
        private static bool s_onCourse;

        /// <summary>Whether the numbers card shows all time rather than the session; kept here,
        /// like the kind, so leaving and coming back keeps the tab.</summary>
        private static bool s_allTime;

        /// <summary>The course last chosen on this screen, ahead of the selected course when the
        /// screen opens. A static with the rest, and reset with it.</summary>
        private static string s_courseName;
        private List<CourseSpec> _courses;
        private Task<CourseFolderLoad> _loading;
        private int _course;
        private Button _pinOnMap;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            // Each list and static here is wiped on subsystem registration, so with domain reload
            // off in the editor a new play session starts on putts, the practice ground and the
            // session tab, with no setups carried over.
            s_setups.Clear();
            s_kind = ShortGameKind.Putting;
            s_onCourse = false;
            s_allTime = false;
            s_courseName = null;
        }

        public ShortGameScreen(PauseMenuContext menu, Func<bool> midRound, Func<string> courseScene)
            : base(menu)
        {
            _midRound = midRound;
            _courseScene = courseScene;
        }

        /// <summary>Whether the options are on screen.</summary>
        public bool IsShowing => _section != null && _section.style.display == DisplayStyle.Flex;

        /// <summary>The choices as they stand, for the round that starts from them.</summary>
        public ShortGameSetup Chosen => Setup.Clone();

        public void Hide()
        {
            if (_section != null) _section.style.display = DisplayStyle.None;
        }

        public void Bind(VisualElement root)
        {
            _section = root.Q<VisualElement>("menu-shortgame-section");
            Button go = root.Q<Button>("menu-shortgame");
            _rows = root.Q<VisualElement>("shortgame-rows");
            // Without the section or its rows in the layout, the menu button is hidden and the
            // screen stays unbound; Show and IsShowing then do nothing.
            if (_section == null || _rows == null) { SetVisible(go, false); _section = null; return; }

            Bind(go, () => { Menu.License.Require(GameFeature.ShortGame, Show, "the short game"); });
            Bind(root, "shortgame-back", Menu.ShowMain);
            _start = root.Q<Button>("shortgame-start");
            Bind(_start, Start);

            BuildRows();
            _section.AddToClassList("menu-cards");
            MenuCards.Arrange(_rows, s_cards);
            MenuCards.Dress(_rows);
            _section.style.display = DisplayStyle.None;
        }

        private void BuildRows()
        {
            _rows.Clear();

            _kind = Row("PRACTICE", Array.ConvertAll(Kinds, k => ShortGameText.Title(k)),
                i => { s_kind = Kinds[i]; Refresh(); }, out _);

            _description = Note();

            // Where: the practice ground or a course, and on a course the green of which hole.
            _where = Row("WHERE", new[] { "PRACTICE GROUND", "A COURSE" },
                i => { s_onCourse = i == 1; Refresh(); }, out _);
            _whereNote = Note();
            _courseRow = Stepper("COURSE", out _courseValue,
                () => StepCourse(-1), () => StepCourse(1));
            _holeRow = Stepper("GREEN OF", out _holeValue,
                () => StepHole(-1), () => StepHole(1));

            // DISTANCE is the lengths the balls play between, shortest to longest, and ORDER
            // picks them out of that pool; an order with a single distance hides the far end.
            BuildDistance();
            _order = Row("ORDER", Array.ConvertAll(Orders, o => ShortGameText.OrderName(o)),
                i => Change(s => s.Order = Orders[i]), out _);
            _finish = Row("AFTER EACH SHOT", Array.ConvertAll(Finishes, f => ShortGameText.FinishName(f)),
                i => Change(s => s.Finish = Finishes[i]), out _);

            // The hole, the ball's lie and the green. The last hole choice, "on the map", is
            // only shown while the setup has it.
            var pinLabels = new List<string>(Array.ConvertAll(Pins, p => ShortGameText.PinName(p))) { ShortGameText.PinName(ShortGamePin.OnTheMap) };
            _pin = Row("THE HOLE", pinLabels.ToArray(),
                i => Change(s => s.Pin = i < Pins.Length ? Pins[i] : ShortGamePin.OnTheMap), out _);
            _pinOnMap = _pin[_pin.Length - 1];
            _slope = Row("SLOPE", Array.ConvertAll(Slopes, f => ShortGameText.SlopeName(f)),
                i => Change(s => s.Slope = Slopes[i]), out _slopeRow);
            _lie = Row("LIE", Array.ConvertAll(Lies, l => ShortGameText.LieName(l)),
                i => Change(s => s.Lie = Lies[i]), out _lieRow);
            _side = Row("SIDE OF THE GREEN", Array.ConvertAll(Sides, s => ShortGameText.SideName(s)),
                i => Change(s => s.Side = Sides[i]), out _sideRow);
            _greens = Row("GREEN SPEED", Array.ConvertAll(Greens, g => GreensLabel(g)),
                i => Change(s => s.Greens = Greens[i]), out _);
            _firmness = Row("FIRMNESS", Array.ConvertAll(Firmnesses, f => ShortGameText.FirmnessName(f)),
                i => Change(s => s.Firmness = Firmnesses[i]), out _firmnessRow);
            _wind = Row("WIND", new[] { "CALM", "AS SET" }, i => Change(s => s.CalmWind = i == 0), out _);

            _read = Row("PUTT READ", new[] { "ON", "OFF" }, i => Change(s => s.PuttRead = i == 0), out _readRow);

            _note = Note();
            _note.text = "Click the green map at the lower right to play from there. Shift-click it, or right-click, to move the hole. Scroll over it to zoom.";

            // The numbers card: a heading, the tabs, a note and one line a band.
            var numbersHeading = new Label("YOUR NUMBERS") { name = "shortgame-numbers-title" };
            numbersHeading.AddToClassList("menu-group-title");
            _rows.Add(numbersHeading);
            _numbersTabs = Row(null, new[] { "TODAY", "ALL TIME" },
                i => { s_allTime = i == 1; ShowNumbers(); }, out _);
            _numbersTitle = Note();
            _numbers = new VisualElement { name = "shortgame-numbers" };
            _numbers.AddToClassList("shortgame-numbers");
            _rows.Add(_numbers);
        }

        /// <summary>The feet of a green speed, so the buttons say the speed they will give.</summary>
        private static string GreensLabel(ShortGameGreens greens)
        {
            GreenSpeed? pace = ShortGameText.SpeedOf(greens);
            if (pace == null) return ShortGameText.GreensName(greens);
            return ShortGameText.GreensName(greens) + " " + CourseConditionValues.StimpFeet(pace.Value).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>A row of choice buttons under an optional label. The row itself comes out
        /// through <paramref name="row"/>, so the caller can say which rows a choice needs.</summary>
        private Button[] Row(string label, string[] choices, Action<int> choose, out VisualElement row)
        {
            row = new VisualElement();
            row.AddToClassList("setting-row");
            row.AddToClassList("setting-row--stacked");
            if (label != null)
            {
                var name = new Label(label);
                name.AddToClassList("setting-label");
                row.Add(name);
            }
            var holder = new VisualElement();
            holder.AddToClassList("setting-choice");
            holder.AddToClassList("setting-choice--six"); holder.AddToClassList("shortgame-choice");
            var buttons = new Button[choices.Length];
            for (int i = 0; i < choices.Length; i++)
            {
                int index = i;
                var button = new Button(() => choose(index)) { text = choices[i] };
                button.AddToClassList("type-button");
                holder.Add(button);
                buttons[i] = button;
            }
            row.Add(holder);
            _rows.Add(row);
            return buttons;
        }

        /// <summary>A row with one value between a step down and a step up; the value comes out
        /// for the caller to put the reading in, and the row is returned.</summary>
        private VisualElement Stepper(string label, out Button value, Action less, Action more)
        {
            var row = new VisualElement();
            row.AddToClassList("setting-row");
            row.AddToClassList("setting-row--stacked");
            var name = new Label(label);
            name.AddToClassList("setting-label");
            row.Add(name);
            var holder = new VisualElement();
            holder.AddToClassList("setting-choice");
            holder.AddToClassList("setting-choice--six");
            holder.AddToClassList("shortgame-choice");
            holder.Add(StepButton("−", less));
            value = ValueButton();
            holder.Add(value);
            holder.Add(StepButton("+", more));
            row.Add(holder);
            _rows.Add(row);
            return row;
        }

        /// <summary>The distance row, with a shortest and a longest end, each stepped by its own
        /// arrows.</summary>
        private void BuildDistance()
        {
            var row = new VisualElement();
            row.AddToClassList("setting-row");
            row.AddToClassList("setting-row--stacked");
            _distanceLabel = new Label("DISTANCE");
            _distanceLabel.AddToClassList("setting-label");
            row.Add(_distanceLabel);
            var holder = new VisualElement();
            holder.AddToClassList("setting-choice");
            holder.AddToClassList("setting-choice--six"); holder.AddToClassList("shortgame-choice");
            holder.Add(StepButton("−", () => StepDistance(longest: false, -1)));
            _fromValue = ValueButton();
            holder.Add(_fromValue);
            holder.Add(StepButton("+", () => StepDistance(longest: false, +1)));
            _toLess = StepButton("−", () => StepDistance(longest: true, -1));
            holder.Add(_toLess);
            _toValue = ValueButton();
            holder.Add(_toValue);
            _toMore = StepButton("+", () => StepDistance(longest: true, +1));
            holder.Add(_toMore);
            row.Add(holder);
            _rows.Add(row);
        }

        private static Button StepButton(string text, Action action)
        {
            var button = new Button(action) { text = text };
            button.AddToClassList("type-button");
            button.AddToClassList("shortgame-step");
            return button;
        }

        /// <summary>A value button that does nothing when pressed - the arrows either side of
        /// it do the stepping. Focus stays off it too.</summary>
        private static Button ValueButton()
        {
            var button = new Button { focusable = false, pickingMode = PickingMode.Ignore };
            button.AddToClassList("type-button");
            button.AddToClassList(SelectedClass);
            button.AddToClassList("shortgame-value");
            return button;
        }

        private Label Note()
        {
            var label = new Label();
            label.AddToClassList("setting-note");
            _rows.Add(label);
            return label;
        }

        private ShortGameSetup Setup
        {
            get
            {
                // A kind with no saved setup gets a fresh default made for it here and stored, so
                // every later read of Setup for that kind returns the same object and hand-made
                // changes stick to it.
                if (!s_setups.TryGetValue(s_kind, out var saved)) s_setups[s_kind] = saved = ShortGameSetup.For(s_kind);
                return saved;
            }
        }

        /// <summary>Applies one change to the setup, sanitizes it and repaints.</summary>
        private void Change(Action<ShortGameSetup> change)
        {
            change(Setup);
            Setup.Sanitize();
            Refresh();
        }

        /// <summary>One step of one end of the distance. Taking the far end below the near one
        /// brings the near end with it; raising the near end past the far one carries the far
        /// end along, unless the order plays a single distance.</summary>
        private void StepDistance(bool longest, int by)
        {
            ShortGameSetup setup = Setup;
            DistanceUnit units = Units;
            if (longest)
            {
                setup.MaxMeters = ShortGameSetup.Step(setup.Kind, units, setup.MaxMeters, by);
                // The near end is pulled down with the far one, so the shortest end is never left
                // above the longest after a step down.
                if (setup.MaxMeters < setup.MinMeters) setup.MinMeters = setup.MaxMeters;
            }
            else
            {
                setup.MinMeters = ShortGameSetup.Step(setup.Kind, units, setup.MinMeters, by);
                // Under the single-distance order the far end is hidden, so it is left where it is
                // when the near end passes it.
                if (setup.MinMeters > setup.MaxMeters && setup.Order != ShortGameOrder.SameSpot) setup.MaxMeters = setup.MinMeters;
            }
            setup.Sanitize();
            Refresh();
        }

        /// <summary>Steps the hole whose green is played, round the chosen course.</summary>
        private void StepHole(int by)
        {
            CourseSpec course = ChosenCourse;
            if (course == null || course.holes.Count == 0) return;
            int count = course.holes.Count;
            // The double modulo keeps the index in range for negative steps too: with 18 holes,
            // stepping back from hole 0 gives ((0 - 1) % 18 + 18) % 18 = 17, the last hole.
            Setup.Hole = ((Setup.Hole + by) % count + count) % count;
            Refresh();
        }

        /// <summary>The course on offer at the current place in the pool, or null before there
        /// is one.</summary>
        private CourseSpec ChosenCourse
        {
            get
            {
                if (_courses == null || _courses.Count == 0) return null;
                // The stored place is clamped on every read, so an index left over from a longer
                // pool still gives a course instead of throwing.
                _course = Mathf.Clamp(_course, 0, _courses.Count - 1);
                return _courses[_course];
            }
        }

        /// <summary>The course pool: the built-in courses at once, the saved ones once the
        /// folder has been read. The running session's course joins it, and the one to show
        /// is that course, else the last chosen here, else the selected one.</summary>
        private void EnsureCourses()
        {
            if (_courses == null)
            {
                _courses = CourseMenu.BuiltInCourses();
                string folder = CoursePlayer.CoursesFolder;
                // The saved courses are read off the main thread; Update takes the result in once
                // the task has finished, and until then the pool holds only the built-in courses.
                _loading = Task.Run(() => CourseStore.LoadFolder(folder));
            }
            CourseSpec session = ShortGameSession.Course;
            // The running session's course goes to the front of the pool unless a course of the
            // same name is already there, so the course being played can always be shown and no
            // name shows twice.
            if (session != null && IndexOf(session.name) < 0) _courses.Insert(0, session);
            string name = session != null
                ? session.name
                : s_courseName ?? (CoursePlayer.Selected != null ? CoursePlayer.Selected.name : null);
            int index = IndexOf(name);
            if (index >= 0) _course = index;
        }

        private int IndexOf(string name)
        {
            if (_courses == null || string.IsNullOrWhiteSpace(name)) return -1;
            // Names match with spaces at either end ignored and case ignored, so a saved course
            // and a built-in one that differ only that way count as the same course.
            return _courses.FindIndex(c => c != null && string.Equals(c.name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Takes in the saved courses once their folder has been read, keeping the
        /// chosen course where it was.</summary>
        public void Update()
        {
            // This runs every frame, but only does work once, on the first frame after the folder
            // read has finished; clearing the task means a finished read is never taken in twice.
            if (_loading == null || !_loading.IsCompleted) return;
            Task<CourseFolderLoad> loaded = _loading;
            _loading = null;
            // A read that faulted or was cancelled leaves the pool as the built-in courses only,
            // with no retry.
            if (loaded.Status != TaskStatus.RanToCompletion || loaded.Result == null) return;

            string chosen = ChosenCourse != null ? ChosenCourse.name : null;
            foreach (CourseSpec course in loaded.Result.Courses)
            {
                // Courses with no holes are kept out, since the hole stepper and the hole label
                // both need at least one hole to index into.
                if (course != null && course.holes != null && course.holes.Count > 0 && IndexOf(course.name) < 0)
                    _courses.Add(course);
            }
            // The pool may have changed shape, so the place is found again by name: the course
            // last chosen here wins, else the one that was on show before the read.
            int index = IndexOf(s_courseName ?? chosen);
            if (index >= 0) _course = index;
            if (IsShowing) Refresh();
        }

        /// <summary>Steps the chosen course round the pool and starts it at its first hole.</summary>
        private void StepCourse(int by)
        {
            if (_courses == null || _courses.Count == 0) return;
            // The same wrap as for holes, round the course pool: with 5 courses, stepping back
            // from the first lands on index 4.
            _course = ((_course + by) % _courses.Count + _courses.Count) % _courses.Count;
            s_courseName = _courses[_course].name;
            Setup.Hole = 0;
            Refresh();
        }

        /// <summary>The short game running in the scene, if any.</summary>
        private static ShortGameRunner Running
        {
            get
            {
                var player = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
                return player != null ? player.ShortGame : null;
            }
        }

        /// <summary>Opens this screen. A run in motion hands over its kind and setup first, so
        /// the screen shows what is being played.</summary>
        public void Show()
        {
            if (!Menu.Bound || _section == null) return;

            ShortGameRunner running = Running;
            if (running != null)
            {
                // Reading the running setup into the statics replaces whatever was chosen here by
                // hand for that kind, so the screen opens on what is really being played.
                s_kind = running.Kind;
                // A copy is kept so that changes made on this screen do not reach the running
                // session until they are applied.
                s_setups[s_kind] = running.Setup.Clone();
                s_onCourse = !running.Setup.OnPracticeGround;
            }

            EnsureCourses();
            Refresh();
            Menu.ShowMain();
            Menu.Main.style.display = DisplayStyle.None; Menu.Settings.Hide(); Menu.Players.Hide(); Menu.Conditions.Hide();
            _section.style.display = DisplayStyle.Flex;
        }

        /// <summary>Picks a kind without opening the screen.</summary>
        public void Choose(ShortGameKind kind) { s_kind = kind; Refresh(); }

        /// <summary>Repaints every row against the current setup.</summary>
        private void Refresh()
        {
            if (_rows == null) return;
            ShortGameSetup setup = Setup;
            DistanceUnit units = Units;

            // Without a course to play on the place falls back to the practice ground.
            CourseSpec course = ChosenCourse;
            // Without any course in the pool the place has to be the practice ground, and the
            // course button is disabled below.
            if (course == null) s_onCourse = false;
            if (s_onCourse && course != null && setup.Hole >= course.holes.Count) setup.Hole = 0; // a smaller course than the last one chosen
            // The course name in the setup is what AppliesInPlace compares against the running
            // session, so on the practice ground it is always the empty string.
            setup.Course = s_onCourse && course != null ? course.name : string.Empty;

            for (int i = 0; i < Kinds.Length; i++) Select(_kind[i], Kinds[i] == s_kind);
            _description.text = ShortGameText.Description(s_kind);

            // Where: the practice ground, or the course just chosen.
            Select(_where[0], !s_onCourse);
            Select(_where[1], s_onCourse);
            _where[0].text = "PRACTICE GROUND";
            _where[1].text = "A COURSE";
            _where[1].SetEnabled(course != null);
            SetVisible(_courseRow, s_onCourse);
            SetVisible(_holeRow, s_onCourse);
            if (_courseValue != null && course != null) _courseValue.text = course.name.Trim().ToUpperInvariant();
            _whereNote.text = s_onCourse
                ? "Pick the course and the hole whose green you want. Chips and bunker shots use the sand and grass around it." + (_loading != null ? " Your saved courses are still loading." : string.Empty)
                : string.Empty;
            SetVisible(_whereNote, _whereNote.text.Length > 0);
            if (_holeValue != null && course != null)
                _holeValue.text = $"HOLE {setup.Hole + 1} (PAR {course.holes[Mathf.Clamp(setup.Hole, 0, course.holes.Count - 1)].par})";

            // An order with a single distance shows only the near end.
            bool constant = setup.Order == ShortGameOrder.SameSpot;
            _distanceLabel.text = SettingNames.Sentence(constant ? "DISTANCE" : "DISTANCE (SHORTEST TO LONGEST)");
            _fromValue.text = ShortGameText.Step(setup.MinMeters, s_kind, units);
            _toValue.text = ShortGameText.Step(setup.MaxMeters, s_kind, units);
            SetVisible(_toLess, !constant); SetVisible(_toValue, !constant); SetVisible(_toMore, !constant);
            for (int i = 0; i < Orders.Length; i++) Select(_order[i], Orders[i] == setup.Order);
            for (int i = 0; i < Finishes.Length; i++) Select(_finish[i], Finishes[i] == setup.Finish);

            for (int i = 0; i < Pins.Length; i++) Select(_pin[i], Pins[i] == setup.Pin);
            // "On the map" only shows while the setup has it.
            Select(_pinOnMap, setup.Pin == ShortGamePin.OnTheMap);
            SetVisible(_pinOnMap, setup.Pin == ShortGamePin.OnTheMap);
            for (int i = 0; i < Slopes.Length; i++) Select(_slope[i], Slopes[i] == setup.Slope);
            for (int i = 0; i < Lies.Length; i++) Select(_lie[i], Lies[i] == setup.Lie);
            for (int i = 0; i < Sides.Length; i++) Select(_side[i], Sides[i] == setup.Side);
            for (int i = 0; i < Greens.Length; i++) Select(_greens[i], Greens[i] == setup.Greens);
            for (int i = 0; i < Firmnesses.Length; i++) Select(_firmness[i], Firmnesses[i] == setup.Firmness);
            Select(_wind[0], setup.CalmWind); Select(_wind[1], !setup.CalmWind);
            Select(_read[0], setup.PuttRead); Select(_read[1], !setup.PuttRead);

            // Slope and putt read are for putts, lie for chips, side and firmness for chips
            // and bunker shots.
            bool putts = s_kind == ShortGameKind.Putting;
            SetVisible(_slopeRow, putts);
            SetVisible(_readRow, putts);
            SetVisible(_lieRow, s_kind == ShortGameKind.Chipping);
            SetVisible(_sideRow, !putts);
            SetVisible(_firmnessRow, !putts);
            MenuCards.Sync(_rows);

            ShowNumbers();
            ShowStart();
        }

        /// <summary>The bottom button, which says what it will do, or why it cannot.</summary>
        private void ShowStart()
        {
            if (_start == null) return;
            string blocked = Blocked();
            // Start only reads "APPLY" when the running session is the same kind on the same place
            // and hole; any other change starts a new session.
            _start.text = blocked ?? (AppliesInPlace() ? "APPLY" : "START " + ShortGameText.Title(s_kind));
            _start.SetEnabled(blocked == null);
        }

        /// <summary>Why Start would not do anything, or null when it would.</summary>
        private string Blocked()
        {
            // While a short game is running, Start is never blocked, since it applies to or
            // replaces that session instead of a round.
            if (Running != null) return null;
            return _midRound() ? "FINISH THIS ROUND FIRST" : null;
        }

        /// <summary>The numbers card and its heading: the chosen kind's balls by distance band,
        /// for the session or all time; every band, filled or not.</summary>
        private void ShowNumbers()
        {
            if (_numbers == null) return;
            _numbers.Clear();

            ShortGameRunner running = Running;
            // The session only counts while a run of this kind is the one in motion.
            string session = running != null && running.Kind == s_kind ? running.Session : null;
            // With no session to show, all time is shown even when the session tab was the one
            // chosen, without changing that stored choice.
            bool allTime = s_allTime || session == null;
            Select(_numbersTabs[0], !allTime);
            Select(_numbersTabs[1], allTime);
            _numbersTabs[0].SetEnabled(session != null);

            // Whose numbers these are: the player up, or without a run the active player.
            string player = running != null ? running.PlayerUpName
                : App != null && App.Settings != null ? App.ActivePlayer.name : string.Empty;
            IReadOnlyList<ShortGameBand> bands = ShortGameRecord.Bands(
                ShortGameStore.Record.Of(player, s_kind, allTime ? null : session), s_kind, Units);
            int balls = 0;
            foreach (ShortGameBand band in bands) balls += band.Balls;

            // What the card shows, or that it has nothing to show yet.
            _numbersTitle.text = balls == 0
                ? (allTime
                    ? "No " + ShortGameText.KindName(s_kind).ToLowerInvariant() + " balls have been kept for " + Who(player) + " yet."
                    : "No balls have been hit in this session yet.")
                : (allTime
                    ? "Every " + KindWord(s_kind) + " " + Who(player) + " has hit here, by distance. Mock balls are left out."
                    : "This session, by distance.");

            foreach (ShortGameBand band in bands)
            {
                var line = new Label(ShortGameText.BandLine(s_kind, band, Units));
                line.AddToClassList("shortgame-band");
                line.EnableInClassList("shortgame-band--empty", band.Balls == 0);
                _numbers.Add(line);
            }
        }

        /// <summary>The player's name as far as a phrase cares, or "you" when there is none.</summary>
        private static string Who(string player)
        {
            return string.IsNullOrWhiteSpace(player) ? "you" : player.Trim();
        }

        /// <summary>A kind's ball as the numbers heading names it.</summary>
        private static string KindWord(ShortGameKind kind)
        {
            switch (kind)
            {
                case ShortGameKind.Chipping: return "chip";
                case ShortGameKind.Bunker: return "bunker shot";
                default: return "putt";
            }
        }

        /// <summary>Starts the chosen practice, or applies the settings to the run in motion.</summary>
        public void Start()
        {
            if (!Menu.Bound) return;
            // Start works on a sanitized copy, so the stored setup is left as chosen and the
            // session gets its own object.
            ShortGameSetup setup = Setup.Clone();
            setup.Sanitize();

            // Applying in place is checked before Blocked, and it needs no checks of its own,
            // since a running short game never blocks.
            if (AppliesInPlace())
            {
                Menu.SetOpen(false);
                Running.Apply(setup);
                return;
            }
            if (Blocked() != null) return;

            // The short game is for people: computer players have to be taken out first.
            if (App != null && App.Settings != null
                && App.Settings.players.Exists(player => player != null && player.IsComputer))
            {
                MenuPart.SetNote(_note, "The short game is for people: take the computer players out on PLAYERS.", false);
                return;
            }

            // On the practice ground no course is handed over, whatever course is shown on the
            // stepper.
            CourseSpec course = setup.OnPracticeGround ? null : ChosenCourse;
            Menu.SetOpen(false);
            RoundStarter.StartShortGame(setup, course, _courseScene());
        }

        /// <summary>Whether a run of this kind is in motion on the same place and, on a course,
        /// the same hole, so the settings can be applied to it.</summary>
        private bool AppliesInPlace()
        {
            ShortGameRunner running = Running;
            if (running == null || running.Kind != s_kind) return false;
            ShortGameSetup now = Setup;
            if (running.Setup.OnPracticeGround != now.OnPracticeGround) return false;
            // On a course, both the course name and the hole must match the running session;
            // otherwise the green to play is a different one and the settings can't simply be
            // applied.
            return now.OnPracticeGround || ( string.Equals(running.Setup.Course, now.Course, StringComparison.Ordinal)
                && running.Setup.Hole == now.Hole);
        }

        /// <summary>The distance unit from the settings, or the default without any.</summary>
        private DistanceUnit Units => App != null && App.Settings != null ? App.Settings.units : DistanceUnit.Yards;

        /// <summary>The cards this screen's rows are grouped into.</summary>
        private static readonly MenuCards.Card[] s_cards =
        {
            new MenuCards.Card("THE PRACTICE", false, "PRACTICE", "WHERE", "COURSE", "GREEN OF", "DISTANCE", "ORDER", "AFTER EACH SHOT"),
            new MenuCards.Card("THE GREEN", true, "THE HOLE", "SLOPE", "LIE", "SIDE OF THE GREEN", "GREEN SPEED", "FIRMNESS", "WIND", "PUTT READ"),
            new MenuCards.Card(null, false, "#shortgame-numbers-title")
        };
    }
}
