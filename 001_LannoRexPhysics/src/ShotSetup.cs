using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>Where a shot is struck from and the heading it is aimed along: radians clockwise
    /// from plus Z toward plus X, as <see cref="LaunchVectors"/> reads it.</summary>
    public sealed class ShotSetup
    {
        /// <summary>From the origin, aimed along plus Z.</summary>
        public static readonly ShotSetup Default = new ShotSetup(Vec3.Zero, 0.0);

        public ShotSetup(Vec3 startPosition, double aimHeadingRad)
        {
            StartPosition = startPosition;
            AimHeadingRad = aimHeadingRad;
        }

        public Vec3 StartPosition { get; }
        public double AimHeadingRad { get; }
    }
}
