/*
 * Keeps one launch monitor connected and turns its traffic into output lines. RunAsync loops until
 * cancelled: it applies queued players, makes a new transport for each attempt, routes the
 * transport's events into a queue and volatile fields, connects, and on success hands over to
 * Converse. Converse builds a device over the transport and polls it each tick until the device
 * reports a failure, the transport reports a loss, or cancellation. Every failed attempt or drop
 * writes a Searching status and waits RetrySeconds before the next try. Status lines all go
 * through Emit, which stamps the battery and drops repeats.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.Direct;

namespace LannoRex.Link
{
    // The transport's verdict on one connection attempt.
    public sealed class ConnectResult
    {
        /// <summary>
        /// Ok sets Connected with an empty Detail; Not leaves Connected false and carries the
        /// reason.
        /// </summary>
        public bool Connected;
        public string Detail = String.Empty;
        public static ConnectResult Ok() { return new ConnectResult { Connected = true }; }
        public static ConnectResult Not(string detail) { return new ConnectResult { Detail = detail }; }
    }

    // Connects, then talks to the device until the link drops, and connects
    // again, until it is cancelled.
    public sealed class DeviceRunner
    {
        // How long between connection attempts, and the loop's tick.
        public double RetrySeconds { get; set; } = 3.0;
        /// <summary>
        /// The delay between polls in Converse, in milliseconds.
        /// </summary>
        public int TickMilliseconds { get; set; } = 20;

        private readonly Func<IDeviceTransport> _makeTransport;
        private readonly Func<IDeviceTransport, LinkPlayer, ILinkDevice> _makeDevice;
        private readonly Action<string> _output;
        private readonly string _deviceLabel;
        private readonly string _shortName;
        /// <summary>
        /// Filled by Post from other threads and drained only by the run loop; the concurrent queue
        /// allows both at once.
        /// </summary>
        private readonly ConcurrentQueue<LinkPlayer> _players = new ConcurrentQueue<LinkPlayer>();
        /// <summary>
        /// Started at construction; Now reads it in seconds and every device call is stamped with
        /// that value.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// The latest player seen. It survives reconnects, so each new device is built with it.
        /// </summary>
        private LinkPlayer _player;
        /// <summary>
        /// The JSON of the last status written, compared in Emit to drop exact repeats.
        /// </summary>
        private string _lastStatus;
        /// <summary>
        /// Set once a Searching status with a specific reason has been written, so the next pass
        /// does not replace it with the plain "Looking for" line.
        /// </summary>
        private bool _searchExplained;
        // The device's battery, -1 until it reports one, stamped onto every
        // status written. Battery fires on the transport's thread.
        private int _battery = -1;
        /// <summary>
        /// The battery value at the last Emit; Converse compares it with _battery to tell when a
        /// new reading needs a status line.
        /// </summary>
        private int _batteryShown = -1;

        /// <summary>
        /// The three delegates are required. A null deviceLabel is allowed, since Write leaves
        /// "device" out when it is empty.
        /// </summary>
        public DeviceRunner(Func<IDeviceTransport> makeTransport, Func<IDeviceTransport, LinkPlayer, ILinkDevice> makeDevice,
                            Action<string> output, string deviceLabel, string shortName)
        {
            _makeTransport = makeTransport ?? throw new ArgumentNullException("makeTransport");
            _makeDevice = makeDevice ?? throw new ArgumentNullException("makeDevice");
            _output = output ?? throw new ArgumentNullException("output");
            _deviceLabel = deviceLabel;
            _shortName = String.IsNullOrEmpty(shortName) ? "launch monitor" : shortName;
        }

        /// <summary>
        /// A null player is ignored.
        /// </summary>
        public void Post(LinkPlayer player) { if (player != null) _players.Enqueue(player); }

        public async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // No device exists yet, so queued players are only recorded into _player.
                DrainPlayers(null);

                if (!_searchExplained)
                {
                    Emit(new LinkStatus { State = DirectLinkState.Searching, Detail = "Looking for the " + _shortName + ".", Device = _deviceLabel });
                }

                string outcome;
                // A new transport is made each attempt and disposed at the end of the block,
                // including on continue and break.
                using (var transport = _makeTransport())
                {
                    var notifications = new ConcurrentQueue<byte[]>();
                    // A shared slot, so the Lost handler on the transport's thread and Converse on
                    // this loop read and write the same reason through Volatile.
                    var lost = new StrongBox<string>(null);
                    transport.Log += Log;
                    transport.Notified += notifications.Enqueue;
                    transport.Lost += why => Volatile.Write(ref lost.Value, why ?? "The link dropped.");
                    transport.Battery += percent => Volatile.Write(ref _battery, percent);

                    ConnectResult result;
                    // Cancellation while connecting ends the loop; any other exception becomes a
                    // failed result that carries the exception message.
                    try { result = await transport.ConnectAsync(token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    catch (Exception e) { result = ConnectResult.Not("Could not reach the " + _shortName + ": " + e.Message); }

                    if (!result.Connected)
                    {
                        Emit(new LinkStatus { State = DirectLinkState.Searching, Detail = result.Detail, Device = _deviceLabel });
                        _searchExplained = true;
                        if (!await Wait(RetrySeconds, token).ConfigureAwait(false)) break;
                        continue;
                    }
                    _searchExplained = false;

                    outcome = await Converse(transport, notifications, lost, token).ConfigureAwait(false);
                }

                // On cancellation the loop ends without logging the drop or writing a reconnect
                // status.
                if (token.IsCancellationRequested) break;
                Log("info", outcome);
                // For example, an outcome of "The link dropped." is written as "The link dropped.
                // Reconnecting."
                Emit(new LinkStatus { State = DirectLinkState.Searching, Detail = outcome + " Reconnecting.", Device = _deviceLabel });
                _searchExplained = true;
                if (!await Wait(RetrySeconds, token).ConfigureAwait(false)) break;
            }
        }

        // Runs until the link drops, and says why.
        private async Task<string> Converse(IDeviceTransport transport, ConcurrentQueue<byte[]> notifications, StrongBox<string> lost, CancellationToken token)
        {
            // _player may still be null here if no player has been posted yet.
            ILinkDevice device = _makeDevice(transport, _player);
            device.Log += Log;
            device.Shot += shot => _output(LinkMessages.Write(shot));
            device.StatusChanged += () => Emit(device.Status);
            // The device's first status is written before Start.
            Emit(device.Status);

            device.Start(Now);
            // A known player is applied again after Start, stamped with the current time.
            if (_player != null) device.SetPlayer(_player, Now);

            while (!token.IsCancellationRequested)
            {
                byte[] data;
                while (notifications.TryDequeue(out data)) device.Receive(data, Now);

                DrainPlayers(device);
                device.Tick(Now);

                // A battery report only changes _battery, so the device status is emitted again
                // for Emit to stamp the new value.
                if (Volatile.Read(ref _battery) != _batteryShown) Emit(device.Status);
                // The device's own failure is checked first, so its reason wins when a failure and
                // a transport loss happen in the same tick.
                if (device.Failure != null) return device.Failure;
                string why = Volatile.Read(ref lost.Value);
                if (why != null)
                {
                    // Notifications that already arrived still go to the device.
                    while (notifications.TryDequeue(out data)) device.Receive(data, Now);
                    return why;
                }

                // Cancellation during the delay ends the loop, and "Stopped." is returned.
                try { await Task.Delay(TickMilliseconds, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            return "Stopped.";
        }

        /// <summary>
        /// Applies every queued player in order. With a device, each one is passed on, so the last
        /// one posted ends up in force.
        /// </summary>
        private void DrainPlayers(ILinkDevice device)
        {
            LinkPlayer fresh;
            while (_players.TryDequeue(out fresh))
            {
                _player = fresh;
                if (device != null) device.SetPlayer(fresh, Now);
            }
        }

        // Writes a status line, with the battery once known, and only when it
        // differs from the last one written.
        private void Emit(LinkStatus status)
        {
            // The battery is added only when the status has none, a reading exists (at least 0)
            // and the state is not Searching. A copy is made so the caller's object is left
            // unchanged.
            int battery = Volatile.Read(ref _battery);
            // Recorded even when a Searching status gets no battery, so Converse does not emit
            // again for the same reading.
            _batteryShown = battery;
            if (!status.BatteryPercent.HasValue && battery >= 0 && status.State != DirectLinkState.Searching)
                status = new LinkStatus
                {
                    State = status.State,
                    Detail = status.Detail,
                    Device = status.Device,
                    BallDetected = status.BallDetected,
                    BatteryPercent = battery,
                };
            string json = LinkMessages.Write(status);
            if (json == _lastStatus) return;
            _lastStatus = json;
            _output(json);
        }

        private void Log(string level, string text) { _output(LinkMessages.Log(level, text)); }
        /// <summary>
        /// Elapsed seconds as a double, for example 1.5 after 1500 ms.
        /// </summary>
        private double Now { get { return _clock.Elapsed.TotalSeconds; } }

        /// <summary>
        /// Returns true after the full delay and false if cancelled; callers leave their loop on
        /// false.
        /// </summary>
        private static async Task<bool> Wait(double seconds, CancellationToken token)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), token).ConfigureAwait(false); return true; }
            catch (OperationCanceledException) { return false; }
        }
    }
}
