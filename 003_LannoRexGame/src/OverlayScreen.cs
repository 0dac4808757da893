using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game;

/// <summary>
/// A menu screen that scopes itself to one player, shown full screen in place
/// of the menu.
///
/// Shared behaviour of such screens: the player chip row and its selection,
/// cancel handling (closes the screen), stick navigation between the stops
/// inside the overlay, and the show/hide with a short delay before the
/// opening slide.
/// </summary>
internal abstract class OverlayScreen : MenuPart
{
    protected OverlayScreen(PauseMenuContext menu) : base(menu) { }

    protected const string HiddenClass = "menu-overlay--hidden";

    protected VisualElement Overlay;
    protected VisualElement PlayerChips;

    /// <summary>
    /// One button per chip, in chip order; index i here is chip slot i.
    /// </summary>
    protected readonly List<Button> ChipButtons = new();

    /// <summary>The chip the screen is scoped to: 0..3, index into Players.</summary>
    protected int Chip;
    /// <summary>
    /// The handoff for this opening only; it is cleared on close and on bind, so it runs at most
    /// once.
    /// </summary>
    private System.Action _closed;

    protected abstract void Render();

    /// <summary>Frame of the last close: a cancel press still draining its key-repeat
    /// after the overlay shut must not bounce the player back to the rail.</summary>
    public int ClosedAtFrame { get; private set; } = -1;
    public bool IsOpen { get; private set; }

    /// <summary>The players the overlay offers: the saved roster up to four
    /// (always at least one).</summary>
    protected virtual IReadOnlyList<PlayerProfile> Players
    {
        get
        {
            // A fresh list each read; callers that need a stable count should read it once, as
            // RenderChips does.
            var list = new List<PlayerProfile>();
            var roster = App != null && App.Settings != null ? App.Settings.players : null;
            // Capped at four entries, so chip indices stay in the range 0 to 3.
            for (int i = 0; roster != null && i < roster.Count && list.Count < 4; i++)
                list.Add(roster[i] ?? new PlayerProfile { name = $"Player {i + 1}" });
            // An empty or missing roster still gives one player, so Players.Count - 1 is never
            // negative in the clamps below.
            if (list.Count == 0) list.Add(App != null && App.Settings != null
                ? App.Settings.PlayerAt(0) : new PlayerProfile());
            return list;
        }
    }

    /// <summary>The profile the chips are on.</summary>
    protected PlayerProfile ChipPlayer
    {
        // Clamped because the roster may have shrunk since Chip was set.
        get { var list = Players; return list[Mathf.Clamp(Chip, 0, list.Count - 1)]; }
    }

    /// <summary>That profile's signed-in account on this machine, or null.</summary>
    protected CloudSeat ChipSeat => SeatOf(ChipPlayer);

    /// <summary>
    /// Names the overlay and its chip row. False when the root does not
    /// hold the overlay.
    /// </summary>
    protected bool BindOverlay(VisualElement root, string overlayName, string chipsName)
    {
        // Binding resets all open state because it follows a rebuild; otherwise a stale handoff or
        // stale chip buttons from the old tree would survive.
        IsOpen = false;
        _closed = null;
        ChipButtons.Clear();
        _chipsShown = null;
        Overlay = root.Q<VisualElement>(overlayName);
        if (Overlay == null) return false;
        PlayerChips = root.Q<VisualElement>(chipsName);
        Overlay.RegisterCallback<NavigationCancelEvent>(evt =>
        {
            // The callback stays registered while the overlay is shut, so this guard keeps a
            // cancel from closing it twice.
            if (!IsOpen) return;                  // cancel on the rail is not ours
            evt.StopPropagation();                // ours alone: it must not close anything else
            Close();
        });
        // out of the tree until opened
        Overlay.style.display = DisplayStyle.None;
        Overlay.AddToClassList(HiddenClass);
        return true;
    }

    /// <summary>Forget the overlay: it was torn down with its root, and the
    /// instance belongs to the next build, which binds fresh.</summary>
    public virtual void Disable()
    {
        IsOpen = false;
        _closed = null;
    }

