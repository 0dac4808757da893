using System;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>A standing hoop: a ring of wire of tube radius <see cref="Tube"/> around a clear
/// opening of radius <see cref="InnerRadius"/>, about <see cref="Center"/> and facing along
/// <see cref="Facing"/>. A ball that touches the wire bounces off it.</summary>
public sealed class HoopObstacle : IObstacleField
{
    /// <summary>Restitution and the kept fraction of the tangential speed off the wire.</summary>
    public const double Restitution = 0.40;
    public const double TangentialKeep = 0.75;

    /// <summary>How many points along each flight segment are tested against the wire.</summary>
    private const int Samples = 4;

    private Vec3 _center;
    private readonly Vec3 _facing;
    private readonly double _innerRadius;
    private readonly double _tube;

    public HoopObstacle(Vec3 center, Vec3 facing, double innerRadius, double tube)
    {
        _center = center;
        Vec3 horizontal = facing.Horizontal;
        _facing = horizontal.Magnitude > 1e-9 ? horizontal.Normalized : Vec3.Forward;
        // The inner radius is held to at least 0.1 m and the tube to at least 5 mm.
        _innerRadius = Math.Max(0.1, innerRadius);
        _tube = Math.Max(0.005, tube);
    }

    public Vec3 Center { get => _center; set => _center = value; }

    public Vec3 Facing => _facing;

    public double InnerRadius => _innerRadius;

    public double Tube => _tube;

    /// <summary>The radius of the circle the wire's core runs along.</summary>
    public double CoreRadius => _innerRadius + _tube;

    public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact)
    {
        contact = default;
        // lift raises the stored position by the ball's radius to get the ball's centre, and it is
        // taken off again when the ball is placed back.
        Vec3 lift = new Vec3(0, GolfBall.Radius, 0);
        Vec3 core = default, normal = default;
        bool touching = false;
        // Only four points per segment are tested, so a very fast ball can pass through the thin
        // wire between them.
        for (int i = 1; i <= Samples && !touching; i++)
            touching = Nearest(Vec3.Lerp(previousPosition, state.Position, i / (double)Samples) + lift,
                out core, out normal, out _);
        if (!touching) return false;
        // A ball already moving away from the wire along the normal is sent back the way it came.
        if (Vec3.Dot(normal, state.Velocity) >= 0)
        {
            Vec3 back = previousPosition + lift - core;
            if (back.Magnitude > 1e-9) normal = back.Normalized;
        }
        double speed = state.Velocity.Magnitude;
        // This can still fail when the fallback normal gives no inward speed, and then no contact
        // is reported.
        if (!SolidBounce.Apply(ref state, normal, Restitution, TangentialKeep)) return false;
        // The ball is placed just touching the wire's surface along the normal.
        state.Position = core + normal * (_tube + GolfBall.Radius) - lift;
        contact = new ObstacleContact(ObstacleKind.Solid, 0, state.Position, speed, false, false);
        return true;
    }

    /// <summary>The nearest point of the wire's core to a ball centre, the outward normal from it,
    /// and how deep the ball sits in the wire: true when it does.</summary>
    private bool Nearest(Vec3 ballCenter, out Vec3 core, out Vec3 normal, out double depth)
    {
        Vec3 offset = ballCenter - _center;
        double along = Vec3.Dot(offset, _facing);
        Vec3 inPlane = offset - _facing * along;
        double r = inPlane.Magnitude;
        // A centre on the hoop's axis has no nearest point, so the top of the ring is used.
        core = r > 1e-9 ? _center + inPlane / r * CoreRadius : _center + new Vec3(0, CoreRadius, 0);
        Vec3 away = ballCenter - core;
        double distance = away.Magnitude;
        depth = _tube + GolfBall.Radius - distance;
        normal = distance > 1e-9 ? away / distance : _facing * -1;
        return depth > 0;
    }

    /// <summary>True when a flight segment crosses the hoop's plane from behind, with where it
    /// crosses and whether the ball passes clear inside the ring there.</summary>
    public bool Crosses(Vec3 previous, Vec3 next, out bool insideRing, out Vec3 whereOnPlane)
    {
        insideRing = false;
        if (!VerticalPlane.Crosses(previous, next, _center, _facing, out whereOnPlane)) return false;
        Vec3 offset = whereOnPlane + new Vec3(0, GolfBall.Radius, 0) - _center;
        Vec3 inPlane = offset - _facing * Vec3.Dot(offset, _facing);
        // Clear passage needs the ball's whole radius inside the opening.
        insideRing = inPlane.Magnitude < _innerRadius - GolfBall.Radius;
        return true;
    }

    /// <summary>True when a ball resting at a position touches the wire or lies within 5 cm of it.</summary>
    public bool Touches(Vec3 position)
        => Nearest(position + new Vec3(0, GolfBall.Radius, 0), out _, out _, out double depth) || depth > -0.05;
}
