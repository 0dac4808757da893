using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Builds world space velocity and spin axis from a ball launch and an aim heading. The heading
    /// is radians clockwise from plus Z toward plus X, and the launch azimuth adds to it.
    /// </summary>
    public static class LaunchVectors
    {
        public static void FromLaunch(BallLaunch launch, double aimHeadingRad,
            out Vec3 velocity, out Vec3 spinAxis)
        {
            double yaw = aimHeadingRad + launch.AzimuthRad;
            double sinYaw = Math.Sin(yaw);
            double cosYaw = Math.Cos(yaw);
            double sinLaunch = Math.Sin(launch.LaunchAngleRad);
            double cosLaunch = Math.Cos(launch.LaunchAngleRad);

            var forward = new Vec3(sinYaw * cosLaunch, sinLaunch, cosYaw * cosLaunch);
            // right and up are at right angles to forward, so the spin axis is tilted about the
            // launch direction.
            var right = new Vec3(cosYaw, 0, -sinYaw);
            var up = new Vec3(-sinYaw * sinLaunch, cosLaunch, -cosYaw * sinLaunch);
            double ax = launch.SpinAxisRad;
            // Axis angle 0 gives -right, the backspin axis; a positive angle tilts it toward up.
            var spinAxisWorld = (right * -Math.Cos(ax) + up * Math.Sin(ax)).Normalized;
            var velocityWorld = forward * launch.SpeedMps;

            spinAxis = spinAxisWorld;
            velocity = velocityWorld;
        }

        public static Vec3 HeadingToDirection(double headingRad)
            => new Vec3(Math.Sin(headingRad), 0, Math.Cos(headingRad));

        public static Vec3 HeadingToRight(double headingRad)
            => new Vec3(Math.Cos(headingRad), 0, -Math.Sin(headingRad));
    }
}
