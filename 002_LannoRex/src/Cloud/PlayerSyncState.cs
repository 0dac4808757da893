namespace LannoRex.Cloud;

/// <summary>Per-player sync state. Mutable: read and written on the main thread only (MASTER-REQUIREMENTS N2,
/// N28).</summary>
public sealed class PlayerSyncState
{
    /// <summary>Applied player-event stream position (doc/08 §9.1).</summary>
    public long cursor = 0;
    /// <summary>Last accepted progression projection per progression game (doc/08 §11.4).</summary>
    public System.Collections.Generic.Dictionary<string, string> sent =
        new(System.StringComparer.Ordinal);
    /// <summary>Server-assigned instance ids already received (doc/08 §11.7).</summary>
    public System.Collections.Generic.HashSet<string> received =
        new(System.StringComparer.Ordinal);
    /// <summary>Whether the broadcast's origin-of-record value has been sent (doc/08 §11.1a).</summary>
    public bool tracksOrigin = false;

    /// <summary>The player's account identifier (doc/08 §11.9); empty when there is none.</summary>
    public string accountId = string.Empty;
    /// <summary>Last accepted hash of the profile's inputs, so a later move with the same hash is unchanged
    /// (doc/08 §11.2).</summary>
    public string profileHash = string.Empty;
    /// <summary>When the local changes were last made, for the visible failure message (doc/08 §11.3).</summary>
    public System.DateTime profileUpdatedUtc = System.DateTime.MinValue;
}
