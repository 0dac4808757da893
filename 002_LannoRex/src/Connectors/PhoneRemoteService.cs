using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using LannoRex.Core;

namespace LannoRex.Connectors
{
    /// <summary>
    /// The "Phone remote" connector's request handling: any phone on the home
    /// network can load the remote's page and use the buttons that live on the
    /// simulator itself.  It hands the page to a phone, pairs (or lets go of)
    /// one, takes the buttons it presses, and keeps what the game last showed so
    /// the page has something to show.
    ///
    /// Three rules run everywhere a phone may ask, so they are stated once:
    ///
    ///   - only a private, home-network address may ask at all,
    ///   - asking too fast is told so <em>before</em> anything is looked at: any
    ///     phone may ask a little; requests that hold a pairing share one
    ///     bucket, and requests without one share another,
    ///   - a request must name this game in "Host" and come from the page this
    ///     game sent.
    /// </summary>
    public sealed class PhoneRemoteService
    {
        public const string LogCategory = "PhoneRemote";

        /// Asking allowance shared by all requests that hold a pairing.
        public const double RequestsPerSecond = 40.0;

        /// Asking allowance shared by all requests without a pairing.
        public const double OtherRequestsPerSecond = 60.0;

        /// Asking allowance for one phone: enough for as quick tapping as anyone
        /// has, with room to spare.
        public const double RequestsPerSecondEach = 25.0;

        /// Pressing allowance for everything put together.
        public const double PressesPerSecond = 20.0;

        /// Pressing allowance for one phone: comfortable for tapping the screen.
        public const double PressesPerSecondEach = 12.0;

        /// Presses placed but not yet taken: a phone that runs faster than the
        /// game is not let build up a list of taps that will fire a while after
        /// the ball has been hit.
        public const int MaxQueuedInputs = 32;

        /// Addresses a phone may hold its own place under at once, so that even
        /// a flood of them from spoofed addresses is only ever a small store.
        public const int MaxAddresses = 64;

        /// The mark the remote's own page sends with every request to the API.
        public const string PageMark = "remote";

        /// <summary>
        /// Guards _rates and the three shared buckets. The two queues are concurrent and are not
        /// taken under it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly RateBucket _requests = new RateBucket(RequestsPerSecond, 40.0);
        private readonly RateBucket _otherRequests = new RateBucket(OtherRequestsPerSecond, 60.0);
        private readonly RateBucket _presses = new RateBucket(PressesPerSecond, 20.0);
        private readonly Dictionary<string, Rates> _rates =
            new Dictionary<string, Rates>(StringComparer.Ordinal);
        private readonly Func<double> _clock;
        private readonly ConcurrentQueue<RemoteInput> _inputs = new ConcurrentQueue<RemoteInput>();
        private readonly ConcurrentQueue<RemoteNotice> _notices = new ConcurrentQueue<RemoteNotice>();
        /// <summary>
        /// Written by the game and read by request handlers without the lock. volatile keeps each
        /// read up to date.
        /// </summary>
        private volatile string _status = EmptyStatus;
        private int _queued;
        private volatile LanAddress.Subnet[] _subnets;

