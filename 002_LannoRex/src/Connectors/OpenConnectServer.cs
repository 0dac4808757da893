using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LannoRex.Core;

namespace LannoRex.Connectors
{
    /// <summary>
    /// Listens for launch monitor software speaking GSPro Open Connect v1 and
    /// hands its shots to the simulator. Monitors bundled with this app join the
    /// same list directly instead of over a socket. While the putter is in hand
    /// and a putting program is connected, that program plays the putts.
    /// </summary>
    public sealed class OpenConnectServer : IShotSource, IDisposable
    {
        private const string LogCategory = "OpenConnect";

        // Duplicate suppression: the spec tells clients to re-send a shot that was
        // not acknowledged, and a re-send carries a NEW ShotNumber, so numbers alone
        // cannot catch it. The same physical shot always produces the same launch
        // values; a re-send arrives within this window.
        private const double DuplicateWindowSeconds = 5.0;
        /// <summary>
        /// How many programs may be connected at once.
        /// </summary>
        public const int MaxConnections = 4;

        // Past either bound a shot cannot have been a putt.
        private const double PuttMaxLaunchRad = 0.10471975511965977;
        private const double PuttMaxSpinRadPerSec = 104.71975511965977;

        private readonly string _host;
        private readonly int _requestedPort;
        private readonly bool _listen;
        private readonly DistanceUnit _defaultUnits;
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _running;
        private string _listenError;
        private BallLaunch _lastLaunch;
        private DateTime _lastLaunchUtc = DateTime.MinValue;
        private long _messageCount;
        private long _shotCount;

        // The player in hand, as the simulator last asked for it.
        private string _handed = "RH";
        private string _club = "DR";
        // The last club that was NOT the putter. Told to the monitors the game
        // talks to itself while the putter is in hand and a putting program is
        // there to play it.
        private string _lastFullClub = "DR";
        // What those monitors were last told, so a change can be noticed.
        private bool _localsToldPuttsElsewhere;
        // Distance to the target, in the default units; sent with the player info.
        private double? _distanceToTarget;

        /// <summary>
        /// The device that was most recently adopted as the one shooting.
        /// </summary>
        private volatile string _lastDeviceId;

        /// <summary>
        /// Written by the socket threads and drained by Poll on the application thread.
        /// </summary>
        private readonly ConcurrentQueue<ServerEvent> _events = new ConcurrentQueue<ServerEvent>();
        /// <summary>
        /// Guards the connection list, the player fields, the duplicate state and the listen error.
        /// Events and socket writes happen outside it.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly List<ClientConnection> _connections = new List<ClientConnection>();

        public OpenConnectServer(string host = "127.0.0.1", int port = 921,
                                 DistanceUnit defaultUnits = default(DistanceUnit), bool listen = true)
        {
            // An empty host binds to loopback, so by default nothing outside this PC can connect.
            _host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
            _requestedPort = port;
            _defaultUnits = defaultUnits;
            _listen = listen;
            // Until Start binds, Port reports the requested value.
            Port = port;
        }

        public string Name => "Open Connect";

        /// <summary>
        /// The device that was most recently adopted as the one shooting.
        /// </summary>
        public string LastDeviceId => _lastDeviceId;

        /// <summary>
        /// How many programs are connected this instant.
        /// </summary>
        public int ConnectionCount
        {
            get { lock (_stateLock) return _connections.Count; }
        }

        public event Action<Shot> ShotReceived;

        /// <summary>
        /// Fires for anything that arrives, shot or not — the fields a launch
        /// monitor sends beside its shots, which ShotReceived does not carry.
        /// </summary>
        public event Action<OpenConnectTraffic> Traffic;

        /// <summary>
        /// Fires whenever the displayed status changes.
        /// </summary>
        public event Action<OpenConnectStatus> StatusChanged;

        public OpenConnectStatus Status { get; private set; }

        public NextShotBy NextShot { get; private set; }

        // Snapshot alongside Status and NextShot so the display can say what it
        // is waiting on instead of just that it is waiting.
        public string StatusDetail { get; private set; } = string.Empty;
        public string NextShotName { get; private set; } = string.Empty;

        /// <summary>The name of the program that plays the putts, or null.</summary>
        public string PuttingProgram
        {
            get { lock (_stateLock) return PuttingProgramLocked()?.Name; }
        }

        /// <summary>The club the simulator last asked for.</summary>
        public string Club
        {
            get { lock (_stateLock) return _club; }
        }

        /// <summary>Whether the club the simulator is on now is the putter.</summary>
        public bool PutterInHand
        {
            get { return IsPutter(Club); }
        }

