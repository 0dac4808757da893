using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The live tournament / match board on the hole of an event round.
    ///
    /// It asks the cloud for the event's leaderboard, or for the match, when the
    /// round starts and again on a new hole once <see cref="AskAgainSeconds"/> have
    /// passed. It then draws:
    ///
    ///   - every posted row, in the order the board returns them;
    ///   - OUR player's line (or the watched player's line), built from the card.
    ///
    /// The exhibition has no board, so no request is sent for it, and nothing is
    /// asked without a signed-in seat.
    /// </summary>
    public sealed class EventLeaderboard : MonoBehaviour
    {
        private const string LogCategory = "Course";
        public const float AskAgainSeconds = 120f;

        private readonly List<LeaderboardRow> _rows = new List<LeaderboardRow>();
        private CoursePlayer _player;
        private LannoRexApp _app;

        private EventOccasion _occasion;

        private Task<CloudValue<Leaderboard>> _board;       // a stroke-play (or day) table
        private Task<CloudValue<MatchView>> _match;          // match play
        private float _askedAt = float.NegativeInfinity;
        private bool _toldFailed;

        /// <summary>The board put up last, kept on the class as well as on the board.
        /// Cleared when a round starts, so a round that cannot read the event does not
        /// answer from the last one.</summary>
        public static (string Title, EventScoring Scoring, List<EventBoardLine> Lines) Latest { get; private set; }

        /// <summary>
        /// Unity can start play without reloading the domain, so static state survives between
        /// sessions; clearing it here keeps a new session from showing the board put up in the last
        /// one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetOnStart() => Latest = default;

        private void Start()
        {
            _player = GetComponent<CoursePlayer>();
            _occasion = EventOccasion.Current;
            // Cleared before the early return below, so a round with no occasion or no player
            // shows nothing rather than the previous round's board.
            Latest = default;

            // Without a player or an occasion there is nothing to draw against; disabling stops
            // Update from polling tasks that were never started.
            if (_player == null || _occasion == null)
            {
                enabled = false;
                return;
            }

            // Both events land on the same handler, so a hole that is built and one that is
            // completed each redraw and may ask again.
            _player.HoleBuilt += OnHole;
            _player.HoleCompleted += OnHole;

            // Show runs straight after Ask, before any answer arrives, so the player's own line is
            // up from the first frame even while the request is still out.
            Ask();
            Show();
        }

        private void OnDestroy()
        {
            // The events were only hooked when Start got past its early return, so the player may
            // be null here or never have been subscribed.
            if (_player != null)
            {
                _player.HoleBuilt -= OnHole;
                _player.HoleCompleted -= OnHole;
            }

            Latest = default;
        }

        /// <summary>A new hole is the moment the board may have moved: redraw with
        /// what is known already, and ask again when it has been long enough.</summary>
        private void OnHole()
        {
            Show();

            // _askedAt starts at negative infinity, so a hole with no successful ask yet always
            // asks. Otherwise, with the 120 s gap, a hole reached 90 s after the last ask only
            // redraws.
            if (Time.unscaledTime - _askedAt >= AskAgainSeconds)
            {
                Ask();
            }
        }

        private void Update()
        {
            // The tasks are awaited by polling on the main thread, so Heard and Show, which touch
            // Unity objects, never run on a pool thread.
            if (_board != null && _board.IsCompleted)
            {
                Task<CloudValue<Leaderboard>> done = _board;
                // The field is cleared before Heard runs; Ask refuses while either task is
                // pending, so leaving it set would block every later request.
                _board = null;
                // Result is read only when the task ran to completion; a faulted or cancelled task
                // would throw from Result, so it counts as no board.
                Heard(done.Status == TaskStatus.RanToCompletion && done.Result.Ok ? done.Result.Value : null, done);
            }

            if (_match != null && _match.IsCompleted)
            {
                Task<CloudValue<MatchView>> done = _match;
                _match = null;
                // A match answer carries its table on the match; a null match or a null board both
                // count as no board.
                Leaderboard board = done.Status == TaskStatus.RanToCompletion && done.Result.Ok
                    ? done.Result.Value?.board
                    : null;
                Heard(board, done);
            }
        }

        private LannoRexApp App
        {
            get
            {
                if (_app == null)
                {
                    _app = UnityEngine.Object.FindFirstObjectByType<LannoRexApp>();
                }

                return _app;
            }
        }

        // ---------------------------------------------------------------------
        // asking
        // ---------------------------------------------------------------------

        private void Ask()
        {
            // Only one request is out at a time, and the exhibition never asks.
            if (_board != null || _match != null || _occasion.IsExhibition)
            {
                return;
            }

            CloudService cloud = App != null ? App.Cloud : null;
            if (cloud == null || !cloud.Configured)
            {
                return;
            }

            // A watched round asks as its player's seat when that seat is signed in;
            // otherwise the menu's seat asks.
            CloudSeat seat = _occasion.Watching && !string.IsNullOrEmpty(_occasion.AskAs)
                ? cloud.SeatForAccount(_occasion.AskAs)
                : null;

            // The fallback applies both when no watched seat was named and when the named one is
            // not signed in.
            if (seat == null || !seat.IsSignedIn)
            {
                seat = cloud.MenuSeat;
            }

            if (seat == null || !seat.IsSignedIn)
            {
                return;
            }

            // The time is stamped before the call, so a call that throws still waits the full gap
            // before it is asked again.
            _askedAt = Time.unscaledTime;
            try
            {
                if (_occasion.IsMatch)
                {
                    _match = cloud.MatchAsync(seat, _occasion.Id);
                }
                else
                {
                    // A round of 0 sends no round at all, which leaves the choice of table to the
                    // cloud.
                    _board = cloud.LeaderboardAsync(seat, _occasion.Id, _occasion.Round > 0 ? (int?)_occasion.Round : null);
                }
            }
            catch (Exception ex)
            {
                GolfLog.Warn(LogCategory, "The event's board could not be asked for: " + ex.GetBaseException().Message);
            }
        }

        private void Heard(Leaderboard board, Task task)
        {
            // A failed or empty answer keeps the rows already held, so the board stays as last
            // heard instead of going blank. The log line is written once per component.
            if (board == null)
            {
                if (!_toldFailed)
                {
                    _toldFailed = true;
                    string why = task.Exception != null ? task.Exception.GetBaseException().Message : "no board came back";
                    GolfLog.Info(LogCategory, "The event's board is the group's own scores for now (" + why + ").");
                }

                return;
            }

            // The rows are replaced as a whole, so a row dropped by the cloud does not linger.
            _rows.Clear();
            _rows.AddRange(MatchText.Rows(board));
            Show();
        }

        // ---------------------------------------------------------------------
        // arithmetic
        // ---------------------------------------------------------------------

        /// <summary>A board row as a line. On a net stroke event a row that carries a
        /// net score is put at its net total against par; otherwise the row's own
        /// to-par stands.</summary>
        public static EventEntry Posted(LeaderboardRow row, TournamentFormat format)
        {
            int score = row.toPar;
            // Net to par is the net total less the course par, and the par comes from the row as
            // strokes minus to-par. For example, 80 strokes at +8 gives a par of 72, and a net of
            // 74.5 then posts +3 (2.5 rounded away from zero).
            if (format == TournamentFormat.NetStrokePlay && row.net.HasValue)
            {
                score = (int)Math.Round(row.net.Value - (row.strokes - row.toPar), MidpointRounding.AwayFromZero);
            }

            return new EventEntry
            {
                Name = row.displayName ?? string.Empty,
                AccountId = row.accountId ?? string.Empty,
                ToPar = score,
                Points = row.points,
                Finished = true,
            };
        }

        /// <summary>OUR player's line, from the card.
        ///
        /// With a handicap index on a net stroke or stableford event the strokes are
        /// traded at the course handicap; a net stroke event is then posted net.
        /// Stableford points are counted from the card's holes.</summary>
        public static EventEntry Playing(
            Scorecard card,
            int player,
            string name,
            string accountId,
            TournamentFormat format = TournamentFormat.StrokePlay,
            double? handicapIndex = null)
        {
            var strokes = new List<int>(card.Holes.Count);
            var pars = new List<int>(card.Holes.Count);
            // The hole numbers run from First to Last inclusive, so the lists line up hole for
            // hole with the card. An unplayed hole is entered as 0 strokes.
            for (int hole = card.Holes.First; hole <= card.Holes.Last; hole++)
            {
                strokes.Add(card.IsPlayed(player, hole) ? card.StrokesOn(player, hole) : 0);
                pars.Add(card.ParOf(hole));
            }

            bool traded = handicapIndex.HasValue
                          && (format == TournamentFormat.NetStrokePlay || format == TournamentFormat.Stableford);

            // The slope is fixed at 113, the standard slope, so the course handicap here comes
            // from the index alone.
            double courseHandicap = traded
                ? HandicapIndex.CourseHandicap(handicapIndex.Value, 113.0)
                : 0.0;

            int played = card.HolesPlayedBy(player);

            return new EventEntry
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Player " + (player + 1) : name,
                AccountId = accountId ?? string.Empty,
                ToPar = traded && format == TournamentFormat.NetStrokePlay
                    ? EventHandicap.NetToPar(strokes, pars, courseHandicap)
                    : card.ToParOf(player),
                Points = EventHandicap.Points(strokes, pars, courseHandicap),
                Thru = played,
                Finished = played >= card.Holes.Count,
                Ours = true,
            };
        }

        /// <summary>The watched player's line taken FROM THE BOARD, so the board and
        /// the watched score cannot disagree. Matched by the posted round id or, on a
        /// week's board, by the player's account. When the board holds no matching
        /// row, the line is built from the holes the round carries.</summary>
        public static EventEntry Watched(WatchedRound round, IReadOnlyList<LeaderboardRow> rows,
            TournamentFormat format, bool weekBoard)
        {
            if (round == null)
            {
                return null;
            }

            string roundId = round.Replay.roundId?.Trim() ?? string.Empty;
            string account = round.Replay.accountId?.Trim() ?? string.Empty;
            if (rows != null)
            {
                foreach (LeaderboardRow row in rows)
                {
                    if (row == null)
                    {
                        continue;
                    }

                    // An empty round id never matches, even against a row whose id is also empty.
                    // Matching trims both sides and ignores case.
                    bool byRound = roundId.Length > 0
                                   && string.Equals(row.roundId?.Trim(), roundId, StringComparison.OrdinalIgnoreCase);
                    // Matching by account is limited to a week's board: on a day or match table
                    // the same account can appear in more than one row.
                    bool byPlayer = weekBoard && account.Length > 0
                                    && string.Equals(row.accountId?.Trim(), account, StringComparison.OrdinalIgnoreCase);
                    if (byRound || byPlayer)
                    {
                        EventEntry matched = Posted(row, format);
                        // A row taken from the board is marked Ours, so the watched player is
                        // still highlighted even when the line came from the posted row.
                        matched.Ours = true;
                        return matched;
                    }
                }
            }

            return Watched(round);
        }

        /// <summary>The watched player's line from the HOLES THE ROUND CARRIES — the
        /// fallback when the board holds no row for them.</summary>
        public static EventEntry Watched(WatchedRound round)
        {
            if (round == null)
            {
                return null;
            }

            int toPar = 0;
            int points = 0;
            foreach (WatchedHole h in round.Holes)
            {
                // Holes with no strokes logged are skipped instead of counted at par, so a partial
                // round reads to par only over the holes played.
                if (h.Strokes <= 0)
                {
                    continue; // not logged — not part of their score yet
                }

                toPar += h.Strokes - h.Par;
                points += StablefordScoring.Points(h.Strokes, h.Par);
            }

            return new EventEntry
            {
                Name = round.PlayerName,
                AccountId = round.Replay.accountId ?? string.Empty,
                ToPar = toPar,
                Points = points,
                Finished = true,
                Ours = true,
            };
        }

        // ---------------------------------------------------------------------
        // the hand-off to the board
        // ---------------------------------------------------------------------

        private void Show()
        {
            var entries = new List<EventEntry>(_rows.Count);
            foreach (LeaderboardRow row in _rows)
            {
                entries.Add(Posted(row, _occasion.Format));
            }

            // The board gets every posted row and our line(s) together; 5 is passed through to
            // EventBoard.Lines.
            List<EventBoardLine> lines = EventBoard.Lines(entries, Ours(), _occasion.Scoring, 5);
            string title = EventBoard.Title(_occasion.Name, _occasion.IsMatch, _occasion.Round);
            // Latest is set before the dressing view is looked up, so it holds the board even on a
            // hole with no view to draw on.
            Latest = (title, _occasion.Scoring, lines);

            BuiltHole built = _player != null ? _player.Built : null;
            EventDressingView view = built != null ? built.EventView : null;
            if (view != null && view.Board != null)
            {
                view.Board.Show(title, _occasion.Scoring, lines);
            }
        }

        /// <summary>The player(s) read off the card in play, each as their own account.
        /// A watched round names the ONE player it was played for.</summary>
        private List<EventEntry> Ours()
        {
            var ours = new List<EventEntry>();

            if (_occasion.Watching)
            {
                // A match never joins by player; a week's own board (no round) does.
                EventEntry watched = Watched(RoundWatch.Selected, _rows, _occasion.Format,
                    !_occasion.IsMatch && _occasion.Round == 0);
                if (watched != null)
                {
                    ours.Add(watched);
                }

                return ours;
            }

            Scorecard card = _player != null ? _player.Card : null;
            if (card == null)
            {
                return ours;
            }

            LannoRexSettings settings = App != null ? App.Settings : null;
            CloudService cloud = App != null ? App.Cloud : null;

            for (int p = 0; p < card.PlayerCount; p++)
            {
                var profile = settings?.PlayerAt(p);
                // A handicap is used only from a seat that is signed in, so a signed-out player is
                // always scored gross.
                CloudSeat seat = cloud != null && profile != null ? cloud.SeatFor(profile) : null;

                string name = seat != null && !string.IsNullOrWhiteSpace(seat.DisplayName)
                    ? seat.DisplayName
                    : profile?.name;

                double? handicap = seat is { IsSignedIn: true } ? seat.Account?.handicapIndex : null;
                ours.Add(Playing(card, p, name, profile?.accountId, _occasion.Format, handicap));
            }

            return ours;
        }
    }
}
