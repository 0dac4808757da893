using System;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Which tees each player is playing from, for the round in progress.
    ///
    /// <para>Pure, so it is testable off the engine; the wire format and the input handling are the applying
    /// code's job.</para>
    ///
    /// <para>A change made before the player has teed off on a hole still under way applies now; otherwise it
    /// takes effect at the next hole, never mid-hole.</para>
    /// </summary>
    public sealed class RoundTees
    {
        private TeeSet[]       _chosen;
        private TeeSet?[]      _teedOffFrom;

        /// <summary>
        ///   A round's tees, one player per entry, in seating order.
        /// </summary>
        public RoundTees(params TeeSet[] starting)
        {
            // An empty or null start still gives one White player, so there is always at least one
            // entry and Clamp always has a valid range.
            _chosen = starting != null && starting.Length > 0
                ? (TeeSet[])starting.Clone()
                : new[] { TeeSet.Middle };

            // Undefined enum values, such as a cast integer, become White.
            for (int player = 0; player < _chosen.Length; player++)
                _chosen[player] = Valid(_chosen[player]);

            _teedOffFrom = new TeeSet?[_chosen.Length];
        }

        /// <summary>How many players there are.</summary>
        public int PlayerCount => _chosen.Length;

        /// <summary>The tees a player has chosen, whether or not that choice applies yet.</summary>
        public TeeSet ChosenBy(int player) => _chosen[Clamp(player)];

        /// <summary>The tees the hole under way is being played from, where one has been struck.</summary>
        public TeeSet? TeedOffFrom(int player) => _teedOffFrom[Clamp(player)];

        /// <summary>
        ///   The single set the player is currently playing from - the one teed off from on the hole under
        ///   way, their choice otherwise.
        /// </summary>
        public TeeSet OnThisHole(int player)
        {
            int p = Clamp(player);
            // Once teed off, the fixed set wins over any later choice until NewHole.
            return _teedOffFrom[p] ?? _chosen[p];
        }

        /// <summary>
        ///   Change what the player will be playing from, and say when the change applies
        ///   (<see cref="WhenAChangeApplies"/>).
        /// </summary>
        public TeeChange Choose(int player, TeeSet tees, bool holeOver)
        {
            if (player < 0 || player >= _chosen.Length) return TeeChange.Unchanged;

            tees = Valid(tees);
            // Re-choosing the current set reports Unchanged, even mid-hole.
            if (_chosen[player] == tees) return TeeChange.Unchanged;

            _chosen[player] = tees;
            return WhenAChangeApplies(player, holeOver);
        }

        /// <summary>
        ///   When a change of tees takes effect, for this player, right now.
        ///
        ///   <para>A change applies now while the hole is not over and the player has not yet teed off on
        ///    it; otherwise from the next hole.</para>
        /// </summary>
        public TeeChange WhenAChangeApplies(int player, bool holeOver)
        {
            if (player < 0 || player >= _chosen.Length) return TeeChange.Unchanged;
            // A pending choice made after teeing off waits until NewHole clears the hole's set.
            return holeOver || _teedOffFrom[player].HasValue
                ? TeeChange.FromNextHole
                : TeeChange.Now;
        }

        /// <summary>
        ///   The first shot of a hole was struck: from now on this player's tees are this hole's, whatever
        ///   they choose meanwhile.
        ///
        ///   <para>Repeat calls for a player who has already teed off do nothing - what was fixed at the
        ///    first shot is what the hole is played from.</para>
        /// </summary>
        public void TeeOff(int player, TeeSet from)
        {
            if (player < 0 || player >= _chosen.Length) return;
            // Only the first tee shot fixes the set; later calls cannot change it.
            if (_teedOffFrom[player].HasValue) return;

            _teedOffFrom[player] = Valid(from);
        }

        /// <summary>A new hole begins: nobody has teed off yet.</summary>
        public void NewHole()
        {
            for (int player = 0; player < _teedOffFrom.Length; player++)
                _teedOffFrom[player] = null;
        }

        /// <summary>
        ///   The round grows or shrinks. Existing players keep their choice, and a new one gets what
        ///   <paramref name="startingFor"/> gives them.
        /// </summary>
        public void Resize(int players, Func<int, TeeSet> startingFor)
        {
            // Never fewer than one player, matching the constructor.
            players = Math.Max(1, players);
            if (players == _chosen.Length) return;

            var grown  = new TeeSet[players];
            var teedAt = new TeeSet?[players];

            for (int p = 0; p < players; p++)
            {
                grown[p]  = p < _chosen.Length
                    ? _chosen[p]
                    : Valid(startingFor != null ? startingFor(p) : TeeSet.Middle);
                // Surviving players keep their tee-off state for the hole; new ones start as not
                // yet teed off.
                teedAt[p] = p < _teedOffFrom.Length ? _teedOffFrom[p] : null;
            }

            _chosen      = grown;
            _teedOffFrom = teedAt;
        }

        /// <summary>Plain values, ready to hand back to the next round.</summary>
        public TeeSet[] ToArray() => (TeeSet[])_chosen.Clone();

        /// <summary>
        /// Out-of-range indices read the nearest end entry instead of throwing; the write methods
        /// reject them instead.
        /// </summary>
        private int Clamp(int player) => Math.Max(0, Math.Min(_chosen.Length - 1, player));

        private static TeeSet Valid(TeeSet tees) =>
            Enum.IsDefined(typeof(TeeSet), tees) ? tees : TeeSet.Middle;
    }
}
