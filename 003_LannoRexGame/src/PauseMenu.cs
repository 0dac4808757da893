using System;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The menu. It builds every screen it is made of, opens and closes its
    /// overlay, and hands the menu and back keys to whichever screen is up.
    /// Its own state is whether it is bound and open, and the one pending
    /// open request.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class PauseMenu : MonoBehaviour
    {
        // ----- UI -----

        private const string HiddenClass = "menu-overlay--hidden";
        private const int FadeMilliseconds = 190;

        // The scene behind the HOME page (LandingHost, MenuDestinations).
        private const string ShowcaseSceneName = "Showcase";

        [SerializeField] private LannoRexApp app;
        // Optional: enables "Restart hole".
        [SerializeField, Tooltip("Optional: enables 'Restart hole'.")] private HoleController hole;
        // Optional: the course screen. With it, PLAY A COURSE opens the list of
        // courses and the designer; without it, it loads the course scene.
        [SerializeField, Tooltip("Optional: the course screen. With it PLAY A COURSE opens the list of courses and the designer; without it, it loads the course scene.")] private CourseMenu courseMenu;
        [SerializeField] private string rangeSceneName = "DrivingRange";
        [SerializeField] private string courseSceneName = "Course";
        // Optional: what the weather is doing right now (the note under the
        // choices says whether live weather arrived).
        [SerializeField, Tooltip("Optional: what the weather is doing right now (the note under the choices says whether live weather arrived).")] private ConditionsController conditions;
        // Optional (the range): the skills games.
        [SerializeField, Tooltip("Optional (the range): the skills games.")] private SkillsChallenge skills;
        // Optional: the statistics screen.
        [SerializeField, Tooltip("Optional: the statistics screen.")] private StatsScreen statsScreen;
        // Optional (a hole): takes the last shot back.
        [SerializeField, Tooltip("Optional (a hole): takes the last shot back.")] private PlayerTurns turns;

        // The screens the menu is made of, each one the only thing that clears
        // its page and draws it: the state they share — the document, the
        // fields, the current page — is held by the context.
        // Every other part reaches a screen through the context, or through
        // _destinations to go where one lives.
        private PauseMenuContext _context;
        private HomeRail _rail; private LandingHost _landing;
        private ProfileStrip _strip; private RoundItems _round;
        private ContinueRoundItem _continue;
        private SettingsScreen _settings; private PlayersScreen _players;
        private ConditionsScreen _conditionsScreen; private HelpScreen _help;
        private WelcomeScreen _welcome; private ControlsScreen _controls;
        private SkillsScreen _skillsScreen; private ShortGameScreen _shortGame;
        private AccountScreen _account; private AccountSignIn _signIn;
        private SessionGate _gate; private LicenseGate _license;
        private LeaderboardsScreen _leaderboards; private RoundHistoryScreen _rounds;
        private TourWeekScreen _tour; private AwardsScreen _awards;
        private FriendsScreen _friends; private MatchesScreen _matches;
        private LobbyScreen _lobby;
        private MenuDestinations _destinations;

        // The drill pieces — each one the only thing that clears its own card
        // and draws it.
        private DrillHudPanel _drillHud;
        private WatchHudPanel _watchHud;
        private DrillResultsPanel _drillResults;

        private VisualElement _overlay;
        private VisualElement _main;
        private Label _subtitle;
        private bool _open;
        private bool _bound;

        // Re-enter the menu once the next scene's menu is enabled, rather than
        // leaving play running. Static, like HomePending: survives the scene swap.
        private static bool _activityMenuPending;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetNavigation()
        {
            // Runs at startup before any scene loads, so static state left over from an earlier
            // play session in the editor does not carry into the next one; the game starts on HOME
            // with no menu pending.
            HomePending = true; _activityMenuPending = false;
        }
        /// <summary>
        /// Leaving HOME for an activity clears both flags, so a stale menu request does not reopen
        /// the menu in the activity's scene.
        /// </summary>
        public static void BeginActivity() { HomePending = false; _activityMenuPending = false; }

        /// <summary>
        /// BeginActivity is called first to leave HOME, then the flag is set; OnEnable in the next
        /// scene's menu reads it and opens the menu.
        /// </summary>
        internal static void RequestActivityMenu() { BeginActivity(); _activityMenuPending = true; }

        private UpdateCard _updateCard;

        public bool IsOpen => _open;

        public static bool HomePending { get; private set; } = true;

        public bool LandingVisible => _landing != null && _landing.Visible;
        // A sign-in or licence check is waiting before a page opens.
        public bool ProtectedDestinationPending => _gate != null && _gate.Pending;
        // ----- The parts -----

        // Built once, the first time the menu is enabled.
        private void BuildParts()
        {
            // The parts are built only once; OnEnable runs again each time the component is
            // re-enabled and must not replace screens that may hold state.
            if (_context != null) return;
            // The context reads the serialized fields through delegates, so it sees their current
            // values when used rather than the values at build time.
            _context = new PauseMenuContext(
                () => app, () => courseMenu, () => statsScreen, () => _bound, () => _open,
                SetOpen, ShowMain);
            _context.Rail = _rail = new HomeRail(_context);
            _context.Landing = _landing = new LandingHost(_context, ShowcaseSceneName);
            _context.Strip = _strip = new ProfileStrip(_context);
            _context.Settings = _settings = new SettingsScreen(_context);
            _context.Players = _players = new PlayersScreen(_context);
            _context.Conditions = _conditionsScreen = new ConditionsScreen(_context, () => conditions);
            _context.Help = _help = new HelpScreen(_context);
            _context.Welcome = _welcome = new WelcomeScreen(_context);
            _context.Controls = _controls = new ControlsScreen(_context);
            _context.Account = _account = new AccountScreen(_context);
            _context.SignIn = _signIn = new AccountSignIn(_context);
            _context.Gate = _gate = new SessionGate(_context);
            _context.License = _license = new LicenseGate(_context);
            _round = new RoundItems(_context, () => turns);
            _continue = new ContinueRoundItem(_context, () => courseSceneName);
            _skillsScreen = new SkillsScreen(_context, () => skills, MidRound, () => courseSceneName);
            _shortGame = new ShortGameScreen(_context, MidRound, () => courseSceneName);
            // The menu's leaderboards screen (LeaderboardsScreen.cs).
            _leaderboards = new LeaderboardsScreen(_context);
            _context.Rounds = _rounds = new RoundHistoryScreen(_context);
            _context.Tour = _tour = new TourWeekScreen(_context, MidRound);
            _context.Awards = _awards = new AwardsScreen(_context);
            _context.Friends = _friends = new FriendsScreen(_context);
            _context.Matches = _matches = new MatchesScreen(_context);
            _context.Lobby = _lobby = new LobbyScreen(_context);
            _destinations = new MenuDestinations(
                _context, () => hole, () => rangeSceneName, () => courseSceneName, ShowcaseSceneName);
            _context.Destinations = _destinations;
            _drillHud = new DrillHudPanel(() => app);
            _watchHud = new WatchHudPanel();
            _context.Watch = new RoundWatchStarter(() => app) { CourseSceneName = courseSceneName };
            _drillResults = new DrillResultsPanel(this, () => app, DrillCardCovered, ReturnToActivities);
            _updateCard = new UpdateCard(_context, MidRound);
        }

        private void OnEnable()
        {
            BuildParts();
            // The HUD layout component is added if the object lacks one, so the menu can rely on
            // it being attached.
            var layout = GetComponent<HudLayout>();
            if (layout == null) layout = gameObject.AddComponent<HudLayout>();
            layout.EnsureAttached();
            var root = GetComponent<UIDocument>().rootVisualElement;
            // Without a root element nothing is bound and _bound stays false, so Update,
            // LateUpdate and SetOpen do nothing.
            if (root == null) return;
            _overlay = root.Q<VisualElement>("menu-overlay");
            _main = root.Q<VisualElement>("menu-main");
            var settingsSection = root.Q<VisualElement>("menu-settings-section");
            // All three elements are needed: the overlay and the main page for showing and hiding,
            // the settings section for the settings screen.
            if (_overlay == null || _main == null || settingsSection == null)
            {
                // A HUD document without the menu must not fail silently.
                Debug.LogError("[LannoRex:UI] PauseMenu: the HUD document has no menu.", this);
                return;
            }
            _subtitle = root.Q<Label>("menu-subtitle");
            // The context takes the elements before any screen binds, since screens reach the
            // document through it.
            _context.Attach(_overlay, _main, _subtitle);

            MenuPart.Bind(root, "menu-open", () => SetOpen(true));
            MenuPart.Bind(root, "menu-resume", () => SetOpen(false));
            _destinations.Bind(root);
            MenuPart.Bind(root, "menu-settings", ShowSettings);
            MenuPart.Bind(root, "menu-players", ShowPlayers);
            _conditionsScreen.Bind(root);
            _help.Bind(root);
            _welcome.Bind(root);
            _controls.Bind(root);
            _round.Bind(root);
            _skillsScreen.Bind(root);
            _shortGame.Bind(root);
            _drillHud.Bind(root);
            _watchHud.Bind(root);
            _drillResults.Bind(root);
            _updateCard.Bind(root);
            _account.Bind(root);
            _leaderboards.Bind(root);
            _rounds.Bind(root);
            _tour.Bind(root);
            _awards.Bind(root);
            _friends.Bind(root);
            _matches.Bind(root);
            _lobby.Bind(root);
            _players.Bind(root);
            _settings.Bind(root, settingsSection);
            _destinations.OfferWhatFits(root);
            // The version under the title, read from Unity's own player settings.
            if (_subtitle != null) _subtitle.text = "GOLF SIMULATOR   ·   V" + Application.version;

            // The overlay starts fully hidden, display off and hidden class on, matching the
            // closed state set next.
            _overlay.style.display = DisplayStyle.None;
            _overlay.AddToClassList(HiddenClass);
            _open = false;
            // Bound is set only after every screen has bound, so Update never runs against a
            // half-bound menu.
            _bound = true;
            // The rail is built before the landing binds and before it starts listening, and HOME
            // is initialized last, once everything it may show exists.
            _rail.Build(root);
            _landing.Bind(root);
            _rail.Listen(root);
            _landing.InitializeHome(root);
            // A menu request carried over from the previous scene opens the menu now, once, and is
            // then cleared.
            if (_activityMenuPending) { _activityMenuPending = false; SetOpen(true); }
        }

        private void OnDisable()
        {
            // Bound is cleared first so Update and SetOpen stop at once while the screens are
            // being put away.
            _bound = false;
            _settings?.CloseMonitorPreview();
            _signIn.Carry();
            _players.PutOutfitAway();
            _rounds.Disable(); _tour.Disable(); _awards.Disable();
            _friends.Disable(); _matches.Disable(); _lobby.Disable();
            _drillHud.Disable(); _watchHud.Disable(); _drillResults.Disable();
            // The global menu flag is reset so other input does not stay blocked after this menu
            // goes away.
            GameInput.MenuOpen = false;
            _rail.Disable();
        }

        private void Update()
        {
            if (!_bound) return;
            _shortGame.Update();
            _strip.UpdatePing();
            _updateCard.Update();
            // While the landing takes the frame, nothing below runs.
            if (_landing.Update()) return;
            _strip.Update();
            _account.Update();
            _landing.UpdateHomeDress();
            _gate.Update();
            _license.Update();
            // The menu's leaderboard page polls for its result (LeaderboardsScreen.Update).
            _leaderboards.Update();
            _rounds.Update();
            _tour.Update();
            _awards.Update();
            _friends.Update();
            _matches.Update();
            _lobby.Update();
            _drillHud.Update();
            _watchHud.Update();
            _context.Watch?.Update();
            _drillResults.Update();
            _controls.Update();
            _settings.Update();
            _conditionsScreen.Tick();
            _players.Tick();
            _welcome.Update();
            // Statistics opens from anywhere — but not while the keys belong
            // elsewhere.
            if (GameControls.Pressed(GameAction.Statistics) && !GameInput.GameplayKeysBlocked) { OpenStatistics(); return; }
            // With the menu closed, the menu and back keys are ignored while the
            // camera is riding the flight or looking ahead.
            bool menuKey = GameControls.Pressed(GameAction.Menu);
            // The menu and back keys act only while the menu is open or the camera is neither in a
            // cinematic nor looking ahead; with the menu open they always go through, so a player
            // can back out of a page during a flight.
            if (!(menuKey || GameControls.Pressed(GameAction.Back)) || ((GameInput.CinematicActive || GameInput.LookingAhead) && !_open)) return;
            // While a control is being rebound, the menu and back keys belong to the rebinding.
            if (ControlCapture.Busy) return;

            // A window that already read its close this frame does not close twice.
            if (_rounds.ClosedAtFrame == Time.frameCount || _tour.ClosedAtFrame == Time.frameCount
                || _awards.ClosedAtFrame == Time.frameCount || _friends.ClosedAtFrame == Time.frameCount
                || _matches.ClosedAtFrame == Time.frameCount || _lobby.ClosedAtFrame == Time.frameCount
                || DropChoiceCard.ClosedAtFrame == Time.frameCount
                || CoursePractice.ClosedAtFrame == Time.frameCount
                || BattleshipPlacement.ClosedAtFrame == Time.frameCount
                || _settings.MonitorWindowClosedAtFrame == Time.frameCount
                || SwingReplayPanel.ClosedAtFrame == Time.frameCount)
                return;
            // The tee picker is checked before the open menu, because it can sit over the menu and
            // must take the back key first.
            if (courseMenu != null && courseMenu.IsTeePickerOpen)
            {
                // The tee picker steps back one step at a time, and closes when
                // there is no step left.
                if (!courseMenu.TeePickerStepBack()) courseMenu.CloseTeePicker();
            }
            else if (_open)
            {
                // Innermost window first: the launch-monitor preview belongs to the
                // settings overlay behind it.
                if (_settings.CloseMonitorWindow()) { }
                else if (courseMenu != null && courseMenu.IsOpen) courseMenu.Close();
                else if (statsScreen != null && statsScreen.IsOpen) statsScreen.Close();
                else if (_rounds.IsOpen) _rounds.Close();
                else if (_awards.IsOpen) _awards.Close();
                else if (_friends.IsOpen) _friends.Close();
                else if (_matches.IsOpen) _matches.Close();
                else if (_lobby.IsOpen) _lobby.Close();
                else if (_tour.IsOpen) _tour.Close();
                else if (_account.IsShowing) _account.Back();
                else if (_players.IsShowing) _players.Done();
                else if (_controls.IsShowing) _controls.Back();
                else if (_skillsScreen.IsShowing && _skillsScreen.StepBack()) { }      // a skills stats view ends first
                else if (_settings.IsShowing) _settings.Done();
                else if (_conditionsScreen.IsShowing) _conditionsScreen.Done();
                else if (_skillsScreen.IsShowing || _shortGame.IsShowing
                    || _leaderboards.IsShowing || _help.IsShowing || _welcome.IsShowing) ShowMain();
                // A rail page is open: it closes first (HomeRail.ClosePage).
                else if (!_rail.ClosePage()) SetOpen(false);
            }
            else if (GetComponent<ManualShotPanel>() is var manualShot && manualShot != null && manualShot.IsOpen)
            {
                // The manual shot panel closes first.
                manualShot.SetOpen(false);
            }
            else if (skills != null && skills.HasResults) FinishSkillsGame();
            else if (menuKey) SetOpen(true);
        }

        private void LateUpdate()
        {
            // The rail runs its late update only while the menu is bound, open and has its main
            // page.
            if (!_bound || !_open || _main == null) return;
            _rail.LateUpdate();
        }

        public void SetOpen(bool open)
        {
            // On HOME the window does not close: asking it to only returns to
            // the main page.
            if (!open && HomePending) { ShowMain(); return; }
            // Opening an open menu or closing a closed one does nothing, so the overlay's fade is
            // never started twice.
            if (!_bound || open == _open) return;
            _open = open;
            GameInput.MenuOpen = open;

            if (open)
            {
                _round.RefreshMulligan();
                _round.RefreshTeesButton();
                _continue.Refresh();
                ShowMain();
                OnMenuOpened();
                // The overlay is shown first with the hidden class still on, and the class is
                // removed a moment later, so the fade-in runs from the hidden style instead of
                // popping in.
                _overlay.style.display = DisplayStyle.Flex;
                // The check on _open drops the fade-in if the menu was closed again within those
                // 20 milliseconds.
                _overlay.schedule.Execute(() => { if (_open) _overlay.RemoveFromClassList(HiddenClass); }).ExecuteLater(20);
            }
            else
            {
                // Everything the window carries is put away before the rail is told it closed, so
                // no screen keeps input or a pending check once the overlay is fading.
                _gate.Cancel();     // a sign-in or a licence check mid-flight dies with the window
                _settings.CloseMonitorPreview();
                _players.PutOutfitAway();   // a carried outfit goes away with the window
                _rounds.Close();
                _awards.Close();
                _friends.Close();
                _matches.Close();
                _lobby.Close();
                _tour.Close();
                GameInput.TextEntryActive = false;   // a name typed with the window open
                _rail.Closed();
                _overlay.AddToClassList(HiddenClass);
                // Display is turned off only after the fade-out has had FadeMilliseconds (190) to
                // play; the check on _open keeps a reopen within that time from being hidden.
                _overlay.schedule.Execute(() => { if (!_open) _overlay.style.display = DisplayStyle.None; }).ExecuteLater(FadeMilliseconds);
            }
        }

        public void ShowSettings() => _settings?.Show();
        // Opens the window straight onto the launch monitor settings.
        public void ShowLaunchMonitorSettings()
        {
            // The window is opened first so the settings screen shows inside a visible menu.
            SetOpen(true);
            _settings?.ShowAt("LAUNCH MONITOR");
        }
        public void ShowWelcome() => _welcome?.Show();
        public void ShowHelp() => _help?.Show();
        public bool HelpShowing => _help != null && _help.IsShowing;

        public void ShowMain()
        {
            // Every screen below is built and bound only once the menu is bound; before that there
            // is nothing to hide.
            if (!_bound) return;
            // The main page was hidden only if a subpage was showing, so focus is restored just
            // when returning from a subpage, not on every refresh.
            var wasOpen = _main.style.display == DisplayStyle.None;
            _gate.Cancel();       // a sign-in or a licence check in flight dies when it is no longer asked
            GameInput.TextEntryActive = false;   // a name typed off the account page
            _leaderboards.Hide();   // the leaderboard screen returns to the menu
            _settings.Hide();
            _players.Hide();
            _conditionsScreen.Hide();
            _help.Hide();
            _welcome.Hide();
            _controls.Hide();
            _skillsScreen.Hide();
            _shortGame.Hide();
            _account.Hide();
            _main.style.display = DisplayStyle.Flex;
            _destinations.OfferWhatFits(GetComponent<UIDocument>().rootVisualElement);
            // The mulligan and continue items are refreshed only while the menu is open; SetOpen
            // refreshes them itself when it opens.
            if (_open) { _round.RefreshMulligan(); _continue.Refresh(); }
            _rail.RefreshNav();
            _strip.Refresh();
            if (wasOpen) _rail.RestoreFocus(16);   // only coming back from a subpage
        }

        public void ShowPlayers() => _players?.Show();
        public void SetPlayerCount(int count) => _players?.SetPlayerCount(count);
        public void ShowConditions() => _conditionsScreen?.Show();

        // ----- Skills (range only) -----

        public void ShowSkills() => _skillsScreen?.Show();

        // ----- Short game -----

        public void ShowShortGame() => _shortGame?.Show();
        public void ChooseShortGame(ShortGameKind kind)
        {
            _shortGame?.Choose(kind);
        }
        public void StartShortGame()
        {
            _shortGame?.Start();
        }

        public bool ShortGameShowing => _shortGame != null && _shortGame.IsShowing;

        public void StartSkills() => _skillsScreen?.StartSkills();

        // ----- Account -----

        public void ShowAccount() => ShowAccountFor(0);
        public void ShowAccountFor(int slot) => _account?.Open(slot, null);

        // ----- The menu's leaderboards screen (LeaderboardsScreen.cs) -----

        public void ShowLeaderboards() => _leaderboards?.Show();

        // ----- The menu's round history screen (RoundHistoryScreen.cs) -----

        public void ShowRounds() => _rounds?.Show();
        public bool RoundsOpen => _rounds != null && _rounds.IsOpen;

        // ----- The menu's tour week screen (TourWeekScreen.cs) -----

        public void ShowTourWeek() => _tour?.Show();

        public bool TourWeekOpen => _tour?.IsOpen == true;
        public bool AwardsOpen => _awards?.IsOpen == true;
        public void ShowFriends() => _friends?.Show();
        public bool FriendsOpen => _friends != null && _friends.IsOpen;
        public void ShowLobby() => _lobby?.Show();
        public bool LobbyOpen => _lobby != null && _lobby.IsOpen;

        public bool ShowFriendsReview(LannoRex.Cloud.FriendList list) => _friends != null && _friends.ShowReview(list);

        public void ShowMatches() => _matches?.Show();
        public bool MatchesOpen => _matches != null && _matches.IsOpen;

        public bool ShowMatchesReview(string key)
        {
            // A key with no known review scene returns false without touching the matches screen.
            var scene = MatchesReview.For(key);
            return scene != null && _matches != null && _matches.ShowReview(scene);
        }

        public void CloseTourWeek()
        {
            _awards?.Close();
            _tour?.Close();
        }

        public bool ShowTourReview(string key)
        {
            // Both the tour and the awards screens must exist, since the review may go to either.
            if (!_bound || _tour == null || _awards == null) return false;
            var scene = TourWeekReview.For(key);
            if (scene == null) return false;
            // Both screens are closed first so the review opens alone, whichever of them it uses.
            _awards.Close();
            _tour.Close();
            return scene.IsAwards ? _awards.ShowReview(scene, null) : _tour.ShowReview(scene);
        }

        public void CloseRounds() => _rounds?.Close();

        public bool ShowRoundsReview(string key)
        {
            if (!_bound || _rounds == null) return false;
            var scene = RoundHistoryReview.For(key);
            return scene != null && _rounds.ShowReview(scene);
        }

        // ----- Drill presentation (DrillHud.cs, DrillResults.cs) -----

        public bool ShowDrillReview(string key)
        {
            if (!_bound || _drillHud == null || _drillResults == null) return false;
            // Any review already showing is ended first, so two reviews never overlap; this runs
            // even for an unknown key.
            EndDrillReview();
            switch (key)
            {
                case "skills-course":
                    // The skills review lives inside the menu, so the window is opened before it
                    // is shown.
                    SetOpen(true);
                    _skillsScreen?.ShowReview();
                    return true;
                case "drill-hud":
                    _drillHud.ShowReview(DrillReview.HudFixture());
                    return true;
                case "drill-results":
                    // The results review also puts the HUD in its finished state behind the
                    // results card.
                    _drillHud.ShowReview(DrillReview.HudFixtureOver());
                    _drillResults.ShowReview(DrillReview.ResultsFixture());
                    return true;
                default:
                    return false;
            }
        }

        public void EndDrillReview()
        {
            _drillHud?.EndReview();
            _drillResults?.Hide();
        }

        public bool DrillResultsOpen => _drillResults != null && _drillResults.IsShowing;

        // Whether a finished drill's card is covered by the menu, the course
        // screen or the statistics screen.
        private bool DrillCardCovered()
        {
            // The menu, the course screen and its tee picker, and the statistics screen each cover
            // the drill card.
            if (_open) return true;
            if (courseMenu != null && (courseMenu.IsOpen || courseMenu.IsTeePickerOpen)) return true;
            return statsScreen != null && statsScreen.IsOpen;
        }

        public void SkipLanding(bool advance) => _landing?.Skip(advance);

        public void ReturnToTitle()
        {
            _rounds?.Close();   // a history window never outlives its round
            _awards?.Close();   // or a medal collection
            _friends?.Close();   // or the folk
            _matches?.Close();   // or its rooms list
            _lobby?.Close();     // or its room
            _tour?.Close();
            TourWeekEntry.Restore();
            // HOME is set again before the landing is reinitialized, so SetOpen keeps the window
            // from closing from now on.
            HomePending = true;
            // Reassert the HOME page now.
            if (_bound) _landing.InitializeHome(GetComponent<UIDocument>().rootVisualElement);
        }
        // The line a page wears above a round in play (HomeRail's).
        public static string PausedLine(string venue, string detail) => HomeRail.PausedLine(venue, detail);

        // HOME's course destination (MenuDestinations): the course picker through
        // the license gate, from anywhere.
        public void OpenCourseScreen()
        {
            if (!_bound) return;
            SetOpen(true);
            // The course screen opens only once the licence check for courses passes; the menu is
            // opened first so the check has somewhere to show.
            _license.Require(GameFeature.Courses, _destinations.OpenCourses, "the courses");
        }

        public void GoToRange() => _destinations?.GoToRange();
        public void ReturnToActivities() => _destinations?.ReturnToActivities();
        public void FinishSkillsGame()
        {
            skills?.EndGame();
            // The menu is opened and then set to the main page after the skills game ends, so its
            // results do not leave a subpage showing.
            SetOpen(true);
            ShowMain();
        }

        // ----- The statistics screen -----

        public void OpenStatistics() => _destinations?.OpenStatistics();
        private void OnMenuOpened()
        {
            // The intro belongs only to HOME; opening the menu anywhere else drops it.
            if (!HomePending) _landing.DropIntro();                 // away from HOME the intro is dropped
            _rail.RefreshNav();
            _strip.Refresh();
            _tour.RefreshRailTag();                                 // the tour tag on HOME
            _matches.RefreshRailTag();                              // and the matches tag
            _friends.RefreshRailTag();                              // and the friends tag
            _rail.Opened();
        }

        private bool MidRound()
        {
            // The order matters: HOME and an entering tour week are decided before the scene name
            // is checked.
            if (HomePending) return false;                          // HOME: no course loaded yet
            if (TourWeekEntry.IsEntering) return true;              // the week's round is about to take the game over
            if (SceneManager.GetActiveScene().name != courseSceneName) return false;
            // The course scene serves the drill too: a drill is mid-round until it is over.
            var player = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
            // A drill takes precedence over a short game and the round state; a drill counts as
            // play until it is over.
            if (player != null && player.Drill != null) return !player.Drill.IsOver;
            // A short game counts as play in itself.
            if (player != null && player.ShortGame != null) return true;
            // In the course scene with no player found, it counts as mid-round.
            return player == null || player.RoundUnfinished;
        }
    }

    // The phone remote's wording: the notes under its panel, its news lines,
    // and how an address and a pairing code are shown.
    public static class PhoneRemoteText
    {
        public const string Mark = "REMOTE";
        public const string OffNote = "Turn it on to change club, aim and go on from a phone on the same Wi-Fi.";
        public const string FirewallNote = "The first time, Windows asks to let Home Nine through its firewall: allow it on private networks.";
        public const string NoNetwork = "This PC isn't on a home network. Connect it to Wi-Fi or a network cable.";

        public static readonly (string Headline, string Detail) Paired = ("Phone remote paired", "ITS BUTTONS WORK THE GAME NOW.");
        public static readonly (string Headline, string Detail) Left = ("Phone remote left", "PAIR IT AGAIN TO USE IT.");
        public static readonly (string Headline, string Detail) Locked = ("Phone remote locked", "TOO MANY WRONG CODES WERE TYPED.");

        /// <summary>
        /// The port of the other connection is printed with invariant culture, so it never gets a
        /// thousands separator.
        /// </summary>
        public static string BadPort(int openConnectPort) =>
            "Pick a port from 1024 to 65535 that isn't Open Connect's ("
            + openConnectPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").";

        // The note while the remote is on: how to pair, the firewall once, the
        // lockout, or how many phones are paired — or the error, if there is one.
        public static string OnNote(int paired, bool locked, int lockedMinutes, string error) =>
            !string.IsNullOrEmpty(error) ? error
                : "Open the address on a phone on the same Wi-Fi, or scan the QR code, then type the pairing code. "
                    + "The first time, Windows asks to let Home Nine through its firewall: allow it on private networks."
                    + (locked ? " Pairing is locked for " + Minutes(lockedMinutes) + " after too many wrong codes."
                        : paired > 0 ? (paired == 1 ? " One phone is paired." : " " + Count(paired) + " phones are paired.") : "");

        // What is shown in place of an empty address: two dashes.
        public static string Address(string address) => !string.IsNullOrEmpty(address) ? address : "--";

        // The six-digit code reads as two three-digit groups: 482731 is 482 731.
        public static string Code(string code) =>
            string.IsNullOrEmpty(code) || code.Length != 6 ? "--"
                : code.Substring(0, 3) + " " + code.Substring(3);

        // "a minute" / "5 minutes".
        private static string Minutes(int minutes) =>
            minutes > 1 ? minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " minutes" : "a minute";

        // Spelled out to four, then the numeral.
        private static string Count(int count) => count switch
        {
            2 => "Two", 3 => "Three", 4 => "Four",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    // The phone remote's news since the window was last open, as one state.
    public static class RemoteNews
    {
        public enum Kind { None, Paired, Left, Locked }

        // Several events count as one: the strongest kind wins.
        public static Kind Of(int pairedSince, int leftSince, bool lockedSince) =>
            lockedSince ? Kind.Locked : pairedSince > 0 ? Kind.Paired
            : leftSince > 0 ? Kind.Left : Kind.None;
    }
}
