namespace LannoRex.Connectors
{
    /// <summary>The kind of a message on the open connect link.</summary>
    public enum OpenConnectMessageKind
    {
        /// <summary>
        /// Invalid is zero, so an unset kind does not pass as a shot.
        /// </summary>
        Invalid,
        Shot,
        Heartbeat,
        Status
    }

    /// <summary>The state of the open connect link.</summary>
    public enum OpenConnectStatus
    {
        /// <summary>
        /// Stopped is zero, the default.
        /// </summary>
        Stopped,
        Listening,
        Connected,
        MonitorReady,
        BallDetected,
        Error
    }
}
