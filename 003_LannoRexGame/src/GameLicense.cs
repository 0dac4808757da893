using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Whether the game will play, under the trial and purchase design.
    ///
    /// This class keeps the accepted certificates and consults the offline decoder shared from
    /// LannoRex.Cloud. The certificates are kept in the ordinary Unity data path.
    /// </summary>
    public static class GameLicense
    {
        public const string FileName = "license.json";
        private const string LogCategory = "License";
        public const string DefaultBuyUrl = "https://shop.example/pricing";

        private static LicenseBook s_book;
        private static string s_path;
        private static string s_override;
        private static string s_platformDevice;
        private static string s_platform = string.Empty;
        private static string s_deviceName = string.Empty;
        private static bool s_development;
        private static bool s_prepared;
        private static int s_version;
        private static string s_buyUrl = DefaultBuyUrl;

        // ---------- Lock for the editor ----------

        /// <summary>The key the lock lives under</summary>
        public const string EditorLockKey = "LannoRex.License.LockLikeRelease";

        /// <summary>Raised whenever Access may have changed, so an open screen can recheck</summary>
        public static event Action Changed;

        /// <summary>One number for the lot - a screen compares it to its last and redraws when it moves</summary>
        public static int Version { get { return s_version; } }

        // ---------- Hooks for the tests ----------

        /// <summary>
        /// Where the licences are kept. Null is the real place; a test sets its own folder so
        /// that a run cannot touch what a player bought.
        /// </summary>
        public static string PathOverride
        {
            get { return s_override; }
            set
            {
                lock (s_gate)
                {
                    s_override = value;
                    s_book = null;
                }
                Bump();
            }
        }

        private static bool? s_unlockForTests;

        /// <summary>
        /// Lets a test decide the editor question. Null is the real answer. Cleared by Reset,
        /// so one run cannot leave the next with an unlocked play mode.
        /// </summary>
        public static bool? UnlockForTests
        {
            get { return s_unlockForTests; }
            set { s_unlockForTests = value; Bump(); }
        }

        // ---------- The lock, asked where it is asked from ----------

        /// <summary>True while everything has been unlocked for a test</summary>
        public static bool EditorUnlocked
        {
            get { return s_unlockForTests == true; }
        }

        private static IReadOnlyList<LicenseKey> s_keysForTests;

        /// <summary>A test's certificates, instead of the reader's. Null is the real list.</summary>
        public static IReadOnlyList<LicenseKey> KeysForTests
        {
            get { return s_keysForTests; }
            set { s_keysForTests = value; Bump(); }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            lock (s_gate)
            {
                s_book = null;
                s_path = null;
                s_override = null;
                s_prepared = false;
                s_buyUrl = DefaultBuyUrl;
                s_refreshing = null;
                s_refreshedAtStart = false;
                s_lastProblem = null;
                s_lastOffline = false;
                s_computerLimit = null;
                s_computersUrl = null;
            }
            s_unlockForTests = null;
            s_keysForTests = null;
            // Listeners are dropped too, so a subscriber from one run is not called in the next.
            Changed = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Prepare()
        {
            // Safe to call again: after the first run each later call returns at once.
            if (s_prepared) return;

            // Only the path is decided here; the folder itself is made by the writer.
            s_path = System.IO.Path.Combine(Application.persistentDataPath, FileName);

            string raw = SystemInfo.deviceUniqueIdentifier;
            // An empty or "n/a" platform identifier leaves no platform fingerprint, and DeviceId
            // then makes a random one kept in the book.
            s_platformDevice = string.IsNullOrWhiteSpace(raw) || raw == "n/a"
                ? null
                : LicenseRules.DeviceIdFrom(raw);
            s_deviceName = SystemInfo.deviceName ?? string.Empty;
            s_platform = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor
                ? "mac"
                : Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor
                    ? "linux"
                    : "windows";

            // Editor and debug builds set s_development, which Keys passes on to
            // LicenseKeys.Accepted.
            s_development = Application.isEditor || Debug.isDebugBuild;

            s_prepared = true;
        }

        public static string Path
        {
            get { Prepare(); return s_override ?? s_path; }
        }

        /// <summary>The fingerprint sent with license requests, made once and then kept</summary>
        public static string DeviceId
        {
            get
            {
                Prepare();
                // The platform fingerprint wins; the stored random one is made and saved only when
                // there is none, and only once, since a valid one is kept.
                if (s_platformDevice != null) return s_platformDevice;
                lock (s_gate)
                {
                    var b = Book();
                    if (!LicenseRules.IsDeviceId(b.fallbackDevice))
                    {
                        b.fallbackDevice = LicenseRules.DeviceIdFrom("random|" + System.Guid.NewGuid().ToString("N") + System.Guid.NewGuid().ToString("N"));
                        Save(b);
                    }
                    return b.fallbackDevice;
                }
            }
        }

        /// <summary>Every certificate this build will believe right now</summary>
        public static IReadOnlyList<LicenseKey> Keys
        {
            get
            {
                // A test's list replaces the accepted certificates entirely.
                if (s_keysForTests != null) return s_keysForTests;
                Prepare();
                return LicenseKeys.Accepted(s_development);
            }
        }

        /// <summary>Where the buy button sends the player. Answered by the server, so a sale page can move without an update.</summary>
        public static string BuyUrl { get { return s_buyUrl; } }

        /// <summary>Where this copy stands right now, from every accepted certificate</summary>
        public static LicenseAccess Access
        {
            get { return Evaluate(DateTime.UtcNow); }
        }

        public static LicenseAccess Evaluate(DateTime nowUtc)
        {
            // Read before taking the gate, since DeviceId may take the gate itself and save.
            string device = DeviceId;
            lock (s_gate)
            {
                LicenseBook b = Book();
                LicenseAccess a = b.Evaluate(device, nowUtc, Keys);

                // So that a clock set back still ends a trial, a time is kept that only ever
                // rises. It is written at most once an hour, and never while the clock is behind.
                if (a.Lock != LicenseLock.ClockBehind && LicenseRules.ToSeconds(nowUtc) - b.seen > 3600)
                {
                    b.See(nowUtc);
                    Save(b);
                }

                return a;
            }
        }

        /// <summary>
        /// Null when a player may use something, otherwise the one short sentence that says why not.
        /// </summary>
        public static string Check(GameFeature feature)
        {
            // Practice is always open, and a test unlock opens everything, without reading the
            // license at all.
            if (feature == GameFeature.Range || EditorUnlocked) return null;
            LicenseAccess a = Access;
            return a.Open ? null : Reason(a);
        }
        private static volatile string s_computerLimit;
        /// <summary>When the server refused because the account was already in use on all its computers</summary>
        public static string ComputerLimit { get { return s_computerLimit; } }
        private static volatile string s_computersUrl;
        /// <summary>The sign-out/security page, when the server supplied one</summary>
        public static string ComputersUrl { get { return s_computersUrl; } }

        /// <summary>Whether this account ought to be asked - a stored certificate can never decide that it is settled</summary>
        public static bool ShouldAsk(string accountId)
        {
            // A closed copy always asks; an open one asks only for an account that already holds a
            // certificate here, so a renewal can still reach it.
            if (!Access.Open) return true;
            foreach (LicenseEntry e in Held())
            {
                if (string.Equals(e.account, accountId, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static string Reason(LicenseAccess access)
        {
            // The computer-limit message replaces the usual reason for any closed state except a
            // clock set back, which has its own remedy.
            if (access != null && !access.Open && access.Lock != LicenseLock.ClockBehind && s_computerLimit != null)
            {
                return s_computerLimit;
            }
            switch (access != null ? access.Lock : LicenseLock.NoLicense)
            {
                case LicenseLock.None: return null;
                case LicenseLock.TrialOver: return "Your 7-day trial is over. The range is still open. Buy Home Nine to play everything again.";
                case LicenseLock.CheckIn: return "Connect to the internet so Home Nine can check your license, then press CHECK AGAIN.";
                case LicenseLock.ClockBehind: return "This computer's clock is behind. Set it right, or connect to the internet so Home Nine can check your license.";
                default: return "Sign in to start your free 7-day trial. The range is open without an account.";
            }
        }

        /// <summary>A short word about a copy, for the corner of the screen</summary>
        public static string Words(LicenseAccess access, DateTime nowUtc)
        {
            if (EditorUnlocked && (access == null || !access.Open))
            {
                return "EDITOR · EVERYTHING OPEN";
            }
            if (access == null) return string.Empty;
            switch (access.Kind)
            {
                case LicenseKind.Trial:
                    int left = access.DaysLeft(nowUtc);
                    // Both one day and none left read as the last day.
                    return left > 1 ? "TRIAL · " + left + " DAYS LEFT" : "TRIAL · LAST DAY";
                case LicenseKind.Owned: return "FULL GAME";
                default:
                    if (access.Lock == LicenseLock.TrialOver) return "TRIAL OVER · RANGE ONLY";
                    return access.Lock == LicenseLock.NoLicense ? "RANGE ONLY" : "LICENSE CHECK NEEDED";
            }
        }

        // ---------- Certificates ----------

        public static void Apply(string accountId, LicenseResponse response)
        {
            if (response == null) return;
            lock (s_gate)
            {
                LicenseBook b = Book();
                // A reply without a certificate removes the account's one, so a stored copy cannot
                // outlive the server's answer.
                if (!string.IsNullOrEmpty(response.license))
                {
                    b.Put(accountId, response.license);
                }
                else
                {
                    b.Remove(accountId);
                    if (response.state == "trial_over" && response.trialEndsUtc.HasValue)
                    {
                        b.trialEnded = LicenseRules.ToSeconds(response.trialEndsUtc.Value);
                    }
                }

                // An owned copy clears any trial end recorded earlier
                if (response.state == "owned") b.trialEnded = 0;

                if (response.state == "computer_limit")
                {
                    string reason = string.IsNullOrWhiteSpace(response.message) ? "This account is using Home Nine on all its computers." : response.message.Trim();
                    s_computerLimit = reason;
                    // Only an https link is kept; anything else leaves the page unset.
                    string url = !string.IsNullOrWhiteSpace(response.computersUrl)
                                 && response.computersUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                 ? response.computersUrl.Trim() : null;
                    s_computersUrl = url;
                }
                else if (!string.IsNullOrEmpty(response.license))
                {
                    s_computerLimit = null;   // a copy went out after all, so there was a seat after all
                }

                // The seen time moves on with every answer from the server.
                b.See(System.DateTime.UtcNow);
                Save(b);
                if (!string.IsNullOrWhiteSpace(response.buyUrl)
                    && response.buyUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    s_buyUrl = response.buyUrl.Trim();
                }
            }
            // Logging and Bump run outside the gate, so a listener that reads Access can take the
            // gate again.
            GolfLog.Info(LogCategory, "License: " + response.state + ".");
            Bump();
        }

        /// <summary>The server no longer vouches for a certificate - it must not be believed again</summary>
        public static void Refused(string accountId, string why)
        {
            lock (s_gate)
            {
                LicenseBook b = Book();
                b.Remove(accountId);
                Save(b);
            }
            GolfLog.Warn(LogCategory, "A license was refused by the server: " + why);
            Bump();
        }

        public static List<LicenseEntry> Held()
        {
            lock (s_gate) { return new List<LicenseEntry>(Book().licenses); }
        }

        /// <summary>What to send when asking for a copy - the device, not the account</summary>
        public static LicenseRequest Request()
        {
            Prepare();
            return new LicenseRequest { deviceId = DeviceId, deviceName = s_deviceName, platform = s_platform };
        }

        /// <summary>
        /// Asks for a copy for every account this computer is signed in to, and renews what is
        /// held offline. Returns when the questions are answered, and says nothing if no one is signed in.
        /// </summary>
        private static Task s_refreshing;

        public static Task RefreshAsync(CloudService cloud)
        {
            if (cloud == null || !cloud.Configured) return Task.CompletedTask;
            Prepare();
            lock (s_gate)
            {
                // A refresh already running is shared, so two calls never ask the server at once.
                if (s_refreshing != null && !s_refreshing.IsCompleted) return s_refreshing;
                // Run on the thread pool, so every await after it continues away from Unity's main
                // thread.
                s_refreshing = Task.Run(() => RefreshNowAsync(cloud));
                return s_refreshing;
            }
        }

        private static volatile string s_lastProblem;
        private static volatile bool s_lastOffline;
        public static string LastProblem { get { return s_lastProblem; } }
        public static bool LastProblemOffline { get { return s_lastOffline; } }
        private static bool s_refreshedAtStart;

        /// <summary>Refreshes once per run</summary>
        public static void RefreshAtStart(CloudService cloud)
        {
            if (s_refreshedAtStart || cloud == null || !cloud.Configured) return;
            // Set before the refresh starts, so a failed first attempt is not repeated by this
            // method.
            s_refreshedAtStart = true;
            RefreshAsync(cloud);
        }

        private static async Task RefreshNowAsync(CloudService cloud)
        {
            string device = DeviceId;
            var asked = new HashSet<string>(System.StringComparer.Ordinal);
            var failed = new Dictionary<string, CloudResult>(System.StringComparer.Ordinal);

            // Only an account that ought to be asked is asked
            foreach (CloudSeat seat in cloud.SignedInSeats)
            {
                if (seat == null || !seat.IsSignedIn || !ShouldAsk(seat.AccountId)) continue;
                CloudResult? why = await FetchOrWhyAsync(cloud, seat).ConfigureAwait(false);
                if (why != null) failed[seat.AccountId ?? string.Empty] = why.Value;
                else asked.Add(seat.AccountId ?? string.Empty);
            }
            // Every held license is renewed too, not only during a trial: that is what lets a
            // server's refusal reach a copy without the player signing in.
            foreach (LicenseEntry held in Held())
            {
                // An account just asked above already has a fresh answer and is not renewed again.
                if (asked.Contains(held.account)) continue;
                CloudValue<LicenseResponse> a = await cloud.RenewLicenseAsync(new LicenseRenewRequest { license = held.license, deviceId = device }, System.Threading.CancellationToken.None).ConfigureAwait(false);
                if (a.Ok)
                {
                    Apply(held.account, a.Value);
                    // A renewal that works clears any failure the sign-in pass recorded for that
                    // account.
                    failed.Remove(held.account);
                }
                else if (a.Result.Code == "license_refused")
                {
                    Refused(held.account, a.Result.Message);
                }
                else
                {
                    failed[held.account] = a.Result;
                    GolfLog.Warn(LogCategory, "A license could not be renewed: " + a.Result.Message);
                }
            }

            // Held from the background thread, so that screens on the control thread can show it
            CloudResult? problem = null;
            // The first failure in the dictionary's enumeration is the one shown.
            foreach (CloudResult r in failed.Values) problem = problem ?? r;
            s_lastProblem = problem == null ? null : problem.Value.Message;
            // Written last, from the background thread, where the control thread may read it.
            s_lastOffline = problem != null && problem.Value.Code == "unreachable";
        }

        /// <summary>Asks for one account's license and stores the answer - never throws</summary>
        public static async Task<bool> FetchAsync(CloudService cloud, CloudSeat seat)
        {
            CloudResult? why = await FetchOrWhyAsync(cloud, seat).ConfigureAwait(false);
            return why == null;
        }

        private static async Task<CloudResult?> FetchOrWhyAsync(CloudService cloud, CloudSeat seat)
        {
            // With no cloud or no signed-in seat the answer is a failure, never an exception.
            if (cloud == null || seat == null || !seat.IsSignedIn) return CloudResult.Failed("Sign in to continue.", "not_signed_in");
            CloudValue<LicenseResponse> a = await cloud.LicenseAsync(seat, Request(), System.Threading.CancellationToken.None).ConfigureAwait(false);
            if (a.Ok)
            {
                Apply(seat.AccountId, a.Value);
                return null;
            }
            GolfLog.Warn(LogCategory, "The license could not be fetched for " + seat.DisplayName + ": " + a.Result.Message);
            return a.Result;
        }

        // ---------- A file of this copy's own ----------
        //
        // This is a LICENSE, not a preference: it is read for what it is and never cleaned up.

        private static LicenseBook Book()
        {
            // The book is read once and then kept; PathOverride and Reset are what drop it.
            if (s_book != null) return s_book;

            string path = s_override ?? s_path;
            string text = null;
            try
            {
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    text = System.IO.File.ReadAllText(path);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The license file could not be read: " + e.Message);
            }
            s_book = LicenseBook.FromJson(text);
            long elsewhere = ReadSeenElsewhere();
            // The seen time takes the larger of the two copies, so removing the data folder does
            // not wind it back.
            if (elsewhere > s_book.seen) s_book.seen = elsewhere;
            return s_book;
        }

        /// <summary>Kept outside the game's data path, so the seen clock survives it.</summary>
        private static string SeenElsewherePath
        {
            get
            {
                // Under a test folder there is no outside copy, so a test cannot move the player's
                // clock.
                return s_override == null
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fairway Works", "Home Nine", "clock.txt")
                    : null;
            }
        }
        private static long ReadSeenElsewhere()
        {
            string p = SeenElsewherePath;
            try
            {
                long seen;
                // NumberStyles.None accepts digits only, so a sign, a space inside or a decimal
                // point reads as 0.
                if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p)
                    && long.TryParse(System.IO.File.ReadAllText(p).Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out seen)) return seen;
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { }
            return 0;
        }
        private static void WriteSeenElsewhere(long seen)
        {
            string p = SeenElsewherePath;
            // The outside copy only ever rises: zero or anything not past what is stored is not
            // written.
            if (string.IsNullOrEmpty(p) || seen <= 0 || seen <= ReadSeenElsewhere()) return;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
                System.IO.File.WriteAllText(p, seen.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "The license clock could not be saved: " + e.Message);
            }
        }

        private static void Save(LicenseBook book)
        {
            string path = s_override ?? s_path;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string folder = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) System.IO.Directory.CreateDirectory(folder);

                // Written to a side file first and swapped in, so a write cut short leaves the old
                // license file whole.
                string temp = path + ".tmp";
                System.IO.File.WriteAllText(temp, book.ToJson());
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                // Not fatal: the license file must survive untouched, so a copy that cannot be
                // kept is logged, not replaced.
                GolfLog.Warn(LogCategory, "The license file could not be saved: " + e.Message);
            }
            // Runs even when the license file could not be saved, so the seen time is still kept
            // outside.
            WriteSeenElsewhere(book.seen);
        }

        private static void Bump()
        {
            // Interlocked because Bump is also reached from the refresh's background thread.
            System.Threading.Interlocked.Increment(ref s_version);
            // A failing listener is logged so that later state changes still finish.
            try { Changed?.Invoke(); }
            catch (Exception e) { GolfLog.Warn(LogCategory, "A license listener failed: " + e.Message); }
        }
        private static readonly object s_gate = new object();

    }
}
