using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Paints a hole as a picture from its layout: the ground as surfaces with a little relief,
    /// the buildings, the out-of-bounds lines, the line of play, the tee boxes and the pin.
    ///
    /// The destination is the caller's texture, so one rendering can serve any size of map.
    /// </summary>
    public static class HoleMapRenderer
    {
        /// <summary>Spacing between the dots of an out-of-bounds stake line, in map pixels.</summary>
        private const float OutOfBoundsDotPixels = 5f;

        /// <summary>The flat brown a building is drawn in.</summary>
        public static readonly Color BuildingColor = new Color(0.43f, 0.36f, 0.32f);

        /// <summary>
        /// Draws the hole into <paramref name="texture"/> (allocating it when absent or of a
        /// different size) and returns the texture so a caller can keep one and pass it back in
        /// each time the <paramref name="layout"/> changes.
        /// </summary>
        public static Texture2D Render(IHoleLayout layout, int width, int height, Texture2D texture = null)
        {
            // A texture of the wrong size is replaced rather than resized, so the one passed in
            // must not be used after a call that changes the size.
            if (texture == null || texture.width != width || texture.height != height)
            {
                if (texture != null)
                {
                    // The old texture is destroyed here, so a caller holding it keeps only the
                    // returned one.
                    Object.Destroy(texture);
                }

                texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "HolePreview",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
            }

            // The line of play must hold at least one point; its bounding box frames the whole
            // map.
            Vector2[] line = layout.LineOfPlay;
            Vector2 min = line[0];
            Vector2 max = line[0];
            foreach (Vector2 point in line)
            {
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }

            Vector2 center = (min + max) * 0.5f;
            // Margins of 110 along the hole and 150 across it keep the tees, pin and edges in view
            // beyond the line itself.
            float extentZ = (max.y - min.y) + 110f;
            // Each extent is widened to the picture's aspect ratio, so both axes share one cell
            // size; for a 200×100 map and a 300 long hole, extentZ is 410 and extentX is at least
            // 820.
            float extentX = Mathf.Max((max.x - min.x) + 150f, extentZ * width / height);
            extentZ = Mathf.Max(extentZ, extentX * height / width);
            float cell = extentZ / height;     // square pixels, so the picture is to scale
            Vector2 origin = new Vector2(center.x - extentX * 0.5f, center.y - extentZ * 0.5f);

            var pixels = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                // Samples are taken at pixel centres, hence the half-pixel offset.
                float z = origin.y + (row + 0.5f) * cell;
                for (int col = 0; col < width; col++)
                {
                    float x = origin.x + (col + 0.5f) * cell;
                    Color surface = layout.InBuilding(x, z) ? BuildingColor : ColorOf(layout.SurfaceAt(x, z));

                    // A little relief, so a slope and a swale read as slopes and swales.
                    float here = layout.HeightAt(x, z);
                    // Forward differences one pixel apart give the slope across a single map cell.
                    float slopeX = layout.HeightAt(x + cell, z) - here;
                    float slopeZ = layout.HeightAt(x, z + cell) - here;
                    // Ground rising toward +z and falling toward +x is lit brighter; the clamp
                    // keeps steep ground between 0.6 and 1.35 of its colour.
                    float light = Mathf.Clamp(1f + (-slopeX + slopeZ) / cell * 1.6f, 0.6f, 1.35f);
                    pixels[row * width + col] = (Color32)new Color(
                        surface.r * light, surface.g * light, surface.b * light, 1f);
                }
            }

            // The out-of-bounds lines first, dotted over the ground they sit on.
            foreach (Vector2[] stakeLine in layout.OutOfBoundsLines)
            {
                // The spacing carries over from one segment to the next, so the dots stay even
                // around the corners of a line.
                float walked = 0f;
                for (int index = 1; index < stakeLine.Length; index++)
                {
                    Vector2 from = (stakeLine[index - 1] - origin) / cell;
                    Vector2 to = (stakeLine[index] - origin) / cell;
                    float gap = Vector2.Distance(from, to);
                    // walked can start above zero from the previous segment, and a segment shorter
                    // than what is left is skipped entirely.
                    for (; walked <= gap; walked += OutOfBoundsDotPixels)
                    {
                        Dot(pixels, width, height,
                            Vector2.Lerp(from, to, gap > 0f ? walked / gap : 0f), 1,
                            new Color32(255, 255, 255, 240));
                    }

                    // The leftover distance carries the phase of the dots into the next segment.
                    walked -= gap;
                }
            }

            // The line of play, dotted, with every waypoint.
            for (int index = 1; index < line.Length; index++)
            {
                Vector2 from = (line[index - 1] - origin) / cell;
                Vector2 to = (line[index] - origin) / cell;
                // One step per pixel of segment length; a dot every third step gives a fine dotted
                // line.
                int steps = Mathf.CeilToInt(Vector2.Distance(from, to));
                for (int step = 0; step <= steps; step += 3)
                {
                    // A zero-length segment would divide by zero, so it draws a single dot at its
                    // start.
                    Dot(pixels, width, height, Vector2.Lerp(from, to, steps == 0 ? 0f : (float)step / steps), 0,
                        new Color32(255, 255, 255, 200));
                }
            }

            // Four tee sets are drawn, in the order of their enum values 0 to 3.
            for (int tee = 0; tee < 4; tee++)
            {
                Dot(pixels, width, height, (layout.TeePosition((TeeSet)tee) - origin) / cell, 2,
                    (Color32)RuntimeHoleBuilder.TeeColor((TeeSet)tee));
            }

            // The pin goes last so it sits on top of the tees and lines.
            Dot(pixels, width, height, (layout.Pin - origin) / cell, 2, new Color32(235, 50, 40, 255));

            texture.SetPixels32(pixels);
            // No mipmaps are regenerated; the texture was created without them.
            texture.Apply(false);
            return texture;
        }

        /// <summary>The colour one surface is drawn in.</summary>
        public static Color ColorOf(SurfaceType surface)
        {
            switch (surface)
            {
                case SurfaceType.Fairway: return new Color(0.50f, 0.78f, 0.40f);
                case SurfaceType.Bunker: return new Color(0.90f, 0.84f, 0.64f);
                case SurfaceType.Water: return new Color(0.18f, 0.42f, 0.80f);
                case SurfaceType.Native: return new Color(0.70f, 0.70f, 0.67f);
                case SurfaceType.CartPath: return new Color(0.62f, 0.56f, 0.30f);
                // Every surface not listed, rough included, gets the dark green.
                default: return new Color(0.17f, 0.33f, 0.15f);     // rough
            }
        }

        private static void Dot(Color32[] pixels, int width, int height, Vector2 at, int radius, Color32 color)
        {
            int centerX = Mathf.RoundToInt(at.x);
            int centerZ = Mathf.RoundToInt(at.y);
            for (int dz = -radius; dz <= radius; dz++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int x = centerX + dx;
                    int z = centerZ + dz;
                    // Pixels off the map are clipped, and the square is trimmed to a disc of the
                    // given radius; radius 0 paints one pixel.
                    if (x < 0 || z < 0 || x >= width || z >= height || dx * dx + dz * dz > radius * radius)
                    {
                        continue;
                    }

                    pixels[z * width + x] = color;
                }
            }
        }
    }
}