        public PhoneRemoteService(int port, RemotePairing pairing, Func<double> clock)
        {
            Port = port;
            Pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>The port the game is reached on; a request's "Host" must
        /// name it (<see cref="HostIsThisGame"/>).</summary>
        public int Port { get; set; }

        /// <summary>The pairings of phones with this game.</summary>
        public RemotePairing Pairing { get; }

        /// <summary>What the game last showed, as JSON; <see cref="EmptyStatus"/>
        /// if never told or told nothing.</summary>
        public string Status
        {
            get => _status;
            // Null or "" both become EmptyStatus, so /api/status always answers with JSON.
            set => _status = string.IsNullOrEmpty(value) ? EmptyStatus : value;
        }

        /// <summary>The status of a game that has been told nothing.</summary>
        public const string EmptyStatus = "{\"hole\":\"\",\"pin\":\"\",\"club\":\"\",\"card\":false}";

        /// <summary>What a phone is told when all four of the pairings are taken.</summary>
        public const string FullMessage =
            "Four phones are paired already. Forget one of them, or turn the remote off and on again.";

        /// <summary>Builds the status JSON from the hole, the pin, the club and
        /// the card flag.</summary>
        public static string StatusJson(string hole, string pin, string club, bool card) =>
            "{\"hole\":" + RemoteJson.Quote(hole) +
            ",\"pin\":" + RemoteJson.Quote(pin) +
            ",\"club\":" + RemoteJson.Quote(club) +
            ",\"card\":" + (card ? "true" : "false") + "}";

        /// <summary>Takes the next waiting button press from the request
        /// handlers' queue, if there is one.</summary>
        public bool TryTakeInput(out RemoteInput input)
        {
            if (!_inputs.TryDequeue(out input))
            {
                return false;
            }
            // The count falls only after the item is out, so for a moment it may read one higher
            // than the queue. That errs toward refusing a press, never toward overfilling.
            System.Threading.Interlocked.Decrement(ref _queued);
            return true;
        }

        /// <summary>Takes the next notice of the pairings: a phone paired, a
        /// phone let go, or pairing got locked. To be called until it reports
        /// empty, the way <see cref="TryTakeInput"/> is.</summary>
        public bool TryTakeNotice(out RemoteNotice notice) => _notices.TryDequeue(out notice);

        /// <summary>The networks this computer stands on, which a phone must be
        /// on; <c>null</c> or empty lets in any private address.</summary>
        public IReadOnlyList<LanAddress.Subnet> Subnets
        {
            get => _subnets;
            // Stored as a copy, so later changes to the caller's list have no effect. The whole
            // array is swapped at once, so a reader sees either the old set or the new one, never
            // a mix.
            set => _subnets = value == null ? null : new List<LanAddress.Subnet>(value).ToArray();
        }

        /// <summary>Whether an address is one the remote may be used from: a private,
        /// home-network address, and (when there are subnets) one on one of this
        /// computer's own networks.</summary>
        public static bool Admits(IPAddress address, IReadOnlyList<LanAddress.Subnet> subnets) =>
            LanAddress.IsPrivate(address) &&
            (subnets == null || subnets.Count == 0 || LanAddress.OnLink(address, subnets));

        /// <summary>Whether this address is one the remote may be used from: a private,
        /// home-network address, and (when there are subnets) one on one of this
        /// computer's own networks <em>now</em>.</summary>
        public bool LetsIn(IPAddress address) => Admits(address, _subnets);

        /// <summary>Handles one request: pairing and forgetting, the page, and what
        /// a paired phone says to the game. The order is the rule in the class
        /// comment: the network, then the asking, then the "Host", then the page's
        /// own checks and the token, then the answer.</summary>
        public RemoteResponse Handle(RemoteRequest request, IPAddress from)
        {
            if (request == null)
            {
                return RemoteResponse.Refused(400);
            }
            if (!LetsIn(from))
            {
                return Closing(RemoteResponse.Error(403, "Only phones on the home network may use the remote."));
            }
            double now = _clock();
            string address = from.ToString();
            // The pairing check only chooses which shared bucket pays. It comes before the "Host"
            // and page checks, so even a request that will be refused still spends its asking
            // allowance.
            if (!TakeRequest(address, Pairing.Holds(request.Token, now), now))
            {
                return Busy("Too many requests at once. Wait a moment.");
            }
            if (!HostIsThisGame(request.Host))
            {
                return Closing(RemoteResponse.Error(403, "Open the remote by the address the game shows."));
            }
            switch (request.Path)
            {
                case "/":
                    if (request.Method != "GET")
                    {
                        return Closing(RemoteResponse.Error(405, "Not allowed."));
                    }
                    return new RemoteResponse(200, "text/html; charset=utf-8", RemotePage.Bytes) { Policy = RemotePage.Policy };
                case "/api/pair":
                    // Pairing is the one API call that needs no token. It still needs the method,
                    // the page mark and the origin checks.
                    return Api(request, "POST", needsToken: false, now, address) ?? Pair(request, now, address);
                case "/api/status":
                    return Api(request, "GET", needsToken: true, now, address) ?? RemoteResponse.Json(200, _status);
                case "/api/press":
                    return Api(request, "POST", needsToken: true, now, address) ??
                           Input(request, RemoteInputKind.Press, now, address);
                case "/api/hold":
                    return Api(request, "POST", needsToken: true, now, address) ??
                           Input(request, RemoteInputKind.Hold, now, address);
                case "/api/release":
                    return Api(request, "POST", needsToken: true, now, address) ??
                           Input(request, RemoteInputKind.Release, now, address);
                case "/api/leave":
                    return Api(request, "POST", needsToken: true, now, address) ?? Leave(request, address);
                default:
                    // Reached only after the network, asking and "Host" checks. Like 400 and 401,
                    // it leaves the connection open.
                    return RemoteResponse.Error(404, "Not found.");
            }
        }

        /// <summary>Whether a request's "Host" names this game: "localhost", a
        /// dotted quad or a bracketed IPv6 address, followed by this game's
        /// port.</summary>
        public bool HostIsThisGame(string host)
        {
            if (string.IsNullOrEmpty(host) || host.Length > MaxAddresses)
            {
                return false;
            }
            // An address with a port: "1.2.3.4:80", "[::1]:80", "localhost:80".
            string hostname, port;
            if (host[0] == '[')
            {
                // An IPv6 address is "[::1]", and its colons are not the port's
                // colon.
                int close = host.IndexOf(']');
                // A bracketed address must be followed at once by ":" and a port, so "[::1]" alone
                // is refused. A port is always required.
                if (close < 0 || close + 1 >= host.Length || host[close + 1] != ':')
                {
                    return false;
                }
                hostname = host.Substring(1, close - 1);
                port = host.Substring(close + 2);
            }
            else
            {
                int colon = host.LastIndexOf(':');
                // Exactly one colon, not first. An unbracketed IPv6 address has several colons, so
                // it is refused here.
                if (colon <= 0 || host.IndexOf(':') != colon)
                {
                    return false;
                }
                hostname = host.Substring(0, colon);
                port = host.Substring(colon + 1);
            }
            if (port != Port.ToString(CultureInfo.InvariantCulture))
            {
                return false;
            }
            // "localhost" names this computer, but it is no address.
            if (string.Equals(hostname, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Other names are refused; an IPv4 address must be written as four
            // dotted numbers, since "IPAddress.TryParse" also takes shorter forms.
            if (!IPAddress.TryParse(hostname, out IPAddress parsed))
            {
                return false;
            }
            return parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 || IsDottedQuad(hostname);
        }

        private static bool IsDottedQuad(string text)
        {
            // Checks only the shape: four parts of one to three digits. TryParse has already
            // judged the value, so leading zeros such as "010" pass here.
            string[] parts = text.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3)
                {
                    return false;
                }
                foreach (char c in part)
                {
                    if (c < '0' || c > '9')
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>The checks a request has to pass before what it asks; or
        /// <c>null</c> to go ahead: the method, the mark of the remote's own page,
        /// the browser's "Sec-Fetch-Site" and "Origin" when sent, and, where
        /// needed, the pairing token.</summary>
        private RemoteResponse Api(RemoteRequest request, string method, bool needsToken, double now, string address)
        {
            if (request.Method != method)
            {
                return Closing(RemoteResponse.Error(405, "Not allowed."));
            }
            if (!string.Equals(request.PageMark, PageMark, StringComparison.Ordinal))
            {
                return Closing(RemoteResponse.Error(403, "Use the remote's own page."));
            }
            // A missing header (null) passes, for browsers that do not send it. A header that is
            // present must say same-origin.
            if (request.FetchSite != null &&
                !string.Equals(request.FetchSite, "same-origin", StringComparison.OrdinalIgnoreCase))
            {
                return Closing(RemoteResponse.Error(403, "Use the remote's own page."));
            }
            // The page must have been loaded over plain http by the very "Host" text this request
            // carries. Any other scheme or host spelling is refused.
            if (request.Origin != null && !string.Equals(request.Origin, "http://" + request.Host, StringComparison.OrdinalIgnoreCase))
            {
                return Closing(RemoteResponse.Error(403, "Use the remote's own page."));
            }
            // Not a closing answer: an unpaired phone keeps its connection and may go on to pair.
            if (needsToken && !Pairing.Check(request.Token, now))
            {
                return RemoteResponse.Error(401, "This phone is not paired.");
            }
            return null;
        }

        private RemoteResponse Pair(RemoteRequest request, double now, string address)
        {
            PairOutcome outcome = Pairing.TryPair(request.Body, address, now, out string token);
            switch (outcome)
            {
                case PairOutcome.Paired:
                    // The count is used only for the log line. The out value is dropped.
                    int paired = Pairing.Paired(now, out _);
                    GolfLog.Info(LogCategory, "A phone at " + address + " paired (" + paired + " paired).");
                    _notices.Enqueue(RemoteNotice.Paired);
                    return RemoteResponse.Json(200, "{\"token\":" + RemoteJson.Quote(token) + "}");
                case PairOutcome.Wrong:
                    GolfLog.Info(LogCategory, "A wrong pairing code came from " + address + ".");
                    return RemoteResponse.Error(403, "That code is not the one the game shows. Try again.");
                case PairOutcome.LockedNow:
                    double globalSeconds = Pairing.LockedUntil(address, now);
                    int globalMinutes = Minutes(globalSeconds - now);
                    GolfLog.Warn(LogCategory, "20 wrong pairing codes from all phones, the last from " + address +
                        ": pairing is locked for everyone for " + globalMinutes.ToString() +
                        (globalMinutes == 1 ? " minute." : " minutes."));
                    _notices.Enqueue(RemoteNotice.Locked);
                    return Locked(globalSeconds - now);
                case PairOutcome.AddressLockedNow:
                    double addressSeconds = Pairing.LockedUntil(address, now);
                    int addressMinutes = Minutes(addressSeconds - now);
                    GolfLog.Warn(LogCategory, "5 wrong pairing codes in a row from " + address +
                        ": it may not pair for " + addressMinutes.ToString() +
                        (addressMinutes == 1 ? " minute." : " minutes."));
                    return Locked(addressSeconds - now);
                case PairOutcome.Locked:
                case PairOutcome.AddressLocked:
                    // Already locked: tell the phone how long to wait.
                    return Locked(Pairing.LockedUntil(address, now) - now);
                default: // Full: the code was right, but there is no pairing left.
                    GolfLog.Info(LogCategory, "A phone at " + address +
                        " typed the right code, but 4 phones are paired already.");
                    return RemoteResponse.Error(409, FullMessage);
            }
        }

        /// <summary>A phone turned away by a wait of this long: <c>423</c>, saying
        /// both the wait in minutes and the same wait in seconds as
        /// <c>Retry-After</c>. Floored at a second.</summary>
        private static RemoteResponse Locked(double seconds)
        {
            // A NaN or infinite wait becomes one second, and any wait under a second is raised to
            // one.
            seconds = Math.Max(1.0, double.IsNaN(seconds) || double.IsInfinity(seconds) ? 1.0 : seconds);
            int minutes = Minutes(seconds);
            RemoteResponse response = RemoteResponse.Error(423,
                "Too many wrong codes. Try again in " + minutes.ToString() + (minutes == 1 ? " minute." : " minutes."));
            // Rounded up: a wait of 90.2 seconds gives Retry-After 91 and says 2 minutes.
            response.RetryAfterSeconds = Math.Max(1, (int)Math.Ceiling(seconds));
            return response;
        }

        /// <summary>A wait of this many seconds in whole minutes: rounded up, and
        /// at least one.</summary>
        private static int Minutes(double seconds) =>
            Math.Max(1, (int)Math.Ceiling(seconds / OtherRequestsPerSecond));

        /// <summary>A button press or a hold changing: the name must be one the
        /// remote has, and only a held button (<see cref="RemoteButtons.IsHeld"/>)
        /// may be held and released.</summary>
        private RemoteResponse Input(RemoteRequest request, RemoteInputKind kind, double now, string address)
        {
            if (!RemoteButtons.TryParse(request.Body, out RemoteButton button))
            {
                return RemoteResponse.Error(400, "There is no such button.");
            }
            if (kind != RemoteInputKind.Press && !RemoteButtons.IsHeld(button))
            {
                return RemoteResponse.Error(400, "That button is pressed, not held.");
            }
            // The allowance is spent before the queue is checked, so a press turned away with
            // "catching up" still counts against both press buckets.
            if (!TakePress(address, now))
            {
                return Busy("Too many presses at once. Slow down a little.");
            }
            // Reserve a place first and give it back when over, so racing handlers can never push
            // the queue past MaxQueuedInputs. _queued is always at least the queue's length,
            // because it rises before the enqueue and falls only after a dequeue.
            if (System.Threading.Interlocked.Increment(ref _queued) > MaxQueuedInputs)
            {
                System.Threading.Interlocked.Decrement(ref _queued);
                return Busy("The game is catching up. Press again in a moment.");
            }
            _inputs.Enqueue(new RemoteInput(button, kind));
            return RemoteResponse.Json(200, "{\"ok\":true}");
        }

        private RemoteResponse Leave(RemoteRequest request, string address)
        {
            if (Pairing.Forget(request.Token))
            {
                GolfLog.Info(LogCategory, "The phone at " + address + " let its pairing go.");
                _notices.Enqueue(RemoteNotice.Left);
            }
            return RemoteResponse.Json(200, "{\"ok\":true}");
        }

        /// <summary>Whether this phone (as <paramref name="address"/>) and the
        /// game both have asking left to spend: the phone's own share first, then
        /// the share of paired requests or of the others (<paramref name="paired"/>).
        /// A phone turned away by its own share does not take the shared one.</summary>
        private bool TakeRequest(string address, bool paired, double now)
        {
            lock (_lock)
            {
                // && stops at the first refusal, so a phone refused by its own bucket leaves the
                // shared one untouched. A phone that passes its own bucket but is refused by the
                // shared one has still spent its own share.
                return RatesOf(address, now).Requests.TryTake(now) &&
                       (paired ? _requests : _otherRequests).TryTake(now);
            }
        }

        /// <summary>Whether this phone (as <paramref name="address"/>) and the
        /// whole game both have presses left to spend: the phone's own share
        /// first, then the shared one.</summary>
        private bool TakePress(string address, double now)
        {
            lock (_lock)
            {
                return RatesOf(address, now).Presses.TryTake(now) &&
                       _presses.TryTake(now);
            }
        }

        /// <summary>
        /// Not thread-safe on its own: callers must hold _lock, as TakeRequest and TakePress do.
        /// </summary>
        private Rates RatesOf(string address, double now)
        {
            if (_rates.TryGetValue(address, out Rates rates))
            {
                return rates;
            }
            // Eviction keeps _rates at MaxAddresses or fewer. An evicted address starts again with
            // fresh buckets the next time it asks.
            if (_rates.Count >= MaxAddresses)
            {
                // Put the longest-quiet one out, so a flood of fresh addresses
                // replaces the old ones instead of filling the game's memory.
                string quietest = null;
                double quietestAt = double.PositiveInfinity;
                foreach (var entry in _rates)
                {
                    double at = entry.Value.Requests.LastAsked;
                    // Only the request bucket's last ask is compared, and a NaN counts as quieter
                    // than any time, so it is put out first.
                    if (double.IsNaN(at) || at < quietestAt)
                    {
                        quietest = entry.Key;
                        quietestAt = double.IsNaN(at) ? double.NegativeInfinity : at;
                    }
                }
                if (quietest != null)
                {
                    _rates.Remove(quietest);
                }
            }
            rates = new Rates();
            _rates[address] = rates;
            return rates;
        }

        private static RemoteResponse Busy(string message)
        {
            RemoteResponse response = RemoteResponse.Error(429, message);
            response.RetryAfterSeconds = 1;
            return response;
        }

        /// <summary>An answer that ends the connection after it is sent.</summary>
        private static RemoteResponse Closing(RemoteResponse response)
        {
            response.Close = true;
            return response;
        }

        /// <summary>
        /// One per address in _rates: the phone's own request and press buckets.
        /// </summary>
        private sealed class Rates
        {
            public RateBucket Requests = new RateBucket(RequestsPerSecondEach, 25.0);
            public RateBucket Presses = new RateBucket(PressesPerSecondEach, 12.0);
        }
    }

    /// <summary>A QR code (ISO 18004: byte mode, versions 1 to
    /// <see cref="MaxVersion"/>, error correction level M, or L where M does not
    /// fit), built here so the game can show its address as a picture. Text that
    /// fits at neither level is not built at all.</summary>
    public sealed class QrCode
    {
        public const int MaxVersion = 10;

        // Error correction codewords per block and number of blocks, by level
        // (Low, Medium) and by version; version 0 is not used.
        private static readonly int[][] s_eccPerBlock =
        {
            new[] { -1, 7, 10, 15, 20, 26, 18, 20, 24, 30, 18 },
            new[] { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 },
        };

        private static readonly int[][] s_blocks =
        {
            new[] { -1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 4 },
            new[] { -1, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5 },
        };

        private readonly bool[,] _modules;
        private readonly bool[,] _function;

        private QrCode(int version, QrLevel level)
        {
            Version = version;
            Level = level;
            // Version 1 is 21 modules wide, and version 10 is 57.
            Size = version * 4 + 17;
            _modules = new bool[Size, Size];
            _function = new bool[Size, Size];
        }

        public int Version { get; }

        public QrLevel Level { get; }

        /// <summary>The width and height in modules.</summary>
        public int Size { get; }

        /// <summary>The mask pattern chosen, 0 to 7.</summary>
        public int Mask { get; private set; }

        /// <summary>Whether the module at this column and row is dark; outside
        /// the code it is light.</summary>
        public bool IsDark(int x, int y) =>
            x >= 0 && y >= 0 && x < Size && y < Size && _modules[y, x];

        /// <summary>The code for this text as UTF-8, or <c>null</c> when it is
        /// empty or too long.</summary>
        public static QrCode Encode(string text) =>
            string.IsNullOrEmpty(text) ? null : Encode(Encoding.UTF8.GetBytes(text));

        /// <summary>The code for these bytes, at the smallest version that
        /// holds them at level M, else at level L; <c>null</c> when they are
        /// empty or too many.</summary>
        public static QrCode Encode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            // Every version is tried at M before any at L, so text that fits M at version 10 gets
            // M there rather than L at a smaller version.
            foreach (QrLevel level in new[] { QrLevel.Medium, QrLevel.Low })
            {
                for (int version = 1; version <= MaxVersion; version++)
                {
                    int capacityBits = DataCodewords(version, level) * 8;
                    // The mode takes 4 bits, the count 8 or 16, and each byte 8. At version 1, M
                    // holds 16 codewords (128 bits): 14 bytes need 124 bits and fit, while 15
                    // bytes need 132 and go to version 2. The most at version 10 is 213 bytes at M
                    // and 271 at L.
                    int neededBits = 4 + CountBits(version) + data.Length * 8;
                    if (neededBits <= capacityBits)
                    {
                        return Make(data, version, level);
                    }
                }
            }
            return null;
        }

        /// <summary>The Reed-Solomon error correction codewords of this many
        /// for the data.</summary>
        public static byte[] ErrorCorrection(byte[] data, int degree) =>
            Remainder(data, Divisor(degree));

        /// <summary>The 15 format bits for a level and a mask, with their BCH
        /// check and the standard's XOR pattern.</summary>
        public static int FormatBits(QrLevel level, int mask)
        {
            // The standard's level indicator is 01 for L and 00 for M, not the enum's value.
            int levelBits = level == QrLevel.Low ? 1 : 0;
            int data = levelBits << 3 | mask;
            int remainder = data;
            for (int i = 0; i < 10; i++)
            {
                remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537);
            }
            // For example, level M with mask 0 gives data 0 and remainder 0, so the result is
            // 0x5412.
            return (data << 10 | remainder) ^ 0x5412;
        }

        /// <summary>The 18 version bits, with their BCH check.</summary>
        public static int VersionBits(int version)
        {
            int remainder = version;
            for (int i = 0; i < 12; i++)
            {
                remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
            }
            // For example, version 7 gives 0x07C94.
            return version << 12 | remainder;
        }

        private static QrCode Make(byte[] data, int version, QrLevel level)
        {
            var bits = new List<bool>();
            Append(bits, 4, 4); // byte mode
            Append(bits, data.Length, CountBits(version));
            foreach (byte value in data)
            {
                Append(bits, value, 8);
            }
            int capacityBits = DataCodewords(version, level) * 8;
            // The terminator is up to four zero bits, never past capacity. The header leaves the
            // count at 4 mod 8, so all four always fit.
            Append(bits, 0, Math.Min(4, capacityBits - bits.Count));
            // Zero bits up to the next byte boundary, before the pad bytes.
            Append(bits, 0, (8 - bits.Count % 8) % 8);
            // Pad with 0xEC and 0x11 in turn.
            for (int pad = 0xEC; bits.Count < capacityBits; pad ^= 0xEC ^ 0x11)
            {
                Append(bits, pad, 8);
            }

            byte[] codewords = new byte[bits.Count / 8];
            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i])
                {
                    codewords[i >> 3] |= (byte)(1 << (7 - (i & 7)));
                }
            }

