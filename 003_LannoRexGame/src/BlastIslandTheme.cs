/*
 * Holds the per-level island palettes, loads and places the shared kingdom art, and animates the
 * launch slingshot. BlastIslandTheme turns hex strings into Unity colours once, when its static
 * table is built, and For picks one entry by level. BlastKingdomArt loads Resources prefabs
 * through a cache and fits each instance into a target box; Scenery uses that to lay out a
 * mirrored courtyard over two generated floor quads. BlastSlingshot is built hidden, Place shows
 * it and resets it, Release records the release time, and Tick is called with the projectile's
 * world position to drag the pouch and bands. FlightPosition shapes the projectile's early path so
 * it starts from the pouch.
 */
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Island palette for one level of the mini-game: land, water, timber, stone and sky colours,
    /// plus the landmark and cliff layout used to dress the scene.
    /// </summary>
    public sealed class BlastIslandTheme
    {
        /// <summary>Sky backdrop -- a vertical gradient for the Sunset lookout and Twilight skull coast themes.</summary>
        public bool GradientSky => ReferenceEquals(this, Themes[3]) || ReferenceEquals(this, Themes[6]);

        public readonly string Name;              // unique per level -- the chip's banner
        public readonly string Landmark;          // silhouette the centrepiece castle is built over
        public readonly Color Ground;
        public readonly Color DeepWater;
        public readonly Color ShallowWater;
        public readonly Color Timber;
        public readonly Color Stone;
        public readonly Color Horizon;
        public readonly Color Zenith;
        public readonly Color Clouds;
        public readonly int Cliffs;               // outcropping stacks around the harbor
        public readonly float CliffHeight;

        /// <summary>
        /// Colour arguments are six-digit hex strings without a leading hash; each one is parsed
        /// here, once per theme, so the Color fields never change afterwards.
        /// </summary>
        private BlastIslandTheme(string name, string landmark, string ground, string deep, string shallow,
            string timber, string stone, string horizon, string zenith, string clouds,
            int cliffs, float height)
        {
            Name = name; Landmark = landmark;
            Ground = Hex(ground); DeepWater = Hex(deep); ShallowWater = Hex(shallow);
            Timber = Hex(timber); Stone = Hex(stone);
            Horizon = Hex(horizon); Zenith = Hex(zenith); Clouds = Hex(clouds);
            Cliffs = cliffs; CliffHeight = height;
        }

        private static Color Hex(string value)
        {
            // The "#" is added here so the table below can list bare hex digits. The parse result
            // is not checked, so the returned colour is whatever the out parameter holds.
            ColorUtility.TryParseHtmlString("#" + value, out Color color);
            return color;
        }

        // One island per level.
        private static readonly BlastIslandTheme[] Themes =
        {
            new BlastIslandTheme("Sunlit castaway beach", "Boat", "FFF4DC", "168AA6", "75DDD6",
                "FFF2D2", "B7C6BF", "9BE9F5", "2D9FDB", "FFFFFF", 1, 10f),
            new BlastIslandTheme("Jungle timber camp", "Cabin", "7FA65D", "195E64", "56A99A",
                "BBA076", "7C9781", "B6E2D2", "3F9DAA", "E7F4DD", 3, 16f),
            new BlastIslandTheme("Waterfall cliffs", "Waterfall", "D6D5BE", "236CA1", "70C8DE",
                "E1D7B7", "A7B8CA", "B9E6FF", "4483CC", "FFFFFF", 4, 30f),
            new BlastIslandTheme("Sunset lookout islands", "Flag", "F4C8A0", "66549A", "C297BC",
                "F3BE8F", "C5ADB9", "F4B98E", "6267B2", "FBE0CC", 2, 12f),
            new BlastIslandTheme("Pirate trading harbor", "Shipwreck", "D3BA8B", "246D80", "68B3B7",
                "BF9877", "A8AAA4", "C8DFE0", "5396B1", "FFF1DB", 1, 13f),
            new BlastIslandTheme("Jade temple lagoon", "Pavilion", "90B695", "246F68", "78C9AC",
                "D4CC9A", "77AC9B", "B5E7D8", "418B9E", "E2F5E9", 2, 18f),
            new BlastIslandTheme("Twilight skull coast", "SkullRock", "A6A6BB", "303E70", "717EA8",
                "B7ACAA", "8793B4", "ABA2CE", "323D78", "C8C6E6", 2, 24f),
            new BlastIslandTheme("Royal island citadel", "Tower", "E8D5AD", "225A91", "6AB8D2",
                "F4D49E", "D7D3BC", "D3E6F7", "5C99CF", "FFF4DB", 2, 20f),
        };

        /// <summary>Island for a given level. Clamped so a level past the last one
        /// degrades to the last theme rather than an IndexOutOfRange.</summary>
        public static BlastIslandTheme For(int level) => Themes[Mathf.Clamp(level, 0, Themes.Length - 1)];
    }

    /// <summary>
    /// Block Blast's shared kingdom asset source. Every world uses the same castle pieces;
    /// differences come from colour/material themes and the active level's castle rather than
    /// from separate hand-built prefabs.
    /// </summary>
    public sealed class BlastKingdomArt
    {
        /// <summary>
        /// Resources-relative folder: every prefab and material name below is appended to this,
        /// e.g. "Grass" loads LannoRex/BlockBlast/Kingdom/Grass.
        /// </summary>
        public const string Path = "LannoRex/BlockBlast/Kingdom/";
        /// <summary>
        /// Cache keyed by piece name. A failed load is stored too, as null, so a missing asset is
        /// looked up in Resources only once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, GameObject> _prefabs =
            new System.Collections.Generic.Dictionary<string, GameObject>();

        /// <summary>
        /// Uses the StonePillar prefab as the probe for whether the kingdom asset set exists; the
        /// lookup also fills the cache.
        /// </summary>
        public bool Available => Prefab("StonePillar") != null;

        private GameObject Prefab(string name)
        {
            if (!_prefabs.TryGetValue(name, out GameObject prefab))
                _prefabs[name] = prefab = Resources.Load<GameObject>(Path + name);
            return prefab;
        }
        public static Material Material(string name)
        {
            return Resources.Load<Material>(Path + name);
        }

        public Transform Model(Transform parent, string name, Vector3 position, Vector3 size,
            bool fit = false, bool align = false, bool ground = false)
        {
            // Picks the dominant axis of a box; ties go to x, then y. For a size of (13, 26, 13)
            // it returns up.
            Vector3 Axis(Vector3 v) => v.x >= v.y && v.x >= v.z ? Vector3.right
                : (v.y >= v.z ? Vector3.up : Vector3.forward);
            GameObject prefab = Prefab(name);
            // A piece without an asset yields null; the caller skips it rather than failing the whole scene build.
            if (prefab == null) return null;
            GameObject model = Object.Instantiate(prefab);
            model.name = "Kingdom " + name;
            // Bounds are measured with the instance at the world origin and unrotated, so they
            // describe the prefab's own extent and centre offset.
            model.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Bounds bounds = BoundsOf(model);
            if (align)
            {
                // With align, the model's longest axis is turned onto the target size's longest
                // axis before measuring again. A flat plank laid along x can then fill a tall box,
                // for example.
                model.transform.rotation = Quaternion.FromToRotation(Axis(bounds.size), Axis(size));
                bounds = BoundsOf(model);
            }
            // The empty root carries the requested position and scale; the model below it is
            // offset by its bounds centre, so the root's origin sits at the visual centre of the
            // piece.
            Transform root = new GameObject(name).transform;
            root.SetParent(parent, false);
            root.localPosition = position;
            model.transform.SetParent(root, false);
            model.transform.localPosition = -bounds.center;
            // The 0.01 floor keeps a flat model (zero thickness on one axis) from dividing by
            // zero.
            Vector3 ratio = new Vector3(size.x / Mathf.Max(0.01f, bounds.size.x),
                size.y / Mathf.Max(0.01f, bounds.size.y), size.z / Mathf.Max(0.01f, bounds.size.z));
            // fit stretches each axis to the box. Otherwise the smallest ratio scales uniformly so
            // the whole model fits inside. Bounds (1, 1, 1) into (2.15, .24, .55) give (2.15, .24,
            // .55) with fit, or .24 on every axis without it.
            root.localScale = fit ? ratio : Vector3.one * Mathf.Min(ratio.x, ratio.y, ratio.z);
            // Grounding replaces position.y with half the scaled height, so the model's bottom
            // rests on the parent's y = 0 plane; callers' y values are ignored in this case.
            if (ground)
                root.localPosition = new Vector3(position.x,
                    bounds.size.y * root.localScale.y * 0.5f, position.z);
            return root;
        }
        private static Bounds BoundsOf(GameObject go)
        {
            // Expects at least one Renderer under the object, since the first one seeds the union;
            // every renderer's world bounds are then merged.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
            return bounds;
        }

        /// <summary>
        /// Builds a single upward-facing quad in the XZ plane, centred on its own origin and then
        /// moved to at. The mesh goes into owned so its lifetime stays with the caller's list.
        /// </summary>
        private void Floor(Transform parent, string name, Vector3 at, Vector2 size, Material material,
            float tile, System.Collections.Generic.List<Object> owned)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = new[] { new Vector3(-size.x / 2, 0, -size.y / 2),
                new Vector3(-size.x / 2, 0, size.y / 2), new Vector3(size.x / 2, 0, size.y / 2),
                new Vector3(size.x / 2, 0, -size.y / 2) };
            // UVs count tile-sized world units, so the texture repeats every tile units. The 600 ×
            // 600 meadow with tile 3 runs UVs from 0 to 200.
            mesh.uv = new[] { Vector2.zero, new Vector2(0, size.y / tile), new Vector2(size.x / tile, size.y / tile),
                new Vector2(size.x / tile, 0) };
            // Winding 0-1-2 and 0-2-3 runs clockwise seen from above, which Unity treats as the
            // front face, so the normal points up.
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); owned.Add(mesh);
            Transform floor = RangeGameProps.Part(parent, name, mesh, material);
            floor.localPosition = at;
        }
        /// <summary>
        /// Lays out the kingdom around the origin with +z running away from the courtyard. scale
        /// widens the x and z placement, and only bricks also widen in x, so heights stay fixed.
        /// Pieces whose prefab is missing come back null from Model and are silently absent.
        /// </summary>
        public void Scenery(Transform parent, System.Collections.Generic.List<Object> owned, float scale = 1f)
        {
            // Every piece is grounded, so the y in each at below has no effect on the final
            // height.
            Transform Place(string name, Vector3 at, Vector3 size, bool fit = false)
                => Model(parent, name, new Vector3(at.x * scale, at.y, at.z * scale),
                    name == "Brick" ? new Vector3(size.x * scale, size.y, size.z) : size, fit, ground: true);
            // Two meadow blocks with the footpath pulled flat: this low angle showed the old
            // court floor as a dark rectangular slab, unlike the reference's open green course.
            Floor(parent, "Kingdom meadow", new Vector3(0f, -0.06f, 30f), new Vector2(600, 600), Material("Grass"), 3f, owned);
            // The paving sits slightly above the meadow (-0.025 against -0.06), which keeps the
            // two coplanar-ish quads from flickering against each other.
            Floor(parent, "Courtyard paving", new Vector3(0f, -0.025f, 2f * scale),
                new Vector2(38, 17) * scale, Material("Pavement"), 3f, owned);
            // Seventeen bricks (x from -8 to 8) at 2.2 spacing, each 2.15 wide and stretched with
            // fit, leave a 0.05 gap between neighbours along z = -6.5.
            for (int x = -8; x <= 8; x++) Place("Brick", new Vector3(x * 2.2f, .12f, -6.5f), new Vector3(2.15f, .24f, .55f), true);
            // side takes only -1 and 1, so everything in this block is mirrored across x = 0.
            for (int side = -1; side <= 1; side += 2)
            {
                Place("Tower", new Vector3(28 * side, 13, 34), new Vector3(13, 26, 13));
                Place("Tower", new Vector3(47 * side, 10, 62), new Vector3(13, 20, 13));
                Place("Banner", new Vector3(18.2f * side, 4, 4), new Vector3(3, 8, 3));
                Place("Barrel", new Vector3(18 * side, .85f, -4), new Vector3(1.5f, 1.7f, 1.5f));
                Place("Cannon", new Vector3(23 * side, 1.5f, 12), new Vector3(4, 3, 4));
                // Five rows per side step 12 further back (z = 10 to 58) and 4 further out,
                // alternating Tree and TreeTall, with a cliff behind and a bush in front of each
                // tree.
                for (int i = 0; i < 5; i++)
                {
                    float z = 10 + i * 12;
                    Place(i % 2 == 0 ? "Tree" : "TreeTall", new Vector3(side * (27 + i * 4), 7 + i, z), new Vector3(15, 14 + i * 2, 15));
                    Place("Cliff", new Vector3(side * (42 + i * 4), 3, z + 7), new Vector3(16, 9, 15));
                    Place("Bush", new Vector3(side * (20 + i * 1.2f), 1.2f, z - 2), new Vector3(4, 2.4f, 4));
                }
                // Seven flower clumps per side; rocks go only on even i, giving four per side.
                for (int i = 0; i < 7; i++)
                {
                    Place("Flowers", new Vector3(side * (15 + i * .7f), .35f, -7 + i * 2.2f), new Vector3(1.7f, .7f, 1.7f));
                    if (i % 2 == 0) Place("Rock", new Vector3(side * (20 + i), .5f, i * 3), new Vector3(2.5f, 1, 2));
                }
            }
            for (int i = -4; i <= 4; i++) Place("Bush", new Vector3(i * 5.5f, 1.7f, 40), new Vector3(6.5f, 3.4f, 5));
            Place("Tower", new Vector3(0, 17, 78), new Vector3(16, 34, 16));
            // C# remainder keeps the sign, so odd negative i give -1: i = -3 and -1 sit at z 59, i
            // = 1 and 3 at z 69, and even i at 64. All odd i, negative or not, get TreeTall.
            for (int i = -3; i <= 3; i++)
                Place(i % 2 == 0 ? "Tree" : "TreeTall", new Vector3(i * 14, 10, 64 + (i % 2) * 5), new Vector3(17, 20, 17));
            for (int i = -3; i <= 3; i++) { Place("Bush", new Vector3(i * 5.5f, 1.4f, 16), new Vector3(6, 2.8f, 4)); Place("Flowers", new Vector3(i * 5.5f + 2, .5f, 12), new Vector3(2.8f, 1, 2.8f)); }
        }
    }
    /// <summary>
    /// Low-poly wooden slingshot standing where the golfer drives from. Its leather pouch and
    /// stretched bands follow the ball out of the cradle when the shot is released.
    /// </summary>
    public sealed class BlastSlingshot
    {
        /// <summary>
        /// _root is the whole assembly; _pouch is the leather cradle that moves during a shot.
        /// </summary>
        private readonly Transform _root, _pouch;
        private readonly LineRenderer _left, _right;
        /// <summary>
        /// Resting pouch centre in the slingshot's local space, behind the fork (which sits near z
        /// .45) and at fork-tip height.
        /// </summary>
        private readonly Vector3 _loaded = new Vector3(0, 2.15f, -1.55f);
        // Half the width of the V's mouth.
        private const float ForkHalfWidth = 1.35f;
        /// <summary>
        /// -1 means not released; otherwise the Time.time of Release, from which Tick measures the
        /// animation phase.
        /// </summary>
        private float _released = -1f;
        public Transform Root => _root;
        public Vector3 LoadedPosition => _root.TransformPoint(_loaded);

        public BlastSlingshot(Transform parent, BlastCastleArt art, System.Collections.Generic.List<Object> owned)
        {
            _root = new GameObject("Block Blast slingshot").transform;
            _root.SetParent(parent, false);
            // Seven planks at .7 spacing, each .67 wide, form the launch deck.
            for (int i = -3; i <= 3; i++)
                art.Box(_root, "Launch deck plank", new Vector3(i * .7f, -.12f, 0),
                    new Vector3(.67f, .24f, 4.8f), art.Wood);
            for (int side = -1; side <= 1; side += 2)
            {
                Beam(art, "Deck cross brace", new Vector3(side * 1.7f, -.25f, -2), new Vector3(side * 1.7f, -.25f, 2), .28f, art.Grain);
                Beam(art, "Splayed foot", new Vector3(side * .85f, .05f, .95f), new Vector3(0, .9f, .45f), .36f, art.Wood);
                Beam(art, "Carved fork", new Vector3(0, .8f, .45f), new Vector3(side * ForkHalfWidth, 2.25f, .45f), .36f, art.Wood);
                art.Box(_root, "Red fork binding", new Vector3(side * ForkHalfWidth, 2.18f, .45f), new Vector3(.46f, .38f, .46f), art.Red).localRotation = Quaternion.Euler(0, 0, -side * 32);
                BlastCastleArt.Ball(_root, "Brass fork pin", new Vector3(side * ForkHalfWidth, 2.25f, .19f), Vector3.one * .18f, art.Gold);
            }
            Beam(art, "Launcher stock", new Vector3(0, 0, .45f), new Vector3(0, 1.2f, .45f), .5f, art.Wood);
            _pouch = new GameObject("Leather ball pouch").transform;
            _pouch.SetParent(_root, false);
            Mesh leather = CradleMesh();
            owned.Add(leather);
            _pouch.gameObject.AddComponent<MeshFilter>().sharedMesh = leather;
            // Copies the iron material so changing its colour does not affect other users of
            // art.Iron; the copy is added to owned for the caller to destroy.
            Material pouchMaterial = new Material(art.Iron) { name = "Slingshot brown leather" };
            pouchMaterial.SetColor("_BaseColor", new Color(.30f, .13f, .065f));
            owned.Add(pouchMaterial);
            _pouch.gameObject.AddComponent<MeshRenderer>().sharedMaterial = pouchMaterial;
            LineRenderer pouchRim = new GameObject("Pouch stitched rim").AddComponent<LineRenderer>();
            pouchRim.transform.SetParent(_pouch, false);
            pouchRim.sharedMaterial = art.Cream;
            pouchRim.useWorldSpace = false;
            pouchRim.loop = true;
            pouchRim.widthMultiplier = .012f;
            var rimPositions = new System.Collections.Generic.List<Vector3>();
            // The rim traces the pocket's edge just outside the outer shell (.392 against .39).
            // The edges run bottom, right, top, then left, and the last left step stops short of
            // the start point because loop closes it. That makes 25 + 12 + 24 + 11 = 72 points.
            for (int i = 0; i <= 24; i++) rimPositions.Add(CradlePoint(-85f + i * 170f / 24f, -65f, .392f));
            for (int i = 1; i <= 12; i++) rimPositions.Add(CradlePoint(85f, -65f + i * 75f / 12f, .392f));
            for (int i = 1; i <= 24; i++) rimPositions.Add(CradlePoint(85f - i * 170f / 24f, 10f, .392f));
            for (int i = 1; i < 12; i++) rimPositions.Add(CradlePoint(-85f, 10f - i * 75f / 12f, .392f));
            pouchRim.positionCount = rimPositions.Count;
            pouchRim.SetPositions(rimPositions.ToArray());
            _left = Band("Left stretched band", art.Red);
            _right = Band("Right stretched band", art.Red);
            // Kept hidden until Place gives it a tee position and direction.
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// A box centred between from and to, as tall as their distance, turned so its local up
        /// runs from from to to. The stock from (0, 0, .45) to (0, 1.2, .45) becomes a 1.2-tall box
        /// at (0, .6, .45) with no rotation.
        /// </summary>
        private void Beam(BlastCastleArt art, string name, Vector3 from, Vector3 to, float width,
            Material material)
            => art.Box(_root, name, (from + to) * .5f, new Vector3(width, (to - from).magnitude, width), material)
                .localRotation = Quaternion.FromToRotation(Vector3.up, to - from);

        /// <summary>Three points give the bands a real V-shaped stretch rather than one straight,
        /// unrealistically taut line from a weightless-looking pouch.</summary>
        private LineRenderer Band(string name, Material material)
        {
            var b = new GameObject(name);
            b.transform.SetParent(_root, false);
            var l = b.AddComponent<LineRenderer>();
            l.sharedMaterial = material;
            l.useWorldSpace = false;
            l.positionCount = 3;
            l.startWidth = l.endWidth = .13f;
            l.numCapVertices = 4;
            l.numCornerVertices = 3;
            return l;
        }
        /// <summary>
        /// forward must be non-zero for LookRotation. Reload runs after activation because Tick
        /// does nothing while the root is inactive.
        /// </summary>
        public void Place(Vector3 tee, Vector3 forward)
        {
            _root.SetPositionAndRotation(tee, Quaternion.LookRotation(forward));
            _root.gameObject.SetActive(true);
            Reload();
        }
        public void Release() => _released = Time.time;
        public void Reload()
        {
            // Clears the release and the captured fork crossing, and restarts travel tracking from
            // the rest position. The closing Tick snaps pouch and bands back to rest.
            _released = -1f;
            _previousProjectile = _loaded;
            _pouchAtFork = null;
            _releaseRotation = Quaternion.identity;
            Tick();
        }
        private Vector3 _previousProjectile;
        /// <summary>
        /// Null until the projectile first crosses the fork plane (local z .2); after that the
        /// pouch stays pinned at the crossing point.
        /// </summary>
        private Vector3? _pouchAtFork;
        private Quaternion _releaseRotation = Quaternion.identity;
        public void Tick(Vector3? projectile = null)
        {
            // Hidden slingshots are skipped, which also makes Tick calls after Hide harmless.
            if (!_root.gameObject.activeSelf) return;
            float phase = _released < 0f ? -1f : Time.time - _released;
            Vector3 pouch = _loaded;
            Quaternion rotation = Quaternion.identity;
            if (phase >= 0f)
            {
                // Once the projectile is in pocket space, it visibly carries the pouch and its
                // accumulated follow-through. Moving the contact point to the fork plane instead
                // makes a fast swing step outward before snapping back into the V.
                pouch = Vector3.Lerp(_loaded, new Vector3(0, 2.15f, .2f), Mathf.Clamp01(phase / .12f));
                if (projectile.HasValue)
                {
                    Vector3 nextPocket = _root.InverseTransformPoint(projectile.Value);
                    Vector3 pocketTravel = nextPocket - _previousProjectile;
                    // Until the fork is reached, the pouch turns to face the projectile's latest
                    // travel direction. The tiny-length check avoids building a rotation from a
                    // zero vector when the projectile has not moved.
                    if (!_pouchAtFork.HasValue && pocketTravel.sqrMagnitude > 0.000001f)
                        _releaseRotation = Quaternion.LookRotation(pocketTravel.normalized, Vector3.up);
                    if (nextPocket.z >= .2f && !_pouchAtFork.HasValue)
                        _pouchAtFork = Vector3.Lerp(_previousProjectile, nextPocket, Mathf.InverseLerp(_previousProjectile.z, nextPocket.z, 0.2f));
                    pouch = _pouchAtFork ?? nextPocket;
                    rotation = _releaseRotation;
                    if (_pouchAtFork.HasValue)
                        pouch -= rotation * Vector3.forward * (Mathf.Abs(Mathf.Sin(phase * 30f)) * .12f * Mathf.Exp(-phase * 5f));
                    _previousProjectile = nextPocket;
                }
                else pouch.z -= Mathf.Abs(Mathf.Sin(phase * 30f)) * .12f * Mathf.Exp(-phase * 5f);
            }
            _pouch.localPosition = pouch;
            _pouch.localRotation = rotation;
            // Stretch to the fixed notch holes near the inside of the V tips.
            SetBand(_left, -1, pouch, rotation);
            SetBand(_right, 1, pouch, rotation);
        }
        private static void SetBand(LineRenderer line, int side, Vector3 pouch, Quaternion rotation)
        {
            // Anchor at the fork tip's x and height, on the z .2 fork plane.
            Vector3 holder = new Vector3(side * ForkHalfWidth, 2.25f, .2f);
            // The band attaches to the side of the cradle (85° across, 10° back) slightly outside
            // the leather. Rotating that offset keeps it on the pouch as the pouch turns.
            Vector3 release = pouch + rotation * CradlePoint(side * 85, -10, .435f);
            line.SetPosition(0, holder);
            // The middle point is the midpoint of the two ends.
            line.SetPosition(1, Vector3.Lerp(holder, release, .5f));
            line.SetPosition(2, release);
        }
        /// <summary>
        /// Gives the projectile's world position playbackTime seconds into a shot from contact. The
        /// start is offset toward the loaded pouch, and that offset eases out over .35 s until the
        /// path runs from .35 above contact.
        /// </summary>
        public Vector3 FlightPosition(Vector3 contact, double playbackTime)
        {
            float flip = Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)playbackTime / .35f));
            Vector3 globalLaunch = contact + Vector3.up * .35f;
            Vector3 launch = globalLaunch + _root.TransformVector(_loaded - Vector3.up * .35f) * (1 - flip);
            // Until the ball clears the fork it is held at least at pouch height, fading out
            // as it travels forward, so the early trail never dips below the cradle.
            Vector3 local = _root.InverseTransformPoint(launch);
            // Height floor factor: 1 while the point is within local z 1.2, 0 from z 4. At z 2.6
            // it is .5, so the ball stays at least 1.075 high.
            float stillLoaded = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.2f, 4f, local.z));
            local.y = Mathf.Max(local.y, _loaded.y * stillLoaded);
            return _root.TransformPoint(local);
        }
        /// <summary>
        /// Point on a sphere of the given radius around the pouch origin. across (degrees) swings
        /// sideways from straight down, and fore tilts toward +z (negative means back). (0, 0) is
        /// straight below; (0, -65) is below and well behind.
        /// </summary>
        private static Vector3 CradlePoint(float across, float fore, float radius)
        {
            float x = across * Mathf.Deg2Rad, z = fore * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(x) * Mathf.Cos(z), -Mathf.Cos(x) * Mathf.Cos(z), Mathf.Sin(z)) * radius;
        }
        private static Mesh CradleMesh()
        {
            // A shallow, open catapult pocket: side walls rise from a low bowl and face the shooter.
            // It is coarsely triangulated deliberately so the blocky slingshot remains visible.
            Vector3[] v = new Vector3[2 * 13 * 25]; Vector2[] uv = new Vector2[v.Length];
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
            // Closes one boundary edge by joining inner vertices a, b with their outer twins 325
            // higher, using two triangles.
            void Join(int a, int b)
            {
                triangles.AddRange(new[] { a, b, a + 325, b, b + 325, a + 325 });
            }
            for (int layer = 0; layer < 2; layer++) for (int row = 0; row < 13; row++)
                for (int col = 0; col < 25; col++)
                {
                    int i = layer * 325 + row * 25 + col;
                    v[i] = CradlePoint(-85f + col * 170f / 24f, -65f + row * 75f / 12f,
                        layer == 0 ? .367f : .39f);
                    uv[i] = new Vector2(col / 24f, row / 12f);
                    if (row != 12 && col != 24)
                    {
                        int a = i, b = i + 1, c = i + 25, d = c + 1;
                        // The shells use opposite winding so they face away from each other,
                        // giving the leather a visible front on both sides.
                        if (layer == 0) triangles.AddRange(new[] { a, c, b, b, c, d });
                        else triangles.AddRange(new[] { a, b, c, b, d, c });
                    }
                }
            // Seals the bottom row (0-24) and top row (300-324); the argument order is swapped
            // between them so both edge strips face outward.
            for (int i = 0; i < 24; i++) { Join(i + 1, i); Join(300 + i, 300 + i + 1); }
            // Seals the left column (column 0) and right column (column 24, index row × 25 + 24),
            // again with opposite order on each side.
            for (int row = 0; row < 12; row++) { Join(row * 25, (row + 1) * 25);
                Join((row + 1) * 25 - 1 + 25, (row + 1) * 25 - 1); }
            Mesh mesh = new Mesh { name = "Open leather slingshot cradle", vertices = v, uv = uv };
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
        public void Hide() => _root.gameObject.SetActive(false);
        /// <summary>
        /// Destroys the slingshot hierarchy. The generated mesh and material stay in the caller's
        /// owned list and are not destroyed here.
        /// </summary>
        public void Dispose()
        {
            Object.Destroy(_root.gameObject);
        }
    }
}
