using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Paints artwork onto the course tiles for a famous course. The artwork is the
    /// United States as shaded land over the sea, with a pin at the course's position.
    /// The painted country is cached per size and inset, behind a lock, and uses plain
    /// Color32 arrays only.
    /// </summary>
    public static class FamousCourseArt
    {
        /// <summary>The default tile bitmap size.</summary>
        public const int Width = 640;
        /// <summary>
        /// Height matches Width at 16:9, and DrawPin scales all of its sizes against a 360 pixel
        /// high tile.
        /// </summary>
        public const int Height = 360;

        public static readonly Color32 LandColor = new Color32(38, 58, 53, 255);
        public static readonly Color32 CoastColor = new Color32(96, 122, 124, 255);
        public static readonly Color32 PinColor = new Color32(239, 200, 119, 255);

        private static readonly Color32 s_pinEdge = new Color32(14, 19, 25, 255);
        private static readonly Color32 s_pinLight = new Color32(255, 234, 170, 255);

        /// <summary>
        /// Finished pixels for this course's tile. A null course is painted at an unknown
        /// position (NaN latitude and longitude).
        /// </summary>
        public static Color32[] Paint(FamousCourse course, int width = Width, int height = Height)
        {
            if (course == null) return Paint(double.NaN, double.NaN, width, height);
            return Paint(course.Latitude, course.Longitude, width, height);
        }

        // One painted United States per (size, inset), shared by every course that uses it;
        // each course only adds its own pin.
        private static readonly Dictionary<long, Color32[]> s_countries =
            new Dictionary<long, Color32[]>();
        /// <summary>
        /// Guards s_countries, so tiles can be painted from several threads while each size is
        /// still drawn only once.
        /// </summary>
        private static readonly object s_lock = new object();

        /// <summary>A tile's own copy, ready for Texture2D.SetPixels32.</summary>
        public static Color32[] Paint(double latitude, double longitude,
            int width = Width, int height = Height)
        {
            return PictureOf(latitude, longitude, width, height).ToPixels();
        }

        /// <summary>
        /// The same artwork as <see cref="Paint(double, double, int, int)"/>, in two parts:
        /// the shared country (<see cref="Picture.Country"/>) and a chip holding the pin
        /// (<see cref="Picture.Pin"/>, null when the position cannot be pinned).
        /// </summary>
        public static Picture PictureOf(double latitude, double longitude,
            int width = Width, int height = Height)
        {
            UnitedStatesMap map = UnitedStatesMap.For(width, height,
                UnitedStatesMap.InsetFor(latitude, longitude));
            Color32[] country = Country(map);
            // A position outside the projection gets the country alone.
            if (!map.TryPin(latitude, longitude, out double px, out double py))
                return new Picture(map.Width, map.Height, country, null, 0, 0, 0, 0);
            // The chip reaches 35 points around the pin at a 360 pixel high tile.
            int reach = Mathf.CeilToInt(35f * map.Height / 360f);
            // The chip is clamped to the tile, so a pin near an edge gets a narrower or shorter
            // chip and the copy loops stay inside country. At height 360 the reach is 35, so an
            // unclamped chip is up to 71 by 71 pixels.
            int left = Math.Max(0, (int)px - reach);
            int right = Math.Min(map.Width - 1, (int)px + reach);
            int bottom = Math.Max(0, (int)py - reach);
            int top = Math.Min(map.Height - 1, (int)py + reach);
            int pinWidth = right - left + 1;
            int pinHeight = top - bottom + 1;
            Color32[] chip = new Color32[pinWidth * pinHeight];
            for (int row = 0; row < pinHeight; row++)
                Array.Copy(country, (bottom + row) * map.Width + left,
                    chip, row * pinWidth, pinWidth);
            // The pin is drawn into the chip, a copy, because country is shared by every course
            // and must stay unchanged.
            DrawPin(chip, pinWidth, pinHeight, map.Height, (float)(px - left), (float)(py - bottom));
            return new Picture(map.Width, map.Height, country, chip, left, bottom, pinWidth, pinHeight);
        }

        /// <summary>
        /// A tile split into the shared, cached country and this course's pin chip, which is
        /// placed at (<see cref="PinX"/>, <see cref="PinY"/>).
        /// </summary>
        public sealed class Picture
        {
            public int Width { get; }
            public int Height { get; }
            /// <summary>The painted country, shared across every course at this size and
            /// inset. Not to be modified.</summary>
            public Color32[] Country { get; }
            /// <summary>This course's pin chip, null for a course off the projection.</summary>
            public Color32[] Pin { get; }
            public int PinX { get; }
            public int PinY { get; }
            public int PinWidth { get; }
            public int PinHeight { get; }

            internal Picture(int width, int height, Color32[] country, Color32[] pin,
                int pinX, int pinY, int pinWidth, int pinHeight)
            {
                Width = width;
                Height = height;
                Country = country;
                Pin = pin;
                PinX = pinX;
                PinY = pinY;
                PinWidth = pinWidth;
                PinHeight = pinHeight;
            }

            /// <summary>A tile's own copy of the country with the pin chip copied in.</summary>
            public Color32[] ToPixels()
            {
                // Clone gives each tile its own array, so SetPixels32 on one tile or a later edit
                // never reaches the cached country.
                Color32[] pixels = (Color32[])Country.Clone();
                if (Pin != null)
                    for (int row = 0; row < PinHeight; row++)
                        Array.Copy(Pin, row * PinWidth, pixels, (PinY + row) * Width + PinX, PinWidth);
                return pixels;
            }
        }

        // ----------------------------------------------------------------- country

        private static Color32[] Country(UnitedStatesMap map)
        {
            // Width takes the high 32 bits, and height shifted by 2 leaves the low two bits for
            // the inset. Two sizes can still share a key when the shifted height reaches bit 32,
            // which needs a height of 2^30 or more.
            long key = ((long)map.Width << 32) | ((long)map.Height << 2) | (int)map.Inset;
            lock (s_lock)
            {
                // Drawing happens inside the lock, so a second caller for the same key waits and
                // then reuses the result instead of painting again.
                if (!s_countries.TryGetValue(key, out Color32[] painted))
                {
                    painted = Draw(map);
                    s_countries.Add(key, painted);
                }
                return painted;
            }
        }

        private static Color32[] Draw(UnitedStatesMap map)
        {
            int width = map.Width;
            int height = map.Height;
            float[] land = new float[width * height];
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                    land[row * width + column] = map.LandAt(column, row) / 255f;

            // Relief shade compares each cell against a twice blurred copy of the land.
            int reach = Math.Max(1, Mathf.RoundToInt(height / 120f));
            // Two box blurs in a row give a softer, tent-shaped falloff than a single pass. At
            // height 360 the reach is 3, so each pass uses 7 taps.
            float[] smooth = Blur(Blur(land, width, height, reach), width, height, reach);

            Color32[] pixels = new Color32[land.Length];
            Color32 sea = CourseMapArt.Background;
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    int cell = row * width + column;
                    float slope = land[cell];
                    // Land values run from 0 to 1 after the divide by 255, and a cell at zero or
                    // below is pure sea with no shading or coast.
                    if (slope <= 0f) { pixels[cell] = sea; continue; }

                    // A gentle diagonal gradient across the map, brightened where a cell
                    // stands above its blurred surroundings.
                    float shade = 1f + 0.07f * ((row + 0.5f) / height - 0.5f)
                                     - 0.07f * ((column + 0.5f) / width - 0.5f);
                    // Only cells above their blurred surroundings get brighter, by up to 55%, so
                    // ridges and coast edges stand out and hollows are left as they are.
                    shade *= 1f + 0.55f * Mathf.Max(0f, slope - smooth[cell]);

                    Color32 tint = Mix(sea, Scale(LandColor, shade), slope);

                    // A soft shore: the lowest neighbouring land value tints the coast.
                    float nearest = Mathf.Min(
                        Mathf.Min(At(land, width, height, column - 1, row),
                                  At(land, width, height, column + 1, row)),
                        Mathf.Min(At(land, width, height, column, row - 1),
                                  At(land, width, height, column, row + 1)));
                    // The coast tint grows where a neighbour has less land. A full land cell next
                    // to sea, where nearest is 0, takes 85% of CoastColor, and a cell surrounded
                    // by land takes none.
                    pixels[cell] = Mix(tint, CoastColor, 0.85f * slope * (1 - nearest));
                }
            }
            return pixels;
        }

        // -------------------------------------------------------------------- pin

        /// <summary>A glow, a ring, a dark outlined dot and a small highlight, scaled to the
        /// picture's height.</summary>
        private static void DrawPin(Color32[] pixels, int width, int height,
            int pictureHeight, float x, float y)
        {
            // Every pin size below is given for a 360 pixel high tile. At 720 the ratio is 2, so
            // the ring radius becomes 29.
            float ratio = pictureHeight / 360f;
            float ring = 14.5f * ratio;
            float dot = 8f * ratio;
            float stroke = 6.4f * ratio;
            float glyphSize = 2.4f * ratio;
            float glyphX = x - 1.4f * ratio;
            float glyphY = y + 1.4f * ratio;
            float glow = GlowRadius * ratio;

            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    float dx = column + 0.5f - x;
                    float dy = row + 0.5f - y;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    int cell = row * width + column;
                    Color32 color = pixels[cell];

                    // Glow, a gaussian falloff around the pin.
                    float h = d / glow;
                    // The glow is strongest at the centre, 55%, and at one glow radius it has
                    // dropped to about 20%.
                    color = Mix(color, PinColor,
                        0.55f * Mathf.Exp(-(h * h)));
                    // Ring.
                    color = Mix(color, PinColor,
                        0.28f * Mathf.Clamp01(0.7f * ratio + 0.5f - Mathf.Abs(d - ring)));
                    // Dark outlined dot.
                    color = Mix(color, s_pinEdge, 0.85f * Mathf.Clamp01(dot + 0.5f - d));
                    color = Mix(color, PinColor, Mathf.Clamp01(stroke + 0.5f - d));
                    // Highlight.
                    float gdx = column + 0.5f - glyphX;
                    float gdy = row + 0.5f - glyphY;
                    // The highlight sits up and left of centre, a small light spot on the dot.
                    color = Mix(color, s_pinLight,
                        0.6f * Mathf.Clamp01(glyphSize + 0.5f - Mathf.Sqrt(gdx * gdx + gdy * gdy)));

                    pixels[cell] = color;
                }
            }
        }

        private const float GlowRadius = 14f;

        // ----------------------------------------------------------------- blending

        // A box blur of the given reach, rows first and then columns. Cells beyond the edge
        // count as empty, so every sum is divided by the full tap count.
        private static float[] Blur(float[] values, int width, int height, int reach)
        {
            // Dividing by the full tap count and not by the taps in range darkens the blur near
            // the edges, as if land fades out past the border.
            float taps = 2 * reach + 1;
            float[] rows = new float[values.Length];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    float sum = 0f;
                    int last = Math.Min(width - 1, column + reach);
                    for (int tap = Math.Max(0, column - reach); tap <= last; tap++)
                        sum += values[row * width + tap];
                    rows[row * width + column] = sum / taps;
                }
            }
            float[] result = new float[values.Length];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    float sum = 0f;
                    int last = Math.Min(height - 1, row + reach);
                    for (int tap = Math.Max(0, row - reach); tap <= last; tap++)
                        sum += rows[tap * width + column];
                    result[row * width + column] = sum / taps;
                }
            }
            return result;
        }

        private static float At(float[] values, int width, int height, int column, int row)
        {
            return column < 0 || row < 0 || column >= width || row >= height ? 0f
                : values[row * width + column];
        }

        /// <summary>Brightens (or darkens) a land colour by a factor, clamped to the byte.</summary>
        private static Color32 Scale(Color32 color, float light)
        {
            return new Color32(Channel(color.r * light), Channel(color.g * light),
                Channel(color.b * light), 255);
        }

        /// <summary>Blends over onto under by the given amount (0..1).</summary>
        private static Color32 Mix(Color32 under, Color32 over, float amount)
        {
            // Zero or negative amounts return under unchanged, and amounts above 1 are capped, so
            // callers can pass raw expressions.
            if (amount <= 0f) return under;
            amount = Mathf.Min(1f, amount);
            return new Color32(
                Channel(under.r + (over.r - under.r) * amount),
                Channel(under.g + (over.g - under.g) * amount),
                Channel(under.b + (over.b - under.b) * amount),
                255);
        }

        private static byte Channel(float value)
        {
            // Rounds to the nearest value and clamps, so overbright shading saturates at 255 and
            // does not wrap.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(value), 0, 255);
        }
    }
}
