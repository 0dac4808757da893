// Stand-in for the game's online service: accounts, sign-in, sessions, the player's synced data,
// the site description, problem reports and the licence answers (which always refuse).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using LannoRex.Cloud;
using LannoRex.Core;

namespace CloudService
{
    public sealed partial class CloudServer
    {
        static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15);
        static readonly TimeSpan RefreshLife = TimeSpan.FromDays(30);
        const int CodeMinutes = 15;

        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>(StringComparer.OrdinalIgnoreCase);
        readonly List<Session> _sessions = new List<Session>();

        sealed class Account
        {
            public AccountSummary Summary;
            public string Salt;
            public string PasswordHash;
            public string FriendCode = string.Empty;
            public ProfileSyncRequest Profile;
            public PlayerProfileDoc PlayerProfile = new PlayerProfileDoc();
            public Dictionary<string, StoredItem> Items = new Dictionary<string, StoredItem>(StringComparer.Ordinal);
            public Locker Locker = new Locker();
            public string Id => Summary.id;
            public string Name => Summary.displayName;
        }

        sealed class Pending
        {
            public RegisterRequest Request;
            public string Code;
            public DateTime ExpiresUtc;
        }

        sealed class Session
        {
            public string Id;
            public string AccountId;
            public string DeviceName;
            public string RefreshToken;
            public DateTime RefreshExpiresUtc;
            public string AccessToken;
            public DateTime AccessExpiresUtc;
            public DateTime CreatedUtc;
            public DateTime LastUsedUtc;
        }

        sealed class StoredItem
        {
            public PlayerItem Item;
            public long Sequence;
        }

        long _itemSequence;

        void AccountRoutes()
        {
            On("POST", "v1/auth/register", Register, false);
            On("POST", "v1/auth/register/confirm", Confirm, false);
            On("POST", "v1/auth/signin", SignIn, false);
            On("POST", "v1/auth/refresh", Refresh, false);
            On("POST", "v1/auth/signout", SignOut, false);
            On("POST", "v1/auth/forgot", Forgot, false);
            On("POST", "v1/auth/verify/resend", Resend, false);
            On("GET", "health", call => Ok(new object()), false);
            On("GET", "v1/me", call => Ok(call.Account.Summary));
            On("GET", "v1/site", call => Ok(Site), false);
            On("POST", "v1/reports", Report, false);
            On("POST", "v1/license", License);
            On("POST", "v1/license/renew", call => Fail(403, LicenseRules.ErrorCode,
                "This stand-in of the online service issues no licences, so it vouches for none."), false);
            On("GET", "v1/me/sessions", Sessions);
            On("DELETE", "v1/me/sessions/{}", RevokeSession);
            On("PUT", "v1/me/profile", SyncProfile);
            On("GET", PlayerSyncRules.ProfilePath, call => Ok(call.Account.PlayerProfile));
            On("PUT", PlayerSyncRules.ProfilePath, SavePlayerProfile);
            On("GET", PlayerSyncRules.ItemsPath, PullItems);
            On("POST", PlayerSyncRules.ItemsPath, PushItems);
        }

        Reply Register(Call call)
        {
            RegisterRequest request = call.Read<RegisterRequest>();
            if (request == null || string.IsNullOrWhiteSpace(request.email) || !request.email.Contains("@"))
                return Fail(400, ApiError.InvalidRequest, "Give an e-mail address.");
            request.email = request.email.Trim();
            if (string.IsNullOrEmpty(request.password) || request.password.Length < 8)
                return Fail(400, ApiError.WeakPassword, "A password is at least 8 characters.");
            if (ByEmail(request.email) != null)
                return Fail(409, ApiError.EmailInUse, "That address already has an account. Sign in instead.");
            Pending pending = new Pending
            {
                Request = request,
                Code = SixDigits(),
                ExpiresUtc = DateTime.UtcNow.AddMinutes(CodeMinutes),
            };
            _pending[request.email] = pending;
            Say("Confirmation code for " + request.email + ": " + pending.Code);
            return new Reply(202, new RegisterPending
            {
                email = request.email,
                minutes = CodeMinutes,
                message = "The code for " + request.email + " is on the online service's console.",
            });
        }

        Reply Confirm(Call call)
        {
            RegisterConfirmRequest request = call.Read<RegisterConfirmRequest>();
            if (request == null) return Unreadable();
            Pending pending;
            if (!_pending.TryGetValue((request.email ?? string.Empty).Trim(), out pending)
                || pending.ExpiresUtc <= DateTime.UtcNow || pending.Code != (request.code ?? string.Empty).Trim())
                return Fail(400, ApiError.CodeWrong, "That code isn't right, or it has run out.");
            _pending.Remove(pending.Request.email);
            RegisterRequest r = pending.Request;
            string salt = Secret();
            Account account = new Account
            {
                Salt = salt,
                PasswordHash = Hash(salt, r.password),
                Summary = new AccountSummary
                {
                    id = NewId(),
                    email = r.email,
                    displayName = string.IsNullOrWhiteSpace(r.displayName) ? r.email.Split('@')[0] : r.displayName.Trim(),
                    monitorId = string.IsNullOrWhiteSpace(r.monitorId) ? "unknown" : r.monitorId,
                    tier = PlanTier.Free,
                    emailVerified = true,
                },
            };
            _accounts[account.Id] = account;
            return Ok(NewSession(account, request.deviceName));
        }

