using System;

namespace LannoRex.Core
{
    // The house's own rules of a live round, each a choice the group adapts the game with: how far
    // a hole is let run before it is picked up, what a mulligan costs, and how a ball out of bounds
    // is played.

    /// <summary>
    /// The house rules a live round is played with, and the arithmetic of them: the cap a hole is
    /// never entered past, the nine a mulligan ticket is struck on, and the score a hole is likely
    /// to end on.
    /// </summary>
    public static class HouseRules
    {
        /// <summary>Holes in the nine a mulligan ticket is struck on.</summary>
        public const int HolesInANine = 9;

        /// <summary>
        /// The most a hole is ever scored: twenty strokes.
        /// </summary>
        public const int MostStrokes = 20;

        /// <summary>
        /// The most one hole is scored under the rule, so a ball that finds the water or the
        /// woods cannot spend the whole round on it. Never more than
        /// <see cref="MostStrokes"/> and never less than one stroke past its par; 0 when no cap
        /// is set.
        /// </summary>
        /// <param name="rule">The group's rule.</param>
        /// <param name="par">The hole's par.</param>
        /// <param name="net">Whether the round is scored net.</param>
        /// <param name="received">The handicap strokes received on the hole.</param>
        public static int MaxScore(MaxScoreRule rule, int par, bool net, int received)
        {
            // A hole with no par has no cap.
            if (par < 1) return 0;
            int reach;
            switch (rule)
            {
                case MaxScoreRule.DoublePar:
                    reach = 2 * par;
                    break;
                case MaxScoreRule.TripleBogey:
                    // Net triple bogey is par plus two plus the strokes received: par 4 with one
                    // received caps at 7, the same as gross par plus three when one stroke is
                    // received.
                    reach = net ? par + 2 + received : par + 3;
                    break;
                default:
                    // No rule, or an unknown one, means no cap.
                    return 0;
            }
            // A cap is between one past par and twenty: double par on a par 12 would be 24 and is
            // held at 20.
            return Math.Max(par + 1, Math.Min(MostStrokes, reach));
        }

        /// <summary>
        /// Whether a ball is picked up where it lies, and so whether the card pays for it.
        /// </summary>
        public static bool PicksUp(int strokes, int maxScore)
        {
            // The ball is picked up one stroke before the cap, so the cap itself is the score
            // entered; a cap of 0 never picks up.
            return maxScore > 0 && strokes >= maxScore - 1;
        }

        /// <summary>The nine a hole falls in, from its place in the round; anything unknown is the first.</summary>
        public static int NineOf(int hole)
        {
            // A zero-based hole index: holes 0 to 8 are nine 0, and 9 to 17 are nine 1.
            return hole >= 0 ? hole / HolesInANine : 0;
        }

        /// <summary>
        /// Whether a mulligan is allowed, given how many the player has already taken this nine.
        /// </summary>
        public static bool AllowsMulligan(MulliganRule rule, int takenThisNine)
        {
            switch (rule)
            {
                case MulliganRule.OnePerNine: return takenThisNine < 1;
                case MulliganRule.Off: return false;
                // Free and any unknown rule allow every mulligan.
                default: return true;
            }
        }

        /// <summary>
        /// Whether the round can be started again: always before it has begun, and afterwards
        /// only under the free mulligan rule.
        /// </summary>
        public static bool RestartAllowed(MulliganRule rule, bool started)
        {
            // An undefined rule is treated like Free here, as it is in AllowsMulligan.
            return !started || rule == MulliganRule.On || !Enum.IsDefined(typeof(MulliganRule), rule);
        }

        /// <summary>
        /// What a hole is likely to cost: the strokes already spent plus the strokes still
        /// expected to hole out (at least one), capped at the hole's cap or at
        /// <see cref="MostStrokes"/>, but never below one more than already spent.
        /// </summary>
        public static int LikelyScore(int strokes, double expectedToHoleOut, int maxScore)
        {
            int have = Math.Max(0, strokes);
            // A non-finite expectation counts as one more stroke; a finite one is rounded half
            // away from zero, held to at most twenty and at least one.
            int owed = double.IsNaN(expectedToHoleOut) || double.IsInfinity(expectedToHoleOut)
                ? 1
                : Math.Max(1, (int)Math.Min(MostStrokes, Math.Round(expectedToHoleOut, MidpointRounding.AwayFromZero)));
            int counted = have + owed;
            int cap = maxScore > 0 ? Math.Min(maxScore, MostStrokes) : MostStrokes;
            // The result is never above the cap unless the strokes already spent reach it: 5 spent
            // with 2.4 expected and a cap of 6 gives 6, while 7 spent with the same cap gives 8.
            return Math.Min(counted, Math.Max(cap, have + 1));
        }

        /// <summary>The rule's name as the setup screen says it.</summary>
        public static string Name(MulliganRule rule)
        {
            switch (rule)
            {
                case MulliganRule.OnePerNine: return "ONE PER NINE";
                case MulliganRule.Off: return "OFF";
                default: return "ON";
            }
        }

        /// <summary>The rule's name, given whether the round is scored net.</summary>
        public static string Name(MaxScoreRule rule, bool net)
        {
            switch (rule)
            {
                case MaxScoreRule.DoublePar: return "DOUBLE PAR";
                case MaxScoreRule.TripleBogey: return net ? "NET DOUBLE BOGEY" : "TRIPLE BOGEY";
                default: return "OFF";
            }
        }

        /// <summary>The rule's name as the setup screen says it.</summary>
        public static string Name(OutOfBoundsRule rule)
        {
            switch (rule)
            {
                case OutOfBoundsRule.FairwayDrop: return "DROP (E-5)";
                default: return "STROKE AND DISTANCE";
            }
        }

        /// <summary>The next rule along from <paramref name="rule"/>, wrapping at its ends.</summary>
        public static OutOfBoundsRule Step(OutOfBoundsRule rule, int by)
        {
            int count = Enum.IsDefined(typeof(OutOfBoundsRule), rule) ? (int)rule : 0;
            // The double modulo keeps a negative step in range: from index 0 stepping -1 gives 1.
            return (OutOfBoundsRule)(((count + by) % 2 + 2) % 2);
        }

        /// <summary>The next rule along from <paramref name="rule"/>, wrapping at its ends.</summary>
        public static MulliganRule Step(MulliganRule rule, int by)
        {
            int count = Enum.IsDefined(typeof(MulliganRule), rule) ? (int)rule : 0;
            // Three rules, so stepping wraps through all three in either direction.
            return (MulliganRule)(((count + by) % 3 + 3) % 3);
        }

        /// <summary>The next rule along from <paramref name="rule"/>, wrapping at its ends.</summary>
        public static MaxScoreRule Step(MaxScoreRule rule, int by)
        {
            int count = Enum.IsDefined(typeof(MaxScoreRule), rule) ? (int)rule : 0;
            return (MaxScoreRule)(((count + by) % 3 + 3) % 3);
        }
    }
}
