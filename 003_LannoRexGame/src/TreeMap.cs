using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Draws an overhead plan image of a hole from its layout and surface map.
    /// </summary>
    public static class TreeMap
    {
        /// <summary>Relief grid for the map's directional shading.</summary>
        private const int ReliefSamples = 384;

        /// <summary>
        /// Colour the placed hole from its surface map, shade it by the layout's heights, then draw the line of
        /// play, the tees and the pin.
        /// </summary>
        public static UnityEngine.Color32[] Render(IHoleLayout layout, byte[,] surfaces, int pixels)
        {
            float size = layout.TerrainSize;
            int rows = surfaces.GetLength(0), columns = surfaces.GetLength(1);
            // One sample beyond the last cell, so the forward differences below stay in range.
            float[,] heights = new float[ReliefSamples + 1, ReliefSamples + 1];
            float reliefStep = size / ReliefSamples;

            // Each row is independent — the relief grid, then every map pixel.
            System.Threading.Tasks.Parallel.For(0, ReliefSamples + 1, row =>
            {
                // HeightAt is called from several threads at once.
                for (int column = 0; column <= ReliefSamples; column++)
                    heights[row, column] = layout.HeightAt(column * reliefStep, row * reliefStep);
            });

            var canvas = new UnityEngine.Color32[pixels * pixels];
            float metersPerPixel = size / pixels;
            System.Threading.Tasks.Parallel.For(0, pixels, (row) =>
            {
                float z = (row + 0.5f) * metersPerPixel;

                // Nearest surface sample. Min guards the last row against rounding.
                int surfaceRow = Mathf.Min(rows - 1, (int)(z / size * rows));
                int reliefRow = Mathf.Min(ReliefSamples - 1, (int)(z / reliefStep));
                for (int column = 0; column < pixels; column++)
                {
                    float x = (column + 0.5f) * metersPerPixel;
                    SurfaceType surface = (SurfaceType)surfaces[surfaceRow, Mathf.Min(columns - 1, (int)(x / size * columns))];
                    UnityEngine.Color color = surface == SurfaceType.CartPath && layout.InBuilding(x, z)
                        ? HoleMapRenderer.BuildingColor
                        : HoleMapRenderer.ColorOf(surface);

                    if (surface == SurfaceType.Rough)
                        color = new UnityEngine.Color(0.24f, 0.42f, 0.2f);

                    int reliefColumn = Mathf.Min(ReliefSamples - 1, (int)(x / reliefStep));
                    float westEast = heights[reliefRow, reliefColumn + 1] - heights[reliefRow, reliefColumn];
                    float northSouth = heights[reliefRow + 1, reliefColumn] - heights[reliefRow, reliefColumn];
                    // Ground falling to the east or rising to the north brightens. Example: a rise
                    // of 0.1 over a step of 1.33 gives 1 + 0.075 × 1.5 ≈ 1.11. The clamp is
                    // 0.62..1.3.
                    float shade = Mathf.Clamp(1f + (-westEast + northSouth) / reliefStep * 1.5f, 0.62f, 1.3f);

                    // A shade above 1 can push channels past 1. The conversion to Color32 clamps
                    // them.
                    canvas[row * pixels + column] = new UnityEngine.Color(color.r * shade, color.g * shade, color.b * shade, 1f);
                }
            });

            // The line of play, dotted every five pixels.
            var route = layout.LineOfPlay;
            for (int segment = 1; segment < route.Length; segment++)
            {
                Vector2 first = route[segment - 1] / metersPerPixel;
                Vector2 second = route[segment] / metersPerPixel;
                // The steps == 0 guard covers coincident points. The segment's end is drawn only
                // when steps is a multiple of 5.
                int steps = Mathf.CeilToInt(Vector2.Distance(first, second));
                for (int step = 0; step <= steps; step += 5)
                    Disc(canvas, pixels, Vector2.Lerp(first, second, steps == 0 ? 0f : step / (float)steps), 1.2f, new UnityEngine.Color32(255, 255, 255, 255));
            }

            // Assumes TeeSet values 0..3. Tees and then the pin are drawn over the line of play.
            for (int set = 0; set < 4; set++)
                Disc(canvas, pixels, layout.TeePosition((TeeSet)set) / metersPerPixel, 4f, RuntimeHoleBuilder.TeeColor((TeeSet)set));
            Disc(canvas, pixels, layout.Pin / metersPerPixel, 5f, new UnityEngine.Color32(235, 50, 40, 255));

            return canvas;
        }

        /// <summary>
        /// The tree layer: rings for felled trees first, then living trees on top as a light disc with a dark crown.
        /// </summary>
        public static void DrawTrees(UnityEngine.Color32[] canvas, int pixels, float terrainSize,
            System.Collections.Generic.IList<PlannedTree> trees)
        {
            float metersPerPixel = terrainSize / pixels;

            // A crown of a few metres, clamped to a visible but modest size in pixels.
            float crown = Mathf.Clamp(3.2f / metersPerPixel, 2.6f, 8f);
            var shadow = new UnityEngine.Color32(18, 62, 24, 255);
            var tint = new UnityEngine.Color32(190, 235, 150, 255);
            var felled = new UnityEngine.Color32(240, 70, 50, 255);

            // Stumps first, so a living tree drawn over the same ground covers the ring.
            foreach (var placed in trees)
                if (placed.Removed) Ring(canvas, pixels, new Vector2(placed.X, placed.Z) / metersPerPixel, crown, 1.3f, felled);

            foreach (var placed in trees)
                if (!placed.Removed)
                {
                    var at = new Vector2(placed.X, placed.Z) / metersPerPixel;
                    float width = crown * Mathf.Clamp(placed.WidthScale, 0.7f, 1.3f);
                    Disc(canvas, pixels, at, width, tint);
                    // The crown sits 1.1 px inside the tint, leaving a light rim.
                    Disc(canvas, pixels, at, width - 1.1f, shadow);
                }
        }

        /// <summary>A filled disc stamped directly into the pixel buffer.</summary>
        private static void Disc(UnityEngine.Color32[] canvas, int pixels, Vector2 at, float radius, UnityEngine.Color32 color)
            => Ring(canvas, pixels, at, radius, radius + 1f, color);

        private static void Ring(UnityEngine.Color32[] canvas, int pixels, Vector2 at, float radius, float thickness, UnityEngine.Color32 color)
        {
            int reach = Mathf.CeilToInt(radius);
            int centreX = Mathf.RoundToInt(at.x), centreY = Mathf.RoundToInt(at.y);
            // Only pixels with inner ≤ r ≤ radius are painted. Pixels off the canvas are skipped
            // one by one.
            float inner = Mathf.Max(0f, radius - thickness);
            for (int dy = -reach; dy <= reach; dy++)
            {
                int y = centreY + dy;
                if (y < 0 || y >= pixels) continue;
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int x = centreX + dx;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (x < 0 || x >= pixels || r > radius || (inner > 0f && r < inner)) continue;
                    canvas[y * pixels + x] = color;
                }
            }
        }
    }
}
