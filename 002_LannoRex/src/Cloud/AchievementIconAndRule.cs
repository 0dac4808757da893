namespace LannoRex.Cloud
{
    /// <summary>The picture an achievement is shown with.</summary>
    public enum AchievementIcon
    {
        /// <summary>
        /// The order is declaration order, so values run from zero.
        /// </summary>
        Trophy,
        Flag,
        Ball,
        Star,
        Flame,
        Target,
        Driver,
        Putter,
        Calendar,
        Globe
    }

    /// <summary>What an achievement is earned by.</summary>
    public enum AchievementRule
    {
        /// <summary>
        /// The values follow declaration order, so reordering changes any number stored for them.
        /// </summary>
        BirdiesInRound,
        BreakScore,
        UnderPar,
        BirdieStreak,
        LongestDrive,
        FewestPutts,
        ChipIns,
        RoundsPlayed,
        CoursesPlayed,
        BirdiesTotal,
        HolesInOne,
        TourWeeksPlayed
    }
}
