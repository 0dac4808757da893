using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LannoRex.Cloud
{
    /// <summary>
    /// What a license says. A license is an RSA signature over these claims, made by the server; a
    /// signature made with any other key is not a license.
    /// </summary>
    public sealed class LicenseClaims
    {
        /// <summary>
        /// Read rejects any license whose v differs from this, in either direction.
        /// </summary>
        public int v = LicenseRules.Version;
        /// <summary>Which of our keys signed this, so a license made under an old key still reads
        /// after a new one is published.</summary>
        public string kid = string.Empty;
        /// <summary>
        /// Problem requires this to parse as a GUID in "N" form, thirty-two hex digits with no
        /// hyphens; anything else reads as damaged.
        /// </summary>
        public string acct = string.Empty;
        /// <summary>The player's name as the account has it.</summary>
        public string name = string.Empty;
        /// <summary>The device (<see cref="LicenseRules.IsDeviceId"/>) this license is for.</summary>
        public string dev = string.Empty;
        /// <summary>
        /// Any word other than these two maps to LicenseKind.None, which Problem treats as damaged.
        /// </summary>
        public string kind = string.Empty;    // owned | trial
        [JsonIgnore] public LicenseKind Kind => kind == "owned" ? LicenseKind.Owned : kind == "trial" ? LicenseKind.Trial : LicenseKind.None;
        public long iat;                      // when this was signed, seconds since the Unix epoch
        /// <summary>When the product must check in again before it will start.</summary>
        public long chk;
        /// <summary>When the trial ends.</summary>
        public long trl;
        /// <summary>When the owned license was paid for.</summary>
        public long own;
        /// <summary>
        /// Whole seconds since the epoch, so each of these is accurate only to the second it was
        /// floored to.
        /// </summary>
        [JsonIgnore] public DateTime IssuedUtc => LicenseRules.FromSeconds(iat);
        [JsonIgnore] public DateTime CheckByUtc => LicenseRules.FromSeconds(chk);
        [JsonIgnore] public DateTime TrialEndsUtc => LicenseRules.FromSeconds(trl);
    }

    /// <summary>One public key: a modulus and exponent the way RSAParameters holds them, in base64.</summary>
    public sealed class LicenseKey
    {
        public string modulus = string.Empty;
        public string exponent = string.Empty;
        /// <summary>
        /// Throws FormatException when either field is not valid base64. Read evaluates this for
        /// every candidate key, so a single malformed key throws out of Read.
        /// </summary>
        [JsonIgnore] public string KeyId => LicenseToken.KeyIdOf(System.Convert.FromBase64String(modulus), System.Convert.FromBase64String(exponent));
        /// <summary>Only meant for a development build.</summary>
        public bool devOnly;

        public LicenseKey() { }

        public LicenseKey(string modulus, string exponent, bool devOnly)
        {
            this.modulus = modulus ?? string.Empty;
            this.exponent = exponent ?? string.Empty;
            this.devOnly = devOnly;
        }
    }

    /// <summary>What a product sends to get a license.</summary>
    public sealed class LicenseRequest
    {
        public string deviceId = string.Empty;
        public string deviceName = string.Empty;
        public string platform = string.Empty;
    }

    public sealed class LicenseRenewRequest
    {
        /// <summary>The license being carried forward.</summary>
        public string license = string.Empty;
        public string deviceId = string.Empty;
    }

    /// <summary>
    /// What the server says back.
    /// </summary>
    public sealed class LicenseResponse
    {
        public string state = string.Empty;    // ok | trial | trial_over | computer_limit | unavailable
        public DateTime? trialEndsUtc;
        /// <summary>The signed license, or empty.</summary>
        public string license = string.Empty;
        public string buyUrl = string.Empty;
        public string message = string.Empty;

        /// <summary>Where to go when this account will not take any more computers.</summary>
        public string computersUrl = string.Empty;
        /// <summary>Where to remove one computer to make room for this one.</summary>
        public string addComputerUrl = string.Empty;
    }

    /// <summary>The rules the two sides have to agree on exactly. If one of these changes the other is
    /// wrong, so they live once.</summary>
    public static partial class LicenseRules
    {
        /// <summary>The claims schema.</summary>
        public const int Version = 1;
        /// <summary>How many computers may be removed from an account within this window.</summary>
        public static readonly TimeSpan RemovalWindow = TimeSpan.FromDays(30);
        /// <summary>
        /// Used with RemovalWindow: at most two removals within any thirty days.
        /// </summary>
        public const int RemovalsPerWindow = 2;

        public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);

        /// <summary>How long a paid license may go without a check before the product asks again.</summary>
        public static readonly TimeSpan OwnedCheckIn = TimeSpan.FromDays(14);
        /// <summary>Seconds, since the Unix epoch, as the signed form carries every time. Flooring keeps
        /// round-tripping with <see cref="FromSeconds"/> from drifting.</summary>
        public static long ToSeconds(DateTime utc) => (long)Math.Floor((utc.ToUniversalTime() - Epoch).TotalSeconds);

        /// <summary>The UTC moment a count of <see cref="ToSeconds"/> seconds stands for.</summary>
        public static DateTime FromSeconds(long seconds) => Epoch.AddSeconds(seconds);

        /// <summary>How long after a purchase a refund may be asked for.</summary>
        public static readonly TimeSpan RefundWindow = TimeSpan.FromDays(14);

        /// <summary>How much two clocks may disagree before either reading is distrusted.</summary>
        public static readonly TimeSpan ClockSlack = TimeSpan.FromHours(36);

        /// <summary>Three characters on the front of every license.</summary>
        public const string Prefix = "HN1";

        /// <summary>The words a license's kind and a refusal's reason are written with.</summary>
        public const string TrialWord = "trial";
        /// <summary>See <see cref="TrialWord"/>.</summary>
        public const string OwnedWord = "owned";
        /// <summary>One word for the two ways a trial can end: the product says the same thing whether the
        /// deadline arrived or another computer used the offer.</summary>
        public const string TrialOverWord = "trial_over";
        /// <summary>See <see cref="TrialWord"/>.</summary>
        public const string ComputerLimitWord = "computer_limit";
        /// <summary>The error a refused license is answered with.</summary>
        public const string ErrorCode = "license_refused";
        /// <summary>How many computers one account may use.</summary>
        public const int IncludedComputers = 2;
        /// <summary>
        /// Read checks this length before it trims, splits or decodes anything.
        /// </summary>
        public const int MaxLength = 4096;
        public static bool IsDeviceId(string text)
        {
            // Exactly 64 lower-case hex characters, which is the shape DeviceIdFrom produces.
            // Upper-case hex fails here.
            if (text == null || text.Length != 64)
                return false;
            foreach (char c in text)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A stable device id: the SHA-256, in lower-case hex, of the machine identifier under a
        /// product-specific prefix, so the raw identifier never leaves the machine.
        /// </summary>
        public static string DeviceIdFrom(string machineIdentifier)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // If the machine identifier is null, it hashes the same as an empty one.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("HomeNine.device.v1|" + (machineIdentifier ?? string.Empty)));
                StringBuilder text = new StringBuilder(64);
                foreach (byte b in bytes)
                    text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// The signed form of a license.
    ///
    /// It is a signature over the <strong>exact bytes</strong> the server signed, and those bytes are what
    /// travels, base64url-encoded and dot-separated under a three-character prefix. A verifier never
    /// re-serializes: moving a space or a key changes the hash, which is the whole point — the claims
    /// cannot be edited by anything that does not hold the private key.
    /// </summary>
    public static class LicenseToken
    {
        /// <summary>
        /// Used for both serializing and reading. Only the bytes that were actually received are
        /// ever verified, so these settings never need to reproduce the signer's exact output.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
        };

        /// <summary>
        /// The bytes a signature covers, for a test or anything that builds a token rather than
        /// receiving one.
        /// </summary>
        public static string SignedPart(LicenseClaims claims)
        {
            if (claims == null)
                throw new ArgumentNullException(nameof(claims));
            // A null field is left out of the JSON entirely, not written as null.
            string json = JsonConvert.SerializeObject(claims, Settings);
            return LicenseRules.Prefix + "." + ToBase64Url(Encoding.UTF8.GetBytes(json));
        }

        public static string Join(string signedPart, byte[] signature)
            => signedPart + "." + ToBase64Url(signature);

        /// <summary>
        /// What a license says, if it is one of ours, signed by one of <paramref name="keys"/>. Whether it
        /// still holds for this computer and this day is <see cref="Problem"/>'s question.
        /// </summary>
        public static LicenseClaims Read(string text, IReadOnlyList<LicenseKey> keys, out string problem)
        {
            problem = null;
            if (string.IsNullOrEmpty(text) || text.Length > LicenseRules.MaxLength)
            {
                problem = "There is no license.";
                return null;
            }
            // Trimming happens after the length check, so surrounding whitespace still counts
            // toward MaxLength.
            string[] parts = text.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != LicenseRules.Prefix)
            {
                problem = "That is not a Home Nine license.";
                return null;
            }
            byte[] body = FromBase64Url(parts[1]);
            byte[] signature = FromBase64Url(parts[2]);
            if (body == null || signature == null)
            {
                problem = "That license is damaged.";
                return null;
            }
            LicenseClaims claims;
            try { claims = JsonConvert.DeserializeObject<LicenseClaims>(Encoding.UTF8.GetString(body), Settings); }
            catch (JsonException) { claims = null; }
            // This checks the version before the signature, so a damaged or newer body is reported
            // as such without any verification being tried.
            if (claims == null || claims.v != LicenseRules.Version)
            {
                problem = "That license is damaged or from a newer version.";
                return null;
            }
            LicenseKey key = null;
            if (keys != null)
            {
                foreach (LicenseKey candidate in keys)
                {
                    // kid is taken from the unverified body and only chooses which key to try; the
                    // signature check that follows is what makes it trustworthy.
                    if (candidate != null && string.Equals(candidate.KeyId, claims.kid, StringComparison.OrdinalIgnoreCase))
                    { key = candidate; break; }
                }
            }
            if (key == null)
            {
                problem = "That license wasn't issued by Home Nine.";
                return null;
            }
            // The signature covers the prefix, a dot and the body exactly as they arrived, never
            // claims that have been re-serialized.
            byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!Verify(key, signed, signature))
            {
                problem = "That license wasn't issued by Home Nine.";
                return null;
            }
            return claims;
        }

        /// <summary>
        /// What stops a verified license being honoured here and now, or null: another computer's license,
        /// a trial that is over, or a check-in that is due.
        /// </summary>
        public static string Problem(LicenseClaims claims, string deviceId, DateTime nowUtc)
        {
            if (claims == null)
                return "There is no license.";
            // The device id is compared without regard to case, but IsDeviceId has already
            // required the claimed one to be lower-case.
            if (!LicenseRules.IsDeviceId(claims.dev) || !string.Equals(claims.dev, deviceId, StringComparison.OrdinalIgnoreCase))
                return "That license is for another computer. Sign in on this one.";
            if (!Guid.TryParseExact(claims.acct ?? string.Empty, "N", out _))
                return "That license is damaged.";
            switch (claims.Kind)
            {
                case LicenseKind.Trial:
                    // The trial ends exactly at trl, which is why the comparison is >=. An owned
                    // license has only the check-in deadline.
                    if (nowUtc >= claims.TrialEndsUtc)
                        return "Your 7-day trial is over.";
                    break;
                case LicenseKind.Owned:
                    break;
                default:
                    return "That license is damaged.";
            }
            // This applies to both kinds, so a trial also needs a check-in that is not overdue.
            if (nowUtc >= claims.CheckByUtc)
                return "Connect to the internet so Home Nine can check your license.";
            return null;
        }

        /// <summary>Sixteen hex digits: the first eight bytes of the SHA-256 of the modulus and the exponent.</summary>
        public static string KeyIdOf(byte[] modulus, byte[] exponent)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The modulus and the exponent are joined with no separator between them; a null
                // is treated as zero bytes.
                byte[] joined = new byte[(modulus != null ? modulus.Length : 0) + (exponent != null ? exponent.Length : 0)];
                if (modulus != null) System.Buffer.BlockCopy(modulus, 0, joined, 0, modulus.Length);
                if (exponent != null) System.Buffer.BlockCopy(exponent, 0, joined, modulus != null ? modulus.Length : 0, exponent.Length);
                byte[] hash = sha.ComputeHash(joined);
                StringBuilder text = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                    text.Append(hash[i].ToString("x2"));
                return text.ToString();
            }
        }

        internal static bool Verify(LicenseKey key, byte[] data, byte[] signature)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = System.Convert.FromBase64String(key.modulus),
                        Exponent = System.Convert.FromBase64String(key.exponent),
                    });
                    // A key this small is not trusted to sign anything.
                    if (rsa.KeySize < 3072)
                        return false;
                    byte[] digest = sha.ComputeHash(data);
                    RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                    deformatter.SetHashAlgorithm("SHA256");
                    return deformatter.VerifySignature(digest, signature);
                }
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// A null array encodes to an empty string.
        /// </summary>
        public static string ToBase64Url(byte[] bytes)
            => System.Convert.ToBase64String(bytes ?? Array.Empty<byte>()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] FromBase64Url(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            string std = text.Replace('-', '+').Replace('_', '/');
            // Length modulo 4 equal to 1 can never be valid base64, so it returns null without
            // trying to decode.
            switch (std.Length % 4)
            {
                case 2: std += "=="; break;
                case 3: std += "="; break;
                case 1: return null;
            }
            try { return System.Convert.FromBase64String(std); }
            catch (FormatException) { return null; }
        }
    }
}
