using System;

namespace LannoRex.Core
{
    /// <summary>The words the game shows for a direct monitor, together with the device names they cover.</summary>
    public static class DirectMonitors
    {
        public static string ShortName(DirectMonitor monitor)
        {
            switch (monitor)
            {
                case DirectMonitor.Mevo: return "MEVO";
                case DirectMonitor.R10: return "R10";
                case DirectMonitor.Omni: return "OMNI";
                case DirectMonitor.Nova: return "NOVA";
                // An unknown monitor shows no short name.
                default: return string.Empty;
            }
        }

        public static string SentenceName(DirectMonitor monitor)
        {
            switch (monitor)
            {
                case DirectMonitor.Mevo: return "Mevo";
                case DirectMonitor.R10: return "R10";
                case DirectMonitor.Omni: return "Omni";
                case DirectMonitor.Nova: return "Nova";
                // An unknown monitor falls back to a generic phrase for sentences.
                default: return "launch monitor";
            }
        }

        /// <summary>
        /// Only the R10 and Omni connect over Bluetooth.
        /// </summary>
        public static bool UsesBluetooth(DirectMonitor monitor) => monitor == DirectMonitor.R10 || monitor == DirectMonitor.Omni;
        /// <summary>
        /// Only the Mevo and R10 take a distance setting.
        /// </summary>
        public static bool TakesDistance(DirectMonitor monitor) => monitor == DirectMonitor.Mevo || monitor == DirectMonitor.R10;

        /// <summary>
        /// The device a recorded shot carries. The R10, Omni and Nova have only one device name. For the Mevo a recognized reported
        /// Mevo model wins, then the declared one; an unknown configured value is treated as a Mevo Gen2.
        /// </summary>
        public static string ModelId(DirectMonitor monitor, string declaredId, string reportedName = null)
        {
            switch (monitor)
            {
                case DirectMonitor.R10: return "garmin-r10";
                case DirectMonitor.Omni: return "square-golf-omni";
                case DirectMonitor.Nova: return "openlaunch-nova";
                case DirectMonitor.Mevo:
                    {
                        var reported = LaunchMonitors.Recognize(reportedName);
                        // A reported name that isn't a Mevo model is ignored, so another monitor's
                        // name is never recorded.
                        if (reported != null && reported.Id.StartsWith("flightscope-mevo", StringComparison.OrdinalIgnoreCase))
                            return reported.Id;
                        // Only the two known Mevo ids are kept from the declared value; anything
                        // else, null included, becomes the Gen2.
                        return declaredId == "flightscope-mevo-plus" || declaredId == "flightscope-mevo-gen2"
                            ? declaredId : "flightscope-mevo-gen2";
                    }
                // Unknown monitors record no model id.
                default: return null;
            }
        }
    }
}
