namespace LannoRex.Game
{
    /// <summary>
    /// The course workspace's tabs, by their place in its row (HudLayout's course columns:
    /// COURSES, COURSE SETUP, HOLE LAYOUT).
    /// </summary>
    internal static class CourseWorkspace
    {
        /// <summary>The hole's layout, where a hole is shaped.</summary>
        public const int Shape = 2;
    }
}
