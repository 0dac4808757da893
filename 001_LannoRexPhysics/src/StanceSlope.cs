using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>The slope a stance stands on, in degrees. <see cref="UphillDeg"/> runs along the aim
/// line across the feet. <see cref="AboveFeetDeg"/> runs from the feet out to the ball. Each is
/// clamped to <see cref="StanceModel.MaxSlopeDeg"/> either way and rounded to a tenth. The default
/// value is a level stance.</summary>
public readonly struct StanceSlope
{
    /// <summary>How far back from the ball, across the aim line, the middle of the feet sits, in metres.</summary>
    public const double FeetFromBallMeters = 0.9;

    /// <summary>How far each foot sits from the middle of the feet along the aim line, in metres.</summary>
    public const double FootFromMiddleMeters = 0.3;

    /// <summary>How far past the ball, across the aim line, the ground beyond it is read, in metres.</summary>
    public const double BeyondBallMeters = 0.3;

    /// <summary>
    /// Both values go through Tidy, so NaN or infinity becomes 0 and anything past MaxSlopeDeg is
    /// held at ±12 before rounding to a tenth.
    /// </summary>
    public StanceSlope(double uphillDeg, double aboveFeetDeg)
    {
        UphillDeg = Tidy(uphillDeg);
        AboveFeetDeg = Tidy(aboveFeetDeg);
    }

    /// <summary>The slope along the aim line, in degrees: positive when the ground rises toward the target.</summary>
    public double UphillDeg { get; }

    /// <summary>The slope from the feet out to the ball, in degrees: positive when the ball sits
    /// above the feet, negative when it sits below them.</summary>
    public double AboveFeetDeg { get; }

    /// <summary>A stance on level ground or with no slope value given.</summary>
    public static StanceSlope Level => new(0, 0);

    /// <summary>
    /// Exact comparison is sound here because Tidy has already rounded both values and added 0,
    /// which turns a negative zero into positive zero.
    /// </summary>
    public bool IsLevel => UphillDeg == 0 && AboveFeetDeg == 0;

    /// <summary>The stance read off a course's <see cref="IGround"/>, for the ball lying on it.</summary>
    /// <remarks>The feet stand <see cref="FeetFromBallMeters"/> back from the ball across the aim
    /// line. Each foot sits <see cref="FootFromMiddleMeters"/> either side of their middle along it.
    /// The uphill slope is read between the two feet when both stand on the same kind of ground.
    /// Otherwise it is read between the middle and whichever foot shares the middle's ground, and it
    /// is level when neither does. The ball-above-feet slope is read from the feet to the ground just
    /// past the ball when that ground matches the ball's own. Otherwise it is read to the ball itself.</remarks>
    public static StanceSlope Under(IGround ground, Vec3 ball, double aimHeadingRad, Handedness handedness)
    {
        // A missing ground or an unusable heading gives a level stance rather than sampling along
        // NaN directions.
        if (ground == null || double.IsNaN(aimHeadingRad) || double.IsInfinity(aimHeadingRad)) return Level;
        Vec3 along = LaunchVectors.HeadingToDirection(aimHeadingRad);
        // For a left-handed player the right-hand vector is negated, so the feet always stand on
        // the player's side of the ball.
        Vec3 across = LaunchVectors.HeadingToRight(aimHeadingRad) * (handedness == Handedness.Left ? -1 : 1);
        Vec3 middle = ball - across * FeetFromBallMeters;

        GroundSample middleOfBall = Sample(ground, middle + along * FootFromMiddleMeters);
        GroundSample middleBehind = Sample(ground, middle - along * FootFromMiddleMeters);
        Footing footingUp = FootingOf(middleOfBall.Surface), footingBack = FootingOf(middleBehind.Surface);
        double reach = 0;
        double feet;
        if (footingUp == footingBack)
        {
            // Both feet stand on the same footing, so the slope is read over the full 0.6 m
            // between them, and the feet height is their mean.
            reach = Degrees(middleOfBall.Height - middleBehind.Height, 2 * FootFromMiddleMeters);
            feet = (middleOfBall.Height + middleBehind.Height) / 2;
        }
        else
        {
            // The feet stand on different things, so the slope is read between the middle of the
            // stance and whichever foot shares its ground.
            GroundSample middleFeet = Sample(ground, middle);
            Footing footingFeet = FootingOf(middleFeet.Surface);
            // When neither foot shares the middle's footing, reach stays 0 and the uphill slope
            // reads as level.
            if (footingFeet == footingUp) reach = Degrees(middleOfBall.Height - middleFeet.Height, FootFromMiddleMeters);
            else if (footingFeet == footingBack) reach = Degrees(middleFeet.Height - middleBehind.Height, FootFromMiddleMeters);
            feet = middleFeet.Height;
        }

        GroundSample ballOnIt = Sample(ground, ball);
        GroundSample ballFoot = Sample(ground, ball + across * BeyondBallMeters);
        // The far reading spans 0.9 + 0.3 = 1.2 m from the feet, which averages out local bumps at
        // the ball itself.
        double side = FootingOf(ballFoot.Surface) == FootingOf(ballOnIt.Surface)
            ? Degrees(ballFoot.Height - feet, FeetFromBallMeters + BeyondBallMeters)
            // The ground past the ball is of another kind: the ball's own height tells how the
            // ground falls from the feet out to it.
            : Degrees(ballOnIt.Height - feet, FeetFromBallMeters);
        return new StanceSlope(reach, side);
    }

    public override string ToString()
        => string.Format(CultureInfo.InvariantCulture,
            "{0:+0.0;-0.0;0.0} deg uphill, {1:+0.0;-0.0;0.0} deg ball above feet", UphillDeg, AboveFeetDeg);


    private enum Footing { Ground, Sand, Water }

    /// <summary>What a foot is standing on, for the question of whether the feet share a ground.</summary>
    /// <remarks>Sand and water each stand apart. Every other surface counts as ordinary ground.</remarks>
    private static Footing FootingOf(SurfaceType surface) => surface switch
    {
        SurfaceType.Water => Footing.Water,
        SurfaceType.Bunker => Footing.Sand,
        _ => Footing.Ground,
    };

    private static GroundSample Sample(IGround ground, Vec3 point) => ground.Sample(point.X, point.Z);

    /// <summary>
    /// Run is always one of the positive constants, so no division by zero can occur here.
    /// </summary>
    private static double Degrees(double rise, double run) => UnitConversion.RadToDeg(Math.Atan(rise / run));

    private static double Tidy(double degrees)
        => double.IsNaN(degrees) || double.IsInfinity(degrees) ? 0
            : Math.Round(Math.Max(-StanceModel.MaxSlopeDeg, Math.Min(StanceModel.MaxSlopeDeg, degrees)), 1, MidpointRounding.AwayFromZero) + 0;
}
