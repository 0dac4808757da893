/*
 * Wraps a height image fetched for a latitude and longitude box so it can be sampled at any
 * position. UsgsElevation builds the image export request for such a box, and DetailRequest
 * carries the box and pixel size that CourseDetail.Requests computes for one hole. The request
 * asks for no-data pixels of −9999, which matches the raster's default NoData.
 */
using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>A georeferenced height grid the detail pass can sample anywhere.</summary>
    public sealed class ElevationRaster
    {
        public ElevationRaster(double south, double west, double north, double east,
                               FloatImage image, float noData = -9999f)
        {
            South = south;
            West = west;
            North = north;
            East = east;
            Image = image ?? throw new ArgumentNullException(nameof(image));
            NoData = noData;
        }

        public double South { get; }
        public double West { get; }
        public double North { get; }
        public double East { get; }
        public FloatImage Image { get; }
        public float NoData { get; }

        /// <summary>Bilinear height, or NaN outside the raster or on NoData (water, coverage hole).</summary>
        public double HeightAt(double latitude, double longitude)
        {
            // Pixel centres sit half a pixel inside the box, so the 0.5 shift turns a position
            // into fractional pixel-centre coordinates, with row 0 at the north edge.
            double px = (longitude - West) / (East - West) * Image.Width - 0.5;
            double py = (North - latitude) / (North - South) * Image.Height - 0.5;
            // Positions inside the box but beyond the outer pixel centres are clamped and get the
            // edge value instead of NaN.
            if (px < -0.5 || py < -0.5 || px > Image.Width - 0.5 || py > Image.Height - 0.5)
                return double.NaN;

            px = Math.Max(0, Math.Min(Image.Width - 1, px));
            py = Math.Max(0, Math.Min(Image.Height - 1, py));
            int height = Image.Height;
            // A raster one pixel wide or tall cannot be interpolated, so its first pixel answers
            // every position.
            if (height < 2 || Image.Width < 2) return Known(Image[0, 0]);

            // Capping the base index keeps the +1 neighbour in range; on the last column or row
            // the fraction becomes 1.
            int ix = Math.Min(Image.Width - 2, (int)px);
            int iy = Math.Min(height - 2, (int)py);
            double fx = px - ix;
            double fy = py - iy;
            double h00 = Known(Image[ix, iy]);
            double h10 = Known(Image[ix + 1, iy]);
            double h01 = Known(Image[ix, iy + 1]);
            double h11 = Known(Image[ix + 1, iy + 1]);
            // One unknown corner makes the whole sample unknown rather than being averaged around.
            if (double.IsNaN(h00) || double.IsNaN(h10) || double.IsNaN(h01) || double.IsNaN(h11))
                return double.NaN;
            return h00 * (1 - fx) * (1 - fy)
                 + h10 * fx * (1 - fy)
                 + h01 * (1 - fx) * fy
                 + h11 * fx * fy;
        }

        private double Known(float value)
        {
            // NaN, heights outside −1000 to 9000 and values within 0.5 of NoData all count as
            // unknown.
            if (float.IsNaN(value) || value < -1000f || value > 9000f) return double.NaN;
            if (Math.Abs(value - NoData) < 0.5f) return double.NaN;
            return value;
        }
    }

    public static class UsgsElevation
    {
        public const string ServiceUrl =
            "https://elevation.nationalmap.gov/arcgis/rest/services/3DEPElevation/ImageServer/exportImage";
        public const string SourceName = "USGS 3DEP bare-earth DEM (native resolution varies; 1–2 m sampling, no added smoothing)";
        public const string Attribution = "Fine elevation: U.S. Geological Survey, 3D Elevation Program (public domain)";

        public static string Request(double south, double west, double north, double east,
                                     int width, int height)
        {
            // The bounding box is written west, south, east, north, and the image is requested as
            // 32-bit floats.
            return ServiceUrl + string.Format(CultureInfo.InvariantCulture,
                "?bbox={0:F7},{1:F7},{2:F7},{3:F7}&bboxSR=4326&imageSR=4326&size={4},{5}" +
                "&adjustAspectRatio=false&renderingRule=%7B%22rasterFunction%22%3A%22None%22%7D" +
                "&format=tiff&pixelType=F32&noData=-9999&noDataInterpretation=esriNoDataMatchAny" +
                "&interpolation=RSP_BilinearInterpolation&compression=LZ77&f=image",
                west, south, east, north, width, height);
        }
    }

    public sealed class DetailRequest
    {
        public int HoleIndex;
        public double South, West, North, East;
        public int Width, Height;
    }
}
