/*
 * Works out a skins game: each hole goes to the single lowest net score, a tie carries that hole's
 * skin forward, and the next outright winner collects every carried skin. Calculate walks the
 * holes in order from firstHole, reading gross strokes and optional strokes received through the
 * two delegates, and stops at the first hole with a missing score, returning what was settled up
 * to that point.
 */
using System;

namespace LannoRex.Core
{
    public sealed class SkinsResult
    {
        public int[] Won { get; internal set; }
        public int[] HoleWinner { get; internal set; }
        public int[] HoleValue { get; internal set; }
        public int CompletedHoles { get; internal set; }
        public int Carryover { get; internal set; }
    }

    public static class SkinsScoring
    {
        public static SkinsResult Calculate(int players, int holes, Func<int, int, int> strokes)
        {
            return Calculate(players, 0, holes, strokes);
        }

        public static SkinsResult Calculate(int players, int firstHole,
            int holes, Func<int, int, int> strokes)
        {
            return Calculate(players, firstHole, holes, strokes, null);
        }

        /// <summary>Skins with optional per-hole strokes-received. A hole with an
        /// incomplete score stops the result; the carry-over already awarded stays.</summary>
        public static SkinsResult Calculate(int players, int firstHole, int holes,
            Func<int, int, int> strokes, Func<int, int, int> received)
        {
            // Two to four players, a hole range that stays inside 0 to 35, and a strokes delegate
            // are required; received may be null.
            if (players < 2 || players > 4 || firstHole < 0 || holes < 1
                || firstHole + holes > 36 || strokes == null)
                throw new ArgumentException("Skins needs 2–4 players and 1–36 holes.");

            var result = new SkinsResult
            {
                Won = new int[players],
                HoleWinner = new int[firstHole + holes],
                HoleValue = new int[firstHole + holes]
            };
            // Winners start at -1, so holes before firstHole, tied holes and unplayed holes read
            // as having no winner.
            for (var index = 0; index < result.HoleWinner.Length; index++)
                result.HoleWinner[index] = -1;

            for (var hole = firstHole; hole < firstHole + holes; hole++)
            {
                var best = int.MaxValue;
                var winner = -1;
                var tied = false;
                for (var player = 0; player < players; player++)
                {
                    var score = strokes(player, hole);
                    // A zero or negative gross score marks an unfinished hole: the result returns
                    // at once, with CompletedHoles counting only earlier holes and any carryover
                    // left standing.
                    if (score <= 0) return result;
                    if (received != null) score -= received(player, hole);
                    // A lower score clears an earlier tie. Example: nets 4, 4, 3 leave player 2 as
                    // the untied winner.
                    if (score < best) { best = score; winner = player; tied = false; }
                    else if (score == best) tied = true;
                }

                result.CompletedHoles++;
                // Each completed hole adds one skin to the pot before it is settled. Example: a
                // tied hole 1 leaves Carryover 1; player 0 then winning hole 2 sets HoleValue to
                // 2, adds 2 to Won[0] and resets Carryover to 0.
                result.Carryover++;
                if (!tied)
                {
                    result.HoleWinner[hole] = winner;
                    result.HoleValue[hole] = result.Carryover;
                    result.Won[winner] += result.Carryover;
                    result.Carryover = 0;
                }
            }
            return result;
        }
    }
}
