using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoRex.Core
{
    /// <summary>
    /// One placed ship: the cells it covers and which of them have been hit.
    /// </summary>
    public sealed class BattleshipShip
    {
        private readonly int[] _cells;
        private readonly bool[] _hit;

        internal BattleshipShip(int fleet, int[] cells)
        {
            Fleet = fleet;
            // The array is kept as given, not copied; the board only passes arrays it has just
            // built.
            _cells = cells;
            _hit = new bool[cells.Length];
        }

        public int Fleet { get; }

        /// <summary>The grid cells the ship covers.</summary>
        public IReadOnlyList<int> Cells => _cells;

        public int Length => _cells.Length;

        public bool IsHit(int part) => _hit[part];
        public int Hits { get { int n = 0; foreach (var h in _hit) if (h) n++; return n; } }
        public bool IsSunk => Hits == _cells.Length;
        public bool Occupies(int cell) => System.Array.IndexOf(_cells, cell) >= 0;

        internal bool Hit(int cell)
        {
            var i = System.Array.IndexOf(_cells, cell);
            // A second hit on the same part reports false, so a repeated call scores nothing.
            if (i < 0 || _hit[i]) return false;
            _hit[i] = true;
            return true;
        }
    }

    /// <summary>
    /// BATTLESHIP's boards — every player's fleet of three ships on the same grid.
    /// 
    /// A shot lands on every fleet but the shooter's own: each ship of another fleet on the called cell
    /// takes the hit.  With one player, the computer places a fleet of its own and calls shots back at
    /// the player's fleet.
    /// </summary>
    public sealed class BattleshipBoard : ISkillsRules
    {
        /// <summary>The reasons a ship cannot be placed.</summary>
        public const string WhyOffTheGrid = "OFF THE GRID";

        public const string WhyOverlaps = "OVERLAPS A SHIP";
        public const string WhyFleetPlaced = "EVERY SHIP IS PLACED";

        // The outcomes a shot reports.
        public const string Hit = "hit";
        public const string Miss = "miss";
        public const string Sunk = "sunk";
        public const string Fleet = "fleet";
        public const string Off = "off";

        /// <summary>Three ships to a fleet, placed in this order.</summary>
        public static readonly int[] ShipLengths = { 3, 2, 2 };

        private readonly List<BattleshipShip> _ships = new List<BattleshipShip>();
        private readonly BattleshipCellState[] _cells = new BattleshipCellState[BattleshipGrid.Cells];
        private readonly bool[] _computerCalled = new bool[BattleshipGrid.Cells];
        /// <summary>
        /// Indexed by player, so Players fixes their size; Apply indexes them without a range
        /// check.
        /// </summary>
        private readonly int[] _hits, _sunk, _balls, _off;
        private readonly bool[][] _called;     // [player][cell] — the cells each player has called
        private readonly Random _random;

        /// <summary>The last cell the computer called; -1 before its first call.</summary>
        public int LastComputerCell => _lastComputerCell;
        private int _lastComputerCell = -1;

        /// <summary>The mat's players, and the seed the random placements are dealt with.</summary>
        public int Players { get; }
        public int Seed { get; }
        public double FlagDistanceMeters { get; }

        private int _computerCalls, _computerHits;

        /// <summary>The computer's calls so far.</summary>
        public int ComputerCalls => _computerCalls;

        /// <summary>The computer's calls that hit a ship.</summary>
        public int ComputerHits => _computerHits;

        /// <summary>A player's own ships still afloat.</summary>
        public int OwnShipsLeft(int player) => _ships.Count(s => s.Fleet == player && !s.IsSunk);

        /// <summary>True once the computer has sunk every ship of the player's fleet.</summary>
        public bool ComputerHasSunkAll => HasComputer && IsPlaced(0) && OwnShipsLeft(0) == 0;

        /// <summary>At least two fleets: with one player, the computer's is the second.</summary>
        public int Fleets => Math.Max(2, Players);

        /// <summary>The computer's own fleet when one player plays.</summary>
        public const int ComputerFleet = 1;

        public bool HasComputer => Players == 1;

        /// <summary>Every ship placed so far, in every fleet.</summary>
        public IReadOnlyList<BattleshipShip> Ships => _ships;
        public int ShipsPlaced(int fleet) => _ships.Count(s => s.Fleet == fleet);
        /// <summary>
        /// At least, not exactly, the ship count: Place and CanPlace both refuse once it is
        /// reached.
        /// </summary>
        public bool IsPlaced(int fleet) => ShipsPlaced(fleet) >= ShipLengths.Length;

        /// <summary>
        /// The next ship's size — or 0 once this fleet is whole.
        /// </summary>
        public int NextShipLength(int fleet) => IsPlaced(fleet) ? 0 : ShipLengths[ShipsPlaced(fleet)];

        /// <summary>True once every fleet's three ships stand.</summary>
        public bool AllPlaced
        {
            get
            {
                for (var f = 0; f < Fleets; f++)
                    if (!IsPlaced(f)) return false;
                return true;
            }
        }

        public BattleshipBoard(int players, int seed, double flagDistanceMeters)
        {
            // Zero or negative players still means one, which brings in the computer's fleet.
            Players = Math.Max(1, players);
            Seed = seed;
            FlagDistanceMeters = flagDistanceMeters;
            _hits = new int[Players];
            _sunk = new int[Players];
            _balls = new int[Players];
            _off = new int[Players];
            _called = new bool[Players][];
            for (var p = 0; p < Players; p++) _called[p] = new bool[BattleshipGrid.Cells];
            _random = new Random(seed);

            // One player plays against the computer, whose ships are placed from the same seed.
            if (HasComputer) PlaceRemainingAtRandom(ComputerFleet);
        }

        /// <summary>A ship's cells from its first cell and its direction; -1 for each cell off the grid.</summary>
        public static int[] ShipCells(int cell, bool across, int length)
        {
            var cells = new int[Math.Max(0, length)];
            for (var p = 0; p < cells.Length; p++)
            {
                // A start off the grid leaves every cell -1, which CanPlace reads as off the grid.
                if (cell < 0 || cell >= BattleshipGrid.Cells) { cells[p] = -1; continue; }

                var column = BattleshipGrid.Column(cell) + (across ? p : 0);
                var row = BattleshipGrid.Row(cell) + (across ? 0 : p);
                // Only the far side needs checking: column and row only grow from a valid start.
                cells[p] = column < BattleshipGrid.Columns && row < BattleshipGrid.Rows
                    ? row * BattleshipGrid.Columns + column : -1;
            }
            return cells;
        }

        /// <summary>
        /// The placing rules: the whole ship on the grid, and no two ships of one fleet sharing a square.
        /// 
        /// <paramref name="why"/> is the reason when the ship cannot go there.
        /// </summary>
        public bool CanPlace(int fleet, int cell, bool across, int length, out string why)
        {
            why = null;

            // A fleet that is whole places no more, and nothing places into a fleet the board does not have.
            if (fleet < 0 || fleet >= Fleets || IsPlaced(fleet)) { why = WhyFleetPlaced; return false; }

            var cells = ShipCells(cell, across, length);

            // A zero or negative length yields no cells and is refused as off the grid.
            if (cells.Length == 0 || Array.IndexOf(cells, -1) >= 0) { why = WhyOffTheGrid; return false; }
            if (!IsFree(fleet, cells)) { why = WhyOverlaps; return false; }

            return true;
        }

        /// <summary>Places the fleet's next ship at a cell — true only when there was room for it.</summary>
        public bool Place(int fleet, int cell, bool across)
        {
            var length = fleet >= 0 && fleet < Fleets ? NextShipLength(fleet) : 0;
            if (length == 0 || !CanPlace(fleet, cell, across, length, out _)) return false;

            _ships.Add(new BattleshipShip(fleet, ShipCells(cell, across, length)));
            return true;
        }

        /// <summary>Takes back the fleet's last ship — true only when it had one.</summary>
        public bool UndoLast(int fleet)
        {
            // Searches from the end so the fleet's most recent ship is removed, keeping
            // ShipLengths order intact.
            for (var i = _ships.Count - 1; i >= 0; i--)
                if (_ships[i].Fleet == fleet) { _ships.RemoveAt(i); return true; }

            return false;
        }

        /// <summary>
        /// Places whatever the fleet still lacks at random, from the board's seed.
        /// </summary>
        public void PlaceRemainingAtRandom(int fleet)
        {
            if (fleet < 0 || fleet >= Fleets) return;
            while (!IsPlaced(fleet)) _ships.Add(PlaceAtRandom(_random, fleet, NextShipLength(fleet)));
        }

        void PlaceTheRest() { for (var c = 0; c < Fleets; c++) PlaceRemainingAtRandom(c); }

        /// <summary>The state left on a fleet square by every shot it has taken.</summary>
        public BattleshipCellState State(int cell)
        {
            return cell < 0 || cell >= _cells.Length ? BattleshipCellState.Unknown : _cells[cell];
        }

        /// <summary>True when a ship of the fleet covers the cell.</summary>
        public bool HasShip(int fleet, int cell)
        {
            foreach (var ship in _ships) if (ship.Fleet == fleet && ship.Occupies(cell)) return true;
            return false;
        }

        /// <summary>A fleet square as one player sees it — their own calls only.</summary>
        public BattleshipCellView View(int player, int cell)
        {
            // Only the viewer's own calls reveal anything; ships of the viewer's own fleet never
            // count.
            if (player < 0 || player >= Players || cell < 0 || cell >= BattleshipGrid.Cells || !_called[player][cell])
                return BattleshipCellView.Unknown;

            var seen = BattleshipCellView.Miss;
            foreach (var ship in _ships)
                if (ship.Fleet != player && ship.Occupies(cell))
                {
                    // A sunk ship on the cell outranks a hit on another ship there.
                    if (ship.IsSunk) return BattleshipCellView.Sunk;
                    seen = BattleshipCellView.Hit;
                }
            return seen;
        }

        /// <summary>
        /// What the computer's calls did to the player's fleet — unknown until the computer calls the cell.
        /// </summary>
        public BattleshipCellView FleetView(int cell)
        {
            if (cell < 0 || cell >= BattleshipGrid.Cells || !_computerCalled[cell]) return BattleshipCellView.Unknown;

            foreach (var ship in _ships)
                if (ship.Fleet == 0 && ship.Occupies(cell))
                    return ship.IsSunk ? BattleshipCellView.Sunk : BattleshipCellView.Hit;

            return BattleshipCellView.Miss;
        }

        /// <summary>
        /// The computer's call at the player's fleet: the cell it called, or -1 when it has none to make.
        /// <paramref name="outcome"/> is what the call did.
        /// </summary>
        public int ComputerCall(out string outcome)
        {
            outcome = Miss;
            if (!HasComputer) return -1;

            // Unplaced fleets are filled first so the computer never fires at a half-placed fleet.
            PlaceTheRest();
            if (ComputerHasSunkAll) return -1;

            var cell = ChooseComputerCell();
            if (cell < 0) return -1;

            _computerCalled[cell] = true;
            _computerCalls++;
            _lastComputerCell = cell;

            foreach (var ship in _ships)
            {
                if (ship.Fleet != 0 || !ship.Occupies(cell)) continue;

                // Only the first of the player's ships on the cell is considered, since one
                // fleet's ships never overlap.
                if (ship.Hit(cell))
                {
                    _computerHits++;
                    // Fleet means this hit sank the player's last ship.
                    outcome = ship.IsSunk ? (OwnShipsLeft(0) == 0 ? Fleet : Sunk) : Hit;
                }
                return cell;
            }
            return cell;
        }

        /// <summary>
        /// Where the computer fires: past the ends of a line of hits first, then beside any hit on a ship
        /// still afloat, and otherwise at random among the cells it has not called.
        /// </summary>
        private int ChooseComputerCell()
        {
            var beside = new List<int>();
            var ends = new List<int>();

            foreach (var s in _ships)
            {
                if (s.Fleet != 0 || s.IsSunk || s.Hits == 0) continue;

                // Cells of a ship still afloat that the computer called are exactly its hits.
                var struck = s.Cells.Where(c => _computerCalled[c]).ToList();
                if (struck.Count >= 2)
                {
                    // two hits give the ship's direction: try its open ends
                    var across = BattleshipGrid.Row(struck[0]) == BattleshipGrid.Row(struck[1]);
                    var first = int.MaxValue; var last = int.MinValue;
                    foreach (var c in struck) { var p = across ? BattleshipGrid.Column(c) : BattleshipGrid.Row(c); first = Math.Min(first, p); last = Math.Max(last, p); }
                    var fixedPlace = across ? BattleshipGrid.Row(struck[0]) : BattleshipGrid.Column(struck[0]);
                    AddIfOpen(ends, across, first - 1, fixedPlace);
                    AddIfOpen(ends, across, last + 1, fixedPlace);
                }

                foreach (var c in struck)
                {
                    var column = BattleshipGrid.Column(c);
                    var row = BattleshipGrid.Row(c);
                    AddIfOpen(beside, true, column - 1, row);
                    AddIfOpen(beside, true, column + 1, row);
                    AddIfOpen(beside, false, row - 1, column);
                    AddIfOpen(beside, false, row + 1, column);
                }
            }

            // Open ends take precedence; adjacent cells are tried only when no line has an open
            // end.
            var pool = ends.Count > 0 ? ends : beside;
            if (pool.Count > 0) return pool[_random.Next(pool.Count)];

            var open = new List<int>();
            for (var i = 0; i < BattleshipGrid.Cells; i++) if (!_computerCalled[i]) open.Add(i);
            // -1 only once all 30 cells have been called.
            return open.Count > 0 ? open[_random.Next(open.Count)] : -1;
        }

        void AddIfOpen(List<int> cells, bool across, int place, int fixedPlace)
        {
            var column = across ? place : fixedPlace;
            var row = across ? fixedPlace : place;
            if (column < 0 || column >= BattleshipGrid.Columns || row < 0 || row >= BattleshipGrid.Rows) return;
            var cell = row * BattleshipGrid.Columns + column;
            // Duplicates are dropped so a cell next to two hits is not drawn twice as often.
            if (!_computerCalled[cell] && !cells.Contains(cell)) cells.Add(cell);
        }

        /// <summary>One player's hits on the other fleets.</summary>
        public int Hits(int player) => _hits[player];
        public int Balls(int player) => _balls[player];
        public int OffTheGrid(int player) => _off[player];
        public int ShipsSunk(int player) => _sunk[player];

        /// <summary>The ships of the other fleets still afloat.</summary>
        public int ShipsLeft(int player) => _ships.Count(s => s.Fleet != player && !s.IsSunk);

        /// <summary>True when no ship of the other fleets is left standing — the player has sunk them all.</summary>
        public bool HasSunkAll(int player) => ShipsLeft(player) == 0;

        /// <summary>
        /// Fires a shot at a cell — called on the player's board, landing on every other fleet.
        /// 
        /// Returns how many ships the shot struck; <paramref name="shipsSunk"/> is how many of them it sank.
        /// </summary>
        public int Call(int player, int cell, out int shipsSunk)
        {
            shipsSunk = 0;
            if (cell < 0 || cell >= BattleshipGrid.Cells) return 0;            // off the grid strikes nothing

            // Every fleet that is not whole is placed from the seed before the shot lands.
            PlaceTheRest();

            // An out-of-range player still fires, but records no call of its own.
            if (player >= 0 && player < Players) _called[player][cell] = true;

            // Every ship of another fleet on the cell.
            var struck = 0; var any = false;
            foreach (var ship in _ships)
            {
                if (ship.Fleet == player || !ship.Occupies(cell)) continue;

                any = true;
                if (ship.Hit(cell)) { struck++; if (ship.IsSunk) shipsSunk++; }
            }

            // Hit is sticky: a later miss by another player on the same cell never turns it back
            // to Miss.
            if (any) _cells[cell] = BattleshipCellState.Hit;
            else if (_cells[cell] == BattleshipCellState.Unknown) _cells[cell] = BattleshipCellState.Miss;

            return struck;
        }

        void ISkillsRules.Apply(SkillsAttempt attempt)
        {
            PlaceTheRest();
            var player = attempt.Player;
            // A ball counts even when it lands off the grid.
            _balls[player]++;

            // LongError is measured from the flag, while the grid measures from the player, so the
            // flag distance is added back.
            var cell = attempt.LongErrorMeters.HasValue && attempt.RightErrorMeters.HasValue
                ? BattleshipGrid.Cell(FlagDistanceMeters, FlagDistanceMeters + attempt.LongErrorMeters.Value, attempt.RightErrorMeters.Value)
                : -1;
            attempt.Cell = cell;

            if (cell < 0)
            {
                _off[player]++;
                attempt.Points = 0;
                attempt.Outcome = Off;
            }
            else
            {
                var struck = Call(player, cell, out var sunk);
                _hits[player] += struck;
                _sunk[player] += sunk;
                attempt.Points = struck;
                // Fleet outranks Sunk, which outranks Hit; Points is the number of ships struck,
                // so one ball can score more than one.
                attempt.Outcome = sunk > 0 ? (HasSunkAll(player) ? Fleet : Sunk) : struck > 0 ? Hit : Miss;
            }

            attempt.Progress = _hits[player];
        }

        /// <summary>
        /// Nobody finishes before every fleet is placed.
        /// </summary>
        bool ISkillsRules.HasFinished(int player) => AllPlaced && HasSunkAll(player);

        bool ISkillsRules.IsDecided
        {
            get
            {
                if (!AllPlaced) return false;
                if (ComputerHasSunkAll) return true;
                for (var p = 0; p < Players; p++)
                    if (HasSunkAll(p)) return true;
                return false;
            }
        }

        int ISkillsRules.TargetOf(int player) => -1;

        // MORE HITS, THEN FEWER BALLS AS THE TIEBREAK.
        int ISkillsRules.Compare(int a, int b)
        {
            // b before a puts the higher hit count first in the order.
            var byHits = _hits[b].CompareTo(_hits[a]);
            return byHits != 0 ? byHits : _balls[a].CompareTo(_balls[b]);
        }

        string ISkillsRules.Feedback(int player, DistanceUnit unit)
        {
            var text = _hits[player] + (_hits[player] == 1 ? " hit in " : " hits in ")
                + _balls[player] + (_balls[player] == 1 ? " ball" : " balls")
                + "   ·   " + _sunk[player] + (_sunk[player] == 1 ? " ship sunk" : " ships sunk");
            if (_off[player] > 0) text += "   ·   " + _off[player] + " off the grid";
            return text;
        }

        // ── PLACEMENT ─────────────────────────────────────────────────────

        /// <summary>
        /// A random ship: 100 random attempts in any direction, then a scan — row by row, column by column,
        /// across before down — and only then "no room" is a fact.
        /// </summary>
        BattleshipShip PlaceAtRandom(Random random, int fleet, int length)
        {
            // 100 random tries, then an exhaustive scan, so a placement is always found whenever
            // any fits.
            for (var attempts = 0; attempts < 100; attempts++)
            {
                var across = random.Next(2) == 0;

                // random.Next's upper bound is exclusive.
                var column = random.Next(across ? BattleshipGrid.Columns - length + 1 : BattleshipGrid.Columns);
                var row = random.Next(across ? BattleshipGrid.Rows : BattleshipGrid.Rows - length + 1);

                var cells = Run(column, row, across, length);
                if (IsFree(fleet, cells)) return new BattleshipShip(fleet, cells);
            }

            for (var row = 0; row < BattleshipGrid.Rows; row++)
            for (var column = 0; column < BattleshipGrid.Columns; column++)
                foreach (var across in new[] { true, false })
                {
                    var fits = across ? column + length <= BattleshipGrid.Columns : row + length <= BattleshipGrid.Rows;
                    if (!fits) continue;

                    var cells = Run(column, row, across, length);
                    if (IsFree(fleet, cells)) return new BattleshipShip(fleet, cells);
                }

            // Not reachable with three short ships on a 5 by 6 grid, where every fleet's check is
            // its own.
            throw new InvalidOperationException("The grid has no room for a ship of " + length + ".");
        }

        private static int[] Run(int column, int row, bool across, int length)
        {
            var cells = new int[length];
            for (var p = 0; p < length; p++)
                cells[p] = across ? row * BattleshipGrid.Columns + column + p : (row + p) * BattleshipGrid.Columns + column;
            return cells;
        }

        private bool IsFree(int fleet, int[] cells)
        {
            // Ships of different fleets may share a square; ships of one fleet may not.
            foreach (var ship in _ships)
                if (ship.Fleet == fleet)
                    foreach (var cell in cells)
                        if (ship.Occupies(cell)) return false;
            return true;
        }
    }
}
