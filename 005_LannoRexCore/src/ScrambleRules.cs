namespace LannoRex.Core
{
    /// <summary>
    /// Scramble: every player drives, the best drive is chosen, and
    /// the whole team plays its next shot from where that ball lies.
    /// </summary>
    public static class ScrambleRules
    {
        /// <summary>The ball a player's drive came to rest as.</summary>
        public struct Ball
        {
            public bool Holed;
            public int Strokes;
            /// <summary>The ball's own distance to the flag, or NaN for one off the course.</summary>
            public double ToHole;
        }

        /// <summary>
        /// The players in the order <see cref="Compare"/> ranks them: the best drive first. The
        /// sort is stable — a tie on every count keeps tee order, on every hole.
        /// </summary>
        public static int[] Ranking(System.Collections.Generic.IReadOnlyList<Ball> balls)
        {
            if (balls == null) throw new System.ArgumentNullException("balls");
            var order = new System.Collections.Generic.List<int>(balls.Count);
            for (var i = 0; i < balls.Count; i++) order.Add(i);
            // Insertion sort, since it is stable.
            for (var i = 1; i < order.Count; i++)
            {
                var t = order[i];
                var j = i - 1;
                // The strict "> 0" never moves equal balls past each other, and that is what keeps
                // tee order on ties.
                while (j >= 0 && Compare(balls[order[j]], balls[t]) > 0) { order[j + 1] = order[j]; j--; }
                order[j + 1] = t;
            }
            return order.ToArray();
        }

        /// <summary>
        /// Negative when <paramref name="a"/> is the better drive: holed before unholed, fewer
        /// strokes, then nearer the flag. A holed ball's distance to the hole is nothing.
        /// </summary>
        public static int Compare(Ball a, Ball b)
        {
            if (a.Holed != b.Holed) return a.Holed ? -1 : 1;
            if (a.Strokes != b.Strokes) return a.Strokes < b.Strokes ? -1 : 1;
            // Two holed balls with the same strokes tie, whatever distance they report.
            if (a.Holed) return 0;
            // A ball off the course ranks behind every ball that has a distance.
            var ah = double.IsNaN(a.ToHole) ? double.MaxValue : a.ToHole;
            var bh = double.IsNaN(b.ToHole) ? double.MaxValue : b.ToHole;
            return ah.CompareTo(bh);
        }
    }
}
