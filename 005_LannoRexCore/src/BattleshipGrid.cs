using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>
    /// BATTLESHIP's fleet grid.
    /// 
    /// The grid starts at the near edge, a quarter of your distance from the flag, and runs away from
    /// you: five columns across the flag line and six rows deep.  Every measure is a share of the flag
    /// distance, so the grid grows and shrinks with the shot.
    /// 
    /// Cells are numbered 0–29 row by row: row 0 is the nearest, and columns A–E run left to right.
    /// </summary>
    public static class BattleshipGrid
    {
        /// <summary>Five across: A–E.</summary>
        public const int Columns = 5;

        /// <summary>Six deep — away from the player.</summary>
        public const int Rows = 6;

        public const int Cells = Columns * Rows;

        /// <summary>
        /// Where the grid starts, as a share of the flag distance: short of it there is no grid.
        /// Held as a coefficient, not as yards, so the grid follows the mat's distance.
        /// </summary>
        public const double NearShare = 0.25;

        /// <summary>Each column's width, as a share of the flag distance.</summary>
        public const double ColumnShare = 0.075;

        /// <summary>Each row's depth, as a share of the flag distance.</summary>
        public const double RowShare = 0.125;

        public static double NearEdge(double flagDistanceMeters) => flagDistanceMeters * NearShare;
        public static double ColumnWidth(double flagDistanceMeters) => flagDistanceMeters * ColumnShare;
        public static double RowDepth(double flagDistanceMeters) => flagDistanceMeters * RowShare;

        /// <summary>
        /// The fleet square an offset lands in, or -1 off the grid.
        /// 
        /// This takes the geometry as numbers, so a test is this function on its own, with no mat at all.
        /// </summary>
        public static int Cell(double flagDistanceMeters, double alongMeters, double acrossMeters)
        {
            // A flag distance of zero or less would make every width zero or negative, and NaN or
            // infinity would survive the range checks below, so all of these read as off the grid.
            if (flagDistanceMeters <= 0.0 ||
                double.IsNaN(alongMeters) || double.IsNaN(acrossMeters) ||
                double.IsInfinity(alongMeters) || double.IsInfinity(acrossMeters)) return -1;

            // Short of the near edge there is no row yet.
            var row = (alongMeters - NearEdge(flagDistanceMeters)) / RowDepth(flagDistanceMeters);

            // Across the flag: the flag line runs down the middle of column C.
            var column = acrossMeters / ColumnWidth(flagDistanceMeters) + 2.5;

            // The check runs on the fractional values before truncation, so a row of -0.5 is
            // rejected rather than cast to 0.
            if (row < 0.0 || row >= Rows || column < 0.0 || column >= Columns) return -1;

            // Example: at 100 m the near edge is 25, rows are 12.5 deep and columns 7.5 wide;
            // along 40, across -5 gives row 1.2 and column 1.83, so cell 1*5+1 = 6, named B2.
            return (int)row * Columns + (int)column;
        }

        /// <summary>0–4, LEFT to RIGHT.</summary>
        public static int Column(int cell) => cell % Columns;

        /// <summary>0–5, NEAREST TO FARTHEST.</summary>
        public static int Row(int cell) => cell / Columns;

        /// <summary>The centre of a cell, as the same offsets the grid reads a shot with.</summary>
        public static void Center(double flagDistanceMeters, int cell,
            out double alongMeters, out double acrossMeters)
        {
            // The -2.5 undoes the +2.5 in Cell, so a centre fed back into Cell returns the same
            // cell.
            alongMeters = NearEdge(flagDistanceMeters) + (Row(cell) + 0.5) * RowDepth(flagDistanceMeters);
            acrossMeters = (Column(cell) + 0.5 - 2.5) * ColumnWidth(flagDistanceMeters);
        }

        /// <summary>
        /// A cell's name — its column letter and row number, A1 nearest on the left, E6 farthest on the
        /// right; empty off the grid.
        /// </summary>
        public static string Name(int cell)
        {
            // Every width and depth is a fixed share of the flag distance, so a cell's name does
            // not change with it.
            if (cell < 0 || cell >= Cells) return "";

            return ((char)('A' + Column(cell))) + (Row(cell) + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
