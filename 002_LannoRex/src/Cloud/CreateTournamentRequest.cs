/*
 * Carries what a manager submits to create an event, serialized with Newtonsoft.Json; enum fields
 * travel as their names rather than numbers, and any field the JSON leaves out keeps the initial
 * value given here.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Cloud
{
    /// <summary>
    /// What a manager sends to create an event.
    /// </summary>
    public sealed class CreateTournamentRequest
    {
        public string name = string.Empty;
        public string description = string.Empty;
        public string courseId = string.Empty;
        /// <summary>
        /// A request that names no tees gets the championship set.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))] public TeeSet tees = TeeSet.Championship;
        [JsonConverter(typeof(StringEnumConverter))] public TournamentFormat format;
        [JsonConverter(typeof(StringEnumConverter))] public MonitorPolicy monitorPolicy = MonitorPolicy.PerModel;
        public List<string> allowedMonitorIds = new List<string>();
        public string conditions = string.Empty;
        public DateTime opensUtc;
        public DateTime closesUtc;
        public int attemptsAllowed = 1;

        // Optional fields appended last.
        [JsonConverter(typeof(StringEnumConverter))] public TournamentKind kind;
        [JsonConverter(typeof(StringEnumConverter))] public Division       division;
        /// <summary>
        /// Nullable, so a request without a week reads as null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? weekOf;
        public EventRules rules;

        /// <summary>The rounds of this event.</summary>
        public List<RoundWindow> roundWindows = new List<RoundWindow>();
    }
}
