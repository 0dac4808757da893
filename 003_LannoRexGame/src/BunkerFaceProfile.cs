using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The section across one bunker face: its width and the rim profile.
    /// </summary>
    public sealed class BunkerFaceProfile
    {
        public float Width;
        /// <summary>
        /// Starts empty, never null.
        /// </summary>
        public Vector2[] Rim = new Vector2[0];
    }
}
