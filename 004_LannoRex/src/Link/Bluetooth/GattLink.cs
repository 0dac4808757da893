using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Storage.Streams;
using System.Threading.Channels;

namespace LannoRex.Link.Bluetooth;

/// A connection to one GATT device: find a service, find a characteristic,
/// subscribe to it, write to another, and stream whatever comes back.
///
/// WinRT reports progress by raising an event on a thread of its own, so
/// everything that arrives is handed to the owner through Notified.
public abstract class GattLink : IDeviceTransport, IDisposable
{
	// Writes are not sent as they are made, and they are not sent on the
	// radio's callback thread. They queue, and one loop on another thread
	// sends them in order. Sent directly, two writes could touch the radio
	// at once, and the second could be refused because the first had not
	// come back yet.
	private readonly Channel<(GattCharacteristic target, byte[] data)> _writes =
		Channel.CreateUnbounded<(GattCharacteristic target, byte[] data)>(
			new UnboundedChannelOptions { SingleReader = true });
	/// <summary>
	/// Cancelled by Dispose, which ends the writer loop even while it is waiting on the radio.
	/// </summary>
	private readonly CancellationTokenSource _stop = new();
	private GattCharacteristic? _notify;
	/// <summary>
	/// Set to 1 by the first Drop only, so Lost fires at most once however many ways the link
	/// fails.
	/// </summary>
	private int _lost;
	/// <summary>
	/// Stays false until notifications are on, so a disconnect during setup is not reported as a
	/// loss.
	/// </summary>
	private bool _connected;

	protected GattLink()
	{
	}

	/// A short name for the device, for the log.
	protected abstract string ShortName { get; }

	/// Connect, subscribe, and say whether it worked.
	public abstract Task<ConnectResult> ConnectAsync(CancellationToken token);

	public event Action<byte[]>? Notified;
	public event Action<string>? Lost;
	public event Action<string, string>? Log;
	public event Action<int>? Battery;

	protected void ReportBattery(int percent) => Battery?.Invoke(percent);

	protected BluetoothLEDevice? Device { get; private set; }
	protected GattSession? Session { get; private set; }
	protected GattDeviceService? Service { get; set; }
	protected GattCharacteristic? WriteTarget { get; set; }
	protected GattCharacteristic? RegisterTarget { get; set; }

	public void Write(byte[] data) => Queue(WriteTarget, data);
	/// <summary>
	/// Falls back to the write characteristic when the device has no separate register
	/// characteristic.
	/// </summary>
	public void WriteRegister(byte[] data) => Queue(RegisterTarget ?? WriteTarget, data);

	private void Queue(GattCharacteristic? target, byte[] data)
	{
		if (target is not null && data is not null)
		{
			// The channel is unbounded, so TryWrite only fails once Dispose has completed the
			// writer; a write made after that is dropped without notice.
			_writes.Writer.TryWrite((target, data));
		}
	}

	private async Task WriterLoop(CancellationToken token)
	{
		try
		{
			while (true)
			{
				// Drains everything queued before waiting again, so writes go out one at a time
				// and in the order they were made.
				while (_writes.Reader.TryRead(out var job))
				{
					var result = await job.target.WriteValueWithResultAsync(
							ToBuffer(job.data), WriteOption(job.target))
						.AsTask(token)
						.ConfigureAwait(false);
					if (result.Status == GattCommunicationStatus.Success)
					{
						continue;
					}
					// Unreachable ends the loop and reports the link lost; any other failure is
					// logged and the next write is still tried.
					if (result.Status == GattCommunicationStatus.Unreachable)
					{
						Drop($"The {ShortName} went out of reach.");
						return;
					}
					Say("warn", $"A write to the {ShortName} failed: {result.Status}"
						+ (result.ProtocolError is { } code ? $" ({code})" : string.Empty) + ".");
				}
				// Returns false once the writer is completed, which ends the loop after the queue
				// is drained.
				if (!await _writes.Reader.WaitToReadAsync(token).ConfigureAwait(false))
				{
					return;
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			// Any other exception from the radio is treated as a lost link rather than being left
			// unobserved on the pool thread.
			Drop($"Writing to the {ShortName} failed: {ex.Message}");
		}
	}

	/// Opens the device itself and holds a GATT session to it.
	protected async Task Open(BluetoothLEDevice device)
	{
		Device = device;
		// Hooked before the session is opened so a drop during opening is seen; Dispose unhooks
		// it.
		Device.ConnectionStatusChanged += OnConnectionStatusChanged;
		try
		{
			// A GATT session is what keeps the radio open, and holding it keeps
			// the connection from flapping on a marginal 2.4 GHz link.
			Session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);
			Session.MaintainConnection = true;
		}
		catch (Exception ex)
		{
			// Failing to hold the session is not fatal: the device is still used, only without the
			// kept-open session.
			Say("debug", $"Could not hold the connection open: {ex.Message}");
		}
	}

	/// Subscribes to a characteristic that tells us something.
	protected async Task<bool> Subscribe(GattCharacteristic notify, CancellationToken token)
	{
		_notify = notify;
		notify.ValueChanged += OnValueChanged;
		// Notify is preferred when the characteristic offers it; otherwise Indicate is asked for.
		var value = (notify.CharacteristicProperties & GattCharacteristicProperties.Notify) != 0
			? GattClientCharacteristicConfigurationDescriptorValue.Notify
			: GattClientCharacteristicConfigurationDescriptorValue.Indicate;
		var status = await notify.WriteClientCharacteristicConfigurationDescriptorAsync(value).AsTask(token);
		if (status != GattCommunicationStatus.Success)
		{
			Say("warn", $"Turning on notifications failed: {status}.");
			return false;
		}
		// Set only after the descriptor write succeeds, and the writer loop starts only then, so
		// queued writes wait until the device is listening.
		_connected = true;
		_ = Task.Run(() => WriterLoop(_stop.Token));
		return true;
	}

	protected void Say(string level, string text) => Log?.Invoke(level, text);

	/// Finds a characteristic by its UUID, fresh from the radio rather than
	/// from a cache, since a cache written during pairing does not always
	/// survive the reconnect that follows.
	protected static async Task<GattCharacteristic?> Find(GattDeviceService service, Guid uuid, CancellationToken token)
	{
		var result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached).AsTask(token);
		// Only the first matching characteristic is used; a failed status or an empty list both
		// give null.
		return result.Status == GattCommunicationStatus.Success && result.Characteristics.Count > 0
			? result.Characteristics[0] : null;
	}

