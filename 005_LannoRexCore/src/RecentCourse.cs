using System;

namespace LannoRex.Core
{
    // A course in the recent list.
    public sealed class RecentCourse
    {
        public string name = string.Empty;
        /// <summary>
        /// Kept in UTC, so the player's time zone plays no part.
        /// </summary>
        public DateTime playedUtc;
        public string holes;

        public int? oneHole;
    }
}
