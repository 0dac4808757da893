using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LannoRex.Game
{
    /// <summary>
    /// The sky is one of the strongest physical cues in a picture: it carries the shadows, the wind
    /// and the season's light. This owns everything the day is drawn with — the sun, the cloud shadows,
    /// the procedural sky the game supplies itself, the ground wetness and the rain — so one game clock
    /// produces one believable day end to end.
    ///
    /// It is the game's, not a connected simulator's: a player at home sees the same weather a player on
    /// a course would, because nothing here needs observed weather at all.
    /// </summary>
    public sealed class WeatherLook
    {
        // The ambient colours of a clear sky.
        public static readonly Color ClearAmbientSky = new Color(0.48f, 0.57f, 0.71f);
        public static readonly Color ClearAmbientEquator = new Color(0.47f, 0.48f, 0.46f);
        public static readonly Color ClearAmbientGround = new Color(0.24f, 0.25f, 0.2f);

        // The ground's shadow under a clear sun.
        public const float ClearShadowStrength = 0.72f;

        // The cloud shadow drifts across ground around the player.
        const float CookieSizeMeters = 900f;
        const int CookiePixels = 256;

        // How dark the deepest part of a shadow gets: a fraction of the sun is still sky and shade lift.
        const float DeepestShade = 0.4f;

        const string CloudLayerKeyword = "_CLOUDS_VOLUME";
        public const string CoverMapResource = "LannoRex/Clouds/PerlinNoise";

        static readonly int s_zenith = Shader.PropertyToID("_ZenithColor");
        static readonly int s_horizon = Shader.PropertyToID("_HorizonColor");
        static readonly int s_haze = Shader.PropertyToID("_HazeColor");
        static readonly int s_sunColor = Shader.PropertyToID("_SunColor");
        static readonly int s_sunIntensity = Shader.PropertyToID("_SunIntensity");
        static readonly int s_sunGlow = Shader.PropertyToID("_SunGlow");
        static readonly int s_cloudColor = Shader.PropertyToID("_CloudColor");
        static readonly int s_cloudShade = Shader.PropertyToID("_CloudShadowColor");
        static readonly int s_cloudCoverage = Shader.PropertyToID("_CloudCoverage");
        static readonly int s_cloudSpeed = Shader.PropertyToID("_CloudSpeed");
        static readonly int s_cloudOffset = Shader.PropertyToID("_CloudOffset");
        static readonly int s_cloudFlatten = Shader.PropertyToID("_CloudFlatten");
        static readonly int s_wetness = Shader.PropertyToID("_LannoRexWetness");
        static readonly int s_rain = Shader.PropertyToID("_LannoRexRain");

        // Clouds the game draws for itself, throughout the air.
        static readonly int s_layerShape = Shader.PropertyToID("_LannoRexCloudShape");
        static readonly int s_layerDetail = Shader.PropertyToID("_LannoRexCloudDetail");
        static readonly int s_layerCover = Shader.PropertyToID("_LannoRexCloudCover");
        static readonly int s_layer = Shader.PropertyToID("_LannoRexCloudLayer");
        static readonly int s_layerTiles = Shader.PropertyToID("_LannoRexCloudTiles");
        static readonly int s_layerCut = Shader.PropertyToID("_LannoRexCloudCut");
        static readonly int s_layerProfile = Shader.PropertyToID("_LannoRexCloudProfile");
        static readonly int s_layerLight = Shader.PropertyToID("_LannoRexCloudLight");
        static readonly int s_layerWear = Shader.PropertyToID("_LannoRexCloudWear");
        static readonly int s_layerDrift = Shader.PropertyToID("_LannoRexCloudDrift");
        static readonly int s_layerCoverDrift = Shader.PropertyToID("_LannoRexCloudCoverDrift");
        static readonly int s_layerSunDir = Shader.PropertyToID("_LannoRexCloudSunDir");
        static readonly int s_layerLit = Shader.PropertyToID("_LannoRexCloudLit");
        static readonly int s_layerShade = Shader.PropertyToID("_LannoRexCloudShade");
        static readonly int s_layerHaze = Shader.PropertyToID("_LannoRexCloudHaze");
        static readonly int s_layerSun = Shader.PropertyToID("_LannoRexCloudSun");

        static readonly int s_skyZenith = Shader.PropertyToID("_LannoRexSkyZenith");
        static readonly int s_skyHorizon = Shader.PropertyToID("_LannoRexSkyHorizon");
        static readonly int s_skyCloud = Shader.PropertyToID("_LannoRexSkyCloud");
        static readonly int s_cirrusPattern = Shader.PropertyToID("_LannoRexCirrusPattern");
        static readonly int s_cirrus = Shader.PropertyToID("_LannoRexCirrus");
        static readonly int s_cirrusWay = Shader.PropertyToID("_LannoRexCirrusWay");

        static readonly int s_skylineWeather = Shader.PropertyToID("_LannoRexSkylineWeather");
        static readonly int s_skylineFill = Shader.PropertyToID("_LannoRexSkylineFill");

        readonly Light _sun;
        readonly UniversalAdditionalLightData _sunData;
        readonly Material _rainMaterial;

        Quaternion _sunRotation;
        Color _sunColor;
        float _sunIntensity, _sunShadows;
        Material _sky;
        Material _sceneSky;

        Color _ambientSky, _ambientEquator, _ambientGround, _fogColor;
        float _fogStart, _fogEnd;

        Texture2D _cookie;
        float[] _noise;
        Vector2 _cloudOffset, _cookieOffset;

        // What the layer is painted from, handed over with every reading, plus whether it is drawn.
        CloudLayerSettings _layer;
        CloudLayerPictures _pictures;
        bool _layerOn;
        float _cookieCover = -1f;
        public static int GroundVersion { get; private set; }

        // Whether the ground wants a shadow at all, and the cover map the layer is cut from.
        bool _shadeWanted;
        Texture _cover;
        Texture2D _coverMade;
        float _coverMean = 0.5f;

        // Which way the cirrus veil runs, how far the layer has drifted, and where along and across
        // the veil its pattern lies.
        Vector2 _cirrusWay = new Vector2(1f, 0f);
        double _driftX, _driftZ;
        double _detailDriftX, _detailDriftZ;
        double _cirrusAlong, _cirrusAcross;

        // A fixed box neither of the drifts reaches to, so they stay independent.
        const double DriftRepeatMeters = 598000d;

        // The clouds' colours, as the last reading lit them.
        Color _cloudLit, _cloudShade, _cloudHaze, _cloudSun;

        ParticleSystem _rain;
        float _rainAmount;

        // Every terrain the rain wets.
        readonly List<WetTerrain> _terrains = new List<WetTerrain>();

        // The cloud strengths, and the profile they were measured for.
        float[] _strengths;
        (float, float, float, float, float) _strengthsOf;

        /// <summary>How much detail the clouds are drawn with, from the options menu.</summary>
        public GraphicsQuality Quality { get; set; } = GraphicsQuality.High;

        // The day's overall colour, drawn as one more local volume — nothing outside this game.
        DayGradeVolume _grade;
        float _wetness;

        /// <summary>
        /// The day's overall colour — at dawn, a clear midday, dusk, or night — read from the sun's
        /// drawn height and the cloud cover.
        /// </summary>
        public DayGrade Grade { get; private set; } = DayGrade.None;

        public WeatherLook(Light sun, Material rainMaterial)
        {
            _sun = sun;
            _rainMaterial = rainMaterial;

            // The sun is the game's own — remember it as the scene drew it, so it can be put back.
            if (_sun != null)
            {
                _sunRotation = _sun.transform.rotation;
                _sunColor = _sun.color;
                _sunIntensity = _sun.intensity;
                _sunShadows = _sun.shadowStrength;
                _sunData = _sun.GetComponent<UniversalAdditionalLightData>();
                // The cookie fields below need URP's per-light data, so it is added when the
                // scene's sun has none.
                if (_sunData == null) _sunData = _sun.gameObject.AddComponent<UniversalAdditionalLightData>();
                // Saved so Dispose can put back the cookie size that ShadeTheGround overwrites.
                _cookieSizeBefore = _sunData.lightCookieSize;
            }

            _sceneSky = RenderSettings.skybox;
            _ambientSky = RenderSettings.ambientSkyColor;
            _ambientEquator = RenderSettings.ambientEquatorColor;
            _ambientGround = RenderSettings.ambientGroundColor;
            _fogColor = RenderSettings.fogColor;
            _fogStart = RenderSettings.fogStartDistance;
            _fogEnd = RenderSettings.fogEndDistance;

            // The sky is copied only when its shader has the cloud properties this class writes.
            // The scene's material is never edited, and Dispose swaps the original back in.
            // Without such a sky, _sky stays null and every sky write is skipped.
            if (_sceneSky != null && _sceneSky.HasProperty(s_cloudCoverage))
            {
                _sky = new Material(_sceneSky) { name = "Sky (weather)" };
                RenderSettings.skybox = _sky;
            }

            // The grading volume exists only in play mode, so an editor preview never adds it.
            if (Application.isPlaying) _grade = new DayGradeVolume();
        }

        /// <summary>The sun's height above the horizon, in degrees, as the sky draws it.</summary>
        public float SunElevation { get; private set; }
        public float SunHeading { get; private set; }
        public float Overcast { get; private set; }

        /// <summary>The picture the world is dressed in, chosen in the options menu.</summary>
        public LightingStyle Lighting { get; set; }

        /// <summary>Whether the day's grading is showing.</summary>
        public bool GradeShown => _grade != null && _grade.Shown;

        /// <summary>
        /// What the layer the clouds are drawn in is made of, and whether its drawing is on at all.
        /// </summary>
        public CloudLayerSettings Layer => _layer;
        public bool LayerShown => _layerOn;

        /// <summary>Whether the cover the shadows are cut from is the real volume's own.</summary>
        public bool ShadeIsOfTheLayer => _layerOn && _shadeWanted && _pictures != null
            && _pictures.CanDrawShade;

        /// <param name="latitude">Degrees north, for the sun's path and the snow line.</param>
        public void Apply(PlayingConditions conditions, double latitude, float northHeadingDegrees, bool mountainHorizon = false)
        {
            if (conditions == null) return;

            // The conditions are clamped to 0..1 here, so every blend below can rely on that
            // range.
            float cover = Mathf.Clamp01((float)conditions.cloudCover);
            float rain = Mathf.Clamp01((float)conditions.rain);
            float fog = Mathf.Clamp01((float)conditions.fog);

            // How closed the sky is, as the game supplies it: cloud, falling rain and sea-fret all
            // stand overcast.
            float overcast = Mathf.Max(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.97f, cover)),
                rain > 0.01f ? 0.8f + 0.2f * rain : 0f,
                fog * 0.85f);
            Overcast = overcast;

            double hour = SolarPosition.SolarHour(conditions.hour, conditions.sunriseHour, conditions.sunsetHour);
            SolarPosition.At(latitude, conditions.dayOfYear, hour, out double elevationDegrees,
                out double azimuthDegrees);

            // The elevation the sky and its grading are drawn with — see DayLight.DrawnSunDegrees.
            float elevation = (float)DayLight.DrawnSunDegrees(elevationDegrees, conditions.goldenHour);

            // SolarPosition's azimuth runs clockwise from true north; Unity's heading from -Z, the
            // course's north.
            float heading = Mathf.Repeat((float)azimuthDegrees + northHeadingDegrees, 360f);

            SunElevation = elevation;
            SunHeading = heading;

            // A low sun is warm and thin; a high one is white.
            float low = 1f - Mathf.Clamp01((elevation - 9f) / 26f);
            Color sunColor = Color.Lerp(new Color(1f, 0.95f, 0.86f), new Color(1f, 0.69f, 0.43f), low * low);
            sunColor = Color.Lerp(sunColor, new Color(0.86f, 0.89f, 0.93f), overcast * 0.85f);

            float sunBrightness = Mathf.Lerp(1f, 0.62f, low);

            // The sun is turned by its bearing and pitched by its height, then dimmed and softened
            // by the overcast.
            if (_sun != null)
            {
                // A directional light shines along its forward axis, so it is turned 180° from the
                // sun's bearing to point from the sun toward the ground. Pitching by the elevation
                // tips it down by the same angle.
                _sun.transform.rotation = Quaternion.Euler(elevation, heading + 180f, 0f);
                _sun.color = sunColor;
                // At a clear high sun this is 1.75 times the grazing lift. Under a full overcast
                // it falls to 1.75 * 0.28, about 0.49, before the lift.
                _sun.intensity = 1.75f * sunBrightness * (1f - ClearShadowStrength * overcast)
                    * (float)DayLight.GrazingLift(elevation);
                _sun.shadowStrength = Mathf.Lerp(ClearShadowStrength, 0.22f, overcast);
            }

            // The day's overall colour, drawn from the same hour, elevation and cover as everything
            // else so a manual hour or a cloud scrub is reflected immediately.
            Grade = DayGrade.For(elevation, overcast, rain, hour < 12.0);
            if (_grade != null) _grade.Show(Grade, Lighting == LightingStyle.Natural);

            // The sky in the three colours the renderer exposes: the zenith, a second light-coloured
            // band at the horizon, and the haze between them. Overcast greys all three.
            Color zenith = Color.Lerp(
                new Color(0.15f, 0.36f, ClearShadowStrength),
                new Color(0.23f, 0.31f, 0.56f),
                low);
            Color horizon = Color.Lerp(
                new Color(0.74f, 0.84f, 0.93f),
                new Color(0.98f, 0.74f, 0.52f),
                low * low);

            Color overcastZenith = Color.Lerp(new Color(0.58f, 0.61f, 0.66f), new Color(0.36f, 0.39f, 0.44f), rain);
            Color overcastHorizon = Color.Lerp(new Color(0.73f, 0.75f, 0.78f), new Color(0.53f, 0.56f, 0.6f), rain);
            zenith = Color.Lerp(zenith, overcastZenith, overcast);
            horizon = Color.Lerp(horizon, overcastHorizon, overcast);

            var fogColor = new Color(0.8f, 0.82f, 0.84f);
            zenith = Color.Lerp(zenith, fogColor, fog * 0.9f);
            horizon = Color.Lerp(horizon, fogColor, fog);

            // The haze sits a little way up from the horizon, and the fog takes its colour.
            Color haze = Color.Lerp(horizon, zenith, 0.12f);

            if (_sky != null)
            {
                _sky.SetColor(s_zenith, zenith);
                _sky.SetColor(s_horizon, horizon);
                _sky.SetColor(s_haze, haze);
                _sky.SetColor(s_sunColor, sunColor);
                _sky.SetFloat(s_sunIntensity, 8f * (1f - overcast));
                _sky.SetFloat(s_sunGlow, Mathf.Lerp(0.55f, 1.1f, low) * (1f - overcast));

                // The sky's painted clouds follow the cover, flattened by the overcast and held still.
                _sky.SetFloat(s_cloudCoverage, Mathf.Lerp(0.04f, 1f, cover));
                _sky.SetFloat(s_cloudFlatten, overcast);
                _sky.SetFloat(s_cloudSpeed, 0f);

                // The clouds' own lighting, so the sky and the cloud layer agree: lit where the sun
                // is, in its own colour as it falls.
                Color cloudLit = Color.Lerp(new Color(1f, 0.99f, 0.97f), new Color(1f, 0.86f, 0.7f), low * low);
                _cloudLit = Color.Lerp(cloudLit,
                    Color.Lerp(new Color(0.8f, 0.82f, 0.85f), new Color(0.5f, 0.53f, 0.58f), rain), overcast);
                _cloudShade = Color.Lerp(new Color(0.6f, 0.67f, 0.78f),
                    Color.Lerp(new Color(0.56f, 0.59f, 0.64f), new Color(0.33f, 0.36f, 0.41f), rain), overcast);
                _cloudHaze = horizon;
                _cloudSun = sunColor * (1f - overcast);

                _sky.SetColor(s_cloudColor, _cloudLit);
                _sky.SetColor(s_cloudShade, _cloudShade);
            }

            // The sky's colours shared with the world's own drawing, and the cirrus veil and cloud
            // layer for the day.
            {
                Color lit = Color.Lerp(_cloudShade, _cloudLit, 0.6f);

                var zenithLight = AsLight(zenith);
                var horizonLight = AsLight(horizon);
                var cloudLight = AsLight(lit);
                // The alpha tells the world's shaders whether a weather sky is being drawn: one
                // with a sky, zero without.
                zenithLight.a = horizonLight.a = _sky != null ? 1f : 0f;
                // Cloud alpha grows with cover, up to 0.76, and reaches one under a full overcast.
                cloudLight.a = Mathf.Lerp(cover * 0.76f, 1f, overcast);
                Shader.SetGlobalColor(s_skyZenith, zenithLight);
                Shader.SetGlobalColor(s_skyHorizon, horizonLight);
                Shader.SetGlobalColor(s_skyCloud, cloudLight);

                // How much cirrus there is today: by the calendar for a live day, in full otherwise.
                float cirrus = conditions.isLive ? CloudLayer.CirrusOfDay(conditions.dayOfYear) : 1f;

                // Zero steps are passed when there is no weather sky or the game is not playing.
                _layer = CloudLayer.For(cover, overcast, rain, fog,
                    _sky != null && Application.isPlaying ? GraphicsPresets.For(Quality).CloudSteps : 0, cirrus);

                // The veil runs along the season's prevailing bearing, turned to the course's north.
                float bearing = (CloudLayer.CirrusBearing(conditions.dayOfYear) + northHeadingDegrees) * Mathf.Deg2Rad;
                _cirrusWay = new Vector2(Mathf.Sin(bearing), Mathf.Cos(bearing));
                ShowCloudLayer();
            }

            // The ambient follows the sun's brightness, lifted a little under overcast and dimmed by rain.
            float ambientDay = sunBrightness * Mathf.Lerp(1f, 1.28f, overcast) * (1f - 0.3f * rain);
            RenderSettings.ambientSkyColor = Color.Lerp(
                new Color(0.48f, 0.57f, 0.71f), new Color(0.6f, 0.63f, 0.68f), overcast) * ambientDay;
            RenderSettings.ambientEquatorColor = Color.Lerp(
                Color.Lerp(new Color(0.47f, 0.48f, 0.46f), new Color(0.56f, 0.48f, 0.4f), low * low),
                new Color(0.52f, 0.54f, 0.55f), overcast) * ambientDay;
            RenderSettings.ambientGroundColor = Color.Lerp(
                new Color(0.24f, 0.25f, 0.2f), new Color(0.28f, 0.29f, 0.25f), overcast) * ambientDay;

            // The far skyline's weather: how far the haze reaches, whether it is hidden, where the
            // snow line lies, and — under a closed sky — the cloud base.
            float cloudBase = overcast >= 0.5f && _layer != null ? _layer.baseMeters : 0f;
            Shader.SetGlobalVector(s_skylineWeather, new Vector4(
                HorizonSkyline.HazeKilometers(overcast, rain, fog),
                HorizonSkyline.Hidden(rain, fog),
                HorizonSkyline.SnowLineMeters(conditions.dayOfYear, latitude),
                cloudBase));

            // The skyline is filled with a colour between the ambient sky and its equator.
            Color fill = Color.Lerp(RenderSettings.ambientSkyColor, RenderSettings.ambientEquatorColor, 0.4f);
            fill.a = 1f;
            Shader.SetGlobalColor(s_skylineFill, AsLight(fill));
            RenderSettings.fogColor = haze;

            // The fog reaches further on a clear day and over a mountain backdrop, and closes in
            // under overcast, rain and sea-fret.
            float fogStart = Mathf.Lerp(Mathf.Lerp(220f, 150f, overcast), 45f, rain);
            float fogEnd = Mathf.Lerp(
                Mathf.Lerp(mountainHorizon ? 2100f : 1500f, mountainHorizon ? 1450f : 1150f, overcast), 520f, rain);
            // Fog pulls both distances in. Full fog gives 8 m to 190 m, whatever the cover or
            // rain.
            RenderSettings.fogStartDistance = Mathf.Lerp(fogStart, 8f, fog);
            RenderSettings.fogEndDistance = Mathf.Lerp(fogEnd, 190f, fog);

            // Cloud shadows only read when there is enough cloud in the way to break the sun up —
            // and not when it is raining, or nobody could see their putt.
            float shading = Mathf.Clamp01(Mathf.InverseLerp(0.1f, 0.3f, cover)) * (1f - overcast) * (1f - fog);
            _shadeWanted = shading > 0.15f;
            // This must follow _shadeWanted, which ShadeTheGround reads first.
            ShadeTheGround(cover);

            // Rain: drops falling past the camera, pooling in the wetted lies.
            _rainAmount = rain;
            SetRain(rain);
            Shader.SetGlobalFloat(s_rain, rain);

            // The ground's wetness, as the conditions give it.
            SetWetness(Mathf.Clamp01((float)conditions.wetness));
        }

        /// <summary>
        /// Call once per frame.
        /// </summary>
        /// <param name="windWorld">The wind in world space, so the rain can lean with it.</param>
        /// <param name="camera">The camera, so rain is made around the player rather than at the origin.</param>
        public void Tick(float deltaTime, Vector3 windWorld, Camera camera)
        {
            // The layer's shapes arrive in the background; any reading that came before then had
            // nothing to paint them with, and is done now.
            if (_layer != null && _layer.drawn && !_layerOn && _sky != null)
            {
                ShowCloudLayer();
                if (_layerOn) ShadeTheGround(_cookieCover);
            }

            // World wind onto the ground plane, lifted a little so the drift reads as cloud movement.
            var wind2 = new Vector2(windWorld.x, windWorld.z) * 2.2f + new Vector2(1.2f, 0.5f);

            if (_layerOn)
            {
                // The layer drifts with the wind, wrapped at a box far beyond any pattern's repeat.
                _driftX = Within(_driftX + (double)wind2.x * deltaTime, DriftRepeatMeters);
                _driftZ = Within(_driftZ + (double)wind2.y * deltaTime, DriftRepeatMeters);

                // The finer detail drifts a little faster than the shapes it wears.
                _detailDriftX = Within(_detailDriftX + (double)wind2.x * deltaTime * 1.25, 320.0);
                _detailDriftZ = Within(_detailDriftZ + (double)wind2.y * deltaTime * 1.25, 320.0);

                // The cirrus veil moves along and across its own tile.
                double fibre = _layer.cirrusTileMeters;
                // The cirrus offsets are fractions of one tile: 22 m/s along the veil and 2.2 m/s
                // across it, divided by the tile length.
                _cirrusAlong = Within(_cirrusAlong - 22f * deltaTime / fibre, 1.0);
                _cirrusAcross = Within(_cirrusAcross - 2.2 * deltaTime / fibre, 1.0);

                TellTheDrift();

                // The layer is lit from the sun, and the ground's shadow is drawn from the layer
                // around the camera.
                if (_sun != null) Shader.SetGlobalVector(s_layerSunDir, -_sun.transform.forward);
                if (ShadeIsOfTheLayer && camera != null) _pictures.DrawShade(_sun, _sunData,
                    camera.transform.position, camera.transform.forward, DeepestShade);
            }
            else if (_sunData != null && _sun != null && _sun.cookie != null)
            {
                Transform t = _sun.transform;
                var worldWind = new Vector3(wind2.x, 0f, wind2.y);
                _cookieOffset += new Vector2(Vector3.Dot(worldWind, t.right), Vector3.Dot(worldWind, t.up)) * deltaTime;
                _cookieOffset.x = Mathf.Repeat(_cookieOffset.x, CookieSizeMeters);
                _cookieOffset.y = Mathf.Repeat(_cookieOffset.y, CookieSizeMeters);
                _sunData.lightCookieOffset = _cookieOffset;
            }

            _cloudOffset -= wind2 * (deltaTime * 0.00042f);
            if (_sky != null) _sky.SetVector(s_cloudOffset, new Vector4(_cloudOffset.x, _cloudOffset.y, 0f, 0f));

            // Follow the player so they live in the rain wherever the camera is.
            if (_rain != null && _rainAmount > 0.01f && camera != null)
            {
                // The emitter sits 13 m up. Drops fall at 11.5 m/s, so they take about 1.1 s to
                // reach the ground. It is also shifted upwind by 0.9 s of wind, matching the drift
                // set below, so the drops land roughly around the camera.
                _rain.transform.position = camera.transform.position + Vector3.up * 13f
                    + new Vector3(windWorld.x, 0f, windWorld.z) * -0.9f;

                ParticleSystem.VelocityOverLifetimeModule vol = _rain.velocityOverLifetime;
                vol.x = new ParticleSystem.MinMaxCurve(windWorld.x * 0.9f);
                vol.z = new ParticleSystem.MinMaxCurve(windWorld.z * 0.9f);
            }
        }

        /// <summary>
        /// Wet a terrain's layers as rain wets them — its albedo darkens and its gloss sharpens
        /// everywhere at once, whichever weight a layer was painted with.
        ///
        /// The wetted layers are copies, and the courses' own are put back untouched as it dries.
        /// </summary>
        public void Register(Terrain terrain)
        {
            if (terrain == null || terrain.terrainData == null) return;

            // A terrain destroyed between courses still holds our wetted copies; release those too.
            foreach (WetTerrain stale in _terrains)
                if (stale.Terrain == null) DestroyLayers(stale.Wet);
            _terrains.RemoveAll(entry => entry.Terrain == null);

            // A terrain registered twice keeps its first entry. Its Dry array must stay the
            // course's originals, never the wetted copies.
            if (_terrains.Exists(entry => entry.Terrain == terrain)) return;

            // Dry holds the course's own layer array, which is put back whenever the ground dries.
            _terrains.Add(new WetTerrain { Terrain = terrain, Dry = terrain.terrainData.terrainLayers });

            // If it is already raining as this course is put up, dress it as wet now.
            SetWetness(_wetness);
        }

        /// <summary>
        /// The grass sways with the day's wind.
        /// </summary>
        public void SetGrassWind(float speedMps)
        {
            float t = Mathf.InverseLerp(0f, 11f, speedMps);
            foreach (WetTerrain entry in _terrains)
            {
                if (entry.Terrain == null) continue;
                TerrainData data = entry.Terrain.terrainData;
                data.wavingGrassStrength = Mathf.Lerp(0.18f, 0.85f, t);
                data.wavingGrassSpeed = Mathf.Lerp(0.22f, 0.75f, t);
                data.wavingGrassAmount = Mathf.Lerp(0.18f, 0.5f, t);
            }
        }

        /// <summary>
        /// Darkens and glosses every terrain's layers together, held dry while the wetness stays
        /// negligible so a dry start keeps the courses' own layers untouched.
        /// </summary>
        void SetWetness(float wetness)
        {
            _wetness = wetness;
            Shader.SetGlobalFloat(s_wetness, wetness);
            // Bumped on every call, even when the wetness is unchanged, so readers of
            // GroundVersion see each reapplication.
            GroundVersion++;

            foreach (WetTerrain entry in _terrains)
            {
                if (entry.Terrain == null || entry.Terrain.terrainData == null) continue;

                // Below 0.02 the originals go back. The copies are kept, so the next shower reuses
                // them.
                if (wetness <= 0.02f)
                {
                    if (entry.Wet != null) entry.Terrain.terrainData.terrainLayers = entry.Dry;
                    continue;
                }

                // Wetted copies are only made once rain actually falls, so a dry match never touches them.
                if (entry.Wet == null)
                {
                    entry.Wet = new TerrainLayer[entry.Dry.Length];
                    for (int i = 0; i < entry.Dry.Length; i++)
                        entry.Wet[i] = entry.Dry[i] != null ? UnityEngine.Object.Instantiate(entry.Dry[i]) : null;
                }

                // Each copy is written from its Dry original, never from its own last value, so
                // repeated calls do not compound. At full wetness, red and green are scaled by
                // 0.85 and blue by about 0.867; smoothness moves to 0.24.
                for (int i = 0; i < entry.Wet.Length; i++)
                {
                    if (entry.Wet[i] == null) continue;
                    float darken = 1f - 0.15f * wetness;
                    Vector4 remap = entry.Dry[i].diffuseRemapMax;
                    entry.Wet[i].diffuseRemapMax =
                        new Vector4(remap.x * darken, remap.y * darken, remap.z * darken * 1.02f, remap.w);
                    entry.Wet[i].smoothness = Mathf.Lerp(entry.Dry[i].smoothness, 0.24f, wetness);
                }

                entry.Terrain.terrainData.terrainLayers = entry.Wet;
            }
        }

        static void DestroyLayers(TerrainLayer[] layers)
        {
            if (layers == null) return;
            foreach (TerrainLayer layer in layers)
                if (layer != null) UnityEngine.Object.Destroy(layer);
        }

        /// <summary>
        /// Puts the sun, the sky, the ambient, the fog and the terrains back as they were found, and
        /// releases everything made here.
        /// </summary>
        public void Dispose()
        {
            if (_sun != null)
            {
                _sun.transform.rotation = _sunRotation;
                _sun.color = _sunColor;
                _sun.intensity = _sunIntensity;
                _sun.shadowStrength = _sunShadows;
                // The cookie is always cleared, whether it came from the baked shadow or from the
                // layer's shade.
                _sun.cookie = null;
                if (_sunData != null)
                {
                    _sunData.lightCookieSize = _cookieSizeBefore;
                    _sunData.lightCookieOffset = Vector2.zero;
                }
            }

            HideCloudLayer();
            if (_pictures != null) { _pictures.Dispose(); _pictures = null; }
            if (_grade != null) _grade.Dispose();
            _grade = null;

            if (_coverMade != null) UnityEngine.Object.Destroy(_coverMade);
            _coverMade = null;
            _cover = null;

            if (_sky != null)
            {
                if (RenderSettings.skybox == _sky) RenderSettings.skybox = _sceneSky;
                UnityEngine.Object.Destroy(_sky);
                _sky = null;
            }

            RenderSettings.ambientSkyColor = _ambientSky;
            RenderSettings.ambientEquatorColor = _ambientEquator;
            RenderSettings.ambientGroundColor = _ambientGround;
            RenderSettings.fogColor = _fogColor;
            RenderSettings.fogStartDistance = _fogStart;
            RenderSettings.fogEndDistance = _fogEnd;

            Shader.SetGlobalFloat(s_rain, 0f);
            Shader.SetGlobalFloat(s_wetness, 0f);
            Shader.SetGlobalColor(s_skyZenith, Color.clear);
            Shader.SetGlobalColor(s_skyHorizon, Color.clear);
            Shader.SetGlobalColor(s_skyCloud, Color.clear);
            Shader.SetGlobalVector(s_cirrus, Vector4.zero);
            Shader.SetGlobalVector(s_skylineWeather, Vector4.zero);
            Shader.SetGlobalColor(s_skylineFill, Color.clear);
            // Drying first puts every terrain back on its original layers. Only then are the
            // copies destroyed, so no terrain is left pointing at destroyed layers.
            SetWetness(0f);
            foreach (WetTerrain entry in _terrains) DestroyLayers(entry.Wet);
            _terrains.Clear();

            if (_cookie != null) UnityEngine.Object.Destroy(_cookie);
            if (_rain != null) UnityEngine.Object.Destroy(_rain.gameObject);
        }

        /// <summary>
        /// Paint the clouds from their own volume rather than from the sky's wallpaper, once the
        /// textures they are read from are ready.
        /// </summary>
        void ShowCloudLayer()
        {
            if (_sky == null) return;

            if (_layer == null || !_layer.drawn)
            {
                HideCloudLayer();
                return;
            }

            // Started in the background, so a reading need never wait on a decode or a texture.
            CloudTextures.Prepare();

            // Until the shapes and detail exist, nothing is bound and _layerOn stays false. Tick
            // calls this again later.
            if (!CloudTextures.Ready || CloudTextures.Shape == null || CloudTextures.Detail == null) return;

            // Made once, when there is someone to draw them.
            if (_pictures == null) _pictures = new CloudLayerPictures();
            CloudLayerPictures.Resolution = GraphicsPresets.For(Quality).CloudResolution;
            FindCoverMap();

            // The strengths are measured again only when the layer's profile has changed.
            (float, float, float, float, float) profile = (
                _layer.baseMeters, _layer.thicknessMeters,
                _layer.profile.Rise, _layer.profile.Hold, _layer.profile.Top);
            // Strengths are costly to measure from the shape block, so they are cached against a
            // tuple of the five profile values.
            if (_strengths == null || !_strengthsOf.Equals(profile))
            {
                _strengths = CloudLayer.Strengths(CloudTextures.ShapeBlock,
                    128, _layer.baseMeters, _layer.thicknessMeters, _layer.profile);
                _strengthsOf = profile;
            }
            float floor = CloudLayer.Threshold(_strengths,
                _layer.share, _layer.solid, _layer.ramp);

            // How far the loosest part of the cloud top may break through.
            float variation = CloudLayer.Highest(_layer.profile, floor, _layer.variation, _coverMean);

            Shader.SetGlobalTexture(s_layerShape, CloudTextures.Shape);
            Shader.SetGlobalTexture(s_layerDetail, CloudTextures.Detail);
            Shader.SetGlobalTexture(s_layerCover, _cover);

            Shader.SetGlobalVector(s_layer, new Vector4(_layer.baseMeters, _layer.thicknessMeters,
                6371000f, _layer.steps));
            // The tiles of the shape, the detail and the cover, at the repeats their drifts wrap at.
            Shader.SetGlobalVector(s_layerTiles, new Vector4(1f / 5200f,
                1f / 320f, 1f / 23000f, 128f));
            Shader.SetGlobalVector(s_layerCut, new Vector4(floor, _layer.ramp, _layer.variation, _coverMean));
            Shader.SetGlobalVector(s_layerProfile,
                new Vector4(_layer.profile.Rise, _layer.profile.Hold, _layer.profile.Top, _layer.flatten));
            Shader.SetGlobalVector(s_layerLight, new Vector4(_layer.opacityPerMeter, _layer.shadePerMeter,
                _layer.reachMeters, _layer.fadeMeters));
            Shader.SetGlobalVector(s_layerWear, new Vector4(
                _layer.wear, _layer.visibility, variation, _layer.finestStepMeters));

            // The veil is only drawn once its pattern has arrived.
            Texture2D cirrus = CloudTextures.Cirrus;
            if (cirrus != null) Shader.SetGlobalTexture(s_cirrusPattern, cirrus);
            // The cirrus amount is sent as zero until its pattern exists, so the shader never
            // samples an unset texture.
            Shader.SetGlobalVector(s_cirrus,
                new Vector4(cirrus != null ? _layer.cirrus : 0f, _layer.cirrusHeightMeters,
                    1f / _layer.cirrusTileMeters, 0f));

            TellTheDrift();

            Shader.SetGlobalVector(s_layerSunDir, _sun != null
                ? -_sun.transform.forward
                : new Vector3(0.3f, 0.8f, 0.5f).normalized);
            Shader.SetGlobalColor(s_layerLit, AsLight(_cloudLit));
            Shader.SetGlobalColor(s_layerShade, AsLight(_cloudShade));
            Shader.SetGlobalColor(s_layerHaze, AsLight(_cloudHaze));
            Shader.SetGlobalColor(s_layerSun, AsLight(_cloudSun));
            _sky.EnableKeyword(CloudLayerKeyword);

            // The pictures are switched on only when they can draw views. _layerOn is set either
            // way.
            _pictures.On = _pictures.CanDrawViews;
            _layerOn = true;
        }

        /// <summary>
        /// In linear colour space the colours above, written as gamma values, are converted before
        /// reaching shaders. In gamma space they pass through unchanged.
        /// </summary>
        static Color AsLight(Color color) =>
            UnityEngine.QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;

        readonly Vector2 _cookieSizeBefore;

        /// <summary>
        /// Hand the drifts to the shader: the shapes and the detail, the cover, and the cirrus veil
        /// along its own way.
        /// </summary>
        void TellTheDrift()
        {
            Shader.SetGlobalVector(s_layerDrift, new Vector4(
                (float)Within(_driftX, 5200.0), (float)Within(_driftZ, 5200.0),
                (float)_detailDriftX, (float)_detailDriftZ));

            // The cover map repeats far more slowly than the shapes it cuts.
            Shader.SetGlobalVector(s_layerCoverDrift, new Vector4(
                (float)Within(_driftX, 23000.0), (float)Within(_driftZ, 23000.0), 0, 0));
            Shader.SetGlobalVector(s_cirrusWay, new Vector4(_cirrusWay.x, _cirrusWay.y,
                (float)_cirrusAlong, (float)_cirrusAcross));
        }

        /// <summary>
        /// A floor-based wrap that is never negative, unlike %. For example, -10 with a repeat of
        /// 320 gives 310.
        /// </summary>
        static double Within(double value, double repeat) => value - System.Math.Floor(value / repeat) * repeat;

        /// <summary>Put the sky away, as it stood before the layer was started.</summary>
        void HideCloudLayer()
        {
            if (_sky != null) _sky.DisableKeyword(CloudLayerKeyword);
            if (_pictures != null)
            {
                _pictures.On = false;
                // The sun's cookie is cleared only if it is the layer's shade. A baked
                // cloud-shadow cookie is left in place.
                if (_sun != null && _sun.cookie == _pictures.Shade) _sun.cookie = null;
            }
            _layerOn = false;
        }

        /// <summary>
        /// Finds the cover map once — the shipped picture if there is one, else one made from tileable
        /// noise — along with its mean.
        /// </summary>
        void FindCoverMap()
        {
            // The cover is found only once, and is kept until Dispose.
            if (_cover != null) return;

            var made = Resources.Load<Texture2D>(CoverMapResource);
            if (made != null)
            {
                _cover = made;
                _coverMean = Mean(made);
                return;
            }

            // A seed differing from the shadow cookie's 7 keeps the cover pattern and the cookie
            // pattern apart.
            float[] noise = WeatherLook.TileableNoise(CookiePixels, 23);
            var pixels = new byte[CookiePixels * CookiePixels];
            double total = 0.0;
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(noise[i]));
                // The mean is taken from the rounded bytes, so it matches what the shader samples.
                total += pixels[i] / 255.0;
            }

            _coverMade = new Texture2D(CookiePixels, CookiePixels, TextureFormat.R8, true, linear: true) { name = "Cloud Cover" };
            _coverMade.wrapMode = TextureWrapMode.Repeat;
            _coverMade.filterMode = FilterMode.Bilinear;
            _coverMade.SetPixelData(pixels, 0);
            _coverMade.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            _cover = _coverMade;
            _coverMean = (float)(total / pixels.Length);
        }

        /// <summary>The cover's mean, measured as the shader will sample it rather than asserted.</summary>
        static float Mean(Texture picture)
        {
            const int Edge = 16;
            // A 16×16 blit lets the GPU average the picture, so it need not be CPU-readable.
            var tiny = RenderTexture.GetTemporary(Edge, Edge, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture was = RenderTexture.active;
            var readback = new Texture2D(Edge, Edge, TextureFormat.RGBA32, false, linear: true);
            try
            {
                Graphics.Blit(picture, tiny);
                RenderTexture.active = tiny;
                readback.ReadPixels(new Rect(0, 0, Edge, Edge), 0, 0, recalculateMipMaps: false);
                readback.Apply();
                float total = 0f;
                Color32[] pixels = readback.GetPixels32();
                foreach (Color32 pixel in pixels) total += pixel.r / 255f;
                // The mean is held to 0.2..0.8 whatever the picture holds.
                return Mathf.Clamp(total / (Edge * Edge), 0.2f, 0.8f);
            }
            finally
            {
                // The active render target is restored even if the readback throws.
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(tiny);
                UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Point the sun at the cloud shadow while the layer cannot be drawn, or leave it off the sun
        /// once it can be: the ground's shadow is then read from the layer, and the two must not both be on.
        /// </summary>
        void ShadeTheGround(float cover)
        {
            if (_sunData == null || _sun == null) return;

            if (!_shadeWanted)
            {
                _sun.cookie = null;
                return;
            }

            // While the layer draws the shade itself, the sun's cookie is left alone, so the two
            // shadows are never applied together.
            if (ShadeIsOfTheLayer) return;

            // The shadow's pattern is baked again only when the cloud cover has changed.
            if (_cookie == null || Mathf.Abs(_cookieCover - cover) > 0.03f) BakeCloudShadows(cover);

            _sun.cookie = _cookie;

            // The cloud bank is far up; its shadow must sweep ground in a span around the player.
            _sunData.lightCookieSize = new Vector2(CookieSizeMeters, CookieSizeMeters);
        }

        void BakeCloudShadows(float cover)
        {
            if (_noise == null) _noise = TileableNoise(CookiePixels, 7);
            if (_cookie == null)
            {
                _cookie = new Texture2D(CookiePixels, CookiePixels, TextureFormat.RGBA32, true) { name = "Cloud Shadows" };
                _cookie.wrapMode = TextureWrapMode.Repeat;
                _cookie.filterMode = FilterMode.Bilinear;
            }

            // More cover lowers the cut. At cover 0 only noise above 0.74 shades; at cover 1
            // anything above 0.34 does.
            float threshold = Mathf.Lerp(0.74f, 0.34f, cover);
            var pixels = new Color32[_noise.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Feathered so the shadow edge softens the way a soft shadow map does, rather than
                // stepping once per cookie texel.
                float sun = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold, threshold + 0.16f, _noise[i]));
                // Full shadow leaves 60% of the light, a byte of 153. Open sky leaves 255.
                byte lift = (byte)Mathf.RoundToInt(255f * (1f - DeepestShade * sun));
                pixels[i] = new Color32(lift, lift, lift, 255);
            }

            _cookie.SetPixels32(pixels);
            _cookie.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            _cookieCover = cover;
        }

        /// <summary>Value noise, summed over several octaves and tiled exactly at its edges.</summary>
        public static float[] TileableNoise(int size, int seed)
        {
            float[] noise = new float[size * size];
            float amplitude = 0f;
            float gain = 1f;
            int cell = 4;

            for (int octave = 0; octave < 5; octave++)
            {
                var rng = new System.Random(seed + octave * 101);
                float[] grid = new float[cell * cell];
                for (int i = 0; i < grid.Length; i++) grid[i] = (float)rng.NextDouble();

                for (int y = 0; y < size; y++)
                {
                    float gy = (float)y / size * cell;
                    // Indices wrap modulo the cell count, so the last cell blends back into the
                    // first and the noise tiles exactly. With size 256, every octave's cell count
                    // (4 to 64) divides the texture evenly.
                    int y0 = (int)gy % cell;
                    int y1 = (y0 + 1) % cell;
                    float fy = gy - Mathf.Floor(gy);
                    fy = fy * fy * (3f - 2f * fy);

                    for (int x = 0; x < size; x++)
                    {
                        float gx = (float)x / size * cell;
                        int x0 = (int)gx % cell;
                        int x1 = (x0 + 1) % cell;
                        float fx = gx - Mathf.Floor(gx);
                        fx = fx * fx * (3f - 2f * fx);

                        float value = Mathf.Lerp(
                            Mathf.Lerp(grid[y0 * cell + x0], grid[y0 * cell + x1], fx),
                            Mathf.Lerp(grid[y1 * cell + x0], grid[y1 * cell + x1], fx), fy);
                        noise[y * size + x] += value * gain;
                    }
                }

                amplitude += gain;
                gain *= 0.5f;
                cell *= 2;
            }

            // The gains sum to 1.9375 over five octaves. Dividing by that keeps values within
            // 0..1.
            for (int i = 0; i < noise.Length; i++) noise[i] /= amplitude;
            return noise;
        }

        void SetRain(float amount)
        {
            if (amount <= 0.01f)
            {
                // Emission stops, but drops already falling finish their fall rather than
                // vanishing.
                if (_rain != null && _rain.isPlaying) _rain.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
                return;
            }

            if (_rain == null)
            {
                // With no rain material, rain is simply not drawn. _rainAmount still records the
                // amount.
                if (_rainMaterial == null) return;
                _rain = CreateRain(_rainMaterial);
            }

            ParticleSystem.EmissionModule emission = _rain.emission;
            emission.rateOverTime = Mathf.Lerp(500f, 5200f, amount);

            ParticleSystem.MainModule main = _rain.main;
            main.startColor = new Color(0.82f, 0.86f, 0.92f, Mathf.Lerp(0.22f, 0.42f, amount));

            if (!_rain.isPlaying) _rain.Play(withChildren: true);
        }

        /// <summary>
        /// Falling drops, stretched along their speed, made in a box that is kept above the player.
        /// </summary>
        static ParticleSystem CreateRain(Material material)
        {
            var go = new GameObject("Rain");
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may start playing. It is stopped and cleared so rain starts
            // only when SetRain plays it.
            ps.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation keeps falling drops where they are as the emitter follows the
            // camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 1.25f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.03f);
            main.maxParticles = 8000;
            main.gravityModifier = 0f; // their own downward speed is set below, so wind can carry them

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(46f, 1f, 46f);

            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(0f);
            vol.y = new ParticleSystem.MinMaxCurve(-11.5f);
            vol.z = new ParticleSystem.MinMaxCurve(0f);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // The streak length grows with speed, so a wind-blown drop leans and stretches along
            // its path.
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 1.0f;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return ps;
        }

        /// <summary>
        /// One course's ground as it was handed over, and the copies made of its layers while it rains.
        /// Held so a storm can come and go on that one course without another's grass going soft.
        /// </summary>
        sealed class WetTerrain
        {
            public Terrain Terrain;
            public TerrainLayer[] Dry;
            public TerrainLayer[] Wet;
        }
    }
}
