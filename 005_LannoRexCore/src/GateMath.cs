using System;

namespace LannoRex.Core
{
    // The geometry and the score of the Gates. Positions across are flag-relative: positive is to
    // the right of the cup, in meters.

    /// <summary>One gate as it matters to the score: how wide it is and where it sits across.</summary>
    public readonly struct Gate
    {
        /// <summary>
        /// Widths and offsets are in meters, across the line, flag-relative.
        /// </summary>
        public Gate(double gapMeters, double offsetMeters)
        {
            GapMeters = gapMeters;
            OffsetMeters = offsetMeters;
        }

        public double GapMeters { get; }

        /// <summary>Flag-relative: negative is left of the cup, positive is right of it.</summary>
        public double OffsetMeters { get; }

        /// <summary>The left post's outer edge.</summary>
        public double LeftPostMeters => OffsetMeters - GapMeters / 2 - GatesPlan.PostRadius;

        /// <summary>The right post's outer edge.</summary>
        public double RightPostMeters => OffsetMeters + GapMeters / 2 + GatesPlan.PostRadius;
    }

    /// <summary>
    /// What the nine rounds are, and how a ball is judged against one.
    /// </summary>
    public static class GatesPlan
    {
        public static readonly Gate[] Rounds =
        {
            // Wide, narrow and tight, each once dead on the cup and twice off it, so the
            // rounds do not all ask the same shot.
            new Gate(4.0, 0),
            new Gate(4.0, -1.8),
            new Gate(4.0, 1.8),
            new Gate(2.6, 0),
            new Gate(2.6, -1.2),
            new Gate(2.6, 1.2),
            new Gate(1.6, 0),
            new Gate(1.6, -0.8),
            new Gate(1.6, 0.8),
        };

        /// <summary>Where the gate stands, down the fairway, in meters.</summary>
        public const double DistanceMeters = 13.7;

        public const double PostHeight = 6.0;
        public const double PostRadius = 0.06;

        /// <summary>One round as the screen reads out, and labels: "NARROW   ·   LEFT".</summary>
        public static string Describe(int round)
        {
            // A round outside 0 to 8 is clamped to the first or last gate rather than throwing.
            Gate gate = Rounds[Math.Max(0, Math.Min(Rounds.Length - 1, round))];
            // The width bands match the plan's three sizes: 4.0 is WIDE, 2.6 NARROW, 1.6 TIGHT.
            string width = gate.GapMeters >= 3 ? "WIDE" : gate.GapMeters >= 2 ? "NARROW" : "TIGHT";
            // Offsets within a billionth of zero count as CENTER, so a tiny floating-point offset
            // does not read as a side.
            string direction = gate.OffsetMeters < -1e-9 ? "LEFT" : gate.OffsetMeters > 1e-9 ? "RIGHT" : "CENTER";
            return width + "   ·   " + direction;
        }

        /// <summary>
        /// Where a ball's track put it at the gate.
        /// </summary>
        /// <param name="touchedPost">The track hit a post: the gate is then a post, whatever else is true.</param>
        /// <param name="crossed">The ball reached the gate without hitting a post.</param>
        /// <param name="acrossMeters">Flag-relative, positive right of the cup.</param>
        public static GateOutcome Judge(
            Gate gate, bool touchedPost, bool crossed,
            double acrossMeters, double upMeters, double ballRadiusMeters)
        {
            // A post is judged first, so a ball that touches a post and still passes is scored as
            // a post.
            if (touchedPost) return GateOutcome.Post;
            if (!crossed) return GateOutcome.Short;
            // The ball must clear by its own radius: on the 1.6 m gate with a 0.0214 m ball, the
            // center may be at most 0.7786 m from the gate's middle. A negative radius counts as
            // zero.
            double clear = gate.GapMeters / 2 - Math.Max(0, ballRadiusMeters);
            double lateral = acrossMeters - gate.OffsetMeters;
            if (lateral < -clear) return GateOutcome.WideLeft;
            if (lateral > clear) return GateOutcome.WideRight;
            return GateOutcome.Through;
        }

        /// <summary>
        /// One ball, in points. Through is worth what the flag is worth at that distance,
        /// less what the miss cost; every other way of finishing is zero.
        /// </summary>
        public static int Points(GateOutcome outcome, double flagDistanceMeters, double missMeters)
        {
            // Only a ball through the gate scores; the flag distance and the miss matter only
            // then.
            return outcome != GateOutcome.Through
                ? 0
                : SkillsScoring.Points(flagDistanceMeters, missMeters);
        }

        /// <summary>What the finish is called.</summary>
        public static string Call(GateOutcome outcome)
        {
            switch (outcome)
            {
                case GateOutcome.Through: return "THROUGH THE GATE";
                case GateOutcome.Post: return "POST!";
                case GateOutcome.WideLeft: return "WIDE LEFT";
                case GateOutcome.WideRight: return "WIDE RIGHT";
                // Short, and any outcome not named here, is called short of the gate.
                default: return "SHORT OF THE GATE";
            }
        }
    }
}
