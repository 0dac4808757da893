/*
 * Tests the club and swing the caddie picks for a distance, and how the opponent plans its
 * approach shots and putts. Another test reads a putt on a sloped green and holes it through
 * BallSimulator. A last test checks the player caddie's warning about water. Every test shares one
 * still flight environment, so the results depend only on the ground and the positions.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using Xunit;

public class CaddieTests
{
    /// <summary>
    /// One environment at altitude 0 and temperature 25, shared by every plan, read and simulation
    /// below.
    /// </summary>
    static readonly FlightEnvironment Still = FlightEnvironment.FromAltitudeAndTemperature(0, 25);

    [Fact]
    public void CaddiePicksTheClubThatCarriesAndAShorterSwingWhenNearer()
    {
        // With a null carries table the picks come from default carries: 137 gives I7, 300 gives
        // DR and 175 gives W5; when driver is false, the 175 pick is not a wood.
        Assert.Equal("I7", CaddieClub.Pick(137, null, driver: true).Code);
        Assert.Equal("DR", CaddieClub.Pick(300, null, driver: true).Code);
        Assert.Equal("W5", CaddieClub.Pick(175, null, driver: true).Code);
        Assert.NotEqual(ClubCategory.Wood, CaddieClub.Pick(175, null, driver: false).Category);

        // Carries are keyed by club and swing length, and only a half pitching wedge of 60 is
        // known here; 61 still picks that half swing, while 137 needs a full one.
        var carries = new Dictionary<string, double> { { ClubSet.CarryKey("PW", SwingLength.Half), 60 } };
        ClubSuggestion half = CaddieClub.PickSwing(61, carries, driver: true);
        Assert.Equal("PW", half.Club.Code);
        Assert.Equal(SwingLength.Half, half.Swing);
        Assert.Equal(SwingLength.Full, CaddieClub.PickSwing(137, carries, driver: true).Swing);
    }

    [Fact]
    public void OpponentPlansAnApproachAndItsStrikeFinishesNearTheGreen()
    {
        // A flat course with a green of radius 12 around the cup, which sits 150 straight down +Z
        // from the tee.
        var ground = new FlatGround().AddCircle(0, 150, 12, SurfaceType.Green);
        var hole = new OpponentHole(ground, new Vec3(0, 0, 150));
        var caddie = new OpponentCaddie(OpponentSkill.ForHandicap(10));
        OpponentPlan plan = caddie.Plan(hole, Vec3.Zero, onTee: true, Still);
        Assert.False(plan.IsPutt);
        Assert.False(plan.Club.IsPutter);
        // A target less than 12 from the cup horizontally lies inside the green's radius.
        Assert.True((plan.Target - hole.Cup).HorizontalMagnitude < 12);

        OpponentStrike strike = caddie.Play(plan, OpponentDice.ForShot(1, 0, 1, 1));
        ShotResult r = new BallSimulator().Simulate(strike.Shot, new ShotSetup(Vec3.Zero, plan.AimHeadingRad), Still, ground);
        // The strike flies from the tee along the plan's heading, and a finish within 40 of the
        // cup is the bar, which is looser than the green itself.
        Assert.True((r.RestPosition - hole.Cup).HorizontalMagnitude < 40);
    }

    [Fact]
    public void OpponentOnTheGreenPuttsWithARead()
    {
        var ground = new FlatGround().AddCircle(0, 150, 12, SurfaceType.Green);
        var hole = new OpponentHole(ground, new Vec3(0, 0, 150));
        // The ball starts 5 short of the cup and 1 to the side on a flat green, so the read must
        // be straight and the pace must equal the read's speed.
        OpponentPlan putt = new OpponentCaddie(OpponentSkill.ForHandicap(10)).Plan(hole, new Vec3(1, 0, 145), onTee: false, Still);
        Assert.True(putt.IsPutt);
        Assert.True(putt.Club.IsPutter);
        Assert.NotNull(putt.Read);
        Assert.True(putt.Read.IsStraight);
        Assert.Equal(putt.Read.SpeedMps, putt.PaceSpeedMps);
    }

    /// <summary>
    /// The ground height is 0.03 times x, with the normal tilted toward -x to match, so the ground
    /// climbs as x grows; every point is green.
    /// </summary>
    sealed class SideSlope : IGround
    {
        // Rises 3 cm a metre to the right of +Z.
        static readonly Vec3 Normal = new Vec3(-0.03, 1, 0).Normalized;
        public GroundSample Sample(double x, double z) => new GroundSample(0.03 * x, Normal, SurfaceType.Green);
    }

    [Fact]
    public void PuttReadAimsUpTheSlopeAndItsPaceHoles()
    {
        var ground = new SideSlope();
        var cup = new Vec3(0, 0, 4);
        // The cup is 4 straight down +Z, so any aim offset comes only from the slope; a value
        // above 0.05 means the read aims uphill, to the right.
        PuttRead read = PuttReader.Read(Vec3.Zero, cup, Still, ground, null);
        Assert.True(read.AimOffsetMeters > 0.05);
        Assert.False(read.IsStraight);
        var shot = new Shot(new BallLaunch(read.SpeedMps, 0, 0, 0, 0), "test", 0, ShotKind.Putt);
        // The cup is passed to the simulation so a capture is reported; a non-null CupCaptureTime
        // means the putt at the read's speed and angle dropped.
        ShotResult r = new BallSimulator().Simulate(shot, new ShotSetup(Vec3.Zero, read.AimOffsetRad), Still, ground, null, cup);
        Assert.NotNull(r.CupCaptureTime);
        // A ball already in the cup gets no read at all.
        Assert.Null(PuttReader.Read(cup, cup, Still, ground, null));
    }
    [Fact]
    public void PlayerCaddieSaysToCarryTheWaterInFrontOfTheGreen()
    {
        // The water has radius 40 around z 80, so it covers 40 to 120 between the tee and the
        // green at 150.
        var ground = new FlatGround().AddCircle(0, 80, 40, SurfaceType.Water).AddCircle(0, 150, 12, SurfaceType.Green);
        var hole = new OpponentHole(ground, new Vec3(0, 0, 150));
        OpponentPlan plan = PlayerCaddie.CaddieFor(OpponentSkill.ForHandicap(10)).Plan(hole, Vec3.Zero, onTee: false, Still);
        CaddieAdvice advice = PlayerCaddie.Advise(plan, hole, Vec3.Zero);
        Assert.Equal(CaddieAdviceKind.CarryTheWater, advice.Kind);
        Assert.True(PlayerCaddie.WorthSaying(advice, plan.Club));
        // From 146 the ball is past the water and 4 from the cup, so the advice is none.
        Assert.True(PlayerCaddie.Advise(new OpponentCaddie(OpponentSkill.ForHandicap(10)).Plan(hole, new Vec3(0, 0, 146), false, Still), hole, new Vec3(0, 0, 146)).IsNone);
    }
}
