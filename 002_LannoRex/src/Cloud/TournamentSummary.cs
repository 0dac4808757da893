using System;
using System.Collections.Generic;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Cloud
{
    /// <summary>
    /// An event, as the players' app lists it.
    /// </summary>
    public sealed class TournamentSummary
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public string description = string.Empty;
        public string courseId = string.Empty;
        public string courseName = string.Empty;
        /// <summary>
        /// The enums are sent as their names, not numbers. Reordering the enum members leaves the
        /// JSON unchanged, but renaming one changes what the server sees.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))] public TeeSet           tees          = TeeSet.Championship;
        [JsonConverter(typeof(StringEnumConverter))] public TournamentFormat format;
        [JsonConverter(typeof(StringEnumConverter))] public MonitorPolicy    monitorPolicy = MonitorPolicy.PerModel;
        public List<string> allowedMonitorIds = new List<string>();
        public string conditions = string.Empty;
        /// <summary>
        /// The open range includes opensUtc and excludes closesUtc. An event closing at 18:00 is
        /// already shut at 18:00:00.
        /// </summary>
        public DateTime opensUtc;
        public DateTime closesUtc;
        public int attemptsAllowed = 1;
        public int roundsPlanned = 1;
        public int entries;

        // Optional fields appended last, so an older client that predates them
        // reads the rest of the list unchanged.
        [JsonConverter(typeof(StringEnumConverter))] public TournamentKind kind;
        [JsonConverter(typeof(StringEnumConverter))] public Division       division;
        public DateTime? weekOf;
        public EventRules rules;
        public bool awarded;

        /// <summary>The rounds of this event.</summary>
        public List<RoundWindow> roundWindows = new List<RoundWindow>();

        /// <summary>Each round's target.</summary>
        public List<EventTarget> targets = new List<EventTarget>();

        /// <summary>The window attempts are being scored in right now, if one is open.</summary>
        public RoundWindow WindowOpenAt(DateTime nowUtc)
        {
            // A payload that carries "roundWindows": null overrides the initializer and leaves the
            // list null, so it is checked here.
            if (roundWindows == null)
            {
                return null;
            }
            // If windows overlap, the first open one in list order is returned.
            foreach (RoundWindow window in roundWindows)
            {
                if (window != null && window.IsOpen(nowUtc))
                {
                    return window;
                }
            }
            return null;
        }

        /// <summary>One round's target, by round number, or none when there is no such round.</summary>
        public EventTarget TargetFor(int round)
        {
            if (targets == null)
            {
                return null;
            }
            foreach (EventTarget target in targets)
            {
                // Null entries are skipped. If two targets share a round number, the earlier one
                // in the list wins.
                if (target != null && target.round == round)
                {
                    return target;
                }
            }
            return null;
        }

        public bool IsOpen(DateTime nowUtc)
        {
            // If both times are left at their default, the range is empty and the event is never
            // open.
            return nowUtc >= opensUtc && nowUtc < closesUtc;
        }
    }
}
