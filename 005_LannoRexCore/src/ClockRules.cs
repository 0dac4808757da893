/*
 * Tracks, for each player, the next flag to make and the balls used, against one green radius per
 * flag. Apply counts every ball but advances the flag only while the round is unfinished and the
 * miss lies within the radius of the flag the attempt names, which TargetOf supplies. The game is
 * decided as soon as any player has made every flag.
 */
using System;

namespace LannoRex.Core
{
    // Round the Clock. Each flag is played in turn; a ball that misses its flag stays
    // on it until the flag is made.
    public sealed class ClockRules : ISkillsRules
    {
        public const string On = "on", Off = "off", Done = "done";

        private readonly double[] _radii;
        private readonly int[] _flag;
        private readonly int[] _balls;

        /// <summary>
        /// Throws on a missing or empty radius list; the radii are copied, and a player count below
        /// one still gets one slot.
        /// </summary>
        public ClockRules(int players, double[] greenRadiiMeters)
        {
            if (greenRadiiMeters == null || greenRadiiMeters.Length == 0)
                throw new ArgumentException("The clock needs a flag.", "greenRadiiMeters");
            _radii = (double[])greenRadiiMeters.Clone();
            int count = Math.Max(1, players);
            _flag = new int[count];
            _balls = new int[count];
        }

        public int Flags { get { return _radii.Length; } }
        public int FlagsDone(int player) { return _flag[player]; }
        public bool IsRound(int player) { return _flag[player] >= Flags; }
        public int Balls(int player) { return _balls[player]; }

        // Whether a miss of this size counts as making the given flag.
        public bool OnTheGreen(int target, double missMeters)
        {
            // Out-of-range targets clamp to the first or last flag, and the 1e-9 lets a miss
            // exactly on the edge count.
            int flag = Math.Max(0, Math.Min(_radii.Length - 1, target));
            return missMeters <= _radii[flag] + 1e-9;
        }

        void ISkillsRules.Apply(SkillsAttempt attempt)
        {
            int player = attempt.Player;
            _balls[player]++;
            if (!IsRound(player) && OnTheGreen(attempt.TargetIndex, attempt.MissMeters))
            {
                _flag[player]++;
                // Done marks the ball that makes the last flag, and every ball after it reports
                // Off.
                attempt.Outcome = IsRound(player) ? Done : On;
            }
            else
            {
                attempt.Outcome = Off;
            }
            attempt.Progress = _flag[player];
        }

        bool ISkillsRules.HasFinished(int player) { return IsRound(player); }
        bool ISkillsRules.IsDecided
        {
            get { for (int i = 0; i < _flag.Length; i++) if (IsRound(i)) return true; return false; }
        }
        /// <summary>
        /// Once the round is finished, this keeps pointing at the last flag.
        /// </summary>
        int ISkillsRules.TargetOf(int player) { return Math.Min(_flag[player], Flags - 1); }

        // Further round on fewer balls is the better player.
        int ISkillsRules.Compare(int a, int b)
        {
            int flags = _flag[b].CompareTo(_flag[a]);
            return flags != 0 ? flags : _balls[a].CompareTo(_balls[b]);
        }

        string ISkillsRules.Feedback(int player, DistanceUnit unit)
        {
            string balls = _balls[player] + (_balls[player] == 1 ? " ball" : " balls");
            return IsRound(player)
                ? "Round the clock in " + balls
                : _flag[player] + " of " + Flags + " flags in order   ·   " + balls;
        }
    }
}
