using System;
using System.Collections.Generic;

namespace LannoRex.Core;

/// <summary>
/// One flag placement on a green: the usual spot or one of up to five more read off the
/// green. Which one a round uses is a schedule, never a roll (see <see cref="PinSheet.IndexFor"/>).
/// </summary>
public sealed class PinSpot
{
    public double X;

    public double Z;

    /// <summary>Where on the green the spot sits.</summary>
    public PinPlace Place;

    /// <summary>Metres to the nearest point of the green's edge.</summary>
    public double EdgeMeters;

    /// <summary>Rise per metre at the cup's position.</summary>
    public double Slope;

    /// <summary>0 (easy) to 1 (hard), as rated by <see cref="PinSheet.Difficulty"/>.</summary>
    public double Difficulty;
}

/// <summary>
/// One green's chart: its span and the membership, edge, height and hazard functions, all
/// keyed by (x, z) metres in the world's frame. <see cref="ForwardX"/> and
/// <see cref="ForwardZ"/> give the direction of play. Null functions mean nothing is known
/// about the ground; the sheet then holds the usual spot alone.
/// </summary>
public sealed class PinGreen
{
    public double MinX;

    public double MinZ;

    public double MaxX;

    public double MaxZ;

    /// <summary>Whether a point (x, z) is on the green.</summary>
    public Func<double, double, bool>? OnGreen;

    /// <summary>Metres from a point to the green's edge.</summary>
    public Func<double, double, double>? EdgeDistance;

    /// <summary>The height, in metres, of a point (x, z).</summary>
    public Func<double, double, double>? Height;

    /// <summary>Whether a point (x, z) holds surface that costs a stroke.</summary>
    public Func<double, double, bool>? Hazard;

    public double ForwardX;

    public double ForwardZ = 1;

    public double UsualX;

    public double UsualZ;
}

public sealed class PinSheet
{
    /// <summary>The sheet's format version.</summary>
    public const int Version = 1;

    /// <summary>No candidate spot lies closer than this to the green's edge.</summary>
    public const double MinEdgeMeters = 3.66;

    /// <summary>Radius around a candidate that must be on the green.</summary>
    public const double ClearMeters = 3.41;

    /// <summary>Steepest rise per metre a cup may sit on.</summary>
    public const double MaxSlope = 0.03;

    /// <summary>Preferred minimum distance between two spots.</summary>
    public const double MinApartMeters = 5.0;

    /// <summary>Fallback minimum distance between spots when the preferred one leaves too few.</summary>
    public const double CloseApartMeters = 3.5;

    /// <summary>Usual spot plus the five placements.</summary>
    public const int MaxSpots = 6;

    /// <summary>Edge distance at and beyond which the edge adds nothing to the difficulty.</summary>
    public const double EasyEdgeMeters = 9;

    /// <summary>How far from a spot its difficulty looks for hazards.</summary>
    public const double HazardReachMeters = 14;

    /// <summary>Average rise per metre around the cup that counts as a full fall.</summary>
    public const double HardFall = 0.035;

    /// <summary>Radius, in metres, around the cup at which the fall is measured.</summary>
    public const double FallRadiusMeters = 2.0;

    /// <summary>
    /// Placements aim at 65% of the way from the centroid towards the green's extreme in each
    /// direction (U, V are -1..1).
    /// </summary>
    private const double TargetReach = 0.65;

    /// <summary>
    /// Points sampled on each ring of the clearance test.
    /// </summary>
    private const int ClearAround = 16;

    /// <summary>The longest side a green is read on, in cells; beyond it the sheet holds
    /// the usual spot alone.</summary>
    private const int MaxCells = 400;

    private static readonly DateTime s_dayZero = new DateTime(2000, 1, 1);

    private readonly List<PinSpot> _spots;
    private readonly int[] _byDifficulty;

    private PinSheet(List<PinSpot> spots)
    {
        _spots = spots;
        _byDifficulty = new int[spots.Count];

        for (var index = 0; index < _byDifficulty.Length; index++)
        {
            _byDifficulty[index] = index;
        }

        Array.Sort(
            _byDifficulty,
            (left, right) =>
            {
                // Ties break on the original index, so equal ratings keep sheet order and
                // Easy/Medium/Hard stay stable across builds.
                var harder = spots[left].Difficulty.CompareTo(spots[right].Difficulty);
                return harder != 0 ? harder : left.CompareTo(right);
            });
    }

    public IReadOnlyList<PinSpot> Spots => _spots;

