using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Turns in an alternate-shot round (LannoRex.Core.TeamSides): each side plays one ball
    /// between its golfers, the side to play is picked by LannoRex.Core.TurnOrder from the
    /// balls, and the golfer of that side follows from the strokes the side has made. Balls are
    /// the per-player states the hole (LannoRex.Game.HoleController) hands in.
    /// </summary>
    public sealed class AlternateShotTeams
    {
        private readonly TeamSides _sides;
        private readonly int _hole;

        // One ball per side, and the strokes each side has made on it.
        private readonly PlayerHoleState[] _balls;
        private readonly int[] _made;

        public AlternateShotTeams(TeamSides sides, int hole)
        {
            // A null pairing falls back to an empty foursomes pairing.
            _sides = sides ?? TeamSides.For(RoundFormat.AlternateShot, 0, 0);
            _hole = hole;
            _balls = new PlayerHoleState[_sides.SideCount];
            _made = new int[_sides.SideCount];
        }

        private AlternateShotTeams(AlternateShotTeams other)
        {
            _sides = other._sides;
            _hole = other._hole;
            // Clone copies the arrays so a copy's turns never change the source; the states are
            // copied only as deep as the array clone goes.
            _balls = (PlayerHoleState[])other._balls.Clone();
            _made = (int[])other._made.Clone();
        }

        /// <summary>The pairings, in the round's player order.</summary>
        public TeamSides Sides => _sides;

        /// <summary>The players there are - the round's count.</summary>
        public int PlayerCount => _sides.PlayerCount;

        /// <summary>The ball a side plays; the default for a side out of range.</summary>
        public PlayerHoleState BallOf(int side)
        {
            if (side < 0 || side >= _balls.Length)
            {
                return default;
            }

            return _balls[side];
        }

        /// <summary>The strokes a side has played this hole (either golfer's).</summary>
        public int StrokesMadeBy(int side)
        {
            if (side < 0 || side >= _made.Length)
            {
                return 0;
            }

            return _made[side];
        }

        /// <summary>The ball a player plays from - his side's ball.</summary>
        public PlayerHoleState StateOf(int player) => BallOf(_sides.SideOf(player));

        /// <summary>Which golfer of the side plays next; -1 for a side out of range.</summary>
        public int NextToPlay(int side)
        {
            if (side < 0 || side >= _made.Length)
            {
                return -1;
            }

            return _sides.NextToPlay(side, _hole, _made[side]);
        }

        /// <summary>A golfer played a stroke: his side's ball moves and the side's stroke count goes up.</summary>
        public void Played(int player, PlayerHoleState finished)
        {
            int side = _sides.SideOf(player);
            if (side < 0 || side >= _balls.Length)
            {
                return;
            }

            _balls[side] = finished;
            // Only a side's own stroke advances its count, which picks which golfer plays next;
            // Moved leaves it alone.
            _made[side]++;
        }

        /// <summary>
        /// A side's ball moved without a stroke of the side's own: the ball is updated and the
        /// stroke count stays as it is.
        /// </summary>
        public void Moved(int player, PlayerHoleState now)
        {
            int side = _sides.SideOf(player);
            if (side < 0 || side >= _balls.Length)
            {
                return;
            }

            _balls[side] = now;
        }

        /// <summary>
        /// The side to play next, picked by TurnOrder from the balls and the cup. The sides of
        /// the players holding the honour are listed first, the others after them.
        /// </summary>
        public int NextSide(IReadOnlyList<int> honours, Vec3 cup)
        {
            // Honour sides come first in order, each once; every other side is then appended, so
            // TurnOrder sees each side exactly once.
            var open = new List<int>(_balls.Length);
            if (honours != null)
            {
                foreach (int player in honours)
                {
                    int side = _sides.SideOf(player);
                    // A player with no side, a negative index, is skipped.
                    if (side >= 0 && !open.Contains(side))
                    {
                        open.Add(side);
                    }
                }
            }

            for (int side = 0; side < _balls.Length; side++)
            {
                if (!open.Contains(side))
                {
                    open.Add(side);
                }
            }

            return TurnOrder.Next(_balls, open.ToArray(), cup);
        }

        /// <summary>The golfer to play next: the next side's golfer whose turn it is.</summary>
        public int NextPlayer(IReadOnlyList<int> honours, Vec3 cup)
        {
            int side = NextSide(honours, cup);
            // No side to play gives -1 rather than a golfer.
            return side < 0 ? -1 : NextToPlay(side);
        }

        public AlternateShotTeams Clone() => new AlternateShotTeams(this);
    }
}
