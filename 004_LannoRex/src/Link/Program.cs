/*
 * Entry point of the helper process. Main reads the options and an optional fake-device
 * environment variable, opens the output writers and gets a Bluetooth platform. It then either
 * lists devices and exits, or builds a DeviceRunner for the chosen device and runs it on the main
 * thread, while a background thread reads player lines from standard input and posts them. All
 * JSON lines go through Output, which writes under a lock and copies each line to a log file when
 * one is given. Exit code 2 means bad options or no device, 1 means --list found no usable radio,
 * and 0 means a normal run or help.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.Direct;
using LannoRex.Link.Bluetooth;
using LannoRex.Link.Fakes;
using LannoRex.Link.Omni;
using LannoRex.Link.R10;

namespace LannoRex.Link
{
    // Home Nine's launch-monitor link, a program of its own that Home Nine starts
    // with standard input and output redirected.
    //
    // Output is JSON lines on standard output: {"t":"status"}, {"t":"shot"},
    // {"t":"log"}. Input is {"t":"player"} as the player in hand changes.
    internal static class Program
    {
        /// <summary>
        /// The runner's loop, its event handlers and the main thread all call Output; the lock
        /// keeps each line whole.
        /// </summary>
        private static readonly object s_outputLock = new object();
        private static TextWriter s_output;
        private static TextWriter s_log;

        private static int Main(string[] args)
        {
            // Invariant culture on this thread and on new ones, so numbers format and parse the
            // same under any locale, with a point and not a comma.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            string device = null;
            string name = null;
            string logPath = null;
            // Default distance in meters, passed only to the R10 client.
            double distanceMeters = 2.1;
            float? temperatureC = null, altitudeM = null;
            bool fake = false;
            double hitEvery = 0.0;
            bool listAndExit = false;
            bool fullHello = false;

            try
            {
                // Options that take a value read args[++i], so a value missing at the end (for
                // example a final "--distance-m") throws IndexOutOfRangeException, and bad numbers
                // throw FormatException; both are caught below and give exit code 2. A later
                // repeat of an option overrides an earlier one.
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--device": device = args[++i].ToLowerInvariant(); break;
                        case "--name": name = args[++i]; break;
                        case "--distance-m": distanceMeters = Double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--temperature-c": temperatureC = Single.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--altitude-m": altitudeM = Single.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--fake": fake = true; break;
                        case "--fake-every": hitEvery = Double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--log": logPath = args[++i]; break;
                        case "--list": listAndExit = true; break;
                        case "--full-hello": fullHello = true; break;
                        case "--help":
                        case "-h":
                            Usage();
                            return 0;
                        default:
                            Console.Error.WriteLine("Unknown option " + args[i] + ".");
                            Usage();
                            return 2;
                    }
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.Error.WriteLine("Could not read the options: " + e.Message);
                return 2;
            }

            // The environment can stand in for the switch.
            string fakeEnv = Environment.GetEnvironmentVariable("HOMENINE_LINK_FAKE");
            // The variable counts only when --fake was not given, and only if it parses as a
            // number, which becomes hitEvery; for example "5" turns on the fake device with
            // hitEvery 5, and non-numeric text is ignored.
            if (!fake && !String.IsNullOrWhiteSpace(fakeEnv))
            {
                double n;
                if (Double.TryParse(fakeEnv, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                {
                    fake = true;
                    hitEvery = n;
                }
            }

            // UTF-8 without a byte order mark, flushed on every write and ended with "\n", so each
            // line reaches the reading process at once and looks the same on every system.
            s_output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            // The log file is appended to, not replaced.
            if (logPath != null)
                s_log = new StreamWriter(logPath, true, new UTF8Encoding(false)) { AutoFlush = true };

            string bluetoothUnavailable;
            // The code below treats a null platform as having no Bluetooth and uses
            // bluetoothUnavailable as the reason.
            IBluetoothPlatform bluetooth = Platforms.Create(out bluetoothUnavailable);

            // --list is handled before the device check, so it needs no --device.
            if (listAndExit)
            {
                return List(bluetooth, bluetoothUnavailable).GetAwaiter().GetResult();
            }

            // A missing --device leaves device null, which also ends up here.
            if (device != "r10" && device != "omni")
            {
                Console.Error.WriteLine("Say which device: --device r10 or --device omni.");
                return 2;
            }

            using (var stop = new CancellationTokenSource())
            {
                // Setting e.Cancel keeps the process alive on Ctrl+C, so the runner can wind down
                // and the final Off status still gets written.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };

                // The transport factory runs once per connection attempt. Because ?? binds tighter
                // than ?:, a null platform or a null transport from it falls back to
                // UnavailableTransport. The R10 client ignores the player argument; the Omni
                // client is given it.
                DeviceRunner runner = device == "r10"
                    ? new DeviceRunner(
                        () => fake ? (IDeviceTransport)new FakeR10Transport { HitEvery = hitEvery }
                                   : (IDeviceTransport)bluetooth?.R10(name) ?? new UnavailableTransport(bluetoothUnavailable),
                        (t, p) => new R10Client(t.Write, t.WriteRegister, distanceMeters, temperatureC, altitudeM, fullHello),
                        Output, "Garmin Approach R10", "R10")
                    : new DeviceRunner(
                        () => fake ? (IDeviceTransport)new FakeOmniTransport { HitEvery = hitEvery }
                                   : (IDeviceTransport)bluetooth?.Omni(name) ?? new UnavailableTransport(bluetoothUnavailable),
                        (t, p) => new OmniClient(t.Write, p),
                        Output, "Square Golf Omni", "Omni");

                // A background thread, so a read blocked on standard input does not keep the
                // process alive once Main returns.
                new Thread(() => ReadInput(runner, stop))
                {
                    IsBackground = true,
                    Name = "input"
                }.Start();

                // If the version is null, the ?. yields null and the concatenation simply leaves
                // it out.
                Version version = typeof(Program).Assembly.GetName().Version;
                Output(LinkMessages.Log(
                    "info",
                    "Home Nine link " + version?.ToString() + " for the "
                        + (device == "r10" ? "R10" : "Omni")
                        + (fake ? ", pretend device." : bluetooth != null ? ", through " + bluetooth.Name + "." : ".")));
                try
                {
                    // Blocks the main thread until the runner stops.
                    runner.RunAsync(stop.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                }
                // Written directly rather than through the runner's Emit, so the Off line is
                // always printed at the end.
                Output(LinkMessages.Write(new LinkStatus { State = DirectLinkState.Off, Detail = "Stopped." }));
            }
            return 0;
        }

        // Reads standard input until it closes, then stops the helper.
        private static void ReadInput(DeviceRunner runner, CancellationTokenSource stop)
        {
            // Lines that fail to parse, and messages that are not player messages, are skipped
            // without a word. The end of input or an IOException both lead to stopping the runner.
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    LinkMessage message;
                    string error;
                    if (!LinkMessages.TryRead(line, out message, out error)) continue;
                    if (message.Kind == LinkMessageKind.Player) runner.Post(message.Player);
                }
            }
            catch (IOException)
            {
                // The game went away; stop.
            }
            // The source may already be disposed if Main has left its using block; that case is
            // ignored.
            try { stop.Cancel(); } catch (ObjectDisposedException) { }
        }

        private static void Output(string line)
        {
            lock (s_outputLock)
            {
                s_output.WriteLine(line);
                // Log lines carry local time to the millisecond ahead of the JSON.
                if (s_log != null) s_log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line);
            }
        }

        /// <summary>
        /// With no platform, or a radio problem reported, the reason is logged as a warning and the
        /// exit code is 1; otherwise each text from ListAsync is logged as info and the exit code
        /// is 0.
        /// </summary>
        private static async Task<int> List(IBluetoothPlatform bluetooth, string unavailable)
        {
            string problem = bluetooth == null ? unavailable : await bluetooth.RadioProblemAsync(CancellationToken.None);
            if (problem != null)
            {
                Output(LinkMessages.Log("warn", problem));
                return 1;
            }
            await bluetooth.ListAsync(text => Output(LinkMessages.Log("info", text)), 10, CancellationToken.None);
            return 0;
        }

        private static void Usage()
        {
            // Written with Console directly, not through Output, so the help is plain text and not
            // JSON.
            Console.WriteLine("HomeNineLink --device r10|omni [--name NAME] [--distance-m 2.1] [--temperature-c C] [--altitude-m M]");
            Console.WriteLine("             [--full-hello] [--fake] [--fake-every SECONDS] [--log PATH]");
            Console.WriteLine("HomeNineLink --list");
            Console.WriteLine("Prints one JSON line per status, shot and log line. Reads the player in hand, one JSON line each, from its input.");
            Console.WriteLine("The R10 must be paired with this computer first; the Omni is never paired. --fake uses a pretend device.");
            Console.WriteLine("--name is a paired or advertised name; on a Mac it can also be the identifier --list shows.");
            Console.WriteLine("--distance-m is the R10's distance behind the ball. --full-hello tries 10over's R10 hello instead of gsp-r10-adapter's.");
        }
    }
}
