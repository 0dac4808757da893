namespace LannoRex.Cloud
{
    /// <summary>The kinds of cosmetic a player can own.</summary>
    public enum CosmeticKind
    {
        /// <summary>
        /// Ball is zero, and so the default.
        /// </summary>
        Ball,
        Tracer,
        Bag,
        Title
    }
}
