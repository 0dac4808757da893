using System;
using System.IO;
using System.Linq;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Game;
using LannoRex.GameHost;
using Xunit;

// The skills games, range games, drills and the short game: the licence gate from the host, then each game from
// behind it, started as its menu starts it and played with launch-monitor shots.
[Collection("Game host")]
public class SkillsTests : IDisposable
{
    // The unlock is a test's own and ends with it.
    public void Dispose() => GameLicense.UnlockForTests = null;

    static Host StartHost(out string data)
    {
        data = Path.Combine(Path.GetTempPath(), "skills-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        var host = new Host();
        host.Start(data);
        return host;
    }

    // The range as its scene holds it: flags straight down the range from the tee, the nearest 48 m out.
    static SkillsChallenge OnTheRange(Host host)
    {
        Assert.Null(host.Do("click menu-range"));
        return UnityEngine.Object.FindFirstObjectByType<SkillsChallenge>();
    }

    // The course scene is built partly off the player loop, so its loading is waited for in real time too.
    static void CourseLoaded(Host host)
    {
        for (int i = 0; i < 300 && (ScreenCurtain.LoadsBegun == 0 || ScreenCurtain.IsClosed); i++)
        {
            host.Run(TimeSpan.FromSeconds(0.5));
            System.Threading.Thread.Sleep(50);
        }
        host.Run(TimeSpan.FromSeconds(3));
    }

    // A launch monitor's shot as Open Connect carries it, handed to the app as the Open Connect link hands it.
    static void Shot(Host host, double speedMph, double launchDeg, double spinRpm, double directionDeg = 0, double axisDeg = 0, string club = null)
    {
        string json = FormattableString.Invariant($"{{\"DeviceID\":\"Test\",\"Units\":\"Yards\",\"ShotNumber\":1,\"APIversion\":\"1\",\"BallData\":{{\"Speed\":{speedMph},\"SpinAxis\":{axisDeg},\"TotalSpin\":{spinRpm},\"HLA\":{directionDeg},\"VLA\":{launchDeg}}},{(club != null ? "\"ClubData\":{" + club + "}," : "")}\"ShotDataOptions\":{{\"ContainsBallData\":true,\"ContainsClubData\":{(club != null ? "true" : "false")}}}}}");
        UnityEngine.Object.FindFirstObjectByType<LannoRexApp>().SubmitShot(OpenConnectParser.Parse(json).Shot);
        host.Run(TimeSpan.FromSeconds(12));
    }

    [Fact]
    public void WithNoLicenceEachGameStopsAtTheGateAndTheAccountScreenSaysWhy()
    {
        Host host = StartHost(out _);
        string why = GameLicense.Check(GameFeature.SkillsGames);
        Assert.NotNull(why);
        Assert.Null(host.Do("click menu-skills"));
        Assert.Contains("Sign in to continue to the skills games.", host.Screen());
        Assert.Contains(why, host.Screen());
        Assert.Null(host.Do("click account-back"));
        Assert.Null(host.Do("click menu-shortgame"));
        Assert.Contains("Sign in to continue to the short game.", host.Screen());
        Assert.Null(host.Do("click account-back"));

        // Started as the menus start them, the games refuse too.
        SkillsChallenge skills = OnTheRange(host);
        skills.StartGame(SkillsGameKind.ClosestToPin, 0, 3);
        Assert.Null(skills.Game);
        CourseDrill.Clear();
        ShortGameSession.Clear();
        RoundStarter.StartDrill(new DrillSetup { Kind = DrillKind.UpAndDown, BallsPerStation = 3, Players = 1 }, "Course");
        Assert.Null(CourseDrill.Selected);
        RoundStarter.StartShortGame(new ShortGameSetup(), null, "Course");
        Assert.Null(ShortGameSession.Selected);
    }

    [Fact]
    public void TheTargetChallengeStartsFromTheMenusOnTheRangesOwnFlags()
    {
        Host host = StartHost(out _);
        GameLicense.UnlockForTests = true;
        foreach (string command in new[] { "key space", "click PRACTICE", "click SKILLS GAMES", "click TARGET CHALLENGE" })
            Assert.Null(host.Do(command));
        Assert.Contains("[53 YD]\n[100 YD]\n[150 YD] .type-button--selected\n[200 YD]\n[250 YD]", host.Screen().Replace("\r", ""));
        Assert.Null(host.Do("click skills-start"));
        Assert.Contains("TARGET CHALLENGE\n3 FLAGS, 53 YD TO 150 YD", host.Screen().Replace("\r", ""));
    }

    [Fact]
    public void ClosestToThePinScoresEachShotByItsMissAndKeepsTheBest()
    {
        Host host = StartHost(out string data);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;
        skills.StartGame(SkillsGameKind.ClosestToPin, 0, 3);
        Assert.Equal("CLOSEST TO THE PIN", skills.Game.Title);
        Shot(host, 45, 30, 6000);
        Shot(host, 55, 30, 6000);
        Shot(host, 65, 30, 6000);

        SkillsGame game = skills.Game;
        Assert.True(game.IsOver);
        Assert.Equal(3, game.Attempts.Count);
        foreach (SkillsAttempt attempt in game.Attempts)
            Assert.Equal(SkillsScoring.Points(skills.Range.DistanceTo(0), attempt.MissMeters), attempt.Points);
        Assert.True(game.Attempts[0].MissMeters < game.Attempts[2].MissMeters);
        Assert.Same(game.Attempts[0], game.Best(0));
        Assert.Contains("NEW BEST!", host.Screen());

        // The nearest ball is the best on file, for these balls at this flag.
        SkillsBest best = Assert.Single(SkillsBests.Load(Path.Combine(data, SkillsBestsStore.FileName)).bests);
        Assert.Equal("ClosestToPin", best.game);
        Assert.Equal(game.Attempts[0].MissMeters, best.score, 3);
    }

    [Fact]
    public void AStingerUnderTheCeilingScoresAndAShotOverItScoresNothing()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;
        skills.StartGame(SkillsGameKind.Stingers, 0, 2);
        Assert.Contains("CEILING 20 FT", host.Screen());
        Shot(host, 56, 20, 15000);
        Shot(host, 50, 30, 6000);
        Assert.Contains("1/2 stingers", host.Screen());
        SkillsAttempt under = skills.Game.Attempts[0], over = skills.Game.Attempts[1];
        double flag = skills.Range.DistanceTo(0);
        Assert.Equal(SkillsScoring.Points(flag, under.MissMeters), under.Points);
        Assert.True(under.Points > 0 && over.Points == 0 && SkillsScoring.Points(flag, over.MissMeters) > 0);
    }

    [Fact]
    public void BattleshipShowsItsChartToPlaceTheFleetThenCallsAMissAHitAndASunkShip()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        // The placement chart's rows and columns are not on the range screen until the fleet is placed.
        Assert.DoesNotContain("\n1\nA\nB\nC\nD\nE\n", host.Screen());
        GameLicense.UnlockForTests = true;
        skills.StartGame(SkillsGameKind.Battleship, 2, 10);
        double flag = skills.Range.DistanceTo(2);
        BattleshipBoard board = skills.Game.Battleship;
        Assert.True(skills.IsPlacingShips);
        Assert.Null(host.Do("wait 1"));
        Assert.Contains("PLACE YOUR SHIPS\nSHIP 1 OF 3", host.Screen());

        // The player's fleet: a ship may not overlap another or leave the grid.
        Assert.True(board.Place(0, 0, true));
        Assert.False(board.CanPlace(0, 1, false, 2, out string why));
        Assert.Equal(BattleshipBoard.WhyOverlaps, why);
        Assert.False(board.CanPlace(0, 4, true, 2, out why));
        Assert.Equal(BattleshipBoard.WhyOffTheGrid, why);
        skills.FinishPlacingShips();
        Assert.False(skills.IsPlacingShips);
        Assert.True(board.AllPlaced);

        // A ball is read into the square it lands in.
        Shot(host, 90, 20, 6000);
        SkillsAttempt ball = skills.Game.Attempts[0];
        Assert.Equal(BattleshipGrid.Cell(flag, flag + ball.LongErrorMeters.Value, ball.RightErrorMeters.Value), ball.Cell);

        // Balls on the squares of the computer's two-square ship: a hit, then sunk; one on open water misses.
        string Call(int cell)
        {
            BattleshipGrid.Center(flag, cell, out double along, out double across);
            return skills.Game.RecordOffset(along - flag, across, 0, "OpenConnect:Test", "I7").Outcome;
        }
        BattleshipShip ship = board.Ships.First(s => s.Fleet == BattleshipBoard.ComputerFleet && s.Length == 2 && !s.Cells.Any(c => board.View(0, c) != BattleshipCellView.Unknown));
        int water = Enumerable.Range(0, BattleshipGrid.Cells).First(c => !board.HasShip(BattleshipBoard.ComputerFleet, c) && board.View(0, c) == BattleshipCellView.Unknown);
        Assert.Equal(BattleshipBoard.Miss, Call(water));
        Assert.Equal(BattleshipBoard.Hit, Call(ship.Cells[0]));
        Assert.Equal(BattleshipBoard.Sunk, Call(ship.Cells[1]));
        Assert.True(ship.IsSunk);
        Assert.Equal(BattleshipCellView.Sunk, board.View(0, ship.Cells[0]));
    }

    [Fact]
    public void DartsAndInflatablesScoreABallOnTheirOwnBoards()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;

        // Darts: 301 down, a ball scored where it lands on the board, a bullseye worth 50.
        skills.StartGame(SkillsGameKind.Darts, 0, 3);
        Shot(host, 50, 30, 6000);
        SkillsAttempt dart = skills.Game.Attempts[0];
        Assert.Equal(DartsRules.Start - dart.Points, skills.Game.Darts.Left(0));
        Assert.Equal(DartsRules.Bull, skills.Game.RecordOffset(0, 0, 0, "OpenConnect:Test", "I7").Outcome);
        Assert.Equal(DartsRules.Start - dart.Points - 50, skills.Game.Darts.Left(0));

        // Inflatable targets: points by how near the ball lands to the target's middle.
        skills.StartGame(SkillsGameKind.InflatableTargets, 0, 3);
        Shot(host, 50, 30, 6000);
        SkillsAttempt balloon = skills.Game.Attempts[0];
        Assert.Equal(InflatableScoring.Points(InflatableScoring.Radius(9), balloon.MissMeters), balloon.Points);
    }

    [Fact]
    public void ALongDriveDrillScoresEachStationAndShowsItsResults()
    {
        Host host = StartHost(out string data);
        Assert.Null(host.Do("click menu-range"));
        GameLicense.UnlockForTests = true;
        RoundStarter.StartDrill(new DrillSetup { Kind = DrillKind.LongDrive, BallsPerStation = 1, Players = 1 }, "Course");
        CourseLoaded(host);
        CourseDrillRunner drill = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>().Drill;
        Assert.Contains("LONG DRIVE", host.Screen());
        int total = 0;
        for (int station = 0; station < 6; station++)
        {
            if (drill.WaitingForNext) drill.Next();
            Shot(host, 140, 12, 2800);
            host.Run(TimeSpan.FromSeconds(6));
            Assert.True(drill.LastAttempt.Points > 0);
            total += drill.LastAttempt.Points;
        }

        Assert.True(drill.IsOver);
        Assert.Equal(total, drill.Game.TotalPoints(0));
        Assert.Contains("6/6 fairways", host.Screen());
        Assert.Contains("NEW BEST!", host.Screen());
        SkillsBest best = Assert.Single(SkillsBests.Load(Path.Combine(data, SkillsBestsStore.FileName)).bests);
        Assert.Equal("LongDrive", best.game);
        Assert.Equal(total, best.score);
    }

    [Fact]
    public void AShortGameOnThePuttingGreenKeepsEachBallInItsRecord()
    {
        Host host = StartHost(out string data);
        Assert.Null(host.Do("click menu-range"));
        GameLicense.UnlockForTests = true;
        var setup = new ShortGameSetup { Kind = ShortGameKind.Putting };
        RoundStarter.StartShortGame(setup, null, "Course");
        Assert.True(ShortGameSession.OnPracticeGround);
        CourseLoaded(host);
        ShortGameRunner game = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>().ShortGame;
        Assert.Contains("PUTTING   ·   BALL 1", host.Screen());

        Shot(host, 4, 0, 0);
        host.Run(TimeSpan.FromSeconds(6));
        Assert.Contains("PUTTING   ·   BALL 2", host.Screen());
        ShortGameBall ball = Assert.Single(ShortGameRecord.Load(Path.Combine(data, ShortGameStore.FileName)).balls);
        Assert.Equal(ShortGameKind.Putting, ball.kind);
        Assert.Equal(game.Session, ball.session);
        Assert.False(ball.mock);
        Assert.InRange(ball.from, setup.MinMeters, setup.MaxMeters);
        Assert.True(ball.holed || ball.rest > 0);
    }

    [Fact]
    public void APuttOnAGreenTooGentleForTheSlopeAskedLeansTheWayAsked()
    {
        // A green falling 0.5 % towards +x: no putt on it reads as downhill or as breaking.
        var ground = new ShortGameSpots.Ground { Surface = (x, z) => LannoRex.Physics.SurfaceType.Green, Height = (x, z) => -0.005 * x };
        Assert.True(ShortGameSpots.Putt(ShortGameSlope.Downhill, 3, UnityEngine.Vector2.zero, ground, new Random(1), out ShortGameSpots.Spot spot));
        Assert.False(spot.Matched);
        Assert.True(spot.Grade < -0.004);
        Assert.True(ShortGameSpots.Putt(ShortGameSlope.RightToLeft, 3, UnityEngine.Vector2.zero, ground, new Random(1), out spot));
        Assert.True(spot.SideFall < -0.004);
    }

    [Fact]
    public void BlockBlastBreaksThePieceTheBallStrikesAndSkeeBallScoresTheRingItStopsIn()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;

        // Block blast: the ball strikes the board's field and the struck piece is scored by the core's rules.
        skills.StartGame(SkillsGameKind.BlockBlast, 0, 3);
        Shot(host, 90, 20, 6000);
        SkillsAttempt blast = skills.Game.Attempts[0];
        Assert.True(blast.BlastHit >= 0);
        Assert.NotEqual("MISS", blast.Outcome);
        Assert.Contains(blast.Points.ToString("N0") + " POINTS", host.Screen());

        // Skee-ball, typed as a manual shot: rolled up the lane, it rests in a ring and scores it.
        skills.StartGame(SkillsGameKind.SkeeBall, 0, 3);
        Assert.Null(host.Do("key m"));
        Assert.Null(host.Do("type speed-field 20"));
        Assert.Null(host.Do("click manual-hit"));
        host.Run(TimeSpan.FromSeconds(12));
        SkillsAttempt skee = Assert.Single(skills.Game.Attempts);
        Assert.Equal(RingBoard.SkeeBall.Points(skills.Range.TargetGreens[0].radius, skee.MissMeters), skee.Points);
        Assert.True(skee.Points > 0);
    }

    [Fact]
    public void GatesAndWindowsScoreABallThroughAndNothingForOneOutside()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;
        double near = skills.Range.DistanceTo(0), far = skills.Range.DistanceTo(1);

        // The gate stands 13.7 m out, 4 m wide: straight through, then pushed wide of its right post.
        skills.StartGame(SkillsGameKind.Gates, 0, 3);
        Shot(host, 45, 30, 6000);
        Shot(host, 45, 30, 6000, 9);
        Assert.Contains("1/2 through the gate", skills.Game.Feedback(0, DistanceUnit.Yards));
        SkillsAttempt through = skills.Game.Attempts[0], wide = skills.Game.Attempts[1];
        Assert.Equal(GatesPlan.Points(GateOutcome.Through, near, through.MissMeters), through.Points);
        Assert.True(through.Points > 0 && wide.Points == 0 && SkillsScoring.Points(near, wide.MissMeters) > 0);

        // The low window, 27 m out: a low ball through it, then one pushed wide of its rim.
        skills.StartGame(SkillsGameKind.Windows, 1, 3);
        Shot(host, 70, 12, 9000);
        Shot(host, 70, 12, 9000, 4);
        host.Run(TimeSpan.FromSeconds(8)); // a low ball runs out a long way before it is scored
        Assert.Contains("1/2 through the window", skills.Game.Feedback(0, DistanceUnit.Yards));
        through = skills.Game.Attempts[0]; wide = skills.Game.Attempts[1];
        Assert.Equal(WindowsPlan.Points(WindowOutcome.Through, far, through.MissMeters), through.Points);
        Assert.True(through.Points > 0 && wide.Points == 0 && SkillsScoring.Points(far, wide.MissMeters) > 0);
    }

    [Fact]
    public void TheShotShaperRetriesABallOutsideTheShapeGuideAndMatchesOneInsideIt()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;
        skills.StartGame(SkillsGameKind.ShotShaper, 1, 3);
        ShotShapeRules shape = skills.Game.Shape;
        const string club = "\"Speed\":90,\"Path\":4,\"FaceToTarget\":2";

        // A draw started left of the line finishes outside the guide's edges: scored, not matched, the stage kept.
        Shot(host, 100, 14, 5000, -2, -10, club);
        ShapeEvaluation outside = shape.Last(0);
        Assert.True(Math.Abs(outside.FinishAngle) > outside.LineTolerance);
        Assert.Equal("retry", skills.Game.Attempts[0].Outcome);
        Assert.Equal(outside.Points, skills.Game.Attempts[0].Points);
        Assert.Contains(outside.Points + " POINTS · TRY AGAIN", host.Screen());
        Assert.Equal(0, shape.Completed(0));

        // The same draw started right of it curves back inside: matched, and the next shape is a fade.
        Shot(host, 100, 14, 5000, 2, -10, club);
        host.Run(TimeSpan.FromSeconds(8)); // it runs out over the green 137 m out before it is scored
        ShapeEvaluation inside = shape.Last(0);
        Assert.True(inside.Matched && Math.Abs(inside.FinishAngle) <= inside.LineTolerance);
        Assert.Equal("matched", skills.Game.Attempts[1].Outcome);
        Assert.Equal(1, shape.Completed(0));
        Assert.Equal("FADE · LEVEL 1", ShotShapeRules.Name(shape.Completed(0)));
    }

    [Fact]
    public void TheChallengeScoresWhereTheBallRestsAndTheCarryGamesWhereItLands()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;

        // The target challenge plays every flag out to the chosen one, nearest first, scored where the ball rests.
        skills.StartGame(SkillsGameKind.TargetChallenge, 1, 1);
        Assert.Equal(0, skills.CurrentRangeTarget);
        Shot(host, 45, 30, 6000);
        SkillsAttempt rest = skills.Game.Attempts[0];
        Assert.Equal(SkillsScoring.Points(skills.Range.DistanceTo(0), rest.MissMeters), rest.Points);
        Assert.True(rest.MissMeters < 3 && rest.Points > 80);
        Assert.Equal(1, skills.CurrentRangeTarget);

        // The carry ladder and random carry score the same ball where it first landed, short of the flag it played.
        foreach (SkillsGameKind kind in new[] { SkillsGameKind.CarryLadder, SkillsGameKind.RandomCarry })
        {
            skills.StartGame(kind, 1, 1);
            int flag = skills.Game.CurrentTargetIndex;
            Shot(host, 45, 30, 6000);
            SkillsAttempt carry = skills.Game.Attempts[0];
            Assert.Equal(flag, carry.TargetIndex);
            Assert.True(carry.LongErrorMeters < -rest.MissMeters - 5);
            Assert.Equal(SkillsScoring.Points(skills.Game.TargetDistanceMeters(flag), carry.MissMeters), carry.Points);
        }
    }

    [Fact]
    public void TheLadderAndTheClockMeasureEachBallAgainstTheFlagTheyAreOn()
    {
        Host host = StartHost(out _);
        SkillsChallenge skills = OnTheRange(host);
        GameLicense.UnlockForTests = true;

        // The ladder: a ball close to the first rung climbs to the second; the same ball is then far from it and falls back.
        skills.StartGame(SkillsGameKind.Ladder, 1, 1);
        Shot(host, 45, 30, 6000);
        Shot(host, 45, 30, 6000);
        SkillsAttempt up = skills.Game.Attempts[0], back = skills.Game.Attempts[1];
        Assert.Equal((0, LadderRules.Up, 1), (up.TargetIndex, up.Outcome, back.TargetIndex));
        Assert.Equal(LadderRules.Back, back.Outcome);
        Assert.InRange(back.MissMeters, 40, 50);
        Assert.Equal(2, skills.Game.Ladder.Peak(0));
        Assert.Equal(1, skills.Game.Ladder.Rung(0));

        // Around the clock: a ball on the first green moves the player on to the next flag; missing it stays there.
        skills.StartGame(SkillsGameKind.CashGame, 1, 1);
        Shot(host, 45, 30, 6000);
        Shot(host, 45, 30, 6000);
        SkillsAttempt on = skills.Game.Attempts[0], off = skills.Game.Attempts[1];
        Assert.Equal((0, ClockRules.On, 1, ClockRules.Off), (on.TargetIndex, on.Outcome, off.TargetIndex, off.Outcome));
        Assert.Equal(1, skills.Game.Clock.FlagsDone(0));
        Assert.Equal(1, skills.CurrentRangeTarget);
    }
}
