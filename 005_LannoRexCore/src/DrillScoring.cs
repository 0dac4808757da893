using System;

namespace LannoRex.Core {
    /// <summary>
    /// Scoring rules for the practice-ground drills, kept apart from anything that knows about screens
    /// or the simulator so they can be tested directly.
    /// </summary>
    public static class DrillScoring {
        /// <summary>The top score a station gives: a holed approach, or holing out in one stroke.</summary>
        public const int Holed = 100;

        /// <summary>The centre strip of the fairway that earns full marks - five yards off the line either way.</summary>
        public const double FullMarksOffLineYards = 5d;

        /// <summary>How far off the line still counts at all. At 15 yd the score has already fallen from 100 to 40.</summary>
        public const double BandEdgeYards = 15d;
        public const int BandEdgePoints = 40;

        /// <summary>A full drive, the distance at which <see cref="DrillKind.FairwayFinder"/> is measured.</summary>
        public const double FullDistanceMeters = 200d;

        /// <summary>Points a wedge-matrix cell loses for every yard of spread.</summary>
        public const double PointsPerYardOfSpread = 4d;

        /// <summary>Strokes allowed per station: one for a single-shot drill, three for those played out to the hole.</summary>
        public static int MaxStrokes(DrillKind kind) {
            switch (kind) {
                case DrillKind.ApproachChallenge:
                case DrillKind.LongDrive:
                case DrillKind.FairwayFinder:
                case DrillKind.WedgeMatrix:
                    return 1;
                case DrillKind.UpAndDown:
                case DrillKind.BunkerChallenge:
                case DrillKind.PuttingLadder:
                default:
                    return 3;
            }
        }

        /// <summary>True once the player holes out or has no strokes left.</summary>
        public static bool StationOver(DrillKind kind, int strokes, bool holed) {
            return holed || strokes >= MaxStrokes(kind);
        }

        /// <summary>
        /// Points for a finished attempt.
        /// </summary>
        /// <remarks>
        /// The ladders hole out or score nothing, like golf's up and down: running the ball past the
        /// pin and knocking it back to tap-in length is not short-sided recovery, so scoring weakness
        /// in a bunker as though it were would reward padding the second shot. One-, two- and
        /// three-stroke finishes keep their own values.
        /// <paramref name="totalMeters"/> is every stroke together and is meaningful only for
        /// <see cref="DrillKind.LongDrive"/>.
        /// </remarks>
        public static int Points(DrillKind kind, DrillStation station, int strokes, bool holed, double restMeters, DrillLie restLie, double totalMeters) {
            return Points(kind, station, strokes, holed, restMeters, restLie, totalMeters, 0d);
        }

        /// <summary>
        /// As <see cref="Points"/>, with the lateral error the Fairway Finder reads - zero everywhere
        /// else. Kept a separate overload so nothing else changes shape.
        /// </summary>
        public static int Points(DrillKind kind, DrillStation station, int strokes, bool holed, double restMeters, DrillLie restLie, double totalMeters, double offLineMeters) {
            switch (kind) {
                case DrillKind.FairwayFinder:
                    return FairwayFinderPoints(restLie, offLineMeters, totalMeters);

                case DrillKind.WedgeMatrix:
                    // Every ball is aimed at a cell, so there is no rung to miss - what is worth something
                    // is the group the cell's balls leave, which is decided where the ball is recorded.
                    return Holed;

                case DrillKind.ApproachChallenge:
                    if (holed) return Holed;
                    if (restLie == DrillLie.Water || restLie == DrillLie.Out) return 0;
                    // A negative rest is clamped to zero before the approach is scored against the
                    // station's distance. A missing station scores as a zero-distance approach.
                    return SkillsScoring.Points(station != null ? station.DistanceMeters : 0d, Math.Max(0.0, restMeters));

                case DrillKind.UpAndDown: // green and bunker: up and down for the card is two strokes or fewer
                case DrillKind.BunkerChallenge:
                    if (!holed) return 0;
                    if (strokes <= 1) return Holed;
                    if (strokes == 2) return 60;
                    // Anything over three strokes, or fewer than one, still counts as holed but
                    // scores 0.
                    return strokes == 3 ? 20 : 0;

                case DrillKind.PuttingLadder:
                    if (!holed) return 0;
                    if (strokes <= 1) return Holed;
                    if (strokes == 2) return 50;
                    return strokes == 3 ? 10 : 0;

                case DrillKind.LongDrive:
                    // A drive that finished in a hazard would reward the player for finding the trap - the
                    // same rule the fairway finder applies off the line.
                    return (restLie == DrillLie.Fairway || restLie == DrillLie.Green) ? (int)Math.Round(Math.Max(0.0, totalMeters)) : 0;
            }
            return 0;
        }

