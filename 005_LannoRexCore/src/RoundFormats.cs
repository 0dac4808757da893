using System;

namespace LannoRex.Core
{
    /// <summary>What a player plays for — and how it is tallied.</summary>
    public static class RoundFormats
    {
        /// <summary>The form's name, as the players speak it.</summary>
        public static string Name(RoundFormat format)
        {
            switch (format)
            {
                case RoundFormat.Skins: return "SKINS";
                case RoundFormat.Stableford: return "STABLEFORD";
                case RoundFormat.MatchPlay: return "MATCH PLAY";
                case RoundFormat.Scramble: return "SCRAMBLE";
                case RoundFormat.BestBall: return "BEST BALL";
                case RoundFormat.AlternateShot: return "ALTERNATE SHOT";
                case RoundFormat.Shamble: return "SHAMBLE";
                default: return "STROKE PLAY";
            }
        }

        public static bool Allows(RoundFormat format, int players)
        {
            switch (format)
            {
                // These need at least two players; no format takes more than four.
                case RoundFormat.Skins:
                case RoundFormat.Scramble:
                case RoundFormat.BestBall:
                case RoundFormat.AlternateShot:
                // Match play is the only format needing exactly two players.
                case RoundFormat.Shamble: return players >= 2 && players <= 4;
                case RoundFormat.MatchPlay: return players == 2;
            }
            // Stroke play, Stableford and any unlisted format take one to four players.
            return players >= 1 && players <= 4;
        }

        /// <summary>True when every player keeps a ball of their own through the round.</summary>
        public static bool OwnBall(RoundFormat format)
        {
            switch (format)
            {
                case RoundFormat.Scramble:
                case RoundFormat.AlternateShot: return false;
            }
            // Shamble players share a drive, so no one keeps their own ball from the tee; they
            // still play out alone, which is why OwnScore counts it.
            return format != RoundFormat.Shamble;
        }

        /// <summary>True when a stroke is the player's own — a written score and handicaps.</summary>
        public static bool OwnScore(RoundFormat format)
        {
            return OwnBall(format) || format == RoundFormat.Shamble;
        }

        public static bool IsTeamFormat(RoundFormat format)
        {
            return format == RoundFormat.BestBall || format == RoundFormat.AlternateShot
                || format == RoundFormat.Shamble;
        }

        /// <summary>True when a written handicap has something to decide.</summary>
        public static bool TakesHandicaps(RoundFormat format) { return OwnScore(format); }

        public static string Name(RoundFormat format, RoundScoring scoring)
        {
            // "NET" is added only where handicaps apply, so a net scramble still reads "SCRAMBLE".
            return scoring == RoundScoring.Net && TakesHandicaps(format)
                ? "NET " + Name(format)
                : Name(format);
        }

        /// <summary>
        /// The same name with the team form's own tally beside it. Two sides or more:
        /// best ball, alternate shot and shamble each score their sides by either kind of play,
        /// and the name always states which.
        /// </summary>
        public static string Name(RoundFormat format, RoundScoring scoring, TeamPlay play, int sides)
        {
            var name = Name(format, scoring);
            // With fewer than two sides the team tally is left off, since there is no one to play
            // against.
            if (!IsTeamFormat(format) || sides < 2) return name;
            return name + (play == TeamPlay.Stroke ? " STROKE PLAY" : " MATCH PLAY");
        }
    }

    /// <summary>Stableford, read hole by hole from the tally.</summary>
    public static class StablefordScoring
    {
        public static int Points(int strokes, int par) { return Points(strokes, par, 0); }

        /// <summary>
        /// Two for a par, and a point for each stroke under it. Strokes received on the hole add
        /// to its par.
        /// </summary>
        public static int Points(int strokes, int par, int received)
        {
            // A hole with no strokes scores 0. For example, a 5 on a par 4 with one stroke
            // received gives 2 + 4 + 1 − 5 = 2, and a score can never go below 0.
            return strokes <= 0 ? 0 : Math.Max(0, 2 + par + received - strokes);
        }

        public static int Total(int holes, Func<int, int> strokes, Func<int, int> par)
        {
            return Total(holes, strokes, par, null);
        }

        public static int Total(int holes, Func<int, int> strokes, Func<int, int> par, Func<int, int> received)
        {
            // holes of zero or less gives 0. received may be null, which means no strokes were
            // received.
            if (strokes == null || par == null) throw new ArgumentNullException(strokes == null ? "strokes" : "par");
            var total = 0;
            for (var h = 0; h < holes; h++) total += Points(strokes(h), par(h), received != null ? received(h) : 0);
            return total;
        }
    }
}
