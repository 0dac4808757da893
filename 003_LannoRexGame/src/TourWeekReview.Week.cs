/*
 * Builds a fixed tour week for review: its summary, its leaderboards and your trophies and
 * achievements. Week dates everything from WeekOf and AfterClose. Board gives each player a total
 * by place, splits it over the rounds played with Share, then sorts and ranks the rows. Trophies
 * and Achievements pass one timestamp by ref through their Award and Add calls, in the order
 * written, starting at AfterClose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    public static partial class TourWeekReview
    {
        /// <summary>
        /// Each board copies this id as its tournamentId through week.id.
        /// </summary>
        private const string WeekId = "review-tour-week";
        /// <summary>
        /// Only roundsPlanned reads this; Board takes its rounds played as a separate argument and
        /// does not check it against this value.
        /// </summary>
        private const int Rounds = 4;

        /// <summary>The week itself: four rounds at the course from Thursday, open or closed.</summary>
        static TournamentSummary Week(bool closed)
        {
            // The week opens three days after WeekOf. An open week closes seven days after WeekOf,
            // and a closed one closes the day before AfterClose.
            return new TournamentSummary
            {
                id = WeekId,
                name = "Review Tour Week",
                description = "Four rounds from Thursday; the best total wins.",
                courseId = "review-cedar-ridge",
                courseName = CourseName,
                tees = TeeSet.Championship,
                format = TournamentFormat.StrokePlay,
                monitorPolicy = MonitorPolicy.PerModel,
                conditions = "firm",
                opensUtc = WeekOf.AddDays(3),
                closesUtc = closed ? AfterClose.AddDays(-1) : WeekOf.AddDays(7),
                roundsPlanned = Rounds,
                entries = Field,
                kind = TournamentKind.TourWeek,
                division = Division.Open,
                weekOf = WeekOf,
            };
        }

        /// <summary>
        /// One board: a round's (1 and up) or the week's so far (0). Every player's total climbs
        /// by two a place, and yours sits ninth; a board for a round not played yet is empty.
        /// </summary>
        static Leaderboard Board(TournamentSummary week, int round, int roundsPlayed, bool played)
        {
            var board = new Leaderboard { tournamentId = week.id, monitorPolicy = week.monitorPolicy };
            // Round 0 is the week board. Any other round gets a title such as "Round 2", with
            // invariant digits.
            var table = new LeaderboardTable { title = round == 0 ? "Week" : "Round " + round.ToString(CultureInfo.InvariantCulture) };
            board.tables.Add(table);
            // An unplayed round, or zero rounds played, returns the one empty table and leaves
            // board.you unset.
            if (!played || roundsPlayed <= 0) return board;

            var rows = new List<LeaderboardRow>();
            for (int player = 0; player < Field; player++)
            {
                // YourRank counts from 1, so you are the player at index YourRank - 1.
                bool you = player == YourRank - 1;
                // The others' totals run -12, -10, ... by place; yours is one over the eighth's.
                int other = player < YourRank - 1 ? player : player - 1;
                // With YourRank 9, the eighth-placed other player has index 7 and scores 7*2-12 =
                // 2. Yours is 7*2-12+1 = 3, and the next player has index 8 and scores 4, so you
                // sort ninth with no tie.
                int total = you ? (YourRank - 2) * 2 - 12 + 1 : other * 2 - 12;
                var row = new LeaderboardRow
                {
                    displayName = you ? "Riley A." : Name(other),
                    accountId = you ? YouAccountId : "review-player-" + other.ToString(CultureInfo.InvariantCulture),
                    monitorName = you ? s_monitors[0] : s_monitors[other % s_monitors.Length],
                    roundsPlayed = roundsPlayed,
                    roundNumber = round,
                };
                // Every played round adds its own score. A round board also takes that round's
                // score as the row's toPar and strokes.
                for (int r = 1; r <= roundsPlayed; r++)
                {
                    int toPar = Share(total, r, roundsPlayed);
                    row.rounds.Add(Par + toPar);
                    if (round == r) { row.toPar = toPar; row.strokes = Par + toPar; }
                }
                // The week board instead shows the whole total. For example, a total of -3 over 2
                // rounds at par 72 gives 141 strokes.
                if (round == 0) { row.toPar = total; row.strokes = Par * roundsPlayed + total; }
                // This is the day index: the round's own day, or the last round played for the
                // week board. Max keeps it at 0 or above.
                int day = Math.Max(1, round == 0 ? roundsPlayed : round) - 1;
                // Posts go out from Thursday (WeekOf + 3) plus the day, at 9 to 16 o'clock. Only
                // your row is shifted by s_yourDays.
                row.postedUtc = WeekOf.AddDays(3 + day + (you ? s_yourDays[day % s_yourDays.Length] : 0)).AddHours(9 + other % 8);
                rows.Add(row);
                if (you) board.you = row;
            }
            // Ties on toPar are broken by ordinal name, so the order is the same on every run and
            // culture.
            rows.Sort((a, b) => a.toPar != b.toPar ? a.toPar.CompareTo(b.toPar) : string.CompareOrdinal(a.displayName, b.displayName));
            // Ties share the best place among them.
            for (int i = 0; i < rows.Count; i++)
                rows[i].rank = i > 0 && rows[i].toPar == rows[i - 1].toPar ? rows[i - 1].rank : i + 1;
            table.rows = rows;
            return board;
        }

        /// <summary>Your trophies this season, newest first.</summary>
        static AwardList Trophies()
        {
            var list = new AwardList { season = 2026, seasonPoints = 340 };
            // The Award calls share this one timestamp by ref, in the order they are written.
            DateTime when = AfterClose;
            // The text names your place against the field, such as "T9 of" followed by Field.
            Award(ref when, list, AwardKind.TourWeekTop10, "T" + YourRank.ToString(CultureInfo.InvariantCulture) + " of " + Field.ToString(CultureInfo.InvariantCulture), "Review Tour Week", 0);
            Award(ref when, list, AwardKind.LowRoundOfTheDay, "68 in round two", "Review Tour Week", 2);
            Award(ref when, list, AwardKind.Eagle, "Hole 13, par 5", "Review Tour Week", 1);
            Award(ref when, list, AwardKind.BeatThePro, "70 against the pro's 71", string.Empty, 0);
            Award(ref when, list, AwardKind.FirstTourWeek, "Welcome to the tour", "Review Tour Week", 0);
            return list;
        }

        /// <summary>Your achievements: some earned with their rewards, some still in progress.</summary>
        static AchievementList Achievements()
        {
            var list = new AchievementList { season = 2026 };
            // As in Trophies, the Add calls share this timestamp by ref, in order.
            DateTime when = AfterClose;
            Add(ref when, list, "review-birdies-3", "Birdie Hat Trick", "Make three birdies in one round.", AchievementIcon.Flag, AchievementRule.BirdiesInRound, 3, 4, "ball-gold", "Birdie Machine");
            Add(ref when, list, "review-break-80", "Break 80", "Finish a round in 79 or fewer.", AchievementIcon.Trophy, AchievementRule.BreakScore, 80, 76, "tracer-blue");
            Add(ref when, list, "review-under-par", "Red Number", "Finish a round under par.", AchievementIcon.Star, AchievementRule.UnderPar, 0, 1);
            Add(ref when, list, "review-long-drive", "Long Ball", "Hit a drive of 300 yards.", AchievementIcon.Driver, AchievementRule.LongestDrive, 300, 287);
            Add(ref when, list, "review-putts", "Silky Stroke", "Take 28 putts or fewer in a round.", AchievementIcon.Putter, AchievementRule.FewestPutts, 28, 31);
            Add(ref when, list, "review-weeks", "Regular", "Play five tour weeks this season.", AchievementIcon.Calendar, AchievementRule.TourWeeksPlayed, 5, 2, seasonOnly: true);
            return list;
        }

        /// <summary>A made-up player's name: the list's, numbered once it runs out.</summary>
        static string Name(int index) => index < s_names.Length ? s_names[index]
            : "Player " + (index + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>A round's part of a total, spread as evenly as whole strokes allow.</summary>
        static int Share(int total, int round, int rounds)
        {
            // Floor on a double rounds negative totals down. For -3 over 4 rounds this gives floor
            // -1 and left = -3 + 4 = 1. Integer division would give 0 and left -3 instead.
            int floor = (int)Math.Floor(total / (double)rounds);
            int left = total - floor * rounds;
            // The remainder, 0 to rounds - 1, adds one stroke to each of the earliest rounds. So
            // -3 over 4 rounds splits as 0, -1, -1, -1.
            return floor + (round <= left ? 1 : 0);
        }
    }
}
