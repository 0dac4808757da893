/*
 * Builds fixed design frames for the rounds history page. For maps one of two scene keys to a chip
 * selection and a row cursor, then fills four fixture players with parallel per-player sign-in,
 * plan, display-name and load lists. It wraps these in a RoundHistoryReviewScene. Only the first
 * player has loaded history; the other three are NotLoaded. The scene object holds the lists and
 * derives the id of the round under the cursor.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    /// <summary>Design scenes for the rounds history page, built from fixed fixture
    /// players and rounds.</summary>
    public static partial class RoundHistoryReview
    {
        /// <summary>
        /// Holds every key that For recognises, in the order Rounds then Guest.
        /// </summary>
        public static readonly IReadOnlyList<string> Keys = new[] { Rounds, Guest };

        /// <summary>The signed-in history.</summary>
        public const string Rounds = "rounds";

        /// <summary>The history with the anonymous guest player selected.</summary>
        public const string Guest = "rounds-guest";

        public static RoundHistoryReviewScene For(string key)
        {
            int chip, selectedRow;
            // Guest selects chip 2, the third player, who has no account id. It uses row -1, so no
            // round is under the cursor.
            switch (key)
            {
                case Rounds:
                    chip = 0;
                    selectedRow = 0;
                    break;
                case Guest:
                    chip = 2;
                    selectedRow = -1;
                    break;
                // An unknown key returns null rather than throwing.
                default:
                    return null;
            }
            // A player's index here is also its index into signedIn, plans, displayNames and
            // loads. All five lists must keep the same length and order.
            var players = new List<PlayerProfile>
            {
                new PlayerProfile { name = "Josh L.", accountId = "review-josh", accountName = "Josh L." },
                new PlayerProfile { name = "Sam R.", accountId = "review-sam", accountName = "Sam R." },
                new PlayerProfile { name = "Alex" },
                new PlayerProfile { name = "Player 4", accountId = "review-free", accountName = "Jordan K." },
            };
            var signedIn = new[] { true, false, false, true };
            var plans = new[] { PlanTier.Pro, PlanTier.Free, PlanTier.Free, PlanTier.Free };
            // Players who are not signed in get an empty display name.
            var displayNames = new[] { "Josh L.", string.Empty, string.Empty, "Jordan K." };
            var loads = new[]
            {
                RoundHistoryLoad.Loaded(History(50), 50),
                RoundHistoryLoad.NotLoaded,
                RoundHistoryLoad.NotLoaded,
                RoundHistoryLoad.NotLoaded,
            };
            // New lists are built on every call, so two scenes never share fixture collections.
            return new RoundHistoryReviewScene(key, players, chip, selectedRow, signedIn, plans,
                displayNames, loads);
        }

        /// <summary>Fixed reference time for the review fixtures.</summary>
        public static readonly DateTime LatestUtc = new DateTime(2026, 9, 21, 18, 42, 0, DateTimeKind.Utc);

        /// <summary>Partner names for the fixture rounds.</summary>
        static readonly string[][] s_partners =
        {
            new[] { "Sam R.", "Alex P." },
            System.Array.Empty<string>(),
            new[] { "Sam R." },
            new[] { "Christopher Montgomery-Wright", "Alexandra Fitzgerald",
                    "Sam R." },
            System.Array.Empty<string>(),
        };
        /// <summary>
        /// Course names run from short to very long. The partner sets above run from none to three
        /// names, including a long one.
        /// </summary>
        static readonly string[] s_courses =
        {
            "Walnut Creek Golf Preserve", "Pine Valley Nine", "Cedar Ridge Country Club",
            "Legacy Ridge", "The Old Course at St Andrews Links (Championship Tees)",
            "Sandhills Municipal",
        };
    }

    /// <summary>One history frame for a script scene key.</summary>
    public sealed class RoundHistoryReviewScene
    {
        internal RoundHistoryReviewScene(string key, IReadOnlyList<PlayerProfile> players,
            int chip, int selectedRow, IReadOnlyList<bool> signedIn,
            IReadOnlyList<PlanTier> plans, IReadOnlyList<string> displayNames,
            IReadOnlyList<RoundHistoryLoad> loads)
        {
            // The lists are stored as given, not copied.
            Key = key; Players = players; Chip = chip; SelectedRow = selectedRow;
            SignedIn = signedIn; Plans = plans; DisplayNames = displayNames; Loads = loads;
        }
        public string Key { get; }
        public IReadOnlyList<PlayerProfile> Players { get; }
        public int Chip { get; }
        public int SelectedRow { get; }
        public IReadOnlyList<bool> SignedIn { get; }
        public IReadOnlyList<PlanTier> Plans { get; }
        public IReadOnlyList<string> DisplayNames { get; }
        public IReadOnlyList<RoundHistoryLoad> Loads { get; }
        /// <summary>The id of the fixture round under the cursor, or null.</summary>
        public string SelectedRoundId
        {
            get
            {
                // Returns null for a negative row, or for a chip outside the loads list. For
                // Rounds, chip 0 and row 0 give the id of the first round in the first player's
                // load.
                if (SelectedRow < 0 || Chip < 0 || Chip >= Loads.Count) return null;
                var rounds = Loads[Chip].Rounds;
                // A row past the end of that chip's rounds also returns null.
                return SelectedRow < rounds.Count ? rounds[SelectedRow].id : null;
            }
        }

    }
}
