using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// The ball on the ground: sliding friction until the contact point stops slipping, then
    /// rolling resistance, ploughing on soft surfaces above a speed, and gravity along the slope.
    /// A ball on a slope too steep for the resistance to hold keeps moving.
    /// </summary>
    public static class GroundMotion
    {
        /// <summary>
        /// The speed above which a soft surface adds ploughing deceleration. Below it only the
        /// flat rolling resistance applies.
        /// </summary>
        public const double PloughOnset = 6.0;

        /// <summary>
        /// Added deceleration per unit of rolling resistance and per square of the speed above
        /// <see cref="PloughOnset"/>.
        /// </summary>
        public const double PloughPerResistance = 0.8;

        public static double Ploughing(SurfaceProperties properties, double speed)
        {
            if (properties == null || properties.rigid || speed <= PloughOnset)
                return 0;
            double above = speed - PloughOnset;
            // Example: speed 8, resistance 0.1 gives 0.8*0.1*2*2 = 0.32 of added deceleration.
            return PloughPerResistance * Math.Max(0, properties.rollingResistance) * above * above;
        }

        /// <summary>
        /// Advances one step over terrain. Returns false once the ball has stopped, leaving it at
        /// rest with its height resampled under its position.
        /// </summary>
        public static bool Step(ref GroundState state, IGround ground, SurfaceSet surfaces,
            double gravity, double restSpeed, double dt, out SurfaceType surface)
        {
            GroundSample sample = ground.Sample(state.Position.X, state.Position.Z);
            surface = sample.Surface;
            SurfaceProperties p = surfaces.Get(sample.Surface);
            Vec3 n = sample.Normal;

            // Drops the velocity component into the surface so motion stays on the tangent plane.
            Vec3 velocity = state.Velocity - n * Vec3.Dot(state.Velocity, n);
            double normalAccel = gravity * n.Y;
            if (normalAccel < 0)
                normalAccel = 0;
            Vec3 downhill = new Vec3(0, -gravity, 0);
            Vec3 gravityTangential = downhill - n * Vec3.Dot(downhill, n);

            Vec3 contactVelocity = velocity - Vec3.Cross(state.Spin, n) * GolfBall.Radius;
            Vec3 slide = contactVelocity + gravityTangential * dt;
            double slideSpeed = slide.Magnitude;
            double maxBrake = Math.Max(0, p.friction) * normalAccel * dt;

            // A rolling ball needs 2/7 of the slip speed removed from its linear motion; if
            // friction cannot do that within this step the ball is still sliding.
            if ((2.0 / 7.0) * slideSpeed > maxBrake)
            {
                Vec3 slipDir = slide / slideSpeed;
                velocity = velocity - slipDir * maxBrake + gravityTangential * dt;
                // Soft lies also slow a sliding ball.
                double ploughed = velocity.Magnitude;
                if (ploughed > PloughOnset)
                    velocity -= velocity * (Math.Min(ploughed - PloughOnset,
                        Ploughing(p, ploughed) * dt) / ploughed);
                state.Spin += Vec3.Cross(n, slipDir) * (2.5 * maxBrake / GolfBall.Radius);
            }
            else
            {
                // Friction removes 2/7 of the slip, the amount for a solid sphere to start rolling
                // without slip.
                velocity -= contactVelocity * (2.0 / 7.0);
                double vSpeed = velocity.Magnitude;
                double decel = Math.Max(0, p.rollingResistance) * normalAccel + Ploughing(p, vSpeed);
                // A rolling solid sphere feels 5/7 of the slope's gravity.
                Vec3 deceleration = gravityTangential * (5.0 / 7.0);
                // holds means the slope pull beats the resistance, so the ball keeps moving even
                // when slow.
                bool holds = deceleration.Magnitude > decel;

                if (vSpeed <= restSpeed && !holds)
                {
                    Stop(ref state, sample);
                    return false;
                }

                Vec3 effective = deceleration;
                if (vSpeed > 1e-9)
                    effective -= velocity * (decel / vSpeed);
                else if (holds)
                    effective -= deceleration.Normalized * decel;

                Vec3 next = velocity + effective * dt;
                // Resistance would reverse the ball within the step, so it stops there instead.
                if (Vec3.Dot(next, velocity) < 0 && !holds)
                {
                    Stop(ref state, sample);
                    return false;
                }
                velocity = next;
                double spin = Vec3.Dot(state.Spin, n) * Math.Max(0, 1.0 - 2.0 * dt);
                // Spin is reset to pure rolling, keeping only the decaying spin about the normal.
                state.Spin = Vec3.Cross(n, velocity) / GolfBall.Radius + n * spin;
            }

            Vec3 moved = state.Position + velocity * dt;
            // The height is resampled so the ball follows the terrain.
            double height = ground.Sample(moved.X, moved.Z).Height;
            state.Position = new Vec3(moved.X, height, moved.Z);
            state.Velocity = velocity;
            return true;
        }

        static void Stop(ref GroundState state, GroundSample sample)
        {
            state.Position = new Vec3(state.Position.X, sample.Height, state.Position.Z);
            state.Velocity = Vec3.Zero;
            state.Spin = Vec3.Zero;
        }
    }
}
