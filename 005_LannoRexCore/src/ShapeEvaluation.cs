using System;
using System.IO;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    /// <summary>
    /// One graded Shot Shape try: the stage, the measured club path, face-to-path and
    /// finish, the targets and tolerances it was graded against, its points, and the
    /// previous try to compare with.
    /// </summary>
    public sealed class ShapeEvaluation
    {
        public int Stage;
        public string Name { get { return ShotShapeRules.Name(Stage); } }
        public bool LeftHanded;
        public ShapeSpeedBand Band;
        public double Path;
        public double FaceToPath;
        public double FinishAngle;
        public double SpinAxis;
        public double PathTarget;
        public double FaceToPathTarget;
        public double PathTolerance;
        public double FaceTolerance;
        public double LineTolerance;
        public int Points;
        public bool Matched;

        /// <summary>Whether the ball shows the stage's own curve, whatever its distance from the line.</summary>
        public bool CorrectCurve;
        public int? PreviousPoints;
        public double? PreviousPath;
        public double? PreviousFaceToPath;
        public double? PreviousFinishAngle;
        public double? ClubSpeedMph;

        public string Comparison
        {
            get
            {
                if (!PreviousPoints.HasValue) return "FIRST TRY AT THIS CHALLENGE";
                int d = Points - PreviousPoints.Value;
                // Only a gain gets a "+"; a loss already carries its minus sign, e.g. "-3 PTS".
                return (d == 0 ? "SAME SCORE" : (d > 0 ? "+" : "") + d.ToString() + " PTS") + " VS YOUR PREVIOUS TRY";
            }
        }

        /// <summary>What to work on next: the curve, then club path, then face-to-path, then the landing line.</summary>
        public string Guidance
        {
            get
            {
                // An unmatched try names the first thing to fix.
                if (!Matched)
                {
                    if (!CorrectCurve)
                        return "Curve the ball " + (PathTarget > 0 ? "left" : "right") + " back toward the line.";
                    // Checks run in a fixed order so the hint names only the first thing to fix:
                    // curve, club path, face-to-path, then the line.
                    if (Math.Abs(Path - PathTarget) > PathTolerance) return "Move your club path closer to the gold guide.";
                    if (Math.Abs(FaceToPath - FaceToPathTarget) > FaceTolerance) return "Bring face-to-path closer to the displayed target.";
                    return "Keep the shape and bring the landing closer to the center line.";
                }
                return "MATCHED · NEXT CHALLENGE";
            }
        }
    }
}
