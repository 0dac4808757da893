using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// What a shot runs into along its aim line: the bunkers, water and greens the line
    /// passes over, in metres from the start.
    /// </summary>
    public static class AimLine
    {
        /// <summary>The walk's step, metres.</summary>
        public const double DefaultStep = 1.0;

        /// <summary>The bisection's floor, metres.</summary>
        public const double Fine = 0.2;

        /// <summary>Walks the surfaces the line passes over from <paramref name="start"/> along
        /// the heading, out to <paramref name="length"/>. A surface the line starts on is not
        /// reported.</summary>
        public static List<AimLineRun> Along(
            IGround ground, Vec3 start, double headingRad, double length, double step = DefaultStep)
        {
            var ends = new List<AimLineRun>();
            // An infinite length would never finish the walk, so it returns no runs, as do a
            // missing ground and non-positive lengths or steps.
            if (ground == null || length <= 0 || step <= 0 || double.IsInfinity(length))
                return ends;

            var direction = LaunchVectors.HeadingToDirection(headingRad);
            var surface = At(ground, start, direction, 0);
            // Set while the line is still on the surface it started on; that first run is skipped
            // even if it is a hazard.
            bool atStart = IsOfNote(surface);
            double on = 0, off = 0;
            // The first probe is one step out, or the whole length when that is shorter.
            double reached = Math.Min(step, length);
            while (true)
            {
                var here = At(ground, start, direction, reached);
                if (here != surface)
                {
                    // The edge is bisected between the last probe still on the old surface and
                    // this one, so a run shorter than a step between probes is missed entirely.
                    double edge = Edge(ground, start, direction, off, reached, surface);
                    if (IsOfNote(surface) && !atStart)
                        ends.Add(new AimLineRun { Surface = surface, From = on, To = edge });
                    // Cleared at the first change, so only the starting surface is ever skipped.
                    atStart = false;
                    surface = here;
                    on = edge;
                }
                off = reached;
                if (reached >= length) break;
                // The last probe lands exactly on the length, so the loop always ends on it.
                reached = Math.Min(reached + step, length);
            }
            // A surface still under the line at its end is reported as open.
            if (IsOfNote(surface) && !atStart)
                ends.Add(new AimLineRun { Surface = surface, From = on, To = length, Open = true });
            return ends;
        }

        /// <summary>The first run of the given surface, or null where there is none.</summary>
        public static AimLineRun? First(IReadOnlyList<AimLineRun> runs, SurfaceType surface)
        {
            if (runs == null) return null;
            for (int i = 0; i < runs.Count; i++)
                if (runs[i].Surface == surface) return runs[i];
            return null;
        }

        /// <summary>The surfaces reported along the line: bunker, water and green.</summary>
        private static bool IsOfNote(SurfaceType surface)
            => surface == SurfaceType.Bunker || surface == SurfaceType.Water
               || surface == SurfaceType.Green;

        /// <summary>The ground along the line at a distance: the surfaces reported as the
        /// ground says, and anything else read as rough.</summary>
        private static SurfaceType At(IGround ground, Vec3 start, Vec3 direction, double distance)
        {
            // The line is walked in the horizontal plane; the start's height is not used.
            var surface = ground.Sample(start.X + direction.X * distance,
                                        start.Z + direction.Z * distance).Surface;
            // Tee, fairway, cart path and the like all read as rough, so moving between them is
            // never a change along the line.
            return IsOfNote(surface) ? surface : SurfaceType.Rough;
        }

        /// <summary>Where a surface ends along the line, between the last distance still on it
        /// and the first that is not, to within <see cref="Fine"/>.</summary>
        private static double Edge(IGround ground, Vec3 start, Vec3 direction,
                                   double inside, double outside, SurfaceType near)
        {
            while (outside - inside > Fine)
            {
                double middle = 0.5 * (inside + outside);
                if (At(ground, start, direction, middle) == near) inside = middle;
                else outside = middle;
            }
            // The midpoint of a gap at most 0.2 m wide, so the edge is within 0.1 m of the last
            // bracket.
            return 0.5 * (inside + outside);
        }
    }
}
