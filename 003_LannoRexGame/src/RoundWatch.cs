namespace LannoRex.Game
{
    /// <summary>What's being watched this run — the launch's one fact, like <see cref="CourseDrill"/> and <see cref="TourWeekEntry"/>.</summary>
    public static class RoundWatch
    {
        public static WatchedRound Selected { get; private set; }

        public static bool IsSelected => Selected != null;

        /// <summary>Cleared only by what starts the next thing — never by finishing one.</summary>
        public static void Select(WatchedRound round)
        {
            // Selecting replaces any round already selected.
            Selected = round;
        }

        public static void Clear()
        {
            Selected = null;
        }
    }
}