        private static bool IsPutter(string club) =>
            string.Equals(club, "PT", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A connected program that plays the putts: only while a monitor the game
        /// talks to itself is there, and only one that has never sent a full swing.
        /// </summary>
        private ClientConnection PuttingProgramLocked()
        {
            // A putting program only matters while a bundled monitor exists to hand the full
            // swings to. Without one, every connection plays every shot.
            bool anyLocalMonitor = _connections.Exists(
                each => each.Local != null);
            if (!anyLocalMonitor)
            {
                return null;
            }
            // Only an outside program qualifies, and only one that has never sent a launch past
            // the putt bounds. One full swing disqualifies a program for as long as that
            // connection lasts.
            return _connections.Find(each => each.Local == null && !each.SentFullSwing);
        }

        /// <summary>
        /// What the monitors the game talks to itself are told. Returns the
        /// full-swing club while the putter is in hand and a putting program is
        /// there to play it.
        /// </summary>
        private void ClubForLocals(out string club, out double? distance)
        {
            bool putsElsewhere = IsPutter(_club) && PuttingProgramLocked() != null;
            // Remembering what the locals were told lets RefreshPutts skip notifying them when
            // nothing about the putts has changed.
            _localsToldPuttsElsewhere = putsElsewhere;
            club = putsElsewhere ? _lastFullClub : _club;
            // While putts go elsewhere the distance is withheld. A bundled monitor then sees a
            // full-swing club with no putting distance.
            distance = putsElsewhere ? (double?)null : DistanceMeters(_distanceToTarget);
        }

        /// <summary>
        /// Tells the monitors the game talks to itself when who plays the putts
        /// has changed. Run whenever a connection or the putter changes.
        /// </summary>
        private void RefreshPutts()
        {
            ClientConnection program;
            bool putsElsewhere;
            lock (_stateLock)
            {
                program = PuttingProgramLocked();
                putsElsewhere = IsPutter(_club) && program != null;
                // This is compared under the lock, but ClubForLocals updates the flag later inside
                // NotifyLocals. Two racing calls can therefore both notify, which repeats the same
                // information.
                if (putsElsewhere == _localsToldPuttsElsewhere)
                {
                    return;
                }
            }
            GolfLog.Info(LogCategory, putsElsewhere
                ? program.Name + " has the putts: the monitor the game talks to itself stays in its full-swing mode."
                : "No putting program has the putts now: the monitor the game talks to itself is told the putter again.");
            NotifyLocals();
        }

        /// <summary>
        /// Whether this connection is still in the list.
        /// </summary>
        private bool IsListed(ClientConnection connection)
        {
            lock (_stateLock)
                return _connections.Contains(connection);
        }

        private void SetLocalReady(ClientConnection connection, bool ready, bool ballDetected)
        {
            bool changed;
            lock (_stateLock)
            {
                // Ignored once the connection is delisted, so a removed monitor cannot bring back
                // a stale status.
                changed = _connections.Contains(connection)
                    && (connection.MonitorReady != ready || connection.BallDetected != ballDetected);
                if (changed)
                {
                    connection.MonitorReady = ready;
                    connection.BallDetected = ballDetected;
                }
            }
            if (changed)
            {
                PublishLinkStatus();
            }
        }

        /// <summary>
        /// Submits a shot on behalf of a bundled monitor. Returns whether it was
        /// accepted: the same decision the socket path makes.
        /// </summary>
        private bool SubmitLocal(ClientConnection connection, Shot shot)
        {
            if (shot == null)
            {
                return false;
            }
            Interlocked.Increment(ref _messageCount);

            ClientConnection puttingProgram;
            lock (_stateLock)
            {
                if (!_connections.Contains(connection))
                {
                    return false;
                }
                // With the putter in hand and a putting program present, a bundled monitor's shot
                // is withheld. It also does not count as a full swing, so stray readings cannot
                // take the putts away from that program.
                puttingProgram = IsPutter(_club) ? PuttingProgramLocked() : null;
                if (puttingProgram == null && IsFullSwing(shot.Ball))
                {
                    connection.SentFullSwing = true;
                }
                NoteDevice(connection);
            }
            Observe(new OpenConnectTraffic(connection.Name, null, shot, puttingProgram == null));

            if (puttingProgram != null)
            {
                GolfLog.Info(LogCategory, "Shot #" + shot.ShotNumber + " from " + connection.Name
                    + " was not played: the putter is in hand, and " + puttingProgram.Name + " has the putts.");
                // This still returns true, so the monitor treats the shot as handled and does not
                // resend it.
                return true;
            }
            if (IsDuplicate(shot))
            {
                GolfLog.Info(LogCategory, "Ignored a repeat of shot #" + shot.ShotNumber + " from " + connection.Name + ".");
                return false;
            }

            Interlocked.Increment(ref _shotCount);
            _events.Enqueue(new ServerEvent { Shot = shot });
            return true;
        }

        private void RemoveLocal(ClientConnection connection)
        {
            bool wasListed;
            lock (_stateLock)
            {
                wasListed = _connections.Remove(connection);
            }
            // Marked even when the connection was already delisted, so its Submit calls return
            // false from then on.
            connection.Local?.MarkRemoved();
            if (!wasListed)
            {
                return;
            }
            GolfLog.Info(LogCategory, connection.Name + " is no longer connected."
                + (ConnectionCount == 0 ? " Waiting for it to come back." : string.Empty));
            PublishLinkStatus();
        }

        /// <summary>
        /// Tells every monitor the game talks to itself the player in hand.
        /// </summary>
        private void NotifyLocals()
        {
            var locals = new List<LocalMonitor>();
            string handed, club;
            double? distance;
            lock (_stateLock)
            {
                foreach (ClientConnection connection in _connections)
                {
                    if (connection.Local != null)
                    {
                        // The monitors are collected under the lock and notified after it is
                        // released. A handler that calls back into the server therefore cannot
                        // deadlock.
                        locals.Add(connection.Local);
                    }
                }
                handed = _handed;
                ClubForLocals(out club, out distance);
            }
            foreach (LocalMonitor local in locals)
            {
                local.NotifyPlayer(handed, club, distance);
            }
        }

        /// <summary>
        /// The running total of every valid message received, shots and
        /// heartbeats alike.
        /// </summary>
        public long MessageCount => Interlocked.Read(ref _messageCount);

        /// <summary>The running total of valid shots received.</summary>
        public long ShotCount => Interlocked.Read(ref _shotCount);

        public int Port { get; private set; }

        public string Host => _host;

        public bool IsRunning => _running;

        /// <summary>Whether this program listens for the launch monitor at all.</summary>
        public bool Listens => _listen;

        /// <summary>Logs every raw message received.</summary>
        public bool LogRawMessages { get; set; }

        public bool Start()
        {
            if (_running)
            {
                return true;
            }
            if (!_listen)
            {
                // Only monitors the game talks to itself: nothing crosses the
                // network, so there is no port to open.
                _running = true;
                GolfLog.Info(LogCategory, "Open Connect is off: no port is opened, only a launch monitor the game talks to itself is served.");
                PublishLinkStatus();
                return true;
            }

            try
            {
                var listener = new TcpListener(ResolveAddress(_host), _requestedPort);
                listener.Start();
                _listener = listener;
                // Reads back the bound port, so a requested port of 0 reports the one the OS
                // assigned.
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                _running = true;
            }
            catch (Exception ex) when (ex is SocketException || ex is ArgumentException
                || ex is FormatException || ex is InvalidOperationException)
            {
                _listener = null;
                var socket = ex as SocketException;
                string message = socket != null
                    ? ListenRefusal(socket.SocketErrorCode, _requestedPort,
                        RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    : null;
                message = message ?? ex.Message;
                GolfLog.Warn(LogCategory, "Cannot listen on " + _host + ":" + _requestedPort + ": " + message);
                lock (_stateLock)
                {
                    _listenError = message;
                }
                PublishLinkStatus();
                return false;
            }
            lock (_stateLock)
            {
                _listenError = null;
            }

            // The loop gets its own reference, because Stop sets _listener to null while the loop
            // may still be using it.
            var acceptOn = _listener;
            _acceptThread = new Thread(() => AcceptLoop(acceptOn)) { IsBackground = true, Name = "OpenConnect accept" };
            _acceptThread.Start();
            GolfLog.Info(LogCategory, "Listening on " + _host + ":" + Port + " for a GSPro Open Connect v1 client.");
            PublishLinkStatus();
            return true;
        }

        /// <summary>
        /// A readable reason why a port could not be opened, or null when there
        /// is none better than the exception's own message.
        /// </summary>
        public static string ListenRefusal(SocketError error, int port, bool linux)
        {
            string p = port.ToString(CultureInfo.InvariantCulture);
            // Ports below 1024 are privileged on Linux, so AccessDenied there points to
            // permissions rather than a conflict.
            if (linux && error == SocketError.AccessDenied && port < 1024)
            {
                return "Linux lets only administrators use port " + p
                    + ". Set PORT under LAUNCH MONITOR in SETTINGS to 1024 or higher, and the same in your connector"
                    + ", or open port " + p + " to every program as the Open Connect guide shows.";
            }
            // Otherwise a refusal usually means another program already has the port.
            if (error == SocketError.AddressAlreadyInUse || error == SocketError.AccessDenied)
            {
                return "Port " + p + " is already in use. Is GSPro or another simulator running?";
            }
            return null;
        }

        public void Stop()
        {
            // Already fully stopped: repeated Stop or Dispose calls do nothing, and Stopped is not
            // published again.
            if (!_running && _listener == null && ConnectionCount == 0)
            {
                return;
            }

            _running = false;
            // Closing the listener alone does not unblock AcceptTcpClient
            // on every platform; closing each client below covers the rest.
            try { _listener?.Stop(); } catch (SocketException) { }
            _listener = null;
            // Take the collection out under the same lock the accept and close
            // paths use so none of them reads a list Clear() is changing.
            ClientConnection[] connections;
            lock (_stateLock)
            {
                connections = _connections.ToArray();
                _connections.Clear();
            }
            foreach (var connection in connections)
            {
                connection.Local?.MarkRemoved();
                Close(connection, abort: true);
            }

            Thread thread = _acceptThread;
            _acceptThread = null;
            // The thread does not join itself, which would deadlock if Stop ran on the accept
            // thread. The 2000 ms bound keeps shutdown from hanging when the accept call does not
            // return.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }

            Publish(OpenConnectStatus.Stopped, string.Empty);
            GolfLog.Info(LogCategory, "Stopped.");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Delivers queued results on the caller's thread — shots to
        /// <see cref="ShotReceived"/>, status to <see cref="StatusChanged"/>.
        /// Call from the application thread.
        /// </summary>
        public void Poll()
        {
            while (_events.TryDequeue(out ServerEvent ev))
            {
                if (ev.Shot != null)
                {
                    // Handlers run on the polling thread, not the socket threads that queued the
                    // events.
                    ShotReceived?.Invoke(ev.Shot);
                }
                else
                {
                    // Status is always overwritten, but StatusChanged fires only when some
                    // displayed field differs. Repeated identical publishes therefore stay silent.
                    bool changed = ev.Status != Status || ev.Detail != StatusDetail
                        || ev.NextShot != NextShot || (ev.NextShotName ?? string.Empty) != NextShotName;
                    Status = ev.Status;
                    StatusDetail = ev.Detail ?? string.Empty;
                    NextShot = ev.NextShot;
                    NextShotName = ev.NextShotName ?? string.Empty;
                    if (changed)
                    {
                        StatusChanged?.Invoke(Status);
                    }
                }
            }
        }

        /// <summary>
        /// Records the player in hand from the simulator and, when anything
        /// changed, tells every connected launch monitor.
        /// </summary>
        public void SetPlayer(string handed, string club, double? distanceToTarget = null)
        {
            bool putterChanged;
            lock (_stateLock)
            {
                // A null or empty handed or club keeps the current value, so callers can update
                // one part alone.
                string nextHanded = string.IsNullOrEmpty(handed) ? _handed : handed;
                string nextClub = string.IsNullOrEmpty(club) ? _club : club;
                // The distance has no keep-current rule: passing null clears it, and that counts
                // as a change if a distance was set.
                bool unchanged = nextHanded == _handed && nextClub == _club
                    && Nullable.Equals(distanceToTarget, _distanceToTarget);
                // This is computed before the fields change, so it compares the old club with the
                // new one.
                putterChanged = IsPutter(nextClub) != IsPutter(_club);
                _handed = nextHanded;
                _club = nextClub;
                // The putter never becomes the remembered full-swing club. The default is "DR"
                // until another club arrives.
                if (!IsPutter(nextClub))
                {
                    _lastFullClub = nextClub;
                }
                _distanceToTarget = distanceToTarget;
                if (unchanged)
                {
                    return;
                }
            }
            // Sent outside the lock, because socket writes can block.
            SendToAll(PlayerInfoJson());
            // A bundled monitor is not on a socket, so it has to be told directly.
            NotifyLocals();
            if (putterChanged)
            {
                // Which program plays the putts may have just changed.
                PublishLinkStatus();
            }
        }

        /// <summary>Records the player's handedness and tells the connected
        /// launch monitors right away.</summary>
        public void SetHanded(string handed)
        {
            lock (_stateLock)
            {
                if (string.IsNullOrEmpty(handed) || handed == _handed)
                {
                    return;
                }
                _handed = handed;
            }
            SendToAll(PlayerInfoJson());
            NotifyLocals();
        }

        /// <summary>
        /// Connects a monitor the game talks to itself. It sits in the same list
        /// an outside launch monitor does — so it counts towards MaxConnections —
        /// except that its traffic is a method call and nothing is sent to it.
        /// </summary>
        public LocalMonitor AddLocalMonitor(string deviceId, Action<string, string, double?> playerChanged = null)
        {
            var connection = new ClientConnection
            {
                Endpoint = "this PC",
                DeviceId = string.IsNullOrWhiteSpace(deviceId) ? "Launch monitor" : deviceId.Trim(),
            };
            var local = new LocalMonitor(this, connection);
            connection.Local = local;
            if (playerChanged != null)
            {
                local.PlayerChanged += playerChanged;
            }

            var superseded = new List<ClientConnection>();
            string handed, putterClub;
            double? putterDistance;
            lock (_stateLock)
            {
                // One connection per device: one already here under the same
                // name is taken over.
                foreach (ClientConnection old in _connections)
                {
                    // Duplicates are matched by exact, case-sensitive DeviceId after trimming.
                    if (old.DeviceId == connection.DeviceId)
                    {
                        superseded.Add(old);
                    }
                }
                foreach (ClientConnection old in superseded)
                {
                    _connections.Remove(old);
                }

                _connections.Add(connection);
                if (_connections.Count > MaxConnections)
                {
                    // A bundled monitor always gets in. It evicts a silent socket connection if
                    // one exists, otherwise the first in the list, which may be a connection that
                    // has been sending.
                    ClientConnection oldest = _connections.Find(
                        each => each.Local == null && !each.HasSpoken) ?? _connections[0];
                    superseded.Add(oldest);
                    _connections.Remove(oldest);
                }
                NoteDevice(connection);
            }
            foreach (ClientConnection old in superseded)
            {
                old.Local?.MarkRemoved();
                Close(old, abort: true);
            }
            GolfLog.Info(LogCategory, connection.DeviceId + " is connected to the game directly.");
            PublishLinkStatus();

            // SetPlayer only sends when something changes, so catch this monitor
            // up now with the player in hand.
            lock (_stateLock)
            {
                handed = _handed;
                ClubForLocals(out putterClub, out putterDistance);
            }
            // Sent outside the lock. The monitor may already have been told by a concurrent
            // SetPlayer, and a repeat is harmless.
            local.NotifyPlayer(handed, putterClub, putterDistance);
            return local;
        }

        /// <summary>
        /// The distance in meters, converted from the default units.
        /// </summary>
        private double? DistanceMeters(double? distance)
        {
            return distance.HasValue ? UnitConversion.ToMeters(_defaultUnits, distance.Value) : (double?)null;
        }

        // ------------------------------------------------------------------
        // Networking — one thread accepts, one thread per client reads
        // ------------------------------------------------------------------

        private void AcceptLoop(TcpListener listener)
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    if (_running)
                    {
                        GolfLog.Warn(LogCategory, "Accept failed: " + ex.Message);
                    }
                    break;
                }

                var connection = new ClientConnection { Client = client };
                try
                {
                    client.NoDelay = true;
                    // Keep-alive lets a connection from a program that went away
                    // without closing it be noticed and dropped.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    connection.Stream = client.GetStream();
                    connection.Endpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    Close(connection, abort: false);
                    continue;
                }

                ClientConnection superseded = null;
                bool rejected = false;
                int count;
                lock (_stateLock)
                {
                    if (_connections.Count >= MaxConnections)
                    {
                        // Past the limit only a connection that has never sent
                        // anything may make room for a new one.
                        superseded = _connections.Find(
                            each => each.Local == null && !each.HasSpoken);
                        if (superseded != null)
                        {
                            _connections.Remove(superseded);
                        }
                        else
                        {
                            rejected = true;
                        }
                    }
                    if (!rejected)
                    {
                        _connections.Add(connection);
                    }
                    count = _connections.Count;
                }

                if (rejected)
                {
                    GolfLog.Warn(LogCategory, "Turned away a connection from " + connection.Endpoint
                        + ": " + MaxConnections + " programs are already connected and sending.");
                    Close(connection, abort: true);
                    continue;
                }

                GolfLog.Info(LogCategory, "Launch monitor software connected from " + connection.Endpoint
                    + " (" + count + " connected).");
                if (superseded != null)
                {
                    GolfLog.Info(LogCategory, "More than " + MaxConnections + " connections: dropped the oldest that had sent nothing, "
                        + superseded.Name + ".");
                    superseded.Local?.MarkRemoved();
                    Close(superseded, abort: true);
                }
                PublishLinkStatus();
                // A new outside connection may become the putting program, since it has sent no
                // full swing yet.
                RefreshPutts();

                var handlerThread = new Thread(() => ClientLoop(connection))
                {
                    IsBackground = true,
                    Name = "OpenConnect client",
                };
                handlerThread.Start();
            }
        }

