using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The aerial photograph covering a survey, as one image request.
    /// </summary>
    public sealed class AerialReference
    {
        public readonly double West, South, East, North;
        private readonly LocalMap _map;
        private readonly SurveyFrame _frame;

        /// <summary>Public-domain imagery still asks to be credited where it is shown.</summary>
        public const string Credit = "USGS / USDA, The National Map · NAIP aerial imagery";

        public AerialReference(CourseSurvey survey, SurveyFrame frame)
        {
            _map = new LocalMap(survey.latitude, survey.longitude);
            _frame = frame;

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            // Walks all four frame corners, because a rotated frame can put any corner at an
            // extreme.
            foreach (var mx in new[] { 0.0, frame.Size })
            foreach (var my in new[] { 0.0, frame.Size })
            {
                double mapX, mapY, lat, lon;
                frame.ToMap(mx, my, out mapX, out mapY);
                // ToGeo writes latitude first, then longitude; longitude feeds West and East.
                _map.ToGeo(mapX, mapY, out lat, out lon);
                minX = Math.Min(minX, lon); maxX = Math.Max(maxX, lon);
                minY = Math.Min(minY, lat); maxY = Math.Max(maxY, lat);
            }
            // Outward, to the seven decimals the query itself carries, so the
            // rounded box still covers the whole survey.
            West = Math.Floor(minX * 1e7) / 1e7;
            South = Math.Floor(minY * 1e7) / 1e7;
            East = Math.Ceiling(maxX * 1e7) / 1e7;
            North = Math.Ceiling(maxY * 1e7) / 1e7;
        }

        /// <summary>
        /// Where a point of the survey frame (metres) falls on the photograph: u from west to east,
        /// v from south to north, both 0..1, as a texture is sampled.
        /// </summary>
        public void UV(double x, double y, out double u, out double v)
        {
            double mapX, mapY, lat, lon;
            _frame.ToMap(x, y, out mapX, out mapY);
            _map.ToGeo(mapX, mapY, out lat, out lon);
            u = (lon - West) / (East - West);
            v = (lat - South) / (North - South);
        }

        /// <summary>
        /// Corners go in west, south, east, north order, in degrees with seven decimals and the
        /// invariant culture, so a comma locale cannot split the numbers.
        /// </summary>
        public string Url
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "https://imagery.nationalmap.gov/arcgis/rest/services/USGSNAIPImagery/ImageServer/exportImage" +
                    "?bbox={0:F7},{1:F7},{2:F7},{3:F7}&bboxSR=4326&imageSR=4326&size=1536,1536" +
                    "&adjustAspectRatio=false&format=png&bandIds=0,1,2&renderingRule=%7B%22rasterFunction%22%3A%22NaturalColor%22%7D&f=image",
                    West, South, East, North);
            }
        }
    }
}
