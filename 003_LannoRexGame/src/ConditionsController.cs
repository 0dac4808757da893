using System;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.CourseImport;
using LannoRex.Connectors.Weather;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Stages the playing conditions: weather and wind at the ball, what they look and sound like (grass in the wind,
    ///  the sky and the light), and live weather where a course and a connection allow.</summary>
    /// <remarks>Runs before anything else in the scene (negative execution order): every script that reads the conditions then does so once they
    ///  are staged, whatever order they run in. Geometry, particle systems and skies it makes at runtime are its own, and are taken down when
    ///  it goes.</remarks>
    [DefaultExecutionOrder(-200)]
    public sealed class ConditionsController : MonoBehaviour
    {
        const string LogCategory = "Conditions";
        // A report is good for this long. Weather moves slowly; asking as often as the settings change would not.
        const double ReportGoodForMinutes = 20.0;

        [SerializeField] LannoRexApp app;
        [Tooltip("Optional: live weather sets the wind.")]
        [SerializeField] WindController wind;
        [Tooltip("Optional: a real course has a position on the globe (live weather, where the sun stands) and terrains built while the game runs (wet ground).")]
        [SerializeField] CoursePlayer course;
        [Tooltip("The scene's sun. Found by itself when left empty.")]
        [SerializeField] Light sun;
        [Tooltip("What rain is drawn with (a transparent particle material; made by the scene builder). No material, no rain to see.")]
        [SerializeField] Material rainMaterial;
        [Tooltip("Optional: says when live weather arrives, or cannot be had.")]
        [SerializeField] HudToast toast;
        [Tooltip("Off on the range: the weather is seen, not played in.")]
        [SerializeField] bool affectsPlay = true;

        WeatherLook _look;
        GameAudio _audio;
        HttpWebClient _web;
        Task<WeatherReport> _asking;
        CancellationTokenSource _cancel;
        WeatherReport _report;
        CourseSurvey _reportFor;
        IHoleLayout _layoutSeen;
        bool _started;
        bool _hadStart;

        /// <summary>The conditions being played in now.</summary>
        public PlayingConditions Current { get; private set; }
        /// <summary>Raised when <see cref="Current"/> has been replaced: the settings changed, or a live report arrived or failed.</summary>
        public event Action Changed;
        /// <summary>Why live weather is not in use (no course, no connection); empty when it is, or when none was asked for.</summary>
        public string LiveProblem { get; private set; } = string.Empty;

        /// <summary>Whether the conditions change how balls fly (and the wind with them): false on the range.</summary>
        public bool AffectsPlay => affectsPlay;
        /// <summary>A weather request is in flight, so what is shown is not yet what play will use.</summary>
        public bool IsAsking => _asking != null;
        /// <summary>What the weather visuals are doing.</summary>
        public WeatherLook Look => _look;

        void OnEnable()
        {
            if (app != null) app.SettingsChanged += Refresh;
            if (course != null) course.HoleBuilt += HandleHoleBuilt;
            if (wind != null) wind.Changed += HandleWindChanged;
            // Start runs only once: on a later enable the staging it set up is made again here.
            if (_hadStart) Start();
        }

        void OnDisable()
        {
            // Clearing app.Conditions here stops play from using conditions this controller no
            // longer stages.
            if (app != null) { app.SettingsChanged -= Refresh; app.Conditions = null; }
            if (course != null) course.HoleBuilt -= HandleHoleBuilt;
            if (wind != null) wind.Changed -= HandleWindChanged;
            // Cancelling the request before the web client is disposed keeps the worker from using
            // a disposed client.
            StopAsking();
            _web?.Dispose();
            _web = null;
            _look?.Dispose(); _look = null;
            // With this flag cleared, Refresh and Update do nothing until the controller is enabled again.
            _started = false;
        }

        void Start()
        {
            if (sun == null)
                sun = RenderSettings.sun != null ? RenderSettings.sun : UnityEngine.Object.FindFirstObjectByType<Light>();
            _look = new WeatherLook(sun, rainMaterial);
            _audio = UnityEngine.Object.FindFirstObjectByType<GameAudio>();
            _started = true;
            _hadStart = true;
            // The hole is taken in before Refresh, so the first conditions already see the
            // course's terrains and place.
            HandleHoleBuilt();
            Refresh();
        }

        void Update()
        {
            if (!_started) return;
            // Terrain made after this controller has been found (one per hole, built by the course player): wet ground on it too.
            if (course != null && !ReferenceEquals(course.Layout, _layoutSeen)) HandleHoleBuilt();
            if (_asking != null && _asking.IsCompleted) TakeAnswer();
            _look.Tick(Time.deltaTime, app != null ? VectorConversions.ToUnity(app.Wind) : Vector3.zero, Camera.main);
        }

        /// <summary>Restates the conditions from the settings (and a live report, where one is wanted and still good).</summary>
        /// <remarks>Runs when the settings change, when a course is built, and once when play starts.</remarks>
        public void Refresh()
        {
            if (!_started || app == null || app.Settings == null) return;
            var s = app.Settings;
            var place = Place;
            var live = s.weather == WeatherSource.Live && place != null;
            // Asking only starts a request; this pass uses the old report or the settings until
            // the answer comes.
            if (live && !ReportIsGood(place)) Ask(place);
            // A report made for another course is never used, even while it is still fresh.
            var conditions = live && _report != null && ReferenceEquals(_reportFor, place)
                ? PlayingConditions.FromReport(_report, s)
                : PlayingConditions.FromSettings(s, Latitude);
            // Live weather at a place is left as it is, since TakeAnswer sets or clears the
            // message.
            if (s.weather == WeatherSource.Live && place == null) LiveProblem = "Live weather needs a real course: this one has no place on the globe.";
            else if (!live) LiveProblem = string.Empty;
            Set(conditions);
        }

        /// <summary>Applies <paramref name="conditions"/> now: the wind, the visuals, and <see cref="Changed"/>.</summary>
        public void Set(PlayingConditions conditions)
        {
            if (conditions == null) return;
            // The short-game session gets its say on the conditions before they are applied.
            ShortGameSession.Adjust(conditions);
            Current = conditions;
            // On the range play gets no conditions, so balls fly in still air while the weather is
            // still drawn.
            if (app != null) app.Conditions = affectsPlay ? conditions : null;
            var northing = NorthHeadingDegrees;
            if (wind != null && affectsPlay)
            {
                if (conditions.windSpeedMps.HasValue)
                    wind.UseReported(conditions.windSpeedMps.Value,
                        (conditions.windTowardDegrees + northing) * Mathf.Deg2Rad, conditions.gustMps);
                else wind.ClearReported();
            }
            // Courses in the Australia and New Zealand region are treated as southern for the sky.
            var southern = Place != null && CourseRegions.Resolve(Place) == CourseRegion.Australia;
            if (app != null && app.Settings != null) { _look.Quality = app.Settings.graphicsQuality; _look.Lighting = app.Settings.lighting; }
            _look.Apply(conditions, Latitude, northing, southern);
            HandleWindChanged();
            Changed?.Invoke();
        }

        CourseSurvey Place => course != null && course.Layout is SurveyedHoleLayout s ? s.SurveyData : null;
        /// <summary>
        /// Forty degrees is used where a course has no place on the globe.
        /// </summary>
        double Latitude => Place != null ? Place.latitude : 40.0;

        /// <summary>Horizontal degrees from the game's terrain-plane +Y axis to north in the conditions' local tangent plane, east positive.</summary>
        public float NorthHeadingDegrees
        {
            get
            {
                if (course == null || !(course.Layout is SurveyedHoleLayout surveyed)) return 0f;
                var f = surveyed.Frame;
                // North is (0,1,0) in its own metres-tangent frame; the axes give it back in the plane.
                return Mathf.Atan2(-(float)f.AxisX, (float)f.AxisY) * Mathf.Rad2Deg;
            }
        }

        void HandleHoleBuilt()
        {
            // Recorded before the started check, so Update does not rerun this for a layout
            // already seen.
            _layoutSeen = course != null ? course.Layout : null;
            if (!_started) return;
            // A course's terrain is made while the game runs: the weather visuals take it on.
            if (course != null)
                foreach (var terrain in Terrain.activeTerrains) _look.Register(terrain);
            // The sky sits at the place's latitude and the frame's own north line: a new hole can be somewhere else.
            if (Current != null) Refresh();
        }

        void HandleWindChanged()
        {
            if (_look == null) return;
            var speed = wind != null ? (float)wind.SpeedMps : 0f;
            _look.SetGrassWind(speed);
            if (_audio != null)
                _audio.SetWeather(Mathf.InverseLerp(0f, 11f, speed), Current != null ? (float)Current.rain : 0f);
        }

        // --- live weather ---------------------------------------------------------------------

        bool ReportIsGood(CourseSurvey place) =>
            _report != null && ReferenceEquals(_reportFor, place)
            && (DateTime.UtcNow - _report.observedUtc).TotalMinutes < ReportGoodForMinutes;

        void Ask(CourseSurvey place)
        {
            // Only one request at a time; later refreshes wait for its answer.
            if (_asking != null) return;
            _web ??= new HttpWebClient(Application.version);
            var service = new WeatherService(_web);
            _cancel = new CancellationTokenSource();
            var stop = _cancel.Token;
            var latitude = place.latitude;
            var longitude = place.longitude;
            var altitude = app != null && app.PlaceAltitudeMeters.HasValue ? app.PlaceAltitudeMeters.Value : 0.0;
            // Set before the answer so the report can later be matched to the course it was asked
            // for.
            _reportFor = place;
            // The token is passed to Task.Run as well, so a cancel before the task starts also
            // stops it.
            _asking = Task.Run(() => service.CurrentAsync(latitude, longitude, altitude, stop), stop);
            GolfLog.Info(LogCategory, "Asking for the weather at the course.");
        }

        void TakeAnswer()
        {
            var done = _asking;
            _asking = null;
            _cancel?.Dispose(); _cancel = null;
            if (done.Status == TaskStatus.RanToCompletion)
            {
                _report = done.Result;
                // The report's age is counted from when it arrived here.
                _report.observedUtc = DateTime.UtcNow;
                LiveProblem = string.Empty;
                // Refresh now finds a fresh report for this place, so it will not ask again.
                Refresh();
                var units = app != null && app.Settings != null ? app.Settings.units : DistanceUnit.Yards;
                var summary = Current.SkyText + "   ·   " + Current.TemperatureText(units)
                              + "   ·   WIND " + UnitFormat.WindSpeed(_report.windSpeedMps, units).ToUpperInvariant();
                GolfLog.Info(LogCategory, "Live weather: " + summary + ", humidity "
                    + _report.humidityPercent.ToString("F0") + " %, pressure " + _report.surfacePressureHpa.ToString("F0") + " hPa. " + _report.attribution);
                if (toast != null) toast.Show("Live weather", summary, 4f);
            }
            else if (!done.IsCanceled)
            {
                var cause = done.Exception != null ? done.Exception.GetBaseException() : null;
                // A weather error's own message is shown as it is; any other is wrapped, with its
                // trailing full stop trimmed.
                LiveProblem = cause is WeatherException ? cause.Message
                    : "The weather could not be fetched (" + (cause != null ? cause.Message.TrimEnd('.') : "unknown error") + ").";
                _report = null;
                GolfLog.Warn(LogCategory, LiveProblem + " Playing in the chosen weather.");
                if (toast != null) toast.Show("No live weather", "YOU ARE PLAYING IN THE WEATHER CHOSEN IN CONDITIONS.", 4f);
                // Refresh is not rerun, as it would ask again at once: the chosen weather is set
                // directly, and Set also tells listeners of the new LiveProblem.
                if (app != null && app.Settings != null) Set(PlayingConditions.FromSettings(app.Settings, Latitude));
                else Changed?.Invoke();
            }
        }

        void StopAsking()
        {
            if (_cancel != null) { _cancel.Cancel(); _cancel.Dispose(); }
            _cancel = null;
            // The abandoned task is never read again, so its result or fault is dropped.
            _asking = null;
        }
    }
}
