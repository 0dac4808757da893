namespace LannoRex.Link;

/// The connection to one device: notifications in, writes out.
public interface IDeviceTransport : IDisposable
{
    /// <summary>
    /// Failures come back as a result with a message rather than as exceptions.
    /// </summary>
    Task<ConnectResult> ConnectAsync(CancellationToken token);

    event Action<byte[]>? Notified;
    event Action<string>? Lost;
    event Action<string, string>? Log;
    event Action<int>? Battery;

    void Write(byte[] data);
    /// <summary>
    /// Depending on the channel pair, this may target the notify channel rather than the write
    /// channel.
    /// </summary>
    void WriteRegister(byte[] data);
}
