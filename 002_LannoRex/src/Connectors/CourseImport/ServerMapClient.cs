using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LannoRex.Cloud;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Reads map data through a Home Nine server instead of asking the public services directly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The pipeline never learns it is using a server: it still asks one
    /// <see cref="IWebClient"/>. This client rewrites Nominatim searches, Overpass instructions and
    /// reads of the known measurement services to addresses on the chosen server; every other
    /// request is passed on as it was asked.
    /// </para>
    /// <para>
    /// A refusal keeps its instructions: "too many this hour, wait" and "this server is not taking
    /// course imports" are different messages, and the server already wrote them for the reader.
    /// </para>
    /// </remarks>
    public sealed class ServerMapClient : IWebClient
    {
        /// <summary>Where a server is asked to read a place name, instead of the public service.</summary>
        public const string SearchPath = "/v1/maps/search";

        /// <summary>
        /// Where Overpass instructions are sent.
        /// </summary>
        public const string OverpassPath = "/v1/maps/overpass";

        /// <summary>
        /// Where reads of the measurement services are relayed.
        /// </summary>
        public const string SourcePath = "/v1/maps/source";

        /// <summary>The message for a server with course import switched off.</summary>
        public const string SwitchedOff = "Course import is switched off on this server.";

        /// <summary>The message for a reader who exhausted the server's hourly allowance.</summary>
        public const string TooMany = "This address has made too many imports for now; try again later.";

        /// <summary>The message for a server too old to offer course import.</summary>
        public const string NotOffered = "This Home Nine server does not offer course import yet; it needs updating.";

        private const int MaxMessageLength = 300;

        private readonly IWebClient _inner;
        /// <summary>
        /// Written by relay calls that may run at once and read without a lock, so it is volatile;
        /// once set it is never cleared, and every later measurement is asked directly.
        /// </summary>
        private volatile bool _noSource; // A 404 means an older server; after that, ask for what was asked.

        /// <param name="inner">How the request reaches the server — a retrying, throttled client.</param>
        /// <param name="serverUrl">The address typed for that server, e.g. <c>https://server:5099</c>.</param>
        public ServerMapClient(IWebClient inner, string serverUrl)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            if (string.IsNullOrWhiteSpace(serverUrl))
                throw new ArgumentException("The Home Nine server's address is required.", nameof(serverUrl));

            ServerUrl = serverUrl.Trim().TrimEnd('/');
        }

        /// <summary>The server being asked, without surrounding spaces or trailing slashes.</summary>
        public string ServerUrl { get; }

        /// <summary>The address a course search is sent to.</summary>
        public string SearchUrl
        {
            get { return ServerUrl + SearchPath; }
        }

        /// <summary>The address Overpass instructions are sent to.</summary>
        public string OverpassUrl
        {
            get { return ServerUrl + OverpassPath; }
        }

        /// <summary>
        /// Relayed measurements and Nominatim searches go to the server; everything else is asked as given.
        /// </summary>
        public async Task<string> GetStringAsync(string url, CancellationToken cancellation)
        {
            // Relayed measurements are checked first; a measurement address is never a Nominatim
            // search, so the order only decides which check runs first.
            string source = ToServerSource(url);
            if (source != null)
            {
                byte[] bytes = await FromSourceAsync(url, source, cancellation).ConfigureAwait(false);
                // The relay returns raw bytes, so text answers are decoded here as UTF-8 to match
                // what a direct string read would give.
                return Encoding.UTF8.GetString(bytes);
            }

            string search = ToServerSearch(url);
            // Anything that is neither a relayed measurement nor a Nominatim search goes out
            // exactly as asked, with no refusal translation.
            if (search == null)
                return await _inner.GetStringAsync(url, cancellation).ConfigureAwait(false);

            try
            {
                return await _inner.GetStringAsync(search, cancellation).ConfigureAwait(false);
            }
            catch (WebStatusException refused)
            {
                // A refusal with a message for the reader becomes that message; a refusal without
                // one is rethrown unchanged so the caller treats it as a transport failure.
                var error = Explain(refused);
                if (error != null)
                    throw error;

                throw;
            }
        }

        /// <summary>Overpass instructions go to the server; other forms are posted as given.</summary>
        public async Task<string> PostFormAsync(string url, string form, CancellationToken cancellation)
        {
            if (IsOverpass(url))
            {
                try
                {
                    // The form body is sent unchanged; only the destination moves to the server.
                    return await _inner.PostFormAsync(OverpassUrl, form, cancellation).ConfigureAwait(false);
                }
                catch (WebStatusException refused)
                {
                    var error = Explain(refused);
                    if (error != null)
                        throw error;

                    throw;
                }
            }

            // Forms for any other address, including Overpass servers not in the default list, are
            // posted as asked.
            return await _inner.PostFormAsync(url, form, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// A read-only elevation or land-cover service, reached through the server's relay.
        /// </summary>
        public Task<byte[]> GetBytesAsync(string url, CancellationToken cancellation)
        {
            string source = ToServerSource(url);
            return source == null ? _inner.GetBytesAsync(url, cancellation) : FromSourceAsync(url, source, cancellation);
        }

        /// <summary>
        /// The same measurement, asked through the server's relay.
        /// </summary>
        /// <remarks>
        /// A 404 means an older server, and a busy or unavailable relay (429, 502, 503) means that
        /// one measurement failed there. Those fall back to the service itself; a 404 also stops
        /// further relaying. Every other refusal is passed on.
        /// </remarks>
        private async Task<byte[]> FromSourceAsync(string url, string source, CancellationToken cancellation)
        {
            try
            {
                return await _inner.GetBytesAsync(source, cancellation).ConfigureAwait(false);
            }
            catch (WebStatusException refused) when (refused.Status == 404 || refused.Status == 429 || refused.Status == 502 || refused.Status == 503)
            {
                // Only a 404 stops relaying; 429, 502 and 503 fall back for this one measurement
                // and keep using the relay next time.
                if (refused.Status == 404)
                    _noSource = true;

                // The fallback asks the public service with the original address, so a refusal
                // from it is passed on unchanged.
                return await _inner.GetBytesAsync(url, cancellation).ConfigureAwait(false);
            }
        }

        /// <summary>The address of this server's relay for <paramref name="url"/>, or <c>null</c>.</summary>
        public string ToServerSource(string url)
        {
            // After a 404 every measurement is asked directly, as if the server had no relay.
            if (_noSource || url == null)
                return null;

            foreach (string service in SourceServices)
            {
                if (!url.StartsWith(service, StringComparison.Ordinal))
                    continue;

                // Only at the end of the address, before its query, or below a service ending in a slash.
                if (url.Length != service.Length && url[service.Length] != '?' && !service.EndsWith("/", StringComparison.Ordinal))
                    continue;

                // The whole original address, query included, is escaped into one parameter so its
                // own "&" and "=" survive as part of the value.
                return ServerUrl + SourcePath + "?url=" + Uri.EscapeDataString(url);
            }

            return null;
        }

        /// <summary>The address of <paramref name="url"/> on this server, or <c>null</c> when it is not a course search.</summary>
        /// <remarks>
        /// Only Nominatim searches are moved, with their query kept as it was.
        /// </remarks>
        public string ToServerSearch(string url)
        {
            string nominatim = "https://nominatim.openstreetmap.org/search";
            if (url == null || !url.StartsWith(nominatim, StringComparison.Ordinal))
                return null;

            string rest = url.Substring(nominatim.Length);
            // Rejects addresses that only share the prefix, such as ".../searchfoo"; an empty rest
            // or one starting with "?" is kept as the query.
            if (rest.Length > 0 && rest[0] != '?')
                return null;

            return SearchUrl + rest;
        }

        /// <summary>True when <paramref name="url"/> is an Overpass destination this client may redirect.</summary>
        public bool IsOverpass(string url)
        {
            // The server's own Overpass address counts too, so a request already sent there is not
            // treated as a form for another address.
            if (string.Equals(url, OverpassUrl, StringComparison.Ordinal))
                return true;

            foreach (string server in CourseImportService.DefaultMapServers)
            {
                if (string.Equals(url, server, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>The message a reader should see for a refused request, or <c>null</c> when the refusal should be treated as a transport failure.</summary>
        public static CourseImportException Explain(WebStatusException refused)
        {
            if (refused == null)
                return null;

            ApiError error = ReadError(refused.Body);

            // 429 is checked before the body, so the reader always sees the wait message whatever
            // the server wrote.
            if (refused.Status == 429)
                return new CourseImportException(TooMany, refused);

            // A 503 becomes the switched-off message only with the "maps_off" code; any other 503
            // falls through to the server's own message.
            if (refused.Status == 503 && error != null && error.code == "maps_off")
                return new CourseImportException(SwitchedOff, refused);

            // A 404 from an older server, which lacks these paths, is always shown as the
            // needs-updating message.
            if (refused.Status == 404)
                return new CourseImportException(NotOffered, refused);

            string message = Clean(error != null ? error.message : null);
            // An empty or missing message yields null, leaving the refusal to be rethrown as it
            // came.
            return message.Length > 0 ? new CourseImportException(message, refused) : null;
        }

        private static ApiError ReadError(string body)
        {
            // Only a body beginning with "{" is parsed; HTML error pages and plain text yield no
            // error object.
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{')
                return null;

            try
            {
                return JsonConvert.DeserializeObject<ApiError>(body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Clean(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return string.Empty;

            // Capacity is sized to at most MaxMessageLength because the loop never appends more
            // than that.
            var output = new StringBuilder(Math.Min(message.Length, MaxMessageLength));
            string text = message.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // The limit is checked before each character, so the result is at most 300
                // characters before the final trim.
                if (output.Length >= MaxMessageLength)
                    break;

                // Angle brackets are dropped.
                if (c == '<' || c == '>')
                    continue;

                // Control characters become spaces so line breaks and tabs cannot reshape the
                // displayed message.
                output.Append(char.IsControl(c) ? ' ' : c);
            }

            // Trimmed again because dropped brackets or replaced controls may leave spaces at
            // either end.
            return output.ToString().Trim();
        }

        /// <summary>The read-only measurement addresses a server is asked for. Everything else is asked directly.</summary>
        /// <remarks>
        /// USGS 3DEP, the NLCD tree-canopy layer, the NLCD land-cover layer, EPA Level III ecoregions,
        /// the Terrarium elevation tiles and the USGS NAIP imagery. Matched against the front of the
        /// asked-for address, so the ampersands inside an encoded query never have to be compared.
        /// </remarks>
        public static readonly string[] SourceServices =
        {
            "https://elevation.nationalmap.gov/arcgis/rest/services/3DEPElevation/ImageServer/exportImage",
            "https://dmsdata.cr.usgs.gov/geoserver/mrlc_NLCD-Tree-Canopy-Native_conus_year_data/wcs",
            "https://www.mrlc.gov/geoserver/mrlc_display/wms",
            "https://gispub.epa.gov/arcgis/rest/services/ORD/USEPA_Ecoregions_Level_III_and_IV/MapServer/11/query",
            "https://s3.amazonaws.com/elevation-tiles-prod/terrarium/",
            "https://imagery.nationalmap.gov/arcgis/rest/services/USGSNAIPImagery/ImageServer/exportImage"
        };
    }
}
