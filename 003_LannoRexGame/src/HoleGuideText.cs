using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// The guide under the distance chips (PRACTICE-7): the distance to each hazard the shot line
    /// crosses with its carry, then the front and back of the green. Pure, read-only, no engine.
    /// </summary>
    public static class HoleGuideText
    {
        /// <summary>
        /// The most hazards the line crosses that are worth naming; anything too far past the
        /// hole is not.
        /// </summary>
        public const int MostHazards = 3;

        /// <summary>Hazards past the pin further than this are on a line they will never be aimed at.</summary>
        public const double BeyondTheHole = 20.0;

        const string Gap = "   ";
        const string Dot = "  \u00b7  ";

        /// <summary>
        /// PRACTICE-14: the club under the ball, named with the distance it would carry now, for the
        /// guide (RANGE-4). Empty for the putter or a carry under a meter.
        /// </summary>
        public static string ClubLine(Club club, double carryMeters, DistanceUnit unit,
                                      SwingLength swing = SwingLength.Full)
        {
            // The negated comparison also rejects NaN, which a plain carryMeters < 1.0 would let
            // through.
            if (club == null || club.IsPutter || !(carryMeters >= 1.0))
                return string.Empty;
            string swingWord = ClubCardText.SwingWord(swing);
            return club.Name.ToUpperInvariant() + Gap
                   + (swingWord.Length > 0 ? swingWord + Gap : string.Empty)
                   + "CARRIES " + Whole(carryMeters, unit) + " " + UnitName(unit);
        }

        /// <param name="runs">the aim line (AimLine.Classify)</param>
        /// <param name="toPinMeters">length of the line, meters</param>
        public static List<string> Lines(IReadOnlyList<AimLineRun> runs, double toPinMeters,
                                         DistanceUnit unit)
        {
            var lines = new List<string>();
            if (runs == null)
                return lines;

            int shown = 0;
            foreach (AimLineRun run in runs)
            {
                // Green runs are skipped here and never count toward MostHazards.
                if (run.Surface == SurfaceType.Green)
                    continue; // the green gets its own line below
                // Only hazards that pass the distance filter count, so a run skipped as too far
                // does not use up a slot.
                if (shown >= MostHazards)
                    break;
                // Example: with 150 m to the pin, a bunker starting at 171 m is skipped and one at
                // 170 m is listed.
                if (run.From > toPinMeters + BeyondTheHole)
                    continue; // too far past the hole to matter
                shown++;

                lines.Add(Name(run.Surface) + Gap + "REACH " + Whole(run.From, unit) + Dot
                          + (run.Open ? "NO CARRY" : "CARRY " + Whole(run.To, unit) + " " + UnitName(unit)));
            }

            AimLineRun? green = AimLine.First(runs, SurfaceType.Green);
            if (green.HasValue)
            {
                lines.Add("GREEN   FRONT " + Whole(green.Value.From, unit)
                          + (green.Value.Open ? string.Empty : "  \u00b7  BACK " + Whole(green.Value.To, unit))
                          + " " + UnitName(unit));
            }

            return lines;
        }

        /// <summary>How far to either side of the line the boundary is searched, meters.</summary>
        public const double OutOfBoundsReach = 70.0;

        /// <summary>The OB line: how far the nearer edge of the hole's boundary is off the line,
        /// either side, at a point along it. Empty where no boundary test is given or nothing lies
        /// within reach (OB-5 item 12).</summary>
        /// <param name="isOut">an impact test for the hole, or null where none is wired</param>
        /// <param name="start">the aim line's start</param>
        /// <param name="headingRad">where the line points</param>
        /// <param name="along">meters along the line where the boundary is looked for</param>
        public static string OutOfBoundsLine(System.Func<double, double, bool> isOut, Vec3 start,
                                             double headingRad, double along, DistanceUnit unit)
        {
            // The negated test also rejects NaN and zero; a point at the start of the line has
            // nothing to report.
            if (isOut == null || !(along > 0.0))
                return string.Empty;

            Vec3 forward = LaunchVectors.HeadingToDirection(headingRad);
            double x = start.X + forward.X * along;
            double z = start.Z + forward.Z * along;

            if (isOut(x, z))
                return "OB   ON THE LINE";

            // (-forward.Z, forward.X) and its negation are the two horizontal perpendiculars of
            // the heading; which one is called left depends on the convention of
            // HeadingToDirection.
            double left = OutOfBoundsAside(isOut, x, z, -forward.Z, forward.X);
            double right = OutOfBoundsAside(isOut, x, z, forward.Z, -forward.X);
            // -1 from both sides means no boundary within OutOfBoundsReach either way.
            if (left < 0.0 && right < 0.0)
                return string.Empty;

            string sides = left >= 0.0 && right >= 0.0
                ? "LEFT " + Whole(left, unit) + "  \u00b7  RIGHT " + Whole(right, unit)
                : left >= 0.0 ? "LEFT " + Whole(left, unit) : "RIGHT " + Whole(right, unit);
            return "OB" + Gap + sides + " " + UnitName(unit);
        }

        static double OutOfBoundsAside(System.Func<double, double, bool> isOut, double x, double z,
                                       double dx, double dz)
        {
            // One-meter steps, so the reported distance is the first whole meter found out, at
            // most 70; a boundary narrower than a meter can be stepped over.
            for (double reach = 1.0; reach <= OutOfBoundsReach; reach += 1.0)
                if (isOut(x + dx * reach, z + dz * reach))
                    return reach;
            return -1.0;
        }

        public static string Whole(double meters, DistanceUnit unit)
        {
            // Converted first, then rounded half away from zero, so 2.5 yd shows as 3 and the
            // invariant culture keeps digits free of local separators.
            return System.Math.Round(UnitConversion.MetersTo(unit, meters), System.MidpointRounding.AwayFromZero)
                .ToString("F0", CultureInfo.InvariantCulture);
        }

        public static string UnitName(DistanceUnit unit)
        {
            return unit == DistanceUnit.Yards ? "YD" : "M";
        }

        static string Name(SurfaceType surface)
        {
            // Any surface other than water is named BUNKER; green runs are filtered out before
            // this is called.
            return surface == SurfaceType.Water ? "WATER" : "BUNKER";
        }
    }
}
