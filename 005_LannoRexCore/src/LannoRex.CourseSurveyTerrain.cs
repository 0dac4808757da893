using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>The measured heights: a regular grid of packed samples,
    /// south row first, <c>columns</c> by <c>rows</c>, where <c>rows</c>
    /// must equal <c>heights.Count</c>.</summary>
    public sealed class SurveyTerrain
    {
        public double west;
        public double south;
        /// <summary>Metres across one cell. Must be greater than zero.</summary>
        public double cellSize = 5;
        /// <summary>What one step of the packed samples is worth, in metres.</summary>
        public double unit = 0.01;
        public int columns;
        public int rows;
        /// <summary>The height the packed samples are offset from, in metres.</summary>
        public double baseHeight;
        /// <summary>The packed rows of samples, south row first.</summary>
        public List<string> heights = new List<string>();

        /// <summary>Refuses a grid too small to interpolate over or whose row
        /// count does not match.</summary>
        public bool IsUsable
        {
            // Two rows and two columns are the least that can be interpolated between. The row
            // count must equal the number of packed strings.
            get { return columns >= 2 && rows >= 2 && cellSize > 0 && unit > 0 && heights != null && heights.Count == rows; }
        }

        public static SurveyTerrain FromHeights(double west, double south, double cellSize, float[,] meters)
        {
            if (meters == null) throw new ArgumentNullException("meters");
            double baseHeight;
            SurveyTerrain terrain = new SurveyTerrain
            {
                west = west,
                south = south,
                cellSize = cellSize,
                columns = meters.GetLength(1),
                rows = meters.GetLength(0),
            };
            terrain.heights = SurveyHeights.Pack(meters, terrain.unit, out baseHeight);
            terrain.baseHeight = baseHeight;
            return terrain;
        }

        /// <summary>The grid back in metres, south row first.</summary>
        public float[,] ToHeights()
        {
            return SurveyHeights.Unpack(heights, rows, columns, baseHeight, unit);
        }
    }

    /// <summary>A finer height grid laid along one hole: its own origin, its
    /// own axis along the line of play, and samples packed the same way the
    /// terrain's are.</summary>
    public sealed class SurveyPatch
    {
        /// <summary>The hole the patch belongs to.</summary>
        public int hole;
        public string kind = string.Empty;
        public double originX;
        public double originY;
        /// <summary>The unit vector rows run along.</summary>
        public double axisX;
        public double axisY = 1;
        /// <summary>Metres across one cell.</summary>
        public double cellSize = 1;
        public int columns;
        public int rows;
        public double unit = 0.01;
        public double baseHeight;
        public List<string> heights = new List<string>();

        /// <summary>Refuses a grid too small to interpolate over, whose row
        /// count does not match or whose axis is not a unit vector.</summary>
        public bool IsUsable
        {
            get
            {
                // The axis may be off from unit length by less than 0.001 of squared length, which
                // allows for rounding after FromHeights normalises it.
                return columns >= 2 && rows >= 2 && cellSize > 0 && unit > 0 && heights != null && heights.Count == rows && Math.Abs(axisX * axisX + axisY * axisY - 1) < 0.001;
            }
        }

        public static SurveyPatch FromHeights(string kind, int hole, double originX, double originY, double axisX, double axisY, double cellSize, float[,] meters)
        {
            if (meters == null) throw new ArgumentNullException("meters");
            double length = Math.Sqrt(axisX * axisX + axisY * axisY);
            double baseHeight;
            SurveyPatch patch = new SurveyPatch
            {
                kind = kind ?? string.Empty,
                hole = hole,
                originX = originX,
                originY = originY,
                axisX = length > 1e-9 ? axisX / length : 0,
                axisY = length > 1e-9 ? axisY / length : 1,
                cellSize = cellSize,
                columns = meters.GetLength(1),
                rows = meters.GetLength(0),
            };
            patch.heights = SurveyHeights.Pack(meters, patch.unit, out baseHeight);
            patch.baseHeight = baseHeight;
            return patch;
        }

        /// <summary>The patch's grid back in metres, first row first.</summary>
        public float[,] ToHeights()
        {
            return SurveyHeights.Unpack(heights, rows, columns, baseHeight, unit);
        }


        /// <summary>A map position in the patch's own columns and rows.</summary>
        public void ToGrid(double mapX, double mapY, out double column, out double row)
        {
            double dx = mapX - originX;
            double dy = mapY - originY;
            // Columns run along the axis turned a quarter turn clockwise, (axisY, -axisX), and
            // rows run along the axis. With axis (0, 1) and cell size 1, a point 10 m east and 20
            // m north of the origin is column 10, row 20.
            column = (dx * axisY - dy * axisX) / cellSize;
            row = (dx * axisX + dy * axisY) / cellSize;
        }

        public void ToMap(double column, double row, out double mapX, out double mapY)
        {
            double x = column * cellSize;
            double y = row * cellSize;
            // This is the inverse of ToGrid. Column 10, row 20 with axis (0, 1) and cell size 1
            // gives back 10 m east and 20 m north of the origin.
            mapX = originX + x * axisY + y * axisX;
            mapY = originY - x * axisX + y * axisY;
        }
    }

    /// <summary>Tree cover in percent per cell, south row first: 0 means
    /// none, 100 that the whole cell is covered, and NaN that nobody surveyed
    /// the cell.</summary>
    public sealed class SurveyCanopy
    {
        public double west;
        public double south;
        /// <summary>Metres across one cell.</summary>
        public double cellSize = 20;
        public int columns;
        public int rows;
        /// <summary>The average cover of the surveyed cells.</summary>
        public double mean;
        /// <summary>The value the packed cover is offset from.</summary>
        public double baseCover;
        public List<string> cover = new List<string>();
        /// <summary>Refuses a grid too small to use or whose row count does
        /// not match.</summary>
        public bool IsUsable
        {
            get
            {
                // Unlike the height grids there is no unit to check, because cover is always
                // packed with a step of 1.
                return columns >= 2 && rows >= 2 && cellSize > 0 && cover != null && cover.Count == rows;
            }
        }
        public static SurveyCanopy FromCover(double west, double south, double cellSize, float[,] percent)
        {
            if (percent == null) throw new ArgumentNullException("percent");
            SurveyCanopy canopy = new SurveyCanopy
            {
                west = west,
                south = south,
                cellSize = cellSize,
                columns = percent.GetLength(1),
                rows = percent.GetLength(0),
            };
            double measured = 0;
            int valid = 0;
            foreach (float value in percent)
            {
                // The mean counts only surveyed cells within 0 to 100. NaN and out-of-range values
                // neither add to it nor count as cells. With no such cell the mean is 0.
                if (!float.IsNaN(value) && value >= 0 && value <= 100)
                {
                    measured += value;
                    valid++;
                }
            }
            canopy.mean = valid > 0 ? measured / valid : 0;
            double baseCover;
            // Cover is packed with a step of 1, so each sample holds a whole percent.
            canopy.cover = SurveyHeights.Pack(percent, 1, out baseCover);
            canopy.baseCover = baseCover;
            return canopy;
        }

        /// <summary>The grid back in percent, south row first.</summary>
        public float[,] ToCover()
        {
            return SurveyHeights.Unpack(cover, rows, columns, baseCover, 1);
        }

        /// <summary>The cover at a point relative to the survey's mean, at
        /// most 1; -1 outside the grid or where nothing was surveyed.</summary>
        public float RelativeAt(float[,] grid, double x, double y)
        {
            if (grid == null || rows < 1 || columns < 1) return -1;
            // Rounding picks the nearest cell, so cell centres lie at west plus column times cell
            // size.
            int column = (int)Math.Round((x - west) / cellSize);
            int row = (int)Math.Round((y - south) / cellSize);
            if (column < 0 || row < 0 || column >= columns || row >= rows) return -1;
            // Values outside 0 to 100 count as unsurveyed, the same as NaN.
            if (grid[row, column] < 0 || grid[row, column] > 100 || float.IsNaN(grid[row, column])) return -1;
            // The mean is held to at least 2. A survey with almost no cover then does not blow
            // small values up to the maximum.
            double surveyed = Math.Max(2, mean);
            // Cover equal to the mean gives 0.5. With a mean of 40, a cell at 20 gives 0.25, and
            // one at 80 or more gives 1.
            return (float)Math.Min(1, grid[row, column] / surveyed * 0.5);
        }

        /// <summary>The cover at a point in percent; -1 outside the grid or
        /// where nothing was surveyed.</summary>
        public float PercentAt(float[,] grid, double x, double y)
        {
            if (grid == null || rows < 1 || columns < 1) return -1;
            int column = (int)Math.Round((x - west) / cellSize);
            int row = (int)Math.Round((y - south) / cellSize);
            if (column < 0 || row < 0 || column >= columns || row >= rows) return -1;
            float value = grid[row, column];
            return value < 0 || value > 100 || float.IsNaN(value) ? -1 : value;
        }
    }
}
