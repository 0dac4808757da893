/*
 * Builds fixed, offline sample data for the head-to-head match screens, all timed relative to one
 * set UTC moment. MatchesReview.For checks the scene key, then assembles three match summaries, a
 * view per match with its players and leaderboard, a friend list and a course list. The private
 * helpers Summary, Player, Row and Board fill the data objects, and Summary derives course and
 * creator ids from display names. MatchesReviewScene holds the result read-only and looks up a
 * match's view by its id.
 */
using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Canned play for reviewing the head-to-head screens. Headless.
    /// </summary>
    public sealed class MatchesReviewScene
    {
        /// <summary>
        /// Views keyed by match id; may be null, which ViewOf tolerates.
        /// </summary>
        private readonly IReadOnlyDictionary<string, MatchView> _views;

        /// <summary>
        /// Stores each argument as given, with no checks; only For in this file calls it.
        /// </summary>
        internal MatchesReviewScene(string key, DateTime nowUtc, MatchList list,
            IReadOnlyDictionary<string, MatchView> views, FriendList friends,
            List<CloudCourseSummary> courses, bool mayMake, bool creating)
        {
            Key = key;
            NowUtc = nowUtc;
            List = list;
            _views = views;
            Friends = friends;
            Courses = courses;
            MayMake = mayMake;
            Creating = creating;
        }

        public string Key { get; }
        public DateTime NowUtc { get; }
        /// <summary>The sample matches' hours are UTC.</summary>
        public TimeZoneInfo Zone => TimeZoneInfo.Utc;
        public MatchList List { get; }
        public FriendList Friends { get; }
        public List<CloudCourseSummary> Courses { get; }
        public bool MayMake { get; }
        public bool Creating { get; }

        /// <summary>
        /// Returns null when the id is null, no views were given or the id is not a key, so callers
        /// must handle a missing view; for example ViewOf("review-match-2") returns the club cup
        /// view.
        /// </summary>
        public MatchView ViewOf(string matchId)
            => matchId != null && _views != null && _views.TryGetValue(matchId, out MatchView value) ? value : null;
    }

    public static class MatchesReview
    {
        public const string Matches = "matches";
        public const string MatchesNew = "matches-new";
        /// <summary>
        /// Lists exactly the two keys that For accepts, in the order Matches then MatchesNew.
        /// </summary>
        public static readonly IReadOnlyList<string> Keys = new[] { Matches, MatchesNew };

        /// <summary>The moment the review scenes are set at, in UTC.</summary>
        public static readonly DateTime Now = new DateTime(2026, 9, 26, 18, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The scene for a key: two open matches and a closed one with their players and boards,
        /// a friend list and the cloud courses a new match may be played on; "matches-new" opens
        /// the form for a new match. Null for an unknown key.
        /// </summary>
        public static MatchesReviewScene For(string key)
        {
            // String comparison here is ordinal and case-sensitive, so "Matches" or "matches "
            // gives null.
            if (key != Matches && key != MatchesNew) return null;
            // Opens 30 hours before Now and closes 42 hours after it, so this match is open at
            // Now; the trailing numbers are accepted 3, invited 4, posted 1, and the viewer has
            // not posted.
            var sunday = Summary("review-match-1", "Sunday skins", "Pine Valley", "accepted", "Sam R.",
                Now.AddHours(-30), Now.AddHours(42), TournamentFormat.StrokePlay, "calm", "medium", 3, 4, 1, false);
            var cup = Summary("review-match-2", "The club cup", "Cedar Ridge Country Club", "invited", "Jordan K.",
                Now.AddHours(-2), Now.AddHours(70), TournamentFormat.Stableford, "breezy", "fast", 2, 5, 0, false);
            // Opened nine days and closed six days before Now, so this is the closed match; all
            // four accepted players have posted, and so has the viewer.
            var weekend = Summary("review-match-3", "Last weekend", "Legacy Ridge", "creator", "Riley A.",
                Now.AddDays(-9), Now.AddDays(-6), TournamentFormat.StrokePlay, "calm", "medium", 4, 4, 4, true);
            // The list order is Sunday, cup, weekend, which is the order the screens receive them
            // in.
            var list = new MatchList { matches = { sunday, cup, weekend } };
            // Each view is keyed by its summary's id so ViewOf can find it; the cup board is built
            // with no rows, giving an empty leaderboard for an open match nobody has posted to.
            var views = new Dictionary<string, MatchView>
            {
                [sunday.id] = new MatchView
                {
                    match = sunday,
                    board = Board(sunday.id, Row(1, "Sam R.", "review-sam", "Club Champion", 71, -1, "FlightScope Mevo+")),
                    players =
                    {
                        Player("review-sam", "Sam R.", "Club Champion", "creator", true, Now.AddHours(-6)),
                        Player("review-riley", "Riley A.", string.Empty, "accepted", false, null),
                        Player("review-alex", "Alex P.", string.Empty, "accepted", false, null),
                        Player("review-jordan", "Jordan K.", string.Empty, "invited", false, null),
                    },
                },
                [cup.id] = new MatchView
                {
                    match = cup,
                    board = Board(cup.id),
                    players =
                    {
                        Player("review-jordan", "Jordan K.", string.Empty, "creator", false, null),
                        Player("review-riley", "Riley A.", string.Empty, "invited", false, null),
                        Player("review-priya", "Priya N.", "Eagle Eye", "accepted", false, null),
                    },
                },
                [weekend.id] = new MatchView
                {
                    match = weekend,
                    board = Board(weekend.id,
                        Row(1, "Riley A.", "review-riley", string.Empty, 74, 2, "FlightScope Mevo+"),
                        Row(2, "Sam R.", "review-sam", "Club Champion", 76, 4, "Garmin Approach R10"),
                        Row(3, "Alex P.", "review-alex", string.Empty, 79, 7, string.Empty),
                        Row(4, "Marcus T.", "review-marcus", string.Empty, 83, 11, "Rapsodo MLM2PRO")),
                    players =
                    {
                        Player("review-riley", "Riley A.", string.Empty, "creator", true, Now.AddDays(-8)),
                        Player("review-sam", "Sam R.", "Club Champion", "accepted", true, Now.AddDays(-7)),
                        Player("review-alex", "Alex P.", string.Empty, "accepted", true, Now.AddDays(-7)),
                        Player("review-marcus", "Marcus T.", string.Empty, "accepted", true, Now.AddDays(-6.5)),
                    },
                },
            };
            // Entries leave some fields unset: Jordan has no title and Priya has no last round,
            // covering those gaps on the friend list.
            var friends = new FriendList
            {
                friends =
                {
                    new FriendView { accountId = "review-sam", displayName = "Sam R.", title = "Club Champion", sinceUtc = Now.AddDays(-120), lastRoundUtc = Now.AddHours(-6) },
                    new FriendView { accountId = "review-jordan", displayName = "Jordan K.", sinceUtc = Now.AddDays(-40), lastRoundUtc = Now.AddDays(-3) },
                    new FriendView { accountId = "review-priya", displayName = "Priya N.", title = "Eagle Eye", sinceUtc = Now.AddDays(-12) },
                },
            };
            // These ids equal the ones Summary derives from the course names, so each match's
            // courseId matches one entry here.
            var courses = new List<CloudCourseSummary>
            {
                new CloudCourseSummary { id = "review-pine-valley", name = "Pine Valley", holes = 18, revision = 3, createdUtc = Now.AddDays(-200) },
                new CloudCourseSummary { id = "review-cedar-ridge-country-club", name = "Cedar Ridge Country Club", holes = 18, imported = true, revision = 1, createdUtc = Now.AddDays(-60) },
                new CloudCourseSummary { id = "review-legacy-ridge", name = "Legacy Ridge", holes = 9, revision = 2, createdUtc = Now.AddDays(-30) },
            };
            // Making a match is always allowed; the new-match form opens only for the
            // "matches-new" key.
            return new MatchesReviewScene(key, Now, list, views, friends, courses, mayMake: true, creating: key == MatchesNew);
        }

        private static MatchSummary Summary(string id, string name, string course, string you, string by,
            DateTime opens, DateTime closes, TournamentFormat format, string conditions, string greens,
            int accepted, int invited, int posted, bool youPosted)
        {
            // courseId swaps spaces for hyphens and lower-cases, so "Cedar Ridge Country Club"
            // becomes "review-cedar-ridge-country-club"; createdBy keeps the first word of the
            // name, so "Sam R." becomes "review-sam". Tees are always Championship.
            var summary = new MatchSummary
            {
                id = id, name = name, courseId = "review-" + course.Replace(' ', '-').ToLowerInvariant(),
                courseName = course, tees = TeeSet.Championship, format = format, conditions = conditions, greens = greens,
                opensUtc = opens, closesUtc = closes,
                createdBy = "review-" + by.Split(' ')[0].ToLowerInvariant(), createdByName = by, you = you,
                youPosted = youPosted, accepted = accepted, invited = invited, posted = posted,
            };
            // The tournament repeats the summary's id, name, course, tees, format and hours, so
            // both describe the same event; its rules come from the conditions and greens with a
            // fixed third argument, so equal inputs give equal rules.
            summary.tournament = new TournamentSummary
            {
                id = id, name = name, courseId = summary.courseId, courseName = course,
                tees = summary.tees, format = format, monitorPolicy = MonitorPolicy.PerModel,
                opensUtc = opens, closesUtc = closes, kind = TournamentKind.Tournament,
                division = Division.Open, rules = MatchRules.RulesFor(conditions, greens, 4242)
            };
            return summary;
        }

        /// <summary>
        /// A null postedUtc stands for a player with no posted round.
        /// </summary>
        private static MatchPlayer Player(string id, string name, string title, string state, bool posted, DateTime? postedUtc)
            => new MatchPlayer { accountId = id, displayName = name, title = title, state = state, posted = posted, postedUtc = postedUtc };

        /// <summary>
        /// net defaults to null and no row in For sets it, so every sample row has strokes and par
        /// only.
        /// </summary>
        private static LeaderboardRow Row(int rank, string name, string id, string title, int strokes, int toPar,
            string monitor, double? net = null)
            => new LeaderboardRow { rank = rank, displayName = name, accountId = id, title = title,
                strokes = strokes, toPar = toPar, monitorName = monitor, net = net };

        /// <summary>
        /// Puts all given rows, in the given order, into one table titled "Everybody"; with no rows
        /// the table is empty rather than missing.
        /// </summary>
        private static Leaderboard Board(string id, params LeaderboardRow[] rows)
            => new Leaderboard
            {
                tournamentId = id, monitorPolicy = MonitorPolicy.PerModel,
                tables = { new LeaderboardTable { title = "Everybody", rows = new List<LeaderboardRow>(rows) } }
            };
    }
}
