using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// The distance a shot plays like under the actual conditions: a club and power are fitted to
    /// carry the distance in the actual environment and elevation, and the same shot's carry in
    /// the reference conditions is returned, bounded to 60-160% of the distance.
    /// </summary>
    public static class PlaysLike
    {
        /// <summary>
        /// Distances below this are returned unchanged.
        /// </summary>
        public const double ShortestMeters = 35.0;

        public static double Distance(double distanceMeters, double elevationMeters,
            FlightEnvironment actual, double aimHeadingRad, FlightEnvironment reference = null)
        {
            if (actual == null)
                throw new ArgumentNullException(nameof(actual));
            // NaN also passes through unchanged.
            if (double.IsNaN(distanceMeters) || distanceMeters < ShortestMeters)
                return distanceMeters;

            // By default the reference is sea level at 25 degrees.
            reference = reference ?? FlightEnvironment.FromAltitudeAndTemperature(0, 25);

            // A ground time of one step effectively stops the run at landing, since only carry is
            // used.
            var simulator = new BallSimulator(null, null, new SimulationOptions
            {
                TimeStep = 1.0 / 250.0,
                MaxGroundTime = 1.0 / 250.0
            });
            var nominal = new FlatGround(SurfaceType.Fairway, 0);
            var course = new FlatGround(SurfaceType.Fairway, elevationMeters);
            var setup = new ShotSetup(Vec3.Zero, aimHeadingRad);
            // At most two rounds of picking a club and refitting power.
            const int maxRounds = 2;

            double goal = distanceMeters;
            for (int round = 0; round < maxRounds; round++)
            {
                // The club is picked from the latest estimate.
                Club club = ClubFor(goal);
                double power = PowerToReach(club, distanceMeters, simulator, setup, actual,
                    course, out double miss);
                ShotResult shot = simulator.Simulate(ShotOf(club, power), setup, reference, nominal);
                // Carry along the line, not total distance.
                double reached = Along(shot);
                if (reached <= 0)
                    return distanceMeters;
                // A club that fell well short of the distance is scaled up in proportion.
                double total = distanceMeters + miss;
                // The fitted power still fell more than 1 m short: the reference carry is scaled
                // by distance/(distance+miss), for example 150 m short by 10 gives a factor of
                // 150/140.
                if (miss < -1.0 && total > 0)
                    reached *= distanceMeters / total;
                // Stop once the estimate picks the same club again.
                bool stable = ClubFor(reached) == club;
                goal = reached;
                if (stable)
                    break;
            }
            // Example: 100 m is kept between 60 and 160 m.
            return Math.Max(distanceMeters * 0.6, Math.Min(distanceMeters * 1.6, goal));
        }

        /// <summary>
        /// The shortest non-putter club whose catalogue carry covers the distance, or the driver.
        /// </summary>
        static Club ClubFor(double carryMeters)
        {
            Club chosen = ClubSet.Driver;
            IReadOnlyList<Club> clubs = ClubSet.Standard;
            for (int i = 0; i < clubs.Count; i++)
            {
                var club = clubs[i];
                if (club.IsPutter || club.CarryMeters < carryMeters)
                    continue;
                // Among clubs that carry far enough, the one with the shortest carry is kept.
                if (club.CarryMeters <= chosen.CarryMeters)
                    chosen = club;
            }
            return chosen;
        }

        /// <summary>
        /// The club's launch at the given power: ball speed scales with power, spin partly.
        /// </summary>
        static Shot ShotOf(Club club, double power)
            => new Shot(BallLaunch.FromLaunchMonitorUnits(club.BallSpeedMph * power, club.LaunchAngleDeg, 0,
                club.SpinRpm * (0.4 + 0.6 * power), 0), "plays-like");

        static double PowerToReach(Club club, double distanceMeters,
            BallSimulator simulator, ShotSetup setup, FlightEnvironment environment,
            IGround ground, out double miss)
        {
            // Secant search on power for the carry along the line, starting from 0.9 and 1.05.
            double low = 0.9;
            double high = 1.05;
            double lowMiss = Along(simulator.Simulate(ShotOf(club, low), setup, environment, ground)) - distanceMeters;
            double highMiss = Along(simulator.Simulate(ShotOf(club, high), setup, environment, ground)) - distanceMeters;
            // Stops within 0.4 m of the distance or after six refinements.
            for (int pass = 0; pass < 6 && Math.Abs(highMiss) > 0.4; pass++)
            {
                double slope = (highMiss - lowMiss) / (high - low);
                if (Math.Abs(slope) < 1e-6)
                    break;
                const double maxPower = 1.35;
                // Power is held within 0.5 to 1.35.
                double next = Math.Max(0.5, Math.Min(maxPower, high - highMiss / slope));
                if (Math.Abs(next - high) < 1e-4)
                    break;
                low = high;
                lowMiss = highMiss;
                high = next;
                highMiss = Along(simulator.Simulate(ShotOf(club, high), setup, environment, ground)) - distanceMeters;
            }
            miss = highMiss;
            return high;
        }

        static double Along(ShotResult result)
        {
            double carry = result.CarryDistance;
            double offline = result.CarryOffline;
            // Carry along the aim line, from the carry and its offline part; zero if offline
            // exceeds carry.
            return Math.Sqrt(Math.Max(0, carry * carry - offline * offline));
        }
    }
}
