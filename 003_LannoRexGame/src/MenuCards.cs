/*
 * Builds and drives parts of a pause menu in UI Toolkit. MenuCards moves a settings page's
 * existing children into titled card boxes, rewrites each setting row's label and replaces a
 * two-button ON/OFF or SHOW/HIDE choice with one switch. Its Sync then reads what Arrange and
 * Dress left behind to refresh switches, held-back cards and the show-more button, with static
 * tables keyed by page name or element carrying state between the calls. MenuDestinations wires
 * named menu buttons to scene loads and decides which are visible for the active scene. MenuNav
 * works out pad focus moves on a grid or among screen rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
/// <summary>Sorts a settings page into cards and adds the switches its rows call for, without
/// editing the page's own UXML.</summary>
internal static class MenuCards
{
    public const string CardClass = "setting-card";
    public const string MoreCardClass = "setting-card--more";
    public const string SwitchClass = "setting-switch";
    public const string SwitchOnClass = "setting-switch--on";
    const string DressedClass = "setting-row--dressed";
    const string ToggleClass = "setting-more-toggle";
    const string SelectedClass = "type-button--selected";
    /// <summary>
    /// Page names whose held-back cards are currently open; keyed by name, so any two pages sharing
    /// a name share one open state.
    /// </summary>
    static readonly HashSet<string> s_open = new HashSet<string>();
    /// <summary>
    /// Maps a dressed row to its label text from before Dress rewrote it; the weak table does not
    /// keep rows alive.
    /// </summary>
    static readonly ConditionalWeakTable<VisualElement, string> s_keys = new ConditionalWeakTable<VisualElement, string>();
    /// <summary>
    /// Maps each switch to the two hidden choice buttons it stands in for, in their order, first
    /// then second.
    /// </summary>
    static readonly ConditionalWeakTable<Button, Button[]> s_pairs = new ConditionalWeakTable<Button, Button[]>();
    /// <summary>
    /// Each inner pair is matched in order, so the first word must be on the first button.
    /// </summary>
    static readonly string[][] s_switchWords = new[] { new[] { "ON", "OFF" }, new[] { "SHOW", "HIDE" } };

    /// <summary>A boxed run of rows, titled when it has a title and held behind the show-more
    /// button when <see cref="More"/> is set. Name rows by their setting key, else their sentence,
    /// or by "#" and the element's name; the children after a named row go with it, and groups no
    /// card names land in the last card that is not held back.</summary>
    public sealed class Card
    {
        public Card(string title, bool more, params string[] items)
        {
            Title = title;
            More = more;
            // A null item list becomes empty, so Arrange's SelectMany and item loop need no null
            // checks.
            Items = items ?? new string[0];
        }

        public string Title { get; }
        public bool More { get; }
        public IReadOnlyList<string> Items { get; }
    }

    /// <summary>Boxes a page's rows into the given cards, at most once per page.</summary>
    public static void Arrange(VisualElement page, IReadOnlyList<Card> cards)
    {
        // Q searches all descendants, so once any card exists under the page the call does
        // nothing; this keeps a second Arrange from boxing boxes.
        if (page == null || cards == null || cards.Count == 0 || page.Q(null, CardClass) != null) return;
        var listed = new HashSet<string>(cards.SelectMany(c => c.Items));
        var loose = new Dictionary<string, List<VisualElement>>();
        var order = new List<string>();
        var pending = new List<VisualElement>();
        List<VisualElement> group = null;
        // Groups children: a listed child starts a group, unlisted or repeated ids join the
        // current group, and anything before the first listed child waits in pending. For example,
        // children [intro, A, noteA, B] with A and B listed give pending [intro], A:[A, noteA],
        // B:[B].
        foreach (var child in page.Children().ToList())
        {
            var id = IdOf(child, listed);
            if (id != null && !loose.ContainsKey(id)) { group = new List<VisualElement> { child }; loose[id] = group; order.Add(id); }
            else if (group != null) group.Add(child);
            else pending.Add(child);
        }
        var built = new List<VisualElement>();
        VisualElement first = null, last = null;
        bool hasMore = false;
        foreach (var card in cards)
        {
            // For example, page "Audio" and title "Sound FX" give "card-audio-sound-fx"; untitled
            // cards on one page all end in "-more".
            var box = new VisualElement { name = "card-" + Slug(page.name) + "-" + Slug(card.Title ?? "more") };
            box.AddToClassList(CardClass);
            if (card.More) { box.AddToClassList(MoreCardClass); hasMore = true; }
            if (!string.IsNullOrEmpty(card.Title))
            {
                var title = new Label(card.Title) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("setting-card__title");
                box.Add(title);
            }
            // Children seen before any listed row go to the first card, whether or not that card
            // is held back.
            if (first == null)
            {
                first = box;
                foreach (var item in pending) box.Add(item);
            }
            // Each group is removed once placed, so an item named by two cards lands only in the
            // first; items with no group are skipped.
            foreach (var item in card.Items)
                if (loose.TryGetValue(item, out var kept))
                {
                    foreach (var child in kept) box.Add(child);
                    loose.Remove(item);
                }
            // Remembers the latest card that is not held back, which receives leftover groups
            // below.
            if (!card.More) last = box;
            built.Add(box);
        }
        // Groups no card named keep their page order and go to the last card that is not held
        // back, or to the first card when every card is held back.
        foreach (var id in order)
            if (loose.TryGetValue(id, out var kept))
                foreach (var child in kept) (last ?? first).Add(child);
        Button openMore = null;
        if (hasMore)
        {
            var name = page.name;
            // The closure captures the page's name at arrange time and flips its entry in s_open
            // before resyncing that page.
            openMore = new Button(() => { if (!s_open.Remove(name)) s_open.Add(name); Sync(page); }) { name = "settings-more-" + Slug(name) };
            openMore.AddToClassList("menu-button");
            openMore.AddToClassList("menu-button--quiet");
            openMore.AddToClassList(ToggleClass);
        }
        // Adding an element elsewhere removes it from its old parent, so every original child has
        // already left the page; it now receives the boxes in card order, with the show-more
        // button placed just before the first held-back card.
        foreach (var box in built)
        {
            if (openMore != null && openMore.parent == null && box.ClassListContains(MoreCardClass))
                page.Add(openMore);
            page.Add(box);
        }
    }

    public static bool IsOpen(VisualElement page) => page != null && s_open.Contains(page.name);

    /// <summary>Which setting a row is about, by the label it had before it was dressed.</summary>
    public static string KeyOf(VisualElement row) => row != null && s_keys.TryGetValue(row, out var key) ? key : null;

    public const string FewerText = "SHOW FEWER SETTINGS";

    /// <summary>
    /// For example, 1 gives "SHOW 1 MORE SETTING" and 3 gives "SHOW 3 MORE SETTINGS".
    /// </summary>
    public static string MoreText(int count) => "SHOW " + count + (count == 1 ? " MORE SETTING" : " MORE SETTINGS");

    /// <summary>Dresses each of a page's rows once: keeps its original label as its key, shows its
    /// sentence with any explanation under it, and gives a two-way choice a switch.</summary>
    public static void Dress(VisualElement scope)
    {
        if (scope == null) return;
        // Query also finds nested rows; the list is a snapshot because the loop inserts new
        // elements into rows.
        foreach (var row in scope.Query<VisualElement>(className: "setting-row").ToList())
        {
            if (row.ClassListContains(DressedClass)) continue;
            // The mark is set before the label check, so a row without a label is also skipped on
            // later calls.
            row.AddToClassList(DressedClass);
            var label = DirectLabel(row);
            if (label == null) continue;
            var sentence = label.text ?? string.Empty;
            // The raw text is kept before the label is rewritten, so IdOf can still match the row
            // to card items by that text after dressing.
            s_keys.AddOrUpdate(row, sentence);
            label.text = SettingNames.Sentence(sentence);
            var hint = SettingExplain.For(sentence);
            // With an explanation, the label moves into a new text column at its old index with
            // the note below it; DirectLabel looks inside that column to find the label again.
            if (hint != null)
            {
                var text = new VisualElement { pickingMode = PickingMode.Ignore };
                text.AddToClassList("setting-text");
                row.Insert(row.IndexOf(label), text);
                text.Add(label);
                var note = new Label(hint) { pickingMode = PickingMode.Ignore };
                note.AddToClassList("setting-line");
                text.Add(note);
            }
            var choice = row.Children().FirstOrDefault(c => c.ClassListContains("setting-choice"));
            // A stacked row whose choice has at most four children goes back to the plain row
            // layout.
            if (choice != null && row.ClassListContains("setting-row--stacked") && choice.childCount <= 4)
                row.RemoveFromClassList("setting-row--stacked");
            if (choice != null) MakeSwitch(row, choice);
        }
    }

    /// <summary>Brings the switches in line with their buttons, shows or hides the held-back cards
    /// with the count on their button, and hides cards left empty.</summary>
    public static void Sync(VisualElement scope)
    {
        if (scope == null) return;
        // A switch shows on when its first button is selected and is enabled only while both
        // buttons are enabled in their own right; switches without a recorded pair are left alone.
        foreach (var toggle in scope.Query<Button>(className: SwitchClass).ToList())
        {
            if (!s_pairs.TryGetValue(toggle, out var pair)) continue;
            toggle.EnableInClassList(SwitchOnClass, pair[0].ClassListContains(SelectedClass));
            toggle.SetEnabled(pair[0].enabledSelf && pair[1].enabledSelf);
        }
        // Each show-more button's parent is its page. The hidden count takes every row in a
        // held-back card that is visible within that card, whether the card is open or not, and a
        // held-back card shows only while open and holding a visible item.
        foreach (var toggle in scope.Query<Button>(className: ToggleClass).ToList())
        {
            var page = toggle.parent;
            var shown = s_open.Contains(page.name);
            int hidden = 0;
            foreach (var box in page.Children().Where(c => c.ClassListContains(MoreCardClass)))
            {
                int items = ShownItems(box);
                hidden += box.Query<VisualElement>(className: "setting-row").ToList()
                    .Count(r => r.style.display != DisplayStyle.None && Shown(r, box));
                box.style.display = shown && items > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
            toggle.text = shown ? FewerText : MoreText(hidden);
            // The button disappears when held-back cards have no rows to reveal, unless they are
            // open, so the page can still be closed.
            toggle.style.display = hidden > 0 || shown ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // Ordinary cards left with no visible item are hidden.
        foreach (var card in scope.Query<VisualElement>(className: CardClass).ToList())
            if (!card.ClassListContains(MoreCardClass))
                card.style.display = ShownItems(card) > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Counts a card's direct children other than its title that are not hidden; a Label with empty
    /// text counts as empty. For example, a title, an empty Label and one visible row give 1.
    /// </summary>
    static int ShownItems(VisualElement box)
    {
        int count = 0;
        foreach (var c in box.Children())
            if (!c.ClassListContains("setting-card__title") && c.style.display != DisplayStyle.None)
            {
                var emptied = c as Label;
                if (emptied == null || !string.IsNullOrEmpty(emptied.text)) count++;
            }
        return count;
    }

    /// <summary>True unless the element, or a parent of it below the card, is hidden.</summary>
    static bool Shown(VisualElement element, VisualElement card)
    {
        // Walks up from the element and stops at the card; an element outside the card is checked
        // up to the root.
        for (var s = element; s != null && s != card; s = s.parent)
            if (s.style.display == DisplayStyle.None) return false;
        return true;
    }

    static void MakeSwitch(VisualElement row, VisualElement choice)
    {
        // Query includes nested buttons too, so the choice must hold exactly two buttons in all,
        // with texts in switch order.
        var pair = choice.Query<Button>().ToList();
        if (pair.Count != 2 || !IsSwitchPair(pair[0].text, pair[1].text)) return;
        var first = pair[0];
        var second = pair[1];
        var toggle = new Button { name = (first.name ?? "setting") + "-switch" };
        toggle.AddToClassList(SwitchClass);
        var knob = new VisualElement { pickingMode = PickingMode.Ignore };
        knob.AddToClassList("setting-switch__knob");
        toggle.Add(knob);
        // A click presses whichever button is not selected: with the first selected it presses the
        // second, otherwise the first. The switch's own look changes only on the next Sync.
        toggle.clicked += () => Press(first.ClassListContains(SelectedClass) ? second : first);
        s_pairs.AddOrUpdate(toggle, new[] { first, second });
        // The choice is hidden, not removed, so its buttons stay in the tree and keep their own
        // handlers for Press to run.
        choice.style.display = DisplayStyle.None;
        row.Insert(row.IndexOf(choice) + 1, toggle);
    }

    /// <summary>True only for choices a switch may stand in for.</summary>
    public static bool IsSwitchPair(string first, string second)
    {
        // Matching is exact and case-sensitive, so "OFF" then "ON" or "on" then "off" returns
        // false.
        foreach (var words in s_switchWords)
            if (first == words[0] && second == words[1]) return true;
        return false;
    }

    /// <summary>Runs a button's own action, so it behaves as a click does.</summary>
    public static void Press(Button button)
    {
        if (button == null) return;
        // The pooled event is returned to its pool when the using block disposes it.
        using (var submit = NavigationSubmitEvent.GetPooled())
        {
            submit.target = button;
            button.SendEvent(submit);
        }
    }

    /// <summary>The name a card lists a page's child under: "#" and its element name, or a row's
    /// key or label.</summary>
    static string IdOf(VisualElement child, HashSet<string> listed)
    {
        // A "#"-name entry is checked first and applies to any child; otherwise only setting rows
        // can match.
        if (!string.IsNullOrEmpty(child.name) && listed.Contains("#" + child.name)) return "#" + child.name;
        if (!child.ClassListContains("setting-row")) return null;
        var label = DirectLabel(child);
        // The stored key wins over the current label text, because Dress may have rewritten that
        // text.
        var id = KeyOf(child) ?? label?.text;
        return id != null && listed.Contains(id) ? id : null;
    }

    /// <summary>A row's label, also when the row dresses it into a text and note column; a
    /// nested row's own label is never mistaken for this row's.</summary>
    static Label DirectLabel(VisualElement row)
    {
        // Only direct children are checked, plus the label inside a dressed text column, so labels
        // of nested rows are never returned.
        foreach (var child in row.Children())
        {
            if (child is Label direct && direct.ClassListContains("setting-label")) return direct;
            if (child.ClassListContains("setting-text")) return child.Q<Label>(null, "setting-label");
        }
        return null;
    }

    /// <summary>
    /// For example, "  Sound FX " becomes "sound-fx"; null becomes empty.
    /// </summary>
    static string Slug(string text) => (text ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '-');
}

/// <summary>Where the menu's buttons send the game, so the rail and the overlay share one set.</summary>
internal sealed class MenuDestinations : MenuPart
{
    /// <summary>
    /// These are delegates, so the hole and scene names are read fresh on each use rather than
    /// fixed at construction.
    /// </summary>
    readonly Func<HoleController> _hole;
    readonly Func<string> _rangeScene;
    readonly Func<string> _courseScene;
    readonly string _showcaseScene;

    public MenuDestinations(PauseMenuContext menu, Func<HoleController> hole, Func<string> rangeScene,
        Func<string> courseScene, string showcaseScene) : base(menu)
    {
        _hole = hole;
        _rangeScene = rangeScene;
        _courseScene = courseScene;
        _showcaseScene = showcaseScene;
    }

    public void Bind(VisualElement root)
    {
        Bind(root, "menu-restart", RestartHole);
        Bind(root, "menu-end-activity", ReturnToActivities);
        Bind(root, "menu-quit-drill", QuitDrill);
        Bind(root, "menu-stop-watching", StopWatching);
        Bind(root, "menu-range", GoToRangeFromMenu);
        // Showcase and course buttons go through Menu.License.Require with GameFeature.Courses and
        // a name for the gated content.
        Bind(root, "menu-showcase", () => Menu.License.Require(GameFeature.Courses, PlayShowcase, "the showcase hole"));
        Bind(root, "menu-course", () => Menu.License.Require(GameFeature.Courses, OpenCourses, "the courses"));
        var stats = root.Q<Button>("menu-stats");
        // The statistics button is hidden when there is no stats screen; OpenStatistics checks for
        // it again on click.
        SetVisible(stats, Menu.Stats != null);
        Bind(stats, OpenStatistics);
        Bind(root, "menu-quit", Quit);
    }

    /// <summary>Offers only what fits the scene and mode.</summary>
    public void OfferWhatFits(VisualElement root)
    {
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        var courses = _courseScene();
        var hole = _hole();
        // Drill, watching and short-game modes count only when the active scene is the course
        // scene.
        bool drill = scene == courses && CourseDrill.IsSelected;
        bool watching = scene == courses && RoundWatch.IsSelected;
        bool shortGame = scene == courses && ShortGameSession.IsSelected;

        SetVisible(root.Q<Button>("menu-restart"),
            hole != null && hole.CanRestart && !drill && !watching && !shortGame);
        var quitDrill = root.Q<Button>("menu-quit-drill");
        // Quit-drill and stop-watching are hidden here in every case, yet the quit-drill text is
        // still kept current.
        SetVisible(quitDrill, false);
        if (quitDrill != null) quitDrill.text = shortGame && !drill ? "END SHORT GAME" : "QUIT DRILL";
        SetVisible(root.Q<Button>("menu-stop-watching"), false);
        var challenge = UnityEngine.Object.FindFirstObjectByType<SkillsChallenge>();
        var endActivity = root.Q<Button>("menu-end-activity");
        // End-activity shows unless a home return is pending, whenever a course mode is on, the
        // course scene is active or a skills challenge has a game running.
        SetVisible(endActivity, !PauseMenu.HomePending
            && (drill || shortGame || watching || scene == courses || challenge?.Game != null));
        if (endActivity != null)
            endActivity.text = watching ? "STOP WATCHING"
                : drill ? "END DRILL"
                : shortGame ? "END SHORT GAME"
                : scene == courses ? "END ROUND" : "END GAME";
        SetVisible(root.Q<Button>("menu-range"), true);
        // The showcase button hides while the signature hole is already being played as a plain
        // round, or when the course scene cannot be loaded.
        bool signature = scene == courses && LannoRex.Core.SignatureHole.Is(CoursePlayer.Selected) && !drill && !watching && !shortGame;
        SetVisible(root.Q<Button>("menu-showcase"), !signature && UnityEngine.Application.CanStreamedLevelBeLoaded(courses));
        SetVisible(root.Q<Button>("menu-course"),
            UnityEngine.Application.CanStreamedLevelBeLoaded(courses) && (Menu.CourseMenu != null || scene != courses));
    }

    void PlayShowcase()
    {
        Menu.SetOpen(false);
        RoundStarter.Start(LannoRex.Core.SignatureHole.Create(), null, null, _courseScene());
    }

    public void OpenCourses()
    {
        var courseMenu = Menu.CourseMenu;
        // Without a course menu overlay the course scene is loaded directly instead.
        if (courseMenu == null) { LoadScene(_courseScene()); return; }
        Menu.Rail.BlurMenuFocus();
        Menu.Overlay.style.display = DisplayStyle.None;
        // On close, the pause overlay and focus come back only if the menu is still open by then.
        courseMenu.Open(() =>
        {
            if (!Menu.IsOpen) return;
            Menu.ShowMain();
            Menu.Overlay.style.display = DisplayStyle.Flex;
            Menu.Rail.RestoreFocus(50);
        });
    }

    public void OpenStatistics()
    {
        StatsScreen screen = Menu.Stats;
        if (!Menu.Bound || screen == null || screen.IsOpen) return;
        // When opened from play, the menu is opened just to host the screen and is closed again
        // when the screen closes.
        bool fromGame = !Menu.IsOpen;
        if (fromGame) Menu.SetOpen(true);
        Menu.Rail.BlurMenuFocus();
        Menu.Overlay.style.display = DisplayStyle.None;
        screen.Open(() =>
        {
            if (!Menu.IsOpen) return;
            if (fromGame) { Menu.SetOpen(false); return; }
            Menu.ShowMain();
            Menu.Overlay.style.display = DisplayStyle.Flex;
            Menu.Rail.RestoreFocus(50);
        });
    }

    public void GoToRange() { if (Menu.Bound) LoadScene(_rangeScene()); }

    /// <summary>
    /// Like GoToRange, but LoadScene also asks for the activity menu to open.
    /// </summary>
    public void ReturnToActivities() { if (Menu.Bound) LoadScene(_rangeScene(), openActivityMenu: true); }

    void RestartHole()
    {
        var hole = _hole();
        Menu.SetOpen(false);
        if (hole != null) hole.RequestRestart();
    }

    void QuitDrill()
    {
        CourseDrill.Clear();
        ShortGameSession.Clear();
        ReturnToActivities();
    }

    void StopWatching()
    {
        RoundWatch.Clear();
        ReturnToActivities();
    }

    /// <summary>
    /// Unlike GoToRange, this button path does not check Menu.Bound.
    /// </summary>
    void GoToRangeFromMenu() => LoadScene(_rangeScene());

    void LoadScene(string sceneName, bool openActivityMenu = false)
    {
        // Already on the range scene: nothing reloads; any skills challenge ends, a new activity
        // begins and the menu opens only when the activity menu was asked for.
        if (sceneName == _rangeScene() && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == sceneName)
        {
            UnityEngine.Object.FindFirstObjectByType<SkillsChallenge>()?.EndGame();
            PauseMenu.BeginActivity();
            Menu.SetOpen(openActivityMenu);
            if (openActivityMenu) Menu.ShowMain();
            return;
        }
        // A scene missing from the build leaves every mode and flag untouched and only reports on
        // the subtitle.
        if (!UnityEngine.Application.CanStreamedLevelBeLoaded(sceneName))
        {
            if (Menu.Subtitle != null)
                Menu.Subtitle.text = "SCENE '" + sceneName.ToUpperInvariant() + "' IS NOT IN THE BUILD  ·  RUN TOOLS > LANNOREX > SCENES";
            return;
        }
        // A drill selection is kept when heading to the course scene, where OfferWhatFits reads
        // it; watching and short-game selections are always cleared.
        if (sceneName != _courseScene()) CourseDrill.Clear();
        RoundWatch.Clear();
        ShortGameSession.Clear();
        GameInput.MenuOpen = false;
        if (openActivityMenu) PauseMenu.RequestActivityMenu();
        else PauseMenu.BeginActivity();
        // The curtain shows the selected course name and "HOLE 1" for the course scene, blank text
        // for the activity menu, else "PRACTICE" with a showcase or driving-range label.
        if (sceneName == _courseScene())
            ScreenCurtain.Load(sceneName, CoursePlayer.Selected != null ? CoursePlayer.Selected.name : string.Empty, "HOLE 1", string.Empty);
        else if (openActivityMenu)
            ScreenCurtain.Load(sceneName, string.Empty, string.Empty, string.Empty);
        else
            ScreenCurtain.Load(sceneName, "PRACTICE", sceneName == _showcaseScene ? "SHOWCASE HOLE" : "DRIVING RANGE", string.Empty);
    }

    static void Quit() => UnityEngine.Application.Quit();
}

/// <summary>Picks where a pad's press moves focus in a screen, either as a cell on a grid or as
/// one of a set of boxes.</summary>
public static class MenuNav
{
    /// <summary>Where one press lands on a grid, both dimensions clamped. A row shorter than the
    /// one before it pulls the column in; the column on the way back is the caller's to remember,
    /// so a detour to a short row does not throw it away.</summary>
    public static void Next(int row, int column, int[] rowLengths, NavigationMoveEvent.Direction direction,
        out int newRow, out int newColumn)
    {
        newRow = row;
        newColumn = column;
        // Row must index rowLengths for Right and Next. With no rows, the position is returned
        // unchanged.
        if (rowLengths == null || rowLengths.Length == 0) return;
        switch (direction)
        {
            // Up and Down fall through to the clamp, so rowLengths {4, 2} at (0, 3) going Down
            // gives (1, 1).
            case NavigationMoveEvent.Direction.Up:
                newRow = Math.Max(0, row - 1);
                break;
            case NavigationMoveEvent.Direction.Down:
                newRow = Math.Min(rowLengths.Length - 1, row + 1);
                break;
            case NavigationMoveEvent.Direction.Left:
                newColumn = Math.Max(0, column - 1);
                break;
            case NavigationMoveEvent.Direction.Right:
                newColumn = Math.Min(rowLengths[row] - 1, column + 1);
                break;
            // Next and Previous run across row ends but stop at the grid's ends, and return before
            // the clamp: with {4, 2}, Next from (0, 3) gives (1, 0) and Previous from (1, 0) gives
            // (0, 3).
            case NavigationMoveEvent.Direction.Next:
                if (column + 1 < rowLengths[row]) newColumn = column + 1;
                else if (row + 1 < rowLengths.Length) { newRow = row + 1; newColumn = 0; }
                return;
            case NavigationMoveEvent.Direction.Previous:
                if (column > 0) newColumn = column - 1;
                else if (row > 0) { newRow = row - 1; newColumn = rowLengths[newRow] - 1; }
                return;
        }
        // A row of length zero clamps the column to 0 rather than -1.
        newColumn = Math.Max(0, Math.Min(rowLengths[newRow] - 1, newColumn));
    }
    /// <summary>The index of the box one press from <paramref name="from"/>, or -1 when nothing
    /// lies that way. <see cref="NavigationMoveEvent.Direction.Next"/> and Previous step through
    /// the boxes in their order, wrapping round.</summary>
    public static int Nearest(int from, IList<UnityEngine.Rect> boxes, NavigationMoveEvent.Direction direction)
    {
        if (boxes == null || from < 0 || from >= boxes.Count) return -1;
        int count = boxes.Count;
        switch (direction)
        {
            case NavigationMoveEvent.Direction.Next:
                // With three boxes, Next from 2 gives 0 and Previous from 0 gives 2; a single box
                // has nowhere to go.
                return count > 1 ? (from + 1) % count : -1;
            case NavigationMoveEvent.Direction.Previous:
                return count > 1 ? (from + count - 1) % count : -1;
        }
        UnityEngine.Rect at = boxes[from];
        // Left and Right require boxes to overlap vertically; Up and Down accept boxes that do not
        // line up, with a heavy penalty.
        bool horizontal = direction == NavigationMoveEvent.Direction.Left || direction == NavigationMoveEvent.Direction.Right;
        int best = -1;
        float bestScore = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            if (i == from) continue;
            UnityEngine.Rect box = boxes[i];
            float gap;
            switch (direction)
            {
                // Gap is the distance from this box's leading edge to the candidate's near edge,
                // negative when they overlap.
                case NavigationMoveEvent.Direction.Up: gap = at.yMin - box.yMax; break;
                case NavigationMoveEvent.Direction.Down: gap = box.yMin - at.yMax; break;
                case NavigationMoveEvent.Direction.Left: gap = at.xMin - box.xMax; break;
                case NavigationMoveEvent.Direction.Right: gap = box.xMin - at.xMax; break;
                default: return -1;
            }
            // Touching or barely apart still counts as that way.
            if (gap < -1f) continue;
            bool aligned = horizontal ? box.yMin < at.yMax && box.yMax > at.yMin : box.xMin < at.xMax && box.xMax > at.xMin;
            if (horizontal && !aligned) continue;
            float sideways = horizontal ? Math.Abs(box.center.y - at.center.y) : Math.Abs(box.center.x - at.center.x);
            // A box reads as farther the further it strays sideways, and far farther when it does not line up.
            float score = Math.Max(0f, gap) + 2f * sideways + (aligned ? 0f : 100000f);
            if (score < bestScore) { bestScore = score; best = i; }
        }
        return best;
    }
}
}
