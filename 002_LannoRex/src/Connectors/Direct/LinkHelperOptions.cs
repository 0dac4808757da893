using System;
using System.Globalization;
using System.Text;
using LannoRex.Core;

namespace LannoRex.Connectors.Direct
{
    public sealed class LinkHelperOptions
    {
        // "r10" or "omni".
        public string Device = "r10";
        public string ExecutablePath = string.Empty;

        // Empty leaves the name out of the helper's arguments.
        public string DeviceName = string.Empty;

        public double? DistanceMeters;
        public double RestartSeconds = 2;
        public double MaxRestartSeconds = 30;

        public static LinkHelperOptions FromSettings(LannoRexSettings settings, string executablePath)
        {
            return new LinkHelperOptions
            {
                Device = settings.directMonitor == DirectMonitor.Omni ? "omni" : "r10",
                ExecutablePath = executablePath ?? string.Empty,
                DeviceName = settings.bluetoothDeviceName ?? string.Empty,
                DistanceMeters = settings.directMonitor == DirectMonitor.R10 ? (double?)settings.r10DistanceMeters : null
            };
        }

        // True when restarting with these options would reconnect for no reason.
        public bool SameAs(LinkHelperOptions other)
        {
            // RestartSeconds and MaxRestartSeconds are not compared, so a change to them alone
            // does not count as different.
            return other != null
                && Device == other.Device
                && ExecutablePath == other.ExecutablePath
                && DeviceName == other.DeviceName
                && DistanceMeters == other.DistanceMeters;
        }

        public string Arguments()
        {
            StringBuilder arguments = new StringBuilder();
            arguments.Append("--device ").Append(Device);

            if (!string.IsNullOrWhiteSpace(DeviceName))
            {
                // Quotes are dropped from the name rather than escaped; trailing
                // backslashes are doubled so they cannot escape the closing quote.
                string name = DeviceName.Replace("\"", string.Empty);
                // Example: a name ending in two backslashes gets two more, so the closing quote
                // stays a quote.
                int slashes = name.Length - name.TrimEnd('\\').Length;
                arguments.Append(" --name \"").Append(name).Append('\\', slashes).Append('"');
            }

            if (DistanceMeters != null)
            {
                // Invariant culture keeps a point as the decimal mark, and at most three decimals
                // are written: 3.14159 goes out as 3.142.
                arguments.Append(" --distance-m ").Append(DistanceMeters.Value.ToString("0.###", CultureInfo.InvariantCulture));
            }

            return arguments.ToString();
        }
    }
}