        /// <summary>
        /// Fairway-finder score: how straight, scaled by how far. A perfectly straight 200 m drive
        /// scores 100 and a straight 20 m dunt scores 10 - the line and the striking are graded
        /// together, so finding the centre of the fairway off a weak drive is not a winning
        /// game and carrying the trap beyond it is not rewarded.
        /// </summary>
        public static int FairwayFinderPoints(DrillLie restLie, double offLineMeters, double totalMeters) {
            // Any finish off the fairway scores zero, however straight the drive.
            if (restLie != DrillLie.Fairway) return 0;
            double offLine = UnitConversion.MetersToYards(Math.Max(0.0, offLineMeters));
            if (offLine > BandEdgeYards) return 0;
            // 100 within the centre strip, falling to 40 at the band edge - close enough is still good golf.
            double straightness = offLine <= FullMarksOffLineYards ? 100.0 : 100.0 - (offLine - FullMarksOffLineYards) * (100.0 - BandEdgePoints) / (BandEdgeYards - FullMarksOffLineYards);
            // Straightness is scaled by distance: 70 at 150 m gives 70 × 0.75 = 52.5, and
            // Math.Round sends the midpoint to the even number, so it scores 52.
            return (int)Math.Round(straightness * DistanceShare(totalMeters));
        }

        /// <summary>The drive's share of a full drive's 200 meters - capped at 1.0.</summary>
        public static double DistanceShare(double totalMeters) {
            if (double.IsNaN(totalMeters) || totalMeters <= 0.0) return 0.0;
            // Anything at 200 m or longer counts as a full drive, so extra length never raises the
            // score above straightness.
            return Math.Min(1.0, totalMeters / FullDistanceMeters);
        }

        /// <summary>
        /// The wedge matrix's one group score for a cell, read from the carry every ball there reached:
        /// 100 points, less <see cref="PointsPerYardOfSpread"/> for every yard of spread, never below zero.
        /// </summary>
        public static int ConsistencyPoints(System.Collections.Generic.IReadOnlyList<double> carriesMeters) {
            if (carriesMeters == null || carriesMeters.Count == 0) return 0;
            // Spread is converted to yards before the penalty is applied, and the result is
            // floored at zero once the spread reaches 25 yd.
            return Math.Max(0, (int)Math.Round(100d - DrillScoring.PointsPerYardOfSpread * UnitConversion.MetersToYards(Spread(carriesMeters))));
        }

        /// <summary>How far a cell's balls fell from their own mean carry, in meters. Zero for one ball: a single shot has no spread.</summary>
        public static double Spread(System.Collections.Generic.IReadOnlyList<double> carriesMeters) {
            if (carriesMeters == null || carriesMeters.Count == 0) return 0d;
            double mean = 0d;
            foreach (double carry in carriesMeters) mean += carry;
            mean /= carriesMeters.Count;
            double deviation = 0d;
            // This is the mean absolute deviation, not the standard deviation: carries of 100, 100
            // and 106 give a mean of 102 and a spread of (2 + 2 + 4) / 3 ≈ 2.67 m.
            foreach (double carry in carriesMeters) deviation += Math.Abs(carry - mean);
            return deviation / carriesMeters.Count;
        }

        /// <summary>True when a drill's points read as a distance (whole meters) rather than a count of things.</summary>
        /// <remarks>Only the Long Drive: its points ARE the meters, and nothing else reads a drill that way.</remarks>
        public static bool PointsAreMeters(DrillKind kind) {
            return kind == DrillKind.LongDrive;
        }
    }
}
