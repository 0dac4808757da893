using System;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>
/// What the slope of the stance does to a stroke, and how much of the level carry a sloped
/// stance is expected to leave.
/// <para>
/// Along the aim line, the slope changes launch angle, spin, ball speed, start line and spin
/// axis. Across the stance, a ball above or below the feet turns the start line through the
/// tilt of the club's face and turns the spin axis. A ball below the feet also costs ball speed.
/// </para>
/// </summary>
public static class StanceModel
{
    /// <summary>The version the model as described here was recorded under. Posting a stance under
    /// any other version prices the stroke as if no lean were declared.</summary>
    public const int Version = 1;

    /// <summary>
    /// Both stance components are clamped to this bound, and it matches the ends of the carry
    /// table's slope columns.
    /// </summary>
    public const double MaxSlopeDeg = 12;

    public const double Reach = 0.7;
    public const double LaunchPerDeg = 0.6;
    public const double SpinPerDeg = 0.015;
    public const double SpeedLostUphillPerDeg = 0.0035;
    public const double SpeedGainedDownhillPerDeg = 0.00175;
    public const double MaxDownhillLaunchShare = 0.5;
    public const double AlongStartPerDeg = 0.1;
    public const double AlongCurvePerDeg = 0.15;
    public const double SpeedLostBelowFeetPerDeg = 0.002;
    public const double StartShare = 0.8;
    public const double CurveShare = 1.0;
    public const double MaxStartDeg = 8;
    public const double MaxCurveDeg = 10;
    public const double UnknownClubLoftDeg = 34;

    /// <summary>The share of carry lost per degree of ball below the feet, on a stance that is
    /// level along the aim line.</summary>
    private const double BelowFeetCarryPerDeg = 0.003;

    /// <summary>How much each degree uphill takes off <see cref="BelowFeetCarryPerDeg"/>. Each
    /// degree downhill adds the same amount.</summary>
    private const double BelowFeetCarryPerDegUphill = 0.00007;

    /// <summary>Whether a stance slope bears on a stroke: not a putt, not a tee shot, and not
    /// played from the tee or the green.</summary>
    public static bool AppliesTo(SurfaceType lie, bool teeShot, ShotKind kind)
        => kind != ShotKind.Putt && !teeShot && lie is not (SurfaceType.Tee or SurfaceType.Green);

    /// <summary>The loft a club swings at: its catalogue value, or
    /// <see cref="UnknownClubLoftDeg"/> for a code the catalogue does not hold.</summary>
    public static double LoftOf(string clubCode)
    {
        Club? club = ClubSet.Find(clubCode);
        return club is null ? UnknownClubLoftDeg : club.LoftDeg;
    }

