using System;
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Where one path meets another the two become one — skeletons joined end
    /// to end where they come within reach, and every ribbon crossed by another
    /// cut back from the crossing so its gravel stops at the other's edge
    /// instead of laying across it. Pure geometry with no engine state.
    /// </summary>
    public static class PathJunctions
    {
        /// How close (m) two ends are until they are one junction.
        public const float Reach = 0.6f;
        /// The most a junction may turn where more than two path ends meet.
        public const float MostTurn = 75f;
        /// ...and where only two ends meet.
        public const float MostCorner = 120f;
        /// <summary>
        /// Extra distance (m) past a ribbon's half width at which an end still counts as lying on
        /// it.
        /// </summary>
        private const float EdgeSlack = 0.3f;
        /// <summary>
        /// Walk step (m) for Slide, and the least set-back Rounded will curve a corner with.
        /// </summary>
        private const float Step = 0.05f;

        /// <summary>A path ribbon: its centreline, half width and rank.</summary>
        public sealed class Ribbon
        {
            public Vector2[] Line = Array.Empty<Vector2>();
            public float HalfWidth = 1.3f;
            public int Rank;
            /// The ribbon this one's start end is set onto, if any.
            public Ribbon StartsOn;
            /// The ribbon this one's end is set onto, if any.
            public Ribbon EndsOn;
        }

        /// <summary>
        /// End to end — every skeleton whose end lies within reach of another's
        /// is folded into one line, the straightest join first, until nothing
        /// meets anything.
        /// </summary>
        public static List<Vector2[]> Joined(
            IReadOnlyList<Vector2[]> lines,
            float reach = Reach)
        {
            List<List<Vector2>> ends = new List<List<Vector2>>();
            if (lines != null)
            {
                foreach (Vector2[] line in lines)
                {
                    if (line != null && line.Length >= 2)
                    {
                        ends.Add(new List<Vector2>(line));
                    }
                }
            }

            // Each pass folds the single straightest pair of ends, then searches again, since a
            // join changes which ends are free.
            while (true)
            {
                int bin = -1, bend = -1;
                bool againstBin = false, againstBend = false;
                float bestTurn = float.MaxValue;
                for (int i = 0; i < ends.Count; i++)
                {
                    for (int j = i + 1; j < ends.Count; j++)
                    {
                        // The two low bits choose which end of each line: bit 1 for i's far end,
                        // bit 2 for j's.
                        for (int flips = 0; flips < 4; flips++)
                        {
                            bool againstI = (flips & 1) != 0;
                            bool againstJ = (flips & 2) != 0;
                            if (Vector2.Distance(End(ends[i], againstI),
                                    End(ends[j], againstJ)) > reach)
                            {
                                continue;
                            }
                            // The join's corner, at the junction: the way each
                            // path arrives against the way the other leaves.
                            float turn = Vector2.Angle(
                                Arriving(ends[i], againstI),
                                -Arriving(ends[j], againstJ));
                            // Where more than two ends crowd a junction, the stricter 75 degree
                            // limit applies, so a crossing is not folded into a sharp bend.
                            float allowed = EndsAt(ends, End(ends[i], againstI),
                                reach) > 2 ? MostTurn : MostCorner;
                            // Ties keep the pair found first.
                            if (turn > allowed || turn >= bestTurn)
                            {
                                continue;
                            }
                            bestTurn = turn;
                            bin = i; bend = j;
                            againstBin = againstI; againstBend = againstJ;
                        }
                    }
                }

                if (bin < 0)
                {
                    break;
                }

                List<Vector2> into = ends[bin];
                List<Vector2> joined = ends[bend];
                // Into is turned so its joining end comes last, and joined so its joining end
                // comes first; the lists are changed in place.
                if (!againstBin)
                {
                    into.Reverse();
                }
                if (againstBend)
                {
                    joined.Reverse();
                }
                // One corner is lost: the two ends coincide, then the path runs on.
                for (int i = 1; i < joined.Count; i++)
                {
                    into.Add(joined[i]);
                }
                ends.RemoveAt(bend);
            }

            List<Vector2[]> result = new List<Vector2[]>(ends.Count);
            foreach (List<Vector2> line in ends)
            {
                result.Add(line.ToArray());
            }
            return result;
        }

        /// <summary>
        /// Each ribbon cut back where one of at least its rank lies under its
        /// ends: the end stops at the other ribbon's edge instead of running
        /// across it.
        /// </summary>
        public static List<Ribbon> Cut(IReadOnlyList<Ribbon> ribbons)
        {
            List<Ribbon> cut = new List<Ribbon>();
            if (ribbons == null)
            {
                return cut;
            }
            // The grid is built once over every ribbon, so each end is checked only against
            // ribbons in its square.
            Nearby near = new Nearby(ribbons);

            for (int i = 0; i < ribbons.Count; i++)
            {
                Ribbon ribbon = ribbons[i];
                if (ribbon == null || ribbon.Line == null || ribbon.Line.Length < 2)
                {
                    continue;
                }

                Ribbon overStart = Under(ribbons, i, ribbon.Line[0], near);
                Ribbon overEnd = Under(ribbons, i, ribbon.Line[ribbon.Line.Length - 1], near);

                Vector2[] line = ribbon.Line;
                if (overEnd != null)
                {
                    // The far end is cut first, then the line is reversed so the same cut trims
                    // the start, and turned back.
                    line = CutBack(line, overEnd);
                }
                if (line != null && overStart != null)
                {
                    line = Reversed(line);
                    line = CutBack(line, overStart);
                    if (line != null)
                    {
                        line = Reversed(line);
                    }
                }
                // A ribbon cut to nothing is left out of the result; survivors are new Ribbons,
                // the inputs are not changed.
                if (line == null)
                {
                    continue;
                }

                cut.Add(new Ribbon
                {
                    Line = line,
                    HalfWidth = ribbon.HalfWidth,
                    Rank = ribbon.Rank,
                    StartsOn = overStart,
                    EndsOn = overEnd,
                });
            }

            return cut;
        }

        /// <summary>
        /// Slide a point that an end is set onto to the nearest place where it
        /// crosses the edge of <paramref name="onto"/>: the direction of the end,
        /// forward or back, is walked until the point's side of the band changes.
        /// Zero when the point already lies on the edge, or when no crossing lies
        /// within <paramref name="most"/>.
        /// </summary>
        public static float Slide(Vector2 point, Vector2 outOfEnd,
            Ribbon onto, float most)
        {
            if (onto == null || onto.Line == null || onto.Line.Length < 2 || most <= 0f)
            {
                return 0f;
            }

            // Only the segments within reach of the point are tested.
            float reach = most + onto.HalfWidth + 1f;
            List<Vector2> segments = new List<Vector2>();
            for (int i = 1; i < onto.Line.Length; i++)
            {
                if (SegmentDistance(point, onto.Line[i - 1], onto.Line[i]) <= reach)
                {
                    segments.Add(onto.Line[i - 1]);
                    segments.Add(onto.Line[i]);
                }
            }
            if (segments.Count == 0)
            {
                return 0f;
            }

            float Over(float s)
            {
                Vector2 t = point + outOfEnd * s;
                float nearest = float.MaxValue;
                for (int k = 0; k + 1 < segments.Count; k += 2)
                {
                    nearest = Mathf.Min(nearest,
                        SegmentDistance(t, segments[k], segments[k + 1]));
                }
                // Negative inside the other ribbon's band, positive outside it.
                return nearest - onto.HalfWidth;
            }

            float start = Over(0f);
            if (Mathf.Abs(start) < 0.004f)
            {
                return 0f;
            }
            // Inside the band the walk goes backward, outside it forward.
            float sign = start < 0f ? -1f : 1f;
            float last = 0f;
            // A small margin lets the last step land on most despite float rounding.
            for (float s = Step; s <= most + 1e-4f; s += Step)
            {
                if (Over(sign * s) < 0f == start < 0f)
                {
                    last = s;
                    continue;
                }
                float inside = last, outside = s;
                // Twelve halvings narrow the 0.05 m bracket to about 0.00001 m.
                for (int i = 0; i < 12; i++)
                {
                    float mid = 0.5f * (inside + outside);
                    if (Over(sign * mid) < 0f == start < 0f)
                    {
                        inside = mid;
                    }
                    else
                    {
                        outside = mid;
                    }
                }
                return sign * 0.5f * (inside + outside);
            }
            return 0f;
        }

        /// <summary>The ribbon of at least this one's rank that lies under the
        /// given end, highest rank first, then nearest.</summary>
        private static Ribbon Under(
            IReadOnlyList<Ribbon> ribbons,
            int self,
            Vector2 end,
            Nearby near)
        {
            Ribbon ribbon = ribbons[self];
            // Candidates come from the grid rather than a sweep over every ribbon.
            Ribbon over = null;
            float distance = float.MaxValue;

            List<int> candidates = near.At(end);
            if (candidates == null)
            {
                return null;
            }
            foreach (int c in candidates)
            {
                Ribbon other = ribbons[c];
                if (c == self || other == null || other.Line == null
                    || other.Line.Length < 2 || other.Rank < ribbon.Rank)
                {
                    continue;
                }
                float d = Distance(other.Line, end, out float at);
                if (d > other.HalfWidth + EdgeSlack)
                {
                    continue;
                }
                // Two ribbons of the same rank: where this end lies near one of
                // the other's ends, only the later ribbon is cut.
                if (other.Rank == ribbon.Rank)
                {
                    // Ends within max(1, half width) of the other's own ends count as meeting at
                    // an end, not midway.
                    float keep = Mathf.Max(1f, other.HalfWidth);
                    bool midway = at > keep && at < LengthOf(other.Line) - keep;
                    // At such an end-to-end meeting only the ribbon with the lower index is cut,
                    // so the two do not cut each other.
                    if (!midway && c > self)
                    {
                        continue;
                    }
                }
                if (over == null || other.Rank > over.Rank
                    || (other.Rank == over.Rank && d < distance))
                {
                    over = other;
                    distance = d;
                }
            }
            return over;
        }

        /// <summary>The line cut back from its end to where it leaves the band of
        /// <paramref name="onto"/>; null when too little of it is left.</summary>
        private static Vector2[] CutBack(Vector2[] line, Ribbon onto)
        {
            int last = line.Length - 1;
            int inside = last;
            // Walks back from the end while points lie inside the band; all inside means nothing
            // is left.
            while (inside >= 0 && Distance(onto.Line, line[inside]) < onto.HalfWidth)
            {
                inside--;
            }
            if (inside < 0)
            {
                // The path never leaves the other one's band.
                return null;
            }

            List<Vector2> points = new List<Vector2>();
            for (int i = 0; i <= inside; i++)
            {
                points.Add(line[i]);
            }
            if (inside < last)
            {
                Vector2 near = line[inside];
                Vector2 far = line[inside + 1];
                // Sixteen halvings place the cut on the band's edge between the last outside point
                // and the first inside one.
                for (int i = 0; i < 16; i++)
                {
                    Vector2 mid = 0.5f * (near + far);
                    if (Distance(onto.Line, mid) < onto.HalfWidth)
                    {
                        far = mid;
                    }
                    else
                    {
                        near = mid;
                    }
                }
                Vector2 cut = 0.5f * (near + far);
                // Points that would leave a sliver before the cut are dropped.
                while (points.Count > 1 && Vector2.Distance(points[points.Count - 1], cut) < 0.25f)
                {
                    points.RemoveAt(points.Count - 1);
                }
                points.Add(cut);
            }

            // Lines under two points or shorter than 0.4 m are dropped as null.
            return points.Count >= 2 && LengthOf(points.ToArray()) >= 0.4f
                ? points.ToArray() : null;
        }

        private static Vector2[] Reversed(Vector2[] line)
        {
            Vector2[] r = (Vector2[])line.Clone();
            Array.Reverse(r);
            return r;
        }

        /// <summary>How many paths' ends lie here — two is a path meeting a path.</summary>
        private static int EndsAt(
            List<List<Vector2>> lines, Vector2 at, float reach)
        {
            int count = 0;
            foreach (List<Vector2> line in lines)
            {
                if (Vector2.Distance(line[0], at) <= reach)
                {
                    count++;
                }
                if (Vector2.Distance(line[line.Count - 1], at) <= reach)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Which way a path comes in to the given end, read from the first
        /// point at least 1.5 m back from it.</summary>
        private static Vector2 Arriving(List<Vector2> line, bool end)
        {
            Vector2 last = End(line, end);
            int n = line.Count;
            for (int i = 1; i < n; i++)
            {
                Vector2 p = end ? line[n - 1 - i] : line[i];
                // The last point is used when no point is 1.5 m back; coincident points give up as
                // the direction.
                if (Vector2.Distance(p, last) >= 1.5f || i == n - 1)
                {
                    return (last - p).sqrMagnitude > 1e-8f ? (last - p).normalized : Vector2.up;
                }
            }
            return Vector2.up;
        }

        private static Vector2 End(List<Vector2> line, bool end)
        {
            return end ? line[line.Count - 1] : line[0];
        }

        /// <summary>The distance from a point to a polyline.</summary>
        public static float Distance(Vector2[] line, Vector2 point)
        {
            return Distance(line, point, out _);
        }

        /// <summary>The distance from a point to a polyline, and how far along the
        /// line its nearest point lies.</summary>
        public static float Distance(Vector2[] line, Vector2 point, out float along)
        {
            float best = float.MaxValue;
            float walked = 0f;
            along = 0f;
            for (int i = 1; i < line.Length; i++)
            {
                Vector2 a = line[i - 1];
                Vector2 m = line[i] - a;
                float length = m.magnitude;
                // A segment of near-zero length is measured from its start point.
                float t = length > 1e-5f
                    ? Mathf.Clamp01(Vector2.Dot(point - a, m) / (length * length))
                    : 0f;
                float d = Vector2.Distance(point, a + m * t);
                if (d < best)
                {
                    best = d;
                    along = walked + t * length;
                }
                walked += length;
            }
            return best;
        }

        public static float LengthOf(Vector2[] line)
        {
            float length = 0f;
            for (int i = 1; i < line.Length; i++)
            {
                length += Vector2.Distance(line[i - 1], line[i]);
            }
            return length;
        }

        /// <summary>
        /// The same skeleton with its corners rounded — each corner replaced by a
        /// run of short chords along a curve between two points set back from it.
        /// The set-back is capped at 45% of each leg, so no two corners share one;
        /// endpoints and anything turning less than <paramref name="leastTurn"/>
        /// pass through exactly.
        /// </summary>
        public static Vector2[] Rounded(Vector2[] line, float radius, int steps = 5, float leastTurn = 3f)
        {
            if (line == null || line.Length < 3 || radius <= 0f || steps < 2)
            {
                return line;
            }
            List<Vector2> rounded = new List<Vector2> { line[0] };
            for (int i = 1; i < line.Length - 1; i++)
            {
                Vector2 toward = line[i - 1] - line[i];
                Vector2 away = line[i + 1] - line[i];
                // Set-back is at most 45% of each leg, so a 2 m leg allows 0.9 m whatever the
                // radius.
                float r = Mathf.Min(radius, Mathf.Min(0.45f * toward.magnitude, 0.45f * away.magnitude));
                if (r < Step || Vector2.Angle(-toward, away) < leastTurn)
                {
                    rounded.Add(line[i]);
                    continue;
                }
                Vector2 p1 = line[i] + toward.normalized * r;
                Vector2 p2 = line[i] + away.normalized * r;
                for (int s = 0; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    // A quadratic Bezier with the corner as control point, from p1 to p2 in steps
                    // + 1 points.
                    rounded.Add(Vector2.Lerp(Vector2.Lerp(p1, line[i], t), Vector2.Lerp(line[i], p2, t), t));
                }
            }
            rounded.Add(line[line.Length - 1]);
            return rounded.ToArray();
        }

        private static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 span = b - a;
            float length2 = span.sqrMagnitude;
            float t = length2 > 1e-10f
                ? Mathf.Clamp01(Vector2.Dot(point - a, span) / length2)
                : 0f;
            return Vector2.Distance(point, a + span * t);
        }

        /// <summary>
        /// A grid of squares over all ribbons, each listing the ribbons whose
        /// band (plus slack) reaches into it.
        /// </summary>
        private sealed class Nearby
        {
            private const float Least = 12f;
            private readonly float _west;
            private readonly float _south;
            private readonly float _square;
            private readonly int _columns;
            private readonly int _rows;
            private readonly List<int>[] _squares;

            public Nearby(IReadOnlyList<Ribbon> ribbons)
            {
                float west = float.MaxValue;
                float south = float.MaxValue;
                float east = float.MinValue;
                float north = float.MinValue;
                for (int i = 0; i < ribbons.Count; i++)
                {
                    Ribbon ribbon = ribbons[i];
                    if (!Laid(ribbon))
                    {
                        continue;
                    }
                    float reach = Reach(ribbon);
                    foreach (Vector2 point in ribbon.Line)
                    {
                        if (!Finite(point, reach))
                        {
                            continue;
                        }
                        west = Mathf.Min(west, point.x - reach);
                        south = Mathf.Min(south, point.y - reach);
                        east = Mathf.Max(east, point.x + reach);
                        north = Mathf.Max(north, point.y + reach);
                    }
                }

                if (!(west <= east) || !(south <= north)
                    || float.IsInfinity(east - west) || float.IsInfinity(north - south))
                {
                    // With no finite points the grid stays empty and At returns null for every
                    // point.
                    _squares = new List<int>[0];
                    return;
                }

                _west = west;
                _south = south;
                // Squares are at least 12 m, and grow so the longer side spans about 400 of them.
                _square = Mathf.Max(Least, Mathf.Max(east - west, north - south) / 400f);
                _columns = Mathf.FloorToInt((east - _west) / _square) + 1;
                _rows = Mathf.FloorToInt((north - _south) / _square) + 1;
                _squares = new List<int>[_columns * _rows];

                for (int k = 0; k < ribbons.Count; k++)
                {
                    Ribbon ribbon = ribbons[k];
                    if (!Laid(ribbon))
                    {
                        continue;
                    }
                    float reach = Reach(ribbon);
                    for (int i = 1; i < ribbon.Line.Length; i++)
                    {
                        Vector2 a = ribbon.Line[i - 1];
                        Vector2 b = ribbon.Line[i];
                        if (!Finite(a, reach) || !Finite(b, reach))
                        {
                            continue;
                        }
                        int fromColumn = Column(Mathf.Min(a.x, b.x) - reach);
                        int toColumn = Column(Mathf.Max(a.x, b.x) + reach);
                        int fromRow = Row(Mathf.Min(a.y, b.y) - reach);
                        int toRow = Row(Mathf.Max(a.y, b.y) + reach);
                        for (int row = fromRow; row <= toRow; row++)
                        {
                            for (int column = fromColumn; column <= toColumn; column++)
                            {
                                int index = row * _columns + column;
                                List<int> square = _squares[index] ?? (_squares[index] = new List<int>());
                                // A ribbon's segments are added in order, so checking the last
                                // entry is enough to list it once per square.
                                if (square.Count == 0 || square[square.Count - 1] != k)
                                {
                                    square.Add(k);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>The ribbons listed in the square under the point, or null.</summary>
            public List<int> At(Vector2 point)
            {
                if (_squares.Length == 0)
                {
                    return null;
                }
                float x = (point.x - _west) / _square;
                float y = (point.y - _south) / _square;
                // Negated comparisons also reject NaN coordinates.
                if (!(x >= 0f) || !(y >= 0f) || !(x < _columns) || !(y < _rows))
                {
                    return null;
                }
                int column = Mathf.Min(Mathf.FloorToInt(x), _columns - 1);
                int row = Mathf.Min(Mathf.FloorToInt(y), _rows - 1);
                return _squares[row * _columns + column];
            }

            private static bool Laid(Ribbon ribbon)
            {
                return ribbon != null && ribbon.Line != null && ribbon.Line.Length >= 2;
            }

            private static bool Finite(Vector2 point, float reach)
            {
                float sum = point.x + point.y + reach;
                return !float.IsNaN(sum) && !float.IsInfinity(sum);
            }

            private static float Reach(Ribbon ribbon)
            {
                // The extra 0.01 m covers rounding at the edge of Under's reach.
                return ribbon.HalfWidth + EdgeSlack + 0.01f;
            }

            private int Column(float x)
            {
                return Mathf.Clamp(Mathf.FloorToInt((x - _west) / _square), 0, _columns - 1);
            }

            private int Row(float y)
            {
                return Mathf.Clamp(Mathf.FloorToInt((y - _south) / _square), 0, _rows - 1);
            }
        }
    }
}
