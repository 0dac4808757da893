/*
 * Shows a pause-menu overlay listing recorded rounds, with one chip per pad player along the top
 * and one row per round beneath. It opens either through the session gate on live pads, or from a
 * review scene that supplies its own players, sign-in states, plans and loads in place of cloud
 * seats. History comes from a single outstanding cloud task that Update polls every frame, and
 * answers go into a book queried by seat. Render rebuilds the whole view from the selected chip,
 * but recreates chip and row buttons only when their content changed. Focus moves across chips,
 * rows and footer buttons, and is put back after a rebuild removes the focused element.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    internal sealed class RoundHistoryScreen : MenuPart
    {
        /// <summary>
        /// Added whenever the overlay is hidden, and removed a short delay after it is shown again.
        /// </summary>
        private const string HiddenClass = "menu-overlay--hidden";
        private const string RowSelectedClass = "stats-row--selected";
        /// <summary>
        /// Holds each seat's loaded history and the one ask in flight; it is cleared on every open
        /// and close.
        /// </summary>
        private readonly RoundHistoryBook<CloudSeat> _book = new RoundHistoryBook<CloudSeat>();
        /// <summary>
        /// These two lists mirror the buttons on screen, so their indices are chip slots and view
        /// row indices for navigation and focus lookup.
        /// </summary>
        private readonly List<Button> _chipButtons = new List<Button>();
        private readonly List<Button> _rowButtons = new List<Button>();
        /// <summary>
        /// Snapshot of up to four pads from the last SeatsChanged call: the seat, an identity
        /// string and the plan, compared entry by entry to spot changes.
        /// </summary>
        private readonly CloudSeat[] _seenSeat = new CloudSeat[4];
        private readonly string[] _seenWho = new string[4];
        private readonly PlanTier[] _seenPlan = new PlanTier[4];
        private VisualElement _overlay, _players, _empty, _body, _headCounts;
        private ScrollView _rows;
        private Label _note, _emptyTitle, _emptyText, _legend, _footnote;
        private Button _more, _refresh, _close, _watch;
        /// <summary>
        /// Run once by Close and then dropped; Open sets it to BackToRail.
        /// </summary>
        private Action _closed;
        /// <summary>
        /// Non-null while showing a recorded round's players; in that mode nothing is fetched,
        /// watched or re-rendered by Update.
        /// </summary>
        private RoundHistoryReviewScene _review;
        /// <summary>
        /// Selected chip slot, clamped to the player count on every render.
        /// </summary>
        private int _chip;
        private string _selectedRoundId;
        /// <summary>
        /// Newline-joined chip labels the buttons were last built from; null forces a rebuild.
        /// </summary>
        private string _chipsShown;
        /// <summary>
        /// The load the rows were built from, compared by reference, so any new load object
        /// rebuilds the rows.
        /// </summary>
        private RoundHistoryLoad _rowsShown;
        private bool _countsShown;
        private string _watchNoteShown = string.Empty;
        /// <summary>
        /// Index of the row that last held focus, or -1 for none.
        /// </summary>
        private int _lastRow = -1;
        /// <summary>
        /// -1 makes the next SeatsChanged call report a change, whatever the pad count is.
        /// </summary>
        private int _seenCount = -1;
        /// <summary>
        /// The single request in flight and the service it went to; an answer from a service that
        /// is no longer current is dropped.
        /// </summary>
        private Task<CloudValue<RoundHistory>> _request;
        private CloudService _requestService;
        private CloudService _seenCloud;
        /// <summary>
        /// Frame of the last Close, or -1 if it has never closed.
        /// </summary>
        public int ClosedAtFrame { get; private set; } = -1;

        public RoundHistoryScreen(PauseMenuContext menu) : base(menu) { }

        public bool IsOpen { get; private set; }

        /// <summary>The pad's players: a review's own players when one is open, else up to four from the settings.</summary>
        private IReadOnlyList<PlayerProfile> Players
        {
            // With six pads in the settings, only the first four are returned; a null entry at
            // index 2 becomes a profile named "Player 3". A missing or empty list still yields one
            // profile, so callers can index slot 0.
            get
            {
                if (_review != null) return _review.Players;
                var list = new List<PlayerProfile>();
                var pad = App != null && App.Settings != null ? App.Settings.players : null;
                for (int i = 0; pad != null && i < pad.Count && list.Count < 4; i++) list.Add(pad[i] ?? new PlayerProfile { name = "Player " + (i + 1) });
                if (list.Count == 0) list.Add(App != null && App.Settings != null ? App.Settings.PlayerAt(0) : new PlayerProfile());
                return list;
            }
        }

        /// <summary>
        /// Resets per-root state first, because the buttons and cached labels belong to the
        /// previous visual tree.
        /// </summary>
        public void Bind(VisualElement root)
        {
            IsOpen = false;
            _review = null;
            _closed = null;
            _chipButtons.Clear();
            _rowButtons.Clear();
            _chipsShown = null;
            _rowsShown = null;
            _overlay = root.Q<VisualElement>("rounds-overlay");
            var button = root.Q<Button>("menu-rounds");
            // The menu's rounds button appears only when the overlay exists in this tree.
            SetVisible(button, _overlay != null);
            if (_overlay == null) return;
            _players = root.Q<VisualElement>("rounds-players");
            _empty = root.Q<VisualElement>("rounds-empty");
            _body = root.Q<VisualElement>("rounds-body");
            _headCounts = root.Q<VisualElement>("rounds-head-counts");
            _rows = root.Q<ScrollView>("rounds-rows");
            _note = root.Q<Label>("rounds-note");
            _emptyTitle = root.Q<Label>("rounds-empty-title");
            _emptyText = root.Q<Label>("rounds-empty-text");
            _legend = root.Q<Label>("rounds-legend");
            _footnote = root.Q<Label>("rounds-footnote");
            _more = root.Q<Button>("rounds-more");
            _watch = root.Q<Button>("rounds-watch");
            _refresh = root.Q<Button>("rounds-refresh");
            _close = root.Q<Button>("rounds-close");
            // These labels can carry account-supplied text, so it is shown as typed.
            foreach (var label in new[] { _note, _emptyTitle, _emptyText, _legend, _footnote })
                if (label != null) label.enableRichText = false;
            Bind(button, Show);
            Bind(_more, ShowMore);
            Bind(_watch, WatchSelected);
            Bind(_refresh, Reload);
            Bind(_close, Close);
            // Cancel closes only an open overlay, and the event is stopped so it reaches no other
            // handler.
            _overlay.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (!IsOpen) return;
                evt.StopPropagation();
                Close();
            });
            // Starts hidden both ways: with display none and with the hidden class.
            _overlay.style.display = DisplayStyle.None;
            _overlay.AddToClassList(HiddenClass);
        }

        /// <summary>
        /// Drops the open state without hiding the overlay or running the close callback.
        /// </summary>
        public void Disable()
        {
            IsOpen = false;
            _review = null;
            _closed = null;
        }

        /// <summary>
        /// Open runs only if the session gate calls back; "your rounds" is passed to the gate as
        /// the label.
        /// </summary>
        public void Show()
        {
            if (!Menu.Bound || _overlay == null) return;
            Menu.Gate.RequireSession(() => Open(null), "your rounds");
        }

        /// <summary>Opens onto a recorded round's players with that round picked.</summary>
        public bool ShowReview(RoundHistoryReviewScene scene)
        {
            if (scene == null || !Menu.Bound || _overlay == null) return false;
            // Closes first, because Open refuses to run while IsOpen is set.
            if (IsOpen) Close();
            Open(scene);
            // Reports whether the overlay actually opened.
            return IsOpen;
        }

        public void Close()
        {
            // IsOpen is cleared before anything else, so handlers that run during the close see it
            // as shut.
            if (_overlay == null || !IsOpen) return;
            IsOpen = false;
            _review = null;
            ClosedAtFrame = Time.frameCount;
            var focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
            // Focus on an element inside the overlay is dropped so it does not stay on a hidden
            // button.
            if (focused != null && _overlay.Contains(focused)) focused.Blur();
            _overlay.AddToClassList(HiddenClass);
            _overlay.style.display = DisplayStyle.None;
            _book.Clear();
            // The callback is taken and nulled before it runs, so a re-entrant Close cannot run it
            // twice.
            var closed = _closed;
            _closed = null;
            closed?.Invoke();
        }

        public void Update()
        {
            // Runs even while closed, so a finished task is released and its answer stored.
            PollRequest();
            if (!IsOpen || _review != null) return;
            var note = Menu.Watch != null ? Menu.Watch.Note : string.Empty;
            // Re-renders only when a pad's seat, plan or name changed, or when the watch note
            // differs from the one on screen.
            if (SeatsChanged() || !string.Equals(note, _watchNoteShown, StringComparison.Ordinal)) Render();
        }

        public void Navigate(NavigationMoveEvent.Direction direction)
        {
            if (!IsOpen) return;
            var footer = FooterStops();
            var before = FocusedStop(footer);
            var stop = RoundHistoryNav.Move(before, direction, _chipButtons.Count, _rowButtons.Count, footer.Count, _chip, PreferredRow());
            // Focus moves only when the stop changes, or when nothing inside was focused, so the
            // first press lands somewhere.
            if (!stop.Equals(before) || before.Zone == RoundsZone.None) FocusStop(stop, footer);
        }

        // ===== the view =====

        private RoundHistoryView ViewOf(Chip chip)
            => RoundHistoryView.For(chip.Player, chip.SignedIn, chip.Plan, chip.DisplayName, chip.Load, _selectedRoundId);

        /// <summary>
        /// Takes the focused stop before rebuilding, so KeepFocus can recover it afterwards.
        /// </summary>
        private void Render()
        {
            if (_overlay == null || !IsOpen) return;
            var footer = FooterStops();
            var before = FocusedStop(footer);
            var players = Players;
            _chip = Mathf.Clamp(_chip, 0, players.Count - 1);
            RenderChips(players);
            var selected = ChipAt(_chip);
            var view = ViewOf(selected);
            // If the view asks for a fetch and a 50-round request goes out, the chip is read again
            // so the view shows the book's new busy state.
            if (view.NeedsFetch && Send(selected.Seat, 50))
                view = ViewOf(selected = ChipAt(_chip));
            _watchNoteShown = Menu.Watch != null ? Menu.Watch.Note : string.Empty;
            // A watch note, when there is one, is shown in place of the history's note.
            if (_note != null) _note.text = _watchNoteShown.Length > 0 ? _watchNoteShown : view.Note;
            SetVisible(_empty, !view.ShowsTable);
            SetVisible(_body, view.ShowsTable);
            if (_emptyTitle != null) _emptyTitle.text = view.Status.Title;
            if (_emptyText != null) _emptyText.text = view.Status.Text;
            SetVisible(_headCounts, view.ShowsCounts);
            RenderRows(view);
            if (_legend != null && view.ShowsTable) _legend.text = view.Legend;
            SetNote(_footnote, view.Footnote);
            SetVisible(_more, view.ShowsMore);
            // The picked row is used only when it indexes into the shown rounds; -1 or a stale
            // index means no row.
            var selectedRow = view.ShowsTable && view.SelectedRow >= 0 && view.SelectedRow < view.Rounds.Count
                ? view.Rounds[view.SelectedRow] : null;
            SetVisible(_watch, selectedRow != null && RoundHistoryText.CanWatch(selectedRow));
            if (_watch != null)
            {
                var busy = Menu.Watch != null && Menu.Watch.Busy;
                // While the watch service is busy the button reads FETCHING… and is disabled, so a
                // second start cannot begin.
                _watch.text = busy ? "FETCHING…" : "WATCH";
                _watch.SetEnabled(!busy);
            }
            // Refresh is hidden for guest pads, pads that are not signed in and pads that need a
            // plan, since a refetch has nothing to ask for then.
            var showRefresh = view.Status.Case != RoundHistoryCase.Guest
                              && view.Status.Case != RoundHistoryCase.NotSignedIn
                              && view.Status.Case != RoundHistoryCase.NeedsPlan;
            SetVisible(_refresh, showRefresh);
            // A refetch removes rows; focus otherwise wanders with the old layout.
            KeepFocus(before);
        }

        /// <summary>
        /// Buttons are rebuilt only when the joined labels or the count differ; the selected style
        /// is reapplied on every call.
        /// </summary>
        private void RenderChips(IReadOnlyList<PlayerProfile> players)
        {
            if (_players == null) return;
            var named = new string[players.Count];
            for (int i = 0; i < players.Count; i++) named[i] = RoundHistoryText.ChipLabel(players[i], i);
            var shown = string.Join("\n", named);
            // Names and seat states stable: the row stays put while history arrives beneath it.
            if (shown != _chipsShown || _chipButtons.Count != players.Count)
            {
                _chipsShown = shown;
                _players.Clear();
                _chipButtons.Clear();
                for (int i = 0; i < named.Length; i++)
                {
                    // A per-iteration copy, so each button selects its own slot rather than the
                    // final loop value.
                    int slot = i;
                    var chip = new Button(() => SelectChip(slot)) { text = named[i] };
                    chip.enableRichText = false;
                    chip.AddToClassList("type-button");
                    chip.AddToClassList("stats-filter");
                    _players.Add(chip);
                    _chipButtons.Add(chip);
                }
            }
            for (int i = 0; i < _chipButtons.Count; i++) Select(_chipButtons[i], i == _chip);
        }

        /// <summary>
        /// With no table, rows are cleared once and the cached load is reset, so the next table
        /// always rebuilds.
        /// </summary>
        private void RenderRows(RoundHistoryView view)
        {
            if (_rows == null) return;
            if (!view.ShowsTable)
            {
                if (_rowsShown != null || _rowButtons.Count > 0)
                {
                    _rows.Clear();
                    _rowButtons.Clear();
                    _rowsShown = null;
                }
                return;
            }
            // Rebuilds when the load object changed or the counts column was toggled; otherwise
            // only the selected style is refreshed.
            if (!ReferenceEquals(view.Load, _rowsShown) || view.ShowsCounts != _countsShown)
            {
                _rowsShown = view.Load;
                _countsShown = view.ShowsCounts;
                _rows.Clear();
                _rowButtons.Clear();
                for (int i = 0; i < view.Rounds.Count; i++)
                {
                    var round = view.Rounds[i];
                    int index = i;
                    var row = RoundHistoryText.Cells(round);
                    // Selecting by round id rather than by index keeps the selection correct
                    // across rebuilds and added pages.
                    var entry = new Button(() => SelectRound(round.id));
                    entry.AddToClassList("stats-row");
                    entry.AddToClassList("rounds-row");
                    entry.Add(Cell(row.Date, "rounds-cell--date"));
                    entry.Add(Cell(row.Course, "rounds-cell--course"));
                    entry.Add(Cell(row.Holes, "stats-cell--narrow"));
                    entry.Add(Cell(row.Score, "stats-cell--narrow"));
                    entry.Add(Cell(row.ToPar, "stats-cell--narrow"));
                    entry.Add(Cell(row.PlayedWith, "rounds-cell--partners"));
                    // The counts cell is added only when the header shows its counts column,
                    // keeping cells aligned with the header.
                    if (view.ShowsCounts) entry.Add(Cell(row.Counts, "stats-cell--narrow"));
                    // Records the focused row so PreferredRow can return to it.
                    entry.RegisterCallback<FocusInEvent>(_ => _lastRow = index);
                    _rows.Add(entry);
                    _rowButtons.Add(entry);
                }
            }
            for (int i = 0; i < _rowButtons.Count; i++)
                _rowButtons[i].EnableInClassList(RowSelectedClass, i == view.SelectedRow);
        }

        private void SelectRound(string roundId)
        {
            if (!IsOpen) return;
            _selectedRoundId = roundId;
            Render();
        }

        private static Label Cell(string text, string className)
        {
            // Ignoring picking lets clicks fall through to the row button that owns the cell.
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList("stats-cell");
            label.AddToClassList(className);
            return label;
        }

        // ===== focus =====

        private List<Button> FooterStops()
        {
            // Order is close, watch, more, refresh, with hidden or disabled buttons left out, so
            // indices shift: with watch hidden, close is 0, more is 1 and refresh is 2.
            var stops = new List<Button>(4);
            foreach (var button in new[] { _close, _watch, _more, _refresh })
                if (button != null && Shown(button) && button.enabledInHierarchy) stops.Add(button);
            return stops;
        }

        private RoundsStop FocusedStop(List<Button> footer)
        {
            var focused = _overlay?.panel?.focusController?.focusedElement as VisualElement;
            if (focused == null || !_overlay.Contains(focused)) return RoundsStop.Nowhere;
            // Focus on a child element is mapped to the button that contains it.
            var button = focused as Button ?? focused.GetFirstAncestorOfType<Button>();
            int at;
            if ((at = _chipButtons.IndexOf(button)) >= 0) return RoundsStop.Chip(at);
            if ((at = _rowButtons.IndexOf(button)) >= 0) return RoundsStop.Row(at);
            if ((at = footer.IndexOf(button)) >= 0) return RoundsStop.Footer(at);
            // When More holds focus but is not among the counted footer stops, it is reported as
            // footer slot 1.
            if (ReferenceEquals(button, _more)) return RoundsStop.Footer(1);
            return RoundsStop.Nowhere;
        }

        private void FocusStop(RoundsStop stop, List<Button> footer)
        {
            Button target = null;
            switch (stop.Zone)
            {
                // An index past the end of its zone focuses nothing; the None zone also does
                // nothing.
                case RoundsZone.Chips: target = stop.Index < _chipButtons.Count ? _chipButtons[stop.Index] : null; break;
                case RoundsZone.Rows: target = stop.Index < _rowButtons.Count ? _rowButtons[stop.Index] : null; break;
                case RoundsZone.Footer: target = stop.Index < footer.Count ? footer[stop.Index] : null; break;
            }
            target?.Focus();
        }

        /// <summary>The row focus comes from: wherever it was last spent, else the picked round, else the top of the loaded window.</summary>
        private int PreferredRow()
        {
            // A remembered row wins only while it is still within the built rows; otherwise the
            // picked round's index, else row 0.
            if (_lastRow >= 0 && _lastRow < _rowButtons.Count) return _lastRow;
            var existing = _rowsShown != null ? RoundHistoryView.IndexOf(_rowsShown.Rounds, _selectedRoundId) : -1;
            return existing >= 0 ? existing : 0;
        }

        /// <summary>
        /// Scheduled after opening, and it leaves any focus already inside the overlay alone.
        /// </summary>
        private void FocusFirst()
        {
            if (!IsOpen) return;
            var footer = FooterStops();
            if (FocusedStop(footer).Zone != RoundsZone.None) return;
            FocusStop(RoundHistoryNav.First(_chipButtons.Count, _rowButtons.Count, footer.Count, _chip), footer);
        }

        private void KeepFocus(RoundsStop before)
        {
            // If nothing inside was focused before the render, focus is not pulled into the
            // overlay.
            if (before.Zone == RoundsZone.None) return;
            var focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
            // The old focus is kept if its element is still attached, inside the overlay and not
            // hidden by any ancestor below it.
            if (focused != null && focused.panel != null && _overlay.Contains(focused) && ShownIn(focused, _overlay)) return;
            var footer = FooterStops();
            FocusStop(RoundHistoryNav.Fallback(before, _chipButtons.Count, _rowButtons.Count, footer.Count, _chip), footer);
        }

        /// <summary>
        /// Reads only the inline display style set by this code, not the resolved style.
        /// </summary>
        private static bool Shown(VisualElement element) => element.style.display != DisplayStyle.None;

        private static bool ShownIn(VisualElement element, VisualElement top)
        {
            // Walks parents up to, but not including, the top element; any inline display of none
            // along the way hides it.
            for (var cur = element; cur != null && !ReferenceEquals(cur, top); cur = cur.parent)
                if (cur.style.display == DisplayStyle.None) return false;
            return true;
        }

        // ===== pads =====

        private Chip ChipAt(int slot)
        {
            // The slot is clamped, so a stale index past the player count maps to the last player.
            var players = Players;
            slot = Mathf.Clamp(slot, 0, players.Count - 1);
            var player = players[slot];
            // Review chips carry no seat; sign-in, plan and name come from the review by slot,
            // falling back to defaults when a list is short.
            if (_review != null)
                return new Chip(player, null, At(_review.SignedIn, slot), At(_review.Plans, slot), At(_review.DisplayNames, slot),
                    slot < _review.Loads.Count ? _review.Loads[slot] : RoundHistoryLoad.NotLoaded);
            // A live pad with no signed-in seat becomes a guest chip on the free plan with nothing
            // loaded.
            var seat = SeatOf(player);
            return seat != null ? new Chip(player, seat, true, seat.Tier, seat.DisplayName, _book.LoadFor(seat))
                                : new Chip(player, null, false, PlanTier.Free, null, RoundHistoryLoad.NotLoaded);
        }

        /// <summary>The pad's own signed-in account, when its name maps to one. Null reads as a guest pad.</summary>
        private CloudSeat SeatOf(PlayerProfile player)
        {
            var cloud = Cloud;
            // An unconfigured or missing cloud treats every pad as a guest.
            var seat = cloud != null && cloud.Configured ? cloud.SeatFor(player) : null;
            return seat != null && seat.IsSignedIn ? seat : null;
        }

        private bool SeatsChanged()
        {
            var cloud = Cloud;
            // A different cloud service object counts as a change; if one was seen before, its
            // in-flight ask is abandoned and the book cleared, since its seats no longer apply.
            bool changed = !ReferenceEquals(cloud, _seenCloud);
            if (changed && _seenCloud != null)
            {
                _book.Abandon();
                _book.Clear();
                _request = null;
                _requestService = null;
            }
            _seenCloud = cloud;
            var pad = App != null && App.Settings != null ? App.Settings.players : null;
            int count = pad != null ? Math.Min(pad.Count, 4) : 0;
            // The snapshot is always overwritten, so this must run on each check for changes to be
            // seen only once.
            changed |= count != _seenCount;
            _seenCount = count;
            for (int i = 0; i < count; i++)
            {
                var player = pad[i];
                var seat = SeatOf(player);
                // Renaming a pad, changing its account id or its seat's display name changes this
                // string and triggers a re-render.
                var who = player == null ? null : player.name + "|" + player.accountId + "|" + (seat != null ? seat.DisplayName : null);
                var plan = seat != null ? seat.Tier : PlanTier.Free;
                if (!ReferenceEquals(seat, _seenSeat[i]) || plan != _seenPlan[i] || !string.Equals(who, _seenWho[i], StringComparison.Ordinal)) changed = true;
                _seenSeat[i] = seat;
                _seenPlan[i] = plan;
                _seenWho[i] = who;
            }
            return changed;
        }

        private void SelectChip(int slot)
        {
            if (!IsOpen) return;
            // Picking the same chip keeps the picked round; a new chip clears the round and the
            // remembered row.
            if (slot != _chip) { _chip = slot; _selectedRoundId = null; _lastRow = -1; }
            Render();
        }

        /// <summary>Requests a page of history for a pad's seat, unless a request is already out or there is nothing to ask for.</summary>
        private bool Send(CloudSeat seat, int limit)
        {
            var cloud = Cloud;
            // Only one request may be out at a time, and none is sent in review mode.
            if (_review != null || seat == null || cloud == null || !cloud.Configured || _book.Busy || _request != null) return false;
            var task = cloud.RoundHistoryAsync(seat, limit);
            // Fails when the service gives no task or the book will not start an ask for this
            // seat.
            if (task == null || !_book.Begin(seat, limit)) return false;
            _request = task;
            _requestService = cloud;
            return true;
        }

        private void PollRequest()
        {
            // Nothing happens until the task completes, so this is safe to call every frame.
            if (_request == null || !_request.IsCompleted) return;
            var task = _request;
            var service = _requestService;
            // Fields are cleared before the answer is handled, so a Send during rendering can
            // start a new request.
            _request = null;
            _requestService = null;
            var seat = _book.Asking;
            // The cloud changed while the request was out, so the answer is abandoned instead of
            // stored.
            if (!ReferenceEquals(service, Cloud))
            {
                _book.Abandon();
                return;
            }
            // A faulted or cancelled task becomes a failed value with the "unreachable" code.
            var result = task.Status == TaskStatus.RanToCompletion ? task.Result
                         : CloudValue<RoundHistory>.Failed(CloudResult.Failed("The cloud could not be reached.", "unreachable"));
            // A history that comes back for a different account does not get attached to this pad.
            var current = IsOpen && _review == null ? ChipAt(_chip).Seat : null;
            // When the book reports the sign-in ended, the seat's session is forgotten.
            if (_book.Finish(current, seat != null && seat.IsSignedIn, result) == RoundHistoryAnswer.SignInEnded)
                seat?.Session.Forget();
            if (IsOpen && _review == null) Render();
        }

        private void Reload()
        {
            if (!IsOpen) return;
            var chip = ChipAt(_chip);
            // Reloads only a live seat whose plan allows cloud rounds and that is not the seat
            // currently being asked.
            if (_review == null && chip.Seat != null && chip.Seat.Allows(PlanFeature.CloudRounds) && !chip.Seat.Equals(_book.Asking))
            {
                // The limit is taken before the seat is forgotten, since forgetting drops what the
                // book knew about it.
                var limit = _book.ReloadLimit(chip.Seat);
                _book.Forget(chip.Seat);
                _selectedRoundId = null;
                _lastRow = -1;
                Send(chip.Seat, limit);
            }
            Render();
        }

        private void WatchSelected()
        {
            // Needs a live pad, a picked round and a watch service; the note it sets is picked up
            // on the next render.
            if (!IsOpen || _review != null || string.IsNullOrEmpty(_selectedRoundId) || Menu.Watch == null) return;
            var chip = ChipAt(_chip);
            Menu.Watch.Start(chip.Seat, _selectedRoundId, null);
            Render();
        }

        private void ShowMore()
        {
            if (!IsOpen) return;
            var chip = ChipAt(_chip);
            // Asks for up to 200 rounds when the chip's load says more can be shown.
            if (_review == null && chip.Seat != null && RoundHistoryText.ShowMore(chip.Load)) Send(chip.Seat, 200);
            Render();
        }

        /// <summary>Opens the overlay, on a review's players and picked round when one is given.</summary>
        private void Open(RoundHistoryReviewScene review)
        {
            // The menu is opened and its own overlay hidden before IsOpen is set, so this screen
            // takes the menu's place.
            if (!Menu.Bound || _overlay == null || IsOpen) return;
            if (!Menu.IsOpen) Menu.SetOpen(true);
            Menu.ShowMain();
            Menu.Rail.BlurMenuFocus();
            Menu.Overlay.style.display = DisplayStyle.None;
            IsOpen = true;
            _closed = BackToRail;
            _review = review;
            Menu.Watch?.ClearNote();
            _book.Clear();
            _lastRow = -1;
            // Forces SeatsChanged to report a change, so the snapshot is rebuilt for this opening.
            _seenCount = -1;
            if (review != null)
            {
                _chip = review.Chip;
                _selectedRoundId = review.SelectedRoundId;
            }
            else
            {
                _chip = DefaultChip();
                _selectedRoundId = null;
                // Takes the seat snapshot now, so the first Update does not re-render for changes
                // already shown.
                SeatsChanged();
            }
            Render();
            _overlay.style.display = DisplayStyle.Flex;
            // Display is set at once, but the hidden class is removed only after 20 ms, and only
            // if still open; focus follows after 50 ms.
            _overlay.schedule.Execute(() => { if (IsOpen) _overlay.RemoveFromClassList(HiddenClass); }).ExecuteLater(20);
            _overlay.schedule.Execute(FocusFirst).ExecuteLater(50);
        }

        private void BackToRail()
        {
            // Runs only if the menu is still open, so closing with the menu shut leaves it closed.
            if (!Menu.IsOpen) return;
            Menu.ShowMain();
            Menu.Overlay.style.display = DisplayStyle.Flex;
            Menu.Rail.RestoreFocus(50);
        }

        private int DefaultChip()
        {
            var players = Players;
            var seated = new bool[players.Count];
            for (int i = 0; i < players.Count; i++) seated[i] = SeatOf(players[i]) != null;
            // Each slot is flagged as seated or guest, and that list is passed with the active
            // player index to pick the starting chip.
            return RoundHistoryText.DefaultChip(App != null ? App.ActivePlayerIndex : 0, seated);
        }
        /// <summary>
        /// Returns the type's default for a null list or an out-of-range index, such as false for
        /// sign-in or null for a name.
        /// </summary>
        private static T At<T>(IReadOnlyList<T> list, int index)
            => list != null && index >= 0 && index < list.Count ? list[index] : default(T);

        /// <summary>
        /// A snapshot of one slot's player, seat, sign-in state, plan, name and load, built fresh
        /// by ChipAt on each use.
        /// </summary>
        private readonly struct Chip
        {
            public Chip(PlayerProfile player, CloudSeat seat, bool signedIn, PlanTier plan, string displayName, RoundHistoryLoad load)
            {
                Player = player;
                Seat = seat;
                SignedIn = signedIn;
                Plan = plan;
                DisplayName = displayName;
                Load = load;
            }

            public PlayerProfile Player { get; }
            public CloudSeat Seat { get; }
            public bool SignedIn { get; }
            public PlanTier Plan { get; }
            public string DisplayName { get; }
            public RoundHistoryLoad Load { get; }
        }
    }
}
