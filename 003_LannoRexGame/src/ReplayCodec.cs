using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// Turns the recorder's live shot data into the JSON-simple arrays the cloud wire holds and back again.
    /// A trail is flattened to five numbers per sample (time, x, y, z, phase) and milestones to three (type, time, surface).
    /// </summary>
    public static class ReplayCodec
    {
        /// <summary>The most milestones a shot's replay carries.</summary>
        public const int MaxEvents = 200;

        /// <summary>Fills the replay fields of an already-built wire shot from a simulated result; a trail of nothing is left out.</summary>
        public static void Write(CloudShot shot, ShotResult result)
        {
            if (shot == null || result == null) return;
            var samples = ShotPath.Samples(result);
            // With no samples every replay field stays as it was, so the shot goes out without a
            // replay.
            if (samples.Count == 0) return;

            shot.startPosition = Position(result.StartPosition);
            shot.restPosition = Position(result.RestPosition);
            shot.path = Path(samples);
            shot.events = Events(ShotPath.Events(result));
            shot.cupTimeSeconds = result.CupCaptureTime is { } t ? Math.Round(t, 2) : (double?)null;
        }

        public static double[] Position(Vec3 position)
            => new[] { Math.Round(position.X, 3), Math.Round(position.Y, 3), Math.Round(position.Z, 3) };

        /// <summary>
        /// Five floats per sample; for example a sample at 1.234 s at (10.5, 2.0, -3.456) in phase
        /// 2 becomes 1.23, 10.5, 2, -3.46, 2.
        /// </summary>
        public static List<float> Path(IReadOnlyList<(double TimeSeconds, Vec3 Position, BallPhase Phase)> samples)
        {
            var flat = new List<float>((samples?.Count ?? 0) * 5);
            if (samples == null) return flat;
            foreach (var (t, position, phase) in samples)
            {
                flat.Add(Hundredths(t));
                flat.Add(Hundredths(position.X));
                flat.Add(Hundredths(position.Y));
                flat.Add(Hundredths(position.Z));
                flat.Add((float)phase);
            }
            return flat;
        }

        /// <summary>
        /// The recorded milestones as the <c>[type, timeSeconds, surface]</c> triples the wire carries. A shot past the
        /// <see cref="MaxEvents"/> ceiling keeps its first 199 milestones and its last one, rather than letting a
        /// degenerate shot turn into a rejected upload.
        /// </summary>
        public static List<float> Events(IReadOnlyList<(TrajectoryEventType Type, double TimeSeconds, SurfaceType Surface)> events)
        {
            var flat = new List<float>();
            if (events == null) return flat;
            for (int i = 0; i < events.Count; i++)
            {
                // With 250 events, indices 0 to 198 and 249 are kept: 200 triples, which is
                // exactly MaxEvents.
                if (events.Count > MaxEvents && i >= 199 && i < events.Count - 1) continue;
                flat.Add((int)events[i].Type);
                flat.Add(Hundredths(events[i].TimeSeconds));
                flat.Add((int)events[i].Surface);
            }
            return flat;
        }

        public static List<(double TimeSeconds, Vec3 Position, BallPhase Phase)> Samples(IReadOnlyList<float> path)
        {
            var samples = new List<(double, Vec3, BallPhase)>();
            // A path that fails validation gives no samples at all rather than a partial trail.
            if (!ReplayRules.IsValidPath(path)) return samples;
            for (int i = 0; i < path.Count; i += 5)
            {
                var position = new Vec3(path[i + 1], path[i + 2], path[i + 3]);
                // The phase is rounded before the cast so a float such as 1.9999 still reads back
                // as phase 2.
                samples.Add((path[i], position, (BallPhase)(int)Math.Round(path[i + 4])));
            }
            return samples;
        }

        /// <summary>
        /// The wire triples back as milestones: only types this game knows survive, and an unknown surface
        /// falls back to the fairway.
        /// </summary>
        public static List<(TrajectoryEventType Type, double TimeSeconds, SurfaceType Surface)> ReadEvents(IReadOnlyList<float> events)
        {
            var milestones = new List<(TrajectoryEventType, double, SurfaceType)>();
            if (events == null || !ReplayRules.IsValidEvents(events)) return milestones;
            // Unknown types are dropped together with their whole triple, so later milestones keep
            // their alignment.
            for (int i = 0; i + 2 < events.Count; i += 3)
            {
                int type = (int)Math.Round(events[i]);
                int surface = (int)Math.Round(events[i + 2]);
                if (!Enum.IsDefined(typeof(TrajectoryEventType), type)) continue;
                milestones.Add(((TrajectoryEventType)type, events[i + 1],
                    Enum.IsDefined(typeof(SurfaceType), surface) ? (SurfaceType)surface : SurfaceType.Fairway));
            }
            return milestones;
        }

        /// <summary>
        /// The shot rebuilt as a playable <see cref="ShotResult"/> from what was stored, or null when its start position
        /// is invalid or its trail holds no usable samples.
        /// </summary>
        public static ShotResult Rebuild(ReplayShot shot)
        {
            if (shot == null || !ReplayRules.IsValidPosition(shot.startPosition)) return null;
            var samples = Samples(shot.path);
            // Null here lets callers skip a shot that can't be replayed instead of getting an
            // empty result.
            if (samples.Count == 0) return null;
            return ShotPath.Rebuild(ToVec3(shot.startPosition), samples, ReadEvents(shot.events), shot.cupTimeSeconds);
        }

        /// <summary>
        /// True when the stored shot was played with the putter, or when the first sample of its trail
        /// is in any phase but the opening one.
        /// </summary>
        public static bool IsPutt(ReplayShot shot)
        {
            if (shot == null) return false;
            if (string.Equals(shot.club, ClubSet.Putter.Code, StringComparison.OrdinalIgnoreCase)) return true;
            // Phase 0 marks the opening phase; the fifth float is the phase of the first sample.
            return shot.path != null && shot.path.Count >= 5
                && Math.Round(shot.path[4]) != 0;
        }

        public static Vec3 ToVec3(double[] position)
            => position == null || position.Length != 3 ? Vec3.Zero : new Vec3(position[0], position[1], position[2]);

        /// <summary>
        /// Rounding is to two decimal places before narrowing to float, so the stored value is only
        /// about a hundredth.
        /// </summary>
        private static float Hundredths(double value) => (float)Math.Round(value, 2);
    }
}
