/*
 * Looks up golf courses through the OpenStreetMap search service and Overpass map servers, then
 * turns a chosen course into playable course specs. A search result goes to PreviewAsync, which
 * fetches the map elements and plans the holes. Choose can plan the same elements again for
 * another course on that map. ImportAsync then uses a preview once: it downloads elevation tiles
 * and adds surroundings, tree cover, regional scenery and per-hole fine surveys. When an
 * ImportSources record is given, requests go through a RecordingWebClient, so RebuildAsync can
 * later replay them through a ReplayWebClient without the network.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Finds golf courses on OpenStreetMap and builds playable courses from the map, terrain
    /// tiles, tree cover, regional scenery and fine elevation surveys. Every download can be
    /// recorded so the course can be made again later without the network.
    /// </summary>
    public sealed class CourseImportService
    {
        /// <summary>
        /// Base address for both name searches: SearchQuery and NearbySearchQuery append their own
        /// query strings to it.
        /// </summary>
        public const string SearchUrl = "https://nominatim.openstreetmap.org/search";
        public const string OverpassUrl = "https://overpass-api.de/api/interpreter";
        /// <summary>
        /// ImportAsync lowers the zoom from 15 while the tile count is above this limit, but it
        /// stops at zoom 11. At zoom 11 more tiles than this can still be fetched.
        /// </summary>
        private const int MaxTiles = 42;
        /// <summary>
        /// MapQuery widens the course box by this much on every side. At 111320 m per degree this
        /// is about 0.002336 degrees of latitude.
        /// </summary>
        private const double FetchMarginMeters = 260d;
        /// <summary>
        /// Passed to OrderedDownloads.RunAsync as its at-once count for the elevation tile
        /// downloads in ImportAsync.
        /// </summary>
        public const int TilesAtOnce = 3;
        /// <summary>
        /// Passed to OrderedDownloads.RunAsync as its at-once count for the per-hole fine survey
        /// downloads in AddDetailAsync.
        /// </summary>
        public const int SurveysAtOnce = 2;
        /// <summary>
        /// SearchAsync throws this for text that looks like a link but does not parse. LookUpAsync
        /// throws it when the linked element is missing or is not a golf course.
        /// </summary>
        public const string NotACourseLink = "That link is not a golf course on OpenStreetMap.";
        /// <summary>
        /// FindAsync throws this when the service goes through a home server and the parsed link
        /// carries no latitude and longitude.
        /// </summary>
        public const string LinkNeedsPosition = "This server can look up a link only with its map position. Copy the whole address from openstreetmap.org, including the part after #map=.";
        /// <summary>
        /// The same label is reported for every tile, so only the fraction and the step text change
        /// while tiles arrive.
        /// </summary>
        public const string LayOfTheLand = "Fetching the lay of the land";
        public const string Surveying = "Surveying the greens and fairways";
        /// <summary>
        /// Appended to the messages of wrapped network failures in the search, lookup and import
        /// paths.
        /// </summary>
        public const string TryAgainOnline = "Check the internet connection, then try again in a few minutes.";
        private const string LogCategory = "Courses";

        /// <summary>
        /// AskMapAsync tries these in this order. RebuildAsync falls back to them when the saved
        /// sources list no servers.
        /// </summary>
        public static readonly string[] DefaultMapServers =
        {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.private.coffee/api/interpreter",
            "https://maps.mail.ru/osm/tools/overpass/api/interpreter"
        };

        /// <summary>
        /// Used for every request, unless Recording wraps it for one preview or import.
        /// </summary>
        private readonly IWebClient _web;
        /// <summary>
        /// Set only by ThroughServer and ForGame. It makes FindAsync look up a link with a nearby
        /// search around the link's position instead of by element id.
        /// </summary>
        private bool _throughServer;
        /// <summary>
        /// Set only on the replaying service that RebuildAsync builds. It switches CouldNotFinish
        /// to the rebuild message.
        /// </summary>
        private bool _offline;

        /// <summary>
        /// PreviewAsync copies this list into the ImportSources record, so a rebuild asks the same
        /// servers. An empty list makes AskMapAsync throw with "no servers are set".
        /// </summary>
        public IReadOnlyList<string> MapServers { get; set; } = DefaultMapServers;
        /// <summary>
        /// PreviewAsync truncates its value to whole seconds for the import time. It is also handed
        /// to RecordingWebClient. RebuildAsync pins it to the recorded import time.
        /// </summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// Handed to CourseAssembler.Plan on every planning call, both from PreviewAsync and from
        /// Choose.
        /// </summary>
        public bool MakeUpFairways { get; set; } = true;

        public CourseImportService(IWebClient web)
        {
            // A null client is refused here, so the other members can use _web without checking.
            _web = web ?? throw new ArgumentNullException(nameof(web));
        }

        public bool ThroughHomeServer
        {
            get { return _throughServer; }
        }

        /// <summary>
        /// Stays null unless a factory built the service for a home server; ReadyAsync then returns
        /// null at once.
        /// </summary>
        public string ServerUrl { get; private set; }

        /// <summary>
        /// Returns the home server's prebuilt copy of a course, or null when the caller should
        /// import the course itself. Network, data and JSON failures are turned into null, and only
        /// the caller's own cancellation escapes.
        /// </summary>
        public async Task<ImportResult> ReadyAsync(CourseSearchResult course, string selector, CancellationToken cancellation)
        {
            // Because && binds tighter than ||, the reference must start with "way/" or
            // "relation/". A missing ServerUrl, a null course or an empty reference also give
            // null.
            if (ServerUrl == null || course == null || string.IsNullOrEmpty(course.Reference) ||
                !course.Reference.StartsWith("way/", StringComparison.Ordinal) &&
                !course.Reference.StartsWith("relation/", StringComparison.Ordinal))
                return null;
            try
            {
                byte[] packed = await _web.GetBytesAsync(ReadyCourse.Url(ServerUrl, course.Reference, selector), cancellation).ConfigureAwait(false);
                // The unpacked header is discarded. A copy with no courses counts the same as no
                // copy.
                ImportResult ready = ReadyCourse.Unpack(packed, out ReadyCourse.Head _);
                return ready.Courses.Count > 0 ? ready : null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is InvalidDataException || ex is JsonException ||
                                       ex is TaskCanceledException && !cancellation.IsCancellationRequested)
            {
                // A 404 status only means the server holds no ready copy, so it stays silent.
                // Every other failure is logged before falling back to a local import.
                WebStatusException status = ex as WebStatusException;
                if (status == null || status.Status != 404)
                    GolfLog.Warn(LogCategory, course.Name + ": the server's ready copy could not be had (" + ex.Message + "); importing it here.");
                return null;
            }
        }

        /// <summary>
        /// Builds a service whose map queries and downloads all go through the ServerMapClient. Its
        /// single map server is the client's own Overpass address.
        /// </summary>
        public static CourseImportService ThroughServer(IWebClient web, string serverUrl)
        {
            ServerMapClient client = new ServerMapClient(web, serverUrl);
            CourseImportService service = new CourseImportService(client);
            service.MapServers = new[] { client.OverpassUrl };
            service._throughServer = true;
            // Takes the address the client settled on, not the raw argument.
            service.ServerUrl = client.ServerUrl;
            return service;
        }

        /// <summary>
        /// Same as ThroughServer, but the client is wrapped in a RetryingWebClient. A blank server
        /// address gives a direct service with the default map servers instead.
        /// </summary>
        public static CourseImportService ForGame(IWebClient http, string serverUrl)
        {
            if (http == null) throw new ArgumentNullException(nameof(http));
            // Without a server address, _throughServer stays false and MapServers keeps
            // DefaultMapServers.
            if (string.IsNullOrWhiteSpace(serverUrl))
                return new CourseImportService(new RetryingWebClient(http, null));
            ServerMapClient client = new ServerMapClient(http, serverUrl);
            CourseImportService service = new CourseImportService(new RetryingWebClient(client, null));
            service.MapServers = new[] { client.OverpassUrl };
            service._throughServer = true;
            service.ServerUrl = client.ServerUrl;
            return service;
        }

        /// <summary>
        /// Tries several searches in turn and returns at the first step that yields courses. The
        /// steps are: a map link, a name search, the same search with "golf" added, a bounded
        /// search around the first place found, and an Overpass radius search around that place.
        /// </summary>
        public async Task<List<CourseSearchResult>> SearchAsync(string query, CancellationToken cancellation)
        {
            // A null query becomes empty, and the length check below then rejects it.
            query = (query ?? string.Empty).Trim();
            if (OsmLink.TryParse(query, out OsmLink link))
                return await LookUpAsync(link, cancellation).ConfigureAwait(false);
            // Text that only resembles a link is rejected instead of being sent as a name search.
            if (OsmLink.LooksLikeLink(query))
                throw new CourseImportException(NotACourseLink, null);
            // The length is counted after trimming, so "  ab " fails.
            if (query.Length < 3)
                throw new CourseImportException("Type at least three letters of a course's name or its town.", null);
            try
            {
                string json = await _web.GetStringAsync(SearchQuery(query), cancellation).ConfigureAwait(false);
                // Only results typed golf_course that are ways or relations survive ParseSearch.
                List<CourseSearchResult> found = ParseSearch(json);
                if (found.Count > 0) return found;

                CourseSearchResult place;
                // TryFirstPlace takes the first result of any type as the place. The retry with "
                // golf" appended, for example "Pinehurst" to "Pinehurst golf", runs only when no
                // place came back and the query does not already contain "golf" in any letter
                // case.
                if (!TryFirstPlace(json, out place) && query.IndexOf("golf", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Consecutive requests to the search service are kept more than a second
                    // apart. The wait ends early on cancellation.
                    await Task.Delay(1100, cancellation).ConfigureAwait(false);
                    json = await _web.GetStringAsync(SearchQuery(query + " golf"), cancellation).ConfigureAwait(false);
                    found = ParseSearch(json);
                    if (found.Count > 0) return found;
                    // The place now comes from the second answer and may stay null.
                    TryFirstPlace(json, out place);
                }
                // With no place to search around, the empty list is returned as it is.
                if (place == null) return found;

                await Task.Delay(1100, cancellation).ConfigureAwait(false);
                // This search is limited to a box at least 5 km around the place and looks for the
                // fixed text "golf course".
                found = ParseSearch(await _web.GetStringAsync(NearbySearchQuery(place), cancellation).ConfigureAwait(false));
                if (found.Count > 0)
                {
                    SortByDistance(found, place);
                    return found;
                }
                // The last step asks the map servers for golf course ways and relations within a
                // radius of the place.
                OverpassAnswer answer = await AskMapAsync(_web, NearbyQuery(place), cancellation).ConfigureAwait(false);
                return ParseNearby(answer.Elements, place);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellation.IsCancellationRequested ||
                                       ex is JsonException || ex is FormatException)
            {
                throw new CourseImportException("The course search could not be reached (" + ex.Message.TrimEnd('.', ' ') + "). " + TryAgainOnline, ex);
            }
        }

        /// <summary>
        /// Searches around a bare point. Its box has zero size, so NearbyQuery's radius works out
        /// to 2000 m and is raised to the 4000 m floor.
        /// </summary>
        public async Task<List<CourseSearchResult>> SearchNearAsync(double latitude, double longitude, string near, CancellationToken cancellation)
        {
            // The text given as near feeds the "Near ..." address of results that have no address
            // tags.
            CourseSearchResult place = new CourseSearchResult
            {
                Address = near ?? string.Empty,
                Latitude = latitude,
                Longitude = longitude,
                South = latitude,
                North = latitude,
                West = longitude,
                East = longitude
            };
            try
            {
                OverpassAnswer answer = await AskMapAsync(_web, NearbyQuery(place), cancellation).ConfigureAwait(false);
                return ParseNearby(answer.Elements, place);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellation.IsCancellationRequested ||
                                       ex is JsonException || ex is FormatException)
            {
                throw new CourseImportException("The course search could not be reached (" + ex.Message.TrimEnd('.', ' ') + "). " + TryAgainOnline, ex);
            }
        }

        /// <summary>
        /// Wraps FindAsync for SearchAsync: a link that finds no golf course is an error, not an
        /// empty list.
        /// </summary>
        private async Task<List<CourseSearchResult>> LookUpAsync(OsmLink link, CancellationToken cancellation)
        {
            CourseSearchResult found = await FindAsync(link, cancellation).ConfigureAwait(false);
            if (found == null)
                throw new CourseImportException(NotACourseLink, null);
            return new List<CourseSearchResult> { found };
        }

        /// <summary>
        /// Resolves a parsed map link to a search result. It returns null when the element is found
        /// but is not tagged as a golf course.
        /// </summary>
        public async Task<CourseSearchResult> FindAsync(OsmLink link, CancellationToken cancellation)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));
            string query;
            // A direct service asks for the element by its id. Through a home server, it asks for
            // golf courses near the link's position and picks the element by reference below.
            if (!_throughServer)
                query = LookUpQuery(link);
            else if (link.HasPosition)
                query = NearbyQuery(new CourseSearchResult
                {
                    Latitude = link.Latitude,
                    Longitude = link.Longitude,
                    South = link.Latitude,
                    North = link.Latitude,
                    West = link.Longitude,
                    East = link.Longitude
                });
            else
                throw new CourseImportException(LinkNeedsPosition, null);
            try
            {
                OverpassAnswer answer = await AskMapAsync(_web, query, cancellation).ConfigureAwait(false);
                // Matching by Reference means the nearby results may hold other courses, and only
                // the linked one is taken.
                OsmElement element = answer.Elements.FirstOrDefault(candidate => candidate.Reference == link.Reference);
                // A cut-short answer without the element is an error, because the course may only
                // have been cut off. A found element is used even from a partial answer.
                if (element == null && !answer.Complete)
                    throw new CourseImportException("The map server could not give its whole answer, so the course was not found. " + TryAgainOnline, null);
                // A non-golf element gives null, which LookUpAsync turns into NotACourseLink.
                return element != null && element.Is("leisure", "golf_course") ? ResultOf(element) : null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellation.IsCancellationRequested ||
                                       ex is JsonException || ex is FormatException)
            {
                throw new CourseImportException("The course search could not be reached (" + ex.Message.TrimEnd('.', ' ') + "). " + TryAgainOnline, ex);
            }
        }

        /// <summary>
        /// Builds an Overpass query that returns only the element's tags and bounds. For relation
        /// 123 it gives "[out:json][timeout:25];relation(123);out tags bb;". Any type other than
        /// "relation" is asked for as a way.
        /// </summary>
        public static string LookUpQuery(OsmLink link)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));
            return "[out:json][timeout:25];" + (link.Type == "relation" ? "relation" : "way") + "(" +
                   link.Id.ToString(CultureInfo.InvariantCulture) + ");out tags bb;";
        }

        /// <summary>
        /// Builds a search result from one map element. It takes the address from address tags and
        /// the box from the element's bounds or, failing those, from its geometry.
        /// </summary>
        private static CourseSearchResult ResultOf(OsmElement element)
        {
            List<string> address = new List<string>();
            // Address parts are joined in this fixed order, and blank tags are skipped.
            foreach (string tag in new[] { "addr:street", "addr:city", "addr:state", "addr:country" })
            {
                if (!string.IsNullOrWhiteSpace(element.Tag(tag)))
                    address.Add(element.Tag(tag).Trim());
            }
            double south = element.South;
            double west = element.West;
            double north = element.North;
            double east = element.East;
            // Without bounds, the box is the extent of the element's own points and of every
            // member's points.
            if (!element.HasBounds)
            {
                // The box starts inverted, so the first point sets all four edges.
                south = west = double.MaxValue;
                north = east = double.MinValue;
                foreach (GeoPoint point in element.Geometry.Concat(element.Members.SelectMany(member => member.Geometry)))
                {
                    south = Math.Min(south, point.Latitude);
                    north = Math.Max(north, point.Latitude);
                    west = Math.Min(west, point.Longitude);
                    east = Math.Max(east, point.Longitude);
                }
                // With no points at all, south stays above north, and the box and centre collapse
                // to 0,0.
                if (south > north)
                    south = north = west = east = 0d;
            }
            // Unnamed elements get the generic name "Golf course".
            string name = element.Tag("name");
            return new CourseSearchResult
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Golf course" : name.Trim(),
                Address = address.Count > 0
                    ? string.Join(", ", address)
                    : "OpenStreetMap " + element.Type + " " + element.Id.ToString(CultureInfo.InvariantCulture),
                Latitude = 0.5 * (south + north),
                Longitude = 0.5 * (west + east),
                South = south,
                North = north,
                West = west,
                East = east,
                Reference = element.Reference
            };
        }

        /// <summary>
        /// The margin is 5000/111320, about 0.0449 degrees of latitude. The longitude margin is
        /// divided by the cosine of the latitude, kept at least 0.2 so it never exceeds five times
        /// that. At 60 degrees the cosine is 0.5, so it is about 0.0898. The box is the union of
        /// the place's own box and this margin.
        /// </summary>
        public static string NearbySearchQuery(CourseSearchResult place)
        {
            double latitudeMargin = 5000d / 111320d;
            double longitudeMargin = latitudeMargin / Math.Max(0.2, Math.Cos(place.Latitude * Math.PI / 180d));
            double south = Math.Min(place.South, place.Latitude - latitudeMargin);
            double north = Math.Max(place.North, place.Latitude + latitudeMargin);
            double west = Math.Min(place.West, place.Longitude - longitudeMargin);
            double east = Math.Max(place.East, place.Longitude + longitudeMargin);
            // The viewbox is written in the order west, north, east, south. bounded=1 keeps
            // results inside it.
            return SearchUrl + string.Format(CultureInfo.InvariantCulture,
                       "?format=jsonv2&limit=40&bounded=1&viewbox={0:F5},{1:F5},{2:F5},{3:F5}&q=", west, north, east, south) +
                   Uri.EscapeDataString("golf course");
        }

        /// <summary>
        /// Orders courses nearest first by squared flat-map distance. Longitude differences are
        /// scaled by the cosine of the place's latitude, and the square root is skipped because
        /// only the order matters.
        /// </summary>
        private static void SortByDistance(List<CourseSearchResult> courses, CourseSearchResult place)
        {
            double scale = Math.Cos(place.Latitude * Math.PI / 180d);
            courses.Sort((first, second) =>
            {
                double firstDistance = Math.Pow(first.Latitude - place.Latitude, 2d) + Math.Pow((first.Longitude - place.Longitude) * scale, 2d);
                double secondDistance = Math.Pow(second.Latitude - place.Latitude, 2d) + Math.Pow((second.Longitude - place.Longitude) * scale, 2d);
                return firstDistance.CompareTo(secondDistance);
            });
        }

        /// <summary>
        /// Takes the first JSON object in the search answer as a place, whatever its type, and
        /// returns false when the array holds none. The boundingbox array is read as south, north,
        /// west, east; without it the box collapses to the point.
        /// </summary>
        public static bool TryFirstPlace(string json, out CourseSearchResult place)
        {
            place = null;
            // A non-array answer throws from JArray.Parse; SearchAsync catches that as
            // JsonException.
            foreach (JToken token in JArray.Parse(json))
            {
                JObject item = token as JObject;
                if (item == null) continue;
                place = new CourseSearchResult
                {
                    Name = (string)item["name"] ?? string.Empty,
                    Address = (string)item["display_name"] ?? string.Empty,
                    Latitude = Number(item["lat"]),
                    Longitude = Number(item["lon"])
                };
                place.South = place.North = place.Latitude;
                place.West = place.East = place.Longitude;
                JArray box = item["boundingbox"] as JArray;
                if (box != null && box.Count == 4)
                {
                    place.South = Number(box[0]);
                    place.North = Number(box[1]);
                    place.West = Number(box[2]);
                    place.East = Number(box[3]);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The radius is half the box diagonal plus 2000 m, kept between 4000 and 25000 m. A 0.02
        /// by 0.02 degree box at the equator is about 2226 m each way, so the diagonal is about
        /// 3149 m. Half of that plus 2000 gives 3574 m, which is raised to 4000 m. The answer is
        /// capped at 60 elements with tags and bounds only.
        /// </summary>
        public static string NearbyQuery(CourseSearchResult place)
        {
            double height = (place.North - place.South) * 111320d;
            double width = (place.East - place.West) * 111320d * Math.Cos(place.Latitude * Math.PI / 180d);
            double radius = Math.Max(4000d, Math.Min(25000d, 0.5 * Math.Sqrt(height * height + width * width) + 2000d));
            return string.Format(CultureInfo.InvariantCulture,
                "[out:json][timeout:60];(way[\"leisure\"=\"golf_course\"](around:{0:F0},{1:F6},{2:F6});relation[\"leisure\"=\"golf_course\"](around:{0:F0},{1:F6},{2:F6}););out tags bb 60;",
                radius, place.Latitude, place.Longitude);
        }

        /// <summary>
        /// Parses raw Overpass JSON and hands the elements to the list overload.
        /// </summary>
        public static List<CourseSearchResult> ParseNearby(string overpassJson, CourseSearchResult place)
        {
            return ParseNearby((IList<OsmElement>)OverpassJson.Parse(overpassJson), place);
        }

        /// <summary>
        /// Keeps only named golf course elements with bounds. Each one is centred on the middle of
        /// its bounds, and the list is sorted by distance from the place.
        /// </summary>
        public static List<CourseSearchResult> ParseNearby(IList<OsmElement> elements, CourseSearchResult place)
        {
            List<CourseSearchResult> courses = new List<CourseSearchResult>();
            foreach (OsmElement element in elements)
            {
                string name = element.Tag("name");
                if (!element.HasBounds || string.IsNullOrWhiteSpace(name) || !element.Is("leisure", "golf_course"))
                    continue;
                List<string> address = new List<string>();
                foreach (string tag in new[] { "addr:street", "addr:city", "addr:state", "addr:country" })
                {
                    if (!string.IsNullOrWhiteSpace(element.Tag(tag)))
                        address.Add(element.Tag(tag).Trim());
                }
                courses.Add(new CourseSearchResult
                {
                    Name = name.Trim(),
                    Address = address.Count > 0 ? string.Join(", ", address) : "Near " + place.Address,
                    Latitude = 0.5 * (element.South + element.North),
                    Longitude = 0.5 * (element.West + element.East),
                    South = element.South,
                    North = element.North,
                    West = element.West,
                    East = element.East,
                    Reference = element.Reference
                });
            }
            SortByDistance(courses, place);
            return courses;
        }

        /// <summary>
        /// The whole query text is escaped into the q parameter, and the result is capped at 40
        /// hits.
        /// </summary>
        public static string SearchQuery(string query)
        {
            return SearchUrl + "?format=jsonv2&limit=40&q=" + Uri.EscapeDataString(query);
        }

        /// <summary>
        /// Keeps only results typed golf_course that map to a way or relation with an id. Each is
        /// given a reference such as "way/123", which later matches OsmElement.Reference.
        /// </summary>
        public static List<CourseSearchResult> ParseSearch(string json)
        {
            List<CourseSearchResult> courses = new List<CourseSearchResult>();
            foreach (JToken token in JArray.Parse(json))
            {
                JObject item = token as JObject;
                if (item == null || (string)item["type"] != "golf_course") continue;
                string osmType = (string)item["osm_type"];
                // A missing osm_id casts to null, and the result is then skipped below.
                long? osmId = (long?)item["osm_id"];
                if (!osmId.HasValue || osmType != "way" && osmType != "relation") continue;
                CourseSearchResult course = new CourseSearchResult
                {
                    Name = (string)item["name"] ?? string.Empty,
                    Address = (string)item["display_name"] ?? string.Empty,
                    Latitude = Number(item["lat"]),
                    Longitude = Number(item["lon"]),
                    Reference = osmType + "/" + osmId.Value.ToString(CultureInfo.InvariantCulture)
                };
                JArray box = item["boundingbox"] as JArray;
                // Without a four-entry boundingbox, the box collapses to the result's point.
                if (box != null && box.Count == 4)
                {
                    course.South = Number(box[0]);
                    course.North = Number(box[1]);
                    course.West = Number(box[2]);
                    course.East = Number(box[3]);
                }
                else
                {
                    course.South = course.North = course.Latitude;
                    course.West = course.East = course.Longitude;
                }
                // An unnamed result takes the first comma-separated part of its display name. If
                // that is empty too, the result is dropped.
                if (string.IsNullOrWhiteSpace(course.Name))
                    course.Name = course.Address.Split(',')[0].Trim();
                if (course.Name.Length > 0)
                    courses.Add(course);
            }
            return courses;
        }

        /// <summary>
        /// Reads a number that may arrive as a string, such as "51.5", using invariant culture. A
        /// missing or unparsable token gives 0 rather than an error.
        /// </summary>
        private static double Number(JToken token)
        {
            if (token == null) return 0d;
            double value;
            return double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0d;
        }

        /// <summary>
        /// Runs the preview and the import back to back, keeping whichever course the planner
        /// picked, with no Choose step in between.
        /// </summary>
        public async Task<ImportResult> ImportAsync(CourseSearchResult course, ImportProgress progress, CancellationToken cancellation)
        {
            ImportPreview preview = await PreviewAsync(course, progress, cancellation).ConfigureAwait(false);
            return await ImportAsync(preview, progress, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a fresh ImportSources record that holds the course, the import time in whole
        /// seconds and a copy of the current map server list.
        /// </summary>
        public Task<ImportPreview> PreviewAsync(CourseSearchResult course, ImportProgress progress, CancellationToken cancellation)
        {
            if (course == null) throw new ArgumentNullException(nameof(course));
            DateTime importedUtc = ToSecond(Clock());
            ImportSources sources = new ImportSources
            {
                Course = course,
                ImportedUtc = importedUtc,
                MapServers = new List<string>(MapServers)
            };
            return PreviewAsync(course, sources, importedUtc, progress, cancellation);
        }

        /// <summary>
        /// Fetches the course's map elements and plans the holes. A null sources record means
        /// nothing is recorded, which is how RebuildAsync replays without recording again.
        /// </summary>
        private async Task<ImportPreview> PreviewAsync(CourseSearchResult course, ImportSources sources, DateTime importedUtc,
            ImportProgress progress, CancellationToken cancellation)
        {
            progress = progress ?? new ImportProgress();
            IWebClient web = Recording(sources);
            try
            {
                progress.Report("Reading the course from OpenStreetMap", 0.05f);
                OverpassAnswer answer = await AskMapAsync(web, MapQuery(course), cancellation).ConfigureAwait(false);
                progress.Report("Working out the holes", 0.2f);
                // The plan is told whether the answer was complete, so it can flag a possibly
                // missing part.
                CoursePlan plan = PlanOf(answer.Elements, answer.Complete, course);
                if (!answer.Complete)
                    GolfLog.Warn(LogCategory, course.Name + ": the map server cut its answer short (" + answer.Remark + ").");
                // If the planner picked a different course name than the search result's selector,
                // a copy carries the new selector. The caller's object stays untouched, and the
                // recorded sources point at the copy so a rebuild plans the same course.
                string selector = plan.Course != null ? plan.Course.Name : string.Empty;
                if (!string.Equals(selector, course.Selector ?? string.Empty, StringComparison.Ordinal))
                {
                    course = course.Copy();
                    course.Selector = selector;
                    if (sources != null)
                        sources.Course = course;
                }
                return new ImportPreview(course, plan, sources, importedUtc, answer.Elements);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is FormatException)
            {
                throw new CourseImportException(CouldNotFinish(ex), ex);
            }
        }

        /// <summary>
        /// Turns the assembler's InvalidOperationException into a CourseImportException with the
        /// same message, so callers see one failure type.
        /// </summary>
        private CoursePlan PlanOf(IList<OsmElement> elements, bool complete, CourseSearchResult course)
        {
            CoursePlan plan;
            try
            {
                plan = CourseAssembler.Plan(elements, course.Reference, course.Name, course.Address, MakeUpFairways,
                    course.Selector, course.PlainNames, complete);
            }
            catch (InvalidOperationException ex)
            {
                throw new CourseImportException(ex.Message, ex);
            }
            // An incomplete map answer is marked on the plan and explained in its notes.
            if (!complete)
            {
                plan.MapComplete = false;
                plan.Notes.Add("The map server cut its answer short, so part of the course may be missing. Import it again later.");
            }
            return plan;
        }

        /// <summary>
        /// Plans the same stored elements again for another course on the map, without a new
        /// download. The old preview is marked used, so only the returned preview can go on to
        /// ImportAsync.
        /// </summary>
        public ImportPreview Choose(ImportPreview preview, string course)
        {
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            // A preview with no stored elements cannot be planned again either.
            if (preview.Continued || preview.Elements == null)
                throw new InvalidOperationException("An import goes on from its preview once; preview the course again to import it again.");
            MapCourse chosen = MapCourses.Choose(preview.Plan.Courses, course);
            if (chosen == null)
                throw new ArgumentException("The map holds no course called " + course + " here.", nameof(course));
            CourseSearchResult result = preview.Course.Copy();
            // The display name comes from MapCourses.NameFor, while Selector keeps the map
            // course's own name for later planning.
            result.Name = MapCourses.NameFor(preview.Course, chosen);
            result.Selector = chosen.Name;
            CoursePlan plan = PlanOf(preview.Elements, preview.MapComplete, result);
            preview.Continued = true;
            // The shared sources record now names the chosen course, so a rebuild picks the same
            // course.
            if (preview.Sources != null)
                preview.Sources.Course = result;
            return new ImportPreview(result, plan, preview.Sources, preview.ImportedUtc, preview.Elements);
        }

        /// <summary>
        /// Builds the courses from a preview. It adds terrain heights first, then surroundings,
        /// tree cover, regional scenery and fine surveys in that order, and collects a note from
        /// each step.
        /// </summary>
        public async Task<ImportResult> ImportAsync(ImportPreview preview, ImportProgress progress, CancellationToken cancellation)
        {
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            if (preview.Continued)
                throw new InvalidOperationException("An import goes on from its preview once; preview the course again to import it again.");
            // The preview is marked used before any download, so even a failed import uses it up.
            preview.Continued = true;
            progress = progress ?? new ImportProgress();
            IWebClient web = Recording(preview.Sources);
            CoursePlan plan = preview.Plan;
            try
            {
                // The plan's bounds decide which elevation tiles are needed at each zoom.
                plan.GeoBounds(out double south, out double west, out double north, out double east);
                int zoom = 15;
                List<KeyValuePair<int, int>> wanted = ElevationTiles.TilesFor(south, west, north, east, zoom);
                while (wanted.Count > MaxTiles && zoom > 11)
                {
                    zoom--;
                    wanted = ElevationTiles.TilesFor(south, west, north, east, zoom);
                }
                ElevationTiles tiles = new ElevationTiles(zoom);
                int fetched = 0;
                progress.Report(LayOfTheLand, 0.25f, ImportProgress.StepOf("tile", 0, wanted.Count));
                // Tiles download several at a time. The second delegate receives each outcome by
                // index, rethrows its download error and files the tile. The count uses
                // Interlocked because downloads finish concurrently. Progress runs from 0.25 to
                // 0.5; with 12 tiles, the third done reports 0.25 + 0.25 × 3 / 12 = 0.3125.
                await OrderedDownloads.RunAsync<RasterImage>(wanted.Count, TilesAtOnce,
                    async (index, token) =>
                    {
                        RasterImage image = PngDecoder.Decode(await web.GetBytesAsync(
                            ElevationTiles.Url(zoom, wanted[index].Key, wanted[index].Value), token).ConfigureAwait(false));
                        int done = Interlocked.Increment(ref fetched);
                        progress.Report(LayOfTheLand, 0.25f + 0.25f * done / wanted.Count, ImportProgress.StepOf("tile", done, wanted.Count));
                        return image;
                    },
                    (index, outcome) =>
                    {
                        outcome.Rethrow();
                        tiles.Add(wanted[index].Key, wanted[index].Value, outcome.Value);
                        return true;
                    }, cancellation).ConfigureAwait(false);

                progress.Report("Building the course", 0.5f);
                // The sample spacing at the plan's latitude is written into the terrain source
                // text.
                double metersPerSample = WebMercator.MetersPerPixel(plan.Map.Latitude, zoom);
                ImportResult result = new ImportResult
                {
                    Courses = CourseAssembler.Build(plan, tiles.HeightAt,
                        string.Format(CultureInfo.InvariantCulture, "Mapzen terrain tiles (zoom {0}, {1:F1} m per sample)", zoom, metersPerSample),
                        preview.ImportedUtc),
                    Notes = plan.Notes,
                    Sources = preview.Sources,
                    MapComplete = preview.MapComplete
                };
                foreach (CourseSpec course in result.Courses)
                    result.Notes.Add(await AddSurroundingsAsync(web, course, progress, 0.53f, cancellation).ConfigureAwait(false));
                // Map names are dropped only after the surroundings step has run on every course.
                if (plan.PlainNames)
                {
                    foreach (CourseSpec course in result.Courses)
                        CourseAssembler.DropMapNames(course);
                }
                foreach (CourseSpec course in result.Courses)
                    result.Notes.Add(await AddCanopyAsync(web, course, progress, 0.54f, cancellation).ConfigureAwait(false));
                foreach (CourseSpec course in result.Courses)
                    result.Notes.Add(await AddEcoregionAsync(web, course, cancellation).ConfigureAwait(false));
                // Each course gets an equal slice of progress from 0.55 to 0.98. With two courses
                // the slices are 0.55–0.765 and 0.765–0.98.
                for (int i = 0; i < result.Courses.Count; i++)
                {
                    float from = 0.55f + 0.43f * i / result.Courses.Count;
                    float to = 0.55f + 0.43f * (i + 1) / result.Courses.Count;
                    result.Notes.Add(await AddDetailAsync(web, result.Courses[i], progress, from, to, false, cancellation).ConfigureAwait(false));
                }
                progress.Report("Done", 1f);
                return result;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is FormatException ||
                                       ex is InvalidDataException || ex is NotSupportedException)
            {
                throw new CourseImportException(CouldNotFinish(ex), ex);
            }
        }

        /// <summary>
        /// Makes a course again from a saved ImportSources record by replaying its downloads. With
        /// allowMissing, requests missing from the record are counted instead of failing, and the
        /// count becomes a note.
        /// </summary>
        public static async Task<ImportResult> RebuildAsync(ImportSources sources, ImportProgress progress, CancellationToken cancellation,
            bool makeUpFairways = true, bool allowMissing = false)
        {
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            if (sources.Course == null || string.IsNullOrEmpty(sources.Course.Reference))
                throw new CourseImportException("The saved map data does not say which course it is for. Import the course again to refresh it.", null);
            ReplayWebClient replay = new ReplayWebClient(sources, allowMissing);
            // The object initializer can set the private _offline field because it runs inside
            // this class.
            CourseImportService service = new CourseImportService(replay)
            {
                MapServers = sources.MapServers != null && sources.MapServers.Count > 0 ? sources.MapServers.ToArray() : DefaultMapServers,
                MakeUpFairways = makeUpFairways,
                Clock = () => sources.ImportedUtc,
                _offline = true
            };
            try
            {
                // Null sources stop the replay from being recorded again.
                ImportPreview preview = await service.PreviewAsync(sources.Course, (ImportSources)null, sources.ImportedUtc, progress, cancellation).ConfigureAwait(false);
                // A saved selector that no longer matches any course in the replayed map is an
                // error, not a silent switch to another course.
                if (!string.IsNullOrEmpty(sources.Course.Selector) && preview.Plan.Course == null)
                    throw new CourseImportException("The saved map data no longer makes this course. Import the course again to refresh it.", null);
                ImportResult result = await service.ImportAsync(preview, progress, cancellation).ConfigureAwait(false);
                // The preview had no sources, so the original record is attached to the result.
                result.Sources = sources;
                int missing = replay.Missing.Count;
                if (missing > 0)
                    result.Notes.Add(missing == 1
                        ? "One download was not in the saved map data, so the course was made without it. Refresh the course to fetch it."
                        : missing.ToString() + " downloads were not in the saved map data, so the course was made without them. Refresh the course to fetch them.");
                return result;
            }
            catch (SourceMissingException ex)
            {
                throw new CourseImportException(ex.Message + " Import the course again to refresh it.", ex);
            }
        }

        /// <summary>
        /// Trims trailing dots and spaces from the failure text and wraps it in the online or the
        /// rebuild message, based on _offline.
        /// </summary>
        private string CouldNotFinish(Exception failure)
        {
            string reason = failure.Message.TrimEnd('.', ' ');
            if (!_offline)
                return "The import could not be finished (" + reason + "). " + TryAgainOnline;
            return "The course could not be made again from its saved map data (" + reason + "). Import the course again to refresh it.";
        }

        /// <summary>
        /// Without a record, requests go straight to _web. Otherwise each request is recorded into
        /// the given sources with the service clock.
        /// </summary>
        private IWebClient Recording(ImportSources sources)
        {
            if (sources == null) return _web;
            return new RecordingWebClient(_web, sources, Clock);
        }

        /// <summary>
        /// A Local time is converted to UTC, while an Unspecified time is only relabelled as UTC
        /// without shifting. Sub-second ticks are cut, so 12:00:00.7 becomes 12:00:00.
        /// </summary>
        private static DateTime ToSecond(DateTime time)
        {
            time = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        /// <summary>
        /// The public entry uses _web directly, so nothing is recorded.
        /// </summary>
        public Task<string> AddCanopyAsync(CourseSpec course, ImportProgress progress, float progressAt, CancellationToken cancellation)
        {
            return AddCanopyAsync(_web, course, progress, progressAt, cancellation);
        }

        /// <summary>
        /// Reads tree cover over the survey's terrain grid and stores it on the survey. The grid's
        /// first and last sample corners are turned into a geographic box. Layers are tried in
        /// order, and the first one that yields canopy wins. A layer with no data, or one whose
        /// download fails, moves on to the next, and a failure's message is remembered.
        /// </summary>
        private async Task<string> AddCanopyAsync(IWebClient web, CourseSpec course, ImportProgress progress, float progressAt, CancellationToken cancellation)
        {
            if (course == null || course.survey == null)
                throw new ArgumentException("The course has no survey.", nameof(course));
            progress = progress ?? new ImportProgress();
            progress.Report("Reading how wooded the ground is", progressAt);
            CourseSurvey survey = course.survey;
            SurveyTerrain terrain = survey.terrain;
            if (terrain == null || !terrain.IsUsable)
                return "There is no ground to read tree cover over.";
            LocalMap map = new LocalMap(survey.latitude, survey.longitude);
            map.ToGeo(terrain.west, terrain.south, out double south, out double west);
            // The far corner is the last sample, (columns - 1) × cellSize from the origin, not the
            // grid's outer edge.
            map.ToGeo(terrain.west + (terrain.columns - 1) * terrain.cellSize, terrain.south + (terrain.rows - 1) * terrain.cellSize,
                out double north, out double east);
            NlcdCanopy.SizeFor(south, west, north, east, out int width, out int height);
            string problem = null;
            foreach (string layer in NlcdCanopy.Layers)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    FloatImage image = TiffReader.Decode(await web.GetBytesAsync(
                        NlcdCanopy.Request(layer, south, west, north, east, width, height), cancellation).ConfigureAwait(false));
                    SurveyCanopy canopy = NlcdCanopy.Read(survey, image, south, west, north, east);
                    if (canopy == null) continue;
                    // This runs before the canopy is stored, because FillInTreeDensity acts only
                    // while survey.canopy is still null.
                    bool filledIn = FillInTreeDensity(course);
                    survey.canopy = canopy;
                    // The decoded image's description text decides which source and credit are
                    // recorded.
                    bool fromMeta = image.Description == "Home Nine canopy: Meta/WRI canopy height v2";
                    survey.canopySource = fromMeta
                        ? "Meta and WRI global canopy height v2 (1 m, cover of trees 3 m and taller)"
                        : layer == "NLCD-Tree-Canopy-Native_conus_year_data"
                            ? "USGS/USFS Annual NLCD tree canopy cover 2025 (30 m, raw coverage)"
                            : "NLCD tree canopy cover 2021 (30 m)";
                    string credit = fromMeta
                        ? "Tree cover: Meta and World Resources Institute, High Resolution Canopy Height Maps (CC BY 4.0)"
                        : "Tree cover: NLCD Tree Canopy Cover, Multi-Resolution Land Characteristics consortium (public domain)";
                    // The credit is appended only if the attribution does not already contain it,
                    // so repeat refinements do not duplicate it.
                    if (survey.attribution == null || survey.attribution.IndexOf(credit, StringComparison.Ordinal) < 0)
                        survey.attribution = (survey.attribution ?? string.Empty).TrimEnd() + " " + credit + ".";
                    // A successful read clears any earlier canopy notes in the report.
                    SurveyImportReport.Of(survey).SetNotes("canopy", Array.Empty<string>());
                    return string.Format(CultureInfo.InvariantCulture,
                        fromMeta
                            ? "Tree cover was read from Meta's canopy height map: {0:F0}% mean canopy across the imported terrain. Tree placement follows where the map has trees 3 m and taller; individual tree positions are estimated.{1}"
                            : "Tree cover was read from the national survey: {0:F0}% mean canopy across the imported terrain. Tree placement follows this coarse survey; individual tree positions are estimated.{1}",
                        canopy.mean,
                        filledIn ? " This course had been left with only the trees drawn on the map, and now has the rest of them." : string.Empty);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is InvalidDataException || ex is NotSupportedException ||
                                           ex is TaskCanceledException && !cancellation.IsCancellationRequested)
                {
                    problem = ex.Message;
                }
            }
            // The report notes are set only when no canopy is stored at the end, including one
            // from an earlier run.
            if (survey.canopy == null)
                SurveyImportReport.Of(survey).SetNotes("canopy", new[]
                {
                    problem != null
                        ? "The tree cover survey could not be reached, so the trees were placed by the course's own rules."
                        : "No tree cover survey covers this place, so the trees were placed by the course's own rules."
                });
            // If any layer threw, the note reports the last failure, even when other layers only
            // lacked data.
            return problem != null
                ? "No tree cover survey could be read this time (" + problem.TrimEnd('.') + "): the trees were placed by the course's own rules. Import again later to add it."
                : "No tree cover survey for this place is available (it covers the United States): the trees were placed by the course's own rules.";
        }

        /// <summary>
        /// Gives every hole one tree density when there is no canopy, the course has holes and no
        /// hole has a positive density. The density is (1 - mappedShare / FullyMappedShare),
        /// floored at 0, times UnmappedTreeDensity, rounded to three places. A mapped share half of
        /// FullyMappedShare gives half of UnmappedTreeDensity.
        /// </summary>
        private static bool FillInTreeDensity(CourseSpec course)
        {
            if (course.survey.canopy != null || course.holes.Count == 0)
                return false;
            foreach (HoleSpec hole in course.holes)
            {
                if (hole.treeDensity > 0d) return false;
            }
            double mappedShare = CourseAssembler.MappedTreeShare(course.survey);
            double density = Math.Round(Math.Max(0d, 1d - mappedShare / CourseAssembler.FullyMappedShare) * CourseAssembler.UnmappedTreeDensity, 3);
            if (density <= 0d) return false;
            foreach (HoleSpec hole in course.holes)
                hole.treeDensity = density;
            return true;
        }

        public Task<string> AddEcoregionAsync(CourseSpec course, CancellationToken cancellation)
        {
            return AddEcoregionAsync(_web, course, cancellation);
        }

        /// <summary>
        /// Reads the regional ecoregion for the survey's point. Points outside latitudes 24 to 50
        /// and longitudes -126 to -66 get the default note and no request.
        /// </summary>
        private static async Task<string> AddEcoregionAsync(IWebClient web, CourseSpec course, CancellationToken cancellation)
        {
            CourseSurvey survey = course?.survey;
            if (survey == null)
                return "The course has no survey for regional scenery.";
            if (survey.latitude < 24d || survey.latitude > 50d || survey.longitude < -126d || survey.longitude > -66d)
                return "Regional scenery uses the geographic default; it can be changed on the course screen.";
            try
            {
                string ecoregion = CourseEcoregion.Read(await web.GetStringAsync(
                    CourseEcoregion.Request(survey.latitude, survey.longitude), cancellation).ConfigureAwait(false));
                // An empty answer falls through to the approximate-palette note, as a failure
                // does.
                if (!string.IsNullOrWhiteSpace(ecoregion))
                {
                    survey.ecoregion = ecoregion;
                    survey.ecoregionSource = "US EPA Level III ecoregions (2011); regional art palette, not an on-course species survey";
                    SurveyImportReport.Of(survey).SetNotes("region", Array.Empty<string>());
                    return "The EPA ecoregion is " + ecoregion + ". The scenery palette is " + CourseRegions.Label(CourseRegions.Resolve(survey)) + ".";
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException ||
                                       ex is TaskCanceledException && !cancellation.IsCancellationRequested)
            {
                // The approximate palette below stands in for the survey.
            }
            // The report note is set only when no ecoregion is stored yet, but the returned note
            // is the same either way.
            if (string.IsNullOrWhiteSpace(survey.ecoregion))
                SurveyImportReport.Of(survey).SetNotes("region", new[] { "The regional survey could not be read, so the scenery uses an approximate palette." });
            return "The regional survey is unavailable; scenery uses an approximate geographic palette, which can be overridden.";
        }

        public Task<string> AddDetailAsync(CourseSpec course, ImportProgress progress, float progressFrom, float progressTo,
            CancellationToken cancellation, bool onlyMissing = false)
        {
            return AddDetailAsync(_web, course, progress, progressFrom, progressTo, onlyMissing, cancellation);
        }

        /// <summary>
        /// Fetches a fine elevation patch for each detail request and adds it to the course. It
        /// keeps counts for the summary and writes a survey state into each hole's report entry.
        /// </summary>
        private static async Task<string> AddDetailAsync(IWebClient web, CourseSpec course, ImportProgress progress, float progressFrom,
            float progressTo, bool onlyMissing, CancellationToken cancellation)
        {
            progress = progress ?? new ImportProgress();
            if (course == null || course.survey == null)
                return "The course has no survey to refine.";
            List<DetailRequest> requests = CourseDetail.Requests(course);
            CourseSurvey survey = course.survey;
            if (onlyMissing)
            {
                // With onlyMissing, holes that already have a patch are skipped, matched by hole
                // number.
                requests = requests.Where(request => !HasFineSurvey(survey, survey.holes[request.HoleIndex].number)).ToList();
                if (requests.Count == 0)
                    return "Every hole already has its fine survey.";
            }
            SurveyImportReport report = SurveyImportReport.Of(survey);
            int patches = 0;
            int holes = 0;
            int failures = 0;
            int taken = 0;
            int surveyed = 0;
            string lastProblem = null;
            progress.Report(Surveying, progressFrom, ImportProgress.StepOf("hole", 0, requests.Count));
            // Downloads overlap, but the second delegate takes results by index. Its counters are
            // therefore plain fields, while the download count uses Interlocked.
            await OrderedDownloads.RunAsync<ElevationRaster>(requests.Count, SurveysAtOnce,
                async (index, token) =>
                {
                    DetailRequest request = requests[index];
                    byte[] data;
                    try
                    {
                        data = await web.GetBytesAsync(UsgsElevation.Request(request.South, request.West, request.North, request.East,
                            request.Width, request.Height), token).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Progress counts every finished download in the finally block, so
                        // failures still move the bar.
                        int done = Interlocked.Increment(ref surveyed);
                        progress.Report(Surveying, progressFrom + (progressTo - progressFrom) * done / requests.Count,
                            ImportProgress.StepOf("hole", done, requests.Count));
                    }
                    return new ElevationRaster(request.South, request.West, request.North, request.East, TiffReader.Decode(data), -9999f);
                },
                (index, outcome) =>
                {
                    taken++;
                    int holeIndex = requests[index].HoleIndex;
                    int holeNumber = survey.holes[holeIndex].number;
                    SurveyHoleReport holeReport = report.HoleAt(survey, holeIndex);
                    // A successful download may still add no patch. The hole is then marked "no
                    // data" unless an earlier patch exists.
                    if (outcome.Error == null)
                    {
                        int added = CourseDetail.Add(course, holeIndex, outcome.Value, out double filled);
                        patches += added;
                        holes += added > 0 ? 1 : 0;
                        if (added > 0)
                        {
                            holeReport.survey = "surveyed";
                            // A filled share above 0.02 is reported as a whole percent, at least
                            // 1. For example 0.034 gives 3 and 0.021 gives 2, while 0.004 gives no
                            // figure.
                            holeReport.surveyFilled = filled > 0.02 ? Math.Max(1, (int)Math.Round(filled * 100d)) : (int?)null;
                        }
                        else if (!HasFineSurvey(survey, holeNumber))
                        {
                            holeReport.survey = "no data";
                        }
                        return true;
                    }
                    // Only download, decode and timeout failures count as survey failures.
                    // Anything else, including the caller's cancellation, is rethrown.
                    if (!IsSurveyFailure(outcome.Error, cancellation))
                        outcome.Rethrow();
                    lastProblem = outcome.Error.Message;
                    failures++;
                    if (!HasFineSurvey(survey, holeNumber))
                        holeReport.survey = "failed";
                    GolfLog.Warn(LogCategory, "The fine survey of hole " + holeNumber.ToString() + " could not be fetched: " + outcome.Error.Message);
                    // Gives false after the third failure while no patch has been added. The
                    // requests not taken by then are marked failed below.
                    return failures < 3 || patches != 0;
                }, cancellation).ConfigureAwait(false);

            // Requests that were never taken, and hold no earlier patch, are marked failed so the
            // report covers every hole asked for.
            for (int i = taken; i < requests.Count; i++)
            {
                int holeIndex = requests[i].HoleIndex;
                if (!HasFineSurvey(survey, survey.holes[holeIndex].number))
                    report.HoleAt(survey, holeIndex).survey = "failed";
            }
            // The count covers every hole in the report, including failures left from earlier
            // runs.
            int failed = report.holes.Count(entry => entry != null && entry.survey == "failed");
            report.SetNotes("survey", new[]
            {
                failed > 0
                    ? "The fine survey could not be fetched for " + failed.ToString() + (failed == 1 ? " hole" : " holes") + ". The course screen can ask again later."
                    : null
            });
            // The source and the attribution are updated only when at least one patch was added.
            // The credit is appended once.
            if (patches > 0)
            {
                survey.detailSource = "USGS 3DEP bare-earth DEM (native resolution varies; 1–2 m sampling, no added smoothing)";
                if (survey.attribution == null || survey.attribution.IndexOf("Geological Survey", StringComparison.Ordinal) < 0)
                    survey.attribution = (survey.attribution ?? string.Empty).TrimEnd() + " Fine elevation: U.S. Geological Survey, 3D Elevation Program (public domain).";
                return "USGS 3DEP elevation was refreshed for " + holes.ToString() + " of " + requests.Count.ToString() +
                       " holes. It is stored at 1–2 m spacing without added smoothing; native source resolution varies and is not a putting-green accuracy guarantee.";
            }
            // lastProblem is set on every counted failure, so it is present whenever failures is
            // above zero.
            return failures > 0
                ? "No fine elevation could be fetched this time (" + lastProblem.TrimEnd('.') + "). Existing elevation was preserved; refresh the survey to retry."
                : "No USGS elevation was returned for this place. Existing elevation was preserved.";
        }

        /// <summary>
        /// Looks for any stored patch whose hole field equals the given hole number, not the hole's
        /// list index.
        /// </summary>
        public static bool HasFineSurvey(CourseSurvey survey, int holeNumber)
        {
            if (survey == null || survey.detail == null) return false;
            foreach (SurveyPatch patch in survey.detail)
            {
                if (patch != null && patch.hole == holeNumber) return true;
            }
            return false;
        }

        /// <summary>
        /// The same set of failures that the other download steps catch; the caller's own
        /// cancellation is excluded.
        /// </summary>
        private static bool IsSurveyFailure(Exception ex, CancellationToken cancellation)
        {
            return ex is HttpRequestException || ex is InvalidDataException || ex is NotSupportedException ||
                   ex is TaskCanceledException && !cancellation.IsCancellationRequested;
        }

        public Task<string> AddSurroundingsAsync(CourseSpec course, ImportProgress progress, float progressAt, CancellationToken cancellation)
        {
            return AddSurroundingsAsync(_web, course, progress, progressAt, cancellation);
        }

        /// <summary>
        /// Asks the map for buildings and then roads near the survey. Complete answers are always
        /// used. A cut-short answer is used only for a kind the survey does not already draw. If
        /// neither kind is usable, only notes are set.
        /// </summary>
        private async Task<string> AddSurroundingsAsync(IWebClient web, CourseSpec course, ImportProgress progress, float progressAt, CancellationToken cancellation)
        {
            if (course == null || course.survey == null)
                throw new ArgumentException("The course has no survey.", nameof(course));
            progress = progress ?? new ImportProgress();
            CourseSurvey survey = course.survey;
            List<OsmElement> elements = new List<OsmElement>();
            string problem = null;
            string[] questions = { CourseSurroundings.BuildingsQuery(survey), CourseSurroundings.RoadsQuery(survey) };
            bool[] answered = new bool[questions.Length];
            List<OsmElement>[] partialAnswers = new List<OsmElement>[questions.Length];
            for (int i = 0; i < questions.Length; i++)
            {
                progress.Report(i == 0 ? "Looking for buildings beside the holes" : "Looking for the roads around the course", progressAt);
                try
                {
                    OverpassAnswer answer = await AskMapAsync(web, questions[i], cancellation).ConfigureAwait(false);
                    if (answer.Complete)
                    {
                        elements.AddRange(answer.Elements);
                        answered[i] = true;
                    }
                    else
                    {
                        partialAnswers[i] = answer.Elements;
                        problem = "the map server cut its answer short";
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is FormatException || ex is CourseImportException ||
                                           ex is TaskCanceledException && !cancellation.IsCancellationRequested)
                {
                    // A failed question leaves its answered and partial slots empty, so that kind
                    // is neither used nor drawn.
                    problem = ex.Message;
                }
            }
            // Each kind starts as used only if its answer was complete.
            bool[] used = { answered[0], answered[1] };
            bool[] alreadyDrawn =
            {
                survey.areas.Any(area => area != null && area.kind == SurveyAreaKind.Building),
                survey.lines.Any(line => line != null && line.kind == SurveyLineKind.Road)
            };
            for (int i = 0; i < questions.Length; i++)
            {
                // A partial answer could leave a drawn kind less complete than before, so it is
                // added only where nothing of that kind is drawn yet.
                if (!answered[i] && partialAnswers[i] != null && !alreadyDrawn[i])
                {
                    elements.AddRange(partialAnswers[i]);
                    used[i] = true;
                }
            }
            SurveyImportReport report = SurveyImportReport.Of(survey);
            if (!used[0] && !used[1])
            {
                report.SetNotes("surroundings", new[] { "The buildings and roads beside the holes could not be fetched. The course screen can ask again later." });
                return "Buildings and roads could not be fetched this time (" + problem.TrimEnd('.') + "). The course screen can add them later.";
            }
            // The surroundings count as complete only when both questions were fully answered.
            bool complete = answered[0] && answered[1];
            string summary = CourseSurroundings.Add(course, elements, complete, used[0], used[1], out int drawnTwice);
            report.SetNotes("surroundings", new[]
            {
                complete ? null : "Only part of the buildings and roads beside the holes could be fetched. The course screen can ask again later.",
                drawnTwice > 0 ? CourseSurroundings.DrawnTwiceNote(drawnTwice) : null
            });
            // The partial-fetch remark is joined with two spaces, as RefineAsync joins its notes.
            return complete
                ? summary
                : summary + "  (Only part of it could be fetched: " + problem.TrimEnd('.', ' ') + ". The course screen can ask again later.)";
        }

        /// <summary>
        /// Runs the chosen refinements on an imported course and joins their notes with two spaces.
        /// Progress starts at 0.02 for surroundings and at 0.08 or 0.02 for canopy. Detail starts
        /// at 0.1 after another step, or 0 alone, and ends at 1. Passing a record makes these
        /// downloads recorded too.
        /// </summary>
        public async Task<string> RefineAsync(CourseSpec course, bool surroundings, bool detail, ImportProgress progress,
            CancellationToken cancellation, bool canopy = false, bool onlyMissingDetail = false, ImportSources record = null)
        {
            IWebClient web = Recording(record);
            List<string> notes = new List<string>();
            if (surroundings)
                notes.Add(await AddSurroundingsAsync(web, course, progress, 0.02f, cancellation).ConfigureAwait(false));
            if (canopy)
            {
                notes.Add(await AddCanopyAsync(web, course, progress, surroundings ? 0.08f : 0.02f, cancellation).ConfigureAwait(false));
                notes.Add(await AddEcoregionAsync(web, course, cancellation).ConfigureAwait(false));
            }
            if (detail)
                notes.Add(await AddDetailAsync(web, course, progress, surroundings || canopy ? 0.1f : 0f, 1f, onlyMissingDetail, cancellation).ConfigureAwait(false));
            return string.Join("  ", notes);
        }

        /// <summary>
        /// Posts the query as a form-encoded data field to each map server in turn and returns the
        /// first complete answer. Otherwise it keeps the partial answer with the most elements. It
        /// throws only when no server gave a parsable answer, carrying the last error or "no
        /// servers are set".
        /// </summary>
        private async Task<OverpassAnswer> AskMapAsync(IWebClient web, string query, CancellationToken cancellation)
        {
            string form = "data=" + Uri.EscapeDataString(query);
            Exception last = null;
            OverpassAnswer fullest = null;
            foreach (string server in MapServers)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    OverpassAnswer answer = OverpassJson.ParseAnswer(await web.PostFormAsync(server, form, cancellation).ConfigureAwait(false));
                    if (answer.Complete)
                        return answer;
                    // On a tie in element count, the earlier server's partial answer is kept.
                    if (fullest == null || answer.Elements.Count > fullest.Elements.Count)
                        fullest = answer;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is FormatException ||
                                           ex is TaskCanceledException && !cancellation.IsCancellationRequested)
                {
                    last = ex;
                }
            }
            if (fullest != null)
                return fullest;
            throw new HttpRequestException("none of the map servers could be reached or answered (" +
                                           (last != null ? last.Message : "no servers are set") + ")", last);
        }

        /// <summary>
        /// Asks for every golf feature, course outline, water, wood, sand, forest, tree, tree row,
        /// coastline, waterway and cart road inside the widened course box. The box is both the
        /// query's global bbox and the geometry clip. At the equator both margins are about
        /// 0.002336 degrees.
        /// </summary>
        public static string MapQuery(CourseSearchResult course)
        {
            double latitudeMargin = FetchMarginMeters / 111320d;
            double longitudeMargin = latitudeMargin / Math.Max(0.2, Math.Cos(course.Latitude * Math.PI / 180d));
            string box = string.Format(CultureInfo.InvariantCulture, "{0:F6},{1:F6},{2:F6},{3:F6}",
                course.South - latitudeMargin, course.West - longitudeMargin, course.North + latitudeMargin, course.East + longitudeMargin);
            StringBuilder query = new StringBuilder();
            query.Append("[out:json][timeout:60][bbox:").Append(box).Append("];(");
            query.Append("nwr[\"golf\"];");
            query.Append("nwr[\"leisure\"=\"golf_course\"];");
            query.Append("nwr[\"natural\"=\"water\"];");
            query.Append("nwr[\"natural\"=\"wood\"];");
            query.Append("nwr[\"natural\"=\"sand\"];");
            query.Append("nwr[\"landuse\"=\"forest\"];");
            query.Append("node[\"natural\"=\"tree\"];");
            query.Append("way[\"natural\"=\"tree_row\"];");
            query.Append("way[\"natural\"=\"coastline\"];");
            query.Append("way[\"waterway\"];");
            query.Append("way[\"highway\"][\"golf_cart\"];");
            query.Append(");out geom(").Append(box).Append(");");
            return query.ToString();
        }
    }
}
