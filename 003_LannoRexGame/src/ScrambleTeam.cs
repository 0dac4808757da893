using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// A team's drives on one hole in a scramble: each player drives once, and once everyone has
    /// (or a holed drive settles it at once), the drives are ranked and the team plays from the
    /// best. The other drives stay on offer in turn ("play another shot") until someone plays again.
    /// </summary>
    public sealed class ScrambleTeam
    {
        /// <summary>
        /// Player numbers here are places within the team, 0 to players-1. Every place appears
        /// exactly once, in driving order.
        /// </summary>
        private readonly int[] _order;
        /// <summary>
        /// Null means that place has not driven since the team last settled.
        /// </summary>
        private readonly PlayerHoleState?[] _tries;
        /// <summary>
        /// Index into _choices, not a player. It is meaningful only while _choices is not empty.
        /// </summary>
        private int _chosen;
        private int[] _choices = new int[0];
        private PlayerHoleState[] _choiceBalls = new PlayerHoleState[0];
        /// <summary>
        /// One entry per settlement: the place whose drive was used. PlayAnother rewrites only the
        /// last entry.
        /// </summary>
        private readonly List<int> _used = new List<int>();

        /// <summary>A team of this many players, driving in <paramref name="order"/>, the rest after in turn.</summary>
        public ScrambleTeam(int players, IList<int> order)
        {
            players = Math.Max(0, players);
            _tries = new PlayerHoleState?[players];

            var seen = new List<int>(players);
            if (order != null)
            {
                foreach (int p in order)
                {
                    // Out-of-range and repeated places in the order are dropped, so a bad honours
                    // list cannot skip or double a player.
                    if (p >= 0 && p < players && !seen.Contains(p))
                    {
                        seen.Add(p);
                    }
                }
            }

            for (int p = 0; p < players; p++)
            {
                // Players the order left out drive after the listed ones, in ascending place.
                if (!seen.Contains(p))
                {
                    seen.Add(p);
                }
            }

            _order = seen.ToArray();
        }

        private ScrambleTeam(ScrambleTeam other)
        {
            _order = (int[])other._order.Clone();
            _tries = (PlayerHoleState?[])other._tries.Clone();
            _choices = (int[])other._choices.Clone();
            _choiceBalls = (PlayerHoleState[])other._choiceBalls.Clone();
            _chosen = other._chosen;
            _used = new List<int>(other._used);
            // Ball is a value type, so the copy shares no state with the original.
            Ball = other.Ball;
        }

        /// <summary>How many drives this team is to make between them.</summary>
        public int PlayerCount
        {
            get { return _tries.Length; }
        }

        /// <summary>The ball the team plays from, as last settled.</summary>
        public PlayerHoleState Ball { get; private set; }

        /// <summary>True while no player has driven since the team last settled.</summary>
        public bool NobodyHasPlayed
        {
            get
            {
                foreach (var tried in _tries)
                {
                    if (tried.HasValue)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>True once this player has driven since the team last settled.</summary>
        public bool HasPlayed(int player)
        {
            return player >= 0 && player < _tries.Length && _tries[player].HasValue;
        }

        /// <summary>Who is to drive next, or -1 once everyone has.</summary>
        public int NextToPlay
        {
            get
            {
                foreach (int p in _order)
                {
                    if (!_tries[p].HasValue)
                    {
                        return p;
                    }
                }

                return -1;
            }
        }

        /// <summary>The players whose drives the team may play from, best first.</summary>
        public IReadOnlyList<int> Choices
        {
            get { return _choices; }
        }

        /// <summary>The player whose drive the team now plays from, or -1 before the team has settled.</summary>
        public int Chosen
        {
            get { return _choices.Length == 0 ? -1 : _choices[_chosen]; }
        }

        /// <summary>The ball an offered drive is from.</summary>
        public PlayerHoleState ChoiceBall(int index)
        {
            // The index is a position in Choices; it is not bounds-checked here.
            return _choiceBalls[index];
        }

        /// <summary>
        /// The player's own drive while they have one since the team last settled, otherwise the
        /// team's ball.
        /// </summary>
        public PlayerHoleState StateOf(int player)
        {
            if (player < 0 || player >= _tries.Length)
            {
                return Ball;
            }

            return _tries[player] ?? Ball;
        }

        /// <summary>
        /// Records a player's drive; a holed drive settles the team at once.
        /// Returns whether the team has now settled.
        /// </summary>
        public bool Played(int player, PlayerHoleState finished, Vec3 cup)
        {
            return Played(player, finished, cup, true);
        }

        /// <summary>
        /// Records a player's drive, and settles the team once everyone has driven — or at once
        /// on a holed drive where <paramref name="settlesWhenIn"/> is true.
        /// Returns whether the team has now settled.
        /// </summary>
        public bool Played(int player, PlayerHoleState finished, Vec3 cup, bool settlesWhenIn)
        {
            if (player < 0 || player >= _tries.Length)
            {
                return false;
            }

            // The first drive after a settlement clears the old offers, so PlayAnother cannot
            // bring back a drive from an earlier settlement.
            if (NobodyHasPlayed)
            {
                _choices = new int[0];
                _choiceBalls = new PlayerHoleState[0];
                _chosen = 0;
            }

            _tries[player] = finished;
            // With settlesWhenIn true, a holed drive settles the team even while others have yet
            // to drive. Only the drives already made are then ranked.
            if (!finished.HoledOut || !settlesWhenIn)
            {
                // Unless a holed drive settles the team at once, wait for everyone to drive.
                if (NextToPlay >= 0)
                {
                    return false;
                }
            }

            Settle(cup);
            return true;
        }

        /// <summary>
        /// Offers the next ranked drive instead of the current one. Returns false where there is
        /// no other to offer: fewer than two drives, someone has played again since, or the ball
        /// is holed.
        /// </summary>
        public bool PlayAnother()
        {
            // Once anyone drives again, the earlier drives are no longer offered.
            if (_choices.Length < 2 || !NobodyHasPlayed || Ball.HoledOut)
            {
                return false;
            }

            // Wraps around. With 3 drives the chosen index goes 0, 1, 2, then back to 0, so the
            // best drive is offered again.
            _chosen = (_chosen + 1) % _choices.Length;
            Ball = _choiceBalls[_chosen];

            // The drive counted as used for this settlement is now the chosen one.
            if (_used.Count > 0)
            {
                _used[_used.Count - 1] = _choices[_chosen];
            }

            return true;
        }

        /// <summary>How many of the team's settlements used this player's drive.</summary>
        public int ShotsUsed(int player)
        {
            int used = 0;
            foreach (int p in _used)
            {
                used += p == player ? 1 : 0;
            }

            return used;
        }

        /// <summary>An independent copy; the ball states are values.</summary>
        public ScrambleTeam Clone()
        {
            return new ScrambleTeam(this);
        }

        /// <summary>
        /// Ranks the drives made, offers the best as the team's ball, and clears the drives for
        /// the next round of play.
        /// </summary>
        private void Settle(Vec3 cup)
        {
            var drives = new List<int>(_tries.Length);
            var rules = new List<ScrambleRules.Ball>(_tries.Length);
            // Drives are listed in driving order. Ranking returns indices into this list, so
            // drives maps each one back to a place.
            foreach (int p in _order)
            {
                if (_tries[p].HasValue)
                {
                    PlayerHoleState state = _tries[p].Value;
                    drives.Add(p);
                    rules.Add(new ScrambleRules.Ball
                    {
                        Holed = state.HoledOut,
                        Strokes = state.Strokes,
                        // A holed ball is no distance from the hole.
                        ToHole = state.HoledOut ? 0d : (cup - state.Ball).HorizontalMagnitude,
                    });
                }
            }

            int[] ranked = ScrambleRules.Ranking(rules);

            // Every drive, best first, so the others can be offered in turn.
            _choices = new int[ranked.Length];
            _choiceBalls = new PlayerHoleState[ranked.Length];
            for (int i = 0; i < ranked.Length; i++)
            {
                _choices[i] = drives[ranked[i]];
                _choiceBalls[i] = _tries[drives[ranked[i]]].Value;
            }

            _chosen = 0;

            // Drives are cleared here, so NobodyHasPlayed is true right after settling, which lets
            // PlayAnother offer the other drives.
            for (int p = 0; p < _tries.Length; p++)
            {
                _tries[p] = null;
            }

            if (_choices.Length == 0)
            {
                // No drives to rank: the team's ball stays as it was.
                return;
            }

            Ball = _choiceBalls[0];
            // Only the best drive is recorded as used. A later PlayAnother replaces that entry, so
            // each settlement counts once.
            _used.Add(_choices[0]);
        }
    }
}
