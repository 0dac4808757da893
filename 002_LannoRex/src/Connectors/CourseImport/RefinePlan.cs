using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// What a re-fetch works out to do, from the course as it is: available and
    /// offline, because the plan is asked for first and the fetch runs behind
    /// it.
    /// </summary>
    public sealed class RefinePlan
    {
        /// <summary>
        /// What a fetch still to be dressed is offered as: it surveys what the
        /// place has not yet surveyed - the buildings and the roads, unless the
        /// place has them already - and then the greens and the fairways.
        /// </summary>
        public const string SurveyAndBuildings = "SURVEY GREENS & BUILDINGS";

        /// <summary>What a fetch still to be dressed is doing, said plainly.</summary>
        public const string BuildingsAndRoads = "ADD BUILDINGS & ROADS";

        /// <summary>What a fetch still to be surveyed is doing, said plainly.</summary>
        public const string SurveyGreens = "SURVEY THE GREENS";

        /// <summary>
        /// The order a fetch still to finish is offered: only the holes not yet
        /// surveyed are looked for again.
        /// </summary>
        public const string SurveyMissing = "SURVEY MISSING HOLES";

        /// <summary>
        /// Offered once every hole has a fine survey and the surroundings are mapped.
        /// </summary>
        public const string RefreshAll = "REFRESH ELEVATION & SCENERY";

        /// <summary>
        /// The flags below tell the fetch which stages to run; Label and Doing are only for
        /// display.
        /// </summary>
        public bool Surroundings;

        public bool Detail;

        public bool OnlyMissingDetail;

        public bool Canopy;

        public string Label = string.Empty;

        public string Doing = string.Empty;

        /// <summary>
        /// What another look at a course's place would be for. Null when there
        /// is no survey of holes to go by.
        /// </summary>
        public static RefinePlan For(CourseSurvey survey)
        {
            if (survey == null || survey.holes == null)
            {
                return null;
            }

            // The surroundings are judged by whether the place has been asked -
            // a place with no buildings or roads near it has been asked, and has
            // nothing to dress the course with.
            bool dress = !survey.surroundingsMapped;
            // A detail list that is null or empty both count as greens not yet surveyed.
            bool survey_greens = survey.detail == null || survey.detail.Count == 0;
            int missing = HolesToSurvey(survey);

            // The checks run from the most work to the least, and the first that matches wins; the
            // last one always yields a plan.
            if (dress && survey_greens && missing > 0)
            {
                return new RefinePlan
                {
                    Label = SurveyAndBuildings,
                    Doing = "Looking for buildings and roads, then surveying the greens and fairways.",
                    Surroundings = true,
                    Detail = true
                };
            }

            if (dress)
            {
                return new RefinePlan
                {
                    Label = BuildingsAndRoads,
                    Doing = "Looking for buildings and roads beside the holes.",
                    Surroundings = true
                };
            }

            // With no detail but no holes left to survey, this is skipped and the plan falls
            // through to the refresh.
            if (survey_greens && missing > 0)
            {
                return new RefinePlan
                {
                    Label = SurveyGreens,
                    Doing = "Surveying the greens and fairways.",
                    Detail = true
                };
            }

            if (missing > 0)
            {
                return new RefinePlan
                {
                    Label = SurveyMissing,
                    Doing = "Surveying the holes that have no fine survey yet.",
                    Detail = true,
                    OnlyMissingDetail = true
                };
            }

            return new RefinePlan
            {
                Label = RefreshAll,
                Doing = "Fetching the elevation, tree cover and scenery again.",
                Detail = true,
                Canopy = true
            };
        }

        /// <summary>
        /// The holes of a place that have no fine survey yet, leaving out those
        /// the place was found to have no data for.
        /// </summary>
        public static int HolesToSurvey(CourseSurvey survey)
        {
            if (survey == null || survey.holes == null)
            {
                return 0;
            }

            int missing = 0;
            for (int i = 0; i < survey.holes.Count; i++)
            {
                var hole = survey.holes[i];
                if (hole != null && !CourseImportService.HasFineSurvey(survey, hole.number))
                {
                    // Reports are matched to holes by position, and the hole number is checked
                    // too, since the two lists may not line up.
                    SurveyHoleReport report = survey.report != null && survey.report.holes != null && i < survey.report.holes.Count
                        ? survey.report.holes[i]
                        : null;
                    // A hole counts as missing unless its own report says "no data"; an absent or
                    // mismatched report still counts it.
                    if (report == null || report.number != hole.number || report.survey != "no data")
                    {
                        missing++;
                    }
                }
            }

            return missing;
        }
    }
}
