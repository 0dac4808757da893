using LannoRex.Connectors;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Renders a <see cref="QrCode"/> as a Texture2D for the phone-remote QR panel.
    ///
    /// The texture is the code plus a quiet zone of <see cref="QuietZone"/> light modules
    /// on every side. Width equals height.
    /// </summary>
    public static class QrImage
    {
        /// <summary>Modules of light around the code. 4 is the QR spec minimum, not a guess.</summary>
        public const int QuietZone = 4;

        private static readonly Color32 s_dark = new Color32(7, 11, 16, 255);
        private static readonly Color32 s_light = new Color32(255, 255, 255, 255);

        public static Texture2D Make(QrCode code)
        {
            if (code == null) return null;
            // Each side gets the quiet zone, e.g. a 21-module code gives a 29 by 29 texture.
            int n = code.Size + 2 * QuietZone;
            // Point filtering: one module per texel, so scaling keeps module edges crisp.
            // DontSave: the texture is generated at run time and never saved.
            var texture = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                name = "Phone remote QR code",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };

            var pixels = new Color32[n * n];
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    // Columns and rows outside the code come out negative or past Size here; they
                    // must read as light for the quiet zone to appear.
                    bool dark = code.IsDark(col - QuietZone, row - QuietZone);
                    // SetPixels32 index 0 is the bottom-left; row 0 of the code is the
                    // top, so the image comes out the right way up.
                    pixels[(n - 1 - row) * n + col] = dark ? s_dark : s_light;
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps; the CPU copy is dropped after upload, so the pixels cannot be read or
            // set again.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }
    }
}
