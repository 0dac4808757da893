/*
 * Samples a surveyed hole's terrain once, at construction, on a 257 by 257 grid of corners, then
 * paints inspection views of it into a square Color32 canvas. The constructor fills three grids in
 * parallel by row: height plus offset, finest survey value, and survey height correction. It then
 * scans the heights for the range the height layer shades by. Paint maps each canvas pixel onto
 * the grid and picks a color by layer, and the static Boundaries, Dot and Line draw survey
 * outlines, pins and the back tee on top. Canvases are row-major, indexed y * pixels + x.
 */
using System.Threading.Tasks;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Precomputes the inspector's terrain layers.
    /// </summary>
    public sealed class CourseInspectionMap
    {
        const int Samples = 256;
        readonly float _step;
        /// <summary>
        /// One more entry than Samples on each axis, so the grids hold cell corners from 0 to the
        /// full terrain size inclusive, and Paint can read row + 1 and column + 1 of the last cell.
        /// </summary>
        readonly float[,] _height = new float[Samples + 1, Samples + 1];
        readonly float[,] _coverage = new float[Samples + 1, Samples + 1];
        readonly float[,] _correction = new float[Samples + 1, Samples + 1];

        public CourseInspectionMap(SurveyedHoleLayout layout)
        {
            // Grid spacing in terrain units; for a 512 m terrain it is 2 m, and column 256 lands
            // at x = 512.
            _step = layout.TerrainSize / Samples;
            // Each row writes only its own entries, so rows can run in parallel; Parallel.For
            // returns only when every row is done, which the min/max scan below relies on.
            Parallel.For(0, Samples + 1, row =>
            {
                for (int column = 0; column <= Samples; column++)
                {
                    float x = column * _step;
                    float z = row * _step;
                    _height[row, column] = layout.HeightAt(x, z) + layout.HeightOffset;
                    _coverage[row, column] = layout.FinestSurveyAt(x, z);
                    layout.Frame.ToMap(x, z, out double mapX, out double mapZ);
                    _correction[row, column] = (float)SurveyFinishing.HeightDelta(layout.SurveyData, mapX, mapZ);
                }
            });
            // Seeded at the extremes so the first height sets both; Paint's height layer maps this
            // range onto its color ramp.
            MinHeight = float.MaxValue;
            MaxHeight = float.MinValue;
            foreach (float height in _height)
            {
                MinHeight = Mathf.Min(MinHeight, height);
                MaxHeight = Mathf.Max(MaxHeight, height);
            }
            SheetOf(layout);
        }

        public readonly float MinHeight;
        public readonly float MaxHeight;

        static PinSheet SheetOf(SurveyedHoleLayout layout)
        {
            try { return layout.Pins; } catch (System.Exception) { return null; }
        }

        public void Paint(Color32[] canvas, int pixels, CourseInspectionLayer layer)
        {
            // These two layers are not painted here, and the canvas is left as it was.
            if (layer == CourseInspectionLayer.Surfaces || layer == CourseInspectionLayer.Aerial)
            {
                return;
            }
            Parallel.For(0, pixels, y =>
            {
                float mapZ = (y + 0.5f) / pixels * Samples;
                // Pixel centers map into grid space, and clamping to Samples - 1 keeps row + 1 in
                // range. With 512 pixels, y = 0 gives mapZ 0.25 (row 0, fraction 0.25), and y =
                // 511 gives 255.75 (row 255, fraction 0.75).
                int row = Mathf.Min(Samples - 1, (int)mapZ);
                for (int x = 0; x < pixels; x++)
                {
                    float mapX = (x + 0.5f) / pixels * Samples;
                    int column = Mathf.Min(Samples - 1, (int)mapX);
                    float fractionX = mapX - column;
                    float fractionZ = mapZ - row;
                    float height = Mathf.Lerp(
                        Mathf.Lerp(_height[row, column], _height[row, column + 1], fractionX),
                        Mathf.Lerp(_height[row + 1, column], _height[row + 1, column + 1], fractionX),
                        fractionZ);
                    // Slope is a forward difference along the cell's near edges, so it stays
                    // constant across a cell while height is interpolated.
                    float gradientX = (_height[row, column + 1] - _height[row, column]) / _step;
                    float gradientZ = (_height[row + 1, column] - _height[row, column]) / _step;
                    float slope = Mathf.Sqrt(gradientX * gradientX + gradientZ * gradientZ);
                    Color color;
                    if (layer == CourseInspectionLayer.Coverage)
                    {
                        // Infinite coverage is brown, values up to 1.5 are light cyan, and
                        // anything else is darker blue.
                        color = float.IsInfinity(_coverage[row, column]) ? new Color(0.55f, 0.28f, 0.13f)
                            : _coverage[row, column] <= 1.5f ? new Color(0.12f, 0.66f, 0.76f)
                            : new Color(0.12f, 0.36f, 0.52f);
                    }
                    else if (layer == CourseInspectionLayer.Corrections)
                    {
                        float correction = _correction[row, column];
                        // Fades from dark toward orange for zero or positive corrections and
                        // toward blue for negative ones, reaching full color at a magnitude of 1,
                        // so 0.5 lands halfway.
                        color = Color.Lerp(new Color(0.12f, 0.16f, 0.2f),
                            correction >= 0f ? new Color(1f, 0.58f, 0.15f) : new Color(0.2f, 0.6f, 1f),
                            Mathf.Clamp01(Mathf.Abs(correction)));
                    }
                    else if (layer == CourseInspectionLayer.Slope)
                    {
                        // Goes from green to yellow as slope rises to 0.03, then from yellow to
                        // full red at 0.15; Lerp clamps anything steeper.
                        color = slope < 0.03f
                            ? Color.Lerp(new Color(0.15f, 0.45f, 0.4f), new Color(0.8f, 0.75f, 0.3f), slope / 0.03f)
                            : Color.Lerp(new Color(0.8f, 0.75f, 0.3f), new Color(0.85f, 0.2f, 0.15f), (slope - 0.03f) / 0.12f);
                    }
                    else
                    {
                        color = Color.Lerp(new Color(0.1f, 0.22f, 0.29f), new Color(0.63f, 0.73f, 0.4f),
                            Mathf.InverseLerp(MinHeight, MaxHeight, height));
                        // Whole-metre contours, wider on steeper ground.
                        float distance = Mathf.Min(height - Mathf.Floor(height), Mathf.Ceil(height) - height);
                        // slope times metres per pixel (step * Samples / pixels) is the height
                        // change across one pixel, so a contour stays about a pixel wide. For
                        // example, slope 0.1 at 1 m per pixel gives 0.065, and results are clamped
                        // to 0.012..0.15.
                        if (distance < Mathf.Clamp(slope * _step * Samples / pixels * 0.65f, 0.012f, 0.15f))
                        {
                            color *= 0.4f;
                        }
                    }
                    // Needed because scaling the color by 0.4 also scales its alpha.
                    color.a = 1f;
                    canvas[y * pixels + x] = color;
                }
            });
        }

        public static void Boundaries(Color32[] canvas, int pixels, SurveyedHoleLayout layout, bool vertices)
        {
            // Pixels per terrain unit, turning terrain positions into canvas coordinates.
            float scale = pixels / layout.TerrainSize;
            foreach (SurveyArea area in layout.SurveyData.areas)
            {
                if (area != null && SurveyFinishing.Editable(area.kind))
                {
                    double[] polygon = SurveyPoints.Parse(area.outline);
                    Color32 tint = area.kind == SurveyAreaKind.Water ? new Color32(120, 255, 190, 255)
                        : area.kind == SurveyAreaKind.Green ? new Color32(255, 215, 135, 255)
                        : new Color32(195, 215, 235, 255);
                    // The outline is a flat list of x, z pairs; stepping by two while i + 1 <
                    // Length reads whole pairs, and next wraps to the first pair to close the
                    // shape.
                    for (int i = 0; i + 1 < polygon.Length; i += 2)
                    {
                        int next = (i + 2) % polygon.Length;
                        Vector2 a = layout.ToTerrain(polygon[i], polygon[i + 1]) * scale;
                        Vector2 b = layout.ToTerrain(polygon[next], polygon[next + 1]) * scale;
                        Line(canvas, pixels, a, b, tint);
                        if (vertices)
                        {
                            Dot(canvas, pixels, a, tint, 3);
                        }
                    }
                }
            }
            PinSheet pins = SheetOf(layout);
            // pins is null when reading the sheet threw; the loop starts at index 1, so index 0 is
            // not drawn here.
            for (int pin = 1; pins != null && pin < pins.Count; pin++)
            {
                Dot(canvas, pixels, new Vector2((float)pins.Spots[pin].X, (float)pins.Spots[pin].Z) * scale,
                    new Color32(255, 160, 190, 255), 3);
            }
            // The current pin and the back tee are drawn last so they sit over the outlines and
            // the other pins.
            Dot(canvas, pixels, layout.Pin * scale, new Color32(255, 70, 70, 255), 5);
            Vector2 tee = layout.TeePosition(TeeSet.Back);
            Dot(canvas, pixels, tee * scale, new Color32(255, 255, 255, 255), 4);
        }

        public static void Dot(Color32[] canvas, int pixels, Vector2 point, Color32 color, int radius)
        {
            int centerX = Mathf.RoundToInt(point.x), centerY = Mathf.RoundToInt(point.y);
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int x = centerX + dx, y = centerY + dy;
                    // Clips to the canvas and keeps only offsets inside the circle; radius 0 sets
                    // just the center pixel.
                    if (x >= 0 && y >= 0 && x < pixels && y < pixels && dx * dx + dy * dy <= radius * radius)
                    {
                        canvas[y * pixels + x] = color;
                    }
                }
            }
        }

        public static void Line(Color32[] canvas, int pixels, Vector2 a, Vector2 b, Color32 color)
        {
            // About one dot per pixel of length, capped at four times the canvas width. Equal
            // endpoints give zero steps, and the guard below then draws one dot at a instead of
            // dividing by zero.
            int steps = Mathf.Min(pixels * 4, Mathf.CeilToInt(Vector2.Distance(a, b)));
            for (int step = 0; step <= steps; step++)
            {
                Dot(canvas, pixels, Vector2.Lerp(a, b, steps == 0 ? 0f : (float)step / steps), color, 0);
            }
        }
    }
}
