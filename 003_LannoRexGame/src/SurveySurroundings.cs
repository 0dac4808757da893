/*
 * Builds one ground mesh around the surveyed holes and answers height queries from that same mesh,
 * so sampled heights match what is drawn. CanvasOf thins the survey height grid, adds six apron
 * rings stepping outward from its perimeter, computes UVs and paints a cover texture. The result
 * is cached in one static slot until a different survey object or open flag arrives, when Forget
 * destroys the old texture first. Build removes cells lying under the landscape window, stitches
 * the rings and places the object. HeightAtMap and GroundAtMap read the cached vertices, and Paint
 * rasterises the cover layers through Fill.
 */
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    // The ground around the holes: the graded surveyed landscape flowing on past the fabricated surrounds,
    // dissolving into the distance, with a top-down canvas draping it in the fields, villages, plantations
    // and waters around. Shared by every surveyed hole with the same survey and setting.
    public static class SurveySurroundings
    {
        /// <summary>
        /// Budget for grid vertices. CanvasOf raises the step until (columns/step+2)*(rows/step+2)
        /// fits: a 400x400 survey gives 161604 at step 1 and 40804 at step 2, so step 2 is used.
        /// </summary>
        const int MaxVertices = 60_000;
        /// <summary>
        /// Pixel count along the texture's longer side; Paint derives metres per pixel from it.
        /// </summary>
        const int TexturePixels = 1024;
        const float Sunk = 0.35f;   // onlap depth, so it reads as embedded rather than floating
        /// <summary>
        /// Margin in frame-local metres. Grid vertices further inside the terrain square than this
        /// count as inside for Build's cell removal.
        /// </summary>
        const float WindowInset = 9f;
        /// <summary>
        /// Outward distance in metres of each apron ring from the grid edge. CanvasOf places the
        /// rings with these values and GroundAtMap interpolates between them, so both shapes follow
        /// the same table.
        /// </summary>
        static readonly float[] s_apron = { 70f, 180f, 400f, 800f, 1500f, 2600f };
        /// <summary>
        /// Single-entry cache holding the canvas for one survey and open flag at a time.
        /// </summary>
        static Canvas s_canvas;

        /// <summary>
        /// Returns null without a layout or template. The mesh and material go into owned for the
        /// caller to destroy. The texture stays with the cache and is destroyed by Forget. Vertices
        /// are in survey map coordinates, and the transform set below carries them into terrain
        /// space.
        /// </summary>
        public static GameObject Build(SurveyedHoleLayout layout, Material template,
            Transform parent, Vector3 terrainOrigin, List<Object> owned)
        {
            if (layout == null || template == null) return null;
            Canvas canvas = CanvasOf(layout.SurveyData, layout.OpenLandscape);
            var frame = layout.Frame;
            float extent = layout.TerrainSize;
            // Flags only the grid vertices, which are the first Columns*Rows entries of Vertices.
            // Apron vertices are never tested, so every apron quad is kept.
            bool[] inside = new bool[canvas.Columns * canvas.Rows];
            for (int i = 0; i < inside.Length; i++)
            {
                frame.ToLocal(canvas.Vertices[i].x, canvas.Vertices[i].z, out double x, out double z);
                inside[i] = x > WindowInset && z > WindowInset && x < extent - WindowInset && z < extent - WindowInset;
            }
            var triangles = new List<int>(canvas.Columns * canvas.Rows * 6);
            for (int r = 0; r < canvas.Rows - 1; r++)
                for (int c = 0; c < canvas.Columns - 1; c++)
                {
                    // a and b are neighbours in row r, and d and e are the same columns in row
                    // r+1. With Columns=5, cell r=1, c=2 gives a=7, b=8, d=12, e=13.
                    int a = r * canvas.Columns + c, b = a + 1, d = a + canvas.Columns, e = d + 1;
                    // A cell is dropped only when all four corners are inside, so cells straddling
                    // the window edge remain and no gap opens.
                    if (inside[a] && inside[b] && inside[d] && inside[e]) continue;  // under the landscape's own skirt
                    Quad(triangles, a, d, e, b);
                }
            int rings = s_apron.Length;
            for (int ring = 0; ring < rings; ring++)
                for (int i = 0; i < canvas.RingLength; i++)
                {
                    int j = (i + 1) % canvas.RingLength;
                    // Ring 0 joins the grid's perimeter vertices to the first apron ring, and each
                    // later ring joins the one before it. Apron vertices are stored ring by ring
                    // in perimeter order, so ApronStart + ring*RingLength + i is perimeter vertex
                    // i's copy in that ring. j wraps to 0 to close the loop.
                    int p = ring == 0 ? canvas.Perimeter[i] : canvas.ApronStart + (ring - 1) * canvas.RingLength + i;
                    int q = ring == 0 ? canvas.Perimeter[j] : canvas.ApronStart + (ring - 1) * canvas.RingLength + j;
                    int m = canvas.ApronStart + ring * canvas.RingLength + i;
                    int n = canvas.ApronStart + ring * canvas.RingLength + j;
                    Quad(triangles, p, q, n, m);
                }
            // 32-bit indices are needed because up to 60000 grid vertices plus six apron rings can
            // exceed the 16-bit limit.
            var mesh = new Mesh { name = "Surroundings", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(canvas.Vertices);
            mesh.SetUVs(0, canvas.Uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var material = new Material(template) { name = "Surroundings" };
            material.mainTexture = canvas.Texture;
            // When the shader exposes _BaseMap, the texture is also bound under that name.
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", canvas.Texture);
            owned.Add(mesh);
            owned.Add(material);
            var go = new GameObject("Surroundings");
            go.transform.SetParent(parent, false);
            // With AxisX=0 and AxisY=1 the yaw is 0; with AxisX=1 and AxisY=0 it is -90 degrees.
            float yaw = Mathf.Atan2(-(float)frame.AxisX, (float)frame.AxisY) * Mathf.Rad2Deg;   // survey north at terrain north
            // The object's origin goes where map point (0,0) falls in terrain space, because the
            // vertices carry absolute map coordinates. It is lowered by the layout's height offset
            // and by Sunk.
            frame.ToLocal(0, 0, out double ox, out double oz);
            go.transform.SetPositionAndRotation(
                terrainOrigin + new Vector3((float)ox, -layout.HeightOffset - Sunk, (float)oz),
                Quaternion.Euler(0f, yaw, 0f));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go;
        }

        // The ground itself and its painted cover, for the whole-estate map.
        public static Vector3[] VerticesOf(CourseSurvey survey, bool open, out int gridVertices, out Texture2D texture)
        {
            Canvas canvas = CanvasOf(survey, open);
            gridVertices = canvas.ApronStart;
            texture = canvas.Texture;
            return canvas.Vertices;
        }

        // The ground's own surface at a point of the surveyed land, bilinearly across its cells;
        // false off that land.
        public static bool HeightAtMap(SurveyedHoleLayout layout, double mapX, double mapY, out float height)
        {
            height = 0f;
            if (layout == null) return false;
            Canvas canvas = CanvasOf(layout.SurveyData, layout.OpenLandscape);
            SurveyTerrain terrain = canvas.Survey.terrain;
            // lx and lz are fractional survey column and row indices; values outside 0..count-1
            // fall off the land.
            double lx = (mapX - terrain.west) / terrain.cellSize, lz = (mapY - terrain.south) / terrain.cellSize;
            if (canvas.Columns < 2 || canvas.Rows < 2 || lx < 0 || lz < 0 || lx > terrain.columns - 1 || lz > terrain.rows - 1) return false;
            // c is an index into the kept columns, and kept column c is survey column c*Step. The
            // last kept column is columns-1 instead, so c1 is special-cased. For columns=10 and
            // step=4 the kept columns are 0, 4, 8 and 9; lx=8.5 gives c=2, c0=8, c1=9 and u=0.5.
            int c = Mathf.Min((int)(lx / canvas.Step), canvas.Columns - 2);
            int r = Mathf.Min((int)(lz / canvas.Step), canvas.Rows - 2);
            double c0 = c * canvas.Step, c1 = c + 1 == canvas.Columns - 1 ? terrain.columns - 1 : (c + 1) * canvas.Step;
            double r0 = r * canvas.Step, r1 = r + 1 == canvas.Rows - 1 ? terrain.rows - 1 : (r + 1) * canvas.Step;
            float u = Mathf.Clamp01((float)((lx - c0) / (c1 - c0)));
            float w = Mathf.Clamp01((float)((lz - r0) / (r1 - r0)));
            int a = r * canvas.Columns + c, b = a + 1, k = a + canvas.Columns, m = k + 1;
            float ha = canvas.Vertices[a].y, hb = canvas.Vertices[b].y, hk = canvas.Vertices[k].y, hm = canvas.Vertices[m].y;
            // Splits the cell along the a–m diagonal into the same two triangles Quad(a,d,e,b)
            // makes in Build, so the height lies on the drawn surface, sea-floor clamping
            // included.
            float top = w >= u ? ha + w * (hk - ha) + u * (hm - hk) : ha + u * (hb - ha) + w * (hm - hb);
            // Build lowers the mesh by Sunk, so the query subtracts it too.
            height = top - Sunk;
            return true;
        }

        // The ground where the survey has none, settling towards the edge's own mean as the apron reaches
        // further out; below the sea it stays at the nearest edge.
        public static float GroundAtMap(SurveyedHoleLayout layout, double mapX, double mapY)
        {
            Canvas canvas = CanvasOf(layout.SurveyData, layout.OpenLandscape);
            SurveyTerrain terrain = canvas.Survey.terrain;
            double east = terrain.west + (terrain.columns - 1) * terrain.cellSize;
            double north = terrain.south + (terrain.rows - 1) * terrain.cellSize;
            // Clamps the point onto the surveyed rectangle, and the apron blend below starts from
            // the height there.
            double x = System.Math.Min(System.Math.Max(mapX, terrain.west), east);
            double z = System.Math.Min(System.Math.Max(mapY, terrain.south), north);
            // Falls back to the edge mean when the grid cannot be sampled, for instance when it
            // has fewer than two kept lines.
            if (!HeightAtMap(layout, x, z, out float grid)) return canvas.MeanEdge - Sunk;
            float outward = (float)System.Math.Sqrt((mapX - x) * (mapX - x) + (mapY - z) * (mapY - z));
            if (outward <= 0f) return grid;
            // grid already has Sunk removed, so adding it back compares the drawn surface with the
            // sea level. Ground below the sea does not rise towards the mean, matching CanvasOf's
            // flat sea rings.
            if (canvas.Survey.seaLevel.HasValue && grid + Sunk < (float)canvas.Survey.seaLevel.Value) return grid;
            float fraction = 1f;
            for (int i = 0; i < s_apron.Length; i++)
                if (outward <= s_apron[i])
                {
                    float start = i == 0 ? 0f : s_apron[i - 1];
                    // Maps the distance onto the ring table so that each ring's distance gives the
                    // same fraction CanvasOf uses. 300 m lies between 180 and 400, giving
                    // (2+120/220)/6, about 0.42, squared to about 0.18. Beyond 2600 m the fraction
                    // stays at 1, and the result is the mean edge. The rings' Perlin noise is not
                    // included.
                    fraction = (i + (outward - start) / (s_apron[i] - start)) / s_apron.Length;
                    break;
                }
            return Mathf.Lerp(grid + Sunk, canvas.MeanEdge, fraction * fraction) - Sunk;
        }

        /// <summary>
        /// Destroys the cached texture, empties the cache and clears SurveyWoods' cache as well.
        /// </summary>
        public static void Forget()
        {
            if (s_canvas != null && s_canvas.Texture != null) Destroy(s_canvas.Texture);
            s_canvas = null;
            SurveyWoods.Forget();
        }

        static Canvas CanvasOf(CourseSurvey survey, bool open)
        {
            // A hit needs the same survey instance, the same open flag and a texture that has not
            // been destroyed.
            if (s_canvas != null && ReferenceEquals(s_canvas.Survey, survey) && s_canvas.Open == open
                && s_canvas.Texture != null) return s_canvas;
            Forget();
            SurveyTerrain terrain = survey.terrain;
            float[,] heights = terrain.ToHeights();
            int step = 1;
            while ((terrain.columns / step + 2) * (terrain.rows / step + 2) > MaxVertices) step++;
            var kept = Kept(terrain.columns, step);
            var keptRows = Kept(terrain.rows, step);
            var canvas = new Canvas { Survey = survey, Open = open, Columns = kept.Count, Rows = keptRows.Count, Step = step };
            float east = (float)((terrain.columns - 1) * terrain.cellSize);
            float north = (float)((terrain.rows - 1) * terrain.cellSize);
            float seaLevel = survey.seaLevel.HasValue ? (float)survey.seaLevel.Value : float.NegativeInfinity;
            var vertices = new List<Vector3>(kept.Count * keptRows.Count + s_apron.Length * 2 * (kept.Count + keptRows.Count));
            var uvs = new List<Vector2>(vertices.Capacity);
            foreach (int r in keptRows)
                foreach (int c in kept)
                {
                    float height = heights[r, c];
                    // Ground lying less than 0.3 above the sea is pushed 1.5 below it. Without a
                    // sea level the threshold is negative infinity and nothing changes.
                    if (height < seaLevel + 0.3f) height = seaLevel - 1.5f;   // the sea floor, not a surface at it
                    vertices.Add(new Vector3((float)(terrain.west + c * terrain.cellSize), height,
                        (float)(terrain.south + r * terrain.cellSize)));
                    // UVs run from 0 to 1 across the surveyed extent, with kept columns placed at
                    // their true survey positions.
                    uvs.Add(new Vector2(c * (float)terrain.cellSize / east, r * (float)terrain.cellSize / north));
                }
            // Walks the grid's border anticlockwise without repeating corners: bottom row left to
            // right, right column up, top row right to left, left column down. A 3x3 grid gives 0,
            // 1, 2, 5, 8, 7, 6, 3, so RingLength is 2*(Columns+Rows)-4.
            var perimeter = new List<int>();
            for (int c = 0; c < canvas.Columns; c++) perimeter.Add(c);
            for (int r = 1; r < canvas.Rows; r++) perimeter.Add(r * canvas.Columns + canvas.Columns - 1);
            for (int c = canvas.Columns - 2; c >= 0; c--) perimeter.Add((canvas.Rows - 1) * canvas.Columns + c);
            for (int r = canvas.Rows - 2; r >= 1; r--) perimeter.Add(r * canvas.Columns);
            canvas.RingLength = perimeter.Count;
            canvas.Perimeter = perimeter.ToArray();
            float mean = 0f;
            // Averages the border heights after sea clamping; the apron and GroundAtMap both
            // settle towards this value.
            foreach (int i in perimeter) mean += vertices[i].y / perimeter.Count;
            canvas.MeanEdge = mean;
            // Centre of the surveyed rectangle; ring vertices are pushed radially away from it, so
            // the rings fan out at the corners.
            var centre = new Vector3((float)terrain.west + east * 0.5f, 0f, (float)terrain.south + north * 0.5f);
            canvas.ApronStart = vertices.Count;
            for (int ring = 0; ring < s_apron.Length; ring++)
            {
                float fraction = (ring + 1f) / s_apron.Length;
                foreach (int i in perimeter)
                {
                    Vector3 edge = vertices[i];
                    Vector3 away = edge - centre;
                    away.y = 0f;
                    away.Normalize();
                    Vector3 position = edge + away * s_apron[ring];
                    // Noise amplitude grows with the ring, up to plus or minus 3 m on the
                    // outermost ring.
                    float noise = (Mathf.PerlinNoise(position.x / 420f + 3.7f, position.z / 420f + 9.1f) - 0.5f) * 6f * fraction;
                    position.y = Mathf.Lerp(edge.y, mean, fraction * fraction) + noise;
                    // Border vertices below the sea keep their height in every ring, without
                    // noise.
                    if (edge.y < seaLevel) position.y = edge.y;
                    vertices.Add(position);
                    Vector2 uv = uvs[i];
                    // Clamped to just past the painted window.
                    uvs.Add(new Vector2(uv.x <= 0f ? -0.01f : uv.x >= 1f ? 1.01f : uv.x,
                        uv.y <= 0f ? -0.01f : uv.y >= 1f ? 1.01f : uv.y));
                }
            }
            canvas.Vertices = vertices.ToArray();
            canvas.Uvs = uvs.ToArray();
            // The survey's width and depth in metres become the painted extent.
            canvas.Texture = Paint(survey, open, east, north);
            s_canvas = canvas;
            return canvas;
        }

        // Every stride-th line and column, always ending on the last, so the cut edge is the surveyed
        // edge itself.
        static List<int> Kept(int count, int step)
        {
            var kept = new List<int>();
            for (int i = 0; i < count - 1; i += step) kept.Add(i);
            kept.Add(count - 1);
            return kept;
        }

        /// <summary>
        /// Adds two triangles, a-b-c and a-c-d, sharing the a–c diagonal; the order of arguments
        /// sets their winding.
        /// </summary>
        static void Quad(List<int> triangles, int a, int b, int c, int d)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            triangles.Add(a); triangles.Add(c); triangles.Add(d);
        }

        // The same cover the map draws, in the same order - the ground wash with a little Perlin texture,
        // each area's ground, each road, each house's drive, each car park - dry grass on open land where
        // the survey calls for it.
        static Texture2D Paint(CourseSurvey survey, bool open, float width, float height)
        {
            // The longer side gets about 1024 pixels, and each side at least 8. A 2000 x 1000 m
            // survey gives about 1.95 m per pixel and a 1024 x 512 texture.
            float metresPerPixel = Mathf.Max(width, height) / TexturePixels;
            int textureColumns = Mathf.Max(8, Mathf.CeilToInt(width / metresPerPixel));
            int textureRows = Mathf.Max(8, Mathf.CeilToInt(height / metresPerPixel));
            var pixels = new Color32[textureColumns * textureRows];
            Color baseColour = open ? new Color(0.50f, 0.45f, 0.24f) : new Color(0.17f, 0.29f, 0.11f);
            Color roughColour = open ? new Color(0.40f, 0.41f, 0.20f) : new Color(0.23f, 0.33f, 0.13f);
            if (open && NativeGround.IsDryGrass(survey))
            {
                baseColour = NativeGround.DryGrass * 1.1f; baseColour.a = 1f;
                roughColour = NativeGround.DryGrass * 0.9f; roughColour.a = 1f;
            }
            for (int row = 0; row < textureRows; row++)
                for (int column = 0; column < textureColumns; column++)
                {
                    // Two noise octaves weighted 0.65 and 0.35 mix the base and rough colours;
                    // Color.Lerp clamps the weight to 0..1.
                    float ground = 0.65f * Mathf.PerlinNoise(column * metresPerPixel / 140f + 1.7f, row * metresPerPixel / 140f + 5.3f)
                        + Sunk * Mathf.PerlinNoise(column * metresPerPixel / 37f + 8.2f, row * metresPerPixel / 37f + 2.9f);
                    pixels[row * textureColumns + column] = Color.Lerp(baseColour, roughColour, ground);
                }
            SurveyTerrain terrain = survey.terrain;
            Color32 grass = new Color(0.20f, 0.33f, 0.13f);
            var colours = new Dictionary<SurveyAreaKind, Color32>
            {
                { SurveyAreaKind.Woods, new Color(0.10f, 0.20f, 0.08f) },
                { SurveyAreaKind.Field, new Color(0.31f, 0.48f, 0.20f) },
                { SurveyAreaKind.Water, new Color(0.13f, 0.25f, 0.36f) },
                { SurveyAreaKind.Rough, new Color(0.30f, 0.47f, 0.19f) },
                { SurveyAreaKind.Building, new Color(0.84f, 0.77f, 0.60f) },
                { SurveyAreaKind.Village, new Color(0.38f, 0.56f, 0.25f) }
            };
            // Kinds are painted in this order, so later kinds cover earlier ones where they
            // overlap.
            var paintOrder = new[] { SurveyAreaKind.Woods, SurveyAreaKind.Field, SurveyAreaKind.Water, SurveyAreaKind.Rough, SurveyAreaKind.Building, SurveyAreaKind.Village };
            foreach (SurveyAreaKind kind in paintOrder)
                foreach (SurveyArea stored in survey.areas)
                {
                    if (stored == null || stored.kind != kind) continue;
                    double[] values = SurveyPoints.Parse(stored.outline);
                    // Outline points are converted from map metres to pixel coordinates.
                    var ring = new Vector2[values.Length / 2];
                    for (int i = 0; i < ring.Length; i++)
                        ring[i] = new Vector2((float)(values[2 * i] - terrain.west) / width * textureColumns,
                            (float)(values[2 * i + 1] - terrain.south) / height * textureRows);
                    if (ring.Length < 3) continue;
                    // On open land each field is first ringed by grass grown about 10 m outward.
                    if (open && kind == SurveyAreaKind.Field) Fill(pixels, textureColumns, textureRows, Grown(ring, 10f / metresPerPixel), grass);
                    Fill(pixels, textureColumns, textureRows, ring, colours[kind]);
                }
            var surface = new Color32(0x40, 0x40, 0x42, 0xff);
            foreach (SurveyLine line in survey.lines)
            {
                if (line == null || line.kind != SurveyLineKind.Road) continue;
                double[] values = SurveyPoints.Parse(line.points);
                // Road half-width in pixels, never below 0.6 so narrow roads still cover a pixel.
                float halfWidth = Mathf.Max(0.6f, (float)line.width * 0.5f / metresPerPixel);
                // Each consecutive pair of points is a segment; i+3 < Length ensures both points
                // exist.
                for (int i = 0; i + 3 < values.Length; i += 2)
                {
                    var a = new Vector2((float)(values[i] - terrain.west) / width * textureColumns,
                        (float)(values[i + 1] - terrain.south) / height * textureRows);
                    var b = new Vector2((float)(values[i + 2] - terrain.west) / width * textureColumns,
                        (float)(values[i + 3] - terrain.south) / height * textureRows);
                    Vector2 along = b - a;
                    if (along.sqrMagnitude < 1e-6f) continue;
                    Vector2 across = new Vector2(along.y, -along.x).normalized * halfWidth;
                    Vector2 forward = along.normalized * halfWidth;
                    // Each rectangle is extended by the half-width past both ends, so consecutive
                    // segments overlap at bends.
                    Fill(pixels, textureColumns, textureRows, new[] { a - forward + across, b + forward + across, b + forward - across, a - forward - across }, surface);
                }
            }
            var drive = new Color32(0x99, 0x96, 0x8f, 0xff);
            foreach (SurveyBuildings.HousePlan plan in SurveyBuildings.PlansOf(survey, 1, 1))
                if (plan.drive != null)
                {
                    float halfWidth = Mathf.Max(0.5f, plan.driveWidth * 0.5f / metresPerPixel);
                    for (int i = 0; i + 1 < plan.drive.Length; i++)
                    {
                        var a = new Vector2((plan.drive[i].x - (float)terrain.west) / width * textureColumns,
                            (plan.drive[i].y - (float)terrain.south) / height * textureRows);
                        var b = new Vector2((plan.drive[i + 1].x - (float)terrain.west) / width * textureColumns,
                            (plan.drive[i + 1].y - (float)terrain.south) / height * textureRows);
                        Vector2 along = b - a;
                        if (along.sqrMagnitude < 1e-6f) continue;
                        Vector2 across = new Vector2(along.y, -along.x).normalized * halfWidth;
                        // Drive rectangles, unlike roads, stop at the segment ends.
                        Fill(pixels, textureColumns, textureRows, new[] { a + across, b + across, b - across, a - across }, drive);
                    }
                }
            var parkingColours = new[] { new Color32(0x45, 0x42, 0x45, 0xff), new Color32(0x5c, 0x4a, 0x3d, 0xff), new Color32(0x66, 0x63, 0x61, 0xff) };
            // Pass 0 paints every grass surround before pass 1 paints any car park, so a later
            // surround never covers an earlier car park. index counts every parking area,
            // including those skipped as too short; the first area gets colour 1.
            for (int pass = 0; pass < 2; pass++)
            {
                int index = 0;
                foreach (SurveyArea stored in survey.areas)
                {
                    if (stored == null || stored.kind != SurveyAreaKind.Parking) continue;
                    double[] values = SurveyPoints.Parse(stored.outline);
                    var ring = new Vector2[values.Length / 2];
                    for (int i = 0; i < ring.Length; i++)
                        ring[i] = new Vector2((float)(values[2 * i] - terrain.west) / width * textureColumns,
                            (float)(values[2 * i + 1] - terrain.south) / height * textureRows);
                    index++;
                    if (ring.Length < 3) continue;
                    if (pass == 0 && open) Fill(pixels, textureColumns, textureRows, Grown(ring, 9f / metresPerPixel), grass);
                    else if (pass == 1) Fill(pixels, textureColumns, textureRows, ring, parkingColours[index % parkingColours.Length]);
                }
            }
            // Sets a one-pixel border to the mid colour. With clamped wrapping, apron UVs just
            // outside 0..1 sample this border.
            Color32 edge = Color.Lerp(baseColour, roughColour, 0.5f);
            for (int column = 0; column < textureColumns; column++) pixels[column] = pixels[(textureRows - 1) * textureColumns + column] = edge;
            for (int row = 0; row < textureRows; row++) pixels[row * textureColumns] = pixels[row * textureColumns + textureColumns - 1] = edge;
            var asset = new Texture2D(textureColumns, textureRows, TextureFormat.RGBA32, true) { name = "Surroundings" };
            asset.wrapMode = TextureWrapMode.Clamp;
            asset.filterMode = FilterMode.Trilinear;
            asset.anisoLevel = 4;
            asset.SetPixels32(pixels);
            // Builds mipmaps for the trilinear filter and keeps the pixels readable.
            asset.Apply(true, false);
            return asset;
        }

        /// <summary>
        /// Moves each point by the given number of pixels away from the mean of all points. This is
        /// a radial push, not a true offset of the edges.
        /// </summary>
        static Vector2[] Grown(Vector2[] ring, float by)
        {
            var centre = Vector2.zero;
            foreach (Vector2 point in ring) centre += point / ring.Length;
            var grown = new Vector2[ring.Length];
            for (int i = 0; i < ring.Length; i++)
            {
                Vector2 away = ring[i] - centre;
                grown[i] = ring[i] + (away.sqrMagnitude > 1e-6f ? away.normalized * by : Vector2.zero);
            }
            return grown;
        }

        // Even/odd scanline fill; rings clip where they leave the bitmap.
        static void Fill(Color32[] pixels, int width, int height, Vector2[] ring, Color32 color)
        {
            float bottom = float.MaxValue, top = float.MinValue;
            foreach (Vector2 point in ring) { bottom = Mathf.Min(bottom, point.y); top = Mathf.Max(top, point.y); }
            var crossings = new List<float>();
            for (int row = Mathf.Max(0, Mathf.FloorToInt(bottom)); row <= Mathf.Min(height - 1, Mathf.CeilToInt(top)); row++)
            {
                float y = row + 0.5f;
                crossings.Clear();
                for (int i = 0, previous = ring.Length - 1; i < ring.Length; previous = i++)
                {
                    Vector2 a = ring[i], b = ring[previous];
                    if ((a.y > y) == (b.y > y)) continue;
                    crossings.Add(a.x + (y - a.y) / (b.y - a.y) * (b.x - a.x));
                }
                crossings.Sort();
                for (int pair = 0; pair + 1 < crossings.Count; pair += 2)
                {
                    int from = Mathf.Max(0, Mathf.CeilToInt(crossings[pair] - 0.5f));
                    int to = Mathf.Min(width - 1, Mathf.FloorToInt(crossings[pair + 1] - 0.5f));
                    for (int column = from; column <= to; column++) pixels[row * width + column] = color;
                }
            }
        }

        static void Destroy(Object asset)
        {
            // Outside play mode, Object.Destroy is not allowed, so DestroyImmediate is used.
            if (Application.isPlaying) Object.Destroy(asset);
            else Object.DestroyImmediate(asset);
        }

        /// <summary>
        /// Vertices holds the grid row by row (Columns*Rows entries), followed from ApronStart by
        /// the rings, each RingLength long. Step is the survey-cell spacing between kept lines,
        /// except before the last line.
        /// </summary>
        sealed class Canvas
        {
            public CourseSurvey Survey;
            public bool Open;
            public Vector3[] Vertices;
            public Vector2[] Uvs;
            public int Columns, Rows, Step;
            public int ApronStart, RingLength;
            public int[] Perimeter;
            public float MeanEdge;
            public Texture2D Texture;
        }
    }
}
