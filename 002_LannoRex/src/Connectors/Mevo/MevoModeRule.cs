using System;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// Which detection mode to arm for the next shot.
    ///
    /// The putter selects Putting mode, a short distance to the target selects Chip mode, and
    /// everything else, or automatic modes turned off, uses Full mode.
    /// </summary>
    public static class MevoModeRule
    {
        /// <summary>40 yards, in metres.</summary>
        public const double ChipMeters = 36.576;

        /// <summary>
        /// The mode byte for the club about to be hit.
        /// </summary>
        public static byte For(string club, double? distanceToTargetMeters, bool automatic)
        {
            // Full mode whenever automatic modes are off, whatever the club.
            if (!automatic)
                return MevoDetectionMode.Outdoor;

            // The putter check comes before distance, so a putt close to the hole still gets
            // Putting mode.
            if (string.Equals(club, "PT", StringComparison.OrdinalIgnoreCase))
                return MevoDetectionMode.Putting;

            // Only a known positive distance up to 40 yards selects Chip mode. A missing or zero
            // distance gets Full mode.
            if (distanceToTargetMeters != null && distanceToTargetMeters.Value > 0.0 && distanceToTargetMeters.Value <= ChipMeters)
                return MevoDetectionMode.Chipping;

            return MevoDetectionMode.Outdoor;
        }
    }
}
