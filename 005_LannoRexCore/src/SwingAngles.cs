using System.Collections.Generic;

namespace LannoRex.Core
{
    // The camera angles a swing is filmed from, in the order they are tried and
    // shown, with the name a person reads and the tag a clip's file carries.
    public static class SwingAngles
    {
        public static readonly IReadOnlyList<SwingAngle> All = new[] { SwingAngle.FaceOn, SwingAngle.DownTheLine };

        public static string Title(SwingAngle angle) => angle == SwingAngle.FaceOn ? "Face On" : "Down the Line";

        // "<clip>-faceon.avi", "<clip>-downtheline.avi".
        public static string FileTag(SwingAngle angle) => angle == SwingAngle.FaceOn ? "faceon" : "downtheline";
    }
}
