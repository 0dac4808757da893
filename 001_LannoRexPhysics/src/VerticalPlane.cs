using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics;

/// <summary>A trajectory meeting a standing plane: the pure geometry a hoop's contact and the
/// ball's passage through one share, so the two cannot disagree about where the plane is.</summary>
public static class VerticalPlane
{
    /// <summary>True when a flight segment goes from behind the plane to on or in front of it,
    /// with the point where it crosses.</summary>
    public static bool Crosses(Vec3 previous, Vec3 next, Vec3 origin, Vec3 forward,
        out Vec3 where)
    {
        double before = Vec3.Dot(previous - origin, forward);
        double after = Vec3.Dot(next - origin, forward);
        // Only crossings from strictly behind to on or ahead count, so a segment resting on the
        // plane is not counted twice.
        if (before >= 0 || after < 0) { where = default; return false; }
        // A segment with no measurable change across the plane uses its start point instead of
        // dividing by near zero.
        double t = after - before > 1e-12 ? before / (before - after) : 0;
        where = Vec3.Lerp(previous, next, t);
        return true;
    }

    /// <summary>True when a trajectory crosses the plane from behind on a step that starts in
    /// flight, with the first such crossing point.</summary>
    public static bool FlightCrossing(IReadOnlyList<TrajectoryPoint> points,
        Vec3 origin, Vec3 forward, out Vec3 where)
    {
        where = default;
        if (points == null) return false;
        for (int i = 1; i < points.Count; i++)
        {
            // Steps that begin rolling or bouncing are skipped, so only airborne passes through
            // the plane count.
            if (points[i - 1].Phase != BallPhase.Flight) continue;
            if (Crosses(points[i - 1].Position, points[i].Position, origin, forward, out where))
                return true;
        }
        return false;
    }
}
