using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>
    /// One round's score differential and when it was played.
    /// </summary>
    public struct RoundDifferential
    {
        public double Value;

        public DateTime PlayedUtc;

        public RoundDifferential(double value, DateTime playedUtc)
        {
            Value = value;
            PlayedUtc = playedUtc;
        }
    }

    /// <summary>
    /// The Handicap Index that comes out of the simulator history: the
    /// average of the best differentials among the twenty most recent,
    /// counted and adjusted by the World Handicap System table and capped at
    /// 54.0. Below three differentials the index does not exist yet and no
    /// number is invented: Compute returns no value.
    /// </summary>
    public static class HandicapIndex
    {
        public const double NeutralSlope = 113.0;

        public const int MinimumRounds = 3;

        public const int ScoringRecordSize = 20;

        public const double MaximumIndex = 54.0;

        // The course handicap for a course of the given slope: index x
        // slope / 113, rounded half away from zero to a tenth of a stroke.
        // A slope of zero or less counts as the neutral slope.
        public static double CourseHandicap(double index, double slope = NeutralSlope)
        {
            double rated = slope <= 0 ? NeutralSlope : slope;
            return Math.Round(index * (rated / NeutralSlope), 1, MidpointRounding.AwayFromZero);
        }

        // A score's differential: strokes over the course rating, scaled by
        // slope and brought up to 18 holes for a shorter round; a score
        // with no holes played yields 0, not a NaN.
        public static double Differential(int strokes, double courseRating, int holesPlayed, double slope = NeutralSlope)
        {
            if (holesPlayed <= 0) return 0.0;
            double rated = slope <= 0 ? NeutralSlope : slope;
            // For 85 strokes on a 70.0 rating at slope 113 the differential is 15.0; nine holes at
            // 10 over become 20.0.
            double value = NeutralSlope / rated * (strokes - courseRating);
            // A partial round's differential is scaled up to a full round.
            if (holesPlayed < 18) value *= 18.0 / holesPlayed;
            return Math.Round(value, 1, MidpointRounding.AwayFromZero);
        }

        // A hole's Stableford points: strokes received come off first, net
        // par scores two, each stroke better one more, and a score two or
        // more over par scores nothing, never a negative.
        public static int StablefordPoints(int strokes, int par, int strokesReceived = 0)
        {
            if (strokes <= 0) return 0;
            int net = strokes - strokesReceived;
            // Net par scores two and each stroke under adds one, e.g. net birdie 3, net eagle 4; a
            // non-positive stroke count scores nothing.
            int points = 2 - (net - par);
            return points < 0 ? 0 : points;
        }

        // How many of the lowest differentials count for a number of
        // scores, and the adjustment added to their average.
        public static (int count, double adjustment) CountAndAdjustment(int rounds)
        {
            if (rounds < MinimumRounds) return (0, 0.0);
            if (rounds == 3) return (1, -2.0);
            if (rounds == 4) return (1, -1.0);
            if (rounds == 5) return (1, 0.0);
            if (rounds == 6) return (2, -1.0);
            if (rounds <= 8) return (2, 0.0);
            if (rounds <= 11) return (3, 0.0);
            if (rounds <= 14) return (4, 0.0);
            if (rounds <= 16) return (5, 0.0);
            if (rounds <= 18) return (6, 0.0);
            if (rounds == 19) return (7, 0.0);
            return (8, 0.0);
        }

        // The index itself: null with fewer than the minimum scoring records.
        public static double? Compute(IReadOnlyList<RoundDifferential> differentials)
        {
            if (differentials == null || differentials.Count < MinimumRounds) return null;

            // Only the twenty most recent scoring records count.
            List<RoundDifferential> recent = new List<RoundDifferential>(differentials);
            // Newest first, so trimming the tail keeps the twenty most recent rounds whatever
            // order they arrived in.
            recent.Sort((a, b) => b.PlayedUtc.CompareTo(a.PlayedUtc));
            if (recent.Count > ScoringRecordSize) recent.RemoveRange(ScoringRecordSize, recent.Count - ScoringRecordSize);

            (int count, double adjustment) = CountAndAdjustment(recent.Count);
            if (count <= 0) return null;

            List<double> values = new List<double>(recent.Count);
            foreach (RoundDifferential differential in recent) values.Add(differential.Value);
            // The lowest differentials count, e.g. 8 rounds average the best 2.
            values.Sort();

            double sum = 0.0;
            for (int index = 0; index < count; index++) sum += values[index];

            double index_ = sum / count + adjustment;
            index_ = Math.Round(index_, 1, MidpointRounding.AwayFromZero);

            // Only the top is capped; a plus index below zero is kept.
            if (index_ > MaximumIndex) index_ = MaximumIndex;
            return index_;
        }

        // The number a scorecard and a leaderboard print: the index with one
        // decimal, "--" for the player who has no handicap yet, and a plus
        // ahead of an index better than scratch.
        public static string Format(double? index)
        {
            if (!index.HasValue) return "--";
            double rounded = index.Value;
            // A negative index prints with a plus and no minus, e.g. -1.2 prints as +1.2.
            string magnitude = Math.Abs(rounded).ToString("0.0", CultureInfo.InvariantCulture);
            return rounded < 0.0 ? "+" + magnitude : magnitude;
        }
    }
}
