/*
 * Builds seeded, tileable noise as byte arrays: two 3D blocks that mix gradient noise with
 * cellular "billow" noise, and a 2D map of domain-warped ridged streaks. Each generator draws all
 * its random lattices or grids from one seeded Random before any parallel work. It then fills a
 * float array slice by slice with Parallel.For. Samples sit at cell centres, (i + 0.5) / size, and
 * each lattice is read at a whole number of cells per block, so the result wraps at the block
 * edge. The 3D blocks are scaled to bytes by their own minimum and maximum, and the 2D map by
 * rank; WithSmallerCopies averages a 3D block down into its mip chain.
 */
using System;
using System.Threading.Tasks;

namespace LannoRex.Game
{
    // Tileable noise blocks for the sky's clouds: a 3D shape block, a 3D
    // detail block and a 2D cirrus map. Each is periodic at its size, so it
    // repeats across the sky without seams.
    public static class CloudNoise
    {
        /// <summary>
        /// These are the block edge lengths CloudTextures uses. ShapeSize and DetailSize must pass
        /// Check; CirrusSize only needs to pass the wider test in Cirrus.
        /// </summary>
        public const int ShapeSize = 128;
        public const int DetailSize = 32;
        public const int CirrusSize = 512;

        // Values 0..1, length size³, index = (z * size + y) * size + x, and
        // periodic at size.
        public static byte[] Shape(int size, int seed)
        {
            // All lattices are drawn below in a fixed order, so the same seed gives the same
            // block. Changing the order or count of draws changes every later lattice.
            Check(size);
            var random = new Random(seed);
            // Gradient lattices of 4, 8, 16 and 32 cells. Each is sampled at u times its own cell
            // count, so it repeats a whole number of times per block.
            var smooth = new[]
            {
                Directions(4, random), Directions(8, random),
                Directions(16, random), Directions(DetailSize, random),
            };
            // These are point lattices for the cellular layers; billows[1] and billows[2] are each
            // read by more than one of the sums below.
            var billows = new[]
            {
                Points(4, random), Points(8, random),
                Points(16, random), Points(32, random),
            };
            // The lambda writes only cells of its own z slice, so the slices can be filled in
            // parallel without locks.
            var values = new float[size * size * size];
            Parallel.For(0, size, z =>
            {
                var w = (z + 0.5f) / size;
                for (int y = 0; y < size; y++)
                {
                    var v = (y + 0.5f) / size;
                    var row = size * (y + size * z);
                    for (int x = 0; x < size; x++)
                    {
                        var u = (x + 0.5f) / size;

                        // Four levels of gradient noise, weights 1, ½, ¼, ⅛.
                        float smoothSum = 0, weight = 1, total = 0;
                        for (int o = 0; o < smooth.Length; o++)
                        {
                            var n = smooth[o].Cells;
                            smoothSum += weight * Smooth(smooth[o], u * n, v * n, w * n);
                            total += weight;
                            weight *= 0.5f;
                        }
                        // Dividing by the weight total, 1.875, keeps the sum in a single octave's
                        // range of roughly -1..1 before the absolute value folds it into 0..1.
                        var a = Math.Abs(smoothSum / total);

                        // Each sum's weights add up to 1 (0.625 + 0.25 + 0.125, or 0.75 + 0.25),
                        // so each stays within 0..1 like a single Billow.
                        var finer =
                            Billow(billows[1], u * 8, v * 8, w * 8) * 0.625f +
                            Billow(billows[2], u * 16, v * 16, w * 16) * 0.25f +
                            Billow(billows[3], u * 32, v * 32, w * 32) * 0.125f;
                        var coarser =
                            Billow(billows[0], u * 4, v * 4, w * 4) * 0.625f +
                            Billow(billows[1], u * 8, v * 8, w * 8) * 0.25f +
                            Billow(billows[2], u * 16, v * 16, w * 16) * 0.125f;
                        var finest =
                            Billow(billows[2], u * 16, v * 16, w * 16) * 0.75f +
                            Billow(billows[3], u * 32, v * 32, w * 32) * 0.25f;
                        // Cellular noise over the gradient noise.
                        var combined = coarser + a * (1f - coarser);
                        // Since below lies in 0..1, combined always lies in [below - 1, 1], and
                        // the next line maps that range onto 0..1. For example, below 0.5 and
                        // combined 0.75 give (0.75 + 0.5) / 1.5 ≈ 0.83.
                        var below = coarser * 0.625f + finer * 0.25f + finest * 0.125f;
                        values[row + x] = (combined - (below - 1)) / (2 - below);
                    }
                }
            });
            // The floats are stretched to the block's own min and max, so the lowest cell becomes
            // 0 and the highest 255.
            return Bytes(values);
        }

