using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using LannoRex.Link.Omni;

namespace LannoRex.Link.Bluetooth;

/// The Omni, found by a scan and reached through its command and events
/// characteristics.
public sealed class OmniLink : GattLink
{
	private const double ScanSeconds = 10;
	private readonly string? _name;

	public OmniLink(string? name)
	{
		// Blank names mean no name filter, so any device that looks like an Omni is taken.
		_name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
	}

	protected override string ShortName => "Omni";

	public override async Task<ConnectResult> ConnectAsync(CancellationToken token)
	{
		// The same checks the R10's side makes, and for the same reason: on
		// Windows 11 an empty scan and a Bluetooth radio that is switched off
		// look exactly the same from here, and a message that says so keeps
		// somebody off a reset they do not need.
		var radio = await RadioProblem();
		if (radio is not null)
		{
			return ConnectResult.Not(radio);
		}
		// Returns null on time-out; cancelling the token throws instead.
		var found = await Scan(IsWanted, ScanSeconds, token);
		if (found is null)
		{
			return ConnectResult.Not(_name is null
				? "No Omni was found nearby. Turn it on, keep it near this PC, and close the "
					+ "Square Golf app on any phone or tablet."
				: $"No Omni named {_name} is nearby. Turn it on and close the Square Golf app.");
		}
		Say("info", $"Found {found.Value.name}.");

		// Windows has just stopped looking for it and is only now asking for
		// it. A beat before asking gives the radio time to hand the device
		// over.
		await Task.Delay(250, token);

		var device = await BluetoothLEDevice.FromBluetoothAddressAsync(found.Value.address).AsTask(token);
		if (device is null)
		{
			return ConnectResult.Not("Windows could not open the Omni. Turn it off and on, then try again.");
		}
		await Open(device);

		// The service and its command and events characteristics are read
		// fresh rather than from a cache, and may want a moment of their own
		// to appear, so they are asked for a few times.
		await Task.Delay(250, token);
		GattCharacteristic? command = null;
		GattCharacteristic? events = null;
		// Up to four tries 250 ms apart, stopping as soon as both characteristics are found;
		// together with the earlier delays that is about 1.25 s of waiting at most.
		for (var attempt = 0; attempt < 4 && (command is null || events is null); attempt++)
		{
			if (attempt > 0)
			{
				await Task.Delay(250, token);
			}
			var services = await device.GetGattServicesForUuidAsync(
				OmniProtocol.Service, BluetoothCacheMode.Uncached).AsTask(token);
			if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
			{
				Say("debug", $"Omni service, try {attempt + 1}: {services.Status}.");
				continue;
			}
			// A service from an earlier try is released before it is replaced.
			Service?.Dispose();
			Service = services.Services[0];
			command = await Find(Service, OmniProtocol.Command, token);
			events = await Find(Service, OmniProtocol.Events, token);
		}
		if (command is null || events is null)
		{
			return ConnectResult.Not("The Omni did not offer its data channels. "
				+ "Turn it off and on, then try again.");
		}
		// Set before subscribing, but the writer loop starts only in Subscribe, so nothing is
		// written before notifications are on.
		WriteTarget = command;
		await LogIdentity(token);
		await Task.Delay(250, token);
		if (!await Subscribe(events, token))
		{
			return ConnectResult.Not("The Omni would not send its data. Turn it off and on, then try again.");
		}
		return ConnectResult.Ok();
	}

	private bool IsWanted(string local, BluetoothLEAdvertisement advertisement)
	{
		if (_name is not null)
		{
			// With a name given, only an exact, case-insensitive match of the advertised name
			// counts; manufacturer data is ignored.
			return string.Equals(local, _name, StringComparison.OrdinalIgnoreCase);
		}
		// A device is taken if its name looks like one, or if its
		// manufacturer data reports an Omni model.
		return OmniProtocol.IsSquareGolfName(local) || HasOmniModel(advertisement);
	}

	/// Watches advertisements until one matches, or the time runs out.
	public static async Task<(ulong address, string name)?> Scan(Func<string, BluetoothLEAdvertisement, bool> match, double seconds, CancellationToken token, Action<string, ulong>? seen = null)
	{
		// Continuations run asynchronously so the awaiting code does not resume on the watcher's
		// callback thread.
		var result = new TaskCompletionSource<(ulong, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
		// Active scanning asks for scan responses, which is where a device often sends its name.
		var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
		watcher.Received += (_, e) =>
		{
			var local = e.Advertisement.LocalName ?? string.Empty;
			seen?.Invoke(local, e.BluetoothAddress);
			if (match(local, e.Advertisement))
			{
				// TrySetResult keeps the first match; later advertisements from the same or
				// another device are ignored.
				result.TrySetResult((e.BluetoothAddress, local.Length > 0 ? local : "an Omni"));
			}
		};
		watcher.Start();
		try
		{
			if (await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(seconds), token)) == result.Task)
			{
				return result.Task.Result;
			}
			// The delay task ends early on cancellation, so this tells a cancel apart from a plain
			// time-out.
			token.ThrowIfCancellationRequested();
			return null;
		}
		finally
		{
			// The watcher is stopped on every path, including a match, a time-out and a cancel.
			watcher.Stop();
		}
	}

	private static bool HasOmniModel(BluetoothLEAdvertisement advertisement)
	{
		foreach (var record in advertisement.ManufacturerData)
		{
			if (OmniProtocol.IsOmniModel(record.CompanyId, ToArray(record.Data)))
			{
				return true;
			}
		}
		return false;
	}

	private async Task LogIdentity(CancellationToken token)
	{
		try
		{
			// Service is set here because this runs only after both characteristics were found.
			var firmware = await ReadBytes(Service!, OmniProtocol.FirmwareVersion, token);
			var hardware = await ReadBytes(Service!, OmniProtocol.HardwareVersion, token);
			var id = await ReadBytes(Service!, OmniProtocol.DeviceId, token);
			Say("info", $"Omni firmware {Text(firmware)}, hardware {Text(hardware)}, serial {Text(id)}.");
		}
		catch (Exception ex)
		{
			Say("debug", $"Could not read the Omni's details: {ex.Message}");
		}
	}

	private static string Text(byte[]? bytes) =>
		bytes is null ? "unknown" : System.Text.Encoding.UTF8.GetString(bytes).Trim('\0', ' ');
}
