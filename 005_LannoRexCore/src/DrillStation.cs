using System;

namespace LannoRex.Core {
    /// <summary>
    /// One shot a <see cref="DrillGame"/> plays - a yardage and where it starts - plus, for the
    /// bunker drill, the bearing the question is asked from.
    /// </summary>
    /// <remarks>
    /// <see cref="Hole"/> names the hole of the practice course the shot is played from.
    /// </remarks>
    public sealed class DrillStation {
        /// <summary>Position in the sequence, 0 first.</summary>
        public int Index { get; internal set; }

        /// <summary>The practice course hole this station is played from.</summary>
        public int Hole { get; internal set; }

        /// <summary>The straight-line distance the target is asked for, in meters.</summary>
        public double DistanceMeters { get; internal set; }

        /// <summary>Where this station's balls begin: a fairway drop, a tee, greenside, the green, or a bunker.</summary>
        public DrillDropKind Drop { get; internal set; }

        /// <summary>
        /// Whether the ball starts on the left side.
        /// </summary>
        public bool LeftSide { get; internal set; }

        /// <summary>
        /// For a <see cref="DrillDropKind.Bunker"/> drop: the bearing the question is asked from, in
        /// degrees; a negative bearing is on the left side.
        /// </summary>
        public double BearingDeg { get; internal set; }

        /// <summary>
        /// The club this station is asked of, by its code. Only the wedge matrix gives one.
        /// </summary>
        public string ClubCode { get; internal set; }

        /// <summary>True when the station asks for a particular club rather than the current one - the wedge matrix's cells.</summary>
        public bool IsCell { get { return !string.IsNullOrEmpty(ClubCode); } }

        /// <summary>How firm a cell is struck, so a half swing is graded against the same club's half-swing set.</summary>
        public SwingLength Swing { get; internal set; } = SwingLength.Full;

        public DrillStation() { }

        public DrillStation(int index, int hole, double distanceMeters, DrillDropKind drop, bool leftSide = false) {
            Index = index;
            Hole = hole;
            DistanceMeters = distanceMeters;
            Drop = drop;
            LeftSide = leftSide;
        }

        /// <summary>A bunker station: the question is the shot from the greenside bunker on that bearing.</summary>
        public DrillStation(int index, int hole, double distanceMeters, double bearingDeg)
            : this(index, hole, distanceMeters, DrillDropKind.Bunker, bearingDeg < 0d) {
            BearingDeg = bearingDeg;
        }

        /// <summary>A wedge-matrix station: one yardage, asked of a particular club struck at a particular swing.</summary>
        public DrillStation(int index, int hole, double distanceMeters, string clubCode, SwingLength swing)
            : this(index, hole, distanceMeters, DrillDropKind.Fairway, false) {
            ClubCode = clubCode;
            Swing = swing;
        }

        /// <summary>
        /// Replaces the planned distance with a measured one. A non-positive or non-finite value is
        /// ignored, so the station keeps a usable distance.
        /// </summary>
        public void Measure(double meters) {
            if (meters > 0.0 && !double.IsNaN(meters) && !double.IsInfinity(meters)) DistanceMeters = meters;
        }
    }
}
