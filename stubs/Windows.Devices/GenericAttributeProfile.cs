// Stand-in for WinRT's Windows.Devices.Bluetooth.GenericAttributeProfile (GATT), as the link's Windows
// Bluetooth backend calls it. A characteristic hands each write the program makes to its caller
// (Written), and raises ValueChanged with the notifications the caller sends through it (Notify).
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    Unreachable,
    ProtocolError,
}

public enum GattWriteOption
{
    WriteWithResponse,
    WriteWithoutResponse,
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify,
    Indicate,
}

[Flags]
public enum GattCharacteristicProperties : uint
{
    None = 0,
    WriteWithoutResponse = 4,
    Write = 8,
    Notify = 16,
    Indicate = 32,
}

public sealed class GattSession : IDisposable
{
    public bool MaintainConnection { get; set; }

    /// <summary>
    /// This stub ignores the id and always gives a new session, even for a device out of range.
    /// WinRT opens the session to that device.
    /// </summary>
    public static Task<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId) => Task.FromResult(new GattSession());

    public void Dispose() { }
}

public sealed class GattDeviceService(Guid uuid) : IDisposable
{
    public Guid Uuid { get; } = uuid;
    public List<GattCharacteristic> Characteristics { get; } = new();

    /// <summary>
    /// This stub answers Success with the matching characteristics even when the device is
    /// disconnected or out of range, and it ignores the cache mode. WinRT queries the device and
    /// can report it Unreachable.
    /// </summary>
    public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success,
            Characteristics.Where(c => c.Uuid == characteristicUuid).ToList()));

    public void Dispose() { }
}

public sealed class GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
{
    private GattClientCharacteristicConfigurationDescriptorValue _subscribed;

    public Guid Uuid { get; } = uuid;
    public GattCharacteristicProperties CharacteristicProperties { get; } = properties;

    /// What a read gives, as the caller sets it.
    public byte[] Value { get; set; } = [];

    /// Each write the program makes, handed to the caller.
    public event Action<byte[]>? Written;

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    /// The device sends data; it arrives only once notifications or indications are on.
    public void Notify(byte[] data)
    {
        if (_subscribed != GattClientCharacteristicConfigurationDescriptorValue.None)
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new Windows.Storage.Streams.Buffer(data)));
    }

    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        var offered = clientCharacteristicConfigurationDescriptorValue switch
        {
            GattClientCharacteristicConfigurationDescriptorValue.Notify => GattCharacteristicProperties.Notify,
            GattClientCharacteristicConfigurationDescriptorValue.Indicate => GattCharacteristicProperties.Indicate,
            _ => GattCharacteristicProperties.None,
        };
        if ((CharacteristicProperties & offered) != offered)
            return Task.FromResult(GattCommunicationStatus.ProtocolError);
        _subscribed = clientCharacteristicConfigurationDescriptorValue;
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
    {
        var needed = writeOption == GattWriteOption.WriteWithResponse
            ? GattCharacteristicProperties.Write : GattCharacteristicProperties.WriteWithoutResponse;
        if ((CharacteristicProperties & needed) == 0)
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.ProtocolError, 3));
        var bytes = new byte[value.Length];
        DataReader.FromBuffer(value).ReadBytes(bytes);
        Written?.Invoke(bytes);
        return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success, null));
    }

    /// <summary>
    /// This stub gives Value with Success whatever the properties or the connection. WinRT can
    /// answer a failed read with an error status.
    /// </summary>
    public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattReadResult(GattCommunicationStatus.Success, new Windows.Storage.Streams.Buffer(Value)));
}

public sealed class GattValueChangedEventArgs(IBuffer value)
{
    public IBuffer CharacteristicValue { get; } = value;
}

public sealed class GattReadResult(GattCommunicationStatus status, IBuffer value)
{
    public GattCommunicationStatus Status { get; } = status;
    public IBuffer Value { get; } = value;
}

public sealed class GattWriteResult(GattCommunicationStatus status, byte? protocolError)
{
    public GattCommunicationStatus Status { get; } = status;
    public byte? ProtocolError { get; } = protocolError;
}

public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
{
    public GattCommunicationStatus Status { get; } = status;
    public IReadOnlyList<GattCharacteristic> Characteristics { get; } = characteristics;
}

public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
{
    public GattCommunicationStatus Status { get; } = status;
    public IReadOnlyList<GattDeviceService> Services { get; } = services;
}
