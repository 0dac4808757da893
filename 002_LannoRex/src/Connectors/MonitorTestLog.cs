using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors
{
    /// <summary>
    /// Records what the launch monitor sent, for the operator-facing "Test monitor data
    /// format" check.
    ///
    /// <para>Two layers of data, deliberately separate:</para>
    /// <para><b>Session:</b> the last message from each source (raw, plus its parsed
    /// fields) and a rolling list of the last <see cref="ShotsKept"/> shots. This is
    /// free — every message already passes through the connectors' read loops.</para>
    /// <para><b>Checks:</b> counters reset when the operator presses Start checks. The
    /// check ends after <see cref="ShotsToCheck"/> shots; after that the panel stops
    /// counting, so a long practice session cannot quietly become a health check.</para>
    /// </summary>
    public sealed class MonitorTestLog
    {
        /// <summary>Recent shots kept for the checker = the last 10.</summary>
        public const int ShotsKept = 10;
        /// <summary>The checker checks the last 3.</summary>
        public const int ShotsToCheck = 3;
        /// <summary>Cap on the raw text of one message.</summary>
        public const int MaxRawChars = 2000;

        /// <summary>Where every shot is also recorded for support (see <see cref="DiagnosticsRing"/>).</summary>
        private readonly DiagnosticsRing _ring;

        /// <param name="ring">The ring each shot is also written to, or null for none; a test passes its own.</param>
        public MonitorTestLog(DiagnosticsRing ring = null)
        {
            _ring = ring;
        }

        /// <summary>The process-wide log the connectors write to and the checker panel reads from.</summary>
        public static MonitorTestLog Shared { get; } = new MonitorTestLog(DiagnosticsRing.Shared);

        private readonly object _lock = new object();
        private readonly LinkedList<MonitorTestShot> _shots = new LinkedList<MonitorTestShot>();

        // Session.
        private long _messages;
        private string _lastFrom = string.Empty;
        private string _lastRaw = string.Empty;
        private DateTime? _lastUtc;
        private int _shotNumber;

        // Checks — reset on "Start checks".
        private int _sinceStart;
        private int _completeSinceStart;
        private int _clubSinceStart;

        /// <summary>Records one connector message.</summary>
        public void Observe(OpenConnectTraffic traffic)
        {
            if (traffic == null) return;

            // Every message with raw text bumps the message count and replaces the last-message
            // fields, heartbeats included, before the shot test below can return early.
            if (traffic.Raw != null) NoteMessage(traffic.From, traffic.Raw, traffic.Utc);

            if (traffic.Shot == null) return; // a heartbeat or a play report

            // Prefer the message's own fields; otherwise rebuild them from the Shot.
            var fields = traffic.Raw != null ? FieldsOfJson(traffic.Raw) : FieldsOfShot(traffic.Shot);
            // A raw message that is not a JSON object flattens to no fields; the shot's own values
            // are used instead, so a shot row is never blank.
            if (fields.Count == 0) fields = FieldsOfShot(traffic.Shot);

            // The completeness and club counters are fed from the parsed Shot, not from the field
            // list, so a message whose fields fall back still counts the same.
            NoteShot(traffic.From, traffic.Utc, fields, traffic.ForPlay, traffic.Shot);

            // Also to the ring, as the message that arrived (or its fields as one line).
            _ring?.RecordShot(traffic.From, traffic.Raw ?? Line(fields));
        }

        /// <summary>
        /// Records a message that did not arrive as JSON. Shown as received.
        /// </summary>
        public void ObserveLine(string from, string line)
        {
            if (line == null) return;
            NoteMessage(from, line, DateTime.UtcNow);
        }

        /// <summary>Starts a fresh health check; the next <see cref="ShotsToCheck"/> shots count towards it.</summary>
        public void StartChecks()
        {
            lock (_lock)
            {
                _sinceStart = 0;
                _completeSinceStart = 0;
                _clubSinceStart = 0;
            }
        }

        /// <summary>Everything the checker panel needs, copied under one lock.</summary>
        public MonitorTestSnapshot Snapshot()
        {
            lock (_lock)
            {
                return new MonitorTestSnapshot
                {
                    Messages = _messages,
                    LastFrom = _lastFrom,
                    LastRaw = _lastRaw,
                    LastUtc = _lastUtc,
                    Shots = new List<MonitorTestShot>(_shots),
                    ShotsSinceStart = _sinceStart,
                    CompleteSinceStart = _completeSinceStart,
                    WithClubSinceStart = _clubSinceStart
                };
            }
        }

        /// <summary>Forgets everything (used by tests).</summary>
        public void Clear()
        {
            lock (_lock)
            {
                _shots.Clear();
                _messages = 0;
                _lastFrom = string.Empty;
                _lastRaw = string.Empty;
                _lastUtc = null;
                _shotNumber = 0;
                _sinceStart = 0;
                _completeSinceStart = 0;
                _clubSinceStart = 0;
            }
        }

        private void NoteMessage(string from, string raw, DateTime utc)
        {
            // Trim runs before the length cap, so surrounding whitespace never uses up the
            // 2000-character budget.
            string cleaned = Redaction.Clean(raw.Trim());
            // The cut mark is appended after the cap, so a stored message can reach 2000
            // characters plus the six of " [cut]".
            if (cleaned.Length > MaxRawChars) cleaned = cleaned.Substring(0, MaxRawChars) + " [cut]";

            // Cleaning and cutting happen outside the lock; only the four assignments need to be
            // seen together by Snapshot.
            lock (_lock)
            {
                _messages++;
                _lastFrom = from ?? string.Empty;
                _lastRaw = cleaned;
                _lastUtc = utc;
            }
        }

        private void NoteShot(string from, DateTime utc, List<KeyValuePair<string, string>> fields, bool forPlay, Shot shot)
        {
            // Carry is not a monitor field, so it is left out of the completeness test –
            // its absence must not mark a working monitor as sending incomplete data.
            bool complete = shot.Ball.SpeedMps > 0
                && (shot.Kind == ShotKind.Putt || shot.Ball.LaunchAngleRad > 0)
                && shot.Ball.TotalSpinRadPerSec >= 0;

            bool withClub = shot.Club != null && !shot.Club.IsEmpty;

            lock (_lock)
            {
                // The shot number keeps rising across StartChecks and is reset only by Clear, so
                // rows in the panel keep a stable number during a session.
                _shotNumber++;
                // This counts every shot, including those after the first ShotsToCheck; the panel
                // is expected to read only up to ShotsToCheck.
                _sinceStart++;
                if (complete) _completeSinceStart++;
                if (withClub) _clubSinceStart++;

                // Newest first: the list head is the latest shot, and the tail is trimmed so at
                // most ShotsKept remain.
                _shots.AddFirst(new MonitorTestShot(_shotNumber, from ?? string.Empty, utc, fields, forPlay));
                while (_shots.Count > ShotsKept) _shots.RemoveLast();
            }
        }

        // ------------------------------------------------------------
        // Turning a message into fields
        // ------------------------------------------------------------

        /// <summary>
        /// A JSON object as name/value pairs, nested objects flattened with a dotted name
        /// (<c>ClubData.Speed</c>). Scalar values are shown as they arrived, redacted;
        /// arrays are left out.
        /// </summary>
        public static List<KeyValuePair<string, string>> FieldsOfJson(string json)
        {
            var fields = new List<KeyValuePair<string, string>>();
            // Null, empty or whitespace input, and text that is not a JSON object, all give an
            // empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(json)) return fields;

            JObject obj;
            // JObject.Parse also throws when the text is valid JSON but not an object, such as an
            // array, and that case is caught here too.
            try { obj = JObject.Parse(json); }
            catch (JsonException) { return fields; }

            Flatten(obj, string.Empty, fields);
            return fields;
        }

        private static void Flatten(JObject node, string prefix, List<KeyValuePair<string, string>> fields)
        {
            foreach (var property in node.Properties())
            {
                string name = prefix + property.Name;
                // Nested names join with a dot at every level, so ClubData.Face.X stays
                // distinguishable from a top-level Face.X.
                if (property.Value is JObject child)
                {
                    Flatten(child, name + ".", fields);
                    continue;
                }

                // Arrays match neither test and are skipped, along with their contents.
                if (property.Value is JValue scalar)
                {
                    // A JSON null holds a null value, which is shown as the text "null"; numbers
                    // use invariant culture, so 1.5 never becomes "1,5".
                    fields.Add(new KeyValuePair<string, string>(name, Redaction.Clean(
                        Convert.ToString(scalar.Value, CultureInfo.InvariantCulture) ?? "null")));
                }
            }
        }

        /// <summary>
        /// The <see cref="Shot"/> itself as named fields, so a shot that arrived without
        /// JSON still shows the speed, launch angle, spin and carry it carried.
        /// </summary>
        public static List<KeyValuePair<string, string>> FieldsOfShot(Shot shot)
        {
            var fields = new List<KeyValuePair<string, string>>();
            if (shot == null) return fields;

            var ball = shot.Ball;
            // These labels are for display and are not OpenConnect field names, so a shot rebuilt
            // this way is easy to tell apart from one shown from raw JSON.
            Add(fields, "ShotNumber", shot.ShotNumber.ToString(CultureInfo.InvariantCulture));
            Add(fields, "Kind", shot.Kind.ToString());
            Add(fields, "Ball speed (mph)", F(ball.SpeedMph, 1));
            Add(fields, "VLA (deg)", F(ball.LaunchAngleDeg, 1));
            Add(fields, "HLA (deg)", F(ball.AzimuthDeg, 1));
            Add(fields, "Total spin (rpm)", F(ball.TotalSpinRpm, 0));
            Add(fields, "Spin axis (deg)", F(ball.SpinAxisDeg, 1));
            Add(fields, "Back spin (rpm)", F(UnitConversion.RadPerSecToRpm(ball.BackSpinRadPerSec), 0));
            Add(fields, "Side spin (rpm)", F(UnitConversion.RadPerSecToRpm(ball.SideSpinRadPerSec), 0));
            // Carry is listed only when the device reported it; it is never computed here.
            if (shot.ReportedCarryMeters.HasValue) Add(fields, "Carry (yd)", F(UnitConversion.MetersToYards(shot.ReportedCarryMeters.Value), 1));

            var club = shot.Club;
            if (club != null && !club.IsEmpty)
            {
                if (club.SpeedMps.HasValue) Add(fields, "Club speed (mph)", F(UnitConversion.MpsToMph(club.SpeedMps.Value), 1));
                if (club.SpeedAtImpactMps.HasValue) Add(fields, "Club speed at impact (mph)", F(UnitConversion.MpsToMph(club.SpeedAtImpactMps.Value), 1));
                if (club.AngleOfAttackRad.HasValue) Add(fields, "Attack (deg)", F(UnitConversion.RadToDeg(club.AngleOfAttackRad.Value), 1));
                if (club.PathRad.HasValue) Add(fields, "Path (deg)", F(UnitConversion.RadToDeg(club.PathRad.Value), 1));
                if (club.FaceToTargetRad.HasValue) Add(fields, "Face to target (deg)", F(UnitConversion.RadToDeg(club.FaceToTargetRad.Value), 1));
                if (club.LoftRad.HasValue) Add(fields, "Dynamic loft (deg)", F(UnitConversion.RadToDeg(club.LoftRad.Value), 1));
                if (club.LieRad.HasValue) Add(fields, "Lie (deg)", F(UnitConversion.RadToDeg(club.LieRad.Value), 1));
                if (club.ClosureRateRadPerSec.HasValue) Add(fields, "Closure rate (deg/s)", F(UnitConversion.RadToDeg(club.ClosureRateRadPerSec.Value), 0));
                if (club.HorizontalFaceImpact.HasValue) Add(fields, "Face impact across", F(club.HorizontalFaceImpact.Value, 2));
                if (club.VerticalFaceImpact.HasValue) Add(fields, "Face impact up", F(club.VerticalFaceImpact.Value, 2));
            }
            return fields;
        }

        /// <summary>A field list as one line, <c>name=value; name=value</c>, for the ring.</summary>
        public static string Line(List<KeyValuePair<string, string>> fields)
        {
            var parts = new List<string>(fields.Count);
            foreach (var field in fields) parts.Add(field.Key + "=" + field.Value);
            return string.Join("; ", parts);
        }

        private static void Add(List<KeyValuePair<string, string>> fields, string name, string value)
        {
            fields.Add(new KeyValuePair<string, string>(name, value));
        }

        private static string F(double value, int decimals)
        {
            // "F1" always gives one decimal, for example 152.35 becomes "152.4", and invariant
            // culture keeps the decimal point a dot.
            return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
