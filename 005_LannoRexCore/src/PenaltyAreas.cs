using System;

namespace LannoRex.Core;

/// <summary>
/// The two kinds of penalty area a water hazard can be (Rules 17/18). Where the course's
/// mapping says nothing, the marking follows where the water sits: across the line of play
/// it is yellow, off the line it is red.
/// </summary>
public static class PenaltyAreas
{
    /// <summary>Tag value for a lateral (red) water hazard.</summary>
    public const string LateralTag = "lateral_water_hazard";

    /// <summary>Tag value for a standard (yellow) water hazard.</summary>
    public const string WaterHazardTag = "water_hazard";

    /// <summary>The mapping's own claim, if the tags make one.</summary>
    public static PenaltyAreaMarking? FromTags(string? tags)
    {
        // Only the first "golf" entry counts; a later duplicate key is never read, and a key with
        // an empty value reads as no claim.
        string? golf = TagValue(tags, "golf");

        if (string.Equals(golf, LateralTag, StringComparison.OrdinalIgnoreCase))
        {
            return PenaltyAreaMarking.Red;
        }

        // Any other golf value, or none, is no claim, so Of falls back to geometry.
        return string.Equals(golf, WaterHazardTag, StringComparison.OrdinalIgnoreCase) ? PenaltyAreaMarking.Yellow : null;
    }

    /// <summary>
    /// The marking of a penalty area: the mapping's own claim, else where it sits.
    /// </summary>
    public static PenaltyAreaMarking Of(string? tags, bool crossesLineOfPlay)
    {
        return FromTags(tags) ?? (crossesLineOfPlay ? PenaltyAreaMarking.Yellow : PenaltyAreaMarking.Red);
    }

    /// <summary>
    /// The marking a pond inherits from the hazard it sits in: a claim already there stands,
    /// the hazard's own claim wins otherwise, and no claim at all is nothing to carry.
    /// </summary>
    public static string? CarryMarking(string? pondTags, string? hazardTags)
    {
        // A pond that already has any golf value keeps its tags untouched, even one that is not a
        // water hazard tag.
        if (TagValue(pondTags, "golf") is not null)
        {
            return pondTags;
        }

        var claim = TagValue(hazardTags, "golf");
        if (claim is null)
        {
            return pondTags;
        }

        // The carried claim goes first so TagValue, which stops at the first match, reads it
        // before anything in the pond's own tags.
        return string.IsNullOrEmpty(pondTags) ? $"golf={claim}" : $"golf={claim};{pondTags}";
    }

    /// <summary>
    /// Whether a line properly cuts through a polygon's edge, or (for a closed polygon) has a
    /// vertex inside it. A grazing touch does not count.
    /// </summary>
    public static bool Crosses(double[]? line, double[]? water, bool closed)
    {
        // Fewer than four numbers is less than one segment or two vertices, so there is nothing to
        // cross.
        if (line is null || water is null || line.Length < 4 || water.Length < 4)
        {
            return false;
        }

        var edges = water.Length / 2;
        // An open polyline has one edge fewer than vertices; a closed ring's last edge wraps back
        // to vertex 0 through the modulo below.
        var edgeCount = closed ? edges : edges - 1;

        for (var a = 0; a + 3 < line.Length; a += 2)
        {
            var ax = line[a];
            var az = line[a + 1];
            var bx = line[a + 2];
            var bz = line[a + 3];

            for (var e = 0; e < edgeCount; e++)
            {
                var next = (e + 1) % edges;

                if (SegmentsMeet(
                        ax, az, bx, bz,
                        water[2 * e], water[(2 * e) + 1],
                        water[2 * next], water[(2 * next) + 1]))
                {
                    return true;
                }
            }
        }

        // The inside test needs a real area, so open lines and rings under three vertices stop
        // here.
        if (!closed || edges < 3)
        {
            return false;
        }

        // Entirely inside the water counts too.
        for (var a = 0; a + 1 < line.Length; a += 2)
        {
            if (Inside(water, line[a], line[a + 1]))
            {
                return true;
            }
        }

        return false;
    }

    private static string? TagValue(string? tags, string key)
    {
        if (string.IsNullOrEmpty(tags))
        {
            return null;
        }

        foreach (var part in tags.Split(';'))
        {
            var index = part.IndexOf('=');
            // Keys compare case-sensitively, while the values are matched case-insensitively by
            // the callers; "=x" with an empty key is skipped.
            if (index > 0 && string.Equals(part[..index].Trim(), key, StringComparison.Ordinal))
            {
                var value = part[(index + 1)..].Trim();
                return value.Length > 0 ? value : null;
            }
        }

        return null;
    }

    private static bool SegmentsMeet(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        var d1 = Side(cx, cy, dx, dy, ax, ay);
        var d2 = Side(cx, cy, dx, dy, bx, by);
        var d3 = Side(ax, ay, bx, by, cx, cy);
        var d4 = Side(ax, ay, bx, by, dx, dy);

        // Strict signs on all four tests: a segment ending exactly on the other line gives 0 and
        // does not count, which is how a grazing touch is ignored.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    private static double Side(double ax, double ay, double bx, double by, double px, double py)
    {
        // Cross product of (b - a) and (p - a): positive on one side of the line, negative on the
        // other, 0 on it.
        return ((bx - ax) * (py - ay)) - ((by - ay) * (px - ax));
    }

    private static bool Inside(double[] ring, double x, double z)
    {
        var inside = false;
        var count = ring.Length / 2;

        for (int current = 0, previous = count - 1; current < count; previous = current++)
        {
            var xi = ring[2 * current];
            var zi = ring[(2 * current) + 1];
            var xj = ring[2 * previous];
            var zj = ring[(2 * previous) + 1];
            // Even-odd ray cast towards +x. The first test makes zj - zi non-zero, so the division
            // is never by zero.
            if ((zi > z) != (zj > z) && x < ((xj - xi) * (z - zi) / (zj - zi)) + xi)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
