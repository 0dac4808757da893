namespace LannoRex.Cloud
{
    /// <summary>The state of the link to a lobby.</summary>
    public enum LobbyLinkState
    {
        /// <summary>
        /// The default state is Connecting.
        /// </summary>
        Connecting,
        Connected,
        Reconnecting,
        Closed
    }
}
