// A report, put into words: the facts shown on the Course screen for a course, the notes of one
// import, and the holes of a course that need a look. It reads an ImportReport and the saved course.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Every method takes a null report as "nothing to say" and returns an empty list, so the
    /// Course screen can call these before any import has run.
    /// </summary>
    public static class ImportReportText
    {
        // What each fact is called on the Course screen.
        public const string PropertyLineFact = "PROPERTY LINE";
        public const string ApproximateLineFact = "PROPERTY LINE (APPROXIMATE)";
        public const string NoLineFact = "NO PROPERTY LINE";
        public const string NoLineYetFact = "NO PROPERTY LINE YET";
        public const string WaitingForTheMapNote =
            "The property line will be added the next time the game can reach the map.";
        public const string SavedInCloudNote =
            "This course is saved in a cloud as it is, so the game leaves it without a property line.";
        public const string LeftAsItIsNote =
            "The game couldn't add a property line to this course's file without changing more of it, " +
            "so it was left as it is.";
        public const string TryAgainNote =
            "The game couldn't add a property line to this course last time. It will try again later.";

        // The facts a course entry shows: how many holes it has, what was surveyed on them, what the
        // surroundings offered, and whether the map said where its land was.
        public static List<string> Facts(CourseSpec course, ImportReport report)
        {
            List<string> facts = new List<string>();
            if (report == null) return facts;

            int holes = report.Holes.Count;
            facts.Add(Count(holes, "HOLE", "HOLES"));

            // Only the exact word "surveyed" counts; any other survey state, "no data" included,
            // leaves a hole out of the LIDAR count.
            int surveyed = report.Holes.Count(hole => hole.Survey == "surveyed");
            // With no holes, surveyed equals holes at zero, so the holes > 0 check sends an empty
            // report to "NO LIDAR" instead of "LIDAR ON ALL 0".
            if (surveyed == holes && holes > 0) facts.Add(holes == 1 ? "LIDAR" : "LIDAR ON ALL " + holes.ToString(CultureInfo.InvariantCulture));
            else if (surveyed > 0) facts.Add("LIDAR ON " + surveyed.ToString(CultureInfo.InvariantCulture) +
                                             " OF " + holes.ToString(CultureInfo.InvariantCulture));
            else facts.Add("NO LIDAR");

            // A course with no survey shows no surroundings, tree cover or property line facts at
            // all, not even NO PROPERTY LINE.
            CourseSurvey survey = course != null ? course.survey : null;
            if (survey != null && survey.surroundingsMapped) facts.Add("BUILDINGS & ROADS");
            if (survey != null && survey.canopy != null) facts.Add("TREE COVER");
            if (survey != null)
            {
                string line = PropertyLineOf(survey);
                // A missing line reads as "not yet" only for a course not downloaded from
                // elsewhere and when the report does not say no line is coming. For example, a
                // downloaded course with no line shows NO PROPERTY LINE.
                facts.Add(line == NoLineFact && course.downloadedFrom == null &&
                          (report == null || !report.NoLineComing) ? NoLineYetFact : line);
            }
            return facts;
        }

        // What one course says about its land, in the words the screen says it with.
        public static string PropertyLineOf(CourseSurvey survey)
        {
            if (survey == null) return NoLineFact;
            // The approximate check comes first, so a survey with an approximate line reads as
            // approximate even when it also has a traced outline.
            if (SurveyPropertyLine.IsApproximate(survey)) return ApproximateLineFact;
            // Either the boundary or the property line's outline counts as traced; an empty list
            // counts the same as none.
            bool traced = (survey.boundary != null && survey.boundary.Count > 0) ||
                (survey.propertyLine != null && survey.propertyLine.outline != null &&
                 survey.propertyLine.outline.Count > 0);
            return traced ? PropertyLineFact : NoLineFact;
        }

        // The notes of one import, in the words the screen shows: the report's own notes, then the
        // holes without a pin, the holes whose tees share a spot and the holes the fine survey missed.
        public static List<string> Notes(ImportReport report)
        {
            List<string> notes = new List<string>();
            if (report == null) return notes;
            notes.AddRange(report.Notes);
            // A pin the player moved is no longer a default, so it is left out even if it still
            // sits at the centre.
            List<HoleCheck> noPin = report.Holes.Where(hole => hole.Pin == "center" && !hole.PinEdited).ToList();
            // When every hole lacks a pin the note drops the hole list; 3 of 3 says "no pins", 2
            // of 3 names "holes 4 and 9".
            if (noPin.Count > 0 && noPin.Count == report.Holes.Count)
                notes.Add(noPin.Count == 1
                    ? "The map has no pin, so it is in the middle of the green."
                    : "The map has no pins, so every pin is in the middle of its green.");
            else if (noPin.Count > 0)
                notes.Add("The map has no pin for " + Holes(noPin) + ", so " +
                          (noPin.Count == 1 ? "it is" : "they are") + " in the middle of the green.");

            // Zero spots means no tee count was taken; 1 to 3 spots for four tee sets means at
            // least two sets share one.
            List<HoleCheck> shared = report.Holes.Where(hole => hole.TeeSpots > 0 && hole.TeeSpots < 4).ToList();
            if (shared.Count > 0)
                notes.Add("On " + Holes(shared) + ", some of the four sets of tees share a spot.");

            List<HoleCheck> notSurveyed = report.Holes.Where(hole => hole.Survey == "no data").ToList();
            if (notSurveyed.Count > 0)
                notes.Add("The fine survey has no data for " + Holes(notSurveyed) + ".");
            return notes;
        }

        // The holes worth a second look, each with its tags and its lines. A hole with nothing to
        // look at has no row. A LIDAR tag is left out of a row's tags.
        public static List<ImportReportRow> Rows(ImportReport report)
        {
            List<ImportReportRow> rows = new List<ImportReportRow>();
            if (report == null) return rows;
            foreach (HoleCheck hole in report.Holes)
                if (hole.NeedsLook)
                    rows.Add(new ImportReportRow
                    {
                        Index = hole.Index, Title = "HOLE " + hole.Number.ToString(CultureInfo.InvariantCulture),
                        Tags = hole.Tags.Where(tag => tag != "LIDAR").ToList(),
                        Text = string.Join(" ", hole.Lines)
                    });
            return rows;
        }

        // Holes, named the way the report names them: "no holes", "hole 7", "holes 7 and 8",
        // "holes 1, 2, 3 and 4"; more than four turn into a count.
        public static string Holes(IList<HoleCheck> holes)
        {
            if (holes == null || holes.Count == 0) return "no holes";
            if (holes.Count == 1) return "hole " + holes[0].Number.ToString(CultureInfo.InvariantCulture);
            // Past four holes a list is too long to read, so 5 holes become "5 holes" rather than
            // five numbers.
            if (holes.Count > 4) return holes.Count.ToString(CultureInfo.InvariantCulture) + " holes";
            List<string> numbers = holes.Select(hole => hole.Number.ToString(CultureInfo.InvariantCulture)).ToList();
            // Numbers come out in list order, not sorted: 7, 2 gives "holes 7 and 2".
            return "holes " + string.Join(", ", numbers.Take(numbers.Count - 1)) + " and " + numbers[numbers.Count - 1];
        }

        private static string Count(int count, string one, string many)
        {
            return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);
        }
    }
}
