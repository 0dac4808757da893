using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// The part of a hole an opponent can actually see: the same ground the player lies on, the cup
    /// sunk in the green, the bounds, and the hole's obstacles.
    ///
    /// <para>
    /// Bounds are supplied as a function; without one every point is in bounds.
    /// </para>
    /// </summary>
    public sealed class OpponentHole
    {
        /// <summary>
        /// Null means every point is in bounds.
        /// </summary>
        private readonly Func<double, double, bool>? _inBounds;

        /// <summary>
        /// Either supplied or found lazily on first use, then kept.
        /// </summary>
        private Vec3? _greenMiddle;

        public OpponentHole(
            IGround ground,
            Vec3 cup,
            Func<double, double, bool>? inBounds = null,
            Vec3? teeTarget = null,
            Vec3? greenMiddle = null,
            IObstacleField? obstacles = null)
        {
            Ground = ground ?? throw new ArgumentNullException(nameof(ground));
            Cup = cup;
            _inBounds = inBounds;
            TeeTarget = teeTarget;
            _greenMiddle = greenMiddle;
            Obstacles = obstacles;
        }

        public IGround Ground { get; }

        public Vec3 Cup { get; }

        /// <summary>
        /// Where a tee shot is played to, when that is not the cup.
        /// </summary>
        public Vec3? TeeTarget { get; }

        /// <summary>The hole's own trees and markers; <c>null</c> when there are none.</summary>
        public IObstacleField? Obstacles { get; }

        public bool InBounds(double x, double z)
        {
            return _inBounds == null || _inBounds(x, z);
        }

        public SurfaceType SurfaceAt(double x, double z)
        {
            return Ground.Sample(x, z).Surface;
        }

        /// <summary>
        /// The middle of the green around the cup, found by walking the ground outwards from the
        /// flag; the cup itself when it is not on the green. Found once and cached.
        /// </summary>
        public Vec3 GreenMiddle
        {
            get
            {
                _greenMiddle ??= FindGreenMiddle();
                return _greenMiddle.Value;
            }
        }

        private Vec3 FindGreenMiddle()
        {
            // Off the green the cup is all there is.
            if (SurfaceAt(Cup.X, Cup.Z) != SurfaceType.Green)
            {
                return Cup;
            }

            // Walk to the green's edge in sixteen directions and move to the average of the edge
            // points, until the point settles or would leave the green.
            double x = Cup.X;
            double z = Cup.Z;

            // At most six rounds, so a green that never settles still ends.
            for (int round = 0; round < 6; round++)
            {
                double sumX = 0.0;
                double sumZ = 0.0;

                for (int direction = 0; direction < 16; direction++)
                {
                    double angle = 2.0 * Math.PI * direction / 16.0;
                    double deltaX = Math.Sin(angle);
                    double deltaZ = Math.Cos(angle);
                    double inland = 0.0;

                    // Each ray stops at 60 m or at the last quarter-metre step still on green.
                    while (inland < 60.0 && SurfaceAt(x + deltaX * (inland + 0.25), z + deltaZ * (inland + 0.25)) == SurfaceType.Green)
                    {
                        inland += 0.25;
                    }

                    sumX += x + deltaX * inland;
                    sumZ += z + deltaZ * inland;
                }

                double nextX = sumX / 16.0;
                double nextZ = sumZ / 16.0;

                // Stops before the centre would move off the green, as can happen on
                // crescent-shaped greens, keeping the last point on it.
                if (SurfaceAt(nextX, nextZ) != SurfaceType.Green)
                {
                    break;
                }

                // Settled when the move is under 10 cm in Manhattan distance.
                bool settled = Math.Abs(nextX - x) + Math.Abs(nextZ - z) < 0.1;
                x = nextX;
                z = nextZ;

                if (settled)
                {
                    break;
                }
            }

            // The height is sampled from the ground, so the middle sits on the surface.
            return new Vec3(x, Ground.Sample(x, z).Height, z);
        }
    }
}