    public PinSpot Usual => _spots[0];

    public int Count => _spots.Count;

    /// <summary>
    /// A sheet that knows about no green at all: the usual spot alone, handed out for
    /// every schedule.
    /// </summary>
    public static PinSheet UsualOnly(double x, double z)
    {
        return new PinSheet(
            [
                new PinSpot
                {
                    X = x,
                    Z = z,
                    Place = PinPlace.Usual,
                },
            ]);
    }

    /// <summary>
    /// The index of the spot a schedule places the flag on. <see cref="PinChoice.Daily"/>
    /// walks the sheet one place per day, offset per hole; the other choices take the
    /// easiest, middle or hardest spot by difficulty.
    /// </summary>
    public int IndexFor(PinChoice choice, int day, int hole)
    {
        var count = _spots.Count;

        switch (choice)
        {
            case PinChoice.Daily:
            {
                // Adding the hole offset keeps holes on different spots on the same day. The long
                // sum cannot overflow, and Modulo keeps negative days in range, e.g. day -1 with 6
                // spots gives 5.
                return count <= 1 ? 0 : Modulo((long)day + Offset(hole), count);
            }

            case PinChoice.Easy:
            {
                return _byDifficulty[0];
            }

            case PinChoice.Medium:
            {
                // Lower middle for an even count: with 6 spots it takes rank 2.
                return _byDifficulty[(count - 1) / 2];
            }

            case PinChoice.Hard:
            {
                return _byDifficulty[count - 1];
            }

            default:
            {
                return 0;
            }
        }
    }

    public PinSpot SpotFor(PinChoice choice, int day, int hole)
    {
        return _spots[IndexFor(choice, day, hole)];
    }

    /// <summary>
    /// A date's place in the daily walk: days since 2000-01-01.
    /// </summary>
    public static int DayOf(DateTime date)
    {
        // Only the date part counts, so any time on the same day gives the same number; dates
        // before 2000 are negative.
        return (int)Math.Floor((date.Date - s_dayZero).TotalDays);
    }

    /// <summary>
    /// A day number keyed to an event rather than the calendar: a hash of the event id,
    /// plus the wind seed and the round number.
    /// </summary>
    public static int EventDay(string? eventId, int windSeed, int roundNumber)
    {
        // 32-bit FNV-1a over the UTF-16 chars; a null id hashes like an empty one.
        var hash = 2166136261u;
        var id = eventId ?? string.Empty;

        for (var index = 0; index < id.Length; index++)
        {
            hash ^= id[index];
            hash *= 16777619u;
        }

        // The hash is reduced first so the cast to int stays positive; a large wind seed can still
        // overflow the sum, which wraps in an unchecked context.
        return (int)(hash % 1_000003u) + (windSeed * 31) + roundNumber;
    }