        Reply SignIn(Call call)
        {
            SignInRequest request = call.Read<SignInRequest>();
            if (request == null) return Unreadable();
            Account account = ByEmail((request.email ?? string.Empty).Trim());
            if (account == null || Hash(account.Salt, request.password ?? string.Empty) != account.PasswordHash)
            {
                if (account == null && _pending.ContainsKey((request.email ?? string.Empty).Trim()))
                    return Fail(403, ApiError.EmailNotVerified, "Type the code for this address first to finish the account.");
                return Fail(401, ApiError.InvalidCredentials, "That e-mail and password don't match an account.");
            }
            return Ok(NewSession(account, request.deviceName));
        }

        Reply Refresh(Call call)
        {
            RefreshRequest request = call.Read<RefreshRequest>();
            if (request == null) return Unreadable();
            Session session = _sessions.Find(s => s.RefreshToken == request.refreshToken);
            if (session == null || session.RefreshExpiresUtc <= DateTime.UtcNow)
                return Fail(401, ApiError.TokenExpired, "The sign-in has ended. Sign in again.");
            // Every renewal rotates the refresh token, so a spent one is never honoured twice.
            return Ok(Issue(session, _accounts[session.AccountId]));
        }

        Reply SignOut(Call call)
        {
            SignOutRequest request = call.Read<SignOutRequest>();
            if (request == null) return Unreadable();
            Session session = _sessions.Find(s => s.RefreshToken == request.refreshToken)
                ?? _sessions.Find(s => s.AccessToken == call.Token);
            if (session == null) return Ok(new object());
            if (request.allDevices) _sessions.RemoveAll(s => s.AccountId == session.AccountId);
            else _sessions.Remove(session);
            return Ok(new object());
        }

        Reply Forgot(Call call)
        {
            ForgotPasswordRequest request = call.Read<ForgotPasswordRequest>();
            if (request == null) return Unreadable();
            // No mail goes out; the answer never says whether the address has an account.
            Say("A password reset was asked for " + request.email + "; this stand-in sends no mail and resets nothing.");
            return Ok(new object());
        }

        Reply Resend(Call call)
        {
            ResendVerificationRequest request = call.Read<ResendVerificationRequest>();
            if (request == null) return Unreadable();
            Pending pending;
            if (_pending.TryGetValue((request.email ?? string.Empty).Trim(), out pending))
            {
                pending.Code = SixDigits();
                pending.ExpiresUtc = DateTime.UtcNow.AddMinutes(CodeMinutes);
                Say("Confirmation code for " + pending.Request.email + ": " + pending.Code);
            }
            return Ok(new object());
        }

        Reply Report(Call call)
        {
            ProblemReport report = call.Read<ProblemReport>();
            if (report == null) return Fail(400, ApiError.InvalidRequest, ProblemReportAnswers.Unreadable);
            ProblemReportReceipt receipt = new ProblemReportReceipt { reportId = NewId() };
            receipt.reference = ProblemReportAnswers.ReferenceFor(receipt.reportId);
            Say("Problem report " + receipt.reference + " (" + report.gameVersion + ", " + report.os + "): " + report.description);
            return Ok(receipt);
        }

        Reply License(Call call)
        {
            LicenseRequest request = call.Read<LicenseRequest>();
            if (request == null || !LicenseRules.IsDeviceId(request.deviceId))
                return Fail(400, ApiError.InvalidRequest, "This computer has no id to license.");
            // Nothing is ever paid for here and no trial is offered, so no licence goes out.
            return Ok(new LicenseResponse
            {
                state = "unavailable",
                message = "This stand-in of the online service issues no licences.",
            });
        }

        Reply Sessions(Call call)
        {
            SessionList list = new SessionList();
            foreach (Session s in _sessions)
            {
                if (s.AccountId != call.Account.Id) continue;
                list.sessions.Add(new SessionInfo
                {
                    id = s.Id,
                    deviceName = s.DeviceName,
                    createdUtc = s.CreatedUtc,
                    lastUsedUtc = s.LastUsedUtc,
                    current = s == call.Session,
                });
            }
            return Ok(list);
        }

        Reply RevokeSession(Call call)
        {
            int removed = _sessions.RemoveAll(s => s.Id == call.Args[0] && s.AccountId == call.Account.Id);
            return removed > 0 ? Ok(new object()) : NotFound("That device isn't signed in.");
        }

