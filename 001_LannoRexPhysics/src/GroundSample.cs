using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>What the ground is under a point: its height, the direction straight up
    /// from it, and what it is made of there.</summary>
    public readonly struct GroundSample
    {
        /// <summary>
        /// The normal is stored as given; callers supply a unit vector.
        /// </summary>
        public GroundSample(double height, Vec3 normal, SurfaceType surface)
        {
            Height = height;
            Normal = normal;
            Surface = surface;
        }

        public double Height { get; }
        public Vec3 Normal { get; }
        public SurfaceType Surface { get; }
    }
}
