namespace LannoRex.Game
{
    using UnityEngine;

    internal static class WoodGrain
    {
        private const int Size = 256;

        /// <summary>Builds a grain pattern over a base <paramref name="timber"/> colour: rings along the grain, a
        /// little directional mottling, and darker seams along the two side edges if asked.</summary>
        public static Texture2D Make(string name, Color timber, bool seams)
        {
            // Mipmaps are requested here and rebuilt by Apply(true), so the repeating grain stays
            // stable when drawn small.
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = name };
            texture.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color32[Size * Size];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    var u = x / (float)Size;
                    var v = y / (float)Size;
                    // The mark runs from about -0.2 to 0.8; the Lerp below clamps it to 0..1, so
                    // shade spans 0.86 up to about 1.02.
                    var mark = Mathf.PerlinNoise(u * 40f, v * 3f) * 0.6f
                               + Mathf.Sin((u * 30f + Mathf.PerlinNoise(u * 6f, v * 2f) * 4f) * Mathf.PI) * 0.2f;
                    // Only columns within 0.012 of either edge are halved: at 256 pixels that is
                    // about three columns on each side.
                    var seam = seams && Mathf.Abs(u - 0.5f) > 0.488f ? 0.5f : 1f;
                    var shade = Mathf.Lerp(0.86f, 1.06f, mark) * seam;
                    var c = timber * shade;
                    // Each channel is clamped because a shade above 1 can push a bright timber
                    // colour past 1.
                    pixels[y * Size + x] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(true);
            return texture;
        }
    }
}
