using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Decides what counts as the course's property line – from the map's outline where
    /// it fits the holes, and from corridors along the holes where the map has no outline
    /// or one that leaves the course out.
    /// </summary>
    public static class PropertyLines
    {
        /// <summary>How far either side of a hole keeps within its own property.</summary>
        public const double RoomHalfWidth = 30.0;

        /// <summary>How far past the ends a hole's property keeps within it.</summary>
        public const double RoomBeyond = 10.0;

        /// <summary>How far either side of the play an approximate course keeps within its own property.</summary>
        public const double ApproximateHalfWidth = 45.0;

        /// <summary>How far behind a hole's tees the approximate property line runs.</summary>
        public const double ApproximateBehindTee = 20.0;

        /// <summary>How far past a hole's green the approximate property line runs.</summary>
        public const double ApproximatePastGreen = 30.0;

        /// <summary>
        /// The share of a hole's places a broken outline must lose before it is taken as
        /// not the course's property line and a heavier approximation used instead.
        /// </summary>
        public const double MissingShare = 0.25;

        /// <summary>
        /// The share of a ring's area that must hold water for the ring to be taken as
        /// the water being marked.
        /// </summary>
        public const double WaterShare = 0.25;

        public const string NoOutlineNote =
            "The map has no outline of this course, so out of bounds is set 45 m either side of each hole, "
            + "with the ground between holes in play. It is approximate.";

        public const string CutShortNote =
            "The map's answer was cut short before the course's outline, so out of bounds is "
            + "set 45 m either side of each hole, with the ground between holes in play. It is approximate.";

        /// <summary>The outline here was fetched and leaves holes out, so it is something else's.</summary>
        public const string NotTheCoursesNote =
            "The course's outline on the map leaves out a quarter or more of its holes, so out "
            + "of bounds is set 45 m either side of each hole instead, with the ground between holes in play. It is approximate.";

        public const string OwnGroundAddedNote =
            "Some of the course's own tees, greens or fairways were outside the line, so they were added to the course's ground.";

        /// <summary>How far apart the places checked along a line are.</summary>
        private const double Step = 5.0;

        /// <summary>How finely the course's own ground is checked.</summary>
        private const double CheckStep = 3.0;

        /// <summary>Sides to a rounded corner.</summary>
        private const int CornerSides = 16;

        /// <summary>How far from the line of a hole something has to be to count as being on the course at all.</summary>
        private const double NearPlay = 60.0;

        /// <summary>
        /// Reads what the map said and settles it against the holes into a property line,
        /// a course boundary, or nothing, with notes on how it was settled.
        /// </summary>
        public static SettledPropertyLine Settle(IList<CourseSurvey> rounds, PropertyLineSource map)
        {
            if (rounds == null)
            {
                throw new ArgumentNullException(nameof(rounds));
            }
            map = map ?? new PropertyLineSource();

            var result = new SettledPropertyLine();
            var surveys = rounds.Where(survey => survey != null).ToList();
            if (surveys.Count == 0)
            {
                return result;
            }

            // The holes the course uses.
            var holes = new List<Hole>();
            foreach (var survey in surveys)
            {
                foreach (var hole in survey.holes ?? new List<SurveyHole>())
                {
                    if (hole == null)
                    {
                        continue;
                    }
                    var holeLine = SurveyPoints.Parse(hole.line);
                    if (holeLine.Length < 4)
                    {
                        continue;
                    }
                    var spots = new List<double>(SurveyPoints.Parse(hole.tees));
                    spots.AddRange(SurveyPoints.Parse(hole.pin));
                    holes.Add(new Hole
                    {
                        Number = hole.number,
                        Line = holeLine,
                        Length = Planar.Length(holeLine),
                        Spots = spots.ToArray(),
                    });
                }
            }

            // Every survey carries every map area, so the same one comes off each round.
            var areas = new List<SurveyArea>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var area in surveys.SelectMany(survey => survey.areas ?? new List<SurveyArea>()))
            {
                if (area == null)
                {
                    continue;
                }
                // Areas are keyed by kind, hole and outline text, so an area repeated across
                // rounds is kept once.
                if (seen.Add(((int)area.kind).ToString(CultureInfo.InvariantCulture) + "|" + area.hole.ToString(CultureInfo.InvariantCulture) + "|" + area.outline))
                {
                    areas.Add(area);
                }
            }
            var water = ShapesOf(areas.Where(area => area.kind == SurveyAreaKind.Water));
            // What the survey already rules in, with no property line at all.
            var rules = SurveySea.For(surveys[0]);

            var outline = map.Outline
                .Where(ring => ring != null && ring.Length >= 6)
                .ToList();
            // Cutouts are dropped when they mostly hold mapped water or when a hole runs through
            // them, since either would put the course's own play out of bounds.
            var cutouts = outline.Count == 0 ? new List<double[]>() : map.Cutouts
                .Where(ring => ring != null && ring.Length >= 6 && !HoldsWater(ring, water.Select(pond => pond.Ring)) && !PlayedThrough(ring, holes))
                .ToList();
            // Earlier cutouts use their own water test and fall back to the current cutouts when
            // the map gives none.
            var earlier = outline.Count == 0
                ? new List<double[]>()
                : (map.EarlierCutouts ?? map.Cutouts)
                    .Where(ring => ring != null && ring.Length >= 6 && !PropertyLineSource.HeldWaterEarlier(ring, water.Select(pond => pond.Ring)) && !PlayedThrough(ring, holes))
                    .ToList();
            // An out area is kept only if it lies within one of the outline's rings and holds no
            // tee or pin, so it cannot cut the course's own places out.
            var outAreas = outline.Count == 0 ? new List<double[]>() : map.OutAreas
                .Where(ring => ring != null && ring.Length >= 6 && outline.Any(outer => OutOfBounds.LiesWithin(ring, outer)) && !PlayedThrough(ring, holes) && !HoldsSpot(ring, holes))
                .ToList();
            var lines = map.OutLines
                .Where(marks => marks != null && marks.Length >= 4 && NearTheCourse(marks, outline, holes))
                .ToList();

            var notes = new List<string>();
            var added = new List<double[]>();
            var given = new SortedSet<int>();

            // With no outline the note tells whether the map's answer was cut short or had no
            // outline at all.
            var approximation = outline.Count > 0 ? null : (map.CutShort ? CutShortNote : NoOutlineNote);
            if (approximation == null)
            {
                // The fetched outline is only trusted if the holes keep their places
                // inside it. If it leaves enough of the course out, the outline is
                // something else's, not this course's.
                var countedShapes = ShapesOf(outline);
                var townShapes = ShapesOf(cutouts.Concat(outAreas));
                var placesRead = 0;
                var placesLost = 0;
                var lost = new List<(Hole hole, double from, double to)>();
                foreach (var hole in holes)
                {
                    var runs = new List<bool>();
                    // Samples every 5 m from 0 up to the hole's length, so a 212 m hole gives 43
                    // places (0 to 210) and the green end itself is only read when the length is a
                    // multiple of Step.
                    for (double along = 0; along <= hole.Length; along += Step)
                    {
                        double x, y;
                        Planar.PointAlong(hole.Line, along, out x, out y);
                        var inside = countedShapes.Any(ring => ring.Contains(x, y)) && !townShapes.Any(ring => ring.Contains(x, y));
                        // Water and what the survey already rules in count as inside.
                        inside = inside || water.Any(pond => pond.Contains(x, y)) || (rules != null && rules.Covers(x, y));
                        runs.Add(inside);
                    }
                    placesRead += runs.Count;
                    // A run outside counts as lost when it reaches either end of the
                    // line or is longer than 50 m.
                    int index = 0;
                    while (index < runs.Count)
                    {
                        int end = index;
                        while (end + 1 < runs.Count && runs[end + 1] == runs[index])
                        {
                            end++;
                        }
                        // A run is bounded only when inside places lie on both sides of it; a run
                        // touching the first or last place is always counted lost, however short.
                        var bounded = index > 0 && end < runs.Count - 1;
                        if (!runs[index])
                        {
                            // The run's length is its place count times Step, so a bounded gap of
                            // 11 places (55 m) is lost while one of 10 places (50 m) is kept as a
                            // short gap.
                            if (!bounded || (end - index + 1) * Step > 50)
                            {
                                placesLost += end - index + 1;
                                // The end is clamped to the hole's length because the last
                                // sample's distance can never pass it, but the start is not; both
                                // are widened by RoomBeyond when the corridor is built.
                                lost.Add((hole, index * Step, Math.Min(end * Step, hole.Length)));
                            }
                        }
                        index = end + 1;
                    }
                }

                // Counted over all holes together, so one hole lying wholly outside can tip the
                // share; 100 places read with 25 lost already reaches the 0.25 limit.
                if (placesRead > 0 && placesLost >= placesRead * MissingShare)
                {
                    // Not this course's outline at all, so a heavier approximation is used instead.
                    approximation = NotTheCoursesNote;
                }
                else
                {
                    foreach (var gap in lost)
                    {
                        added.AddRange(Corridor(gap.hole.Line, gap.from - RoomBeyond, gap.to + RoomBeyond, RoomHalfWidth));
                        given.Add(gap.hole.Number);
                    }
                    if (given.Count > 0)
                    {
                        notes.Add(
                            "The map's outline leaves out part of "
                            + (given.Count == 1 ? "hole " : "holes ")
                            + NumberList(given.ToList())
                            + ", so " + RoomHalfWidth.ToString("0", CultureInfo.InvariantCulture) + " m either side of "
                            + (given.Count == 1 ? "it" : "them") + " there counts as the course's.");
                    }
                }
            }

            // The boundary the course is read against, plus what is added to it and its
            // holes.
            var line = new SurveyPropertyLine { source = approximation != null ? "holes" : "map" };
            // Any approximation throws away the per-gap corridors and hole list built above,
            // because every hole then gets a wider corridor of its own.
            if (approximation != null)
            {
                added.Clear();
                given.Clear();
                foreach (var hole in holes)
                {
                    // The corridor runs from 20 m behind the line's start to 30 m past the far
                    // side of the nearest green, so a 400 m hole whose green reaches 12 m past its
                    // end spans -20 to 442 m.
                    added.AddRange(Corridor(
                        hole.Line,
                        -ApproximateBehindTee,
                        hole.Length + PastTheGreen(hole, areas) + ApproximatePastGreen,
                        ApproximateHalfWidth));
                }
                var bands = ShapesOf(added);
                foreach (var area in areas)
                {
                    // Only water and hole-tagged bunkers, greens, fairways and tees join the
                    // corridors, and only when they touch one already built.
                    var band = area.kind == SurveyAreaKind.Water
                            || (area.hole > 0 && (area.kind == SurveyAreaKind.Bunker || area.kind == SurveyAreaKind.Green || area.kind == SurveyAreaKind.Fairway || area.kind == SurveyAreaKind.Tee))
                        ? SurveyPoints.Parse(area.outline)
                        : null;
                    if (band != null && band.Length >= 6 && Touches(band, bands))
                    {
                        added.Add(band);
                    }
                }
                // Buildings are passed on, so ground between the holes that holds a block of them is left out.
                var open = areas.Where(area => area.kind == SurveyAreaKind.Building).Select(area => SurveyPoints.Parse(area.outline)).ToList();
                // The corridors and the areas added to them are passed on together, so the ground
                // between holes is worked out from everything added so far.
                added.AddRange(GroundBetweenHoles.Of(added, open));
                notes.Insert(0, approximation);
            }
            else if (holes.All(hole => CourseAssembler.BoundaryHolds(outline, earlier, hole.Line)))
            {
                // The outline holds every hole, so it is the course's boundary.
                result.Boundary = Format(outline);
                result.BoundaryCutouts = earlier.Count > 0 ? Format(earlier) : null;
                // Only the cutouts not kept in the boundary are reported as removed.
                var removed = cutouts.Where(ring => !earlier.Contains(ring)).Concat(outAreas);
                line.cutouts = removed.Any() ? Format(removed) : null;
            }
            else
            {
                line.outline = Format(outline);
                var removed = cutouts.Concat(outAreas).ToList();
                line.cutouts = removed.Count > 0 ? Format(removed) : null;
            }
            line.added = added.Count > 0 ? Format(added) : null;
            line.holesGivenRoom = given.Count > 0 ? given.ToList() : null;
            line.marked = lines.Count > 0 ? Format(lines) : null;
            if (lines.Count > 0)
            {
                notes.Add(
                    lines.Count == 1
                        ? "The map marks an out-of-bounds line here but not which side is out, so it is not used."
                        : "The map marks " + lines.Count.ToString(CultureInfo.InvariantCulture)
                            + " out-of-bounds lines here but not which side is out, so they are not used.");
            }
            // This runs after the line is filled in, since it reads the course under that line to
            // find what is still out.
            if (KeepOwnGroundIn(surveys, holes, areas, result, line))
            {
                notes.Add(OwnGroundAddedNote);
            }
            line.note = notes.Count > 0 ? string.Join(" ", notes.ToArray()) : null;

            result.Notes.AddRange(notes);
            // The property line is left null only when every part of it and the note are empty.
            result.PropertyLine = line.outline != null || line.cutouts != null || line.added != null || line.marked != null || line.note != null
                ? line
                : null;
            return result;
        }

        /// <summary>
        /// A corridor running along a line – one rectangle per segment, so a dogleg keeps
        /// its corner, with the bends rounded. It runs from <paramref name="from"/> to
        /// <paramref name="to"/> metres along the line, past its ends where those lie outside.
        /// </summary>
        public static List<double[]> Corridor(double[] line, double from, double to, double halfWidth)
        {
            var rings = new List<double[]>();
            if (line == null || line.Length < 4 || !(halfWidth > 0))
            {
                return rings;
            }
            // The end is held at least at the start, so a reversed range gives a zero-length
            // corridor rather than a backward one.
            var stretched = Stretch(line, from, Math.Max(from, to));
            int points = stretched.Length / 2;
            for (int index = 0; index + 1 < points; index++)
            {
                double ax = stretched[2 * index], ay = stretched[2 * index + 1];
                double bx = stretched[2 * index + 2], by = stretched[2 * index + 3];
                double length = Planar.Distance(ax, ay, bx, by);
                // Segments under 1 cm are skipped, since the normal would divide by a length near
                // zero.
                if (length < 0.01)
                {
                    continue;
                }
                // The unit normal scaled to halfWidth, so each rectangle is 2 × halfWidth wide,
                // centred on the segment.
                double px = -(by - ay) / length * halfWidth;
                double py = (bx - ax) / length * halfWidth;
                rings.Add(new double[]
                {
                    ax + px, ay + py,
                    ax - px, ay - py,
                    bx - px, by - py,
                    bx + px, by + py,
                });
            }
            // Circles go only on inner bends, filling the wedge left between two rectangles at a
            // dogleg.
            for (int index = 1; index + 1 < points; index++)
            {
                rings.Add(Round(stretched[2 * index], stretched[2 * index + 1], halfWidth));
            }
            // When every segment was too short, a single circle keeps a corridor of the right
            // width around the point.
            if (rings.Count == 0)
            {
                rings.Add(Round(stretched[0], stretched[1], halfWidth));
            }
            return rings;
        }

        /// <summary>Extends a line by a number of metres at either end, keeping any bends inside.</summary>
        private static double[] Stretch(double[] line, double from, double to)
        {
            var total = Planar.Length(line);
            var points = new List<double>();
            double x, y;
            PointAt(line, total, from, out x, out y);
            points.Add(x);
            points.Add(y);
            double passed = 0;
            int count = line.Length / 2;
            for (int index = 1; index + 1 < count; index++)
            {
                passed += Planar.Distance(line[2 * index - 2], line[2 * index - 1], line[2 * index], line[2 * index + 1]);
                // Only bends strictly between the new ends are kept; those outside the range are
                // left behind with the part of the line cut off.
                if (passed > from && passed < to)
                {
                    points.Add(line[2 * index]);
                    points.Add(line[2 * index + 1]);
                }
            }
            PointAt(line, total, to, out x, out y);
            points.Add(x);
            points.Add(y);
            return points.ToArray();
        }

        private static void PointAt(double[] line, double length, double along, out double x, out double y)
        {
            int count = line.Length / 2;
            // Before the start and past the end the point is carried on along the first or last
            // heading, so negative or overlong distances extend the line straight.
            if (along < 0)
            {
                double ux, uy;
                Heading(line, true, out ux, out uy);
                x = line[0] + ux * along;
                y = line[1] + uy * along;
                return;
            }
            if (along > length)
            {
                double ux, uy;
                Heading(line, false, out ux, out uy);
                x = line[2 * count - 2] + ux * (along - length);
                y = line[2 * count - 1] + uy * (along - length);
                return;
            }
            Planar.PointAlong(line, along, out x, out y);
        }

        private static void Heading(double[] line, bool atStart, out double ux, out double uy)
        {
            int count = line.Length / 2;
            // Zero-length segments at the ends are skipped to find a real heading; a line with
            // none falls back to pointing along +y.
            for (int index = 0; index + 1 < count; index++)
            {
                int from = atStart ? index : count - 2 - index;
                int to = from + 1;
                double dx = line[2 * to] - line[2 * from];
                double dy = line[2 * to + 1] - line[2 * from + 1];
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length > 1e-6)
                {
                    ux = dx / length;
                    uy = dy / length;
                    return;
                }
            }
            ux = 0;
            uy = 1;
        }

        /// <summary>A circle, as a ring of points.</summary>
        private static double[] Round(double x, double y, double radius)
        {
            // The radius is pushed out to the polygon's corners so its flat sides sit at the full
            // radius; with 16 sides, 30 m becomes about 30.6 m.
            var inner = radius / Math.Cos(Math.PI / CornerSides);
            var ring = new double[CornerSides * 2];
            for (int index = 0; index < CornerSides; index++)
            {
                double angle = 2 * Math.PI * index / CornerSides;
                ring[2 * index] = x + inner * Math.Cos(angle);
                ring[2 * index + 1] = y + inner * Math.Sin(angle);
            }
            return ring;
        }

        /// <summary>How far the green nearest a hole's end reaches past it along the hole's last heading.</summary>
        private static double PastTheGreen(Hole hole, List<SurveyArea> areas)
        {
            int points = hole.Line.Length / 2;
            double passX = hole.Line[2 * points - 2];
            double passY = hole.Line[2 * points - 1];
            double dx, dy;
            Heading(hole.Line, false, out dx, out dy);
            double[] green = null;
            // Only greens within 30 m of the hole's end are taken; a green holding the end counts
            // as 0 m away.
            double nearest = 30;
            foreach (var area in areas)
            {
                if (area.kind != SurveyAreaKind.Green)
                {
                    continue;
                }
                var ring = SurveyPoints.Parse(area.outline);
                if (ring.Length < 6)
                {
                    continue;
                }
                double distance = Planar.Contains(ring, passX, passY) ? 0 : Planar.DistanceToRing(ring, passX, passY);
                if (distance < nearest)
                {
                    nearest = distance;
                    green = ring;
                }
            }
            double pastGreen = 0;
            // The furthest green point is measured along the last heading; points behind give
            // negative values, so the result is never below 0.
            for (int index = 0; green != null && index + 1 < green.Length; index += 2)
            {
                pastGreen = Math.Max(pastGreen, (green[index] - passX) * dx + (green[index + 1] - passY) * dy);
            }
            return pastGreen;
        }

        /// <summary>Whether an outline touches any of the rings at all.</summary>
        private static bool Touches(double[] outline, List<Shape> rings)
        {
            var area = new Shape(outline);
            // Rings whose bounding box misses the outline's box cannot touch it and are set aside
            // first.
            var near = rings.Where(ring => ring.MaxX >= area.MinX && ring.MinX <= area.MaxX && ring.MaxY >= area.MinY && ring.MinY <= area.MaxY).ToList();
            if (near.Count == 0)
            {
                return false;
            }
            int points = outline.Length / 2;
            for (int index = 0; index < points; index++)
            {
                int next = (index + 1) % points;
                double ax = outline[2 * index], ay = outline[2 * index + 1];
                double bx = outline[2 * next], by = outline[2 * next + 1];
                // Edges are walked in steps of at most 5 m, so contact thinner than that between
                // samples can be missed by this pass.
                int steps = Math.Max(1, (int)Math.Ceiling(Planar.Distance(ax, ay, bx, by) / Step));
                for (int step = 0; step < steps; step++)
                {
                    double x = ax + (bx - ax) * step / steps;
                    double y = ay + (by - ay) * step / steps;
                    if (near.Any(ring => ring.Contains(x, y)))
                    {
                        return true;
                    }
                }
            }
            // The second pass catches a ring lying wholly inside the outline, which no edge sample
            // would hit.
            foreach (var ring in near)
            {
                for (int index = 0; index + 1 < ring.Ring.Length; index += 2)
                {
                    if (area.Contains(ring.Ring[index], ring.Ring[index + 1]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adds to the line the course's own tees, greens, fairways and hole places that
        /// the settled boundary still calls out, and tells whether any were added.
        /// </summary>
        private static bool KeepOwnGroundIn(List<CourseSurvey> surveys, List<Hole> holes, List<SurveyArea> areas, SettledPropertyLine settled, SurveyPropertyLine line)
        {
            // Places to keep in, with the ground that is added when one is out.
            var keep = new List<(double x, double y, double[] band)>();
            foreach (var hole in holes)
            {
                // The hole's own pin and tees.
                for (int index = 0; index + 1 < hole.Spots.Length; index += 2)
                {
                    // Each tee or pin put back brings a 10 m circle around it.
                    keep.Add((hole.Spots[index], hole.Spots[index + 1], Round(hole.Spots[index], hole.Spots[index + 1], RoomBeyond)));
                }
            }
            foreach (var area in areas)
            {
                if (area.kind == SurveyAreaKind.Green || area.kind == SurveyAreaKind.Fairway || area.kind == SurveyAreaKind.Tee)
                {
                    var ring = SurveyPoints.Parse(area.outline);
                    if (ring.Length >= 6)
                    {
                        var shape = new Shape(ring);
                        // Rings wider or taller than 20 km are passed over, since the grid below
                        // would hold millions of places.
                        if (shape.MaxX - shape.MinX <= 20000 && shape.MaxY - shape.MinY <= 20000)
                        {
                            // A fairway is checked only where a hole's line crosses it, and puts
                            // the whole fairway back if any such place is out.
                            if (area.kind == SurveyAreaKind.Fairway)
                            {
                                foreach (var hole in holes)
                                {
                                    for (double along = 0; along <= hole.Length; along += Step)
                                    {
                                        double x, y;
                                        Planar.PointAlong(hole.Line, along, out x, out y);
                                        if (shape.Contains(x, y))
                                        {
                                            keep.Add((x, y, ring));
                                        }
                                    }
                                }
                            }
                            else if (holes.Any(hole => HoldsAny(shape, hole.Spots) || LineOnIt(shape, hole)))
                            {
                                // Other areas that hold a hole's spot or line are checked on a 3 m
                                // grid from cell centres, so areas under 3 m across may give no
                                // places.
                                for (double y = shape.MinY + CheckStep / 2; y < shape.MaxY; y += CheckStep)
                                {
                                    for (double x = shape.MinX + CheckStep / 2; x < shape.MaxX; x += CheckStep)
                                    {
                                        if (shape.Contains(x, y))
                                        {
                                            keep.Add((x, y, ring));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            var keepAnyway = false;
            // Up to two passes, since ground put back can change what else is out.
            for (int pass = 0; pass < 2; pass++)
            {
                var added = new List<double[]>();
                // Each band is added at most once per pass, though a band put back can be added
                // again by the second pass.
                var taken = new HashSet<double[]>();
                foreach (var survey in surveys)
                {
                    var asSettled = WithLine(survey, settled, line);
                    var rule = OutOfBounds.For(asSettled, OutOfBoundsRules.PropertyLine);
                    if (rule == null)
                    {
                        // Without a rule the rest of the surveys are skipped too, since each reads
                        // the same line.
                        break;
                    }
                    foreach (var (x, y, band) in keep)
                    {
                        if (rule.IsOut(x, y) && taken.Add(band))
                        {
                            added.Add(band);
                        }
                    }
                }
                if (added.Count == 0)
                {
                    break;
                }
                // Added bands join the line at once, so the second pass reads the course with them
                // in.
                line.added = (line.added ?? new List<string>()).Concat(Format(added)).ToList();
                keepAnyway = true;
            }
            return keepAnyway;
        }

        private static CourseSurvey WithLine(CourseSurvey survey, SettledPropertyLine settled, SurveyPropertyLine line)
        {
            // The survey as read under the boundary being settled and the line around it.
            return new CourseSurvey
            {
                latitude = survey.latitude,
                longitude = survey.longitude,
                seaLevel = survey.seaLevel,
                terrain = survey.terrain,
                areas = survey.areas,
                lines = survey.lines,
                holes = survey.holes,
                boundary = settled.Boundary,
                boundaryCutouts = settled.BoundaryCutouts,
                propertyLine = line,
            };
        }

        private static bool LineOnIt(Shape shape, Hole hole)
        {
            for (double along = 0; along <= hole.Length; along += Step)
            {
                double x, y;
                Planar.PointAlong(hole.Line, along, out x, out y);
                if (shape.Contains(x, y))
                {
                    return true;
                }
            }
            int points = hole.Line.Length / 2;
            return shape.Contains(hole.Line[2 * points - 2], hole.Line[2 * points - 1]);
        }

        private static bool HoldsAny(Shape shape, double[] places)
        {
            for (int index = 0; index + 1 < places.Length; index += 2)
            {
                if (shape.Contains(places[index], places[index + 1]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether a ring holds enough water to be taken as the water being marked.</summary>
        public static bool HoldsWater(double[] ring, IEnumerable<double[]> water)
        {
            var shape = new Shape(ring);
            double held = 0, area = Math.Abs(Planar.SignedArea(ring));
            foreach (var pond in water)
            {
                if (pond == null || pond.Length < 6)
                {
                    continue;
                }
                double cx, cy;
                Planar.Centroid(pond, out cx, out cy);
                if (shape.Contains(cx, cy))
                {
                    held += Math.Abs(Planar.SignedArea(pond));
                }
            }
            // Ponds count by their centroid, so a pond only partly inside counts whole; a ring
            // 1000 m² in size needs at least 250 m² of ponds.
            return held > 0 && held >= area * WaterShare;
        }

        /// <summary>Whether any hole runs more than 50 m inside the ring.</summary>
        private static bool PlayedThrough(double[] ring, List<Hole> holes)
        {
            return holes.Any(hole => CourseAssembler.LongestRunInside(ring, hole.Line) > 50);
        }

        /// <summary>Whether the ring holds any hole's tee or pin.</summary>
        private static bool HoldsSpot(double[] ring, List<Hole> holes)
        {
            var shape = new Shape(ring);
            return holes.Any(hole => HoldsAny(shape, hole.Spots));
        }

        /// <summary>A marked line counts only if it lies inside the outline or near a hole.</summary>
        private static bool NearTheCourse(double[] line, List<double[]> outline, List<Hole> holes)
        {
            for (int index = 0; index + 1 < line.Length; index += 2)
            {
                double x = line[index], y = line[index + 1];
                // A point counts as near within 60 m of any hole's line, even when no outline was
                // read.
                if (outline.Any(ring => Planar.Contains(ring, x, y)) || holes.Any(hole => { double along; return Planar.DistanceToLine(hole.Line, x, y, out along) <= NearPlay; }))
                {
                    return true;
                }
            }
            return false;
        }

        private static List<Shape> ShapesOf(IEnumerable<SurveyArea> areas)
        {
            return ShapesOf(areas.Select(area => SurveyPoints.Parse(area.outline)));
        }

        private static List<Shape> ShapesOf(IEnumerable<double[]> rings)
        {
            return rings.Where(ring => ring != null && ring.Length >= 6).Select(ring => new Shape(ring)).ToList();
        }

        private static List<string> Format(IEnumerable<double[]> rings)
        {
            return rings.Select(ring => SurveyPoints.Format(ring)).ToList();
        }

        private static string NumberList(List<int> numbers)
        {
            if (numbers.Count == 1)
            {
                return numbers[0].ToString(CultureInfo.InvariantCulture);
            }
            var head = string.Join(", ", numbers.Take(numbers.Count - 1).Select(number => number.ToString(CultureInfo.InvariantCulture)).ToArray());
            return head + " and " + numbers[numbers.Count - 1].ToString(CultureInfo.InvariantCulture);
        }

        private sealed class Hole
        {
            public int Number;
            public double[] Line;
            public double Length;
            public double[] Spots;
        }

        /// <summary>A ring with its bounding box, so a point that cannot be inside it is dismissed without walking it.</summary>
        private sealed class Shape
        {
            public double[] Ring;
            public double MinX, MinY, MaxX, MaxY;

            public Shape(double[] ring)
            {
                Ring = ring;
                Planar.Bounds(ring, out MinX, out MinY, out MaxX, out MaxY);
            }

            public bool Contains(double x, double y)
            {
                return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && Planar.Contains(Ring, x, y);
            }
        }
    }
}
