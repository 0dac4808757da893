/*
 * Builds a point query for a public ecoregion map service and reads the ecoregion name from its
 * JSON reply. Read returns an empty string when the service reports an error or no feature
 * contains the point.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors.CourseImport
{
    public static class CourseEcoregion
    {
        public const string Service =
            "https://gispub.epa.gov/arcgis/rest/services/ORD/USEPA_Ecoregions_Level_III_and_IV/MapServer/11/query";
        public const string Source =
            "US EPA Level III ecoregions (2011); regional art palette, not an on-course species survey";

        /// <summary>
        /// The geometry is written longitude first, as an x,y point, to seven decimals.
        /// </summary>
        public static string Request(double latitude, double longitude) =>
            Service + string.Format(CultureInfo.InvariantCulture,
                "?f=json&geometry={0:F7},{1:F7}&geometryType=esriGeometryPoint&inSR=4326" +
                "&spatialRel=esriSpatialRelIntersects&outFields=US_L3NAME&returnGeometry=false",
                longitude, latitude);

        public static string Read(string json)
        {
            var root = JObject.Parse(json);
            if (root["error"] != null) return string.Empty;
            var features = root["features"] as JArray;
            if (features == null || features.Count <= 0) return string.Empty;
            // Only the first feature is used; a missing attribute also yields an empty string.
            return (string)features[0]["attributes"]?["US_L3NAME"] ?? string.Empty;
        }
    }
}
