using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// A grid drawn over the putting surface around the cup, carrying the
    /// downhill direction of the ground at every corner so the material can show
    /// the slope. It is built from the ground under the hole, reaching out from
    /// the cup over every connected cell of green, and is shown while the ball
    /// rests on the green.
    /// </summary>
    public sealed class GreenGrid : MonoBehaviour
    {
        /// <summary>Side of a cell, in metres.</summary>
        private const float Cell = 0.5f;

        /// <summary>How far out from the cup the grid reaches, in metres.</summary>
        private const float Reach = 48f;

        /// <summary>Height the lines are drawn above the ground, so the green's own surface does not hide them.</summary>
        private const float Lift = 0.035f;

        [SerializeField] private HoleController hole;

        [Tooltip("Optional: the grid waits for the ball to stop before it follows it onto the green.")]
        [SerializeField] private ShotController controller;

        [Tooltip("A material of the LannoRex/GreenGrid shader (made by the scene builder). No material, no grid.")]
        [SerializeField] private Material material;

        // Global positions of the cup and the ball, read by the grid's shader.
        private static readonly int s_cup = Shader.PropertyToID("_GreenGridCup");
        private static readonly int s_ball = Shader.PropertyToID("_GreenGridBall");
        /// <summary>
        /// This is a point far off any course, used while there is no cup or ball to show.
        /// </summary>
        private static readonly Vector4 s_nowhere = new(1_000_000f, 0f, 1_000_000f, 0f);
        private GameObject _grid;
        private Mesh _mesh;
        private Vec3 _builtFor;
        private IGround _builtOn;

        // The chip under the on-screen key row.
        private Button _button;

        /// <summary>When the grid next checks whether to show.</summary>
        private float _nextLook;

        /// <summary>The mode, remembered when there is no app to hold the settings.</summary>
        private GreenGridMode? _mode;

        /// <summary>Whether the grid is on screen.</summary>
        public bool IsShown => _grid != null && _grid.activeSelf;

        /// <summary>How many cells the grid currently has — zero until a green has been read.</summary>
        public int CellCount { get; private set; }

        /// <summary>The steepest slope found at the grid's corners. Zero while the grid is empty.</summary>
        public float SteepestSlope { get; private set; }

        private void OnEnable()
        {
            // Both shader positions are parked far away until the first refresh, so nothing is
            // drawn around a stale cup or ball.
            Shader.SetGlobalVector(s_cup, s_nowhere);
            Shader.SetGlobalVector(s_ball, s_nowhere);
            if (hole != null)
            {
                hole.StateChanged += Refresh;
                hole.Restarted += HandleRestarted;
            }
        }

        private void Start()
        {
            var document = Object.FindFirstObjectByType<UIDocument>();
            _button = document != null && document.rootVisualElement != null ? document.rootVisualElement.Q<Button>("grid-toggle") : null;
            if (_button != null)
            {
                _button.clicked += Toggle;
                // The chip is marked absent when no grid can ever be drawn.
                _button.EnableInClassList("chip-button--absent", hole == null || material == null);
            }

            Refresh();
        }

        private void OnDisable()
        {
            if (_button != null) _button.clicked -= Toggle;
            _button = null;
            if (hole != null)
            {
                hole.StateChanged -= Refresh;
                hole.Restarted -= HandleRestarted;
            }

            // The grid is hidden on disable, so it is not left on screen while it stops
            // refreshing.
            if (_grid != null) _grid.SetActive(false);
        }

        private void OnDestroy()
        {
            // The mesh is made at runtime and is not freed with the object, so it is destroyed
            // here.
            if (_mesh != null) Destroy(_mesh);
            if (_grid != null) Destroy(_grid);
        }

        private void Update()
        {
            // The key is ignored while gameplay keys are blocked.
            if (!GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.GreenGrid)) Toggle();

            if (IsShown) KeepBallClear();

            // The ball's lie is not announced, so the grid checks every 0.3 s.
            if (Time.unscaledTime >= _nextLook)
            {
                // Unscaled time keeps the check running while the game's time scale is zero.
                _nextLook = Time.unscaledTime + 0.3f;
                Refresh();
            }
        }

        /// <summary>Turn the grid on or off — what the key does, and what the chip in the key row does.</summary>
        public void Toggle()
        {
            var app = controller != null ? controller.App : null;
            var mode = GreenGridModes.Toggled(IsShown);

            // Settings are applied only when the mode really changes. Without an app, the mode is
            // kept in _mode.
            if (app != null && app.Settings != null && app.Settings.greenGrid != mode)
            {
                var changed = app.Settings.Clone();
                changed.greenGrid = mode;
                app.ApplySettings(changed);
            }
            else if (app == null) _mode = mode;

            Refresh();
        }

        /// <summary>The grid mode from the app's settings, or the remembered one when there are none.</summary>
        private GreenGridMode Mode => controller != null && controller.App != null && controller.App.Settings != null
            ? controller.App.Settings.greenGrid : _mode.GetValueOrDefault();

        private void HandleRestarted() { Refresh(); }

        /// <summary>
        /// Works out whether to show, and rebuilds when the cup has moved or the
        /// ground under it has changed.
        /// </summary>
        private void Refresh()
        {
            if (hole == null || material == null) return;

            // The grid is only shown for a ball at rest on the green.
            bool rolling = controller != null && controller.IsBallMoving;
            // After the ball is holed out, the grid is hidden whatever the mode.
            bool shown = !hole.IsHoledOut
                && GreenGridModes.Shows(Mode, !rolling && hole.Lie == SurfaceType.Green);

            if (_button != null) _button.EnableInClassList("chip-button--on", shown);

            if (!shown)
            {
                if (_grid != null) _grid.SetActive(false);
                return;
            }

            var cup = hole.CupPosition;
            var ground = hole.Ground;
            // The grid is rebuilt for a new ground, or when the cup moves by more than 5 cm.
            // Smaller moves keep the existing mesh.
            if (_grid == null || ground != _builtOn || (cup - _builtFor).Magnitude > 0.05) Build(ground, cup);

            // Build can return with no cells and leave the previous mesh behind, so the grid is
            // shown only when the last build found cells.
            if (_grid != null) _grid.SetActive(CellCount > 0);
            Shader.SetGlobalVector(s_cup, new Vector4((float)cup.X, (float)cup.Y, (float)cup.Z, 0f));
            KeepBallClear();
        }

        /// <summary>Passes the ball's position to the shader.</summary>
        private void KeepBallClear()
        {
            // Without a ball object, the ball position held by the hole is used.
            var contact = controller != null && controller.Ball != null
                ? controller.Ball.ContactPoint
                : VectorConversions.ToUnity(hole.BallPosition);
            Shader.SetGlobalVector(s_ball, new Vector4(contact.x, contact.y, contact.z, 0f));
        }

        /// <summary>
        /// Builds the grid mesh around the cup. A breadth-first scan from the
        /// cup's cell collects every connected cell of green within reach; each
        /// collected cell becomes a quad whose corners carry their world position
        /// and the ground's downhill direction.
        /// </summary>
        private void Build(IGround ground, Vec3 cup)
        {
            _builtOn = ground;
            _builtFor = cup;

            // With Cell 0.5 and Reach 48, half is 96. That gives side = 193 corners and 192 cells
            // per row, and the cup's cell is (96, 96).
            int half = Mathf.CeilToInt(Reach / Cell);
            int side = 2 * half + 1;
            // The origin sits half a grid away from the cup, so corner (96, 96) lands exactly on
            // the cup.
            float originX = (float)cup.X - half * Cell;
            float originZ = (float)cup.Z - half * Cell;

            var inside = new bool[side, side];
            var queue = new Queue<Vector2Int>();
            var cupCell = new Vector2Int(half, half);
            // This early return keeps _builtOn and _builtFor, so an off-green cup is not sampled
            // again until the cup or the ground changes.
            if (ground.Sample(cup.X, cup.Z).Surface != SurfaceType.Green)
            {
                // A cup off the green has no green to read.
                CellCount = 0;
                return;
            }

            inside[half, half] = true;
            queue.Enqueue(cupCell);

            var ordD = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                foreach (var d in ordD)
                {
                    var n = c + d;
                    // Cells run from 0 to side - 2 on each axis, because cell x uses corners x and
                    // x + 1. A neighbour at side - 1 would have no far corner.
                    if (n.x < 0 || n.y < 0 || n.x >= side - 1 || n.y >= side - 1) continue;
                    // The arrays are indexed [z, x], where Vector2Int.y holds the z cell.
                    if (inside[n.y, n.x]) continue;
                    // Each neighbour is tested at the centre of its cell, not at a corner.
                    double x = originX + (n.x + 0.5) * Cell;
                    double z = originZ + (n.y + 0.5) * Cell;
                    if (ground.Sample(x, z).Surface != SurfaceType.Green) continue;
                    inside[n.y, n.x] = true;
                    queue.Enqueue(n);
                }
            }

            // The grid is shared: where four cells meet, one point carries all four.
            var cornerIndex = new int[side, side];
            for (int z = 0; z < side; z++)
                for (int x = 0; x < side; x++) cornerIndex[z, x] = -1;

            var vertices = new List<Vector3>();
            var world = new List<Vector2>();
            var downhill = new List<Vector2>();
            var triangles = new List<int>();
            float steepest = 0f;
            // Each corner is sampled and stored once, so neighbouring cells share a corner instead
            // of each adding its own copy.
            int Corner(int ax, int az)
            {
                if (cornerIndex[az, ax] >= 0) return cornerIndex[az, ax];
                double x = originX + ax * Cell;
                double z = originZ + az * Cell;
                var s = ground.Sample(x, z);
                var n = s.Normal;
                // The upright part of the normal is held at 0.2 or more, so a near-vertical normal
                // cannot blow up the division. Each part of fall is then at most 5.
                double vertical = System.Math.Max(0.2, n.Y);
                // The normal's horizontal part over its upright part gives the ground's slope. On
                // a flat green it is (0, 0), and a 0.02 tilt gives about 0.02.
                var fall = new Vector2((float)(n.X / vertical), (float)(n.Z / vertical));
                steepest = Mathf.Max(steepest, fall.magnitude);
                cornerIndex[az, ax] = vertices.Count;
                vertices.Add(new Vector3((float)x, (float)s.Height + Lift, (float)z));
                world.Add(new Vector2((float)x, (float)z));
                downhill.Add(fall);
                return cornerIndex[az, ax];
            }

            int cells = 0;
            for (int z = 0; z < side - 1; z++)
                for (int x = 0; x < side - 1; x++)
                {
                    if (!inside[z, x]) continue;
                    int a = Corner(x, z);
                    int b = Corner(x + 1, z);
                    int c = Corner(x + 1, z + 1);
                    int d = Corner(x, z + 1);
                    // Both triangles are wound clockwise as seen from above, so they face upward
                    // in Unity.
                    triangles.Add(a); triangles.Add(d); triangles.Add(c);
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    cells++;
                }

            CellCount = cells;
            SteepestSlope = steepest;
            if (cells == 0) return;

            if (_mesh == null) _mesh = new Mesh { name = "Green Grid" };
            _mesh.Clear();
            // At these constants there are at most 193 × 193 = 37,249 corners, so UInt16 indices
            // are used. Raising Reach or shrinking Cell can cross the 65,000 limit.
            _mesh.indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            _mesh.SetVertices(vertices);
            _mesh.SetUVs(0, world);
            _mesh.SetUVs(1, downhill);
            _mesh.SetTriangles(triangles, 0);
            _mesh.RecalculateBounds();

            if (_grid == null)
            {
                _grid = new GameObject("Green Grid");
                _grid.transform.SetParent(transform, false);
                var filter = _grid.AddComponent<MeshFilter>();
                filter.sharedMesh = _mesh;
                var meshRenderer = _grid.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
            }
            // The vertices already hold world positions, so the grid object is reset to the world
            // origin with no rotation or scale.
            _grid.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            _grid.transform.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Applies the ground-detail settings: which green edges the terrain painting
    /// wants, and whether sand raking is shown.
    /// </summary>
    public static class GroundLook
    {
        /// <summary>Read the settings and pass them on to the ground painters.</summary>
        /// <remarks>
        /// With no settings, no green edges are wanted and sand raking is shown.
        /// </remarks>
        public static void Follow(LannoRexSettings settings)
        {
            // With no settings, no green edges are wanted and sand raking is shown.
            TerrainPainting.EdgesWanted = settings != null ? settings.greenEdges : GreenEdges.Soft;
            SandRaking.Shown = settings == null || settings.groundDetail == GroundDetail.Detailed;
        }
    }
}
