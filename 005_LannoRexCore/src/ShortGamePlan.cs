using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// The distance each shot of a practice run is played from, drawn in the setup's
    /// order: short to long through the rungs, one spot, or at random.
    /// </summary>
    public sealed class ShortGamePlan
    {
        /// <summary>How many rungs the ladder of a wide range is shown with.</summary>
        public const int MostRungs = 6;

        private readonly ShortGameSetup _setup;
        private readonly IReadOnlyList<double> _rungs;
        private readonly Random _random;

        private int _rung = -1;

        /// <summary>The distances are drawn in the unit the player rules in.</summary>
        public ShortGamePlan(ShortGameSetup setup, DistanceUnit unit, int seed)
        {
            // The plan sanitizes its own copy, so the caller's setup is never changed and later
            // edits to it do not alter a plan already drawn.
            _setup = (setup ?? throw new ArgumentNullException(nameof(setup))).Clone();
            _setup.Sanitize();

            _rungs = Rungs(_setup, unit);
            _random = new Random(seed);
        }

        /// <summary>
        /// The rungs a list of the setup's distances is drawn from: the ladder's from
        /// the shortest to the longest, plus the two ends themselves (so a setup off
        /// the ladder still reaches its own shortest and longest shot) - and when that is
        /// more rungs than the game wants to show, spread evenly through the list, ends
        /// and all.
        /// </summary>
        public static IReadOnlyList<double> Rungs(ShortGameSetup setup, DistanceUnit unit)
        {
            List<double> rungs = new List<double>();

            // The 1e-6 slack keeps a step equal to an end that was converted from other units.
            foreach (double step in ShortGameSetup.Steps(setup.Kind, unit))
                if (step >= setup.MinMeters - 1e-6 && step <= setup.MaxMeters + 1e-6)
                    rungs.Add(step);

            // Inserting the minimum when the list is empty also guarantees rungs[0] exists for the
            // check below; when Min equals Max, that one rung already matches the maximum, so no
            // duplicate is added.
            if (rungs.Count == 0 || Math.Abs(rungs[0] - setup.MinMeters) > 1e-6)
                rungs.Insert(0, setup.MinMeters);
            if (Math.Abs(rungs[rungs.Count - 1] - setup.MaxMeters) > 1e-6)
                rungs.Add(setup.MaxMeters);

            if (rungs.Count <= MostRungs)
                return rungs;

            List<double> shown = new List<double>(MostRungs);
            // Picks MostRungs indices spread from first to last, e.g. 11 rungs give indices 0, 2,
            // 4, 6, 8, 10; both ends are always kept.
            for (int i = 0; i < MostRungs; i++)
                shown.Add(rungs[(int)System.Math.Round(i * (rungs.Count - 1) / (MostRungs - 1.0))]);
            return shown;
        }

        /// <summary>The rung the last <see cref="Next"/> played; -1 before the first shot.</summary>
        public int Rung
        {
            get { return _rung; }
        }

        /// <summary>How many rungs the distances are picked from.</summary>
        public int RungCount
        {
            get { return _rungs.Count; }
        }

        /// <summary>
        /// The distance the next shot is played from: the next rung up, around the
        /// ladder, when the order is a progression; the shortest distance, when the
        /// order is one spot; otherwise any distance in the range, at random.
        /// </summary>
        public double Next()
        {
            if (_setup.Order == ShortGameOrder.ShortToLong)
            {
                // After the last rung the progression wraps back to the shortest.
                _rung = (_rung + 1) % _rungs.Count;
                return _rungs[_rung];
            }

            if (_setup.Order == ShortGameOrder.SameSpot)
                return _setup.MinMeters;

            // NextDouble is in [0, 1), so the maximum itself is approached but never drawn
            // exactly.
            return _setup.MinMeters + _random.NextDouble() * (_setup.MaxMeters - _setup.MinMeters);
        }
    }
}
