/*
 * Tells which points and grid samples of a survey's terrain lie at or below its sea level plus a
 * margin. For builds one instance per terrain object and caches it in a weak table tied to that
 * object. It rebuilds only when the height list, the level or the grid's geometry differs from
 * what the cached sea was made from. The constructor flattens the terrain's row-by-column grid
 * into a row-major array: Covers interpolates over it and CoversSample reads it directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LannoRex.Core
{
    /// <summary>Which ground is low enough to be open water.</summary>
    public sealed class SurveySea
    {
        /// <summary>How far above the water level still reads as water.</summary>
        public const double Margin = 0.3;

        private readonly float[] _heights;
        private readonly double _top;
        private readonly List<string> _madeFrom;
        private readonly double _level;
        private readonly double _base;
        private readonly double _unit;

        private SurveySea(SurveyTerrain terrain, double level)
        {
            West = terrain.west;
            South = terrain.south;
            CellSize = terrain.cellSize;
            Columns = terrain.columns;
            Rows = terrain.rows;
            _level = level;
            _base = terrain.baseHeight;
            _unit = terrain.unit;
            // Precomputed threshold: with a level of 2.0, ground at or below 2.3 is water.
            _top = level + Margin;
            _madeFrom = terrain.heights;
            float[,] grid = terrain.ToHeights();
            _heights = new float[Columns * Rows];
            for (int row = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++)
                {
                    // Row-major layout: with 4 columns, row 1 and column 2 land at index 6.
                    _heights[row * Columns + column] = grid[row, column];
                }
            }
        }

        public double West { get; }
        public double South { get; }
        public double CellSize { get; }
        public int Columns { get; }
        public int Rows { get; }

        /// <summary>The water in a survey, or null when it has none.</summary>
        public static SurveySea For(CourseSurvey survey)
        {
            if (survey == null || !survey.seaLevel.HasValue || survey.terrain == null || !survey.terrain.IsUsable)
            {
                return null;
            }
            double level = survey.seaLevel.Value;
            if (Double.IsNaN(level) || Double.IsInfinity(level)) { return null; }
            SurveyTerrain terrain = survey.terrain;
            // GetValue makes the holder once per terrain object, and the entry goes away when the
            // terrain is collected.
            Kept kept = s_kept.GetValue(terrain, delegate { return new Kept(); });
            SurveySea sea = kept.Sea;
            // Rebuilt when nothing is cached yet or MadeFrom reports different inputs.
            if (sea == null || !sea.MadeFrom(terrain, level))
            {
                sea = new SurveySea(terrain, level);
                kept.Sea = sea;
            }
            return sea;
        }

        /// <summary>Whether a point is over the water, by the height interpolated between the four corners of its cell.
        /// Outside the grid, never.</summary>
        public bool Covers(double x, double y)
        {
            // A NaN height makes the comparison false, so points off the grid never count as
            // water.
            return HeightAt(x, y) <= _top;
        }

        /// <summary>The ground at a point, bilinearly between the four corners of its cell; NaN outside the grid.</summary>
        private double HeightAt(double x, double y)
        {
            double fx = (x - West) / CellSize;
            double fy = (y - South) / CellSize;
            // Written as a negation so NaN coordinates also fall outside.
            if (!(fx >= 0 && fy >= 0 && fx <= Columns - 1 && fy <= Rows - 1)) { return Double.NaN; }
            // Clamping to the second-last index keeps a point on the far edge in the last cell.
            // With 5 columns and fx 4, column is 3 and dx is 1.
            int column = Math.Max(0, Math.Min((int)fx, Columns - 2));
            int row = Math.Max(0, Math.Min((int)fy, Rows - 2));
            double dx = fx - column;
            double dy = fy - row;
            int west = row * Columns + column;
            // With a single column or row, the neighbour falls back to the same sample, so
            // indexing stays inside the array.
            int east = west + (Columns > 1 ? 1 : 0);
            int north = west + (Rows > 1 ? Columns : 0);
            double low = _heights[west] + (_heights[east] - _heights[west]) * dx;
            double high = _heights[north] + (_heights[north + (Columns > 1 ? 1 : 0)] - _heights[north]) * dx;
            return low + (high - low) * dy;
        }

        public bool CoversSample(int column, int row)
        {
            return column >= 0 && row >= 0 && column < Columns && row < Rows
                && _heights[row * Columns + column] <= _top;
        }

        private bool MadeFrom(SurveyTerrain terrain, double level)
        {
            // The height list is compared by reference, and every other input by value.
            return ReferenceEquals(_madeFrom, terrain.heights) && _level == level
                && _base == terrain.baseHeight && _unit == terrain.unit
                && Columns == terrain.columns && Rows == terrain.rows
                && West == terrain.west && South == terrain.south && CellSize == terrain.cellSize;
        }

        /// <summary>One cached sea per terrain, dropped along with it.</summary>
        private static readonly ConditionalWeakTable<SurveyTerrain, Kept> s_kept = new ConditionalWeakTable<SurveyTerrain, Kept>();

        private sealed class Kept
        {
            /// <summary>
            /// Volatile so one thread sees a sea stored by another. Two threads can both build one,
            /// and the last one stored wins.
            /// </summary>
            public volatile SurveySea Sea;
        }
    }
}
