// What one import was fetched from, kept so the import can be done again without the network: the
// answer to every fetch it made, and the failure of every fetch the network refused.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LannoRex.Connectors.CourseImport
{
    // One fetch: how it was made, when, and what came back - bytes for the survey and the canopy,
    // text for the search, the elevation metadata and the map.
    public sealed class SourceEntry
    {
        public string Method = "GET";
        public string Url = string.Empty;
        public string Form;
        public string Kind = string.Empty;

        // The time the answer was written down, in UTC.
        public DateTime FetchedUtc;
        public byte[] Body;
        public bool Text;

        // A fetch the network refused, written down as what it refused: "status", "refused" (a body
        // the game would not take), "connection" (the network did not answer) or "timeout".
        public string Failure;

        // What the failure said. With "status": also the status and reason the host answered with,
        // and the body it answered with, trimmed.
        public string Message;
        public int Status;
        public string Reason;
        public string RefusalBody;

        /// <summary>
        /// The key joins method, URL and form, so a POST with a form and a GET to the same URL are
        /// kept apart.
        /// </summary>
        public string Key { get { return ImportSources.KeyOf(Method, Url, Form); } }
        public bool Failed { get { return Failure != null; } }
    }

    public sealed class ImportSources
    {
        /// <summary>
        /// Ordinal keys: URLs that differ only in case or culture rules are different fetches.
        /// </summary>
        private readonly Dictionary<string, SourceEntry> _entries = new Dictionary<string, SourceEntry>(StringComparer.Ordinal);
        private readonly object _gate = new object();

        public List<string> MapServers = new List<string>();

        public CourseSearchResult Course = new CourseSearchResult();
        public DateTime ImportedUtc;

        public int Count { get { lock (_gate) return _entries.Count; } }

        public List<SourceEntry> Entries
        {
            get
            {
                lock (_gate)
                {
                    List<SourceEntry> all = new List<SourceEntry>(_entries.Values);
                    // Sorting by key gives the same order every time, whatever order the fetches
                    // finished in, so saved files compare line for line.
                    all.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                    return all;
                }
            }
        }

        public long Bytes
        {
            get
            {
                // Only bodies count; failures keep their trimmed refusal text in RefusalBody,
                // which is not added here.
                long total = 0;
                lock (_gate)
                    foreach (SourceEntry entry in _entries.Values)
                        total += entry.Body != null ? entry.Body.Length : 0;
                return total;
            }
        }

        public void Add(SourceEntry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            lock (_gate)
            {
                SourceEntry kept;
                // A failure never replaces an answer already kept for the same fetch, so a retry
                // that fails after one that worked leaves the good answer for replay. A later
                // success does replace a kept failure, and a later answer replaces an earlier one.
                if (entry.Failed && _entries.TryGetValue(entry.Key, out kept) && !kept.Failed) return;
                _entries[entry.Key] = entry;
            }
        }

        public bool TryGet(string method, string url, string form, out SourceEntry entry)
        {
            lock (_gate) return _entries.TryGetValue(KeyOf(method, url, form), out entry);
        }

        public void Merge(ImportSources newer)
        {
            if (newer == null || ReferenceEquals(newer, this)) return;
            // Newer entries go through Add, so the same rule holds: a newer failure cannot wipe
            // out an older answer.
            foreach (SourceEntry entry in newer.Entries) Add(entry);
        }

        public static string KeyOf(string method, string url, string form)
        {
            // A null method is GET and a null URL is empty, so a key built from nulls still
            // matches one recorded as "GET" with an empty URL.
            return (method ?? "GET") + " " + (url ?? string.Empty) + (form != null ? "\n" + form : string.Empty);
        }

        // What one fetch was for, in the word the import screen shows after it.
        public static string KindOf(string url, string form)
        {
            url = url ?? string.Empty;
            // Map queries are POSTs whose form starts with "data=", so this is checked before any
            // URL.
            if (form != null && form.StartsWith("data=", StringComparison.Ordinal)) return "map";
            if (url.StartsWith("https://nominatim.openstreetmap.org/search", StringComparison.Ordinal)) return "search";
            if (url.StartsWith("https://s3.amazonaws.com/elevation-tiles-prod/terrarium/", StringComparison.Ordinal)) return "tile";
            if (url.StartsWith("https://elevation.nationalmap.gov/arcgis/rest/services/3DEPElevation/ImageServer/exportImage", StringComparison.Ordinal)) return "survey";
            if (url.StartsWith("https://www.mrlc.gov/geoserver/mrlc_display/wms", StringComparison.Ordinal) ||
                url.StartsWith("https://dmsdata.cr.usgs.gov/geoserver/mrlc_NLCD-Tree-Canopy-Native_conus_year_data/wcs", StringComparison.Ordinal)) return "canopy";
            if (url.StartsWith("https://gispub.epa.gov/arcgis/rest/services/ORD/USEPA_Ecoregions_Level_III_and_IV/MapServer/11/query", StringComparison.Ordinal)) return "ecoregion";
            return "other";
        }

        // The same, in a sentence someone standing at the screen reads: what the game went after,
        // and from which host.
        public static string Describe(string url, string form)
        {
            string what;
            switch (KindOf(url, form))
            {
                case "map": what = "a map answer"; break;
                case "search": what = "a search"; break;
                case "tile": what = "an elevation tile"; break;
                case "survey": what = "a fine survey"; break;
                case "canopy": what = "the tree cover"; break;
                case "ecoregion": what = "the ecoregion"; break;
                default: what = "a download"; break;
            }
            return what + " from " + RetryingWebClient.HostOf(url);
        }
    }

    // A fetch the saved sources hold no answer for, met while replaying them.
    public sealed class SourceMissingException : Exception
    {
        public SourceMissingException(string message) : base(message) { }
    }

    // A web client that writes down the answer to every fetch it makes, and every failure the
    // network gave, in an ImportSources.
    public sealed class RecordingWebClient : IWebClient
    {
        private readonly IWebClient _inner;
        private readonly Func<DateTime> _clock;

        public RecordingWebClient(IWebClient inner, ImportSources record, Func<DateTime> clock = null)
        {
            _inner = inner ?? throw new ArgumentNullException("inner");
            Record = record ?? throw new ArgumentNullException("record");
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public ImportSources Record { get; }

        public async Task<string> GetStringAsync(string url, CancellationToken cancellation)
        {
            try
            {
                string text = await _inner.GetStringAsync(url, cancellation).ConfigureAwait(false);
                // Text answers are kept as UTF-8 bytes, and replay decodes them as UTF-8, so the
                // string the caller gets back is the same. A null answer is kept as empty.
                Keep("GET", url, null, System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty), true);
                return text;
            }
            catch (Exception failure) when (KeepFailure("GET", url, null, true, failure, cancellation)) { throw; }
        }

        public async Task<string> PostFormAsync(string url, string form, CancellationToken cancellation)
        {
            try
            {
                string text = await _inner.PostFormAsync(url, form, cancellation).ConfigureAwait(false);
                Keep("POST", url, form, System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty), true);
                return text;
            }
            catch (Exception failure) when (KeepFailure("POST", url, form, true, failure, cancellation)) { throw; }
        }

        public async Task<byte[]> GetBytesAsync(string url, CancellationToken cancellation)
        {
            try
            {
                byte[] body = await _inner.GetBytesAsync(url, cancellation).ConfigureAwait(false);
                Keep("GET", url, null, body != null ? body : new byte[0], false);
                return body;
            }
            catch (Exception failure) when (KeepFailure("GET", url, null, false, failure, cancellation)) { throw; }
        }

        private void Keep(string method, string url, string form, byte[] body, bool text)
        {
            Record.Add(new SourceEntry
            {
                Method = method, Url = url, Form = form, Kind = ImportSources.KindOf(url, form),
                FetchedUtc = _clock(), Body = body, Text = text
            });
        }

        private bool KeepFailure(string method, string url, string form, bool text, Exception failure, CancellationToken cancellation)
        {
            SourceEntry entry = new SourceEntry
            {
                Method = method, Url = url, Form = form, Kind = ImportSources.KindOf(url, form),
                FetchedUtc = _clock(), Text = text, Message = failure.Message
            };
            WebStatusException status;
            if ((status = failure as WebStatusException) != null)
            {
                entry.Failure = "status";
                entry.Status = status.Status;
                entry.Reason = status.Reason;
                // Assumes Body is not null on a status exception. A body over 2048 characters
                // keeps its first 2048.
                entry.RefusalBody = status.Body.Length > MaxRefusalBody ? status.Body.Substring(0, MaxRefusalBody) : status.Body;
            }
            else if (failure is HttpRequestException) entry.Failure = "connection";
            else if (failure is CourseImportException) entry.Failure = "refused";
            else if (failure is OperationCanceledException && !cancellation.IsCancellationRequested) entry.Failure = "timeout";
            else return false;
            Record.Add(entry);
            return false;
        }

        // Enough of a refusal's body to say what the host said; the file on disk stays small.
        private const int MaxRefusalBody = 2048;
    }

    // The internet of a repeat of the import: every answer comes from the sources the first run
    // kept, so the device is free to be anywhere, or to have no network at all.
    public sealed class ReplayWebClient : IWebClient
    {
        private readonly ImportSources _sources;
        private readonly System.Collections.Generic.List<string> _missing = new System.Collections.Generic.List<string>();

        public ReplayWebClient(ImportSources sources, bool missingIsFailure = false)
        {
            _sources = sources ?? throw new ArgumentNullException("sources");
            MissingIsFailure = missingIsFailure;
        }

        public bool MissingIsFailure { get; }
        public List<string> Missing { get { lock (_missing) return new List<string>(_missing); } }

        public Task<string> GetStringAsync(string url, CancellationToken cancellation)
        {
            // Replay still honours a cancel, matching a live client that would stop.
            cancellation.ThrowIfCancellationRequested();
            return Task.FromResult(System.Text.Encoding.UTF8.GetString(Answer("GET", url, null)));
        }

        public Task<string> PostFormAsync(string url, string form, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            return Task.FromResult(System.Text.Encoding.UTF8.GetString(Answer("POST", url, form)));
        }

        public Task<byte[]> GetBytesAsync(string url, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            return Task.FromResult(Answer("GET", url, null));
        }

        private byte[] Answer(string method, string url, string form)
        {
            SourceEntry entry;
            if (!_sources.TryGet(method, url, form, out entry))
            {
                string who = ImportSources.Describe(url, form);
                // By default a missing copy stops the replay with its own exception. With
                // MissingIsFailure it acts like a lost connection and is listed in Missing, so the
                // import can carry on the way it would offline.
                if (!MissingIsFailure)
                    throw new SourceMissingException("The saved map data has no copy of " + who + ".");
                lock (_missing) _missing.Add(who);
                throw new HttpRequestException("the saved map data has no copy of " + who);
            }
            // Kept failures are thrown again as the same kind of exception the live client raised,
            // so the import takes the same path as on the first run.
            if (entry.Failure != null)
                switch (entry.Failure)
                {
                    case "status": throw new WebStatusException(entry.Status, entry.Reason, entry.RefusalBody);
                    case "refused": throw new CourseImportException(entry.Message ?? string.Empty);
                    // A timeout comes back as a TaskCanceledException while the caller's token is
                    // not cancelled, which is how a timeout looked when it was recorded.
                    case "timeout": throw new TaskCanceledException(entry.Message);
                    default: throw new HttpRequestException(entry.Message ?? "The request to " + RetryingWebClient.HostOf(url) + " failed.");
                }
            return entry.Body ?? new byte[0];
        }
    }

    internal static class SourceText
    {
        public static string Stamp(DateTime utc)
        {
            // A Local or Unspecified value is converted to UTC first. Whole seconds only, so
            // fractions of a second are lost on a round trip.
            return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseStamp(string text)
        {
            DateTime value;
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
                return default(DateTime);
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
