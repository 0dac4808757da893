using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>One made-up review scene as the cloud would answer it: the week, the
    /// boards, the players, who is signed in, and the award and achievement lists.</summary>
    public sealed class TourWeekReviewScene
    {
        internal TourWeekReviewScene(string key, TournamentSummary week, DateTime nowUtc, int chip,
            IReadOnlyDictionary<int, Leaderboard> boards, IReadOnlyList<PlayerProfile> players, int playerChip,
            IReadOnlyList<bool> signedIn, IReadOnlyList<string> displayNames, IReadOnlyList<AwardList> awards,
            IReadOnlyList<AchievementList> achievements = null)
        {
            Key = key;
            Week = week;
            NowUtc = nowUtc;
            Chip = chip;
            Boards = boards;
            Players = players;
            PlayerChip = playerChip;
            SignedIn = signedIn;
            DisplayNames = displayNames;
            Awards = awards;
            Achievements = achievements;
        }

        public string Key { get; }

        /// <summary>
        /// The locker counts as an awards scene, so it goes down the same award paths.
        /// </summary>
        public bool IsAwards => Key.StartsWith("awards", StringComparison.Ordinal) || IsLocker;

        public bool IsLocker => Key == "locker";

        public TournamentSummary Week { get; }

        public DateTime NowUtc { get; }

        public TimeZoneInfo Zone => TimeZoneInfo.Utc;

        public int Chip { get; }

        public IReadOnlyDictionary<int, Leaderboard> Boards { get; }

        public IReadOnlyList<PlayerProfile> Players { get; }

        public int PlayerChip { get; }

        public IReadOnlyList<bool> SignedIn { get; }

        public IReadOnlyList<string> DisplayNames { get; }

        public IReadOnlyList<AwardList> Awards { get; }

        public IReadOnlyList<AchievementList> Achievements { get; }

        /// <summary>The board behind a round chip: the chip past the last round is the
        /// overall board (0), every other chip is its round.</summary>
        public Leaderboard BoardFor(int chip)
        {
            var rounds = TourWeekText.RoundCount(Week);
            // For example, with 4 rounds, chips 0 to 3 map to boards 1 to 4, and chip 4 or higher
            // maps to the overall board 0. A missing board gives null.
            var round = chip >= rounds ? 0 : chip + 1;
            if (Boards == null || !Boards.TryGetValue(round, out var board)) return null;
            return board;
        }
    }
}