    /// <summary>
    /// Opens full screen in place of the menu, scoped to a chip.
    /// <paramref name="closed"/> names the handoff taken on close, the rail by default.
    /// </summary>
    protected void OpenOverlay(int slot, System.Action closed)
    {
        // Opening again while open would overwrite the pending close handoff, so a repeat call is
        // ignored.
        if (!Menu.Bound || Overlay == null || IsOpen) return;
        if (!Menu.IsOpen) Menu.SetOpen(true);
        // The menu returns to its main page before hiding, so the close handoff back to the rail
        // lands on the main rows.
        Menu.ShowMain();                                   // land wherever the menu was, not deep inside a screen
        Menu.Rail.BlurMenuFocus();
        Menu.Overlay.style.display = DisplayStyle.None;    // the menu steps aside
        IsOpen = true;
        // Without a handoff given, closing returns to the rail.
        _closed = closed ?? new System.Action(BackToRail);
        // The slot is clamped to the current roster, so a stale index opens on the last player.
        Chip = Mathf.Clamp(slot, 0, Players.Count - 1);
        OnOpened();
        Render();
        // The element shows at once but still carries the hidden class, so dropping the class 20
        // ms later plays the opening transition instead of appearing in place.
        Overlay.style.display = DisplayStyle.Flex;         // in the tree, still hidden by class
        Overlay.schedule.Execute(() =>                     // ...then unfurl, a moment later
        {
            // A close inside those 20 ms leaves the class on, so a quick cancel never unfurls a
            // shut overlay.
            if (IsOpen) Overlay.RemoveFromClassList(HiddenClass);
        }).ExecuteLater(20);
        // Focus waits 50 ms, until after the unfurl is scheduled and the rendered content exists.
        Overlay.schedule.Execute(FocusFirst).ExecuteLater(50);
    }

    public void Close()
    {
        if (Overlay == null || !IsOpen) return;
        IsOpen = false;
        // Recorded before the handoff runs, so code the handoff reaches already sees this frame as
        // the close.
        ClosedAtFrame = Time.frameCount;
        var focusElement = Overlay.panel?.focusController?.focusedElement as VisualElement;
        // Focus is released only when it sits inside the overlay; otherwise a hidden element would
        // keep keyboard focus.
        if (focusElement != null && Overlay.Contains(focusElement)) focusElement.Blur();
        Overlay.AddToClassList(HiddenClass);
        Overlay.style.display = DisplayStyle.None;
        OnClosed();
        // Cleared before the handoff runs, so a handoff that opens an overlay again can set a new
        // handoff without this one wiping it.
        var handoff = _closed;
        _closed = null;
        handoff?.Invoke();
    }

    protected virtual void OnOpened() { }
    protected virtual void OnClosed() { }

    private void BackToRail()
    {
        // Checked at close time because the menu can close while the overlay is still open.
        if (!Menu.IsOpen) return;                          // the menu closed meanwhile: nothing to back to
        Menu.ShowMain();
        Menu.Overlay.style.display = DisplayStyle.Flex;    // the menu back on screen
        Menu.Rail.RestoreFocus(50);
    }

    // ---- shared player facts ---------------------------------------------------

    /// <summary>The profile's signed-in account on this machine, or null.</summary>
    protected CloudSeat SeatOf(PlayerProfile player)
    {
        var cloud = Cloud;
        // Returns null both when cloud is unconfigured and when the seat exists but is signed out,
        // so callers only check null.
        var seat = cloud != null && cloud.Configured ? cloud.SeatFor(player) : null;
        return seat != null && seat.IsSignedIn ? seat : null;
    }

    // ---- the chip row ----------------------------------------------------------

    /// <summary>
    /// The chips from <see cref="Players"/>: rebuilt only when a label
    /// changes, otherwise just reselected.
    /// </summary>
    protected void RenderChips()
    {
        if (PlayerChips == null) return;
        var players = Players;
        Chip = Mathf.Clamp(Chip, 0, players.Count - 1);
        var labels = new string[players.Count];
        for (int i = 0; i < players.Count; i++)
            labels[i] = RoundHistoryText.ChipLabel(players[i], i);
        var shown = string.Join("\n", labels);
        // Rebuilding only when the joined labels or the count change keeps focus on the existing
        // buttons across ordinary re-renders.
        if (shown != _chipsShown || ChipButtons.Count != players.Count)
        {
            _chipsShown = shown;
            PlayerChips.Clear();
            ChipButtons.Clear();
            for (int i = 0; i < labels.Length; i++)
            {
                // A copy per button; capturing i itself would give every button the final loop
                // value.
                int slot = i;
                var chip = new Button(() => SelectChip(slot)) { text = labels[i], enableRichText = false };
                chip.AddToClassList("type-button");
                chip.AddToClassList("stats-filter");
                PlayerChips.Add(chip);
                ChipButtons.Add(chip);
            }
        }
        for (int i = 0; i < ChipButtons.Count; i++)
            Select(ChipButtons[i], i == Chip);
    }

    private void SelectChip(int slot)
    {
        // Pressing the chip already selected does not re-render.
        if (!IsOpen || slot == Chip) return;
        Chip = slot;
        OnChipChanged();
        Render();
    }

    /// <summary>The chip moved, before the screen renders again.</summary>
    protected virtual void OnChipChanged() { }
    private string _chipsShown;

    // ---- names and navigation --------------------------------------------------

