/*
 * Judges a ball against a raised circular window. Judge classifies where it passed relative to the
 * window's centre, Points scores only a ball through it, and Call turns the outcome into the
 * booth's shout.
 */
using System;

namespace LannoRex.Core
{
    public readonly struct Window
    {
        public Window(string name, double heightMeters)
        {
            Name = name;
            HeightMeters = heightMeters;
        }

        public string Name { get; }

        public double HeightMeters { get; }
    }

    public static class WindowsPlan
    {
        public const double DistanceMeters = 27.0;

        public const double InnerRadius = 1.6;

        public const double Tube = 0.12;

        public static WindowOutcome Judge(Window window, bool touchedRim, bool crossed, double acrossMeters, double upMeters, double ballRadiusMeters)
        {
            // A rim touch outranks everything, and failing to reach the window's plane comes next.
            if (touchedRim) return WindowOutcome.Rim;
            if (!crossed) return WindowOutcome.Short;
            double vertical = upMeters - window.HeightMeters;
            // The ball's centre must pass within the inner radius less the ball's own radius, and
            // a negative radius counts as zero.
            double clear = InnerRadius - Math.Max(0.0, ballRadiusMeters);
            if (Math.Sqrt(acrossMeters * acrossMeters + vertical * vertical) < clear) return WindowOutcome.Through;
            // A miss is named by its larger offset, with ties going to under or over: 1.2 m across
            // and 1.5 m high reads OVER.
            if (Math.Abs(vertical) >= Math.Abs(acrossMeters))
            {
                return vertical < 0 ? WindowOutcome.Under : WindowOutcome.Over;
            }
            return WindowOutcome.Wide;
        }

        public static int Points(WindowOutcome outcome, double flagDistanceMeters, double missMeters)
        {
            return outcome == WindowOutcome.Through ? SkillsScoring.Points(flagDistanceMeters, missMeters) : 0;
        }

        public static string Call(WindowOutcome outcome)
        {
            switch (outcome)
            {
                case WindowOutcome.Through: return "THROUGH THE WINDOW";
                case WindowOutcome.Rim: return "RIM!";
                case WindowOutcome.Under: return "UNDER";
                case WindowOutcome.Over: return "OVER";
                case WindowOutcome.Wide: return "WIDE";
                default: return "SHORT OF THE HOOP";
            }
        }

        /// <summary>
        /// Three windows at 3.5, 7.0 and 11.0 m, and Judge compares upMeters with the chosen
        /// window's height.
        /// </summary>
        public static readonly Window[] Rounds =
        {
            new Window("LOW", 3.5), new Window("MIDDLE", 7.0), new Window("HIGH", 11.0)
        };
    }
}