    /// <summary>
    /// Build one green's sheet: the usual spot plus placements picked from the green's cells.
    /// Missing functions, an oversized span or an empty green leave the usual spot alone.
    /// </summary>
    public static PinSheet For(PinGreen? green)
    {
        if (green is null)
        {
            return UsualOnly(0, 0);
        }

        if (green.OnGreen is null || green.EdgeDistance is null || green.Height is null)
        {
            return UsualOnly(green.UsualX, green.UsualZ);
        }

        var usual = new PinSpot
        {
            X = green.UsualX,
            Z = green.UsualZ,
            Place = PinPlace.Usual,
        };
        // A zero forward vector falls back to +z as the direction of play.
        var length = Math.Sqrt((green.ForwardX * green.ForwardX) + (green.ForwardZ * green.ForwardZ));
        var fx = length > 1e-9 ? green.ForwardX / length : 0;
        var fz = length > 1e-9 ? green.ForwardZ / length : 1;

        // Walk the green one metre cell at a time.
        var left = Math.Floor(green.MinX);
        var top = Math.Floor(green.MinZ);
        var columns = (int)Math.Ceiling(green.MaxX - left) + 1;
        var rows = (int)Math.Ceiling(green.MaxZ - top) + 1;

        // Caps the grid at 400 x 400 samples; NaN or infinite bounds also give the usual spot
        // alone, still rated.
        if (!IsFinite(left) || !IsFinite(top) || columns < 1 || rows < 1 || columns > MaxCells || rows > MaxCells)
        {
            return Rated([usual], green, fx, fz);
        }

        var members = new Ground(green.Height, left, top, columns, rows);
        var cells = new bool[columns, rows];
        double sumX = 0;
        double sumZ = 0;
        var count = 0;

        for (var i = 0; i < columns; i++)
        {
            for (var j = 0; j < rows; j++)
            {
                var x = left + i;
                var z = top + j;
                if (green.OnGreen(x, z))
                {
                    cells[i, j] = true;
                    sumX += x;
                    sumZ += z;
                    count++;
                }
            }
        }

        // No sampled point was on the green.
        if (count == 0)
        {
            return Rated([usual], green, fx, fz);
        }

        var centroidX = sumX / count;
        var centroidZ = sumZ / count;

        // Spans along and across the play, measured from the centroid.
        double depthMin = 0;
        double depthMax = 0;
        double widthMin = 0;
        double widthMax = 0;

        var candidates = new List<Candidate>();

        for (var i = 0; i < columns; i++)
        {
            for (var j = 0; j < rows; j++)
            {
                if (!cells[i, j])
                {
                    continue;
                }

                var x = left + i;
                var z = top + j;
                var depth = ((x - centroidX) * fx) + ((z - centroidZ) * fz);
                var across = ((x - centroidX) * fz) - ((z - centroidZ) * fx);
                depthMin = Math.Min(depthMin, depth);
                depthMax = Math.Max(depthMax, depth);
                widthMin = Math.Min(widthMin, across);
                widthMax = Math.Max(widthMax, across);

                var edge = green.EdgeDistance(x, z);
                // Written negated so a NaN edge distance rejects the cell.
                if (!(edge >= MinEdgeMeters))
                {
                    continue;
                }

                var slope = members.SlopeAt(i, j);
                // Negated for the same reason: a NaN slope from the height function rejects the
                // cell.
                if (!(slope <= MaxSlope))
                {
                    continue;
                }

                candidates.Add(new Candidate
                {
                    X = x,
                    Z = z,
                    Depth = depth,
                    Across = across,
                    Edge = edge,
                    Slope = slope,
                });
            }
        }

        foreach (var candidate in candidates)
        {
            // Depth is scaled separately on each side of the centroid, e.g. depthMin -10 and
            // depthMax 20 put depth -5 at U -0.5 and depth 10 at U 0.5.
            candidate.U = candidate.Depth < 0
                ? depthMin < -1e-9 ? candidate.Depth / -depthMin : 0
                : depthMax > 1e-9 ? candidate.Depth / depthMax : 0;
            candidate.V = candidate.Across < 0
                ? widthMin < -1e-9 ? candidate.Across / -widthMin : 0
                : widthMax > 1e-9 ? candidate.Across / widthMax : 0;
        }

        var picked = Pick(green, usual, candidates, MinApartMeters);

        // Fewer than four spots (usual plus three) is too sparse, so the pick is redone from
        // scratch with the closer spacing.
        if (picked.Count < 4)
        {
            picked = Pick(green, usual, candidates, CloseApartMeters);
        }

        return Rated(picked, green, fx, fz);
    }

    /// <summary>
    /// A 0-to-1 rating of a cup: closeness to the green's edge, the average fall around the
    /// cup, and the nearest hazard in each direction weighted by where it sits relative to
    /// the play. Unknown height or hazard functions add nothing.
    /// <paramref name="forwardX"/> and <paramref name="forwardZ"/> give the direction of play.
    /// </summary>
    public static double Difficulty(
        PinGreen? green,
        double x,
        double z,
        double edgeMeters,
        double forwardX,
        double forwardZ)
    {
        if (green is null)
        {
            return 0;
        }

        // 9 m or more gives 0; 3.66 m gives 1; e.g. 6.33 m gives about 0.5.
        var edge = Clamp01((EasyEdgeMeters - edgeMeters) / (EasyEdgeMeters - MinEdgeMeters));

        // Average slope at eight points around the cup.
        double worst = 0;

        if (green.Height is not null)
        {
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Math.PI * 2 / 8;
                worst += SlopeAt(green.Height, x + (Math.Cos(angle) * FallRadiusMeters), z + (Math.Sin(angle) * FallRadiusMeters));
            }

            worst /= 8;
        }

        var fall = Clamp01(worst / HardFall);

        double peril = 0;

