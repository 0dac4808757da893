using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LannoRex.Connectors.Direct;
using LannoRex.Core;

namespace LannoRex.Connectors.Nova
{
    public sealed class NovaSessionOptions
    {
        /// <summary>
        /// A port written here is taken over the one discovery would find.
        /// </summary>
        public string Address = string.Empty;       // "host" or "host:port"
        public string Serial = string.Empty;
        public double RetrySeconds = 2d;
        public double MaxRetrySeconds = 15d;
        public int ConnectTimeoutMs = 5000;
        public int DiscoveryMs = 3000;

        /// <summary>
        /// The port a Nova listens for status requests on. Zero takes the one
        /// discovery found, or the usual one.
        /// </summary>
        public int StatusPort;

        /// <summary>
        /// How long the connection may carry no complete message, once the status
        /// service has been heard, before the link is let go and found again.
        /// </summary>
        public double SilenceSeconds = 15d;

        /// <summary>The address and serial from the saved settings.</summary>
        public static NovaSessionOptions FromSettings(LannoRexSettings settings) => new NovaSessionOptions
        {
            Address = settings != null ? (settings.novaAddress ?? string.Empty).Trim() : string.Empty,
            Serial = settings != null ? (settings.novaSerial ?? string.Empty).Trim() : string.Empty,
        };

        public bool SameAs(NovaSessionOptions other)
        {
            return other != null &&
                   string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Serial, other.Serial, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The address written down, with the port made explicit.</summary>
        public bool TryHostPort(out string host, out int port)
        {
            host = (Address ?? string.Empty).Trim();
            port = NovaSession.DefaultPort;
            if (host.Length == 0) return false;

            // "host:port", but not a bare IPv6 address, which has colons of its own.
            int colon = host.LastIndexOf(':');
            // Only a single colon counts as a port separator; the port must lie between 1 and
            // 65535, or the whole text stays the host.
            if (colon > 0 && host.IndexOf(':') == colon &&
                int.TryParse(host.Substring(colon + 1), System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out int written) &&
                written > 0 && written < 65536)
            {
                port = written;
                host = host.Substring(0, colon);
            }

            return host.Length > 0;
        }
    }

    /// <summary>
    /// Keeps the connection to a Nova open for as long as it's supposed to be
    /// there, finding it again whenever it drops.
    ///
    /// <para>
    /// A written address comes first and discovery is what's left when there
    /// isn't one. With more than one Nova answering, the player chooses.
    /// </para>
    /// </summary>
    public sealed class NovaSession : IDirectMonitor, IDisposable
    {
        public const int DefaultPort = 2921;

        /// <summary>Where a Nova says what it is.</summary>
        public const int DefaultStatusPort = 2920;

        public const string DefaultName = "Open Launch Nova";
        /// <summary>
        /// A gap in shot numbers wider than this is taken as a renumbering rather than lost shots.
        /// </summary>
        public const int MostMissed = 20;

        private const string LogCategory = "MonitorLink";

        private readonly NovaSessionOptions _options;
        private readonly Func<int, IReadOnlyList<NovaFound>> _discover;

        private Thread _thread;
        private volatile bool _running;
        private volatile DirectLinkState _state = DirectLinkState.Off;
        private volatile string _detail = string.Empty;
        private volatile string _deviceName;

        // The firmware the status service reports.
        private volatile string _firmware;
        private int _lastShotNumber;
        private int _missed;
        private readonly ManualResetEvent _wake = new ManualResetEvent(false);
        private readonly object _gate = new object();
        private TcpClient _client;
        /// <summary>
        /// Counts connections; each one gets a number, and a watcher whose number no longer matches
        /// stops.
        /// </summary>
        private int _connection;

        // When a message was last heard here, and whether the status service has
        // answered. A Nova that works says nothing on its control service until
        // someone swings.
        private long _lastHeardTicks;
        private volatile bool _heartbeat;

        // Set only by the watcher, and only once it has seen the Nova answering
        // its own status service and then stop.
        private volatile bool _wentQuiet;

        public string Where { get; private set; } = string.Empty;
        public string Serial { get; private set; } = string.Empty;

        public NovaSession(NovaSessionOptions options, Func<int, IReadOnlyList<NovaFound>> discover = null)
        {
            _options = options ?? new NovaSessionOptions();
            _discover = discover ?? (ms => NovaDiscovery.FindAll(ms));
        }

