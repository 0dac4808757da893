using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// The settings of a putting, chipping or bunker practice: the kind, where it is
    /// played, the order and range of distances, and the conditions. Distances are meters.
    /// </summary>
    public sealed class ShortGameSetup
    {
        /// <summary>The fringe around a putting green, in meters.</summary>
        public const double FringeMeters = 2.0;

        /// <summary>
        /// Putting is also the kind Sanitize falls back to when the stored kind is not a defined
        /// value.
        /// </summary>
        public ShortGameKind Kind = ShortGameKind.Putting;

        /// <summary>The hole on the course; zero when none is set.</summary>
        public int Hole = 0;

        public string Course = string.Empty;
        public ShortGameOrder Order = ShortGameOrder.Random;

        /// <summary>What follows a shot: the next ball, or playing it out.</summary>
        public ShortGameFinish Finish = ShortGameFinish.NextBall;

        /// <summary>
        /// Which pin the distances run from: a set position, or one picked on the map
        /// (<see cref="PinX"/>, <see cref="PinZ"/>).
        /// </summary>
        public ShortGamePin Pin = ShortGamePin.Usual;

        /// <summary>The picked pin's X position on the course.</summary>
        public double PinX;

        /// <summary>The picked pin's Z position on the course.</summary>
        public double PinZ;

        /// <summary>
        /// The default range (3 to 30 feet) suits a putt; For widens it for chips and bunker shots,
        /// and Sanitize clamps it into Shortest..Longest of the kind.
        /// </summary>
        public double MinMeters = UnitConversion.FeetToMeters(3.0);

        public double MaxMeters = UnitConversion.FeetToMeters(30.0);

        public ShortGameSlope Slope = ShortGameSlope.Any;
        public ShortGameLie Lie = ShortGameLie.Any;
        public ShortGameSide Side = ShortGameSide.Any;

        /// <summary>The greens' speed: as the course has them, or a chosen speed.</summary>
        public ShortGameGreens Greens = ShortGameGreens.AsSet;

        /// <summary>The greens' firmness: as the course sets them, or soft / normal / firm.</summary>
        public ShortGameFirmness Firmness = ShortGameFirmness.AsSet;

        /// <summary>Whether the shots are played in calm air.</summary>
        public bool CalmWind = true;

        /// <summary>Whether the read of the green is shown.</summary>
        public bool PuttRead = true;

        /// <summary>
        /// A shallow copy is enough here: every field is a value type or a string, so the copy and
        /// the original share nothing that can be changed.
        /// </summary>
        public ShortGameSetup Clone()
        {
            return (ShortGameSetup)MemberwiseClone();
        }

        /// <summary>
        /// Settings for a kind, with the distance range that suits it: the defaults for a
        /// putt, ten to forty yards for a chip, ten to twenty-five yards for a bunker shot.
        /// </summary>
        public static ShortGameSetup For(ShortGameKind kind)
        {
            // Only chipping and bunker get a new range; putting keeps the feet defaults of the
            // field initialisers.
            ShortGameSetup setup = new ShortGameSetup { Kind = kind };

            switch (kind)
            {
                case ShortGameKind.Chipping:
                    setup.MinMeters = UnitConversion.YardsToMeters(10.0);
                    setup.MaxMeters = UnitConversion.YardsToMeters(40.0);
                    break;
                case ShortGameKind.Bunker:
                    setup.MinMeters = UnitConversion.YardsToMeters(10.0);
                    setup.MaxMeters = UnitConversion.YardsToMeters(25.0);
                    break;
            }

            return setup;
        }

        /// <summary>Whether no course is set, so the practice ground is played.</summary>
        public bool OnPracticeGround
        {
            get { return string.IsNullOrWhiteSpace(Course); }
        }

        /// <summary>The hole the practice ground plays to: 2 for a putt, 1 otherwise.</summary>
        public int PracticeHole
        {
            get { return Kind == ShortGameKind.Putting ? 2 : 1; }
        }

        /// <summary>
        /// The hole the current setup plays: the course's own, or the practice ground's.
        /// </summary>
        public int HolePlayed
        {
            // A course with Hole still at zero plays hole 0; only the practice ground substitutes
            // its own hole.
            get { return OnPracticeGround ? PracticeHole : Math.Max(0, Hole); }
        }

        /// <summary>The shortest shot a kind is asked for, in meters.</summary>
        public static double Shortest(ShortGameKind kind)
        {
            return kind == ShortGameKind.Putting ? UnitConversion.FeetToMeters(2.0) : UnitConversion.YardsToMeters(3.0);
        }

        /// <summary>The longest shot a kind is asked for, in meters.</summary>
        public static double Longest(ShortGameKind kind)
        {
            switch (kind)
            {
                case ShortGameKind.Putting:
                    return UnitConversion.FeetToMeters(80.0);
                case ShortGameKind.Bunker:
                    return UnitConversion.YardsToMeters(40.0);
                default:
                    return UnitConversion.YardsToMeters(60.0);
            }
        }

        /// <summary>
        /// Pulls the settings back into ranges the plan, the lists and the deck can
        /// work with: names that mean something, a range inside what the kind allows.
        /// </summary>
        public void Sanitize()
        {
            // Enum.IsDefined catches any int cast into an enum, such as one read back from stored
            // settings, and resets it to the default choice.
            if (!Enum.IsDefined(typeof(ShortGameKind), Kind))
                Kind = ShortGameKind.Putting;
            if (!Enum.IsDefined(typeof(ShortGameOrder), Order))
                Order = ShortGameOrder.Random;
            if (!Enum.IsDefined(typeof(ShortGameFinish), Finish))
                Finish = ShortGameFinish.NextBall;
            if (!Enum.IsDefined(typeof(ShortGamePin), Pin))
                Pin = ShortGamePin.Usual;
            if (!Enum.IsDefined(typeof(ShortGameSlope), Slope))
                Slope = ShortGameSlope.Any;
            if (!Enum.IsDefined(typeof(ShortGameLie), Lie))
                Lie = ShortGameLie.Any;
            if (!Enum.IsDefined(typeof(ShortGameSide), Side))
                Side = ShortGameSide.Any;
            if (!Enum.IsDefined(typeof(ShortGameGreens), Greens))
                Greens = ShortGameGreens.AsSet;
            if (!Enum.IsDefined(typeof(ShortGameFirmness), Firmness))
                Firmness = ShortGameFirmness.AsSet;

            // A null or blank course reads as the practice ground through OnPracticeGround.
            Course = Course == null ? string.Empty : Course.Trim();
            Hole = Math.Max(0, Hole);

            double shortest = Shortest(Kind);
            double longest = Longest(Kind);

            // NaN must be replaced before clamping, since Math.Max and Math.Min pass NaN through
            // and the clamp below would keep it.
            if (double.IsNaN(MinMeters) || double.IsInfinity(MinMeters))
                MinMeters = shortest;
            if (double.IsNaN(MaxMeters) || double.IsInfinity(MaxMeters))
                MaxMeters = longest;

            // Each end is clamped into the kind's allowed span on its own, e.g. a chip minimum of
            // 1 yard becomes 3 yards.
            MinMeters = Math.Max(shortest, Math.Min(longest, MinMeters));
            MaxMeters = Math.Max(shortest, Math.Min(longest, MaxMeters));

            // The swap comes after clamping, so Min <= Max holds whatever order the two were given
            // in.
            if (MaxMeters < MinMeters)
            {
                double swap = MinMeters;
                MinMeters = MaxMeters;
                MaxMeters = swap;
            }

            // The slope only reads on a putt.
            if (Kind != ShortGameKind.Putting)
                Slope = ShortGameSlope.Any;

            // The lie only reads on a chip.
            if (Kind != ShortGameKind.Chipping)
                Lie = ShortGameLie.Any;

            // A putt has no side to play from.
            if (Kind == ShortGameKind.Putting)
                Side = ShortGameSide.Any;

            // A picked pin needs a finite point of the course; NaN would fail every
            // comparison the setup relies on.
            if (double.IsNaN(PinX) || double.IsInfinity(PinX))
                PinX = 0.0;
            if (double.IsNaN(PinZ) || double.IsInfinity(PinZ))
                PinZ = 0.0;
        }

        /// <summary>
        /// The distances a kind can be set at, in meters. Putts run a ladder of feet from
        /// two to eighty, or of meters from one to twenty-four; chips and bunker shots go
        /// in five-yard or five-meter steps up to the kind's longest shot.
        /// </summary>
        public static IReadOnlyList<double> Steps(ShortGameKind kind, DistanceUnit unit)
        {
            List<double> steps = new List<double>();

            if (kind == ShortGameKind.Putting)
            {
                if (unit == DistanceUnit.Yards)
                {
                    // Ladder values are in feet and converted one by one, so each rung stays a
                    // whole number of feet when shown.
                    double[] feet = { 2.0, 3.0, 4.0, 5.0, 6.0, 7.0, 8.0, 9.0, 10.0, 12.0, 15.0, 20.0, 25.0, 30.0, 35.0, 40.0, 50.0, 60.0, 70.0, 80.0 };
                    foreach (double f in feet)
                        steps.Add(UnitConversion.FeetToMeters(f));
                }
                else
                {
                    double[] meters = { 1.0, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 7.0, 8.0, 10.0, 12.0, 15.0, 20.0, 24.0 };
                    steps.AddRange(meters);
                }
                return steps;
            }

            double to = Longest(kind);

            // Five yards a step, or five meters for a metric player.
            double step = unit == DistanceUnit.Yards ? UnitConversion.YardsToMeters(5.0) : 5.0;

            // The 1e-6 slack keeps a last step that equals the longest shot despite rounding, e.g.
            // 12 x 5 yards = 60 yards for a chip; metric chips stop at 50 m, bunker shots at 35 m.
            for (int i = 1; step * i <= to + 1e-6; i++)
                steps.Add(step * i);

            return steps;
        }

        /// <summary>
        /// The distance <paramref name="by"/> steps along that ladder from the step nearest
        /// to <paramref name="meters"/>; a distance between steps counts reaching the
        /// nearest step as the first move.
        /// </summary>
        public static double Step(ShortGameKind kind, DistanceUnit unit, double meters, int by)
        {
            IReadOnlyList<double> steps = Steps(kind, unit);
            // Only a strictly nearer step replaces the current one, so on a tie the lower step is
            // kept.
            int here = 0;

            for (int i = 1; i < steps.Count; i++)
                if (Math.Abs(steps[i] - meters) < Math.Abs(steps[here] - meters))
                    here = i;

            // When the nearest step already lies in the direction of travel, reaching it uses up
            // one move: from 14 ft the nearest is 15 ft, so +1 gives 15 ft; from 13 ft the nearest
            // is 12 ft, so +1 gives 15 ft.
            if (by > 0 && steps[here] > meters + 1e-6)
                by--;
            if (by < 0 && steps[here] < meters - 1e-6)
                by++;

            // Moves past either end stop at the first or the last step rather than wrapping.
            return steps[Math.Max(0, Math.Min(steps.Count - 1, here + by))];
        }
    }
}
