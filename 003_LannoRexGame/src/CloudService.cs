using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using Task = System.Threading.Tasks.Task;

namespace LannoRex.Game
{
    /// <summary>
    /// The game's link to the cloud server: signing in, rounds and courses, tournaments,
    /// leaderboards, friends, matches, lobbies and licences.
    ///
    /// <para><b>Several accounts per computer.</b> Each player signs in separately, on their own
    /// token, up to <see cref="MaxSeats"/>, so their rounds, courses and awards stay apart.
    /// (<see cref="Session"/> names the menu's account, for the callers that know no player.)</para>
    ///
    /// <para>The client's idea of the plan only decides whether to ask; every call still lets the
    /// cloud decide.</para>
    /// </summary>
    public sealed class CloudService : IDisposable
    {
        /// <summary>
        /// The log category shared by every message from this service.
        /// </summary>
        const string LogCategory = "Cloud";

        /// <summary>The most accounts at the computer at once. One per member of a family.</summary>
        public const int MaxSeats = 4;

        /// <summary>
        /// The <see cref="SeatSignIn.Code"/> for an account that is already signed in on this computer,
        /// which a caller may treat as a join rather than announce as a failure.
        /// </summary>
        public const string AlreadySeatedCode = "already_seated";

        /// <summary>
        /// Overrides <see cref="AddressEditable"/> once it is set, so a test can decide either way on
        /// either kind of build. Left null, the kind of build decides.
        /// </summary>
        public static bool? AddressEditableForTests;

        /// <summary>
        /// One session per run, shared across scenes, and replaced only through ForSession or
        /// DropSession.
        /// </summary>
        static CloudService s_session;
        /// <summary>
        /// The normalised address s_session was built for; ForSession compares new addresses
        /// against it.
        /// </summary>
        static string s_server;
        /// <summary>
        /// Limits deleting the old session file to one attempt per run.
        /// </summary>
        static bool s_oldSessionFileChecked;

        readonly ICloudTransport _transport;
        readonly IDisposable _ownedTransport;
        readonly string _deviceName;

        // Null on a computer that cannot remember sign-ins.
        readonly string _signInFolder;

        /// <summary>
        /// Whether the cloud address may be changed: in the editor and in a development build, not
        /// in a retail build.
        /// </summary>
        public static bool AddressEditable => AddressEditableForTests ?? (Application.isEditor || Debug.isDebugBuild);

        /// <summary>
        /// Called from every path that may take the address the build was <i>given</i>, so a player
        /// cannot point the game elsewhere by editing the settings asset next to the game.
        /// </summary>
        public static void KeepAddress(LannoRexSettings settings)
        {
            if (settings != null && !AddressEditable) settings.KeepToMakersCloud();
        }

        /// <summary>
        /// The cloud session shared by the scenes of this run, so signing in on one screen is signed
        /// in on the others. A new one replaces it when the configured address changes.
        /// </summary>
        public static CloudService ForSession(LannoRexSettings settings, string persistentDataPath, string version)
        {
            // Normalised the same way as ServerUrl, so " a/ " and "a" count as the same server and
            // do not replace the session. Missing settings give the empty string.
            var wanted = settings?.cloudApiUrl?.Trim().TrimEnd('/') ?? string.Empty;
            // A changed address replaces the whole session, because the old accounts' tokens
            // belong to the old server.
            if (s_session == null || !string.Equals(wanted, s_server, StringComparison.Ordinal))
            {
                // The old session is disposed before its replacement exists, which signs out any
                // accounts it was not told to keep.
                s_session?.Dispose();
                s_session = new CloudService(settings, persistentDataPath, version);
                s_server = wanted;
            }
            // Runs on every call, so the current scene's players always decide which seat is the
            // menu's.
            s_session.FollowPlayers(settings?.players);
            return s_session;
        }

        /// <summary>
        /// Drops the shared session when the runtime starts, since a play mode without a domain
        /// reload keeps statics, and signs it out when the game quits.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession()
        {
            // A zero wait disposes without blocking at startup.
            DropSession(TimeSpan.Zero);
            // Removing the handler before adding it keeps a single handler, even when this runs
            // again in the same process.
            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
        }

        static void OnQuitting()
        {
            // A bounded wait, so rounds still being posted get a short chance without delaying the
            // exit much.
            DropSession(QuitSignOutWait);
        }

        /// <summary>Disposes the shared session, then waits up to <paramref name="wait"/> for its sign-outs.</summary>
        static void DropSession(TimeSpan wait)
        {
            // The statics are cleared before Dispose(), so a ForSession call made during disposal
            // builds a new session instead of returning the one being disposed.
            var old = s_session;
            s_session = null;
            s_server = null;
            if (old == null) return;
            old.Dispose();
            // Waits only for the sign-outs Dispose() started or collected.
            if (wait > TimeSpan.Zero) old.WaitForSignOuts(wait);
        }

        /// <summary>How long quitting waits for the sign-outs it started, so the game still exits promptly.</summary>
        static readonly TimeSpan QuitSignOutWait = TimeSpan.FromSeconds(1.5);

        /// <summary>The longest Dispose() lets each sign-out run before it is cut off.</summary>
        static readonly TimeSpan DisposeSignOutTimeout = TimeSpan.FromSeconds(5);

        /// <summary>How long a sign-out waits for the seat's round posts before telling the cloud.</summary>
        static readonly TimeSpan SignOutPostWait = TimeSpan.FromSeconds(30);

        readonly object _gate = new object();
        // The accounts on this computer, at most MaxSeats. Changed only under _gate; _snapshot is
        // replaced wholesale with a copy each time, for readers.
        readonly List<CloudSeat> _seats = new List<CloudSeat>();

        // Round posts still running, per seat: a sign-out waits for its seat's so that its round is
        // not lost to it. Entries are removed under _gate as the posts complete.
        readonly Dictionary<CloudSeat, List<Task>> _posts = new Dictionary<CloudSeat, List<Task>>();

        // One sign-out per seat at a time: a second one joins the first rather than racing it. Stays
        // until the sign-out finishes.
        readonly Dictionary<CloudSeat, Task> _leaving = new Dictionary<CloudSeat, Task>();

        // Cut short on disposal, so waiting for round posts never keeps the game open.
        readonly CancellationTokenSource _stopWaiting = new CancellationTokenSource();

        // Cuts sign-outs short once Dispose() has given them DisposeSignOutTimeout.
        readonly CancellationTokenSource _disposeCut = new CancellationTokenSource();
        Task _disposeSignOuts;
        bool _disposed;

        /// <summary>
        /// Replaced as a whole under _gate and never changed afterwards, so readers may walk it
        /// without the lock.
        /// </summary>
        CloudSeat[] _snapshot = new CloudSeat[0];
        /// <summary>
        /// Same rule: replaced as a whole under _gate and read outside it.
        /// </summary>
        string[] _playerAccounts = new string[0];

        /// <summary>
        /// Empty when the licence has no device id, and in the test constructor.
        /// </summary>
        private readonly string _deviceId = string.Empty;

        /// <summary>Whether signing an account in also fetches the game licence for it. Off for the
        /// test constructor.</summary>
        public bool FetchesLicenseOnSignIn { get; set; } = true;

        /// <summary>The configured cloud address without a trailing slash; empty when none is configured.</summary>
        public string ServerUrl { get; } = string.Empty;

