namespace LannoRex.Game
{
    /// <summary>
    /// A single free-standing tree from generated feature data.
    /// </summary>
    public readonly struct FeatureTree
    {
        /// <summary>
        /// X and Z give the position on the ground plane; there is no height.
        /// </summary>
        public readonly float X;

        public readonly float Z;

        public readonly int Species;

        public readonly float Scale;

        /// <summary>
        /// The fields are read-only, so a value is fixed once it is built.
        /// </summary>
        public FeatureTree(float x, float z, int species, float scale)
        {
            X = x;
            Z = z;
            Species = species;
            Scale = scale;
        }
    }
}
