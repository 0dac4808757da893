using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>What was measured at a real course: the height grid, the
    /// finer patches along the holes, the mapped areas, lines and trees, and
    /// each hole's line of play, pin and tees.</summary>
    public sealed class CourseSurvey
    {
        /// <summary>Which version of the survey format the file holds.</summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// Kept apart from the course's own version, so the survey format can change on its own.
        /// </summary>
        public int version = CurrentVersion;
        /// <summary>The source's own name for the course. Missing, not "",
        /// when it is not known.</summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string sourceCourse;
        /// <summary>Where the data came from.</summary>
        public string source = string.Empty;
        /// <summary>The credit the source asks for.</summary>
        public string attribution = string.Empty;
        /// <summary>The source's own identifier for the place.</summary>
        public string sourceId = string.Empty;
        public string address = string.Empty;
        public string imported = string.Empty;
        public double latitude;
        public double longitude;
        /// <summary>Sea level at the place, when a dataset says. Missing when
        /// nothing said.</summary>
        public double? seaLevel;
        public SurveyLandscape landscape;
        public SurveyTerrain terrain = new SurveyTerrain();
        public List<SurveyPatch> detail = new List<SurveyPatch>();
        public string detailSource = string.Empty;
        public List<SurveyHeightCorrection> heightCorrections = new List<SurveyHeightCorrection>();
        public List<SurveyArea> areas = new List<SurveyArea>();
        public List<SurveyLine> lines = new List<SurveyLine>();
        /// <summary>The property's outline. Missing when nothing was mapped.</summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string> boundary;
        /// <summary>Areas inside the boundary that are not part of the course.
        /// Missing on a course with none.</summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string> boundaryCutouts;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public SurveyPropertyLine propertyLine;
        /// <summary>Whether trees and shrubs are mapped where they are.</summary>
        public bool treesMapped;
        /// <summary>Whether the land around the course is mapped.</summary>
        public bool surroundingsMapped;
        public string trees = string.Empty;
        public SurveyCanopy canopy;
        public CourseRegion region;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public SurveyImportReport report;
        public string treesRemoved = string.Empty;
        public string ecoregion = string.Empty;
        public string canopySource = string.Empty;
        public string ecoregionSource = string.Empty;
        public List<SurveyHole> holes = new List<SurveyHole>();

        /// <summary>Whether the survey can carry a course of this many holes:
        /// a usable height grid, one entry per hole, and each hole with a line
        /// of play, a pin and a tee. Otherwise the reason is in
        /// <paramref name="problem"/>.</summary>
        public bool IsUsable(int holeCount, out string problem)
        {
            problem = null;
            // The grid is checked first. A survey with no usable grid reports that, even if its
            // hole count is also wrong.
            if (terrain == null || !terrain.IsUsable) problem = "the height grid is missing or does not match its size";
            else if (holes == null || holes.Count != holeCount) problem = "it describes " + (holes != null ? holes.Count : 0).ToString(CultureInfo.InvariantCulture) + " holes, the course has " + holeCount.ToString(CultureInfo.InvariantCulture);
            else
                for (int index = 0; index < holes.Count && problem == null; index++)
                {
                    SurveyHole hole = holes[index];
                    // A line of play needs at least two points. A pin and a tee need at least one
                    // each.
                    if (hole == null || SurveyPoints.Count(hole.line) < 2 || SurveyPoints.Count(hole.pin) < 1 || SurveyPoints.Count(hole.tees) < 1) problem = "hole " + (index + 1).ToString(CultureInfo.InvariantCulture) + " has no line of play, pin or tee";
                }
            return problem == null;
        }
    }

    /// <summary>The outline of the land the course stands on, with where it
    /// came from.</summary>
    public sealed class SurveyPropertyLine
    {
        /// <summary>An outline taken from the map.</summary>
        public const string FromMap = "map";
        /// <summary>An outline worked out from the holes, and so approximate.</summary>
        public const string FromHoles = "holes";
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string source;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string> outline;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string> cutouts;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string> added;

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<int> holesGivenRoom;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<string> marked;
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string note;

        public static bool IsApproximate(CourseSurvey survey)
        {
            // The source must match "holes" exactly, with the same case. Any other or missing
            // source counts as not approximate.
            return survey != null && survey.propertyLine != null && survey.propertyLine.source == FromHoles;
        }
    }
}
