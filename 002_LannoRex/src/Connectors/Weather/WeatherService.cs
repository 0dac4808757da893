using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.CourseImport;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors.Weather
{
    /// <summary>
    /// Why the weather could not be had — the message is for a golfer to read.
    /// </summary>
    public sealed class WeatherException : Exception
    {
        public WeatherException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Current weather at a point on the earth, from the U.S. National Weather Service — free,
    /// needs no key. It covers the United States only, so a course outside it is told plainly.
    /// </summary>
    /// <remarks>
    /// It is the weather AT THE COURSE, given where it is, NOT the weather where the machine is.
    /// Three calls: the course's point, its list of stations, then the first station's most recent
    /// observation, in its own units, which are converted here and nowhere else.
    /// </remarks>
    public sealed class WeatherService
    {
        public const string NwsUrl = "https://api.weather.gov";

        /// <summary>The credit shown beside the weather.</summary>
        public const string NwsAttribution = "Weather: U.S. National Weather Service";

        /// <summary>What the weather shows when the course is outside the United States, the only
        /// place this service has anything to say for it.</summary>
        public const string NotCovered = "Live weather comes from the U.S. National Weather Service, which covers courses in the United States only.";

        private readonly IWebClient _web;

        public WeatherService(IWebClient web)
        {
            _web = web ?? throw new ArgumentNullException(nameof(web));
        }

        /// <summary>Whether this point is in a place the free service covers.</summary>
        public static bool Covers(double latitude, double longitude)
        {
            foreach (double[] b in s_covered)
                if (latitude >= b[0] && latitude <= b[1] && longitude >= b[2] && longitude <= b[3]) return true;
            return false;
        }

        // Rough boxes (latitude from, to, longitude from, to): the lower 48, Alaska on both sides
        // of the antimeridian, Hawaii, Puerto Rico and the Virgin Islands, Guam and the Northern
        // Marianas, and American Samoa — enough to say "no coverage" without a full country
        // boundary.
        private static readonly double[][] s_covered =
            new[]
            {
                new[] { 24.0, 50.0, -125.5, -66.0 },
                new[] { 51.0, 72.0, -180.0, -129.0 },
                new[] { 51.0, 55.0, 172.0, 180.0 },
                new[] { 18.5, 22.5, -161.0, -154.5 },
                new[] { 17.5, 18.8, -68.0, -64.3 },
                new[] { 13.0, 21.0, 144.0, 146.5 },
                new[] { -14.8, -11.0, -171.3, -168.0 },
            };

        /// <summary>
        /// The current weather at the point, asked of the National Weather Service. The reported
        /// pressure is brought down to the course's altitude.
        /// </summary>
        /// <exception cref="WeatherException">No coverage here, or the service could not be asked —
        /// the message is for a golfer to read, not a developer.</exception>
        public async Task<WeatherReport> CurrentAsync(double latitude, double longitude, double altitudeMeters, CancellationToken cancellation)
        {
            // NaN fails every comparison, so it is tested on its own before the range checks.
            if (double.IsNaN(latitude) || double.IsNaN(longitude) || Math.Abs(latitude) > 90.0 || Math.Abs(longitude) > 180.0)
                throw new WeatherException("This course has no position on the globe to ask the weather for.");
            if (!Covers(latitude, longitude))
                throw new WeatherException(NotCovered);

            try
            {
                return await NwsAsync(latitude, longitude, altitudeMeters, cancellation).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException
                || exception is JsonException
                || (exception is TaskCanceledException && !cancellation.IsCancellationRequested))
            {
                throw new WeatherException("The National Weather Service could not be reached (" + exception.Message.TrimEnd('.') + ").", exception);
            }
        }

        /// <summary>Where the service answers the question asked at one point.</summary>
        public static string NwsPointUrl(double latitude, double longitude)
        {
            // Two decimals, invariant culture, so the point is written with a dot whatever the
            // machine's locale.
            return string.Format(CultureInfo.InvariantCulture, "{0}/points/{1:F2},{2:F2}", NwsUrl, latitude, longitude);
        }

        // Three requests: the point, its list of stations, and the first station's latest
        // observation.
        private async Task<WeatherReport> NwsAsync(double latitude, double longitude, double altitudeMeters, CancellationToken cancellation)
        {
            string pointText;
            try
            {
                pointText = await _web.GetStringAsync(NwsPointUrl(latitude, longitude), cancellation).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) when (exception.Message.Contains("404"))
            {
                // Inside one of the boxes but not a place the service forecasts for, such as
                // open water.
                throw new WeatherException(NotCovered, exception);
            }
            string stations = (string)JObject.Parse(pointText)["properties"]?["observationStations"];
            // Only URLs on the service's own host are followed, so the reply cannot send the next
            // request elsewhere.
            if (string.IsNullOrEmpty(stations) || !stations.StartsWith(NwsUrl, StringComparison.OrdinalIgnoreCase))
                throw new WeatherException("The National Weather Service does not cover this place (it covers the United States).");

            string stationListText = await _web.GetStringAsync(stations, cancellation).ConfigureAwait(false);
            var list = JObject.Parse(stationListText)["observationStations"] as JArray;
            string station = list != null && list.Count > 0 ? (string)list[0] : null;
            if (string.IsNullOrEmpty(station) || !station.StartsWith(NwsUrl, StringComparison.OrdinalIgnoreCase))
                throw new WeatherException("The National Weather Service has no weather station near this place.");

            string observationText = await _web.GetStringAsync(station + "/observations/latest", cancellation).ConfigureAwait(false);
            return ParseNws(observationText, latitude, longitude, altitudeMeters);
        }

        /// <summary>
        /// One observation, as the service writes it, in its own units: Celsius, percent, pascals,
        /// kilometres an hour — converted here and only here.
        /// </summary>
        public static WeatherReport ParseNws(string json, double latitude, double longitude, double altitudeMeters)
        {
            JObject root;
            try { root = JObject.Parse(json); }
            catch (JsonException exception) { throw new WeatherException("The National Weather Service did not answer with an observation.", exception); }

            var properties = root["properties"] as JObject;
            if (properties == null || properties["temperature"] == null)
                throw new WeatherException("The National Weather Service answered without an observation.");

            string description = (string)properties["textDescription"] ?? string.Empty;
            var report = new WeatherReport
            {
                temperatureCelsius = Value(properties["temperature"], 20.0),
                humidityPercent = Value(properties["relativeHumidity"], 50.0),
                windSpeedMps = Value(properties["windSpeed"], 0.0) / 3.6,
                windFromDegrees = Value(properties["windDirection"], 0.0),
                gustMps = Value(properties["windGust"], 0.0) / 3.6,
                precipitationMm = Value(properties["precipitationLastHour"], 0.0),
                cloudCoverPercent = CloudCover(properties["cloudLayers"] as JArray, description),
                weatherCode = CodeOf(description),
                attribution = NwsAttribution,

                observedUtc = DateTime.UtcNow,
            };

            double pressure = Value(properties["barometricPressure"], 0.0);
            // Pressure is in pascals; anything not above 50000 is taken as missing and the
            // report's pressure is left unset.
            if (pressure > 50000.0)
            {
                // The reported pressure, in hectopascals, brought down to the course's altitude
                // (held to -400..5000 m) with the standard atmosphere's lapse rate.
                double sea = pressure / 100.0 * Math.Pow(1.0 - 0.0065 * Math.Max(-400.0, Math.Min(5000.0, altitudeMeters)) / 288.15, 5.25588);
                report.surfacePressureHpa = sea;
            }

            DateTime measured = DateTime.UtcNow;
            JToken when = properties["timestamp"];
            // Newtonsoft may already have read the timestamp as a date; otherwise the text is
            // parsed as UTC.
            if (when != null && when.Type == JTokenType.Date) measured = when.Value<DateTime>().ToUniversalTime();
            else if (when != null && DateTime.TryParse((string)when, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsedWhen)) measured = parsedWhen;

            // The course's own sun: its hour by its own longitude (15 degrees an hour), and its own
            // sunrise and sunset from the position and date there, rather than this machine's clock.
            double localHour = (((measured.TimeOfDay.TotalHours + longitude / 15.0) % 24.0) + 24.0) % 24.0;
            // The day of year is taken at the course's own solar time, so a course far west may
            // still be on the previous day.
            var there = measured.AddHours(longitude / 15.0);
            double daylight = SolarPosition.DayLengthHours(latitude, there.DayOfYear);
            report.localHour = localHour;
            report.dayOfYear = there.DayOfYear;
            // Sunrise and sunset are placed symmetrically around local solar noon at 12.
            report.sunriseHour = 12.0 - 0.5 * daylight;
            report.sunsetHour = 12.0 + 0.5 * daylight;
            report.isDay = localHour > report.sunriseHour && localHour < report.sunsetHour;
            report.observedUtc = measured;
            return report;
        }

        // The thickest layer's amount as a percentage; the description is the fallback for a
        // station that reports no layers.
        private static double CloudCover(JArray layers, string description)
        {
            // -1 means no recognised layer; a clear layer still counts as 0, so it does not fall
            // through to the description.
            double percent = -1.0;
            if (layers != null)
            {
                foreach (JToken layer in layers)
                {
                    switch ((((string)layer["amount"]) ?? string.Empty).ToUpperInvariant())
                    {
                        case "CLR":
                        case "SKC": percent = Math.Max(percent, 0.0); break;
                        // The thickest layer wins, because each case keeps the larger of its
                        // amount and what is already held.
                        case "FEW": percent = Math.Max(percent, 18.0); break;
                        case "SCT": percent = Math.Max(percent, 42.0); break;
                        case "BKN": percent = Math.Max(percent, 78.0); break;
                        case "OVC":
                        case "VV": percent = Math.Max(percent, 100.0); break;
                    }
                }
            }
            if (percent >= 0.0) return percent;

            string words = description.ToLowerInvariant();
            // Order matters: "mostly cloudy" is tested before "cloud" and "mostly clear" before
            // "clear", so the more specific wording wins.
            if (words.Contains("overcast")) return 100.0;
            if (words.Contains("mostly cloudy")) return 78.0;
            if (words.Contains("partly") || words.Contains("scattered")) return 42.0;
            if (words.Contains("few") || words.Contains("mostly clear") || words.Contains("mostly sunny")) return 18.0;
            if (words.Contains("clear") || words.Contains("sunny") || words.Contains("fair")) return 0.0;
            // An unmatched description gives 60 if it mentions cloud at all, else 30.
            return words.Contains("cloud") ? 60.0 : 30.0;
        }

        // The service gives a wording, not a code the weather models were written against; the
        // common words are mapped on and an honest -1 stands when a wording is not among them.
        private static int CodeOf(string description)
        {
            string words = (description ?? string.Empty).ToLowerInvariant();
            // Thunder is checked first so a thunderstorm with rain maps to 95, not 61.
            if (words.Contains("thunder")) return 95;
            if (words.Contains("snow") || words.Contains("sleet") || words.Contains("ice")) return 71;
            if (words.Contains("rain") || words.Contains("drizzle") || words.Contains("shower")) return 61;
            if (words.Contains("fog")) return 45;
            return -1;
        }

        // A measurement comes as {"value": x, "unitCode": ...}, and is missing or null whenever the
        // station did not measure it.
        private static double Value(JToken measurement, double fallback)
        {
            return measurement is JObject ? Number(measurement["value"], fallback) : fallback;
        }

        private static double Number(JToken token, double fallback)
        {
            if (token == null || token.Type == JTokenType.Null) return fallback;
            try
            {
                // A value that cannot be read as a number falls back rather than throwing.
                double value = token.Value<double>();
                return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException) { return fallback; }
        }
    }
}
