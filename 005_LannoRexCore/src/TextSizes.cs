namespace LannoRex.Core
{
    /// <summary>
    /// The size multiplier behind a text size choice - a pure value, testable without a UI toolkit.
    /// </summary>
    public static class TextSizes
    {
        /// <summary>The multiplier for a size: one, or that much larger.</summary>
        public static float Scale(TextSize size)
        {
            switch (size)
            {
                case TextSize.Large: return 1.3f;
                case TextSize.Larger: return 1.5f;
                // Any size that is not Large or Larger, an unlisted value included, stays at
                // normal size.
                default: return 1f;
            }
        }

        public static string Name(TextSize size) => size.ToString().ToUpperInvariant();
    }
}