        public NovaSessionOptions Options => _options;
        public DirectLinkState State => _state;
        public string Detail => _detail;
        public string DeviceName => _deviceName;

        // The Nova reports nothing on these, so they're answered plainly rather
        // than guessed at.
        public bool BallDetected => false;
        public int? BatteryPercent => null;

        /// <summary>What the Nova runs, taken from what it says about itself.</summary>
        public string Firmware => _firmware;

        /// <summary>
        /// Whether the Nova has been heard answering on its status service. It takes
        /// a first answer to know a silence is a silence.
        /// </summary>
        public bool HasHeartbeat => _heartbeat;

        public event Action StateChanged;
        public event Action<Shot> ShotMeasured;
        public event Action<string> MessageReceived;

        public void Start()
        {
            if (_running) return;
            _running = true;
            SetState(DirectLinkState.Searching, "Looking for the Nova.");
            _thread = new Thread(Run) { IsBackground = true, Name = "Nova link" };
            _thread.Start();
        }

        public void SetPlayer(string handed, string club, double? distanceToTargetMeters)
        {
            // The Nova takes no player details.
        }

        public int TakeMissedShots() => Interlocked.Exchange(ref _missed, 0);

        public void Dispose()
        {
            _running = false;
            _wake.Set();
            lock (_gate)
            {
                // Closing the client unblocks the read on the link thread so Dispose doesn't wait
                // for the Nova to speak.
                try { _client?.Close(); } catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
            }
            var thread = _thread;
            // Dispose may run on the link thread from a listener, which can't wait for itself.
            if (thread != null && thread != Thread.CurrentThread) thread.Join(2000);
            SetState(DirectLinkState.Off, string.Empty);
        }

        private void Run()
        {
            double delay = _options.RetrySeconds;
            while (_running)
            {
                if (!Resolve(out var host, out var port, out var statusPort, out var why))
                {
                    SetState(DirectLinkState.Searching, why);
                    if (!Sleep(delay)) break;
                    // Waits double on each failure up to the maximum: with 2 and 15 seconds, 2, 4,
                    // 8, 15, 15.
                    delay = Math.Min(delay * 2, _options.MaxRetrySeconds);
                    continue;
                }

                if (Connect(host, port, statusPort))
                {
                    // A connection that was made and then lost starts the waits again from the
                    // shortest.
                    delay = _options.RetrySeconds;
                    continue;
                }
                if (!Sleep(delay)) break;
                delay = Math.Min(delay * 2, _options.MaxRetrySeconds);
            }
        }

