using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Impact with a surface: how speed is returned and how spin is changed by the friction
    /// at the contact point.
    /// </summary>
    public static class BounceModel
    {
        /// <summary>
        /// Soft-surface restitution curve is defined at this base and scaled by the surface's own
        /// value.
        /// </summary>
        private const double ReferenceRestitution = 0.51;
        private const double BallRadius = 0.021335;

        /// <summary>
        /// Restitution for an impact at the given normal speed, scaled by the surface's base
        /// restitution and clamped to [0, 0.95].
        /// </summary>
        public static double Restitution(double normalSpeed, double baseRestitution, bool rigid = false)
        {
            double impact = Math.Abs(normalSpeed);
            if (rigid)
            {
                // Rigid surfaces lose 0.6% of restitution per m/s of normal speed up to 40 m/s;
                // e.g. base 0.8 at 10 m/s gives 0.752.
                double rf = baseRestitution * (1 - 0.006 * Math.Min(impact, 40.0));
                return rf < 0.0 ? 0.0 : (rf > 0.95 ? 0.95 : rf);
            }

            // Soft quadratic falls with speed, e.g. 10 m/s gives 0.51 - 0.375 + 0.0903 = 0.2253,
            // and is fixed at 0.12 above 20 m/s.
            double r = impact <= 20.0
                ? ReferenceRestitution - 0.0375 * impact + 0.000903 * impact * impact
                : 0.12;
            r *= baseRestitution / ReferenceRestitution;
            return r < 0.0 ? 0.0 : (r > 0.95 ? 0.95 : r);
        }

        /// <summary>
        /// Angle through which a soft surface turns the velocity, in degrees, at the reference impact.
        /// </summary>
        private const double ComplianceAngleDeg = 15.4;

        private const double ComplianceReferenceSpeed = 18.6;
        private const double ComplianceReferenceAngleDeg = 44.4;

        /// <summary>
        /// Normal speed of the reference impact, about 18.6 × cos 44.4°, near 13.3 m/s.
        /// </summary>
        private static readonly double s_complianceReferenceNormalSpeed
            = ComplianceReferenceSpeed * Math.Cos(UnitConversion.DegToRad(ComplianceReferenceAngleDeg));

        /// <summary>The angle through which a soft surface turns the velocity into the contact normal.</summary>
        /// <remarks>
        /// Zero on a surface without softness and at normal incidence; grows with the normal speed
        /// and with how far off normal the velocity arrived, and never exceeds that angle.
        /// </remarks>
        public static double ComplianceAngle(double impactSpeed, double angleFromNormalRad, double softness)
        {
            if (softness <= 0.0) return 0.0;

            double angleDeg = UnitConversion.RadToDeg(angleFromNormalRad);
            double normalSpeed = impactSpeed * Math.Cos(angleFromNormalRad);
            double degrees = softness * ComplianceAngleDeg
                           * (normalSpeed / s_complianceReferenceNormalSpeed)
                           * (angleDeg / ComplianceReferenceAngleDeg);
            // The turn is capped at the incoming angle, so the departure plane never tilts past
            // the incoming velocity.
            if (degrees > angleDeg) degrees = angleDeg;
            return UnitConversion.DegToRad(Math.Max(0.0, degrees));
        }

        /// <param name="velocity">Ball velocity at impact, metres per second.</param>
        /// <param name="spin">Spin at impact, radians per second.</param>
        /// <param name="groundNormal">Unit surface normal, pointing away from the ground.</param>
        public static void Resolve(Vec3 velocity, Vec3 spin, Vec3 groundNormal,
            SurfaceProperties surface,
            out Vec3 velocityOut, out Vec3 spinOut)
        {
            Vec3 normal = groundNormal;
            double along = Vec3.Dot(velocity, normal);

            // Not moving into the surface: nothing to decide and nothing to change.
            if (along >= 0)
            {
                velocityOut = velocity;
                spinOut = spin;
                return;
            }

            Vec3 tangentialVelocity = velocity - normal * along;
            double incomingSpeed = tangentialVelocity.Magnitude;

            // The angle of incidence sets how far the departing velocity turns into the normal.
            // On a rigid surface that angle is zero by definition and the behaviour is unchanged.
            Vec3 departurePlane = normal;
            if (incomingSpeed > 1e-6)
            {
                // Angle from the normal: 0 at head-on impact, near 90° for a grazing one.
                double angleFromNormal = Math.Atan2(incomingSpeed, -along);
                double complianceAngle = ComplianceAngle(velocity.Magnitude, angleFromNormal, surface.softness);
                if (complianceAngle > 0.0)
                {
                    Vec3 tangentOut = tangentialVelocity / incomingSpeed;
                    // Tilts the plane normal away from the direction of travel, turning the bounce
                    // back toward the incoming path.
                    departurePlane = (normal * Math.Cos(complianceAngle)
                                    - tangentOut * Math.Sin(complianceAngle)).Normalized;
                }
            }

            // A turned plane the ball is not moving into falls back to the surface normal.
            double alongOut = Vec3.Dot(velocity, departurePlane);
            if (alongOut >= 0)
            {
                departurePlane = normal;
                alongOut = along;
            }

            Vec3 tangential = velocity - departurePlane * alongOut;
            double normalIn  = -alongOut;
            // Restitution uses the normal speed into the tilted plane, not into the true surface.
            double normalOut = Restitution(normalIn, surface.restitution, surface.rigid);

            // Slip of the contact point: tangential speed less the surface speed of the spin.
            Vec3 contactVelocity = tangential - Vec3.Cross(spin, departurePlane) * BallRadius;
            double slipSpeed = contactVelocity.Magnitude;

            // The friction impulse opposes the slip, and at most brings the ball to rolling.
            Vec3 tangentialOut = tangential;
            spinOut = spin;
            if (slipSpeed > 1e-9)
            {
                Vec3 slipDirection = contactVelocity / slipSpeed;
                double friction = Math.Max(0.0, surface.friction) * (1 + normalOut) * normalIn;
                // 2/7 of the slip is the impulse that brings a solid sphere to rolling without
                // slip; more friction is never applied.
                double rollingLimit = 0.2857142857142857 * slipSpeed;
                double applied = Math.Min(friction, rollingLimit);
                tangentialOut = tangential - slipDirection * applied;
                // Spin change from the same impulse, using 5/2 for a solid sphere's inertia over
                // the radius.
                spinOut = spin + Vec3.Cross(departurePlane, slipDirection) * (2.5 * applied / BallRadius);
            }

            velocityOut = tangentialOut + departurePlane * (normalOut * normalIn);

            // The ball never leaves moving into the surface.
            double along2 = Vec3.Dot(velocityOut, normal);
            // Removes any remaining into-surface component, which the tilted plane can leave
            // behind.
            if (along2 < 0) velocityOut = velocityOut - normal * along2;
        }
    }
}
