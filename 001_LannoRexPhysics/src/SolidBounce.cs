using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>Reflect a flight state off a contact normal. The normal component is scaled by
/// restitution, the tangential component by the kept share, and the spin drops to 40%. Returns
/// false when the ball is not moving into the surface.</summary>
public static class SolidBounce
{
    public static bool Apply(ref FlightState state, Vec3 normal,
        double restitution, double tangentialKeep)
    {
        double vn = Vec3.Dot(state.Velocity, normal);
        // A zero normal speed, sliding along the surface, counts as not moving into it.
        if (vn >= 0) return false;
        Vec3 tangential = state.Velocity - normal * vn;
        state.Velocity = tangential * tangentialKeep - normal * (vn * restitution);
        // Spin drops to 40% no matter the restitution or the normal passed in.
        state.SpinRate *= 0.4;
        return true;
    }
}
