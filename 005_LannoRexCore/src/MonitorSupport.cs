namespace LannoRex.Core
{
    /// <summary>How well a launch monitor is supported.</summary>
    public enum MonitorSupport
    {
        /// <summary>
        /// Declaration order runs from least to most supported, with NotYet last.
        /// </summary>
        NeedsTesters,

        ShouldWork,

        Tested,

        NotYet
    }
}
