using System.Net.Sockets;
using LannoRex.Connectors.Direct;

namespace LannoRex.Connectors.Nova
{
    /// <summary>What a Nova says about itself. Everything here is optional.</summary>
    public sealed class NovaStatus
    {
        /// <summary>
        /// Null when the status doesn't say; an empty value leaves the known firmware as it was.
        /// </summary>
        public string Firmware;
        public double? UptimeSeconds;
        public int? ShotCount;
    }
}
