using System;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>The game's target frame rate. An unlimited limit is zero.</summary>
    public static class FrameRateLimits
    {
        /// <summary>What the menu offers: each conventional screen-refresh-aligned cap, then unlimited.</summary>
        public static readonly int[] Choices = { 30, 60, 120, 0 };

        /// <summary>Whether a value is one the menu offers.</summary>
        public static bool IsChoice(int limit) => Array.IndexOf(Choices, limit) >= 0;

        /// <summary>What names a limit on the settings pages: the number, or NONE when unlimited.</summary>
        public static string Name(int limit) => limit > 0 ? limit.ToString(CultureInfo.InvariantCulture) : "NONE";
    }
}
