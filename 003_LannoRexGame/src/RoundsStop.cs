using System;

namespace LannoRex.Game;

/// <summary>
/// One item on Rounds and Compete, and for this purpose its identity is
/// where it sits: the filter chip with this index, a shot row or
/// session row with this index, or the footer button with this index. The
/// index means nothing outside its own zone.
/// </summary>
public readonly struct RoundsStop : IEquatable<RoundsStop>
{
    public static readonly RoundsStop Nowhere = new(RoundsZone.None, 0);

    public RoundsStop(RoundsZone zone, int index)
    {
        Zone = zone;
        // Negative indexes are raised to 0, and Nowhere always has index 0, so every none-zone
        // value is equal.
        Index = zone == RoundsZone.None ? 0 : Math.Max(0, index);
    }

    public RoundsZone Zone { get; }

    public int Index { get; }

    public static RoundsStop Chip(int index) => new(RoundsZone.Chips, index);
    public static RoundsStop Row(int index) => new(RoundsZone.Rows, index);
    public static RoundsStop Footer(int index) => new(RoundsZone.Footer, index);

    public bool Equals(RoundsStop other) => Zone == other.Zone && Index == other.Index;
    public override bool Equals(object obj) => obj is RoundsStop s && Equals(s);
    /// <summary>
    /// Zone and index both feed the hash, so the same index in another zone usually hashes apart.
    /// </summary>
    public override int GetHashCode() => ((int)Zone * 397) ^ Index;
    public override string ToString() => Zone == RoundsZone.None
        ? "nowhere"
        : Zone + " " + Index;
}
