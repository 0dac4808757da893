/*
 * Builds OpenStreetMap Overpass queries for the buildings and car roads around a course, and turns
 * their answer into the course survey's building areas and road lines. Both queries and Add work
 * in the local metre plane that LocalMap centres on the survey's latitude and longitude, and Add
 * keeps everything inside the survey terrain's grid extent, so the survey's centre, holes and
 * terrain must be set before any of them is called. Add reads the answer in two passes: the first
 * notes building ways and the ways that building relations already outline, and the second makes
 * footprints, gives each to its nearest hole, and clips and sizes roads. DropDuplicates then
 * merges outlines mapped twice before the survey's lists are replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The buildings and roads beside a course, taken from OpenStreetMap: the queries
    /// that ask for them and the code that adds the answer to a course's survey.
    /// </summary>
    public static class CourseSurroundings
    {
        /// <summary>
        /// How far from the holes a building may stand and still be drawn, in metres:
        /// the building query reaches this far beyond the holes, and a building further
        /// than this from every hole's line is left out.
        /// </summary>
        public const double BuildingReach = 180.0;

        /// <summary>
        /// Builds the building query from the holes' lines, not the terrain: the span of every hole
        /// point in local metres, widened by BuildingReach on each side and turned back into
        /// degrees.
        /// </summary>
        public static string BuildingsQuery(CourseSurvey survey)
        {
            if (survey == null)
            {
                throw new ArgumentNullException("survey");
            }

            LocalMap map = new LocalMap(survey.latitude, survey.longitude);

            double west = double.MaxValue;
            double south = double.MaxValue;
            double east = double.MinValue;
            double north = double.MinValue;

            foreach (SurveyHole hole in survey.holes)
            {
                // Parse gives a flat array of x,y pairs, so even indices are east and odd ones
                // north; a trailing odd value is ignored by the i + 1 test.
                double[] line = SurveyPoints.Parse(hole.line);

                for (int i = 0; i + 1 < line.Length; i += 2)
                {
                    west = Math.Min(west, line[i]);
                    east = Math.Max(east, line[i]);
                    south = Math.Min(south, line[i + 1]);
                    north = Math.Max(north, line[i + 1]);
                }
            }

            double minLatitude;
            double minLongitude;
            // E.g. holes spanning east -300..250 and north -100..400 give a query box from (-480,
            // -280) to (430, 580) metres about the centre.
            map.ToGeo(west - BuildingReach, south - BuildingReach, out minLatitude, out minLongitude);

            double maxLatitude;
            double maxLongitude;
            map.ToGeo(east + BuildingReach, north + BuildingReach, out maxLatitude, out maxLongitude);

            // The invariant culture keeps the decimal point a dot, which the query syntax needs,
            // and F6 keeps a millionth of a degree; out geom asks each element to come with its
            // coordinates, so no separate node lookup is needed.
            return string.Format(
                CultureInfo.InvariantCulture,
                "[out:json][timeout:50][bbox:{0:F6},{1:F6},{2:F6},{3:F6}];(way[\"building\"];rel[\"building\"];);out geom;",
                minLatitude,
                minLongitude,
                maxLatitude,
                maxLongitude);
        }

        /// <summary>
        /// The smallest footprint, in square metres, that Add keeps; smaller rings are dropped.
        /// </summary>
        private const double MinFootprint = 12.0;
        /// <summary>
        /// Simplification tolerance in metres handed to CourseAssembler when outlines are made into
        /// rings.
        /// </summary>
        private const double OutlineTolerance = 0.2;

        /// More buildings than this around one course are not drawn.
        private const int MaxBuildings = 2500;

        /// <summary>
        /// Shared by the road query's regular expression and by IsRoad, so a class added here is
        /// both fetched and accepted; both also take each class with a _link suffix.
        /// </summary>
        private const string RoadClasses = "motorway|trunk|primary|secondary|tertiary|unclassified|residential|living_street|service";

        /// <summary>
        /// Unlike the building query, the road query covers the terrain grid's box, since roads are
        /// clipped to that box rather than kept by distance from the holes.
        /// </summary>
        public static string RoadsQuery(CourseSurvey survey)
        {
            if (survey == null)
            {
                throw new ArgumentNullException("survey");
            }

            LocalMap map = new LocalMap(survey.latitude, survey.longitude);
            StringBuilder query = new StringBuilder();

            query.Append("[out:json][timeout:50][bbox:").Append(GeoBox(survey, map)).Append("];");
            // The pattern accepts a class alone or followed by _link, e.g. primary or
            // primary_link, but not primary_road.
            query.Append("way[\"highway\"~\"^(").Append(RoadClasses).Append(")(_link)?$\"];");
            query.Append("out geom;");

            return query.ToString();
        }

        /// <summary>
        /// The terrain's bounding box as the south,west,north,east a query's bbox wants.
        /// </summary>
        private static string GeoBox(CourseSurvey survey, LocalMap map)
        {
            double west;
            double south;
            double east;
            double north;
            // Box gives the terrain's extent in local metres; its south-west and north-east
            // corners become the bbox's minimum and maximum.
            Box(survey, out west, out south, out east, out north);

            double minLatitude;
            double minLongitude;
            map.ToGeo(west, south, out minLatitude, out minLongitude);

            double maxLatitude;
            double maxLongitude;
            map.ToGeo(east, north, out maxLatitude, out maxLongitude);

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:F6},{1:F6},{2:F6},{3:F6}",
                minLatitude,
                minLongitude,
                maxLatitude,
                maxLongitude);
        }

        /// <summary>
        /// Adds the answer's buildings and roads to the survey and returns a summary of them.
        /// Buildings replace the survey's buildings only when the buildings were answered,
        /// and roads replace its roads only when the roads were answered; otherwise the
        /// survey keeps what it had. Whether the answer was complete is recorded in the survey.
        /// </summary>
        public static string Add(CourseSpec course, IList<OsmElement> elements,
            bool complete = true, bool buildingsAnswered = true, bool roadsAnswered = true)
        {
            // For callers that do not need the count of twice-drawn buildings; the count is
            // discarded.
            int drawnTwice;
            return Add(course, elements, complete, buildingsAnswered, roadsAnswered, out drawnTwice);
        }

        /// <param name="drawnTwice">
        /// How many buildings the answer drew more than once.
        /// </param>
        public static string Add(CourseSpec course, IList<OsmElement> elements,
            bool complete, bool buildingsAnswered, bool roadsAnswered, out int drawnTwice)
        {
            if (course == null || course.survey == null)
            {
                throw new ArgumentException("The course has no survey.", "course");
            }

            if (elements == null)
            {
                throw new ArgumentNullException("elements");
            }

            CourseSurvey survey = course.survey;
            LocalMap map = new LocalMap(survey.latitude, survey.longitude);

            double west;
            double south;
            double east;
            double north;
            // The terrain box bounds both where building centroids may lie and where roads are
            // cut.
            Box(survey, out west, out south, out east, out north);

            // Where each hole runs, so that a building is given to the hole nearest it.
            List<double[]> centrelines = survey.holes
                .Select(hole => SurveyPoints.Parse(hole.line))
                .ToList();

            // A building relation draws from its outline, so its outer ways are not drawn
            // again on their own. The building ways are kept by id so that their tags
            // can fill in what the relation does not say.
            HashSet<long> accounted = new HashSet<long>();
            Dictionary<long, OsmElement> buildingWays = new Dictionary<long, OsmElement>();

            // This pass must finish before the next: a relation can come after the ways it uses,
            // and the second pass needs every way any building relation outlines.
            foreach (OsmElement element in elements)
            {
                // Only positive ids are kept, matching the positive member refs looked up below.
                if (element.Type == "way" && element.Id > 0 && IsBuilding(element))
                {
                    buildingWays[element.Id] = element;
                }

                if (element.Type == "relation" && IsBuilding(element))
                {
                    foreach (OsmMember member in element.Members)
                    {
                        // Inner members are holes in a building and do not stand for the building
                        // itself, so this relation does not mark them.
                        if (member.Ref > 0 && member.Role != "inner")
                        {
                            accounted.Add(member.Ref);
                        }
                    }
                }
            }

            List<SurveyArea> buildings = new List<SurveyArea>();
            List<SurveyLine> roads = new List<SurveyLine>();
            drawnTwice = 0;

            foreach (OsmElement element in elements)
            {
                if (IsBuilding(element))
                {
                    // A building way that a building relation outlines is skipped and counted as
                    // drawn twice; its tags can still reach the relation's footprint through
                    // buildingWays.
                    if (element.Type == "way" && accounted.Contains(element.Id))
                    {
                        drawnTwice++;
                        continue;
                    }

                    // A relation can give several footprints, one per stitched outer ring; each
                    // becomes its own building carrying the relation's tags.
                    foreach (var footprint in Footprints(element, map))
                    {
                        double[] ring = footprint;
                        double area = Math.Abs(Planar.SignedArea(ring));

                        // The cap counts footprints kept so far in answer order, before duplicates
                        // are removed, so the survey can end with fewer than MaxBuildings even
                        // when the cap was reached.
                        if (area < MinFootprint || buildings.Count >= MaxBuildings)
                        {
                            continue;
                        }

                        double cx;
                        double cy;
                        Planar.Centroid(ring, out cx, out cy);

                        // A centroid outside the terrain, or within 4 metres of its edge, drops
                        // the building; e.g. with the terrain's west at -400 a centroid at east
                        // -397 is dropped.
                        if (cx < west + 4 || cx > east - 4 || cy < south + 4 || cy > north - 4)
                        {
                            continue;
                        }

                        // If no hole has a usable line, nearest stays at double.MaxValue and the
                        // building is dropped below.
                        int near = 0;
                        double nearest = double.MaxValue;

                        // Index i matches survey.holes[i]; a hole whose line has fewer than two
                        // points is skipped.
                        for (int i = 0; i < centrelines.Count; i++)
                        {
                            if (centrelines[i].Length < 4)
                            {
                                continue;
                            }

                            double distance;
                            double along;
                            // Only the distance is used; along is not read.
                            distance = Planar.DistanceToLine(centrelines[i], cx, cy, out along);

                            // A strict less-than keeps the earlier hole when two are equally near.
                            if (distance < nearest)
                            {
                                nearest = distance;
                                near = survey.holes[i].number;
                            }
                        }

                        if (nearest > BuildingReach)
                        {
                            continue;
                        }

                        // hole holds the hole's number, not its list index; the height is worked
                        // out from the tags with the footprint area as fallback and rounded to a
                        // tenth of a metre.
                        var building = new SurveyArea
                        {
                            kind = SurveyAreaKind.Building,
                            hole = near,
                            outline = SurveyPoints.Format(ring),
                            height = Math.Round(HeightOf(element, area), 1)
                        };

                        Describe(element, building);

                        // Each outer member that is itself a building way lends its tags: a
                        // temporary area is described from it and FillIn copies only what the
                        // building still lacks, member by member in order, so the first member to
                        // supply a value wins.
                        foreach (OsmMember member in element.Members)
                        {
                            OsmElement part;

                            if (member.Role == "inner" || !buildingWays.TryGetValue(member.Ref, out part))
                            {
                                continue;
                            }

                            SurveyArea recess = new SurveyArea { height = Math.Round(HeightOf(part, area), 1) };
                            Describe(part, recess);

                            FillIn(building, recess);
                        }

                        buildings.Add(building);
                    }
                    // Building elements never go on to the road test, even if they also carry a
                    // highway tag.
                    continue;
                }

                double width;
                // IsRoad both filters and supplies the width; anything that is not a way with at
                // least two points is ignored.
                if (element.Type != "way" || element.Geometry.Count < 2 || !IsRoad(element, out width))
                {
                    continue;
                }

                // The road is projected to local metres and simplified with a 0.3 metre tolerance
                // before it is clipped.
                double[] line = Planar.Simplify(CourseAssembler.ToLocal(element.Geometry, map), 0.3, false);

                // Roads are cut 2 metres inside the terrain box; a road that leaves and re-enters
                // the box yields separate parts, each its own road line with the same width and
                // tags.
                foreach (var part in ClipToBox(line, west + 2, south + 2, east - 2, north - 2))
                {
                    // Clipped remnants under 8 metres are dropped, such as a road corner just
                    // touching the box.
                    if (Planar.Length(part) < 8)
                    {
                        continue;
                    }

                    roads.Add(new SurveyLine
                    {
                        kind = SurveyLineKind.Road,
                        width = width,
                        points = SurveyPoints.Format(part),
                        tags = MapTags.ForLine(element)
                    });
                }
            }

            // Duplicates are removed only once all footprints exist, because two outlines of one
            // building can come from unrelated elements anywhere in the answer; their count adds
            // to the ways skipped above.
            drawnTwice += DropDuplicates(buildings);

            // What the answer covered replaces what the survey had; what it did not
            // cover is kept as it was.
            if (buildingsAnswered)
            {
                // Null entries are left in place here and left out of the counts below.
                survey.areas.RemoveAll(area => area != null && area.kind == SurveyAreaKind.Building);
                survey.areas.AddRange(buildings);
            }
            else
            {
                // With the buildings not replaced, the survey's buildings do not come from this
                // answer, so no twice-drawn note is given for them.
                drawnTwice = 0;
            }
            if (roadsAnswered)
            {
                survey.lines.RemoveAll(line => line != null && line.kind == SurveyLineKind.Road);
                survey.lines.AddRange(roads);
            }

            // Set from complete alone, independently of the two answered flags.
            survey.surroundingsMapped = complete;

            // Counted from the survey after replacement, so earlier buildings or roads that were
            // kept are included when a part was not answered.
            int buildingCount = survey.areas.Count(area => area != null && area.kind == SurveyAreaKind.Building);
            int roadCount = survey.lines.Count(line => line != null && line.kind == SurveyLineKind.Road);

            if (buildingCount == 0 && roadCount == 0)
            {
                return "No buildings or roads appear on the map beside this course.";
            }

            // E.g. 1 building and 3 road parts give "Beside the holes are 1 building and 3
            // stretches of road."
            string summary = string.Format(
                CultureInfo.InvariantCulture,
                "Beside the holes are {0} {1} and {2} {3}.",
                buildingCount,
                buildingCount == 1 ? "building" : "buildings",
                roadCount,
                roadCount == 1 ? "stretch of road" : "stretches of road");

            if (drawnTwice > 0)
            {
                summary += " " + DrawnTwiceNote(drawnTwice);
            }

            return summary;
        }

        /// <summary>The sentence the summary above gives when the answer drew a building more than once.</summary>
        public static string DrawnTwiceNote(int count)
        {
            // E.g. 2 gives "2 buildings drawn twice on the map were built once."
            return count.ToString(CultureInfo.InvariantCulture) +
                (count == 1 ? " building drawn twice on the map was built once." : " buildings drawn twice on the map were built once.");
        }

        /// <summary>
        /// Any building value other than no counts, yes included.
        /// </summary>
        private static bool IsBuilding(OsmElement element)
        {
            // building=no and buildings that lie underground are not drawn.
            return element.Has("building") && !element.Is("building", "no") && !element.Is("location", "underground");
        }

        /// Sets what the tags say about a building or one of its parts.
        public static void Describe(OsmElement element, SurveyArea building)
        {
            if (element == null || building == null)
            {
                return;
            }

            building.use = MapTags.Word(element.Tag("building"), 32);

            if (building.use == null || building.use == "yes")
            {
                // "yes" says only that it is a building; golf=clubhouse says what it is for.
                if (element.Is("golf", "clubhouse"))
                {
                    building.use = "clubhouse";
                }
            }

            building.levels = MapTags.Count(element.Tag("building:levels"), 1, MinFootprint);
            building.roofLevels = MapTags.Count(element.Tag("roof:levels"), 0, 6);

            // heightMapped is true when either height tag reads as a positive length and null
            // otherwise, never false, so FillIn can tell a measured height from one inferred from
            // storeys or kind.
            building.heightMapped = Meters(element.Tag("height")) > 0 ||
                Meters(element.Tag("building:height")) > 0 ? (bool?)true : null;

            building.roofShape = MapTags.Word(element.Tag("roof:shape"), 24);
            // The colour spelling is read first; the color spelling only when it is missing.
            building.wallColor = MapTags.Color(element.Tag("building:colour") ?? element.Tag("building:color"));
            building.roofColor = MapTags.Color(element.Tag("roof:colour") ?? element.Tag("roof:color"));
            building.name = MapTags.Name(element.Tag("name"));
        }

        /// <summary>
        /// Merges buildings mapped twice: outlines are parsed back from their stored text and
        /// compared in pairs, but only where their bounding boxes overlap. Returns how many were
        /// removed; with fewer than two buildings the list is left as it is and 0 is returned.
        /// </summary>
        public static int DropDuplicates(List<SurveyArea> buildings)
        {
            if (buildings == null || buildings.Count < 2)
            {
                return 0;
            }

            int count = buildings.Count;
            double[][] rings = new double[count][];
            double[] areas = new double[count];
            double[,] boxes = new double[count, 4];

            for (int i = 0; i < count; i++)
            {
                rings[i] = SurveyPoints.Parse(buildings[i].outline);
                areas[i] = Math.Abs(Planar.SignedArea(rings[i]));
                Planar.Bounds(rings[i], out boxes[i, 0], out boxes[i, 1], out boxes[i, 2], out boxes[i, 3]);
            }

            // Sorting by west edge lets the inner loop stop once a later box starts east of the
            // current one's east edge, since every later box starts further east still.
            int[] order = Enumerable.Range(0, count).OrderBy(i => boxes[i, 0]).ToArray();
            bool[] dropped = new bool[count];

            for (int a = 0; a < order.Length; a++)
            {
                int small = order[a];

                if (dropped[small])
                {
                    continue;
                }

                // Here small and large name the order in the sweep, not the areas; which is
                // smaller is decided below.
                for (int b = a + 1; b < order.Length && boxes[order[b], 0] <= boxes[small, 2]; b++)
                {
                    int large = order[b];

                    // Boxes that do not overlap north to south cannot hold the same building.
                    if (dropped[large] || boxes[large, 1] > boxes[small, 3] || boxes[large, 3] < boxes[small, 1])
                    {
                        continue;
                    }

                    // The larger outline is the one kept; the smaller gives it what it knows.
                    int drop = areas[small] <= areas[large] ? small : large;
                    // With equal areas the earlier outline in the sweep is the one dropped.
                    int keep = drop == small ? large : small;

                    if (SameBuilding(rings[drop], areas[drop], rings[keep], areas[keep]))
                    {
                        dropped[drop] = true;
                        FillIn(buildings[keep], buildings[drop]);

                        // Once the current outline is dropped it is compared no further; if the
                        // later one is dropped instead, the sweep goes on to the next candidate.
                        if (drop == small)
                        {
                            break;
                        }
                    }
                }
            }

            int removed = 0;
            // Removing from the end keeps the lower indices, which dropped refers to, valid.
            for (int i = count - 1; i >= 0; i--)
            {
                if (dropped[i])
                {
                    buildings.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Whether one of a pair of outlines is the same building as the other mapped twice.
        /// </summary>
        public static bool SameBuilding(double[] small, double smallArea, double[] large, double largeArea)
        {
            // Two outlines can only match if the smaller's area is at least 80% of the larger's:
            // 90 and 100 square metres pass this test, 70 and 100 do not; empty rings never match.
            if (smallArea <= 0 || largeArea <= 0 || smallArea < 0.8 * largeArea)
            {
                return false;
            }

            double cx;
            double cy;
            Planar.Centroid(small, out cx, out cy);

            // The smaller's centroid must lie inside the larger, which rules out neighbouring
            // outlines of equal size.
            if (!Planar.Contains(large, cx, cy))
            {
                return false;
            }

            // Finally at least 80% of the smaller's area must lie inside the larger, as estimated
            // by sampling.
            return CoveredShare(small, large) >= 0.8;
        }

        /// The share of one outline's area that also lies inside another.
        private static double CoveredShare(double[] ring, double[] other)
        {
            double west;
            double south;
            double east;
            double north;
            Planar.Bounds(ring, out west, out south, out east, out north);

            // Samples a grid of cell centres over the outline's bounding box, spaced at least half
            // a metre and about 80 cells along the longer side: a 20 metre building is sampled
            // every 0.5 m, a 100 metre one every 1.25 m.
            double step = Math.Max(0.5, Math.Max(east - west, north - south) / 80.0);
            int inside = 0;
            int covered = 0;

            for (double y = south + step * 0.5; y < north; y += step)
            {
                for (double x = west + step * 0.5; x < east; x += step)
                {
                    if (Planar.Contains(ring, x, y))
                    {
                        inside++;

                        if (Planar.Contains(other, x, y))
                        {
                            covered++;
                        }
                    }
                }
            }

            // A ring with no sample inside, such as a sliver thinner than the step, gives 0 and so
            // is never judged a duplicate.
            return inside == 0 ? 0 : (double)covered / inside;
        }

        /// <summary>
        /// Copies what other knows into kept wherever kept lacks it; kept's values otherwise stay.
        /// Used both when merging duplicates and when filling a relation from its member ways.
        /// </summary>
        private static void FillIn(SurveyArea kept, SurveyArea other)
        {
            // A height that OpenStreetMap says is a height outranks one that is only inferred
            // from how many storeys it has, whichever way the two entries were held.
            if (kept.heightMapped != true && (other.heightMapped == true || (!kept.levels.HasValue && other.levels.HasValue)))
            {
                // Height and heightMapped move together, so the flag always describes the height
                // beside it.
                kept.height = other.height;
                kept.heightMapped = other.heightMapped;
            }

            // A use of yes counts as unknown, so a specific use from other replaces it; if other's
            // is null, kept's stays.
            kept.use = kept.use == null || kept.use == "yes" ? other.use ?? kept.use : kept.use;
            kept.levels = kept.levels ?? other.levels;
            kept.roofLevels = kept.roofLevels ?? other.roofLevels;
            kept.roofShape = kept.roofShape ?? other.roofShape;
            kept.wallColor = kept.wallColor ?? other.wallColor;
            kept.roofColor = kept.roofColor ?? other.roofColor;
            kept.name = kept.name ?? other.name;
        }

        /// <summary>
        /// The edges are grid point positions: with west at -400 and 401 columns of 2 metres, east
        /// is at 400.
        /// </summary>
        private static void Box(CourseSurvey survey, out double west, out double south, out double east, out double north)
        {
            SurveyTerrain terrain = survey.terrain;

            west = terrain.west;
            south = terrain.south;
            east = terrain.west + (terrain.columns - 1) * terrain.cellSize;
            north = terrain.south + (terrain.rows - 1) * terrain.cellSize;
        }

        /// The outlines of one OpenStreetMap building: a closed way's ring, or the rings
        /// stitched from a relation's outer members.
        private static IEnumerable<double[]> Footprints(OsmElement element, LocalMap map)
        {
            if (element.Type == "way")
            {
                // An open way cannot bound an area and yields nothing; a null ring from Ring is
                // skipped as well.
                if (!element.IsClosedWay)
                {
                    yield break;
                }

                double[] ring = CourseAssembler.Ring(element.Geometry, map, OutlineTolerance);
                if (ring != null)
                {
                    yield return ring;
                }
                yield break;
            }

            if (element.Type != "relation")
            {
                yield break;
            }

            // Inner members are left out, so courtyards and other holes are not cut from the
            // footprint.
            var rings = CourseAssembler.Stitch(
                element.Members.Where(member => member.Role != "inner"),
                map,
                OutlineTolerance);

            foreach (double[] ring in rings)
            {
                yield return ring;
            }
        }

        /// <summary>
        /// How tall a building is: what its tags say, else three metres a storey and a bit
        /// for the roof, else a guess from its kind and footprint.
        /// </summary>
        public static double HeightOf(OsmElement element, double footprint)
        {
            // The first positive reading wins: height, then building:height, then building:levels,
            // then the building value, then the footprint size; the result is clamped to 2.4..60
            // metres.
            double height = Meters(element.Tag("height"));

            if (height <= 0)
            {
                height = Meters(element.Tag("building:height"));
            }

            if (height <= 0)
            {
                double levels = Number(element.Tag("building:levels"));

                if (levels > 0)
                {
                    // Three metres per storey plus 1.6, e.g. 2 levels give 7.6 m and 1.5 levels
                    // give 6.1 m.
                    height = levels * 3.0 + 1.6;
                }
            }

            if (height <= 0)
            {
                // Lower-cased so values match regardless of case; a missing tag becomes empty and
                // falls to the default case.
                string use = (element.Tag("building") ?? string.Empty).ToLowerInvariant();

                switch (use)
                {
                    case "garage":
                    case "garages":
                    case "shed":
                    case "carport":
                    case "hut":
                    case "roof":
                    case "toilets":
                    case "service":
                        height = 3.2;
                        break;

                    case "bungalow":
                    case "cabin":
                    case "static_caravan":
                        height = 4.6;
                        break;

                    case "house":
                    case "detached":
                    case "residential":
                    case "semidetached_house":
                    case "terrace":
                    case "farm":
                        height = 7.0;
                        break;

                    case "apartments":
                    case "hotel":
                    case "dormitory":
                        height = 13.0;
                        break;

                    case "commercial":
                    case "retail":
                    case "office":
                    case "school":
                    case "industrial":
                    case "warehouse":
                        height = 8.0;
                        break;

                    case "church":
                    case "chapel":
                        height = MinFootprint;
                        break;

                    default:
                        // Unknown kinds are sized by footprint: under 45 square metres gives 3.2
                        // m, under 480 gives 7 m, anything larger 8.5 m.
                        height = footprint < 45 ? 3.2 : (footprint < 480 ? 7.0 : 8.5);
                        break;
                }
            }

            // E.g. a height tag of 150 comes out as 60, and 1 as 2.4.
            return Math.Max(2.4, Math.Min(60, height));
        }


        /// <summary>
        /// Works out whether a way is a road a car drives on, and how wide it is thought to be.
        /// </summary>
        /// <param name="element">The OpenStreetMap way.</param>
        public static bool IsRoad(OsmElement element, out double width)
        {
            // The width stays 0 whenever false is returned.
            width = 0;
            string highway = (element.Tag("highway") ?? string.Empty).ToLowerInvariant();

            // A _link way is judged by its base class, e.g. primary_link as primary, and only
            // narrowed afterwards.
            bool link = highway.EndsWith("_link", StringComparison.Ordinal);
            string trunk = link ? highway.Substring(0, highway.Length - 5) : highway;

            // Splitting RoadClasses keeps this test in step with the road query.
            if (Array.IndexOf(RoadClasses.Split('|'), trunk) < 0)
            {
                return false;
            }

            // A golf cart path is not a road.
            if (element.Is("golf_cart", "yes") || element.Is("golf_cart", "designated") || element.Has("golf"))
            {
                return false;
            }
            // Area roads, tunnels, building passages and covered ways are not drawn.
            if (element.Is("area", "yes") || element.Is("tunnel", "yes") || element.Is("tunnel", "building_passage") || element.Is("covered", "yes"))
            {
                return false;
            }

            // These service kinds are not drawn; a service way with another service value, or
            // none, still is.
            string service = (element.Tag("service") ?? string.Empty).ToLowerInvariant();

            if (service == "driveway" || service == "parking_aisle" || service == "alley" || service == "drive-through")
            {
                return false;
            }

            // Width comes from the width tag, then lanes, then the class default; only the class
            // default is narrowed for links and one-way roads.
            width = Meters(element.Tag("width"));

            if (width <= 0)
            {
                double lanes = Number(element.Tag("lanes"));

                if (lanes > 0)
                {
                    // Each lane is 3.4 metres plus a metre overall, e.g. 2 lanes give 7.8 m.
                    width = lanes * 3.4 + 1.0;
                }
            }

            if (width <= 0)
            {
                switch (trunk)
                {
                    case "motorway":
                        width = 12.0;
                        break;

                    case "trunk":
                        width = 11.0;
                        break;

                    case "primary":
                        width = 10.5;
                        break;

                    case "secondary":
                        width = 9.5;
                        break;

                    case "tertiary":
                        width = 8.5;
                        break;

                    case "service":
                        width = 4.5;
                        break;

                    default:
                        width = 7.5;
                        break;
                }

                if (link)
                {
                    width = Math.Min(width, 6.0);
                }

                // A one-way road other than a motorway or service way is taken as 70% as wide, but
                // not under 4.5 m: a one-way primary's 10.5 becomes 7.35.
                if (element.Is("oneway", "yes") && trunk != "motorway" && trunk != "service")
                {
                    width = Math.Max(4.5, width * 0.7);
                }
            }

            // Every width, tagged ones included, ends between 3 and 26 metres.
            width = Math.Max(3.0, Math.Min(26.0, width));
            return true;
        }

        /// "10 m", "33 ft", "3.0" and so on, in metres; else, <c>0</c>.
        private static double Meters(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            // Lower-casing lets FT match as ft.
            text = text.Trim().ToLowerInvariant();
            double number = Number(text);

            if (number <= 0)
            {
                return 0;
            }

            // Feet are recognised by ft or a single quote anywhere in the text; anything else, m
            // included, is taken as metres, e.g. "33 ft" is converted from feet and "5'6" reads
            // only the 5 feet.
            return text.IndexOf("ft", StringComparison.Ordinal) >= 0 || text.IndexOf('\'') >= 0
                ? number * UnitConversion.MetersPerFoot
                : number;
        }

        /// <summary>
        /// Reads the leading run of digits and dots as a number, else 0: "3.5 m" gives 3.5, "2;3"
        /// gives 2, "-2" gives 0 since the sign is not read, and "1.2.3" gives 0 since it does not
        /// parse.
        /// </summary>
        private static double Number(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            text = text.Trim();
            int i = 0;

            while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
            {
                i++;
            }

            double number;

            return i > 0 && double.TryParse(text.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                ? number
                : 0;
        }

        /// The parts of a line that lie within a box, in order.
        public static List<double[]> ClipToBox(double[] line, double west, double south, double east, double north)
        {
            // Cuts a polyline to the box segment by segment: kept segments that join end to start
            // form one run, a break starts a new one, and runs shorter than two points are never
            // returned.
            List<double[]> runs = new List<double[]>();
            List<double> run = new List<double>();

            // The line is flat x,y pairs, each step taking the segment from one point to the next;
            // a line of one point gives no runs.
            for (int i = 0; i + 3 < line.Length; i += 2)
            {
                double ax = line[i];
                double ay = line[i + 1];
                double bx = line[i + 2];
                double by = line[i + 3];

                // A segment wholly outside the box ends the current run.
                if (!ClipSegment(ref ax, ref ay, ref bx, ref by, west, south, east, north))
                {
                    Flush(run, runs);
                    continue;
                }

                // If this segment's clipped start is not where the run last ended, the line has
                // re-entered the box, so the old run ends and a new one begins at the entry point.
                if (run.Count >= 2 && (Math.Abs(run[run.Count - 2] - ax) > 1e-6 || Math.Abs(run[run.Count - 1] - ay) > 1e-6))
                {
                    Flush(run, runs);
                }

                // A new run begins with the segment's start, trimmed if it lay outside.
                if (run.Count == 0)
                {
                    run.Add(ax);
                    run.Add(ay);
                }

                run.Add(bx);
                run.Add(by);

                // If the end point was trimmed, the line leaves the box here, so the run ends with
                // the exit point.
                if (Math.Abs(bx - line[i + 2]) > 1e-6 || Math.Abs(by - line[i + 3]) > 1e-6)
                {
                    Flush(run, runs);
                }
            }

            Flush(run, runs);
            return runs;
        }

        private static void Flush(List<double> run, List<double[]> runs)
        {
            // A run needs two points, four values, to be a line; shorter ones are discarded.
            if (run.Count >= 4)
            {
                runs.Add(run.ToArray());
            }

            run.Clear();
        }

        /// <summary>
        /// Which part of a line's segment lies within a rectangle, trimming both ends where it does not:
        /// <c>true</c> if at least part of it does.
        /// </summary>
        private static bool ClipSegment(ref double ax, ref double ay, ref double bx, ref double by,
            double west, double south, double east, double north)
        {
            // Liang–Barsky clipping: the segment is a + t(b - a) for t in 0..1, and each of the
            // four box edges narrows that range.
            double dx = bx - ax;
            double dy = by - ay;
            double t0 = 0;
            double t1 = 1;

            // p and q pair up per edge, in the order west, east, south, north; q is how far a lies
            // inside that edge, negative when outside.
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { ax - west, east - ax, ay - south, north - ay };

            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to an edge is wholly outside when q is negative, and
                // otherwise never crosses that edge.
                if (Math.Abs(p[i]) < 1e-12)
                {
                    if (q[i] < 0)
                    {
                        return false;
                    }

                    continue;
                }

                double t = q[i] / p[i];

                // Where p is negative the segment enters through that edge, raising the start;
                // otherwise it leaves, lowering the end.
                if (p[i] < 0)
                {
                    t0 = Math.Max(t0, t);
                }
                else
                {
                    t1 = Math.Min(t1, t);
                }

                // An empty range means the segment misses the box.
                if (t0 > t1)
                {
                    return false;
                }
            }

            // E.g. a segment from (-10, 0) to (10, 0) against a box from -5 to 5 gets t0 0.25 and
            // t1 0.75, and is trimmed to (-5, 0)..(5, 0).
            double nx0 = ax + t0 * dx;
            double ny0 = ay + t0 * dy;
            double nx1 = ax + t1 * dx;
            double ny1 = ay + t1 * dy;

            bx = nx1;
            by = ny1;
            ax = nx0;
            ay = ny0;
            return true;
        }
    }
}
