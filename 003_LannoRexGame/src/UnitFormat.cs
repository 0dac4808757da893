/*
 * Turns internal SI values (meters, meters per second, radians) into fixed-format strings for
 * display, converting to the player's unit only here. Every number is printed with the invariant
 * culture, so the decimal mark is always a period. Any unit other than Yards takes the metric
 * branch. The offline and direction helpers add a side letter only when the rounded number would
 * read above zero.
 */
using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>Runtime display formatting. Internal meters are converted only at the edge.</summary>
    public static class UnitFormat
    {
        static readonly CultureInfo s_culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// The format string is built from decimals, so 2 gives "F2" and 0 gives a whole number,
        /// and the suffix follows the same Yards test.
        /// </summary>
        public static string Distance(double meters, DistanceUnit unit, int decimals = 1)
        {
            double value = UnitConversion.MetersTo(unit, meters);
            return value.ToString("F" + decimals, s_culture) + (unit == DistanceUnit.Yards ? " YD" : " M");
        }

        public static string Offline(double meters, DistanceUnit unit)
        {
            double value = UnitConversion.MetersTo(unit, Math.Abs(meters));
            string suffix = unit == DistanceUnit.Yards ? " YD" : " M";
            // Below 0.05 the F1 output would round to 0.0 anyway, so the side letter is dropped
            // rather than putting R or L on a zero.
            if (value < 0.05d) return "0.0" + suffix;
            // The sign of the raw input picks the side: a positive value reads R and a negative
            // one reads L.
            return value.ToString("F1", s_culture) + suffix + (meters > 0.0 ? " R" : " L");
        }

        public static string WindSpeed(double metersPerSecond, DistanceUnit unit)
        {
            // Multiplying by 3.6 turns meters per second into kilometers per hour, so 10 m/s reads
            // "36 KM/H".
            return unit == DistanceUnit.Yards
                ? UnitConversion.MpsToMph(metersPerSecond).ToString("F0", CultureInfo.InvariantCulture) + " MPH"
                : (metersPerSecond * 3.6).ToString("F0", CultureInfo.InvariantCulture) + " KM/H";
        }

        public static string ShortDistance(double meters, DistanceUnit unit)
        {
            return unit == DistanceUnit.Yards
                ? UnitConversion.MetersToFeet(meters).ToString("F1", s_culture) + " FT"
                : meters.ToString("F2", s_culture) + " M";
        }

        public static string ShortOffline(double meters, DistanceUnit unit)
        {
            double magnitude = Math.Abs(meters);
            string text = ShortDistance(magnitude, unit);
            // Each threshold matches its branch's rounding. Metric prints two decimals, so 0.004 m
            // gives 0.04 < 0.05 and reads "0.00 M" with no side. Imperial checks the feet value
            // against its one decimal.
            bool seeable = unit == DistanceUnit.Yards
                ? UnitConversion.MetersToFeet(magnitude) >= 0.05d
                : magnitude * 10.0d >= 0.05d;
            return seeable ? text + (meters > 0.0 ? " R" : " L") : text;
        }

        public static string Height(double meters, DistanceUnit unit)
        {
            return unit == DistanceUnit.Yards
                ? UnitConversion.MetersToFeet(meters).ToString("F0", s_culture) + " FT"
                : meters.ToString("F1", s_culture) + " M";
        }

        public static string Speed(double metersPerSecond, DistanceUnit unit)
        {
            return unit == DistanceUnit.Yards
                ? UnitConversion.MpsToMph(metersPerSecond).ToString("F1", s_culture) + " MPH"
                : (metersPerSecond * 3.6).ToString("F1", s_culture) + " KM/H";
        }
        public static string Angle(double radians)
        {
            return UnitConversion.RadToDeg(radians).ToString("F1", s_culture) + "°";
        }

        public static string Direction(double radians)
        {
            double degrees = UnitConversion.RadToDeg(radians);
            // As in Offline, an angle that would print 0.0° gets no side letter, and positive
            // degrees read R.
            if (Math.Abs(degrees) < 0.05d) return "0.0°";
            return Math.Abs(degrees).ToString("F1", s_culture) + "° " + (degrees > 0.0 ? "R" : "L");
        }

        public static string Spin(double radPerSec)
        {
            return UnitConversion.RadPerSecToRpm(radPerSec).ToString("F0", s_culture) + " RPM";
        }
    }
}
