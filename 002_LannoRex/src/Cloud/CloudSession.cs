using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// Holds the signed-in account: keeps the access token fresh, remembers it between runs, and
    /// offers the handful of account operations the dashboard and the desktop share.
    /// </summary>
    public sealed class CloudSession
    {
        public const string FileName = "cloud-session.json";

        const string LogCategory = "Cloud";

        // How much of an access token's life is left before it is renewed rather than used.
        // The server clock decides the lifetime, so this only has to cover the round trip here.
        static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(2);

        // Passed where no generation applies, so a sign-in adopted here always takes part.
        const int AnyGeneration = -1;

        readonly ICloudTransport _transport;
        readonly string _sessionPath;

        // Only one renewal at a time: every login here rotates the refresh token, so two
        // renewals racing would leave one of them holding a token that is already spent.
        readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the token fields, Account and _generation; it is held only for short copies and
        /// never across an await.
        /// </summary>
        readonly object _gate = new object();

        // Bumped whenever the signed-in account changes or is dropped, so a refresh that was
        // already in flight cannot adopt tokens from an account the user has since signed out of.
        int _generation;

        string _accessToken;
        DateTime _accessExpiresUtc;
        string _refreshToken;
        DateTime _refreshExpiresUtc;

        /// <summary>
        /// Identifies the device in the account. The desktop supplies a stable one.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;

        /// <summary>
        /// The name this device is listed under while it is signed in.
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;

        public CloudSession(ICloudTransport transport, string sessionPath)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _sessionPath = sessionPath;
        }

        public AccountSummary Account { get; private set; }

        /// <summary>
        /// Both are needed: a restored account without a refresh token could never be renewed.
        /// </summary>
        public bool IsSignedIn => Account != null && !string.IsNullOrEmpty(_refreshToken);

        public PlanTier Tier => Account?.tier ?? PlanTier.Free;

        /// <summary>
        /// The signed-in account is marked as a developer's.
        /// </summary>
        public bool IsDeveloper => Account != null && Account.isDeveloper;

        public bool Allows(PlanFeature feature) => PlanRules.Allows(Tier, feature);

        /// <summary>
        /// Raised whenever the signed-in state changes.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Where a remembered account's session lives between runs. Optional: without one, a sign-in
        /// lasts only until this object is discarded.
        /// </summary>
        public ISessionStore Store { get; set; }

        public bool Remembered => Store != null;

        /// <summary>
        /// What would need to be written to remember this session, or null when there is nothing to
        /// remember: signed out, or no token to restore it with.
        /// </summary>
        public SessionSnapshot Snapshot()
        {
            lock (_gate)
            {
                if (Account == null || string.IsNullOrEmpty(_refreshToken)) return null;
                return new SessionSnapshot
                {
                    refreshToken = _refreshToken,
                    refreshExpiresUtc = _refreshExpiresUtc,
                    account = Account,
                };
            }
        }

        /// <summary>
        /// Writes the current session, if there is one, to the store.
        /// </summary>
        public void PersistNow()
        {
            SessionSnapshot snapshot = Snapshot();
            if (snapshot != null) Store?.Save(snapshot);
        }

        /// <summary>
        /// Adopts a session written by Snapshot, without the network. The access token is left to the
        /// ordinary renewal. Returns false when there was nothing usable in the snapshot.
        /// </summary>
        public bool Restore(SessionSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrEmpty(snapshot.refreshToken) || snapshot.account == null)
                return false;
            // A default expiry means none was recorded and is taken as still valid; only a known
            // past expiry is refused, and the stored copy is removed so it is not offered again.
            if (snapshot.refreshExpiresUtc != default && snapshot.refreshExpiresUtc <= DateTime.UtcNow)
            {
                Store?.Delete();
                return false;
            }

            lock (_gate)
            {
                _refreshToken = snapshot.refreshToken;
                _refreshExpiresUtc = snapshot.refreshExpiresUtc;
                Account = snapshot.account;
                // The access token is never stored, so the first request after a restore always
                // renews.
                _accessToken = null;
                _accessExpiresUtc = DateTime.MinValue;
            }
            Changed?.Invoke();
            return true;
        }

        // --- account operations ---

        /// <summary>
        /// Starts an account. Nothing is created, and nothing is signed in, until
        /// <see cref="ConfirmRegistrationAsync"/> is given the code that was mailed.
        /// </summary>
        public async Task<CloudValue<RegisterPending>> RegisterAsync(
            string email, string password, string displayName, string monitorId,
            CancellationToken cancellation = default)
        {
            RegisterRequest request = new RegisterRequest
            {
                email = email,
                password = password,
                displayName = displayName,
                monitorId = monitorId,
                deviceId = DeviceId ?? string.Empty,
                deviceName = DeviceName ?? string.Empty,
                withCode = true,
            };
            CloudResponse response = await _transport
                .SendAsync("POST", "/v1/auth/register", null, CloudJson.Write(request), cancellation)
                .ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<RegisterPending>.Failed(response);

            // Only a 202 carrying a pending registration means a code was mailed; any other
            // answer is reported as a failure.
            RegisterPending pending = response.Status == 202
                ? CloudJson.Read<RegisterPending>(response.Body)
                : null;
            if (pending == null || !pending.pending)
            {
                return CloudValue<RegisterPending>.Failed(
                    CloudResult.Failed("The cloud did not send a code. Try again in a moment.", "server_error"));
            }

            // Falls back to the address typed when the server names none.
            if (string.IsNullOrWhiteSpace(pending.email)) pending.email = email ?? string.Empty;
            if (string.IsNullOrWhiteSpace(pending.message))
                pending.message = $"We sent a 6-digit code to {pending.email}. Type it here to finish making your account.";
            return CloudValue<RegisterPending>.Succeeded(pending);
        }

        /// <summary>
        /// Sends the code <see cref="RegisterAsync"/> mailed and, when it is right, makes the account
        /// and signs it in.
        /// </summary>
        public async Task<CloudResult> ConfirmRegistrationAsync(
            string email, string code, CancellationToken cancellation = default)
        {
            RegisterConfirmRequest request = new RegisterConfirmRequest
            {
                email = email ?? string.Empty,
                code = code ?? string.Empty,
                deviceId = DeviceId ?? string.Empty,
                deviceName = DeviceName ?? string.Empty,
            };
            CloudResponse response = await _transport
                .SendAsync("POST", "/v1/auth/register/confirm", null, CloudJson.Write(request), cancellation)
                .ConfigureAwait(false);
            return Adopt(response);
        }

        public async Task<CloudResult> SignInAsync(string email, string password, string deviceName,
            CancellationToken cancellation = default)
        {
            SignInRequest request = new SignInRequest
            {
                email = email,
                password = password,
                deviceName = deviceName,
                deviceId = DeviceId ?? string.Empty
            };
            CloudResponse response = await _transport.SendAsync(
                "POST", "/v1/auth/signin", null, CloudJson.Write(request), cancellation).ConfigureAwait(false);
            return Adopt(response);
        }

        /// <summary>
        /// Ends this device's sign-in (or every sign-in the account has). Local sign-out always
        /// happens; a cloud that cannot be reached only means the old refresh token is not told.
        /// </summary>
        public async Task SignOutAsync(bool allDevices = false, CancellationToken cancellation = default)
        {
            // A cancelled wait skips telling the cloud, but Forget below still runs, so local
            // sign-out happens even then.
            bool locked;
            try
            {
                await _refreshLock.WaitAsync(cancellation).ConfigureAwait(false);
                locked = true;
            }
            catch (OperationCanceledException)
            {
                locked = false;
            }
            try
            {
                if (locked)
                {
                    string refreshToken;
                    string accessToken;
                    lock (_gate)
                    {
                        refreshToken = _refreshToken;
                        accessToken = _accessToken;
                    }
                    if (!string.IsNullOrEmpty(refreshToken))
                        await EndAtCloudAsync(refreshToken, accessToken, allDevices, cancellation).ConfigureAwait(false);
                    // Dropped while the renewal lock is held, so a renewal waiting on the lock
                    // sees no refresh token and does nothing.
                    Drop();
                }
            }
            finally
            {
                if (locked)
                    _refreshLock.Release();
            }
            // Runs even when the lock was not taken, clearing the tokens, the saved file and the
            // store, and raising Changed.
            Forget();
        }

        /// <summary>
        /// Clears the session here without talking to the cloud: the refresh token is not revoked
        /// there, only forgotten on this machine.
        /// </summary>
        public void Forget()
        {
            Drop();
            Delete();
            Changed?.Invoke();
        }

        // Clears the adopted account without persisting or notifying, so a sign-out and a forget
        // cannot each write over what the other did to the stored session.
        void Drop()
        {
            lock (_gate)
            {
                // Any renewal that captured the old generation is now refused by TryAdopt and
                // IsStill.
                _generation++;
                _accessToken = null;
                _refreshToken = null;
                _refreshExpiresUtc = default;
                _accessExpiresUtc = DateTime.MinValue;
                Account = null;
            }
        }

        // The cloud is told, not asked: a refusal or a timeout only means the old refresh token
        // is not revoked, so it sits out its own lifetime and changes nothing here.
        async Task EndAtCloudAsync(string refreshToken, string accessToken, bool allDevices,
            CancellationToken cancellation)
        {
            SignOutRequest request = new SignOutRequest
            {
                refreshToken = refreshToken,
                allDevices = allDevices
            };
            try
            {
                await _transport.SendAsync("POST", "/v1/auth/signout",
                    accessToken, CloudJson.Write(request), cancellation).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                GolfLog.Warn(LogCategory, "The cloud was not told about the sign-out: " + ex.Message);
            }
        }

        /// <summary>
        /// A usable access token, renewing the session if the one held is near expiry. Null when
        /// nobody is signed in or the session has ended. The token is the one GetBytesAsync and
        /// friends attach themselves, for a caller whose request this object does not envelope.
        /// </summary>
        public async Task<string> AccessTokenAsync(CancellationToken cancellation = default)
        {
            Renewed result = await TokenAsync(cancellation).ConfigureAwait(false);
            return result.Token;
        }

        async Task<Renewed> TokenAsync(CancellationToken cancellation)
        {
            // Read without the lock as a quick check; it is read again under the lock before any
            // renewal.
            if (string.IsNullOrEmpty(_refreshToken))
                return Renewed.None;
            // With a 2-minute margin, a token expiring at 12:01:30 is renewed at 11:59:45 rather
            // than used.
            if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow + RenewMargin < _accessExpiresUtc)
                return new Renewed(_accessToken, null);

            // Only one renewal at a time. Refresh tokens rotate on every login, so two callers
            // renewing concurrently would each present the same token and the loser would be shown
            // the signed-out state by a session that is still perfectly good.
            await _refreshLock.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                int generation;
                string refreshToken;
                lock (_gate)
                {
                    // A caller that waited on the lock may find another caller already renewed or
                    // signed out, so the checks are repeated.
                    if (string.IsNullOrEmpty(_refreshToken))
                        return Renewed.None;
                    if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow + RenewMargin < _accessExpiresUtc)
                        return new Renewed(_accessToken, null);
                    refreshToken = _refreshToken;
                    generation = _generation;
                }

                RefreshRequest request = new RefreshRequest { refreshToken = refreshToken };
                CloudResponse response = await _transport.SendAsync(
                    "POST", "/v1/auth/refresh", null, CloudJson.Write(request), cancellation).ConfigureAwait(false);
                if (response.Ok)
                {
                    TokenResponse tokens = UsableTokens(response);
                    // A 2xx without an access token returns no token but leaves the session as it
                    // is.
                    if (tokens == null)
                        return Renewed.None;
                    if (TryAdopt(tokens, generation))
                        return new Renewed(tokens.accessToken, null);

                    // The sign-in ended while the renewal was in flight. The refresh token it rotated
                    // is live at the cloud now and nothing would ever present it again; revoke it so
                    // it does not sit out its lifetime, without changing what is shown here.
                    GolfLog.Info(LogCategory, "A renewal came back after the sign-in had ended here; it was signed out again.");
                    if (!string.IsNullOrEmpty(tokens.refreshToken))
                        await EndAtCloudAsync(tokens.refreshToken, tokens.accessToken, false, cancellation).ConfigureAwait(false);
                    return Renewed.None;
                }

                // Only the cloud refusing the session ends it. A timeout, a reset connection or a
                // 5xx is the network being unwell, not the account ending, and must not cost the
                // user their sign-in - they would have to type their password again to recover it.
                if (response.Status == 401)
                {
                    // Not if the account has changed since this attempt began: a sign-out that
                    // landed while the request was in flight has already done its own telling, and
                    // saying it a second time is what would sign out an account signed into since.
                    if (IsStill(generation))
                    {
                        GolfLog.Info(LogCategory, "The cloud session has ended; sign in again.");
                        Forget();
                    }
                    return Renewed.None;
                }
                // A failure from a session that has since changed is not reported, so a caller is
                // never shown another account's error.
                return new Renewed(null, IsStill(generation) ? response : null);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Sends an authenticated request, renewing the session and retrying once if the cloud
        /// refuses the token it was sent with.
        /// </summary>
        public Task<CloudResponse> SendAsync(string method, string path, object body,
            CancellationToken cancellation = default)
        {
            string json = body == null ? null : CloudJson.Write(body);
            return WithTokenAsync(token => _transport.SendAsync(method, path, token, json, cancellation), cancellation);
        }

        /// <summary>
        /// Sends a raw-bytes request, renewing and retrying exactly as SendAsync does.
        /// </summary>
        public Task<CloudResponse> SendBytesAsync(string method, string path, byte[] body,
            string contentType, CancellationToken cancellation = default)
        {
            return WithTokenAsync(token =>
                _transport.SendBytesAsync(method, path, token, body, contentType, cancellation), cancellation);
        }

        /// <summary>
        /// Fetches a raw-bytes response, renewing and retrying as SendAsync does.
        /// </summary>
        public Task<CloudResponse> GetBytesAsync(
            string path, CancellationToken cancellation = default)
        {
            return WithTokenAsync(token =>
                _transport.GetBytesAsync(path, token, cancellation), cancellation);
        }

        async Task<CloudResponse> WithTokenAsync(
            Func<string, Task<CloudResponse>> send, CancellationToken cancellation)
        {
            Renewed token = await TokenAsync(cancellation).ConfigureAwait(false);
            if (token.Token == null)
                return token.Failure ?? NotSignedIn();

            CloudResponse response = await send(token.Token).ConfigureAwait(false);
            if (response.NeedsRefresh)
            {
                // The token was presumably revoked or skewed: take a fresh one and try once more.
                _accessExpiresUtc = DateTime.MinValue;
                token = await TokenAsync(cancellation).ConfigureAwait(false);
                if (token.Token == null)
                    return token.Failure ?? NotSignedIn();
                // Retried once only: a second 401 is returned to the caller as it came.
                response = await send(token.Token).ConfigureAwait(false);
            }
            return response;
        }

        // --- persistence ---

        /// <summary>
        /// Reads back a session saved by a previous run. The access token is not stored, so
        /// restoring never has to trust a token that may have expired meanwhile.
        /// </summary>
        public void Load()
        {
            if (string.IsNullOrEmpty(_sessionPath) || !File.Exists(_sessionPath))
                return;
            try
            {
                SavedSession saved = CloudJson.Read<SavedSession>(File.ReadAllText(_sessionPath));
                if (saved == null || string.IsNullOrEmpty(saved.refreshToken))
                    return;
                // As in Restore, a default expiry is taken as unknown and kept.
                if (saved.refreshExpiresUtc != default && saved.refreshExpiresUtc <= DateTime.UtcNow)
                {
                    GolfLog.Info(LogCategory, "The saved sign-in had run out.");
                    Delete();
                    return;
                }
                // Only IO and access errors are caught; an unreadable JSON body makes Read return
                // null and the method return early.
                lock (_gate)
                {
                    _refreshToken = saved.refreshToken;
                    _refreshExpiresUtc = saved.refreshExpiresUtc;
                    Account = saved.account;
                    _accessToken = null;
                    _accessExpiresUtc = DateTime.MinValue;
                }
                Changed?.Invoke();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The saved sign-in could not be read: " + ex.Message);
            }
        }

        void Save()
        {
            // The store is written first; the file is written only when a path is set and a
            // refresh token is held.
            PersistNow();
            if (string.IsNullOrEmpty(_sessionPath) || string.IsNullOrEmpty(_refreshToken))
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath));
                SavedSession saved = new SavedSession
                {
                    refreshToken = _refreshToken,
                    refreshExpiresUtc = _refreshExpiresUtc,
                    account = Account
                };
                // The access token is deliberately absent: a sign-in restored later always renews.
                // Written through a temporary file, so a normal quit cannot leave a truncated one.
                string temp = _sessionPath + ".tmp";
                File.WriteAllText(temp, CloudJson.Write(saved));
                // Deleting before the move leaves a brief window with no session file; the
                // temporary file still holds the new one.
                if (File.Exists(_sessionPath))
                    File.Delete(_sessionPath);
                File.Move(temp, _sessionPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The sign-in could not be saved: " + ex.Message);
            }
        }

        void Delete()
        {
            Store?.Delete();
            if (string.IsNullOrEmpty(_sessionPath))
                return;
            try
            {
                if (File.Exists(_sessionPath))
                    File.Delete(_sessionPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The saved sign-in could not be cleared: " + ex.Message);
            }
        }

        // --- adopting tokens ---

        // A successful answer without a usable access token is reported as a server error.
        CloudResult Adopt(CloudResponse response)
        {
            if (!response.Ok)
                return CloudResult.Failed(response);
            TokenResponse tokens = UsableTokens(response);
            if (tokens == null)
                return CloudResult.Failed(new CloudResponse
                {
                    Status = response.Status,
                    Error = new ApiError("server_error", "The cloud did not send a usable sign-in.")
                });
            // No generation check: a sign-in the user asked for always replaces what is held.
            TryAdopt(tokens, AnyGeneration);
            return CloudResult.Succeeded();
        }

        // Refused when the account changed after the request began.
        bool TryAdopt(TokenResponse tokens, int generation)
        {
            lock (_gate)
            {
                // With generation 3 captured and a sign-out since raising it to 4, the tokens are
                // turned away.
                if (generation != AnyGeneration && generation != _generation)
                    return false;
                _accessToken = tokens.accessToken;
                _accessExpiresUtc = tokens.accessExpiresUtc;
                _refreshToken = tokens.refreshToken;
                _refreshExpiresUtc = tokens.refreshExpiresUtc;
                Account = tokens.account;
            }
            // Save and Changed run outside the lock so a handler can read the session without
            // deadlocking.
            Save();
            Changed?.Invoke();
            return true;
        }

        // Whether a refusal may be acted on: nothing has signed this object in or out since the
        // request it answers was started.
        bool IsStill(int generation)
        {
            lock (_gate)
                return generation == _generation;
        }

        // The outcome of a renewal. Token is null when there is none to return; Failure then holds
        // what the cloud said, for callers that have still to report something to the user.
        readonly struct Renewed
        {
            public Renewed(string token, CloudResponse failure)
            {
                Token = token;
                Failure = failure;
            }

            public string Token { get; }
            public CloudResponse Failure { get; }

            public static readonly Renewed None = new Renewed(null, null);
        }

        static TokenResponse UsableTokens(CloudResponse response)
        {
            TokenResponse tokens = CloudJson.Read<TokenResponse>(response.Body);
            // An empty access token counts as no answer, even when the status was 2xx.
            return tokens != null && !string.IsNullOrEmpty(tokens.accessToken) ? tokens : null;
        }

        static CloudResponse NotSignedIn()
        {
            return new CloudResponse
            {
                Status = 401,
                Error = new ApiError("not_signed_in", "Sign in to use the cloud.")
            };
        }

        /// <summary>
        /// What is written to disk: enough to renew the session, never the access token itself.
        /// </summary>
        sealed class SavedSession
        {
            public string refreshToken = string.Empty;
            public DateTime refreshExpiresUtc;
            public AccountSummary account;
        }
    }

    /// <summary>
    /// The part of a signed-in session worth keeping: enough to renew it, and the account to show it
    /// under until it is renewed. Never the access token.
    /// </summary>
    public sealed class SessionSnapshot
    {
        public string refreshToken = string.Empty;
        public DateTime refreshExpiresUtc;
        public AccountSummary account;

        /// <summary>
        /// The address the session was signed into, so a session saved for one server is not
        /// presented to another.
        /// </summary>
        public string server = string.Empty;
    }
}
