using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LannoRex.Core {
    /// <summary>
    /// Where a course came from, stamped at download. Optional: a course may simply have none.
    /// </summary>
    public sealed class CourseDownload {
        public string server = String.Empty;
        public string courseId = String.Empty;
        public string publisher = String.Empty;
        public string name = String.Empty;
        /// <summary>
        /// The publish-count the download got the card for.
        /// </summary>
        public int revision;
        /// <summary>
        /// When the card was downloaded, whole seconds in UTC.
        /// </summary>
        public DateTime downloadedUtc;

        public CourseDownload Clone() {
            // A shallow copy; every field is a string, number or DateTime, so the copy shares
            // nothing that can change.
            return (CourseDownload)MemberwiseClone();
        }

        /// <summary>
        /// Whether this card came from <paramref name="serverUrl"/>.
        /// </summary>
        public bool IsFrom(string serverUrl) {
            string server = ServerLabel(serverUrl);
            // An address that gives an empty label never matches, even a stamp whose server is
            // empty too.
            return server.Length > 0 && String.Equals(server, ServerLabel(this.server), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces missing text with empty text and a negative revision with 0; tells whether anything changed.
        /// </summary>
        public bool Sanitize() {
            bool changed = false;
            changed |= Fill(ref this.server);
            changed |= Fill(ref courseId);
            changed |= Fill(ref this.publisher);
            changed |= Fill(ref name);
            if (revision < 0) {
                revision = 0;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Stamps a downloaded course and returns it: the saved file is how later syncs know which card a course
        /// was downloaded from.
        /// </summary>
        public static CourseSpec Stamp(CourseSpec course, string serverUrl, string courseId, int revision,
            string publisher, string name, DateTime downloadedUtc) {
            if (course == null) throw new ArgumentNullException("course");
            course.downloadedFrom = new CourseDownload {
                server = ServerLabel(serverUrl),
                courseId = (courseId ?? String.Empty).Trim(),
                revision = Math.Max(0, revision),
                publisher = Plain(publisher),
                name = Plain(name),
                downloadedUtc = WholeSecondsUtc(downloadedUtc),
            };
            return course;
        }

        /// <summary>
        /// The text with every angle-bracketed tag, every remaining angle bracket and every control character taken
        /// out, and the space around what remains trimmed.
        /// </summary>
        public static string Plain(string text) {
            if (String.IsNullOrEmpty(text)) return String.Empty;
            // Whole tags go first, then any lone bracket left over; "a<b>c" becomes "ac" and "a<b"
            // becomes "ab".
            text = Regex.Replace(text, "<[^<>]*>", String.Empty);
            var clean = new System.Text.StringBuilder(text.Length);
            foreach (char c in text) if (c != '<' && c != '>' && !Char.IsControl(c)) clean.Append(c);
            return clean.ToString().Trim();
        }

        /// <summary>
        /// Keeps a regenerated course's download stamp across a regeneration, but only when the regenerated course
        /// saves to the same file as the previous one.
        /// </summary>
        public static CourseSpec CarryOver(CourseSpec previous, CourseSpec regenerated) {
            // A stamp is never carried onto a course that has its own stamp already, nor out of a
            // course that has none.
            if (regenerated == null || previous == null || previous.downloadedFrom == null || regenerated.downloadedFrom != null) return regenerated;
            if (String.Equals(CourseStore.FileNameFor(previous.name), CourseStore.FileNameFor(regenerated.name), StringComparison.OrdinalIgnoreCase))
                regenerated.downloadedFrom = previous.downloadedFrom;
            return regenerated;
        }

        /// <summary>
        /// The label for a server's address - the host (and a non-default port) without the scheme, so the same
        /// server gets the same label whether its URL names http or https.
        /// </summary>
        public static string ServerLabel(string serverUrl) {
            string label = (serverUrl ?? String.Empty).Trim();
            if (label.Length == 0) return String.Empty;
            Uri uri;
            // Text that is not an absolute URL with a host is kept as written, less any trailing
            // slashes.
            if (!Uri.TryCreate(label, UriKind.Absolute, out uri) || String.IsNullOrEmpty(uri.Host)) return label.TrimEnd('/');
            string result = uri.Host.ToLowerInvariant();
            if (!uri.IsDefaultPort) result += ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
            return result;
        }

        private static DateTime WholeSecondsUtc(DateTime time) {
            DateTime utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime()
                : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            // Ticks below a whole second are dropped, so 12:00:00.7 is stored as 12:00:00.
            return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        private static bool Fill(ref string value) {
            if (value != null) return false;
            value = String.Empty;
            return true;
        }
    }
}
