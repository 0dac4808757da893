using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game {
    /// <summary>
    /// A stand-in for the real caddie: finds the swing power, or the putt speed, that sends the ball a
    /// wanted distance by simulating shots from the mock shot source.
    /// </summary>
    public static class MockCaddie {
        /// The shallowest swing the power search goes down to.
        private const double MinCarryPower = 0.12d;

        /// <summary>
        /// The power for the club to go this far, found by bisecting simulated shots. The lie is the
        /// ball's own when allowForLie is set, fairway otherwise; a stance, when given, is applied too.
        /// </summary>
        public static double PowerFor(Club club, double targetDistance, BallSimulator simulator,
                                      ShotSetup setup, FlightEnvironment environment, IGround ground,
                                      bool allowForLie = false, StanceSlope? stance = null,
                                      Handedness handedness = Handedness.Right)
        {
            // A putter, a missing club or a distance of zero or less returns full power.
            if (club is null || club.IsPutter || targetDistance <= 0d) { return 1d; }
            SurfaceType lieForPower = allowForLie ? ground.Sample(setup.StartPosition.X,
                setup.StartPosition.Z).Surface : SurfaceType.Fairway;
            // A full swing that does not go clearly past the target: swing full.
            if (TotalDistance(club, 1d, simulator, setup, environment, ground, lieForPower, stance,
                    handedness) <= targetDistance * 1.03) {
                return 1d;
            }
            double lo = MinCarryPower, hi = 1d;
            // Nine halvings leave a power interval of about 0.0017; the search relies on distance
            // rising with power.
            for (int i = 0; i < 9; i++) {
                double mid = 0.5d * (lo + hi);
                if (TotalDistance(club, mid, simulator, setup, environment, ground, lieForPower, stance,
                        handedness) < targetDistance) {
                    lo = mid;
                } else {
                    hi = mid;
                }
            }
            return 0.5d * (lo + hi);
        }

        /// <summary>
        /// The launch speed (m/s) for a putt to roll the distance plus pastHole, found by bisecting
        /// simulated putts.
        /// </summary>
        public static double PuttSpeedFor(double distance, double pastHole,
                                          BallSimulator simulator, ShotSetup setup,
                                          FlightEnvironment environment, IGround ground)
        {
            // At least 5 cm, so a zero or negative total still yields a small putt.
            double target = System.Math.Max(0.05d, distance + pastHole);
            double lo = 0.10d, hi = 12.0d;
            // Twelve halvings of 0.10 to 12 m/s leave about 0.003 m/s.
            for (int i = 0; i < 12; i++) {
                double mid = 0.5d * (lo + hi);
                var shot = new Shot(BallLaunch.FromLaunchMonitorUnits(
                    UnitConversion.MpsToMph(mid), 0, 0, 0, 0), "Mock", 0, ShotKind.Putt);
                double roll = simulator.Simulate(shot, setup, environment, ground, null)
                                       .TotalDistance;
                if (roll < target) { lo = mid; } else { hi = mid; }
            }
            return 0.5d * (lo + hi);
        }

        private static double TotalDistance(Club club, double power, BallSimulator simulator,
                                            ShotSetup setup, FlightEnvironment environment,
                                            IGround ground, SurfaceType lie, StanceSlope? stance,
                                            Handedness handedness) {
            BallLaunch launch = MockShotSource.NominalLaunch(club, power);
            if (stance is StanceSlope slope) {
                launch = StanceModel.Apply(launch, StanceModel.LoftOf(club.Code), slope, handedness);
            }
            // The lie is applied after the stance, to the speed the stance left.
            launch = LieModel.Apply(launch, LieModel.Expected(lie, ShotKind.Full, launch.SpeedMps));
            var shot = new Shot(launch, "Mock", 0, ShotKind.Full);
            return simulator.Simulate(shot, setup, environment, ground, null)
                            .TotalDistance;
        }
    }
}
