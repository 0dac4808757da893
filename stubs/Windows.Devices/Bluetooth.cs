// Stand-in for WinRT's Windows.Devices.Bluetooth, as the link's Windows Bluetooth backend calls it.
// Nothing here reaches a radio: this computer's adapter is BluetoothAdapter.Default (none until the
// caller sets one), and the devices in its range, their advertisements, services, characteristics and
// notifications are the ones the caller puts there.
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached,
        Uncached,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public sealed class BluetoothAdapter
    {
        /// This computer's adapter; null while the caller has given it none.
        public static BluetoothAdapter? Default { get; set; }

        public bool IsLowEnergySupported { get; set; } = true;
        public Radio? Radio { get; set; } = new();

        /// The devices in range, as the caller puts them there.
        public List<BluetoothLEDevice> Devices { get; } = new();

        public static Task<BluetoothAdapter> GetDefaultAsync() => Task.FromResult(Default!);
        public Task<Radio> GetRadioAsync() => Task.FromResult(Radio!);

        internal static BluetoothLEDevice? InRange(Func<BluetoothLEDevice, bool> match) =>
            Default?.Devices.ToArray().FirstOrDefault(match);
    }

    public sealed class BluetoothDeviceId(string id)
    {
        public string Id { get; } = id;
    }

    public sealed class BluetoothLEDevice(string name, ulong address, bool paired) : IDisposable
    {
        private BluetoothConnectionStatus _status = BluetoothConnectionStatus.Connected;

        public string Name { get; } = name;
        public ulong BluetoothAddress { get; } = address;
        public bool IsPaired { get; } = paired;
        public string DeviceId => "BluetoothLE#" + BluetoothAddress.ToString("x12");
        public BluetoothDeviceId BluetoothDeviceId => new(DeviceId);

        /// What the device advertises; null while it is silent.
        public BluetoothLEAdvertisement? Advertisement { get; set; }
        public List<GattDeviceService> Services { get; } = new();

        /// Set by the caller, as the device comes and goes.
        public BluetoothConnectionStatus ConnectionStatus
        {
            get => _status;
            set
            {
                _status = value;
                ConnectionStatusChanged?.Invoke(this, null!);
            }
        }

        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

        public static string GetDeviceSelectorFromPairingState(bool pairingState) => "System.Devices.Aep.IsPaired:=" + pairingState;

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId) =>
            Task.FromResult(BluetoothAdapter.InRange(d => d.DeviceId == deviceId)!);

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Task.FromResult(BluetoothAdapter.InRange(d => d.BluetoothAddress == bluetoothAddress)!);

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            // A device that went away or dropped the connection does not answer.
            bool reachable = _status == BluetoothConnectionStatus.Connected && BluetoothAdapter.InRange(d => d == this) is not null;
            return Task.FromResult(new GattDeviceServicesResult(
                reachable ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable,
                reachable ? Services.Where(s => s.Uuid == serviceUuid).ToList() : []));
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active,
    }

    public sealed class BluetoothLEManufacturerData(ushort companyId, byte[] data)
    {
        public ushort CompanyId { get; } = companyId;
        public Windows.Storage.Streams.IBuffer Data { get; } = new Windows.Storage.Streams.Buffer(data);
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = string.Empty;
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEAdvertisement advertisement, ulong address)
    {
        public BluetoothLEAdvertisement Advertisement { get; } = advertisement;
        public ulong BluetoothAddress { get; } = address;
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        /// Hears, once each, the devices in range that advertise.
        public void Start()
        {
            foreach (BluetoothLEDevice device in BluetoothAdapter.Default?.Devices.ToArray() ?? [])
            {
                if (device.Advertisement is { } advertisement)
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(advertisement, device.BluetoothAddress));
            }
        }

        public void Stop() { }
    }
}
