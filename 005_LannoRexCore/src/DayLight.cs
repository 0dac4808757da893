using System;

namespace LannoRex.Core {
    /// <summary>
    /// The evening light: the clock hour of golden hour at a place and day, and how the sun is
    /// drawn and lit when it stands low.
    /// </summary>
    public static class DayLight {
        private const double DegToRad = Math.PI / 180.0;
        /// <summary>
        /// The sun's elevation golden hour is taken at, in degrees above the horizon.
        /// </summary>
        public const double GoldenHourDegrees = 6.0;
        /// <summary>
        /// The lowest the sun is drawn, so the course is never lit from below the horizon.
        /// </summary>
        public const double LowestDrawnDegrees = 2.0;

        /// <summary>
        /// The local clock hour in the evening when the sun sinks to <see cref="GoldenHourDegrees"/>
        /// at a latitude and day, with noon halfway between sunrise and sunset as
        /// <see cref="SolarPosition.SolarHour"/> has it. Where the sun never crosses that height, an
        /// hour before sunset, never before sunrise.
        /// </summary>
        public static double GoldenHourClock(double latitudeDegrees, int dayOfYear, double sunriseHour, double sunsetHour) {
            double latitude = Math.Max(-89, Math.Min(89, latitudeDegrees)) * DegToRad;
            double declination = 23.44 * DegToRad * Math.Sin(Math.PI * 2.0 * (284 + dayOfYear) / 365.0);
            // The hour angle at which sin(elevation) = sin(lat)·sin(dec) + cos(lat)·cos(dec)·cos(H).
            double cosHour = (Math.Sin(GoldenHourDegrees * DegToRad) - Math.Sin(latitude) * Math.Sin(declination))
                / (Math.Cos(latitude) * Math.Cos(declination));
            double fallback = sunsetHour > sunriseHour ? Math.Max(sunriseHour, sunsetHour - 1.0) : sunsetHour;
            if (sunsetHour <= sunriseHour || cosHour <= -1.0 || cosHour >= 1.0) return fallback;
            // Example: latitude 40 on day 172 puts 6° at about 6.8 h after solar noon, so sunrise
            // 6 and sunset 20 give 19.8.
            double solar = 12.0 + Math.Acos(cosHour) / DegToRad / 15.0;
            double clock = solar + (sunriseHour + sunsetHour) / 2.0 - 12.0;
            return Math.Max(sunriseHour, Math.Min(sunsetHour, clock));
        }

        /// <summary>
        /// The elevation the sun is drawn at: never below <see cref="LowestDrawnDegrees"/>, and in
        /// golden hour no higher than <see cref="GoldenHourDegrees"/>.
        /// </summary>
        public static double DrawnSunDegrees(double elevationDegrees, bool goldenHour) {
            double drawn = Math.Max(LowestDrawnDegrees, elevationDegrees);
            return goldenHour ? Math.Min(GoldenHourDegrees, drawn) : drawn;
        }

        /// <summary>
        /// How much a low sun's light is lifted, so ground it only grazes is not left dark: 1.5 at
        /// the horizon, falling evenly to 1 at 30° and above.
        /// </summary>
        public static double GrazingLift(double elevationDegrees) {
            double low = 1.0 - Math.Max(0.0, Math.Min(1.0, elevationDegrees / 30.0));
            return 1.0 + 0.5 * low;
        }
    }
}
