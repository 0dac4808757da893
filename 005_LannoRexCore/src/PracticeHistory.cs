/*
 * Keeps practice balls grouped first by hole name and then by spot, where a spot is a start point
 * and cup within a small tolerance, and it tracks each player's current run of balls until they
 * hole out. Record files each ball under the matching or a new spot and appends it to the player's
 * open run. HoledOut then gives every open ball its strokes to hole out and closes the run, and
 * the next Record starts a new run from its spot. Break, BreakAll and TakeBackLast reset runs.
 * Both the balls per spot and the spots per hole are capped, with the oldest dropped first.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>One practice ball: where it came to rest, and what it took to hole out.</summary>
    public sealed class PracticeBall
    {
        /// <summary>
        /// A holed ball always rests at zero whatever distance is passed. A negative distance is
        /// raised to zero, and an unknown one stays null.
        /// </summary>
        internal PracticeBall(double? restMeters, bool holed, int strokesBefore)
        {
            Holed = holed;
            RestMeters = holed ? 0d : restMeters.HasValue ? Math.Max(0d, restMeters.Value) : (double?)null;
            StrokesBefore = Math.Max(0, strokesBefore);
        }

        /// <summary>The distance from the cup it stopped at; zero when holed, null when unknown.</summary>
        public double? RestMeters { get; }
        public bool Holed { get; }
        /// <summary>
        /// Null until HoledOut fills it for every ball in the open run. TakeBackLast sets it back
        /// to null.
        /// </summary>
        public int? StrokesToHoleOut { get; internal set; }
        /// <summary>
        /// The strokes already played on the hole before this ball, so HoledOut can take them off
        /// the total.
        /// </summary>
        internal int StrokesBefore { get; }
    }

    /// <summary>One spot played from to one cup, and the balls hit from it.</summary>
    public sealed class PracticeSpot
    {
        /// <summary>
        /// Oldest first; Add trims it from the front once it passes MostBallsPerSpot.
        /// </summary>
        private readonly List<PracticeBall> _balls = new List<PracticeBall>();

        internal PracticeSpot(Vec3 from, Vec3 cup, bool fromTee)
        {
            From = from;
            Cup = cup;
            FromTee = fromTee;
        }

        public Vec3 From { get; }
        public Vec3 Cup { get; }
        public bool FromTee { get; }
        /// <summary>
        /// Measured flat, so a change in height between the spot and the cup adds nothing.
        /// </summary>
        public double DistanceMeters { get { return PracticeHistory.Flat(From, Cup); } }
        public IReadOnlyList<PracticeBall> Balls { get { return _balls; } }
        public int Count { get { return _balls.Count; } }

        /// <summary>The nearest any ball from here stopped to the cup.</summary>
        public double? Best
        {
            get
            {
                double? best = null;
                foreach (var ball in _balls)
                {
                    if (!ball.RestMeters.HasValue) continue;
                    // A ball must be strictly nearer to replace the best, so a tie keeps the
                    // earlier ball. Balls with no rest are skipped, and null comes back when none
                    // has one.
                    if (best.HasValue && !(ball.RestMeters.Value < best.Value)) continue;
                    best = ball.RestMeters;
                }
                return best;
            }
        }

        /// <summary>The average rest of the last <paramref name="count"/> balls with one.</summary>
        public double? AverageOfLast(int count)
        {
            double sum = 0;
            var taken = 0;
            // Walks from the newest ball back and skips unknown rests, so it may average fewer
            // than count balls. For example, rests 3, null, 5 and count 2 give (5 + 3) / 2 = 4. A
            // count of zero or less gives null.
            for (var i = _balls.Count - 1; i >= 0 && taken < count; i--)
            {
                if (!_balls[i].RestMeters.HasValue) continue;
                sum += _balls[i].RestMeters.Value;
                taken++;
            }
            return taken > 0 ? sum / taken : (double?)null;
        }

        /// <summary>The average strokes to hole out of the last <paramref name="count"/> balls with one.</summary>
        public double? StrokesToHoleOutOfLast(int count)
        {
            double sum = 0;
            var taken = 0;
            for (var i = _balls.Count - 1; i >= 0 && taken < count; i--)
            {
                if (!_balls[i].StrokesToHoleOut.HasValue) continue;
                sum += _balls[i].StrokesToHoleOut.Value;
                taken++;
            }
            return taken > 0 ? sum / taken : (double?)null;
        }

        internal bool IsAt(Vec3 from, Vec3 cup)
        {
            // The start must be within 0.75 m and the cup within 0.5 m on the ground for the ball
            // to count as the same spot.
            return PracticeHistory.Flat(from, From) <= PracticeHistory.SameSpotMeters &&
                   PracticeHistory.Flat(cup, Cup) <= PracticeHistory.SameCupMeters;
        }

        internal void Add(PracticeBall ball)
        {
            // With 60 balls held, the 61st pushes out the oldest one.
            _balls.Add(ball);
            while (_balls.Count > PracticeHistory.MostBallsPerSpot) _balls.RemoveAt(0);
        }

        internal bool Remove(PracticeBall ball)
        {
            return _balls.Remove(ball);
        }
    }

    /// <summary>
    /// Every ball hit on the practice ground, grouped by hole and by spot, and each player's
    /// run of balls from a spot until they hole out.
    /// </summary>
    public sealed class PracticeHistory
    {
        public const int LastFew = 5;
        public const double SameSpotMeters = 0.75;
        public const double SameCupMeters = 0.5;
        public const int MostBallsPerSpot = 60;
        public const int MostSpotsPerHole = 40;

        /// <summary>
        /// Keyed by hole name, with null stored as the empty string. Each list runs from the least
        /// to the most recently played spot.
        /// </summary>
        private readonly Dictionary<string, List<PracticeSpot>> _holes = new Dictionary<string, List<PracticeSpot>>();
        /// <summary>
        /// One run per player id, made on that player's first Record.
        /// </summary>
        private readonly Dictionary<int, Run> _runs = new Dictionary<int, Run>();

        /// <summary>The spot on <paramref name="hole"/> at these points, or <c>null</c>.</summary>
        public PracticeSpot SpotAt(string hole, Vec3 from, Vec3 cup)
        {
            List<PracticeSpot> spots;
            if (!_holes.TryGetValue(hole ?? string.Empty, out spots)) return null;
            // Searches from the most recent spot first. Unlike SpotFor, a lookup here does not
            // move the spot to the end.
            for (var i = spots.Count - 1; i >= 0; i--)
                if (spots[i].IsAt(from, cup)) return spots[i];
            return null;
        }

        public PracticeBall Record(int player, string hole, Vec3 from, Vec3 cup, bool fromTee,
            int strokesBefore, double? restMeters, bool holed)
        {
            var spot = SpotFor(hole ?? string.Empty, from, cup, fromTee);
            var ball = new PracticeBall(restMeters, holed, strokesBefore);
            spot.Add(ball);
            var run = RunOf(player);
            // A closed or reset run starts again here: this spot becomes its origin and the balls
            // left open from before are dropped.
            if (run.Over || run.Origin == null)
            {
                run.Origin = spot;
                run.Open.Clear();
                run.Over = false;
            }
            // Each ball in the run waits here until the player holes out, even balls played from
            // other spots.
            run.Open.Add(ball);
            run.Last = ball;
            run.LastSpot = spot;
            return ball;
        }

        /// <summary>The player holed out in <paramref name="strokes"/>: every open ball learns what it took.</summary>
        public void HoledOut(int player, int strokes)
        {
            Run run;
            if (!_runs.TryGetValue(player, out run) || run.Over) return;
            foreach (var ball in run.Open)
                ball.StrokesToHoleOut = Math.Max(1, strokes - ball.StrokesBefore);
            run.Over = true;
            // Finished outlives the run. Break keeps it and only BreakAll or TakeBackLast clears
            // it.
            if (run.Origin != null) run.Finished = run.Origin;
        }

        public void Break(int player)
        {
            Run run;
            if (!_runs.TryGetValue(player, out run)) return;
            // Unlike BreakAll, this leaves Finished as it is.
            run.Open.Clear();
            run.Origin = null;
            run.Over = false;
            run.Last = null;
            run.LastSpot = null;
        }

        public void BreakAll()
        {
            foreach (var run in _runs.Values)
            {
                run.Open.Clear();
                run.Origin = null;
                run.Over = false;
                run.Last = null;
                run.LastSpot = null;
                run.Finished = null;
            }
        }

        /// <summary>Takes the player's last ball back out of the history.</summary>
        public bool TakeBackLast(int player)
        {
            Run run;
            if (!_runs.TryGetValue(player, out run) || run.Last == null || run.LastSpot == null) return false;
            // Undoing a closed run also takes back the strokes to hole out it gave its balls.
            if (run.Over)
            {
                foreach (var ball in run.Open) ball.StrokesToHoleOut = null;
                if (run.Finished == run.Origin) run.Finished = null;
            }
            // This gives false when the ball has already been trimmed out of its spot by the
            // per-spot cap.
            var removed = run.LastSpot.Remove(run.Last);
            // The run is ended outright, so the balls played before the removed one in this run no
            // longer wait for a hole-out.
            Break(player);
            return removed;
        }

        public PracticeSpot OriginOf(int player)
        {
            Run run;
            return _runs.TryGetValue(player, out run) ? run.Origin : null;
        }

        public PracticeSpot FinishedOf(int player)
        {
            Run run;
            return _runs.TryGetValue(player, out run) ? run.Finished : null;
        }

        public void Clear()
        {
            _holes.Clear();
            _runs.Clear();
        }

        private Run RunOf(int player)
        {
            Run run;
            if (!_runs.TryGetValue(player, out run))
            {
                run = new Run();
                _runs.Add(player, run);
            }
            return run;
        }

        private PracticeSpot SpotFor(string hole, Vec3 from, Vec3 cup, bool fromTee)
        {
            List<PracticeSpot> spots;
            if (!_holes.TryGetValue(hole, out spots))
            {
                spots = new List<PracticeSpot>();
                _holes.Add(hole, spots);
            }
            for (var i = spots.Count - 1; i >= 0; i--)
            {
                var existing = spots[i];
                if (!existing.IsAt(from, cup)) continue;
                // The spot played most recently goes last.
                spots.RemoveAt(i);
                spots.Add(existing);
                return existing;
            }
            // FromTee is only set when a spot is made, and later balls matched to it leave it
            // unchanged.
            var spot = new PracticeSpot(from, cup, fromTee);
            spots.Add(spot);
            while (spots.Count > MostSpotsPerHole) spots.RemoveAt(0);
            return spot;
        }

        /// <summary>The distance between two points on the ground, height left out.</summary>
        internal static double Flat(Vec3 a, Vec3 b)
        {
            // Uses X and Z as the ground plane and leaves out Y.
            double dx = a.X - b.X;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        private sealed class Run
        {
            /// <summary>
            /// Origin is the spot of the run's first ball. Over marks the run as holed out, and
            /// Last and LastSpot let TakeBackLast find the most recent ball.
            /// </summary>
            public PracticeSpot Origin;
            public bool Over;
            public PracticeBall Last;
            public PracticeSpot LastSpot;
            public PracticeSpot Finished;
            public readonly List<PracticeBall> Open = new List<PracticeBall>();
        }
    }
}
