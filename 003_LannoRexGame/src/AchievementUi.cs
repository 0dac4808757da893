using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>One toast line.</summary>
    public readonly struct ToastLine
    {
        public ToastLine(string title, string detail)
        {
            // A null title becomes empty so the card always has a string to show; the detail is
            // kept as given and may be null.
            Title = title ?? string.Empty;
            Detail = detail;
        }

        public string Title { get; }
        public string Detail { get; }
    }

    /// <summary>One achievement, worked out for display.</summary>
    public readonly struct AchievementCard
    {
        public AchievementCard(string name, string description, string standing,
            string reward, string date, double fill, bool earned, bool retired)
        {
            Name = name; Description = description; Standing = standing;
            Reward = reward; Date = date; Fill = fill; Earned = earned; Retired = retired;
        }

        public string Name { get; }
        /// <summary>What it takes, in our words — the server's description when
        /// it was sent to us, otherwise worded from its rule.</summary>
        public string Description { get; }
        public string Standing { get; }
        public string Reward { get; }
        /// <summary>The day it was earned, in the player's clock. Empty when not yet.</summary>
        public string Date { get; }
        public double Fill { get; }
        public bool Earned { get; }
        public bool Retired { get; }
    }

    /// <summary>The wording the achievement screen and the new-achievement toasts
    /// share, so they cannot drift apart. Built from a receipt's own list, never
    /// from the bundled catalogue: a receipt written before this screen existed
    /// carries no names, and the wording has to say so rather than invent one.</summary>
    public static class AchievementUiText
    {
        private static readonly CultureInfo s_invariant = CultureInfo.InvariantCulture;

        /// <summary>The most toast lines one round shows, the overflow line included.</summary>
        public const int MaxToasts = 3;
        private const string Dot = "   ·   ";

        // ---------------------------------------------------------- the screen

        /// <summary>The heading over the whole case: how many of the number on it.</summary>
        public static string Heading(AchievementList list)
        {
            // Null entries are skipped in both counts, so the heading reads "0 OF 0 EARNED" for a
            // missing or empty list.
            int earned = 0, total = 0;
            if (list?.achievements != null)
                foreach (AchievementView view in list.achievements)
                {
                    if (view == null) continue;
                    total++;
                    if (view.earnedUtc.HasValue) earned++;
                }
            return "ACHIEVEMENTS" + Dot + earned.ToString(s_invariant) + " OF " +
                   total.ToString(s_invariant) + " EARNED";
        }

        /// <summary>The toasts for what this round added. One a line keeps the
        /// card about the achievement; past the cap, the rest are counted in a
        /// single closing line.</summary>
        public static List<ToastLine> Toasts(RoundReceipt receipt,
            string playerName = null)
        {
            var lines = new List<ToastLine>();
            if (receipt?.achievements == null) return lines;
            // Only views with a name get a card; an unnamed view is neither shown nor counted in
            // the overflow line, since a receipt written before names existed has nothing to
            // print.
            var named = new List<AchievementView>();
            foreach (AchievementView view in receipt.achievements)
                if (view != null && !string.IsNullOrWhiteSpace(view.name))
                    named.Add(view);
            // Past the cap, one slot goes to the overflow line, so 5 named achievements show 2
            // cards and "AND 3 MORE", 3 lines in all; 3 named show all 3 with no overflow line.
            int shown = named.Count > MaxToasts ? MaxToasts - 1 : named.Count;
            var prefix = string.IsNullOrWhiteSpace(playerName)
                ? string.Empty
                : playerName.Trim().ToUpperInvariant() + Dot;
            for (int i = 0; i < shown; i++)
            {
                AchievementView achievement = named[i];
                string reward = AchievementText.RewardLine(achievement.reward,
                    achievement.rewardTitle);
                // An achievement with no cosmetic says what it is instead of
                // handing the card an empty string.
                string settled = reward.Length == 0
                    ? Describe(achievement).ToUpperInvariant()
                    : CosmeticCatalog.IsTitle(achievement.reward)
                        ? "NEW " + reward
                        : "UNLOCKED: " + reward;
                lines.Add(new ToastLine(
                    "ACHIEVEMENT" + Dot + achievement.name.Trim().ToUpperInvariant(),
                    prefix + settled));
            }
            int more = named.Count - shown;
            if (more > 0)
                lines.Add(new ToastLine(
                    "AND " + more.ToString(s_invariant) + " MORE ACHIEVEMENTS",
                    prefix + "SEE THEM IN THE TROPHY CASE"));
            return lines;
        }

        /// <summary>What an achievement asks for, in our words. The server's
        /// description wins; the rule is the fallback for a server that did
        /// not send one.</summary>
        public static string Describe(AchievementView view)
        {
            if (view == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(view.description))
                return view.description.Trim();
            return AchievementRules.TryParse(view.rule, out AchievementRule rule)
                ? AchievementText.RuleLine(rule, view.target) : string.Empty;
        }

        /// <summary>One card's worth of display text. Pure, so the wording the
        /// trophy case shows can be pinned.</summary>
        public static AchievementCard Card(AchievementView view, int season,
            bool meters, TimeZoneInfo zone = null)
        {
            if (view == null)
                return new AchievementCard(string.Empty, string.Empty, string.Empty,
                    string.Empty, string.Empty, 0, false, false);

            bool earned = view.earnedUtc.HasValue;
            bool parsed = AchievementRules.TryParse(view.rule, out AchievementRule rule);

            string standing;
            double fill;
            if (earned)
            {
                // The season is named only for a season-only achievement and a positive season;
                // season 0 or less falls back to plain "EARNED".
                standing = view.seasonOnly && season > 0
                    ? "EARNED IN " + season.ToString(s_invariant) : "EARNED";
                fill = 1.0;
            }
            else if (view.withdrawn)
            {
                standing = "WITHDRAWN";
                fill = 0.0;
            }
            else if (parsed)
            {
                standing = AchievementText.Progress(rule, view.target,
                    view.progress, meters);
                // The fill comes from the same rule, target and progress as the standing text, so
                // the bar and the words agree.
                fill = AchievementText.Fraction(rule, view.target, view.progress);
            }
            else
            {
                standing = "NOT YET";
                fill = 0.0;
            }

            // An unearned season-only achievement always carries the season note, even after
            // "WITHDRAWN" or "NOT YET".
            if (!earned && view.seasonOnly) standing += "   ·   THIS SEASON";
            // Seasons it was earned in before follow the current standing.
            if (view.earnedSeasons != null && view.earnedSeasons.Count > 0)
                standing += Dot + Seasons(view.earnedSeasons, earned ? season : 0);
            // A withdrawn achievement not yet earned offers no reward.
            string reward = view.withdrawn && !earned
                ? string.Empty
                : AchievementText.RewardLine(view.reward, view.rewardTitle);
            // "UNLOCKS" marks a reward still to come; an earned card shows the reward bare.
            if (reward.Length > 0 && !earned) reward = "UNLOCKS " + reward;

            return new AchievementCard(
                (view.name ?? string.Empty).Trim().ToUpperInvariant(),
                Describe(view),
                standing,
                reward,
                earned ? Date(view.earnedUtc.Value, zone) : string.Empty,
                fill,
                earned,
                view.retired);
        }

        private static string Seasons(System.Collections.Generic.List<int> seasons,
            int except)
        {
            var kept = new List<int>();
            foreach (int season in seasons)
                if (season > 0 && season != except && !kept.Contains(season))
                    kept.Add(season);
            kept.Sort();
            if (kept.Count == 0) return string.Empty;
            var text = new List<string>(kept.Count);
            foreach (int season in kept) text.Add(season.ToString(s_invariant));
            return "ALSO " + string.Join(", ", text);
        }

        /// <summary>When it was done, as a day in the player's own clock —
        /// so a round before dawn reads the morning it was.</summary>
        public static string Date(DateTime utc, TimeZoneInfo zone = null)
        {
            // With no zone given, the device's local zone is used.
            TimeZoneInfo clock = zone ?? TimeZoneInfo.Local;
            return TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(utc, DateTimeKind.Utc), clock)
                .ToString("MMM d, yyyy", s_invariant).ToUpperInvariant();
        }

        // --------------------------------------------------------------- locker

        /// <summary>The heading over one kind's rows.</summary>
        public static string KindHeading(CosmeticKind kind)
        {
            switch (kind)
            {
                case CosmeticKind.Ball: return "BALL";
                case CosmeticKind.Tracer: return "TRACER";
                case CosmeticKind.Bag: return "BAG";
                // Every kind not listed, title included, falls through to "TITLE".
                default: return "TITLE";
            }
        }

        /// <summary>What the achievements reward, mapped to the achievement that
        /// grants it. Computed from the same list the screen reads, so the locker
        /// can never claim an unlock the trophy case denies.</summary>
        public static Dictionary<string, string> EarnedBy(AchievementList list)
        {
            // Ordinal comparison: reward ids are matched exactly, case included.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (list?.achievements == null) return map;
            foreach (AchievementView view in list.achievements)
            {
                if (view == null || string.IsNullOrEmpty(view.reward)
                    || string.IsNullOrWhiteSpace(view.name)) continue;
                // A retired or withdrawn achievement only counts once earned.
                // Keep the first route if several achievements grant the same id.
                if ((view.retired || view.withdrawn) && !view.earnedUtc.HasValue) continue;
                if (!map.ContainsKey(view.reward))
                    map[view.reward] = view.name.Trim().ToUpperInvariant();
            }
            return map;
        }

        /// <summary>What a row of the locker says, given whether it is in use and
        /// whether it is unlocked. Pure, so the rule is pinned without the scene.</summary>
        public static string ItemLine(bool inUse, bool unlocked, string earnedBy)
        {
            // The order matters: an item in use is also unlocked, and an unlocked item needs no
            // route, so "EARN" only shows for a locked item with a known achievement.
            if (inUse) return "IN USE";
            if (unlocked) return "USE";
            if (!string.IsNullOrEmpty(earnedBy)) return "EARN " + earnedBy;
            return "LOCKED";
        }

        /// <summary>The line under the locker's heading.</summary>
        public static string LockerNote(AchievementList list)
        {
            // A null list is treated as counting and gets the ordinary note.
            if (list != null && !list.counting)
                return "Rounds must be kept in the cloud to earn achievements. " +
                       "Everything here is unlocked by one.";
            return "Choose the ball, tracer, bag and title you play with. " +
                   "Achievements unlock more.";
        }
    }
}
