/*
 * Builds eight fixed levels of stacked, toppling pieces once, when the type is first used, and
 * hands them out by index. Level 0 reuses the castle pieces from BlastCastle as they are. Each
 * island fills a Plan through helper builders that rest every new piece on top of its first
 * support and record which castle piece lends it material and artwork. After an island is built,
 * its target pieces are ranked by height and rebuilt with a character tier. Aim points and their
 * labels are collected alongside the pieces, and the level exposes them as parallel read-only
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoRex.Core;

/// <summary>
/// The Block Blast voyage: the original castle followed by seven themed
/// islands. Every island piece copies the material and artwork of a castle
/// piece, picked by its index in <see cref="BlastCastle.Pieces"/>.
/// </summary>
public sealed class BlastLevel
{
    /// <summary>
    /// Number of levels: the castle plus the seven entries in Islands.
    /// </summary>
    public const int Total = 8;

    public int Index { get; private set; }
    public string Name { get; private set; }
    public IReadOnlyList<BlastPiece> Pieces { get; private set; }

    /// <summary>
    /// The castle piece index each piece copies its artwork from.
    /// </summary>
    public IReadOnlyList<int> ArtIds { get; private set; }
    /// <summary>
    /// Indices into Pieces marking aim points. AimNames holds each one's label at the same
    /// position.
    /// </summary>
    public IReadOnlyList<int> AimPieces { get; private set; }
    public IReadOnlyList<string> AimNames { get; private set; }
    /// <summary>
    /// Grows by a third per level: Index 0 gives 1, Index 3 gives 2, Index 7 gives about 3.33.
    /// </summary>
    public double GardenScale => 1 + Index / 3.0;
    /// <summary>
    /// Widest reach of any piece from x = 0, on either side, plus a margin of 1.5. Max throws on an
    /// empty sequence, so this and the next two properties need at least one piece.
    /// </summary>
    public double HalfWidth => Pieces.Max(p => Math.Abs(p.Center.X) + p.HalfSize.X) + 1.5;
    /// <summary>
    /// Top of the highest piece plus 1. Piece bottoms start at 0 because Top(-1) is 0.
    /// </summary>
    public double Height => Pieces.Max(p => p.Center.Y + p.HalfSize.Y) + 1.0;
    /// <summary>
    /// Full front-to-back extent, from the lowest back face to the highest front face, with no
    /// margin added.
    /// </summary>
    public double Depth =>
        Pieces.Max(p => p.Center.Z + p.HalfSize.Z) - Pieces.Min(p => p.Center.Z - p.HalfSize.Z);
    public int MaximumPoints => Pieces.Sum(p => p.Value);
    /// <summary>
    /// The castle keeps the base key. Island levels add Index + 1, so Index 1 gets the suffix "2"
    /// and Index 7 gets "8".
    /// </summary>
    public string RecordKey => Index == 0 ? "BlockBlastClearV4" : "BlockBlastClearV4Island" + (Index + 1);

    /// <summary>Castle piece indices used as templates.</summary>
    private const int StonePier = 0, Tnt = 3,
        GlassPost = 4, StoneSlab = 6, Creature = 7, Post = 8, ShortPost = 30,
        StoneColumn = 17, Plank = 19, StoneLintel = 28, Block = 38,
        GlassBlock = 41;

    /// <summary>
    /// Entry k builds the level with Index k + 1. Build relies on this order.
    /// </summary>
    private static readonly Action<Plan>[] Islands =
    {
        TimberTangle, ClifftopCaper, SkywardSprawl, SmugglerHarbor,
        SunkenSanctum, SkullRockStronghold, AdmiralCitadel,
    };

    /// <summary>
    /// Declared after Islands on purpose. Static initializers run in textual order, and Build reads
    /// Islands, which would still be null if this field came first.
    /// </summary>
    private static readonly BlastLevel[] Levels =
        Enumerable.Range(0, Total).Select(Build).ToArray();

    /// <summary>
    /// Clamps out-of-range requests rather than throwing: -3 returns the castle and 12 returns
    /// level 7.
    /// </summary>
    public static BlastLevel Get(int index) => Levels[Math.Max(0, Math.Min(7, index))];

    private static BlastLevel Build(int level)
    {
        // The name array is indexed by level, so its order must match Islands, shifted by one.
        var level0 = new BlastLevel
        {
            Index = level,
            Name = new[] {
                "Castaway Cove", "Timber Tangle", "Clifftop Caper", "Skyward Sprawl",
                "Smuggler Harbor", "Sunken Sanctum", "Skull Rock Stronghold",
                "Admiral Citadel"
            }[level],
        };
        var p = new Plan();
        if (level == 0)
        {
            // The castle pieces go in unchanged. Their indices therefore equal castle indices,
            // which is why the art ids on the next line are simply 0, 1, 2, …
            foreach (var block in BlastCastle.Pieces) p.Pieces.Add(block);
            p.Art.AddRange(Enumerable.Range(0, p.Pieces.Count));
            // Fixed castle piece indices, paired by position with the five labels on the next
            // line.
            foreach (var w in new[] { 3, 12, 21, 33, 43 }) p.Aims.Add(w);
            p.Names.AddRange(new[] { "WATCHTOWER", "SCAFFOLD", "KEEP", "BRIDGE", "PYRAMID" });
        }
        else
        {
            // The island builder fills p. Everything after this line ranks the target pieces it
            // produced.
            Islands[level - 1](p);
            // Targets are sorted highest first, with ties broken left to right by X.
            int[] targets = Enumerable.Range(0, p.Pieces.Count)
                .Where(i => p.Pieces[i].Material == BlastMaterial.Target)
                .OrderByDescending(i => p.Pieces[i].Center.Y)
                .ThenBy(i => p.Pieces[i].Center.X).ToArray();
            // The highest targets become treasure (more on later islands),
            // the next third important, the rest ordinary.
            int treasure = level >= 6 ? 3 : level >= 3 ? 2 : 1;
            // Size of the second band, at least 2. Example with level 3 and 10 targets: treasure =
            // 2 and middle = max(2, 3) = 3, so ordinals 0–1 get Captain, 2–4 Bruiser and 5–9
            // Raider.
            int middle = Math.Max(2, targets.Length / 3);
            for (int ordinal = 0; ordinal < targets.Length; ordinal++)
            {
                int i = targets[ordinal];
                var piece = p.Pieces[i];
                var tier = ordinal < treasure ? BlastCharacterTier.Captain
                    : ordinal < treasure + middle ? BlastCharacterTier.Bruiser
                    : BlastCharacterTier.Raider;
                // The piece is replaced by a new one that keeps its material, position, supports
                // and the sizes doubled back from half sizes, and carries the chosen tier.
                p.Pieces[i] = new BlastPiece(piece.Material,
                    piece.Center.X, piece.Center.Y, piece.Center.Z,
                    piece.HalfSize.X * 2, piece.HalfSize.Y * 2, piece.HalfSize.Z * 2,
                    tier, piece.Supports.ToArray());
            }
        }
        level0.Pieces = p.Pieces.AsReadOnly();
        level0.ArtIds = p.Art.AsReadOnly();
        level0.AimPieces = p.Aims.AsReadOnly();
        level0.AimNames = p.Names.AsReadOnly();
        return level0;
    }

    private static void TimberTangle(Plan p)
    {
        // Five posts starting at x = -13.6, 2.0 apart (-13.6, -11.6 … -5.6), each set to topple
        // toward +x. The first one is the aim point.
        int[] domino = p.Dominoes(Post, -13.6, -1, 1, 0, 5, 2.0, 2.8, -1, 0.55, 1.8);
        p.Aim(domino[0], "DOMINO RUN");
        p.Creature(p.X(domino[1]), -1, domino[1]); p.Creature(p.X(domino[3]), -1, domino[3]);

        // Lumber hut: three stacked frames.
        int walls = p.Frame(Post, Plank, -1.2, 0, 5.4, 3.4, 3.8, -1);
        p.Tnt(-2.1, -0.6, -1, "LUMBER HUT");
        p.Creature(-1.2 + 1.1, -0.3);
        int upper = p.Frame(Post, Plank, -1.2, 0, 4.6, 3.0, 3.4, walls);
        p.Stand(GlassBlock, -1.2, 1.25, 2.8, 1.6, 0.3, walls);
        p.Creature(-1.9, -0.4, walls);
        int floor = p.Frame(Post, Plank, -1.2, 0, 3.6, 2.6, 3.0, upper);
        p.Creature(-1.4, 0.2, upper); p.Creature(-1.2, 0, floor);

        // Crate pyramid with a creature on top.
        int[][] pyramid = p.Pyramid(Block, 7.4, 0.6, 4, 1.6, 1.6, 1.8);
        // pyramid[3] is the top row of a four-row pyramid and holds a single block.
        p.Creature(7.4, 0.6, pyramid[3][0]);

        p.Creature(3.0, 0.2);
        p.Creature(11.9, 0.2);
        p.Tnt(6.55, -1.2, -1, "CRATE PYRAMID");

        // Slab lookout on four stilts.
        var legs = new List<int>();
        for (int a = -1; a <= 1; a += 2)
            for (int b = -1; b <= 1; b += 2)
            {
                // Each stilt is two posts, one standing on the other. Only the upper posts go into
                // legs, and the deck spans all four of them.
                int sill = p.Stand(Post, 15.6 + a * 1.3, 0.4 + b * 1.3, 0.5, 2.6, 0.5);
                legs.Add(p.Stand(Post, 15.6 + a * 1.3, 0.4 + b * 1.3, 0.5, 2.6, 0.5, sill));
            }
        int deck = p.Span(Plank, 15.6, 0.4, 3.6, 0.5, 3.6, legs.ToArray());
        p.Tnt(15.6, -1.9, -1, "STILT LOOKOUT");
        // ShortPost corners with size 0.45 keep this small frame inside the 3.6 deck.
        int tower = p.Frame(ShortPost, Plank, 15.6, 0.4, 3.0, 2.2, 3.0, deck, 0.45);
        p.Creature(15.6 - 0.3, 0.2, deck); p.Creature(15.6, 0.4, tower);
    }

    private static void ClifftopCaper(Plan p)
    {
        int[] domino = p.Dominoes(StoneColumn, -17.9, 0, 1, 0, 4, 3.0, 2.9, -1, 0.9, 1.8);
        p.Aim(domino[0], "AQUEDUCT");
        for (int k = 0; k + 1 < domino.Length; k++)
        {
            // The lintel runs from just right of one column's center to just left of the next, so
            // it rests on both columns, which are 3.0 apart.
            double left = p.X(domino[k]) + 0.02, right = p.X(domino[k + 1]) - 0.02;
            int beam = p.Span(StoneLintel, (left + right) / 2, 0, right - left, 0.5, 2.0,
                domino[k], domino[k + 1]);
            p.Creature((left + right) / 2, 0, beam);
        }

        // Temple gate: four columns under a long lintel.
        int[] top = new[] { -5.4, -1.8, 1.8, 5.4 }
            .Select(at => p.Stand(StoneColumn, at, 1.4, 1.2, 3.0, 3.0)).ToArray();
        // 12.4 covers the outer columns at ±5.4, whose faces reach ±6.0, plus a 0.2 overhang at
        // each end.
        int lintel = p.Span(StoneLintel, 0, 1.4, 12.4, 0.6, 3.8, top);
        p.Tnt(0, 0.5, -1, "TEMPLE GATE");
        p.Creature(-3.6, 0.7); p.Creature(3.6, 0.7);

        int[] mid = new[] { -3.6, 0, 3.6 }.Select(at => p.Stand(StoneColumn, at, 1.4, 1.1, 2.8, 2.6, lintel)).ToArray();
        int second = p.Span(StoneLintel, 0, 1.4, 8.8, 0.6, 3.4, mid);
        p.Creature(-1.8, 1.4, lintel);

        foreach (double at in new[] { -5.25, 5.25 })
        {
            // Small glass-post huts at both ends of the gate lintel, each with a creature inside
            // on the roof index returned by Frame.
            int house = p.Frame(GlassPost, Plank, at, 1.4, 1.8, 2.0, 2.2, lintel, 0.4);
            p.Creature(at, 1.4, house);
        }

        int[] inner = new[] { -1.8, 1.8 }.Select(at => p.Stand(StoneColumn, at, 1.4, 1.0, 2.6, 2.4, second)).ToArray();
        int upper = p.Span(StoneLintel, 0, 1.4, 5.4, 0.6, 3.0, inner);
        p.Creature(-3.5, 1.4, second); p.Creature(3.5, 1.4, second);

        // Item3 of Arch's result is its lintel.
        int cult = p.Arch(GlassPost, StoneSlab, 0, 1.4, 2.4, 2.2, 0.6, 1.4, upper).Item3;
        p.Creature(0, 1.4, cult);

        // Glass dominoes and a three-storey glass hut.
        int[] glass = p.Dominoes(GlassPost, 9.4, -0.4, 1, 0, 3, 2.0, 2.8, -1, 0.55, 1.8);
        p.Aim(glass[0], "CRYSTAL RUN");
        p.Creature(p.X(glass[1]), -0.4, glass[1]);
        int wood = p.Frame(GlassPost, Plank, 17, 0.6, 4.4, 3.0, 3.6, -1, 0.65);
        p.Tnt(16.5, -1.6, -1, "GLASS HUT"); p.Creature(18.0, 0.3);
        p.Stand(GlassBlock, 17, 2.1, 3.0, 1.6, 0.3);
        int high = p.Frame(GlassPost, Plank, 17, 0.6, 3.6, 2.6, 3.0, wood, 0.65);
        p.Stand(GlassBlock, 17, 1.75, 2.0, 1.4, 0.3, wood);
        p.Creature(17.2, 0.6, wood);
        int highest = p.Frame(GlassPost, Plank, 17, 0.6, 2.8, 2.2, 2.4, high, 0.65);
        p.Creature(17, 0.6, highest);
    }

    private static void SkywardSprawl(Plan p)
    {
        int[][] jenga = p.Jenga(-7.5, 2, 11, 3, 0.9, 4, 8);
        p.Aim(jenga[0][0], "JENGA TOWER");
        foreach (int at in new[] { 4, 8 })
        {
            p.Creature(-10.9, 2, jenga[at][1]);
            p.Creature(-4.1, 2, jenga[at][1]);
        }
        p.Creature(-7.5, 2, jenga[10][1]);
        int[][] jenga2 = p.Jenga(7.5, 2.0, 17, 2, 0.9, 6, 12);
        p.Aim(jenga2[0][0], "CRIB TOWER");
        foreach (int at in new[] { 6, 12 })
        {
            p.Creature(4.1, 3.45, jenga2[at][1]);
            p.Creature(10.9, 3.45, jenga2[at][1]);
        }
        p.Creature(7.5, 2, jenga2[16][0]);

        var (walks, dominoes) = p.Boardwalk(new[] { -12.0, -9.6, -4.0, 1.0, 5.0, 10.0 },
            -3, 2.0, 2.0, 2.6, 5.4);
        p.Tnt(-10.8, -3, -1, "BOARDWALK");
        foreach (int w in new[] { 2, 5, 8 }) p.Creature(p.X(dominoes[w]), -3, dominoes[w]);

        // A single post stands on the last boardwalk plank and topples toward +z, unlike the
        // boardwalk dominoes, which topple toward +x.
        int seed = p.Stand(Post, 7.5, -3, 1.8, 3.0, 0.55, walks[walks.Count - 1]); p.Topple(seed, 0, 1);

        // Stilt hut on four legs.
        var legs = new List<int>();
        for (int a = -1; a <= 1; a += 2)
            for (int b = -1; b <= 1; b += 2)
            {
                int sill = p.Stand(Post, 13.8 + a * 1.3, 1 + b * 1.3, 0.5, 2.8, 0.5);
                legs.Add(p.Stand(Post, 13.8 + a * 1.3, 1 + b * 1.3, 0.5, 2.8, 0.5, sill));
            }
        int deck = p.Span(Plank, 13.8, 1, 3.6, 0.5, 3.6, legs.ToArray());
        p.Tnt(13.8, 0.2, -1, "STILT HUT");
        int floor = p.Frame(ShortPost, Plank, 13.8, 1.0, 3.0, 2.4, 3.0, deck, 0.45);
        p.Creature(13.8 - 0.2, 0.8, deck); p.Creature(13.8, 1.0, floor);
    }

    private static void SmugglerHarbor(Plan p)
    {
        // Pier of short posts joined by planks.
        double[] at = { -18, -15, -12, -9, -6.6 };
        int[] towers = at.Select(x => p.Stand(Post, x, -1.6, 0.55, 1.8, 0.55)).ToArray();
        var docks = new List<int>();
        for (int k = 0; k + 1 < at.Length; k++)
        {
            // The outer planks reach 0.275, half a post's width, past the end posts so the posts
            // are covered. The 0.02 trims leave gaps between neighbouring planks.
            double a = at[k] + (k == 0 ? -0.275 : 0) + 0.02;
            double b = at[k + 1] + (k + 2 == at.Length ? 0.275 : 0) - 0.02;
            docks.Add(p.Span(Plank, (a + b) / 2, -1.6, b - a, 0.4, 2.4,
                towers[k], towers[k + 1]));
        }
        p.Tnt(-16.5, -1.6, -1, "PIER");

        // Boats standing on the pier, each toppling along it.
        double[] slot = { -17.6, -15.7, -13.6, -11.5, -9.4, -7.3 };
        int[] boats = new int[slot.Length];
        for (int k = 0; k < slot.Length; k++)
        {
            // Picks the first plank that fully holds a 0.75-wide boat with 0.38 to spare on the
            // nearer side. First throws if no plank qualifies, so every slot must lie inside one
            // dock.
            double x = slot[k]; int dock = docks.First(w => Math.Abs(x - p.X(w)) + 0.38 <= p.Pieces[w].HalfSize.X);
            boats[k] = p.Stand(ShortPost, x, -1.6, 0.75, 2.6, 1.6, dock);
            p.Topple(boats[k], 1, 0);
        }
        foreach (int k in new[] { 1, 3, 5 }) p.Creature(p.X(boats[k]), -1.6, boats[k]);

        // Warehouse: three stacked frames topped by a crate pyramid.
        int hold = p.Frame(Post, Plank, -1.0, 0.4, 7, 3.4, 5.2, -1);
        p.Tnt(-2.6, -0.6, -1, "WAREHOUSE");
        p.Creature(-1.0 + 1.2, -0.4);
        int upper = p.Stand(Block, 1, 1.4, 1.6, 1.6, 1.8);
        p.Creature(1, 1.4, upper);
        int top = p.Frame(Post, Plank, -1, 0.4, 6.0, 3.0, 4.6, hold, 0.65);
        p.Creature(-2.4, 0, hold);
        // The z value works out to 0.4 + 0.6 + 1.2 = 2.2.
        p.Stand(GlassBlock, -0.4, 0.4 + 0.6 + 2.4 / 2, 2.4, 1.5, 0.3, hold);
        int attic = p.Frame(Post, Plank, -1, 0.4, 5.0, 2.6, 4.0, top, 0.65);
        p.Creature(-1.5, 0.4, top);

        int[][] pyramid = p.Pyramid(Block, -1, 0.4, 3, 1.5, 1.4, 1.6, attic);
        p.Creature(-1, 0.4, pyramid[2][0]);

        // Crane: a tall toppling mast carrying a jib with a hanging crate.
        int crane = p.Stand(Block, 10, -1.2, 2.2, 1.2, 2.2);
        p.Tnt(7.6, -1.4, -1, "CRANE");
        // The tall pier stands on the crane block and topples toward -x, the side where the jib
        // reaches out.
        int mast = p.Stand(StonePier, 10, -1.2, 0.8, 8.4, 0.8, crane);
        p.Topple(mast, -1, 0);
        // Centered at 8.8 with length 7.4, the jib runs from 5.1 to 12.5, far enough to cover the
        // creatures at 5.9 and 8 and the hook at 11.7.
        int jib = p.Span(Plank, 8.8, -1.2, 7.4, 0.5, 1, mast);
        p.Creature(5.9, -1.2, jib); p.Creature(8, -1.2, jib);
        int hook = p.Stand(Block, 11.7, -1.2, 1.2, 1, 1, jib);
        p.Creature(11.7, -1.2, hook);

        // Lighthouse of five narrowing storeys.
        var lighthouse = p.Stories(i => i % 2 == 0 ? StonePier : GlassPost, i => StoneLintel,
            16.5, 0.6, 5, 3.8, 3.8, 2.8, 0.3, 0.3, i => 0.6);
        p.Tnt(16.5, -0.1, -1, "LIGHTHOUSE");
        for (int k = 0; k < 3; k++) p.Creature(16.5, 0.6, lighthouse[k]);
        p.Creature(16.5, 0.6, lighthouse[4]);
    }

    private static void SunkenSanctum(Plan p)
    {
        // Front colonnade topples as a domino run.
        int[] outer = p.Dominoes(StoneColumn, -9, -1.5, 1, 0, 7, 3.0, 2.9, -1, 0.9, 1.4);
        p.Aim(outer[0], "COLONNADE");

        int[] inner = new int[7];
        // A second row of seven columns at z = 2.7, matching the front row's x positions, which
        // are 3 apart. These do not topple.
        for (int k = 0; k < 7; k++) inner[k] = p.Stand(StoneColumn, -9 + k * 3, 2.7, 0.9, 2.9, 1.4);
        var beams = new List<int>();
        for (int k = 0; k + 1 < 7; k++)
        {
            double a = -9 + k * 3 + 0.02;
            double b = -9 + (k + 1) * 3 - 0.02;
            int beam = p.Span(StoneLintel, (a + b) / 2, -1.5, b - a, 0.5, 1.6, outer[k], outer[k + 1]);
            int innerBeam = p.Span(StoneLintel, (a + b) / 2, 2.7, b - a, 0.5, 1.6,
                inner[k], inner[k + 1]);
            // Each 5.6-deep slab is centered between the two rows at z = 0.6, so it reaches over
            // both lintels. Its height comes from the front lintel, which sits at the same height
            // as the inner one.
            beams.Add(p.Span(StoneSlab, (a + b) / 2, (-1.5 + 2.7) / 2, b - a, 0.4, 5.6, beam, innerBeam));
        }
        p.Tnt(-1.5, 0.6, -1, "TEMPLE DOOR");

        p.Creature(-7.5, 0.6); p.Creature(4.5, 0.6); p.Creature(1.5, 1.2);
        // The step rests on all six slabs.
        int tier1 = p.Span(StoneSlab, 0, 0.6, 15.6, 0.6, 3.6, beams.ToArray());
        p.Creature(-6.9, 0.6, tier1); p.Creature(6.9, 0.6, tier1);

        // Upper temple: two narrowing tiers on the step.
        double[] tx4 = { -4.5, -1.5, 1.5, 4.5 };
        int[] top4 = tx4.Select(at => p.Stand(StonePier, at, 0.6, 0.8, 2.2, 1.6, tier1)).ToArray();
        int upper = p.Span(StoneLintel, 0, 0.6, 10.2, 0.6, 3.0, top4);
        p.Creature(-3, 0.6, tier1); p.Creature(3, 0.6, tier1);
        double[] tx2 = { -2.2, 2.2 };
        int[] top2 = tx2.Select(at => p.Stand(GlassPost, at, 0.6, 0.6, 2.0, 1.4, upper)).ToArray();
        int inmost = p.Span(StoneSlab, 0, 0.6, 5.2, 0.5, 2.2, top2);
        p.Creature(-3.8, 0.6, upper); p.Creature(3.8, 0.6, upper);
        p.Creature(0, 0.6, inmost);

        // Standing stones: two arches whose inner columns topple toward each other.
        var (_, ay, aTop) = p.Arch(StoneColumn, StoneLintel, -18, 0.4, 3, 3.4, 1.0, 1.6);
        var (sx, _, sTop) = p.Arch(StoneColumn, StoneLintel, -13.2, 0.4, 3, 3.4, 1.0, 1.6);
        p.Topple(ay, 1, 0); p.Topple(sx, -1, 0);
        p.Creature(-18, 0.4, aTop); p.Creature(-13.2, 0.4, sTop);
        p.Creature(-18, 0.4); p.Creature(-13.2, 0.4);
        p.Tnt(-15.6, -1.4, -1, "STANDING STONES");
        int cairn = p.Stand(Block, -15.6, 2.6, 1.6, 1, 1.6);
        p.Creature(-15.6, 2.6, cairn);

        // Obelisk on a crate base, toppling toward the temple.
        int pedestal = p.Stand(Block, 16, -0.6, 2.4, 1, 2.4);
        int obelisk = p.Stand(StonePier, 16, -0.6, 1, 8.6, 1, pedestal);
        p.Topple(obelisk, -1, 0);
        p.Tnt(13.6, -1.2, -1, "OBELISK");
        p.Creature(13.6, 1.2);
    }

    private static void SkullRockStronghold(Plan p)
    {
        List<int>[] west = p.Wall(Block, -11, -2.6, 0, 5, 2.0, 1.0, 1.4);
        List<int>[] east = p.Wall(Block, 2.6, 11, 0, 5, 2.0, 1.0, 1.4);
        p.Aim(west[0][1], "WEST WALL");
        // The second-to-last stone of the east wall's bottom course, mirroring west[0][1].
        p.Aim(east[0][east[0].Count - 2], "EAST WALL");
        foreach (var (wall, side) in new[] { (west, -1), (east, 1) })
        {
            // Battlements on the top course, except above the two guards.
            List<int> crest = wall[wall.Length - 1];
            // The second stone and the second-to-last stone of the top course hold the creatures,
            // so they get no battlements.
            int[] guards = { crest[1], crest[crest.Count - 2] };
            foreach (int stone in crest)
            {
                // Stones under 1.6 wide also get none. Every other stone carries two small piers
                // at ±0.5, each toppling outward: toward -x for the west wall and +x for the east.
                if (p.Pieces[stone].HalfSize.X < 0.8 || guards.Contains(stone)) continue;
                foreach (double dx in new[] { -0.5, 0.5 })
                    p.Topple(p.Stand(StonePier, p.X(stone) + dx, 0.3, 0.45, 1.1, 0.7, stone), side, 0);
            }
            foreach (int guard in guards) p.Creature(p.X(guard), 0, guard);
        }

        // The gate arch's outer faces reach ±2.5, filling the gap between the wall ends at -2.6
        // and 2.6.
        int gate = p.Arch(StoneColumn, StoneLintel, 0, 0, 4, 4, 1, 1.6).Item3;
        int gatehouse = p.Frame(StonePier, StoneSlab, 0, 0, 3.6, 2.4, 1.6, gate, 0.5);
        p.Creature(0, 0, gate);
        p.Creature(0, 0, gatehouse);

        // Keep behind the gate.
        var keep = p.Stories(i => i == 0 ? StoneColumn : Post, i => StoneLintel,
            0, 6.5, 4, 6, 4.4, 3.2, 0.6, 0.3, i => i == 0 ? 0.9 : 0.65);
        p.Tnt(0, 5.1, -1, "KEEP THROUGH THE GATE");
        p.Creature(-1.6, 6.5);
        for (int k = 0; k < 3; k++) p.Creature(k % 2 == 0 ? 1 : -1, 6.5, keep[k]);
        p.Creature(0, 6.5, keep[3]);

        foreach (var (tx, name) in new[] { (-15.0, "WEST TOWER"), (15.0, "EAST TOWER") })
        {
            var tower = p.Stories(i => StonePier, i => StoneLintel,
                tx, 1, 4, 4.2, 4, 3, 0.4, 0.4, i => 0.8);
            p.Tnt(tx, 0.2, -1, name);
            p.Creature(tx, 1, tower[0]); p.Creature(tx, 1, tower[1]); p.Creature(tx, 1, tower[3]);
        }
    }

    private static void AdmiralCitadel(Plan p)
    {
        int[] top = new[] { -6.6, -2.2, 2.2, 6.6 }
            .Select(at => p.Stand(StoneColumn, at, 2.4, 1.3, 3.2, 3.4)).ToArray();
        int gate = p.Span(StoneLintel, 0, 2.4, 14.6, 0.6, 4.2, top);
        p.Tnt(0, 1, -1, "CITADEL GATE");
        p.Creature(-4, 1.6); p.Creature(4, 1.6);
        p.Creature(-5.8, 2.4, gate); p.Creature(5.8, 2.4, gate);

        // Five narrowing halls stacked on the gate.
        var halls = p.Stories(i => i % 2 == 0 ? StonePier : Post, i => i % 2 == 0 ? StoneLintel : Plank,
            0, 2.4, 5, 6.4, 3.6, 3.2, 0.7, 0.15, i => i % 2 == 0 ? 0.8 : 0.6, gate);
        p.Creature(-1.2, 2.4, gate);
        for (int k = 0; k < 4; k++) p.Creature(k == 3 ? 0 : k % 2 == 0 ? 1 : -1, 2.4, halls[k]);
        int[] stone = new[] { -1.0, 1.0 }.Select(at => p.Stand(GlassPost, at, 2.4, 0.6, 2.6, 1.4, halls[4])).ToArray();
        int high = p.Span(StoneSlab, 0, 2.4, 2.9, 0.5, 1.8, stone);
        p.Creature(0, 2.4, high);

        // Spires on both sides, each bridged to the second hall.
        foreach (int w in new[] { -1, 1 })
        {
            double tx = w * 11;
            var legs = p.Stories(i => i % 2 == 0 ? StonePier : GlassPost, i => StoneLintel,
                tx, 2, 6, 3.6, 3.4, 3.2, 0.25, 0.15, i => 0.7);
            p.Tnt(tx, 1, -1, w < 0 ? "WEST SPIRE" : "EAST SPIRE");
            p.Creature(tx, 2.0, legs[0]); p.Creature(tx, 2.0, legs[1]); p.Creature(tx, 2.0, legs[5]);
            int west = legs[2], east = halls[1];
            // a is whichever piece lies on the left: the spire storey when w < 0, otherwise the
            // hall.
            BlastPiece a = p.Pieces[w < 0 ? west : east], bb = p.Pieces[w < 0 ? east : west];
            // The bridge overlaps each piece by 0.5. For w = -1 this gives lx = -11 + 1.7 - 0.5 =
            // -9.8 and right = -3 + 0.5 = -2.5.
            double lx = a.Center.X + a.HalfSize.X - 0.5, right = bb.Center.X - bb.HalfSize.X + 0.5;
            // The bridge height comes from its first support, the spire's third storey.
            int bridge = p.Span(Plank, (lx + right) / 2, 2, right - lx, 0.4, 0.9, west, east);
            p.Creature((lx + right) / 2, 2.0, bridge);
        }

        int[] ramp = p.Dominoes(Post, -21.2, 0.4, 1, 0, 4, 2.0, 2.8, -1, 0.55, 1.8);
        p.Aim(ramp[0], "CAUSEWAY");
        p.Creature(p.X(ramp[1]), 0.4, ramp[1]);
        // Thirteen crossing layers with a long middle beam on layer 6, where two creatures stand
        // at the beam's ends.
        int[][] top3 = p.Jenga(17.6, 2, 13, 3, 0.9, 6);
        p.Aim(top3[0][0], "WATCHTOWER");
        p.Creature(17.6 - 3.4, 2, top3[6][1]);
        p.Creature(21, 2, top3[6][1]);
        p.Creature(17.6, 2, top3[12][1]);

        // Obelisk on a crate base, toppling toward the citadel.
        int pier1 = p.Stand(Block, 24.4, 2, 2.2, 1, 2.2);
        int col = p.Stand(StonePier, 24.4, 2, 0.9, 8, 0.9, pier1);
        p.Topple(col, -1, 0);
        p.Tnt(24.4, -0.6, -1, "OBELISK");
    }

    /// <summary>Collects the pieces, artwork and aim points of one island.</summary>
    private sealed class Plan
    {
        /// <summary>
        /// Pieces and Art are parallel: Art[i] is the castle index that piece i copies.
        /// </summary>
        public readonly List<BlastPiece> Pieces = new List<BlastPiece>();
        public readonly List<int> Art = new List<int>();
        public readonly List<int> Aims = new List<int>();
        public readonly List<string> Names = new List<string>();

        /// <summary>
        /// Takes only the material from the castle template and keeps the given center and full
        /// sizes. Returns the new piece's index, which later calls use as a support.
        /// </summary>
        public int Add(int source, double x, double y, double z, double w, double h, double d, params int[] supports)
        {
            Pieces.Add(new BlastPiece(BlastCastle.Pieces[source].Material, x, y, z, w, h, d, supports));
            Art.Add(source);
            return Pieces.Count - 1;
        }

        /// <summary>
        /// A support of -1 means the ground, whose top is 0.
        /// </summary>
        public double Top(int id) => id >= 0 ? Pieces[id].Center.Y + Pieces[id].HalfSize.Y : 0;

        public double X(int id) => Pieces[id].Center.X;

        private static int[] On(int support) => support >= 0 ? new[] { support } : Array.Empty<int>();

        /// <summary>
        /// y is a center, so adding half the height puts the piece's bottom on the support's top.
        /// </summary>
        public int Stand(int source, double x, double z, double w, double h, double d, int support = -1) =>
            Add(source, x, Top(support) + h / 2, z, w, h, d, On(support));

        /// <summary>
        /// Height comes from supports[0] alone, so every support should share that top. With no
        /// supports, indexing supports[0] throws.
        /// </summary>
        public int Span(int source, double x, double z, double w, double h, double d, params int[] supports) =>
            Add(source, x, Top(supports[0]) + h / 2, z, w, h, d, supports);

        public int Creature(double x, double z, int support = -1) =>
            Stand(BlastLevel.Creature, x, z, 1.6, 1.6, 1.6, support);

        public int Tnt(double x, double z, int support = -1, string aim = null)
        {
            int id = Stand(BlastLevel.Tnt, x, z, 1.6, 1.6, 1.6, support);
            // A TNT with a label also becomes an aim point.
            if (aim != null) Aim(id, aim);
            return id;
        }

        public void Aim(int id, string name)
        {
            Aims.Add(id);
            Names.Add(name);
        }

        public void Topple(int id, int dx, int dz)
        {
            // Assigning through the list indexer compiles only because BlastPiece is a class, so
            // this changes the stored piece itself.
            Pieces[id].Topple = new Vec3(dx, 0, dz);
        }

        public int[] Dominoes(int source, double x, double z, int dx, int dz, int count, double spacing,
            double height, int support = -1, double thickness = 0.55, double width = 1.8)
        {
            int[] row = new int[count];
            for (int k = 0; k < count; k++)
            {
                // The thin side faces the direction of travel: moving along x gives thickness
                // across x and width across z, and the reverse for z. Each piece is also set to
                // topple in that direction.
                row[k] = Stand(source, x + dx * spacing * k, z + dz * spacing * k,
                    dx != 0 ? thickness : width, height, dx != 0 ? width : thickness, support);
                Topple(row[k], dx, dz);
            }
            return row;
        }

        public (List<int>, List<int>) Boardwalk(double[] posts, double z, double deck, double spacing,
            double height, double until)
        {
            // Stilts are deck - 0.4 tall, so a 0.4 plank on top brings the walking surface to
            // deck.
            int[] stilts = posts.Select(at => Stand(Post, at, z, 0.5, deck - 0.4, 0.5)).ToArray();
            var decks = new List<int>();
            for (int k = 0; k + 1 < stilts.Length; k++)
            {
                double a = posts[k] - (k == 0 ? 0.25 : 0) + 0.02;
                double b = posts[k + 1] + (k + 2 == posts.Length ? 0.25 : 0) - 0.02;
                decks.Add(Span(Plank, (a + b) / 2, z, b - a, 0.4, 2.4, stilts[k], stilts[k + 1]));
            }
            var dominoes = new List<int>();
            // next carries the spacing across plank joints, so dominoes keep an even pitch from
            // one plank to the next.
            double next = posts[0];
            foreach (int plank in decks)
            {
                double left = X(plank) - Pieces[plank].HalfSize.X;
                double right = X(plank) + Pieces[plank].HalfSize.X;
                // Each domino stays 0.3 inside its plank's edges and at or before until. A
                // position that doesn't fit is skipped and placing moves on to the next plank.
                for (double at = Math.Max(next, left + 0.3); at + 0.3 <= right && at <= until; at += spacing)
                {
                    int domino = Stand(Post, at, z, 0.55, height, 1.8, plank);
                    Topple(domino, 1, 0);
                    dominoes.Add(domino);
                    next = at + spacing;
                }
            }
            return (decks, dominoes);
        }

        public int Frame(int post, int roof, double x, double z, double w, double h, double d,
            int support = -1, double size = 0.65)
        {
            var corners = new List<int>();
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2)
                    corners.Add(Stand(post, x + a * (w / 2 - size / 2), z + b * (d / 2 - size / 2),
                        size, h, size, support));
            // The roof overhangs 0.15 on every side, and its index is returned as the frame's top.
            return Span(roof, x, z, w + 0.3, 0.6, d + 0.3, corners.ToArray());
        }

        public int[][] Jenga(double x, double z, int layers, int beams, double height, params int[] balconies)
        {
            var rows = new int[layers][];
            // Spreads beams so the outer ones' edges meet the 4.2 beam length. With 3 beams the
            // pitch is 1.45 and offsets are -1.45, 0, 1.45. Callers pass 2 or 3 beams.
            double pitch = (4.2 - 1.3) / (beams - 1);
            for (int layer = 0; layer < layers; layer++)
            {
                rows[layer] = new int[beams];
                bool along = layer % 2 == 0;
                int[] below = layer == 0 ? Array.Empty<int>() : rows[layer - 1];
                for (int k = 0; k < beams; k++)
                {
                    double offset = (k - (beams - 1) / 2.0) * pitch;
                    // Only the middle beam of even layers listed in balconies is stretched to 8.6.
                    // A listed odd layer has no effect.
                    double length = along && k == beams / 2 && balconies.Contains(layer) ? 8.6 : 4.2;
                    // Heights count up from the ground and ignore any support. Each beam rests on
                    // every beam of the layer below.
                    rows[layer][k] = Add(Plank, x + (along ? 0 : offset), height * layer + height / 2,
                        z + (along ? offset : 0), along ? length : 1.3, height, along ? 1.3 : length, below);
                }
            }
            return rows;
        }

        public List<int>[] Wall(int source, double x0, double x1, double z, int courses, double block,
            double height, double depth)
        {
            var rows = new List<int>[courses];
            for (int course = 0; course < courses; course++)
            {
                rows[course] = new List<int>();
                var joints = new List<double> { x0 };
                // Joints are offset by half a block on odd courses, giving a running bond. A joint
                // within block / 4 of x1 is dropped to avoid a sliver. Example: x0 = -11, x1 =
                // -2.6, block 2 gives even joints -11, -9, -7, -5, -2.6.
                for (double at = x0 + (course % 2 == 0 ? block : block / 2); at < x1 - block / 4; at += block)
                    joints.Add(at);
                joints.Add(x1);
                for (int k = 0; k + 1 < joints.Count; k++)
                {
                    double a = joints[k] + 0.03;
                    double b = joints[k + 1] - 0.03;
                    // A stone rests on every stone below that overlaps it by more than 0.05 on
                    // both sides.
                    int[] under = course == 0 ? Array.Empty<int>() : rows[course - 1]
                        .Where(id => Pieces[id].Center.X - Pieces[id].HalfSize.X < b - 0.05
                            && Pieces[id].Center.X + Pieces[id].HalfSize.X > a + 0.05)
                        .ToArray();
                    rows[course].Add(Add(source, (a + b) / 2, course * height + height / 2, z,
                        b - a, height, depth, under));
                }
            }
            return rows;
        }

        public int[][] Pyramid(int source, double x, double z, int count, double block, double height,
            double depth, int support = -1)
        {
            var rows = new int[count][];
            double pitch = block + 0.1;
            for (int row = 0; row < count; row++)
            {
                rows[row] = new int[count - row];
                for (int k = 0; k < count - row; k++)
                {
                    // Each row has one fewer block, centered under the same x, so the last row
                    // holds a single block.
                    double at = x + (k - (count - row - 1) / 2.0) * pitch;
                    rows[row][k] = row == 0
                        ? Stand(source, at, z, block, height, depth, support)
                        : Span(source, at, z, block, height, depth, rows[row - 1][k], rows[row - 1][k + 1]);
                }
            }
            return rows;
        }

        public (int, int, int) Arch(int column, int lintel, double x, double z, double span, double h,
            double thick, double d, int support = -1)
        {
            int left = Stand(column, x - span / 2, z, thick, h, d, support);
            int right = Stand(column, x + span / 2, z, thick, h, d, support);
            // The lintel is span + thick long so it reaches the columns' outer faces. The result
            // is (left, right, lintel).
            return (left, right, Span(lintel, x, z, span + thick, 0.55, d + 0.2, left, right));
        }

        public List<int> Stories(Func<int, int> post, Func<int, int> roof, double x, double z, int count,
            double w, double d, double h, double narrower, double shallower, Func<int, double> size,
            int support = -1)
        {
            var floors = new List<int>();
            for (int k = 0; k < count; k++)
                floors.Add(Frame(post(k), roof(k), x, z, w - k * narrower, h, d - k * shallower,
                    k == 0 ? support : floors[k - 1], size(k)));
            return floors;
        }
    }
}
