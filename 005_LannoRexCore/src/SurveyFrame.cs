namespace LannoRex.Core;

/// <summary>
/// The survey editor's plane frame: a square top-down view of the survey plane, rotated so the
/// play line runs along local z (up the page), and fitted to the line and to everything else
/// the editor has to show.
/// </summary>
public readonly struct SurveyFrame
{
    public const double Margin = 95, MinSize = 320, MaxSize = 1100;
    public readonly double CenterX, CenterY, AxisX, AxisY, Size;

    public SurveyFrame(double centerX, double centerY, double axisX, double axisY, double size)
    {
        var length = System.Math.Sqrt(axisX * axisX + axisY * axisY);
        if (length < 1e-9)
        {
            // Degenerate axis: the standard plane view (local z along raw y).
            axisX = 0; axisY = 1; length = 1;
        }
        CenterX = centerX; CenterY = centerY;
        AxisX = axisX / length; AxisY = axisY / length;
        Size = size;
    }

    public void ToLocal(double mapX, double mapY, out double x, out double z)
    {
        var rx = mapX - CenterX;
        var ry = mapY - CenterY;
        // Local x is the right-hand perpendicular of the axis and z runs along it, both shifted so
        // the centre is at Size/2.
        x = rx * AxisY - ry * AxisX + Size * 0.5;
        z = rx * AxisX + ry * AxisY + Size * 0.5;
    }

    public void ToMap(double x, double z, out double mapX, out double mapY)
    {
        var rx = x - Size * 0.5;
        var rz = z - Size * 0.5;
        // The exact inverse of ToLocal, which holds because the axis is of unit length.
        mapX = CenterX + rx * AxisY + rz * AxisX;
        mapY = CenterY - rx * AxisX + rz * AxisY;
    }

    /// <summary>
    /// Fit the plan to the play line and every other point set given: the long axis follows the
    /// line's bearing from its first point to its last, the frame covers the extent of all the
    /// points along and across that axis plus a margin on each side, and its size is clamped
    /// between the minimum and maximum. A line too short or too degenerate to give a bearing
    /// falls back to the standard view.
    /// </summary>
    public static SurveyFrame For(double[] line, params double[][] alsoInside)
    {
        // No line gives the standard view, centred at the origin with the minimum size.
        if (line is null || line.Length < 4) return new SurveyFrame(0, 0, 0, 1, MinSize);
        var last = line.Length - 2;
        var axisX = line[last] - line[0];
        var axisY = line[last + 1] - line[1];
        var bearingLength = System.Math.Sqrt(axisX * axisX + axisY * axisY);
        if (bearingLength < 1e-6) { axisX = 0; axisY = 1; bearingLength = 1; }
        axisX /= bearingLength;
        axisY /= bearingLength;
        // Starting the bounds at 0 always keeps the line's first point in the frame.
        double minAlong = 0, maxAlong = 0, minAcross = 0, maxAcross = 0;
        void Include(double[] points)
        {
            if (points is null) return;
            for (int index = 0; index + 1 < points.Length; index += 2)
            {
                var dx = points[index] - line[0];
                var dy = points[index + 1] - line[1];
                var along = dx * axisX + dy * axisY;
                // Across is positive to the right of the axis, matching local x in ToLocal.
                var across = dx * axisY - dy * axisX;
                minAlong = System.Math.Min(minAlong, along); maxAlong = System.Math.Max(maxAlong, along);
                minAcross = System.Math.Min(minAcross, across); maxAcross = System.Math.Max(maxAcross, across);
            }
        }
        Include(line);
        if (alsoInside != null)
            foreach (var inside in alsoInside) Include(inside);
        // The frame is square: the larger of the two spans plus 95 m on each side, then clamped to
        // 320–1100 m.
        var extent = System.Math.Max(maxAlong - minAlong, maxAcross - minAcross) + 2 * Margin;
        extent = System.Math.Max(MinSize, System.Math.Min(MaxSize, extent));
        var centerAlong = 0.5 * (minAlong + maxAlong);
        var centerAcross = 0.5 * (minAcross + maxAcross);
        // The extent centre is mapped back from along/across to map coordinates, the inverse of
        // Include's projection.
        return new SurveyFrame(line[0] + centerAlong * axisX + centerAcross * axisY,
                               line[1] + centerAlong * axisY - centerAcross * axisX,
                               axisX, axisY, extent);
    }
}
