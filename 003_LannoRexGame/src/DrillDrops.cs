using System;
using UnityEngine;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// Where a drill throws the player's ball: against a station's <see cref="DrillStation.Drop"/>, a place read off
    /// the course's surface (as <see cref="SurfaceType"/>).
    ///
    /// <para>The approach is measured along the hole, not straight over it, so a dog-leg is played as a dog-leg.</para>
    /// </summary>
    public static class DrillDrops
    {
        /// <summary>The compass the fallbacks walk: sixteen bearings make a complete circle.</summary>
        public const int Bearings = 16;

        /// <summary>How far the fairway is searched for, either way along the hole, once a drop lands out of it.</summary>
        public const double ApproachSearchMeters = 40;

        /// <summary>The same, for a drop that landed on grass: an approach in the rough wants a rough ball, not a tee up on the fairway.</summary>
        public const double ApproachRoughSearchMeters = 10;

        /// <summary>How far greenside steps out when nothing on the asked ring qualifies.</summary>
        public const double GreensideStepOutMeters = 8;

        /// <summary>Bunker shots start no nearer the pin than this.</summary>
        public const double BunkerMinMeters = 5;

        /// <summary>How far off the best bearing a sand cell may be and still be chosen on depth.</summary>
        public const double BunkerBearingSpreadRad = 0.44; // ~25 degrees

        /// <summary>
        /// Where a drop's place is understood at <paramref name="pin"/> for a hole played along
        /// <paramref name="line"/>. False when the hole has nowhere to put it, and the point is left at the pin.
        /// </summary>
        public static bool Locate(DrillStation station, Vector2[] line, Vector2 pin, Func<double, double, SurfaceType> surface, out Vector2 point)
        {
            // Every failure path leaves the point at the pin, as promised.
            point = pin;
            if (station == null) return false;
            switch (station.Drop)
            {
                case DrillDropKind.Fairway:
                    return Approach(line, pin, station.DistanceMeters, surface, out point);
                case DrillDropKind.Greenside:
                    return Greenside(line, pin, station.DistanceMeters, station.LeftSide, surface, out point);
                case DrillDropKind.Bunker:
                    return InBunker(line, pin, station.DistanceMeters, station.BearingDeg, surface, out point);
                case DrillDropKind.Green:
                    return OnGreen(line, pin, station.DistanceMeters, station.LeftSide, surface, out point);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The point on the line of play <paramref name="meters"/> from the pin, when it is fairway; failing that,
        /// the nearest fairway along the line, then the nearest other grass.
        /// </summary>
        public static bool Approach(Vector2[] line, Vector2 pin, double meters, Func<double, double, SurfaceType> surface, out Vector2 point)
        {
            point = pin;
            if (line == null || line.Length < 2 || surface == null || meters <= 0) return false;

            var polyline = new Polyline(line);
            double length = polyline.Length;

            // Walk back from the pin in half-metre steps until the line is the asked distance away, then
            // bisect between the last step short of it and the first step past it.
            double crossing = double.NaN, lo = length;
            // Walks from the pin end back toward the tee, and past it by up to the asked distance
            // plus 5 m on the line extended. This lets a drop behind a short line still be found.
            for (double s = length; s >= -meters - 5; s -= 0.5)
            {
                // The first step far enough away is where the walk stops. Lo stays the last step
                // still short of it, starting at the pin end.
                if (Vector2.Distance(polyline.PointAt(s), pin) >= meters) { crossing = s; break; }
                lo = s;
            }
            if (double.IsNaN(crossing)) return false;

            // Twenty halvings of a half-metre bracket leave the crossing within about half a
            // micrometre.
            for (int i = 0; i < 20; i++)
            {
                double m = 0.5 * (lo + crossing);
                if (Vector2.Distance(polyline.PointAt(m), pin) >= meters) crossing = m; else lo = m;
            }

            double s0 = crossing;
            var landing = Sample(surface, polyline.PointAt(s0));
            if (landing == SurfaceType.Fairway) { point = polyline.PointAt(s0); return true; }

            // A metre at a time either way along the hole: the first fairway wins, else the first other grass.
            double onFairway = double.NaN, onGrass = IsGrass(landing) ? s0 : double.NaN;
            // Worked: a rough landing searches 10 m either way, while sand, water or fringe
            // searches 40 m.
            double searchMeters = IsGrass(landing) ? ApproachRoughSearchMeters : ApproachSearchMeters;
            for (double step = 1; step <= searchMeters; step++)
            {
                // Toward the pin is tried first, so when both sides hit fairway at the same step
                // the nearer-the-pin one wins.
                foreach (double sign in new[] { 1, -1 })
                {
                    double s = s0 + sign * step;
                    if (s > length) continue; // past the pin is not what's asked
                    var kind = Sample(surface, polyline.PointAt(s));
                    if (kind == SurfaceType.Fairway && double.IsNaN(onFairway)) onFairway = s;
                    else if (IsGrass(kind) && double.IsNaN(onGrass)) onGrass = s;
                }
                // Grass found on the way does not stop the search. Only fairway does, and it is
                // preferred even if grass was met first.
                if (!double.IsNaN(onFairway)) break;
            }
            if (!double.IsNaN(onFairway)) { point = polyline.PointAt(onFairway); return true; }
            if (!double.IsNaN(onGrass)) { point = polyline.PointAt(onGrass); return true; }
            return false;
        }

        /// <summary>
        /// A point at the asked distance from the pin, searched around the compass starting from the side asked:
        /// rough wins at once, then fairway, then fringe; failing all three, the ring steps farther out.
        /// </summary>
        public static bool Greenside(Vector2[] line, Vector2 pin, double meters, bool leftSide, Func<double, double, SurfaceType> surface, out Vector2 point)
        {
            point = pin;
            if (surface == null || meters <= 0) return false;
            Vector2 approach = ApproachDirection(line, pin);
            // Left is the approach turned a quarter turn counter-clockwise, right is the quarter
            // turn clockwise.
            Vector2 preferred = leftSide ? new Vector2(-approach.y, approach.x) : new Vector2(approach.y, -approach.x);
            double preferredRad = Math.Atan2(preferred.y, preferred.x);

            // Walk the ring out from the asked distance in two-metre steps.
            for (double r = meters; r <= meters + GreensideStepOutMeters + 1e-6; r += 2)
            {
                Vector2 fairway = pin, fringe = pin; bool hasFairway = false, hasFringe = false;
                foreach (double bearing in BearingsFrom(preferredRad))
                {
                    Vector2 at = pin + new Vector2((float)(Math.Cos(bearing) * r), (float)(Math.Sin(bearing) * r));
                    var kind = Sample(surface, at);
                    // Rough returns mid-ring, while fairway and fringe are only held, so rough
                    // anywhere on this ring beats a fairway found earlier on it.
                    if (kind == SurfaceType.Rough) { point = at; return true; } // rough at this distance always wins
                    if (kind == SurfaceType.Fairway && !hasFairway) { fairway = at; hasFairway = true; }
                    else if (kind == SurfaceType.Fairway && !hasFringe) { fringe = at; hasFringe = true; }
                }
                if (hasFairway) { point = fairway; return true; }
                if (hasFringe) { point = fringe; return true; }
            }
            return false;
        }

        /// <summary>
        /// In sand, between <see cref="BunkerMinMeters"/> and <paramref name="withinMeters"/> of the pin: among the
        /// cells nearest the asked bearing, the deepest in the sand, then the closest to the pin.
        /// </summary>
        public static bool InBunker(Vector2[] line, Vector2 pin, double withinMeters, double bearingDeg, Func<double, double, SurfaceType> surface, out Vector2 point)
        {
            point = pin;
            if (surface == null || withinMeters <= 0) return false;
            Vector2 approach = ApproachDirection(line, pin);
            // This is the approach turned a quarter turn clockwise, and it gives the sideways part
            // of each cell's offset.
            Vector2 withLine = new Vector2(approach.y, -approach.x);

            // The bearing is measured from the approach, the way the player aims a shot.
            double bearing = bearingDeg * Math.PI / 180.0;
            // Collect the sand cells first, then choose among those nearest the asked bearing.
            var cells = new System.Collections.Generic.List<SandCell>();
            // The pin-centred grid steps one metre. Worked: 12 m gives a 25 × 25 grid, with cells
            // nearer than 5 m or farther than 12 m dropped.
            int extent = (int)Math.Ceiling(withinMeters);
            for (int step = -extent; step <= extent; step++) // south to north
            {
                for (int across = -extent; across <= extent; across++) // west to east
                {
                    Vector2 at = new Vector2(pin.x + across, pin.y + step);
                    double distance = Vector2.Distance(at, pin);
                    if (distance > withinMeters || distance < BunkerMinMeters) continue;
                    if (Sample(surface, at) != SurfaceType.Bunker) continue;
                    // Off the asked bearing, in radians, folded into half a circle.
                    Vector2 downRange = at - pin;
                    // The sign is flipped, so bearing 0 points back along the approach, short of
                    // the pin toward the player.
                    double downRangeDot = -Vector2.Dot(downRange, approach);
                    // IEEERemainder folds the difference into -π..π and Abs makes it 0..π, so 350
                    // degrees against 10 degrees counts as 20 degrees off.
                    double offBearing = Math.Abs(Math.IEEERemainder(
                        Math.Atan2(Vector2.Dot(downRange, withLine), downRangeDot) - bearing, 2.0 * Math.PI));
                    cells.Add(new SandCell { At = at, Distance = distance, OffBearing = offBearing });
                }
            }
            if (cells.Count == 0) return false;
            double least = double.MaxValue;
            foreach (var cell in cells) least = Math.Min(least, cell.OffBearing);
            // Starting below any real depth means the first qualifying cell always replaces the
            // pin. The cell holding the least angle always qualifies, so the point is always set.
            int deepest = -1; double deepestDistanceAtDepth = double.MaxValue;
            foreach (var cell in cells)
            {
                if (cell.OffBearing > least + BunkerBearingSpreadRad) continue;
                int depth = SandDepth(cell.At, surface);
                // Ties on both depth and distance keep the earlier cell in scan order.
                if (depth > deepest || (depth == deepest && cell.Distance < deepestDistanceAtDepth))
                {
                    deepest = depth; deepestDistanceAtDepth = cell.Distance; point = cell.At;
                }
            }
            return true;
        }

        /// <summary>
        /// On the green: <paramref name="meters"/> from the pin, with green all the way to it, searched around the
        /// compass starting short of the pin or past it as asked.
        /// </summary>
        public static bool OnGreen(Vector2[] line, Vector2 pin, double meters, bool shortFirst, Func<double, double, SurfaceType> surface, out Vector2 point)
        {
            point = pin;
            if (surface == null || meters <= 0) return false;
            Vector2 approach = ApproachDirection(line, pin);
            // Short first means starting on the side the ball comes from.
            Vector2 preferred = shortFirst ? -approach : approach;
            double preferredRad = Math.Atan2(preferred.y, preferred.x);

            // The first candidate in bearing order whose whole straight to the pin is green.
            foreach (double bearing in BearingsFrom(preferredRad))
            {
                Vector2 at = pin + new Vector2((float)(Math.Cos(bearing) * meters), (float)(Math.Sin(bearing) * meters));
                if (GreenAllTheWay(at, pin, surface)) { point = at; return true; }
            }
            return false;
        }

        /// <summary>
        /// How far <paramref name="point"/> is from <paramref name="line"/> read as a polyline -- the distance to its
        /// closest stretch, not to its closest vertex.
        /// </summary>
        public static double OffLine(Vector2[] line, Vector2 point)
        {
            // An empty line reports 0, not "far".
            if (line == null || line.Length == 0) return 0;
            if (line.Length == 1) return Vector2.Distance(line[0], point);
            double nearest = double.MaxValue;
            for (int i = 1; i < line.Length; i++)
            {
                Vector2 from = line[i - 1], span = line[i] - from;
                float lengthSq = span.sqrMagnitude;
                // A zero-length segment is measured from its start point.
                float along = lengthSq > 1e-9f ? Mathf.Clamp01(Vector2.Dot(point - from, span) / lengthSq) : 0;
                nearest = Math.Min(nearest, Vector2.Distance(from + span * along, point));
            }
            return nearest;
        }

        /// <summary>
        /// The point <paramref name="meters"/> along the hole's line of play from the point on it nearest
        /// <paramref name="from"/>, and the way the line runs there. False when the line has fewer than two points.
        /// </summary>
        public static bool Along(Vector2[] line, Vector2 from, double meters, out Vector2 point, out Vector2 direction)
        {
            point = from;
            direction = Vector2.up;
            if (line == null || line.Length < 2) return false;
            var polyline = new Polyline(line);
            // Meters is added along the line from the projected point, not from the point itself,
            // and may run past either end.
            double s = polyline.Nearest(from) + meters;
            point = polyline.PointAt(s);
            direction = polyline.DirectionAt(s);
            return true;
        }

        /// <summary>
        /// The direction the hole is played in at the pin, unit: the last leg of the route when there is one, the
        /// first-point-to-pin direction when there's only one point, up the world when there's neither.
        /// </summary>
        public static Vector2 ApproachDirection(Vector2[] line, Vector2 pin)
        {
            if (line != null && line.Length >= 2)
            {
                // The last leg runs toward the final point, so for a route that ends at the pin
                // this is the direction of play there.
                var leg = line[line.Length - 1] - line[line.Length - 2];
                if (leg.sqrMagnitude > 1e-6f) return leg.normalized;
            }
            if (line != null && line.Length >= 1)
            {
                var back = pin - line[0];
                if (back.sqrMagnitude > 1e-6f) return back.normalized;
            }
            return Vector2.up;
        }

        // The bearings to try, in order: the preference first, then alternately one step either side of it,
        // widening until the circle is complete. This order decides which of two equally good points wins.
        private static double[] BearingsFrom(double preferred)
        {
            var bearings = new double[Bearings];
            double step = 2.0 * Math.PI / Bearings;
            bearings[0] = preferred;
            int filled = 1;
            // The k < 8 guard means the bearing opposite the preference is added once. Worked: 1 +
            // 7 × 2 + 1 = 16 bearings, 22.5 degrees apart.
            for (int k = 1; k <= 8 && filled < Bearings; k++)
            {
                bearings[filled++] = preferred + k * step;
                if (filled < Bearings && k < 8) bearings[filled++] = preferred - k * step;
            }
            return bearings;
        }

        // The straight from a candidate to the pin, walked at half a metre and rejected at the first
        // sample that is not green.
        private static bool GreenAllTheWay(Vector2 from, Vector2 to, Func<double, double, SurfaceType> surface)
        {
            const float testSpacingMeters = 0.5f;
            float total = Vector2.Distance(from, to);
            // Both ends are sampled, so the pin's own spot must be green too. Worked: 3 m gives 6
            // steps and 7 samples.
            int steps = Math.Max(1, (int)Math.Ceiling(total / testSpacingMeters));
            for (int n = 0; n <= steps; n++)
            {
                Vector2 at = Vector2.Lerp(from, to, (float)n / steps);
                if (Sample(surface, at) != SurfaceType.Green) return false;
            }
            return true;
        }

        /// <summary>
        /// The fewest consecutive half-metre sand samples outward from a bunker cell in eight directions,
        /// capped at six.
        /// </summary>
        private static int SandDepth(Vector2 at, Func<double, double, SurfaceType> surface)
        {
            const int cap = 6;
            int depth = cap;
            for (int direction = 0; direction < 8; direction++)
            {
                double radians = direction * Math.PI / 4.0;
                var outward = new Vector2((float)Math.Cos(radians) * 0.5f, (float)Math.Sin(radians) * 0.5f);
                int count = 0;
                while (count < depth && Sample(surface, at + outward * (count + 1)) == SurfaceType.Bunker) count++;
                depth = Math.Min(depth, count);
            }
            // Worked: 0 to 6, where 6 means sand at least 3 m out in every direction.
            return depth;
        }

        private static bool IsGrass(SurfaceType kind) =>
            kind == SurfaceType.Rough || kind == SurfaceType.Tee;

        private static SurfaceType Sample(Func<double, double, SurfaceType> surface, Vector2 at) =>
            surface((double)at.x, at.y);

        /// <summary>
        /// A course's center line as a polyline, with its length, a nearest-point-on-it search, and the
        /// direction and point at a length along it.
        /// </summary>
        private sealed class Polyline
        {
            private readonly Vector2[] _points;
            private readonly double[] _along;

            public Polyline(Vector2[] points)
            {
                _points = points;
                _along = new double[points.Length];
                for (int i = 1; i < points.Length; i++)
                    _along[i] = _along[i - 1] + Vector2.Distance(points[i - 1], points[i]);
            }

            /// <summary>
            /// Needs at least one point. Callers build it only from lines of two or more.
            /// </summary>
            public double Length => _along[_along.Length - 1];

            /// <summary>
            /// The length along it of the point on it closest to <paramref name="point"/>.
            /// </summary>
            public double Nearest(Vector2 point)
            {
                double nearest = double.MaxValue, along = 0;
                for (int i = 1; i < _points.Length; i++)
                {
                    var start = _points[i - 1];
                    var span = _points[i] - start;
                    float lengthSq = span.sqrMagnitude;
                    float t = lengthSq > 1e-9f ? Mathf.Clamp01(Vector2.Dot(point - start, span) / lengthSq) : 0;
                    double d = Vector2.Distance(start + span * t, point);
                    // The strict comparison keeps the earlier segment when two are equally near.
                    if (d < nearest) { nearest = d; along = _along[i - 1] + t * (_along[i] - _along[i - 1]); }
                }
                return along;
            }

            /// <summary>
            /// The direction the line runs at length <paramref name="s"/> along it (unit) — the leg under it,
            /// the last leg past the end.
            /// </summary>
            public Vector2 DirectionAt(double s)
            {
                for (int i = 1; i < _points.Length; i++)
                {
                    var span = _points[i] - _points[i - 1];
                    // With no else, a zero-length leg under s falls through to the next leg. Past
                    // the end, the last leg is used.
                    if (s <= _along[i] || i == _points.Length - 1)
                        if (span.sqrMagnitude > 1e-9f) return span.normalized;
                }
                return Vector2.up;
            }

            /// <summary>
            /// The point at length <paramref name="s"/> along it, the line extended straight past either end.
            /// </summary>
            public Vector2 PointAt(double s)
            {
                // Negative s runs backward from the first point, away from the second.
                if (s <= 0) return Extend(_points[0], _points[1], s);
                for (int i = 1; i < _points.Length; i++)
                {
                    if (s <= _along[i])
                    {
                        double leg = _along[i] - _along[i - 1];
                        float t = leg > 1e-9 ? (float)((s - _along[i - 1]) / leg) : 0;
                        return Vector2.Lerp(_points[i - 1], _points[i], t);
                    }
                }
                // The end extension points away from the second-last point, so the line carries on
                // straight past the pin.
                return Extend(_points[_points.Length - 1], _points[_points.Length - 2], -(s - Length));
            }

            private static Vector2 Extend(Vector2 end, Vector2 toward, double s)
            {
                var leg = toward - end;
                // Coincident points give no direction, so the end point itself is returned.
                if (leg.sqrMagnitude < 1e-9f) return end;
                return end + leg.normalized * (float)s;
            }
        }

        private struct SandCell
        {
            public Vector2 At;
            public double Distance;
            public double OffBearing;
        }
    }
}
