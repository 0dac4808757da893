using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Ground heights from the Mapzen/Tilezen "terrarium" elevation tiles on AWS Open Data.
    /// </summary>
    public sealed class ElevationTiles
    {
        public const string UrlPattern = "https://s3.amazonaws.com/elevation-tiles-prod/terrarium/{0}/{1}/{2}.png";
        public const string Attribution = "Elevation: Mapzen terrain tiles on AWS Open Data (USGS 3DEP, SRTM, GMTED2010, ETOPO1 and national lidar surveys)";
        private readonly Dictionary<long, float[]> _tiles = new Dictionary<long, float[]>();

        public ElevationTiles(int zoom)
        {
            Zoom = zoom;
        }

        public int Zoom { get; }

        public int Count
        {
            get { return _tiles.Count; }
        }

        public static string Url(int zoom, int x, int y)
        {
            return string.Format(CultureInfo.InvariantCulture, UrlPattern, zoom, x, y);
        }

        /// <summary>
        /// The elevation in metres that a terrarium pixel encodes.
        /// </summary>
        /// <param name="red">The Red channel (0-255).</param>
        /// <param name="green">The Green channel (0-255).</param>
        /// <param name="blue">The Blue channel (0-255).</param>
        public static float Decode(byte red, byte green, byte blue)
        {
            // Red holds 256 m steps, green whole metres and blue 1/256 m, offset by 32768: 128,0,0
            // decodes to 0 m.
            return red * 256f + green + blue / 256f - 32768f;
        }

        /// <summary>
        /// The terrarium encoding of an elevation: the whole metres above -32768 in the red
        /// and green channels, the fraction in 1/256 metre steps in the blue.
        /// </summary>
        /// <param name="meters">The elevation to encode, in metres, clamped to the range the channels can hold.</param>
        /// <param name="red">The Red channel of the encoded result.</param>
        /// <param name="green">The Green channel of the encoded result.</param>
        /// <param name="blue">The Blue channel of the encoded result.</param>
        public static void Encode(double meters, out byte red, out byte green, out byte blue)
        {
            // 65535.996 keeps the top value within the three channels.
            double value = Math.Max(0.0, Math.Min(65535.996, meters + 32768.0));
            int whole = (int)Math.Floor(value);

            red = (byte)(whole >> 8);
            green = (byte)(whole & 255);
            // Clamped to 255 so a fraction rounding up cannot overflow blue.
            blue = (byte)Math.Min(255.0, Math.Floor((value - whole) * 256.0));
        }

        /// <summary>
        /// The tiles of one zoom level that a bounding box touches, row by row from the north,
        /// each row from the west.
        /// </summary>
        public static List<KeyValuePair<int, int>> TilesFor(double south, double west, double north, double east, int zoom)
        {
            // The margin is 1.5 pixels of a 256 px tile, so a box at a tile edge also takes the
            // neighbour needed for interpolation.
            int left = (int)Math.Floor(WebMercator.TileX(west, zoom) - 0.005859375);
            int right = (int)Math.Floor(WebMercator.TileX(east, zoom) + 0.005859375);
            int top = (int)Math.Floor(WebMercator.TileY(north, zoom) - 0.005859375);
            int bottom = (int)Math.Floor(WebMercator.TileY(south, zoom) + 0.005859375);

            int last = (1 << zoom) - 1;
            List<KeyValuePair<int, int>> tiles = new List<KeyValuePair<int, int>>();

            for (int y = Math.Max(0, top); y <= Math.Min(last, bottom); y++)
            {
                for (int x = Math.Max(0, left); x <= Math.Min(last, right); x++)
                {
                    tiles.Add(new KeyValuePair<int, int>(x, y));
                }
            }

            return tiles;
        }

        public void Add(int x, int y, RasterImage image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            if (image.Width != WebMercator.TileSize || image.Height != WebMercator.TileSize)
            {
                throw new ArgumentException(string.Format(
                    CultureInfo.InvariantCulture,
                    "An elevation tile is {0} pixels square; this one is {1} x {2}.",
                    WebMercator.TileSize,
                    image.Width,
                    image.Height));
            }

            // Heights are stored row by row, read from the first three channels of each pixel.
            float[] heights = new float[image.Width * image.Height];
            byte[] pixels = image.Pixels;
            int channels = image.Channels;

            for (int i = 0; i < heights.Length; i++)
            {
                heights[i] = Decode(pixels[i * channels], pixels[i * channels + 1], pixels[i * channels + 2]);
            }

            // Adding a tile again replaces its heights.
            _tiles[Key(x, y)] = heights;
        }

        public bool Has(int x, int y)
        {
            return _tiles.ContainsKey(Key(x, y));
        }

        /// <summary>
        /// The elevation at a point, interpolated from the four nearest pixels.
        /// </summary>
        /// <returns>The elevation in metres, or NaN where none of the four is available.</returns>
        public double HeightAt(double latitude, double longitude)
        {
            // A pixel's height belongs to its centre, so the position is moved half a
            // pixel before the surrounding four are found.
            double gx = WebMercator.TileX(longitude, Zoom) * WebMercator.TileSize - 0.5;
            double gy = WebMercator.TileY(latitude, Zoom) * WebMercator.TileSize - 0.5;

            long left = (long)Math.Floor(gx);
            long top = (long)Math.Floor(gy);
            double fx = gx - left;
            double fy = gy - top;

            double h00 = Pixel(left, top);
            double h10 = Pixel(left + 1, top);
            double h01 = Pixel(left, top + 1);
            double h11 = Pixel(left + 1, top + 1);

            double sum = 0;
            double weights = 0;

            Blend(h00, (1 - fx) * (1 - fy), ref sum, ref weights);
            Blend(h10, fx * (1 - fy), ref sum, ref weights);
            Blend(h01, (1 - fx) * fy, ref sum, ref weights);
            Blend(h11, fx * fy, ref sum, ref weights);

            // Missing pixels are skipped and the rest reweighted; NaN only where all four are
            // missing.
            return weights <= 1e-9 ? double.NaN : sum / weights;
        }

        private static void Blend(double height, double weight, ref double sum, ref double weights)
        {
            if (double.IsNaN(height))
            {
                return;
            }

            sum += height * weight;
            weights += weight;
        }

        private double Pixel(long globalX, long globalY)
        {
            long span = (long)WebMercator.TileSize << Zoom;
            // Columns wrap around the world; rows are clamped at the poles.
            globalX = ((globalX % span) + span) % span;
            globalY = Math.Max(0, Math.Min(span - 1, globalY));

            int tileX = (int)(globalX / WebMercator.TileSize);
            int tileY = (int)(globalY / WebMercator.TileSize);
            float[] heights;

            if (!_tiles.TryGetValue(Key(tileX, tileY), out heights))
            {
                return double.NaN;
            }

            return heights[(int)(globalY % WebMercator.TileSize) * WebMercator.TileSize + (int)(globalX % WebMercator.TileSize)];
        }

        private static long Key(int x, int y)
        {
            // Row in the high 32 bits, column in the low, so each tile has its own key.
            return ((long)y << 32) | unchecked((uint)x);
        }
    }
}
