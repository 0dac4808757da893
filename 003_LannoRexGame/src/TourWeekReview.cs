using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>Sample scenes for capturing the tournament week review locally. The
    /// players and boards are made up so every state of the panel can be drawn
    /// without the cloud.</summary>
    public static partial class TourWeekReview
    {
        public const string Tour = "tour";
        public const string TourClosed = "tour-closed";
        public const string Awards = "awards";
        public const string AwardsEmpty = "awards-empty";
        public const string Locker = "locker";

        public const string CourseName = "Cedar Ridge Country Club";

        /// <summary>Every capturable state: a week being played, a closed week, the
        /// tour's winners, the tour with no winners yet, and the locker.</summary>
        public static readonly IReadOnlyList<string> Keys = new[]
        {
            "tour", "tour-closed", "awards", "awards-empty", "locker",
        };

        /// <summary>A Monday - its Thursday is WeekOf + 3 days.</summary>
        public static readonly DateTime WeekOf = new DateTime(2026, 9, 14, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Saturday afternoon of the week, while round three is played.</summary>
        public static readonly DateTime DuringRoundThree = new DateTime(2026, 9, 19, 15, 0, 0, DateTimeKind.Utc);

        /// <summary>The Tuesday after the week: the week is over.</summary>
        public static readonly DateTime AfterClose = new DateTime(2026, 9, 22, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>Names for the made-up players in the field.</summary>
        static readonly string[] s_names =
        {
            "Sam R.", "Alex P.", "Jordan K.", "Christopher Montgomery-Wright", "Alexandra Fitzgerald", "Priya N.", "Marcus T.", "Lee W.",
            "Dana O.", "Chris B.", "Morgan S.", "Taylor V.", "Robin H.", "Casey D.", "Jamie F.", "Drew M.",
        };

        /// <summary>Launch monitors given to the made-up players; an empty string is
        /// none.</summary>
        static readonly string[] s_monitors =
        {
            "FlightScope Mevo+", "Garmin Approach R10", "Rapsodo MLM2PRO", string.Empty, "FlightScope Mevo+",
        };

        /// <summary>The day of each of your rounds, relative to today.</summary>
        static readonly int[] s_yourDays = { -1, 0, -2, 1 };

        /// <summary>One scene as the cloud would answer it: the week, the boards for
        /// every round played so far, the players to build profiles from, and which of
        /// them the device is signed in as.</summary>
        public static TourWeekReviewScene For(string key)
        {
            // The lists are matched by position: players[i], signedIn[i], displayNames[i] and the
            // award and achievement entries all describe the same slot. Slot 0 is you.
            var players = new List<PlayerProfile>
            {
                new PlayerProfile { name = "Riley A.", accountId = YouAccountId, accountName = "Riley A." },
                new PlayerProfile { name = "Sam R.", accountId = "review-sam", accountName = "Sam R." },
                new PlayerProfile { name = "Alex" },
                new PlayerProfile { name = "Player 4", accountId = "review-free", accountName = "Jordan K." },
            };
            var signedIn = new[] { true, false, false, true };
            var displayNames = new[] { "Riley A.", string.Empty, string.Empty, "Jordan K." };
            if (key == Tour)
            {
                var week = Week(false);
                // Two rounds are played and the scene is set during round three, so Boards also
                // adds round three's board, which has no scores yet.
                return new TourWeekReviewScene(key, week, DuringRoundThree, 1, Boards(week, 2), players, 0, signedIn, displayNames, null, null);
            }
            if (key == TourClosed)
            {
                var week = Week(true);
                // The chip is set to the round count, which BoardFor maps to the overall board 0.
                return new TourWeekReviewScene(key, week, AfterClose, TourWeekText.RoundCount(week), Boards(week, 4), players, 0, signedIn, displayNames, null, null);
            }
            if (key == Awards || key == Locker)
            {
                return new TourWeekReviewScene(key, Week(true), AfterClose, 0, null, players, 0, signedIn, displayNames,
                    new[] { Trophies(), null, null, new AwardList { season = 2026 } },
                    new[] { Achievements(), null, null, null });
            }
            if (key == AwardsEmpty)
            {
                // This is the same as the awards scene, but the selected player is slot 3, whose
                // award list holds only a season and no awards. That is what makes it the empty
                // state.
                return new TourWeekReviewScene(key, Week(true), AfterClose, 0, null, players, 3, signedIn, displayNames,
                    new[] { Trophies(), null, null, new AwardList { season = 2026 } }, null);
            }
            // An unknown key gives null instead of throwing an exception.
            return null;
        }

        /// <summary>The account the device is signed in as in every scene.</summary>
        public const string YouAccountId = "review-riley";

        /// <summary>Tournament players in the field - you and 60 others.</summary>
        public const int Field = 61;

        /// <summary>Your place on the board.</summary>
        public const int YourRank = 9;

        private const int Par = 72;

        /// <summary>Appends one achievement to a list: earned at <paramref name="when"/>
        /// if its rule is met, which also banks its reward and moves the next unlock
        /// three days earlier.</summary>
        private static void Add(ref DateTime when, AchievementList list, string id, string name, string description, AchievementIcon icon, AchievementRule rule, int target, int? progress, string reward = "", string title = "", bool seasonOnly = false)
        {
            var met = AchievementRules.Met(rule, target, progress);
            list.achievements.Add(new AchievementView
            {
                id = id, name = name, description = description,
                icon = icon.ToString(), rule = rule.ToString(), target = target,
                earnedUtc = met ? when : (DateTime?)null, progress = progress,
                seasonOnly = seasonOnly, season = seasonOnly ? 2026 : 0,
                reward = reward, rewardTitle = title,
            });
            // Season-only achievements also count as earned in 2025, so there is a past season to
            // show next to the current one.
            if (seasonOnly) list.achievements[list.achievements.Count - 1].earnedSeasons.Add(2025);
            if (met && reward.Length > 0) list.unlocked.Add(reward);
            // Only earned achievements move the clock back, so unearned ones don't leave gaps in
            // the earned dates.
            if (met) when = when.AddDays(-3);
        }

        /// <summary>Appends one award to a list at <paramref name="when"/> and moves the
        /// next one two and a half days earlier.</summary>
        private static void Award(ref DateTime when, AwardList list, AwardKind kind, string detail, string eventName, int round)
        {
            list.awards.Add(new AwardSummary
            {
                id = "review-award-" + list.awards.Count.ToString(CultureInfo.InvariantCulture), kind = kind,
                tournamentId = eventName.Length > 0 ? "review-tour-week" : string.Empty,
                tournamentName = eventName, roundNumber = round, detail = detail,
                awardedUtc = when, season = 2026,
            });
            // For example, three awards starting at time T are dated T, T − 2.5 days and T − 5
            // days, newest first.
            when = when.AddDays(-2.5);
        }

        /// <summary>The boards for a week: one per round played, the overall board
        /// under 0, and the next round's board when a round is still to come.</summary>
        public static Dictionary<int, Leaderboard> Boards(TournamentSummary week, int roundsPlayed)
        {
            var boards = new Dictionary<int, Leaderboard>();
            for (var round = 1; round <= roundsPlayed; round++) boards[round] = Board(week, round, roundsPlayed, true);
            // Board 0 is the overall board, built from every round played so far.
            boards[0] = Board(week, 0, roundsPlayed, true);
            // When rounds are left, only the next one gets a board, built with the not-played
            // flag. For example, 2 played out of 4 gives boards 1, 2, 3 and 0.
            if (roundsPlayed < week.roundsPlanned)
                boards[roundsPlayed + 1] = Board(week, roundsPlayed + 1, roundsPlayed, false);
            return boards;
        }
    }
}
