using System;

namespace LannoRex.Core
{
    /// <summary>
    /// Where the recorded-swing panel goes on screen: in the right quarter, centred vertically.
    /// </summary>
    public static class SwingReplayLayout
    {
        /// <summary>The breathing room between the panel and the screen's edge.</summary>
        public const float Margin = 24f;

        /// <summary>Between the pictures when there are two.</summary>
        public const float Gap = 8f;

        /// <summary>The picture's inset on every side.</summary>
        public const float Padding = 6f;

        /// <summary>The title above the picture.</summary>
        public const float TitleHeight = 22f;

        /// <summary>The widest a picture is ever drawn.</summary>
        public const float MostPictureWidth = 256f;

        /// <summary>
        /// Declared here for the panel's layout; Corner does not read it.
        /// </summary>
        public const float ClearOfCenter = 8f;

        /// <summary>
        /// Where the panel goes on a screen this wide and this tall, with one or two cameras, and
        /// how big each 16:9 picture in it is.
        /// </summary>
        public static HudRect Corner(float screenWidth, float screenHeight,
                                     int cameras,
                                     out float pictureWidth, out float pictureHeight)
        {
            // Anything but one or two cameras is clamped: zero or less gives one, three or more
            // gives two.
            cameras = Math.Max(1, Math.Min(2, cameras));

            // The right quarter of the screen, less the margin, a gap and the padding on both sides.
            float region = Math.Max(0f, screenWidth * 0.25f - Margin - Gap - 2f * Padding);
            // Example: a 1920-wide screen gives region 480 − 24 − 8 − 12 = 436; with two cameras
            // (436 − 8) / 2 = 214, under the 256 cap.
            pictureWidth = Math.Min(MostPictureWidth, (region - Gap * (cameras - 1)) / cameras);
            pictureWidth = Math.Max(0f, (float)Math.Floor(pictureWidth));
            // Floored to whole pixels: width 214 gives height 120.
            pictureHeight = (float)Math.Floor(pictureWidth * 9f / 16f);

            float width = pictureWidth * cameras + Gap * (cameras - 1) + 2f * Padding;
            // The 12 is the space below the title and picture, beyond TitleHeight.
            float height = TitleHeight + pictureHeight + 12f;
            // The panel hugs the right edge less the margin; with a very narrow screen it can
            // shrink to the padding alone.
            float left = screenWidth - Margin - width;
            float top = (float)Math.Floor(screenHeight * 0.5f - height * 0.5f);
            return new HudRect(left, top, width, height);
        }
    }
}
