using System;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>
    /// The words the short game speaks with: the headings, the distances, the reads.
    /// Pure so the tests can hold the wording, and so everything the program shows
    /// comes from one place.
    /// </summary>
    public static class ShortGameText
    {
        /// <summary>Past this grade a putt has a slope worth naming (one percent).</summary>
        public const double SlopeGrade = 0.010;

        /// <summary>Past this much fall across the putting line the green breaks the way it falls (left to right or right to left).</summary>
        public const double BreakGrade = 0.008;

        /// <summary>The first line of the click-the-map instructions; the deck puts the rest under it.</summary>
        public const string MapHelp = "Click the green map at the lower right to play from there. Shift-click it, or right-click, to move the hole. Scroll over it to zoom.";

        /// <summary>The second line of the map's instructions.</summary>
        public const string MapHint = "CLICK: PLAY FROM HERE   ·   SHIFT-CLICK: MOVE THE HOLE   ·   SCROLL: ZOOM";

        /// <summary>The name a kind's practice takes.</summary>
        public static string KindName(ShortGameKind kind)
        {
            switch (kind)
            {
                case ShortGameKind.Chipping: return "CHIPPING";
                case ShortGameKind.Bunker: return "BUNKER";
                default: return "PUTTING";
            }
        }

        /// <summary>The heading of a kind's practice.</summary>
        public static string Title(ShortGameKind kind)
        {
            return kind == ShortGameKind.Bunker ? "BUNKER SHOTS" : KindName(kind);
        }

        /// <summary>A distance as the feet it is in for a putt, meters or yards for the rest.</summary>
        public static string Distance(double meters, ShortGameKind kind, DistanceUnit unit)
        {
            if (kind != ShortGameKind.Putting)
                return DrillText.WholeDistance(meters, unit);

            if (unit == DistanceUnit.Yards)
            {
                double feet = UnitConversion.MetersToFeet(meters);
                // Under 10 feet one decimal is shown ("8.5 FT"); from 10 feet on, whole feet ("12
                // FT").
                return (feet < 10.0 ? feet.ToString("F1", CultureInfo.InvariantCulture) : Math.Round(feet).ToString("F0", CultureInfo.InvariantCulture)) + " FT";
            }

            return meters.ToString(meters < 10.0 ? "F1" : "F0", CultureInfo.InvariantCulture) + " M";
        }

        /// <summary>A distance of the ladder as the steppers show it.</summary>
        public static string Step(double meters, ShortGameKind kind, DistanceUnit unit)
        {
            if (kind == ShortGameKind.Putting && unit == DistanceUnit.Yards)
            {
                double feet = Math.Round(UnitConversion.MetersToFeet(meters));
                return feet.ToString("F0", CultureInfo.InvariantCulture) + " FT";
            }

            if (kind == ShortGameKind.Putting)
            {
                // Metric putts snap to half meters; one decimal shows only for a fractional value
                // under 10, e.g. 1.5 m gives "1.5 M" and 2.0 m gives "2 M".
                double rung = Math.Round(meters * 2.0) / 2.0;
                return rung.ToString(meters % 1.0 > 0.01 && meters < 10.0 ? "F1" : "F0", CultureInfo.InvariantCulture) + " M";
            }

            // The chip's and bunker's ladder is yards or metres as the player rules in.
            return DrillText.WholeDistance(meters, unit);
        }

        /// <summary>
        /// Where the ball begins, as the start's caption reads it: one step, or the
        /// shortest and the longest with the unit spoken once at the end.
        /// </summary>
        public static string Range(ShortGameSetup setup, DistanceUnit unit)
        {
            // Same spot always plays the minimum, so only that distance is shown.
            if (setup.Order == ShortGameOrder.SameSpot || Math.Abs(setup.MaxMeters - setup.MinMeters) < 1e-6)
                return Step(setup.MinMeters, setup.Kind, unit);

            // Drops the unit from the short end so it is spoken once: "3 FT" and "30 FT" give
            // "3–30 FT".
            string short_ = Step(setup.MinMeters, setup.Kind, unit);
            string long_ = Step(setup.MaxMeters, setup.Kind, unit);
            int cut = short_.LastIndexOf(' ');
            return (cut > 0 ? short_.Substring(0, cut) : short_) + "–" + long_;
        }

        /// <summary>The captions of the start's choices.</summary>
        public static string OrderName(ShortGameOrder order)
        {
            switch (order)
            {
                case ShortGameOrder.ShortToLong: return "SHORT TO LONG";
                case ShortGameOrder.SameSpot: return "SAME SPOT";
                default: return "RANDOM";
            }
        }

        /// <summary>The caption of what follows a shot.</summary>
        public static string FinishName(ShortGameFinish finish)
        {
            return finish == ShortGameFinish.PlayItOut ? "PLAY IT OUT" : "NEXT BALL";
        }

        /// <summary>The caption of a slope the start can play to.</summary>
        public static string SlopeName(ShortGameSlope slope)
        {
            switch (slope)
            {
                case ShortGameSlope.Uphill: return "UPHILL";
                case ShortGameSlope.Downhill: return "DOWNHILL";
                case ShortGameSlope.LeftToRight: return "LEFT TO RIGHT";
                case ShortGameSlope.RightToLeft: return "RIGHT TO LEFT";
                default: return "ANY";
            }
        }

        /// <summary>The caption of a lie a chip can be played off.</summary>
        public static string LieName(ShortGameLie lie)
        {
            switch (lie)
            {
                case ShortGameLie.Fringe: return "FRINGE";
                case ShortGameLie.Fairway: return "FAIRWAY";
                case ShortGameLie.Rough: return "ROUGH";
                default: return "ANY";
            }
        }

        /// <summary>The caption of a side a shot can be played from.</summary>
        public static string SideName(ShortGameSide side)
        {
            switch (side)
            {
                case ShortGameSide.Front: return "FRONT";
                case ShortGameSide.Left: return "LEFT";
                case ShortGameSide.Right: return "RIGHT";
                case ShortGameSide.Back: return "BACK";
                default: return "ANY";
            }
        }

        /// <summary>The caption of a pin a game's distances run from.</summary>
        public static string PinName(ShortGamePin pin)
        {
            switch (pin)
            {
                case ShortGamePin.Front: return "FRONT";
                case ShortGamePin.Middle: return "MIDDLE";
                case ShortGamePin.Back: return "BACK";
                case ShortGamePin.Left: return "LEFT";
                case ShortGamePin.Right: return "RIGHT";
                case ShortGamePin.OnTheMap: return "PICKED";
                default: return "USUAL";
            }
        }

        /// <summary>The caption of a greens' speed choice.</summary>
        public static string GreensName(ShortGameGreens greens)
        {
            switch (greens)
            {
                case ShortGameGreens.Slow: return "SLOW";
                case ShortGameGreens.Medium: return "MEDIUM";
                case ShortGameGreens.Fast: return "FAST";
                case ShortGameGreens.Tour: return "TOUR";
                default: return "AS SET";
            }
        }

        /// <summary>The caption of a greens' firmness choice.</summary>
        public static string FirmnessName(ShortGameFirmness firmness)
        {
            switch (firmness)
            {
                case ShortGameFirmness.Soft: return "SOFT";
                case ShortGameFirmness.Normal: return "NORMAL";
                case ShortGameFirmness.Firm: return "FIRM";
                default: return "AS SET";
            }
        }

        /// <summary>The speed a choice sets, when the choice sets one.</summary>
        public static GreenSpeed? SpeedOf(ShortGameGreens greens)
        {
            switch (greens)
            {
                case ShortGameGreens.Slow: return GreenSpeed.Slow;
                case ShortGameGreens.Medium: return GreenSpeed.Medium;
                case ShortGameGreens.Fast: return GreenSpeed.Fast;
                case ShortGameGreens.Tour: return GreenSpeed.Tour;
                default: return null;
            }
        }

        /// <summary>The firmness a choice sets, when the choice sets one.</summary>
        public static Firmness? FirmnessOf(ShortGameFirmness firmness)
        {
            switch (firmness)
            {
                case ShortGameFirmness.Soft: return Firmness.Soft;
                case ShortGameFirmness.Normal: return Firmness.Normal;
                case ShortGameFirmness.Firm: return Firmness.Firm;
                default: return null;
            }
        }

        /// <summary>A chosen speed's Stimpmeter reading.</summary>
        public static string Stimp(GreenSpeed speed)
        {
            return "STIMP " + CourseConditionValues.StimpFeet(speed).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The slope of a putt along its line (uphill, downhill or neither), with the way
        /// it breaks across the line given out.
        /// </summary>
        public static ShortGameSlope Classify(double grade, double sideFall, out ShortGameSlope breaks)
        {
            // Both limits are strict: a side fall of exactly 0.008 reads as no break, and a grade
            // of exactly 0.010 as neither uphill nor downhill.
            breaks = sideFall > BreakGrade
                ? ShortGameSlope.LeftToRight
                : sideFall < -BreakGrade ? ShortGameSlope.RightToLeft : ShortGameSlope.Any;

            if (grade > SlopeGrade)
                return ShortGameSlope.Uphill;
            if (grade < -SlopeGrade)
                return ShortGameSlope.Downhill;
            return ShortGameSlope.Any;
        }

        /// <summary>Whether a putt of that grade and side fall is the slope wanted.</summary>
        public static bool Matches(ShortGameSlope wanted, double grade, double sideFall)
        {
            ShortGameSlope breaks;
            // A wanted slope of Any matches every putt; up and down test the grade, and the breaks
            // test the side fall only.
            ShortGameSlope along = Classify(grade, sideFall, out breaks);

            switch (wanted)
            {
                case ShortGameSlope.Uphill:
                case ShortGameSlope.Downhill:
                    return along == wanted;
                case ShortGameSlope.LeftToRight:
                case ShortGameSlope.RightToLeft:
                    return breaks == wanted;
                default:
                    return true;
            }
        }

        /// <summary>The read of a putt as the screen shows it.</summary>
        public static string Putt(double grade, double sideFall)
        {
            ShortGameSlope breaks;
            ShortGameSlope along = Classify(grade, sideFall, out breaks);

            // Flat only when the putt shows neither a slope along its line nor a break across it.
            if (along == ShortGameSlope.Any && breaks == ShortGameSlope.Any)
                return "FLAT";
            if (breaks == ShortGameSlope.Any)
                return SlopeName(along);

            string breaking = "BREAKS " + SlopeName(breaks);
            return along != ShortGameSlope.Any ? SlopeName(along) + "   ·   " + breaking : breaking;
        }

        /// <summary>The read of a putt in numbers, for the log.</summary>
        public static string PuttForLog(double grade, double sideFall)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            // A zero grade reads as "uphill 0.0 %", and a zero side fall as falling to the right.
            return (grade >= 0.0 ? "uphill " : "downhill ")
                + Math.Abs(grade * 100.0).ToString("F1", culture)
                + " %, falls " + Math.Abs(sideFall * 100.0).ToString("F1", culture)
                + " % to the " + (sideFall >= 0.0 ? "right" : "left");
        }

        /// <summary>How a ball ended up, as the result line reads it.</summary>
        public static string Result(ShortGameBall ball, DistanceUnit unit, bool outOfBounds = false)
        {
            if (ball == null)
                return string.Empty;
            if (ball.holed)
                return "HOLED";
            // With no rest the ball counts as lost: out of bounds when the caller says so,
            // otherwise in the water.
            if (!ball.rest.HasValue)
                return outOfBounds ? "OUT OF BOUNDS" : "IN THE WATER";

            string away = DrillText.Proximity(ball.rest.Value, unit);
            if (ball.kind == ShortGameKind.Putting && ball.past.HasValue)
                return away + (ball.past.Value ? " PAST" : " SHORT");

            return away + (ball.onGreen ? " AWAY" : " AWAY, OFF THE GREEN");
        }

        /// <summary>How many of the balls were holed, with the rate from three balls on.</summary>
        public static string Holed(int holed, int balls)
        {
            string text = holed.ToString(CultureInfo.InvariantCulture) + " OF " + balls.ToString(CultureInfo.InvariantCulture) + " HOLED";
            // The percentage is left off under three balls, where it would swing too far to mean
            // much.
            return balls < 3 ? text : text + " (" + Percent(holed, balls) + ")";
        }

        /// <summary>A part of a whole as a whole percentage; 0% of nothing.</summary>
        public static string Percent(int part, int whole)
        {
            // A zero or negative whole gives "0%" instead of dividing by zero.
            if (whole <= 0)
                return "0%";
            return Math.Round(100.0 * part / whole).ToString("F0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>The line a band of the record reads on the list.</summary>
        public static string BandLine(ShortGameKind kind, ShortGameBand band, DistanceUnit unit)
        {
            if (band == null)
                return string.Empty;

            string line = band.Name + "   ·   ";
            if (band.Balls == 0)
                return line + "NO BALLS YET";

            double? average = band.AverageMiss;

            if (kind == ShortGameKind.Putting)
            {
                line += Holed(band.Holed, band.Balls);
                if (average.HasValue)
                    line += "   ·   AVERAGE MISS " + DrillText.Proximity(average.Value, unit);
                return line;
            }

            line += band.Balls.ToString() + (band.Balls == 1 ? " BALL" : " BALLS");
            if (average.HasValue)
                line += "   ·   AVERAGE " + DrillText.Proximity(average.Value, unit);
            if (band.Holed > 0)
                line += "   ·   " + band.Holed.ToString() + " HOLED";
            if (band.PlayedOut > 0)
                line += "   ·   UP AND DOWN " + band.UpAndDown.ToString() + " OF " + band.PlayedOut.ToString();
            return line;
        }

        /// <summary>The line of the day's balls in a band; empty before the first.</summary>
        public static string Today(ShortGameKind kind, ShortGameBand band, DistanceUnit unit)
        {
            if (band == null || band.Balls == 0)
                return string.Empty;

            string line = band.Name + " TODAY   ·   ";
            if (kind == ShortGameKind.Putting)
                return line + Holed(band.Holed, band.Balls);

            double? average = band.AverageMiss;
            // With no miss to average (every ball holed or not in play), the holed count is shown
            // instead.
            if (!average.HasValue)
                return line + band.Holed.ToString() + " HOLED";

            return line + "AVERAGE " + DrillText.Proximity(average.Value, unit);
        }

        /// <summary>The caption of what the kind is played for, as the list puts it.</summary>
        public static string Description(ShortGameKind kind)
        {
            switch (kind)
            {
                case ShortGameKind.Chipping:
                    return "Chip and pitch to the green from the distances you choose. Pick the lie and the side, or let the game mix them.";
                case ShortGameKind.Bunker:
                    return "Splash out of the sand round the green. Pick how far from the hole and which side of the green.";
                default:
                    return "Putt from the distances you choose. Pick the slope you want to work on, or let the game mix them.";
            }
        }

        /// <summary>
        /// The note put up when no spot of the asked distance (and slope or lie) was
        /// found, saying where the ball was put instead.
        /// </summary>
        public static string NotFound(ShortGameSetup setup, double meters, DistanceUnit unit)
        {
            // The distance is lowercased because it sits mid-sentence in the note.
            string distance = Step(meters, setup.Kind, unit).ToLowerInvariant();

            switch (setup.Kind)
            {
                case ShortGameKind.Putting:
                    if (setup.Slope != ShortGameSlope.Any)
                        return "This green has no " + SlopeName(setup.Slope).ToLowerInvariant() + " putt of " + distance + ", so the ball is on the closest match.";
                    return "This green has no putt of " + distance + ", so the ball is on the longest one it has.";
                case ShortGameKind.Bunker:
                    return "No sand lies " + distance + " from the hole there, so the ball is in the nearest bunker.";
                default:
                    // With no lie chosen, the note speaks of "grass".
                    return "No " + (setup.Lie == ShortGameLie.Any ? "grass" : LieName(setup.Lie).ToLowerInvariant()) + " lies " + distance + " from the hole there, so the ball is at the closest match.";
            }
        }
    }
}
