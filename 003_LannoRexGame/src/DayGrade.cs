using System;

namespace LannoRex.Game
{
    /// <summary>
    /// The day's colour grade as deltas off the scene's own: white balance, contrast, saturation
    /// and exposure, and the split-toning colours (mid-grey, 0.5 a channel, leaves a tone alone).
    /// Drawn from the sun's height, the cloud and the rain.
    /// </summary>
    public readonly struct DayGrade
    {
        private static readonly (double Red, double Green, double Blue) Grey = (0.5, 0.5, 0.5);

        public DayGrade(double temperature, double contrast, double saturation, double exposure,
            (double Red, double Green, double Blue) splitShadows, (double Red, double Green, double Blue) splitHighlights)
        {
            Temperature = temperature;
            Contrast = contrast;
            Saturation = saturation;
            Exposure = exposure;
            SplitShadows = splitShadows;
            SplitHighlights = splitHighlights;
        }

        /// <summary>No change at all: the scene's own look.</summary>
        public static DayGrade None => new DayGrade(0, 0, 0, 0, Grey, Grey);

        public double Temperature { get; }
        public double Contrast { get; }
        public double Saturation { get; }
        public double Exposure { get; }
        public (double Red, double Green, double Blue) SplitShadows { get; }
        public (double Red, double Green, double Blue) SplitHighlights { get; }

        /// <summary>Whether the grade changes nothing.</summary>
        public bool IsNone => Temperature == 0 && Contrast == 0 && Saturation == 0 && Exposure == 0
                              && SplitShadows == Grey && SplitHighlights == Grey;

        /// <summary>
        /// The grade for a sun this many degrees up, under this much overcast and rain (0 to 1).
        /// A low sun warms and deepens the day, the morning's a little cooler than the evening's,
        /// with blue shadows and golden highlights; cloud takes the warmth, contrast and colour out,
        /// and rain takes more and darkens it; a sun under the horizon leaves a cool, dim dusk.
        /// </summary>
        public static DayGrade For(double elevationDegrees, double overcast, double rain, bool morning)
        {
            overcast = Math.Max(0, Math.Min(1, overcast));
            rain = Math.Max(0, Math.Min(1, rain));
            // 1 at the horizon, falling to 0 once the sun is 30 degrees up.
            double low = 1 - Math.Max(0, Math.Min(1, elevationDegrees / 30.0));
            // 1 once the sun is 6 degrees under the horizon.
            double dusk = Math.Max(0, Math.Min(1, -elevationDegrees / 6.0));
            double clear = 1 - overcast;

            double golden = low * (1 - dusk) * clear;
            double temperature = golden * (morning ? 10 : 18) - 12 * dusk - 6 * overcast;
            double contrast = golden * 8 - 10 * overcast - 4 * rain;
            double saturation = golden * 10 - 18 * overcast - 10 * rain - 15 * dusk;
            double exposure = -0.15 * overcast - 0.25 * rain - 0.6 * dusk;
            double tone = 0.06 * golden;
            return new DayGrade(temperature, contrast, saturation, exposure,
                (0.5 - tone, 0.5, 0.5 + tone), (0.5 + tone, 0.5 + tone / 2, 0.5 - tone));
        }
    }
}
