/*
 * Builds the tree-line horizon around a built hole as one mesh, with a small palette texture for
 * its colours. CountryOf turns the hole's layout into a Country, which sets tree coverage, conifer
 * share, scrub and relief. BuildMesh casts 2880 bearings from the terrain centre and finds, for
 * each, the hole's edge, the rim height and, for surveyed holes, how far the survey reaches.
 * RingOf then lays out ground, runs of woods and crowns for each of three rings. BuildMesh stacks
 * one vertex row per profile point in every column and stitches neighbouring columns into quads,
 * closing the circle. Build copies the kit's material onto that mesh and adds mountain backdrops
 * for surveyed holes in Canada.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// The horizon behind the course as a tree line: a few rings around the hole, each a strip of
    /// ground with a band of tree crowns standing on it, drawn in the colours of the hole's country.
    ///
    /// The country decides the mood: a closed wood covers the bearings with touching crowns,
    /// <em>scrub</em> is a low ragged fringe with the ground showing between, and open country
    /// keeps little more than the ground itself.
    /// </summary>
    public static class HorizonTreeline
    {
        /// <summary>Columns around the course; between the columns the surface is straight.</summary>
        public const int Columns = 2880;

        /// <summary>
        /// Width of the palette texture. Columns 0..11 are tree tints and 12..15 are land, so the
        /// land U of 0.84375 (13.5/16) falls on the centre of column 13.
        /// </summary>
        private const int PaletteColumns = 16;
        /// <summary>
        /// Palette columns below this are tree tints, blended from the conifer colour at column 0
        /// to the broadleaf colour at column 11.
        /// </summary>
        private const int TreeTints = 12;
        /// <summary>
        /// Number of mountain backdrops placed around a Canadian hole, one every 60 degrees.
        /// </summary>
        private const int SectorCount = 6;

        /// <summary>How far past the edge of a made-up hole each ring stands, in metres.</summary>
        private static readonly float[] s_madeUpBeyond = { 30f, 165f, 390f };

        /// <summary>How far past the edge of the surveyed ground each ring stands, in metres.</summary>
        private static readonly float[] s_surveyedBeyond = { 50f, 240f, 520f };

        /// <summary>Per ring, the ground's lift and the height of its rolling hills, in metres.</summary>
        private static readonly float[] s_lift = { 0f, 5f, 12f };
        /// <summary>
        /// s_lift and s_hills are indexed by ring, so each must hold at least as many entries as
        /// the beyond array in use, three here.
        /// </summary>
        private static readonly float[] s_hills = { 0f, 6f, 14f };

        /// <summary>Builds the line on an already-built hole.</summary>
        public static GameObject Build(BuiltHole built, CourseKit kit)
        {
            // A null hole returns before anything is added to the scene.
            if (built == null) return null;
            // The skyline view is added before the remaining checks, so it is present even when no
            // woods are built.
            HorizonSkylineView.Add(built);
            if (built.Terrain == null || kit == null) return null;
            var material = kit.surroundingsMaterial;
            if (material == null) return null;
            var country = CountryOf(built.Layout);

            // The palette and material are made only once a mesh exists, so no texture or material
            // is left over when the mesh fails.
            var mesh = BuildMesh(built, country);
            if (mesh == null) return null;

            var palette = Palette(country);
            // The kit material is copied, so setting the palette and colours here leaves the kit's
            // own material untouched.
            var woodsMaterial = new Material(material) { name = "Horizon woods" };
            woodsMaterial.mainTexture = palette;
            // Shaders with a _BaseMap read their texture there. Unit scale and zero offset let the
            // mesh UVs address palette texels directly.
            if (woodsMaterial.HasProperty("_BaseMap"))
            {
                woodsMaterial.SetTexture("_BaseMap", palette);
                woodsMaterial.SetTextureScale("_BaseMap", Vector2.one);
                woodsMaterial.SetTextureOffset("_BaseMap", Vector2.zero);
            }
            // A white base colour keeps the palette colours unchanged, and zero smoothness keeps
            // the tree line matte.
            if (woodsMaterial.HasProperty("_BaseColor")) woodsMaterial.SetColor("_BaseColor", Color.white);
            if (woodsMaterial.HasProperty("_Smoothness")) woodsMaterial.SetFloat("_Smoothness", 0f);
            // The mesh, texture and material are handed to the built hole through Own, which ties
            // them to it.
            built.Own(mesh);
            built.Own(palette);
            built.Own(woodsMaterial);

            // Placed at the world origin with no rotation, the host needs no further offset.
            // BuildMesh already adds the terrain's world position to every vertex.
            var host = new GameObject("Horizon woods");
            host.transform.SetParent(built.Root.transform, worldPositionStays: false);
            host.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = woodsMaterial;
            // Shadows and probes are off, so the look comes only from the mesh normals and the
            // palette.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Mountains are added only after the woods were built; every earlier return skips
            // them.
            AddMountainBackdrops(built);
            return host;
        }

        /// <summary>
        /// Places prefab mountain massifs far out around a surveyed hole, and only in the Canada
        /// region.
        /// </summary>
        private static void AddMountainBackdrops(BuiltHole built)
        {
            if (!(built.Layout is SurveyedHoleLayout surveyed)
                || CourseRegions.Resolve(surveyed.SurveyData) != CourseRegion.Canada)
                return;
            // Where the skyline view already draws the real mountains, the prefab massifs stay out.
            if (HorizonSkylineView.ReplacesMountainMeshes(surveyed)) return;
            // At least three background terrains are needed, because sectors pick among the first
            // three.
            var library = Resources.Load<MountainEnvironmentRockLibrary>(
                "LannoRex/MountainEnvironmentRockLibrary");
            if (library == null || library.backgroundTerrains == null
                || library.backgroundTerrains.Length < 3) return;
            var terrain = built.Terrain;
            float half = built.Layout.TerrainSize * 0.5f;
            var center = terrain.transform.position + new Vector3(half, 0f, half);
            // The centre is lifted to the terrain's height at the middle of the square, so
            // backdrop heights are measured from the ground there.
            center.y = terrain.SampleHeight(center) + terrain.transform.position.y;
            var group = new GameObject("Mountain skyline");
            group.transform.SetParent(built.Root.transform, worldPositionStays: false);
            for (int sector = 0; sector < SectorCount; sector++)
            {
                // Bearings step 60 degrees from an 18-degree start; sector 2 sits at 138 degrees.
                // The direction is (sin, cos), so zero degrees points along +z.
                var bearing = (sector * 360f / SectorCount + 18f) * Mathf.Deg2Rad;
                // The seed rotates which prefab each sector gets. Mathf.Abs handles negative
                // seeds, because C#'s % keeps the sign: a seed of -5 gives 2, so sector 0 uses
                // prefab 2.
                var source = library.backgroundTerrains[(sector + Mathf.Abs(built.Layout.Seed % 3)) % 3];
                // A missing prefab leaves that sector empty while the others are still placed.
                if (source == null) continue;
                var direction = new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing));
                // Distance is the survey reach plus 1100 m, clamped to 1500..1900 m. A reach of
                // 300 m gives 1400, raised to 1500; the 4000 m cap gives 1900.
                var distance = Mathf.Clamp(
                    SurveyReach(surveyed, new Vector2(half, half), new Vector2(direction.x, direction.z)) + 1100f,
                    1500f, 1900f);
                var instance = GameObject.Instantiate(source, group.transform);
                instance.name = "Mountain sector " + (sector + 1);
                // Each massif is sunk 65 m below the centre's ground and turned to face back
                // toward the hole.
                instance.transform.SetPositionAndRotation(center + direction * distance - Vector3.up * 65f,
                        Quaternion.LookRotation(-direction, Vector3.up));
            }
        }

        /// <summary>The trees and ground around the hole: from the tree density of a made-up hole,
        /// from the region of a surveyed one.</summary>
        public static Country CountryOf(IHoleLayout layout)
        {
            // The defaults describe a closed mixed wood. Surveyed regions not named in the switch
            // below keep them.
            var country = new Country
            {
                Coverage = 0.95f,
                ConiferShare = 0.3f,
                Relief = 1f,
                Broadleaf = new Color(0.19f, 0.29f, 0.1f),
                Conifer = new Color(0.1f, 0.18f, 0.1f),
                Land = new Color(0.21f, 0.31f, 0.12f),
            };
            if (!(layout is SurveyedHoleLayout surveyed))
            {
                // Tree density from 0.05 to 0.55 maps to 0..1, clamped. A density of 0.3 gives
                // 0.5, so coverage is 0.57 and relief 0.725.
                float density = Mathf.InverseLerp(0.05f, 0.55f, layout.TreeDensity);
                country.Coverage = Mathf.Lerp(0.14f, 1f, density);
                country.ConiferShare = 0.35f;
                country.Relief = Mathf.Lerp(0.45f, 1f, density);
                // Sparse made-up holes, below 0.35 of that scale, get a drier land colour.
                if (density < 0.35f)
                {
                    country.Land = new Color(0.38f, 0.39f, 0.2f);
                }
                return country;
            }
            // Surveyed rings take their ground from the survey, so the lift and hills added on top
            // are scaled down to 0.35.
            country.Relief = 0.35f;
            switch (CourseRegions.Resolve(surveyed.SurveyData))
            {
                case CourseRegion.Scotland:
                    country.Coverage = 0.25f;
                    // Scrub switches RingOf to low stand heights and small bushy crowns, and
                    // lowers the ragged edge along the crest.
                    country.Scrub = true;
                    country.ConiferShare = 0f;
                    country.Broadleaf = new Color(0.33f, 0.34f, 0.22f);
                    country.Land = new Color(0.6f, 0.52f, 0.38f);
                    break;
                case CourseRegion.Ireland:
                    country.Coverage = 0.35f;
                    country.Scrub = true;
                    country.ConiferShare = 0.3f;
                    country.Broadleaf = new Color(0.3f, 0.33f, 0.22f);
                    country.Land = new Color(0.55f, 0.5f, 0.36f);
                    break;
                case CourseRegion.Canada:
                case CourseRegion.Scandinavia:
                    country.Coverage = 0.9f;
                    country.ConiferShare = 0.85f;
                    break;
                case CourseRegion.PacificNorthwest:
                    country.Coverage = 1f;
                    country.ConiferShare = 0.85f;
                    break;
                case CourseRegion.Australia:
                    country.Coverage = 0.6f;
                    country.ConiferShare = 0.2f;
                    country.Broadleaf = new Color(0.24f, 0.3f, 0.14f);
                    country.Land = new Color(0.55f, 0.48f, 0.28f);
                    break;
                case CourseRegion.France:
                    country.Coverage = 0.65f;
                    country.ConiferShare = 0.12f;
                    break;
                case CourseRegion.UnitedStates:
                    country.Coverage = 0.95f;
                    country.ConiferShare = 0.45f;
                    break;
                case CourseRegion.England:
                case CourseRegion.Wales:
                    country.Coverage = 0.7f;
                    country.ConiferShare = 0.1f;
                    break;
            }
            // Open landscapes keep 40% of the region's coverage; Scotland's 0.25 drops to 0.1.
            if (surveyed.OpenLandscape)
            {
                country.Coverage *= 0.4f;
            }
            return country;
        }

        /// <summary>A repeatable value in 0..1 for a pair of integers.</summary>
        private static float Hash(int a, int b)
        {
            // Integer products wrap around under C#'s default unchecked arithmetic, which is part
            // of the mixing.
            int mixed = a * 374761393 + b * 668265263;
            int scrambled = (mixed ^ (int)((uint)mixed >> 13)) * 1274126177;
            // Only the low 24 bits are kept and divided by 2^24, so the result lies in [0, 1) and
            // never reaches 1.
            return ((scrambled ^ (int)((uint)scrambled >> 16)) & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Builds the whole horizon mesh. Vertex rows run around the circle, and each column's rows
        /// run from the hole outward.
        /// </summary>
        private static Mesh BuildMesh(BuiltHole built, Country country)
        {
            var layout = built.Layout;
            var terrain = built.Terrain;
            var origin = terrain.transform.position;
            float half = layout.TerrainSize * 0.5f;
            var center = new Vector2(half, half);
            var surveyed = layout as SurveyedHoleLayout;
            // Surveyed holes place their rings farther out, and measure from the survey's reach
            // rather than the terrain edge.
            var beyond = surveyed != null ? s_surveyedBeyond : s_madeUpBeyond;
            var directions = new Vector2[Columns];
            var edge = new float[Columns];
            var reach = new float[Columns];
            var rim = new float[Columns];
            for (int column = 0; column < Columns; column++)
            {
                // Column 0 points along -y and each column turns 0.125 degrees (360/2880), so the
                // columns cover the full circle once.
                float angle = -Mathf.PI * 0.5f + column * 2f * Mathf.PI / Columns;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                directions[column] = direction;
                // Distance from the centre to the square terrain's border along this bearing. With
                // half = 500 m, an axis bearing gives 500 m and a diagonal about 707 m.
                edge[column] = half / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.y));
                // Sampling 0.5 m inside the border keeps the rim height on the terrain.
                var onEdge = center + direction * (edge[column] - 0.5f);
                rim[column] = terrain.SampleHeight(origin + new Vector3(onEdge.x, 0f, onEdge.y)) + origin.y;
                // On surveyed holes the base distance is at least the terrain edge, and farther
                // wherever the survey extends beyond it.
                reach[column] = surveyed != null
                    ? Mathf.Max(edge[column], SurveyReach(surveyed, center, direction))
                    : edge[column];
            }

            // Seeding from the layout seed makes the same hole always get the same hills.
            var random = new System.Random(layout.Seed ^ 5904355);
            var noiseOffset = new Vector2((float)random.NextDouble() * 200f, (float)random.NextDouble() * 200f);
            var rings = new Ring[beyond.Length];
            for (int k = 0; k < rings.Length; k++)
            {
                // Each ring gets its own generator, seeded from the hole's seed and the ring
                // index, so its runs and crowns do not depend on the other rings' draws.
                rings[k] = RingOf(k, beyond[k], built, surveyed, country, center, directions, reach, rim,
                    noiseOffset, new System.Random(layout.Seed * 31 + 7919 * (k + 1)));
            }

            // A made-up hole gets a skirt from its own edge out to the first ring.
            bool skirt = surveyed == null;
            // Each column holds an optional skirt row, six rows per ring (foot, three steps, top,
            // back) and a final far row. A made-up hole has 1 + 18 + 1 = 20 rows; a surveyed hole
            // has 19.
            int rowsPerColumn = (skirt ? 1 : 0) + rings.Length * 6 + 1;
            // Vertices are stored row by row, with index = row * Columns + column, so each row is
            // a full circle of 2880 vertices.
            var vertices = new Vector3[Columns * rowsPerColumn];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            // The palette's land column.
            float landU = 0.84375f;

            for (int column = 0; column < Columns; column++)
            {
                var direction = directions[column];
                var inward = new Vector3(-direction.x, 0f, -direction.y);
                var side = new Vector3(-direction.y, 0f, direction.x);
                int row = 0;

                // Writes the current column's next row and advances the row. Every column must put
                // the same rows in the same order, matching rowsPerColumn, or the triangles below
                // join the wrong vertices.
                void Put(float radius, float height, Vector3 facing, float u, float v)
                {
                    var at = center + direction * radius;
                    int index = row * Columns + column;
                    // Height is absolute, while x and z are offset from the terrain's corner,
                    // because radii are measured within the terrain square.
                    vertices[index] = new Vector3(origin.x + at.x, height, origin.z + at.y);
                    normals[index] = facing.normalized;
                    uvs[index] = new Vector2(u, v);
                    row++;
                }

                if (skirt)
                {
                    // The skirt starts 0.4 m below the rim at the hole's own edge, filling the gap
                    // out to the first ring.
                    Put(edge[column], rim[column] - 0.4f, Vector3.up, landU, 0.875f);
                }
                for (int k = 0; k < rings.Length; k++)
                {
                    var ring = rings[k];
                    float tint = ring.Tint[column];
                    float slope = ring.Slope[column];
                    // A tint on the land column marks a column RingOf left without woods. Such a
                    // column takes the land texel row at v = 0.875 throughout.
                    bool bare = tint >= landU - 0.01f;
                    // The first ring starts at the skirt's height on made-up holes, or 2.5 m under
                    // its ground on surveyed ones. Later rings start 1.5 m under their ground.
                    float foot = k == 0
                        ? (skirt ? rim[column] - 0.4f : ring.Land[column] - 2.5f)
                        : ring.Land[column] - 1.5f;
                    // The foot's normal leans toward the hole and slightly up.
                    Put(ring.Radius[column], foot, inward + Vector3.up * 0.35f, tint, bare ? 0.875f : 0.125f);
                    for (int step = 1; step <= 3; step++)
                    {
                        float fraction = step / 4f;
                        // The three steps sit at fractions 0.25, 0.5 and 0.75. The first lands on
                        // Mid exactly, through the branch below; the next two reach a third and
                        // two thirds of the way from Mid to Top.
                        float rise = Mathf.Lerp(ring.Mid[column], ring.Top[column], Mathf.Max(0f, (fraction - 0.25f) / 0.75f));
                        if (fraction <= 0.25f)
                        {
                            rise = Mathf.Lerp(foot, ring.Mid[column], fraction / 0.25f);
                        }
                        // The salt differs per ring and step, so the jitter of neighbouring rows
                        // does not repeat.
                        int salt = k * 131 + step * 17;
                        float jitterSide = Hash(column, salt) - 0.5f;
                        float jitterUp = Hash(column, salt + 5) - 0.5f;
                        // Hashing column / 3 shades in blocks of three columns, giving broader
                        // patches than per-column jitter.
                        float jitterShade = Hash(column / 3, salt + 9) - 0.5f;
                        // The normal tilts from facing the hole toward facing up as the row
                        // climbs. It leans sideways against the crest's slope, with random jitter
                        // to break up the lighting.
                        var normal = inward * Mathf.Lerp(0.8f, 0.6f, fraction)
                                     + Vector3.up * Mathf.Lerp(0.6f, 0.8f, fraction)
                                     - side * (slope * Mathf.Lerp(0.4f, 0.9f, fraction))
                                     + side * (jitterSide * 1.6f)
                                     + Vector3.up * (jitterUp * 0.9f);
                        // Palette rows are centred at v = 0.125, 0.375, 0.625 and 0.875. Steps
                        // blend from 0.375 to 0.625, plus up to ±0.17 jitter, clamped to the outer
                        // row centres.
                        float shadeV = bare
                            ? 0.875f
                            : Mathf.Clamp(Mathf.Lerp(0.375f, 0.625f, fraction) + jitterShade * 0.34f, 0.125f, 0.875f);
                        // Tint jitter is up to ±3/32 and is clamped between the centres of palette
                        // columns 0 and 11, so it never reaches the land columns.
                        float tintU = bare
                            ? tint
                            : Mathf.Clamp(tint + (Hash(column / 2, salt + 13) - 0.5f) * 3f / 16f, 0.03125f, 0.71875f);
                        // Each step sits 0.2 to 0.425 m beyond the ring radius, so the face leans
                        // back slightly as it climbs.
                        Put(ring.Radius[column] + 0.2f + 0.3f * fraction, rise, normal, tintU, shadeV);
                    }
                    // The top row sits 0.5 m out at the crest height, sampling the brightened
                    // third palette row.
                    Put(ring.Radius[column] + 0.5f, ring.Top[column],
                        inward * 0.55f + Vector3.up * 0.8f - side * (slope * 0.9f), tint, bare ? 0.875f : 0.625f);
                    // The back of a ring runs at canopy height to halfway toward the next ring.
                    // The outermost ring instead runs 260 m out and 6 m below its canopy.
                    bool inner = k + 1 < rings.Length;
                    Put(inner ? Mathf.Lerp(ring.Radius[column], rings[k + 1].Radius[column], 0.5f) : ring.Radius[column] + 260f,
                        inner ? ring.Canopy[column] : ring.Canopy[column] - 6f,
                        Vector3.up + inward * 0.2f, tint, 0.875f);
                }
                var last = rings[rings.Length - 1];
                // The far row lies 760 m beyond the last ring and 80 m below its canopy, so the
                // surface ends sunk below the sightline.
                Put(last.Radius[column] + 760f, last.Canopy[column] - 80f, Vector3.up + inward * 0.3f,
                    last.Tint[column], 0.875f);
            }

            // One quad, or six indices, joins each pair of neighbouring rows across each pair of
            // neighbouring columns.
            var triangles = new int[Columns * (rowsPerColumn - 1) * 6];
            int count = 0;
            for (int column = 0; column < Columns; column++)
            {
                // The last column joins back to column 0, closing the circle.
                int next = (column + 1) % Columns;
                for (int row = 0; row + 1 < rowsPerColumn; row++)
                {
                    int here = row * Columns + column;
                    int right = row * Columns + next;
                    int above = (row + 1) * Columns + column;
                    int aboveRight = (row + 1) * Columns + next;
                    // Each quad is split along its diagonal from here to aboveRight.
                    triangles[count++] = here;
                    triangles[count++] = right;
                    triangles[count++] = aboveRight;
                    triangles[count++] = here;
                    triangles[count++] = aboveRight;
                    triangles[count++] = above;
                }
            }

            var mesh = new Mesh { name = "Horizon woods" };
            // 16-bit indices reach only 65535. A made-up hole's 57,600 vertices fit, but more than
            // 65000 switches to 32-bit.
            mesh.indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            // Bounds are computed from the vertices just set, because the far rows stretch well
            // beyond the terrain.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>How far, in metres, a line from a point runs before it leaves the surveyed
        /// ground, up to four kilometres.</summary>
        private static float SurveyReach(SurveyedHoleLayout layout, Vector2 from, Vector2 direction)
        {
            var frame = layout.Frame;
            var terrain = layout.SurveyData.terrain;
            // Mapping the start and a point one unit along the direction gives the map-coordinate
            // step for one unit of distance.
            frame.ToMap(from.x, from.y, out double startX, out double startY);
            frame.ToMap(from.x + direction.x, from.y + direction.y, out double endX, out double endY);
            double stepX = endX - startX;
            double stepY = endY - startY;
            // The east and north limits are the last grid sample positions, (count - 1) cells past
            // the west and south edges.
            double east = terrain.west + (terrain.columns - 1) * terrain.cellSize;
            double north = terrain.south + (terrain.rows - 1) * terrain.cellSize;
            // Distance along the line to the boundary on each axis, toward whichever side the step
            // points. A near-zero step never crosses that axis, so it counts as MaxValue.
            double alongX = stepX > 1e-9 ? (east - startX) / stepX
                          : stepX < -1e-9 ? (terrain.west - startX) / stepX
                          : double.MaxValue;
            double alongY = stepY > 1e-9 ? (north - startY) / stepY
                          : stepY < -1e-9 ? (terrain.south - startY) / stepY
                          : double.MaxValue;
            // The nearer axis wins, capped at 4000 m. A start already outside the grid gives a
            // negative distance, which is floored at 0. For example, 300 map units from the east
            // edge at one unit per metre gives 300.
            return Mathf.Max(0f, (float)Math.Min(Math.Min(alongX, alongY), 4000.0));
        }

        /// <summary>One ring: its ground, the runs of woods along it and the crowns in those runs.</summary>
        private static Ring RingOf(int k, float beyond, BuiltHole built, SurveyedHoleLayout surveyed,
            Country country, Vector2 center, Vector2[] directions, float[] reach, float[] rim,
            Vector2 noiseOffset, System.Random random)
        {
            // Builds one ring: ground per column, then runs of woods along the ring, then crowns
            // within the runs, then the surface heights and tints, and finally the crest slope.
            var origin = built.Terrain.transform.position;
            var ring = new Ring
            {
                Radius = new float[Columns],
                Land = new float[Columns],
                Mid = new float[Columns],
                Top = new float[Columns],
                Canopy = new float[Columns],
                Tint = new float[Columns],
                Slope = new float[Columns],
            };
            // Along holds the running distance around the ring at each column, used to place runs
            // and crowns in metres.
            var along = new float[Columns];
            var standHeight = new float[Columns];
            var wet = new bool[Columns];
            // Without a sea level the threshold is negative infinity, so no column is wet.
            double seaLevel = surveyed != null && surveyed.SurveyData.seaLevel.HasValue
                ? surveyed.SurveyData.seaLevel.Value
                : double.NegativeInfinity;
            var previous = Vector2.zero;

            // ---- the ground, per column ------------------------------------------------------
            for (int column = 0; column < Columns; column++)
            {
                var direction = directions[column];
                // A made-up hole with half = 500 m puts ring 0 on an axis bearing at 500 + 30 =
                // 530 m.
                float radius = reach[column] + beyond;
                ring.Radius[column] = radius;
                var point = center + direction * radius;
                // Distance around the ring is summed from the chords between neighbouring columns'
                // points.
                along[column] = column == 0 ? 0f : along[column - 1] + Vector2.Distance(previous, point);
                previous = point;
                float ground = rim[column];
                if (surveyed != null)
                {
                    surveyed.Frame.ToMap(point.x, point.y, out double mapX, out double mapY);
                    float surroundings = SurveySurroundings.GroundAtMap(surveyed, mapX, mapY);
                    // Survey ground is turned into scene height through the terrain's world height
                    // and the layout's height offset.
                    ground = origin.y - surveyed.HeightOffset + surroundings;
                    // Ground below sea level marks the column wet; it then gets no woods and is
                    // sunk 4 m.
                    wet[column] = surroundings < seaLevel;
                }
                // The hills' noise frequency falls with ring index (4.2, 3.2, 2.2), so farther
                // rings roll more broadly. The grain noise is finer and varies the height of the
                // stand.
                float hills = Mathf.PerlinNoise(noiseOffset.x + k * 13.1f + direction.x * (4.2f - k),
                                                noiseOffset.y + direction.y * (4.2f - k));
                float grain = Mathf.PerlinNoise(noiseOffset.y + k * 7.3f + direction.x * 11f,
                                                noiseOffset.x + 5.1f + direction.y * 11f);
                ring.Land[column] = wet[column]
                    ? ground - 4f
                    : ground + country.Relief * (s_lift[k] + s_hills[k] * hills);
                // Scrub stands are 1.6..2.8 m. Woods are 9..13 m, lowered by conifer share; a
                // grain of 0.5 with 0.85 conifers gives 11 - 2.125 = 8.875 m.
                standHeight[column] = country.Scrub
                    ? 1.6f + 1.2f * grain
                    : Mathf.Lerp(9f, 13f, grain) - 2.5f * country.ConiferShare;
            }
            // The last chord back to column 0 closes the ring's circumference.
            float circumference = along[Columns - 1]
                                  + Vector2.Distance(previous, center + directions[0] * ring.Radius[0]);

            // ---- the runs of woods along the ring ---------------------------------------------
            var runs = new List<Vector2>();
            // Near-full coverage makes one run overhanging both ends by 50 m, so the seam at
            // column 0 has no fade.
            if (country.Coverage >= 0.97f)
            {
                runs.Add(new Vector2(-50f, circumference + 50f));
            }
            else
            {
                // At a coverage of 0.5 the run and gap are both 270 m; at 0.25 they are 165 m and
                // 495 m. Both are scaled by factors averaging 1, so woods cover about the coverage
                // share.
                float runLength = 60f + 420f * country.Coverage;
                float gap = runLength * (1f - country.Coverage) / Mathf.Max(0.05f, country.Coverage);
                // A random negative start keeps the first run from always beginning at column 0.
                float start = -(float)random.NextDouble() * gap;
                while (start < circumference)
                {
                    float length = runLength * (0.35f + 1.3f * (float)random.NextDouble());
                    runs.Add(new Vector2(start, start + length));
                    start += length + gap * (0.35f + 1.3f * (float)random.NextDouble());
                }
            }

            // ---- the crowns in the runs ------------------------------------------------------
            var crowns = new List<Crown>();
            float widest = 0f;
            foreach (var run in runs)
            {
                // Crowns start 3 m inside each run and stop 3 m before its end.
                float at = run.x + 3f;
                while (at < run.y - 3f)
                {
                    // Draws come in a fixed order from this ring's generator, so adding or
                    // reordering a draw changes every later crown for the same seed.
                    bool conifer = random.NextDouble() < country.ConiferShare;
                    float width01 = (float)random.NextDouble();
                    float height01 = (float)random.NextDouble();
                    var crown = new Crown { Conifer = conifer };
                    // Scrub broadleaves are small bushes, 2..5 m half-width and 1.2..3.6 m tall,
                    // with tints from palette columns 6..11.
                    if (country.Scrub && !conifer)
                    {
                        crown.HalfWidth = 2f + 3f * width01;
                        crown.Height = 1.2f + 2.4f * height01;
                        crown.Tint = Mathf.Lerp(6f, 11f, height01);
                    }
                    else if (conifer)
                    {
                        // Conifers take the darkest tints, 0..3.5, and 3..6 tiers. They are
                        // smaller in scrub.
                        crown.HalfWidth = country.Scrub ? 1.8f + width01 : 1.9f + 1.6f * width01;
                        crown.Height = country.Scrub ? 3f + 3f * height01 : 4f + 4.5f * height01;
                        crown.Tint = Mathf.Lerp(0f, 3.5f, height01);
                        crown.Tiers = 3f + 3f * (float)random.NextDouble();
                    }
                    else
                    {
                        // Woodland broadleaves are the widest crowns, 3.8..8.3 m half-width, with
                        // tints of 5..11.
                        crown.HalfWidth = 3.8f + 4.5f * width01;
                        crown.Height = 2.8f + 4.8f * height01;
                        crown.Tint = Mathf.Lerp(5f, 11f, (float)random.NextDouble());
                    }
                    // The three lobes sit left of centre, near centre and right of centre across
                    // the crown.
                    crown.LobeAt0 = -0.55f + 0.3f * (float)random.NextDouble();
                    crown.LobeAt1 = -0.15f + 0.3f * (float)random.NextDouble();
                    crown.LobeAt2 = 0.25f + 0.3f * (float)random.NextDouble();
                    crown.LobeWidth0 = 0.35f + 0.25f * (float)random.NextDouble();
                    crown.LobeWidth1 = 0.4f + 0.25f * (float)random.NextDouble();
                    crown.LobeWidth2 = 0.35f + 0.25f * (float)random.NextDouble();
                    crown.LobeHeight0 = 0.7f + 0.25f * (float)random.NextDouble();
                    crown.LobeHeight1 = 0.8f + 0.2f * (float)random.NextDouble();
                    crown.LobeHeight2 = 0.7f + 0.25f * (float)random.NextDouble();
                    crown.At = at;
                    crowns.Add(crown);
                    // The widest half-width bounds how far a crown can reach, which sets the scan
                    // window below.
                    widest = Mathf.Max(widest, crown.HalfWidth);
                    // Crowns advance 0.75..1.45 half-widths, so neighbours overlap into a
                    // continuous canopy.
                    at += crown.HalfWidth * (0.75f + 0.7f * (float)random.NextDouble());
                }
            }

            // ---- the surface, per column: the stand of trees and the crowns on it -------------
            float landU = 0.84375f;
            // Crest keeps the top before the ragged noise is added, so the slope follows the
            // crowns and not the noise.
            var crest = new float[Columns];
            int firstCrown = 0;
            int firstRun = 0;
            for (int column = 0; column < Columns; column++)
            {
                float distance = along[column];
                // Runs and crowns are created in order along the ring, and along only grows, so
                // these start indices only move forward. Any run ending more than 14 m behind the
                // column is skipped for good.
                while (firstRun < runs.Count && runs[firstRun].y + 14f < distance)
                {
                    firstRun++;
                }
                float cover = 0f;
                if (!wet[column])
                {
                    // Cover ramps smoothly over 12 m at each run end, starting 2 m outside it. At
                    // 4 m inside the start the ramp is (4 + 2) / 12 = 0.5. Overlapping runs take
                    // the larger value.
                    for (int index = firstRun; index < runs.Count && runs[index].x - 14f < distance; index++)
                    {
                        cover = Mathf.Max(cover,
                            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((distance - runs[index].x + 2f) / 12f))
                            * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((runs[index].y + 2f - distance) / 12f)));
                    }
                }
                while (firstCrown < crowns.Count && crowns[firstCrown].At + widest < distance)
                {
                    firstCrown++;
                }
                float top = 0f;
                float heightSum = 0f;
                float topTint = -1f;
                int count = 0;
                // Every crown whose span contains the column adds to the mean height. The highest
                // profile decides the column's tint.
                for (int index = firstCrown; index < crowns.Count && crowns[index].At - widest <= distance; index++)
                {
                    var crown = crowns[index];
                    float u = (distance - crown.At) / crown.HalfWidth;
                    if (u > -1f && u < 1f)
                    {
                        float profile = crown.Profile(u);
                        heightSum += crown.Height;
                        count++;
                        if (profile > top)
                        {
                            top = profile;
                            topTint = crown.Tint;
                        }
                    }
                }
                // Cover scales both the stand and the crown profile, so heights shrink toward the
                // ground at the ends of runs.
                float stand = cover * standHeight[column];
                ring.Top[column] = ring.Land[column] + stand + top * cover;
                crest[column] = ring.Top[column];
                // The sum of two neighbouring hashes minus 1 lies in (-1, 1). It is scaled to at
                // most ±0.25 m for scrub and ±0.55 m otherwise.
                float ragged = (Hash(column, k * 7919 + 17) + Hash(column + 1, k * 7919 + 17) - 1f)
                               * (country.Scrub ? 0.25f : 0.55f);
                // The ragged edge appears only where crowns stand, full strength once the profile
                // reaches 2 m.
                ring.Top[column] += ragged * cover * Mathf.Clamp01(top * 0.5f);
                ring.Mid[column] = ring.Land[column] + stand * 0.45f;
                // The canopy behind the crest sits at the stand plus 45% of the mean height of the
                // crowns over this column.
                ring.Canopy[column] = ring.Land[column] + stand + (count > 0 ? 0.45f * cover * heightSum / count : 0f);
                // Below 0.35 cover the column uses the land column. Otherwise it takes the crown's
                // palette column centre, with column 7 when no crown covers it. A tint of 3 gives
                // 3.5/16 = 0.21875; a fractional tint falls between texels and is blended.
                ring.Tint[column] = cover < 0.35f
                    ? landU
                    : ((topTint < 0f ? 7f : topTint) + 0.5f) / PaletteColumns;
            }

            // The crest's fall along the ring, clamped.
            for (int column = 0; column < Columns; column++)
            {
                // The slope is a central difference around the ring, wrapping at column 0.
                int before = (column + Columns - 1) % Columns;
                int after = (column + 1) % Columns;
                float span = Vector2.Distance(center + directions[before] * ring.Radius[before],
                                              center + directions[after] * ring.Radius[after]);
                // The slope is metres of crest height per metre along the ring, clamped to ±2.5.
                ring.Slope[column] = span > 0.001f
                    ? Mathf.Clamp((crest[after] - crest[before]) / span, -2.5f, 2.5f)
                    : 0f;
            }
            return ring;
        }

        /// <summary>The palette: twelve tree tints from conifer to broadleaf and the land, in four
        /// shades from the foot of the woods to their top.</summary>
        private static Texture2D Palette(Country country)
        {
            // The texture is 16 by 4, stored row by row, so index row * 16 + column is one texel.
            var colors = new Color[PaletteColumns * 4];
            for (int column = 0; column < PaletteColumns; column++)
            {
                bool land = column >= TreeTints;
                // Tree columns blend from conifer at 0 to broadleaf at 11. Columns 12..15 all hold
                // the land colour.
                var color = land ? country.Land : Color.Lerp(country.Conifer, country.Broadleaf, column / 11f);
                // Columns 1, 4, 7 and 10 are warmed toward yellow, so neighbouring tints differ.
                if (!land && column % 3 == 1)
                {
                    color = new Color(color.r * 1.06f, color.g * 1.02f, color.b * 0.9f);
                }
                // Tree rows are darkened to 0.55 at the foot, 0.72 and 0.8, with the third row
                // slightly brightened. The land colour is the same in all rows.
                colors[column] = land ? color : color * 0.55f;
                colors[PaletteColumns + column] = land ? color : color * 0.72f;
                colors[32 + column] = land ? color : new Color(color.r * 1.05f + 0.01f, color.g * 1.05f + 0.015f, color.b);
                colors[48 + column] = land ? color : color * 0.8f;
            }
            // Alpha is forced to 1, since the scaled colours above also scaled their alpha.
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i].a = 1f;
            }
            var texture = new Texture2D(PaletteColumns, 4, TextureFormat.RGBA32, false) { name = "Horizon woods" };
            // Clamping keeps U and V at the edges from wrapping into the opposite side. Bilinear
            // filtering blends fractional tints between neighbouring columns.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels(colors);
            // No mipmaps are built, and the pixel data is no longer readable from the CPU
            // afterward.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>One crown of trees along a ring.</summary>
        private struct Crown
        {
            /// <summary>
            /// At is the crown's centre, in metres along the ring. HalfWidth and Height are in
            /// metres.
            /// </summary>
            public float At, HalfWidth, Height;
            /// <summary>Palette column of the crown's colour.</summary>
            public float Tint;
            public bool Conifer;
            // The broadleaf's lobe bumps, each a fraction of the half-width and of the height.
            public float LobeAt0, LobeAt1, LobeAt2;
            public float LobeWidth0, LobeWidth1, LobeWidth2;
            public float LobeHeight0, LobeHeight1, LobeHeight2;
            /// <summary>
            /// Tiers is set and read only for conifers.
            /// </summary>
            public float Tiers;

            /// <summary>Height at u in -1..1 across the crown.</summary>
            public float Profile(float u)
            {
                // Outside its span a crown adds nothing, which the surface loop also relies on.
                if (u <= -1f || u >= 1f) return 0f;
                if (Conifer)
                {
                    // A cone stepped into tiers.
                    float f = 1f - Mathf.Abs(u);
                    float cone = Mathf.Pow(f, 0.75f);
                    // The step is the fractional part of f * Tiers, so each tier rises from 72% to
                    // 100% of the cone. With u = 0.5 and 4 tiers, f * Tiers = 2, the step is 0,
                    // and the height is about 0.595 * 0.72 ≈ 0.43 of Height.
                    float step = f * Tiers - Mathf.Floor(f * Tiers);
                    return Height * cone * (0.72f + 0.28f * step);
                }
                // The base dome peaks at 62% of Height. Lobes up to the full Height can rise above
                // it, and the highest of the four wins.
                float dome = 0.62f * Height * Mathf.Sqrt(1f - u * u);
                return Mathf.Max(Mathf.Max(Mathf.Max(dome, Lobe(u, LobeAt0, LobeWidth0, LobeHeight0)),
                                           Lobe(u, LobeAt1, LobeWidth1, LobeHeight1)),
                                 Lobe(u, LobeAt2, LobeWidth2, LobeHeight2));
            }

            /// <summary>A rounded bump of the canopy's outline.</summary>
            private float Lobe(float u, float at, float width, float height)
            {
                // The width is floored at 0.05 to avoid dividing by near zero. At the lobe's
                // centre the bump reaches Height times its own height fraction.
                float v = (u - at) / Mathf.Max(0.05f, width);
                return (v <= -1f || v >= 1f) ? 0f : Height * height * Mathf.Sqrt(1f - v * v);
            }
        }

        /// <summary>One ring around the hole, per column: its radius, the ground, the stand's middle
        /// and top, the canopy level behind it, the palette column and the crest's fall.</summary>
        private sealed class Ring
        {
            /// <summary>
            /// Every array holds one value per column, Columns long, indexed the same way as
            /// BuildMesh's columns.
            /// </summary>
            public float[] Radius;
            public float[] Land, Mid, Top, Canopy;
            public float[] Tint, Slope;
        }

        /// <summary>The trees and ground of the country around a hole.</summary>
        public struct Country
        {
            /// <summary>Share of the horizon covered by woods.</summary>
            public float Coverage;
            /// <summary>Share of the crowns that are conifers.</summary>
            public float ConiferShare;
            /// <summary>Low ragged fringe instead of a wood.</summary>
            public bool Scrub;
            /// <summary>Scale of the ground's lift and hills.</summary>
            public float Relief;
            /// <summary>
            /// The palette blends the conifer and broadleaf colours for tree tints, and uses the
            /// land colour for bare ground.
            /// </summary>
            public Color Broadleaf;
            public Color Conifer;
            public Color Land;
        }
    }
}
