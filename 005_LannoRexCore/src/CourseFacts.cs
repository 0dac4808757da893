using System;
using System.Text;

namespace LannoRex.Core {
    /// <summary>
    /// What a card says about the course itself: where the course came from and under what credit, and the facts
    /// its holes carry. Snapshots the course rather than reading it back, and its text is bounded here.
    /// </summary>
    public sealed class CourseFacts {
        /// <summary>
        /// The most UTF-16 characters a fact's text may carry.
        /// </summary>
        public const int MaxTextLength = 2000;

        private CourseFacts(bool imported, string source, string attribution, int par, double lengthMeters) {
            Imported = imported;
            Source = source;
            Attribution = attribution;
            Par = par;
            LengthMeters = lengthMeters;
        }

        /// <summary>
        /// Whether the course was made from a real map.
        /// </summary>
        public bool Imported { get; private set; }
        /// <summary>
        /// Where the map's data came from, whatever it was (for example "OpenStreetMap"); empty where not recorded.
        /// </summary>
        public string Source { get; private set; }
        /// <summary>
        /// The credit the map's data requires; empty where not recorded.
        /// </summary>
        public string Attribution { get; private set; }
        /// <summary>
        /// The sum of the holes' card pars.
        /// </summary>
        public int Par { get; private set; }
        /// <summary>
        /// The course's length in metres, one decimal.
        /// </summary>
        public double LengthMeters { get; private set; }

        /// <summary>
        /// The facts of one course, read in a single pass.
        /// </summary>
        public static CourseFacts Of(CourseSpec course) {
            if (course == null) throw new ArgumentNullException("course");
            CourseSurvey survey = course.survey;
            // Imported means that a survey is present; the par and length read 0 where the course
            // has no list of holes.
            return new CourseFacts(survey != null, Cap(survey != null ? survey.source : null),
                Cap(survey != null ? survey.attribution : null), course.holes == null ? 0 : course.Par,
                course.holes == null ? 0 : Math.Round(course.LengthMeters, 1));
        }

        /// <summary>
        /// Bounds a fact's text: the whole of it when it fits in MaxTextLength characters, otherwise as much of it
        /// as does without splitting a surrogate pair. Controls other than a line break and a tab are taken out first.
        /// </summary>
        private static string Cap(string text) {
            string value = WithoutControls(text ?? String.Empty).Trim();
            if (value.Length <= MaxTextLength) return value;
            // Where the last character kept would be a high surrogate the cut moves back one, so
            // the pair is not split; the text may then be 1999 characters long.
            int cut = Char.IsHighSurrogate(value[MaxTextLength - 1]) ? MaxTextLength - 1 : MaxTextLength;
            return value.Substring(0, cut).TrimEnd();
        }

        private static string WithoutControls(string text) {
            bool clean = true;
            // The first scan finds whether anything has to go, so clean text is returned without
            // being copied.
            foreach (char c in text) if (Dropped(c)) { clean = false; break; }
            if (clean) return text;
            var value = new StringBuilder(text.Length);
            foreach (char c in text) if (!Dropped(c)) value.Append(c);
            return value.ToString();
        }

        private static bool Dropped(char c) {
            return Char.IsControl(c) && c != '\n' && c != '\r' && c != '\t';
        }
    }
}
