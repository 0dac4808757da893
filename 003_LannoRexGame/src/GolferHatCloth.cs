using UnityEngine;

namespace LannoRex.Game
{
    // One cloth cap's artwork, drawn once and shared by every hat of the class.
    //
    // The texture is a cap cut out and laid flat: the front panel fills the left
    // half of the texture, the front of the bill the upper right quarter, its
    // underside the band below that, then a plain crown strip and the sweatband
    // along the bottom.
    public static class GolferHatCloth
    {
        public const int Size = 1024;
        private const int EmblemSize = 256;

        // Height of the eyelet's centre, as a fraction of the panel.
        public const float EyeletUp = 0.74f;

        private const string Templates = "LannoRex/Golfer/";

        // Texture regions, as fractions of the texture.
        public static readonly Rect Panel = new Rect(0, 0, 0.5f, 1f);
        public static readonly Rect BillTop = new Rect(0.5f, 0.5f, 0.5f, 0.5f);
        public static readonly Rect BillUnder = new Rect(0.5f, 0.25f, 0.5f, 0.25f);
        public static readonly Rect Plain = new Rect(0.5f, 0.125f, 0.5f, 0.125f);
        public static readonly Rect Sweatband = new Rect(0.5f, 0, 0.5f, 0.125f);

        static Texture2D _albedo, _normal, _emblem, _emblemNormal;

        static void Make()
        {
            // Make is the lazy builder behind Albedo, Dress and NewEmblemMaterial; it returns at
            // once only when all four maps exist, so if any one is lost, all four are rebuilt and
            // replaced.
            if (_albedo != null && _normal != null && _emblem != null && _emblemNormal != null) return;

            // A height field for the normal map and a shade for the albedo.
            var height = new float[Size * Size];
            var shade = new float[Size * Size];
            // Every pixel starts at full white so that any gap between the drawn regions still has
            // a shade; the height array stays zero there, which gives a flat normal.
            for (int i = 0; i < shade.Length; i++) shade[i] = 1f;  // plain crown stays white

            // Each region writes only its own pixels, so the order of these calls does not matter
            // as long as the rectangles do not overlap. Region sizes come from Pixels, so at 1024
            // the panel is 512 by 1024 and the sweatband is 512 by 128.
            DrawPanel(height, shade);                              // front panel, left half
            DrawBill(height, shade, BillTop, 1.0f);                // front of the bill, upper right
            DrawBill(height, shade, BillUnder, 0.90f);             // underside of the bill, below it
            DrawPlain(height, shade, Plain);                       // plain crown, above the sweatband
            DrawSweatband(height, shade);                          // sweatband, at the base

            _albedo = ToAlbedo("Golfer Hat Cloth", Size, shade, null);
            _normal = ToNormal("Golfer Hat Cloth Normal", Size, height, 0.55f);

            // The badge is a separate map: a bordered disc stitched in thread,
            // with a stroke, an arrow and a curve below it.
            var emblemHeight = new float[EmblemSize * EmblemSize];
            var emblemShade = new float[EmblemSize * EmblemSize];
            var emblemAlpha = new float[EmblemSize * EmblemSize];
            DrawEmblem(emblemHeight, emblemShade, emblemAlpha);
            _emblem = ToAlbedo("Golfer Hat Emblem", EmblemSize, emblemShade, emblemAlpha);
            _emblemNormal = ToNormal("Golfer Hat Emblem Normal", EmblemSize, emblemHeight, 0.9f);
        }

