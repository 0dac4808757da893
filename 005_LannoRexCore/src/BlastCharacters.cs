namespace LannoRex.Core
{
    /// <summary>
    /// BLAST's character tiers: each one's score, name and health.
    /// </summary>
    public static class BlastCharacters
    {
        /// <summary>
        /// Must be kept in step with Points below by hand.
        /// </summary>
        public const string Legend = "Raider 500 · Bruiser 1,000 · Captain 2,000";

        /// <summary>A known tier, or Raider for anything else.</summary>
        public static BlastCharacterTier Known(BlastCharacterTier tier) =>
            tier == BlastCharacterTier.Bruiser || tier == BlastCharacterTier.Captain ? tier : BlastCharacterTier.Raider;

        public static int Points(BlastCharacterTier tier)
        {
            return Known(tier) == BlastCharacterTier.Captain ? 2000
                 : Known(tier) == BlastCharacterTier.Bruiser ? 1000 : 500;
        }

        public static string Name(BlastCharacterTier tier) => Known(tier).ToString();

        /// <summary>
        /// How much a character of the tier takes to go down.
        /// </summary>
        public static float Health(BlastCharacterTier tier) => Known(tier) == BlastCharacterTier.Captain ? 9f : Known(tier) == BlastCharacterTier.Bruiser ? 6f : 3.5f;
    }
}
