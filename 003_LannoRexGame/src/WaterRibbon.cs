using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// An open water line whose ends do not meet, such as a drain or a stream,
    /// with its levels and width.
    /// </summary>
    public sealed class WaterRibbon
    {
        /// <summary>
        /// Line and Levels start empty; the ends are not joined.
        /// </summary>
        public Vector2[] Line = new Vector2[0];
        public float[] Levels = new float[0];
        /// <summary>
        /// Defaults to 2 when no width is given.
        /// </summary>
        public float Width = 2f;
    }
}