        private void ClientLoop(ClientConnection connection)
        {
            var buffer = new byte[8192];
            var decodeBuffer = new char[8192];
            Decoder decoder = Encoding.UTF8.GetDecoder();
            var framer = new JsonObjectFramer(65536, true);
            var messages = new List<string>(4);
            int overflowsReported = 0;

            // Greet the new connection with the player in hand.
            Send(connection, PlayerInfoJson());

            try
            {
                while (_running)
                {
                    int read = connection.Stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        break;
                    }

                    // The Decoder keeps partial UTF-8 sequences between reads, so a multi-byte
                    // character split across two reads still decodes correctly. At most 8192 bytes
                    // decode to at most 8192 chars, which fits decodeBuffer.
                    int chars = decoder.GetChars(buffer, 0, read, decodeBuffer, 0);
                    messages.Clear();
                    framer.Append(decodeBuffer, 0, chars, messages);

                    // Ends the read loop; the cleanup below still removes and closes the
                    // connection.
                    if (framer.IsForeign)
                    {
                        GolfLog.Warn(LogCategory, "Closed a connection from " + connection.Endpoint
                            + " that did not start with a JSON object (a web page or another kind of program).");
                        break;
                    }
                    // The framer counts oversize discards cumulatively. One failure reply goes out
                    // for each new increase seen in a read.
                    if (framer.OverflowCount != overflowsReported)
                    {
                        overflowsReported = framer.OverflowCount;
                        GolfLog.Warn(LogCategory, "Discarded an oversized message from " + connection.Endpoint + ".");
                        Send(connection, OpenConnectResponses.Failure("Message too large", OpenConnectResponses.CodeFailure));
                    }

                    foreach (string json in messages)
                    {
                        HandleMessage(connection, json);
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // Disconnect — remote closed, reset, or a shutdown unblocked us.
            }
            catch (Exception ex)
            {
                GolfLog.Error(LogCategory, "Unexpected error on the client thread", ex);
            }

            bool wasListed;
            lock (_stateLock)
            {
                // Stop or a supersede may already have removed this connection. In that case
                // wasListed is false and nothing is logged or republished.
                wasListed = _connections.Remove(connection);
            }
            Close(connection, abort: false);
            // During Stop, disconnect noise is suppressed and the status is left to the Stopped
            // event.
            if (wasListed && _running)
            {
                GolfLog.Info(LogCategory, "Launch monitor software disconnected (" + connection.Name + ")."
                    + (ConnectionCount == 0 ? " Waiting for it to reconnect." : string.Empty));
                PublishLinkStatus();
                // The putting program may be what was just let go.
                RefreshPutts();
            }
        }

        private void HandleMessage(ClientConnection connection, string json)
        {
            Interlocked.Increment(ref _messageCount);
            if (LogRawMessages)
            {
                GolfLog.Info(LogCategory, "RAW " + json);
            }

            OpenConnectMessage message = OpenConnectParser.Parse(json, _defaultUnits);

            Observe(new OpenConnectTraffic(message.DeviceId ?? connection.Name, json,
                message.Kind == OpenConnectMessageKind.Shot ? message.Shot : null,
                message.Kind == OpenConnectMessageKind.Shot));

            foreach (string note in message.Warnings)
            {
                GolfLog.Debug(LogCategory, "Tolerated: " + note);
            }

            if (message.Kind == OpenConnectMessageKind.Invalid)
            {
                GolfLog.Warn(LogCategory, "Rejected message: " + message.Error);
                Send(connection, OpenConnectResponses.Failure(message.Error, OpenConnectResponses.CodeFailure));
                return;
            }

            // Acknowledge at the wire level; the client reads this to decide
            // whether to resend.
            Send(connection, OpenConnectResponses.Success("Shot received successfully"));

            bool listedChanged = false;
            var superseded = new List<ClientConnection>();
            lock (_stateLock)
            {
                // Marked before any limit check, so from now on this connection can no longer be
                // evicted to make room for a newcomer.
                connection.HasSpoken = true;
                if (message.LaunchMonitorIsReady.HasValue
                    && message.LaunchMonitorIsReady.Value != connection.MonitorReady)
                {
                    connection.MonitorReady = message.LaunchMonitorIsReady.Value;
                    listedChanged = true;
                }
                if (message.LaunchMonitorBallDetected.HasValue
                    && message.LaunchMonitorBallDetected.Value != connection.BallDetected)
                {
                    connection.BallDetected = message.LaunchMonitorBallDetected.Value;
                    listedChanged = true;
                }
                if (!string.IsNullOrEmpty(message.DeviceId) && message.DeviceId != connection.DeviceId)
                {
                    connection.DeviceId = message.DeviceId;
                    listedChanged = true;
                    // The same launch monitor coming back is not a second one:
                    // the connection it left behind is closed.
                    foreach (ClientConnection old in _connections)
                    {
                        // ReferenceEquals keeps the connection from superseding itself, since its
                        // DeviceId was just set to the same value.
                        if (!ReferenceEquals(old, connection) && old.DeviceId == message.DeviceId)
                        {
                            superseded.Add(old);
                        }
                    }
                    foreach (ClientConnection old in superseded)
                    {
                        _connections.Remove(old);
                        // The fresh connection inherits the full-swing mark from the one it
                        // replaces. That way a reconnecting full-swing monitor cannot claim the
                        // putts.
                        connection.SentFullSwing |= old.SentFullSwing;
                    }
                }
                if (message.Kind == OpenConnectMessageKind.Shot && message.Shot != null
                    && IsFullSwing(message.Shot.Ball) && !connection.SentFullSwing)
                {
                    connection.SentFullSwing = true;
                    listedChanged = true;
                }
                NoteDevice(connection);
            }

            foreach (ClientConnection old in superseded)
            {
                GolfLog.Info(LogCategory, old.Name + " connected again from " + connection.Endpoint
                    + ": its old connection (" + old.Endpoint + ") is closed.");
                old.Local?.MarkRemoved();
                Close(old, abort: true);
            }

            if (listedChanged)
            {
                PublishLinkStatus();
            }
            // Runs after every message, since a first full swing or a DeviceId takeover can change
            // who plays the putts.
            RefreshPutts();

            switch (message.Kind)
            {
                case OpenConnectMessageKind.Heartbeat:
                    GolfLog.Debug(LogCategory, "Heartbeat from " + (message.DeviceId ?? connection.Endpoint));
                    break;

                case OpenConnectMessageKind.Status:
                    GolfLog.Debug(LogCategory, "Status from " + (message.DeviceId ?? connection.Endpoint)
                        + ": ready=" + message.LaunchMonitorIsReady + ", ballDetected="
                        + message.LaunchMonitorBallDetected);
                    break;

                case OpenConnectMessageKind.Shot:
                    // A re-sent shot still updates readiness, DeviceId and SentFullSwing above;
                    // only queueing it again is skipped.
                    if (IsDuplicate(message.Shot))
                    {
                        GolfLog.Info(LogCategory, "Ignored re-sent shot #" + message.ShotNumber + ".");
                        break;
                    }
                    Interlocked.Increment(ref _shotCount);
                    _events.Enqueue(new ServerEvent { Shot = message.Shot });
                    break;
            }
        }

        private void Observe(OpenConnectTraffic traffic)
        {
            // A diagnostic listener must never reach the connection reader.
            try { Traffic?.Invoke(traffic); }
            catch (Exception ex) { GolfLog.Debug(LogCategory, "A traffic listener failed: " + ex.Message); }
        }

        /// <summary>
        /// Whether a shot is a full swing rather than a putt: past either bound
        /// it cannot have been struck with a putter.
        /// </summary>
        private static bool IsFullSwing(BallLaunch launch)
        {
            return launch.LaunchAngleRad > PuttMaxLaunchRad
                || launch.TotalSpinRadPerSec > PuttMaxSpinRadPerSec;
        }

        private void NoteDevice(ClientConnection connection)
        {
            if (string.IsNullOrEmpty(connection.DeviceId))
            {
                return;
            }
            bool anyoneElseShotLike = false;
            foreach (ClientConnection other in _connections)
            {
                // This also includes the connection itself. The check in the next condition covers
                // it explicitly anyway.
                anyoneElseShotLike |= other.SentFullSwing;
            }
            // A device counts as the one shooting if it has sent a full swing, or if no connection
            // has. A putt-only program therefore cannot take the title from a full-swing monitor.
            if (connection.SentFullSwing || !anyoneElseShotLike)
            {
                _lastDeviceId = connection.DeviceId;
            }
        }

        private bool IsDuplicate(Shot shot)
        {
            DateTime now = DateTime.UtcNow;
            BallLaunch launch = shot.Ball;

            lock (_stateLock)
            {
                // A re-send only counts as a duplicate when all five launch values match exactly
                // and it arrives within the window. Each call overwrites the remembered launch, so
                // a third identical shot 4 s after the second still matches, because the window
                // restarts at the last one seen.
                bool duplicate = (now - _lastLaunchUtc).TotalSeconds < DuplicateWindowSeconds
                    && launch.SpeedMps.Equals(_lastLaunch.SpeedMps)
                    && launch.LaunchAngleRad.Equals(_lastLaunch.LaunchAngleRad)
                    && launch.AzimuthRad.Equals(_lastLaunch.AzimuthRad)
                    && launch.TotalSpinRadPerSec.Equals(_lastLaunch.TotalSpinRadPerSec)
                    && launch.SpinAxisRad.Equals(_lastLaunch.SpinAxisRad);
                // Recorded even for a duplicate, so a run of repeats keeps sliding the window
                // forward.
                _lastLaunch = launch;
                _lastLaunchUtc = now;
                return duplicate;
            }
        }

        // ------------------------------------------------------------------
        // Sending
        // ------------------------------------------------------------------

        private string PlayerInfoJson()
        {
            lock (_stateLock)
            {
                return OpenConnectResponses.PlayerInfo(_handed, _club, _distanceToTarget);
            }
        }

        private void SendToAll(string json)
        {
            ClientConnection[] targets;
            lock (_stateLock)
            {
                targets = _connections.ToArray();
            }
            foreach (ClientConnection connection in targets)
            {
                Send(connection, json);
            }
        }

        private void Send(ClientConnection connection, string json)
        {
            // A bundled monitor has no stream; it hears about player changes through NotifyLocals
            // instead.
            if (connection.Local != null)
            {
                return;
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                // The per-connection lock keeps the greeting, replies and broadcasts from
                // interleaving their bytes on the same stream.
                lock (connection.WriteLock)
                {
                    connection.Stream.Write(bytes, 0, bytes.Length);
                    connection.Stream.Flush();
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException ||
                                       ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // The read loop will see the same condition and clean up.
            }
        }

        // ------------------------------------------------------------------
        // Events and cleanup
        // ------------------------------------------------------------------

        private void PublishLinkStatus()
        {
            OpenConnectStatus status = OpenConnectStatus.Listening;
            string detail;
            NextShotBy nextShot = NextShotBy.Any;
            string nextShotName = string.Empty;
            lock (_stateLock)
            {
                // A port that could not be opened is the status while nothing
                // is connected.
                if (_connections.Count == 0 && _listenError != null)
                {
                    Publish(OpenConnectStatus.Error, _listenError);
                    return;
                }
                ClientConnection putter = PuttingProgramLocked();
                bool playsPutts = IsPutter(_club);
                var names = new List<string>(_connections.Count);
                foreach (ClientConnection each in _connections)
                {
                    names.Add(each.Name);
                    // While a putting program is there, only the side that plays
                    // the next shot decides the status.
                    if (putter != null && !ReferenceEquals(each, putter) == playsPutts)
                    {
                        continue;
                    }
                    OpenConnectStatus eachStatus = each.MonitorReady
                        ? (each.BallDetected ? OpenConnectStatus.BallDetected : OpenConnectStatus.MonitorReady)
                        : OpenConnectStatus.Connected;
                    // Relies on the enum order: the best state among the counted connections wins,
                    // and the status never drops below Listening.
                    if (eachStatus > status) status = eachStatus;
                }
                detail = _connections.Count == 0
                    ? (_listen ? _host + ":" + Port
                        // Talking to itself, and nothing arriving: not a port to dial.
                        : string.Empty)
                    : string.Join(" + ", names);
                if (putter != null)
                {
                    // The putter in hand means the putting program plays next. Otherwise the first
                    // bundled monitor does.
                    nextShot = playsPutts ? NextShotBy.Putting : NextShotBy.FullSwing;
                    nextShotName = playsPutts ? putter.Name
                        : (_connections.Find(each => each.Local != null)?.Name ?? string.Empty);
                }
            }
            _events.Enqueue(new ServerEvent { Status = status, Detail = detail, NextShot = nextShot, NextShotName = nextShotName });
        }

        private void Publish(OpenConnectStatus status, string detail)
        {
            _events.Enqueue(new ServerEvent { Status = status, Detail = detail });
        }

        /// <summary>
        /// <paramref name="abort"/> sends a RST rather than a FIN, so the socket
        /// does not linger in TIME_WAIT and the client learns at once that it
        /// has been dropped.
        /// </summary>
        private static void Close(ClientConnection connection, bool abort = false)
        {
            if (connection == null)
            {
                return;
            }
            if (abort)
            {
                // Linger on with timeout zero makes Close reset the connection.
                // NullReferenceException covers bundled monitors, which have no TcpClient.
                try { connection.Client.LingerState = new LingerOption(true, 0); }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is NullReferenceException) { }
            }
            try { connection.Stream?.Dispose(); }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is ObjectDisposedException) { }
            try { connection.Client?.Close(); }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is ObjectDisposedException) { }
        }

