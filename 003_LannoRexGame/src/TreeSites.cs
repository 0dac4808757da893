using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Where a draw stands, as far as it matters to what it grows: how near
    /// water, how near a road or building, and the altitude of its zone.
    /// Distance transforms of the course's own maps, so what the eye sees of
    /// the course is what the planting read.
    /// </summary>
    public sealed class TreeSites
    {
        /// <summary>
        /// Cells per side of the terrain in every distance map.
        /// </summary>
        public const int Resolution = 256;
        /// <summary>
        /// Water nearness stays at 1 within this distance of water.
        /// </summary>
        private const float BankReach = 8.0f;    // a tree to the meter within this
        /// <summary>
        /// Town and house nearness stay at 1 within this distance.
        /// </summary>
        private const float StreetReach = 12.0f; // lanes and walls are what people set them along

        private readonly float _size;
        private readonly float[] _toWater;        // meters to the nearest water, per cell
        private readonly float[] _toTown;         // ...and to the nearest road, driveway or building
        private readonly float[] _toHouses;       // ...and to the nearest building
        private readonly float _altitude;         // the zone altitude of the course

        private TreeSites(float size, float altitude, float[] toWater, float[] toTown, float[] toHouses) =>
            (_size, _altitude, _toWater, _toTown, _toHouses) = (size, altitude, toWater, toTown, toHouses);

        /// <summary>
        /// The sites of a built hole, from its surface map, buildings, roads
        /// and driveways, and, for a surveyed course, its altitude and latitude.
        /// </summary>
        public static TreeSites For(IHoleLayout layout, byte[,] surfaces)
        {
            var size = layout.TerrainSize;
            // Meters per mask cell.
            var cell = size / Resolution;
            var cells = surfaces.GetLength(0);
            var columns = surfaces.GetLength(1);
            var mask = new bool[Resolution * Resolution];
            var town = new bool[mask.Length];
            var rooves = new bool[mask.Length];

            // A mask cell is wet when any source cell under it is water, so
            // small water between cell centres still counts.
            for (var z = 0; z < Resolution; z++)
            {
                for (var x = 0; x < Resolution; x++)
                {
                    // Each mask cell maps onto a span of source rows and columns. The Max keeps at
                    // least one source cell when the surface map is coarser than 256.
                    var z0 = z * cells / Resolution;
                    var z1 = Mathf.Max(z0 + 1, (z + 1) * cells / Resolution);
                    var x0 = x * columns / Resolution;
                    var x1 = Mathf.Max(x0 + 1, (x + 1) * columns / Resolution);

                    var wet = false;
                    for (var sz = z0; sz < z1 && !wet; sz++)
                    {
                        for (var sx = x0; sx < x1; sx++)
                        {
                            if (surfaces[sz, sx] == (byte)LannoRex.Physics.SurfaceType.Water)
                            {
                                wet = true;
                                break;
                            }
                        }
                    }

                    mask[z * Resolution + x] = wet;

                    // Buildings are asked at the cell's centre.
                    town[z * Resolution + x] = rooves[z * Resolution + x] = layout.InBuilding((x + 0.5f) * cell, (z + 0.5f) * cell);
                }
            }

            foreach (var lane in layout.Roads)
            {
                Stamp(town, lane.Line, 0.5f * lane.Width, cell);
            }

            foreach (var drive in layout.Driveways)
            {
                Stamp(town, drive.Line, 0.5f * drive.Width, cell);
            }

            var survey = layout as SurveyedHoleLayout;
            // A course that is not surveyed takes zone altitude 0.
            var land = survey != null ? TreePalette.ZoneAltitude(survey.AltitudeMeters, survey.SurveyData.latitude) : 0.0f;
            return new TreeSites(size, land, Distances(mask, cell, Resolution), Distances(town, cell, Resolution), Distances(rooves, cell, Resolution));
        }

        public TreeSite At(float x, float z)
        {
            // Positions outside the terrain read the nearest edge cell.
            var ix = Mathf.Clamp((int)(x / _size * Resolution), 0, Resolution - 1);
            var i = Mathf.Clamp((int)(z / _size * Resolution), 0, Resolution - 1) * Resolution + ix;
            return new TreeSite
            {
                X = x,
                Z = z,
                Water = Nearness(_toWater[i], BankReach, TreePalette.WaterReach),
                Town = Nearness(_toTown[i], StreetReach, TreePalette.TownReach),
                Houses = Nearness(_toHouses[i], StreetReach, TreePalette.TownReach),
                Altitude = _altitude
            };
        }

        /// <summary>
        /// 1 within the near distance, falling smoothly to 0 at the far one.
        /// </summary>
        public static float Nearness(float distance, float near, float far)
        {
            // The Max avoids a division by zero when near equals far.
            var t = Mathf.Clamp01((far - distance) / Mathf.Max(0.01f, far - near));
            // This is a smoothstep. Water at 34 m gives t = 0.5 and nearness 0.5.
            return t * t * (3.0f - 2.0f * t);
        }

        private static void Stamp(bool[] mask, Vector2[] line, float half, float cell)
        {
            if (line == null)
            {
                return;
            }

            // Cells whose centre lies within half the width of the line, and
            // a little slack, are stamped.
            var reach = half / cell + 0.75f;
            for (var i = 0; i + 1 < line.Length; i++)
            {
                var a = line[i] / cell;
                var b = line[i + 1] / cell;
                var x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - reach));
                var x1 = Mathf.Min(Resolution - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + reach));
                var z0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - reach));
                var z1 = Mathf.Min(Resolution - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + reach));
                var d = b - a;
                var len2 = d.sqrMagnitude;

                for (var z = z0; z <= z1; z++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        var p = new Vector2(x + 0.5f, z + 0.5f);
                        // A segment of zero length is measured from its start point.
                        var t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / len2) : 0.0f;
                        if ((a + d * t - p).sqrMagnitude <= reach * reach)
                        {
                            mask[z * Resolution + x] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Meters from each cell to the nearest marked one, by a two-pass
        /// chamfer transform; cells far from any mark read a million meters.
        /// </summary>
        internal static float[] Distances(bool[] marked, float cell, int width = Resolution)
        {
            // With no marked cell, every distance ends at Far after the clamp below.
            const float Far = 1e6f;
            const float Diagonal = 1.4142135f;

            var rows = marked.Length / width;
            var distance = new float[marked.Length];
            for (var i = 0; i < marked.Length; i++)
            {
                distance[i] = marked[i] ? 0.0f : Far;
            }

            // Forward: from the left and the row above.
            for (var z = 0; z < rows; z++)
            {
                for (var x = 0; x < width; x++)
                {
                    var i = z * width + x;
                    var best = distance[i];
                    if (x > 0)
                    {
                        best = Mathf.Min(best, distance[i - 1] + 1.0f);
                    }

                    if (z > 0)
                    {
                        best = Mathf.Min(best, distance[i - width] + 1.0f);
                        if (x > 0)
                        {
                            best = Mathf.Min(best, distance[i - width - 1] + Diagonal);
                        }

                        if (x < width - 1)
                        {
                            best = Mathf.Min(best, distance[i - width + 1] + Diagonal);
                        }
                    }

                    distance[i] = best;
                }
            }

            // Backward: from the right and the row below.
            for (var z = rows - 1; z >= 0; z--)
            {
                for (var x = width - 1; x >= 0; x--)
                {
                    var i = z * width + x;
                    var best = distance[i];
                    if (x < width - 1)
                    {
                        best = Mathf.Min(best, distance[i + 1] + 1.0f);
                    }

                    if (z < rows - 1)
                    {
                        best = Mathf.Min(best, distance[i + width] + 1.0f);
                        if (x < width - 1)
                        {
                            best = Mathf.Min(best, distance[i + width + 1] + Diagonal);
                        }

                        if (x > 0)
                        {
                            best = Mathf.Min(best, distance[i + width - 1] + Diagonal);
                        }
                    }

                    distance[i] = best;
                }
            }

            for (var i = 0; i < distance.Length; i++)
            {
                // Chamfer steps give an approximate Euclidean distance in cells, scaled here to
                // meters.
                distance[i] = Mathf.Min(Far, distance[i] * cell);
            }

            return distance;
        }
    }
}
