using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Chooses the computer opponent's clubs, targets and strokes.
    ///
    /// <para>
    /// Each candidate line, club and swing size is scored by the strokes expected to remain after
    /// it, over a fixed set of scattered outcomes. The best few candidates are then flown through
    /// <see cref="BallSimulator"/> to settle the aim and check that the shot stays clear of trouble.
    /// </para>
    /// </summary>
    public sealed class OpponentCaddie
    {
        /// <summary>
        /// Forty shared outcomes per candidate; every sample adds a simulated-free lookup, so cost
        /// grows linearly with this.
        /// </summary>
        private const int Samples = 40;
        /// <summary>
        /// The fan spans plus or minus seven steps of three degrees, so twenty-one degrees either
        /// side of each line.
        /// </summary>
        private const double FanStepDeg = 3.0;
        private const int FanSteps = 7;

        /// <summary>Directions out of trouble, tried when the ball is in the native or in a bunker far from the hole.</summary>
        private static readonly double[] s_recoveryDeg = { 30, -30, 45, -45, 60, -60, 90, -90 };

        /// <summary>The longest distance from the cup at which the ball is putted from off the green.</summary>
        private const double LongestFringePuttMeters = 20.0;

        /// <summary>The most off-green ground a putt may roll across on its way to the cup.</summary>
        private const double FringeMeters = 3.0;

        /// <summary>
        /// Only this many of the best-scored candidates are flown with obstacles before falling
        /// back to the best one unchecked.
        /// </summary>
        private const int Tries = 6;

        /// <summary>
        /// The share of a candidate's roll counted as uncertainty in its length; also the step used
        /// when walking a putt's line.
        /// </summary>
        private const double RollUncertainty = 0.25;

        /// <summary>Quasi-random offsets in the club's own frame, shared by every candidate so they are comparable.</summary>
        private static readonly double[] s_along;
        private static readonly double[] s_across;

        /// <summary>
        /// Box-Muller over Halton points in bases 2 and 3 turns evenly spread pairs into standard
        /// normal offsets along and across the line.
        /// </summary>
        static OpponentCaddie()
        {
            s_along = new double[Samples];
            s_across = new double[Samples];

            for (int i = 0; i < Samples; i++)
            {
                // Indices start at 1 because Halton(0) is 0, and Log(0) would make the radius
                // infinite.
                double u1 = Halton(i + 1, 2);
                double u2 = Halton(i + 1, 3);
                double r = Math.Sqrt(-2.0 * Math.Log(u1));
                s_along[i] = r * Math.Cos(2 * Math.PI * u2);
                s_across[i] = r * Math.Sin(2 * Math.PI * u2);
            }
        }

        private readonly SurfaceSet _surfaces;

        public OpponentCaddie(OpponentSkill skill, SurfaceSet? surfaces = null)
        {
            // Both constructors take a null surface set to mean the default one; skill and bag may
            // not be null.
            Skill = skill ?? throw new ArgumentNullException(nameof(skill));
            Bag = OpponentBag.For(skill);
            _surfaces = surfaces ?? SurfaceSet.CreateDefault();
        }

        public OpponentCaddie(OpponentSkill skill, OpponentBag bag, SurfaceSet? surfaces = null)
        {
            Skill = skill ?? throw new ArgumentNullException(nameof(skill));
            Bag = bag ?? throw new ArgumentNullException(nameof(bag));
            _surfaces = surfaces ?? SurfaceSet.CreateDefault();
        }

        public OpponentSkill Skill { get; }

        public OpponentBag Bag { get; }

        /// <summary>Decides what the play would be from the ball on the hole's own ground.</summary>
        public OpponentPlan Plan(
            OpponentHole hole,
            Vec3 ball,
            bool onTee,
            FlightEnvironment environment,
            bool liePenalties = true,
            Handedness handedness = Handedness.Right,
            bool unevenLies = false)
        {
            if (hole == null)
            {
                throw new ArgumentNullException(nameof(hole));
            }

            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            SurfaceType lie = hole.SurfaceAt(ball.X, ball.Z);
            double distance = (hole.Cup - ball).HorizontalMagnitude;

            // A ball on the green is always putted; off it, only from fairway or tee near the cup
            // along a puttable line.
            if (lie == SurfaceType.Green || PuttsFromHere(hole, ball, lie, distance))
            {
                return PlanPutt(hole, ball, lie, environment);
            }

            var choice = new Choice(this, hole, ball, onTee, lie, environment, liePenalties, handedness, unevenLies);
            return choice.Decide();
        }

        /// <summary>
        /// Swings what was planned, through <see cref="OpponentSwing"/>.
        /// </summary>
        public OpponentStrike Play(
            OpponentPlan plan,
            OpponentDice dice,
            Handedness handedness = Handedness.Right,
            int shotNumber = 0,
            double millimetersPerImpactUnit = 1.0)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            if (plan.IsPutt)
            {
                return OpponentSwing.Putt(Skill, dice, plan.PaceSpeedMps, plan.BreakRad, shotNumber);
            }

            // Approach and chip swings are flagged full; tee shots, lay-ups and recoveries are
            // not.
            bool full = plan.Intent == OpponentIntent.Approach || plan.Intent == OpponentIntent.Chip;
            return OpponentSwing.Swing(plan.Club, Skill, dice, plan.Power, handedness,
                plan.MishitScale, plan.TeedUp, shotNumber, millimetersPerImpactUnit, full);
        }

        /// <summary>
        /// The softest swing a club is played with: three quarters for the long clubs, a little over
        /// half for the long irons, less for the short irons, and the club's own floor otherwise.
        /// </summary>
        public static double SoftestSwing(OpponentClubReach reach)
        {
            if (reach == null)
            {
                throw new ArgumentNullException(nameof(reach));
            }

            ClubCategory category = reach.Club.Category;
            if (category == ClubCategory.Driver || category == ClubCategory.Wood || category == ClubCategory.Hybrid)
            {
                return 0.75;
            }

            if (category == ClubCategory.Iron)
            {
                // Irons under 32 degrees of loft count as long irons; the rest may be swung as
                // softly as 0.30.
                return reach.Club.LoftDeg < 32.0 ? 0.60 : 0.30;
            }

            return reach.LowestPower;
        }

        /// <summary>
        /// How much more often a strike goes wrong from each lie than from the fairway.
        /// </summary>
        public static double MishitScaleFor(SurfaceType lie)
        {
            switch (lie)
            {
                case SurfaceType.Rough:
                    return 1.4;

                case SurfaceType.Bunker:
                case SurfaceType.Native:
                    return 1.8;

                case SurfaceType.CartPath:
                    return 1.2;

                default:
                    return 1.0;
            }
        }

        /// <summary>
        /// Only fairway and tee lies are putted from off the green, and only between 5 cm and 20 m
        /// from the cup.
        /// </summary>
        private bool PuttsFromHere(OpponentHole hole, Vec3 ball, SurfaceType lie, double distance)
        {
            if (lie != SurfaceType.Fairway && lie != SurfaceType.Tee)
            {
                return false;
            }

            if (distance > LongestFringePuttMeters || distance < 0.05)
            {
                return false;
            }

            // Walk the line to the cup in steps: every step must be on the green or on ground it can
            // be putted across, and no more than a fringe's worth of it off the green.
            Vec3 direction = (hole.Cup - ball).Horizontal / distance;
            // Metres of off-green ground on the line, counted a quarter-metre step at a time; e.g.
            // twelve fairway steps make 3 m, still allowed.
            double puttable = 0.0;

            // The ball's own spot and the cup are not sampled; the walk starts one step out and
            // stops short of the cup.
            for (double along = RollUncertainty; along < distance; along += RollUncertainty)
            {
                SurfaceType under = hole.SurfaceAt(ball.X + direction.X * along, ball.Z + direction.Z * along);

                if (under == SurfaceType.Green)
                {
                    continue;
                }

                if (under != SurfaceType.Fairway && under != SurfaceType.Tee)
                {
                    return false;
                }

                puttable += RollUncertainty;
            }

            return puttable <= FringeMeters;
        }

        private OpponentPlan PlanPutt(OpponentHole hole, Vec3 ball, SurfaceType lie, FlightEnvironment environment)
        {
            Vec3 toCup = (hole.Cup - ball).Horizontal;
            double distance = toCup.Magnitude;
            // A ball on the cup has no direction to it, so heading falls back to 0 rather than
            // Atan2 of zeros.
            double heading = distance > 1e-9 ? Math.Atan2(toCup.X, toCup.Z) : 0.0;

            // Read the putt; without a read, roll it thirty centimetres past the cup on the straight line.
            PuttRead read = PuttReader.Read(ball, hole.Cup, environment, hole.Ground, _surfaces);
            double speed;
            double aim;

            if (read != null)
            {
                speed = read.SpeedMps;
                aim = read.AimOffsetRad;
            }
            else
            {
                var simulator = new BallSimulator(null, _surfaces, new SimulationOptions { TimeStep = 0.002, SampleInterval = 0.02 });
                speed = PuttReader.SpeedToRoll(distance + 0.3, new ShotSetup(ball, heading), simulator, environment, hole.Ground);
                aim = 0.0;
            }

            // The putt's expected strokes come from the distance on green regardless of the actual
            // lie, so fringe putts are scored as green putts.
            double expected = OpponentStrokes.Expected(distance, SurfaceType.Green, Skill.Handicap, fromTee: false);

            // The aim includes the read's break, and BreakRad keeps that offset separately for the
            // swing.
            return new OpponentPlan(ClubSet.Putter, 1.0, heading + aim, hole.Cup,
                OpponentIntent.Putt, expected, lie, teedUp: false, mishitScale: 1.0, paceSpeedMps: speed, breakRad: aim, read: read);
        }

        private static double Heading(Vec3 from, Vec3 to)
        {
            Vec3 delta = (to - from).Horizontal;
            // Heading is measured from +Z towards +X; coincident points give 0.
            return delta.Magnitude > 1e-9 ? Math.Atan2(delta.X, delta.Z) : 0.0;
        }

        /// <summary>
        /// Brings an angle into [-pi, pi] so heading differences across the seam compare correctly.
        /// </summary>
        private static double Wrap(double radians)
        {
            while (radians > Math.PI) radians -= 2.0 * Math.PI;
            while (radians < -Math.PI) radians += 2.0 * Math.PI;
            return radians;
        }

        private static double Square(double x) => x * x;

        /// <summary>The standard low-discrepancy radical-inverse sequence, so the samples are reproducible.</summary>
        private static double Halton(int index, int radix)
        {
            double result = 0.0;
            double fraction = 1.0 / radix;

            while (index > 0)
            {
                result += fraction * (index % radix);
                index /= radix;
                fraction /= radix;
            }

            return result;
        }

        /// <summary>One choice of line, club and aim, and the machinery to say how it works out.</summary>
        private sealed class Choice
        {
            private readonly OpponentCaddie _caddie;
            private readonly OpponentSkill _skill;
            private readonly OpponentHole _hole;
            private readonly Vec3 _ball;
            private readonly bool _onTee;
            private readonly SurfaceType _lie;
            private readonly FlightEnvironment _environment;
            private readonly bool _liePenalties;
            private readonly double _side;
            private readonly Handedness _handedness;
            private readonly bool _stance;
            private readonly double _distance;
            private readonly double _here;
            private readonly double _mishitScale;
            private readonly BallSimulator _simulator;

            public Choice(
                OpponentCaddie caddie,
                OpponentHole hole,
                Vec3 ball,
                bool onTee,
                SurfaceType lie,
                FlightEnvironment environment,
                bool liePenalties,
                Handedness handedness,
                bool unevenLies)
            {
                _caddie = caddie;
                _skill = caddie.Skill;
                _hole = hole;
                _ball = ball;
                _onTee = onTee;
                _lie = lie;
                _environment = environment;
                _liePenalties = liePenalties;
                // Plus one for right-handed, minus one for left, used to mirror shanks and shot
                // shape.
                _side = handedness == Handedness.Left ? -1.0 : 1.0;
                _handedness = handedness;
                _stance = unevenLies && StanceModel.AppliesTo(lie, onTee, ShotKind.Full);
                _distance = (hole.Cup - ball).HorizontalMagnitude;
                // Strokes expected from where the ball lies now, also charged when a candidate
                // goes out of bounds (stroke and distance).
                _here = OpponentStrokes.Expected(_distance, lie, _skill.Handicap, onTee);
                _mishitScale = OpponentCaddie.MishitScaleFor(lie);
                _simulator = new BallSimulator(null, caddie._surfaces, new SimulationOptions { TimeStep = 0.002, SampleInterval = 0.02 });
            }

            public OpponentPlan Decide()
            {
                List<Candidate> candidates = Candidates();

                for (int i = 0; i < candidates.Count; i++)
                {
                    Candidate candidate = candidates[i];
                    // Order keeps the creation sequence so equal scores sort stably, as List.Sort
                    // is not stable.
                    candidate.Order = i;
                    candidate.Expected = Evaluate(candidate);
                    candidates[i] = candidate;
                }

                // Ascending expected strokes, so the best candidate is first and ties keep their
                // original order.
                candidates.Sort((a, b) => a.Expected != b.Expected ? a.Expected.CompareTo(b.Expected) : a.Order.CompareTo(b.Order));

                // Try the best few candidates with every obstacle pictured; the first that stays clear is played.
                for (int i = 0; i < candidates.Count && i < Tries; i++)
                {
                    OpponentPlan plan = Settle(candidates[i], pickyObstacles: true);
                    if (plan != null)
                    {
                        return plan;
                    }
                }

                // None stays clear: play the best one regardless.
                return Settle(candidates[0], pickyObstacles: false);
            }

            private List<Candidate> Candidates()
            {
                var result = new List<Candidate>();
                Vec3 hole = _hole.Cup;
                double toCup = OpponentCaddie.Heading(_ball, hole);
                double toTee = _onTee && _hole.TeeTarget.HasValue
                    ? OpponentCaddie.Heading(_ball, _hole.TeeTarget.Value)
                    : toCup;

                // Fan around both the line to the tee target and, where they differ, the line to the cup.
                var headings = new List<double>();
                for (int step = -OpponentCaddie.FanSteps; step <= OpponentCaddie.FanSteps; step++)
                {
                    headings.Add(toTee + UnitConversion.DegToRad(step * OpponentCaddie.FanStepDeg));

                    // The cup fan is added only when the cup line differs from the tee line by
                    // more than one fan step, avoiding near-duplicates.
                    if (Math.Abs(OpponentCaddie.Wrap(toCup - toTee)) > UnitConversion.DegToRad(OpponentCaddie.FanStepDeg))
                    {
                        headings.Add(toCup + UnitConversion.DegToRad(step * OpponentCaddie.FanStepDeg));
                    }
                }

                // From the native, and from a bunker far from the hole, wider lines out of trouble are offered too.
                if (_lie == SurfaceType.Native ||
                    (_lie == SurfaceType.Bunker && _distance > 60.0))
                {
                    foreach (double step in OpponentCaddie.s_recoveryDeg)
                    {
                        headings.Add(toCup + UnitConversion.DegToRad(step));
                    }
                }

                // Aiming points on the green: the cup, and where the green's middle lies away from it,
                // the middle and the point halfway there.
                Vec3 middle = _hole.GreenMiddle;
                var aims = new List<Vec3> { hole };

                if ((middle - hole).HorizontalMagnitude > 1.0)
                {
                    aims.Add(middle);
                    aims.Add(Vec3.Lerp(hole, middle, 0.5));
                }

                // Ratio of plays-like to actual distance, held between 0.7 and 1.5 and applied
                // only from 35 m out; e.g. 150 m playing as 165 m gives 1.1.
                double holeArc = 1.0;

                if (_distance >= 35.0)
                {
                    holeArc = Math.Max(0.7, Math.Min(1.5,
                        PlaysLike.Distance(_distance, hole.Y - _ball.Y, _environment, toCup, reference: null) / _distance));
                }

                // The lie's speed factor, raised to 1.35, scales how far every club is expected to
                // go; with lie penalties off it is 1.
                double scale = _liePenalties
                    ? Math.Pow(LieModel.Expected(_lie, ShotKind.Full, 40.0, 1.0).SpeedFactor, 1.35)
                    : 1.0;

                // The slope under the stance along the line to the cup, when the lies are uneven.
                StanceSlope level = _stance
                    ? StanceSlope.Under(_hole.Ground, _ball, toCup, _handedness)
                    : StanceSlope.Level;

                foreach (OpponentClubReach reach in _caddie.Bag.Clubs)
                {
                    // A driver is only taken off the tee.
                    if (reach.Club.Category == ClubCategory.Driver && !_onTee)
                    {
                        continue;
                    }

                    // Combined lie and stance scaling of the club's total, used to shorten or
                    // lengthen reach before dividing by holeArc.
                    double lieShear = scale * StanceModel.ExpectedCarryShare(level, StanceModel.LoftOf(reach.Club.Code));

                    // Expected full-swing distance in real metres; e.g. 200 m total, 0.9 lie share
                    // and 1.1 arc gives about 164 m.
                    double full = reach.TotalMeters * lieShear / holeArc;
                    double soft = OpponentCaddie.SoftestSwing(reach);
                    double softFull = reach.TotalAt(soft) * lieShear / holeArc;

                    foreach (double heading in headings)
                    {
                        result.Add(new Candidate { Reach = reach, Heading = heading, Distance = full, Power = 1.0 });
                    }

                    // One candidate per aiming point within the club's reach: the softest swing when the
                    // point is short of it, otherwise the swing that gets there. Only wedges are offered
                    // for points well short of their softest swing.
                    foreach (Vec3 aim in aims)
                    {
                        double length = (aim - _ball).HorizontalMagnitude;

                        // Three percent over a full swing is still allowed, since a full swing is
                        // then asked of the club.
                        if (length > full * 1.03) continue;

                        bool economySwing = reach.Club.Category == ClubCategory.Wedge;

                        // Non-wedges skip points under ninety percent of their softest swing,
                        // where they would fly well long.
                        if (length < softFull * 0.9 && !economySwing) continue;

                        // PowerForTotal works in the club's own metres, so the target is converted
                        // back by holeArc and the lie share.
                        double power = length <= softFull ? soft : Math.Max(soft, reach.PowerForTotal(length * holeArc / lieShear));
                        result.Add(new Candidate
                        {
                            Reach = reach,
                            Heading = OpponentCaddie.Heading(_ball, aim),
                            Distance = Math.Max(length, softFull),
                            Power = power,
                            AtTheGreen = true,
                        });
                    }
                }

                return result;
            }

            private double Evaluate(Candidate candidate)
            {
                OpponentClubReach reach = candidate.Reach;
                double power = candidate.Power;
                double distance = candidate.Distance;

                // The club's measured spread is scaled by how far this candidate means to go against
                // what the club goes at this swing size.
                double spread = distance / Math.Max(1.0, reach.TotalAt(power));
                // Share of the total that is carry, capped at 1 so a club that backs up is treated
                // as stopping where it lands.
                double carry = Math.Min(1.0, reach.CarryAt(power) / Math.Max(1.0, reach.TotalAt(power)));

                // Where this candidate means to leave the ball.
                Vec3 nominal = _ball + LaunchVectors.HeadingToDirection(candidate.Heading) * distance;

                // Misjudgement of distance and line only counts when the shot goes for the green.
                double attack = candidate.AtTheGreen || GoesForTheGreen(nominal)
                    ? OpponentSkill.JudgmentShareAt(power)
                    : 0.0;

                // Distance misjudgement in metres, proportional to the length attempted; zero when
                // the shot is not attacking the green.
                double knowledge = _skill.JudgmentFraction * attack * distance;
                double knowledgeSigma = distance * Math.Tan(UnitConversion.DegToRad(_skill.JudgmentLineSigmaDeg * attack));

                // The roll after the carry adds its own uncertainty to the length.
                double roll = Math.Max(0.0, reach.TotalAt(power) - reach.CarryAt(power)) * spread;
                LieScatter(_lie, out double lengthAlong, out double lateralDeg);
                // Independent errors add in quadrature: swing, lie, judgement and a quarter of the
                // roll.
                double lengthSigma = Math.Sqrt(
                    OpponentCaddie.Square(reach.LengthSigmaMeters(power) * spread)
                    + OpponentCaddie.Square(lengthAlong * distance)
                    + OpponentCaddie.Square(knowledge)
                    + OpponentCaddie.Square(OpponentCaddie.RollUncertainty * roll));
                double lateralSigma = distance * Math.Tan(UnitConversion.DegToRad(lateralDeg));

                double lateralSigmaAcross = Math.Sqrt(
                    OpponentCaddie.Square(reach.LateralSigmaMeters(power, wide: false) * spread)
                    + OpponentCaddie.Square(lateralSigma)
                    + OpponentCaddie.Square(knowledgeSigma));
                // The wide-miss spread uses the club's high-wind lateral sigma; both share the
                // same across offsets.
                double lateralSigmaAlong = Math.Sqrt(
                    OpponentCaddie.Square(reach.LateralSigmaMeters(power, wide: true) * spread)
                    + OpponentCaddie.Square(lateralSigma)
                    + OpponentCaddie.Square(knowledgeSigma));
                // Wide misses are only counted for swings of 0.6 power and over.
                double wideRate = power >= 0.6 ? _skill.WideMissRate : 0.0;

                double onHole = 0.0;
                double wide = 0.0;

                for (int i = 0; i < OpponentCaddie.Samples; i++)
                {
                    double length = Math.Max(0.0, distance + lengthSigma * OpponentCaddie.s_along[i]);

                    onHole += After(candidate.Heading, length, lateralSigmaAcross * OpponentCaddie.s_across[i], carry);

                    if (wideRate > 0.0)
                    {
                        wide += After(candidate.Heading, length, lateralSigmaAlong * OpponentCaddie.s_across[i], carry);
                    }
                }

                // A blend of usual and wide outcomes, averaged over the samples, weighted by the
                // wide-miss rate.
                double expected = ((1.0 - wideRate) * onHole + wideRate * wide) / OpponentCaddie.Samples;

                // And what happens when the strike goes wrong: fat, thin, topped or shanked.
                double mishit = _mishitScale * OpponentSkill.MishitShareAt(power);
                // Fat strikes are not counted off the tee, where the ball sits up.
                double fat = _onTee ? 0.0 : _skill.FatRate * mishit;
                double thin = _skill.ThinRate * mishit;
                double topped = _skill.ToppedRate * mishit;
                double shank = _skill.ShankRate * mishit;
                double live = fat + thin + topped + shank;
                // The mishit rates must sum below 1, or the clean outcome gets a non-positive
                // weight.
                expected = (1.0 - live) * expected
                    + fat * After(candidate.Heading, distance * 0.55, 0.0, carry)
                    + thin * After(candidate.Heading, distance * 0.85, 0.0, 0.6)
                    + topped * After(candidate.Heading, distance * 0.3, 0.0, 0.1)
                    + shank * After(candidate.Heading + _side * UnitConversion.DegToRad(34.0), distance * 0.5, 0.0, carry);

                // Adds this stroke, so the score is strokes remaining counting the shot itself.
                return 1.0 + expected;
            }

            /// <summary>Strokes from a ball pictured to a landing point and judged by where it ends.</summary>
            private double After(double heading, double length, double lateral, double carryShare)
            {
                Vec3 direction = LaunchVectors.HeadingToDirection(heading);
                Vec3 right = LaunchVectors.HeadingToRight(heading);
                Vec3 finish = _ball + direction * length + right * lateral;

                // Where it pitched, so a hazard is judged when reached rather than when later struck.
                Vec3 pitched = _ball + (direction * length + right * lateral) * carryShare;

                // The cost of a ball lost or in water, on top of the strokes from where it is played next.
                double delay = 1.0 - _skill.Optimism;

                // Out of bounds at either pitch or rest costs the delay plus replaying from here.
                if (!_hole.InBounds(pitched.X, pitched.Z) || !_hole.InBounds(finish.X, finish.Z))
                {
                    return delay + _here;
                }

                // Water at the pitch point counts even if the ball would roll out, and the next
                // shot is scored from rough there.
                if (_hole.SurfaceAt(pitched.X, pitched.Z) == SurfaceType.Water)
                {
                    return delay + Strokes(pitched, SurfaceType.Rough);
                }

                SurfaceType lie = _hole.SurfaceAt(finish.X, finish.Z);

                if (lie == SurfaceType.Water)
                {
                    return delay + Strokes(finish, SurfaceType.Rough);
                }

                return Strokes(finish, lie);
            }

            private double Strokes(Vec3 from, SurfaceType lie)
            {
                return OpponentStrokes.Expected((_hole.Cup - from).HorizontalMagnitude, lie, _skill.Handicap, fromTee: false);
            }

            /// <summary>
            /// Where a lie makes a swing less reliable. A bunker fails along its line more than it
            /// fails left or right; rough and native fail a little of both, and native most of all.
            /// </summary>
            private static void LieScatter(SurfaceType lie, out double along, out double acrossDeg)
            {
                switch (lie)
                {
                    case SurfaceType.Rough:
                        along = 0.023;
                        acrossDeg = 0.9;
                        break;

                    case SurfaceType.Native:
                        along = 0.06;
                        acrossDeg = 2.0;
                        break;

                    case SurfaceType.Bunker:
                        along = 0.035;
                        acrossDeg = 1.2;
                        break;

                    default:
                        along = 0.0;
                        acrossDeg = 0.0;
                        break;
                }
            }

            /// <summary>
            /// Turns the chosen candidate into a plan, correcting the aim for the shape the ball draws.
            /// With <paramref name="pickyObstacles"/> it returns <c>null</c> when the shot hits an
            /// obstacle, ends in water or lands out of bounds; without it the plan is returned regardless.
            /// </summary>
            private OpponentPlan? Settle(Candidate candidate, bool pickyObstacles)
            {
                Club club = candidate.Reach.Club;
                double heading = candidate.Heading;
                double searchHeading = heading;
                double power = candidate.Power;

                // Two rounds of aiming off the sideways shape; each flies the ball and turns the
                // aim back by the angle it curved.
                for (int i = 0; i < 2; i++)
                {
                    // Only partial swings at a green point are re-tuned; full swings keep power 1.
                    if (candidate.AtTheGreen && candidate.Power < 1.0)
                    {
                        power = PowerFor(club, searchHeading, heading, candidate.Distance);
                    }

                    Vec3 shaped = FlyMiddle(club, power, searchHeading).RestPosition - _ball;
                    double along = Vec3.Dot(shaped, LaunchVectors.HeadingToDirection(heading));
                    double acrossRight = Vec3.Dot(shaped, LaunchVectors.HeadingToRight(heading));

                    // Shots going under a metre forward give no usable angle, so the aim is left
                    // unchanged.
                    if (along > 1.0)
                    {
                        searchHeading -= Math.Atan2(acrossRight, along);
                    }
                }

                ShotResult middle = FlyMiddle(club, power, searchHeading, obstacles: _hole.Obstacles);
                Vec3 finish = middle.RestPosition;
                bool wet = middle.EndedInWater || !_hole.InBounds(finish.X, finish.Z) || !_hole.InBounds(middle.CarryPosition.X, middle.CarryPosition.Z);

                // Flagstick hits are counted as obstacle hits too, so only hits beyond the
                // flagstick reject the shot.
                if ((middle.ObstacleHits > middle.FlagstickHits || wet) && pickyObstacles)
                {
                    return null;
                }

                return new OpponentPlan(club, power, searchHeading, finish, IntentOf(candidate, middle), candidate.Expected,
                    _lie, _onTee, _mishitScale);
            }

            /// <summary>
            /// Whether a ball finishing here is going for the green: on it, or nearer the cup than the
            /// longest fringe putt or an eighth of the distance from the ball.
            /// </summary>
            private bool GoesForTheGreen(Vec3 finish)
            {
                if (_hole.SurfaceAt(finish.X, finish.Z) == SurfaceType.Green) return true;

                // The near zone is 20 m or an eighth of the distance, whichever is more; e.g. from
                // 240 m, 30 m.
                return (_hole.Cup - finish).HorizontalMagnitude < Math.Max(OpponentCaddie.LongestFringePuttMeters,
                    0.125 * _distance);
            }

            private OpponentIntent IntentOf(Candidate candidate, ShotResult middle)
            {
                if (candidate.AtTheGreen || GoesForTheGreen(middle.RestPosition))
                {
                    // Under 30 m from the cup a green-going shot is a chip; further out, an
                    // approach.
                    return _distance < OpponentCaddie.LongestFringePuttMeters * 1.5 ? OpponentIntent.Chip : OpponentIntent.Approach;
                }

                if (_onTee)
                {
                    return OpponentIntent.TeeShot;
                }

                return _lie == SurfaceType.Native ||
                       (_lie == SurfaceType.Bunker && _distance > 60.0)
                    ? OpponentIntent.Recovery
                    : OpponentIntent.LayUp;
            }

            /// <summary>
            /// The swing, short of a full one, that brings the ball to rest this distance along the
            /// line, found by bisection on the flown result.
            /// </summary>
            private double PowerFor(Club club, double heading, double line, double distance)
            {
                Vec3 forward = LaunchVectors.HeadingToDirection(line);
                double Along(double power) => Vec3.Dot(FlyMiddle(club, power, heading).RestPosition - _ball, forward);

                // If a full swing cannot reach the distance, power 1 is returned without
                // searching.
                if (Along(1.0) <= distance)
                {
                    return 1.0;
                }

                OpponentClubReach reach = _caddie.Bag.Of(club);
                // Bisection assumes rest distance rises with power between the softest swing and
                // full; a club missing from the bag starts at 0.1.
                double low = reach != null ? OpponentCaddie.SoftestSwing(reach) : 0.1;
                double high = 1.0;

                // Ten halvings narrow the power to within about a thousandth of the starting
                // interval.
                for (int i = 0; i < 10; i++)
                {
                    double mid = 0.5 * (low + high);

                    if (Along(mid) < distance)
                    {
                        low = mid;
                    }
                    else
                    {
                        high = mid;
                    }
                }

                return 0.5 * (low + high);
            }

            /// <summary>The middle of where this club's swings at this size finish, with no scatter.</summary>
            private ShotResult FlyMiddle(Club club, double power, double heading, IObstacleField? obstacles = null)
            {
                BallLaunch launch = OpponentSwing.Nominal(club, _skill, power);

                // The opponent's own shot shape, mirrored for a left-handed player.
                double axis = UnitConversion.DegToRad(OpponentSwing.SpinAxisDeg(club, _side * _skill.ShapeDeg));
                // Sideways launch angle is zeroed; only the spin axis carries the opponent's
                // shape.
                launch = new BallLaunch(launch.SpeedMps, launch.LaunchAngleRad, 0.0, launch.TotalSpinRadPerSec, axis);

                // Stance is allowed for only when the lies are uneven.
                if (_stance)
                {
                    launch = StanceModel.Apply(launch, StanceModel.LoftOf(club.Code),
                        StanceSlope.Under(_hole.Ground, _ball, heading, _handedness), _handedness);
                }

                if (_liePenalties)
                {
                    launch = LieModel.Apply(launch, LieModel.Expected(_lie, ShotKind.Full, launch.SpeedMps, 1.0));
                }

                var shot = new Shot(launch, "Computer", 0, ShotKind.Full, null);

                // Without obstacles the ball is pictured flying over everything.
                return _simulator.Simulate(shot, new ShotSetup(_ball, heading), _environment, _hole.Ground, obstacles);
            }

            private struct Candidate
            {
                public int Order;
                public OpponentClubReach Reach;
                public double Heading;
                public double Distance;
                public double Power;
                public bool AtTheGreen;
                public double Expected;
            }
        }
    }
}