        /// <summary>Builds the service from the settings' cloud address; it stays unconfigured when
        /// the address is missing or unsafe, and then every cloud call reports the cloud as off.</summary>
        public CloudService(LannoRexSettings settings, string persistentDataPath, string applicationVersion)
        {
            DeleteOldSessionFile(persistentDataPath);
            // An address that is missing or fails IsSafeBaseUrl leaves the service unconfigured,
            // with no transport; every call then reports the cloud as off.
            Configured = settings != null && HttpCloudTransport.IsSafeBaseUrl(settings.cloudApiUrl);
            // Followed before the early return, so even an unconfigured service knows which
            // players are in play.
            FollowPlayers(settings?.players);
            if (!Configured) return;

            ServerUrl = settings.cloudApiUrl.Trim().TrimEnd('/');
            var http = new HttpCloudTransport(settings.cloudApiUrl, applicationVersion);
            _transport = http;
            _ownedTransport = http;
            // Sent with every sign-in, so the cloud can name this computer in the account's
            // session list.
            _deviceName = SystemInfo.deviceName;
            GameLicense.Prepare();
            // Prepared before any sign-in, so every new session carries the device id.
            _deviceId = GameLicense.DeviceId ?? string.Empty;
            // A null folder makes CanRemember false, so no token is ever written to disk.
            _signInFolder = RememberedSignIns.Supported ? RememberedSignIns.Folder(persistentDataPath) : null;
            // Runs last, after the transport and folder exist, because restoring needs both.
            RestoreRemembered();
        }

        /// <summary>
        /// The way this service used to keep one account's token: nothing reads it any more, so it
        /// is deleted once, and no stale token stays on disk.
        /// </summary>
        static void DeleteOldSessionFile(string persistentDataPath)
        {
            // The static flag limits this to one attempt per run, however many services are built.
            if (s_oldSessionFileChecked || string.IsNullOrEmpty(persistentDataPath)) return;
            s_oldSessionFileChecked = true;
            try
            {
                var file = System.IO.Path.Combine(persistentDataPath, "cloud-session.json");
                // Usually the file is already gone, so this is the quiet common path.
                if (!System.IO.File.Exists(file)) return;
                System.IO.File.Delete(file);
                GolfLog.Info(LogCategory, "Deleted the old sign-in file an earlier version left (cloud-session.json).");
            }
            catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException
                || error is System.NotSupportedException || error is ArgumentException)
            {
                GolfLog.Debug(LogCategory, "The old sign-in file could not be deleted: " + error.Message);
            }
        }

        /// <summary>
        /// Whether signing in here can be kept past quitting. False when no server is configured or
        /// the machine has no folder to keep sign-ins in (<see cref="RememberedSignIns"/>).
        /// </summary>
        public bool CanRemember { get { return _signInFolder != null && Configured; } }

        /// <summary>
        /// Turns keeping this account's sign-in on or off on this computer, now: writing its token
        /// down under the name it will answer to next time, or deleting it.
        /// </summary>
        public void Remember(CloudSeat seat, bool keep)
        {
            // Only a signed-in seat has a token worth keeping or deleting.
            if (!CanRemember || seat == null || !seat.IsSignedIn) return;
            if (keep)
            {
                // The store is created on first use, keyed by both server and account, so one
                // account's token on one server never answers for another.
                if (seat.Session.Store == null) seat.Session.Store = RememberedSignIns.For(_signInFolder, ServerUrl, seat.AccountId);
                seat.Session.PersistNow();
                GolfLog.Info(LogCategory, seat.DisplayName + " stays signed in on this computer.");
            }
            else if (seat.Session.Store != null)
            {
                seat.Session.Store.Delete();
                // Clearing the store is what makes Dispose() sign this seat out on quit.
                seat.Session.Store = null;
                GolfLog.Info(LogCategory, seat.DisplayName + " is signed out when the game quits.");
            }
            var c = Changed;
            if (c != null) c();
        }

        /// <summary>
        /// Signs back in, at the start, anyone the computer was told to keep signed in. A token that
        /// can no longer be restored is skipped, and that account stays signed out.
        /// </summary>
        void RestoreRemembered()
        {
            if (!CanRemember) return;
            // Only tokens saved for this server are loaded.
            foreach (var snapshot in RememberedSignIns.Load(_signInFolder, ServerUrl))
            {
                var session = new CloudSession(_transport, null) { Store = RememberedSignIns.For(_signInFolder, ServerUrl, snapshot.account.id) };
                lock (_gate)
                {
                    // A restored token is dropped when the computer is full or the account is
                    // already seated. The lock is released at continue.
                    if (_seats.Count >= MaxSeats || _seats.Exists(other => other.Is(snapshot.account.id))) continue;
                }
                // A token that no longer restores is skipped, and that account stays signed out.
                if (!session.Restore(snapshot)) continue;
                var seat = new CloudSeat(session);
                lock (_gate)
                {
                    _seats.Add(seat);
                    _snapshot = _seats.ToArray();
                }
                // Watched only after it is added, so a change observed straight away finds the
                // seat in the list.
                seat.Watch(() => OnSeatChanged(seat));
                GolfLog.Info(LogCategory, "Signed in again as " + seat.DisplayName + " (kept from last time).");
            }
        }

        /// <summary>For tests: a service over the given transport.</summary>
        public CloudService(ICloudTransport transport, string deviceName = "Test machine",
            string serverUrl = null, string signInFolder = null)
        {
            _transport = transport;
            // Remembering is turned off wherever the platform does not support it, even when a
            // test gives a folder.
            _signInFolder = RememberedSignIns.Supported ? signInFolder : null;
            _deviceName = deviceName ?? string.Empty;
            Configured = transport != null;
            FetchesLicenseOnSignIn = false;
            // An unconfigured test service always has an empty address.
            ServerUrl = Configured ? (serverUrl ?? string.Empty).Trim().TrimEnd('/') : string.Empty;
            RestoreRemembered();
        }

        /// <summary>Whether a cloud server is configured at all; false means nothing talks to the cloud.</summary>
        public bool Configured { get; }

        /// <summary>Fires when an account signs in or out.</summary>
        public event Action Changed;

        /// <summary>
        /// The accounts signed in on this computer, in the order each was signed in. Only copied
        /// under the lock, and only ever replaced wholesale, so a caller holding an older list holds
        /// one that no one is still adding to.
        /// </summary>
        public IReadOnlyList<CloudSeat> SignedInSeats { get { lock (_gate) return _snapshot; } }

        /// <summary>The account that plays the player; null when they are signed out.</summary>
        public CloudSeat SeatFor(PlayerProfile player) => player != null ? SeatForAccount(player.accountId) : null;

        /// <summary>The signed-in account with this id; null if there is none, or the id is blank.</summary>
        public CloudSeat SeatForAccount(string accountId)
        {
            // A blank id never matches a seat.
            if (string.IsNullOrWhiteSpace(accountId)) return null;
            // A seat still listed but no longer signed in is passed over.
            foreach (var seat in SignedInSeats) if (seat.IsSignedIn && seat.Is(accountId)) return seat;
            return null;
        }

        /// <summary>
        /// The account the menu's own asks are made under (profile sync, Leaderboard, Tournaments):
        /// the first followed player who is signed in, else the first signed-in account.
        /// </summary>
        public CloudSeat MenuSeat
        {
            get
            {
                // Copied first, so the matching below never runs under the lock.
                string[] players;
                // Copied under the lock; the array is only ever replaced, never changed, so it is
                // safe to walk outside the lock.
                lock (_gate) players = _playerAccounts;
                // Tried in play order, so the first seated player is the menu's account.
                foreach (var id in players) { var seat = SeatForAccount(id); if (seat != null) return seat; }
                // With no followed player seated, the earliest signed-in account is used instead.
                foreach (var seat in SignedInSeats) if (seat.IsSignedIn) return seat;
                return null;
            }
        }

