using System;

namespace LannoRex.Core
{
    /// <summary>The Stinger's scoring as pure arithmetic: a shot has to stay
    /// under a ceiling and carry past a line.</summary>
    public static class StingerRules
    {
        /// <summary>The ceiling's share of the flag's distance.</summary>
        public const double CeilingShare = 0.10;

        /// <summary>The least a ceiling may ever be, in metres.</summary>
        public const double FloorMeters = 6.0;

        /// <summary>The most a ceiling may ever be, in metres.</summary>
        public const double CapMeters = 14.0;

        /// <summary>The line, as a fraction of the flag's distance.</summary>
        public const double LineFraction = 0.9;

        /// <summary>The ceiling for a flag this far, held between the floor and
        /// the cap.</summary>
        public static double CeilingMeters(double flagDistanceMeters)
        {
            // NaN and negative distances count as zero, so the ceiling drops to the floor.
            var distance = double.IsNaN(flagDistanceMeters)
                ? 0.0
                : Math.Max(0.0, flagDistanceMeters);
            var ceiling = distance * CeilingShare;
            // For example, a 100 m flag gives 10 m; 40 m rises to the 6 m floor; 200 m is held at
            // the 14 m cap.
            return Math.Max(FloorMeters, Math.Min(CapMeters, ceiling));
        }

        /// <summary>The distance a shot has to carry to reach the line.</summary>
        public static double LineMeters(double flagDistanceMeters)
        {
            // A negative distance counts as zero. A NaN distance is not cleaned up here.
            var carry = Math.Max(0.0, flagDistanceMeters) * LineFraction;
            // With a fraction of 0.9 the carry never exceeds the distance. For example, a 100 m
            // flag puts the line at 90 m.
            return Math.Max(0.0, Math.Min(
                Math.Max(0.0, flagDistanceMeters), carry));
        }

        /// <summary>The judge's verdict: the ceiling first, because nothing that
        /// tops it can be a Stinger however far it flies.</summary>
        public static StingerOutcome Judge(
            double apexMeters,
            double carryMeters,
            double flagDistanceMeters)
        {
            if (apexMeters > CeilingMeters(flagDistanceMeters))
                return StingerOutcome.OverTheCeiling;
            // The negated form lets a NaN carry fail the check and be called short, rather than
            // pass.
            if (!(carryMeters >= LineMeters(flagDistanceMeters)))
                return StingerOutcome.ShortOfTheLine;
            return StingerOutcome.Stinger;
        }

        /// <summary>The points a verdict is worth: full points for a Stinger,
        /// half (rounded up) short of the line, none over the ceiling.</summary>
        public static int Points(
            StingerOutcome outcome,
            double flagDistanceMeters,
            double missMeters)
        {
            switch (outcome)
            {
                case StingerOutcome.Stinger:
                    return SkillsScoring.Points(flagDistanceMeters, missMeters);
                case StingerOutcome.ShortOfTheLine:
                    // Rounds half up. For example, 7 points gives 4 and 1 point gives 1.
                    return (SkillsScoring.Points(flagDistanceMeters, missMeters) + 1) / 2;
                default:
                    return 0;
            }
        }

        /// <summary>The word the judge calls it.</summary>
        public static string Call(StingerOutcome outcome)
        {
            switch (outcome)
            {
                case StingerOutcome.Stinger:
                    return "STINGER";
                case StingerOutcome.ShortOfTheLine:
                    return "SHORT OF THE LINE";
                default:
                    return "OVER THE CEILING";
            }
        }
    }
}
