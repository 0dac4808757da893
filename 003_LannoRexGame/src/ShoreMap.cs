using System;

namespace LannoRex.Game
{
    /// <summary>Distance to shore and depth of water, computed once from a height function.</summary>
    /// <remarks>
    /// Depth is clamped at <see cref="DeepestMeters"/> and distance at <see cref="FarthestMeters"/>.
    /// Each water pixel starts from its interpolated distance to a dry neighbour, and two forward
    /// and backward sweeps carry the distances across the rest of the water.
    /// </remarks>
    public sealed class ShoreMap
    {
        /// <summary>The map asks for no more than this.</summary>
        public const float DeepestMeters = 8f;

        /// <summary>Distances are capped here.</summary>
        public const float FarthestMeters = 64;

        public int Pixels { get; private set; }
        public float CornerX { get; private set; }
        public float CornerZ { get; private set; }
        public float SizeMeters { get; private set; }

        /// <summary>Depth of the water column in metres; zero on land.</summary>
        public float[] Depth { get; private set; }

        /// <summary>Distance from the water to the shore, in metres; zero on land.</summary>
        public float[] Distance { get; private set; }

        /// <summary>False when the map holds no water.</summary>
        public bool HasSea { get; private set; }

        // Unit direction from the water's centroid to the land's; zero when the two nearly coincide.
        public float TowardLandX { get; private set; }
        public float TowardLandZ { get; private set; }

        /// <summary>One pixel, in metres.</summary>
        public float CellMeters => SizeMeters / Pixels;

        /// <summary>Bilinear reads, clamped to the square.</summary>
        /// <remarks>Outside the map reads as deep water far from shore.</remarks>
        public void At(float x, float z, out float depth, out float distance)
        {
            float cell = CellMeters;
            float fx = (x - CornerX) / cell - 0.5f;
            float fz = (z - CornerZ) / cell - 0.5f;
            // The bounds run half a pixel past the outer centres, i.e. the map's own square.
            if (fx < -0.5f || fz < -0.5f || fx > Pixels - 0.5f || fz > Pixels - 0.5f)
            {
                depth = DeepestMeters;
                distance = FarthestMeters;
                return;
            }
            // The cell's corner is clamped to Pixels - 2 so the +1 neighbours stay inside the
            // arrays.
            int left = Math.Max(0, Math.Min(Pixels - 2, (int)Math.Floor(fx)));
            int lower = Math.Max(0, Math.Min(Pixels - 2, (int)Math.Floor(fz)));
            float right = Math.Max(0f, Math.Min(1f, fx - left));
            float up = Math.Max(0f, Math.Min(1f, fz - lower));
            int row = lower * Pixels + left;
            depth = Mix(Mix(Depth[row], Depth[row + 1], right), Mix(Depth[row + Pixels], Depth[row + Pixels + 1], right), up);
            distance = Mix(Mix(Distance[row], Distance[row + 1], right), Mix(Distance[row + Pixels], Distance[row + Pixels + 1], right), up);
        }