        // Three cellular layers on the detail block.
        public static byte[] Detail(int size, int seed)
        {
            Check(size);
            var random = new Random(seed);
            // Detail uses the same seeding and layout rules as Shape, but only cellular noise at
            // 2, 4 and 8 cells per block, weighted 0.625, 0.25 and 0.125 so the sum stays in 0..1.
            var billows = new[]
            {
                Points(2, random), Points(4, random),
                Points(8, random),
            };
            var values = new float[size * size * size];
            Parallel.For(0, size, z =>
            {
                var w = (z + 0.5f) / size;
                for (int y = 0; y < size; y++)
                {
                    var v = (y + 0.5f) / size;
                    var row = size * (y + size * z);
                    for (int x = 0; x < size; x++)
                    {
                        var u = (x + 0.5f) / size;
                        values[row + x] =
                            Billow(billows[0], u * 2, v * 2, w * 2) * 0.625f +
                            Billow(billows[1], u * 4, v * 4, w * 4) * 0.25f +
                            Billow(billows[2], u * 8, v * 8, w * 8) * 0.125f;
                    }
                }
            });
            return Bytes(values);
        }

        // Streaky high cloud: warped ridged streaks modulated by broad bands,
        // then evened so each byte level covers the same share of the map.
        public static byte[] Cirrus(int size, int seed)
        {
            // This allows sizes up to 2048, beyond Check's 256. The term (size & (size - 1)) is
            // zero only for powers of two; for example, 512 & 511 = 0.
            if (size < 2 || size > 2048 || (size & (size - 1)) != 0)
            {
                throw new ArgumentOutOfRangeException("size", "A power of two from 2 to 2048.");
            }
            var random = new Random(seed);
            // The warp and hook grids offset the sample point before the streaks are read. They
            // are periodic in u and v, so the offset is too, and the warped map still tiles.
            var warpX = new Grid(4, 4, random);
            var warpY = new Grid(4, 4, random);
            var hookX = new Grid(16, 16, random);
            var hookY = new Grid(16, 16, random);
            // A grid with far fewer cells across x than y gives features much longer along x. At 3
            // by 24 they are eight times longer, which draws the streaks out along x.
            var bands = new Grid(2, 8, random);
            var streaks = new[]
            {
                new Grid(3, 24, random), new Grid(6, 48, random),
                new Grid(12, 96, random), new Grid(24, 192, random),
            };
            var values = new float[size * size];
            // The streak octaves are weighted 1, 0.55, 0.3025, 0.166375.
            Parallel.For(0, size, y =>
            {
                var v = (y + 0.5f) / size;
                var row = size * y;
                for (int x = 0; x < size; x++)
                {
                    var u = (x + 0.5f) / size;
                    // Warped coordinates can fall below 0 or above 1; Smooth(Grid, ...) wraps
                    // them, so no clamp is needed.
                    var dx = u + 0.06f * Smooth(warpX, u, v) + 0.012f * Smooth(hookX, u, v);
                    var dy = v + 0.035f * Smooth(warpY, u, v) + 0.010f * Smooth(hookY, u, v);
                    float raw = 0, weight = 1, total = 0;
                    foreach (var grid in streaks)
                    {
                        // One minus the absolute noise peaks where the noise crosses zero, and
                        // squaring sharpens those ridges into thin wisps.
                        var wisp = 1 - Math.Abs(Smooth(grid, dx, dy));
                        raw += weight * wisp * wisp;
                        total += weight;
                        weight *= 0.55f;
                    }
                    // band maps the noise into 0..1. Squaring it then scales the streaks by 0.2 to
                    // 1, so the faintest bands keep a fifth of their strength.
                    var band = 0.5f + 0.5f * Smooth(bands, dx, dy);
                    values[row + x] = raw / total * (0.2f + 0.8f * band * band);
                }
            });
            // Ranking rather than min-max scaling spreads the values evenly over all 256 byte
            // levels.
            return Evened(values);
        }

