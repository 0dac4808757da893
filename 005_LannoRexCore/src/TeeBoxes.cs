namespace LannoRex.Core
{
    /// <summary>
    /// The four markers a tee box can hold, with the length each one plays.
    /// </summary>
    /// <remarks>
    /// The tees play 0.74 / 0.86 / 0.93 / 1.00 of the Championship length. A value that is not
    /// one of the shorter markers plays as the Championship tee.
    /// </remarks>
    public static class TeeBoxes
    {
        /// <summary>Forward, Middle, Back and Championship.</summary>
        public const int Count = 4;

        /// <summary>
        /// How much of the configured hole length a tee box actually plays, 1.0 for the
        /// Championship tee and the fallback for a value that is not a tee marker.
        /// </summary>
        public static double LengthFactor(TeeSet tees)
        {
            switch (tees)
            {
                case TeeSet.Forward: return 0.74;
                case TeeSet.Middle: return 0.86;
                case TeeSet.Back: return 0.93;
                // Covers Championship and any out-of-range enum value, so an unknown tee never
                // shortens a hole.
                default: return 1.0;
            }
        }

        /// <summary>
        /// The carry the tee box needs, used on the driving range.
        /// </summary>
        /// <remarks>
        /// The range plays a fixed length rather than a course one, so the value is an
        /// absolute distance in meters.
        /// </remarks>
        public static double DriveMeters(TeeSet tees)
        {
            switch (tees)
            {
                case TeeSet.Forward: return 160.0;
                case TeeSet.Middle: return 195.0;
                case TeeSet.Back: return 220.0;
                // Championship and any undefined TeeSet value share the longest carry.
                default: return 238.0;
            }
        }

        /// <summary>The name of a tee marker, "Championship" for any value outside the shorter three.</summary>
        public static string NameOf(TeeSet tees)
        {
            switch (tees)
            {
                case TeeSet.Forward: return "Forward";
                case TeeSet.Middle: return "Middle";
                case TeeSet.Back: return "Back";
                default: return "Championship";
            }
        }
    }
}
