/*
 * Exercises the practice drills and party games in Core. DrillGame is covered with its
 * putting-ladder and wedge-matrix scoring. SkillsGame is covered in its closest-to-pin, darts,
 * battleship and block-blast modes. Each test feeds attempts in turn and checks the points,
 * outcome and turn position that every Record call gives back. Finished games are checked for
 * their ranking and for throwing InvalidOperationException on one more attempt.
 */
using System.Collections.Generic;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Core.Tests
{
    public sealed class GamesTests
    {
        [Fact]
        public void PuttingLadderScoresHoledBallsByStrokes()
        {
            IReadOnlyList<DrillStation> stations = DrillPlan.Build(DrillKind.PuttingLadder, 2);
            var game = new DrillGame(DrillKind.PuttingLadder, stations, 2, 1);

            // Holed putts score by strokes, 100 for one, 50 for two and 10 for three, while an
            // unholed ball scores 0.
            Assert.Equal(100, game.Record(new DrillAttempt { Strokes = 1, Holed = true }).Points);
            Assert.Equal(50, game.Record(new DrillAttempt { Strokes = 2, Holed = true }).Points);
            // Two recorded attempts have moved play on to station index 1.
            Assert.Equal(1, game.CurrentStation);
            Assert.Equal(0, game.Record(new DrillAttempt { Strokes = 3, RestMeters = 1 }).Points);
            Assert.Equal(10, game.Record(new DrillAttempt { Strokes = 3, Holed = true, RestMeters = 2 }).Points);

            Assert.True(game.IsOver);
            // Ranking returns player indexes, best first.
            Assert.Equal(new[] { 0, 1 }, game.Ranking());
            Assert.Throws<System.InvalidOperationException>(() => game.Record(new DrillAttempt()));
            // Blank CSV fields are still written quoted, so an empty one appears as two quote
            // marks.
            Assert.Contains("\"\"", game.ToCsv());
        }

        [Fact]
        public void WedgeMatrixScoresEachCellByItsSpreadAndSavesItsCarries()
        {
            var stations = new List<DrillStation> { new DrillStation(0, 1, 80, "PW", SwingLength.Full), new DrillStation(1, 1, 80, "PW", SwingLength.Half) };
            var game = new DrillGame(DrillKind.WedgeMatrix, stations, 1, 2);
            game.Record(new DrillAttempt { CarryMeters = 100 });
            DrillAttempt second = game.Record(new DrillAttempt { CarryMeters = 102 });
            // A cell is scored by the spread of its carries, so the 102 after 100 rescored the
            // first attempt as well: both now show 96.
            Assert.Equal(96, second.Points);
            Assert.Equal(96, game.Attempts[0].Points);

            game.Record(new DrillAttempt { CarryMeters = 70 });
            game.Record(new DrillAttempt { CarryMeters = 72 });
            var carries = new Dictionary<string, double>();
            // Save writes each cell's mean carry. The full swing goes under the bare code PW as
            // (100 + 102) / 2 = 101, and the half swing goes under its half-swing key as (70 + 72)
            // / 2 = 71.
            Assert.Equal(2, WedgeChart.Save(game, 0, carries));
            Assert.Equal(71, carries[ClubSet.CarryKey("PW", SwingLength.Half)]);
            Assert.Equal(101, carries["PW"]);
            Assert.False(WedgeChart.IsFlagged(game, 0, stations[1], carries));
            Assert.True(WedgeChart.LooksLikeAFullSwing(SwingLength.Half, 90, 100));
            // On the fairway the given 105 earns 52; in the rough the given 200 earns nothing.
            Assert.Equal(52, DrillScoring.FairwayFinderPoints(DrillLie.Fairway, 0, 105));
            Assert.Equal(0, DrillScoring.FairwayFinderPoints(DrillLie.Rough, 0, 200));
        }

        [Fact]
        public void ClosestToPinTakesTurnsAndRanksTheBestMiss()
        {
            var game = new SkillsGame(SkillsGameKind.ClosestToPin, 2, new[] { 100.0 }, 2);
            // Points shrink as the miss grows: a 1 miss gives 100, 10.5 gives 50, and
            // SkillsScoring gives 0 for 20 against a 100 target.
            Assert.Equal(100, game.Record(1).Points);
            Assert.Equal(1, game.CurrentPlayer);
            Assert.Equal(50, game.Record(10.5).Points);
            game.Record(30);
            game.Record(0.5);

            Assert.True(game.IsOver);
            // Turns alternate, so player 0 missed by 1 and 30 and player 1 by 10.5 and 0.5; player
            // 1's best miss is nearer and ranks first.
            Assert.Equal(new[] { 1, 0 }, game.Ranking());
            Assert.Equal(0, SkillsScoring.Points(100, 20));
            Assert.Throws<System.InvalidOperationException>(() => game.Record(1));
        }

        [Fact]
        public void DartsCountsDownAndBustsOffADouble()
        {
            var game = new SkillsGame(SkillsGameKind.Darts, 1, new[] { 10.0 }, 30, new[] { 1.0 });
            SkillsAttempt bull = game.RecordOffset(0, 0, 0, "test", "PW");
            // The bull scores 50 and leaves 251, so the count started from 301.
            Assert.Equal((50, DartsRules.Bull, 251), (bull.Points, bull.Outcome, game.Darts.Left(0)));
            // An offset of 0.55 lands in the treble 20, and 2 is off the board.
            Assert.Equal("T20", game.RecordOffset(0.55, 0, 0, "test", "PW").Outcome);
            Assert.Equal(DartsRules.Miss, game.RecordOffset(2, 0, 0, "test", "PW").Outcome);

            Assert.Equal(new DartHit(1, 1, 0).Points, Dartboard.Score(0.3, 0.06, 1).Points);
            // Double 20 from 40 finishes and is taken. Single 20 from 20 reaches zero off a
            // non-double, and single 2 from 3 leaves 1; the rules take neither.
            Assert.True(DartsRules.Takes(40, new DartHit(20, 2, 0)));
            Assert.False(DartsRules.Takes(20, new DartHit(20, 1, 0)));
            Assert.False(DartsRules.Takes(3, new DartHit(2, 1, 0)));
            // Checkout names a single-dart finish when there is one; 41 has none.
            Assert.Equal("D20", DartsRules.Checkout(40));
            Assert.Null(DartsRules.Checkout(41));
        }

        [Fact]
        public void BattleshipPlacesFleetsAndCallsShots()
        {
            var game = new SkillsGame(SkillsGameKind.Battleship, 2, new[] { 100.0 }, 1);
            BattleshipBoard board = game.Battleship;
            // CanPlace reports a refusal through its out string, compared here with the board's
            // reason constants.
            Assert.False(board.CanPlace(0, 4, true, 3, out string why));
            Assert.Equal(BattleshipBoard.WhyOffTheGrid, why);
            Assert.True(board.Place(0, 0, true));
            Assert.False(board.CanPlace(0, 1, false, 2, out why));
            Assert.Equal(BattleshipBoard.WhyOverlaps, why);
            Assert.True(board.Place(0, 10, true) && board.Place(0, 20, true));
            Assert.True(board.Place(1, 0, false) && board.Place(1, 1, false) && board.Place(1, 2, false));
            // After three placements for each of the two players, AllPlaced holds.
            Assert.True(board.AllPlaced);

            // Center gives the along and across position of a cell for a 100 target. Subtracting
            // 100 turns the along position into the offset from the target that RecordOffset
            // takes.
            BattleshipGrid.Center(100, 1, out double along, out double across);
            SkillsAttempt hit = game.RecordOffset(along - 100, across, 0, "test", "PW");
            Assert.Equal((1, BattleshipBoard.Hit, "B1"), (hit.Points, hit.Outcome, BattleshipGrid.Name(hit.Cell)));
            // A shot 100 short lands off the grid.
            Assert.Equal(BattleshipBoard.Off, game.RecordOffset(-100, 0, 0, "test", "PW").Outcome);
            BattleshipGrid.Center(100, 6, out along, out across);
            Assert.Equal(BattleshipBoard.Sunk, game.RecordOffset(along - 100, across, 0, "test", "PW").Outcome);
            Assert.Equal(BattleshipCellView.Sunk, board.View(0, 1));
            Assert.Equal(BattleshipCellView.Unknown, board.View(1, 1));

            // A one-player board places the computer's fleet by itself. ComputerCall returns a
            // cell in range whose fleet view is no longer Unknown.
            var solo = new BattleshipBoard(1, 7, 100);
            Assert.True(solo.IsPlaced(BattleshipBoard.ComputerFleet));
            int called = solo.ComputerCall(out string outcome);
            Assert.InRange(called, 0, BattleshipGrid.Cells - 1);
            Assert.NotEqual(BattleshipCellView.Unknown, solo.FleetView(called));
        }

        [Fact]
        public void BlockBlastKnocksPiecesDownAndScoresThem()
        {
            var game = new SkillsGame(SkillsGameKind.BlockBlast, 1, new[] { 100.0 }, 1, blastSkills: new[] { BlastSkill.Expert });
            BlockBlastRules blast = game.Blast;
            int standing = blast.Left(0);
            int target = -1;
            // Scans piece ids in order and keeps the first whose material is Target; target stays
            // -1 if none is found.
            for (int id = 0; id < blast.PieceCount && target < 0; id++)
                if (blast.Layout.Pieces[id].Material == BlastMaterial.Target) target = id;
            BlastImpact preview = blast.Preview(0, target);
            Vec3 center = blast.PieceCenter(target);
            // Casts a segment from 60 units before the center on z to the center itself. The hit
            // fraction must lie strictly inside the segment, and the surface normal must have unit
            // length.
            int first = blast.FirstHit(0, center + new Vec3(0, 0, -60), center, out double fraction, out Vec3 normal);
            Assert.True(first >= 0 && fraction > 0 && fraction < 1);
            Assert.Equal(1.0, normal.Magnitude, 9);

            // The recorded shot must score exactly what Preview predicted and knock down exactly
            // the pieces Preview listed.
            SkillsAttempt shot = game.RecordBlast(target, "test", "DR");

            Assert.Equal(preview.Points, shot.Points);
            Assert.True(shot.Points > 0);
            Assert.False(blast.Standing(0, target));
            Assert.Equal(standing - preview.Destroyed.Length, blast.Left(0));
            // The blast is thrown from 150 yards, held in meters.
            Assert.Equal(UnitConversion.YardsToMeters(150), blast.Distance(0), 9);
            // A target id of -1 records a miss.
            Assert.Equal("MISS", game.RecordBlast(-1, "test", "DR").Outcome);
            Assert.Throws<System.InvalidOperationException>(() => game.Record(1));

        }
    }
}
