/*
 * Decides for any place on a course whether a ball there is out of bounds, and traces where the
 * out-of-bounds line runs on the ground. For() and Make() parse the survey into rings for the
 * mapped outline, its cutouts and any added ground, and into pieces with a reach that go into
 * uniform grids for play, buildings, passable ground, water, streets and, under the property
 * rules, own play areas and tee or pin spots. The sea pass then adds ways in from the shore and a
 * map of passable sea. All of this is filled once inside Make, in an order the later steps rely
 * on, and one step budget is shared by the costlier passes. After that, At() ranks the grids in a
 * fixed order to name the ground at a place, IsOut() reads that answer, and Lines() walks the
 * rings' sides, probing across each one to set the line where out ground begins.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// A course's bounds and the ground the engine shows out of bounds.
    /// </summary>
    public sealed class OutOfBounds
    {
        /// <summary>
        /// Guard in metres around play areas, hole lines, tees and pins; a place within it counts
        /// as near play and so is not out.
        /// </summary>
        public const double PlayGuard = 10.0;
        /// <summary>
        /// How far past a road's or stream's half width GroundBeside looks for the property, and
        /// how near its line water must lie for NearTheLine to let it be passable.
        /// </summary>
        public const double RoadReach = 25.0;
        /// <summary>
        /// CourseInland gives up on a way in once more than this many metres of ground that is not
        /// sea have been crossed.
        /// </summary>
        public const double SeaReach = 150.0;
        /// <summary>
        /// Reach given to a building off the mapped ground when the sea is in play; only the sea
        /// pass reads it, because InBuilding asks for the inside alone.
        /// </summary>
        public const double HouseClearance = 5.0;
        /// <summary>
        /// Slack in metres, turned into cells in ByTheSea, by which the nearest way in may lie
        /// further off than the nearest shore cell.
        /// </summary>
        public const double SeaAside = 50.0;
        /// <summary>
        /// Radius around each tee and pin within which At answers near play before any other test,
        /// under the property rules.
        /// </summary>
        public const double SpotGuard = 2.0;
        /// <summary>
        /// Furthest distance OutBegins probes outward from the edge before it gives up.
        /// </summary>
        public const double LineReach = 60.0;
        public const double Room = 65.0;
        /// <summary>
        /// Any outline, line or piece wider or taller than 20 km is dropped wherever this is
        /// tested.
        /// </summary>
        public const double LargestExtent = 20000.0;
        /// <summary>
        /// Step and side offset, in metres, for every probe along or across an edge.
        /// </summary>
        const double LineProbe = 1.0;
        /// <summary>
        /// Reach given to water pieces.
        /// </summary>
        const double WaterEdge = 2.0;
        /// <summary>
        /// Height of the horizontal bands each ring's sides are indexed by in MakeRing.
        /// </summary>
        const double BandHeight = 10.0;
        /// <summary>
        /// Smallest grid cell in metres.
        /// </summary>
        const double CellSize = 25.0;
        /// <summary>
        /// Rough cap on the number of cells in one grid.
        /// </summary>
        const int MostCells = 262144;
        /// <summary>
        /// Spacing of the spans laid across roads, streams and shores.
        /// </summary>
        const double RoadStep = 4.0;
        /// <summary>
        /// Smallest sampling step for walks; together with MostSamples it keeps a walk near 5,000
        /// samples however long the line.
        /// </summary>
        const double SampleStep = 4.0;
        const int MostSamples = 5000;
        /// <summary>
        /// The step budget Make shares among the road, shore and sea passes, and the separate
        /// budget Lines spends.
        /// </summary>
        const int MostSteps = 60000;
        /// <summary>
        /// Reach of each span piece: spans laid 4 m apart with 3 m of reach on each side overlap,
        /// so the strip they cover has no gaps.
        /// </summary>
        const double GapReach = 3.0;
        /// <summary>
        /// Radius in sea cells of the neighbourhood ByTheSea sums to find which way the land lies
        /// from a shore cell.
        /// </summary>
        const int ShoreLook = 4;
        /// <summary>
        /// Longest piece, in metres, that the ways in and the strips between them are cut into.
        /// </summary>
        const double SeaPiece = 20.0;
        /// <summary>
        /// Least half width of a road, and, counted in sea cells, how far apart two neighbouring
        /// ways in must end before the ground between them is filled.
        /// </summary>
        const double ShoresApart = 1.5;
        /// <summary>
        /// How far ByTheSea follows the property further in, past where a way in first meets it.
        /// </summary>
        const double ShoreInto = 20.0;

        /// <summary>
        /// A closed outline with its bounding box and a band index over its sides, so a point test
        /// reads only the sides near the point's height.
        /// </summary>
        sealed class Ring
        {
            /// <summary>
            /// Flat array of x,y pairs; the last corner joins back to the first.
            /// </summary>
            public double[] Points;
            public double MinX, MinY, MaxX, MaxY;
            /// <summary>
            /// For each 10 m band above MinY, the indices of the sides whose height span touches
            /// that band.
            /// </summary>
            public int[][] Bands;
            /// <summary>
            /// Cutouts that punch holes in this ring; filled only for outer rings and left empty
            /// for the others.
            /// </summary>
            public Ring[] CutBy;
        }

        /// <summary>
        /// A point, polyline or polygon put in a grid, together with the reach within which a place
        /// counts as near it.
        /// </summary>
        sealed class Piece
        {
            public double[] Points;
            public bool Closed;
            /// <summary>
            /// For a closed piece, any place inside also counts, whatever the reach.
            /// </summary>
            public double Reach;
            public double MinX, MinY, MaxX, MaxY;
        }

        /// <summary>
        /// Uniform buckets over an extent; each piece is listed in every cell that its box, grown
        /// by its reach, touches, so a lookup reads one cell only.
        /// </summary>
        sealed class Grid
        {
            /// <summary>
            /// Origin and cell size; cells run east from _west and north from _south.
            /// </summary>
            readonly double _west, _south, _cell;
            readonly int _columns, _rows;
            /// <summary>
            /// Row-major buckets, each created only when a piece first lands in it, so empty cells
            /// stay null.
            /// </summary>
            readonly List<Piece>[] _cells;

            public Grid(double west, double south, double east, double north)
            {
                _west = west; _south = south;
                double width = Math.Max(0.0, east - west), depth = Math.Max(0.0, north - south);
                // A cell is never smaller than 25 m across, and there are never many more than a
                // quarter of a million cells, whatever the shape and the size of the extent.
                _cell = Math.Max(Math.Max(CellSize, Math.Sqrt(width * depth / MostCells) + 1.0),
                    Math.Max(width, depth) / MostCells + 1.0);
                // Ceiling, with at least one column, so even a zero-wide extent gets a cell.
                // Example: 1000 by 800 m gives a 25 m cell and 40 by 32 cells; 20200 by 20200 m
                // gives about 40.45 m and 500 by 500 cells, under the cap.
                _columns = Math.Max(1, (int) Math.Ceiling((east - west) / _cell));
                _rows = Math.Max(1, (int) Math.Ceiling((north - south) / _cell));
                _cells = new List<Piece>[_columns * _rows];
            }

            /// <summary>
            /// Column and Row return -1 or the count for places off the grid, so this is a plain
            /// range test.
            /// </summary>
            public bool Covers(double x, double y)
            {
                int column = Column(x), row = Row(y);
                return column >= 0 && row >= 0 && column < _columns && row < _rows;
            }

            /// <summary>
            /// The piece's box is grown by its reach, so every place within reach of the piece
            /// finds it in its own cell.
            /// </summary>
            public void Add(Piece piece)
            {
                var west = Column(piece.MinX - piece.Reach);
                var east = Column(piece.MaxX + piece.Reach);
                var south = Row(piece.MinY - piece.Reach);
                var north = Row(piece.MaxY + piece.Reach);
                // A piece wholly off the grid is dropped; one that is partly on is clamped to the
                // edge cells.
                if (east < 0 || north < 0 || west >= _columns || south >= _rows) return;
                for (int row = Math.Max(0, south); row <= Math.Min(_rows - 1, north); row++)
                    for (int column = Math.Max(0, west); column <= Math.Min(_columns - 1, east); column++)
                    {
                        // Row-major index, the same one Near reads.
                        var index = row * _columns + column;
                        (_cells[index] ?? (_cells[index] = new List<Piece>())).Add(piece);
                    }
            }

            // The only pieces that could lie within 'reach' of the place, nothing else.
            public List<Piece> Near(double x, double y)
            {
                // Null both off the grid and where no piece was ever added to the cell.
                int column = Column(x), row = Row(y);
                return column < 0 || row < 0 || column >= _columns || row >= _rows
                    ? null : _cells[row * _columns + column];
            }

            /// <summary>
            /// Clamped to -1 and the column count before the int cast, so far-off or huge
            /// coordinates cannot overflow it and all map to the two sentinels.
            /// </summary>
            int Column(double x) { return (int) Math.Max(-1, Math.Min(_columns, Math.Floor((x - _west) / _cell))); }
            int Row(double y) { return (int) Math.Max(-1, Math.Min(_rows, Math.Floor((y - _south) / _cell))); }
        }

        /// <summary>
        /// _play holds play areas, hole-line runs and tee spots; _buildings is grown by
        /// buildingRoom; _roads holds passable spans; _water holds water near the line; _addedIndex
        /// holds the added rings as closed zero-reach pieces.
        /// </summary>
        readonly Grid _play, _buildings, _roads, _water, _addedIndex;
        /// <summary>
        /// Left null unless Make sets them: _own and _spots under the property rules, _streets only
        /// when there is sea.
        /// </summary>
        Grid _streets, _own, _spots;
        /// <summary>
        /// _sea is set only under the property rules; _seaSide only when ByTheSea finds sea within
        /// the extent itself.
        /// </summary>
        SurveySea _sea;
        SeaSide _seaSide;
        /// <summary>
        /// Outer rings of the mapped ground, their cutouts, and added ground that no cutout applies
        /// to.
        /// </summary>
        readonly List<Ring> _outers = new List<Ring>();
        readonly List<Ring> _cutouts = new List<Ring>();
        readonly List<Ring> _added = new List<Ring>();

        /// <summary>
        /// A window of sea cells, starting at FirstColumn and FirstRow of the sea's own grid,
        /// telling for each whether sea there is passable.
        /// </summary>
        sealed class SeaSide
        {
            public int FirstColumn, FirstRow, Columns, Rows;
            public bool[] Beside;
        }

        /// <summary>
        /// Builds the rings first, because Make's area tests call OnProperty and NearTheLine right
        /// after. A cutout is kept for an outer ring only when it lies within that ring and the
        /// ring does not also lie within it, so an outline drawn twice cannot cancel itself.
        /// mostlyWithin is true under the property rules.
        /// </summary>
        OutOfBounds(List<double[]> outers, List<double[]> cutouts, List<double[]> added,
            bool mostlyWithin, double west, double south, double east, double north, double buildingRoom)
        {
            foreach (var outline in outers) _outers.Add(MakeRing(outline));
            foreach (var outline in cutouts) _cutouts.Add(MakeRing(outline));
            foreach (var outline in added) _added.Add(MakeRing(outline));
            foreach (var ring in _outers)
            {
                var cutBy = new List<Ring>();
                foreach (var cutout in _cutouts)
                    if (Within(cutout, ring, mostlyWithin) && !Within(ring, cutout, mostlyWithin))
                        cutBy.Add(cutout);
                ring.CutBy = cutBy.ToArray();
            }
            _play = new Grid(west, south, east, north);
            // Grown by buildingRoom because the sea pass asks about buildings up to its sea room
            // past the extent; with no sea the room is zero.
            _buildings = new Grid(west - buildingRoom, south - buildingRoom, east + buildingRoom, north + buildingRoom);
            _roads = new Grid(west, south, east, north);
            _water = new Grid(west, south, east, north);
            _addedIndex = new Grid(west, south, east, north);
            // Zero reach, so OnAddedGround's inside-only lookup is a plain point-in-polygon test.
            foreach (var ring in _added)
                _addedIndex.Add(new Piece { Points = ring.Points, Closed = true,
                    MinX = ring.MinX, MinY = ring.MinY, MaxX = ring.MaxX, MaxY = ring.MaxY });
        }

        /// <summary>
        /// What At finds: Course and NearPlay are in, Building and Out are out, Through is passable
        /// ground off the property.
        /// </summary>
        enum Ground { Course, Building, NearPlay, Through, Out }

        // Whether the survey can tell anything at all, before any work is done on it.
        public static bool Has(CourseSurvey survey, OutOfBoundsRules rules = OutOfBoundsRules.MapOutline)
        {
            // Cutouts, areas or holes alone are not enough; at least one usable outer or added
            // ring must survive RingsOf.
            return MapRingsOf(survey, rules).Count > 0 || AddedRingsOf(survey, rules).Count > 0;
        }

        /// <summary>
        /// Works out its own extent: the union of the boxes of the outer rings, the added rings and
        /// the hole lines, grown by 100 m, then builds the bounds over it.
        /// </summary>
        public static OutOfBounds For(CourseSurvey survey, OutOfBoundsRules rules = OutOfBoundsRules.MapOutline)
        {
            var outers = MapRingsOf(survey, rules);
            var added = AddedRingsOf(survey, rules);
            // Same test as Has; from here on at least one ring has passed RingsOf, so the extent
            // never stays at its starting MaxValue and MinValue.
            if (outers.Count == 0 && added.Count == 0) return null;

            var west = double.MaxValue; var south = double.MaxValue;
            var east = double.MinValue; var north = double.MinValue;
            void Include(double[] points)
            {
                // A line of fewer than one point adds nothing; a one-point hole line still widens
                // the extent.
                if (points.Length < 2) return;
                double pw, ps, pe, pn; Bounds(points, out pw, out ps, out pe, out pn);
                // The rings were already filtered by RingsOf, so in practice this drops only hole
                // lines over 20 km.
                if (pe - pw > LargestExtent || pn - ps > LargestExtent) return;
                west = Math.Min(west, pw); east = Math.Max(east, pe);
                south = Math.Min(south, ps); north = Math.Max(north, pn);
            }
            foreach (var outline in outers) Include(outline);
            foreach (var outline in added) Include(outline);
            foreach (var hole in survey.holes ?? new List<SurveyHole>())
            {
                if (hole == null) continue;
                Include(SurveyPoints.Parse(hole.line));
            }
            // Let a ball that has run just out still land in the grid, with room to know where
            // the outline lies around it. Anything well outside is out of bounds by a long way.
            var room = 100.0;
            return Make(survey, rules, outers, added, west - room, south - room, east + room, north + room);
        }

        // The bounds against an extent settled elsewhere.
        public static OutOfBounds For(CourseSurvey survey, double west, double south,
            double east, double north, OutOfBoundsRules rules = OutOfBoundsRules.MapOutline)
        {
            var outers = MapRingsOf(survey, rules);
            var added = AddedRingsOf(survey, rules);
            // The negated comparisons also turn away NaN corners, and an extent of zero width or
            // depth.
            if (outers.Count == 0 && added.Count == 0 || !(east > west) || !(north > south)) return null;
            return Make(survey, rules, outers, added, west, south, east, north);
        }

        // Whether an outline lies mostly inside another: its centre and most of its corners.
        public static bool LiesWithin(double[] inner, double[] outer)
        {
            // Fewer than three corners is no outline.
            if (inner == null || outer == null || inner.Length < 6 || outer.Length < 6) return false;
            return MostlyInside(inner, (x, y) => Inside(outer, x, y));
        }

        static List<double[]> MapRingsOf(CourseSurvey survey, OutOfBoundsRules rules)
        {
            // A null survey yields an empty list, which For and Has take as nothing to work with.
            var rings = RingsOf(survey != null ? survey.boundary : null);
            // The edge on the ground is the property line as it has been drawn at the site, so it
            // is used the same way as the mapped outline: the course inside it is in bounds.
            if (rules == OutOfBoundsRules.PropertyLine && survey != null && survey.propertyLine != null)
                rings.AddRange(RingsOf(survey.propertyLine.outline));
            return rings;
        }

        /// <summary>
        /// Added ground exists only under the property rules, and only when the survey carries a
        /// property line.
        /// </summary>
        static List<double[]> AddedRingsOf(CourseSurvey survey, OutOfBoundsRules rules)
        {
            if (rules != OutOfBoundsRules.PropertyLine || survey == null || survey.propertyLine == null)
                return new List<double[]>();
            return RingsOf(survey.propertyLine.added);
        }

        /// <summary>
        /// Each text becomes a ring only when it has at least three points and fits within 20 km
        /// both ways; a null list yields no rings.
        /// </summary>
        static List<double[]> RingsOf(List<string> texts)
        {
            var rings = new List<double[]>();
            if (texts == null) return rings;
            foreach (var text in texts)
            {
                var points = SurveyPoints.Parse(text);
                if (points.Length < 6) continue;
                double west, south, east, north; Bounds(points, out west, out south, out east, out north);
                if (east - west > LargestExtent || north - south > LargestExtent) continue;
                rings.Add(points);
            }
            return rings;
        }

        /// <summary>
        /// The steps run in order because later ones read earlier ones: the rings come first for
        /// OnProperty, then areas, hole runs, tees and roads go into their grids, and only then can
        /// the sea pass test its ways in against buildings, streets and the ground already filled.
        /// </summary>
        static OutOfBounds Make(CourseSurvey survey, OutOfBoundsRules rules,
            List<double[]> rings, List<double[]> added, double west, double south,
            double east, double north)
        {
            var own = rules == OutOfBoundsRules.PropertyLine;
            var cutoutRings = RingsOf(survey.boundaryCutouts);
            if (own && survey.propertyLine != null)
                cutoutRings.AddRange(RingsOf(survey.propertyLine.cutouts));
            // Only the property rules look at the sea; under the map rules seaRoom is zero and
            // nothing is done by the sea.
            var sea = own ? SurveySea.For(survey) : null;
            var seaRoom = sea != null ? SeaRoom(sea) : 0.0;
            // Example: a sea cell of 10 m gives a sea room of 237.5 m and a building room of 475 m
            // around the extent.
            var buildingRoom = 2.0 * seaRoom;
            var bounds = new OutOfBounds(rings, cutoutRings, added, own, west, south, east, north, buildingRoom);
            if (own)
            {
                // Under the property rules play areas, spots and the sea are kept on their own.
                bounds._own = new Grid(west, south, east, north);
                bounds._spots = new Grid(west, south, east, north);
                bounds._sea = sea;
            }

            // tees collects tee and pin points plus both ends of every hole line, for HoldsAny and
            // for the spots in _play; pins collects only tees and pins, for _own and _spots.
            var tees = new List<double>();
            var pins = new List<double>();
            var playedLines = new List<double[]>();
            foreach (var hole in survey.holes ?? new List<SurveyHole>())
            {
                if (hole == null) continue;
                var tx = SurveyPoints.Parse(hole.tees);
                var pin = SurveyPoints.Parse(hole.pin);
                // Every value goes in as flat x,y pairs, so a text with several points adds each
                // of them.
                tees.AddRange(tx);
                tees.AddRange(pin);
                // Tees and pins also count as spots of their own under the property rules.
                pins.AddRange(tx);
                pins.AddRange(pin);
                var line = SurveyPoints.Parse(hole.line);
                // At least two points, so there are ends to take.
                if (line.Length >= 4)
                {
                    tees.Add(line[0]); tees.Add(line[1]);
                    tees.Add(line[line.Length - 2]); tees.Add(line[line.Length - 1]);
                    double lw, ls, le, ln; Bounds(line, out lw, out ls, out le, out ln);
                    // Kept only for RunsThrough; hole lines over 20 km are left out.
                    if (le - lw <= LargestExtent && ln - ls <= LargestExtent) playedLines.Add(line);
                }
            }

            // One budget of steps is shared by all the work below.
            var budget = MostSteps;
            // Only fairway, green, tee, water and building areas are used; every other kind is
            // skipped.
            foreach (var area in survey.areas ?? new List<SurveyArea>())
            {
                if (area == null) continue;
                bool holds = area.kind == SurveyAreaKind.Fairway || area.kind == SurveyAreaKind.Green || area.kind == SurveyAreaKind.Tee;
                bool water = area.kind == SurveyAreaKind.Water;
                if (!holds && !water && area.kind != SurveyAreaKind.Building) continue;
                var outline = SurveyPoints.Parse(area.outline);
                if (outline.Length < 6) continue;
                // Play areas carry the play guard, water a narrow edge, buildings none.
                var piece = MakePiece(outline, true, holds ? PlayGuard : (water ? WaterEdge : 0.0));
                // Only for the box test against the extent: water a fixed 28, play areas their
                // guard, buildings the building room their grid is grown by.
                var reach = water ? 28.0 : (holds ? piece.Reach : buildingRoom);
                if (piece.MaxX + reach < west || piece.MinX - reach > east
                    || piece.MaxY + reach < south || piece.MinY - reach > north) continue;
                // Very large areas are dropped after the box test, before they reach any grid.
                if (piece.MaxX - piece.MinX > LargestExtent || piece.MaxY - piece.MinY > LargestExtent) continue;
                // Under the property rules play areas go to _own, where their inside outranks even
                // a building.
                if (holds && own)
                {
                    // A play area counts when it touches the property, holds a tee or pin, or a
                    // hole's line runs through it.
                    if (bounds.AnyOnProperty(outline, true) || HoldsAny(outline, tees) || RunsThrough(outline, playedLines))
                        bounds._own.Add(piece);
                }
                else if (holds)
                {
                    // Under the map rules a hole line running through a play area is not enough to
                    // keep it.
                    if (bounds.AnyOnProperty(outline, true) || HoldsAny(outline, tees)) bounds._play.Add(piece);
                }
                else if (water)
                {
                    // Water off the property but near its line is passable, together with the
                    // shore from it back to the property.
                    if (bounds.AnyOnProperty(outline, true) || !bounds.NearTheLine(outline, RoadReach)) continue;
                    bounds._water.Add(piece);
                    // Each shore span becomes an open passable piece with 3 m of reach.
                    foreach (var grass in bounds.ShoreToCourse(outline, ref budget))
                        bounds._roads.Add(MakePiece(grass, false, GapReach));
                }
                else
                {
                    // Where the sea is in play, a building off the mapped ground keeps only a
                    // small clearance.
                    if (sea != null)
                    {
                        // The area-weighted centre decides whether the building stands on the
                        // mapped ground.
                        double cx, cy; Centroid(outline, out cx, out cy);
                        // Buildings on the mapped ground keep a reach of zero.
                        if (!bounds.OnMapGround(cx, cy)) piece.Reach = HouseClearance;
                    }
                    // InBuilding asks only for the inside, so reach never changes IsOut; the sea
                    // pass reads it through Near with reach.
                    bounds._buildings.Add(piece);
                }
            }

            // Hole lines are passed a second time, now that play areas are in, to keep their runs
            // as play.
            foreach (var hole in survey.holes ?? new List<SurveyHole>())
            {
                if (hole == null) continue;
                var line = SurveyPoints.Parse(hole.line);
                if (line.Length < 4) continue;
                var whole = MakePiece(line, false, PlayGuard);
                // The whole line, grown by the guard, must touch the extent, and lines over 20 km
                // are dropped.
                if (!Overlaps(whole, west, south, east, north)
                    || whole.MaxX - whole.MinX > LargestExtent || whole.MaxY - whole.MinY > LargestExtent) continue;
                foreach (var run in bounds.PlayedRuns(line))
                    bounds._play.Add(MakePiece(run, false, PlayGuard));
            }

            // Each spot is a one-point piece, so its reach is a circle of 10 m around it.
            for (int i = 0; i + 1 < tees.Count; i += 2)
                bounds._play.Add(MakePiece(new double[] { tees[i], tees[i + 1] }, false, PlayGuard));
            // Under the property rules a tee or pin is in play, and its own spot is never out.
            if (own)
                for (int i = 0; i + 1 < pins.Count; i += 2)
                {
                    bounds._own.Add(MakePiece(new double[] { pins[i], pins[i + 1] }, false, PlayGuard));
                    // The same spot twice: a 10 m guard in _own that buildings outrank, and a 2 m
                    // spot in _spots that At tests first.
                    bounds._spots.Add(MakePiece(new double[] { pins[i], pins[i + 1] }, false, SpotGuard));
                }

            // Only roads and streams give spans across them.
            foreach (var line in survey.lines ?? new List<SurveyLine>())
            {
                if (line == null) continue;
                if (line.kind != SurveyLineKind.Road && line.kind != SurveyLineKind.Stream) continue;
                var points = SurveyPoints.Parse(line.points);
                if (points.Length < 4) continue;
                // Example: a road 2 m wide has a half width of 1.5; a stream 40 m wide is held to
                // 15, one 1 m wide is raised to 1.
                var half = line.kind == SurveyLineKind.Road
                    ? Math.Max(ShoresApart, line.width * 0.5) : Math.Max(1.0, Math.Min(15.0, line.width * 0.5));
                // The furthest a span can reach from the centre line: half width, the 25 m search
                // and the span's 3 m reach.
                var grow = half + RoadReach + GapReach;
                if (!Overlaps(MakePiece(points, false, grow), west, south, east, north)) continue;

                // The clip window is grown by the same amount, so spans just outside the extent
                // that reach back into it are laid too.
                foreach (var grass in bounds.AcrossThrough(points, half, west - grow, south - grow, east + grow, north + grow, ref budget))
                    bounds._roads.Add(MakePiece(grass, false, GapReach));
            }

            // Streets are needed only by the sea pass, to stop ways in at a street.
            if (sea != null)
            {
                // Streets are kept on their own grid, stretch by stretch, for the work by the sea.
                bounds._streets = new Grid(west - buildingRoom, south - buildingRoom, east + buildingRoom, north + buildingRoom);
                foreach (var line in survey.lines ?? new List<SurveyLine>())
                {
                    if (line == null || line.kind != SurveyLineKind.Road) continue;
                    var points = SurveyPoints.Parse(line.points);
                    // The half width plus 1 m is the piece's reach, so a probe anywhere on the
                    // carriageway finds the street.
                    var half = Math.Max(ShoresApart, line.width * 0.5) + LineProbe;
                    // One piece per segment keeps each piece's box, and so the cells it is listed
                    // in, small even on a long winding road.
                    for (int i = 2; i + 1 < points.Length; i += 2)
                    {
                        var street = MakePiece(new double[] { points[i - 2], points[i - 1], points[i], points[i + 1] }, false, half);
                        if (street.MaxX - street.MinX <= LargestExtent && street.MaxY - street.MinY <= LargestExtent)
                            bounds._streets.Add(street);
                    }
                }

                // Runs last, with whatever budget the road and shore passes left.
                bounds.ByTheSea(west, south, east, north, seaRoom, ref budget);
            }
            return bounds;
        }

        // How far the work by the sea may reach beyond the extent.
        static double SeaRoom(SurveySea sea)
        {
            // Example: a sea cell of 10 m gives 200 + 7.5 + 30 = 237.5 m.
            return 200.0 + Math.Max(GapReach, sea.CellSize * 0.75) + 3.0 * sea.CellSize;
        }

        public bool IsOut(double x, double y)
        {
            // NearPlay, Course and Through are all in bounds.
            var ground = At(x, y);
            return ground == Ground.Building || ground == Ground.Out;
        }

        public bool OnProperty(double x, double y)
        {
            // Added rings are never cut by the cutouts, which apply to the outer rings alone.
            return OnMapGround(x, y) || OnAddedGround(x, y);
        }

        bool OnMapGround(double x, double y)
        {
            // A place in a cutout of one outer ring can still be on ground through another outer
            // ring that holds it.
            foreach (var outer in _outers)
            {
                if (!Contains(outer, x, y)) continue;
                var cut = false;
                foreach (var hole in outer.CutBy)
                    if (Contains(hole, x, y)) { cut = true; break; }
                if (!cut) return true;
            }
            return false;
        }

        bool OnAddedGround(double x, double y)
        {
            // Inside the extent the grid answers; outside it every added ring is tried.
            if (_added.Count == 0) return false;
            // Inside the extent the zero-reach pieces make this a plain inside test.
            if (_addedIndex.Covers(x, y)) return Near(_addedIndex, x, y, true);
            foreach (var ring in _added)
                if (Contains(ring, x, y)) return true;
            return false;
        }

        /// <summary>
        /// The order sets which ground wins where they overlap. Under the property rules the inside
        /// of a play area or a tee or pin spot comes before everything. A building on the mapped
        /// ground is Course, since that test comes before InBuilding. A building off the mapped
        /// ground outranks the 10 m own guard, added ground, play guards, roads, water and sea.
        /// </summary>
        Ground At(double x, double y)
        {
            if (_own != null && (Near(_own, x, y, true) || Near(_spots, x, y, false))) return Ground.NearPlay;
            if (OnMapGround(x, y)) return Ground.Course;
            if (InBuilding(x, y)) return Ground.Building;
            if (_own != null && Near(_own, x, y, false)) return Ground.NearPlay;
            if (OnAddedGround(x, y)) return Ground.Course;
            if (Near(_play, x, y, false)) return Ground.NearPlay;
            if (Near(_water, x, y, false) || Near(_roads, x, y, false)) return Ground.Through;
            // Off every grid, the sea's own cover decides, and only sea beside a way in is
            // passable.
            if (_sea != null && _sea.Covers(x, y)) return SeaBeside(x, y) ? Ground.Through : Ground.Out;
            return Ground.Out;
        }

        // Whether the sea here lies near enough to a way in to the course to be passable.
        // Where nothing was worked out, or outside what was, the sea is passable.
        bool SeaBeside(double x, double y)
        {
            // Null when ByTheSea did not run or found no sea within the extent.
            var side = _seaSide;
            if (side == null) return true;
            // Rounded, because ByTheSea sets each sample at West plus column times cell size, the
            // cell's corner, not its middle.
            var column = (int) Math.Round((x - _sea.West) / _sea.CellSize) - side.FirstColumn;
            var row = (int) Math.Round((y - _sea.South) / _sea.CellSize) - side.FirstRow;
            if (column < 0 || row < 0 || column >= side.Columns || row >= side.Rows) return true;
            return side.Beside[row * side.Columns + column];
        }

        // Whether the place lies inside a closed piece of the grid, or, unless only the inside
        // is asked for, within the reach of any piece.
        static bool Near(Grid grid, double x, double y, bool insideOnly)
        {
            // Only the place's own cell is read; Grid.Add has listed every piece that could lie
            // within reach there.
            var bucket = grid.Near(x, y);
            if (bucket == null) return false;
            foreach (var piece in bucket)
            {
                var reach = insideOnly ? 0.0 : piece.Reach;
                if (x < piece.MinX - reach || x > piece.MaxX + reach || y < piece.MinY - reach || y > piece.MaxY + reach) continue;
                // The box test without reach comes first, so the polygon walk runs only for places
                // that could be inside.
                if (piece.Closed && x >= piece.MinX && x <= piece.MaxX && y >= piece.MinY && y <= piece.MaxY
                    && Inside(piece.Points, x, y)) return true;
                // Distance measures to the sides only, so a place deep inside a closed piece is
                // caught by the inside test above, not here.
                if (!insideOnly && Distance(piece.Points, piece.Closed, x, y) <= reach) return true;
            }
            return false;
        }

        // Inside a drawn building.
        bool InBuilding(double x, double y)
        {
            return Near(_buildings, x, y, true);
        }

        // The property's edge as the run of it on the ground. Where the course abuts the
        // neighbour's land the run is broken into stretches rather than laid over it, and a
        // stretch stops short at each point where nothing lies out of bounds there at all.
        public List<double[]> Lines(double west, double south, double east, double north, double step = 2.0)
        {
            // A zero, negative or NaN step, or an upside-down window, returns no lines.
            var lines = new List<double[]>();
            if (!(step > 0.0) || !(east >= west) || !(north >= south)) return lines;
            var run = new List<double>();

            void Close()
            {
                if (run.Count >= 4) lines.Add(run.ToArray());
                run.Clear();
            }

            // Grown by one step, so a side just outside the window still gives its points.
            double left = west - step, bottom = south - step;
            double right = east + step, top = north + step;
            // One budget for every ring; once it runs out, the remaining sides are skipped.
            var lost = MostSteps;
            foreach (var ring in Rings())
            {
                if (ring.MaxX < left || ring.MinX > right || ring.MaxY < bottom || ring.MinY > top) continue;
                var points = ring.Points;
                var count = points.Length / 2;
                for (int i = 0; i < count && lost > 0; i++)
                {
                    var ax = points[2 * i]; var ay = points[2 * i + 1];
                    // Wraps, so the side from the last corner back to the first is walked too.
                    var j = (i + 1) % count;
                    var bx = points[2 * j]; var by = points[2 * j + 1];
                    var whole = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                    // Repeated corners give no side.
                    if (whole < 1e-6) continue;
                    // The stretch of this side that runs through the place, measured in metres
                    // from the corner.
                    double t0, t1;
                    // A side that misses the window ends any run that was open.
                    if (!Clip(ax, ay, bx, by, left, bottom, right, top, out t0, out t1)) { Close(); continue; }
                    // A side that enters the window partway starts a fresh run rather than joining
                    // the last one.
                    if (t0 > 0.0) Close();
                    // Unit direction of the side; (-cy, cx) points to its left and (cy, -cx) to
                    // its right.
                    var cx = (bx - ax) / whole;
                    var cy = (by - ay) / whole;
                    var start = t0 * whole;
                    var end = t1 * whole;
                    while (start < end && lost-- > 0)
                    {
                        var px = ax + cx * start;
                        var py = ay + cy * start;
                        // Probe one metre to either side of the edge.
                        var inBefore = OnProperty(px - cy * LineProbe, py + cx * LineProbe);
                        var inAfter = OnProperty(px + cy * LineProbe, py - cx * LineProbe);
                        // With the property on both sides, or on neither, this is no edge, for
                        // instance where an added ring lies over mapped ground.
                        if (inBefore == inAfter) { Close(); start += step; continue; }
                        // Outward: from the side that is on the property to the side that is off
                        // it.
                        var sx = inBefore ? cy : -cy;
                        var sy = inBefore ? -cx : cx;
                        var across = OutBegins(px, py, sx, sy);
                        // No out ground within 60 m, so nothing is staked here.
                        if (across < 0.0) { Close(); start += step; continue; }
                        // The point lies where out ground begins, not on the drawn edge; if 12 m
                        // of near-play ground lies first, it moves 12.5 m out.
                        run.Add(px + sx * across);
                        run.Add(py + sy * across);
                        start += step;
                    }
                    // A side clipped short by the place ends the run there.
                    if (t1 < 1.0) Close();
                }
                // Runs never join across rings, and a ring's run is not closed into a loop.
                Close();
            }
            return lines;
        }

        /// <summary>
        /// Steps 1 m at a time away from the edge along (ox, oy). Near-play ground is passed over;
        /// Building or Out ends the search half a step back; Course or Through means the ground
        /// there is in, and gives -1. Example: Out first found at 5 m returns 4.5; Out at the first
        /// probe returns 0.
        /// </summary>
        double OutBegins(double x, double y, double ox, double oy)
        {
            for (double along = LineProbe; along <= LineReach; along += LineProbe)
            {
                switch (At(x + ox * along, y + oy * along))
                {
                    case Ground.NearPlay: continue;
                    case Ground.Building:
                    case Ground.Out:
                        return along > LineProbe ? along - 0.5 * LineProbe : 0.0;
                    default: return -1.0;
                }
            }
            return -1.0;
        }

        // Points every 'spacing' metres along a line, the first half a stride in, kept where
        // they lie within 'reach' of the line of play.
        public static List<double> StakesAlong(double[] line, double[] lineOfPlay, double spacing, double reach)
        {
            var stakes = new List<double>();
            // Needs two points on the line, at least one on the line of play, and a positive
            // spacing.
            if (line == null || line.Length < 4 || lineOfPlay == null || lineOfPlay.Length < 2 || !(spacing > 0.0)) return stakes;
            // target is the next stake's distance along the whole line; along is how far the
            // segments so far have run. Example: spacing 10 puts stakes at 5, 15, 25 m.
            double target = 0.5 * spacing, along = 0.0;
            for (int i = 2; i + 1 < line.Length; i += 2)
            {
                var ax = line[i - 2]; var ay = line[i - 1];
                var bx = line[i]; var by = line[i + 1];
                var length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                // A long segment can take several stakes before along moves on.
                while (target <= along + length)
                {
                    // A zero-length segment puts its stake on its start point.
                    var t = length > 1e-9 ? (target - along) / length : 0.0;
                    var x = ax + (bx - ax) * t; var y = ay + (by - ay) * t;
                    if (Distance(lineOfPlay, false, x, y) <= reach) { stakes.Add(x); stakes.Add(y); }
                    target += spacing;
                }
                along += length;
            }
            return stakes;
        }

        /// <summary>
        /// Outer rings, then cutouts, then added rings, so Lines and NearTheLine see the edges of
        /// all three.
        /// </summary>
        IEnumerable<Ring> Rings()
        {
            foreach (var ring in _outers) yield return ring;
            foreach (var ring in _cutouts) yield return ring;
            foreach (var ring in _added) yield return ring;
        }

        // Whether any place along the outline or its edge holds the property's ground.
        bool AnyOnProperty(double[] points, bool closed)
        {
            // The visitor returns what it found, so the walk stops at the first place on the
            // property.
            var found = false;
            Walk(points, closed, (x, y) => found = OnProperty(x, y));
            return found;
        }

        // Whether any place along the outline lies within 'reach' of the edge of any ring.
        bool NearTheLine(double[] points, double reach)
        {
            // Rings whose boxes, grown by reach, miss the outline's box are dropped before any
            // distance is measured.
            double west, south, east, north;
            Bounds(points, out west, out south, out east, out north);
            var close = new List<Ring>();
            foreach (var ring in Rings())
                if (ring.MaxX >= west - reach && ring.MinX <= east + reach
                    && ring.MaxY >= south - reach && ring.MinY <= north + reach)
                    close.Add(ring);
            if (close.Count == 0) return false;
            var found = false;
            Walk(points, true, (x, y) =>
            {
                foreach (var ring in close)
                    if (Distance(ring.Points, true, x, y) <= reach) return found = true;
                return false;
            });
            return found;
        }

        // Whether any of the hole lines runs into or across the outline.
        static bool RunsThrough(double[] outline, List<double[]> lines)
        {
            double west, south, east, north;
            Bounds(outline, out west, out south, out east, out north);
            var sides = outline.Length / 2;
            foreach (var line in lines)
            {
                double lw, ls, le, ln;
                Bounds(line, out lw, out ls, out le, out ln);
                if (le < west || lw > east || ln < south || ls > north) continue;
                for (int i = 0; i + 1 < line.Length; i += 2)
                {
                    if (Inside(outline, line[i], line[i + 1])) return true;
                    // The last point has no segment after it, though it was still tested as a
                    // point.
                    if (i + 3 >= line.Length) continue;
                    for (int side = 0; side < sides; side++)
                    {
                        var next = (side + 1) % sides;
                        if (Cross(line[i], line[i + 1], line[i + 2], line[i + 3],
                            outline[2 * side], outline[2 * side + 1],
                            outline[2 * next], outline[2 * next + 1])) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Strict test: each segment's ends must lie on opposite sides of the other's line, so
        /// touching, ending on a side or running along it does not count.
        /// </summary>
        static bool Cross(double ax, double ay, double bx, double by,
            double cx, double cy, double dx, double dy)
        {
            // c1 and c2 tell which side of CD the points A and B lie on; c3 and c4 tell which side
            // of AB the points C and D lie on.
            var c1 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);
            var c2 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);
            var c3 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            var c4 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
            return ((c1 > 0 && c2 < 0) || (c1 < 0 && c2 > 0)) && ((c3 > 0 && c4 < 0) || (c3 < 0 && c4 > 0));
        }

        // Whether the outline holds any of the given spots.
        static bool HoldsAny(double[] outline, List<double> places)
        {
            // Spots outside the outline's box are skipped before the polygon test.
            double west, south, east, north;
            Bounds(outline, out west, out south, out east, out north);
            for (int i = 0; i + 1 < places.Count; i += 2)
            {
                var x = places[i]; var y = places[i + 1];
                if (x < west || x > east || y < south || y > north) continue;
                if (Inside(outline, x, y)) return true;
            }
            return false;
        }

        // The parts of a hole's line kept as play: every stretch on the property, and the
        // stretches at either end of the line, cut wherever the line crosses the property's edge.
        List<double[]> PlayedRuns(double[] line)
        {
            // xs holds the samples as x,y pairs, flags whether each sample is on the property,
            // bends whether it is a corner of the line.
            var xs = new List<double>();
            var flags = new List<bool>();
            var bends = new List<bool>();
            var count = line.Length / 2;
            // Example: a 30 km line samples every 6 m instead of 4 m, keeping about 5,000 samples.
            var step = Math.Max(SampleStep, Length(line) / MostSamples);
            for (int i = 0; i + 1 < count; i++)
            {
                var ax = line[2 * i]; var ay = line[2 * i + 1];
                var bx = line[2 * i + 2]; var by = line[2 * i + 3];
                var length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                var steps = Math.Max(1, (int) Math.Ceiling(length / step));
                // Each segment adds its start and evenly spaced points short of its end, so the
                // next segment's start is never doubled.
                for (int p = 0; p < steps; p++)
                {
                    var t = (double) p / steps;
                    var x = ax + (bx - ax) * t; var y = ay + (by - ay) * t;
                    xs.Add(x); xs.Add(y);
                    flags.Add(OnProperty(x, y));
                    bends.Add(p == 0);
                }
            }
            // The final corner is added on its own, since no segment samples its own end.
            xs.Add(line[2 * count - 2]); xs.Add(line[2 * count - 1]);
            flags.Add(OnProperty(line[2 * count - 2], line[2 * count - 1]));
            bends.Add(true);

            var runs = new List<double[]>();
            var run = new List<double>();
            // Groups of samples with the same flag are found one after another; the cut falls at a
            // sample, not exactly at the edge.
            var steps2 = flags.Count;
            int j = 0;
            while (j < steps2)
            {
                var end = j;
                while (end + 1 < steps2 && flags[end + 1] == flags[j]) end++;
                // Kept: every group on the property, the first group and the last group. Example:
                // off, on, off, on, off keeps the first off group, both on groups and the last off
                // group, and drops the middle off group.
                if (flags[j] || j == 0 || end == steps2 - 1)
                {
                    run.Clear();
                    for (int p = j; p <= end; p++)
                    {
                        // Only the group's ends and the line's own corners between them are kept;
                        // straight samples add nothing.
                        if (p != j && p != end && !bends[p]) continue;
                        run.Add(xs[2 * p]); run.Add(xs[2 * p + 1]);
                    }
                    // A group of one sample gives a one-point run, which Distance measures as a
                    // point.
                    runs.Add(run.ToArray());
                }
                j = end + 1;
            }
            return runs;
        }

        // Walks the outline or the length of a line in steps of at least 4 m, about 5,000 of
        // them at most, stopping as soon as the visitor says there is nothing to gain from
        // going on.
        static void Walk(double[] points, bool closed, Func<double, double, bool> visit)
        {
            // The step is at least 4 m, or the whole length over 5,000; each side is cut into
            // equal parts of no more than that and visited from its start.
            var count = points.Length / 2;
            if (count == 0) return;
            // A single point is visited once.
            if (count == 1) { visit(points[0], points[1]); return; }
            var sides = closed ? count : count - 1;
            var length = Length(points);
            if (closed)
            {
                // For a closed outline the side from the last corner back to the first counts in
                // the length.
                var dx = points[0] - points[2 * count - 2]; var dy = points[1] - points[2 * count - 1];
                length += Math.Sqrt(dx * dx + dy * dy);
            }
            var step = Math.Max(SampleStep, length / MostSamples);
            for (int i = 0; i < sides; i++)
            {
                var next = (i + 1) % count;
                var ax = points[2 * i]; var ay = points[2 * i + 1];
                var bx = points[2 * next]; var by = points[2 * next + 1];
                var length2 = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                var steps = Math.Max(1, (int) Math.Ceiling(length2 / step));
                for (int n = 0; n < steps; n++)
                {
                    var t = (double) n / steps;
                    if (visit(ax + (bx - ax) * t, ay + (by - ay) * t)) return;
                }
            }
            // An open line's end point is visited last; a closed outline ends back at its first
            // corner, which was already visited.
            if (!closed) visit(points[2 * count - 2], points[2 * count - 1]);
        }

        // Spans across a road or stream, every 4 m where the line itself is off the property,
        // kept where the property lies within reach on both sides of it.
        List<double[]> AcrossThrough(double[] points, double half, double west, double south,
            double east, double north, ref int budget)
        {
            // Each span has two points, the ground on the left and the ground on the right.
            var grown = new List<double[]>();
            for (int i = 2; i + 1 < points.Length && budget > 0; i += 2)
            {
                var ax = points[i - 2]; var ay = points[i - 1];
                var bx = points[i]; var by = points[i + 1];
                var length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                if (length < 1e-6) continue;
                double t0, t1;
                // Only the part of each segment inside the grown window is sampled.
                if (!Clip(ax, ay, bx, by, west, south, east, north, out t0, out t1)) continue;
                var cx = (bx - ax) / length; var cy = (by - ay) / length;
                // Each sample costs one step of the shared budget; when it runs out the remaining
                // samples and segments are skipped.
                for (double along = t0 * length; along <= t1 * length && budget-- > 0; along += RoadStep)
                {
                    var x = ax + cx * along; var y = ay + cy * along;
                    // Where the line runs over the property there is nothing to bridge.
                    if (OnProperty(x, y)) continue;
                    double west2, east2;
                    // Left and then right; both sides must reach the property within 25 m past the
                    // half width, or no span is laid.
                    if ((west2 = GroundBeside(x, y, -cy, cx, half)) <= 0.0
                        || (east2 = GroundBeside(x, y, cy, -cx, half)) <= 0.0) continue;
                    grown.Add(new[]
                    {
                        x - cy * west2, y + cx * west2, x + cy * east2, y - cx * east2,
                    });
                }
            }
            return grown;
        }

        // Spans from the water's edge out to the property, every 4 m along the outline, on the
        // side away from the water.
        List<double[]> ShoreToCourse(double[] outline, ref int budget)
        {
            // Each span runs from a point on the outline to where the property is found beyond it.
            var grown = new List<double[]>();
            var sides = outline.Length / 2;
            for (int i = 0; i < sides && budget > 0; i++)
            {
                var next = (i + 1) % sides;
                var ax = outline[2 * i]; var ay = outline[2 * i + 1];
                var bx = outline[2 * next]; var by = outline[2 * next + 1];
                var length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                if (length < 1e-6) continue;
                var cx = (bx - ax) / length; var cy = (by - ay) / length;
                for (double along = 0.0; along < length && budget-- > 0; along += RoadStep)
                {
                    var x = ax + cx * along; var y = ay + cy * along;
                    // Turn the probe outward, away from the water.
                    var inward = -cy; var away = cx;
                    // A probe half a metre along the normal that lands in the water means it faces
                    // inward, so it is turned round.
                    if (Inside(outline, x + inward * 0.5, y + away * 0.5))
                    { inward = -inward; away = -away; }
                    // Zero half width, so the search starts 1 m from the water's edge and ends 25
                    // m out.
                    var away2 = GroundBeside(x, y, inward, away, 0.0);
                    if (away2 <= 0.0) continue;
                    grown.Add(new[] { x, y, x + inward * away2, y + away * away2 });
                }
            }
            return grown;
        }

        // The work by the sea: from each sea cell beside land the way in to the property is laid
        // as passable ground, neighbouring ways are joined where no house or street lies between
        // them, and sea that lies near enough to such a way counts as passable.
        void ByTheSea(double west, double south, double east, double north, double seaRoom, ref int budget)
        {
            // Reads the sea's sample grid; a sample is sea where CoversSample is true.
            var sea = _sea;

            bool Land(int column, int row)
            {
                // Only cells inside the sea's grid can be land; past its edge nothing counts as
                // land.
                return column >= 0 && row >= 0 && column < sea.Columns && row < sea.Rows && !sea.CoversSample(column, row);
            }

            double cellSize = sea.CellSize;
            // The cells over the extent grown by the sea room, clamped to the sea's own grid.
            var firstColumn = Math.Max(0, (int) Math.Floor((west - seaRoom - sea.West) / cellSize));
            var lastColumn = Math.Min(sea.Columns - 1, (int) Math.Ceiling((east + seaRoom - sea.West) / cellSize));
            var firstRow = Math.Max(0, (int) Math.Floor((south - seaRoom - sea.South) / cellSize));
            var lastRow = Math.Min(sea.Rows - 1, (int) Math.Ceiling((north + seaRoom - sea.South) / cellSize));
            if (lastColumn < firstColumn || lastRow < firstRow) return;
            var wide = lastColumn - firstColumn + 1;
            var deep = lastRow - firstRow + 1;
            // shore, entered, landX and landY are indexed in the window, row-major from its first
            // column and row.
            var shore = new bool[wide * deep];
            // The shore cells from which a way in to the property was found, and where it ends.
            var entered = new bool[wide * deep];
            var landX = new double[wide * deep];
            var landY = new double[wide * deep];
            // Reach of each way-in piece: at least 3 m, or three quarters of a cell.
            var half = Math.Max(GapReach, cellSize * 0.75);

            for (int row = firstRow; row <= lastRow && budget > 0; row++)
                for (int column = firstColumn; column <= lastColumn && budget > 0; column++)
                {
                    if (!sea.CoversSample(column, row)) continue;
                    // A shore cell is sea with land on at least one of its four sides.
                    if (!Land(column + 1, row) && !Land(column - 1, row) && !Land(column, row + 1) && !Land(column, row - 1)) continue;
                    var index = (row - firstRow) * wide + (column - firstColumn);
                    shore[index] = true;
                    // Toward where most of the land around lies.
                    double lean = 0.0, leanY = 0.0;
                    // Sums unit vectors toward every land cell within four cells, so the sum
                    // points to where most of the land lies; with land only to the east it points
                    // east.
                    for (int dy = -ShoreLook; dy <= ShoreLook; dy++)
                        for (int dx = -ShoreLook; dx <= ShoreLook; dx++)
                        {
                            var spread = dx * dx + dy * dy;
                            if (spread == 0 || spread > ShoreLook * ShoreLook || !Land(column + dx, row + dy)) continue;
                            var d = Math.Sqrt((double) spread);
                            lean += dx / d; leanY += dy / d;
                        }
                    var tilt = Math.Sqrt(lean * lean + leanY * leanY);
                    // Land evenly around the cell gives no direction; the cell stays shore but
                    // gets no way in.
                    if (tilt < 1e-9) continue;
                    // One step of the budget for each shore cell that goes on to search.
                    budget--;
                    var hx = lean / tilt; var hy = leanY / tilt;
                    var px = sea.West + column * cellSize; var py = sea.South + row * cellSize;
                    // The search starts at the sample point, the corner of the cell.
                    var inland = CourseInland(px, py, hx, hy);
                    if (inland <= 0.0) continue;
                    // Follow the property a little further in past where it is first met.
                    var into = inland + ShoreInto;
                    // Moves the end on a metre at a time while still on the property, up to 20 m
                    // past where it was first met.
                    for (double along = inland + LineProbe; along <= into && OnProperty(px + hx * along, py + hy * along); along += LineProbe)
                        inland = along;
                    entered[index] = true;
                    landX[index] = px + hx * inland; landY[index] = py + hy * inland;

                    // The way in is laid in pieces of at most 20 m.
                    for (double run = 0.0; run < inland; run += SeaPiece)
                    {
                        var through = Math.Min(inland, run + SeaPiece);
                        _roads.Add(MakePiece(new[]
                        {
                            px + hx * run, py + hy * run, px + hx * through, py + hy * through,
                        }, false, half));
                    }
                }

            // Neighbouring ways in whose ends lie well apart are joined by the ground between them.
            var stepColumns = new[] { 1, 0, 1, -1 };
            var stepRows = new[] { 0, 1, 1, 1 };
            for (int row = 0; row < deep; row++)
                for (int column = 0; column < wide; column++)
                {
                    var index = row * wide + column;
                    if (!entered[index]) continue;
                    for (int s = 0; s < stepColumns.Length; s++)
                    {
                        var otherColumn = column + stepColumns[s];
                        var otherRow = row + stepRows[s];
                        // Every step row is zero or one, so the other row is never below zero.
                        if (otherColumn < 0 || otherColumn >= wide || otherRow >= deep) continue;
                        var other = otherRow * wide + otherColumn;
                        var gapX = landX[index] - landX[other];
                        var gapY = landY[index] - landY[other];
                        // Both cells need a way in, and their ends must lie more than 1.5 cells
                        // apart; with 10 m cells, more than 15 m.
                        if (!entered[other] || Math.Sqrt(gapX * gapX + gapY * gapY) <= ShoresApart * cellSize) continue;
                        // Each way runs from its cell's corner to where it met the property.
                        FileBetween(sea.West + (firstColumn + column) * cellSize, sea.South + (firstRow + row) * cellSize,
                            landX[index], landY[index],
                            sea.West + (firstColumn + otherColumn) * cellSize, sea.South + (firstRow + otherRow) * cellSize,
                            landX[other], landY[other]);
                    }
                }

            // With no sea inside the extent itself, the sea is left passable as it is.
            var anySea = false;
            // The cells over the extent alone, without the sea room.
            var westColumn = Math.Max(firstColumn, (int) Math.Floor((west - sea.West) / cellSize));
            var eastColumn = Math.Min(lastColumn, (int) Math.Ceiling((east - sea.West) / cellSize));
            var southRow = Math.Max(firstRow, (int) Math.Floor((south - sea.South) / cellSize));
            var northRow = Math.Min(lastRow, (int) Math.Ceiling((north - sea.South) / cellSize));
            for (int row = southRow; row <= northRow && !anySea; row++)
                for (int column = westColumn; column <= eastColumn && !anySea; column++)
                    anySea = sea.CoversSample(column, row);
            // Leaving _seaSide null makes SeaBeside answer that all sea is passable.
            if (!anySea) return;

            // Sea counts as passable where a way in lies no further than the shore, give or
            // take 50 m.
            var crossings = GridDistance.Squared(shore, wide, deep);
            var owning = GridDistance.Squared(entered, wide, deep);
            // Example: with 10 m cells the 50 m slack is five cells.
            var aside = SeaAside / cellSize;
            _seaSide = new SeaSide
            {
                FirstColumn = firstColumn, FirstRow = firstRow, Columns = wide, Rows = deep,
                Beside = new bool[wide * deep],
            };
            // A cell is beside when some way in is found for it and that way lies no more than the
            // slack further than the nearest shore cell.
            for (int i = 0; i < _seaSide.Beside.Length; i++)
                _seaSide.Beside[i] = owning[i] < 1e20f
                    && Math.Sqrt(owning[i]) <= Math.Sqrt(crossings[i]) + aside;
        }

        // Fills the strip between two ways in with pieces of at most 20 m, leaving out any piece
        // with a house or street in it.
        void FileBetween(double a0x, double a0y, double a1x, double a1y, double b0x, double b0y, double b1x, double b1y)
        {
            var longest = Math.Max(Math.Sqrt((a1x - a0x) * (a1x - a0x) + (a1y - a0y) * (a1y - a0y)),
                Math.Sqrt((b1x - b0x) * (b1x - b0x) + (b1y - b0y) * (b1y - b0y)));
            var pieces = Math.Max(1, (int) Math.Ceiling(longest / SeaPiece));
            for (int n = 0; n < pieces; n++)
            {
                var from = (double) n / pieces;
                var to = (double) (n + 1) / pieces;
                var quad = new[]
                {
                    a0x + (a1x - a0x) * from, a0y + (a1y - a0y) * from, a0x + (a1x - a0x) * to, a0y + (a1y - a0y) * to,
                    b0x + (b1x - b0x) * to, b0y + (b1y - b0y) * to, b0x + (b1x - b0x) * from, b0y + (b1y - b0y) * from,
                };
                // A closed piece with no reach, so only places inside the strip become passable.
                if (!HouseOrStreetIn(quad)) _roads.Add(MakePiece(quad, true, 0.0));
            }
        }

        // Whether a house or street off the mapped ground lies anywhere in the four-sided piece.
        bool HouseOrStreetIn(double[] quad)
        {
            // The width across the strip, at its sea end and at its land end; it is sampled every
            // 4 m across.
            var longest = Math.Max(
                Math.Sqrt((quad[6] - quad[0]) * (quad[6] - quad[0]) + (quad[7] - quad[1]) * (quad[7] - quad[1])),
                Math.Sqrt((quad[4] - quad[2]) * (quad[4] - quad[2]) + (quad[5] - quad[3]) * (quad[5] - quad[3])));
            var steps = Math.Max(1, (int) Math.Ceiling(longest / SampleStep));
            for (int n = 0; n <= steps; n++)
            {
                var t = (double) n / steps;
                // Six points along the strip at each step across, from the sea end to the land
                // end.
                for (int m = 0; m <= 5; m++)
                {
                    var u = m / 5.0;
                    var ax = quad[0] + (quad[6] - quad[0]) * t; var ay = quad[1] + (quad[7] - quad[1]) * t;
                    var bx = quad[2] + (quad[4] - quad[2]) * t; var by = quad[3] + (quad[5] - quad[3]) * t;
                    var x = ax + (bx - ax) * u; var y = ay + (by - ay) * u;
                    // Houses and streets on the mapped ground do not block a strip.
                    if (OnMapGround(x, y)) continue;
                    // Reach counts, so a building off the mapped ground blocks within 5 m of it
                    // and a street within its half width plus 1 m.
                    if (Near(_buildings, x, y, false) || Near(_streets, x, y, false)) return true;
                }
            }
            return false;
        }

        // How far in from the sea the property is met along the given direction, or nothing when
        // a house or street comes first, or the way runs too long over ground that is not sea.
        double CourseInland(double x, double y, double nx, double ny)
        {
            double over = 0.0, past = 0.0;
            // Starts 1 m out and steps 4 m, up to 200 m.
            for (double along = LineProbe; along <= 200.0; along += SampleStep)
            {
                var px = x + nx * along; var py = y + ny * along;
                if (OnProperty(px, py)) return along;
                if (Near(_buildings, px, py, false) || Near(_streets, px, py, false)) return 0.0;
                // Counts ground that is not sea since the last probe. Example: off the sea from 1
                // m on, after 149 m over is 149; at the next probe it is 153 and the search gives
                // up.
                if (!_sea.Covers(px, py)) { over += along - past; if (over > SeaReach) return 0.0; }
                past = along;
            }
            return 0.0;
        }

        // The way out to where this course's own ground is, and how far it reaches.
        double GroundBeside(double x, double y, double nx, double ny, double half)
        {
            // Starts 1 m past the half width; probes are 4 m apart, and since 24 m is six steps
            // the seventh and last probe falls exactly on half plus 25 m.
            var start = half + LineProbe;
            for (var along = start; ; )
            {
                if (OnProperty(x + nx * along, y + ny * along)) return along;
                if (along >= half + RoadReach) return 0.0;
                along = Math.Min(along + SampleStep, half + RoadReach);
            }
        }

        /// <summary>
        /// Cuts the segment from A to B to the box: t0 and t1 are the fractions along it where it
        /// enters and leaves. False when it misses. A segment parallel to a side of the box is
        /// rejected only when it lies outside that side.
        /// </summary>
        static bool Clip(double ax, double ay, double bx, double by, double west, double south, double east, double north, out double t0, out double t1)
        {
            t0 = 0.0; t1 = 1.0;
            var dx = bx - ax; var dy = by - ay;
            double[] P = { -dx, dx, -dy, dy };
            double[] Q = { ax - west, east - ax, ay - south, north - ay };
            for (int i = 0; i < 4; i++)
            {
                if (Math.Abs(P[i]) < 1e-12)
                {
                    if (Q[i] < 0) return false;
                    continue;
                }
                var r = Q[i] / P[i];
                if (P[i] < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
                if (t0 > t1) return false;
            }
            return true;
        }

        static Ring MakeRing(double[] points)
        {
            // Holds the given array rather than a copy of it.
            var ring = new Ring { Points = points, CutBy = new Ring[0] };
            Bounds(points, out ring.MinX, out ring.MinY, out ring.MaxX, out ring.MaxY);
            // One band per 10 m of height; a ring 35 m tall gives four bands.
            var bands = Math.Max(1, (int) Math.Floor((ring.MaxY - ring.MinY) / BandHeight) + 1);
            var lists = new List<int>[bands];
            var count = points.Length / 2;
            for (int i = 0; i < count; i++)
            {
                var next = (i + 1) % count;
                // Each side goes in every band its height span touches; a side from 5 m to 22 m
                // above MinY goes in bands 0, 1 and 2.
                var low = Math.Min(points[2 * i + 1], points[2 * next + 1]);
                var high = Math.Max(points[2 * i + 1], points[2 * next + 1]);
                var first = Band(ring, low, bands);
                var last = Band(ring, high, bands);
                for (int band = first; band <= last; band++)
                    (lists[band] ?? (lists[band] = new List<int>())).Add(i);
            }
            ring.Bands = new int[bands][];
            for (int band = 0; band < bands; band++)
                ring.Bands[band] = lists[band] != null ? lists[band].ToArray() : new int[0];
            return ring;
        }

        // The band a height falls in, clamped to the ring's own bands.
        static int Band(Ring ring, double y, int bands)
        {
            // Heights above or below the ring map to its top or bottom band.
            return Math.Max(0, Math.Min(bands - 1, (int) Math.Floor((y - ring.MinY) / BandHeight)));
        }

        // Whether an inner ring lies within an outer ring: either mostly, forgiving a wobble past
        // the outline, or wholly by its bounds and first corner.
        static bool Within(Ring inner, Ring outer, bool mostly)
        {
            // Mostly: the centre and most corners inside the outer. Wholly: the inner box within
            // the outer box, with the first corner inside.
            if (mostly) return MostlyInside(inner.Points, (x, y) => Inside(outer, x, y));
            return inner.MinX >= outer.MinX && inner.MaxX <= outer.MaxX
                && inner.MinY >= outer.MinY && inner.MaxY <= outer.MaxY
                && Inside(outer, inner.Points[0], inner.Points[1]);
        }

        // Whether most of a figure lies inside, the centre standing for it when the centre is there.
        static bool MostlyInside(double[] points, Func<double, double, bool> inside)
        {
            double cx, cy; Centroid(points, out cx, out cy);
            // The centre must be inside before any corner is counted.
            if (!inside(cx, cy)) return false;
            var count = points.Length / 2;
            var held = 0;
            for (int i = 0; i < count; i++)
                if (inside(points[2 * i], points[2 * i + 1])) held++;
            // More than half; five corners need three, four corners need three.
            return held * 2 > count;
        }

        static void Centroid(double[] p, out double x, out double y)
        {
            // The area-weighted centroid, so it stands for the whole of the figure; the corner
            // average instead is pulled towards whichever end set the most corners.
            var count = p.Length / 2;
            double signed = 0.0, cx = 0.0, cy = 0.0;
            // Shoelace sums over every side, the last corner pairing with the first; the winding's
            // sign cancels in the division below.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                var cross = p[2 * j] * p[2 * i + 1] - p[2 * i] * p[2 * j + 1];
                signed += cross;
                cx += (p[2 * j] + p[2 * i]) * cross;
                cy += (p[2 * j + 1] + p[2 * i + 1]) * cross;
            }
            // A figure with no area, such as corners all on a line, falls back to the corner
            // average.
            if (Math.Abs(signed) < 1e-9)
            {
                x = 0.0; y = 0.0;
                for (int i = 0; i < count; i++) { x += p[2 * i] / count; y += p[2 * i + 1] / count; }
                return;
            }
            x = cx / (3.0 * signed); y = cy / (3.0 * signed);
        }

        static bool Contains(Ring ring, double x, double y)
        {
            // The box test avoids the band walk for places clearly outside.
            return x >= ring.MinX && x <= ring.MaxX && y >= ring.MinY && y <= ring.MaxY
                && Inside(ring, x, y);
        }

        // The even-odd test over the sides in the place's own band only, which saves walking
        // the whole outline each time.
        static bool Inside(Ring ring, double x, double y)
        {
            var p = ring.Points;
            var count = p.Length / 2;
            var inside = false;
            var bands = ring.Bands;
            // Every side the horizontal line through the place could cross is listed in this band.
            var candidates = bands[Band(ring, y, bands.Length)];
            for (int c = 0; c < candidates.Length; c++)
            {
                var i = candidates[c];
                var j = (i + 1) % count;
                double yi = p[2 * i + 1], yj = p[2 * j + 1];
                // Half-open, so a corner exactly at the place's height is counted once, not twice.
                if ((yi > y) != (yj > y))
                {
                    double xi = p[2 * i], xj = p[2 * j];
                    // Flips on each crossing east of the place; an odd count means inside.
                    if (x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
                }
            }
            return inside;
        }

        static bool Inside(double[] p, double x, double y)
        {
            var count = p.Length / 2;
            var inside = false;
            // Even-odd over every side, the last corner pairing with the first.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double yi = p[2 * i + 1], yj = p[2 * j + 1];
                if ((yi > y) != (yj > y))
                {
                    if (x < (p[2 * j] - p[2 * i]) * (y - yi) / (yj - yi) + p[2 * i]) inside = !inside;
                }
            }
            return inside;
        }

        static double Length(double[] p)
        {
            // Open length only; callers add the closing side where they need it.
            double length = 0.0;
            for (int i = 2; i + 1 < p.Length; i += 2)
                length += Math.Sqrt((p[i] - p[i - 2]) * (p[i] - p[i - 2]) + (p[i + 1] - p[i - 1]) * (p[i + 1] - p[i - 1]));
            return length;
        }

        // Shortest distance from a point to a point or polyline, sides only.
        static double Distance(double[] p, bool closed, double x, double y)
        {
            // With no points no side is measured, and the result is the root of double.MaxValue,
            // beyond any reach.
            var count = p.Length / 2;
            if (count == 1) return Math.Sqrt((p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y));
            double best = double.MaxValue;
            var sides = closed ? count : count - 1;
            for (int i = 0; i < sides; i++)
            {
                var j = (i + 1) % count;
                double ax = p[2 * i], ay = p[2 * i + 1], bx = p[2 * j], by = p[2 * j + 1];
                double dx = bx - ax, dy = by - ay;
                var length2 = dx * dx + dy * dy;
                // The foot of the perpendicular, clamped to the segment's ends; a zero-length
                // segment uses its start.
                var t = length2 > 1e-12 ? Math.Max(0.0, Math.Min(1.0, ((x - ax) * dx + (y - ay) * dy) / length2)) : 0.0;
                double cx = ax + dx * t - x, cy = ay + dy * t - y;
                best = Math.Min(best, cx * cx + cy * cy);
            }
            return Math.Sqrt(best);
        }

        static Piece MakePiece(double[] points, bool closed, double reach)
        {
            // The piece holds the array given to it, as the ring does.
            var piece = new Piece { Points = points, Closed = closed, Reach = reach };
            Bounds(points, out piece.MinX, out piece.MinY, out piece.MaxX, out piece.MaxY);
            return piece;
        }

        static bool Overlaps(Piece piece, double west, double south, double east, double north)
        {
            // The box grown by the reach must touch the extent.
            return piece.MaxX + piece.Reach >= west && piece.MinX - piece.Reach <= east
                && piece.MaxY + piece.Reach >= south && piece.MinY - piece.Reach <= north;
        }

        static void Bounds(double[] points, out double minX, out double minY, out double maxX, out double maxY)
        {
            // With no points the box is left inverted, MaxValue over MinValue.
            minX = minY = double.MaxValue; maxX = maxY = double.MinValue;
            for (int i = 0; i + 1 < points.Length; i += 2)
            {
                minX = Math.Min(minX, points[i]); maxX = Math.Max(maxX, points[i]);
                minY = Math.Min(minY, points[i + 1]); maxY = Math.Max(maxY, points[i + 1]);
            }
        }
    }
}
