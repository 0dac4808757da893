using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LannoRex.Core;

namespace LannoRex.Cloud
{
    /// <summary>
    /// A match as a list or its own page shows it: one course, played by invited players within a window
    /// of time, each posting a score.
    /// </summary>
    public sealed class MatchSummary
    {
        public string id = string.Empty;
        public string name = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))] public TournamentFormat format;
        public string courseId = string.Empty;
        public string courseName = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))] public TeeSet tees = TeeSet.Middle;
        public string conditions = string.Empty;
        public string greens = string.Empty;
        public DateTime opensUtc;
        public DateTime closesUtc;
        public string createdBy = string.Empty;
        public string createdByName = string.Empty;
        /// <summary><c>creator</c>, <c>invited</c>, <c>accepted</c>, <c>declined</c>, <c>left</c>.</summary>
        public string you = string.Empty;
        /// <summary>Whether the signed-in account has posted a score.</summary>
        public bool youPosted;
        public int accepted;
        public int invited;
        public int posted;
        /// <summary>Whether the match was canceled before it closed.</summary>
        public bool canceled;
        /// <summary>
        /// The window is half-open: a match opens exactly at opensUtc, and is already shut at
        /// closesUtc.
        /// </summary>
        public bool IsOpen(DateTime nowUtc) => !canceled && nowUtc >= opensUtc && nowUtc < closesUtc;

        /// <summary>The tournament this match belongs to, or null.</summary>
        public TournamentSummary tournament;
    }

    public sealed class MatchPlayer
    {
        public string accountId = string.Empty;
        public string displayName = string.Empty;
        public string title = string.Empty;
        /// <summary>invited | accepted | declined | left.</summary>
        public string state = string.Empty;
        /// <summary>Whether this player has posted a score.</summary>
        public bool posted;
        public DateTime? postedUtc;
    }

    public sealed class MatchView
    {
        public MatchSummary match;
        public Leaderboard board;
        public List<MatchPlayer> players = new List<MatchPlayer>();
    }

    public sealed class MatchList
    {
        public List<MatchSummary> matches = new List<MatchSummary>();
    }

    public sealed class CreateMatchRequest
    {
        public string name = string.Empty;
        public string courseId = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))] public TeeSet tees = TeeSet.Middle;
        public string conditions = "calm";
        public string greens = "medium";
        /// <summary>
        /// Defaults to one of MatchRules.Hours. Any other value fails IsHours.
        /// </summary>
        public int hours = 72;
        [JsonConverter(typeof(StringEnumConverter))] public TournamentFormat format;
        public List<string> invite = new List<string>();
    }

    public sealed class MatchInviteRequest
    {
        public List<string> accountIds = new List<string>();
    }

    /// <summary>The rules two or more players have to agree on before anyone has hit a ball.</summary>
    public static class MatchRules
    {
        public const int MaxPlayers = 16;
        public const int MaxName = 40;

        public const string Calm = "calm";
        public const string Breezy = "breezy";
        public const string Windy = "windy";
        public const string MediumGreens = "medium";
        public const string FastGreens = "fast";

        public const string Creator = "creator";
        public const string Invited = "invited";
        public const string Accepted = "accepted";
        public const string Declined = "declined";
        public const string Left = "left";

        /// <summary>The three conditions presets.</summary>
        public static readonly IReadOnlyList<string> Presets = new[] { "calm", "breezy", "windy" };
        /// <summary>
        /// Ordinal and case-sensitive, so "Calm" is not a preset.
        /// </summary>
        public static bool IsPreset(string preset) => preset == "calm" || preset == "breezy" || preset == "windy";
        public static bool IsGreens(string greens) => greens == "medium" || greens == "fast";

        /// <summary>How long a match may stay open, in hours.</summary>
        public static readonly IReadOnlyList<int> Hours = new[] { 24, 48, 72, 168 };
        public static bool IsHours(int hours)
        {
            foreach (int allowed in Hours)
            {
                if (allowed == hours)
                    return true;
            }
            return false;
        }

        /// <summary>The event rules a match is played under: the wind of the chosen preset with the given seed,
        /// the chosen green speed, and everything else fixed.</summary>
        public static EventRules RulesFor(string conditions, string greens, int windSeed)
        {
            return new EventRules
            {
                wind = conditions == "windy" ? WindLevel.Strong
                    : conditions == "breezy" ? WindLevel.Breezy
                    : WindLevel.Calm,
                windSeed = windSeed,
                sky = SkyCondition.Clear,
                dayTime = DayTime.Afternoon,
                greens = greens == "fast" ? GreenSpeed.Fast : GreenSpeed.Medium,
                firmness = Firmness.Normal,
                gimmeMeters = 0.9144,
                liePenalties = true,
                fatShotPenalty = true,
                temperatureCelsius = 20,
                rulesVersion = EventRules.VersionFor(PinChoice.Daily),
            };
        }

        /// <summary>The banner the preset is announced with.</summary>
        public static string PresetName(string preset) => string.IsNullOrEmpty(preset) ? string.Empty : preset.ToUpperInvariant();
        public static string HoursName(int hours)
        {
            // Anything from 168 hours upward reads as a week. Below that it is whole days rounded
            // down, never less than one: 48 gives "2 DAYS", and 30 gives "1 DAY".
            if (hours >= 168)
                return "A WEEK";
            int days = Math.Max(1, hours / 24);
            return days.ToString(System.Globalization.CultureInfo.InvariantCulture) + (days == 1 ? " DAY" : " DAYS");
        }

        /// <summary>The name a match takes when its host typed none: the host's name and an apostrophe.</summary>
        public static string DefaultName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return "Friendly match";
            string name = displayName.Trim();
            // A name ending in s, in either case, takes only an apostrophe. For example, "Chris"
            // becomes "Chris' match".
            string defaulted = name + (name.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? "' match" : "'s match");
            // Cut to 40 characters, then trimmed, so the result can come out shorter than 40.
            return defaulted.Length <= MaxName ? defaulted : defaulted.Substring(0, MaxName).Trim();
        }

        /// <summary>Names collapse to one space before anything judges their length.</summary>
        public static string CleanName(string name)
        {
            string collapsed = (name ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            // Repeating until no double space is left makes any run of spaces collapse to one.
            while (collapsed.Contains("  "))
                collapsed = collapsed.Replace("  ", " ");
            // Cutting happens after collapsing, so whitespace runs never use up the 40-character
            // limit.
            return collapsed.Length <= MaxName ? collapsed : collapsed.Substring(0, MaxName).Trim();
        }
    }
}
