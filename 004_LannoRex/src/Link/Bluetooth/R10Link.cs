/*
 * Connects to a paired R10 over Bluetooth LE on Windows. It checks the radio, takes the first
 * paired device whose name matches, opens it and looks up the Multi Link service without the
 * cache. From that service it chooses one pair of notify and write characteristics and sets the
 * inherited write and register targets from them. It then starts battery reporting and subscribes
 * to the notify channel last, so the link is used only once all of this has succeeded. Each
 * failing step returns ConnectResult.Not with a message the user can act on.
 */
using LannoRex.Link.R10;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace LannoRex.Link.Bluetooth;

/// An R10 reached over its Multi Link service on Windows. The R10 is paired
/// once in Windows Settings, then connected to by name.
public sealed class R10Link(string? name) : GattLink
{
    private static readonly Guid MultiLink = R10Gatt.MultiLink;
    private static readonly Guid BatteryService = R10Gatt.BatteryService;
    private static readonly Guid BatteryLevel = R10Gatt.BatteryLevel;

    /// <summary>
    /// Surrounding spaces are trimmed, so "  My R10 " becomes "My R10". A blank or whitespace-only
    /// name becomes null, and Matches passes that null on to R10Gatt.Matches.
    /// </summary>
    private readonly string? _name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    /// <summary>
    /// These are set only when the device offers a battery service, and OnDispose releases them.
    /// </summary>
    private GattDeviceService? _batteryService;
    private GattCharacteristic? _batteryLevel;

    protected override string ShortName => "R10";

    /// The Bluetooth LE devices Windows has paired.
    public static async Task<DeviceInformation[]> PairedDevices(CancellationToken token)
    {
        // The pairing-state selector limits the query to paired LE devices. AsTask lets the token
        // cancel the Windows operation.
        DeviceInformationCollection found = await DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)).AsTask(token);

        return [.. found];
    }

    public override async Task<ConnectResult> ConnectAsync(CancellationToken token)
    {
        string? problem = await RadioProblem();
        if (problem is not null)
            return ConnectResult.Not(problem);

        // If several paired devices match, the first one in enumeration order is used.
        DeviceInformation device = (await PairedDevices(token))
            .FirstOrDefault(d => Matches(d.Name));

        if (device is null)
            return ConnectResult.Not(_name is null
                ? "No paired R10 was found. Pair it under Bluetooth & devices in Windows Settings first."
                : $"No paired device is named {_name}. Check the name under Bluetooth & devices in Windows Settings.");

        Say("info", $"Found the paired {device.Name}.");

        // FromIdAsync can yield null, for example for a stale pairing, so the result is checked
        // before use.
        BluetoothLEDevice ble = await BluetoothLEDevice.FromIdAsync(device.Id).AsTask(token);
        if (ble is null)
            return ConnectResult.Not("Windows could not open the R10. Pair it again under Bluetooth & devices.");

        await Open(ble);

        // Uncached makes Windows query the device itself, so a powered-off R10 fails here instead
        // of being answered from cached data.
        GattDeviceServicesResult servicesResult =
            await ble.GetGattServicesForUuidAsync(MultiLink, BluetoothCacheMode.Uncached).AsTask(token);

        if (servicesResult.Status is not GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
        {
            Say("debug", $"MultiLink service: {servicesResult.Status}.");
            return ConnectResult.Not("The R10 is paired but not answering. Turn it on and keep it near this PC.");
        }

        // Only the first Multi Link service is used, even if more than one is reported.
        Service = servicesResult.Services[0];

        // Prefer the current pair of channels; fall back to the older pair
        // only when the current one is not offered.
        GattCharacteristic? notify  = await Find(Service, R10Gatt.Notify, token);
        GattCharacteristic? write   = await Find(Service, R10Gatt.Write, token);

        if (notify is not null && write is not null)
        {
            // With the current pair, register writes go to the same write characteristic. In the
            // fallback branch they go to the notify characteristic instead.
            WriteTarget    = write;
            RegisterTarget = write;
            Say("debug", "Using channels 2812 and 2822.");
        }
        else
        {
            notify = await Find(Service, R10Gatt.FallbackNotify, token);
            write  = await Find(Service, R10Gatt.FallbackWrite, token);

            if (notify is null || write is null)
                return ConnectResult.Not("The R10 did not offer its data channels. Turn it off and on, then try again.");

            WriteTarget    = write;
            RegisterTarget = notify;
            Say("debug", "Using channels 2810 and 2820.");
        }

        // Battery setup runs before the subscription, and it catches its own exceptions, so a
        // missing or failing battery service never stops the connection.
        await WatchBattery(ble, token);

        // The targets are already set at this point, but a failed subscription still makes
        // ConnectAsync report failure.
        if (!await Subscribe(notify, token))
            return ConnectResult.Not("The R10 would not send its data. Turn it off and on, then try again.");

        return ConnectResult.Ok();
    }

    private bool Matches(string name) => R10Gatt.Matches(name, _name);

    /// <summary>
    /// Reads the level once, then asks for change notifications only when the characteristic
    /// supports them. The first byte is taken as the percentage.
    /// </summary>
    private async Task WatchBattery(BluetoothLEDevice ble, CancellationToken token)
    {
        try
        {
            GattDeviceServicesResult batteryResult =
                await ble.GetGattServicesForUuidAsync(BatteryService, BluetoothCacheMode.Uncached).AsTask(token);

            if (batteryResult.Status is not GattCommunicationStatus.Success || batteryResult.Services.Count == 0)
                return;

            _batteryService = batteryResult.Services[0];

            byte[]? level = await ReadBytes(_batteryService, BatteryLevel, token);
            if (level is { Length: > 0 })
            {
                Say("info", $"The R10's battery is at {level[0]} percent.");
                ReportBattery(level[0]);
            }

            _batteryLevel = await Find(_batteryService, BatteryLevel, token);

            // The CCCD write is attempted only for characteristics that advertise Notify.
            if (_batteryLevel is not null && _batteryLevel.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                // The handler is attached before notifications are enabled, so an update that
                // arrives right away still has a listener.
                _batteryLevel.ValueChanged += OnBatteryChanged;
                await _batteryLevel.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(token);
            }
        }
        catch (Exception e)
        {
            Say("debug", $"Could not read the battery: {e.Message}");
        }
    }

    /// <summary>
    /// Only the first byte is reported. An empty value is ignored.
    /// </summary>
    private void OnBatteryChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        byte[] bytes = ToArray(args.CharacteristicValue);
        if (bytes.Length > 0)
            ReportBattery(bytes[0]);
    }

    protected override void OnDispose()
    {
        // The handler is detached before the references are dropped, so a late notification does
        // not reach a disposed link.
        if (_batteryLevel is not null)
            _batteryLevel.ValueChanged -= OnBatteryChanged;

        _batteryService?.Dispose();
        _batteryService = null;
        _batteryLevel = null;
    }
}
