using LannoRex.Cloud;

namespace LannoRex.Game
{
    /// <summary>Whether a tour week's round can be played, and if not, why;
    /// also whether its course must be downloaded first.</summary>
    public sealed class TourWeekReadiness
    {
        public bool CanPlay;
        public bool NeedsDownload;
        public RoundWindow Window;
        public CloudCourseSummary Course;
        /// <summary>
        /// Empty rather than null when there is nothing to report.
        /// </summary>
        public string Reason = string.Empty;
        /// <summary>
        /// Empty rather than null when no course file applies.
        /// </summary>
        public string CourseFile = string.Empty;
    }
}
