/*
 * Builds image requests for tree canopy cover and resamples the returned image onto a 20-unit
 * cover grid aligned with the survey's coarse terrain. SizeFor picks a pixel size for a latitude
 * and longitude box, Request turns a layer name and that size into a URL, and Read maps the image
 * the service returns back onto the terrain's extent. Read needs the box used in the request,
 * since it places pixels by the same four edges.
 */
using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    public static class NlcdCanopy
    {
        public const string ServiceUrl = "https://www.mrlc.gov/geoserver/mrlc_display/wms";

        public const string AnnualServiceUrl =
            "https://dmsdata.cr.usgs.gov/geoserver/mrlc_NLCD-Tree-Canopy-Native_conus_year_data/wcs";
        public const string AnnualLayer = "NLCD-Tree-Canopy-Native_conus_year_data";
        public const string AnnualSourceName = "USGS/USFS Annual NLCD tree canopy cover 2025 (30 m, raw coverage)";
        public const string SourceName = "NLCD tree canopy cover 2021 (30 m)";
        public const string Attribution =
            "Tree cover: NLCD Tree Canopy Cover, Multi-Resolution Land Characteristics consortium (public domain)";

        public const string MetaDescription = "Home Nine canopy: Meta/WRI canopy height v2";
        public const string MetaSourceName = "Meta and WRI global canopy height v2 (1 m, cover of trees 3 m and taller)";
        public const string MetaAttribution = "Tree cover: Meta and World Resources Institute, High Resolution Canopy Height Maps (CC BY 4.0)";

        public const double CellSize = 20.0;
        public const int MaxPixels = 512;

        /// <summary>
        /// Only the annual layer is fetched as a coverage with a time parameter; any other name is
        /// requested as a map image.
        /// </summary>
        public static string Request(string layer, double south, double west, double north, double east,
                                     int width, int height)
        {
            if (layer == AnnualLayer)
                return AnnualServiceUrl + string.Format(CultureInfo.InvariantCulture,
                    "?service=WCS&version=1.0.0&request=GetCoverage&coverage={0}&crs=EPSG:4326" +
                    "&bbox={1:F7},{2:F7},{3:F7},{4:F7}&width={5}&height={6}&format=GeoTIFF" +
                    "&time=2025-01-01T00:00:00.000Z",
                    layer, west, south, east, north, width, height);
            return ServiceUrl + string.Format(CultureInfo.InvariantCulture,
                "?service=WMS&version=1.1.1&request=GetMap&layers={0}&styles=&srs=EPSG:4326" +
                "&bbox={1:F7},{2:F7},{3:F7},{4:F7}&width={5}&height={6}&format=image/geotiff",
                layer, west, south, east, north, width, height);
        }

        /// <summary>
        /// The 111320 factor turns degree spans into ground distance, and the cosine of the
        /// mid-latitude shortens the east-west span. Example: a 0.01 degree north-south span gives
        /// 1113.2, so 56 rows at 20 per cell; each side is clamped to 4 through 512 pixels.
        /// </summary>
        public static void SizeFor(double south, double west, double north, double east,
                                   out int width, out int height)
        {
            double northHeight = (north - south) * 111320.0;
            double eastWidth = (east - west) * 111320.0 * Math.Cos(0.5 * (south + north) * Math.PI / 180.0);
            width = Clamp((int)Math.Round(eastWidth / CellSize));
            height = Clamp((int)Math.Round(northHeight / CellSize));
        }

        private static int Clamp(int pixels) => Math.Max(4, Math.Min(MaxPixels, pixels));

        public static SurveyCanopy Read(CourseSurvey survey, FloatImage image,
                                        double south, double west, double north, double east)
        {
            if (survey == null) throw new ArgumentNullException(nameof(survey));
            if (image == null) throw new ArgumentNullException(nameof(image));
            var terrain = survey.terrain;
            if (terrain == null || !terrain.IsUsable) return null;
            var map = new LocalMap(survey.latitude, survey.longitude);
            // The cover grid spans the terrain's extent at CellSize spacing from its south-west
            // corner, with at least two rows and columns.
            double eastExtent = (terrain.columns - 1) * terrain.cellSize;
            double northExtent = (terrain.rows - 1) * terrain.cellSize;
            int surveyColumns = Math.Max(2, (int)Math.Round(eastExtent / CellSize) + 1);
            int surveyRows = Math.Max(2, (int)Math.Round(northExtent / CellSize) + 1);
            var cover = new float[surveyRows, surveyColumns];
            int deciding = 0, covered = 0;
            for (int row = 0; row < surveyRows; row++)
            {
                double northing = terrain.south + row * CellSize;
                for (int column = 0; column < surveyColumns; column++)
                {
                    // −1 marks a cell with no usable cover, either outside the image or with a
                    // value that is NaN or outside 0 to 100.
                    cover[row, column] = -1f;
                    double easting = terrain.west + column * CellSize;
                    map.ToGeo(easting, northing, out double latitude, out double longitude);
                    // Each cell takes the nearest pixel, with the box edges mapped onto the first
                    // and last pixel centres.
                    int px = (int)Math.Round((longitude - west) / (east - west) * (image.Width - 1));
                    int py = (int)Math.Round((north - latitude) / (north - south) * (image.Height - 1));
                    if (px < 0 || py < 0 || px >= image.Width || py >= image.Height) continue;
                    covered++;
                    float value = image[px, py];
                    if (float.IsNaN(value) || value < 0f || value > 100f) continue;
                    cover[row, column] = value;
                    deciding++;
                }
            }
            // Returns null if no cell landed on the image or if fewer than half of those that did
            // have a valid value. Example: 200 landed cells with 99 valid gives 198 < 200, so
            // null.
            if (covered <= 0 || deciding * 2 < covered) return null;
            return SurveyCanopy.FromCover(terrain.west, terrain.south, CellSize, cover);
        }

        /// <summary>
        /// The annual layer comes first; Request recognises it only by exact name equality with
        /// AnnualLayer.
        /// </summary>
        public static readonly string[] Layers =
        {
            AnnualLayer,
            "nlcd_tcc_conus_2021_v2021-4",
            "nlcd_tcc_SEAK_2021_v2021-4",
            "nlcd_tcc_HAWAII_2021_v2021-4",
            "nlcd_tcc_PRUSVI_2021_v2021-4",
        };
    }
}
