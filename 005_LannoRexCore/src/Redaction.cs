using System;
using System.Text.RegularExpressions;

namespace LannoRex.Core
{
    // Removes personal material from free-form diagnostic text before it leaves
    // the machine. The purpose is evidence, not correspondence or credentials.
    public static class Redaction
    {
        public const string Hidden = "[hidden]";
        /// <summary>
        /// Each pattern gets a 250 ms match timeout, so a hostile or huge line cannot stall the
        /// report.
        /// </summary>
        static readonly TimeSpan s_timeout = TimeSpan.FromMilliseconds(250);
        // Bearer values may be raw or URL-safe base64; JWT values also use base64url.
        static readonly Regex s_bearer = new Regex(@"(?i)\bbearer\s+[A-Za-z0-9\-._~+/]+=*",
                                                   RegexOptions.Compiled, s_timeout);
        static readonly Regex s_jwt = new Regex(@"\beyJ[A-Za-z0-9_\-]{4,}\.[A-Za-z0-9_\-]{4,}\.[A-Za-z0-9_\-]{4,}",
                                                RegexOptions.Compiled, s_timeout);
        // A secret-shaped key (optionally quoted, as in JSON) followed by `:` or
        // `=`: the key and separator are kept, the value is hidden.
        static readonly Regex s_named = new Regex(
            @"(?i)(""?\b(?:password|passwd|pwd|pass|secret|client_?secret|api_?key|apikey|access_?token|refresh_?token|id_?token|token|session_?token|authorization|cookie|set-cookie)""?\s*[:=]\s*)" +
            @"(""[^""]*""|'[^']*'|\[hidden\]|(?:(?<=authorization""?\s*[:=]\s*)[A-Za-z][A-Za-z0-9\-]*\s+)?[^\s,;&}\]]+)",
            RegexOptions.Compiled, s_timeout);
        // An e-mail address: its name, domain and top-level domain.
        static readonly Regex s_email = new Regex(
            @"(?<![A-Za-z0-9._%+\-])(?<user>[A-Za-z0-9._%+\-]+)@" +
            @"(?<host>[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*)\.(?<top>[A-Za-z]{2,24})\b",
            RegexOptions.Compiled, s_timeout);
        static readonly Regex s_windowsHome = new Regex(
            @"(?i)(\b[A-Z]:(?:\\\\|\\|/)Users(?:\\\\|\\|/))[^\\/\r\n\t""':;]+",
            RegexOptions.Compiled, s_timeout);
        // The leading context is captured and written back, so the opening JSON
        // quote stays intact.
        static readonly Regex s_unixHome = new Regex(@"((?:^|[\s""'=(])/(?:Users|home)/)[^/\s""':;]+",
                                                    RegexOptions.Compiled, s_timeout);

        public static string Clean(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return "";
            }
            try
            {
                // Bearer and JWT tokens are hidden before the key=value pass, so a header like
                // authorization: Bearer x is hidden whole.
                string result = s_bearer.Replace(text, Hidden);
                result = s_jwt.Replace(result, Hidden);
                // The key and separator come back unchanged; only the value becomes the
                // placeholder, keeping its quotes.
                result = s_named.Replace(result, match =>
                    match.Groups[1].Value + QuoteLike(match.Groups[2].Value));
                result = s_email.Replace(result, MaskEmail);
                result = s_windowsHome.Replace(result, "$1<user>");
                result = s_unixHome.Replace(result, "$1<user>");
                return result;
            }
            catch (RegexMatchTimeoutException)
            {
                return Hidden;
            }
        }

        public static string MaskEmail(string email)
        {
            return String.IsNullOrEmpty(email) ? "" : s_email.Replace(email, MaskEmail);
        }

        static string MaskEmail(Match match)
        {
            string account = match.Groups["user"].Value;
            string host = match.Groups["host"].Value;
            return account.Substring(0, 1) + "***@" + host.Substring(0, 1)
                + "***." + match.Groups["top"].Value;
        }

        // A quoted value keeps its quotes around the placeholder.
        static string QuoteLike(string value)
        {
            if (value.StartsWith("\"", StringComparison.Ordinal))
            {
                return "\"" + Hidden + "\"";
            }
            if (value.StartsWith("'", StringComparison.Ordinal))
            {
                return "'" + Hidden + "'";
            }
            return Hidden;
        }
    }
}
