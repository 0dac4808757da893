using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Core;

/// <summary>The kinds of hole ranges a round can cover.</summary>
public enum RoundHolesKind
{
    All,
    Front,
    Back,
    One,
}

/// <summary>
/// Which holes a play plays: the whole course, the front or back nine of an 18-hole
/// course, or a single practice hole. Pure course data: no round, no player, no world.
/// </summary>
public readonly struct RoundHoles : IEquatable<RoundHoles>
{
    /// <summary>Holes in a nine.</summary>
    public const int Nine = 9;

    /// <summary>Holes in a full round.</summary>
    public const int Eighteen = 18;

    /// <summary>The highest hole number a practice range may name.</summary>
    public const int MostHoles = 36;

    private RoundHoles(RoundHolesKind kind, int first, int last, int courseHoles)
    {
        Kind = kind;
        First = first;
        Last = last;
        CourseHoles = courseHoles;
    }

    public RoundHolesKind Kind { get; }

    /// <summary>First hole index played.</summary>
    public int First { get; }

    /// <summary>Last hole index played, inclusive.</summary>
    public int Last { get; }

    /// <summary>How many holes the course has in all.</summary>
    public int CourseHoles { get; }

    /// <summary>How many holes this range plays; 0 on an empty course.</summary>
    public int Count => CourseHoles <= 0 ? 0 : Last - First + 1;

    /// <summary>Whether this range is the whole course.</summary>
    public bool IsWholeCourse => Kind == RoundHolesKind.All;

    /// <summary>Whether this is a practice run: one chosen hole.</summary>
    public bool IsPractice => Kind == RoundHolesKind.One;

    /// <summary>Whether a hole index (0-based) is played at all.</summary>
    public bool Contains(int hole) => CourseHoles > 0 && hole >= First && hole <= Last;

    /// <summary>Whether a hole is at or past the range's last hole.</summary>
    public bool IsLast(int hole) => hole >= Last;

    /// <summary>The range's wire token: <c>all</c>, <c>front</c>, <c>back</c> or
    /// <c>one:N</c> with N 1-based; see <see cref="TryParse"/>.</summary>
    public string Word => Kind switch
    {
        RoundHolesKind.Front => "front",
        RoundHolesKind.Back => "back",
        RoundHolesKind.One => "one:" + (First + 1).ToString(CultureInfo.InvariantCulture),
        _ => "all",
    };

    /// <summary>Par of the holes this range plays.</summary>
    public int ParOn(CourseSpec? course)
    {
        var par = 0;
        // Negative First is clamped to 0, and holes past the course's list are skipped; missing
        // holes add 0.
        for (var hole = Math.Max(0, First); course?.holes is not null && hole <= Last && hole < course.holes.Count; hole++)
        {
            par += course.holes[hole]?.par ?? 0;
        }

        return par;
    }

    /// <summary>The hole to play after <paramref name="hole"/> in this range; -1 at the end.</summary>
    public int Next(int hole)
    {
        if (CourseHoles <= 0 || hole >= Last)
        {
            return -1;
        }

        // Before the range, play jumps to the first hole; inside it, play moves on one.
        return hole < First ? First : hole + 1;
    }

    /// <summary>A practice run moves on to the following hole (wrapping around the course);
    /// every other range stays as it is.</summary>
    public RoundHoles OneAfter()
    {
        // Wraps: the last hole's next is hole 0.
        return IsPractice && CourseHoles > 0 ? One((First + 1) % CourseHoles, CourseHoles) : this;
    }

    /// <summary>Whether the round ends at <paramref name="hole"/>; a practice run never does.</summary>
    public bool EndsRoundAt(int hole)
    {
        return !IsPractice && IsLast(hole);
    }

    /// <summary>Whether a round is still unfinished at <paramref name="hole"/>: never for a
    /// practice run, otherwise until the card is up on the last hole.</summary>
    public bool UnfinishedAt(int hole, bool cardUp)
    {
        // Without a card, even the last hole counts as unfinished.
        return !IsPractice && (!cardUp || !IsLast(hole));
    }

    /// <summary>
    /// Every hole of the course, and the fallback whenever a range does not fit the number
    /// of holes.
    /// </summary>
    public static RoundHoles All(int holes)
    {
        var count = Math.Max(0, holes);
        // With zero holes Last is -1, so Count, Contains and Span treat the range as empty.
        return new RoundHoles(RoundHolesKind.All, 0, count - 1, count);
    }

    /// <summary>The course's first nine: 18-hole courses only (<see cref="All"/> otherwise).</summary>
    public static RoundHoles Front(int holes)
    {
        return Offers(RoundHolesKind.Front, holes)
            ? new RoundHoles(RoundHolesKind.Front, 0, 8, holes)
            : All(holes);
    }

    /// <summary>The course's second nine: 18-hole courses only (<see cref="All"/> otherwise).</summary>
    public static RoundHoles Back(int holes)
    {
        return Offers(RoundHolesKind.Back, holes)
            ? new RoundHoles(RoundHolesKind.Back, Nine, holes - 1, holes)
            : All(holes);
    }

    /// <summary>One chosen hole as a practice run, clamped to the course
    /// (<see cref="All"/> where the course offers none).</summary>
    public static RoundHoles One(int hole, int holes)
    {
        if (!Offers(RoundHolesKind.One, holes))
        {
            return All(holes);
        }

        // An out-of-range hole clamps to the nearest end rather than falling back.
        var at = Math.Max(0, Math.Min(holes - 1, hole));
        return new RoundHoles(RoundHolesKind.One, at, at, holes);
    }

    /// <summary><paramref name="kind"/>'s range over <paramref name="holes"/>, falling
    /// back to <see cref="All"/> where it cannot be played.</summary>
    public static RoundHoles Of(RoundHolesKind kind, int hole, int holes)
    {
        return kind switch
        {
            RoundHolesKind.Front => Front(holes),
            RoundHolesKind.Back => Back(holes),
            RoundHolesKind.One => One(hole, holes),
            _ => All(holes),
        };
    }

    /// <summary>Whether a course of <paramref name="holes"/> holes offers a range of this
    /// kind: the nines need exactly 18, a practice run at least two.</summary>
    public static bool Offers(RoundHolesKind kind, int holes)
    {
        return kind switch
        {
            RoundHolesKind.All => holes >= 1,
            RoundHolesKind.Front or RoundHolesKind.Back => holes == Eighteen,
            RoundHolesKind.One => holes >= 2,
            _ => false,
        };
    }

    /// <summary>The range kinds offered for a course of <paramref name="holes"/> holes, in
    /// menu order.</summary>
    public static IReadOnlyList<RoundHolesKind> KindsFor(int holes)
    {
        var kinds = new List<RoundHolesKind>(4);
        foreach (var kind in new[] { RoundHolesKind.All, RoundHolesKind.Front, RoundHolesKind.Back, RoundHolesKind.One })
        {
            if (Offers(kind, holes))
            {
                kinds.Add(kind);
            }
        }

        return kinds;
    }

    /// <summary>This choice kept on a course of <paramref name="holes"/> holes: the same
    /// hole or nine where they fit, the whole course where they do not.</summary>
    public RoundHoles On(int holes)
    {
        // A practice hole past the new course's end gives the whole course rather than being
        // clamped.
        if (Kind == RoundHolesKind.One && (First < 0 || First >= holes))
        {
            return All(holes);
        }

        return Offers(Kind, holes) ? Of(Kind, First, holes) : All(holes);
    }

    /// <summary>
    /// The range whose 0-based inclusive span is <paramref name="first"/>–<paramref name="last"/>
    /// over <paramref name="holes"/>: the whole course, either nine, or a single hole. A span
    /// no range covers returns false with <see cref="All"/>.
    /// </summary>
    public static bool TryFrom(int first, int last, int holes, out RoundHoles range)
    {
        range = All(holes);

        // On failure range is still All(holes), never left unset.
        if (holes < 1 || first < 0 || last < first || last >= holes)
        {
            return false;
        }

        if (first == 0 && last == holes - 1)
        {
            return true;
        }

        // A one-hole span maps to One only when first equals last. On a one-hole course One falls
        // back to All, which is excluded here.
        foreach (var candidate in new[] { Front(holes), Back(holes), One(first, holes) })
        {
            if (!candidate.IsWholeCourse && candidate.First == first && candidate.Last == last)
            {
                range = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>Board and scorecard label: <c>18 HOLES</c>, <c>FRONT 9</c>, <c>BACK 9</c>,
    /// or <c>HOLE 5</c>.</summary>
    public string Name => Kind switch
    {
        RoundHolesKind.Front => "FRONT 9",
        RoundHolesKind.Back => "BACK 9",
        RoundHolesKind.One => "HOLE " + (First + 1).ToString(CultureInfo.InvariantCulture),
        _ => Count.ToString(CultureInfo.InvariantCulture) + (Count == 1 ? " HOLE" : " HOLES"),
    };

    /// <summary>Prose span: <c>HOLES 1–9</c> or <c>HOLE 5</c> (1-based inclusive); empty on an empty course.</summary>
    public string Span
    {
        get
        {
            if (CourseHoles <= 0)
            {
                return string.Empty;
            }

            var first = (First + 1).ToString(CultureInfo.InvariantCulture);
            return Count == 1
                ? "HOLE " + first
                : "HOLES " + first + "–" + (Last + 1).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A kind's label for a course of <paramref name="holes"/> holes, without
    /// building the range.</summary>
    public static string KindName(RoundHolesKind kind, int holes)
    {
        return kind switch
        {
            RoundHolesKind.Front => "FRONT 9",
            RoundHolesKind.Back => "BACK 9",
            RoundHolesKind.One => "ONE HOLE",
            _ => "ALL " + Math.Max(0, holes).ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Rebuild a range from its wire token, reading invalid values as the whole course.</summary>
    public static RoundHoles Parse(string word, int holes)
    {
        // TryParse allows holes up to 36 and cannot know the course, so a hole past its end is
        // refused here instead of being clamped by One.
        return TryParse(word, out var kind, out var hole) && (kind != RoundHolesKind.One || hole < holes)
            ? Of(kind, hole, holes)
            : All(holes);
    }

    /// <summary>Read a wire token; <c>one:N</c> carries a 1-based hole number, returned
    /// 0-based in <paramref name="hole"/>.</summary>
    public static bool TryParse(string? word, out RoundHolesKind kind, out int hole)
    {
        kind = RoundHolesKind.All;
        hole = 0;

        // Case and surrounding spaces are ignored. NumberStyles.None below rejects signs, spaces
        // and "one:" with no number.
        var text = (word ?? string.Empty).Trim().ToLowerInvariant();
        if (text == "all")
        {
            return true;
        }

        if (text == "front")
        {
            kind = RoundHolesKind.Front;
            return true;
        }

        if (text == "back")
        {
            kind = RoundHolesKind.Back;
            return true;
        }

        var separator = text.IndexOf(':', StringComparison.Ordinal);
        var number = separator < 0 ? string.Empty : text[(separator + 1)..];
        if (text[..(separator < 0 ? 0 : separator)] == "one"
            && int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
            && index is >= 1 and <= MostHoles)
        {
            kind = RoundHolesKind.One;
            hole = index - 1;
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public bool Equals(RoundHoles other)
    {
        return Kind == other.Kind && First == other.First && Last == other.Last && CourseHoles == other.CourseHoles;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return obj is RoundHoles other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        unchecked
        {
            return ((((((int)Kind * 397) ^ First) * 397) ^ Last) * 397) ^ CourseHoles;
        }
    }

    public static bool operator ==(RoundHoles left, RoundHoles right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(RoundHoles left, RoundHoles right)
    {
        return !left.Equals(right);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Name;
    }
}
