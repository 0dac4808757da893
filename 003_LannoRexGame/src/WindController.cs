using System;
using LannoRex.Physics;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// One place the wind is decided. It draws a speed and a heading for the
    /// strength picked in settings (<see cref="WindLevel"/>), or holds a reported
    /// wind and gusts around it.
    ///
    /// The resulting vector goes to the <see cref="LannoRexApp"/> for the ball
    /// flight, to the shader globals the world reads, and to the flags, which
    /// are turned downwind.
    ///
    /// With a <see cref="Seed"/> set, the same hole played again brings the
    /// same wind.
    /// </summary>
    public sealed class WindController : MonoBehaviour
    {
        [SerializeField] LannoRexApp app;
        [Tooltip("Optional: a new wind for every hole played (and every restart).")]
        [SerializeField] HoleController hole;
        [Tooltip("Optional: flags, turned to stream downwind (their cloth runs along local +X).")]
        [SerializeField] Transform[] flags = Array.Empty<Transform>();

        /// <summary>At this speed the flags are as out as they get.</summary>
        public const float FlagOutAt = 9f;
        MaterialPropertyBlock _flagBlock;

        /// <summary>Replays ask: derive the wind from this identity, not the clock.</summary>
        public static int? Seed { get; set; }

        public double SpeedMps { get; private set; }
        public double HeadingRad { get; private set; }

        /// <summary>Fires whenever the wind is set.</summary>
        public event Action Changed;

        /// <summary>
        /// The wind for one playing of a hole. With a seed it is drawn from the
        /// seed and the hole index, so the same question gets the same answer;
        /// without one it is drawn from <paramref name="clockDraw"/>.
        /// </summary>
        public static void Draw(int? seed, int holeIndex, WindLevel level, int clockDraw,
                                out double speedMps, out double headingRad)
        {
            // Seed and hole mix as seed * 31 + hole, so seed 2 on hole 3 draws from 65; a negative
            // hole index counts as hole 0. Seed 0 on hole 31 meets seed 1 on hole 0.
            var draw = new System.Random(seed.HasValue
                ? seed.Value * 31 + Math.Max(0, holeIndex)
                : clockDraw);
            // Speed and heading are drawn in this order from the same generator, so swapping the
            // two calls changes every seeded wind.
            WindBands.Draw(level, draw.NextDouble(), draw.NextDouble(),
                           out speedMps, out headingRad);
        }

        /// <summary>
        /// The wind's shader globals outlive the editor's play mode, so they are
        /// put back to calm before a scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ResetShaders()
        {
            Shader.SetGlobalFloat(WindScale, 1f);
            Shader.SetGlobalVector(Wind, Vector4.zero);
        }

        static int Wind { get { if (_wind < 0) { _wind = Shader.PropertyToID("_LannoRexWind"); } return _wind; } }
        static int WindScale { get { if (_windScale < 0) { _windScale = Shader.PropertyToID("_LannoRexWindScale"); } return _windScale; } }
        static int _windScale = -1;
        static int _flagWind = -1;
        static int _wind = -1;

        void OnEnable()
        {
            if (hole != null) { hole.Restarted += Draw; }
            if (app != null) { app.SettingsChanged += HandleSettingsChanged; }
        }
        void OnDisable()
        {
            if (hole != null) { hole.Restarted -= Draw; }
            if (app != null) { app.SettingsChanged -= HandleSettingsChanged; app.Wind = Vec3.Zero; }
            // The globals go back to calm even without an app, so the world is not left blowing
            // after this is disabled.
            Shader.SetGlobalFloat(WindScale, 1f);
            Shader.SetGlobalVector(Wind, Vector4.zero);
        }

        void Start() { Draw(); }

        int _draws;
        WindLevel _level;

        // A wind reported from outside, held while it is: the draw gusts
        // around it instead of rolling a new one.
        bool _reported;
        double _reportedSpeed, _reportedHeading, _reportedGust;

        // A change of wind strength in settings is heard at once, unless a
        // reported wind is held.
        void HandleSettingsChanged()
        {
            // Only a change of level redraws; any other settings change leaves the wind as it is.
            if (!_reported && app != null && app.Settings != null && app.Settings.wind != _level) { Draw(); }
        }

        public bool IsReported { get { return _reported; } }

        /// <summary>Hold a reported wind; the gust is never below the mean.</summary>
        public void UseReported(double speedMps, double headingRad, double gustMps)
        {
            _reported = true;
            // A negative mean is held as calm, and the gust is raised to the mean so the spread
            // below is never negative.
            _reportedSpeed = Math.Max(0, speedMps);
            _reportedHeading = headingRad;
            _reportedGust = Math.Max(_reportedSpeed, gustMps);
            Draw();
        }

        /// <summary>Let go of a reported wind and draw the course's own again.</summary>
        public void ClearReported()
        {
            // Nothing is redrawn when no reported wind is held.
            if (!_reported) { return; }
            _reported = false;
            Draw();
        }

        /// <summary>Swap the flags turned by the wind and dress them at once.</summary>
        public void SetFlags(Transform[] newFlags)
        {
            flags = newFlags ?? Array.Empty<Transform>();
            Set(SpeedMps, HeadingRad);
        }

        public void Draw()
        {
            _level = app != null && app.Settings != null ? app.Settings.wind : WindLevel.Calm;
            // The prime step per draw keeps two draws in the same clock tick from sharing a
            // generator seed.
            var ticks = Environment.TickCount + 7919 * _draws++;

            // A seed outranks a reported wind: with a seed set, the reported values are ignored
            // and the band for the level is drawn.
            if (Seed is int seed)
            {
                Draw(seed, HoleIndexNow(), _level, ticks, out var speed, out var bearing);
                Set(speed, bearing);
                return;
            }

            var draw = new System.Random(ticks);
            if (_reported)
            {
                // Hold the reported mean and let gusts come and go around it.
                var gust = Math.Min(0.35, 0.5 * (_reportedGust - _reportedSpeed) / Math.Max(1, _reportedSpeed));
                // The speed ranges from 0.9 of the mean up to 1.1 plus the spread, so 10 m/s with
                // spread 0.2 lands between 9 and 13.
                var speed = _reportedSpeed * (0.9 + (0.2 + gust) * draw.NextDouble());
                // The heading wanders up to 0.14 radians either side of the reported one.
                Set(speed, _reportedHeading + (draw.NextDouble() - 0.5) * 0.28);
                return;
            }
            WindBands.Draw(_level, draw.NextDouble(), draw.NextDouble(),
                           out var drawn, out var bearing2);
            Set(drawn, bearing2);
        }

        int HoleIndexNow()
        {
            if (_course == null) { _course = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>(); }
            return _course == null ? 0 : _course.HoleIndex;
        }
        CoursePlayer _course;

        /// <summary>
        /// How far out a flag blows, from 0.05 in calm to 1 at <see cref="FlagOutAt"/>.
        /// </summary>
        public static float FlagWind(double speedMps)
        {
            // 4.5 m/s is half of FlagOutAt, so the flag is at 0.525; anything above 9 m/s stays at
            // 1.
            return Mathf.Lerp(0.05f, 1f, Mathf.InverseLerp(0f, WindController.FlagOutAt, (float)speedMps));
        }

        /// <param name="speedMps">Metres per second.</param>
        /// <param name="headingRad">Heading in radians.</param>
        public void Set(double speedMps, double headingRad)
        {
            SpeedMps = Math.Max(0, speedMps);
            HeadingRad = headingRad;

            var unit = LaunchVectors.HeadingToDirection(headingRad);

            // The flight reads this.
            if (app != null) { app.Wind = unit * SpeedMps; }

            // The shader scale runs from 0.35 in calm to 2.4 at 11 m/s and holds there above that
            // speed.
            Shader.SetGlobalFloat(WindScale, Mathf.Lerp(0.35f, 2.4f, Mathf.InverseLerp(0, 11f, (float)SpeedMps)));

            var wind = VectorConversions.ToUnity(unit);
            // Unity's x and z of the wind, scaled by speed, go in x and y; w carries the bare
            // speed.
            Shader.SetGlobalVector(Wind, new Vector4(wind.x * (float)SpeedMps, wind.z * (float)SpeedMps, 0,
                (float)SpeedMps));

            if (_flagWind < 0) { _flagWind = Shader.PropertyToID("_Wind01"); }
            var flag = FlagWind(SpeedMps);
            foreach (var pole in flags)
            {
                if (pole == null) { continue; }
                // Turned so the cloth streams downwind.
                if (wind.sqrMagnitude > 1e-6f)
                {
                    // Looking along wind × up turns the pole so its local +X, where the cloth
                    // runs, points downwind. A calm wind leaves the pole as it was.
                    pole.rotation = Quaternion.LookRotation(Vector3.Cross(wind.normalized, Vector3.up), Vector3.up);
                }
                FlagCloth.Dress(pole, this);
                foreach (var flagRenderer in pole.GetComponentsInChildren<Renderer>())
                {
                    if (flagRenderer.sharedMaterial == null || !flagRenderer.sharedMaterial.HasProperty(_flagWind)) { continue; }
                    // One block serves every flag renderer; it is read back before each write, so
                    // other properties on that renderer are kept.
                    _flagBlock ??= new MaterialPropertyBlock();
                    flagRenderer.GetPropertyBlock(_flagBlock);
                    _flagBlock.SetFloat(_flagWind, flag);
                    flagRenderer.SetPropertyBlock(_flagBlock);
                }
            }

            // Listeners hear every set, including the one from SetFlags when nothing but the flags
            // changed.
            Changed?.Invoke();
        }
    }
}
