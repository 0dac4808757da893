/*
 * Builds a set of world-space particle systems at startup, one per kind of debris (sand, dust,
 * turf, water, mist, leaves). Each uses a textured material loaded from Resources or, when that
 * texture or the base material is absent, a plain fallback look. While enabled, it listens to the
 * shot controller. The start of a non-putt shot throws sand or turf from the strike point along
 * the aim heading, and trajectory events (bounce, splash, water skip, knock) throw bursts scaled
 * by the event speed. Before each effect, Blow refreshes the sky colour on every made material and
 * the wind drift on drifting kinds. The emit helpers then spawn particles one by one with random
 * position, velocity and tint. Materials and feathered textures made here are kept in lists and
 * destroyed in OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    public sealed class ImpactEffects : MonoBehaviour
    {
        /// <summary>
        /// Source of the shot and ball events, the play area, the current strike and result, and
        /// the wind; it is also handed to the TeePeg added in Awake.
        /// </summary>
        [SerializeField] private ShotController controller;
        [Tooltip("Soft round particle, vertex-colored (LannoRex/Impact Particle).")]
        [SerializeField] private Material particleMaterial;

        /// <summary>
        /// Resources folder prefix; a sheet name is appended to it to load a texture.
        /// </summary>
        public const string Pictures = "LannoRex/Particles/";
        public const string ShaderName = "LannoRex/Impact Particle";
        /// <summary>
        /// Factor on the ambient sky colour that Blow writes into each material's _Sky.
        /// </summary>
        public const float SkyAllRound = 1.5f;
        /// <summary>
        /// Serves both as the _Soft value for puff sheets and as the alpha in several Faded
        /// colours.
        /// </summary>
        private const float SoftPuff = 0.3f;
        /// <summary>
        /// Shader property IDs are looked up once and reused on every SetFloat, SetTexture and
        /// SetColor call.
        /// </summary>
        private static readonly int s_baseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int s_soft = Shader.PropertyToID("_Soft");
        private static readonly int s_sky = Shader.PropertyToID("_Sky");
        private static readonly int s_lift = Shader.PropertyToID("_Lift");
        private static readonly int s_shade = Shader.PropertyToID("_Shade");
        /// <summary>
        /// One-element buffers reused by ambientProbe.Evaluate in Blow, so no arrays are allocated
        /// per effect; s_light[0] receives the sky colour sampled straight up.
        /// </summary>
        private static readonly Vector3[] s_up = { Vector3.up };
        private static readonly Color[] s_light = new Color[1];

        /// <summary>
        /// Loads the tiny stones sheet on each read and reports whether it exists.
        /// </summary>
        public static bool Pictured => Resources.Load<Texture2D>(Pictures + "TinyStonesParticleSheet") != null;

        /// <summary>
        /// Blends the two colours, then scales RGB by shade and clamps it, leaving alpha unscaled.
        /// Example: made (1,0,0), other (0,0,1), which 0.5 gives (0.5,0,0.5); shade 1.2 gives
        /// (0.6,0,0.6). The Color result converts to Color32 on return.
        /// </summary>
        public static Color32 Tint(Color made, Color other, float which, float shade)
        {
            var tint = Color.Lerp(made, other, which);
            return new Color(Mathf.Clamp01(tint.r * shade), Mathf.Clamp01(tint.g * shade),
                             Mathf.Clamp01(tint.b * shade), tint.a);
        }

        /// <summary>
        /// Runtime record for one particle system: the two tint endpoints, the shade range Vary,
        /// the wind factor Drift, and Many, the count multiplier applied by Fan, Crown and Burst.
        /// </summary>
        private sealed class Kind
        {
            public ParticleSystem System;
            public Color Made;
            public Color Other;
            public float Vary;
            public float Drift;
            public float Many = 1f;
            public float Grow = 1f;
        }

        /// <summary>
        /// Build-time settings read by Create. Tiles is the side of the frame grid, Played animates
        /// the frames instead of holding one, and Stretch is the velocity scale for stretched
        /// billboards. Spin is the rotation-rate range, Stands and Lies choose upright or
        /// ground-flat rendering, and Dense darkens the colour at birth. Most caps the particle
        /// count, and Front sets the draw order.
        /// </summary>
        private sealed class Look
        {
            public Material Picture;
            public int Tiles = 1;
            public bool Played;
            public float Stretch;
            public float Spin;
            public float Grow = 1f;
            public float Drag;
            public bool Stands;
            public bool Lies;
            public float Dense;
            public bool FadesIn;
            public int Most = 400;
            public float Drift;
            public float Front;
        }

        /// <summary>
        /// Every material created here; Blow updates their sky colour and OnDestroy destroys them.
        /// </summary>
        private readonly List<Material> _made = new List<Material>();
        /// <summary>
        /// Feathered textures created at runtime, destroyed in OnDestroy; loaded textures are not
        /// added.
        /// </summary>
        private readonly List<Texture2D> _pictures = new List<Texture2D>();
        /// <summary>
        /// Every Kind returned by Create, walked by Blow to apply wind.
        /// </summary>
        private readonly List<Kind> _kinds = new List<Kind>();
        /// <summary>
        /// Fallback material for kinds with no picture; null when particleMaterial is unassigned.
        /// </summary>
        private Material _dot;

        /// <summary>
        /// Render queue set on the water materials, 50 above Unity's Transparent queue of 3000, so
        /// they draw after it.
        /// </summary>
        public const int AboveWaterQueue = 3050;

        /// <summary>
        /// _sandSheet, _sandShade and _splash stay null when their sheets fail to load; every emit
        /// helper returns early on a null kind.
        /// </summary>
        private Kind _sand, _sandSheet, _sandShade, _dust;
        private Kind _earth, _turf;
        private Kind _water, _splash, _mist, _leaves;

        private void Awake()
        {
            // A copy, so per-instance changes never reach the assigned asset.
            if (particleMaterial != null)
            {
                _dot = new Material(particleMaterial) { name = "Impact soft dot" };
                _made.Add(_dot);
            }

            // Each call makes its own material copy, so dark and puffs share a sheet but not their
            // properties; dark alone gets _Shade below.
            Material tinyStones = Picture("TinyStonesParticleSheet");
            Material puffs = Picture("DustPuffSmallParticleSheet", SoftPuff);
            Material dark = Picture("DustPuffSmallParticleSheet");
            if (dark != null)
            {
                dark.SetFloat(s_shade, 1f);
            }

            Material dirt = Picture("SmokePuffParticleSheet", SoftPuff);
            if (dirt != null)
            {
                dirt.SetFloat(s_lift, 0.35f);
            }

            Material divots = Picture("DebrisParticleSheet");
            if (divots != null)
            {
                divots.SetFloat(s_lift, 0.85f);
            }

            Material drops = Picture("WaterDropParticle");
            // The splash sheet is feathered: 22% in from each side, 6% up from the bottom and 4%
            // down from the top, giving a new texture.
            Material splash = Picture("ImpactSplashParticle", SoftPuff, 0.22f, 0.06f, 0.04f);
            Material mist = Picture("WaterMistParticle", SoftPuff);
            // Null entries are skipped because any of the three sheets may be missing.
            foreach (Material particle in new[] { drops, splash, mist })
            {
                if (particle != null)
                {
                    particle.renderQueue = AboveWaterQueue;
                }
            }

            // Base colours shared by the kinds below; alpha is set per kind through Faded.
            var sand = new Color(0.86f, 0.81f, 0.70f, 1f);
            var sandShadow = new Color(0.66f, 0.61f, 0.51f, 1f);
            var turfStreak = new Color(0.27f, 0.36f, 0.15f, 1f);
            var divotSoil = new Color(0.3f, 0.22f, 0.13f, 1f);
            var turfBits = new Color(0.44f, 0.35f, 0.24f, 1f);
            var soilDark = new Color(0.28f, 0.42f, 0.14f, 1f);
            var soilLight = new Color(0.4f, 0.42f, 0.16f, 1f);
            var spray = new Color(0.86f, 0.9f, 0.92f, 1f);

            // Create takes, in order: name, two tint colours, vary, min and max size, min and max
            // lifetime, gravity and the Look. A bare new Look() means the _dot material and
            // default behaviour.
            _dust = dirt != null
                ? Create("Sand Cloud", Faded(sand, SoftPuff), Faded(sandShadow, SoftPuff),
                         0.06f, 0.5f, 0.9f, 0.9f, 1.6f, 0.02f,
                         new Look { Picture = dirt, Tiles = 5, Played = true, Grow = 2.2f, Drag = 1.2f,
                                    FadesIn = true, Drift = 0.4f, Dense = 0.1f, Front = -1f })
                : Create("Sand Cloud", Faded(sand, 0.35f), Faded(sand, 0.35f), 0f, 0.25f, 0.6f,
                         0.9f, 1.8f, 0.08f, new Look());
            _earth = dirt != null
                ? Create("Earth Cloud", Faded(turfBits, 0.2f), Faded(divotSoil, 0.2f),
                         0.06f, 0.4f, 0.8f, 0.8f, 1.4f, 0.02f,
                         new Look { Picture = dirt, Tiles = 5, Played = true, Grow = 2.2f, Drag = 1.2f,
                                    FadesIn = true, Drift = 0.4f, Front = -1f })
                : Create("Earth Cloud", Faded(turfBits, SoftPuff), Faded(turfBits, SoftPuff), 0f, 0.25f,
                         0.6f, 0.9f, 1.8f, 0.08f, new Look());
            // With no puff sheet there is no sand sheet at all, rather than a fallback.
            _sandSheet = puffs != null
                ? Create("Sand Sheet", Faded(sand, 0.85f), Faded(sandShadow, 0.85f), 0.1f, SoftPuff,
                         0.65f, 0.55f, 1f, 0.9f,
                         new Look { Picture = puffs, Tiles = 2, Grow = 2.2f, Drag = 1f, Spin = 0.6f,
                                    FadesIn = true, Drift = 0.12f, Dense = 0.25f })
                : null;
            _sandShade = dark != null
                ? Create("Sand Shade", new Color(0f, 0f, 0f, 0.4f), new Color(0f, 0f, 0f, 0.4f), 0f,
                         0.6f, 1.1f, 0.45f, 0.8f, 0f,
                         new Look { Picture = dark, Tiles = 2, Grow = 2f, Drag = 1.5f, FadesIn = true, Lies = true, Front = -3f })
                : null;
            _sand = tinyStones != null
                ? Create("Sand Spray", sand, sandShadow, 0.15f, 0.012f, 0.036f, 0.6f, 1.25f, 1.3f,
                         new Look { Picture = tinyStones, Tiles = 2, Stretch = 0.011f, Drag = 0.2f, Most = 2400, Front = 1f })
                : Create("Sand Spray", Faded(sand, 0.9f), Faded(sand, 0.9f), 0.05f, 0.05f, 0.13f,
                         0.45f, 0.95f, 1.3f, new Look());
            // Tripling Many makes the textured spray denser. Fan's 70 to 170 particles become 210
            // to 510, within this kind's cap of 2400.
            if (tinyStones != null)
            {
                _sand.Many = 3f;
            }
            _turf = divots != null
                ? Create("Turf", Faded(turfStreak, 0.95f), Faded(divotSoil, 0.95f), 0.12f, 0.025f, 0.085f,
                         0.45f, 0.95f, 1.6f,
                         new Look { Picture = divots, Tiles = 2, Spin = 9f, Drag = 0.4f, Front = 1f })
                : Create("Turf Puff", Faded(turfStreak, 0.8f), Faded(turfStreak, 0.8f), 0f, 0.03f, 0.08f,
                         0.35f, 0.7f, 1.6f, new Look());
            _water = drops != null
                ? Create("Water Drops", Faded(spray, 0.85f), Faded(spray, 0.85f), 0.08f, 0.035f, 0.11f,
                         0.6f, 1.3f, 1.1f,
                         new Look { Picture = drops, Stretch = 0.014f, Drag = 0.25f, Most = 800, Front = 1f })
                : Create("Water Splash", Faded(spray, 0.85f), Faded(spray, 0.85f), 0f, 0.05f, 0.16f,
                         0.6f, 1.3f, 1.1f, new Look());
            _splash = splash != null
                ? Create("Splash", Faded(spray, 0.8f), Faded(spray, 0.8f), 0.04f, 1f, 1f, 0.55f, 0.8f, 0f,
                         new Look { Picture = splash, Stands = true, FadesIn = true, Most = 24 })
                : null;
            _mist = mist != null
                ? Create("Water Mist", Faded(spray, 0.2f), Faded(spray, 0.2f), 0f, 0.45f, 0.9f, 0.7f, 1.4f, 0.12f,
                         new Look { Picture = mist, Grow = 2.4f, Spin = 0.4f, Drag = 1f, FadesIn = true, Drift = 0.4f, Front = -1f })
                : Create("Water Mist", Faded(spray, 0.22f), Faded(spray, 0.22f), 0f, 0.5f, 1.3f,
                         0.9f, 1.8f, 0.12f, new Look());
            _leaves = divots != null
                ? Create("Falling Leaves", soilDark, soilLight, 0.15f, 0.05f, 0.11f, 1.6f, 2.8f, 0.14f,
                         new Look { Picture = divots, Tiles = 2, Spin = 5f, Drag = 1.5f })
                : Create("Falling Leaves", soilDark, soilDark, 0f, 0.07f, 0.13f, 1.6f, 2.8f, 0.12f,
                         new Look());
            // TeePeg is added only when the object does not already carry one.
            if (GetComponent<TeePeg>() == null)
            {
                gameObject.AddComponent<TeePeg>().Use(controller);
            }
        }

        /// <summary>
        /// Live and replayed ball events share one handler, so replays show the same effects.
        /// </summary>
        private void OnEnable()
        {
            if (controller != null)
            {
                controller.BallEvent += HandleBallEvent;
                controller.ReplayBallEvent += HandleBallEvent;
                controller.ShotStarted += HandleShotStarted;
            }
        }

        /// <summary>
        /// Unsubscribes the same three handlers OnEnable added, so a disabled component no longer
        /// receives events.
        /// </summary>
        private void OnDisable()
        {
            if (controller != null)
            {
                controller.BallEvent -= HandleBallEvent;
                controller.ReplayBallEvent -= HandleBallEvent;
                controller.ShotStarted -= HandleShotStarted;
            }
        }

        /// <summary>
        /// Particle systems are child objects and go with this object; the runtime materials and
        /// textures are destroyed here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Material made in _made)
            {
                if (made != null)
                {
                    Destroy(made);
                }
            }

            _made.Clear();
            foreach (Texture2D picture in _pictures)
            {
                if (picture != null)
                {
                    Destroy(picture);
                }
            }

            _pictures.Clear();
        }

        /// <summary>
        /// Putts throw nothing, and neither does a shot with no play area. The strike point is the
        /// result's first trajectory point, or the setup's start position when there are no points.
        /// </summary>
        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            if (shot == null || shot.Kind == ShotKind.Putt || controller.PlayArea == null)
            {
                return;
            }

            ShotSetup setup = controller.PlayArea.GetShotSetup();
            Vec3 striking = result != null && result.Points.Count > 0
                ? result.Points[0].Position
                : setup.StartPosition;
            // The surface under the strike point decides between sand and turf.
            SurfaceType lie = controller.PlayArea.Ground.Sample(striking.X, striking.Z).Surface;
            var at = VectorConversions.ToUnity(striking);
            Vector3 forward = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            // Ball speed is the power that scales every count and speed below.
            var power = (float)shot.Ball.SpeedMps;
            bool grass = lie == SurfaceType.Fairway || lie == SurfaceType.Tee
                                                    || lie == SurfaceType.Fairway;
            // Sky light and wind are refreshed before emitting, so new particles drift with the
            // current wind.
            Blow();

            if (lie == SurfaceType.Bunker)
            {
                // InverseLerp clamps to 0..1. Example: power 25.5 gives play 0.5, which means 6
                // shadows at 2.6, 16 dust puffs, 67 sheet particles and 120 stones. With Many 3 on
                // the textured spray, that becomes 360 stones.
                float play = Mathf.InverseLerp(6f, 45f, power);
                Along(_sandShade, at, forward,
                    Mathf.RoundToInt(Mathf.Lerp(4f, 8f, play)), Mathf.Lerp(1.6f, 3.6f, play));
                // The swirl rises and hangs as a cloud that grows and slowly blows
                // downrange, the shadow under it, before the airborne sand arrives.
                Fan(_dust, at + Vector3.up * 0.2f, forward,
                    Mathf.RoundToInt(Mathf.Lerp(10f, 22f, play)), Mathf.Lerp(1f, 2.2f, play), 35f, 70f);
                // The thick sheet of sand just over the ground, before the airborne stones.
                Fan(_sandSheet, at + Vector3.up * 0.08f, forward,
                    Mathf.RoundToInt(Mathf.Lerp(44f, 90f, play)), Mathf.Lerp(4.5f, 9.5f, play), 42f, 55f);
                Fan(_sand, at, forward,
                    Mathf.RoundToInt(Mathf.Lerp(70f, 170f, play)), Mathf.Lerp(4.5f, 10f, play), 42f, 60f);
                return;
            }

            // On grass, a heel strike throws a fixed divot from slightly behind the ball, whatever
            // the speed.
            if (grass && controller.CurrentStrike != null
                      && controller.CurrentStrike.Kind == StrikeKind.Heel)
            {
                // A shank digs the toe into the turf and throws the divot downrange.
                Fan(_earth, at - forward * 0.12f + Vector3.up * 0.2f, forward, 8, 1.6f, 35f, 70f);
                Fan(_turf, at - forward * 0.12f, forward, 70, 5.5f, 42f, 50f);
            }
            else if (controller.CurrentStrike == null || controller.CurrentStrike.Kind != StrikeKind.Thin)
            {
                // A contact that takes turf leaves a divot; a thin strike takes none.
                if (grass && shot.Ball.LaunchAngleDeg > 9.0 && power > 22f)
                {
                    // A divot needs a launch angle above 9 degrees and power above 22. Example:
                    // power 41 gives play 0.5, so 20 pieces at speed 3.25.
                    float play = Mathf.InverseLerp(22f, 60f, power);
                    Fan(_turf, at, forward,
                        Mathf.RoundToInt(Mathf.Lerp(10f, 30f, play)), Mathf.Lerp(2f, 4.5f, play), 30f, 35f);
                }
            }
        }

        /// <summary>
        /// Handles live and replayed events alike. Speed is the event's speed, and unhandled event
        /// types only refresh the lighting and wind.
        /// </summary>
        private void HandleBallEvent(TrajectoryEvent ballEvent)
        {
            var at = VectorConversions.ToUnity(ballEvent.Position);
            var speed = (float)ballEvent.Speed;
            Blow();

            switch (ballEvent.Type)
            {
                case TrajectoryEventType.Bounce:
                    // Bunker bounces at 1.5 or below fall through to the else branch, where the
                    // speed test above 9 also fails, so they throw nothing.
                    if (ballEvent.Surface == SurfaceType.Bunker && speed > 1.5f)
                    {
                        // A landing in sand leaves a shadow, a cloud on harder hits,
                        // a low sheet of sand and the airborne stones.
                        float play = Mathf.InverseLerp(2f, 30f, speed);
                        Along(_sandShade, at, Vector3.forward,
                            Mathf.RoundToInt(Mathf.Lerp(1f, 3f, play)), 0.2f);
                        // Dust is added only above 8; its count rises from 3 at speed 8 to 9 at
                        // speed 30.
                        if (speed > 8f)
                        {
                            Burst(_dust, at + Vector3.up * 0.2f,
                                Mathf.RoundToInt(Mathf.Lerp(3f, 9f, Mathf.InverseLerp(8f, 30f, speed))),
                                0.7f, 70f);
                        }
                        Burst(_sandSheet, at + Vector3.up * 0.06f,
                            Mathf.RoundToInt(Mathf.Lerp(3f, 16f, play)), Mathf.Lerp(1f, 4.2f, play), 42f);
                        Burst(_sand, at,
                            Mathf.RoundToInt(Mathf.Lerp(14f, 70f, play)), Mathf.Lerp(1.2f, 5.5f, play), 38f);
                    }
                    else if (ballEvent.Surface != SurfaceType.Rough
                             && ballEvent.Surface != SurfaceType.Green
                             && speed > 9f)
                    {
                        float play = Mathf.InverseLerp(9f, 35f, speed);
                        Burst(_turf, at,
                            Mathf.RoundToInt(Mathf.Lerp(6f, 26f, play)), Mathf.Lerp(0.8f, 2.6f, play), 50f);
                    }
                    break;

                case TrajectoryEventType.Splash:
                    {
                        // Example: speed 18.5 gives play 0.5, so 14 mist puffs, 3 splashes 2.5
                        // tall, 120 column drops and 98 crown drops.
                        float play = Mathf.InverseLerp(2f, 35f, speed);
                        // The head of mist hangs above the plume.
                        Burst(_mist, at + Vector3.up * 0.2f,
                            Mathf.RoundToInt(Mathf.Lerp(8f, 20f, play)), Mathf.Lerp(0.6f, 1.9f, play), 55f);
                        // A few splashes that rise on their feet under the plume.
                        Stand(_splash, at, 3, Mathf.Lerp(1.4f, 3.6f, play));
                        // The tall column of thin drops themselves, straight up, then a second
                        // column of the same kind of water, just a little after.
                        Burst(_water, at,
                            Mathf.RoundToInt(Mathf.Lerp(70f, 170f, play)), Mathf.Lerp(4f, 10.5f, play), 12f);
                        // A ring of the drops kicked off the surface by the impact, splaying outward.
                        Crown(_water, at, Mathf.RoundToInt(Mathf.Lerp(55f, 140f, play)), Mathf.Lerp(2.5f, 6.6f, play));
                        // The second column comes 0.22 seconds later from a coroutine on this
                        // component.
                        StartCoroutine(SecondColumn(at, play));
                        break;
                    }

                case TrajectoryEventType.WaterSkip:
                    {
                        // Drops fan along the current result's aim heading, or along world +Z when
                        // there is no result.
                        var downrange = Vector3.forward;
                        if (controller.CurrentResult != null)
                        {
                            downrange = VectorConversions.ToUnity(
                                LaunchVectors.HeadingToDirection(controller.CurrentResult.AimHeadingRad));
                        }

                        float play = Mathf.InverseLerp(10f, 50f, speed);
                        Burst(_mist, at + Vector3.up * 0.1f, 5, 0.6f, 60f);
                        Stand(_splash, at, 1, Mathf.Lerp(0.6f, 1.2f, play));
                        Fan(_water, at, downrange,
                            Mathf.RoundToInt(Mathf.Lerp(30f, 80f, play)), Mathf.Lerp(3f, 7f, play), 22f, 50f);
                        break;
                    }

                case TrajectoryEventType.Knock:
                    // A cone half-angle of 180 makes Burst pick directions over the whole sphere.
                    Burst(_leaves, at, 14, 1.4f, 180f);
                    break;
            }
        }

        /// <summary> Lights the particles with the ambient sky and carries the drifting
        /// kinds downwind. </summary>
        private void Blow()
        {
            // Samples the ambient probe straight up; the colour times 1.5 becomes each material's
            // _Sky.
            RenderSettings.ambientProbe.Evaluate(s_up, s_light);
            foreach (Material made in _made)
            {
                if (made != null)
                {
                    made.SetColor(s_sky, s_light[0] * SkyAllRound);
                }
            }

            // The wind the ball flies in, carried on the puffs and leaves themselves in
            // world terms.
            Vector3 wind = controller != null && controller.App != null
                ? VectorConversions.ToUnity(controller.App.Wind) : Vector3.zero;
            // Only horizontal wind is applied; the vertical velocity is set to zero.
            wind.y = 0f;
            foreach (Kind kind in _kinds)
            {
                // Kinds with no drift are left untouched; all fallback looks have a Drift of 0.
                if (kind.Drift <= 0f) continue;
                ParticleSystem.VelocityOverLifetimeModule velocity = kind.System.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                // Velocity is the wind times Drift. Example: wind 5 along x with Drift 0.4 adds 2
                // along x in world space.
                velocity.x = wind.x * kind.Drift;
                velocity.y = 0f;
                velocity.z = wind.z * kind.Drift;
            }
        }

        /// <summary>
        /// Picks a random point between the two colours and a shade of 1 plus or minus Vary.
        /// Example: Vary 0.15 gives shades from 0.85 to 1.15.
        /// </summary>
        private static Color32 Tint(Kind kind)
        {
            return Tint(kind.Made, kind.Other, UnityEngine.Random.value,
                        1f + kind.Vary * UnityEngine.Random.Range(-1f, 1f));
        }

        /// <summary>
        /// Keeps RGB and replaces alpha.
        /// </summary>
        private static Color Faded(Color color, float alpha) =>
            new Color(color.r, color.g, color.b, alpha);

        /// <summary>
        /// Sprays particles ahead of forward. Yaw is within half the spread each side, and pitch is
        /// the given angle plus a random -18 to +22 degrees, upward. Speed is 35% to 100% of the
        /// given value. Example: pitch 42, spread 60 gives yaw within ±30 and pitch 24 to 64
        /// degrees.
        /// </summary>
        private static void Fan(Kind kind, Vector3 position, Vector3 forward, int count,
                                float speed, float pitchDeg, float spreadDeg)
        {
            if (kind == null || count <= 0) return;
            // The right axis lies in the ground plane, so the negative rotation about it tilts
            // forward upward.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            var sprayed = default(ParticleSystem.EmitParams);
            // Many scales the count after the count check, so a small count can round up or down.
            count = Mathf.RoundToInt(count * kind.Many);
            for (var i = 0; i < count; i++)
            {
                Quaternion roll = Quaternion.AngleAxis(
                    (UnityEngine.Random.Range(-spreadDeg, spreadDeg)) * 0.5f, Vector3.up)
                                * Quaternion.AngleAxis(-(pitchDeg + UnityEngine.Random.Range(-18f, 22f)), right);
                sprayed.position = position + UnityEngine.Random.insideUnitSphere * 0.1f + Vector3.up * 0.03f;
                sprayed.velocity = roll * forward * (speed * UnityEngine.Random.Range(0.35f, 1f));
                sprayed.startColor = Tint(kind);
                kind.System.Emit(sprayed, 1);
            }
        }

        /// <summary>
        /// Slides particles along the ground, yawed within ±22 degrees, starting 0.1 to 0.5 ahead,
        /// with horizontal velocity only. Many does not scale the count here.
        /// </summary>
        private static void Along(Kind kind, Vector3 position, Vector3 forward, int count, float speed)
        {
            if (kind == null || count <= 0) return;
            var speckle = default(ParticleSystem.EmitParams);
            for (var i = 0; i < count; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(UnityEngine.Random.Range(-22f, 22f), Vector3.up) * forward;
                speckle.position = position + direction * UnityEngine.Random.Range(0.1f, 0.5f)
                                            + Vector3.up * 0.05f;
                speckle.velocity = direction * (speed * UnityEngine.Random.Range(0.4f, 1f));
                speckle.startColor = Tint(kind);
                kind.System.Emit(speckle, 1);
            }
        }

        /// <summary> Drops kicked off the surface in a ring, each tilted up between 35 and 62
        /// degrees and spread radially all the way around. </summary>
        private static void Crown(Kind kind, Vector3 position, int count, float speed)
        {
            // A null kind or a non-positive count emits nothing; the count is then scaled by Many.
            if (kind == null || count <= 0) return;
            var kicked = default(ParticleSystem.EmitParams);
            count = Mathf.RoundToInt(count * kind.Many);
            for (var i = 0; i < count; i++)
            {
                float around = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float tilt = UnityEngine.Random.Range(35f, 62f) * Mathf.Deg2Rad;
                var radial = new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around));
                // Drops start 0.05 to 0.18 out from the centre; the velocity combines the radial
                // and upward parts by the tilt angle.
                kicked.position = position + radial * UnityEngine.Random.Range(0.05f, 0.18f)
                                           + Vector3.up * 0.03f;
                kicked.velocity = (radial * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt))
                                * (speed * UnityEngine.Random.Range(0.55f, 1f));
                kicked.startColor = Tint(kind);
                kind.System.Emit(kicked, 1);
            }
        }

        /// <summary>
        /// Power is the already clamped play value from the splash, reused for the smaller late
        /// column and one extra splash.
        /// </summary>
        private IEnumerator SecondColumn(Vector3 position, float power)
        {
            yield return new WaitForSeconds(0.22f);
            Burst(_water, position, Mathf.RoundToInt(Mathf.Lerp(14f, 40f, power)),
                  Mathf.Lerp(2f, 4.5f, power), 8f);
            Stand(_splash, position, 1, Mathf.Lerp(0.6f, 1.4f, power));
        }

        /// <summary>
        /// Sprays particles upward in a cone: a random tilt from vertical up to the half-angle,
        /// then a random turn about vertical. At 170 degrees or more it uses any direction on the
        /// sphere. Speed is 45% to 100% of the given value.
        /// </summary>
        private static void Burst(Kind kind, Vector3 position, int count, float speed, float coneHalfAngleDeg)
        {
            if (kind == null || count <= 0) return;
            var exploded = default(ParticleSystem.EmitParams);
            // The count is scaled by the kind's own multiplier.
            count = Mathf.RoundToInt(count * kind.Many);
            for (var i = 0; i < count; i++)
            {
                Vector3 direction = coneHalfAngleDeg >= 170f
                                        ? UnityEngine.Random.onUnitSphere
                                        : Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up)
                                          * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, coneHalfAngleDeg), Vector3.right) * Vector3.up;
                exploded.position = position + UnityEngine.Random.insideUnitSphere * 0.08f + Vector3.up * 0.03f;
                exploded.velocity = direction * (speed * UnityEngine.Random.Range(0.45f, 1f));
                exploded.startColor = Tint(kind);
                kind.System.Emit(exploded, 1);
            }
        }

        /// <summary> Splashes that stand still on their feet and grow upward, sized by the
        /// given height. </summary>
        private static void Stand(Kind kind, Vector3 position, int count, float height)
        {
            if (kind == null) return;
            var kicked = default(ParticleSystem.EmitParams);
            for (var i = 0; i < count; i++)
            {
                kicked.position = position + Vector3.up * 0.02f;
                kicked.velocity = Vector3.zero;
                kicked.startSize = height * UnityEngine.Random.Range(0.8f, 1.1f);
                kicked.startColor = Tint(kind);
                kind.System.Emit(kicked, 1);
            }
        }

        /// <summary>
        /// Returns null when the base material or the texture is missing; callers then use a
        /// fallback look or no kind.
        /// </summary>
        private Material Picture(string pictureName, float soft = 0f,
                                 float fadeSides = 0f, float fadeBottom = 0f, float fadeTop = 0f)
        {
            if (particleMaterial == null)
            {
                return null;
            }

            var picture = Resources.Load<Texture2D>(Pictures + pictureName);
            if (picture == null)
            {
                return null;
            }

            // Clamping is set on the loaded texture itself, before any feathered copy is made from
            // it.
            picture.wrapMode = TextureWrapMode.Clamp;
            // A picture whose edge it fades becomes a new texture with the alpha worked in.
            if (fadeSides > 0f || fadeBottom > 0f || fadeTop > 0f)
            {
                // The feathered copy replaces the loaded texture and is recorded for destruction;
                // the loaded one is not.
                picture = Feathered(picture, fadeSides, fadeBottom, fadeTop);
                _pictures.Add(picture);
            }
            var made = new Material(particleMaterial) { name = "Impact " + pictureName };
            made.SetTexture(s_baseMap, picture);
            // _Soft is written only when the shader declares it.
            if (made.HasProperty(s_soft))
            {
                made.SetFloat(s_soft, soft);
            }
            _made.Add(made);
            return made;
        }

        /// <summary>The picture with its alpha fallen off at the edges: by the given fraction
        /// of the width in from the left and right edges, by the given fraction of the height
        /// up from the bottom, and by the given fraction of the height down from the top.
        /// RGB untouched.</summary>
        public static Texture2D Feathered(Texture2D picture, float sides, float bottom, float top)
        {
            var readable = RenderTexture.GetTemporary(picture.width, picture.height, 0,
                                                      RenderTextureFormat.ARGB32,
                                                      RenderTextureReadWrite.sRGB);
            Graphics.Blit(picture, readable);
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = readable;
            var pixels = new Texture2D(picture.width, picture.height, TextureFormat.RGBA32, true)
            {
                name = picture.name + " (feathered)"
            };
            pixels.wrapMode = TextureWrapMode.Clamp;
            pixels.ReadPixels(new Rect(0, 0, picture.width, picture.height), 0, 0, false);
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(readable);
            var colors = pixels.GetPixels32();
            for (var row = 0; row < pixels.height; row++)
            {
                float v = (row + 0.5f) / pixels.height;
                float vertical = Edge(v, bottom) * Edge(1f - v, top);
                for (var column = 0; column < pixels.width; column++)
                {
                    float u = (column + 0.5f) / pixels.width;
                    float fade = vertical * Edge(u, sides) * Edge(1f - u, sides);
                    int at = row * pixels.width + column;
                    colors[at].a = (byte)Mathf.RoundToInt(colors[at].a * fade);
                }
            }
            pixels.SetPixels32(colors);
            // Apply regenerates mipmaps and makes the texture no longer readable.
            pixels.Apply(true, true);
            return pixels;
        }

        /// <summary>
        /// A fade of zero or less leaves the edge untouched. Otherwise alpha rises smoothly from 0
        /// at the edge to 1 at the fade distance.
        /// </summary>
        private static float Edge(float from, float fade) =>
            fade <= 0f ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(from / fade));

        /// <summary>
        /// Builds a child particle system with its own emission and shape turned off, so particles
        /// appear only through explicit Emit calls. It is configured from the Look, started, and
        /// recorded for Blow.
        /// </summary>
        private Kind Create(string systemName, Color made, Color other, float vary,
                            float minSize, float maxSize, float minLife, float maxLife,
                            float gravity, Look look)
        {
            var holder = new GameObject(systemName);
            holder.transform.SetParent(transform, false);
            var particles = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared before its modules are set, then restarted by Play at the end.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            main.loop = true;
            // World space, so emitted particles stay where they were thrown.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = made;
            main.gravityModifier = gravity;
            // The cap limits how many live particles the kind keeps; Many and the counts in the
            // handlers are sized against it.
            main.maxParticles = look.Most;
            main.startSpeed = 0f;
            // Standing, lying and stretched renders keep their fixed orientation; other textured
            // sheets get a random starting angle.
            if (look.Picture != null && !look.Stands && !look.Lies && look.Stretch <= 0f)
            {
                // Some sheets carry pictures that aren't round, spun any old way.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            }
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = false;
            ParticleSystem.ColorOverLifetimeModule colored = particles.colorOverLifetime;
            colored.enabled = true;
            var fading = new Gradient();
            // Dense darkens the colour at birth, brightening to the full colour later.
            Color blackest = Color.Lerp(Color.white, Color.black, look.Dense);
            // Fading in rises to full alpha at 10% of life, holds 0.8 at 45%, and reaches zero at
            // the end; otherwise alpha holds until 55% of life.
            fading.SetKeys(
                new[] { new GradientColorKey(blackest, 0f), new GradientColorKey(Color.white, 0.6f),
                        new GradientColorKey(Color.white, 1f) },
                look.FadesIn
                    ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                              new GradientAlphaKey(0.8f, 0.45f), new GradientAlphaKey(0f, 1f) }
                    : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.55f),
                              new GradientAlphaKey(0f, 1f) });
            colored.color = fading;
            // Tiles is the side of a square grid: 2 gives 4 frames, 5 gives 25.
            if (look.Tiles > 1)
            {
                ParticleSystem.TextureSheetAnimationModule flip = particles.textureSheetAnimation;
                flip.enabled = true;
                flip.mode = ParticleSystemAnimationMode.Grid;
                flip.numTilesX = look.Tiles;
                flip.numTilesY = look.Tiles;
                flip.animation = ParticleSystemAnimationType.WholeSheet;
                flip.cycleCount = 1;
                if (look.Played)
                {
                    // Poofs in order: the bursting picture first, then the later frames
                    // as it dissipates.
                    flip.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                        AnimationCurve.Linear(0f, 0f, 1f, 0.8f));
                    flip.startFrame = 0f;
                }
                else
                {
                    // A random frame is held for the whole life instead of being
                    // played through like an animation.
                    flip.frameOverTime = 0f;
                    flip.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
                }
            }
            // Rotation speed is random between minus and plus Spin.
            if (look.Spin > 0f)
            {
                ParticleSystem.RotationOverLifetimeModule spinning = particles.rotationOverLifetime;
                spinning.enabled = true;
                spinning.z = new ParticleSystem.MinMaxCurve(-look.Spin, look.Spin);
            }
            if (look.Stands)
            {
                // A standing splash shoots up quickly and settles back, while it
                // widens gradually on the horizontal axis only.
                ParticleSystem.SizeOverLifetimeModule passing = particles.sizeOverLifetime;
                passing.enabled = true;
                passing.separateAxes = true;
                // Width starts at 45% and ends at 110%, while height jumps to full size by 30% of
                // life and falls back to 60%.
                passing.x = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.45f), new Keyframe(0.4f, 0.85f), new Keyframe(1f, 1.1f)));
                passing.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.15f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.6f)));
                passing.z = 1f;
            }
            else if (look.Grow > 1f)
            {
                ParticleSystem.SizeOverLifetimeModule growing = particles.sizeOverLifetime;
                growing.enabled = true;
                growing.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f / look.Grow), new Keyframe(0.35f, 0.7f),
                    new Keyframe(1f, 1f)));
                main.startSize = new ParticleSystem.MinMaxCurve(minSize * look.Grow, maxSize * look.Grow);
            }
            if (look.Drag > 0f)
            {
                // Drag slows the particles over their life without a hard speed limit.
                ParticleSystem.LimitVelocityOverLifetimeModule braking = particles.limitVelocityOverLifetime;
                braking.enabled = true;
                // A limit of 1000 with no dampening leaves only the drag to slow the particles.
                braking.limit = 1000f;
                braking.dampen = 0f;
                braking.drag = look.Drag;
                braking.multiplyDragByParticleSize = false;
                braking.multiplyDragByParticleVelocity = false;
            }
            ParticleSystemRenderer billboard = holder.GetComponent<ParticleSystemRenderer>();
            billboard.sharedMaterial = look.Picture != null ? look.Picture : _dot;
            billboard.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            billboard.receiveShadows = false;
            // A positive front sorts the kind in front of the others, a negative one behind.
            billboard.sortingFudge = -look.Front;
            if (look.Lies)
            {
                // Rotated flat to the ground rather than to the camera.
                billboard.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            }
            else if (look.Stretch > 0f)
            {
                billboard.renderMode = ParticleSystemRenderMode.Stretch;
                billboard.velocityScale = look.Stretch;
                billboard.lengthScale = 1f;
            }
            // Pivot and flip apply only to standing splashes, which keep the default render mode.
            if (look.Stands)
            {
                // Grows up from its foot rather than out of its own middle.
                billboard.pivot = new Vector3(0f, 0.5f, 0f);
                // Half of the splashes are mirrored horizontally.
                billboard.flip = new Vector3(0.5f, 0f, 0f);
            }
            particles.Play();
            // Kind.Grow is at least 1 even when the Look's is lower; Many defaults to 1 and is
            // raised after creation for the textured sand spray.
            var kind = new Kind { System = particles, Made = made, Other = other, Vary = vary, Grow = Mathf.Max(1f, look.Grow), Drift = look.Drift };
            _kinds.Add(kind);
            return kind;
        }
    }
}
