using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>How a lie costs a full shot: the exact speed and launch
    /// penalty the HUD row shows, so the prediction can't drift from what
    /// <c>TeeShot</c> books.</summary>
    public static class LieHudText
    {
        public const double ShortShotMeters = 40.0;
        public const double ShortShotSpeed = 20.0;
        public const double FullShotSpeed = 40.0;

        /// <summary>
        /// The 40 m boundary is exclusive: 39.9 m is judged at chip speed 20, while exactly 40 m
        /// uses full speed 40.
        /// </summary>
        public static double SpeedFor(double distanceToPinMeters)
        {
            return distanceToPinMeters < ShortShotMeters ? ShortShotSpeed : FullShotSpeed;
        }

        /// <summary>Distance matters through speed: short shots are judged at
        /// chip speed, longer ones at full-swing speed.</summary>
        public static int CarryLossPercent(SurfaceType lie, double distanceToPinMeters, bool liePenalties, bool putt = false)
        {
            if (!liePenalties) return 0;
            var effect = LieModel.Expected(
                lie,
                putt ? ShotKind.Putt : ShotKind.Full,
                SpeedFor(distanceToPinMeters),
                1.0);
            if (effect.IsNone) return 0;
            // Carry is taken to scale with speed to the 1.35 power, so a 0.9 speed factor keeps
            // about 0.867 of carry and shows a 13% loss.
            double carry = System.Math.Pow(effect.SpeedFactor, 1.35);
            // A lie that speeds the ball up would give a negative loss; it is floored at zero so
            // the row never shows a gain.
            return System.Math.Max(0, (int)System.Math.Round((1.0 - carry) * 100.0, System.MidpointRounding.AwayFromZero));
        }

        public static string Cost(int percent)
        {
            // Zero or negative costs print nothing, so a lie with no penalty leaves the cost cell
            // empty.
            return percent > 0 ? "-" + percent.ToString(CultureInfo.InvariantCulture) + "%" : string.Empty;
        }
    }
}
