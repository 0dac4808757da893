/*
 * Answers ground queries for a level plane: every sample has the same height and an up normal, and
 * only the surface varies, picked from circular patches laid over a base surface. AddCircle
 * returns the ground itself, so patches can be chained while building, and Sample then checks the
 * patches from newest to oldest so the latest one that covers a point decides its surface.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>Flat ground at one height, with circular patches of other surfaces laid on
    /// it; the patch added last wins where they overlap.</summary>
    public sealed class FlatGround : IGround
    {
        readonly List<Patch> _patches = new List<Patch>();

        public FlatGround(SurfaceType baseSurface = SurfaceType.Fairway, double height = 0.0)
        {
            BaseSurface = baseSurface;
            Height = height;
        }

        public SurfaceType BaseSurface { get; }
        public double Height { get; }

        public FlatGround AddCircle(double centerX, double centerZ, double radius, SurfaceType surface)
        {
            // A zero or negative radius is refused before any patch is stored.
            if (radius <= 0) throw new ArgumentOutOfRangeException(nameof(radius));
            _patches.Add(new Patch(centerX, centerZ, radius, surface));
            return this;
        }

        public GroundSample Sample(double x, double z)
        {
            SurfaceType surface = BaseSurface;
            // Scanning backwards and stopping at the first hit is what makes the last added patch
            // win; a point exactly on a rim counts as inside, since the test is <=.
            for (int i = _patches.Count - 1; i >= 0; i--)
            {
                var p = _patches[i];
                double dx = x - p.CenterX, dz = z - p.CenterZ;
                if (dx * dx + dz * dz <= p.RadiusSquared) { surface = p.Surface; break; }
            }
            return new GroundSample(Height, Vec3.Up, surface);
        }

        readonly struct Patch
        {
            public readonly double CenterX, CenterZ, RadiusSquared;
            public readonly SurfaceType Surface;

            public Patch(double centerX, double centerZ, double radius, SurfaceType surface)
            {
                CenterX = centerX; CenterZ = centerZ;
                // Squared once here so Sample compares squared distances and never takes a square
                // root.
                RadiusSquared = radius * radius;
                Surface = surface;
            }
        }
    }
}
