using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Works out, after the simulation has finished, whether and when the ball dropped into the
    /// cup: a sample pair whose path passes within the cup radius near rim height, slowly enough
    /// for its offset from the center.
    /// </summary>
    public static class HoleCapture
    {
        public const double CupRadius = 0.054;
        public const double MaxCaptureSpeed = 1.63;

        /// <summary>
        /// Time at which the ball was captured by the cup, or null if it never was. A trace that
        /// simulated the cup itself supplies its own time when it used the same cup.
        /// </summary>
        public static double? FindCaptureTime(ShotResult result, Vec3 cupPosition)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));
            if (result.CupWasSimulated)
            {
                if (!result.SimulatedCupPosition.HasValue ||
                    !(Vec3.Distance(result.SimulatedCupPosition.Value, cupPosition) < 0.001))
                    return null;
                return result.CupCaptureTime;
            }
            var points = result.Points;
            for (int i = 1; i < points.Count; i++)
            {
                TrajectoryPoint previous = points[i - 1];
                TrajectoryPoint current = points[i];
                // A ball in the air passes over the cup.
                if (previous.Phase == BallPhase.Flight)
                    continue;
                bool deflected = false;
                foreach (var e in result.Events)
                {
                    // Sample pairs where the ball hit the flagstick, was knocked or struck an
                    // obstacle are skipped.
                    if (e.Time <= previous.Time || e.Time > current.Time)
                        continue;
                    if (e.Type == TrajectoryEventType.Flagstick ||
                        e.Type == TrajectoryEventType.Knock ||
                        e.Type == TrajectoryEventType.Obstacle)
                    {
                        deflected = true;
                        break;
                    }
                }
                if (deflected)
                    continue;
                // Closest approach of the horizontal chord between the two samples to the cup.
                double px = previous.Position.X - cupPosition.X;
                double pz = previous.Position.Z - cupPosition.Z;
                double cx = current.Position.X - previous.Position.X;
                double cz = current.Position.Z - previous.Position.Z;
                double chordSq = cx * cx + cz * cz;
                double fraction = chordSq > 1e-12
                    ? Math.Max(0, Math.Min(1, -(px * cx + pz * cz) / chordSq))
                    : 0;
                double horizontalX = px + cx * fraction;
                double horizontalZ = pz + cz * fraction;
                double distanceFromCup = Math.Sqrt(horizontalX * horizontalX
                    + horizontalZ * horizontalZ);
                if (distanceFromCup >= CupRadius)
                    continue;
                // Within a ball diameter of the rim's height.
                double heightAtEntry = previous.Position.Y
                    + (current.Position.Y - previous.Position.Y) * fraction - cupPosition.Y;
                // 0.04267 m is a ball diameter.
                if (Math.Abs(heightAtEntry) > GolfBall.Diameter)
                    continue;
                double speedAtEntry = previous.Velocity.Magnitude
                    + (current.Velocity.Magnitude - previous.Velocity.Magnitude)
                        * fraction;
                // Allowed speed falls off with the offset: full 1.63 m/s through the center, zero
                // at the rim. At half the radius, 1.63 * sqrt(0.75) = about 1.41.
                double acceptableSpeed = MaxCaptureSpeed * Math.Sqrt(
                    1.0 - distanceFromCup / CupRadius * (distanceFromCup / CupRadius));
                if (speedAtEntry <= acceptableSpeed)
                    return previous.Time + (current.Time - previous.Time) * fraction;
            }
            return null;
        }
    }
}
