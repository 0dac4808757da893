/*
 * Builds fine height grids for each hole from a bare-earth elevation raster and stores them as
 * survey patches. Each hole gets two grids aligned with the line from its first to its last
 * centreline point: a 2-unit strip covering the centreline and tees with margins, and a 1-unit
 * square around the green end. Requests sizes one raster bounding box per hole from that layout,
 * and Add later resamples the raster fetched for the same hole index onto both grids. Missing
 * samples are filled from neighbours, the grid mean or the coarse terrain, and Coverage counts
 * holes that ended up with a usable patch.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>Fine 1–2 m grids along a hole and around each green, sampled from the bare-earth raster.</summary>
    public static class CourseDetail
    {
        public const double GreenCell = 1.0;
        public const double HoleCell = 2.0;
        /// <summary>
        /// Margins added around the centreline and tee extents, in the same units as the cell
        /// sizes: Beside on both sides across the axis, Behind before the start and Beyond past the
        /// end. Beyond is also the search radius for a green near the last centreline point.
        /// </summary>
        private const double Beside = 65.0;
        private const double Behind = 25.0;
        private const double Beyond = 45.0;
        /// <summary>
        /// Added to the green's radius to size the square green grid; the half-width is then capped
        /// at 60.
        /// </summary>
        private const double RoundGreen = 24.0;
        /// <summary>
        /// Upper bound on the raster width and height that Requests will ask for; the pixel spacing
        /// grows until both fit.
        /// </summary>
        private const int MaxPixels = 1600;
        private const double PixelDegrees = 8.98315290521004e-06;
        /// <summary>
        /// Largest fraction of unsampled cells a grid may have: above MaxGreenGaps a grid needs
        /// coarse terrain to fill from, and a strip is dropped above MaxStripGaps even then.
        /// </summary>
        public const double MaxGreenGaps = 0.02;
        public const double MaxStripGaps = 0.15;

        /// <summary>
        /// Counts holes whose number appears on at least one usable patch. Several patches for one
        /// hole count once, and patches for numbers not in the hole list count nothing; holes
        /// receives the total hole count, or 0 for a null survey.
        /// </summary>
        public static int Coverage(CourseSurvey survey, out int holes)
        {
            holes = survey?.holes?.Count ?? 0;
            if (holes == 0 || survey.detail == null || survey.detail.Count == 0) return 0;
            var numbered = new HashSet<int>();
            foreach (var patch in survey.detail)
                if (patch != null && patch.IsUsable) numbered.Add(patch.hole);
            int covered = 0;
            foreach (var hole in survey.holes)
                if (hole != null && numbered.Contains(hole.number)) covered++;
            return covered;
        }

        /// <summary>
        /// Produces one raster request per hole that has a valid layout, listing holes with no
        /// layout not at all. The box encloses the four corners of both grids plus a 6-unit margin,
        /// converted to latitude and longitude around the survey's origin.
        /// </summary>
        public static List<DetailRequest> Requests(CourseSpec course)
        {
            var requests = new List<DetailRequest>();
            if (course?.survey == null) return requests;
            var map = new LocalMap(course.survey.latitude, course.survey.longitude);
            for (int i = 0; i < course.survey.holes.Count; i++)
            {
                var layout = LayoutOf(course.survey, i);
                if (layout == null) continue;
                double west = double.MaxValue, south = double.MaxValue, east = double.MinValue, north = double.MinValue;
                foreach (var grid in new[] { layout.Hole, layout.Green })
                {
                    // The four corner cells of each rotated grid are enough, since the grid is a
                    // rectangle and its extreme coordinates lie at its corners.
                    foreach (int column in new[] { 0, grid.Columns - 1 })
                        foreach (int row in new[] { 0, grid.Rows - 1 })
                        {
                            grid.ToMap(column, row, out double x, out double y);
                            west = Math.Min(west, x);
                            east = Math.Max(east, x);
                            south = Math.Min(south, y);
                            north = Math.Max(north, y);
                        }
                }
                map.ToGeo(west - 6, south - 6, out double latitudeSouth, out double longitudeWest);
                map.ToGeo(east + 6, north + 6, out double latitudeNorth, out double longitudeEast);

                // The spacing starts at PixelDegrees and grows by a quarter each step until
                // neither span exceeds MaxPixels. Example: a span of 2000 spacings becomes 1600
                // after one step and stops there, since 1600 is not greater than the limit.
                double spacing = PixelDegrees;
                while ((latitudeNorth - latitudeSouth) / spacing > MaxPixels || (longitudeEast - longitudeWest) / spacing > MaxPixels)
                    spacing *= 1.25;
                // Rounding up keeps the whole box covered, and at least 2 pixels per side lets
                // bilinear sampling work.
                int width = Math.Max(2, (int)Math.Ceiling((longitudeEast - longitudeWest) / spacing));
                int height = Math.Max(2, (int)Math.Ceiling((latitudeNorth - latitudeSouth) / spacing));
                // North and East are recomputed from the pixel counts so the box is exactly width
                // by height pixels of the chosen spacing, slightly larger than the computed
                // extent.
                requests.Add(new DetailRequest
                {
                    HoleIndex = i,
                    South = latitudeSouth,
                    West = longitudeWest,
                    North = latitudeSouth + height * spacing,
                    East = longitudeWest + width * spacing,
                    Width = width,
                    Height = height,
                });
            }
            return requests;
        }

        /// <summary>Resample both grids for the hole at <paramref name="holeIndex"/> from a fetched
        /// elevation raster. Returns the patches added (0–2: hole and/or green).</summary>
        public static int Add(CourseSpec course, int holeIndex, ElevationRaster raster)
            => Add(course, holeIndex, raster, out _);

        /// <summary>
        /// Samples the strip and the green grid for one hole from the raster and replaces any
        /// earlier patch of the same kind for that hole number. A grid with too many unsampled
        /// cells is skipped, so the result is 0, 1 or 2. stripFilled is the strip's fraction of
        /// unsampled cells before filling, left at 0 if the strip was skipped.
        /// </summary>
        public static int Add(CourseSpec course, int holeIndex, ElevationRaster raster, out double stripFilled)
        {
            stripFilled = 0;
            if (course?.survey == null || raster == null) return 0;
            var survey = course.survey;
            var layout = LayoutOf(survey, holeIndex);
            if (layout == null) return 0;
            if (survey.detail == null) survey.detail = new List<SurveyPatch>();
            int number = survey.holes[holeIndex].number;

            var map = new LocalMap(survey.latitude, survey.longitude);
            int made = 0;
            var sampled = new[]
            {
                new KeyValuePair<string, Grid>("hole", layout.Hole),
                new KeyValuePair<string, Grid>("green", layout.Green),
            };
            for (int k = 0; k < sampled.Length; k++)
            {
                var entry = sampled[k];
                // Only the strip may fall back to the coarse terrain and accept up to
                // MaxStripGaps; the green gets no coarse terrain, so it fails as soon as it
                // exceeds MaxGreenGaps.
                bool strip = entry.Key == "hole";
                float[,] heights = Sample(entry.Value, raster, map, strip ? MaxStripGaps : MaxGreenGaps,
                                          strip ? survey.terrain : null, out double missed);
                if (heights == null) continue;
                if (strip) stripFilled = missed;
                var grid = entry.Value;
                var patch = SurveyPatch.FromHeights(entry.Key, number, grid.OriginX, grid.OriginY,
                                                    grid.AxisX, grid.AxisY, grid.Cell, heights);
                // Removal happens only after a grid samples successfully, so a failed resample
                // leaves the older patch in place; null entries are also cleared here.
                survey.detail.RemoveAll(p => p == null || (p.hole == number && (p.kind ?? "") == entry.Key));
                survey.detail.Add(patch);
                made++;
            }
            return made;
        }

        /// <summary>
        /// Derives both grids from a hole's centreline, a flat list of x,y pairs. The axis is the
        /// unit vector from the first to the last point; every centreline and tee point is
        /// projected onto it and onto its perpendicular to find the extents the strip must cover.
        /// </summary>
        private static Layout LayoutOf(CourseSurvey survey, int holeIndex)
        {
            if (holeIndex < 0 || holeIndex >= survey.holes.Count) return null;
            var hole = survey.holes[holeIndex];
            var line = SurveyPoints.Parse(hole.line);
            // At least two points are needed to define an axis, and a first-to-last distance under
            // 1 makes the direction meaningless.
            if (line.Length < 4) return null;
            int last = line.Length - 2;
            double axisX = line[last] - line[0], axisY = line[last + 1] - line[1];
            double length = Math.Sqrt(axisX * axisX + axisY * axisY);
            if (length < 1) return null;
            axisX /= length;
            axisY /= length;

            // The ranges start from the axis itself (0 across, 0 to length along), so points can
            // only widen them.
            double minAcross = 0, maxAcross = 0, minAlong = 0, maxAlong = length;
            void Include(double[] points)
            {
                for (int i = 0; i + 1 < points.Length; i += 2)
                {
                    double dx = points[i] - line[0], dy = points[i + 1] - line[1];
                    // Across is positive to the right of the axis direction, matching the column
                    // direction used by Grid.ToMap.
                    minAcross = Math.Min(minAcross, dx * axisY - dy * axisX);
                    maxAcross = Math.Max(maxAcross, dx * axisY - dy * axisX);
                    minAlong = Math.Min(minAlong, dx * axisX + dy * axisY);
                    maxAlong = Math.Max(maxAlong, dx * axisX + dy * axisY);
                }
            }
            Include(line);
            Include(SurveyPoints.Parse(hole.tees));

            var strip = new Grid { AxisX = axisX, AxisY = axisY, Cell = HoleCell };
            // Example: a straight 300-unit centreline with no tees gives across −65 to 65 and
            // along −25 to 345, so 66 columns and 186 rows at 2 units per cell.
            double along = minAlong - Behind, across = maxAcross + Beside;
            double alongMax = maxAlong + Beyond, acrossMin = minAcross - Beside;
            strip.OriginX = line[0] + acrossMin * axisY + along * axisX;
            strip.OriginY = line[1] - acrossMin * axisX + along * axisY;
            strip.Columns = (int)Math.Ceiling((across - acrossMin) / HoleCell) + 1;
            strip.Rows = (int)Math.Ceiling((alongMax - along) / HoleCell) + 1;

            // The green radius is the farthest outline point from the last centreline point, never
            // less than 12. Example: radius 12 gives extent 36 and a 73 by 73 grid at 1 unit per
            // cell.
            double greenRadius = 12;
            double[] outline = GreenAt(survey, line[last], line[last + 1]);
            if (outline != null)
                for (int o = 0; o + 1 < outline.Length; o += 2)
                    greenRadius = Math.Max(greenRadius, Planar.Distance(outline[o], outline[o + 1], line[last], line[last + 1]));
            double extent = Math.Min(60, greenRadius + RoundGreen);
            var green = new Grid { AxisX = axisX, AxisY = axisY, Cell = GreenCell };
            // The origin sits extent units left of and behind the last centreline point, which
            // centres the square on it.
            green.OriginX = line[last] - extent * axisY - extent * axisX;
            green.OriginY = line[last + 1] + extent * axisX - extent * axisY;
            green.Columns = green.Rows = (int)Math.Ceiling(2 * extent / GreenCell) + 1;
            return new Layout { Hole = strip, Green = green };
        }

        /// <summary>
        /// Returns the first green outline that contains the point; otherwise the outline whose
        /// edge is nearest, if that is closer than Beyond; otherwise null. Outlines with fewer than
        /// three points are ignored.
        /// </summary>
        private static double[] GreenAt(CourseSurvey survey, double x, double y)
        {
            double[] best = null;
            double bestDistance = Beyond;
            foreach (var area in survey.areas)
            {
                if (area == null || area.kind != SurveyAreaKind.Green) continue;
                var ring = SurveyPoints.Parse(area.outline);
                if (ring.Length < 6) continue;
                if (Planar.Contains(ring, x, y)) return ring;
                double distance = Planar.DistanceToRing(ring, x, y);
                if (distance < bestDistance) { bestDistance = distance; best = ring; }
            }
            return best;
        }

        /// <summary>
        /// Fills a grid from the raster and reports the unsampled fraction through filled. A null
        /// result means too many gaps; otherwise gaps are filled by the coarse terrain when there
        /// are more than MaxGreenGaps, or by neighbours and the grid mean when there are fewer.
        /// </summary>
        private static float[,] Sample(Grid grid, ElevationRaster raster, LocalMap map,
                                       double maxGaps, SurveyTerrain coarse, out double filled)
        {
            filled = 0;
            var heights = new float[grid.Rows, grid.Columns];
            int gaps = 0;
            double sum = 0;
            // Cells wider than 1.5 average a 2 by 2 set of samples at a quarter cell from the
            // centre; smaller cells take one centre sample. A cell is a gap only when every sample
            // came back NaN.
            var offsets = grid.Cell > 1.5
                ? new[] { -0.25 * grid.Cell, 0.25 * grid.Cell }
                : new[] { 0.0 };
            for (int r = 0; r < grid.Rows; r++)
                for (int c = 0; c < grid.Columns; c++)
                {
                    double accumulated = 0;
                    int samples = 0;
                    foreach (double ox in offsets)
                        foreach (double oy in offsets)
                        {
                            // Offsets are divided by the cell size because ToMap takes fractional
                            // column and row indices.
                            grid.ToMap(c + ox / grid.Cell, r + oy / grid.Cell, out double x, out double y);
                            map.ToGeo(x, y, out double latitude, out double longitude);
                            double height = raster.HeightAt(latitude, longitude);
                            if (!double.IsNaN(height)) { accumulated += height; samples++; }
                        }
                    if (samples == 0)
                    {
                        heights[r, c] = float.NaN;
                        gaps++;
                    }
                    else
                    {
                        heights[r, c] = (float)(accumulated / samples);
                        sum += accumulated / samples;
                    }
                }
            int cells = grid.Rows * grid.Columns;
            filled = cells > 0 ? (double)gaps / cells : 0;
            // Example: a 66 by 186 strip has 12276 cells, so up to 245 gaps are filled locally and
            // up to 1841 from coarse terrain; beyond that, or without usable terrain, it returns
            // null.
            if (gaps > cells * MaxGreenGaps && (coarse == null || !coarse.IsUsable || gaps > cells * maxGaps))
                return null;
            if (gaps > cells * MaxGreenGaps)
                return FillFromCoarse(grid, heights, coarse);
            float mean = (float)(sum / Math.Max(1, cells - gaps));
            // Each gap takes the average of its known neighbours, diagonals included. Values
            // filled earlier in a pass are already visible to later cells in that same pass, so a
            // pass can spread across several cells along the scan order.
            for (int pass = 0; pass < 4 && gaps > 0; pass++)
                // Any known neighbour, diagonals included.
                for (int r = 0; r < grid.Rows; r++)
                    for (int c = 0; c < grid.Columns; c++)
                    {
                        if (!float.IsNaN(heights[r, c])) continue;
                        float value = 0;
                        int count = 0;
                        for (int rr = -1; rr <= 1; rr++)
                            for (int cc = -1; cc <= 1; cc++)
                            {
                                int nr = r + rr, nc = c + cc;
                                if (nr < 0 || nc < 0 || nr >= grid.Rows || nc >= grid.Columns) continue;
                                if (float.IsNaN(heights[nr, nc])) continue;
                                value += heights[nr, nc];
                                count++;
                            }
                        if (count > 0) { heights[r, c] = value / count; gaps--; }
                    }
            // Gaps still unfilled after four passes take the mean of the originally sampled cells.
            for (int r = 0; r < grid.Rows; r++)
                for (int c = 0; c < grid.Columns; c++)
                    if (float.IsNaN(heights[r, c])) heights[r, c] = mean;
            return heights;
        }

        /// <summary>Fill a detail grid's gap cells from the coarse terrain, lifted by the patch's
        /// own mean detail−coarse offset.</summary>
        private static float[,] FillFromCoarse(Grid grid, float[,] heights, SurveyTerrain coarse)
        {
            // Example: if the known detail cells average 0.8 above the coarse surface, each gap
            // gets the coarse height at its centre plus 0.8. With no known cells, the offset is 0.
            float[,] ground = coarse.ToHeights();
            double offset = 0;
            int measured = 0;
            for (int r = 0; r < grid.Rows; r++)
                for (int c = 0; c < grid.Columns; c++)
                    if (!float.IsNaN(heights[r, c]))
                    {
                        grid.ToMap(c, r, out double x, out double y);
                        offset += heights[r, c] - CoarseAt(coarse, ground, x, y);
                        measured++;
                    }
            offset = measured > 0 ? offset / measured : 0;
            for (int r = 0; r < grid.Rows; r++)
                for (int c = 0; c < grid.Columns; c++)
                    if (float.IsNaN(heights[r, c]))
                    {
                        grid.ToMap(c, r, out double x, out double y);
                        heights[r, c] = (float)(CoarseAt(coarse, ground, x, y) + offset);
                    }
            return heights;
        }

        /// <summary>
        /// Bilinear coarse-terrain height at a local x,y, with the position clamped to the
        /// terrain's extent. Clamping the base index to one short of the last row or column keeps
        /// the +1 neighbour in range; at the far edge the weight then becomes 1.
        /// </summary>
        private static double CoarseAt(SurveyTerrain terrain, float[,] ground, double x, double y)
        {
            double ex = Math.Max(0, Math.Min(terrain.columns - 1.0, (x - terrain.west) / terrain.cellSize));
            double ny = Math.Max(0, Math.Min(terrain.rows - 1.0, (y - terrain.south) / terrain.cellSize));
            int ix = Math.Min(terrain.columns - 2, (int)ex), iy = Math.Min(terrain.rows - 2, (int)ny);
            double fx = ex - ix, fy = ny - iy;
            return (ground[iy, ix] * (1 - fx) + ground[iy, ix + 1] * fx) * (1 - fy)
                 + (ground[iy + 1, ix] * (1 - fx) + ground[iy + 1, ix + 1] * fx) * fy;
        }

        /// <summary>Separable Gaussian over the local grid (stated sigma; edges clamp to the border).</summary>
        public static float[,] Blur(float[,] heights, double sigma)
        {
            // Below a sigma of 0.2 the same array is returned without copying; otherwise the
            // result is a new array. Example: sigma 1 gives a radius of 3 and a 7-tap kernel
            // normalised to sum to 1, applied first along rows and then down columns.
            if (sigma < 0.2) return heights;
            int radius = Math.Max(1, (int)Math.Ceiling(sigma * 2.5));
            var kernel = new float[2 * radius + 1];
            float total = 0;
            for (int i = -radius; i <= radius; i++)
            {
                kernel[i + radius] = (float)Math.Exp(-0.5 * i * i / (sigma * sigma));
                total += kernel[i + radius];
            }
            for (int i = 0; i < kernel.Length; i++) kernel[i] /= total;
            int rows = heights.GetLength(0), columns = heights.GetLength(1);
            var horizontal = new float[rows, columns];
            var result = new float[rows, columns];
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    float accumulated = 0;
                    for (int k = -radius; k <= radius; k++)
                        accumulated += heights[row, Math.Max(0, Math.Min(columns - 1, column + k))] * kernel[k + radius];
                    horizontal[row, column] = accumulated;
                }
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    float accumulated = 0;
                    for (int k = -radius; k <= radius; k++)
                        accumulated += horizontal[Math.Max(0, Math.Min(rows - 1, row + k)), column] * kernel[k + radius];
                    result[row, column] = accumulated;
                }
            return result;
        }

        /// <summary>
        /// A rotated rectangular grid: columns step to the right of the axis, rows step along it,
        /// each by Cell units from the origin cell.
        /// </summary>
        private sealed class Grid
        {
            public double OriginX, OriginY, AxisX, AxisY, Cell;
            public int Columns, Rows;

            public void ToMap(double column, double row, out double x, out double y)
            {
                double east = column * Cell, north = row * Cell;
                x = OriginX + east * AxisY + north * AxisX;
                y = OriginY - east * AxisX + north * AxisY;
            }
        }

        private sealed class Layout
        {
            public Grid Hole, Green;
        }
    }
}
