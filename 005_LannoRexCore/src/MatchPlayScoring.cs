using System;

namespace LannoRex.Core
{
    /// <summary>The score in a match: holes up or down, and everything left to play.</summary>
    public sealed class MatchStatus
    {
        /// <summary>Positive when player 0 leads.</summary>
        public int Lead { get; internal set; }
        public int HolesPlayed { get; internal set; }
        public int HolesLeft { get; internal set; }
        /// <summary>The winner of each hole: 0, 1, -1 halved, -2 unplayed.</summary>
        public int[] HoleWinner { get; internal set; }
        public int[] Won { get; internal set; }

        /// <summary>
        /// Decided means the lead is greater than the holes left, e.g. 3 up with 2 to play. A lead
        /// equal to the holes left is dormie, not decided.
        /// </summary>
        public bool Decided { get { return Math.Abs(Lead) > HolesLeft; } }
        public bool Halved { get { return HolesLeft == 0 && Lead == 0; } }
        /// <summary>Up by the holes that remain: the next hole decides the match.</summary>
        public bool Dormie { get { return Lead != 0 && Math.Abs(Lead) == HolesLeft; } }
        /// <summary>0 or 1, or -1 when all square.</summary>
        public int Leader { get { return Lead > 0 ? 0 : Lead < 0 ? 1 : -1; } }
    }

    /// <summary>
    /// Match play: each hole goes to the player with fewer strokes, equal strokes halve it, and
    /// the match is decided once a lead is more than the holes left to play (`2 & 1`).
    /// </summary>
    public static class MatchPlayScoring
    {
        public static MatchStatus Calculate(int holes, Func<int, int, int> strokes)
        {
            return Calculate(0, holes, strokes);
        }

        /// <summary>
        /// The match so far, player 0 playing from <paramref name="firstHole"/> to
        /// <paramref name="firstHole"/> + <paramref name="holes"/>.
        /// </summary>
        public static MatchStatus Calculate(int firstHole, int holes, Func<int, int, int> strokes)
        {
            return Calculate(firstHole, holes, strokes, null);
        }

        /// <summary>
        /// The match with each player's received strokes taken off their strokes on each hole.
        /// </summary>
        public static MatchStatus Calculate(int firstHole, int holes, Func<int, int, int> strokes, Func<int, int, int> received)
        {
            return Calculate(firstHole, holes, strokes, received, null);
        }

        /// <summary>
        /// The match from each player's score on each hole. It stops at the first hole either
        /// player has no score on, or once the match is decided.
        /// </summary>
        /// <param name="score">Player 0's and player 1's strokes on a hole, or no
        /// count where a player did not hole out.</param>
        public static MatchStatus CalculateScores(int firstHole, int holes, Func<int, int, int?> score)
        {
            // Hole numbers past 36 are refused. HoleWinner is sized from hole 0, so holes before
            // firstHole stay unplayed.
            if (firstHole < 0 || holes < 1 || firstHole + holes > 36 || score == null)
                throw new ArgumentException("Match play needs 1–36 holes.");
            var status = new MatchStatus
            {
                HoleWinner = new int[firstHole + holes],
                Won = new int[2],
                HolesLeft = holes,
            };
            for (var h = 0; h < status.HoleWinner.Length; h++) status.HoleWinner[h] = -2;
            // Scoring stops once the match is decided, so HolesLeft keeps the holes not yet
            // played. Describe uses that count for the "& 1" in "2 & 1".
            for (var h = firstHole; h < firstHole + holes && !status.Decided; h++)
            {
                var a = score(0, h);
                var b = score(1, h);
                // The first hole without a score on either side ends the count; later holes are
                // not read.
                if (a == null || b == null) break;
                status.HolesPlayed++;
                status.HolesLeft--;
                var sa = a.Value;
                var sb = b.Value;
                if (sa < sb) { status.HoleWinner[h] = 0; status.Won[0]++; status.Lead++; }
                else if (sb < sa) { status.HoleWinner[h] = 1; status.Won[1]++; status.Lead--; }
                else status.HoleWinner[h] = -1;
            }
            return status;
        }

        public static MatchStatus Calculate(int firstHole, int holes, Func<int, int, int> strokes,
            Func<int, int, int> received, Func<int, int> concededBy)
        {
            if (strokes == null) throw new ArgumentException("Match play needs 1–36 holes.");
            return CalculateScores(firstHole, holes, (p, h) =>
            {
                var s = strokes(p, h);
                // Zero or fewer strokes reads as not played, which stops the match there before
                // any concession is checked.
                if (s <= 0) return null;                        // No stroke played on it.
                var conceder = concededBy != null ? concededBy(h) : -1;
                // A conceded hole goes to the opponent of the player who conceded it.
                if (conceder == 0 || conceder == 1)
                    return p == conceder ? 1 : 0;
                // Net strokes can go to zero or below. Only the difference between the two players
                // matters.
                return received != null ? s - received(p, h) : s;
            });
        }

        /// <summary>The match read out, such as "2 UP THRU 5" or "WIN 2 & 1" after the leader's name.</summary>
        public static string Describe(MatchStatus status, string first, string second)
        {
            return Describe(status, first, second, false, false);
        }

        public static string Describe(MatchStatus status, string first, string second,
            bool firstPlural, bool secondPlural)
        {
            if (status == null || status.HolesPlayed == 0) return "NOT STARTED";
            var name = status.Leader == 0 ? first : second;
            if (name == null) name = string.Empty;
            var who = name.Trim().ToUpperInvariant();
            var plural = status.Leader == 0 ? firstPlural : secondPlural;
            var margin = Math.Abs(status.Lead);
            if (status.Decided)
                return who + (plural ? " WIN " : " WINS ") +
                    (status.HolesLeft > 0 ? margin + " & " + status.HolesLeft : margin + " UP");
            if (status.Halved) return "MATCH HALVED";
            if (status.Lead == 0) return "ALL SQUARE THRU " + status.HolesPlayed;
            if (status.Dormie) return who + " " + margin + " UP · DORMIE";
            return who + " " + margin + " UP THRU " + status.HolesPlayed;
        }
    }
}
