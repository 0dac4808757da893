using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    // The part of a surveyed hole that reads the survey where the hole's own ground stands:
    // map points turned into the ground's metres and back, the survey's heights, its detail
    // patches, its canopy and its bounds, all through the hole's survey frame.
    public sealed partial class SurveyedHoleLayout
    {
        /// <summary>Map x,y pairs as points on the hole's ground.</summary>
        private Vector2[] ToLocal(double[] pairs)
        {
            var points = new Vector2[pairs.Length / 2];
            for (int i = 0; i < points.Length; i++) points[i] = ToTerrain(pairs[2 * i], pairs[2 * i + 1]);
            return points;
        }

        /// <summary>Map points as points on the hole's ground.</summary>
        private Vector2[] ToLocal(Vector2[] mapPoints)
        {
            var points = new Vector2[mapPoints.Length];
            for (int i = 0; i < points.Length; i++) points[i] = ToTerrain(mapPoints[i].x, mapPoints[i].y);
            return points;
        }

        /// <summary>One map point on the hole's ground, in metres from its corner.</summary>
        public Vector2 ToTerrain(double mapX, double mapY)
        {
            _frame.ToLocal(mapX, mapY, out double x, out double z);
            return new Vector2((float)x, (float)z);
        }

        /// <summary>The survey's height under a point of the hole's ground, before the block's offset.</summary>
        private float Survey(float x, float z)
        {
            _frame.ToMap(x, z, out double mapX, out double mapY);
            return SurveyHeightAt(_survey, mapX, mapY);
        }

        /// <summary>
        /// The survey's detail patches that reach this ground, each with the straight map from the
        /// ground's metres to its own columns and rows (the frame and the patch are both turned
        /// and scaled, never bent, so three points fix it).
        /// </summary>
        private Patch[] PatchesOnThisGround()
        {
            var patches = new List<Patch>();
            if (_survey.detail == null) return patches.ToArray();
            foreach (SurveyPatch surveyed in _survey.detail)
            {
                if (surveyed == null || !surveyed.IsUsable) continue;
                GridAt(surveyed, 0f, 0f, out double column0, out double row0);
                GridAt(surveyed, 1f, 0f, out double columnX, out double rowX);
                GridAt(surveyed, 0f, 1f, out double columnZ, out double rowZ);
                var patch = new Patch
                {
                    Columns = surveyed.columns,
                    Rows = surveyed.rows,
                    Cell = (float)surveyed.cellSize,
                    Column0 = (float)column0,
                    ColumnX = (float)(columnX - column0),
                    ColumnZ = (float)(columnZ - column0),
                    Row0 = (float)row0,
                    RowX = (float)(rowX - row0),
                    RowZ = (float)(rowZ - row0),
                };
                if (Reaches(patch)) patches.Add(patch);
            }
            return patches.ToArray();
        }

        private void GridAt(SurveyPatch patch, float x, float z, out double column, out double row)
        {
            _frame.ToMap(x, z, out double mapX, out double mapY);
            patch.ToGrid(mapX, mapY, out column, out row);
        }

        /// <summary>Whether any corner of the patch lies on the ground, or the ground's middle lies in the patch.</summary>
        private bool Reaches(Patch patch)
        {
            float size = TerrainSize;
            float column = patch.ColumnX * size * 0.5f + patch.ColumnZ * size * 0.5f + patch.Column0;
            float row = patch.RowX * size * 0.5f + patch.RowZ * size * 0.5f + patch.Row0;
            if (column >= 0f && row >= 0f && column <= patch.Columns - 1 && row <= patch.Rows - 1) return true;
            // The inverse of the patch's map, for its corners.
            float det = patch.ColumnX * patch.RowZ - patch.ColumnZ * patch.RowX;
            if (Mathf.Abs(det) < 1e-9f) return false;
            foreach (var corner in new[] { new Vector2(0, 0), new Vector2(patch.Columns - 1, 0), new Vector2(0, patch.Rows - 1), new Vector2(patch.Columns - 1, patch.Rows - 1) })
            {
                float c = corner.x - patch.Column0, r = corner.y - patch.Row0;
                float x = (c * patch.RowZ - r * patch.ColumnZ) / det;
                float z = (r * patch.ColumnX - c * patch.RowX) / det;
                if (x >= 0f && z >= 0f && x <= size && z <= size) return true;
            }
            return false;
        }

        /// <summary>The canopy cover at a point relative to the survey's mean (0 to 1); -1 where there is none.</summary>
        public float CanopyAt(float x, float z)
        {
            var canopy = _survey.canopy;
            if (canopy == null || !canopy.IsUsable) return -1f;
            _frame.ToMap(x, z, out double mapX, out double mapY);
            return canopy.RelativeAt(CanopyGrid(canopy), mapX, mapY);
        }

        /// <summary>The canopy cover at a point in percent; -1 where there is none.</summary>
        public float CanopyPercentAt(float x, float z)
        {
            var canopy = _survey.canopy;
            if (canopy == null || !canopy.IsUsable) return -1f;
            _frame.ToMap(x, z, out double mapX, out double mapY);
            return canopy.PercentAt(CanopyGrid(canopy), mapX, mapY);
        }

        /// <summary>Whether a point of the hole's ground is out of bounds under a rule; never where the rule draws no line.</summary>
        public bool OutOfBoundsUnder(OutOfBoundsRules rules, float x, float z)
        {
            var line = LineUnder(rules);
            if (line.Rule == null) return false;
            _frame.ToMap(x, z, out double mapX, out double mapY);
            return line.Rule.IsOut(mapX, mapY);
        }
    }
}
