namespace LannoRex.Cloud
{
    /// <summary>The account plans.</summary>
    public enum PlanTier
    {
        /// <summary>
        /// Free is zero, so an unset tier is the free one.
        /// </summary>
        Free,
        Paid,
        Pro
    }

    /// <summary>The features a plan can include.</summary>
    public enum PlanFeature
    {
        /// <summary>
        /// These are the features a plan may include.
        /// </summary>
        CloudRounds,
        HandicapIndex,
        ProfileSync,
        CloudCourses,
        PublishCourses,
        Competition
    }
}
