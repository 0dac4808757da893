using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// One simulated shot: its sampled path, what happened along it, and the figures the run
    /// recorded. <see cref="BallSimulator"/> fills it in as the shot runs.
    /// </summary>
    public sealed class ShotResult
    {
        /// <summary>
        /// Wraps the simulator's live lists, so samples and events added later show up here.
        /// </summary>
        public ShotResult(List<TrajectoryPoint> points, List<TrajectoryEvent> events, Vec3 startPosition, double aimHeadingRad)
        {
            Points = points ?? throw new ArgumentNullException(nameof(points));
            Events = events ?? throw new ArgumentNullException(nameof(events));
            StartPosition = startPosition;
            AimHeadingRad = aimHeadingRad;
        }

        public IReadOnlyList<TrajectoryPoint> Points { get; }
        public IReadOnlyList<TrajectoryEvent> Events { get; }
        public Vec3 StartPosition { get; }
        public double AimHeadingRad { get; }

        public Vec3 CarryPosition { get; internal set; }
        public double CarryDistance { get; internal set; }
        /// <summary>Carry to the horizontal plane through the launch point.</summary>
        public double CarryFlatDistance { get; internal set; }
        /// <summary>Metres right of the aim line at landing; negative is left.</summary>
        public double CarryOffline { get; internal set; }
        /// <summary>Highest point above the launch height before the first landing.</summary>
        public double ApexHeight { get; internal set; }
        public double FlightTime { get; internal set; }
        public double LandingSpeed { get; internal set; }
        public double LandingSpinRate { get; internal set; }
        /// <summary>Descent below horizontal at the first landing; positive when falling.</summary>
        public double LandingAngleRad { get; internal set; }
        public SurfaceType LandingSurface { get; internal set; }

        public Vec3 RestPosition { get; internal set; }
        public SurfaceType RestSurface { get; internal set; }
        public double TotalDistance { get; internal set; }
        public double TotalOffline { get; internal set; }
        /// <summary>Roll along the aim line from the carry point; negative when the ball comes back.</summary>
        public double RollDistance { get; internal set; }
        public double TotalTime { get; internal set; }

        public int BounceCount { get; internal set; }
        public int WaterSkips { get; internal set; }
        public int ObstacleHits { get; internal set; }
        public int SolidHits { get; internal set; }
        public int FlagstickHits { get; internal set; }
        /// <summary>The roll ran out of time with the ball still moving.</summary>
        public bool GroundTimeLimitReached { get; internal set; }

        /// <summary>Whether the run had a cup, and where it was.</summary>
        public bool CupWasSimulated { get; internal set; }
        public Vec3? SimulatedCupPosition { get; internal set; }
        public CupDynamics.Outcome CupOutcome { get; internal set; }
        /// <summary>When the ball settled in the cup, or null when it did not.</summary>
        public double? CupCaptureTime { get; internal set; }

        /// <summary>The ball came to rest in water.</summary>
        public bool EndedInWater => RestSurface == SurfaceType.Water;

        /// <summary>
        /// The ball's position at a time on the run clock, interpolated between samples and held
        /// at the first and last sample outside them.
        /// </summary>
        public Vec3 PositionAt(double time)
        {
            if (Points.Count == 0) return StartPosition;
            if (time <= Points[0].Time) return Points[0].Position;
            for (int i = 1; i < Points.Count; i++)
            {
                TrajectoryPoint previous = Points[i - 1], next = Points[i];
                if (time > next.Time) continue;
                double span = next.Time - previous.Time;
                return span > 1e-12
                    ? Vec3.Lerp(previous.Position, next.Position, (time - previous.Time) / span)
                    : next.Position;
            }
            return Points[Points.Count - 1].Position;
        }

        /// <summary>
        /// The ball's position at a time, as <see cref="PositionAt"/> gives it, with the phase of
        /// the last sample at or before that time (the first sample's before the run starts).
        /// </summary>
        public Vec3 Evaluate(double time, out BallPhase phase)
        {
            phase = Points.Count > 0 ? Points[0].Phase : BallPhase.Rest;
            for (int i = 1; i < Points.Count && Points[i].Time <= time; i++) phase = Points[i].Phase;
            return PositionAt(time);
        }
    }
}
