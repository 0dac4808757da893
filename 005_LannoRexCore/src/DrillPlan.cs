using System;
using System.Collections.Generic;

namespace LannoRex.Core {
    /// <summary>The options a player chooses from on the practice-ground screen.</summary>
    public sealed class DrillSetup {
        public DrillKind Kind;
        /// <summary>Balls each player plays at every station.</summary>
        public int BallsPerStation = 1;
        public int Players = 1;
    }

    /// <summary>
    /// The stations a drill is played at, separated from <see cref="DrillGame"/> so the plan is
    /// checkable on its own.
    /// </summary>
    public static class DrillPlan {
        /// <summary>The greenside bunker's distance, the one every <see cref="BunkerBearingsDeg"/> station is played at: 40 yd to the pin.</summary>
        public const double GreensideBunkerMeters = 36.6;
        public const int Drives = 6;
        public const int FairwayFinderDrives = 10;

        /// <summary>The wedge matrix's single yardage: every club at every swing is asked for it.</summary>
        public const double WedgeMatrixYards = 130d;

        /// <summary>The default cap on the number of stations a drill is built with.</summary>
        public const int MostStations = 10;

        /// <summary>The approach ladder's yardages, in the order they are played.</summary>
        public static readonly double[] ApproachLadderYards = new double[] { 60d, 90d, 110d, 130d, 150d, 170d, 185d, 200d, 120d };
        /// <summary>
        /// The greenside ladder's yardages; the stations alternate left/right, starting on the left.
        /// </summary>
        public static readonly double[] GreensideLadderYards = new double[] { 12d, 30d, 18d, 25d, 15d, 22d, 28d, 20d, 14d };
        /// <summary>The putting ladder's lengths, alternating left/right for the same reason.</summary>
        public static readonly double[] PuttingLadderFeet = new double[] { 3d, 6d, 10d, 15d, 25d, 40d };
        /// <summary>
        /// The bunker stations' bearings, either side of the green; a negative bearing starts on the left.
        /// </summary>
        public static readonly double[] BunkerBearingsDeg = new double[] { 70d, -70d, 130d, -130d, 180d, 35d };

        /// <summary>Pitching wedge first, the loft then climbing to the lob.</summary>
        public static readonly string[] WedgeMatrixClubs = new string[] { "PW", "SW", "LW" };
        public static readonly SwingLength[] WedgeMatrixSwings = new SwingLength[] { SwingLength.Half, SwingLength.ThreeQuarter, SwingLength.Full };

        /// <summary>The stations for a drill, in the order they are played.</summary>
        /// <remarks>
        /// Every station is played from the hole the drill starts on.
        /// <paramref name="maxStations"/> caps the list; 0 or less gives no stations at all.
        /// </remarks>
        public static IReadOnlyList<DrillStation> Build(DrillKind kind, int maxStations = MostStations) {
            List<DrillStation> stations = new List<DrillStation>();
            // A cap of zero or less returns an empty plan, and DrillGame treats an empty plan as
            // already over.
            if (maxStations <= 0) return stations;
            int hole = PracticeGround.HoleOf(kind);
            switch (kind) {
                case DrillKind.ApproachChallenge:
                // The ladders stop at whichever is shorter, the table or the cap: with the default
                // cap of 10 the nine approach yardages are all played.
                for (int i = 0; i < ApproachLadderYards.Length && i < maxStations; i++)
                    stations.Add(new DrillStation(i, hole, UnitConversion.YardsToMeters(ApproachLadderYards[i]), DrillDropKind.Fairway));
                break;

                case DrillKind.UpAndDown:
                for (int i = 0; i < GreensideLadderYards.Length && i < maxStations; i++)
                    stations.Add(new DrillStation(i, hole, UnitConversion.YardsToMeters(GreensideLadderYards[i]),
                                                  DrillDropKind.Greenside, (i % 2) == 0));
                break;

                case DrillKind.BunkerChallenge:
                for (int i = 0; i < BunkerBearingsDeg.Length && i < maxStations; i++)
                    stations.Add(new DrillStation(i, hole, GreensideBunkerMeters, BunkerBearingsDeg[i]));
                break;

                case DrillKind.PuttingLadder:
                for (int i = 0; i < PuttingLadderFeet.Length && i < maxStations; i++)
                    stations.Add(new DrillStation(i, hole, UnitConversion.FeetToMeters(PuttingLadderFeet[i]),
                                                  DrillDropKind.Green, (i % 2) == 0));
                break;

                case DrillKind.LongDrive:
                case DrillKind.FairwayFinder:
                // Every station is the same tee, at the length of the drill's hole; the Fairway Finder
                // gets more drives than the Long Drive.
                double drives = PracticeGround.Create().holes[hole].lengthMeters;
                int count = kind == DrillKind.LongDrive ? Drives : FairwayFinderDrives;
                for (int i = 0; i < Math.Min(count, maxStations); i++)
                    stations.Add(new DrillStation(i, hole, drives, DrillDropKind.Tee));
                break;

                case DrillKind.WedgeMatrix:
                // One yardage, every club at every swing - the grooming map.
                double target = UnitConversion.YardsToMeters(WedgeMatrixYards);
                // Cells run club-major: i / 3 picks the club and i % 3 picks the swing, so
                // stations 0 to 2 are PW half, PW three-quarter and PW full. Nine cells fit within
                // the default cap.
                for (int i = 0; i < WedgeMatrixClubs.Length * WedgeMatrixSwings.Length && i < maxStations; i++)
                    stations.Add(new DrillStation(i, hole, target, WedgeMatrixClubs[i / WedgeMatrixSwings.Length],
                                                  WedgeMatrixSwings[i % WedgeMatrixSwings.Length]));
                break;
            }
            return stations;
        }
    }
}
