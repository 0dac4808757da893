namespace LannoRex.Cloud
{
    /// <summary>
    /// How a board compares its entries.
    /// </summary>
    public enum TournamentFormat
    {
        /// <summary>The lowest total score wins.</summary>
        StrokePlay,
        /// <summary>The lowest total after each player's handicap is taken off wins.</summary>
        NetStrokePlay,
        /// <summary>The highest total points wins.</summary>
        Stableford
    }

    /// <summary>
    /// What a board is: an ordinary tournament or a tour week.
    /// </summary>
    public enum TournamentKind
    {
        /// <summary>A board with entrants.</summary>
        Tournament,
        /// <summary>A group's tour week.</summary>
        TourWeek
    }

    /// <summary>
    /// The kinds of prize a tour awards.
    /// </summary>
    public enum AwardKind
    {
        /// <summary>
        /// The values are explicit, so any stored award keeps its meaning. New kinds need fresh
        /// numbers and must not reuse these.
        /// </summary>
        HoleInOne = 0,
        Albatross = 1,
        Eagle = 2,
        BeatThePro = 3,
        FirstTourWeek = 4,
        /// <summary>Won a week.</summary>
        TourWeekWinner = 10,
        /// <summary>Finished top three.</summary>
        TourWeekTop3 = 11,
        /// <summary>Finished top ten.</summary>
        TourWeekTop10 = 12,
        /// <summary>
        /// The best round of a single day.
        /// </summary>
        LowRoundOfTheDay = 13,
        /// <summary>Played every day of a week.</summary>
        WentTheDistance = 14,
        /// <summary>Played three weeks running.</summary>
        ThreeWeeksRunning = 15
    }
}
