using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The planning of a roof: where its ridges run when every face has the same pitch. Pure geometry and nothing else - no Unity
    /// component, no material, no renderer.
    /// </summary>
    /// <remarks>
    /// Every face rises at one pitch, so the front of each wall moves inward at the same speed. A reflex corner that reaches another
    /// line splits the front in two, and each half is carried on alone.
    /// </remarks>
    public static class RoofSkeleton
    {
        private const float Tiny = 0.001f;   // a meeting closer than a millimetre is the two waves already having arrived
        private const float BackToBack = -0.998f; // two directions this near opposite are one slope the other way: fold the corner in
        private const float Hair = 0.0001f;  // a line turned through less than this is as parallel as the arithmetic can tell
        private const float Joins = 0.002f;  // within 2 mm of a straight line counts as one

        /// <summary>
        /// Where the ridges of this building run, as decided when every face rises at <paramref name="most"/>.
        /// </summary>
        /// <remarks>
        /// A front that comes out crossed, or a run that exceeds its bound on steps, is refused: everything this building added is
        /// taken back and false is returned.
        /// </remarks>
        public static bool Build(Vector2[] ring, float most, List<Piece> pieces, List<Vector2[]> tops, out float reach)
        {
            reach = 0f;
            int count = ring != null ? ring.Length : 0;
            // Only a counter-clockwise outline with positive area is accepted, because the inward
            // normals below assume that winding.
            if (count < 3 || most <= 0f || PolygonTriangulator.SignedArea(ring) <= 0f)
            {
                return false;
            }

            // Work is done relative to the vertex average to keep float values small; every stored
            // point gets the centre added back.
            var centre = Vector2.zero;
            foreach (var point in ring)
            {
                centre += point / count;
            }

            var sides = new Sides { Along = new Vector2[count], In = new Vector2[count], Offset = new float[count] };
            var front = new List<Corner>(count);
            for (int s = 0; s < count; s++)
            {
                var edge = ring[(s + 1) % count] - ring[s];
                float length = edge.magnitude;
                if (length < 0.01f)
                {
                    return false; // two corners on top of one another
                }
                sides.Along[s] = edge / length;
                // Rotating the edge direction by +90 degrees points inward for a counter-clockwise
                // ring.
                sides.In[s] = new Vector2(-sides.Along[s].y, sides.Along[s].x); // the inward turn
                // A line sits at Offset + burned after the front has risen by burned, since it
                // moves one unit inward per unit of rise.
                sides.Offset[s] = Vector2.Dot(ring[s] - centre, sides.In[s]);  // how far from the centre this line is, measured along the inward turn
                front.Add(new Corner { at = ring[s] - centre, side = s });
            }
            if (Crossed(front))
            {
                return false; // a non-simple outline has no interior for the waves to fill

            }

            int piecesBefore = pieces.Count; // a run that refuses takes back only what this building put in, not what came before
            int topsBefore = tops.Count;
            var seen = new Dictionary<int, List<int>>();
            var open = new Stack<Front>();
            open.Push(new Front { Corners = front, In = 0f });
            // For example, a 4-corner outline gets 192 steps shared across all split fronts before
            // the build is refused.
            int budget = 24 * count + 96; // more steps than this is the loop having stopped going anywhere

            while (open.Count > 0)
            {
                var piece = open.Pop();
                var corners = piece.Corners;
                float burned = piece.In;
                while (true) // steps this front until it runs out, reaches its top or splits in two
                {
                    if (--budget < 0)
                    {
                        return Refuse(pieces, piecesBefore, tops, topsBefore);
                    }

                    // Clean runs before the size and height checks so collapsed corners from the
                    // last move are gone first.
                    Clean(corners, sides, burned);
                    if (corners.Count < 3 || Area(corners) < Tiny)
                    {
                        break; // what is left is a sliver or a point at the centre, and the ridges are drawn
                    }

                    // Reaching the pitch limit leaves a flat top at the current front instead of a
                    // ridge.
                    if (burned >= most - 1e-5f)
                    {
                        var top = new Vector2[corners.Count];
                        for (int i = 0; i < top.Length; i++)
                        {
                            top[i] = corners[i].at + centre;
                        }
                        tops.Add(top);
                        break;
                    }

                    // Each corner moves along the bisector of its two lines, at the speed that keeps both faces at one pitch.
                    int n = corners.Count;
                    var speeds = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        var backTowards = sides.In[corners[(i + n - 1) % n].side];
                        var onTowards = sides.In[corners[i].side];
                        // turn is 1 + cos of the angle between the two inward normals; dividing
                        // their sum by it gives a velocity whose component along each normal is
                        // exactly 1. For example, a right angle gives turn = 1 and speed (1,1),
                        // about 1.41 diagonally.
                        float turn = 1f + Vector2.Dot(backTowards, onTowards);
                        if (turn < Hair)
                        {
                            return Refuse(pieces, piecesBefore, tops, topsBefore); // two facets running straight back on themselves: no single pitch answers the join
                        }
                        speeds[i] = (backTowards + onTowards) / turn;
                    }

                    // How far the front may move before one of its lines shrinks to nothing, with most - burned the rise left.
                    float allowed = most - burned;
                    for (int i = 0; i < n; i++)
                    {
                        int next = (i + 1) % n;
                        var along = sides.Along[corners[i].side];
                        // Negative drift is clamped to zero below, so an already-inverted edge
                        // gives a zero-length step and Clean removes it.
                        float drift = Vector2.Dot(corners[next].at - corners[i].at, along); // how far apart the two waves are, measured along the line
                        float closing = -Vector2.Dot(speeds[next] - speeds[i], along);
                        if (closing > 1e-7f) // only movement that closes the gap shortens the pass
                        {
                            allowed = Mathf.Min(allowed, Mathf.Max(0f, drift) / closing);
                        }
                    }

                    // A reflex corner splits the front where it reaches another line; the earliest such meeting is the one.
                    var touching = -1;
                    var struck = -1;
                    for (int i = 0; i < n; i++)
                    {
                        // A negative cross product of the incoming and outgoing edge directions
                        // marks a reflex corner on a counter-clockwise front; only those can hit a
                        // non-adjacent line.
                        if (Cross(sides.Along[corners[(i + n - 1) % n].side], sides.Along[corners[i].side]) >= -1e-9f)
                        {
                            continue;
                        }

                        Vector2 p = corners[i].at, c = speeds[i];
                        for (int j = 0; j < n; j++)
                        {
                            if (j == i || j == (i + n - 1) % n)
                            {
                                continue; // the two lines this wave runs along
                            }

                            int side = corners[j].side;
                            // The line itself moves at 1, so gap below zero means the corner
                            // approaches it faster than it retreats.
                            float gap = Vector2.Dot(c, sides.In[side]) - 1f;                              // closing towards this line
                            float left = Vector2.Dot(p, sides.In[side]) - (sides.Offset[side] + burned);  // settled room this wave has left
                            if (gap >= -1e-9f)
                            {
                                continue; // not closing on this line
                            }
                            if (left < -1e-6f)
                            {
                                continue; // already behind this line, so this pass is not where these two meet
                            }

                            float t = Mathf.Max(0f, left) / -gap;
                            if (t > allowed + 1e-7f)
                            {
                                continue; // later than the earliest meeting found so far
                            }

                            if (touching >= 0 && t >= allowed - 1e-7f)
                            {
                                continue; // equally soon: the first one found stands
                            }
                            Vector2 q = p + c * t, f = corners[j].at + speeds[j] * t, b = corners[(j + 1) % n].at + speeds[(j + 1) % n] * t;
                            // The hit counts only if it falls between the line's two moving end
                            // corners, with Tiny slack at each end.
                            float at = Vector2.Dot(q - f, sides.Along[side]), span = Vector2.Dot(b - f, sides.Along[side]);
                            if (at < -Tiny || at > span + Tiny)
                            {
                                continue; // wide of this line at that moment
                            }
                            touching = i;
                            struck = j;
                            allowed = t;
                        }
                    }

                    var after = Moved(corners, speeds, allowed);
                    // After a split the moved front touches itself by design, so the crossing
                    // check applies only to plain steps.
                    if (touching < 0)
                    {
                        if (!Whole(after))
                        {
                            return Refuse(pieces, piecesBefore, tops, topsBefore); // the front came out crossed or turned inside out
                        }
                    }

                    if (allowed > 1e-6f) // a step of no length adds no faces
                    {
                        for (int i = 0; i < n; i++)
                        {
                            int j = (i + 1) % n;
                            // Each edge sweeps one quadrilateral face from its old to its new
                            // position, tagged with the heights it spans.
                            Add(pieces, seen, corners[i].side, corners[i].at + centre, corners[j].at + centre, after[j].at + centre, after[i].at + centre, burned, burned + allowed);
                        }
                        reach = Mathf.Max(reach, burned + allowed);
                    }

                    corners = after;
                    burned += allowed;
                    if (touching >= 0)
                    {
                        // Both halves resume at the current rise; the stack deals with them
                        // depth-first, and the shared budget still limits the total.
                        Split(corners, touching, struck, out var one, out var other);
                        open.Push(new Front { Corners = one, In = burned });
                        open.Push(new Front { Corners = other, In = burned });
                        break;
                    }
                }
            }
            return true;
        }

        private static bool Refuse(List<Piece> pieces, int piecesBefore, List<Vector2[]> tops, int topsBefore)
        {
            // Only entries added after the start counts are removed, so a caller can reuse the
            // lists across buildings.
            pieces.RemoveRange(piecesBefore, pieces.Count - piecesBefore);
            tops.RemoveRange(topsBefore, tops.Count - topsBefore);
            return false;
        }

        /// <summary>Records a face, folding it into an earlier one on the same side when it carries straight on from it.</summary>
        private static void Add(List<Piece> pieces, Dictionary<int, List<int>> open, int side, Vector2 a, Vector2 b, Vector2 c, Vector2 d, float low, float high)
        {
            if (!open.TryGetValue(side, out var list))
            {
                open[side] = list = new List<int>();
            }

            // This walks backward so RemoveAt does not shift entries still to be visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var piece = pieces[list[i]];
                if (Mathf.Abs(piece.high - low) > 1e-6f)
                {
                    list.RemoveAt(i); // a piece that ended at another height can no longer be carried on
                }
                else
                {
                    var gap = piece.d - a;
                    // This is about 2 mm squared: the new face's low edge must meet the old face's
                    // high edge within 2 mm at both ends.
                    if (gap.sqrMagnitude < 4.0000004e-6f)
                    {
                        gap = piece.c - b;
                        if (gap.sqrMagnitude < 4.0000004e-6f && SameWay(piece.a, piece.d, d) && SameWay(piece.b, piece.c, c))
                        {
                            piece.c = c;
                            piece.d = d;
                            piece.high = high;
                            pieces[list[i]] = piece; // a struct, so the stored copy is written back instead of changed in place
                            return;
                        }
                    }
                }
            }
            list.Add(pieces.Count);
            pieces.Add(new Piece { side = side, a = a, b = b, c = c, d = d, low = low, high = high });
        }

        private static bool SameWay(Vector2 p, Vector2 q, Vector2 r)
        {
            var runs = q - p;
            var step = r - q;
            float ran = runs.magnitude;
            if (ran < 1e-6f || step.sqrMagnitude < 1e-12f)
            {
                return true; // one of the two runs has no length to turn on
            }

            // Perpendicular offset divided by run length gives the distance from the straight
            // line, compared with 2 mm.
            return Mathf.Abs(Cross(runs, step)) / ran < Joins && Vector2.Dot(runs, step) > 0f; // within Joins of a straight line, and heading the same way still, not folded back
        }

        /// <summary>Pushes every corner along its own wave's line of travel.</summary>
        private static List<Corner> Moved(List<Corner> corners, Vector2[] speeds, float by)
        {
            var moved = new List<Corner>(corners.Count);
            for (int i = 0; i < corners.Count; i++)
            {
                moved.Add(new Corner { at = corners[i].at + speeds[i] * by, side = corners[i].side });
            }
            return moved;
        }

        /// <summary>
        /// Drops every corner that has nothing left to say: two corners on top of one another (a slope of nothing), and a corner
        /// whose wave now runs back the way it came.
        /// </summary>
        private static void Clean(List<Corner> corners, Sides sides, float moved)
        {
            bool removed = true;
            while (removed && corners.Count >= 3)
            {
                removed = false;
                Settle(corners, sides, moved);
                for (int i = 0; i < corners.Count && corners.Count >= 3; i++)
                {
                    int n = corners.Count, ahead = (i + 1) % n, behind = (i + n - 1) % n;
                    var doubled = corners[ahead].at - corners[i].at;
                    // A corner whose next corner is within 1 mm, or has passed it along its own
                    // line, is merged at the midpoint and takes the next corner's line.
                    if (doubled.sqrMagnitude < 1.0000001e-6f || Vector2.Dot(doubled, sides.Along[corners[i].side]) < Tiny)
                    {
                        corners[i] = new Corner { at = 0.5f * (corners[i].at + corners[ahead].at), side = corners[ahead].side };
                        corners.RemoveAt(ahead);
                        removed = true;
                        break;
                    }

                    // Opposite normals mean a spike. The previous corner takes this corner's line
                    // only when the line still runs forward past it.
                    if (Vector2.Dot(sides.In[corners[behind].side], sides.In[corners[i].side]) < BackToBack)
                    {
                        if (Vector2.Dot(corners[ahead].at - corners[behind].at, sides.Along[corners[i].side]) > 0f)
                        {
                            corners[behind] = new Corner { at = corners[behind].at, side = corners[i].side };
                        }

                        corners.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }
        }

        /// <summary>Re-reads every corner's position after a move: where the two lines on either side cross now.</summary>
        private static void Settle(List<Corner> corners, Sides sides, float moved)
        {
            int n = corners.Count;
            var spot = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                int backSide = corners[(i + n - 1) % n].side, overSide = corners[i].side;
                var backTurned = sides.In[backSide];
                var overTurned = sides.In[overSide];
                float backRight = sides.Offset[backSide] + moved;
                float overRight = sides.Offset[overSide] + moved;
                float turn = backTurned.x * overTurned.y - backTurned.y * overTurned.x;
                var corner = corners[i].at;
                // With crossing lines the exact intersection is used; below 0.05 the division
                // would blow up, so the corner is only pushed along the normal.
                spot[i] = Mathf.Abs(turn) > 0.05f
                    ? new Vector2((backRight * overTurned.y - overRight * backTurned.y) / turn, (backTurned.x * overRight - overTurned.x * backRight) / turn)
                    : corner + overTurned * (overRight - Vector2.Dot(corner, overTurned)); // nearly parallel lines: slide onto the line's new offset
            } // each corner keeps the line that arrived at it; only the spot it sits on may change

            for (int i = 0; i < n; i++)
            {
                corners[i] = new Corner { at = spot[i], side = corners[i].side };
            }
        }

        private static void Split(List<Corner> corners, int touching, int edge, out List<Corner> one, out List<Corner> other)
        {
            int n = corners.Count;
            one = new List<Corner>();
            // This first half goes from the reflex corner round to the struck edge's corner,
            // inclusive.
            for (int i = touching; ; i = (i + 1) % n) // runs up to and including the edge
            {
                one.Add(corners[i]);
                if (i == edge)
                {
                    break;
                }
            }

            other = new List<Corner>();
            for (int i = (edge + 1) % n; i != touching; i = (i + 1) % n) // from the corner after the edge round to the touching one
            {
                other.Add(corners[i]);
            }

            // The reflex corner is repeated as the closing corner of the second half, carrying the
            // struck line so that half keeps that edge.
            other.Add(new Corner { at = corners[touching].at, side = corners[edge].side });
        }

        private static float Area(List<Corner> corners)
        {
            float twice = 0f;
            for (int i = 0, j = corners.Count - 1; i < corners.Count; j = i++)
            {
                twice += corners[j].at.x * corners[i].at.y - corners[i].at.x * corners[j].at.y;
            }

            return 0.5f * twice;
        }

        /// <summary>
        /// Whether the front is still a single uncrossed outline that is not turned inside out.
        /// </summary>
        private static bool Whole(List<Corner> corners)
        {
            return !Crossed(corners) && Area(corners) >= -1e-4f;
        }

        /// <summary>
        /// Whether any two edges of the front that do not share a corner cross one another.
        /// </summary>
        private static bool Crossed(List<Corner> corners)
        {
            int n = corners.Count;
            for (int i = 0; i < n; i++)
            {
                var edgeFrom = corners[i].at;
                var edgeTo = corners[(i + 1) % n].at;
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1)
                    {
                        continue; // the last edge meets the first at a corner
                    }

                    if (Crosses(edgeFrom, edgeTo, corners[j].at, corners[(j + 1) % n].at))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Both edges cut the other's line, each within the other's span, each by a real rather than a grazing amount.</summary>
        private static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float lengthAb = (b - a).magnitude;
            float lengthCd = (d - c).magnitude;
            if (lengthAb < Hair || lengthCd < Hair)
            {
                return false;
            }

            float cAb = Cross(b - a, c - a) / lengthAb, dAb = Cross(b - a, d - a) / lengthAb;
            float aCd = Cross(d - c, a - c) / lengthCd, bCd = Cross(d - c, b - c) / lengthCd;
            // A true crossing needs strict sign changes beyond Hair on both segments, so touching
            // or collinear contact does not count.
            return (cAb > Hair && dAb < -Hair || cAb < -Hair && dAb > Hair) && (aCd > Hair && bCd < -Hair || aCd < -Hair && bCd > Hair);
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        private struct Corner { public Vector2 at; public int side; }

        private sealed class Sides
        {
            public Vector2[] Along;
            public Vector2[] In;
            public float[] Offset;
        }

        private sealed class Front
        {
            public List<Corner> Corners;
            public float In;
        }

        /// <summary>One face of the roof: which building edge it belongs to, where it lies, and how far it has risen at each end.</summary>
        public struct Piece
        {
            public int side;
            /// <summary>
            /// The corners run a, b, c, d round the face, with a-b at height low and d-c at height
            /// high.
            /// </summary>
            public Vector2 a, b, c, d;   // a, b at the low end; c above b and d above a at the high end
            public float low;            // the rise where the face begins
            public float high;           // and where it ends
        }
    }
}
