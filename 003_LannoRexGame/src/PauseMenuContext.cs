using System;
using UnityEngine.UIElements;

namespace LannoRex.Game;

/// <summary>
/// Everything the pause-menu pages need to talk to each other and to the
/// backend, in one place: the app and pages reached through delegates, the
/// quick-settings draft, the element bindings made once after the panel is
/// built, and the page instances assigned by the build.
/// </summary>
internal sealed class PauseMenuContext
{
    /// <summary>
    /// Delegates rather than stored values, so each read sees the current app and pages, even after
    /// a rebuild swaps them.
    /// </summary>
    private readonly Func<LannoRexApp> _app;
    private readonly Func<CourseMenu> _courseMenu;
    private readonly Func<StatsScreen> _stats;
    private readonly Func<bool> _bound;
    private readonly Func<bool> _open;
    private readonly Action<bool> _setOpen;
    private readonly Action _showMain;

    public PauseMenuContext(
        Func<LannoRexApp> app,
        Func<CourseMenu> courseMenu,
        Func<StatsScreen> stats,
        Func<bool> bound,
        Func<bool> open,
        Action<bool> setOpen,
        Action showMain)
    {
        _app = app;
        _courseMenu = courseMenu;
        _stats = stats;
        _bound = bound;
        _open = open;
        _setOpen = setOpen;
        _showMain = showMain;
    }

    /// <summary>Root container of the menu.</summary>
    public VisualElement Overlay { get; private set; }
    /// <summary>The stack of main-page rows.</summary>
    public VisualElement Main { get; private set; }
    /// <summary>Header subtitle.</summary>
    public Label Subtitle { get; private set; }

    /// <summary>The app at call time (never cached).</summary>
    public LannoRexApp App => _app();
    /// <summary>The backend boundary: null without an app.</summary>
    public CloudService Cloud => App == null ? null : App.Cloud;
    /// <summary>The course picker page.</summary>
    public CourseMenu CourseMenu => _courseMenu();
    /// <summary>The statistics page.</summary>
    public StatsScreen Stats => _stats();

    /// <summary>Quick-settings draft.</summary>
    public LannoRex.Core.LannoRexSettings Draft { get; set; }

    /// <summary>How many cards the saved roster holds, at least one.</summary>
    public int SavedPlayerCount => App != null && App.Settings != null && App.Settings.players != null
        ? Math.Max(1, App.Settings.players.Count) : 1;

    /// <summary>
    /// Each read calls back into the owner, so these are live values that can change between two
    /// reads.
    /// </summary>
    public bool Bound => _bound();
    public bool IsOpen => _open();
    public void SetOpen(bool open) => _setOpen(open);
    public void ShowMain() => _showMain();

    /// <summary>The rail the pages live on (assigned when the UI builds).</summary>
    public HomeRail Rail { get; set; }
    /// <summary>The landing page host.</summary>
    public LandingHost Landing { get; set; }

    // The pages (assigned in the build).
    public ProfileStrip Strip { get; set; }
    public SettingsScreen Settings { get; set; }
    public PlayersScreen Players { get; set; }
    public ConditionsScreen Conditions { get; set; }
    public ControlsScreen Controls { get; set; }
    public HelpScreen Help { get; set; }
    public WelcomeScreen Welcome { get; set; }
    public MenuDestinations Destinations { get; set; }
    public AccountScreen Account { get; set; }
    public AccountSignIn SignIn { get; set; }
    public SessionGate Gate { get; set; }
    public LicenseGate License { get; set; }
    public RoundHistoryScreen Rounds { get; set; }
    public TourWeekScreen Tour { get; set; }
    public AwardsScreen Awards { get; set; }
    public FriendsScreen Friends { get; set; }
    public MatchesScreen Matches { get; set; }
    public LobbyScreen Lobby { get; set; }
    public RoundWatchStarter Watch { get; set; }
    /// <summary>
    /// Called once the panel is built; a rebuild attaches the new elements, replacing the old ones.
    /// </summary>
    public void Attach(VisualElement overlay, VisualElement main, Label subtitle)
    {
        Overlay = overlay;
        Main = main;
        Subtitle = subtitle;
    }
}
