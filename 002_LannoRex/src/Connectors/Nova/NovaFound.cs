using System;

namespace LannoRex.Connectors.Nova
{
    /// <summary>
    /// One Mevo+ heard announcing itself on the local network — as a machine, with its address and
    /// port, ready to connect to. The last word of the name a Mevo broadcasts is its serial number,
    /// so the serial is taken out of the name when none is given.
    /// </summary>
    public sealed class NovaFound
    {
        public NovaFound(string name, string address, int port, string serial = null, int statusPort = NovaSession.DefaultStatusPort)
        {
            Name = name;
            Address = address;
            Port = port;
            // A serial given explicitly wins; a blank one is treated as missing and taken from the
            // name.
            Serial = string.IsNullOrWhiteSpace(serial) ? SerialFromName(name) : serial.Trim();
            // A port of zero or less falls back to 2920.
            StatusPort = statusPort > 0 ? statusPort : NovaSession.DefaultStatusPort;
        }

        public string Name { get; }
        public string Address { get; }
        public int Port { get; }
        public string Serial { get; }
        /// <summary>The port its launch monitor tells what is happening on; 0 or less means 2920.</summary>
        public int StatusPort { get; }

        /// <summary>
        /// The serial taken out of a broadcast name: the last space-delimited word, which is how
        /// "Device 123456789" and a bare "123456789" both name their machine. A name with no space
        /// in it is its own serial.
        /// </summary>
        public static string SerialFromName(string name)
        {
            string n = (name ?? string.Empty).Trim();
            int space = n.LastIndexOf(' ');
            // A trailing space leaves nothing after it, so the whole trimmed name is the serial;
            // after Trim this cannot happen, but the check guards it.
            return space < 0 || space >= n.Length - 1 ? n : n.Substring(space + 1);
        }

        /// <summary>Whether this is the machine with the serial <paramref name="serial"/> (case-insensitive).</summary>
        public bool IsSerial(string serial)
        {
            // A blank serial never matches, even if this machine's serial is also blank.
            return !string.IsNullOrWhiteSpace(serial) && string.Equals(Serial, serial.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() => Name + " at " + Address + ":" + Port;
    }
}
