/*
 * Turns the JSON text of an Overpass answer into OsmElement objects and keeps the server's remark,
 * so a cut-short answer can be told from a complete one. ParseAnswer parses the root once and
 * rejects answers with no elements array or with an empty one that gives a reason. It then builds
 * one element per JSON object, filling tags and bounds for any type and geometry by type. Ways and
 * relation members share ReadGeometry, which collects coordinates and reports whether any were
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors.CourseImport
{
    public static class OverpassJson
    {
        public static List<OsmElement> Parse(string json)
        {
            // Only the element list comes back, so the remark and the completeness it signals are
            // not passed on; ParseAnswer keeps them.
            return ParseAnswer(json).Elements;
        }

        /// <summary>
        /// The whole answer: when the server ran out of time or memory part way through,
        /// <see cref="OverpassAnswer.Complete"/> is false and the <c>remark</c> says why.
        /// </summary>
        public static OverpassAnswer ParseAnswer(string json)
        {
            JObject root;
            try
            {
                // Text that is not a JSON object becomes a FormatException carrying at most its
                // first 120 characters, so callers handle one exception type for a bad answer.
                root = JObject.Parse(json);
            }
            catch (JsonException ex)
            {
                throw new FormatException(
                    "The map server did not answer with map data (" + Shorten(json) + ").", ex);
            }

            var remark = (string)root["remark"];
            var elements = root["elements"] as JArray;
            // A missing or non-array elements key means no map data at all; the remark, when there
            // is one, is added to the message.
            if (elements == null)
                throw new FormatException("The map server answered without any map data"
                    + (remark != null ? ": " + remark : "."));
            if (elements.Count == 0 && !string.IsNullOrEmpty(remark))
                // An empty answer that says why is a failure, not an empty result.
                throw new FormatException("The map server could not finish the request: " + remark);

            // A non-empty answer with a remark is still returned, as a partial one whose Complete
            // is false.
            var answer = new OverpassAnswer { Remark = remark ?? string.Empty, Elements = new List<OsmElement>(elements.Count) };
            var result = answer.Elements;

            foreach (var token in elements)
            {
                var obj = token as JObject;
                if (obj == null) continue;

                // A missing type becomes the empty string and a missing id becomes 0, so such an
                // element matches none of the branches below and keeps only its tags and bounds.
                var element = new OsmElement { Type = (string)obj["type"] ?? string.Empty, Id = (long?)obj["id"] ?? 0 };
                var tags = obj["tags"] as JObject;
                if (tags != null)
                    foreach (var prop in tags.Properties())
                        element.Tags[prop.Name] = (string)prop.Value ?? string.Empty;

                var bounds = obj["bounds"] as JObject;
                if (bounds != null)
                {
                    var minLat = (double?)bounds["minlat"];
                    var minLon = (double?)bounds["minlon"];
                    var maxLat = (double?)bounds["maxlat"];
                    var maxLon = (double?)bounds["maxlon"];
                    // Bounds are kept only when all four edges are present; a partial box leaves
                    // HasBounds false.
                    if (minLat.HasValue && minLon.HasValue && maxLat.HasValue && maxLon.HasValue)
                    {
                        element.HasBounds = true;
                        element.South = minLat.Value;
                        element.West = minLon.Value;
                        element.North = maxLat.Value;
                        element.East = maxLon.Value;
                    }
                }

                if (element.Type == "node")
                {
                    var lat = (double?)obj["lat"];
                    var lon = (double?)obj["lon"];
                    if (lat.HasValue && lon.HasValue)
                        element.Geometry.Add(new GeoPoint(lat.Value, lon.Value));
                }
                else if (element.Type == "way")
                {
                    element.Clipped = ReadGeometry(obj["geometry"], element.Geometry);
                    var nodes = obj["nodes"] as JArray;
                    // With fewer than two node ids ClosedByNodes stays null and IsClosedWay falls
                    // back to the geometry; otherwise it is true only for four or more ids whose
                    // first and last match, so [5,6,7,5] is closed but [5,6,5] is not.
                    if (nodes != null && nodes.Count >= 2)
                        element.ClosedByNodes = nodes.Count >= 4
                            && (long?)nodes[0] == (long?)nodes[nodes.Count - 1];
                }
                else if (element.Type == "relation")
                {
                    var members = obj["members"] as JArray;
                    if (members != null)
                        foreach (var memberToken in members)
                        {
                            var member = memberToken as JObject;
                            if (member == null) continue;
                            // Only way members are read; node and relation members of the relation
                            // are dropped.
                            if ((string)member["type"] != "way") continue;

                            var piece = new OsmMember { Role = (string)member["role"] ?? string.Empty, Ref = ReadId(member["ref"]) };
                            piece.Clipped = ReadGeometry(member["geometry"], piece.Geometry);
                            // A member needs at least two usable points to be kept, while its
                            // Clipped flag still records whether points were missing.
                            if (piece.Geometry.Count >= 2) element.Members.Add(piece);
                        }
                }

                result.Add(element);
            }

            return answer;
        }

        /// <summary>
        /// Reads a road geometry — ways carry it themselves, members carry one each — and
        /// whether any node fell outside a requested area and was left out of it.
        /// </summary>
        private static bool ReadGeometry(JToken token, List<GeoPoint> into)
        {
            var nodes = token as JArray;
            if (nodes == null) return false;
            var clipped = false;
            foreach (var nodeToken in nodes)
            {
                var node = nodeToken as JObject;
                if (node == null)
                {
                    // An entry that is not an object, such as a JSON null, counts as a node cut
                    // away, and so does an object lacking lat or lon; the other points are kept in
                    // order.
                    clipped = true;
                    continue;
                }
                var lat = (double?)node["lat"];
                var lon = (double?)node["lon"];
                if (lat.HasValue && lon.HasValue) into.Add(new GeoPoint(lat.Value, lon.Value));
                else clipped = true;
            }
            return clipped;
        }

        /// <summary>
        /// Reads a member reference: an integer token is taken as it is, anything else is
        /// parsed as text; a reference that cannot be read comes back as 0.
        /// </summary>
        private static long ReadId(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return 0;
            if (token.Type == JTokenType.Integer) return (long)token;
            long value;
            // Text such as "123" yields 123, while "12.5" or an empty string fails the integer
            // parse.
            return long.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value : 0;
        }

        private static string Shorten(string text)
        {
            text = (text ?? string.Empty).Trim().Replace('\n', ' ').Replace('\r', ' ');
            // Line breaks become spaces and anything past 120 characters is cut and marked with
            // "...", keeping the error message to one short line.
            return text.Length > 120 ? text.Substring(0, 120) + "..." : text;
        }
    }
}
