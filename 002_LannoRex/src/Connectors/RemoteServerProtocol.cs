/*
 * Parses raw HTTP/1.x requests out of a byte buffer under fixed size limits, and formats the
 * replies. TryRead finds the blank line that ends the header block, checks the bytes, the request
 * line and the headers, and waits until the whole body has arrived. It then returns one of three
 * results: a parsed RemoteRequest with the number of bytes it used, a request for more data, or a
 * refusal carrying an HTTP status. RemoteResponse turns a status, content type and body into
 * response bytes with a fixed set of restrictive headers. RemoteJson.Quote builds the JSON string
 * literals used in error bodies.
 */
using System;
using System.Globalization;
using System.Text;

namespace LannoRex.Connectors
{
    public static class RemoteRequestReader
    {
        /// <summary>
        /// The header block, including its terminating CRLFCRLF, must fit in these bytes.
        /// </summary>
        public const int MaxHeaderBytes = 4096;
        public const int MaxBodyBytes = 1024;
        public const int MaxTargetLength = 256;
        public const int MaxHeaders = 40;
        /// <summary>
        /// The largest request this reader can accept, 5120 bytes, so a caller's buffer of this
        /// size can hold any request TryRead will complete.
        /// </summary>
        public const int MaxRequestBytes = MaxHeaderBytes + MaxBodyBytes;

        // refusal holds the HTTP status code of a refused request.
        public static RemoteReadStatus TryRead(byte[] buffer, int count, out RemoteRequest request, out int consumed, out int refusal)
        {
            // Outputs are reset first, so a refused or incomplete read never leaves a request or a
            // byte count behind.
            request = null; consumed = 0; refusal = 0;
            if (buffer == null || count <= 0) return RemoteReadStatus.NeedMore;
            // Scanning stops at the real array end, even when count claims more bytes.
            int limit = Math.Min(count, buffer.Length);
            int headerEnd = FindHeaderEnd(buffer, limit);
            // With no terminator yet, the reader keeps waiting until 4096 bytes have arrived, then
            // gives up with 431.
            if (headerEnd < 0)
                return count >= MaxHeaderBytes ? Refuse(431, out refusal) : RemoteReadStatus.NeedMore;
            // A terminator found just past the limit still counts as too large: for example,
            // headerEnd 4093 gives bodyStart 4097, which is refused with 431.
            int bodyStart = headerEnd + 4; if (bodyStart > MaxHeaderBytes) return Refuse(431, out refusal);
            // Header bytes must be printable ASCII, tab, CR or LF; any other byte is refused
            // before any text is decoded.
            for (int i = 0; i < headerEnd; i++)
            {
                byte current = buffer[i];
                bool crlf = current == '\r' || current == '\n';
                if ((current < 0x20 && current != '\t' && !crlf) || current > 0x7e) return Refuse(400, out refusal);
            }
            string[] lines = Encoding.ASCII.GetString(buffer, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The request line is not counted, so 40 header lines plus the request line is the
            // most allowed.
            if (lines.Length - 1 > MaxHeaders) return Refuse(431, out refusal);
            var parsed = new RemoteRequest();
            bool http10;
            int status = ReadRequestLine(lines[0], parsed, out http10);
            if (status != 0) return Refuse(status, out refusal);
            // These flags record which headers have been seen. They let duplicates be refused and
            // the HTTP/1.1 Host and POST length rules be checked after the loop.
            int bodyLength = 0; bool host = false, length = false, keep = false, close = false;
            for (int i = 1; i < lines.Length; i++)
            {
                // Empty lines, folded continuation lines and lone CR or LF characters left inside
                // a line after the CRLF split are all refused.
                string line = lines[i]; if (line.Length == 0 || line[0] == ' ' || line[0] == '\t' || line.IndexOf('\r') >= 0 || line.IndexOf('\n') >= 0) return Refuse(400, out refusal);
                int separator = line.IndexOf(':'); if (separator <= 0 || !IsToken(line, 0, separator)) return Refuse(400, out refusal);
                string name = line.Substring(0, separator), value = line.Substring(separator + 1).Trim(' ', '\t');
                // Host and Content-Length may appear only once each. Any Transfer-Encoding is
                // refused with 501, so the body length always comes from Content-Length.
                // Connection is matched by substring, so a value such as "keep-alive, close" sets
                // both flags. Unrecognised headers are ignored.
                if (Is(name, "host")) { if (host) return Refuse(400, out refusal); host = true; parsed.Host = value; }
                else if (Is(name, "content-length")) { if (length || !ReadLength(value, out bodyLength)) return Refuse(400, out refusal); length = true; if (bodyLength > MaxBodyBytes) return Refuse(413, out refusal); }
                else if (Is(name, "transfer-encoding")) return Refuse(501, out refusal);
                else if (Is(name, "connection")) { close |= value.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0; keep |= value.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) >= 0; }
                else if (Is(name, "origin")) parsed.Origin = value;
                else if (Is(name, "sec-fetch-site")) parsed.FetchSite = value;
                else if (Is(name, "x-home-nine")) parsed.PageMark = value;
                else if (Is(name, "x-remote-token")) parsed.Token = value;
            }
            // Host is required only for HTTP/1.1.
            if (!http10 && !host) return Refuse(400, out refusal);
            // A GET without Content-Length gets bodyLength 0.
            if (parsed.Method == "POST" && !length) return Refuse(411, out refusal);
            // The header is fully checked before the body wait, so it is parsed again on each call
            // until the body completes.
            if (count - bodyStart < bodyLength) return RemoteReadStatus.NeedMore;
            if (bodyLength > 0)
            {
                for (int i = bodyStart; i < bodyStart + bodyLength; i++)
                {
                    byte current = buffer[i];
                    if ((current < 0x20 && current != '\t' && current != '\r' && current != '\n') || current > 0x7e) return Refuse(400, out refusal);
                }
                parsed.Body = Encoding.ASCII.GetString(buffer, bodyStart, bodyLength);
            }
            // HTTP/1.0 stays open only when it asks for keep-alive without close; HTTP/1.1 stays
            // open unless close appears.
            parsed.KeepAlive = http10 ? keep && !close : !close;
            // consumed stops at the body end, so any bytes of a following pipelined request stay
            // in the buffer for the caller.
            request = parsed; consumed = bodyStart + bodyLength; return RemoteReadStatus.Complete;
        }

