using System.Collections.Generic;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>One round's reading of an entry: where it stands in its day, in the whole event,
    /// and, once a target has been set, how it compared to it. Display only.</summary>
    public sealed class EntryReceipt
    {
        public int roundNumber;
        /// <summary>Position among the entries that counted for this day. 0 when the
        /// round could not count.</summary>
        public int dayRank;
        /// <summary>
        /// How many entries counted for this day.
        /// </summary>
        public int dayField;
        /// <summary>Position across the whole event.</summary>
        public int overallRank;
        /// <summary>
        /// How many entries are in the whole event.
        /// </summary>
        public int overallField;
        /// <summary>Whether the round beat its target. Null when there was no target.</summary>
        public bool? beatTarget;
        /// <summary>The target that beat-flag refers to, for the record.</summary>
        public int? targetStrokes;
    }

    /// <summary>The targets an entrant chose for the rounds that have not been played yet.</summary>
    public sealed class SetTargetsRequest
    {
        public List<EventTarget> targets = new List<EventTarget>();
    }

    /// <summary>What a player sends when starting a competition round: which round, and under
    /// which rules version and pin sheet.</summary>
    public sealed class StartRoundRequest
    {
        public int roundNumber;
        public int rulesVersion;
        public int pinSheet;
    }

    /// <summary>Which competition rounds an account has started and played.</summary>
    public sealed class TourWeekState
    {
        public List<int> startedRounds = new List<int>();
        public List<int> playedRounds = new List<int>();
    }
}
