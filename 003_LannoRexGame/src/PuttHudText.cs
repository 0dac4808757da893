using System;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// The putting readout's words, kept free of Unity objects so a unit test can check
    /// them directly. Putting shows both numbers - how far, and how the ball is moving.
    /// </summary>
    public static class PuttHudText
    {
        /// <summary>
        /// The longest putt worth reading; past this the readout does not show.
        /// </summary>
        public const double LongestReadMeters = 36.6;

        /// <summary>The adjusted length to aim at: how far the putt plays.</summary>
        public static string PlaysLike(PuttRead read, DistanceUnit unit)
        {
            // Null read gives an empty string, so the caller can bind it straight to a label.
            return read == null ? string.Empty : PuttLength(read.PlaysLikeMeters, unit);
        }

        /// <summary>
        /// Yards mode shows feet, rounded to whole feet; metres keep one decimal, e.g. 3.05 m gives
        /// "10 FT" or "3.0 M" (F1 at the invariant culture).
        /// </summary>
        public static string PuttLength(double meters, DistanceUnit unit)
        {
            // Putts are metres, or feet.
            return unit == DistanceUnit.Yards
                ? Math.Round(UnitConversion.MetersToFeet(meters)).ToString("F0", CultureInfo.InvariantCulture) + " FT"
                : meters.ToString("F1", CultureInfo.InvariantCulture) + " M";
        }

        /// <summary>How far off line to aim, and which way. Inches while it is under a foot,
        /// centimetres while it is under a metre.</summary>
        public static string Line(PuttRead read, DistanceUnit unit)
        {
            if (read == null) return string.Empty;
            if (read.IsStraight) return "STRAIGHT";

            // Positive offset means aim right; zero or negative shows as left.
            double off = Math.Abs(read.AimOffsetMeters);
            string side = read.AimOffsetMeters > 0 ? " R" : " L";
            if (unit == DistanceUnit.Yards)
            {
                double inches = UnitConversion.MetersToFeet(off) * 12.0;
                // Under 12 inches shows whole inches, never below 1, so a tiny break reads "1 IN",
                // not "0 IN"; e.g. 0.1 m is about 3.9 in and shows "4 IN R".
                return inches < 12.0
                    ? Math.Max(1, Math.Round(inches)).ToString("F0", CultureInfo.InvariantCulture) + " IN" + side
                    : (inches / 12.0).ToString("F1", CultureInfo.InvariantCulture) + " FT" + side;
            }
            // Metric works the same way: 0.004 m shows "1 CM", 0.35 m "35 CM", 1.24 m "1.2 M".
            return off < 1.0
                ? Math.Max(1, Math.Round(off * 100)).ToString("F0", CultureInfo.InvariantCulture) + " CM" + side
                : off.ToString("F1", CultureInfo.InvariantCulture) + " M" + side;
        }

        public static string Speed(PuttRead read, DistanceUnit unit)
        {
            // Metric speed is m/s times 3.6, e.g. 1.5 m/s shows "5.4 KM/H".
            return read == null ? string.Empty
                : unit == DistanceUnit.Yards
                    ? UnitConversion.MpsToMph(read.SpeedMps).ToString("F1", CultureInfo.InvariantCulture) + " MPH"
                    : (read.SpeedMps * 3.6).ToString("F1", CultureInfo.InvariantCulture) + " KM/H";
        }

        /// <summary>
        /// The whole putt in one line: the plays-like length and the speed.
        /// </summary>
        public static string Pace(PuttRead read, DistanceUnit unit)
        {
            return read == null ? string.Empty
                : PlaysLike(read, unit) + "   ·   " + Speed(read, unit);
        }

        /// <summary>
        /// The line under the tile: the speed, or just its name while there is no read.
        /// </summary>
        public static string PaceLabel(PuttRead read, DistanceUnit unit)
            => read == null ? "PACE" : "PACE  ·  " + Speed(read, unit);

        /// <summary>
        /// When the readout builds and shows: on the green or with the putter in hand, with a
        /// distance from 0.15 m up to the read's range. Unwanted always hides it.
        /// </summary>
        public static bool Reads(bool onGreen, bool putterInHand, double distanceMeters, bool wanted)
            => wanted && (onGreen || putterInHand)
               && distanceMeters >= 0.15 && distanceMeters <= LongestReadMeters;
    }
}
