using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Who tees off on the next hole, and in what order the others follow.
    ///
    /// <para>The rule is honours: <b>lowest score on the previous hole tees off first</b>. A player without a
    /// score on it goes last.</para>
    ///
    /// <para>Pure and deterministic over its inputs: every instance computes the same order from the same scores,
    /// so the guests never need to be told it.</para>
    /// </summary>
    public static class TurnOrder
    {
        /// <summary>
        /// The order to tee off in, given every player's finishing score on the previous hole.
        ///
        /// <para><c>lastScores[player]</c> is the total at holing out; zero means the player never finished,
        /// and such a player goes last.</para>
        ///
        /// <para><b>Lowest tees off first.</b> On a tie the player who was ahead in <b>the previous order</b>
        /// still is - honours passes between players who genuinely tied rather than resetting to seating, and
        /// the result is deterministic from inputs every instance already has, so nothing needs to be sent.</para>
        /// </summary>
        public static int[] Honours(int[] lastScores, int[] previousOrder)
        {
            // lastScores sets the player count; a previousOrder of any other length is ignored and
            // seating order used instead, so a stale order after a player joins or leaves cannot
            // drop or repeat anyone.
            int n = lastScores.Length;
            var order = new List<int>(n);

            // Start from the previous order so a tie is broken in favour of whoever was already ahead.
            if (previousOrder != null && previousOrder.Length == n)
                order.AddRange(previousOrder);
            else
                for (int i = 0; i < n; i++) order.Add(i);

            // Stable insertion sort by score. With no ties this is 'lowest score first'; with ties the stability
            // is what keeps them in their existing relative order, and it is cheap at this size (four or five
            // players, a handful of times a round).
            for (int i = 1; i < order.Count; i++)
            {
                int player = order[i];
                int j = i - 1;

                // Strictly greater, not greater-or-equal: an equal score never moves past its
                // neighbour, which is what keeps ties in previous order. Scores 5,4,5 from order
                // 0,1,2 give 1,0,2.
                while (j >= 0 && Score(lastScores, order[j]) > Score(lastScores, player))
                {
                    order[j + 1] = order[j];
                    j--;
                }

                order[j + 1] = player;
            }

            return order.ToArray();
        }

        /// <summary>A player with no score - never played the hole - goes last.</summary>
        private static int Score(int[] scores, int player)
        {
            // Half of int.MaxValue rather than the maximum itself keeps the sentinel well clear of
            // overflow if it is ever added to. An out-of-range index is treated as unscored, not
            // thrown on.
            if (player < 0 || player >= scores.Length || scores[player] <= 0)
                return int.MaxValue / 2;

            return scores[player];
        }

        /// <summary>
        /// Who plays next.
        ///
        /// <para>A player still owed his <b>first</b> shot, in honour order; once every player is away, the ball
        /// furthest from the hole, horizontally, that is not holed out yet.</para>
        ///
        /// <para><c>honours</c> may be null (a game with no previous score) or partial (a guest whose array has
        /// not caught up): players it does not name follow it, in seating order, rather than vanishing.</para>
        /// </summary>
        public static int Next(PlayerHoleState[] states, int[] honours, Vec3 cup)
        {
            // Honour order is used only for first shots; an index outside the states array is
            // skipped, so a stale honours list cannot select a missing player.
            if (honours != null)
                foreach (int player in honours)
                    if (player >= 0 && player < states.Length
                        && !states[player].HoledOut && states[player].Strokes == 0)
                        return player;

            // Starting at -1 means every unholed player beats it, even one whose ball sits in the
            // cup at distance zero; -1 is returned only when everyone has holed out.
            int index = -1;
            double furthest = -1;

            for (int i = 0; i < states.Length; i++)
            {
                if (states[i].HoledOut) continue;

                // A player who has not played gets priority over one who has.
                double distance = states[i].Strokes == 0
                    ? double.MaxValue
                    : (cup - states[i].Ball).HorizontalMagnitude;

                // Strictly greater, so of two equally distant balls, or two players still to play,
                // the lower seat plays first.
                if (distance > furthest)
                {
                    furthest = distance;
                    index    = i;
                }
            }

            return index;
        }
    }
}
