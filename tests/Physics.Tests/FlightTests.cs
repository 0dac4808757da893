/*
 * Checks BallSimulator end to end: a full shot or putt is simulated over ground, optionally with
 * obstacles and a cup, and the resulting distances, events and rest position are checked. One
 * simulator and one still environment are shared by every test. Other tests cover the cup on its
 * own, plays-like distances, the simulator's null checks, water and the putt rules.
 */
using System;
using System.Linq;
using LannoRex.Core;
using LannoRex.Physics;
using Xunit;

public class FlightTests
{
    /// <summary>
    /// Altitude 0 and temperature 25; the plays-like test compares other environments with this
    /// one.
    /// </summary>
    static readonly FlightEnvironment Still = FlightEnvironment.FromAltitudeAndTemperature(0, 25);
    static readonly BallSimulator Simulator = new BallSimulator();

    /// <summary>
    /// Full takes launch-monitor units (speed, launch angle, spin) with zero for the other two
    /// inputs; Putt builds the launch directly with no angle or spin and marks it as a putt.
    /// </summary>
    static Shot Full(double mph, double launchDeg, double rpm) => new Shot(BallLaunch.FromLaunchMonitorUnits(mph, launchDeg, 0, rpm, 0), "test");
    static Shot Putt(double mps) => new Shot(new BallLaunch(mps, 0, 0, 0, 0), "test", 0, ShotKind.Putt);

    [Fact]
    public void SevenIronFliesLandsAndRollsToRest()
    {
        ShotResult r = Simulator.Simulate(Full(110, 17.5, 6900), ShotSetup.Default, Still, new FlatGround());
        Assert.InRange(r.CarryDistance, 130, 146);
        Assert.InRange(r.ApexHeight, 20, 32);
        // Roll is total distance less carry and must be between 0.5 and 15.
        Assert.InRange(r.TotalDistance - r.CarryDistance, 0.5, 15);
        Assert.Equal(TrajectoryEventType.Launch, r.Events[0].Type);
        Assert.Equal(TrajectoryEventType.Rest, r.Events[r.Events.Count - 1].Type);
        // Asking for a time past the end returns the rest position.
        Assert.Equal(r.RestPosition, r.PositionAt(r.TotalTime + 1));
    }

    [Fact]
    public void PuttAtDyingPaceDropsAndAFastOneGoesPast()
    {
        var green = new FlatGround(SurfaceType.Green);
        var cup = new Vec3(0, 0, 3);
        // The cup sits 3 ahead along Z, and a putt at 2.5 must drop into it.
        ShotResult holed = Simulator.Simulate(Putt(2.5), ShotSetup.Default, Still, green, null, cup);
        Assert.Equal(CupDynamics.Outcome.Holed, holed.CupOutcome);
        Assert.NotNull(holed.CupCaptureTime);
        // The capture time found during the run must agree with the one HoleCapture finds from the
        // result and cup.
        Assert.Equal(holed.CupCaptureTime, HoleCapture.FindCaptureTime(holed, cup));
        Assert.True((holed.RestPosition - cup).HorizontalMagnitude < CupDynamics.Radius);

        // At 4 the putt is not captured and rests more than half a unit beyond the cup.
        ShotResult past = Simulator.Simulate(Putt(4), ShotSetup.Default, Still, green, null, cup);
        Assert.Null(past.CupCaptureTime);
        Assert.True(past.RestPosition.Z > 3.5);
        // Without the cup in the run, the sampled path alone finds no capture at that pace.
        Assert.Null(HoleCapture.FindCaptureTime(Simulator.Simulate(Putt(4), ShotSetup.Default, Still, green), cup));
    }

