namespace LannoRex.Link;

/// Which Bluetooth stack is in use.
public enum BluetoothBackend
{
    /// <summary>
    /// None is the default, when no stack has been chosen.
    /// </summary>
    None,
    Windows,
    BlueZ,
    CoreBluetooth,
}

/// Platform plug-in for the connector's Bluetooth.
public interface IBluetoothPlatform
{
    string Name { get; }
    /// <summary>
    /// Returns null when the radio is usable, otherwise a message for the user.
    /// </summary>
    Task<string?> RadioProblemAsync(CancellationToken token);
    IDeviceTransport R10(string? name);
    IDeviceTransport Omni(string? name);
    /// <summary>
    /// Writes lines through say and scans for scanSeconds before finishing.
    /// </summary>
    Task ListAsync(Action<string> say, double scanSeconds, CancellationToken token);
}
