/*
 * Builds a hole's sea and its beach from the terrain heights, the surface map and the sea's
 * outline and levels. Build samples ground height against sea level into a ShoreMap that reaches
 * ShoreMarginMeters past the terrain on each side. BuildSea turns that map into a
 * depth-and-distance texture and a sea mesh. BuildShore then lays sand and rock cover meshes in
 * tiles and scatters boulders on and just off the beach. Sound places looping sea sounds along the
 * shore nearest the line from tee to pin. Every mesh, texture and material made here is handed to
 * BuiltHole.Own.
 */
using System.Collections.Generic;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>The course goes right to the water.</summary>
    public static class Coast
    {
        /// <summary>
        /// Resource path of the sea shader, loaded with Resources.Load in Build; the sea is skipped
        /// when it is missing or unsupported.
        /// </summary>
        public const string SeaShader = "LannoRex/Sea";

        /// <summary>
        /// Resource path of the shore shader; BuildShore lays no beach when it is missing or
        /// unsupported.
        /// </summary>
        public const string ShoreShader = "LannoRex/Shore";

        /// <summary>
        /// How far beyond the terrain on every side the sea's shore map reaches.
        /// </summary>
        public const float ShoreMarginMeters = 384f;

        /// <summary>
        /// The resolution of the sea's shore map on each side.
        /// </summary>
        public const int ShorePixels = 768;

        /// <summary>
        /// Spacing in metres between shore nodes; node (x, z) sits at terrain-local (x * Cell, z *
        /// Cell).
        /// </summary>
        public const float Cell = 1f;

        /// <summary>
        /// The cells on a side of one shore mesh tile.
        /// </summary>
        public const float Tile = 128f;

        /// <summary>
        /// Runs when Unity registers its subsystems, so a cached texture from an earlier play
        /// session is not reused when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            // Clearing the reference makes the next WavePattern call build and upload the texture
            // again.
            s_pattern = null;
        }

        /// <summary>
        /// Cache for WavePattern, shared by every sea material until Forget clears it.
        /// </summary>
        private static Texture2D s_pattern;

        /// <summary>
        /// The looping height texture the sea's detail samples, uploaded once and shared by every hole.
        /// </summary>
        private static Texture2D WavePattern()
        {
            // Later calls return the same texture, so all holes share one upload.
            if (s_pattern != null)
            {
                return s_pattern;
            }

            // Linear colour space and a full mip chain, because the sea reads the texture as
            // heights and tiles it at many distances.
            var smaller = new Texture2D(512, 512, TextureFormat.RGBA32, mipChain: true, linear: true)
            {
                name = "Sea waves",
            };
            smaller.wrapMode = TextureWrapMode.Repeat;
            smaller.filterMode = FilterMode.Trilinear;
            smaller.anisoLevel = 8;
            // Cached before the pixels go up; SetPixelData fills mip level 0 and Apply builds the
            // other levels.
            s_pattern = smaller;
            smaller.SetPixelData(SeaWaves.Pattern(512, seed: 4711), 0);
            // Once made unreadable, the CPU copy is dropped and the pixels cannot be read back or
            // changed.
            smaller.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return s_pattern;
        }

        /// <summary>
        /// Height in metres each shore vertex is pushed out along the terrain normal, so the beach
        /// mesh sits just above the terrain it covers.
        /// </summary>
        private const float Lift = 0.02f;

        /// <summary>
        /// Small threshold used for several things: the least cover worth meshing, the least swell
        /// direction worth using, and the least sand tile size worth setting.
        /// </summary>
        private const float MinCover = 0.01f;

        /// <summary>
        /// Cap on boulders per hole; when more candidates pass, only the first 200 in hashed order
        /// are placed.
        /// </summary>
        private const int MostBoulders = 200;

        /// <summary>
        /// Shader property ids are looked up once here and reused by every material set below.
        /// </summary>
        private static readonly int s_waves = Shader.PropertyToID("_Waves");

        private static readonly int s_shoreMap = Shader.PropertyToID("_ShoreMap");

        private static readonly int s_shoreRect = Shader.PropertyToID("_ShoreRect");

        private static readonly int s_swell = Shader.PropertyToID("_Swell");

        private static readonly int s_seaLevel = Shader.PropertyToID("_SeaLevel");

        private static readonly int s_whole = Shader.PropertyToID("_Whole");

        private static readonly int s_rockTile = Shader.PropertyToID("_RockTile");

        private static readonly int s_sandTint = Shader.PropertyToID("_SandTint");

        private static readonly int s_sandTile = Shader.PropertyToID("_SandTile");

        /// <summary>
        /// The sea and its shore, or <c>false</c> where there is none to make.
        /// </summary>
        public static bool Build(
            BuiltHole built,
            CourseKit kit,
            RegionalCourseAssets regional,
            WaterBody sea,
            float[,] heights,
            byte[,] surfaces
        )
        {
            // Returns false when there is no terrain, no sea level or no height field. A null
            // surface map only stops the beach and boulders later on.
            if (built == null || built.Terrain == null || sea == null || sea.Levels == null || sea.Levels.Length == 0 || heights == null)
            {
                return false;
            }

            var shader = Resources.Load<Shader>(SeaShader);
            if (shader == null || !shader.isSupported)
            {
                return false;
            }

            var layout = built.Layout;
            // Only the first entry of Levels is used as the sea level.
            var level = sea.Levels[0];
            var box = layout.TerrainSize;

            // A survey keeps going past its terrain, so the water's edge stays where it was measured
            // instead of where the terrain ends.
            var surveyed = layout as SurveyedHoleLayout;
            // With no recorded sea level in the survey, surveyed ground is taken as already
            // relative to sea level.
            var seaInSurvey = surveyed != null && surveyed.SurveyData.seaLevel.HasValue ? (float)surveyed.SurveyData.seaLevel.Value : 0f;

            // The map covers the terrain plus 384 m on each side, for example 512 + 768 = 1280 m
            // across 768 pixels for a 512 m terrain. Each sample is ground height minus sea level,
            // so negative values are under water.
            ShoreMap shore = ShoreMap.Of(
                ShorePixels,
                -ShoreMarginMeters,
                -ShoreMarginMeters,
                box + 2f * ShoreMarginMeters,
                (x, z) =>
                {
                    // Inside the terrain, the loaded height field is used rather than the survey.
                    if (x >= 0f && z >= 0f && x <= box && z <= box)
                    {
                        return HeightIn(heights, layout.TerrainHeight, box, x, z) - level;
                    }

                    if (surveyed == null)
                    {
                        // Past the terrain with no survey, the ground is taken as 8 m below sea
                        // level, so the sea runs on past every edge.
                        return -8f;
                    }

                    // Terrain-local coordinates are turned into survey map coordinates before the
                    // surrounding ground is looked up.
                    surveyed.Frame.ToMap(x, z, out var eastward, out var northward);

                    // The surveyed ground is measured against the survey's own sea level.
                    return SurveySurroundings.GroundAtMap(surveyed, eastward, northward) + SurroundingsSunk - seaInSurvey;
                }
            );

            // The sea is built first, because Sound attaches to the object BuildSea returns; it is
            // null when the outline gives no triangles.
            var water = BuildSea(built, kit, shader, sea, level, shore);

            // The beach needs both water in the shore map and a surface map, so play areas can be
            // kept free of it.
            if (shore.HasSea && surfaces != null)
            {
                BuildShore(built, kit, regional, level, heights, surfaces, shore);
            }

            if (shore.HasSea && water != null)
            {
                Sound(built, water, shore, level);
            }

            // True once the shader loaded, even if the sea mesh, beach or sound were not made.
            return true;
        }

        /// <summary>The shore places nearest the line from tee to pin: at <paramref name="most"/>, and no two closer than <paramref name="apart"/> metres.</summary>
        public static List<Vector2> SoundPlaces(ShoreMap shore, Vector2 tee, Vector2 pin, int most, float apart)
        {
            // Empty when there is no shore, no water in it, or a count of zero or less.
            var placed = new List<Vector2>();
            if (shore == null || !shore.HasSea || most <= 0)
            {
                return placed;
            }

            // Only every second texel in each direction is tried, which quarters the work on a
            // 768-pixel map.
            const int Sample = 2;
            var cell = shore.CellMeters;
            var ahead = new List<(float far, Vector2 place)>();
            var line = pin - tee;
            // Kept above zero so a tee and pin at the same spot do not divide by zero; every place
            // is then measured to the tee.
            var span = Mathf.Max(line.sqrMagnitude, 0.0001f);

            for (var row = 0; row < shore.Pixels; row += Sample)
            {
                for (var column = 0; column < shore.Pixels; column += Sample)
                {
                    var index = row * shore.Pixels + column;
                    // Only water texels are kept, and only those within RegionalRockTile shore
                    // cells of land, so the sound stays at the water's edge.
                    if (shore.Depth[index] <= 0f || shore.Distance[index] > RegionalRockTile * cell)
                    {
                        continue;
                    }

                    // Texel centre in terrain-local metres, offset by the map's corner and half a
                    // cell.
                    var place = new Vector2(
                        shore.CornerX + (column + 0.5f) * cell,
                        shore.CornerZ + (row + 0.5f) * cell
                    );

                    // Distance to the nearest point between tee and pin.
                    var progress = Mathf.Clamp01(Vector2.Dot(place - tee, line) / span);
                    // Projection clamped to the segment: for a tee at (0,0), a pin at (100,0) and
                    // a place at (150,20), progress is 1, so the distance is taken to the pin,
                    // about 53.9.
                    var along = tee + line * progress;
                    ahead.Add((Vector2.Distance(place, along), place));
                }
            }

            // Nearest to the play line first, so the greedy pass below picks the places closest to
            // play.
            ahead.Sort((a, b) => a.far.CompareTo(b.far));
            foreach (var (far, place) in ahead)
            {
                var clear = true;
                foreach (var other in placed)
                {
                    // A candidate within apart metres of any place already taken is dropped,
                    // keeping the sounds spread out.
                    if (Vector2.Distance(other, place) < apart)
                    {
                        clear = false;
                        break;
                    }
                }

                if (!clear)
                {
                    continue;
                }

                placed.Add(place);
                if (placed.Count >= most)
                {
                    break;
                }
            }

            return placed;
        }

        private static void Sound(BuiltHole built, GameObject water, ShoreMap shore, float level)
        {
            var origin = built.Terrain.transform.position;
            var teeLocal = built.Tee - origin;
            var pinLocal = built.Pin - origin;
            // At most five sound places, at least 70 m apart, measured in the terrain's local
            // plane.
            var places = SoundPlaces(shore, new Vector2(teeLocal.x, teeLocal.z), new Vector2(pinLocal.x, pinLocal.z), 5, 70f);
            if (places.Count == 0)
            {
                return;
            }

            var anchors = new Vector3[places.Count];
            for (var i = 0; i < anchors.Length; i++)
            {
                // Anchors go back to world space and sit 1 m above the sea surface.
                anchors[i] = origin + new Vector3(places[i].x, level + 1f, places[i].y);
            }

            water.AddComponent<SeaSound>().Stand(anchors);
        }

        /// <summary>The rock texture's tile size where only the regional rocks are found.</summary>
        private const float RegionalRockTile = 2.5f;

        /// <summary>
        /// The sand's share of the bank, and the rock's share through <paramref name="rock"/>.
        /// </summary>
        public static float Cover(float above, float slope, float toSea, float ragged, out float rock)
        {
            // The raggedness is clamped to 0..1, then widens the shingle band: at 0 it reaches 0.9
            // m up and 9 m inland, at 1 it reaches 2.4 m and 26 m.
            ragged = Mathf.Clamp01(ragged);
            var umax = Mathf.Lerp(0.9f, 2.4f, ragged);
            var wmax = Mathf.Lerp(9f, 26f, ragged);

            // Cover fades in from 0.9 m below the water to 0.4 m below it, so nothing is laid on
            // deeper seabed.
            var atWater = Smooth(-0.9f, -0.4f, above);
            // Shingle is a low beach near the water's height that thins out both with height and
            // with distance from the sea.
            var shingle = atWater
                * (1f - Smooth(umax * 0.6f, umax, above))
                * (1f - Smooth(wmax * 0.6f, wmax, toSea));
            // Bank covers steep ground, with slope 0.55 to 0.85 rise per metre. It reaches up to
            // 60 m from the sea and up to 28 m above it.
            var bank = atWater
                * Smooth(0.55f, 0.85f, slope)
                * (1f - Smooth(35f, 60f, toSea))
                * (1f - Smooth(18f, 28f, above));
            var cover = Mathf.Max(shingle, bank);
            // Rock follows steepness, but is full wherever the bank outweighs the shingle. For
            // example, with ragged 0, above 0.2, toSea 3 and slope 0.1, shingle is 1 and bank is
            // 0, so cover is 1 and rock is 0.
            rock = cover <= 0f ? 0f : Mathf.Max(Smooth(0.22f, 0.45f, slope), bank >= shingle ? 1f : 0f);
            return cover;
        }

        /// <summary>
        /// Whether the surface is wild ground rather than ground the course plays on.
        /// </summary>
        public static bool Wild(SurfaceType surface)
        {
            return surface == SurfaceType.Native || surface == SurfaceType.Native || surface == SurfaceType.Native;
        }

        private static float Smooth(float from, float to, float value)
        {
            // InverseLerp clamps to 0..1, so below from gives 0 and above to gives 1, with a
            // smooth ease between.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, value));
        }

        /// <summary>
        /// The terrain's height at a terrain position, bilinearly sampled, in world units.
        /// </summary>
        private static float HeightIn(float[,] heights, float terrainHeight, float size, float x, float z)
        {
            // Assumes a square height field whose side spans size metres, with steps cells between
            // samples.
            var steps = heights.GetLength(0) - 1;
            var tx = Mathf.Clamp(x / size * steps, 0f, steps);
            var tz = Mathf.Clamp(z / size * steps, 0f, steps);
            // Capped at steps - 1 so the +1 neighbours stay in range. At x = size, ix is steps - 1
            // and u is 1, giving the last sample exactly.
            var ix = Mathf.Min((int)tx, steps - 1);
            var iz = Mathf.Min((int)tz, steps - 1);
            var u = tx - ix;
            var v = tz - iz;
            var low = Mathf.Lerp(heights[iz, ix], heights[iz, ix + 1], u);
            var high = Mathf.Lerp(heights[iz + 1, ix], heights[iz + 1, ix + 1], u);
            // For a 513-sample field on 512 m, x = 100.5 gives ix 100 and u 0.5, the mean of
            // columns 100 and 101. The result is scaled by terrainHeight, as height fields store
            // 0..1.
            return Mathf.Lerp(low, high, v) * terrainHeight;
        }

        private static SurfaceType SurfaceIn(byte[,] surfaces, float size, float x, float z)
        {
            var resolution = surfaces.GetLength(0);
            // Nearest cell with no blending, clamped so points past the edge read the border cell.
            var tx = Mathf.Clamp((int)(x / size * resolution), 0, resolution - 1);
            var tz = Mathf.Clamp((int)(z / size * resolution), 0, resolution - 1);
            return (SurfaceType)surfaces[tz, tx];
        }

        private static GameObject BuildSea(
            BuiltHole built,
            CourseKit kit,
            Shader shader,
            WaterBody sea,
            float level,
            ShoreMap shore
        )
        {
            var origin = built.Terrain.transform.position;

            var outline = sea.Outline;
            // The centroid is the mean of the outline points, so the mesh is built around its own
            // middle.
            var centroid = Vector2.zero;
            foreach (var point in outline)
            {
                centroid += point / outline.Length;
            }

            var local = new Vector3[outline.Length];
            for (var i = 0; i < outline.Length; i++)
            {
                local[i] = new Vector3(outline[i].x - centroid.x, 0f, outline[i].y - centroid.y);
            }

            // Triangulates the outline in its own order, so the index list also fits the centred
            // vertices.
            var triangles = PolygonTriangulator.Triangulate(outline);
            if (triangles.Length < 3)
            {
                // No triangle gives no sea object; Build still returns true.
                return null;
            }

            var mesh = new Mesh { name = "Sea", vertices = local, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            built.Own(mesh);

            // Depth and distance to the land beside the sea, one texel per shore element.
            var pixels = shore.Pixels;
            // Two half floats per texel, interleaved to match RGHalf: red holds depth and green
            // holds distance, in the same row order as the shore map.
            var texels = new ushort[pixels * pixels * 2];
            for (var i = 0; i < pixels * pixels; i++)
            {
                texels[i * 2] = Mathf.FloatToHalf(shore.Depth[i]);
                texels[i * 2 + 1] = Mathf.FloatToHalf(shore.Distance[i]);
            }

            var map = new Texture2D(pixels, pixels, TextureFormat.RGHalf, mipChain: false, linear: true)
            {
                name = "Shore map",
            };
            map.wrapMode = TextureWrapMode.Clamp;
            map.filterMode = FilterMode.Bilinear;
            map.SetPixelData(texels, 0);
            // With no mips and bilinear filtering, the shader reads values blended between
            // neighbours, clamped at the map's edge.
            map.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            built.Own(map);

            var material = new Material(shader) { name = "Sea" };
            material.SetTexture(s_waves, WavePattern());
            material.SetTexture(s_shoreMap, map);
            // The first two parts are the map's world-space corner and the third is one over its
            // width, so the shader can turn world x and z into map coordinates.
            material.SetVector(s_shoreRect, new Vector4(origin.x + shore.CornerX, origin.z + shore.CornerZ, 1f / shore.SizeMeters, 1f));

            // The swell runs toward the land, where there is a direction to it.
            var live = Mathf.Abs(shore.TowardLandX) + Mathf.Abs(shore.TowardLandZ) > MinCover;
            material.SetVector(s_swell, new Vector4(live ? shore.TowardLandX : 0f, live ? shore.TowardLandZ : 1f, 1f, 0f));
            built.Own(material);

            var go = new GameObject("Sea");
            // The object is parented first and then moved, so its world position is exact whatever
            // the root's transform.
            go.transform.SetParent(built.Root.transform, false);
            // The mesh was centred on the centroid, so the object is moved back to it, at sea
            // level in world space.
            go.transform.position = origin + new Vector3(centroid.x, level, centroid.y);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            go.layer = 4; // Water

            return go;
        }

        // --- the shore -------------------------------------------------------

        private const float SurroundingsSunk = 0.35f;

        /// <summary>The rock texture's tile size with the scanned rock library's material.</summary>
        private const float ScannedRockTile = 6f;

        private static void BuildShore(
            BuiltHole built,
            CourseKit kit,
            RegionalCourseAssets regional,
            float level,
            float[,] heights,
            byte[,] surfaces,
            ShoreMap shore
        )
        {
            var shader = Resources.Load<Shader>(ShoreShader);
            if (shader == null || !shader.isSupported || kit == null)
            {
                return;
            }

            var layout = built.Layout;
            var data = built.Terrain.terrainData;
            var size = layout.TerrainSize;
            var terrainHeight = layout.TerrainHeight;
            // Nodes run from 0 to size inclusive, so 512 m at 1 m per cell gives 513 per side.
            var count = Mathf.FloorToInt(size / Cell) + 1;

            // The water's side of every shore node: how far each one is from the sea.
            var land = ShoreMap.Of(
                count,
                -0.5f * Cell,
                -0.5f * Cell,
                count * Cell,
                (x, z) => level - HeightIn(heights, terrainHeight, size, x, z)
            );

            var cover = new float[count * count];
            var rock = new float[count * count];
            var any = false;
            for (var z = 0; z < count; z++)
            {
                for (var x = 0; x < count; x++)
                {
                    var hereX = x * Cell;
                    var hereZ = z * Cell;
                    var above = HeightIn(heights, terrainHeight, size, hereX, hereZ) - level;
                    // Nodes more than 1 m under the water or 30 m above it never take cover.
                    if (above < -1f || above > 30f)
                    {
                        continue;
                    }

                    var index = z * count + x;
                    var toSea = land.Distance[index];
                    // Past 63 m from the water both shingle and bank in Cover are already zero, so
                    // these nodes are skipped early.
                    if (toSea >= 63f)
                    {
                        continue;
                    }

                    // Central differences 1 m either side, clamped at the terrain edge by
                    // HeightIn.
                    var dx = HeightIn(heights, terrainHeight, size, hereX + 1f, hereZ) - HeightIn(heights, terrainHeight, size, hereX - 1f, hereZ);
                    var dz = HeightIn(heights, terrainHeight, size, hereX, hereZ + 1f) - HeightIn(heights, terrainHeight, size, hereX, hereZ - 1f);
                    // The gradient's length over the 2 m span gives rise per metre, the unit
                    // Cover's slope thresholds use.
                    var slope = Mathf.Sqrt(dx * dx + dz * dz) / 2f;
                    // Two octaves of Perlin noise, weighted 0.6 and 0.4, stay within 0..1 and vary
                    // how far the shingle reaches from place to place.
                    var ragged = 0.6f * Mathf.PerlinNoise(hereX / 23f + 4.1f, hereZ / 23f + 8.6f)
                        + 0.4f * Mathf.PerlinNoise(hereX / 6.1f + 17.3f, hereZ / 6.1f + 2.2f);

                    var amount = Cover(above, slope, toSea, ragged, out var rocky);
                    if (amount <= MinCover)
                    {
                        continue;
                    }

                    // Cover is cut to zero beside play areas and halved near them, then tested
                    // again.
                    amount *= ClearOfPlay(surfaces, size, hereX, hereZ);
                    if (amount <= MinCover)
                    {
                        continue;
                    }

                    cover[index] = amount;
                    rock[index] = rocky;
                    any = true;
                }
            }

            if (!any)
            {
                return;
            }

            // The rock prefabs and the stone material are chosen before the shore material,
            // because its rock textures come from that stone.
            var rocks = Stones(regional, out var stone, out var rockTile);
            // The shader takes sea level in world height, the terrain's y plus the level.
            var material = ShoreMaterial(shader, kit, stone, rockTile, built.Terrain.transform.position.y + level);
            built.Own(material);

            var holder = new GameObject("Shore");
            // The holder is parented to the terrain with no offset, so tile vertices given in
            // terrain-local metres land in place.
            holder.transform.SetParent(built.Terrain.transform, false);
            var cells = Mathf.RoundToInt(Tile);
            // Tiles of 128 cells each. For 513 nodes they start at 0, 128, 256 and 384, and Lay
            // cuts the last one to end at node 512.
            for (var z0 = 0; z0 < count - 1; z0 += cells)
            {
                for (var x0 = 0; x0 < count - 1; x0 += cells)
                {
                    Lay(built, holder.transform, data, cover, rock, count, x0, z0, cells, material);
                }
            }

            if (rocks.Length != 0)
            {
                // The boulders use a copy of the shore material with _Whole set to 1, so the sand
                // and rock settings carry over.
                var boulders = new Material(material) { name = "Shore boulders" };
                boulders.SetFloat(s_whole, 1f);
                built.Own(boulders);
                PlaceBoulders(built, rocks, boulders, level, heights, surfaces, cover, rock, count, shore);
            }
        }

        private static GameObject[] Stones(RegionalCourseAssets regional, out Material stone, out float rockTile)
        {
            stone = null;
            rockTile = RegionalRockTile;
            var found = new List<GameObject>();

            // The scanned rock library first; the regional rocks only where it gave none.
            var library = Resources.Load<MountainEnvironmentRockLibrary>("LannoRex/MountainEnvironmentRockLibrary");
            if (library != null && library.rocks != null)
            {
                foreach (var prefab in library.rocks)
                {
                    // Prefabs whose names contain "roots", in any case, are left out.
                    if (prefab == null || prefab.name.IndexOf("roots", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    found.Add(prefab);
                    // The first prefab named with "flat" gives the stone texture. Only then does
                    // the rock tile become ScannedRockTile, since that material came from the
                    // library.
                    if (stone == null && prefab.name.IndexOf("flat", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        stone = MaterialOf(prefab);
                    }
                }

                if (stone != null)
                {
                    rockTile = ScannedRockTile;
                }
            }

            if (found.Count == 0 && regional != null && regional.rocks != null)
            {
                foreach (var prefab in regional.rocks)
                {
                    if (prefab != null)
                    {
                        found.Add(prefab);
                    }
                }
            }

            // With no "flat" stone, the first found prefab that has a renderer gives the material,
            // and the rock tile stays RegionalRockTile.
            for (var i = 0; i < found.Count && stone == null; i++)
            {
                stone = MaterialOf(found[i]);
            }

            return found.ToArray();
        }

        private static Material MaterialOf(GameObject prefab)
        {
            var renderer = prefab.GetComponentInChildren<Renderer>();
            // Uses the first renderer in the prefab's hierarchy and its first shared material.
            return renderer != null ? renderer.sharedMaterial : null;
        }

        /// <summary>
        /// What of a shore node is kept: none on or beside ground the course plays on, half where
        /// playable ground is near, all of it in wild ground all round.
        /// </summary>
        private static float ClearOfPlay(byte[,] surfaces, float size, float x, float z)
        {
            if (!Wild(SurfaceIn(surfaces, size, x, z)))
            {
                return 0f;
            }

            // The eight headings are 45 degrees apart and are tried at 2.5 m and at 5 m.
            const float RockRing = 2.5f;
            var clear = 1f;
            for (var step = 0; step < 8; step++)
            {
                var heading = step * Mathf.PI * 0.25f;
                var dx = Mathf.Cos(heading);
                var dz = Mathf.Sin(heading);

                if (!Wild(SurfaceIn(surfaces, size, x + dx * RockRing, z + dz * RockRing)))
                {
                    // Any non-wild surface within 2.5 m removes the cover entirely.
                    return 0f;
                }

                if (!Wild(SurfaceIn(surfaces, size, x + dx * 5f, z + dz * 5f)))
                {
                    // A non-wild surface only at 5 m halves the cover; the loop keeps going,
                    // because a closer hit in a later heading can still give zero.
                    clear = 0.5f;
                }
            }

            return clear;
        }

        private static Material ShoreMaterial(Shader shader, CourseKit kit, Material stone, float rockTile, float seaLevelInWorld)
        {
            var material = new Material(shader) { name = "Shore" };
            material.SetFloat(s_seaLevel, seaLevelInWorld);
            material.SetFloat(s_rockTile, rockTile);

            // Sand comes from the kit's ninth terrain layer, if there is one. Without it, the
            // shader's own sand defaults stay.
            var sand = kit.terrainLayers != null && kit.terrainLayers.Length > 8 ? kit.terrainLayers[8] : null;
            if (sand != null)
            {
                material.SetTexture("_Sand", sand.diffuseTexture);
                material.SetTexture("_SandNormal", sand.normalMapTexture);
                var tint = sand.diffuseRemapMax;
                // The sand tint is the layer's remap maximum, darkened slightly and a little more
                // in blue.
                material.SetColor(s_sandTint, new Color(tint.x * 0.92f, tint.y * 0.91f, tint.z * 0.88f, 1f));
                if (sand.tileSize.x > MinCover)
                {
                    material.SetFloat(s_sandTile, sand.tileSize.x);
                }
            }

            if (stone != null)
            {
                // Uses _BaseMap when the stone material has it, otherwise its main texture.
                var colour = stone.HasProperty("_BaseMap") ? stone.GetTexture("_BaseMap") : stone.mainTexture;
                if (colour != null)
                {
                    material.SetTexture("_Rock", colour);
                }

                if (stone.HasProperty("_BumpMap") && stone.GetTexture("_BumpMap") != null)
                {
                    material.SetTexture("_RockNormal", stone.GetTexture("_BumpMap"));
                }
            }

            return material;
        }

        /// <summary>
        /// One tile of shore mesh, meshed only where it carries cover.
        /// </summary>
        private static void Lay(
            BuiltHole built,
            Transform parent,
            TerrainData data,
            float[] cover,
            float[] rock,
            int count,
            int x0,
            int z0,
            int cells,
            Material material
        )
        {
            // Quads stop at the last node, so a tile at the far edge may be smaller than cells.
            var x1 = Mathf.Min(x0 + cells, count - 1);
            var z1 = Mathf.Min(z0 + cells, count - 1);
            var side = cells + 1;
            // Each slot holds a vertex index plus one, so 0 means the node has no vertex yet and
            // shared corners are made only once.
            var slot = new int[side * side];
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var colours = new List<Color32>();
            var triangles = new List<int>();

            int Vertex(int x, int z)
            {
                var key = (z - z0) * side + (x - x0);
                if (slot[key] > 0)
                {
                    return slot[key] - 1;
                }

                // The terrain is sampled through TerrainData at normalised coordinates, so the
                // mesh follows the terrain as it was built rather than the source height array.
                var normalised = new Vector2(x * Cell / data.size.x, z * Cell / data.size.z);
                var normal = data.GetInterpolatedNormal(normalised.x, normalised.y);
                vertices.Add(
                    new Vector3(x * Cell, data.GetInterpolatedHeight(normalised.x, normalised.y), z * Cell) + normal * Lift
                );
                normals.Add(normal);
                var texel = z * count + x;
                // Red carries rock and alpha carries cover, each 0..255; the shader reads its
                // blend from the vertex colour.
                colours.Add(new Color32(
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(rock[texel]) * 255f),
                    255,
                    255,
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(cover[texel]) * 255f)
                ));
                slot[key] = vertices.Count;
                return vertices.Count - 1;
            }

            for (var z = z0; z < z1; z++)
            {
                for (var x = x0; x < x1; x++)
                {
                    var i = z * count + x;
                    // A quad is skipped only when all four corners fall below MinCover, so cover
                    // fades out to zero along its edges.
                    if (cover[i] < MinCover && cover[i + 1] < MinCover && cover[i + count] < MinCover && cover[i + count + 1] < MinCover)
                    {
                        continue;
                    }

                    var sw = Vertex(x, z);
                    var se = Vertex(x + 1, z);
                    var nw = Vertex(x, z + 1);
                    var ne = Vertex(x + 1, z + 1);
                    // Each quad is two triangles, sw-nw-ne and sw-ne-se.
                    triangles.Add(sw);
                    triangles.Add(nw);
                    triangles.Add(ne);
                    triangles.Add(sw);
                    triangles.Add(ne);
                    triangles.Add(se);
                }
            }

            // A tile with no covered quad gets no object and no mesh.
            if (triangles.Count == 0)
            {
                return;
            }

            var mesh = new Mesh
            {
                name = "Shore",
                indexFormat = vertices.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
            };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            built.Own(mesh);

            var go = new GameObject("Shore " + x0 + "," + z0);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>A hash of two integers in [0,1), for the boulders' own draws.</summary>
        private static float Hash(int a, int b)
        {
            // Integer overflow wraps here, since C# does not check arithmetic by default, and the
            // xor-shift steps mix the bits.
            var h = a * 374761393 + b * 668265263;
            var m = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Only the low 24 bits are kept, over 2^24, so the result lies in [0, 1) and the same
            // pair always gives the same value.
            return (float)(uint)((m ^ (int)((uint)m >> 16)) & 0xffffff) / 16777216f;
        }

        /// <summary>How likely a boulder is at a shore node of this cover, rock, height and grouping.</summary>
        public static float BoulderChance(float cover, float rock, float above, float group)
        {
            // Only well-covered nodes from 0.5 m under the water to 1.1 m above it get boulders.
            if (cover < 0.6f || above < -0.5f || above > 1.1f)
            {
                return 0f;
            }

            // From 0.1 on sand to 0.45 on full rock, scaled by the grouping noise so boulders
            // gather in patches. For example, cover 0.8, rock 1 and group 0.7 give 0.45.
            return Mathf.Lerp(0.1f, 0.45f, Mathf.Clamp01(rock)) * Smooth(0.38f, 0.62f, group);
        }

        /// <summary>
        /// How likely a boulder stands awash at <paramref name="depth"/> metres of water that runs ashore
        /// <paramref name="toLand"/> away.
        /// </summary>
        public static float AwashChance(float depth, float toLand, float group)
        {
            // Only in water 0.5 to 2.5 m deep and 3 to 34 m from land, at most 0.16, and fading
            // out from 20 m to 34 m.
            return depth < 0.5f || depth > RegionalRockTile || toLand < 3f || toLand > 34f
                ? 0f
                : 0.16f * Smooth(0.5f, 0.72f, group) * (1f - Smooth(20f, 34f, toLand));
        }

        /// <summary>
        /// Boulders ashore and awash where the shore is wild and clear of play.
        /// </summary>
        private static void PlaceBoulders(
            BuiltHole built,
            GameObject[] rocks,
            Material material,
            float level,
            float[,] heights,
            byte[,] surfaces,
            float[] cover,
            float[] rock,
            int count,
            ShoreMap shore
        )
        {
            var layout = built.Layout;
            var size = layout.TerrainSize;
            var terrainHeight = layout.TerrainHeight;
            var seed = layout.Seed;
            var cards = new List<(float order, int x, int z, bool awash)>();
            // Every third node is tried, leaving a three-node border, which spaces candidates
            // about 3 m apart.
            for (var z = 3; z < count - 3; z += 3)
            {
                for (var x = 3; x < count - 3; x += 3)
                {
                    var index = z * count + x;
                    var hereX = x * Cell;
                    var hereZ = z * Cell;
                    var above = HeightIn(heights, terrainHeight, size, hereX, hereZ) - level;
                    // The seed shifts the noise, so each layout groups its boulders differently.
                    var group = Mathf.PerlinNoise(hereX / 31f + 2.9f + (seed % 97), hereZ / 31f + 6.3f);
                    var chance = BoulderChance(cover[index], rock[index], above, group);

                    // Below the water, where no ground boulder goes: an awash one may.
                    var awash = false;
                    // An awash boulder is only tried where no ground boulder can go and the node
                    // is under the water.
                    if (chance <= 0f && above < 0f)
                    {
                        shore.At(hereX, hereZ, out var depth, out var toLand);
                        chance = AwashChance(-above, toLand, Mathf.PerlinNoise(hereX / 23f + 9.4f + (seed % 89), hereZ / 23f + 1.7f));
                        awash = true;
                    }

                    // Hash gives a steady draw per node and seed, so a layout always places the
                    // same boulders.
                    if (chance <= 0f || Hash(x + seed, z) >= chance)
                    {
                        continue;
                    }

                    if (!FarFromPlay(surfaces, size, hereX, hereZ, 12f))
                    {
                        continue;
                    }

                    // A separate hash gives the order. Sorting by it before taking the first 200
                    // picks a spread across the shore rather than the first rows.
                    cards.Add((Hash(z, x + seed * 3), x, z, awash));
                }
            }

            if (cards.Count == 0)
            {
                return;
            }

            cards.Sort((a, b) => a.order.CompareTo(b.order));
            var holder = new GameObject("Shore boulders").transform;
            holder.SetParent(built.Root.transform, false);
            var origin = built.Terrain.transform.position;
            var seaY = origin.y + level;
            for (var n = 0; n < cards.Count && n < MostBoulders; n++)
            {
                var card = cards[n];
                // Picks a prefab by hash; the Min keeps the index within the array.
                var prefab = rocks[Mathf.Min(rocks.Length - 1, (int)(Hash(card.x, card.z + seed) * rocks.Length))];
                if (prefab == null)
                {
                    continue;
                }

                var grow = Hash(card.x * 7 + 1, card.z * 3 + seed);
                var scale = card.awash
                    ? 0.9f + 1.3f * grow
                    : 0.6f + 1.5f * grow * grow;
                // Each stone is shifted up to one cell either way from its node, so the three-node
                // grid does not show.
                var spot = new Vector2((card.x + (Hash(card.x, card.z * 5) - 0.5f) * 2f) * Cell, (card.z + (Hash(card.x * 5, card.z) - 0.5f) * 2f) * Cell);

                // Sunk a little into the ground, more the larger the stone.
                var foot = RuntimeHoleBuilder.OnTerrain(built.Terrain, spot, -0.2f * scale);
                // Up to 12 degrees of tilt either way, with the yaw taken from the sort key.
                var tilt = Quaternion.Euler(
                    (Hash(card.x + 11, card.z) - 0.5f) * 24f,
                    card.order * 360f,
                    (Hash(card.x, card.z + 11) - 0.5f) * 24f
                );
                var copy = Object.Instantiate(prefab, foot, tilt, holder);

                // No obstacle and no collider: a boulder the ball can hit is a hazard nobody placed.
                copy.transform.localScale = prefab.transform.localScale * scale;
                foreach (var body in copy.GetComponentsInChildren<BallObstacle>(true))
                {
                    Remove(body);
                }

                foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                {
                    Remove(collider);
                }

                bool placed = false;
                // Starts empty at the foot, replaced by the first renderer's bounds, then grown
                // with the rest; placed records whether any renderer was found.
                var bounds = new Bounds(foot, Vector3.zero);
                foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
                {
                    // Every material slot gets the boulder material, with at least one slot.
                    var mapped = new Material[Mathf.Max(1, renderer.sharedMaterials.Length)];
                    for (var i = 0; i < mapped.Length; i++)
                    {
                        mapped[i] = material;
                    }

                    renderer.sharedMaterials = mapped;
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    if (placed)
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                    else
                    {
                        bounds = renderer.bounds;
                    }

                    placed = true;
                }

                // An awash stone stands with only its top above the water.
                if (card.awash && placed)
                {
                    // Between 25% and 45% of the stone's height stays above the water. For a stone
                    // 2 m tall and a hash of 0.5, the top ends 0.7 m above sea level.
                    var depth = bounds.size.y * (0.25f + 0.2f * Hash(card.x + 3, card.z + 7));
                    // The shift lifts or lowers the stone so its top sits at sea level plus that
                    // amount.
                    var shift = seaY + depth - bounds.max.y;
                    copy.transform.position += Vector3.up * shift;
                }
            }
        }

        /// <summary>
        /// Whether the ground stays wild in twelve directions at a third, two thirds and all of
        /// <paramref name="meters"/>.
        /// </summary>
        private static bool FarFromPlay(byte[,] surfaces, float size, float x, float z, float meters)
        {
            // Tests 36 points, at 4, 8 and 12 m for the 12 m used here, 30 degrees apart, and
            // fails on the first non-wild surface.
            for (var step = 1; step <= 3; step++)
            {
                var reach = meters * step / 3f;
                for (var direction = 0; direction < 12; direction++)
                {
                    var heading = direction * Mathf.PI / 6f;
                    if (!Wild(SurfaceIn(surfaces, size, x + Mathf.Cos(heading) * reach, z + Mathf.Sin(heading) * reach)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Destroys a boulder's component at once.</summary>
        private static void Remove(Object thing)
        {
            // DestroyImmediate removes the component at once, unlike Destroy, which waits until
            // the end of the frame, so the renderers and bounds read next no longer include it.
            Object.DestroyImmediate(thing);
        }
    }
}
