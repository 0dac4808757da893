using System;
using System.Globalization;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Composition root: owns the settings and atmosphere, and is the join point where shots from
    /// any source enter the game loop. Scene scripts talk to this rather than to specific hardware.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class LannoRexApp : MonoBehaviour
    {
        private const string LogCategory = "App";

        [SerializeField] private LannoRexConfig config;

        public event Action<Shot> ShotReceived;
        public event Action SettingsChanged;

        /// <summary>The current, live settings. Replaced wholesale by <see cref="ApplySettings(LannoRexSettings)"/>.</summary>
        public LannoRexSettings Settings { get; private set; }

        /// <summary>
        /// True when no settings file existed yet at the first launch of this play session, so the
        /// player has never seen a menu.
        /// </summary>
        public static bool FirstRun { get; set; }

        /// <summary>
        /// Clears the first-run state on every entry into play, so a previous play session's answer
        /// is not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetFirstRun()
        {
            FirstRun = false;
            s_firstRunKnown = false;
        }

        private UnityLogSink _logSink;
        private MockShotSource _mockSource;
        private ManualShotSource _manualSource;

        private static bool s_firstRunKnown;
        private SurfaceSet _fallbackSurfaces;
        private PlayerCloudSyncRunner _playerSync;
        private int _cloudChangePending; // Main-thread flag: cloud state changed; re-apply once in Update.

        /// <summary>
        /// The tuned ground surfaces from the configured library, or its built-in defaults if the
        /// library is missing.
        /// </summary>
        public SurfaceSet TunedSurfaces
        {
            get
            {
                if (config != null && config.surfaceLibrary != null && config.surfaceLibrary.surfaces != null)
                {
                    return config.surfaceLibrary.surfaces;
                }
                return _fallbackSurfaces ?? (_fallbackSurfaces = SurfaceSet.CreateDefault());
            }
        }

        /// <summary>The tuned surfaces with this round's conditions applied.</summary>
        public SurfaceSet Surfaces => SurfaceConditions.Apply(TunedSurfaces, Conditions);

        /// <summary>Raised after players are added, removed, renamed or switched, so the scene UI redraws.</summary>
        public event Action ActivePlayerChanged;

        /// <summary>The index of the player at the tee.</summary>
        public int ActivePlayerIndex { get; private set; }

        /// <summary>How many players the settings hold; never less than one.</summary>
        public int PlayerCount => Settings == null || Settings.players == null ? 1 : Math.Max(1, Settings.players.Count);

        /// <summary>The player at the tee. Never null before settings load; yields an empty profile then.</summary>
        public PlayerProfile ActivePlayer => Settings == null ? s_nobody : Settings.PlayerAt(ActivePlayerIndex);

        private static readonly PlayerProfile s_nobody = new PlayerProfile();

        public void SetActivePlayer(int index)
        {
            // With no settings or an empty list PlayerCount is one, so every index clamps to zero.
            index = Mathf.Clamp(index, 0, PlayerCount - 1);
            if (index == ActivePlayerIndex)
                return;
            ActivePlayerIndex = index;
            var who = ActivePlayer;
            GolfLog.Info(LogCategory, "Now playing: " + who.name + (who.handedness == Handedness.Left ? " (left-handed)" : string.Empty) + ".");
            // Subscribers only hear of a real switch; asking for the player already at the tee
            // returns early, and any index is first clamped into range.
            ActivePlayerChanged?.Invoke();
        }

        /// <summary>The config this app was configured with, or defaults if none was assigned.</summary>
        public LannoRexConfig Config => config;

        /// <summary>The synthetic shot source, or null while mock mode is off.</summary>
        public MockShotSource MockSource => _mockSource;

        /// <summary>The keyboard shot entry source. Always present after Awake.</summary>
        public ManualShotSource ManualSource => _manualSource;

        /// <summary>One-off conditions for the next shot, layered over the saved settings. Null is no override.</summary>
        public PlayingConditions Conditions { get; set; }

        /// <summary>
        /// The active course's elevation for this round, or null when the round isn't at a known
        /// place. See <see cref="AltitudeInEffect"/>.
        /// </summary>
        public double? PlaceAltitudeMeters { get; set; }

        /// <summary>The altitude in effect right now (for recording on a shot and for diagnostics).</summary>
        public double AltitudeInEffect => FlightEnvironment.AltitudeInEffect(Settings, PlaceAltitudeMeters);

        /// <summary>
        /// True when the saved course-altitude option is on and this round has a place altitude.
        /// </summary>
        public bool PlaysAtPlaceAltitude => Settings != null && Settings.playAtCourseAltitude && PlaceAltitudeMeters != null;

        /// <summary>The environment used to fly the next ball.</summary>
        public FlightEnvironment Environment
        {
            // Air from the saved settings with this round's conditions overlaid, plus the wind.
            get { return FlightEnvironment.FromConditions(Settings, PlaceAltitudeMeters, Conditions).WithWind(Wind); }
        }

        /// <summary>Wind direction and strength.</summary>
        public Vec3 Wind { get; set; }

        private void Awake()
        {
            _logSink = new UnityLogSink();
            DiagnosticsRing.Shared.Inner = _logSink;
            GolfLog.Sink = DiagnosticsRing.Shared;

            if (config == null)
            {
                config = ScriptableObject.CreateInstance<LannoRexConfig>();
                GolfLog.Warn(LogCategory, "No LannoRexConfig assigned; using built-in defaults. Run Tools/LannoRex/Setup/Configure Project.");
            }

            GolfLog.MinimumLevel = config.minimumLogLevel;
            // Gameplay must not stop when another window takes keyboard focus.
            Application.runInBackground = true;
            GameInput.Reset();

            // First-run detection happens before LoadSettings, which creates the file.
            if (!s_firstRunKnown)
            {
                s_firstRunKnown = true;
                // Read once per play session; later Awakes in the same session keep this answer
                // even after LoadSettings has created the file.
                FirstRun = !System.IO.File.Exists(config.SettingsPath);
            }

            // The loaded settings pass through TourWeekEntry before anything else reads them, and
            // what is written back is only the players' own part.
            Settings = TourWeekEntry.Enforce(config.LoadSettings());
            CloudService.KeepAddress(Settings);
            config.SaveSettings(TourWeekEntry.PlayersOwn(Settings));
            LocalPlayersStore.Remember(Settings);
            SkillsBestsStore.FollowLocalPlayers(Settings);
            GameControls.Follow(Settings);
            // The cloud session starts once the local stores are settled.
            Cloud = CloudService.ForSession(Settings, Application.persistentDataPath, Application.version);
            // Subscribed before the licence refresh so a change raised by that refresh is not
            // missed.
            Cloud.Changed += OnCloudChanged;
            GameLicense.RefreshAtStart(Cloud);

            _manualSource = new ManualShotSource();
            // Hand-entered shots take the same path as hardware shots, including the out-of-turn
            // check.
            _manualSource.ShotReceived += SubmitShot;
            // Needs Cloud to be set, so it must come after the cloud session is created.
            ApplyShotEntryPolicy();
            if (GetComponent<PhoneRemoteHost>() == null)
                gameObject.AddComponent<PhoneRemoteHost>();
            if (GetComponent<PuttCameraHost>() == null)
                gameObject.AddComponent<PuttCameraHost>();
            SwingCameraRig.Attach(this);
            if (GetComponent<SwingReplayPanel>() == null)
                gameObject.AddComponent<SwingReplayPanel>();

            GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Started. Open Connect {0}, direct link {6}, mock mode {1}, units {2}, altitude {3:F0} m, {4:F1} C (air density {5:F3} kg/m3).",
                Settings.openConnectEnabled ? Settings.host + ":" + Settings.port : "disabled",
                Settings.mockMode ? "on" : "off",
                Settings.units,
                Settings.altitudeMeters,
                Settings.temperatureCelsius,
                Environment.Atmosphere.Density,
                DirectLinkText(Settings)));
        }

        /// <summary>One line naming the live direct link, for the startup and settings-changed logs.</summary>
        private static string DirectLinkText(LannoRexSettings settings)
        {
            switch (settings.directMonitor)
            {
                case DirectMonitor.Mevo: return "Mevo at " + settings.mevoAddress;
                case DirectMonitor.R10: return "R10 over Bluetooth";
                case DirectMonitor.Omni: return "Omni over Bluetooth";
                case DirectMonitor.Nova: return "Nova at " + (string.IsNullOrEmpty(settings.novaAddress) ? "an address found by mDNS" : settings.novaAddress);
                default: return "off";
            }
        }

        /// <summary>
        /// Replaces the settings used for the next shot, writes them back to disk, and notifies
        /// subscribers to <see cref="SettingsChanged"/>.
        /// </summary>
        /// <returns>
        /// True if the settings were saved to disk. False means the game still uses the new values
        /// for this session, but a restart would come back on the old ones.
        /// </returns>
        public bool ApplySettings(LannoRexSettings settings)
        {
            return ApplySettings(settings, persist: true);
        }

        /// <summary>
        /// The full apply, with a choice about where the change goes.
        /// persist=false is a round-only change: the settings file and the stored player list stay
        /// untouched, so a restart comes back to the player's normal setup.
        /// </summary>
        public bool ApplySettings(LannoRexSettings settings, bool persist)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // The caller's object is cloned, so later edits to it never reach the live settings.
            settings = settings.Clone();
            settings.Sanitize();
            CloudService.KeepAddress(settings);
            settings = TourWeekEntry.Enforce(settings);
            // A cloud address change moves this device to a different server.
            bool serverChanged = !string.Equals(Settings?.cloudApiUrl, settings.cloudApiUrl, StringComparison.Ordinal);

            // Remembers the outgoing players before they are replaced, so switching away from a
            // list does not lose it.
            if (persist) LocalPlayersStore.Remember(Settings);

            Settings = settings;
            GameControls.Follow(Settings);
            if (serverChanged)
            {
                // A different server: start a fresh cloud session against it.
                if (Cloud != null) Cloud.Changed -= OnCloudChanged;
                Cloud = CloudService.ForSession(Settings, Application.persistentDataPath, Application.version);
                Cloud.Changed += OnCloudChanged;
                GameLicense.RefreshAsync(Cloud);
            }
            else
            {
                Cloud?.FollowPlayers(Settings.players);
            }
            // Runs after Cloud is settled, because the policy reads the new session's permission.
            ApplyShotEntryPolicy();

            // A round-only apply counts as saved. Both stores are written even if the first fails,
            // and the result is true only when both succeed.
            bool saved = !persist || config.SaveSettings(TourWeekEntry.PlayersOwn(settings));
            if (persist) saved = LocalPlayersStore.Remember(settings) && saved;
            GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Settings changed{0}: Open Connect {1}, direct link {6}, mock mode {2}, units {3}, altitude {4:F0} m, {5:F1} C.",
                !persist ? " (for this round only: not saved)" : (saved ? "" : " (applied for this session, but it could not be saved to disk)"),
                settings.openConnectEnabled ? settings.host + ":" + settings.port : "disabled",
                settings.mockMode ? "on" : "off",
                settings.units,
                settings.altitudeMeters,
                settings.temperatureCelsius,
                DirectLinkText(settings)));

            // A shorter player list can leave the old index past the end.
            ActivePlayerIndex = Mathf.Clamp(ActivePlayerIndex, 0, PlayerCount - 1);
            SettingsChanged?.Invoke();
            // Raised on every apply, even when the index did not change.
            ActivePlayerChanged?.Invoke();

            return saved;
        }

        private void SetMockSourceEnabled(bool enabled)
        {
            // Creating and dropping the mock source pairs subscribe with unsubscribe, so
            // SubmitShot is never attached twice.
            if (enabled && _mockSource == null)
            {
                _mockSource = new MockShotSource();
                _mockSource.ShotReceived += SubmitShot;
            }
            else if (!enabled && _mockSource != null)
            {
                _mockSource.ShotReceived -= SubmitShot;
                _mockSource = null;
            }
        }

        private void ApplyShotEntryPolicy()
        {
            // Mock and hand-entered shots only where the cloud session allows them.
            var entryAllowed = Cloud == null || Cloud.MayEnterShotsByHand;
            // Mock mode needs both the saved option and cloud permission; with no cloud session,
            // entry is allowed.
            SetMockSourceEnabled(Settings.mockMode && entryAllowed);
            if (_manualSource != null) _manualSource.Enabled = entryAllowed;
            ShotEntryAllowed = entryAllowed;
        }

        /// <summary>Cloud sign-in, licence and group state for this session; never null after Awake.</summary>
        public CloudService Cloud { get; private set; }

        /// <summary>Whether mock and hand-entered shots are currently allowed.</summary>
        public bool ShotEntryAllowed { get; private set; } = true;

        /// <summary>Synchronises the local player list with the cloud now.</summary>
        internal System.Threading.Tasks.Task<string> SyncPlayersNowAsync()
        {
            // The sync runner is created lazily on first use, here or in Update.
            return (_playerSync ?? (_playerSync = new PlayerCloudSyncRunner(this))).SyncNowAsync();
        }

        /// <summary>Moves a player slot to another cloud account.</summary>
        internal System.Threading.Tasks.Task<string> MoveAccountAsync(CloudSeat seat, int fromSlot, int toSlot, Func<bool> relink)
        {
            return (_playerSync ?? (_playerSync = new PlayerCloudSyncRunner(this))).MoveAccountAsync(seat, fromSlot, toSlot, relink);
        }

        private void OnCloudChanged()
        {
            // May be raised off the main thread, so Update applies the change.
            System.Threading.Interlocked.Exchange(ref _cloudChangePending, 1);
        }

        private void ApplyCloudChange()
        {
            var wasAllowed = ShotEntryAllowed;
            ApplyShotEntryPolicy();
            // Logged only on the transition from allowed to refused, not on every cloud change.
            if (wasAllowed && !ShotEntryAllowed)
            {
                LannoRex.Core.GolfLog.Info(LogCategory, "Mock and hand-entered shots are off: they need every player signed in to have a developer account.");
            }
            SettingsChanged?.Invoke();
        }

        /// <summary>Forwards a completed shot to subscribers. Called by the shot source connectors and by tests.</summary>
        public void SubmitShot(Shot shot)
        {
            if (shot == null) return;
            // Shots that arrive before a game is started are dropped without raising ShotRefused.
            if (PauseMenu.HomePending)
            {
                GolfLog.Info(LogCategory, "Ignored shot #" + shot.ShotNumber + ": no game started yet.");
                return;
            }
            // A shot from the wrong side of a computer turn is refused.
            if ((shot.Source == "Computer") != ComputerTurns.ComputerIsPlaying)
            {
                RefuseShot(shot);
                return;
            }
            GolfLog.Info(LogCategory, "Shot " + shot);
            ShotReceived?.Invoke(shot);
        }

        /// <summary>Raised when a shot arrives out of turn and is not scored.</summary>
        public event Action<Shot> ShotRefused;

        /// <summary>Takes a shot for anyone but the player taking turns, without scoring it.</summary>
        public void RefuseShot(Shot shot)
        {
            GolfLog.Info(LogCategory, "Shot " + shot + " refused: it is " + ActivePlayer.name + "'s turn.");
            ShotRefused?.Invoke(shot);
        }

        private void Update()
        {
            // The flag is read and cleared in one step, so a change raised during ApplyCloudChange
            // is kept for the next frame.
            if (System.Threading.Interlocked.Exchange(ref _cloudChangePending, 0) != 0)
            {
                ApplyCloudChange();
                (_playerSync ?? (_playerSync = new PlayerCloudSyncRunner(this))).Soon();
            }
            (_playerSync ?? (_playerSync = new PlayerCloudSyncRunner(this))).Tick();
            _logSink?.Flush();
        }

        private void OnDestroy()
        {
            // Every subscription drops so no callback lands on a destroyed component.
            if (_mockSource != null)
                _mockSource.ShotReceived -= SubmitShot;
            if (_manualSource != null)
                _manualSource.ShotReceived -= SubmitShot;
            if (Cloud != null)
            {
                Cloud.Changed -= OnCloudChanged;
                Cloud = null;
            }

            if (_logSink == null)
                return;

            _logSink.Flush();
            // The shared sinks are cleared only while they still point at this sink, so another
            // app's sink is left in place.
            if (ReferenceEquals(DiagnosticsRing.Shared.Inner, _logSink))
                DiagnosticsRing.Shared.Inner = null;
            if (ReferenceEquals(GolfLog.Sink, _logSink))
                GolfLog.Sink = null;
        }
    }
}
