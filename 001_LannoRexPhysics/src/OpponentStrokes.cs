/*
 * Estimates how many strokes a player needs to hole out from a distance in meters and a lie. Tour
 * turns the distance into yards, or into feet on the green, and reads the matching row by linear
 * interpolation in Along. ShareLeft gives a weight that grows with distance, and Expected scales
 * it by the handicap and adds it to the tour figure. All tables are read-only and shared, so the
 * class holds no state that changes.
 */
using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// What you should expect a player to finish a hole in, from where the ball lies.
    /// A tour row per surface, widened by the handicap for the share of the gap still left,
    /// and more again out of sand.
    /// </summary>
    public static class OpponentStrokes
    {
        /// <summary>
        /// Applied only when the lie is Bunker, so a handicap widening of 1.0 stroke there becomes
        /// 1.33.
        /// </summary>
        public const double SandCostsAmateursMore = 1.33;

        // Expected strokes left from a distance and a surface. Yards, except on the green
        // where feet.
        private static readonly double[] s_yards = {
            0, 20, 40, 60, 80, 100, 120, 140, 160, 180, 200, 220, 240, 260, 280, 300, 320, 340, 360, 380, 400, 420, 440, 460, 480, 500, 520, 540, 560, 580, 600 };
        /// <summary>
        /// Read only for a Tee lie with fromTee set; like the other yard rows, it pairs index by
        /// index with s_yards.
        /// </summary>
        private static readonly double[] s_tee = {
            2.0, 2.4, 2.6, 2.7, 2.75, 2.92, 2.99, 2.97, 2.99, 3.05, 3.12, 3.17, 3.25, 3.45, 3.65, 3.71, 3.79, 3.86, 3.92, 3.96, 3.99, 4.02, 4.08, 4.17, 4.28, 4.41, 4.54, 4.65, 4.74, 4.79, 4.82 };
        private static readonly double[] s_fairway = {
            2.0, 2.4, 2.6, 2.7, 2.75, 2.80, 2.85, 2.91, 2.98, 3.08, 3.19, 3.32, 3.45, 3.58, 3.69, 3.78, 3.84, 3.88, 3.95, 4.03, 4.11, 4.15, 4.20, 4.29, 4.40, 4.53, 4.66, 4.78, 4.86, 4.91, 4.94 };
        private static readonly double[] s_rough = {
            2.15, 2.59, 2.78, 2.91, 2.96, 3.02, 3.08, 3.15, 3.23, 3.31, 3.42, 3.53, 3.64, 3.74, 3.83, 3.90, 3.95, 4.02, 4.11, 4.21, 4.30, 4.34, 4.39, 4.48, 4.59, 4.72, 4.85, 4.97, 5.05, 5.10, 5.13 };
        private static readonly double[] s_sand = {
            2.20, 2.53, 2.82, 3.15, 3.24, 3.23, 3.21, 3.22, 3.28, 3.40, 3.55, 3.70, 3.84, 3.93, 4.00, 4.04, 4.12, 4.26, 4.41, 4.55, 4.69, 4.73, 4.78, 4.87, 4.98, 5.11, 5.24, 5.36, 5.44, 5.49, 5.52 };
        private static readonly double[] s_recovery = {
            3.00, 3.20, 3.40, 3.55, 3.70, 3.80, 3.78, 3.80, 3.81, 3.82, 3.87, 3.92, 3.97, 4.03, 4.10, 4.20, 4.31, 4.44, 4.56, 4.66, 4.75, 4.79, 4.84, 4.93, 5.04, 5.17, 5.30, 5.42, 5.50, 5.55, 5.58 };
        /// <summary>
        /// Green distances in feet, paired with s_green; both rows have 17 points.
        /// </summary>
        private static readonly double[] s_feet = {
            0, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 30, 40, 50, 60, 90 };
        private static readonly double[] s_green = {
            1.00, 1.01, 1.04, 1.13, 1.23, 1.34, 1.42, 1.50, 1.56, 1.61, 1.78, 1.87, 1.98, 2.06, 2.14, 2.21, 2.40 };

        public static double Expected(double distanceMeters, SurfaceType lie, double handicap,
                                      bool fromTee = false)
        {
            double tour = Tour(distanceMeters, lie, fromTee);
            // Handicaps below -5 are raised to -5, which adds nothing; handicap 13 gives (13+5)/18
            // = 1.0, so 400 yards off the green adds 1.0 stroke.
            double better = (Math.Max(-5.0, handicap) + 5.0) / 18.0 * ShareLeft(distanceMeters, lie);
            if (lie == SurfaceType.Bunker) better *= SandCostsAmateursMore;
            return tour + better;
        }

        public static double Tour(double distanceMeters, SurfaceType lie, bool fromTee = false)
        {
            // A NaN or negative distance reads as zero, which gives the first value in the row.
            double m = Math.Max(0, double.IsNaN(distanceMeters) ? 0 : distanceMeters);
            if (lie == SurfaceType.Green) return Along(s_feet, s_green, UnitConversion.MetersToFeet(m));
            double y = UnitConversion.MetersToYards(m);
            switch (lie)
            {
                // A Tee lie without fromTee reads the fairway row.
                case SurfaceType.Tee:     return Along(s_yards, fromTee ? s_tee : s_fairway, y);
                case SurfaceType.Rough:   return Along(s_yards, s_rough, y);
                case SurfaceType.Bunker:  return Along(s_yards, s_sand, y);
                case SurfaceType.Native:  return Along(s_yards, s_recovery, y);
                // Fairway and every lie not named above share the fairway row.
                default:                  return Along(s_yards, s_fairway, y);
            }
        }

        // The share of a stroke per handicap step still left at this distance: small on
        // the green, growing with yards off it.
        public static double ShareLeft(double distanceMeters, SurfaceType lie)
        {
            double m = Math.Max(0, double.IsNaN(distanceMeters) ? 0 : distanceMeters);
            // Runs from 0.02 at the hole to 0.08 at 40 feet, then stays there.
            if (lie == SurfaceType.Green) return 0.02 + 0.06 * Math.Min(1, UnitConversion.MetersToFeet(m) / 40.0);
            double y = UnitConversion.MetersToYards(m);
            // Gives 0.2 at zero yards and 1.0 at 400 yards, and reaches the 1.3 cap near 596
            // yards.
            return Math.Min(1.3, 0.2 + 0.8 * Math.Pow(y / 400.0, 0.8));
        }

        private static double Along(double[] x, double[] y, double at)
        {
            // Short of the first point the first value holds.
            if (at <= x[0]) return y[0];
            for (int i = 1; i < x.Length; i++)
                if (at <= x[i]) return y[i - 1] + (y[i] - y[i - 1]) * (at - x[i - 1]) / (x[i] - x[i - 1]);
            int last = x.Length;
            // Past the last point the final segment's slope carries on. On the fairway that is
            // 0.03/20 per yard, so 700 yards gives 5.09.
            double slope = (y[last - 1] - y[last - 2]) / (x[last - 1] - x[last - 2]);
            return y[last - 1] + slope * (at - x[last - 1]);
        }
    }
}