        // Where to connect: what was written down, or what a Nova said it is,
        // for the control service and for the port it reports its status on.
        private bool Resolve(out string host, out int port, out int statusPort, out string why)
        {
            why = string.Empty;
            // Set before anything else so a written address still has a status port.
            statusPort = _options.StatusPort > 0 ? _options.StatusPort : DefaultStatusPort;

            // A written address skips discovery altogether.
            if (_options.TryHostPort(out host, out port))
                return true;

            var found = _discover(_options.DiscoveryMs) ?? Array.Empty<NovaFound>();
            var nova = Choose(found, _options.Serial, out why);
            if (nova == null) return false;

            host = nova.Address;
            port = nova.Port;
            // A Nova that reported no status port gets the usual one.
            statusPort = _options.StatusPort > 0 ? _options.StatusPort : nova.StatusPort;
            Serial = nova.Serial;
            GolfLog.Info(LogCategory, "Found " + nova.Name + " at " + host + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
            return true;
        }

        /// <summary>
        /// Which Nova to use from what answered, and what to say when there is no
        /// single answer. A named Nova and only one Nova found both resolve; any
        /// other combination is a Nova the player hasn't chosen between.
        /// </summary>
        public static NovaFound Choose(IReadOnlyList<NovaFound> found, string serial, out string why)
        {
            why = string.Empty;
            int count = found?.Count ?? 0;

            if (!string.IsNullOrWhiteSpace(serial))
            {
                for (int i = 0; i < count; i++)
                    if (found[i].IsSerial(serial)) return found[i];

                why = "Your Nova, " + serial.Trim() + ", didn't answer. Check it's on and on this network, " +
                      "or press FIND NOVA to choose another.";
                return null;
            }

            if (count == 1) return found[0];
            why = count == 0
                ? "No Nova answered on this network. Press FIND NOVA, or type its address under NOVA ADDRESS."
                : count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Novas answered on this network. Press FIND NOVA and choose yours.";
            return null;
        }

        /// <returns>true to carry on reconnecting.</returns>
        private bool Connect(string host, int port, int statusPort)
        {
            string where = host + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            using (var client = new TcpClient())
            {
                lock (_gate)
                {
                    // A Dispose that got in first leaves no client for it to close, so the attempt
                    // stops here.
                    if (!_running) return false;
                    _client = client;
                }

                try
                {
                    var attempt = client.BeginConnect(host, port, null, null);
                    // A connect that hasn't finished within the timeout is given up; the using
                    // block closes the client.
                    if (!attempt.AsyncWaitHandle.WaitOne(_options.ConnectTimeoutMs) || !client.Connected)
                    {
                        SetState(DirectLinkState.Searching, "The Nova at " + where + " didn't answer. Check it's on and on this network.");
                        return false;
                    }
                    client.EndConnect(attempt);
                    // Keep-alive probes on the connection.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is ArgumentException)
                {
                    SetState(DirectLinkState.Searching, "The Nova at " + where + " couldn't be reached: " + e.Message);
                    return false;
                }

                Where = where;
                _deviceName = _deviceName ?? DefaultName;
                // Shot numbers start again on each connection, so no gap is counted across a
                // reconnect.
                _lastShotNumber = 0;
                _wentQuiet = false;
                _heartbeat = false;
                int connection = Interlocked.Increment(ref _connection);
                GolfLog.Info(LogCategory, "Connected to the Nova at " + where + ".");
                SetState(DirectLinkState.Ready, ConnectedSentence());

                var watcher = new Thread(() => Watch(connection, host, statusPort, client)) { IsBackground = true, Name = "Nova status" };
                watcher.Start();
                Read(client.GetStream());
                // Ends the watcher's own loop rather than leaving it for the
                // next connection, which has a watcher of its own.
                Interlocked.Increment(ref _connection);
                watcher.Join(1500);

                _heartbeat = false;
                if (_running)
                {
                    if (_wentQuiet)
                    {
                        GolfLog.Warn(LogCategory, "The Nova at " + where + " stopped answering. Looking for it again.");
                        SetState(DirectLinkState.Searching, "The Nova stopped answering. Check it's on and on this network. Looking for it again.");
                    }
                    else
                    {
                        GolfLog.Warn(LogCategory, "The Nova at " + where + " closed the connection. Connecting again.");
                        SetState(DirectLinkState.Searching, "The Nova's connection dropped. Connecting again.");
                    }
                }

                // Cleared under the lock so Dispose never closes a client already gone.
                lock (_gate) { _client = null; }
                return true;
            }
        }

        /// <summary>
        /// Ask the status service, every few seconds, what the Nova says about
        /// itself, for as long as this is its connection.
        ///
        /// <para>
        /// A connection that has carried nothing for the silence limit, once the
        /// Nova was heard, is let go, and the loop outside it finds the Nova again.
        /// </para>
        /// </summary>
        private void Watch(int connection, string host, int statusPort, TcpClient client)
        {
            bool connectedService = false;
            while (Current(connection))
            {
                if (NovaStatusFeed.Run(host, statusPort, _options.ConnectTimeoutMs,
                        () => Current(connection) && !Silent(),
                        Heard) && !connectedService)
                {
                    connectedService = true;
                    GolfLog.Info(LogCategory, "The Nova's status feed answered on port " +
                        statusPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                }

                if (Current(connection) && Silent())
                {
                    // Set before closing so the link thread, when its read fails, reports a
                    // silence rather than a drop.
                    _wentQuiet = true;
                    try { client.Close(); } catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
                    return;
                }

                // About three seconds between asks, broken off as soon as the link goes quiet.
                for (int i = 0; i < 6 && Current(connection); i++)
                {
                    if (Silent()) break;
                    Thread.Sleep(500);
                }
            }
        }

        // Whether this is still the running connection.
        private bool Current(int connection)
            => _running && Volatile.Read(ref _connection) == connection;

        /// <summary>
        /// Whether the link has stopped being heard: only once there was something
        /// to hear, and only for longer than the silence limit.
        /// </summary>
        private bool Silent()
        {
            // Until the status service first answers, no length of quiet counts as silence.
            if (!_heartbeat) return false;
            long ticks = Interlocked.Read(ref _lastHeardTicks);
            return (DateTime.UtcNow.Ticks - ticks) / (double)TimeSpan.TicksPerSecond > _options.SilenceSeconds;
        }

        private void Heard(NovaStatus status)
        {
            // Any call counts as being heard, even one carrying no status.
            Interlocked.Exchange(ref _lastHeardTicks, DateTime.UtcNow.Ticks);
            if (status == null) return;

            // Only a real status marks the heartbeat, so silence can be judged from here on.
            _heartbeat = true;

            if (!string.IsNullOrEmpty(status.Firmware) && status.Firmware != _firmware)
            {
                _firmware = status.Firmware;
                GolfLog.Info(LogCategory, "The Nova's firmware is " + _firmware + ".");
                if (_state == DirectLinkState.Ready) SetState(DirectLinkState.Ready, ConnectedSentence());
            }
        }

        private string ConnectedSentence()
        {
            string firmware = _firmware;
            return "Connected to the Nova at " + Where + "." +
                   (string.IsNullOrEmpty(firmware) ? string.Empty : " Its firmware is " + firmware + ".");
        }

        private void Read(NetworkStream stream)
        {
            var buffer = new byte[8192];
            var chars = new char[8192];
            var decoder = Encoding.UTF8.GetDecoder();
            var framer = new JsonObjectFramer(65536, false);
            var messages = new List<string>(4);

            // Counted from the first shot message on this connection.
            int shots = 0;
            try
            {
                while (_running)
                {
                    // A read of zero is the Nova closing its side.
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0) return;

                    // The decoder keeps a character split across two reads until the rest arrives.
                    int decoded = decoder.GetChars(buffer, 0, read, chars, 0);
                    messages.Clear();
                    // Only complete JSON objects come out; a partial one waits for more bytes.
                    framer.Append(chars, 0, decoded, messages);
                    foreach (var json in messages) Handle(json, ref shots);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
        }

        private void Handle(string json, ref int shots)
        {
            // Every complete message counts as being heard, shot or not.
            Interlocked.Exchange(ref _lastHeardTicks, DateTime.UtcNow.Ticks);

            try { MessageReceived?.Invoke(json); }
            catch (Exception e) { GolfLog.Debug(LogCategory, "A message listener failed: " + e.Message); }

            var parsed = OpenConnectParser.Parse(json, default(DistanceUnit));
            if (!string.IsNullOrWhiteSpace(parsed.DeviceId) && parsed.DeviceId != _deviceName)
            {
                _deviceName = parsed.DeviceId.Trim();
                StateChanged?.Invoke();
            }

            if (parsed.Kind == OpenConnectMessageKind.Invalid)
            {
                GolfLog.Warn(LogCategory, "Passed over a message from the Nova: " + parsed.Error);
                return;
            }
            if (parsed.Kind != OpenConnectMessageKind.Shot || parsed.Shot == null) return;

            shots++;
            CountMissed(parsed.Shot.ShotNumber);
            GolfLog.Info(LogCategory, "Shot #" + shots.ToString(System.Globalization.CultureInfo.InvariantCulture) + " from the Nova: " + parsed.Shot);
            ShotMeasured?.Invoke(parsed.Shot);
        }

        private void CountMissed(int number)
        {
            int previous = _lastShotNumber;
            // A shot with no number leaves the last known number untouched.
            if (number <= 0) return;
            _lastShotNumber = number;
            int missed = number - previous - 1;
            // Nothing counts as missed on the first numbered shot, when numbers go backwards or
            // repeat, or when the gap is over the limit. From shot 5 to shot 8, two shots are
            // counted.
            if (previous <= 0 || missed <= 0 || missed > MostMissed) return;
            Interlocked.Add(ref _missed, missed);
            GolfLog.Warn(LogCategory, "The Nova's shot #" + number.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " came after #" + previous.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " +
                missed.ToString(System.Globalization.CultureInfo.InvariantCulture) + (missed == 1 ? " shot" : " shots") + " never arrived.");
        }

        private bool Sleep(double seconds)
        {
            // A Set left from earlier is cleared first; only a Dispose during this wait ends it
            // early.
            _wake.Reset();
            return !_wake.WaitOne(TimeSpan.FromSeconds(seconds)) && _running;
        }

        private void SetState(DirectLinkState state, string detail)
        {
            // The change is judged before the new values are stored; an unchanged state and detail
            // raise no event.
            bool changed = state != _state || detail != _detail;
            _state = state;
            _detail = detail ?? string.Empty;
            if (!changed) return;
            try { StateChanged?.Invoke(); }
            catch (Exception e) { GolfLog.Debug(LogCategory, "A state listener failed: " + e.Message); }
        }
    }
}