        // Mip i from mip i-1, 2x2x2 averaged.
        public static byte[][] WithSmallerCopies(byte[] block, int size)
        {
            // Check allows only powers of two, so halving always lands on 1. A 128 block yields 8
            // arrays (128, 64, …, 1) and a 32 block yields 6.
            Check(size);
            if (block == null || block.Length != size * size * size)
            {
                throw new ArgumentException("A block of " + size + " cells a side is wanted.", "block");
            }
            var mips = new System.Collections.Generic.List<byte[]> { block };
            var source = block;
            // size is reused as the current level's edge length and halved each pass, while source
            // always points at the level just made.
            for (; size > 1; size /= 2)
            {
                var half = size / 2;
                var copy = new byte[half * half * half];
                for (int z = 0; z < half; z++)
                for (int y = 0; y < half; y++)
                for (int x = 0; x < half; x++)
                {
                    var sum = 0;
                    // Bits 0, 1 and 2 of c pick the x, y and z offset of each of the eight
                    // children.
                    for (int c = 0; c < 8; c++)
                    {
                        var cx = 2 * x + (c & 1);
                        var cy = 2 * y + ((c >> 1) & 1);
                        var cz = 2 * z + ((c >> 2) & 1);
                        sum += source[cx + size * (cy + size * cz)];
                    }
                    // Adding 4 before dividing rounds to nearest: children summing to 1020 (mean
                    // 127.5) give 128.
                    copy[x + half * (y + half * z)] = (byte)((sum + 4) / 8);
                }
                mips.Add(copy);
                source = copy;
            }
            return mips.ToArray();
        }

        /// <summary>
        /// This accepts only powers of two from 2 to 256, so the 3D generators and
        /// WithSmallerCopies can halve a block evenly down to one cell.
        /// </summary>
        static void Check(int size)
        {
            if (size < 2 || size > 256 || (size & (size - 1)) != 0)
            {
                throw new ArgumentOutOfRangeException("size", "A power of two from 2 to 256.");
            }
        }

        // Scaled to the array's own range rather than an assumed one.
        static byte[] Bytes(float[] values)
        {
            var low = float.MaxValue;
            var high = float.MinValue;
            for (int i = 0; i < values.Length; i++)
            {
                low = Math.Min(low, values[i]);
                high = Math.Max(high, values[i]);
            }
            // The 1e-6 floor keeps a flat array from dividing by zero, in which case every byte is
            // 0. For example, with low 0.2 and high 0.8, the value 0.35 maps to 255 × 0.15 / 0.6 =
            // 63.75, which rounds to 64.
            var scale = Math.Max(1e-6f, high - low);
            var bytes = new byte[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[i] = (byte)Math.Round(255f * (values[i] - low) / scale);
            }
            return bytes;
        }

        // Each value becomes its rank in the map, scaled to 0..255.
        static byte[] Evened(float[] values)
        {
            var order = new int[values.Length];
            for (int i = 0; i < order.Length; i++)
            {
                order[i] = i;
            }
            // Sorting a clone by value carries the indices along, so order[rank] is the cell
            // holding that rank and the input array is left untouched. Equal values still get
            // distinct ranks.
            Array.Sort((float[])values.Clone(), order);
            var bytes = new byte[values.Length];
            for (int rank = 0; rank < order.Length; rank++)
            {
                // rank × 256 / length runs from 0 up to 255 for the last rank. With 512 × 512
                // cells, each byte level gets exactly 1024 cells.
                bytes[order[rank]] = (byte)(rank * 256L / order.Length);
            }
            return bytes;
        }

