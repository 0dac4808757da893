/*
 * Holds the connection, camera, AVR and timing settings for a Mevo session, with defaults set in
 * the field initializers. FromSettings builds an instance from LannoRexSettings, splitting an
 * optional port from the address and converting the AVR values. SameAs compares host, port,
 * camera, mode choice, raw logging and the AVR values, but not the timing fields.
 */
using LannoRex.Core;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>Session tuning that is safe to override from tests.</summary>
    public sealed class MevoSessionOptions
    {
        public const int DefaultPort = 5100;

        public string Host = "192.168.2.1";
        public int Port = DefaultPort;
        public MevoAvrSettings Avr = new MevoAvrSettings();
        public bool AutomaticModes = true;
        public MevoCamera Camera;
        public double CameraWarmupSeconds = 15;
        public double KeepaliveSeconds = 3;
        public double StaleSeconds = 10;
        public double NotReadySeconds = 45;
        public double TeeSettleSeconds = 1.5;
        public double ConnectTimeoutSeconds = 5;
        public bool LogRaw;

        /// <summary>"192.168.2.1:5100" style strings are accepted.</summary>
        public static MevoSessionOptions FromSettings(LannoRexSettings settings)
        {
            // With null settings every field keeps its initializer default.
            var o = new MevoSessionOptions();
            if (settings == null) return o;
            var address = string.IsNullOrWhiteSpace(settings.mevoAddress) ? "192.168.2.1" : settings.mevoAddress.Trim();
            // The last colon is used, and only when it is not the first character, so ":5100"
            // stays whole as the host.
            var colon = address.LastIndexOf(':');
            int port;
            // A port outside 1 to 65535 or one that isn't numeric leaves the whole string as Host
            // with the default port, so "name:70000" becomes that host on 5100.
            if (colon > 0 && int.TryParse(address.Substring(colon + 1), out port) && port > 0 && port <= 65535)
            {
                o.Host = address.Substring(0, colon);
                o.Port = port;
            }
            else
            {
                o.Host = address;
            }
            // Rct maps to ball type 1 and any other ball to 0, and the track percent becomes a
            // fraction, so 60 gives 0.6.
            o.Avr = new MevoAvrSettings
            {
                BallType = settings.mevoBall == MevoBall.Rct ? (byte)1 : (byte)0,
                MinTrackFraction = settings.mevoMinTrackPercent / 100.0,
                TeeHeightMeters = settings.mevoTeeHeightMeters,
                RangeMeters = settings.mevoDistanceMeters,
                SurfaceHeightMeters = settings.mevoSurfaceHeightMeters,
            };
            o.Camera = settings.mevoCamera;
            o.AutomaticModes = settings.mevoModes == MevoModes.Automatic;
            o.LogRaw = settings.logRawMessages;
            return o;
        }

        /// <summary>
        /// Both Avr objects are dereferenced, and the doubles are compared with Equals.
        /// </summary>
        public bool SameAs(MevoSessionOptions other)
        {
            return other != null
                && Host == other.Host && Port == other.Port
                && Camera == other.Camera && AutomaticModes == other.AutomaticModes && LogRaw == other.LogRaw
                && Avr.BallType == other.Avr.BallType && Avr.MinTrackFraction.Equals(other.Avr.MinTrackFraction)
                && Avr.TeeHeightMeters.Equals(other.Avr.TeeHeightMeters) && Avr.RangeMeters.Equals(other.Avr.RangeMeters)
                && Avr.SurfaceHeightMeters.Equals(other.Avr.SurfaceHeightMeters);
        }
    }
}
