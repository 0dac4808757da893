using System;
using System.Globalization;

namespace LannoRex.Core
{
    // A handicap, the strokes it is worth on a hole, and how it is written and read. The handicap
    // itself is a number on the player - whole or with a decimal, or a plus handicap.

    /// <summary>
    /// How a handicap becomes a course handicap, and a course handicap becomes strokes on a hole
    /// by the hole's difficulty rank.
    /// </summary>
    public static class NetScoring
    {
        public const double BestHandicap = -5.0;
        public const double WorstHandicap = 54.0;
        public const int RoundOfHoles = 18;

        /// <summary>A player's handicap, clamped between plus 5 and 54 and rounded to a tenth.</summary>
        public static double Clamp(double handicap)
        {
            // A handicap that is not a number becomes scratch.
            if (double.IsNaN(handicap)) return 0;
            double clamped = Math.Max(BestHandicap, Math.Min(WorstHandicap, handicap));
            double tenth = Math.Round(clamped, 1, MidpointRounding.AwayFromZero);
            // A handicap that rounds to zero from either side is returned as zero, so it never
            // formats as "-0".
            return tenth == 0 ? 0.0 : tenth;
        }

        /// <summary>How one player's course handicap works out, from a handicap and the course played:
        /// the handicap scaled by the holes and the slope, plus the rating over par.</summary>
        public static int CourseHandicap(double handicap, int holes, double slope = 113.0,
                                         double ratingOverPar = 0.0)
        {
            return RoundHalfUp(CourseHandicapExact(handicap, holes, slope, ratingOverPar));
        }

        /// <summary>The course handicap before rounding; the whole figure is <see cref="CourseHandicap"/>.</summary>
        public static double CourseHandicapExact(double handicap, int holes, double slope = 113.0,
                                                 double ratingOverPar = 0.0)
        {
            if (holes <= 0) return 0;
            double rating = slope <= 0 || double.IsNaN(slope) ? 113.0 : slope;
            double over = double.IsNaN(ratingOverPar) ? 0.0 : ratingOverPar;
            // 2034 is 113 × 18, so a handicap of 10 over 18 holes at slope 113 gives 10, and over
            // 9 holes gives 5.
            return Clamp(handicap) * holes * rating /
                   2034.0 + over;
        }

        /// <summary>.5 rounds up (65.5 becomes 66, −0.5 becomes 0). Rounded to a millionth first,
        /// so that a value such as 0.49999999999999994 from floating-point arithmetic counts as a half.</summary>
        public static int RoundHalfUp(double value)
        {
            // Flooring after adding a half rounds up, toward positive: −1.5 becomes −1.
            return (int)Math.Floor(Math.Round(value, 6, MidpointRounding.AwayFromZero) + 0.5);
        }

        /// <summary>
        /// The strokes a course handicap is worth on the hole ranked <paramref name="rank"/>
        /// (1 is hardest) on a course <paramref name="holes"/> long; negative strokes give them
        /// back, on the easiest holes first.
        /// </summary>
        public static int StrokesOn(int courseHandicap, int rank, int holes)
        {
            if (holes <= 0 || rank < 1 || rank > holes || courseHandicap == 0) return 0;
            if (courseHandicap > 0)
            {
                // Strokes are spread over the hardest holes first: a course handicap of 20 over 18
                // holes gives one a hole, and two on ranks 1 and 2.
                return (courseHandicap / holes)
                    + (rank <= courseHandicap % holes ? 1 : 0);
            }

            int owed = -courseHandicap;
            // A plus handicap gives strokes back from the easiest holes: −2 over 18 holes takes
            // one on ranks 17 and 18.
            return -(owed / holes + (rank > holes - owed % holes ? 1 : 0));
        }

        /// <summary>
        /// How a handicap is written, after clamping.
        /// </summary>
        public static string Format(double handicap)
        {
            return HandicapIndex.Format(Clamp(handicap));
        }

        /// <summary>How many strokes a hole is received on: "1" for a stroke, "+1" for one given back.</summary>
        public static string FormatStrokes(int strokes)
        {
            string digits = Math.Abs(strokes).ToString(CultureInfo.InvariantCulture);
            // A stroke given back is written with a plus, as a plus handicap is written.
            return strokes >= 0 ? digits : "+" + digits;
        }

        /// <summary>
        /// Parses a handicap typed by hand. A leading plus makes the player a gainer
        /// (the handicap negative); just under a stroke counts without the leading 0, so
        /// .5 is accepted as well as 0.5. Nothing else is accepted - text is thrown away.
        /// </summary>
        public static bool TryParse(string text, out double handicap)
        {
            handicap = 0;
            // A comma decimal is read as a point, so "12,4" parses as 12.4.
            var trimmed = (text ?? string.Empty).Trim().Replace(',', '.');
            if (trimmed.Length == 0) return false;
            bool plus = trimmed[0] == '+';
            string digits = plus ? trimmed.Substring(1).Trim() : trimmed;
            // A minus sign is refused; a plus handicap is entered with a leading plus, and a
            // second sign is refused.
            if (digits.Length == 0 || digits[0] == '-' || digits[0] == '+') return false;
            foreach (char c in digits)
            {
                // Only digits and points may remain, so letters, spaces inside and exponents are
                // refused before parsing.
                if (!char.IsDigit(c) && c != '.') return false;
            }
            if (!double.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double magnitude) ||
                double.IsNaN(magnitude) || double.IsInfinity(magnitude)) return false;

            // The parsed value is clamped, so "60" is accepted as 54 and "+7" as −5.
            handicap = Clamp(plus ? -magnitude : magnitude);
            return true;
        }
    }
}
