// Stand-in for WinRT's Windows.Devices.Enumeration, as far as the link's Windows Bluetooth backend
// lists paired devices: what it finds are the paired devices the caller put in range of
// BluetoothAdapter.Default.
using System.Collections;
using Windows.Devices.Bluetooth;

namespace Windows.Devices.Enumeration;

public sealed class DeviceInformation
{
    internal DeviceInformation(BluetoothLEDevice device) { Id = device.DeviceId; Name = device.Name; }

    public string Id { get; }
    public string Name { get; }

    /// The selector is one BluetoothLEDevice.GetDeviceSelectorFromPairingState gave.
    public static Task<DeviceInformationCollection> FindAllAsync(string selector)
    {
        bool paired = selector == BluetoothLEDevice.GetDeviceSelectorFromPairingState(true);
        var devices = BluetoothAdapter.Default?.Devices.ToArray() ?? [];
        return Task.FromResult(new DeviceInformationCollection(
            devices.Where(d => d.IsPaired == paired).Select(d => new DeviceInformation(d)).ToList()));
    }
}

public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
{
    private readonly List<DeviceInformation> _items;
    internal DeviceInformationCollection(List<DeviceInformation> items) { _items = items; }

    public DeviceInformation this[int index] => _items[index];
    public int Count => _items.Count;
    public IEnumerator<DeviceInformation> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
