using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// An open road or track line with its strip width.
    /// </summary>
    public sealed class RoadRun
    {
        public Vector2[] Line = new Vector2[0];
        /// <summary>
        /// Defaults to 7 when no width is given.
        /// </summary>
        public float Width = 7f;
    }
}
