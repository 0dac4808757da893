using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// A shot's path as plain samples and milestones (what a replay stores), and a playable
    /// <see cref="ShotResult"/> rebuilt from them.
    /// </summary>
    public static class ShotPath
    {
        public static List<(double TimeSeconds, Vec3 Position, BallPhase Phase)> Samples(ShotResult result)
        {
            var samples = new List<(double, Vec3, BallPhase)>();
            if (result == null) return samples;
            foreach (TrajectoryPoint point in result.Points) samples.Add((point.Time, point.Position, point.Phase));
            return samples;
        }

        public static List<(TrajectoryEventType Type, double TimeSeconds, SurfaceType Surface)> Events(ShotResult result)
        {
            var events = new List<(TrajectoryEventType, double, SurfaceType)>();
            if (result == null) return events;
            foreach (TrajectoryEvent e in result.Events) events.Add((e.Type, e.Time, e.Surface));
            return events;
        }

        /// <summary>The stored path as a result that plays back as it was recorded: it rests where the trail ends.</summary>
        public static ShotResult Rebuild(Vec3 start, IReadOnlyList<(double TimeSeconds, Vec3 Position, BallPhase Phase)> samples,
            IReadOnlyList<(TrajectoryEventType Type, double TimeSeconds, SurfaceType Surface)> events, double? cupTimeSeconds)
        {
            var points = new List<TrajectoryPoint>();
            foreach (var (t, position, phase) in samples) points.Add(new TrajectoryPoint(t, position, Vec3.Zero, 0, phase));
            var result = new ShotResult(points, new List<TrajectoryEvent>(), start, 0);
            var milestones = (List<TrajectoryEvent>)result.Events;
            foreach (var (type, t, surface) in events) milestones.Add(new TrajectoryEvent(type, t, result.PositionAt(t), surface, 0));
            if (points.Count > 0)
            {
                result.RestPosition = points[points.Count - 1].Position;
                result.TotalTime = points[points.Count - 1].Time;
            }
            result.CupCaptureTime = cupTimeSeconds;
            return result;
        }
    }
}