        private static RemoteReadStatus Refuse(int status, out int refusal) { refusal = status; return RemoteReadStatus.Refused; }
        private static int FindHeaderEnd(byte[] buffer, int count)
        {
            // The search window reaches 4 bytes past MaxHeaderBytes, so a terminator that overruns
            // the limit is still found and then refused with 431, not left waiting.
            int end = Math.Min(count, MaxHeaderBytes + 4);
            for (int i = 0; i + 3 < end; i++) if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
            return -1;
        }
        /// <summary>
        /// Returns 0 on success, or the refusal status. The checks run in a fixed order: shape and
        /// method token, then version, then target, then method name. As a result, "PUT /x
        /// HTTP/1.1" yields 405, but "PUT x HTTP/1.1" yields 400.
        /// </summary>
        private static int ReadRequestLine(string line, RemoteRequest request, out bool http10)
        {
            http10 = false; string[] parts = line.Split(' ');
            // Splitting on single spaces means doubled spaces or extra words give a part count
            // other than 3, which is refused with 400.
            if (parts.Length != 3 || parts[0].Length == 0 || !IsToken(parts[0], 0, parts[0].Length)) return 400;
            string version = parts[2];
            if (version == "HTTP/1.0") http10 = true;
            else if (version != "HTTP/1.1") return version.StartsWith("HTTP/", StringComparison.Ordinal) ? 505 : 400;
            // Only origin-form targets starting with "/" are accepted.
            string target = parts[1]; if (target.Length == 0 || target[0] != '/') return 400;
            if (target.Length > MaxTargetLength) return 414;
            if (parts[0] != "GET" && parts[0] != "POST") return 405;
            // The query and fragment are cut off and dropped, so "/a?b=1" sets Path to "/a".
            int query = target.IndexOfAny(new[] { '?', '#' });
            request.Method = parts[0]; request.Path = query < 0 ? target : target.Substring(0, query);
            return 0;
        }
        private static bool ReadLength(string value, out int length)
        {
            // At most 7 digits, so the largest value, 9999999, cannot overflow int. Signs, spaces
            // and an empty value are refused; leading zeros are allowed.
            length = 0; if (value.Length == 0 || value.Length > 7) return false;
            foreach (char c in value) if (c < '0' || c > '9') return false;
            length = int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture); return true;
        }
        /// <summary>
        /// Checks the half-open range [start, end) against the HTTP token character set; an empty
        /// range is not a token.
        /// </summary>
        private static bool IsToken(string text, int start, int end)
        {
            if (end <= start) return false;
            for (int i = start; i < end; i++)
            {
                char c = text[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "!#$%&'*+-.^_`|~".IndexOf(c) >= 0)) return false;
            }
            return true;
        }
        private static bool Is(string name, string wanted) { return string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase); }
    }

    public sealed class RemoteResponse
    {
        /// <summary>
        /// This default content policy lets responses load nothing and be framed by nothing.
        /// </summary>
        public const string DataPolicy = "default-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
        /// <summary>
        /// A null body becomes an empty array, so ToBytes can always read Body.Length.
        /// </summary>
        public RemoteResponse(int status, string contentType, byte[] body)
        { Status = status; ContentType = contentType; Body = body ?? new byte[0]; }
        public int Status { get; }
        public string ContentType { get; }
        public byte[] Body { get; }
        public bool Close { get; set; }
        public int RetryAfterSeconds { get; set; }
        public string Policy { get; set; } = DataPolicy;
        /// <summary>
        /// A null json string is sent as "{}".
        /// </summary>
        public static RemoteResponse Json(int status, string json) { return new RemoteResponse(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json ?? "{}")); }
        public static RemoteResponse Error(int status, string message) { return Json(status, "{\"error\":" + RemoteJson.Quote(message) + "}"); }
        /// <summary>
        /// Refusal replies are plain text holding the reason phrase, and always close the
        /// connection.
        /// </summary>
        public static RemoteResponse Refused(int status) { return new RemoteResponse(status, "text/plain; charset=utf-8", Encoding.ASCII.GetBytes(Reason(status) + "\n")) { Close = true }; }
        /// <summary>
        /// Builds ASCII header lines, then copies the body after the blank line. The Content-Length
        /// value is taken from the body bytes themselves.
        /// </summary>
        public byte[] ToBytes(bool keepAlive)
        {
            var header = new StringBuilder(512);
            header.Append("HTTP/1.1 ").Append(Status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(Reason(Status)).Append("\r\n");
            header.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            header.Append("Content-Length: ").Append(Body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            header.Append("Cache-Control: no-store\r\n");
            header.Append("X-Content-Type-Options: nosniff\r\n");
            header.Append("X-Frame-Options: DENY\r\n");
            header.Append("Referrer-Policy: no-referrer\r\n");
            header.Append("Cross-Origin-Resource-Policy: same-origin\r\n");
            header.Append("Cross-Origin-Opener-Policy: same-origin\r\n");
            header.Append("Content-Security-Policy: ").Append(Policy).Append("\r\n");
            if (Status == 405) header.Append("Allow: GET, POST\r\n");
            if (RetryAfterSeconds > 0) header.Append("Retry-After: ").Append(RetryAfterSeconds.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            // The connection is kept alive only when the caller asks for it and the response is
            // not marked Close.
            header.Append(keepAlive && !Close ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
            header.Append("\r\n");
            byte[] head = Encoding.ASCII.GetBytes(header.ToString());
            byte[] bytes = new byte[head.Length + Body.Length];
            Buffer.BlockCopy(head, 0, bytes, 0, head.Length); Buffer.BlockCopy(Body, 0, bytes, head.Length, Body.Length);
            return bytes;
        }
        /// <summary>
        /// Unlisted codes get the generic reason phrase "Error".
        /// </summary>
        public static string Reason(int status)
        {
            switch (status)
            { case 200: return "OK"; case 400: return "Bad Request"; case 401: return "Unauthorized";
              case 403: return "Forbidden"; case 404: return "Not Found"; case 405: return "Method Not Allowed";
              case 408: return "Request Timeout"; case 409: return "Conflict"; case 411: return "Length Required";
              case 413: return "Content Too Large"; case 414: return "URI Too Long"; case 423: return "Locked";
              case 429: return "Too Many Requests"; case 431: return "Request Header Fields Too Large"; case 501: return "Not Implemented";
              case 503: return "Service Unavailable"; case 505: return "HTTP Version Not Supported"; default: return "Error"; }
        }
    }
    public static class RemoteJson
    {
        /// <summary>
        /// A null text yields the empty literal "". Quote and backslash get backslash escapes.
        /// </summary>
        public static string Quote(string text)
        {
            var result = new StringBuilder((text == null ? 0 : text.Length) + 2);
            result.Append('"');
            if (text != null) foreach (char c in text)
            {
                switch (c) { case '"': result.Append("\\\""); continue; case '\\': result.Append("\\\\"); continue; }
                if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\'' || c == 0x2028 || c == 0x2029 || c == 0x7f)
                    result.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else result.Append(c);
            }
            result.Append('"');
            return result.ToString();
        }
    }
}
