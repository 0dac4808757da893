using System;
using System.Globalization;
using System.Text;

namespace LannoRex.Cloud
{
    /// <summary>
    /// How the signature on a release is made and how it is checked - the same check as a
    /// license, under its own headline so a license token can never pass as a release.
    /// </summary>
    public static class ReleaseSignature
    {
        /// <summary>The headline every release signature opens with.</summary>
        public const string Prefix = "HN-RELEASE1";

        /// <summary>
        /// The exact words that are signed for a release. The check reproduces the bytes itself,
        /// so an installer whose version or size has been changed after signing fails, even
        /// though its own contents are unchanged.
        /// </summary>
        public static string Statement(string platform, string version, string sha256, long sizeBytes)
        {
            // Fields are trimmed, the hash is lowercased and the size is written invariant, so
            // casing or spacing differences still verify. Each line ends in "\n", with none after
            // the size.
            return Prefix + "\n"
                + (platform ?? string.Empty).Trim() + "\n"
                + (version ?? string.Empty).Trim() + "\n"
                + (sha256 ?? string.Empty).Trim().ToLowerInvariant() + "\n"
                + sizeBytes.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the release carries a signature that a trusted key verifies over its exact
        /// recorded words. No signature at all is a refusal here.
        /// </summary>
        public static bool Verify(SiteDownload download, LicenseKey[] keys = null)
        {
            // A missing signature or a size of zero or less is refused before any key is tried.
            if (download == null || string.IsNullOrWhiteSpace(download.signature) || download.sizeBytes <= 0) return false;

            byte[] signature;
            // A signature that is not valid base64 fails closed rather than throwing.
            try { signature = Convert.FromBase64String(download.signature.Trim()); }
            catch (FormatException) { return false; }

            byte[] message = Encoding.UTF8.GetBytes(Statement(download.platform, download.version, download.sha256, download.sizeBytes));

            // A caller may pass its own keys. Otherwise the built-in list is tried in order, and
            // the first key that verifies wins.
            foreach (LicenseKey candidate in keys ?? Keys)
            {
                if (candidate != null && LicenseToken.Verify(candidate, message, signature)) return true;
            }
            return false;
        }

        /// <summary>The keys a release signature is checked under, current first.</summary>
        public static readonly LicenseKey[] Keys = new[]
        {
            new LicenseKey("sfprtxwUQjaGoz/Ql6QzSqXx/l+irlKQ1v3L1XGOkyhhHAL0+b8jVRplDIOfjrzQFg++pbR2lEzcC0JuxGELD0bjfF8DqHtKmp6bYdX41xUS0U+LxJ4CcXrgqFt8YU/IaQ+wVRFEiDB8INty0yt2uNJW5K37E5Q/s46P6PnAcX2phv4ZIJ5Vw1zv6h3f0AmWKk0W4MTapSkIntj3VBwktL7BLwqjpe/E5ZenBNfjTpNfs9SbStwpSijEPP0nbuFBSKG2TO7QmyN3rROjId9nXaPyHGvAP3QingPIUu+L8IOw8Kd8ECa4zq774klxTm36KhOXZBVk8c/ZD6K3/LCzxIcKGj8I2SO8AGblBTaQDkqAqgnh3JjY+EIxNaiouLKRuKQe3KQH9pfP276kYT9NtDbgTbUMRHdB+4rmmt0SgjmYr2UrILAFB8kAD5vPt6sGUHgL+GKImRg3jaVZNQNaDZbflZY7fqe/97aazs0coRPFFyI0B0SQxgZH50VDQir9", "AQAB", false)
        };
    }
}
