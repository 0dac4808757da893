using System;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The painted atlas for the event dressing. A row of flat colour cells runs along the
    /// top, and sixteen standing spectator figures sit below it. Each figure is sixty-four by
    /// a hundred and sixty pixels and is drawn for a card 0.6 by 1.5 metres.
    /// </summary>
    public static class EventDressingArt
    {
        /// <summary>Guards the pixels painted ahead, which may be painted on a loader
        /// thread.</summary>
        private static readonly object s_painting = new object();

        /// <summary>
        /// Made on the main thread the first time it is asked for, and kept for the rest of the
        /// run.
        /// </summary>
        private static Texture2D s_picture;
        private static Color32[] s_painted;
        /// <summary>
        /// Volatile so that a loader thread sees the main thread mark the texture as made, and
        /// stops painting a copy nobody will take.
        /// </summary>
        private static volatile bool s_made;

        /// <summary>Drops pixels that were painted ahead but never used.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetOnStart() { lock (s_painting) { s_painted = null; } s_made = s_picture != null; }

        public const int Size = 512;
        public const int Figures = 16;
        public const int FigureWidth = 64;
        public const int FigureHeight = 160;
        /// <summary>The card a figure is drawn on, in metres.</summary>
        public const float CardWidth = 0.6f;
        public const float CardHeight = 1.5f;

        private const int CellSize = 32;
        /// <summary>
        /// The paint cells fill the top thirty-two rows: 512 - 32 = 480 is the first of them,
        /// counted up from the bottom.
        /// </summary>
        private const int CellRow = Size - CellSize;

        /// <summary>
        /// These are indexes into the cells below, so the order of the two lists must match; each
        /// cell is 32 pixels wide, so at most sixteen fit across.
        /// </summary>
        public const int Paint = 0, Panel = 1, Bench = 2, Deck = 3, Steel = 4, Gold = 5,
                         Rope = 6, Stake = 7, Shade = 8;

        private static readonly Color32[] s_cells =
        {
            /* Paint    */ new Color32(33, 56, 38, 255),
            /* Panel    */ new Color32(226, 226, 218, 255),
            /* Bench    */ new Color32(158, 161, 164, 255),
            /* Deck     */ new Color32(104, 106, 104, 255),
            /* Steel    */ new Color32(58, 62, 66, 255),
            /* Gold     */ new Color32(206, 162, 66, 255),
            /* Rope     */ new Color32(237, 235, 219, 255),
            /* Stake    */ new Color32(33, 69, 43, 255),
            /* Shade    */ new Color32(24, 40, 28, 255)
        };

        private static readonly Color[] s_skins =
            { Rgb(241, 204, 176), Rgb(224, 178, 142), Rgb(198, 146, 108), Rgb(150, 100, 68), Rgb(98, 64, 44) };
        private static readonly Color[] s_shirts =
        {
            Rgb(30, 58, 95), Rgb(236, 236, 232), Rgb(127, 179, 230), Rgb(190, 192, 196), Rgb(184, 50, 42),
            Rgb(46, 125, 79), Rgb(34, 34, 36), Rgb(226, 127, 166), Rgb(195, 174, 133), Rgb(46, 92, 184)
        };
        private static readonly Color[] s_legs =
        {
            Rgb(195, 174, 133), Rgb(30, 58, 95), Rgb(138, 143, 150), Rgb(58, 63, 70), Rgb(230, 230, 226), Rgb(26, 26, 26)
        };
        private static readonly Color[] s_hair =
            { Rgb(20, 18, 16), Rgb(59, 40, 26), Rgb(96, 66, 40), Rgb(190, 160, 104), Rgb(160, 160, 166) };
        private static readonly Color[] s_hats =
        {
            Rgb(236, 236, 232), Rgb(30, 58, 95), Rgb(28, 28, 30), Rgb(184, 50, 42), Rgb(195, 174, 133), Rgb(46, 125, 79)
        };

        /// <summary>The middle of a paint cell, in normalized atlas coordinates. Cells run
        /// left to right along the top row.</summary>
        public static Vector2 Cell(int color)
        {
            // For example, Gold (5) is at u = (160 + 16) / 512 ≈ 0.344 and v = 496 / 512 ≈ 0.969,
            // the middle of its cell, so bilinear sampling picks up no colour from its neighbours.
            return new Vector2(((color * CellSize) + CellSize / 2f) / Size, (CellRow + CellSize / 2f) / Size);
        }

        /// <summary>The <paramref name="figure"/>th figure in normalized atlas coordinates:
        /// the bottom-left corner, then the width and height. The figures run eight to a row,
        /// in two rows up from the bottom.</summary>
        public static Rect Figure(int figure)
        {
            // Any index wraps into 0 to 15, negative ones too: -1 becomes 15 and 17 becomes 1.
            var i = ((figure % Figures) + Figures) % Figures;
            var column = i % 8;
            var row = i / 8;
            // Two rows of 160 pixels fill the lowest 320 rows, well below the cells at 480; eight
            // columns of 64 fill the full 512 across.
            return new Rect(column * FigureWidth / (float)Size, row * FigureHeight / (float)Size,
                            FigureWidth / (float)Size, FigureHeight / (float)Size);
        }

        /// <summary>
        /// Paints the atlas pixels ahead of time, on any thread, so that
        /// <see cref="Picture"/> only has to make the texture. It does nothing once the
        /// texture is made.
        /// </summary>
        public static void PaintAhead()
        {
            // A quick check before the lock; the check is repeated inside it, because the main
            // thread may have made the texture in between.
            if (s_made) return;
            lock (s_painting) if (s_painted == null && !s_made) s_painted = PaintPixels();
        }

        /// <summary>The one shared atlas. It is made the first time it is asked for, from the
        /// pixels painted ahead when there are some. Call it on the main thread.</summary>
        public static Texture2D Picture()
        {
            if (s_picture != null) return s_picture;

            Color32[] painted;
            lock (s_painting)
            {
                // When nothing was painted ahead, the pixels are painted here on the main thread,
                // and the painted copy is dropped so that it is not held twice.
                painted = s_painted ?? PaintPixels();
                s_painted = null;
                s_made = true;
            }

            s_picture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Event Dressing" };
            s_picture.filterMode = FilterMode.Bilinear;
            s_picture.wrapMode = TextureWrapMode.Clamp;
            s_picture.anisoLevel = 2;
            s_picture.SetPixels32(painted);
            // The pixels are made unreadable after the upload, so the CPU copy can be freed, and
            // SetPixels32 on this texture will no longer work.
            s_picture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            s_picture.hideFlags = HideFlags.DontSave;
            return s_picture;
        }

        private static Color32[] PaintPixels()
        {
            var pixels = new Color32[Size * Size];
            // Transparent, but with a colour close to the figures, so that mipmaps and bilinear
            // filtering at the figure edges blend toward a neutral tone and not toward black.
            var border = new Color32(112, 102, 92, 0);
            for (var i = 0; i < pixels.Length; i++) pixels[i] = border;

            for (var i = 0; i < s_cells.Length; i++)
                for (var y = CellRow; y < Size; y++)
                    for (var x = i * CellSize; x < (i + 1) * CellSize; x++) pixels[y * Size + x] = s_cells[i];

            // The order of the draws in Dress is part of the result; adding or reordering a draw
            // changes the look of every figure after it.
            var random = new System.Random(20260929); // a fixed seed, so every build dresses the figures the same way
            for (var figure = 0; figure < Figures; figure++)
                PaintFigure(pixels, (figure % 8) * FigureWidth, (figure / 8) * FigureHeight, Dress(figure, random));
            return pixels;
        }

        private static Look Dress(int figure, System.Random random)
        {
            var look = new Look
            {
                Skin = s_skins[random.Next(s_skins.Length)],
                // shirts are taken in turn, so the figures in a row differ
                Shirt = s_shirts[figure % s_shirts.Length],
                Legs = s_legs[random.Next(s_legs.Length)],
                Hat = s_hats[random.Next(s_hats.Length)],
                Head = (Head)(random.Next(10) < 4 ? 0 : random.Next(10) < 7 ? 1 : 2),
                Shorts = random.Next(10) < 4,
                Sunglasses = random.Next(10) < 3,
                LongHair = random.Next(10) < 3,
                Shoes = random.Next(2) == 0 ? Rgb(232, 232, 230) : Rgb(44, 40, 38)
            };
            var hair = random.Next(s_hair.Length);
            // Hair 3 and 4 are the fair and grey entries; a fresh draw from the first three is
            // taken instead.
            if (look.Skin.r < 0.5f && hair >= 3) hair = random.Next(3); // darker skin keeps to the darker hair
            if (look.LongHair && hair == 4) hair = 1; // nobody with long hair wears it grey
            look.Hair = s_hair[hair];
            return look;
        }

        /// A figure, sampled three by three over each pixel and blended by how much of the
        /// pixel it covers, so that its edges fade into the background.
        private static void PaintFigure(Color32[] pixels, int left, int bottom, Look look)
        {
            // Metres per pixel: 0.6 / 64 = 0.009375 across, and 1.5 / 160 = 0.009375 up, so pixels
            // are square on the card.
            var xScale = CardWidth / FigureWidth;
            var yScale = CardHeight / FigureHeight;
            for (var y = 0; y < FigureHeight; y++)
                for (var x = 0; x < FigureWidth; x++)
                {
                    float r = 0, g = 0, b = 0, hits = 0;
                    for (var sy = 0; sy < 3; sy++)
                        for (var sx = 0; sx < 3; sx++)
                        {
                            // x runs from -0.3 to 0.3 metres about the middle line, so the figure
                            // is mirrored by taking the absolute value; y runs from 0 at the feet
                            // to 1.5.
                            var u = (x + (sx + 0.5f) / 3f) * xScale - CardWidth / 2f;
                            var v = (y + (sy + 0.5f) / 3f) * yScale;
                            if (!At(look, u, v, out var c)) continue;
                            r += c.r; g += c.g; b += c.b; hits++;
                        }
                    if (hits <= 0) continue;
                    const float samples = 9;
                    // Nine samples; for example, 3 hits give an alpha of 1/3, while the colour is
                    // averaged over the hits only, so the edges do not darken.
                    var blended = new Color(r / hits, g / hits, b / hits, hits / samples);
                    pixels[(bottom + y) * Size + left + x] = blended;
                }
        }

        /// <summary>The colour of a point on the card, given its height from the bottom and
        /// its offset from the middle. It returns false where there is nothing to draw.</summary>
        private static bool At(Look look, float x, float y, out Color color)
        {
            var side = Mathf.Abs(x);
            // From 0.9 at the feet to 1.0 at the top of the card.
            var crumple = 0.9f + 0.1f * (y / CardHeight); // a little darker toward the feet

            // The tests run front to back: the first shape hit wins, so the glasses come before
            // the face, the hat before the hair, and the arms before the torso. Moving a test
            // changes what covers what.
            if (look.Sunglasses)
                if (Ellipse(side, y, 0.036f, 1.138f, 0.03f, 0.016f) || (side < 0.01f && y > 1.139f && y < 1.146f))
                { color = Rgb(22, 22, 24); return true; }

            // The face is tested here but painted only after the hat and hair tests, so both of
            // them draw over it.
            var head = Ellipse(x, y, 0f, 1.140f, 0.085f, 0.115f);
            if (look.Head == Head.Cap && Ellipse(x, y, 0f, 1.190f, 0.096f, 0.078f) && y > 1.168f)
            { color = Tone(look.Hat, 1f - 0.25f * Sq(side / 0.096f)) * crumple; return true; }
            if (look.Head != Head.Bare && Ellipse(x, y, 0f, 1.172f, 0.112f, 0.020f))
            { color = Tone(look.Hat, 0.82f) * crumple; return true; } // the brim
            // Hair shows above the brim line, or at the sides, reaching lower when it is long.
            if (look.Head != Head.Cap && Ellipse(x, y, 0f, 1.165f, 0.094f, 0.105f)
                && (y > 1.19f || (side > 0.07f && y > (look.LongHair ? 0.99f : 1.10f))))
            { color = Tone(look.Hair, 1f - 0.20f * Sq(side / 0.100f)) * crumple; return true; }
            if (look.LongHair && look.Head != Head.Cap && side > 0.06f && side < 0.100f && y > 0.99f && y < 1.18f)
            { color = Tone(look.Hair, 1f - 0.20f * Sq(side / 0.100f)) * crumple; return true; } // long hair down to the collar
            // Under a cap, long hair shows only as side strands below it.
            if (look.Head == Head.Cap && look.LongHair && side > 0.06f && side < 0.095f && y > 1.000f && y < 1.170f)
            { color = Tone(look.Hair, 1f - 0.20f * Sq(side / 0.100f)) * crumple; return true; }

            if (head) { color = Tone(look.Skin, 1f - 0.22f * Sq(side / 0.085f)) * crumple; return true; }
            if (side < 0.045f && y > 0.950f && y < 1.050f) { color = Tone(look.Skin, 0.72f) * crumple; return true; } // the neck

            // arms
            for (var mirror = -1f; mirror <= 1f; mirror += 2f)
            {
                if (Circle(x, y, mirror * 0.105f, 0.565f, 0.040f)) { color = Tone(look.Skin, 0.95f) * crumple; return true; } // the hand
                if (Capsule(x, y, mirror * 0.205f, 0.800f, mirror * 0.200f, 0.690f, 0.036f)
                 || Capsule(x, y, mirror * 0.200f, 0.690f, mirror * 0.115f, 0.570f, 0.034f)) { color = Tone(look.Skin, 0.88f) * crumple; return true; }
                if (Capsule(x, y, mirror * 0.190f, 0.940f, mirror * 0.205f, 0.800f, 0.047f)) { color = Tone(look.Shirt, 0.84f) * crumple; return true; } // the sleeve
            }

            // the torso, widening up to the shoulders and rounded over them
            if (y > 0.54f && y < 0.99f)
            {
                var half = Mathf.Lerp(0.150f, 0.200f, (y - 0.54f) / 0.45f);
                // Above 0.93 the torso is clipped to an ellipse, so the shoulders are rounded.
                if (y < 0.93f || Ellipse(x, y, 0f, 0.930f, 0.200f, 0.070f))
                    if (side < half) { color = Tone(look.Shirt, 1f - 0.28f * Sq(side / half)) * crumple; return true; }
            }

            // the hips, then the legs (skin below shorts)
            if (side < 0.170f && y > 0.44f && y < 0.575f)
            { color = Tone(look.Legs, 0.98f - 0.2f * Sq(side / 0.17f)) * crumple; return true; }
            for (var mirror = -1f; mirror <= 1f; mirror += 2f)
            {
                var across = Mathf.Abs(x - mirror * 0.075f);
                if (Ellipse(x, y, mirror * 0.075f, 0.035f, 0.052f, 0.035f))
                { color = Tone(look.Shoes, 0.9f) * crumple; return true; }
                // With shorts, the lower legs below 0.40 show skin.
                if (across < 0.052f && y > 0.050f && y < 0.470f)
                { color = Tone((look.Shorts && y < 0.40f) ? look.Skin : look.Legs, 0.8f - 0.2f * Sq(across / 0.052f)) * crumple; return true; }
            }

            color = default;
            return false;
        }

        private static bool Ellipse(float x, float y, float cx, float cy, float rx, float ry)
            => Sq((x - cx) / rx) + Sq((y - cy) / ry) <= 1f;
        private static bool Circle(float x, float y, float cx, float cy, float radius) => Sq(x - cx) + Sq(y - cy) <= radius * radius;
        private static bool Capsule(float x, float y, float ax, float ay, float bx, float by, float radius)
        {
            var dx = bx - ax; var dy = by - ay;
            // The projection onto the segment is clamped, so the ends are round; the floor keeps a
            // capsule with both ends at one point from dividing by zero.
            var t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / Math.Max(1e-6f, dx * dx + dy * dy));
            return Circle(x, y, ax + dx * t, ay + dy * t, radius);
        }
        private static float Sq(float v) => v * v;
        /// <summary>
        /// Alpha is always 1 here; coverage is added in PaintFigure.
        /// </summary>
        private static Color Tone(Color color, float amount) => new(color.r * amount, color.g * amount, color.b * amount, 1);
        private static Color Rgb(byte r, byte g, byte b) => (Color)new Color32(r, g, b, 255);

        private enum Head { Bare, Cap, Visor } // a visor has a brim and no crown

        private struct Look
        {
            public Color Skin, Shirt, Legs, Hair, Hat, Shoes;
            public Head Head;
            public bool Shorts, Sunglasses, LongHair;
        }
    }
}
