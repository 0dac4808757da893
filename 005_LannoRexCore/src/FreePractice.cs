using System;
using System.Globalization;

namespace LannoRex.Core
{
    // Free practice: on a practice hole, without a drill standing on it, one real shot at a time.
    // The distance a ball is left from the hole is said between shots, and how close to the hole
    // each spot came is remembered. It is practice, not a score.

    /// <summary>
    /// The words free practice shows and says between shots. The same shape as DrillText:
    /// everything here is a pure function of the state it is handed, because the text is what a
    /// golfer hears when there is no screen to read.
    /// </summary>
    public static class FreePractice
    {
        /// <summary>
        /// True on a practice hole played with the player's own ball: not in a drill, not while
        /// watching, and not in an event round.
        /// </summary>
        public static bool IsOffered(
            RoundHoles holes, RoundFormat format, bool drill, bool watching, bool eventRound)
        {
            // Every condition must hold; a format in which players do not play their own ball
            // never offers practice.
            return holes.IsPractice && !drill && !watching && !eventRound &&
                   RoundFormats.OwnBall(format);
        }

        /// <summary>The key a hole keeps its practice spots under.</summary>
        public static string HoleKey(string course, int hole)
        {
            // The course is trimmed and a null course becomes empty, so "Oak " hole 3 and "Oak"
            // hole 3 share the key "Oak#3".
            return (course ?? string.Empty).Trim() + "#" +
                   hole.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Where a spot is: FROM THE TEE, or the distance from the hole.</summary>
        public static string From(double meters, bool fromTee, DistanceUnit unit)
        {
            // A negative distance is said as zero rather than as a negative proximity.
            return fromTee ? "FROM THE TEE" : "FROM " + DrillText.Proximity(Math.Max(0, meters), unit);
        }

        /// <summary>Where a practice spot is, whole.</summary>
        public static string From(PracticeSpot spot, DistanceUnit unit)
        {
            return spot == null ? string.Empty : From(spot.DistanceMeters, spot.FromTee, unit);
        }

        /// <summary>How many balls a spot has been left, said aloud.</summary>
        public static string Balls(int count)
        {
            return count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " BALL" : " BALLS");
        }

        /// <summary>
        /// What a spot has cost: its best and recent average, said as proximities, and how many
        /// strokes it has taken to hole out from it, once that has been seen happen.
        /// </summary>
        public static string Record(PracticeSpot spot, DistanceUnit unit)
        {
            // A spot with no balls says nothing, so Line then gives only where it is.
            if (spot == null || spot.Count == 0) return string.Empty;
            double? best = spot.Best;
            // Balls have been hit from here, but none finished in play, so there is no best to
            // say.
            if (!best.HasValue) return "NONE FINISHED IN PLAY";
            // With no recent average the best stands in, and the average is then left out only if
            // it is zero.
            double average = spot.AverageOfLast(5) ?? best.Value;
            // A best of zero or less means the ball was holed.
            string text = "BEST " + (best.Value <= 0 ? "HOLED" : DrillText.Proximity(best.Value, unit));
            if (average > 0) text += "   ·   AVERAGE " + DrillText.Proximity(average, unit);
            double? strokes = spot.StrokesToHoleOutOfLast(5);
            if (strokes.HasValue) text += "   ·   HOLED OUT IN " + Strokes(strokes.Value);
            return text;
        }

        /// <summary>
        /// A spot's line: where it is, and what it has cost.
        /// </summary>
        public static string Line(PracticeSpot spot, DistanceUnit unit)
        {
            if (spot == null) return string.Empty;
            string record = Record(spot, unit);
            return record.Length == 0 ? From(spot, unit) : From(spot, unit) + "   ·   " + record;
        }

        /// <summary>
        /// A count of strokes said aloud: whole when it is whole ("3 STROKES" rather than
        /// "3.0 STROKES"), and to one place when it is not, because the average of a few lies is.
        /// </summary>
        public static string Strokes(double strokes)
        {
            // Rounding to a tenth first means 2.96 becomes 3.0 and is then said "3", not "3.0".
            double rounded = Math.Round(strokes, 1, MidpointRounding.AwayFromZero);
            return Math.Abs(rounded - Math.Round(rounded)) < 1e-9
                ? Math.Round(rounded).ToString("F0", CultureInfo.InvariantCulture)
                : rounded.ToString("F1", CultureInfo.InvariantCulture);
        }
    }
}
