using System;

namespace LannoRex.Game
{
    // A 2D screen rectangle for placing labels.
    public readonly struct ScreenBox
    {
        public ScreenBox(float left, float top, float width, float height)
        {
            Left = left;
            Top = top;
            // Negative sizes are clamped to zero, so Right is never left of Left and Bottom is
            // never above Top.
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
        }

        public float Left { get; }
        public float Top { get; }
        public float Width { get; }
        public float Height { get; }
        public float Right { get { return Left + Width; } }
        public float Bottom { get { return Top + Height; } }

        // Whether the boxes, each grown by the margin, overlap.
        public bool Overlaps(ScreenBox other, float margin)
        {
            // Strict comparisons mean boxes that only touch, with margin 0, do not count as
            // overlapping.
            return Left - margin < other.Right && other.Left < Right + margin &&
                Top - margin < other.Bottom && other.Top < Bottom + margin;
        }

        // Whether the point lies within the radius of the box.
        public bool Near(float x, float y, float radius)
        {
            // For each axis this gives the gap to the box, or zero when the point is inside on
            // that axis.
            var dx = Math.Max(Math.Max(Left - x, 0), x - Right);
            var dy = Math.Max(Math.Max(Top - y, 0), y - Bottom);
            return dx * dx + dy * dy < radius * radius;
        }

        // Liang–Barsky: whether the segment from one point to another crosses
        // the box grown by the margin.
        public bool Crosses(float x0, float y0, float x1, float y1, float margin)
        {
            var left = Left - margin;
            var right = Right + margin;
            // Screen y grows downward; bottom and top here are just the small-y and large-y edges
            // of the grown box.
            var bottom = Top - margin;
            var top = Bottom + margin;
            var dx = x1 - x0;
            var dy = y1 - y0;
            // Parameter range of the segment inside the box so far.
            var tFrom = 0.0f;
            var tTo = 1.0f;
            return Clip(-dx, x0 - left, ref tFrom, ref tTo) &&
                Clip(dx, right - x0, ref tFrom, ref tTo) &&
                Clip(-dy, y0 - bottom, ref tFrom, ref tTo) &&
                Clip(dy, top - y0, ref tFrom, ref tTo);
        }

        static bool Clip(float p, float q, ref float from, ref float to)
        {
            const float Epsilon = 1e-6f;
            // A segment parallel to this edge stays inside only if its start is on the inner side,
            // that is q ≥ 0.
            if (Math.Abs(p) < Epsilon) return q >= 0;
            var r = q / p;
            if (p < 0)
            {
                // When p < 0 the segment is entering through this edge; an entry after the current
                // exit means the segment misses the box.
                if (r > to) return false;
                if (r > from) from = r;
            }
            else
            {
                if (r < from) return false;
                if (r < to) to = r;
            }
            return true;
        }
    }
}
