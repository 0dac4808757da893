/*
 * Drives the pause menu's home rail. Build caches elements and wires the tiles, page Back buttons
 * and status button. Listen hooks pointer, focus and navigation events. LateUpdate runs each frame
 * to poll the launch monitor status, re-tag rows after a license change and keep the overlay
 * classes in step with whether a section has replaced the hub. OnNavigate gives each navigation
 * move to the first open sub-menu that claims it; otherwise it moves focus among the displayed
 * rail buttons by their screen rectangles. The main shared state is _page (the open destination
 * page), _lastStop (where focus returns) and _navRoot (where OnNavigate is registered).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The pause menu's home rail: destination pages, menu navigation and the
    /// launch monitor status.
    /// </summary>
    internal sealed class HomeRail : MenuPart
    {
        /// <summary>
        /// Measured in unscaled time, so the status keeps refreshing while game time is paused.
        /// </summary>
        private const float StatusRefreshSeconds = 0.5f;

        public const string MainMenuItem = "menu-more";

        /// <summary>
        /// Looked up lazily on the first status refresh; _lookedForOpenConnect stops the scene
        /// search from repeating even when nothing was found and this stays null.
        /// </summary>
        private OpenConnectHost _openConnect;
        private bool _lookedForOpenConnect;
        private float _nextStatusAt;
        private VisualElement _statusDot;
        private Label _statusValue;
        /// <summary>
        /// Null until a tone has been applied, so the first RefreshStatus after Build always sets
        /// the dot classes.
        /// </summary>
        private CheckTone? _statusTone;

        // The document's root: menu visibility is a class on it.
        private VisualElement _hudRoot;

        // The panel that animates in when a section is shown.
        private VisualElement _menuPanel;

        /// <summary>The panel tree that navigation handling attaches to.</summary>
        private VisualElement _navRoot;

        // The last focused menu button, where focus returns on restore.
        private Button _lastStop;
        /// <summary>
        /// The sectionShowing value from the previous LateUpdate, so the section class and enter
        /// animation change only on a transition.
        /// </summary>
        private bool _sectionShown;

        private Button _mainMenuItem;
        /// <summary>
        /// Null while the tiles are showing, otherwise the group name of the open page, such as
        /// "nav-group-practice".
        /// </summary>
        private string _page;

        public const string LockedTag = "FULL GAME";

        /// <summary>
        /// Starts at -1, so unless the license version is itself -1, the first LateUpdate with the
        /// rail showing runs RefreshNav.
        /// </summary>
        private int _licenseShown = -1;

        public HomeRail(PauseMenuContext menu) : base(menu) { }

        // Saved course count, scanned on first use and again on each nav refresh.
        private int _savedCourses = -1;
        /// <summary>
        /// Any negative backing value counts as not scanned, so the getter scans the courses folder
        /// again.
        /// </summary>
        public int SavedCourses
        {
            get
            {
                if (_savedCourses < 0)
                    _savedCourses = LaunchChecks.CountSavedCourses(CoursePlayer.CoursesFolder);
                return _savedCourses;
            }
        }

        public void Build(VisualElement root)
        {
            MenuLayout.Build(root);

            // Main Menu is hidden on this rail; hide it once here, before the first nav paint.
            _mainMenuItem = root.Q<Button>(MainMenuItem);
            if (_mainMenuItem != null)
                _mainMenuItem.style.display = DisplayStyle.None;

            // Falls back to the root itself when there is no "hud-root" element, so the menu-open
            // class lands on the root.
            _hudRoot = root.Q("hud-root") ?? root;
            _menuPanel = root.Q("menu-panel");
            _statusDot = root.Q("menu-status-dot");
            _statusValue = root.Q<Label>("menu-status-value");
            var statusButton = root.Q<Button>("menu-status");
            if (statusButton != null)
                statusButton.clicked += () => Menu.Settings?.ShowAt("LAUNCH MONITOR");
            // Clears the remembered tone so the next RefreshStatus paints the dot classes onto the
            // newly queried elements.
            _statusTone = default;

            // The two destination tiles open pages of their own; each page's Back closes it.
            var practice = root.Q<Button>("menu-tile-practice");
            var online = root.Q<Button>("menu-tile-compete");
            if (practice != null)
                practice.clicked += () => OpenPage("nav-group-practice");
            if (online != null)
                online.clicked += () => OpenPage("nav-group-online");

            // Each Back button is named after its page plus "-back". The handler calls ClosePage,
            // which reads _page rather than the loop variable, so either Back button closes
            // whichever page is open.
            foreach (var page in new[] { "nav-group-practice", "nav-group-online" })
            {
                var back = root.Q<Button>(page + "-back");
                if (back != null)
                    back.clicked += () => ClosePage();
            }

            // Every build starts with the tiles showing and no page open.
            SetPage(null);
        }

        /// <summary>Whether a destination page is open.</summary>
        public bool PageOpen => _page != null;

        /// <summary>Open a destination page, moving to its first option once the
        /// page has painted.</summary>
        public void OpenPage(string page)
        {
            // Classes apply at once, but focus waits 30 ms on the overlay scheduler so the page's
            // cards are displayed before the Displayed filter runs. If no button in "<page>-cards"
            // is displayed and enabled, focus is left where it is.
            SetPage(page);
            Menu.Overlay?.schedule.Execute(() =>
            {
                var container = Menu.Main?.Q(page + "-cards");
                var first = container?.Query<Button>()
                    .ToList().FirstOrDefault(b => Displayed(b) && b.enabledInHierarchy);
                if (first == null) return;
                first.Focus();
            }).ExecuteLater(30);
        }

        /// <summary>Close an open page, putting focus back on the tile that opened it.
        /// False when none was open.</summary>
        public bool ClosePage()
        {
            if (_page == null) return false;
            // Any page other than practice maps back to the compete tile; for example,
            // "nav-group-online" returns focus to "menu-tile-compete".
            var tile = _page == "nav-group-practice" ? "menu-tile-practice" : "menu-tile-compete";
            SetPage(null);
            Menu.Overlay?.schedule.Execute(() =>
            {
                var root = Menu.Main;
                // Main is read again when the delayed call runs, and the call is skipped if it has
                // gone.
                if (root == null) return;
                root.Q<Button>(tile)?.Focus();
            }).ExecuteLater(30);
            return true;
        }

        /// <summary>Show the open page (or the tiles) and switch the header between
        /// its two modes.</summary>
        private void SetPage(string page)
        {
            _page = page;
            var root = Menu.Main;
            // _page is set before this check, so PageOpen and ClosePage follow the request even
            // when there is no Main to restyle.
            if (root == null) return;

            // "hub--paged" switches the header mode. Each page group gets "hub-page--open" only
            // when it is the requested page, so passing null clears both.
            root.EnableInClassList("hub--paged", page != null);
            foreach (var g in new[] { "nav-group-practice", "nav-group-online" })
                root.Q(g)?.EnableInClassList("hub-page--open", g == page);

            // The tiles are hidden while a page is open.
            var play = root.Q("nav-group-play");
            // The tiles group uses inline display, which RefreshNav also forces off while a page
            // is open.
            if (play != null) play.style.display = page == null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void Listen(VisualElement root)
        {
            // Hovering a button focuses it. FocusIn records only buttons inside Main as the last
            // stop.
            Menu.Main.RegisterCallback<PointerMoveEvent>(OnPointerMoveItem, TrickleDown.NoTrickleDown);
            Menu.Main.RegisterCallback<FocusInEvent>(e =>
            {
                if (e.target is Button b && Menu.Main.Contains(b)) _lastStop = b;
            }, TrickleDown.NoTrickleDown);

            // Navigation is handled on the document's panel tree, re-hooked as the
            // document attaches and detaches.
            root.RegisterCallback<AttachToPanelEvent>(OnDocumentAttached, TrickleDown.NoTrickleDown);
            root.RegisterCallback<DetachFromPanelEvent>(OnDocumentDetached, TrickleDown.NoTrickleDown);
            // Hooks at once in case the root is already on a panel; a null panel unhooks any
            // earlier tree.
            ListenForNavigation(root.panel?.visualTree);
        }

        /// <summary>Mark the menu hidden and stop listening for navigation.</summary>
        public void Disable()
        {
            _hudRoot?.RemoveFromClassList("hud--menu-open");
            ListenForNavigation(null);
        }

        private void OnDocumentAttached(AttachToPanelEvent evt)
        {
            ListenForNavigation(evt.destinationPanel?.visualTree);
        }

        private void OnDocumentDetached(DetachFromPanelEvent evt)
        {
            ListenForNavigation(null);
        }

        private void ListenForNavigation(VisualElement panelRoot)
        {
            // A repeated attach to the same tree returns here, so OnNavigate is never registered
            // twice. The handler is removed from the old tree before being added to the new one,
            // and it runs in the trickle-down phase so moves can be swallowed before the focused
            // element sees them.
            if (_navRoot == panelRoot) return;

            _navRoot?.UnregisterCallback<NavigationMoveEvent>(
                OnNavigate, TrickleDown.TrickleDown);

            _navRoot = panelRoot;
            _navRoot?.RegisterCallback<NavigationMoveEvent>(
                OnNavigate, TrickleDown.TrickleDown);
        }

        public void LateUpdate()
        {
            // Both checks are gated on RailShowing, so neither status polling nor re-tagging runs
            // while a sub-menu covers the rail.
            if (Time.unscaledTime >= _nextStatusAt && RailShowing)
                RefreshStatus();
            // A license change while the menu is open re-tags the locked rows now.
            if (_licenseShown != GameLicense.Version && RailShowing)
                RefreshNav();
            // Main hidden by inline display means a section is showing. Any focus left inside Main
            // is blurred so hidden buttons stop taking input.
            var sectionShowing = Menu.Main.style.display == DisplayStyle.None;
            if (sectionShowing)
            {
                var focused = Menu.Overlay.panel?.focusController?.focusedElement as VisualElement;
                if (focused != null && Menu.Main.Contains(focused)) focused.Blur();
            }

            // The overlay's classes follow whether the hub or a section is showing,
            // checked every frame.
            Menu.Overlay.EnableInClassList("menu-overlay--hub", !sectionShowing);

            // Everything below runs only when sectionShowing differs from the previous frame.
            if (sectionShowing == _sectionShown) return;

            _sectionShown = sectionShowing;
            Menu.Overlay.EnableInClassList("menu-overlay--section", sectionShowing);
            if (sectionShowing && _menuPanel != null)
            {
                // The enter class is removed after 20 ms, so styles keyed on it apply briefly and
                // then transition away.
                _menuPanel.AddToClassList("menu-panel--enter");
                _menuPanel.schedule.Execute(() => _menuPanel.RemoveFromClassList("menu-panel--enter")).ExecuteLater(20);
            }
        }

        public void Opened()
        {
            _hudRoot?.AddToClassList("hud--menu-open");

            // Each opening starts on the tiles, not on a page left open before.
            SetPage(null);

            // While the landing is visible, the header replay and hero focus are skipped; the
            // delay lets the rail paint before FocusHero checks Displayed.
            if (!Menu.Landing.Visible)
            {
                MenuLayout.HeaderMark(Menu.Overlay)?.Replay(400);
                // Focus after the page has been shown.
                Menu.Overlay.schedule.Execute(FocusHero).ExecuteLater(50);
            }
        }

        public void Closed()
        {
            _hudRoot?.RemoveFromClassList("hud--menu-open");
            BlurMenuFocus();
            // Dropping the last stop makes the next RestoreFocus fall back to FocusHero.
            _lastStop = null;
        }

        /// <summary>Drop menu focus so leftover focus does not keep receiving key
        /// events once the menu is gone.</summary>
        public void BlurMenuFocus()
        {
            Menu.Overlay?.panel?.focusController?.focusedElement?.Blur();
        }

        /// <summary>
        /// True only when the menu is open, Main and Overlay exist and are not hidden inline, the
        /// landing is not holding, and none of the course menu, tee picker, rounds, tour, awards,
        /// friends, matches, lobby or stats views is open. A missing sub-menu counts as closed.
        /// </summary>
        private bool RailShowing
        {
            get
            {
                if (!Menu.IsOpen || Menu.Main == null || Menu.Overlay == null || Menu.Landing.Holding)
                    return false;
                if (Menu.Main.style.display == DisplayStyle.None || Menu.Overlay.style.display == DisplayStyle.None)
                    return false;

                var courseMenu = Menu.CourseMenu;
                if (courseMenu != null && (courseMenu.IsOpen || courseMenu.IsTeePickerOpen))
                    return false;

                if (Menu.Rounds is { IsOpen: true })
                    return false;

                if ((Menu.Tour is { IsOpen: true }) || (Menu.Awards is { IsOpen: true }))
                    return false;

                if ((Menu.Friends is { IsOpen: true }) || (Menu.Matches is { IsOpen: true }) || (Menu.Lobby is { IsOpen: true }))
                    return false;

                var stats = Menu.Stats;
                return stats == null || !stats.IsOpen;
            }
        }

        public void FocusHero()
        {
            if (!RailShowing) return;

            // While home is pending the home hero takes focus; otherwise Resume does.
            var first = PauseMenu.HomePending
                ? Menu.Main.Q<Button>(className: "nav-item--home-hero")
                : Menu.Main.Q<Button>("menu-resume");
            // The hero is skipped when it is hidden, disabled or was not found.
            if (first != null && Displayed(first) && first.enabledInHierarchy)
                first.Focus();
        }

        /// <summary>
        /// After delayMs, if the rail is showing: it keeps focus that is already on a displayed
        /// element in Main, otherwise it focuses the last stop if that is still displayed and
        /// enabled, otherwise the hero.
        /// </summary>
        public void RestoreFocus(long delayMs)
        {
            Menu.Overlay.schedule.Execute(() =>
            {
                if (!RailShowing) return;

                // If the player made a valid choice while the deferred restore was pending,
                // leave that choice alone.
                var focus = Menu.Overlay.panel?.focusController?.focusedElement as VisualElement;
                if (focus != null && Menu.Main.Contains(focus) && Displayed(focus))
                    return;

                if (_lastStop != null && Displayed(_lastStop) && _lastStop.enabledInHierarchy)
                    _lastStop.Focus();
                else
                    FocusHero();
            }).ExecuteLater(delayMs);
        }

        /// <summary>
        /// The class is removed from all three candidates first, so at most one holds it. When home
        /// is pending, the first candidate not hidden inline becomes the hero; for example, with
        /// "menu-continue" hidden, "menu-course" is chosen.
        /// </summary>
        public void RefreshNav()
        {
            var root = Menu.Main;
            if (root == null) return;

            var home = PauseMenu.HomePending;
            Button hero = null;
            foreach (var name in new[] { "menu-continue", "menu-course", "menu-range" })
            {
                var item = root.Q<Button>(name);
                if (item == null) continue;
                item.RemoveFromClassList("nav-item--home-hero");
                if (hero == null && home && Shown(item))
                    hero = item;
            }
            hero?.AddToClassList("nav-item--home-hero");

            if (_mainMenuItem != null)
                _mainMenuItem.style.display = DisplayStyle.None;

            // A group shows if any of its non-Back buttons is not hidden inline, and the tiles
            // group is forced off while a page is open. The first shown group gets
            // "nav-group--first", and first turns false after it. For example, an empty round
            // group followed by a shown play group puts the class on play.
            var first = true;
            foreach (var name in new[] { "nav-group-round", "nav-group-play", "nav-group-practice", "nav-group-online" })
            {
                var group = root.Q(name);
                if (group == null) continue;

                var any = false;
                foreach (var button in group.Query<Button>().ToList())
                    any |= Shown(button) && !button.name.EndsWith("-back");
                if (name == "nav-group-play" && _page != null)
                    any = false;

                group.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;
                group.EnableInClassList("nav-group--first", any && first);
                first &= !any;
            }

            if (Menu.Subtitle != null)
                Menu.Subtitle.text = home ? "GOLF SIMULATOR" : PausedSubtitle();

            // Rescans saved courses on each refresh. A non-null GameLicense.Check result counts as
            // locked. Unlocked, 3 saved courses give "11 COURSES", and a negative count is clamped
            // to give "8 COURSES".
            _savedCourses = LaunchChecks.CountSavedCourses(CoursePlayer.CoursesFolder);
            _licenseShown = GameLicense.Version;
            var coursesLocked = GameLicense.Check(GameFeature.Courses) != null;

            var courseItem = root.Q<Button>("menu-course");
            var courseTag = coursesLocked
                ? LockedTag
                : (8 + Math.Max(0, _savedCourses)) + " COURSES";
            MenuLayout.SetTag(courseItem, courseTag);
            // The showcase row is locked by the same Courses feature, and unlocked rows get an
            // empty tag.
            MenuLayout.SetTag(root.Q<Button>("menu-showcase"), coursesLocked ? LockedTag : string.Empty);
            MenuLayout.SetTag(root.Q<Button>("menu-shortgame"), GameLicense.Check(GameFeature.ShortGame) != null ? LockedTag : string.Empty);
            MenuLayout.SetTag(root.Q<Button>("menu-skills"), GameLicense.Check(GameFeature.SkillsGames) != null ? LockedTag : string.Empty);
            // The resume row is tagged with the key currently bound to the menu action.
            MenuLayout.SetTag(root.Q<Button>("menu-resume"), KeyCaps.Now(GameAction.Menu));

            var resumeHint = root.Q("menu-hint-resume");
            // The resume hint shows only when the game is paused, not on home.
            if (resumeHint != null)
                resumeHint.style.display = home ? DisplayStyle.None : DisplayStyle.Flex;

            RefreshStatus();
        }

        private void RefreshStatus()
        {
            // The next poll is scheduled before the element check, so missing elements still wait
            // half a second between tries.
            _nextStatusAt = Time.unscaledTime + StatusRefreshSeconds;
            if (_statusDot == null || _statusValue == null) return;

            if (!_lookedForOpenConnect)
            {
                _openConnect = UnityEngine.Object.FindFirstObjectByType<OpenConnectHost>();
                _lookedForOpenConnect = true;
            }

            // The text is written on every poll, but the dot classes change only when the tone
            // does.
            var state = OpenConnectHost.Check(_openConnect, App != null && App.MockSource != null, false);
            _statusValue.text = state.Text;
            if (_statusTone == state.Tone) return;

            _statusTone = state.Tone;
            // s_dotClasses is index-aligned with s_tones, so exactly the class for the current
            // tone is enabled.
            for (var i = 0; i < s_tones.Length; i++)
                _statusDot.EnableInClassList(s_dotClasses[i], s_tones[i] == state.Tone);
        }

        private string PausedSubtitle()
        {
            // The venue labels are read from the overlay's parent.
            var venue = Menu.Overlay.parent;
            return PausedLine(venue?.Q<Label>("venue-title")?.text, venue?.Q<Label>("venue-subtitle")?.text);
        }

        /// <summary>
        /// Splits each non-blank part on the middle dot, trims each piece, collapses whitespace
        /// runs, uppercases it and appends it after a spaced dot. For example, ("North  Links ·
        /// Hole 3", null) gives "PAUSED  ·  NORTH LINKS  ·  HOLE 3", and two blank parts give
        /// "PAUSED".
        /// </summary>
        internal static string PausedLine(string venue, string detail)
        {
            var line = "PAUSED";
            foreach (var part in new[] { venue, detail })
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                foreach (var piece in part.Split('·'))
                {
                    var text = Regex.Replace(piece.Trim(), "\\s+", " ");
                    if (text.Length > 0)
                        line = line + "  ·  " + text.ToUpperInvariant();
                }
            }
            return line;
        }

        private void OnPointerMoveItem(PointerMoveEvent evt)
        {
            if (!RailShowing) return;

            // Finds the button that is or contains the pointer target; the element is refocused
            // only when focus is elsewhere, so moving within a button does not keep re-focusing
            // it.
            var item = (evt.target as VisualElement)?.GetFirstOfType<Button>();
            if (item == null || !Menu.Main.Contains(item) || !item.enabledInHierarchy) return;

            if (Menu.Overlay.panel?.focusController?.focusedElement != item)
                item.Focus();
        }

        private void OnNavigate(NavigationMoveEvent evt)
        {
            // Order matters: the landing swallows moves without moving focus, the tee picker uses
            // MoveWithin, and the other open views get Navigate in turn. Only when none claims the
            // move and the rail is showing does rail navigation run; otherwise the event continues
            // unhandled.
            if (!Menu.Bound) return;

            if (Menu.Landing.Visible)
            {
                Swallow(evt);
                return;
            }

            var courseMenu = Menu.CourseMenu;
            if (courseMenu != null && courseMenu.IsTeePickerOpen)
            {
                Swallow(evt);
                MoveWithin(courseMenu.TeePicker, evt.direction);
                return;
            }

            var rounds = Menu.Rounds;
            if (rounds != null && rounds.IsOpen)
            {
                Swallow(evt);
                rounds.Navigate(evt.direction);
                return;
            }

            var awards = Menu.Awards;
            if (awards != null && awards.IsOpen)
            {
                Swallow(evt);
                awards.Navigate(evt.direction);
                return;
            }

            var tour = Menu.Tour;
            if (tour != null && tour.IsOpen)
            {
                Swallow(evt);
                tour.Navigate(evt.direction);
                return;
            }

            var friends = Menu.Friends;
            if (friends != null && friends.IsOpen)
            {
                Swallow(evt);
                friends.Navigate(evt.direction);
                return;
            }

            var matches = Menu.Matches;
            if (matches != null && matches.IsOpen)
            {
                Swallow(evt);
                matches.Navigate(evt.direction);
                return;
            }

            var lobby = Menu.Lobby;
            if (lobby != null && lobby.IsOpen)
            {
                Swallow(evt);
                lobby.Navigate(evt.direction);
                return;
            }

            if (!RailShowing) return;

            // Candidates come from Main in query order, limited to buttons that are displayed,
            // enabled and focusable.
            var buttons = Menu.Main.Query<Button>().ToList()
                .FindAll(b => Displayed(b) && b.enabledInHierarchy && b.focusable);
            if (buttons.Count == 0) return;

            // IndexOf gives -1 when focus is on nothing or on something outside the list; the move
            // then jumps to the hero, or to index 0 when the hero is not a candidate.
            var current = buttons.IndexOf(Menu.Overlay.panel?.focusController?.focusedElement as Button);
            int next;
            if (current < 0)
            {
                var hero = PauseMenu.HomePending
                    ? Menu.Main.Q<Button>(className: "nav-item--home-hero")
                    : Menu.Main.Q<Button>("menu-resume");
                next = Math.Max(0, buttons.IndexOf(hero));
            }
            else
            {
                // Nearest works on world rectangles; a negative result keeps focus on the current
                // button.
                var bounds = new Rect[buttons.Count];
                for (var i = 0; i < buttons.Count; i++)
                    bounds[i] = buttons[i].worldBound;
                next = MenuNav.Nearest(current, bounds, evt.direction);
                if (next < 0) next = current;
            }

            buttons[next].Focus();
            // A focused button inside a scroll view is scrolled into view.
            buttons[next].GetFirstAncestorOfType<ScrollView>()?.ScrollTo(buttons[next]);
            Swallow(evt);
        }

        private void Swallow(NavigationMoveEvent evt)
        {
            evt.StopPropagation();
            // Stops propagation and also has the focus controller ignore the event, so default
            // navigation does not move focus a second time. The overlay's controller is preferred,
            // with the navigation tree's as a fallback.
            var focus = Menu.Overlay?.focusController ?? _navRoot?.focusController;
            if (focus == null) return;
            focus.IgnoreEvent(evt);
        }

        /// <summary>
        /// Like rail navigation but limited to buttons shown within the container. With no focused
        /// candidate it goes to the first button, and a negative Nearest result leaves focus
        /// unchanged.
        /// </summary>
        private static void MoveWithin(VisualElement container, NavigationMoveEvent.Direction direction)
        {
            if (container == null) return;

            var buttons = new List<Button>();
            foreach (var button in container.Query<Button>().ToList())
            {
                if (button.enabledInHierarchy && button.focusable && ShownWithin(button, container))
                    buttons.Add(button);
            }
            if (buttons.Count == 0) return;

            var current = buttons.IndexOf(container.panel?.focusController?.focusedElement as Button);
            var next = 0;
            if (current >= 0)
            {
                var bounds = new Rect[buttons.Count];
                for (var i = 0; i < buttons.Count; i++)
                    bounds[i] = buttons[i].worldBound;
                next = MenuNav.Nearest(current, bounds, direction);
                if (next < 0) return;
            }

            buttons[next].Focus();
            buttons[next].GetFirstAncestorOfType<ScrollView>()?.ScrollTo(buttons[next]);
        }

        /// <summary>
        /// Checks only the element's own inline style; ancestors and stylesheet results are
        /// ignored, unlike Displayed.
        /// </summary>
        private static bool Shown(VisualElement element)
        {
            return element.style.display != DisplayStyle.None;
        }

        public bool Displayed(VisualElement element)
        {
            return ShownWithin(element, Menu.Overlay);
        }

        /// <summary>
        /// Walks up the parents and fails at any level hidden by inline or resolved display, up to
        /// and including top. Reaching top returns true; if the chain ends without meeting top, the
        /// result is true only when top is null.
        /// </summary>
        private static bool ShownWithin(VisualElement element, VisualElement top)
        {
            for (var current = element; current != null; current = current.parent)
            {
                if (current.style.display == DisplayStyle.None || current.resolvedStyle.display == DisplayStyle.None)
                    return false;
                if (current == top)
                    return true;
            }
            return top == null;
        }

        /// <summary>
        /// One entry per CheckTone value, with the dot class for each taken from a CheckState built
        /// for that tone.
        /// </summary>
        private static readonly CheckTone[] s_tones = (CheckTone[])Enum.GetValues(typeof(CheckTone));
        private static readonly string[] s_dotClasses =
            Array.ConvertAll(s_tones, tone => new CheckState(tone, null, null).DotClass);
    }
}
