using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// What a verified set of licenses means on this device right now.
    /// </summary>
    public sealed class LicenseAccess
    {
        public LicenseKind Kind;
        public DateTime TrialEndsUtc; // MinValue = no trial end known

        /// <summary>Why, when <see cref="Kind"/> is <see cref="LicenseKind.None"/>.</summary>
        public LicenseLock Lock;

        /// <summary>Whether any license is stored on this device, verified or not.</summary>
        public bool HoldsAny;

        /// <summary>The holder's display name, when a license was found.</summary>
        public string HolderName = string.Empty;
        public string AccountId = string.Empty;

        /// <summary>
        /// Any kind other than None counts as open.
        /// </summary>
        public bool Open => Kind != LicenseKind.None;

        /// <summary>Days left in a trial, for the wording; 0 when not on one.</summary>
        public int DaysLeft(DateTime nowUtc)
        {
            if (Kind != LicenseKind.Trial)
            {
                return 0;
            }
            // Part days round up: 1.2 days left reads as 2. An end time at or before now reads as
            // 0.
            double days = (TrialEndsUtc - nowUtc).TotalDays;
            return days <= 0 ? 0 : (int)Math.Ceiling(days);
        }
    }

    /// <summary>One stored license, tied to the account it was issued for.</summary>
    public sealed class LicenseEntry
    {
        public string account = string.Empty;
        public string license = string.Empty;
    }

    /// <summary>
    /// What this device has been given and has seen — licenses, the latest
    /// moment the clock has been seen at, and when a trial ended. It is saved,
    /// so a clock set back is noticed across a restart.
    /// </summary>
    public sealed class LicenseBook
    {
        public const int CurrentVersion = 1;

        public int version = CurrentVersion;
        public List<LicenseEntry> licenses = new List<LicenseEntry>();

        /// <summary>The latest moment this device has been seen at, in seconds.</summary>
        public long seen;

        /// <summary>When a trial this device has seen ended, in seconds; zero when none.</summary>
        public long trialEnded;

        public string fallbackDevice = string.Empty;

        /// <summary>
        /// Ignoring nulls on read means a null in the file leaves the field's initializer in place.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        public static LicenseBook FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new LicenseBook();
            }
            try
            {
                LicenseBook book = JsonConvert.DeserializeObject<LicenseBook>(json, Settings) ?? new LicenseBook();
                book.licenses = book.licenses ?? new List<LicenseEntry>();
                // This uses the same 4096-character limit as Put, so a hand-edited file can't
                // bring in entries that Put would refuse.
                book.licenses.RemoveAll(
                        delegate(LicenseEntry e) { return e == null || string.IsNullOrEmpty(e.license) || e.license.Length > 4096; });
                book.fallbackDevice = book.fallbackDevice ?? string.Empty;
                return book;
            }
            catch (JsonException)
            {
                // Malformed JSON yields an empty book, which also forgets seen and trialEnded.
                return new LicenseBook();
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Settings);
        }

        /// <summary>Store a license for an account, replacing any earlier one it superseded.</summary>
        public void Put(string accountId, string license)
        {
            string account = accountId ?? string.Empty;
            // Each account holds at most one license. Accounts are matched case-sensitively, and a
            // null account is stored as the empty string.
            licenses.RemoveAll(delegate(LicenseEntry e) { return string.Equals(e.account, account, StringComparison.Ordinal); });
            if (!string.IsNullOrEmpty(license) && license.Length <= 4096)
            {
                licenses.Add(new LicenseEntry { account = account, license = license });
            }
        }

        /// <summary>Forget the license stored for an account.</summary>
        public void Remove(string accountId)
        {
            // Put with no license only removes the entry.
            Put(accountId, null);
        }

        public void See(DateTime nowUtc)
        {
            long now = LicenseRules.ToSeconds(nowUtc);
            // The latest moment only moves forward. A clock set back never lowers it.
            if (now > seen)
            {
                seen = now;
            }
        }

        public LicenseAccess Evaluate(string deviceId, DateTime nowUtc, IReadOnlyList<LicenseKey> keys)
        {
            LicenseAccess result = new LicenseAccess
            {
                Kind = LicenseKind.None, Lock = LicenseLock.NoLicense, HoldsAny = licenses.Count > 0,
            };
            if (licenses.Count == 0)
            {
                // No license at all now, but a trial this device already knows
                // has ended still says so rather than offering a fresh one.
                if (trialEnded > 0)
                {
                    result.Lock = LicenseLock.TrialOver;
                    result.TrialEndsUtc = LicenseRules.FromSeconds(trialEnded);
                }
                return result;
            }

            // A clock more than ClockSlack behind the latest moment already seen locks play, even
            // when a license is valid.
            if (seen > 0 && nowUtc < LicenseRules.FromSeconds(seen) - LicenseRules.ClockSlack)
            {
                result.Lock = LicenseLock.ClockBehind;
                return result;
            }
            // This is the latest issue time among the licenses that read as valid for this device.
            // A clock earlier than that, beyond the slack, is behind too.
            long lastCheckIn = 0;
            foreach (LicenseEntry entry in licenses)
            {
                LicenseClaims claims = LicenseToken.Read(entry.license, keys, out string reason);
                if (claims != null
                    && string.Equals(claims.dev, deviceId, StringComparison.Ordinal)
                    && claims.iat > lastCheckIn)
                {
                    lastCheckIn = claims.iat;
                }
            }
            if (lastCheckIn > 0 && nowUtc < LicenseRules.FromSeconds(lastCheckIn) - LicenseRules.ClockSlack)
            {
                result.Lock = LicenseLock.ClockBehind;
                return result;
            }

            LicenseClaims best = null;
            LicenseLock heldBack = LicenseLock.NoLicense;
            foreach (LicenseEntry entry in licenses)
            {
                LicenseClaims claims = LicenseToken.Read(entry.license, keys, out _);
                if (claims == null)
                {
                    continue; // a bad signature, wrong key, or nonsense in the claims
                }
                // A license with any problem is not used. It only contributes a reason for the
                // lock.
                if (LicenseToken.Problem(claims, deviceId, nowUtc) != null)
                {
                    if (claims.Kind == LicenseKind.Trial && nowUtc >= claims.TrialEndsUtc
                        && heldBack != LicenseLock.CheckIn)
                    {
                        // An ended trial says so — but never once an overdue
                        // check-in has been found, which takes precedence.
                        heldBack = LicenseLock.TrialOver;
                        result.TrialEndsUtc = claims.TrialEndsUtc;
                    }
                    else if (string.Equals(claims.dev, deviceId, StringComparison.Ordinal)
                        && nowUtc >= claims.CheckByUtc)
                    {
                        // Only this device's own license makes an overdue
                        // check-in a lock.
                        heldBack = LicenseLock.CheckIn;
                    }
                    continue;
                }
                // An owned license beats a trial. Between two trials, the larger trl wins. Among
                // equals, the first found is kept.
                if (best == null
                    || ((claims.Kind == LicenseKind.Owned && best.Kind != LicenseKind.Owned)
                        || (claims.Kind == best.Kind && claims.Kind == LicenseKind.Trial && claims.trl > best.trl)))
                {
                    best = claims;
                }
            }

            if (best == null)
            {
                // With nothing usable, the lock reports the reason recorded, or NoLicense if none
                // was.
                result.Lock = heldBack;
                return result;
            }
            result.Kind = best.Kind;
            result.Lock = LicenseLock.None;
            // Only a trial reports an end date.
            result.TrialEndsUtc = best.Kind == LicenseKind.Trial ? best.TrialEndsUtc : DateTime.MinValue;
            result.HolderName = best.name ?? string.Empty;
            result.AccountId = best.acct ?? string.Empty;
            return result;
        }
    }
}
