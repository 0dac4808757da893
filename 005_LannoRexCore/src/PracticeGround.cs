using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// The practice ground: a straight, flat approach fairway, a short-game green ringed by
    /// bunkers, a putting green and a long-drive fairway. Each drill plays the hole it is
    /// named for.
    /// </summary>
    public static class PracticeGround
    {
        /// <summary>
        /// Is compares course names against this text, ignoring case, so renaming it stops an
        /// existing practice ground being recognised as one.
        /// </summary>
        public const string Name = "Practice Ground";

        /// <summary>
        /// These indices follow the order Create adds the holes in; reordering the Add calls
        /// without renumbering sends each drill to the wrong hole.
        /// </summary>
        public const int ApproachHole = 0;
        public const int ShortGameHole = 1;
        public const int PuttingHole = 2;
        public const int DriveHole = 3;
        public const int HoleCount = 4;

        public static CourseSpec Create()
        {
            // A fixed seed, with a fixed seed per hole, builds the same ground every time it is
            // created.
            var spec = new CourseSpec { name = Name, style = CourseStyle.Parkland, seed = 2026 };
            // The approach fairway: 340 m, no dogleg, straight and flat with nothing in the way —
            // every approach here is a fairway shot.
            spec.holes.Add(new HoleSpec
            {
                par = 4, lengthMeters = 340, doglegDeg = 0, elevationDropMeters = 1.0,
                hilliness = 0.08, fairwayWidthMeters = 55, fairwayBunkers = 0,
                greensideBunkers = 0, water = WaterKind.None, treeDensity = 0.12,
                greenSizeMeters = 38, seed = 41,
            });
            // The short-game green: 120 m from the tee, surrounded by bunkers.
            spec.holes.Add(new HoleSpec
            {
                par = 3, lengthMeters = 120, doglegDeg = 0, elevationDropMeters = 0,
                hilliness = 0.15, fairwayWidthMeters = 40, fairwayBunkers = 0,
                greensideBunkers = 4, water = WaterKind.None, treeDensity = 0.12,
                greenSizeMeters = 36, seed = 42,
            });
            // The putting green: the biggest green there is, flat and straight, nothing around
            // it, on a hole short enough to walk between the two.
            spec.holes.Add(new HoleSpec
            {
                par = 3, lengthMeters = 95, doglegDeg = 0, elevationDropMeters = 0,
                hilliness = 0.05, fairwayWidthMeters = 40, fairwayBunkers = 0,
                greensideBunkers = 0, water = WaterKind.None, treeDensity = 0.10,
                greenSizeMeters = 42, seed = 43,
            });
            // The long-drive fairway: no dogleg, 55 m across, no bunkers, no water.
            spec.holes.Add(new HoleSpec
            {
                par = 5, lengthMeters = 580, doglegDeg = 0, elevationDropMeters = 2,
                hilliness = 0.08, fairwayWidthMeters = 55, fairwayBunkers = 0,
                greensideBunkers = 0, water = WaterKind.None, treeDensity = 0.12,
                greenSizeMeters = 34, seed = 44,
            });
            // Sanitize runs after all four holes are added, so any value it adjusts can differ
            // from the figures written above.
            spec.Sanitize();
            return spec;
        }

        /// <summary>Which hole of the practice ground a drill plays.</summary>
        public static int HoleOf(DrillKind kind)
        {
            // Any drill kind not listed falls through to the approach fairway, the same as
            // WedgeMatrix.
            switch (kind)
            {
                case DrillKind.ApproachChallenge:
                    return ApproachHole;
                case DrillKind.UpAndDown:
                case DrillKind.BunkerChallenge:
                    return ShortGameHole;
                case DrillKind.PuttingLadder:
                    return PuttingHole;
                case DrillKind.LongDrive:
                case DrillKind.FairwayFinder:
                    return DriveHole;
                case DrillKind.WedgeMatrix:
                    // Wedge matrix plays from the approach fairway.
                    return ApproachHole;
                default:
                    return ApproachHole;
            }
        }

        public static string HoleName(int hole)
        {
            switch (hole)
            {
                case ApproachHole: return "APPROACH FAIRWAY";
                case ShortGameHole: return "SHORT-GAME GREEN";
                case PuttingHole: return "PUTTING GREEN";
                case DriveHole: return "LONG-DRIVE FAIRWAY";
                // Indices beyond the four named holes read one-based, so hole 4 shows as "HOLE 5".
                default: return "HOLE " + (hole + 1);
            }
        }

        /// <summary>The words the player reads when a drill takes them there.</summary>
        public static string Venue(DrillKind kind)
        {
            switch (kind)
            {
                case DrillKind.ApproachChallenge:
                    return "You play on the practice ground's approach fairway: straight, wide and flat, nothing in the way. Every approach is from the fairway.";
                case DrillKind.UpAndDown:
                    return "You chip onto the practice ground's short-game green from the rough around it, sides alternating.";
                case DrillKind.BunkerChallenge:
                    return "You play to the practice ground's short-game green from the bunkers all around it.";
                case DrillKind.PuttingLadder:
                    return "You putt on the practice ground's putting green: the biggest, truest green there is.";
                case DrillKind.LongDrive:
                    return "You drive from your own tees down the practice ground's long-drive fairway: straight, wide and open all the way.";
                case DrillKind.FairwayFinder:
                    return "You drive from your own tees down the practice ground's long-drive fairway. Two white stakes mark the middle of it where a good drive lands.";
                case DrillKind.WedgeMatrix:
                    return "You play from one spot on the practice ground's approach fairway, 130 yards from the flag. The club and the swing are named for every cell.";
                default:
                    return "You play on the practice ground.";
            }
        }

        /// <summary>True when <paramref name="course"/> is the practice ground itself.</summary>
        public static bool Is(CourseSpec course)
        {
            // A surveyed course never counts, even when it carries this name.
            return course != null && !course.IsSurveyed &&
                   string.Equals(course.name, Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>One scored ring on the skee-ball lane.</summary>
    public readonly struct ScoredRing
    {
        public ScoredRing(double share, int points) { Share = share; Points = points; }
        /// <summary>The outer edge of this ring: its radius as a share of the whole target.</summary>
        public double Share { get; }
        public int Points { get; }
    }

    /// <summary>
    /// The skee-ball board: four rings out from the cup, a hundred points in the middle, then
    /// seventy-five, then fifty, then twenty-five out to the green's edge. Bounds are shares of
    /// the green's own radius, so the target reads the same at any distance the game sets it for.
    /// </summary>
    public sealed class RingBoard
    {
        public const string Off = "off";
        private readonly ScoredRing[] _rings;
        private RingBoard(ScoredRing[] rings) { _rings = rings; }
        /// <summary>The rings, innermost first.</summary>
        public System.Collections.Generic.IReadOnlyList<ScoredRing> Rings { get { return _rings; } }

        /// <summary>The board a drill scores by, or <c>null</c> when it scores no rings.</summary>
        public static RingBoard For(SkillsGameKind kind)
        {
            // Every other game gets null, so callers must check for it before scoring rings.
            return kind == SkillsGameKind.SkeeBall ? SkeeBall : null;
        }

        /// <summary>The skee-ball rings, as shares of the green radius, innermost first.</summary>
        public static readonly RingBoard SkeeBall = new RingBoard(new[]
        {
            new ScoredRing(0.15, 100), new ScoredRing(0.35, 75), new ScoredRing(0.65, 50),
            new ScoredRing(1.00, 25),
        });

        /// <summary>The ring's index, or -1 when the rest is off the lane.</summary>
        public int Ring(double greenRadiusMeters, double restMissMeters)
        {
            // A non-positive radius or a non-finite miss scores as off the lane, so there is never
            // a division by zero.
            if (greenRadiusMeters <= 0 || double.IsNaN(restMissMeters) || double.IsInfinity(restMissMeters)) return -1;
            // A negative miss counts as dead centre. With a 10 m radius, a 3 m miss is a share of
            // 0.3 and lands in the 75-point ring.
            double share = Math.Max(0, restMissMeters) / greenRadiusMeters;
            // The tolerance keeps a ball resting exactly on a bound, after rounding, in the inner
            // ring.
            const double eps = 1.0e-9;
            for (var i = 0; i < _rings.Length; i++)
                if (share <= _rings[i].Share + eps) return i;
            return -1;
        }

        /// <summary>The points for a stop this far from the cup, off the lane scoring nothing.</summary>
        public int Points(double greenRadiusMeters, double restMissMeters)
        {
            var ring = Ring(greenRadiusMeters, restMissMeters);
            return ring >= 0 ? _rings[ring].Points : 0;
        }
    }

    /// <summary>
    /// Points out of a lane's rings and nothing else: a ball stopping outside every ring, or
    /// off the lane altogether, scores nothing, and there is no end to the round — the time box does that.
    /// </summary>
    internal sealed class SkeeBallRules : ISkillsRules
    {
        private readonly RingBoard _board;
        private readonly double _radius;
        private readonly int[] _total;
        private readonly int[] _balls;
        private readonly int[] _inRings;
        private readonly int[] _best;

        public SkeeBallRules(int players, RingBoard board, double greenRadiusMeters)
        {
            _board = board;
            _radius = greenRadiusMeters;
            // At least one slot is kept even for zero players; a player index outside the count
            // still throws.
            var n = Math.Max(1, players);
            _total = new int[n]; _balls = new int[n]; _inRings = new int[n]; _best = new int[n];
        }

        void ISkillsRules.Apply(SkillsAttempt attempt)
        {
            var player = attempt.Player;
            attempt.Points = _board.Points(_radius, attempt.MissMeters);
            // A ball scoring nothing reads as "off", whether it stopped outside every ring or left
            // the lane.
            attempt.Outcome = attempt.Points > 0
                ? attempt.Points.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : RingBoard.Off;
            _balls[player]++;
            _total[player] += attempt.Points;
            if (attempt.Points > 0) _inRings[player]++;
            _best[player] = Math.Max(_best[player], attempt.Points);
            // The running score.
            attempt.Progress = _total[player];
        }

        /// <summary>
        /// The game never ends and never ranks players by itself; the time box stops it and totals
        /// decide.
        /// </summary>
        bool ISkillsRules.HasFinished(int player) { return false; }
        bool ISkillsRules.IsDecided { get { return false; } }
        int ISkillsRules.TargetOf(int player) { return -1; }
        int ISkillsRules.Compare(int a, int b) { return 0; }

        string ISkillsRules.Feedback(int player, DistanceUnit unit)
        {
            return _inRings[player] + "/" + _balls[player] + " stopped in a ring   ·   best " +
                   _best[player] + "   ·   " +
                   (_balls[player] == 0 ? 0d : (double)_total[player] / _balls[player]).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " points a ball";
        }
    }
}
