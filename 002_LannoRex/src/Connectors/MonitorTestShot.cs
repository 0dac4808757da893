using System;
using System.Collections.Generic;

namespace LannoRex.Connectors
{
    /// <summary>One shot as the monitor test log keeps it: its number, source, time and fields.</summary>
    public sealed class MonitorTestShot
    {
        public MonitorTestShot(int number, string from, DateTime utc, List<KeyValuePair<string, string>> fields, bool forPlay)
        {
            Number = number;
            From = from;
            Utc = utc;
            Fields = fields;
            ForPlay = forPlay;
        }

        public int Number { get; }
        public string From { get; }
        public DateTime Utc { get; }
        public List<KeyValuePair<string, string>> Fields { get; }
        /// <summary>False when the shot was heard but not played.</summary>
        public bool ForPlay { get; }
    }

    /// <summary>The monitor test log copied at one moment, for the checker panel.</summary>
    public sealed class MonitorTestSnapshot
    {
        public long Messages;
        public string LastFrom = string.Empty;
        public string LastRaw = string.Empty;
        public DateTime? LastUtc;
        /// <summary>Newest first.</summary>
        public List<MonitorTestShot> Shots = new List<MonitorTestShot>();
        public int ShotsSinceStart;
        public int CompleteSinceStart;
        public int WithClubSinceStart;
    }
}
