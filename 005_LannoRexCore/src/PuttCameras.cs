using System;

namespace LannoRex.Core
{
    /// <summary>
    /// Placement of the putting-view window as fractions of a screen, and the order its modes are
    /// listed in.
    /// </summary>
    public static class PuttCameras
    {
        /// <summary>The putting-view window's title when no other is given.</summary>
        public const string DefaultTitle = "Putting View: Press q to exit / a for adv. settings";

        /// <summary>Where a fresh putting-view camera window lands, before it has ever been moved. Just
        /// inside the screen's top-left, so it never hangs off the edge.</summary>
        public const double DefaultLeft = 0.015;
        public const double DefaultTop = 0.12;

        /// <summary>
        /// Where a window goes, as a fraction of the screen, clamped so it is wholly on
        /// it. Clamping is what makes the fractions safe to carry between monitors: one
        /// saved on a larger screen is put back wholly visible on a smaller one, instead
        /// of wherever the proportion lands it.
        /// </summary>
        public static void Place(DesktopBox screen, int width, int height,
            double left, double top, out int x, out int y)
        {
            // Fractions outside 0..1 or NaN are clamped first; e.g. 0.5 on a 1920-wide screen at
            // Left 0 gives x 960.
            x = screen.Left + (int)Math.Round(Clamp01(left) * screen.Width);
            y = screen.Top + (int)Math.Round(Clamp01(top) * screen.Height);
            // Pulled back so the whole width fits; a window wider than the screen is pinned to the
            // left edge.
            x = Math.Max(screen.Left, Math.Min(x, screen.Right - Math.Max(0, width)));
            y = Math.Max(screen.Top, Math.Min(y, screen.Bottom - Math.Max(0, height)));
        }

        /// <summary>
        /// Where the window sits, as fractions of the screen.
        /// The inverse of <see cref="Place"/>.
        /// </summary>
        public static void Fractions(DesktopBox screen, int x, int y, out double left, out double top)
        {
            // A zero-size screen gives the defaults instead of dividing by zero.
            left = screen.Width > 0 ? Clamp01((double)(x - screen.Left) / screen.Width) : DefaultLeft;
            top = screen.Height > 0 ? Clamp01((double)(y - screen.Top) / screen.Height) : DefaultTop;
        }

        private static double Clamp01(double value)
        {
            // NaN maps to 0, the screen's top or left edge.
            return double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
        }

        /// <summary>The modes in the order they are listed.</summary>
        public static readonly PuttCamera[] Shown =
        {
            PuttCamera.OnTop, PuttCamera.Selected, PuttCamera.Off
        };
    }
}
