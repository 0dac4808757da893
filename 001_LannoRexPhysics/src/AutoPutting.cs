using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>The result of <see cref="AutoPutting.Putt"/>.</summary>
    public readonly struct AutoPuttStroke
    {
        public AutoPuttStroke(bool holed, Vec3 restsAt, double fromMeters, double leftMeters)
        {
            Holed = holed;
            RestsAt = restsAt;
            FromMeters = fromMeters;
            LeftMeters = leftMeters;
        }

        /// <summary>True if the putt dropped into the cup.</summary>
        public bool Holed { get; }

        /// <summary>Where the ball came to rest.</summary>
        public Vec3 RestsAt { get; }

        /// <summary>How far the cup was from the ball to begin with.</summary>
        public double FromMeters { get; }

        /// <summary>How far from the cup the ball was left.</summary>
        public double LeftMeters { get; }
    }

    /// <summary>
    /// Putts for the computer opponent without simulating the roll: a hole-out chance and,
    /// when that misses, where the ball is left. The skill table is <see cref="OpponentSkill"/>'s.
    /// </summary>
    public static class AutoPutting
    {
        /// <summary>How far past the cup a missed putt aims, metres.</summary>
        public const double AimPastMeters = 0.4;

        /// <summary>How close to the cup a missed putt can be left, metres.</summary>
        public const double ShortestMissMeters = 0.15;

        /// <summary>Tap-in distance: anything this near is holed every time.</summary>
        public const double TapInMeters = 0.3048;

        /// <summary>A typical break, metres of lateral break for one metre of run.</summary>
        public const double TypicalBreak = 0.05;

        /// <summary>The longest a missed putt takes to stop, seconds.</summary>
        public const double LongestRollSeconds = 3.6;

        /// <summary>One yard — from here out the make rate is the skill table's; inside it the
        /// rate is bent up toward certain at tap-in range.</summary>
        public const double ShortPuttMeters = 0.9144;

        /// <summary>Past this distance <see cref="SharesTheGreen"/> does not count a putt.</summary>
        public const double LongestPuttMeters = 40;

        /// <summary>How much of the line between ball and cup may cross fairway or rough, metres,
        /// for the putt still to count as sharing the green.</summary>
        public const double MostOffTheGreenMeters = 3.0;

        /// <summary>How finely <see cref="SharesTheGreen"/> walks the line between the ball and the
        /// cup — metres between looks at the ground.</summary>
        private const double LineStepMeters = 0.5;

        /// <summary>Odds of holing out from <paramref name="meters"/>: certain at
        /// <see cref="TapInMeters"/> and inside; the table's rate from <see cref="ShortPuttMeters"/>
        /// out; in between a curve from the table's rate at <see cref="ShortPuttMeters"/> up to
        /// certain at <see cref="TapInMeters"/>. An unknown handicap plays as 18.</summary>
        public static double MakeRate(double meters, double handicap)
        {
            // A NaN distance is treated as holed, so no later step ever sees a NaN length.
            if (double.IsNaN(meters) || meters <= TapInMeters) return 1.0;
            if (meters >= ShortPuttMeters)
                return TableRate(meters, handicap);
            // The table's value at the boundary, bent up to certain at tap-in range and
            // clamped into 0..1.
            double atTap = TableRate(ShortPuttMeters, handicap);
            double t = (meters - TapInMeters) / (ShortPuttMeters - TapInMeters);
            // Past the tap-in bound t runs from 0 up to 1 at a yard, so the rate climbs
            // quadratically from the table's value toward certain. With atTap 0.6 and t 0.5 it is
            // 1 - 0.4 * 0.25 = 0.9.
            return Math.Max(0, Math.Min(1, 1.0 - (1.0 - atTap) * t * t));
        }

        /// <summary>The table's hole-out chance at <paramref name="meters"/>: ordinary handicaps are
        /// <see cref="OpponentSkill.PuttMakeRate"/> exactly; a handicap below scratch blends from the
        /// scratch rate toward the better of that and two strokes less the tour's expected strokes,
        /// all the way in by five below scratch. Clamped into 0..1.</summary>
        private static double TableRate(double meters, double handicap)
        {
            double feet = UnitConversion.MetersToFeet(meters);
            double h = double.IsNaN(handicap) ? 18.0 : handicap;
            double rate;
            if (h >= 0)
            {
                rate = OpponentSkill.PuttMakeRate(feet, h);
            }
            else
            {
                double ordinary = OpponentSkill.PuttMakeRate(feet, 0);
                // Two strokes less the tour's expected strokes is used as a make chance, since a
                // putt that misses costs at least one more stroke. It only counts when it beats
                // the scratch rate.
                double better = Math.Max(ordinary, 2.0 - OpponentStrokes.Tour(meters, SurfaceType.Green, false));
                // The blend grows linearly below scratch. Handicap -2.5 gives 0.5, and -5 or lower
                // gives 1, the better rate in full.
                double margin = Math.Min(1.0, h / -5.0);
                rate = ordinary + (better - ordinary) * margin;
            }
            return Math.Max(0, Math.Min(1, rate));
        }

        /// <summary>Plays a putt from <paramref name="ball"/> toward <paramref name="cup"/>, drawing
        /// from <paramref name="dice"/>. It holes with <see cref="MakeRate"/>; else the miss aims
        /// <see cref="AimPastMeters"/> past the cup, scaled by the skill's pace bias and spread, and
        /// off to the side by its line spread plus a misread of <see cref="TypicalBreak"/>. A miss is
        /// left at least <see cref="ShortestMissMeters"/> from the cup and, where
        /// <paramref name="onTheGreen"/> says it would be off the putting surface, pulled back onto
        /// it.</summary>
        public static AutoPuttStroke Putt(Vec3 ball, Vec3 cup, double handicap, OpponentDice dice,
            Func<double, double, bool> onTheGreen)
        {
            if (dice == null) throw new ArgumentNullException("dice");
            Vec3 line = (cup - ball).Horizontal;
            double meters = line.HorizontalMagnitude;
            // Four draws, in a fixed order: make?, speed's tail, line's tail, and the
            // break-reading draw.
            double makeDraw = dice.Uniform();
            double roll = Tail(dice.Gaussian());
            double tail = Tail(dice.Gaussian());
            double reading = Tail(dice.Gaussian());
            double rate = MakeRate(meters, handicap);
            if (makeDraw < rate)
                return new AutoPuttStroke(true, cup, meters, 0);

            OpponentSkill skill = OpponentSkill.ForHandicap(double.IsNaN(handicap) ? 18.0 : handicap);
            // A ball sitting on the cup has no direction, so a fixed forward unit stands in. This
            // keeps the division and the miss geometry finite.
            Vec3 along = meters > 1e-6 ? line / meters : Vec3.Forward;
            // This is the along vector turned a quarter turn in the horizontal plane, a unit at
            // right angles to the line.
            Vec3 across = new Vec3(along.Z, 0, -along.X);
            // The miss: how far past the cup (never more than most of the way back short of it),
            // and how far to the side by line error plus the misread break.
            double past = (meters + AimPastMeters) * (1.0 + skill.PuttPaceBias + skill.PuttPaceSigmaFraction * roll);
            // A pace draw far short would put the ball behind where it started. The floor keeps it
            // at most 95 % of the way back, so a 10 m putt ends no more than 9.5 m short.
            double through = Math.Max(-0.95 * meters, past - meters);
            // Line error is an angle, so its sideways miss grows with distance. The break term
            // adds 5 cm per metre, scaled by how badly the skill misreads.
            double side = meters * Math.Tan(UnitConversion.DegToRad(skill.PuttLineSigmaDeg * tail))
                        + meters * TypicalBreak * skill.PuttMisreadFraction * reading;
            // This must run before Where, so the first spot tried is already outside the
            // shortest-miss ring.
            Clear(ref through, ref side);
            Vec3 rest = Where(cup, along, across, through, side, onTheGreen);
            return new AutoPuttStroke(false, rest, meters, (rest - cup).HorizontalMagnitude);
        }

        /// <summary>Whether the ball lies on the green and the straight line to the cup, no longer
        /// than <see cref="LongestPuttMeters"/>, stays on it — allowing up to
        /// <see cref="MostOffTheGreenMeters"/> across fairway or rough, and nothing else.</summary>
        public static bool SharesTheGreen(Vec3 ball, Vec3 cup, Func<double, double, SurfaceType> surfaceAt)
        {
            if (surfaceAt == null || surfaceAt(ball.X, ball.Z) != SurfaceType.Green) return false;
            double dx = cup.X - ball.X, dz = cup.Z - ball.Z;
            double straight = Math.Sqrt(dx * dx + dz * dz);
            if (double.IsNaN(straight) || straight > LongestPuttMeters) return false;
            // At least one look is always taken, even for a zero-length line. A 3.2 m line gets 7
            // looks of about 0.457 m each.
            int steps = Math.Max(1, (int)Math.Ceiling(straight / LineStepMeters));
            double step = straight / steps;
            double offLine = 0.0;
            for (int i = 1; i <= steps; i++)
            {
                double f = (double)i / steps;
                switch (surfaceAt(ball.X + dx * f, ball.Z + dz * f))
                {
                    case SurfaceType.Green:
                        continue;
                    case SurfaceType.Rough:
                    case SurfaceType.Fairway:
                        offLine += step;
                        // The small epsilon lets exactly 3 m of accumulated steps pass despite
                        // rounding in the step sums.
                        if (offLine > MostOffTheGreenMeters + 1e-9) return false;
                        continue;
                    // Any surface other than green, fairway or rough fails at once, however short
                    // the crossing.
                    default:
                        return false;
                }
            }
            return true;
        }

        /// <summary>The shot's seeded dice: the round seed folded with where the ball is standing
        /// (hundredths of a metre, times 73856093 and 19349663), then the player, hole and stroke.</summary>
        public static OpponentDice DiceFor(int roundSeed, int player, int hole, int stroke, Vec3 ball)
        {
            // The position is rounded to whole centimetres, so tiny float drift in the ball
            // position still yields the same dice.
            long x = double.IsNaN(ball.X) ? 0 : (long)Math.Round(ball.X * 100.0);
            long z = double.IsNaN(ball.Z) ? 0 : (long)Math.Round(ball.Z * 100.0);
            // Each coordinate is truncated to 32 bits before the XOR. Overflow wraps under
            // unchecked, so large coordinates never throw.
            int where = unchecked((int)(x * 73856093L) ^ (int)(z * 19349663L) ^ 0x5A17);
            return OpponentDice.ForShot(unchecked(roundSeed ^ where), player, hole, stroke);
        }

        /// <summary>Seconds a putt of <paramref name="meters"/> would take to stop, capped at
        /// <see cref="LongestRollSeconds"/>.</summary>
        public static double RollSeconds(double meters)
        {
            double m = double.IsNaN(meters) ? 0 : Math.Max(0, meters);
            // A 4 m putt takes 1 + 0.55 * 2 = 2.1 s. The 3.6 s cap is reached at about 22 m.
            return Math.Min(LongestRollSeconds, 1.0 + 0.55 * Math.Sqrt(m));
        }

        /// <summary>One normal draw, clamped to three standard deviations.</summary>
        private static double Tail(double draw)
        {
            return Math.Max(-3.0, Math.Min(3.0, draw));
        }

        /// <summary>Pushes a miss out to at least <see cref="ShortestMissMeters"/> from the cup;
        /// a miss of exactly nothing goes long.</summary>
        private static void Clear(ref double past, ref double side)
        {
            double away = Math.Sqrt(past * past + side * side);
            if (away >= ShortestMissMeters) return;
            // A zero vector cannot be scaled out to the ring, so it is sent straight past the cup
            // instead.
            if (away < 1e-9)
            {
                past = ShortestMissMeters;    // a drawn zero: no preference — long
                side = 0;
                return;
            }
            // Scaling both parts by the same factor keeps the miss direction and moves it out to
            // exactly 0.15 m.
            past *= ShortestMissMeters / away;
            side *= ShortestMissMeters / away;
        }

        /// <summary>Where a miss ends up: the cup plus <paramref name="past"/> along
        /// <paramref name="along"/> (the unit from ball to cup, so negative is short of the cup) and
        /// <paramref name="side"/> across it. Off the green it is tried as far short of the cup
        /// instead, then pulled in by halves, and last left just short on the line.</summary>
        private static Vec3 Where(Vec3 cup, Vec3 along, Vec3 across, double past, double side,
            Func<double, double, bool> onTheGreen)
        {
            Vec3 rest = cup + (along * past) + (across * side);
            if (onTheGreen == null || onTheGreen(rest.X, rest.Z)) return rest;
            // The same miss is mirrored to the near side of the cup, which lies toward the ball
            // and so more likely on the green.
            double negative = -Math.Abs(past);
            Vec3 fallback = cup + (along * negative) + (across * side);
            if (onTheGreen(fallback.X, fallback.Z)) return fallback;
            for (int shrink = 1; shrink <= 4; shrink++)   // half, quarter, eighth, sixteenth
            {
                double factor = Math.Pow(0.5, shrink);
                double p = negative * factor, s = side * factor;
                // Each halved point is pushed back out to the shortest-miss ring, so the pulled-in
                // tries never end up nearer the cup than 0.15 m.
                Clear(ref p, ref s);
                Vec3 pulled = cup + (along * p) + (across * s);
                if (onTheGreen(pulled.X, pulled.Z)) return pulled;
            }
            // When every try is off the green, the ball is left 0.15 m short on the line toward
            // the ball. This spot is not checked against onTheGreen.
            return cup - along * ShortestMissMeters;
        }
    }
}
