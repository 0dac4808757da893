/*
 * Scores team formats. A side's hole score is the lowest net score among its players who recorded
 * strokes, and Match scores these per side through match play scoring for exactly two sides.
 * HandicapStrokes scales each course handicap by a team allowance and, for match formats, plays
 * everyone off the lowest.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    public static class TeamScoring
    {
        public const double FourBallMatchAllowance = 0.9;

        public const double FourBallStrokeAllowance = 0.85;

        public static bool TryScoreOn(TeamSides sides, int side, int hole, Func<int, int, int> strokes, Func<int, int, int> received, out int score)
        {
            score = 0;
            if (sides == null || strokes == null) return false;
            bool has = false;
            foreach (int player in sides.PlayersOf(side))
            {
                int stroke = strokes(player, hole);
                // A stroke count of zero or less means no score on this hole, so the player is
                // skipped.
                if (stroke <= 0) continue;
                int net = received != null ? stroke - received(player, hole) : stroke;
                if (!has || net < score) score = net;
                has = true;
            }
            // This is false when nobody on the side scored, so Match passes null for that side,
            // not zero.
            return has;
        }

        public static MatchStatus Match(TeamSides sides, int firstHole, int holes, Func<int, int, int> strokes, Func<int, int, int> received)
        {
            if (sides == null || sides.SideCount != 2 || strokes == null) return null;
            return MatchPlayScoring.CalculateScores(firstHole, holes, (side, hole) =>
            {
                return TryScoreOn(sides, side, hole, strokes, received, out int score) ? (int?)score : null;
            });
        }

        public static int[] HandicapStrokes(RoundFormat format, TeamPlay play, TeamSides sides, IReadOnlyList<double> handicaps, int holes)
        {
            if (handicaps == null) throw new ArgumentNullException("handicaps");
            // Best ball counts as a team format only with exactly two sides, and shamble with one
            // or more.
            bool teamFormat = (format == RoundFormat.BestBall && sides != null && sides.SideCount == 2)
                           || (format == RoundFormat.Shamble && sides != null && sides.SideCount >= 1);
            bool allowanced = teamFormat && play == TeamPlay.Match && sides.SideCount == 2;
            // Without a team format or partners, the full handicap counts. Partnered two-side
            // match play gets 90% and other partnered play 85%, so a course handicap of 20 becomes
            // 18 or 17.
            double allowance = !teamFormat || !sides.HasPartners
                ? 1.0
                : allowanced ? FourBallMatchAllowance : FourBallStrokeAllowance;
            int[] strokes = new int[handicaps.Count];
            for (int i = 0; i < strokes.Length; i++)
            {
                strokes[i] = NetScoring.RoundHalfUp(NetScoring.CourseHandicapExact(handicaps[i], holes) * allowance);
            }
            // In two-player match play or allowanced team match, the lowest plays off zero: 12 and
            // 7 become 5 and 0.
            if ((format == RoundFormat.MatchPlay && strokes.Length == 2) ||
                (allowanced && strokes.Length > 0))
            {
                int low = strokes[0];
                foreach (int handicap in strokes) low = Math.Min(low, handicap);
                for (int i = 0; i < strokes.Length; i++) strokes[i] -= low;
            }
            return strokes;
        }
    }
}
