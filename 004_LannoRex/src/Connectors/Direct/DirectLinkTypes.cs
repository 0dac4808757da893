namespace LannoRex.Connectors.Direct;

/// The state of the direct link.
public enum DirectLinkState
{
    Off,
    Searching,
    SettingUp,
    Ready,
    Busy,
}

/// Which operating system the helper runs on.
public enum HelperOs
{
    /// <summary>
    /// Explicit values keep each system's number fixed if entries are reordered or added.
    /// </summary>
    Windows = 0,
    MacOS = 1,
    Linux = 2,
}

public enum LinkMessageKind
{
    /// <summary>
    /// Unknown comes first so a default value means an unrecognised message.
    /// </summary>
    Unknown,
    Status,
    Shot,
    Log,
    Player,
}
