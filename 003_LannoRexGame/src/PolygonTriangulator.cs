/*
 * Splits a polygon outline into triangles and returns them as a flat list of outline indices,
 * three per triangle. Triangulate first walks the vertices counter-clockwise, taking the order
 * from SignedArea. It then clips one ear at a time from that shrinking order list, restarting the
 * search after each clip. When no corner passes IsEar, the corner spanning the least area is
 * clipped, so the loop keeps shrinking until three vertices remain.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Splits a simple polygon outline into triangles by clipping ears; where no
    /// ear is found the flattest corner is clipped instead.
    /// </summary>
    public static class PolygonTriangulator
    {
        public static int[] Triangulate(IList<Vector2> outline)
        {
            int count = outline.Count;
            // A simple polygon of n vertices yields n - 2 triangles, so this many indices are
            // reserved.
            List<int> triangles = new List<int>(Mathf.Max(0, count - 2) * 3);
            if (count < 3)
            {
                return triangles.ToArray();
            }

            List<int> order = new List<int>(count);
            // A non-negative area means the outline already runs counter-clockwise, and the ear
            // test below depends on that turn direction.
            if (SignedArea(outline) >= 0f)
            {
                for (int i = 0; i < count; i++)
                {
                    order.Add(i);
                }
            }
            else
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    order.Add(i);
                }
            }

            // This bounds the clipping passes even on degenerate outlines; once it runs out,
            // leftover vertices beyond three get no triangles.
            int guard = count * count + 16;
            while (order.Count > 3 && guard-- > 0)
            {
                bool clipped = false;
                for (int i = 0; i < order.Count; i++)
                {
                    int before = order[(i + order.Count - 1) % order.Count];
                    int at = order[i];
                    int after = order[(i + 1) % order.Count];
                    if (IsEar(outline, order, before, at, after))
                    {
                        Add(triangles, before, at, after);
                        order.RemoveAt(i);
                        clipped = true;
                        break;
                    }
                }
                if (clipped)
                {
                    continue;
                }

                // The fallback measures |cross| at each corner, which is twice its triangle's
                // area, and clips the smallest.
                int flattest = 0;
                float least = float.MaxValue;
                for (int i = 0; i < order.Count; i++)
                {
                    Vector2 a = outline[order[(i + order.Count - 1) % order.Count]];
                    Vector2 b = outline[order[i]];
                    Vector2 c = outline[order[(i + 1) % order.Count]];
                    float area = Mathf.Abs(Cross(b - a, c - a));
                    if (area < least)
                    {
                        least = area;
                        flattest = i;
                    }
                }
                Add(triangles,
                    order[(flattest + order.Count - 1) % order.Count],
                    order[flattest],
                    order[(flattest + 1) % order.Count]);
                order.RemoveAt(flattest);
            }

            if (order.Count == 3)
            {
                Add(triangles, order[0], order[1], order[2]);
            }
            return triangles.ToArray();
        }

        /// <summary>
        /// This is the shoelace sum. For the square (0,0),(1,0),(1,1),(0,1), the terms are 0, 0, 1
        /// and 1, so the area is 1, positive for counter-clockwise.
        /// </summary>
        public static float SignedArea(IList<Vector2> outline)
        {
            float area = 0f;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                area += outline[j].x * outline[i].y - outline[i].x * outline[j].y;
            }
            return area * 0.5f;
        }

        /// <summary>
        /// Indices are written as a, c, b, the reverse of the walk order. For that square, the
        /// first ear (3,0,1) is stored as 3,1,0.
        /// </summary>
        private static void Add(List<int> triangles, int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(c);
            triangles.Add(b);
        }

        private static bool IsEar(IList<Vector2> outline, List<int> order, int before, int at, int after)
        {
            Vector2 a = outline[before];
            Vector2 b = outline[at];
            Vector2 c = outline[after];
            // The corner must turn left by more than a tiny margin. Straight and reflex corners
            // are never ears.
            if (Cross(b - a, c - b) <= 1e-9f)
            {
                return false;
            }
            foreach (int index in order)
            {
                if (index == before || index == at || index == after)
                {
                    continue;
                }
                Vector2 p = outline[index];
                // The test is inclusive, so a vertex lying on the triangle's edge also blocks the
                // ear.
                if (Cross(b - a, p - a) >= 0f && Cross(c - b, p - b) >= 0f && Cross(a - c, p - c) >= 0f)
                {
                    return false;
                }
            }
            return true;
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }
    }
}
