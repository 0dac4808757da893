using System;
using System.Threading.Tasks;

namespace LannoRex.Game
{
    /// <summary>The surface to ride: a handful of sine trains, their gradient, and a grain field.</summary>
    public static class SeaWaves
    {
        public const int Size = 512;
        const int Trains = 72;

        public const float SteepestSlope = 0.45f;

        /// <summary>A tileable RGBA pattern: R and G the surface's slope, B a grain field, A the
        /// surface's height, each scaled to its own full range.</summary>
        public static byte[] Pattern(int size, int seed)
        {
            // Must be a power of two, 8 or more; the check size & (size - 1) is zero only for
            // powers of two.
            if (size < 8 || (size & (size - 1)) != 0) throw new ArgumentOutOfRangeException(nameof(size), "A power of two, 8 or more.");
            var random = new Random(seed);

            // Wavelengths skewed towards the short end, directions within 0.75 rad either side of x.
            var alongX = new int[Trains];
            var alongY = new int[Trains];
            var height = new float[Trains];
            var phase = new float[Trains];
            for (int i = 0; i < Trains; i++)
            {
                double fraction = random.NextDouble();
                // Squaring the draw weights wavelengths towards the short end: 2 to 47, e.g. a
                // draw of 0.5 gives 2 + 11 = 13.
                int wavelength = 2 + (int)(46 * fraction * fraction);
                double direction = ((random.NextDouble() + random.NextDouble()) - 1.0) * 0.75;
                alongX[i] = wavelength;
                // Both counts are integers, so every train wraps whole numbers of times across the
                // tile and the pattern tiles.
                alongY[i] = (int)Math.Round(wavelength * Math.Tan(direction));
                double wavenumber = Math.Sqrt((double)alongX[i] * alongX[i] + (double)alongY[i] * alongY[i]);
                // Amplitude falls off as the wavenumber to the power -1.35.
                height[i] = (float)((0.6 + 0.8 * random.NextDouble()) / Math.Pow(wavenumber, 1.35));
                phase[i] = (float)(random.NextDouble() * 2 * Math.PI);
            }

            var levels = new float[size * size];
            var leanX = new float[size * size];
            var leanY = new float[size * size];
            // Rows are independent and each writes only its own entries, so they run in parallel.
            Parallel.For(0, size, y =>
            {
                for (int x = 0; x < size; x++)
                {
                    float level = 0, gradX = 0, gradY = 0;
                    for (int i = 0; i < Trains; i++)
                    {
                        double angle = 2 * Math.PI * (alongX[i] * (x + 0.5) + alongY[i] * (y + 0.5)) / size + phase[i];
                        var cos = (float)Math.Cos(angle);
                        var sin = (float)Math.Sin(angle);
                        var heave = 0.5f + 0.5f * sin;
                        // The height is taken as heave to the power 1.5.
                        var rootHeave = (float)Math.Sqrt(heave);
                        // Sharpened crests: the height goes as heave to the power 1.5.
                        level += height[i] * (2f * heave * rootHeave - 1f);
                        // The derivative of 2·heave^1.5 is 1.5·sqrt(heave)·cos times the angle's
                        // rate 2π·along/size; the missing 1/size only rescales, and rescaling is
                        // removed by the normalisation below.
                        float ridge = height[i] * 1.5f * rootHeave * cos * (float)(2 * Math.PI);
                        gradX += ridge * alongX[i];
                        gradY += ridge * alongY[i];
                    }
                    int at = y * size + x;
                    levels[at] = level;
                    leanX[at] = gradX;
                    leanY[at] = gradY;
                }
            });

            // Each scaled to its own full range; the floor keeps a flat surface from dividing by zero.
            float maxLean = 1e-6f, maxLevel = 1e-6f;
            for (int i = 0; i < levels.Length; i++)
            {
                maxLean = Math.Max(maxLean, Math.Max(Math.Abs(leanX[i]), Math.Abs(leanY[i])));
                maxLevel = Math.Max(maxLevel, Math.Abs(levels[i]));
            }

            var grain = WeatherLook.TileableNoise(size, seed + 17);
            var pattern = new byte[size * size * 4];
            for (int i = 0; i < levels.Length; i++)
            {
                // Signed values map into 1..255 with 128 as zero.
                pattern[i * 4] = (byte)Math.Round(128 + 127 * leanX[i] / maxLean);
                pattern[i * 4 + 1] = (byte)Math.Round(128 + 127 * leanY[i] / maxLean);
                pattern[i * 4 + 2] = (byte)Math.Round(255 * Math.Max(0f, Math.Min(1f, grain[i])));
                pattern[i * 4 + 3] = (byte)Math.Round(128 + 127 * levels[i] / maxLevel);
            }
            return pattern;
        }
    }
}
