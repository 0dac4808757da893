/*
 * Answers ground queries from two grids over one rectangle: a height grid whose samples lie on the
 * rectangle's edges and corners, interpolated bilinearly, and an optional grid of surface codes
 * read by nearest cell. Sample calls HeightAt at the point and half a cell to each side to build a
 * normal, and takes the surface from SurfaceAt. Both lookups clamp positions to the footprint, so
 * points outside repeat the values at the nearest edge.
 */
using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Terrain sampled on a regular grid over a rectangular footprint, with bilinear height
    /// sampling and a centred-difference normal.
    /// </summary>
    public sealed class HeightfieldGround : IGround
    {
        /// <summary>
        /// Indexed [row along z, column along x], as HeightAt reads it; heights are offsets added
        /// to OriginY.
        /// </summary>
        readonly float[,] _heights;
        /// <summary>
        /// May be null, and may have a different resolution from the height grid.
        /// </summary>
        readonly byte[,] _surfaces;
        readonly int _heightRows, _heightColumns, _surfaceRows, _surfaceColumns;
        readonly double _cellX, _cellZ;

        public HeightfieldGround(
            float[,] heights,
            byte[,] surfaces,
            double originX,
            double originY,
            double originZ,
            double sizeX,
            double sizeZ,
            SurfaceType defaultSurface = SurfaceType.Rough)
        {
            if (heights == null) throw new ArgumentNullException(nameof(heights));
            // Two samples per axis keep the cell sizes finite and let HeightAt always read a next
            // sample.
            if (heights.GetLength(0) < 2 || heights.GetLength(1) < 2)
                throw new ArgumentException("The height grid needs at least 2 x 2 samples.", nameof(heights));
            if (sizeX <= 0 || sizeZ <= 0)
                throw new ArgumentOutOfRangeException(nameof(sizeX), "The heightfield needs a positive size.");

            _heights = heights;
            _surfaces = surfaces;
            _heightRows = heights.GetLength(0);
            _heightColumns = heights.GetLength(1);
            // A null surface grid leaves these at zero; SurfaceAt returns DefaultSurface before
            // they are used.
            _surfaceRows = surfaces?.GetLength(0) ?? 0;
            _surfaceColumns = surfaces?.GetLength(1) ?? 0;

            OriginX = originX;
            OriginY = originY;
            OriginZ = originZ;
            SizeX = sizeX;
            SizeZ = sizeZ;
            DefaultSurface = defaultSurface;

            // N columns span SizeX with N−1 gaps: 5 columns over 100 m give 25 m cells.
            _cellX = sizeX / (_heightColumns - 1);
            _cellZ = sizeZ / (_heightRows - 1);
        }

        public double OriginX { get; }
        public double OriginY { get; }
        public double OriginZ { get; }
        public double SizeX { get; }
        public double SizeZ { get; }
        public SurfaceType DefaultSurface { get; }

        /// <summary>
        /// The margin shrinks the rectangle on every side; its edges count as inside.
        /// </summary>
        public bool Contains(double x, double z, double margin = 0.0)
            => x >= OriginX + margin && x <= OriginX + SizeX - margin
            && z >= OriginZ + margin && z <= OriginZ + SizeZ - margin;

        public GroundSample Sample(double x, double z)
        {
            double height = HeightAt(x, z);
            double hLeft = HeightAt(x - _cellX * 0.5, z);
            double hRight = HeightAt(x + _cellX * 0.5, z);
            double hNear = HeightAt(x, z - _cellZ * 0.5);
            double hFar = HeightAt(x, z + _cellZ * 0.5);
            // The two samples are one full cell apart, so dividing by the cell gives the slope; a
            // rise of 1 m per metre along x gives the normal (−1, 1, 0)/√2.
            double slopeX = (hRight - hLeft) / _cellX;
            double slopeZ = (hFar - hNear) / _cellZ;
            var normal = new Vec3(-slopeX, 1.0, -slopeZ).Normalized;
            return new GroundSample(height, normal, SurfaceAt(x, z));
        }

        public double HeightAt(double x, double z)
        {
            double fx = Math.Clamp((x - OriginX) / _cellX, 0.0, _heightColumns - 1);
            double fz = Math.Clamp((z - OriginZ) / _cellZ, 0.0, _heightRows - 1);
            // Truncation is a floor here, since the clamp has already made fx and fz non-negative.
            int ix = (int)fx;
            int iz = (int)fz;
            // Stepping back one sample where a position falls on the last sample, so
            // sampling exactly at the far edge does not read past the grid.
            if (ix > _heightColumns - 2) ix = _heightColumns - 2;
            if (iz > _heightRows - 2) iz = _heightRows - 2;
            // With 5 columns, fx = 2.6 gives ix 2 and tx 0.6; fx = 4 at the far edge gives ix 3
            // and tx 1, which lands on the last sample.
            double tx = fx - ix;
            double tz = fz - iz;

            double h00 = _heights[iz, ix], h10 = _heights[iz, ix + 1];
            double h01 = _heights[iz + 1, ix], h11 = _heights[iz + 1, ix + 1];
            double a = h00 + (h10 - h00) * tx;
            double b = h01 + (h11 - h01) * tx;
            return OriginY + a + (b - a) * tz;
        }

        public SurfaceType SurfaceAt(double x, double z)
        {
            if (_surfaces == null) return DefaultSurface;
            // The cell comes from the fraction of the size times the cell count, not from the
            // height spacing; a point on the far edge gives the count itself, which the clamp
            // pulls back to the last index.
            int ix = (int)Math.Clamp((x - OriginX) / SizeX * _surfaceColumns, 0, _surfaceColumns - 1);
            int iz = (int)Math.Clamp((z - OriginZ) / SizeZ * _surfaceRows, 0, _surfaceRows - 1);
            // Each byte is read as the underlying value of a SurfaceType.
            return (SurfaceType)_surfaces[iz, ix];
        }
    }
}