        if (green.Hazard is not null)
        {
            // Twelve directions around the cup.
            for (var i = 0; i < 12; i++)
            {
                var angle = i * Math.PI * 2 / 12;
                var dirX = Math.Cos(angle);
                var dirZ = Math.Sin(angle);
                var cosine = (dirX * forwardX) + (dirZ * forwardZ);
                // Hazards behind the cup (against the play) weigh 1.0, beside it 0.8, ahead of it
                // 0.55.
                var weight = cosine <= -0.5 ? 1.0 : cosine >= 0.5 ? 0.55 : 0.8;

                // Step outwards in 1.5 m steps up to the hazard reach.
                for (var distance = 1.5; distance < HazardReachMeters; distance += 1.5)
                {
                    if (green.Hazard(x + (dirX * distance), z + (dirZ * distance)))
                    {
                        // A hazard at 3 m or closer counts fully; at 8.5 m it counts half.
                        peril = Math.Max(peril, weight * Clamp01((HazardReachMeters - distance) / (HazardReachMeters - 3.0)));
                        break;
                    }
                }
            }
        }

        // Edge and hazard weigh 40% each and fall 20%, so the rating stays within 0..1.
        return Clamp01((0.4 * edge) + (0.4 * peril) + (0.2 * fall));
    }

    /// <summary>
    /// Shortest distance to a closed ring (x, z pairs as vertices; edge from the last vertex
    /// back to the first) in the same metre frame; +Infinity for degenerate rings.
    /// </summary>
    public static double DistanceToRing(double[]? ring, double x, double z)
    {
        if (ring is null || ring.Length < 4)
        {
            return double.PositiveInfinity;
        }

        var edges = ring.Length / 2;
        var min = double.PositiveInfinity;

        for (int current = 0, previous = edges - 1; current < edges; previous = current++)
        {
            var ax = ring[2 * previous];
            var az = ring[(2 * previous) + 1];
            var bx = ring[2 * current];
            var bz = ring[(2 * current) + 1];

            var dx = bx - ax;
            var dz = bz - az;
            var lengthSquared = (dx * dx) + (dz * dz);
            // A zero-length edge measures to its start vertex.
            var fraction = lengthSquared > 1e-12
                ? Clamp01((((x - ax) * dx) + ((z - az) * dz)) / lengthSquared)
                : 0;

            var rx = ax + (fraction * dx) - x;
            var rz = az + (fraction * dz) - z;
            // Squared distances are compared, so only one square root is taken at the end.
            min = Math.Min(min, (rx * rx) + (rz * rz));
        }

        return Math.Sqrt(min);
    }

    private static List<PinSpot> Pick(
        PinGreen green,
        PinSpot usual,
        List<Candidate> candidates,
        double apart)
    {
        var spots = new List<PinSpot>([usual]);
        // Order matters: the usual spot and earlier placements reserve space first, so later
        // ideals may be skipped, and Middle is the first to lose out.
        var ideals = new[]
        {
            (PinPlace.Front, -TargetReach, 0.0),
            (PinPlace.Back, TargetReach, 0.0),
            (PinPlace.Left, 0.0, -TargetReach),
            (PinPlace.Right, 0.0, TargetReach),
            (PinPlace.Middle, 0.0, 0.0),
        };
        var apartSq = apart * apart;

        foreach (var (place, idealU, idealV) in ideals)
        {
            if (spots.Count >= MaxSpots)
            {
                break;
            }

            Candidate? best = null;
            var bestDist = double.MaxValue;

            foreach (var candidate in candidates)
            {
                var du = candidate.U - idealU;
                var dv = candidate.V - idealV;
                var dist = (du * du) + (dv * dv);
                // Distance is tested first so the costly clearance test runs only on candidates
                // that would improve the best.
                if (dist >= bestDist)
                {
                    continue;
                }

                if (!FarFrom(spots, candidate.X, candidate.Z, apartSq) || !IsClear(green, candidate))
                {
                    continue;
                }

                best = candidate;
                bestDist = dist;
            }

            if (best is not null)
            {
                spots.Add(
                    new PinSpot
                    {
                        X = best.X,
                        Z = best.Z,
                        Place = place,
                        EdgeMeters = best.Edge,
                        Slope = best.Slope,
                    });
            }
        }

        return spots;
    }

    private static bool IsClear(PinGreen green, Candidate candidate)
    {
        // Clear caches the result (0 unknown, 1 clear, -1 not) because the same candidate is tried
        // for several ideals and in both picks.
        if (candidate.Clear == 0)
        {
            candidate.Clear = 1;

            for (var ring = 0; ring < 2 && candidate.Clear > 0; ring++)
            {
                var reach = ring == 0 ? ClearMeters : ClearMeters / 2;
                for (var i = 0; i < ClearAround; i++)
                {
                    var angle = i * Math.PI * 2 / ClearAround;
                    // For has already checked OnGreen is non-null before any candidate is built.
                    if (!green.OnGreen!(candidate.X + (Math.Cos(angle) * reach), candidate.Z + (Math.Sin(angle) * reach)))
                    {
                        candidate.Clear = -1;
                        break;
                    }
                }
            }
        }

        return candidate.Clear > 0;
    }

    private static bool FarFrom(List<PinSpot> spots, double x, double z, double apartSquared)
    {
        foreach (var spot in spots)
        {
            var dx = spot.X - x;
            var dz = spot.Z - z;
            if ((dx * dx) + (dz * dz) < apartSquared)
            {
                return false;
            }
        }

        return true;
    }

    private static PinSheet Rated(List<PinSpot> spots, PinGreen green, double fx, double fz)
    {
        // The usual spot's edge and slope are filled in here because it never passes the candidate
        // filters.
        var usual = spots[0];
        usual.EdgeMeters = green.EdgeDistance is null ? 0 : green.EdgeDistance(usual.X, usual.Z);
        if (!IsFinite(usual.EdgeMeters))
        {
            usual.EdgeMeters = 0;
        }

        usual.Slope = green.Height is null ? 0 : SlopeAt(green.Height, usual.X, usual.Z);

        foreach (var spot in spots)
        {
            // Rounding to six places makes the ratings and the order they give repeatable despite
            // tiny floating differences.
            spot.Difficulty = Math.Round(
                Difficulty(green, spot.X, spot.Z, spot.EdgeMeters, fx, fz),
                6,
                MidpointRounding.AwayFromZero);
        }

        return new PinSheet(spots);
    }

    /// <summary>
    /// Rise per metre at a point, from central differences one metre either side along
    /// both axes; 0 where the result is not finite.
    /// </summary>
    private static double SlopeAt(Func<double, double, double> height, double x, double z)
    {
        var along = (height(x + 1, z) - height(x - 1, z)) * 0.5;
        var across = (height(x, z + 1) - height(x, z - 1)) * 0.5;
        var steepness = Math.Sqrt((along * along) + (across * across));
        return IsFinite(steepness) ? steepness : 0;
    }

    private static int Offset(int hole)
    {
        // The multiply wraps in 32 bits. Hole 0 gives offset 0, and offsets fall in 0..996.
        var mixed = unchecked((uint)(hole * -1640531535));
        return (int)((mixed ^ (mixed >> 15)) % 997u);
    }

    private static int Modulo(long value, int count)
    {
        var remainder = value % count;
        return (int)(remainder < 0 ? remainder + count : remainder);
    }

    private static double Clamp01(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 1)
        {
            return 1;
        }

        return double.IsNaN(value) ? 0 : value;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// The green's height grid, cached lazily over the member span plus a one-cell skirt.
    /// </summary>
    private sealed class Ground
    {
        private readonly Func<double, double, double> _height;
        private readonly double _minX;
        private readonly double _minZ;
        private readonly double[,] _heights;

        public Ground(Func<double, double, double> height, double minX, double minZ, int columns, int rows)
        {
            _height = height;
            // The one-cell skirt lets SlopeAt read the neighbours of edge cells without going out
            // of bounds.
            _minX = minX - 1;
            _minZ = minZ - 1;
            _heights = new double[columns + 2, rows + 2];

            for (var i = 0; i < columns + 2; i++)
            {
                for (var j = 0; j < rows + 2; j++)
                {
                    // NaN marks a height not yet read, so a height function that itself returns
                    // NaN is simply called again.
                    _heights[i, j] = double.NaN;
                }
            }
        }

        public double SlopeAt(int column, int row)
        {
            // Central differences across the neighbouring cells, offset by the one-cell skirt.
            var along = (At(column + 2, row + 1) - At(column, row + 1)) * 0.5;
            var across = (At(column + 1, row + 2) - At(column + 1, row)) * 0.5;
            return Math.Sqrt((along * along) + (across * across));
        }

        private double At(int i, int j)
        {
            var known = _heights[i, j];
            if (double.IsNaN(known))
            {
                _heights[i, j] = known = _height(_minX + i, _minZ + j);
            }

            return known;
        }
    }

    private sealed class Candidate
    {
        public double X;
        public double Z;
        public double Depth;
        public double Across;
        public double U;
        public double V;
        public double Edge;
        public double Slope;
        public int Clear;
    }
}
