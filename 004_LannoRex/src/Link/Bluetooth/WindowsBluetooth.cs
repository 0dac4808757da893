/*
 * Implements the platform interface on Windows by delegating to GattLink, R10Link and OmniLink.
 * Each factory call builds a new link object, and ListAsync prints the paired devices before it
 * runs a timed advertisement scan.
 */
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;

namespace LannoRex.Link.Bluetooth;

/// Bluetooth on Windows, through the platform's own Bluetooth LE support.
public sealed class WindowsBluetooth : IBluetoothPlatform
{
    public string Name => "Windows Bluetooth";

    public Task<string?> RadioProblemAsync(CancellationToken token) => GattLink.RadioProblem();

    public IDeviceTransport R10(string? name) => new R10Link(name);

    public IDeviceTransport Omni(string? name) => new OmniLink(name);

    public async Task ListAsync(Action<string> say, double scanSeconds, CancellationToken token)
    {
        say("Paired Bluetooth LE devices:");
        foreach (DeviceInformation device in await R10Link.PairedDevices(token))
            say($"  {device.Name}");

        say($"Advertising nearby ({scanSeconds} seconds):");

        var seenNames = new HashSet<string>();

        // The match predicate returns false for every advertisement. The last callback prints each
        // non-empty name once, with its address as 12 hex digits, so 255 prints as 0000000000FF.
        await OmniLink.Scan(
            (_, _) => false,
            scanSeconds,
            token,
            (localName, address) =>
            {
                // De-dupe by the advertised name.
                if (localName.Length > 0 && seenNames.Add(localName))
                    say($"  {localName} ({address:X12})");
            });
    }
}
