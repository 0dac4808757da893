using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>One club as THIS skill hits it: carry and total distance at a ladder of powers,
    /// and how far offline it goes per degree of start line and face-to-path.</summary>
    public sealed class OpponentClubReach
    {
        private readonly double[] _powers, _carries, _totals;
        private readonly OpponentSkill _skill;

        internal OpponentClubReach(Club club, OpponentSkill skill,
            double[] powers, double[] carries, double[] totals,
            double offlinePerStartDeg, double offlinePerFaceToPathDeg)
        {
            Club = club;
            _skill = skill;
            _powers = powers;
            _carries = carries;
            _totals = totals;
            OfflinePerStartDeg = offlinePerStartDeg;
            OfflinePerFaceToPathDeg = offlinePerFaceToPathDeg;
        }

        public Club Club { get; }

        /// <summary>Best carry this club gets from this skill: full power.</summary>
        public double CarryMeters { get { return _carries[_carries.Length - 1]; } }

        /// <summary>Best total distance, roll included: full power.</summary>
        public double TotalMeters { get { return _totals[_totals.Length - 1]; } }

        public double LowestPower { get { return _powers[0]; } }

        public double OfflinePerStartDeg { get; }

        public double OfflinePerFaceToPathDeg { get; }

        public double CarryAt(double power) { return Along(_powers, _carries, power); }
        public double TotalAt(double power) { return Along(_powers, _totals, power); }

        /// <summary>Smallest power whose total reaches <paramref name="totalMeters"/> (the best
        /// power when nothing reaches it).</summary>
        public double PowerForTotal(double totalMeters)
        {
            // Below the lowest rung this returns the lowest power instead of extrapolating toward
            // zero.
            if (totalMeters <= _totals[0]) return _powers[0];
            for (int i = 1; i < _totals.Length; i++)
            {
                if (totalMeters <= _totals[i])
                    return _powers[i - 1] + (_powers[i] - _powers[i - 1])
                        * (totalMeters - _totals[i - 1]) / Math.Max(1e-9, _totals[i] - _totals[i - 1]);
            }
            // Past the best total, full power is returned.
            return 1.0;
        }

        /// <summary>One standard deviation of how far a shot of this power travels
        /// (<see cref="OpponentSkill.CarrySigmaFor"/>), metres.</summary>
        public double LengthSigmaMeters(double power)
        {
            return TotalAt(power) * _skill.CarrySigmaFor(power);
        }

        /// <summary>One standard deviation of how far off the line a shot of this power ends up,
        /// metres: the start line and the face-to-path combined, scaled through this club's own
        /// flight; a wide miss weights the face-to-path two and a half times.</summary>
        public double LateralSigmaMeters(double power, bool wide = false)
        {
            double clamped = Math.Max(0.05, Math.Min(1.0, power));
            // Weaker swings scatter proportionally less. At power 0.05 the scale is 0.62, and at
            // full power it is 1.
            double skillScale = 0.6 + 0.4 * clamped;
            // The full-power offline is scaled by the share of distance this power travels. At a
            // 60 % total, the spread is 60 %.
            double flightScale = TotalAt(clamped) / Math.Max(1e-6, TotalMeters);
            double start = OfflinePerStartDeg * _skill.StartLineSigmaDeg * skillScale;
            double face = OfflinePerFaceToPathDeg * _skill.FaceToPathSigmaDeg * skillScale * (wide ? 2.5 : 1.0);
            // The two sources are treated as independent and combined as a root-sum-square.
            return flightScale * Math.Sqrt(start * start + face * face);
        }

        internal OpponentClubReach With(OpponentSkill skill)
        {
            return new OpponentClubReach(Club, skill, _powers, _carries, _totals,
                OfflinePerStartDeg, OfflinePerFaceToPathDeg);
        }

        private static double Along(double[] x, double[] y, double at)
        {
            // Below the first rung the curve runs straight to zero at zero power, clamping
            // negative powers to zero. This relies on x[0] being positive, which the power ladder
            // ensures.
            if (at <= x[0]) return y[0] * Math.Max(0, at) / x[0];
            for (int i = 1; i < x.Length; i++)
            {
                if (at <= x[i]) return y[i - 1] + (y[i] - y[i - 1]) * (at - x[i - 1]) / (x[i] - x[i - 1]);
            }
            // Powers above the last rung hold at the full-power value.
            return y[y.Length - 1];
        }
    }

    /// <summary>
    /// A skill's bag: every club's reach for this skill, computed by flying it through the game's
    /// own simulator at a ladder of powers, carry and roll included.
    /// </summary>
    public sealed class OpponentBag
    {
        /// <summary>Power ladder the bag is flown at; values in between are interpolated.</summary>
        private static readonly double[] s_powers = { 0.08, 0.15, 0.25, 0.35, 0.50, 0.65, 0.80, 0.90, 1.0 };

        // The bag memos are process-wide and shared under one lock.
        private static readonly Dictionary<double, OpponentBag> s_bags = new Dictionary<double, OpponentBag>();
        private static readonly object s_lock = new object();
        /// <summary>Flown bags keyed by the two speed factors; the memo is emptied when it
        /// fills.</summary>
        private static readonly Dictionary<ValueTuple<long, long>, OpponentBag> s_flown =
            new Dictionary<ValueTuple<long, long>, OpponentBag>();
        private const int MostFlownSpeeds = 8;

        private OpponentBag(OpponentSkill skill, List<OpponentClubReach> clubs)
        {
            Skill = skill;
            _clubs = clubs;
        }

        public OpponentSkill Skill { get; }

        public IReadOnlyList<OpponentClubReach> Clubs { get { return _clubs; } }

        public OpponentClubReach Of(Club club)
        {
            foreach (OpponentClubReach r in _clubs)
            {
                if (ReferenceEquals(r.Club, club)) return r;
            }
            return null;
        }

        /// <summary>The skill's bag: computed once per handicap rounded to the nearest half,
        /// thread-safe.</summary>
        public static OpponentBag For(OpponentSkill skill)
        {
            if (skill == null) throw new ArgumentNullException("skill");
            // Handicaps are keyed to the nearest half, so 12.3 and 12.6 share the 12.5 bag. The
            // bag is flown for the rounded handicap, not the caller's exact skill.
            double key = Math.Round(skill.Handicap * 2.0, MidpointRounding.AwayFromZero) / 2.0;
            lock (s_lock)
            {
                OpponentBag existing;
                if (s_bags.TryGetValue(key, out existing)) return existing;
            }
            // Flying happens outside the lock, so two threads may both fly the same key. The later
            // write wins and both bags are equivalent.
            OpponentBag fresh = Fly(OpponentSkill.ForHandicap(key));
            lock (s_lock) s_bags[key] = fresh;
            return fresh;
        }

        /// <summary>The bag of a round's actual skill: flown once per pair of speed factors (in
        /// ten-thousandths) and, when the flown bag belongs to another skill, its clubs carried over
        /// to this one.</summary>
        public static OpponentBag Flown(OpponentSkill skill)
        {
            if (skill == null) throw new ArgumentNullException("skill");
            ValueTuple<long, long> key = new ValueTuple<long, long>(
                (long)Math.Round(skill.DriverSpeedFactor * 10000.0),
                (long)Math.Round(skill.IronSpeedFactor * 10000.0));
            OpponentBag flown;
            lock (s_lock) s_flown.TryGetValue(key, out flown);
            if (flown == null)
            {
                flown = Fly(skill);
                lock (s_lock)
                {
                    // When the memo is full it is emptied entirely rather than evicting one entry,
                    // so its size stays at most eight.
                    if (s_flown.Count >= MostFlownSpeeds) s_flown.Clear();   // bounded, not re-sorted
                    s_flown[key] = flown;
                }
            }
            // Skills with the same speed factors share flight data. Only the skill reference is
            // swapped, so sigma queries use this round's skill.
            if (ReferenceEquals(flown.Skill, skill)) return flown;
            List<OpponentClubReach> laid = new List<OpponentClubReach>(flown.Clubs.Count);
            foreach (OpponentClubReach r in flown.Clubs) laid.Add(r.With(skill));
            return new OpponentBag(skill, laid);
        }

        private static OpponentBag Fly(OpponentSkill skill)
        {
            // Sea level at 25 °C: every bag is flown in the same air.
            FlightEnvironment air = FlightEnvironment.FromAltitudeAndTemperature(0, 25);
            BallSimulator sim = new BallSimulator(null, null,
                new SimulationOptions { TimeStep = 0.002, SampleInterval = 0.05 });
            // Flat fairway ground at height zero keeps roll comparable across clubs and skills.
            FlatGround flat = new FlatGround(SurfaceType.Fairway, 0);
            List<OpponentClubReach> clubs = new List<OpponentClubReach>();
            foreach (Club c in ClubSet.Standard)
            {
                if (c.IsPutter) continue;
                double[] carries = new double[s_powers.Length];
                double[] totals = new double[s_powers.Length];
                for (int i = 0; i < s_powers.Length; i++)
                {
                    ShotResult flight = Fly(sim, air, flat, OpponentSwing.Nominal(c, skill, s_powers[i]));
                    carries[i] = flight.CarryDistance;
                    totals[i] = flight.TotalDistance;
                }
                // Offline metres for one degree of start line, and for the club's nominal spin
                // axis, each flown at full power with the other offline source zeroed.
                BallLaunch nominal = OpponentSwing.Nominal(c, skill, 1.0);
                // Only the start direction is set to one degree and the spin axis is zeroed, so
                // the offline measured comes from start line alone.
                BallLaunch startWatch = new BallLaunch(nominal.SpeedMps, nominal.LaunchAngleRad,
                    UnitConversion.DegToRad(1), nominal.TotalSpinRadPerSec, 0.0);
                // Only the spin axis is set here, with the start direction zeroed, so
                // face-to-path's curve is measured on its own.
                BallLaunch handWatch = new BallLaunch(nominal.SpeedMps, nominal.LaunchAngleRad,
                    0.0, nominal.TotalSpinRadPerSec, UnitConversion.DegToRad(
                        OpponentSwing.SpinAxisDeg(c, 1.0)));
                double perStart = Math.Abs(Fly(sim, air, flat, startWatch).TotalOffline);
                double perHand = Math.Abs(Fly(sim, air, flat, handWatch).TotalOffline);
                // Each club gets its own copy of the ladder, so nothing can alter the shared
                // static array.
                clubs.Add(new OpponentClubReach(c, skill, (double[])s_powers.Clone(), carries, totals,
                    perStart, perHand));
            }
            return new OpponentBag(skill, clubs);
        }

        private static ShotResult Fly(BallSimulator simulator, FlightEnvironment air, IGround ground,
            BallLaunch launch)
        {
            return simulator.Simulate(
                new Shot(launch, "Computer", 0, ShotKind.Full, null),
                ShotSetup.Default, air, ground, null);
        }

        private readonly List<OpponentClubReach> _clubs;
    }
}