    [Fact]
    public void BallDroppingOffTheRimOntoTheWallKeepsTheRimsSpin()
    {
        // 4 cm off centre: the ball rolls on the rim's edge, falls off it and meets the wall.
        var edge = new GroundState { Position = new Vec3(0.04, 0, -Math.Sqrt(CupDynamics.Radius * CupDynamics.Radius - 0.04 * 0.04)), Velocity = new Vec3(0, 0, 0.5) };
        CupDynamics.Result lap = CupDynamics.Trace(edge, Vec3.Zero, FlightEnvironment.StandardGravity, 0.001, 0.01);
        Assert.Equal(CupDynamics.Outcome.Holed, lap.ResultKind);
        // The spin the rim gave it lasts through the fall and carries it further round the wall
        // than its incoming spin would (that drops it near (-0.012, 0.030)).
        Assert.Equal(-0.0225, lap.ExitState.Position.X, 0.001);
        Assert.Equal(0.0237, lap.ExitState.Position.Z, 0.001);
    }

    [Fact]
    public void BallMeetsTreeFlagstickHoopAndBlocks()
    {
        var trees = new TreeField();
        trees.Add(0, 0, 20, 0.3, 4, 6, 2, 1.5);
        // A low shot of 60 at 5 degrees and 2000 rpm reaches the tree set at Z 20, knocks against
        // it and stops short of it.
        ShotResult tree = Simulator.Simulate(Full(60, 5, 2000), ShotSetup.Default, Still, new FlatGround(), trees);
        Assert.Contains(tree.Events, e => e.Type == TrajectoryEventType.Knock);
        Assert.True(tree.RestPosition.Z < 20);

        // This constructor takes the angle in radians, so 10 degrees is converted here.
        var chip = new Shot(new BallLaunch(20, 10 * Math.PI / 180, 0, 0, 0), "test");
        var green = new FlatGround(SurfaceType.Green);
        ShotResult flag = Simulator.Simulate(chip, ShotSetup.Default, Still, green, new FlagstickObstacle(new Vec3(0, 0, 10)));
        Assert.Equal(1, flag.FlagstickHits);
        Assert.Contains(flag.Events, e => e.Type == TrajectoryEventType.Flagstick);
        Assert.True(flag.RestPosition.Z < 10);

        // The hoop is centred 1 up at Z 10 and faces forward; one solid hit keeps the chip short
        // of it.
        ShotResult hoop = Simulator.Simulate(chip, ShotSetup.Default, Still, green, new HoopObstacle(new Vec3(0, 1, 10), Vec3.Forward, 0.5, 0.05));
        Assert.Equal(1, hoop.SolidHits);
        Assert.True(hoop.RestPosition.Z < 10);

        var board = new BlockBlastRules(1);
        var blocks = new BlockBlastField(board, 0, new Vec3(0, 0, board.Distance(0)), Vec3.Forward);
        var field = new CompositeObstacleField(blocks);
        // The yaw is atan2 of the aim point's X and Z, so an aim point straight ahead (X 0) gives
        // a yaw of 0.
        var aim = new ShotSetup(Vec3.Zero, Math.Atan2(blocks.AimPoint.X, blocks.AimPoint.Z));
        ShotResult blast = Simulator.Simulate(Full(80, 8, 3000), aim, Still, new FlatGround(), field);
        Assert.Equal(1, blast.SolidHits);
        Assert.Contains(blast.Events, e => e.Type == TrajectoryEventType.Obstacle);
        Assert.True(blast.RestPosition.Z < board.Distance(0));
    }

    [Fact]
    public void PlaysLikeShortensInThinAirAndLengthensIntoWindAndUphill()
    {
        // The still environment on level ground leaves 150 unchanged; thinner air at altitude 1600
        // shortens it, a 5 headwind along minus Z lengthens it, and a rise of 10 lengthens it too.
        Assert.Equal(150, PlaysLike.Distance(150, 0, Still, 0), 0);
        Assert.InRange(PlaysLike.Distance(150, 0, FlightEnvironment.FromAltitudeAndTemperature(1600, 25), 0), 135, 148);
        Assert.InRange(PlaysLike.Distance(150, 0, Still.WithWind(new Vec3(0, 0, -5)), 0), 155, 175);
        Assert.InRange(PlaysLike.Distance(150, 10, Still, 0), 155, 175);
        // At 20 the same rise of 10 changes nothing at all.
        Assert.Equal(20, PlaysLike.Distance(20, 10, Still, 0));
    }

