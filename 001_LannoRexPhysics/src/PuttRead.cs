using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>How a putt is to be played: the pace, the aim off the straight line to the cup,
    /// how long it plays, and the line the ball takes.</summary>
    public sealed class PuttRead
    {
        /// <summary>Aim offsets under this many metres read as straight.</summary>
        public const double StraightMeters = 0.02;

        public PuttRead(double distanceMeters, double speedMps, double aimOffsetRad, double playsLikeMeters, IReadOnlyList<Vec3> path)
        {
            DistanceMeters = distanceMeters;
            SpeedMps = speedMps;
            AimOffsetRad = aimOffsetRad;
            PlaysLikeMeters = playsLikeMeters;
            Path = path;
        }

        /// <summary>The straight distance from the ball to the cup.</summary>
        public double DistanceMeters { get; }

        /// <summary>The speed the ball is struck at.</summary>
        public double SpeedMps { get; }

        /// <summary>Radians off the line to the cup; positive aims right.</summary>
        public double AimOffsetRad { get; }

        /// <summary>How far right of the cup to aim, at the cup's distance; negative is left.</summary>
        public double AimOffsetMeters => DistanceMeters * Math.Tan(AimOffsetRad);

        /// <summary>How far the same pace would roll on a level green, short of the margin past
        /// the cup.</summary>
        public double PlaysLikeMeters { get; }

        /// <summary>The ball's line from where it lies to where it stops.</summary>
        public IReadOnlyList<Vec3> Path { get; }

        public bool IsStraight => Math.Abs(AimOffsetMeters) < StraightMeters;
    }

    /// <summary>
    /// Reads putts by rolling them through <see cref="BallSimulator"/>: the pace that finishes
    /// the ball <see cref="PastTheCupMeters"/> further than the cup, and the aim that takes its
    /// line over the cup.
    /// </summary>
    public static class PuttReader
    {
        /// <summary>How far past the cup a read putt finishes.</summary>
        public const double PastTheCupMeters = 0.3;

        /// <summary>Rounds of correcting the aim, and the miss, radians, that ends them early.</summary>
        private const int AimRounds = 8;
        private const double CloseEnoughRad = 1e-3;

        /// <summary>Rounds of halving the pace, and the gap, m/s, that ends them early.</summary>
        private const int PaceRounds = 20;
        private const double PaceStep = 0.002;

        /// <summary>The read from <paramref name="ball"/> to <paramref name="cup"/>; null when the
        /// ball sits on the cup or no pace rolls it there.</summary>
        public static PuttRead Read(Vec3 ball, Vec3 cup, FlightEnvironment environment, IGround ground, SurfaceSet surfaces)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            Vec3 toCup = (cup - ball).Horizontal;
            double distance = toCup.Magnitude;
            if (!(distance > 1e-3)) return null;

            var simulator = new BallSimulator(null, surfaces, new SimulationOptions { TimeStep = 0.002, SampleInterval = 0.02 });
            double heading = Math.Atan2(toCup.X, toCup.Z);
            double want = distance + PastTheCupMeters;
            double aim = 0, speed = 0;
            ShotResult rolled = null;
            for (int round = 0; round < AimRounds; round++)
            {
                var setup = new ShotSetup(ball, heading + aim);
                speed = SpeedToRoll(want, setup, simulator, environment, ground);
                if (!(speed > 0)) return null;
                rolled = simulator.Simulate(Putt(speed), setup, environment, ground);
                Vec3 passing = (Nearest(rolled.Points, cup) - ball).Horizontal;
                if (passing.Magnitude < 1e-6) return null;
                // The turn from where the line passes the cup onto the cup; the aim takes it up.
                double miss = Wrap(heading - Math.Atan2(passing.X, passing.Z));
                if (Math.Abs(miss) < CloseEnoughRad) break;
                aim = Wrap(aim + miss);
            }

            var path = new List<Vec3>(rolled.Points.Count);
            foreach (TrajectoryPoint p in rolled.Points) path.Add(p.Position);
            double level = simulator.Simulate(Putt(speed), ShotSetup.Default, environment,
                new FlatGround(SurfaceType.Green)).TotalDistance;
            return new PuttRead(distance, speed, aim, Math.Max(0, level - PastTheCupMeters), path);
        }

        /// <summary>The speed that rolls a putt <paramref name="distanceMeters"/> from the setup's
        /// start, up to the fastest putt <see cref="PuttRules"/> accept; 0 for no distance.</summary>
        public static double SpeedToRoll(double distanceMeters, ShotSetup setup, BallSimulator simulator,
            FlightEnvironment environment, IGround ground)
        {
            if (setup == null) throw new ArgumentNullException(nameof(setup));
            if (simulator == null) throw new ArgumentNullException(nameof(simulator));
            if (!(distanceMeters > 0)) return 0;
            double fastest = UnitConversion.MphToMps(PuttRules.FastestPuttMph);
            // A level green's pace, v² = 2·μ·g·d, with room for the skid, as the first bound.
            double low = 0;
            double high = Math.Min(fastest, Math.Max(0.5, 1.5 * Math.Sqrt(2 * simulator.Surfaces.green.rollingResistance
                * environment.Gravity * distanceMeters)));
            while (Rolled(high, setup, simulator, environment, ground) < distanceMeters)
            {
                if (high >= fastest) return fastest;
                low = high;
                high = Math.Min(fastest, high * 2);
            }
            for (int round = 0; round < PaceRounds && high - low > PaceStep; round++)
            {
                double middle = 0.5 * (low + high);
                if (Rolled(middle, setup, simulator, environment, ground) < distanceMeters) low = middle;
                else high = middle;
            }
            return 0.5 * (low + high);
        }

        /// <summary>The point of the sampled path that passes nearest the cup, across the ground.</summary>
        private static Vec3 Nearest(IReadOnlyList<TrajectoryPoint> points, Vec3 cup)
        {
            Vec3 best = points[0].Position;
            double bestDistance = double.MaxValue;
            for (int i = 1; i < points.Count; i++)
            {
                Vec3 a = points[i - 1].Position, b = points[i].Position;
                Vec3 step = (b - a).Horizontal;
                double length = Vec3.Dot(step, step);
                double t = length > 1e-12 ? Math.Max(0, Math.Min(1, Vec3.Dot((cup - a).Horizontal, step) / length)) : 0;
                Vec3 at = Vec3.Lerp(a, b, t);
                double distance = (at - cup).HorizontalMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = at; }
            }
            return best;
        }

        private static double Rolled(double speed, ShotSetup setup, BallSimulator simulator,
            FlightEnvironment environment, IGround ground)
            => simulator.Simulate(Putt(speed), setup, environment, ground).TotalDistance;

        /// <summary>A putt struck straight along the aim at a speed, with no hop and no spin.</summary>
        private static Shot Putt(double speedMps)
            => new Shot(new BallLaunch(speedMps, 0, 0, 0, 0), "Putt read", 0, ShotKind.Putt);

        private static double Wrap(double radians)
        {
            while (radians > Math.PI) radians -= 2.0 * Math.PI;
            while (radians < -Math.PI) radians += 2.0 * Math.PI;
            return radians;
        }
    }
}