	/// Reads a characteristic's value, or null if it cannot be read.
	protected static async Task<byte[]?> ReadBytes(GattDeviceService service, Guid uuid, CancellationToken token)
	{
		var characteristic = await Find(service, uuid, token);
		if (characteristic is null)
		{
			return null;
		}
		var result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(token);
		return result.Status == GattCommunicationStatus.Success ? ToArray(result.Value) : null;
	}

	protected static byte[] ToArray(IBuffer? buffer)
	{
		if (buffer is null)
		{
			// A null buffer gives an empty array, so Notified never passes null.
			return [];
		}
		var bytes = new byte[(int)buffer.Length];
		using (var reader = DataReader.FromBuffer(buffer))
		{
			reader.ReadBytes(bytes);
		}
		return bytes;
	}

	private static IBuffer ToBuffer(byte[] data)
	{
		using var writer = new DataWriter();
		writer.WriteBytes(data);
		return writer.DetachBuffer();
	}

	private static GattWriteOption WriteOption(GattCharacteristic target)
	{
		var properties = target.CharacteristicProperties;
		var withoutAnswer = (properties & GattCharacteristicProperties.WriteWithoutResponse) != 0;
		var withAnswer = (properties & GattCharacteristicProperties.Write) != 0;
		// Write without response is used only when it is the sole kind offered; a characteristic
		// offering both gets acknowledged writes.
		return withoutAnswer && !withAnswer
			? GattWriteOption.WriteWithoutResponse
			: GattWriteOption.WriteWithResponse;
	}

	private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args) =>
		Notified?.Invoke(ToArray(args.CharacteristicValue));

	private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
	{
		if (_connected && sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
		{
			Drop($"The {ShortName} disconnected.");
		}
	}

	private void Drop(string why)
	{
		// Exchange makes the once-only check hold when the writer loop and the connection event
		// race each other.
		if (Interlocked.Exchange(ref _lost, 1) == 0)
		{
			Lost?.Invoke(why);
		}
	}

	public void Dispose()
	{
		// Cancel first so the writer loop stops before the characteristics it writes to are
		// disposed.
		_stop.Cancel();
		_writes.Writer.TryComplete();
		if (_notify is not null)
		{
			_notify.ValueChanged -= OnValueChanged;
		}
		if (Device is not null)
		{
			Device.ConnectionStatusChanged -= OnConnectionStatusChanged;
		}
		try
		{
			// Subclass cleanup runs before the service, session and device are disposed.
			OnDispose();
			Service?.Dispose();
			Session?.Dispose();
			Device?.Dispose();
		}
		catch (Exception)
		{
			// Closing is best effort at this point; there is nothing to recover.
		}
		Service = null;
		Session = null;
		Device = null;
	}

	protected virtual void OnDispose()
	{
	}

	/// Says why Bluetooth is not available to this program, or nothing when
	/// it is.
	public static async Task<string?> RadioProblem()
	{
		try
		{
			var adapter = await BluetoothAdapter.GetDefaultAsync();
			if (adapter is null)
			{
				return "This computer has no Bluetooth. Plug in a Bluetooth adapter.";
			}
			if (!adapter.IsLowEnergySupported)
			{
				return "This computer's Bluetooth cannot do Bluetooth LE, which the R10 and the Omni need.";
			}
			var radio = await adapter.GetRadioAsync();
			// A null radio is not treated as off; only a radio reporting a state other than On is.
			if (radio is not null && radio.State != RadioState.On)
			{
				return "Bluetooth is off on this computer. Turn it on in Windows Settings under "
					+ "Bluetooth & devices.";
			}
			return null;
		}
		catch (Exception ex)
		{
			// Trailing dots are trimmed so the message does not end in two full stops.
			return $"Windows Bluetooth is not ready ({ex.Message.Trim().TrimEnd('.')}).";
		}
	}
}
