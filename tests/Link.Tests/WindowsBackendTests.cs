/*
 * Checks that an R10Link run by DeviceRunner turns the notifications of a FakeR10Transport into a
 * shot line. The test builds a Bluetooth adapter holding one device, and that device exposes the
 * R10 service with its notify and write characteristics. Bytes the link writes go to the
 * transport, and the transport's replies come back through the notify characteristic. The test
 * passes once a shot message reaches the line callback within ten seconds.
 */
using LannoRex.Connectors.Direct;
using LannoRex.Link.Bluetooth;
using LannoRex.Link.Fakes;
using LannoRex.Link.R10;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace LannoRex.Link.Tests;

public sealed class WindowsBackendTests
{
    [Fact]
    public async Task R10Link_OverTheStandIn_GivesTheShotOfTheNotificationsItWasFed()
    {
        var notify = new GattCharacteristic(R10Gatt.Notify, GattCharacteristicProperties.Notify);
        var write = new GattCharacteristic(R10Gatt.Write, GattCharacteristicProperties.Write);
        var service = new GattDeviceService(R10Gatt.MultiLink);
        service.Characteristics.AddRange([notify, write]);
        var r10 = new BluetoothLEDevice("Approach R10 12", 0x12, true);
        r10.Services.Add(service);
        // BluetoothAdapter.Default is static state that other tests could see, so the finally
        // block sets it back to null.
        BluetoothAdapter.Default = new BluetoothAdapter();
        BluetoothAdapter.Default.Devices.Add(r10);

        // The far end: a pretend R10 hears what the link writes and answers through the notify channel.
        using var device = new FakeR10Transport { HitEvery = 0.5 };
        write.Written += device.Write;
        device.Notified += notify.Notify;
        await device.ConnectAsync(CancellationToken.None);

        var shot = new TaskCompletionSource<string>();
        // The line callback completes the task on the first line that contains a shot marker;
        // TrySetResult lets any later shot lines pass without throwing.
        var runner = new DeviceRunner(() => new R10Link(null), (t, p) => new R10Client(t.Write, t.WriteRegister),
            line => { if (line.Contains("\"t\":\"shot\"")) { shot.TrySetResult(line); } }, "Garmin Approach R10", "R10");
        using var stop = new CancellationTokenSource();
        Task run = runner.RunAsync(stop.Token);
        try
        {
            // If no shot arrives, WaitAsync throws a TimeoutException after ten seconds and the
            // test fails.
            Assert.True(LinkMessages.TryRead(await shot.Task.WaitAsync(TimeSpan.FromSeconds(10)), out LinkMessage message, out _));
            Assert.StartsWith("R10 id=1 ", message.Shot.Raw);
        }
        finally
        {
            // The runner gets its stop token here, before the await, so the await on run has a
            // signal to end on.
            stop.Cancel();
            await run;
            BluetoothAdapter.Default = null;
        }
    }
}
