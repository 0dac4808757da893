using System.Threading.Tasks;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The shapes left in the ground: a divot deep enough to show the soil, a
    /// divot with a more ragged edge, a lifted piece of turf, the same piece turned
    /// over, a pitch-mark, a splash of wet sand, a footprint, and the round crater
    /// of a plugged ball.
    ///
    /// The cells sit in a 4x2 grid of a 512x256 atlas, painted twice: a
    /// **colour** image with cover in its alpha, and a **relief** image holding
    /// height, how far the mark shows, and how open the ground is.
    /// </summary>
    public static class GroundMarkAtlas
    {
        public const int Columns = 4;
        public const int Rows = 2;
        public const int CellSize = 128;
        public const int Width = Columns * CellSize;
        public const int Height = Rows * CellSize;

        static readonly Color s_soil = new Color(0.31f, 0.26f, 0.19f);
        static readonly Color s_drySoil = new Color(0.47f, 0.40f, 0.29f);
        static readonly Color s_roots = new Color(0.46f, 0.45f, 0.31f);
        static readonly Color s_blades = new Color(0.30f, 0.37f, 0.16f);
        static readonly Color s_crushed = new Color(0.19f, 0.21f, 0.10f);
        static readonly Color s_dampSand = new Color(0.07f, 0.06f, 0.045f);

        public enum Cell
        {
            Divot,
            TornDivot,
            TurfPiece,
            TurfPieceOver,
            PitchMark,
            SandSplash,
            Footprint,
            BallCrater,
        }

        /// <summary>
        /// Both images of the atlas: an RGBA cover and a height-and-shows relief.
        /// </summary>
        public sealed class Painting
        {
            public Color32[] Colors;
            public Color[] Relief;
        }

        delegate Point Painter(float across, float along);

        struct Point
        {
            public Color Color;
            public float Cover;
            public float Height;
            public float Shows;
            public float Open;
        }

        static Task<Painting> s_painting;

        /// <summary>
        /// The two images, painted once on a worker and reused afterwards.
        /// </summary>
        public static Task<Painting> Painted
            => s_painting ?? (s_painting = Task.Run(Paint));

        public static Rect UvOf(Cell cell)
        {
            int i = (int)cell;
            // Cells fill the grid row by row from the bottom, matching Paint: cell 5 gives x 1/4 =
            // 0.25, y 1/2 = 0.5, size 0.25 by 0.5.
            return new Rect(i % Columns / (float)Columns, i / Columns / (float)Rows, 1f / Columns, 1f / Rows);
        }

        /// <summary>
        /// The two textures the atlas ships as: an sRGB cover and a linear
        /// height-and-shows image.
        /// </summary>
        public static void ToTextures(Painting painting,
            out Texture2D colors, out Texture2D relief)
        {
            // sRGB (linear false) because this image holds colours; cover rides in alpha, and
            // Apply(true, true) builds mips and then frees the CPU copy, so the texture cannot be
            // read back or repainted.
            colors = new Texture2D(Width, Height, TextureFormat.RGBA32, true, false)
            {
                name = "Ground Marks",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };
            colors.SetPixels32(painting.Colors);
            colors.Apply(true, true);

            // Linear (the last argument true) because the relief holds heights and factors, not
            // colours; half floats keep the negative heights that an 8-bit format would clamp
            // away.
            relief = new Texture2D(Width, Height, TextureFormat.RGBAHalf, true, true)
            {
                name = "Ground Marks Relief",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };
            relief.SetPixels(painting.Relief);
            relief.Apply(true, true);
        }

        /// <summary>
        /// Paints every cell in order: the two divots, the lifted turf piece flat
        /// and turned over, the pitch-mark, the sand splash, the footprint and the
        /// ball crater. Each cell fades out toward the edge of its square.
        /// </summary>
        public static Painting Paint()
        {
            var painting = new Painting
            {
                Colors = new Color32[Width * Height],
                Relief = new Color[Width * Height],
            };

            // The order of this array must follow the Cell enum, since the array index is used as
            // the cell number for both placement here and UvOf.
            Painter[] paint =
            {
                (u, w) => Divot(u, w, divotSeed: 3.1f, fray: 0.06f),
                (u, w) => Divot(u, w, divotSeed: 11.7f, fray: 0.12f),
                (u, w) => TurfPiece(u, w, over: false),
                (u, w) => TurfPiece(u, w, over: true),
                PitchMark,
                SandSplash,
                Footprint,
                BallCrater,
            };

            for (int cell = 0; cell < paint.Length; cell++)
            {
                int cx = (cell % Columns) * CellSize;
                int cy = (cell / Columns) * CellSize;

                for (int row = 0; row < CellSize; row++)
                {
                    for (int col = 0; col < CellSize; col++)
                    {
                        // The cell spans -1..1 across and along.
                        float v = (col + 0.5f) / CellSize * 2f - 1f;
                        float w = (row + 0.5f) / CellSize * 2f - 1f;
                        Point p = paint[cell](v, w);

                        // Fade the content out near the edge of the square so that
                        // filtering doesn't carry it into a neighbouring cell.
                        float margin = 0.03f;
                        // Content is 1 inside 0.91 of the half-width and 0 at 0.97 and beyond, so
                        // the outer 3% of each cell (about 2 pixels) is always empty ground.
                        float content = Smooth((1f - Mathf.Max(Mathf.Abs(v), Mathf.Abs(w)) - margin) / 0.06f);

                        // Rows are laid bottom-up as Unity reads SetPixels arrays, so row 0 of
                        // cell 0 is the first entry of the array.
                        int at = (cy + row) * Width + cx + col;
                        painting.Colors[at] = new Color(p.Color.r, p.Color.g, p.Color.b,
                            Mathf.Clamp01(p.Cover * content));
                        // Relief channels: r is height in -1..1 fading to 0, g is how far the mark
                        // shows, b is openness fading to 1, a is always 1.
                        painting.Relief[at] = new Color(
                            Mathf.Clamp(p.Height, -1f, 1f) * content,
                            Mathf.Clamp01(p.Shows) * content,
                            // Openness returns to fully open toward the edge.
                            Mathf.Lerp(1f, Mathf.Clamp01(p.Open), content),
                            1f);
                    }
                }
            }

            return painting;
        }

        /// <summary>
        /// A divot along the line of play, fanned out toward one end: deeper at one
        /// end than the other, with a raised lip at its edge and soil gouged out
        /// along it. <paramref name="fray"/> is how ragged its edge is.
        /// </summary>
        static Point Divot(float u, float w, float divotSeed, float fray)
        {
            // Fanned on the far edge.
            float fan = 1f + 0.18f * -w;
            float edge = SuperEllipse(u / (0.62f * fan), w / 0.80f, 3.2f);

            // Frayed edge, stronger toward the fanned end.
            float ang = Mathf.Atan2(w, u);
            float frayed =
                1f
                + 0.07f * Fbm(Mathf.Cos(ang) * 1.8f + divotSeed, Mathf.Sin(ang) * 1.8f + divotSeed, 2)
                + fray * Noise(ang * 9f + divotSeed, 0.5f + divotSeed)
                + fray * 1.5f * Smooth((w - 0.55f) / 0.30f)
                      * Noise(u * 11f + divotSeed, w * 3f);

            // Both fades run from the same edge: outside reaches 1 within 0.04 of it, inside more
            // gently over 0.16, so the floor deepens after the cover is already full.
            float outside = Smooth((frayed - edge) / 0.04f);
            float inside = Smooth((frayed - edge) / 0.16f);

            float grass = 0.5f + 0.5f * Fbm(u * 9f + divotSeed, w * 9f - divotSeed, 3);
            float fibre = Fbm(u * 5f - divotSeed, w * 5f + divotSeed, 2);

            // A lip rises just outside the cut edge.
            var p = new Point();
            float deeperTowardHead = 1f - 0.45f * Smooth((w - 0.45f) / 0.45f);
            // The lip peaks where edge sits 0.05 beyond the frayed boundary and dies out 0.07
            // either side of that.
            float lipBand = Mathf.Max(0f, 1f - Mathf.Abs(edge - frayed - 0.05f) / 0.07f);
            float lips = lipBand * (1f - outside);

            p.Height = -inside * deeperTowardHead * (0.9f + 0.15f * fibre) + 0.22f * lips;
            p.Shows = Smooth((frayed + 0.22f - edge) / 0.08f);
            p.Open = 1f - 0.30f * inside * deeperTowardHead;

            Color soil = s_soil * (0.85f + 0.3f * grass);
            if (Noise(u * 23f + divotSeed, w * 23f) > 0.42f)
                soil = Color.Lerp(soil, s_roots, 0.45f);

            Color blades = Color.Lerp(s_drySoil * (0.9f + 0.2f * grass), soil, inside);

            // Soil gouged out along the edge.
            float gouge = Noise(ang * 31f + divotSeed, edge * 6f) > 0.2f ? 1f : 0f;
            float gouged = Mathf.Max(0f, 1f - Mathf.Abs(edge - frayed) / 0.07f) * gouge * (1f - outside);

            // Outside the cut the colour is barely seen, since cover there comes only from gouged
            // soil.
            p.Color = outside > 0.01f ? blades : Color.Lerp(s_roots, s_blades, 0.5f + 0.5f * Noise(ang * 13f, divotSeed));
            p.Cover = Mathf.Max(outside, 0.55f * gouged);
            return p;
        }

        /// <summary>
        /// A rounder piece of lifted turf; <paramref name="over"/> paints it turned
        /// over with its soil showing.
        /// </summary>
        static Point TurfPiece(float u, float w, bool over)
        {
            float piece = over ? 27.3f : 19.1f;
            float edge = SuperEllipse(u / 0.64f, w / 0.80f, 2.6f);
            float ang = Mathf.Atan2(w, u);
            float frayed = 1f
                + 0.09f * Fbm(Mathf.Cos(ang) * 2.2f + piece, Mathf.Sin(ang) * 2.2f + piece, 2)
                + 0.05f * Noise(ang * 12f + piece, piece);
            float outside = Smooth((frayed - edge) / 0.03f);
            // The inner edge sits 0.10 inside the outer, leaving the lip band between them.
            float inside = Smooth((frayed - 0.10f - edge) / 0.08f);
            float grass = 0.5f + 0.5f * Fbm(u * 10f + piece, w * 10f, 3);

            var p = new Point();
            p.Height = inside
                * (0.9f + 0.2f * Fbm(u * 4f + piece, w * 4f, 2))
                + (outside - inside) * 0.55f;
            p.Shows = Smooth((frayed + 0.30f - edge) / 0.08f);
            p.Open = 1f - 0.35f * Mathf.Max(0f, 1f - Mathf.Abs(edge - frayed - 0.06f) / 0.18f) * (1f - outside);

            // The band between the outer and inner edge.
            float lips = outside * (1f - inside);

            if (over)
            {
                Color soil = s_soil * (0.85f + 0.35f * grass);
                // Streaks of root through the soil.
                float roots = 1f - Mathf.Abs(Noise(u * 14f + piece, w * 3.5f)) * 6f;
                soil = Color.Lerp(soil, s_roots, Mathf.Clamp01(roots) * 0.6f);

                float gouge = Mathf.Max(0f, 1f - Mathf.Abs(edge - frayed - 0.04f) / 0.06f)
                              * (Noise(ang * 29f, piece) > 0f ? 1f : 0f);
                p.Color = outside > 0.01f ? Color.Lerp(soil, s_drySoil, lips * 0.6f) : s_blades;
                p.Cover = Mathf.Max(outside, 0.5f * gouge * (1f - outside));
            }
            else
            {
                bool crushedPatch = Noise(u * 19f + piece, w * 19f) > 0.5f;
                // Bitwise | here just evaluates both bools; either one picks the soil colour.
                p.Color = lips > 0.3f | crushedPatch ? Color.Lerp(s_drySoil, s_soil, grass) : s_crushed;
                p.Cover = Mathf.Max(lips * 0.85f, inside * (crushedPatch ? 0.7f : 0.18f));
            }

            return p;
        }

        /// <summary>
        /// The oval depression of a pitch-mark with a raised rim, higher toward +w.
        /// </summary>
        static Point PitchMark(float u, float w)
        {
            float width = u / 0.42f;
            float along = (w + 0.10f) / 0.47f;
            float r = Mathf.Sqrt(width * width + along * along)
                    * (1f + 0.06f * Noise(u * 7f, w * 7f));
            float depression = Mathf.Max(0f, 1f - r * r);
            // The rim rises more toward +w.
            float bank = Smooth((w + 0.05f) / 0.40f);
            // A raised ring just outside the depression.
            float prow = Mathf.Exp(-((r - 1.05f) / 0.14f) * ((r - 1.05f) / 0.14f));

            var p = new Point();
            p.Height = -depression + 0.5f * prow * bank + 0.12f * prow;
            p.Shows = Smooth((1.40f - r) / 0.20f);
            p.Open = 1f - 0.35f * depression;

            // The noise gate breaks the raised ring ahead into patches of torn soil instead of a
            // full circle.
            float ahead = prow * bank * (Noise(Mathf.Atan2(along, width) * 8f, 3.3f) > -0.1f ? 1f : 0f);
            float dry = 0.5f + 0.5f * Fbm(u * 12f, w * 12f, 2);
            p.Color = ahead > 0.3f ? s_soil * (0.9f + 0.3f * dry) : s_crushed * (0.8f + 0.4f * dry);
            p.Cover = Mathf.Max(0.35f * Mathf.Sqrt(depression), 0.85f * Smooth((ahead - 0.3f) / 0.3f));
            return p;
        }

        /// <summary>
        /// A long splash of wet sand with a rim, and lumps of thrown sand beyond
        /// its far end.
        /// </summary>
        static Point SandSplash(float u, float w)
        {
            float width = u / 0.52f;
            float along = (w + 0.12f) / 0.66f;
            float r = Mathf.Sqrt(width * width + along * along)
                    * (1f + 0.07f * Fbm(u * 5f, w * 5f, 2));
            // rim is 1 at the centre and 0 from r = 1 outward; power 2.5 flattens the floor more
            // than a plain r squared would.
            float rim = Mathf.Max(0f, 1f - Mathf.Pow(r, 2.5f));
            float thrown = 1f + 0.8f * Smooth(w / 0.6f);   // the lip is higher toward +w
            float lip = 0.4f * thrown * Mathf.Exp(-((r - 1.06f) / 0.14f) * ((r - 1.06f) / 0.14f));

            // Lumps appear only beyond w = 0.55 and fade away past |u| of 0.5 to 0.8, keeping them
            // in front of the splash.
            float bounce = Smooth((w - 0.55f) / 0.25f)
                         * Mathf.Max(0f, Fbm(u * 9f, w * 9f, 3) - 0.1f) * 1.4f
                         * (1f - Smooth((Mathf.Abs(u) - 0.5f) / 0.3f));

            return new Point
            {
                Height = -rim + lip + 0.35f * bounce,
                Shows = Mathf.Max(Smooth((1.35f - r) / 0.20f), Smooth(bounce / 0.10f)),
                Open = 1f - 0.30f * rim,
                Color = s_dampSand,
                Cover = 0.20f * Mathf.Sqrt(rim) + 0.10f * Smooth(bounce / 0.15f),
            };
        }

        /// <summary>
        /// A single footprint: deeper at the heel and under the toes, stamped with
        /// cleat marks, with a slight raised edge around its outline.
        /// </summary>
        static Point Footprint(float u, float w)
        {
            // Width runs about 0.62 at the heel to 0.81 at the toe, pinched by up to 0.10 near w =
            // -0.05 for the arch; curve bends the same area sideways.
            float width = 0.62f + 0.19f * Smooth((w + 0.20f) / 0.50f)
                                - 0.10f * Mathf.Exp(-((w + 0.05f) / 0.22f) * ((w + 0.05f) / 0.22f));
            float curve = 0.06f * Mathf.Exp(-((w + 0.05f) / 0.25f) * ((w + 0.05f) / 0.25f));
            float outline = SuperEllipse((u - curve) / width, w / 0.84f, 4f);

            float depression = Smooth((1f - outline) / 0.11f);
            float heel      = Smooth((-w - 0.45f) / 0.25f);              // deeper toward the heel end
            float toes      = Mathf.Exp(-((w - 0.40f) / 0.25f) * ((w - 0.40f) / 0.25f));

            // Cleat marks stamped across the whole print in an offset grid.
            float row = Mathf.Floor(w * 7f);
            float px = u * 5.5f + (Mathf.Abs(row % 2f) > 0.5f ? 0.5f : 0f);
            float cellU = px - Mathf.Floor(px) - 0.5f;
            float cellW = w * 7f - row - 0.5f;
            // Each stud is a cone of radius 0.32 of its cell, its depth varied by noise between
            // half and full.
            float dots = Mathf.Max(0f, 1f - Mathf.Sqrt(cellU * cellU + cellW * cellW) / 0.32f)
                       * (0.5f + 0.5f * Mathf.Clamp01(0.5f + Noise(u * 9f + 4.1f, w * 9f)));

            float moss = 0.12f * Fbm(u * 14f + 2.2f, w * 14f, 2);

            return new Point
            {
                Height = -depression * (0.75f + 0.25f * heel + 0.15f * toes + moss)
                         - 0.18f * dots * depression
                         + 0.25f * Mathf.Max(0f, 1f - Mathf.Abs(outline - 1.1f) / 0.12f),
                Shows = Smooth((1.25f - outline) / 0.10f),
                Open = 1f - 0.20f * depression,
                Color = s_dampSand,
                Cover = 0.10f * depression,
            };
        }

        /// <summary>
        /// The round crater of a plugged ball, with a raised rim and a ring of
        /// thrown sand around it.
        /// </summary>
        static Point BallCrater(float u, float w)
        {
            // The hole has radius 0.5 of the half-cell; r = 1 is its edge, and thrown sand lies
            // between r of about 1.15 and 1.8.
            float r = Mathf.Sqrt(u * u + w * w) / 0.5f
                    * (1f + 0.05f * Noise(u * 6f, w * 6f));
            float hole = Mathf.Max(0f, 1f - r * r);
            float rim = 0.45f * Mathf.Exp(-((r - 1.05f) / 0.16f) * ((r - 1.05f) / 0.16f));
            float throws = Smooth((r - 1.15f) / 0.10f) * (1f - Smooth((r - 1.7f) / 0.15f))
                         * Mathf.Max(0f, Fbm(u * 10f, w * 10f, 2) - 0.2f) * 2f;

            return new Point
            {
                Height = -hole + rim + 0.3f * throws,
                Shows = Mathf.Max(Smooth((1.3f - r) / 0.15f), Smooth(throws / 0.10f)),
                Open = 1f - 0.30f * hole,
                Color = s_dampSand,
                Cover = 0.16f * Mathf.Sqrt(hole),
            };
        }

        static float SuperEllipse(float x, float y, float power)
        {
            // Power 2 gives an ellipse; higher powers square it off. The result is 1 on the
            // outline, below 1 inside.
            return Mathf.Pow(Mathf.Pow(Mathf.Abs(x), power) + Mathf.Pow(Mathf.Abs(y), power), 1f / power);
        }

        static float Smooth(float t)
        {
            // Clamped first, so any input maps into 0..1: 0.5 gives 0.5, 0.25 gives 0.15625.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // Gradient lattice noise over 256 hashed gradient directions.
        static readonly Vector2[] s_gradients = MakeGradients();

        static Vector2[] MakeGradients()
        {
            var gradients = new Vector2[256];
            for (int i = 0; i < gradients.Length; i++)
            {
                // Golden-ratio steps spread the 256 directions evenly round the circle; all are
                // unit length.
                float angle = i * 0.618033988f % 1f * Mathf.PI * 2f;
                gradients[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            return gradients;
        }

        static int Hash(int x, int y)
        {
            // Integer overflow wraps here as the project does not build with checked arithmetic;
            // the mask keeps 0..255 even for negative hashes.
            int hash = x * 374761393 + y * 668265263;
            hash = (hash ^ (hash >> 13)) * 1274126177;
            return (hash ^ (hash >> 16)) & 255;
        }

        static float Noise(float x, float y)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Quintic fade, so the noise is smooth across lattice cells in slope and curvature.
            float sx = fx * fx * fx * (fx * (fx * 6 - 15) + 10);
            float sy = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
            float n00 = Vector2.Dot(s_gradients[Hash(x0, y0)], new Vector2(fx, fy));
            float n10 = Vector2.Dot(s_gradients[Hash(x0 + 1, y0)], new Vector2(fx - 1, fy));
            float n01 = Vector2.Dot(s_gradients[Hash(x0, y0 + 1)], new Vector2(fx, fy - 1));
            float n11 = Vector2.Dot(s_gradients[Hash(x0 + 1, y0 + 1)], new Vector2(fx - 1, fy - 1));
            // The result is 0 at every lattice point and stays roughly within -0.7..0.7.
            return Mathf.Lerp(Mathf.Lerp(n00, n10, sx), Mathf.Lerp(n01, n11, sx), sy);
        }

        static float Fbm(float x, float y, int octaves)
        {
            float sum = 0f, amp = 1f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += Noise(x, y) * amp;
                norm += amp;
                amp *= 0.5f;
                // Each octave doubles the frequency and shifts off the previous lattice so the
                // layers don't line up.
                x = x * 2f + 17.1f;
                y = y * 2f + 5.3f;
            }
            // Normalising by total amplitude keeps octave count from changing the range; the 1.4
            // restores spread to about -1..1.
            return sum / norm * 1.4f;
        }
    }
}