        /// <summary>A map of the height function, sampled at pixel centres.</summary>
        /// <param name="pixels">Per side.</param>
        /// <param name="above">metres above sea level at world (x, z); negative means water.</param>
        public static ShoreMap Of(int pixels, float cornerX, float cornerZ, float sizeMeters, Func<float, float, float> above)
        {
            if (pixels < 2) throw new ArgumentOutOfRangeException(nameof(pixels));
            if (sizeMeters <= 0) throw new ArgumentOutOfRangeException(nameof(sizeMeters));
            if (above == null) throw new ArgumentNullException(nameof(above));

            var map = new ShoreMap { Pixels = pixels, CornerX = cornerX, CornerZ = cornerZ, SizeMeters = sizeMeters };
            int count = pixels * pixels;
            float cell = sizeMeters / pixels;

            var heights = new float[count];
            for (int row = 0; row < pixels; row++)
                for (int left = 0; left < pixels; left++)
                    heights[row * pixels + left] = above.Invoke(cornerX + (left + 0.5f) * cell, cornerZ + (row + 0.5f) * cell);

            var depth = new float[count];
            var distance = new float[count];
            double towardX = 0, towardZ = 0, centreX = 0, centreZ = 0;
            int wet = 0;
            for (int row = 0; row < pixels; row++)
                for (int left = 0; left < pixels; left++)
                {
                    int index = row * pixels + left;
                    // Height zero counts as land.
                    if (heights[index] >= 0f)
                    {
                        centreX += left;
                        centreZ += row;
                        continue;
                    }
                    wet++;
                    towardX += left;
                    towardZ += row;
                    // Depth is capped at DeepestMeters, e.g. 12 m of water is stored as 8.
                    depth[index] = Math.Min(DeepestMeters, -heights[index]);

                    // Distance to the shoreline between this pixel and a dry neighbour,
                    // interpolated on the heights.
                    float range = FarthestMeters;
                    for (int down = -1; down <= 1; down++)
                        for (int right = -1; right <= 1; right++)
                        {
                            int shoreLeft = left + right, shoreRow = row + down;
                            if (right == 0 && down == 0 || shoreLeft < 0 || shoreRow < 0
                                || shoreLeft >= pixels || shoreRow >= pixels) continue;
                            float land = heights[shoreRow * pixels + shoreLeft];
                            if (land < 0f) continue;
                            float step = right != 0 && down != 0 ? cell * 1.41421356f : cell;
                            // Linear interpolation puts the zero crossing at this fraction of the
                            // step, e.g. a -1 m pixel beside +3 m land over 1 m gives 0.25 m.
                            range = Math.Min(range, step * -heights[index] / (land - heights[index]));
                        }
                    // Water with no dry neighbour starts at FarthestMeters and takes its distance
                    // from the sweeps.
                    distance[index] = range;
                }

            // Two rounds of forward and backward sweeps carry the distances across the water.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int row = 0; row < pixels; row++)
                    for (int left = 0; left < pixels; left++)
                    {
                        int index = row * pixels + left;
                        if (heights[index] >= 0f) continue;
                        float range = distance[index];
                        // The forward sweep looks only at neighbours already visited: left, and
                        // the three above.
                        if (left > 0) range = Math.Min(range, distance[index - 1] + cell);
                        if (row > 0)
                        {
                            range = Math.Min(range, distance[index - pixels] + cell);
                            if (left > 0) range = Math.Min(range, distance[index - pixels - 1] + cell * 1.41421356f);
                            if (left < pixels - 1) range = Math.Min(range, distance[index - pixels + 1] + cell * 1.41421356f);
                        }
                        distance[index] = range;
                    }
                for (int row = pixels - 1; row >= 0; row--)
                    for (int left = pixels - 1; left >= 0; left--)
                    {
                        int index = row * pixels + left;
                        if (heights[index] >= 0f) continue;
                        float range = distance[index];
                        if (left < pixels - 1) range = Math.Min(range, distance[index + 1] + cell);
                        if (row < pixels - 1)
                        {
                            range = Math.Min(range, distance[index + pixels] + cell);
                            if (left < pixels - 1) range = Math.Min(range, distance[index + pixels + 1] + cell * 1.41421356f);
                            if (left > 0) range = Math.Min(range, distance[index + pixels - 1] + cell * 1.41421356f);
                        }
                        // Distances are capped only in the backward sweep.
                        distance[index] = Math.Min(FarthestMeters, range);
                    }
            }

            map.Depth = depth;
            map.Distance = distance;
            map.HasSea = wet > 0;
            int dry = count - wet;
            if (wet > 0 && dry > 0)
            {
                double awayX = centreX / dry - towardX / wet;
                double awayZ = centreZ / dry - towardZ / wet;
                double length = Math.Sqrt(awayX * awayX + awayZ * awayZ);
                // Centroids less than half a pixel apart leave the direction at zero.
                if (length > 0.5) { map.TowardLandX = (float)(awayX / length); map.TowardLandZ = (float)(awayZ / length); }
            }
            return map;
        }

        static float Mix(float a, float b, float t) => a + (b - a) * t;
    }
}
