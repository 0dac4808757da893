using System;
using System.Threading.Tasks;

using UnityEngine;

using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    // Marks that shots leave on the ground: pitch marks, divots, sand splashes, footprints in bunkers,
    // ripples on water and a landing ring for the first bounce. They fade out after a while.
    //
    // Drawing: unlit; the pool of quads is fixed and reused so nothing allocates per shot, and a material
    // property block changes only the colour, so fading a mark creates no materials.
    //
    // The `groundDetail` setting chooses the picture. The simple style draws soft spots and rings on the
    // pooled quads. The detailed style draws marks painted by GroundMarkAtlas on one dynamic mesh that
    // follows the ground, lifted a few millimetres above it. If the atlas cannot be painted, the simple
    // style is used.
    public sealed class GroundMarks : MonoBehaviour
    {
        [SerializeField]
        private ShotController controller;

        [Tooltip("A transparent, unlit material with a soft round spot as its texture (the ball shadow's). Copied, never changed.")]
        [SerializeField]
        private Material template;

        [SerializeField]
        private int poolSize = 28;

        private Mark[] _marks;
        private int _next;

        /// <summary>
        /// The generator has a fixed seed, so every session draws the same sequence. Divot and
        /// WalkIn both draw from it, so adding or reordering a draw changes every later mark.
        /// </summary>
        private readonly System.Random _random = new System.Random(20_260_929);

        private Material _dotMaterial;
        private Material _ringMaterial;
        private Material _rippleMaterial;
        private Material _foamMaterial;
        private Texture2D _ring;
        private Texture2D _ripple;
        private MaterialPropertyBlock _block;
        private Mesh _quad;

        private bool _pitched;

        // Carries shorter than this get no landing ring; the ring grows to its full size at 60 m
        private const float LeastRingedCarry = 15f;

        private const string DetailShader = "LannoRex/GroundMark";

        public const int RippleRings = 5;

        // The detailed marks share one mesh with a fixed number of slots, reused round-robin, so a new
        // mark never allocates.
        private const int DetailSlots = 0x48;

        // Lifted this far above the surface the mark was put down on.
        private const float DetailLift = 0.004f;

        // How long a detailed mark stays, in seconds, and how much of that time it spends fading.
        private const float GrassLife = 0.5f * 60.0f * 60.0f;
        private const float SandLife = 60.0f * 60.0f;
        private const float FadeShare = 0.20f;

        private Detail[] _details;
        private int _nextDetail;
        private Mesh _detailMesh;
        private MeshRenderer _detailRenderer;
        private Material _detailMaterial;
        private Texture2D _detailColors;
        private Texture2D _detailRelief;
        private Task<GroundMarkAtlas.Painting> _painting;
        private bool _pictures;
        private bool _geometryDirty;
        private bool _colorsDirty;

        private Vector3[] _positions;
        private Vector3[] _normals;
        private Vector4[] _tangents;
        private Color[] _colors;
        private Vector2[] _uvs;
        private Vector4[] _relief;

        private Vec3 _lastDown;

        private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int s_baseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int s_reliefMap = Shader.PropertyToID("_ReliefMap");

        private static readonly Color s_landingColor = new Color(0.94f, 0.78f, 0.47f, 0.7f);

        private void Awake()
        {
            // The detailed mesh is built before the template is checked, so the detailed style
            // works even without a template.
            BuildDetail();

            if (template == null)
            {
                return;
            }

            _block = new MaterialPropertyBlock();

            _dotMaterial = new Material(template) { name = "GroundMarkDot" };
            _ring = MakeRing(128, 0.11f);
            _ringMaterial = new Material(template) { name = "GroundMarkRing" };
            _ringMaterial.SetTexture(s_baseMap, _ring);
            _ripple = MakeRing(256, 0.035f);
            _rippleMaterial = new Material(_ringMaterial) { name = "GroundMarkRipple", renderQueue = 3050 };
            _rippleMaterial.SetTexture(s_baseMap, _ripple);
            _foamMaterial = new Material(_dotMaterial) { name = "GroundMarkFoam", renderQueue = 3050 };

            _quad = MakeQuad();

            // The pool never has fewer than 4 quads, because a water entry alone uses 6, which
            // then recycle among themselves.
            int size = Mathf.Max(4, poolSize);
            _marks = new Mark[size];

            for (int i = 0; i < size; i++)
            {
                var holder = new GameObject("Mark");
                holder.transform.SetParent(transform, false);
                holder.AddComponent<MeshFilter>().sharedMesh = _quad;
                var markRenderer = holder.AddComponent<MeshRenderer>();
                markRenderer.sharedMaterial = _dotMaterial;
                markRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                markRenderer.receiveShadows = false;
                markRenderer.enabled = false;

                _marks[i] = new Mark { Transform = holder.transform, Renderer = markRenderer, Life = 0f };
            }
        }

        private void OnDestroy()
        {
            if (_dotMaterial != null)
            {
                Destroy(_dotMaterial);
            }

            if (_ringMaterial != null)
            {
                Destroy(_ringMaterial);
            }

            if (_rippleMaterial != null)
            {
                Destroy(_rippleMaterial);
            }

            if (_foamMaterial != null)
            {
                Destroy(_foamMaterial);
            }

            if (_ring != null)
            {
                Destroy(_ring);
            }

            if (_ripple != null)
            {
                Destroy(_ripple);
            }

            if (_quad != null)
            {
                Destroy(_quad);
            }

            if (_detailMaterial != null)
            {
                Destroy(_detailMaterial);
            }

            if (_detailMesh != null)
            {
                Destroy(_detailMesh);
            }

            if (_detailColors != null)
            {
                Destroy(_detailColors);
            }

            if (_detailRelief != null)
            {
                Destroy(_detailRelief);
            }
        }

        private void OnEnable()
        {
            if (controller != null)
            {
                // Subscribing here and unsubscribing in OnDisable keeps each handler attached once
                // per enabled period.
                controller.BallEvent += HandleBallEvent;
                controller.ShotStarted += HandleShotStarted;
                controller.BallReady += HandleBallReady;
            }
        }

        private void OnDisable()
        {
            if (controller != null)
            {
                controller.BallEvent -= HandleBallEvent;
                controller.ShotStarted -= HandleShotStarted;
                controller.BallReady -= HandleBallReady;
            }
        }

        // Removes every mark from the ground
        public void Clear()
        {
            ClearDetail();

            if (_marks == null)
            {
                return;
            }

            foreach (Mark mark in _marks)
            {
                mark.Life = 0f;
                mark.Renderer.enabled = false;
            }
        }

        // ---- The detailed style ------------------------------------------------------------------------
        // The detailed marks are used when their mesh could be built and the `groundDetail` setting asks
        // for them (or there are no settings at all).
        private bool Detailed
        {
            get
            {
                return _details != null && (controller == null || controller.App == null
                    || controller.App.Settings == null
                    || controller.App.Settings.groundDetail == GroundDetail.Detailed);
            }
        }

        // The next ball is ready: the landing ring of the previous shot is taken away.
        private void HandleBallReady()
        {
            if (_marks == null)
            {
                return;
            }

            foreach (Mark mark in _marks)
            {
                // Only live landing rings are removed. Pitch marks, divots and ripples carry on
                // fading.
                if (mark.Landing && mark.Life > 0f)
                {
                    mark.Life = 0f;
                    mark.Renderer.enabled = false;
                }
            }
        }

        // ---- The work --------------------------------------------------------------------------------
        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            // Putts, and calls without a shot, count as already pitched, so their first ground
            // contact gets no landing ring.
            _pitched = shot == null || shot.Kind == ShotKind.Putt;

            if (shot == null || shot.Kind == ShotKind.Putt || controller.PlayArea == null)
            {
                return;
            }

            ShotSetup setup = controller.PlayArea.GetShotSetup();
            Vec3 ball = result != null && result.Points.Count > 0
                ? result.Points[0].Position : setup.StartPosition;

            // The strike point is the start of the first flight. The first landing mark is turned
            // along the line from here to where the ball comes down.
            _lastDown = ball;

            GroundSample node = controller.PlayArea.Ground.Sample(ball.X, ball.Z);
            Vector3 forward = VectorConversions.ToUnity(
                LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            float speed = (float)shot.Ball.SpeedMps;

            if (Detailed)
            {
                LeaveDetail(shot, new Vector3((float)ball.X, (float)node.Height, (float)ball.Z),
                    node.Surface, forward, speed);
                return;
            }

            if (_marks == null)
            {
                return;
            }

            if (node.Surface == SurfaceType.Bunker)
            {
                // A dark patch in the sand where the ball was struck, bigger for faster balls
                float depth = Mathf.Lerp(0.30f, 0.55f, Mathf.InverseLerp(8f, 45f, speed));
                Add(Texture.Dot, ball, node, forward, new Vector3(depth, 1f, depth * 1.5f),
                    new Color(0.42f, 0.35f, 0.22f, 0.55f), life: 120f, growth: 1f, delay: 0f,
                    forwardOffset: -0.05f);
                return;
            }

            if (IsGrass(node.Surface) && controller.CurrentStrike != null
                && controller.CurrentStrike.Kind == StrikeKind.Poor)
            {
                // The club skids across the grass, leaving a dark streak; longer for a poorer strike
                double efficiency = controller.CurrentStrike.Efficiency ?? 0.85;
                // The bounds are reversed, so a poorer strike gives a larger value. An efficiency
                // of 0.92 or better gives 0, 0.65 or worse gives 1, and 0.785 gives 0.5, which
                // makes the streak 0.34 m long.
                float spin = Mathf.InverseLerp(0.92f, 0.65f, (float)efficiency);
                float length = Mathf.Lerp(0.26f, 0.42f, spin);
                Add(Texture.Dot, ball, node, forward, new Vector3(Mathf.Lerp(0.11f, 0.15f, spin), 1f, length),
                    new Color(0.17f, 0.11f, 0.06f, 0.92f), life: 200f, growth: 1f, delay: 0f,
                    forwardOffset: length * 0.5f - 0.16f);
                return;
            }

            if (controller.CurrentStrike != null
                && (controller.CurrentStrike.Kind == StrikeKind.Thin
                    || controller.CurrentStrike.Kind == StrikeKind.Topped))
            {
                // A thin or bladed strike skims the ground without taking a divot
                return;
            }

            if (IsGrass(node.Surface))
            {
                if (shot.Ball.LaunchAngleDeg > 9.0 && speed > 22f)
                {
                    float size = Mathf.Lerp(0.10f, 0.22f, Mathf.InverseLerp(22f, 60f, speed));
                    Add(Texture.Dot, ball, node, forward, new Vector3(0.085f, 1f, size),
                        new Color(0.20f, 0.13f, 0.07f, 0.80f), life: 150f, growth: 1f, delay: 0f,
                        forwardOffset: size * 0.5f);
                }
            }
        }

        // A landing ring's diameter: none below 15 m of carry, then from 1.2 m up to 2.4 m at 60 m
        public static float LandingRingSize(double carryMeters)
        {
            if (carryMeters < LeastRingedCarry)
            {
                return 0f;
            }

            // For example, a 37.5 m carry is halfway from 15 m to 60 m, so the ring is 1.8 m
            // across. Carries past 60 m stay at 2.4 m.
            return Mathf.Lerp(1.2f, 2.4f, Mathf.InverseLerp(LeastRingedCarry, 60f, (float)carryMeters));
        }

        private static bool IsGrass(SurfaceType surface)
        {
            return surface == SurfaceType.Fairway || surface == SurfaceType.Rough
                || surface == SurfaceType.Fairway;
        }

        private void HandleBallEvent(TrajectoryEvent ballEvent)
        {
            if (controller.PlayArea == null)
            {
                return;
            }

            Vec3 position = ballEvent.Position;
            float speed = (float)ballEvent.Speed;

            switch (ballEvent.Type)
            {
                case TrajectoryEventType.Bounce:
                    GroundSample node = controller.PlayArea.Ground.Sample(position.X, position.Z);

                    // The landing ring is added before the style is chosen, so it appears in both
                    // styles whenever the quad pool exists. Water contacts leave _pitched unset,
                    // so the ring waits for the first dry landing.
                    if (!_pitched && ballEvent.Surface != SurfaceType.Water)
                    {
                        // The first landing gets a ring sized by the shot's carry
                        _pitched = true;
                        ShotResult result = controller.CurrentResult;
                        // With no result to read a carry from, the ring takes its largest size.
                        float ringSize = result != null ? LandingRingSize(result.CarryDistance) : 2.4f;
                        if (ringSize > 0f && _marks != null)
                        {
                            Add(Texture.Ring, position, node, Vector3.forward, new Vector3(ringSize, 1f, ringSize),
                                s_landingColor, life: 8f, growth: 1.2f, delay: 0f, forwardOffset: 0f,
                                landing: true);
                        }
                    }

                    if (Detailed)
                    {
                        LeaveDetail(ballEvent, node);
                        break;
                    }

                    if (_marks == null)
                    {
                        break;
                    }

                    if (ballEvent.Surface == SurfaceType.Bunker && speed > 3f)
                    {
                        float size = Mathf.Lerp(0.12f, 0.34f, Mathf.InverseLerp(3f, 30f, speed));
                        Add(Texture.Dot, position, node, Vector3.forward, new Vector3(size, 1f, size),
                            new Color(0.40f, 0.33f, 0.20f, 0.50f), life: 120f, growth: 1f, delay: 0f,
                            forwardOffset: 0f);
                    }
                    else if (ballEvent.Surface == SurfaceType.Green && speed > 7f)
                    {
                        float size = Mathf.Lerp(0.05f, 0.09f, Mathf.InverseLerp(7f, 30f, speed));
                        Add(Texture.Dot, position, node, Vector3.forward, new Vector3(size, 1f, size),
                            new Color(0.13f, 0.17f, 0.06f, 0.60f), life: 90f, growth: 1f, delay: 0f,
                            forwardOffset: 0f);
                    }
                    else if ((ballEvent.Surface == SurfaceType.Fairway || ballEvent.Surface == SurfaceType.Rough
                              || ballEvent.Surface == SurfaceType.Tee) && speed > 16f)
                    {
                        Add(Texture.Dot, position, node, Vector3.forward, new Vector3(0.10f, 1f, 0.10f),
                            new Color(0.12f, 0.15f, 0.05f, 0.40f), life: 60f, growth: 1f, delay: 0f,
                            forwardOffset: 0f);
                    }

                    break;

                case TrajectoryEventType.Obstacle:
                    // The ball was stopped before it landed, so a landing ring would be misleading
                    _pitched = true;
                    break;

                case TrajectoryEventType.WaterSkip:
                    // Ripples and a splash where the ball went in; faster balls make wider rings
                    if (_marks != null)
                    {
                        var water = new GroundSample(position.Y, Vec3.Up, SurfaceType.Water);
                        // This is 0 at 3 m/s or slower and 1 at 35 m/s or faster. At 19 m/s it is
                        // 0.5, so the splash is 0.85 m wide and ring 0 grows to 12.5 times its
                        // size.
                        float circles = Mathf.InverseLerp(3f, 35f, speed);
                        // Despite its name, this is the growth factor of the first ring. Each ring
                        // lives 3.6 s.
                        float life = Mathf.Lerp(9f, 16f, circles);
                        // Each ring starts 0.32 s after the one before it. It is 0.1 fainter and
                        // grows 2 less, so at 19 m/s the growth runs 12.5, 10.5, 8.5, 6.5 and 4.5.
                        // Any growth must stay above 1, or Update treats the ring as a dot and
                        // drops the widening.
                        for (int ring = 0; ring < RippleRings; ring++)
                        {
                            Add(Texture.Ring, position, water, Vector3.forward, new Vector3(0.4f, 1f, 0.4f),
                                new Color(0.92f, 0.97f, 1.00f, 0.70f - 0.10f * ring),
                                life: 3.6f, growth: life - 2f * ring, delay: 0.32f * ring, forwardOffset: 0f);
                        }

                        Add(Texture.Dot, position, water, Vector3.forward,
                            Vector3.one * Mathf.Lerp(0.6f, 1.1f, circles), new Color(0.95f, 0.98f, 1.00f, 0.45f),
                            life: 2.2f, growth: 2.4f, delay: 0.05f, forwardOffset: 0f);
                    }

                    break;
            }
        }

        // ---- The detailed marks: what the strike leaves on the ground ---------------------------------
        // A splash and footprints where the ball was played from sand, a divot where a fat hit took one,
        // a scuff where a full iron took turf.

        private void LeaveDetail(Shot shot, Vector3 ball, SurfaceType lie, Vector3 aim, float speed)
        {
            // Only the heading on the ground plane is kept. A straight-up or zero aim falls back
            // to world forward, so the normalize that follows never divides by zero.
            aim.y = 0f;
            if (aim.sqrMagnitude < 1e-6f)
            {
                aim = Vector3.forward;
            }

            aim.Normalize();
            StrikeAnalysis strike = controller.CurrentStrike;
            float hard = Mathf.InverseLerp(22f, 60f, speed);

            if (lie == SurfaceType.Bunker)
            {
                // A splash just ahead of the ball, bigger for faster balls, and the player's footprints
                float depth = Mathf.Lerp(0.30f, 0.46f, Mathf.InverseLerp(8f, 45f, speed));
                // The splash is centred 4 cm ahead of the ball and is 1.6 times as long as it is
                // wide.
                AddDetail(GroundMarkAtlas.Cell.SandSplash, ball + aim * 0.04f, aim, depth, depth * 1.6f,
                    0.035f, relief: 1f, alpha: 1f, mirror: false, life: SandLife);
                Footprints(ball, aim);
                return;
            }

            if (IsGrass(lie) && strike != null && strike.Kind == StrikeKind.Poor)
            {
                // The club drags through the grass ahead of the ball; the poorer the strike, the longer
                // and wider the cut.
                double efficiency = strike.Efficiency ?? 0.85;
                float poor = Mathf.InverseLerp(0.92f, 0.65f, (float)efficiency);
                float length = Mathf.Lerp(0.26f, 0.42f, poor);
                float width = Mathf.Lerp(0.10f, 0.13f, poor);
                // The cut's back end sits 0.16 m behind the ball, as in the simple style. A harder
                // hit throws the chunk from 0.8 m up to 2 m.
                Divot(ball + aim * (length * 0.5f - 0.16f), aim, width, length, 0.026f,
                    thrown: Mathf.Lerp(0.8f, 2f, hard));
                return;
            }

            if (strike != null && (strike.Kind == StrikeKind.Thin || strike.Kind == StrikeKind.Topped))
            {
                // A thin or bladed strike takes no turf
                return;
            }

            if (IsGrass(lie))
            {
                // A high, fast shot off grass takes a divot, larger with the ball speed
                if (shot.Ball.LaunchAngleDeg > 9.0 && speed > 22f)
                {
                    float scuff = Mathf.Lerp(0.12f, 0.22f, hard);
                    float depth = Mathf.Lerp(0.07f, 0.085f, hard);
                    // The divot starts 1 cm behind the ball and runs forward by its length. A
                    // harder hit throws the chunk 1.5 m to 4.5 m.
                    Divot(ball + aim * (scuff * 0.5f - 0.01f), aim, depth, scuff, 0.02f,
                        thrown: Mathf.Lerp(1.5f, 4.5f, hard));
                    return;
                }
            }

            // A full iron off a tee leaves a small divot, except on the driving range
            if (lie == SurfaceType.Tee && speed > 22f && IronOffATee(shot)
                && !(controller.PlayArea is DrivingRange))
            {
                float length = Mathf.Lerp(0.07f, 0.12f, hard);
                AddDetail(GroundMarkAtlas.Cell.Divot, ball + aim * (length * 0.5f + 0.01f), aim,
                    0.08064516f, length / 0.8f, 0.01f, relief: 1f, alpha: 1f, mirror: false, life: GrassLife);
            }
        }

        // Whether the club in hand is an iron or hybrid; without a club, a launch steeper than 14 degrees.
        private bool IronOffATee(Shot shot)
        {
            Club clubInHand = controller.ClubInHand;
            return clubInHand != null
                ? clubInHand.Category == ClubCategory.Iron || clubInHand.Category == ClubCategory.Hybrid
                : shot.Ball.LaunchAngleDeg > 14.0;
        }

        // A divot where the club came down, and the chunk of turf it threw ahead, if that landed on grass
        // or a tee. Where the chunk lands and how it is turned come from a fixed-seed random generator.
        private void Divot(Vector3 middle, Vector3 aim, float width, float length, float depth,
            float thrown)
        {
            // One draw picks the divot picture. It must stay the first draw, because the chunk's
            // placement reads the draws that follow it.
            GroundMarkAtlas.Cell cell = _random.Next(2) == 0
                ? GroundMarkAtlas.Cell.TornDivot : GroundMarkAtlas.Cell.TurfPiece;
            AddDetail(cell, middle, aim, width / 0.62f, length / 0.8f, depth,
                relief: 1f, alpha: 1f, mirror: false, life: GrassLife);

            // This vector is the right-hand perpendicular of the aim in the ground plane.
            Vector3 across = new Vector3(aim.z, 0f, -aim.x);
            // The chunk lands 0.8 to 1.2 times `thrown` ahead of the divot, and up to 0.4 m to
            // either side.
            float off = thrown * (0.8f + 0.4f * (float)_random.NextDouble());
            Vector3 drop = middle + aim * off + across * (((float)_random.NextDouble() - 0.5f) * 0.8f);
            SurfaceType beside = controller.PlayArea.Ground.Sample(drop.x, drop.z).Surface;

            // A chunk over sand, water, the green or other surfaces is dropped. Its remaining
            // draws are then skipped, so later marks take different random values.
            if (!IsGrass(beside) && beside != SurfaceType.Tee)
            {
                return;
            }

            float turn = (float)_random.NextDouble() * Mathf.PI * 2f;
            var toes = new Vector3(Mathf.Sin(turn), 0f, Mathf.Cos(turn));
            bool displaced = _random.NextDouble() < 0.35;
            float size = 0.85f + 0.15f * (float)_random.NextDouble();

            AddDetail(displaced ? GroundMarkAtlas.Cell.SandSplash : GroundMarkAtlas.Cell.Divot,
                drop, toes, width * size / 0.64f, length * size / 0.8f,
                0.014f, relief: 1f, alpha: 1f, mirror: _random.Next(2) == 0, life: GrassLife);
        }

        // The player's stance beside the ball, on the side that matches their handedness, and then the
        // steps they took into the bunker.
        private void Footprints(Vector3 ball, Vector3 aim)
        {
            PlayerProfile player = controller.App != null ? controller.App.ActivePlayer : null;
            bool leftHanded = player != null && player.handedness == Handedness.Left;

            var across = new Vector3(aim.z, 0f, -aim.x);
            float side = leftHanded ? 1f : -1f;
            // The stance centre is 0.62 m to the player's side of the ball and 4 cm behind it.
            Vector3 centre = ball + across * (side * 0.62f) - aim * 0.04f;

            // The front foot turns out toward the target; the back foot a little less
            Vector3 outline = -across * side;
            // The front foot turns 0.35 rad (about 20 degrees) toward the target, and the back
            // foot 0.08 rad away from it.
            var ballFoot = (outline * Mathf.Cos(0.35f) + aim * Mathf.Sin(0.35f)).normalized;
            var backFoot = (outline * Mathf.Cos(0.08f) - aim * Mathf.Sin(0.08f)).normalized;

            // The feet are 0.44 m apart along the aim. The front foot is the left one for a
            // right-hander.
            Foot(centre + aim * 0.22f, ballFoot, leftFoot: !leftHanded);
            Foot(centre - aim * 0.22f, backFoot, leftFoot: leftHanded);

            WalkIn(centre, aim);
        }

        // The steps into the bunker. From the stance, 16 directions are searched in 0.25 m steps up to
        // 14 m for the first ground that is not sand; the nearest edge wins, with directions toward the
        // target counted as further away. Nothing is drawn if the edge is closer than 1.2 m. Up to 10
        // steps lead from that edge to the stance, alternating feet, each turned a little at random.
        private void WalkIn(Vector3 stance, Vector3 aim)
        {
            IGround ground = controller.PlayArea.Ground;
            var toward = Vector3.zero;
            // This stays 0 when no direction finds an edge, and the 1.2 m check below then draws
            // no steps.
            var nearest = 0f;
            float nearestSand = float.MaxValue;

            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float clear = 0f;

                // 0.25 is exact in binary, so the loop takes exactly 56 samples and the last one
                // is at 14 m.
                for (float step = 0.25f; step <= 14f; step += 0.25f)
                {
                    Vector3 point = stance + direction * step;
                    if (ground.Sample(point.x, point.z).Surface != SurfaceType.Bunker)
                    {
                        clear = step;
                        break;
                    }
                }

                // A direction that stays in sand for the full 14 m is not a candidate.
                if (clear <= 0f)
                {
                    continue;
                }

                // Directions along the aim line are penalised, so the walk prefers to come from behind
                float score = clear * (1f + 0.6f * Mathf.Max(0f, Vector3.Dot(direction, aim)));
                if (score < nearestSand)
                {
                    nearestSand = score;
                    toward = direction;
                    nearest = clear;
                }
            }

            if (nearest < 1.2f)
            {
                return;
            }

            var away = -toward;
            var across = new Vector3(-away.z, 0f, away.x);
            // With the edge 4 m away, (4 - 0.7) / 0.36 floors to 9 steps. The first is 3.7 m out
            // and the last is 0.82 m out.
            int steps = Mathf.Min(10, Mathf.FloorToInt((nearest - 0.7f) / 0.36f));
            for (int i = 0; i < steps; i++)
            {
                float back = nearest - 0.3f - i * 0.36f;
                // Steps are kept 0.6 m or more from the stance centre, so they never overlap the
                // stance footprints.
                if (back < 0.6f)
                {
                    break;
                }

                bool leftFoot = i % 2 == 0;
                // Each step turns up to 0.1 rad at random, on top of a 0.1 rad splay that leans
                // left feet one way and right feet the other.
                float turn = ((float)_random.NextDouble() - 0.5f) * 0.20f + (leftFoot ? 0.10f : -0.10f);
                var toes = away * Mathf.Cos(turn) + across * Mathf.Sin(turn);

                // Steps alternate 9 cm to each side of the walking line. Foot still drops any step
                // that falls off the sand.
                Foot(stance + toward * back + across * (leftFoot ? 0.09f : -0.09f), toes, leftFoot);
            }
        }

        // One footprint - only where the ground under it is sand.
        private void Foot(Vector3 at, Vector3 toes, bool leftFoot)
        {
            if (controller.PlayArea.Ground.Sample(at.x, at.z).Surface != SurfaceType.Bunker)
            {
                return;
            }

            AddDetail(GroundMarkAtlas.Cell.Footprint, at, toes, 0.13f, 0.34f,
                0.012f, relief: 1f, alpha: 1f, mirror: leftFoot, life: SandLife);
        }

        // Where the ball lands: a crater in sand, and a pitch mark where it fell hard onto the green,
        // fairway, rough or tee. Each mark is turned along the ball's path since its previous landing.
        private void LeaveDetail(TrajectoryEvent ballEvent, GroundSample ground)
        {
            Vec3 position = ballEvent.Position;
            float speed = (float)ballEvent.Speed;
            var down = new Vector3((float)position.X, (float)ground.Height, (float)position.Z);
            // The heading comes from the previous landing, or from the strike point on the first
            // bounce. It is flat, and when it is zero AddDetail falls back to world forward.
            var flown = new Vector3((float)(position.X - _lastDown.X), 0f,
                (float)(position.Z - _lastDown.Z));
            // This must be updated after the heading is taken, so each bounce is measured from the
            // one before it.
            _lastDown = position;

            if (ballEvent.Surface == SurfaceType.Bunker && speed > 3f)
            {
                float splash = Mathf.Lerp(0.16f, 0.34f, Mathf.InverseLerp(3f, 30f, speed));
                AddDetail(GroundMarkAtlas.Cell.BallCrater, down, flown, splash, splash, 0.020f,
                    relief: 1f, alpha: 1f, mirror: false, life: SandLife);
            }
            else if (ballEvent.Surface == SurfaceType.Green && speed > 7f)
            {
                float close = Mathf.Lerp(0.11f, 0.15f, Mathf.InverseLerp(7f, 30f, speed));
                AddDetail(GroundMarkAtlas.Cell.PitchMark, down, flown, close, close, 0.007f,
                    relief: 1f, alpha: 1f, mirror: false, life: GrassLife);
            }
            else if ((ballEvent.Surface == SurfaceType.Fairway || ballEvent.Surface == SurfaceType.Rough
                      || ballEvent.Surface == SurfaceType.Tee) && speed > 16f)
            {
                // Pitch marks off the green are shallower and show at half strength.
                AddDetail(GroundMarkAtlas.Cell.PitchMark, down, flown, 0.12f, 0.12f, 0.005f,
                    relief: 0.6f, alpha: 0.5f, mirror: false, life: GrassLife);
            }
        }

        // ---- The detailed marks' mesh -----------------------------------------------------------------
        // Four vertices and two triangles to a mark, each in its own slot of a fixed-size mesh. Every
        // vertex carries the atlas uv, the ground normal and tangent, the mark's depth, scale and relief
        // (second uv set) and its fading colour.
        private void BuildDetail()
        {
            // The shader is loaded from Resources first, with a lookup by name as the fallback.
            // When neither finds a supported shader, _details stays null and only the simple style
            // is drawn.
            Shader shader = Resources.Load<Shader>(DetailShader);
            if (shader == null)
            {
                shader = Shader.Find(DetailShader);
            }

            if (shader == null || !shader.isSupported)
            {
                return;
            }

            int vertices = DetailSlots * 4;
            _positions = new Vector3[vertices];
            _normals = new Vector3[vertices];
            _tangents = new Vector4[vertices];
            _colors = new Color[vertices];
            _uvs = new Vector2[vertices];
            _relief = new Vector4[vertices];

            // Unused slots start with an upward normal and a right-handed tangent, so the vertex
            // data is valid before any mark is placed.
            for (int vertex = 0; vertex < vertices; vertex++)
            {
                _normals[vertex] = Vector3.up;
                _tangents[vertex] = new Vector4(1f, 0f, 0f, 1f);
            }

            // Two triangles to the mark, sharing the diagonal from corner 0 to corner 2.
            int[] triangles = new int[DetailSlots * 6];
            for (int slot = 0; slot < DetailSlots; slot++)
            {
                int vertex = slot * 4;
                triangles[slot * 6] = vertex;
                triangles[slot * 6 + 1] = vertex + 1;
                triangles[slot * 6 + 2] = vertex + 2;
                triangles[slot * 6 + 3] = vertex;
                triangles[slot * 6 + 4] = vertex + 2;
                triangles[slot * 6 + 5] = vertex + 3;
            }

            _detailMesh = new Mesh { name = "Ground Marks" };
            // The mesh is flagged dynamic because its vertex data is uploaded again whenever a
            // mark changes.
            _detailMesh.MarkDynamic();
            _detailMesh.vertices = _positions;
            _detailMesh.normals = _normals;
            _detailMesh.tangents = _tangents;
            _detailMesh.colors = _colors;
            _detailMesh.SetUVs(0, _uvs);
            _detailMesh.SetUVs(1, _relief);
            _detailMesh.triangles = triangles;

            _detailMaterial = new Material(shader) { name = "Ground Marks" };

            var holder = new GameObject("Detailed Marks");
            holder.transform.SetParent(transform, false);
            holder.AddComponent<MeshFilter>().sharedMesh = _detailMesh;
            _detailRenderer = holder.AddComponent<MeshRenderer>();
            _detailRenderer.sharedMaterial = _detailMaterial;
            _detailRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _detailRenderer.receiveShadows = false;
            _detailRenderer.enabled = false;

            _details = new Detail[DetailSlots];
            // The atlas is painted asynchronously. UpdateDetail picks up the result, and until
            // then the renderer stays disabled.
            _painting = GroundMarkAtlas.Painted;
        }

        // One mark: its atlas cell on a rectangle centred on `middle` with `along` as its axis, each
        // corner set onto the ground beneath it.
        private void AddDetail(GroundMarkAtlas.Cell cell, Vector3 middle, Vector3 along, float width,
            float length, float depth, float relief, float alpha, bool mirror, float life)
        {
            if (_details == null || controller.PlayArea == null)
            {
                return;
            }

            along.y = 0f;
            if (along.sqrMagnitude < 1e-6f)
            {
                along = Vector3.forward;
            }

            along.Normalize();
            var across = new Vector3(along.z, 0f, -along.x);

            // The tangent frame follows the slope of the ground at the mark's middle
            IGround ground = controller.PlayArea.Ground;
            GroundSample node = ground.Sample(middle.x, middle.z);
            Vector3 normal = VectorConversions.ToUnity(node.Normal);
            // Mirrored marks flip the side vector. This flips the tangent handedness below, so the
            // relief shades the same way as in the unmirrored picture.
            Vector3 side = Vector3.ProjectOnPlane(mirror ? -across : across, normal);
            Vector3 tangent = side.normalized;
            Vector3 axis = Vector3.ProjectOnPlane(along, normal).normalized;

            // The handedness of the tangent frame, flipped for mirrored marks
            float twist = Vector3.Dot(Vector3.Cross(normal, tangent), axis) >= 0f ? 1f : -1f;

            Rect cellRect = GroundMarkAtlas.UvOf(cell);
            // This is packed into the second uv set: depth, the atlas cell's uv per metre across
            // and along (with size clamped to 1 mm so it never divides by zero), and relief.
            Vector4 piece = new Vector4(depth,
                cellRect.width / Mathf.Max(0.001f, width), cellRect.height / Mathf.Max(0.001f, length),
                relief);

            int slot = _nextDetail;
            // Slots are reused round-robin, so the 73rd mark overwrites the oldest slot even if
            // that mark has not yet faded.
            _nextDetail = (_nextDetail + 1) % DetailSlots;

            for (int corner = 0; corner < 4; corner++)
            {
                // Corners 0 and 1 take one side of the across axis, corners 2 and 3 the other.
                // Corners 0 and 3 take the back of the along axis, corners 1 and 2 the front.
                float lengthways = corner < 2 ? -0.5f : 0.5f;
                float widthways = corner == 0 || corner == 3 ? -0.5f : 0.5f;

                Vector3 point = middle + across * (lengthways * width) + along * (widthways * length);
                GroundSample under = ground.Sample(point.x, point.z);

                int vertex = slot * 4 + corner;
                // Each corner takes the height under that corner rather than under the middle, so
                // the mark bends with the ground.
                _positions[vertex] = new Vector3(point.x, (float)under.Height + DetailLift, point.z);
                _normals[vertex] = VectorConversions.ToUnity(under.Normal);
                _tangents[vertex] = new Vector4(tangent.x, tangent.y, tangent.z, twist);

                // A mirrored mark reads its cell from the other side
                float across2 = mirror ? 0.5f - lengthways : lengthways + 0.5f;
                _uvs[vertex] = new Vector2(cellRect.x + across2 * cellRect.width,
                    cellRect.y + (widthways + 0.5f) * cellRect.height);

                _relief[vertex] = piece;
                _colors[vertex] = new Color(1f, 1f, 1f, alpha);
            }

            // Born uses Time.time, which stops while the game is paused, so marks do not age
            // during a pause.
            _details[slot] = new Detail
            {
                Active = true,
                Born = Time.time,
                Life = life,
                Alpha = alpha,
                Shown = alpha
            };
            _geometryDirty = true;
        }

        private void ClearDetail()
        {
            if (_details == null)
            {
                return;
            }

            for (int slot = 0; slot < DetailSlots; slot++)
            {
                if (_details[slot].Active)
                {
                    Retire(slot);
                }
            }

            // The next mark starts again at slot 0.
            _nextDetail = 0;
        }

        // A mark that runs out is hidden by collapsing its corners onto a single point (a point has no
        // area, so nothing is drawn), so the mesh keeps its size.
        private void Retire(int slot)
        {
            _details[slot].Active = false;
            // All four corners move onto corner 0. The slot keeps its indices and the mesh its
            // size, and the next AddDetail overwrites every corner.
            Vector3 nothing = _positions[slot * 4];
            for (int vertex = 1; vertex < 4; vertex++)
            {
                _positions[slot * 4 + vertex] = nothing;
            }

            _geometryDirty = true;
        }

        private void UpdateDetail()
        {
            if (_details == null)
            {
                return;
            }

            // The atlas is painted on a worker; once it is done it becomes the material's textures
            if (!_pictures && _painting != null && _painting.IsCompleted)
            {
                if (_painting.Status == TaskStatus.RanToCompletion)
                {
                    GroundMarkAtlas.ToTextures(_painting.Result, out _detailColors, out _detailRelief);
                    _detailMaterial.SetTexture(s_baseMap, _detailColors);
                    _detailMaterial.SetTexture(s_reliefMap, _detailRelief);
                    _pictures = true;
                }
                else
                {
                    // Without the atlas the detailed marks are switched off and the simple ones are used
                    Debug.LogWarning(
                        "[LannoRex:Marks] The pictures of the detailed marks could not be painted, so "
                        + "the marks are drawn simply. "
                        + (_painting.Exception != null ? _painting.Exception.GetBaseException().Message
                            : string.Empty),
                        this);
                    // Once _details is null, Detailed is false for the rest of the component's
                    // life. Later shots then use the pooled quads, which exist only when a
                    // template was set.
                    _details = null;
                    _detailRenderer.enabled = false;
                    return;
                }

                _painting = null;
            }

            float now = Time.time;
            bool any = false;

            for (int slot = 0; slot < DetailSlots; slot++)
            {
                if (!_details[slot].Active)
                {
                    continue;
                }

                // Age is a fraction of the life. Grass marks last 1800 s and sand marks 3600 s.
                float age = (now - _details[slot].Born) / _details[slot].Life;
                if (age >= 1f)
                {
                    Retire(slot);
                    continue;
                }

                any = true;

                // A mark stays at full strength and fades out over the last part of its life
                float alpha = _details[slot].Alpha
                    * Mathf.Clamp01((1f - age) / FadeShare);
                if (Mathf.Abs(alpha - _details[slot].Shown) <= DetailLift)
                {
                    continue;
                }

                _details[slot].Shown = alpha;
                for (int vertex = 0; vertex < 4; vertex++)
                {
                    _colors[slot * 4 + vertex].a = alpha;
                }

                _colorsDirty = true;
            }

            if (_geometryDirty)
            {
                // A full upload includes the colours, so it clears both flags.
                _detailMesh.SetVertices(_positions);
                _detailMesh.SetNormals(_normals);
                _detailMesh.SetTangents(_tangents);
                _detailMesh.SetUVs(0, _uvs);
                _detailMesh.SetUVs(1, _relief);
                _detailMesh.SetColors(_colors);
                _detailMesh.RecalculateBounds();
                _geometryDirty = false;
                _colorsDirty = false;

                // The corners are already in world space, so the holder stays at the origin, unrotated
                _detailRenderer.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
            else if (_colorsDirty)
            {
                _detailMesh.SetColors(_colors);
                _colorsDirty = false;
            }

            // The mesh is drawn only when a mark is live, the atlas is ready and the setting asks
            // for detail. Switching the setting hides the marks without removing them.
            _detailRenderer.enabled = any && _pictures && Detailed;
        }

        // ---------------------------------------------------------------------------------------------
        private void Add(Texture texture, Vec3 position, GroundSample ground, Vector3 forward,
                         Vector3 size, Color color, float life, float growth, float delay,
                         float forwardOffset, bool landing = false)
        {
            // The pool is round-robin, so a new mark takes the oldest quad even if that mark is
            // still showing.
            Mark mark = _marks[_next];
            _next = (_next + 1) % _marks.Length;

            Vector3 normal = VectorConversions.ToUnity(ground.Normal);
            Vector3 flat = Vector3.ProjectOnPlane(forward, normal);
            // When the heading is parallel to the ground normal it has no flat part, so world
            // right is used instead.
            if (flat.sqrMagnitude < 1e-6f)
            {
                flat = Vector3.ProjectOnPlane(Vector3.right, normal);
            }

            flat.Normalize();

            Vector3 point = new Vector3((float)position.X, (float)ground.Height, (float)position.Z);
            // The quad is lifted 1.2 cm along the normal so it sits above the ground, then pushed
            // forwardOffset metres along the flat heading.
            mark.Transform.SetPositionAndRotation(
                point + normal * 0.012f + flat * forwardOffset,
                Quaternion.LookRotation(flat, normal));
            mark.Transform.localScale = size;

            mark.Size = size;
            mark.Color = color;
            mark.Born = Time.time;
            mark.Delay = delay;
            mark.Life = life;
            mark.Growth = growth;
            mark.Landing = landing;

            bool water = ground.Surface == SurfaceType.Water;
            Material chosen = texture == Texture.Ring
                ? (water ? _rippleMaterial : _ringMaterial)
                : (water ? _foamMaterial : _dotMaterial);

            mark.Renderer.sharedMaterial = chosen;
            // Delayed marks, such as the later ripples, stay hidden until Update finds their delay
            // has passed.
            mark.Renderer.enabled = delay <= 0f;
            Paint(mark, color.a);
        }

        private void Update()
        {
            UpdateDetail();

            if (_marks == null)
            {
                return;
            }

            float now = Time.time;

            foreach (Mark mark in _marks)
            {
                if (mark.Life <= 0f)
                {
                    continue;
                }

                // The age counts from the end of the delay, so a delayed mark still gets its full
                // life.
                float age = now - mark.Born - mark.Delay;
                if (age < 0f)
                {
                    continue;
                }

                float t = age / mark.Life;
                if (t >= 1f)
                {
                    mark.Life = 0f;
                    mark.Renderer.enabled = false;
                    continue;
                }

                mark.Renderer.enabled = true;

                if (mark.Growth > 1f)
                {
                    // Ripples widen while they fade: a quick start, then slower
                    float scale = 1f + (mark.Growth - 1f) * (1f - (1f - t) * (1f - t));
                    mark.Transform.localScale = new Vector3(mark.Size.x * scale, 1f, mark.Size.z * scale);
                    Paint(mark, mark.Color.a * (1f - t));
                }
                else
                {
                    // Dots stay where they are and fade out over the last fifth of their life
                    Paint(mark, mark.Color.a * Mathf.Clamp01((1f - t) * 5f));
                }
            }
        }

        private void Paint(Mark mark, float alpha)
        {
            _block.SetColor(s_baseColor,
                new Color(mark.Color.r, mark.Color.g, mark.Color.b, alpha));
            mark.Renderer.SetPropertyBlock(_block);
        }

        private static Mesh MakeQuad()
        {
            var mesh = new Mesh { name = "GroundMarkQuad" };
            mesh.SetVertices(new[]
            {
                new Vector3(-0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, -0.5f)
            });
            mesh.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
            mesh.SetNormals(new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // A white ring texture: a band around 0.82 of the radius that falls off smoothly over `width`.
        private static Texture2D MakeRing(int size, float width)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "GroundMarkRing",
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color32[size * size];
            float centre = (size - 1) * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The distance is 1 at the middle of each edge, so the band at 0.82 stays
                    // inside the texture.
                    float dist = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre)) / centre;

                    // Linear falloff from the band's centre, smoothed
                    float a = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.82f) / width);
                    // This applies smoothstep, giving a band with soft edges and no hard rim.
                    a = a * a * (3f - 2f * a);

                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            }

            texture.SetPixels32(pixels);
            // Apply(true) builds the mipmaps from the new pixels, so the ring stays smooth at a
            // distance.
            texture.Apply(true);
            return texture;
        }

        // ---- Bookkeeping ----------------------------------------------------------------------------
        private sealed class Mark
        {
            public Transform Transform;
            public MeshRenderer Renderer;
            public float Born;
            public float Delay;
            public float Life;
            public Color Color;
            public Vector3 Size;
            public float Growth;
            public bool Landing;
        }

        private struct Detail
        {
            public bool Active;
            public float Born;
            public float Life;
            public float Alpha;
            public float Shown;
        }

        private enum Texture
        {
            Dot,
            Ring
        }
    }
}
