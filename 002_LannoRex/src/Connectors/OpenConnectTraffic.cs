using System;
using LannoRex.Core;

namespace LannoRex.Connectors
{
    /// <summary>One message that arrived on an OpenConnect connector, for diagnostics.</summary>
    public sealed class OpenConnectTraffic
    {
        /// <param name="from">Endpoint the message arrived on, for example <c>tcp:127.0.0.1:...</c> or <c>udp:192.168.1.50:8888</c>.</param>
        /// <param name="raw">The message text exactly as received, or null for a shot the device sent in a native format.</param>
        /// <param name="shot">The shot inside it, or null for a heartbeat or a play report.</param>
        /// <param name="forPlay">True when this arrived in platform (play) mode.</param>
        public OpenConnectTraffic(string from, string raw, Shot shot, bool forPlay)
        {
            // A null or empty endpoint becomes "unknown", so From is never empty.
            From = string.IsNullOrEmpty(from) ? "unknown" : from;
            Raw = raw;
            Shot = shot;
            ForPlay = forPlay;
            // The arrival time is taken at construction, so build this as the message arrives, not
            // later.
            Utc = DateTime.UtcNow;
        }

        /// <summary>Endpoint the message arrived on.</summary>
        public string From { get; }

        /// <summary>Full, unfiltered text of the message as it arrived.</summary>
        public string Raw { get; }

        /// <summary>The shot it contained, or null for a heartbeat or a play report.</summary>
        public Shot Shot { get; }

        /// <summary>True when it arrived in platform (play) mode rather than live mode.</summary>
        public bool ForPlay { get; }

        /// <summary>When it arrived (UTC).</summary>
        public DateTime Utc { get; }
    }
}
