/*
 * Builds a fixed one-hole course and its survey, and edits surveys afterwards. Create fills a
 * CourseSpec and calls Survey, which samples Height over a 201 by 201 grid and adds outlines,
 * trees, a cart path and the hole. Terrain shaping, drawn outlines and garden placement all read
 * the same PondShape, GreenShape, Tees and Pin values, so they stay in agreement. GardenSpots
 * places flower beds with its own seeded generator and uses Clear to keep them off features.
 * SurveyFinishing edits a survey in place; each method checks its input and returns false on
 * rejection, with CommitBoundary as the shared gate for outline edits.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core;

/// <summary>
/// Plumeria Cove: a single, hand-built par 3 over a pond, with a green framed by sand, trees and
/// flower beds and the sea beyond.
///
/// Geometry: one heightfield origin; heights are ordinary terrain metres, and offshore of the
/// coast the ground falls away below the 0 m sea level.
/// </summary>
public static class SignatureHole
{
    public const string Name = "Plumeria Cove";
    /// <summary>
    /// Survey stamps this id on the survey and Is compares against it, so changing the value stops
    /// Is from recognising surveys that carry the old one.
    /// </summary>
    public const string SourceId = "home-nine/signature";
    public const string About = "A par 3 over a pond to a green framed by flowers, pines and palms, with the sea beyond.";

    // Terrain origin (survey coordinates; terrain local (0,0) is the south-west corner):
    const double West = -300, South = -240, CellSize = 3;
    /// <summary>
    /// At 3 m cells, 201 samples span 600 m: x runs from -300 to 300 and y from -240 to 360.
    /// </summary>
    const int Columns = 201, Rows = 201;   // 600 m x 600 m, covering the hole and the pines beyond
    const double SeaLevel = 0;

    /// <summary>The green and hole location, survey metres (CourseSpec.survey form).</summary>
    public static readonly double[] Pin = new[] { 10.0, 150.0 };
    /// <summary>
    /// Ordered from nearest the pin (index 0, about 114 m) to farthest (index 3, about 165 m);
    /// index 2 sits at the origin and is the tee the hole length and play line are measured from.
    /// </summary>
    public static readonly double[][] Tees = [
        new[] { 14.0, 36.0 }, new[] { 8.0, 20.0 }, new[] { 0.0, 0.0 }, new[] { -3.0, -14.0 }];

    /// <summary>
    /// Null-conditional access makes a null course or survey give false rather than throw.
    /// </summary>
    public static bool Is(CourseSpec? course) => course?.survey?.sourceId == SourceId;

    public static CourseSpec Create()
    {
        var course = new CourseSpec
        {
            name = Name, style = CourseStyle.Parkland, seed = 2026,
            holes = { new HoleSpec
            {
                // From the origin tee to the pin: sqrt(10² + 150²) ≈ 150.3, rounded to 150.
                par = 3, lengthMeters = System.Math.Round(Distance(Tees[2], Pin)),
                doglegDeg = 0, elevationDropMeters = 7, hilliness = 0.3,
                fairwayWidthMeters = 30, fairwayBunkers = 0, greensideBunkers = 3,
                water = WaterKind.Front, treeDensity = 0.3, greenSizeMeters = 30, seed = 2026,
            }}
        };
        course.survey = Survey();
        return course;
    }

    static CourseSurvey Survey()
    {
        var survey = new CourseSurvey
        {
            source = "Home Nine (laid out by hand)", attribution = "",
            sourceId = SourceId, address = "Kauai County, Hawaii",
            imported = "2026-10-24T00:00:00Z",
            latitude = 21.91, longitude = -159.48, seaLevel = SeaLevel,
            landscape = SurveyLandscape.TreeLined, region = CourseRegion.Subtropical,
            treesMapped = true, surroundingsMapped = true,
        };
        // Each sample is the Height at a grid corner in survey coordinates, with row counting
        // north from South and column counting east from West.
        var heights = new float[Columns, Rows];
        for (int row = 0; row < Rows; row++)
        for (int column = 0; column < Columns; column++)
            heights[row, column] = (float)Height(West + column * CellSize, South + row * CellSize);
        survey.terrain = SurveyTerrain.FromHeights(West, South, CellSize, heights);

        // The approach fairway comes first, then a collar 5 m wider than the green on each
        // semi-axis, then the green itself.
        survey.areas.Add(Area(SurveyAreaKind.Fairway, Ellipse(6, 52, 20, 22, 6)));
        survey.areas.Add(Area(SurveyAreaKind.Fairway, Ellipse(GreenShape[0], GreenShape[1], GreenShape[2] + 5, GreenShape[3] + 5, GreenShape[4])));
        survey.areas.Add(Area(SurveyAreaKind.Green, Ellipse(GreenShape[0], GreenShape[1], GreenShape[2], GreenShape[3], GreenShape[4])));
        // These outlines come from Ellipse and wobble by up to about 10%, while Height and Clear
        // test the plain ellipse through EllipseMeasure, so the shaped ground and the drawn edges
        // differ slightly.
        survey.areas.Add(Area(SurveyAreaKind.Water, Ellipse(PondShape[0], PondShape[1], PondShape[2], PondShape[3], PondShape[4])));
        // Three greenside bunkers around the green.
        survey.areas.Add(Area(SurveyAreaKind.Bunker, Ellipse(30, 140, 7.5, 4, 55)));
        survey.areas.Add(Area(SurveyAreaKind.Bunker, Ellipse(-7, 166, 9, 4, -20)));
        survey.areas.Add(Area(SurveyAreaKind.Bunker, Ellipse(25, 168, 6.5, 3.5, 25)));
        // Each tee pad is a 12 m by 9 m box turned to face the pin; Atan2(dx, dy) gives a bearing
        // measured from +y toward +x, the convention Box expects. For the origin tee, Atan2(10,
        // 150) ≈ 0.067 rad.
        foreach (var tee in Tees)
            survey.areas.Add(Area(SurveyAreaKind.Tee, Box(tee[0], tee[1], 6, 4.5, System.Math.Atan2(Pin[0] - tee[0], Pin[1] - tee[1]))));
        // A two-storey clubhouse off to the side, out of the way of play.
        survey.areas.Add(new SurveyArea
        {
            kind = SurveyAreaKind.Building, hole = 0,
            height = 9, use = "clubhouse", levels = 2, roofShape = "hipped",
            outline = Format(Box(60, -55, 16, 9, 0.35)),
        });

        // Points are flat x, y pairs, running from beside the tees up the east side to behind the
        // green.
        survey.lines.Add(new SurveyLine
        {
            kind = SurveyLineKind.CartPath, width = 2.4,
            points = Format([
                16, -8, 40, 20, 52, 70, 56, 118, 50, 160, 34, 186, 8, 192]),
        });
        survey.trees = Format(TreeSpots());
        // One deliberate clearing: a window through the hillside trees for the sea to show.
        survey.treesRemoved = Format(SeaWindow());

        // The play line spans the origin tee to the pin, the same span used for lengthMeters; tees
        // lists all four pairs in array order.
        survey.holes.Add(new SurveyHole
        {
            number = 1, handicap = 1, name = "Paradise",
            line = Format([Tees[2][0], Tees[2][1], Pin[0], Pin[1]]), pin = Format(Pin),
            tees = Format([Tees[0][0], Tees[0][1], Tees[1][0], Tees[1][1], Tees[2][0], Tees[2][1], Tees[3][0], Tees[3][1]]),
        });
        return survey;
    }

    /// <summary>
    /// The hillside planting: edge bands on both sides of the hole, a row behind the green, a row
    /// along the coast, and a few freestanding trees. Deterministic — fixed positions, no RNG — so
    /// the scene is reproducible exactly.
    /// </summary>
    static double[] TreeSpots()
    {
        // Positions accumulate as a flat list of x, y pairs; sine and cosine of the loop index
        // supply fixed jitter in place of random numbers.
        var trees = new List<double>();
        void Add(double x, double y) { trees.Add(x); trees.Add(y); }
        // Left edge (west of the pond) and right edge, one block at a time down the hole.
        for (int i = 0; i < 9; i++)
        {
            // Nine blocks 20 m apart cover y from -30 to 130. Each block adds two trees west of
            // the hole (x about -40 to -67) and two east of it (x about 57 to 84), 36 trees in
            // all.
            var y = -30 + i * 20.0;
            Add(-46 - 6 * System.Math.Sin(i * 1.7), y);
            Add(-62 + 5 * System.Math.Cos(i * 2.3), y + 9);
            Add(62 + 5 * System.Math.Sin(i * 1.3), y + 5);
            Add(78 + 6 * System.Math.Cos(i * 1.9), y - 4);
        }
        // Behind the green and along the coast, but never across the sea window.
        for (int i = 0; i < 11; i++)
        {
            // Eleven candidates at 11 m spacing from x = -50 to 60; the window test uses y = 196
            // before the sine offset is added. There the window half-width is 28.4 m, so x from
            // -17 to 38 are skipped and five trees remain.
            var x = -50 + i * 11.0;
            if (!InSeaWindow(x, 196)) Add(x, 196 + 5 * System.Math.Sin(i * 1.4));
        }
        for (int i = 0; i < 12; i++)
        {
            var x = -120 + i * 22.0;
            // The coast row sits about 22 m inland of the shoreline, with x from -120 to 122 in 22
            // m steps.
            var y = Coast(x) - 22 + 4 * System.Math.Sin(i * 2.1);
            if (!InSeaWindow(x, y)) Add(x, y);
        }
        // A few freestanding screens inside the hillside band.
        Add(-20, -6); Add(-26, 14); Add(30, -22);
        return trees.ToArray();
    }

    /// <summary>
    /// The garden beds: flower swathes in a band around the green, and beds west of the green,
    /// east of the pond, below the tee pad and beside the tees. Instances are placed
    /// deterministically (a fixed-seed LCG, no System.Random across runtimes) with clearance from
    /// the green, pond, sand and tees.
    /// </summary>
    public static List<double[]> GardenSpots()
    {
        var spots = new List<double[]>();
        uint seed = 2026;
        // A linear congruential step on a uint that wraps modulo 2^32 under C#'s default unchecked
        // arithmetic; the top 24 bits divided by 2^24 give a value in [0, 1). Every call advances
        // shared state, so each later spot depends on the exact order of calls.
        double Next() { seed = seed * 1664525 + 1013904223; return (seed >> 8) / (double)(1 << 24); }
        void Bed(double cx, double cy, double rx, double ry, double degrees, double spacing)
        {
            // Walks a grid of the given spacing over the bed's bounding box, keeps points inside
            // the unrotated ellipse, then rotates each by degrees and jitters it by up to ±0.4 of
            // the spacing.
            for (double dx = -rx; dx <= rx; dx += spacing)
            for (double dy = -ry; dy <= ry; dy += spacing)
            {
                // Points outside the ellipse are skipped before Next is called, so they use no
                // random numbers; points later rejected by Clear have already used two.
                if (dx * dx / (rx * rx) + dy * dy / (ry * ry) > 1) continue;
                var radians = degrees * System.Math.PI / 180;
                var x = cx + dx * System.Math.Cos(radians) - dy * System.Math.Sin(radians) + (Next() - 0.5) * spacing * 0.8;
                var y = cy + dx * System.Math.Sin(radians) + dy * System.Math.Cos(radians) + (Next() - 0.5) * spacing * 0.8;
                if (!Clear(x, y)) continue;
                // Each spot is [x, y, scale from 0.8 to 1.25, variant 0 to 3], the variant coming
                // from flooring a [0, 1) value times 4.
                spots.Add(new[] { x, y, 0.8 + Next() * 0.45, System.Math.Floor(Next() * 4) });
            }
        }
        // Beds in a band around the green.
        for (int i = 0; i < 7; i++)
        {
            // Angles from -1.15 to 1.13 rad are measured from +y, and the y offset is scaled by
            // 0.9, so the seven beds arc around the far, northern side of the green at about 30 m;
            // -angle * 57 converts radians to roughly degrees for each bed's turn.
            var angle = -1.15 + i * 0.38;
            Bed(GreenShape[0] + 30 * System.Math.Sin(angle), GreenShape[1] + 30 * System.Math.Cos(angle) * 0.9, 7, 3.5, -angle * 57.0, 1.7);
        }
        // Bed order is part of the output: reordering these calls shifts the shared random
        // sequence and moves every later spot.
        Bed(-34, 150, 8, 14, -10, 1.9);   // west of the green
        Bed(44, 112, 6, 10, 20, 1.9);     // east of the pond
        Bed(0, -26, 14, 3.5, 0, 1.8);     // below the tee pad, clear of the tee box
        Bed(-16, 22, 4, 7, 10, 1.8);      // west of the tees
        return spots;
    }

    /// <summary>True where a garden bed may go: clear of the green, pond, sand and tees.</summary>
    static bool Clear(double x, double y)
    {
        // Semi-axes are widened by 9 m for the green and 4 m for the pond; a measure below 1 means
        // the point is inside the widened ellipse.
        if (EllipseMeasure(x, y, new[] { GreenShape[0], GreenShape[1], GreenShape[2] + 9, GreenShape[3] + 9, GreenShape[4] }) < 1) return false;
        if (EllipseMeasure(x, y, new[] { PondShape[0], PondShape[1], PondShape[2] + 4, PondShape[3] + 4, PondShape[4] }) < 1) return false;
        // Sand is approximated by circles whose radii exceed the bunker ellipses' longer
        // semi-axes.
        foreach (var sand in Sand)
            if ((x - sand[0]) * (x - sand[0]) + (y - sand[1]) * (y - sand[1]) < sand[2] * sand[2]) return false;
        // Rejects points inside an 18 m by 16 m box centred on any tee.
        foreach (var tee in Tees)
            if (System.Math.Abs(x - tee[0]) < 9 && System.Math.Abs(y - tee[1]) < 8) return false;
        return true;
    }

    /// <summary>True for the cleared cone between the pines and the sea.</summary>
    public static bool InSeaWindow(double x, double y)
    {
        // The window is bounded below by y = 172 and above by the coastline at that x, and it
        // widens seaward. At y = 172 the half-width is 20 m, so x must lie between -10 and 30; at
        // y = 252 it is 48 m.
        if (y < 172 || y > Coast(x)) return false;
        var half = 20 + (y - 172) * 0.35;
        return System.Math.Abs(x - 10) < half;
    }

    static double[] SeaWindow()
    {
        var removed = new List<double>();
        // Samples a 4 m grid and lists the points inside the window as removed trees. The grid
        // spans the whole cone, because the coast never rises past y ≈ 281, where the half-width
        // stays under 59 m.
        for (double y = 172; y < 300; y += 4)
            for (double x = -60; x < 80; x += 4)
                if (InSeaWindow(x, y)) { removed.Add(x); removed.Add(y); }
        return removed.ToArray();
    }

    /// <summary>The coastline: the shore's y at each x, meandering gently.</summary>
    public static double Coast(double x) => 262 + 14 * System.Math.Sin(x / 70) + 5 * System.Math.Sin(x / 23 + 0.7);

    /// <summary>Terrain height (metres above datum) at any survey point — hole, hillside and sea.</summary>
    public static double Height(double x, double y)
    {
        // Starts from the along-hole profile, which depends on y only, then layers sea, falloff,
        // rolls, pond, green and tees in that order. Each later step blends toward its own target,
        // so later features win where they overlap.
        var height = Profile(y);
        // The sea: past y = 200 the profile blends into a seafloor that falls away offshore of the coast.
        var distance = Coast(x) - y;
        if (y > 200)
        {
            // distance is positive inland of the shore. The table gives 0 m on the shoreline, -2.6
            // m at 14 m offshore and -10 m from 60 m offshore outward, rising to 7.5 m at 45 m
            // inland.
            var sea = Interpolate(distance, [-60.0, -14, 0, 10, 24, 45], [-10.0, -2.6, 0.0, 0.7, 2.6, 7.5]);
            // Between y = 200 and 215 the profile blends into the sea table to avoid a seam; at y
            // = 207.5 each contributes half. Beyond 215 only the table is used.
            height = y < 215 ? Lerp(height, sea, (y - 200) / 15) : sea;
        }
        // Parkland falloffs off the playing strip, so the hillside slopes away from the fairway.
        var toEdge = System.Math.Abs(x - 6);
        // There is no falloff within 30 m of the strip centre x = 6 and full falloff beyond 100 m.
        // Its depth is 5 ± 2 m, and it fades out between y = 190 and 230, leaving the shore alone.
        var falloff = Smooth((toEdge - 30) / 70) * (5 + 2 * System.Math.Sin(y / 37 + x / 50)) * Smooth((230 - y) / 40);
        var wander = 0.8 * System.Math.Sin(x / 31) * System.Math.Cos(y / 43);   // small rolls everywhere
        // The rolls are suppressed within 20 m of the strip centre and reach full strength 50 m
        // out.
        height += falloff + wander * Smooth((toEdge - 20) / 30);
        // The pond bowl: held down to 7.2 m inside and around its shore.
        var pond = EllipseMeasure(x, y, PondShape);
        // Inside the plain pond ellipse (measure ≤ 1) the ground is capped at 7.2 m, and the cap
        // fades out by measure 1.45. Min leaves ground that is already lower than 7.2 m unchanged.
        if (pond < 1.45) height = Lerp(height, System.Math.Min(height, 7.2), Smooth((1.45 - pond) / 0.45));
        var green = EllipseMeasure(x, y, GreenShape);
        if (green < 1.6)
        {
            // The shelf is 10.6 m at the green centre and rises 0.045 m per metre north: 10 m in
            // front of centre it is 10.15 m, and 10 m behind it is 11.05 m. It replaces the ground
            // fully at measure ≤ 1 and fades out by 1.6.
            var shelf = 10.6 + 0.045 * (y - GreenShape[1]) + 0.35 * System.Math.Sin((x - GreenShape[0]) / 9);  // crowned, slight fall to the front
            height = Lerp(height, shelf, Smooth((1.6 - green) / 0.6));
        }
        // Flat tee box.
        foreach (var tee in Tees)
        {
            var distanceToTee = System.Math.Sqrt((x - tee[0]) * (x - tee[0]) + (y - tee[1]) * (y - tee[1]));
            // Within 7 m of a tee centre the ground is flattened to the profile height at that
            // tee's y plus 0.5 m, blending out by 12 m. Tees apply in array order, so where two
            // overlap the later one wins.
            if (distanceToTee < 12) height = Lerp(height, Profile(tee[1]) + 0.5, Smooth((12 - distanceToTee) / 5));
        }
        return height;
    }

    /// <summary>The along-hole profile: height by y, from behind the tees down to the pond, up to the green and down to the shore.</summary>
    static double Profile(double y) => Interpolate(y,
        [-80.0, 0, 40, 70, 90, 126, 136, 160, 180, 205, 230],
        [25.0, 22.0, 16.5, 9.6, 8.1, 8.2, 10.0, 11.2, 9.8, 6.5, 4.0]);

    /// <summary>
    /// Piecewise interpolation over ascending xs with a smoothstep in each segment, so the slope
    /// eases to zero at every knot; values outside the table clamp to the end values. In Profile, y
    /// = 20 is halfway between 0 and 40, Smooth(0.5) = 0.5, giving 22 + (16.5 − 22) × 0.5 = 19.25.
    /// </summary>
    static double Interpolate(double at, double[] xs, double[] ys)
    {
        if (at <= xs[0]) return ys[0];
        for (int k = 1; k < xs.Length; k++)
            if (at <= xs[k])
            {
                var t = Smooth((at - xs[k - 1]) / (xs[k] - xs[k - 1]));
                return Lerp(ys[k - 1], ys[k], t);
            }
        return ys[^1];
    }

    /// <summary>
    /// Linear blend with t clamped to [0, 1].
    /// </summary>
    static double Lerp(double a, double b, double t) => a + (b - a) * System.Math.Max(0, System.Math.Min(1, t));
    /// <summary>
    /// Smoothstep: clamps t, then maps 0 to 0, 0.25 to 0.15625 and 0.5 to 0.5, with zero slope at
    /// both ends.
    /// </summary>
    static double Smooth(double t) { t = System.Math.Max(0, System.Math.Min(1, t)); return t * t * (3 - 2 * t); }

    /// <summary>
    /// Normalised distance from a [cx, cy, semiX, semiY, degrees] ellipse. The offset is rotated
    /// into the ellipse's axes, so 1 lies on the boundary, values below 1 are inside, and 2 lies on
    /// the same ellipse scaled twice. The Ellipse outline's wobble is not included.
    /// </summary>
    public static double EllipseMeasure(double x, double y, double[] shape)
    {
        var c = System.Math.Cos(shape[4] * System.Math.PI / 180);
        var s = System.Math.Sin(shape[4] * System.Math.PI / 180);
        var px = x - shape[0];
        var py = y - shape[1];
        var u = px * c + py * s;
        var v = -px * s + py * c;
        return System.Math.Sqrt(u * u / (shape[2] * shape[2]) + v * v / (shape[3] * shape[3]));
    }

    static double Distance(double[] a, double[] b) => System.Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));

    /// <summary>
    /// Every outline made here belongs to hole 1; the clubhouse is built separately with hole 0.
    /// </summary>
    static SurveyArea Area(SurveyAreaKind kind, double[] outline) =>
        new() { kind = kind, hole = 1, outline = Format(outline) };

    // Rough hand-drawn blobs: a 32-sided ring with sinusoidal wobble, then rotated. [cx, cy, semiX, semiY, degrees]
    public static readonly double[] PondShape = [-2, 105, 44, 23, -10];
    /// <summary>
    /// The pin at (10, 150) lies about 1 m from this ellipse's centre, well inside it.
    /// </summary>
    public static readonly double[] GreenShape = [10, 151, 17, 12.5, 15];
    // Clearance discs the garden beds keep around the sand: [cx, cy, radius]
    static readonly double[][] Sand = [new[] { 30.0, 140, 11 }, new[] { -7.0, 166, 12 }, new[] { 25.0, 168, 10 }];

    /// <summary>
    /// Produces 32 vertices as flat x, y pairs without repeating the first point. The wobble of up
    /// to ±10% is phased by cx and cy, so the same centre always yields the same shape.
    /// </summary>
    static double[] Ellipse(double cx, double cy, double rx, double ry, double degrees)
    {
        const int points = 32;
        var coords = new double[points * 2];
        var rotate = degrees * System.Math.PI / 180;
        for (int i = 0; i < points; i++)
        {
            var angle = 2 * System.Math.PI * i / points;
            var wobble = 1 + 0.06 * System.Math.Sin(3 * angle + cx) + 0.04 * System.Math.Cos(5 * angle + cy);
            var px = rx * wobble * System.Math.Cos(angle);
            var py = ry * wobble * System.Math.Sin(angle);
            coords[i * 2] = cx + px * System.Math.Cos(rotate) - py * System.Math.Sin(rotate);
            coords[i * 2 + 1] = cy + px * System.Math.Sin(rotate) + py * System.Math.Cos(rotate);
        }
        return coords;
    }

    /// <summary>
    /// Corners of a rectangle centred on (cx, cy), ordered back-left, front-left, front-right,
    /// back-right relative to a bearing measured from +y toward +x; across is along turned a
    /// quarter-turn clockwise, pointing right.
    /// </summary>
    static double[] Box(double cx, double cy, double halfLength, double halfWidth, double bearing)
    {
        var along = new[] { System.Math.Sin(bearing), System.Math.Cos(bearing) };
        var across = new[] { along[1], -along[0] };
        return [
            cx - along[0] * halfLength - across[0] * halfWidth, cy - along[1] * halfLength - across[1] * halfWidth,
            cx + along[0] * halfLength - across[0] * halfWidth, cy + along[1] * halfLength - across[1] * halfWidth,
            cx + along[0] * halfLength + across[0] * halfWidth, cy + along[1] * halfLength + across[1] * halfWidth,
            cx - along[0] * halfLength + across[0] * halfWidth, cy - along[1] * halfLength + across[1] * halfWidth,
        ];
    }

    /// <summary>
    /// Every coordinate string goes through SurveyPoints, the same format the editing methods
    /// parse.
    /// </summary>
    static string Format(double[] coordinates) => SurveyPoints.Format(coordinates);
}

/// <summary>
/// One smooth bump or dip: delta metres at (x, y), easing to nothing at radius; HeightDelta sums
/// all of them.
/// </summary>
public sealed class SurveyHeightCorrection
{
    public double x, y, radius, delta;
}

/// <summary>
/// Edits to a course survey: height corrections, trees, pins and area outlines. Outline edits are
/// deliberately strict: self-intersecting rings and pins that would leave the putting surface
/// are rejected.
/// </summary>
public static class SurveyFinishing
{
    /// <summary>
    /// AddHeight refuses new corrections once the list holds this many.
    /// </summary>
    public const int MaxHeightCorrections = 256;

    /// <summary>
    /// Sums every valid correction at a point. Each contributes delta × (1 − smoothstep(d /
    /// radius)): the full delta at the centre, half at d = radius / 2 and zero at the rim. Null
    /// entries and non-finite or non-positive values are skipped rather than rejected.
    /// </summary>
    public static double HeightDelta(CourseSurvey survey, double x, double y)
    {
        double delta = 0;
        if (survey.heightCorrections is null) return delta;
        foreach (var correction in survey.heightCorrections)
        {
            if (correction is null || !Finite(correction.radius) || !Finite(correction.delta) || correction.radius <= 0 || !Finite(correction.x) || !Finite(correction.y))
                continue;
            var dx = x - correction.x;
            var dy = y - correction.y;
            var radiusSquared = dx * dx + dy * dy;
            // Comparing squared distances avoids a square root for points outside the radius.
            if (radiusSquared >= correction.radius * correction.radius) continue;
            var t = System.Math.Sqrt(radiusSquared) / correction.radius;
            delta += correction.delta * (1 - t * t * (3 - 2 * t));
        }
        return delta;
    }

    public static bool AddHeight(CourseSurvey survey, double x, double y, double radius, double delta)
    {
        // Accepts only finite values, a radius from 2 to 50 m and a non-zero delta of at most 1 m
        // either way; larger changes need several corrections.
        if (!Finite(x) || !Finite(y) || !Finite(radius) || !Finite(delta) || radius < 2 || radius > 50
            || System.Math.Abs(delta) > 1 || delta == 0) return false;
        survey.heightCorrections ??= [];
        if (survey.heightCorrections.Count >= MaxHeightCorrections) return false;
        survey.heightCorrections.Add(new SurveyHeightCorrection { x = x, y = y, radius = radius, delta = delta });
        return true;
    }

    /// <summary>
    /// Adds a tree unless one already stands within 2 m, then clears any removal mark within 2 m of
    /// it so the new spot is not suppressed.
    /// </summary>
    public static bool AddTree(CourseSurvey survey, double x, double y)
    {
        if (!Finite(x) || !Finite(y)) return false;
        var trees = new List<double>(SurveyPoints.Parse(survey.trees));
        // Stored trees are flat x, y pairs; comparing squared distances with 4 enforces a 2 m
        // spacing.
        for (int index = 0; index + 1 < trees.Count; index += 2)
            if (DistanceSquared(trees[index], trees[index + 1], x, y) < 4) return false;
        trees.Add(x);
        trees.Add(y);
        survey.trees = SurveyPoints.Format(trees);
        // Restore a suppressed source tree when the user explicitly replants in that location.
        var removed = SurveyPoints.Parse(survey.treesRemoved);
        var remaining = new List<double>();
        // A removal exactly 2 m away is also dropped, because only those farther than 2 m are
        // kept.
        for (int index = 0; index + 1 < removed.Length; index += 2)
            if (DistanceSquared(removed[index], removed[index + 1], x, y) > 4)
            {
                remaining.Add(removed[index]);
                remaining.Add(removed[index + 1]);
            }
        survey.treesRemoved = SurveyPoints.Format(remaining);
        return true;
    }

    /// <summary>
    /// hole indexes survey.holes from zero. The pin is set on the first green whose outline
    /// contains both the hole line's last point and the new pin, with the pin at least 1 m inside
    /// the edge; otherwise nothing changes.
    /// </summary>
    public static bool SetPin(CourseSurvey survey, int hole, double x, double y)
    {
        if (!Finite(x) || !Finite(y) || hole < 0 || hole >= survey.holes.Count) return false;
        var line = SurveyPoints.Parse(survey.holes[hole].line);
        // The line needs at least two points, and its final pair is the green end.
        if (line.Length < 4) return false;
        foreach (var area in survey.areas)
        {
            if (area is null || area.kind != SurveyAreaKind.Green) continue;
            var ring = SurveyPoints.Parse(area.outline);
            if (ring.Length < 6 || !Contains(ring, line[^2], line[^1]) || !Contains(ring, x, y) || DistanceToRing(ring, x, y) < 1)
                continue;
            survey.holes[hole].pin = SurveyPoints.Format([x, y]);
            survey.holes[hole].pinEdited = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moving a vertex keeps a closed outline closed: the duplicate end point is dropped, the
    /// vertex is indexed against the open ring, and CommitBoundary restores the closure.
    /// </summary>
    public static bool MoveVertex(CourseSurvey survey, int areaIndex, int vertex, double x, double y)
    {
        if (!Finite(x) || !Finite(y) || areaIndex < 0 || areaIndex >= survey.areas.Count) return false;
        var area = survey.areas[areaIndex];
        if (area is null || !Editable(area.kind)) return false;
        var ring = new List<double>(SurveyPoints.Parse(area.outline));
        // Closed means at least four points with first and last within 1 cm (squared distance
        // below 1e-4).
        var closed = ring.Count >= 8 && DistanceSquared(ring[0], ring[1], ring[^2], ring[^1]) < 1e-4;
        if (closed) ring.RemoveRange(ring.Count - 2, 2);
        var count = ring.Count / 2;
        if (count < 3 || vertex < 0 || vertex >= count) return false;
        ring[vertex * 2] = x;
        ring[vertex * 2 + 1] = y;
        return CommitBoundary(survey, areaIndex, ring, closed);
    }

    /// <summary>
    /// Inserts the point after vertex edge, on its edge to the next vertex; edge = count − 1 puts
    /// it on the closing edge. The ring is committed open, so an outline stored closed loses its
    /// repeated end point. The area kind is checked in CommitBoundary.
    /// </summary>
    public static bool InsertVertex(CourseSurvey survey, int areaIndex, int edge, double x, double y)
    {
        if (!Finite(x) || !Finite(y) || areaIndex < 0 || areaIndex >= survey.areas.Count || survey.areas[areaIndex] is null) return false;
        var ring = OpenRing(survey.areas[areaIndex].outline);
        if (edge < 0 || edge >= ring.Count / 2) return false;
        ring.InsertRange((edge + 1) * 2, new[] { x, y });
        return CommitBoundary(survey, areaIndex, ring, false);
    }

    /// <summary>
    /// Needs more than three vertices so that the result is still a polygon.
    /// </summary>
    public static bool RemoveVertex(CourseSurvey survey, int areaIndex, int vertex)
    {
        if (areaIndex < 0 || areaIndex >= survey.areas.Count || survey.areas[areaIndex] is null) return false;
        var ring = OpenRing(survey.areas[areaIndex].outline);
        if (ring.Count <= 6 || vertex < 0 || vertex >= ring.Count / 2) return false;
        ring.RemoveRange(vertex * 2, 2);
        return CommitBoundary(survey, areaIndex, ring, false);
    }

    /// <summary>
    /// The new area is appended with an empty outline so CommitBoundary can validate it in place,
    /// and it is removed again if validation fails. For a new green the pin check never blocks,
    /// since an empty previous outline contains nothing.
    /// </summary>
    public static bool AddArea(CourseSurvey survey, SurveyAreaKind kind, IList<double> points)
    {
        // points are flat x, y pairs: an even count with at least three vertices.
        if (!Editable(kind) || points is null || points.Count < 6 || points.Count % 2 != 0) return false;
        var ring = new List<double>(points);
        foreach (var value in ring) if (!Finite(value)) return false;
        survey.areas.Add(new SurveyArea { kind = kind, outline = string.Empty });
        var index = survey.areas.Count - 1;
        if (CommitBoundary(survey, index, ring, false)) return true;
        survey.areas.RemoveAt(index);
        return false;
    }

    /// <summary>
    /// Parses an outline and drops a repeated closing point (at least four points, first and last
    /// within 1 cm), giving an open ring.
    /// </summary>
    static List<double> OpenRing(string outline)
    {
        var ring = new List<double>(SurveyPoints.Parse(outline));
        if (ring.Count >= 8 && DistanceSquared(ring[0], ring[1], ring[^2], ring[^1]) < 1e-4) ring.RemoveRange(ring.Count - 2, 2);
        return ring;
    }

    /// <summary>
    /// Rejects the ring unless the kind is editable, it has 3 to 2048 vertices, every edge is at
    /// least 0.2 m long, no two non-adjacent edges touch or cross, and it encloses at least 1 m².
    /// Only then is the outline written, with the first point repeated at the end when closed is
    /// true.
    /// </summary>
    static bool CommitBoundary(CourseSurvey survey, int areaIndex, List<double> ring, bool closed)
    {
        var area = survey.areas[areaIndex];
        int count = ring.Count / 2;
        if (!Editable(area.kind) || count < 3 || count > 2048) return false;
        for (int edge = 0; edge < count; edge++)
        {
            int next = (edge + 1) % count;
            if (DistanceSquared(ring[edge * 2], ring[edge * 2 + 1], ring[next * 2], ring[next * 2 + 1]) < 0.04) return false;
            for (int otherEdge = edge + 1; otherEdge < count; otherEdge++)
            {
                int otherNext = (otherEdge + 1) % count;
                // Adjacent edges share a vertex and would always count as touching, so the edge
                // just after and, across the wrap, the last edge against edge 0 are skipped. The
                // check is quadratic in vertex count.
                if (otherEdge != next && otherNext != edge && Crosses(ring, edge, next, otherEdge, otherNext)) return false;
            }
        }
        // The shoelace sum is twice the signed area, so the limit of 2 means 1 m²; the sign
        // follows the winding, hence Abs.
        double doubleArea = 0;
        for (int index = 0; index < count; index++)
        {
            int next = (index + 1) % count;
            doubleArea += ring[index * 2] * ring[next * 2 + 1] - ring[next * 2] * ring[index * 2 + 1];
        }
        if (Math.Abs(doubleArea) < 2) return false;

        var committed = ring.ToArray();
        // Editing a green must not strand a hole: any pin or line end inside the old outline must
        // stay inside the new one. Points that were already outside are not checked.
        if (area.kind == SurveyAreaKind.Green)
        {
            var previous = SurveyPoints.Parse(area.outline);
            foreach (var hole in survey.holes)
            {
                var pin = SurveyPoints.Parse(hole.pin);
                var line = SurveyPoints.Parse(hole.line);
                if (pin.Length >= 2 && Contains(previous, pin[0], pin[1]) && !Contains(committed, pin[0], pin[1])) return false;
                if (line.Length >= 4 && Contains(previous, line[^2], line[^1]) && !Contains(committed, line[^2], line[^1])) return false;
            }
        }
        if (closed)
        {
            ring.Add(ring[0]);
            ring.Add(ring[1]);
        }
        area.outline = SurveyPoints.Format(ring);
        return true;
    }

    public static bool Editable(SurveyAreaKind kind) => kind is SurveyAreaKind.Fairway or SurveyAreaKind.Green
        or SurveyAreaKind.Bunker or SurveyAreaKind.Tee;

    /// <summary>
    /// True when segments a–b and c–d intersect or touch. Each segment's endpoints must lie on
    /// opposite sides of, or on, the other's line, and the bounding boxes must overlap, which
    /// settles collinear cases.
    /// </summary>
    static bool Crosses(List<double> ring, int a, int b, int c, int d)
    {
        static double Cross(List<double> p, int i, int j, int k) => (p[j * 2] - p[i * 2]) * (p[k * 2 + 1] - p[i * 2 + 1])
            - (p[j * 2 + 1] - p[i * 2 + 1]) * (p[k * 2] - p[i * 2]);
        return Cross(ring, a, b, c) * Cross(ring, a, b, d) <= 0 && Cross(ring, c, d, a) * Cross(ring, c, d, b) <= 0
            && Math.Max(Math.Min(ring[a * 2], ring[b * 2]), Math.Min(ring[c * 2], ring[d * 2]))
                <= Math.Min(Math.Max(ring[a * 2], ring[b * 2]), Math.Max(ring[c * 2], ring[d * 2])) + 0
            && Math.Max(Math.Min(ring[a * 2 + 1], ring[b * 2 + 1]), Math.Min(ring[c * 2 + 1], ring[d * 2 + 1]))
                <= Math.Min(Math.Max(ring[a * 2 + 1], ring[b * 2 + 1]), Math.Max(ring[c * 2 + 1], ring[d * 2 + 1])) + 0;
    }

    static double DistanceSquared(double a, double b, double x, double y) => (a - x) * (a - x) + (b - y) * (b - y);

    /// <summary>
    /// Even-odd ray cast along +x over a flat, implicitly closed ring; the straddle test guarantees
    /// a non-zero denominator. An empty ring contains nothing, and points exactly on an edge may
    /// fall either way.
    /// </summary>
    static bool Contains(double[] ring, double x, double y)
    {
        bool inside = false;
        for (int index = 0, previous = ring.Length - 2; index < ring.Length; index += 2)
        {
            if ((ring[index + 1] > y) != (ring[previous + 1] > y)
                && x < (ring[previous] - ring[index]) * (y - ring[index + 1]) / (ring[previous + 1] - ring[index + 1]) + ring[index])
                inside = !inside;
            previous = index;
        }
        return inside;
    }

    /// <summary>
    /// Shortest distance from the point to any edge, including the closing edge, found by
    /// projecting onto each segment with t clamped to it; a zero-length edge uses its endpoint.
    /// </summary>
    static double DistanceToRing(double[] ring, double x, double y)
    {
        double best = double.MaxValue;
        for (int index = 0, previous = ring.Length - 2; index < ring.Length; index += 2)
        {
            double dx = ring[previous] - ring[index], dy = ring[previous + 1] - ring[index + 1];
            double length = dx * dx + dy * dy;
            double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - ring[index]) * dx + (y - ring[index + 1]) * dy) / length));
            best = Math.Min(best, DistanceSquared(x, y, ring[index] + t * dx, ring[index + 1] + t * dy));
            previous = index;
        }
        return Math.Sqrt(best);
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
