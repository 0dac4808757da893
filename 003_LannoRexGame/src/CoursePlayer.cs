using System;
using System.Collections;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Builds the chosen course and walks the player around it, hole by hole.
    ///
    /// There is no hard-wired course: the selector picks one, and when no one
    /// chose one a default course opens. Each hole is generated from the same
    /// seed every time, so playing a hole again gives you the same hole. With
    /// <see cref="turns"/> set, each hole counts the strokes of everyone on the card.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class CoursePlayer : MonoBehaviour
    {
        /// <summary>
        /// The course the next visit opens with. The selector sets it; when no one
        /// chose one, the default course does.
        /// </summary>
        static CourseSpec s_selected;
        static bool s_chosenSinceLastCourse;

        [SerializeField] CourseKit kit;
        [SerializeField] HoleController hole;
        [SerializeField] ShotController controller;
        [SerializeField] Transform tee;
        [SerializeField] Transform pin;
        [SerializeField] Transform teeAimPoint;

        [Tooltip("Optional: the players' turns. With it a hole is finished when every player's ball is in, and everybody starts from their own tees.")]
        [SerializeField] PlayerTurns turns;

        [Header("Optional: told about every new hole")]
        [SerializeField] OverheadMapPanel map;
        [SerializeField] WindController wind;
        [SerializeField] GroundMarks marks;
        [SerializeField] HoleFlyover flyover;
        [SerializeField] AimIndicator aimIndicator;

        public static CourseSpec Selected
        {
            get { return s_selected; }
            set
            {
                s_selected = value;
                s_chosenSinceLastCourse = true;
            }
        }

        /// <summary>
        /// The tees everyone begins <i>this</i> round at, in player order — what a
        /// face-to-face match arranges on its card. Empty lets anyone begin on the
        /// tees they always play. Read once, when the round begins; tee-plans still
        /// move anyone after that.
        /// </summary>
        public static TeeSet[] SelectedTees { get; set; }

        /// <summary>
        /// A match arranges which holes the round holds, in order; null lets the
        /// course decide. Read once, when the round begins.
        /// </summary>
        public static RoundHoles? SelectedHoles { get; set; }

        /// <summary>The round the next scene resumes, or null to start a new one.
        /// Only used on the same visit — between the menu and the course.</summary>
        static SavedRound s_continuing;

        /// <summary>
        /// The instance that has a course — or no-one has. Lets a disposing round
        /// leave the course in play to the one that took its place.
        /// </summary>
        static int s_inPlayBy;

        /// <summary>The round the player left, for the menu's announcement.</summary>
        public static SavedRound Continuing
        {
            get { return s_continuing; }
            set
            {
                s_continuing = value;
                s_chosenSinceLastCourse = true;
            }
        }

        /// <summary>The public location players copy their rounds to; the disk one otherwise.</summary>
        public static string RoundFolder
        {
            get
            {
                return string.IsNullOrEmpty(RoundFolderElsewhere)
                    ? System.IO.Path.Combine(Application.persistentDataPath, "Round")
                    : RoundFolderElsewhere;
            }
        }

        /// <summary>
        /// Where rounds are looked for now, when the player has chosen more than
        /// one place — null is the disk one.
        /// </summary>
        public static string RoundFolderElsewhere { get; set; }

        /// <summary>
        /// Why the last hole could not be built — the course, then the hole with
        /// the reason. Read by a check.
        /// </summary>
        public static string LastBuildFailure { get; private set; }

        /// <summary>
        /// The name of the course being played right now. Null whenever no scene
        /// holds a course.
        /// </summary>
        public static string CourseInPlay { get; private set; }

        /// <summary>
        /// A hole a check asks to fail on purpose, to see the way out work; -1 for none.
        /// Only honoured in debug builds.
        /// </summary>
        public static int HoleThatFailsForChecks { get; set; } = -1;

        /// <summary>
        /// Asked before the round moves on, with whether this is the last hole:
        /// null lets it go on; any other text holds it, and a non-empty one is
        /// shown to the player.
        /// </summary>
        public static Func<bool, string> AdvanceHold;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ForgetRoundFolder()
        {
            CourseInPlay = null;
            s_inPlayBy = 0;
            RoundFolderElsewhere = null;
            LastBuildFailure = null;
            HoleThatFailsForChecks = -1;
            SelectedHoles = null;
            s_chosenSinceLastCourse = false;
            DropFirstHoleAhead();
        }

        /// <summary>
        /// The first hole of a course, worked out while another screen covered the
        /// scene that would have looked. It holds on only for the course it was made
        /// for, and only until the course is chosen again.
        /// </summary>
        static FirstHoleAhead s_ahead;

        /// <summary>
        /// What one first hole has in hand before the hole itself is pieced together:
        /// the course list that was chosen, the copy planned for it, and the plan.
        /// </summary>
        /// <remarks>
        /// Generated on a worker thread, whose cancellation is this. Held between
        /// scenes, which is when the hole begins.
        /// </remarks>
        sealed class FirstHoleAhead
        {
            public CourseSpec Chosen;            // the course list that was chosen
            public CourseSpec Course;            // the copy planned for it
            public HolePlanStamp Stamp;
            public Task<HolePlan> Plan;
            public System.Threading.CancellationTokenSource Cancel;
            public string When;
        }

        const string MenuLabel = "MENU";

        /// <summary>The folder courses are listed from.</summary>
        public static string CoursesFolder
        {
            get { return System.IO.Path.Combine(Application.persistentDataPath, "Courses"); }
        }

        public static CourseSpec DefaultCourse()
        {
            return CourseGenerator.Create(new CourseRequest
            {
                name = "Pine Valley Nine",
                holeCount = 9,
                style = CourseStyle.Parkland,
                difficulty = 0.45,
                seed = 1929
            });
        }

        /// <summary>The tees the hole on the ground was laid out from.</summary>
        public TeeSet Tees { get { return _tees; } }

        /// <summary>Raised whenever the tees change, to refresh anything reading them.</summary>
        public event Action TeesChanged;

        /// <summary>
        /// Raised when the ball is moved onto a different set of tees on the hole
        /// already on the ground.
        /// </summary>
        public event Action TeesMoved;
        TeeYardage _yardage;
        /// <summary>The yardage of each hole from each set of tees.</summary>
        public TeeYardage Yardage
        {
            get { return _yardage ?? (_yardage = new TeeYardage(Course)); }
        }
        public TeeSet TeesOf(int player) { return RoundTeesNow.ChosenBy(player); }
        /// <summary>The tees the hole still on the ground was shot from, or none if no
        /// shot has been made on it.</summary>
        public TeeSet? TeedOffFrom(int player) { return RoundTeesNow.TeedOffFrom(player); }

        /// <summary>
        /// A player may change their tees from the hole — but not in a tournament
        /// round or in one being watched.
        /// </summary>
        public bool CanChangeTees
        {
            get
            {
                return string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId)
                    && Watcher == null;
            }
        }

        /// <summary>
        /// What a choice of tees will come to for the player — that their next
        /// <i>shot</i> goes from them, or only from the next <i>hole</i>.
        /// </summary>
        public TeeChange WhenTeesChangeFor(int player)
        {
            return RoundTeesNow.WhenAChangeApplies(player, WaitingToAdvance);
        }

        /// <summary>The units shots are reported in.</summary>
        public DistanceUnit Units
        {
            get
            {
                return controller != null && controller.App != null && controller.App.Settings != null
                    ? controller.App.Settings.units
                    : DistanceUnit.Yards;
            }
        }

        /// <summary>
        /// Whose ball it is, or null when the scene has no turns.
        /// </summary>
        public PlayerTurns Turns { get { return turns; } }

        /// <summary>The course being played.</summary>
        public CourseSpec Course { get; private set; }

        /// <summary>Strokes for every player, every hole.</summary>
        public Scorecard Card { get; private set; }

        /// <summary>The round this one picked up, or null when it began fresh.</summary>
        public SavedRound Continued { get; private set; }

        /// <summary>
        /// How the round is being played. With turns set this also says how players
        /// share a ball: scramble, alternate shot or shamble — not on a drill, and the
        /// last two not on a watch either.
        /// </summary>
        public RoundFormat Format
        {
            get { return _format; }
            private set
            {
                _format = value;
                if (turns != null)
                {
                    turns.Scramble = value == RoundFormat.Scramble && Drill == null;
                    turns.AlternateShot = value == RoundFormat.AlternateShot && Drill == null && Watcher == null;
                    turns.Shamble = value == RoundFormat.Shamble && Drill == null && Watcher == null;
                }
            }
        }

        RoundFormat _format;

        /// <summary>How the card counts handicaps.</summary>
        public RoundScoring Scoring { get; private set; }

        /// <summary>The handicaps the round was played off, one per player in turn
        /// order. Null when the round doesn't play off handicap.</summary>
        double[] _handicapsPlayedOff;

        /// <summary>The mulligan house rule played on; captured by TakeHouseRules.</summary>
        MulliganRule _mulliganRule;

        /// <summary>The maximum score house rule played on.</summary>
        MaxScoreRule _maxScoreRule;

        /// <summary>What a ball gone out of bounds costs.</summary>
        OutOfBoundsRule _outOfBoundsRule;

        /// <summary>Which hole (zero-based) is on the ground.</summary>
        public int HoleIndex { get; private set; }

        /// <summary>
        /// The layout of the hole on the ground. Null until a hole is built.
        /// </summary>
        public IHoleLayout Layout { get { return _built == null ? null : _built.Layout; } }

        /// <summary>The terrain under the hole being played, or null before one is
        /// built.</summary>
        public Terrain HoleTerrain { get { return _built == null ? null : _built.Terrain; } }

        /// <summary>Which holes the round plays, in order — all of them, or the part
        /// a match is down for. A resumed round keeps the part it began with.</summary>
        public RoundHoles Holes { get; private set; }

        public bool IsLastHole { get { return Course != null && Holes.IsLast(HoleIndex); } }
        /// <summary>
        /// True on the hole whose finish ends the round rather than taking it to the
        /// next one.
        /// </summary>
        public bool EndsRound { get { return Course != null && Holes.EndsRoundAt(HoleIndex); } }

        /// <summary>True while the round still has holes left to play.</summary>
        public bool RoundUnfinished
        {
            get { return Holes.UnfinishedAt(HoleIndex, WaitingToAdvance && Course != null); }
        }

        /// <summary>True once the hole is finished, while the player picks what
        /// happens next.</summary>
        public bool WaitingToAdvance { get; private set; }

        /// <summary>Raised once per hole, after it has been built.</summary>
        public event Action HoleBuilt;

        /// <summary>Raised once when the player finishes a hole.</summary>
        public event Action HoleCompleted;

        /// <summary>The practice course's stations, while one is being played.</summary>
        public CourseDrillRunner Drill { get; private set; }

        /// <summary>The short game, while one is being played.</summary>
        public ShortGameRunner ShortGame { get; private set; }

        /// <summary>A round already played, while it is being watched again.</summary>
        public RoundWatchRunner Watcher { get; private set; }

        /// <summary>
        /// The best shots of a previous round, while those are being seen.
        /// </summary>
        public HighlightReel Reel { get; private set; }

        /// <summary>
        /// The practice on a practice round's holes. Null on any other round.
        /// </summary>
        public CoursePractice Practice { get; private set; }

        /// <summary>The hole just built on the ground — hole, fairway, green — for
        /// anything that lays things over it, such as the markings.</summary>
        internal BuiltHole Built { get { return _built; } }

        /// <summary>The kit the course is built from.</summary>
        internal CourseKit Kit { get { return kit; }
        }

        BuiltHole _built;
        bool _advanceRequested;
        bool _againRequested;      // The player asked to have another go at the hole just finished
        bool _advancing;           // The round is moving to the next hole

        /// <summary>Who tees off where, hole by hole. Not saved.</summary>
        RoundTees _roundTees;

        /// <summary>
        /// The one next hole being planned — started while a hole is on the ground,
        /// so its cost hides under that hole's play. Null when nothing is being
        /// planned ahead of time.
        /// </summary>
        Task<HolePlan> _plan;

        /// <summary>
        /// What the plan is of — re-checked when it is taken.
        /// </summary>
        HolePlanStamp _planStamp;

        System.Threading.CancellationTokenSource _planCancel;
        string _planMadeWhen;              // What the plan log says of it: "while hole 2 was played"
        float _planNextAt = float.MaxValue; // When the next hole's plan is started — see <see cref="PlanNextAfterSeconds"/>

        /// <summary>
        /// How many holes have been built — compared before and after a build to
        /// tell whether it went through.
        /// </summary>
        int _builds;
        string _couldNotStart;             // Why this scene holds no course — acted on at Update

        TeeSet _tees = TeeSet.Middle;
        TeeSet _placedTees = TeeSet.Middle;

        /// <summary>How long after a hole goes on the ground the next hole is
        /// planned.</summary>
        public const float PlanNextAfterSeconds = 3f;

        /// <summary>How long the player is asked to wait for a background plan before
        /// the next hole is built on the spot.</summary>
        public const float PlanWaitSeconds = 10f;

        void Awake()
        {
            // The first hole may have been planned while another scene covered this
            // one. It is kept only for the course it was planned for.
            FirstHoleAhead ahead = s_ahead;
            // Cleared at once so a later scene never takes a plan meant for this one, whether or
            // not it is used here.
            s_ahead = null;
            // A practice ground or drill builds its own course, so a plan made for the selected
            // course cannot apply.
            bool ahead_is_here = ahead != null && !CourseDrill.IsSelected
                && !ShortGameSession.OnPracticeGround && ahead.Chosen == Selected;
            if (ahead_is_here) Course = ahead.Course;
            else
            {
                Course = (CourseDrill.IsSelected || ShortGameSession.OnPracticeGround)
                    ? PracticeGround.Create()
                    : ShortGameSession.IsSelected ? ShortGameSession.Course.Clone()
                    : (Selected ?? DefaultCourse()).Clone();
                Course.Sanitize();
                // Sanitizing may leave a course with no holes; the default course stands in so
                // that hole indexes stay valid.
                if (Course.holes.Count == 0) Course = DefaultCourse();
            }
            CourseInPlay = Course.name;
            s_inPlayBy = GetInstanceID();
            var carrying = Continuing;
            Continuing = null;
            // Cleared after Continuing is read, because the Continuing setter sets it again.
            s_chosenSinceLastCourse = false;   // The flag's been seen; a course chosen later is a later visit
            // A round picked up on this visit keeps its course: players may have
            // inherited tweaked settings and shots already played.
            if (carrying != null && !CourseDrill.IsSelected && !RoundWatch.IsSelected
                && !ShortGameSession.IsSelected
                && carrying.IsSound && carrying.IsOn(Course))
                Continued = carrying;

            // A match may have arranged which holes the round holds; a drill, a watch,
            // a tournament round or a tour entry outside the lobby plays the course's own.
            var arranged = SelectedHoles;
            SelectedHoles = null;
            var recalled = CourseDrill.IsSelected || RoundWatch.IsSelected
                || !string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId)
                || TourWeekEntry.IsEntering && !TourWeekEntry.InLobby;

            // A drill, watch, tournament or tour entry ignores a match's hole choice and passes
            // null here.
            Holes = HolesOf(Course, recalled ? null : arranged, Continued);
            // A short game plays the one hole it was set up on.
            if (ShortGameSession.IsSelected && !CourseDrill.IsSelected && !RoundWatch.IsSelected)
            {
                // The short game's hole is clamped into range; on an empty course Max keeps the
                // upper bound at 0.
                Holes = RoundHoles.One(Mathf.Clamp(
                    ShortGameSession.Selected.HolePlayed, 0, Mathf.Max(0, Course.holes.Count - 1)),
                    Course.holes.Count);
            }
            // A resumed round brings its card; a new one starts an empty card.
            Card = Continued != null
                ? Continued.ToCard(Course)
                : new Scorecard(Course, PlayerCount, Holes);
            _roundTees = StartingRoundTees();

            if (CourseDrill.IsSelected)
                Drill = new CourseDrillRunner(this, hole, turns, controller, CourseDrill.Selected);
            else if (RoundWatch.IsSelected)
                Watcher = new RoundWatchRunner(this, hole, turns, controller, RoundWatch.Selected);
            else if (ShortGameSession.IsSelected)
                ShortGame = new ShortGameRunner(this, hole, turns, controller, ShortGameSession.Selected);
            else
                Reel = new HighlightReel(this, hole, turns, controller);

            int first = Drill != null ? Drill.FirstHole
                      : Watcher != null ? Watcher.FirstHole
                      : ShortGame != null ? Holes.First
                      : Continued != null ? Continued.nextHole - 1 : Holes.First;

            // Built from a plan that was already being made, when it is of this hole.
            if (ahead_is_here && ahead.Stamp.Index == first)
            {
                _plan = ahead.Plan;
                _planStamp = ahead.Stamp;
                _planCancel = ahead.Cancel;
                _planMadeWhen = ahead.When;
            }
            else if (ahead != null) ahead.Cancel.Cancel();

            // On failure the default course's first hole is built in its place and Update then
            // leads the player out.
            if (!BuildHole(first, false))
            {
                CouldNotStart();
            }

            // Built here so every scene's hole has one, and destroyed with this one.
            gameObject.AddComponent<CourseGallery>();
            gameObject.AddComponent<EventLeaderboard>();
            gameObject.AddComponent<SideGameMarkers>();
            // Anyone's drive picked up and shown on the hole.
            gameObject.AddComponent<CompanionBalls>();

            // The friends waiting for the game, in the lobby.
            if (TourWeekEntry.InLobby
                && Drill == null && Watcher == null && ShortGame == null)
            {
                gameObject.AddComponent<LobbyRunner>();
            }

            // Nothing to practise on a drill or a hole being watched.
            if (Holes.IsPractice && Drill == null && Watcher == null)
            {
                try
                {
                    Practice = gameObject.AddComponent<CoursePractice>();
                    Practice.Watch(this, hole, turns, controller, map);
                }
                catch (Exception x) { Debug.LogException(x, this); }
            }
        }

        /// <summary>
        /// The hole would not build: remember why, so Update can say so on a
        /// screen that lets the player out, rather than leave them holding a
        /// broken course. The default course is put on the ground meanwhile.
        /// </summary>
        void CouldNotStart()
        {
            string name = Course != null && !string.IsNullOrWhiteSpace(Course.name)
                ? Course.name.Trim() : "The course";
            _couldNotStart = CourseDrill.IsSelected ? "The drill could not be set up."
                : ShortGame != null ? "The short game could not be set up."
                : name + " could not be built." + (Continued != null ? " Your round is saved." : string.Empty);

            // Whatever was planned ahead belonged to this course, not to the one
            // that is about to be built instead.
            DropPlan();

            // Something stands on the ground: the default course's first hole.
            if (kit != null && kit.IsComplete)
                BuildHole(0, false, false, null, DefaultCourse());
        }

        /// <summary>
        /// Leaves an unbuilt course for the driving range, and shows the reason
        /// with a way to the menu — on arrival when the range is being loaded,
        /// here otherwise.
        /// </summary>
        void LeaveUnbuilt()
        {
            string reason = _couldNotStart;
            _couldNotStart = null;
            GolfLog.Warn("Course", reason + " The player is taken back to the driving range.");
            // Going to the range begins a scene load when one is needed; a change in this counter
            // tells the caller to show the reason after the load.
            int loads_before = ScreenCurtain.LoadsBegun;
            var menu = FindFirstObjectByType<PauseMenu>();
            if (menu != null) menu.GoToRange();

            if (ScreenCurtain.LoadsBegun != loads_before)
            {
                ScreenCurtain.ShowOnArrival(CourseTitle, reason, MenuLabel, OpenMenu);
                return;
            }
            ScreenCurtain.Open();
            ScreenCurtain.ShowTrouble(CourseTitle, reason, MenuLabel, OpenMenu);
        }

        /// <summary>The course's own name for the loading screen, "COURSE" standing
        /// in where there is none — a custom course need not carry one.</summary>
        string CourseTitle
        {
            get
            {
                return Course != null && !string.IsNullOrWhiteSpace(Course.name)
                    ? Course.name.Trim() : "COURSE";
            }
        }

        static void OpenMenu()
        {
            var menu = FindFirstObjectByType<PauseMenu>();
            if (menu != null) menu.SetOpen(true);
        }

        /// <summary>Players on the card — the controller's, or one if the scene
        /// has none to ask.</summary>
        int PlayerCount
        {
            get
            {
                return controller != null && controller.App != null ? controller.App.PlayerCount : 1;
            }
        }

        void OnEnable()
        {
            if (hole != null)
            {
                hole.StateChanged += HandleHoleState;
                hole.Restarted += HandleHoleRestarted;
            }
            if (controller != null) controller.ShotStarted += HandleShotStarted;
            if (controller != null && controller.App != null) controller.App.SettingsChanged += HandleSettingsChanged;
            if (turns != null)
            {
                turns.PlayerActivating += HandlePlayerActivating;
                turns.EveryoneHoledOut += HandleEveryoneHoledOut;
                turns.MulliganTaken += ReopenHole;
                turns.MulliganCounted += HandleMulliganCounted;
            }
            if (Drill != null) Drill.Attach();
            if (Watcher != null) Watcher.Attach();
            if (ShortGame != null) ShortGame.Attach();
            if (Reel != null) Reel.Attach();
        }

        void OnDisable()
        {
            // The round put aside with this screen still closed over it: the
            // curtain is opened here, since the move on will not do it.
            if (_advancing) { _advancing = false; ScreenCurtain.Open(); }
            if (hole != null)
            {
                hole.StateChanged -= HandleHoleState;
                hole.Restarted -= HandleHoleRestarted;
            }
            if (controller != null) controller.ShotStarted -= HandleShotStarted;
            if (controller != null && controller.App != null) controller.App.SettingsChanged -= HandleSettingsChanged;
            if (turns != null)
            {
                turns.PlayerActivating -= HandlePlayerActivating;
                turns.EveryoneHoledOut -= HandleEveryoneHoledOut;
                turns.MulliganTaken -= ReopenHole;
                turns.MulliganCounted -= HandleMulliganCounted;
            }
            if (Drill != null) Drill.Detach();
            if (Watcher != null) Watcher.Detach();
            if (ShortGame != null) ShortGame.Detach();
            if (Reel != null) Reel.Detach();
        }

        void Start()
        {
            // Worked out again in Start because the player count and settings may not have been
            // ready in Awake.
            _roundTees = StartingRoundTees();
            _profileTees = ProfileTees();
            // Once more on the first hole: the activation panel may not have
            // announced the first player by the time Start runs.
            HandleSettingsChanged();

            // A round brought back is kept only while its card still holds the
            // same players and has holes played; otherwise the round starts fresh,
            // with new pins, under the settings as they stand now.
            bool was_continued = Continued != null;
            // A resumed round is kept only when the card still has the same number of players and
            // at least one hole played.
            bool keeps_round = was_continued && Card != null
                && Card.PlayerCount == Continued.players.Count && Card.HolesPlayed > 0;
            if (!keeps_round) Continued = null;
            // A dropped round gets fresh pins so the new start does not reuse the saved round's
            // pins.
            if (was_continued && !keeps_round && Card != null) Card.Pins = new RoundPins();
            Format = keeps_round ? Continued.format
                   : controller?.App?.Settings?.roundFormat ?? default;
            Scoring = ScoringOf(keeps_round ? Continued.scoring
                : controller?.App?.Settings?.scoring ?? default);
            _handicapsPlayedOff = keeps_round ? Continued.HandicapsFor(Card.PlayerCount) : null;
            TakeHouseRules(keeps_round ? Continued : null);
            ScoreCard();
            RefreshMaxScore();

            // A round that was dropped begins again on its first hole.
            if (_couldNotStart == null && was_continued && !keeps_round)
            {
                // Rebuilt only when play is not already on the first hole of the round.
                if (HoleIndex != Holes.First)
                {
                    if (!BuildHole(Holes.First, true, true))
                        ShowTroubleInPlace(Holes.First);
                }
            }
        }

        void HandleSettingsChanged()
        {
            // A card laid down may not count as many players as the game behind it
            // does: it is laid down again for the new count, keeping its pins.
            if (Card != null && Card.PlayerCount != PlayerCount)
            {
                // The pins are carried over so changing the player count does not move the pins on
                // later holes.
                RoundPins kept_pins = Card.Pins;
                Card = new Scorecard(Course, PlayerCount, Holes);
                Card.Pins = kept_pins;
            }
            ScoreCard();
            RefreshMaxScore();

            // Every player keeps the tees they chose; a new player starts on their own.
            RoundTeesNow.Resize(PlayerCount, OwnTeesFor);

            // A player who changed their own tees in the settings plays them from
            // where the change can apply.
            TeeSet[] profile = ProfileTees();
            // Only players present both before and after are compared; a new player gets their own
            // tees from Resize.
            for (int i = 0; i < profile.Length && i < _profileTees.Length; i++)
                if (profile[i] != _profileTees[i]) SetTees(i, profile[i]);
            _profileTees = profile;
        }

        RoundScoring ScoringOf(RoundScoring chosen)
        {
            bool at_a_tournament = !string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId)
                || TourWeekEntry.IsEntering;
            // Handicaps only count in a round of the player's own, in a format that
            // takes them.
            if (chosen != RoundScoring.Net
                || !RoundFormats.TakesHandicaps(Format)
                || Drill != null || Watcher != null
                || at_a_tournament) return RoundScoring.Gross;
            return RoundScoring.Net;
        }

        void ScoreCard()
        {
            if (Card == null) return;
            LannoRexSettings settings = controller != null && controller.App != null
                ? controller.App.Settings : null;
            int teamPairing = Continued != null ? Continued.teamPairing
                : settings != null ? settings.teamPairing : 0;
            Card.Teams = RoundFormats.IsTeamFormat(Format) && Drill == null && Watcher == null
                ? TeamSides.For(Format, Card.PlayerCount, teamPairing) : null;
            Card.TeamPlay = Continued != null ? Continued.teamPlay
                : settings != null ? settings.teamPlay : default;
            if (turns != null) turns.TeamPairing = teamPairing;
            ApplyHouseRules();
            // Handicaps are cleared when the round is gross, so the card never keeps stale ones.
            if (Scoring != RoundScoring.Net || Course == null) { Card.Handicaps = null; return; }

            bool someone_has_played = false;
            for (int player = 0; player < Card.PlayerCount; player++)
                someone_has_played |= Card.HolesPlayedBy(player) > 0;

            // Once anyone has played, the handicaps taken at the start are kept, so a settings
            // change mid-round does not change them.
            _handicapsPlayedOff = HandicapsForRound(_handicapsPlayedOff, someone_has_played,
                Card.PlayerCount,
                player => settings != null ? settings.PlayerAt(player).PlayingHandicap : 0d);
            // The handicaps are what the player gave the card; team formats split
            // them between partners before forming strokes on holes.
            Card.Handicaps = RoundHandicaps.For(Course, Card.Holes, _handicapsPlayedOff, Format,
                Card.Teams, Card.TeamPlay);
        }

        /// <summary>
        /// Mulligans and maximum score are house rules: they apply to a round
        /// played off the course's own holes, and not to a drill, a practice
        /// round, a watch or a tournament.
        /// </summary>
        bool HouseRulesApply { get { return HouseRulesApplyTo(Holes, Drill != null, Watcher != null); } }

        /// <summary>
        /// Whether the choices made in this game's settings are the round's own:
        /// not on a drill, a watch, a tournament round or a tour entry.
        /// </summary>
        bool LocalChoicesApply
        {
            get { return LocalChoicesApplyTo(Drill != null, Watcher != null); }
        }

        /// <summary>Whether the round's own choices are its own.</summary>
        public static bool LocalChoicesApplyTo(bool drill, bool watched)
        {
            return !drill && !watched
                && string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId) && !TourWeekEntry.IsEntering;
        }

        /// <summary>Whether the house rules play in a round, judged from the pieces of it: the
        /// course's own holes, and not a drill, a practice round, or a watch.</summary>
        public static bool HouseRulesApplyTo(RoundHoles holes, bool drill, bool watched)
        {
            return LocalChoicesApplyTo(drill, watched) && !holes.IsPractice;
        }

        /// <summary>
        /// Captures the house rules in play from the settings chosen or brought
        /// back — the carried rule when the round is resumed: the rule travels
        /// inside the round, it is not borrowed from the resuming game's own
        /// settings. Where house rules do not apply, none is in play.
        /// </summary>
        void TakeHouseRules(SavedRound continued)
        {
            LannoRexSettings settings = controller != null && controller.App != null
                ? controller.App.Settings : null;
            bool house_rules_apply = HouseRulesApply;
            _mulliganRule = !house_rules_apply ? MulliganRule.Off
                : continued != null ? continued.mulligans
                : settings != null ? settings.mulligans : MulliganRule.Off;
            _maxScoreRule = !house_rules_apply ? MaxScoreRule.Off
                : continued != null ? continued.maxScore
                : settings != null ? settings.maxScore : MaxScoreRule.Off;
            _outOfBoundsRule = !house_rules_apply ? OutOfBoundsRule.StrokeAndDistance
                : continued != null ? continued.outOfBounds
                : settings != null ? settings.outOfBounds : OutOfBoundsRule.StrokeAndDistance;
        }

        /// <summary>Hands the round's rules to the card, the hole and the turns —
        /// mulligans, maximum score, out of bounds and concessions.</summary>
        void ApplyHouseRules()
        {
            if (Card == null) return;
            Card.Mulligans = _mulliganRule;
            // A scramble plays one ball for the side, so neither the maximum score
            // nor the out-of-bounds rule applies to its card.
            Card.MaxScore = Format == RoundFormat.Scramble ? MaxScoreRule.Off : _maxScoreRule;
            Card.OutOfBounds = Format == RoundFormat.Scramble ? OutOfBoundsRule.StrokeAndDistance : _outOfBoundsRule;
            if (hole != null)
            {
                hole.HeldByHouseRules = RestartHeld;
                hole.OutOfBoundsRule = Card.OutOfBounds;
                hole.HandicapOfPlayer = HandicapOfActivePlayer;
            }
            if (turns == null) return;
            // And the round's own rules come up in the panel for the next hole.
            bool local_choices = LocalChoicesApply;
            turns.Mulligans = _mulliganRule;
            turns.MulligansUsed = player => Card != null ? Card.MulligansInNineOf(player, HoleIndex) : 0;
            // Match concessions need exactly two players; with three or more only the team route
            // can give putt concessions.
            bool match = Format == RoundFormat.MatchPlay && Card.PlayerCount == 2;
            bool teams_let_partners = (Format == RoundFormat.BestBall
                    || Format == RoundFormat.Shamble)
                && Card.HasSides && Card.TeamPlay == 0;
            turns.PuttConcessions = local_choices && (match || teams_let_partners);
            turns.HoleConcessions = local_choices && match;
            turns.MatchSides = teams_let_partners ? Card.Teams
                : match ? TeamSides.For(RoundFormat.MatchPlay, 2, 0) : null;
            turns.MaxScoreOf = MaxScoreFor;
            turns.AutoPuttSeed = () => Card != null ? Card.AutoPuttSeed : 0;
        }

        /// <summary>
        /// True when the mulligan house rule holds the hole back from being
        /// restarted, given whether anyone has started it.
        /// </summary>
        bool RestartHeld()
        {
            bool anyone_started = turns != null
                ? turns.AnyoneStarted
                : hole != null && hole.Strokes > 0;
            return !HouseRules.RestartAllowed(_mulliganRule, anyone_started);
        }

        int MaxScoreFor(int player)
        {
            if (Card == null || !HouseRulesApply) return 0;
            return Card.MaxScoreOn(player, HoleIndex);
        }

        /// <summary>The active player's playing handicap, 18 when there are no
        /// settings to ask.</summary>
        double HandicapOfActivePlayer()
        {
            LannoRexSettings settings = controller != null && controller.App != null ? controller.App.Settings : null;
            // Falls back to 18 when there are no settings.
            return settings == null ? 18d : settings.PlayerAt(ActivePlayer).PlayingHandicap;
        }

        /// <summary>
        /// How the player's putts are holed automatically
        /// (<see cref="LannoRex.Core.AutoPutt"/>). Only a human player's own choice in a
        /// round of their own counts (<see cref="LocalChoicesApply"/>); off for everyone else.
        /// </summary>
        LannoRex.Core.AutoPutt AutoPuttFor(int player)
        {
            LannoRexSettings settings = controller != null && controller.App != null
                ? controller.App.Settings : null;
            // A short game holes out its putts the automatic way, whatever the
            // player's own choice.
            if (ShortGame != null) return AutoPutt.BySkill;
            // A drill, a watch, a tournament round, and a format where the score is
            // not the player's own, take none.
            if (settings == null || !LocalChoicesApply || !RoundFormats.OwnScore(Format)) return AutoPutt.Off;
            PlayerProfile profile = settings.PlayerAt(player);
            return profile != null && !profile.IsComputer ? AutoPuttChoices.Known(profile.autoPutt) : AutoPutt.Off;
        }

        void RefreshMaxScore()
        {
            if (hole == null) return;
            hole.MaxScore = MaxScoreFor(ActivePlayer);
            hole.AutoPutt = AutoPuttFor(ActivePlayer);
        }

        void HandleMulliganCounted(int player)
        {
            if (Card != null && Drill == null && Watcher == null) Card.NoteMulligan(player, HoleIndex);
        }

        /// <summary>
        /// The handicaps a playing-off round is counted off — the ones taken up
        /// with the round, once anyone is on the card; otherwise what every card
        /// holds right now. One for each player in turn order.
        /// </summary>
        public static double[] HandicapsForRound(double[] taken, bool onTheCard, int players,
            Func<int, double> current)
        {
            // The taken handicaps are reused only when their count still matches the players and
            // someone has played; otherwise they are read again, and a negative count gives an
            // empty array.
            if (taken != null && taken.Length == players && onTheCard) return taken;
            double[] now = new double[Math.Max(0, players)];
            // A null reader gives 0 for every player.
            for (int i = 0; i < now.Length; i++) now[i] = current != null ? current(i) : 0d;
            return now;
        }

        /// <summary>
        /// Moves <paramref name="player"/> onto <paramref name="tees"/>. Between
        /// holes the new set waits for the next tee; on the current hole, before
        /// they have played a shot, the ball moves to them now. Returns how it
        /// was taken.
        /// </summary>
        public TeeChange SetTees(int player, TeeSet tees)
        {
            if (!CanChangeTees) return TeeChange.Unchanged;
            TeeChange result = RoundTeesNow.Choose(player, tees, WaitingToAdvance);
            bool ball_is_moving = controller != null && controller.IsBallMoving;
            bool nobody_has_played = turns != null
                ? !turns.AnyoneStarted
                : hole != null && hole.Strokes == 0;
            // Without turns the one player is always the active one.
            bool active = turns == null || turns.FirstOnNextTee() == player;
            // Nobody has played the hole yet: the tee furniture moves with the tees.
            if (result == TeeChange.Now && _built != null && hole != null
                && nobody_has_played && active && !ball_is_moving)
            {
                // A drill station is rebuilt, because its furniture cannot be moved the way a
                // course hole's can.
                if (Drill == null)
                    MoveToTees();
                else if (!BuildHole(HoleIndex, true, false))
                    ShowTroubleInPlace(HoleIndex);
            }
            // Someone else has played: only the active player's ball is put on
            // their new tees, if they have not played yet.
            else if (result == TeeChange.Now && _built != null && hole != null
                && player == ActivePlayer && !hole.IsHoledOut && hole.Strokes == 0 && !ball_is_moving)
            {
                PlaceTee(RoundTeesNow.OnThisHole(player));
                // Capturing and resuming the state puts the ball on the tee just placed.
                hole.ResumeState(hole.CaptureState());
            }
            if (result != TeeChange.Unchanged)
            {
                // A player who starts from another set of tees says so in the log.
                GolfLog.Info("Course", (turns != null ? turns.NameOf(player) : "Player " + (player + 1))
                    + " plays from " + TeeLabels.InASentence(tees)
                    + " " + (result == TeeChange.Now ? "from this hole." : "from the next hole."));
                TeesChanged?.Invoke();
            }
            return result;
        }

        /// <summary>
        /// Puts the tee furniture, the ball and its aim on the ground the chosen
        /// tees say to — on the hole as built, before the first stroke — and has
        /// the map repaint the same way. Listeners are told through TeesMoved.
        /// </summary>
        void MoveToTees()
        {
            _tees = FirstOnTeeTees();
            RuntimeHoleBuilder.MoveTeeFurniture(_built, kit, HoleIndex + 1, Units, _tees);
            _placedTees = _tees;
            if (this.tee != null) tee.position = _built.Tee;
            if (teeAimPoint != null) teeAimPoint.position = _built.TeeAimPoint;
            hole.Configure(_built.Course, HoleIndex + 1, _built.Layout.Par, true);
            try
            {
                if (map != null)
                    map.Configure(_built.Tee, _built.Pin, "HOLE " + (HoleIndex + 1), 0);
                TeesMoved?.Invoke();
            }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        /// <summary>
        /// Tee choices, remembered per player for the whole round — made on first
        /// use when none are yet.
        /// </summary>
        RoundTees RoundTeesNow
        {
            get { return _roundTees ?? (_roundTees = StartingRoundTees()); }
        }
        TeeSet[] _profileTees = new TeeSet[0];
        int ActivePlayer { get { return turns != null ? turns.ActiveIndex : 0; } }

        /// <summary>
        /// The tees every player starts the round on.
        /// </summary>
        RoundTees StartingRoundTees()
        {
            TeeSet[] tees = new TeeSet[Mathf.Max(1, PlayerCount)];
            for (int i = 0; i < tees.Length; i++) tees[i] = StartingTeesFor(i);
            return new RoundTees(tees);
        }

        /// <summary>
        /// A match's own tees for this round where it arranged them; otherwise
        /// the player's own tees.
        /// </summary>
        TeeSet StartingTeesFor(int player)
        {
            if (SelectedTees != null && player < SelectedTees.Length) return SelectedTees[player];
            return OwnTeesFor(player);
        }

        /// <summary>Which tees the player's profile plays on this course
        /// (<see cref="PlayerProfile.TeesFor"/>); Men's tees when there are no
        /// settings to ask.</summary>
        TeeSet OwnTeesFor(int player)
        {
            var app = controller != null ? controller.App : null;
            return app != null && app.Settings != null
                ? app.Settings.PlayerAt(player).TeesFor(Course != null ? Course.name : null)
                : TeeSet.Middle;
        }

        /// <summary>Every player's own tees right now, in turn order — what the next
        /// settings change is weighed against, to find out who asked for a change.</summary>
        TeeSet[] ProfileTees()
        {
            var app = controller != null ? controller.App : null;
            TeeSet[] tees = new TeeSet[PlayerCount];
            for (int i = 0; i < tees.Length; i++)
                tees[i] = app != null && app.Settings != null ? app.Settings.PlayerAt(i).tees : TeeSet.Middle;
            return tees;
        }

        /// <summary>
        /// The tees the next hole begins from: the chosen tees of whoever tees
        /// off first there.
        /// </summary>
        TeeSet FirstOnTeeTees()
        {
            return RoundTeesNow.ChosenBy(turns != null ? turns.FirstOnNextTee() : ActivePlayer);
        }

        void HandlePlayerActivating(int player)
        {
            // The maximum score follows whoever is now to play, and the ball is
            // placed on their tees.
            if (hole != null)
            {
                hole.MaxScore = MaxScoreFor(player);
                hole.AutoPutt = AutoPuttFor(player);
            }
            if (_built == null) return;
            PlaceTee(RoundTeesNow.OnThisHole(player));
        }

        void HandleShotStarted(Shot shot, ShotResult result)
        {
            if (hole != null && hole.Strokes == 0 && !hole.IsHoledOut)
                RoundTeesNow.TeeOff(ActivePlayer, _placedTees);
        }

        /// <summary>
        /// The hole started over: the tees it was teed off from are forgotten.
        /// </summary>
        void HandleHoleRestarted()
        {
            RoundTeesNow.NewHole();
            // A single-play hole has no turns to do it; its one player plays the
            // hole afresh on the tees they are playing by now.
            if (turns == null && _built != null && hole != null)
            {
                hole.MaxScore = MaxScoreFor(0);
                hole.AutoPutt = AutoPuttFor(0);
                PlaceTee(RoundTeesNow.OnThisHole(0));
                hole.ResumeState(hole.CaptureState());
            }
        }

        /// <summary>Puts the tee and its aim point on the ground for the given tees.</summary>
        void PlaceTee(TeeSet tees)
        {
            _placedTees = tees;
            if (tee != null)
                tee.position = RuntimeHoleBuilder.OnTerrain(_built.Terrain, _built.Layout.TeePosition(tees), 0f);
            if (teeAimPoint != null)
                teeAimPoint.position = RuntimeHoleBuilder.OnTerrain(_built.Terrain, _built.Layout.AimPointFrom(tees), 0f);
        }

        void OnDestroy()
        {
            // Nobody's course, once the scene is gone — unless another instance
            // has already taken its place.
            if (s_inPlayBy == GetInstanceID())
            {
                CourseInPlay = null;
                s_inPlayBy = 0;
            }
            DropPlan();

            // The current hole is disposed here; BuildHole disposes only the one it replaces.
            if (_built != null) _built.Dispose();
            if (controller != null && controller.App != null)
                controller.App.PlaceAltitudeMeters = null;

            // What was surveyed around each hole, so the next build measures a clean scene.
            SurveySurroundings.Forget();
            SurveyBuildings.Forget();

            RuntimeHoleBuilder.Forget();
        }

        /// <summary>Runs the round: the runners, the planning ahead and the move
        /// to the next hole.</summary>
        void Update()
        {
            // The course could not be built in Awake: leave for somewhere that stands.
            if (_couldNotStart != null)
            {
                LeaveUnbuilt();
                return;
            }

            // Highlights are read back before anything else: they bring their own
            // runner, and must not share the round's keys or its waiting.
            if (Reel != null && HighlightReel.IsPlaying) { Reel.Tick(); return; }

            // Planning runs before the runners return, so drills and watches still plan ahead.
            PlanNextWhenQuiet();

            if (Drill != null) { Drill.Tick(); return; }
            if (Watcher != null) { Watcher.Tick(); return; }
            if (ShortGame != null) { ShortGame.Tick(); return; }

            bool goes_on = !GameInput.HotkeysBlocked
                && !ScreenCurtain.TroubleShowing
                && GoesOn(GameControls.Pressed(GameAction.Confirm),
                          GameControls.Pressed(GameAction.NextHole),
                          GameControls.Pressed(GameAction.GoOn),
                          HoleOutMoment.Busy);

            // The player asked to have another go at the hole just finished: it comes
            // back into play.
            if (WaitingToAdvance && !_advancing && _againRequested)
            {
                _againRequested = false;
                _advanceRequested = false;
                Advance(HoleIndex, true);
                return;
            }

            // Otherwise the player presses to carry on once they have read the hole's end.
            if (WaitingToAdvance && !_advancing
                && (goes_on || _advanceRequested))
            {
                // Marks this frame's keys as used so other handlers do not act on the same press.
                if (goes_on) GameInput.KeysTakenAtFrame = Time.frameCount;
                _advanceRequested = false;
                // A setting's own hold may intervene. "" holds with nothing to say.
                string hold = AdvanceHold != null ? AdvanceHold(IsLastHole) : null;
                // Null lets the round go on; an empty string holds it without a message, and any
                // other text holds it and is shown.
                if (hold == null)
                {
                    Advance();
                    return;
                }
                if (hold.Length > 0)
                    FindFirstObjectByType<HudToast>()?.Show(hold, null, 3.0f);
            }
        }

        /// <summary>A press the finished hole can take as a wish to play on:
        /// Confirm or the dedicated next-hole key — but not while the hole-out
        /// moment is busy and the same press is its go-on.</summary>
        public static bool GoesOn(bool confirm, bool nextHole, bool goOn, bool momentBusy)
        {
            // Example: during a busy hole-out moment, a Confirm that is also its go-on press gives
            // false, so one press does not both close the moment and move on.
            return (confirm || nextHole) && !(momentBusy && goOn);
        }

        /// <summary>
        /// Lets the round go on, for pressings this class cannot see.
        /// </summary>
        public void RequestAdvance() { if (WaitingToAdvance) _advanceRequested = true; }

        /// <summary>
        /// Asks to have the hole just finished again. Practice rounds only.
        /// </summary>
        public void RequestPlayAgain()
        {
            if (WaitingToAdvance && Holes.IsPractice) _againRequested = true;
        }

        /// <summary>
        /// Brings the finished hole of a practice round back into play. False when
        /// that is not possible now.
        /// </summary>
        internal bool ReopenForPractice()
        {
            if (!Holes.IsPractice || !WaitingToAdvance || _advancing
                || _againRequested || _advanceRequested) return false;
            ReopenHole();
            return true;
        }

        /// <summary>True while the round is moving on, or the player has asked
        /// to.</summary>
        internal bool MovingOn { get { return _advancing || (WaitingToAdvance && (_againRequested || _advanceRequested)); } }

        void HandleHoleState()
        {
            if (Drill != null) return;   // A drill station has no card and no next hole
            if (Watcher != null) return; // Nor a seat in a round already played
            if (ShortGame != null) return; // A short game has none either
            // With turns, the card is filled in HandleEveryoneHoledOut, so this handler records
            // only a single player.
            if (turns != null) return;   // Everyone's state comes from HandleEveryoneHoledOut
            // WaitingToAdvance stops a second state change from recording the hole twice.
            if (hole == null || !hole.IsHoledOut || WaitingToAdvance) return;
            Card.Record(0, HoleIndex, hole.Strokes, RoundTeesNow.OnThisHole(0));
            Card.RecordEnding(0, HoleIndex, hole.Ending);
            Card.RecordAutoPutts(0, HoleIndex, hole.AutoPutts);
            Card.RecordFairwayDrops(0, HoleIndex, hole.FairwayDrops);
            WaitingToAdvance = true;
            HoleCompleted?.Invoke();
        }

        /// <summary>
        /// Raised when the finished hole comes back into play: every card's strokes
        /// for it have been taken out.
        /// </summary>
        public event Action HoleReopened;

        void ReopenHole()
        {
            if (!WaitingToAdvance) return;
            WaitingToAdvance = false;
            _advanceRequested = false;
            _againRequested = false;
            for (int player = 0; player < Card.PlayerCount; player++)
                Card.Record(player, HoleIndex, 0);
            HoleReopened?.Invoke();
        }


        void HandleEveryoneHoledOut()
        {
            if (WaitingToAdvance || Drill != null || Watcher != null
                || ShortGame != null) return;
            for (int player = 0; player < turns.PlayerCount; player++)
            {
                PlayerHoleState state = turns.StateOf(player);
                // Each card is worked off the tees the player played from.
                Card.Record(player, HoleIndex, state.Strokes, RoundTeesNow.OnThisHole(player));
                Card.RecordShotsUsed(player, HoleIndex, turns.ShotsUsedOnThisHole(player));
                Card.RecordEnding(player, HoleIndex, state.Ending);
                Card.RecordAutoPutts(player, HoleIndex, state.AutoPutts);
                Card.RecordFairwayDrops(player, HoleIndex, state.FairwayDrops);
            }
            WaitingToAdvance = true;
            HoleCompleted?.Invoke();
        }

        /// <summary>
        /// Moves on: on a practice round to the hole after this one as a new round;
        /// otherwise to the round's next hole, or after the last one to the first
        /// hole of a new round.
        /// </summary>
        void Advance()
        {
            int next;
            bool this_begins_a_new_round;

            if (Holes.IsPractice)
            {
                RoundHoles others = Holes.OneAfter();
                Advance(others.First, true, others);
                return;
            }

            // After the last hole the round starts over from its first hole as a new round.
            this_begins_a_new_round = IsLastHole;
            next = this_begins_a_new_round ? Holes.First : Holes.Next(HoleIndex);
            Advance(next, this_begins_a_new_round);
        }

        void Advance(int next, bool start_new_round, RoundHoles? holes = null)
        {
            // A trouble board still up is not the next hole's to show.
            ScreenCurtain.HideTrouble();
            // The tees the next hole is shown from.
            TeeSet on_the_tees = RoundTeesNow.ChosenBy(turns != null
                ? turns.FirstOnNextTee() : ActivePlayer);
            // What the next hole is — its par and yardage.
            string hole_detail = next < Course.holes.Count
                ? ScreenCurtain.HoleDetail(
                      Course.holes[next].par,
                      Yardage.Of(next, on_the_tees),
                      Units)
                : string.Empty;
            // The course is looked at through a closed curtain until the next hole
            // is ready. Open again once it is built.
            if (Application.isPlaying && isActiveAndEnabled
                && ScreenCurtain.Close(Course.name,
                       "HOLE " + (next + 1), hole_detail,
                       false))
            {
                _advancing = true;
                StartCoroutine(AdvanceBehindTheCurtain(next, start_new_round, holes));
                return;
            }
            // Headless or disabled — nothing is on to look at anything anyway.
            if (!AdvanceTo(next, start_new_round, holes))
                ShowTrouble(next, start_new_round);
        }

        /// <summary>
        /// Waits while the curtain is closed, holds it shut a moment, and only
        /// then builds the hole — waiting for a plan being made for it, but
        /// never longer than <see cref="PlanWaitSeconds"/>.
        /// </summary>
        IEnumerator AdvanceBehindTheCurtain(int next, bool new_round, RoundHoles? holes)
        {
            bool built = false;
            try
            {
                PlanAhead(next, false, "behind the curtain");
                // Lets the curtain finish closing before the build stalls the frame.
                yield return new WaitForSecondsRealtime(0.3f);
                // A plan still being made is waited out — but only for a while;
                // past that the hole is built on the spot.
                float give_up_at = Time.realtimeSinceStartup + PlanWaitSeconds;
                // Waits for the plan only up to PlanWaitSeconds; after that TakePlan still blocks
                // on it.
                while (_plan != null && !_plan.IsCompleted
                    && Time.realtimeSinceStartup < give_up_at)
                {
                    ScreenCurtain.KeepClosed();
                    yield return null;
                }
                ScreenCurtain.KeepClosed();

                int builds_before = _builds;
                try { AdvanceTo(next, new_round, holes); }
                catch (Exception e) { Debug.LogException(e, this); }
                // Success is judged by the build counter, because AdvanceTo may have thrown and
                // been logged.
                built = _builds != builds_before;

                // Cleared before the settling frames so input handlers see the round as no longer
                // moving on.
                _advancing = false;

                // A built hole is given three frames to settle before the curtain opens.
                for (int frame = 0; built && frame < 3; frame++) yield return null;
            }
            finally
            {
                _advancing = false;
                ScreenCurtain.Open();
            }
            // The trouble board is shown after the curtain opens, outside the finally, so it is
            // not hidden behind it.
            if (!built) ShowTrouble(next, new_round);
        }

        /// <summary>Builds the next hole and, once it stands, clears the waiting and —
        /// for a new round — starts a new card with new pins under the settings as
        /// they stand now. False when the hole will not build.</summary>
        bool AdvanceTo(int next, bool start_new_round, RoundHoles? holes = null)
        {
            // New pins are made before the build so the hole is cut on the new round's pins, not
            // the old card's.
            RoundPins new_pins = start_new_round ? new RoundPins() : null;
            // This runs only after the build has succeeded, so a failed build leaves the old card
            // and the waiting state as they were.
            return BuildHole(next, true, true, () =>
            {
                WaitingToAdvance = false;
                _advanceRequested = false;
                _againRequested = false;
                if (start_new_round)
                {
                    Continued = null;
                    // A new round may play other holes than the last one did.
                    if (holes.HasValue)
                    {
                        Holes = holes.Value;
                        RememberPracticeHole();
                    }

                    Format = controller?.App?.Settings?.roundFormat ?? default;
                    // The new card is made after Format is set, so team sides and handicaps follow
                    // the new format.
                    Card = new Scorecard(Course, PlayerCount, Holes);
                    Card.Pins = new_pins;
                    // The next round is scored under what the settings say now,
                    // with the house rules as they stand now.
                    Scoring = ScoringOf(controller?.App?.Settings?.scoring ?? default);
                    _handicapsPlayedOff = null;
                    TakeHouseRules(null);
                    ScoreCard();
                }
            }, null, new_pins);
        }

        /// <summary>Writes the practice hole about to be played to the recent
        /// courses list.</summary>
        void RememberPracticeHole()
        {
            if (!Holes.IsPractice || Course == null || Drill != null || Watcher != null
                || !Application.isPlaying) return;
            try { RecentCourses.Record(CourseLibraryFiles.RecentPath, Course.name, Holes, System.DateTime.UtcNow); }
            catch (Exception problem)
            {
                GolfLog.Warn("Courses", "The hole played for practice could not be written down: " + problem.Message);
            }
        }

        /// <summary>
        /// Puts another hole of the course on the ground, without a flyover.
        /// </summary>
        public void PlayStation(int hole)
        {
            if (Course == null || Course.holes.Count == 0) return;
            int which = Mathf.Clamp(hole, 0, Course.holes.Count - 1);
            if (!BuildHole(which, true, false)) ShowTroubleInPlace(which);
        }

        /// <summary>
        /// Puts one hole of the watched round on the ground, without a flyover.
        /// </summary>
        internal void WatchHole(int hole)
        {
            if (Course == null || Course.holes.Count == 0) return;
            int which = Mathf.Clamp(hole, 0, Course.holes.Count - 1);
            if (!BuildHole(which, true, false)) ShowTroubleInPlace(which);
        }

        /// <summary>
        /// Puts one hole of the <see cref="Reel"/>'s previous round on the ground to film
        /// it, without a restart. True when the hole went down.
        /// </summary>
        internal bool BuildForHighlights(int hole)
        {
            return Course != null && hole >= 0 && hole < Course.holes.Count
                && BuildHole(hole, false, false);
        }

        /// <summary>
        /// Asks for <paramref name="hole"/> of this course to be planned ahead, for
        /// the hole the highlights' runner is about to film.
        /// </summary>
        internal void PlanForHighlights(int hole, bool quiet)
        {
            PlanAhead(hole, quiet, "for the highlights");
        }

        /// <summary>True while no plan is still being made — the highlights' runner
        /// waits on this before building a hole.</summary>
        internal bool HighlightPlanReady { get { return _plan == null || _plan.IsCompleted; } }

        /// <summary>Ends a running flyover.</summary>
        internal void SkipFlyover()
        {
            if (flyover != null) flyover.Skip();
        }

        /// <summary>
        /// Plans (or takes the plan made ahead for) hole <paramref name="index"/>,
        /// cuts its pin, builds it on the ground and puts the tee, the pin and the
        /// listeners on it. False when the hole will not build.
        /// </summary>
        bool BuildHole(int index, bool restart, bool withFlyover = true,
            Action beforeTakingOver = null, CourseSpec from = null, RoundPins pinsFor = null)
        {
            if (kit == null || !kit.IsComplete)
            {
                Debug.LogError("[LannoRex:Course] The course kit is missing or incomplete. Run "
                    + "Tools > LannoRex > Course > Build Course Kit and rebuild the course scene.", this);
                return false;
            }

            // A flyover still running over the old hole is taken off it.
            if (flyover != null && flyover.IsPlaying) flyover.Skip();
            GroundLook.Follow(controller != null && controller.App != null
                ? controller.App.Settings : null);

            // How long each step of this build takes, for the log.
            HolePlanTimer timer = new HolePlanTimer();

            DistanceUnit units = Units;
            TeeSet first = FirstOnTeeTees();

            CourseSpec course = from ?? Course;

            // A plan made ahead for this very hole is taken; otherwise the hole is
            // planned now.
            HolePlan plan; string planned_when = null; BuiltHole built;
            try
            {
                // A fallback course never takes the round's plan, which was stamped for another
                // course.
                plan = from == null ? TakePlan(index, timer, out planned_when) : null;
                if (plan == null)
                {
                    plan = HolePlanner.Plan(course, index, HolePlanKit.Of(kit));
                    timer.Step("plan", -1);
                }

                // A check can ask for one hole to fail, to see the way out work.
                // Debug builds only.
                if (index == HoleThatFailsForChecks && from == null && Debug.isDebugBuild)
                    throw new InvalidOperationException("Hole " + (index + 1) + " was set to fail for a check.");

                // The pin is cut on the planned layout.
                IHoleLayout layout = plan.Layout;
                int hole_number = index;
                LannoRexSettings cut_settings = controller != null && controller.App != null
                    ? controller.App.Settings : null;
                bool on_a_drill = Drill != null || CourseDrill.IsSelected;
                WatchedRound watched = Watcher != null ? Watcher.Round : RoundWatch.Selected;
                // A fallback course is cut without the round's pins.
                RoundPins last_pins = from != null ? null : pinsFor ?? Card?.Pins;
                HolePins.Cut(layout, hole_number, cut_settings, on_a_drill, watched,
                    last_pins, !restart, transform.position);
                // The short game puts its own pin.
                if (ShortGame != null && from == null)
                {
                    Vector2? target = ShortGame.PinFor(plan.Layout, transform.position);
                    if (target != null) plan.Layout.CutAt(target.Value, plan.Layout.CutWith);
                }

                built = RuntimeHoleBuilder.Build(plan, kit, index + 1, units, first, transform, timer);
            }
            catch (Exception x)
            {
                // An aggregate exception reads as its inner message.
                Exception inner = x is AggregateException
                    && ((AggregateException)x).InnerException != null
                        ? ((AggregateException)x).Flatten().InnerException : x;
                string course_name = course != null ? course.name : "the course";
                LastBuildFailure = course_name + ", hole " + (index + 1) + ": " + inner.Message;
                Debug.LogException(inner, this);
                GolfLog.Error("Course", "Hole " + (index + 1) + " of " + course_name + " could not be built: " + inner.Message);
                return false;
            }

            // The hole is about to cover whatever is on display now: the caller
            // gets its say before that.
            if (beforeTakingOver != null)
                beforeTakingOver();

            if (_built != null) _built.Dispose();
            _built = built;
            _builds++;
            HoleIndex = index;
            // The tees teed off from belong to the old hole, so they are forgotten for the new
            // one.
            RoundTeesNow.NewHole();
            _tees = first;
            IHoleLayout cut = _built.Layout;

            _placedTees = first;
            if (this.tee != null) this.tee.position = _built.Tee;
            if (this.pin != null) this.pin.position = _built.Pin;
            if (teeAimPoint != null) teeAimPoint.position = _built.TeeAimPoint;
            // A surveyed hole's altitude is given to the environment, so the air
            // is worked out for it; a synthetic course has none.
            if (controller != null && controller.App != null)
            {
                SurveyedHoleLayout surveyed = cut as SurveyedHoleLayout;
                controller.App.PlaceAltitudeMeters = surveyed?.AltitudeMeters;
                if (surveyed != null)
                    GolfLog.Info("Course", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Hole {0} lies at {1:F0} m; the air is worked out for {2:F0} m (density {3:F3} kg/m3).",
                        index + 1, surveyed.AltitudeMeters, controller.App.AltitudeInEffect,
                        controller.App.Environment.Atmosphere.Density));
            }

            if (hole != null)
            {
                // Reading Ground on its own lets the timer measure its cost apart from Configure.
                _ = _built.Course.Ground;
                timer.Step("ball ground", -1);
                hole.Configure(_built.Course, index + 1, cut.Par, restart);
            }
            timer.Step("hole", -1);
            // Listener failures are logged but do not fail the build, which has already replaced
            // the hole.
            try
            {
                // The flagstick leans into the wind.
                if (wind != null) wind.SetFlags(_built.Flagstick != null
                    ? new Transform[] { _built.Flagstick } : new Transform[0]);
                // The last hole's markings are taken off.
                if (marks != null) marks.Clear();
                // The map is told about the new hole once it is built.
                if (map != null)
                {
                    map.SetCourse(_built.Course);
                    map.Configure(_built.Tee, _built.Pin,
                        Drill != null ? CourseDrillRunner.HoleName(index)
                        : ShortGame != null ? ShortGame.HoleName(index)
                        : "HOLE " + (index + 1), 0);
                }

                HoleBuilt?.Invoke();
            }
            catch (Exception e) { Debug.LogException(e, this); }
            timer.Step("listeners", -1);

            if (restart && withFlyover && flyover != null)
                flyover.Play();

            LogBuild(index, plan, planned_when, timer);
            // The next hole is planned a while after this one went down.
            _planNextAt = Time.unscaledTime + PlanNextAfterSeconds;
            return true;
        }

        /// <summary>Tells the log how the hole was built — the build's steps, and
        /// what its plan cost apart.</summary>
        static void LogBuild(int index, HolePlan plan, string planned, HolePlanTimer timer)
        {
            GolfLog.Info("Course", string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Hole {0} built in {1} ms, planned {2} (plan {3} ms: {4}). Build: {5}.",
                index + 1,
                HolePlanTimer.Milliseconds(timer.ElapsedMilliseconds),
                planned != null ? planned : "on the spot",
                HolePlanTimer.Milliseconds(plan.Milliseconds), plan.Timer.Describe(),
                timer.Describe()));
        }

        /// <summary>
        /// Starts the next hole's planning once the scene is quiet: a while after
        /// the hole went down (or once it is finished), with no drill, no move on,
        /// no flyover running and no ball moving.
        /// </summary>
        void PlanNextWhenQuiet()
        {
            // The plan waits until PlanNextAfterSeconds have passed since the build, but a
            // finished hole starts it at once; either way only one plan runs at a time, so a
            // pending one blocks this.
            if (_plan != null || _planNextAt > Time.unscaledTime && !WaitingToAdvance) return;
            if (Drill != null || _advancing
                || (flyover != null && flyover.IsPlaying)
                || (controller != null && controller.IsBallMoving)) return;
            // Pushed to the end of time so the quiet check starts planning only once per hole; the
            // next build sets it again.
            _planNextAt = float.MaxValue;
            int next = NextHoleToPlan();
            if (next >= 0)
                PlanAhead(next, true, "while hole " + (HoleIndex + 1) + " was played");
        }

        /// <summary>Which hole the round asks for next, or -1 for none — on a
        /// practice round the one after this; on a round the next hole, or the
        /// first after the last; on a watch the next watched hole with shots.</summary>
        int NextHoleToPlan()
        {
            if (Course == null || Course.holes.Count == 0 || _built == null) return -1;
            // A practice round plans its next hole as a separate one-hole round.
            if (Watcher == null && Holes.IsPractice) return Holes.OneAfter().First;
            if (Watcher == null) return IsLastHole ? Holes.First : Holes.Next(HoleIndex);
            WatchedRound round = Watcher.Round;
            WatchedHole on_hole = Watcher.Hole;
            int now = -1;
            for (int i = 0; on_hole != null && i < round.Holes.Count; i++)
                if (round.Holes[i] == on_hole) now = i;
            int next = now >= 0 ? round.NextHoleWithShots(now + 1) : -1;
            return next < 0 ? -1 : round.Holes[next].Index;
        }

        /// <summary>
        /// Starts planning hole <paramref name="index"/> of this course in the
        /// background, unless it is already being planned. A plan that cannot
        /// even be started is kept as a failed one, so the build plans on the spot.
        /// </summary>
        void PlanAhead(int index, bool quiet, string when)
        {
            if (!Application.isPlaying || Course == null || index < 0 || index >= Course.holes.Count) return;
            HolePlanStamp stamp = HolePlanStamp.Of(Course, index);
            // Already being planned for this very hole: let it run.
            if (_plan != null && !_plan.IsFaulted && !_plan.IsCanceled && stamp.Matches(_planStamp)) return;
            DropPlan();
            _planStamp = stamp;
            _planCancel = new System.Threading.CancellationTokenSource();
            _planMadeWhen = when;
            try
            {
                _plan = HolePlanner.PlanInBackground(stamp, HolePlanKit.Of(kit), quiet, _planCancel.Token);
            }
            catch (Exception problem)
            {
                // A plan that throws while starting is stored as a faulted task, so TakePlan
                // treats it as a miss rather than the build throwing.
                _plan = Task.FromException<HolePlan>(problem);
            }
        }

        /// <summary>The first hole of a new scene's course, planned while the scene
        /// changes. Not for a drill or the practice ground, and not when no course
        /// was chosen since the last one; a plan already made for the same choice
        /// and first hole is kept.
        /// </summary>
        internal static void PlanFirstHoleAhead()
        {
            var ahead = s_ahead;
            s_ahead = null;
            // Planning during the load happens only when a course was chosen since the last one;
            // otherwise any earlier plan is cancelled.
            if (!Application.isPlaying || !s_chosenSinceLastCourse
                || CourseDrill.IsSelected || ShortGameSession.OnPracticeGround) { if (ahead != null) ahead.Cancel.Cancel(); return; }
            try
            {
                var chosen = Selected;
                // A plan already made for this choice and its first hole stands.
                if (ahead != null && ahead.Chosen == chosen && !ahead.Plan.IsFaulted
                    && !ahead.Plan.IsCanceled
                    && ahead.Stamp.Index == FirstHoleOf(ahead.Course, Continuing,
                           RoundWatch.Selected, SelectedHoles))
                { s_ahead = ahead; return; }
                if (ahead != null) ahead.Cancel.Cancel();
                var course = (chosen ?? DefaultCourse()).Clone();
                course.Sanitize();
                if (course.holes.Count == 0) return;
                int first = FirstHoleOf(course, Continuing, RoundWatch.Selected, SelectedHoles);
                if (first < 0 || first >= course.holes.Count) return;
                s_ahead = PlanFirst(chosen, course, first, quiet: false);
            }
            catch (Exception problem)
            {
                GolfLog.Warn("Course", "The first hole could not be planned while its scene loaded ("
                    + problem.Message + ").");
            }
        }

        /// <summary>The first hole of a course, planned where the player chose it —
        /// before the screen they play the round on is reached. Any plan already
        /// going on gives way.</summary>
        public static void PlanFirstHoleEarly(CourseSpec chosen)
        {
            PlanFirstHoleEarly(chosen, null);
        }

        /// <summary>As <see cref="PlanFirstHoleEarly(CourseSpec)"/>, for a round
        /// that plays only <paramref name="holes"/>.</summary>
        public static void PlanFirstHoleEarly(CourseSpec chosen, RoundHoles? holes)
        {
            var ahead = s_ahead;
            // When the same choice and first hole are already being planned, nothing is done, so
            // no plan is thrown away and started again.
            if (Application.isPlaying && chosen != null && ahead != null
                && ahead.Chosen == chosen && !ahead.Plan.IsFaulted && !ahead.Plan.IsCanceled
                && ahead.Stamp.Index == HolesOf(ahead.Course, holes, null).First)
            { return; }        // The one being asked for is already on its way
            DropFirstHoleAhead();
            if (!Application.isPlaying || chosen == null) return;
            try
            {
                var course = chosen.Clone();
                course.Sanitize();
                if (course.holes.Count > 0)
                    s_ahead = PlanFirst(chosen, course, HolesOf(course, holes, null).First, quiet: true);
            }
            catch (Exception problem)
            {
                GolfLog.Warn("Course", "The first hole could not be planned when the course was chosen ("
                    + problem.Message + ").");
            }
        }

        /// <summary>Plans <paramref name="course"/>'s <paramref name="first"/> hole in
        /// the background and remembers it for the scene that is about to open.</summary>
        static FirstHoleAhead PlanFirst(CourseSpec chosen, CourseSpec course, int first, bool quiet)
        {
            var ahead = new FirstHoleAhead
            {
                Chosen = chosen, Course = course,
                Stamp = HolePlanStamp.Of(course, first),
                Cancel = new System.Threading.CancellationTokenSource(),
                When = quiet ? "when the course was chosen" : "while the scene loaded"
            };
            // The last kit is used because no scene kit exists yet at this point.
            ahead.Plan = HolePlanner.PlanInBackground(ahead.Stamp, HolePlanKit.Last,
                quiet, ahead.Cancel.Token);
            return ahead;
        }

        /// <summary>Throws away the first hole planned for a course that is not being
        /// chosen after all — or for one being chosen again.</summary>
        internal static void DropFirstHoleAhead()
        {
            if (s_ahead != null) s_ahead.Cancel.Cancel();
            s_ahead = null;
        }

        /// <summary>
        /// The round's plan for a hole, if one is being made for exactly it — and
        /// waits for it if it is still going. Null when there is none, it failed,
        /// or the course changed since; the round then builds it itself.
        /// </summary>
        /// <remarks>
        /// Checked by what the plan was of, not by trusting it was started for the
        /// hole now up; a plan of a different hole is dropped
        /// (<see cref="PlanAhead"/>).
        /// </remarks>
        HolePlan TakePlan(int index, HolePlanTimer timer, out string planned)
        {
            planned = null;
            Task<HolePlan> plan = _plan;
            HolePlanStamp stamp = _planStamp;
            string stamped = _planMadeWhen;
            // A plan for another hole or another course object is abandoned, not kept, so the
            // build that follows plans on the spot.
            if (plan == null || stamp == null || stamp.Index != index || stamp.Course != Course)
            {
                DropPlan();
                return null;
            }
            // The fields are cleared before waiting, so the plan is taken only once even if the
            // wait throws.
            _plan = null;
            _planStamp = null;
            _planCancel = null;
            _planMadeWhen = null;

            if (!plan.IsCompleted)
            {
                // This blocks the main thread until the background plan ends;
                // AdvanceBehindTheCurtain waits up to PlanWaitSeconds first so this wait is
                // usually short.
                try { plan.Wait(); }
                catch (AggregateException) { } // Read off the state below, as a miss
                timer.Step("waiting for the plan", -1);
            }
            // A faulted or cancelled plan returns null, and the caller plans the hole again
            // itself.
            if (plan.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
            {
                if (plan.IsFaulted && plan.Exception != null)
                    GolfLog.Warn("Course", "Hole " + (index + 1) + " could not be planned ahead ("
                        + plan.Exception.Flatten().InnerException.Message + "), so it is planned now.");
                return null;
            }
            // The stamp is checked after the plan finishes, because the course may have been
            // edited while it ran.
            if (!stamp.IsCurrent)
            {
                GolfLog.Info("Course", "The course changed after hole " + (index + 1)
                    + " was planned ahead, so it is planned again.");
                return null;
            }
            planned = stamped;
            return plan.Result;
        }

        /// <summary>Abandons whatever is being planned ahead.</summary>
        void DropPlan()
        {
            if (_planCancel != null) _planCancel.Cancel();
            _plan = null;
            _planStamp = null;
            _planCancel = null;
            _planMadeWhen = null;
        }

        /// <summary>
        /// The hole play begins on: on a watch the first watched hole with shots;
        /// with a round brought back that still fits the course, where its cursor
        /// was left; otherwise the first of the round's holes.
        /// </summary>
        public static int FirstHoleOf(CourseSpec course, SavedRound continuing,
            WatchedRound watched)
        {
            return FirstHoleOf(course, continuing, watched, null);
        }

        /// <summary>Which holes a round plays: a round in hand's own, a match's
        /// choice, else the course's whole list.</summary>
        public static RoundHoles HolesOf(CourseSpec course,
            RoundHoles? chosen, SavedRound continuing)
        {
            int holes_on_course = course != null && course.holes != null ? course.holes.Count : 0;
            // A round in hand plays the holes it began with.
            if (continuing != null && continuing.IsSound && continuing.IsOn(course))
                return continuing.Range;
            if (chosen == null) return RoundHoles.All(holes_on_course);
            return chosen.Value.On(holes_on_course);
        }

        /// <summary>As <see cref="FirstHoleOf(CourseSpec, SavedRound, WatchedRound)"/>,
        /// for a round a match asked to play only some holes; the range of them is
        /// <see cref="HolesOf"/>.</summary>
        public static int FirstHoleOf(CourseSpec course, SavedRound continuing,
            WatchedRound watched, RoundHoles? chosen)
        {
            if (watched != null)
            {
                int s_hole = watched.NextHoleWithShots(0);
                // A watch with no shots starts on hole 0.
                return s_hole < 0 ? 0 : watched.Holes[s_hole].Index;
            }
            // A round in hand plays from its cursor.
            if (continuing != null && continuing.IsSound && continuing.IsOn(course))
                return continuing.nextHole - 1;
            // Otherwise the first of the round's holes.
            return HolesOf(course, chosen, null).First;
        }

        /// <summary>The curtain for a hole that would not build: the reason, and a
        /// way forward — past the hole, or, on the last one, to finish the round.</summary>
        void ShowTrouble(int failed, bool new_round)
        {
            string reason = "Hole " + (failed + 1) + " could not be built."
                + (new_round || !RoundIsKept ? string.Empty : " Your round is saved.");
            if (Holes.IsPractice && Course != null)
            {
                // Past the hole on a practice round, to the one after it.
                RoundHoles after = RoundHoles.One(failed, Course.holes.Count).OneAfter();
                ScreenCurtain.ShowTrouble("HOLE " + (failed + 1), reason, "SKIP HOLE",
                    () => SkipToPractice(after), MenuLabel, OpenMenu);
                return;
            }
            bool last = Holes.IsLast(failed);
            ScreenCurtain.ShowTrouble("HOLE " + (failed + 1), reason,
                last ? "FINISH ROUND" : "SKIP HOLE",
                last ? (Action)FinishRound : () => SkipTo(failed + 1, new_round),
                MenuLabel, OpenMenu);
        }

        /// <summary>The curtain for a hole rebuilt in place that would not build:
        /// there is no next one to offer — only the way out.</summary>
        void ShowTroubleInPlace(int failed)
        {
            string name = Drill != null ? CourseDrillRunner.HoleName(failed)
                : ShortGame != null ? ShortGame.HoleName(failed) : "HOLE " + (failed + 1);
            string reason = Drill != null
                ? "This station could not be built."
                : ShortGame != null
                    ? "This green could not be built again."
                    : "Hole " + (failed + 1) + " could not be built.";
            ScreenCurtain.ShowTrouble(name, reason, MenuLabel, OpenMenu);
        }

        void SkipTo(int next, bool new_round)
        {
            if (!WaitingToAdvance || _advancing || Course == null) return;
            // A skip outside the round's holes does nothing, which leaves the trouble board as the
            // only way out.
            if (Holes.Contains(next)) Advance(next, new_round);
        }

        /// <summary>
        /// The same skip on a practice round: it carries on as a new practice round
        /// on the given holes.
        /// </summary>
        void SkipToPractice(RoundHoles holes)
        {
            if (!WaitingToAdvance || _advancing || Course == null) return;
            if (!holes.IsPractice) return;
            Advance(holes.First, true, holes: holes);
        }

        void FinishRound()
        {
            if (!WaitingToAdvance || _advancing) return;   // No next hole while one is being built
            Advance(Holes.First, true);                       // The round winds down as it would have done
        }

        /// <summary>A round of the player's own that is kept: not a drill, a watch,
        /// a tournament round, a tour entry or a practice round.</summary>
        bool RoundIsKept
        {
            get
            {
                return Drill == null && Watcher == null && string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId)
                    && !TourWeekEntry.IsEntering
                    && !Holes.IsPractice;
            }
        }
    }
}
