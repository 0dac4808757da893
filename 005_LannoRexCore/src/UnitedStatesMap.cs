/*
 * Scan-converts an outline of the lower 48 states, plus an optional Alaska or Hawaii inset, into a
 * grid of land coverage bytes, and maps latitude and longitude onto that grid. Outline rings from
 * UnitedStatesOutline are densified, projected with an Albers conic projection, and fitted into
 * the pixel box by a Frame holding one scale and two offsets. Each pixel row is sampled on eight
 * scanlines, with lake spans subtracted from land spans. TryPlace uses the same Frame as the
 * outlines, so placed points line up with the raster, and TryPin nudges a point onto nearby land.
 * Maps are cached per size and inset under a lock, so For returns shared instances.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    public sealed class UnitedStatesMap
    {
        /// <summary>
        /// Rasterize stores covered fraction times 255, so 128 means about half a pixel is land.
        /// </summary>
        public const int LandThreshold = 128;
        private const int Samples = 8;
        /// <summary>
        /// Largest step in degrees between neighbouring outline points after densifying, so edges
        /// follow the projection's curves.
        /// </summary>
        private const double LongestStep = 1;

        private static readonly Albers s_lower48 = new Albers(29.5, 45.5, 23, -96);
        private static readonly Albers s_alaska = new Albers(55, 65, 50, -154);
        private static readonly Albers s_hawaii = new Albers(8, 18, 3, -157);

        /// <summary>
        /// Cache of built maps keyed by size and inset; For reads and writes it only while holding
        /// s_lock.
        /// </summary>
        private static readonly Dictionary<long, UnitedStatesMap> s_made =
            new Dictionary<long, UnitedStatesMap>();
        private static readonly object s_lock = new object();
        private static readonly Comparison<Span> s_byStart = (a, b) => a.From.CompareTo(b.From);

        /// <summary>
        /// One byte per pixel in row-major order, indexed row * Width + column.
        /// </summary>
        private readonly byte[] _land;
        private readonly Frame _main;
        /// <summary>
        /// Left as default, with a null Projection, when there is no inset; TryPlace checks for
        /// that.
        /// </summary>
        private readonly Frame _inset;

        private UnitedStatesMap(int width, int height, UnitedStatesPart inset)
        {
            Width = width;
            Height = height;
            Inset = inset;

            // Margin of 4% of the height, e.g. 10 pixels on a 250-pixel-tall map.
            double margin = 0.04 * height;
            var land = new List<double[]>();
            var lakes = new List<double[]>();

            var mainland = Projected(s_lower48, UnitedStatesOutline.Land(UnitedStatesPart.Lower48));
            // The mainland is centred in its box; the inset below is instead anchored at its left
            // and bottom bounds.
            _main = Fit(s_lower48, mainland, margin, margin,
                width - margin, height - margin, centered: true);
            land.AddRange(ToPixels(_main, mainland));
            // Lakes are projected through the mainland frame only and are subtracted from all land
            // rings, the inset's included.
            lakes.AddRange(ToPixels(_main, Projected(s_lower48, UnitedStatesOutline.Lakes())));

            if (inset == UnitedStatesPart.Alaska || inset == UnitedStatesPart.Hawaii)
            {
                var projection = inset == UnitedStatesPart.Alaska ? s_alaska : s_hawaii;
                double left = margin, bottom = 0.6 * margin;
                double maxWidth = (inset == UnitedStatesPart.Alaska ? 0.30 : 0.34) * width;
                double maxHeight = (inset == UnitedStatesPart.Alaska ? 0.33 : 0.30) * height;

                var rings = Projected(projection, UnitedStatesOutline.Land(inset));
                _inset = Fit(projection, rings, left, bottom, left + maxWidth, bottom + maxHeight, false);
                land.AddRange(ToPixels(_inset, rings));
            }

            _land = Rasterize(width, height, land, lakes);
        }

        public int Width { get; }

        public int Height { get; }

        public UnitedStatesPart Inset { get; }

        public static UnitedStatesMap For(int width, int height,
            UnitedStatesPart inset = UnitedStatesPart.Lower48)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            if (inset != UnitedStatesPart.Alaska && inset != UnitedStatesPart.Hawaii)
                inset = UnitedStatesPart.Lower48;

            // Width fills the upper 32 bits; height is shifted by 2, leaving the low two bits for
            // the inset value.
            long key = ((long)width << 32) | ((long)height << 2) | (int)inset;
            lock (s_lock)
            {
                UnitedStatesMap map;
                if (!s_made.TryGetValue(key, out map))
                {
                    map = new UnitedStatesMap(width, height, inset);
                    s_made.Add(key, map);
                }
                return map;
            }
        }

        public static UnitedStatesPart InsetFor(double latitude, double longitude)
            => UnitedStatesOutline.PartOf(latitude, longitude);

        public int LandAt(int column, int row)
        {
            // Cells outside the grid count as no land, which lets TryPin scan a square that
            // overhangs the edges.
            if (column < 0 || row < 0 || column >= Width || row >= Height) return 0;
            return _land[row * Width + column];
        }

        public bool TryPlace(double latitude, double longitude, out double x, out double y)
        {
            x = 0;
            y = 0;
            // An infinite latitude fails the greater-than-90 test.
            if (double.IsNaN(latitude) || double.IsNaN(longitude)
                || double.IsInfinity(longitude) || Math.Abs(latitude) > 90) return false;

            var part = UnitedStatesOutline.PartOf(latitude, longitude);
            // A point in the part that is not this map's inset gets a default Frame and is
            // rejected below.
            var frame = part == UnitedStatesPart.Lower48 ? _main
                : part == Inset ? _inset : default(Frame);
            if (frame.Projection == null) return false;

            double px, py;
            frame.Place(latitude, longitude, out px, out py);
            // A point exactly on the right or far edge, x == Width or y == Height, still counts as
            // placed.
            if (px < 0 || py < 0 || px > Width || py > Height) return false;

            x = px;
            y = py;
            return true;
        }

        public bool TryPin(double latitude, double longitude, out double x, out double y)
        {
            if (!TryPlace(latitude, longitude, out x, out y)) return false;

            int column = (int)Math.Floor(x), row = (int)Math.Floor(y);
            // The point already sits on a pixel at least half land, so its exact position is kept.
            if (LandAt(column, row) >= LandThreshold) return true;

            // Search radius is at least 2 pixels, otherwise about 1% of the width, e.g. 8 on an
            // 800-pixel map.
            int reach = Math.Max(2, (int)Math.Round(Width / 100.0));
            // Starting from the radius plus a half, squared, limits winners to pixel centres,
            // measured at c + 0.5 and r + 0.5, inside roughly a circle of that radius.
            var best = (reach + 0.5) * (reach + 0.5);
            var bestColumn = -1;
            var bestRow = -1;
            for (var r = row - reach; r <= row + reach; r++)
                for (var c = column - reach; c <= column + reach; c++)
                    if (LandAt(c, r) >= LandThreshold)
                    {
                        double dx = c + 0.5 - x, dy = r + 0.5 - y;
                        var distance = dx * dx + dy * dy;
                        if (distance < best) { best = distance; bestColumn = c; bestRow = r; }
                    }

            // With no land in reach, the placed position stays and the pin still succeeds.
            if (bestColumn >= 0)
            {
                x = bestColumn + 0.5;
                y = bestRow + 0.5;
            }
            return true;
        }

        /// <summary>
        /// Turns rings of longitude, latitude pairs into projected x, y pairs, adding interpolated
        /// points before each vertex; a 3.5-degree edge gets ceil(3.5) = 4 pieces, adding 3 points.
        /// </summary>
        private static List<double[]> Projected(Albers projection, List<double[]> rings)
        {
            var projected = new List<double[]>(rings.Count);
            var points = new List<double>();

            foreach (var ring in rings)
            {
                points.Clear();
                for (var i = 0; i + 1 < ring.Length; i += 2)
                {
                    if (i >= 2)
                    {
                        double fromLon = ring[i - 2], fromLat = ring[i - 1];
                        // The longitude difference goes through UnitedStatesOutline.Longitude, as
                        // the projection does with its own longitudes.
                        double dLon = UnitedStatesOutline.Longitude(ring[i] - fromLon);
                        double dLat = ring[i + 1] - fromLat;
                        int pieces = (int)Math.Ceiling(
                            Math.Max(Math.Abs(dLon), Math.Abs(dLat)) / LongestStep);
                        for (var piece = 1; piece < pieces; piece++)
                        {
                            double t = (double)piece / pieces;
                            double sx, sy;
                            projection.Project(fromLat + dLat * t,
                                fromLon + dLon * t, out sx, out sy);
                            points.Add(sx);
                            points.Add(sy);
                        }
                    }
                    double px, py;
                    projection.Project(ring[i + 1], ring[i], out px, out py);
                    points.Add(px);
                    points.Add(py);
                }
                projected.Add(points.ToArray());
            }

            return projected;
        }

        /// <summary>
        /// Finds the bounding box of every projected point and the largest uniform scale that fits
        /// it; e.g. a 100-pixel box over an extent of 50 gives scale 2.
        /// </summary>
        private static Frame Fit(Albers projection, List<double[]> projected,
            double left, double bottom, double right, double top, bool centered)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var ring in projected)
                for (var i = 0; i + 1 < ring.Length; i += 2)
                {
                    minX = Math.Min(minX, ring[i]);
                    maxX = Math.Max(maxX, ring[i]);
                    minY = Math.Min(minY, ring[i + 1]);
                    maxY = Math.Max(maxY, ring[i + 1]);
                }

            // The 1e-9 floor keeps a zero-width or zero-height extent from dividing by zero.
            double scale = Math.Min((right - left) / Math.Max(1e-9, maxX - minX),
                (top - bottom) / Math.Max(1e-9, maxY - minY));

            // Centred mode splits the spare room evenly on both sides; otherwise the minimum
            // corner lands on left and bottom.
            double offsetX = centered
                ? 0.5 * (left + right - (minX + maxX) * scale)
                : left - minX * scale;
            double offsetY = centered
                ? 0.5 * (bottom + top - (minY + maxY) * scale)
                : bottom - minY * scale;
            return new Frame(projection, scale, offsetX, offsetY);
        }

        private static List<double[]> ToPixels(Frame frame, List<double[]> projected)
        {
            var pixels = new List<double[]>(projected.Count);
            foreach (var ring in projected)
            {
                var point = new double[ring.Length];
                for (var i = 0; i + 1 < ring.Length; i += 2)
                {
                    point[i] = ring[i] * frame.Scale + frame.OffsetX;
                    point[i + 1] = ring[i + 1] * frame.Scale + frame.OffsetY;
                }
                pixels.Add(point);
            }
            return pixels;
        }

        /// <summary>
        /// Each of the eight scanlines per row adds one eighth of each column's covered width, so a
        /// fully covered pixel sums to 1 and becomes 255.
        /// </summary>
        private static byte[] Rasterize(int width, int height,
            List<double[]> land, List<double[]> lakes)
        {
            var result = new byte[width * height];
            var coverage = new double[width];
            var crossings = new List<double>();
            var landSpans = new List<Span>();
            var lakeSpans = new List<Span>();
            var clipped = new List<Span>();

            for (var row = 0; row < height; row++)
            {
                Array.Clear(coverage, 0, width);
                for (var sample = 0; sample < Samples; sample++)
                {
                    double scanY = row + (sample + 0.5) / Samples;
                    Spans(land, scanY, crossings, landSpans);
                    Spans(lakes, scanY, crossings, lakeSpans);
                    Subtract(landSpans, lakeSpans, clipped);
                    foreach (var span in clipped) Cover(coverage, span.From, span.To, 1.0 / Samples);
                }

                for (var column = 0; column < width; column++)
                    result[row * width + column] = (byte)Math.Max(0,
                        Math.Min(255, (int)Math.Round(coverage[column] * 255)));
            }

            return result;
        }

        /// <summary>
        /// Pairs each ring's sorted crossings into inside spans, then sorts all spans by start and
        /// merges overlapping ones, so separate rings form one union.
        /// </summary>
        private static void Spans(List<double[]> rings, double y,
            List<double> crossings, List<Span> spans)
        {
            spans.Clear();
            foreach (var ring in rings)
            {
                crossings.Clear();
                for (var i = 0; i + 3 < ring.Length; i += 2)
                {
                    double y1 = ring[i + 1], y2 = ring[i + 3];
                    // The half-open test counts a vertex on the scanline once and skips horizontal
                    // edges, so y2 - y1 is never zero here.
                    if ((y1 <= y && y2 > y) || (y2 <= y && y1 > y))
                        crossings.Add(ring[i] + (y - y1) * (ring[i + 2] - ring[i]) / (y2 - y1));
                }
                crossings.Sort();
                for (var i = 0; i + 1 < crossings.Count; i += 2)
                    spans.Add(new Span(crossings[i], crossings[i + 1]));
            }

            spans.Sort(s_byStart);
            var kept = 0;
            for (var i = 0; i < spans.Count; i++)
                if (kept > 0 && spans[i].From <= spans[kept - 1].To)
                    spans[kept - 1] = new Span(spans[kept - 1].From,
                        Math.Max(spans[kept - 1].To, spans[i].To));
                else
                    spans[kept++] = spans[i];
            spans.RemoveRange(kept, spans.Count - kept);
        }

        /// <summary>
        /// Both lists come sorted and merged from Spans, so holes only advance; span 2..10 with
        /// holes 4..5 and 7..12 keeps 2..4 and 5..7.
        /// </summary>
        private static void Subtract(List<Span> spans, List<Span> holes, List<Span> kept)
        {
            kept.Clear();
            var h = 0;
            foreach (var span in spans)
            {
                double from = span.From;
                while (h < holes.Count && holes[h].To <= from) h++;
                var x = h;
                while (x < holes.Count && holes[x].From < span.To)
                {
                    if (holes[x].From > from) kept.Add(new Span(from, holes[x].From));
                    from = Math.Max(from, holes[x].To);
                    x++;
                }
                if (from < span.To) kept.Add(new Span(from, span.To));
            }
        }

        /// <summary>
        /// Adds partial weight at the fractional ends and full weight between; 2.25..4.5 with
        /// weight 1 adds 0.75 to column 2, 1 to column 3 and 0.5 to column 4.
        /// </summary>
        private static void Cover(double[] coverage, double from, double to, double weight)
        {
            from = Math.Max(0, from);
            to = Math.Min(coverage.Length, to);
            if (to <= from) return;

            int first = (int)from, last = (int)to;
            if (first == last) { coverage[first] += (to - from) * weight; return; }

            coverage[first] += (first + 1 - from) * weight;
            for (var x = first + 1; x < last; x++) coverage[x] += weight;
            // After clamping, to can equal the array length, where no column exists for the zero
            // remainder.
            if (last < coverage.Length) coverage[last] += (to - last) * weight;
        }

        private readonly struct Span
        {
            public Span(double from, double to) { From = from; To = to; }
            public double From { get; }
            public double To { get; }
        }

        /// <summary>
        /// Maps projected coordinates to pixels with the same scale and offsets that ToPixels
        /// applies to the outlines.
        /// </summary>
        private readonly struct Frame
        {
            public Frame(Albers projection, double scale, double offsetX, double offsetY)
            {
                Projection = projection;
                Scale = scale;
                OffsetX = offsetX;
                OffsetY = offsetY;
            }

            public Albers Projection { get; }
            public double Scale { get; }
            public double OffsetX { get; }
            public double OffsetY { get; }

            public void Place(double latitude, double longitude, out double x, out double y)
            {
                double px, py;
                Projection.Project(latitude, longitude, out px, out py);
                x = px * Scale + OffsetX;
                y = py * Scale + OffsetY;
            }
        }

        /// <summary>
        /// Spherical Albers equal-area conic projection: n and C come from the two standard
        /// parallels, rho0 from the origin latitude.
        /// </summary>
        private sealed class Albers
        {
            private readonly double _n;
            private readonly double _c;
            private readonly double _rho0;
            private readonly double _centralMeridian;

            public Albers(double parallel1, double parallel2, double originLatitude,
                double centralMeridian)
            {
                var sin1 = Math.Sin(Radians(parallel1));
                var cos1 = Math.Cos(Radians(parallel1));
                _n = 0.5 * (sin1 + Math.Sin(Radians(parallel2)));
                _c = cos1 * cos1 + 2 * _n * sin1;
                _rho0 = Math.Sqrt(_c - 2 * _n * Math.Sin(Radians(originLatitude))) / _n;
                _centralMeridian = centralMeridian;
            }

            public void Project(double latitude, double longitude, out double x, out double y)
            {
                double theta = _n * Radians(
                    UnitedStatesOutline.Longitude(longitude - _centralMeridian));
                // Max(0, ...) keeps the square root defined where the expression would drop below
                // zero.
                double rho = Math.Sqrt(Math.Max(0,
                    _c - 2 * _n * Math.Sin(Radians(latitude)))) / _n;
                x = rho * Math.Sin(theta);
                // With positive n, x grows east of the central meridian and y grows north of the
                // origin latitude.
                y = _rho0 - rho * Math.Cos(theta);
            }

            private static double Radians(double degrees) => degrees * Math.PI / 180;
        }
    }
}
