/*
 * Runs a pause-menu overlay for a weekly tournament. A row of chips picks one round's scoreboard
 * or the final board, a table lists that board's rows, and footer buttons play the open round,
 * watch a picked row, open awards, refresh or close. In live mode, Update polls cloud tasks for
 * the week, one board at a time, per-seat day states, a course download and a round start. In
 * review mode, a TourWeekReviewScene supplies the week, boards and clock, and no requests go out.
 * Each poll writes its answer into shared fields and calls Render, which rebuilds the view from
 * that state and puts focus back. Bind must run before Show or ShowReview, and Close drops cached
 * boards and states.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The rail's own screen: the tournament everyone at the club is playing this
    // week — the whole field round by round, the logged-in player's table, and a
    // launcher for the round now on offer.
    internal sealed class TourWeekScreen : MenuPart
    {
        /// <summary>
        /// Close adds this class and sets display to none; Open shows the overlay first and removes
        /// the class 20 ms later, and only if the screen is still open by then.
        /// </summary>
        private const string HiddenClass = "menu-overlay--hidden";

        // The player's own row gets this class so it can read at a glance.
        private const string RowYouClass = "tour-row--you";

        /// <summary>
        /// The label passed to Menu.Gate.RequireSession whenever a session is needed, from Show and
        /// from Regate.
        /// </summary>
        private const string GateLabel = "Tour Week";

        // How often the rail's tag looks again while the menu stays open.
        private const float TagRefreshSeconds = 300f;

        /// <summary>
        /// Never null after the constructor. Render asks it on every pass, and a true answer keeps
        /// the play readiness check from running.
        /// </summary>
        private readonly Func<bool> _midRound;
        private VisualElement _overlay;
        private VisualElement _chips;
        private VisualElement _empty;
        private VisualElement _body;
        private VisualElement _head;
        private VisualElement _lines;
        private ScrollView _rows;
        private Label _title;
        private Label _header;
        private Label _days;
        private Label _note;
        private Label _target;
        private Label _you;
        private Label _emptyTitle;
        private Label _emptyText;
        private Label _legend;
        private Label _footnote;
        private Button _play;
        private Button _awards;
        private Button _refresh;
        private Button _close;
        private Button _watch;
        /// <summary>
        /// The round id of the picked row, or null when no row is picked. Open and a chip change
        /// clear it, and the watch button shows only while this id is still among _rowRoundIds.
        /// </summary>
        private string _selectedRoundId;
        /// <summary>
        /// Run once by Close and then cleared; Open sets it to BackToRail so closing hands the
        /// player back to the menu rail.
        /// </summary>
        private Action _closed;
        /// <summary>
        /// Non-null means review mode: the week, boards, clock and zone come from the scene, and
        /// every cloud request and poll result is ignored.
        /// </summary>
        private TourWeekReviewScene _review;
        /// <summary>
        /// Cache keys that let RenderChips, RenderHead and RenderRows skip rebuilding when nothing
        /// changed; _rowsShown is compared by reference to the board object last drawn.
        /// </summary>
        private string _chipsShown;
        private string _headShown;
        private object _rowsShown;
        /// <summary>
        /// When set, this text replaces the status note and is styled as a failure. Play, download
        /// and start failures set it, and Reload, Open and a new attempt clear it.
        /// </summary>
        private string _refusal;
        /// <summary>
        /// The service and seat the week was last asked through. PollWeek drops answers from
        /// another service, and RefreshRailTag refetches when either differs.
        /// </summary>
        private CloudService _weekService;
        private CloudSeat _weekSeat;
        private Task<CloudValue<TournamentSummary>> _weekRequest;
        /// <summary>
        /// Only one board request is in flight at a time; _boardRequested is its slot key, and the
        /// service and seat let PollBoard reject a stale answer.
        /// </summary>
        private Task<CloudValue<Leaderboard>> _boardRequest;
        private int _boardRequested;
        private CloudService _requestService;
        private CloudSeat _requestSeat;
        /// <summary>
        /// Created together on first need by EnsureEntry and kept across opens; Open and Close only
        /// open and close the library.
        /// </summary>
        private TourWeekEntry _entry;
        private CloudCourseLibrary _library;
        /// <summary>
        /// The course download started by Play, with the round it was for, so PollDownload can
        /// enter that round if it is still open and ready.
        /// </summary>
        private Task<CloudCourseOutcome> _download;
        private int _downloadRound;
        /// <summary>
        /// Last frame's value of _entry.IsLookingUpCourse; Update redraws when it falls from true
        /// to false.
        /// </summary>
        private bool _lookingUp;
        /// <summary>
        /// The round start in flight. While set, the note shows the starting text and a second
        /// Enter does nothing.
        /// </summary>
        private Task<CloudResult> _start;
        private int _startRound;

        private readonly List<Button> _chipButtons = new List<Button>();
        private readonly List<Button> _rowButtons = new List<Button>();
        // One scoreboard per loaded chip: slot 0 the final board, slot n round n.
        private readonly Dictionary<int, TourLoad<Leaderboard>> _boards = new Dictionary<int, TourLoad<Leaderboard>>();
        /// <summary>
        /// Each posting seat's day state for the open round. A key holding Loading marks a request
        /// in flight, so SendStates asks each seat once until the map is cleared.
        /// </summary>
        private readonly Dictionary<CloudSeat, TourLoad<TourWeekState>> _states = new Dictionary<CloudSeat, TourLoad<TourWeekState>>();
        // The state fetches in flight, with the service they ask through:
        private readonly List<StateRequest> _stateRequests = new List<StateRequest>();
        /// <summary>
        /// Parallel to _rowButtons, index for index; a row with no round id holds an empty string,
        /// which cannot be selected.
        /// </summary>
        private readonly List<string> _rowRoundIds = new List<string>();
        /// <summary>
        /// The watch note as last drawn; Update compares it with the live note to know when to
        /// redraw.
        /// </summary>
        private string _watchNoteShown = string.Empty;
        /// <summary>
        /// The chosen chip, -1 while no week has picked a default. Chips 0 to rounds - 1 are
        /// rounds, and chip rounds is the final board.
        /// </summary>
        private int _chip = -1;
        /// <summary>
        /// Index of the row that last took focus, or -1; PreferredRow uses it when moving into the
        /// table.
        /// </summary>
        private int _lastRow = -1;
        private TourLoad<TournamentSummary> _week = TourLoad<TournamentSummary>.NotLoaded;
        /// <summary>
        /// Starts at negative infinity so the first RefreshRailTag always finds the week overdue.
        /// </summary>
        private float _weekFetchedAt = float.NegativeInfinity;

        /// <summary>
        /// The Time.frameCount of the most recent Close, -1 until the first one.
        /// </summary>
        public int ClosedAtFrame { get; private set; } = -1;

        public TourWeekScreen(PauseMenuContext menu, Func<bool> midRound)
            : base(menu)
        {
            // A null callback counts as never being mid-round.
            _midRound = midRound ?? (() => false);
        }

        public bool IsOpen { get; private set; }

        // The week on the table: the review scene's own, else the live one.
        public TournamentSummary Week => _review == null ? _week.Value : _review.Week;

        /// <summary>
        /// Rebuilds every part of the overlay from the current fields: title, chips, status note,
        /// target and you lines, empty state or table, footer play label, footnote and watch
        /// button. Poll results, selections and actions all call it after changing state. Does
        /// nothing while closed or unbound. The focused control is captured first and restored
        /// last, because the chip, row and footer rebuilds can remove the element that held focus.
        /// </summary>
        private void Render()
        {
            if (_overlay == null || !IsOpen)
            {
                return;
            }
            // Taken before any rebuild, so the zone and index still describe the old layout.
            List<Button> footer = FooterStops();
            RoundsStop before = FocusedStop(footer);
            TournamentSummary week = Week;
            DateTime now = NowUtc;
            TimeZoneInfo zone = Zone;
            int rounds = TourWeekText.RoundCount(week);
            // The default chip is picked once per open; after that only the clamp applies. With 4
            // rounds a chip of 7 becomes 4, the final board.
            if (week != null && _chip < 0)
            {
                _chip = TourWeekText.DefaultChip(week, now);
            }
            if (week != null)
            {
                _chip = Mathf.Clamp(_chip, 0, rounds);
            }
            // A review behaves as a Pro seat that is allowed in, and names the holder after the
            // scene's player.
            CloudSeat seat = _review == null ? MenuSeat : null;
            bool allowed = _review != null || (seat != null && seat.Allows(PlanFeature.Competition));
            string holderName = _review == null ? seat?.DisplayName : _review.DisplayNames[_review.PlayerChip];
            PlanTier tier = _review != null ? PlanTier.Pro : seat?.Tier ?? PlanTier.Free;
            if (_title != null)
            {
                _title.text = TourWeekText.Title(week);
            }
            if (_header != null)
            {
                _header.text = TourWeekText.Header(week);
            }
            SetVisible(_header, week != null);
            if (_days != null)
            {
                _days.text = TourWeekText.Days(week, now, zone);
            }
            SetVisible(_days, week != null);
            RenderChips(week, rounds);
            TourWeekMoment moment = TourWeekText.MomentOf(week, now);
            // The final board is the cumulative one; with 4 rounds, chip 4 is cumulative and chips
            // 0 to 3 are single rounds.
            bool cumulative = week != null && _chip >= rounds;
            TourLoad<Leaderboard> board = week != null ? BoardFor(_chip) : TourLoad<Leaderboard>.NotLoaded;
            string note;
            bool? noteOk = null;
            // The base note picks the first match: no plan, a failed week fetch, a week still
            // loading, then the week's own state line.
            if (!allowed)
            {
                note = TourWeekText.NeedsPlan(holderName, tier);
            }
            else if (_review == null && _week.State == TourLoadState.Failed)
            {
                note = TourWeekText.Refusal(_week.ErrorCode, _week.ErrorMessage);
            }
            else if (_review == null && !_week.IsLoaded)
            {
                note = "Fetching this week's event…";
            }
            else
            {
                note = TourWeekText.State(week, now, YourOpenRound(), zone);
            }
            // Action notes override the base note in this order: a refusal, then a round start in
            // flight, then a course download in flight. Only the refusal is styled as a failure.
            if (!string.IsNullOrEmpty(_refusal))
            {
                note = _refusal;
                noteOk = false;
            }
            else if (_start != null)
            {
                note = TourWeekEntry.StartingNote(_startRound);
            }
            else if (_download != null)
            {
                note = "Fetching the event's course to this machine…";
            }
            SetNote(_note, note, noteOk);
            string target = string.Empty;
            // Chips are zero-based and rounds one-based, so chip 2 asks for round 3's target,
            // flagged as live only when round 3 is the one open now.
            if (week != null && !cumulative)
            {
                target = TourWeekText.TargetLine(
                    week.TargetFor(_chip + 1),
                    moment.Phase == TourWeekPhase.RoundOpen && moment.Round == _chip + 1,
                    TourWeekText.ParOf(board.Value));
            }
            else if (week != null && moment.Phase == TourWeekPhase.Closed && board.IsLoaded)
            {
                target = TourWeekText.TopThree(board.Value);
            }
            if (_target != null)
            {
                _target.text = target;
            }
            SetVisible(_target, target.Length > 0);
            string youLine = board.IsLoaded
                ? TourWeekText.YouLine(board.Value?.you, TourWeekText.Field(board.Value), cumulative, TourWeekText.YouTied(board.Value))
                : string.Empty;
            if (_you != null)
            {
                _you.text = youLine;
            }
            SetVisible(_you, youLine.Length > 0);
            SetVisible(_lines, target.Length > 0 || youLine.Length > 0);
            // The table shows only with a week, permission, a loaded board and at least one player
            // in the field; otherwise the empty panel explains which of these is missing.
            bool shown = week != null && allowed && board.IsLoaded && TourWeekText.Field(board.Value) > 0;
            SetVisible(_body, shown);
            SetVisible(_empty, !shown);
            if (!shown)
            {
                string emptyTitle;
                string emptyText;
                if (week == null || !allowed)
                {
                    // Plan first, then a failed week, then a loading week, and otherwise there is
                    // simply no event.
                    emptyTitle = !allowed
                        ? "TOUR WEEK NEEDS THE FULL GAME"
                        : _review == null && _week.State == TourLoadState.Failed
                            ? "COULDN'T FETCH THE EVENT"
                            : _review == null && !_week.IsLoaded
                                ? "FETCHING THIS WEEK…"
                                : "NO TOUR WEEK YET";
                    emptyText = string.Empty;
                }
                else if (board.State == TourLoadState.Failed)
                {
                    // The error code "unreachable" gets its own title; every other failure shares
                    // the generic one.
                    emptyTitle = board.ErrorCode == "unreachable" ? "CAN'T REACH THE CLOUD" : "COULDN'T FETCH THE BOARD";
                    emptyText = TourWeekText.Refusal(board.ErrorCode, board.ErrorMessage);
                }
                else if (!board.IsLoaded)
                {
                    emptyTitle = "FETCHING THE BOARD…";
                    emptyText = string.Empty;
                }
                else
                {
                    emptyTitle = "NO ROUNDS ON THIS BOARD";
                    // The board loaded but has no players.
                    emptyText = TourWeekText.EmptyBoardNote(week.division);
                }
                if (_emptyTitle != null)
                {
                    _emptyTitle.text = emptyTitle;
                }
                if (_emptyText != null)
                {
                    _emptyText.text = emptyText;
                }
                SetVisible(_emptyText, emptyText.Length > 0);
            }
            RenderHead(rounds, cumulative, shown);
            RenderRows(board, rounds, cumulative, shown);
            if (_legend != null && week != null)
            {
                _legend.text = TourWeekText.LegendFor(week.division);
            }
            int round = moment.Round;
            bool midRound = _midRound();
            // Readiness is only worked out when the player is allowed, a round is open and no
            // round is being played; otherwise play is neither ready nor in need of a download.
            Ready readiness = allowed && moment.Phase == TourWeekPhase.RoundOpen && !midRound
                ? Readiness(round)
                : new Ready(false, false, null);
            TourWeekDayState dayState = DayState(round, out string dayReason);
            TourWeekPlayCase playCase = TourWeekText.PlayCase(week, now, allowed, midRound, dayState,
                readiness.CanPlay, readiness.NeedsDownload, _download != null, _start != null);
            if (_play != null)
            {
                _play.text = TourWeekText.PlayLabel(playCase, round, week, now, zone);
                _play.SetEnabled(TourWeekText.PlayEnabled(playCase));
            }
            string refused;
            // When the day state is known, the refusal text is readiness's reason; an unknown day
            // state explains itself instead.
            if (playCase == TourWeekPlayCase.Refused)
            {
                refused = dayState != TourWeekDayState.Unknown
                    ? readiness.Reason ?? string.Empty
                    : TourWeekText.DayUnknown(round, dayReason);
            }
            else
            {
                refused = string.Empty;
            }
            // Stored so Update can tell when the watch note changes and redraw.
            _watchNoteShown = Menu.Watch != null ? Menu.Watch.Note : string.Empty;
            // The hint shows only in live mode, while the table has at least one watchable row and
            // none is picked.
            string pickHint = shown && _review == null && _rowRoundIds.Exists(id => id.Length > 0)
                && string.IsNullOrEmpty(_selectedRoundId)
                ? "Pick a row to watch that round."
                : string.Empty;
            // The footnote shows the first non-empty one of the watch note, the play refusal and
            // the pick hint.
            SetNote(_footnote, _watchNoteShown.Length > 0 ? _watchNoteShown : refused.Length > 0 ? refused : pickHint, null);
            SetVisible(_awards, allowed);
            // The picked round must still be on the drawn table, so a row picked on another chip's
            // board does not stay watchable.
            bool watchable = shown && !string.IsNullOrEmpty(_selectedRoundId) && _rowRoundIds.Contains(_selectedRoundId);
            SetVisible(_watch, watchable && _review == null);
            if (_watch != null)
            {
                bool busy = Menu.Watch != null && Menu.Watch.Busy;
                _watch.text = busy ? "FETCHING…" : "WATCH";
                _watch.SetEnabled(!busy);
            }
            // Bounded by both lists, which RenderRows fills together and clears together.
            for (int index = 0; index < _rowButtons.Count && index < _rowRoundIds.Count; index++)
            {
                _rowButtons[index].EnableInClassList("stats-row--selected", watchable && _rowRoundIds[index] == _selectedRoundId);
            }
            KeepFocus(before);
        }

        // The chip run: one button per round plus the final board, rebuilt when
        // the week or its length changes.
        private void RenderChips(TournamentSummary week, int rounds)
        {
            if (_chips == null)
            {
                return;
            }
            // No week means no chips at all, and the row is hidden below.
            int count = week != null ? rounds + 1 : 0;
            string[] labels = new string[count];
            for (int index = 0; index < count; index++)
            {
                labels[index] = TourWeekText.ChipLabel(index, rounds);
            }
            string shown = string.Join("\n", labels);
            if (shown != _chipsShown || _chipButtons.Count != count)
            {
                _chipsShown = shown;
                _chips.Clear();
                _chipButtons.Clear();
                for (int index = 0; index < labels.Length; index++)
                {
                    // Copies the index so each button's callback keeps its own slot rather than
                    // the loop's final value.
                    int slot = index;
                    Button button = new Button(() => SelectChip(slot)) { text = labels[index] };
                    button.enableRichText = false;
                    button.AddToClassList("type-button");
                    button.AddToClassList("stats-filter");
                    _chips.Add(button);
                    _chipButtons.Add(button);
                }
            }
            for (int index = 0; index < _chipButtons.Count; index++)
            {
                Select(_chipButtons[index], index == _chip);
            }
            SetVisible(_chips, count > 0);
        }

        /// <summary>
        /// Fills the header row with one cell per column name from TourWeekText.Headers, with
        /// widths from ColumnClass.
        /// </summary>
        private void RenderHead(int rounds, bool cumulative, bool shown)
        {
            if (_head == null)
            {
                return;
            }
            // Every single-round chip shares one header key, and the final board's key carries the
            // round count, so headers rebuild only when switching between a round and the final
            // board or when the round count changes.
            string key = cumulative ? "week" + rounds : "day";
            if (key != _headShown)
            {
                _headShown = key;
                _head.Clear();
                IReadOnlyList<string> names = TourWeekText.Headers(rounds, cumulative);
                for (int index = 0; index < names.Count; index++)
                {
                    _head.Add(Cell(names[index], ColumnClass(index, names.Count)));
                }
            }
            SetVisible(_head, shown);
        }

        // The per-column width classes: rank, player and monitor get their own,
        // every other column is a narrow one.
        private static string ColumnClass(int index, int count)
        {
            // These indexes match the order RenderRows adds cells: rank, player, monitor, then
            // narrow round, total and to-par cells.
            switch (index)
            {
                case 0:
                    return "tour-cell--rank";
                case 1:
                    return "tour-cell--player";
                case 2:
                    return "tour-cell--monitor";
                default:
                    return "stats-cell--narrow";
            }
        }

        /// <summary>
        /// Draws one focusable button per non-null leaderboard row, with a title label above each
        /// table when the board has more than one. Each button's index is recorded in _rowButtons
        /// and _rowRoundIds so selection, focus and watching agree.
        /// </summary>
        private void RenderRows(TourLoad<Leaderboard> board, int rounds, bool cumulative, bool shown)
        {
            if (_rows == null)
            {
                return;
            }
            // A hidden table is emptied and its cache key reset, so the same board draws again
            // when it next shows.
            if (!shown)
            {
                if (_rowsShown != null || _rowButtons.Count > 0)
                {
                    _rows.Clear();
                    _rowButtons.Clear();
                    _rowRoundIds.Clear();
                    _rowsShown = null;
                }
                return;
            }
            // Only a fresh table rebuilds the rows.
            if (board.Value == _rowsShown)
            {
                return;
            }
            _rowsShown = board.Value;
            _rows.Clear();
            _rowButtons.Clear();
            _rowRoundIds.Clear();
            int index = 0;
            // A board with a single table shows no group titles.
            bool grouped = board.Value.tables != null && board.Value.tables.Count > 1;
            foreach (LeaderboardTable table in board.Value.tables ?? new List<LeaderboardTable>())
            {
                if (table?.rows == null || table.rows.Count == 0)
                {
                    continue;
                }
                if (grouped)
                {
                    Label title = new Label(table.title ?? string.Empty)
                    {
                        pickingMode = PickingMode.Ignore,
                        enableRichText = false,
                    };
                    title.AddToClassList("tour-group-title");
                    _rows.Add(title);
                }
                for (int slot = 0; slot < table.rows.Count; slot++)
                {
                    LeaderboardRow row = table.rows[slot];
                    if (row == null)
                    {
                        continue;
                    }
                    // Counts only drawn rows across all tables, so a button's index matches its
                    // place in _rowButtons and _rowRoundIds even after skipped rows or group
                    // titles.
                    int buttonRow = index++;
                    TourRowCells cut = TourWeekText.Cells(row, rounds, cumulative);
                    // A row tied with its neighbours gets a T prefix on its rank, so rank 3
                    // becomes T3.
                    string rankText = TourWeekText.Tied(table.rows, slot) ? "T" + cut.Rank : cut.Rank;
                    Button button = new Button(() => SelectRow(buttonRow));
                    button.AddToClassList("stats-row");
                    button.AddToClassList("tour-row");
                    _rowRoundIds.Add(row.roundId ?? string.Empty);
                    // The player's row is found by account id, ignoring case; a row with no
                    // account id never matches.
                    bool you = board.Value.you != null
                        && !string.IsNullOrEmpty(row.accountId)
                        && string.Equals(row.accountId, board.Value.you.accountId, StringComparison.OrdinalIgnoreCase);
                    button.EnableInClassList(RowYouClass, you);
                    button.Add(Cell(rankText, "tour-cell--rank"));
                    button.Add(Cell(cut.Player, "tour-cell--player"));
                    button.Add(Cell(cut.Monitor, "tour-cell--monitor"));
                    foreach (string spent in cut.Rounds)
                    {
                        button.Add(Cell(spent, "stats-cell--narrow"));
                    }
                    button.Add(Cell(cut.Total, "stats-cell--narrow"));
                    Label toPar = Cell(cut.ToPar, "stats-cell--narrow");
                    string tone = ToParClass(row);
                    if (tone != null)
                    {
                        toPar.AddToClassList(tone);
                    }
                    button.Add(toPar);
                    // Remembers the last row that took focus, for PreferredRow.
                    button.RegisterCallback<FocusInEvent>(_ => _lastRow = buttonRow);
                    _rows.Add(button);
                    _rowButtons.Add(button);
                }
            }
        }

        /// <summary>
        /// A row with no strokes has no to-par tone. Otherwise, -2 reads under, 0 even and +1 over.
        /// </summary>
        private static string ToParClass(LeaderboardRow row)
        {
            if (row.strokes <= 0)
            {
                return null;
            }
            if (row.toPar < 0)
            {
                return "to-par--under";
            }
            return row.toPar == 0 ? "to-par--even" : "to-par--over";
        }

        private static Label Cell(string text, string className)
        {
            // Cells ignore the pointer, so clicks reach the row button around them.
            Label cell = new Label(text) { pickingMode = PickingMode.Ignore };
            cell.enableRichText = false;
            cell.AddToClassList("stats-cell");
            cell.AddToClassList(className);
            return cell;
        }

        /// <summary>
        /// The footer's focus stops, in left-to-right order, counting only buttons that are shown
        /// and enabled. RoundsStop.Footer indexes into this list, so it must be rebuilt after any
        /// visibility change.
        /// </summary>
        private List<Button> FooterStops()
        {
            List<Button> stops = new List<Button>(5);
            foreach (Button button in new[] { _close, _awards, _refresh, _watch, _play })
            {
                if (button != null && Shown(button) && button.enabledInHierarchy)
                {
                    stops.Add(button);
                }
            }
            return stops;
        }

        /// <summary>
        /// Maps the focused element to a zone and index. Anything outside the overlay, or not under
        /// one of its buttons, counts as nowhere.
        /// </summary>
        private RoundsStop FocusedStop(List<Button> footer)
        {
            VisualElement focused = _overlay?.panel?.focusController?.focusedElement as VisualElement;
            if (focused == null || !_overlay.Contains(focused))
            {
                return RoundsStop.Nowhere;
            }
            // Focus on a child element is traced up to the button that holds it.
            Button button = focused as Button ?? focused.GetFirstAncestorOfType<Button>();
            int index;
            if ((index = _chipButtons.IndexOf(button)) >= 0)
            {
                return RoundsStop.Chip(index);
            }
            if ((index = _rowButtons.IndexOf(button)) >= 0)
            {
                return RoundsStop.Row(index);
            }
            if ((index = footer.IndexOf(button)) >= 0)
            {
                return RoundsStop.Footer(index);
            }
            // A focused play button that is no longer a footer stop maps to the last footer slot.
            if (button == _play)
            {
                return RoundsStop.Footer(footer.Count - 1);
            }
            return RoundsStop.Nowhere;
        }

        /// <summary>
        /// An index past the end of its list leaves focus where it is.
        /// </summary>
        private void FocusStop(RoundsStop stop, List<Button> footer)
        {
            Button target = null;
            switch (stop.Zone)
            {
                case RoundsZone.Chips:
                    target = stop.Index < _chipButtons.Count ? _chipButtons[stop.Index] : null;
                    break;
                case RoundsZone.Rows:
                    target = stop.Index < _rowButtons.Count ? _rowButtons[stop.Index] : null;
                    break;
                case RoundsZone.Footer:
                    target = stop.Index < footer.Count ? footer[stop.Index] : null;
                    break;
            }
            target?.Focus();
        }

        // Where a move into the rows lands: the last row the player touched,
        // else the player's own row, else the table's first.
        private int PreferredRow()
        {
            // A remembered row that no longer exists after a rebuild falls through to the player's
            // row.
            if (_lastRow >= 0 && _lastRow < _rowButtons.Count)
            {
                return _lastRow;
            }
            for (int index = 0; index < _rowButtons.Count; index++)
            {
                if (_rowButtons[index].ClassListContains(RowYouClass))
                {
                    return index;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs on a delay after opening and after the awards overlay closes, and only focuses
        /// something when nothing inside the overlay has focus.
        /// </summary>
        private void FocusFirst()
        {
            if (!IsOpen)
            {
                return;
            }
            List<Button> footer = FooterStops();
            if (FocusedStop(footer).Zone == RoundsZone.None)
            {
                FocusStop(RoundHistoryNav.First(_chipButtons.Count, _rowButtons.Count, footer.Count, Math.Max(0, _chip)), footer);
            }
        }

        // Re-focuses a control that just vanished instead of leaving focus on
        // the dead overlay.
        private void KeepFocus(RoundsStop before)
        {
            // Nothing to keep when focus was elsewhere before the render.
            if (before.Zone == RoundsZone.None)
            {
                return;
            }
            VisualElement focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
            // Focus stays put if its element is still attached, inside the overlay, shown up to
            // the overlay and enabled.
            if (focused != null && focused.panel != null && _overlay.Contains(focused)
                && ShownIn(focused, _overlay) && focused.enabledInHierarchy)
            {
                return;
            }
            List<Button> footer = FooterStops();
            FocusStop(RoundHistoryNav.Fallback(before, _chipButtons.Count, _rowButtons.Count, footer.Count, Math.Max(0, _chip)), footer);
        }

        /// <summary>
        /// Reads only the element's own inline display, not its parents'.
        /// </summary>
        private static bool Shown(VisualElement element)
        {
            return element.style.display != DisplayStyle.None;
        }

        /// <summary>
        /// Walks up from the element to the top, stopping at the top itself, and fails on any
        /// hidden element along the way.
        /// </summary>
        private static bool ShownIn(VisualElement element, VisualElement top)
        {
            for (VisualElement current = element; current != null && current != top; current = current.parent)
            {
                if (current.style.display == DisplayStyle.None)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Attaches the screen to a freshly built menu tree, resetting open state and every render
        /// cache. Without a tour-overlay element the launcher is hidden and nothing else is bound.
        /// </summary>
        public void Bind(VisualElement root)
        {
            // The old tree's buttons and cache keys are dropped so nothing keeps pointing into it.
            IsOpen = false;
            _review = null;
            _closed = null;
            _chipButtons.Clear();
            _rowButtons.Clear();
            _chipsShown = null;
            _headShown = null;
            _rowsShown = null;
            _overlay = root.Q<VisualElement>("tour-overlay");
            Button launcher = root.Q<Button>("menu-tour");
            SetVisible(launcher, _overlay != null);
            if (_overlay == null)
            {
                return;
            }
            _title = root.Q<Label>("tour-title");
            _header = root.Q<Label>("tour-header");
            _days = root.Q<Label>("tour-days");
            _note = root.Q<Label>("tour-note");
            _chips = root.Q<VisualElement>("tour-rounds");
            _lines = root.Q<VisualElement>("tour-lines");
            _target = root.Q<Label>("tour-target");
            _you = root.Q<Label>("tour-you");
            _empty = root.Q<VisualElement>("tour-empty");
            _emptyTitle = root.Q<Label>("tour-empty-title");
            _emptyText = root.Q<Label>("tour-empty-text");
            _body = root.Q<VisualElement>("tour-body");
            _head = root.Q<VisualElement>("tour-head");
            _rows = root.Q<ScrollView>("tour-rows");
            _legend = root.Q<Label>("tour-legend");
            _footnote = root.Q<Label>("tour-footnote");
            _play = root.Q<Button>("tour-play");
            _watch = root.Q<Button>("tour-watch");
            _awards = root.Q<Button>("tour-awards");
            _refresh = root.Q<Button>("tour-refresh");
            _close = root.Q<Button>("tour-close");
            // The labels show player text (names, notes), so rich text stays off:
            foreach (Label label in new[] { _title, _header, _days, _note, _target, _you, _emptyTitle, _emptyText, _legend, _footnote })
            {
                if (label != null)
                {
                    label.enableRichText = false;
                }
            }
            Bind(launcher, Show);
            Bind(_play, Play);
            Bind(_watch, WatchSelected);
            Bind(_awards, OpenAwards);
            Bind(_refresh, Reload);
            Bind(_close, Close);
            // Registered on the overlay, so the cancel closes this screen only while it is open
            // and the awards overlay is not.
            _overlay.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                // While the awards overlay is open atop this one, the cancel is
                // its job, not this overlay's:
                if (!IsOpen || (Menu.Awards != null && Menu.Awards.IsOpen))
                {
                    return;
                }
                evt.StopPropagation();
                Close();
            });
            // The overlay starts hidden both ways, matching the state Close leaves it in.
            _overlay.style.display = DisplayStyle.None;
            _overlay.AddToClassList(HiddenClass);
        }

        /// <summary>
        /// Marks the screen closed without touching the overlay or running the close callback, and
        /// closes the course library.
        /// </summary>
        public void Disable()
        {
            IsOpen = false;
            _review = null;
            _closed = null;
            _library?.Close();
        }

        // Opens the screen and starts fetching the current tournament.
        public void Show()
        {
            // A session is required first, and the gate runs Open once one exists.
            if (!Menu.Bound || _overlay == null)
            {
                return;
            }
            Menu.Gate.RequireSession(() => Open(null), GateLabel);
        }

        // Opens the screen onto a recorded tournament's review scene. True when
        // the screen opened.
        public bool ShowReview(TourWeekReviewScene scene)
        {
            if (scene == null || scene.IsAwards || !Menu.Bound || _overlay == null)
            {
                return false;
            }
            // Open refuses while open, so a live screen is closed first.
            if (IsOpen)
            {
                Close();
            }
            Open(scene);
            // Open can still bail, so the result is whether the screen actually opened.
            return IsOpen;
        }

        /// <summary>
        /// Hides and blurs the overlay, stamps ClosedAtFrame, drops cached boards and states, and
        /// runs the close callback once.
        /// </summary>
        public void Close()
        {
            if (_overlay == null || !IsOpen)
            {
                return;
            }
            IsOpen = false;
            _review = null;
            ClosedAtFrame = Time.frameCount;
            // Focus inside the overlay is blurred so it does not stay on a hidden control.
            VisualElement focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
            if (focused != null && _overlay.Contains(focused))
            {
                focused.Blur();
            }
            _overlay.AddToClassList(HiddenClass);
            _overlay.style.display = DisplayStyle.None;
            // The table is a fetch away next open:
            _boards.Clear();
            _boardRequest = null;
            _states.Clear();
            _library?.Close();
            // Cleared before being invoked, so a Close reached from inside the callback cannot run
            // it a second time.
            Action closed = _closed;
            _closed = null;
            closed?.Invoke();
        }

        /// <summary>
        /// Called each frame. The five polls run even while closed or reviewing, so finished tasks
        /// are always drained; the sending and redraw checks run only for a live, open screen.
        /// </summary>
        public void Update()
        {
            PollWeek();
            PollBoard();
            PollStates();
            PollDownload();
            PollStart();
            if (!IsOpen || _review != null)
            {
                return;
            }
            // Losing the signed-in seat while open closes the screen and asks for a session again.
            if (MenuSeat == null)
            {
                Regate();
                return;
            }
            _library?.Update();
            // Sends at most one board request, and only when none is in flight.
            SendNextBoard();
            SendStates();
            if (!string.Equals(Menu.Watch != null ? Menu.Watch.Note : string.Empty, _watchNoteShown, StringComparison.Ordinal))
            {
                Render();
            }
            bool lookingUp = _entry != null && _entry.IsLookingUpCourse;
            if (_lookingUp && !lookingUp)
            {
                Render();
            }
            _lookingUp = lookingUp;
        }

        /// <summary>
        /// Moves focus one step among chips, rows and footer through RoundHistoryNav. When nothing
        /// is focused, the computed stop is focused even if the move returns the same stop.
        /// </summary>
        public void Navigate(NavigationMoveEvent.Direction direction)
        {
            if (!IsOpen)
            {
                return;
            }
            List<Button> footer = FooterStops();
            RoundsStop current = FocusedStop(footer);
            RoundsStop next = RoundHistoryNav.Move(current, direction, _chipButtons.Count, _rowButtons.Count, footer.Count, Math.Max(0, _chip), PreferredRow());
            // Focus moves only on an actual change, or to place it when nothing is focused.
            if (!next.Equals(current) || current.Zone == RoundsZone.None)
            {
                FocusStop(next, footer);
            }
        }

        /// <summary>
        /// Sets the menu rail launcher's tag from the loaded week. It also fetches the week again
        /// when the service or seat changed or the last fetch is older than TagRefreshSeconds, but
        /// only for a signed-in seat with competition access.
        /// </summary>
        public void RefreshRailTag()
        {
            VisualElement main = Menu.Main;
            Button launcher = main?.Q<Button>("menu-tour");
            if (launcher == null)
            {
                return;
            }
            CloudService cloud = Cloud;
            CloudSeat seat = cloud != null && cloud.Configured ? cloud.MenuSeat : null;
            bool signedIn = seat != null && seat.IsSignedIn;
            if (signedIn && seat.Allows(PlanFeature.Competition))
            {
                if (cloud != _weekService || seat != _weekSeat || Time.unscaledTime - _weekFetchedAt > TagRefreshSeconds)
                {
                    SendWeek(cloud, seat);
                }
            }
            // A week fetched through another service or seat is not shown on the tag.
            TournamentSummary week = signedIn && cloud == _weekService && seat == _weekSeat && _week.IsLoaded ? _week.Value : null;
            MenuLayout.SetTag(launcher, signedIn ? TourWeekText.RailTag(week, true, DateTime.UtcNow, null) : null);
        }

        /// <summary>
        /// Shows the overlay in live mode (null review) or review mode. Live mode resets the chip,
        /// creates the entry and library on first use, and reloads. The overlay appears only if the
        /// reload did not close it again through Regate.
        /// </summary>
        private void Open(TourWeekReviewScene review)
        {
            if (!Menu.Bound || _overlay == null || IsOpen)
            {
                return;
            }
            // The pause menu is opened if needed, its main view shown and its own overlay hidden,
            // so this overlay replaces it.
            if (!Menu.IsOpen)
            {
                Menu.SetOpen(true);
            }
            Menu.ShowMain();
            Menu.Rail.BlurMenuFocus();
            Menu.Overlay.style.display = DisplayStyle.None;
            IsOpen = true;
            _closed = BackToRail;
            _review = review;
            _boards.Clear();
            _lastRow = -1;
            _selectedRoundId = null;
            _refusal = null;
            Menu.Watch?.ClearNote();
            if (review != null)
            {
                // A review opens on the scene's chip.
                _chip = review.Chip;
            }
            else
            {
                _chip = -1;
                EnsureEntry();
                _library?.Open();
                Reload();
                // Reload can close the screen again through Regate when no seat is signed in.
                if (!IsOpen)
                {
                    return;
                }
            }
            Render();
            _overlay.style.display = DisplayStyle.Flex;
            _overlay.schedule.Execute(() =>
            {
                if (IsOpen)
                {
                    _overlay.RemoveFromClassList(HiddenClass);
                }
            }).ExecuteLater(20L);
            // Initial focus waits 50 ms, after the overlay has been shown.
            _overlay.schedule.Execute(FocusFirst).ExecuteLater(50L);
        }

        /// <summary>
        /// The close callback Open installs. If the pause menu is still open, it brings back the
        /// main view, its overlay and rail focus.
        /// </summary>
        private void BackToRail()
        {
            if (!Menu.IsOpen)
            {
                return;
            }
            Menu.ShowMain();
            Menu.Overlay.style.display = DisplayStyle.Flex;
            Menu.Rail.RestoreFocus(50L);
        }

        /// <summary>
        /// Handed to the awards overlay so focus returns here after it closes, if this screen is
        /// still open.
        /// </summary>
        private void RestoreFocus()
        {
            if (!IsOpen || _overlay == null)
            {
                return;
            }
            _overlay.schedule.Execute(FocusFirst).ExecuteLater(50L);
        }

        /// <summary>
        /// Builds the course library from the built-in course names, skipping null or blank ones,
        /// and an entry over it. Does nothing when both exist already or App is null.
        /// </summary>
        private void EnsureEntry()
        {
            if (_entry != null || App == null)
            {
                return;
            }
            List<string> builtIn = new List<string>();
            foreach (CourseSpec course in CourseMenu.BuiltInCourses())
            {
                if (course != null && !string.IsNullOrWhiteSpace(course.name))
                {
                    builtIn.Add(course.name);
                }
            }
            // The service is read through a callback each time, so a later change to App.Cloud is
            // seen.
            _library = new CloudCourseLibrary(() => App != null ? App.Cloud : null, CoursePlayer.CoursesFolder, builtIn);
            _entry = new TourWeekEntry(App, _library);
        }

        private DateTime NowUtc => _review == null ? DateTime.UtcNow : _review.NowUtc;

        /// <summary>
        /// Null in live mode.
        /// </summary>
        private TimeZoneInfo Zone => _review?.Zone;

        /// <summary>
        /// The configured service's menu seat, or null when there is none or it is not signed in.
        /// </summary>
        private CloudSeat MenuSeat
        {
            get
            {
                CloudService cloud = Cloud;
                CloudSeat seat = cloud != null && cloud.Configured ? cloud.MenuSeat : null;
                if (seat == null || !seat.IsSignedIn)
                {
                    return null;
                }
                return seat;
            }
        }

        /// <summary>
        /// Returns a board's load state for a chip. Live mode reads the cache by slot key, and a
        /// missing entry reads as not loaded.
        /// </summary>
        private TourLoad<Leaderboard> BoardFor(int chip)
        {
            // A review scene's boards are its own frame's, answered or empty:
            if (_review != null)
            {
                Leaderboard slotted = _review.BoardFor(chip);
                // A missing review board shows as an empty loaded board rather than a pending one.
                return slotted == null ? TourLoad<Leaderboard>.Loaded(new Leaderboard()) : TourLoad<Leaderboard>.Loaded(slotted);
            }
            return _boards.TryGetValue(BoardKey(chip), out TourLoad<Leaderboard> load) ? load : TourLoad<Leaderboard>.NotLoaded;
        }

        // The scoreboard slot a chip shows: round n's own board is slot n, the
        // final board slot 0.
        private int BoardKey(int chip)
        {
            // With 4 rounds, chip 2 is slot 3 and chip 4 is slot 0; with no week, every chip maps
            // to slot 0.
            int rounds = TourWeekText.RoundCount(Week);
            return chip < rounds ? chip + 1 : 0;
        }

        /// <summary>
        /// Round numbers are one-based. Round 2 counts as played when its own board has a row for
        /// the player, or when the player's second round on the final board is above zero.
        /// </summary>
        private bool PlayedOnBoard(int round)
        {
            if (round <= 0)
            {
                return false;
            }
            TourLoad<Leaderboard> roundBoard = BoardFor(round - 1);
            if (roundBoard.IsLoaded && roundBoard.Value?.you != null)
            {
                return true;
            }
            TourLoad<Leaderboard> finalBoard = BoardFor(TourWeekText.RoundCount(Week));
            LeaderboardRow you = finalBoard.IsLoaded ? finalBoard.Value?.you : null;
            return you?.rounds != null && round - 1 < you.rounds.Count && you.rounds[round - 1] > 0;
        }

        /// <summary>
        /// Whether today's play slot for a round is free, used, still being asked about, or
        /// unknown. Review mode answers from the boards; live mode asks each posting seat's fetched
        /// state.
        /// </summary>
        private TourWeekDayState DayState(int round, out string reason)
        {
            reason = string.Empty;
            if (_review != null)
            {
                return TourWeekDayStates.Known(PlayedOnBoard(round));
            }
            if (_entry == null)
            {
                return TourWeekDayState.Unknown;
            }
            IReadOnlyList<CloudSeat> seats = _entry.PostingSeats();
            if (seats.Count == 0)
            {
                reason = "Sign in to play Tour Week: PLAYERS or ACCOUNT, from the menu.";
                return TourWeekDayState.Unknown;
            }
            bool asking = false;
            foreach (CloudSeat seat in seats)
            {
                // A seat still missing or loading makes the answer Asking, unless a later seat
                // already fails or has used the day.
                if (!_states.TryGetValue(seat, out TourLoad<TourWeekState> state)
                    || state.State == TourLoadState.Loading
                    || state.State == TourLoadState.NotLoaded)
                {
                    asking = true;
                    continue;
                }
                // The first failed seat makes the answer unknown, with its refusal as the reason.
                if (state.State == TourLoadState.Failed)
                {
                    reason = TourWeekText.Refusal(state.ErrorCode, state.ErrorMessage);
                    return TourWeekDayState.Unknown;
                }
                if (TourWeekEntry.IsDayUsed(state.Value, round))
                {
                    return TourWeekDayState.Used;
                }
            }
            // Free only when every seat answered and none used the round.
            return asking ? TourWeekDayState.Asking : TourWeekDayState.Free;
        }

        /// <summary>
        /// The player's row on the open round's own board, or null when no round is open or that
        /// board is not in yet.
        /// </summary>
        private LeaderboardRow YourOpenRound()
        {
            TourWeekMoment moment = TourWeekText.MomentOf(Week, NowUtc);
            if (moment.Phase != TourWeekPhase.RoundOpen)
            {
                return null;
            }
            TourLoad<Leaderboard> board = BoardFor(moment.Round - 1);
            return board.IsLoaded ? board.Value?.you : null;
        }

        /// <summary>
        /// Clears the boards, states and refusal and asks for the week again. A review only
        /// redraws, and a missing seat closes the screen and asks for a session when open.
        /// </summary>
        private void Reload()
        {
            if (_review != null)
            {
                Render();
                return;
            }
            _boards.Clear();
            _boardRequest = null;
            _states.Clear();
            _refusal = null;
            CloudService cloud = Cloud;
            CloudSeat seat = MenuSeat;
            if (seat == null)
            {
                if (IsOpen)
                {
                    Regate();
                }
                return;
            }
            if (seat.Allows(PlanFeature.Competition))
            {
                // Without competition access no week is fetched, and Render shows the plan note.
                SendWeek(cloud, seat);
            }
            Render();
        }

        /// <summary>
        /// While a round is open, asks for each posting seat's day state once; a seat already
        /// present in _states, even as Loading or Failed, is skipped until the map is cleared.
        /// </summary>
        private void SendStates()
        {
            if (!_week.IsLoaded || _week.Value == null || _entry == null)
            {
                return;
            }
            if (TourWeekText.MomentOf(_week.Value, NowUtc).Phase != TourWeekPhase.RoundOpen)
            {
                return;
            }
            CloudService cloud = Cloud;
            if (cloud == null)
            {
                return;
            }
            bool sent = false;
            foreach (CloudSeat seat in _entry.PostingSeats())
            {
                if (_states.ContainsKey(seat))
                {
                    continue;
                }
                Task<CloudValue<TourWeekState>> request = cloud.TourWeekStateAsync(seat, _week.Value.id, default(CancellationToken));
                // A null task means nothing was sent, so the seat stays absent and is tried again
                // next frame.
                if (request == null)
                {
                    continue;
                }
                _states[seat] = TourLoad<TourWeekState>.Loading();
                _stateRequests.Add(new StateRequest { Seat = seat, Service = cloud, Request = request });
                sent = true;
            }
            if (sent)
            {
                Render();
            }
        }

        /// <summary>
        /// Moves finished state requests into _states, walking backwards so removals keep earlier
        /// indexes valid.
        /// </summary>
        private void PollStates()
        {
            bool changed = false;
            for (int index = _stateRequests.Count - 1; index >= 0; index--)
            {
                StateRequest pending = _stateRequests[index];
                if (!pending.Request.IsCompleted)
                {
                    continue;
                }
                _stateRequests.RemoveAt(index);
                // Answers from another service, or arriving after close or in review, are dropped
                // along with their placeholder.
                if (pending.Service != Cloud || !IsOpen || _review != null)
                {
                    _states.Remove(pending.Seat);
                    continue;
                }
                Task<CloudValue<TourWeekState>> work = pending.Request;
                bool completed = work.Status == TaskStatus.RanToCompletion;
                TourLoad<TourWeekState> load = TourLoad<TourWeekState>.From(completed ? work.Result : default(CloudValue<TourWeekState>), completed);
                // An ended sign-in forgets that seat's session and regates at once; other finished
                // requests wait for a later poll.
                if (load.SignInEnded)
                {
                    pending.Seat.Session.Forget();
                    _states.Remove(pending.Seat);
                    Regate();
                    return;
                }
                _states[pending.Seat] = load;
                changed = true;
            }
            if (changed)
            {
                Render();
            }
        }

        /// <summary>
        /// Asks for the current week unless a request is already in flight, remembering service,
        /// seat and time for staleness checks.
        /// </summary>
        private void SendWeek(CloudService cloud, CloudSeat seat)
        {
            if (cloud == null || seat == null || _weekRequest != null)
            {
                return;
            }
            Task<CloudValue<TournamentSummary>> request = cloud.CurrentTourWeekAsync(seat, default(CancellationToken));
            if (request == null)
            {
                return;
            }
            _weekRequest = request;
            _weekService = cloud;
            _weekSeat = seat;
            _weekFetchedAt = Time.unscaledTime;
            // A refetch keeps the week already shown, and only a first fetch shows as loading.
            if (!_week.IsLoaded)
            {
                _week = TourLoad<TournamentSummary>.Loading();
            }
        }

        /// <summary>
        /// Takes a finished week request into _week and redraws if open in live mode. The request
        /// is cleared first, so a dropped answer still lets the next fetch go out.
        /// </summary>
        private void PollWeek()
        {
            if (_weekRequest == null || !_weekRequest.IsCompleted)
            {
                return;
            }
            Task<CloudValue<TournamentSummary>> work = _weekRequest;
            _weekRequest = null;
            // Answers from a service that is no longer current are dropped.
            if (_weekService != Cloud)
            {
                return;
            }
            bool completed = work.Status == TaskStatus.RanToCompletion;
            TourLoad<TournamentSummary> load = TourLoad<TournamentSummary>.From(completed ? work.Result : default(CloudValue<TournamentSummary>), completed);
            if (load.SignInEnded)
            {
                // The seat the request was sent with has its session forgotten, and the week reads
                // as not loaded again.
                _weekSeat?.Session.Forget();
                _week = TourLoad<TournamentSummary>.NotLoaded;
                if (IsOpen && _review == null)
                {
                    Regate();
                }
                return;
            }
            // No current tournament is an answer of its own, not a failure:
            _week = load.State == TourLoadState.Failed && load.ErrorCode == "not_found"
                ? TourLoad<TournamentSummary>.Loaded(null)
                : load;
            // The first loaded week picks the default chip.
            if (_chip < 0 && _week.IsLoaded)
            {
                _chip = TourWeekText.DefaultChip(_week.Value, NowUtc);
            }
            RefreshRailTag();
            if (IsOpen && _review == null)
            {
                Render();
            }
        }

        /// <summary>
        /// Sends the first missing board among the chosen chip's slot and the open round's own
        /// slot, which YourOpenRound and PlayedOnBoard read. Sending one and returning leaves the
        /// next for a later frame. With round 3 open and chip 4 of 4 picked, slot 0 goes first and
        /// slot 3 after it arrives.
        /// </summary>
        private void SendNextBoard()
        {
            if (_boardRequest != null || !_week.IsLoaded || _week.Value == null || _chip < 0)
            {
                return;
            }
            CloudSeat seat = MenuSeat;
            CloudService cloud = Cloud;
            if (seat == null || cloud == null)
            {
                return;
            }
            List<int> keys = new List<int> { BoardKey(_chip) };
            TourWeekMoment moment = TourWeekText.MomentOf(_week.Value, NowUtc);
            if (moment.Phase == TourWeekPhase.RoundOpen && !keys.Contains(moment.Round))
            {
                keys.Add(moment.Round);
            }
            foreach (int key in keys)
            {
                if (_boards.ContainsKey(key))
                {
                    continue;
                }
                // Slot 0 is requested with no round, which asks for the final board.
                int? round = key <= 0 ? (int?)null : key;
                Task<CloudValue<Leaderboard>> request = cloud.LeaderboardAsync(seat, _week.Value.id, round, default(CancellationToken));
                if (request == null)
                {
                    // A null task leaves the slot absent, so the next frame tries again.
                    return;
                }
                _boards[key] = TourLoad<Leaderboard>.Loading();
                _boardRequest = request;
                _boardRequested = key;
                _requestService = cloud;
                _requestSeat = seat;
                Render();
                return;
            }
        }

        /// <summary>
        /// Files a finished board answer under its slot and redraws. Answers from another service,
        /// or arriving after close, in review, or for a different seat, are dropped with their
        /// placeholder so the slot can be asked for again.
        /// </summary>
        private void PollBoard()
        {
            if (_boardRequest == null || !_boardRequest.IsCompleted)
            {
                return;
            }
            Task<CloudValue<Leaderboard>> work = _boardRequest;
            _boardRequest = null;
            int requested = _boardRequested;
            if (_requestService != Cloud || !IsOpen || _review != null)
            {
                _boards.Remove(requested);
                return;
            }
            bool completed = work.Status == TaskStatus.RanToCompletion;
            TourLoad<Leaderboard> load = TourLoad<Leaderboard>.From(completed ? work.Result : default(CloudValue<Leaderboard>), completed);
            if (load.SignInEnded)
            {
                _requestSeat?.Session.Forget();
                _boards.Remove(requested);
                Regate();
                return;
            }
            if (_requestSeat != MenuSeat)
            {
                _boards.Remove(requested);
                return;
            }
            _boards[requested] = load;
            Render();
        }

        /// <summary>
        /// Closes the screen and reopens it in live mode once the gate has a session.
        /// </summary>
        private void Regate()
        {
            Close();
            Menu.Gate.RequireSession(() => Open(null), GateLabel);
        }

        /// <summary>
        /// Asks the entry whether a round can be played or needs a download. A review is always
        /// ready, and an exception is logged and turned into a refusal so Render keeps going.
        /// </summary>
        private Ready Readiness(int round)
        {
            if (_review != null)
            {
                return new Ready(true, false, null);
            }
            if (_entry == null || Week == null)
            {
                return new Ready(false, false, null);
            }
            try
            {
                TourWeekReadiness readiness = _entry.Check(Week, round, NowUtc);
                return readiness == null
                    ? new Ready(false, false, null)
                    : new Ready(readiness.CanPlay, readiness.NeedsDownload, readiness.Reason);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return new Ready(false, false, "The game could not check the course on this machine.");
            }
        }

        /// <summary>
        /// Acts on the open round: starts a download if the course is missing, shows the refusal if
        /// play is not allowed, or enters the round. A download already in flight makes a second
        /// press do nothing.
        /// </summary>
        private void Play()
        {
            if (!IsOpen || _review != null || _entry == null)
            {
                return;
            }
            TournamentSummary week = Week;
            TourWeekMoment moment = TourWeekText.MomentOf(week, NowUtc);
            if (moment.Phase != TourWeekPhase.RoundOpen)
            {
                return;
            }
            int round = moment.Round;
            Ready readiness = Readiness(round);
            if (readiness.NeedsDownload)
            {
                if (_download != null)
                {
                    return;
                }
                _download = _entry.DownloadCourse(week);
                _downloadRound = round;
                _refusal = null;
                Render();
                return;
            }
            if (!readiness.CanPlay)
            {
                _refusal = readiness.Reason;
                Render();
                return;
            }
            Enter(week, round);
        }

        // Starts the round through the shared entry path.
        private void Enter(TournamentSummary week, int round)
        {
            if (_entry == null || _start != null || !Menu.Bound)
            {
                return;
            }
            _refusal = null;
            _start = _entry.StartAsync(week, round);
            _startRound = round;
            Render();
        }

        /// <summary>
        /// Handles a finished round start. Success closes the screen, sign-in codes regate, and any
        /// other failure clears the day states and shows the message. A faulted or cancelled task
        /// is treated as an unreachable failure.
        /// </summary>
        private void PollStart()
        {
            if (_start == null || !_start.IsCompleted)
            {
                return;
            }
            Task<CloudResult> work = _start;
            _start = null;
            CloudResult outcome = work.Status == TaskStatus.RanToCompletion
                ? work.Result
                : CloudResult.Failed("The round could not be started.", "unreachable");
            if (outcome.Ok)
            {
                if (IsOpen)
                {
                    Close();
                }
                return;
            }
            GolfLog.Info("Cloud", "Tour Week: round " + _startRound + " was not started: " + outcome.Message);
            if (!IsOpen || _review != null)
            {
                return;
            }
            if (outcome.Code == "not_signed_in" || outcome.Code == "token_expired")
            {
                Regate();
                return;
            }
            // The play gates settle again before the next refusal shows:
            _states.Clear();
            _refusal = string.IsNullOrWhiteSpace(outcome.Message) ? "The round could not be started." : outcome.Message.Trim();
            Render();
        }

        /// <summary>
        /// Handles a finished course download. On success the library links reload and the round is
        /// entered at once if it is still the open round and now playable; otherwise the note
        /// explains the failure.
        /// </summary>
        private void PollDownload()
        {
            if (_download == null || !_download.IsCompleted)
            {
                return;
            }
            Task<CloudCourseOutcome> work = _download;
            _download = null;
            if (!IsOpen || _review != null)
            {
                return;
            }
            CloudCourseOutcome outcome = work.Status == TaskStatus.RanToCompletion ? work.Result : null;
            if (outcome != null && outcome.Ok)
            {
                _library?.ReloadLinks();
                TourWeekMoment moment = TourWeekText.MomentOf(Week, NowUtc);
                if (moment.Phase == TourWeekPhase.RoundOpen && moment.Round == _downloadRound
                    && Readiness(moment.Round).CanPlay)
                {
                    Enter(Week, moment.Round);
                    return;
                }
                _refusal = null;
                Render();
                return;
            }
            _refusal = outcome != null && !string.IsNullOrWhiteSpace(outcome.Note)
                ? outcome.Note.Trim()
                : "The event's course could not be fetched. Try again in a moment.";
            Render();
        }

        /// <summary>
        /// Opens the awards overlay: a review hands it the review awards scene, and live mode opens
        /// it for the gate's menu slot. Either way focus returns here afterwards.
        /// </summary>
        private void OpenAwards()
        {
            if (!IsOpen || Menu.Awards == null)
            {
                return;
            }
            if (_review != null)
            {
                Menu.Awards.ShowReview(TourWeekReview.For("awards"), RestoreFocus);
                return;
            }
            Menu.Awards.Open(Menu.Gate.MenuSlot(), RestoreFocus);
        }

        /// <summary>
        /// A new chip resets the remembered row and the picked round; pressing the chosen chip
        /// again just redraws.
        /// </summary>
        private void SelectChip(int slot)
        {
            if (!IsOpen)
            {
                return;
            }
            if (slot != _chip)
            {
                _chip = slot;
                _lastRow = -1;
                _selectedRoundId = null;
            }
            Render();
        }

        /// <summary>
        /// A row with an empty round id clears the pick instead of setting it.
        /// </summary>
        private void SelectRow(int row)
        {
            if (!IsOpen || row < 0 || row >= _rowRoundIds.Count)
            {
                return;
            }
            string roundId = _rowRoundIds[row];
            _selectedRoundId = string.IsNullOrWhiteSpace(roundId) ? null : roundId;
            Render();
        }

        /// <summary>
        /// Starts watching the picked round through the menu's watch part, passing the day derived
        /// from the chosen chip's board and its slot key.
        /// </summary>
        private void WatchSelected()
        {
            if (!IsOpen || _review != null || string.IsNullOrEmpty(_selectedRoundId) || Menu.Watch == null)
            {
                return;
            }
            int chip = Math.Max(0, _chip);
            TourLoad<Leaderboard> board = BoardFor(chip);
            Menu.Watch.Start(MenuSeat, _selectedRoundId, Week,
                EventOccasion.DayOf(board.IsLoaded ? board.Value : null, _selectedRoundId, BoardKey(chip)));
            Render();
        }

        /// <summary>
        /// One pending day-state request, keeping the service it went through so PollStates can
        /// drop answers from a replaced service.
        /// </summary>
        private sealed class StateRequest
        {
            public CloudSeat Seat;
            public CloudService Service;
            public Task<CloudValue<TourWeekState>> Request;
        }

        /// <summary>
        /// Readiness reduced to the three values Render and Play use; a null reason becomes an
        /// empty string.
        /// </summary>
        private readonly struct Ready
        {
            public Ready(bool canPlay, bool needsDownload, string reason)
            {
                CanPlay = canPlay;
                NeedsDownload = needsDownload;
                Reason = reason ?? string.Empty;
            }

            public bool CanPlay { get; }

            public bool NeedsDownload { get; }

            public string Reason { get; }
        }
    }
}