        // Unit-vector gradients on a periodic 2D grid, blended with the
        // quintic ease.
        static float Smooth(Grid grid, float u, float v)
        {
            var fx = u * grid.CellsX;
            var fy = v * grid.CellsY;
            // Floor (rather than truncation) and the double modulo below wrap negative warped
            // coordinates. For example, u × 4 = -0.3 gives cell 3 with dx 0.7.
            var x = (float)Math.Floor(fx);
            var y = (float)Math.Floor(fy);
            var dx = fx - x;
            var dy = fy - y;
            int x0 = ((int)x % grid.CellsX + grid.CellsX) % grid.CellsX;
            int y0 = ((int)y % grid.CellsY + grid.CellsY) % grid.CellsY;
            int x1 = x0 + 1 == grid.CellsX ? 0 : x0 + 1;
            int y1 = y0 + 1 == grid.CellsY ? 0 : y0 + 1;
            // Each corner's gradient is dotted with the offset from that corner, hence dx - 1 and
            // dy - 1 for the far corners.
            var h00 = Along(grid, x0, y0, dx, dy);
            var h10 = Along(grid, x1, y0, dx - 1, dy);
            var h01 = Along(grid, x0, y1, dx, dy - 1);
            var h11 = Along(grid, x1, y1, dx - 1, dy - 1);
            var tx = Ease(dx);
            var ty = Ease(dy);
            // With unit gradients the blend stays within ±√2/2, so the √2 factor widens it to
            // roughly -1..1.
            return Mix(Mix(h00, h10, tx), Mix(h01, h11, tx), ty) * 1.41421f;
        }

        static float Along(Grid grid, int x, int y, float dx, float dy)
        {
            // Cells are stored row by row, with x varying fastest.
            var i = x + grid.CellsX * y;
            return grid.X[i] * dx + grid.Y[i] * dy;
        }

        // One random point per cell.
        static Lattice Points(int cells, Random random)
        {
            // Point coordinates are offsets in 0..1 inside their own cell; Billow adds the cell
            // index to place them.
            var lattice = new Lattice(cells);
            for (int i = 0; i < lattice.X.Length; i++)
            {
                lattice.X[i] = (float)random.NextDouble();
                lattice.Y[i] = (float)random.NextDouble();
                lattice.Z[i] = (float)random.NextDouble();
            }
            return lattice;
        }

        // A unit vector per cell, drawn uniformly over the sphere.
        static Lattice Directions(int cells, Random random)
        {
            var lattice = new Lattice(cells);
            for (int i = 0; i < lattice.X.Length; i++)
            {
                // A uniform z in -1..1 with a uniform angle gives directions uniform over the
                // sphere. That z lands in the Y component.
                var z = random.NextDouble() * 2 - 1;
                var angle = random.NextDouble() * 2 * Math.PI;
                var flat = Math.Sqrt(1 - z * z);
                lattice.X[i] = (float)(flat * Math.Cos(angle));
                lattice.Y[i] = (float)z;
                lattice.Z[i] = (float)(flat * Math.Sin(angle));
            }
            return lattice;
        }

        // Gradient noise on a periodic 3D lattice, blended with the quintic ease.
        static float Smooth(Lattice lattice, float x, float y, float z)
        {
            var n = lattice.Cells;
            // Truncation equals floor here, because the callers pass only non-negative coordinates
            // below the cell count. The modulo then leaves x0 unchanged, and the x1 wrap joins the
            // last cell back to cell 0.
            var x0 = (int)x;
            var y0 = (int)y;
            var z0 = (int)z;
            var dx = x - x0;
            var dy = y - y0;
            var dz = z - z0;
            x0 %= n;
            y0 %= n;
            z0 %= n;
            int x1 = x0 + 1 == n ? 0 : x0 + 1;
            int y1 = y0 + 1 == n ? 0 : y0 + 1;
            int z1 = z0 + 1 == n ? 0 : z0 + 1;
            var tx = Ease(dx);
            var ty = Ease(dy);
            var tz = Ease(dz);
            var c00 = Mix(Along(lattice, x0, y0, z0, dx, dy, dz), Along(lattice, x1, y0, z0, dx - 1, dy, dz), tx);
            var c10 = Mix(Along(lattice, x0, y1, z0, dx, dy - 1, dz), Along(lattice, x1, y1, z0, dx - 1, dy - 1, dz), tx);
            var c01 = Mix(Along(lattice, x0, y0, z1, dx, dy, dz - 1), Along(lattice, x1, y0, z1, dx - 1, dy, dz - 1), tx);
            var c11 = Mix(Along(lattice, x0, y1, z1, dx, dy - 1, dz - 1), Along(lattice, x1, y1, z1, dx - 1, dy - 1, dz - 1), tx);
            // For unit gradients the 3D blend stays within ±√3/2, so the 1.1547 factor (2/√3)
            // widens it to roughly -1..1.
            return Mix(Mix(c00, c10, ty), Mix(c01, c11, ty), tz) * 1.1547f;
        }

