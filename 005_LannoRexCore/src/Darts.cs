using System.Globalization;
using System;

namespace LannoRex.Core
{
    // One throw. A miss is zero and its own value, so scoring needs no special case.
    public readonly struct DartHit
    {
        /// <summary>
        /// A 20 in the bull numbering or a multiplier of 0 gives 0 points; only the bulls carry
        /// points of their own.
        /// </summary>
        public DartHit(int number, int multiplier, int bull)
        {
            Number = number; Multiplier = multiplier; Bull = bull;
        }

        public int Number { get; }      // 1–20; 0 for the bulls and for a miss
        public int Multiplier { get; }  // 1, 2 or 3; unused for the bulls
        public int Bull { get; }        // 50, 25, or 0 otherwise

        public bool IsMiss { get { return Number == 0 && Bull == 0; } }
        public int Points { get { return Bull > 0 ? Bull : Number * Multiplier; } }
        public bool IsDouble { get { return Multiplier == 2 || Bull == 50; } }
        public string Label
        {
            get
            {
                if (Bull == 50) return "BULL";
                if (Bull == 25) return "25";
                if (Number == 0) return "MISS";
                string text = Number.ToString(CultureInfo.InvariantCulture);
                return Multiplier == 3 ? "T" + text : Multiplier == 2 ? "D" + text : text;
            }
        }

        public static readonly DartHit Missed = new DartHit(0, 0, 0);
    }

    // A dartboard: twenty wedges, 18 degrees each, laid out so that the 20 is straight
    // up the board and the numbers run round clockwise. Scored from where the dart came
    // to rest; the rules for who throws at what live in DartsRules.
    public static class Dartboard
    {
        public static readonly int[] Numbers =
        { 20, 1, 18, 4, 13, 6, 10, 15, 2, 17, 3, 19, 7, 16, 8, 11, 14, 9, 12, 5 };

        // Fractions of the radius the rings open at.
        public const double BullsEye = 0.06, OuterBull = 0.14;
        public const double TrebleInner = 0.5, TrebleOuter = 0.58, DoubleInner = 0.9;
        public const double WedgeDegrees = 18;

        // The colour a dart is shown in: by player when several play, otherwise by the throw.
        public static int DartColour(int player, int players, int thrown, int colours)
        {
            // The double modulo keeps the colour in 0..colours-1 even for a negative index.
            return colours <= 0 ? 0 : ((players > 1 ? player : thrown) % colours + colours) % colours;
        }

        // Metres from the bull's centre to the long and right of it, and the board's
        // radius. Anything past the wire has missed the board.
        public static DartHit Score(double longMeters, double rightMeters, double radiusMeters)
        {
            if (radiusMeters <= 0 || double.IsNaN(longMeters) || double.IsNaN(rightMeters))
                return DartHit.Missed;
            double reach = Math.Sqrt(longMeters * longMeters + rightMeters * rightMeters) / radiusMeters;
            // The small allowance lets a dart lying exactly on the wire count despite rounding.
            if (reach > 1.000000001) return DartHit.Missed;

            if (reach <= BullsEye) return new DartHit(0, 0, 50);
            if (reach <= OuterBull) return new DartHit(0, 0, 25);

            // The double ring runs from 0.9 out to the wire; the treble runs from 0.5 to 0.58.
            int multiplier = reach >= DoubleInner ? 2 : (reach >= TrebleInner && reach <= TrebleOuter) ? 3 : 1;
            return new DartHit(NumberAt(longMeters, rightMeters), multiplier, 0);
        }

        // 20 is centred on the board's long axis, which is why each wedge is offset by
        // half a wedge. Degrees east of the long line, counted clockwise.
        public static int NumberAt(double longMeters, double rightMeters)
        {
            double degrees = Math.Atan2(rightMeters, longMeters) * 180.0 / Math.PI;
            if (degrees < 0) degrees += 360;
            // Adding half a wedge puts 351°–9° into index 0 (the 20); for example, 10° falls to 1
            // and reads 1.
            int index = ((int)Math.Floor((degrees + WedgeDegrees / 2) / WedgeDegrees)) % Numbers.Length;
            return Numbers[index];
        }

