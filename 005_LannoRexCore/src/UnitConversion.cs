/*
 * Converts between metric and imperial units with fixed factors, each pair of functions
 * multiplying one way and dividing the other by the same constant, and maps a chosen DistanceUnit
 * to or from metres.
 */
using System;

namespace LannoRex.Core
{
    /// <summary>
    /// Pure conversions between metric and imperial units.
    /// </summary>
    public static class UnitConversion
    {
        public const double MetersPerYard = 0.9144;
        public const double MetersPerFoot = 0.3048;
        public const double MpsPerMph = 0.44704;
        /// <summary>
        /// One revolution is 2π radians and a minute is 60 seconds, so 3000 rpm gives 3000 × 2π /
        /// 60 ≈ 314.16 rad/s.
        /// </summary>
        public const double RadPerSecPerRpm = (2.0 * Math.PI) / 60.0;
        public const double RadPerDeg = Math.PI / 180.0;

        public static double MphToMps(double mph) { return mph * MpsPerMph; }
        public static double MpsToMph(double mps) { return mps / MpsPerMph; }
        public static double YardsToMeters(double yards) { return yards * MetersPerYard; }
        public static double MetersToYards(double meters) { return meters / MetersPerYard; }
        public static double FeetToMeters(double feet) { return feet * MetersPerFoot; }
        public static double MetersToFeet(double meters) { return meters / MetersPerFoot; }
        public static double RpmToRadPerSec(double rpm) { return rpm * RadPerSecPerRpm; }
        public static double RadPerSecToRpm(double radPerSec) { return radPerSec / RadPerSecPerRpm; }
        public static double DegToRad(double degrees) { return degrees * RadPerDeg; }
        public static double RadToDeg(double radians) { return radians / RadPerDeg; }

        /// <summary>
        /// For example, 212 °F gives (212 − 32) × 5 / 9 = 100 °C, and CelsiusToFahrenheit turns 100
        /// back into 212.
        /// </summary>
        public static double FahrenheitToCelsius(double fahrenheit)
        {
            return (fahrenheit - 32.0) * 5.0 / 9.0;
        }

        public static double CelsiusToFahrenheit(double celsius)
        {
            return celsius * 9.0 / 5.0 + 32.0;
        }

        /// <summary>
        /// Only Yards converts; Meters, or any other value cast to DistanceUnit, passes through
        /// unchanged, so 100 m reads as about 109.36 in yards or as 100 in metres.
        /// </summary>
        public static double MetersTo(DistanceUnit unit, double meters)
        {
            return unit == DistanceUnit.Yards ? MetersToYards(meters) : meters;
        }

        public static double ToMeters(DistanceUnit unit, double value)
        {
            return unit == DistanceUnit.Yards ? YardsToMeters(value) : value;
        }
    }
}
