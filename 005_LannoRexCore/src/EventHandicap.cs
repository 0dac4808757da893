using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>A handicap converted to strokes on the course by its own stroke index, and the cards held net.</summary>
    public static class EventHandicap
    {
        public static int StrokesOn(double courseHandicap, int holeIndex, int holeCount)
        {
            // Out-of-range input, or no holes, gives no strokes.
            if (holeCount <= 0 || holeIndex < 0 || holeIndex >= holeCount) { return 0; }
            double cut = Math.Max(0.0, courseHandicap);
            // For example, handicap 22 on 18 holes gives 1 stroke on every hole and an extra
            // stroke on the first 4 indexes.
            int each = (int)Math.Floor(cut / holeCount);
            // The remainder is rounded, so a fractional handicap such as 3.6 on 18 holes gives 4
            // extra strokes.
            int extra = (int)Math.Round(cut - (double)each * holeCount);
            return each + (holeIndex < extra ? 1 : 0);
        }

        /// <summary>The Stableford points of a round, each hole with its own handicap strokes.</summary>
        public static int Points(IReadOnlyList<int> strokes, IReadOnlyList<int> pars, double courseHandicap)
        {
            int holeCount = Count(strokes, pars);
            int total = 0;
            for (int i = 0; i < holeCount; i++)
            {
                total += HandicapIndex.StablefordPoints(strokes[i], pars[i], StrokesOn(courseHandicap, i, holeCount));
            }
            return total;
        }

        /// <summary>What a round counts for to par once its strokes are taken off: the gross score less the handicap when
        /// every hole was played, otherwise each played hole net of its own strokes.</summary>
        public static int NetToPar(IReadOnlyList<int> strokes, IReadOnlyList<int> pars, double courseHandicap)
        {
            int holeCount = Count(strokes, pars);
            int counted = 0;
            int total = 0;
            for (int i = 0; i < holeCount; i++)
            {
                if (strokes[i] > 0)
                {
                    counted++;
                    // Strokes of 0 or less mean the hole wasn't played; a plus handicap adds
                    // strokes instead of taking them off.
                    total += strokes[i] - pars[i] - Math.Sign(courseHandicap) * StrokesOn(Math.Abs(courseHandicap), i, holeCount);
                }
            }
            // A partial round stays per hole; a full round uses the exact handicap, with halves
            // rounded away from zero, for example -2.5 giving -3.
            if (counted == 0 || counted < holeCount) { return total; }
            int grossSum = 0;
            for (int i = 0; i < holeCount; i++)
            {
                grossSum += strokes[i] - pars[i];
            }
            return (int)Math.Round(grossSum - courseHandicap, MidpointRounding.AwayFromZero);
        }

        private static int Count(IReadOnlyList<int> strokes, IReadOnlyList<int> pars)
        {
            // Only holes present in both lists count; a null list counts as no holes.
            return strokes == null || pars == null ? 0 : Math.Min(strokes.Count, pars.Count);
        }
    }
}
