using System;

namespace LannoRex.Core
{
    // What one small square of a frame looks like, and how much two squares differ,
    // for telling which frame shows the impact.
    //
    // The zone is sampled as grayscale, and pixels take no notice of where they
    // are - an impact happens wherever the ball is. This does no searching; that is
    // SwingClipTiming's.
    public static class SwingFrameSignature
    {
        public const int ThumbWidth = 32;   // 32*18 = 576 bytes a frame
        public const int ThumbHeight = 18;

        // The zone compared: the middle two fifths across, and from halfway down the
        // frame to 95% of its height.
        public const double ZoneLeft = 0.30;
        public const double ZoneRight = 0.70;
        public const double ZoneTop = 0.50;
        public const double ZoneBottom = 0.95;

        // The zone's signature, and the whole frame's average lightness 0..1.
        // Null for a buffer too small for the size given.
        public static byte[] Of(byte[] rgba, int width, int height, bool bottomUp, out float brightness)
        {
            brightness = 0f;
            // The width and height decide the buffer size, 4 bytes per pixel; rgba order is
            // assumed by Luma.
            if (rgba == null || width <= 0 || height <= 0 || rgba.Length < width * height * 4) return null;

            // Lightness from a sparse grid over the whole frame.
            long sum = 0;
            var samples = 0;
            // The step gives about 64 x 36 samples on a large frame, and every pixel on a small
            // one.
            var stepX = Math.Max(1, width / (ThumbWidth * 2));
            var stepY = Math.Max(1, height / (ThumbHeight * 2));
            for (var y = 0; y < height; y += stepY)
            {
                var offset = y * width * 4;
                for (var x = 0; x < width; x += stepX)
                {
                    var p = offset + x * 4;
                    sum += Luma(rgba[p], rgba[p + 1], rgba[p + 2]);
                    samples++;
                }
            }
            // The sampled rows are read top to bottom without the bottomUp flip; the average is
            // the same either way.
            brightness = samples > 0 ? (float)((double)sum / samples / 255.0) : 0f;

            // The zone, one pixel from the middle of each cell.
            var signature = new byte[ThumbWidth * ThumbHeight];
            var left = (int)(ZoneLeft * width);
            // Kept at least one pixel wide and tall so a tiny frame still has a zone.
            var right = Math.Max(left + 1, (int)(ZoneRight * width));
            var top = (int)(ZoneTop * height);
            var bottom = Math.Max(top + 1, (int)(ZoneBottom * height));
            for (var row = 0; row < ThumbHeight; row++)
            {
                // The row's start plus half a cell, e.g. zone rows 540..1026 give cells 27 tall
                // and a first sample at 553.
                var y = Math.Min(height - 1, top + (bottom - top) * row / ThumbHeight + (bottom - top) / (ThumbHeight * 2));
                // A bottom-up buffer stores row 0 at the bottom, so the zone is read from the
                // flipped row.
                var sourceY = bottomUp ? height - 1 - y : y;
                for (var col = 0; col < ThumbWidth; col++)
                {
                    var x = Math.Min(width - 1, left + (right - left) * col / ThumbWidth + (right - left) / (ThumbWidth * 2));
                    var p = (sourceY * width + x) * 4;
                    signature[row * ThumbWidth + col] = Luma(rgba[p], rgba[p + 1], rgba[p + 2]);
                }
            }
            return signature;
        }

        // Mean absolute difference, 0..1.
        public static float Difference(byte[] a, byte[] b)
        {
            // Buffers that differ in size, or are missing, count as no change rather than an
            // error.
            if (a == null || b == null || a.Length != b.Length || a.Length == 0) return 0f;
            long sum = 0;
            for (var i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
            return (float)((double)sum / a.Length / 255.0);
        }

        /// <summary>
        /// Weights 77+150+29 = 256, so the shift by 8 divides back and white gives 255.
        /// </summary>
        private static byte Luma(byte r, byte g, byte b) => (byte)((r * 77 + g * 150 + b * 29) >> 8);
    }
}
