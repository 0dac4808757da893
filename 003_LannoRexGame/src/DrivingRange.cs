/*
 * Serves as the driving-range play area: it gives the physics a tee position and heading for each
 * shot, the ground and obstacle fields to simulate against, and optional target greens to aim at.
 * The heading starts on the tee's forward axis, swings toward the active green when one is chosen,
 * yields to a brick-blast field's aim point, and is then nudged by the aim offset. Ground is
 * either the course terrain or a lazily built flat field with tee and green circles. Obstacles are
 * the terrain's, wrapped in a composite while a game's field is set. A kids mode swaps the terrain
 * for a copy with bunkers flattened and retextured as turf, and switches back on destroy.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    public sealed class DrivingRange : MonoBehaviour, IPlayArea
    {
        /// <summary>
        /// One practice green as a circle on the ground; the flat ground only paints it as green
        /// surface when its radius is positive.
        /// </summary>
        [Serializable]
        public struct TargetGreen
        {
            [Tooltip("Center of the green in world space.")]
            public Vector3 center;
            [Tooltip("Radius in meters.")]
            public float radius;
            [Tooltip("The flag prop hidden while inflatable targets replace the normal range flags.")]
            public Transform flag;
        }

        [Tooltip("Where the ball is hit from. Its forward (blue) axis is the target line.")]
        [SerializeField] private Transform tee;
        [Tooltip("Radius of the teeing surface around the tee, meters.")]
        [SerializeField] private float teeRadius = 2.5f;
        /// <summary>
        /// Surface of the flat ground outside the tee and green circles; not used when a course
        /// terrain is set.
        /// </summary>
        [SerializeField] private SurfaceType baseSurface = SurfaceType.Fairway;
        [SerializeField] private List<TargetGreen> targetGreens = new List<TargetGreen>();
        [Tooltip("Optional terrain the range is built on. When set, ground height and surfaces come from it (its splatmap) and the list above is only informational.")]
        [SerializeField] private CourseTerrain course;

        /// <summary>
        /// Built on first use by RangeGround and dropped by Configure and OnValidate, so the next
        /// read rebuilds it from the current tee and greens.
        /// </summary>
        private FlatGround _ground;
        /// <summary>
        /// -1 means free play; otherwise an index into targetGreens.
        /// </summary>
        private int _activeTarget = -1;
        private double _aimOffsetDeg;

        /// <summary>Lateral nudge of the fire line, degrees, kept within ±60. Cleared when
        /// the active target changes.</summary>
        public double AimOffsetDegrees => _aimOffsetDeg;
        /// <summary>
        /// Adds to the offset and clamps it to ±60; for example, 55 plus 10 gives 60. NaN or
        /// infinite input is ignored so the offset stays finite. The event fires even when clamping
        /// leaves the value unchanged.
        /// </summary>
        public void AdjustAim(double degrees)
        {
            if (double.IsNaN(degrees) || double.IsInfinity(degrees)) return;
            _aimOffsetDeg = Math.Max(-60.0, Math.Min(60.0, _aimOffsetDeg + degrees));
            ActiveTargetChanged?.Invoke();
        }
        public void ResetAim()
        {
            // Returns early so an offset that is already zero raises no event.
            if (_aimOffsetDeg == 0.0) return;
            _aimOffsetDeg = 0.0;
            ActiveTargetChanged?.Invoke();
        }
        /// <summary>
        /// Objects created by RangeDressing.Apply in Awake and destroyed in OnDestroy.
        /// </summary>
        private List<UnityEngine.Object> _dressing;
        /// <summary>
        /// Distance-line renderers whose visibility HideNearLines sets for each camera.
        /// </summary>
        private List<Renderer> _lines;
        /// <summary>
        /// The adult data is remembered on the first kids-mode switch so it can be put back; the
        /// kids copy is built once and reused.
        /// </summary>
        private TerrainData _adultTerrainData, _kidsTerrainData;
        private TerrainLayer _kidsTurfLayer;
        private Renderer[] _bunkerFaces;
        /// <summary>
        /// Each face's forceRenderingOff as captured, so leaving kids mode keeps hidden any face
        /// that was already hidden.
        /// </summary>
        private bool[] _bunkerFaceWasHidden;
        private bool _kidsSandFree;
        private bool _obstaclesCombined;
        /// <summary>
        /// The game's field, the combined terrain obstacles, and the cached composite of the two.
        /// </summary>
        private IObstacleField _gameObstacles, _obstacles, _withGame;

        public Transform Tee => tee;
        public IReadOnlyList<TargetGreen> TargetGreens => targetGreens;

        internal CourseTerrain Course => course;

        /// <summary>
        /// -1 when no green is moved; otherwise the moved index, with _movedFrom holding that green
        /// as it was.
        /// </summary>
        private int _movedTarget = -1;
        private TargetGreen _movedFrom;

        /// <summary>Moves one green to a new center and radius. Only one green is moved at a
        /// time: moving another, or calling RestoreTarget, puts the previous one back.</summary>
        public void MoveTarget(int index, Vector3 center, float radius)
        {
            // Restoring first keeps at most one green away from home. An invalid index therefore
            // just restores and leaves every green at home.
            RestoreTarget();
            if (index < 0 || index >= targetGreens.Count) return;
            _movedTarget = index;
            _movedFrom = targetGreens[index];
            // TargetGreen is a struct, so the edited copy must be written back into the list; the
            // flag field carries over unchanged.
            var g = _movedFrom; g.center = center; g.radius = radius;
            targetGreens[index] = g;
            ActiveTargetChanged?.Invoke();
        }
        public void RestoreTarget()
        {
            if (_movedTarget < 0) return;
            // Writes the saved green back only if its index still exists in the list.
            if (_movedTarget < targetGreens.Count) targetGreens[_movedTarget] = _movedFrom;
            _movedTarget = -1;
            ActiveTargetChanged?.Invoke();
        }

        /// <summary>When set, PrepareShot turns each shot into a ball rolled along the
        /// ground (see Rolled).</summary>
        public bool RollFromTheStart { get; set; }

        public InflatableStage? Stage { get; internal set; }

        public ObstacleStage? Obstacle { get; internal set; }

        public bool GameSettling { get; internal set; }

        public event Action ActiveTargetChanged;

        public int ActiveTarget => _activeTarget;

        /// <summary>Selects which green is the active target (the fire line swings to it).
        /// Pass -1 for the free-play fire line.</summary>
        public void SetActiveTarget(int index)
        {
            // An out-of-range index becomes -1. Selecting the current target returns early,
            // keeping the aim offset and raising no event.
            index = (index >= 0 && index < targetGreens.Count) ? index : -1;
            if (index == _activeTarget) return;
            _activeTarget = index;
            _aimOffsetDeg = 0.0;
            ActiveTargetChanged?.Invoke();
        }

        /// <summary>Horizontal distance from the tee to the green's center, meters.</summary>
        public float DistanceTo(int index)
        {
            // Falls back to the range's own transform when no tee is set. The index must be valid,
            // because the list indexer throws otherwise.
            var origin = tee != null ? tee.position : transform.position;
            var delta = targetGreens[index].center - origin;
            // Height is ignored: a delta of (30, 5, 40) gives 50 m.
            return new Vector2(delta.x, delta.z).magnitude;
        }

        /// <summary>Horizontal distance to the green's original position, ignoring a
        /// MoveTarget move.</summary>
        public float HomeDistanceTo(int index)
        {
            if (index != _movedTarget) return DistanceTo(index);
            var origin = tee != null ? tee.position : transform.position;
            var delta = _movedFrom.center - origin;
            return new Vector2(delta.x, delta.z).magnitude;
        }

        /// <summary>The index of the green the tee's forward axis points most directly at.</summary>
        public int StraightestTarget()
        {
            var origin = tee != null ? tee.position : transform.position;
            var line = tee != null ? tee.forward : Vector3.forward;
            var best = -1; var bestAngle = float.MaxValue;
            for (int i = 0; i < targetGreens.Count; i++)
            {
                // Uses a moved green's home position, so moving a green does not change which
                // green counts as straightest.
                var center = i == _movedTarget ? _movedFrom.center : targetGreens[i].center;
                var delta = center - origin;
                // The unsigned angle, 0 to 180 degrees, measured in the horizontal XZ plane.
                var angle = Vector2.Angle(new Vector2(line.x, line.z), new Vector2(delta.x, delta.z));
                // A later green must beat the best by more than 0.01°, so near-ties go to the
                // lower index. An empty list returns -1.
                if (angle < bestAngle - 0.01f) { bestAngle = angle; best = i; }
            }
            return best;
        }

        /// <summary>Ground a venue game puts in front of the range; null uses RangeGround.</summary>
        private IGround _venueGround;
        internal void SetVenueGround(IGround ground) => _venueGround = ground;

        /// <summary>
        /// A venue game's ground, when set, takes precedence over the range ground.
        /// </summary>
        public IGround Ground => _venueGround ?? RangeGround;

        /// <summary>The practice ground itself — a terrain, or the flat circle field —
        /// regardless of what a venue game has put in front of it.</summary>
        public IGround RangeGround => course != null ? course.Ground
                                                     : (_ground ?? (_ground = BuildGround()));

        /// <summary>The terrain's obstacles, combined with the game's own obstacle field
        /// while one is set.</summary>
        public IObstacleField Obstacles
        {
            get
            {
                // The terrain obstacles are combined once and then cached until Awake or Configure
                // clears the flag; null is passed when there is no course.
                if (!_obstaclesCombined)
                {
                    _obstacles = ColliderObstacleField.Combine(course != null ? (IObstacleField)course.Obstacles : null);
                    _obstaclesCombined = true;
                }
                // With no game field, callers get the terrain obstacles alone.
                if (_gameObstacles == null) return _obstacles;
                // The composite is cached until SetGameObstacles changes the field. Combining is
                // done once per Awake or Configure.
                return _withGame ?? (_withGame = new CompositeObstacleField(_obstacles, _gameObstacles));
            }
        }

        internal void SetGameObstacles(IObstacleField field)
        {
            // Setting the same reference again keeps the cached composite.
            if (ReferenceEquals(_gameObstacles, field)) return;
            _gameObstacles = field;
            // Dropping the composite makes the next Obstacles read build one with the new field.
            _withGame = null;
        }

        internal void ClearGameObstacles(IObstacleField field)
        {
            // Clears only if the given field is still the one set, so an older field cannot remove
            // a newer one.
            if (field != null && ReferenceEquals(_gameObstacles, field)) SetGameObstacles(null);
        }

        internal void SetInflatables(InflatableField field) => SetGameObstacles(field);

        public Vec3? TargetPosition
        {
            get
            {
                // A brick-blast field's aim point takes precedence over the active green.
                if (_gameObstacles is BlockBlastField brick) return brick.AimPoint;
                if (_activeTarget < 0) return null;
                return targetGreens[_activeTarget].center.ToVec3();
            }
        }

        /// <summary>
        /// The range has no cup, so the simulation gets no cup position.
        /// </summary>
        public Vec3? CupPositionForSimulation => null;

        public bool CanPlay => true;

        private void CaptureBunkerFaces()
        {
            // Captured once; later calls reuse the same array and hidden flags.
            if (_bunkerFaces != null) return;
            var list = new List<Renderer>();
            foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Only renderers in this range's scene whose names start with the bunker-face
                // prefix (ordinal match) are collected.
                if (renderer.gameObject.scene != gameObject.scene) continue;
                if (renderer.name.StartsWith("Bunker Sand Face ", StringComparison.Ordinal)) list.Add(renderer);
            }
            _bunkerFaces = list.ToArray();
            _bunkerFaceWasHidden = new bool[_bunkerFaces.Length];
            for (int i = 0; i < _bunkerFaces.Length; i++) _bunkerFaceWasHidden[i] = _bunkerFaces[i].forceRenderingOff;
        }

        public void SetKidsSandFree(bool enabled)
        {
            // Does nothing without a course, or when the requested state is already active.
            if (course == null || _kidsSandFree == enabled) return;
            var terrain = course.Terrain;
            if (terrain == null || terrain.terrainData == null) return;
            if (_adultTerrainData == null) _adultTerrainData = terrain.terrainData;
            CaptureBunkerFaces();
            TerrainData activeData; TerrainCollider collider;
            // The kids terrain is built only on the first enable and reused afterwards.
            if (enabled && _kidsTerrainData == null)
            {
                int bunkerLayer = course.FirstLayerOf(SurfaceType.Bunker);
                int turfLayer = course.FirstLayerOf(SurfaceType.Fairway);
                var layers = (TerrainLayer[])_adultTerrainData.terrainLayers.Clone();
                // If either layer is missing, it returns before building anything, so the mode
                // stays off.
                if (bunkerLayer < 0 || turfLayer < 0 || bunkerLayer >= layers.Length || turfLayer >= layers.Length) return;
                // Edits go into a copy, leaving the original terrain data untouched.
                _kidsTerrainData = Instantiate(_adultTerrainData);
                _kidsTerrainData.name = "Kids Range Turf";
                _kidsTurfLayer = Instantiate(layers[turfLayer]);
                _kidsTurfLayer.name = "Kids Range Former Sand Turf";
                // The bunker slot now points at a turf copy, so areas the splatmap paints as sand
                // render as turf.
                layers[bunkerLayer] = _kidsTurfLayer;
                _kidsTerrainData.terrainLayers = layers;
                FlattenKidsBunkers(_kidsTerrainData, _adultTerrainData, terrain.transform.position, _bunkerFaces);
            }
            _kidsSandFree = enabled;
            activeData = enabled ? _kidsTerrainData : _adultTerrainData;
            // The terrain and its collider get the same data, so what is drawn matches what the
            // ball hits.
            terrain.terrainData = activeData;
            collider = terrain.GetComponent<TerrainCollider>();
            if (collider != null) collider.terrainData = activeData;
            course.SetBunkersPlayAsFairway(enabled);
            // Faces are hidden while kids mode is on; when it is off, each face returns to its
            // captured state.
            for (int i = 0; i < _bunkerFaces.Length; i++) if (_bunkerFaces[i] != null) _bunkerFaces[i].forceRenderingOff = enabled || _bunkerFaceWasHidden[i];
        }

        /// <summary>
        /// For each bunker face, it averages the adult terrain height at 8 points on an ellipse at
        /// 1.6 times the face's radii. It then pulls nearby kids heights toward that anchor: fully
        /// flat inside normalized distance 1.25, blending back to unchanged at 1.55.
        /// </summary>
        private static void FlattenKidsBunkers(TerrainData kids, TerrainData adult, Vector3 origin, Renderer[] faces)
        {
            const float samples = 8f;
            int res = kids.heightmapResolution;
            Vector3 size = kids.size;
            foreach (var face in faces)
            {
                if (face == null) continue;
                Bounds b = face.bounds;
                Vector3 c = b.center;
                // Radii come from the face's half-extents divided by 0.985, but never less than 1
                // m.
                float rx = Mathf.Max(1f, b.extents.x / 0.985f), rz = Mathf.Max(1f, b.extents.z / 0.985f);
                float originalAnchor = 0f;
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI * 0.25f;
                    // Normalized terrain coordinates, clamped to 0..1 so samples near the edge
                    // stay on the terrain.
                    float u = Mathf.Clamp01((c.x - origin.x) / size.x + Mathf.Cos(a) * rx * 1.6f / size.x);
                    float v = Mathf.Clamp01((c.z - origin.z) / size.z + Mathf.Sin(a) * rz * 1.6f / size.z);
                    // Dividing by samples and size.y gives the mean height in the 0..1 units that
                    // GetHeights uses; eight samples of 2 m on a 100 m-tall terrain give 0.02.
                    originalAnchor += adult.GetInterpolatedHeight(u, v) / (samples * size.y);
                }
                // The heightmap box covers 1.6 radii around the face, clamped to valid indices.
                int x0 = Mathf.Clamp(Mathf.FloorToInt((c.x - rx * 1.6f - origin.x) / size.x * (res - 1)), 0, res - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((c.x + rx * 1.6f - origin.x) / size.x * (res - 1)), 0, res - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((c.z - rz * 1.6f - origin.z) / size.z * (res - 1)), 0, res - 1);
                int z1 = Mathf.Clamp(Mathf.CeilToInt((c.z + rz * 1.6f - origin.z) / size.z * (res - 1)), 0, res - 1);
                // The returned array is indexed [z, x] relative to x0 and z0.
                var heights = kids.GetHeights(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
                for (int z = z0; z <= z1; z++)
                {
                    float wz = origin.z + z * size.z / (res - 1);
                    for (int x = x0; x <= x1; x++)
                    {
                        float wx = origin.x + x * size.x / (res - 1);
                        float nx = (wx - c.x) / rx, nz = (wz - c.z) / rz;
                        float distance = Mathf.Sqrt(nx * nx + nz * nz);
                        // Points at 1.55 or beyond are left unchanged.
                        if (distance >= 1.55f) continue;
                        // Smoothstep blend, for example: distance 1.4 gives (0.15 / 0.30) = 0.5,
                        // which smoothsteps to 0.5, so the height lands halfway between the anchor
                        // and the original. Distances under 1.25 give 0, which is the anchor
                        // itself.
                        float amount = Mathf.Clamp01((distance - 1.25f) / 0.30f);
                        amount = amount * amount * (3f - 2f * amount);
                        int hz = z - z0, hx = x - x0;
                        heights[hz, hx] = Mathf.Lerp(originalAnchor, heights[hz, hx], amount);
                    }
                }
                kids.SetHeights(x0, z0, heights);
            }
        }

        /// <summary>
        /// Only with a brick-blast field, playback is cut 1.2 s after the first Knock event if that
        /// time falls before the shot ends. A knock at 2.0 s in a 5.0 s shot cuts at 3.2 s; a knock
        /// at 4.5 s gives 5.7 s, which is past the end, so it returns null.
        /// </summary>
        public double? GetPlaybackCutoff(Shot shot, ShotResult result)
        {
            if (!(_gameObstacles is BlockBlastField) || result == null) return null;
            foreach (var @event in result.Events)
                if (@event.Type == TrajectoryEventType.Knock)
                    return @event.Time + BlastAfterKnockSeconds < result.TotalTime ? @event.Time + BlastAfterKnockSeconds : (double?)null;
            return null;
        }
        public const double BlastAfterKnockSeconds = 1.2;

        public ShotSetup GetShotSetup()
        {
            var pos = tee != null ? tee.position : transform.position;
            var heading = tee != null ? tee.forward : transform.forward;
            if (_activeTarget >= 0)
            {
                var toTarget = targetGreens[_activeTarget].center - pos;
                toTarget.y = 0f;
                // Keeps the tee heading when the green is within 1 m horizontally, where the
                // direction would be unreliable.
                if (toTarget.sqrMagnitude > 1f) heading = toTarget.normalized;
            }
            // With a brick-blast field set, the ball fires at its aim point.
            if (_gameObstacles is BlockBlastField brick)
                heading = (brick.AimPoint.ToUnity() - pos).normalized;
            // The heading is converted to radians and the aim offset, converted from degrees, is
            // added last, so the nudge also applies to a brick-blast aim.
            return new ShotSetup(
                pos.ToVec3(),
                heading.ToHeadingRad() + UnitConversion.DegToRad(_aimOffsetDeg));
        }

        public Shot PrepareShot(Shot shot)
        {
            // Every shot is rolled while the flag is set; Rolled can return null.
            if (RollFromTheStart) return Rolled(shot);
            return shot;
        }

        /// <summary>The same shot as a ball rolled along the ground: same speed and direction,
        /// no launch angle and no spin. Null when the shot is null or the putt rules refuse
        /// its ball.</summary>
        public static Shot Rolled(Shot shot) =>
            shot == null || PuttRules.Refusal(shot.Ball) != null ? null
            : shot.WithKind(ShotKind.Putt)
                  .WithBall(BallLaunch.FromLaunchMonitorUnits(
                      shot.Ball.SpeedMph, 0.0, shot.Ball.AzimuthDeg, 0.0, 0.0));

        /// <summary>
        /// The range keeps no state between shots.
        /// </summary>
        public void OnShotFinished(Shot shot, ShotResult result) { }

        private void Awake()
        {
            // The dressing is created here, and the obstacle cache is reset so Obstacles
            // recombines on next read.
            _dressing = RangeDressing.Apply(this);
            _lines = RangeDressing.DistanceLines(this);
            _obstaclesCombined = false;
            _obstacles = null;
        }

        private void OnEnable()
        {
            // Runs before each camera renders. OnDisable unsubscribes and shows the lines again,
            // so none stay hidden.
            RenderPipelineManager.beginCameraRendering += HideNearLines;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= HideNearLines;
            if (_lines == null) return;
            foreach (var line in _lines)
                if (line != null) line.forceRenderingOff = false;
        }

        private void HideNearLines(ScriptableRenderContext context, Camera view)
        {
            // forceRenderingOff is shared by all cameras, so it is set again before each one
            // renders, hiding lines that camera sees as too near.
            if (_lines == null) return;
            foreach (var line in _lines)
                if (line != null)
                    line.forceRenderingOff = RangeDressing.LineTooNear(line.transform, view);
        }

        private void OnDestroy()
        {
            // Puts the adult data back before the kids copy is destroyed, so the terrain is not
            // left pointing at destroyed data.
            if (_kidsSandFree) SetKidsSandFree(false);
            if (_kidsTerrainData != null) Destroy(_kidsTerrainData);
            if (_kidsTurfLayer != null) Destroy(_kidsTurfLayer);
            if (_dressing == null) return;
            foreach (var obj in _dressing)
                if (obj != null) Destroy(obj);
            _dressing = null;
        }

        /// <summary>Sets the tee, the target greens and the terrain at runtime and rebuilds
        /// the flat ground on next use.</summary>
        public void Configure(Transform teeTransform, IEnumerable<TargetGreen> greens, CourseTerrain terrain = null)
        {
            tee = teeTransform;
            // The moved green is forgotten without being restored, since the whole list is
            // replaced.
            _movedTarget = -1;
            targetGreens = new List<TargetGreen>(greens);
            course = terrain;
            // Rechecks the current index against the new list; an index that is now out of range
            // becomes -1 and clears the aim.
            SetActiveTarget(_activeTarget);
            _ground = null;
            _obstaclesCombined = false;
            _obstacles = null;
            _withGame = null;
        }

        private FlatGround BuildGround()
        {
            // The flat ground sits at tee height, or at the range's own height when there is no
            // tee.
            float y = tee != null ? tee.position.y : transform.position.y;
            var ground = new FlatGround(baseSurface, y);
            if (tee != null)
                ground.AddCircle(tee.position.x, tee.position.z, teeRadius, SurfaceType.Tee);
            foreach (var green in targetGreens)
                if (green.radius > 0f)
                    ground.AddCircle(green.center.x, green.center.z, green.radius, SurfaceType.Green);
            return ground;
        }

        /// <summary>
        /// Inspector edits drop the flat ground so it is rebuilt with the new values.
        /// </summary>
        private void OnValidate() => _ground = null;
    }

    /// <summary>
    /// Where a venue game places its inflatables, with an optional point to view them from.
    /// </summary>
    public readonly struct InflatableStage
    {
        public InflatableStage(Vector3 center, float radius, Vector3? viewFrom = null)
        {
            Center = center; Radius = radius; ViewFrom = viewFrom;
        }
        public Vector3 Center { get; }
        public float Radius { get; }
        public Vector3? ViewFrom { get; }
    }
}