        static void DrawPanel(float[] height, float[] shade)
        {
            var rect = Pixels(Panel);
            float cx = rect.x + 0.5f * rect.width;
            float cy = rect.y + EyeletUp * rect.height;

            for (int y = rect.y; y < rect.yMax; y++)
            {
                for (int x = rect.x; x < rect.xMax; x++)
                {
                    int i = y * Size + x;
                    float rise = 0.35f * Twill(x, y, 6.5f, 9f) + 0.08f * Noise(x, y);
                    float s = 0.955f + 0.03f * (Twill(x, y, 6.5f, 9f) - 0.5f) + 0.025f * (Noise(x >> 3, y >> 3) - 0.5f);

                    // This is the distance in pixels to the nearer left or right edge of the
                    // panel, measured from pixel centres. For example, x equal to rect.x gives
                    // 0.5.
                    float edge = Mathf.Min(x - rect.x + 0.5f, rect.xMax - 0.5f - x);

                    // The panel's side seams sink and darken.
                    float shadow = Mathf.Exp(-(edge * edge) / (7f * 1f));
                    rise -= 1.3f * shadow;
                    s -= 0.24f * Mathf.Exp(-(edge * edge) / 3.5f);

                    // Two rows of stitching up the sides, and one across the
                    // bottom of the panel.
                    float stitch = Mathf.Max(
                        Stitch(Mathf.Abs(edge - 14f), y, 22f, 5f, 2.2f, 0),
                        Stitch(Mathf.Abs(edge - 30f), y, 22f, 5f, 2.2f, 11f));
                    // The bottom row uses a shorter stitch and gap (16 and 4) and a wider thread
                    // (3.2), and it runs along x rather than y.
                    stitch = Mathf.Max(stitch, Stitch(Mathf.Abs(y - rect.y - 30f), x, 16f, 4f, 3.2f, 0));
                    rise += 0.9f * stitch;
                    s -= 0.07f * stitch;

                    // The eyelet and the ring of stitching around it.
                    float dx = (x - cx) / 27f, dy = (y - cy) / 22f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Inside d < 0.42 the pixel is overwritten rather than blended, so twill and
                    // stitching vanish inside the hole. The shade ramps from 0.10 up to 0.35
                    // across d between 0.3 and 0.42.
                    if (d < 0.42f)
                    {
                        rise = -1.2f;  // grommet recessed
                        s = 0.10f + 0.25f * Mathf.Clamp01((d - 0.3f) / 0.12f);
                    }
                    else if (d < 1f)
                    {
                        // k peaks at 1 at d = 0.71, the centre of the ring, and is 0 at d = 1. At
                        // d = 0.42 it becomes negative, which makes the inner lip of the ring sit
                        // lower.
                        float k = 1f - Mathf.Pow((d - 0.71f) / 0.29f, 2f);
                        float threads = 0.5f + 0.5f * Mathf.Sin(Mathf.Atan2(dy, dx) * 30f);
                        rise = Mathf.Max(rise, 0.2f + 0.8f * k * (0.7f + 0.3f * threads));
                        s = Mathf.Min(s, 0.93f - 0.08f * (1f - k) + 0.03f * threads);
                    }

                    height[i] = rise;
                    shade[i] = s;
                }
            }
        }

        static void DrawBill(float[] height, float[] shade, Rect region, float brightness)
        {
            var rect = Pixels(region);
            for (int y = rect.y; y < rect.yMax; y++)
            {
                float v = (y - rect.y + 0.5f) / rect.height;  // 0 bottom, 1 top
                for (int x = rect.x; x < rect.xMax; x++)
                {
                    int i = y * Size + x;
                    float twill = Twill(x, y, 3.5f, 9f);
                    float rise = 0.3f * twill + 0.08f * Noise(x, y);
                    float s = brightness * (0.955f + 0.03f * (twill - 0.5f) + 0.02f * (Noise(x >> 3, y >> 3) - 0.5f));

                    // Eight rows of stitching across the bill.
                    float stitch = 0f;
                    for (int k = 0; k < 8; k++)
                    {
                        // The rows are spaced 0.085 of the region's height apart, starting at
                        // 0.945. The eighth row (k = 7) lands at 0.35, so the lower part of the
                        // bill is left unstitched. The phase 4·k staggers the dashes from one row
                        // to the next.
                        float offset = (0.945f - 0.085f * k) * rect.height;
                        stitch = Mathf.Max(stitch, Stitch(Mathf.Abs((y - rect.y) - offset), x, 8.5f, 1.6f, 3.6f, 4 * k));
                    }
                    rise += 0.9f * stitch;
                    s -= 0.07f * stitch;

                    // The bill's edge rolls over.
                    if (v > 0.975f) rise -= 0.6f * (v - 0.975f) / 0.025f;

                    height[i] = rise;
                    shade[i] = s;
                }
            }
        }

