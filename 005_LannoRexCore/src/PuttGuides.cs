namespace LannoRex.Core
{
    /// <summary>Which putting guides are drawn: the line with the pole, the
    /// pole alone, or nothing.</summary>
    public static class PuttGuides
    {
        /// <summary>The modes in the order they are listed.</summary>
        public static readonly PuttGuide[] Shown =
        {
            PuttGuide.Line, PuttGuide.AimPole, PuttGuide.Off
        };

        /// <summary>True for the green's own aiming line.</summary>
        public static bool DrawsLine(PuttGuide guide)
        {
            // Only Line draws the line; AimPole does not.
            return guide == PuttGuide.Line;
        }

        /// <summary>True for the pole at the hole, which both modes draw: the line
        /// is in addition to it rather than instead of it.</summary>
        public static bool DrawsPole(PuttGuide guide)
        {
            return guide == PuttGuide.Line || guide == PuttGuide.AimPole;
        }

        /// <summary>True for any guide at all.</summary>
        public static bool Draws(PuttGuide guide)
        {
            // Only Off draws nothing.
            return DrawsLine(guide) || DrawsPole(guide);
        }
    }
}
