using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// One answer from the cloud to a request this process made.
    /// </summary>
    public sealed class CloudResponse
    {
        /// <summary>
        /// The message given when the cloud could not be asked at all — no connection or a timeout.
        /// </summary>
        public const string UnreachableMessage = "The cloud could not be reached.";

        public int Status;
        public string Body = string.Empty;
        public byte[] Bytes;

        /// <summary>
        /// The headers the cloud answered with, by name. Only filled for responses read with
        /// ReadAsByteArrayAsync; a failed or JSON answer carries none of interest.
        /// </summary>
        public Dictionary<string, string> Headers =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ApiError Error;

        public bool Ok => Status >= 200 && Status < 300;

        /// <summary>
        /// True when the session's access token was refused and a renewal is worth trying.
        /// </summary>
        public bool NeedsRefresh => Status == 401;

        /// <summary>
        /// Gets one answered header. Header names are case-insensitive on the wire and
        /// unpredictably cased if the transport is replaced, so the lookup is too.
        /// </summary>
        public string Header(string name)
        {
            if (Headers == null || string.IsNullOrEmpty(name)) return null;
            if (Headers.TryGetValue(name, out string value)) return value;
            // Scanned again in case Headers was replaced with a dictionary that compares
            // case-sensitively.
            foreach (KeyValuePair<string, string> header in Headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                    return header.Value;
            }
            return null;
        }

        public string Message => Error?.message ?? $"The cloud answered {Status}.";

        /// <summary>
        /// Status 0 cannot collide with a real HTTP status, and Ok is false for it.
        /// </summary>
        public static CloudResponse Unreachable() => new CloudResponse
        {
            Status = 0,
            Error = new ApiError("unreachable", UnreachableMessage)
        };
    }

    /// <summary>
    /// Sends requests to the cloud over HTTPS.
    /// </summary>
    public sealed class HttpCloudTransport : ICloudTransport, IDisposable
    {
        // The largest answer accepted, in bytes.
        public const long MaxResponseBytes = 128L * 1024 * 1024;

        readonly HttpClient _http;
        readonly string _baseUrl;

        /// <param name="baseUrl">e.g. https://cloud.example — https, or http on localhost only.</param>
        /// <param name="applicationVersion">The version sent in the User-Agent. Left blank to send "1.0".</param>
        /// <param name="handler">Replaceable in tests; otherwise a handler that follows no redirects.</param>
        /// <param name="maxResponseBytes">
        /// How large an answer may be; values outside 1..MaxResponseBytes use MaxResponseBytes.
        /// </param>
        public HttpCloudTransport(string baseUrl, string applicationVersion = "1.0",
            HttpMessageHandler handler = null, long maxResponseBytes = MaxResponseBytes)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException(@"The cloud address is required.", nameof(baseUrl));
            if (!IsSafeBaseUrl(baseUrl))
                throw new ArgumentException(@"Use an HTTPS server address (HTTP is allowed only on localhost).", nameof(baseUrl));
            // Trailing slashes are removed so that _baseUrl + "/v1/..." never produces "//".
            _baseUrl = baseUrl.Trim().TrimEnd('/');
            // No automatic redirects: a 307 POST would re-send the password. Redirects are not followed.
            _http = handler != null
                ? new HttpClient(handler)
                : new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // A fixed 180 seconds; when it fires, it surfaces as a TaskCanceledException with the
            // caller's token not cancelled, which is reported as unreachable.
            _http.Timeout = TimeSpan.FromSeconds(180);
            // For example, 0, -5 or 200 MiB all become 128 MiB; an answer larger than the limit
            // fails as an HttpRequestException and is reported as unreachable.
            _http.MaxResponseContentBufferSize = maxResponseBytes > 0 && maxResponseBytes <= MaxResponseBytes
                ? maxResponseBytes
                : MaxResponseBytes;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "ObnoRel/" + (string.IsNullOrWhiteSpace(applicationVersion) ? "1.0" : applicationVersion.Trim()));
        }

        public Task<CloudResponse> SendAsync(string method, string path, string accessToken,
            string jsonBody, CancellationToken cancellation)
        {
            HttpContent content = jsonBody == null
                ? null
                : new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return SendCoreAsync(method, path, accessToken, content, false, cancellation);
        }

        public Task<CloudResponse> SendBytesAsync(string method, string path, string accessToken,
            byte[] body, string contentType, CancellationToken cancellation)
        {
            // A null body is sent as zero bytes rather than failing.
            ByteArrayContent content = new ByteArrayContent(body ?? Array.Empty<byte>());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
            return SendCoreAsync(method, path, accessToken, content, false, cancellation);
        }

        public Task<CloudResponse> GetBytesAsync(string path, string accessToken,
            CancellationToken cancellation)
        {
            return SendCoreAsync("GET", path, accessToken, null, true, cancellation);
        }

        async Task<CloudResponse> SendCoreAsync(string method, string path, string accessToken,
            HttpContent content, bool readBytes, CancellationToken cancellation)
        {
            using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), _baseUrl + path);
            try
            {
                if (content != null)
                    request.Content = content;
                if (!string.IsNullOrEmpty(accessToken))
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                // ConfigureAwait(false): the readers below need no synchronization context.
                using HttpResponseMessage response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
                // A failure is read as text even on the bytes route: the envelope that says why a
                // request was refused is always JSON, whatever route the answer came down.
                if (readBytes && response.IsSuccessStatusCode)
                {
                    CloudResponse result = new CloudResponse
                    {
                        Status = (int)response.StatusCode,
                        Bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)
                    };
                    CopyHeaders(response.Headers, result.Headers);
                    CopyHeaders(response.Content.Headers, result.Headers);
                    return result;
                }
                CloudResponse answer = new CloudResponse
                {
                    Status = (int)response.StatusCode,
                    Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                };
                // A failure whose body is not the JSON error envelope still gets an Error, so
                // Message is never left null.
                if (!response.IsSuccessStatusCode)
                    answer.Error = CloudJson.Read<ApiError>(answer.Body)
                        ?? new ApiError("server_error", $"The cloud answered {answer.Status}.");
                return answer;
            }
            catch (Exception ex) when (ex is HttpRequestException
                || (ex is TaskCanceledException && !cancellation.IsCancellationRequested))
            {
                // A timeout looks like this too; distinguishing it from user cancellation is not
                // worth the message it would produce, and a blameless "unreachable" is the right UX.
                GolfLog.Warn("Cloud", $"The cloud could not be reached ({method} {path}): {ex.Message}");
                return CloudResponse.Unreachable();
            }
        }

        static void CopyHeaders(System.Net.Http.Headers.HttpHeaders from, Dictionary<string, string> to)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in from)
                to[header.Key] = string.Join(",", header.Value);
        }

        public void Dispose() => _http.Dispose();

        /// <summary>
        /// HTTPS is required. A loopback address may use HTTP only for the local development server.
        /// </summary>
        public static bool IsSafeBaseUrl(string value)
        {
            // Rejects addresses carrying credentials, a query or a fragment, since paths are
            // appended directly to the base.
            if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri uri)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment))
                return false;
            return uri.Scheme == Uri.UriSchemeHttps
                || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        }
    }

    /// <summary>
    /// Newtonsoft.Json serialisation with the cloud's conventions: enums as names, no nulls.
    /// </summary>
    public static class CloudJson
    {
        static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        public static string Write(object value) => JsonConvert.SerializeObject(value, s_settings);

        public static T Read<T>(string json) where T : class
        {
            // Empty or whitespace input yields null without logging; malformed JSON also yields
            // null, with a warning.
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(json, s_settings);
            }
            catch (JsonException ex)
            {
                LannoRex.Core.GolfLog.Warn("Cloud", "Could not read the cloud's answer: " + ex.Message);
                return null;
            }
        }
    }
}