        static void DrawPlain(float[] height, float[] shade, Rect region)
        {
            var rect = Pixels(region);
            for (int y = rect.y; y < rect.yMax; y++)
            {
                for (int x = rect.x; x < rect.xMax; x++)
                {
                    int i = y * Size + x;
                    float twill = Twill(x, y, 6f, 6f);
                    height[i] = 0.35f * twill + 0.08f * Noise(x, y);
                    shade[i] = 0.955f + 0.03f * (twill - 0.5f) + 0.02f * (Noise(x >> 3, y >> 3) - 0.5f);
                }
            }
        }

        static void DrawSweatband(float[] height, float[] shade)
        {
            var rect = Pixels(Sweatband);
            for (int y = rect.y; y < rect.yMax; y++)
            {
                for (int x = rect.x; x < rect.xMax; x++)
                {
                    int i = y * Size + x;

                    // Vertical ribs.
                    float ribs = 0.5f + 0.5f * Mathf.Sin(x * 2f * Mathf.PI / 5f);
                    height[i] = 0.6f * ribs + 0.15f * Noise(x, y);
                    shade[i] = 0.86f + 0.05f * ribs;
                }
            }
        }

        static void DrawEmblem(float[] height, float[] shade, float[] alpha)
        {
            for (int y = 0; y < EmblemSize; y++)
            {
                for (int x = 0; x < EmblemSize; x++)
                {
                    // Texture coordinates: u right, v up from the bottom.
                    float u = (x + 0.5f) / EmblemSize, v = (y + 0.5f) / EmblemSize;
                    float best = 0, satin = 0;
                    float du = u - 0.5f, dv = v - 0.5f;

                    // The disc's border ring, a downstroke, an arrow, and a
                    // curve running off the bottom.
                    Column(Mathf.Abs(Mathf.Sqrt(du * du + dv * dv) - 0.44f),
                           0.034f, 0.5f + 0.5f * Mathf.Sin(Mathf.Atan2(dv, du) * 250f),
                           ref best, ref satin);
                    if (v > 0.25f && v < 0.8f)
                        Column(Mathf.Abs(u - 0.44f), 0.017f, 0.5f + 0.5f * Mathf.Sin(v * 256f * 2.4f), ref best, ref satin);
                    // A triangle pointing right, off the downstroke.
                    float arrow = Triangle(u, v, new Vector2(0.455f, 0.8f), new Vector2(0.455f, 0.6f), new Vector2(0.73f, 0.705f));
                    if (arrow > 0)
                        Column(0.02f * (1 - Mathf.Clamp01(arrow / 0.02f)), 0.02f,
                               0.5f + 0.5f * Mathf.Sin((u + v) * 256 * 1.9f), ref best, ref satin);

                    // The curve is an arc of radius 1.2 centred below the texture, at (0.5,
                    // -0.95). Its top, near v = 0.25, crosses the badge, and the u test trims it
                    // to the middle 60 %.
                    float curve = Mathf.Abs(Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v + 0.95f) * (v + 0.95f)) - 1.2f);
                    if (u > 0.2f && u < 0.8f) Column(curve, 0.02f, 0.5f + 0.5f * Mathf.Sin(u * 256f * 2.4f), ref best, ref satin);

                    int p = y * EmblemSize + x;
                    // Multiplying by 6 makes the edges of each thread column go opaque quickly.
                    // Alpha reaches 1 once the crown is above about 0.17, which keeps the 0.5
                    // alpha clip close to the thread edge.
                    alpha[p] = Mathf.Clamp01(best * 6f);
                    height[p] = best > 0 ? 0.4f + 0.6f * best * (0.75f + 0.25f * satin) : 0;
                    shade[p] = 0.9f + 0.1f * satin;
                }
            }
        }

        // One raised column of thread; the highest column at a pixel wins.
        static void Column(float distance, float halfWidth, float threads, ref float best, ref float satin)
        {
            // A column only replaces another when its crown is higher, so where strokes cross, the
            // taller one supplies both the height and the satin pattern.
            if (distance >= halfWidth) return;
            float t = distance / halfWidth;
            float crown = 1f - t * t;
            if (crown <= best) return;
            best = crown;
            satin = threads;
        }

        static float Triangle(float u, float v, Vector2 a, Vector2 b, Vector2 c)
        {
            float Edge(Vector2 p, Vector2 q)
            {
                Vector2 e = q - p;
                return ((u - p.x) * e.y - (v - p.y) * e.x) / e.magnitude;
            }

            float e0 = Edge(a, b), e1 = Edge(b, c), e2 = Edge(c, a);
            // Testing both sign patterns makes this work whichever way the vertices wind. The
            // result is the distance to the nearest edge, which is 0 outside the triangle.
            bool inside = (e0 >= 0 && e1 >= 0 && e2 >= 0) || (e0 <= 0 && e1 <= 0 && e2 <= 0);
            return inside ? Mathf.Min(Mathf.Abs(e0), Mathf.Min(Mathf.Abs(e1), Mathf.Abs(e2))) : 0;
        }

        // Woven cotton: two diagonal waves of weave.
        static float Twill(float x, float y, float periodX, float periodY)
        {
            float a = 0.5f + 0.5f * Mathf.Sin((x / periodX + y / periodY) * 2f * Mathf.PI);
            float b = 0.5f + 0.5f * Mathf.Sin((x / periodX - y / periodY) * Mathf.PI);
            return 0.75f * a + 0.25f * b;
        }

        // A row of stitches (distance) from its line, dashed along it.
        static float Stitch(float distance, float along, float length, float gap, float width, float phase)
        {
            if (distance >= width) return 0;
            // The dash runs for length units and then leaves a gap of gap units. The phase shifts
            // the pattern along the line.
            float t = Mathf.Repeat(along + phase, length + gap);
            if (t > length) return 0;
            float across = distance / width;
            // Each stitch tapers over its end 18 % of its length. The square root rounds off that
            // taper.
            float ends = Mathf.Clamp01(Mathf.Min(t, length - t) / (0.18f * length));
            return (1 - across * across) * Mathf.Sqrt(ends);
        }

        // Integer hash noise in [0, 1].
        static float Noise(int x, int y)
        {
            unchecked
            {
                // The arithmetic wraps on purpose inside unchecked, so the hash stays the same for
                // any coordinate, including negative ones. The low 16 bits are divided by 65535,
                // so the result runs from 0 to 1 inclusive.
                int h = x * 374761393 + y * 668265263;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h ^= (int)((uint)h >> 16);
                return ((uint)h & 0xFFFF) / 65535f;
            }
        }

        static float Wrapped(int x, int y, int width, int height)
        {
            // Coordinates are taken modulo the tile size so the streaks repeat seamlessly when the
            // texture is set to Repeat. Averaging with the right-hand neighbour softens each
            // streak sideways. The callers only pass coordinates that are not negative.
            return 0.5f * (Noise(x % width, y % height) + Noise((x + 1) % width, y % height));
        }

        public static Texture2D Albedo
        {
            get { Make(); return _albedo; }
        }

        public static Texture2D Stubble
        {
            get
            {
                if (_stubble != null) return _stubble;

                // A tiling stubble texture: short streaks with a fine grain.
                var shade = new float[EmblemSize * EmblemSize];
                var alpha = new float[EmblemSize * EmblemSize];
                for (int y = 0; y < EmblemSize; y++)
                {
                    for (int x = 0; x < EmblemSize; x++)
                    {
                        // Dividing y by 4 stretches each noise cell four pixels tall, which turns
                        // the noise into short vertical streaks. The 64-row period matches 256 /
                        // 4, so the pattern still tiles.
                        float run = Wrapped(x, y / 4, EmblemSize, 64);
                        float grain = Noise(x & 255, y & 255);
                        int i = y * EmblemSize + x;
                        alpha[i] = Mathf.Clamp01(0.42f + 0.55f * run + 0.18f * (grain - 0.5f));
                        shade[i] = 0.8f + 0.2f * grain;
                    }
                }

                _stubble = ToAlbedo("Golfer Hat Stubble", EmblemSize, shade, alpha);
                // Unlike the other maps, which are clamped, the stubble map repeats so it can tile
                // across a scalp.
                _stubble.wrapMode = TextureWrapMode.Repeat;
                return _stubble;
            }
        }
        static Texture2D _stubble;

        // Stubble takes the hair colour, darkened.
        static Color Cropped(Color hair)
        {
            return new Color(hair.r * 0.7f, hair.g * 0.7f, hair.b * 0.7f, 1f);
        }

        // A stubble material in the given hair colour.
        public static Material NewStubbleMaterial(Color hair)
        {
            // An authored HairCrop material or the Hair Crop shader is preferred;
            // the colour goes on here, after the hair is known.
            var template = Resources.Load<Material>(Templates + "HairCrop");
            var cropShader = Shader.Find("LannoRex/Hair Crop");
            // A template material keeps its authored settings; only the texture, colour and, if
            // present, smoothness are overwritten.
            if (template != null || cropShader != null)
            {
                var cropped = template != null ? new Material(template) : new Material(cropShader);
                cropped.name = "Golfer Stubble";
                cropped.SetTexture("_BaseMap", Stubble);
                cropped.SetColor("_BaseColor", Cropped(hair));
                if (cropped.HasProperty("_Smoothness")) cropped.SetFloat("_Smoothness", 0.08f);
                return cropped;
            }

            // Otherwise a transparent URP Lit surface.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            // If neither the crop shader nor URP Lit can be found, the caller gets null.
            if (shader == null) return null;
            var material = new Material(shader) { name = "Golfer Stubble" };
            material.SetTexture("_BaseMap", Stubble);
            material.SetColor("_BaseColor", Cropped(hair));
            material.SetFloat("_Smoothness", 0.08f);
            material.SetFloat("_Metallic", 0);
            // Setting these properties alone does not switch URP Lit to transparent. The keyword,
            // render-type tag, blend factors, ZWrite off and queue below are all needed for the
            // material to blend.
            material.SetFloat("_Surface", 1);
            material.SetFloat("_Blend", 0);  // alpha
            material.SetFloat("_SrcBlend", 5);  // SrcAlpha
            material.SetFloat("_DstBlend", 10);  // OneMinusSrcAlpha
            material.SetFloat("_SrcBlendAlpha", 1);
            material.SetFloat("_DstBlendAlpha", 10);
            material.SetFloat("_ZWrite", 0);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

            // The stubble casts no shadow.
            material.SetShaderPassEnabled("ShadowCaster", false);
            // The queue is set after the shader pass change because changing the queue through the
            // material is what decides the draw order.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return material;
        }

        // Point a model's materials at the shared cloth.
        public static void Dress(Material material)
        {
            if (material == null) return;
            Make();

            // Both the URP and the built-in texture slots get the shared cloth.
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", _albedo);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", _albedo);
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", _normal);
                // The built-in shader may lack _BumpScale; in that case SetFloat only adds a
                // property the shader ignores.
                material.SetFloat("_BumpScale", 1);
                material.EnableKeyword("_NORMALMAP");
            }

            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
        }

        // The emblem material in the given thread colour.
        public static Material NewEmblemMaterial(Color thread)
        {
            Make();
            var template = Resources.Load<Material>(Templates + "HatEmblem");
            if (template != null)
            {
                var decal = new Material(template) { name = "Golfer Hat Emblem" };
                decal.SetTexture("_BaseMap", _emblem);
                decal.SetTexture("_BumpMap", _emblemNormal);
                decal.SetColor("_BaseColor", thread);
                return decal;
            }

            // Without the template, an alpha-clipped URP Lit material.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) return null;
            var lit = new Material(shader) { name = "Golfer Hat Emblem" };
            lit.SetTexture("_BaseMap", _emblem);
            lit.SetColor("_BaseColor", thread);
            lit.SetTexture("_BumpMap", _emblemNormal);
            lit.SetFloat("_BumpScale", 1);
            lit.EnableKeyword("_NORMALMAP");
            lit.SetFloat("_AlphaClip", 1);
            // Texels with thread alpha under 0.5 are discarded, so the badge keeps a hard edge and
            // needs no transparent sorting.
            lit.SetFloat("_Cutoff", 0.5f);
            lit.EnableKeyword("_ALPHATEST_ON");
            lit.SetFloat("_Smoothness", 0.35f);
            lit.SetFloat("_Metallic", 0);
            return lit;
        }

        // Navy thread on a pale hat, white thread on a dark one.
        public static Color EmblemThread(Color hat)
        {
            // These are the Rec. 709 luma weights, applied to the components exactly as given. For
            // example, pure red gives 0.21, which selects white thread.
            float luma = 0.2126f * hat.r + 0.7152f * hat.g + 0.0722f * hat.b;
            return luma > 0.45f ? new Color(0.12f, 0.2f, 0.33f) : new Color(0.95f, 0.95f, 0.95f);
        }

        // A region of the cloth texture, in pixels.
        static RectInt Pixels(Rect region)
        {
            return new RectInt(
                Mathf.RoundToInt(region.x * Size), Mathf.RoundToInt(region.y * Size),
                Mathf.RoundToInt(region.width * Size), Mathf.RoundToInt(region.height * Size));
        }

        static Texture2D ToAlbedo(string name, int size, float[] shade, float[] alpha)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };

            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                byte s = (byte)Mathf.Clamp(Mathf.RoundToInt(shade[i] * 255f), 0, 255);
                // Values outside 0 to 1 would wrap around when cast to a byte; only shade is
                // clamped here, and the callers clamp alpha themselves.
                byte a = alpha != null ? (byte)Mathf.RoundToInt(alpha[i] * 255f) : (byte)255;
                pixels[i] = new Color32(s, s, s, a);
            }
            t.SetPixels32(pixels);
            // Mipmaps are rebuilt and the texture stays readable. Textures hidden with
            // HideAndDontSave survive scene loads but are not unloaded automatically.
            t.Apply(true, false);
            return t;
        }

        static Texture2D ToNormal(string name, int size, float[] height, float strength)
        {
            // The last argument marks the data as linear, so the normal vectors are not
            // gamma-corrected.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Edge pixels repeat their neighbour, so the slope at the border is halved rather
                // than wrapped.
                int yUp = Mathf.Max(0, y - 1) * size, yDown = Mathf.Min(size - 1, y + 1) * size;
                for (int x = 0; x < size; x++)
                {
                    int xl = Mathf.Max(0, x - 1), xr = Mathf.Min(size - 1, x + 1);
                    float dx = (height[y * size + xr] - height[y * size + xl]) * 0.5f * strength;
                    float dy = (height[yDown + x] - height[yUp + x]) * 0.5f * strength;
                    // The y axis here follows increasing row index.
                    Vector3 n = new Vector3(-dx, -dy, 1f).normalized;

                    pixels[y * size + x] = new Color32(
                        (byte)Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255f),
                        255);
                }
            }
            t.SetPixels32(pixels);
            t.Apply(true, false);
            return t;
        }
    }

    /// <summary>
    /// A cap's fitted mesh and the body it is worn on.
    /// </summary>
    public sealed class GolferHatFit : MonoBehaviour
    {
        public SkinnedMeshRenderer body;
        public Mesh mesh;
    }
}
