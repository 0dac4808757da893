using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using LannoRex.Connectors.Direct;
using LannoRex.Core;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// The FlightScope Mevo link: a thread that finds the Mevo on its own Wi-Fi, keeps it set up
    /// for the right shot and reads each shot back over the wire.
    ///
    /// Start once, Stop at shutdown; the provider asks via BallDetected/LastShot/StateChanged.
    /// </summary>
    public sealed class MevoSession : IDirectMonitor, IDisposable
    {
        /// <summary>
        /// Every log line from this link is filed under this category.
        /// </summary>
        const string LogCategory = "Mevo";

        /// <summary>Most the link waits between attempts to reach an absent Mevo.</summary>
        const double MaxBackoffSeconds = 15.0;

        /// <summary>
        /// Never null: the constructor falls back to default options.
        /// </summary>
        readonly MevoSessionOptions _options;
        /// <summary>
        /// Monotonic clock for all timing in the link, so wall-clock changes cannot make a
        /// connection look stale.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Guards start and stop, the live socket, and the club, distance and tee height set from
        /// other threads.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>
        /// Set by Stop so that back-off sleeps and a pending connect wait wake at once, not after
        /// their full timeout.
        /// </summary>
        readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        Thread _thread;
        volatile bool _running;

        /// <summary>The live connection, for Stop to close and wake a blocked read.</summary>
        TcpClient _tcp;

        /// <summary>
        /// Read and written without the lock. SetState is the only writer, so listeners see a state
        /// and detail that change only through it.
        /// </summary>
        volatile DirectLinkState _state;
        volatile string _detail = string.Empty;

        volatile string _deviceName;
        volatile string _networkName;

        /// <summary>
        /// Replaced whole from the receive thread. The report and its timestamp are read
        /// separately, so a reader may pair a new report with the previous time.
        /// </summary>
        volatile MevoAvrStatus _orientation;
        /// <summary>
        /// Stopwatch ticks of the last orientation report. It is read and written through
        /// Interlocked because a long is not atomic on 32-bit.
        /// </summary>
        long _orientationAt;

        volatile bool _alignmentPreview;

        /// <summary>
        /// True from the moment a preview is asked for until the unit is ready again with the
        /// preview closed: a shot triggered in that time is not played.
        /// </summary>
        volatile bool _alignmentShotBlock;

        /// <summary>
        /// Defaults to driver, which the mode rule maps to Full mode.
        /// </summary>
        string _club = "DR";
        double? _distanceMeters;

        /// <summary>Tee height in metres, <c>&lt; 0</c> for unset.</summary>
        double _teeHeight = -1d;

        /// <summary>
        /// Numbers shots per session, counting those later refused, so a refused shot leaves a gap
        /// in the numbering.
        /// </summary>
        int _shotCount;

        /// <summary>
        /// Whether the shot in progress began while an alignment preview was up. Set on the trigger,
        /// checked on the completion.
        /// </summary>
        bool _shotFromAlignment;

        public MevoSession(MevoSessionOptions options)
        {
            // A null options object gives defaults rather than failing later on the link thread.
            _options = options ?? new MevoSessionOptions();
        }

        public MevoSessionOptions Options => _options;

        public DirectLinkState State => _state;
        public string Detail => _detail;
        public string DeviceName => _deviceName;

        /// <summary>
        /// This monitor never reports a ball on the tee.
        /// </summary>
        public bool BallDetected => false;

        /// <summary>No battery level is reported.</summary>
        public int? BatteryPercent => null;

        public string NetworkName => _networkName;

        /// <summary>How far off level the Mevo is, in degrees; <c>NaN</c> until it has reported.</summary>
        public double TiltDegrees => Orientation?.TiltDegrees ?? double.NaN;

        /// <summary>Sideways off level, in degrees; <c>NaN</c> until it has reported.</summary>
        public double RollDegrees => Orientation?.RollDegrees ?? double.NaN;

        /// <summary>
        /// The newest orientation report, but only while the link is actually up.
        /// </summary>
        MevoAvrStatus Orientation
        {
            get
            {
                // Copy the volatile state once, so both checks test the same value.
                var status = _state;
                if (status != DirectLinkState.Ready && status != DirectLinkState.Busy)
                    return null;

                // Time since the last report in seconds. With no report yet, the stored time is 0,
                // the age is large and no report is returned.
                double age = (Stopwatch.GetTimestamp() - Interlocked.Read(ref _orientationAt)) / (double)Stopwatch.Frequency;
                // A report older than 10 s counts as absent, so a unit that stopped reporting
                // shows NaN instead of an old angle.
                return age < 10.0 ? _orientation : null;
            }
        }

        /// <summary>
        /// Switch the camera alignment preview. Turning it on sets the block first, so a ball the
        /// user places onto the tee while the preview is still being set up is already refused.
        /// </summary>
        public void SetAlignmentPreview(bool enabled)
        {
            // The block is only ever set here. It is cleared in RunConnected once the unit is
            // ready with the preview closed, and turning the preview off does not clear it.
            if (enabled)
                _alignmentShotBlock = true;
            _alignmentPreview = enabled;
        }

        public event Action StateChanged;
        public event Action<Shot> ShotMeasured;

        public void Start()
        {
            lock (_gate)
            {
                // A second Start while running does nothing, so only one link thread exists.
                if (_running)
                    return;

                _running = true;
                // Re-arm the wait handle that an earlier Stop left set. Otherwise every Sleep and
                // connect wait would return at once.
                _stopped.Reset();
                // Background thread, so the link never keeps the process alive on its own.
                _thread = new Thread(Run) { IsBackground = true, Name = "Mevo link" };
                _thread.Start();
            }
        }

        /// <summary>
        /// Stop the link thread. Closes the socket first so a blocked read wakes, then waits up to
        /// two seconds for the thread to end. The background flag means a stuck thread still
        /// cannot hold the process open.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (_gate)
            {
                // Returns early when already stopped, so Stop and Dispose may both be called, and
                // more than once.
                if (!_running && _thread == null)
                    return;

                _running = false;
                // Set before closing the socket, so a connect wait or sleep ends together with a
                // blocked read.
                _stopped.Set();

                thread = _thread;
                _thread = null;

                try
                {
                    // Closing under the lock pairs with Connect, which publishes _tcp under the
                    // same lock only while still running.
                    _tcp?.Close();
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // Off is reported here only if the thread is gone. If Join times out, the thread sets
            // Off itself when it leaves Run. A call from the link thread itself skips the Join,
            // which would otherwise deadlock.
            if (thread == null || thread == Thread.CurrentThread || thread.Join(2000))
                SetState(DirectLinkState.Off, string.Empty);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// What the player addressed next, for the mode rule (<see cref="MevoModeRule"/>). Applied
        /// the next time the unit is ready for a shot.
        /// </summary>
        public void SetPlayer(string club, double? distanceToTargetMeters)
        {
            lock (_gate)
            {
                // A null or empty club falls back to driver.
                _club = string.IsNullOrEmpty(club) ? "DR" : club;
                _distanceMeters = distanceToTargetMeters;
            }
        }

        /// <summary>
        /// Tee height in metres from the simulator; NaN clears it, and it is capped at 0.1016 m.
        /// Applied like a mode change, on the next re-arm.
        /// </summary>
        public void SetTeeHeight(double meters)
        {
            // Infinity is capped to 0.1016 m. Negative input is kept, and since DesiredTee tests
            // for >= 0, it then reads as unset. Example: 0.2 becomes 0.1016.
            lock (_gate)
                _teeHeight = double.IsNaN(meters) ? -1d : Math.Min(0.1016, meters);
        }

        double DesiredTee()
        {
            lock (_gate)
                return _teeHeight >= 0 ? _teeHeight : _options.Avr.TeeHeightMeters;
        }

        /// <summary>Handed and club; the handedness is not used.</summary>
        void IDirectMonitor.SetPlayer(string handed, string club, double? distanceToTargetMeters)
        {
            SetPlayer(club, distanceToTargetMeters);
        }

        byte DesiredMode()
        {
            lock (_gate)
                return MevoModeRule.For(_club, _distanceMeters, _options.AutomaticModes);
        }

        double Now() => _clock.Elapsed.TotalSeconds;

        // ----- thread -----

        void Run()
        {
            // Seconds to wait after a failed connect. It grows by 1 s per failure up to
            // MaxBackoffSeconds: 1, 2, 3 ... 15, 15.
            double backoff = 1.0;
            bool connectedBefore = false;
            int connectFailures = 0;
            string endpoint = _options.Host + ":" + _options.Port.ToString();

            GolfLog.Info(LogCategory, "Looking for a Mevo at " + endpoint + ".");

            while (_running)
            {
                // Clear orientation so a report from the last connection is not shown for the next
                // unit.
                _orientation = null;
                SetState(DirectLinkState.Searching,
                    connectedBefore ? "Lost the Mevo. Trying again." : "Looking for the Mevo at " + _options.Host + ". Is this PC on the Mevo's Wi-Fi?");

                string failure;
                TcpClient tcp = Connect(out failure);
                if (tcp == null)
                {
                    connectFailures++;
                    // Log the first failure and then every 12th, so an absent unit does not flood
                    // the log while retrying.
                    if (connectFailures == 1 || connectFailures % 12 == 0)
                        GolfLog.Info(LogCategory, "No Mevo at " + endpoint + " (" + failure + "). The PC must be on the Mevo's own Wi-Fi.");

                    Sleep(backoff);
                    backoff = Math.Min(MaxBackoffSeconds, backoff + 1.0);
                    continue;
                }

                // A success resets the back-off and the failure count, so the next outage starts
                // again at 1 s.
                connectedBefore = true;
                connectFailures = 0;
                backoff = 1.0;

                string lost;
                try
                {
                    lost = RunConnected(tcp);
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    lost = e.Message;
                }
                catch (Exception e)
                {
                    GolfLog.Error(LogCategory, "Unexpected error on the Mevo link", e);
                    lost = e.Message;
                }
                finally
                {
                    lock (_gate)
                    {
                        // Only clear _tcp if it is still this socket, so a newer one is never
                        // dropped by mistake.
                        if (_tcp == tcp)
                            _tcp = null;
                    }
                    try { tcp.Close(); } catch (SocketException) { } catch (ObjectDisposedException) { }
                }

                // Stop closed the socket. Leave without logging a drop or setting Searching.
                if (!_running)
                    break;

                GolfLog.Info(LogCategory, "The Mevo link dropped: " + lost);
                SetState(DirectLinkState.Searching, "Lost the Mevo. Trying again.");
                // A short pause before reconnecting, so a unit that drops at once is not hammered.
                Sleep(1.0);
            }

            // Off is set on leaving the loop, including when Stop gave up waiting for the thread.
            SetState(DirectLinkState.Off, string.Empty);
        }

        /// <summary>
        /// Connect without hanging: TcpClient.Connect has no timeout, and Stop has to be able to
        /// end the wait.
        /// </summary>
        TcpClient Connect(out string error)
        {
            error = null;
            var client = new TcpClient { NoDelay = true };

            try
            {
                // BeginConnect plus WaitAny gives a bounded wait that Stop can cut short.
                var attempt = client.BeginConnect(_options.Host, _options.Port, null, null);
                int which = WaitHandle.WaitAny(new WaitHandle[] { attempt.AsyncWaitHandle, _stopped }, TimeSpan.FromSeconds(_options.ConnectTimeoutSeconds));

                // A timeout, or a Stop that woke the wait, both end up here. Any other index than
                // 0 means no connection was made.
                if (which != 0 || !_running)
                {
                    error = "no answer";
                    client.Close();
                    return null;
                }

                // EndConnect throws the real connect failure, which is caught below.
                client.EndConnect(attempt);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is ArgumentException || e is InvalidOperationException)
            {
                error = e.Message;
                client.Close();
                return null;
            }

            lock (_gate)
            {
                // Stop may have run between the connect and here. Publishing the socket then would
                // leave nothing to close it.
                if (!_running)
                {
                    client.Close();
                    return null;
                }

                _tcp = client;
            }

            return client;
        }

        /// <summary>
        /// Drive one connection until the network fails, the radar goes quiet, or Stop is called.
        /// Returns why the connection ended.
        ///
        /// The mode and tee height are reapplied only while the unit is ready for a shot; a tee
        /// change waits until it has held for the settle time.
        /// </summary>
        string RunConnected(TcpClient tcp)
        {
            NetworkStream stream = tcp.GetStream();
            Socket socket = tcp.Client;
            var splitter = new MevoFrameSplitter();
            var frames = new List<byte[]>(8);
            var buffer = new byte[8192];

            var client = new MevoClient(frame => Write(stream, frame), Now)
            {
                KeepaliveIntervalSeconds = _options.KeepaliveSeconds,
            };
            Wire(client);

            // The first setup is a full configuration with the current mode and tee height. Later
            // changes send only the mode or the tee change.
            byte mode = DesiredMode();
            MevoAvrSettings desired = _options.Avr.ModeOnly(mode);
            desired.Full = true;
            desired.TeeHeightMeters = DesiredTee();
            double appliedTee = desired.TeeHeightMeters;

            client.Handshake();
            client.ConfigureAvr(desired);
            // Always starts on the standard camera. A Fusion camera is switched on only after the
            // warm-up below.
            client.ConfigureCamera(MevoCameraConfig.Standard(), false);
            client.Arm();
            SetState(DirectLinkState.SettingUp, "Connecting to the Mevo.");

            GolfLog.Info(LogCategory, "Reached the Mevo at " + _options.Host + ":" + _options.Port.ToString() + ". Setting it up for " + MevoDetectionMode.Name(mode) + ".");

            double now0 = Now();
            double lastReceived = now0;
            double lastUsefulState = now0;

            double pendingTee = appliedTee;
            double teeChangedAt = now0;

            // Nothing to switch to when Standard is the chosen camera.
            bool cameraSettled = _options.Camera == MevoCamera.BallOnly;
            bool previewApplied = false;
            var runningCamera = MevoCameraConfig.Standard();

            while (_running)
            {
                // Wait at most 50 ms (the value is in microseconds), so Tick, the stale checks and
                // Stop still run when no data arrives.
                if (socket.Poll(50000, SelectMode.SelectRead))
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    // A read of 0 bytes means the peer closed the stream.
                    if (count <= 0)
                        return "the Mevo closed the connection.";

                    lastReceived = Now();

                    // The list is reused for each read. Frames from the last read were already
                    // handled.
                    frames.Clear();
                    splitter.Feed(buffer, count, frames);
                    foreach (var wire in frames)
                    {
                        // A bad frame is logged and skipped. It does not drop the connection.
                        if (MevoFrame.TryParse(wire, out var frame, out string reason))
                            client.Receive(frame);
                        else
                            GolfLog.Debug(LogCategory, "Unreadable message from the Mevo (" + reason + "): " + MevoCodec.Hex(wire, 64));
                    }
                }

                // Tick runs on every pass, data or not, which drives keepalives and timeouts.
                client.Tick();

                if (client.Failure != null)
                    return client.Failure;

                // The block lifts only once the unit is ready again with the preview both not
                // wanted and not applied. A shot during the preview stays refused.
                if (client.Ready && !_alignmentPreview && !previewApplied)
                    _alignmentShotBlock = false;

                double nowWake = Now();

                // The connection counts as dead after StaleSeconds with nothing received, even if
                // the socket still looks open.
                if (nowWake - lastReceived >= _options.StaleSeconds)
                    return "nothing from the Mevo for " + _options.StaleSeconds.ToString("F0") + " seconds.";

                // The camera is switched only once, when ready, after the handshake, outside a
                // preview and after the warm-up time.
                if (!_alignmentPreview && !previewApplied && !cameraSettled && client.Device != null && client.Ready
                    && nowWake - now0 >= _options.CameraWarmupSeconds)
                {
                    cameraSettled = true;
                    var wanted = CameraAfterWarmup(client.Device);
                    if (wanted != null)
                    {
                        GolfLog.Info(LogCategory, "Camera warmed up: switching to " + wanted + " for club data.");
                        client.ConfigureCamera(wanted, false);
                        runningCamera = wanted;
                        client.Arm();
                    }
                }

                // Preview changes are sent only when the unit is ready. A request made mid-shot
                // waits for the next ready pass.
                if (client.Ready && _alignmentPreview != previewApplied)
                {
                    previewApplied = _alignmentPreview;
                    client.ConfigureCamera(runningCamera, previewApplied);
                    client.Arm();
                }

                double tee = DesiredTee();
                // Restart the settle timer whenever the wanted tee changes, so a slider being
                // dragged sends nothing until it has held still for TeeSettleSeconds.
                if (!tee.Equals(pendingTee))
                {
                    pendingTee = tee;
                    teeChangedAt = nowWake;
                }

                byte wantedMode = DesiredMode();
                // A tee change is due only after it has settled. teeChanged ignores the settle
                // time, and picks the tee-change setup when a mode switch goes out anyway.
                bool teeDue = !tee.Equals(appliedTee) && nowWake - teeChangedAt >= _options.TeeSettleSeconds;
                bool teeChanged = !tee.Equals(appliedTee);
                if ((wantedMode != mode || teeDue) && client.Ready)
                {
                    if (wantedMode != mode)
                        GolfLog.Info(LogCategory, "Switching the Mevo to " + MevoDetectionMode.Name(wantedMode)
                            + (teeChanged ? ", tee height " + (tee / 0.0254).ToString("0.##", CultureInfo.InvariantCulture) + " in" : string.Empty) + ".");
                    else
                        GolfLog.Info(LogCategory, "Keeping the Mevo in " + MevoDetectionMode.Name(wantedMode)
                            + (teeChanged ? ", tee height " + (tee / 0.0254).ToString("0.##", CultureInfo.InvariantCulture) + " in" : string.Empty) + ".");

                    mode = wantedMode;
                    // A mode-only setup keeps the height already applied. If an unsettled tee
                    // change rides along with a mode switch, it is sent too and counted as
                    // applied.
                    var next = teeChanged ? _options.Avr.TeeChange(mode, tee) : _options.Avr.ModeOnly(mode);
                    if (!teeChanged)
                        next.TeeHeightMeters = appliedTee;
                    appliedTee = tee;

                    client.ConfigureAvr(next);
                    client.Arm();
                }

                // These states count as progress. Only a unit that stays out of all of them for
                // NotReadySeconds gets the connection dropped.
                if (client.Ready || client.ShotInProgress || _alignmentPreview || previewApplied || client.Device == null)
                {
                    lastUsefulState = nowWake;
                }
                else if (nowWake - lastUsefulState >= _options.NotReadySeconds)
                {
                    return "the Mevo was not ready for a shot for " + _options.NotReadySeconds.ToString("F0") + " seconds.";
                }

                UpdateState(client, mode, previewApplied);
            }

            return "the link was stopped.";
        }

        /// <summary>
        /// The camera to run once it has warmed up, or null to leave Standard running.
        /// </summary>
        MevoCameraConfig CameraAfterWarmup(MevoHandshake device)
        {
            switch (_options.Camera)
            {
                case MevoCamera.BallOnly:
                    return null;

                case MevoCamera.Fusion:
                    return MevoCameraConfig.Fusion();

                case MevoCamera.RawFusion:
                    return MevoCameraConfig.RawFusion();

                default:
                    // Follow the device: keep a Fusion camera it booted with, otherwise switch to Fusion.
                    return device.BootCamera != null && device.BootCamera.IsFusion
                        ? device.BootCamera
                        : MevoCameraConfig.Fusion();
            }
        }

        void Wire(MevoClient client)
        {
            client.HandshakeCompleted += device =>
            {
                _deviceName = device.Model;
                // An empty network name is stored as null, so callers test only for null.
                _networkName = string.IsNullOrEmpty(device.NetworkName) ? null : device.NetworkName;

                GolfLog.Info(
                    LogCategory,
                    "Connected to a " + device.Model + (_networkName != null ? " (" + _networkName + ")" : string.Empty) + ". Radar: " + device.DspInfo + ". Controller: " + device.AvrInfo + ". Camera: " + device.PiInfo
                        + ". Camera started as " + (device.BootCamera != null ? device.BootCamera.ToString() : "unknown")
                        + (device.Battery != null ? ". Battery " + device.Battery.Percent.ToString() + "%" + (device.Battery.ExternalPower ? ", charging" : string.Empty) : string.Empty)
                        + (device.Avr != null ? ". Tilt " + device.Avr.TiltDegrees.ToString("F1") + " degrees" : string.Empty) + ".");
            };

            client.Armed += () => GolfLog.Info(LogCategory, "Armed: waiting for a shot (" + client.LastArm + ").");

            client.Warning += text => GolfLog.Warn(LogCategory, text);

            client.Trigger += () =>
            {
                // Records whether the block was up at the trigger. At completion a block in force
                // then also refuses the shot.
                _shotFromAlignment = _alignmentShotBlock;
                GolfLog.Debug(LogCategory, "Ball trigger.");
            };

            client.ShotCompleted += data =>
            {
                bool alignment = _shotFromAlignment || _alignmentShotBlock;
                // Cleared before the early return, so the next shot does not inherit this flag.
                _shotFromAlignment = false;

                if (alignment)
                {
                    // The shot began or ended while the alignment preview was up: not reported.
                    return;
                }

                GolfLog.Info(LogCategory, "Shot from the Mevo: " + MevoShotReader.Describe(data));

                // The count goes up before the report is checked, so a refused report still uses a
                // number.
                int number = Interlocked.Increment(ref _shotCount);
                string name = _deviceName ?? "FlightScope Mevo";
                // The source id is the device model, or a fixed name before the handshake has
                // named it.
                Shot shot = MevoShotReader.Read(data, "OpenConnect:" + name, number, out string reason);
                if (shot == null)
                {
                    GolfLog.Warn(LogCategory, "Shot #" + number.ToString() + " not played: " + reason);
                    return;
                }

                ShotMeasured?.Invoke(shot);
            };

            client.MessageReceived += frame =>
            {
                // Orientation report (0xAA) from the controller.
                if (frame.Source != MevoBus.Avr || frame.Type != 0xAA)
                    return;

                var status = MevoRead.AvrStatus(frame.Payload);
                if (status == null)
                    return;

                _orientation = status;
                // Store the report first, then the time, so readers never see a fresh time with no
                // report.
                Interlocked.Exchange(ref _orientationAt, Stopwatch.GetTimestamp());
            };

            if (_options.LogRaw)
                client.MessageReceived += frame => GolfLog.Info(LogCategory, "RAW in  " + frame);

            client.TextReceived += (bus, text) =>
            {
                if (text.Length > 0)
                    GolfLog.Debug(LogCategory, bus.ToString() + ": " + text);
            };
        }

        /// <summary>
        /// The state row from where the conversation has got to.
        /// </summary>
        void UpdateState(MevoClient client, byte mode, bool previewApplied)
        {
            // The order matters. The handshake comes first, then the preview, which is shown as
            // Busy even when ready, so a player does not hit into it.
            if (client.Device == null)
            {
                SetState(DirectLinkState.SettingUp, "Connecting to the Mevo.");
            }
            else if (_alignmentPreview || previewApplied)
            {
                SetState(DirectLinkState.Busy, "Camera alignment open. Close the preview before playing.");
            }
            else if (client.Ready)
            {
                SetState(DirectLinkState.Ready, "Ready for a " + MevoDetectionMode.Name(mode) + " shot.");
            }
            else if (client.ShotInProgress)
            {
                SetState(DirectLinkState.Busy, "Reading the shot.");
            }
            else if (client.IsArmed)
            {
                SetState(DirectLinkState.Busy, "Getting ready for the next shot.");
            }
            else
            {
                SetState(DirectLinkState.SettingUp, "Setting up the Mevo for a " + MevoDetectionMode.Name(mode) + " shot.");
            }
        }

        void Write(NetworkStream stream, MevoFrame frame)
        {
            if (_options.LogRaw)
                GolfLog.Info(LogCategory, "RAW out " + frame);

            byte[] wire = frame.Encode();
            // Runs on the link thread inside MevoClient calls. A write failure throws out to
            // RunConnected's handler and ends the connection.
            stream.Write(wire, 0, wire.Length);
        }

        void SetState(DirectLinkState state, string detail)
        {
            detail = detail ?? string.Empty;
            // Fire StateChanged only on a real change, since UpdateState calls this on every loop
            // pass.
            if (state == _state && detail == _detail)
                return;

            _state = state;
            _detail = detail;
            StateChanged?.Invoke();
        }

        void Sleep(double seconds)
        {
            // Sleep returns early when Stop sets the event.
            if (_running)
                _stopped.WaitOne(TimeSpan.FromSeconds(seconds));
        }
    }
}
