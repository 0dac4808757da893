using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Battleship grid painted on the driving range: five columns across and
    /// six rows deep, laid out from the tee toward the chosen target green,
    /// with the row depth and column width taken from the board's flag
    /// distance. The view only paints what the board records as struck and
    /// plays the matching effects.
    /// </summary>
    internal sealed class RangeBattleship
    {
        private const float LineWidth = 0.22f;
        private const float OutlineWidth = 0.35f;
        private const float OutlineInset = 0.6f;

        // Effect prefabs shared with the block-blast island.
        private const string EffectsPath = "LannoRex/BlockBlast/Effects/";
        private const float HitSize = 0.42f;
        private const float SunkSize = 0.38f;
        private const float SplashSize = 0.3f;
        private const float FireSize = 0.26f;
        private const float SunkStep = 0.3f;   // seconds between each burst

        private readonly DrivingRange _range;
        private readonly GameObject _root;
        private readonly Transform _lines;
        private readonly Transform _markers;
        private readonly Transform _burning;
        private RangePaint _paint;
        private RangePaint _markerPaint;
        private LannoRex.Core.BattleshipBoard _board;
        private Vector3 _mat;
        private Vector3 _forward;
        private Vector3 _right;
        private readonly Dictionary<int, GameObject> _fires = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, GameObject> _wrecks = new Dictionary<int, GameObject>();
        private readonly Dictionary<string, GameObject> _effects = new Dictionary<string, GameObject>();

        public RangeBattleship(DrivingRange range)
        {
            _range = range;
            _root = new GameObject("Battleship Grid");
            _root.transform.SetParent(range.transform, false);
            _lines = new GameObject("Lines").transform;
            _lines.SetParent(_root.transform, false);
            _markers = new GameObject("Markers").transform;
            _markers.SetParent(_root.transform, false);
            _burning = new GameObject("Burning").transform;
            _burning.SetParent(_root.transform, false);
            _root.SetActive(false);
        }

        /// <summary>
        /// Lay out the grid from the tee toward the target green at the range
        /// index and paint the board's recorded strikes; <see cref="Refresh"/>
        /// repaints the markers while the grid is shown.
        /// </summary>
        public void Show(LannoRex.Core.BattleshipBoard board, int rangeTarget)
        {
            Clear();
            _board = board;
            // The board is stored before the range check; if the check fails, the root stays
            // inactive from Clear, so Refresh does nothing.
            if (board == null || rangeTarget < 0 || rangeTarget >= _range.TargetGreens.Count) return;
            _mat = _range.Tee != null ? _range.Tee.position : _range.transform.position;
            _forward = _range.TargetGreens[rangeTarget].center - _mat; _forward.y = 0f;
            // A tee and green less than 1 m apart have no usable heading, so the grid falls back
            // to world forward rather than normalising a near-zero vector.
            _forward = _forward.sqrMagnitude > 1f ? _forward.normalized : Vector3.forward;
            // Forward turned a quarter-turn clockwise seen from above, so positive "across" lies
            // to the right when facing the green; forward (0,0,1) gives right (1,0,0).
            _right = new Vector3(_forward.z, 0f, -_forward.x);
            double flag = board.FlagDistanceMeters;
            float near = (float)LannoRex.Core.BattleshipGrid.NearEdge(flag);
            float far = near + (float)LannoRex.Core.BattleshipGrid.RowDepth(flag) * 6f;
            float cw = (float)LannoRex.Core.BattleshipGrid.ColumnWidth(flag);
            // The five columns are centred on the tee-to-green line; with a 10 m column width the
            // run spans -25 m to +25 m.
            float halfRun = cw * 5f * 0.5f;
            _paint = new RangePaint(_range.Ground);
            Material whitePaint = _paint.Paint("Grid Paint", new Color(0.93f, 0.93f, 0.9f));
            // Six lines (0..5) bound five columns, and below seven lines (0..6) bound six rows.
            for (int column = 0; column <= 5; column++)
            {
                float across = -halfRun + column * cw;
                _paint.Strip(_lines, "Column Line " + column, At(near, across), At(far, across), LineWidth, whitePaint);
            }
            for (int row = 0; row <= 6; row++)
            {
                float along = near + row * (float)LannoRex.Core.BattleshipGrid.RowDepth(flag);
                _paint.Strip(_lines, "Row Line " + row, At(along, -halfRun), At(along, halfRun), LineWidth, whitePaint);
            }
            _root.SetActive(true);
            Refresh();
        }

        /// <summary>Paint every recorded strike against the current board.</summary>
        public void Refresh()
        {
            // Markers and their paint are rebuilt from scratch on every call; Destroy takes effect
            // at the end of the frame.
            for (int i = _markers.childCount - 1; i >= 0; i--) Object.Destroy(_markers.GetChild(i).gameObject);
            _markerPaint?.Dispose(); _markerPaint = null;
            // Runs after the teardown, so a hidden grid or a missing board leaves no markers
            // behind.
            if (_board == null || !_root.activeSelf) return;
            _markerPaint = new RangePaint(_range.Ground);
            Material miss = _markerPaint.Paint("Miss Paint", new Color(0.95f, 0.95f, 0.92f));
            Material hit = _markerPaint.Paint("Hit Paint", new Color(0.8f, 0.12f, 0.1f));
            double flag = _board.FlagDistanceMeters;
            // The disc size is 12% of the smaller cell dimension, so discs fit inside a square
            // either way.
            float brush = Mathf.Min(
                (float)LannoRex.Core.BattleshipGrid.ColumnWidth(flag),
                (float)LannoRex.Core.BattleshipGrid.RowDepth(flag)) * 0.12f;
            for (int cell = 0; cell < 30; cell++)
            {
                LannoRex.Core.BattleshipCellState state = _board.State(cell);
                if (state == LannoRex.Core.BattleshipCellState.Unknown) continue;
                LannoRex.Core.BattleshipGrid.Center(flag, cell, out double a, out double c);
                _markerPaint.Disc(_markers,
                    (state == LannoRex.Core.BattleshipCellState.Hit ? "Hit " : "Miss ") + LannoRex.Core.BattleshipGrid.Name(cell),
                    At((float)a, (float)c), brush,
                    state == LannoRex.Core.BattleshipCellState.Hit ? hit : miss);
            }
            // A sunk ship is outlined in red and gets one wreck, kept until
            // the board is cleared.
            foreach (LannoRex.Core.BattleshipShip ship in _board.Ships)
            {
                if (!ship.IsSunk) continue;
                Outline(ship, flag, hit);
                // Refresh runs after every strike, so wrecks are keyed by the ship's first cell to
                // build each one once; they last until ClearBurning empties the dictionary.
                if (!_wrecks.ContainsKey(ship.Cells[0]))
                    _wrecks[ship.Cells[0]] = Wreck(ship, flag);
            }
            // A fire is started once per hit cell and is kept across repaints until the board is
            // cleared.
            float size = CellSize(flag);
            for (int cell = 0; cell < 30; cell++)
                if (_board.State(cell) == LannoRex.Core.BattleshipCellState.Hit
                    && !_fires.ContainsKey(cell))
                    _fires[cell] = Effect("ShipFire", OnSea(cell, flag), size * FireSize, true);
        }

        /// <summary>
        /// Play the effect for one strike against this hole's grid ("hit" /
        /// "sunk" / "fleet" / "miss"); a sunk ship bursts along its cells one
        /// after another.
        /// </summary>
        public void Strike(int cell, string outcome)
        {
            if (_board == null || !_root.activeSelf || cell < 0 || cell >= 30) return;
            double flag = _board.FlagDistanceMeters;
            float size = CellSize(flag);
            Vector3 sea = OnSea(cell, flag);
            if (outcome == "hit")
            {
                Effect("ShipHit", sea, size * HitSize, false);
                Effect("SeaSplash", sea, size * 0.3f, false);
            }
            else if (outcome == "sunk" || outcome == "fleet")
            {
                Effect("ShipHit", sea, size * HitSize, false);
                LannoRex.Core.BattleshipShip ship = null;
                foreach (LannoRex.Core.BattleshipShip candidate in _board.Ships)
                    foreach (int member in candidate.Cells)
                        if (member == cell && candidate.IsSunk) ship = candidate;
                GameObject sunk = Prefab("ShipSunk");
                if (ship == null || sunk == null) return;
                var blasts = _root.GetComponent<BattleshipBlasts>();
                // The burst scheduler is added to the root on the first sinking and reused
                // afterwards.
                if (blasts == null) blasts = _root.AddComponent<BattleshipBlasts>();
                // Bursts follow the ship's cell order, at 0.25 s, 0.55 s, 0.85 s and so on.
                for (int i = 0; i < ship.Cells.Count; i++)
                    blasts.Add(sunk, _burning, OnSea(ship.Cells[i], flag),
                        size * SunkSize, 0.25f + i * SunkStep);
            }
            else if (outcome == "miss")
            {
                Effect("SeaSplash", sea, size * 0.3f, false);
            }
        }

        public void Hide()
        {
            _root.SetActive(false);
            // Hide keeps the lines and markers; only the effects go, and Show rebuilds everything
            // anyway.
            ClearBurning();
        }
        public void Dispose()
        {
            Clear();
            // The root owns every child object, so destroying it removes the grid, the markers and
            // the effects together.
            if (_root != null) Object.Destroy(_root);
        }

        /// <summary>
        /// A sunk ship is outlined with the same red so it stands out from
        /// the plain hit discs: one line either side of its run and one at
        /// each end.
        /// </summary>
        private void Outline(LannoRex.Core.BattleshipShip ship, double distance, Material red)
        {
            float rowDepth = (float)LannoRex.Core.BattleshipGrid.RowDepth(distance);
            float cw = (float)LannoRex.Core.BattleshipGrid.ColumnWidth(distance);
            // Seeds lie beyond the valid column and row ranges, so the first cell always replaces
            // them.
            int left = 5, right = -1;
            int near = 6, far = -1;
            foreach (int cell in ship.Cells)
            {
                left = Mathf.Min(left, LannoRex.Core.BattleshipGrid.Column(cell));
                right = Mathf.Max(right, LannoRex.Core.BattleshipGrid.Column(cell));
                near = Mathf.Min(near, LannoRex.Core.BattleshipGrid.Row(cell));
                far = Mathf.Max(far, LannoRex.Core.BattleshipGrid.Row(cell));
            }
            float unknownStart = (float)LannoRex.Core.BattleshipGrid.NearEdge(distance);
            float along = unknownStart + near * rowDepth + OutlineInset;
            float beyond = unknownStart + (far + 1) * rowDepth - OutlineInset;
            // Column 0's left edge is -2.5 column widths, which is -halfRun, so outline edges line
            // up with the painted lines; the inset pulls each edge 0.6 m inside its cells. For
            // columns 1..2 with a 10 m width, the edges sit at -14.4 and 4.4.
            float across = (left - 2.5f) * cw + OutlineInset;
            float onward = (right + 1 - 2.5f) * cw - OutlineInset;
            string name = "Sunk " + LannoRex.Core.BattleshipGrid.Name(ship.Cells[0]);
            _markerPaint.Strip(_markers, name + " near", At(along, across), At(along, onward), OutlineWidth, red);
            _markerPaint.Strip(_markers, name + " far", At(beyond, across), At(beyond, onward), OutlineWidth, red);
            _markerPaint.Strip(_markers, name + " left", At(along, across), At(beyond, across), OutlineWidth, red);
            _markerPaint.Strip(_markers, name + " right", At(along, onward), At(beyond, onward), OutlineWidth, red);
        }

        // Effect prefabs are cached after the first load; a missing one
        // loads as null and is skipped.
        private GameObject Prefab(string name)
        {
            if (!_effects.TryGetValue(name, out GameObject asset))
                _effects[name] = asset = Resources.Load<GameObject>(EffectsPath + name);
            return asset;
        }

        private GameObject Effect(string name, Vector3 at, float scale, bool lasting)
        {
            GameObject asset = Prefab(name);
            if (asset == null) return null;
            GameObject effect = BattleshipBlasts.Spawn(asset, _burning, at, scale);
            // A lasting effect, a fire, is not timed out; it goes only when ClearBurning destroys
            // the children of _burning.
            if (!lasting) Object.Destroy(effect, 6f); // short effects are removed after six seconds
            return effect;
        }

        /// <summary>
        /// The smaller of a square's width and depth at this flag distance.
        /// </summary>
        private static float CellSize(double distance)
        {
            return Mathf.Min(
                (float)LannoRex.Core.BattleshipGrid.ColumnWidth(distance),
                (float)LannoRex.Core.BattleshipGrid.RowDepth(distance));
        }

        private Vector3 OnSea(int cell, double distance)
        {
            LannoRex.Core.BattleshipGrid.Center(distance, cell, out double a, out double c);
            Vector3 p = At((float)a, (float)c);
            // The effect is dropped onto the sampled ground height, so it sits on the terrain
            // rather than on the tee's plane.
            p.y = (float)_range.Ground.Sample(p.x, p.z).Height;
            return p;
        }

        /// <summary>
        /// A wreck model stretched over the sunk ship's run, from its first
        /// cell to its last, tilted and slowly sinking into the ground.
        /// </summary>
        private GameObject Wreck(LannoRex.Core.BattleshipShip ship, double distance)
        {
            GameObject asset = Resources.Load<GameObject>("LannoRex/BlockBlast/Island/Shipwreck");
            if (asset == null) asset = Resources.Load<GameObject>("LannoRex/BlockBlast/Island/Boat");
            if (asset == null || ship.Cells.Count == 0) return null;
            Vector3 near = OnSea(ship.Cells[0], distance);
            Vector3 far = OnSea(ship.Cells[ship.Cells.Count - 1], distance);
            Vector3 span = far - near; span.y = 0f;
            // The hull covers the first-to-last centre span plus 0.8 of a cell; for three cells 10
            // m apart, that is 20 + 8 = 28 m.
            float places = span.magnitude + CellSize(distance) * 0.8f;
            // A one-cell ship has no span, so it lies along the grid's forward.
            Vector3 heading = span.sqrMagnitude > 0.01f ? span.normalized : _forward;

            // The wreck is decoration only: its colliders are removed from
            // the copy, the prefab itself stays untouched.
            GameObject hull = Object.Instantiate(asset);
            foreach (Collider c in hull.GetComponentsInChildren<Collider>()) Object.Destroy(c);

            // Measure the copy at the origin, unrotated, to size it.
            hull.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Renderer[] renderers = hull.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) { Object.Destroy(hull); return null; }
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);

            // When the model's long side runs along x, it is turned 90° about y below so that side
            // runs along z, the wrapper's forward.
            bool lying = bounds.size.x >= bounds.size.z;
            // The 0.01 floor keeps a flat or empty-extent model from dividing by zero.
            float scale = places / Mathf.Max(0.01f, lying ? bounds.size.x : bounds.size.z);

            // The wrapper holds the hull with its bottom centre at the
            // origin, turned so its long side runs along the wrapper's
            // forward; the wrapper then takes one scale and one rotation.
            GameObject wreck = new GameObject("Wreck " + LannoRex.Core.BattleshipGrid.Name(ship.Cells[0]));
            wreck.transform.SetParent(_burning, false);
            hull.transform.SetParent(wreck.transform, false);
            Quaternion turn = lying ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            hull.transform.SetLocalPositionAndRotation(
                turn * -new Vector3(bounds.center.x, bounds.min.y, bounds.center.z), turn);
            wreck.transform.localScale = Vector3.one * scale;
            Vector3 middle = (near + far) * 0.5f;
            wreck.transform.SetPositionAndRotation(middle,
                Quaternion.LookRotation(heading, Vector3.up) * Quaternion.Euler(0f, 0f, 14f));
            SinkingWreck settle = wreck.AddComponent<SinkingWreck>();
            // Bounds were measured unscaled, so the height is multiplied by the wrapper's scale.
            settle.Settle(middle.y, bounds.size.y * scale);
            return wreck;
        }

        /// <summary>
        /// The burning ships go with the board: a new hole's strikes
        /// must not inherit the last one's fire.
        /// </summary>
        private void ClearBurning()
        {
            // Children are walked backwards because the loop destroys them while it iterates.
            for (int i = _burning.childCount - 1; i >= 0; i--) Object.Destroy(_burning.GetChild(i).gameObject);
            // The fires and wrecks were children of _burning, so their
            // entries go with them.
            _fires.Clear();
            _wrecks.Clear();
            // Pending bursts are dropped too, otherwise a sunk ship's remaining blasts would still
            // go off after the board changes.
            var blasts = _root.GetComponent<BattleshipBlasts>();
            if (blasts != null) blasts.Cancel();
        }

        private Vector3 At(float along, float across) { return _mat + _forward * along + _right * across; }

        private void Clear()
        {
            // The root is deactivated first, so a Refresh during teardown returns without
            // painting.
            _root.SetActive(false);
            ClearBurning();
            for (int i = _lines.childCount - 1; i >= 0; i--) Object.Destroy(_lines.GetChild(i).gameObject);
            for (int i = _markers.childCount - 1; i >= 0; i--) Object.Destroy(_markers.GetChild(i).gameObject);
            _paint?.Dispose(); _paint = null; _markerPaint?.Dispose(); _markerPaint = null;
            // Without a board, Refresh and Strike do nothing until the next Show.
            _board = null;
        }
    }

    /// <summary>
    /// Delayed bursts for a sunk ship, spawned one after another once their
    /// time has come.
    /// </summary>
    internal sealed class BattleshipBlasts : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<(float time, GameObject prefab,
            Transform parent, Vector3 where, float scale)> _due
            = new System.Collections.Generic.List<(float, GameObject, Transform, Vector3, float)>();

        public void Add(GameObject prefab, Transform parent, Vector3 where, float scale, float after)
        {
            _due.Add((Time.time + after, prefab, parent, where, scale));
        }

        // Drops every burst still waiting.
        public void Cancel() { _due.Clear(); }

        private void Update()
        {
            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = _due.Count - 1; i >= 0; i--)
            {
                if (Time.time < _due[i].time) continue;
                var blast = _due[i]; _due.RemoveAt(i);
                // A parent destroyed by ClearBurning compares equal to null under Unity's object
                // check, so a burst left behind is not spawned into nothing.
                if (blast.prefab != null && blast.parent != null)
                    Object.Destroy(Spawn(blast.prefab, blast.parent, blast.where, blast.scale), 6f);
            }
        }

        /// <summary>
        /// Instantiates an effect at the given point and scale; every
        /// particle system in it scales with the effect's hierarchy and is
        /// started.
        /// </summary>
        public static GameObject Spawn(GameObject prefab, Transform parent, Vector3 where, float scale)
        {
            GameObject effect = Object.Instantiate(prefab, parent);
            effect.transform.SetPositionAndRotation(where, Quaternion.identity);
            effect.transform.localScale = Vector3.one * scale;
            foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>())
            {
                var burst = system.main;
                // Hierarchy scaling makes the localScale set above shrink or grow the particles;
                // without it, the particles would ignore the effect's scale.
                burst.scalingMode = ParticleSystemScalingMode.Hierarchy;
                system.Play();
            }
            return effect;
        }
    }

    /// <summary>
    /// Lowers a wreck over five seconds, then stops.
    /// </summary>
    internal sealed class SinkingWreck : MonoBehaviour
    {
        private const float Seconds = 5f;
        private float _from, _to, _started;

        /// <summary>
        /// Sinks the wreck's base from 15% to 60% of its own height below
        /// the surface.
        /// </summary>
        public void Settle(float surface, float height)
        {
            // For a wreck 2 m tall, the base moves from 0.3 m to 1.2 m below the surface.
            _from = surface - height * 0.15f;
            _to = surface - height * 0.6f;
            _started = Time.time;
            Place(0f);
        }

        private void Update()
        {
            float done = Mathf.Clamp01((Time.time - _started) / Seconds);
            Place(done);
            // The component disables itself once the wreck has settled, so Update stops running.
            if (done >= 1f) enabled = false;
        }

        // Eases out: sinks quickly at first, then slows to rest.
        private void Place(float done)
        {
            Vector3 p = transform.position;
            // Quadratic ease-out: at halfway through (0.5), the wreck has covered 75% of the drop.
            p.y = Mathf.Lerp(_from, _to, 1f - (1f - done) * (1f - done));
            transform.position = p;
        }
    }
}
