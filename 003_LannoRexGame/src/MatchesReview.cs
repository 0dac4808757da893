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
        private readonly IReadOnlyDictionary<string, MatchView> _views;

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
        /// Returns null for a null id, a null map or an unknown id, so callers must handle a
        /// missing view rather than catch an exception.
        /// </summary>
        public MatchView ViewOf(string matchId)
            => matchId != null && _views != null && _views.TryGetValue(matchId, out MatchView value) ? value : null;
    }

    public static class MatchesReview
    {
        public const string Matches = "matches";
        public const string MatchesNew = "matches-new";
        /// <summary>
        /// Lists every scene key; a key added above without being added here will not be offered.
        /// </summary>
        public static readonly IReadOnlyList<string> Keys = new[] { Matches, MatchesNew };

        /// <summary>The moment the review scenes are set at, in UTC.</summary>
        public static readonly DateTime Now = new DateTime(2026, 9, 26, 18, 0, 0, DateTimeKind.Utc);

        private static MatchSummary Summary(string id, string name, string course, string you, string by,
            DateTime opens, DateTime closes, TournamentFormat format, string conditions, string greens,
            int accepted, int invited, int posted, bool youPosted)
        {
            // The course id is derived from the course name, so "Pine Valley" becomes
            // "review-pine-valley"; two courses whose names differ only in case or spaces versus
            // hyphens get the same id.
            var summary = new MatchSummary
            {
                id = id, name = name, courseId = "review-" + course.Replace(' ', '-').ToLowerInvariant(),
                courseName = course, tees = TeeSet.Championship, format = format, conditions = conditions, greens = greens,
                opensUtc = opens, closesUtc = closes,
                createdBy = "review-" + by.Split(' ')[0].ToLowerInvariant(), createdByName = by, you = you,
                youPosted = youPosted, accepted = accepted, invited = invited, posted = posted,
            };
            // The tournament repeats the match's id, name, course, tees, format and hours, so both
            // must be edited together or the screens will disagree.
            summary.tournament = new TournamentSummary
            {
                id = id, name = name, courseId = summary.courseId, courseName = course,
                tees = summary.tees, format = format, monitorPolicy = MonitorPolicy.Verified,
                opensUtc = opens, closesUtc = closes, kind = TournamentKind.Match,
                division = Division.Open, rules = MatchRules.RulesFor(conditions, greens, 4242)
            };
            return summary;
        }

        private static MatchPlayer Player(string id, string name, string title, string state, bool posted, DateTime? postedUtc)
            => new MatchPlayer { accountId = id, displayName = name, title = title, state = state, posted = posted, postedUtc = postedUtc };

        private static LeaderboardRow Row(int rank, string name, string id, string title, int strokes, int toPar,
            string monitor, double? net = null)
            => new LeaderboardRow { rank = rank, displayName = name, accountId = id, title = title,
                strokes = strokes, toPar = toPar, monitorName = monitor, net = net };

        private static Leaderboard Board(string id, params LeaderboardRow[] rows)
            => new Leaderboard
            {
                tournamentId = id, monitorPolicy = MonitorPolicy.Verified,
                tables = { new LeaderboardTable { title = "Everybody", rows = new List<LeaderboardRow>(rows) } }
            };
    }
}
