namespace LannoRex.Connectors
{
    /// <summary>How a pairing attempt ended.</summary>
    public enum PairOutcome
    {
        /// <summary>
        /// Paired is zero.
        /// </summary>
        Paired,
        /// <summary>
        /// The wrong code was entered.
        /// </summary>
        Wrong,
        LockedNow,
        /// <summary>
        /// Locked already, before this attempt.
        /// </summary>
        Locked,
        /// <summary>
        /// The address was locked by this attempt.
        /// </summary>
        AddressLockedNow,
        /// <summary>
        /// The address was locked already.
        /// </summary>
        AddressLocked,
        /// <summary>
        /// No pairing slots are free.
        /// </summary>
        Full
    }

    /// <summary>The error correction level of a QR code.</summary>
    public enum QrLevel
    {
        /// <summary>
        /// Low is zero, the default.
        /// </summary>
        Low,
        Medium
    }

    /// <summary>The buttons a remote can press.</summary>
    public enum RemoteButton
    {
        /// <summary>
        /// The values follow declaration order, so do not reorder.
        /// </summary>
        ClubUp,
        ClubDown,
        AimLeft,
        AimRight,
        Mulligan,
        Replay,
        Camera,
        TargetView,
        Flyover,
        GreenGrid,
        Scorecard,
        GoOn,
        Back,
        Menu,
        ChoiceUp,
        ChoiceDown,
        /// <summary>
        /// Accepts the current choice.
        /// </summary>
        TakeIt
    }

    /// <summary>How a remote button is used.</summary>
    public enum RemoteInputKind
    {
        /// <summary>
        /// Press is zero, the default.
        /// </summary>
        Press,
        Hold,
        Release
    }

    /// <summary>What a remote is told.</summary>
    public enum RemoteNotice
    {
        /// <summary>
        /// The remote is told it is paired.
        /// </summary>
        Paired,
        Locked,
        Left
    }

    /// <summary>The result of reading from a remote.</summary>
    public enum RemoteReadStatus
    {
        /// <summary>
        /// More input is needed.
        /// </summary>
        NeedMore,
        Complete,
        /// <summary>
        /// The input was refused.
        /// </summary>
        Refused
    }
}
