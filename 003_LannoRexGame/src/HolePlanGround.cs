using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The ground a hole's analysis works over, at the resolution its own terrain was cut at,
    /// kept as the terrain's stored 16-bit height values rather than as floats, and sampled the
    /// way a terrain samples its heights.
    /// </summary>
    public sealed class HolePlanGround : IHoleGround
    {
        /// <summary>The number of points along each side of the ground.</summary>
        public int Resolution { get; }
        private readonly ushort[] _stored;

        /// <summary>The stored heights, decoded to metres once when the ground is built.</summary>
        private readonly float[] _heights;

        private readonly float _cellX, _cellZ;

        private HolePlanGround(ushort[] stored, int resolution, Vector3 size)
        {
            Resolution = resolution;
            _stored = stored;
            Size = size;
            // Resolution must be at least 2, or the cell size divides by zero.
            _cellX = size.x / (resolution - 1);
            _cellZ = size.z / (resolution - 1);
            // A stored value of MaxStored decodes to the full height, size.y.
            float scale = size.y / MaxStored;
            _heights = new float[stored.Length];
            for (int i = 0; i < stored.Length; i++)
            {
                _heights[i] = stored[i] * scale;
            }
        }

        /// <summary>Whether heights are stored rounded to nearest rather than truncated.</summary>
        public static bool RoundsToNearest => s_nearest;

        /// <summary>Builds the ground from a plan's heights, standing in for the terrain it will become.</summary>
        public static HolePlanGround Of(float[,] heights, float size, float height)
        {
            int resolution = heights.GetLength(0);
            var stored = new ushort[resolution * resolution];
            // Captured once, before the rows are spread over the pool: a vote cast while they are
            // being worked out must not change the answer they give.
            bool nearest = s_nearest;
            System.Threading.Tasks.Parallel.For(0, resolution, HolePlanner.Options, delegate (int z)
            {
                int row = z * resolution;
                for (int x = 0; x < resolution; x++)
                {
                    stored[row + x] = (ushort)Stored(heights[z, x], nearest);
                }
            });
            return new HolePlanGround(stored, resolution, new Vector3(size, height, size));
        }

        /// <summary>Builds the ground from the normalised heightmap a terrain holds.</summary>
        public static HolePlanGround FromTerrain(float[,] normalized, Vector3 size)
        {
            int resolution = normalized.GetLength(0);
            var stored = new ushort[resolution * resolution];
            // Terrain values are always rounded to nearest, matching how Holds and Learn read them
            // back.
            System.Threading.Tasks.Parallel.For(0, resolution, delegate (int z)
            {
                int row = z * resolution;
                for (int x = 0; x < resolution; x++)
                {
                    stored[row + x] = (ushort)Mathf.RoundToInt(normalized[z, x] * MaxStored);
                }
            });
            return new HolePlanGround(stored, resolution, size);
        }

        /// <summary>
        /// The stored value for a normalised height, rounded to nearest or truncated according
        /// to the rounding currently in effect.
        /// </summary>
        public static int Stored(float height) { return Stored(height, s_nearest); }
        private static int Stored(float height, bool nearest)
        {
            // Out-of-range heights are clamped, so a height of 1.2 stores as 32766.
            float scaled = Mathf.Clamp01(height) * MaxStored;
            return nearest ? (int)(scaled + 0.5f) : (int)scaled;
        }

        /// <summary>Whether a terrain's normalised heightmap is this ground, over every point.</summary>
        public bool Holds(float[,] normalized)
        {
            if (normalized == null
                || normalized.GetLength(0) != Resolution || normalized.GetLength(1) != Resolution)
            {
                return false;
            }

            bool held = true;
            // Any mismatch stops the loop; workers already running may also write false, which is
            // harmless.
            System.Threading.Tasks.Parallel.For(0, Resolution, delegate (int z, System.Threading.Tasks.ParallelLoopState state)
            {
                int row = z * Resolution;
                for (int x = 0; x < Resolution; x++)
                {
                    if (_stored[row + x] != Mathf.RoundToInt(normalized[z, x] * MaxStored))
                    {
                        held = false;
                        state.Stop();
                        return;
                    }
                }
            });
            return held;
        }

        /// <summary>
        /// Votes the rounding on a hole's own terrain: of the points where the two roundings
        /// disagree, counts which one the terrain stored, and adopts nearest unless truncation
        /// won. Returns whether the rounding in effect changed.
        /// </summary>
        public static bool Learn(float[,] heights, float[,] normalized)
        {
            if (heights == null || normalized == null
                || heights.GetLength(0) != normalized.GetLength(0)
                || heights.GetLength(1) != normalized.GetLength(1))
            {
                return false;
            }

            int nearer = 0;
            int farther = 0;
            for (int z = 0; z < heights.GetLength(0); z++)
            {
                for (int x = 0; x < heights.GetLength(1); x++)
                {
                    // The value the terrain actually stored, recovered from its normalised height.
                    int stored = Mathf.RoundToInt(normalized[z, x] * MaxStored);
                    int byNearest = Stored(heights[z, x], true);
                    int byFarther = Stored(heights[z, x], false);
                    // Only points where the two roundings differ carry a vote.
                    if (byNearest == byFarther)
                    {
                        continue;
                    }

                    // Points matching neither rounding are ignored.
                    if (stored == byNearest)
                    {
                        nearer++;
                    }
                    else if (stored == byFarther)
                    {
                        farther++;
                    }
                }
            }

            var previous = s_nearest;
            // A tie, including no votes at all, adopts nearest.
            s_nearest = nearer >= farther;
            return s_nearest != previous;
        }

        /// <summary>
        /// Whether another ground agrees with this one: the same size, and the same heights and
        /// normals over a 7×7 grid of sample points.
        /// </summary>
        public bool AgreesWith(IHoleGround terrain)
        {
            if (terrain == null || !SameSize(terrain.Size))
            {
                return false;
            }

            for (int zi = 0; zi < 7; zi++)
            {
                for (int xi = 0; xi < 7; xi++)
                {
                    // The offsets 0.37 and 0.61 keep samples off grid lines; the last row and
                    // column are clamped to the far edge.
                    var point = new Vector2(
                        Size.x * Mathf.Min(1f, (xi + 0.37f) / 6f),
                        Size.z * Mathf.Min(1f, (zi + 0.61f) / 6f));
                    if (Mathf.Abs(SampleHeight(point) - terrain.SampleHeight(point)) > 1e-4f)
                    {
                        return false;
                    }

                    float u = point.x / Size.x;
                    float v = point.y / Size.z;
                    if (Mathf.Abs(InterpolatedHeight(u, v) - terrain.InterpolatedHeight(u, v)) > 1e-4f)
                    {
                        return false;
                    }

                    // Normals are compared at a looser tolerance than heights.
                    Vector3 heldNormal = InterpolatedNormal(u, v);
                    Vector3 terrainNormal = terrain.InterpolatedNormal(u, v);
                    if (Mathf.Abs(heldNormal.x - terrainNormal.x) > 1e-3f
                        || Mathf.Abs(heldNormal.y - terrainNormal.y) > 1e-3f
                        || Mathf.Abs(heldNormal.z - terrainNormal.z) > 1e-3f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Whether a size matches this ground's, within a small relative tolerance.</summary>
        public bool SameSize(Vector3 size)
        {
            return Close(size.x, Size.x) && Close(size.y, Size.y) && Close(size.z, Size.z);
        }

        private static bool Close(float a, float b)
        {
            // Relative to the larger size, absolute for sizes under 1; so sizes near 1000 may
            // differ by 0.01.
            return Mathf.Abs(a - b) <= 1e-5f * Mathf.Max(1f, Mathf.Abs(b));
        }

        public Vector3 Size { get; }
        public float SampleHeight(Vector2 local) { return InterpolatedHeight(local.x / Size.x, local.y / Size.z); }

        /// <summary>The height at a normalised position, on one of the two triangles of its cell.</summary>
        public float InterpolatedHeight(float u, float v)
        {
            // u and v run 0 to 1 over the ground.
            float fx = u * (Resolution - 1);
            float fz = v * (Resolution - 1);
            int x0 = (int)fx, z0 = (int)fz;
            float dx = fx - x0, dz = fz - z0;
            // The cell is split along its diagonal: the point lies on the plane of the triangle
            // on its side of that diagonal rather than on a bilinear patch of all four corners.
            if (dx > dz)
            {
                // At u or v of 1, the corner past the edge is clamped by Height, so the edge row
                // is repeated.
                float h00 = Height(x0, z0);
                float h10 = Height(x0 + 1, z0);
                float h11 = Height(x0 + 1, z0 + 1);
                return h00 + (h10 - h00) * dx + (h11 - h10) * dz;
            }
            float g00 = Height(x0, z0);
            float g01 = Height(x0, z0 + 1);
            float g11 = Height(x0 + 1, z0 + 1);
            return g00 + (g11 - g01) * dx + (g01 - g00) * dz;
        }

        /// <summary>
        /// The normal at a normalised position: the Sobel normals of the cell's four corners,
        /// blended across the cell and normalised.
        /// </summary>
        public Vector3 InterpolatedNormal(float u, float v)
        {
            float fx = u * (Resolution - 1);
            float fz = v * (Resolution - 1);
            int bx = (int)fx;
            int bz = (int)fz;
            Vector3 nw = Sobel(bx, bz);
            Vector3 ne = Sobel(bx + 1, bz);
            Vector3 sw = Sobel(bx, bz + 1);
            Vector3 se = Sobel(bx + 1, bz + 1);
            float dx = fx - bx;
            float dz = fz - bz;
            Vector3 n = Blend(Blend(nw, ne, dx), Blend(sw, se, dx), dz);
            // Blending unit normals shortens them, so the result is normalised again.
            return n * (1f / Mathf.Sqrt(n.sqrMagnitude));
        }

        private static Vector3 Blend(Vector3 from, Vector3 to, float t)
        {
            return to * t + from * (1f - t);
        }

        private Vector3 Sobel(int x, int z)
        {
            float nx = -Beyond(x - 1, z - 1) - 2 * Beyond(x - 1, z) - Beyond(x - 1, z + 1)
                + Beyond(x + 1, z - 1) + 2 * Beyond(x + 1, z) + Beyond(x + 1, z + 1);
            nx /= _cellX;
            float nz = -Beyond(x - 1, z - 1) - 2 * Beyond(x, z - 1) - Beyond(x + 1, z - 1)
                + Beyond(x - 1, z + 1) + 2 * Beyond(x, z + 1) + Beyond(x + 1, z + 1);
            nz /= _cellZ;
            // The sums weigh 8 cells, hence 8 as the vertical component before normalising.
            var n = new Vector3(-nx, 8f, -nz);
            return n / n.magnitude;
        }

        /// <summary>A height, extended past the edge of the ground by mirroring the slope at its border.</summary>
        private float Beyond(int x, int z)
        {
            int last = Resolution - 1;
            if (x >= 0 && x <= last && z >= 0 && z <= last)
            {
                return _heights[z * Resolution + x];
            }

            int cx = x < 0 ? 0 : x > last ? last : x;
            int cz = z < 0 ? 0 : z > last ? last : z;
            int mx = x < 0 ? -x : x > last ? 2 * last - x : x;
            int mz = z < 0 ? -z : z > last ? 2 * last - z : z;
            // Past the edge the slope is mirrored: the border height plus its difference from the
            // inner point, e.g. border 10 and inner 9 gives 11.
            return 2f * _heights[cz * Resolution + cx] - _heights[mz * Resolution + mx];
        }

        /// <summary>
        /// 32766, not the ushort maximum, is the top of the stored range; Stored and the decode
        /// both depend on it.
        /// </summary>
        public const int MaxStored = 32766;

        private float Height(int x, int z)
        {
            // Indices are clamped to the border, used for the far corner at u or v of 1.
            if (x < 0) x = 0; else if (x >= Resolution) x = Resolution - 1;
            if (z < 0) z = 0; else if (z >= Resolution) z = Resolution - 1;
            return _heights[z * Resolution + x];
        }

        private static volatile bool s_nearest = true;
    }
}
