using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// The figures the hole flag shows: what the shot plays like and how much
    /// the green climbs or falls.
    public static class HoleNoteText
    {
        public const double LeastClimbFeet = 3d;
        public const double LeastClimbMeters = 1d;

        /// The "PLAYS nnn" figure, empty when the play is just the distance.
        /// Plays at exactly the distance reads as nothing, same rule as the
        /// shot callout - and because it's rounded the same way the numbers
        /// are shown, "Plays like 149" backed by a distance of "149.0" -
        /// centimetres apart - is never shown.
        public static string PlaysLike(double? playsLikeMeters, double distanceMeters, DistanceUnit unit)
        {
            // A missing or NaN plays-like figure says nothing. A NaN distance is not checked here.
            if (playsLikeMeters == null || double.IsNaN(playsLikeMeters.Value)) return string.Empty;
            double plays = Math.Round(UnitConversion.MetersTo(unit, playsLikeMeters.Value));
            // Both sides are rounded in the shown unit before comparing, so 136.2 m plays-like
            // against 136.0 m distance both come to 149 yd and say nothing.
            double dist = Math.Round(UnitConversion.MetersTo(unit, distanceMeters));
            return plays != dist ? "PLAYS " + plays.ToString("F0", CultureInfo.InvariantCulture) : string.Empty;
        }

        /// +1 when the green is higher, -1 when it is lower - and 0 when there is
        /// no climb worth saying, in the units the flag shows it in.
        public static int ClimbSign(double climbMeters, DistanceUnit unit)
        {
            double shown = Shown(climbMeters, unit);
            // 3 ft is the least climb worth saying while the flag shows feet;
            // in metres the least is a whole metre.
            double least = unit == DistanceUnit.Yards ? LeastClimbFeet : LeastClimbMeters;
            // The test runs on the rounded figure, so a climb of 2.6 ft shows as 3 FT and is said.
            // A metric climb of 0.95 m rounds to 1.0 and is said too, while 0.94 m rounds to 0.9
            // and is not.
            return Math.Abs(shown) < least ? 0 : Math.Sign(shown);
        }

        /// The climb line's figure, empty when there is none worth saying.
        public static string Climb(double climbMeters, DistanceUnit unit)
        {
            if (ClimbSign(climbMeters, unit) == 0) return string.Empty;
            // Only the sign carries up or down, so the text is always the magnitude.
            double shown = Math.Abs(Shown(climbMeters, unit));
            return unit != DistanceUnit.Yards
                ? shown.ToString("F1", CultureInfo.InvariantCulture) + " M"
                : shown.ToString("F0", CultureInfo.InvariantCulture) + " FT";
        }

        /// The figure the flag actually shows: the climb in the display's own
        /// units, rounded as the line shows it - so the flag decides whether to
        /// say anything from the numbers it will say. Metric keeps a decimal:
        /// an average climb is small in metres (11 ft is 3.4 m) and rounding to
        /// a whole metre would erase most of them.
        private static double Shown(double climbMeters, DistanceUnit unit)
        {
            // Metric keeps one decimal rounded away from zero, so 0.25 m shows as 0.3. Feet take
            // Math.Round's default banker's rounding, so 2.5 ft shows as 2 and is too small to
            // say.
            return unit != DistanceUnit.Yards
                ? Math.Round(climbMeters, 1, MidpointRounding.AwayFromZero)
                : Math.Round(UnitConversion.MetersToFeet(climbMeters));
        }
    }
}