        /// <summary>The account to ask which cloud courses the menu's course list may show: the
        /// first followed player whose plan allows shared courses, else the menu's own seat.</summary>
        public CloudSeat CourseSeat
        {
            get
            {
                string[] players;
                lock (_gate) players = _playerAccounts;
                foreach (var id in players)
                {
                    var seat = SeatForAccount(id);
                    // Plan permission is checked per seat, so a lower plan ahead in play order
                    // does not hide shared courses a later player's plan allows.
                    if (seat != null && seat.Allows(PlanFeature.CloudCourses)) return seat;
                }
                return MenuSeat;
            }
        }

        /// <summary>Declare the players whose accounts the menu's asks are made under, in play order.
        /// Never creates an account.</summary>
        public void FollowPlayers(IEnumerable<PlayerProfile> players)
        {
            var ids = new List<string>();
            // Blank ids are skipped and the rest are trimmed; FollowPlayers(null) follows nobody.
            if (players != null) foreach (var player in players) if (player != null && !string.IsNullOrWhiteSpace(player.accountId)) ids.Add(player.accountId.Trim());
            lock (_gate) _playerAccounts = ids.ToArray();
        }

        /// <summary>
        /// Signs an account in and keeps it <i>in addition to</i> the ones already signed in (up to
        /// <see cref="MaxSeats"/>). It makes no other account current or un-current. A refusal names
        /// a reason (see <see cref="SeatSignIn"/>).
        /// </summary>
        public Task<SeatSignIn> SignInSeatAsync(
            string email, string password, CancellationToken cancellation = default, bool remember = false)
        {
            // Fails without starting a task; the failure comes back already completed.
            if (!Configured) return Task.FromResult(new SeatSignIn(
                CloudResult.Failed("The cloud is switched off. Set the cloud address on the ACCOUNT screen.", "server_error"),
                null));
            // The device name is read now, on the caller's thread, not inside the task.
            var device = _deviceName;
            return Task.Run(() => SeatAsync(session => session.SignInAsync(email, password, device, cancellation), remember), cancellation);
        }

        /// <summary>Starts a new account. Never changes who is signed in. The emailed code is
        /// redeemed through <see cref="ConfirmRegistrationSeatAsync"/>.</summary>
        public Task<CloudValue<RegisterPending>> StartRegistrationAsync(
            string email, string password, string displayName, string monitorId,
            CancellationToken cancellation = default)
        {
            if (!Configured) return Task.FromResult(CloudValue<RegisterPending>.Failed(CloudResult.Failed(
                "The cloud is switched off. Set the cloud address on the ACCOUNT screen.", "server_error")));
            // Refused before the cloud is asked, so a full computer does not start an account it
            // cannot seat.
            if (SeatsFull())
                return Task.FromResult(CloudValue<RegisterPending>.Failed(CloudResult.Failed(FullMessage(), "server_error")));
            // This session is never seated; the account is signed in only later, through
            // ConfirmRegistrationSeatAsync.
            var session = new CloudSession(_transport, null) { DeviceId = _deviceId, DeviceName = _deviceName };
            return Task.Run(() => session.RegisterAsync(email, password, displayName, monitorId, cancellation), cancellation);
        }

        /// <summary>Redeems the code from the account's email and signs that account in.</summary>
        public Task<SeatSignIn> ConfirmRegistrationSeatAsync(
            string email, string code, CancellationToken cancellation = default, bool remember = false)
        {
            if (!Configured) return Task.FromResult(new SeatSignIn(
                CloudResult.Failed("The cloud is switched off. Set the cloud address on the ACCOUNT screen.", "server_error"),
                null));
            return Task.Run(() => SeatAsync(session => session.ConfirmRegistrationAsync(email, code, cancellation), remember), cancellation);
        }

