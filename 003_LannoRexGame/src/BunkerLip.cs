using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    // The bunker rim that the terrain paint can't build: the flat sand layer stops at a straight
    // mask edge, and a bunker dug straight down into hillside grass is exactly that - a drawn ring
    // with nothing behind it. This lifts the rim surface onto the mound as a ruffled band. A mesh,
    // not terrain: alpha has no height.

    public static class BunkerLip
    {
        // ==============================================================================================
        // SHAPE
        // ==============================================================================================

        // Distance between the resampled rim points.
        private const float Spacing = 0.08f;

        // How far the rim is lifted, and how far at least the cut's floor drops below it.
        private const float CutAbove = 0.035f;
        private const float CutDepth = 0.05f;

        // ==============================================================================================
        // DISSOLVE
        // ==============================================================================================

        // How much of the band a stretch of rim keeps at a measured width: nothing below the firm
        // core, all of it past the full width, a smoothstep between. Both ends grow with the
        // alphamap's texel size.
        public static float KeepAt(float width, float texel)
        {
            const float Dry = 0.5f;
            float soon = Mathf.Max(Dry, 1.5f * texel);
            float full = Mathf.Max(0.9f, 2.5f * texel);
            // Worked example at the default texel of 0.5: soon is max(0.5, 0.75) = 0.75 and full
            // is max(0.9, 1.25) = 1.25, so a width of 1.0 gives unit 0.5 and keeps half the band.
            // Widths at or below soon keep nothing.
            float unit = Mathf.Clamp01((width - soon) / (full - soon));
            // Smoothstep (3u² − 2u³), so keep rises with zero slope at both ends and a stretch
            // does not pop in at the threshold.
            return unit * unit * (3f - unit * 2f);
        }

        // Screen-relative height below which the fringe's LODGroup culls the blades; also the
        // amplitude of the lip's slow wiggle.
        public const float FringeCullSize = 0.07f;

        /// <summary>One lip band, built once and cached with its hole: the soil cut and the fringe
        /// that stands on it.</summary>
        public sealed class Meshes
        {
            public Vector3 Pivot;
            public Mesh Edge;
            public Mesh Fringe;
        }

        // How quickly keep may rise along the rim, and the share of the measured width a blade may
        // lean across.
        private const float EdgeRamp = 0.4f;

        /// <summary>
        /// Returns null when the rim is degenerate, when no stretch is wide enough to keep any
        /// band, or when the cut ends up with no triangles. Callers treat null as no lip for that
        /// bunker.
        /// </summary>
        public static Meshes Build(Vector2[] rim, Func<Vector2, Vector3> ground, int seed, float texel = 0.5f)
        {
            Vector2[] outline = Resample(rim, out float inwardSign);
            if (outline == null)
            {
                return null;
            }

            int n = outline.Length;
            var random = new System.Random(seed);
            // A per-seed shift into the Perlin field, so bunkers on the same hole do not wiggle in
            // step.
            float offset = seed * 7.31f % 100f;

            var inward = new Vector2[n];
            var tangent = new Vector2[n];
            var travel = new float[n + 1];
            var wiggle = new float[n];
            for (int i = 0; i < n; i++)
            {
                // The tangent spans four points each way, about 0.64 m at Spacing 0.08. Small
                // kinks left by resampling therefore do not swing the inward normal.
                Vector2 along = (outline[(i + 4) % n] - outline[(i + n - 4) % n]).normalized;
                tangent[i] = along;
                // Rotating the tangent by 90° and applying inwardSign makes inward point into the
                // bunker whatever the rim's winding. It is unit length, so rays cast along it
                // measure metres.
                inward[i] = new Vector2(-along.y, along.x) * inwardSign;
                // travel holds the cumulative distance along the loop, and travel[n] is the whole
                // perimeter. The cut uses it for U and the wiggle uses it for its noise
                // coordinate.
                travel[i + 1] = travel[i] + Vector2.Distance(outline[i], outline[(i + 1) % n]);

                // The lip's own random walk. It has to be continuous to not be a second ripple itself.
                wiggle[i] = (Mathf.PerlinNoise(travel[i] * 0.55f + offset, 0.3f) - 0.5f) * FringeCullSize
                          + (Mathf.PerlinNoise(travel[i] * 2.9f + offset, 4.1f) - 0.5f) * 0.02f;
            }

            // How far each rim point stands from a facing wall, and how much of the band that
            // width keeps.
            float plane = Mathf.Max(0.9f, 2.5f * texel) + 0.2f;
            // Rays reach 0.2 m past the width where KeepAt reaches 1. A point with nothing facing
            // it within that reach still reads as fully kept.
            var across = Widths(outline, inward, plane);
            var keep = new float[n];
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                keep[i] = KeepAt(across[i], texel);
                // If every point keeps zero, there is no band to build and the method returns
                // null.
                any = any || keep[i] > 0f;
            }
            if (!any)
            {
                return null;
            }

            // Nobody promises the rim's first vertex is where the room begins.
            float slope = travel[n] / n / EdgeRamp;
            // Going around the loop twice lets a low keep limit its neighbours across the seam at
            // index 0, whatever point the rim starts from. The backward pass does the same in the
            // other direction.
            for (int sweep = 1; sweep < 2 * n; sweep++)
            {
                // keep may rise by at most slope per point. With 0.08 m spacing the slope is 0.08
                // / 0.4 = 0.2, so the band grows from nothing to full over five points, about 0.4
                // m.
                keep[sweep % n] = Mathf.Min(keep[sweep % n], keep[(sweep - 1) % n] + slope);
            }
            for (int sweep = 2 * n - 2; sweep >= 0; sweep--)
            {
                keep[sweep % n] = Mathf.Min(keep[sweep % n], keep[(sweep + 1) % n] + slope);
            }

            // The pivot is the mean ground point of the rim. Vertices are stored relative to it so
            // they stay small numbers near the band.
            Vector3 pivot = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                pivot += ground(outline[i]);
            }
            pivot /= n;

            // LOCAL coordinates around the pivot: Place puts the band back into the terrain's space.
            Vector3 bit(Vector2 point) => ground(point) - pivot;
            // The cut and the fringe share the same wiggle and keep arrays, so the grass stands
            // exactly on the lifted rim.
            Mesh cut = BuildCut(outline, inward, travel, wiggle, keep, bit);
            if (cut == null)
            {
                return null;
            }

            return new Meshes
            {
                Pivot = pivot,
                Edge = cut,
                Fringe = BuildFringe(outline, inward, tangent, wiggle, keep, across, bit, random)
            };
        }

        // How far each rim point stands from any facing run of the rim, up to reach. Runs live in
        // 1 m buckets, so a point only tests the segments near its inward ray.
        private static float[] Widths(Vector2[] outline, Vector2[] inward, float reach)
        {
            const float bucket = 1f;

            int n = outline.Length;
            Vector2 low = outline[0];
            Vector2 high = outline[0];
            float perimeter = 0f;
            for (int i = 0; i < n; i++)
            {
                low = Vector2.Min(low, outline[i]);
                high = Vector2.Max(high, outline[i]);
                perimeter += Vector2.Distance(outline[i], outline[(i + 1) % n]);
            }
            // The bucket grid covers the outline's bounding box. Clamping in Column and Row keeps
            // any point that falls on the far edge inside it.
            int columns = Mathf.FloorToInt((high.x - low.x) / bucket) + 1;
            int rows = Mathf.FloorToInt((high.y - low.y) / bucket) + 1;
            int Column(float by) => Mathf.Clamp(Mathf.FloorToInt((by - low.x) / bucket), 0, columns - 1);
            int Row(float cx) => Mathf.Clamp(Mathf.FloorToInt((cx - low.y) / bucket), 0, rows - 1);

            var cells = new List<int>[columns * rows];
            for (int i = 0; i < n; i++)
            {
                Vector2 a = outline[i];
                Vector2 b = outline[(i + 1) % n];
                // Each segment is added to every bucket its bounding box touches, so a ray's box
                // query finds every segment it could cross.
                for (int row = Row(Mathf.Min(a.y, b.y)); row <= Row(Mathf.Max(a.y, b.y)); row++)
                {
                    for (int column = Column(Mathf.Min(a.x, b.x)); column <= Column(Mathf.Max(a.x, b.x)); column++)
                    {
                        List<int> runs = cells[row * columns + column];
                        if (runs == null)
                        {
                            cells[row * columns + column] = runs = new List<int>();
                        }
                        runs.Add(i);
                    }
                }
            }

            var across = new float[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 from = outline[i];
                Vector2 to = outline[i] + inward[i] * reach;
                float width = reach;
                for (int row = Row(Mathf.Min(from.y, to.y)); row <= Row(Mathf.Max(from.y, to.y)); row++)
                {
                    for (int column = Column(Mathf.Min(from.x, to.x)); column <= Column(Mathf.Max(from.x, to.x)); column++)
                    {
                        List<int> runs = cells[row * columns + column];
                        if (runs == null)
                        {
                            continue;
                        }
                        foreach (int j in runs)
                        {
                            int apart = Mathf.Abs(j - i);
                            // Segments within two points of the ray's own point are skipped. Those
                            // neighbours meet the ray at or near zero distance and would make
                            // every width read as zero.
                            if (Mathf.Min(apart, n - apart) <= 2)
                            {
                                continue;
                            }
                            float hit = RayMeets(from, inward[i], outline[j], outline[(j + 1) % n]);
                            // Hits closer than 1 cm are ignored for the same reason. Only a
                            // genuinely facing wall shortens the width.
                            if (hit > 0.01f && hit < width)
                            {
                                width = hit;
                            }
                        }
                    }
                }
                across[i] = width;
            }

            // A short width spreads to the neighbours within 0.9 of it along the rim, so a point
            // whose own ray slips past the facing wall cannot read as open land.
            var settled = (float[])across.Clone();
            // The average spacing between resampled points, used to turn a width in metres into a
            // count of points.
            float step = perimeter / n;
            for (int i = 0; i < n; i++)
            {
                if (across[i] >= reach)
                {
                    continue;
                }
                // Example: a width of 0.5 m with a 0.08 m step gives ceil(5.625) = 6 points spread
                // to on each side.
                int overrun = Mathf.CeilToInt(0.9f * across[i] / Mathf.Max(1e-4f, step));
                for (int d = -overrun; d <= overrun; d++)
                {
                    // Double modulo so that negative offsets wrap to the end of the loop.
                    int j = ((i + d) % n + n) % n;
                    settled[j] = Mathf.Min(settled[j], across[i]);
                }
            }
            return settled;
        }

        // Distance along the ray to where it crosses the segment ab; -1 when they are parallel or
        // the ray misses the segment.
        private static float RayMeets(Vector2 from, Vector2 direction, Vector2 a, Vector2 b)
        {
            Vector2 baseline = b - a;
            float cross = direction.x * baseline.y - direction.y * baseline.x;
            if (Mathf.Abs(cross) < 1e-8f)
            {
                return -1f;
            }
            Vector2 displacement = a - from;
            // along is the crossing's position on ab, from 0 at a to 1 at b.
            float along = (displacement.x * direction.y - displacement.y * direction.x) / cross;
            if (along < 0f || along > 1f)
            {
                return -1f;
            }
            // This is the distance along the ray in units of direction. With a unit direction, as
            // Widths passes, it is metres. A negative value means the segment is behind the start
            // point.
            return (displacement.x * baseline.y - displacement.y * baseline.x) / cross;
        }

        // ==============================================================================================
        // THROUGH ONE HOLE BUILD (the same cache that holds the terrain holes holds these)
        // ==============================================================================================

        public static void Build(BuiltHole built, CourseKit kit)
        {
            IReadOnlyList<BunkerFaceProfile> faces = built.Layout.BunkerFaces;
            if (faces == null || faces.Count == 0)
            {
                // A layout with no bunker faces has nothing to build.
                return;
            }

            Terrain terrain = built.Terrain;
            float span = built.Layout.TerrainSize;
            // Metres per alphamap texel. Max(1, …) guards against a zero resolution.
            float texel = span / Mathf.Max(1, terrain.terrainData.alphamapResolution);
            Material soil = null;
            Material grass = null;

            for (int f = 0; f < faces.Count; f++)
            {
                Vector2[] rim = faces[f].Rim;
                if (rim == null || rim.Length < 3)
                {
                    continue;
                }
                // Sand against the boundary reaches off the terrain - no band there.
                if (Array.Exists(rim, p => p.x < 0.5f || p.y < 0.5f || p.x > span - 0.5f || p.y > span - 0.5f))
                {
                    continue;
                }

                Meshes meshes = Build(rim, p => terrain.transform.InverseTransformPoint(RuntimeHoleBuilder.OnTerrain(terrain, p, 0f)),
                                      built.Layout.Seed * 31 + f, texel);
                if (meshes == null)
                {
                    continue;
                }
                // Materials are created only when the first bunker actually yields meshes, so a
                // hole with no lips creates none.
                if (soil == null)
                {
                    // One pair of materials for every bunker on the hole, tinted from the turf
                    // around all of their rims.
                    var rims = new List<Vector2[]>();
                    foreach (BunkerFaceProfile face in faces)
                    {
                        rims.Add(face.Rim);
                    }
                    soil = SoilMaterial();
                    grass = GrassMaterial(kit != null ? kit.grassTuft : null, TurfAround(terrain, rims));
                    built.Own(soil);
                    built.Own(grass);
                }
                built.Own(meshes.Edge);
                built.Own(meshes.Fringe);
                // Names count from 1 by face index. Skipped faces leave gaps in the numbering.
                Place(built.Root.transform, terrain.transform, "Bunker Lip " + (f + 1), meshes, soil, grass);
            }
        }

        /// <summary>The band's object: its own mesh for the soil cut, and the fringe as a second
        /// renderer under an LODGroup that culls it at a distance.</summary>
        public static void Place(Transform parent, Transform space, string name, Meshes meshes,
                                 Material soil, Material grass)
        {
            var band = new GameObject(name);
            band.transform.SetParent(parent, false);
            // Pivot is in terrain-local space. Converting it to world space and copying the
            // terrain's rotation lines the local vertices up with the ground they were sampled
            // from.
            band.transform.SetPositionAndRotation(space.TransformPoint(meshes.Pivot), space.rotation);

            band.AddComponent<MeshFilter>().sharedMesh = meshes.Edge;
            var render = band.AddComponent<MeshRenderer>();
            render.sharedMaterial = soil;
            // The soil cut casts no shadow; the grass below does.
            render.shadowCastingMode = ShadowCastingMode.Off;

            if (meshes.Fringe == null || grass == null)
            {
                return;
            }
            var blades = new GameObject(name + " Grass");
            blades.transform.SetParent(band.transform, false);
            blades.AddComponent<MeshFilter>().sharedMesh = meshes.Fringe;
            var sheaf = blades.AddComponent<MeshRenderer>();
            sheaf.sharedMaterial = grass;
            sheaf.shadowCastingMode = ShadowCastingMode.On;

            // A single LOD: once the band is smaller than FringeCullSize of the screen the blades
            // are culled.
            var group = blades.AddComponent<LODGroup>();
            // With only one LOD entry, once the band falls below FringeCullSize of the screen
            // height nothing is drawn.
            group.SetLODs(new[] { new LOD(FringeCullSize, new[] { sheaf }) });
            group.RecalculateBounds();
        }

        public static Material SoilMaterial()
        {
            // Falls back to the built-in Standard shader when URP Lit cannot be found. Both
            // shaders take the property names set below, and a name a shader lacks is simply not
            // used.
            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            var mat = new Material(lit != null ? lit : Shader.Find("Standard")) { name = "Bunker Lip Soil", enableInstancing = true };
            // Dark, matte soil.
            mat.SetColor("_BaseColor", new Color(0.20f, 0.16f, 0.105f, 1f));
            mat.SetFloat("_Metallic", 0f);
            mat.SetFloat("_Smoothness", 0.12f);
            return mat;
        }

        // ==============================================================================================
        // THE GRASS ON IT
        // ==============================================================================================

        // The terrain layer most painted on the ramp around the bunkers, sampled once per terrain:
        // the blades take its colour.
        public static TerrainLayer TurfAround(Terrain terrain, IEnumerable<Vector2[]> rims)
        {
            TerrainData data = terrain != null ? terrain.terrainData : null;
            TerrainLayer[] layers = data != null ? data.terrainLayers : null;
            if (layers == null || layers.Length == 0)
            {
                return null;
            }

            var weight = new float[layers.Length];
            int resolution = data.alphamapResolution;
            foreach (Vector2[] rim in rims)
            {
                if (rim == null || rim.Length < 3)
                {
                    continue;
                }
                Vector2 center = Vector2.zero;
                foreach (Vector2 corner in rim)
                {
                    center += corner;
                }
                center /= rim.Length;

                // Half a metre out from each sampled rim point is the ground the blades grow on.
                for (int i = 0; i < rim.Length; i += Mathf.Max(1, rim.Length / 16))
                {
                    // Steps 0.5 m outward from the rim's vertex centroid, onto the turf beside the
                    // sand rather than the sand itself.
                    Vector2 onRamp = rim[i] + (rim[i] - center).normalized * 0.5f;
                    // Rim coordinates are read as metres from the terrain's origin, matching the
                    // span test in the hole build.
                    int x = Mathf.Clamp(Mathf.FloorToInt(onRamp.x / data.size.x * resolution), 0, resolution - 1);
                    int z = Mathf.Clamp(Mathf.FloorToInt(onRamp.y / data.size.z * resolution), 0, resolution - 1);
                    float[,,] mask = data.GetAlphamaps(x, z, 1, 1);
                    for (int l = 0; l < layers.Length && l < mask.GetLength(2); l++)
                    {
                        weight[l] += mask[0, 0, l];
                    }
                }
            }

            // The default is layer 4 when the terrain has more than four layers, otherwise layer
            // 0. Another layer must beat it by more than 1e-4, so ties and all-zero weights keep
            // the default.
            int best = layers.Length > 4 ? 4 : 0;
            for (int l = 0; l < layers.Length; l++)
            {
                if (layers[l] != null && weight[l] > weight[best] + 1e-4f)
                {
                    best = l;
                }
            }
            return layers[best];
        }

        private static readonly Dictionary<Texture, Color> s_averages = new Dictionary<Texture, Color>();

        // The texture's average colour from a 4x4 downsample, cached per texture.
        public static Color AverageColor(Texture texture)
        {
            if (texture == null)
            {
                return Color.gray;
            }
            if (s_averages.TryGetValue(texture, out Color cached))
            {
                return cached;
            }
            // Blitting into a 4x4 target downsamples the whole texture on the GPU, so only 16
            // pixels are read back.
            var scratch = RenderTexture.GetTemporary(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render target is saved and restored in the finally block, so a read that
            // throws does not leave scratch bound.
            RenderTexture previous = RenderTexture.active;
            var flat = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(texture, scratch);
                RenderTexture.active = scratch;
                flat.ReadPixels(new Rect(0, 0, 4, 4), 0, 0, false);
                Color sum = Color.clear;
                foreach (Color c in flat.GetPixels())
                {
                    sum += c;
                }
                cached = sum / 16f;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(scratch);
                // Destroy is deferred and only valid in play mode; outside play mode the readback
                // texture must be destroyed immediately.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(flat);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(flat);
                }
            }
            s_averages[texture] = cached;
            return cached;
        }

        // The tint lives on a material the band owns rather than on the foliage prefab's shared one:
        // that prefab also decorates a fairway, whose green must not change with it.
        public static Material GrassMaterial(Texture2D tuft, TerrainLayer turf = null)
        {
            Shader foliage = Shader.Find("LannoRex/Foliage");
            if (foliage == null || tuft == null)
            {
                return null;
            }
            var mat = new Material(foliage) { name = "Bunker Lip Grass", enableInstancing = true };
            mat.SetTexture("_BaseMap", tuft);

            // The turf's average colour, with its remap brought to display gamma, over the tuft's own
            // average colour.
            const float DisplayGamma = 0.45454544f;
            Color turfColor = new Color(0.8f, 0.88f, 0.74f, 1f);
            if (turf != null && turf.diffuseTexture != null)
            {
                Color ground = AverageColor(turf.diffuseTexture);
                Color grassAverage = AverageColor(tuft);
                Vector4 remap = turf.diffuseRemapMax;
                turfColor = new Color(
                    Mathf.Clamp(ground.r * Mathf.Pow(remap.x, DisplayGamma) / Mathf.Max(0.02f, grassAverage.r), 0.2f, 2f),
                    Mathf.Clamp(ground.g * Mathf.Pow(remap.y, DisplayGamma) / Mathf.Max(0.02f, grassAverage.g), 0.2f, 2f),
                    Mathf.Clamp(ground.b * Mathf.Pow(remap.z, DisplayGamma) / Mathf.Max(0.02f, grassAverage.b), 0.2f, 2f),
                    1f) * 0.88f;
                // Multiplying the colour by 0.88 also scaled alpha, so alpha is set back to 1.
                turfColor.a = 1f;
            }
            mat.SetColor("_Tint", turfColor);

            // Foliage settings for short blades, with the wind turned down.
            mat.SetFloat("_Cutoff", 0.42f);
            mat.SetFloat("_Translucency", 0.15f);
            mat.SetFloat("_WindStrength", 0.25f);
            mat.SetFloat("_ColorVariation", 0.20f);
            mat.SetFloat("_LeafSheen", 0f);
            mat.SetFloat("_ToneVariation", 0f);
            mat.SetFloat("_VertexData", 1f);
            return mat;
        }

        // ==============================================================================================
        // THE SHAPE
        // ==============================================================================================

        private static Vector2[] Resample(Vector2[] rim, out float inwardSign)
        {
            inwardSign = 1f;
            if (rim == null || rim.Length < 3)
            {
                return null;
            }

            int count = rim.Length;
            // A closing point that repeats the first is dropped, so the loop does not get a
            // zero-length segment.
            if (Vector2.Distance(rim[0], rim[count - 1]) < 0.01f)
            {
                count--;
            }
            if (count < 3)
            {
                return null;
            }

            float perimeter = 0f;
            float signedArea = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector2 a = rim[i];
                Vector2 b = rim[(i + 1) % count];
                perimeter += Vector2.Distance(a, b);
                signedArea += a.x * b.y - b.x * a.y;
            }
            // Requires at least 3 m of perimeter and a shoelace sum of magnitude 1 or more (an
            // area of half a square metre).
            if (perimeter < 3f || Mathf.Abs(signedArea) < 1f)
            {
                // A rim this small has no interior left - it is the hard rim going down, not a lip.
                return null;
            }
            // CCW is positive signed area; the mask's own winding is not promised here.
            inwardSign = signedArea > 0f ? 1f : -1f;

            // Example: a 20 m perimeter gives 250 points. Tiny rims still get 48 points and huge
            // ones are capped at 6000.
            int n = Mathf.Clamp(Mathf.CeilToInt(perimeter / Spacing), 48, 6000);
            var outline = new Vector2[n];
            int seg = 0;
            float walked = 0f;
            for (int i = 0; i < n; i++)
            {
                float at = perimeter * i / n;
                // seg stops at count − 1, the segment that closes the loop back to rim[0], so the
                // final samples fall on it.
                while (seg < count - 1 && walked + Vector2.Distance(rim[seg], rim[(seg + 1) % count]) < at)
                {
                    walked += Vector2.Distance(rim[seg], rim[(seg + 1) % count]);
                    seg++;
                }
                Vector2 a = rim[seg];
                Vector2 b = rim[(seg + 1) % count];
                float len = Vector2.Distance(a, b);
                outline[i] = Vector2.Lerp(a, b, len > 0.0001f ? (at - walked) / len : 0f);
            }

            // Three smoothing passes (a quarter of each neighbour, half of the point itself) take the
            // mask's corners off the outline.
            for (int pass = 0; pass < 3; pass++)
            {
                var smoothed = new Vector2[n];
                for (int i = 0; i < n; i++)
                {
                    // 1-2-1 weights around the loop. Each pass softens corners while keeping the
                    // sample count.
                    smoothed[i] = (outline[(i + n - 1) % n] + outline[i] * 2f + outline[(i + 1) % n]) * 0.25f;
                }
                Array.Copy(smoothed, outline, n);
            }
            return outline;
        }

        // ==============================================================================================
        // ONE RUN OF THE RIM, INTO TRIANGLES
        // ==============================================================================================

        private static Mesh BuildCut(Vector2[] outline, Vector2[] inward, float[] travel, float[] wiggle,
                                     float[] keep, Func<Vector2, Vector3> ground)
        {
            int n = outline.Length;
            var vertices = new List<Vector3>((n + 1) * 2);
            var uv = new List<Vector2>(vertices.Capacity);
            var triangles = new List<int>(n * 6);

            // Two rows along the rim: the lifted rim (V 1) and the floor below it (V 0), with U
            // following the travel. -1 marks a break.
            var run = new List<int>(n + 1);
            int previous = -1;
            // step runs to n inclusive so the strip closes on point 0 again. That last vertex
            // carries U of travel[n], not 0, so the texture does not jump back at the seam.
            for (int step = 0; step <= n; step++)
            {
                int i = step % n;
                int before = (i + n - 1) % n;
                int after = (i + 1) % n;
                // A point is dropped only when it and both neighbours keep nothing. Every run
                // therefore ends on a zero-keep vertex that sits flat on the ground.
                if (keep[i] <= 0f && keep[before] <= 0f && keep[after] <= 0f)
                {
                    previous = -1;
                    continue;
                }

                Vector2 wall = outline[i] + inward[i] * wiggle[i];
                // The rim lifts by CutAbove scaled by keep, so tapered stretches settle down to
                // the terrain.
                Vector3 rimPoint = ground(wall) + Vector3.up * (CutAbove * keep[i]);
                Vector3 floorPoint = ground(wall + inward[i] * 0.03f) + Vector3.up * -0.05f;
                // Whatever the slope under the floor sample, the floor stays at least CutDepth
                // below the rim.
                floorPoint.y = Mathf.Min(floorPoint.y, rimPoint.y - CutDepth);

                int at = vertices.Count;
                vertices.Add(rimPoint);
                vertices.Add(floorPoint);
                // U repeats the texture every 0.6 m of rim.
                uv.Add(new Vector2(travel[step] / 0.6f, 1f));
                uv.Add(new Vector2(travel[step] / 0.6f, 0f));
                run.Add(i);

                if (previous >= 0)
                {
                    // Quad back to the row before, where either end keeps some of the band.
                    if (keep[i] > 0f || keep[before] > 0f)
                    {
                        // The two triangles of a quad joining the previous rim and floor pair (at
                        // − 2, at − 1) to the new one (at, at + 1).
                        triangles.Add(at - 2); triangles.Add(at - 1); triangles.Add(at);
                        triangles.Add(at); triangles.Add(at - 1); triangles.Add(at + 1);
                    }
                }
                previous = at;
            }
            if (triangles.Count == 0)
            {
                return null;
            }

            var mesh = new Mesh { name = "Bunker Lip" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();

            // Whatever winding the wobble left, the normal is told to face inward.
            Vector3 up = mesh.normals[triangles[0]];
            // Two vertices per run entry, so vertex index / 2 finds the outline point the first
            // triangle starts at.
            Vector2 away = inward[run[triangles[0] / 2]];
            // This compares only the horizontal part of the normal with inward. If the first
            // triangle faces outward, every triangle is flipped together.
            if (up.x * away.x + up.z * away.y < 0f)
            {
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    int second = triangles[i + 1];
                    triangles[i + 1] = triangles[i + 2];
                    triangles[i + 2] = second;
                }
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ==============================================================================================
        // THE STRAGGLERS
        // ==============================================================================================

        private static Mesh BuildFringe(Vector2[] outline, Vector2[] inward, Vector2[] tangent,
                                        float[] wiggle, float[] keep, float[] across,
                                        Func<Vector2, Vector3> ground, System.Random random)
        {
            int n = outline.Length;
            var vertices = new List<Vector3>(n * 8);
            var normals = new List<Vector3>(n * 8);
            var colors = new List<Color>(n * 8);
            var uv = new List<Vector2>(n * 8);
            var triangles = new List<int>(n * 12);

            // Vertex colour per blade: R is the wind weight at the root and at the tip, G marks the
            // tip, B is the tuft's own phase.
            const float strokeFlag = 0.55f;
            const float cupWindFlag = 1f;

            for (int i = 0; i < n; i++)
            {
                // About 12% of points get no tuft. The roll is drawn before anything else, so it
                // shifts the sequence for every later tuft.
                if (random.NextDouble() < 0.12)
                {
                    continue;
                }
                Vector2 leaning = inward[i];
                Vector2 along = tangent[i];
                float inner = (float)(0.015 + random.NextDouble() * 0.05);
                // The root sits on the wiggled rim, stepped back toward the grass by 1.5–6.5 cm
                // and raised 1 cm off the ground.
                Vector3 root = ground(outline[i] + leaning * (wiggle[i] - inner)) + Vector3.up * 0.01f;
                float height = (float)(0.055 + random.NextDouble() * 0.085);
                float lean = (float)(0.55 + random.NextDouble() * 0.5);
                float width = (float)(0.09 + random.NextDouble() * 0.08);
                float bend = (float)((random.NextDouble() - 0.5) * 0.6);

                // One roll per tuft, so neighbouring tufts do not move as one.
                float phase = (float)random.NextDouble();

                // Where the fringe ends. The rolls above are the same either way, so moving this
                // never disturbs where a later tuft stands.
                if (keep[i] < 0.5f)
                {
                    continue;
                }
                if (keep[i] < 1f)
                {
                    height *= keep[i];
                    lean *= keep[i];
                }

                // A blade leans no further across than EdgeRamp of the measured width.
                float meetsSand = EdgeRamp * across[i];
                // This compares the horizontal reach of the tip with EdgeRamp × width, about 0.4 m
                // on a 1 m stretch.
                if (Mathf.Sin(lean) * height > meetsSand)
                {
                    // Clamp01 keeps the Asin argument valid when meetsSand exceeds the blade's
                    // height; the lean then tops out at 90°.
                    lean = Mathf.Asin(Mathf.Clamp01(meetsSand / height));
                }

                // A two-plate fan of strips, each a little wider at the tip than at the root.
                var leanDirection = new Vector3(leaning.x, 0f, leaning.y);
                Vector3 tip = leanDirection * (Mathf.Sin(lean) * height) + Vector3.up * (Mathf.Cos(lean) * height);
                // All four corners share a normal tilted mostly upward, so blades light like the
                // ground they stand on instead of like thin cards.
                var face = (Vector3.up + leanDirection * 0.35f).normalized;
                for (int plane = 0; plane < 2; plane++)
                {
                    // The second plate is turned 1.15 rad (about 66°) from the first, so the tuft
                    // has visible width from most angles.
                    float rotation = bend + plane * 1.15f;
                    Vector2 facing = along * Mathf.Cos(rotation) + leaning * Mathf.Sin(rotation);
                    Vector3 across2 = new Vector3(facing.x, 0f, facing.y) * (width * 0.5f);
                    int at = vertices.Count;
                    vertices.Add(root - across2);
                    vertices.Add(root + across2);
                    vertices.Add(root + tip + across2 * 1.15f);
                    vertices.Add(root + tip - across2 * 1.15f);
                    uv.Add(new Vector2(0f, 0f));
                    uv.Add(new Vector2(1f, 0f));
                    uv.Add(new Vector2(1f, 1f));
                    uv.Add(new Vector2(0f, 1f));
                    colors.Add(new Color(strokeFlag, 0f, phase, 1f));
                    colors.Add(new Color(strokeFlag, 0f, phase, 1f));
                    // Tip vertices get full wind weight and G = 0.6; root vertices get 0.55 and G
                    // = 0.
                    colors.Add(new Color(cupWindFlag, 0.6f, phase, 1f));
                    colors.Add(new Color(cupWindFlag, 0.6f, phase, 1f));
                    for (int corner = 0; corner < 4; corner++)
                    {
                        normals.Add(face);
                    }
                    triangles.Add(at); triangles.Add(at + 2); triangles.Add(at + 1);
                    triangles.Add(at); triangles.Add(at + 3); triangles.Add(at + 2);
                }
            }
            if (vertices.Count == 0)
            {
                return null;
            }

            var mesh = new Mesh { name = "Bunker Lip Grass" };
            // A long belt is > 65535 verts; 16-bit index wrap maps triangles to wrong quads (spikes).
            mesh.indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
