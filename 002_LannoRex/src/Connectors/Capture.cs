namespace LannoRex.Connectors
{
    /// <summary>The state of a capture.</summary>
    public enum CaptureState
    {
        /// <summary>
        /// Idle is zero, the default.
        /// </summary>
        Idle,
        Connecting,
        Listening,
        Done,
        Failed
    }

    /// <summary>Which kind of shot the next one may be.</summary>
    public enum NextShotBy
    {
        /// <summary>
        /// Any is zero, so by default there is no limit.
        /// </summary>
        Any,
        FullSwing,
        Putting
    }

    /// <summary>The club a mock shot is played with.</summary>
    public enum MockClub
    {
        /// <summary>
        /// Driver is zero, the default club.
        /// </summary>
        Driver,
        SevenIron,
        Wedge
    }
}
