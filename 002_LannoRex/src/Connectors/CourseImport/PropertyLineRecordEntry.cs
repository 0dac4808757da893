using System;
using System.Globalization;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The record of one attempt to fetch a golf course's property line: the file it went
    /// to, its state (one of the constants below), its size and write time, when it was
    /// tried and why it did not succeed. Stored as plain-text JSON.
    /// </summary>
    public sealed class PropertyLineRecordEntry
    {
        public const string HasLine = "line";
        public const string Approximate = "approximate";
        public const string NetworkFailed = "network";
        public const string Failed = "failed";
        public const string Left = "left";

        /// <summary>
        /// Field names become the JSON keys as they stand.
        /// </summary>
        public string file = string.Empty;
        public string state = string.Empty;
        public long bytes;
        public long writtenTicks;
        public string tried;
        public string reason;

        /// <summary>
        /// Derived from tried and kept out of the stored JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime? TriedUtc { get { return ParseStamp(tried); } }

        internal static string Stamp(DateTime utc)
        {
            // Whole seconds with a trailing Z; fractions of a second are lost. An Unspecified-kind
            // value is treated as local time.
            return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private static DateTime? ParseStamp(string text)
        {
            DateTime value;
            // A missing or unreadable stamp gives null instead of throwing. A stamp without a zone
            // is read as UTC.
            return !string.IsNullOrEmpty(text)
                   && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)
                ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                : (DateTime?)null;
        }
    }
}
