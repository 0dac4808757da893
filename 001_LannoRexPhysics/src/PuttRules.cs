using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// When a stroke is played as a putt, which putts are refused, and which of a putt's reported
    /// numbers the roll believes.
    /// </summary>
    public static class PuttRules
    {
        /// <summary>The fastest ball accepted as a putt, mph.</summary>
        public const double FastestPuttMph = 20.0;

        /// <summary>The highest launch a putt comes off the face with, degrees; a reported hop is
        /// believed up to here.</summary>
        public const double HighestLaunchDeg = 6.0;

        /// <summary>Launch below this, degrees, is read as no hop at all.</summary>
        public const double LeastHopDeg = 0.5;

        /// <summary>The most spin believed on a putt, rpm.</summary>
        public const double MostSpinRpm = 1000.0;

        /// <summary>A stroke from the green is a putt; off it, one with the putter in hand that
        /// leaves the face no higher than a putt does.</summary>
        public static bool IsPutt(SurfaceType lie, bool holdsPutter, BallLaunch ball)
            => lie == SurfaceType.Green || (holdsPutter && ball.LaunchAngleDeg <= HighestLaunchDeg);

        /// <summary>Why the ball cannot be putted, or null when it can.</summary>
        public static string Refusal(BallLaunch ball)
            => ball.SpeedMph > FastestPuttMph
                ? string.Format(CultureInfo.InvariantCulture, "A {0:F0} mph stroke is too fast for a putt.", ball.SpeedMph)
                : null;

        /// <summary>Whether the reported launch is a putt's hop, to be flown before the roll.</summary>
        public static bool HasTrustedHop(BallLaunch ball)
            => ball.LaunchAngleDeg >= LeastHopDeg && ball.LaunchAngleDeg <= HighestLaunchDeg;

        /// <summary>Whether the reported spin is a putt's, to be rolled with.</summary>
        public static bool HasTrustedSpin(BallLaunch ball)
            => ball.TotalSpinRpm > 0 && ball.TotalSpinRpm <= MostSpinRpm;
    }
}
