using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Finds the relief a ball may take: from a penalty area, for an unplayable ball, off the cart path,
    /// and the fairway drop after out of bounds.
    /// </summary>
    public static class Drops
    {
        /// <summary>Meters, one club length.</summary>
        public const double ClubLength = 1.143;

        /// <summary>Meters, two club lengths: lateral relief and unplayable-ball relief.</summary>
        public const double TwoClubLengthsMeters = 2.286;

        /// <summary>Meters, dry ground wanted around a drop at first.</summary>
        public const double WaterClearance = 1.0;

        /// <summary>Meters, dry ground wanted around a drop when the first clearance finds nothing.</summary>
        public const double LeastWaterClearance = 0.3;

        /// <summary>Meters, ground clear of the cart path wanted around a drop off the path.</summary>
        public const double StanceClearance = 0.6;

        /// <summary>Meters, clearance from a tree trunk.</summary>
        public const double TrunkClearance = 0.35;

        /// <summary>Meters, how far back along the hole line relief is searched.</summary>
        public const double LineReach = 80.0;

        /// <summary>Meters, how far back along the hole line an unplayable ball's relief is searched.</summary>
        public const double UnplayableLineReach = 60.0;

        /// <summary>Meters, how far past the first usable spot the back line is searched for a clear fairway spot.</summary>
        public const double FairwayWithin = 15.0;

        /// <summary>Meters, how far from the ball relief from the cart path is searched.</summary>
        public const double PathReach = 25.0;

        private const double Grid = 0.2;
        private const double LineStep = 0.5;
        private const double Slack = 1e-6;

        /// <summary>Penalty strokes for the fairway drop.</summary>
        public const int FairwayDropPenalty = 2;

        /// <summary>Meters, how far from the ball the fairway reference point is searched.</summary>
        public const double FairwayReach = 150.0;

        /// <summary>Meters, how far beyond the ball's distance from the hole the dropping area is searched.</summary>
        public const double FairwayDropReach = 60.0;

        private const double FairwayStep = 1.0; // meters, ring step of the reference point search
        private const double AreaStep = 0.5;    // search step inside the dropping area
        private const double CrownMeters = 7.5; // score added to a spot under a crown
        private const double FairwayEdgeMeters = 3; // score added to a fairway spot on the fairway's edge

        /// <summary>Meters, the ring checked around a spot for the edge of the fairway.</summary>
        private const double EdgeReach = 0.6;

        /// <summary>
        /// The last point of the flight that is not in the water, refined by bisection towards the
        /// next point. <paramref name="isWater"/> tells whether a point is in the water.
        /// </summary>
        public static Vec3 CrossingPoint(IReadOnlyList<TrajectoryPoint> points, Vec3 start, Func<double, double, bool> isWater)
        {
            // Missing or empty inputs fall back to the start.
            if (points == null || points.Count == 0 || isWater == null) return start;
            // i = −1 stands for the start, so the start is tried last. If the start is also in
            // water, it is returned anyway.
            for (int i = points.Count - 1; i >= -1; i--)
            {
                Vec3 outside = i >= 0 ? points[i].Position : start;
                if (!isWater(outside.X, outside.Z))
                {
                    // When the final point is dry, there is no wet point beyond it to bisect
                    // towards.
                    if (i == points.Count - 1) return outside;
                    Vec3 beyond = points[i + 1].Position;
                    // 14 halvings shrink the gap 16384 times. A 2 m segment ends within about 0.12
                    // mm of the edge, always on the dry side.
                    for (int step = 0; step < 14; step++) // bisect towards the water's edge
                    {
                        Vec3 mid = Vec3.Lerp(outside, beyond, 0.5);
                        if (isWater(mid.X, mid.Z)) beyond = mid; else outside = mid;
                    }
                    return outside;
                }
            }
            return start;
        }

        /// <summary>
        /// The relief for a ball in a penalty area: lateral within two club lengths of where it crossed
        /// (red marking only), back on the line, or replay; one penalty stroke each.
        /// </summary>
        public static ReliefOffer ForPenaltyArea(PenaltyAreaMarking marking, Vec3 rest, Vec3 crossing, Vec3 lastStroke,
            bool fromTee, Vec3 hole, DropGround ground)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            var options = new List<DropOption>(3);

            Vec3 entered = ground.OnGround(crossing.X, crossing.Z);
            if (marking == PenaltyAreaMarking.Red)
            {
                // The lateral spot is kept no nearer the hole than where the ball crossed, which
                // is also the center.
                Vec3? staying = BestInArea(ground, entered, TwoClubLengthsMeters, entered, hole, Place.General, dryMargin: true, crownWeight: 0.5, away: false);
                if (staying != null) options.Add(Option(ground, DropKind.Lateral, (Vec3)staying, 1));
            }

            // Back on the line starts half a meter behind the crossing point.
            Vec3? backOn = BackOnTheLine(ground, entered, hole, from: 0.5, reach: LineReach, Place.General, dryMargin: true);
            if (backOn != null) options.Add(Option(ground, DropKind.BackOnTheLine, (Vec3)backOn, 1));

            options.Add(Replay(ground, lastStroke, fromTee));

            // FirstOf falls back to index 0 when no wanted kind exists. Replay is always added
            // last, so a list holding only replay recommends it.
            int recommended = marking == PenaltyAreaMarking.Red
                ? FirstOf(options, DropKind.Lateral, DropKind.BackOnTheLine)
                : FirstOf(options, DropKind.BackOnTheLine);
            return new ReliefOffer(ReliefSituation.PenaltyArea, marking, rest, entered, options, recommended);
        }

        /// <summary>
        /// The relief for an unplayable ball: within two club lengths, back on the line, or replay;
        /// one penalty stroke for any of them.
        /// </summary>
        public static ReliefOffer ForUnplayable(Vec3 ball, Vec3 lastStroke, bool fromTee, Vec3 hole, DropGround ground)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            Vec3 where = ground.OnGround(ball.X, ball.Z);
            // A ball in a bunker keeps its relief in the bunker.
            Place place = ground.SurfaceAt(where.X, where.Z) == SurfaceType.Bunker ? Place.Bunker : Place.General;

            var options = new List<DropOption>(3);
            // Within two club lengths, the spot farthest from the ball is preferred, and a crown
            // costs more than one rank of lie.
            Vec3? lateral = BestInArea(ground, where, TwoClubLengthsMeters, where, hole, place, dryMargin: false, crownWeight: 1.5, away: true);
            if (lateral != null) options.Add(Option(ground, DropKind.TwoClubLengths, (Vec3)lateral, 1));

            Vec3? backOn = BackOnTheLine(ground, where, hole, ClubLength, UnplayableLineReach, place, dryMargin: false);
            if (backOn != null) options.Add(Option(ground, DropKind.BackOnTheLine, (Vec3)backOn, 1));

            options.Add(Replay(ground, lastStroke, fromTee));
            return new ReliefOffer(ReliefSituation.Unplayable, PenaltyAreaMarking.Red, where, where, options,
                FirstOf(options, DropKind.TwoClubLengths, DropKind.BackOnTheLine));
        }

        /// <summary>
        /// The relief for a ball at rest on the cart path: the best spot within a club length of the
        /// nearest point of complete relief, no nearer the hole, clear of the path, taken without
        /// penalty, next to playing it as it lies. None when the ball is not on the path or no such
        /// spot is found.
        /// </summary>
        public static ReliefOffer ForPath(Vec3 ball, Vec3 hole, DropGround ground)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            Vec3 where = ground.OnGround(ball.X, ball.Z);
            if (ground.SurfaceAt(where.X, where.Z) != SurfaceType.CartPath) return null;

            Vec3? reliefPoint = NearestPointOfCompleteRelief(ground, where, hole);
            if (reliefPoint == null) return null; // no relief within reach: played as it lies

            Vec3? spot = BestInArea(ground, (Vec3)reliefPoint, ClubLength, (Vec3)reliefPoint, hole,
                Place.OffThePath, dryMargin: false, crownWeight: 0.5, away: false);
            // If no spot within a club length of the relief point passes, there is no offer, as
            // when the ball is off the path.
            if (spot == null) return null;

            var options = new List<DropOption>();
            options.Add(Option(ground, DropKind.FreeRelief, (Vec3)spot, 0));
            // Playing it as it lies keeps the ball's ground spot and the cart path lie.
            options.Add(new DropOption(DropKind.AsItLies, where, 0, SurfaceType.CartPath));
            // Index 0, the free relief, is always recommended.
            return new ReliefOffer(ReliefSituation.Path, PenaltyAreaMarking.Red, where, (Vec3)reliefPoint, options, defaultIndex: 0);
        }

        /// <summary>
        /// The nearest spot off the cart path, no nearer the hole, searched on growing rings around the
        /// ball up to <see cref="PathReach"/>; on the first ring that has any, the one nearest the hole.
        /// </summary>
        public static Vec3? NearestPointOfCompleteRelief(DropGround ground, Vec3 ball, Vec3 hole)
        {
            double toHole = Flat(ball, hole);
            for (double radius = Grid; radius <= PathReach + Slack; radius += Grid)
            {
                // At least 16 samples, else about one per 0.2 m of circumference. At 0.2 m that
                // would be 7, so 16 are used; at 25 m it is 786.
                int samples = Math.Max(16, (int)Math.Ceiling(2 * Math.PI * radius / Grid));
                Vec3? nearest = null;
                double nearestToHole = double.MaxValue;
                for (int i = 0; i < samples; i++)
                {
                    double angle = 2 * Math.PI * i / samples;
                    double cx = ball.X + Math.Sin(angle) * radius;
                    double cz = ball.Z + Math.Cos(angle) * radius;
                    double was = FlatTo(cx, cz, hole);
                    // Spots level with the ball's own distance pass thanks to the 1e-6 slack.
                    if (was + Slack < toHole) continue;
                    if (!Allowed(ground, cx, cz, hole, Place.OffThePath)) continue;
                    // On each ring the allowed spot nearest the hole wins, which is the one
                    // closest to the ball's own distance from the hole.
                    if (was >= nearestToHole) continue;
                    nearestToHole = was;
                    nearest = ground.OnGround(cx, cz);
                }
                // Rings grow by 0.2 m, so the first ring with any allowed spot gives the nearest
                // relief to within that step.
                if (nearest != null) return nearest;
            }
            return null;
        }

        /// <summary>Whether a spot on a green is cut off from the hole by other ground along the straight line, so lies on another green.</summary>
        public static bool OnAnotherGreen(DropGround ground, double x, double z, Vec3 hole)
        {
            if (ground.SurfaceAt(x, z) != SurfaceType.Green) return false;
            // Only points strictly between hole and spot are tested, at most 0.5 m apart. A spot
            // within 0.5 m of the hole has none, so it never counts as another green.
            int steps = (int)Math.Ceiling(FlatTo(x, z, hole) / AreaStep);
            for (int i = 1; i < steps; i++)
            {
                double f = i / (double)steps;
                if (ground.SurfaceAt(hole.X + (x - hole.X) * f, hole.Z + (z - hole.Z) * f) != SurfaceType.Green) return true;
            }
            return false;
        }

        static DropOption Option(DropGround ground, DropKind kind, Vec3 spot, int penalty)
            => new DropOption(kind, spot, penalty, ground.SurfaceAt(spot.X, spot.Z));

        static DropOption Replay(DropGround ground, Vec3 lastStroke, bool fromTee)
        {
            // The replay spot is set on the ground and keeps whether the last stroke was from the
            // tee.
            Vec3 at = ground.OnGround(lastStroke.X, lastStroke.Z);
            return new DropOption(DropKind.Replay, at, 1, ground.SurfaceAt(at.X, at.Z), fromTee);
        }

        private static int FirstOf(List<DropOption> options, params DropKind[] wanted)
        {
            foreach (var kind in wanted)
            {
                int index = options.FindIndex(o => o.Kind == kind);
                if (index >= 0) return index;
            }
            return 0;
        }

        /// <summary>
        /// The best spot within <paramref name="radius"/> of the center, no nearer the hole than the
        /// reference: allowed ground, clear of water, best lie first, off a crown, then nearest the
        /// center (or farthest from it when <paramref name="away"/>). With a dry margin the larger
        /// clearance is tried first, then the smaller one.
        /// </summary>
        private static Vec3? BestInArea(DropGround ground, Vec3 center, double radius, Vec3 reference, Vec3 hole,
            Place place, bool dryMargin, double crownWeight, bool away)
        {
            double referenceToHole = Flat(reference, hole);
            // With a dry margin, 1 m of dry ground is required first, and 0.3 m only if no spot
            // passes. Without one, the single margin of zero skips the water check.
            foreach (double margin in dryMargin ? new[] { 1.0, LeastWaterClearance } : new[] { 0.0 })
            {
                Vec3? best = null;
                double bestScore = double.MaxValue;
                // Two club lengths give 11 cells each way: a 23 × 23 grid clipped to the circle.
                int cells = (int)Math.Floor(radius / Grid);
                for (int i = -cells; i <= cells; i++)
                for (int k = -cells; k <= cells; k++)
                {
                    double dx = k * Grid, dz = i * Grid;
                    double dist = Math.Sqrt(dx * dx + dz * dz);
                    if (dist > radius + Slack) continue;
                    double x = center.X + dx, z = center.Z + dz;
                    if (FlatTo(x, z, hole) + Slack < referenceToHole) continue;
                    if (!Allowed(ground, x, z, hole, place)) continue;
                    if (!DryRound(ground, x, z, margin)) continue;
                    var lay = ground.SurfaceAt(x, z);
                    int rank = Rank(lay, place);
                    // The distance term stays under 0.003 for a two club length radius (2.286 ×
                    // 0.001), so it only orders spots of equal rank and crown. With a crown weight
                    // of 0.5, a crowned spot still beats a clear one a rank worse. With 1.5 the
                    // clear spot wins: clear rough scores 1, crowned fairway 1.5.
                    double score = rank + (ground.UnderCrown(x, z) ? crownWeight : 0) + (away ? radius - dist : dist) * 0.001;
                    // Ties keep the first spot in scan order: lowest z offset first, then lowest x
                    // offset.
                    if (score >= bestScore) continue;
                    bestScore = score;
                    best = ground.OnGround(x, z);
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// Where "back on the line" lies: walking back from the reference along the line from the hole,
        /// from <paramref name="from"/> to <paramref name="reach"/>. The first clear fairway spot within
        /// <see cref="FairwayWithin"/> of the first usable spot wins; failing that the first clear
        /// fairway-or-rough spot, then the first fairway-or-rough spot, then the first usable spot.
        /// </summary>
        private static Vec3? BackOnTheLine(DropGround ground, Vec3 reference, Vec3 hole, double from, double reach,
            Place place, bool dryMargin)
        {
            Vec3 back = (reference - hole).Horizontal;
            // A reference on the hole has no line to walk back on, so no back-on-the-line option
            // is offered.
            if (back.Magnitude < Slack) return null;
            back = back.Normalized;

            Vec3? safe = null;          // first clear spot on the best lie, close to the first usable spot
            Vec3? fairway = null;       // first spot on fairway or rough
            Vec3? beyondFairway = null; // first spot on fairway or rough not under a crown
            Vec3? furthest = null;      // first usable spot at all
            double anchor = double.NaN; // distance of the first usable spot
            for (double d = from; d <= reach + Slack; d += LineStep)
            {
                double x = reference.X + back.X * d, z = reference.Z + back.Z * d;
                // Only the 1 m clearance is tried here; there is no second try with the smaller
                // one.
                if (!Allowed(ground, x, z, hole, place) || !DryRound(ground, x, z, dryMargin ? 1.0 : 0.0))
                {
                    // A ball in a bunker stays in it: the walk stops where the line leaves the bunker.
                    if (place != Place.Bunker || ground.SurfaceAt(x, z) == SurfaceType.Bunker) continue;
                    break;
                }
                if (double.IsNaN(anchor)) anchor = d;
                Vec3 spot = ground.OnGround(x, z);
                var lay = ground.SurfaceAt(x, z);
                int rank = Rank(lay, place);
                bool bareGround = !ground.UnderCrown(x, z);
                furthest ??= spot;
                if (rank <= 1) fairway ??= spot;
                if (rank <= 1 && bareGround) beyondFairway ??= spot;
                // For a bunker ball, Rank gives 0 only to sand and 3 to anything else, so here
                // both "best lie" and "fairway or rough" mean sand.
                if (rank == 0 && bareGround && d <= anchor + FairwayWithin) safe ??= spot;
                // The walk stops once a clear best-lie spot is found, or once a clear
                // fairway-or-rough spot is held and the walk is more than FairwayWithin past the
                // first usable spot. Otherwise it runs to the reach: 160 steps for 0.5 to 80 m.
                if (safe != null || (beyondFairway != null && d > anchor + FairwayWithin)) break;
            }
            return safe ?? beyondFairway ?? fairway ?? furthest;
        }

        /// <summary>Whether a ball may be dropped on this spot: the surface suits the place, in bounds, away from trunks.</summary>
        private static bool Allowed(DropGround ground, double x, double z, Vec3 hole, Place place)
        {
            var lay = ground.SurfaceAt(x, z);
            // Off the path, only grass with 0.6 m of path-free ground around it passes, so the
            // stance is off the path too. Elsewhere a green passes unless it is cut off from the
            // hole.
            bool surfaceOk = place switch
            {
                Place.Bunker => lay == SurfaceType.Bunker,
                Place.OffThePath => lay is SurfaceType.Fairway or SurfaceType.Rough or SurfaceType.Native
                    && Clear(ground, x, z, SurfaceType.CartPath, StanceClearance),
                _ => lay != SurfaceType.Water && lay != SurfaceType.Bunker && lay != SurfaceType.CartPath
                    && (lay != SurfaceType.Green || !OnAnotherGreen(ground, x, z, hole)),
            };
            return surfaceOk && ground.InBounds(x, z) && !ground.NearTrunk(x, z);
        }

        /// <summary>No water within the clearance around the spot; a clearance of zero always passes.</summary>
        private static bool DryRound(DropGround ground, double x, double z, double clearance)
        {
            return clearance <= 0 || Clear(ground, x, z, SurfaceType.Water, clearance);
        }

        /// <summary>True when no sample on the rings at half and the whole radius around the spot is of the given surface.</summary>
        private static bool Clear(DropGround ground, double x, double z, SurfaceType surface, double radius)
        {
            // 24 samples: 12 on each ring, 30° apart. For a 1 m clearance the rings are at 0.5 m
            // and 1 m, with samples about 0.52 m apart on the outer ring.
            for (int ring = 1; ring <= 2; ring++)
            {
                double r = radius * 0.5 * ring;
                for (int i = 0; i < 12; i++)
                {
                    double angle = 2 * Math.PI * i / 12.0;
                    if (ground.SurfaceAt(x + Math.Sin(angle) * r, z + Math.Cos(angle) * r) == surface) return false;
                }
            }
            return true;
        }

        /// <summary>Lower ranks are better lies: in a bunker only sand counts, elsewhere tee, fairway and green before rough before native.</summary>
        private static int Rank(SurfaceType surface, Place place)
        {
            if (place == Place.Bunker)
                return surface == SurfaceType.Bunker ? 0 : 3;
            return surface switch
            {
                SurfaceType.Tee or SurfaceType.Fairway or SurfaceType.Green => 0,
                SurfaceType.Rough => 1,
                SurfaceType.Native => 2,
                _ => 3,
            };
        }

        private static double Flat(Vec3 a, Vec3 b) => FlatTo(a.X, a.Z, b);
        private static double FlatTo(double x, double z, Vec3 to)
        {
            double dx = x - to.X, dz = z - to.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// The relief for out of bounds: the fairway drop for two penalty strokes, or replay; the one
        /// with fewer expected strokes is recommended. None when no fairway drop spot is found.
        /// </summary>
        public static ReliefOffer ForOutOfBounds(Vec3 rest, Vec3 crossing, Vec3 lastStroke, bool fromTee,
            Vec3 hole, DropGround ground, Func<double, double, bool> ofThisHole, double handicap)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            Vec3 where = ground.OnGround(crossing.X, crossing.Z);

            FairwayDropArea? fairwayArea = FairwayDropAreaFor(ground, where, hole, ofThisHole);
            Vec3? fairway = fairwayArea is FairwayDropArea area ? BestInFairwayDropArea(ground, area) : null;
            // Without a fairway drop spot there is no offer at all, not even replay.
            if (fairway == null) return null;

            var options = new List<DropOption>(2)
            {
                Option(ground, DropKind.FairwayDrop, (Vec3)fairway, 2),
                Replay(ground, lastStroke, fromTee),
            };
            // A missing handicap counts as 18.
            handicap = double.IsNaN(handicap) ? 18 : handicap;
            // Ties go to replay, index 1.
            int recommended = ExpectedAfter(options[0], hole, handicap) < ExpectedAfter(options[1], hole, handicap)
                ? 0 : 1;
            return new ReliefOffer(ReliefSituation.OutOfBounds, PenaltyAreaMarking.Red, rest, where, options, recommended);
        }

        /// <summary>The penalty plus the strokes a golfer of this handicap is expected to need from the option's spot and lie.</summary>
        public static double ExpectedAfter(DropOption option, Vec3 hole, double handicap)
        {
            double toHole = FlatTo(option.Spot.X, option.Spot.Z, hole);
            return option.Penalty + OpponentStrokes.Expected(toHole, option.Lie, handicap, option.TeedUp);
        }

        /// <summary>
        /// The fairway dropping area for a ball reference point: none when the ball is within a club
        /// length of the hole or no fairway reference point is found.
        /// </summary>
        public static FairwayDropArea? FairwayDropAreaFor(DropGround ground, Vec3 ballReference, Vec3 hole, Func<double, double, bool> ofThisHole)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            // A ball within one club length of the hole gets no area.
            if (Flat(ballReference, hole) < ClubLength) return null;

            Vec3? fairway = FairwayReferencePoint(ground, ballReference, hole, ofThisHole);
            return fairway is Vec3 fairway1 ? new FairwayDropArea(hole, ground.OnGround(ballReference.X, ballReference.Z), fairway1) : (FairwayDropArea?)null;
        }

        /// <summary>
        /// The fairway (or tee) spot nearest the ball that is no nearer the hole, in bounds and, when
        /// given, of this hole: the ball's own spot if it qualifies, else found on growing rings and
        /// then refined on a fine grid.
        /// </summary>
        public static Vec3? FairwayReferencePoint(DropGround ground, Vec3 ballReference, Vec3 hole, Func<double, double, bool> ofThisHole)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            double fromHole = Flat(ballReference, hole);

            // The 1e-6 slack lets points level with the ball's distance qualify. With no
            // ofThisHole given, any hole's fairway counts.
            bool Fairway(double x, double z)
                => (ground.SurfaceAt(x, z) is SurfaceType.Fairway or SurfaceType.Tee)
                && FlatTo(x, z, hole) + Slack >= fromHole // the reference point is no nearer the hole
                && ground.InBounds(x, z)
                && (ofThisHole == null || ofThisHole(x, z));

            // The ball's own spot wins outright when it qualifies, skipping the search.
            if (Fairway(ballReference.X, ballReference.Z)) return ground.OnGround(ballReference.X, ballReference.Z);
            double bx = 0, bz = 0;
            bool any = false;
            // Rings run from 1 m in 1 m steps up to 150 m and stop at the first ring with a hit.
            // On that ring the sample nearest the hole wins.
            for (double radius = 1.0; radius <= FairwayReach + Slack && !any; radius += FairwayStep)
            {
                // About one sample per meter of circumference, at least 8: 7 at 1 m, so 8 are
                // used; 943 at 150 m.
                int samples = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * radius / FairwayStep));
                double nearest = double.MaxValue;
                for (int i = 0; i < samples; i++)
                {
                    double angle = 2 * Math.PI * i / samples;
                    double x = ballReference.X + Math.Sin(angle) * radius, z = ballReference.Z + Math.Cos(angle) * radius;
                    if (!Fairway(x, z)) continue;
                    double h = FlatTo(x, z, hole);
                    if (h >= nearest) continue;
                    nearest = h; bx = x; bz = z; any = true;
                }
            }
            if (!any) return null;

            double gx = bx, gz = bz;
            double gap = FlatTo(bx, bz, ballReference);
            // The ring step can leave up to a meter of slack. Each pass scans ±1 m in 0.1 m steps
            // for a qualifying point strictly nearer the ball and recentres there. The refinement
            // stops after 12 passes or the first pass with no gain.
            for (int pass = 0; pass < 12; pass++)
            {
                double cx = gx, cz = gz; bool improved = false;
                for (int i = -10; i <= 10; i++)
                for (int k = -10; k <= 10; k++)
                {
                    double x = cx + k * 0.1, z = cz + i * 0.1;
                    double d = FlatTo(x, z, ballReference);
                    if (d >= gap - 1e-9 || !Fairway(x, z)) continue;
                    gap = d; gx = x; gz = z; improved = true;
                }
                if (!improved) break;
            }
            return ground.OnGround(gx, gz);
        }

        /// <summary>
        /// The best spot in the fairway dropping area: nearest the hole, fairway before rough before
        /// native grass, off a crown and off the fairway's edge, clear of water (the larger clearance first).
        /// </summary>
        private static Vec3? BestInFairwayDropArea(DropGround ground, FairwayDropArea area)
        {
            Vec3 hole = area.Hole;
            double hx = hole.X, hz = hole.Z;
            double fromHole = area.FromHole;
            // Bearings are measured from +Z towards +X, matching sine for X and cosine for Z when
            // points are placed below.
            double ballBearing = Math.Atan2(area.BallReference.X - hx, area.BallReference.Z - hz);
            // The angle from the ball's line to the fairway line is wrapped into −π..π, so the arc
            // goes the short way round and its sign picks the side.
            double fairwayBearing = Math.IEEERemainder(Math.Atan2(area.FairwayReference.X - hx, area.FairwayReference.Z - hz) - ballBearing, 2 * Math.PI);
            double side = fairwayBearing >= 0 ? 1 : -1;

            for (int pass = 0; pass < 2; pass++)
            {
                // The 1 m water clearance comes first, then 0.3 m if nothing passes.
                double margin = pass == 0 ? WaterClearance : LeastWaterClearance;
                Vec3? best = null;
                double bestScore = double.MaxValue;

                for (double depth = fromHole; depth <= fromHole + FairwayDropReach + Slack; depth += AreaStep)
                {
                    // Every spot at this depth lies exactly depth from the hole, so its first
                    // score term is depth − fromHole and every other term is zero or more. Once
                    // that term alone exceeds the best score, no deeper spot can beat it, so the
                    // sweep ends.
                    if (depth - fromHole > bestScore) break; // nothing out here can score better
                    // This is the angle at which a point two club lengths off the line sits at
                    // this depth: at 20 m, asin(0.1143) ≈ 0.115 rad. Depths under two club lengths
                    // cap it at π/2. The extra 1e-3 rad keeps the strip edges inside the sweep.
                    double half = Math.Asin(Math.Min(1.0, TwoClubLengthsMeters / Math.Max(depth, TwoClubLengthsMeters))) + 1e-3;
                    // The sweep starts two club lengths beyond the ball's line, on the side away
                    // from the fairway, and ends two club lengths beyond the fairway line.
                    double first = ballBearing - side * half, last = ballBearing + fairwayBearing + side * half;
                    double arc = Math.Abs(last - first);
                    // About one sample per 0.5 m of arc. At least one step, so both ends are
                    // always tried.
                    int steps = Math.Max(1, (int)Math.Ceiling(arc * depth / AreaStep));
                    for (int k = 0; k <= steps; k++)
                    {
                        double bearing = first + (last - first) * k / steps;
                        double x = hx + Math.Sin(bearing) * depth, z = hz + Math.Cos(bearing) * depth;
                        if (!area.Contains(x, z)) continue;
                        if (!InTheGeneralArea(ground, x, z)) continue;
                        if (!DryRound(ground, x, z, margin)) continue;

                        var lay = ground.SurfaceAt(x, z);
                        int rank = lay == SurfaceType.Fairway ? 0 : lay == SurfaceType.Rough ? 1 : 2; // fairway first, native last
                        // Scores are in meters behind the ball's distance. A rough spot beats a
                        // fairway spot only if it is more than FairwayWithin (15 m) nearer; a
                        // crown costs 7.5 m and a fairway edge 3 m. For example, a fairway spot on
                        // the edge 2 m back scores 5 and beats a clear rough spot level with the
                        // ball, which scores 15. The last term only settles near ties, towards the
                        // fairway reference point.
                        double score = (FlatTo(x, z, hole) - fromHole) + rank * FairwayWithin
                                     + (ground.UnderCrown(x, z) ? CrownMeters : 0)
                                     + (rank == 0 && OnTheFairwaysEdge(ground, x, z) ? FairwayEdgeMeters : 0)
                                     + FlatTo(x, z, area.FairwayReference) * 1e-3;
                        if (score >= bestScore) continue;
                        bestScore = score;
                        best = ground.OnGround(x, z);
                    }
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>True when some point on a ring around the spot is not fairway.</summary>
        private static bool OnTheFairwaysEdge(DropGround ground, double x, double z)
        {
            const int samples = 8;
            for (int i = 0; i < samples; i++)
            {
                double angle = 2 * Math.PI * i / samples;
                if (ground.SurfaceAt(x + Math.Sin(angle) * EdgeReach, z + Math.Cos(angle) * EdgeReach) != SurfaceType.Fairway)
                    return true;
            }
            return false;
        }

        /// <summary>Fairway, rough or native grass, in bounds and away from trunks.</summary>
        private static bool InTheGeneralArea(DropGround ground, double x, double z)
        {
            var lay = ground.SurfaceAt(x, z);
            return (lay is SurfaceType.Fairway or SurfaceType.Rough or SurfaceType.Native)
                && ground.InBounds(x, z) && !ground.NearTrunk(x, z);
        }

        private enum Place
        {
            General = 0,
            Bunker = 1,
            OffThePath = 2,
        }
    }

    /// <summary>
    /// The fairway dropping area: no nearer the hole than the ball reference point, between the line
    /// from the hole through the ball reference point and the line through the fairway reference
    /// point, widened by two club lengths on the outer side of each line. When both lines coincide it
    /// is a strip two club lengths either side of that line.
    /// </summary>
    public readonly struct FairwayDropArea
    {
        private const double Slack = 1e-6;
        private readonly double bx;
        private readonly double bz;
        private readonly double fx;
        private readonly double fz;
        private readonly double side;
        private readonly bool oneLine;

        public FairwayDropArea(Vec3 hole, Vec3 ballReference, Vec3 fairwayReference)
        {
            Hole = hole;
            BallReference = ballReference;
            FairwayReference = fairwayReference;
            double ballX = ballReference.X - hole.X, ballZ = ballReference.Z - hole.Z;
            double fairwayX = fairwayReference.X - hole.X, fairwayZ = fairwayReference.Z - hole.Z;
            double ballDistance = Math.Sqrt(ballX * ballX + ballZ * ballZ);
            double fairwayDistance = Math.Sqrt(fairwayX * fairwayX + fairwayZ * fairwayZ);
            FromHole = ballDistance;
            // A ball on the hole takes the +Z line.
            bx = ballDistance > Slack ? ballX / ballDistance : 0;
            bz = ballDistance > Slack ? ballZ / ballDistance : 1;
            fx = fairwayDistance > Slack ? fairwayX / fairwayDistance : bx; // a reference point on the hole takes the ball's line
            fz = fairwayDistance > Slack ? fairwayZ / fairwayDistance : bz;
            double crossSine = bx * fz - bz * fx;
            // Lines pointing opposite ways do not count as one line: the strip case needs both a
            // near-zero cross product and a positive dot product.
            oneLine = Math.Abs(crossSine) < 1e-9 && bx * fx + bz * fz > 0;
            side = crossSine >= 0 ? 1 : -1;             // which flank of the ball's line the fairway reference point is on
        }

        public Vec3 Hole { get; }
        public Vec3 BallReference { get; }
        public Vec3 FairwayReference { get; }

        /// <summary>How far the ball reference point is from the hole.</summary>
        public double FromHole { get; }

        public bool Contains(double x, double z)
        {
            double dx = x - Hole.X, dz = z - Hole.Z;
            if (Math.Sqrt(dx * dx + dz * dz) + Slack < FromHole) return false; // nothing closer to the hole
            double along = bx * dx + bz * dz;                           // along the ball's line
            double fromLine = (bx * dz - bz * dx) * side;               // off the ball's line, positive towards the fairway side
            if (oneLine) return along >= 0 && Math.Abs(fromLine) <= Drops.TwoClubLengthsMeters + Slack;
            double fairAlong = fx * dx + fz * dz;                       // along the fairway reference line
            double fromFairLine = (fx * dz - fz * dx) * side;           // off the fairway reference line, positive away from the ball's line
            // The wedge is bounded by the ball's line on one side and the fairway line on the
            // other, with 1e-6 slack on each.
            bool sector = fromLine >= -Slack           // between the two lines
                && fromFairLine <= Slack;
            // along ≥ 0 keeps each flanking strip on the ball's half of its line, so a strip never
            // runs through the hole to the far side.
            bool ballsSide = along >= 0 && fromLine < 0
                && fromLine >= -Drops.TwoClubLengthsMeters - Slack;      // two club lengths beyond the ball's line
            bool fairwaysSide = fairAlong >= 0 && fromFairLine > 0
                && fromFairLine <= Drops.TwoClubLengthsMeters + Slack;   // two club lengths beyond the fairway reference line
            return sector || ballsSide || fairwaysSide;
        }
    }

    /// <summary>
    /// How a lie changes a ball's launch: factors on speed and spin, and offsets to launch angle and azimuth.
    /// </summary>
    public readonly struct LieEffect
    {
        public LieEffect(SurfaceType lie, double speedFactor, double spinFactor, double launchAngleDeltaDeg, double azimuthDeltaDeg)
        {
            Lie = lie;
            SpeedFactor = speedFactor;
            SpinFactor = spinFactor;
            LaunchAngleDeltaDeg = launchAngleDeltaDeg;
            AzimuthDeltaDeg = azimuthDeltaDeg;
        }

        /// <summary>No effect at all.</summary>
        public static LieEffect None => new LieEffect(SurfaceType.Fairway, 1, 1, 0, 0);

        public SurfaceType Lie { get; }

        /// <summary>How much of the ball speed is kept.</summary>
        public double SpeedFactor { get; }

        /// <summary>How much of the spin is kept.</summary>
        public double SpinFactor { get; }

        /// <summary>Degrees added to the launch angle.</summary>
        public double LaunchAngleDeltaDeg { get; }

        /// <summary>Degrees added to the launch azimuth.</summary>
        public double AzimuthDeltaDeg { get; }

        public bool IsNone => System.Math.Abs(SpeedFactor - 1) < 1e-9 && System.Math.Abs(SpinFactor - 1) < 1e-9
                              && System.Math.Abs(LaunchAngleDeltaDeg) < 1e-9 && System.Math.Abs(AzimuthDeltaDeg) < 1e-9;

        /// <summary>How much of the ball speed the lie takes, as a percentage.</summary>
        public double SpeedLossPercent => (1 - SpeedFactor) * 100;
    }

    /// <summary>
    /// The effect of rough, native grass and bunker lies on a stroke. Short shots (chips and pitches)
    /// and full swings lose different amounts; putts and other lies are not affected. The severity
    /// scales the effect, up to 2.5 times.
    /// </summary>
    public static class LieModel
    {
        /// <summary>Meters per second; under this ball speed the stroke counts as a chip or pitch.</summary>
        public const double ShortShotSpeed = 25;

        /// <summary>The effect of a lie on one stroke, varied by the seed.</summary>
        public static LieEffect For(SurfaceType lie, ShotKind kind, double ballSpeedMps, int seed, double severity = 1)
        {
            // A severity of zero or less, or a putt, has no effect.
            if (severity <= 0 || kind == ShotKind.Putt) return LieEffect.None;
            // Only speeds strictly under 25 m/s count as short.
            bool short_ = ballSpeedMps < ShortShotSpeed;
            // Seeded, so the same seed and lie always give the same effect.
            var r = new Random(seed * 7919 + (int)lie * 104729);
            // The draw order is part of the result: luck first, then skew. Changing it, or the
            // seed formula, changes every effect for a given seed. The seed arithmetic wraps on
            // overflow in C#'s default unchecked context, so it stays repeatable.
            double luck = r.NextDouble();      // 0..1, how badly the lie bites
            double skew = r.NextDouble() * 2 - 1; // -1..1, which way the ball is pushed

            double speedCost;   // share of the speed lost
            double spinCost;    // share of the spin lost
            double launchUp;    // degrees added to the launch angle
            double sidespin;    // degrees added to the azimuth

            switch (lie)
            {
                case SurfaceType.Rough:
                    speedCost = short_ ? 0.04 + 0.05 * luck : 0.07 + 0.06 * luck;
                    spinCost = 0.20 + 0.15 * luck;
                    launchUp = 0.5 * luck;
                    sidespin = 1.5 * skew;
                    break;
                case SurfaceType.Native:
                    speedCost = short_ ? 0.10 + 0.12 * luck : 0.16 + 0.16 * luck;
                    spinCost = 0.35 + 0.20 * luck;
                    launchUp = 1.0 * luck;
                    sidespin = 3.5 * skew;
                    break;
                case SurfaceType.Bunker:
                    speedCost = short_ ? 0.18 + 0.12 * luck : 0.13 + 0.09 * luck;
                    spinCost = short_ ? 0.35 + 0.15 * luck : 0.12 + 0.10 * luck;
                    // The bunker launch gain has no luck: always 2° for a short shot and 1° for a
                    // full swing, before severity.
                    launchUp = short_ ? 2.0 : 1.0;
                    sidespin = 2.0 * skew;
                    break;
                default:
                    return LieEffect.None;
            }
            // Severity above 2.5 counts as 2.5; values between 0 and 1 soften the effect.
            double paddedBy = System.Math.Min(severity, 2.5);
            // Speed never drops under 30% and spin never under 20%. For example, a native full
            // swing with luck 1 and severity 2.5 would keep 1 − 0.32 × 2.5 = 0.2 of the speed,
            // which is raised to 0.3.
            return new LieEffect(
                lie,
                System.Math.Max(0.30, 1 - speedCost * paddedBy),
                System.Math.Max(0.20, 1 - spinCost * paddedBy),
                launchUp * paddedBy,
                sidespin * paddedBy);
        }

        /// <summary>The average effect of a lie, without the seeded variation.</summary>
        public static LieEffect Expected(SurfaceType lie, ShotKind kind, double ballSpeedMps, double severity = 1)
        {
            if (severity <= 0 || kind == ShotKind.Putt) return LieEffect.None;
            bool short_ = ballSpeedMps < ShortShotSpeed;
            double paddedBy = System.Math.Min(severity, 2.5);
            // These are For's costs at luck 0.5 with no sideways push, since skew averages 0. For
            // example, rough short is 0.04 + 0.05 × 0.5 = 0.065. Keep the two methods in step.
            switch (lie)
            {
                case SurfaceType.Rough:
                    return new LieEffect(lie, 1 - (short_ ? 0.065 : 0.10) * paddedBy, 1 - 0.275 * paddedBy, 0.25 * paddedBy, 0);
                case SurfaceType.Native:
                    return new LieEffect(lie, 1 - (short_ ? 0.16 : 0.24) * paddedBy, System.Math.Max(0.20, 1 - 0.45 * paddedBy), 0.5 * paddedBy, 0);
                case SurfaceType.Bunker:
                    return new LieEffect(lie, 1 - (short_ ? 0.24 : 0.175) * paddedBy, System.Math.Max(0.20, 1 - (short_ ? 0.425 : 0.17) * paddedBy), (short_ ? 2.0 : 1.0) * paddedBy, 0);
                default:
                    return LieEffect.None;
            }
        }

        /// <summary>The launch with the lie's effect applied.</summary>
        public static BallLaunch Apply(BallLaunch launch, LieEffect effect)
        {
            // An effect within 1e-9 of none returns the launch unchanged.
            if (effect.IsNone) return launch;
            return new BallLaunch(
                launch.SpeedMps * effect.SpeedFactor,
                launch.LaunchAngleRad + UnitConversion.DegToRad(effect.LaunchAngleDeltaDeg),
                launch.AzimuthRad + UnitConversion.DegToRad(effect.AzimuthDeltaDeg),
                launch.TotalSpinRadPerSec * effect.SpinFactor,
                launch.SpinAxisRad);
        }
    }
}
