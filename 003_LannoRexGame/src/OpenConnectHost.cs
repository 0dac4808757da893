using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    // A scene's hold on the shared OpenConnect server (see OpenConnectLink). It brings the
    // link in line with this scene's LannoRexApp settings, retries the port while it is
    // taken, forwards shots and status to this scene, and keeps the player's handedness
    // and the Mevo's tee height in step with the game.
    [DefaultExecutionOrder(-900)]
    public sealed class OpenConnectHost : MonoBehaviour
    {
        [Tooltip("Seconds between attempts to bind the port while it is in use (e.g. GSPro still running).")]
        [SerializeField] private float retrySeconds = 5f;

        [SerializeField] private LannoRexApp app;

        // This host's hold on the shared link. Null until it attaches, and again once it
        // releases it.
        private OpenConnectLink.Attachment _attachment;

        private float _nextRetryTime;
        private bool _hasStarted;
        private ClubSelection _clubs;

        // The shared server, but only while this host is attached to it.
        private LannoRex.Connectors.OpenConnectServer AttachedServer
        {
            get { return _attachment != null ? OpenConnectLink.Server : null; }
        }

        public event System.Action<LannoRex.Connectors.OpenConnectStatus> StatusChanged;

        // Whether this host is attached to a running link. Reads the attachment, not the
        // server, which may be running for another host.
        public bool IsEnabled => AttachedServer != null;

        // Whether something is bound to the port.
        public bool Listens => AttachedServer != null && AttachedServer.Listens;

        // The direct reader's state, or null while no direct reader is on.
        public LannoRex.Connectors.Direct.DirectLinkState? Direct
            => DirectLink.IsOn ? DirectLink.State : (LannoRex.Connectors.Direct.DirectLinkState?)null;

        public string DirectName => DirectMonitors.ShortName(DirectLink.Kind);

        public static CheckState Check(OpenConnectHost host, bool mock, bool guide = false)
        {
            var enabled = host != null && host.IsEnabled;
            string hitKey = KeyCaps.Now(GameAction.Hit);
            return enabled
                ? LaunchChecks.Monitor(true, host.Status, host.Endpoint, mock, host.Direct, host.DirectName, DirectLink.Detail,
                                       DirectLink.BatteryPercent, guide, hitKey)
                : LaunchChecks.Monitor(false, OpenConnectStatus.Stopped, string.Empty, mock, null, "MEVO", null, null, guide, hitKey);
        }

        // Read-throughs for the settings screen and the launch checks.
        public OpenConnectStatus Status => AttachedServer == null ? OpenConnectStatus.Stopped : AttachedServer.Status;
        public string StatusDetail => AttachedServer == null ? string.Empty : AttachedServer.StatusDetail;
        public NextShotBy NextShot => AttachedServer == null ? NextShotBy.Any : AttachedServer.NextShot;
        public string NextShotName => AttachedServer == null ? string.Empty : AttachedServer.NextShotName;
        public int ConnectionCount => AttachedServer == null ? 0 : AttachedServer.ConnectionCount;
        public string Endpoint => AttachedServer == null ? string.Empty : AttachedServer.Host + ":" + AttachedServer.Port;

        public OpenConnectServer Server => OpenConnectLink.Server;

        // The id the last device connected with.
        public string LastDeviceId => AttachedServer == null ? null : AttachedServer.LastDeviceId;

        // Start() runs once per instance; the flag tells OnEnable whether it can begin or
        // must wait for Start.
        private void Start()
        {
            _hasStarted = true;
            Begin();
        }

        private void OnEnable()
        {
            if (app != null)
            {
                app.SettingsChanged += HandleSettingsChanged;
                app.ActivePlayerChanged += HandlePlayerChanged;
            }
            if (_hasStarted)
                Begin();
        }

        // Brings the link in line with changed settings, starting the server only when the
        // link built a new one.
        private void HandleSettingsChanged()
        {
            if (_attachment == null) return;
            // Captured before Follow so a rebuilt server can be told apart from the one already
            // running; only a new server is started here, a kept one is left as it is.
            var before = OpenConnectLink.Server;
            var after = OpenConnectLink.Follow(app.Settings);
            DirectLink.Follow(app.Settings);
            if (after != null && before != after) StartServer(after);
        }

        // Attaches to whichever server the link is running for these settings. A server
        // that is already listening is left running and only gets the current handedness.
        private void Begin()
        {
            if (_attachment != null) return;

            if (app == null || app.Settings == null)
            {
                Debug.LogError("[LannoRex:OpenConnect] OpenConnectHost needs a LannoRexApp.", this);
                return;
            }

            var settings = app.Settings;
            var server = OpenConnectLink.Follow(settings);
            DirectLink.Follow(settings);
            // Attaches even when the link is off, so a later settings change can bring the server
            // up through HandleSettingsChanged, which does nothing without an attachment.
            _attachment = OpenConnectLink.Attach(app.SubmitShot, HandleStatusChanged);

            if (server == null)
            {
                GolfLog.Info("OpenConnect", "Disabled in settings.");
                return;
            }

            if (server.IsRunning)
            {
                GolfLog.Info("OpenConnect", $"Still listening on {server.Host}:{server.Port} ({server.ConnectionCount} connected).");
                server.SetHanded(HandedCode(app.ActivePlayer));
                // A server still listening from the previous scene needs no start now; the retry
                // clock is pushed out so Update does not restart it straight away if it drops.
                _nextRetryTime = Time.unscaledTime + Mathf.Max(1f, retrySeconds);
                return;
            }

            StartServer(server);
        }

        private void StartServer(LannoRex.Connectors.OpenConnectServer server)
        {
            // Handedness is set before Start so the first connection already sees the current
            // player's hand.
            server.SetHanded(HandedCode(app.ActivePlayer));
            TryStart(server);
        }

        // The profile's handedness in the code OpenConnect carries. Right-handed is the
        // default and the fallback.
        public static string HandedCode(LannoRex.Core.PlayerProfile player)
        {
            return player != null && player.handedness == Handedness.Left ? "LH" : "RH";
        }

        // A change of player is passed on to the running connection right away.
        private void HandlePlayerChanged()
        {
            var server = AttachedServer;
            if (server != null) server.SetHanded(HandedCode(app.ActivePlayer));
        }

        private void Update()
        {
            var server = AttachedServer;
            if (server == null) return;

            DirectLink.Poll(server);
            OpenConnectLink.Poll();
            FollowTeeHeight();

            // A port in use leaves the server not running; Update then tries again at most once
            // every retrySeconds, never more often than once a second.
            if (!server.IsRunning && Time.unscaledTime >= _nextRetryTime)
            {
                TryStart(server);
            }
        }

        // The Mevo's tee height follows the player and the club in play. The scene's
        // ClubSelection is found on first use; without one nothing is sent.
        private void FollowTeeHeight()
        {
            if (DirectLink.Kind != DirectMonitor.Mevo || app == null || app.Settings == null) return;
            if (_clubs == null) _clubs = FindFirstObjectByType<ClubSelection>();
            if (_clubs == null) return;
            // A null height means no tee height applies, and nothing is sent to the reader.
            var height = TeeHeights.For(app.ActivePlayer, _clubs.Current.Category, app.Settings.mevoTeeHeightMeters);
            if (height.HasValue) DirectLink.SetTeeHeight(height.Value);
        }

        // Shuts the launch monitor link down and starts it again from the current settings.
        public void Reconnect()
        {
            if (app == null || app.Settings == null) return;

            GolfLog.Info("OpenConnect", "RECONNECT: starting the launch monitor link again.");
            // The direct reader is shut down before the restart and then follows the settings
            // again, so it comes back with the rebuilt server.
            DirectLink.Shutdown();
            var server = OpenConnectLink.Restart(app.Settings);
            DirectLink.Follow(app.Settings);
            if (server != null) StartServer(server);
        }

        private void TryStart(LannoRex.Connectors.OpenConnectServer server)
        {
            // The next retry time is set before Start, so a failed bind waits a full interval
            // before Update tries again.
            _nextRetryTime = Time.unscaledTime + Mathf.Max(1f, retrySeconds);
            server.Start();
            // Polls at once so status raised by Start reaches this host in the same frame.
            OpenConnectLink.Poll();
        }

        private void HandleStatusChanged(LannoRex.Connectors.OpenConnectStatus status)
        {
            StatusChanged?.Invoke(status);
        }

        private void OnDisable()
        {
            if (app != null)
            {
                app.SettingsChanged -= HandleSettingsChanged;
                app.ActivePlayerChanged -= HandlePlayerChanged;
            }
            Release();
        }

        /// <summary>
        /// Shutdown stops the shared server and direct reader for the whole process, not just this
        /// scene's hold.
        /// </summary>
        private void OnApplicationQuit() => OpenConnectLink.Shutdown();

        private void OnDestroy() => Release();

        private void Release()
        {
            // The field is cleared before Detach so a second Release, from OnDisable then
            // OnDestroy, finds nothing to give up.
            var attachment = _attachment;
            _attachment = null;
            // The player is reset only when this host really held the live attachment; a stale
            // scene leaves the newer scene's player alone.
            if (OpenConnectLink.Detach(attachment))
                OpenConnectLink.Server?.SetPlayer(null, "DR", null);
        }
    }
}
