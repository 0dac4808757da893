/*
 * Holds the program's saved user settings as one JSON-serializable object whose field initializers
 * are the defaults, plus a golfer's named outfit and a fixed set of outfit palettes. After
 * settings are read, Sanitize puts every undefined enum value back to its default, clamps numbers,
 * repairs the player list and ports, and reports whether anything changed so the caller knows to
 * write the file again. Clone makes a copy whose player list, swing camera and control overrides
 * can be edited without touching the source. PlayerAt always hands back a usable profile, even for
 * an empty list or an index out of range.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Core {
    /// <summary>
    /// Sanitize and Clone rely on these public fields being freely assignable, so a loaded file may
    /// leave any of them null, out of range or outside its enum until Sanitize has run.
    /// </summary>
    [System.Serializable]
    public sealed class LannoRexSettings {
        /// <summary>
        /// Sanitize lifts any other stored settingsVersion to this value, and for files below it
        /// fills in an empty cloud address first, so raising this number reruns that upgrade for
        /// every existing file.
        /// </summary>
        public const int CurrentVersion = 2;
        public const string DefaultHost = "127.0.0.1";
        public const int DefaultPort = 921;
        public const double DefaultTemperatureCelsius = 25.0;
        public const string DefaultMevoAddress = "192.168.2.1";
        public const double DefaultMevoDistanceMeters = 2.4384;
        public const double DefaultMevoTeeHeightMeters = 0.0381;
        public const double DefaultMevoMinTrackPercent = 80.0;
        public const double DefaultR10DistanceMeters = 2.1336;

        /// <summary>
        /// Starts at CurrentVersion for new settings; only a loaded file can carry a different
        /// value, which Sanitize uses and then overwrites.
        /// </summary>
        public int settingsVersion = CurrentVersion;
        public string host = DefaultHost;
        public int port = DefaultPort;
        public bool openConnectEnabled = true;
        public bool logRawMessages = false;
        /// <summary>
        /// StringEnumConverter stores the enum by its member name instead of its number; fields
        /// without it, such as roundFormat, wind and tees, are stored as numbers.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PuttCamera puttCamera = PuttCamera.OnTop;
        public string puttCameraWindow = "Putting View: Press q to exit / a for adv. settings";
        public SwingCameraSettings swingCamera = new SwingCameraSettings();
        public bool mockMode = true;

        // How this computer talks to the launch monitor. GSPro OpenConnect is the hands-off
        // choice for most players; the rest talk to the monitor directly.
        [JsonConverter(typeof(StringEnumConverter))]
        public DirectMonitor directMonitor = DirectMonitor.Off;
        public string mevoAddress = DefaultMevoAddress;
        public string novaAddress = string.Empty;
        public string novaSerial = string.Empty;
        public double mevoDistanceMeters = DefaultMevoDistanceMeters;
        public double mevoTeeHeightMeters = DefaultMevoTeeHeightMeters;
        public double mevoSurfaceHeightMeters = 0.0;
        /// <summary>
        /// Guide X and Y are the centre of the guide box and Width and Height its size, all as
        /// fractions of the preview; Sanitize narrows the allowed centre so the whole box stays
        /// inside 0 to 1.
        /// </summary>
        public double mevoGuideX = 0.5;
        public double mevoGuideY = 0.7;
        public double mevoGuideWidth = 0.2;
        public double mevoGuideHeight = 0.15;
        public double mevoPreviewZoom = 1.0;
        public double mevoPreviewBrightness = 1.0;
        public bool screenAlignmentEnabled = false;
        public bool showAimLine = true;
        public bool showPuttAimLine = true;
        public double screenBallDistanceMeters = 3.048;
        public double screenImageWidthMeters = 3.6576;
        /// <summary>
        /// Sanitize keeps the hitting point between 0.05 and 0.95 across and between 0 and 0.4 down
        /// the screen.
        /// </summary>
        public double screenHittingX = 0.5;
        public double screenHittingY = 0.04;
        public double mevoMinTrackPercent = DefaultMevoMinTrackPercent;

        [JsonConverter(typeof(StringEnumConverter))]
        public MevoBall mevoBall = MevoBall.Standard;
        [JsonConverter(typeof(StringEnumConverter))]
        public MevoCamera mevoCamera = MevoCamera.Auto;
        [JsonConverter(typeof(StringEnumConverter))]
        public MevoModes mevoModes = MevoModes.Automatic;

        public double r10DistanceMeters = DefaultR10DistanceMeters;

        /// <summary>The monitor's Bluetooth name. Empty chooses automatically.</summary>
        public string bluetoothDeviceName = string.Empty;

        /// <summary>The launch monitor, if any, that GSPro says it reads.</summary>
        public string launchMonitorId = "unknown";

        /// <summary>ObnoRel Cloud, which rounds are sent to. Empty means this machine works alone.</summary>
        public string cloudApiUrl = "https://obnorel.example";

        public bool closestToPin = true;
        public bool longDrive = true;
        public RoundFormat roundFormat = RoundFormat.StrokePlay;
        [JsonConverter(typeof(StringEnumConverter))]
        public RoundScoring scoring = RoundScoring.Gross;
        public int teamPairing = 1;
        [JsonConverter(typeof(StringEnumConverter))]
        public TeamPlay teamPlay = TeamPlay.Match;
        [JsonConverter(typeof(StringEnumConverter))]
        public MulliganRule mulligans = MulliganRule.On;
        [JsonConverter(typeof(StringEnumConverter))]
        public MaxScoreRule maxScore = MaxScoreRule.Off;
        [JsonConverter(typeof(StringEnumConverter))]
        public OutOfBoundsRule outOfBounds = OutOfBoundsRule.StrokeAndDistance;
        public bool cloudAutoSubmitRounds = true;
        public bool fatShotPenalty = true;
        public bool ambientOcclusion = true;
        [JsonConverter(typeof(StringEnumConverter))]
        public GreenEdges greenEdges = GreenEdges.Soft;
        [JsonConverter(typeof(StringEnumConverter))]
        public GroundDetail groundDetail = GroundDetail.Detailed;
        [JsonConverter(typeof(StringEnumConverter))]
        public WindowMode windowMode = WindowMode.Borderless;
        /// <summary>
        /// Zero in both means no fixed size; Sanitize resets both to zero when either is positive
        /// but the pair falls outside 640x360 to 7680x4320.
        /// </summary>
        public int screenWidth = 0;
        public int screenHeight = 0;
        public bool vSync = true;
        /// <summary>
        /// Zero is the value Sanitize falls back to when FrameRateLimits.IsChoice rejects the
        /// stored number.
        /// </summary>
        public int frameRateLimit = 0;
        [JsonConverter(typeof(StringEnumConverter))]
        public GraphicsQuality graphicsQuality = GraphicsQuality.High;
        [JsonConverter(typeof(StringEnumConverter))]
        public LightingStyle lighting = LightingStyle.Natural;
        [JsonConverter(typeof(StringEnumConverter))]
        public TextSize textSize = TextSize.Normal;
        public bool showClubData = true;
        public bool puttRead = true;
        [JsonConverter(typeof(StringEnumConverter))]
        public PuttGuide puttGuide = PuttGuide.AimPole;
        [JsonConverter(typeof(StringEnumConverter))]
        public GreenGridMode greenGrid = GreenGridMode.Auto;
        [JsonConverter(typeof(StringEnumConverter))]
        public ShotGrading shotGrades = ShotGrading.MyGame;
        [JsonConverter(typeof(StringEnumConverter))]
        public ImpactUnit faceImpactUnits = ImpactUnit.Auto;
        [JsonConverter(typeof(StringEnumConverter))]
        public DistanceUnit units = DistanceUnit.Yards;
        public double altitudeMeters = 0.0;
        public bool playAtCourseAltitude = true;
        /// <summary>Air temperature, °C.</summary>
        public double temperatureCelsius = DefaultTemperatureCelsius;
        public bool soundEnabled = true;
        public double soundVolume = 0.7;
        public double effectsVolume = 1.0;
        public double ambienceVolume = 1.0;
        public double crowdVolume = 1.0;
        [JsonConverter(typeof(StringEnumConverter))]
        public StrikeSound strikeSound = StrikeSound.NotForMySwings;
        public bool crowdSounds = true;
        public bool arcadeMusic = true;
        public double musicVolume = 1.0;
        public bool gallery = true;
        public bool autoReplay = true;
        public bool tracerNumbers = true;
        public bool monitorButton = true;
        public bool broadcastFocus = true;

        /// <summary>The putt a hole ends with is conceded inside this length.</summary>
        public const double DefaultGimmeMeters = 0.9144;
        /// <summary>No gimme is longer than twenty feet.</summary>
        public const double MaxGimmeMeters = 6.096;
        public double gimmeDistanceMeters = DefaultGimmeMeters;
        public bool golferEnabled = true;
        public bool liePenalties = true;
        public bool unevenLies = true;
        public WindLevel wind = WindLevel.Light;
        [JsonConverter(typeof(StringEnumConverter))]
        public WeatherSource weather = WeatherSource.Chosen;
        [JsonConverter(typeof(StringEnumConverter))]
        public SkyCondition sky = SkyCondition.PartlyCloudy;
        [JsonConverter(typeof(StringEnumConverter))]
        public DayTime dayTime = DayTime.Afternoon;
        [JsonConverter(typeof(StringEnumConverter))]
        public GreenSpeed greens = GreenSpeed.Medium;
        [JsonConverter(typeof(StringEnumConverter))]
        public Firmness firmness = Firmness.Normal;
        [JsonConverter(typeof(StringEnumConverter))]
        public PinChoice pins = PinChoice.Usual;
        public TeeSet tees = TeeSet.Middle;

        /// <summary>Up to four people play. One is the usual default.</summary>
        public const int MaxPlayers = 4;

        /// <summary>
        /// Replace makes Json.NET build a new list from the file; by default it would add the
        /// loaded players to this list and keep the default profile in front of them.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<PlayerProfile> players = new List<PlayerProfile> { new PlayerProfile() };

        [JsonConverter(typeof(StringEnumConverter))]
        public ComputerPace computerPace = ComputerPace.Normal;
        [JsonConverter(typeof(StringEnumConverter))]
        public CaddieMode caddie = CaddieMode.Advice;
        /// <summary>Shots a range session gives each turn in beat-the-computer games.</summary>
        public int rangeShotsPerTurn = 1;
        /// <summary>Shots a player has at each target in Hit & Score; the one nearest wins its points.</summary>
        public int skillsShotsPerTurn = 1;
        /// <summary>The level of blast games, 0-7.</summary>
        public int blastLevel = 0;
        [JsonConverter(typeof(StringEnumConverter))]
        public KeyLayout keyLayout = KeyLayout.HomeNine;
        /// <summary>
        /// Replace, as for players, stops loaded overrides from being appended to the default empty
        /// list object and gives the file's list as it stands.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<ControlOverride> controlOverrides = new List<ControlOverride>();

        /// <summary>
        /// When on, the launch-monitor control channel listens for phone and tablet apps too. It never
        /// shares the monitor port.
        /// </summary>
        public const int DefaultPhoneRemotePort = 4922;
        public bool phoneRemote = false;
        public int phoneRemotePort = DefaultPhoneRemotePort;

        /// <summary>
        /// Worked out from two saved fields and never written to the file itself.
        /// </summary>
        [JsonIgnore]
        public bool MonitorLinkOn {
            get {
                // True when OpenConnect is on or any direct monitor other than Off is chosen, so
                // either path alone counts as a link.
                return openConnectEnabled || directMonitor != DirectMonitor.Off;
            }
        }

        /// <summary>
        /// A self-hosted cloud cannot know who anyone is, so their answers to it mean nothing to
        /// ObnoRel Cloud.
        /// </summary>
        public bool KeepToMakersCloud() {
            // An empty address or the default one leaves everything as it is and returns false, so
            // nothing is cleared.
            if (string.IsNullOrEmpty(cloudApiUrl) || string.Equals(cloudApiUrl, "https://obnorel.example", StringComparison.Ordinal))
                return false;
            // Any other address is swapped for the default before the account fields are cleared,
            // and true tells the caller the settings changed.
            cloudApiUrl = "https://obnorel.example";
            // A self-hosted cloud cannot say who a person is, and another account's proof is not this one's.
            if (players != null)
                foreach (PlayerProfile p in players)
                    if (p != null) { p.accountId = null; p.accountName = null; }
            return true;
        }

        public LannoRexSettings Clone() {
            // MemberwiseClone copies every value field and every reference; strings are immutable
            // and can be shared, but the lists and the swing camera would be shared too, so they
            // are rebuilt below.
            LannoRexSettings result = (LannoRexSettings)MemberwiseClone();
            // Each player is cloned one by one; a null slot stays null, so the copy has the same
            // count and order as the source.
            result.players = new List<PlayerProfile>();
            if (players != null)
                foreach (PlayerProfile player in players)
                    result.players.Add(player != null ? player.Clone() : null);
            // A missing swing camera becomes a fresh default in the copy, so the copy never holds
            // null here even when the source does.
            result.swingCamera = swingCamera != null ? swingCamera.Clone() : new SwingCameraSettings();
            result.controlOverrides = new List<ControlOverride>();
            if (controlOverrides != null)
                foreach (ControlOverride o in controlOverrides)
                    result.controlOverrides.Add(o != null ? o.Clone() : null);
            return result;
        }

        public PlayerProfile PlayerAt(int index) {
            // A null or empty list gives a new profile on the current tee set; it is not added to
            // players, so edits to it are lost.
            if (players == null || players.Count == 0)
                return new PlayerProfile { tees = tees };
            // The index is pinned to the list: with two players, index 7 reads players[1] and
            // index -3 reads players[0].
            PlayerProfile p = players[Math.Max(0, Math.Min(players.Count - 1, index))];
            return p != null ? p : new PlayerProfile { tees = tees };
        }

        /// <summary>
        /// Checks manually edited settings and repairs the pieces that can stop play.
        /// Returns true when the settings should be written again.
        /// </summary>
        public bool Sanitize() {
            // Each repair sets changed; the later steps rely on earlier ones, such as tees and
            // port being valid before they are read again further down.
            bool changed = false;
            // Enum.IsDefined catches a number from the file that names no member, for example 99,
            // and puts back the default.
            if (!Enum.IsDefined(typeof(RoundFormat), roundFormat)) {
                roundFormat = RoundFormat.StrokePlay;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(RoundScoring), scoring)) {
                scoring = RoundScoring.Gross;
                changed = true;
            }
            // TeamSides.PairingOf gives the pairing to keep; any difference from the stored value
            // is written back and counted as a change.
            int pairing = TeamSides.PairingOf(teamPairing);
            if (pairing != teamPairing) { teamPairing = pairing; changed = true; }
            if (!Enum.IsDefined(typeof(TeamPlay), teamPlay)) {
                teamPlay = TeamPlay.Match;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(MulliganRule), mulligans)) {
                mulligans = MulliganRule.On;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(MaxScoreRule), maxScore)) {
                maxScore = MaxScoreRule.Off;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(OutOfBoundsRule), outOfBounds)) {
                outOfBounds = OutOfBoundsRule.StrokeAndDistance;
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(host)) {
                host = DefaultHost;
                changed = true;
            }

            // A port outside 1 to 65535 cannot be listened on; it is fixed here because the phone
            // remote check further down compares against it.
            if (port < 1 || port > 65535) {
                port = DefaultPort;
                changed = true;
            }

            if (!Enum.IsDefined(typeof(DistanceUnit), units)) {
                units = DistanceUnit.Yards;
                changed = true;
            }
            // LaunchMonitors.Find returning null means the id is not known; an empty or blank id
            // becomes "unknown" and any other becomes "other".
            if (LaunchMonitors.Find(launchMonitorId) == null) {
                // An unknown nonempty id becomes "other".
                launchMonitorId = string.IsNullOrWhiteSpace(launchMonitorId) ? "unknown" : "other";
                changed = true;
            }
            if (cloudApiUrl == null) {
                cloudApiUrl = string.Empty;
                changed = true;
            } else {
                string normalized = cloudApiUrl.Trim().TrimEnd('/');
                if (normalized != cloudApiUrl) {
                    cloudApiUrl = normalized;
                    changed = true;
                }
            }

            if (!Enum.IsDefined(typeof(WindLevel), wind)) {
                wind = WindLevel.Light;
                changed = true;
            }
            // Tees are fixed before the player list is repaired, because a newly made first player
            // takes this tee set.
            if (!Enum.IsDefined(typeof(TeeSet), tees)) {
                tees = TeeSet.Middle;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(WeatherSource), weather)) {
                weather = WeatherSource.Chosen;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(SkyCondition), sky)) {
                sky = SkyCondition.PartlyCloudy;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(DayTime), dayTime)) {
                dayTime = DayTime.Afternoon;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(GreenSpeed), greens)) {
                greens = GreenSpeed.Medium;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(Firmness), firmness)) {
                firmness = Firmness.Normal;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(PinChoice), pins)) {
                pins = PinChoice.Usual;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(ImpactUnit), faceImpactUnits)) {
                faceImpactUnits = ImpactUnit.Auto;
                changed = true;
            }

            if (!Enum.IsDefined(typeof(WindowMode), windowMode)) {
                windowMode = WindowMode.Borderless;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(GraphicsQuality), graphicsQuality)) {
                graphicsQuality = GraphicsQuality.High;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(LightingStyle), lighting)) {
                lighting = LightingStyle.Natural;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(TextSize), textSize)) {
                textSize = TextSize.Normal;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(GreenEdges), greenEdges)) {
                greenEdges = GreenEdges.Soft;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(GroundDetail), groundDetail)) {
                groundDetail = GroundDetail.Detailed;
                changed = true;
            }
            if (!FrameRateLimits.IsChoice(frameRateLimit)) {
                frameRateLimit = 0;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(StrikeSound), strikeSound)) {
                strikeSound = StrikeSound.NotForMySwings;
                changed = true;
            }
            // Width and height are judged together: 1920 by 0 counts as fixed but not valid, so
            // both go back to 0, while two values of zero or less leave no fixed size and are
            // kept.
            bool fixedSize = screenWidth > 0 || screenHeight > 0;
            bool validSize = screenWidth >= 640 && screenHeight >= 360 &&
                screenWidth <= 7680 && screenHeight <= 4320;
            if (fixedSize && !validSize) {
                screenWidth = 0;
                screenHeight = 0;
                changed = true;
            }

            if (players == null) {
                players = new List<PlayerProfile>();
                changed = true;
            }
            // Null players are dropped first, so every later step can read each player without a
            // null check.
            changed |= players.RemoveAll(player => player == null) > 0;
            // An emptied list gets one human player on the current tee set, so the list is never
            // empty from here on.
            if (players.Count == 0) {
                PlayerProfile first = new PlayerProfile();
                first.tees = tees;
                players.Add(first);
                changed = true;
            }
            // Players past MaxPlayers are cut from the end; with six entries, the fifth and sixth
            // are removed.
            if (players.Count > MaxPlayers) {
                players.RemoveRange(MaxPlayers, players.Count - MaxPlayers);
                changed = true;
            }
            // Each player is repaired with its one-based seat number, 1 for the first.
            for (int i = 0; i < players.Count; i++)
                changed |= players[i].Sanitize(i + 1);
            // Ids are compared ignoring case, so "AB" repeats "ab"; the later player of a pair
            // gets a new 32-digit hex GUID, and the first keeps its id.
            HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlayerProfile player in players)
                if (!seenIds.Add(player.localId)) {
                    player.localId = System.Guid.NewGuid().ToString("N");
                    seenIds.Add(player.localId);
                    changed = true;
                }
            // Range shots may be 0 to 20 and Hit & Score shots 1 to 20; 25 becomes 20, and a Hit &
            // Score count of 0 becomes 1.
            int rangeShots = Math.Max(0, Math.Min(20, rangeShotsPerTurn));
            int skillsShots = Math.Max(1, Math.Min(20, skillsShotsPerTurn));
            changed |= rangeShots != rangeShotsPerTurn || skillsShots != skillsShotsPerTurn;
            rangeShotsPerTurn = rangeShots;
            skillsShotsPerTurn = skillsShots;
            // Blast level is kept within 0 to 7; 9 becomes 7 and -2 becomes 0.
            int blast = Math.Max(0, Math.Min(7, blastLevel));
            changed |= blast != blastLevel;
            blastLevel = blast;
            // A round with nobody playing would have no one to choose the holes.
            if (players.TrueForAll(player => player.computer)) {
                players[0].computer = false;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(ComputerPace), computerPace)) {
                computerPace = ComputerPace.Normal;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(CaddieMode), caddie)) {
                caddie = CaddieMode.Advice;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(PuttGuide), puttGuide)) {
                puttGuide = PuttGuide.AimPole;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(GreenGridMode), greenGrid)) {
                greenGrid = GreenGridMode.Auto;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(ShotGrading), shotGrades)) {
                shotGrades = ShotGrading.MyGame;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(PuttCamera), puttCamera)) {
                puttCamera = PuttCamera.OnTop;
                changed = true;
            }
            // A blank window title goes back to the default text, the same one the field starts
            // with.
            if (string.IsNullOrWhiteSpace(puttCameraWindow)) {
                puttCameraWindow = "Putting View: Press q to exit / a for adv. settings";
                changed = true;
            }
            if (swingCamera == null) {
                swingCamera = new SwingCameraSettings();
                changed = true;
            }
            // The swing camera is made non-null just above, so its own Sanitize can always be
            // called; any change it makes counts here too.
            changed |= swingCamera.Sanitize();
            if (!Enum.IsDefined(typeof(KeyLayout), keyLayout)) {
                keyLayout = KeyLayout.HomeNine;
                changed = true;
            }
            if (controlOverrides == null) { controlOverrides = new List<ControlOverride>(); changed = true; }
            // The list is made non-null just above, so ControlOverride.Sanitize always gets a list
            // to check.
            changed |= ControlOverride.Sanitize(controlOverrides);

            // This runs after port is fixed, so the remote port is tested against a valid monitor
            // port.
            int remote = PhoneRemotePortFor(phoneRemotePort, port);
            if (remote != phoneRemotePort) {
                phoneRemotePort = remote;
                changed = true;
            }

            // Gimme length runs from 0 to MaxGimmeMeters; 7.0 becomes 6.096 and NaN becomes the
            // default 0.9144.
            double gimme = Clamp(gimmeDistanceMeters, 0, MaxGimmeMeters, DefaultGimmeMeters);
            if (gimme != gimmeDistanceMeters) {
                gimmeDistanceMeters = gimme;
                changed = true;
            }

            // Altitude is kept between -500 and 5000 meters and temperature between -30 and 55 °C,
            // and NaN or infinity falls back to the default.
            double altitude = Clamp(altitudeMeters, -500, 5000, 0.0);
            if (altitude != altitudeMeters) {
                altitudeMeters = altitude;
                changed = true;
            }
            double temperature = Clamp(temperatureCelsius, -30, 55, DefaultTemperatureCelsius);
            if (temperature != temperatureCelsius) {
                temperatureCelsius = temperature;
                changed = true;
            }

            // Master volume is kept within 0 to 1; the other four volumes are each left to
            // SoundMix.Share to fix.
            double volume = Clamp(soundVolume, 0.0, 1.0, 0.7);
            if (volume != soundVolume) { soundVolume = volume; changed = true; }
            changed |= KeepShare(ref effectsVolume);
            changed |= KeepShare(ref ambienceVolume);
            changed |= KeepShare(ref crowdVolume);
            changed |= KeepShare(ref musicVolume);

            if (string.IsNullOrWhiteSpace(mevoAddress)) {
                mevoAddress = DefaultMevoAddress;
                changed = true;
            } else if (mevoAddress.Trim() != mevoAddress) {
                mevoAddress = mevoAddress.Trim();
                changed = true;
            }
            // Nova address, serial and Bluetooth name may be empty, so null becomes empty and
            // other values are only trimmed.
            if (novaAddress == null) { novaAddress = string.Empty; changed = true; }
            else if (novaAddress.Trim() != novaAddress) { novaAddress = novaAddress.Trim(); changed = true; }
            if (novaSerial == null) { novaSerial = string.Empty; changed = true; }
            else if (novaSerial.Trim() != novaSerial) { novaSerial = novaSerial.Trim(); changed = true; }
            if (!Enum.IsDefined(typeof(MevoBall), mevoBall)) {
                mevoBall = MevoBall.Standard;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(MevoCamera), mevoCamera)) {
                mevoCamera = MevoCamera.Auto;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(MevoModes), mevoModes)) {
                mevoModes = MevoModes.Automatic;
                changed = true;
            }
            if (!Enum.IsDefined(typeof(DirectMonitor), directMonitor)) {
                directMonitor = DirectMonitor.Off;
                changed = true;
            }
            if (bluetoothDeviceName == null) { bluetoothDeviceName = string.Empty; changed = true; }
            else if (bluetoothDeviceName.Trim() != bluetoothDeviceName) { bluetoothDeviceName = bluetoothDeviceName.Trim(); changed = true; }

            // Each call clamps one field and reports whether it moved; NaN or infinity takes the
            // last argument instead.
            changed |= KeepWithin(ref mevoDistanceMeters, 1.2, 6.0, DefaultMevoDistanceMeters);
            changed |= KeepWithin(ref mevoTeeHeightMeters, 0.0, 0.1016, DefaultMevoTeeHeightMeters);
            changed |= KeepWithin(ref mevoSurfaceHeightMeters, 0.0, 0.254, 0.0);
            changed |= KeepWithin(ref mevoGuideWidth, 0.05, 0.8, 0.2);
            changed |= KeepWithin(ref mevoPreviewZoom, 1.0, 3.0, 1.0);
            changed |= KeepWithin(ref mevoPreviewBrightness, 0.25, 3.0, 1.0);
            changed |= KeepWithin(ref screenBallDistanceMeters, 1.2192, MaxGimmeMeters, 3.048);
            changed |= KeepWithin(ref screenImageWidthMeters, 1.8288, 7.3152, 3.6576);
            changed |= KeepWithin(ref screenHittingX, 0.05, 0.95, 0.5);
            changed |= KeepWithin(ref screenHittingY, 0.0, 0.4, 0.04);
            // Guide width and height are clamped before X and Y, because their allowed ranges come
            // from those sizes.
            changed |= KeepWithin(ref mevoGuideHeight, 0.05, 0.8, 0.15);
            // With a width of 0.2, the centre X must lie between 0.1 and 0.9, so 0.95 becomes 0.9.
            changed |= KeepWithin(ref mevoGuideX, mevoGuideWidth / 2.0, 1.0 - (mevoGuideWidth / 2.0), 0.5);
            // The fallback for Y is 0.7 unless the box height pushes the upper limit below it;
            // with a height of 0.8, the limit and fallback are both 0.6.
            changed |= KeepWithin(ref mevoGuideY, mevoGuideHeight / 2.0, 1.0 - (mevoGuideHeight / 2.0), Math.Min(0.7, 1.0 - (mevoGuideHeight / 2.0)));
            changed |= KeepWithin(ref mevoMinTrackPercent, 60.0, 100.0, DefaultMevoMinTrackPercent);
            changed |= KeepWithin(ref r10DistanceMeters, 1.2, 3.7, DefaultR10DistanceMeters);

            // Older settings without a cloud address get the default one.
            if (settingsVersion < CurrentVersion && string.IsNullOrEmpty(cloudApiUrl)) {
                cloudApiUrl = "https://obnorel.example";
                changed = true;
            }
            if (settingsVersion != CurrentVersion) {
                settingsVersion = CurrentVersion;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// A phone remote port must be 1024 to 65535 and must differ from the OpenConnect port; 921
        /// fails because it is below 1024.
        /// </summary>
        public static bool IsPhoneRemotePort(int remotePort, int openConnectPort) {
            return remotePort >= 1024 && remotePort <= 65535 && remotePort != openConnectPort;
        }

        /// <summary>
        /// A valid port is kept; otherwise 4922 is used, or 4923 when 4922 is the OpenConnect port,
        /// so the answer never equals openConnectPort.
        /// </summary>
        public static int PhoneRemotePortFor(int remotePort, int openConnectPort) {
            if (IsPhoneRemotePort(remotePort, openConnectPort)) return remotePort;
            return openConnectPort != DefaultPhoneRemotePort ? DefaultPhoneRemotePort : DefaultPhoneRemotePort + 1;
        }

        /// <summary>
        /// Returns true and stores the result only when SoundMix.Share gives a value different from
        /// the one stored.
        /// </summary>
        private static bool KeepShare(ref double share) {
            double fixedShare = SoundMix.Share(share);
            if (fixedShare.Equals(share)) return false;
            share = fixedShare;
            return true;
        }

        /// <summary>
        /// Returns true and stores the result only when clamping moved the value; a NaN is always
        /// replaced by the fallback, so it always counts as a change.
        /// </summary>
        private static bool KeepWithin(ref double value, double min, double max, double fallback) {
            double fixedValue = Clamp(value, min, max, fallback);
            if (fixedValue.Equals(value)) return false;
            value = fixedValue;
            return true;
        }

        /// <summary>
        /// NaN and infinity take the fallback, not a bound; otherwise the value is pinned, so
        /// Clamp(-1, 0, 1, 0.7) is 0 and Clamp(0.4, 0, 1, 0.7) stays 0.4.
        /// </summary>
        private static double Clamp(double value, double min, double max, double fallback) {
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            if (value < min) return min;
            return value > max ? max : value;
        }
    }

    /// <summary>One choice of what a player wears, by a name they chose.</summary>
    [Serializable]
    public sealed class GolferLook {
        /// <summary>
        /// CleanName cuts names to this many UTF-16 characters.
        /// </summary>
        public const int MaxNameLength = 24;
        public const int MaxLooks = 12;
        public string name = "My look";
        public GolferOutfit outfit = new GolferOutfit();

        /// <summary>
        /// A null outfit becomes a new default outfit in the copy, so a cloned look always has one.
        /// </summary>
        public GolferLook Clone() { return new GolferLook { name = name, outfit = outfit?.Clone() ?? new GolferOutfit() }; }

        /// <summary>A typed name without its control characters, cut to the limit as characters.</summary>
        public static string CleanName(string text) {
            // The text is trimmed first, so leading spaces do not use up the character limit.
            System.Text.StringBuilder kept = new System.Text.StringBuilder();
            string trimmed = (text ?? string.Empty).Trim();
            for (int i = 0; i < trimmed.Length; i++) {
                char c = trimmed[i];
                // Control characters are skipped and do not count toward the limit; the loop stops
                // once 24 characters are kept, so a 30-character name keeps its first 24.
                if (!char.IsControl(c)) kept.Append(c);
                if (kept.Length == MaxNameLength) break;
            }
            // A cut between the two characters of one emoji must not leave half of it behind.
            if (kept.Length > 0 && char.IsHighSurrogate(kept[kept.Length - 1])) kept.Length -= 1;
            // The second trim removes spaces left at the end when the cut falls just after a
            // space.
            return kept.ToString().Trim();
        }
    }

    /// <summary>One set of outfit colors from the built-in palettes.</summary>
    public sealed class OutfitPalette {
        // Writes the chosen parts of the look; clothing or accessories can be left out.
        public void Apply(GolferOutfit outfit, bool clothing = true, bool accessories = true) {
            // Each part is written only if its flag is set, so Apply(outfit, accessories: false)
            // changes the top, bottom and shoes but keeps the hat.
            if (clothing) {
                outfit.topColor = Top;
                outfit.bottomColor = Bottom;
                outfit.shoesColor = Shoes;
            }
            if (accessories) { outfit.hatColor = Hat; }
        }
        public string Name { get; }
        public string Top { get; }
        public string Bottom { get; }
        public string Shoes { get; }
        public string Hat { get; }
        /// <summary>
        /// The constructor is private, so the six entries in All are the only palettes there can
        /// be.
        /// </summary>
        OutfitPalette(string name, string top, string bottom, string shoes, string hat) {
            Name = name; Top = top; Bottom = bottom; Shoes = shoes; Hat = hat;
        }
        /// <summary>
        /// The color strings are stored exactly as written here and copied as-is into an outfit by
        /// Apply.
        /// </summary>
        public static readonly IReadOnlyList<OutfitPalette> All = Array.AsReadOnly(new[] {
            new OutfitPalette("CLUB CLASSIC", "#1E3A5F", "#D8C9AA", "#F2F2F2", "#F2F2F2"),
            new OutfitPalette("PINE & STONE", "#2E604B", "#C7C3B8", "#F2F2F2", "#2E604B"),
            new OutfitPalette("SUNDAY RED",   "#A72E38", "#292D32", "#F2F2F2", "#292D32"),
            new OutfitPalette("COASTAL BLUE", "#80A9C0", "#F2F2F2", "#233A50", "#F2F2F2"),
            new OutfitPalette("EARTH TONES",  "#BB8A62", "#424B3D", "#E7DFD0", "#424B3D"),
            new OutfitPalette("AFTER HOURS",  "#343B43", "#22262B", "#D0D4D7", "#343B43"),
        });
    }
}