        Reply SyncProfile(Call call)
        {
            ProfileSyncRequest profile = call.Read<ProfileSyncRequest>();
            if (profile == null) return Unreadable();
            Account account = call.Account;
            // The last write is the whole truth: only a newer record than the one held replaces it.
            if (account.Profile != null && account.Profile.updatedUtc > profile.updatedUtc)
                return Ok(new ProfileSyncResponse { serverWon = true, profile = account.Profile });
            account.Profile = profile;
            return Ok(new ProfileSyncResponse { profile = profile });
        }

        Reply SavePlayerProfile(Call call)
        {
            PlayerProfileDoc doc = call.Read<PlayerProfileDoc>();
            if (doc == null) return Unreadable();
            if ((doc.profile ?? string.Empty).Length > PlayerSyncRules.MaxProfileChars)
                return Fail(400, ApiError.InvalidRequest, "That profile is too large to keep.");
            if (doc.updatedUtc == default(DateTime)) doc.updatedUtc = DateTime.UtcNow;
            call.Account.PlayerProfile = doc;
            return Ok(doc);
        }

        Reply PullItems(Call call)
        {
            long after;
            long.TryParse(call.Query["after"], out after);
            List<StoredItem> newer = new List<StoredItem>();
            foreach (StoredItem stored in call.Account.Items.Values)
                if (stored.Sequence > after) newer.Add(stored);
            newer.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            PlayerItemsPage page = new PlayerItemsPage { cursor = after, more = newer.Count > PlayerSyncRules.PullPage };
            for (int i = 0; i < newer.Count && i < PlayerSyncRules.PullPage; i++)
            {
                page.items.Add(newer[i].Item);
                page.cursor = newer[i].Sequence;
            }
            return Ok(page);
        }

        Reply PushItems(Call call)
        {
            PlayerItemsPush push = call.Read<PlayerItemsPush>();
            if (push == null || push.items == null) return Unreadable();
            if (push.items.Count > PlayerSyncRules.MaxItemsPerPush)
                return Fail(400, ApiError.InvalidRequest, "At most " + PlayerSyncRules.MaxItemsPerPush + " items go in one push.");
            Dictionary<string, StoredItem> items = call.Account.Items;
            int kept = 0;
            foreach (PlayerItem item in push.items)
            {
                if (PlayerSyncRules.Problem(item) != null) continue;
                string key = PlayerCloudSync.Key(item.kind, item.id);
                StoredItem held;
                // Newest wins: an older copy of an item already held changes nothing.
                if (items.TryGetValue(key, out held) && held.Item.updatedUtc > item.updatedUtc) continue;
                if (held == null && items.Count >= PlayerSyncRules.MaxItemsPerAccount)
                    return Fail(400, ApiError.QuotaExceeded, "This account holds as many items as it may.");
                items[key] = new StoredItem { Item = item, Sequence = ++_itemSequence };
                kept++;
            }
            return Ok(new PlayerItemsPushed { kept = kept });
        }

        /// <summary>Finds the caller from its bearer token, or says why it can't.</summary>
        Reply SignedIn(Call call)
        {
            Session session = string.IsNullOrEmpty(call.Token) ? null : _sessions.Find(s => s.AccessToken == call.Token);
            if (session == null)
                return Fail(401, ApiError.NotSignedIn, "Sign in to use the cloud.");
            if (session.AccessExpiresUtc <= DateTime.UtcNow)
                return Fail(401, ApiError.TokenExpired, "The sign-in needs renewing.");
            session.LastUsedUtc = DateTime.UtcNow;
            call.Session = session;
            call.Account = _accounts[session.AccountId];
            return null;
        }

        TokenResponse NewSession(Account account, string deviceName)
        {
            Session session = new Session
            {
                Id = NewId(),
                AccountId = account.Id,
                DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "A computer" : deviceName.Trim(),
                CreatedUtc = DateTime.UtcNow,
                LastUsedUtc = DateTime.UtcNow,
            };
            _sessions.Add(session);
            return Issue(session, account);
        }

        static TokenResponse Issue(Session session, Account account)
        {
            DateTime now = DateTime.UtcNow;
            session.AccessToken = Secret();
            session.AccessExpiresUtc = now + AccessLife;
            session.RefreshToken = Secret();
            session.RefreshExpiresUtc = now + RefreshLife;
            return new TokenResponse
            {
                accessToken = session.AccessToken,
                accessExpiresUtc = session.AccessExpiresUtc,
                refreshToken = session.RefreshToken,
                refreshExpiresUtc = session.RefreshExpiresUtc,
                account = account.Summary,
            };
        }

        Account ByEmail(string email)
        {
            foreach (Account account in _accounts.Values)
                if (string.Equals(account.Summary.email, email, StringComparison.OrdinalIgnoreCase)) return account;
            return null;
        }

        static string SixDigits() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        static string Hash(string salt, string password)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "|" + password)));
        }
    }
}
