namespace LannoRex.Core
{
    /// <summary>
    /// Whether the aim line is drawn at a given moment: while the setting wants it, and for a short
    /// while after the aim was last turned when it does not.
    /// </summary>
    public static class AimLineShowing
    {
        /// <summary>How long the line stays after the aim was last turned when the setting does not want it.</summary>
        public const double After = 1.5;

        /// <summary>Whether the setting asks for the line for a swing or a putt; with no settings, it does.</summary>
        public static bool Wanted(LannoRexSettings settings, bool putt)
            => settings == null || (putt ? settings.showPuttAimLine : settings.showAimLine);

        /// <summary>
        /// Whether to draw the line: when wanted, or within <see cref="After"/> of the aim last turning.
        /// </summary>
        public static bool Drawn(bool wanted, double sinceAimTurned)
            => wanted || sinceAimTurned < After;
    }
}
