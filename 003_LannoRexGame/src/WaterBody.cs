using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// One surveyed pond or stretch of sea: its outline, the levels along it,
    /// and any stakes recorded with it.
    /// </summary>
    public sealed class WaterBody
    {
        /// <summary>Whether this body is the sea.</summary>
        public bool Sea;

        /// <summary>Whether this body is drawn in the yellow style.</summary>
        public bool Yellow;

        /// <summary>
        /// Outline and Levels start empty, never null.
        /// </summary>
        public Vector2[] Outline = new Vector2[0];
        public float[] Levels = new float[0];

        /// <summary>Stake positions recorded with this body.</summary>
        public Vector2[] Stakes = new Vector2[0];
    }
}
