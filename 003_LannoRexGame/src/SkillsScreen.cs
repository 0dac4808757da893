/*
 * Runs the pause menu's games section. Bind looks up the page's elements and wires their handlers,
 * then BindCourseGroup and BuildSteps move the range and drill pill buttons into card grids, each
 * followed by a setup panel. Each opening through Show or ShowReview goes to ShowNow, which
 * reloads the blast state, rebuilds the distance buttons and redraws both tabs; later clicks
 * change one choice field and call ShowSkillsChoice or ShowDrillChoice to redraw. StartSkills
 * starts a game on the loaded range, or stores it in s_pending for StartPending when no range
 * exists; StartDrill hands a DrillSetup to RoundStarter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The pause menu's games page: the range's skills games and the course
    /// drills, each chosen from cards and then set up on a step of its own.
    /// </summary>
    internal sealed class SkillsScreen : MenuPart
    {
        // A game chosen before the range scene exists: the kind, the target
        // (or skee lane), the balls and the blast level. Static because the
        // scene change unloads this menu; the range begins it in StartPending.
        private static (SkillsGameKind kind, int distance, int balls, int level)? s_pending;

        /// <summary>
        /// Unity calls this at the SubsystemRegistration stage when play starts, so a choice left
        /// in s_pending by an earlier play session cannot start a game in the next one even when
        /// static fields keep their values between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetPending()
        {
            s_pending = null;
        }

        /// <summary>
        /// Called by the range with its SkillsChallenge once it exists. The pending choice is
        /// consumed once: it is cleared before anything starts, so a second call finds nothing and
        /// returns.
        /// </summary>
        internal static void StartPending(SkillsChallenge skills)
        {
            if (s_pending == null)
                return;
            // The stored distance is an index into the targets sorted nearest first, not a target
            // id; for skee ball it is the lane index, and the same number also picks the target.
            var (kind, distance, balls, level) = s_pending.Value;
            s_pending = null;
            List<int> order = skills.TargetsByDistance();
            if (kind == SkillsGameKind.SkeeBall) skills.SkeeLaneChoice = distance;
            // With no targets nothing starts, although the pending choice has already been
            // cleared. Example: a stored index of 7 with five targets clamps to 4, the farthest
            // target.
            if (order.Count > 0)
                skills.StartGame(kind, order[Mathf.Clamp(distance, 0, order.Count - 1)], balls, level);
        }

        // Each player's blast skill, held until the game starts.
        private readonly Dictionary<string, BlastSkill> _blastChoices = new Dictionary<string, BlastSkill>();

        /// <summary>
        /// These three are providers, not values: each call asks for the current range challenge,
        /// round state and course scene, so the answers follow scene changes made after
        /// construction.
        /// </summary>
        private readonly Func<SkillsChallenge> _skills;
        private readonly Func<bool> _midRound;
        private readonly Func<string> _courseScene;

        /// <summary>
        /// Null when Bind found no section or nothing to put in it; IsShowing, Hide, ShowNow and
        /// StepBack all test it before touching the page.
        /// </summary>
        private VisualElement _skillsSection;
        private VisualElement _skillsTargets;
        private VisualElement _blastLevels;
        /// <summary>
        /// Blast arena index, 0 to 7 as listed by ShowBlastLevels. It is reloaded from settings
        /// each time the page opens and written back only when a blast game starts.
        /// </summary>
        private int _blastStage;
        private Label _skillsTargetLabel;
        private Label _skillsBallsLabel;
        private Label _skillsNote;
        private Button _skillsClosest;
        private Button _skillsChallenge;
        private Button _skillsLadder;
        private Button _skillsRandom;
        private Button _skillsInflatable;
        /// <summary>
        /// Maps the later game kinds to their pill buttons; every entry gets the same handler in
        /// Bind, and ShowSkillsChoice marks the one whose key equals _skillsKind.
        /// </summary>
        private Dictionary<SkillsGameKind, Button> _skillsKindButtons = new Dictionary<SkillsGameKind, Button>();
        private Button _skillsEnd;
        private Button _skillsStart;
        private SkillsGameKind _skillsKind;
        /// <summary>
        /// Three buttons once Bind has run, matching the three-entry arrays BallChoices returns, so
        /// ShowSkillsChoice indexes both with the same i.
        /// </summary>
        private Button[] _skillsBalls = Array.Empty<Button>();
        private readonly List<Button> _skillsTargetButtons = new List<Button>();
        /// <summary>
        /// Target ids sorted nearest first. Target button i and _skillsTarget both index this list,
        /// and StartSkills maps the index back to an id.
        /// </summary>
        private List<int> _skillsTargetOrder = new List<int>();
        /// <summary>
        /// Index into _skillsTargetOrder; -1 means nothing chosen yet, and ShowNow then picks the
        /// third nearest target, or the farthest when there are fewer than three.
        /// </summary>
        private int _skillsTarget = -1;
        /// <summary>
        /// The distance text of each target button, kept so the buttons can be switched back after
        /// skee ball has written lane names on them.
        /// </summary>
        private readonly List<string> _targetLabels = new List<string>();
        /// <summary>
        /// Index 0 to 2 into the current kind's ball choices; the default 1 is the middle count,
        /// for example 5 for closest to the pin.
        /// </summary>
        private int _skillsBallChoice = 1;

        /// <summary>
        /// The chosen skee lane, kept apart from _skillsTarget so switching between skee ball and
        /// the flag games keeps both choices; being static it also outlives this menu instance.
        /// </summary>
        private static int s_skeeLane;

        /// <summary>
        /// Appended to every game note by Note.
        /// </summary>
        private const string LocalOnly = " This is local practice only — not a verified online competition. Mock and manually entered shots never qualify for ranked play.";
        /// <summary>
        /// Shown in the drill note by StartDrill when any player in settings is a computer.
        /// </summary>
        public const string ComputersOut = "Drills and skills games are for people: take the computer players out on PLAYERS.";
        /// <summary>
        /// Each list holds exactly three counts, one per ball button; BallChoices picks the list
        /// for a game kind.
        /// </summary>
        private static readonly int[] s_closestBalls = { 3, 5, 10 };
        private static readonly int[] s_challengeBalls = { 1, 2, 3 };
        private static readonly int[] s_manyBalls = { 5, 10, 15 };
        private static readonly int[] s_dartsBalls = { 10, 20, 30 };
        private static readonly int[] s_shapeBalls = { 12, 18, 30 };
        /// <summary>
        /// Static so the last drill and its ball count carry over to a menu built later, such as
        /// after a scene change; _drillKind and the constructor start from them.
        /// </summary>
        private static DrillKind s_lastKind = DrillKind.ApproachChallenge;
        private static int s_lastBalls = 1;
        private VisualElement _rangeGroup;
        private VisualElement _courseGroup;
        private VisualElement _tabs;
        private Button _tabRange;
        private Button _tabGround;
        /// <summary>
        /// True while the drills tab is showing; the shared START button and ShowStart dispatch on
        /// it.
        /// </summary>
        private bool _ground;
        private VisualElement _rangeCards;
        private VisualElement _drillCards;
        private VisualElement _rangeSetup;
        private VisualElement _drillSetup;
        private Label _drillDescription;
        private Label _drillVenue;
        private VisualElement _drillBallsRow;
        private Label _drillNote;
        private Button _drillStart;
        private int _drillBallChoice;
        private List<Label> _groupTitles = new List<Label>();
        // Buttons for the choice rows, kept so the selection can be redrawn
        // without rebuilding the page.
        private Button[] _drillKinds = Array.Empty<Button>();
        /// <summary>
        /// Index i of this array is ball choice i for the current drill.
        /// </summary>
        private Button[] _drillBalls = Array.Empty<Button>();
        private DrillKind _drillKind = s_lastKind;
        /// <summary>
        /// Target distances used when no range challenge exists, read with the indices 0 to 4. Bind
        /// overwrites the array with the live range's distances when a range exists, and being
        /// static the overwrite lasts for menus built later.
        /// </summary>
        private static double[] s_rangeDistances = { 48.01, 92.33, 137.60, 183.46, 228.61 };
        /// <summary>
        /// Mirrors the skills--choosing class on the section; StepBack reads it to decide whether
        /// there is a setup step to leave.
        /// </summary>
        private bool _choosing = true;

        /// <summary>
        /// Card order and grouping for the range games. Each pair is the name of a pill button
        /// already in the page and the one-line text put under it on its card; the group text
        /// becomes a heading. A name that finds no button is skipped by AddCards.
        /// </summary>
        private static readonly (string, (string, string)[])[] s_gameGroups =
        {
            ("TARGETS AND DISTANCE", new[] {
                ("skills-kind-closest", "One flag. The ball that finishes nearest the hole wins."),
                ("skills-kind-challenge", "Every flag up to the one you choose, scored by how close you finish."),
                ("skills-kind-ladder", "Work out from the nearest flag to the longest."),
                ("skills-kind-random", "The same flags in a shuffled order."),
                ("skills-kind-theladder", "Finish close to climb a rung. A miss drops you back down."),
                ("skills-kind-clock", "Hit each green in turn. The first one round the circuit wins."),
            }),
            ("SHOT SHAPE AND FLIGHT", new[] {
                ("skills-kind-gates", "Hit between two posts as the gap gets narrower."),
                ("skills-kind-windows", "Fly the ball through a hoop at three heights."),
                ("skills-kind-stingers", "Keep it under the ceiling and still carry the line."),
                ("skills-kind-shaper", "Play the draw or the fade the game asks for."),
            }),
            ("FUN AND GAMES", new[] {
                ("skills-kind-blast", "Knock down island fortresses with a slingshot."),
                ("skills-kind-inflatable", "Big vinyl rings for kids. Land inside to score."),
                ("skills-kind-skeeball", "Putt up the lane and off the ramp into the rings."),
                ("skills-kind-darts", "Land on a dartboard and count down from 301."),
                ("skills-kind-battleship", "Find and sink the ships hidden on a grid."),
            }),
        };
        /// <summary>
        /// Drill cards, shown as one grid with no heading; the same button names are looked up
        /// again in BindCourseGroup.
        /// </summary>
        private static readonly (string, string)[] s_drills =
        {
            ("drill-kind-approach", "Approach shots into a green from the fairway."),
            ("drill-kind-updown", "Chip and putt from around the green."),
            ("drill-kind-bunker", "Six shots from the sand."),
            ("drill-kind-putting", "Putts from 3 to 40 feet."),
            ("drill-kind-longdrive", "Six drives. Only the fairway counts."),
            ("drill-kind-fairway", "Ten drives at the fairway."),
            ("drill-kind-wedges", "Three wedges at three swing lengths."),
        };
        /// <summary>
        /// Parallel to the buttons built in BindCourseGroup: entry i is the drill that button i
        /// chooses, and ShowDrillChoice marks button i by comparing with entry i, so both lists
        /// must keep the same order and length.
        /// </summary>
        private static readonly DrillKind[] DrillKinds = { DrillKind.ApproachChallenge, DrillKind.UpAndDown, DrillKind.BunkerChallenge, DrillKind.PuttingLadder, DrillKind.LongDrive, DrillKind.FairwayFinder, DrillKind.WedgeMatrix };

        public SkillsScreen(PauseMenuContext menu, Func<SkillsChallenge> skills, Func<bool> midRound,
            Func<string> courseScene) : base(menu)
        {
            _skills = skills;
            _midRound = midRound;
            _courseScene = courseScene;
            // Restores the last ball count when this drill offers it. IndexOf gives -1 when it
            // does not, and the clamp turns that into 0, the first choice.
            _drillBallChoice = Mathf.Clamp(Array.IndexOf(DrillHudText.BallChoices(_drillKind), s_lastBalls), 0,
                DrillHudText.BallChoices(_drillKind).Length - 1);
        }

        /// <summary>
        /// True only while ShowNow's Flex display is in place; false whenever Bind left the section
        /// null.
        /// </summary>
        public bool IsShowing => _skillsSection != null && _skillsSection.style.display == DisplayStyle.Flex;
        public DrillKind DrillKind => _drillKind;
        /// <summary>
        /// Follows the drill START button's own enabled state, which ShowDrillChoice sets from
        /// DrillBlocked.
        /// </summary>
        public bool CanStartDrill => _drillStart != null && _drillStart.enabledSelf;

        public void Hide()
        {
            if (_skillsSection != null)
                _skillsSection.style.display = DisplayStyle.None;
        }

        public void Bind(VisualElement root)
        {
            // The range challenge is read once here; null means no range scene, and the page can
            // still be built for the drills alone.
            SkillsChallenge skills = _skills();
            _skillsSection = root.Q<VisualElement>("menu-skills-section");
            Button skillsButton = root.Q<Button>("menu-skills");
            _rangeGroup = root.Q<VisualElement>("skills-range-group");
            _courseGroup = root.Q<VisualElement>("skills-course-group");
            // With no section, or with neither a range challenge nor a course group, the menu
            // button is hidden and _skillsSection cleared, so every later method treats the page
            // as absent.
            if (_skillsSection == null || (skills == null && _courseGroup == null))
            {
                SetVisible(skillsButton, false);
                if (_skillsSection != null) _skillsSection.style.display = DisplayStyle.None;
                _skillsSection = null;
                return;
            }
            _skillsTargets = root.Q<VisualElement>("skills-targets");
            _blastLevels = root.Q<VisualElement>("blast-levels");
            _skillsTargetLabel = root.Q<Label>("skills-target-label");
            _skillsBallsLabel = root.Q<Label>("skills-balls-label");
            _skillsNote = root.Q<Label>("skills-note");
            _skillsClosest = root.Q<Button>("skills-kind-closest");
            _skillsChallenge = root.Q<Button>("skills-kind-challenge");
            _skillsLadder = root.Q<Button>("skills-kind-ladder");
            _skillsRandom = root.Q<Button>("skills-kind-random");
            _skillsInflatable = root.Q<Button>("skills-kind-inflatable");
            _skillsKindButtons = new Dictionary<SkillsGameKind, Button>
            {
                [SkillsGameKind.Gates] = root.Q<Button>("skills-kind-gates"),
                [SkillsGameKind.Windows] = root.Q<Button>("skills-kind-windows"),
                [SkillsGameKind.Stingers] = root.Q<Button>("skills-kind-stingers"),
                [SkillsGameKind.Ladder] = root.Q<Button>("skills-kind-theladder"),
                [SkillsGameKind.CashGame] = root.Q<Button>("skills-kind-clock"),
                [SkillsGameKind.SkeeBall] = root.Q<Button>("skills-kind-skeeball"),
                [SkillsGameKind.Darts] = root.Q<Button>("skills-kind-darts"),
                [SkillsGameKind.Battleship] = root.Q<Button>("skills-kind-battleship"),
                [SkillsGameKind.ShotShaper] = root.Q<Button>("skills-kind-shaper"),
                [SkillsGameKind.BlockBlast] = root.Q<Button>("skills-kind-blast"),
            };
            _skillsEnd = root.Q<Button>("skills-end");
            _skillsStart = root.Q<Button>("skills-start");
            _skillsBalls = new[]
            {
                root.Q<Button>("skills-balls-0"), root.Q<Button>("skills-balls-1"), root.Q<Button>("skills-balls-2"),
            };
            _tabs = root.Q<VisualElement>("skills-tabs");
            _tabRange = root.Q<Button>("skills-tab-range");
            _tabGround = root.Q<Button>("skills-tab-ground");
            // The groups' titles; ShowTab shows them only when a single group exists and the tabs
            // are hidden.
            _groupTitles = _skillsSection.Query<Label>(className: "skills-group-title").ToList();

            // Opening goes through the license check for the skills games feature, which is handed
            // Show to run.
            Bind(skillsButton, () => Menu.License.Require(GameFeature.SkillsGames, Show, "the skills games"));
            // Back first leaves the setup step for the cards; only from the cards does it return
            // to the main menu.
            Bind(root, "skills-back", () => { if (!StepBack()) Menu.ShowMain(); });
            Bind(_tabRange, () => { _ground = false; ShowTab(); });
            Bind(_tabGround, () => { _ground = true; ShowTab(); });
            // One START button serves both tabs, and _ground picks which start method runs.
            Bind(_skillsStart, () => { if (_ground) StartDrill(); else StartSkills(); });
            Bind(_skillsEnd, () => Menu.Destinations.ReturnToActivities());
            Bind(_skillsClosest, () => { _skillsKind = SkillsGameKind.ClosestToPin; ShowSkillsChoice(); });
            Bind(_skillsChallenge, () => { _skillsKind = SkillsGameKind.TargetChallenge; ShowSkillsChoice(); });
            Bind(_skillsLadder, () => { _skillsKind = SkillsGameKind.CarryLadder; ShowSkillsChoice(); });
            Bind(_skillsRandom, () => { _skillsKind = SkillsGameKind.RandomCarry; ShowSkillsChoice(); });
            // The inflatable game also resets the target and the ball choice to their first
            // entries: the nearest target, and 1 from the default ball list.
            Bind(_skillsInflatable, () =>
            {
                _skillsKind = SkillsGameKind.InflatableTargets;
                _skillsTarget = 0;
                _skillsBallChoice = 0;
                ShowSkillsChoice();
            });
            // foreach gives each lambda its own chosen variable, so every button sets its own
            // kind; the ball choice goes back to the first count on each switch.
            foreach (KeyValuePair<SkillsGameKind, Button> chosen in _skillsKindButtons)
                Bind(chosen.Value, () =>
                {
                    _skillsKind = chosen.Key;
                    _skillsBallChoice = 0;
                    ShowSkillsChoice();
                    // The blast game puts dropdowns where the target row was, so after the redraw
                    // the note is scrolled into view through its nearest ScrollView, 50 ms later
                    // through the element's scheduler.
                    if (chosen.Key == SkillsGameKind.BlockBlast)
                        _skillsNote?.schedule.Execute(() =>
                            _skillsNote.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(_skillsNote)).StartingIn(50);
                });
            // choice copies i because a for loop's variable is shared by all lambdas; without the
            // copy every button would set 3.
            for (int i = 0; i < _skillsBalls.Length; i++)
            {
                int choice = i;
                Bind(_skillsBalls[i], () => { _skillsBallChoice = choice; ShowSkillsChoice(); });
            }

            SetVisible(_rangeGroup, true);
            // The live targets' distances, in TargetsByDistance order, replace the fallback list,
            // so a later opening with no range shows these values.
            if (skills != null) s_rangeDistances = skills.TargetsByDistance().ConvertAll(i => (double)skills.Range.DistanceTo(i)).ToArray();
            SetVisible(_skillsStart, true);
            // Must run before BuildSteps, which moves the drill buttons and labels that
            // BindCourseGroup looks up.
            BindCourseGroup(root);
            BuildSteps(root);

            // The section starts hidden; only ShowNow displays it.
            _skillsSection.AddToClassList("menu-cards");
            MenuCards.Dress(_skillsSection);
            _skillsSection.style.display = DisplayStyle.None;
        }

        /// <summary>Game pills become cards, and the choice moves onto its own step.</summary>
        private void BuildSteps(VisualElement root)
        {
            // Two steps: what to play, then how. Back from the setup returns
            // to the cards.
            if (_rangeGroup != null && _skillsClosest != null)
            {
                // The pills' container is the grandparent of the closest-to-the-pin button. The
                // cards go in at its place and the container is hidden, since every pill it held
                // is moved into a card.
                VisualElement pills = _skillsClosest.parent.parent;
                _rangeCards = new VisualElement { name = "skills-cards" };
                _rangeCards.AddToClassList("skills-cards");
                _rangeGroup.Insert(_rangeGroup.IndexOf(pills), _rangeCards);
                foreach ((string group, (string name, string line)[] games) in s_gameGroups)
                    AddCards(_rangeCards, group, games, root);
                pills.style.display = DisplayStyle.None;

                _rangeSetup = new VisualElement { name = "skills-setup" };
                _rangeSetup.AddToClassList("skills-setup");
                // The setup panel sits just after the cards; the section classes set by
                // SetChoosing decide which of the two shows.
                _rangeGroup.Insert(_rangeGroup.IndexOf(_rangeCards) + 1, _rangeSetup);
                _rangeSetup.Add(SetupHead("skills-change", "CHANGE GAME", out _rangeTitle, out _rangeLine));
                // The target row (the target buttons' parent), the ball row (the first ball
                // button's grandparent) and the note move into the setup panel; a piece that is
                // null is skipped.
                foreach (VisualElement piece in new VisualElement[]
                    { _skillsTargets?.parent, _skillsBalls[0]?.parent?.parent, _skillsNote })
                    if (piece != null) _rangeSetup.Add(piece);
            }
            // _drillKinds is empty unless BindCourseGroup found a course group, so the
            // _courseGroup test must come first to keep _drillKinds[0] from being read on an empty
            // array.
            if (_courseGroup != null && _drillKinds != null && _drillKinds[0] != null)
            {
                VisualElement pills = _drillKinds[0].parent.parent;
                _drillCards = new VisualElement { name = "drill-cards" };
                _drillCards.AddToClassList("skills-cards");
                _courseGroup.Insert(_courseGroup.IndexOf(pills), _drillCards);
                AddCards(_drillCards, null, s_drills, root);
                pills.style.display = DisplayStyle.None;

                _drillSetup = new VisualElement { name = "drill-setup" };
                _drillSetup.AddToClassList("skills-setup");
                _courseGroup.Insert(_courseGroup.IndexOf(_drillCards) + 1, _drillSetup);
                // The drill head shows only a title, so its second label is discarded.
                _drillSetup.Add(SetupHead("drill-change", "CHANGE DRILL", out _drillTitle, out _));
                foreach (VisualElement piece in new VisualElement[]
                    { _drillDescription, _drillVenue?.parent, _drillBallsRow, _drillNote })
                    if (piece != null) _drillSetup.Add(piece);
            }

            // Every build starts on the cards.
            SetChoosing(true);
        }

        private Label _rangeTitle;
        private Label _rangeLine;
        private Label _drillTitle;

        /// <summary>
        /// Adds a heading only when a group name is given, then one grid for the listed games.
        /// </summary>
        private void AddCards(VisualElement parent, string group, (string name, string line)[] games, VisualElement root)
        {
            if (group != null)
            {
                var heading = new Label(group);
                heading.AddToClassList("skills-cards__group");
                parent.Add(heading);
            }
            var grid = new VisualElement();
            grid.AddToClassList("skills-cards__grid");
            parent.Add(grid);
            foreach ((string name, string line) in games)
            {
                // root.Q finds the pill wherever it sits; Add then moves it out of its old row
                // into the grid.
                Button pill = root.Q<Button>(name);
                if (pill == null) continue;
                pill.AddToClassList("skill-card");
                // Ignoring picks keeps clicks on the text going to the button underneath.
                var text = new Label(line) { name = name + "-line", pickingMode = PickingMode.Ignore };
                text.AddToClassList("skill-card__line");
                pill.Add(text);
                // Every card click also moves on to the setup step, alongside the handler Bind
                // attached to the same button.
                pill.clicked += () => SetChoosing(false);
                grid.Add(pill);
            }
        }

        /// <summary>
        /// Builds a setup head: title and line labels handed back through the out parameters, and a
        /// button named by name that returns to the cards.
        /// </summary>
        private VisualElement SetupHead(string name, string change, out Label title, out Label line)
        {
            var head = new VisualElement { name = name + "-head" };
            head.AddToClassList("skills-setup__head");
            var words = new VisualElement();
            words.AddToClassList("skills-setup__text");
            title = new Label();
            title.AddToClassList("skills-setup__title");
            line = new Label();
            line.AddToClassList("skills-setup__line");
            words.Add(title);
            words.Add(line);
            head.Add(words);
            var back = new Button(() => SetChoosing(true)) { name = name, text = change };
            back.AddToClassList("type-button");
            back.AddToClassList("skills-setup__change");
            head.Add(back);
            return head;
        }

        /// <summary>
        /// The choosing page and the setup page are exclusive: while nothing has
        /// been chosen only the categories show, and after a choice only the
        /// chosen game's numbers and its START.
        /// </summary>
        private void SetChoosing(bool choosing)
        {
            // Both classes are set together so exactly one of the section's step classes is on.
            _choosing = choosing;
            _skillsSection?.EnableInClassList("skills--choosing", choosing);
            _skillsSection?.EnableInClassList("skills--setup", !choosing);
            string gameTitle = null;
            // The setup title comes from whichever range card carries the selected class, with its
            // card line under it; when none carries it the title is emptied and the line keeps its
            // last text.
            foreach (var (_, games) in s_gameGroups)
                foreach ((string name, string line) in games)
                {
                    var pill = _rangeCards?.Q<Button>(name);
                    if (pill != null && pill.ClassListContains(SelectedClass))
                    {
                        gameTitle = pill.text;
                        if (_rangeLine != null) _rangeLine.text = line;
                    }
                }
            if (_rangeTitle != null) _rangeTitle.text = gameTitle ?? string.Empty;
            // The drill title comes from the marked drill button in the same way.
            var drillPill = _drillKinds?.FirstOrDefault(b => b != null && b.ClassListContains(SelectedClass));
            if (_drillTitle != null) _drillTitle.text = drillPill != null ? drillPill.text : string.Empty;
        }

        /// <summary>
        /// Steps back from the setup to the choosing page. Returns false when
        /// already choosing, where there is nothing to step back to.
        /// </summary>
        public bool StepBack()
        {
            // Nothing to undo when already on the cards or when the page was never built, so the
            // caller falls back to the main menu.
            if (_choosing || _skillsSection == null) return false;
            SetChoosing(true);
            return true;
        }

        private void BindCourseGroup(VisualElement root)
        {
            // Without a course group the drill fields keep their empty or null values, which
            // ShowDrillChoice and BuildSteps check for.
            if (_courseGroup == null) return;
            _drillKinds = new[]
            {
                root.Q<Button>("drill-kind-approach"), root.Q<Button>("drill-kind-updown"),
                root.Q<Button>("drill-kind-bunker"), root.Q<Button>("drill-kind-putting"),
                root.Q<Button>("drill-kind-longdrive"), root.Q<Button>("drill-kind-fairway"),
                root.Q<Button>("drill-kind-wedges"),
            };
            DrillKind[] kinds = DrillKinds;
            for (int i = 0; i < _drillKinds.Length; i++)
            {
                // kind is copied into a local so each lambda keeps its own drill.
                DrillKind kind = kinds[i];
                Bind(_drillKinds[i], () => ChooseDrill(kind));
            }
            _drillDescription = root.Q<Label>("drill-description");
            _drillVenue = root.Q<Label>("drill-venue");
            _drillBallsRow = root.Q<VisualElement>("drill-balls-row");
            _drillBalls = new[]
            {
                root.Q<Button>("drill-balls-0"), root.Q<Button>("drill-balls-1"), root.Q<Button>("drill-balls-2"),
            };
            for (int i = 0; i < _drillBalls.Length; i++)
            {
                int choice = i;
                Bind(_drillBalls[i], () =>
                {
                    // Clamped because a drill may offer fewer than three counts; the chosen count
                    // goes to s_lastBalls so a later menu starts with it.
                    int[] choices = DrillHudText.BallChoices(_drillKind);
                    _drillBallChoice = Mathf.Clamp(choice, 0, choices.Length - 1);
                    s_lastBalls = choices[_drillBallChoice];
                    ShowDrillChoice();
                });
            }
            _drillNote = root.Q<Label>("drill-note");
            _drillStart = root.Q<Button>("drill-start");
            Bind(_drillStart, StartDrill);
            // Hidden until ShowTab selects the drills tab.
            _courseGroup.style.display = DisplayStyle.None;
        }

        /// <summary>Opens the games page.</summary>
        public void Show()
        {
            ShowNow();
        }

        /// <summary>Opens the drills page on the up-and-down drill, past the choosing step.</summary>
        public void ShowReview()
        {
            // Skips the cards: sets the up-and-down drill with its first ball count on the drills
            // tab, then forces the setup step after ShowNow, because ShowNow chooses the step
            // itself.
            _drillKind = DrillKind.UpAndDown;
            _drillBallChoice = 0;
            _ground = true;
            ShowNow();
            SetChoosing(false);
        }

        private void ShowNow()
        {
            // ShowMain runs first; the main panel and the other pages are hidden again at the end,
            // once this page is ready to display.
            Menu.ShowMain();
            // Loaded from the profile each time the page opens, in case the game
            // raised it while this was closed.
            _blastStage = App != null ? App.Settings.blastLevel : 0;
            // Held skill choices restart from each player's saved skill, keyed by localId; edits
            // stay here until a blast game starts.
            _blastChoices.Clear();
            if (App != null)
                foreach (PlayerProfile p in App.Settings.players) _blastChoices[p.localId] = p.blastSkill;
            SkillsChallenge skills = _skills();
            // Stops here when the menu is not bound or the page was never built; the blast state
            // above has still been reloaded.
            if (!Menu.Bound || _skillsSection == null) return;
            _skillsTargetOrder = skills != null ? skills.TargetsByDistance() : new List<int>();
            // With no range, the order is the indices 0 to 4 into s_rangeDistances rather than
            // target ids.
            if (skills == null) for (int i = 0; i < s_rangeDistances.Length; i++) _skillsTargetOrder.Add(i);
            // Rebuilt each time the page opens, in case the yards and meters
            // toggle changed the labels. Game rules still use canonical order.
            if (_skillsTargets != null)
            {
                _skillsTargets.Clear();
                _skillsTargetButtons.Clear();
                _targetLabels.Clear();
                DistanceUnit units = App != null && App.Settings != null ? App.Settings.units : DistanceUnit.Yards;
                for (int i = 0; i < _skillsTargetOrder.Count; i++)
                {
                    int choice = i;
                    var button = new Button(() =>
                    {
                        // The same buttons choose a skee lane or a flag, depending on the game
                        // shown at click time.
                        if (_skillsKind == SkillsGameKind.SkeeBall) s_skeeLane = choice;
                        else _skillsTarget = choice;
                        ShowSkillsChoice();
                    })
                    { text = SkillsChallenge.RoundedDistance((float)(skills != null
                        ? skills.Range.HomeDistanceTo(_skillsTargetOrder[i]) : s_rangeDistances[i]), units)
                        + (units == DistanceUnit.Yards ? " YD" : " M") };
                    _targetLabels.Add(button.text);
                    button.AddToClassList("type-button");
                    _skillsTargets.Add(button);
                    _skillsTargetButtons.Add(button);
                }
            }
            // Example: the first opening with five targets sets 2, the third nearest; with one
            // target, 0; with none, -1, which ShowSkillsBest and StartSkills check for before
            // indexing.
            if (_skillsTarget < 0 || _skillsTarget >= _skillsTargetOrder.Count) _skillsTarget = Mathf.Min(2, _skillsTargetOrder.Count - 1);
            ShowSkillsChoice();
            ShowCourseGroup();
            ShowTab();
            // A game already running opens on its setup step; otherwise the page opens on the
            // cards.
            SetChoosing(skills == null || skills.Game == null);
            Menu.Main.style.display = DisplayStyle.None;
            Menu.Settings.Hide();
            Menu.Players.Hide();
            Menu.Conditions.Hide();
            _skillsSection.style.display = DisplayStyle.Flex;
        }

        private void ShowSkillsChoice()
        {
            // The blast game swaps the target row for the arena and skill dropdowns, rebuilt on
            // every redraw.
            bool challenge = _skillsKind == SkillsGameKind.BlockBlast;
            SetVisible(_skillsTargets, !challenge);
            SetVisible(_blastLevels, challenge);
            if (challenge) ShowBlastLevels();
            bool closest = _skillsKind == SkillsGameKind.ClosestToPin;
            Select(_skillsClosest, closest);
            Select(_skillsChallenge, _skillsKind == SkillsGameKind.TargetChallenge);
            Select(_skillsLadder, _skillsKind == SkillsGameKind.CarryLadder);
            Select(_skillsRandom, _skillsKind == SkillsGameKind.RandomCarry);
            bool inflate = _skillsKind == SkillsGameKind.InflatableTargets;
            Select(_skillsInflatable, inflate);
            foreach (KeyValuePair<SkillsGameKind, Button> chosen in _skillsKindButtons)
                Select(chosen.Value, _skillsKind == chosen.Key);
            bool skee = _skillsKind == SkillsGameKind.SkeeBall;
            DistanceUnit units = App != null && App.Settings != null ? App.Settings.units : DistanceUnit.Yards;
            for (int i = 0; i < _skillsTargetButtons.Count; i++)
            {
                // For skee ball only as many buttons show as there are lanes, each with lane text;
                // otherwise the saved distance labels are restored and the flag choice is marked.
                bool lane = i < SkeeBoardLayout.LaneFeet.Length;
                SetVisible(_skillsTargetButtons[i], !skee || lane);
                if (skee && lane) _skillsTargetButtons[i].text = SkillsChallenge.LaneText(i, units);
                else if (i < _targetLabels.Count) _skillsTargetButtons[i].text = _targetLabels[i];
                Select(_skillsTargetButtons[i], skee ? i == s_skeeLane : i == _skillsTarget);
            }
            int[] choices = BallChoices(_skillsKind);
            for (int i = 0; i < _skillsBalls.Length; i++)
                if (_skillsBalls[i] != null)
                {
                    // For blast only the first ball button shows, disabled, reading 5, the par the
                    // note describes.
                    SetVisible(_skillsBalls[i], !challenge || i == 0);
                    _skillsBalls[i].SetEnabled(!challenge);
                    _skillsBalls[i].text = choices[i].ToString();
                    Select(_skillsBalls[i], challenge ? i == 0 : i == _skillsBallChoice);
                }
            if (_skillsTargetLabel != null) _skillsTargetLabel.text = TargetLabel(_skillsKind);
            if (_skillsBallsLabel != null) _skillsBallsLabel.text = BallsLabel(_skillsKind);
            if (_skillsNote != null)
                _skillsNote.text = Note(_skillsKind);
            ShowSkillsBest();
            SkillsChallenge skills = _skills();
            // END shows only while a game is running on the range.
            SetVisible(_skillsEnd, skills != null && skills.Game != null);
            ShowStart();
        }

        private void ShowSkillsBest()
        {
            SkillsChallenge skills = _skills();
            // Nothing to show without a note or any targets.
            if (_skillsNote == null || _skillsTargetOrder.Count == 0) return;
            int[] balls = BallChoices(_skillsKind);
            int choice = Mathf.Clamp(_skillsTarget, 0, _skillsTargetOrder.Count - 1);
            // Distance for the record: the chosen target's distance, replaced by the lane length
            // for skee ball, or for blast by the distance of the active player's held skill,
            // falling back to the saved one.
            double distance = skills != null ? skills.Range.HomeDistanceTo(_skillsTargetOrder[choice])
                : s_rangeDistances[choice];
            if (_skillsKind == SkillsGameKind.SkeeBall) distance = SkeeBoardLayout.LaneMeters(s_skeeLane);
            if (_skillsKind == SkillsGameKind.BlockBlast && App != null)
            {
                distance = BlockBlastRules.Distance(_blastChoices.TryGetValue(App.ActivePlayer.localId, out BlastSkill _b)
                    ? _b : App.ActivePlayer.blastSkill);
            }
            // Blast records are keyed by arena, other games by game name; both pass the player,
            // the target derived from the distance and the ball count.
            string line = SkillsBestsStore.ScreenLine(PlayerName,
                _skillsKind == SkillsGameKind.BlockBlast ? BlastLevel.Get(_blastStage).RecordKey : SkillsBests.GameName(_skillsKind),
                SkillsBests.TargetOf(distance), balls[Mathf.Clamp(_skillsBallChoice, 0, balls.Length - 1)],
                Menu.SavedPlayerCount, App != null ? App.ActivePlayer.localId : null);
            SkillsBestLine.Show(_skillsNote, "skills-best", "setting-best", line);
        }
        private string PlayerName => App != null ? App.ActivePlayer.name : null;

        /// <summary>Shows the games' page or the drills' page, one at a time.</summary>
        private void ShowTab()
        {
            SkillsChallenge skills = _skills();
            // Without a course group the drills tab cannot be selected.
            if (_courseGroup == null) _ground = false;
            bool both = _rangeGroup != null && _courseGroup != null;
            SetVisible(_rangeGroup, !_ground);
            SetVisible(_courseGroup, _ground);
            SetVisible(_tabs, both);
            // Tabs and group titles exclude each other: titles show only when a single group
            // exists.
            foreach (Label title in _groupTitles) SetVisible(title, !both);
            Select(_tabRange, !_ground);
            Select(_tabGround, _ground);
            ShowStart();
        }

        /// <summary>
        /// START names the chosen game or drill, or says why it cannot start.
        /// </summary>
        private void ShowStart()
        {
            if (_skillsStart == null) return;
            // When blocked, START shows the reason and is disabled. The same check holds for range
            // games, so a short game or a running round blocks both tabs.
            string blocked = DrillBlocked();
            _skillsStart.text = blocked ?? "START " + (_ground ? DrillText.Title(_drillKind) : GameTitle(_skillsKind));
            _skillsStart.SetEnabled(blocked == null);
        }
        private static string GameTitle(SkillsGameKind kind) => SkillsGame.TitleOf(kind);
        /// <summary>
        /// Three counts per kind, matching the three ball buttons. Blast repeats 5 so any index
        /// reads 5; kinds not listed, such as target challenge, carry ladder, random carry and
        /// inflatable targets, get 1, 2 or 3.
        /// </summary>
        private int[] BallChoices(SkillsGameKind kind)
            => kind == SkillsGameKind.ClosestToPin ? s_closestBalls
            : kind == SkillsGameKind.ShotShaper ? s_shapeBalls
            : kind == SkillsGameKind.BlockBlast ? new[] { 5, 5, 5 }
            : kind == SkillsGameKind.Gates ? s_challengeBalls
            : kind == SkillsGameKind.Windows ? s_challengeBalls
            : kind == SkillsGameKind.Stingers ? s_challengeBalls
            : kind == SkillsGameKind.Ladder ? s_challengeBalls
            : kind == SkillsGameKind.CashGame ? s_challengeBalls
            : kind == SkillsGameKind.SkeeBall ? s_manyBalls
            : kind == SkillsGameKind.Darts ? s_dartsBalls
            : kind == SkillsGameKind.Battleship ? s_challengeBalls
            : s_challengeBalls;
        /// <summary>
        /// Heading over the target row for each kind; any kind not listed reads LONGEST FLAG.
        /// </summary>
        private static string TargetLabel(SkillsGameKind kind)
            => kind == SkillsGameKind.ClosestToPin ? "THE FLAG"
            : kind == SkillsGameKind.ShotShaper ? "TARGET LINE · DISTANCE IS NOT SCORED"
            : kind == SkillsGameKind.BlockBlast ? "EACH PLAYER'S SKILL LEVEL · SAVED WHEN YOU START"
            : kind == SkillsGameKind.InflatableTargets ? "FARTHEST INFLATABLE"
            : kind == SkillsGameKind.Gates ? "THE FLAG"
            : kind == SkillsGameKind.Windows ? "THE FLAG"
            : kind == SkillsGameKind.Stingers ? "LONGEST FLAG"
            : kind == SkillsGameKind.Ladder ? "TOP RUNG"
            : kind == SkillsGameKind.CashGame ? "LAST FLAG"
            : kind == SkillsGameKind.SkeeBall ? "THE LANE"
            : kind == SkillsGameKind.Darts ? "THE BOARD"
            : kind == SkillsGameKind.Battleship ? "THE GRID REACHES"
            : "LONGEST FLAG";
        /// <summary>
        /// Heading over the ball row for each kind; any kind not listed reads BALLS AT EVERY FLAG.
        /// </summary>
        private static string BallsLabel(SkillsGameKind kind)
            => kind == SkillsGameKind.ClosestToPin ? "BALLS EACH"
            : kind == SkillsGameKind.ShotShaper ? "SCORED SHOTS EACH, AT MOST"
            : kind == SkillsGameKind.BlockBlast ? "PAR · PLAYED UNTIL EVERY CREATURE IS DOWN"
            : kind == SkillsGameKind.InflatableTargets ? "BALLS AT EACH TARGET"
            : kind == SkillsGameKind.Gates ? "BALLS AT EACH GATE"
            : kind == SkillsGameKind.Windows ? "BALLS AT EACH WINDOW"
            : kind == SkillsGameKind.Stingers ? "BALLS AT EACH FLAG"
            : kind == SkillsGameKind.Ladder ? "BALLS AT EACH RUNG"
            : kind == SkillsGameKind.CashGame ? "BALLS AT EACH FLAG"
            : kind == SkillsGameKind.SkeeBall ? "BALLS EACH"
            : kind == SkillsGameKind.Darts ? "BALLS EACH, AT MOST"
            : kind == SkillsGameKind.Battleship ? "DOZENS OF BALLS EACH"
            : "BALLS AT EVERY FLAG";

        private string Note(SkillsGameKind kind)
        {
            // Rules text per kind, with unlisted kinds falling to the last text. The blast note
            // starts with the name for the current _blastStage, so it changes whenever the arena
            // dropdown redraws the page.
            string game = kind == SkillsGameKind.ShotShaper
                ? "Alternate draws and fades through six challenges. Match the club path and face-to-path guides, curve back toward the center line and land close to it to advance. Each shot scores 0–100 and compares with your own previous try. 85+ points and all three tolerances matched advances; otherwise retry. Pick a comfortable club: distance and speed earn no points. Forgiveness locks per player from their first readable shot: under 70, 70–94 or 95+ mph club speed; missing speed uses medium. Requires club path and face readings; missing data costs no turn. Targets are game exercises, not a universal ideal swing."
                : kind == SkillsGameKind.BlockBlast
                ? BlastIslandTheme.For(_blastStage).Name + ". Knock out every creature on the island to clear it: the level lasts until the last one falls. Par is five balls, and every ball under par is worth 1,000 when you clear it. Aim at TNT and low supports. Falling blocks knock out the creatures they land on, and a creature whose floor gives way falls too. Only FIREBALL and SHOCKWAVE balls shatter blocks; TNT throws them. Fallen blocks clear away once they settle. Teal Raiders score 500, purple horned Bruisers 1,000, and red pirate Captains 2,000. TNT crates score 250 and blocks 100. One star for clearing the island, two and three for the score. Each player keeps their own puzzle and skill distance. Choose your target in the AIM panel at the upper left."
                : kind == SkillsGameKind.ClosestToPin ? "Everybody hits the same number of balls at one flag, in turn. The ball that finishes nearest wins. Straight is the line to the flag."
                : kind == SkillsGameKind.CarryLadder || kind == SkillsGameKind.RandomCarry
                ? (kind == SkillsGameKind.CarryLadder ? "Work from short to long. " : "The distances come in a balanced, repeatable shuffled sequence. ") + "Each ball is scored at first landing, not after roll. See short/long and left/right feedback. Results save automatically, including mock-shot sources. Within 1% scores 100; beyond 20% scores zero."
                : kind == SkillsGameKind.InflatableTargets ? "Big inflatable rings replace the flags, from the nearest to the farthest one you choose. Land inside the outer ring for 25, the middle for 50, the inner for 75, or the center for 100. First landing counts; rolls do not. Sand becomes playable turf in this mode. Consecutive hits earn a growing bonus, up to 30 points. Players take turns and every ball earns a fresh try."
                : kind == SkillsGameKind.Gates ? "Two posts stand fifteen yards ahead of the mat on the line to the flag you choose, and over nine rounds the gate narrows from wide to narrow to tight and moves to either side. A ball that flies between the posts is scored at the flag like the target challenge; a ball that hits a post or misses the gap scores nothing. Players take turns, with the same number of balls at each gate."
                : kind == SkillsGameKind.Windows ? "A hoop stands thirty yards ahead of the mat on the line to the flag you choose, held low, then in the middle, then high. A ball that flies through the hoop is scored at the flag like the target challenge; a ball that touches the ring or misses it scores nothing. Players take turns, with the same number of balls at each window."
                : kind == SkillsGameKind.Stingers ? "Play every flag from the shortest to the one you choose with a knockdown: the ball must stay under a ceiling that rises with the flag, a tenth of its distance from 20 feet up to 46, and still carry past a line at ninety percent of the flag's distance. A ball that does both is scored at the flag like the target challenge, a ball under the ceiling but short of the line scores half, and a ball over the ceiling scores nothing."
                : kind == SkillsGameKind.Ladder ? "The flags from the shortest to the one you choose are the rungs, and everybody starts on the first. A ball that finishes within about 9% of the distance climbs a rung; a miss drops you back to the first. You are done when you climb past the top rung or run out of balls, and the highest rung reached wins."
                : kind == SkillsGameKind.CashGame ? "Hit each flag's green in order, from the shortest to the one you choose; the ball must come to rest on the green to move on. The first player round the clock wins. On your own, the score is how many balls it takes, and the balls run out at twice the number chosen for each flag."
                : kind == SkillsGameKind.SkeeBall ? "Putt up a wooden lane on a pier at sunset. The ramp at the end throws the ball up into a tilted board of wooden rings around a red cup: 100 in the cup, then 75, 50 and 25 out to the edge. Every ball is played as a putt, so it rolls from the start; a full swing doesn't count. Pace is everything: too soft and it rolls back down, too firm and it flies past the cup. A ball outside the rings scores nothing. The most points wins."
                : kind == SkillsGameKind.Darts ? "A dartboard lies on the lawn of a pub garden, and the ball sticks where it first comes down. A wedge scores its number, the thin outer ring doubles it and the inner ring triples it; the bull is 50 and the ring round it 25. Everybody counts down from 301 and has to finish on a double or the bull. A ball that would leave you below 0, on 1, or on 0 without a double is a bust and takes nothing off. The first to 0 wins; otherwise the fewest left when the balls run out wins."
                : kind == SkillsGameKind.Battleship ? "Out on the open sea, a grid of five columns and six rows floats in front of the flag you choose, from a quarter of the way out to the flag itself. Each player's three ships are hidden in it; where your ball comes down in the water calls a cell, and an opponent's ship there takes a hit. Sink all of their ships to win. On your own, you hunt the computer's ships. Before the first ball each player places their own ships on a chart of the grid: the arrows move a ship, the club keys turn it, Enter places it, and Esc leaves the rest to chance."
                : "You play a round of the flags from the shortest to the one chosen. Every ball scores up to 100 by how near it finishes for the length of the shot: within 1% of the distance scores 100; beyond 20% scores nothing.";
            return game + LocalOnly;
        }

        public void StartSkills()
        {
            SkillsChallenge skills = _skills();
            // Refuses while DrillBlocked gives a reason or when no targets exist.
            if (DrillBlocked() != null || _skillsTargetOrder.Count == 0) return;
            int[] balls = BallChoices(_skillsKind);
            // Maps the chosen display index to a target id, with -1 clamped to the nearest target.
            int choice = _skillsTargetOrder[Mathf.Clamp(_skillsTarget, 0, _skillsTargetOrder.Count - 1)];
            // Blast first saves the arena and every held skill on a clone of the settings; if
            // applying fails, the note says so and nothing starts. Blast then always uses the
            // nearest target.
            if (_skillsKind == SkillsGameKind.BlockBlast && App != null)
            {
                LannoRexSettings settings = App.Settings.Clone();
                settings.blastLevel = _blastStage;
                foreach (PlayerProfile p in settings.players)
                    if (_blastChoices.TryGetValue(p.localId, out BlastSkill b)) p.blastSkill = b;
                if (!App.ApplySettings(settings))
                {
                    _skillsNote.text = "Could not save player levels. Please try again.";
                    return;
                }
                choice = _skillsTargetOrder[0];
            }
            // Example: closest to the pin with ball choice 1 reads 5 from s_closestBalls.
            int ballNumber = balls[Mathf.Clamp(_skillsBallChoice, 0, balls.Length - 1)];
            if (skills == null)
            {
                // No range scene yet: remember the choice and go to the range,
                // where StartPending begins the game.
                s_pending = (_skillsKind, _skillsKind == SkillsGameKind.BlockBlast ? 0
                    : _skillsKind == SkillsGameKind.SkeeBall ? s_skeeLane
                    : Mathf.Max(0, _skillsTarget), ballNumber, _blastStage);
                Menu.Destinations.GoToRange();
                return;
            }
            // The activity begins and the menu closes before the game starts; the skee lane is set
            // before StartGame so the new game reads it.
            PauseMenu.BeginActivity();
            Menu.SetOpen(false);
            if (_skillsKind == SkillsGameKind.SkeeBall) skills.SkeeLaneChoice = s_skeeLane;
            skills.StartGame(_skillsKind, choice, ballNumber, _blastStage);
        }

        private void ShowBlastLevels()
        {
            // Needs the app for players and units; rebuilt on each redraw so names and held
            // choices are current.
            if (_blastLevels == null || App == null) return;
            _blastLevels.Clear();
            var stageNames = new List<string>();
            // Eight arenas, named through BlastLevel.Get; the dropdown's index equals the arena
            // index.
            for (int i = 0; i < 8; i++)
                stageNames.Add("LEVEL " + (i + 1) + " · " + BlastLevel.Get(i).Name.ToUpperInvariant());
            var stage = new DropdownField("ARENA", stageNames, _blastStage) { name = "blast-stage" };
            stage.RegisterValueChangedCallback(e => { _blastStage = stageNames.IndexOf(e.newValue); ShowSkillsChoice(); });
            _blastLevels.Add(stage);
            DistanceUnit units = App.Settings.units;
            for (int i = 0; i < App.Settings.players.Count; i++)
            {
                PlayerProfile player = App.Settings.players[i];
                var row = new VisualElement();
                row.AddToClassList("blast-level-row");
                var label = new Label(player.name);
                label.AddToClassList("blast-level-name");
                row.Add(label);
                var choices = new List<string>();
                // Options follow Enum.GetValues order, and the callback casts the chosen index
                // straight back to BlastSkill, which matches only while the enum's values run 0,
                // 1, 2 in that order.
                foreach (BlastSkill b in System.Enum.GetValues(typeof(BlastSkill)))
                    choices.Add(b.ToString().ToUpperInvariant() + " · "
                        + SkillsChallenge.RoundedDistance((float)BlockBlastRules.Distance(b), units)
                        + (units == DistanceUnit.Yards ? " YD" : " M"));
                BlastSkill known = _blastChoices.TryGetValue(player.localId, out BlastSkill k) ? k : player.blastSkill;
                // The opening index comes from the player's held choice, passed through
                // BlockBlastRules.Known.
                var skill = new DropdownField(choices, (int)BlockBlastRules.Known(known)) { name = "blast-level-" + i };
                skill.AddToClassList("blast-level-choice");
                // Held until START: StartSkills saves the levels when the game begins.
                skill.RegisterValueChangedCallback(e =>
                {
                    _blastChoices[player.localId] = (BlastSkill)choices.IndexOf(e.newValue);
                    ShowSkillsBest();
                });
                row.Add(skill);
                _blastLevels.Add(row);
            }
        }

        /// <summary>Shows the course group, where a course drill is picked.</summary>
        private void ShowCourseGroup()
        {
            if (_courseGroup == null) return;
            ShowDrillChoice();
        }

        /// <summary>
        /// Chooses a drill. The ball count survives a switch when the new drill
        /// offers the same number.
        /// </summary>
        private void ChooseDrill(DrillKind kind)
        {
            // Example: if the old drill offered 3, 5 and 10 with 5 chosen, and the new one offers
            // 5, 10 and 20, the choice becomes index 0, still 5; if the new drill lacks 5,
            // IndexOf's -1 becomes 0.
            int[] oldChoices = DrillHudText.BallChoices(_drillKind);
            int requestedBalls = oldChoices[Mathf.Clamp(_drillBallChoice, 0, oldChoices.Length - 1)];
            _drillKind = kind;
            s_lastKind = kind;
            int[] choices = DrillHudText.BallChoices(kind);
            _drillBallChoice = Mathf.Max(0, Array.IndexOf(choices, requestedBalls));
            ShowDrillChoice();
        }

        /// <summary>Shows the chosen drill's words and ball counts.</summary>
        private void ShowDrillChoice()
        {
            DrillKind[] kinds = DrillKinds;
            for (int i = 0; i < _drillKinds.Length && i < kinds.Length; i++)
                Select(_drillKinds[i], kinds[i] == _drillKind);
            if (_drillDescription != null) _drillDescription.text = DrillText.Description(_drillKind);
            if (_drillVenue != null) _drillVenue.text = PracticeGround.Venue(_drillKind);
            int[] balls = DrillHudText.BallChoices(_drillKind);
            // Clamped so the index stays valid after a drill switch; the ball row hides when the
            // drill offers one count or none.
            _drillBallChoice = Mathf.Clamp(_drillBallChoice, 0, balls.Length - 1);
            SetVisible(_drillBallsRow, balls.Length > 1);
            for (int i = 0; i < _drillBalls.Length; i++)
                if (_drillBalls[i] != null)
                {
                    SetVisible(_drillBalls[i], i < balls.Length);
                    if (i < balls.Length) _drillBalls[i].text = balls[i].ToString();
                    Select(_drillBalls[i], i == _drillBallChoice);
                }
            string blocked = DrillBlocked();
            SetNote(_drillNote, DrillText.Rule(_drillKind));
            ShowDrillBest(balls);
            if (_drillStart != null)
            {
                // The drill's own START shows the reason when blocked, then the shared START is
                // updated too.
                _drillStart.text = blocked ?? "START THE DRILL";
                _drillStart.SetEnabled(blocked == null);
            }
            ShowStart();
        }

        /// <summary>
        /// The active player's best for the chosen drill, under the note.
        /// </summary>
        private void ShowDrillBest(int[] balls)
        {
            if (_drillNote == null) return;
            // Besides the drill's name and ball count, the record line takes the number of entries
            // DrillPlan.Build returns for this drill with 10.
            string line = SkillsBestsStore.ScreenLine(PlayerName,
                SkillsBests.GameName(_drillKind),
                DrillPlan.Build(_drillKind, 10).Count,
                balls[Mathf.Clamp(_drillBallChoice, 0, balls.Length - 1)],
                Menu.SavedPlayerCount, App != null ? App.ActivePlayer.localId : null);
            SkillsBestLine.Show(_drillNote, "drill-best", "setting-best", line);
        }

        /// <summary>Why a drill cannot start right now, or null when it can.</summary>
        private string DrillBlocked()
        {
            // A short game in progress is reported first; then a running round, whose message
            // depends on whether a course drill is the thing running.
            if (UnityEngine.Object.FindFirstObjectByType<CoursePlayer>()?.ShortGame != null) return "END SHORT GAME FIRST";
            if (_midRound())
                return DrillHere() != null ? "FINISH THIS DRILL FIRST" : "FINISH THIS ROUND FIRST";
            return null;
        }

        /// <summary>The running drill, if the course player has one.</summary>
        private static CourseDrillRunner DrillHere()
        {
            CoursePlayer player = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
            return player != null ? player.Drill : null;
        }

        /// <summary>
        /// Starts the chosen drill on the course scene. Not mid-round.
        /// </summary>
        public void StartDrill()
        {
            // Ignored without a message when the menu is not bound or a round is running.
            if (!Menu.Bound || _midRound()) return;
            // Drills are for people: computer players must be taken out first.
            if (App != null && App.Settings != null
                && App.Settings.players.Exists(player => player != null && player.IsComputer))
            {
                SetNote(_drillNote, ComputersOut, false);
                return;
            }
            int[] choices = DrillHudText.BallChoices(_drillKind);
            var setup = new DrillSetup
            {
                Kind = _drillKind,
                BallsPerStation = choices[Mathf.Clamp(_drillBallChoice, 0, choices.Length - 1)],
                Players = Menu.SavedPlayerCount,
            };
            // Remembered so a menu built later opens on this drill and ball count.
            s_lastKind = _drillKind;
            s_lastBalls = setup.BallsPerStation;
            // The menu closes before RoundStarter loads the course scene named by the provider.
            Menu.SetOpen(false);
            RoundStarter.StartDrill(setup, _courseScene());
        }
    }
}
