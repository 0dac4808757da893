using System;

namespace LannoRex.Core
{
    // The Inflatable Green's arches and its score. The score grades the miss at the landing by the
    // ring it falls in, each ring a share of the prize's radius.

    /// <summary>One measured ring, and what landing in it is worth.</summary>
    public readonly struct InflatableRing
    {
        public InflatableRing(double share, double tube, int points)
        {
            Share = share;
            Tube = tube;
            Points = points;
        }

        /// <summary>The ring's outer radius as a fraction of the green's.</summary>
        public double Share { get; }

        /// <summary>The measured tube diameter at this radius, in meters.</summary>
        public double Tube { get; }

        /// <summary>What a ball finishing in this ring is worth.</summary>
        public int Points { get; }
    }

    /// <summary>
    /// How the arches and rings are sized from the targeted radius.
    /// </summary>
    public static class InflatableLayout
    {
        /// <summary>
        /// The radius an arch span is hung from, scaled from the targeted radius:
        /// <c>min(4.5, targeted radius × 0.58)</c>.
        /// </summary>
        public static double ArchRadius(double targetRadius)
        {
            // The arch radius stops growing at 4.5 m; at a 10 m target it is 4.5 rather than 5.8.
            return Math.Min(4.5, targetRadius * 0.58);
        }

        /// <summary>The arch tube diameter: a floor plus a share of the targeted radius.</summary>
        public static double ArchTube(double targetRadius)
        {
            return 0.42 + targetRadius * 0.015;
        }

        /// <summary>How far the arches are set back, scaled from the targeted radius.</summary>
        public static double ArchSetBack(double targetRadius)
        {
            return targetRadius * 0.78;
        }

        /// <summary>
        /// The rings from the outside in: share of the radius, tube diameter and points.
        /// </summary>
        public static readonly InflatableRing[] Rings =
        {
            new InflatableRing(1.0, 0.32, 25),
            new InflatableRing(0.68, 0.28, 50),
            new InflatableRing(0.36, 0.23, 75),
            new InflatableRing(0.18, 0.18, 100),
        };
    }

    /// <summary>The points the Inflatable Green gives a landing, and the prize's radius.</summary>
    public static class InflatableScoring
    {
        /// <summary>
        /// The prize's radius: the green's own plus a meter and a half, never under four meters.
        /// </summary>
        public static double Radius(double greenRadiusMeters)
        {
            // A 2 m green gives a 4 m prize, not 3.5; a 6 m green gives 7.5 m.
            return Math.Max(4.0, greenRadiusMeters + 1.5);
        }

        /// <summary>
        /// One landing, in points. The ring is the smallest one holding the miss; anywhere the
        /// radius can be zero or the miss is not a number the ball scores nothing rather than
        /// reading a ring it is not in.
        /// </summary>
        public static int Points(double radiusMeters, double landingMissMeters)
        {
            if (radiusMeters <= 0 ||
                double.IsNaN(landingMissMeters) || double.IsInfinity(landingMissMeters))
            {
                return 0;
            }
            // A negative miss counts as zero.
            double share = Math.Max(0, landingMissMeters) / radiusMeters;
            int points = 0;
            foreach (var ring in InflatableLayout.Rings)
            {
                // The rings run from the outside in, so the last ring that holds the share wins,
                // and that ring is the smallest. The small tolerance lets a miss exactly on a
                // ring's edge count as inside it.
                if (share <= ring.Share + 1e-9)
                {
                    points = ring.Points;
                }
            }
            // A share above 1.0 is past the outer ring and scores nothing.
            return points;
        }
    }
}
