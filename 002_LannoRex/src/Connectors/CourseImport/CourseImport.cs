using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// What downloading a course found, before anything is written to it.
    /// </summary>
    public sealed class ImportPreview
    {
        /// <summary>Fewer holes than this on the map is warned about.</summary>
        public const int FewHoles = 9;

        internal ImportPreview(CourseSearchResult course, CoursePlan plan,
            ImportSources sources, DateTime importedUtc, IList<OsmElement> elements = null)
        {
            Course = course;
            Plan = plan;
            Sources = sources;
            ImportedUtc = importedUtc;
            Elements = elements;
            // Choices is filled only when no course was picked and the map holds more than one;
            // otherwise it stays empty, so NeedsChoice is false and the choice warning and list
            // are skipped.
            Choices = plan.Course == null && plan.Courses.Count > 1 ? plan.Courses : new List<MapCourse>();
            List<PlannedHole> chosen = plan.Rounds.SelectMany(round => round).ToList();
            Holes = chosen.Count;
            // While a choice is pending the count is of the courses offered, not of the rounds
            // planned, because the rounds may then mix holes from every course on the map.
            Courses = NeedsChoice ? Choices.Count : plan.Rounds.Count;
            GreensOnMap = chosen.Count(hole => !hole.GreenMadeUp);
            TeesOnMap = chosen.Count(hole => !hole.TeeMadeUp);
            ParsOnMap = chosen.Count(hole => hole.ParOnMap);
            // This counts tagged teeing grounds in the plan's areas, not holes with tees, so it
            // can differ from TeesOnMap; a null area or one without tags is left out.
            TeeAreasOnMap = plan.Areas.Count(area => area != null && area.kind == SurveyAreaKind.Tee && area.tags != null);

            string Many(int count, string one, string many)
            {
                return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);
            }
            string Caps(int count, string one, string many)
            {
                return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);
            }

            MapComplete = plan.MapComplete;
            Summary = "The map has " + Many(Holes, "hole", "holes")
                + (Courses > 1 ? " in " + Many(Courses, "course", "courses") : string.Empty)
                + ", " + Many(GreensOnMap, "green", "greens")
                + ", tees for " + Many(TeesOnMap, "hole", "holes")
                + " and a par for " + Many(ParsOnMap, "hole", "holes") + ".";

            List<string> warnings = new List<string>();
            // Holes whose green must be invented. With 18 holes and 11 greens mapped this is 7,
            // and since 7 * 3 = 21 > 18 the made-up-greens warning below is given.
            int madeUpGreens = Holes - GreensOnMap;
            if (NeedsChoice)
            {
                warnings.Add("This map holds " + Choices.Count.ToString(CultureInfo.InvariantCulture)
                    + " courses. Pick one.");
            }
            else if (Holes < FewHoles)
            {
                warnings.Add("Only " + Many(Holes, "hole is", "holes are") + " on the map.");
            }
            // Integer test for "more than a third of the greens made up" that avoids division: 6
            // of 18 gives 18 > 18, false; 7 of 18 gives 21 > 18, true. With no holes it is 0 > 0,
            // false.
            if (!NeedsChoice && madeUpGreens * 3 > Holes)
            {
                warnings.Add(madeUpGreens.ToString(CultureInfo.InvariantCulture) + " of " + Holes.ToString(CultureInfo.InvariantCulture)
                    + " greens are not on the map and would be made up.");
            }
            if (!MapComplete)
                warnings.Add("The map server cut its answer short, so part of the course may be missing.");
            // Warning stays null when nothing needs saying, and NeedsConfirmation depends on
            // exactly that, so an empty string must never be stored here.
            Warning = warnings.Count > 0 ? string.Join(" ", warnings) : null;

            // The headline counts tagged teeing grounds, not holes with tees, unlike Summary.
            Headline = Caps(Holes, "HOLE", "HOLES")
                + (Courses > 1 ? " IN " + Caps(Courses, "COURSE", "COURSES") : string.Empty)
                + ", " + Caps(GreensOnMap, "GREEN", "GREENS")
                + ", " + Caps(TeeAreasOnMap, "TEE", "TEES") + " ON THE MAP";
        }

        public CourseSearchResult Course { get; }
        public CoursePlan Plan { get; }
        public ImportSources Sources { get; }
        public DateTime ImportedUtc { get; }

        internal bool Continued { get; set; }

        /// <summary>The map elements the import was built from.</summary>
        internal IList<OsmElement> Elements { get; }

        /// <summary>The courses the map holds when it holds more than one and
        /// none was chosen, offered so the operator picks. Empty otherwise.</summary>
        public IReadOnlyList<MapCourse> Choices { get; }

        public bool NeedsChoice => Choices.Count > 1;

        public string ChoiceLabel(int index)
        {
            // An index out of range or a null entry gives an empty label rather than throwing.
            if (index < 0 || index >= Choices.Count || Choices[index] == null)
                return string.Empty;
            // Numbered labels are used only when the searched course has PlainNames; with no
            // course the map's own label is used.
            if (Course == null || !Course.PlainNames)
                return Choices[index].Label;
            // Numbering starts at 1 for the first choice.
            return Choices[index].NumberedLabel(index + 1);
        }

        public int Holes { get; }
        public int Courses { get; }
        /// <summary>Holes whose green came from the map.</summary>
        public int GreensOnMap { get; }
        /// <summary>Holes whose tee stands came from the map.</summary>
        public int TeesOnMap { get; }
        /// <summary>Holes with a mapped par.</summary>
        public int ParsOnMap { get; }
        /// <summary>Tagged teeing grounds on the map.</summary>
        public int TeeAreasOnMap { get; }
        /// <summary>False when the server cut its answer short, so part of the
        /// course may not have come back.</summary>
        public bool MapComplete { get; }
        /// <summary>What is on the map, however much has to be made up around
        /// it.</summary>
        public string Summary { get; }
        /// <summary>A short, upper-case account of what is on the map.</summary>
        public string Headline { get; }
        /// <summary>Why the import will not be accepted without a second look.</summary>
        public string Warning { get; }

        public bool NeedsConfirmation => Warning != null;
    }

    /// <summary>What one hole of an imported course is made of.</summary>
    public sealed class HoleCheck
    {
        /// <summary>Position in the survey's list of holes.</summary>
        public int Index;
        public int Number;
        public int Par;
        public List<string> Tags = new List<string>();
        /// <summary>One line per thing somebody should hear about this hole.</summary>
        public List<string> Lines = new List<string>();
        public string Tee;
        public string Green;
        public string Fairway;
        public string Pin;
        public string ParSource;
        public string Survey;
        /// <summary>How much of the strip beside the hole had no fine survey,
        /// in percent.</summary>
        public int? SurveyFilled;
        /// <summary>Distinct places the four sets of tees play from. 4 is the
        /// usual course; 1 is one tee for every set of markers.</summary>
        public int TeeSpots;
        /// <summary>The pin was placed by hand.</summary>
        public bool PinEdited;
        public int Bunkers;
        public bool NeedsLook;
    }

    /// <summary>What a course import really found.</summary>
    public sealed class ImportReport
    {
        public bool Recorded;
        public bool NoLineComing;
        public const string Missing = "missing";
        /// <summary>A sandy area larger than this is probably a beach, not a
        /// bunker.</summary>
        public const double BeachArea = 3000d;
        public List<HoleCheck> Holes = new List<HoleCheck>();
        /// <summary>Things to say about the course as a whole.</summary>
        public List<string> Notes = new List<string>();
        
        public int HolesToCheck
        {
            get
            {
                // A hole counts here when any of its tags or notes asked for a look; tags given
                // with needsLook false do not count.
                return Holes.Count(hole => hole.NeedsLook);
            }
        }
        
        public string Summary
        {
            get
            {
                int count = HolesToCheck;
                // An empty report is caught before the counts, so a report built from a missing
                // survey reads as having no holes rather than every hole being mapped.
                if (Holes.Count == 0)
                    return "This course has no holes to check.";
                if (count == 0)
                {
                    return Notes.Count == 0
                        ? "Every hole came from the map."
                        : "Every hole came from the map; see the notes below.";
                }
                return count.ToString(CultureInfo.InvariantCulture)
                    + " of " + Holes.Count.ToString(CultureInfo.InvariantCulture)
                    + (count == 1 ? " holes has something made up or missing." : " holes have something made up or missing.");
            }
        }

        public static ImportReport Of(CourseSpec course)
        {
            ImportReport report = new ImportReport();
            CourseSurvey survey = course == null ? null : course.survey;
            // A missing course, survey or hole list gives an empty report with Recorded false.
            if (survey == null || survey.holes == null)
                return report;
            SurveyImportReport recorded = survey.report;
            report.Recorded = recorded != null;
            List<double[]> greens = Rings(survey, SurveyAreaKind.Green);
            List<double[]> tees = Rings(survey, SurveyAreaKind.Tee);
            bool anyFineSurvey = survey.detail != null && survey.detail.Count > 0;
            for (int index = 0; index < survey.holes.Count; index++)
            {
                SurveyHole hole = survey.holes[index];
                if (hole == null)
                    continue;
                // The recorded entry is matched by position, and is dropped below if its hole
                // number differs, so a list recorded for a different hole order falls back to
                // working everything out from the geometry.
                SurveyHoleReport entry = recorded == null || recorded.holes == null
                    || index >= recorded.holes.Count ? null : recorded.holes[index];
                if (entry != null && entry.number != hole.number)
                    entry = null;
                // Null holes are skipped, so Holes can be shorter than the survey's list;
                // HoleCheck.Index keeps the position in the survey.
                report.Holes.Add(Check(course, survey, index, hole, entry, greens, tees, anyFineSurvey));
            }
            if (recorded != null && recorded.notes != null)
            {
                foreach (SurveyReportNote note in recorded.notes)
                {
                    // Notes are kept in first-seen order with exact duplicates and blank text
                    // dropped.
                    if (note != null && !string.IsNullOrWhiteSpace(note.text) && !report.Notes.Contains(note.text))
                        report.Notes.Add(note.text);
                }
            }
            string description = survey.propertyLine == null ? null : survey.propertyLine.note;
            // The property line's note joins the notes under the same duplicate rule.
            if (!string.IsNullOrWhiteSpace(description) && !report.Notes.Contains(description))
                report.Notes.Add(description);
            CourseNotes(survey, report);
            return report;
        }

        static HoleCheck Check(CourseSpec course, CourseSurvey survey, int index, SurveyHole hole, SurveyHoleReport entry,
            List<double[]> greens, List<double[]> tees, bool anyFineSurvey)
        {
            double[] line = SurveyPoints.Parse(hole.line);
            double[] teeBoxes = SurveyPoints.Parse(hole.tees);
            HoleCheck check = new HoleCheck
            {
                Index = index,
                Number = hole.number,
                Par = index < course.holes.Count && course.holes[index] != null
                    ? course.holes[index].par : 0,
                PinEdited = hole.pinEdited,
                Bunkers = survey.areas.Count(area =>
                    area != null && area.kind == SurveyAreaKind.Bunker && area.hole == hole.number),
                TeeSpots = entry != null && entry.teeSpots.HasValue
                    ? entry.teeSpots.Value : DistinctSpots(teeBoxes)
            };
            // The green is found from the end of the line of play. The pin is
            // no good for this: the import places it at the middle of the green
            // when the map has none, so it is always inside a green.
            double[] green = line.Length >= 4
                ? GreenOf(greens, line[line.Length - 2], line[line.Length - 1]) : null;
            // Each origin below comes from the recorded report when it has one, and only falls
            // back to reading the geometry when it is null.
            check.Green = entry == null ? null : entry.green;
            if (check.Green == null)
                check.Green = green == null ? null : (IsOldMadeUpGreen(green) ? "made up" : "map");
            check.Tee = entry == null ? null : entry.tee;
            if (check.Tee == null)
                check.Tee = TeeOrigin(tees, line);
            check.Fairway = entry == null ? null : entry.fairway;
            // With no recorded fairway the origin is either "map" or "none", never "made up", so
            // only the recorded report can give the fairway-made-up tag.
            if (check.Fairway == null)
                check.Fairway = HasFairway(survey, hole.number, line) ? "map" : "none";
            check.Pin = entry == null ? null : entry.pin;
            if (check.Pin == null)
                check.Pin = PinOrigin(line, SurveyPoints.Parse(hole.pin));
            // Par source has no fallback; only a recorded "length" gives the par-from-length tag.
            check.ParSource = entry == null ? null : entry.par;
            bool fine = CourseImportService.HasFineSurvey(survey, hole.number);
            check.Survey = entry == null ? null : entry.survey;
            if (check.Survey == null)
            {
                check.Survey = fine ? "surveyed"
                    : (anyFineSurvey || !string.IsNullOrEmpty(survey.detailSource)) ? Missing : null;
            }
            // The file decides, not the import that wrote it: a hole carries a
            // survey only because a point in it falls on that hole's strip.
            if (fine && check.Survey != "surveyed")
                check.Survey = "surveyed";
            check.SurveyFilled = entry == null ? null : entry.surveyFilled;
            // Only holes of par 4 or more are tagged for lacking a fairway, since short holes
            // often have none.
            bool par4 = check.Par >= 4;
            if (check.Survey == "failed" || check.Survey == Missing)
            {
                Tag(check, "NO LIDAR",
                    check.Survey == Missing ? "The fine survey is missing for this hole."
                                            : "The fine survey could not be fetched for this hole.", true);
            }
            else if (check.Survey == "no data")
                Tag(check, "NO LIDAR", "The fine survey service has no data here.", false);
            if (check.Green == "made up")
                Tag(check, "GREEN MADE UP", "The green is not on the map, so one was made up.", true);
            if (check.Tee == "made up")
                Tag(check, "TEE MADE UP", "The tee is not on the map, so one was made up.", true);
            if (check.Fairway == "made up")
            {
                Tag(check, "FAIRWAY MADE UP", "The fairway is not on the map, so one was made up along the line of play.", true);
            }
            else if (check.Fairway == "none" && par4)
            {
                Tag(check, "NO FAIRWAY", "The map has no fairway for this hole.", true);
            }
            if (check.ParSource == "length")
                Tag(check, "PAR FROM LENGTH", "The par was worked out from the hole's length.", true);
            // A hand-placed pin is noted without a tag and overrides the pin-at-center tag.
            if (check.PinEdited)
                check.Lines.Add("The pin was placed by hand.");
            else if (check.Pin == "center")
                Tag(check, "PIN AT CENTER", "The pin is at the middle of the green, because the map has none.", false);
            // Fewer than four distinct spots is told but not flagged; 0 means no tee points at all
            // and says nothing.
            if (check.TeeSpots > 0 && check.TeeSpots < 4)
                Tag(check, check.TeeSpots.ToString() + (check.TeeSpots == 1 ? " TEE SPOT" : " TEE SPOTS"),
                    check.TeeSpots == 1 ? "All four sets of tees play from one place."
                        : "The four sets of tees play from " + check.TeeSpots.ToString() + " places.", false);
            if (check.Survey == "surveyed")
            {
                // The LIDAR tag is added directly, so a surveyed hole never asks for a look by
                // itself.
                check.Tags.Add("LIDAR");
                if (check.SurveyFilled.HasValue)
                {
                    check.Lines.Add(check.SurveyFilled.Value.ToString()
                        + "% of the strip along the hole had no fine survey and was filled from the coarse one.");
                }
            }
            if (entry != null && entry.notes != null)
            {
                foreach (string note in entry.notes)
                {
                    if (!string.IsNullOrWhiteSpace(note))
                    {
                        check.Lines.Add(note);
                        // Any recorded note on a hole asks for a look.
                        check.NeedsLook = true;
                    }
                }
            }
            return check;
        }

        static void Tag(HoleCheck check, string tag, string line, bool needsLook)
        {
            check.Tags.Add(tag);
            check.Lines.Add(line);
            // OR-assignment, so a later tag with false never clears an earlier true.
            check.NeedsLook |= needsLook;
        }

        /// <summary>
        /// Course-wide observations: whether the stroke index makes sense,
        /// sandy areas that may be beaches, missing surroundings or tree cover,
        /// and buildings drawn twice.
        /// </summary>
        static void CourseNotes(CourseSurvey survey, ImportReport report)
        {
            List<int> indexes = survey.holes.Where(hole => hole != null).Select(hole => hole.handicap).ToList();
            // When every index is zero or less one note is given instead of the duplicate and gap
            // lists.
            if (indexes.Count > 0 && indexes.All(value => value <= 0))
                report.Notes.Add("The map has no stroke index for any hole.");
            else if (indexes.Count > 0)
            {
                List<string> wrong = new List<string>();
                // Only positive indexes are checked for repeats, listed in ascending order, for
                // example "3 twice" or "5 3 times".
                foreach (IGrouping<int, int> group in indexes.Where(value => value > 0).GroupBy(value => value).Where(group => group.Count() > 1).OrderBy(group => group.Key))
                {
                    wrong.Add(group.Key.ToString(CultureInfo.InvariantCulture)
                        + (group.Count() == 2 ? " twice" : " " + group.Count().ToString(CultureInfo.InvariantCulture) + " times"));
                }
                // Nine holes numbered past nine are not checked for missing
                // numbers.
                if (indexes.Count == 9 || indexes.Count == 18)
                {
                    // Gaps are checked only for exactly 9 or 18 holes, looking for each number
                    // from 1 up to the count.
                    for (int number = 1; number <= indexes.Count; number++)
                    {
                        if (indexes.Contains(number))
                            continue;
                        if (indexes.Count == 9 && indexes.Any(other => other > 9))
                            continue;
                        wrong.Add("no " + number.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // Zero or negative values are counted as holes without a stroke index, reported
                // apart from duplicates and gaps.
                int removed = indexes.Count(value => value <= 0);
                if (wrong.Count > 0)
                    report.Notes.Add("The stroke index has " + Join(wrong) + ".");
                if (removed > 0)
                    report.Notes.Add(removed.ToString() + (removed == 1 ? " hole has" : " holes have") + " no stroke index on the map.");
            }
            int beaches = survey.areas.Count(area =>
                area != null && area.kind == SurveyAreaKind.Bunker
                && Math.Abs(Planar.SignedArea(SurveyPoints.Parse(area.outline))) > BeachArea);
            bool Said(string topic)
            {
                // A topic already covered by the recorded notes is not said again here.
                return survey.report != null && survey.report.NotesAbout(topic).Count > 0;
            }
            if (beaches > 0)
            {
                report.Notes.Add(beaches == 1
                    ? "One sandy area is larger than 3,000 square meters, so it may be a beach rather than a bunker."
                    : beaches.ToString() + " sandy areas are larger than 3,000 square meters, so they may be beaches rather than bunkers.");
            }
            if (!survey.surroundingsMapped && !Said("surroundings"))
                report.Notes.Add("The buildings and roads beside the holes have not been looked up yet.");
            if (survey.canopy == null && !Said("canopy"))
                report.Notes.Add("There is no tree cover survey for this course.");
            int duplicates = DuplicateBuildings(survey);
            if (duplicates > 0)
            {
                report.Notes.Add(duplicates == 1 ? "One building is drawn twice on the map." : duplicates.ToString() + " buildings are drawn twice on the map.");
            }
        }

        /// <summary>
        /// How many buildings are drawn twice on the map.
        /// </summary>
        public static int DuplicateBuildings(CourseSurvey survey)
        {
            if (survey == null || survey.areas == null)
                return 0;
            return CourseSurroundings.DropDuplicates(survey.areas.Where(area =>
                area != null && area.kind == SurveyAreaKind.Building)
                .Select(area => new SurveyArea { outline = area.outline }).ToList());
        }

        static string Join(List<string> parts)
        {
            if (parts.Count == 1)
                return parts[0];
            // Joins with commas and a final "and": three parts give "a, b and c". An empty list is
            // never passed, since it is called only when there is something wrong.
            return string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        static List<double[]> Rings(CourseSurvey survey, SurveyAreaKind kind)
        {
            return survey.areas.Where(area => area != null && area.kind == kind)
                .Select(area => SurveyPoints.Parse(area.outline))
                .Where(ring => ring.Length >= 6)
                .ToList();
        }

        /// <summary>The green the point is on, or the nearest of them within
        /// 40 m when it is not on any.</summary>
        static double[] GreenOf(List<double[]> greens, double x, double y)
        {
            double[] near = null;
            double reach = 40d;
            foreach (double[] ring in greens)
            {
                // A green containing the point wins at once, before any nearer-by-edge ring;
                // otherwise the closest within 40 m is kept, and ties keep the first.
                if (Planar.Contains(ring, x, y))
                    return ring;
                double distance = Planar.DistanceToRing(ring, x, y);
                if (distance < reach)
                {
                    reach = distance;
                    near = ring;
                }
            }
            return near;
        }

        /// <summary>
        /// The eighteen-point, 11 m circle that earlier imports wrote when the
        /// map had no green.
        /// </summary>
        public static bool IsOldMadeUpGreen(double[] ring)
        {
            if (Planar.Count(ring) != 18)
                return false;
            double x, y;
            Planar.Centroid(ring, out x, out y);
            for (int index = 0; index < 18; index++)
            {
                // Every one of the 18 points must lie within 0.25 m of 11 m from the centroid; any
                // other shape counts as mapped.
                if (Math.Abs(Planar.Distance(x, y, ring[2 * index], ring[2 * index + 1]) - 11d) > 0.25)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The four-cornered, 72 square meter teeing ground written when the
        /// map had none.
        /// </summary>
        public static bool IsMadeUpTee(double[] ring)
        {
            return Planar.Count(ring) == 4
                && Math.Abs(Math.Abs(Planar.SignedArea(ring)) - 72d) < 1.5;
        }

        /// <summary>
        /// The teeing ground the line starts from, told apart from one that was
        /// made up because the map had none.
        /// </summary>
        static string TeeOrigin(List<double[]> tees, double[] line)
        {
            if (line.Length < 2)
                return null;
            // A tee containing the start of the line is preferred; only if none does is the first
            // within 5 m taken.
            double[] tee = tees.FirstOrDefault(ring => Planar.Contains(ring, line[0], line[1]))
                ?? tees.FirstOrDefault(ring => Planar.DistanceToRing(ring, line[0], line[1]) < 5d);
            if (tee == null)
                return null;
            return IsMadeUpTee(tee) ? "made up" : "map";
        }

        static bool HasFairway(CourseSurvey survey, int number, double[] line)
        {
            foreach (SurveyArea area in survey.areas)
            {
                if (area == null || area.kind != SurveyAreaKind.Fairway)
                    continue;
                // A fairway tagged with this hole's number counts at once; otherwise any corner
                // within 40 m of the line of play counts, which can match a neighbour's fairway.
                if (area.hole == number)
                    return true;
                if (line.Length < 4)
                    continue;
                double[] ring = SurveyPoints.Parse(area.outline);
                for (int index = 0; index < Planar.Count(ring); index++)
                {
                    double t;
                    if (Planar.DistanceToLine(line, ring[2 * index], ring[2 * index + 1], out t) < 40d)
                        return true;
                }
            }
            return false;
        }

        /// <summary>"center" when the pin sits on the end of the line of play,
        /// which is what importing a map with no pin on it produces; "map"
        /// otherwise.</summary>
        static string PinOrigin(double[] line, double[] pin)
        {
            if (line.Length < 4 || pin.Length < 2)
                return null;
            // The pin counts as placed at the center when within 0.15 m of the end of the line of
            // play.
            return Planar.Distance(line[line.Length - 2], line[line.Length - 1],
                pin[0], pin[1]) < 0.15 ? "center" : "map";
        }

        /// <summary>How many distinct places the tees play from, counting
        /// points closer than 2.5 m as one place.</summary>
        public static int DistinctSpots(double[] points)
        {
            List<double[]> spots = new List<double[]>();
            // Reads x, y pairs and ignores a trailing odd coordinate.
            for (int index = 0; index + 1 < points.Length; index += 2)
            {
                // Each point is compared only with the first point kept for each spot, so the
                // result can depend on order when points chain within 2.5 m.
                if (!spots.Any(other => Planar.Distance(other[0], other[1], points[index], points[index + 1]) < 2.5))
                    spots.Add(new[] { points[index], points[index + 1] });
            }
            return spots.Count;
        }
    }

    public sealed class ImportReportRow
    {
        public int Index;
        public string Title = string.Empty;
        public List<string> Tags = new List<string>();
        public string Text = string.Empty;
    }
}