    [Fact]
    public void SimulatorRefusesMissingShotEnvironmentOrGround()
    {
        Shot shot = Full(110, 17.5, 6900);
        // Shot, environment and ground are each required; the setup alone may be null, as the next
        // test shows.
        Assert.Throws<ArgumentNullException>(() => Simulator.Simulate(null, ShotSetup.Default, Still, new FlatGround()));
        Assert.Throws<ArgumentNullException>(() => Simulator.Simulate(shot, ShotSetup.Default, null, new FlatGround()));
        Assert.Throws<ArgumentNullException>(() => Simulator.Simulate(shot, ShotSetup.Default, Still, null));
    }

    [Fact]
    public void SimulatorTakesANullSetupAsTheDefault()
    {
        Shot shot = Full(110, 17.5, 6900);
        Assert.Equal(Simulator.Simulate(shot, ShotSetup.Default, Still, new FlatGround()).RestPosition,
            Simulator.Simulate(shot, null, Still, new FlatGround()).RestPosition);
    }

    [Fact]
    public void BallLandingInWaterEndsThere()
    {
        // The water circle spans Z 100 to 160, which covers the expected carry of 130 to 146, so
        // the ball ends where it lands.
        var ground = new FlatGround().AddCircle(0, 130, 30, SurfaceType.Water);
        ShotResult r = Simulator.Simulate(Full(110, 17.5, 6900), ShotSetup.Default, Still, ground);
        Assert.True(r.EndedInWater);
        Assert.Contains(r.Events, e => e.Type == TrajectoryEventType.Splash);
        Assert.Equal(r.CarryPosition, r.RestPosition);
    }
    [Fact]
    public void PuttHopsOnlyWithATrustedLaunchAndTooFastIsRefused()
    {
        var green = new FlatGround(SurfaceType.Green);
        // At 3 degrees the putt's launch is used and it bounces; at 30 degrees it rolls instead,
        // with a carry of 0.
        var hop = new Shot(BallLaunch.FromLaunchMonitorUnits(5, 3, 0, 0, 0), "test", 0, ShotKind.Putt);
        Assert.Contains(Simulator.Simulate(hop, ShotSetup.Default, Still, green).Events, e => e.Type == TrajectoryEventType.Bounce);
        var skied = new Shot(BallLaunch.FromLaunchMonitorUnits(5, 30, 0, 0, 0), "test", 0, ShotKind.Putt);
        ShotResult rolled = Simulator.Simulate(skied, ShotSetup.Default, Still, green);
        Assert.DoesNotContain(rolled.Events, e => e.Type == TrajectoryEventType.Bounce);
        Assert.Equal(0, rolled.CarryDistance);

        // A putt at 8 is accepted and one at 60 is refused.
        Assert.Null(PuttRules.Refusal(BallLaunch.FromLaunchMonitorUnits(8, 0, 0, 0, 0)));
        Assert.NotNull(PuttRules.Refusal(BallLaunch.FromLaunchMonitorUnits(60, 0, 0, 0, 0)));
        // On the green a shot counts as a putt whatever the flag and launch; on fairway a 20 at 20
        // degrees does not, even with the flag true.
        Assert.True(PuttRules.IsPutt(SurfaceType.Green, false, BallLaunch.FromLaunchMonitorUnits(60, 20, 0, 0, 0)));
        Assert.False(PuttRules.IsPutt(SurfaceType.Fairway, true, BallLaunch.FromLaunchMonitorUnits(20, 20, 0, 0, 0)));
    }
}