        /// <summary>
        /// Signs one seat out: it leaves this list at once, and the cloud is told once the seat's
        /// round posts have ended, so a round is never lost to its own player signing out. A second
        /// call joins the sign-out already running.
        /// </summary>
        public Task SignOutSeatAsync(CloudSeat seat, CancellationToken cancellation = default)
        {
            if (seat == null) return Task.CompletedTask;
            // The seat leaves the list at once, even while its round posts are still running.
            // Release returns true only for the call that removed it, so Changed fires once per
            // sign-out.
            var removed = Release(seat);
            if (removed)
            {
                GolfLog.Info(LogCategory, "Signed out " + seat.DisplayName + ".");
                var c = Changed;
                if (c != null) c();
            }

            Task perform;
            lock (_gate)
            {
                // A sign-out already running for this seat is handed back rather than started a
                // second time.
                if (_leaving.TryGetValue(seat, out perform)) return perform;
                // The seat was already gone from the list and is no longer signed in, so there is
                // nothing left to tell the cloud.
                if (!removed && !seat.IsSignedIn) return Task.CompletedTask;
                // The task is started and recorded inside the lock, so a second caller arriving
                // now finds it in _leaving.
                perform = Task.Run(() => SignOutWhenIdleAsync(seat, cancellation));
                _leaving[seat] = perform;
            }
            // Only the bookkeeping is done here; the caller observes the outcome.
            perform.ContinueWith(_ => { lock (_gate) _leaving.Remove(seat); },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // The same task is returned to every caller, and it ends only once the cloud has been
            // told or the attempt was cut short.
            return perform;
        }

        /// <summary>Signs out every seat whose account belongs to none of the players; an empty
        /// player list signs every seat out.</summary>
        public Task SignOutUnlinkedSeatsAsync(IEnumerable<PlayerProfile> players, CancellationToken cancellation = default)
        {
            var ids = new List<string>();
            // Blank ids are skipped, so a player without an account protects no seat.
            if (players != null) foreach (var player in players) if (player != null && !string.IsNullOrWhiteSpace(player.accountId)) ids.Add(player.accountId);

            var tasks = new List<Task>();
            foreach (var seat in SignedInSeats)
            {
                var recorded = false;
                // Checks every id, so a seat is kept as long as any player matches it.
                foreach (var id in ids) recorded |= seat.Is(id);
                if (!recorded) tasks.Add(SignOutSeatAsync(seat, cancellation));
            }
            // Completes when every started sign-out has ended; with none started, it is already
            // complete.
            return tasks.Count == 0 ? Task.CompletedTask : Task.WhenAll(tasks);
        }

        /// <summary>The session of the menu's account (<see cref="MenuSeat"/>); null while nobody is signed in.</summary>
        public CloudSession Session { get { return MenuSeat?.Session; } }
        /// <summary>The cloud's API for the menu's account; null while no account is signed in.</summary>
        public CloudApiClient Client { get { return MenuSeat?.Client; } }
        /// <summary>
        /// True exactly when some account is signed in, since MenuSeat falls back to any signed-in
        /// seat.
        /// </summary>
        public bool IsSignedIn { get { return MenuSeat != null; } }
        /// <summary>The menu's account's plan; Unpaid while nobody is signed in.</summary>
        public PlanTier Tier { get { return MenuSeat?.Tier ?? PlanTier.Free; } }
        public AccountSummary Account { get { return MenuSeat?.Account; } }

        /// <summary>Whether shots may be entered by hand: only while nobody is signed in, or every
        /// signed-in account is a developer's.</summary>
        public bool MayEnterShotsByHand
        {
            get
            {
                // A single signed-in account that is not a developer's is enough to turn hand
                // entry off.
                foreach (var seat in SignedInSeats) if (seat.IsSignedIn && !seat.IsDeveloper) return false;
                return true;
            }
        }

        /// <summary>
        /// Whether the menu's account's plan allows the feature, as far as this computer knows. It
        /// only decides whether to <i>ask</i>; the cloud still decides.
        /// </summary>
        public bool Allows(PlanFeature feature) { var seat = MenuSeat; return seat != null && seat.Allows(feature); }

        /// <summary>
        /// Why the feature is not available, explained against the menu's account; see
        /// <see cref="Explain(PlanFeature, CloudSeat)"/>.
        /// </summary>
        public string Explain(PlanFeature feature) { return Explain(feature, MenuSeat); }

        /// <summary>
        /// Why the feature is not available to <paramref name="seat"/>. Empty where it is allowed,
        /// so a caller can ask unconditionally.
        /// </summary>
        public string Explain(PlanFeature feature, CloudSeat seat)
        {
            // An allowed feature gives an empty string. Otherwise the reasons are tried in order:
            // cloud off, then signed out, then plan.
            if (seat != null && seat.IsSignedIn && seat.Allows(feature)) return string.Empty;
            if (!Configured) return "The cloud is switched off. Set the cloud address on the ACCOUNT screen to use it.";
            if (seat == null || !seat.IsSignedIn) return "Sign in to use the cloud.";
            return PlanRules.Explain(feature);
        }

        /// <summary>
        /// Whether the cloud server is within reach, whether or not anyone is signed in. A bounded
        /// request with its own short timeout, so the status does not hang.
        /// </summary>
        public Task<bool> PingAsync(TimeSpan timeout)
        {
            if (!Configured || _transport == null) return Task.FromResult(false);
            return Task.Run(async () =>
            {
                try
                {
                    // The timeout cancels the request itself, so a server that does not answer
                    // still ends in false.
                    using (var cancel = new CancellationTokenSource(timeout))
                    {
                        // Health needs no signed-in session, so the transport is asked directly.
                        var response = await _transport.SendAsync("GET", "/health", null, null, cancel.Token)
                            .ConfigureAwait(false);
                        return response != null && response.Ok;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>The server's site information, asked anonymously; null when it cannot be
        /// reached or does not answer.</summary>
        public Task<SiteInfo> SiteInfoAsync(TimeSpan timeout)
        {
            if (!Configured || _transport == null) return Task.FromResult<SiteInfo>(null);
            return Task.Run(async () =>
            {
                try
                {
                    using (var cancel = new CancellationTokenSource(timeout))
                    {
                        var served = await CloudApiClient.Anonymous(_transport).SiteAsync(cancel.Token).ConfigureAwait(false);
                        // An answer that is not OK is treated the same as no answer.
                        return served.Ok ? served.Value : null;
                    }
                }
                catch (Exception) { return null; }
            });
        }

        /// <summary>Sends a problem report. Sent as the menu's account when one is signed in;
        /// anonymous otherwise. Never throws: anything short of a receipt is reported as a failure.</summary>
        public Task<CloudValue<ProblemReportReceipt>> SendProblemReportAsync(ProblemReport report, TimeSpan timeout)
        {
            if (!Configured || _transport == null) return Task.FromResult(CloudValue<ProblemReportReceipt>.Failed(
                CloudResult.Failed("The cloud is switched off, so the report can't be sent. Your copy is saved on this computer.", "unreachable")));

            // Read once, so a sign-out mid-send cannot change who sends it.
            var seat = MenuSeat;
            return Task.Run(async () =>
            {
                try
                {
                    using (var cancel = new CancellationTokenSource(timeout))
                        return await (seat != null && seat.IsSignedIn ? seat.Client : CloudApiClient.Anonymous(_transport))
                            .SendProblemReportAsync(report, cancel.Token).ConfigureAwait(false);
                }
                catch (Exception) { return CloudValue<ProblemReportReceipt>.Failed(
                    CloudResult.Failed("The cloud could not be reached.", "unreachable")); }
            });
        }

        /// <summary>Checks the menu's session against the cloud. Forgets the session when the
        /// cloud rejects it.</summary>
        public Task<CloudResult> ValidateSessionAsync()
        {
            return ValidateSessionAsync(MenuSeat);
        }

        /// <summary>Checks an account's session against the cloud. Forgets that account's session
        /// on its own, leaving every other signed-in account alone.</summary>
        public Task<CloudResult> ValidateSessionAsync(CloudSeat seat)
        {
            return Task.Run(async () =>
            {
                // Checked inside the task, so this always returns a task, never null.
                if (seat == null || !seat.IsSignedIn)
                    return CloudResult.Failed("Sign in to continue.", "not_signed_in");
                var response = await seat.Session.SendAsync("GET", "/v1/me/", null).ConfigureAwait(false);
                // Only a rejection of the token itself forgets the seat. Any other failure, such
                // as a server error, keeps it signed in.
                if (response.Status == 401 || response.Status == 403) seat.Session.Forget();
                return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
            });
        }

        /// <summary>Posts a finished round under the menu's account; see
        /// <see cref="SubmitRoundAsync(CloudSeat, RoundSubmission, CancellationToken)"/>.</summary>
        public Task<CloudValue<RoundReceipt>> SubmitRoundAsync(RoundSubmission round, CancellationToken cancellation = default)
        {
            return SubmitRoundAsync(MenuSeat, round, cancellation);
        }

        /// <summary>
        /// Posts a finished round under <paramref name="seat"/>'s account, in the background; the
        /// caller retries when the cloud is unreachable. Null when there is no round, the account
        /// isn't signed in, or its plan does not allow posting rounds.
        /// </summary>
        public Task<CloudValue<RoundReceipt>> SubmitRoundAsync(
            CloudSeat seat, RoundSubmission round, CancellationToken cancellation = default)
        {
            // This returns null rather than a task, so callers must check for null before
            // awaiting.
            if (seat == null || !seat.IsSignedIn || !seat.Allows(PlanFeature.CloudRounds) || round == null) return null;
            Task<CloudValue<RoundReceipt>> perform;
            lock (_gate)
            {
                // Recorded under the lock, so a sign-out of this seat sees the post and waits for it.
                if (!_seats.Contains(seat)) return null; // signed out since the caller read it
                perform = Task.Run(() => seat.Client.SubmitRoundAsync(round, cancellation), cancellation);
                List<Task> posts;
                if (!_posts.TryGetValue(seat, out posts)) _posts[seat] = posts = new List<Task>();
                posts.Add(perform);
            }
            // Each post removes itself when it ends. The seat's entry goes with the last post, so
            // PostsFor then returns null.
            perform.ContinueWith(_ =>
            {
                lock (_gate)
                    if (_posts.TryGetValue(seat, out var posts) && posts.Remove(perform) && posts.Count == 0)
                        _posts.Remove(seat);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return perform;
        }

        /// <summary>The menu account's round history; see
        /// <see cref="RoundHistoryAsync(CloudSeat, int, CancellationToken)"/>.</summary>
        public Task<CloudValue<RoundHistory>> RoundHistoryAsync(int limit = 50, CancellationToken cancellation = default)
        {
            return RoundHistoryAsync(MenuSeat, limit, cancellation);
        }

        /// <summary>
        /// The account's round history, up to <paramref name="limit"/> rounds. Null when
        /// <paramref name="seat"/> isn't signed in.
        /// </summary>
        public Task<CloudValue<RoundHistory>> RoundHistoryAsync(
            CloudSeat seat, int limit = 50, CancellationToken cancellation = default)
        {
            // Like the other seat calls, this returns null rather than a failed task when the seat
            // is not signed in.
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.RoundHistoryAsync(limit, cancellation), cancellation);
        }

        /// <summary>One round in full, from its id.</summary>
        public Task<CloudValue<RoundReplay>> RoundReplayAsync(
            CloudSeat seat, string roundId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.RoundReplayAsync(roundId, cancellation), cancellation);
        }

        /// <summary>A friend's recent rounds, as far as the cloud lets the account see them.</summary>
        public Task<CloudValue<RoundHistory>> FriendRoundsAsync(
            CloudSeat seat, string accountId, int limit = 20, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.FriendRoundsAsync(accountId, limit, cancellation), cancellation);
        }

        // ---- Courses ------------------------------------------------------------

        /// <summary>The courses the menu's account has uploaded; see
        /// <see cref="MyCoursesAsync(CloudSeat, CancellationToken)"/>.</summary>
        public Task<CloudValue<CloudCourseList>> MyCoursesAsync(CancellationToken cancellation = default)
        {
            return MyCoursesAsync(MenuSeat, cancellation);
        }

        public Task<CloudValue<CloudCourseList>> MyCoursesAsync(CloudSeat seat, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.MyCoursesAsync(cancellation), cancellation);
        }

        /// <summary>Finds courses by name or club, across the cloud; see
        /// <see cref="BrowseCoursesAsync(CloudSeat, string, int, CancellationToken)"/>.</summary>
        public Task<CloudValue<CloudCourseList>> BrowseCoursesAsync(
            string search, CancellationToken cancellation = default)
        {
            return BrowseCoursesAsync(MenuSeat, search, 50, cancellation);
        }

        /// <summary>Finds courses by name or club, across the cloud.</summary>
        public Task<CloudValue<CloudCourseList>> BrowseCoursesAsync(
            CloudSeat seat, string search, int limit = 50, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.BrowseCoursesAsync(search, limit, cancellation), cancellation);
        }

        /// <summary>Saves a course to the cloud under the menu's account; see
        /// <see cref="SaveCourseAsync(CloudSeat, CourseSpec, string, int, CancellationToken)"/>.</summary>
        public Task<CloudValue<SavedCourse>> SaveCourseAsync(CourseSpec course,
            string courseId = null, int replacesRevision = 0, CancellationToken cancellation = default)
        {
            return SaveCourseAsync(MenuSeat, course, courseId, replacesRevision, cancellation);
        }

        /// <summary>Saves a course to the cloud (new, or a new revision of <paramref name="courseId"/>).
        /// Null when the account isn't signed in or there is no course.</summary>
        public Task<CloudValue<SavedCourse>> SaveCourseAsync(CloudSeat seat, CourseSpec course,
            string courseId = null, int replacesRevision = 0, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn || course == null) return null; // nothing to send it as
            // The course is serialised and read on the caller's thread before the task starts, so
            // later edits to it cannot reach the upload.
            var json = CourseStore.ToJson(course);
            var name = course.name;
            // A course with no hole list counts 0 holes.
            var holes = course.holes?.Count ?? 0;
            var imported = course.IsSurveyed;
            return Task.Run(() => seat.Client.SaveCourseAsync(
                CourseUpload.FromJson(json, name, holes, imported), courseId, replacesRevision, cancellation), cancellation);
        }

        /// <summary>Saves a prepared upload under an account; told apart from the whole-course
        /// overload by its type.</summary>
        public Task<CloudValue<SavedCourse>> SaveCourseAsync(CloudSeat seat, CourseUpload upload,
            string courseId, int replacesRevision, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn || upload == null) return null;
            return Task.Run(() => seat.Client.SaveCourseAsync(upload, courseId, replacesRevision, cancellation),
                cancellation);
        }

        /// <summary>A saved course's whole stored document, for loading into the game; see
        /// <see cref="FetchCourseAsync(CloudSeat, string, CancellationToken)"/>.</summary>
        public Task<CloudValue<FetchedCourse>> FetchCourseAsync(
            string courseId, CancellationToken cancellation = default)
        {
            return FetchCourseAsync(MenuSeat, courseId, cancellation);
        }

        public Task<CloudValue<FetchedCourse>> FetchCourseAsync(
            CloudSeat seat, string courseId, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.FetchCourseAsync(courseId, cancellation), cancellation);
        }

