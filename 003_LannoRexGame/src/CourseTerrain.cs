using System.Threading.Tasks;
using UnityEngine;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// A terrain course surfaced for the ball. This wraps the live Terrain's heights and splatmap as a
    /// <see cref="HeightfieldGround"/>. <see cref="Ground"/> is built once, on first use.
    /// </summary>
    [RequireComponent(typeof(Terrain))]
    public sealed class CourseTerrain : MonoBehaviour
    {
        [Tooltip("Surface type of each terrain layer, in the same order as the TerrainData's layers.")]
        [SerializeField] private SurfaceType[] layerSurfaces = System.Array.Empty<SurfaceType>();
        [Tooltip("Surface used where no layer is mapped.")]
        [SerializeField] private SurfaceType defaultSurface = SurfaceType.Rough;
        [Tooltip("World height of the water surface. Where the terrain is painted as water, the ball meets the ground " +
                 "at this height (the pond bed below it is only scenery).")]
        [SerializeField] private float waterLevel;
        [Tooltip("Let the ball hit the terrain's trees (needs a TreeCollisionShape on the tree prefabs).")]
        [SerializeField] private bool treesBlockTheBall = true;
        private Terrain _terrain;
        private System.Func<float, float, float> _waterLevelAt;
        private System.Func<double, double, bool> _outOfBoundsAt;
        private System.Collections.Generic.IReadOnlyList<UnityEngine.Vector3[]> _outOfBoundsLines =
            System.Array.Empty<UnityEngine.Vector3[]>();
        private System.Func<double, double, PenaltyAreaMarking> _penaltyAreaAt;
        private System.Func<double, double, bool> _onThisHole;
        private HeightfieldGround _ground;
        private HeightfieldGround _regularGround;
        private HeightfieldGround _bunkerFreeGround;
        private TreeField _obstacles;
        private bool _obstaclesBuilt;
        private bool _bunkersPlayAsFairway;
        public Terrain Terrain => GetComponent<Terrain>();
        public HeightfieldGround Ground
        {
            get
            {
                if (_ground != null) { return _ground; }
                _ground = BuildGround();
                // The new ground is stored under the current bunker mode, so switching modes later
                // can return it without a rebuild.
                if (_bunkersPlayAsFairway) { _bunkerFreeGround = _ground; }
                else { _regularGround = _ground; }
                return _ground;
            }
        }

        /// <summary>The trees' collision (built on first use) — null when the course has none, or trees can't block the ball.</summary>
        public TreeField Obstacles
        {
            get
            {
                // A separate flag records that a build was tried, since a null result must also be
                // cached and not rebuilt on every read.
                if (!_obstaclesBuilt)
                {
                    _obstacles = treesBlockTheBall ? BuildObstacles() : null;
                    _obstaclesBuilt = true;
                }
                return _obstacles;
            }
        }

        /// <summary>Height of the water surface — the ball meets still water exactly at this height.</summary>
        public float WaterLevel => waterLevel;

        /// <summary>True when the boundary test puts (x, z) outside the playable area.</summary>
        public bool IsOutOfBounds(double x, double z)
            => _outOfBoundsAt != null && _outOfBoundsAt(x, z);

        /// <summary>True once a boundary has been installed (test + white lines).</summary>
        public bool HasOutOfBounds => _outOfBoundsAt != null;

        /// <summary>The out-of-bounds edges to draw: each an edge as a polyline, on the ground.</summary>
        public System.Collections.Generic.IReadOnlyList<UnityEngine.Vector3[]> OutOfBoundsLines
            => _outOfBoundsLines;

        /// <summary>
        /// Installs the course's out-of-bounds — its test and its white lines.
        /// Lines are polylines of world-space points, on the ground.
        /// </summary>
        public void SetOutOfBounds(
            System.Func<double, double, bool> outOfBoundsAt,
            System.Collections.Generic.IReadOnlyList<UnityEngine.Vector3[]> lines)
        {
            _outOfBoundsAt = outOfBoundsAt;
            // A null line list becomes empty, so OutOfBoundsLines is never null.
            _outOfBoundsLines = lines ?? System.Array.Empty<UnityEngine.Vector3[]>();
        }

        /// <summary>Which coloured penalty area (if any) the course marks at (x, z).</summary>
        public PenaltyAreaMarking PenaltyAreaAt(double x, double z)
            => _penaltyAreaAt == null ? PenaltyAreaMarking.None : _penaltyAreaAt(x, z);

        /// <summary>Installs the course's penalty area test.</summary>
        public void SetPenaltyAreas(System.Func<double, double, PenaltyAreaMarking> penaltyAreaAt)
        {
            _penaltyAreaAt = penaltyAreaAt;
        }

        /// <summary>
        /// Whether (x, z) is still this hole's ground. Always true when no hole test is installed.
        /// </summary>
        public bool OnThisHole(double x, double z)
            => _onThisHole == null || _onThisHole(x, z);

        /// <summary>Installs the course's hole test — whether a point is still on this hole's ground.</summary>
        public void SetThisHole(System.Func<double, double, bool> onThisHole)
        {
            _onThisHole = onThisHole;
        }

        internal int FirstLayerOf(SurfaceType surface)
        {
            for (int i = 0; i < layerSurfaces.Length; i++)
            {
                if (layerSurfaces[i] == surface) { return i; }
            }
            return -1;
        }

        internal void SetBunkersPlayAsFairway(bool enabled)
        {
            // A null cache for the other mode makes the next read of Ground rebuild it under the
            // new setting.
            if (_bunkersPlayAsFairway == enabled) { return; }
            _bunkersPlayAsFairway = enabled;
            _ground = enabled ? _bunkerFreeGround : _regularGround;
        }

        /// <summary>Provide the layer → surface mapping (and optionally a water height), then regenerate. Called once, after the terrain is generated/loaded.</summary>
        /// <param name="waterLevelAt">
        /// The water's world height at a point, for courses whose water lies at many levels.
        /// Null keeps the single <paramref name="waterSurfaceHeight"/> everywhere.
        /// </param>
        public void Configure(
            SurfaceType[] surfacesPerLayer,
            float waterSurfaceHeight = 0f,
            System.Func<float, float, float> waterLevelAt = null)
        {
            // A null mapping becomes empty, so every layer then takes the default surface.
            layerSurfaces = surfacesPerLayer ?? System.Array.Empty<SurfaceType>();
            waterLevel = waterSurfaceHeight;
            _waterLevelAt = waterLevelAt;
            // Cached grounds were built from the old mapping and water, so they are dropped.
            Invalidate();
        }

        /// <summary>Drop the cached ground (after the terrain changes).</summary>
        public void Invalidate()
        {
            _ground = null;
            _regularGround = null;
            _bunkerFreeGround = null;
            // Trees are rebuilt too, since the terrain's tree instances may have changed.
            _obstacles = null;
            _obstaclesBuilt = false;
        }

        private HeightfieldGround BuildGround()
        {
            Terrain terrain = Terrain;
            TerrainData data = terrain.terrainData;
            Vector3 origin = terrain.transform.position;
            Vector3 size = data.size;
            int resolution = data.heightmapResolution;
            float[,] heights = data.GetHeights(0, 0, resolution, resolution);
            // Terrain heights come back normalised to 0..1, so each is scaled by the terrain's
            // height to give local heights; a 0.25 sample on a 600-high terrain becomes 150. Rows
            // are independent, so they scale in parallel.
            Parallel.For(0, resolution, z =>
            {
                for (int x = 0; x < resolution; x++) { heights[z, x] *= size.y; }
            });

            byte[,] surface = null;
            int layers = data.alphamapLayers;
            if (layers > 0)
            {
                int width = data.alphamapWidth, height = data.alphamapHeight;
                float[,,] alphas = data.GetAlphamaps(0, 0, width, height);
                surface = new byte[height, width];
                byte[,] dominant = surface;
                int surfaceTypes = System.Enum.GetValues(typeof(SurfaceType)).Length;
                int[] surfaceOf = new int[layers];
                for (int layer = 0; layer < layers; layer++)
                {
                    // Layers past the end of the mapping take the default surface, so a short or
                    // empty mapping still yields a full surface map.
                    SurfaceType mapped = layer < layerSurfaces.Length ? layerSurfaces[layer] : defaultSurface;
                    // When bunkers play as fairway, the surface map reads them as fairway.
                    if (_bunkersPlayAsFairway && mapped == SurfaceType.Bunker) { mapped = SurfaceType.Fairway; }
                    surfaceOf[layer] = (int)mapped;
                }

                int fallback = (int)defaultSurface;
                // The dominant layer is decided cell by cell, independent of every other cell.
                Parallel.For(0, height, () => new float[surfaceTypes], (int z, ParallelLoopState _, float[] totals) =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        System.Array.Clear(totals, 0, surfaceTypes);
                        // Layers mapped to the same surface add together: two fairway layers at
                        // 0.3 each beat a single rough layer at 0.5.
                        for (int c = 0; c < layers; c++) { totals[surfaceOf[c]] += alphas[z, x, c]; }
                        // A cell whose weights are all zero keeps the default surface, because
                        // only a total above zero can replace it.
                        int best = fallback;
                        float bestTotal = 0f;
                        for (int s = 0; s < surfaceTypes; s++)
                        {
                            // The strict comparison lets the lower-numbered surface win a tie.
                            if (totals[s] > bestTotal) { bestTotal = totals[s]; best = s; }
                        }

                        dominant[z, x] = (byte)best;
                    }

                    return totals;
                }, _ => { });
            }

            // Where the surface map says water, the ground is raised to the water's surface, so the
            // ball meets the water there rather than the bed below. A bank above the line stays as ground.
            if (surface != null)
            {
                int surfaceRows = surface.GetLength(0), surfaceColumns = surface.GetLength(1);
                // Heights are local to the terrain, so the water's world height is shifted by the
                // terrain origin before it is compared.
                float still = waterLevel - origin.y;
                // A heightmap of resolution n spans the terrain with n - 1 steps, so sample x sits
                // at origin.x + x * stepX.
                float stepX = size.x / (resolution - 1), stepZ = size.z / (resolution - 1);
                System.Func<float, float, float> levelAt = _waterLevelAt;
                Parallel.For(0, resolution, z =>
                {
                    // The surface map and the heightmap may differ in resolution. Each height
                    // sample reads the surface cell covering the same fraction of the terrain, and
                    // the cell index is clamped to the last row.
                    int row = Mathf.Min(surfaceRows - 1, z * surfaceRows / resolution);
                    for (int x = 0; x < resolution; x++)
                    {
                        int column = Mathf.Min(surfaceColumns - 1, x * surfaceColumns / resolution);
                        if (surface[row, column] != (int)SurfaceType.Water) { continue; }
                        float level = levelAt != null
                            ? levelAt(origin.x + x * stepX, origin.z + z * stepZ) - origin.y
                            : still;
                        // Only ground below the water is raised, so a bank above the line keeps
                        // its height.
                        if (heights[z, x] < level) { heights[z, x] = level; }
                    }
                });
            }

            return new HeightfieldGround(heights, surface,
                origin.x, origin.y, origin.z, size.x, size.z, defaultSurface);
        }

        private TreeField BuildObstacles()
        {
            Terrain terrain = Terrain;
            TerrainData data = terrain.terrainData;
            TreePrototype[] prototypes = data.treePrototypes;
            var shapes = new TreeCollisionShape[prototypes.Length];
            bool any = false;
            for (int i = 0; i < prototypes.Length; i++)
            {
                // Only prototypes whose prefab carries a TreeCollisionShape can block the ball.
                // Others map to null and their trees are skipped.
                shapes[i] = prototypes[i].prefab != null ? prototypes[i].prefab.GetComponent<TreeCollisionShape>() : null;
                any |= shapes[i] != null;
            }

            // With no collidable prototype the instance scan is skipped entirely.
            if (!any) { return null; }

            var field = new TreeField();
            Vector3 origin = terrain.transform.position;
            Vector3 size = data.size;
            foreach (TreeInstance tree in data.treeInstances)
            {
                // Out-of-range prototype indices are skipped, so they never throw.
                TreeCollisionShape shape = tree.prototypeIndex >= 0 && tree.prototypeIndex < shapes.Length
                    ? shapes[tree.prototypeIndex] : null;
                if (shape == null) { continue; }

                // Tree positions are normalised to the terrain's size and become world positions
                // by scaling, then offsetting by the origin.
                Vector3 pos = origin + Vector3.Scale(tree.position, size);
                float w = tree.widthScale, h = tree.heightScale;
                // Width scales the radii and height scales the vertical sizes, so a tree at width
                // 2 has twice the trunk radius.
                field.Add(pos.x, pos.y, pos.z,
                    shape.trunkRadius * w, shape.trunkHeight * h,
                    shape.crownCenterHeight * h, shape.crownRadius * w, shape.crownHalfHeight * h,
                    shape.density);
            }

            return field.Count > 0 ? field : null;
        }
    }
}
