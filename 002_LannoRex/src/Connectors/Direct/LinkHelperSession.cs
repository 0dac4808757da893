/*
 * Runs the Bluetooth helper as a child process on a background thread and starts it again whenever
 * it exits, turning each line it prints into events. Start launches the thread. Run then loops: it
 * starts the helper, sends it the current player, and passes each output line to Handle until the
 * output ends, then waits with a doubling delay and starts the helper again. SetPlayer may be
 * called from any thread, because the player and the live process are swapped under one lock, so
 * the player reaches the current helper and each later one. Dispose clears the running flag, stops
 * the helper so its output ends, and waits briefly for the thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LannoRex.Core;
using Architecture = System.Runtime.InteropServices.Architecture;

namespace LannoRex.Connectors.Direct
{
    // Runs the Bluetooth helper and keeps it running: the game gives it the player
    // and takes back shots and status, and the helper is started again when it stops.
    public sealed class LinkHelperSession : IDirectMonitor, IDisposable
    {
        /// <summary>
        /// Used both as the log category and as the name of the background thread.
        /// </summary>
        private const string LogCategory = "MonitorLink";

        /// <summary>
        /// Raised whenever SetState changes the state or the detail. From Start and Dispose it
        /// fires on the caller's thread; otherwise it fires on the session thread.
        /// </summary>
        public event Action StateChanged;
        /// <summary>
        /// Raised on the session thread for each shot that LinkShotReader accepts. Rejected shots
        /// are only logged.
        /// </summary>
        public event Action<Shot> ShotMeasured;
        // Every line the helper writes, as it arrives.
        public event Action<string> LineReceived;

        public LinkHelperOptions Options { get { return _options; } }
        public DirectLinkState State { get { return _state; } }
        public string Detail { get { return _detail; } }
        public string DeviceName { get { return _deviceName; } }
        /// <summary>
        /// Both come from the latest status line and keep their last value across helper restarts
        /// until a new status arrives.
        /// </summary>
        public bool BallDetected { get; private set; }
        public int? BatteryPercent { get; private set; }

        private readonly LinkHelperOptions _options;
        private readonly Func<LinkHelperOptions, ILinkHelperProcess> _launch;
        /// <summary>
        /// True when no launch function was given, so the real executable is run and its file must
        /// exist. A supplied function replaces HelperProcess.Start, and the file check is skipped.
        /// </summary>
        private readonly bool _realHelper;

        private Thread _thread;
        /// <summary>
        /// volatile so the session thread sees Dispose clear it while it sleeps, reads or loops.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Guards _process and _player together, so SetPlayer and Run agree on which helper has
        /// been given which player.
        /// </summary>
        private readonly object _lock = new object();
        private ILinkHelperProcess _process;
        private LinkPlayer _player;
        /// <summary>
        /// Counts shots across helper restarts; the numbering is never reset.
        /// </summary>
        private int _shots;

        private DirectLinkState _state;
        private string _detail = string.Empty;
        private string _deviceName;

        public LinkHelperSession(LinkHelperOptions options, Func<LinkHelperOptions, ILinkHelperProcess> launch = null)
        {
            _options = options ?? throw new ArgumentNullException("options");
            _realHelper = launch == null;
            _launch = launch ?? HelperProcess.Start;
        }

        public void Start()
        {
            // A second Start while running does nothing. After Dispose, Start runs a fresh thread.
            if (_running) return;
            _running = true;
            // Set before the thread starts, so listeners see Searching at once.
            SetState(DirectLinkState.Searching, "Starting the Bluetooth link.");
            // A background thread, so an undisposed session does not keep the process alive at
            // exit.
            _thread = new Thread(Run) { IsBackground = true, Name = LogCategory };
            _thread.Start();
        }

        public void SetPlayer(string handed, string club, double? distanceToTargetMeters)
        {
            // Anything but "LH" is sent as right-handed, and a null or empty club is sent as "DR".
            LinkPlayer player = new LinkPlayer
            {
                Handed = handed == "LH" ? "LH" : "RH",
                Club = string.IsNullOrEmpty(club) ? "DR" : club,
                DistanceToTargetMeters = distanceToTargetMeters
            };

            ILinkHelperProcess process;
            // The player is stored even when no helper is running, so Run sends it to the next
            // helper it starts.
            lock (_lock)
            {
                _player = player;
                process = _process;
            }

            // Written outside the lock. HelperProcess.WriteLine has its own lock and returns false
            // rather than throwing when the pipe has closed; that result is ignored here.
            if (process != null) process.WriteLine(LinkMessages.Write(player));
        }

        public void Dispose()
        {
            // Cleared first, so Run leaves its loop instead of starting another helper, whether it
            // is sleeping or reading.
            _running = false;

            ILinkHelperProcess process;
            lock (_lock) process = _process;
            // Stopping the helper ends its output, which makes the blocking ReadLine in Run return
            // null.
            if (process != null) process.Stop();

            Thread thread = _thread;
            // A thread cannot finish while it waits on itself, so Dispose called from a handler on
            // the session thread skips the wait.
            if (thread != null && thread != Thread.CurrentThread) thread.Join(3000);

            // Off is set only here; Handle maps a helper's own Off to Searching.
            SetState(DirectLinkState.Off, string.Empty);
        }

        private void Run()
        {
            // The wait before the next restart. With RestartSeconds 2 and MaxRestartSeconds 30, it
            // goes 2, 4, 8, 16, 30, 30 across repeated stops or failed launches.
            double delay = _options.RestartSeconds;
            string which = _options.Device == "omni" ? "Omni" : "R10";

            while (_running)
            {
                // Checked on each round, so a helper file restored while the game runs is picked
                // up within 10 seconds. This wait does not change the backoff.
                if (_realHelper && !File.Exists(_options.ExecutablePath))
                {
                    SetState(DirectLinkState.Searching,
                        "The Bluetooth helper is missing (" + Path.GetFileName(_options.ExecutablePath) + " in the " + LinkHelperFiles.Folder + " folder). Reinstall the game.");
                    GolfLog.Warn(LogCategory, "No Bluetooth helper at " + _options.ExecutablePath + ".");
                    if (!Sleep(10)) break;
                    continue;
                }

                ILinkHelperProcess process;
                try
                {
                    process = _launch(_options);
                }
                catch (Exception ex)
                {
                    // A launch that throws is treated like a stop: wait, then double the delay.
                    GolfLog.Warn(LogCategory, "The Bluetooth helper did not start: " + ex.Message);
                    SetState(DirectLinkState.Searching, "The Bluetooth helper did not start. Trying again.");
                    if (!Sleep(delay)) break;
                    delay = Math.Min(delay * 2, _options.MaxRestartSeconds);
                    continue;
                }

                GolfLog.Info(LogCategory, "Started the Bluetooth helper for the " + which + ": " + _options.Arguments());

                LinkPlayer player;
                lock (_lock)
                {
                    // Published before the player is sent, so a concurrent SetPlayer writes
                    // straight to this helper.
                    _process = process;
                    player = _player;
                }

                // Dispose may have read _process while it was still null, and so had nothing to
                // stop; this stops the new helper in its place.
                if (!_running)
                {
                    lock (_lock) _process = null;
                    process.Stop();
                    process.Dispose();
                    break;
                }

                // _player and _process change under one lock, so a player set during the launch
                // reaches this helper either here or from SetPlayer. It may arrive twice, but it
                // always arrives.
                if (player != null) process.WriteLine(LinkMessages.Write(player));

                // The start time of this run, used below to reset the delay.
                DateTime started = DateTime.UtcNow;
                // ReadLine blocks until a line arrives and returns null when the helper's output
                // ends, whether the helper exited or was stopped.
                try
                {
                    string line;
                    while ((line = process.ReadLine()) != null) Handle(line);
                }
                catch (Exception ex)
                {
                    // An exception from reading, or from Handle and its listeners, ends this run
                    // and leads to a restart like an ordinary stop.
                    GolfLog.Warn(LogCategory, "Reading the Bluetooth helper failed: " + ex.Message);
                }

                // Cleared before stopping, so SetPlayer no longer finds this helper.
                lock (_lock) _process = null;
                process.Stop();
                process.Dispose();

                // A stop caused by Dispose ends here, without the wait or the log line.
                if (!_running) break;

                // A helper that ran for a while is started again after the shortest wait.
                if ((DateTime.UtcNow - started).TotalSeconds > 60) delay = _options.RestartSeconds;

                GolfLog.Warn(LogCategory, "The Bluetooth helper stopped. Starting it again in " + delay.ToString("0", CultureInfo.InvariantCulture) + " s.");
                SetState(DirectLinkState.Searching, "The Bluetooth link stopped. Starting it again.");
                if (!Sleep(delay)) break;
                // Doubled after each wait and capped at MaxRestartSeconds.
                delay = Math.Min(delay * 2, _options.MaxRestartSeconds);
            }
        }

        /// <summary>
        /// Runs on the session thread for each output line, in the order the lines arrive.
        /// </summary>
        private void Handle(string line)
        {
            LinkMessage message;
            string error;

            try
            {
                // Every line goes to LineReceived first, even a line that fails to parse. A
                // listener's exception is logged, and the line is still handled.
                if (LineReceived != null) LineReceived(line);
            }
            catch (Exception ex)
            {
                GolfLog.Debug(LogCategory, "A line listener failed: " + ex.Message);
            }

            if (!LinkMessages.TryRead(line, out message, out error))
            {
                GolfLog.Debug(LogCategory, "Passed over a line from the helper (" + error + "): " + line);
                return;
            }

            // A Player message has no case here and is ignored.
            switch (message.Kind)
            {
                case LinkMessageKind.Status:
                    LinkStatus status = message.Status;
                    // An empty device name keeps the last name known.
                    if (!string.IsNullOrEmpty(status.Device)) _deviceName = status.Device;
                    BallDetected = status.BallDetected;
                    BatteryPercent = status.BatteryPercent;
                    // Off is kept for a disposed session, so a helper that reports Off shows as
                    // Searching while the session still runs.
                    SetState(status.State == DirectLinkState.Off ? DirectLinkState.Searching : status.State, status.Detail);
                    break;

                case LinkMessageKind.Shot:
                    // Numbers start at 1 and count every shot, including shots that are not
                    // played.
                    int n = Interlocked.Increment(ref _shots);
                    // For example "OpenConnect:" followed by the name from the last status, or
                    // "OpenConnect:Bluetooth monitor" before any status has named the device.
                    string monitor = "OpenConnect:" + (_deviceName ?? "Bluetooth monitor");
                    string why;
                    Shot shot = LinkShotReader.Read(message.Shot, monitor, n, out why);

                    // The log gets the shot as the monitor sent it, whatever happened
                    // to it in here.
                    GolfLog.Info(LogCategory, "Shot #" + n + " as sent: " + message.Shot.Raw);

                    // A null shot comes with the reason in why.
                    if (shot == null)
                    {
                        GolfLog.Info(LogCategory, "Shot #" + n + " was not played: " + why);
                        break;
                    }

                    if (ShotMeasured != null) ShotMeasured(shot);
                    break;

                case LinkMessageKind.Log:
                    // warn and error are logged as warnings and debug as debug. Any other level,
                    // including a missing one (read as info), is logged as info.
                    switch (message.LogLevel)
                    {
                        case "warn":
                        case "error":
                            GolfLog.Warn(LogCategory, message.LogText);
                            break;
                        case "debug":
                            GolfLog.Debug(LogCategory, message.LogText);
                            break;
                        default:
                            GolfLog.Info(LogCategory, message.LogText);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Repeating the same state and detail does nothing, so steady status lines do not flood
        /// the log or StateChanged. A change in the detail alone still counts.
        /// </summary>
        private void SetState(DirectLinkState state, string detail)
        {
            detail = detail ?? string.Empty;
            if (_state == state && _detail == detail) return;

            _state = state;
            _detail = detail;

            // Off is not logged.
            if (state != DirectLinkState.Off) GolfLog.Info(LogCategory, state + ": " + detail);
            if (StateChanged != null) StateChanged();
        }

        // Sleeps while still able to notice that the session is being stopped.
        private bool Sleep(double seconds)
        {
            // Checks the flag every 50 ms, so Dispose is noticed within about that long. Returns
            // false once the session has stopped.
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (_running && DateTime.UtcNow < until) Thread.Sleep(50);
            return _running;
        }

        // The helper as a child process. Its standard output is read a line at a time
        // and its standard input is closed when the game has finished with it.
        private sealed class HelperProcess : ILinkHelperProcess, IDisposable
        {
            private readonly Process _process;
            private readonly object _writeLock = new object();

            private HelperProcess(Process process)
            {
                _process = process;
            }

            public static ILinkHelperProcess Start(LinkHelperOptions options)
            {
                // The arguments come from LinkHelperOptions.Arguments, and the working folder is
                // the executable's own folder.
                ProcessStartInfo info = new ProcessStartInfo(options.ExecutablePath, options.Arguments())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(options.ExecutablePath) ?? string.Empty
                };

                Process process = new Process { StartInfo = info };
                // Standard error is read in the background and each non-empty line is logged as a
                // warning. This keeps that pipe drained while standard output is read line by
                // line.
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data)) GolfLog.Warn(LogCategory, "Helper: " + e.Data);
                };

                process.Start();
                process.BeginErrorReadLine();

                return new HelperProcess(process);
            }

            public string ReadLine()
            {
                // Returns null at the end of the stream, which ends the read loop in Run.
                return _process.StandardOutput.ReadLine();
            }

            public bool WriteLine(string line)
            {
                // Serialises writes from SetPlayer's thread and the session thread, and keeps Stop
                // from closing the input in the middle of a write.
                lock (_writeLock)
                {
                    try
                    {
                        _process.StandardInput.WriteLine(line);
                        _process.StandardInput.Flush();
                        return true;
                    }
                    catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ObjectDisposedException)
                    {
                        // A closed pipe, or a process that has already exited or been disposed,
                        // reports false instead of throwing.
                        return false;
                    }
                }
            }

            public void Stop()
            {
                lock (_writeLock)
                {
                    // Closing the input gives the helper end-of-file on its standard input.
                    try { _process.StandardInput.Close(); }
                    catch (Exception) { }
                }

                try
                {
                    // Gives the helper 1.5 s to exit on its own before it is killed. Errors from a
                    // process that has already exited or been disposed are ignored.
                    if (!_process.WaitForExit(1500)) _process.Kill();
                }
                catch (Exception) { }
            }

            public void Dispose()
            {
                _process.Dispose();
            }
        }
    }
}
