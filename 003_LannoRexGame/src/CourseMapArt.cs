/*
 * Paints a course into a row-major array of Color32, width by height, in three passes. First, a
 * surface code and a height in pixel units are filled in for each square, using two arrays that
 * every painting step shares. Next, Colour turns each code into its palette colour and shades it
 * by the slope. Last, Marks, meaning the dotted lines of play and the tee and pin dots, are
 * blended on top. A surveyed course is framed around its holes and their key areas; a designed
 * course is tiled as one cell per hole at a common scale. A later paint overwrites an earlier one
 * unless a filter stops it, so the order of calls decides which feature shows.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    // Draws the course: the playing area if it was surveyed, or the holes
    // themselves if they were designed. Pure, so it can be tested and bound to a texture.
    public static class CourseMapArt
    {
        public const int Width = 640;
        public const int Height = 360;
        /// <summary>
        /// This is also palette entry 0, so unpainted squares and any code past the palette take
        /// it.
        /// </summary>
        public static readonly Color32 Background = new Color32(13, 21, 29, 255);

        private static readonly Color32 s_line = new Color32(255, 255, 255, 255);
        private static readonly Color32 s_pin = new Color32(235, 50, 40, 255);

        // What each square is painted, in place of its surface, so that survey
        // features the physics has no surface for still have a colour.
        private const byte Nothing = 0;
        /// <summary>
        /// The codes index s_palette, so each code must match the position of its colour in
        /// Palette.
        /// </summary>
        private const byte Rough = 1;
        private const byte Woods = 2;
        private const byte Fairway = 3;
        private const byte Tee = 4;
        private const byte Green = 5;
        private const byte Bunker = 6;
        private const byte Water = 7;
        private const byte Building = 8;
        private const byte Path = 9;
        private const byte Road = 10;
        private const byte Native = 11;

        // Half-width in metres of the rough laid along a surveyed line of play.
        private const double RoughReach = 38.0;

        /// <summary>
        /// Built once when the type is first used; entry i is the colour for code i.
        /// </summary>
        private static readonly Color32[] s_palette = Palette();

        /// <summary>
        /// Woods (2) and Road (10) have fixed colours here; every other entry comes from
        /// HoleMapRenderer.
        /// </summary>
        private static Color32[] Palette() => new Color32[]
        {
            Background,
            HoleMapRenderer.ColorOf(SurfaceType.Rough),
            new Color32(26, 56, 26, 255),
            HoleMapRenderer.ColorOf(SurfaceType.Fairway),
            HoleMapRenderer.ColorOf(SurfaceType.Tee),
            HoleMapRenderer.ColorOf(SurfaceType.Green),
            HoleMapRenderer.ColorOf(SurfaceType.Bunker),
            HoleMapRenderer.ColorOf(SurfaceType.Water),
            HoleMapRenderer.BuildingColor,
            HoleMapRenderer.ColorOf(SurfaceType.CartPath),
            new Color32(92, 92, 97, 255),
            HoleMapRenderer.ColorOf(SurfaceType.Native)
        };

        // width and height default to the standard page.
        public static Color32[] Paint(CourseSpec course, int width = Width, int height = Height)
        {
            // Sizes are clamped to at least 1, so a width of 0 gives an image one square wide
            // rather than empty arrays.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            byte[] codes = new byte[width * height];
            float[] heights = new float[width * height];
            // NaN marks a square with no height; Colour leaves such squares unshaded.
            for (int i = 0; i < heights.Length; i++) heights[i] = float.NaN;
            var marks = new List<Mark>();

            // A null course, or one with no holes, yields a plain background image.
            if (course != null && course.holes != null && course.holes.Count > 0)
            {
                if (course.IsSurveyed && course.survey.holes != null && course.survey.holes.Count > 0)
                    PaintSurvey(course.survey, codes, heights, marks, width, height);
                else
                    PaintDesigned(course, codes, heights, marks, width, height);
            }

            // Marks are drawn only after colouring, so they blend over ground that is already
            // shaded.
            Color32[] pixels = Colour(codes, heights, width, height);
            foreach (Mark mark in marks) mark.Draw(pixels, width, height);
            return pixels;
        }

        // A measured course: its surveyed areas, lines and trees, with each
        // hole's line of play dotted and its tee and pin marked.
        private static void PaintSurvey(CourseSurvey survey, byte[] codes, float[] heights,
            List<Mark> marks, int width, int height)
        {
            // The frame is fitted to the holes' lines, pins and tees, plus the fairways, greens
            // and tees below; everything else is cropped to that frame.
            var area = new Bounds2();
            var lines = new List<double[]>();
            foreach (SurveyHole hole in survey.holes)
            {
                if (hole == null) continue;
                double[] line = SurveyPoints.Parse(hole.line);
                lines.Add(line);
                area.Add(line);
                area.Add(SurveyPoints.Parse(hole.pin));
                area.Add(SurveyPoints.Parse(hole.tees));
            }

            var areas = new List<KeyValuePair<SurveyArea, List<double[]>>>();
            foreach (SurveyArea surveyed in survey.areas ?? new List<SurveyArea>())
            {
                if (surveyed == null) continue;
                var rings = new List<double[]> { SurveyPoints.Parse(surveyed.outline) };
                if (surveyed.islands != null)
                    foreach (string island in surveyed.islands) rings.Add(SurveyPoints.Parse(island));
                areas.Add(new KeyValuePair<SurveyArea, List<double[]>>(surveyed, rings));
                // Only areas tied to a hole (hole > 0) of the fairway, green or tee kinds enlarge
                // the frame, so outlying woods or water do not widen the view.
                if (surveyed.hole > 0 && (surveyed.kind == SurveyAreaKind.Fairway
                    || surveyed.kind == SurveyAreaKind.Green || surveyed.kind == SurveyAreaKind.Tee))
                    area.Add(rings[0]);
            }
            // If nothing has a position, every square keeps code Nothing and a NaN height.
            if (area.IsEmpty) return;

            // The margin is the larger of 35 m and 6% of the longer side. For 1200 by 800 m the
            // margin is 72 m, giving 1344 by 944 m. Matching 640:360 widens this to about 1678 m,
            // which is about 2.62 m per pixel.
            Frame frame = Frame.Around(area, Math.Max(35.0, 0.06 * Math.Max(area.Width, area.Height)), width, height);

            // The ground is read first, so water below sea level lies under everything painted
            // later, and the rough filter leaves it alone.
            ReadGround(survey.terrain, survey.seaLevel, frame, codes, heights);

            // A band of rough around each line of play and each pin, laid only
            // on ground nothing else has painted.
            double apron = RoughReach / frame.MetersPerPixel;
            foreach (double[] line in lines)
                Stroke(codes, frame, line, apron, Rough, code => code == Nothing);
            // A pin is a single point, so Stroke paints a disc of 30 m around it.
            foreach (SurveyHole hole in survey.holes)
                if (hole != null) Stroke(codes, frame, SurveyPoints.Parse(hole.pin),
                    30.0 / frame.MetersPerPixel, Rough, code => code == Nothing);

            // Order: woods, single trees, fairway, tee, green, bunker, then lines, then water and
            // buildings last, so water and buildings cover anything painted earlier.
            PaintAreas(codes, frame, areas, SurveyAreaKind.Woods, Woods);
            PaintSingleTrees(codes, frame, survey.trees);
            PaintAreas(codes, frame, areas, SurveyAreaKind.Fairway, Fairway);
            PaintAreas(codes, frame, areas, SurveyAreaKind.Tee, Tee);
            PaintAreas(codes, frame, areas, SurveyAreaKind.Green, Green);
            PaintAreas(codes, frame, areas, SurveyAreaKind.Bunker, Bunker);

            foreach (SurveyLine surveyed in survey.lines ?? new List<SurveyLine>())
            {
                // Tree rows are skipped here. Streams paint water, roads paint road, and every
                // other kind paints path.
                if (surveyed == null || surveyed.kind == SurveyLineKind.TreeRow) continue;
                byte code = surveyed.kind == SurveyLineKind.Stream ? Water
                    : surveyed.kind == SurveyLineKind.Road ? Road : Path;
                // Fences are 2.5 m wide, roads at least 5 m and others at least 2 m. The radius is
                // half the width in pixels, at least 0.5; for example, a 3 m path at 2.62 m per
                // pixel gives about 0.57.
                double lineWidth = surveyed.kind == SurveyLineKind.Fence ? 2.5
                    : Math.Max(surveyed.kind == SurveyLineKind.Road ? 5.0 : 2.0, surveyed.width);
                Stroke(codes, frame, SurveyPoints.Parse(surveyed.points),
                    Math.Max(0.5, 0.5 * lineWidth / frame.MetersPerPixel), code);
            }

            PaintAreas(codes, frame, areas, SurveyAreaKind.Water, Water);
            PaintAreas(codes, frame, areas, SurveyAreaKind.Building, Building);

            foreach (SurveyHole hole in survey.holes)
            {
                if (hole == null) continue;
                double[] line = SurveyPoints.Parse(hole.line);
                double[] tees = SurveyPoints.Parse(hole.tees);
                double[] pin = SurveyPoints.Parse(hole.pin);
                marks.Add(Mark.Dotted(frame, line));
                // The tee dot uses the last coordinate pair of the tees string; the pin dot uses
                // the first pair of the pin string.
                if (tees.Length >= 2)
                    marks.Add(Mark.Dot(frame.Column(tees[tees.Length - 2]), frame.Row(tees[tees.Length - 1]), 1.5f, s_line, 0.9f));
                if (pin.Length >= 2)
                    marks.Add(Mark.Dot(frame.Column(pin[0]), frame.Row(pin[1]), 2.2f, s_pin, 1.0f));
            }
        }

        // The survey's own terrain, where it covers: squares outside it keep NaN
        // and flat shading, and ground within 0.2 m above sea level reads as water.
        private static void ReadGround(SurveyTerrain terrain, double? seaLevel, Frame frame,
            byte[] codes, float[] heights)
        {
            // Without usable terrain, heights stay NaN and the sea-level test is not run.
            if (terrain == null || !terrain.IsUsable) return;
            float[,] surveyedHeights = terrain.ToHeights();
            // The first index of the grid runs with Y (south to north) and the second with X (west
            // to east).
            int grid = surveyedHeights.GetLength(0);
            int gridColumns = surveyedHeights.GetLength(1);

            for (int r = 0; r < frame.Rows; r++)
            {
                double gz = (frame.YAt(r) - terrain.south) / terrain.cellSize;
                // Rows whose centres lie outside the grid are skipped and keep NaN.
                if (gz < 0.0 || gz > grid - 1) continue;
                // Clamping keeps iz + 1 inside the grid: at gz = grid - 1, iz is grid - 2 and fz
                // is 1, which reads the last row exactly.
                int iz = Math.Min(grid - 2, (int)gz);
                double fz = gz - iz;
                for (int col = 0; col < frame.Columns; col++)
                {
                    double gx = (frame.XAt(col) - terrain.west) / terrain.cellSize;
                    if (gx < 0.0 || gx > gridColumns - 1) continue;
                    int ix = Math.Min(gridColumns - 2, (int)gx);
                    double fx = gx - ix;
                    // Bilinear interpolation. With corners 10 and 12 on the low row, 14 and 16 on
                    // the high row, fx 0.5 and fz 0.25: low is 11, high is 15, and metres is 12.
                    double low = surveyedHeights[iz, ix] + (surveyedHeights[iz, ix + 1] - surveyedHeights[iz, ix]) * fx;
                    double high = surveyedHeights[iz + 1, ix] + (surveyedHeights[iz + 1, ix + 1] - surveyedHeights[iz + 1, ix]) * fx;
                    double metres = low + (high - low) * fz;

                    int i = r * frame.Columns + col;
                    // Heights are stored in pixels, so neighbouring differences are rise per
                    // square, the same unit as the horizontal step.
                    heights[i] = (float)(metres / frame.MetersPerPixel);
                    // With sea level 0, ground at 0.15 m becomes water and ground at 0.25 m does
                    // not.
                    if (seaLevel.HasValue && metres < seaLevel.Value + 0.2) codes[i] = Water;
                }
            }
        }

        private static void PaintAreas(byte[] codes, Frame frame,
            List<KeyValuePair<SurveyArea, List<double[]>>> areas, SurveyAreaKind kind, byte code)
        {
            // One crossings list serves every fill of this kind, so no new list is made for each
            // area or row.
            var crossings = new List<double>();
            foreach (KeyValuePair<SurveyArea, List<double[]>> surveyed in areas)
                if (surveyed.Key.kind == kind) Fill(codes, frame, surveyed.Value, code, crossings);
        }

        private static void PaintSingleTrees(byte[] codes, Frame frame, string trees)
        {
            double[] points = SurveyPoints.Parse(trees);
            // More than 60000 numbers (30000 trees) drops all single trees.
            if (points.Length > 60000) return;
            // Each tree is a disc 3 m across in pixels, never under 0.75 squares.
            double radius = Math.Max(0.75, 3.0 / frame.MetersPerPixel);
            for (int i = 0; i + 1 < points.Length; i += 2)
                Disc(codes, frame.Columns, frame.Rows, frame.Column(points[i]), frame.Row(points[i + 1]),
                    radius, Woods, code => code == Nothing || code == Rough);
        }

        // A course nothing has been measured on: its holes placed side by side,
        // each holding its generated patch of ground, all on one scale.
        private static void PaintDesigned(CourseSpec course, byte[] codes, float[] heights,
            List<Mark> marks, int width, int height)
        {
            // Up to nine holes sit in one row; more are split over two.
            int holes = course.holes.Count;
            // 18 holes give 9 columns and 2 rows; 13 holes give 7 and 2; 5 holes give 5 and 1.
            int columns = holes <= 9 ? holes : (holes + 1) / 2;
            int rows = (holes + columns - 1) / columns;
            // With 18 holes on 640 by 360, cells are 71 by 180 with left0 = 0, and each inner area
            // is 63 by 172 after a 4-square border on each side.
            int cellWidth = width / columns;
            int cellHeight = height / rows;
            int left0 = (width - cellWidth * columns) / 2;
            int top0 = (height - cellHeight * rows) / 2;
            int insideWidth = cellWidth - 8;
            int insideHeight = cellHeight - 8;
            // If cells are too small, nothing is painted and the image stays background.
            if (insideWidth < 4 || insideHeight < 4) return;

            var layouts = new HoleLayout[holes];
            // The coarsest scale any hole needs becomes the common scale, so every hole fits its
            // cell and all holes share one metres-per-pixel.
            double metersPerPixel = 0.0;
            for (int i = 0; i < holes; i++)
            {
                HoleSpec spec = course.holes[i];
                if (spec == null) continue;
                layouts[i] = new HoleLayout(spec);
                Bounds2 own = LineBounds(layouts[i].LineOfPlay);
                double reach = Reach(spec);
                metersPerPixel = Math.Max(metersPerPixel, Math.Max(
                    (own.Width + 2 * reach) / insideWidth, (own.Height + 2 * reach) / insideHeight));
            }

            for (int i = 0; i < holes; i++)
            {
                if (layouts[i] == null) continue;
                // A new line of holes on each line of the card.
                int column = i % columns;
                // Rows are filled from the highest row index down: with 2 rows, holes 1 to 9 go in
                // row 1 and holes 10 to 18 in row 0.
                int row = rows - 1 - i / columns;
                int left = left0 + column * cellWidth + 4;
                int top = top0 + row * cellHeight + 4;
                PaintHole(layouts[i], course.holes[i], metersPerPixel, codes, heights,
                    marks, width, left, top, insideWidth, insideHeight);
            }
        }

        /// <summary>
        /// Half the fairway plus 26 m; a 40 m fairway reaches 46 m from the line of play.
        /// </summary>
        private static double Reach(HoleSpec spec) => 0.5 * spec.fairwayWidthMeters + 26.0;

        private static Bounds2 LineBounds(Vector2[] line)
        {
            var bounds = new Bounds2();
            foreach (Vector2 point in line) bounds.Add(point.x, point.y);
            return bounds;
        }

        // One hole, centred on its own line of play.
        private static void PaintHole(HoleLayout layout, HoleSpec spec, double metersPerPixel,
            byte[] codes, float[] heights, List<Mark> marks, int stride,
            int x0, int y0, int w, int h)
        {
            Vector2[] line = layout.LineOfPlay;
            Bounds2 bounds = LineBounds(line);
            double reach = Reach(spec);
            // The origin puts the centre of the line's bounding box at the centre of the cell.
            double originX = 0.5 * (bounds.MinX + bounds.MaxX) - 0.5 * w * metersPerPixel;
            double originZ = 0.5 * (bounds.MinY + bounds.MaxY) - 0.5 * h * metersPerPixel;

            for (int r = 0; r < h; r++)
            {
                float pz = (float)(originZ + (r + 0.5) * metersPerPixel);
                for (int c = 0; c < w; c++)
                {
                    float px = (float)(originX + (c + 0.5) * metersPerPixel);
                    bool onHole = DistanceToLine(line, px, pz) <= reach;
                    byte code = CodeOf(layout.SurfaceAt(px, pz));
                    // Beyond the hole's reach, rough, native ground and paths
                    // are left unpainted.
                    if (!onHole && (code == Rough || code == Native || code == Path)) continue;
                    // stride is the full image width, so the index lands at this square's place in
                    // the whole picture.
                    int i = (y0 + r) * stride + x0 + c;
                    codes[i] = code;
                    // Only squares within reach get a height; the rest stay NaN and unshaded.
                    if (onHole) heights[i] = (float)(layout.HeightAt(px, pz) / metersPerPixel);
                }
            }

            // The frame's origin is moved back by x0 and y0 squares, so Column and Row give
            // whole-image coordinates for this hole's metres.
            Frame frame = Frame.Of(originX - x0 * metersPerPixel, originZ - y0 * metersPerPixel,
                metersPerPixel, stride, codes.Length / stride);
            // Vector2.y holds the ground Z, flattened into x,y pairs for Mark.Dotted.
            var p = new double[line.Length * 2];
            for (int i = 0; i < line.Length; i++) { p[2 * i] = line[i].x; p[2 * i + 1] = line[i].y; }
            marks.Add(Mark.Dotted(frame, p));
            Vector2 tee = layout.TeePosition(TeeSet.Middle);
            marks.Add(Mark.Dot(frame.Column(tee.x), frame.Row(tee.y), 1.5f, s_line, 0.9f));
            marks.Add(Mark.Dot(frame.Column(layout.Pin.x), frame.Row(layout.Pin.y), 2.2f, s_pin, 1.0f));
        }

        /// <summary>
        /// Any surface without its own case, rough included, is painted as Rough.
        /// </summary>
        private static byte CodeOf(SurfaceType surface)
        {
            switch (surface)
            {
                case SurfaceType.Tee: return Tee;
                case SurfaceType.Fairway: return Fairway;
                case SurfaceType.Green: return Green;
                case SurfaceType.Bunker: return Bunker;
                case SurfaceType.Water: return Water;
                case SurfaceType.CartPath: return Path;
                case SurfaceType.Native: return Native;
                default: return Rough;
            }
        }

        /// <summary>
        /// One point gives the distance to that point; an empty line gives double.MaxValue, so no
        /// square is on the hole.
        /// </summary>
        private static double DistanceToLine(Vector2[] line, float x, float z)
        {
            double best = double.MaxValue;
            for (int i = 1; i < line.Length; i++)
                best = Math.Min(best, DistanceToSegment(x, z, line[i - 1].x, line[i - 1].y, line[i].x, line[i].y));
            if (line.Length == 1) return Math.Sqrt((x - line[0].x) * (x - line[0].x) + (z - line[0].y) * (z - line[0].y));
            return best;
        }

        private static double DistanceToSegment(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double lengthSquared = dx * dx + dy * dy;
            // t is the projection clamped to [0, 1]; a segment of near-zero length uses its start.
            // For the point (5,3) and the segment (0,0)-(10,0), t is 0.5 and the distance is 3.
            double t = lengthSquared > 1e-9
                ? Math.Max(0.0, Math.Min(1.0, ((px - ax) * dx + (py - ay) * dy) / lengthSquared)) : 0.0;
            double ex = ax + t * dx - px, ey = ay + t * dy - py;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        // Slopes are shaded from the heights; unpainted ground takes half the
        // shading and water none.
        private static Color32[] Colour(byte[] codes, float[] heights, int width, int height)
        {
            var pixels = new Color32[codes.Length];
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    int i = r * width + c;
                    // Codes past the palette fall back to the background colour.
                    Color32 ground = s_palette[codes[i] < s_palette.Length ? codes[i] : Nothing];
                    float shade = 1f;
                    float h = heights[i];
                    // Shading needs this square's height and those of its right and next-row
                    // neighbours, so the last column and last row stay flat.
                    if (!float.IsNaN(h) && c + 1 < width && r + 1 < height)
                    {
                        float right = heights[i + 1], up = heights[i + width];
                        if (!float.IsNaN(right) && !float.IsNaN(up))
                            shade = Mathf.Clamp(1f + (-(right - h) + (up - h)) * 1.6f, 0.6f, 1.35f);
                    }
                    // Halving the deviation turns 0.76 into 0.88 on unpainted ground.
                    if (codes[i] == Nothing) shade = 1f + (shade - 1f) * 0.5f;
                    else if (codes[i] == Water) shade = 1f;
                    pixels[i] = new Color32(Scale(ground.r, shade), Scale(ground.g, shade), Scale(ground.b, shade), 255);
                }
            }
            return pixels;
        }

        /// <summary>
        /// Rounds, then clamps: 200 at a shade of 1.35 is 270, stored as 255.
        /// </summary>
        private static byte Scale(byte value, float shade) =>
            (byte)Mathf.Clamp(Mathf.RoundToInt(value * shade), 0, 255);

        // Even-odd scanline fill of the rings, reusing the caller's list of crossings.
        private static void Fill(byte[] codes, Frame frame, List<double[]> rings, byte code, List<double> crossings)
        {
            // The vertical range comes from rings of at least three points (six numbers); shorter
            // rings are ignored.
            double yMin = double.MaxValue, yMax = double.MinValue;
            foreach (double[] ring in rings)
            {
                if (ring.Length < 6) continue;
                for (int i = 1; i < ring.Length; i += 2)
                {
                    yMin = Math.Min(yMin, ring[i]);
                    yMax = Math.Max(yMax, ring[i]);
                }
            }
            // No usable ring leaves the range inverted, so nothing is filled.
            if (yMin > yMax) return;
            // Only rows whose centres fall inside the range are scanned, clipped to the picture.
            int first = Math.Max(0, (int)Math.Ceiling(frame.Row(yMin)));
            int last = Math.Min(frame.Rows - 1, (int)Math.Floor(frame.Row(yMax)));

            for (int row = first; row <= last; row++)
            {
                double y = frame.YAt(row);
                crossings.Clear();
                foreach (double[] ring in rings)
                {
                    int vertices = ring.Length / 2;
                    if (vertices < 3) continue;
                    for (int i = 0; i < vertices; i++)
                    {
                        int j = (i + 1) % vertices;
                        double ay = ring[2 * i + 1], by = ring[2 * j + 1];
                        // The half-open test counts a vertex lying on the scanline once and never
                        // counts a horizontal edge, since equal ends fail both sides.
                        if ((ay <= y && by > y) || (by <= y && ay > y))
                        {
                            double ax = ring[2 * i], bx = ring[2 * j];
                            crossings.Add(ax + (y - ay) * (bx - ax) / (by - ay));
                        }
                    }
                }
                // Sorted crossings are paired left to right, so an island ring inside an outline
                // leaves its inside unfilled. An odd last crossing is left unpaired.
                crossings.Sort();
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    // Columns whose centres lie between the two crossings are filled, clipped to
                    // the picture.
                    int from = Math.Max(0, (int)Math.Ceiling(frame.Column(crossings[i])));
                    int to = Math.Min(frame.Columns - 1, (int)Math.Floor(frame.Column(crossings[i + 1])));
                    for (int column = from; column <= to; column++) codes[row * frame.Columns + column] = code;
                }
            }
        }

        // Paints every square whose centre lies within radius of the polyline,
        // where over allows it.
        private static void Stroke(byte[] codes, Frame frame, double[] points, double radius, byte code,
            Func<byte, bool> over = null)
        {
            // n counts whole x,y pairs; a trailing odd number is ignored.
            int n = points.Length / 2;
            if (n == 0) return;
            if (n == 1) { Disc(codes, frame.Columns, frame.Rows, frame.Column(points[0]), frame.Row(points[1]), radius, code, over); return; }
            for (int i = 1; i < n; i++)
            {
                double ax = frame.Column(points[2 * i - 2]), ay = frame.Row(points[2 * i - 1]);
                double bx = frame.Column(points[2 * i]), by = frame.Row(points[2 * i + 1]);
                // The segment's box is widened by the radius and clipped, so only squares that
                // could be in reach are tested.
                int c0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, bx) - radius));
                int c1 = Math.Min(frame.Columns - 1, (int)Math.Ceiling(Math.Max(ax, bx) + radius));
                int r0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, by) - radius));
                int r1 = Math.Min(frame.Rows - 1, (int)Math.Ceiling(Math.Max(ay, by) + radius));
                for (int row = r0; row <= r1; row++)
                    for (int column = c0; column <= c1; column++)
                    {
                        int index = row * frame.Columns + column;
                        // The filter sees codes already changed by earlier segments of this
                        // stroke.
                        if (over != null && !over(codes[index])) continue;
                        // Square indices are pixel centres, the same frame that Column and Row
                        // use.
                        if (DistanceToSegment(column, row, ax, ay, bx, by) <= radius) codes[index] = code;
                    }
            }
        }

        private static void Disc(byte[] codes, int width, int height, double cx, double cy,
            double radius, byte code, Func<byte, bool> over = null)
        {
            // Squares whose integer centre lies within the radius are painted. Radius 0.75 at
            // (10.2, 5) covers only (10, 5), since (11, 5) is 0.8 away.
            int c0 = Math.Max(0, (int)Math.Floor(cx - radius)), c1 = Math.Min(width - 1, (int)Math.Ceiling(cx + radius));
            int r0 = Math.Max(0, (int)Math.Floor(cy - radius)), r1 = Math.Min(height - 1, (int)Math.Ceiling(cy + radius));
            for (int row = r0; row <= r1; row++)
                for (int column = c0; column <= c1; column++)
                    if ((column - cx) * (column - cx) + (row - cy) * (row - cy) <= radius * radius)
                    {
                        int index = row * width + column;
                        if (over == null || over(codes[index])) codes[index] = code;
                    }
        }

        // Maps metres on the ground to squares of the picture.
        private readonly struct Frame
        {
            private Frame(double x0, double y0, double metersPerPixel, int columns, int rows)
            {
                X0 = x0; Y0 = y0; MetersPerPixel = metersPerPixel; Columns = columns; Rows = rows;
            }

            public double X0 { get; }
            public double Y0 { get; }
            public double MetersPerPixel { get; }
            public int Columns { get; }
            public int Rows { get; }

            public static Frame Of(double x0, double y0, double metersPerPixel, int columns, int rows) =>
                new Frame(x0, y0, metersPerPixel, columns, rows);

            // The bounds plus margin, widened along one axis to the page's aspect.
            public static Frame Around(Bounds2 bounds, double margin, int columns, int rows)
            {
                // The bounds plus margin; one axis is then stretched so that width over depth
                // equals columns over rows.
                double width = bounds.Width + 2 * margin, depth = bounds.Height + 2 * margin;
                if (width * rows < depth * columns) width = depth * columns / rows;
                else depth = width * rows / columns;
                double centerX = 0.5 * (bounds.MinX + bounds.MaxX), centerY = 0.5 * (bounds.MinY + bounds.MaxY);
                // After widening, width / columns equals depth / rows, so one scale serves both
                // axes.
                return new Frame(centerX - 0.5 * width, centerY - 0.5 * depth, width / columns, columns, rows);
            }

            // Fractional, so that what is drawn is the ground it was drawn over.
            public double Column(double x) { return (x - X0) / MetersPerPixel - 0.5; }
            /// <summary>
            /// The inverse of YAt: Row(YAt(r)) is exactly r, so integer rows are square centres.
            /// </summary>
            public double Row(double y) { return (y - Y0) / MetersPerPixel - 0.5; }

            public double XAt(int column) { return X0 + (column + 0.5) * MetersPerPixel; }
            public double YAt(int row) { return Y0 + (row + 0.5) * MetersPerPixel; }
        }

        /// <summary>
        /// Starts inverted so the first Add sets all four sides; until then it is empty and both
        /// extents read 0.
        /// </summary>
        private sealed class Bounds2
        {
            public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;

            public bool IsEmpty { get { return MinX > MaxX; } }
            public double Width { get { return IsEmpty ? 0.0 : MaxX - MinX; } }
            public double Height { get { return IsEmpty ? 0.0 : MaxY - MinY; } }

            public void Add(double x, double y)
            {
                MinX = Math.Min(MinX, x); MinY = Math.Min(MinY, y);
                MaxX = Math.Max(MaxX, x); MaxY = Math.Max(MaxY, y);
            }

            public void Add(double[] points)
            {
                // A trailing odd value has no partner and is ignored.
                for (int i = 0; i + 1 < points.Length; i += 2) Add(points[i], points[i + 1]);
            }
        }

        // A dot or a dotted line, blended over the coloured image.
        private sealed class Mark
        {
            /// <summary>
            /// Flat x,y pairs in pixel coordinates, already mapped through a Frame.
            /// </summary>
            private double[] _pixels = new double[0];
            private float _radius;
            private Color32 _colour;
            private float _opacity;
            private bool _dotted;

            public static Mark Dot(double x, double y, float radius, Color32 colour, float opacity)
            {
                return new Mark { _pixels = new[] { x, y }, _radius = radius, _colour = colour, _opacity = opacity };
            }

            public static Mark Dotted(Frame frame, double[] points)
            {
                // A trailing odd number is dropped before mapping.
                var pixels = new double[points.Length - points.Length % 2];
                for (int i = 0; i + 1 < pixels.Length; i += 2)
                {
                    pixels[i] = frame.Column(points[i]);
                    pixels[i + 1] = frame.Row(points[i + 1]);
                }
                // A line of play is drawn as white dots of radius 0.6 at 55% opacity.
                return new Mark { _pixels = pixels, _radius = 0.6f, _colour = s_line, _opacity = 0.55f, _dotted = true };
            }

            public void Draw(Color32[] pixels, int width, int height)
            {
                if (!_dotted)
                {
                    if (_pixels.Length >= 2) Blend(pixels, width, height, _pixels[0], _pixels[1]);
                    return;
                }
                // Dots fall every 3 squares along the path, and offset carries the leftover into
                // the next segment. On a segment 7 long, dots fall at 0, 3 and 6; the next segment
                // starts its first dot 2 in.
                const double step = 3.0;
                double offset = 0.0;
                for (int i = 2; i + 1 < _pixels.Length; i += 2)
                {
                    double ax = _pixels[i - 2], ay = _pixels[i - 1], bx = _pixels[i], by = _pixels[i + 1];
                    double length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                    double distance = offset;
                    while (distance <= length)
                    {
                        // A zero-length segment puts its dot at its start.
                        double t = length > 1e-9 ? distance / length : 0.0;
                        Blend(pixels, width, height, ax + (bx - ax) * t, ay + (by - ay) * t);
                        distance += step;
                    }
                    offset = distance - length;
                }
            }

            private void Blend(Color32[] pixels, int width, int height, double cx, double cy)
            {
                int reach = (int)Math.Ceiling(_radius);
                int x = (int)Math.Round(cx), y = (int)Math.Round(cy);
                for (int row = y - reach; row <= y + reach; row++)
                    for (int column = x - reach; column <= x + reach; column++)
                    {
                        if (column < 0 || row < 0 || column >= width || row >= height) continue;
                        // The 0.35 slack widens the edge test: radius 0.6 on an integer centre
                        // covers just that square, while radius 1.5 covers a full 3 by 3 block.
                        if ((column - cx) * (column - cx) + (row - cy) * (row - cy) > (_radius + 0.35) * (_radius + 0.35)) continue;
                        Color32 under = pixels[row * width + column];
                        pixels[row * width + column] = new Color32(
                            Mix(under.r, _colour.r), Mix(under.g, _colour.g), Mix(under.b, _colour.b), 255);
                    }
            }

            /// <summary>
            /// Linear blend: under 100, over 255 at opacity 0.55 gives 100 + 155 * 0.55 = 185.25,
            /// which rounds to 185.
            /// </summary>
            private byte Mix(byte under, byte over) =>
                (byte)Mathf.Clamp(Mathf.RoundToInt(under + (over - under) * _opacity), 0, 255);
        }
    }
}
