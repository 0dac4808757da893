using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoRex.Core
{
    /// <summary>Relative hole difficulty.
    ///
    /// The order is a full permutation, 1 hardest to N easiest. Printed
    /// handicaps that a single hole carries are kept; the remaining ranks go to
    /// the other holes in the order derived from par and length.</summary>
    public static class StrokeIndex
    {
        /// <summary>One shot is worth this much length.</summary>
        public const double ShotMeters = 160.0;

        /// <summary>The difficulty order of a course, from its survey's printed
        /// handicaps where there are some and from par and length otherwise.</summary>
        public static int[] Of(CourseSpec course)
        {
            if (course == null || course.holes == null) return new int[0];
            var holes = course.holes.Count;
            var pars = new int[holes];
            var lengths = new double[holes];
            // A survey's handicaps only count when it covers every hole.
            var holeSurveys = course.survey != null ? course.survey.holes : null;
            var mapped = new int[holes];
            for (var hole = 0; hole < holes; hole++)
            {
                var spec = course.holes[hole];
                // A missing hole spec is read as a par 4 of zero length.
                pars[hole] = spec != null ? spec.par : 4;
                lengths[hole] = spec != null ? spec.lengthMeters : 0.0;
                var survey = (holeSurveys != null && holeSurveys.Count == holes)
                    ? holeSurveys[hole] : null;
                // A handicap of zero marks the hole as having no printed number.
                mapped[hole] = survey != null ? survey.handicap : 0;
            }
            return Resolve(pars, lengths, mapped);
        }

        /// <summary>How many shots a hole's length asks for, less par minus two.
        /// A longer hole of the same par is harder.</summary>
        public static double Difficulty(int par, double lengthMeters)
        {
            return (double.IsNaN(lengthMeters) || lengthMeters < 0.0
                ? 0.0 : lengthMeters) / ShotMeters - (par - 2);
        }

        /// <summary>Resolves a set of per-hole handicap numbers into the 1..N
        /// order. A number carried by exactly one hole keeps its place (scaled
        /// down when the numbers run past the hole count); duplicates and
        /// missing numbers fill the free ranks in the derived order.</summary>
        public static int[] Resolve(
            IReadOnlyList<int> pars, IReadOnlyList<double> lengths, IReadOnlyList<int> mapped)
        {
            if (pars == null) throw new ArgumentNullException(nameof(pars));
            var holes = pars.Count;
            var derived = Derived(pars, lengths);
            // Without printed numbers the derived order is used as it stands.
            if (mapped == null || holes == 0) return derived;

            var numbers = new int[holes];
            for (var hole = 0; hole < holes; hole++)
                numbers[hole] = hole < mapped.Count && mapped[hole] > 0 ? mapped[hole] : 0;

            // A card numbered 1-9 on each nine: odd ranks on the front, even on the back.
            if (IsNumberedByTheNine(numbers))
            {
                for (var hole = 0; hole < holes; hole++)
                    if (numbers[hole] > 0)
                        numbers[hole] = hole < 9 ? 2 * numbers[hole] - 1 : 2 * numbers[hole];
            }

            var uses = new Dictionary<int, int>();
            foreach (var number in numbers)
            {
                if (number <= 0) continue;
                int seen;
                uses[number] = uses.TryGetValue(number, out seen) ? seen + 1 : 1;
            }

            var unique = new List<int>();
            var highest = 0;
            for (var hole = 0; hole < holes; hole++)
            {
                // A number used by two or more holes gives neither hole its rank; both fall to the
                // derived fill.
                if (numbers[hole] > 0 && uses[numbers[hole]] == 1)
                {
                    unique.Add(hole);
                    highest = Math.Max(highest, numbers[hole]);
                }
            }
            unique.Sort((first, second) => numbers[first].CompareTo(numbers[second]));

            // Numbers past the hole count are read against an 18-hole card.
            var scale = highest > holes ? Math.Max(highest, 18) : holes;
            var resolved = new int[holes];
            var taken = new bool[holes + 1];
            var previous = 0;
            for (var index = 0; index < unique.Count; index++)
            {
                var hole = unique[index];
                // With scale 18 and 9 holes, the number 7 maps to ceil(3.5) = 4. The small offset
                // keeps an exact product such as 4.0 from rounding up to 5.
                var wanted = scale == holes
                    ? numbers[hole]
                    : (int)Math.Ceiling(numbers[hole] * (double)holes / scale - 1e-9);
                var latest = holes - (unique.Count - 1 - index);
                // Ranks rise strictly and leave room for the holes still to come, so no two kept
                // holes share a rank and none exceeds the hole count.
                var rank = Math.Min(Math.Max(wanted, previous + 1), latest);
                resolved[hole] = rank;
                taken[rank] = true;
                previous = rank;
            }

            var rest = new List<int>();
            for (var hole = 0; hole < holes; hole++)
                if (resolved[hole] == 0) rest.Add(hole);
            rest.Sort((first, second) => derived[first] != derived[second]
                ? derived[first].CompareTo(derived[second])
                : first.CompareTo(second));

            var next = 1;
            foreach (var hole in rest)
            {
                while (taken[next]) next++;
                resolved[hole] = next;
                taken[next] = true;
            }
            return resolved;
        }

        /// <summary>The difficulty order from par and length alone. An 18-hole
        /// course gets odd ranks on the front nine and even ranks on the back.</summary>
        public static int[] Derived(IReadOnlyList<int> pars, IReadOnlyList<double> lengths)
        {
            if (pars == null) throw new ArgumentNullException(nameof(pars));
            var count = pars.Count;
            if (count != 18) return RankOf(count, hole => Difficulty(
                pars[hole], lengths != null && hole < lengths.Count ? lengths[hole] : 0.0));

            var derived = new int[count];
            for (var half = 0; half < 2; half++)
            {
                var first = half * 9;
                var order = RankOf(9, hole => Difficulty(
                    pars[first + hole],
                    lengths != null && first + hole < lengths.Count
                        ? lengths[first + hole] : 0.0));
                for (var hole = 0; hole < 9; hole++)
                    derived[first + hole] = 2 * order[hole] - 1 + half;
            }
            return derived;
        }

        /// <summary>True for an 18-hole card whose numbers stay within 1-9, never
        /// repeat within a nine, and share at least one number across the nines.</summary>
        private static bool IsNumberedByTheNine(int[] numbers)
        {
            if (numbers.Length != 18) return false;
            var front = new bool[10];
            var back = new bool[10];
            var shared = false;
            for (var hole = 0; hole < numbers.Length; hole++)
            {
                var number = numbers[hole];
                if (number <= 0) continue;
                if (number > 9) return false;
                var nine = hole < 9 ? front : back;
                if (nine[number]) return false;
                nine[number] = true;
            }
            for (var number = 1; number <= 9; number++)
                shared |= front[number] && back[number];
            // A card with no number shared across the nines is taken as numbered 1 to 18, not one
            // per nine.
            return shared;
        }

        /// <summary>
        /// 1..N from a hardness measure, hardest first. No two holes share one,
        /// which is what keeps the order a permutation.
        /// </summary>
        private static int[] RankOf(int count, Func<int, double> hardness)
        {
            var order = new List<int>(count);
            for (var hole = 0; hole < count; hole++) order.Add(hole);
            order.Sort((first, second) =>
            {
                var byHardness = hardness(second).CompareTo(hardness(first));
                // A tie in hardness is broken by hole order, so the ranks are always a
                // permutation.
                return byHardness != 0 ? byHardness : first.CompareTo(second);
            });

            var rank = new int[count];
            for (var position = 0; position < order.Count; position++)
                rank[order[position]] = position + 1;
            return rank;
        }
    }
}
