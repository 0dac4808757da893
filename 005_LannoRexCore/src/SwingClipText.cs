using System;
using System.Globalization;

namespace LannoRex.Core
{
    // All the words and numbers the swing-clip view prints. Kept out of the form so
    // they are one place to change and easy to test - the form only draws them.
    //
    // A number is only printed from tracking's measurement of it; there is no
    // fallback.
    public static class SwingClipText
    {
        public const string Title = "YOUR SWING";
        public const string Tracking = "Finding your body in the clip…";
        public const string NotTracked = "Body tracking found nobody in this clip, so it plays without the overlay.";
        public const string NoModel = "Body tracking is not installed, so the clip plays without the overlay.";

        // Three numbers, the spine tilt signed so a change one way and the other do
        // not look the same. Returns an empty string until tracking has measured something.
        public static string Numbers(SwingBodyNumbers numbers, DistanceUnit units)
        {
            // A null means nothing has been measured, and empty text is shown instead of zeros.
            if (numbers == null) return string.Empty;
            return "HEAD " + Length(numbers.HeadMoveMeters, units)
                 + "   ·   SPINE TILT " + SignedDegrees(numbers.SpineTiltChangeDegrees)
                 + "   ·   HIP SLIDE " + Length(Math.Abs(numbers.HipSlideMeters), units);
        }

        /// <summary>
        /// Centimetres are whole numbers and inches have one decimal, e.g. 0.05 m gives "5 CM" or
        /// "2.0 IN".
        /// </summary>
        public static string Length(double meters, DistanceUnit units) =>
            units == DistanceUnit.Meters
                ? Math.Round(meters * 100.0).ToString("0", CultureInfo.InvariantCulture) + " CM"
                : (meters / 0.0254).ToString("0.0", CultureInfo.InvariantCulture) + " IN";

        public static string SignedDegrees(double degrees)
        {
            // Rounded first, so the sign follows the rounded value; -0.4 prints "0°" rather than
            // "-0°".
            var rounded = Math.Round(degrees);
            var magnitude = Math.Abs(rounded).ToString("0", CultureInfo.InvariantCulture) + "°";
            return rounded > 0 ? "+" + magnitude : rounded < 0 ? "-" + magnitude : magnitude;
        }

        // Where the scrubber is, and how fast it plays, so "0.5x" means something.
        public static string Position(int frame, int frames, double speed, bool loop)
        {
            // The frame is shown one-based, so index 0 reads "FRAME 1". A negative frame is shown
            // as 1.
            var text = "FRAME " + (Math.Max(0, frame) + 1).ToString(CultureInfo.InvariantCulture)
                 + " OF " + Math.Max(0, frames).ToString(CultureInfo.InvariantCulture)
                 + "   ·   " + speed.ToString("0.##", CultureInfo.InvariantCulture) + "X";
            return loop ? text + "   ·   LOOP" : text;
        }
    }
}
