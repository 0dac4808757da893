using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Turns the lines and polygons of one course in OpenStreetMap into a course of this simulator: a
    /// centreline for each hole from its tee to its green, the green, tee and fairway polygons, bunkers,
    /// water and woodland, paths and streams, and trees, all on a flat map in metres around the centre
    /// of the course's holes.
    /// </summary>
    public static class CourseAssembler
    {
        /// <summary>The credit wanted for the layout.</summary>
        public const string Attribution = "Course layout © OpenStreetMap contributors (ODbL 1.0, openstreetmap.org/copyright)";

        /// <summary>
        /// Tolerance in metres for simplifying mapped outlines and lines.
        /// </summary>
        private const double OutlineTolerance = 0.15;
        /// <summary>Margin added around the holes' frames for the terrain grid, in metres.</summary>
        private const double GridSpare = 14.0;
        /// <summary>No more samples in the terrain grid than this.</summary>
        private const int MaxGridSamples = 260000;
        /// <summary>Nearest distance either side of a hole line at which the tree band is sampled, in metres.</summary>
        private const double TreeBandInner = 25.0;
        /// <summary>Farthest distance either side of a hole line at which the tree band is sampled, in metres.</summary>
        private const double TreeBandOuter = 75.0;
        /// <summary>Share of the tree band drawn as woods at which no trees are filled in.</summary>
        public const double FullyMappedShare = 0.35;
        /// <summary>Tree density given to holes when none of the tree band is drawn as woods.</summary>
        public const double UnmappedTreeDensity = 0.8;
        /// <summary>What the course's record says when the map server cut its answer short.</summary>
        public const string CutShortNote = "The map server cut its answer short, so part of the course may be missing. Import it again later.";

        /// <summary>
        /// Longest line, in metres, that gets par three when the map gives none.
        /// </summary>
        private const double ParThreeMeters = 237.744;
        /// <summary>
        /// Longest line, in metres, that gets par four; past this a hole is par five.
        /// </summary>
        private const double ParFourMeters = 448.056;
        /// <summary>Share of a hole line's samples that may lie outside the property boundary.</summary>
        public const double BoundaryLeeway = 0.1;
        /// <summary>Longest run of a hole line outside the boundary, in metres, that is forgiven between two runs inside it.</summary>
        public const double BoundaryGapMeters = 50.0;

        /// <summary>Spacing of the samples taken along a hole line against the boundary, in metres.</summary>
        private const double BoundaryStep = 5.0;

        public static CoursePlan Plan(IList<OsmElement> elements, string courseReference, string name, string address,
            bool makeUpFairways = true, string selector = null, bool plainNames = false, bool mapComplete = true)
        {
            // Nulls become empty strings so the stored survey never holds a null source or
            // address.
            var plan = new CoursePlan { SourceId = courseReference ?? string.Empty, Address = address ?? string.Empty, PlainNames = plainNames };

            OsmElement property = elements.FirstOrDefault(e => e.Reference == courseReference);
            // A name passed in wins over the map's name. With neither, the plan keeps its default
            // name.
            if (!string.IsNullOrWhiteSpace(name)) plan.Name = name.Trim();
            else if (property != null && !string.IsNullOrWhiteSpace(property.Tag("name"))) plan.Name = property.Tag("name").Trim();

            List<OsmElement> holeWays = elements.Where(e => e.Type == "way" && e.Is("golf", "hole") && e.Geometry.Count >= 2 && !e.IsClosedWay).ToList();
            if (holeWays.Count == 0) throw new InvalidOperationException(NothingToBuild(elements));
            // The map is first centred on every hole line so the outline test and course grouping
            // work in metres. It is centred again below on the chosen course's holes alone.
            plan.Map = MapCenteredOn(holeWays);

            // Holes inside the course's own outline are kept; where the map holds several courses, only the
            // chosen one's holes go on, and the others are noted.
            List<double[]> ownBoundary = PropertyLineSource.OuterRings(property, plan.Map);
            // The outline filter runs before courses are found, so holes outside it cannot form a
            // course of their own.
            if (ownBoundary.Count > 0) holeWays = HolesInside(holeWays, ownBoundary, plan);
            plan.Courses = MapCourses.Find(holeWays, plan.Map);
            plan.Course = MapCourses.Choose(plan.Courses, selector);
            var leftOut = new List<OsmElement>();
            if (plan.Course != null)
            {
                // Holes of the courses not chosen are kept aside to tell their tees, greens and
                // areas apart from ours.
                leftOut = holeWays.Where(way => !plan.Course.Ways.Contains(way)).ToList();
                holeWays = holeWays.Where(way => plan.Course.Ways.Contains(way)).ToList();
                // Only numbered holes of other courses count toward the note.
                string pickedNote = PickedNote(plan, leftOut.Count(way => HoleNumber(way) > 0));
                if (pickedNote != null)
                {
                    plan.Notes.Add(pickedNote);
                    plan.RoutingNotes.Add(pickedNote);
                }
            }
            // Every local coordinate from here on is against this second centre. Rings made
            // against the first centre are not carried over.
            plan.Map = MapCenteredOn(holeWays);
            plan.PropertyLine = PropertyLineSource.From(elements, courseReference, plan.Map, mapComplete);

            var raw = new List<RawHole>();
            foreach (OsmElement way in holeWays)
            {
                var hole = new RawHole { Element = way, Line = ToLocal(way.Geometry, plan.Map), Number = HoleNumber(way) };
                hole.Length = Planar.Length(hole.Line);
                raw.Add(hole);
            }
            JoinSplitHoles(raw, plan);
            // Lines too short to hold a tee and a green are skipped.
            raw = raw.Where(hole => hole.Length >= TreeBandInner).ToList();
            // Counted after the short lines are dropped, so only usable holes are reported as
            // unnumbered.
            int unnumbered = raw.Count(hole => hole.Number <= 0);
            if (unnumbered > 0)
            {
                string note = unnumbered + (unnumbered == 1 ? " hole has" : " holes have") + " no number on the map and " + (unnumbered == 1 ? "was" : "were") + " left out.";
                plan.Notes.Add(note);
                plan.RoutingNotes.Add(note);
            }
            // Unnumbered holes are dropped only after they are counted for the note above.
            raw = raw.Where(hole => hole.Number > 0).ToList();
            if (raw.Count == 0) throw new InvalidOperationException("The holes of this course have no numbers on the map (the 'ref' of each golf=hole line), so their order is not known.");

            // Green, tee and other area polygons, pins and trees.
            List<double[]> greens = new List<double[]>();
            var tees = new List<TeeFeature>();
            var pins = new List<double[]>();
            var lakes = new List<SurveyAreaDraft>();
            var hazardOutlines = new List<SurveyAreaDraft>();
            var drafts = new List<SurveyAreaDraft>();
            var coastlines = new List<OsmElement>();
            // Another course's features are told apart by the course name the map gives them.
            string pickedKey = plan.Course != null && plan.Course.Named ? CourseSelector.Key(plan.Course.Name) : string.Empty;
            var otherCourses = new HashSet<string>(plan.Course == null ? Enumerable.Empty<string>()
                : plan.Courses.Where(course => !ReferenceEquals(course, plan.Course) && course.Named).Select(course => CourseSelector.Key(course.Name)), StringComparer.Ordinal);
            foreach (OsmElement element in elements)
            {
                // The course key is read only when there is a chosen name or another named course
                // to compare it with. Otherwise every element counts as neither ours nor
                // elsewhere.
                string key = otherCourses.Count > 0 || pickedKey.Length > 0 ? MapCourses.CourseKeyOf(element) : string.Empty;
                bool elsewhere = key.Length > 0 && otherCourses.Contains(key);
                bool mapped = key.Length > 0 && key == pickedKey;

                if (element.Type == "node")
                {
                    if (element.Geometry.Count == 0) continue;
                    double[] point = ToLocal(element.Geometry, plan.Map);
                    if (element.Is("golf", "pin")) pins.Add(point);
                    else if (element.Is("golf", "tee"))
                    {
                        // A tee named for another course is not collected at all, so it can never
                        // be assigned to one of our holes.
                        if (!elsewhere)
                            tees.Add(new TeeFeature { Ring = null, X = point[0], Y = point[1], Number = HoleNumber(element), Ours = mapped });
                    }
                    else if (element.Is("natural", "tree"))
                    {
                        // Trees are stored flat as x, y pairs, two entries per tree.
                        plan.Trees.Add(point[0]); plan.Trees.Add(point[1]);
                    }
                    continue;
                }

                double width;
                SurveyLineKind lineKind;
                if (TryLineKind(element, out lineKind, out width))
                {
                    // A relation that matches a line kind is skipped without being drawn, and is
                    // not tried as an area either.
                    if (element.Type == "way" && element.Geometry.Count >= 2)
                        plan.Lines.Add(new SurveyLine
                        {
                            kind = lineKind,
                            width = width,
                            points = SurveyPoints.Format(Planar.Simplify(ToLocal(element.Geometry, plan.Map), OutlineTolerance, false)),
                            tags = MapTags.ForLine(element)
                        });
                    continue;
                }

                // Coastlines are kept aside to decide whether the course lies by the sea.
                if (element.Type == "way" && element.Is("natural", "coastline"))
                {
                    coastlines.Add(element);
                    continue;
                }

                SurveyAreaKind kind;
                bool hazardOutline;
                if (!TryAreaKind(element, out kind, out hazardOutline)) continue;
                // A multipolygon can give several outer rings. Each becomes its own draft sharing
                // the same tags.
                foreach (SurveyAreaDraft area in AreasOf(element, plan.Map, kind))
                {
                    area.Tags = MapTags.ForArea(element);
                    area.Other = elsewhere;
                    area.NamedOther = elsewhere;
                    if (hazardOutline) hazardOutlines.Add(area); else drafts.Add(area);
                    // Greens named for another course are kept as areas but never become
                    // candidates for our holes.
                    if (kind == SurveyAreaKind.Green) { if (!elsewhere) greens.Add(area.Ring); }
                    else if (kind == SurveyAreaKind.Water && !hazardOutline) lakes.Add(area);
                    else if (kind == SurveyAreaKind.Tee && !elsewhere)
                    {
                        double cx, cy; Planar.Centroid(area.Ring, out cx, out cy);
                        tees.Add(new TeeFeature { Ring = area.Ring, X = cx, Y = cy, Number = HoleNumber(element), Ours = mapped });
                    }
                }
            }
            // A hazard outline drawn around plain water hands its marking to that water; one around no
            // water is kept as an area of its own.
            foreach (SurveyAreaDraft outline in hazardOutlines)
            {
                bool plain = false;
                foreach (SurveyAreaDraft lake in lakes)
                {
                    double cx, cy; Planar.Centroid(lake.Ring, out cx, out cy);
                    // Every plain water whose centroid lies in the outline takes its marking. The
                    // outline itself is dropped once any water is found inside it, so the hazard
                    // is not drawn twice.
                    if (Planar.Contains(outline.Ring, cx, cy)) { plain = true; lake.Tags = PenaltyAreas.CarryMarking(lake.Tags, outline.Tags); }
                }
                if (!plain) drafts.Add(outline);
            }
            if (plan.Course != null)
                SetOthersApart(raw, leftOut, plan.Map, greens, tees, drafts);

            // Each hole is turned to run from its tee to its green, then grouped into rounds.
            foreach (RawHole hole in raw)
                Orient(hole, greens, tees);
            foreach (List<RawHole> round in Rounds(raw, plan))
            {
                var planned = new List<PlannedHole>();
                foreach (RawHole hole in round)
                {
                    // The playing number passed in is the hole's place in its round, starting at
                    // 1.
                    PlannedHole plannedHole = PlanHole(hole, planned.Count + 1, greens, pins, drafts, plan);
                    // A hole named after the course itself, or any hole when plain names are asked for, keeps no name.
                    if (plan.PlainNames || plan.Course != null && MapCourses.NameIsTheCourses(hole.Element, plan.Course)) plannedHole.Name = string.Empty;
                    planned.Add(plannedHole);
                }
                if (planned.Count > 0) plan.Rounds.Add(planned);
            }
            // Tee numbers are trusted as this course's only when no course was chosen from
            // several.
            AssignTees(plan, tees, plan.Course == null);

            // A hole given par in the map keeps it; the others are scored by their length.
            var guessedPar = new List<int>();
            // The length is taken again because AssignTees has moved each line's start to its back
            // tee.
            foreach (PlannedHole hole in plan.Rounds.SelectMany(round => round)) { hole.Length = Planar.Length(hole.Line);
                // A guessed par is taken from the second tee pick, about 40% of the way from front
                // to back, not from the back tee. That is why the par set in PlanHole is replaced
                // here.
                if (!hole.ParOnMap) { hole.Par = ParForLength(LengthFrom(hole, new[] { hole.Tees[2], hole.Tees[3] })); guessedPar.Add(hole.Number); } }
            if (guessedPar.Count == 1) plan.Notes.Add("The par of hole " + guessedPar[0] + " was worked out from its length.");
            else if (guessedPar.Count > 1 && guessedPar.Count == plan.HoleCount) plan.Notes.Add("The map has no pars, so every par was worked out from its hole's length.");
            else if (guessedPar.Count > 1) plan.Notes.Add("The pars of holes " + NumberList(guessedPar) + " were worked out from their lengths.");

            var made = new List<int>();
            foreach (PlannedHole hole in plan.Rounds.SelectMany(round => round))
            {
                hole.FairwayOnMap = HasMappedFairway(hole.Line, drafts);
                // Fairways are made up only for holes of par four or more, and only when asked
                // for.
                if (!hole.FairwayOnMap && hole.Par >= 4 && makeUpFairways)
                {
                    List<double[]> corridor = MadeUpFairway(hole, drafts, plan.Areas);
                    foreach (double[] ring in corridor) drafts.Add(new SurveyAreaDraft { Kind = SurveyAreaKind.Fairway, Ring = ring, Hole = hole.Number, MadeUp = true });
                    if (corridor.Count > 0) { hole.FairwayMadeUp = true; made.Add(hole.Number); }
                }
            }
            if (made.Count == 1) plan.Notes.Add("Hole " + made[0] + " has no fairway on the map; one was made up along the line of play.");
            else if (made.Count > 1) plan.Notes.Add("Holes " + NumberList(made) + " have no fairway on the map; one was made up along each line of play.");

            // Bounds: the frames of every hole, plus the grid's spare.
            plan.West = plan.South = double.MaxValue;
            plan.East = plan.North = double.MinValue;
            foreach (PlannedHole hole in plan.Rounds.SelectMany(round => round))
            {
                hole.Length = Planar.Length(hole.Line);
                hole.Frame = SurveyFrame.For(hole.Line, new[] { hole.Tees, hole.Green });
                // All four corners of each frame are taken. A frame turned to the hole's direction
                // reaches its bounds at a corner, not at the line.
                foreach (double alongHole in new[] { 0.0, hole.Frame.Size })
                    foreach (double acrossHole in new[] { 0.0, hole.Frame.Size })
                    {
                        double x, y; hole.Frame.ToMap(alongHole, acrossHole, out x, out y);
                        plan.West = Math.Min(plan.West, x); plan.East = Math.Max(plan.East, x);
                        plan.South = Math.Min(plan.South, y); plan.North = Math.Max(plan.North, y);
                    }
            }
            plan.West -= GridSpare; plan.South -= GridSpare; plan.East += GridSpare; plan.North += GridSpare;

            // Cutouts are dropped when they hold water, or when a hole line runs more than 50 m
            // inside them. Both lists are filtered with the same hole test but their own water
            // test.
            if (plan.PropertyLine.Cutouts.Count > 0 || plan.PropertyLine.EarlierCutouts != null && plan.PropertyLine.EarlierCutouts.Count > 0)
            {
                List<PlannedHole> planned = plan.Rounds.SelectMany(round => round).ToList();
                List<double[]> water = drafts.Where(draft => draft.Kind == SurveyAreaKind.Water).Select(draft => draft.Ring).ToList();
                // With no earlier cutouts yet, they start as a copy of the current list before
                // filtering.
                plan.PropertyLine.EarlierCutouts = (plan.PropertyLine.EarlierCutouts ?? plan.PropertyLine.Cutouts)
                    .Where(cutout => !PropertyLineSource.HeldWaterEarlier(cutout, water) && !planned.Any(hole => LongestRunInside(cutout, hole.Line) > BoundaryGapMeters)).ToList();
                plan.PropertyLine.Cutouts = plan.PropertyLine.Cutouts
                    .Where(cutout => !PropertyLines.HoldsWater(cutout, water) && !planned.Any(hole => LongestRunInside(cutout, hole.Line) > BoundaryGapMeters)).ToList();
            }

            List<PlannedHole> allHoles = plan.Rounds.SelectMany(round => round).ToList();
            foreach (SurveyAreaDraft area in drafts)
            {
                double minX, minY, maxX, maxY; Planar.Bounds(area.Ring, out minX, out minY, out maxX, out maxY);
                // Areas wholly outside the bounds are dropped. One that only reaches in is kept
                // whole.
                if (maxX < plan.West || minX > plan.East || maxY < plan.South || minY > plan.North) continue;
                double cx, cy;
                Planar.Centroid(area.Ring, out cx, out cy);
                plan.Areas.Add(new SurveyArea
                {
                    kind = area.Kind,
                    hole = area.Hole > 0 ? area.Hole : area.Kind == SurveyAreaKind.Woods || area.Other ? 0 : NearestHole(allHoles, cx, cy, within: 90),
                    outline = SurveyPoints.Format(area.Ring),
                    islands = area.Islands.Count > 0 ? area.Islands.Select(island => SurveyPoints.Format(island)).ToList() : null,
                    tags = area.Tags
                });
            }
            // Lines are kept by the same test as areas: dropped only when wholly outside the
            // bounds.
            plan.Lines = plan.Lines.Where(line => { double minX, minY, maxX, maxY; Planar.Bounds(SurveyPoints.Parse(line.points), out minX, out minY, out maxX, out maxY); return !(maxX < plan.West || minX > plan.East || maxY < plan.South || minY > plan.North); }).ToList();
            var keptTrees = new List<double>();
            // The loop steps by pairs and stops before an odd last entry, so a stray lone value is
            // never read as half a tree.
            for (int p = 0; p + 1 < plan.Trees.Count; p += 2)
                if (plan.Trees[p] >= plan.West && plan.Trees[p] <= plan.East && plan.Trees[p + 1] >= plan.South && plan.Trees[p + 1] <= plan.North)
                { keptTrees.Add(plan.Trees[p]); keptTrees.Add(plan.Trees[p + 1]); }
            plan.Trees = keptTrees;
            plan.HasCoast = coastlines.Any(coast =>
            {
                double[] line = ToLocal(coast.Geometry, plan.Map);
                double length = Planar.Length(line);
                // The coast is sampled every 20 m. A coastline that only touches a corner of the
                // bounds between samples can be missed.
                for (double d = 0; d <= length; d += 20)
                {
                    double x, y; Planar.PointAlong(line, d, out x, out y);
                    if (x >= plan.West && x <= plan.East && y >= plan.South && y <= plan.North) return true;
                }
                return false;
            });

            Summarize(plan);
            return plan;
        }

        /// <summary>
        /// The centre of the given ways' points, rounded to five decimals, as the origin of the local map.
        /// </summary>
        private static LocalMap MapCenteredOn(IEnumerable<OsmElement> ways)
        {
            double south = double.MaxValue, north = double.MinValue, west = double.MaxValue, east = double.MinValue;
            foreach (OsmElement way in ways)
                foreach (GeoPoint point in way.Geometry)
                {
                    south = Math.Min(south, point.Latitude); north = Math.Max(north, point.Latitude);
                    west = Math.Min(west, point.Longitude); east = Math.Max(east, point.Longitude);
                }
            // Rounded to five decimals, which keeps the origin the same for holes differing by
            // less than that.
            return new LocalMap(Math.Round(0.5 * (south + north), 5), Math.Round(0.5 * (west + east), 5));
        }

        private static string NothingToBuild(IList<OsmElement> elements)
        {
            int greens = elements.Count(e => e.Is("golf", "green")), fairways = elements.Count(e => e.Is("golf", "fairway"));
            // The message counts greens and fairways over all elements to tell the user what the
            // map does have.
            string drawn = greens + fairways > 0 ? "OpenStreetMap has " + greens + (greens == 1 ? " green and " : " greens and ") + fairways + (fairways == 1 ? " fairway here, but " : " fairways here, but ") : "OpenStreetMap has only the outline of this course: ";
            return drawn + "no holes drawn as lines from tee to green (golf=hole), which is what says where each hole starts, ends and what number it is. It can be added to the map by anyone at openstreetmap.org; then the course can be imported.";
        }

        /// <summary>The share of the tree band, over every hole of <paramref name="plan"/>, that the map has drawn as woods.</summary>
        public static double MappedTreeShare(CoursePlan plan)
        {
            return plan == null ? 0.0 : MappedTreeShare(plan.Rounds.SelectMany(round => round).Select(hole => hole.Line), plan.Areas, plan.Lines, plan.Trees);
        }

        /// <summary>The share of the tree band, over every hole of a stored <paramref name="survey"/>, that the survey shows woodland on.</summary>
        public static double MappedTreeShare(CourseSurvey survey)
        {
            return survey == null ? 0.0 : MappedTreeShare(survey.holes.Select(hole => SurveyPoints.Parse(hole == null ? null : hole.line)), survey.areas, survey.lines, SurveyPoints.Parse(survey.trees));
        }

        /// <summary>
        /// The share of the band, sampled every eight metres along every line of <paramref name="holeLines"/>
        /// and every eight metres either side of it between <see cref="TreeBandInner"/> and <see cref="TreeBandOuter"/>,
        /// that sits in mapped woodland: inside a wood, near a tree row or near a single tree.
        /// </summary>
        private static double MappedTreeShare(IEnumerable<double[]> holeLines, List<SurveyArea> areas, List<SurveyLine> lines, IList<double> trees)
        {
            // Rings with fewer than three points and rows with fewer than two are skipped because
            // they cannot contain or lie near anything.
            var woods = (areas ?? new List<SurveyArea>()).Where(area => area != null && area.kind == SurveyAreaKind.Woods).Select(area => SurveyPoints.Parse(area.outline)).Where(ring => ring.Length >= 6).ToList();
            var rows = (lines ?? new List<SurveyLine>()).Where(line => line != null && line.kind == SurveyLineKind.TreeRow).Select(line => SurveyPoints.Parse(line.points)).Where(points => points.Length >= 4).ToList();
            trees = trees ?? new List<double>();
            int sampled = 0, mapped = 0;
            foreach (double[] hole in holeLines)
            {
                if (hole == null) continue;
                for (int end = 2; end + 1 < hole.Length; end += 2)
                {
                    double sx = hole[end - 2], sy = hole[end - 1], lead = Planar.Distance(sx, sy, hole[end], hole[end + 1]);
                    // Segments shorter than a metre give no usable direction, so they add no
                    // samples.
                    if (lead < 1.0) continue;
                    double alongX = (hole[end] - sx) / lead, alongY = (hole[end + 1] - sy) / lead;
                    // Each station is sampled at 25, 33, ... 73 m on both sides: seven distances
                    // per side, fourteen samples per station every 8 m.
                    for (double station = 0; station < lead; station += 8)
                    {
                        double stationX = sx + alongX * station, stationY = sy + alongY * station;
                        for (int side = -1; side <= 1; side += 2)
                            for (double across = TreeBandInner; across <= TreeBandOuter; across += 8)
                            {
                                sampled++;
                                // The side vector is the direction of travel turned a quarter,
                                // with side picking left or right of the line.
                                if (IsMappedTreeGround(stationX - alongY * side * across, stationY + alongX * side * across, woods, rows, trees, 18)) mapped++;
                            }
                    }
                }
            }
            // With no usable hole line, the share is 0, which reads as no woods mapped and fills
            // trees in at full density.
            return sampled == 0 ? 0.0 : (double)mapped / sampled;
        }

        /// <summary>Whether the (x, y) ground is inside a wood, within <paramref name="reach"/> metres of a tree row, or within <paramref name="reach"/> metres either way of a single tree.</summary>
        private static bool IsMappedTreeGround(double x, double y, List<double[]> woods, List<double[]> rows, IList<double> trees, double reach)
        {
            foreach (double[] ring in woods) if (Planar.Contains(ring, x, y)) return true;
            foreach (double[] line in rows) { double distance; if (Planar.DistanceToLine(line, x, y, out distance) < reach) return true; }
            // A single tree covers a square, not a circle: within 18 m on both axes.
            for (int i = 0; i + 1 < trees.Count; i += 2) if (Math.Abs(trees[i] - x) < reach && Math.Abs(trees[i + 1] - y) < reach) return true;
            return false;
        }

        /// <summary>
        /// Builds the simulator's courses from the plan: the terrain is sampled once over the plan's bounds
        /// through <paramref name="heightAt"/> (latitude, longitude; NaN where there is no elevation), and
        /// each round becomes one <see cref="CourseSpec"/>. A course by the sea gets the flat water level of
        /// the grid as its sea level, or nought where there is none.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="plan"/> or <paramref name="heightAt"/> is null.</exception>
        public static List<CourseSpec> Build(CoursePlan plan, Func<double, double, double> heightAt, string elevationSource, DateTime? importedUtc = null)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (heightAt == null) throw new ArgumentNullException("heightAt");

            double flatWater;
            SurveyTerrain terrain = SampleTerrain(plan, heightAt, out flatWater);
            // A course by the sea gets a sea level even when the grid shows no flat water; it is
            // then 0.
            double? sea = plan.HasCoast ? (double?)(double.IsNaN(flatWater) ? 0.0 : flatWater) : null;
            // Trees count as mapped when there is a wood, a tree row or at least five single trees.
            bool treesMapped = plan.Areas.Any(area => area.kind == SurveyAreaKind.Woods) || plan.Lines.Any(line => line.kind == SurveyLineKind.TreeRow) || plan.Trees.Count >= 10;
            double share = MappedTreeShare(plan);
            // The density falls linearly to nought as the mapped share reaches 35%. At a 10% share
            // it is (1 - 0.1 / 0.35) × 0.8 ≈ 0.571. From 35% on it is 0 and no note is written.
            double treeDensity = Math.Round(Math.Max(0.0, 1.0 - share / FullyMappedShare) * UnmappedTreeDensity, 3);
            if (treeDensity > 0) plan.Notes.Add(string.Format(CultureInfo.InvariantCulture, "OpenStreetMap has {0:F0}% of the ground beside these holes drawn as woods, so the rest of the course's trees were filled in.", share * 100.0));

            var courses = new List<CourseSpec>();
            for (int p = 0; p < plan.Rounds.Count; p++)
            {
                List<PlannedHole> planned = plan.Rounds[p];
                // With several rounds each gets a number after the name, as in "Name (2)", so
                // seeds and names differ between them.
                string courseName = plan.Rounds.Count == 1 ? plan.Name : plan.Name + " (" + (p + 1) + ")";
                var survey = new CourseSurvey
                {
                    source = "OpenStreetMap + " + elevationSource,
                    attribution = Attribution + ". Elevation: Mapzen terrain tiles on AWS Open Data (USGS 3DEP, SRTM, GMTED2010, ETOPO1 and national lidar surveys).",
                    sourceId = plan.SourceId,
                    sourceCourse = plan.Course != null ? plan.Course.Name : null,
                    address = plan.Address,
                    imported = (importedUtc ?? DateTime.UtcNow).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    latitude = plan.Map.Latitude, longitude = plan.Map.Longitude, seaLevel = sea,
                    terrain = terrain,
                    areas = plan.Areas, lines = plan.Lines,
                    trees = SurveyPoints.Format(plan.Trees),
                    treesMapped = treesMapped
                };
                var spec = new CourseSpec
                {
                    name = courseName, style = plan.HasCoast ? CourseStyle.Links : CourseStyle.Parkland,
                    seed = StableHash(courseName), survey = survey
                };
                var report = new SurveyImportReport();
                foreach (PlannedHole hole in planned)
                {
                    spec.holes.Add(new HoleSpec { par = hole.Par, lengthMeters = Math.Round(hole.Length, 1), seed = StableHash(courseName + hole.Number), treeDensity = treeDensity });
                    survey.holes.Add(new SurveyHole { number = hole.Number, handicap = hole.Handicap, name = hole.Name, line = SurveyPoints.Format(hole.Line), pin = SurveyPoints.Format(hole.Pin), tees = SurveyPoints.Format(hole.Tees) });
                    report.holes.Add(ReportOf(hole));
                }
                // Passing null when the map was complete leaves no map note.
                report.SetNotes("map", new[] { plan.MapComplete ? null : CutShortNote });
                report.SetNotes("routing", plan.RoutingNotes.ToArray());
                survey.report = report;
                courses.Add(spec);
            }
            // The property line is settled over all the courses built and applied to each of them.
            SettledPropertyLine boundary = PropertyLines.Settle(courses.Select(course => course.survey).ToList(), plan.PropertyLine);
            foreach (CourseSpec spec in courses) boundary.ApplyTo(spec.survey);
            plan.Notes.AddRange(boundary.Notes);
            return courses;
        }

        /// <summary>
        /// Empties every hole and area name in <paramref name="course"/>.
        /// </summary>
        public static void DropMapNames(CourseSpec course)
        {
            CourseSurvey survey = course == null ? null : course.survey;
            if (survey == null) return;
            foreach (SurveyHole hole in survey.holes ?? new List<SurveyHole>())
            {
                if (hole != null) hole.name = string.Empty;
            }
            foreach (SurveyArea area in survey.areas ?? new List<SurveyArea>())
            {
                if (area != null) area.name = null;
            }
        }

        private static SurveyHoleReport ReportOf(PlannedHole hole)
        {
            var report = new SurveyHoleReport();
            report.number = hole.Number;
            report.tee = hole.TeeMadeUp ? "made up" : "map";
            report.teeSpots = hole.TeeSpots;
            report.green = hole.GreenMadeUp ? "made up" : "map";
            report.fairway = hole.FairwayOnMap ? "map" : (hole.FairwayMadeUp ? "made up" : "none");
            report.pin = hole.PinOnMap ? "map" : "center";
            report.par = hole.ParOnMap ? "map" : "length";
            report.notes = hole.Guesses.Count > 0 ? new List<string>(hole.Guesses) : (List<string>)null;
            return report;
        }

        /// <summary>
        /// Samples the elevation over the plan's bounds on a grid no larger than <see cref="MaxGridSamples"/>,
        /// fills the samples without elevation with the mean of the others and smooths the result.
        /// </summary>
        private static SurveyTerrain SampleTerrain(CoursePlan plan, Func<double, double, double> heightAt, out double flatWater)
        {
            double width = plan.East - plan.West, depth = plan.North - plan.South;
            double step = 4.0;
            while ((width / step + 1) * (depth / step + 1) > MaxGridSamples) step += 0.5;
            // Rounding up the counts makes the grid cover the whole bounds, reaching a little past
            // the east and north edges.
            int columns = (int)Math.Ceiling(width / step) + 1, rows = (int)Math.Ceiling(depth / step) + 1;
            var heights = new float[rows, columns];
            double total = 0.0; int known = 0;
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    double lat, lon;
                    plan.Map.ToGeo(plan.West + column * step, plan.South + row * step, out lat, out lon);
                    double height = heightAt(lat, lon);
                    heights[row, column] = (float)height;
                    if (!double.IsNaN(height)) { total += height; known++; }
                }
            // The flat water level is read before the gaps are filled. Otherwise the filled mean
            // would count as samples at one level.
            flatWater = FlatWaterLevel(heights);
            // Samples with no elevation take the mean of the known ones, or 0 when none is known.
            float fill = known > 0 ? (float)(total / known) : 0f;
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                    if (float.IsNaN(heights[row, column])) heights[row, column] = fill;
            return SurveyTerrain.FromHeights(plan.West, plan.South, step, Smooth(heights));
        }

        /// <summary>
        /// The level, to a fiftieth of a metre, that most samples between -3 and 4 metres share, when at
        /// least two percent of the known samples do; else NaN.
        /// </summary>
        public static double FlatWaterLevel(float[,] heights)
        {
            var levels = new Dictionary<int, int>();
            int total = 0, typical;
            foreach (float height in heights)
            {
                // Known samples outside -3 to 4 m still count toward the total, so the 2% share is
                // of all known samples, not only the low ones.
                if (float.IsNaN(height) || height < -3f || height > 4f) { total += float.IsNaN(height) ? 0 : 1; continue; }
                total++;
                // Heights are bucketed by multiplying by 50, which gives the fiftieth-of-a-metre
                // step. A height of 1.23 goes to bucket 62 and comes back as 1.24.
                int key = (int)Math.Round(height * BoundaryGapMeters);
                int already; levels.TryGetValue(key, out already); levels[key] = already + 1;
            }
            typical = 0; int level = 0;
            // On a tie in count, the first bucket met in dictionary order keeps the place.
            foreach (var entry in levels) if (entry.Value > typical) { typical = entry.Value; level = entry.Key; }
            return total > 0 && typical >= total * 0.02 ? level / BoundaryGapMeters : double.NaN;
        }

        /// <summary>A binomial blur along the rows and then the columns of <paramref name="heights"/>, edges clamped.</summary>
        public static float[,] Smooth(float[,] heights)
        {
            int rows = heights.GetLength(0), columns = heights.GetLength(1);
            // The weights sum to one, so a flat grid stays flat. Clamping the edges repeats the
            // border values instead of pulling them toward zero.
            float[] weight = { 0.0625f, 0.25f, 0.375f, 0.25f, 0.0625f };
            var across = new float[rows, columns]; var result = new float[rows, columns];
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    float sum = 0f;
                    for (int k = -2; k <= 2; k++) sum += heights[row, Math.Max(0, Math.Min(columns - 1, column + k))] * weight[k + 2];
                    across[row, column] = sum;
                }
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    float sum = 0f;
                    for (int k = -2; k <= 2; k++) sum += across[Math.Max(0, Math.Min(rows - 1, row + k)), column] * weight[k + 2];
                    result[row, column] = sum;
                }
            return result;
        }

        // ---- Holes: owners, joins, orientation ----

        /// <summary>
        /// Groups the holes into rounds: a run of consecutive numbers from each hole with the lowest number,
        /// each next hole being the nearest unused one of the next number, broken into groups of at most
        /// eighteen. Short stray runs are left out; missing and doubled holes are recorded in
        /// <paramref name="plan"/>'s notes and routing notes.
        /// </summary>
        private static List<List<RawHole>> Rounds(List<RawHole> holes, CoursePlan plan)
        {
            var runs = new List<List<RawHole>>();
            // The numbers each run found no hole for.
            var stopped = new List<List<int>>();
            // Every hole with the lowest number starts its own run. Two first holes, such as two
            // courses drawn together, give two runs, each taking the nearest unused hole of each
            // next number from the end of the one before.
            int last = holes.Max(hole => hole.Number), lowest = holes.Min(hole => hole.Number);
            foreach (RawHole first in holes.Where(hole => hole.Number == lowest).ToList())
            {
                var run = new List<RawHole> { first };
                var dropped = new List<int>();
                first.Used = true;
                RawHole current = first;
                for (int number = lowest + 1; number <= last; number++)
                {
                    int end = current.Line.Length - 2;
                    RawHole next = holes.Where(hole => hole.Number == number && !hole.Used)
                        .OrderBy(hole => Planar.Distance(current.Line[end], current.Line[end + 1], hole.Line[0], hole.Line[1])).FirstOrDefault();
                    // A number with no unused hole left is skipped rather than ending the run. The
                    // run goes on from the same hole to the next number, and the skipped number is
                    // kept to be noted.
                    if (next == null) { dropped.Add(number); continue; }
                    next.Used = true; run.Add(next); current = next;
                }
                runs.Add(run); stopped.Add(dropped);
            }
            // runs is never empty here because raw holds at least one numbered hole, so Max has a
            // value.
            int most = runs.Max(run => run.Count);
            var rounds = new List<List<RawHole>>();
            for (int r = 0; r < runs.Count; r++)
            {
                List<RawHole> run = runs[r];
                // When several runs exist and one reaches nine or more holes, a run of one or two
                // holes is taken for a stray and dropped. Its holes stay marked Used, so they are
                // not reported as doubles either.
                if (runs.Count > 1 && run.Count < 3 && most >= 9)
                {
                    plan.RoutingNotes.Add("A stray hole " + run[0].Number + " away from the rest of the course was left out.");
                    continue;
                }
                // Numbers missing below the run's last hole are noted.
                int drawnTo = run[run.Count - 1].Number;
                // Only gaps below the run's last hole are reported. Numbers after it were never
                // drawn for this run, not missing from it.
                foreach (int number in stopped[r].Where(number => number < drawnTo))
                {
                    string note = "Hole " + number + " is not on the map, so " + (runs.Count > 1 ? "one of the courses" : "this course") + " has " + run.Count + " holes.";
                    plan.Notes.Add(note); plan.RoutingNotes.Add(note);
                }
                // A run longer than eighteen is cut into rounds of eighteen. A 27-hole run gives
                // rounds of 18 and 9, and a 36-hole run gives two of 18.
                for (int start = 0; start < run.Count; start += 18) rounds.Add(run.GetRange(start, Math.Min(18, run.Count - start)));
            }
            // Any hole no run used had a number already taken by a nearer hole, so it is reported
            // as a duplicate.
            var leftOut = holes.Where(hole => !hole.Used).OrderBy(hole => hole.Number);
            foreach (RawHole hole in leftOut)
                plan.RoutingNotes.Add("Hole " + hole.Number + " is on the map twice; the one that follows on from the hole before it was used.");
            return rounds;
        }

        /// <summary>
        /// The holes whose midpoint lies inside the course's outline; holes outside it, within 150 m of it,
        /// are added back nearest first when their number fills a gap up to nine, eighteen or the highest
        /// number inside. With no hole inside, all the holes are kept.
        /// </summary>
        private static List<OsmElement> HolesInside(List<OsmElement> holeWays, List<double[]> boundary, CoursePlan plan)
        {
            var inside = new List<OsmElement>();
            var outside = new List<KeyValuePair<OsmElement, double>>();
            foreach (OsmElement way in holeWays)
            {
                double[] line = ToLocal(way.Geometry, plan.Map);
                double midX, midY;
                Planar.PointAlong(line, Planar.Length(line) * 0.5, out midX, out midY);
                if (boundary.Any(ring => Planar.Contains(ring, midX, midY))) inside.Add(way);
                else outside.Add(new KeyValuePair<OsmElement, double>(way, boundary.Min(ring => Planar.DistanceToRing(ring, midX, midY))));
            }
            // When no hole's midpoint lies inside the outline, the outline is taken not to match
            // the holes and every hole is kept.
            if (inside.Count == 0) return holeWays;
            var numbers = new HashSet<int>(inside.Select(HoleNumber).Where(number => number > 0));
            if (numbers.Count == 0) return inside;
            int highest = numbers.Max();
            // The target is nine, eighteen or the highest inside number. With holes 1 to 16
            // inside, outside holes numbered 17 and 18 may be added back, but 19 may not.
            int full = highest <= 9 ? 9 : highest <= 18 ? 18 : highest;
            // Nearest first, so when two outside holes share a missing number the nearer one takes
            // it and the other is refused by the numbers check.
            foreach (KeyValuePair<OsmElement, double> pair in outside.Where(pair => pair.Value <= 150).OrderBy(pair => pair.Value))
            {
                int number = HoleNumber(pair.Key);
                if (number > 0 && number <= full && !numbers.Contains(number))
                {
                    inside.Add(pair.Key);
                    numbers.Add(number);
                    plan.RoutingNotes.Add("Hole " + number + " lies outside the course's outline on the map, and was kept.");
                }
            }
            return inside;
        }

        /// <summary>The note saying which course of several was imported, or how many holes of other courses were left out; null when there is nothing to say.</summary>
        private static string PickedNote(CoursePlan plan, int holesLeftOut)
        {
            if (plan.Courses.Count >= 2)
            {
                string picked = plan.PlainNames ? plan.Name
                    : plan.Course.Named ? plan.Course.Name
                    : plan.Course.Name == "Unnamed course" ? "the unnamed course"
                    : char.ToLowerInvariant(plan.Course.Name[0]) + plan.Course.Name.Substring(1);
                return "The map holds " + plan.Courses.Count.ToString(CultureInfo.InvariantCulture) + " courses here; only " + picked + " was imported.";
            }
            if (holesLeftOut <= 0) return null;
            if (holesLeftOut != 1) return holesLeftOut.ToString(CultureInfo.InvariantCulture) + " holes of other courses on the map were left out.";
            return "A hole of another course on the map was left out.";
        }

        /// <summary>
        /// Takes out the tees and greens that belong to the other courses' holes rather than ours, and marks
        /// every other area nearer another course's hole line than ours as another course's.
        /// </summary>
        private static void SetOthersApart(List<RawHole> ours, List<OsmElement> otherHoles, LocalMap map, List<double[]> greens, List<TeeFeature> tees, List<SurveyAreaDraft> drafts)
        {
            List<double[]> theirLines = otherHoles.Where(way => way.Geometry.Count >= 2).Select(way => ToLocal(way.Geometry, map)).ToList();
            List<double[]> ourLines = ours.Select(hole => hole.Line).Where(line => line.Length >= 4).ToList();
            if (theirLines.Count == 0 || ourLines.Count == 0) return;
            List<PlannedHole> theirHoles = theirLines.Select(line => new PlannedHole { Line = line, Length = Planar.Length(line) }).ToList();
            List<PlannedHole> ourHoles = ourLines.Select(line => new PlannedHole { Line = line, Length = Planar.Length(line) }).ToList();
            foreach (TeeFeature tee in tees.ToList())
            {
                // A tee the map names for the chosen course is never taken away. Any other tee
                // goes when some other course's hole fits it strictly better than all of ours. A
                // tee that fits none on either side scores infinity on both and stays.
                if (!tee.Ours && theirHoles.Min(hole => TeeFit(tee, hole)) < ourHoles.Min(hole => TeeFit(tee, hole)))
                {
                    tees.Remove(tee);
                    MarkOther(drafts, tee.Ring);
                }
            }
            foreach (double[] green in greens.ToList())
            {
                // A green is given to another course only when one of their lines ends within 10 m
                // of it and none of ours ends within 40 m. A green both could claim stays ours.
                if (theirLines.Any(line => EndsBy(line, green, 10)) && !ourLines.Any(line => EndsBy(line, green, 40)))
                {
                    greens.Remove(green);
                    MarkOther(drafts, green);
                }
            }
            foreach (SurveyAreaDraft draft in drafts)
            {
                // Woods are shared ground, and greens and tees were settled above. Only the other
                // kinds are given to whichever course's line is nearer their centroid.
                if (draft.Other || draft.Kind == SurveyAreaKind.Woods || draft.Kind == SurveyAreaKind.Green || draft.Kind == SurveyAreaKind.Tee) continue;
                double cx, cy;
                Planar.Centroid(draft.Ring, out cx, out cy);
                double theirs = theirLines.Min(line => { double along; return Planar.DistanceToLine(line, cx, cy, out along); });
                draft.Other = theirs < ourLines.Min(line => { double along; return Planar.DistanceToLine(line, cx, cy, out along); });
            }
        }

        private static bool EndsBy(double[] line, double[] ring, double reach)
        {
            int end = line.Length - 2;
            return Planar.Contains(ring, line[end], line[end + 1]) || Planar.DistanceToRing(ring, line[end], line[end + 1]) <= reach;
        }

        private static void MarkOther(List<SurveyAreaDraft> drafts, double[] ring)
        {
            // Tee nodes have no ring, so there is no area to mark.
            if (ring == null) return;
            foreach (SurveyAreaDraft draft in drafts)
                if (draft.Ring == ring) draft.Other = true;
        }

        /// <summary>
        /// Joins holes drawn in pieces: two lines of the same number whose ends lie within fifteen metres
        /// of each other are joined into the longer one, unless the joint turns back on itself.
        /// </summary>
        private static void JoinSplitHoles(List<RawHole> holes, CoursePlan plan)
        {
            bool joined = true;
            var telling = new HashSet<int>();
            while (joined)
            {
                joined = false;
                // After each join the whole scan restarts, because removing a hole shifts the
                // list. The `!joined` checks end both loops at once, and the outer loop repeats
                // until a pass joins nothing, so a hole in three pieces joins over two passes.
                for (int first = 0; first < holes.Count && !joined; first++)
                {
                    for (int second = first + 1; second < holes.Count && !joined; second++)
                    {
                        RawHole a = holes[first], b = holes[second];
                        if (a.Number <= 0 || a.Number != b.Number) continue;
                        // The longer piece is the one kept. The shorter is fitted before or after
                        // it, reversed where its ends point the other way.
                        double[] lead = a.Length >= b.Length ? a.Line : b.Line, trail = lead == a.Line ? b.Line : a.Line;
                        double[] ahead, behind;
                        // Four end pairings are tried in order: lead end to trail start, trail end
                        // to lead start, both ends together (trail reversed after lead), and both
                        // starts together (trail reversed before lead). Each must be within 15 m.
                        if (EndsMeet(lead, false, trail, true, 15)) { ahead = lead; behind = trail; }
                        else if (EndsMeet(trail, false, lead, true, 15)) { ahead = trail; behind = lead; }
                        else if (EndsMeet(lead, false, trail, false, 15)) { ahead = lead; behind = Reversed(trail); }
                        else if (EndsMeet(lead, true, trail, true, 15)) { ahead = Reversed(trail); behind = lead; }
                        else continue;
                        // A joint turning back by more than about a hundred degrees is two lines that only end near one another.
                        if (TurnAt(ahead, behind) < -0.17) continue;
                        double[] line = Concat(ahead, behind);
                        RawHole kept = a.Length >= b.Length ? a : b;
                        kept.Line = line;
                        kept.Length = Planar.Length(line);
                        holes.Remove(ReferenceEquals(kept, a) ? b : a);
                        joined = true;
                        if (telling.Add(kept.Number)) plan.RoutingNotes.Add("Hole " + kept.Number + " is drawn in pieces on the map, which were joined.");
                    }
                }
            }
        }

        /// <summary>
        /// The cosine of the angle between the last segment of <paramref name="ahead"/> and the first of
        /// <paramref name="behind"/>: one straight on, minus one straight back; one where either is too short.
        /// </summary>
        private static double TurnAt(double[] ahead, double[] behind)
        {
            int end = ahead.Length - 2;
            double approachX = ahead[end] - ahead[end - 2], approachY = ahead[end + 1] - ahead[end - 1];
            double departX = behind[2] - behind[0], departY = behind[3] - behind[1];
            double approach = Math.Sqrt(approachX * approachX + approachY * approachY), depart = Math.Sqrt(departX * departX + departY * departY);
            // A segment under a micrometre has no direction, so it counts as straight on (1) and
            // never blocks a join.
            return approach < 1.0e-6 || depart < 1.0e-6 ? 1.0 : (approachX * departX + approachY * departY) / (approach * depart);
        }

        private static bool EndsMeet(double[] a, bool aStart, double[] b, bool bStart, double reach)
        {
            int ai = aStart ? 0 : a.Length - 2, bi = bStart ? 0 : b.Length - 2;
            return Planar.Distance(a[ai], a[ai + 1], b[bi], b[bi + 1]) <= reach;
        }

        private static double[] Concat(double[] first, double[] second)
        {
            // When the joint point is shared to within half a metre, the second line's first point
            // is skipped so it does not appear twice.
            bool shared = Planar.Distance(first[first.Length - 2], first[first.Length - 1], second[0], second[1]) < 0.5;
            var line = new double[first.Length + second.Length - (shared ? 2 : 0)];
            Array.Copy(first, line, first.Length);
            Array.Copy(second, shared ? 2 : 0, line, first.Length, second.Length - (shared ? 2 : 0));
            return line;
        }

        private static double[] Reversed(double[] line)
        {
            var points = new double[line.Length];
            for (int i = 0; i + 1 < line.Length; i += 2) { points[line.Length - 2 - i] = line[i]; points[line.Length - 1 - i] = line[i + 1]; }
            return points;
        }

        /// <summary>
        /// Turns round a hole the mapper drew from green to tee: a green at the start, a tee near the
        /// finish, no green at the finish and the nearest tee nearer the finish than the start.
        /// </summary>
        private static void Orient(RawHole hole, List<double[]> greens, List<TeeFeature> tees)
        {
            // Without greens or tees there is nothing to judge the direction by, so the line stays
            // as drawn.
            if (hole.Line.Length < 4 || greens.Count == 0 || tees.Count == 0) return;
            int last = hole.Line.Length - 2;
            double startX = hole.Line[0], startY = hole.Line[1], finishX = hole.Line[last], finishY = hole.Line[last + 1];
            double greenAtStart = NearestGreen(greens, startX, startY), greenAtFinish = NearestGreen(greens, finishX, finishY);
            double teeAtStart = NearestTee(tees, startX, startY), teeAtFinish = NearestTee(tees, finishX, finishY);
            // The line is reversed only when every sign agrees. There must be a green within 10 m
            // of the start, a tee within 40 m of the finish, no green within 10 m of the finish,
            // and the start's nearest tee must be farther than the finish's. A line missing any
            // one of these is left as drawn.
            if (greenAtStart <= 10 && teeAtFinish <= 40 && greenAtFinish > 10 && teeAtStart > teeAtFinish)
            {
                hole.Line = Reversed(hole.Line);
                hole.Guesses.Add("The map drew this hole from green to tee, so it was turned round.");
            }
        }

        private static double NearestGreen(List<double[]> greens, double x, double y)
        {
            double nearest = double.MaxValue;
            foreach (double[] ring in greens) nearest = Math.Min(nearest, Planar.Contains(ring, x, y) ? 0 : Planar.DistanceToRing(ring, x, y));
            return nearest;
        }

        private static double NearestTee(List<TeeFeature> tees, double x, double y)
        {
            double nearest = double.MaxValue;
            foreach (TeeFeature tee in tees)
            {
                double metres = tee.Ring == null ? Planar.Distance(tee.X, tee.Y, x, y)
                    : Planar.Contains(tee.Ring, x, y) ? 0 : Planar.DistanceToRing(tee.Ring, x, y);
                nearest = Math.Min(nearest, metres);
            }
            return nearest;
        }

        // ---- Turning one hole into play ----

        private static PlannedHole PlanHole(RawHole raw, int playingNumber, List<double[]> greens, List<double[]> pins, List<SurveyAreaDraft> drafts, CoursePlan plan)
        {
            // The green is the one the line ends in, else the nearest within forty metres of its end;
            // where the map has none, one is made up at the end of the line.
            double[] line = Planar.Simplify(raw.Line, 0.5, false);
            int last = line.Length - 2;
            double endX = line[last], endY = line[last + 1];
            // A line ending inside a green takes that green before any nearer edge is measured.
            double[] green = greens.FirstOrDefault(ring => Planar.Contains(ring, endX, endY));
            if (green == null) green = greens.Select(ring => new { ring, distance = Planar.DistanceToRing(ring, endX, endY) })
                .Where(candidate => candidate.distance < 40).OrderBy(candidate => candidate.distance).Select(candidate => candidate.ring).FirstOrDefault();
            int par = LenientPar(raw.Element.Tag("par"));
            bool madeUp = green == null;
            if (madeUp)
            {
                // With no par on the map, a line up to 237.744 m gets the smaller par-three green.
                bool parThree = par == 3 || par == 0 && Planar.Length(line) <= ParThreeMeters;
                green = MadeUpGreen(line, parThree, drafts);
                // The made-up green is added to the drafts so it becomes an area, and so fairways
                // made later keep off it.
                drafts.Add(new SurveyAreaDraft { Kind = SurveyAreaKind.Green, Ring = green, Hole = raw.Number, MadeUp = true });
                plan.Notes.Add("Hole " + raw.Number + " has no green on the map; one was made up at the end of the hole.");
            }
            // The line ends at the green's visual centre.
            double pinX, pinY; Planar.VisualCenter(green, out pinX, out pinY);
            // The line's end is moved onto the green's visual centre. The centre is also the pin
            // when no mapped pin qualifies.
            line[last] = pinX; line[last + 1] = pinY;

            // A mapped pin is used when it lies on the green more than 2.5 m inside its edge; else the centre.
            double[] pin = pins.FirstOrDefault(p => Planar.Contains(green, p[0], p[1]) && Planar.DistanceToRing(green, p[0], p[1]) > 2.5);
            double[] at = pin ?? new[] { pinX, pinY };
            var hole = new PlannedHole
            {
                Number = raw.Number,
                Handicap = ParseInt(raw.Element.Tag("handicap"), 0, 1, 36),
                Name = raw.Element.Tag("name") ?? string.Empty,
                Line = line, Pin = at, Green = green,
                Tees = new[] { line[0], line[1] },
                Length = Planar.Length(line),
                GreenMadeUp = madeUp,
                PinOnMap = pin != null,
                ParOnMap = par > 0,
                Guesses = new List<string>(raw.Guesses)
            };
            hole.Par = par > 0 ? par : ParForLength(hole.Length);
            return hole;
        }

        /// <summary>
        /// The par for a hole with no par in the map: three up to <see cref="ParThreeMeters"/>
        /// metres, four to <see cref="ParFourMeters"/>, five past that.
        /// </summary>
        public static int ParForLength(double meters)
        {
            return meters <= ParThreeMeters ? 3 : meters <= ParFourMeters ? 4 : 5;
        }

        /// <summary>The first digit of a drawn par such as "par4" or "3p" when it is three to six, or nought where it says nothing usable.</summary>
        public static int LenientPar(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            foreach (char c in text)
            {
                // Only the first digit counts. "par4" gives 4, "10" gives 0 because its first
                // digit is 1, and "2" gives 0.
                if (c >= '0' && c <= '9') return c >= '3' && c <= '6' ? c - '0' : 0;
            }
            return 0;
        }

        /// <summary>
        /// An elliptical green at the end of a hole the map gives none, lying along the direction of the
        /// last hundred metres of the line. Centres on a four-metre grid back from and across the end are
        /// tried in turn, and the first ellipse that overlaps no sand or water wins; with none clear, the
        /// ellipse at the end of the line is used.
        /// </summary>
        public static double[] MadeUpGreen(double[] line, bool parThree, IEnumerable<double[]> sandAndWater)
        {
            double length = Planar.Length(line);
            int end = line.Length - 2;
            double endX = line[end], endY = line[end + 1];
            double fromX, fromY;
            // The direction is from the point 100 m back from the end, or from the start on a
            // shorter line.
            Planar.PointAlong(line, Math.Max(0, length - 100.0), out fromX, out fromY);
            double dirX = endX - fromX, dirY = endY - fromY, over = Math.Sqrt(dirX * dirX + dirY * dirY);
            // A line with no direction over its last hundred metres points north.
            if (over < 1.0E-6) { dirX = 0; dirY = 1; } else { dirX /= over; dirY /= over; }
            // A par-three green is 26 m by 20 m, any other 30 m by 22 m, as full axes.
            double alongSelf = parThree ? 13.0 : 15.0, across = parThree ? 10.0 : 11.0;
            const double ellipseStep = 4.0;
            var obstacles = sandAndWater == null ? new List<double[]>() : sandAndWater.Where(ring => ring != null && ring.Length >= 6).ToList();
            double[] backs = { 0, ellipseStep, 2 * ellipseStep, 3 * ellipseStep };
            // Centres are tried at 0, 4, 8 and 12 m back from the end. At each, straight on, then
            // 4 m either side, then 8 m either side. Twenty ellipses at most, nearest the end
            // first.
            double[] passes = { 0, ellipseStep, -ellipseStep, 2 * ellipseStep, -2 * ellipseStep };
            foreach (double back in backs)
                foreach (double pass in passes)
                {
                    double centreX = endX - dirX * back + dirY * pass;
                    double centreY = endY - dirY * back - dirX * pass;
                    double[] ellipse = Ellipse(centreX, centreY, dirX, dirY, alongSelf, across, 24);
                    if (!obstacles.Any(ring => Overlaps(ellipse, ring))) return ellipse;
                }
            return Ellipse(endX, endY, dirX, dirY, alongSelf, across, 24);
        }

        private static double[] MadeUpGreen(double[] line, bool parThree, List<SurveyAreaDraft> drafts)
        {
            return MadeUpGreen(line, parThree, drafts.Where(draft => draft.Kind == SurveyAreaKind.Water || draft.Kind == SurveyAreaKind.Bunker).Select(draft => draft.Ring));
        }

        /// <summary>An ellipse of <paramref name="points"/> outline points, <paramref name="along"/> metres along direction (<paramref name="ax"/>, <paramref name="ay"/>) and <paramref name="across"/> across it.</summary>
        private static double[] Ellipse(double x, double y, double ax, double ay, double along, double across, int points)
        {
            var ring = new double[points * 2];
            for (int i = 0; i < points; i++)
            {
                // Points are rounded to the centimetre so outlines are stored the same way every
                // time.
                double angle = i * 2 * Math.PI / points, x1 = Math.Cos(angle) * along, y1 = Math.Sin(angle) * across;
                ring[2 * i] = Math.Round(x + ax * x1 - ay * y1, 2);
                ring[2 * i + 1] = Math.Round(y + ay * x1 + ax * y1, 2);
            }
            return ring;
        }

        /// <summary>Whether two rings' interiors overlap: a vertex of either inside the other, or any two edges crossing.</summary>
        private static bool Overlaps(double[] a, double[] b)
        {
            double aMinX, aMinY, aMaxX, aMaxY; Planar.Bounds(a, out aMinX, out aMinY, out aMaxX, out aMaxY);
            double bMinX, bMinY, bMaxX, bMaxY; Planar.Bounds(b, out bMinX, out bMinY, out bMaxX, out bMaxY);
            // Rings whose bounds do not touch cannot overlap, so the point and edge tests are
            // skipped.
            if (aMaxX < bMinX || bMaxX < aMinX || aMaxY < bMinY || bMaxY < aMinY) return false;
            for (int i = 0; i < Planar.Count(a); i++) if (Planar.Contains(b, a[2 * i], a[2 * i + 1])) return true;
            for (int i = 0; i < Planar.Count(b); i++) if (Planar.Contains(a, b[2 * i], b[2 * i + 1])) return true;
            int m = Planar.Count(a), n = Planar.Count(b);
            for (int i = 0, j = m - 1; i < m; j = i++)
                for (int i2 = 0, j2 = n - 1; i2 < n; j2 = i2++)
                    if (SegmentsCross(a[2 * j], a[2 * j + 1], a[2 * i], a[2 * i + 1], b[2 * j2], b[2 * j2 + 1], b[2 * i2], b[2 * i2 + 1])) return true;
            return false;
        }

        private static bool SegmentsCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            double d1 = Cross(cx, cy, dx, dy, ax, ay), d2 = Cross(cx, cy, dx, dy, bx, by);
            double d3 = Cross(ax, ay, bx, by, cx, cy), d4 = Cross(ax, ay, bx, by, dx, dy);
            // Strict sign tests mean segments that only touch at an end or lie on one line do not
            // count as crossing.
            return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0);
        }

        private static double Cross(double ax, double ay, double bx, double by, double px, double py)
        {
            return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
        }

        private static bool HasMappedFairway(double[] line, List<SurveyAreaDraft> drafts)
        {
            foreach (SurveyAreaDraft area in drafts)
            {
                // Made-up fairways and fairways the map names for another course never count as
                // this hole's.
                if (area.Kind != SurveyAreaKind.Fairway || area.MadeUp || area.NamedOther) continue;
                double[] ring = area.Ring;
                for (int i = 0; i < Planar.Count(ring); i++)
                {
                    double along;
                    // A fairway counts when any of its points lies within 40 m of the line, or
                    // when the line passes through it.
                    if (Planar.DistanceToLine(line, ring[2 * i], ring[2 * i + 1], out along) < 40) return true;
                }
                for (int i = 0; i < Planar.Count(line); i++)
                    if (Planar.Contains(ring, line[2 * i], line[2 * i + 1])) return true;
            }
            return false;
        }

        /// <summary>
        /// A fairway for a hole the map gives none: a corridor from 170 m (200 m on a par five) past the
        /// back tee to where the line comes within twelve metres of the green, sixteen metres either side
        /// narrowing to twelve, kept off sand, water, greens and tees.
        /// </summary>
        private static List<double[]> MadeUpFairway(PlannedHole hole, List<SurveyAreaDraft> drafts, List<SurveyArea> areas)
        {
            var obstacles = new List<double[]>();
            foreach (SurveyAreaDraft draft in drafts)
                if (draft.Kind == SurveyAreaKind.Bunker || draft.Kind == SurveyAreaKind.Water || draft.Kind == SurveyAreaKind.Green || draft.Kind == SurveyAreaKind.Tee)
                    obstacles.Add(draft.Ring);
            foreach (SurveyArea area in areas)
                if (area != null && area.kind == SurveyAreaKind.Tee)
                    obstacles.Add(SurveyPoints.Parse(area.outline));
            double length = Planar.Length(hole.Line);
            double teeAlong;
            Planar.DistanceToLine(hole.Line, hole.Tees[2], hole.Tees[3], out teeAlong);
            // The corridor starts 170 m past the second tee pick, or 200 m on a par five.
            double from = teeAlong + (hole.Par >= 5 ? 200 : 170);
            double to = length;
            // The end walks back a metre at a time from the line's end until it is 12 m clear of
            // the green. If it reaches the start first, the corridor is too short and nothing is
            // made.
            for (; to > from; to--)
            {
                double x, y; Planar.PointAlong(hole.Line, to, out x, out y);
                if (!Planar.Contains(hole.Green, x, y) && Planar.DistanceToRing(hole.Green, x, y) >= 12) break;
            }
            return FairwayCorridor(hole.Line, from, to, 16, 12, obstacles);
        }

        /// <summary>
        /// A corridor along <paramref name="line"/> from <paramref name="from"/> to <paramref name="to"/> metres,
        /// <paramref name="startHalf"/> metres either side at its start narrowing (or widening) to
        /// <paramref name="endHalf"/> at its end, sampled every four metres. Each side is cut short two
        /// metres before any obstacle ring; where the line itself is blocked or the corridor is under ten
        /// metres wide, it is broken into separate pieces. Pieces under thirty metres long or 200 square
        /// metres in area are dropped.
        /// </summary>
        public static List<double[]> FairwayCorridor(double[] line, double from, double to, double startHalf, double endHalf, List<double[]> obstacles)
        {
            var pieces = new List<double[]>();
            // Under 30 m between from and to, no corridor is tried.
            if (line == null || line.Length < 4 || to - from < 30) return pieces;

            var near = new List<double[]>();
            double lineMinX, lineMinY, lineMaxX, lineMaxY;
            Planar.Bounds(line, out lineMinX, out lineMinY, out lineMaxX, out lineMaxY);
            // Obstacles are kept when their bounds come within the widest half-width plus 5 m of
            // the line's bounds.
            double sense = Math.Max(startHalf, endHalf) + 5;
            // Only obstacles near the line's bounds can reach the corridor.
            foreach (double[] ring in obstacles ?? new List<double[]>())
            {
                if (ring == null || ring.Length < 6) continue;
                double minX, minY, maxX, maxY; Planar.Bounds(ring, out minX, out minY, out maxX, out maxY);
                if (maxX >= lineMinX - sense && minX <= lineMaxX + sense && maxY >= lineMinY - sense && minY <= lineMaxY + sense) near.Add(ring);
            }

            var left = new List<double>();
            var right = new List<double>();
            bool BlockedAt(double x, double y)
            {
                for (int i = 0; i < near.Count; i++)
                {
                    double[] ring = near[i];
                    if (Planar.Contains(ring, x, y) || Planar.DistanceToRing(ring, x, y) < 2) return true;
                }
                return false;
            }
            void Flush()
            {
                // A piece needs at least three stations and at least 30 m between its first and
                // last left points.
                if (left.Count >= 6 && Planar.Distance(left[0], left[1], left[left.Count - 2], left[left.Count - 1]) >= 30)
                {
                    var outline = new List<double>(left);
                    // The right side is added in reverse so the outline runs up one side and back
                    // down the other as a single ring.
                    for (int i = right.Count - 2; i >= 0; i -= 2) { outline.Add(right[i]); outline.Add(right[i + 1]); }
                    double[] smoothed = Planar.Simplify(outline.Select(value => Math.Round(value, 2)).ToArray(), 0.3, true);
                    // Pieces under 200 square metres after simplifying are dropped.
                    if (Math.Abs(Planar.SignedArea(smoothed)) >= 200) pieces.Add(smoothed);
                }
                left.Clear(); right.Clear();
            }

            int stations = (int)Math.Floor((to - from) / 4);
            for (int i = 0; i <= stations; i++)
            {
                // The last station is placed exactly at to, so the corridor reaches its end even
                // when the length is not a multiple of 4 m.
                double along = i == stations ? to : from + i * 4;
                double x, y; Planar.PointAlong(line, along, out x, out y);
                double backX, backY, aheadX, aheadY;
                Planar.PointAlong(line, along - 4, out backX, out backY);
                Planar.PointAlong(line, along + 4, out aheadX, out aheadY);
                double dirX = aheadX - backX, dirY = aheadY - backY;
                double span = Math.Sqrt(dirX * dirX + dirY * dirY);
                // A blocked centre or a point with no direction ends the current piece. The next
                // clear station starts a new one.
                if (span < 1.0E-6 || BlockedAt(x, y)) { Flush(); continue; }
                dirX /= span; dirY /= span;
                double normalX = -dirY, normalY = dirX;
                // The half-width changes linearly: 16 m at the start to 12 m at the end, so 14 m
                // halfway.
                double half = startHalf + (endHalf - startHalf) * (along - from) / Math.Max(1.0E-6, to - from);
                double cutLeft = half, cutRight = half;
                for (double step = 1; step <= half; step += 1)
                {
                    // Each side is cut at the last whole metre before it comes within 2 m of an
                    // obstacle, and is fixed at the first block found.
                    if (cutLeft >= half && BlockedAt(x + normalX * step, y + normalY * step)) cutLeft = Math.Max(0, step - 1);
                    if (cutRight >= half && BlockedAt(x - normalX * step, y - normalY * step)) cutRight = Math.Max(0, step - 1);
                }
                // Under 10 m across in total, the corridor breaks here.
                if (cutLeft + cutRight < 10) { Flush(); continue; }
                left.Add(x + normalX * cutLeft); left.Add(y + normalY * cutLeft);
                right.Add(x - normalX * cutRight); right.Add(y - normalY * cutRight);
            }
            Flush();
            return pieces;
        }

        private static void AssignTees(CoursePlan plan, List<TeeFeature> tees, bool numbersAreOurs)
        {
            foreach (List<PlannedHole> round in plan.Rounds)
            {
                var toHole = new Dictionary<PlannedHole, List<TeeFeature>>();
                foreach (PlannedHole hole in round) toHole[hole] = new List<TeeFeature>();
                foreach (TeeFeature tee in tees)
                {
                    PlannedHole owner = OwnerOf(tee, round, numbersAreOurs);
                    if (owner != null) toHole[owner].Add(tee);
                }

                var at = new Dictionary<PlannedHole, double[]>();
                foreach (PlannedHole hole in round)
                {
                    var spots = new List<KeyValuePair<double, double[]>>();
                    foreach (TeeFeature tee in toHole[hole])
                        foreach (double[] spot in SpotsOn(tee, hole))
                            spots.Add(new KeyValuePair<double, double[]>(LengthFrom(hole, spot), spot));
                    // A hole with no tee gets one at the start of its line. That is a 9 m by 8 m
                    // box turned toward the point 30 m along the hole, added straight to the
                    // finished areas rather than to the drafts.
                    if (spots.Count == 0)
                    {
                        spots.Add(new KeyValuePair<double, double[]>(hole.Length, new[] { hole.Line[0], hole.Line[1] }));
                        double cx, cy; Planar.PointAlong(hole.Line, 30, out cx, out cy);
                        plan.Areas.Add(new SurveyArea { kind = SurveyAreaKind.Tee, hole = hole.Number, outline = SurveyPoints.Format(Box(hole.Line[0], hole.Line[1], cx, cy, 4.0, 4.5)) });
                        plan.Notes.Add("Hole " + hole.Number + " has no tee on the map; one was put at the start of the hole.");
                        hole.TeeMadeUp = true;
                    }
                    // Sorting by the playing length from each spot puts the frontmost spot first
                    // and the back spot last. The picks above depend on that order.
                    spots.Sort((a, b) => a.Key.CompareTo(b.Key));
                    // De-dup near-duplicates so the tee isn't three points on top of each other.
                    var kept = new List<double[]>();
                    foreach (KeyValuePair<double, double[]> spot in spots)
                        if (!kept.Any(other => Planar.Distance(other[0], other[1], spot.Value[0], spot.Value[1]) < 2.5)) kept.Add(spot.Value);

                    int n = kept.Count - 1;
                    // Four picks from the spots sorted shortest to longest: front, about 40%,
                    // about 75% and back. With five kept spots n is 4, so the picks are 0, 2, 3
                    // and 4 (1.6 rounds to 2, 3.0 stays 3). With two spots the picks are 0, 1, 1
                    // and 1. With one spot every pick is 0, and TeeSpots counts 1.
                    int[] picks = { 0, n == 1 ? 1 : (int)Math.Round(n * 0.40), n == 1 ? 1 : (int)Math.Round(n * 0.75), n };
                    var flat = new List<double>();
                    foreach (int pick in picks) { flat.Add(kept[pick][0]); flat.Add(kept[pick][1]); }
                    hole.Tees = flat.ToArray();
                    hole.TeeSpots = picks.Distinct().Count();
                    // The fourth pick is the back tee, the longest way in. Its point is held aside
                    // so each hole's line can be moved to start there once the whole round is
                    // assigned.
                    at[hole] = new[] { flat[6], flat[7] };
                }
                // Line starts move only after every hole of the round has its tees. TeeFit and
                // LengthFrom read hole.Line, so moving one start earlier would change how the
                // remaining tees are measured.
                foreach (PlannedHole hole in round) { hole.Line[0] = at[hole][0]; hole.Line[1] = at[hole][1]; }
            }
        }

        private static PlannedHole OwnerOf(TeeFeature tee, List<PlannedHole> round, bool numbersAreOurs)
        {
            if (tee.Number > 0)
            {
                PlannedHole numbered = round.FirstOrDefault(hole => hole.Number == tee.Number);
                // A numbered tee goes to the hole of that number when the numbers are known to be
                // this course's, when the map names the chosen course for it, or when it fits that
                // hole at all. Otherwise it falls through to the best fit by position like an
                // unnumbered tee.
                if (numbered != null && (numbersAreOurs || tee.Ours || !double.IsPositiveInfinity(TeeFit(tee, numbered)))) return numbered;
            }
            PlannedHole best = null; double bestScore = double.MaxValue;
            foreach (PlannedHole hole in round)
            {
                double score = TeeFit(tee, hole);
                // Tees that fit no hole keep every score at infinity, so best stays null and the
                // tee is left unassigned.
                if (score < bestScore) { bestScore = score; best = hole; }
            }
            return best;
        }

        /// <summary>
        /// How well this tee fits this hole: its distance off the line, with a penalty for standing behind
        /// the start or along the hole; infinite when it is too far off, too far behind or past 40% of the hole.
        /// </summary>
        private static double TeeFit(TeeFeature tee, PlannedHole hole)
        {
            double across, along;
            across = Planar.DistanceToLine(hole.Line, tee.X, tee.Y, out along);
            // At or behind the start, the position is taken against the first segment's direction.
            if (along <= 0.01)
            {
                double dx = hole.Line[2] - hole.Line[0], dy = hole.Line[3] - hole.Line[1];
                double span = Math.Sqrt(dx * dx + dy * dy);
                if (span < 1e-6) return double.PositiveInfinity;
                dx /= span; dy /= span;
                double ox = tee.X - hole.Line[0], oy = tee.Y - hole.Line[1];
                along = ox * dx + oy * dy;
                across = Math.Abs(ox * dy - oy * dx);
            }
            // A tee is refused when it is more than 60 m behind the start, more than 40% of the
            // way along the hole, or more than 35 m off the line.
            if (along < -60 || along > hole.Length * 0.4 || across > 35) return double.PositiveInfinity;
            // Standing behind costs twice per metre, standing forward costs a quarter. For
            // example, 10 m off the line and 20 m forward scores 10 + 5 = 15, while 10 m off and
            // 20 m behind scores 10 + 40 = 50.
            return across + 0.25 * Math.Max(0, along) + 2.0 * Math.Max(0, -along);
        }

        private static IEnumerable<double[]> SpotsOn(TeeFeature tee, PlannedHole hole)
        {
            if (tee.Ring == null) { yield return new[] { tee.X, tee.Y }; yield break; }
            double along;
            Planar.DistanceToLine(hole.Line, tee.X, tee.Y, out along);
            double fwdX, fwdY;
            // The direction of play is taken toward the point 60 m further along the line, so a
            // bend at the start does not tilt a tee's spots.
            Planar.PointAlong(hole.Line, along + 60, out fwdX, out fwdY);
            double dx = fwdX - tee.X, dy = fwdY - tee.Y, length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-6) { yield return new[] { tee.X, tee.Y }; yield break; }
            dx /= length; dy /= length;
            double minAlong = 0, maxAlong = 0;
            for (int i = 0; i < Planar.Count(tee.Ring); i++)
            {
                double a = (tee.Ring[2 * i] - tee.X) * dx + (tee.Ring[2 * i + 1] - tee.Y) * dy;
                minAlong = Math.Min(minAlong, a); maxAlong = Math.Max(maxAlong, a);
            }
            double centerX, centerY; Planar.VisualCenter(tee.Ring, out centerX, out centerY);
            // A tee under 18 m deep along the direction of play is one spot, its visual centre.
            if (maxAlong - minAlong < 18) { yield return new[] { centerX, centerY }; yield break; }
            // On a deeper tee, spots are tried 4.5 m in from each end and at the middle. Only
            // those more than 1.2 m inside the outline are kept, and the visual centre is always
            // added.
            double[] pos = { minAlong + 4.5, 0.5 * (minAlong + maxAlong), maxAlong - 4.5 };
            foreach (double p in pos)
            {
                double sx = tee.X + dx * p, sy = tee.Y + dy * p;
                if (Planar.Contains(tee.Ring, sx, sy) && Planar.DistanceToRing(tee.Ring, sx, sy) > 1.2) yield return new[] { sx, sy };
            }
            yield return new[] { centerX, centerY };
        }

        private static double LengthFrom(PlannedHole hole, double[] spot)
        {
            double offLine, onLine;
            offLine = Planar.DistanceToLine(hole.Line, spot[0], spot[1], out onLine);
            // The playing length from a spot is what is left of the line past its projection. For
            // a spot at or behind the start, its distance off the line is added. On a 400 m line,
            // a spot projecting 30 m along gives 370; a spot 12 m behind the start gives 412.
            return hole.Length - onLine + (onLine <= 0.01 ? offLine : 0.0);
        }

        private static int NearestHole(List<PlannedHole> holes, double x, double y, double within)
        {
            int index = 0; double best = within;
            foreach (PlannedHole hole in holes)
            {
                double t, metres;
                metres = Planar.DistanceToLine(hole.Line, x, y, out t);
                if (metres < best) { best = metres; index = hole.Number; }
            }
            return index;
        }

        private static void Summarize(CoursePlan plan)
        {
            string Many(int count, string one, string many) { return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many); }
            string holes = Many(plan.HoleCount, "hole", "holes");
            string head = plan.Rounds.Count == 1 ? holes : Many(plan.Rounds.Count, "course", "courses") + ", " + holes;
            plan.Notes.Insert(0, "The import has " + head
                + ": " + Many(Count(plan, SurveyAreaKind.Green), "green", "greens") + ", " + Many(Count(plan, SurveyAreaKind.Tee), "tee", "tees") + ", "
                + Many(Count(plan, SurveyAreaKind.Fairway), "fairway", "fairways") + ", " + Many(Count(plan, SurveyAreaKind.Bunker), "bunker", "bunkers") + ", "
                + Many(Count(plan, SurveyAreaKind.Water), "water", "waters") + ", " + Many(Count(plan, SurveyAreaKind.Woods), "wood", "woods") + ", "
                + Many(plan.Trees.Count / 2, "tree", "trees") + ", " + Many(plan.Lines.Count, "path or stream", "paths and streams")
                + (plan.HasCoast ? ", by the sea" : string.Empty) + ".");
        }

        private static int Count(CoursePlan plan, SurveyAreaKind kind) { return plan.Areas.Count(area => area.kind == kind); }

        // ---- The assembled course ----

        /// <summary>
        /// The simulator's area kind for a mapped polygon. A water hazard drawn without natural=water is a
        /// hazard outline, to be matched with the water inside it.
        /// </summary>
        private static bool TryAreaKind(OsmElement element, out SurveyAreaKind kind, out bool hazardOutline)
        {
            hazardOutline = false;
            switch ((element.Tag("golf") ?? string.Empty).ToLowerInvariant())
            {
                case "fairway": kind = SurveyAreaKind.Fairway; return true;
                case "green": kind = SurveyAreaKind.Green; return true;
                case "tee": kind = SurveyAreaKind.Tee; return true;
                case "bunker": kind = SurveyAreaKind.Bunker; return true;
                // A water hazard that is also tagged natural=water is plain water, not an outline.
                case "water_hazard": case "lateral_water_hazard": kind = SurveyAreaKind.Water; hazardOutline = !element.Is("natural", "water"); return true;
                default:
                    if (element.Is("natural", "water")) { kind = SurveyAreaKind.Water; return true; }
                    break;
            }
            if (element.Is("natural", "sand")) { kind = SurveyAreaKind.Bunker; return true; }
            if (element.Is("natural", "wood") || element.Is("landuse", "forest")) { kind = SurveyAreaKind.Woods; return true; }
            kind = SurveyAreaKind.Fairway; return false;
        }

        private static bool TryLineKind(OsmElement element, out SurveyLineKind kind, out double width)
        {
            kind = SurveyLineKind.CartPath; width = 0;
            // Only ways can be lines; relations are left to the area kinds.
            if (element.Type != "way") return false;
            if (element.Is("golf", "cartpath") || element.Is("golf", "path") || (element.Has("highway") && (element.Is("golf_cart", "yes") || element.Is("golf_cart", "designated"))))
            { kind = SurveyLineKind.CartPath; return true; }
            if (element.Is("natural", "tree_row")) { kind = SurveyLineKind.TreeRow; return true; }
            string w = (element.Tag("waterway") ?? string.Empty).ToLowerInvariant();
            if (w == "stream" || w == "ditch" || w == "drain" || w == "river" || w == "canal")
            {
                kind = SurveyLineKind.Stream;
                double tagged = ParseDouble(element.Tag("width"));
                // A width under 0.3 m or missing takes the default for the kind, and wider values
                // are capped at 30 m.
                width = tagged > 0.3 ? Math.Min(tagged, 30.0) : w == "river" ? 9.0 : w == "canal" ? 6.0 : w == "stream" ? 2.4 : 1.6;
                return true;
            }
            return false;
        }

        private static IEnumerable<SurveyAreaDraft> AreasOf(OsmElement element, LocalMap map, SurveyAreaKind kind)
        {
            if (element.Type == "way")
            {
                if (!element.IsClosedWay) yield break;
                double[] ring = Ring(element.Geometry, map);
                if (ring != null) yield return new SurveyAreaDraft { Kind = kind, Ring = ring };
                yield break;
            }
            if (element.Type != "relation") yield break;
            // Members with any role but inner, including none, are taken as outer.
            List<double[]> outers = Stitch(element.Members.Where(member => member.Role != "inner"), map);
            List<double[]> inners = Stitch(element.Members.Where(member => member.Role == "inner"), map);
            foreach (double[] ring in outers)
            {
                var area = new SurveyAreaDraft { Kind = kind, Ring = ring };
                foreach (double[] inner in inners) if (Planar.Contains(ring, inner[0], inner[1])) area.Islands.Add(inner);
                yield return area;
            }
        }

        /// <summary>Joins the way members of a multipolygon into closed rings, in no particular direction.</summary>
        internal static List<double[]> Stitch(IEnumerable<OsmMember> members, LocalMap map, double tolerance = OutlineTolerance)
        {
            var pieces = members.Select(member => new List<GeoPoint>(member.Geometry)).Where(piece => piece.Count >= 2).ToList();
            var rings = new List<double[]>();
            while (pieces.Count > 0)
            {
                List<GeoPoint> chain = pieces[0];
                pieces.RemoveAt(0);
                bool extended = true;
                // A chain grows by any piece sharing its open end, either way round, until it
                // closes or nothing more fits.
                while (!Same(chain[0], chain[chain.Count - 1]) && extended)
                {
                    extended = false;
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        List<GeoPoint> next = pieces[i];
                        if (Same(next[0], chain[chain.Count - 1])) chain.AddRange(next.Skip(1));
                        else if (Same(next[next.Count - 1], chain[chain.Count - 1])) chain.AddRange(next.AsEnumerable().Reverse().Skip(1));
                        else continue;
                        pieces.RemoveAt(i);
                        extended = true;
                        break;
                    }
                }
                // A ring needs at least three distinct points plus the closing one. Chains that
                // never close are dropped.
                if (chain.Count >= 4 && Same(chain[0], chain[chain.Count - 1]))
                {
                    double[] ring = Ring(chain, map, tolerance);
                    if (ring != null) rings.Add(ring);
                }
            }
            return rings;
        }

        /// <summary>
        /// Points are the same when they match to 1e-8 degrees, well under a millimetre.
        /// </summary>
        private static bool Same(GeoPoint a, GeoPoint b) { return Math.Abs(a.Latitude - b.Latitude) < 1e-8 && Math.Abs(a.Longitude - b.Longitude) < 1e-8; }

        /// <summary>Turns a closed way's geometry into a simplified ring of local points, or null for a sliver.</summary>
        internal static double[] Ring(IList<GeoPoint> geometry, LocalMap map, double tolerance = OutlineTolerance)
        {
            double[] ring = ToLocal(geometry, map);
            int count = Planar.Count(ring);
            // A closing point that repeats the first is removed before the count, so a triangle is
            // three points, not four.
            if (count >= 2 && Planar.Distance(ring[0], ring[1], ring[2 * count - 2], ring[2 * count - 1]) < 0.01) Array.Resize(ref ring, ring.Length - 2);
            count = Planar.Count(ring);
            if (count < 3) return null;
            ring = Planar.Simplify(ring, tolerance, true);
            // A ring under one square metre after simplifying is a sliver and is null.
            return Math.Abs(Planar.SignedArea(ring)) < 1.0 ? null : ring;
        }

        internal static double[] ToLocal(IList<GeoPoint> geometry, LocalMap map)
        {
            var local = new double[geometry.Count * 2];
            for (int i = 0; i < geometry.Count; i++)
            {
                double east, north;
                map.ToLocal(geometry[i].Latitude, geometry[i].Longitude, out east, out north);
                local[2 * i] = east; local[2 * i + 1] = north;
            }
            return local;
        }

        /// <summary>
        /// A rectangle centred on (<paramref name="x"/>, <paramref name="y"/>), <paramref name="halfWidth"/> each side of the
        /// direction toward (<paramref name="towardX"/>, <paramref name="towardY"/>) and <paramref name="halfLength"/> along it.
        /// </summary>
        private static double[] Box(double x, double y, double towardX, double towardY, double halfWidth, double halfLength)
        {
            double dx = towardX - x, dy = towardY - y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // With no direction, the box is turned north.
            if (length < 1e-6) { dx = 0; dy = 1; length = 1; }
            dx /= length; dy /= length;
            double px = dy, py = -dx;
            return new[]
            {
                x - dx * halfLength - px * halfWidth, y - dy * halfLength - py * halfWidth,
                x - dx * halfLength + px * halfWidth, y - dy * halfLength + py * halfWidth,
                x + dx * halfLength + px * halfWidth, y + dy * halfLength + py * halfWidth,
                x + dx * halfLength - px * halfWidth, y + dy * halfLength - py * halfWidth
            };
        }

        /// <summary>
        /// Whether a hole's centreline stays inside the property boundary: at most <see cref="BoundaryLeeway"/>
        /// of its samples, every five metres, may lie outside every ring, not counting gaps of up to
        /// <see cref="BoundaryGapMeters"/> between runs inside.
        /// </summary>
        public static bool BoundaryHolds(List<double[]> rings, double[] line)
        {
            return BoundaryHolds(rings, (List<double[]>)null, line);
        }

        /// <summary>
        /// As <see cref="BoundaryHolds(List{double[]}, double[])"/>, with samples inside any of
        /// <paramref name="cutouts"/> counted as outside.
        /// </summary>
        public static bool BoundaryHolds(List<double[]> rings, List<double[]> cutouts, double[] line)
        {
            if (rings == null || rings.Count == 0 || line == null || line.Length < 4) return true;
            double length = Planar.Length(line);
            var inside = new List<bool>();
            // Samples are every 5 m. A 200 m line gives 41 samples, of which 4 may be outside.
            for (double along = 0; along <= length; along += 5)
            {
                double x, y; Planar.PointAlong(line, along, out x, out y);
                inside.Add(rings.Any(ring => Planar.Contains(ring, x, y)) && (cutouts == null || !cutouts.Any(cutout => Planar.Contains(cutout, x, y))));
            }
            int exposed = 0;
            for (int i = 0; i < inside.Count; )
            {
                int j = i; while (j + 1 < inside.Count && inside[j + 1] == inside[i]) j++;
                bool mid = i > 0 && j < inside.Count - 1;
                // A run outside is forgiven only when it lies between two runs inside and is at
                // most 50 m long, that is, ten samples or fewer. Outside runs at either end always
                // count.
                if (!inside[i] && !(mid && (j - i + 1) * 5.0 <= BoundaryGapMeters)) exposed += j - i + 1;
                i = j + 1;
            }
            return exposed <= inside.Count * BoundaryLeeway;
        }

        /// <summary>The longest run of <paramref name="line"/>, in metres, that sits inside <paramref name="ring"/>.</summary>
        internal static double LongestRunInside(double[] ring, double[] line)
        {
            if (line == null || line.Length < 4) return 0;
            double length = Planar.Length(line), best = 0, run = 0;
            for (double along = 0; along <= length; along += 5)
            {
                double x, y; Planar.PointAlong(line, along, out x, out y);
                // A run grows 5 m per sample inside and restarts at 0 on the first sample outside.
                run = Planar.Contains(ring, x, y) ? run + 5 : 0;
                best = Math.Max(best, run);
            }
            return best;
        }

        private static string NumberList(List<int> numbers)
        {
            return numbers.Count == 1 ? numbers[0].ToString(CultureInfo.InvariantCulture)
                : string.Join(", ", numbers.Take(numbers.Count - 1).Select(number => number.ToString(CultureInfo.InvariantCulture))) + " and " + numbers[numbers.Count - 1].ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The hole number from the element's ref, or for a golf=hole line from its name; nought when there is none.</summary>
        internal static int HoleNumber(OsmElement element)
        {
            int number = DigitsOf(element.Tag("ref"));
            if (number > 0) return number;
            // A name is read for a number only on hole lines, so a tee or area whose name holds a
            // digit gets no number.
            return element.Is("golf", "hole") ? DigitsOf(element.Tag("name")) : 0;
        }

        /// <summary>The first run of digits in <paramref name="text"/>, or nought when there is none or it is over 99.</summary>
        private static int DigitsOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int value = 0;
            bool found = false;
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9')
                {
                    value = value * 10 + (c - '0');
                    found = true;
                    // A first run of digits over 99 gives 0, as in "100" or "2019".
                    if (value > 99) return 0;
                }
                else if (found) break;
            }
            return found ? value : 0;
        }

        private static int ParseInt(string text, int fallback, int min, int max)
        {
            int value;
            // Text that does not parse, or falls outside min to max, gives the fallback.
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < min || value > max) return fallback;
            return value;
        }

        private static double ParseDouble(string text)
        {
            double value;
            return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }

        /// <summary>A hash of <paramref name="text"/> that is the same on every run, from 1 to 1,000,000.</summary>
        private static int StableHash(string text)
        {
            int hash = 17;
            foreach (char c in text ?? string.Empty) hash = hash * 31 + c;
            // The sum wraps freely in int arithmetic. The remainder lies between -999,999 and
            // 999,999, so the result is 1 to 1,000,000.
            return Math.Abs(hash % 1000000) + 1;
        }

        private sealed class RawHole
        {
            public OsmElement Element;
            public double[] Line;
            public double Length;
            public int Number;
            /// <summary>
            /// Set when a run takes the hole, so no hole joins two runs.
            /// </summary>
            public bool Used;
            /// <summary>
            /// Notes on what was guessed for this hole, carried into the planned hole and its
            /// report.
            /// </summary>
            public List<string> Guesses = new List<string>();
        }

        /// <summary>Where a hole is played from: a tee polygon as the mapper drew it, or a tee node.</summary>
        private sealed class TeeFeature
        {
            public double[] Ring;
            public double X, Y;
            public int Number;
            // Named by the map for the chosen course.
            public bool Ours;
        }

        private sealed class SurveyAreaDraft
        {
            public SurveyAreaKind Kind;
            public double[] Ring;
            // The feature's tags as the map drew them.
            public string Tags;
            // The hole this feature belongs to, when known; else the nearest hole is used.
            public int Hole;
            public bool MadeUp;
            // Another course's feature.
            public bool Other;
            // The map names another course for this feature.
            public bool NamedOther;
            /// <summary>
            /// Inner rings whose first point lies inside this outer ring.
            /// </summary>
            public List<double[]> Islands = new List<double[]>();
        }
    }
}