        public static double WedgeMiddleDegrees(int index) { return index * WedgeDegrees; }
    }

    // 301: every dart counts down from the start, and the game ends exactly on zero with a
    // double or the bull. A dart that would leave one, go below zero, or reach zero without
    // a double is a bust and scores nothing.
    public sealed class DartsRules : ISkillsRules
    {
        public const int Start = 301;
        public const string Bull = "bull", Game = "game", Bust = "bust", Miss = "miss";

        private readonly double _radius;
        private readonly int[] _left, _balls, _bulls;
        private readonly DartHit[] _last;

        public DartsRules(int players, double boardRadiusMeters)
        {
            _radius = boardRadiusMeters;
            int count = Math.Max(1, players);
            _left = new int[count];
            for (int i = 0; i < count; i++) _left[i] = Start;
            _balls = new int[count];
            _bulls = new int[count];
            _last = new DartHit[count];
        }

        public int Left(int player) { return _left[player]; }
        public bool HasWon(int player) { return _left[player] == 0; }
        public int Balls(int player) { return _balls[player]; }
        public int Bulls(int player) { return _bulls[player]; }
        public DartHit Last(int player) { return _last[player]; }

        public int BullPoints { get { return 50; } }

        public static bool Takes(int left, DartHit hit)
        {
            int remains = left - hit.Points;
            // A remainder of 1 can never be finished on a double, so it is a bust like going below
            // zero.
            return remains > 1 || (remains == 0 && hit.IsDouble);
        }

        void ISkillsRules.Apply(SkillsAttempt attempt)
        {
            int player = attempt.Player;
            _balls[player]++;
            var thrown = Dartboard.Score(attempt.LongErrorMeters ?? 0, attempt.RightErrorMeters ?? 0, _radius);
            // A throw without both errors is a miss even though Score received zeros, which would
            // have been the bullseye.
            if (attempt.LongErrorMeters == null || attempt.RightErrorMeters == null) thrown = DartHit.Missed;
            _last[player] = thrown;
            if (thrown.Bull == 50) _bulls[player]++;

            bool takes = !thrown.IsMiss && Takes(_left[player], thrown);
            attempt.Points = takes ? thrown.Points : 0;
            _left[player] -= attempt.Points;
            attempt.Outcome = thrown.IsMiss ? Miss : !takes ? Bust
                : HasWon(player) ? Game : thrown.Bull == 50 ? Bull : thrown.Label;
            attempt.Progress = _left[player];
        }

        bool ISkillsRules.HasFinished(int player) { return HasWon(player); }
        bool ISkillsRules.IsDecided
        {
            get { for (int i = 0; i < _left.Length; i++) if (HasWon(i)) return true; return false; }
        }
        int ISkillsRules.TargetOf(int player) { return -1; }  // the board, always

        // The player with fewer left; on the same, the one who got there in fewer throws.
        int ISkillsRules.Compare(int a, int b)
        {
            int left = _left[a].CompareTo(_left[b]);
            return left != 0 ? left : _balls[a].CompareTo(_balls[b]);
        }

        string ISkillsRules.Feedback(int player, DistanceUnit unit)
        {
            string balls = _balls[player] + (_balls[player] == 1 ? " ball" : " balls");
            string score = HasWon(player) ? "Game in " + balls
                : _left[player] + " left of " + Start + "   ·   " + balls;
            return score + "   ·   " + _bulls[player] + (_bulls[player] == 1 ? " bull" : " bulls");
        }

        // The double at which a score can be finished in one dart.
        public static string Checkout(int left)
        {
            if (left == 50) return "BULL";
            // Only 2–40 even can be checked out on a single double ring, and 50 on the bull.
            if (left >= 2 && left <= 40 && left % 2 == 0) return "D" + (left / 2);
            return null;
        }
    }
}
