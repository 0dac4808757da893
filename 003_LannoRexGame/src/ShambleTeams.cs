using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// A round's shamble teams on one hole: each team's players drive, the team settles on one
    /// drive, and then each player plays their own ball from it to the hole.
    ///
    /// <see cref="NextPlayer"/> asks <see cref="TurnOrder"/> who is next from the ball each player
    /// is currently playing: their own drive until the team has settled, then the team's drive,
    /// then their own ball once they have played on from it (<see cref="OnOwnBall"/>).
    /// </summary>
    public sealed class ShambleTeams
    {
        private readonly TeamSides _sides;
        private readonly ScrambleTeam[] _drives;
        private readonly bool[] _chosen;
        private readonly PlayerHoleState[] _own;
        private readonly bool[] _onOwn;
        private readonly PlayerHoleState[] _view;

        /// <summary>
        /// Teams on this hole, by <paramref name="sides"/> (the shamble default where null), each
        /// driving in the <paramref name="honours"/> order.
        /// </summary>
        public ShambleTeams(TeamSides sides, IList<int> honours)
        {
            // Null sides fall back to the shamble default; the 0, 0 arguments are passed to
            // TeamSides.For unchanged.
            _sides = sides ?? TeamSides.For(RoundFormat.Shamble, 0, 0);
            int count = _sides.PlayerCount;

            _drives = new ScrambleTeam[_sides.SideCount];
            _chosen = new bool[_sides.SideCount];
            _own = new PlayerHoleState[count];
            _onOwn = new bool[count];
            _view = new PlayerHoleState[count];

            for (int side = 0; side < _drives.Length; side++)
            {
                IReadOnlyList<int> members = _sides.PlayersOf(side);
                var order = new List<int>(members.Count);
                if (honours != null)
                {
                    foreach (int p in honours)
                    {
                        // Honours are round player numbers. Each is turned into a place within
                        // this side, and players not on the side are skipped.
                        int place = PlaceOf(members, p);
                        if (place >= 0 && !order.Contains(place))
                        {
                            order.Add(place);
                        }
                    }
                }

                _drives[side] = new ScrambleTeam(members.Count, order);
            }
        }

        private ShambleTeams(ShambleTeams other)
        {
            _sides = other._sides;
            _drives = new ScrambleTeam[other._drives.Length];
            for (int side = 0; side < _drives.Length; side++)
            {
                _drives[side] = other._drives[side].Clone();
            }

            _chosen = (bool[])other._chosen.Clone();
            _own = (PlayerHoleState[])other._own.Clone();
            _onOwn = (bool[])other._onOwn.Clone();
            // A fresh scratch buffer rather than a copy; NextPlayer fills it on every call.
            _view = new PlayerHoleState[other._view.Length];
        }

        /// <summary>The round's sides and who is on each.</summary>
        public TeamSides Sides
        {
            get { return _sides; }
        }

        /// <summary>How many players are on this hole.</summary>
        public int PlayerCount
        {
            get { return _sides.PlayerCount; }
        }

        /// <summary>True once the team's drive is settled.</summary>
        public bool DriveChosen(int side)
        {
            return side >= 0 && side < _chosen.Length && _chosen[side];
        }

        /// <summary>True while the player's team has not yet settled on a drive.</summary>
        public bool Driving(int player)
        {
            int side = _sides.SideOf(player);
            return side >= 0 && side < _chosen.Length && !_chosen[side];
        }

        /// <summary>True once the player has played on from the team's drive with their own ball.</summary>
        public bool OnOwnBall(int player)
        {
            return player >= 0 && player < _onOwn.Length && _onOwn[player];
        }

        /// <summary>The team's settled drive, or a default state before it is settled.</summary>
        public PlayerHoleState DriveOf(int side)
        {
            return DriveChosen(side) ? _drives[side].Ball : default(PlayerHoleState);
        }

        /// <summary>Whose drive the team carries on with, or -1 until the team's drive is settled.</summary>
        public int DriveOwner(int side)
        {
            return DriveChosen(side) ? PlayerAt(side, _drives[side].Chosen) : -1;
        }

        /// <summary>How many drives the team may choose between — 0 before it is settled.</summary>
        public int ChoiceCount(int side)
        {
            return DriveChosen(side) ? _drives[side].Choices.Count : 0;
        }

        /// <summary>Whose drive the team is offered, by position in the ranking (0 = best).</summary>
        public int ChoiceOwner(int side, int index)
        {
            return PlayerAt(side, _drives[side].Choices[index]);
        }

        /// <summary>The ball that offered drive is from, where it came to rest.</summary>
        public PlayerHoleState ChoiceBall(int side, int index)
        {
            return _drives[side].ChoiceBall(index);
        }

        /// <summary>
        /// The ball the player is playing: their own ball once they have one, the team's drive
        /// once it is settled, and before that their own drive.
        /// </summary>
        public PlayerHoleState StateOf(int player)
        {
            int side = _sides.SideOf(player);
            if (side < 0 || side >= _drives.Length)
            {
                return default(PlayerHoleState);
            }

            // The player number is used here without a bounds check. Only the side lookup guards
            // it.
            if (_onOwn[player])
            {
                return _own[player];
            }

            return _chosen[side]
                ? _drives[side].Ball
                : _drives[side].StateOf(PlaceOf(_sides.PlayersOf(side), player));
        }

        /// <summary>
        /// Records a player's result: their drive while the team has yet to settle, their own
        /// ball after. Returns whether the team has now settled on its drive.
        /// </summary>
        public bool Played(int player, PlayerHoleState finished, Vec3 cup)
        {
            int side = _sides.SideOf(player);
            if (side < 0 || side >= _drives.Length)
            {
                return false;
            }

            if (_chosen[side])
            {
                // Once the drive is settled, results are the player's own ball. The team stays
                // settled, so this returns false.
                _own[player] = finished;
                _onOwn[player] = true;
                return false;
            }

            // Only a drive holed in one settles the team before everyone has driven.
            var state = _drives[side];
            bool teamDrove = state.Played(
                PlaceOf(_sides.PlayersOf(side), player),
                finished,
                cup,
                finished.HoledOut && finished.Strokes <= 1);
            if (!teamDrove)
            {
                return false;
            }

            _chosen[side] = true;
            return true;
        }

        /// <summary>
        /// Puts a player's ball where it now is, once the team's drive is settled; before that
        /// nothing changes.
        /// </summary>
        public void Moved(int player, PlayerHoleState now)
        {
            int side = _sides.SideOf(player);
            // Before the team settles, moves are not recorded, because a drive is recorded only
            // through Played.
            if (side < 0 || side >= _chosen.Length || !_chosen[side])
            {
                return;
            }

            _own[player] = now;
            _onOwn[player] = true;
        }

        /// <summary>
        /// True while a team can play another drive: it has settled, has more than one drive to
        /// choose between, the ball is not holed, and none of its players has played on yet.
        /// </summary>
        public bool CanPlayAnother(int side)
        {
            if (!DriveChosen(side) || _drives[side].Choices.Count < 2 || _drives[side].Ball.HoledOut)
            {
                return false;
            }

            IReadOnlyList<int> members = _sides.PlayersOf(side);
            for (int i = 0; i < members.Count; i++)
            {
                // Once any teammate has played on from the chosen drive, it can no longer be
                // swapped.
                if (_onOwn[members[i]])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// As above, and only where the side has a person to make the choice.
        /// </summary>
        public bool CanPlayAnother(int side, Predicate<int> isComputer)
        {
            return CanPlayAnother(side) && HasAPerson(side, isComputer);
        }

        /// <summary>True where at least one of the side's players is a person at this table.</summary>
        public bool HasAPerson(int side, Predicate<int> isComputer)
        {
            if (side < 0 || side >= _sides.SideCount)
            {
                return false;
            }

            IReadOnlyList<int> members = _sides.PlayersOf(side);
            for (int i = 0; i < members.Count; i++)
            {
                // A null predicate counts every player as a person.
                if (isComputer == null || !isComputer(members[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Brings the team's next drive forward. False where not offered
        /// (<see cref="CanPlayAnother(int)"/>).
        /// </summary>
        public bool PlayAnother(int side)
        {
            return CanPlayAnother(side) && _drives[side].PlayAnother();
        }

        /// <summary>1 where the team's drive is this player's, otherwise 0.</summary>
        public int DriveUsedBy(int player)
        {
            int side = _sides.SideOf(player);
            if (side < 0)
            {
                return 0;
            }

            int owner = DriveOwner(side);
            // Shamble counts at most one used drive per player for each hole, which is different
            // from the scramble settlement tally.
            return owner == player ? 1 : 0;
        }

        /// <summary>
        /// Asks TurnOrder who plays next, from the ball each player is currently playing.
        /// </summary>
        public int NextPlayer(int[] honours, Vec3 cup)
        {
            for (int p = 0; p < _view.Length; p++)
            {
                _view[p] = StateOf(p);
            }

            // The buffer is reused to avoid building a new array on every turn.
            return TurnOrder.Next(_view, honours, cup);
        }

        /// <summary>An independent copy.</summary>
        public ShambleTeams Clone()
        {
            return new ShambleTeams(this);
        }

        /// <summary>
        /// Restores from <paramref name="since"/> the other teams' settled drives and the other
        /// players' own balls, leaving this player's and their team's drive as they are.
        /// Returns this instance.
        /// </summary>
        public ShambleTeams TakenBack(int player, ShambleTeams since)
        {
            if (since == null || since._sides.PlayerCount != _sides.PlayerCount
                || since._drives.Length != _drives.Length)
            {
                return this;
            }

            int side = _sides.SideOf(player);
            for (int other = 0; other < _drives.Length; other++)
            {
                // Other sides' drives are restored only where both this state and since have
                // settled them, so a drive is never brought back into an unsettled team.
                if (other != side && _chosen[other] && since._chosen[other])
                {
                    _drives[other] = since._drives[other].Clone();
                }
            }

            for (int other = 0; other < _own.Length; other++)
            {
                int otherSide = _sides.SideOf(other);
                if (other != player && otherSide >= 0 && otherSide < _chosen.Length
                    && _chosen[otherSide] && since._onOwn[other])
                {
                    // Restoring a ball also marks that player as on their own ball.
                    _own[other] = since._own[other];
                    _onOwn[other] = true;
                }
            }

            return this;
        }

        private int PlayerAt(int side, int place)
        {
            IReadOnlyList<int> members = _sides.PlayersOf(side);
            return place < 0 || place >= members.Count ? -1 : members[place];
        }

        private static int PlaceOf(IReadOnlyList<int> members, int player)
        {
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i] == player)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
