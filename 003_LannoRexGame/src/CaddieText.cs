using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// The caddie's one line: what to do, the club, and for a lay-up or a
    /// return to play the distance it leaves.
    /// </summary>
    public static class CaddieText
    {
        const string Dot = "  ·  ";

        public static string Line(CaddieAdvice advice, DistanceUnit unit)
        {
            // No advice gives no line at all.
            if (advice.IsNone)
            {
                return string.Empty;
            }

            string club = advice.Club.Name.ToUpperInvariant();

            // Built for every kind, though only lay-up and back-into-play use it.
            string leaves = Dot + "LEAVES " + HoleGuideText.Whole(advice.LeavesMeters, unit)
                            + " " + HoleGuideText.UnitName(unit);

            switch (advice.Kind)
            {
                case CaddieAdviceKind.LayUp:      return "LAY UP" + Dot + club + leaves;
                case CaddieAdviceKind.BackIntoPlay: return "BACK INTO PLAY" + Dot + club + leaves;
                case CaddieAdviceKind.CarryTheWater: return "CARRY THE WATER" + Dot + club;
                // Any other kind says nothing.
                default:                          return string.Empty;
            }
        }
    }
}
