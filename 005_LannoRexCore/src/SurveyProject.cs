/*
 * Defines the save-file shapes for surveyed areas, lines and holes, whose geometry is held as
 * coordinate strings. SurveyPoints turns those strings into flat x,y arrays and back. Parse reads
 * leniently and drops any token it cannot read, and Count builds on Parse. Format writes at most
 * one decimal place, so a Format then Parse round trip rounds each coordinate to a tenth of a
 * metre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    /// <summary>A surveyed area: its outline is a coordinate string in local metres, with optional island
    /// rings and building attributes that are left out of the save when unset.</summary>
    public sealed class SurveyArea
    {
        public SurveyAreaKind kind;
        public int hole;
        public List<string> islands;
        public double height;
        /// <summary>
        /// NullValueHandling.Ignore leaves these fields out of the JSON when they are null, so an
        /// unset levels or heightMapped is absent from the save rather than written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string tags;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string use;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public double? levels;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public double? roofLevels;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public bool? heightMapped;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string roofShape;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string wallColor;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string roofColor;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string name;
        public string outline = string.Empty;
    }

    /// <summary>A surveyed line feature: its points are a coordinate string in local metres.</summary>
    public sealed class SurveyLine
    {
        public SurveyLineKind kind;
        public double width;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string tags;
        public string points = string.Empty;
    }

    /// <summary>A surveyed hole: its line, pin and tees are coordinate strings in local metres.</summary>
    public sealed class SurveyHole
    {
        public int number;
        public int handicap;
        public bool pinEdited;
        public string name = string.Empty;
        public string line = string.Empty;
        public string pin = string.Empty;
        public string tees = string.Empty;
    }

    /// <summary>Coordinate strings: "x,y" pairs separated by spaces, in local metres. Malformed or
    /// non-finite tokens are skipped.</summary>
    public static class SurveyPoints
    {
        public static double[] Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new double[0];
            var tokens = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var coordinates = new List<double>(tokens.Length * 2);
            foreach (var token in tokens)
            {
                int comma = token.IndexOf(',');
                // A comma at index 0 or as the last character leaves one side empty, so the token
                // is dropped. A token like "3,4,5" passes this check, but "4,5" then fails to
                // parse under NumberStyles.Float, so it is dropped too.
                if (comma <= 0 || comma >= token.Length - 1) continue;
                double x, y;
                if (double.TryParse(token.Substring(0, comma), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && double.TryParse(token.Substring(comma + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && !double.IsNaN(x) && !double.IsNaN(y) && !double.IsInfinity(x) && !double.IsInfinity(y))
                {
                    coordinates.Add(x);
                    coordinates.Add(y);
                }
            }
            return coordinates.ToArray();
        }

        /// <summary>
        /// Counts only the pairs that survive Parse, and it re-parses the whole string on each
        /// call.
        /// </summary>
        public static int Count(string text) { return Parse(text).Length / 2; }

        public static string Format(IList<double> coordinates)
        {
            var builder = new StringBuilder(coordinates.Count * 6);
            // The i + 1 < Count test stops before an unpaired trailing value, so five coordinates
            // write two pairs. An empty list yields an empty string.
            for (int i = 0; i + 1 < coordinates.Count; i += 2)
            {
                if (i > 0) builder.Append(' ');
                // The "0.#" format keeps at most one decimal and drops a trailing zero: 12.34
                // becomes "12.3" and 5.0 becomes "5".
                builder.Append(coordinates[i].ToString("0.#", CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(coordinates[i + 1].ToString("0.#", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }
}
