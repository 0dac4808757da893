using System;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    public static class NativeGround
    {
        /// <summary>
        /// Resources path of the mountain library, loaded with Resources.Load.
        /// </summary>
        public const string MountainLibrary = "LannoRex/MountainEnvironmentRockLibrary";
        /// <summary>
        /// Largest side, in pixels, of a recoloured texture; larger sources are scaled down by the
        /// blit.
        /// </summary>
        public const int MostPixels = 1024;
        /// A grass cured to dry straw — the hard, brown Pacific Northwest ground.
        public static readonly Color DryGrass = new Color(0.50f, 0.43f, 0.22f);

        /// <summary>
        /// Whether the hole bears a hard-pack (dry) grass: only courses of the
        /// Pacific Northwest region, and only when the mountain library carries
        /// a native layer with a texture.
        /// </summary>
        public static bool IsDryGrass(CourseSurvey survey)
        {
            if (survey == null || CourseRegions.Resolve(survey) != CourseRegion.PacificNorthwest)
            {
                return false;
            }

            MountainEnvironmentRockLibrary library = Resources.Load<MountainEnvironmentRockLibrary>(MountainLibrary);
            return library != null && library.rockyNative != null && library.rockyNative.diffuseTexture != null;
        }

        /// <summary>
        /// The native terrain layer tinted to the hole's grass. The new texture and
        /// layer are handed to <paramref name="own"/>.
        /// </summary>
        public static TerrainLayer InTheColorOf(TerrainLayer native, Color grass, Action<UnityEngine.Object> own = null)
        {
            if (native == null || native.diffuseTexture == null)
            {
                return null;
            }

            Texture2D texture = Recolored(native.diffuseTexture, grass);
            if (texture == null)
            {
                return null;
            }

            TerrainLayer layer = UnityEngine.Object.Instantiate(native);
            layer.name = native.name + " (dry grass)";
            layer.diffuseTexture = texture;
            own?.Invoke(texture);
            own?.Invoke(layer);
            return layer;
        }

        /// <summary>
        /// The texture taken over to the given colour. Each pixel's luminance is
        /// read relative to the texture's mean and kept, so the pattern survives
        /// while the colour is replaced.
        /// </summary>
        public static Texture2D Recolored(Texture source, Color color)
        {
            if (source == null)
            {
                return null;
            }

            // Each side is clamped to 4..1024, so a 2048x512 source is read back as 1024x512.
            int width = Mathf.Clamp(source.width, 4, MostPixels);
            int height = Mathf.Clamp(source.height, 4, MostPixels);
            RenderTexture render = RenderTexture.GetTemporary(
                width,
                height,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // The active render texture is saved so the finally block can restore it even if the
            // blit or read fails.
            RenderTexture previous = RenderTexture.active;
            // Mipmaps are built so trilinear filtering has levels to blend.
            Texture2D atlas = new Texture2D(width, height, TextureFormat.RGBA32, true)
                { name = source.name + " (dry grass)" };
            atlas.wrapMode = TextureWrapMode.Repeat;
            atlas.filterMode = FilterMode.Trilinear;
            atlas.anisoLevel = 8;
            try
            {
                Graphics.Blit(source, render);
                RenderTexture.active = render;
                atlas.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(render);
            }

            // First pass takes the mean luminance; the second scales the target colour by each
            // pixel's luminance over that mean.
            Color32[] pixels = atlas.GetPixels32();
            double mean = 0.0;
            foreach (Color32 pixel in pixels)
            {
                mean += Luminance(pixel);
            }
            // The mean is kept at least 1, so an all-black texture divides by 1, and an empty
            // array divides by a length of 1.
            mean = Math.Max(1.0, mean / Math.Max(1, pixels.Length));

            float r = color.r * 255f;
            float g = color.g * 255f;
            float b = color.b * 255f;
            for (int i = 0; i < pixels.Length; i++)
            {
                // A pixel at the mean takes the target colour as it is; one twice as bright gets
                // it doubled, clamped at 255 per channel.
                float light = (float)(Luminance(pixels[i]) / mean);
                pixels[i] = new Color32(
                    ToByte(r * light),
                    ToByte(g * light),
                    ToByte(b * light),
                    pixels[i].a);
            }
            atlas.SetPixels32(pixels);
            // Mipmaps are rebuilt from the new pixels and the texture stays readable.
            atlas.Apply(true, false);
            return atlas;
        }

        private static double Luminance(Color32 pixel)
        {
            // Weights 0.30, 0.59 and 0.11 sum to 1, so white reads 255.
            return 0.30 * pixel.r + 0.59 * pixel.g + 0.11 * pixel.b;
        }

        private static byte ToByte(float value)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(value), 0, 255);
        }
    }
}
