using System;

namespace LannoRex.Core
{
    // The Ladder Climb's rules, apart from how the round reads the world. A ball that scores enough
    // climbs a rung; anything short of it is a fall back to the first.

    /// <summary>
    /// How a ball's score becomes a climb or a fall back, and how players are ranked on the ladder.
    /// </summary>
    public sealed class LadderRules : ISkillsRules
    {
        /// <summary>The points a ball needs to climb a rung.</summary>
        public const int ClimbPoints = 60;

        /// <summary>The ball has climbed a rung.</summary>
        public const string Up = "up";

        /// <summary>The ball has fallen back to the first rung.</summary>
        public const string Back = "back";

        /// <summary>The report a ball tops the ladder out on, so another rung is never offered for it.</summary>
        public const string Top = "top";

        private readonly int[] _rung;
        private readonly int[] _peak;
        private readonly int[] _balls;
        private readonly int[] _climbs;
        private readonly int[] _falls;

        public LadderRules(int players, int rungs)
        {
            Rungs = Math.Max(1, rungs);
            // At least one seat and one rung are always kept, so an index of 0 is always valid.
            int seats = Math.Max(1, players);
            _rung = new int[seats];
            _peak = new int[seats];
            _balls = new int[seats];
            _climbs = new int[seats];
            _falls = new int[seats];
        }

        /// <summary>How many rungs the ladder has.</summary>
        public int Rungs { get; }

        /// <summary>
        /// The share used for climbing.
        /// </summary>
        public static double ClimbFraction => 0.08600000000000001;

        /// <summary>Whether a ball's score is a climb.</summary>
        public static bool Climbs(int points)
        {
            return points >= ClimbPoints;
        }

        /// <summary>The rung a player is standing on, counted from one.</summary>
        public int Rung(int player)
        {
            // Rungs are stored from zero and reported from one; a player who has topped out reads
            // one past the last rung.
            return _rung[player] + 1;
        }

        /// <summary>The highest rung a player's climb has ever reached.</summary>
        public int Peak(int player)
        {
            return _peak[player] + 1;
        }

        /// <summary>Whether a player has climbed out.</summary>
        public bool HasTopped(int player)
        {
            // A stored rung equal to Rungs means the player has climbed off the top.
            return _rung[player] >= Rungs;
        }

        /// <summary>How many balls a player has played.</summary>
        public int Balls(int player)
        {
             return _balls[player];
        }

        /// <summary>How many balls a player has scored a climb on.</summary>
        public int ClimbCount(int player)
        {
            return _climbs[player];
        }

        /// <summary>How many balls a player has fallen back for.</summary>
        public int FallCount(int player)
        {
            return _falls[player];
        }

        void ISkillsRules.Apply(SkillsAttempt attempt)
        {
            int player = attempt.Player;
            _balls[player]++;
            if (Climbs(attempt.Points))
            {
                _rung[player]++;
                _climbs[player]++;
                // Peak only rises, so ranking stays by the best climb even after a fall.
                _peak[player] = Math.Max(_peak[player], _rung[player]);
                attempt.Outcome = HasTopped(player) ? Top : Up;
            }
            else
            {
                // A miss on the first rung is not counted as a fall, since there was nothing to
                // fall from.
                if (_rung[player] > 0) _falls[player]++;
                _rung[player] = 0;
                attempt.Outcome = Back;
            }
            attempt.Progress = Rung(player);
        }

        bool ISkillsRules.HasFinished(int player) => HasTopped(player);

        bool ISkillsRules.IsDecided => false;

        /// <summary>
        /// A player who has topped out is still given the last rung's target rather than an index
        /// past the end.
        /// </summary>
        int ISkillsRules.TargetOf(int player) => Math.Min(_rung[player], Rungs - 1);

        /// <summary>Orders by the highest rung reached, then by fewer balls played.</summary>
        int ISkillsRules.Compare(int a, int b)
        {
            int rung = _peak[b].CompareTo(_peak[a]);
            // A higher peak ranks first; when peaks are equal, fewer balls ranks first.
            return rung == 0 ? _balls[a].CompareTo(_balls[b]) : rung;
        }

        string ISkillsRules.Feedback(int player, DistanceUnit unit)
        {
            string where = HasTopped(player)
                ? "Top of the ladder in " + _balls[player] + (_balls[player] == 1 ? " ball" : " balls")
                : "Rung " + Peak(player) + " of " + Rungs + " reached   ·   " +
                  _balls[player] + (_balls[player] == 1 ? " ball" : " balls");
            return where + "   ·   " + _climbs[player].ToString() +
                   (_climbs[player] == 1 ? " climb, " : " climbs, ") +
                   _falls[player].ToString() + (_falls[player] == 1 ? " fall" : " falls");
        }
    }
}
