using System;

namespace LannoRex.Core
{
    /// <summary>Deciding what a plan's unmapped ground is.</summary>
    public static class SurveyLandscapes
    {
        public const double NearPlay = 70.0;
        /// <summary>Below this many trees within <see cref="NearPlay"/> of the playing corridor, per 100 m of that
        /// corridor, the ground is open; each point of a <c>TreeRow</c> near play counts as two trees.</summary>
        public const double OpenBelowTreesPer100m = 10.0;
        /// <summary>A usable canopy layer whose mean is below this percentage makes the ground open.</summary>
        public const double OpenBelowCanopyPercent = 1.5;

        /// <summary>Which landscape a survey should be played as.</summary>
        /// <remarks>A declared value is trusted.  Otherwise a usable canopy layer averaging under
        ///     <see cref="OpenBelowCanopyPercent"/> makes it open; a map without mapped trees is taken as tree-lined,
        ///     and one with them is judged by the woods and trees near the holes' lines.</remarks>
        public static SurveyLandscape Resolve(CourseSurvey survey)
        {
            if (survey == null) { return SurveyLandscape.TreeLined; }
            // Only an explicit TreeLined or Open counts as declared; any other value falls through
            // to being worked out.
            if (survey.landscape == SurveyLandscape.TreeLined || survey.landscape == SurveyLandscape.Open)
            {
                return survey.landscape;
            }
            if (survey.canopy != null && survey.canopy.IsUsable && survey.canopy.mean < OpenBelowCanopyPercent)
            {
                return SurveyLandscape.Open;
            }
            // With no mapped trees, an absence of trees proves nothing, so the fairways are
            // assumed to be lined.
            if (!survey.treesMapped) { return SurveyLandscape.TreeLined; }

            double[][] plays = new double[survey.holes.Count][];
            double corridor = 0.0;
            for (int i = 0; i < plays.Length; i++)
            {
                plays[i] = SurveyPoints.Parse(survey.holes[i] != null ? survey.holes[i].line : null);
                // Points are flat x,y pairs; each segment joins pair k-2,k-1 to pair k,k+1, and a
                // trailing odd value is ignored.
                for (int k = 2; k + 1 < plays[i].Length; k += 2)
                {
                    corridor += Math.Sqrt(
                        Square(plays[i][k] - plays[i][k - 2]) + Square(plays[i][k + 1] - plays[i][k - 1]));
                }
            }
            // Under a metre of corridor would make the trees-per-100 m rate meaningless or divide
            // by zero.
            if (corridor < 1.0) { return SurveyLandscape.TreeLined; }

            foreach (SurveyArea area in survey.areas)
            {
                if (area == null || area.kind != SurveyAreaKind.Woods) { continue; }
                double[] corners = SurveyPoints.Parse(area.outline);
                for (int k = 0; k + 1 < corners.Length; k += 2)
                {
                    // A single wood corner within NearPlay of any hole line makes the course
                    // tree-lined outright.
                    if (DistanceToLines(plays, corners[k], corners[k + 1]) < NearPlay) { return SurveyLandscape.TreeLined; }
                }
            }

            double[] treePoints = SurveyPoints.Parse(survey.trees);
            int trees = 0;
            for (int k = 0; k + 1 < treePoints.Length; k += 2)
            {
                if (DistanceToLines(plays, treePoints[k], treePoints[k + 1]) < NearPlay) { trees++; }
            }
            foreach (SurveyLine row in survey.lines)
            {
                if (row == null || row.kind != SurveyLineKind.TreeRow) { continue; }
                double[] points = SurveyPoints.Parse(row.points);
                for (int k = 0; k + 1 < points.Length; k += 2)
                {
                    trees += DistanceToLines(plays, points[k], points[k + 1]) < NearPlay ? 2 : 0;
                }
            }
            // For example, 12 trees along 150 m of corridor gives 12 / 1.5 = 8 per 100 m, which is
            // below 10, so the ground is open.
            bool treeLined = trees / (corridor / 100.0) >= OpenBelowTreesPer100m;
            return treeLined ? SurveyLandscape.TreeLined : SurveyLandscape.Open;
        }

        /// <summary>Distance from a point to the nearest of several polylines.</summary>
        private static double DistanceToLines(double[][] lines, double x, double y)
        {
            // With no segments at all the result is sqrt(MaxValue), which is never near play.
            double best = Double.MaxValue;
            foreach (double[] p in lines)
            {
                for (int k = 2; k + 1 < p.Length; k += 2)
                {
                    double x0 = p[k - 2];
                    double y0 = p[k - 1];
                    double dx = p[k] - x0;
                    double dy = p[k + 1] - y0;
                    double d2 = dx * dx + dy * dy;
                    // t is the projection onto the segment, clamped to 0..1; a zero-length segment
                    // is measured from its start.
                    double t = d2 > 1e-12 ? Math.Max(0.0, Math.Min(1.0, ((x - x0) * dx + (y - y0) * dy) / d2)) : 0.0;
                    best = Math.Min(best, Square(x0 + t * dx - x) + Square(y0 + t * dy - y));
                }
            }
            return Math.Sqrt(best);
        }

        private static double Square(double value) { return value * value; }
    }
}