        static float Along(Lattice lattice, int x, int y, int z, float dx, float dy, float dz)
        {
            var i = x + lattice.Cells * (y + lattice.Cells * z);
            return lattice.X[i] * dx + lattice.Y[i] * dy + lattice.Z[i] * dz;
        }

        static float Ease(float t)
        {
            // This computes 6t⁵ − 15t⁴ + 10t³, which is 0 at 0 and 1 at 1 with zero first and
            // second derivatives at both ends, so cell seams don't show. For example, Ease(0.5) =
            // 0.5.
            return t * t * t * (t * (t * 6 - 15) + 10);
        }

        static float Mix(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        // One minus the distance to the nearest of this level's points,
        // searched over the 3×3×3 cells around the sample with wrap-around,
        // clamped to 0..1.
        static float Billow(Lattice points, float x, float y, float z)
        {
            // Distances are in cell units. The squared distance is compared, and the square root
            // is taken once at the end.
            var n = points.Cells;
            var cx = (int)x;
            var cy = (int)y;
            var cz = (int)z;
            var nearest = float.MaxValue;
            for (int dz = -1; dz <= 1; dz++)
            {
                var wz = cz + dz;
                // Wrapping by one step is enough because cx lies in 0..n-1 and the neighbour
                // offset is -1..1. The unwrapped wz places the neighbour's point, so a wrapped
                // point lands on the correct side of the sample.
                var az = wz < 0 ? wz + n : (wz >= n ? wz - n : wz);
                for (int dy = -1; dy <= 1; dy++)
                {
                    var wy = cy + dy;
                    var ay = wy < 0 ? wy + n : (wy >= n ? wy - n : wy);
                    var row = n * (ay + n * az);
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        var wx = cx + dx;
                        var ax = wx < 0 ? wx + n : (wx >= n ? wx - n : wx);
                        var i = row + ax;
                        var ex = wx + points.X[i] - x;
                        var ey = wy + points.Y[i] - y;
                        var ez = wz + points.Z[i] - z;
                        var d = ex * ex + ey * ey + ez * ez;
                        if (d < nearest)
                        {
                            nearest = d;
                        }
                    }
                }
            }
            // For example, a nearest point 0.3 cells away gives 0.7, and one a full cell or more
            // away gives 0.
            return 1 - Math.Min(1, (float)Math.Sqrt(nearest));
        }

        /// <summary>
        /// Each array holds Cells³ entries indexed x + Cells × (y + Cells × z). Points fills them
        /// with in-cell positions and Directions with unit vectors.
        /// </summary>
        sealed class Lattice
        {
            public readonly int Cells;
            public readonly float[] X;
            public readonly float[] Y;
            public readonly float[] Z;

            public Lattice(int cells)
            {
                Cells = cells;
                var count = cells * cells * cells;
                X = new float[count];
                Y = new float[count];
                Z = new float[count];
            }
        }

        /// <summary>
        /// This is a 2D gradient grid whose cell counts across x and y may differ. Each cell gets a
        /// unit vector at a uniformly random angle.
        /// </summary>
        sealed class Grid
        {
            public readonly int CellsX;
            public readonly int CellsY;
            public readonly float[] X;
            public readonly float[] Y;

            public Grid(int cellsX, int cellsY, Random random)
            {
                CellsX = cellsX;
                CellsY = cellsY;
                X = new float[cellsX * cellsY];
                Y = new float[cellsX * cellsY];
                for (int i = 0; i < X.Length; i++)
                {
                    var angle = random.NextDouble() * 2 * Math.PI;
                    X[i] = (float)Math.Cos(angle);
                    Y[i] = (float)Math.Sin(angle);
                }
            }
        }
    }
}
