using System;

namespace LannoRex.Core
{
    /// <summary>The names AUTO-PUTT's choices read as, and which of them are offered.</summary>
    public static class AutoPuttChoices
    {
        /// <summary>The choices the options screen offers, in order.</summary>
        public static readonly AutoPutt[] Offered = { AutoPutt.Off, AutoPutt.Gimmes, AutoPutt.BySkill };

        /// <summary>The chooser's label for a choice.</summary>
        public static string Name(AutoPutt choice)
        {
            switch (choice)
            {
                case AutoPutt.Off:
                    return "OFF";
                case AutoPutt.BySkill:
                    return "BY SKILL";
                default:
                    // Gimmes and every other value read as "GIMMES", matching what Known falls
                    // back to.
                    return "GIMMES";
            }
        }

        /// <summary>The choice itself when it is a defined one, otherwise gimmes.</summary>
        public static AutoPutt Known(AutoPutt choice)
        {
            // Undefined values, such as a number read from old settings, fall back to gimmes.
            return Enum.IsDefined(typeof(AutoPutt), choice) ? choice : AutoPutt.Gimmes;
        }
    }
}