            var code = new QrCode(version, level);
            code.DrawFunctionPatterns();
            code.DrawCodewords(code.AddErrorCorrection(codewords));

            int bestMask = 0;
            int bestPenalty = int.MaxValue;
            for (int mask = 0; mask < 8; mask++)
            {
                // Each mask is tried on the same drawn code. Its format bits are drawn too, since
                // they count toward the penalty.
                code.ApplyMask(mask);
                code.DrawFormatBits(mask);
                int penalty = code.Penalty();
                // Strictly less: on a tie the lower mask is kept.
                if (penalty < bestPenalty)
                {
                    bestMask = mask;
                    bestPenalty = penalty;
                }
                // A mask applied twice is undone.
                code.ApplyMask(mask);
            }
            code.Mask = bestMask;
            code.ApplyMask(bestMask);
            code.DrawFormatBits(bestMask);
            return code;
        }

        private static void Append(List<bool> bits, int value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                bits.Add(((value >> i) & 1) != 0);
            }
        }

        /// <summary>The length of the byte mode's character count.</summary>
        private static int CountBits(int version) => version < 10 ? 8 : 16;

        private static int RawDataModules(int version)
        {
            int modules = (16 * version + 128) * version + 64;
            if (version >= 2)
            {
                int alignments = version / 7 + 2;
                modules -= (25 * alignments - 10) * alignments - 55;
                if (version >= 7)
                {
                    modules -= 36;
                }
            }
            return modules;
        }

        private static int DataCodewords(int version, QrLevel level)
        {
            // The tables' rows are read by (int)level, so QrLevel's Low must be 0 and Medium 1.
            int row = (int)level;
            return RawDataModules(version) / 8 - s_eccPerBlock[row][version] * s_blocks[row][version];
        }

        private void DrawFunctionPatterns()
        {
            // Timing patterns.
            for (int i = 0; i < Size; i++)
            {
                // Timing is drawn across the whole width first. The finders drawn next overwrite
                // the parts that lie under them.
                SetFunction(6, i, i % 2 == 0);
                SetFunction(i, 6, i % 2 == 0);
            }

            DrawFinder(3, 3);
            DrawFinder(Size - 4, 3);
            DrawFinder(3, Size - 4);

            int[] positions = AlignmentPositions();
            int last = positions.Length - 1;
            for (int i = 0; i <= last; i++)
            {
                for (int j = 0; j <= last; j++)
                {
                    // Three of the corners hold the finder patterns.
                    bool corner = (i == 0 && j == 0) || (i == 0 && j == last) || (i == last && j == 0);
                    if (!corner)
                    {
                        DrawAlignment(positions[i], positions[j]);
                    }
                }
            }

            // Reserve the format area; the real bits come with the mask.
            DrawFormatBits(0);
            DrawVersion();
        }

        private int[] AlignmentPositions()
        {
            if (Version == 1)
            {
                return new int[0];
            }
            int count = Version / 7 + 2;
            // For example, version 2 gives {6, 18}, and version 7 gives step 16 and {6, 22, 38}.
            int step = (Version * 8 + count * 3 + 5) / (count * 4 - 4) * 2;
            int[] positions = new int[count];
            positions[0] = 6;
            int position = Size - 7;
            for (int i = count - 1; i >= 1; i--)
            {
                positions[i] = position;
                position -= step;
            }
            return positions;
        }

        private void DrawFinder(int x, int y)
        {
            for (int dy = -4; dy <= 4; dy++)
            {
                for (int dx = -4; dx <= 4; dx++)
                {
                    int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    int column = x + dx;
                    int row = y + dy;
                    if (column >= 0 && column < Size && row >= 0 && row < Size)
                    {
                        // A finder centred here: distance 0 and 1 dark, 2 light, 3 dark, 4 the
                        // light separator. The separator runs off the edge at the borders, hence
                        // the bounds check.
                        SetFunction(column, row, distance != 2 && distance != 4);
                    }
                }
            }
        }

        private void DrawAlignment(int x, int y)
        {
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    // A 5×5 pattern: dark centre, light ring, dark edge.
                    SetFunction(x + dx, y + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
                }
            }
        }

        private void DrawFormatBits(int mask)
        {
            int bits = FormatBits(Level, mask);

            // Beside the top left finder.
            for (int i = 0; i <= 5; i++)
            {
                SetFunction(8, i, Bit(bits, i));
            }
            SetFunction(8, 7, Bit(bits, 6));
            SetFunction(8, 8, Bit(bits, 7));
            SetFunction(7, 8, Bit(bits, 8));
            for (int i = 9; i < 15; i++)
            {
                SetFunction(14 - i, 8, Bit(bits, i));
            }

            // Beside the other two finders.
            for (int i = 0; i < 8; i++)
            {
                SetFunction(Size - 1 - i, 8, Bit(bits, i));
            }
            for (int i = 8; i < 15; i++)
            {
                SetFunction(8, Size - 15 + i, Bit(bits, i));
            }
            SetFunction(8, Size - 8, true); // the dark module
        }

        private void DrawVersion()
        {
            if (Version < 7)
            {
                return;
            }
            int bits = VersionBits(Version);
            for (int i = 0; i < 18; i++)
            {
                bool dark = Bit(bits, i);
                int far = Size - 11 + i % 3;
                int near = i / 3;
                SetFunction(far, near, dark);
                SetFunction(near, far, dark);
            }
        }

        private void SetFunction(int x, int y, bool dark)
        {
            _modules[y, x] = dark;
            _function[y, x] = true;
        }

        /// <summary>Splits the data into blocks, adds each block's error
        /// correction, and interleaves the blocks.</summary>
        private byte[] AddErrorCorrection(byte[] data)
        {
            int row = (int)Level;
            int blockCount = s_blocks[row][Version];
            int eccLength = s_eccPerBlock[row][Version];
            int rawCodewords = RawDataModules(Version) / 8;
            // For example, version 9 at M has 292 raw codewords in 5 blocks with 22 ECC each. That
            // makes 3 short blocks of 36 data codewords and 2 long blocks of 37, 182 in all.
            int shortBlocks = blockCount - rawCodewords % blockCount;
            int shortLength = rawCodewords / blockCount;
            byte[] divisor = Divisor(eccLength);

            var blocks = new List<byte[]>();
            int offset = 0;
            for (int i = 0; i < blockCount; i++)
            {
                int dataLength = shortLength - eccLength + (i < shortBlocks ? 0 : 1);
                byte[] blockData = new byte[dataLength];
                // data must hold exactly DataCodewords(Version, Level) bytes, or the copy runs
                // short or leaves some out.
                Array.Copy(data, offset, blockData, 0, dataLength);
                offset += dataLength;

                byte[] ecc = Remainder(blockData, divisor);
                byte[] block = new byte[shortLength + 1];
                Array.Copy(blockData, 0, block, 0, dataLength);
                // ECC goes at the end of each block. A short block therefore has an unused slot at
                // shortLength - eccLength.
                Array.Copy(ecc, 0, block, shortLength + 1 - eccLength, eccLength);
                blocks.Add(block);
            }

            byte[] result = new byte[rawCodewords];
            int next = 0;
            // Codewords are read column by column across the blocks. The unused slot in the short
            // blocks is left out, so the result is exactly rawCodewords long.
            for (int i = 0; i < shortLength + 1; i++)
            {
                for (int j = 0; j < blocks.Count; j++)
                {
                    // Short blocks have a gap where the long ones have one more
                    // data codeword.
                    if (i != shortLength - eccLength || j >= shortBlocks)
                    {
                        result[next++] = blocks[j][i];
                    }
                }
            }
            return result;
        }

        /// <summary>Places the codewords in the zigzag of column pairs, from
        /// the bottom right, leaving out the function modules.</summary>
        private void DrawCodewords(byte[] data)
        {
            int bit = 0;
            for (int right = Size - 1; right >= 1; right -= 2)
            {
                if (right == 6)
                {
                    right = 5; // skip the vertical timing pattern
                }
                // The column pairs alternate between going up and going down, starting upward at
                // the right edge.
                bool upward = ((right + 1) & 2) == 0;
                for (int step = 0; step < Size; step++)
                {
                    int y = upward ? Size - 1 - step : step;
                    for (int j = 0; j < 2; j++)
                    {
                        int x = right - j;
                        // Modules left after the last codeword stay light, as the standard's
                        // remainder bits are zero.
                        if (!_function[y, x] && bit < data.Length * 8)
                        {
                            _modules[y, x] = Bit(data[bit >> 3], 7 - (bit & 7));
                            bit++;
                        }
                    }
                }
            }
        }

        private void ApplyMask(int mask)
        {
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    if (!_function[y, x] && Inverts(mask, x, y))
                    {
                        _modules[y, x] = !_modules[y, x];
                    }
                }
            }
        }

        private static bool Inverts(int mask, int x, int y)
        {
            switch (mask)
            {
                case 0: return (x + y) % 2 == 0;
                case 1: return y % 2 == 0;
                case 2: return x % 3 == 0;
                case 3: return (x + y) % 3 == 0;
                case 4: return (x / 3 + y / 2) % 2 == 0;
                case 5: return x * y % 2 + x * y % 3 == 0;
                case 6: return (x * y % 2 + x * y % 3) % 2 == 0;
                default: return ((x + y) % 2 + x * y % 3) % 2 == 0;
            }
        }

        /// <summary>The standard's penalty score of the code as it stands: long
        /// runs, finder-like patterns, 2×2 blocks of one colour, and the balance
        /// of dark and light.</summary>
        private int Penalty()
        {
            int penalty = 0;
            int[] history = new int[7];

            // Runs and finder-like patterns, in the rows and then in the columns.
            for (int pass = 0; pass < 2; pass++)
            {
                bool rows = pass == 0;
                for (int line = 0; line < Size; line++)
                {
                    bool runColor = false;
                    int run = 0;
                    Array.Clear(history, 0, history.Length);
                    for (int i = 0; i < Size; i++)
                    {
                        bool dark = rows ? _modules[line, i] : _modules[i, line];
                        if (dark == runColor)
                        {
                            run++;
                            // A run of five of one colour scores 3, and each further module adds
                            // 1.
                            if (run == 5)
                            {
                                penalty += 3;
                            }
                            else if (run > 5)
                            {
                                penalty++;
                            }
                        }
                        else
                        {
                            AddHistory(run, history);
                            // A light run has just closed. Only then can the history end in a
                            // finder-like pattern, with light on both sides of its core.
                            if (!runColor)
                            {
                                penalty += FinderLike(history) * 40;
                            }
                            runColor = dark;
                            run = 1;
                        }
                    }
                    penalty += EndRun(runColor, run, history) * 40;
                }
            }

            // 2×2 blocks of one colour.
            for (int y = 0; y < Size - 1; y++)
            {
                for (int x = 0; x < Size - 1; x++)
                {
                    bool color = _modules[y, x];
                    if (color == _modules[y, x + 1] && color == _modules[y + 1, x] && color == _modules[y + 1, x + 1])
                    {
                        penalty += 3;
                    }
                }
            }

            // The balance of dark and light.
            int darkCount = 0;
            foreach (bool module in _modules)
            {
                if (module)
                {
                    darkCount++;
                }
            }
            int total = Size * Size;
            // Ten points for each full 5% step away from half dark. At size 21 (441 modules), 220
            // dark scores 0, while 250 dark (56.7%) scores 10.
            int steps = (Math.Abs(darkCount * 20 - total * 10) + total - 1) / total - 1;
            penalty += steps * 10;
            return penalty;
        }

        /// <summary>How many finder-like patterns (1:1:3:1:1 with light on one
        /// side) the run history ends with: 0, 1 or 2.</summary>
        private int FinderLike(int[] history)
        {
            int unit = history[1];
            bool core = unit > 0 && history[2] == unit && history[3] == unit * 3 &&
                        history[4] == unit && history[5] == unit;
            // The pattern counts with four units of light before it, or after it, or both, giving
            // 2.
            int before = core && history[0] >= unit * 4 && history[6] >= unit ? 1 : 0;
            int after = core && history[6] >= unit * 4 && history[0] >= unit ? 1 : 0;
            return before + after;
        }

        /// <summary>Closes a line's last run, counting the light border after
        /// it, and returns the finder-like patterns that makes.</summary>
        private int EndRun(bool color, int run, int[] history)
        {
            // A dark last run is closed first. The light run then grows by the border after the
            // line.
            if (color)
            {
                AddHistory(run, history);
                run = 0;
            }
            run += Size;
            AddHistory(run, history);
            return FinderLike(history);
        }

        private void AddHistory(int run, int[] history)
        {
            if (history[0] == 0)
            {
                // The first run of a line also counts the light border before it, as Size modules.
                run += Size; // the light border before the line
            }
            Array.Copy(history, 0, history, 1, history.Length - 1);
            history[0] = run;
        }

        /// <summary>The Reed-Solomon generator polynomial of this degree, without
        /// its leading term.</summary>
        private static byte[] Divisor(int degree)
        {
            byte[] result = new byte[degree];
            // degree must be at least 1, or this index is out of range.
            result[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++)
                {
                    // Multiplies the polynomial by (x - 2^i) for each i from 0 to degree - 1,
                    // highest coefficient first, without the leading 1.
                    result[j] = Multiply(result[j], root);
                    if (j + 1 < degree)
                    {
                        result[j] ^= result[j + 1];
                    }
                }
                root = Multiply(root, 2);
            }
            return result;
        }

        private static byte[] Remainder(byte[] data, byte[] divisor)
        {
            // The remainder is as long as the divisor, one ECC codeword per degree.
            byte[] result = new byte[divisor.Length];
            foreach (byte value in data)
            {
                int factor = value ^ result[0];
                Array.Copy(result, 1, result, 0, result.Length - 1);
                result[result.Length - 1] = 0;
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] ^= Multiply(divisor[i], factor);
                }
            }
            return result;
        }

        /// <summary>Multiplication in GF(2^8) modulo x^8 + x^4 + x^3 + x^2 + 1.</summary>
        private static byte Multiply(int x, int y)
        {
            int product = 0;
            for (int i = 7; i >= 0; i--)
            {
                // x and y must be 0 to 255 for the reduction to keep the product within a byte.
                product = (product << 1) ^ ((product >> 7) * 0x11D);
                product ^= ((y >> i) & 1) * x;
            }
            return (byte)product;
        }

        private static bool Bit(int value, int index) => ((value >> index) & 1) != 0;
    }

    /// <summary>One button press, hold or release from a phone.</summary>
    public readonly struct RemoteInput
    {
        public RemoteInput(RemoteButton button, RemoteInputKind kind)
        {
            Button = button;
            Kind = kind;
        }

        public RemoteButton Button { get; }

        public RemoteInputKind Kind { get; }
    }

    /// <summary>The buttons of the remote, by the names the page sends, in the
    /// order of <see cref="RemoteButton"/>.</summary>
    public static class RemoteButtons
    {
        /// <summary>
        /// The index is the RemoteButton value, so this order must match that enum's.
        /// </summary>
        private static readonly string[] s_names =
        {
            "club-up", "club-down", "aim-left", "aim-right", "mulligan", "replay",
            "camera", "target", "flyover", "grid", "scorecard", "go-on", "back",
            "menu", "up", "down", "take",
        };

        public static int Count => s_names.Length;

        /// <summary>The name the page sends for a button, or <c>null</c> for
        /// one the remote does not have.</summary>
        public static string WireName(RemoteButton button)
        {
            int index = (int)button;
            if (index < 0 || index >= s_names.Length)
            {
                return null;
            }
            return s_names[index];
        }

        public static bool TryParse(string name, out RemoteButton button)
        {
            // On failure button is ClubUp, which is meaningless. Callers must check the return
            // value.
            button = RemoteButton.ClubUp;
            // No name here is longer than 16 characters, so any longer body is refused before
            // comparing.
            if (string.IsNullOrEmpty(name) || name.Length > 16)
            {
                return false;
            }
            for (int i = 0; i < s_names.Length; i++)
            {
                if (string.Equals(s_names[i], name, StringComparison.Ordinal))
                {
                    button = (RemoteButton)i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether a button is held down and let go, rather than
        /// tapped: only the scorecard.</summary>
        public static bool IsHeld(RemoteButton button) => button == RemoteButton.Scorecard;
    }

    /// <summary>One request: what is asked, and of what, nothing more.</summary>
    public sealed class RemoteRequest
    {
        /// <summary>The HTTP method: only GET and POST are answered here.</summary>
        public string Method { get; internal set; }

        /// <summary>The path asked for.</summary>
        public string Path { get; internal set; }

        /// <summary>"Host": it must name this game
        /// (<c>PhoneRemoteService.HostIsThisGame</c>).</summary>
        public string Host { get; internal set; } = "";

        /// <summary>"Origin" and "Sec-Fetch-Site", when the browser sent them;
        /// otherwise <c>null</c>.</summary>
        public string Origin { get; internal set; }

        public string FetchSite { get; internal set; }

        /// <summary>The request's body: the pairing code, or a button's name;
        /// "" when there is none.</summary>
        public string Body { get; internal set; } = "";

        /// <summary>The mark the remote's own page sends with its requests.</summary>
        public string PageMark { get; internal set; }

        /// <summary>The token this game gave to the phone when it paired, or
        /// <c>null</c> when there is none.</summary>
        public string Token { get; internal set; }

        /// <summary>Whether the other end asked to keep the connection open.</summary>
        public bool KeepAlive { get; internal set; }
    }
}
