using System;

namespace LannoRex.Core
{
    /// <summary>The round's side-game leaders, hole by hole.
    /// Windows-agnostic: the shell turns a qualifying shot into a
    /// <see cref="SideGameMark"/> and offers it here. Holes out of range
    /// are ignored and queries on them return unplayed, so clearing a
    /// stale session's marks needs no bounds of its own.</summary>
    public sealed class SideGameCard
    {
        /// <summary>
        /// Closest to the pin and long drive, indexed by the SideGame value cast to int; Known
        /// rejects any other value.
        /// </summary>
        private const int Games = 2;

        private readonly SideGameMark?[,] _leaders;
        private readonly bool[,] _played;

        public SideGameCard(int holes)
        {
            // A negative hole count becomes zero, so every hole is out of range and every query
            // reads unplayed.
            HoleCount = Math.Max(0, holes);
            _leaders = new SideGameMark?[Games, HoleCount];
            _played = new bool[Games, HoleCount];
        }

        public int HoleCount { get; }

        /// <summary>True once any hole carries a played game.</summary>
        public bool Any
        {
            get
            {
                foreach (bool p in _played)
                    if (p) return true;
                return false;
            }
        }

        public SideGameMark? LeaderOn(SideGame game, int hole) =>
            Known(game, hole) ? _leaders[(int)game, hole] : (SideGameMark?)null;

        public bool PlayedOn(SideGame game, int hole) =>
            Known(game, hole) && _played[(int)game, hole];

        /// <summary>Marks the game played even when the shot proved
        /// nothing — the row reads "card open", not blank.</summary>
        public void Play(SideGame game, int hole)
        {
            if (Known(game, hole)) _played[(int)game, hole] = true;
        }

        /// <summary>Records one qualifying proof; only a better mark
        /// holds the hole. Returns whether the leader changed.</summary>
        public bool Offer(SideGame game, int hole, SideGameMark mark)
        {
            if (!Known(game, hole)) return false;
            // The hole is marked played before the comparison, so a losing proof still opens the
            // card.
            _played[(int)game, hole] = true;
            if (!SideGameRules.Beats(game, mark, _leaders[(int)game, hole]))
                return false;
            _leaders[(int)game, hole] = mark;
            return true;
        }

        /// <summary>Loads a state saved verbatim — a hole that read
        /// unplayed before the save reads unplayed after. Out-of-range
        /// holes are ignored.</summary>
        public void Set(SideGame game, int hole, SideGameMark? leader,
            bool played)
        {
            if (!Known(game, hole)) return;
            _leaders[(int)game, hole] = leader;
            _played[(int)game, hole] = played;
        }

        /// <summary>Re-arms every game on one hole.</summary>
        public void ClearHole(int hole)
        {
            for (int game = 0; game < Games; game++)
                Set((SideGame)game, hole, null, false);
        }

        /// <summary>How many of the played round's holes this player's
        /// mark stands on.</summary>
        public int WinsOf(SideGame game, int player, RoundHoles holes)
        {
            int wins = 0;
            // The walk is clamped to both the round's holes and the card, so a round wider than
            // the card counts only the holes the card holds.
            for (int hole = Math.Max(0, holes.First);
                 hole <= holes.Last && hole < HoleCount; hole++)
            {
                SideGameMark? leader = LeaderOn(game, hole);
                // A hole with no leader counts for nobody.
                if (leader is { } winner && winner.Player == player) wins++;
            }
            return wins;
        }

        private bool Known(SideGame game, int hole) =>
            (int)game >= 0 && (int)game < Games && hole >= 0 &&
            hole < HoleCount;
    }
}
