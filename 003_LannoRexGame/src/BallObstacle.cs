using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Marks a collider the ball bounces off, such as a rim or a course prop, with how much
    /// of the ball's speed it gives back.
    /// </summary>
    public sealed class BallObstacle : MonoBehaviour
    {
        /// <summary>
        /// Kept under 0.9 so the ball always loses some speed on each bounce.
        /// </summary>
        [Tooltip("How much of the speed straight into the surface comes back. Wood about 0.4, stone or metal 0.55, netting 0.1.")]
        [Range(0f, 0.9f)]
        public float restitution = 0.42f;

        [Tooltip("How much of the speed along the surface is kept.")]
        [Range(0f, 1f)]
        public float tangentialKeep = 0.75f;
    }
}
