using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Pure mathematics of terrain painting, free of Unity types beyond Mathf.
    /// </summary>
    public static class TerrainMath
    {
        /// <summary>Smoothstep edge: 0 below edge0, 1 above edge1, eased in between.</summary>
        public static float EdgeStep(float edge0, float edge1, float x)
        {
            // edge0 must differ from edge1. Example: EdgeStep(0.36, 0.64, 0.5) gives u = 0.5.
            float u = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            // 3u² − 2u³ has zero slope at both ends, so ramps join flat regions without a kink.
            return u * u * (3f - 2f * u);
        }
    }
}
