using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Conversion between the portable vector types here and Unity's.</summary>
    public static class VectorConversions
    {
        /// <summary>
        /// Narrows each double to float, which drops precision beyond about seven significant
        /// digits.
        /// </summary>
        public static Vector3 ToUnity(this Vec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

        /// <summary>
        /// Widens float to double, which is exact. A round trip through ToUnity can still lose
        /// precision.
        /// </summary>
        public static Vec3 ToVec3(this Vector3 v) => new Vec3(v.x, v.y, v.z);

        /// <summary>Heading where 0 = +Z, +X to the right.</summary>
        public static double ToHeadingRad(this Vector3 direction) =>
            System.Math.Atan2(direction.x, direction.z);
    }
}