    /// <summary>The chip's name as it reads in copy: the seat's display name
    /// while signed in, else the profile's account name, else the profile name,
    /// "This player" when none is set.</summary>
    protected string ChipName(CloudSeat seat)
    {
        var player = ChipPlayer;
        if (seat != null && !string.IsNullOrWhiteSpace(seat.DisplayName)) return seat.DisplayName.Trim();
        if (player != null && !string.IsNullOrWhiteSpace(player.accountName))
            return player.accountName.Trim();
        if (player == null || string.IsNullOrWhiteSpace(player.name)) return "This player";
        return player.name.Trim();
    }

    /// <summary>
    /// A stick push with the overlay open: focus moves between the interactive
    /// stops inside the overlay, the rail never.
    /// </summary>
    public void Navigate(NavigationMoveEvent.Direction direction)
    {
        if (!IsOpen || Overlay == null) return;
        var stops = Stops();
        if (stops.Count == 0) return;

        var focused = Overlay.panel?.focusController?.focusedElement as VisualElement;
        int at = -1;
        // Contains counts a focused child too, such as the text element inside a TextField, as its
        // stop.
        for (int i = 0; i < stops.Count && focused != null; i++)
            if (stops[i] == focused || stops[i].Contains(focused)) { at = i; break; }

        // In a text field left and right move the caret, so only up and down leave it.
        if (at >= 0 && stops[at] is TextField &&
            (direction == NavigationMoveEvent.Direction.Right ||
             direction == NavigationMoveEvent.Direction.Left))
            return;                                // left/right belong to the field

        // With focus outside every stop, any direction goes to the first stop.
        int next = 0;
        if (at >= 0)
        {
            var rects = new Rect[stops.Count];
            for (int i = 0; i < stops.Count; i++) rects[i] = stops[i].worldBound;
            next = MenuNav.Nearest(at, rects, direction);
            if (next < 0) return;                 // nowhere that way
        }
        FocusStop(stops[next]);
    }

    /// <summary>Lands focus on an opened overlay: left alone when it is already
    /// inside, else the selected chip, else the first stop.</summary>
    protected virtual void FocusFirst()
    {
        if (!IsOpen) return;
        var focused = Overlay.panel?.focusController?.focusedElement as VisualElement;
        // Focus already inside the overlay stays where it is; otherwise the delayed call could
        // steal focus the player has just moved.
        if (focused != null && Overlay.Contains(focused)) return;
        if (Chip >= 0 && Chip < ChipButtons.Count) { ChipButtons[Chip].Focus(); return; }
        var stops = Stops();
        if (stops.Count > 0) FocusStop(stops[0]);
    }

    /// <summary>
    /// The overlay's interactive stops on screen, in draw order: buttons and
    /// fields that are enabled, focusable and actually shown (not hidden behind
    /// a display-none branch).
    /// </summary>
    protected List<VisualElement> Stops()
    {
        var stops = new List<VisualElement>();
        Overlay.Query<VisualElement>().ForEach(element =>
        {
            // Only buttons and text fields count as stops; other focusables are skipped.
            if (!(element is Button || element is TextField)) return;
            if (!element.enabledInHierarchy || !Shown(element)) return;
            if (element is Button b && !b.focusable) return;
            stops.Add(element);
        });
        return stops;
    }

    protected static void FocusStop(VisualElement stop)
    {
        if (stop is TextField field) field.Focus();
        else stop.Focus();
        // Scrolls the nearest scroll view so a stop reached by stick stays visible.
        stop.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(stop);
    }

    /// <summary>True when the element and every ancestor up to the overlay are
    /// displayed. Walks parents only, reading style and resolved display of each.</summary>
    private bool Shown(VisualElement element)
    {
        for (var at = element; at != null; at = at.parent)
        {
            // Both the inline style and the resolved style are checked, since a class can hide the
            // element without setting an inline style.
            if (at.style.display == DisplayStyle.None || at.resolvedStyle.display == DisplayStyle.None) return false;
            if (at == Overlay) return true;
        }
        // Reaching the root without meeting the overlay means the element is not in it.
        return false;
    }

    /// <summary>A non-pickable line in the overlay's type.</summary>
    protected static Label Line(string text, params string[] classes)
    {
        var label = new Label(text ?? string.Empty) { pickingMode = PickingMode.Ignore };
        label.enableRichText = false;
        foreach (var c in classes) label.AddToClassList(c);
        return label;
    }

    /// <summary>A menu button in the overlay's type, with its click handler.</summary>
    protected static Button ButtonFor(string text, System.Action pressed, params string[] classes)
    {
        var button = new Button(pressed) { text = text, enableRichText = false };
        button.AddToClassList("menu-button");
        foreach (var c in classes) button.AddToClassList(c);
        return button;
    }

    protected static Label Heading(string text) => Line(text, "online-heading");
}
