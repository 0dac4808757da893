using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Core
{
    // Repeatable randomness for the computer player's shots: each shot's dice
    // come from the round's seed, the player, the hole and the stroke alone, so
    // one player's turn changes nothing about anyone else's.
    public sealed class OpponentDice
    {
        ulong _state;

        public OpponentDice(ulong seed)
        {
            _state = seed;
        }

        /// <summary>
        /// The same round seed, player, hole and stroke always give the same dice, whatever order
        /// the shots are played in.
        /// </summary>
        public static OpponentDice ForShot(int roundSeed, int player, int hole, int stroke)
        {
            // The hole and the stroke are shifted into their own bits, and every
            // input is mixed in before the next one.
            return new OpponentDice(
                Mix(Mix(Mix(Mix((uint)roundSeed)
                    ^ (uint)player)
                    ^ ((ulong)(uint)hole << 16))
                    ^ ((ulong)(uint)stroke << 32)));
        }

        public ulong NextBits()
        {
            // The state moves on by a fixed odd step and each result is the mix of the new state,
            // so draws never repeat within 2^64 steps.
            _state += 0x9E3779B97F4A7C15L;
            return Mix(_state);
        }

        public double Uniform()
        {
            // The top 53 bits, times 2^-53, give a uniform value in [0, 1) with every step exactly
            // representable in a double.
            return (NextBits() >> 11) * (1.0 / 9007199254740992.0);
        }

        // Box-Muller.
        public double Gaussian()
        {
            // Uniform can return 0 but never 1, so 1 - Uniform lies in (0, 1] and the logarithm is
            // never taken of 0.
            double u1 = 1 - Uniform();
            double u2 = Uniform();
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        public bool Chance(double chance)
        {
            // A chance of 0 or less never succeeds, and 1 or more always does.
            return Uniform() < chance;
        }

        static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }

    // What one handicap means for a shot. Every number is interpolated between
    // the rows of the table around the handicap, weighted by how close the
    // handicap is to each.
    public sealed class OpponentSkill
    {
        // The handicap levels offered for the computer player.
        public static IReadOnlyList<double> Levels { get; } =
            new[] { -2.0, 0, 5, 10, 15, 20, 28 };

        // The extremes of the scale; handicaps outside are clamped to them.
        public const double BestHandicap = -5;
        public const double WorstHandicap = 36;

        /// <summary>
        /// This is a scale factor with no unit.
        /// </summary>
        public const double WideMissScale = 2.5;

        // The bounds a measured speed factor is clamped to.
        public const double SlowestSpeedFactor = 0.4;
        public const double FastestSpeedFactor = 1.3;

        readonly Row _row;

        OpponentSkill(Row row)
        {
            _row = row;
        }

        // A handicap that is not a number reads as 18.
        public static OpponentSkill ForHandicap(double handicap)
        {
            if (Double.IsNaN(handicap))
            {
                handicap = 18;
            }
            handicap = Math.Max(BestHandicap, Math.Min(WorstHandicap, handicap));
            // The loop stops at the first row at or above the handicap. For 12 it finds the 10 and
            // 15 rows, with t = 0.4.
            int high = 1;
            while (high < s_table.Length - 1 && s_table[high].Handicap < handicap)
            {
                high++;
            }
            Row low = s_table[high - 1];
            Row up = s_table[high];
            // The clamp on t guards against rounding at the table's ends, and the clamp at the top
            // of the method keeps every handicap inside the table.
            double t = Math.Max(0, Math.Min(1, (handicap - low.Handicap) / (up.Handicap - low.Handicap)));
            return new OpponentSkill(Row.Lerp(low, up, t));
        }

        // A real player's measured handicap and, where known, their measured
        // driver and iron speed factors. A speed that is not a number keeps
        // the handicap's own.
        public static OpponentSkill ForPlayer(
            double handicap, double driverSpeedFactor, double ironSpeedFactor)
        {
            Row row = ForHandicap(handicap)._row;
            return new OpponentSkill(new Row(row.Handicap,
                Double.IsNaN(driverSpeedFactor) ? row.DriverSpeed
                    : Math.Max(SlowestSpeedFactor, Math.Min(FastestSpeedFactor, driverSpeedFactor)),
                Double.IsNaN(ironSpeedFactor) ? row.IronSpeed
                    : Math.Max(SlowestSpeedFactor, Math.Min(FastestSpeedFactor, ironSpeedFactor)),
                row.CarrySigmaPct, row.JudgmentPct, row.StartSigmaDeg, row.FaceToPathSigmaDeg,
                row.ShapeDeg, row.WideMiss, row.Fat, row.Thin, row.Topped, row.Shank,
                row.PuttLineSigmaDeg, row.PuttPaceSigmaPct, row.PuttPaceBiasPct, row.MisreadPct,
                0)); // a measured player gets no optimism
        }

        public double Handicap { get { return _row.Handicap; } }

        // The two ends of the speed line: the driver's speed factor and the
        // iron's.
        public double DriverSpeedFactor { get { return _row.DriverSpeed; } }
        public double IronSpeedFactor { get { return _row.IronSpeed; } }

        // One club's speed factor, on a line from the driver's down to the
        // I7's; the I7 and every club after it take the iron's.
        public double SpeedFactor(Club club)
        {
            // The club's position in ClubSet is what places it on the speed line.
            int seven = ClubSet.IndexOf(ClubSet.Find("I7"));
            int index = club != null ? ClubSet.IndexOf(club) : -1;
            if (index < 0 || index >= seven)
            {
                return IronSpeedFactor;
            }
            // This assumes the driver is at index 0. Four clubs before the I7, with driver 0.8 and
            // iron 0.9, gives 0.8 + 0.1 × 4/7, about 0.857.
            return DriverSpeedFactor + (IronSpeedFactor - DriverSpeedFactor) * index / seven;
        }

        // The carry spread, wider the softer the swing.
        public double CarrySigmaFraction { get { return _row.CarrySigmaPct / 100; } }
        public double CarrySigmaFor(double power)
        {
            double p = Math.Max(0, Math.Min(1, power));
            // At full power the spread is the table's; at zero power it is 2.2 times that.
            return CarrySigmaFraction * (1 + 1.2 * (1 - p));
        }

        public double JudgmentFraction { get { return _row.JudgmentPct / 100; } }
        public double JudgmentLineSigmaDeg
        {
            get { return UnitConversion.RadToDeg(Math.Atan(0.5 * JudgmentFraction)); }
        }

        public static double JudgmentShareAt(double power)
        {
            const double slowest = 0.4, ramp = 0.3;
            // The share is 0 at power 0.4 or below and rises linearly to 1 at power 0.7.
            return Math.Max(0, Math.Min(1, (power - slowest) / ramp));
        }

        // The share of the mishit rates that applies at a given power: half at
        // no power, all of it at full power.
        public static double MishitShareAt(double power)
        {
            return 0.5 + 0.5 * Math.Max(0, Math.Min(1, power));
        }

        public double StartLineSigmaDeg { get { return _row.StartSigmaDeg; } }
        public double FaceToPathSigmaDeg { get { return _row.FaceToPathSigmaDeg; } }

        // A player's habitual shot shape, in degrees.
        public double ShapeDeg { get { return _row.ShapeDeg; } }

        // The rates of wide misses and of each kind of mishit.
        public double WideMissRate { get { return _row.WideMiss; } }
        public double FatRate { get { return _row.Fat; } }
        public double ThinRate { get { return _row.Thin; } }
        public double ToppedRate { get { return _row.Topped; } }
        public double ShankRate { get { return _row.Shank; } }
        public double MishitRate { get { return FatRate + ThinRate + ToppedRate + ShankRate; } }

        // The putting spread: line in degrees, pace as a fraction.
        public double PuttLineSigmaDeg { get { return _row.PuttLineSigmaDeg; } }
        public double PuttPaceSigmaFraction { get { return _row.PuttPaceSigmaPct / 100; } }

        // A systematic pace error, as a fraction.
        public double PuttPaceBias { get { return _row.PuttPaceBiasPct / 100; } }

        public double PuttMisreadFraction { get { return _row.MisreadPct / 100; } }

        public double Optimism { get { return _row.Optimism; } }

        // The rate a player on that handicap holes from `feet`, interpolated
        // along the distance bands and between the handicap rows.
        public static double PuttMakeRate(double feet, double handicap)
        {
            // The handicap is clamped to 0 to 25 and divided by 5 into a row position. At 12 that
            // is 2.4, so the result is 40% of the way from row 2 to row 3.
            double h = Math.Max(0, Math.Min(25, Double.IsNaN(handicap) ? 18 : handicap)) / 5;
            // Capping low at 4 means low + 1 never passes the last of the six rows, and a handicap
            // of 25 gets all of row 5.
            int low = Math.Min(4, (int)Math.Floor(h));
            double a = Along(s_makeBands, s_makeRates[low], feet);
            double b = Along(s_makeBands, s_makeRates[low + 1], feet);
            return a + (b - a) * (h - low);
        }

        // Linear interpolation of y over x, held flat past either end.
        static double Along(double[] x, double[] y, double at)
        {
            if (Double.IsNaN(at) || at <= x[0])
            {
                return y[0];
            }
            for (int i = 1; i < x.Length; i++)
            {
                if (at <= x[i])
                {
                    return y[i - 1] + (y[i] - y[i - 1]) * (at - x[i - 1]) / (x[i] - x[i - 1]);
                }
            }
            return y[y.Length - 1];
        }

        // A label (16, +1, SCRATCH, TOUR) for a handicap, rounded to a whole
        // number.
        public static string Label(double handicap)
        {
            double rounded = Math.Round(handicap, MidpointRounding.AwayFromZero);
            // Any handicap that rounds to -5 or better reads TOUR; other plus handicaps show a
            // leading '+'.
            if (rounded <= BestHandicap)
            {
                return "TOUR";
            }
            if (rounded == 0)
            {
                return "SCRATCH";
            }
            string magnitude = Math.Abs(rounded).ToString("0", CultureInfo.InvariantCulture);
            return rounded < 0 ? "+" + magnitude : magnitude;
        }

        public override string ToString()
        {
            return "Computer player, handicap " + Label(Handicap);
        }

        // One row of the table. Fields named *Pct hold a percentage, *Deg
        // degrees.
        readonly struct Row
        {
            public readonly double Handicap;

            // The two ends of the speed line: the driver's and the iron's.
            public readonly double DriverSpeed;
            public readonly double IronSpeed;
            public readonly double CarrySigmaPct;
            public readonly double JudgmentPct;
            public readonly double StartSigmaDeg;
            public readonly double FaceToPathSigmaDeg;
            public readonly double ShapeDeg;
            public readonly double WideMiss;
            public readonly double Fat;
            public readonly double Thin;
            public readonly double Topped;
            public readonly double Shank;
            public readonly double PuttLineSigmaDeg;
            public readonly double PuttPaceSigmaPct;
            public readonly double PuttPaceBiasPct;
            public readonly double MisreadPct;
            public readonly double Optimism;

            public Row(double handicap, double driverSpeed, double ironSpeed,
                       double carrySigmaPct, double judgmentPct,
                       double startSigmaDeg, double faceToPathSigmaDeg, double shapeDeg,
                       double wideMiss, double fat, double thin, double topped, double shank,
                       double puttLineSigmaDeg, double puttPaceSigmaPct,
                       double puttPaceBiasPct, double misreadPct, double optimism)
            {
                Handicap = handicap;
                DriverSpeed = driverSpeed;
                IronSpeed = ironSpeed;
                CarrySigmaPct = carrySigmaPct;
                JudgmentPct = judgmentPct;
                StartSigmaDeg = startSigmaDeg;
                FaceToPathSigmaDeg = faceToPathSigmaDeg;
                ShapeDeg = shapeDeg;
                WideMiss = wideMiss;
                Fat = fat;
                Thin = thin;
                Topped = topped;
                Shank = shank;
                PuttLineSigmaDeg = puttLineSigmaDeg;
                PuttPaceSigmaPct = puttPaceSigmaPct;
                PuttPaceBiasPct = puttPaceBiasPct;
                MisreadPct = misreadPct;
                Optimism = optimism;
            }

            public static Row Lerp(Row a, Row b, double t)
            {
                // Every field is interpolated, the handicap included, so the result's Handicap
                // equals the clamped input.
                double L(double x, double y) { return x + (y - x) * t; }
                return new Row(L(a.Handicap, b.Handicap), L(a.DriverSpeed, b.DriverSpeed),
                    L(a.IronSpeed, b.IronSpeed), L(a.CarrySigmaPct, b.CarrySigmaPct),
                    L(a.JudgmentPct, b.JudgmentPct), L(a.StartSigmaDeg, b.StartSigmaDeg),
                    L(a.FaceToPathSigmaDeg, b.FaceToPathSigmaDeg), L(a.ShapeDeg, b.ShapeDeg),
                    L(a.WideMiss, b.WideMiss), L(a.Fat, b.Fat), L(a.Thin, b.Thin), L(a.Topped, b.Topped), L(a.Shank, b.Shank),
                    L(a.PuttLineSigmaDeg, b.PuttLineSigmaDeg), L(a.PuttPaceSigmaPct, b.PuttPaceSigmaPct),
                    L(a.PuttPaceBiasPct, b.PuttPaceBiasPct), L(a.MisreadPct, b.MisreadPct),
                    L(a.Optimism, b.Optimism));
            }
        }

        /// <summary>
        /// The rows must stay in rising handicap order, and the first and last must match
        /// BestHandicap and WorstHandicap, for ForHandicap's search and clamp to hold.
        /// </summary>
        static readonly Row[] s_table =
        {
            new Row(-5, 1d, 1, 3.5, 2.0, 1.5, 1.15, 0.0,
                    0.01, 0.004, 0.006, 0.001, 0.0005, 1.0, 8, 0, 10, 0.00),
            new Row(0, 0.917, 0.992, 5.0, 4.5, 2.0, 1.55, 0.3,
                    0.02, 0.010, 0.015, 0.002, 0.001, 1.3, 10, 0, 15, 0.02),
            new Row(5, 0.862, 0.961, 5.6, 5.6, 2.3, 1.65, 0.5,
                    0.03, 0.017, 0.022, 0.004, 0.002, 1.42, 11, -1, 17, 0.05),
            new Row(10, 0.819, 0.931, 6.3, 6.7, 2.65, 1.8, 0.8,
                    0.04, 0.025, 0.030, 0.007, 0.004, 1.5, 12, -2, 20, 0.08),
            new Row(15, 0.782, 0.898, 7.0, 7.8, 3.0, 1.95, 1.0,
                    0.05, 0.034, 0.040, 0.011, 0.006, 1.65, 13, -3, 22, 0.12),
            new Row(20, 0.751, 0.860, 7.7, 9.0, 3.4, 2.1, 1.2,
                    0.065, 0.045, 0.050, 0.016, 0.008, 1.8, 14.5, -4, 25, 0.16),
            new Row(25, 0.716, 0.815, 8.5, 10.0, 3.75, 2.25, 1.4,
                    0.080, 0.057, 0.060, 0.022, 0.011, 2.0, 16, -5, 28, 0.20),
            new Row(30, 0.682, 0.772, 9.3, 11.0, 4.1, 2.45, 1.5,
                    0.095, 0.070, 0.070, 0.030, 0.014, 2.2, 17.5, -5, 30, 0.24),
            new Row(36, 0.643, 0.722, 10.2, 12.0, 4.5, 2.65, 1.6,
                    0.110, 0.085, 0.080, 0.040, 0.018, 2.45, 19, -6, 33, 0.28),
        };

        // The make rates' distance bands in feet and, per handicap step of
        // five, the rate at each band (PuttMakeRate).
        static readonly double[] s_makeBands = { 1.5, 4.5, 7.5, 10.5, 15, 21, 27, 35 };
        static readonly double[][] s_makeRates =
        {
            new[] { 0.98, 0.76, 0.49, 0.34, 0.19, 0.12, 0.07, 0.04 },
            new[] { 0.96, 0.67, 0.44, 0.34, 0.19, 0.13, 0.07, 0.03 },
            new[] { 0.96, 0.65, 0.39, 0.26, 0.18, 0.10, 0.07, 0.03 },
            new[] { 0.93, 0.59, 0.36, 0.22, 0.16, 0.09, 0.07, 0.02 },
            new[] { 0.90, 0.55, 0.33, 0.18, 0.14, 0.07, 0.05, 0.02 },
            new[] { 0.88, 0.48, 0.30, 0.17, 0.12, 0.06, 0.04, 0.02 },
        };
    }

    // One computer player's shot together with how it was struck.
    public sealed class OpponentStrike
    {
        public OpponentStrike(Shot shot, StrikeKind strike, bool wideMiss,
                              double carryError, double startDeg, double faceToPathDeg)
        {
            Shot = shot;
            Strike = strike;
            WideMiss = wideMiss;
            CarryError = carryError;
            StartDeg = startDeg;
            FaceToPathDeg = faceToPathDeg;
        }

        public Shot Shot { get; }
        public StrikeKind Strike { get; }
        public bool WideMiss { get; }
        public double CarryError { get; }
        public double StartDeg { get; }
        public double FaceToPathDeg { get; }
    }
}