        private static IPAddress ResolveAddress(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress parsed))
            {
                return parsed;
            }
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return IPAddress.Loopback;
            }
            if (host == "*" || host.Equals("any", StringComparison.OrdinalIgnoreCase))
            {
                return IPAddress.Any;
            }
            // Only IPv4 addresses are used from DNS. A name with no IPv4 address ends in an
            // ArgumentException, which Start catches and reports.
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address;
                }
            }
            throw new ArgumentException("The game cannot resolve the host '" + host + "'.");
        }

        internal sealed class ClientConnection
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public readonly object WriteLock = new object();
            public string Endpoint;
            public bool MonitorReady;
            public bool BallDetected;
            public string DeviceId;
            public bool SentFullSwing;
            /// <summary>
            /// This connection has sent something at least once.
            /// </summary>
            public bool HasSpoken;
            /// <summary>
            /// Carries a monitor bundled with this app: it is never read, and
            /// nothing is sent to it.
            /// </summary>
            public LocalMonitor Local;

            /// <summary>
            /// The device name when it has identified itself, otherwise the
            /// address it connects from.
            /// </summary>
            public string Name =>
                !string.IsNullOrEmpty(DeviceId) ? DeviceId : Endpoint;
        }

        /// <summary>
        /// A launch monitor the game talks to itself — its shots are delivered
        /// here directly rather than read off a TCP client.
        /// </summary>
        public sealed class LocalMonitor
        {
            private readonly OpenConnectServer _server;
            private readonly ClientConnection _connection;
            private volatile bool _removed;

            internal LocalMonitor(OpenConnectServer server, ClientConnection connection)
            {
                _server = server;
                _connection = connection;
            }

            /// <summary>The device name shown and used for adoption, exactly as a
            /// connected launch monitor announces itself.</summary>
            public string DeviceId { get => _connection.DeviceId; }

            /// <summary>Whether the server is still listening to this monitor.</summary>
            public bool IsAttached { get => !_removed && _server.IsListed(_connection); }

            /// <summary>Fires when the player in hand changes. The arguments are
            /// handedness, the club abbreviation and the distance to the target
            /// in meters.</summary>
            public event Action<string, string, double?> PlayerChanged;

            /// <summary>Reports sensor state, with no ball detected.</summary>
            public void SetReady(bool ready) => _server.SetLocalReady(_connection, ready, false);

            /// <summary>
            /// Reports sensor state and whether a ball is detected.
            /// </summary>
            public void SetReady(bool ready, bool ballDetected)
                => _server.SetLocalReady(_connection, ready, ballDetected);

            /// <summary>
            /// Submits a shot, and answers whether it was accepted. False once
            /// removed, and for a repeat of the same shot, since a resend carries
            /// a new number.
            /// </summary>
            public bool Submit(Shot shot) => !_removed && _server.SubmitLocal(_connection, shot);

            /// <summary>Takes the monitor off the list.</summary>
            public void Remove() => _server.RemoveLocal(_connection);

            internal void MarkRemoved() => _removed = true;

            internal void NotifyPlayer(string handed, string club, double? distanceMeters)
            {
                // Once removed, a monitor gets no further notifications, even from a NotifyLocals
                // that took its snapshot before the removal.
                if (!_removed) PlayerChanged?.Invoke(handed, club, distanceMeters);
            }
        }

        private struct ServerEvent
        {
            public Shot Shot;
            public OpenConnectStatus Status;
            public string Detail;
            // Who plays the next shot and that program's name.
            public NextShotBy NextShot;
            public string NextShotName;
        }
    }
}
