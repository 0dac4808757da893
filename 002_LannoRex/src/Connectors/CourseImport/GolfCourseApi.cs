/*
 * HTTP access and the small result and progress types used by the course import. HttpWebClient
 * sends every request through one shared HttpClient and turns any non-success status into a
 * WebStatusException that carries the status, the start of the body and any Retry-After wait.
 * ImportProgress lets one thread publish stage, fraction and step together while another reads
 * them, and ImportResult and CourseImportException carry the import's outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    public sealed class CourseSearchResult
    {
        public string Name = string.Empty;
        public string Address = string.Empty;
        public double Latitude;
        public double Longitude;
        public double South;
        public double North;
        public double West;
        public double East;
        public bool PlainNames;
        public string Reference = string.Empty;
        public string Selector = string.Empty;

        /// <summary>
        /// A memberwise copy; every field is a value type or a string, so changing the copy leaves
        /// the original as it was.
        /// </summary>
        public CourseSearchResult Copy() => (CourseSearchResult)MemberwiseClone();
    }

    /// <summary>Async HttpClient: the import never blocks a thread on the network.</summary>
    public sealed class HttpWebClient : IWebClient, IDisposable
    {
        readonly HttpClient _http;

        /// <summary>
        /// An injected handler replaces the default network stack; the client owns the HttpClient
        /// and disposes it in Dispose.
        /// </summary>
        public HttpWebClient(string applicationVersion = "1.0", HttpMessageHandler handler = null)
        {
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            // Requests longer than 120 seconds fail with a timeout.
            _http.Timeout = TimeSpan.FromSeconds(120);
            // A blank version falls back to 1.0; other versions are trimmed before being added to
            // the user agent.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "HomeNine/" + (string.IsNullOrWhiteSpace(applicationVersion) ? "1.0" : applicationVersion.Trim()) +
                " (home golf simulator; course import)");
            _http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en");
        }

        public async Task<string> GetStringAsync(string url, CancellationToken cancellation)
        {
            // The response is disposed after the body is read or the status check throws, in both
            // cases.
            using (var response = await _http.GetAsync(url, cancellation).ConfigureAwait(false))
            {
                await ThrowUnlessSuccessAsync(response).ConfigureAwait(false);
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        public async Task<string> PostFormAsync(string url, string form, CancellationToken cancellation)
        {
            using (var content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded"))
            using (var response = await _http.PostAsync(url, content, cancellation).ConfigureAwait(false))
            {
                await ThrowUnlessSuccessAsync(response).ConfigureAwait(false);
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        public async Task<byte[]> GetBytesAsync(string url, CancellationToken cancellation)
        {
            using (var response = await _http.GetAsync(url, cancellation).ConfigureAwait(false))
            {
                await ThrowUnlessSuccessAsync(response).ConfigureAwait(false);
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        public void Dispose() => _http.Dispose();

        /// <summary>
        /// At most this many characters of a failed response's body are kept in the exception.
        /// </summary>
        const int MaxRefusalChars = 16 * 1024;

        /// <summary>Failed status: throws with the status, the start of the response body where one
        /// can be read, and the Retry-After pacing when the server sent one.</summary>
        private static async Task ThrowUnlessSuccessAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;
            var body = string.Empty;
            // A failure while reading the body leaves it empty, so the status exception is still
            // thrown rather than the read error.
            try
            {
                if (response.Content != null)
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                    {
                        var buffer = new char[MaxRefusalChars];
                        var read = await reader.ReadBlockAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                        body = new string(buffer, 0, read);
                    }
            }
            catch (Exception cause) when (cause is System.IO.IOException || cause is HttpRequestException || cause is ObjectDisposedException) { }
            TimeSpan? retryAfter = null;
            var pacing = response.Headers.RetryAfter;
            if (pacing != null)
            {
                // A Retry-After date becomes the time left until then, which is negative if that
                // moment has already passed.
                if (pacing.Delta.HasValue) retryAfter = pacing.Delta.Value;
                else if (pacing.Date.HasValue) retryAfter = pacing.Date.Value - DateTimeOffset.UtcNow;
            }
            // WebStatusException derives from HttpRequestException, so callers that catch that
            // type also catch status failures.
            throw new WebStatusException((int)response.StatusCode, response.ReasonPhrase, body, retryAfter);
        }
    }

    /// <summary>A failed request's status, optional pacing, and the response body.</summary>
    public sealed class WebStatusException : HttpRequestException
    {
        public int Status { get; }
        public string Reason { get; }
        public string Body { get; }
        public TimeSpan? RetryAfter { get; }

        public WebStatusException(int status, string reason, string body, TimeSpan? retryAfter = null)
            : base("Response status code does not indicate success: " + status.ToString(CultureInfo.InvariantCulture)
                  + " (" + (reason ?? string.Empty) + ").")
        {
            Status = status;
            Reason = reason ?? string.Empty;
            Body = body ?? string.Empty;
            RetryAfter = retryAfter;
        }
    }
}

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>Progress snapshot: written by the worker thread, read by the UI thread through one
    /// reference, so stage, fraction and step always come from the same report.</summary>
    public sealed class ImportProgress
    {
        /// <summary>
        /// Immutable, so a reader holding one Snapshot reference sees stage, fraction and step from
        /// a single report.
        /// </summary>
        private sealed class Snapshot
        {
            public readonly string Stage;
            public readonly float Fraction;
            public readonly string Step;
            public Snapshot(string stage, float fraction, string step)
            {
                Stage = stage;
                Fraction = fraction;
                Step = step;
            }
        }

        /// <summary>
        /// Volatile so readers on another thread see the latest reference without taking the lock.
        /// </summary>
        private volatile Snapshot _now = new Snapshot(string.Empty, 0f, string.Empty);

        public string Stage => _now.Stage;
        public float Fraction => _now.Fraction;
        /// <summary>The step within the stage, always current with Stage/Fraction; empty when the
        /// stage has no sub-steps.</summary>
        public string Step => _now.Step;
        public void Report(string stage, float fraction) => Report(stage, fraction, null);

        /// <summary>
        /// Only writers lock, which makes the compare with the current fraction and the swap one
        /// step.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>A report with a lower fraction than the current one is ignored.</summary>
        public void Report(string stage, float fraction, string step)
        {
            // Fractions are clamped to 0 through 1 before the comparison. An equal fraction still
            // replaces the snapshot, so the stage or step text can change without progress moving.
            fraction = Math.Max(0f, Math.Min(1f, fraction));
            lock (_gate)
            {
                if (fraction < _now.Fraction) return;
                _now = new Snapshot(stage ?? string.Empty, fraction, step ?? string.Empty);
            }
        }

        /// <summary>
        /// Example: StepOf("hole", 3, 18) gives "HOLE 3 OF 18".
        /// </summary>
        public static string StepOf(string unit, int done, int total) =>
            (unit ?? string.Empty).ToUpperInvariant() + " " + done.ToString(CultureInfo.InvariantCulture)
            + " OF " + total.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class ImportResult
    {
        public ImportSources Sources;
        public List<CourseSpec> Courses = new List<CourseSpec>();
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Starts true and stays so unless the import sets it otherwise.
        /// </summary>
        public bool MapComplete = true;
    }

    public sealed class CourseImportException : Exception
    {
        public CourseImportException(string message, Exception inner = null) : base(message, inner) { }
    }
}
