/*
 * Builds the scenery around the puzzle board: a main island sized from the level layout, a lagoon
 * quad 2400 units square, and headlands, cliffs, palms and props on both sides. Build picks one of
 * two paths. If the "Palm" prefab loads from the resource folder, BuildLicensed places imported
 * prefabs through Place, dresses the plateau per level in DressIsland and scatters seeded
 * greenery. Otherwise everything is drawn from generated meshes and flat-colour materials. Both
 * paths derive the island radii rx and rz from the same formula and use them to shape the island
 * mesh, the lagoon and every prop position. Each Material and Mesh created directly here is
 * appended to the owned list given to the constructor.
 */
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>Hand-painted islands built around the floating puzzle board.</summary>
    public sealed class BlastIslandArt
    {
        /// <summary>
        /// Prefix for every Resources.Load in this class. Asset names such as "Palm" or "Cliff" are
        /// appended directly, so the assets must be found under a Resources folder at exactly this
        /// path with exactly these names.
        /// </summary>
        public const string ResourcePath = "LannoRex/BlockBlast/Island/";

        /// <summary>Low vegetation drawn on every island, weighted toward grass, ferns and small plants.</summary>
        private static readonly string[] Low = { "Grass", "GrassTall", "GrassWide",
            "Fern", "LeafyPlant", "FlowersBright", "Flowers" };

        /// <summary>Medium foliage for the interior mounds.</summary>
        private static readonly string[] Leafy = { "Bush", "BushRound", "BushWide", "BushTall",
            "BigLeaf", "Shrub" };

        /// <summary>Weathered rock, used at the rim and around the base.</summary>
        private static readonly string[] Stones = { "SmallRock", "RockMedium", "RockFlat",
            "Rock", "Boulder" };

        /// <summary>Palms that belong on the perimeter.</summary>
        private static readonly string[] Palms = { "Palm", "PalmTall", "PalmLeaning", "PalmShort",
            "PalmBent" };

        /// <summary>
        /// Shared castle art that supplies the Box helper and the Wood and GlassEdge materials used
        /// for palm trunks and waterfall sheets.
        /// </summary>
        private readonly BlastCastleArt _art;
        /// <summary>
        /// Receives every Material and Mesh created directly in this class, so whoever holds the
        /// list can release them together. GameObjects instantiated by Place are not added to it.
        /// </summary>
        private readonly List<Object> _owned;

        public BlastIslandArt(BlastCastleArt art, List<Object> owned)
        {
            _art = art;
            _owned = owned;
        }

        /// <summary>
        /// Creates a flat-coloured material on the block shader and registers it in the owned list.
        /// The generated path and Tint's missing-asset case both rely on this registration.
        /// </summary>
        private Material Paint(string name, Color color)
        {
            var material = new Material(Shader.Find("LannoRex/BlastBlock")) { name = name };
            material.SetColor("_BaseColor", color);
            _owned.Add(material);
            return material;
        }

        /// <summary>A wide floating island with a small board resting near its centre.</summary>
        public void Build(Transform root, BlastLevel layout)
        {
            float scale = (float)layout.GardenScale;
            // The theme here only supplies the ground colour for the generated path; BuildLicensed
            // looks it up again.
            BlastIslandTheme theme = BlastIslandTheme.For(layout.Index);
            // The presence of the "Palm" prefab decides the path. When it loads, the whole island
            // is built from imported assets and the generated scenery below is skipped.
            if (Resources.Load<GameObject>(ResourcePath + "Palm") != null)
            {
                BuildLicensed(root, layout);
                return;
            }
            Material sand = Paint("Apricot sand", theme.Ground);
            // Multiplying a Color by 0.75 scales every channel, alpha included, so the bank is a
            // darker version of the ground colour.
            Material sandCliff = Paint("Warm island bank", theme.Ground * 0.75f);
            Material rock = Paint("Distant blue rock", new Color(0.3f, 0.49f, 0.51f));
            Material grass = Paint("Lush island turf", new Color(0.34f, 0.65f, 0.26f));
            Material leaves = Paint("Palm leaves", new Color(0.21f, 0.61f, 0.32f));

            // Example: GardenScale 3 and HalfWidth 4 give rx = max(24, 16) = 24 and rz = 16.5. The
            // max keeps the island edge at least 12 units beyond the board's half width.
            float rx = Mathf.Max(18f + scale * 2f, (float)layout.HalfWidth + 12f);
            float rz = 12f + scale * 1.5f;
            // A height of 0 puts the plateau top at sea level, 0.1 above the water plane. Sand
            // covers the top and bevel, and sandCliff covers the walls.
            Island(root, "Puzzle island", Vector3.zero, rx, rz, 0f, sand, sandCliff);

            // A lagoon shape under the seabed — it shows at the shoreline and in deep water.
            var blockOceanMaterial = new Material(Shader.Find("LannoRex/BlastOcean")) { name = "Animated lagoon" };
            // The ocean shader receives the same radii as the island mesh, so the two must change
            // together.
            blockOceanMaterial.SetVector("_Island", new Vector4(rx, rz, 0f, 0f));
            _owned.Add(blockOceanMaterial);
            var blockOcean = new Mesh { name = "Ocean surface" };
            // A single quad 2400 units across, 0.1 below the island top, so the water meets the
            // bevel just under the rim.
            blockOcean.vertices = new[] { new Vector3(-1200f, -0.1f, -1200f), new Vector3(-1200f, -0.1f, 1200f), new Vector3(1200f, -0.1f, 1200f), new Vector3(1200f, -0.1f, -1200f) };
            // The two triangles 0-1-2 and 0-2-3 cover the quad. This mesh has no UVs, unlike the
            // lagoon in BuildLicensed.
            blockOcean.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            blockOcean.RecalculateNormals();
            blockOcean.RecalculateBounds();
            _owned.Add(blockOcean);
            RangeGameProps.Part(root, "Turquoise lagoon", blockOcean, blockOceanMaterial).GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            var blocks = new BlastKingdomArt();
            // side takes only the values -1 and 1, which mirrors each piece to the left and right.
            for (int side = -1; side <= 1; side += 2)
            {
                // The distant islands sit 55 units to each side and 70 behind the board.
                float sideX = side * 55;
                Island(root, "Distant island", new Vector3(sideX, 0, 70), 32, 25, 0, grass, rock);
                if (blocks.Available)
                {
                    // Four stepped tiers per side. Each tier moves 9 units outward, 3 up and 8
                    // back, and grows 5 taller. For example, step 3 on the right sits at (82, 15,
                    // 92) sized 29×38×27, with its tree 10 higher and 7 further back.
                    for (int step = 0; step < 4; step++)
                    {
                        blocks.Model(root, "Cliff", new Vector3(sideX + side * step * 9, 6 + step * 3, 68 + step * 8),
                            new Vector3(29f, 23 + step * 5, 27f), false, false, false);
                        blocks.Model(root, "Tree", new Vector3(sideX + side * step * 9,
                            16 + step * 3, 75 + step * 8), new Vector3(12, 14, 12), false, false, false);
                    }
                }
                else
                {
                    // Without kingdom art, two raised generated islands at heights 5 and 11 form a
                    // terrace and a crown behind each distant island.
                    Island(root, "Headland terrace", new Vector3(sideX + side * 9, 0, 79), 24, 19, 5, grass, rock);
                    Island(root, "Headland crown", new Vector3(sideX + side * 13, 0, 85), 15, 13, 11, grass, rock);
                }
                // Beach palms stand 3 units inside the shore at z 6. The left palm is 6 tall and
                // the right one 4.8.
                Palm(root, new Vector3(side * (rx - 3f), -0.15f, 6), side < 0 ? 6f : 4.8f, leaves);
                Palm(root, new Vector3(side * 46, -0.4f, 63), 9, leaves);
                // Three pebbles, each 1 unit further inward and 1.2 further back than the last,
                // turned 31° apart and tilted 12°.
                for (int stone = 0; stone < 3; stone++)
                {
                    BlastCastleArt.Ball(root, "Beach pebble", new Vector3(side * (rx - 4f + stone), -0.1f, 3 + stone * 1.2f),
                        new Vector3(1.6f, 0.7f, 1.1f), rock).localRotation = Quaternion.Euler(0, stone * 31, 12);
                }
            }
            // The waterfall is five thin boxes spaced 0.6 apart from x 44 to 46.4. Even sections
            // use this colour and odd ones the glass edge material. Each is 13 tall and centred at
            // 4.5, so it spans -2 to 11.
            var waterfall = Paint("Waterfall", new Color(0.66f, 0.94f, 1f));
            for (int section = 0; section < 5; section++)
            {
                _art.Box(root, "Distant waterfall", new Vector3(44 + section * 0.6f, 4.5f, 58),
                    new Vector3(0.65f, 13f, 0.35f), section % 2 == 0 ? waterfall : _art.GlassEdge);
            }
            // Mist balls sit below the water line at y -1.1, spaced 0.7 apart along the foot of
            // the fall.
            for (int mist = 0; mist < 5; mist++)
            {
                BlastCastleArt.Ball(root, "Waterfall mist", new Vector3(44 + mist * 0.7f, -1.1f, 58),
                    new Vector3(2.5f, 1.4f, 2.4f), waterfall);
            }
        }

        /// <summary>Looks up one of the imported, licensed art assets by name.</summary>
        public static Material Material(string name)
        {
            // Resources.Load returns null when no material has that name. Tint relies on this to
            // fall back to Paint.
            return Resources.Load<Material>(ResourcePath + name);
        }

        /// <summary>Instantiates a licensed prop and grounds it on the given line.</summary>
        private Transform Place(Transform parent, string name, Vector3 bottom, float height, float yaw = 0)
        {
            // A missing prefab returns null and creates nothing. Only Greenery's counter and the
            // level 2 waterfall cliff check this result.
            var prefab = Resources.Load<GameObject>(ResourcePath + name);
            if (prefab == null) return null;
            GameObject sample = Object.Instantiate(prefab);
            // The bounds are measured at the origin with the final yaw applied, so they describe
            // the rotated prop.
            sample.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0, yaw, 0));
            Renderer[] renderers = sample.GetComponentsInChildren<Renderer>();
            // Starting from the first renderer's bounds instead of a default Bounds keeps the
            // origin point out of the combined box.
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer render in renderers) bounds.Encapsulate(render.bounds);
            // The uniform scale maps the bounds height onto the requested height. A prop 4 tall
            // asked for 8 gets scale 2. The 0.01 floor avoids dividing by zero for flat props.
            float scale = height / Mathf.Max(0.01f, bounds.size.y);
            Transform holder = new GameObject("Island " + name).transform;
            holder.SetParent(parent, false);
            holder.localPosition = bottom;
            holder.localScale = Vector3.one * scale;
            sample.transform.SetParent(holder, false);
            // Shifts the sample so the bottom centre of its bounds lands on the holder's origin.
            // The holder is scaled, so the offset scales with it and the prop rests on `bottom` at
            // any size.
            sample.transform.localPosition = -new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            return holder;
        }

        /// <summary>Returns a fresh material tinted to an island theme, owned for cleanup.</summary>
        private Material Tint(string resource, Color color)
        {
            Material source = Material(resource);
            // Copies the imported material so tinting leaves the shared asset untouched. When no
            // asset exists, it falls back to a flat-colour material.
            Material material = source != null ? new Material(source) : Paint(resource, color);
            // Only the copy is registered here because Paint already registers its own material,
            // so each result enters the owned list once.
            if (source != null) _owned.Add(material);
            material.name = "Island themed " + resource;
            // Imported materials without _BaseColor keep their own colour, but they are renamed
            // anyway.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            return material;
        }

        /// <summary>Each level gets its own island, dressed with its own set of landmarks
        /// and vegetation around the shared lagoon.</summary>
        private void BuildLicensed(Transform root, BlastLevel layout)
        {
            // The level index drives the theme, the DressIsland case, the greenery seed and the
            // special rules for levels 1, 5 and 6.
            int level = layout.Index;
            BlastIslandTheme theme = BlastIslandTheme.For(level);
            // An empty child named after the theme marks which theme was built. It holds no
            // geometry.
            new GameObject("Theme " + theme.Name).transform.SetParent(root, false);
            float scale = (float)layout.GardenScale;
            // Uses the same radius formula as Build, so the island, the lagoon and the prop
            // positions line up.
            float rx = Mathf.Max(18f + scale * 2f, (float)layout.HalfWidth + 12f);
            float rz = 12f + scale * 1.5f;
            Material sand = Tint("Sand", theme.Ground);
            // Sand is passed for both materials, so the plateau and the walls share one tinted
            // material.
            Island(root, "Puzzle island", Vector3.zero, rx, rz, 0f, sand, sand);
            // A lagoon shape under the seabed, so it shows at the shoreline and in the deep
            // water beyond.
            var ocean = new Mesh { name = "Lagoon surface" };
            ocean.vertices = new[]
            {
                new Vector3(-1200f, -0.1f, -1200f), new Vector3(-1200f, -0.1f, 1200f),
                new Vector3(1200f, -0.1f, 1200f), new Vector3(1200f, -0.1f, -1200f)
            };
            // The UVs span 0 to 1 across the whole 2400-unit quad. RecalculateTangents needs them
            // to produce tangents for the water material.
            ocean.uv = new[] { Vector2.zero, new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            ocean.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            ocean.RecalculateNormals();
            ocean.RecalculateTangents();
            ocean.RecalculateBounds();
            _owned.Add(ocean);
            // Starts from the imported water material tinted white, then sets the three water
            // colours from the theme. The fresnel colour is the halfway blend of deep and shallow.
            Material water = Tint("Water", Color.white);
            water.SetColor("_DeepColor", theme.DeepWater);
            water.SetColor("_ShallowColor", theme.ShallowWater);
            water.SetColor("_FresnelColor", Color.Lerp(theme.DeepWater, theme.ShallowWater, 0.5f));
            RangeGameProps.Part(root, "Turquoise lagoon", ocean, water)
                .GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            for (int side = -1; side <= 1; side += 2)
            {
                // Each side gets theme.Cliffs tiers. Each tier steps 17 units further out and 18
                // further back.
                for (int level0 = 0; level0 < theme.Cliffs; level0++)
                {
                    float sideX = side * (rx + 18 + level0 * 17);
                    float distance = 39 + level0 * 18;
                    // Example: rx 24 and level0 1 on the right give sideX 59, distance 57 and
                    // height CliffHeight + 6. The right side is always 3 taller than its mirror.
                    float height = theme.CliffHeight + level0 * 3 + (side > 0 ? 3 : 0);
                    Island(root, "Theme headland", new Vector3(sideX, 0, distance), 17, 14, 0, sand, sand);
                    // Alternates Cliff and CliffTall. Each cliff is placed 5 outward and 6 behind
                    // its headland centre, sunk 1 below the water, and turned side·25 + 38° per
                    // tier.
                    Place(root, level0 % 2 == 0 ? "Cliff" : "CliffTall",
                        new Vector3(sideX + side * 5, -1, distance + 6), height, side * 25 + level0 * 38);
                    // Level 6 headlands get no palms or trees.
                    if (level != 6)
                    {
                        Place(root, "PalmBent", new Vector3(sideX - side * 7, 0, distance - 5), 12, level0 * 61);
                        // Levels 1 and 5 add a row of four trees at x offsets -6, -2, 2 and 6 from
                        // the headland centre, with heights alternating 11 and 14.
                        if (level == 1 || level == 5)
                            for (int tree = 0; tree < 4; tree++)
                                Place(root, "Tree", new Vector3(sideX + (tree - 1.5f) * 4, 0, distance - 7),
                                    11 + (tree % 2) * 3, tree * 71);
                    }
                }
                // A beach palm stands 4 inside each shore. It is 8 tall, or 5 on level 6.
                Place(root, "Palm", new Vector3(side * (rx - 4f), 0, 5), level == 6 ? 5 : 8, side * 30);
                // Three ferns (small rocks on level 6) grow beside each palm. Three more small
                // rocks sit 2 inside the shore at z -2, 1 and 4.
                for (int shell = 0; shell < 3; shell++)
                {
                    Place(root, level == 6 ? "SmallRock" : "Fern",
                        new Vector3(side * (rx - 4f + shell * 0.4f), 0, 3 + shell * 1.5f), 1 + shell * 0.25f, shell * 57);
                    Place(root, "SmallRock", new Vector3(side * (rx - 2f), -0.2f, -2 + shell * 3), 0.7f + shell * 0.2f, shell * 40);
                }
            }
            DressIsland(root, level, rx, sand);
            Greenery(root, layout, rx, rz);
            // Every level gets the treasure on the right side of the plateau, on the same x line
            // as the DressIsland props.
            Place(root, "Treasure", new Vector3(rx - 7, 0, 2), 1.4f, -25);
        }

        /// <summary>Fills the island's flat plateau with greenery, scattered beside and beyond
        /// the board, away from its front edge. The arrangement is seeded per level, so each
        /// level gets its own layout.</summary>
        private void Greenery(Transform root, BlastLevel layout, float rx, float rz)
        {
            // The seed is fixed per level: 1009 + 37 × index, so level 2 uses 1083 and always gets
            // the same layout. Any change to the number or order of random draws below reshuffles
            // it.
            var random = new System.Random(1009 + layout.Index * 37);
            // A spot counts as beside the board only if its |x| exceeds this value plus 1, which
            // is the board's half width plus 2.
            float topEdge = (float)layout.HalfWidth + 1.0f;
            // The farthest z reached by any piece. Starting at 0 means an empty layout, or one
            // whose pieces all lie in front, still treats z 0 as the board's back edge.
            float boardFar = 0;
            foreach (BlastPiece piece in layout.Pieces)
                boardFar = Mathf.Max(boardFar, (float)(piece.Center.Z + piece.HalfSize.Z));
            bool stoneGarden = layout.Index == 6;
            int placed = 0;
            // Stops after 400 attempts even if the target isn't reached, so missing prefabs cannot
            // loop forever. The target is 26 props on level 6 and 54 elsewhere.
            for (int attempt = 0; attempt < 400 && placed < (stoneGarden ? 26 : 54); attempt++)
            {
                float angle = Rand(0, Mathf.PI * 2, ref random);
                // Taking the square root of a uniform draw spreads spots evenly by area over the
                // ring between about 0.45 and 0.8 of the island's ellipse. This leaves the centre
                // and the shoreline bare.
                float radius = Mathf.Sqrt(Rand(0.2f, 0.64f, ref random));
                var spot = new Vector3(Mathf.Cos(angle) * rx * radius, 0, Mathf.Sin(angle) * rz * radius);
                bool beside = Mathf.Abs(spot.x) > topEdge + 1;
                bool beyond = spot.z > boardFar + 2.5f;
                // Rejects any spot that is neither beside the board nor behind it.
                if (!beside && !beyond) continue;
                bool front = spot.z < -2f;
                // Front spots (z below -2) must also lie more than 4 units beyond the board's side
                // edge, which keeps the view to the board clear.
                if (front && Mathf.Abs(spot.x) < topEdge + 4f) continue;
                // The ellipse term reduces to radius², the raw draw. Draws above 0.45 (radius
                // above about 0.67, roughly 43% of spots) become rim stones. Front spots get low
                // plants. Behind the board, a placed count divisible by 5 picks a palm (never on
                // level 6). Otherwise even counts pick leafy plants and odd counts pick low ones.
                string[] kind = spot.x / rx * spot.x / rx + spot.z / rz * spot.z / rz > 0.45f ? Stones :
                    front ? Low : (beyond && !stoneGarden && placed % 5 == 0 ? Palms : placed % 2 == 0 ? Leafy : Low);
                string name = kind[random.Next(kind.Length)];
                // Height ranges: boulders 2–3.2, other stones 0.6–1.5, palms 7–11, leafy plants
                // 1.4–2.6 and low plants 0.6–1.3.
                float height = kind == Stones
                    ? (name == "Boulder" ? Rand(2f, 3.2f, ref random) : Rand(0.6f, 1.5f, ref random))
                    : kind == Palms ? Rand(7f, 11f, ref random) : kind == Leafy ? Rand(1.4f, 2.6f, ref random) : Rand(0.6f, 1.3f, ref random);
                // On level 6, leafy picks become Bones with a fresh 0.6–1 height. The extra draw
                // shifts every later random value.
                if (stoneGarden && kind == Leafy) { name = "Bones"; height = Rand(0.6f, 1f, ref random); }
                // Only successful placements count, so a missing prefab makes the loop keep
                // sampling until the target or the attempt limit is reached.
                if (Place(root, name, spot, height, Rand(0f, 360f, ref random)) != null) placed++;
            }
        }

        /// <summary>A random value between the two bounds.</summary>
        private static float Rand(float from, float to, ref System.Random random)
        {
            // NextDouble is below 1, so the result lies in [from, to).
            return from + (float)random.NextDouble() * (to - from);
        }

        /// <summary>Lays out the level's plateau props.</summary>
        private void DressIsland(Transform root, int level, float rx, Material sand)
        {
            // The x line most plateau props sit on, 7 units inside the island's half width and
            // mirrored by side.
            float field = rx - 7;
            // Level indices outside 0–7 match no case and get no plateau props, only the shared
            // frame, greenery and treasure.
            switch (level)
            {
                case 0: // First landing: wooden pier and boat.
                    Place(root, "Boat", new Vector3(-field, 0, -3), 1.8f, 45);
                    Place(root, "Barrel", new Vector3(-field + 2, 0, -2), 1.3f, 15);
                    for (int flower = 0; flower < 5; flower++)
                        Place(root, "Flowers", new Vector3(field - 1f + flower * 0.5f, 0, 3 + flower), 1, flower * 31);
                    Place(root, "Campfire", new Vector3(-field + 1, 0, 4), 0.9f, 0);
                    Place(root, "Log", new Vector3(-field + 2.6f, 0, 4.4f), 0.7f, 80);
                    Place(root, "Raft", new Vector3(field + 2, -0.2f, -5), 0.6f, 20);
                    Place(root, "Rowboat", new Vector3(-field - 3, -0.3f, -6), 1.2f, -35);
                    break;
                case 1: // Camp village: huts in the trees and a campfire.
                    // Level 1 adds a small island left of and behind the board. The cabin, its
                    // wing and the ladder all share its 20° yaw so they line up.
                    Island(root, "Camp island", new Vector3(-rx - 9, 0, 18), 15, 12, 0, sand, sand);
                    Place(root, "Cabin", new Vector3(-rx - 9, 0, 18), 8, 20);
                    // Eight trees, four per side at rx - 5. Each one stands 2 further back and 1
                    // taller than the last.
                    for (int side = -1; side <= 1; side += 2)
                        for (int tree = 0; tree < 4; tree++)
                            Place(root, "Tree", new Vector3(side * (rx - 5), 0, 3 + tree * 2), 9 + tree, tree * 51);
                    for (int crate = 0; crate < 3; crate++)
                        Place(root, "Crate", new Vector3(field - 2 + crate * 1.3f, 0, -2), 1.5f, crate * 8);
                    Place(root, "CabinWing", new Vector3(-rx - 3.5f, 0, 18), 7, 20);
                    Place(root, "Ladder", new Vector3(-rx - 6.2f, 0, 15), 3.4f, 20);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Place(root, "LogStack", new Vector3(side * (field + 1), 0, 7), 1.8f, side * 15);
                        Place(root, "Planks", new Vector3(side * (field - 1), 0, 9.5f), 0.6f, side * 40);
                        Place(root, "Torch", new Vector3(side * (field - 3), 0, 0), 2.3f, 0);
                    }
                    Place(root, "CrateTall", new Vector3(field - 1, 0, -4), 1.7f, 12);
                    Place(root, "BarrelTall", new Vector3(field + 1, 0, -3.6f), 1.5f, 0);
                    Place(root, "Campfire", new Vector3(-field, 0, -3), 0.9f, 0);
                    break;
                case 2: // Waterfall falls off the cliff behind the castle.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Each cliff stands 11 units outside the shore at z 28 and is 26 tall.
                        float sideX = side * (rx + 11);
                        float cliffZ = 28;
                        Transform cliff = Place(root, "CliffTall", new Vector3(sideX, -1, cliffZ), 26, side * 20);
                        // The default waterfall depth, 5 in front of the cliff's base point. It
                        // stays unchanged if the cliff prefab is missing.
                        float fallZ = cliffZ - 5;
                        // Pulls fallZ forward to the cliff's nearest point. Every corner of each
                        // renderer's local bounds is converted into root space, and the smallest z
                        // minus 0.3 is kept so the sheets hang just in front of the rock.
                        if (cliff != null)
                            foreach (Renderer render in cliff.GetComponentsInChildren<Renderer>())
                            {
                                Bounds bounds = render.localBounds;
                                // Bits 0, 1 and 2 of corner choose the minus or plus extent on x,
                                // y and z, covering all eight corners.
                                for (int corner = 0; corner < 8; corner++)
                                    fallZ = Mathf.Min(fallZ, root.InverseTransformPoint(render.transform.TransformPoint(
                                        bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                                            (corner & 1) == 0 ? -1f : 1f,
                                            (corner & 2) == 0 ? -1f : 1f,
                                            (corner & 4) == 0 ? -1f : 1f)))).z - 0.3f);
                            }
                        // A new foam material is created and registered for each side.
                        var foam = Paint("Waterfall foam", new Color(0.65f, 0.93f, 1f));
                        // Five sheets 0.7 apart, centred 4 units inward from the cliff line. Each
                        // is 23 tall and centred at 11.5, so it runs from sea level to 23. Even
                        // sheets use foam and odd ones the glass edge, and none casts shadows.
                        for (int sheet = 0; sheet < 5; sheet++)
                            _art.Box(root, "Island Waterfall",
                                new Vector3(sideX - side * 4 + (sheet - 2) * 0.7f, 11.5f, fallZ),
                                new Vector3(0.85f, 23, 0.3f), sheet % 2 == 0 ? foam : _art.GlassEdge).GetComponent<Renderer>()
                                .shadowCastingMode = ShadowCastingMode.Off;
                        // Four spray balls at the water line, offset -1.5 to 1.5 across the foot
                        // of the fall.
                        for (int spray = 0; spray < 4; spray++)
                            BlastCastleArt.Ball(root, "Waterfall spray",
                                new Vector3(sideX - side * 4 + (spray - 1.5f), 0.3f, fallZ), new Vector3(2f, 0.8f, 1.5f), foam);
                    }
                    Place(root, "Steps", new Vector3(field, 0, 3), 2.5f, -40);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Place(root, "Pillar", new Vector3(side * (field + 1), 0, 8), 5, side * 10);
                        Place(root, "PillarBroken", new Vector3(side * (field - 1.5f), 0, 11), 3, side * 70);
                        Place(root, "StoneBlock", new Vector3(side * (field - 3), 0, 6), 1.4f, side * 25);
                        Place(root, "CliffWide", new Vector3(side * (rx + 4), -1, 14), 9, side * 30);
                        Place(root, "BoulderTall", new Vector3(side * (rx - 1), -0.5f, -3), 4.5f, side * 50);
                    }
                    Place(root, "StepsWide", new Vector3(-field, 0, 2), 1.8f, 30);
                    break;
                case 3: // Tower lookout with lanterns.
                    // Five small cays alternate sides, starting on the left. Each one sits 6
                    // further out and 11 further back than the last, and its flag grows 1 taller
                    // per cay.
                    for (int cay = 0; cay < 5; cay++)
                    {
                        float cayX = (cay % 2 == 0 ? -1 : 1) * (rx + 8 + cay * 6);
                        float cayZ = 15 + cay * 11;
                        Island(root, "Lookout cay", new Vector3(cayX, 0, cayZ), 6, 5, 0, sand, sand);
                        Place(root, "Flag", new Vector3(cayX, 0, cayZ), 10 + cay, cay * 23);
                        Place(root, "PalmBent", new Vector3(cayX + 2, 0, cayZ + 1), 9, 80);
                    }
                    Place(root, "Pier", new Vector3(-field, -0.5f, -4), 2.5f, 20);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Place(root, "Staging", new Vector3(side * (field + 0.5f), 0, 8), 6, side * 15);
                        Place(root, "WoodPillar", new Vector3(side * (field - 2), 0, 3), 4, side * 30);
                        Place(root, "Planks", new Vector3(side * (field - 1), 0, 11), 0.6f, side * 60);
                        Place(root, "LogStack", new Vector3(side * (field + 2), 0, 12), 1.8f, side * 20);
                    }
                    Place(root, "Ladder", new Vector3(field + 0.5f, 0, 5), 3.6f, -10);
                    break;
                case 4: // Harbor with a wrecked ship.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Island(root, "Harbor quay", new Vector3(side * (rx + 9), 0, 22), 15, 12, 0, sand, sand);
                        Place(root, "Cabin", new Vector3(side * (rx + 9), 0, 25), 7, side * -30);
                        Place(root, "Shipwreck", new Vector3(side * (rx + 8), -1, 8), 10, side * 55);
                        Place(root, "Pier", new Vector3(side * field, -0.6f, -4), 2.6f, side * 30);
                        Place(root, "Cannon", new Vector3(side * field, 0, 0), 2.3f, side * -35);
                        for (int barrel = 0; barrel < 3; barrel++)
                            Place(root, "Barrel", new Vector3(side * (field - 2), 0, 2 + barrel * 1.6f), 1.5f, barrel * 35);
                        for (int post = 0; post < 3; post++)
                            Place(root, "Bollard", new Vector3(side * (field + 1 + post * 0.4f), 0, -6 + post * 3), 1, post * 30);
                        Place(root, "Net", new Vector3(side * (field - 3.5f), 0, 7), 1.3f, side * 20);
                        Place(root, "BarrelPile", new Vector3(side * (field - 1), 0, 9.5f), 1.8f, side * 35);
                        Place(root, "Sacks", new Vector3(side * (field - 4.5f), 0, 3), 0.9f, side * 10);
                        // The left side gets a rowboat 1.2 tall, and the right side a raft 0.6
                        // tall.
                        Place(root, side < 0 ? "Rowboat" : "Raft", new Vector3(side * (rx + 2), -0.3f, -2), side < 0 ? 1.2f : 0.6f, side * 40);
                    }
                    // A single wreck lies far out on the right, partly sunk at y -1.5.
                    Place(root, "Wreck", new Vector3(rx + 22, -1.5f, 48), 12, -30);
                    break;
                case 5: // Temple with an arch gate.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Island(root, "Temple island", new Vector3(side * (rx + 13), 0, 24), 16, 13, 0, sand, sand);
                        Place(root, "Pavilion", new Vector3(side * (rx + 13), 0, 27), 13, side * -25);
                        Place(root, "Arch", new Vector3(side * field, 0, 4), 7, side * -20);
                        // Raised 3 units on the arch's position and yaw, so the vine hangs on it.
                        // The second vine does the same on the broken arch at 4.5.
                        Place(root, "Vine", new Vector3(side * field, 3, 4.2f), 3.8f, side * -20);
                        Place(root, "Steps", new Vector3(side * (rx + 13), 0, 15), 2, side * -25);
                        Place(root, "ArchBroken", new Vector3(side * (field + 1), 0, 10), 6, side * 15);
                        Place(root, "Pillar", new Vector3(side * (field - 2.5f), 0, 6), 5, side * 5);
                        Place(root, "PillarBroken", new Vector3(side * (field - 4), 0, 11), 3, side * 60);
                        Place(root, "Paving", new Vector3(side * (field - 1), 0.02f, 2), 0.3f, side * 10);
                        Place(root, "StoneWallLow", new Vector3(side * (field + 1.5f), 0, 14), 1.6f, side * 80);
                        Place(root, "TorchStand", new Vector3(side * (field - 3), 0, 0), 2.2f, 0);
                        Place(root, "Vine", new Vector3(side * (field + 1), 4.5f, 10.4f), 3.4f, side * 15);
                    }
                    Place(root, "WallRing", new Vector3(rx + 13, 0, 32), 3, 10);
                    break;
                case 6: // Skull Rock Island.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Island(root, "Skull island", new Vector3(side * (rx + 13), 0, 26), 17, 14, 0, sand, sand);
                        // The left skull rock is larger (22) than the right (15).
                        Place(root, "SkullRock", new Vector3(side * (rx + 13), -0.3f, 26), side < 0 ? 22 : 15, side * -20);
                        Place(root, "BrokenPalm", new Vector3(side * field, 0, 2), 7, side * 50);
                        Place(root, "Anchor", new Vector3(side * (field - 1), 0, -3), 2.2f, side * 25);
                        Place(root, "StoneWall", new Vector3(side * (field + 1), 0, 9), 3, side * 80);
                        Place(root, "Buttress", new Vector3(side * (field - 1), 0, 9.5f), 3.2f, side * 80);
                        Place(root, "CannonLong", new Vector3(side * (field - 2.5f), 0, 4), 1.8f, side * -20);
                        Place(root, "CannonBalls", new Vector3(side * (field - 1.2f), 0, 3), 0.7f, 0);
                        Place(root, side < 0 ? "Cage" : "Bones", new Vector3(side * (field - 3.5f), 0, 12), side < 0 ? 2.4f : 0.9f, side * 30);
                        Place(root, "TorchStand", new Vector3(side * (field - 4), 0, 0), 2.2f, 0);
                    }
                    // Whale bones lie only on the left beach, just outside the shore.
                    Place(root, "WhaleSkull", new Vector3(-rx - 1, -0.2f, 6), 3.4f, 70);
                    Place(root, "WhaleSpine", new Vector3(-rx + 3, -0.2f, 8), 2.4f, 60);
                    break;
                case 7: // Citadel: tower, flags and treasure.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Island(root, "Citadel bastion", new Vector3(side * (rx + 11), 0, 22), 16, 13, 0, sand, sand);
                        Place(root, "Tower", new Vector3(side * (rx + 11), 0, 25), 18, side * 20);
                        Place(root, "Flag", new Vector3(side * (rx + 5), 0, 17), 13, side * 50);
                        Place(root, "Steps", new Vector3(side * (rx + 11), 0, 13), 3, side * 20);
                        Place(root, "Cannon", new Vector3(side * field, 0, -1), 2.6f, side * -30);
                        Place(root, "Flag", new Vector3(side * field, 0, 3), 9, side * 20);
                        // Placed at 17.5 with the same position and yaw as the 18-tall tower, so
                        // it caps it.
                        Place(root, "TowerTop", new Vector3(side * (rx + 11), 17.5f, 25), 9, side * 20);
                        Place(root, "StoneWall", new Vector3(side * (field + 1.5f), 0, 10), 3, side * 85);
                        Place(root, "Buttress", new Vector3(side * (field - 0.5f), 0, 10.5f), 3.2f, side * 85);
                        Place(root, "TorchStand", new Vector3(side * (field - 3), 0, 0), 2.4f, 0);
                        Place(root, "CannonLong", new Vector3(side * (field - 2), 0, 5), 1.8f, side * -15);
                    }
                    // The open chest and its gold are only on the left.
                    Place(root, "ChestOpen", new Vector3(-field + 1, 0, 5), 1.3f, 30);
                    Place(root, "Gold", new Vector3(-field + 2.4f, 0, 5.4f), 0.6f, 0);
                    break;
            }
        }

        /// <summary>A bevelled cake-style island rising from the turquoise sea, with rough edges.</summary>
        private void Island(Transform root, string name, Vector3 center, float rx, float rz, float height,
                            Material top, Material side)
        {
            // Vertex 0 is the centre of the top. Ring r, segment s is at index 1 + r·80 + s, for
            // 321 vertices in all.
            var vertices = new List<Vector3> { new Vector3(0, height, 0) };
            var sideTriangles = new List<int>();
            var topTriangles = new List<int>();
            // Rings from the top down: the plateau edge inset to 93%, a bevel lip at full radius
            // 0.65 lower, a flare to 102% at -2.6, and a tuck to 82% at -6 so the base narrows
            // under water.
            float[] taper = { 0.93f, 1.00f, 1.02f, 0.82f };
            float[] heights = { height, height - 0.65f, -2.6f, -6.0f };
            for (int ring = 0; ring < taper.Length; ring++)
                for (int segment = 0; segment < 80; segment++)
                {
                    float angle = segment * Mathf.PI * 2 / 80;
                    // Every ring uses the same wobble, so the outline is lumpy but the walls stay
                    // aligned. The factor stays within about 0.865–1.135.
                    float wobble = 1f + 0.09f * Mathf.Sin(angle * 3 + 0.4f) + 0.045f * Mathf.Sin(angle * 7);
                    vertices.Add(new Vector3(Mathf.Cos(angle) * rx * taper[ring] * wobble, heights[ring],
                        Mathf.Sin(angle) * rz * taper[ring] * wobble));
                }
            for (int segment = 0; segment < 80; segment++)
            {
                // Wraps the last segment back to 0 to close each ring.
                int next = (segment + 1) % 80;
                // A fan from the centre vertex to the top rim forms the flat plateau.
                sideTriangles.AddRange(new[] { 0, 1 + next, 1 + segment });
                for (int ring = 0; ring < taper.Length - 1; ring++)
                {
                    int a = 1 + ring * 80 + segment;
                    int b = 1 + ring * 80 + next;
                    int c = a + 80;
                    int d = b + 80;
                    (ring == 0 ? sideTriangles : topTriangles).AddRange(new[] { a, b, c, b, d, c });
                }
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            var uvs = new List<Vector2>();
            // Planar UVs from x and z repeat the texture every 8 units. The walls reuse nearly the
            // same x and z, so their texture stretches vertically.
            foreach (Vector3 vertex in vertices) uvs.Add(new Vector2(vertex.x, vertex.z) / 8f);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(sideTriangles, 0);
            mesh.SetTriangles(topTriangles, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _owned.Add(mesh);
            Transform part = RangeGameProps.Part(root, name, mesh, top);
            part.localPosition = center;
            // This order gives `top` to submesh 0 (plateau and bevel) and `side` to submesh 1
            // (walls), matching the split above.
            part.GetComponent<Renderer>().sharedMaterials = new[] { top, side };
        }

        /// <summary>A small palm: a bent trunk with radial curved fronds.</summary>
        private void Palm(Transform root, Vector3 at, float height, Material leaves)
        {
            // Five boxes, each a fifth of the height plus 0.08 of overlap to hide seams. Each is
            // shifted 0.08 further in x for a slight lean, with centres at height·(s + 0.5)/5.
            for (int segment = 0; segment < 5; segment++)
                _art.Box(root, "Palm trunk", at + new Vector3(segment * 0.08f, height * (segment + 0.5f) / 5, 0),
                    new Vector3(0.48f, height / 5 + 0.08f, 0.48f), _art.Wood);
            // The crown is offset 0.4 in x so it sits over the leaning top of the trunk.
            Vector3 crown = at + new Vector3(0.4f, height, 0);
            // Seven fronds about 51.4° apart, each with its own registered mesh.
            for (int frond = 0; frond < 7; frond++)
            {
                float angle = frond * Mathf.PI * 2 / 7;
                var mesh = new Mesh { name = "Curved palm frond" };
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                for (int piece = 0; piece <= 8; piece++)
                {
                    float t = piece / 8f;
                    // The width is zero at both ends and 0.6 at the middle, so each frond is
                    // pointed.
                    float width = Mathf.Sin(t * Mathf.PI) * 0.6f;
                    // The height rises by 0.55·sin and drops by t², so the frond arches up then
                    // droops to -1 at its tip 4 units out. At t = 0.5 the height is 0.55 - 0.25 =
                    // 0.3.
                    vertices.Add(new Vector3(-width, Mathf.Sin(t * Mathf.PI) * 0.55f - t * t, t * 4f));
                    vertices.Add(new Vector3(width, Mathf.Sin(t * Mathf.PI) * 0.55f - t * t, t * 4f));
                    if (piece != 8)
                    {
                        int v = piece * 2;
                        // Two triangles join each cross-section to the next. The last one has no
                        // next section and adds none.
                        triangles.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 });
                    }
                }
                mesh.SetVertices(vertices);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                _owned.Add(mesh);
                Transform part = RangeGameProps.Part(root, "Palm frond", mesh, leaves);
                part.localPosition = crown;
                // 57.29578 converts the radian angle to degrees for Quaternion.Euler.
                part.localRotation = Quaternion.Euler(0, angle * 57.29578f, 0);
            }
        }
    }
}
