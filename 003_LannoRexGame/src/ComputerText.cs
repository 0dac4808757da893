/*
 * Builds uppercase caption strings for the computer opponent. Shot joins the name, club, an intent
 * phrase and a formatted distance with "·" separators, and Level labels a handicap through
 * OpponentSkill.
 */
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    public static class ComputerText
    {
        public static string Shot(string name, OpponentPlan plan,
            double meters, DistanceUnit unit)
        {
            // Putts and any distance under 30 m use the short-distance format. Longer shots use
            // whole units, for example 150 m.
            var distance = plan.IsPutt || meters < 30
                ? UnitFormat.ShortDistance(meters, unit)
                : UnitFormat.Distance(meters, unit, 0);
            var intent = Intent(plan.Intent);
            // A null name falls back to "COMPUTER". An empty intent is left out together with its
            // separator.
            return (name ?? "COMPUTER").ToUpperInvariant()
                + "   ·   " + plan.Club.Name.ToUpperInvariant()
                + (intent.Length > 0 ? "   ·   " + intent : string.Empty)
                + "   ·   " + distance.ToUpperInvariant();
        }

        private static string Intent(OpponentIntent intent)
        {
            switch (intent)
            {
                case OpponentIntent.TeeShot: return "OFF THE TEE";
                case OpponentIntent.Approach: return "AT THE GREEN";
                case OpponentIntent.LayUp: return "LAYING UP";
                case OpponentIntent.Chip: return "AT THE FLAG";
                case OpponentIntent.Recovery: return "BACK INTO PLAY";
                // Intents without a phrase return an empty string, which Shot then omits.
                default: return string.Empty;
            }
        }

        public static string Level(double handicap)
        {
            return "COMPUTER   ·   " + OpponentSkill.Label(handicap);
        }
    }
}
