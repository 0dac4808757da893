using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>What the pre-shot card says about the club in its hand.</summary>
    public static class ClubCardText
    {
        public static string SwingWord(SwingLength swing)
        {
            switch (swing)
            {
                case SwingLength.Half:            return "HALF SWING";
                case SwingLength.ThreeQuarter:    return "THREE-QUARTER SWING";
                default:                          return string.Empty;
            }
        }

        /// <summary>
        /// The carry recorded for this club and swing length, falling back to
        /// the club set's carry.
        /// </summary>
        public static double CarryOf(
            Club club, IReadOnlyDictionary<string, double> carries, SwingLength swing)
        {
            // Full swings, and part swings with no positive entry, fall back to the club set's
            // carry.
            if (club != null && swing != SwingLength.Full && carries != null
                && carries.TryGetValue(ClubSet.CarryKey(club.Code, swing), out double part)
                && part > 0)
            {
                return part;
            }

            return ClubSet.CarryOf(club, carries);
        }

        /// <summary>
        /// Whether a carry is recorded for this club at a swing shorter than
        /// a full one.
        /// </summary>
        public static bool HasSwing(
            Club club, IReadOnlyDictionary<string, double> carries, SwingLength swing)
        {
            return club != null && swing != SwingLength.Full && carries != null
                && carries.TryGetValue(ClubSet.CarryKey(club.Code, swing), out double part)
                && part > 0;
        }

        /// <summary>
        /// The line the card prints: the carry, and the swing length when a
        /// carry is recorded for it.
        /// </summary>
        public static string Detail(
            Club club,
            IReadOnlyDictionary<string, double> carries,
            SwingLength swing,
            DistanceUnit unit)
        {
            if (club == null)
            {
                return string.Empty;
            }

            if (club.IsPutter)
            {
                return "ON THE GREEN";
            }

            // Says "YOUR CARRY" whenever any carries are recorded, even if this club's value came
            // from the fallback.
            string line = (carries != null && carries.Count > 0 ? "YOUR CARRY " : "CARRIES ")
                          + UnitFormat.Distance(CarryOf(club, carries, swing), unit, 0);

            // The swing word is added only when a positive carry exists for that exact club and
            // swing.
            if (!HasSwing(club, carries, swing))
            {
                return line;
            }

            return line + "   ·   " + SwingWord(swing);
        }
    }
}
