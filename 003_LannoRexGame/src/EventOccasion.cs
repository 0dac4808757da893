using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The event a round belongs to, if any — a tournament entered here, a round
    /// being watched, or the exhibition on the signature hole — and the rules it
    /// plays by.
    ///
    /// The order when more than one applies: a watched round, then the selected
    /// tournament, then the exhibition. A drill belongs to none of them.
    /// </summary>
    public sealed class EventOccasion
    {
        /// <summary>The name the exhibition is shown and scored under.</summary>
        public const string ExhibitionName = "Home Nine Invitational";

        /// <summary>A match sets no target round; stroke play and stableford may set one.</summary>
        public bool IsMatch { get; private set; }

        /// <summary>The 1-based round, or 0 for a match / an unknown target.</summary>
        public int Round { get; private set; }

        /// <summary>The tournament's published format.</summary>
        public TournamentFormat Format { get; private set; }

        /// <summary>True when the round on the card is one being WATCHED, so the
        /// asking names that round's player instead of whoever holds this browser.</summary>
        public bool Watching { get; private set; }

        /// <summary>What the points on the board mean — stableford on a stableford
        /// event and a stroke line otherwise.</summary>
        public EventScoring Scoring => Format == TournamentFormat.Stableford ? EventScoring.Points : EventScoring.ToPar;

        /// <summary>The event of the round now being played or watched, or the
        /// exhibition where nothing else is in play.</summary>
        public static EventOccasion Current =>
            Of(RoundRecorder.SelectedTournamentId, TourWeekEntry.Entered, RoundRecorder.SelectedRoundNumber,
                RoundWatch.Selected, CourseDrill.IsSelected) ?? Exhibition(CoursePlayer.Selected, CourseDrill.IsSelected,
                    RoundWatch.Selected);

        /// <summary>True when this occasion is the exhibition rather than a round
        /// someone entered.</summary>
        public bool IsExhibition { get; private set; }

        /// <summary>The tournament's id; empty on the exhibition.</summary>
        public string Id { get; private set; } = string.Empty;

        /// <summary>The tournament's name as shown on the board.</summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>The account a watched round asks as; empty otherwise.</summary>
        public string AskAs { get; private set; } = string.Empty;

        /// <summary>The exhibition: played on the SIGNATURE hole only, and never for
        /// a drill or a watched round.</summary>
        public static EventOccasion Exhibition(CourseSpec course, bool drill, WatchedRound watched)
        {
            // A drill or a watched round never becomes the exhibition, even on the signature hole.
            // The exhibition has an empty Id and is always scored as stroke play.
            return drill || watched != null || !SignatureHole.Is(course)
                ? null
                : new EventOccasion { Name = ExhibitionName, IsExhibition = true, Format = TournamentFormat.StrokePlay };
        }

        /// <summary>True when any occasion applies, the exhibition included.</summary>
        public static bool IsOn => Current != null;

        /// <summary>
        /// The day of a round on a tournament board: the board's own day when it
        /// names one, otherwise the round number of the row posted with the given
        /// round id, or 0 when there is none.
        /// </summary>
        public static int DayOf(Leaderboard board, string roundId, int boardDay)
        {
            // A day named by the board wins even over a row that carries a different round number.
            if (boardDay > 0)
            {
                return boardDay; // the board itself named the day
            }

            // The round on screen may be posted on a day table; find it there before giving up.
            if (board?.tables == null || string.IsNullOrWhiteSpace(roundId))
            {
                return 0;
            }

            foreach (LeaderboardTable table in board.tables)
            {
                if (table?.rows == null)
                {
                    continue;
                }

                foreach (LeaderboardRow row in table.rows)
                {
                    if (row == null)
                    {
                        continue;
                    }

                    if (string.Equals(row.roundId?.Trim(), roundId.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching row wins, across all tables, and a negative round
                        // number is read as 0.
                        return System.Math.Max(0, row.roundNumber);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// The event a round belongs to. A drill belongs to none; a watched round
        /// belongs to its own event; otherwise the selected tournament is the event,
        /// its details taken from the entered tournament when the ids agree.
        /// </summary>
        public static EventOccasion Of(string tournamentId, TournamentSummary entered, int round, WatchedRound watched, bool drill)
        {
            if (drill)
            {
                return null;
            }

            if (watched != null)
            {
                // A watched round is someone else's event, and the asking names
                // that round's player.
                TournamentSummary tournament = watched.Event;
                // A watched round without an event id has no event, and it never falls back to the
                // selected tournament.
                if (tournament == null || string.IsNullOrWhiteSpace(tournament.id))
                {
                    return null;
                }

                bool watchedMatch = TourWeekEntry.IsMatch(tournament);

                return new EventOccasion
                {
                    Id = tournament.id.Trim(),
                    Name = tournament.name?.Trim() ?? string.Empty,
                    IsMatch = watchedMatch,
                    Round = watchedMatch ? 0 : System.Math.Max(0, watched.EventRound),
                    Format = tournament.format,
                    Watching = true,
                    AskAs = watched.AskedAs?.Trim() ?? string.Empty,
                };
            }

            if (string.IsNullOrWhiteSpace(tournamentId))
            {
                return null;
            }

            // The entered tournament's details are used only when its id matches the selected one,
            // ignoring case and surrounding spaces. Otherwise the occasion is stroke play with an
            // empty name and is never a match.
            TournamentSummary tournamentSummary = entered != null
                                                  && string.Equals(entered.id?.Trim(), tournamentId.Trim(), System.StringComparison.OrdinalIgnoreCase)
                ? entered
                : null;

            bool match = tournamentSummary != null && TourWeekEntry.IsMatch(tournamentSummary);

            return new EventOccasion
            {
                Id = tournamentId.Trim(),
                Name = tournamentSummary?.name?.Trim() ?? string.Empty,
                IsMatch = match,
                Round = match ? 0 : System.Math.Max(0, round),
                Format = tournamentSummary?.format ?? TournamentFormat.StrokePlay,
            };
        }
    }
}
