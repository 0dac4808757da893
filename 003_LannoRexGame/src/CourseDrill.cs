using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The place to play from while a player practices rather than plays. A static, so it lasts
    /// until cleared.
    /// </summary>
    public static class CourseDrill
    {
        /// <summary>The chosen spot, or null when none is chosen.</summary>
        public static DrillSetup Selected { get; set; }

        /// <summary>True once a spot has been chosen.</summary>
        public static bool IsSelected => Selected != null;

        public static void Clear()
        {
            // The spot lasts through scene loads until cleared, because it is held in a static.
            Selected = null;
        }
    }
}
