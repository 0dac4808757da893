/*
 * Exercises the scoring rules in Core on small hand-made scorecards. It covers net strokes by hole
 * index, match play, skins carryovers and scramble ball ranking. It also covers team sides with
 * their allowances, handicap index differentials and per-round stroke allocation. Strokes come
 * from (player, hole) delegates over jagged arrays, where a 0 entry stands for a hole with no
 * score.
 */
using System.Collections.Generic;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Core.Tests
{
    public sealed class ScoringTests
    {
        [Fact]
        public void NetScoringSpreadsStrokesOverTheHardestHoles()
        {
            // Course handicap scales with the holes played: 10 over 18 holes stays 10, and over 9
            // holes it is 5.
            Assert.Equal(10, NetScoring.CourseHandicap(10, 18));
            Assert.Equal(5, NetScoring.CourseHandicap(10, 9));
            // A 20 handicap is 18 plus 2, so stroke indexes 1 and 2 get two strokes and index 3
            // gets one.
            Assert.Equal(2, NetScoring.StrokesOn(20, 1, 18));
            Assert.Equal(1, NetScoring.StrokesOn(20, 3, 18));
            // A plus 2 gives back a stroke on the two easiest holes, indexes 17 and 18, so index
            // 16 is untouched.
            Assert.Equal(-1, NetScoring.StrokesOn(-2, 18, 18));
            Assert.Equal(0, NetScoring.StrokesOn(-2, 16, 18));
            // Handicaps are capped at 54, and RoundHalfUp takes 65.5 up to 66.
            Assert.Equal(54.0, NetScoring.Clamp(80));
            Assert.Equal(66, NetScoring.RoundHalfUp(65.5));
        }

        [Fact]
        public void MatchPlayIsDecidedWhenTheLeadPassesTheHolesLeft()
        {
            int[][] strokes = { new[] { 3, 4, 0, 0 }, new[] { 4, 5, 4, 5 } };
            // A wins the first two holes and has no score on the last two: 2 up with two to play,
            // hence dormie.
            MatchStatus status = MatchPlayScoring.Calculate(4, (p, h) => strokes[p][h]);
            Assert.Equal(2, status.Lead);
            Assert.Equal(-2, status.HoleWinner[2]);
            Assert.True(status.Dormie);
            // Capped at three holes with hole 3 halved at 4 each, A is 2 up with one left, so the
            // result reads "2 & 1" with the name upper-cased.
            Assert.Equal("A WINS 2 & 1", MatchPlayScoring.Describe(MatchPlayScoring.Calculate(3, (p, h) => h < 2 ? strokes[p][h] : 4), "a", "b"));

            int[][] rout = { new[] { 3, 3, 3, 3 }, new[] { 5, 5, 5, 5 } };
            // Winning every hole by 2 strokes decides the match after three holes, 3 up with one
            // to play.
            MatchStatus decided = MatchPlayScoring.Calculate(4, (p, h) => rout[p][h]);
            Assert.True(decided.Decided);
            Assert.Equal(3, decided.HolesPlayed);

            // A conceded hole goes to the opponent, and a stroke received turns a loss into a half.
            MatchStatus net = MatchPlayScoring.Calculate(0, 2, (p, h) => strokes[p][h], (p, h) => p == 1 && h == 0 ? 1 : 0, h => h == 1 ? 0 : -1);
            Assert.Equal(-1, net.HoleWinner[0]);
            Assert.Equal(1, net.HoleWinner[1]);
        }

        [Fact]
        public void SkinsCarryOverTiesToTheNextWin()
        {
            int[][] strokes = { new[] { 4, 4, 3, 0 }, new[] { 4, 4, 4, 5 }, new[] { 5, 4, 4, 5 } };
            // Three players over four holes. Holes 0 and 1 tie and carry over, so hole 2 is worth
            // 3 and player 0 takes it with the only 3. Hole 3 lacks player 0's score, so it is not
            // completed and nothing carries.
            SkinsResult result = SkinsScoring.Calculate(3, 4, (p, h) => strokes[p][h]);
            Assert.Equal(3, result.Won[0]);
            Assert.Equal(3, result.HoleValue[2]);
            Assert.Equal(3, result.CompletedHoles);
            Assert.Equal(0, result.Carryover);
        }

        [Fact]
        public void ScrambleRanksHoledThenStrokesThenNearest()
        {
            var balls = new List<ScrambleRules.Ball>
            {
                new ScrambleRules.Ball { Strokes = 1, ToHole = 30 },
                new ScrambleRules.Ball { Strokes = 1, ToHole = double.NaN },
                new ScrambleRules.Ball { Strokes = 1, ToHole = 12 },
                new ScrambleRules.Ball { Strokes = 2, Holed = true },
                new ScrambleRules.Ball { Strokes = 1, ToHole = 12 },
            };
            // The holed ball comes first despite more strokes, then fewer strokes, then nearer the
            // hole. The two balls at 12 keep their order, 2 before 4, and the NaN distance comes
            // last.
            Assert.Equal(new[] { 3, 2, 4, 0, 1 }, ScrambleRules.Ranking(balls));
        }

        [Fact]
        public void TeamSidesScoreTheirBestNetAndTakeAllowances()
        {
            TeamSides sides = TeamSides.For(RoundFormat.BestBall, 4, 0);
            int[][] strokes = { new[] { 5 }, new[] { 4 }, new[] { 6 }, new[] { 0 } };
            // Side 0 scores the better of 5 and 4, so its score is 4.
            Assert.True(TeamScoring.TryScoreOn(sides, 0, 0, (p, h) => strokes[p][h], null, out int score));
            Assert.Equal(4, score);
            // Side 1 counts only player 2's 6, less one received stroke, as 5; player 3's 0 is no
            // score.
            Assert.True(TeamScoring.TryScoreOn(sides, 1, 0, (p, h) => strokes[p][h], (p, h) => 1, out int net));
            Assert.Equal(5, net);
            // Side 0's 4 beats side 1's 6 gross, so it leads by 1.
            Assert.Equal(1, TeamScoring.Match(sides, 0, 1, (p, h) => strokes[p][h], null).Lead);

            var handicaps = new List<double> { 20, 10, 14, 0 };
            // Match play gives 90% of each handicap: 18, 9, 12.6 rounded to 13, and 0. Stroke play
            // gives 85%: 17, 8.5 rounded to 9, 11.9 rounded to 12, and 0.
            Assert.Equal(new[] { 18, 9, 13, 0 }, TeamScoring.HandicapStrokes(RoundFormat.BestBall, TeamPlay.Match, sides, handicaps, 18));
            Assert.Equal(new[] { 17, 9, 12, 0 }, TeamScoring.HandicapStrokes(RoundFormat.BestBall, TeamPlay.Stroke, sides, handicaps, 18));
            // With two players in match play, the higher handicap gets the difference, 20 − 10 =
            // 10, and the lower gets none.
            Assert.Equal(new[] { 10, 0 }, TeamScoring.HandicapStrokes(RoundFormat.MatchPlay, TeamPlay.Stroke, TeamSides.For(RoundFormat.MatchPlay, 2, 0), new List<double> { 20, 10 }, 18));
        }

        [Fact]
        public void HandicapIndexAveragesTheBestDifferentials()
        {
            // Eighteen holes give 85 − 70 = 15; nine holes give 45 − 35 = 10, which is doubled to
            // 20.
            Assert.Equal(15.0, HandicapIndex.Differential(85, 70.0, 18));
            Assert.Equal(20.0, HandicapIndex.Differential(45, 35.0, 9));
            // Par 4 with one stroke received makes a gross 4 a net birdie worth 3 points, while 7
            // on a par 4 earns none.
            Assert.Equal(3, HandicapIndex.StablefordPoints(4, 4, 1));
            Assert.Equal(0, HandicapIndex.StablefordPoints(7, 4));
            // A single round is too few for an index, so Compute returns null.
            Assert.Null(HandicapIndex.Compute(new List<RoundDifferential> { new RoundDifferential(10, System.DateTime.UtcNow) }));

            var rounds = new List<RoundDifferential>();
            for (int i = 0; i < 8; i++) rounds.Add(new RoundDifferential(10 + i, new System.DateTime(2024, 1, 1).AddDays(i)));
            // From eight rounds of 10 to 17, the best two average 10.5; from three rounds, the
            // lowest 10 less 2 gives 8.
            Assert.Equal(10.5, HandicapIndex.Compute(rounds));
            Assert.Equal(8.0, HandicapIndex.Compute(rounds.GetRange(0, 3)));
            // Index × slope / 113: 10 × 150 / 113 ≈ 13.27, rounded to one decimal as 13.3.
            Assert.Equal(13.3, HandicapIndex.CourseHandicap(10, 150));
        }

        [Fact]
        public void RoundHandicapsGiveStrokesOnTheHardestHolesOfTheHolesPlayed()
        {
            var index = new[] { 3, 1, 4, 2 };
            // Player 0 spreads 5 strokes over four holes: one each plus a second on stroke index
            // 1, hole 1. Player 1's 2 strokes go to indexes 1 and 2, holes 1 and 3. In match play
            // player 0 gets 5 − 2 = 3 strokes, on indexes 1 to 3, which are holes 1, 3 and 0.
            var round = new RoundHandicaps(index, RoundHoles.All(4), new[] { 5, 2 });
            Assert.Equal(new[] { 1, 2, 1, 1 }, new[] { round.ReceivedOn(0, 0), round.ReceivedOn(0, 1), round.ReceivedOn(0, 2), round.ReceivedOn(0, 3) });
            Assert.Equal(new[] { 0, 1, 0, 1 }, new[] { round.ReceivedOn(1, 0), round.ReceivedOn(1, 1), round.ReceivedOn(1, 2), round.ReceivedOn(1, 3) });
            Assert.Equal(3, round.MatchStrokesOf(0));
            Assert.Equal(0, round.MatchStrokesOf(1));
            Assert.Equal(new[] { 1, 1, 0, 1 }, new[] { round.MatchReceivedOn(0, 0), round.MatchReceivedOn(0, 1), round.MatchReceivedOn(0, 2), round.MatchReceivedOn(0, 3) });

            // Playing only the front holes, the single stroke lands on hole 1, the hardest among
            // them, and hole 3 gets nothing.
            var front = new RoundHandicaps(index, RoundHoles.Front(4), new[] { 1 });
            Assert.Equal(1, front.ReceivedOn(0, 1));
            Assert.Equal(0, front.ReceivedOn(0, 3));
        }
    }
}
