using System;

namespace LannoRex.Core
{
    /// <summary>
    /// Where a shot's numbers came from, and which launch monitor measured or is said to have measured
    /// them.
    /// </summary>
    public sealed class ShotProvenance
    {
        public ShotProvenance(ShotOrigin origin, String declaredMonitorId, String reportedDeviceId, String recognizedMonitorId)
        {
            Origin = origin;
            // An undeclared monitor is stored as "unknown" rather than null, so comparisons never
            // see null.
            DeclaredMonitorId = String.IsNullOrWhiteSpace(declaredMonitorId) ? "unknown" : declaredMonitorId.Trim();
            // Device ids over MaxDeviceIdLength characters are cut after trimming.
            ReportedDeviceId = String.IsNullOrWhiteSpace(reportedDeviceId) ? null : Truncate(reportedDeviceId.Trim(), MaxDeviceIdLength);
            RecognizedMonitorId = String.IsNullOrWhiteSpace(recognizedMonitorId) ? null : recognizedMonitorId.Trim();
        }

        public ShotOrigin Origin { get; }

        /// <summary>Which launch monitor the player said it came off, by <see cref="LaunchMonitorModel.Id"/>; unknown when they never said so.</summary>
        public String DeclaredMonitorId { get; }

        /// <summary>The device the monitor program named, trimmed and capped in length, or null when the program did not name one.</summary>
        public String ReportedDeviceId { get; }

        /// <summary>The model the reported device is recognised as, or null when there was none or it was not recognised.</summary>
        public String RecognizedMonitorId { get; }

        /// <summary>Whether the shot came from a launch monitor.</summary>
        public Boolean IsMeasured => Origin == ShotOrigin.Monitor;

        /// <summary>Whether the shot is a mock or hand-entered one.</summary>
        public Boolean IsSynthetic => Origin == ShotOrigin.Mock || Origin == ShotOrigin.Manual;

        /// <summary>
        /// The monitor a measured shot is judged against: the declared one, or the recognised one when
        /// none was declared.
        /// </summary>
        public String EffectiveMonitorId
        {
            get
            {
                // The player's declaration wins over recognition; recognition only fills in when
                // nothing was declared.
                return !String.Equals(DeclaredMonitorId, "unknown", StringComparison.OrdinalIgnoreCase) ? DeclaredMonitorId : (RecognizedMonitorId ?? "unknown");
            }
        }

        /// <summary>Whether the recognised monitor differs from one the player declared.</summary>
        public Boolean DeclarationDisagrees
        {
            get
            {
                // Only a real disagreement counts: neither side missing, compared ignoring case.
                return RecognizedMonitorId != null
                    && !String.Equals(DeclaredMonitorId, "unknown", StringComparison.OrdinalIgnoreCase)
                    && !String.Equals(DeclaredMonitorId, RecognizedMonitorId, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The origin a shot's source names: OpenConnect is a monitor, Mock and Manual are synthetic,
        /// and anything else is unknown.
        /// </summary>
        public static ShotOrigin OriginOf(String source)
        {
            if (String.IsNullOrWhiteSpace(source))
            {
                return ShotOrigin.Unknown;
            }
            String text = source.Trim();
            // A prefix match, so sources such as "OpenConnect something" still count as a monitor,
            // in any case.
            if (text.StartsWith("OpenConnect", StringComparison.OrdinalIgnoreCase))
            {
                return ShotOrigin.Monitor;
            }
            if (text.StartsWith("Mock", StringComparison.OrdinalIgnoreCase))
            {
                return ShotOrigin.Mock;
            }
            if (text.StartsWith("Manual", StringComparison.OrdinalIgnoreCase))
            {
                return ShotOrigin.Manual;
            }
            return ShotOrigin.Unknown;
        }

        /// <summary>
        /// The account a shot gives of itself. The reported device is kept, and recognised, only for a
        /// shot from a monitor.
        /// </summary>
        public static ShotProvenance Of(Shot shot, String declaredMonitorId, String reportedDeviceId)
        {
            ShotOrigin origin = OriginOf(shot?.Source);
            // A device reported with a synthetic or unknown shot is thrown away, so such shots
            // never carry a recognised monitor.
            if (origin != ShotOrigin.Monitor)
            {
                return new ShotProvenance(origin, declaredMonitorId, null, null);
            }
            LaunchMonitorModel recognized = LaunchMonitors.Recognize(reportedDeviceId);
            return new ShotProvenance(origin, declaredMonitorId, reportedDeviceId, recognized?.Id);
        }

        /// <summary>A name fit to read back, for the screens a shot returns to.</summary>
        public String Describe()
        {
            switch (Origin)
            {
                case ShotOrigin.Mock:
                    return "Mock shot (not measured)";
                case ShotOrigin.Manual:
                    return "Entered by hand (not measured)";
                case ShotOrigin.Monitor:
                    // An id the catalogue lacks falls back to the Unknown model's name.
                    return LaunchMonitors.FindOrUnknown(EffectiveMonitorId).FullName;
                default:
                    return "Unknown source";
            }
        }

        private static String Truncate(String text, Int32 length)
        {
            return text.Length > length ? text.Substring(0, length) : text;
        }

        /// <summary>The provenance of a shot nothing is known about.</summary>
        public static readonly ShotProvenance Unknown = new ShotProvenance(ShotOrigin.Unknown, "unknown", null, null);

        /// <summary>The longest reported device id kept.</summary>
        public const Int32 MaxDeviceIdLength = 120;
    }
}
