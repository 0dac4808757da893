using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Architectural detail painted into one shared texture and laid over every wall,
    /// roof, and panel of the house. One painted layer that all faces share keeps
    /// scale and palette consistent across the buildings.
    /// </summary>
    public static class HouseDetails
    {
        /// <summary>
        /// Atlas edge in texels. Region() divides by it, so a region in texels maps to UVs: 384
        /// texels is 0.375.
        /// </summary>
        public const int Size = 1024;

        /// <summary>Atlas regions for the three house doors, as UV rectangles.</summary>
        public static readonly Rect[] Doors =
        {
            Region(0, 0, 128, 256),
            Region(128, 0, 128, 256),
            Region(256, 0, 128, 256),
        };

        /// <summary>The wide garage door with eight columns of sections.</summary>
        public static readonly Rect Garage = Region(384, 0, 512, 256);

        /// <summary>The single garage door with four columns of sections.</summary>
        public static readonly Rect GarageSingle = Region(640, 256, 256, 256);

        /// <summary>The terrace's two-pane glass door.</summary>
        public static readonly Rect Patio = Region(0, 256, 256, 256);

        /// <summary>The public glazed entrance with four panes.</summary>
        public static readonly Rect Entrance = Region(0, 512, 256, 256);

        /// <summary>Poured concrete for the bulk of the building.</summary>
        public static readonly Rect Concrete = Region(256, 256, 256, 256);

        /// <summary>Stretcher-bond brickwork.</summary>
        public static readonly Rect Brick = Region(512, 256, 128, 512);

        /// <summary>Trim: plain white paint for cills and the gutter.</summary>
        public static readonly Rect Trim = Region(960, 0, 64, 64);

        /// <summary>Louvred ventilation grille.</summary>
        public static readonly Rect Vent = Region(896, 0, 64, 64);

        /// <summary>Gravel for the roof, the yard, and the driveway.</summary>
        public static readonly Rect Gravel = Region(256, 512, 256, 256);

        /// <summary>Sheet-metal casing around a recessed panel.</summary>
        public static readonly Rect Casing = Region(640, 512, 128, 128);

        /// <summary>The hall's tall sash window.</summary>
        public static readonly Rect TallWindow = Region(896, 64, 128, 208);

        /// <summary>The merchandise shop's plate-glass storefront.</summary>
        public static readonly Rect ShopWindow = Region(768, 512, 256, 256);

        /// <summary>Retail awnings: one striped, two solid.</summary>
        public static readonly Rect[] Awnings =
        {
            Region(0, 768, 128, 128),
            Region(128, 768, 128, 128),
            Region(256, 768, 128, 128),
        };

        /// <summary>Decking boards for the covered terrace.</summary>
        public static readonly Rect Deck = Region(384, 768, 256, 256);

        /// <summary>The stars and stripes on the hall's pole: thirteen stripes and
        /// a union of fifty stars in nine rows.</summary>
        public static readonly Rect HomeFlag = Region(640, 768, 256, 128);

        /// <summary>The golf-club flag: a gold ring on a navy field.</summary>
        public static readonly Rect ClubFlag = Region(640, 896, 256, 128);

        /// <summary>
        /// Built once by Make() and kept for the life of the process; HideAndDontSave keeps them
        /// out of scenes and unloads.
        /// </summary>
        private static Texture2D s_albedo;
        private static Texture2D s_normal;
        private static Material s_material;
        /// <summary>
        /// The wall material s_material was copied from; a different wall triggers a rebuild.
        /// </summary>
        private static Material s_madeFrom;

        /// <summary>The coloured layer itself, so other surfaces can carry the
        /// same bricks, doors, and gravel as the buildings.</summary>
        public static Texture2D Albedo
        {
            // Make() returns at once after the first build, so this getter is cheap after first
            // use.
            get { Make(); return s_albedo; }
        }

        /// <summary>The detail layer laid over a wall's own material; the result is
        /// cached and rebuilt only when a different wall material is passed.</summary>
        public static Material MaterialFrom(Material wall)
        {
            // A null wall gives a null material, not a default one.
            if (wall == null) return null;
            if (s_material != null && s_madeFrom == wall) return s_material;
            // Only one derived material exists at a time; the old copy is destroyed before a new
            // one replaces it.
            if (s_material != null) Destroy(s_material);

            Make();
            // The normal map and smoothness are set only when the wall's shader has these
            // properties, so shaders without them still take the albedo.
            int map = Shader.PropertyToID("_BumpMap");
            int smooth = Shader.PropertyToID("_Smoothness");
            s_material = new Material(wall) { name = "House Details" };
            s_material.SetTexture(Shader.PropertyToID("_BaseMap"), s_albedo);
            // White base colour, so the atlas shows its own colours rather than being tinted by
            // the wall's colour.
            s_material.SetColor(Shader.PropertyToID("_BaseColor"), Color.white);
            if (s_material.HasProperty(map)) s_material.SetTexture(map, s_normal);
            // Alpha in the atlas carries per-texel smoothness, so a high overall value lets glass
            // reach 0.95 while gravel stays near 0.06.
            if (s_material.HasProperty(smooth)) s_material.SetFloat(smooth, 0.9f);
            s_madeFrom = wall;
            return s_material;
        }

        /// <summary>Shrinks a region in by two and a half texels on each side, so
        /// filtering does not pull in the neighbouring regions.</summary>
        public static Rect Inside(Rect region)
        {
            // 2.5 / 1024 is about 0.00244 UV per side, so a 128-texel door keeps 123 texels
            // across.
            const float halfTexel = 2.5f / Size;
            return new Rect(region.x + halfTexel, region.y + halfTexel,
                region.width - 2 * halfTexel, region.height - 2 * halfTexel);
        }

        private static Rect Region(int x, int y, int width, int height) =>
            new Rect(x / (float)Size, y / (float)Size,
                width / (float)Size, height / (float)Size);

        /// <summary>
        /// Object.Destroy is deferred and only allowed in play mode; in the editor DestroyImmediate
        /// has to be used.
        /// </summary>
        private static void Destroy(Object made)
        {
            if (Application.isPlaying) Object.Destroy(made);
            else Object.DestroyImmediate(made);
        }

        // ---------------------------------------------------------------------
        // Painting. Colour goes to RGB, smoothness to alpha, and relief to a
        // height field that becomes the normal map.
        // ---------------------------------------------------------------------

        private static void Make()
        {
            // Both textures are built together, so one missing means the whole atlas is rebuilt.
            if (s_albedo != null && s_normal != null) return;

            // Unpainted texels: a light grey at low smoothness and flat height.
            Color32[] colors = new Color32[Size * Size];
            // Height 0.5 is flat; ToNormal only sees differences, so unpainted texels give a
            // straight-up normal.
            float[] height = new float[Size * Size];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = new Color32(200, 200, 196, 40);
                height[i] = 0.5f;
            }

            // Regions are painted in this order and none overlap, so the order does not change the
            // result.
            Fill(colors, height, Doors[0], (u, v, x, y) => Door(u, v, x, y,
                new Color(0.40f, 0.24f, 0.14f), glazed: true));
            Fill(colors, height, Doors[1], (u, v, x, y) => Door(u, v, x, y,
                new Color(0.16f, 0.27f, 0.20f), glazed: false));
            Fill(colors, height, Doors[2], (u, v, x, y) => Door(u, v, x, y,
                new Color(0.15f, 0.20f, 0.32f), glazed: true));
            Fill(colors, height, Garage, (u, v, x, y) => GarageDoor(u, v, x, y, 8));
            Fill(colors, height, GarageSingle, (u, v, x, y) => GarageDoor(u, v, x, y, 4));
            Fill(colors, height, Patio, (u, v, x, y) => GlassDoor(u, v, 2, 0.055f));
            Fill(colors, height, Entrance, (u, v, x, y) => GlassDoor(u, v, 4, 0.04f));
            Fill(colors, height, Concrete, PouredConcrete);
            Fill(colors, height, Brick, Bricks);
            Fill(colors, height, Trim, (u, v, x, y) => White(x, y));
            Fill(colors, height, Vent, Louvers);
            Fill(colors, height, Gravel, RoofGravel);
            Fill(colors, height, Casing, SheetMetal);
            Fill(colors, height, TallWindow, SashWindow);
            Fill(colors, height, ShopWindow, Storefront);
            Fill(colors, height, Awnings[0], (u, v, x, y) => Canvas(u, v, x, y,
                new Color(0.13f, 0.30f, 0.20f), new Color(0.86f, 0.82f, 0.70f)));
            Fill(colors, height, Awnings[1], (u, v, x, y) => Canvas(u, v, x, y,
                new Color(0.13f, 0.18f, 0.32f), new Color(0.13f, 0.18f, 0.32f)));
            Fill(colors, height, Awnings[2], (u, v, x, y) => Canvas(u, v, x, y,
                new Color(0.44f, 0.13f, 0.14f), new Color(0.44f, 0.13f, 0.14f)));
            Fill(colors, height, Deck, PorchBoards);
            Fill(colors, height, HomeFlag, StarsAndStripes);
            Fill(colors, height, ClubFlag, ClubColors);

            // Clamp keeps texels at the atlas edge from sampling the opposite side.
            s_albedo = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "House Details",
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };
            s_albedo.SetPixels32(colors);
            // makeNoLongerReadable frees the CPU copy; after this the pixels can no longer be read
            // back.
            s_albedo.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            // Strength 1.4 scales the height slopes before they become normals.
            s_normal = ToNormal(height, 1.4f);
        }

        private struct Paint
        {
            public Color Color;
            public float Height;

            public Paint(float r, float g, float b, float smooth, float height)
            {
                // Smoothness is kept in alpha, which Color32 carries into the atlas.
                Color = new Color(r, g, b, smooth);
                Height = height;
            }

            /// <summary>
            /// Only RGB is scaled; smoothness and height stay as they were.
            /// </summary>
            public Paint Shaded(float by) =>
                new Paint(Color.r * by, Color.g * by, Color.b * by, Color.a, Height);
        }

        /// <summary>
        /// u, v run 0 to 1 across the region at texel centres; x, y are texel offsets from its
        /// corner.
        /// </summary>
        private delegate Paint Painter(float u, float v, int x, int y);

        private static void Fill(Color32[] colors, float[] height, Rect region, Painter painter)
        {
            // Regions are whole texels, so rounding gives back the integers passed to Region().
            int x0 = Mathf.RoundToInt(region.x * Size);
            int y0 = Mathf.RoundToInt(region.y * Size);
            int w = Mathf.RoundToInt(region.width * Size);
            int h = Mathf.RoundToInt(region.height * Size);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Half-texel offset samples centres: in a 128-wide region the first u is 0.5 /
                    // 128.
                    Paint p = painter((x + 0.5f) / w, (y + 0.5f) / h, x, y);
                    // Row-major with y up from the bottom, as SetPixels32 expects.
                    int i = (y0 + y) * Size + x0 + x;
                    colors[i] = p.Color;
                    height[i] = p.Height;
                }
        }

        private static Paint White(int x, int y)
        {
            // Shifting by one makes each noise value cover a 2 by 2 block, giving a coarser grain.
            float v = 0.93f + 0.03f * (Noise(x >> 1, y >> 1) - 0.5f);
            return new Paint(v, v, v * 0.985f, 0.32f, 0.6f);
        }

        /// <summary>The distance to the nearest edge of a rectangle.
        /// Below zero is outside it.</summary>
        private static float Into(float u, float v, float left, float bottom,
            float right, float top) =>
            Mathf.Min(Mathf.Min(u - left, right - u), Mathf.Min(v - bottom, top - v));

        /// <summary>A six-panel door inside a painted jamb, optionally glazed in its
        /// top panels, with a brass knob.</summary>
        private static Paint Door(float u, float v, int x, int y, Color leaf, bool glazed)
        {
            const float jamb = 0.08f;
            const float sill = 0.012f;
            // The jamb is 8% per side and the head above 95.5% height.
            if (u < jamb || u > 1 - jamb || v > 0.955f) return White(x, y);
            if (v < sill) return new Paint(0.45f, 0.44f, 0.42f, 0.3f, 0.5f);

            // uu and vv restate position on the leaf inside the jamb, from 0 to 1.
            float uu = (u - jamb) / (1 - 2 * jamb);
            float vv = (v - sill) / (0.955f - sill);
            float tint = 0.92f + 0.12f * Noise(x / 3, y) + 0.04f * Noise(x, y);
            var paint = new Paint(leaf.r * tint, leaf.g * tint, leaf.b * tint, 0.38f, 0.5f);

            // Darken the leaf towards its edges.
            float edge = Mathf.Min(Mathf.Min(uu, 1 - uu) * 0.99f, (1 - vv) * 2.2f);
            // Inside 3% of an edge the shade ramps from 0.55 up to 1.0.
            if (edge < 0.03f) paint = paint.Shaded(0.55f + 15 * edge);

            // Six panels: two columns of three.
            float[] bands = { 0.06f, 0.40f, 0.44f, 0.70f, 0.74f, 0.95f };
            for (int column = 0; column < 2; column++)
            {
                float left = column == 0 ? 0.10f : 0.55f;
                float right = column == 0 ? 0.45f : 0.90f;
                for (int band = 0; band < 3; band++)
                {
                    // Bands come in pairs of bottom and top, so band 2 spans 0.74 to 0.95.
                    float intoPanel = Into(uu, vv, left, bands[band * 2], right, bands[band * 2 + 1]);
                    if (intoPanel < 0) continue;

                    // Only the top pair of panels is glazed; the lower panels stay raised wood.
                    if (glazed && band == 2)
                    {
                        // Glass in the top panels, brightening upwards.
                        if (intoPanel < 0.015f) return paint.Shaded(0.7f);
                        float lift = Mathf.Clamp01((vv - 0.74f) / 0.21f);
                        return new Paint(Mathf.Lerp(0.08f, 0.30f, lift),
                            Mathf.Lerp(0.10f, 0.38f, lift),
                            Mathf.Lerp(0.12f, 0.48f, lift), 0.95f, 0.2f);
                    }
                    if (intoPanel < 0.02f)
                    {
                        Paint groove = paint.Shaded(0.62f);
                        groove.Height = 0.2f;
                        return groove;
                    }

                    Paint p = paint.Shaded(1.06f);
                    p.Height = 0.75f;
                    return p;
                }
            }

            // The brass knob.
            float dx = (uu - 0.930f) * 1.15f;
            float dy = (vv - 0.46f) * 2.1f;
            // Radius is about 0.045 in stretched uu, vv; height 1.0 stands the knob proud in the
            // normal map.
            if (dx * dx + dy * dy < 0.0045f * 0.45f) return new Paint(0.80f, 0.64f, 0.30f, 0.85f, 1.0f);
            return paint;
        }

        /// <summary>A sectional garage door inside its frame: four horizontal
        /// sections split into columns, the top section glazed.</summary>
        private static Paint GarageDoor(float u, float v, int x, int y, int columns)
        {
            // The wide door has a thinner frame, so frame width stays close across its
            // double-width region.
            float frame = columns > 4 ? 0.022f : 0.04f;
            if (u < frame || u > 1 - frame || v > 0.95f) return White(x, y);
            float uu = (u - frame) / (1 - 2 * frame);
            float vv = v / 0.95f;
            float tint = 0.9f + 0.03f * (Noise(x >> 1, y >> 1) - 0.5f);
            var paint = new Paint(tint, tint, tint * 0.98f, 0.36f, 0.55f);
            if (Mathf.Min(uu, 1 - uu) < 0.006f || 1 - vv < 0.012f) return paint.Shaded(0.6f);

            // Four equal sections; Min keeps vv at exactly 1 in section 3.
            float band = vv * 4;
            int panel = Mathf.Min(3, (int)band);
            float across = band - panel;
            if (across < 0.035f || across > 0.965f)
            {
                // The joint between sections.
                Paint joint = paint.Shaded(0.68f);
                joint.Height = 0.15f;
                return joint;
            }
            // bar is position within a column, from 0 to 1.
            float bar = uu * columns - Mathf.Floor(uu * columns);
            float edge = Mathf.Min(Mathf.Min(bar, 1 - bar) * 0.6f,
                Mathf.Min(across - 0.035f, 0.965f - across));
            // Within 0.07 of a joint or column line the plain flat paint shows as a stile.
            if (edge < 0.07f) return paint;

            if (panel == 3)
            {
                // The glazed top section.
                if (edge < 0.10f) return paint.Shaded(0.75f);
                float lift = Mathf.Clamp01((across - 0.15f) / 0.7f);
                return new Paint(Mathf.Lerp(0.07f, 0.28f, lift),
                    Mathf.Lerp(0.09f, 0.36f, lift),
                    Mathf.Lerp(0.11f, 0.46f, lift), 0.95f, 0.2f);
            }

            // A bevelled recess around each raised panel.
            if (edge < 0.10f)
            {
                Paint bevel = paint.Shaded(0.78f);
                bevel.Height = 0.3f;
                return bevel;
            }
            Paint section = paint.Shaded(1.03f);
            section.Height = 0.7f;
            return section;
        }

        /// <summary>A full-height glass leaf between painted stiles, with
        /// bars dividing the panes.</summary>
        private static Paint GlassDoor(float u, float v, int panes, float frame)
        {
            if (u < frame || u > 1 - frame || v > 1 - frame || v < 0.02f)
                return new Paint(0.93f, 0.93f, 0.92f, 0.32f, 0.9f);

            // across is position within one pane, from 0 to 1.
            float bar = (u - frame) / (1 - 2 * frame) * panes;
            float across = bar - Mathf.Floor(bar);
            // Wider bars for more panes: 0.07 for two panes, 0.14 for four.
            float lite = 0.035f * panes;
            if (across < lite || across > 1 - lite || v < 0.06f || v > 1 - frame - 0.03f)
                return new Paint(0.90f, 0.90f, 0.89f, 0.32f, 0.75f);

            // Glass brightening towards the top.
            float shine = Mathf.Clamp01((v - 0.25f) / 0.6f);
            shine *= shine;
            return new Paint(Mathf.Lerp(0.06f, 0.33f, shine), Mathf.Lerp(0.08f, 0.41f, shine),
                Mathf.Lerp(0.10f, 0.52f, shine), 0.95f, 0.15f);
        }

        /// <summary>Poured concrete: a slow mottle over fine grain, and a
        /// horizontal pour joint.</summary>
        private static Paint PouredConcrete(float u, float v, int x, int y)
        {
            // Shifting by 3 gives 8-texel blocks for the slow mottle; unshifted noise adds the
            // fine grain.
            float mottle = 0.6f + 0.1f * (Noise(x >> 3, y >> 3) - 0.5f)
                + 0.06f * (Noise(x, y) - 0.5f);
            // Darker towards the base, and the pour joint.
            mottle *= Mathf.Lerp(0.78f, 1, Mathf.Clamp01(v / 0.35f));
            // The seam peaks at v = 0.62 and fades out within 0.008 either side.
            float seam = Mathf.Clamp01(1 - Mathf.Abs(v - 0.62f) / 0.008f);
            return new Paint(mottle * (1 - 0.12f * seam),
                mottle * (1 - 0.12f * seam),
                mottle * 0.97f * (1 - 0.12f * seam), 0.12f, 0.5f + 0.2f * Noise(x, y) - 0.3f * seam);
        }

        /// <summary>Stretcher bond, the bricks varying in tone.</summary>
        private static Paint Bricks(float u, float v, int x, int y)
        {
            // Courses are 12 texels high and bricks 36 long; the 128 by 512 region holds about 3.5
            // bricks across and 42 courses.
            const int cellH = 12, cellW = 36;
            int row = y / cellH;
            // The running bond staggers each course half a brick.
            int shifted = x + (row % 2) * (cellW / 2);
            int column = shifted / cellW;

            int ry = y % cellH, cx = shifted % cellW;
            // Two texels of mortar along the bottom and left of each brick cell.
            if (ry < 2 || cx < 2)
                return new Paint(0.70f, 0.68f, 0.63f, 0.08f, 0.2f); // mortar

            // Hashing by brick rather than by texel gives each brick one tone.
            float tone = 0.8f + 0.4f * Noise(column * 7 + 3, row * 13 + 1);
            float grain = 0.94f + 0.12f * Noise(x, y);
            return new Paint(0.55f * tone * grain, 0.30f * tone * grain,
                0.23f * tone * grain, 0.1f, 0.7f + 0.15f * Noise(x, y));
        }

        /// <summary>Dark louvre gaps between light slats, inside a white frame.</summary>
        private static Paint Louvers(float u, float v, int x, int y)
        {
            if (u < 0.12f || u > 0.88f || v < 0.1f || v > 0.9f)
                return White(x, y);

            // Seven horizontal slats, each rising in height towards its top.
            float banded = v * 7 - Mathf.Floor(v * 7);
            if (banded < 0.35f)
                return new Paint(0.25f, 0.25f, 0.25f, 0.20f, 0.2f);

            return new Paint(0.88f, 0.88f, 0.87f, 0.32f, 0.4f + 0.5f * banded);
        }

        /// <summary>Roof gravel: fine stipple over coarser tone variation, with
        /// faint gutter lines.</summary>
        private static Paint RoofGravel(float u, float v, int x, int y)
        {
            float tone = 0.42f + 0.07f * (Noise(x, y) - 0.5f)
                + 0.06f * (Noise(x >> 2, y >> 2) - 0.5f)
                + 0.08f * (Noise(x >> 5, y >> 5) - 0.5f);
            // Six gutter lines across the region, centred at each band's middle.
            float band = u * 6 - Mathf.Floor(u * 6);
            float gutter = Mathf.Clamp01(1 - Mathf.Abs(band - 0.5f) / 0.02f);
            tone *= 1 - 0.14f * gutter;
            return new Paint(tone * 1.02f, tone, tone * 0.95f, 0.06f,
                0.5f + 0.35f * (Noise(x, y) - 0.5f) - 0.2f * gutter);
        }

        /// <summary>Sheet metal: a raised casing around a recessed, ribbed panel.</summary>
        private static Paint SheetMetal(float u, float v, int x, int y)
        {
            float brightness = 0.66f + 0.03f * (Noise(x >> 1, y >> 1) - 0.5f);

            // Inside the recess: closely spaced horizontal ribs.
            if (Into(u, v, 0.18f, 0.2f, 0.82f, 0.80f) > 0)
            {
                float band = v * 14 - Mathf.Floor(v * 14);
                if (band < 0.4f)
                    return new Paint(0.16f, 0.16f, 0.17f, 0.2f, 0.2f); // the gap between ribs
                return new Paint(brightness * 0.9f, brightness * 0.9f,
                    brightness * 0.92f, 0.4f, 0.4f + 0.4f * band);
            }

            // The raised casing, darker at its outer edge.
            if (Into(u, v, 0.03f, 0.03f, 0.97f, 0.97f) < 0)
                return new Paint(brightness * 0.8f, brightness * 0.8f,
                    brightness * 0.82f, 0.4f, 0.3f);
            return new Paint(brightness, brightness, brightness * 1.02f, 0.45f, 0.6f);
        }

        /// <summary>A white glazing bar, slightly raised.</summary>
        private static Paint Bar(int x, int y)
        {
            Paint bar = White(x, y);
            bar.Height = 0.62f;
            return bar;
        }

        /// <summary>A tall sash window: a raised cill, a white frame, a meeting
        /// rail, a central mullion, and glazing bars in the lower sash.</summary>
        private static Paint SashWindow(float u, float v, int x, int y)
        {
            // Texel size of the TallWindow region, so cx and cy are in texels.
            const float cellW = 128, cellH = 208;
            const float barW = 9;
            float cx = u * cellW, cy = v * cellH;

            // The cill.
            if (cy < 8)
            {
                Paint sill = White(x, y).Shaded(0.88f);
                sill.Height = 0.9f;
                return sill;
            }

            if (cx < barW || cx > cellW - barW
                || cy > cellH - 7
                || (cy > 150 && cy < 156)) // meeting rail
                return White(x, y);

            // The vertical bar dividing the two halves.
            if (Mathf.Abs(cx - cellW / 2) < 2.5f) return Bar(x, y);

            // Horizontal glazing bars below the meeting rail.
            bool muntin = false;
            if (cy < 150)
            {
                // 142 texels between cill and meeting rail divided into three panes of 47.33.
                float sash = (cy - 8) % 47.333332f;
                // Skips bars on the cill and meeting-rail edges where the modulo also wraps.
                if (cy - 8 > 2 && 150 - cy > 2
                    && (sash < 1.2f || sash > 46.13333f))
                    muntin = true;
            }
            if (muntin) return Bar(x, y);

            // Glass brightening upwards, with a diagonal reflection band.
            float shine = Mathf.Clamp01((v - 0.12f) / 0.8f);
            shine *= shine;
            float band = Mathf.Clamp01(1 - Mathf.Abs(Mathf.Repeat(u * 0.9f + v * 0.5f, 0.6f) - 0.3f) / 0.06f);
            return new Paint(Mathf.Lerp(0.05f, 0.30f, shine) + 0.07f * band,
                Mathf.Lerp(0.07f, 0.38f, shine) + 0.07f * band,
                Mathf.Lerp(0.09f, 0.49f, shine) + 0.07f * band, 0.95f, 0.15f);
        }

        /// <summary>The merchandise shop's front: a dark frame, a solid base
        /// panel, and plate glass with lit shelves of stock behind it.</summary>
        private static Paint Storefront(float u, float v, int x, int y)
        {
            // Texel coordinates in the 256 by 256 storefront.
            float cx = u * 256, cy = v * 256;
            var frame = new Paint(0.17f, 0.16f, 0.15f, 0.55f, 0.8f);
            // Frame: outer edges, centre mullion, a transom at 196 to 204, and a rail at 30 to 38
            // above the base panel.
            if (cx < 6 || cx > 250 || cy > 250 || Mathf.Abs(cx - 128) < 2.5f
                || (cy > 196 && cy < 204) || (cy > 30 && cy < 38)) return frame;

            if (cy <= 30)
            {
                float v0 = 0.22f + 0.04f * (Noise(x >> 3, y) - 0.5f);
                return new Paint(v0, v0 * 0.97f, v0 * 0.94f, 0.6f, 0.55f);
            }

            float dark = Mathf.Clamp01((v - 0.2f) / 0.75f);
            Color backing = new Color(Mathf.Lerp(0.03f, 0.16f, dark),
                Mathf.Lerp(0.04f, 0.21f, dark), Mathf.Lerp(0.05f, 0.28f, dark));
            float shine = 0.06f * Mathf.Clamp01(1 - Mathf.Abs(
                Mathf.Repeat(u * 0.8f + v * 0.45f, 0.7f) - 0.35f) / 0.05f);

            // Merchandise behind the lower glass: shelves of boxes in three colours.
            Color stock = new Color(0.05f, 0.05f, 0.05f);
            if (cy < 196)
            {
                // Shelf rows 40 texels tall starting above the base rail; row 0 has no board and
                // no stock.
                float up = cy - 38;
                int row = (int)(up / 40);
                float bar = up - row * 40;
                if (bar < 3 && row > 0)
                    stock = new Color(0.32f, 0.27f, 0.21f); // a shelf board
                else
                {
                    // Boxes 9 texels wide; every ninth column is a dark gap.
                    int column = x / 9;
                    float height = 14 + 16 * Noise(column, row * 7 + 3);
                    if (row > 0 && bar < height && Noise(column * 3, row) > 0.22f
                        && x % 9 != 0) // the gap between boxes, not their face
                    {
                        float pick = Noise(column * 5 + 1, row * 11);
                        stock = pick < 0.33f ? new Color(0.55f, 0.20f, 0.16f)
                            : pick < 0.66f ? new Color(0.78f, 0.72f, 0.58f)
                            : new Color(0.20f, 0.33f, 0.45f);
                    }
                }

                float lit = 0.5f + 0.3f * Mathf.Clamp01(1 - Mathf.Abs(u - 0.5f) * 1.6f);
                // Blue and green are damped, so the lit stock reads warm.
                stock = new Color(stock.r * lit, stock.g * lit * 0.92f, stock.b * lit * 0.76f);
            }

            // Stock seen through the glass, plus the glass's own backing and reflection.
            return new Paint(stock.r * 0.7f + backing.r + shine,
                stock.g * 0.7f + backing.g + shine,
                stock.b * 0.7f + backing.b + shine, 0.95f, 0.15f);
        }

        /// <summary>An awning's canvas in eight vertical stripes alternating between
        /// two colours, with a darker edge strip along the valance.</summary>
        private static Paint Canvas(float u, float v, int x, int y,
            Color stripe, Color between)
        {
            // Eight stripes across; when both colours match the awning is solid.
            Color cloth = Mathf.FloorToInt(u * 8) % 2 == 0 ? stripe : between;

            // The (x + y) & 1 term adds a checker for the weave.
            float tint = 0.95f + 0.05f * Noise(x, y) + 0.03f * ((x + y) & 1);
            // Darker strips along the bottom edge and across the valance.
            bool gold = v < 0.035f || Mathf.Abs(v - 0.20f) < 0.008f;
            if (gold) tint *= 0.72f;
            return new Paint(cloth.r * tint, cloth.g * tint, cloth.b * tint,
                0.12f, gold ? 0.35f : 0.5f + 0.05f * Noise(x, y));
        }

        /// <summary>Decking boards, butt-jointed and varied board to board.</summary>
        private static Paint PorchBoards(float u, float v, int x, int y)
        {
            const int boardH = 14;
            int board = y / boardH;
            int across = y % boardH;
            // One joint per board, placed at random along its length.
            int joint = (int)(Noise(board, 41) * 256);

            // The gap between boards, and the joint.
            if (across < 2 || Mathf.Abs(x - joint) < 1)
                return new Paint(0.16f, 0.12f, 0.09f, 0.10f, 0.15f);

            // Two timbers butted at the joint, each with its own tone.
            float tone = 0.86f + 0.24f * Noise(board * 7 + (x < joint ? 1 : 2), 3);
            float grain = 0.93f + 0.07f * Noise(x / 5, y) + 0.04f * Noise(x, y);
            return new Paint(0.50f * tone * grain, 0.38f * tone * grain,
                0.27f * tone * grain, 0.28f, 0.55f + 0.1f * Noise(x / 5, y));
        }

        /// <summary>The stars and stripes, hoist along the left edge: thirteen
        /// stripes starting red at the top, the canton over the top seven, and
        /// fifty stars in nine rows alternating six and five.</summary>
        private static Paint StarsAndStripes(float u, float v, int x, int y)
        {
            Color red = new Color(0.700f, 0.130f, 0.200f);
            Color white = new Color(0.950f, 0.950f, 0.940f);
            Color blue = new Color(0.235f, 0.231f, 0.431f);

            const float cantonWidth = 0.4f;
            // Canton bottom is at 6/13 of the height, below the top seven stripes.
            const float cantonDrop = 0.46153846f; // six of thirteen stripes below the canton
            const int rows = 10;            // nine star rows, spaced in tenths
            const int columns = 12;         // six or five stars a row, spaced in twelfths

            Color cloth;
            if (u < cantonWidth && v > cantonDrop)
            {
                float across = u / cantonWidth;
                float aloft = 1 - (v - cantonDrop) / (1 - cantonDrop);
                // Nearest star row from 0 to 8; even rows hold six stars, odd rows five.
                int band = Mathf.Clamp(Mathf.RoundToInt(aloft * rows - 1), 0, 8);
                bool six = band % 2 == 0;
                int file = Mathf.Clamp(Mathf.RoundToInt(
                    (across * columns - (six ? 1 : 2)) * 0.5f), 0, six ? 5 : 4);

                // Six-star rows sit at odd twelfths and five-star rows at even twelfths,
                // interleaving the rows.
                float cx = (2 * file + (six ? 1 : 2)) / (float)columns;
                float cy = (band + 1) / (float)rows;
                // Back to texels, so the 2.9 radius holds on the 102 by 69 texel canton.
                float dx = (across - cx) * cantonWidth * 256;
                float dy = (cy - aloft) * (1 - cantonDrop) * 128;
                cloth = Star(dx, dy, 2.9f) ? white : blue;
            }
            else
            {
                // 13 stripes; index 0 at the top is red and Min keeps v = 0 on stripe 12.
                cloth = Mathf.Min(rows + 2, (int)((1 - v) * (rows + 3))) % 2 == 0 ? red : white;
            }

            float tint = 0.96f + 0.04f * Noise(x, y);
            return new Paint(cloth.r * tint, cloth.g * tint, cloth.b * tint, 0.18f, 0.5f);
        }

        /// <summary>A five-pointed star inside a circle.</summary>
        private static bool Star(float dx, float dy, float radius)
        {
            const float spin = Mathf.PI / 2.5f;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > radius) return false;
            // spoke runs 0 to 1 between two points, 72 degrees apart.
            float spoke = Mathf.Repeat(Mathf.Atan2(dx, dy), spin) / spin;
            // Between two points 72 degrees apart the edge narrows to 0.382 of
            // the radius halfway round.
            return distance <= Mathf.Lerp(radius, 0.382f * radius, 1 - Mathf.Abs(2 * spoke - 1));
        }

        /// <summary>The golf-club flag: a gold ring on a navy field.</summary>
        private static Paint ClubColors(float u, float v, int x, int y)
        {
            // Centre of the 256 by 128 region; the ring is 7 texels wide at radius 34.
            float dx = x - 128, dy = y - 64;
            Color cloth = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 34) < 3.5f
                ? new Color(0.84f, 0.66f, 0.26f) : new Color(0.12f, 0.17f, 0.32f);
            float tint = 0.96f + 0.04f * Noise(x, y);
            return new Paint(cloth.r * tint, cloth.g * tint, cloth.b * tint, 0.18f, 0.5f);
        }

        /// <summary>A deterministic hash, so the texture does not shimmer when it
        /// is regenerated.</summary>
        private static float Noise(int x, int y)
        {
            // Integer overflow wraps in C#'s default unchecked context, which the hash relies on.
            int n = x * 374761393 + y * 668265263;
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            // The low 16 bits give a value from 0 to 1 inclusive.
            return ((n ^ (int)((uint)n >> 16)) & 0xffff) / 65535f;
        }

        /// <summary>The painted height as a tangent-space normal map.</summary>
        private static Texture2D ToNormal(float[] height, float strength)
        {
            // Linear, so normal values are not sRGB-converted on sampling.
            var normals = new Texture2D(Size, Size, TextureFormat.RGBA32, true, linear: true)
            {
                name = "House Details Normal",
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                // Edge rows and columns repeat their neighbour, a one-sided difference at the
                // border.
                int south = Mathf.Max(0, y - 1) * Size;
                int north = Mathf.Min(Size - 1, y + 1) * Size;
                for (int x = 0; x < Size; x++)
                {
                    int west = Mathf.Max(0, x - 1), east = Mathf.Min(Size - 1, x + 1);
                    float dx = (height[y * Size + east] - height[y * Size + west]) * 0.5f * strength;
                    float dy = (height[north + x] - height[south + x]) * 0.5f * strength;
                    // Surfaces tilt away from higher ground; z stays positive.
                    Vector3 n = new Vector3(-dx, -dy, 1).normalized;
                    pixels[y * Size + x] = new Color32(
                        (byte)Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255),
                        (byte)Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255),
                        (byte)Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255), 255);
                }
            }
            normals.SetPixels32(pixels);
            normals.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return normals;
        }
    }
}
