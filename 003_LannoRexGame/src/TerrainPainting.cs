using System;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Turns a surface-type map into terrain alphamaps, one or two texture layers per surface kind.
    ///
    /// Deterministic and cheap: no randomness beyond perlin with fixed offsets, so the same surface map always
    /// paints the identical world.
    /// </summary>
    public static class TerrainPainting
    {
        /// <summary>
        /// Indices into the alphamap's third dimension. They must follow the terrain's layer order,
        /// and LayerCount must stay one above the highest index.
        /// </summary>
        public const int LayerTeeLight = 0;
        public const int LayerTeeDark = 1;
        public const int LayerFairwayLight = 2;
        public const int LayerFairwayDark = 3;
        public const int LayerRoughA = 4;
        public const int LayerRoughB = 5;
        public const int LayerGreenLight = 6;
        public const int LayerGreenDark = 7;
        public const int LayerBunker = 8;
        public const int LayerWaterBed = 9;
        public const int LayerCartPath = 10;
        public const int LayerNative = 11;
        public const int LayerCount = 12;

        private const float FairwayStripeWidth = 7f; // 45° stripes, light / dark
        private const float GreenStripeWidth = 2.6f; // checkerboard
        private const float TeeStripeWidth = 1.6f; // two-tone square

        /// <summary>Minimum lead the dominant surface must keep when a green edge is sharpened.</summary>
        public const float EdgeMargin = 0.023529412f;
        /// <summary>
        /// Cached once because the property builds a new array on every read. That also means no
        /// caller can alter this copy.
        /// </summary>
        private static readonly SurfaceType[] s_layerSurfaces = LayerSurfaces;
        /// <summary>
        /// Painting itself reads the edges argument of BuildAlphamaps, not this field.
        /// </summary>
        private static volatile GreenEdges s_edgesWanted = GreenEdges.Soft;

        /// <summary>Which surface kind each layer renders as.</summary>
        public static SurfaceType[] LayerSurfaces
        {
            get
            {
                var layers = new SurfaceType[LayerCount];
                layers[LayerTeeLight] = layers[LayerTeeDark] = SurfaceType.Tee;
                layers[LayerFairwayLight] = layers[LayerFairwayDark] = SurfaceType.Fairway;
                layers[LayerRoughA] = layers[LayerRoughB] = SurfaceType.Rough;
                layers[LayerGreenLight] = layers[LayerGreenDark] = SurfaceType.Green;
                layers[LayerBunker] = SurfaceType.Bunker;
                layers[LayerWaterBed] = SurfaceType.Water;
                layers[LayerCartPath] = SurfaceType.CartPath;
                layers[LayerNative] = SurfaceType.Native;
                return layers;
            }
        }

        /// <summary>
        /// Which green-edge treatment painting should use. Held in a volatile field so a background thread
        /// always reads the latest setting.
        /// </summary>
        public static GreenEdges EdgesWanted
        {
            get { return s_edgesWanted; }
            set { s_edgesWanted = value; }
        }

        /// <summary>
        /// surfaces is indexed [z, x] and must be at least resolution by resolution. Every byte
        /// must be a SurfaceType value below the enum's count, since it indexes the weights buffer.
        /// </summary>
        public static float[,,] BuildAlphamaps(byte[,] surfaces, int resolution, float sizeX, float sizeZ,
            float[,] relief = null, GreenEdges edges = GreenEdges.Soft)
        {
            // Indexed [z, x, layer]. Each cell's layers sum to 1.
            var alphas = new float[resolution, resolution, LayerCount];

            // The relief grid is looked up at the nearest sample for each alphamap cell.
            int reliefRows = relief != null ? relief.GetLength(0) : 0;
            int reliefColumns = relief != null ? relief.GetLength(1) : 0;
            // Assumes SurfaceType values run 0..n-1, so a value can index weights and sums
            // directly.
            int surfaceKinds = Enum.GetValues(typeof(SurfaceType)).Length;
            // Rows are independent. Each worker owns one weights buffer via the localInit overload, so no
            // buffer is shared between threads.
            bool crisp = edges == GreenEdges.Crisp;
            // The final action has nothing to merge: each row writes only its own z slice of
            // alphas.
            Parallel.For(0, resolution, HolePlanner.Options, () => new float[surfaceKinds],
                (z, loop, weights) => { PaintRow(alphas, surfaces, resolution, sizeX, sizeZ, relief, reliefRows, reliefColumns, weights, z, crisp); return weights; },
                _ => { });

            return alphas;
        }

        private static void PaintRow(float[,,] alphas, byte[,] surfaces, int resolution, float sizeX, float sizeZ,
            float[,] relief, int reliefRows, int reliefColumns, float[] weights, int z, bool crisp)
        {
            // Cell centre in metres. Example: resolution 512 and sizeZ 256 put z = 0 at 0.25 m.
            float worldZ = (z + 0.5f) / resolution * sizeZ;
            for (int x = 0; x < resolution; x++)
            {
                float worldX = (x + 0.5f) / resolution * sizeX;
                // The buffer carries over from the previous cell and row.
                Array.Clear(weights, 0, weights.Length);
                float total = 0f;

                // Sample the 3x3 neighbourhood so edges between surfaces blend softly.
                const int Kernel = 1;
                for (int dz = -Kernel; dz <= Kernel; dz++)
                {
                    for (int dx = -Kernel; dx <= Kernel; dx++)
                    {
                        // At the border the clamped edge sample is counted more than once.
                        int sampleZ = Mathf.Clamp(z + dz, 0, resolution - 1);
                        int sampleX = Mathf.Clamp(x + dx, 0, resolution - 1);

                        // Weight the centre sample higher so fairway edges soften but interiors stay fairway.
                        float sampleWeight = dz == 0 && dx == 0 ? 4f : 1f;
                        weights[surfaces[sampleZ, sampleX]] += sampleWeight;
                        total += sampleWeight;
                    }
                }

                // A fringe of rough laid around bunkers, applied after the layers are filled.
                float bunker = 0f;
                // total is always 12 here, so it is never zero.
                float bunkerShare = weights[(int)SurfaceType.Bunker] / total;
                // Only cells whose 3x3 mixes sand with something else. All-sand and sand-free
                // cells are left as they are.
                if (bunkerShare > 0f && bunkerShare < 1f)
                {
                    // The sand share follows a smoothstep over the wider 5x5 neighbourhood, ramping across <0.36, 0.64>.
                    float fraction = TerrainMath.EdgeStep(0.36f, 0.64f, SandRound(surfaces, resolution, x, z));

                    // The fringe peaks at 0.75 and falls to zero in full sand. Share 0.3 gives
                    // 0.75 × 1 × 1 = 0.75, and share 0.5 gives 0.75 × 1 × 0.5 = 0.375.
                    bunker = 0.75f * TerrainMath.EdgeStep(0.02f, 0.3f, SandRound(surfaces, resolution, x, z)) * (1f - fraction);

                    // bunkerShare < 1 makes this positive. The check guards the division.
                    float nonSand = total - weights[(int)SurfaceType.Bunker];
                    if (nonSand > 0f)
                    {
                        // Scale the remaining surfaces so they share what the sand leaves over.
                        float scale = (1f - fraction) * total / nonSand;
                        for (int i = 0; i < weights.Length; i++) weights[i] *= scale;
                        weights[(int)SurfaceType.Bunker] = fraction * total;
                    }
                }

                // Nearest relief sample. Min keeps the rounded index inside the grid. When relief
                // is given, it must have at least one row and column.
                float height = relief != null
                    ? relief[Mathf.Min(reliefRows - 1, (int)((z + 0.5f) / resolution * reliefRows)),
                             Mathf.Min(reliefColumns - 1, (int)((x + 0.5f) / resolution * reliefColumns))]
                    : 0f;

                // These shares, with water, cart path and native, sum to 1.
                float tee = weights[(int)SurfaceType.Tee] / total;
                float fairway = weights[(int)SurfaceType.Fairway] / total;
                float rough = weights[(int)SurfaceType.Rough] / total;
                float green = weights[(int)SurfaceType.Green] / total;
                float sand = weights[(int)SurfaceType.Bunker] / total;

                // Each surface's two layers split its share between them, so together they still
                // equal the share. Clamping keeps both non-negative.
                if (tee > 0f)
                {
                    // A soft stripe, so the tee reads as a mow pattern.
                    float texture = Mathf.Clamp01(0.2f + 0.6f * Stripe(worldX, worldZ, TeeStripeWidth, 0f) + 0.12f * TurfVariation(worldX, worldZ));
                    alphas[z, x, LayerTeeLight] = tee * texture;
                    alphas[z, x, LayerTeeDark] = tee * (1f - texture);
                }

                if (fairway > 0f)
                {
                    // Light and dark cuts mixed against a 45° stripe give a striped mow pattern; raised ground mows brighter.
                    float texture = Mathf.Clamp01(Stripe(worldX, worldZ, FairwayStripeWidth, 45f) * 0.6f + 0.2f + 0.42f * height + 0.22f * TurfVariation(worldX, worldZ));
                    alphas[z, x, LayerFairwayLight] = fairway * texture;
                    alphas[z, x, LayerFairwayDark] = fairway * (1f - texture);
                }

                if (green > 0f)
                {
                    // A rotated checkerboard of light and dark squares, like a mown green.
                    float a = Mathf.Sin(Mathf.PI * StripeCoordinate(worldX, worldZ, 45f) / GreenStripeWidth);
                    float b = Mathf.Sin(Mathf.PI * StripeCoordinate(worldX, worldZ, -45f) / GreenStripeWidth);
                    float checker = TerrainMath.EdgeStep(-0.22f, 0.22f, a * b);
                    float texture = Mathf.Clamp01(checker * 0.5f + 0.25f + 0.3f * height + 0.1f * TurfVariation(worldX, worldZ));
                    alphas[z, x, LayerGreenLight] = green * texture;
                    alphas[z, x, LayerGreenDark] = green * (1f - texture);
                }

                if (rough > 0f)
                {
                    // Fixed offsets keep the pattern the same on every run.
                    float large = Mathf.PerlinNoise(worldX / 42f + 9.7f, worldZ / 42f + 4.1f);
                    float small = Mathf.PerlinNoise(worldX / 11f + 1.3f, worldZ / 11f + 6.6f);
                    float texture = 0.65f * large + 0.35f * small;
                    // Without relief the split stays within 0.1..0.9, so both rough layers always
                    // show.
                    float split = Mathf.Clamp01(TerrainMath.EdgeStep(0.38f, 0.62f, texture) * 0.8f + 0.1f + 0.45f * height);

                    alphas[z, x, LayerRoughA] = rough * (1f - split);
                    alphas[z, x, LayerRoughB] = rough * split;
                }

                alphas[z, x, LayerBunker] = sand;
                alphas[z, x, LayerWaterBed] = weights[(int)SurfaceType.Water] / total;
                alphas[z, x, LayerCartPath] = weights[(int)SurfaceType.CartPath] / total;

                // Native ground is mottled with the second rough layer so large native patches do not read as flat.
                float nativeShare = weights[(int)SurfaceType.Native] / total;
                if (nativeShare > 0f)
                {
                    float mottle = TerrainMath.EdgeStep(0.25f, 0.8f,
                        0.55f * Mathf.PerlinNoise(worldX / 70f + 3.1f, worldZ / 70f + 7.7f)
                        + 0.30f * Mathf.PerlinNoise(worldX / 19f + 5.9f, worldZ / 19f + 2.2f)
                        + 0.15f * Mathf.PerlinNoise(worldX / 5f + 1.4f, worldZ / 5f + 8.8f));

                    // nativeShare is split between Native (0.6..1 of it) and RoughB (0..0.4 of
                    // it), so the cell's sum is kept. RoughB uses += because rough may already
                    // have written to it.
                    alphas[z, x, LayerNative] = nativeShare * (1f - 0.4f * mottle);
                    alphas[z, x, LayerRoughB] += nativeShare * 0.4f * mottle;
                }

                // Scale EVERY layer to make room for the bunker fringe, so the cell's weights still sum to the same total.
                if (bunker > 0f)
                {
                    // The sum stays 1: (1 − bunker) + bunker. Example: bunker 0.375 scales every
                    // layer by 0.625 and adds 0.375 to RoughA.
                    float keep = 1f - bunker;
                    for (int layer = 0; layer < LayerCount; layer++) alphas[z, x, layer] *= keep;
                    alphas[z, x, LayerRoughA] += bunker;
                }

                // Runs last, on the final layer values. weights is passed as scratch for sums; its
                // counts are no longer read once this cell's layers are written.
                if (crisp) SharpenGreenEdge(alphas, surfaces, resolution, x, z, weights);
            }
        }

        /// <summary>
        /// Moves a green edge cell's green share toward a smoothstep of the wider neighbourhood, but only if the
        /// dominant surface stays the same and keeps a lead of at least <see cref="EdgeMargin"/> — both as painted
        /// and with bunkers counted as fairway. Up to four attempts, each moving a quarter less of the way.
        /// </summary>
        private static void SharpenGreenEdge(float[,,] alphas, byte[,] surfaces, int resolution,
            int x, int z, float[] sums)
        {
            float held = alphas[z, x, LayerGreenLight] + alphas[z, x, LayerGreenDark];
            // A share strictly between 0 and 1 keeps both scale divisions below finite.
            if (held <= 0f || held >= 1f) return;                // not an edge cell

            float target = TerrainMath.EdgeStep(0.36f, 0.64f, GreenRound(surfaces, resolution, x, z));
            if (target == held) return;

            int claimsBefore = Dominant(alphas, x, z, 1f, 1f, false, sums, out float marginBefore);
            int playBefore = Dominant(alphas, x, z, 1f, 1f, true, sums, out float playMarginBefore);
            // Both readings must already clear the margin before anything is moved.
            if (marginBefore < EdgeMargin || playMarginBefore < EdgeMargin) return;   // too close to call

            const int Attempts = 4;
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                // Successive attempts move 100%, 75%, 50% and 25% of the way. Example: held 0.4
                // and target 0.8 try 0.8, 0.7, 0.6, then 0.5.
                float shareHeld = held + (target - held) * (1f - 0.25f * attempt);
                float gScale = shareHeld / held;
                // held·gScale + (1 − held)·bScale = 1, so the cell still sums to 1. If all four
                // attempts fail, the cell is left unchanged.
                float bScale = (1f - shareHeld) / (1f - held);

                if (Dominant(alphas, x, z, gScale, bScale, false, sums, out float marginAfter) == claimsBefore
                    && marginAfter >= EdgeMargin
                    && Dominant(alphas, x, z, gScale, bScale, true, sums, out float playMarginAfter) == playBefore
                    && playMarginAfter >= EdgeMargin)
                {
                    for (int layer = 0; layer < LayerCount; layer++)
                        alphas[z, x, layer] *= s_layerSurfaces[layer] == SurfaceType.Green
                            ? gScale : bScale;
                    return;
                }
            }
        }

        /// <summary>
        /// The surface that claims a cell once each layer's weight is summed per surface kind, with green layers
        /// scaled by <c>greenScale</c> and all others by <c>otherScale</c>. <c>margin</c> is the lead over the
        /// runner-up. Ties go to the smaller index. <c>bunkersAsFairway</c> counts bunker weight as fairway.
        /// </summary>
        private static int Dominant(float[,,] alphas, int x, int z,
            float greenScale, float otherScale, bool bunkersAsFairway, float[] sums, out float margin)
        {
            // Shared scratch, sized to the number of surface kinds.
            Array.Clear(sums, 0, sums.Length);
            for (int layer = 0; layer < LayerCount; layer++)
            {
                SurfaceType kind = s_layerSurfaces[layer];
                float weight = alphas[z, x, layer] * (kind == SurfaceType.Green ? greenScale : otherScale);
                // Bunker layers were already scaled as non-green before being counted as fairway.
                if (bunkersAsFairway && kind == SurfaceType.Bunker) kind = SurfaceType.Fairway;
                sums[(int)kind] += weight;
            }

            // If every sum is zero, the result is −1 with margin 0.
            int leader = -1;
            float highest = 0f, second = 0f;
            for (int kind = 0; kind < sums.Length; kind++)
            {
                // Strict > sends ties to the smaller index. A tie leaves a margin of 0, which the
                // EdgeMargin checks reject.
                if (sums[kind] > highest) { second = highest; highest = sums[kind]; leader = kind; }
                else if (sums[kind] > second) second = sums[kind];
            }
            margin = highest - second;
            return leader;
        }

        /// <summary>
        /// Neighbourhood relief signal in <c>[-1, 1]</c> — crowns and valley floors, not the hole's overall fall. Each
        /// sample is compared with the mean of a square window around it. A flat hole reads 0 everywhere; a crown reads
        /// positive, a swale negative. <c>fullAt</c> is the relief (m) that reads as fully raised or dropped.
        /// </summary>
        public static float[,] ReliefOf(float[,] heights, float terrainHeight, float terrainSize,
            float radiusMeters = 7f, float fullAt = 0.33f)
        {
            int rows = heights.GetLength(0), columns = heights.GetLength(1);
            // The window radius is given in metres and converted to cells, so it covers the same ground whatever the
            // heightfield's sample density.
            int radius = Mathf.Clamp(Mathf.RoundToInt(radiusMeters / (terrainSize / (columns - 1))), 2, 64);

            // Each sample against the mean of its square window, read in O(1) from an integral image.
            var prefix = new double[rows + 1, columns + 1];
            for (int z = 0; z < rows; z++)
            {
                double rowSum = 0d;
                for (int x = 0; x < columns; x++)
                {
                    rowSum += heights[z, x];
                    // prefix[z + 1, x + 1] holds the sum of heights[0..z, 0..x].
                    prefix[z + 1, x + 1] = prefix[z, x + 1] + rowSum;
                }
            }

            var relief = new float[rows, columns];
            for (int z = 0; z < rows; z++)
            {
                // Windows shrink at the edges, so the mean uses only real samples.
                int z0 = Mathf.Max(0, z - radius), z1 = Mathf.Min(rows - 1, z + radius);
                for (int x = 0; x < columns; x++)
                {
                    int x0 = Mathf.Max(0, x - radius), x1 = Mathf.Min(columns - 1, x + radius);
                    // Inclusion–exclusion over the four window corners.
                    double sum = prefix[z1 + 1, x1 + 1] - prefix[z0, x1 + 1] - prefix[z1 + 1, x0] + prefix[z0, x0];
                    double mean = sum / ((z1 - z0 + 1) * (x1 - x0 + 1));
                    // Heights are fractions of terrainHeight. Example: terrainHeight 60, sample
                    // 0.002 above the mean: 0.12 m / 0.33 ≈ 0.36.
                    relief[z, x] = Mathf.Clamp((float)(heights[z, x] - mean) * terrainHeight / fullAt, -1f, 1f);
                }
            }
            return relief;
        }

        /// <summary>How much of the texel's wider neighbourhood is bunker.</summary>
        private static float SandRound(byte[,] surfaces, int resolution, int x, int z)
            => ShareRound(surfaces, resolution, x, z, SurfaceType.Bunker);

        private static float GreenRound(byte[,] surfaces, int resolution, int x, int z)
            => ShareRound(surfaces, resolution, x, z, SurfaceType.Green);

        /// <summary>The share of a 5x5 tent-weighted neighbourhood (weight (3-|dx|)(3-|dz|)) that is <c>kind</c>.</summary>
        private static float ShareRound(byte[,] surfaces, int resolution, int x, int z, SurfaceType kind)
        {
            const int Kernel = 2;
            float weight = 0f, total = 0f;
            for (int dz = -Kernel; dz <= Kernel; dz++)
            {
                for (int dx = -Kernel; dx <= Kernel; dx++)
                {
                    // Weights run from 1 at the corners to 9 at the centre and total 81, so the
                    // result is never a division by zero.
                    float w = (Kernel + 1 - Mathf.Abs(dx)) * (Kernel + 1 - Mathf.Abs(dz));
                    total += w;
                    if (surfaces[Mathf.Clamp(z + dz, 0, resolution - 1), Mathf.Clamp(x + dx, 0, resolution - 1)] == (int)kind) weight += w;
                }
            }
            return weight / total;
        }

        /// <summary>Fixed-offset turf variation, -1..1.</summary>
        private static float TurfVariation(float x, float z)
        {
            float large = Mathf.PerlinNoise(x / 31f + 13.2f, z / 31f + 7.4f);
            float small = Mathf.PerlinNoise(x / 6.3f + 4.8f, z / 6.3f + 18.1f);
            // The blend weights sum to 1, so the 0..1 noise maps onto −1..1.
            return 2f * (0.75f * large + 0.25f * small) - 1f;
        }

        private static float StripeCoordinate(float x, float z, float angleDeg)
        {
            float radians = angleDeg * Mathf.Deg2Rad;
            // Distance along the unit axis at angleDeg.
            return x * Mathf.Cos(radians) + z * Mathf.Sin(radians);
        }

        /// <summary>A soft-edged stripe pattern along an arbitrary axis, 0..1.</summary>
        private static float Stripe(float x, float z, float width, float angleDeg)
        {
            // The sine's period is 2 × width, so light and dark bands are each width metres.
            // Example: width 7 repeats every 14 m.
            return TerrainMath.EdgeStep(-0.35f, 0.35f, Mathf.Sin(Mathf.PI * StripeCoordinate(x, z, angleDeg) / width));
        }
    }
}
