using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LannoRex.Core
{
    /// <summary>Height grids are stored as space-separated rows of whole steps above a whole-metre base height,
    /// so the save file stays small.</summary>
    public static class SurveyHeights
    {
        /// <summary>Packs metre heights into rows of quantised steps above a whole-metre base height (the
        /// lowest point, floored). The base is returned so it can be written into the save.</summary>
        public static List<string> Pack(float[,] meters, double unit, out double baseHeight)
        {
            // An empty grid never lowers min below float.MaxValue, so the base height falls back
            // to 0 instead of flooring that value.
            int rows = meters.GetLength(0), columns = meters.GetLength(1);
            float min = float.MaxValue;
            foreach (float value in meters) min = Math.Min(min, value);
            // Flooring the minimum keeps every step zero or above. For example, a lowest point of
            // 12.34 m gives a base of 12.
            baseHeight = rows * columns > 0 ? Math.Floor(min) : 0;
            var packed = new List<string>(rows);
            var builder = new StringBuilder(columns * 5);
            for (int row = 0; row < rows; row++)
            {
                builder.Length = 0;
                for (int column = 0; column < columns; column++)
                {
                    if (column > 0) builder.Append(' ');
                    // Each value is (height - base) / unit, rounded half to even by Math.Round.
                    // For example, 13.27 m with base 12 and unit 0.1 gives 12.7, which is stored
                    // as 13.
                    builder.Append(((long)Math.Round((meters[row, column] - baseHeight) / unit)).ToString(CultureInfo.InvariantCulture));
                }
                packed.Add(builder.ToString());
            }
            return packed;
        }

        /// <summary>
        /// Reverses Pack given the same base and unit. A negative row or column count gives an
        /// empty grid. Missing rows are filled with the base height, and values beyond the column
        /// count are ignored.
        /// </summary>
        public static float[,] Unpack(List<string> heights, int rows, int columns, double baseHeight, double unit)
        {
            var result = new float[Math.Max(rows, 0), Math.Max(columns, 0)];
            for (int row = 0; row < rows; row++)
            {
                string text = heights != null && row < heights.Count ? heights[row] : null;
                int column = 0;
                // Last parsed value, so a truncated row repeats its neighbour instead of snapping to base height.
                float last = (float)baseHeight;
                if (!string.IsNullOrEmpty(text))
                {
                    int i = 0;
                    while (i < text.Length && column < columns)
                    {
                        while (i < text.Length && text[i] == ' ') i++;
                        if (i >= text.Length) break;
                        // A lone '-' with no digits reads as 0.
                        bool negative = text[i] == '-';
                        if (negative) i++;
                        long value = 0;
                        while (i < text.Length && text[i] >= '0' && text[i] <= '9') { value = value * 10 + (text[i] - '0'); i++; }
                        // Skips one non-digit, non-space character so the scan always moves
                        // forward.
                        if (i < text.Length && text[i] != ' ') i++;
                        last = (float)(baseHeight + (negative ? -value : value) * unit);
                        result[row, column] = last;
                        column++;
                    }
                }
                while (column < columns) result[row, column++] = last;
            }
            return result;
        }
    }
}
