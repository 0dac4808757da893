/*
 * Drives the whole game on a Host through course play: starting rounds from the menus or
 * RoundStarter, playing holes with typed shots, and checking what the scorecard, the screen text
 * and the hole record. Each test starts a host in a fresh folder whose settings are written before
 * Start. Behind also opens the licence gate, and Exact takes the randomness and penalties out of
 * flight. Aim and Into search for shots by flying candidate requests through a BallSimulator on
 * the live hole, then fire the one found. RunUntil, Hit and EveryoneIn advance game time until a
 * state is reached, bounded by both game and wall seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LannoRex.Cloud;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Game;
using LannoRex.GameHost;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;

/// <summary>
/// The collection keeps these tests from running side by side, since they all look up objects in
/// one shared scene with FindFirstObjectByType.
/// </summary>
[Collection("Game host")]
public class CourseTests
{
    readonly ITestOutputHelper _out;
    public CourseTests(ITestOutputHelper output) { _out = output; }

    // The game on the host in a folder of its own, its Open Connect port closed so that no other run's shots reach it.
    static Host Started(Action<LannoRexSettings> set = null, string folder = null)
    {
        // Only a missing folder gets a fresh GUID name; a given one is reused, which is how a
        // second host continues a saved round.
        folder ??= Path.Combine(Path.GetTempPath(), "course-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "settings.json");
        // Settings are written only when none exist, so a restarted host keeps what the first one
        // saved, and the set callback is ignored.
        if (!File.Exists(path))
        {
            var settings = new LannoRexSettings { openConnectEnabled = false };
            set?.Invoke(settings);
            SettingsStore.Save(path, settings);
        }
        var host = new Host();
        host.Start(folder);
        return host;
    }

    /// <summary>
    /// First object of that type in the loaded scene, or null when there is none.
    /// </summary>
    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    // The typed shot whose flight over this hole, flown as the game flies it, ends in the cup or nearest it.
    static ManualShotRequest Aim(LannoRexApp app, HoleController hole)
    {
        // The cup's direction from the ball is turned into degrees off the aim heading, using
        // Atan2 of X over Z, so 0 means straight along the aim.
        ShotSetup setup = hole.GetShotSetup();
        Vec3 to = (hole.CupPosition - setup.StartPosition).Horizontal;
        double toCup = UnitConversion.RadToDeg(Math.Atan2(to.X, to.Z) - setup.AimHeadingRad);
        bool putt = hole.Lie == SurfaceType.Green;
        // A separate simulator over the app's surfaces, flying each candidate over this hole's
        // ground, obstacles and cup without firing it.
        var simulator = new BallSimulator(null, app.Surfaces);
        ManualShotRequest best = default;
        double nearest = double.MaxValue;
        // Rejects a shot PrepareShot refuses, one that rests in water and one that rests out of
        // bounds. A shot caught by the cup scores -1, so it beats any distance; on equal misses
        // the earlier request stays.
        void Try(double speed, double direction)
        {
            var request = new ManualShotRequest { Type = putt ? ManualShotType.Putt : ManualShotType.Pitch, SpeedMps = speed,
                DirectionDeg = direction, LaunchAngleDeg = putt ? null : 16, SpinRpm = putt ? null : 4000 };
            Shot shot = hole.PrepareShot(ManualShotSource.BuildShot(request));
            if (shot == null) return;
            ShotResult result = simulator.Simulate(shot, setup, app.Environment, hole.Ground, hole.Obstacles, hole.CupPosition);
            if (result.RestSurface == SurfaceType.Water || !hole.InBounds(result.RestPosition.X, result.RestPosition.Z)) return;
            double miss = result.CupCaptureTime.HasValue ? -1 : (result.RestPosition - hole.CupPosition).HorizontalMagnitude;
            if (miss < nearest) { nearest = miss; best = request; }
        }
        double step = putt ? 0.25 : 2;
        // Coarse pass straight at the cup: putts from 0.25 to 11.75 m/s in quarter steps, and
        // pitches from 2 to 74 m/s in steps of 2.
        for (double speed = step; speed < (putt ? 12 : 76); speed += step) Try(speed, toCup);
        double around = best.SpeedMps;
        // Fine pass around the best coarse speed, in tenths of a step, across seven headings from
        // -1.5 to +1.5 degrees. It stops once a shot holes out. For example, a best pitch of 30
        // m/s is retried from 28 to 32 in steps of 0.2.
        for (double speed = around - step; speed <= around + step && nearest >= 0; speed += step / 10)
            for (double off = -1.5; off <= 1.5 && nearest >= 0; off += 0.5) Try(speed, toCup + off);
        return best;
    }

    // Plays typed shots at the cup until the ball is in; the strokes it took.
    static int HoleOut(Host host, int most = 8)
    {
        var hole = Find<HoleController>();
        // Finds the hole and app again on every shot, and stops at the first of holing out or the
        // most shots allowed, so a hole that is never finished still returns its strokes.
        for (int i = 0; i < most && !hole.IsHoledOut; i++) Hit(host, Aim(Find<LannoRexApp>(), hole));
        return hole.Strokes;
    }

    // One typed shot, played until the ball is at rest.
    static void Hit(Host host, ManualShotRequest request)
    {
        Find<LannoRexApp>().ManualSource.Fire(request);
        // Runs in whole seconds until the ball stops, then one more second so the game can settle
        // the result before the next shot.
        do host.Run(TimeSpan.FromSeconds(1)); while (Find<ShotController>().IsBallMoving);
        host.Run(TimeSpan.FromSeconds(1));
    }

    // A short chip along the aim.
    static readonly ManualShotRequest Nudge = new ManualShotRequest { Type = ManualShotType.Pitch, SpeedMps = 4, LaunchAngleDeg = 16, SpinRpm = 4000 };

    // Lets the game run until the condition holds (a hole is planned on a worker while the frames go on).
    static void RunUntil(Host host, Func<bool> done, int seconds = 90)
    {
        // As long as both the game's clock and the wall's have run that long: a loaded machine runs fewer frames a second.
        var watch = Stopwatch.StartNew();
        // For example, with 10: a host that takes 2 wall seconds per half game second stops after
        // 20 steps, while a fast one keeps stepping until 10 wall seconds have passed.
        for (double played = 0; !done() && (watch.Elapsed.TotalSeconds < seconds || played < seconds); played += 0.5)
            host.Run(TimeSpan.FromSeconds(0.5));
        // Fails the test when the time ran out before the condition held.
        Assert.True(done());
    }

    // The hole of that index is on the ground and in play.
    static Func<bool> InPlay(int hole) => () =>
        Find<CoursePlayer>() is CoursePlayer course && course.HoleIndex == hole && course.Layout != null && !course.WaitingToAdvance && !GameInput.CurtainClosed;

    static Host Behind(Action<LannoRexSettings> set = null, string folder = null)
    {
        Host host = Started(set, folder);
        // Set after Start, so the gate is open for the whole test; the no-licence test uses
        // Started alone.
        GameLicense.UnlockForTests = true;
        return host;
    }

    // Shots fly as typed: no wind, no lie, stance or turf penalties, and no gimmes.
    static void Exact(LannoRexSettings settings)
    {
        settings.wind = WindLevel.Calm;
        settings.liePenalties = false;
        settings.unevenLies = false;
        settings.fatShotPenalty = false;
        // Zero distance turns gimmes off, so each hole must be finished with a shot into the cup.
        settings.gimmeDistanceMeters = 0;
    }

    [Fact]
    public void WithNoLicenceACourseStopsAtTheGateOnTheAccountScreen()
    {
        Host host = Started();
        // A non-null Check is the reason the feature is locked, and that same text must appear on
        // the account screen.
        string why = GameLicense.Check(GameFeature.Courses);
        Assert.NotNull(why);
        foreach (string door in new[] { "menu-course", "menu-showcase" })
        {
            // Do answers null when the command went through, as every test here expects.
            Assert.Null(host.Do("click " + door));
            string screen = host.Screen();
            Assert.Contains(why, screen);
            Assert.Contains("#account-email", screen);
            Assert.Null(host.Do("click account-back"));
        }
        // The one door refuses too: no course scene comes.
        RoundStarter.Start(CoursePlayer.DefaultCourse(), TeeSet.Middle, null, "Course");
        host.Run(TimeSpan.FromSeconds(2));
        Assert.Null(Find<CoursePlayer>());
        Assert.NotNull(Find<DrivingRange>());
    }

    [Fact]
    public void TheCoursePickerAndTeePickerStartARoundWhoseHoleIsBuiltFromItsPlan()
    {
        Host host = Behind();
        host.Do("click menu-course");
        Assert.Contains("CRICKET HOLLOW", host.Screen());
        Assert.Null(host.Do("click CRICKET HOLLOW"));
        Assert.Null(host.Do("click course-library-play"));
        Assert.Contains("STEP 1 OF 2 · TEES AND HOLES", host.Screen());
        Assert.Null(host.Do("click tee-confirm"));
        Assert.Contains("STEP 2 OF 2 · HOW YOU PLAY", host.Screen());
        Assert.Null(host.Do("click tee-confirm"));
        RunUntil(host, InPlay(0));

        var course = Find<CoursePlayer>();
        Assert.Equal("Cricket Hollow", course.Course.name);
        // Index 7 of the built-in list is the course named Cricket Hollow, so the card must hold
        // all of that course's holes.
        Assert.Equal(CourseMenu.BuiltInCourses()[7].holes.Count, course.Card.HoleCount);
        Assert.NotNull(course.HoleTerrain.terrainData);
        var hole = Find<HoleController>();
        Assert.Equal(course.Course.holes[0].par, hole.Par);
        // The flag stands on the plan's pin, and the ball on its tee.
        Assert.True((new Vector2((float)hole.CupPosition.X, (float)hole.CupPosition.Z) - course.Layout.Pin).magnitude < 1f);
        Assert.True(hole.OnTee);
        Assert.Contains("HOLE 1\nPAR " + hole.Par + "   ·   ", host.Screen());
    }

    [Fact]
    public void AHoleIsPlayedWithTypedShotsToTheCupAndTheCardTakesItsStrokes()
    {
        Host host = Behind(Exact);
        RoundStarter.Start(CourseMenu.BuiltInCourses()[7], TeeSet.Middle, null, "Course");
        RunUntil(host, InPlay(0));

        int strokes = HoleOut(host);
        var hole = Find<HoleController>();
        Assert.True(hole.IsHoledOut);
        Assert.Equal(0.0, hole.GimmeFromMeters);
        var course = Find<CoursePlayer>();
        // The card line spells one stroke in the singular and any other count in the plural.
        RunUntil(host, () => host.Screen().Contains("HOLE 1   ·   PAR 3   ·   " + strokes + (strokes == 1 ? " STROKE" : " STROKES")));
        Assert.Equal(strokes, course.Card.StrokesOn(0));

        Assert.Null(host.Do("click scorecard-next"));
        RunUntil(host, InPlay(1));
        Assert.Equal(0, Find<HoleController>().Strokes);
        Assert.Contains("HOLE 2", host.Screen());
    }

    [Fact]
    public void ARoundIsSavedAsItGoesAndContinuedAfterTheHostStartsAgain()
    {
        string folder = Path.Combine(Path.GetTempPath(), "course-" + Guid.NewGuid().ToString("N"));
        Host host = Behind(Exact, folder);
        RoundStarter.Start(CourseMenu.BuiltInCourses()[7], TeeSet.Middle, null, "Course");
        RunUntil(host, InPlay(0));
        int strokes = HoleOut(host);
        // The round file is written while frames run, so the test waits for it before checking its
        // path under the folder.
        RunUntil(host, () => SavedRoundStore.Load(CoursePlayer.RoundFolder) != null);
        Assert.True(File.Exists(Path.Combine(folder, "Round", "round.json")));

        // Same folder, so Started leaves the saved settings as they are and the saved round is
        // found.
        host = Behind(null, folder);  // its settings kept
        Assert.Contains("CONTINUE ROUND", host.Screen());
        Assert.Null(host.Do("click menu-continue"));
        // Continuing resumes at the second hole, since the first was already played.
        RunUntil(host, InPlay(1));
        var course = Find<CoursePlayer>();
        Assert.Equal("Cricket Hollow", course.Course.name);
        Assert.NotNull(course.Continued);
        Assert.Equal(strokes, course.Card.StrokesOn(0));
        Assert.False(course.Card.IsPlayed(1));
    }

    // Cricket Hollow's first hole as a course of its own: a round of one hole.
    static CourseSpec OneHole()
    {
        CourseSpec course = CourseMenu.BuiltInCourses()[7].Clone();
        course.name = "One Hole";
        // With n holes, removing n - 1 from index 1 leaves only the first.
        course.holes.RemoveRange(1, course.holes.Count - 1);
        return course;
    }

    // A round of that one hole behind the gate, the hole in play.
    static Host OnOneHole(Action<LannoRexSettings> set)
    {
        Host host = Behind(set);
        RoundStarter.Start(OneHole(), TeeSet.Middle, null, "Course");
        RunUntil(host, InPlay(0));
        return host;
    }

    // Plays the round's turns: typed shots for the players, the computer's own for it; until everyone is in.
    static void EveryoneIn(Host host, int most = 120)
    {
        var app = Find<LannoRexApp>();
        var hole = Find<HoleController>();
        var shots = Find<ShotController>();
        var turns = Find<PlayerTurns>();
        var watch = Stopwatch.StartNew();
        for (double played = 0; !turns.AllHoledOut && (watch.Elapsed.TotalSeconds < most || played < most); played += 1)
        {
            // Fires only for a human player whose ball is at rest on an unfinished hole while no
            // computer turn runs; a non-null reply from Fire is taken as a shot under way, and the
            // test waits until the ball stops.
            if (!ComputerTurns.ComputerIsPlaying && !turns.IsComputer(turns.ActiveIndex) && !shots.IsBallMoving && !hole.IsHoledOut
                && app.ManualSource.Fire(Aim(app, hole)) != null)
                do host.Run(TimeSpan.FromSeconds(1)); while (shots.IsBallMoving);
            // The extra second advances computer turns and turn changes even when no shot was
            // fired.
            host.Run(TimeSpan.FromSeconds(1));
        }
        Assert.True(turns.AllHoledOut);
    }

    [Fact]
    public void AMatchAgainstAComputerPlayerIsPlayedInTurnsAndDecidedOnTheCard()
    {
        Host host = OnOneHole(s => { Exact(s); s.roundFormat = RoundFormat.MatchPlay; s.players.Add(new PlayerProfile { name = "Robo", computer = true }); });
        Assert.Equal(RoundFormat.MatchPlay, Find<CoursePlayer>().Format);
        EveryoneIn(host);
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);

        Scorecard card = Find<CoursePlayer>().Card;
        int mine = card.StrokesOn(0, 0), its = card.StrokesOn(1, 0);
        Assert.True(mine > 0 && its > 0);
        string screen = host.Screen();
        Assert.Contains("MATCH PLAY", screen);
        // On a tie, no winner line is checked.
        if (mine != its) Assert.Contains((mine < its ? "PLAYER 1" : "ROBO") + " WINS 1 UP", screen);
    }

    [Fact]
    public void AFinishedRoundIsRecordedWithItsStatsAndNoLongerWaitsToBeContinued()
    {
        Host host = OnOneHole(Exact);
        int strokes = HoleOut(host);
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);

        var recorder = Find<RoundRecorder>();
        RoundSubmission round = Assert.Single(recorder.FinishedRounds);
        Assert.Equal("One Hole", round.courseName);
        Assert.Equal(strokes, Assert.Single(round.holes).strokes);
        RoundStats stats = recorder.StatsOf(0);
        Assert.Equal(1, stats.Holes);
        // A hole in one may have no putt; any other score has at least one, and never more than
        // its strokes.
        Assert.InRange(stats.Putts, strokes > 1 ? 1 : 0, strokes);
        Assert.Contains("PUTTS " + stats.Putts, host.Screen());
        Assert.Null(SavedRoundStore.Load(CoursePlayer.RoundFolder));
    }

    // A typed shot at the cup, or turned from it, whose flight ends as asked.
    static ManualShotRequest Into(LannoRexApp app, HoleController hole, Func<ShotResult, bool> ends)
    {
        ShotSetup setup = hole.GetShotSetup();
        Vec3 to = (hole.CupPosition - setup.StartPosition).Horizontal;
        var simulator = new BallSimulator(null, app.Surfaces);
        // Headings turn outward from the cup: 0, 5, -5, 10, -10 and so on up to 60 and -60
        // degrees, each tried at speeds from 5 to 69.5 m/s.
        for (int off = 0; off <= 60; off = off > 0 ? -off : 5 - off)
            for (double speed = 5; speed < 70; speed += 0.5)
            {
                var request = new ManualShotRequest { Type = ManualShotType.Pitch, SpeedMps = speed, LaunchAngleDeg = 16, SpinRpm = 4000,
                    DirectionDeg = UnitConversion.RadToDeg(Math.Atan2(to.X, to.Z) - setup.AimHeadingRad) + off };
                ShotResult result = simulator.Simulate(hole.PrepareShot(ManualShotSource.BuildShot(request)), setup, app.Environment, hole.Ground, hole.Obstacles, hole.CupPosition);
                // The first request whose simulated flight meets the condition is returned.
                if (ends(result)) return request;
            }
        throw new InvalidOperationException("No shot ends so.");
    }

    [Fact]
    public void TheShowcaseHolesWaterOffersADropAndTheDropCostsAStroke()
    {
        Host host = Behind(Exact);
        Assert.Null(host.Do("click menu-showcase"));
        RunUntil(host, InPlay(0));
        var hole = Find<HoleController>();
        Assert.Equal(SignatureHole.Create().name, Find<CoursePlayer>().Course.name);

        Find<LannoRexApp>().ManualSource.Fire(Into(Find<LannoRexApp>(), hole, r => r.RestSurface == SurfaceType.Water));
        // Water leaves relief waiting, with the card offering a drop or a replay.
        RunUntil(host, () => hole.ReliefPending, 20);
        string card = host.Screen();
        Assert.Contains("IN THE WATER", card);
        Assert.Contains("1 PENALTY STROKE", card);
        Assert.Contains("REPLAY", card);
        // Enter takes the drop, so the strokes are the shot plus its one penalty.
        Assert.Null(host.Do("key enter"));
        RunUntil(host, () => !hole.ReliefPending && !hole.DropInProgress, 10);
        Assert.NotNull(hole.LastRelief);
        Assert.Equal(2, hole.Strokes);
        Assert.NotEqual(SurfaceType.Water, hole.Lie);
    }

    [Theory]
    [InlineData(RoundFormat.StrokePlay, RoundScoring.Net, 2)]
    [InlineData(RoundFormat.Skins, RoundScoring.Gross, 2)]
    [InlineData(RoundFormat.Scramble, RoundScoring.Gross, 2)]
    [InlineData(RoundFormat.Shamble, RoundScoring.Gross, 2)]
    [InlineData(RoundFormat.AlternateShot, RoundScoring.Gross, 2)]
    [InlineData(RoundFormat.BestBall, RoundScoring.Gross, 4)]
    public void EachFormatIsPlayedThroughAShortRoundAndScoredItsOwnWay(RoundFormat format, RoundScoring scoring, int players)
    {
        // teamPairing 1 and an 18 handicap on the first player; the extra players are named P2 to
        // P4.
        Host host = OnOneHole(s => { Exact(s); s.roundFormat = format; s.scoring = scoring; s.teamPairing = 1; s.players[0].handicap = 18;
            for (int i = 1; i < players; i++) s.players.Add(new PlayerProfile { name = "P" + (i + 1) }); });
        EveryoneIn(host);
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);

        Scorecard card = Find<CoursePlayer>().Card;
        string screen = host.Screen();
        // Both the format's name and the tally's headline must be on the summary.
        Assert.Contains(RoundFormats.Name(format, scoring, card.TeamPlay, card.Teams?.SideCount ?? 0), screen);
        Assert.Contains(RoundTally.Headline(card, format, Find<PlayerTurns>().NameOf), screen);
        // A team's one ball: the same strokes for both.
        if (!RoundFormats.OwnBall(format)) Assert.Equal(card.StrokesOn(0, 0), card.StrokesOn(1, 0));
        // Net: the handicap's strokes come off the first player's score.
        Assert.Equal(scoring == RoundScoring.Net, card.IsNet);
        // For example, a score of 5 with one stroke received gives a net of 4.
        if (card.IsNet) Assert.True(card.ReceivedOn(0, 0) > 0 && card.NetOn(0, 0) == card.StrokesOn(0, 0) - card.ReceivedOn(0, 0));
        // Team sides: the second pairing puts the first player with the third.
        if (players == 4) Assert.Equal(card.Teams.SideOf(0), card.Teams.SideOf(2));
    }

    [Fact]
    public void AMulliganAndARestartTakeStrokesBackAndTheMaxScorePicksTheBallUp()
    {
        // Par is 3, so double par caps the hole at 6 strokes.
        Host host = OnOneHole(s => { Exact(s); s.maxScore = MaxScoreRule.DoublePar; });
        var hole = Find<HoleController>();
        Hit(host, Nudge);
        Assert.Equal(1, hole.Strokes);
        // U takes back the last shot, leaving no stroke and the ball back on the tee.
        Assert.Null(host.Do("key u"));
        Assert.Equal(0, hole.Strokes);
        Assert.True(hole.OnTee);

        Hit(host, Nudge);
        Hit(host, Nudge);
        // R restarts the hole: both strokes come off once the ball is back on the tee.
        Assert.Null(host.Do("key r"));
        RunUntil(host, () => hole.Strokes == 0 && hole.OnTee, 10);

        // The sixth short chip reaches the cap, so the ball is picked up before it is holed.
        for (int i = 0; i < 6 && !hole.IsHoledOut; i++) Hit(host, Nudge);
        Assert.True(hole.PickedUp);
        Assert.Equal(6, hole.Strokes);
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);
        Scorecard card = Find<CoursePlayer>().Card;
        Assert.True(card.PickedUpOn(0, 0));
        Assert.Equal(6, card.StrokesOn(0));
    }

    [Fact]
    public void AShotThatRunsOntoTheGreenShowsTheGreenOnTheShotDataPanelOnceItRests()
    {
        Host host = OnOneHole(Exact);
        var hole = Find<HoleController>();
        // Landing short of the green and rolling on, without being holed.
        Hit(host, Into(Find<LannoRexApp>(), hole, r => r.CupCaptureTime == null && r.LandingSurface != SurfaceType.Green && r.RestSurface == SurfaceType.Green));
        Assert.Equal("GREEN", Find<ShotDataPanel>().GetComponent<UIDocument>().rootVisualElement.Q<Label>("surface").text);
    }

    [Fact]
    public void AShortPuttIsGivenAsAGimme()
    {
        Host host = OnOneHole(s => { Exact(s); s.gimmeDistanceMeters = 5; });
        var hole = Find<HoleController>();
        // Resting within 4 units, inside the 5 allowed, so the putt is given.
        Hit(host, Into(Find<LannoRexApp>(), hole, r => r.CupCaptureTime == null && (r.RestPosition - hole.CupPosition).HorizontalMagnitude < 4));
        Assert.True(hole.IsHoledOut);
        // The drive plus the given putt.
        Assert.Equal(2, hole.Strokes);
        Assert.InRange(hole.GimmeFromMeters, 0.001, 4);
    }

    [Fact]
    public void AutoPuttingPlaysThePuttsOnTheGreen()
    {
        Host host = OnOneHole(s => { Exact(s); s.players[0].autoPutt = AutoPutt.BySkill; });
        var hole = Find<HoleController>();
        Hit(host, Into(Find<LannoRexApp>(), hole, r => r.CupCaptureTime == null && r.RestSurface == SurfaceType.Green));
        RunUntil(host, () => hole.IsHoledOut, 30);
        Assert.True(hole.AutoPutts > 0);
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);
        // The card records as many auto putts as the hole played.
        Assert.Equal(hole.AutoPutts, Find<CoursePlayer>().Card.AutoPuttsOn(0, 0));
    }

    [Fact]
    public void AnUnplayableBallIsDroppedForAStroke()
    {
        Host host = OnOneHole(Exact);
        var hole = Find<HoleController>();
        Hit(host, Nudge);
        // L declares the ball unplayable, which offers relief in the same way as water.
        Assert.Null(host.Do("key l"));
        RunUntil(host, () => hole.ReliefPending, 5);
        Assert.Null(host.Do("key enter"));
        RunUntil(host, () => !hole.ReliefPending && !hole.DropInProgress, 10);
        Assert.NotNull(hole.LastRelief);
        Assert.Equal(2, hole.Strokes);
    }

    [Fact]
    public void InAMatchAPuttAndThenTheHoleAreConceded()
    {
        Host host = OnOneHole(s => { Exact(s); s.roundFormat = RoundFormat.MatchPlay; s.players.Add(new PlayerProfile { name = "Two" }); });
        var hole = Find<HoleController>();
        var turns = Find<PlayerTurns>();
        for (int i = 0; i < 2; i++)
        {
            Hit(host, Into(Find<LannoRexApp>(), hole, r => r.CupCaptureTime == null && r.RestSurface == SurfaceType.Green));
            // Both players hit onto the green, with time between for the turn to pass.
            host.Run(TimeSpan.FromSeconds(2));
        }
        // The player on turn after both shots are on the green is the one whose putt is conceded.
        int first = turns.ActiveIndex;
        Assert.Null(host.Do("key escape"));
        Assert.Null(host.Do("click menu-concede-putt"));
        host.Run(TimeSpan.FromSeconds(3));
        Assert.Equal(HoleEnding.Given, turns.StateOf(first).Ending);
        // With two players, 1 - first is the other one.
        Assert.Equal(1 - first, turns.ActiveIndex);
        Assert.Null(host.Do("key escape"));
        Assert.Null(host.Do("click menu-concede-hole"));
        // Concede hole is clicked twice before the test waits for the round to end.
        Assert.Null(host.Do("click menu-concede-hole"));
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);
        // The side conceding the hole loses it, so the player whose putt was given wins 1 up.
        Assert.Contains(turns.NameOf(first).ToUpperInvariant() + " WINS 1 UP", host.Screen());
    }

    [Theory]
    [InlineData(SurfaceType.Bunker)]
    [InlineData(SurfaceType.Rough)]
    public void TheLieIsReadWhereTheBallRestsAndCostsTheNextShot(SurfaceType lie)
    {
        Host host = OnOneHole(s => { Exact(s); s.liePenalties = true; });
        var hole = Find<HoleController>();
        Hit(host, Into(Find<LannoRexApp>(), hole, r => r.RestSurface == lie));
        Assert.Equal(lie, hole.Lie);
        // The lie tile: the surface and what it costs the carry.
        Assert.Contains("LIE\n" + LieHudText.Cost(LieHudText.CarryLossPercent(lie, hole.DistanceToPin, true)) + "\n" + HudText.Surface(lie), host.Screen());
        Hit(host, Nudge);
        Assert.Equal(lie, Find<ShotController>().CurrentLie.Lie);
        Assert.True(Find<ShotController>().CurrentLie.SpeedLossPercent > 0);
    }

    [Fact]
    public void ABallOutOfBoundsCostsAStrokeAndIsPlayedAgainFromTheTee()
    {
        Host host = OnOneHole(Exact);
        var hole = Find<HoleController>();
        Hit(host, Into(Find<LannoRexApp>(), hole, r => !hole.InBounds(r.RestPosition.X, r.RestPosition.Z) && r.RestSurface != SurfaceType.Water));
        Assert.Equal(HoleOutcome.OutOfBounds, hole.LastOutcome);
        // The shot plus one penalty stroke, with the ball back on the tee.
        Assert.Equal(2, hole.Strokes);
        Assert.True(hole.OnTee);
    }

    [Fact]
    public void OnAPracticeHoleAShotIsHitAgainWithoutAStrokeAndTheBallIsPlacedFromTheMap()
    {
        Host host = Behind(Exact);
        CourseSpec course = CourseMenu.BuiltInCourses()[7];
        // A practice round of just the first hole, given one tee set for each of up to four
        // players.
        RoundStarter.Start(course, new[] { TeeSet.Middle, TeeSet.Middle, TeeSet.Middle, TeeSet.Middle }, null, "Course", RoundHoles.One(0, course.holes.Count));
        RunUntil(host, InPlay(0));
        var hole = Find<HoleController>();
        Hit(host, Nudge);
        Assert.Equal(1, hole.Strokes);
        // A replays the shot with no stroke counted.
        Assert.Null(host.Do("key a"));
        RunUntil(host, () => hole.Strokes == 0 && hole.OnTee, 5);

        Vec3 tee = hole.BallPosition;
        Assert.Null(host.Do("key p"));
        Assert.True(Find<CoursePractice>().Picking);
        // P picks a spot on the map; six shift+up moves carry the marker more than 20 units from
        // the tee.
        for (int i = 0; i < 6; i++) Assert.Null(host.Do("key shift+upArrow"));
        Assert.Null(host.Do("key enter"));
        RunUntil(host, () => (hole.BallPosition - tee).HorizontalMagnitude > 20, 5);
        Assert.Equal(0, hole.Strokes);
    }

    [Fact]
    public void TheFlyoverPassesOverTheHoleAndTheOverheadMapReadsItAlongTheAim()
    {
        Host host = OnOneHole(Exact);
        var flyover = Find<HoleFlyover>();
        // The flyover first plays on its own; H starts it again once it is over.
        RunUntil(host, () => !flyover.IsPlaying, 20);
        Assert.Null(host.Do("key h"));
        Assert.True(flyover.IsPlaying);
        host.Run(TimeSpan.FromSeconds(flyover.Duration + 1));
        Assert.False(flyover.IsPlaying);

        VisualElement guide = Find<UIDocument>().rootVisualElement.Q("map-guide");
        // Every label of the map guide, joined in order, so any change in its text shows.
        string Lines() => string.Join("\n", guide.Query<Label>().ToList().Select(l => l.text));
        string before = Lines();
        Assert.Contains("GREEN   FRONT", before);
        Hit(host, Nudge);
        // After a shot from a new spot, the guide must read the hole differently.
        Assert.NotEqual(before, Lines());
    }

    [Fact]
    public void TheHighlightReelPlaysTheRoundsShotsWhenItIsOver()
    {
        Host host = OnOneHole(Exact);
        HoleOut(host);
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);
        Assert.Null(host.Do("click round-summary-highlights"));
        Assert.True(HighlightReel.IsPlaying);
        Assert.Contains("HIGHLIGHTS   ·   1 OF ", host.Screen());
        // After the reel, the game is back on the round summary.
        RunUntil(host, () => !HighlightReel.IsPlaying, 60);
        Assert.Contains("ROUND COMPLETE", host.Screen());
    }

    [Fact]
    public void InAShambleADriveGivenAsAGimmeIsTheTeamsAndBothAreInInTwo()
    {
        Host host = OnOneHole(s => { Exact(s); s.gimmeDistanceMeters = 4; s.roundFormat = RoundFormat.Shamble; s.players.Add(new PlayerProfile { name = "Two" }); });
        var hole = Find<HoleController>();
        var turns = Find<PlayerTurns>();
        // A holed shot counts as a miss of 0, so the ranges below exclude it.
        double Miss(ShotResult r) => r.CupCaptureTime.HasValue ? 0 : (r.RestPosition - hole.CupPosition).HorizontalMagnitude;
        Hit(host, Into(Find<LannoRexApp>(), hole, r => Miss(r) > 0 && Miss(r) < 3.5));
        RunUntil(host, () => turns.ActiveIndex == 1, 10);
        // The partner's drive stops out of the gimme's reach; the team plays on from the first, already in.
        Hit(host, Into(Find<LannoRexApp>(), hole, r => Miss(r) > 5 && Miss(r) < 15));
        RunUntil(host, () => host.Screen().Contains("ROUND COMPLETE"), 10);
        Scorecard card = Find<CoursePlayer>().Card;
        // The first drive given as a gimme makes the team in in two, and both players are scored
        // the same.
        Assert.Equal(2, card.StrokesOn(0, 0));
        Assert.Equal(2, card.StrokesOn(1, 0));
    }

    [Fact]
    public void ACardsOrARowsTextPicksItsCourseHoleAndTeeAndAButtonItselfPressesOnce()
    {
        Host host = Behind();
        // Buttons are clicked by their own text; the 137 YD row opens the second hole.
        foreach (string line in new[] { "click menu-course", "click CRICKET HOLLOW", "click course-library-edit", "click 137 YD" })
            Assert.Null(host.Do(line));
        Assert.Contains("HOLE 2\n", host.Screen());
        // The tee card's name picks the tee; the arrow, clicked itself, moves on one hole.
        foreach (string line in new[] { "click course-play", "click TIPS", "click tee-holes-later" })
            Assert.Null(host.Do(line));
        // A dump of the screen lists the selected tee card's class, then its texts.
        Assert.Contains("[] .tee-choice--selected\n  TIPS\n  137 YD", host.Screen());
        Assert.Contains("ONE HOLE\n  HOLE 2 · PAR 3", host.Screen());
    }
}
