/*
 * Adds a leaderboards section beside the main menu list and fills it from the cloud service in two
 * steps, first tournaments and then standings. Show routes through Menu.Gate.RequireSession, and
 * once a session exists OpenLeaderboards swaps the main list for the section and starts the
 * tournaments request. Update must run every frame. It polls both pending tasks and turns finished
 * tournaments into buttons; each button starts a standings request whose result replaces the rows
 * with grouped standings. Only one fetch runs at a time. The service and seat are captured when a
 * request starts, so results that come back after the service changed or signed out are dropped
 * and sign-in is asked for again. Bind must run before Show.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    internal sealed class LeaderboardsScreen : MenuPart
    {
        private VisualElement _leaderboardSection;
        private ScrollView _leaderboardRows;
        private Label _leaderboardNote;
        private Button _onlineButton;
        /// <summary>
        /// A non-null task marks a fetch in flight; Update sets it back to null once the task
        /// completes.
        /// </summary>
        private Task<CloudValue<List<TournamentSummary>>> _tournamentsTask;
        private Task<CloudValue<Leaderboard>> _leaderboardTask;
        /// <summary>
        /// Captured when a request starts and compared with the current Cloud on completion, so a
        /// reply meant for a replaced service is discarded.
        /// </summary>
        private CloudService _leaderboardService;
        private CloudSeat _leaderboardSeat;
        /// <summary>
        /// Set by the tournament button that was clicked; its format decides how each standings row
        /// shows its score.
        /// </summary>
        private TournamentSummary _selectedTournament;

        public LeaderboardsScreen(PauseMenuContext menu)
            : base(menu)
        {
        }

        public bool IsShowing
        {
            get
            {
                // False before Bind, and true only while the section is displayed as Flex.
                return _leaderboardSection != null &&
                    _leaderboardSection.style.display == DisplayStyle.Flex;
            }
        }

        public void Hide()
        {
            if (_leaderboardSection != null)
            {
                _leaderboardSection.style.display = DisplayStyle.None;
            }
        }

        public void Bind(VisualElement root)
        {
            // Footer chip whose text Update switches between SIGN IN and ACCOUNT each frame.
            _onlineButton = new Button(Menu.Account.OpenFromMenu)
            {
                name = "online-open",
                text = "SIGN IN"
            };
            _onlineButton.AddToClassList("chip-button");
            root.Q("footer-right").Insert(0, _onlineButton);

            _leaderboardSection = new VisualElement
            {
                name = "menu-leaderboards-section"
            };
            _leaderboardSection.AddToClassList("menu-section");
            _leaderboardSection.style.display = DisplayStyle.None;
            var leaderboardTitle = new Label("LEADERBOARDS");
            leaderboardTitle.AddToClassList("menu-section-title");
            _leaderboardSection.Add(leaderboardTitle);
            _leaderboardNote = new Label();
            _leaderboardNote.AddToClassList("setting-note");
            _leaderboardSection.Add(_leaderboardNote);
            _leaderboardRows = new ScrollView
            {
                name = "leaderboard-rows",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            _leaderboardRows.AddToClassList("menu-scroll");
            _leaderboardRows.style.maxHeight = 360f;
            _leaderboardSection.Add(_leaderboardRows);
            var leaderboardActions = new VisualElement();
            leaderboardActions.AddToClassList("setting-actions");
            leaderboardActions.AddToClassList("pinned-actions");
            AddAction("BACK", Menu.ShowMain);
            AddAction("REFRESH", LoadTournaments);
            AddAction("SIGN IN / ACCOUNT",
                () => Menu.Account.Open(Menu.Gate.MenuSlot(), null, null));
            _leaderboardSection.Add(leaderboardActions);
            // The section is a sibling of the main list, so showing it means hiding Main, as
            // OpenLeaderboards does.
            Menu.Main.parent.Add(_leaderboardSection);
            Bind(root, "menu-leaderboards", Show);

            void AddAction(string label, System.Action action)
            {
                var button = new Button(action) { text = label };
                button.AddToClassList("menu-button");
                button.AddToClassList("setting-action");
                leaderboardActions.Add(button);
            }
        }

        public void Show()
        {
            if (!Menu.Bound)
            {
                return;
            }

            Menu.Gate.RequireSession(OpenLeaderboards, "the leaderboards");
        }

        // Reached once a session is in hand.
        private void OpenLeaderboards()
        {
            // ShowMain runs first, and Main is then hidden so the section takes its place.
            Menu.ShowMain();
            Menu.Main.style.display = DisplayStyle.None;
            _leaderboardSection.style.display = DisplayStyle.Flex;
            LoadTournaments();
        }

        private void LoadTournaments()
        {
            // A refresh while either fetch is pending is ignored, so a second request cannot
            // overwrite the task fields.
            if (_tournamentsTask != null || _leaderboardTask != null)
            {
                return;
            }

            // Rows and selection are cleared before the sign-in check, so a signed-out refresh
            // leaves the list empty.
            _leaderboardRows.Clear();
            _selectedTournament = null;
            if (Cloud == null || !Cloud.IsSignedIn)
            {
                // Without a session the gate is asked again; once it succeeds it calls
                // OpenLeaderboards, which comes back here.
                Menu.Gate.RequireSession(OpenLeaderboards, "the leaderboards");
                return;
            }

            _leaderboardService = Cloud;
            _leaderboardSeat = Cloud.MenuSeat;
            _leaderboardNote.text = "Loading tournaments…";
            _tournamentsTask = Cloud.TournamentsAsync();
        }

        private HashSet<string> SignedInAccountIds()
        {
            // Ids are trimmed and compared case-insensitively; with no cloud service the set is
            // empty and no row is highlighted.
            var ids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (Cloud == null)
            {
                return ids;
            }

            foreach (CloudSeat seat in Cloud.SignedInSeats)
            {
                if (seat.IsSignedIn && !string.IsNullOrEmpty(seat.AccountId))
                {
                    ids.Add(seat.AccountId.Trim());
                }
            }

            return ids;
        }

        public void Update()
        {
            if (_onlineButton != null)
            {
                _onlineButton.text = Cloud != null && Cloud.IsSignedIn
                    ? "ACCOUNT"
                    : "SIGN IN";
            }

            if (_tournamentsTask != null && _tournamentsTask.IsCompleted)
            {
                // The task is copied and the field cleared before any early return, so each
                // completed result is handled once and a later refresh is not blocked.
                Task<CloudValue<List<TournamentSummary>>> finished = _tournamentsTask;
                _tournamentsTask = null;
                // The service was replaced or signed out after the request started, so the result
                // is thrown away; sign-in is asked for only if the section is still on screen.
                if (_leaderboardService != Cloud || !Cloud.IsSignedIn)
                {
                    _leaderboardRows.Clear();
                    if (_leaderboardSection.style.display == DisplayStyle.Flex)
                    {
                        Menu.Gate.RequireSession(
                            OpenLeaderboards, "the leaderboards");
                    }

                    return;
                }

                if (finished.Status == TaskStatus.RanToCompletion &&
                    finished.Result.Result.Code == "not_signed_in")
                {
                    // The session forgotten is the one on the seat that made the request, which
                    // may differ from the current menu seat.
                    _leaderboardSeat?.Session.Forget();
                    if (_leaderboardSection.style.display == DisplayStyle.Flex)
                    {
                        Menu.Gate.RequireSession(
                            OpenLeaderboards, "the leaderboards");
                    }

                    return;
                }

                if (finished.Status != TaskStatus.RanToCompletion ||
                    !finished.Result.Ok)
                {
                    // A task that completed but was not Ok shows the server's message; a faulted
                    // or cancelled task shows a fixed hint instead.
                    _leaderboardNote.text = finished.Status ==
                        TaskStatus.RanToCompletion
                        ? finished.Result.Result.Message
                        : "The game could not load the tournaments. Try Refresh.";
                    return;
                }

                System.Collections.Generic.List<TournamentSummary>
                    tournaments = finished.Result.Value ?? new System.Collections.Generic
                        .List<TournamentSummary>();
                _leaderboardNote.text = tournaments.Count == 0
                    ? "There are no open tournaments. Local practice results are not uploaded to competitive boards."
                    : "Select a tournament. Results are grouped by its monitor policy.";
                foreach (TournamentSummary tournament in tournaments)
                {
                    var button = new Button(() =>
                    {
                        // Clicks are ignored while a standings request is pending; each accepted
                        // click captures the service and seat anew.
                        if (_leaderboardTask != null)
                        {
                            return;
                        }

                        _selectedTournament = tournament;
                        _leaderboardService = Cloud;
                        _leaderboardSeat = Cloud?.MenuSeat;
                        _leaderboardTask = Cloud?.LeaderboardAsync(tournament.id);
                        _leaderboardNote.text = "Loading " + tournament.name + "…";
                    })
                    {
                        // Button text reads as name · course · format; any format other than the
                        // two named ones shows as "Stroke play".
                        text = tournament.name +
                            " · " + tournament.courseName +
                            " · " + (tournament.format == TournamentFormat.NetStrokePlay ? "Net stroke play" :
                                tournament.format == TournamentFormat.Stableford ? "Stableford" : "Stroke play")
                    };
                    button.AddToClassList("menu-button");
                    _leaderboardRows.Add(button);
                }
            }

            // Standings results get the same stale-service, not-signed-in and failure handling as
            // tournaments.
            if (_leaderboardTask != null && _leaderboardTask.IsCompleted)
            {
                Task<CloudValue<Leaderboard>> finished = _leaderboardTask;
                _leaderboardTask = null;
                if (_leaderboardService != Cloud || !Cloud.IsSignedIn)
                {
                    _leaderboardRows.Clear();
                    if (_leaderboardSection.style.display == DisplayStyle.Flex)
                    {
                        Menu.Gate.RequireSession(
                            OpenLeaderboards, "the leaderboards");
                    }

                    return;
                }

                if (finished.Status == TaskStatus.RanToCompletion &&
                    finished.Result.Result.Code == "not_signed_in")
                {
                    _leaderboardSeat?.Session.Forget();
                    if (_leaderboardSection.style.display == DisplayStyle.Flex)
                    {
                        Menu.Gate.RequireSession(
                            OpenLeaderboards, "the leaderboards");
                    }

                    return;
                }

                if (finished.Status != TaskStatus.RanToCompletion ||
                    !finished.Result.Ok)
                {
                    _leaderboardNote.text = finished.Status ==
                        TaskStatus.RanToCompletion
                        ? finished.Result.Result.Message
                        : "The game could not load the standings. Try Refresh.";
                    return;
                }

                // The tournament buttons are replaced by standings; REFRESH brings the buttons
                // back.
                _leaderboardRows.Clear();
                int rows = 0;
                HashSet<string> signedInAccounts = SignedInAccountIds();
                foreach (LeaderboardTable table in finished.Result.Value.tables)
                {
                    var heading = new Label(table.title);
                    heading.AddToClassList("menu-group-title");
                    _leaderboardRows.Add(heading);
                    foreach (LeaderboardRow row in table.rows)
                    {
                        // Stableford shows 1 as "1 point" and 3 as "3 points"; net stroke play
                        // shows one decimal, 71.4 as "71.4 net", or "— net" when net is missing;
                        // every other format shows whole strokes.
                        string value = _selectedTournament.format == TournamentFormat.Stableford
                            ? row.points + (row.points == 1 ? " point" : " points")
                            : _selectedTournament.format == TournamentFormat.NetStrokePlay
                                ? (row.net?.ToString("0.0") ?? "—") + " net"
                                : row.strokes + " strokes";
                        // A non-blank title is trimmed, upper-cased and appended after the display
                        // name.
                        string player = string.IsNullOrWhiteSpace(row.title) ? row.displayName : row.displayName + " · " + row.title.Trim().ToUpperInvariant();
                        var item = new Label(row.rank + ".  " +
                            player +
                            "   ·   " +
                            value +
                            "   ·   " +
                            row.monitorName) { enableRichText = false };
                        item.AddToClassList("leaderboard-row");
                        // A row is highlighted when its trimmed account id matches any signed-in
                        // seat, ignoring case.
                        item.EnableInClassList("leaderboard-row--signed-in",
                            !string.IsNullOrEmpty(row.accountId) &&
                            signedInAccounts.Contains(row.accountId.Trim()));
                        _leaderboardRows.Add(item);
                        // Only player rows are counted, across all tables, and headings are not;
                        // tables of 3 and 2 rows give "has 5 players."
                        rows++;
                    }
                }

                _leaderboardNote.text = _selectedTournament.name + (rows == 0
                    ? " has no verified entries yet."
                    : " has " + rows + (rows == 1 ? " player." : " players."));
            }
        }
    }
}
