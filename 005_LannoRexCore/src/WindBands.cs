namespace LannoRex.Core
{
    /// <summary>
    /// The speed and direction a wind level means, shared by the shot feel and the wind read-out.
    /// </summary>
    public static class WindBands
    {
        /// <summary>
        /// The steady wind a Wind level plays, as a range in meters per second.
        /// </summary>
        /// <remarks>
        /// The ranges touch but do not overlap, so a level changes which band a venue is in
        /// rather than nudging it inside one. Any other level is calm.
        /// </remarks>
        public static void Range(WindLevel level, out double minMps, out double maxMps)
        {
            switch (level)
            {
                case WindLevel.Light:
                    minMps = 0.9;
                    maxMps = 3.6;
                    return;
                case WindLevel.Breezy:
                    minMps = 3.6;
                    maxMps = 7.2;
                    return;
                case WindLevel.Strong:
                    minMps = 7.2;
                    maxMps = 11.2;
                    return;
                // Calm and any undefined level give a zero band, so Draw returns a speed of zero.
                default:
                    minMps = 0.0;
                    maxMps = 0.0;
                    return;
            }
        }

        /// <summary>
        /// One draw of a level's wind: a speed from its band and a heading anywhere in the compass.
        /// </summary>
        /// <remarks>
        /// The two draws in [0, 1] are handed in rather than made here, so a test can pin both
        /// ends of the band.
        /// </remarks>
        public static void Draw(WindLevel level, double unitA, double unitB, out double speedMps, out double headingRad)
        {
            double minMps, maxMps;
            Range(level, out minMps, out maxMps);
            // unitA is used as given; a draw outside [0, 1] lands outside the band.
            speedMps = minMps + (maxMps - minMps) * unitA;
            // unitB of 1 gives 2π, the same heading as 0.
            headingRad = unitB * 2.0 * System.Math.PI;
        }
    }
}
