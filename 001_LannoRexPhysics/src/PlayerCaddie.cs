using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// A caddie's advice for a computer player's shot: what kind, with which club, and
    /// what it leaves to the cup.
    /// </summary>
    public readonly struct CaddieAdvice
    {
        public CaddieAdvice(CaddieAdviceKind kind, Club club, double leavesMeters)
        {
            Kind = kind;
            Club = club;
            LeavesMeters = leavesMeters;
        }

        public static CaddieAdvice None => default(CaddieAdvice);

        public CaddieAdviceKind Kind { get; }
        public Club Club { get; }
        public double LeavesMeters { get; }

        /// <summary>
        /// Advice is empty both for the None kind and for a missing club, so default(CaddieAdvice)
        /// counts as none.
        /// </summary>
        public bool IsNone => Kind == CaddieAdviceKind.None || Club == null;
    }

    /// <summary>
    /// A computer player's caddie: the handicap read from its shots, and when a shot is
    /// worth saying.
    /// </summary>
    public static class PlayerCaddie
    {
        // The number a profile starts a computer player on before any round exists to
        // measure it against.
        public const double DefaultHandicap = 15;

        // Under five clean shots a club is left out of the reading.
        public const int FewestShots = 5;

        // Water is worth saying when it runs past this share of the shot.
        public const double WaterWorthSayingShare = 0.5;

        // A computer player's skill: the bag is flown at the handicap first asked for, and
        // the handicap is then read off the player's own shots against that bag. Driver and
        // 7 iron carry the swing speed.
        public static OpponentSkill SkillFor(IReadOnlyDictionary<string, double> carries,
                                             IReadOnlyList<ShotRecord> shots, int player,
                                             double fallbackHandicap = DefaultHandicap)
        {
            Club iron = ClubSet.Find("I7");
            double driverFactor = SpeedFactorFor(ClubSet.Driver, ClubSet.CarryOf(ClubSet.Driver, carries));
            double ironFactor = SpeedFactorFor(iron, ClubSet.CarryOf(iron, carries));
            // The primer exists only to fly a bag at the fallback handicap. The recorded shots are
            // measured against that bag, and the handicap read from them replaces the fallback in
            // the result.
            OpponentSkill primer = OpponentSkill.ForPlayer(fallbackHandicap, driverFactor, ironFactor);

            return OpponentSkill.ForPlayer(ScatterHandicap(shots, player, OpponentBag.Flown(primer), fallbackHandicap), driverFactor, ironFactor);
        }

        // The caddie attached to a computer player, with its own bag flown at its skill.
        public static OpponentCaddie CaddieFor(OpponentSkill skill, SurfaceSet surfaces = null)
        {
            if (skill == null) throw new ArgumentNullException(nameof(skill));
            return new OpponentCaddie(skill, OpponentBag.Flown(skill), surfaces);
        }

        // The swing-speed factor that flies a club to the given carry, at sea level and 25
        // degrees. Without a club or a usable carry the factor is one.
        public static double SpeedFactorFor(Club club, double carryMeters)
        {
            // A carry of 1 m or less, NaN, infinity and putters all give a neutral factor of one
            // rather than being solved.
            if (club == null || club.IsPutter || !(carryMeters > 1.0) || double.IsInfinity(carryMeters))
                return 1.0;

            var env = FlightEnvironment.FromAltitudeAndTemperature(0.0, 25.0);
            var sim = new BallSimulator(null, null, new SimulationOptions { TimeStep = 0.002, SampleInterval = 0.05 });
            var ground = new FlatGround(SurfaceType.Fairway, 0.0);
            const double exponent = 10.0 / 13.5;

            // The first guess treats carry as rising with speed to the power 1.35, so the factor
            // is the carry ratio to the power 1/1.35. Twice the book carry starts at about 1.67
            // before the clamp.
            double factor = Clamp(Math.Pow(carryMeters / Math.Max(1, club.CarryMeters), exponent));
            // Up to eight passes, stopping once the carry is within 0.25 m or the factor
            // stops moving.
            for (int i = 0; i < 8; i++)
            {
                var skill = OpponentSkill.ForPlayer(DefaultHandicap, factor, factor);
                var shot = new Shot(OpponentSwing.Nominal(club, skill), "Computer", 0);
                double got = sim.Simulate(shot, ShotSetup.Default, env, ground).CarryDistance;
                // A zero or NaN carry from the simulator stops the loop and keeps the current
                // factor, so no division by zero follows.
                if (!(got > 0.0) || Math.Abs(got - carryMeters) < 0.25) break;
                double next = Clamp(factor * Math.Pow(carryMeters / got, exponent));
                if (Math.Abs(next - factor) < 1e-4) break;
                factor = next;
            }
            return factor;
        }

        // The handicap a computer player is told, read club by club off the lateral and
        // carry scatter of its clean shots, the lateral counting twice. A club with fewer
        // than FewestShots clean shots is skipped; with none at all the fallback stands.
        public static double ScatterHandicap(IReadOnlyList<ShotRecord> shots, int player,
                                             OpponentBag bag,
                                             double fallback = DefaultHandicap)
        {
            if (shots == null || bag == null) return fallback;

            double strokes = 0;
            double weight = 0;
            foreach (var reach in bag.Clubs)
            {
                int count = 0;
                double carrySum = 0, offSum = 0;
                foreach (var shot in shots)
                    if (Counts(shot, player, reach.Club))
                    {
                        ++count;
                        carrySum += shot.CarryMeters;
                        offSum += shot.CarryOfflineMeters;
                    }
                // A club below FewestShots is skipped entirely, so it adds nothing to the weight.
                if (count < FewestShots) continue;

                double carryMean = carrySum / count, offMean = offSum / count;
                double carryVariance = 0, lateralVariance = 0;
                foreach (var shot in shots)
                    if (Counts(shot, player, reach.Club))
                    {
                        carryVariance += (shot.CarryMeters - carryMean) * (shot.CarryMeters - carryMean);
                        lateralVariance += (shot.CarryOfflineMeters - offMean) * (shot.CarryOfflineMeters - offMean);
                    }
                // Sample deviation divides by count - 1. FewestShots keeps count at least 5, so it
                // is never zero.
                double lateralSigma = Math.Sqrt(lateralVariance / (count - 1));
                double carrySigma = Math.Sqrt(carryVariance / (count - 1));

                var lateral = HandicapFor(
                    h => LateralSigma(reach, OpponentSkill.ForHandicap(h)), lateralSigma);
                var carry = HandicapFor(
                    h => OpponentSkill.ForHandicap(h).CarrySigmaFraction * carryMean, carrySigma);
                // Each club weighs in by its shot count, and lateral counts twice against carry,
                // hence 3 * count in the weight. A club with 10 shots, lateral 12 and carry 18,
                // adds 420 over 30, or 14.
                strokes += count * (2 * lateral + carry);
                weight += 3 * count;
            }
            // With no club qualifying the weight stays zero and the fallback is returned
            // unchanged.
            return weight > 0 ? strokes / weight : fallback;
        }

        // What a computer player's caddie says about a planned shot: nothing on an
        // ordinary one, and a lay-up, a way back into play or a carry over water otherwise.
        public static CaddieAdvice Advise(OpponentPlan plan, OpponentHole hole, Vec3 ball)
        {
            if (plan == null || hole == null || plan.IsPutt || plan.Club == null
                || plan.Club.IsPutter) return CaddieAdvice.None;
            // This is the distance the planned target leaves to the cup, measured on the
            // horizontal only.
            double leaves = (hole.Cup - plan.Target).HorizontalMagnitude;

            switch (plan.Intent)
            {
                case OpponentIntent.LayUp:
                    return new CaddieAdvice(CaddieAdviceKind.LayUp, plan.Club, leaves);
                case OpponentIntent.Recovery:
                    return new CaddieAdvice(CaddieAdviceKind.BackIntoPlay, plan.Club, leaves);
                case OpponentIntent.TeeShot:
                    if (CarriesWater(plan, hole, ball))
                        return new CaddieAdvice(CaddieAdviceKind.CarryTheWater, plan.Club, leaves);
                    // A tee shot with anything but the driver is reported as a lay-up.
                    return plan.Club.Category == ClubCategory.Driver
                        ? CaddieAdvice.None
                        : new CaddieAdvice(CaddieAdviceKind.LayUp, plan.Club, leaves);
                case OpponentIntent.Approach:
                    return CarriesWater(plan, hole, ball)
                        ? new CaddieAdvice(CaddieAdviceKind.CarryTheWater, plan.Club, leaves)
                        : CaddieAdvice.None;
                default:
                    return CaddieAdvice.None;
            }
        }

        public static bool WorthSaying(CaddieAdvice advice, Club handed)
        {
            if (advice.IsNone) return false;
            // A lay-up is only worth saying when the club handed differs from the advised one.
            // Recoveries and water carries are always said.
            return advice.Kind != CaddieAdviceKind.LayUp || advice.Club != handed;
        }

        private static bool CarriesWater(OpponentPlan plan, OpponentHole hole, Vec3 ball)
        {
            var aim = (plan.Target - ball).Horizontal;
            double magnitude = aim.Magnitude;
            // Aims shorter than a meter are never checked, which also keeps the heading from atan2
            // away from a zero vector.
            if (magnitude < 1.0) return false;
            foreach (var run in AimLine.Along(hole.Ground, ball,
                                              Math.Atan2(aim.X, aim.Z), magnitude, 1.0))
                if (run.Surface == SurfaceType.Water && !run.Open
                    && run.To > WaterWorthSayingShare * magnitude) return true;
            return false;
        }

        private static bool Counts(ShotRecord shot, int player, Club club) =>
            shot != null && shot.Player == player && shot.CleanLie && !shot.Excluded
            && !IsMishit(shot.Strike) && string.Equals(shot.ClubCode, club.Code,
                                                       StringComparison.OrdinalIgnoreCase) &&
            ShotProvenance.OriginOf(shot.Source) == ShotOrigin.Monitor;

        private static bool IsMishit(StrikeKind strike) =>
            strike == StrikeKind.Thin || strike == StrikeKind.Fat ||
            strike == StrikeKind.Toe || strike == StrikeKind.Heel;

        // Lateral scatter in meters: the start line and the face-to-path miss added in
        // quadrature, the face-to-path miss widened 2.5 times on wide misses, scaled by the
        // share of the total the club carries.
        private static double LateralSigma(OpponentClubReach reach, OpponentSkill skill)
        {
            const double bowMeters = 2.5;
            double corridor = reach.OfflinePerStartDeg * skill.StartLineSigmaDeg;
            double swingPath = reach.OfflinePerFaceToPathDeg * skill.FaceToPathSigmaDeg;
            double f = skill.WideMissRate;
            // A wide-miss rate f mixes normal misses with ones 2.5 times as wide, giving a
            // variance factor of 1 - f + 6.25 f. At f = 0.1 that is 1.525.
            double fromPath = swingPath * swingPath * (1 - f + f * bowMeters * bowMeters);
            // Scaling by carry over total narrows the miss for clubs that roll out. A zero total
            // leaves it unscaled.
            double guided = reach.TotalMeters > 0
                ? Math.Min(1, reach.CarryMeters / reach.TotalMeters) : 1.0;
            return guided * Math.Sqrt(corridor * corridor + fromPath);
        }

        // Lowest handicap whose modelled dispersion reaches the measured one, by
        // bisection; outside the range the nearer end.
        private static double HandicapFor(Func<double, double> model, double measured)
        {
            const double low = OpponentSkill.BestHandicap, high = OpponentSkill.WorstHandicap;
            // A measured value at or below the best model, or NaN, reads as -5. A value at or
            // beyond the worst model reads as 36.
            if (!(measured > model(low))) return low;
            if (measured >= model(high)) return high;
            double a = low, b = high; // model rises with handicap
            // Thirty halvings of the 41-stroke range leave an error well under 0.0001 of a stroke.
            // This relies on the model rising with handicap.
            for (int i = 0; i < 30; i++)
            {
                double mid = 0.5 * (a + b);
                if (model(mid) < measured) a = mid; else b = mid;
            }
            return 0.5 * (a + b);
        }

        private static double Clamp(double speed) =>
            double.IsNaN(speed) ? 1.0 : Math.Max(OpponentSkill.SlowestSpeedFactor, Math.Min(OpponentSkill.FastestSpeedFactor, speed));
    }
}
