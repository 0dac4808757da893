using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Turns the course's outlines into the ground that lies between and around them.
    ///
    /// This is worked out on a grid: every outline is drawn, the filled shapes are grown
    /// <see cref="Reach"/> yards in every direction and shrunk back in again, enclosed gaps are
    /// filled, pieces of added ground holding a block of buildings are left out, and what
    /// remains is traced round into outlines.
    /// </summary>
    public static class GroundBetweenHoles
    {
        /// <summary>
        /// How far past a feature's outline its ground reaches, in yards.
        /// </summary>
        public const double Reach = 40;

        /// <summary>
        /// The finest resolution the ground is worked out at, in yards. A larger extent gets
        /// larger cells, so the grid never holds more than <see cref="MostCells"/> cells.
        /// </summary>
        public const double CellSize = 4;

        /// <summary>
        /// How many buildings a connected piece of added ground has to hold before it is left
        /// out of the ground.
        /// </summary>
        public const int HousesInABlock = 4;

        /// <summary>
        /// The most cells the grid is allowed to have, by raising <see cref="CellSize"/> when the
        /// extent would need more.
        /// </summary>
        private const int MostCells = 1024 * 1024 * 2;

        /// <summary>
        /// Extra margin, in cells, taken off when the grown ground is shrunk back in.
        /// </summary>
        private const double Shrink = 1.5;

        private const int Overlap = 2;

        /// <summary>
        /// The tolerance, in cells, the traced outline is simplified with, so its grid steps
        /// don't show.
        /// </summary>
        private const double Smooth = 0.75;

        /// <summary>
        /// The outlines of the ground that lies between and around <paramref name="rings"/>, in
        /// the game's coordinates, leaving out pieces that hold a block of
        /// <paramref name="buildings"/>.
        /// </summary>
        public static List<double[]> Of(IList<double[]> rings, IList<double[]> buildings = null)
        {
            var result = new List<double[]>();
            if (rings == null || rings.Count == 0)
                return result;

            // The neighbourhood around every outline, plus the buffer: a feature with nothing
            // else in it still reaches Reach yards, so wherever it stands the grid has to be
            // wide and tall enough to show all of that.
            var west = double.MaxValue;
            var south = double.MaxValue;
            var east = double.MinValue;
            var north = double.MinValue;
            foreach (var ring in rings)
                for (int i = 0; ring != null && i + 1 < ring.Length; i += 2)
                {
                    west = Math.Min(west, ring[i]);
                    east = Math.Max(east, ring[i]);
                    south = Math.Min(south, ring[i + 1]);
                    north = Math.Max(north, ring[i + 1]);
                }
            // A ring with fewer than two points, or outlines that all lie on one line, give no
            // area to work on.
            if (!(east > west) || !(north > south))
                return result;

            // The margin used only to size the grid; it is worked out with the finest cell, so the
            // cell chosen below is never too small for it.
            var overlap = Reach + 6.5 * CellSize;
            var width = east - west + 2 * overlap;
            var height = north - south + 2 * overlap;

            // One cell per CellSize yards each way, but never so many of them in all that the
            // grid would have more than MostCells.
            var cell = Math.Max(CellSize, Math.Sqrt(width * height / MostCells));
            // The real margin follows the real cell size, so the grown ground plus a few cells of
            // slack always fits inside the grid.
            var reach = Reach + 6.5 * cell;

            var columns = (int)Math.Ceiling((east - west + 2 * reach) / cell);
            var rows = (int)Math.Ceiling((north - south + 2 * reach) / cell);
            var originWest = west - reach;
            var originSouth = south - reach;

            // First what is actually mapped, filled by cell centre.
            var mapped = new bool[columns * rows];
            foreach (var ring in rings)
                Fill(ring, mapped, originWest, originSouth, cell, columns, rows);

            // Then what lies within Reach of that: grown out, then shrunk back in again.
            var buffer = Reach / cell;
            // Squared distance, in cells, from each cell to the nearest mapped cell; compared with
            // buffer squared to avoid square roots.
            var nearness = GridDistance.Squared(mapped, columns, rows);
            var grown = new bool[columns * rows];
            for (int i = 0; i < grown.Length; i++)
                grown[i] = nearness[i] > buffer * buffer;
            var far = GridDistance.Squared(grown, columns, rows);

            // Shrinking back by slightly more than was grown keeps cell rounding from leaving a
            // rim of ground round lone features.
            var grow = buffer + Shrink;
            var ground = new bool[columns * rows];
            for (int i = 0; i < ground.Length; i++)
                ground[i] = mapped[i] || far[i] > grow * grow;

            // The whole grid is the box, so only gaps enclosed on every side are filled.
            var filled = FillHoles(ground, columns, rows, 0, 0, columns - 1, rows - 1);

            // What was added, on top of the outlines themselves, less any piece of it that
            // holds a block of buildings.
            var added = new bool[columns * rows];
            for (int i = 0; i < added.Length; i++)
                added[i] = filled[i] && !mapped[i];
            // Returns nothing at all when every added piece was left out or nothing was added.
            if (!LeaveOutBlocksOfHouses(added, filled, buildings,
                originWest, originSouth, cell, columns, rows))
                return result;

            // Pieces are the filled cells within two cells of added ground, so the traced outlines
            // overlap the mapped features slightly instead of leaving a seam along them.
            var distance = GridDistance.Squared(added, columns, rows);
            var piece = new bool[columns * rows];
            for (int i = 0; i < piece.Length; i++)
                piece[i] = filled[i] && distance[i] <= 4f;
            var component = new int[columns * rows];
            var pending = new Stack<int>();
            var label = 0;

            void Visit(int next)
            {
                if (piece[next] && component[next] == 0)
                {
                    component[next] = label;
                    pending.Push(next);
                }
            }

            // Each unlabelled cell starts a new piece; its bounding box is gathered so Trace only
            // works over that box.
            for (int start = 0; start < piece.Length; start++)
            {
                if (!piece[start] || component[start] != 0)
                    continue;

                var left = columns;
                var right = -1;
                var bottom = rows;
                var top = -1;
                component[start] = ++label;
                pending.Push(start);
                while (pending.Count > 0)
                {
                    var index = pending.Pop();
                    var column = index % columns;
                    var row = index / columns;

                    left = Math.Min(left, column);
                    right = Math.Max(right, column);
                    bottom = Math.Min(bottom, row);
                    top = Math.Max(top, row);

                    if (column > 0)
                        Visit(index - 1);
                    if (column + 1 < columns)
                        Visit(index + 1);
                    if (row > 0)
                        Visit(index - columns);
                    if (row + 1 < rows)
                        Visit(index + columns);
                }

                var ring = Trace(component, label, columns, rows, left, bottom, right, top,
                    originWest, originSouth, cell);
                if (ring != null)
                    result.Add(ring);
            }

            return result;
        }

        /// <summary>
        /// Takes out of <paramref name="added"/>, and out of <paramref name="ground"/> with it,
        /// every connected piece of added ground in which the centres of at least
        /// <see cref="HousesInABlock"/> buildings lie. Returns whether any added ground is left.
        /// </summary>
        private static bool LeaveOutBlocksOfHouses(bool[] added, bool[] ground,
            IList<double[]> buildings, double west, double south, double cell,
            int columns, int rows)
        {
            var count = added.Length;
            var piece = new int[count];
            // Entry 0 stands for cells in no piece, so its count stays zero and those cells are
            // never taken out.
            var houses = new List<int> { 0 };

            // With fewer buildings than a block, or none, no piece can reach the count and nothing
            // is labelled.
            if (buildings != null && buildings.Count >= HousesInABlock)
            {
                void Visit(int next, Stack<int> pending, int label)
                {
                    if (added[next] && piece[next] == 0)
                    {
                        piece[next] = label;
                        pending.Push(next);
                    }
                }

                var pending = new Stack<int>();
                for (var start = 0; start < count; start++)
                    if (added[start] && piece[start] == 0)
                    {
                        houses.Add(0);
                        var label = houses.Count - 1;
                        piece[start] = label;
                        pending.Push(start);

                        while (pending.Count > 0)
                        {
                            var index = pending.Pop();
                            var column = index % columns;
                            var row = index / columns;
                            if (column > 0) Visit(index - 1, pending, label);
                            if (column + 1 < columns) Visit(index + 1, pending, label);
                            if (row > 0) Visit(index - columns, pending, label);
                            if (row + 1 < rows) Visit(index + columns, pending, label);
                        }
                    }

                foreach (var building in buildings)
                {
                    // Buildings with fewer than three corners are skipped.
                    if (building == null || building.Length < 3 * 2)
                        continue;
                    double wx = 0, wy = 0;
                    var corners = building.Length / 2;
                    for (var i = 0; i < corners; i++)
                    {
                        wx += building[2 * i];
                        wy += building[2 * i + 1];
                    }

                    // The building's centre is the plain average of its corners; one that falls
                    // outside the grid counts for no piece.
                    var column = (int)Math.Floor((wx / corners - west) / cell);
                    var row = (int)Math.Floor((wy / corners - south) / cell);
                    if (column < 0 || row < 0 || column >= columns || row >= rows)
                        continue;

                    var label = piece[row * columns + column];
                    if (label != 0)
                        houses[label]++;
                }
            }

            var anyLeft = false;
            for (var i = 0; i < count; i++)
            {
                // Cells that were not added, or belong to no piece, are never removed from the
                // ground.
                if (added[i] && houses[piece[i]] >= HousesInABlock)
                    added[i] = ground[i] = false;
                anyLeft = anyLeft || added[i];
            }
            return anyLeft;
        }

        /// <summary>
        /// Fills the cells of <paramref name="grid"/> whose centre lies inside
        /// <paramref name="ring"/>, one row of centres at a time.
        /// </summary>
        private static void Fill(double[] ring, bool[] grid, double west, double south,
            double cell, int columns, int rows)
        {
            if (ring == null || ring.Length < 3 * 2)
                return;

            var corners = ring.Length / 2;
            var ringSouth = double.MaxValue;
            var ringNorth = double.MinValue;
            for (var i = 0; i < corners; i++)
            {
                ringSouth = Math.Min(ringSouth, ring[2 * i + 1]);
                ringNorth = Math.Max(ringNorth, ring[2 * i + 1]);
            }

            // Only the rows whose centres lie between the outline's lowest and highest point
            // can be inside it.
            var firstRow = Math.Max(0, (int)Math.Floor((ringSouth - south) / cell - 0.5));
            var lastRow = Math.Min(rows - 1, (int)Math.Ceiling((ringNorth - south) / cell - 0.5));

            var crossings = new List<double>();
            for (var row = firstRow; row <= lastRow; row++)
            {
                var centreSouth = south + (row + 0.5) * cell;
                crossings.Clear();

                for (int i = 0, previous = corners - 1; i < corners; previous = i++)
                {
                    var aSouth = ring[2 * i + 1];
                    var bSouth = ring[2 * previous + 1];

                    // An edge counts only where one end lies above the centre line and the other
                    // does not, which also skips horizontal edges.
                    if ((aSouth > centreSouth) == (bSouth > centreSouth))
                        continue;

                    // Where the centre line crosses the edge, by linear interpolation; the
                    // differing sides guarantee a non-zero divisor.
                    crossings.Add(ring[2 * i] + (ring[2 * previous] - ring[2 * i]) *
                        (centreSouth - aSouth) / (bSouth - aSouth));
                }
                crossings.Sort();

                // Sorted crossings pair up as entry and exit, the even-odd rule, so a trailing
                // unpaired crossing is ignored.
                for (var i = 0; i + 1 < crossings.Count; i += 2)
                {
                    // Inside from the first cell whose centre lies at or after the crossing,
                    // until the last whose is at or before the other.
                    var firstColumn = Math.Max(0,
                        (int)Math.Ceiling((crossings[i] - west) / cell - 0.5));
                    var lastColumn = Math.Min(columns - 1,
                        (int)Math.Floor((crossings[i + 1] - west) / cell - 0.5));

                    for (var column = firstColumn; column <= lastColumn; column++)
                        grid[row * columns + column] = true;
                }
            }
        }

        /// <summary>
        /// <paramref name="mask"/> with, inside the box
        /// <paramref name="c0"/>..<paramref name="c1"/>, <paramref name="r0"/>..<paramref name="r1"/>,
        /// every unmarked cell filled in that cannot be reached from the box's border without
        /// crossing a marked cell.
        /// </summary>
        private static bool[] FillHoles(bool[] mask, int columns, int rows,
            int c0, int r0, int c1, int r1)
        {
            var filled = new bool[mask.Length];
            var outside = new bool[mask.Length];
            var pending = new Stack<int>();

            for (var row = r0; row <= r1; row++)
                for (var column = c0; column <= c1; column++)
                {
                    var index = row * columns + column;
                    // Every unmarked border cell seeds the flood from outside.
                    if ((row == r0 || row == r1 || column == c0 || column == c1) &&
                        !mask[index] && !outside[index])
                    {
                        outside[index] = true;
                        pending.Push(index);
                    }
                }

            void Visit(int next)
            {
                if (!mask[next] && !outside[next])
                {
                    outside[next] = true;
                    pending.Push(next);
                }
            }

            while (pending.Count > 0)
            {
                var index = pending.Pop();
                var column = index % columns;
                var row = index / columns;
                if (column > c0) Visit(index - 1);
                if (column < c1) Visit(index + 1);
                if (row > r0) Visit(index - columns);
                if (row < r1) Visit(index + columns);
            }

            for (var row = r0; row <= r1; row++)
                for (var column = c0; column <= c1; column++)
                {
                    var index = row * columns + column;
                    // Cells outside the box stay unfilled in the result.
                    filled[index] = mask[index] || !outside[index];
                }

            return filled;
        }

        /// <summary>
        /// The simplified outer outline of the cells labelled <paramref name="label"/>, which all
        /// lie in the box <paramref name="c0"/>..<paramref name="c1"/>,
        /// <paramref name="r0"/>..<paramref name="r1"/>, or null if none can be traced.
        /// </summary>
        private static double[] Trace(int[] component, int label, int columns, int rows,
            int c0, int r0, int c1, int r1, double west, double south, double cell)
        {
            // A one-cell empty margin on every side, so the shape never touches the edge and its
            // outer boundary is always closed.
            var outlineColumns = c1 - c0 + 3;
            var outlineRows = r1 - r0 + 3;
            var mask = new bool[outlineColumns * outlineRows];
            for (var row = r0; row <= r1; row++)
                for (var column = c0; column <= c1; column++)
                    mask[(row - r0 + 1) * outlineColumns + (column - c0 + 1)] =
                        component[row * columns + column] == label;
            // Filling holes first means only the outer boundary produces edges, so a single loop
            // is walked.
            mask = FillHoles(mask, outlineColumns, outlineRows, 0, 0,
                outlineColumns - 1, outlineRows - 1);

            // Each boundary edge, keyed by the corner it starts at, walking round the shape.
            var corners = outlineColumns + 1;
            var edgeAt = new Dictionary<int, int>();
            int start = -1;

            bool In(int column, int row) => column >= 0 && row >= 0 &&
                column < outlineColumns && row < outlineRows && mask[row * outlineColumns + column];

            for (var row = 0; row < outlineRows; row++)
                for (var column = 0; column < outlineColumns; column++)
                {
                    if (!mask[row * outlineColumns + column])
                        continue;
                    // Corners are indexed on a grid one wider than the cells; each boundary edge
                    // runs counter-clockwise around the filled cell.
                    var corner = row * corners + column;
                    var right = corner + 1;
                    var topRight = corner + corners;
                    var top = topRight + 1;

                    if (!In(column, row - 1)) edgeAt[corner] = right;
                    if (!In(column + 1, row)) edgeAt[right] = top;
                    if (!In(column, row + 1)) edgeAt[top] = topRight;
                    if (!In(column - 1, row)) edgeAt[topRight] = corner;
                    // The first cell scanned has an empty cell below it, so its lower-left corner
                    // lies on the outer boundary.
                    if (start < 0 && !In(column, row - 1))
                        start = corner;
                }

            if (start < 0)
                return null;

            var outline = new List<double>();
            var current = start;
            var steps = 0;
            int? headingColumn = null;
            int? headingRow = null;
            do
            {
                // Stops with null if the walk breaks off or runs longer than there are edges,
                // instead of looping forever.
                if (!edgeAt.TryGetValue(current, out var following) || ++steps > edgeAt.Count + 1)
                    return null;

                var dColumn = following % corners - current % corners;
                var dRow = following / corners - current / corners;

                // A corner is only recorded where the outline turns.
                if (dColumn != headingColumn || dRow != headingRow)
                {
                    // Corners are converted back to game coordinates, allowing for the one-cell
                    // margin.
                    outline.Add(west + (c0 - 1 + current % corners) * cell);
                    outline.Add(south + (r0 - 1 + current / corners) * cell);
                    headingColumn = dColumn;
                    headingRow = dRow;
                }
                current = following;
            }
            while (current != start);

            if (outline.Count < 3 * 2)
                return null;

            // Simplifying by three quarters of a cell removes the staircase without moving the
            // outline more than a cell.
            var ring = Planar.Simplify(outline.ToArray(), Smooth * cell, true);
            return ring.Length >= 3 * 2 ? ring : null;
        }
    }
}
