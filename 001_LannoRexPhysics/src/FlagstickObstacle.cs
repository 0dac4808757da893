using System;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>A standing flagstick over a hole: a slim vertical cylinder a flight can strike.
/// A strike turns the ball away and takes most of its speed.</summary>
public sealed class FlagstickObstacle : IObstacleField
{
    /// <summary>The stick's radius and default height, in metres.</summary>
    public const double Radius = 0.0075;
    public const double StandardHeight = 2.13;

    /// <summary>How much of the speed into the stick comes back off it.</summary>
    public const double Restitution = 0.22;

    /// <summary>How much of the tangential speed a stick strike keeps.</summary>
    public const double TangentialKeep = 0.70;

    private readonly Vec3 _base;
    private readonly double _height;

    public FlagstickObstacle(Vec3 cupPosition, double height = StandardHeight)
    { _base = cupPosition; _height = System.Math.Max(0.1, height); }

    public Vec3 Base => _base;

    public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact)
    {
        contact = default;
        if (!Strike(previousPosition, ref state, _base, _height, Radius, Restitution,
                TangentialKeep, out double speed)) return false;
        contact = new ObstacleContact(ObstacleKind.Flagstick, 0, state.Position, speed, false, false);
        return true;
    }

    /// <summary>The first touch of one flight segment with a vertical cylinder of finite height,
    /// measured in the horizontal plane. Returns the segment's parameter, which is 0 when the
    /// segment starts already within reach, along with the outward normal there and the height
    /// there. Returns a negative value when the segment misses, passes over or under the stick,
    /// or moves away from it.</summary>
    public static double Touch(Vec3 previousPosition, in FlightState state,
        Vec3 @base, double height, double radius, out Vec3 normal, out double y)
    {
        normal = Vec3.Zero;
        y = 0;
        // The stick's radius is grown by the ball's radius (0.021335 m), so the test runs on the
        // ball's centre line.
        double R = radius + GolfBall.Radius;
        double dx0 = previousPosition.X - @base.X, dz0 = previousPosition.Z - @base.Z;
        double dxA = state.Position.X - previousPosition.X, dzA = state.Position.Z - previousPosition.Z;
        // A segment that passes nowhere near the axis (almost all of them, the stick being slim) is
        // dismissed before the quadratic roots are taken.
        if (Math.Abs(dx0) > R + Math.Abs(dxA) + 0.5 || Math.Abs(dz0) > R + Math.Abs(dzA) + 0.5) return -1;
        double a = dxA * dxA + dzA * dzA;
        double c0 = dx0 * dx0 + dz0 * dz0;
        double param;
        // A segment that starts already within reach counts as touching at parameter 0.
        if (c0 <= R * R) param = 0;
        else
        {
            if (a < 1e-14) return -1;
            double b = dx0 * dxA + dz0 * dzA;
            double disc = b * b - a * (c0 - R * R);
            // A b of 0 or more means the segment is not closing on the axis; a negative disc means
            // it misses the circle.
            if (b >= 0 || disc < 0) return -1;
            param = (-b - Math.Sqrt(disc)) / a;
            if (param > 1) return -1;
        }
        double x = dx0 + dxA * param;
        double z = dz0 + dzA * param;
        y = previousPosition.Y + (state.Position.Y - previousPosition.Y) * param;
        // The ball may clip the base by up to its own radius, but it cannot strike above the top
        // of the stick.
        if (y < @base.Y - GolfBall.Radius || y > @base.Y + height) return -1;
        Vec3 horizontalVelocity = state.Velocity.Horizontal;
        // A ball whose horizontal velocity points away from the axis is leaving the stick and does
        // not strike.
        if (x * horizontalVelocity.X + z * horizontalVelocity.Z >= 0) return -1;
        double m = Math.Sqrt(x * x + z * z);
        // At the very axis, the normal falls back to facing against the motion, or to −Z when
        // there is no motion.
        normal = m > 1e-6 ? new Vec3(x / m, 0, z / m)
            : horizontalVelocity.Magnitude > 1e-9 ? horizontalVelocity.Normalized * -1
            : new Vec3(0, 0, -1);
        return param;
    }

    /// <summary>Bounces the ball off the stick when the segment touches it and sets it against
    /// the stick's surface. Returns true when it struck, with the speed before the strike.</summary>
    public static bool Strike(Vec3 previousPosition, ref FlightState state,
        Vec3 @base, double height, double radius, double restitution, double tangentialKeep,
        out double speed)
    {
        speed = state.Velocity.Magnitude;
        if (Touch(previousPosition, in state, @base, height, radius, out Vec3 normal, out double y) < 0)
            return false;
        // Touch has already confirmed the ball is moving inward, so the bounce applies.
        SolidBounce.Apply(ref state, normal, restitution, tangentialKeep);
        double R = radius + GolfBall.Radius;
        // The ball is put exactly on the grown cylinder at the contact height, which keeps it out
        // of the stick.
        state.Position = new Vec3(@base.X + normal.X * R, y, @base.Z + normal.Z * R);
        return true;
    }
}