        /// <summary>Publishes or takes back a saved course, under <paramref name="seat"/>'s name.</summary>
        public Task<CloudValue<CloudCourseSummary>> PublishCourseAsync(
            CloudSeat seat, string courseId, bool published, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.PublishCourseAsync(courseId, published, cancellation), cancellation);
        }

        /// <summary>Deletes a saved course the account holds.</summary>
        public Task<CloudResult> DeleteCourseAsync(CloudSeat seat, string courseId, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.DeleteCourseAsync(courseId, cancellation), cancellation);
        }

        /// <summary>Reports a saved course to the cloud, with a reason and an optional note.</summary>
        public Task<CloudValue<CourseReportReceipt>> ReportCourseAsync(
            CloudSeat seat, string courseId, string reason,
            string note = null, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.ReportCourseAsync(courseId, reason, note, cancellation), cancellation);
        }

        /// <summary>One course's index entry; see
        /// <see cref="CourseAsync(CloudSeat, string, CancellationToken)"/>.</summary>
        public Task<CloudValue<CloudCourseSummary>> CourseAsync(string courseId, CancellationToken cancellation = default)
        {
            return CourseAsync(MenuSeat, courseId, cancellation);
        }

        public Task<CloudValue<CloudCourseSummary>> CourseAsync(
            CloudSeat seat, string courseId, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.CourseAsync(courseId, cancellation), cancellation);
        }

        // ---- Tournaments --------------------------------------------------------

        /// <summary>Open events; see
        /// <see cref="TournamentsAsync(CloudSeat, TournamentKind?, bool, CancellationToken)"/>.</summary>
        public Task<CloudValue<List<TournamentSummary>>> TournamentsAsync(
            CancellationToken cancellation = default)
        {
            return TournamentsAsync(MenuSeat, null, true, cancellation);
        }

        /// <summary>Events, optionally narrowed by kind and to open ones.</summary>
        public Task<CloudValue<List<TournamentSummary>>> TournamentsAsync(
            CloudSeat seat, TournamentKind? kind, bool openOnly, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.TournamentsAsync(kind, openOnly, cancellation), cancellation);
        }

        /// <summary>The tour week in play right now, if any; see
        /// <see cref="CurrentTourWeekAsync(CloudSeat, CancellationToken)"/>.</summary>
        public Task<CloudValue<TournamentSummary>> CurrentTourWeekAsync(CancellationToken cancellation = default)
        {
            return CurrentTourWeekAsync(MenuSeat, cancellation);
        }

        /// <summary>The tour week in play right now, if any.</summary>
        public Task<CloudValue<TournamentSummary>> CurrentTourWeekAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.CurrentTourWeekAsync(cancellation), cancellation);
        }

        /// <summary>The standings for one event; see
        /// <see cref="LeaderboardAsync(CloudSeat, string, int?, CancellationToken)"/>.</summary>
        public Task<CloudValue<Leaderboard>> LeaderboardAsync(
            string tournamentId, CancellationToken cancellation = default)
        {
            return LeaderboardAsync(MenuSeat, tournamentId, null, cancellation);
        }

        /// <summary>The standings for one event, optionally for one round.</summary>
        public Task<CloudValue<Leaderboard>> LeaderboardAsync(
            CloudSeat seat, string tournamentId, int? round, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.LeaderboardAsync(tournamentId, round, cancellation), cancellation);
        }

        /// <summary>Asks for an event's round to be started; see
        /// <see cref="StartRoundAsync(CloudSeat, string, int, CancellationToken)"/>.</summary>
        public Task<CloudResult> StartRoundAsync(
            string tournamentId, int roundNumber, CancellationToken cancellation = default)
        {
            return StartRoundAsync(MenuSeat, tournamentId, roundNumber, cancellation);
        }

        /// <summary>Asks for an event's round to be started.</summary>
        public Task<CloudResult> StartRoundAsync(
            CloudSeat seat, string tournamentId, int roundNumber, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.StartRoundAsync(tournamentId, roundNumber, cancellation), cancellation);
        }

        /// <summary>The state of a tour week; see
        /// <see cref="TourWeekStateAsync(CloudSeat, string, CancellationToken)"/>.</summary>
        public Task<CloudValue<TourWeekState>> TourWeekStateAsync(
            string tournamentId, CancellationToken cancellation = default)
        {
            return TourWeekStateAsync(MenuSeat, tournamentId, cancellation);
        }

        /// <summary>The state of a tour week, as far as the account may see it.</summary>
        public Task<CloudValue<TourWeekState>> TourWeekStateAsync(
            CloudSeat seat, string tournamentId, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.TourWeekStateAsync(tournamentId, cancellation), cancellation);
        }

        /// <summary>The awards the account has been given; see
        /// <see cref="MyAwardsAsync(CloudSeat, CancellationToken)"/>.</summary>
        public Task<CloudValue<AwardList>> MyAwardsAsync(CancellationToken cancellation = default)
        {
            return MyAwardsAsync(MenuSeat, cancellation);
        }

        /// <summary>The awards the account has been given.</summary>
        public Task<CloudValue<AwardList>> MyAwardsAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.MyAwardsAsync(cancellation), cancellation);
        }

        /// <summary>The season ladder for one year; see
        /// <see cref="SeasonStandingsAsync(CloudSeat, int, int, CancellationToken)"/>.</summary>
        public Task<CloudValue<List<SeasonRow>>> SeasonStandingsAsync(
            int year, CancellationToken cancellation = default)
        {
            return SeasonStandingsAsync(MenuSeat, year, 50, cancellation);
        }

        /// <summary>The season ladder for one year.</summary>
        public Task<CloudValue<List<SeasonRow>>> SeasonStandingsAsync(
            CloudSeat seat, int year, int limit = 50, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.SeasonStandingsAsync(year, limit, cancellation), cancellation);
        }

        /// <summary>The achievements the account has unlocked.</summary>
        public Task<CloudValue<AchievementList>> MyAchievementsAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.MyAchievementsAsync(cancellation), cancellation);
        }

        /// <summary>Saves the account's locker; returns the locker as the cloud kept it.</summary>
        public Task<CloudValue<Locker>> SaveLockerAsync(
            CloudSeat seat, Locker locker, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn || locker == null) return null;
            // A copy, so the caller's locker may change while the request is on its way.
            var copy = new Locker { ball = locker.ball, tracer = locker.tracer, bag = locker.bag, title = locker.title };
            return Task.Run(() => seat.Client.SaveLockerAsync(copy, cancellation), cancellation);
        }

        /// <summary>Asks the cloud for this computer's licence under <paramref name="seat"/>'s
        /// account. Fails cleanly, without throwing, when the seat isn't signed in or the request fails.</summary>
        public Task<CloudValue<LicenseResponse>> LicenseAsync(
            CloudSeat seat, LicenseRequest request, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return Task.FromResult(CloudValue<LicenseResponse>.Failed(
                CloudResult.Failed("Sign in to continue.", "not_signed_in")));
            return Task.Run(async () =>
            {
                try { return await seat.Client.LicenseAsync(request, cancellation).ConfigureAwait(false); }
                catch (Exception error) when (!(error is OperationCanceledException))
                {
                    return CloudValue<LicenseResponse>.Failed(CloudResult.Failed(
                        "The license could not be fetched: " + error.Message, "unreachable"));
                }
            }, cancellation);
        }

        /// <summary>Renews the licence without a signed-in session, asked anonymously.</summary>
        public Task<CloudValue<LicenseResponse>> RenewLicenseAsync(
            LicenseRenewRequest request, CancellationToken cancellation = default)
        {
            // Needs no signed-in session, so asked of the transport directly, in the background.
            if (!Configured || _transport == null) return Task.FromResult(CloudValue<LicenseResponse>.Failed(
                CloudResult.Failed("The cloud is off.", "unreachable")));
            return Task.Run(async () =>
            {
                try { return await CloudApiClient.Anonymous(_transport).RenewLicenseAsync(request, cancellation)
                        .ConfigureAwait(false); }
                catch (Exception error) when (!(error is OperationCanceledException))
                {
                    return CloudValue<LicenseResponse>.Failed(CloudResult.Failed(
                        "The license could not be renewed: " + error.Message, "unreachable"));
                }
            }, cancellation);
        }

        /// <summary>The account's friends and the requests waiting for an answer.</summary>
        public Task<CloudValue<FriendList>> FriendsAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.FriendsAsync(cancellation), cancellation);
        }

        /// <summary>A fresh code the account reads out and the friend types.</summary>
        public Task<CloudValue<FriendList>> NewFriendCodeAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.NewFriendCodeAsync(cancellation), cancellation);
        }

        /// <summary>Asks to be friends with whoever the code belongs to.</summary>
        public Task<CloudValue<AddFriendReceipt>> AddFriendAsync(
            CloudSeat seat, string code, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.AddFriendAsync(code, cancellation), cancellation);
        }

        /// <summary>Accepts a friend request.</summary>
        public Task<CloudResult> AcceptFriendAsync(
            CloudSeat seat, string requestId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.AcceptFriendAsync(requestId, cancellation), cancellation);
        }

        /// <summary>Declines a friend request.</summary>
        public Task<CloudResult> DeclineFriendAsync(
            CloudSeat seat, string requestId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.DeclineFriendAsync(requestId, cancellation), cancellation);
        }

        /// <summary>Withdraws a friend request that is still <i>waiting</i>.</summary>
        public Task<CloudResult> CancelFriendRequestAsync(
            CloudSeat seat, string requestId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.CancelFriendRequestAsync(requestId, cancellation), cancellation);
        }

        /// <summary>Removes a friend.</summary>
        public Task<CloudResult> RemoveFriendAsync(
            CloudSeat seat, string accountId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.RemoveFriendAsync(accountId, cancellation), cancellation);
        }

        /// <summary>The account's matches.</summary>
        public Task<CloudValue<MatchList>> MyMatchesAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.MyMatchesAsync(cancellation), cancellation);
        }

        /// <summary>Everything about one match, up to and including its result.</summary>
        public Task<CloudValue<MatchView>> MatchAsync(
            CloudSeat seat, string matchId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.MatchAsync(matchId, cancellation), cancellation);
        }

        /// <summary>Sets a match up.</summary>
        public Task<CloudValue<MatchView>> CreateMatchAsync(
            CloudSeat seat, CreateMatchRequest request, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.CreateMatchAsync(request, cancellation), cancellation);
        }

        /// <summary>Accepts an invitation to a match.</summary>
        public Task<CloudResult> AcceptMatchAsync(
            CloudSeat seat, string matchId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.AcceptMatchAsync(matchId, cancellation), cancellation);
        }

        /// <summary>Turns an invitation to a match down.</summary>
        public Task<CloudResult> DeclineMatchAsync(
            CloudSeat seat, string matchId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.DeclineMatchAsync(matchId, cancellation), cancellation);
        }

        /// <summary>Steps the account out of a match.</summary>
        public Task<CloudResult> LeaveMatchAsync(
            CloudSeat seat, string matchId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.LeaveMatchAsync(matchId, cancellation), cancellation);
        }

        /// <summary>Cancels a match.</summary>
        public Task<CloudResult> CancelMatchAsync(
            CloudSeat seat, string matchId, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.CancelMatchAsync(matchId, cancellation), cancellation);
        }

        /// <summary>Invites players to a match.</summary>
        public Task<CloudResult> InviteToMatchAsync(
            CloudSeat seat, string matchId, IEnumerable<string> accountIds,
            CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            // Copied now, not when the task runs, because the caller's list is its own and
            // could change before the request is made.
            var ids = accountIds == null ? new List<string>() : new List<string>(accountIds);
            return Task.Run(() => seat.Client.InviteToMatchAsync(matchId, ids, cancellation), cancellation);
        }

        /// <summary>A room to play a round together in.</summary>
        public Task<CloudValue<LobbyView>> CreateLobbyAsync(
            CloudSeat seat, CreateLobbyRequest request, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.CreateLobbyAsync(request, cancellation), cancellation);
        }

        /// <summary>Joins a lobby by its code, with the player's handedness.</summary>
        public Task<CloudValue<LobbyView>> JoinLobbyAsync(
            CloudSeat seat, string code, Handedness handedness, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.JoinLobbyAsync(code, handedness, cancellation), cancellation);
        }

        /// <summary>Invites players to a lobby.</summary>
        public Task<CloudResult> InviteToLobbyAsync(
            CloudSeat seat, string code, IEnumerable<string> accountIds,
            CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            // Copied now for the same reason as in InviteToMatchAsync; a null list sends no ids.
            var ids = accountIds == null ? new List<string>() : new List<string>(accountIds);
            return Task.Run(() => seat.Client.InviteToLobbyAsync(code, ids, cancellation), cancellation);
        }

        /// <summary>Lobbies the account has been invited to.</summary>
        public Task<CloudValue<LobbyInviteList>> LobbyInvitesAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (!SignedIn(seat)) return null;
            return Task.Run(() => seat.Client.LobbyInvitesAsync(cancellation), cancellation);
        }

        static bool SignedIn(CloudSeat seat)
        {
            return seat != null && seat.IsSignedIn;
        }

        /// <summary>Signs out the menu's account (see <see cref="MenuSeat"/>).</summary>
        public Task SignOutAsync(CancellationToken cancellation = default)
        {
            return SignOutSeatAsync(MenuSeat, cancellation);
        }

        /// <summary>
        /// Sends the player's profile (name, handedness, tees and club carries) to the cloud under
        /// the menu's account; see
        /// <see cref="SyncProfileAsync(CloudSeat, PlayerProfile, string, CancellationToken)"/>.
        /// </summary>
        public Task<CloudValue<ProfileSyncResponse>> SyncProfileAsync(
            PlayerProfile player, string monitorId, CancellationToken cancellation = default)
        {
            return SyncProfileAsync(MenuSeat, player, monitorId, cancellation);
        }

        /// <summary>
        /// Sends the player's profile to the cloud under <paramref name="seat"/>'s account. Null when
        /// the seat isn't signed in, its plan does not allow it, or there is no player.
        /// </summary>
        public Task<CloudValue<ProfileSyncResponse>> SyncProfileAsync(
            CloudSeat seat, PlayerProfile player, string monitorId, CancellationToken cancellation = default)
        {
            // Profile sync is allowed only by the Achievements feature of the plan.
            if (seat == null || !seat.IsSignedIn || !seat.Allows(PlanFeature.ProfileSync) || player == null) return null;
            var request = new ProfileSyncRequest
            {
                displayName = player.name,
                handedness = player.handedness,
                tees = player.tees,
                monitorId = monitorId,
                // A copy: the caller may change the player's distances while the post is on its way.
                carries = new Dictionary<string, double>(player.carries ?? new Dictionary<string, double>()),
                updatedUtc = DateTime.UtcNow
            };
            return Task.Run(() => seat.Client.SyncProfileAsync(request, cancellation), cancellation);
        }

        /// <summary>The account's sessions, for the players screen.</summary>
        public Task<CloudValue<SessionList>> SessionsAsync(
            CloudSeat seat, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.SessionsAsync(cancellation), cancellation);
        }

        /// <summary>Revokes one of the account's sessions; see
        /// <see cref="CloudApiClient.RevokeSessionAsync"/>.</summary>
        public Task<CloudResult> RevokeSessionAsync(
            CloudSeat seat, string sessionId, CancellationToken cancellation = default)
        {
            if (seat == null || !seat.IsSignedIn) return null;
            return Task.Run(() => seat.Client.RevokeSessionAsync(sessionId, cancellation), cancellation);
        }

        /// <summary>
        /// Ends the service: every account not kept for next time is signed out, each bounded by
        /// <see cref="DisposeSignOutTimeout"/>, and the transport is released once those sign-outs
        /// (and any already running) have ended.
        /// </summary>
        public void Dispose()
        {
            CloudSeat[] accounts;
            Task[] leaving;
            lock (_gate)
            {
                // Quit, unload and destroy may each call Dispose(); the flag, read and set under
                // the lock, lets only the first one through.
                if (_disposed) return; // one of the quit, unload and destroy handlers is enough
                _disposed = true;
                // The list is emptied under the lock, so no reader sees a seat that is being torn
                // down, and any sign-in finishing later sees _disposed and backs out.
                accounts = _seats.ToArray();
                _seats.Clear();
                _snapshot = new CloudSeat[0];
                leaving = new Task[_leaving.Count];
                // Sign-outs already started by SignOutSeatAsync are collected too, so the
                // transport is not released underneath them.
                _leaving.Values.CopyTo(leaving, 0); // sign-outs already in flight
            }
            // Ends every wait on round posts now, so each pending sign-out moves on to telling the
            // cloud.
            _stopWaiting.Cancel();
            // From here, any sign-out still talking to the cloud after DisposeSignOutTimeout is
            // cancelled and then forgets its session locally.
            _disposeCut.CancelAfter(DisposeSignOutTimeout);
            // A separate source, so each sign-out started here is bounded by
            // DisposeSignOutTimeout; it is disposed once they all end.
            var timeout = new CancellationTokenSource(DisposeSignOutTimeout);

            var remaining = new List<Task>(leaving);
            foreach (var seat in accounts)
            {
                seat.Unwatch();
                // A remembered account is deliberately not signed out, because its stored token is
                // what signs it back in on the next launch. Signing it out here would void that
                // token.
                if (seat.IsSignedIn && !seat.Session.Remembered)
                {
                    // Collected so WaitForSignOuts can wait for them; the timeout bounds each.
                    try { remaining.Add(seat.Session.SignOutAsync(false, timeout.Token)); }
                    catch (Exception error)
                    {
                        GolfLog.Warn(LogCategory, "The cloud was not told about " + seat.DisplayName + "'s sign-out: " + error.Message);
                        // When the sign-out cannot even start, the token is still dropped locally.
                        seat.Session.Forget();
                    }
                }
            }

            // Only a transport this service created is released; the test constructor's transport
            // belongs to the caller.
            var device = _ownedTransport;
            // The transport is released only after every sign-out using it has ended. With none
            // pending, it is released at once and _disposeSignOuts is already complete, so
            // WaitForSignOuts returns immediately.
            if (remaining.Count == 0)
            {
                timeout.Dispose();
                device?.Dispose();
                _disposeSignOuts = Task.CompletedTask;
            }
            else
            {
                // The continuation releases the transport after every sign-out has ended, whether
                // it succeeded, failed or was cancelled.
                _disposeSignOuts = Task.WhenAll(remaining)
                    .ContinueWith(_ => { timeout.Dispose(); device?.Dispose(); }, TaskScheduler.Default);
            }
            // Listeners hear about it only when accounts actually left.
            if (accounts.Length != 0) { var c = Changed; if (c != null) c(); }
        }

        /// <summary>
        /// Waits up to <paramref name="wait"/> for the sign-outs Dispose() left running. Returns
        /// immediately when there is nothing in flight.
        /// </summary>
        public void WaitForSignOuts(TimeSpan wait)
        {
            // Null before Dispose() runs; then it returns at once.
            var pending = _disposeSignOuts;
            if (pending == null || pending.IsCompleted) return;
            // The wait is bounded, so quitting never blocks longer than the time it is given. A
            // sign-out that failed surfaces as an AggregateException, which is swallowed because
            // nothing is left to do with it.
            try { pending.Wait(wait); }
            catch (AggregateException) { /* a failed sign-out needs nothing more here */ }
        }

        #region Helpers

        /// <summary>
        /// Signs one account in and keeps it on this computer <i>in addition to</i> the accounts
        /// already here. Refuses when the computer is full or the account is already here.
        /// </summary>
        async Task<SeatSignIn> SeatAsync(Func<CloudSession, Task<CloudResult>> signIn, bool remember = false)
        {
            // This is a cheap early refusal made before any network call. It is checked again
            // under the lock once the sign-in answers, because other sign-ins may have filled the
            // places meanwhile.
            if (SeatsFull()) return new SeatSignIn(CloudResult.Failed(FullMessage(), "server_error"), null);

            // Every attempt gets a fresh session, so a refused sign-in never touches a seat that
            // is already signed in.
            var seat = new CloudSeat(new CloudSession(_transport, null) { DeviceId = _deviceId, DeviceName = _deviceName });

            // Shared transport; the session keeps its own token.
            var result = await signIn(seat.Session).ConfigureAwait(false);
            if (!result.Ok) return new SeatSignIn(result, null);

            CloudSeat already = null;
            var full = false;
            bool disposed;
            // Disposal, duplicate and capacity are all decided in one locked step with the add.
            // Two sign-ins racing for the last place therefore cannot both be kept.
            lock (_gate)
            {
                disposed = _disposed;
                if (!disposed)
                {
                    foreach (var other in _seats)
                        if (other.IsSignedIn && other.Is(seat.AccountId)) { already = other; break; }
                    // The count covers signed-in seats only, so a seat whose session has lapsed
                    // does not take up a place.
                    full = already == null && CountSignedIn() >= MaxSeats;
                    if (already == null && !full)
                    {
                        _seats.Add(seat);
                        _snapshot = _seats.ToArray();
                        // Watched under the lock together with the add, so a seat is never in the
                        // list without its change handler.
                        seat.Watch(() => OnSeatChanged(seat));
                    }
                }
            }

            // Each of these cases leaves a live session at the cloud that no seat holds, so it is
            // signed out before any refusal is returned.
            if (disposed || already != null || full)
            {
                // Not kept: the new session is signed out again so the cloud does not keep a session
                // nobody has.
                await seat.Session.SignOutAsync(false, CancellationToken.None).ConfigureAwait(false);
                if (disposed)
                    return new SeatSignIn(
                        CloudResult.Failed("The cloud server was changed while you were signing in. Sign in again.", "server_error"),
                        null);
                if (full) return new SeatSignIn(CloudResult.Failed(FullMessage(), "server_error"), null);
                // The existing seat is returned alongside AlreadySeatedCode, so a caller can treat
                // the attempt as joining that account.
                return new SeatSignIn(
                    CloudResult.Failed(already.DisplayName + " is already signed in on this machine.",
                        AlreadySeatedCode),
                    already);
            }
            GolfLog.Info(LogCategory, "Signed in as " + seat.DisplayName + " (" + PlanRules.DisplayName(seat.Tier) + ").");
            // Remembered only after the seat is in the list, since Remember refuses a seat that is
            // not signed in.
            if (remember) Remember(seat, true);
            // The licence fetch is awaited before Changed fires and before the sign-in reports
            // success, so listeners see the seat with its licence already asked for.
            if (FetchesLicenseOnSignIn && GameLicense.ShouldAsk(seat.AccountId)) await GameLicense.FetchAsync(this, seat).ConfigureAwait(false);
            { var c = Changed; if (c != null) c(); }
            return new SeatSignIn(CloudResult.Succeeded(), seat);
        }

        /// <summary>
        /// Waits out the account's round posts (bounded by <see cref="SignOutPostWait"/>, and cut
        /// short on disposal) and then tells the cloud. A sign-out cut short by disposal forgets the
        /// session locally.
        /// </summary>
        async Task SignOutWhenIdleAsync(CloudSeat seat, CancellationToken cancellation)
        {
            // PostsFor returns null when the seat has no round posts running, so the common
            // sign-out goes straight to the cloud without any wait.
            var posting = PostsFor(seat);
            if (posting != null)
            {
                LannoRex.Core.GolfLog.Info(LogCategory, seat.DisplayName + " is signed out at the cloud once their round has been posted.");
                // Linked to both the caller's token and _stopWaiting, so disposal ends the wait at
                // once rather than holding the game open for up to SignOutPostWait.
                var wait = CancellationTokenSource.CreateLinkedTokenSource(_stopWaiting.Token, cancellation);
                // Whichever ends first wins. If the posts end after 2 seconds, the sign-out goes
                // ahead then; if they hang, it goes ahead after 30. Cancelling the linked source
                // afterwards ends the pending delay so it does not keep running. If the delay
                // itself is cancelled, Task.WhenAny still completes without throwing.
                try { await Task.WhenAny(posting, Task.Delay(SignOutPostWait, wait.Token)).ConfigureAwait(false); wait.Cancel(); }
                finally { wait?.Dispose(); }
            }

            // Linked to _disposeCut, so once Dispose() has allowed DisposeSignOutTimeout, this
            // request is cut off as well.
            var web = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _disposeCut.Token);
            // A cut-short sign-out still drops the token locally, so the seat is never left half
            // signed in.
            try { await seat.Session.SignOutAsync(false, web.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { seat.Session.Forget(); }
            finally { web?.Dispose(); }
        }

        /// <summary>The seat's round posts still running, or null when there are none (the common
        /// path); the task waits until they all end.</summary>
        Task PostsFor(CloudSeat seat)
        {
            Task[] posts;
            lock (_gate)
            {
                // A seat with no entry, or an empty one, has nothing to wait for.
                if (!_posts.TryGetValue(seat, out var running) || running.Count == 0) return null;
                posts = running.ToArray();
            }
            // A post that failed is retried by the caller; the wait only needs them to end.
            return Task.WhenAll(posts).ContinueWith(all => { var _ = all.Exception; },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// A seat's session changed on its own; one that is no longer signed in leaves this computer.
        /// </summary>
        void OnSeatChanged(CloudSeat seat)
        {
            // After disposal the list is already empty, and a late change must not fire Changed
            // again.
            lock (_gate) if (_disposed) return;
            // A session that lapsed or was forgotten on its own leaves the list, freeing its
            // place.
            if (!seat.IsSignedIn) Release(seat);
            var c = Changed;
            if (c != null) c();
        }

        /// <summary>
        /// Returns true only for the one call that actually removed the seat; the caller announces
        /// the sign-out on that.
        /// </summary>
        bool Release(CloudSeat seat)
        {
            lock (_gate)
            {
                if (!_seats.Remove(seat)) return false;
                _snapshot = _seats.ToArray();
            }
            // Unwatched outside the lock, after the removal is visible to readers.
            seat.Unwatch();
            return true;
        }

        bool SeatsFull()
        {
            // Only signed-in seats count toward MaxSeats.
            lock (_gate) return CountSignedIn() >= MaxSeats;
        }

        /// <summary>The number of <i>signed-in</i> accounts; only ever called under the lock.</summary>
        int CountSignedIn()
        {
            var count = 0;
            // Seats whose session has lapsed but which have not yet been released are not counted.
            foreach (var seat in _seats) if (seat.IsSignedIn) count++;
            return count;
        }

        static string FullMessage()
        {
            // The number in this message matches MaxSeats.
            return "Four players are signed in already. Sign one of them out first.";
        }
        #endregion
    }
}
