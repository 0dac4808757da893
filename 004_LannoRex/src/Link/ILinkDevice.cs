using LannoRex.Connectors.Direct;

namespace LannoRex.Link;

/// One launch monitor the connector can read shot events from.
public interface ILinkDevice
{
    LinkStatus Status { get; }

    /// A short note about what went wrong, if anything.
    string? Failure { get; }

    event Action<LinkShot>? Shot;
    event Action<string, string>? Log;

    /// Fired when Status or Failure changes.
    event Action? StatusChanged;

    /// <summary>
    /// Times are passed in by the caller, so the device keeps no clock of its own.
    /// </summary>
    void Start(double now);

    /// `data` is one notification.
    void Receive(byte[] data, double now);

    /// On a timer.
    void Tick(double now);

    /// <summary>
    /// Takes the time as well, since a change of player may need to be sent on to the device.
    /// </summary>
    void SetPlayer(LinkPlayer player, double now);
}
