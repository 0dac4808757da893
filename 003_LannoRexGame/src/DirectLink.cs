using System.Runtime.InteropServices;
using LannoRex.Connectors;
using LannoRex.Connectors.Direct;
using LannoRex.Connectors.Mevo;
using LannoRex.Connectors.Nova;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Static state shared by the settings loop and the server poll: Follow decides which monitor
    /// runs, Poll decides whether it is seated on a server, and Shutdown undoes both.
    /// </summary>
    public static class DirectLink
    {
        private const string LogCategory = "MonitorLink";

        /// <summary>
        /// The folder of helper programs, that goes beside the game itself.
        /// </summary>
        public const string HelperFolder = "MonitorLink";

        /// <summary>
        /// Null whenever the link is off; every public getter checks this first, so the kind and
        /// option fields below are meaningful only while it is set.
        /// </summary>
        private static IDirectMonitor s_monitor;
        private static DirectMonitor s_kind;
        /// <summary>
        /// Only the options of the running kind are kept; Shutdown clears all three, so a change of
        /// kind always misses the SameAs check and restarts.
        /// </summary>
        private static MevoSessionOptions s_mevoOptions;
        private static LinkHelperOptions s_helperOptions;
        private static NovaSessionOptions s_novaOptions;

        // The monitor as the server knows it.
        private static volatile OpenConnectServer.LocalMonitor s_local;

        // The server the monitor was last added to.
        private static OpenConnectServer s_server;

        /// <summary>
        /// Set once per run, so Application.quitting never gets Shutdown twice however many times
        /// Begin runs.
        /// </summary>
        private static bool s_hooked;

        /// <summary>
        /// Whether the link is taking the monitor on.
        /// </summary>
        public static bool IsOn => s_monitor != null;

        /// <summary>
        /// Which monitor the link is taking on.  None, when it is off.
        /// </summary>
        public static DirectMonitor Kind => s_monitor == null ? DirectMonitor.Off : s_kind;

        /// <summary>
        /// Where the link is with it.
        /// </summary>
        public static DirectLinkState State => s_monitor == null
            ? DirectLinkState.Off
            : s_monitor.State;

        /// <summary>
        /// One line about what it is doing.
        /// </summary>
        public static string Detail => s_monitor == null
            ? string.Empty
            : s_monitor.Detail;

        /// <summary>
        /// The name the monitor gave.
        /// </summary>
        public static string DeviceName => s_monitor?.DeviceName;

        /// <summary>
        /// How full the monitor's battery is.  Null before that is known.
        /// </summary>
        public static int? BatteryPercent => s_monitor?.BatteryPercent;

        /// <summary>
        /// Whether it believes the ball is down, right now.
        /// </summary>
        public static bool BallDetected => s_monitor != null && s_monitor.BallDetected;

        // Tells when the battery has just become low.
        private static readonly BatteryWatch s_battery = new BatteryWatch();

        /// <summary>
        /// Fires once when the monitor's battery has just become low, until it is charged
        /// again.
        /// </summary>
        public static bool TakeBatteryWarning(out int percent)
        {
            var reading = BatteryPercent;
            percent = reading ?? 0;
            // The reading is passed on even while off, but no warning is reported without a
            // monitor; percent is 0 when the battery is not yet known.
            return s_monitor != null && s_battery.Observe(reading);
        }

        /// <summary>
        /// Which firmware the Nova answered with.  Null off a Nova.
        /// </summary>
        public static string Firmware => (s_monitor as NovaSession)?.Firmware;

        /// <summary>
        /// The balls hit since this was last asked.  Zero off anything but a Nova.
        /// </summary>
        public static int TakeMissedShots()
        {
            // Anything but a Nova, or no monitor at all, gives zero rather than null.
            return (s_monitor as NovaSession)?.TakeMissedShots() ?? 0;
        }

        /// <summary>
        /// Whether the monitor is a Nova.
        /// </summary>
        public static bool BallOnly => s_monitor != null
                                       && s_kind == DirectMonitor.Nova;

        /// <summary>
        /// Where the monitor is - the host for a Mevo+, the address for a Nova, and
        /// Bluetooth for the rest.
        /// </summary>
        public static string Where
        {
            get
            {
                if (s_monitor is MevoSession mevo)
                {
                    return mevo.Options.Host;
                }

                if (s_monitor is NovaSession nova)
                {
                    // The address the session found comes first, then the one typed in settings;
                    // with neither, the monitor is on the network but not yet placed.
                    return nova.Where.Length > 0
                        ? nova.Where
                        : (nova.Options.Address.Length > 0 ? nova.Options.Address : "NETWORK");
                }

                // Every monitor that is neither a Mevo+ nor a Nova is reached over Bluetooth.
                return s_monitor == null ? string.Empty : "BLUETOOTH";
            }
        }

        // Which way the Mevo+ has been tipped.  NaN off anything else.
        public static double TiltDegrees => (s_monitor as MevoSession)?.TiltDegrees ?? double.NaN;
        /// <summary>
        /// Both angles are NaN rather than zero off a Mevo+, so a level reading of 0 is not
        /// confused with no reading.
        /// </summary>
        public static double RollDegrees => (s_monitor as MevoSession)?.RollDegrees ?? double.NaN;

        /// <summary>
        /// Tells a Mevo+ how high the ball is teed.
        /// </summary>
        public static void SetTeeHeight(double meters)
        {
            (s_monitor as MevoSession)?.SetTeeHeight(meters);
        }

        /// <summary>
        /// Turns the Mevo+'s alignment preview on or off.
        /// </summary>
        public static void SetMevoAlignmentPreview(bool enabled)
        {
            (s_monitor as MevoSession)?.SetAlignmentPreview(enabled);
        }

        /// <summary>
        /// Turns the link on or off to match the settings.  Called every frame, and it
        /// restarts the link when the type or its options have just been changed.
        /// </summary>
        public static void Follow(LannoRexSettings settings)
        {
            // A null settings object turns the link off, just as None does.
            var kind = settings?.directMonitor ?? DirectMonitor.Off;
            if (kind == DirectMonitor.Off)
            {
                if (s_monitor != null)
                {
                    GolfLog.Info(LogCategory, "DIRECT LINK is off.");
                }
                Shutdown();
                return;
            }

            if (kind == DirectMonitor.Mevo)
            {
                var wanted = MevoSessionOptions.FromSettings(settings);
                // Called every frame, so an unchanged kind and options must return here; otherwise
                // the monitor would be torn down and started again each frame.
                if (s_monitor != null
                    && s_kind == kind
                    && s_mevoOptions != null
                    && s_mevoOptions.SameAs(wanted))
                {
                    return;
                }

                // The options are stored after Begin, because Begin calls Shutdown, which clears
                // them.
                Begin(kind, new MevoSession(wanted));
                s_mevoOptions = wanted;
            }
            else if (kind == DirectMonitor.Nova)
            {
                var wanted = NovaSessionOptions.FromSettings(settings);
                if (s_monitor != null
                    && s_kind == kind
                    && s_novaOptions != null
                    && s_novaOptions.SameAs(wanted))
                {
                    return;
                }

                // The handler reads DeviceName when each line arrives, so a name learned later
                // replaces the fallback.
                var session = new NovaSession(wanted, null);

                // Every line the Nova sends goes to the monitor test log.
                session.MessageReceived += line => MonitorTestLog.Shared.ObserveLine(
                    session.DeviceName ?? "Open Launch Nova",
                    line);

                Begin(kind, session);
                s_novaOptions = wanted;
            }
            else
            {
                // The helper's path is part of the compared options, so a different architecture
                // or install folder restarts the helper.
                var wanted = LinkHelperOptions.FromSettings(settings, HelperPath());
                if (s_monitor != null
                    && s_kind == kind
                    && s_helperOptions != null
                    && s_helperOptions.SameAs(wanted))
                {
                    return;
                }

                var session = new LinkHelperSession(wanted, null);

                // Every line the helper prints goes to the monitor test log.
                session.LineReceived += line => MonitorTestLog.Shared.ObserveLine(
                    "Bluetooth helper",
                    line);
                Begin(kind, session);
                s_helperOptions = wanted;
            }
        }

        /// <summary>
        /// Called while OpenConnectServer is being polled.  Adds the monitor to that
        /// server as a local player and keeps its readiness up to date.
        /// </summary>
        public static void Poll(OpenConnectServer server)
        {
            var monitor = s_monitor;
            if (monitor == null || server == null)
            {
                Detach();
                return;
            }

            // A failed monitor keeps its seat while it still has a device name, so a dropped
            // connection does not remove the player at once.
            var live = monitor.State == DirectLinkState.Searching
                       || monitor.State == DirectLinkState.SettingUp
                       || monitor.State == DirectLinkState.Ready
                       || monitor.State == DirectLinkState.Busy
                       || (monitor.State == DirectLinkState.Off
                           && monitor.DeviceName != null);
            if (!live)
            {
                Detach();
                return;
            }

            var local = s_local;
            // The player is added again when there is none yet, when the server has dropped it, or
            // when a different server is now being polled.
            if (local == null || !local.IsAttached || !ReferenceEquals(s_server, server))
            {
                Detach();

                s_server = server;
                // Both fields are set together so HandleShot on the monitor's thread sees the new
                // player as soon as it exists.
                local = s_local = server.AddLocalMonitor(
                    monitor.DeviceName,
                    monitor.SetPlayer);

                // Recorded per device name, under the same key the server uses, whenever the
                // player is added.
                if (s_kind == DirectMonitor.Omni)
                {
                    // This monitor's impact numbers are in millimetres.
                    ImpactUnitMemory.KnowMillimeters("OpenConnect:" + monitor.DeviceName);
                }
            }

            var readyGolfer = monitor.State == DirectLinkState.Ready;
            // A ball counts as detected only while the monitor is ready.
            local.SetReady(readyGolfer, readyGolfer && monitor.BallDetected);
        }

        /// <summary>
        /// Turns the link off and lets the monitor go.
        /// </summary>
        public static void Shutdown()
        {
            // The server player goes before the monitor, so no shot reaches a player whose monitor
            // is being disposed.
            Detach();

            var monitor = s_monitor;
            if (monitor == null)
            {
                return;
            }

            s_monitor = null;
            s_mevoOptions = null;
            s_helperOptions = null;
            s_novaOptions = null;

            // Unhooked before Dispose, so a shot raised while disposing does not reach HandleShot.
            monitor.ShotMeasured -= HandleShot;
            monitor.Dispose();
        }

        /// <summary>
        /// Where the packaged helper program sits, in the folder beside the game, for the
        /// architecture this process runs as.
        /// </summary>
        public static string HelperPath()
        {
            return LinkHelperFiles.PlayerPath(
                LinkHelperFiles.Current,
                Application.dataPath,
                RuntimeInformation.ProcessArchitecture);
        }

        private static void Begin(DirectMonitor kind, IDirectMonitor monitor)
        {
            // Any earlier monitor is stopped and its player removed before the new one is hooked
            // up.
            Shutdown();

            Hook();
            monitor.ShotMeasured += HandleShot;
            s_kind = kind;
            // Set before Start, so the state and shots the monitor reports while starting are
            // already visible.
            s_monitor = monitor;

            GolfLog.Info(LogCategory, "DIRECT LINK is on for the " + DirectMonitors.SentenceName(kind) + ".");
            // Started last, once the shot handler and kind are in place, so no early shot is lost
            // or credited to the old kind.
            monitor.Start();
        }

        private static void HandleShot(Shot shot)
        {
            // Read once into a local, because s_local is volatile and may be cleared by the poll
            // while this runs.
            var local = s_local;
            var named = DirectMonitors.SentenceName(s_kind);

            // Nowhere for the shot to go yet - say so.
            if (local == null)
            {
                GolfLog.Warn(LogCategory, "Shot #" + shot.ShotNumber + " from the " + named
                    + " was not played: the game had not taken the " + named + " on yet.");
                return;
            }

            // Submit returning false is the duplicate guard rejecting the shot.
            if (!local.Submit(shot))
            {
                GolfLog.Info(LogCategory, "Shot #" + shot.ShotNumber + " from the " + named
                    + " was not played: it repeated the last one, or the link had just changed.");
            }
        }

        private static void Detach()
        {
            var local = s_local;
            // The fields are cleared before Remove, so a shot arriving meanwhile finds no player
            // instead of a departing one.
            s_local = null;
            s_server = null;

            if (local == null)
            {
                return;
            }

            // Unregister immediately so the server drops the player at once.
            local.Remove();
        }

        private static void Hook()
        {
            if (s_hooked)
            {
                return;
            }

            s_hooked = true;
            Application.quitting += Shutdown;
        }

        // Nothing is carried over from the last run.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnPlay()
        {
            // With domain reload off in the editor, statics survive between play sessions; a
            // monitor left running is closed here.
            Shutdown();
        }
    }
}
