using System;

namespace LannoRex.Core {
    /// <summary>
    /// Whether an imported course still carries the map credit it needs to be published.
    /// </summary>
    public static class CourseCredit {
        public const string LostCredit = "This real course has lost its map credit, so it can't be published. Import it again, then publish.";
        public const string OpenStreetMap = "OpenStreetMap";

        /// <summary>
        /// Why the course may not be published; null where its credit is in order or it was not imported.
        /// </summary>
        public static string Refusal(CourseSpec course) {
            CourseSurvey survey = course != null ? course.survey : null;
            if (survey == null) return null;
            // Any survey counts as imported, and either its source or its source id naming
            // OpenStreetMap makes that credit required.
            return Refuse(true, Names(survey.source) || Names(survey.sourceId), survey.attribution);
        }

        public static string Refusal(bool imported, string source, string attribution) {
            return Refuse(imported, Names(source), attribution);
        }

        private static string Refuse(bool imported, bool fromOpenStreetMap, string attribution) {
            if (!imported) return null;
            // An imported course always needs some credit; one from OpenStreetMap also needs the
            // credit to name it.
            if (String.IsNullOrWhiteSpace(attribution)) return LostCredit;
            if (fromOpenStreetMap && !Names(attribution)) return LostCredit;
            return null;
        }

        private static bool Names(string text) {
            // A case-insensitive match anywhere in the text, so "© openstreetmap contributors"
            // counts.
            return text != null && text.IndexOf(OpenStreetMap, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
