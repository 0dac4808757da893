using System;
using System.Collections.Generic;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Cloud
{
    /// <summary>
    /// One event's leaderboard, computed on the home server.
    /// </summary>
    public sealed class Leaderboard
    {
        public string tournamentId = string.Empty;

        /// <summary>How this event groups its boards.</summary>
        [JsonConverter(typeof(StringEnumConverter))] public MonitorPolicy monitorPolicy = MonitorPolicy.PerModel;

        /// <summary>
        /// There is one table per group the event's monitor policy produces. The list may be empty.
        /// </summary>
        public List<LeaderboardTable> tables = new List<LeaderboardTable>();

        /// <summary>The viewing player's own row, when there is one.</summary>
        public LeaderboardRow you;
    }

    public sealed class LeaderboardTable
    {
        public string title = string.Empty;

        public string monitorId = string.Empty;

        public List<LeaderboardRow> rows = new List<LeaderboardRow>();
    }

    public sealed class LeaderboardRow
    {
        public int rank;
        public string displayName = string.Empty;

        /// <summary>Identity of the player — lets the app find its own row.</summary>
        public string accountId = string.Empty;

        public string title = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))] public MonitorTechnology monitorTechnology;
        /// <summary>
        /// A row with no monitor still carries the non-empty id "unknown" rather than an empty
        /// string.
        /// </summary>
        public string monitorId = "unknown";
        public string monitorName = string.Empty;
        public string roundId = string.Empty;
        public int strokes;
        public int toPar;

        public int points;

        public DateTime postedUtc;

        // Event-format measures. Appended optional.
        public double? net;
        /// <summary>
        /// These are zero or empty when the server leaves them out, so zero can't be told apart
        /// from absent.
        /// </summary>
        public int roundNumber;
        public int roundsPlayed;
        /// <summary>
        /// The per-round strokes are listed in the order the server sends them.
        /// </summary>
        public List<int> rounds = new List<int>();

        /// <summary>The attempt reported a different monitor than the player's usual one.</summary>
        public bool monitorMismatch;
    }
}
