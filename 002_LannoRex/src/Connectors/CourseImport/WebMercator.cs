using System;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The projection map tiles are drawn on: longitudes and latitudes as tile
    /// coordinates at a zoom level, and the ground a pixel covers.
    /// </summary>
    public static class WebMercator
    {
        public const int TileSize = 256;

        /// <summary>The latitude beyond which the projection is cut off, so that the world is square.</summary>
        public const double MaxLatitude = 85.05112878;

        /// <summary>The tile column a longitude falls in at a zoom level, with its fraction.</summary>
        public static double TileX(double longitude, int zoom)
        {
            // At zoom 0 the world is one tile; 180° east gives 1.0 tile.
            return (longitude + 180.0) / 360.0 * (1 << zoom);
        }

        /// <summary>The tile row a latitude falls in at a zoom level, with its fraction, north at the top.</summary>
        public static double TileY(double latitude, int zoom)
        {
            // Clamping keeps the tangent finite at the poles.
            double clamped = Math.Max(-MaxLatitude, Math.Min(MaxLatitude, latitude));
            double radians = clamped * Math.PI / 180.0;
            double mercator = Math.Log(Math.Tan(radians) + 1.0 / Math.Cos(radians));

            return (1.0 - mercator / Math.PI) / 2.0 * (1 << zoom);
        }

        /// <summary>How many metres a pixel of a tile of this zoom level covers at this latitude.</summary>
        public static double MetersPerPixel(double latitude, int zoom)
        {
            // The metres a pixel covers at the equator at zoom 0, scaled by cosine and halved at
            // each zoom.
            return 156543.03392804097 * Math.Cos(latitude * Math.PI / 180.0) / (1 << zoom);
        }
    }
}