    /// <summary>
    /// Returns the fraction of level carry expected, bilinearly interpolated over loft and uphill
    /// slope. For example, loft 36 and uphill +3 lies halfway between the 34 and 38 rows, giving
    /// (0.983+0.984)/2 ≈ 0.9835.
    /// </summary>
    public static double ExpectedCarryShare(StanceSlope stance, double loftDeg)
    {
        if (stance.IsLevel) return 1;
        // Lofts outside the table clamp to its edge rows, because tl is limited to the range [0,
        // 1].
        double loft = double.IsNaN(loftDeg) ? UnknownClubLoftDeg : loftDeg;
        int i = 0;
        while (i < s_carryLofts.Length - 2 && loft > s_carryLofts[i + 1]) i++;
        double tl = Math.Max(0, Math.Min(1, (loft - s_carryLofts[i]) / (s_carryLofts[i + 1] - s_carryLofts[i])));
        double slope = stance.UphillDeg;
        int j = 0;
        while (j < s_carrySlopes.Length - 2 && slope > s_carrySlopes[j + 1]) j++;
        double ts = Math.Max(0, Math.Min(1, (slope - s_carrySlopes[j]) / (s_carrySlopes[j + 1] - s_carrySlopes[j])));
        double lowerLoft = Lerp(s_alongCarry[i, j], s_alongCarry[i, j + 1], ts);
        double upperLoft = Lerp(s_alongCarry[i + 1, j], s_alongCarry[i + 1, j + 1], ts);
        double along = Lerp(lowerLoft, upperLoft, tl);

        // A ball below the feet loses carry per degree. The loss shrinks going uphill, grows
        // going downhill, and never turns into a gain.
        double above = Math.Max(0, BelowFeetCarryPerDeg - BelowFeetCarryPerDegUphill * slope);
        // Only a ball below the feet costs carry here. For example, level along the line at 5°
        // below gives along × (1 − 0.003×5) = 0.985 × along.
        return along * (1 - above * Math.Max(0, -stance.AboveFeetDeg));
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    public static BallLaunch Apply(BallLaunch launch, double loftDeg, StanceSlope stance,
        Handedness handedness)
    {
        // A level stance returns the launch untouched, so no rounding drift is added.
        if (stance.IsLevel) return launch;

        // Loft is held to 1–64° so tan stays finite in the lie-angle formula below.
        double loft = double.IsNaN(loftDeg) ? UnknownClubLoftDeg : Math.Max(1, Math.Min(64, loftDeg));
        double uphill = stance.UphillDeg;
        double launchDeg = LaunchPerDeg * uphill;
        // A downhill stance can take away at most half of the measured launch angle, so the ball
        // is never driven into the ground.
        if (launchDeg < 0) launchDeg = Math.Max(launchDeg, -MaxDownhillLaunchShare * Math.Max(0, launch.LaunchAngleDeg));
        double spinFactor = 1 + SpinPerDeg * uphill;
        // Uphill loses 0.35% speed per degree. Downhill gains half that rate, since uphill is
        // negative in that branch.
        double speedFactor = uphill >= 0
            ? 1 - SpeedLostUphillPerDeg * uphill
            : 1 - SpeedGainedDownhillPerDeg * uphill;

        double aboveFeet = stance.AboveFeetDeg;
        double reach = Reach * Math.Abs(aboveFeet);
        // The face tilt the lie produces is atan(tan(loft)·sin(0.7·|slope|)). For example, loft 34
        // with 5° above the feet gives about 2.4°, and 80% of that, ≈1.9°, goes into the start
        // line.
        double lieAngleDeg = UnitConversion.RadToDeg(Math.Atan(Math.Tan(UnitConversion.DegToRad(loft))
            * Math.Sin(UnitConversion.DegToRad(reach))));
        double sign = Math.Sign(aboveFeet);
        double startDeg = sign * StartShare * lieAngleDeg + AlongStartPerDeg * uphill;
        double curveDeg = sign * CurveShare * reach + AlongCurvePerDeg * uphill;
        speedFactor *= 1 - SpeedLostBelowFeetPerDeg * Math.Max(0, -aboveFeet);

        // Right-handed players take a negative sign: a ball above the feet turns the start line
        // and axis the opposite way for each hand.
        double handSign = handedness == Handedness.Left ? 1 : -1;
        double az = handSign * Math.Max(-MaxStartDeg, Math.Min(MaxStartDeg, startDeg));
        double axis = handSign * Math.Max(-MaxCurveDeg, Math.Min(MaxCurveDeg, curveDeg));
        return new BallLaunch(
            launch.SpeedMps * speedFactor,
            launch.LaunchAngleRad + UnitConversion.DegToRad(launchDeg),
            launch.AzimuthRad + UnitConversion.DegToRad(az),
            launch.TotalSpinRadPerSec * spinFactor,
            launch.SpinAxisRad + UnitConversion.DegToRad(axis));
    }

    /// <summary>A measured launch with a posted stance applied: <paramref name="measured"/> with
    /// the stance applied, or itself when the version is not the one this model describes or the
    /// caller gave no slope.</summary>
    public static BallLaunch LaunchAsPosted(BallLaunch measured, string clubCode,
        double? uphillDeg, double? aboveFeetDeg, int version, Handedness handedness)
    {
        // A version mismatch, or no slope at all, returns the measured launch unchanged.
        if (version != Version || (uphillDeg is null && aboveFeetDeg is null)) return measured;
        return Apply(measured, LoftOf(clubCode),
            new StanceSlope(uphillDeg ?? 0, aboveFeetDeg ?? 0), handedness);
    }


    /// <summary>The lofts the carry table's rows are read at.</summary>
    private static readonly double[] s_carryLofts =
    {
        10.5, 15, 18, 22, 27, 30, 34, 38, 42, 46, 50, 54, 58,
    };

    /// <summary>The uphill slopes the carry table's columns are read at (downhill negative).</summary>
    private static readonly double[] s_carrySlopes =
    {
        -12, -9, -6, -3, 0, 3, 6, 9, 12,
    };

    /// <summary>
    /// Rows follow s_carryLofts and columns follow s_carrySlopes. Every row holds exactly 1.0 in
    /// the 0 column, so a level line keeps full carry.
    /// </summary>
    private static readonly double[,] s_alongCarry =
    {
        // -12   -9    -6    -3    0    +3   +6   +9  +12   loft
        { 0.929, 0.931, 0.968, 0.989, 1.0, 0.996, 0.986, 0.971, 0.952 },
        { 0.962, 0.962, 0.977, 0.994, 1.0, 0.992, 0.978, 0.960, 0.939 },
        { 0.986, 0.983, 0.992, 1.001, 1.0, 0.987, 0.969, 0.949, 0.927 },
        { 0.981, 0.978, 0.993, 1.001, 1.0, 0.987, 0.969, 0.949, 0.927 },
        { 0.992, 0.995, 1.005, 1.005, 1.0, 0.985, 0.967, 0.947, 0.927 },
        { 1.009, 1.014, 1.014, 1.009, 1.0, 0.983, 0.964, 0.945, 0.924 },
        { 1.017, 1.018, 1.015, 1.009, 1.0, 0.983, 0.965, 0.947, 0.927 },
        { 1.019, 1.019, 1.015, 1.009, 1.0, 0.984, 0.967, 0.948, 0.929 },
        { 1.021, 1.019, 1.015, 1.009, 1.0, 0.984, 0.967, 0.948, 0.928 },
        { 1.029, 1.025, 1.019, 1.010, 1.0, 0.982, 0.962, 0.941, 0.918 },
        { 1.024, 1.022, 1.017, 1.010, 1.0, 0.982, 0.961, 0.939, 0.916 },
        { 1.023, 1.021, 1.017, 1.010, 1.0, 0.981, 0.960, 0.937, 0.912 },
        { 1.022, 1.021, 1.017, 1.010, 1.0, 0.980, 0.958, 0.934, 0.908 },
    };
}
