namespace LannoRex.Core
{
    /// <summary>
    /// Whether the distance grid is drawn on the green. Kept apart from the
    /// renderer so the decision can be tested.
    /// </summary>
    public static class GreenGridModes
    {
        /// <summary>The modes in the order they are listed.</summary>
        public static readonly GreenGridMode[] Shown =
        {
            GreenGridMode.Auto, GreenGridMode.On, GreenGridMode.Off
        };

        /// <summary>
        /// Should the grid be drawn, with the ball on the green or not?
        /// </summary>
        public static bool Shows(GreenGridMode mode, bool ballOnGreen)
        {
            // Auto draws only with the ball on the green; On always draws; Off never does.
            return mode == GreenGridMode.On || (mode == GreenGridMode.Auto && ballOnGreen);
        }

        /// <summary>
        /// What Tab does to it: Off when the grid is shown, On when it is not.
        /// It sets the mode explicitly rather than going back to Auto, which
        /// could leave the screen exactly as it was.
        /// </summary>
        public static GreenGridMode Toggled(bool shown)
        {
            // Pass whether the grid is currently drawn, i.e. the result of Shows, not the mode
            // itself.
            return shown ? GreenGridMode.Off : GreenGridMode.On;
        }
    }
}
