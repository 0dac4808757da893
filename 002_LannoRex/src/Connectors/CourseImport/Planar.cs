/*
 * Flat-plane geometry on arrays of x, y pairs in metres; every ring method adds the closing edge
 * from the last point back to the first itself. Small helpers for counting, segment distance and
 * bounds feed the larger routines: Contains and DistanceToRing drive VisualCenter's grid search,
 * SignedArea feeds Centroid, and Simplify hands index ranges to SimplifyRange, which marks kept
 * vertices in a shared array. None of the methods change the arrays they are given.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Planar geometry over flat <c>{x, y, x, y, ...}</c> arrays in metres.
    /// </summary>
    public static class Planar
    {
        public static int Count(double[] points)
        {
            // An odd trailing value is ignored and a null array counts as empty.
            return points == null ? 0 : points.Length / 2;
        }

        public static bool Contains(double[] ring, double x, double y)
        {
            var inside = false;
            var n = Count(ring);
            for (var i = 0; i < n; i++)
            {
                // j is the previous vertex, wrapping to the last one for i = 0, so the closing
                // edge is always tested.
                int j = (i + n - 1) % n;
                double xi = ring[2 * i], yi = ring[2 * i + 1], xj = ring[2 * j], yj = ring[2 * j + 1];
                // Even-odd ray cast toward +x: each edge straddling the horizontal line through y
                // and crossing it right of x flips the answer, and straddling guarantees yj
                // differs from yi, so the division is safe. For the square
                // (0,0),(10,0),(10,10),(0,10) and point (5,5) only the edge x = 10 crosses right
                // of 5, so one flip gives inside.
                if ((yi > y) != (yj > y)
                    && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        public static double DistanceToRing(double[] ring, double x, double y)
        {
            double best = double.MaxValue;
            var n = Count(ring);
            for (var i = 0; i < n; i++)
            {
                int j = (i + n - 1) % n;
                double t;
                best = Math.Min(best, DistanceToSegment(x, y, ring[2 * j], ring[2 * j + 1], ring[2 * i], ring[2 * i + 1], out t));
            }
            return best;
        }

        /// <summary>
        /// Distance from a point to a line and how far along it the nearest point lies, in
        /// metres measured from the line's start.
        /// </summary>
        public static double DistanceToLine(double[] line, double x, double y, out double along)
        {
            double best = double.MaxValue, walked = 0;
            along = 0;
            var n = Count(line);
            for (var i = 1; i < n; i++)
            {
                double ax = line[2 * i - 2], ay = line[2 * i - 1], bx = line[2 * i], by = line[2 * i + 1];
                double t;
                var distance = DistanceToSegment(x, y, ax, ay, bx, by, out t);
                var length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                // Strict less-than keeps the first segment on ties. For the line
                // (0,0),(10,0),(10,10) and point (12,5), the first segment is 5.39 away, the
                // second 2 away at t = 0.5, so along = 10 + 5 = 15.
                if (distance < best)
                {
                    best = distance;
                    along = walked + t * length;
                }
                walked += length;
            }
            // A single point has no segments, so the distance is measured straight to it with
            // along left at 0; an empty line returns double.MaxValue.
            if (n == 1) best = Math.Sqrt((x - line[0]) * (x - line[0]) + (y - line[1]) * (y - line[1]));
            return best;
        }

        public static double DistanceToSegment(double x, double y, double ax, double ay, double bx, double by, out double t)
        {
            double dx = bx - ax, dy = by - ay;
            var length2 = dx * dx + dy * dy;
            // t is the point's projection onto the segment clamped to [0, 1], so points beyond
            // either end measure to that end; a segment shorter than about a micrometre counts as
            // the point a. For a (0,0), b (10,0) and point (4,3), t = 0.4 and the distance is 3.
            t = length2 > 1e-12 ? Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / length2)) : 0;
            double rx = ax + t * dx - x, ry = ay + t * dy - y;
            return Math.Sqrt(rx * rx + ry * ry);
        }

        public static double Length(double[] line)
        {
            double sum = 0;
            // No closing edge is added, so for a ring the perimeter includes it only when the
            // first point is repeated at the end.
            for (var i = 1; i < Count(line); i++) sum += Distance(line[2 * i - 2], line[2 * i - 1], line[2 * i], line[2 * i + 1]);
            return sum;
        }

        public static double Distance(double ax, double ay, double bx, double by)
        {
            return Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
        }

        /// <summary>
        /// The point found after walking a distance along a line.
        /// </summary>
        public static void PointAlong(double[] line, double distance, out double x, out double y)
        {
            var n = Count(line);
            x = line[0];
            y = line[1];
            // Negative distances give the first point, and the last segment takes any leftover
            // with t capped at 1, so overshooting gives the end. Along (0,0),(10,0),(10,10), a
            // distance of 15 leaves 5 for the second segment and yields (10,5).
            var remaining = Math.Max(0, distance);
            for (var i = 1; i < n; i++)
            {
                double ax = line[2 * i - 2], ay = line[2 * i - 1], bx = line[2 * i], by = line[2 * i + 1];
                var length = Distance(ax, ay, bx, by);
                if (remaining <= length || i == n - 1)
                {
                    var t = length > 1e-9 ? Math.Min(1, remaining / length) : 0;
                    x = ax + (bx - ax) * t;
                    y = ay + (by - ay) * t;
                    return;
                }
                remaining -= length;
            }
        }

        /// <summary>
        /// The signed area; positive for counter-clockwise rings.
        /// </summary>
        public static double SignedArea(double[] ring)
        {
            double sum = 0;
            var n = Count(ring);
            for (var i = 0; i < n; i++)
            {
                int j = (i + n - 1) % n;
                // Shoelace sum over each edge from the previous vertex: for
                // (0,0),(10,0),(10,10),(0,10) the terms are 0, 100, 100 and 0, giving an area of
                // 100.
                sum += ring[2 * j] * ring[2 * i + 1] - ring[2 * i] * ring[2 * j + 1];
            }
            return sum * 0.5;
        }

        public static void Centroid(double[] ring, out double x, out double y)
        {
            double area = SignedArea(ring);
            var n = Count(ring);
            x = 0;
            y = 0;
            // A near-zero area, as for collinear points, would make the division below blow up, so
            // the plain vertex average is used; an empty ring gives (0,0).
            if (Math.Abs(area) < 1e-9)
            {
                for (var i = 0; i < n; i++)
                {
                    x += ring[2 * i] / n;
                    y += ring[2 * i + 1] / n;
                }
                return;
            }
            for (var i = 0; i < n; i++)
            {
                int j = (i + n - 1) % n;
                double cross = ring[2 * j] * ring[2 * i + 1] - ring[2 * i] * ring[2 * j + 1];
                x += (ring[2 * j] + ring[2 * i]) * cross;
                y += (ring[2 * j + 1] + ring[2 * i + 1]) * cross;
            }
            x /= (6 * area);
            y /= (6 * area);
        }

        public static void Bounds(double[] points, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            var n = Count(points);
            for (var i = 0; i < n; i++)
            {
                minX = Math.Min(minX, points[2 * i]);
                maxX = Math.Max(maxX, points[2 * i]);
                minY = Math.Min(minY, points[2 * i + 1]);
                maxY = Math.Max(maxY, points[2 * i + 1]);
            }
        }

        /// <summary>
        /// A point well inside the ring, roughly the centre of its widest part, found by
        /// probing a grid over its bounds. Stays at the area centroid when no probe lands
        /// inside farther from the edge.
        /// </summary>
        public static void VisualCenter(double[] ring, out double x, out double y)
        {
            double minX, minY, maxX, maxY;
            Bounds(ring, out minX, out minY, out maxX, out maxY);

            Centroid(ring, out x, out y);
            // best starts at -1 when the centroid falls outside the ring, which a C-shaped ring
            // allows, so an inside probe far enough from the edge can take over.
            double best = Contains(ring, x, y) ? DistanceToRing(ring, x, y) : -1;

            const int steps = 40;
            // The longer side is cut into 40 cells of at least half a metre; a 400 m by 100 m ring
            // gets 10 m cells and about 400 probes at cell centres, each costing a pass over every
            // edge.
            var cell = Math.Max(0.5, Math.Max(maxX - minX, maxY - minY) / steps);

            for (var iy = minY + cell * 0.5; iy < maxY; iy += cell)
            {
                for (var ix = minX + cell * 0.5; ix < maxX; ix += cell)
                {
                    if (!Contains(ring, ix, iy)) continue;
                    var distance = DistanceToRing(ring, ix, iy);
                    // A probe must beat the best by more than 0.35 of a cell, 3.5 m in that
                    // example, so small grid gains do not pull the point away from the centroid.
                    if (distance > best + cell * 0.35)
                    {
                        best = distance;
                        x = ix;
                        y = iy;
                    }
                }
            }
        }

        /// <summary>
        /// Ramer-Douglas-Peucker simplification; the tolerance is in metres. The original
        /// points are returned when too few would remain.
        /// </summary>
        public static double[] Simplify(double[] points, double tolerance, bool closed)
        {
            var n = Count(points);
            // Too few points or a non-positive tolerance return the same array instance, not a
            // copy.
            if (n <= (closed ? 4 : 2) || tolerance <= 0) return points;

            var keep = new bool[n];
            if (closed)
            {
                // The vertex farthest from the first splits the ring into two runs, and both
                // of them are kept.
                var far = 0;
                double farthest = -1;
                for (var i = 1; i < n; i++)
                {
                    var d = Distance(points[0], points[1], points[2 * i], points[2 * i + 1]);
                    if (d > farthest) { farthest = d; far = i; }
                }
                keep[0] = keep[far] = true;
                SimplifyRange(points, 0, far, tolerance, keep);
                // The second run ends at index n, which SimplifyRange reads as point 0, so the
                // ring is closed without copying its first point.
                SimplifyRange(points, far, n, tolerance, keep);
            }
            else
            {
                keep[0] = keep[n - 1] = true;
                SimplifyRange(points, 0, n - 1, tolerance, keep);
            }

            var result = new List<double>();
            for (var i = 0; i < n; i++)
                if (keep[i])
                {
                    result.Add(points[2 * i]);
                    result.Add(points[2 * i + 1]);
                }
            return result.Count < (closed ? 6 : 4) ? points : result.ToArray();
        }

        private static void SimplifyRange(double[] points, int first, int last, double tolerance, bool[] keep)
        {
            var n = Count(points);
            // An explicit stack of index ranges replaces recursion, so long lines cannot exhaust
            // the call stack.
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(first, last));
            while (stack.Count > 0)
            {
                var range = stack.Pop();
                int a = range.Key, b = range.Value;
                // A range with no interior vertex is finished; its endpoints were already marked
                // by Simplify or by an earlier split.
                if (b - a < 2) continue;

                double ax = points[2 * (a % n)], ay = points[2 * (a % n) + 1];
                double bx = points[2 * (b % n)], by = points[2 * (b % n) + 1];
                int worst = -1;
                // Starting at the tolerance means a vertex is kept only when strictly farther than
                // it from the chord between a and b; when none is, the whole interior of the range
                // is dropped.
                double worstDistance = tolerance;
                for (var i = a + 1; i < b; i++)
                {
                    double t, distance = DistanceToSegment(points[2 * i], points[2 * i + 1], ax, ay, bx, by, out t);
                    if (distance <= worstDistance) continue;
                    worstDistance = distance;
                    worst = i;
                }
                if (worst < 0) continue;

                keep[worst] = true;
                stack.Push(new KeyValuePair<int, int>(a, worst));
                stack.Push(new KeyValuePair<int, int>(worst, b));
            }
        }
    }
}
