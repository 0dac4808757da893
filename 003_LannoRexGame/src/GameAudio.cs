using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The game's sound: the recorded sounds where they are installed, else clips synthesized at runtime.
    /// </summary>
    public sealed class GameAudio : MonoBehaviour
    {
        /// <summary>
        /// Source of the shot and replay events, the ball's playback, the club in hand, the
        /// strike's lie and the app's settings and conditions. With none assigned, OnEnable
        /// subscribes to no shot events, Settings is null and the ball loops never start.
        /// </summary>
        [SerializeField] private ShotController? controller;
        [Tooltip("Optional: plays the cup sound when the hole is finished, and lets the gallery react on a course.")]
        [SerializeField] private HoleController? hole;
        /// <summary>
        /// Listen re-reads this document's root every frame and moves its callbacks when the root
        /// changes; with none, no button clicks or focus moves are heard.
        /// </summary>
        [Tooltip("Optional: buttons of this document click.")] [SerializeField] private UIDocument? hud;
        /// <summary>
        /// Volume multiplies this into every one-shot played through Play, gallery included; the
        /// ball loops, interface cues and ambience do not use it.
        /// </summary>
        [Range(0f, 1f)] [SerializeField] private float effectsLevel = 0.9f;
        /// <summary>
        /// Only the wind loops read it in UpdateLoops: the light wind directly, and the strong wind
        /// together with strongWindLevel. The rain, birds and the rest carry their own levels.
        /// </summary>
        [Range(0f, 1f)] [SerializeField] private float ambienceLevel = 0.16f;
        /// <summary>
        /// Read only by PlayClick, times the effects volume.
        /// </summary>
        [Range(0f, 1f)] [SerializeField] private float clickLevel = 0.25f;
        [Tooltip("The bag (recorded golf sounds only): a club drawn out, the clubs knocking together.")]
        [Range(0f, 1f)] [SerializeField] private float bagLevel = 0.45f;
        [Tooltip("The strong wind's loop (recorded ambience only), crossfaded in as the wind gets up. It is a far louder file than the light wind's (an RMS of 0.089 against 0.011), so it plays much lower.")]
        [Range(0f, 1f)] [SerializeField] private float strongWindLevel = 0.16f;
        [Tooltip("The light rain's loop (recorded ambience only), crossfaded out as the rain gets heavier. It is a little louder a file than the heavy rain's (an RMS of 0.021 against 0.017), so it plays a little lower.")]
        [Range(0f, 1f)] [SerializeField] private float lightRainLevel = 0.8f;
        [Tooltip("Ground impacts fade with distance from the camera; at this many meters they are at half volume.")]
        [SerializeField] private float halfVolumeDistance = 30f;

        [Tooltip("The songbirds' level at their busiest (a still morning); rain, wind and the time of day take it down from there.")]
        [Range(0f, 1f)] [SerializeField] private float birdLevel = 0.07f;
        [Tooltip("The frogs by a pond at their busiest (dusk), heard from beside the water (recorded ambience only).")]
        [Range(0f, 1f)] [SerializeField] private float frogLevel = 0.06f;
        [Tooltip("The crickets' loop at its fullest, at sunset (recorded ambience only).")]
        [Range(0f, 1f)] [SerializeField] private float cricketLevel = 0.12f;
        [Tooltip("Thunder in a thunderstorm (recorded ambience only).")]
        [Range(0f, 1f)] [SerializeField] private float thunderLevel = 0.30f;
        [Tooltip("A strike or a hand on a neighboring hole of a real course (recorded golf sounds only), "
               + "as heard from beside it; distance takes it far down.")]
        [Range(0f, 1f)] [SerializeField] private float courseLifeLevel = 0.3f;
        [Tooltip("The gallery and the caller on a course (recorded golf sounds only): applause, cheers, groans and calls.")]
        [Range(0f, 1f)] [SerializeField] private float crowdLevel = 0.50f;
        [Tooltip("The gallery's murmur at its fullest, as a ball runs at the hole (recorded ambience only), against the gallery's applause.")]
        [Range(0f, 1f)] [SerializeField] private float murmurLevel = 0.45f;
        [Tooltip("The interface's sounds (moves, the menu, banners, the curtain) at their loudest; a button's click has its own level.")]
        [Range(0f, 1f)] [SerializeField] private float interfaceLevel = 0.3f;
        [Tooltip("The world muffled, eased in and out, while a menu covers the game. Off: heard as before, to compare.")]
        [SerializeField] private bool muffleUnderMenus = true;
        [Tooltip("The strike colored by its contact: fat duller with turf under it, thin a sharper click. Off: every strike pure.")]
        [SerializeField] private bool strikeByContact = true;
        [Tooltip("A strike among trees sent back faintly by them.")]
        [SerializeField] private bool echoAmongTrees = true;
        /// <summary>
        /// Off, the crowd's replay level and the air's duck both hold at 1 in UpdateMix.
        /// </summary>
        [Tooltip("The outdoor air dipping under the gallery and the caller, and the gallery a step back in a replay.")]
        [SerializeField] private bool crowdDucks = true;
        /// <summary>
        /// Off, GroundAt leaves each ground voice's low-pass at 22000 Hz whatever the distance.
        /// </summary>
        [Tooltip("A ball's landings, knocks and splashes duller the further off they are.")]
        [SerializeField] private bool dullerFarAway = true;
        [Tooltip("The arcade games' music at NORMAL: a track leveled to -20 dBFS (playlist.json) plays at this share of the master volume. Kept low, under the game's own sounds.")]
        [Range(0f, 1f)] [SerializeField] private float musicLevel = 0.18f;
        [Tooltip("How fast the songs play, as a share of their own tempo: a little slower than recorded, and so a touch lower in pitch too.")]
        [Range(0.6f, 1f)] [SerializeField] private float musicTempo = 0.85f;

        /// <summary>
        /// The Resources folder prefix shared by Recorded, RecordedSet and the async loads of the
        /// strong wind, light rain and murmur.
        /// </summary>
        private const string RecordedRoot = "LannoRex/RecordedAmbience/";
        /// <summary>
        /// Loaded only once the light wind itself is a recording (AskForStrongWind checks the clip
        /// name's prefix).
        /// </summary>
        private const string StrongWindRecording = "sfx-ambient-wind_0-1_lp";
        /// <summary>
        /// Loaded only once the heavy rain itself is a recording (AskForLightRain checks the same
        /// prefix).
        /// </summary>
        private const string LightRainRecording = "sfx-ambient-rain_near_light-0-0_lp";
        private const string LogCategory = "Audio";
        /// <summary>
        /// SetWeather asks for the strong wind's recording only once the wind reaches this level;
        /// the crossfade's share itself comes from SoundMix.StrongWindShare.
        /// </summary>
        private const float StrongWindFrom = 0.3f;
        /// <summary>
        /// The loudness the gallery's recordings are matched to when warmed or picked. The bank's
        /// pick returns a makeup factor that the callers multiply in.
        /// </summary>
        private const float CrowdLoudness = 0.2f;
        private const float BagLoudness = 0.14f;
        /// <summary>
        /// PlayBagRattle's minimum spacing in unscaled seconds, started only when a rattle actually
        /// played.
        /// </summary>
        private const float RattleGap = 0.8f;

        private AudioSource? _effects;
        private AudioSource? _ambience;
        private AudioSource? _rain;
        private AudioSource? _lightRain;
        private AudioSource? _crowd;
        private AudioSource? _strongWind;
        /// <summary>
        /// In-flight load of the strong wind, nulled by CollectStrongWind when done.
        /// _strongWindAsked stays true afterwards, so a failed load is never asked for again.
        /// </summary>
        private ResourceRequest? _strongWindAsking;
        private ResourceRequest? _lightRainAsking;
        private bool _strongWindAsked;
        private bool _lightRainAsked;
        /// <summary>
        /// Set in ApplySettings from the light wind clip's name prefix; UpdateLoops uses it to pick
        /// the narrow pitch range of a recording over the wide one of the synthesized wind.
        /// </summary>
        private bool _recordedWind;
        private WaterSound? _water;
        private float _rainLevel;
        /// <summary>
        /// The wind level until the first SetWeather; it also shapes the bird and cricket profiles.
        /// </summary>
        private float _windLevel = 0.3f;
        private AudioClip? _driverImpact;
        private AudioClip? _ironImpact;
        private AudioClip? _puttImpact;
        private AudioClip? _turfImpact;
        private AudioClip? _sandImpact;
        private AudioClip? _hardImpact;
        private AudioClip? _splash;
        private AudioClip? _rustle;
        private AudioClip? _cupDrop;
        private AudioClip? _click;
        private AudioClip? _inflatableHit;
        /// <summary>
        /// Set by WarmRecorded in Start; until then WarmGallery does nothing, so the gallery's warm
        /// happens after the golf sounds' warm has begun.
        /// </summary>
        private bool _warmAsked;
        /// <summary>
        /// These loudness values are measured from the synthesized clips in Awake, through Clip's
        /// out parameter. Start's WarmRecorded and the later picks pass them as targets, so a
        /// recording plays level-matched to its synthesized counterpart; Awake has to have run
        /// first, which Unity's order ensures.
        /// </summary>
        private float _strikeLoudness;
        private float _puttLoudness;
        private float _turfLoudness;
        private float _hardLoudness;
        private float _splashLoudness;
        private float _rustleLoudness;
        private float _cupLoudness;
        /// <summary>
        /// Unscaled time before which PlayBagRattle stays silent.
        /// </summary>
        private float _nextRattleAt;
        /// <summary>
        /// Found once in Start. It stays null off a course, which keeps the birds quiet (unless the
        /// home screen is pending) and leaves the hole's places empty.
        /// </summary>
        private CoursePlayer? _round;
        /// <summary>
        /// Every clip made by Clip, destroyed in OnDestroy; recorded clips are released through the
        /// bank instead.
        /// </summary>
        private readonly List<AudioClip> _generatedClips = new List<AudioClip>();
        /// <summary>
        /// The recorded golf sounds by category: warmed ahead of use, pumped each LateUpdate and
        /// picked by loudness.
        /// </summary>
        private readonly GolfSoundBank _recorded = new GolfSoundBank();
        /// <summary>When the warm asks went out (Time.realtimeSinceStartup); -1 once the ready time is logged.</summary>
        private float _warmSince = -1f;
        /// <summary>
        /// Scaled Time.time at which Update plays the cup drop; -1 when none is pending.
        /// </summary>
        private float _cupDropAt = -1f;
        /// <summary>
        /// Worked out on the first LogStrike from the DSP buffer settings, then reused.
        /// </summary>
        private float _outputLatencyMs = -1f;

        // The ambience: birds, frogs, crickets and thunder, recorded (Resources/LannoRex/RecordedAmbience/…)
        // or, for the birds, synthesized when no recording is there.
        private const float BirdGapMin = 3.5f;
        /// <summary>
        /// Gap bounds in seconds, passed with the current level to AmbienceProfile.Gap to schedule
        /// the next bird call.
        /// </summary>
        private const float BirdGapMax = 11f;
        /// <summary>
        /// Times 3 gives the nine synthesized phrases; phrase % 3 and phrase / 3 are their two
        /// arguments, so phrase 7 is BirdPhrase(1, 2).
        /// </summary>
        private const int BirdVariants = 3;
        /// <summary>
        /// Multiplies a perched call's level; the placed spot's falloff between BirdFullAt and
        /// BirdGoneAt then takes it down with distance.
        /// </summary>
        private const float PerchedBirdBoost = 1.6f;
        private const float FrogGapMin = 3f;
        private const float FrogGapMax = 12f;
        /// <summary>
        /// Range in seconds between thunder strikes once a storm has started.
        /// </summary>
        private const float ThunderGapMin = 25f;
        private const float ThunderGapMax = 70f;
        /// <summary>
        /// Gap bounds for a neighboring hole's strike or applause.
        /// </summary>
        private const float LifeGapMin = 20f;
        private const float LifeGapMax = 60f;
        /// <summary>
        /// Full-level and silent distances in meters for the placed spots' falloff, passed to
        /// CreateSpot through NextSpot.
        /// </summary>
        private const float BirdFullAt = 12f;
        private const float BirdGoneAt = 150f;
        private const float FrogFullAt = 8f;
        private const float FrogGoneAt = 120f;
        private const float LifeFullAt = 30f;
        private const float LifeGoneAt = 450f;

        /// <summary>
        /// Five sets that load in the background on first Ask; Ready turns true once every request
        /// is done, even if none loaded.
        /// </summary>
        private readonly RecordedSet _birdSet = new();
        private readonly RecordedSet _frogSet = new();
        private readonly RecordedSet _thunderSet = new();
        private readonly RecordedSet _cricketSet = new();
        private readonly RecordedSet _chirpSet = new();
        /// <summary>
        /// Clips keeps only the names that load, so the phrase count can be anything from 0 to 11;
        /// with 0 the synthesized birds take over.
        /// </summary>
        private static readonly string[] RecordedBirdNames =
        {
            "sfx-birds-sparrow_0-0", "sfx-birds-sparrow_0-1", "sfx-birds-sparrow_0-2",
            "sfx-birds-mixed_0-0", "sfx-birds-mixed_0-1", "sfx-birds-sparrow_0-3", "sfx-birds-sparrow_0-4",
            "sfx-birds-sparrow_0-5", "sfx-birds-mixed_0-2", "sfx-birds-mixed_0-3", "sfx-birds-mixed_0-4",
        };
        private static readonly string[] FrogNames = { "sfx-amphibian-frog_0-0", "sfx-amphibian-frog_0-1",
            "sfx-amphibian-frog_0-2", "sfx-amphibian-frog_0-3", "sfx-amphibian-frog_0-4" };
        private static readonly string[] ThunderNames =
        {
            "sfx-ambient-thunder_distant_0-0", "sfx-ambient-thunder_distant_0-1",
            "sfx-ambient-thunder_roll_0-0", "sfx-ambient-thunder_clap_0-0",
        };
        private static readonly string[] CricketNames = { "sfx-insects-cricket_3-0-lp" };
        private static readonly string[] CricketChirpNames = { "sfx-insects-cricket_0-0" };
        /// <summary>
        /// The gallery's categories in the golf sound bank, warmed by WarmGallery so the first
        /// reaction does not wait on a load.
        /// </summary>
        private static readonly string[] GalleryRecordings =
        {
            "Crowd/Cheer", "Crowd/Aww", "Crowd/Ooh", "Voice/Birdie", "Voice/Par", "Voice/Eagle",
            "Voice/Fore", "Voice/OutOfBounds", "Voice/Albatross", "Voice/HoleInOne",
        };

        /// <summary>
        /// The unplaced bird source, panned at random per call. BirdPhrasesReady sets it to null if
        /// synthesis fails, which silences the birds for the rest of the component's life.
        /// </summary>
        private AudioSource? _birds;
        /// <summary>
        /// Null until BirdPhrasesReady settles on the recorded or the synthesized set.
        /// </summary>
        private AudioClip[]? _birdPhrases;
        /// <summary>
        /// The synthesized phrases' sample arrays being built on a worker; started at most once and
        /// nulled after collection.
        /// </summary>
        private Task<float[][]>? _birdMaking;
        private bool _usingRecordedBirds;
        /// <summary>
        /// Unscaled time of the next bird call.
        /// </summary>
        private float _nextBirdAt;
        /// <summary>
        /// Created the first time crickets are audible and their loop has loaded; it then persists.
        /// </summary>
        private AudioSource? _crickets;
        /// <summary>
        /// Lazily created placed sources, reused round-robin by NextSpot so a new call does not cut
        /// off a ringing one.
        /// </summary>
        private readonly AudioSource?[] _birdSpots = new AudioSource?[3];
        private readonly AudioSource?[] _frogSpots = new AudioSource?[2];
        private readonly AudioSource?[] _lifeSpots = new AudioSource?[2];
        private readonly AudioSource?[] _thunder = new AudioSource?[2];
        // Where the hole is heard (set whenever the course builds a hole): birds in the trees,
        // frogs by the water, and the neighboring holes.
        private readonly List<Vector3> _perches = new();
        private readonly List<Vector3> _shores = new();
        /// <summary>
        /// Filled only for a surveyed course outside a drill; empty, it keeps UpdateCourseLife
        /// silent.
        /// </summary>
        private readonly List<(Vector3 Tee, Vector3 Green)> _neighbours = new(); // a neighboring hole's tee and its green
        /// <summary>
        /// Ascending squared distances, with _nearestAt holding the matching indices into the list
        /// being searched.
        /// </summary>
        private readonly float[] _nearest = new float[3]; // scratch: the perches nearest the camera
        private readonly int[] _nearestAt = new int[3];
        private int _nextBirdSpot;
        private int _nextFrogSpot;
        private int _nextLifeSpot;
        private int _nextThunder;
        /// <summary>
        /// Reset to -1 whenever there is no thunderstorm, so a returning storm schedules its first
        /// strike afresh.
        /// </summary>
        private float _nextThunderAt = -1f; // -1: no storm yet
        /// <summary>
        /// Stays -1 until PlaceAmbience schedules it, which blocks course life before a hole is
        /// built.
        /// </summary>
        private float _nextLifeAt = -1f;
        /// <summary>
        /// A frog burst's state: when the next burst may start, when its next croak plays, how many
        /// croaks are left, and its shore, clip and spot, all fixed at the burst's start.
        /// </summary>
        private float _nextFrogAt;
        private float _nextCroakAt;
        private int _croaksLeft;
        private Vector3 _frogAt;
        private AudioClip? _frogCall;
        private AudioSource? _frogSpot;

        /// <summary>
        /// Called from Awake. It creates the unplaced bird source, starts loading the recorded
        /// birds and the single cricket chirp, and holds the first call back 1.5 to 4 unscaled
        /// seconds.
        /// </summary>
        private void PrepareAmbience()
        {
            _birds = CreateSource("Birds", loop: false);
            _birdSet.Ask(RecordedBirdNames);
            _chirpSet.Ask(CricketChirpNames);
            _nextBirdAt = Time.unscaledTime + UnityEngine.Random.Range(1.5f, 4f);
        }

        // The day's clock: the course's playing conditions, else the game settings' time of day.
        private void DayClock(out double hour, out double sunrise, out double sunset)
        {
            // The course's conditions win when the controller's app has them; otherwise the
            // settings' DayTime is used with a fixed day.
            PlayingConditions? conditions = controller != null && controller.App != null ? controller.App.Conditions : null;
            if (conditions != null)
            {
                sunrise = conditions.sunriseHour;
                sunset = conditions.sunsetHour;
                // With golden hour on, the given hour is ignored and AmbienceProfile works the
                // hour out from the sunrise and sunset.
                hour = conditions.goldenHour ? AmbienceProfile.GoldenHour(sunrise, sunset) : conditions.hour;
                return;
            }
            LannoRexSettings? settings = Settings;
            DayTime dayTime = settings != null ? settings.dayTime : DayTime.Midday;
            // Without conditions the day runs from 6 to 20 and the hour comes from the chosen
            // DayTime, Midday when there are no settings.
            sunrise = 6;
            sunset = 20;
            hour = dayTime == DayTime.GoldenHour ? AmbienceProfile.GoldenHour(sunrise, sunset) : CourseConditionValues.Hour(dayTime);
        }

        /// <summary>All of the ambience's placed sources at one volume.</summary>
        private void FadeAmbience(float fade)
        {
            // The placed sources' volume carries the fade, while each call's own level goes into
            // PlayOneShot's scale, so the two multiply. The crickets are not here: UpdateCrickets
            // folds AmbientFade into their volume itself.
            SetVolume(_birds, fade);
            foreach (AudioSource? spot in _birdSpots) SetVolume(spot, fade);
            foreach (AudioSource? spot in _frogSpots) SetVolume(spot, fade);
            foreach (AudioSource? spot in _lifeSpots) SetVolume(spot, fade);
            foreach (AudioSource? thunder in _thunder) SetVolume(thunder, fade);
        }

        /// <summary>
        /// Run on every HoleBuilt. The three lists are cleared first, so a hole without a layout or
        /// terrain leaves no stale places from the previous hole.
        /// </summary>
        private void PlaceAmbience()
        {
            _perches.Clear();
            _shores.Clear();
            _neighbours.Clear();
            IHoleLayout? layout = _round != null ? _round.Layout : null;
            Terrain? terrain = _round != null ? _round.HoleTerrain : null;
            if (layout == null || terrain == null || terrain.terrainData == null) return;
            Vector2[] line = layout.LineOfPlay;
            Vector3 origin = terrain.transform.position;
            TerrainData data = terrain.terrainData;
            Vector3 size = data.size;
            TreeInstance[] trees = data.treeInstances;
            List<Vector2> positions = new(trees.Length);
            // Tree positions are normalized 0 to 1 over the terrain and are scaled to
            // terrain-local meters; on a 1000 m terrain, x 0.25 becomes 250.
            foreach (TreeInstance tree in trees) positions.Add(new Vector2(tree.position.x * size.x, tree.position.z * size.z));
            // The indices chosen by AmbiencePlaces.Perches from the trees' positions and the line
            // of play.
            foreach (int index in AmbiencePlaces.Perches(positions, line, 8, 25f, 90f))
            {
                TreeInstance tree = trees[index];
                Vector3 canopy = origin + Vector3.Scale(tree.position, size);
                // The perch sits up in the canopy at 7 m times the tree's height scale, clamped to
                // 3..14 m: scale 1 gives 7 m, scale 0.3 gives 3 m and scale 2.5 gives 14 m.
                _perches.Add(canopy + Vector3.up * Mathf.Clamp(7f * tree.heightScale, 3f, 14f));
            }
            foreach (WaterSoundPlace water in AmbiencePlaces.Shores(layout.Waters, line, 3, 40f, 120f))
            {
                // A shore whose water level is NaN takes the terrain's height there instead;
                // either way the frog sits 0.2 m above it.
                float level = float.IsNaN(water.Level) ? terrain.SampleHeight(origin + new Vector3(water.At.x, 0f, water.At.y)) : water.Level;
                _shores.Add(origin + new Vector3(water.At.x, level + 0.2f, water.At.y));
            }
            // The neighboring holes of a surveyed course only, and not in a drill.
            if (_round!.Course != null && _round.Course.IsSurveyed && _round.Drill == null)
            {
                foreach ((Vector2 tee, Vector2 green) in AmbiencePlaces.Neighbours(layout.KeepClear, line, 350f))
                    _neighbours.Add((RuntimeHoleBuilder.OnTerrain(terrain, tee, 1.2f), RuntimeHoleBuilder.OnTerrain(terrain, green, 1.2f)));
            }
            float now = Time.unscaledTime;
            // New hole: the first frogs come 1 to 5 s on, and the first neighboring hole 10 to 60
            // s on.
            _nextFrogAt = now + UnityEngine.Random.Range(1f, 5f);
            // Ends any burst left over from the previous hole, so its croaks do not play at the
            // old shore.
            _croaksLeft = 0;
            _nextLifeAt = now + UnityEngine.Random.Range(10f, LifeGapMax);
            // Counts of where the hole's life is heard, logged once per hole.
            GolfLog.Info(LogCategory, $"The hole's life is heard from {_perches.Count} trees, {_shores.Count} places by ponds and {_neighbours.Count}"
                + (_neighbours.Count == 1 ? " neighboring hole." : " neighboring holes."));
        }

        /// <summary>
        /// Runs from Update every frame, with one day clock for every layer.
        /// </summary>
        private void UpdateAmbience()
        {
            DayClock(out double hour, out double sunrise, out double sunset);
            UpdateBirds(hour, sunrise, sunset);
            UpdateFrogs(hour, sunrise, sunset);
            UpdateCrickets(hour, sunrise, sunset);
            UpdateThunder();
            UpdateCourseLife(hour, sunrise, sunset);
        }

        /// <summary>True where the world is part of the game right now: a hole is being played, or the
        /// home screen is on its way.</summary>
        private bool BirdsBelong => _round != null || PauseMenu.HomePending;

        private void UpdateBirds(double hour, double sunrise, double sunset)
        {
            // The schedule is checked before anything else. Without a bird source, off the game,
            // or with phrases still loading, nothing is scheduled and the next frame checks again.
            if (_birds == null || Time.unscaledTime < _nextBirdAt || !BirdsBelong || !BirdPhrasesReady()) return;
            float level = AmbienceProfile.Birds(hour, sunrise, sunset, _rainLevel, _windLevel);
            // The next gap is set before the level checks below, so a call too quiet to play still
            // waits out its gap.
            _nextBirdAt = Time.unscaledTime + AmbienceProfile.Gap(BirdGapMin, BirdGapMax, level, UnityEngine.Random.value);
            int phrase = UnityEngine.Random.Range(0, _birdPhrases!.Length);
            // A synthesized phrase slot that is still empty is made on the spot; recorded phrases
            // are never replaced this way.
            if (_birdPhrases[phrase] == null && !_usingRecordedBirds)
            {
                _birdPhrases[phrase] = Clip("Bird" + phrase, ProceduralSounds.BirdPhrase(phrase % 3, phrase / 3), out _);
            }
            AudioClip? clip = _birdPhrases[phrase];
            // Crickets take a bird's turn one time in four when no cricket loop exists, the chirp
            // recording has loaded and the cricket profile is above 0.3.
            bool chirp = _crickets == null && _chirpSet.Ready && _chirpSet.Clips!.Length > 0
                && AmbienceProfile.Crickets(hour, sunrise, sunset, _rainLevel, _windLevel) > 0.3f
                && UnityEngine.Random.Range(0, 4) == 0;
            if (chirp) clip = _chirpSet.Clips![0];
            // A recorded set or chirp with no clip at this index plays nothing.
            if (clip == null) return;
            float pitch = UnityEngine.Random.Range(0.92f, 1.1f);
            // Perched calls play from the placed spots near the camera; chirps and holes without
            // trees use the unplaced source.
            if (_perches.Count > 0 && !chirp)
            {
                // With the default 0.07, the 1.6 boost, a busy profile of 1 and full ambience
                // volume this comes to 0.078 to 0.112 before distance takes its share.
                float one = birdLevel * PerchedBirdBoost * level * AmbienceVolume * UnityEngine.Random.Range(0.7f, 1f);
                if (one <= 0.002f) return;
                AudioSource spot = NextSpot(_birdSpots, ref _nextBirdSpot, "Bird", BirdFullAt, BirdGoneAt, 30f);
                // A random one of the three perches nearest the camera.
                spot.transform.position = _perches[NearCamera(_perches)];
                spot.pitch = pitch;
                spot.PlayOneShot(clip, Mathf.Clamp01(one));
                return;
            }
            // Unplaced calls vary more, from 35% to 100%: 0.0245 to 0.07 at the default level with
            // the profile and the ambience volume at full.
            float callLevel = birdLevel * level * AmbienceVolume * UnityEngine.Random.Range(0.35f, 1f);
            if (callLevel <= 0.002f) return;
            // Random pan and pitch per call, set on the shared source just before the one-shot.
            _birds.panStereo = UnityEngine.Random.Range(-0.7f, 0.7f);
            _birds.pitch = pitch;
            _birds.PlayOneShot(clip, callLevel);
        }

        /// <summary>The bird phrases: the recorded set once it has arrived, else the synthesized ones once
        /// their background work is done; false until then.</summary>
        private bool BirdPhrasesReady()
        {
            // Once settled, the answer stays true and the chosen array is used from then on.
            if (_birdPhrases != null) return true;
            if (!_birdSet.Ready) return false;
            // A non-empty recorded set wins; an empty one (nothing installed) falls through to
            // synthesis.
            if (_birdSet.Clips!.Length > 0)
            {
                _usingRecordedBirds = true;
                _birdPhrases = _birdSet.Clips;
                return true;
            }
            const int Count = BirdVariants * 3;
            // Started only once. The worker builds plain sample arrays only, because the
            // AudioClips themselves must be created on the main thread, below.
            _birdMaking ??= Task.Run(() =>
            {
                float[][] made = new float[Count][];
                for (int phrase = 0; phrase < Count; phrase++) made[phrase] = ProceduralSounds.BirdPhrase(phrase % 3, phrase / 3);
                return made;
            });
            if (!_birdMaking.IsCompleted) return false;
            // A failed synthesis drops the bird source, and UpdateBirds then returns at its first
            // check for good.
            if (_birdMaking.IsFaulted || _birdMaking.IsCanceled) { _birds = null; return false; }
            _birdPhrases = new AudioClip[Count];
            // Each worker array becomes a clip, named Bird0 to Bird8.
            for (int phrase = 0; phrase < Count; phrase++) _birdPhrases[phrase] = Clip("Bird" + phrase, _birdMaking.Result[phrase], out _);
            _birdMaking = null;
            return true;
        }

        /// <summary>
        /// Frogs play in bursts of croaks from one shore at a time, each burst on a spot of its
        /// own.
        /// </summary>
        private void UpdateFrogs(double hour, double sunrise, double sunset)
        {
            // A hole with no ponds near the line of play neither plays nor loads frogs.
            if (_shores.Count == 0) return;
            float level = AmbienceProfile.Frogs(hour, sunrise, sunset, _windLevel);
            if (level <= 0.01f) return;
            // The frogs' recordings are asked for only once frogs would be audible, and there is
            // no synthesized fallback.
            _frogSet.Ask(FrogNames);
            if (!_frogSet.Ready || _frogSet.Clips!.Length == 0) return;
            float now = Time.unscaledTime;
            // A new burst starts once the gap has passed: it gets a fresh gap, a shore, a clip and
            // a spot, and its first croak is due this frame.
            if (_croaksLeft == 0)
            {
                if (now < _nextFrogAt) return;
                _nextFrogAt = now + AmbienceProfile.Gap(FrogGapMin, FrogGapMax, level, UnityEngine.Random.value);
                // Integer Range excludes its upper bound, so a burst has 2 to 5 croaks.
                _croaksLeft = UnityEngine.Random.Range(2, 6);
                _nextCroakAt = now;
                _frogAt = _shores[UnityEngine.Random.Range(0, _shores.Count)];
                _frogCall = _frogSet.Clips[UnityEngine.Random.Range(0, _frogSet.Clips.Length)];
                _frogSpot = NextSpot(_frogSpots, ref _nextFrogSpot, "Frog", FrogFullAt, FrogGoneAt, 20f);
            }
            // Croaks within a burst come 0.22 to 0.55 s apart.
            if (now < _nextCroakAt || _frogSpot == null) return;
            _croaksLeft--;
            _nextCroakAt = now + UnityEngine.Random.Range(0.22f, 0.55f);
            float one = frogLevel * level * AmbienceVolume * UnityEngine.Random.Range(0.75f, 1f);
            // A croak too quiet to hear still counts against the burst, so the burst keeps its
            // length.
            if (one <= 0.002f) return;
            _frogSpot.transform.position = _frogAt;
            _frogSpot.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            _frogSpot.PlayOneShot(_frogCall!, Mathf.Clamp01(one));
        }

        /// <summary>
        /// The cricket loop's volume carries AmbientFade itself, since FadeAmbience does not cover
        /// it.
        /// </summary>
        private void UpdateCrickets(double hour, double sunrise, double sunset)
        {
            float level = AmbienceProfile.Crickets(hour, sunrise, sunset, _rainLevel, _windLevel);
            if (_crickets == null)
            {
                // Until crickets are wanted and loaded, nothing is created. Once created, the loop
                // is only turned up, down or stopped.
                if (level <= 0.01f) return;
                _cricketSet.Ask(CricketNames);
                if (!_cricketSet.Ready || _cricketSet.Clips!.Length == 0) return;
                _crickets = CreateSource("Crickets", loop: true);
                _crickets.clip = _cricketSet.Clips[0];
            }
            float value = Mathf.Clamp01(cricketLevel * level * AmbienceVolume * AmbientFade);
            _crickets.volume = value;
            // Started at a random point when it rises above 0.0005 and stopped below it.
            KeepPlaying(_crickets, value > 0.0005f);
        }

        /// <summary>
        /// Thunder needs the app's conditions to call for it; the settings' time of day alone never
        /// brings it.
        /// </summary>
        private void UpdateThunder()
        {
            PlayingConditions? conditions = controller != null && controller.App != null ? controller.App.Conditions : null;
            if (conditions == null || !conditions.thunder)
            {
                _nextThunderAt = -1f; // the storm holds off until a thunderstorm comes again
                return;
            }
            _thunderSet.Ask(ThunderNames);
            if (!_thunderSet.Ready || _thunderSet.Clips!.Length == 0) return;
            float now = Time.unscaledTime;
            // A storm's first strike comes 3 to 12 s after it starts, then every 25 to 70 s.
            if (_nextThunderAt < 0f) _nextThunderAt = now + UnityEngine.Random.Range(3f, 12f);
            if (now < _nextThunderAt) return;
            _nextThunderAt = now + UnityEngine.Random.Range(ThunderGapMin, ThunderGapMax);
            // The distant rumbles first; the crack (the last clip) is rare.
            AudioClip[] clips = _thunderSet.Clips;
            // With several clips, five times in six a clip other than the last is picked, and the
            // last one otherwise. With four clips that is Range(0, 3), giving 0..2, or else 3;
            // with a single clip it is always index 0.
            int pick = clips.Length > 1 && UnityEngine.Random.Range(0, 6) != 0 ? UnityEngine.Random.Range(0, clips.Length - 1) : clips.Length - 1;
            float one = thunderLevel * AmbienceVolume * UnityEngine.Random.Range(0.6f, 1f);
            if (one <= 0.002f) return;
            // The two thunder sources are created on first use, panned a little left and right,
            // and alternate strike by strike.
            if (_thunder[_nextThunder] == null)
            {
                _thunder[_nextThunder] = CreateSource("Thunder " + (_nextThunder + 1), loop: false);
                _thunder[_nextThunder]!.panStereo = _nextThunder == 0 ? -0.35f : 0.3f;
                // Starts at the current fade, which FadeAmbience then keeps up to date.
                _thunder[_nextThunder]!.volume = AmbientFade;
            }
            _thunder[_nextThunder]!.PlayOneShot(clips[pick], Mathf.Clamp01(one));
            _nextThunder = (_nextThunder + 1) % _thunder.Length;
        }

        /// <summary>
        /// A neighboring hole's strike from its tee or applause over its green; it needs the
        /// recorded golf sounds, as there is no synthesized version.
        /// </summary>
        private void UpdateCourseLife(double hour, double sunrise, double sunset)
        {
            if (_neighbours.Count == 0 || _nextLifeAt < 0f || Time.unscaledTime < _nextLifeAt || !GolfSoundBank.Installed) return;
            float level = AmbienceProfile.CourseLife(hour, sunrise, sunset, _rainLevel);
            // The next time is set before the level check, so a quiet hour still waits out a full
            // gap.
            _nextLifeAt = Time.unscaledTime + AmbienceProfile.Gap(LifeGapMin, LifeGapMax, level, UnityEngine.Random.value);
            if (level <= 0.05f) return;
            (Vector3 tee, Vector3 green) = _neighbours[UnityEngine.Random.Range(0, _neighbours.Count)];
            // Seven times in ten a strike, 60% of those a driver; otherwise applause.
            bool strike = UnityEngine.Random.value < 0.7f;
            string category = strike
                ? (UnityEngine.Random.value < 0.6f ? "Strike/Driver" : "Strike/Iron")
                : "Crowd/Applause";
            // Strikes are matched to the synthesized strike's loudness and applause to the
            // gallery's; the makeup factor comes back as loudness.
            AudioClip? chosen = _recorded.Pick(category, strike ? _strikeLoudness : CrowdLoudness, out float loudness);
            if (chosen == null) return;
            // Applause plays at 60% of a strike's share.
            float one = courseLifeLevel * (strike ? 1f : 0.6f) * loudness
                        * AmbienceVolume * UnityEngine.Random.Range(0.6f, 1f);
            if (one <= 0.002f) return;
            AudioSource spot = NextSpot(_lifeSpots, ref _nextLifeSpot, "Neighboring Hole", LifeFullAt, LifeGoneAt, 20f);
            spot.transform.position = strike ? tee : green; // the strike from the tee, the hand over the green
            spot.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
            spot.PlayOneShot(chosen, Mathf.Clamp01(one));
        }

        /// <summary>
        /// Round-robin over a small pool. The index advances on every call, so three calls spread
        /// over three spots and a fourth reuses the first, whose earlier one-shot keeps ringing
        /// alongside the new one.
        /// </summary>
        private AudioSource NextSpot(AudioSource?[] spots, ref int next, string name, float full, float gone, float spread)
        {
            int index = next;
            next = (next + 1) % spots.Length;
            // Created the first time a slot is used, named with its 1-based number.
            if (spots[index] == null) spots[index] = CreateSpot(name + " " + (index + 1), full, gone, spread);
            return spots[index]!;
        }

        private AudioSource CreateSpot(string name, float full, float gone, float spread)
        {
            // Full level close to its source, to nothing past the gone distance.
            AudioSource source = CreatePlacedSource(name, loop: false, d => WaterSoundPlaces.Falloff(d, full, gone), gone: gone, spread);
            // Unity's priority runs from 0 (most important) to 256, so these ambient spots are the
            // first dropped when voices run short.
            source.priority = 200;
            // Starts at the current fade; FadeAmbience keeps it there.
            source.volume = AmbientFade;
            return source;
        }

        /// <summary>One of the places nearest the listener (the nearest three, as the places allow).</summary>
        private int NearCamera(List<Vector3> places)
        {
            // A partial insertion sort keeps only the three nearest places, then picks one of them
            // at random.
            Camera? camera = Camera.main;
            // With no camera, or a single place, any place is taken at random. Callers check for
            // an empty list first.
            if (camera == null || places.Count <= 1) return UnityEngine.Random.Range(0, places.Count);
            Vector3 listener = camera.transform.position;
            int filled = 0;
            for (int index = 0; index < places.Count; index++)
            {
                float distance = (places[index] - listener).sqrMagnitude;
                // While fewer than three are kept, the kept count grows; after that, insertion
                // starts one past the end, so a far place falls off. For distances 5, 2, 9 and 1
                // the kept places go [5], [2,5], [2,5,9], then [1,2,5], with 9 pushed out.
                int insert = filled < _nearest.Length ? filled++ : filled;
                for (; insert > 0 && _nearest[insert - 1] > distance; insert--)
                {
                    // Only slots inside the array are shifted into; the value moved past the end
                    // is dropped.
                    if (insert < _nearest.Length) { _nearest[insert] = _nearest[insert - 1]; _nearestAt[insert] = _nearestAt[insert - 1]; }
                }
                if (insert < _nearest.Length) { _nearest[insert] = distance; _nearestAt[insert] = index; }
            }
            // With one or two places, filled limits the pick to them.
            return _nearestAt[UnityEngine.Random.Range(0, filled)];
        }

        // The ball in flight: the roll's loop follows the ball's speed over the ground and its surface,
        // the air's loop the ball's angular speed across the camera.
        private const float RollEase = 0.04f;
        /// <summary>
        /// Time constants handed to SoundMix.Ease: the air rises quicker than it fades.
        /// </summary>
        private const float AirRiseEase = 0.03f;
        private const float AirFallEase = 0.12f;
        private const float SurfaceEvery = 0.1f;
        /// <summary>
        /// A camera move longer than 10 m in one frame counts as a cut, and the air's speed is not
        /// worked out across it.
        /// </summary>
        private const float CutDistance = 10f;
        /// <summary>
        /// Four ground voices rotate, so a fifth impact reuses the first.
        /// </summary>
        private const int GroundVoices = 4;

        private AudioSource? _roll;
        private AudioSource? _air;
        /// <summary>
        /// Set once synthesis fails, so MakeBallLoops does not start it again.
        /// </summary>
        private Task<float[][]>? _ballMaking;
        private bool _ballUnmade;
        private float _rollLevel;
        private float _airLevel;
        /// <summary>
        /// The ball's offset from the camera and the camera's place last frame, valid only while
        /// _tracking is set.
        /// </summary>
        private Vector3 _lastOffset;
        private Vector3 _lastCamera;
        private bool _tracking;
        private SurfaceType _rollSurface = SurfaceType.Green;
        /// <summary>
        /// -1 makes the first roll frame of a ball look up its surface at once.
        /// </summary>
        private float _surfaceAt = -1f;

        /// <summary>
        /// Each frame the roll and air levels are worked out from the ball's playback, then eased
        /// and applied to the two loops; with no ball playing both targets are 0 and the loops fade
        /// out.
        /// </summary>
        private void UpdateBall(float seconds)
        {
            BallPlayback? ball = controller != null ? controller.Ball : null;
            bool played = ball != null && ball.IsPlaying && ball.Current != null;
            if (!played && _roll == null) return; // nothing has been flown yet; make no loops before then
            // Loops still being synthesized leave the ball silent this frame.
            if (!MakeBallLoops()) return;
            float wantedRoll = 0f, rollPitch = 1f;
            float wantedAir = 0f, airPitch = 1f, airPan = 0f;
            // Playback speed times the time scale: while paused or slowed to 0, the loops' targets
            // fall to 0.
            float rate = played ? Time.timeScale * ball!.PlaybackSpeed : 0f;
            bool aloft = false;
            if (played && rate > 0f)
            {
                ShotResult result = ball!.Current!;
                double time = ball.PlaybackTime;
                if (ball.Phase == BallPhase.Roll)
                {
                    Vec3 now = result.PositionAt(time);
                    // The ground speed is a difference over 0.05 s of trajectory time. A ball
                    // moving 0.1 m in that time gives 2 m/s, or 1 m/s at half-speed playback.
                    float speed = (float)((result.PositionAt(time + 0.05) - now).Magnitude / 0.05) * rate; // metres a second of play
                    // The ground is looked up at most once every SurfaceEvery unscaled seconds;
                    // between lookups the last surface holds.
                    if (Time.unscaledTime >= _surfaceAt)
                    {
                        // The ground under the ball, looked up once a tenth of a second.
                        _surfaceAt = Time.unscaledTime + SurfaceEvery;
                        IPlayArea? area = controller!.PlayArea;
                        if (area != null && area.Ground != null) _rollSurface = area.Ground.Sample(now.X, now.Z).Surface;
                    }
                    // The camera-distance falloff applies to the roll as to the impacts.
                    wantedRoll = BallSoundRules.Roll(speed, _rollSurface) * Attenuation(now.ToUnity());
                    rollPitch = BallSoundRules.RollPitch(speed);
                }
                else if (ball.Phase == BallPhase.Flight && time > 0.2f)
                {
                    // The first 0.2 s of flight carry no air sound, and neither do the flight's
                    // last frames past it.
                    aloft = true;
                    Camera? listener = Camera.main;
                    if (listener != null)
                    {
                        Vector3 camera = listener.transform.position;
                        Vector3 offset = ball.Center - camera;
                        // The first frame of tracking, or one after a cut, only records the
                        // offset; the air stays at 0 for that frame.
                        bool first = !_tracking || (camera - _lastCamera).sqrMagnitude > CutDistance * CutDistance; // a cut in the camera
                        float unscaledSeconds = Time.unscaledDeltaTime;
                        if (!first && unscaledSeconds > 1e-4f)
                        {
                            // The speed at which the ball moves relative to the camera, in meters
                            // per unscaled second, so a ball flying straight at the camera gives
                            // little.
                            float speed = (offset - _lastOffset).magnitude / unscaledSeconds;
                            float range = offset.magnitude;                              // metres the ball is away
                            wantedAir = BallSoundRules.Air(speed, range);
                            airPitch = BallSoundRules.AirPitch(speed);
                            // Panned by how far the ball sits to the camera's right, as a share of
                            // its range.
                            airPan = BallSoundRules.Pan(Vector3.Dot(offset, listener.transform.right), range);
                        }
                        _lastOffset = offset;
                        _lastCamera = camera;
                        _tracking = true;
                    }
                }
            }
            // Any frame not aloft ends tracking, so a new flight starts with a fresh first frame.
            if (!aloft) _tracking = false;
            if (ball == null || !ball.IsPlaying) _surfaceAt = -1f; // a new ball in flight looks up first
            // Levels ease toward their targets, while the pitch and pan are set straight from this
            // frame's values.
            _rollLevel = (float)SoundMix.Ease(_rollLevel, wantedRoll, seconds, RollEase);
            // The air rises over about 0.03 s and falls over about 0.12 s.
            _airLevel = (float)SoundMix.Ease(_airLevel, wantedAir, seconds, wantedAir > _airLevel ? AirRiseEase : AirFallEase);
            // The roll is centered; only the air is panned.
            SetLoop(_roll, _rollLevel, wantedRoll, rollPitch, 0f);
            SetLoop(_air, _airLevel, wantedAir, airPitch, airPan);
        }

        /// <summary>One ball loop at its level; stopped once it is inaudible and wanted silent.</summary>
        private void SetLoop(AudioSource? loop, float level, float target, float pitch, float pan)
        {
            // The loop's volume is the eased level times the effects volume and the curtain,
            // without effectsLevel. It is stopped only when its target is 0, so a loop that dips
            // inaudible while still wanted keeps running.
            if (loop == null) return;
            float value = Mathf.Clamp01(level * EffectsVolume * _curtain);
            loop.volume = value;
            if (value > 0.0005f)
            {
                loop.pitch = pitch;
                loop.panStereo = pan;
                if (!loop.isPlaying) StartLoop(loop);
            }
            else if (target <= 0f && loop.isPlaying)
            {
                loop.Stop();
            }
        }

        // The ground impacts: rotating sources, so a ringing splash does not cut off the next landing.
        private readonly AudioSource?[] _grounds = new AudioSource?[GroundVoices];
        /// <summary>
        /// One low-pass per ground voice, set per impact in GroundAt.
        /// </summary>
        private readonly AudioLowPassFilter?[] _groundDull = new AudioLowPassFilter?[GroundVoices];
        private int _nextGround;

        /// <summary>
        /// Filters start at 22000 Hz, the top of human hearing, so they leave the sound as it is
        /// until GroundAt sets a distance cutoff.
        /// </summary>
        private void PrepareGround()
        {
            for (int voice = 0; voice < GroundVoices; voice++)
            {
                _grounds[voice] = CreateSource("Ground Impacts " + (voice + 1), loop: false);
                _groundDull[voice] = _grounds[voice]!.gameObject.AddComponent<AudioLowPassFilter>();
                _groundDull[voice]!.cutoffFrequency = 22000;
            }
        }

        /// <summary>The next ground source, panned from the camera and, when far off, dulled.</summary>
        private AudioSource GroundAt(Vector3 where)
        {
            // The next voice is taken whether or not it is still ringing; its pan and filter
            // change for the new impact also reach the one-shot already playing on it.
            int voice = _nextGround;
            AudioSource source = _grounds[voice]!;
            _nextGround = (_nextGround + 1) % GroundVoices;
            Camera? camera = Camera.main;
            float pan = 0f;
            // Without a camera the impact is centered and filtered as if at distance 0.
            float distance = 0f;
            if (camera != null)
            {
                Vector3 offset = where - camera.transform.position;
                distance = offset.magnitude;
                pan = BallSoundRules.Pan(Vector3.Dot(offset, camera.transform.right), distance);
            }
            source.panStereo = pan;
            if (_groundDull[voice] != null)
                _groundDull[voice]!.cutoffFrequency = dullerFarAway ? BallSoundRules.DistanceCutoffHz(distance) : 22000f;
            return source;
        }

        /// <summary>
        /// Called from Awake, and again by MakeBallLoops if no work is under way; it builds a 2 s
        /// roll and a 1.5 s air sample array on a worker.
        /// </summary>
        private void PrepareBall()
        {
            _ballMaking = Task.Run(() => new[] { ProceduralSounds.BallRoll(2f), ProceduralSounds.BallAir(1.5f) });
        }

        /// <summary>The ball-in-flight loops, once their background work is done; false until then.</summary>
        private bool MakeBallLoops()
        {
            // Once the roll source exists both loops are ready and this returns at once.
            if (_roll != null) return true;
            if (_ballUnmade) return false;
            if (_ballMaking == null) PrepareBall();
            if (!_ballMaking!.IsCompleted) return false;
            // A failure is final: the ball stays silent in flight for this component's life.
            if (_ballMaking.IsFaulted || _ballMaking.IsCanceled) { _ballUnmade = true; return false; }
            float[][] made = _ballMaking.Result;
            _ballMaking = null;
            // Both loops are created at volume 0 and only started by SetLoop once audible.
            _roll = CreateSource("Ball Roll", loop: true);
            _roll.clip = Clip("BallRoll", made[0], out _);
            _roll.volume = 0f;
            _air = CreateSource("Ball Air", loop: true);
            _air.clip = Clip("BallAir", made[1], out _);
            _air.volume = 0f;
            return true;
        }

        // The gallery: applause, cheers and groans from a stand behind the tee and one behind the green,
        // the caller's voice, and a murmur over the green.
        public const float RoundApplauseDelay = 2.4f;
        /// <summary>
        /// Seconds after the event: the caller's voice first, then the gallery's reaction; groans
        /// use the shorter CallDelay.
        /// </summary>
        private const float CallDelay = 0.25f;
        private const float CrowdDelay = 0.4f;
        /// <summary>
        /// Fore is called this long after the shot starts, unless the shot has finished first,
        /// since HandleShotFinished clears the pending call.
        /// </summary>
        private const float ForeDelay = 1.1f;
        private const float SwellFallEase = 0.4f;
        /// <summary>
        /// The murmur takes about HushSeconds to fall quiet for a putt and TalkAgainSeconds to
        /// return.
        /// </summary>
        private const float HushSeconds = 1.5f;
        private const float TalkAgainSeconds = 3f;
        /// <summary>
        /// The stands are placed this far above the terrain, and the murmur with the green's stand.
        /// </summary>
        private const float HeadHeight = 1.6f;
        private const string MurmurRecording = "sfx-ambient-chatter_0-0_lp";

        /// <summary>
        /// Static: a subscriber learns of the reaction, the seconds until it sounds and which stand
        /// it comes from. It is raised when scheduled, before the recording is picked, so it can
        /// fire for a sound that then finds no clip.
        /// </summary>
        public static event Action<CrowdReaction, float, GalleryGroup>? GalleryReacted;

        private CrowdScript _script = CrowdScript.Empty; // the crowd's part in the current shot; empty off the course
        /// <summary>
        /// Multiplied into the swell and the script's groan and ooh.
        /// </summary>
        private float _scriptShare = 1f; // its sounds' level: half in a replay, unless a round is being watched
        /// <summary>
        /// The gallery is off in drills, in short-game sessions, when the crowd sounds are turned
        /// off in the settings, or when the recorded golf sounds are absent. The settings' gallery
        /// flag matters only while UmaBody.Installed is true.
        /// </summary>
        private bool GalleryOn =>
            hole != null && !hole.InDrill && !ShortGameSession.IsSelected
            && (Settings == null || (Settings.crowdSounds && (Settings.gallery || !UmaBody.Installed))) && GolfSoundBank.Installed;
        /// <summary>
        /// A tournament entry that is a match gives Match, any other entry TourWeek, and no entry
        /// Casual.
        /// </summary>
        private static GallerySize RoundGallery
        {
            get
            {
                LannoRex.Cloud.TournamentSummary? played = TourWeekEntry.Entered;
                return played == null ? GallerySize.Casual : TourWeekEntry.IsMatch(played) ? GallerySize.Match : GallerySize.TourWeek;
            }
        }

        /// <summary>
        /// These three sources are scaled by the crowd volume in Volume; all other one-shots use
        /// the effects volume.
        /// </summary>
        private bool IsGallery(AudioSource? source) => source != null && (source == _crowd || source == _teeStand || source == _greenStand);
        private GalleryGroup GroupOf(AudioSource? stand) => stand == null ? GalleryGroup.Everyone : stand == _teeStand ? GalleryGroup.Tee : stand == _greenStand ? GalleryGroup.Green : GalleryGroup.Everyone;
        /// <summary>
        /// Unscaled time of the pending fore call; -1 or less means none.
        /// </summary>
        private float _foreAt = -1f;
        /// <summary>
        /// Absolute unscaled times with a category, a level and a stand; PlayDueCalls plays and
        /// removes the entries that are due.
        /// </summary>
        private readonly List<(float At, string Category, float Level, AudioSource? Stand)> _pendingCalls = new();

        /// <summary>
        /// Scale for the size of the occasion, set in PlaceGallery; Due multiplies it into queued
        /// levels.
        /// </summary>
        private float _galleryScale = GolfSounds.GalleryScale(GallerySize.Casual);
        private float _murmurShare;
        private AudioSource? _teeStand;
        private AudioSource? _greenStand;
        private AudioSource? _murmur; // the gallery's murmur, heard from the green

        /// <summary>The murmur's clip, loading in the background.</summary>
        private ResourceRequest? _murmurAsking;
        private bool _murmurAsked;
        /// <summary>
        /// True once the stands are placed for this hole. Until then every gallery sound plays from
        /// the unplaced _crowd source.
        /// </summary>
        private bool _stood;

        /// <summary>The stands' positions, worked out on a worker thread; null: not being worked out.</summary>
        private Task<GalleryStands.Gallery>? _standsMaking;

        /// <summary>The layout the stands were worked out for.</summary>
        private IHoleLayout? _standsFor;

        /// <summary>The stands placed for the hole: first beside the tee and behind the green, then where
        /// the worker finds room for them.</summary>
        private void PlaceGallery()
        {
            // Also runs on TeesMoved, so the tee's stand follows the tees and the stand work
            // starts again.
            GallerySize size = RoundGallery; // the size of the occasion
            _galleryScale = GolfSounds.GalleryScale(size);
            _murmurShare = GolfSounds.MurmurShare(size);
            IHoleLayout? layout = _round != null ? _round.Layout : null;
            Terrain? terrain = _round != null ? _round.HoleTerrain : null;
            // No hole to place on: the sounds fall back to the unplaced crowd.
            if (layout == null || terrain == null) { _stood = false; return; }
            // The two stand sources are created once and moved from hole to hole.
            if (_teeStand == null)
            {
                _teeStand = CreatePlacedSource("Gallery (Tee)", loop: false, GolfSounds.GalleryFalloff, gone: 600f, spread: 60f);
                _greenStand = CreatePlacedSource("Gallery (Green)", loop: false, GolfSounds.GalleryFalloff, gone: 600f, spread: 90f);
                // They start at the curtain's level; UpdateFades afterwards sets them only when
                // the curtain changes.
                _teeStand.volume = _curtain;
                _greenStand.volume = _curtain;
            }
            // Beside the playing tee and behind the green until the worker's positions land.
            TeeSet tees = _round!.Tees;
            Vector2 tee = layout.TeePosition(tees);
            Vector2 toward = layout.TeeForwardOf(tees);
            // The tee's stand stands 9 m to the side of the tee, the forward direction turned a
            // quarter turn: (0,1) becomes (1,0).
            StandAt(_teeStand!, terrain, tee + new Vector2(toward.y, -toward.x) * 9f);
            // The green's stand goes 15 m from the green's center along
            // GalleryStands.ApproachDirection.
            StandAt(_greenStand!, terrain, layout.GreenCenter + GalleryStands.ApproachDirection(layout) * 15f);
            _stood = true;
            // Multiplication binds before XOR, so a seed of 10 on hole index 2 gives (10*31) ^ 3 =
            // 310 ^ 3 = 309, different hole by hole.
            int seed = layout.Seed * 31 ^ (_round.HoleIndex + 1);
            _standsFor = layout;
            // A later PlaceGallery replaces this task before it is collected; the earlier result
            // is then never read.
            _standsMaking = Task.Run(() => GalleryStands.For(layout, tees, 4, 12, seed));
            // The murmur and the gallery's recordings are loaded only when the gallery will be
            // heard.
            if (GalleryOn) { AskForMurmur(); WarmGallery(); }
        }

        /// <summary>The gallery's recordings loaded ahead of their first use.</summary>
        private void WarmGallery()
        {
            // Runs from PlaceGallery, ApplySettings and WarmRecorded; the bank receives the same
            // warm requests repeatedly.
            if (!_warmAsked || !GalleryOn) return;
            foreach (string category in GalleryRecordings) _recorded.Warm(category, CrowdLoudness);
        }

        /// <summary>The worker's stands, handed to the two sources once they are worked out.</summary>
        private void CollectStands()
        {
            // Polled from UpdateCrowd each frame; nothing happens until the worker finishes.
            if (_standsMaking == null || !_standsMaking.IsCompleted) return;
            Task<GalleryStands.Gallery> making = _standsMaking;
            // The task is dropped before its result is read, so each result is handled only once.
            _standsMaking = null;
            if (making.IsFaulted || making.IsCanceled)
            {
                GolfLog.Warn(LogCategory, "The gallery's places could not be worked out; it is heard from beside the tee and behind the green. "
                    + making.Exception?.GetBaseException().Message);
                return;
            }
            Terrain? terrain = _round != null ? _round.HoleTerrain : null;
            if (terrain == null || _round!.Layout != _standsFor) return; // the hole changed while the work ran
            Vector2 tee = Vector2.zero;
            Vector2 green = Vector2.zero;
            int teeStands = 0;
            int greenStands = 0;
            // Each side's stands are averaged into one place for its source: green stands at
            // (10,0) and (20,4) give (15,2).
            foreach (GalleryStands.Stand stand in making.Result.Stands)
            {
                if (stand.atGreen) { green += stand.position; greenStands++; }
                else { tee += stand.position; teeStands++; }
            }
            // A side the worker found no stand for keeps its first place.
            if (teeStands > 0) StandAt(_teeStand, terrain, tee / teeStands);
            if (greenStands > 0) StandAt(_greenStand, terrain, green / greenStands);
        }

        private void StandAt(AudioSource? stand, Terrain terrain, Vector2 at)
        {
            // The stand is set at head height above the terrain under its point.
            Vector3 where = RuntimeHoleBuilder.OnTerrain(terrain, at, 0f) + Vector3.up * HeadHeight;
            stand!.transform.position = where;
            // The murmur moves with the green's stand whenever that stand moves.
            if (stand == _greenStand && _murmur != null) _murmur.transform.position = where; // the murmur is heard from the green
        }

        /// <summary>The stand nearer a place; the common crowd until the hole's stands are placed.</summary>
        private AudioSource? StandNearest(Vec3 place)
        {
            // Before the stands stand, every reaction uses the unplaced crowd source.
            if (!_stood) return _crowd;
            Vector3 at = place.ToUnity();
            // Compared by squared distance; a tie goes to the green's stand.
            bool nearTee = (_teeStand!.transform.position - at).sqrMagnitude < (_greenStand!.transform.position - at).sqrMagnitude;
            return nearTee ? _teeStand : _greenStand;
        }

        /// <summary>The murmur's clip, asked for once and loaded in the background.</summary>
        private void AskForMurmur()
        {
            // Asked at most once per component, so a missing recording is never asked for again.
            if (_murmurAsked) return;
            _murmurAsked = true;
            _murmurAsking = Resources.LoadAsync<AudioClip>(RecordedRoot + MurmurRecording);
        }

        private void CollectMurmur()
        {
            // Polled from UpdateCrowd; a failed load leaves no murmur for good.
            if (_murmurAsking == null || !_murmurAsking.isDone) return;
            AudioClip? made = _murmurAsking.asset as AudioClip;
            _murmurAsking = null;
            if (made == null) return;
            _murmur = CreatePlacedSource("Gallery Murmur", loop: true, GolfSounds.GalleryFalloff, gone: 600f, spread: 90f);
            _murmur.clip = made;
            _murmur.volume = 0f;
            // Placed at the green's stand if it exists yet; otherwise StandAt places it when the
            // green's stand is next set.
            if (_greenStand != null) _murmur.transform.position = _greenStand.transform.position;
        }

        /// <summary>
        /// Starts the crowd's part for a live shot or a replay. The script flags are reset for
        /// both, but pending calls and the fore call are cleared only for a live shot, so a replay
        /// keeps any reaction still waiting.
        /// </summary>
        private void StartCrowd(Shot? shot, ShotResult? result, bool replay)
        {
            _script = CrowdScript.Empty;
            _scriptOf = null;
            _scriptReplay = replay;
            // Replays play at half share, except while a round is being watched.
            _scriptShare = replay && !RoundWatch.IsSelected ? 0.5f : 1f;
            _scriptFollowing = false;
            _scriptGroaned = false;
            _oohPlayed = false;
            if (!replay)
            {
                _foreAt = -1f;
                _pendingCalls.Clear();
                _shotFromTee = hole != null && hole.OnTee;
            }
            // With the gallery off or no result, the script stays empty and no fore is called.
            if (!GalleryOn || result == null || controller == null || controller.Ball == null) return;
            _scriptOf = result;
            // The script's end is taken from the ball's EndTime at the start, used later to tell
            // when it played through.
            _scriptEnd = controller.Ball.EndTime;
            _script = CrowdScript.For(result, hole!.CupPosition, shot != null && shot.Kind == ShotKind.Putt, _scriptEnd);
            // Fore is called only live, never for a ball ending in water, when
            // GolfSounds.CallsFore says so for the out-of-bounds rest and the flight time.
            if (!replay && !result.EndedInWater && GolfSounds.CallsFore(!hole.InBounds(result.RestPosition.X, result.RestPosition.Z), result.FlightTime))
                _foreAt = Time.unscaledTime + ForeDelay;
        }

        /// <summary>The shot the crowd's script belongs to.</summary>
        private ShotResult? _scriptOf;
        private double _scriptEnd;
        private bool _scriptReplay;
        /// <summary>The script's ball was playing last frame.</summary>
        private bool _scriptFollowing;
        private bool _scriptGroaned;
        private bool _oohPlayed;
        /// <summary>Whether the shot was played from the tee, for the drive's applause.</summary>
        private bool _shotFromTee;
        /// <summary>
        /// The gallery's swell over the ball's approach: it follows a rise at once and eases down
        /// on a fall.
        /// </summary>
        private float _swell;
        /// <summary>
        /// 0 talking, 1 hushed for a putt.
        /// </summary>
        private float _hush;

        /// <summary>
        /// Each frame: pick up finished stand and murmur work, follow the script while its ball
        /// plays, then set the murmur.
        /// </summary>
        private void UpdateCrowd(float seconds)
        {
            CollectStands();
            CollectMurmur();
            BallPlayback? ball = controller != null ? controller.Ball : null;
            // Scripting only while the ball playing is the scripted shot.
            bool scripting = _scriptOf != null && ball != null && ball.IsPlaying && ball.Current == _scriptOf;
            float wanted = 0f;
            if (scripting)
            {
                double time = ball!.PlaybackTime;
                // The script's swell at this playback time, at the shot's share.
                wanted = _script.SwellAt(time) * _scriptShare;
                PlayScriptUpTo(time);
            }
            else if (_scriptFollowing && ball != null && ball.Current == _scriptOf && ball.PlaybackTime >= _scriptEnd - 1e-6)
            {
                // Played through to its end: the rest of the script, and a replay's answer.
                PlayScriptUpTo(_scriptEnd);
                // A replay that played to its end hears its answers again, or applause in a
                // watched round.
                if (_scriptReplay && GalleryOn) AnswerAgain(_scriptOf!);
            }
            // Remembered so the end is recognized only on the first frame after playback stops.
            _scriptFollowing = scripting;
            // With SwellFallEase 0.4, the swell falls back over roughly that many seconds.
            _swell = wanted >= _swell ? wanted : (float)SoundMix.Ease(_swell, wanted, seconds, SwellFallEase);
            UpdateMurmur(seconds);
        }

        private void PlayScriptUpTo(double time)
        {
            // The groan and the ooh play at most once per script, since StartCrowd resets their
            // flags. Passing the script's end flushes any that were due before it.
            if (!_scriptGroaned && _script.GroanAt.HasValue && time >= _script.GroanAt.Value)
            {
                _scriptGroaned = true;
                GolfLog.Info(LogCategory, "Gallery: groan (" + (_script.Groan == GroanCause.LipOut ? "lipped out" : "slid by") + ")");
                // A delay of 0: the groan plays immediately, from the green's stand.
                GalleryReacted?.Invoke(CrowdReaction.Groan, 0f, GalleryGroup.Green);
                PlayCrowd(_greenStand, "Crowd/Aww", GolfSounds.ReactionLevel(CrowdReaction.Groan, holed: false, 0, drive: false) * _scriptShare);
            }
            if (!_oohPlayed && _script.OohAt.HasValue && time >= _script.OohAt.Value)
            {
                _oohPlayed = true;
                // An ooh at 0.8 of the shot's share.
                PlayCrowd(_greenStand, "Crowd/Ooh", 0.8f * _scriptShare);
            }
        }

        /// <summary>The murmur's volume: the gallery's level, hushed for a putt, under the curtain.</summary>
        private void UpdateMurmur(float seconds)
        {
            // The murmur wants placed stands and the gallery on; otherwise its level eases down to
            // silence and the loop stops.
            bool wanted = _stood && GalleryOn;
            if (_murmur == null)
            {
                // Not loaded yet: ask (once) and wait.
                if (wanted) AskForMurmur();
                return;
            }
            // Hushed only for a putt at hand and only where the occasion has a murmur share.
            float hushWanted = wanted && _murmurShare > 0f && PuttAtHand() ? 1f : 0f;
            // Moved toward the hush with HushSeconds and TalkAgainSeconds as its two durations, in
            // the same argument order UpdateFades uses for the curtain's rise and fall.
            _hush = (float)SoundMix.Toward(_hush, hushWanted, seconds, HushSeconds, TalkAgainSeconds);
            // The product of the crowd and murmur levels, the occasion's scale, the murmur's mix
            // with hush and swell, and the replay share, then the crowd volume and the curtain.
            float value = Mathf.Clamp01((wanted ? crowdLevel * murmurLevel * _galleryScale * GolfSounds.MurmurLevel(_murmurShare, _hush, _swell) * _crowdInReplay : 0f)
                                           * CrowdVolume * _curtain);
            _murmur.volume = value;
            KeepPlaying(_murmur, value > 0.0005f);
        }

        /// <summary>
        /// A putt at hand: the ball on the green (or the putter in hand) while the hole is not yet won.
        /// </summary>
        private bool PuttAtHand()
        {
            // A holed-out hole never hushes.
            if (hole == null || hole.IsHoledOut) return false;
            Vec3 ball = hole.BallPosition;
            // The lie is read again only when the ball's position changes; the sentinel start
            // makes the first call read it.
            if (ball != _hushBall) { _hushBall = ball; _hushOnGreen = hole.Lie == SurfaceType.Green; }
            Club? club = controller != null ? controller.ClubInHand : null;
            // GolfSounds.HushedForPutt combines the cached on-green flag, a putter in hand and the
            // holed-out state.
            return GolfSounds.HushedForPutt(_hushOnGreen, club != null && club.Category == ClubCategory.Putter, hole.IsHoledOut);
        }

        /// <summary>
        /// An impossible X, so the first PuttAtHand reads the lie.
        /// </summary>
        private Vec3 _hushBall = new Vec3(double.MaxValue, 0d, 0d); // the ball the hush was worked out for
        private bool _hushOnGreen;
        /// <summary>
        /// AnswerAgain replays _answers only when the replayed shot is this one.
        /// </summary>
        private ShotResult? _answersOf; // the shot whose crowd has been answered
        private readonly List<(float At, CrowdReaction Reaction, string Category, float Level, bool Tee)> _answers = new(); // the answers, heard again in its replay

        /// <summary>
        /// Works out the gallery's answer to the finished shot from the hole's outcome. The cup
        /// drop for a tap-in is scheduled here, ahead of the gallery check, so it sounds with the
        /// gallery off too.
        /// </summary>
        private void HandleShotFinished(Shot? shot, ShotResult? result)
        {
            // A shot finishing before ForeDelay has passed never calls fore.
            _foreAt = -1f;
            if (hole == null) return;
            // The scripted shot's remaining groan or ooh plays now, and the end-of-script path in
            // UpdateCrowd is skipped.
            if (result == _scriptOf) { PlayScriptUpTo(_scriptEnd); _scriptFollowing = false; }
            bool holed = hole.LastOutcome == HoleOutcome.HoledOut && !result!.CupCaptureTime.HasValue; // a tap-in
            // Tapping in delays the drop by 0.8 s; otherwise it plays on the next Update. It is
            // timed on scaled Time.time.
            if (holed) _cupDropAt = Time.time + (controller != null && controller.Ball != null && controller.Ball.IsTappingIn ? HandAfterBoom - 0.1f : 0f); // the hit's clatter, then the ball in the hole
            // Cleared even with the gallery off, so a replay does not answer with an older shot's
            // reactions.
            _answers.Clear();
            _answersOf = result;
            if (!GalleryOn) return;
            double distance = (hole.CupPosition - result!.StartPosition).HorizontalMagnitude; // from where the ball started to the cup
            switch (hole.LastOutcome)
            {
                case HoleOutcome.HoledOut:
                    // GolfSounds works out the reaction and any caller's word from strokes, par,
                    // distance and whether it was a tap-in.
                    CrowdReaction reaction = GolfSounds.HoledOut(hole.Strokes, hole.Par, distance, holed, out string? voice);
                    // A hole that does not count against par gets no caller. A tap-in or a holing
                    // from under 4 m gets nothing; anything longer gets applause.
                    if (!hole.CountsAgainstPar)
                    {
                        voice = null;
                        reaction = holed || distance < 4d ? CrowdReaction.None : CrowdReaction.Applause;
                    }
                    React(reaction, voice, _greenStand, GolfSounds.ReactionLevel(reaction, holed: true, distance, false));
                    break;
                case HoleOutcome.Water:
                    // A ball in the water is groaned at by whichever stand is nearer where it
                    // rests.
                    React(CrowdReaction.Groan, null, StandNearest(result.RestPosition), GolfSounds.ReactionLevel(CrowdReaction.Groan, false, distance, false));
                    break;
                case HoleOutcome.OutOfBounds:
                    // Out of bounds brings only the caller's word, from the unplaced crowd.
                    React(CrowdReaction.None, "Voice/OutOfBounds", _crowd, 0f);
                    break;
                case HoleOutcome.InPlay:
                    bool putt = shot != null && shot.Kind == ShotKind.Putt;
                    // A lip-out on the rim or in the hole counts as rolled to the cup.
                    bool rolledTo = result.CupOutcome == CupDynamics.Outcome.RimLipOut || result.CupOutcome == CupDynamics.Outcome.HoleLipOut;
                    // How far this shot carried the ball, for the drive's applause.
                    double into = (result.RestPosition - result.StartPosition).HorizontalMagnitude;
                    // One reaction at most: a groan first, then applause for the approach from the
                    // green's stand, then applause for a drive from the tee's stand.
                    if (GolfSounds.Groans(distance, hole.DistanceToPin, rolledTo))
                    {
                        // A groan already played by the script is not repeated.
                        if (!_scriptGroaned) React(CrowdReaction.Groan, null, _greenStand, GolfSounds.ReactionLevel(CrowdReaction.Groan, false, distance, false));
                    }
                    else if (GolfSounds.ApplaudsApproach(putt, hole.Lie == SurfaceType.Green, distance, hole.DistanceToPin))
                        React(CrowdReaction.Applause, null, _greenStand, GolfSounds.ReactionLevel(CrowdReaction.Applause, false, distance, false));
                    else if (GolfSounds.ApplaudsDrive(_shotFromTee, hole.Par, hole.Lie, into))
                        React(CrowdReaction.Applause, null, _teeStand, GolfSounds.ReactionLevel(CrowdReaction.Applause, false, distance, drive: true));
                    break;
            }
        }

        private void HandleHoleCompleted()
        {
            // Only the hole that ends the round, with the gallery on and this component active.
            if (_round == null || !_round.EndsRound || !GalleryOn || !isActiveAndEnabled) return;
            // 2.4 + 0.4 = 2.8 s after the hole is completed.
            float after = RoundApplauseDelay + CrowdDelay;
            // HandAfterBoom doubles here as the applause's level, 0.9.
            Due(after, "Crowd/Applause", HandAfterBoom, _greenStand); // the gallery's hand at the end of the round
            GalleryReacted?.Invoke(CrowdReaction.Applause, after, GalleryGroup.Green);
        }

        /// <summary>
        /// Queues the caller's word and the gallery's sound, raises GalleryReacted, and keeps the
        /// reaction in _answers for a replay. A call goes straight into the queue at level 1,
        /// without the occasion's scale that Due applies.
        /// </summary>
        private void React(CrowdReaction reaction, string? call, AudioSource? stand, float level)
        {
            if (reaction == CrowdReaction.None && string.IsNullOrEmpty(call)) return;
            GolfLog.Info(LogCategory, "Gallery: " + reaction + (string.IsNullOrEmpty(call) ? string.Empty : ", call " + call)
                + (stand == _teeStand ? ", from the tee" : stand == _greenStand ? ", from the green" : string.Empty));
            // The caller's voice a beat after the shot, the gallery's reaction a moment after that.
            if (!string.IsNullOrEmpty(call)) _pendingCalls.Add((Time.unscaledTime + CallDelay, call!, 1f, call == "Voice/OutOfBounds" ? _crowd : stand));
            // A call with no reaction stops here, leaving nothing for a replay to answer.
            if (reaction == CrowdReaction.None) return;
            // A groan follows 0.25 s after the event, the other reactions 0.4 s.
            float gap = reaction == CrowdReaction.Groan ? CallDelay : CrowdDelay;
            string category = reaction == CrowdReaction.Groan ? "Crowd/Aww" : reaction == CrowdReaction.Cheer ? "Crowd/Cheer" : "Crowd/Applause";
            GalleryReacted?.Invoke(reaction, gap, GroupOf(stand));
            Due(gap, category, level, stand);
            // The gap is kept relative, so a replay schedules it from its own end.
            _answers.Add((gap, reaction, category, level, stand == _teeStand));
        }

        /// <summary>A replay's gallery: the shot's own answers again, at their replay share; in a watched
        /// round, applause for a holed ball from far enough out.</summary>
        private void AnswerAgain(ShotResult result)
        {
            // Only the shot the answers were made for gets them again.
            if (result == _answersOf)
            {
                foreach ((float at, CrowdReaction reaction, string category, float level, bool tee) in _answers)
                {
                    // Each reaction gets its own replay share; a share of 0 leaves it out.
                    float share = GolfSounds.ReplayAnswerShare(reaction);
                    if (share <= 0f) continue;
                    GalleryReacted?.Invoke(reaction, at, tee ? GalleryGroup.Tee : GalleryGroup.Green);
                    Due(at, category, level * share, tee ? _teeStand : _greenStand);
                }
            }
            else if (RoundWatch.IsSelected && result.CupCaptureTime.HasValue && hole != null)
            {
                // In a watched round, a ball captured by the cup from 4 m or more gets applause
                // from the green.
                double tapped = (hole.CupPosition - result.StartPosition).HorizontalMagnitude;
                if (tapped >= 4d)
                {
                    GalleryReacted?.Invoke(CrowdReaction.Applause, CrowdDelay, GalleryGroup.Green);
                    Due(CrowdDelay, "Crowd/Applause", GolfSounds.ReactionLevel(CrowdReaction.Applause, true, tapped, false), _greenStand);
                }
            }
        }

        /// <summary>
        /// The delay becomes an absolute unscaled time, and the level is multiplied by the
        /// occasion's scale.
        /// </summary>
        private void Due(float after, string category, float level, AudioSource? stand) => _pendingCalls.Add((Time.unscaledTime + after, category, level * _galleryScale, stand));

        /// <summary>
        /// Runs first in Update. It plays the fore call, then every queued sound whose time has
        /// come.
        /// </summary>
        private void PlayDueCalls()
        {
            float now = Time.unscaledTime;
            // Fore plays from the unplaced crowd at the full crowd level, and the air ducks under
            // it as for a level of 1.
            if (_foreAt > 0f && now >= _foreAt)
            {
                _foreAt = -1f;
                GolfLog.Info(LogCategory, "Gallery: call Voice/Fore");
                if (PlayRecorded(_crowd, "Voice/Fore", CrowdLoudness, crowdLevel, 1f)) DuckUnder(_crowd, 1f);
            }
            // Walked backwards so RemoveAt does not skip the entry after a removed one.
            for (int index = _pendingCalls.Count - 1; index >= 0; index--)
            {
                if (now < _pendingCalls[index].At) continue;
                // Before the stands are placed, every queued sound plays from the unplaced crowd.
                AudioSource? from = _stood && _pendingCalls[index].Stand != null ? _pendingCalls[index].Stand : _crowd;
                // The tee's stand plays at 60%: with crowdLevel 0.5 and a queued 0.8, it plays at
                // 0.5 * 0.8 * 0.6 = 0.24.
                float lift = from == _teeStand ? 0.6f : 1f;
                if (PlayRecorded(from, _pendingCalls[index].Category, CrowdLoudness, crowdLevel * _pendingCalls[index].Level * lift, 1f))
                    DuckUnder(from, _pendingCalls[index].Level * lift);
                // Removed whether or not a recording was found, so a missing category is not
                // retried.
                _pendingCalls.RemoveAt(index);
            }
        }

        /// <summary>
        /// Plays at once, applying the occasion's scale itself because it bypasses Due.
        /// </summary>
        private void PlayCrowd(AudioSource? stand, string category, float level)
        {
            AudioSource? from = _stood && stand != null ? stand : _crowd;
            float lift = from == _teeStand ? 0.6f : 1f;
            if (PlayRecorded(from, category, CrowdLoudness, crowdLevel * level * _galleryScale * lift, 1f)) DuckUnder(from, level * _galleryScale * lift);
        }

        // The skills games' sounds: the explosion, the gallery's hand (or a fanfare without it) and the
        // games' synthesized cues.
        private const float HandAfterBoom = 0.9f;
        private const float SunkPitch = 0.8f;
        private const float HandLevel = 0.8f;
        private AudioClip? _explosion;
        /// <summary>
        /// Indexed by the GameCue value, with slot 0 (None) unused; cues from 8 up play nothing.
        /// </summary>
        private readonly AudioClip?[] _gameClips = new AudioClip?[8];

        public void PrepareGames()
        {
            // Only the applause is warmed, for Sunk and Fanfare.
            if (GolfSoundBank.Installed) _recorded.Warm("Crowd/Applause", CrowdLoudness);
        }

        public void PlayGameCue(GameCue cue)
        {
            // Needs the effects source, which Awake creates.
            if (cue == GameCue.None || _effects == null) return;
            float level = GameSounds.Level(cue);
            switch (cue)
            {
                case GameCue.Hit:
                    // Each hit pitched 0.95 to 1.06 so repeats differ.
                    Play(_effects, Explosion(), level, UnityEngine.Random.Range(0.95f, 1.06f));
                    break;
                case GameCue.Sunk:
                    // The same explosion lower, followed 0.9 s later by the hand.
                    Play(_effects, Explosion(), level, SunkPitch);
                    Hand(HandAfterBoom);
                    break;
                case GameCue.Fanfare:
                    Hand(0f);
                    break;
                default:
                    Play(_effects, GameClip(cue), level, 1f);
                    break;
            }
        }

        /// <summary>
        /// Synthesized on first use and kept.
        /// </summary>
        private AudioClip Explosion()
        {
            if (_explosion != null) return _explosion;
            return _explosion = Clip("Explosion", ProceduralSounds.Explosion(), out _);
        }

        /// <summary>The gallery's hand when the recorded sounds are there, else the fanfare.</summary>
        private void Hand(float after)
        {
            // The pick here only tests that an applause recording exists; Due picks again when it
            // plays.
            if (GolfSoundBank.Installed && CrowdVolume > 0.001f && _recorded.Pick("Crowd/Applause", CrowdLoudness, out _) != null)
            {
                // From the unplaced crowd, at HandLevel before the crowd level and the occasion's
                // scale.
                Due(after, "Crowd/Applause", HandLevel, _crowd);
                return;
            }
            // No recorded hand, or the crowd muted: the synthesized fanfare instead.
            Play(_effects, GameClip(GameCue.Fanfare), GameSounds.Level(GameCue.Fanfare), 1f);
        }

        private AudioClip? GameClip(GameCue cue)
        {
            int index = (int)cue;
            // Out-of-range or None cues give no clip.
            if (index <= 0 || index >= _gameClips.Length) return null;
            if (_gameClips[index] == null)
            {
                float[]? samples = GameSounds.Samples(cue);
                if (samples == null) return null;
                // A cue with no samples stays empty and is tried again next time.
                _gameClips[index] = Clip("Game" + cue, samples, out _);
            }
            return _gameClips[index];
        }

        // The interface: menu, curtain, banners and buttons.
        public const float CurtainLevel = 0.2f;
        private const float CurtainFallSeconds = 0.35f;
        private const float CurtainRiseSeconds = 1f;
        private const float ArrivalSeconds = 1.5f;
        /// <summary>
        /// Minimum unscaled seconds between two focus-move cues.
        /// </summary>
        private const float MoveGap = 0.06f;

        private AudioSource? _ui;
        private Task<float[][]>? _cueMaking;
        /// <summary>
        /// Indexed by UiCue value; slot 0 (None) is never filled.
        /// </summary>
        private readonly AudioClip?[] _cueClips = new AudioClip?[11];
        /// <summary>
        /// The curtain's current level, from CurtainLevel (0.2) closed up to 1 open; it multiplies
        /// the world's sources.
        /// </summary>
        private float _curtain = 1f;
        /// <summary>
        /// Rises from 0 to 1 over ArrivalSeconds after StartInterface, fading the world's air in.
        /// </summary>
        private float _arrival;
        /// <summary>
        /// -1 guarantees the first UpdateFades applies the curtain.
        /// </summary>
        private float _worldApplied = -1f;
        private bool _menuWas;
        private bool _curtainWas;
        /// <summary>
        /// The strongest cue asked for this frame, consumed and cleared by UpdateInterface.
        /// </summary>
        private UiCue _cue;
        private bool _cueIsBanner;
        private VisualElement? _listening;
        /// <summary>
        /// Frame stamps start at -10, so no early frame matches them by chance.
        /// </summary>
        private int _navigatedFrame = -10;
        private int _cancelFrame = -10;
        private int _clickFrame = -10;
        private int _struckFrame = -10;
        private float _lastMoveAt = -1f;

        /// <summary>The world's level: the curtain, the arrival fade and the duck under the gallery.</summary>
        private float AmbientFade => _curtain * _arrival * _ambienceDuck;

        /// <summary>
        /// Called from Start. The menu and curtain states are taken as they are, so a menu already
        /// open plays no Open cue on the first frame.
        /// </summary>
        private void StartInterface()
        {
            _menuWas = GameInput.MenuOpen;
            _curtainWas = GameInput.CurtainClosed;
            // The curtain starts at its target without easing.
            _curtain = _curtainWas ? CurtainLevel : 1f;
            _arrival = 0f;
            Listen();
            // A zero step applies the starting volumes at once.
            UpdateFades(0f);
        }

        /// <summary>
        /// Called from Awake; it builds every cue's samples on a worker, leaving slot 0 empty.
        /// </summary>
        private void PrepareInterface()
        {
            int count = _cueClips.Length;
            _cueMaking = Task.Run(() =>
            {
                float[][] made = new float[count][];
                for (int cue = 1; cue < count; cue++) made[cue] = UiSounds.Samples((UiCue)cue);
                return made;
            });
        }

        /// <summary>
        /// Also subscribed to UiSounds.Requested in OnEnable.
        /// </summary>
        private void Ask(UiCue cue) => Ask(cue, banner: false);

        /// <summary>Requests a cue for this frame, the stronger one winning.</summary>
        private void Ask(UiCue cue, bool banner)
        {
            UiCue stronger = UiSounds.Stronger(_cue, cue);
            // A request that does not beat the current one is dropped, and the banner flag stays
            // with whichever request set the cue.
            if (stronger == _cue) return;
            _cue = stronger;
            _cueIsBanner = banner;
        }

        private void HandleBanner(string title, bool highlight, string? tone)
        {
            Ask(UiSounds.ForBanner(title, highlight, tone), banner: true);
        }

        private void HandleShotRefused(Shot shot)
        {
            Ask(UiCue.Refused);
        }

        private void UpdateFades(float seconds)
        {
            float curtain = GameInput.CurtainClosed ? CurtainLevel : 1f;
            // Rising open takes CurtainRiseSeconds (1 s) and falling closed CurtainFallSeconds
            // (0.35 s).
            _curtain = (float)SoundMix.Toward(_curtain, curtain, seconds, CurtainRiseSeconds, CurtainFallSeconds);
            // A fall time of 0: the arrival never eases down once up.
            _arrival = (float)SoundMix.Toward(_arrival, 1d, seconds, ArrivalSeconds, 0d);
            // The world's sources at the curtain's level, applied only when it changes.
            if (!Mathf.Approximately(_curtain, _worldApplied))
            {
                // Only the strike, ground, effects and gallery sources get the curtain as their
                // volume. The turf, reflection, loops and music fold it into their volumes
                // elsewhere.
                _worldApplied = _curtain;
                SetVolume(_effects, _curtain);
                SetVolume(_strike, _curtain);
                foreach (AudioSource? ground in _grounds) SetVolume(ground, _curtain);
                SetVolume(_crowd, _curtain);
                SetVolume(_teeStand, _curtain);
                SetVolume(_greenStand, _curtain);
            }
            // Runs every frame, since the arrival and the duck change without the curtain.
            FadeAmbience(AmbientFade);
        }

        private static void SetVolume(AudioSource? source, float volume) { if (source != null) source.volume = volume; }

        /// <summary>
        /// Turns the frame's menu and curtain changes into cues, then plays the strongest cue of
        /// the frame.
        /// </summary>
        private void UpdateInterface()
        {
            Listen();
            bool open = GameInput.MenuOpen;
            // Menu or Back pressed, or a UI navigation cancel this frame.
            bool back = GameControls.Pressed(GameAction.Menu) || GameControls.Pressed(GameAction.Back) || _cancelFrame == Time.frameCount;
            // Opening or closing outranks a back press in the same frame.
            if (open != _menuWas) Ask(open ? UiCue.Open : UiCue.Close);
            else if (open && back) Ask(UiCue.Back);
            _menuWas = open;
            bool curtain = GameInput.CurtainClosed;
            if (curtain != _curtainWas) Ask(curtain ? UiCue.CurtainClose : UiCue.CurtainOpen);
            _curtainWas = curtain;
            UiCue cue = _cue;
            bool banner = _cueIsBanner;
            // Consumed here, so a cue asked for later in the frame waits for the next one.
            _cue = UiCue.None;
            _cueIsBanner = false;
            if (cue == UiCue.None) return;
            // A banner stays quiet under the gallery's calls, and a notice on the frame of a strike.
            if (banner && (_pendingCalls.Count > 0 || _foreAt > 0f)) return;
            // A notice banner on the frame of a strike stays quiet.
            if (banner && cue == UiCue.Notice && _struckFrame == Time.frameCount) return;
            // While the curtain is closed, only its closing cue plays.
            if (curtain && cue != UiCue.CurtainClose) return;
            PlayCue(cue);
        }

        /// <summary>
        /// The cue's clip is made on first use. The worker's samples are used when its task
        /// finished cleanly; otherwise the cue is synthesized on the spot.
        /// </summary>
        private void PlayCue(UiCue cue)
        {
            if (_ui == null) return;
            // The interface level times the cue's own level and the effects volume; at 0.001 or
            // below, nothing plays or is built.
            float level = Mathf.Clamp01(interfaceLevel * UiSounds.Level(cue) * EffectsVolume);
            if (level <= 0.001f) return;
            int index = (int)cue;
            if (index <= 0 || index >= _cueClips.Length) return;
            if (_cueClips[index] == null)
            {
                float[]? samples = _cueMaking != null && _cueMaking.Status == TaskStatus.RanToCompletion ? _cueMaking.Result[index] : UiSounds.Samples(cue);
                if (samples == null) return;
                _cueClips[index] = Clip("Ui" + cue, samples, out _);
            }
            // The interface source is shared with clicks, so its pitch is reset each time.
            _ui.pitch = 1f;
            _ui.PlayOneShot(_cueClips[index], level);
        }

        /// <summary>Attached to the screen's root (re-attached when the document rebuilds it).</summary>
        private void Listen()
        {
            // Registered on the document's root. Comparing against the root already listened to
            // makes this cheap to call every frame.
            VisualElement? root = hud != null ? hud.rootVisualElement : null;
            if (root == _listening) return;
            StopListening();
            _listening = root;
            if (root == null) return;
            // TrickleDown receives each event on its way down from the root, before the target
            // handles it.
            root.RegisterCallback<ClickEvent>(HandleClick, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationMoveEvent>(HandleNavigationMove, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationSubmitEvent>(HandleNavigationSubmit, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationCancelEvent>(HandleNavigationCancel, TrickleDown.TrickleDown);
            root.RegisterCallback<FocusInEvent>(HandleFocusIn, TrickleDown.TrickleDown);
        }

        private void StopListening()
        {
            if (_listening == null) return;
            _listening.UnregisterCallback<ClickEvent>(HandleClick, TrickleDown.TrickleDown);
            _listening.UnregisterCallback<NavigationMoveEvent>(HandleNavigationMove, TrickleDown.TrickleDown);
            _listening.UnregisterCallback<NavigationSubmitEvent>(HandleNavigationSubmit, TrickleDown.TrickleDown);
            _listening.UnregisterCallback<NavigationCancelEvent>(HandleNavigationCancel, TrickleDown.TrickleDown);
            _listening.UnregisterCallback<FocusInEvent>(HandleFocusIn, TrickleDown.TrickleDown);
            _listening = null;
        }

        /// <summary>
        /// Only a Button as the event's target clicks.
        /// </summary>
        private void HandleClick(ClickEvent evt) { if (evt.target is Button) PlayClick(); }
        private void HandleNavigationSubmit(NavigationSubmitEvent evt) { if (evt.target is Button) PlayClick(); }

        /// <summary>
        /// Moves and cancels are only stamped here; HandleFocusIn and UpdateInterface read the
        /// stamps.
        /// </summary>
        private void HandleNavigationMove(NavigationMoveEvent evt) => _navigatedFrame = Time.frameCount;
        private void HandleNavigationCancel(NavigationCancelEvent evt) => _cancelFrame = Time.frameCount;

        private void HandleFocusIn(FocusInEvent evt)
        {
            float now = Time.unscaledTime;
            // UiSounds.MoveHeard decides from this frame, the last navigation frame and MoveGap; a
            // passed move restarts the gap.
            if (!UiSounds.MoveHeard(Time.frameCount, _navigatedFrame, now, _lastMoveAt, MoveGap)) return;
            _lastMoveAt = now;
            Ask(UiCue.Move);
        }

        private void PlayClick()
        {
            // Click and submit can both arrive in one frame; the frame stamp lets only the first
            // sound.
            if (_ui == null || _clickFrame == Time.frameCount) return; // one click, one sound (click and submit both may fire)
            _clickFrame = Time.frameCount;
            if (_click == null) _click = Clip("Click", ProceduralSounds.UiClick(), out _);
            float level = Mathf.Clamp01(clickLevel * EffectsVolume);
            // The click plays at clickLevel times the effects volume, at pitch 1, and is skipped
            // at 0.001 or below.
            if (_click != null && level > 0.001f) { _ui.pitch = 1f; _ui.PlayOneShot(_click, level); }
        }

        // The mix: the listener muffled under menus, the air ducked under the gallery, the strike's filters.
        private const float ListenerLookEvery = 2f;
        private ListenerMixFilter? _listenerMix;
        private float _listenerLookAt;
        private AudioSource? _strike;
        private AudioLowPassFilter? _strikeDull;
        private AudioHighPassFilter? _strikeThin;
        private AudioSource? _turf;
        private AudioLowPassFilter? _turfDull;
        private AudioSource? _reflection;
        /// <summary>
        /// The loudest gallery sound heard in the current duck, 0..1, after distance.
        /// </summary>
        private float _duckHeard;
        /// <summary>
        /// Set by PlayRecorded. DuckUnder reads its length, so a duck must follow the PlayRecorded
        /// that played.
        /// </summary>
        private AudioClip? _lastPlayed;
        private float _ambienceDuck = 1f;
        /// <summary>
        /// Unscaled time the air's duck ends.
        /// </summary>
        private float _duckUntil = -1f;
        /// <summary>
        /// The gallery's level in a replay, eased toward the MixRules target.
        /// </summary>
        private float _crowdInReplay = 1f;

        /// <summary>
        /// Called from Awake. The strike's low- and high-pass start disabled, and VoiceStrike
        /// switches them per contact.
        /// </summary>
        private void PrepareMix()
        {
            _strike = CreateSource("Strike", loop: false);
            _strikeDull = _strike.gameObject.AddComponent<AudioLowPassFilter>();
            _strikeDull.enabled = false;
            _strikeThin = _strike.gameObject.AddComponent<AudioHighPassFilter>();
            _strikeThin.enabled = false;
            _turf = CreateSource("Strike Turf", loop: false);
            _turfDull = _turf.gameObject.AddComponent<AudioLowPassFilter>();
            _turfDull.enabled = false;
            _reflection = CreateSource("Strike Reflection", loop: false);
            AudioLowPassFilter dull = _reflection.gameObject.AddComponent<AudioLowPassFilter>();
            // The reflection is dulled at a fixed 3000 Hz.
            dull.cutoffFrequency = 3000f;
        }

        private void AttachListenerMix()
        {
            // The next search is scheduled before looking, so a scene without a listener is
            // searched again only every 2 s.
            _listenerLookAt = Time.unscaledTime + ListenerLookEvery;
            AudioListener? listener = FindFirstObjectByType<AudioListener>();
            if (listener == null) return;
            _listenerMix = listener.GetComponent<ListenerMixFilter>();
            // An existing mix filter on the listener is reused rather than doubled.
            if (_listenerMix == null) _listenerMix = listener.gameObject.AddComponent<ListenerMixFilter>();
        }

        /// <summary>Leaving the game leaves nothing muffled behind.</summary>
        private void UnmuffleListener()
        {
            // Called from OnDisable, so the world is not left muffled.
            if (_listenerMix != null) _listenerMix.MuffleTarget = 0;
        }

        /// <summary>The listener's muffle, the crowd's level in a replay and the air's duck, this frame.</summary>
        private void UpdateMix(float seconds)
        {
            // The listener, looked for again every few seconds until found; muffled while a menu covers the game.
            if (_listenerMix == null && Time.unscaledTime >= _listenerLookAt) AttachListenerMix();
            // Muffled while a menu is open or the home screen is pending, as MixRules decides, and
            // only with muffleUnderMenus on.
            if (_listenerMix != null) _listenerMix.MuffleTarget = muffleUnderMenus && MixRules.Muffles(GameInput.MenuOpen, PauseMenu.HomePending) ? 1f : 0f;
            bool replaying = controller != null && controller.IsReplaying;
            float wanted = crowdDucks ? MixRules.CrowdInReplay(replaying, RoundWatch.IsSelected) : 1f;
            // Eased over about 0.35 s toward the replay share.
            _crowdInReplay = (float)SoundMix.Ease(_crowdInReplay, wanted, seconds, 0.35f);
            // The outdoor air under the gallery's voices: down quickly, back up slowly.
            float under = crowdDucks && Time.unscaledTime < _duckUntil ? MixRules.AmbienceUnder(_duckHeard) : 1f;
            // Down within about 0.12 s, back up over about 0.9 s.
            float ease = under < _ambienceDuck ? 0.12f : 0.9f;
            _ambienceDuck = (float)SoundMix.Ease(_ambienceDuck, under, seconds, ease);
        }

        /// <summary>Called as a gallery voice starts: the air dips under it for the clip's length, less for a far stand.</summary>
        private void DuckUnder(AudioSource? from, float heard)
        {
            // Nothing ducks without a played clip or with the crowd muted.
            if (_lastPlayed == null || CrowdVolume <= 0) return;
            float near = 1f;
            Camera? camera = Camera.main;
            if (from != null && from != _crowd && camera != null)
                near = GolfSounds.GalleryFalloff(Vector3.Distance(camera.transform.position, from.transform.position));
            float now = Time.unscaledTime;
            float level = Mathf.Clamp01(heard) * near;
            // Overlapping voices keep the louder level, and the duck runs until the last of them
            // ends.
            _duckHeard = now < _duckUntil ? Mathf.Max(_duckHeard, level) : level;
            _duckUntil = Mathf.Max(_duckUntil, now + _lastPlayed.length);
        }

        /// <summary>The strike, colored by how it was hit.</summary>
        private void PlayStrike(double ballSpeedMps, float level, ClubCategory? club, SurfaceType lie, StrikeContact contact, Vec3? where)
        {
            // Ball speed from 8 to 75 m/s maps to 0..1. At 41.5 m/s alpha is 0.5, giving a level
            // of lerp(0.3, 1, 0.5) = 0.65 times the level and the contact's voice level.
            float alpha = Mathf.InverseLerp(8f, 75f, (float)ballSpeedMps);
            StrikeVoice voice = GolfSounds.VoiceOf(contact);
            float value = Mathf.Lerp(0.3f, 1f, alpha) * level * voice.Level;
            // The filters are set before the strike plays; they stay as set until the next strike.
            VoiceStrike(voice);
            // The recorded strike for the club and the lie, else the synthesized one.
            AudioClip? chosen = _recorded.Pick(GolfSounds.Strike(ShotKind.Full, club, lie, ballSpeedMps), _strikeLoudness, out float loudness);
            float pitched;
            // A recorded strike takes its makeup factor and a small random pitch on top of the
            // contact's pitch.
            if (chosen != null) { value *= loudness; pitched = UnityEngine.Random.Range(0.97f, 1.03f) * voice.Pitch; }
            else
            {
                // Without a recording, a hit above alpha 0.72 (about 56 m/s) uses the driver's
                // synthesized click and anything slower the iron's.
                chosen = alpha > 0.72f ? _driverImpact : _ironImpact;
                // From 1.12 at 8 m/s down to 0.96 at 75 m/s.
                pitched = Mathf.Lerp(1.12f, 0.96f, alpha) * voice.Pitch; // brighter for hotter strikes
            }
            Play(_strike, chosen, value, pitched);
            // The turf layer uses the same speed curve but its own level from the contact.
            if (voice.TurfLevel > 0f) PlayTurf(lie, Mathf.Lerp(0.3f, 1f, alpha) * level * voice.TurfLevel, voice, chosen!, pitched);
            // The echo needs the strike's place, which only a shot with a result provides.
            if (where.HasValue && echoAmongTrees) EchoAmongTrees(chosen!, value, pitched, where.Value);
            // Only impure contacts are logged.
            if (contact != StrikeContact.Pure) GolfLog.Info(LogCategory, "The strike is heard " + ContactWords(contact) + ".");
        }

        private static string ContactWords(StrikeContact contact) => contact switch
        {
            StrikeContact.Fat => "fat: duller, with turf under it",
            StrikeContact.Thin => "thin: a sharper, lighter click",
            StrikeContact.OffCenter => "off center: a little duller and lower",
            _ => "pure",
        };

        /// <summary>The strike's filters for this contact: dulled for a fat one, thinned for a thin one.</summary>
        private void VoiceStrike(StrikeVoice voice)
        {
            // A cutoff of 0 turns a filter off, so a pure contact plays unfiltered.
            bool dull = voice.LowPassHz > 0f;
            _strikeDull!.enabled = dull;
            if (dull) _strikeDull.cutoffFrequency = voice.LowPassHz;
            bool thin = voice.HighPassHz > 0f;
            _strikeThin!.enabled = thin;
            if (thin) _strikeThin.cutoffFrequency = voice.HighPassHz;
        }

        /// <summary>The turf under the strike, lined up with the strike's peak.</summary>
        private void PlayTurf(SurfaceType lie, float level, StrikeVoice voice, AudioClip strike, float strikePitch)
        {
            // Picks the turf layer for the lie, lines its peak up with the strike's and plays it
            // on the shared turf source.
            bool drillMat = controller != null && controller.PlayArea is DrivingRange;
            // A lie with no turf layer, or no turf source, adds nothing.
            string? category = GolfSounds.TurfLayer(lie, drillMat);
            if (category == null || _turf == null) return;
            AudioClip? chosen = _recorded.Pick(category, _strikeLoudness, out float loudness);
            // Recorded turf takes its makeup factor; otherwise bunkers use the sand impact and
            // every other lie the turf impact.
            if (chosen != null) level *= loudness;
            else if (lie == SurfaceType.Bunker) chosen = _sandImpact;
            else chosen = _turfImpact;
            // The curtain is applied here, since UpdateFades does not cover the turf source.
            float value = Volume(_turf, level) * _curtain;
            if (chosen == null || value <= 0.001f) return;
            bool dull = voice.LowPassHz > 0f;
            _turfDull!.enabled = dull;
            if (dull) _turfDull.cutoffFrequency = voice.LowPassHz;
            float pitch = UnityEngine.Random.Range(0.93f, 0.99f); // a shade lower than the strike
            // Positive: the turf starts later; negative: the turf starts part-way into its clip.
            float lag = MixRules.LayerLag(_recorded.PeakSeconds(strike), strikePitch, _recorded.PeakSeconds(chosen), pitch);
            _turf.Stop(); // the source is shared: a new strike restarts it
            _turf.clip = chosen;
            _turf.volume = value;
            _turf.pitch = pitch;
            // A negative lag is turned into clip samples at the turf's pitch: -0.01 s at pitch
            // 0.96 and 44100 Hz starts at sample 423.
            if (lag >= 0f)
            {
                _turf.timeSamples = 0;
                _turf.PlayDelayed(lag);
            }
            else
            {
                _turf.timeSamples = Mathf.Clamp(Mathf.RoundToInt(-lag * pitch * chosen.frequency), 0, Mathf.Max(0, chosen.samples - 1));
                _turf.Play();
            }
        }

        /// <summary>The strike a moment after, sent back by the trees around the ball; silent away from them.</summary>
        private void EchoAmongTrees(AudioClip clip, float level, float pitch, Vec3 where)
        {
            // Needs an active hole's trees; away from the trees the reach comes out at 0 and the
            // echo is skipped.
            TreeField? trees = hole != null && hole.isActiveAndEnabled ? hole.Trees : null;
            if (clip == null || trees == null || _reflection == null) return;
            // MixRules weighs being under a crown against a trunk within 4 m.
            float reach = MixRules.ReflectionLevel(trees.UnderCrown(where.X, where.Z), trees.NearTrunk(where.X, where.Z, 4d));
            // Scaled by the curtain here, as UpdateFades does not cover the reflection.
            float value = Volume(_reflection, level) * reach * _curtain;
            if (value <= 0.0005f) return;
            _reflection.clip = clip;
            _reflection.volume = value;
            _reflection.pitch = pitch;
            _reflection.panStereo = UnityEngine.Random.Range(-0.35f, 0.35f);
            // A random delay from MixRules, with a little random pan on each echo.
            _reflection.PlayDelayed(MixRules.ReflectionDelay(UnityEngine.Random.value));
        }

        // The arcade games' music (ArcadeMusic has the playlist's rules).
        private const string MusicRoot = "LannoRex/Music/";
        private const float MusicRiseSeconds = 2f;
        private const float MusicFallSeconds = 1.5f;
        /// <summary>
        /// The next track starts this many seconds before the current one's end, and the two fade
        /// across.
        /// </summary>
        private const float CrossfadeSeconds = 3f;
        private const float StingDuck = 0.2f;
        private const float StingDuckSeconds = 0.25f;
        private const float StingReturnSeconds = 2f;
        /// <summary>
        /// Static: the playlist is read once per run and shared by every instance.
        /// </summary>
        private static ArcadeMusic? s_music;
        private static bool s_musicLooked;
        private SkillsGameKind? _musicWanted;
        private SkillsGameKind? _musicPlaying;
        /// <summary>
        /// Real seconds until the current track's planned plays end.
        /// </summary>
        private double _trackLeft;
        private bool _crossfading;
        private AudioSource? _sting;
        private float _stingGain;
        /// <summary>
        /// Two sources, A and B, alternate, so a crossfade has one rising while the other falls.
        /// </summary>
        private readonly AudioSource?[] _musicSources = new AudioSource?[2];
        private readonly float[] _musicFades = new float[2];
        private readonly float[] _musicGains = new float[2];
        /// <summary>
        /// -1 means no slot is sounding as the current track.
        /// </summary>
        private int _musicNow = -1;
        private int _track = -1;
        private float _stingDip = 1f;
        private float _stingUntil = -1f;

        /// <summary>True while the playlist has a track.</summary>
        public static bool MusicInstalled => Music != null && Music.Any;

        /// <summary>The playlist, read once.</summary>
        private static ArcadeMusic? Music
        {
            // The flag is set before loading, so a missing playlist is not looked for again.
            get
            {
                if (s_musicLooked) return s_music;
                s_musicLooked = true;
                TextAsset? playlist = Resources.Load<TextAsset>(MusicRoot + "playlist");
                if (playlist == null) return null;
                s_music = ArcadeMusic.Parse(playlist.text);
                // The text asset is unloaded once parsed.
                Resources.UnloadAsset(playlist);
                return s_music;
            }
        }

        private float MusicVolume => (float)SoundMix.Music(Settings);

        /// <summary>
        /// Music for the game now on. The same game's music already playing continues; a game with no
        /// track stops the music.
        /// </summary>
        public void PlayMusicFor(SkillsGameKind kind)
        {
            // A game with no tracks, or no playlist, stops the music.
            int count = Music != null ? Music.Tracks(kind).Count : 0;
            if (count == 0) { StopMusic(); return; }
            _musicWanted = kind;
            if (_musicNow >= 0 && _musicPlaying == kind) return;
            // ArcadeMusic.FirstTrack picks the opening track from the count and a random draw.
            StartTrack(ArcadeMusic.FirstTrack(count, UnityEngine.Random.Range(0, count)), crossfade: false);
        }

        /// <summary>
        /// Only the wish is cleared and the sting's dip ended; UpdateMusic fades the tracks out and
        /// stops them.
        /// </summary>
        public void StopMusic()
        {
            _musicWanted = null;
            _stingUntil = -1f;
        }

        /// <summary>A win sting over the game's music, the music ducked under it; only while a game's music plays.</summary>
        public void PlayWinSting()
        {
            // A sting plays only over a game's music that is sounding and audible.
            if (_musicNow < 0 || _musicPlaying == null || Music == null || MusicVolume <= 0.001f) return;
            IReadOnlyList<MusicTrack> wins = Music.Wins(_musicPlaying.Value);
            if (wins.Count == 0) return;
            MusicTrack took = wins[UnityEngine.Random.Range(0, wins.Count)];
            // Loaded synchronously, each time a sting plays.
            AudioClip? clip = Resources.Load<AudioClip>(MusicRoot + took.Clip);
            if (clip == null) return;
            if (_sting == null)
            {
                _sting = CreateSource("Music Sting", loop: false);
                // The sting is not muffled under a menu and has nearly the highest priority.
                _sting.bypassListenerEffects = true;
                _sting.priority = 1;
            }
            _sting.clip = clip;
            _stingGain = (float)took.Gain;
            _sting.volume = Mathf.Clamp01(musicLevel * MusicVolume * _stingGain * _curtain);
            _sting.Play();
            // The music dips until 0.75 s before the sting ends, but for at least 0.5 s: a 3 s
            // sting dips it for 2.25 s, a 1 s one for 0.5 s.
            _stingUntil = Time.unscaledTime + Mathf.Max(0.5f, clip.length - 0.75f);
            GolfLog.Info(LogCategory, "Music: win sting " + took.Clip);
        }

        /// <summary>
        /// Loads a track for the wanted game, skipping unloadable ones, and starts it on the idle
        /// slot at volume 0 for UpdateMusic to raise.
        /// </summary>
        private void StartTrack(int index, bool crossfade)
        {
            if (_musicWanted == null) return;
            IReadOnlyList<MusicTrack> tracks = Music!.Tracks(_musicWanted.Value);
            // An index outside the list starts nothing.
            if (index < 0 || index >= tracks.Count) return;
            MusicTrack take = null!;
            AudioClip? clip = null;
            for (int tried = 0; tried < tracks.Count; tried++) // a track that cannot be loaded is skipped over
            {
                take = tracks[index];
                clip = Resources.Load<AudioClip>(MusicRoot + take.Clip);
                if (clip != null && clip.length > 0) break;
                clip = null;
                GolfLog.Warn(LogCategory, "Music: the track " + take.Clip + " could not be loaded.");
                index = ArcadeMusic.Next(index, tracks.Count);
            }
            // No track loaded at all: the music stops.
            if (clip == null) { StopMusic(); return; }
            // The first track takes slot 0, and each next one the slot not currently sounding.
            int slot = _musicNow < 0 ? 0 : 1 - _musicNow;
            if (_musicSources[slot] == null)
            {
                _musicSources[slot] = CreateSource(slot == 0 ? "Music A" : "Music B", loop: true);
                _musicSources[slot]!.bypassListenerEffects = true; // not muffled under a menu
                // Priority 0, the highest, keeps the music from being dropped when voices run out.
                _musicSources[slot]!.priority = 0;
            }
            AudioSource track = _musicSources[slot]!;
            // The slot is restarted from the beginning with the new clip.
            track.Stop();
            track.clip = clip;
            track.volume = 0f; // eased up in UpdateMusic
            track.pitch = musicTempo;
            track.Play();
            _musicFades[slot] = 0f;
            _musicGains[slot] = (float)take.Gain;
            _musicNow = slot;
            _musicPlaying = _musicWanted;
            _track = index;
            // Real seconds per play: a 120 s track at tempo 0.85 lasts about 141.2 s. The 0.1
            // floor avoids dividing by 0.
            double cycle = clip.length / Mathf.Max(0.1f, musicTempo);
            // The track plays ArcadeMusic.Plays(cycle) times before the next one.
            _trackLeft = ArcadeMusic.Plays(cycle) * cycle;
            _crossfading = crossfade;
            GolfLog.Info(LogCategory, "Music: " + _musicPlaying + " track " + (index + 1) + " of " + tracks.Count + ", " + take.Clip);
        }

        /// <summary>
        /// Before any track has started there is nothing to update.
        /// </summary>
        private void UpdateMusic(float seconds)
        {
            if (_musicSources[0] == null && _musicSources[1] == null) return;
            bool wanted = _musicWanted != null;
            if (wanted && _musicNow >= 0)
            {
                // Counted down in real seconds, capped at 0.1 per frame by LateUpdate.
                _trackLeft -= seconds;
                // The next track starts CrossfadeSeconds ahead of the end, the two crossfading.
                if (_trackLeft <= CrossfadeSeconds)
                    StartTrack(ArcadeMusic.Next(_track, Music!.Tracks(_musicWanted!.Value).Count), crossfade: true);
            }
            // Under a sting the music dips to 20%, over 0.25 s, and returns over 2 s.
            float duck = Time.unscaledTime < _stingUntil ? StingDuck : 1f;
            _stingDip = (float)SoundMix.Toward(_stingDip, duck, seconds, StingReturnSeconds, StingDuckSeconds);
            float level = musicLevel * MusicVolume * _stingDip * _curtain;
            for (int slot = 0; slot < _musicSources.Length; slot++)
            {
                AudioSource? track = _musicSources[slot];
                if (track == null) continue;
                // Only the current slot rises, and only while music is wanted.
                bool up = wanted && slot == _musicNow;
                float rise = _crossfading ? CrossfadeSeconds : MusicRiseSeconds;
                // A stop outside a crossfade fades out over 1.5 s.
                float fall = _crossfading && wanted ? CrossfadeSeconds : MusicFallSeconds;
                _musicFades[slot] = (float)SoundMix.Toward(_musicFades[slot], up ? 1f : 0f, seconds, rise, fall);
                track.volume = Mathf.Clamp01(level * _musicGains[slot] * _musicFades[slot]);
                // A slot that has faded to 0 is stopped and its clip cleared.
                if (!up && _musicFades[slot] <= 0 && track.isPlaying)
                {
                    track.Stop();
                    track.clip = null;
                    // The current slot stopping means nothing is playing, which lets PlayMusicFor
                    // start the same game again.
                    if (slot == _musicNow) { _musicNow = -1; _musicPlaying = null; }
                }
            }
            // The crossfade ends once the new track is fully up.
            if (_musicNow >= 0 && _musicFades[_musicNow] >= 1) _crossfading = false;
            // The sting follows live volume changes while it plays.
            if (_sting != null && _sting.isPlaying) _sting.volume = Mathf.Clamp01(musicLevel * MusicVolume * _stingGain * _curtain);
        }

        /// <summary>
        /// Builds the fixed sources and the synthesized clips, whose measured loudness is what the
        /// recordings are matched to from Start on.
        /// </summary>
        private void Awake()
        {
            _effects = CreateSource("Effects", loop: false);
            PrepareGround();
            PrepareMix();
            _ambience = CreateSource("Ambience", loop: true);
            _crowd = CreateSource("Gallery", loop: false);
            _ui = CreateSource("Interface", loop: false);
            _ui.bypassListenerEffects = true; // the interface is not muffled under the menus
            PrepareInterface();
            PrepareBall();
            // The driver's measured loudness becomes the target for every recorded strike.
            _driverImpact = Clip("DriverImpact", ProceduralSounds.ClubImpact(1f), out _strikeLoudness);
            _ironImpact = Clip("IronImpact", ProceduralSounds.ClubImpact(0.25f), out _);
            _puttImpact = Clip("PuttImpact", ProceduralSounds.PuttImpact(), out _puttLoudness);
            _turfImpact = Clip("TurfImpact", ProceduralSounds.GroundImpact(0.1f), out _turfLoudness);
            _sandImpact = Clip("SandImpact", ProceduralSounds.GroundImpact(1f), out _);
            _hardImpact = Clip("HardImpact", ProceduralSounds.HardImpact(), out _hardLoudness);
            _splash = Clip("Splash", ProceduralSounds.WaterSplash(), out _splashLoudness);
            _rustle = Clip("TreeRustle", ProceduralSounds.TreeRustle(), out _rustleLoudness);
            _cupDrop = Clip("CupDrop", ProceduralSounds.CupDrop(), out _cupLoudness);
            _click = Clip("Click", ProceduralSounds.UiClick(), out _);
            _ambience.clip = Recorded("sfx-ambient-wind_0-0_lp") ?? Clip("Wind", ProceduralSounds.AmbientWind(12f), out _); // the recorded light wind, else the synthesized wind
            // Must follow the clip setup above, as it creates the bird source and starts the first
            // loads.
            PrepareAmbience();
        }

        /// <summary>
        /// Null without a controller or an app.
        /// </summary>
        private LannoRexSettings? Settings => controller != null && controller.App != null ? controller.App.Settings : null;

        /// <summary>
        /// Gallery calls, the cup drop and the ambience's one-shots are timed here; the loops and
        /// fades are set in LateUpdate.
        /// </summary>
        private void Update()
        {
            PlayDueCalls();
            // Compared with scaled Time.time, as HandleShotFinished set it.
            if (_cupDropAt >= 0f && Time.time >= _cupDropAt)
            {
                _cupDropAt = -1f;
                // Played at HandAfterBoom's 0.9 as its level.
                PlayCupDrop(HandAfterBoom);
            }
            UpdateAmbience();
        }

        /// <summary>
        /// Both levels are clamped to 0..1. The rain loop, and the light rain's and strong wind's
        /// recordings, are created or asked for the first time they are needed.
        /// </summary>
        public void SetWeather(float wind, float rain)
        {
            _windLevel = Mathf.Clamp01(wind);
            _rainLevel = Mathf.Clamp01(rain);
            if (_rainLevel > 0.01f && _rain == null)
            {
                // Created once, the first time the rain passes 0.01.
                _rain = CreateSource("Rain", loop: true);
                // The recorded heavy rain, else the synthesized rain.
                _rain.clip = Recorded("sfx-ambient-rain_0-0_lp") ?? Clip("Rain", ProceduralSounds.Rain(8f), out _);
            }
            // Asked only when the heavy rain is itself a recording.
            if (_rainLevel > 0.01f) AskForLightRain();
            if (_windLevel >= StrongWindFrom) AskForStrongWind();
            // Reapplies the loops at once with the new weather.
            ApplySettings();
        }

        /// <summary>
        /// The static UI and banner events are subscribed first, so they work even without a
        /// controller.
        /// </summary>
        private void OnEnable()
        {
            UiSounds.Requested += Ask;
            HudToast.Shown += HandleBanner;
            if (controller == null) return;
            controller.ShotStarted += HandleShotStarted;
            controller.ReplayStarted += HandleReplayStarted;
            // Replayed and live ball events share one handler.
            controller.ReplayBallEvent += HandleBallEvent;
            controller.ShotFinished += HandleShotFinished;
            controller.BallEvent += HandleBallEvent;
            if (controller.App != null)
            {
                controller.App.SettingsChanged += ApplySettings;
                controller.App.ShotRefused += HandleShotRefused;
            }
        }

        /// <summary>
        /// Mirrors OnEnable's subscriptions, and leaves the listener unmuffled.
        /// </summary>
        private void OnDisable()
        {
            UiSounds.Requested -= Ask;
            HudToast.Shown -= HandleBanner;
            UnmuffleListener();
            if (controller == null) return;
            controller.ShotStarted -= HandleShotStarted;
            controller.ReplayStarted -= HandleReplayStarted;
            controller.ReplayBallEvent -= HandleBallEvent;
            controller.ShotFinished -= HandleShotFinished;
            controller.BallEvent -= HandleBallEvent;
            if (controller.App != null)
            {
                controller.App.SettingsChanged -= ApplySettings;
                controller.App.ShotRefused -= HandleShotRefused;
            }
        }

        /// <summary>
        /// Runs after Awake, so the synthesized loudness values are set when WarmRecorded uses
        /// them.
        /// </summary>
        private void Start()
        {
            WarmRecorded(); // the recorded sounds load before the round's strokes ask for them
            StartInterface();
            AttachListenerMix();
            ApplySettings();
            // The round's events are subscribed here and dropped in OnDestroy, not on disable.
            _round = FindFirstObjectByType<CoursePlayer>();
            if (_round != null)
            {
                _round.HoleCompleted += HandleHoleCompleted;
                _round.HoleBuilt += HandleHoleBuilt;
                _round.TeesMoved += PlaceGallery;
                if (_round.Layout != null) HandleHoleBuilt(); // the hole was built before this Start
            }
        }

        /// <summary>The recorded sounds loaded and measured up front, ahead of their first use.</summary>
        private void WarmRecorded()
        {
            // Set even when the bank is absent, so WarmGallery may run later.
            _warmAsked = true;
            // Without the bank, _warmSince stays -1 and no ready time is ever logged.
            if (!GolfSoundBank.Installed) return;
            _recorded.Warm("Strike/Putt", _puttLoudness);
            _recorded.Warm("Strike/Driver", _strikeLoudness);
            _recorded.Warm("Strike/Iron", _strikeLoudness);
            _recorded.Warm("Strike/Chip", _strikeLoudness);
            _recorded.Warm("Land/Fairway", _turfLoudness);
            _recorded.Warm("Land/Green", _turfLoudness);
            _recorded.Warm("Land/Rough", _turfLoudness);
            _recorded.Warm("Land/Hard", _hardLoudness);
            _recorded.Warm("Cup", _cupLoudness);
            _recorded.Warm("Flagstick", _hardLoudness);
            _recorded.Warm("Strike/Sand", _strikeLoudness);
            _recorded.Warm("Strike/Rough", _strikeLoudness);
            _recorded.Warm("Water", _splashLoudness);
            _recorded.Warm("Tree", _rustleLoudness);
            // The applause is warmed only off a drill.
            if (hole != null && !hole.InDrill) _recorded.Warm("Crowd/Applause", CrowdLoudness);
            WarmGallery();
            _recorded.Warm("Bag/Draw", BagLoudness);
            _recorded.Warm("Bag/Rattle", BagLoudness);
            // Measured in real time, so PumpRecorded can log how long the warm took.
            _warmSince = Time.realtimeSinceStartup;
        }

        private void PumpRecorded()
        {
            _recorded.Pump();
            // The ready time is logged once, when the bank reports everything warm.
            if (_warmSince < 0f || !_recorded.IsWarm) return;
            GolfLog.Info(LogCategory, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "The recorded golf sounds are ready ({0:F1} s after the scene started).", Time.realtimeSinceStartup - _warmSince));
            _warmSince = -1f;
        }

        private void LateUpdate()
        {
            // Capped at 0.1 s: a 0.5 s hitch advances the fades as if 0.1 s had passed.
            float seconds = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // UpdateMix comes before UpdateFades because the fades read the duck it sets, and the
            // loads are collected before UpdateLoops uses them.
            PumpRecorded();
            UpdateMix(seconds);
            UpdateFades(seconds);
            CollectStrongWind();
            CollectLightRain();
            UpdateLoops();
            UpdateBall(seconds);
            UpdateCrowd(seconds);
            UpdateMusic(seconds);
            UpdateInterface();
        }

        /// <summary>
        /// Drops the round's events and the UI callbacks, destroys the synthesized clips and
        /// releases the recorded ones.
        /// </summary>
        private void OnDestroy()
        {
            if (_round != null)
            {
                _round.HoleCompleted -= HandleHoleCompleted;
                _round.HoleBuilt -= HandleHoleBuilt;
                _round.TeesMoved -= PlaceGallery;
            }
            StopListening();
            foreach (AudioClip clip in _generatedClips)
            {
                if (clip != null) Destroy(clip);
            }
            _recorded.Release();
        }

        /// <summary>
        /// Water, gallery and ambience are all placed again for the new hole.
        /// </summary>
        private void HandleHoleBuilt()
        {
            StandWater();
            PlaceGallery();
            PlaceAmbience();
        }

        /// <summary>
        /// The settings' volumes, read fresh each time through SoundMix.
        /// </summary>
        private float EffectsVolume => (float)SoundMix.Effects(Settings);
        private float AmbienceVolume => (float)SoundMix.Ambience(Settings);
        private float CrowdVolume => (float)SoundMix.Crowd(Settings);

        /// <summary>
        /// Run on settings changes, new weather and at Start.
        /// </summary>
        private void ApplySettings()
        {
            bool on = AmbienceVolume > 0f;
            // A recording is told apart from the synthesized wind (named Wind) by its name's
            // prefix.
            _recordedWind = _ambience!.clip != null && _ambience.clip.name.StartsWith("sfx-");
            // The light wind starts at a random point when the ambience volume is above 0, and
            // stops at 0.
            if (on && !_ambience.isPlaying) StartLoop(_ambience);
            else if (!on && _ambience.isPlaying) _ambience.Stop();
            UpdateLoops();
            WarmGallery();
        }

        /// <summary>The wind and rain loops: the wind swelling with its gusts and crossfading to the strong
        /// wind, the rain crossfading between its light and heavy loops.</summary>
        private void UpdateLoops()
        {
            // Called each LateUpdate and from ApplySettings.
            if (_ambience == null) return;
            float ambience = AmbienceVolume * AmbientFade;
            // Gusts follow scaled Time.time.
            float gust = WindGusts.Strength(Time.time, WindGusts.Seed);
            float swell = (float)SoundMix.WindSwell(_windLevel, gust);
            float strongShare = _strongWind != null ? (float)SoundMix.StrongWindShare(_windLevel, gust) : 0f;
            // The strong wind's share takes up to 60% off the light wind: at a share of 1 the
            // light wind plays at 0.4.
            _ambience.volume = Mathf.Clamp01(ambienceLevel * ambience * swell * (1f - 0.6f * strongShare));
            // A gust 1.5 in full wind adds 0.01 to the pitch.
            float flutter = 0.02f * (gust - 1f) * _windLevel;
            // A recording varies 0.98..1.02 with the wind, the synthesized wind 0.9..1.25.
            _ambience.pitch = (_recordedWind ? Mathf.Lerp(0.98f, 1.02f, _windLevel) : Mathf.Lerp(0.9f, 1.25f, _windLevel)) + flutter;
            if (_strongWind != null)
            {
                _strongWind.volume = Mathf.Clamp01(ambienceLevel * ambience * swell * strongShare * strongWindLevel);
                KeepPlaying(_strongWind, AmbienceVolume > 0f && strongShare > 0.001f);
            }
            if (_rain != null)
            {
                // The rain's level rises from 0.12 to 0.42 of the ambience with the rain.
                float rain = ambience * Mathf.Lerp(0.12f, 0.42f, _rainLevel);
                // With the light loop loaded, SoundMix sets the split. While it is still loading
                // the heavy loop waits silent; with no light loop coming, the heavy loop plays
                // alone.
                float heavyShare = _lightRain != null ? (float)SoundMix.HeavyRainShare(_rainLevel) : _lightRainAsking != null ? 0f : 1f;
                bool raining = AmbienceVolume > 0f && _rainLevel > 0.01f;
                // Square roots keep the power even across the crossfade: at a share of 0.5 each
                // loop plays at about 0.707.
                _rain.volume = Mathf.Clamp01(rain * Mathf.Sqrt(heavyShare));
                KeepPlaying(_rain, raining && heavyShare > 0.001f);
                if (_lightRain != null)
                {
                    _lightRain.volume = Mathf.Clamp01(rain * lightRainLevel * Mathf.Sqrt(1f - heavyShare));
                    KeepPlaying(_lightRain, raining && heavyShare < 0.999f);
                }
            }
        }

        /// <summary>
        /// Starts a loop that is wanted but not playing, and stops one that is playing but not
        /// wanted.
        /// </summary>
        private static void KeepPlaying(AudioSource loop, bool wanted)
        {
            if (wanted && !loop.isPlaying) { StartLoop(loop); return; }
            if (!wanted && loop.isPlaying) loop.Stop();
        }

        /// <summary>A loop started at a random point of its clip.</summary>
        private static void StartLoop(AudioSource loop)
        {
            // A random start keeps loops from all beginning at the same point.
            if (loop.clip != null && loop.clip.samples > 0) loop.timeSamples = UnityEngine.Random.Range(0, loop.clip.samples);
            loop.Play();
        }

        private void AskForStrongWind()
        {
            // Asked once, and only when the light wind is a recording.
            if (_strongWindAsked || _ambience == null || _ambience.clip == null || !_ambience.clip.name.StartsWith("sfx-")) return;
            _strongWindAsked = true;
            _strongWindAsking = Resources.LoadAsync<AudioClip>(RecordedRoot + StrongWindRecording);
        }

        private void CollectStrongWind()
        {
            // Polled each LateUpdate; a failed load leaves no strong wind.
            if (_strongWindAsking == null || !_strongWindAsking.isDone) return;
            AudioClip? made = _strongWindAsking.asset as AudioClip;
            _strongWindAsking = null;
            if (made == null) return;
            _strongWind = CreateSource("Strong Wind", loop: true);
            _strongWind.clip = made;
            _strongWind.volume = 0f;
        }

        private void AskForLightRain()
        {
            // Asked once, and only when the heavy rain is a recording.
            if (_lightRainAsked || _rain == null || _rain.clip == null || !_rain.clip.name.StartsWith("sfx-")) return;
            _lightRainAsked = true;
            _lightRainAsking = Resources.LoadAsync<AudioClip>(RecordedRoot + LightRainRecording);
        }

        private void CollectLightRain()
        {
            // Polled each LateUpdate; until this lands, UpdateLoops holds the heavy rain silent.
            if (_lightRainAsking == null || !_lightRainAsking.isDone) return;
            AudioClip? made = _lightRainAsking.asset as AudioClip;
            _lightRainAsking = null;
            if (made == null) return;
            _lightRain = CreateSource("Light Rain", loop: true);
            _lightRain.clip = made;
            _lightRain.volume = 0f;
        }

        /// <summary>The hole's streams, heard from places along them a little above the water.</summary>
        private void StandWater()
        {
            // Places the running water for the new hole; with no hole to place on, the water is
            // cleared.
            if (_round == null) return;
            if (_water == null)
            {
                GameObject running = new("Running Water");
                running.transform.SetParent(transform, worldPositionStays: false);
                _water = running.AddComponent<WaterSound>();
            }
            IHoleLayout? layout = _round.Layout;
            Terrain? terrain = _round.HoleTerrain;
            if (layout == null || terrain == null) { _water.Stand(null, null); return; }
            // AlongStreams chooses the places from the streams and the line of play.
            List<WaterSoundPlace> places = WaterSoundPlaces.AlongStreams(layout.Streams, layout.LineOfPlay, 4, 45f, 120f);
            Vector3[] where = new Vector3[places.Count];
            float[] loudness = new float[places.Count];
            Vector3 origin = terrain.transform.position;
            for (int place = 0; place < places.Count; place++)
            {
                Vector2 at = places[place].At;
                float level = float.IsNaN(places[place].Level) ? terrain.SampleHeight(origin + new Vector3(at.x, 0f, at.y)) : places[place].Level; // the water's level, else the terrain's
                where[place] = origin + new Vector3(at.x, level + 0.3f, at.y); // a little above the water
                // Each place keeps its own loudness, handed to WaterSound with the positions.
                loudness[place] = places[place].Loudness;
            }
            _water.Stand(where, loudness);
            if (places.Count > 0) GolfLog.Info(LogCategory, "Running water is heard from " + places.Count + (places.Count == 1 ? " place" : " places") + " on this hole.");
        }

        /// <summary>
        /// Plays or skips the strike by the settings and the shot's origin, and starts the
        /// gallery's part.
        /// </summary>
        private void HandleShotStarted(Shot? shot, ShotResult? result)
        {
            // A shot whose source is "Computer" counts as a preview.
            bool preview = shot != null && shot.Source == "Computer";
            ShotOrigin from = ShotProvenance.OriginOf(shot != null ? shot.Source : null);
            LannoRexSettings? settings = Settings;
            // With no settings the strike always plays.
            bool play = GolfSounds.PlaysStrike(settings != null ? settings.strikeSound : StrikeSound.Always, from, replay: false, computer: preview);
            // A skipped strike still stamps the frame, so a notice banner on that frame stays
            // quiet.
            if (play) PlayStrikeOf(shot!, controller!.CurrentStrike, result);
            else _struckFrame = Time.frameCount;
            // Only shots from a launch monitor are logged.
            if (from == ShotOrigin.Monitor) LogStrike(shot!, play);
            StartCrowd(shot, result, replay: false);
        }

        /// <summary>A replay: its strike and its gallery.</summary>
        private void HandleReplayStarted(Shot? shot, ShotResult? result)
        {
            // The strike's analysis exists only for the current shot; older replays sound as clean
            // strikes.
            StrikeAnalysis? analysed = controller != null && shot == controller.CurrentShot ? controller.CurrentStrike : null;
            PlayStrikeOf(shot!, analysed, result);
            StartCrowd(shot, result, replay: true);
        }

        /// <summary>The live strike in the log: how long after the launch monitor's message it sounded.</summary>
        private void LogStrike(Shot shot, bool struck)
        {
            // Wall-clock time since the shot's timestamp; a negative gap is logged as 0.
            double sinceMessage = (DateTime.UtcNow - shot.TimestampUtc).TotalMilliseconds;
            if (_outputLatencyMs < 0f)
            {
                AudioSettings.GetDSPBufferSize(out int buffer, out int buffers);
                int rate = Mathf.Max(1, AudioSettings.outputSampleRate);
                // The DSP buffer length over the output rate: 1024 samples times 4 buffers at
                // 48000 Hz is about 85.3 ms.
                _outputLatencyMs = 1000f * buffer * Mathf.Max(1, buffers) / rate;
            }
            GolfLog.Info(LogCategory, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Strike of shot #{0}: {1:F0} ms after the launch monitor's message arrived, and about {2:F0} ms more for the sound output. {3}",
                shot.ShotNumber, Math.Max(0d, sinceMessage), _outputLatencyMs,
                struck ? "The game's strike was played (STRIKE SOUND: ALWAYS)." : "The game's strike was not played (STRIKE SOUND: NOT FOR MY SWINGS)."));
        }

        private void PlayStrikeOf(Shot shot, StrikeAnalysis? strike, ShotResult? result)
        {
            // The strike's frame is stamped for UpdateInterface's notice rule.
            _struckFrame = Time.frameCount;
            // A putt's own sound; every other shot colored by the club, the lie and the contact.
            if (shot.Kind == ShotKind.Putt)
            {
                // Putt speed from 0.5 to 6 m/s maps to levels from 0.35 to 0.8: 3.25 m/s plays at
                // 0.575.
                float level = Mathf.Lerp(0.35f, 0.8f, Mathf.InverseLerp(0.5f, 6f, (float)shot.Ball.SpeedMps));
                // The recorded putt, else the synthesized one at pitch 1.
                if (!PlayRecorded(_effects, "Strike/Putt", _puttLoudness, level, UnityEngine.Random.Range(0.97f, 1.03f))) Play(_effects, _puttImpact, level, 1f);
                return;
            }
            ClubCategory? club = controller != null && controller.ClubInHand != null ? controller.ClubInHand.Category : (ClubCategory?)null;
            // With strikeByContact off, every strike is pure.
            StrikeContact contact = strikeByContact ? GolfSounds.ContactOf(shot.Kind, strike != null ? strike.Kind : StrikeKind.Clean) : StrikeContact.Pure;
            // Without a controller the lie is fairway; without a result there is no echo.
            PlayStrike(shot.Ball.SpeedMps, 1f, club, controller != null ? controller.StrikeLie : SurfaceType.Fairway, contact, result != null ? result.StartPosition : (Vec3?)null);
        }

        /// <summary>
        /// Public overloads: the club unknown, the lie fairway, a pure contact and no echo.
        /// </summary>
        public void PlayStrike(double ballSpeedMps, float level) => PlayStrike(ballSpeedMps, level, null, SurfaceType.Fairway);

        public void PlayStrike(double ballSpeedMps, float level, ClubCategory? club, SurfaceType lie) => PlayStrike(ballSpeedMps, level, club, lie, StrikeContact.Pure, null);

        /// <summary>
        /// Each ball event plays on the next ground voice, scaled by the camera-distance falloff,
        /// preferring a recording where a category exists.
        /// </summary>
        private void HandleBallEvent(TrajectoryEvent ballEvent)
        {
            float speed = (float)ballEvent.Speed;
            // Impact speeds from 1 to 28 m/s map to 0..1.
            float alpha = Mathf.InverseLerp(1f, 28f, speed);
            Vector3 where = ballEvent.Position.ToUnity();
            float near = Attenuation(where);
            switch (ballEvent.Type)
            {
                case TrajectoryEventType.Bounce:
                    if (speed < 1.2f) break; // a plop at walking pace is silent
                    AudioSource landing = GroundAt(where);
                    float volume = Mathf.Lerp(0.2f, 1f, alpha) * near;
                    // A cart path is a hard landing with its own loudness target.
                    bool hardThud = ballEvent.Surface == SurfaceType.CartPath;
                    if (!PlayRecorded(landing, GolfSounds.Landing(ballEvent.Surface), hardThud ? _hardLoudness : _turfLoudness, volume, UnityEngine.Random.Range(0.96f, 1.04f)))
                    {
                        if (hardThud)
                            Play(landing, _hardImpact, Mathf.Lerp(0.3f, 1f, alpha) * near, Mathf.Lerp(1.1f, 0.95f, alpha));
                        else if (ballEvent.Surface == SurfaceType.Bunker)
                            Play(landing, _sandImpact, volume, Mathf.Lerp(1.05f, 0.95f, alpha));
                        else
                            Play(landing, _turfImpact, volume, Mathf.Lerp(1.06f, 0.92f, alpha));
                    }
                    break;
                case TrajectoryEventType.Splash:
                    AudioSource splashing = GroundAt(where);
                    float splash = Mathf.Lerp(0.45f, 1f, alpha) * near;
                    if (!PlayRecorded(splashing, "Water", _splashLoudness, splash, UnityEngine.Random.Range(0.97f, 1.03f))) Play(splashing, _splash, splash, 1f);
                    break;
                case TrajectoryEventType.Knock:
                    AudioSource rustling = GroundAt(where);
                    float rustle = Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(3f, 45f, speed)) * near;
                    if (!PlayRecorded(rustling, "Tree", _rustleLoudness, rustle, UnityEngine.Random.Range(0.95f, 1.05f))) Play(rustling, _rustle, rustle, 1f);
                    break;
                case TrajectoryEventType.Obstacle:
                    // Obstacles have no recorded category; the hard impact plays.
                    Play(GroundAt(where), _hardImpact, Mathf.Lerp(0.4f, 1f, Mathf.InverseLerp(3f, 45f, speed)) * near, 1f);
                    break;
                case TrajectoryEventType.Inflatable:
                    // Slower than 0.6 m/s an inflatable makes no sound.
                    if (speed < 0.6f) break;
                    if (_inflatableHit == null) _inflatableHit = Clip("InflatableHit", ProceduralSounds.InflatableHit(), out _);
                    Play(GroundAt(where), _inflatableHit, Mathf.Lerp(0.25f, 0.6f, alpha) * near, Mathf.Lerp(1.25f, 1f, alpha));
                    break;
                case TrajectoryEventType.Flagstick:
                    AudioSource pole = GroundAt(where);
                    float clink = Mathf.Lerp(0.5f, 1f, Mathf.InverseLerp(1f, 30f, speed)) * near;
                    if (!PlayRecorded(pole, "Flagstick", _hardLoudness, clink, UnityEngine.Random.Range(0.97f, 1.03f))) Play(pole, _hardImpact, clink, 1.7f);
                    break;
                case TrajectoryEventType.WallImpact:
                    AudioSource glass = GroundAt(where);
                    float thump = Mathf.Lerp(0.3f, 0.7f, alpha) * near;
                    // A glass wall reuses the splash recordings pitched up and no longer than 0.7
                    // s, else the synthesized splash at pitch 1.35.
                    if (!PlayRecorded(glass, "Water", _splashLoudness, thump, UnityEngine.Random.Range(1.06f, 1.16f), 0.7f)) Play(glass, _splash, thump, 1.35f);
                    break;
                case TrajectoryEventType.PadStrike:
                    // A pad strike at 0.25 m/s or slower is silent.
                    if (speed <= 0.25f) break;
                    Play(GroundAt(where), _hardImpact, 0.12f * near, 1.45f);
                    break;
                case TrajectoryEventType.MissileStrike:
                    Play(GroundAt(where), _hardImpact, 0.22f * near, 1.3f);
                    break;
                case TrajectoryEventType.CupEntry:
                    // The cup drop uses 0.9 as its base level, times the distance falloff.
                    PlayCupDrop(HandAfterBoom * near);
                    break;
            }
        }

        private void PlayCupDrop(float level)
        {
            if (!PlayRecorded(_effects, "Cup", _cupLoudness, level, UnityEngine.Random.Range(0.98f, 1.02f))) Play(_effects, _cupDrop, level, 1f);
        }

        /// <summary>
        /// 1 at the camera, falling by 1/(1 + d/halfVolumeDistance); with no camera the distance
        /// counts as 0 and the level is 1.
        /// </summary>
        private float Attenuation(Vector3 position)
        {
            Camera? camera = Camera.main;
            float distance = camera != null ? Vector3.Distance(camera.transform.position, position) : 0f;
            return 1f / (1f + distance / Mathf.Max(1f, halfVolumeDistance));
        }

        /// <summary>The ambience's level, for other sounds that belong to the world's air.</summary>
        public float AmbientMasterVolume => AmbienceVolume * AmbientFade;

        /// <summary>An inflatable knocked by the ball.</summary>
        public void PlayInflatableHit()
        {
            if (_inflatableHit == null) _inflatableHit = Clip("InflatableHit", ProceduralSounds.InflatableHit(), out _);
            Play(_effects, _inflatableHit, 0.7f, UnityEngine.Random.Range(0.94f, 1.08f));
        }

        /// <summary>A club drawn out of the bag.</summary>
        public void PlayClubDrawn() => PlayRecorded(_effects, "Bag/Draw", BagLoudness, bagLevel, 1f);

        /// <summary>The bag's clubs knocking together (at most once in RattleGap seconds).</summary>
        public void PlayBagRattle(float level)
        {
            if (Time.unscaledTime < _nextRattleAt) return;
            // The gap starts only when a rattle played; no recording, no gap.
            if (PlayRecorded(_effects, "Bag/Rattle", BagLoudness, bagLevel * level, UnityEngine.Random.Range(0.97f, 1.03f))) _nextRattleAt = Time.unscaledTime + RattleGap;
        }

        /// <summary>
        /// A sound from its recorded set, level-matched to the given loudness; false when the set is
        /// absent and the caller plays its synthesized sound.
        /// </summary>
        private bool PlayRecorded(AudioSource? source, string? category, float loudness, float level, float pitch) => PlayRecorded(source, category, loudness, level, pitch, 0f);

        /// <summary>As above, with a ceiling on how long the file may be (0: no limit).</summary>
        private bool PlayRecorded(AudioSource? source, string? category, float loudness, float level, float pitch, float longest)
        {
            // A null category means the caller's synthesized sound plays instead.
            if (category == null) return false;
            AudioClip? chosen = _recorded.Pick(category, loudness, out float makeup, longest);
            if (chosen == null) return false;
            _lastPlayed = chosen; // the air's duck lasts the clip's length
            // The makeup factor brings the file to the target loudness before the level and the
            // volumes apply.
            Play(source, chosen, level * makeup, pitch);
            return true;
        }

        private void Play(AudioSource? source, AudioClip? clip, float level, float pitch)
        {
            // Volume clamps the level and applies effectsLevel and the crowd or effects volume;
            // below 0.001 nothing plays.
            float volume = Volume(source, level);
            if (clip == null || source == null || volume <= 0.001f) return;
            source.pitch = pitch;
            source.PlayOneShot(clip, volume);
        }

        /// <summary>The gallery's sources on the crowd volume, the rest on the effects volume.</summary>
        private float Volume(AudioSource? source, float level)
            => Mathf.Clamp01(effectsLevel * Mathf.Clamp01(level) * (IsGallery(source) ? CrowdVolume : EffectsVolume));

        /// <summary>
        /// A child object, so it is destroyed with this component; 2D, and silent until played.
        /// </summary>
        private AudioSource CreateSource(string sourceName, bool loop)
        {
            GameObject slot = new(sourceName);
            slot.transform.SetParent(transform, worldPositionStays: false);
            AudioSource source = slot.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 0f;
            return source;
        }

        /// <summary>A source placed in the world, falling off with distance by the given function, silent past gone.</summary>
        private AudioSource CreatePlacedSource(string sourceName, bool loop, Func<float, float> falloff, float gone, float spread)
        {
            // 3D, with no doppler, the given spread and a custom falloff reaching silence at gone.
            AudioSource source = CreateSource(sourceName, loop);
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.spread = spread;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.maxDistance = gone;
            // Unity reads a custom rolloff curve over distance divided by maxDistance, hence the
            // curve's 0..1 keys.
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, FalloffCurve(falloff, gone));
            return source;
        }

        /// <summary>The falloff as a curve over the normalized distance, its keys denser near the source.</summary>
        private static AnimationCurve FalloffCurve(Func<float, float> falloff, float gone)
        {
            // Keys spaced closer near 0, where the falloff changes fastest.
            float[] at = { 0f, 0.01f, 0.025f, 0.05f, 0.08f, 0.12f, 0.18f, 0.26f, 0.36f, 0.5f, 0.66f, 0.82f, 1f };
            Keyframe[] keys = new Keyframe[at.Length];
            float[] level = new float[at.Length];
            for (int index = 0; index < at.Length; index++) level[index] = falloff(at[index] * gone);
            for (int index = 0; index < keys.Length; index++)
            {
                // Slopes are the differences to the neighboring keys; the first in-slope and last
                // out-slope are 0.
                float inSlope = index > 0 ? (level[index] - level[index - 1]) / (at[index] - at[index - 1]) : 0f;
                float outSlope = index < keys.Length - 1 ? (level[index + 1] - level[index]) / (at[index + 1] - at[index]) : 0f;
                keys[index] = new Keyframe(at[index], level[index], inSlope, outSlope);
            }
            return new AnimationCurve(keys);
        }

        /// <summary>
        /// A synchronous load; null when the recording is not installed.
        /// </summary>
        private static AudioClip Recorded(string clipName)
        {
            return Resources.Load<AudioClip>(RecordedRoot + clipName);
        }

        /// <summary>A synthesized clip, with its measured loudness; destroyed with this component.</summary>
        private AudioClip Clip(string clipName, float[] samples, out float loudness)
        {
            // Mono, 44.1 kHz, not streamed; the loudness is measured from the same samples.
            loudness = GolfSoundBank.Loudness(samples, 44100);
            AudioClip clip = AudioClip.Create(clipName, samples.Length, 1, 44100, false);
            clip.SetData(samples, 0);
            // Kept for OnDestroy.
            _generatedClips.Add(clip);
            return clip;
        }

        /// <summary>A set of recorded clips loaded in the background; Clips holds those that loaded.</summary>
        private sealed class RecordedSet
        {
            /// <summary>
            /// One request per name while loading; nulled once Ready collects them.
            /// </summary>
            private ResourceRequest[]? _asking;

            public AudioClip[]? Clips { get; private set; }

            /// <summary>
            /// True once asked, loading or loaded.
            /// </summary>
            public bool Asked => _asking != null || Clips != null;

            public void Ask(string[] names)
            {
                // A set is asked for only once; later calls are ignored.
                if (Asked) return;
                _asking = new ResourceRequest[names.Length];
                for (int index = 0; index < names.Length; index++)
                    _asking[index] = Resources.LoadAsync<AudioClip>(RecordedRoot + names[index]);
            }

            public bool Ready
            {
                get
                {
                    // Ready waits for every request; a set whose requests all failed is Ready with
                    // empty Clips, so callers check its length.
                    if (Clips != null) return true;
                    if (_asking == null) return false;
                    foreach (ResourceRequest request in _asking)
                    {
                        if (!request.isDone) return false;
                    }
                    List<AudioClip> loaded = new(_asking.Length);
                    foreach (ResourceRequest request in _asking)
                    {
                        if (request.asset is AudioClip clip) loaded.Add(clip);
                    }
                    // Only the clips that loaded are kept, in the order they were named.
                    Clips = loaded.ToArray();
                    _asking = null;
                    return true;
                }
            }
        }
    }
}
