/*
 * Builds one golf hole's ground from a course survey and answers height, surface, water and
 * penalty queries against it. The constructor fixes a local frame around the hole's line, tees and
 * green. It converts every survey outline and line into local metres, derives a height offset and
 * block height, and indexes shapes and paths on a coarse 20 m grid so that probes read only nearby
 * items. Prepare then gives each shape its rim, level, plane or sand. Derived outputs such as
 * pins, streams, water bodies and trees are built from those prepared shapes, so the constructor's
 * order matters. Survey grids and landscape are cached statically under one lock and shared across
 * instances. The property line is built lazily and published through volatile fields.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// One mapped hole laid out from the course's survey: its bunker, fairway, green and tee
    /// outlines, its line and tees, the mapped trees, paths, roads and water, and the ground
    /// under them all.
    /// </summary>
    public sealed partial class SurveyedHoleLayout : IHoleLayout
    {
        /// <summary>The lowest height the terrain block is built to.</summary>
        private const float MinTerrainHeight = 128f;
        /// <summary>
        /// Metres of clearance under the lowest sampled ground: _offset is chosen so that the
        /// lowest point reads exactly this height in local terms.
        /// </summary>
        private const float Floor = 9f;
        /// <summary>
        /// Metres over which an unsurveyed green's planed surface eases back into the ground; also
        /// a green's reach when it is entered in the shape index.
        /// </summary>
        private const float GreenBlend = 8f;
        /// <summary>
        /// Metres over which an unsurveyed tee pad eases back into the surrounding ground, and a
        /// tee's reach in the shape index.
        /// </summary>
        private const float TeeBlend = 3f;
        /// <summary>
        /// Width of the bank over which ground outside level water eases down to the water's bed
        /// height; also water's reach in the shape index.
        /// </summary>
        private const float BankWidth = 6f;
        /// <summary>
        /// Largest rise per metre a fitted green plane may keep; FitPlane scales a steeper tilt
        /// down to this magnitude without changing its direction.
        /// </summary>
        private const float MaxGreenTilt = 0.035f;
        /// <summary>
        /// Metres inside a detail patch's edge over which its heights fade in over the coarser data
        /// beneath.
        /// </summary>
        private const float PatchBlend = 8f;
        /// <summary>
        /// How far an unsurveyed bunker's sand sits under its rim; also the upper end of the
        /// smoothstep that deepens a water bed in from its edge.
        /// </summary>
        private const float BunkerDepth = 0.75f;
        private const float BunkerLip = 0.5f;
        /// <summary>
        /// Bunker face width limits. The block-wide width is BunkerFaceSamples * TerrainSize /
        /// 1024, clamped into this range; for example, a 512 m block gives 3 * 0.5 = 1.5 m.
        /// </summary>
        private const float BunkerFaceMin = 1.3f;
        private const float BunkerFaceMax = 2f;
        private const float BunkerFaceSamples = 3f;
        /// <summary>
        /// Share of the ground's rise above a bunker rim that the sand follows. It is also the
        /// share of relief an unsurveyed green keeps over its plane, capped at ±0.12 m.
        /// </summary>
        private const float BunkerSandSlope = 0.35f;
        /// <summary>
        /// On open ground, the rough collar's width around played areas varies by Perlin noise
        /// between these two distances.
        /// </summary>
        private const float CollarMin = 9f;
        private const float CollarMax = 19f;
        /// <summary>
        /// Rough beside paths (and, on open ground, their index reach); a road's shoulder blend
        /// width.
        /// </summary>
        private const float PathVerge = 3f;
        private const float RoadShoulder = 3.5f;
        /// <summary>
        /// Blend width around a level building pad, and how far the pad sits under the planned
        /// floor height.
        /// </summary>
        private const float PadBlend = 4f;
        private const float PadUnder = 0.02f;
        /// <summary>
        /// A house's garden tree is planted only if no played surface lies within this distance of
        /// it.
        /// </summary>
        private const float YardTreeClearance = 9f;
        /// <summary>
        /// Corner rounding passed to PathJunctions.Rounded for joined cart paths and for joined
        /// roads respectively.
        /// </summary>
        private const float PathCorner = 2f;
        private const float RoadCorner = 5f;
        /// <summary>
        /// A mapped tree counts as removed if a removal point lies within this many metres of it.
        /// </summary>
        private const float TreeRemovalReach = 1.6f;
        /// <summary>
        /// Bank blend width beside a stream; also the full width given to non-stream lines and
        /// joined cart paths, and the search radius of PenaltyAreaAt.
        /// </summary>
        private const float StreamBank = 2.6f;
        private const float StreamIntoPond = 1f;
        /// <summary>
        /// How far the flat sea surface reaches past each side of the block.
        /// </summary>
        private const float SeaReach = 4000f;
        /// <summary>
        /// Cell size in metres of the coarse spatial index over shapes and paths.
        /// </summary>
        private const float IndexCell = 20f;

        private readonly CourseSurvey _survey;
        private readonly SurveyHole _hole;
        /// <summary>
        /// Maps between survey map coordinates and local metres; every outline, line and point
        /// passes through it before use.
        /// </summary>
        private readonly SurveyFrame _frame;

        /// <summary>
        /// The survey's whole terrain grid, taken from the static cache shared by all layouts of
        /// the same survey.
        /// </summary>
        private readonly float[,] _grid;
        /// <summary>
        /// Detail patches on this block, each with an affine map from local metres to its grid
        /// coordinates.
        /// </summary>
        private readonly Patch[] _patches;
        /// <summary>
        /// Subtracted from survey heights to give local heights; set so that the lowest sampled
        /// ground, or three metres under the sea, lands at Floor.
        /// </summary>
        private readonly float _offset;

        /// <summary>
        /// An area outline in local metres with its bounds and the values Prepare derives for its
        /// kind. Height holds the bunker rim, the tee pad level, the water level, the building pad
        /// level, or an unsurveyed green's plane height at Center.
        /// </summary>
        private sealed class Shape
        {
            public SurveyAreaKind Kind;
            public Vector2[] Ring;
            public float MinX, MinZ, MaxX, MaxZ;
            public Vector2 Center;
            public float Height;
            /// <summary>
            /// Plane slope of an unsurveyed green along x and z, in metres of rise per metre.
            /// </summary>
            public Vector2 Tilt;
            /// <summary>
            /// Set for water whose rim rises more than 2.5 m: its surface tracks the ground 0.4 m
            /// under it instead of staying level.
            /// </summary>
            public bool FollowsGround;
            /// <summary>
            /// A green or tee lying under a fine enough survey patch keeps its recorded ground
            /// instead of being planed or levelled.
            /// </summary>
            public bool Surveyed;
            public bool Level;
            /// <summary>
            /// Bunker sand height at rim level; SandAt raises it by BunkerSandSlope of the ground's
            /// rise above the rim.
            /// </summary>
            public float Sand;
            public float Face;
            public PenaltyAreaMarking Marking;
            /// <summary>
            /// Holes cut out of the area; a point inside any of them lies outside the shape.
            /// </summary>
            public Vector2[][] Islands = new Vector2[0][];

            public bool Contains(float x, float z)
            {
                // The cheap bounding-box reject comes first, then an even-odd test against the
                // outer ring.
                if (x < MinX || x > MaxX || z < MinZ || z > MaxZ || !Inside(Ring, x, z)) return false;
                foreach (var island in Islands) if (Inside(island, x, z)) return false;
                return true;
            }

            public float EdgeDistance(float x, float z)
            {
                // An unsigned distance to the nearest edge of the ring or of any island, so it
                // serves inside and outside the shape alike.
                var distance = RingDistance(Ring, x, z);
                foreach (var island in Islands) distance = Mathf.Min(distance, RingDistance(island, x, z));
                return distance;
            }
        }

        /// <summary>
        /// Heights on a regular grid. A local point maps to column ColumnX*x + ColumnZ*z + Column0
        /// and to the row likewise, and Cell is the grid spacing in metres.
        /// </summary>
        private sealed class Patch
        {
            public float[,] Heights;
            public int Columns, Rows;
            public float Cell;
            public float ColumnX, ColumnZ, Column0;
            public float RowX, RowZ, Row0;
        }

        /// <summary>
        /// A survey line in local metres. HalfWidth is half the width given to AddPath; Drive marks
        /// a house's drive or walk; Marking is set only for streams.
        /// </summary>
        private sealed class Path
        {
            public SurveyLineKind Kind;
            public Vector2[] Points;
            public float HalfWidth;
            public float MinX, MinZ, MaxX, MaxZ;
            public bool Drive;
            public PenaltyAreaMarking Marking;
        }

        private readonly List<Shape> _shapes = new List<Shape>();
        private readonly List<Path> _paths = new List<Path>();
        /// <summary>
        /// The property line on this ground under one rule, computed on demand and shared
        /// between the scene and the hole card.
        /// </summary>
        private sealed class PropertyLineOnHole
        {
            /// <summary>
            /// Stays null when the survey has no property line under the rule, so HasPropertyLine
            /// reads false and Lines stays empty.
            /// </summary>
            public LannoRex.Core.OutOfBounds Rule;
            public readonly List<Vector2[]> Lines = new List<Vector2[]>();
        }

        /// <summary>
        /// Guards the first construction of either cached line. The volatile fields let a reader
        /// that skips the lock see a line only after it has been fully built.
        /// </summary>
        private readonly object _lineGate = new object();
        private volatile PropertyLineOnHole _outlineLine;
        private volatile PropertyLineOnHole _wholeLine;

        /// <summary>
        /// One spot per tee set, indexed 0 to 3. When fewer tees are surveyed the last one repeats;
        /// with none, every set starts at the line's first point.
        /// </summary>
        private readonly Vector2[] _tees = new Vector2[4];
        /// <summary>
        /// Lines of every hole that pass within 30 m of this block, including this hole's own.
        /// </summary>
        private readonly List<Vector2[]> _keepClear = new List<Vector2[]>();
        private readonly List<Vector2[]> _cartPaths = new List<Vector2[]>();
        private readonly List<WaterBody> _waters = new List<WaterBody>();
        private readonly List<WaterRibbon> _streams = new List<WaterRibbon>();
        private readonly List<RoadRun> _roads = new List<RoadRun>();
        private readonly List<RoadRun> _drives = new List<RoadRun>();
        private readonly List<BunkerFaceProfile> _bunkerFaces = new List<BunkerFaceProfile>();

        /// <summary>
        /// NaN means the survey gives no sea level; every sea step tests for it.
        /// </summary>
        private readonly float _seaLevel = float.NaN;

        /// <summary>
        /// Counts only bunkers the survey tags to this hole's number, though bunkers of every hole
        /// shape the ground.
        /// </summary>
        private readonly int _bunkerCount;
        private readonly float _bunkerFace;
        /// <summary>
        /// The current pin. It starts at UsualPin and moves through CutAt; _pins is built from
        /// UsualPin on first use.
        /// </summary>
        private Vector2 _pin;
        private PinSheet _pins;

        /// <summary>
        /// The hole's line in local metres, from its first point to the green at its last.
        /// </summary>
        private readonly Vector2[] _line;
        private readonly List<SurveyBuildings.HousePlan> _houses;
        private readonly Vector2[] _treesRemoved;
        private readonly OutOfBoundsRules _rules;
        /// <summary>
        /// The block's extent in map coordinates, taken from its four corners; LineUnder pads it to
        /// fetch the property line.
        /// </summary>
        private readonly double _mapWest, _mapSouth, _mapEast, _mapNorth;

        /// <summary>
        /// Measures bounds by the rules the event currently in force sets.
        /// </summary>
        public SurveyedHoleLayout(CourseSpec course, int holeIndex)
            : this(course, holeIndex, Cloud.EventRules.OutOfBoundsRulesFor(TourWeekEntry.RulesInForce)) { }

        /// <param name="rules">Which bounds rule the hole measures by.</param>
        public SurveyedHoleLayout(CourseSpec course, int holeIndex, OutOfBoundsRules rules)
        {
            // A course without a survey cannot be laid out, so construction stops here.
            if (course == null || course.survey == null) throw new ArgumentException("The course has no survey.", nameof(course));
            _rules = rules;

            _survey = course.survey;
            // An index out of range is clamped to the nearest surveyed hole rather than rejected.
            holeIndex = Mathf.Clamp(holeIndex, 0, _survey.holes.Count - 1);
            _hole = _survey.holes[holeIndex];

            // A surveyed hole the course spec does not list takes a default spec, so par, seed and
            // tree density come from its defaults.
            HoleSpec written = holeIndex < course.holes.Count ? course.holes[holeIndex] : new HoleSpec();
            Par = written.par;
            Seed = written.seed;
            // Open ground grows no woods of its own.
            _open = LandscapeOf(_survey) == SurveyLandscape.Open;
            // The spec's density is scaled by the canopy cover; see CanopyScale.
            TreeDensity = _open ? 0f : (float)written.treeDensity * CanopyScale(_survey.canopy);
            // A per-seed offset into Perlin noise for the open-ground collar. For example, seed
            // 1000 gives (23 * 0.37, 387 * 0.53) = (8.51, 205.11).
            _noiseAt = new Vector2(Seed % 977 * 0.37f, Seed % 613 * 0.53f);
            _grid = GridOf(_survey);

            double[] line = SurveyPoints.Parse(_hole.line);
            double[] tees = SurveyPoints.Parse(_hole.tees);
            double[] pin = SurveyPoints.Parse(_hole.pin);
            // The line's last point is taken as the green's map position, and GreenAt returns the
            // outline holding it or the nearest within 45 m.
            double[] green = GreenAt(line[line.Length - 2], line[line.Length - 1]);
            // The frame has to exist before any conversion to local metres, and TerrainSize before
            // the face width and the patches that depend on it.
            _frame = SurveyFrame.For(line, new[] { tees, green });
            TerrainSize = (float)_frame.Size;
            _bunkerFace = Mathf.Clamp(BunkerFaceSamples * TerrainSize / 1024f, BunkerFaceMin, BunkerFaceMax);
            _patches = PatchesOnThisGround();

            _line = ToLocal(line);
            _lineAlong = new float[_line.Length];
            // Cumulative metres along the line at each point, starting at 0, used by PlayedFrom
            // and PointShortOfGreen.
            for (int i = 1; i < _line.Length; i++) _lineAlong[i] = _lineAlong[i - 1] + Vector2.Distance(_line[i - 1], _line[i]);
            Vector2[] teeSpots = ToLocal(tees);
            for (int i = 0; i < _tees.Length; i++) _tees[i] = teeSpots.Length > 0 ? teeSpots[Mathf.Min(i, teeSpots.Length - 1)] : _line[0];
            GreenCenter = _line[_line.Length - 1];
            // With no surveyed pin (fewer than two values), the pin starts at the green's centre.
            UsualPin = pin.Length >= 2 ? ToLocal(pin)[0] : GreenCenter;

            // The height reference. Where the survey gives a sea level, the block floor sits
            // no lower than three metres under it.
            float minHeight = float.MaxValue, maxHeight = float.MinValue;
            // Survey heights are sampled every 8 m over the block; a 512 m block gives 65 by 65
            // samples.
            for (float z = 0f; z <= TerrainSize; z += 8f)
                for (float x = 0f; x <= TerrainSize; x += 8f)
                {
                    float h = Survey(x, z);
                    minHeight = Mathf.Min(minHeight, h);
                    maxHeight = Mathf.Max(maxHeight, h);
                }
            // Raising minHeight to sea - 3 puts three metres under the sea at Floor. With ground
            // at 2 and sea at 10, minHeight becomes 7, _offset becomes -2 and the local sea sits
            // at 12.
            if (_survey.seaLevel.HasValue)
            {
                float sea = (float)_survey.seaLevel.Value;
                minHeight = Mathf.Max(minHeight, sea - 3f);
                maxHeight = Mathf.Max(maxHeight, sea);
                _offset = minHeight - Floor;
                _seaLevel = sea - _offset;
            }
            else _offset = minHeight - Floor;
            // At least 128 m, otherwise the highest local ground plus 14 m, rounded up.
            // BuildHeights divides by this value, so ground above it would clip to 1.
            TerrainHeight = Mathf.Max(MinTerrainHeight, Mathf.Ceil(maxHeight - _offset + 14f));

            // Areas. Buildings with a planned house lie level on its floor.
            _houses = SurveyBuildings.PlansOf(_survey, 1, 1);
            var floorOf = new Dictionary<int, float>();
            // Keyed by area index, so the building loop below can find a plan by its area's
            // position in the list.
            foreach (var plan in _houses) floorOf[plan.area] = plan.floor;
            for (int a = 0; a < _survey.areas.Count; a++)
            {
                SurveyArea area = _survey.areas[a];
                if (area == null) continue;
                Vector2[] ring = ToLocal(SurveyPoints.Parse(area.outline));
                // An outline with fewer than three points has no interior and is dropped.
                if (ring.Length < 3) continue;

                var shape = new Shape { Kind = area.kind, Ring = ring };
                Bounds(ring, out shape.MinX, out shape.MinZ, out shape.MaxX, out shape.MaxZ);
                // Areas whose bounds fall entirely more than 40 m off the block are skipped.
                if (shape.MaxX < -40f || shape.MinX > TerrainSize + 40f || shape.MaxZ < -40f || shape.MinZ > TerrainSize + 40f) continue;
                float floor;
                if (area.kind == SurveyAreaKind.Building && floorOf.TryGetValue(a, out floor))
                {
                    shape.Level = true;
                    // The pad sits PadUnder below the planned floor, shifted into local heights.
                    shape.Height = floor - _offset - PadUnder;
                }
                if (area.islands != null)
                {
                    var holes = new List<Vector2[]>();
                    foreach (string hole in area.islands)
                    {
                        Vector2[] island = ToLocal(SurveyPoints.Parse(hole));
                        if (island.Length >= 3) holes.Add(island);
                    }
                    shape.Islands = holes.ToArray();
                }
                // Water's marking comes from its tags and from whether this hole's line crosses
                // its outline.
                if (area.kind == SurveyAreaKind.Water) shape.Marking = PenaltyAreas.Of(area.tags, PenaltyAreas.Crosses(Flat(_line), Flat(ring), true));
                _shapes.Add(shape);

                if (area.kind == SurveyAreaKind.Bunker && area.hole == _hole.number) _bunkerCount++;
            }

            // Lines. Paths are joined and rounded together, roads by their width.
            var pathLines = new List<Vector2[]>();
            // Roads are grouped by a width key: the width clamped to 3-26 m, times ten and
            // rounded. A 7.24 m road gives key 72 and is laid out at 7.2 m wide; a 40 m road gives
            // 260.
            var roadLines = new SortedDictionary<int, List<Vector2[]>>();
            foreach (SurveyLine surveyLine in _survey.lines)
            {
                if (surveyLine == null) continue;
                Vector2[] points = ToLocal(SurveyPoints.Parse(surveyLine.points));
                // Lines with fewer than two points, or whose bounds lie more than 10 m off the
                // block, are dropped.
                if (points.Length < 2 || !OnThisGround(points, 10f)) continue;
                if (surveyLine.kind == SurveyLineKind.CartPath) pathLines.Add(points);
                else if (surveyLine.kind == SurveyLineKind.Road)
                {
                    int key = Mathf.RoundToInt(Mathf.Clamp((float)surveyLine.width, 3f, 26f) * 10f);
                    if (!roadLines.TryGetValue(key, out var together)) roadLines[key] = together = new List<Vector2[]>();
                    together.Add(points);
                }
                else AddPath(surveyLine.kind, points, surveyLine.kind == SurveyLineKind.Stream ? Mathf.Clamp((float)surveyLine.width, 1f, 30f) : StreamBank, tags: surveyLine.tags);
            }
            // Cart paths are joined by PathJunctions and rounded together, so paths meeting at a
            // junction form continuous lines.
            foreach (var joined in PathJunctions.Joined(pathLines, 0.6f))
                AddPath(SurveyLineKind.CartPath, PathJunctions.Rounded(joined, PathCorner, 4, 10f), StreamBank);
            foreach (var metalled in roadLines)
                foreach (var joined in PathJunctions.Joined(metalled.Value, 0.6f))
                    AddPath(SurveyLineKind.Road, PathJunctions.Rounded(joined, RoadCorner, 5, 10f), metalled.Key * 0.1f);

            // A house's own drive and walk.
            foreach (SurveyBuildings.HousePlan plan in _houses)
            {
                // Drives and walks are flagged as drives, so they end up in Driveways and not in
                // CartPaths.
                if (plan.drive != null) AddPath(SurveyLineKind.CartPath, ToLocal(plan.drive), plan.driveWidth, true);
                if (plan.walk != null) AddPath(SurveyLineKind.CartPath, ToLocal(plan.walk), 1.1f, true);
            }

            // A coarse grid index of the shapes and paths, so each probe reads only what is near it.
            _indexSize = Mathf.Max(1, Mathf.CeilToInt(TerrainSize / IndexCell));
            _shapeIndex = new List<int>[_indexSize, _indexSize];
            _pathIndex = new List<int>[_indexSize, _indexSize];
            _playIndex = new List<int>[_indexSize, _indexSize];
            for (int i = 0; i < _shapes.Count; i++)
            {
                Shape shape = _shapes[i];
                // A shape's own reach, so its blend is in the index.
                float reach = shape.Kind == SurveyAreaKind.Green ? GreenBlend
                    : shape.Kind == SurveyAreaKind.Water ? BankWidth
                    : shape.Kind == SurveyAreaKind.Tee ? TeeBlend
                    : shape.Level ? PadBlend : 0.5f;
                // Each shape is entered in every cell its bounds, grown by its blend reach, touch.
                // A probe in any cell where the shape can affect height or surface then finds it.
                AddToIndex(_shapeIndex, i, shape.MinX - reach, shape.MinZ - reach, shape.MaxX + reach, shape.MaxZ + reach);
                // On open ground, the collar around played areas and buildings.
                if (_open && (IsPlayed(shape.Kind) || shape.Kind == SurveyAreaKind.Building))
                    AddToIndex(_playIndex, i, shape.MinX - CollarMax, shape.MinZ - CollarMax, shape.MaxX + CollarMax, shape.MaxZ + CollarMax);
            }
            for (int i = 0; i < _paths.Count; i++)
            {
                Path path = _paths[i];
                // Reach is the half-width plus the bank, the shoulder or the verge, so a probe
                // that can fall in any of these finds the path.
                float reach = path.HalfWidth + (path.Kind == SurveyLineKind.Stream ? StreamBank : path.Kind == SurveyLineKind.Road ? RoadShoulder : _open ? PathVerge : 0.2f);
                for (int p = 1; p < path.Points.Length; p++)
                {
                    Vector2 from = path.Points[p - 1], to = path.Points[p];
                    // Each segment's own box is indexed, so a long diagonal path does not fill
                    // every cell of its overall bounds.
                    AddToIndex(_pathIndex, i, Mathf.Min(from.x, to.x) - reach, Mathf.Min(from.y, to.y) - reach, Mathf.Max(from.x, to.x) + reach, Mathf.Max(from.y, to.y) + reach);
                }
            }

            // Prepare must run before bunker faces, the pin move, pond cutting and water levels
            // below, since all of them read what it derives.
            foreach (Shape shape in _shapes) Prepare(shape);
            foreach (Shape shape in _shapes)
                if (shape.Kind == SurveyAreaKind.Bunker) _bunkerFaces.Add(new BunkerFaceProfile { Rim = shape.Ring, Width = shape.Face });
            // On a surveyed green the usual pin moves to flatter ground, unless it was placed by hand.
            if (GreenIsSurveyed && !_hole.pinEdited) UsualPin = PinOnFlatGround(UsualPin);
            // The current pin starts at the usual pin, possibly just moved onto flatter ground.
            _pin = UsualPin;

            // Every hole's line that touches this ground.
            for (int i = 0; i < _survey.holes.Count; i++)
            {
                // This hole's own line is cloned, so the kept-clear list never shares the array
                // behind _line.
                Vector2[] along = i == holeIndex ? (Vector2[])_line.Clone() : ToLocal(SurveyPoints.Parse(_survey.holes[i].line));
                if (along.Length >= 2 && Touches(along)) _keepClear.Add(along);
            }
            // Drives, cart paths, roads and streams, clipped to this ground.
            foreach (Path path in _paths)
            {
                if (path.Drive)
                {
                    // Each path is densified and clipped to the block before it is published; the
                    // margins and spacings differ by kind.
                    foreach (Vector2[] piece in Clip(path.Points, 1.5f, 2f)) _drives.Add(new RoadRun { Line = piece, Width = path.HalfWidth * 2f });
                    continue;
                }
                if (path.Kind == SurveyLineKind.CartPath)
                {
                    foreach (Vector2[] piece in Clip(path.Points, PathVerge, 4f)) _cartPaths.Add(piece);
                    continue;
                }
                if (path.Kind == SurveyLineKind.Road)
                {
                    foreach (Vector2[] piece in Clip(path.Points, 1.5f, 2.5f)) _roads.Add(new RoadRun { Line = piece, Width = path.HalfWidth * 2f });
                    continue;
                }
                if (path.Kind != SurveyLineKind.Stream) continue;
                // Streams are densified at 6 m, clipped, then cut where they pass through level
                // ponds.
                foreach (Vector2[] piece in Clip(Densify(path.Points, 6f), PathVerge, 4f))
                    foreach (Vector2[] dry in OutOfPonds(piece))
                    {
                        var levels = new float[dry.Length];
                        // Each vertex gets its own surface height 0.3 m under the ground there, so
                        // the ribbon follows the slope.
                        for (int i = 0; i < dry.Length; i++) levels[i] = StreamLevel(dry[i].x, dry[i].y);
                        // The ribbon is drawn 0.8 m wider than the stream's cut.
                        _streams.Add(new WaterRibbon { Line = dry, Levels = levels, Width = path.HalfWidth * 2f + 0.8f });
                    }
            }

            foreach (Shape shape in _shapes)
            {
                if (shape.Kind != SurveyAreaKind.Water) continue;
                // Water is published only where its bounds reach at least 2 m into the block.
                if (!InsideTerrain(shape, 2f)) continue;
                var levels = new float[shape.Ring.Length];
                // Ground-following water gets a level per vertex; level water repeats its one
                // height.
                for (int i = 0; i < levels.Length; i++) levels[i] = shape.FollowsGround ? Ground(shape.Ring[i].x, shape.Ring[i].y) - 0.4f : shape.Height;
                _waters.Add(new WaterBody { Outline = shape.Ring, Levels = levels, Stakes = Stakes(shape), Yellow = shape.Marking == PenaltyAreaMarking.Yellow });
            }

            // Sea: one flat surface at the survey's sea level, reaching far past the ground.
            if (!float.IsNaN(_seaLevel)) _waters.Add(new WaterBody
            {
                Outline = new[] { new Vector2(-SeaReach, -SeaReach), new Vector2(TerrainSize + SeaReach, -SeaReach), new Vector2(TerrainSize + SeaReach, TerrainSize + SeaReach), new Vector2(-SeaReach, TerrainSize + SeaReach) },
                Levels = new[] { _seaLevel, _seaLevel, _seaLevel, _seaLevel },
                Sea = true,
            });

            // Trees: only what the survey recorded, less the ones removed.
            _treesRemoved = ToLocal(SurveyPoints.Parse(_survey.treesRemoved));
            // Planting reads SurfaceAt, so it needs the index and the prepared shapes above.
            FeatureTrees = PlantMappedTrees();
            // The ground's extent in map units, from its corners.
            _mapWest = double.MaxValue; _mapSouth = double.MaxValue; _mapEast = double.MinValue; _mapNorth = double.MinValue;
            // All four corners are mapped because the frame can be rotated, which puts the map
            // extent at none of the corners alone.
            foreach (double fromX in new[] { 0d, _frame.Size })
                foreach (double fromY in new[] { 0d, _frame.Size })
                {
                    _frame.ToMap(fromX, fromY, out double worldX, out double worldY);
                    _mapWest = Math.Min(_mapWest, worldX);
                    _mapEast = Math.Max(_mapEast, worldX);
                    _mapSouth = Math.Min(_mapSouth, worldY);
                    _mapNorth = Math.Max(_mapNorth, worldY);
                }
            // Built once here, under the rules the hole measures by.
            LineUnder(_rules);
        }

        /// <summary>
        /// The property line on this ground under this rule, computed the first time it is
        /// asked and kept. Concurrent first calls share one computation.
        /// </summary>
        private PropertyLineOnHole LineUnder(OutOfBoundsRules rules)
        {
            // Only PropertyLine uses _wholeLine; every other rule shares _outlineLine, so
            // whichever such rule is asked first fills that cache.
            bool wholeProperty = rules == OutOfBoundsRules.PropertyLine;
            PropertyLineOnHole line = wholeProperty ? _wholeLine : _outlineLine;
            if (line != null) return line;
            lock (_lineGate)
            {
                // Checked again under the lock because another thread may have built and published
                // the line between the first check and taking the lock.
                line = wholeProperty ? _wholeLine : _outlineLine;
                if (line != null) return line;
                line = new PropertyLineOnHole();
                if (LannoRex.Core.OutOfBounds.Has(_survey, rules))
                {
                    // The rule is fetched over the map extent padded by 65 map units, but its
                    // lines are then traced over the unpadded extent.
                    line.Rule = LannoRex.Core.OutOfBounds.For(_survey, _mapWest - 65, _mapSouth - 65, _mapEast + 65, _mapNorth + 65, rules);
                    if (line.Rule != null)
                        foreach (double[] fence in line.Rule.Lines(_mapWest, _mapSouth, _mapEast, _mapNorth, 2d))
                            line.Lines.AddRange(Clip(ToLocal(fence), 0.5f, 2f));
                }
                // Published only after Lines is complete, so no reader sees a half-filled line.
                if (wholeProperty) _wholeLine = line; else _outlineLine = line;
                return line;
            }
        }

        /// <summary>
        /// Cumulative metres along _line; the last entry is the line's whole length.
        /// </summary>
        private readonly float[] _lineAlong;

        public int Par { get; }
        public int Seed { get; }
        public float TreeDensity { get; }
        public float TerrainSize { get; }
        public float TerrainHeight { get; }
        public Vector2 GreenCenter { get; }
        public Vector2 Pin => _pin;
        public Vector2 UsualPin { get; }
        /// <summary>
        /// The pin sheet is built on first read and kept, so it always reflects UsualPin and never
        /// a pin later cut with CutAt.
        /// </summary>
        public PinSheet Pins => _pins ?? (_pins = MakePinSheet());
        /// <summary>
        /// Changes only the current pin; UsualPin and the pin sheet stay as they are.
        /// </summary>
        public void CutAt(Vector2 spot, LannoRex.Core.PinChoice with)
        {
            _pin = spot;
            CutWith = with;
        }
        /// <summary>How the current pin was chosen.</summary>
        public LannoRex.Core.PinChoice CutWith { get; private set; }

        /// <summary>The hole's line of play in local metres.</summary>
        public Vector2[] LineOfPlay => (Vector2[])_line.Clone();

        /// <summary>The holes' lines lying on this ground, for the decoration builder to keep clear of.</summary>
        public IReadOnlyList<Vector2[]> KeepClear => _keepClear;
        /// <summary>The surveyed paths, in local metres.</summary>
        public IReadOnlyList<Vector2[]> CartPaths => _cartPaths;
        /// <summary>Penalty areas and sea lying on this ground.</summary>
        public IReadOnlyList<WaterBody> Waters => _waters;
        /// <summary>The surveyed streams, each with a surface height at every vertex.</summary>
        public IReadOnlyList<WaterRibbon> Streams => _streams;
        /// <summary>The surveyed roads.</summary>
        public IReadOnlyList<RoadRun> Roads => _roads;
        /// <summary>Houses' own drives and walks.</summary>
        public IReadOnlyList<RoadRun> Driveways => _drives;
        /// <summary>Each bunker's rim and face width.</summary>
        public IReadOnlyList<BunkerFaceProfile> BunkerFaces => _bunkerFaces;

        /// <summary>
        /// The trees planted from the survey: its mapped trees, its tree rows and the trees of
        /// house gardens clear of play, each only where the ground is rough.
        /// </summary>
        public FeatureTree[] FeatureTrees { get; }

        /// <summary>Whether the survey mapped woodland here, or the ground is open.</summary>
        public bool HasMappedWoods => _survey.treesMapped || _open;

        /// <summary>Whether this is open ground.</summary>
        public bool OpenLandscape => _open;

        /// <summary>The surveyed landscape itself, for the decoration builders.</summary>
        public LannoRex.Core.CourseSurvey SurveyData => _survey;
        public LannoRex.Core.SurveyFrame Frame => _frame;
        public float HeightOffset => _offset;
        public int Number => _hole.number;
        /// <summary>
        /// Reads the survey's own height at the last tee set's spot, without subtracting the local
        /// offset.
        /// </summary>
        public double AltitudeMeters => Survey(_tees[_tees.Length - 1].x, _tees[_tees.Length - 1].y);
        public string Attribution => _survey.attribution ?? string.Empty;

        /// <summary>Whether the green lies under a fine survey patch.</summary>
        public bool GreenIsSurveyed => FinestSurveyAt(GreenCenter.x, GreenCenter.y) <= 1.5f;
        /// <summary>
        /// Positive when the last tee stands above the green, which Describe reports as downhill.
        /// </summary>
        public int BunkerCount => _bunkerCount;
        public float ElevationDrop => HeightAt(_tees[_tees.Length - 1].x, _tees[_tees.Length - 1].y) - HeightAt(GreenCenter.x, GreenCenter.y);
        /// <summary>The finest survey cell spacing covering a point, in metres; infinity where no patch does.</summary>
        public float FinestSurveyAt(float x, float z)
        {
            float finest = float.PositiveInfinity;
            foreach (Patch patch in _patches)
            {
                // The patch's affine map gives the point's grid coordinates; the point counts as
                // covered only within 0 to Columns-1 and 0 to Rows-1.
                float column = patch.ColumnX * x + patch.ColumnZ * z + patch.Column0;
                float row = patch.RowX * x + patch.RowZ * z + patch.Row0;
                if (column >= 0f && row >= 0f && column <= patch.Columns - 1 && row <= patch.Rows - 1)
                    finest = Mathf.Min(finest, patch.Cell);
            }
            return finest;
        }

        /// <summary>
        /// Tee sets beyond the four spots are clamped by Index.
        /// </summary>
        public Vector2 TeePosition(TeeSet tees) => _tees[Index(tees)];

        /// <summary>Unit vector from a tee towards where its shot is aimed.</summary>
        public Vector2 TeeForwardOf(TeeSet tees)
        {
            Vector2 from = TeePosition(tees), to = AimPointFrom(tees) - from;
            // When the aim point coincides with the tee, the direction falls back to +z.
            return to.sqrMagnitude > 1e-6f ? to.normalized : Vector2.up;
        }

        /// <summary>Along-the-line distance from a tee to the pin.</summary>
        public float LengthFrom(TeeSet tees)
        {
            // Measures the shortened line PlayedFrom builds, not the full surveyed line.
            var played = PlayedFrom(tees);
            float metres = 0f;
            for (int i = 1; i < played.Length; i++) metres += Vector2.Distance(played[i - 1], played[i]);
            return metres;
        }

        /// <summary>
        /// Where a tee's shot points: the green for a par 3 or a short hole, otherwise down the
        /// playing line by a drive's length.
        /// </summary>
        public Vector2 AimPointFrom(TeeSet tees)
        {
            // For example, with a 230 m drive and 400 m to the pin, the aim is 230 m along the
            // line. At 250 m to the pin, which is within drive + 25, the aim is the green.
            float drive = (float)TeeBoxes.DriveMeters(tees);
            float toPin = LengthFrom(tees);
            if (Par == 3 || toPin <= drive + 25f) return GreenCenter;
            // The aim stops at least 60 m short of the pin on longer holes.
            return PointAlong(PlayedFrom(tees), Mathf.Min(drive, toPin - 60f));
        }

        /// <summary>
        /// A point on the playing line that many metres short of the green, and whether it lies
        /// on fairway well away from the tee.
        /// </summary>
        public bool PointShortOfGreen(float meters, out Vector2 point)
        {
            // Measured back from the line's end along the full surveyed line, not from a tee.
            float total = _lineAlong[_lineAlong.Length - 1];
            point = PointAlong(_line, total - meters);
            // True only when the point is more than 40 m from the line's start and lands on
            // fairway.
            return meters < total - 40f && SurfaceAt(point.x, point.y) == SurfaceType.Fairway;
        }

        /// <summary>One line for the hole card: the name, the index, the bunkers, the fall and whether the green is surveyed.</summary>
        public string Describe(DistanceUnit unit = DistanceUnit.Meters)
        {
            var parts = new List<string>();
            // Each part is added only when present; with none, the card reads just the hole
            // number.
            if (!string.IsNullOrWhiteSpace(_hole.name)) parts.Add("\"" + _hole.name.Trim() + "\"");
            if (_hole.handicap > 0) parts.Add("index " + _hole.handicap);
            if (_bunkerCount > 0) parts.Add(_bunkerCount + (_bunkerCount == 1 ? " bunker" : " bunkers"));
            float drop = ElevationDrop;
            // A fall under 3 m is left off the card.
            if (Mathf.Abs(drop) >= 3f) parts.Add(UnitFormat.Height(Mathf.Abs(drop), unit) + " " + (drop > 0f ? "downhill" : "uphill"));
            if (GreenIsSurveyed) parts.Add("lidar green");
            return parts.Count > 0 ? string.Join("   ·   ", parts) : "Hole " + _hole.number;
        }

        /// <summary>
        /// Tee set values outside 0-3 are clamped onto the first or last spot.
        /// </summary>
        private static int Index(TeeSet tees) => Mathf.Clamp((int)tees, 0, 3);

        private Vector2[] PlayedFrom(TeeSet tees)
        {
            return PlayedFrom(_line, _lineAlong, TeePosition(tees));
        }

        /// <summary>The playing line from a tee's own spot: the line's points well past the tee, then the green.</summary>
        private static Vector2[] PlayedFrom(Vector2[] line, float[] lineAlong, Vector2 teeSpot)
        {
            // Finds how far along the line the tee's nearest point lies.
            DistanceToLine(line, teeSpot, out float fromAlong);

            var played = new List<Vector2> { teeSpot };
            // Interior points within 25 m past the tee's projection are dropped, so a tee set
            // forward does not double back to earlier points; the green always ends the line.
            for (int i = 1; i < line.Length - 1; i++) if (lineAlong[i] > fromAlong + 25f) played.Add(line[i]);
            played.Add(line[line.Length - 1]);
            return played.ToArray();
        }

        /// <summary>Along-the-line metres from a tee to the pin, read straight off a surveyed hole.</summary>
        public static float LengthFrom(SurveyHole hole, TeeSet tees)
        {
            // Works directly on the survey's map coordinates with no local frame, so the result is
            // in whatever units the map uses.
            Vector2[] line = ToVectors(SurveyPoints.Parse(hole != null ? hole.line : null));
            if (line.Length < 2) return 0f;
            var along = new float[line.Length];
            for (int i = 1; i < line.Length; i++) along[i] = along[i - 1] + Vector2.Distance(line[i - 1], line[i]);
            Vector2[] tee = ToVectors(SurveyPoints.Parse(hole.tees));
            // Picks the tee spot the same way the constructor does: clamped by tee set, falling
            // back to the line's start.
            Vector2 teeSpot = tee.Length > 0 ? tee[Mathf.Min(Index(tees), tee.Length - 1)] : line[0];
            Vector2[] played = PlayedFrom(line, along, teeSpot);
            float metres = 0f;
            for (int i = 1; i < played.Length; i++) metres += Vector2.Distance(played[i - 1], played[i]);
            return metres;
        }

        private static Vector2[] ToVectors(double[] points)
        {
            // A trailing unpaired value is dropped by the integer division.
            var result = new Vector2[points.Length / 2];
            for (int i = 0; i < result.Length; i++) result[i] = new Vector2((float)points[i * 2], (float)points[i * 2 + 1]);
            return result;
        }

        /// <summary>The block's heights, normalised to the terrain height, on a square grid.</summary>
        public float[,] BuildHeights(int resolution)
        {
            var heights = new float[resolution, resolution];
            // Samples lie on grid corners, from 0 to TerrainSize inclusive, so resolution must be
            // at least two.
            float step = TerrainSize / (resolution - 1);
            float range = TerrainHeight;
            // Each row is written by one worker only, so the parallel rows never share an element.
            System.Threading.Tasks.Parallel.For(0, resolution, HolePlanner.Options, row =>
            {
                float z = row * step;
                for (int column = 0; column < resolution; column++)
                    heights[row, column] = Mathf.Clamp01(HeightAt(column * step, z) / range);
            });
            return heights;
        }

        /// <summary>One surface per texel centre over the same ground as <see cref="BuildHeights"/>.</summary>
        public byte[,] BuildSurfaces(int resolution)
        {
            var surfaces = new byte[resolution, resolution];
            // Samples sit at texel centres; 512 texels over 512 m put the first sample at 0.5 m.
            float cell = TerrainSize / resolution;
            System.Threading.Tasks.Parallel.For(0, resolution, HolePlanner.Options, row =>
            {
                float z = (row + 0.5f) * cell;
                for (int column = 0; column < resolution; column++)
                    surfaces[row, column] = (byte)SurfaceAt((column + 0.5f) * cell, z);
            });
            return surfaces;
        }

        /// <summary>
        /// Each index cell holds item numbers, or null where nothing reaches the cell.
        /// </summary>
        private readonly List<int>[,] _shapeIndex, _pathIndex, _playIndex;
        private readonly bool _open;
        private readonly Vector2 _noiseAt;
        private readonly int _indexSize;

        public SurfaceType SurfaceAt(float x, float z)
        {
            bool green = false, bunker = false, tee = false, fairway = false, building = false;
            // Woods never set a surface here, and a point counts as water only when it lies 0.4 m
            // or more inside the outline. A thin rim inside the water's edge therefore falls
            // through to the other rules.
            var near = Near(_shapeIndex, x, z);
            if (near != null)
            foreach (int i in near)
            {
                Shape shape = _shapes[i];
                if (shape.Kind == SurveyAreaKind.Woods) continue;
                if (!shape.Contains(x, z)) continue;
                switch (shape.Kind)
                {
                    case SurveyAreaKind.Water: if (shape.EdgeDistance(x, z) >= 0.4f) return SurfaceType.Water; break;
                    case SurveyAreaKind.Green: green = true; break;
                    case SurveyAreaKind.Bunker: bunker = true; break;
                    case SurveyAreaKind.Tee: tee = true; break;
                    case SurveyAreaKind.Fairway: fairway = true; break;
                    case SurveyAreaKind.Building: building = true; break;
                }
            }
            // Paved ground: buildings and the paths and roads themselves; rough beside them.
            bool paved = building, rough = false;
            var onPaths = Near(_pathIndex, x, z);
            if (onPaths != null)
            foreach (int i in onPaths)
            {
                Path path = _paths[i];
                // Tree rows are lines of trees, not ground, so they are skipped here.
                if (path.Kind == SurveyLineKind.TreeRow) continue;
                float distance = DistanceToLine(path.Points, new Vector2(x, z), out _);
                // Any non-stream line within its half-width plus the verge marks rough, which can
                // override native ground on open landscapes.
                if (path.Kind != SurveyLineKind.Stream && distance <= path.HalfWidth + PathVerge) rough = true;
                if (distance > path.HalfWidth) continue;
                // Inside a stream's half-width the surface is water at once, ahead of every other
                // kind.
                if (path.Kind == SurveyLineKind.Stream) return SurfaceType.Water;
                paved = true;
            }
            // Ground within 0.2 m above the sea level, or any lower, reads as water.
            if (!float.IsNaN(_seaLevel) && Ground(x, z) < _seaLevel + 0.2f) return SurfaceType.Water;
            // Precedence once water is ruled out: green, bunker, tee, paved, fairway; off those,
            // rough unless the landscape is open.
            if (green) return SurfaceType.Green;
            if (bunker) return SurfaceType.Bunker;
            if (tee) return SurfaceType.Tee;
            if (paved) return SurfaceType.CartPath;
            if (fairway) return SurfaceType.Fairway;
            if (!_open || rough) return SurfaceType.Rough;
            // On open ground, rough runs a noisy collar out from the played areas.
            float collar = Mathf.Lerp(CollarMin, CollarMax, Mathf.PerlinNoise(x / 33f + _noiseAt.x, z / 33f + _noiseAt.y));
            var playnear = Near(_playIndex, x, z);
            if (playnear != null)
            foreach (int i in playnear)
            {
                Shape played = _shapes[i];
                // A cheap box check against the grown bounds comes before the edge distance.
                if (x < played.MinX - collar || x > played.MaxX + collar || z < played.MinZ - collar || z > played.MaxZ + collar) continue;
                if (played.EdgeDistance(x, z) <= collar) return SurfaceType.Rough;
            }
            return SurfaceType.Native;
        }
        private static bool IsPlayed(SurveyAreaKind kind) => kind == SurveyAreaKind.Fairway || kind == SurveyAreaKind.Green || kind == SurveyAreaKind.Tee || kind == SurveyAreaKind.Bunker;

        /// <summary>Whether a recorded wood covers this spot.</summary>
        public bool InWoods(float x, float z) => InShapeOf(SurveyAreaKind.Woods, x, z);

        /// <summary>
        /// Scales density by canopy cover. A mean of 5.5 gives (5.5 - 0.5) / 10 = 0.5, clamped into
        /// 0-1; without a usable canopy the density stays as written.
        /// </summary>
        private static float CanopyScale(SurveyCanopy canopy)
        {
            if (canopy == null || !canopy.IsUsable) return 1f;
            return Mathf.Clamp01(((float)canopy.mean - 0.5f) / 10f);
        }

        private static readonly object s_canopyLock = new object();
        private static SurveyCanopy s_canopyOf;
        /// <summary>
        /// One grid cached for all instances, rebuilt when a different canopy object is asked for.
        /// </summary>
        private static float[,] s_canopyGrid;

        /// <summary>The survey's canopy cover grid, built once and kept beside the canopy it was built from.</summary>
        private static float[,] CanopyGrid(SurveyCanopy canopy)
        {
            lock (s_canopyLock)
            {
                // Compared by reference, so an equal but distinct canopy object rebuilds the grid.
                if (!ReferenceEquals(s_canopyOf, canopy)) { s_canopyGrid = canopy.ToCover(); s_canopyOf = canopy; }
                return s_canopyGrid;
            }
        }

        /// <summary>Whether a recorded building stands over this spot.</summary>
        public bool InBuilding(float x, float z) => InShapeOf(SurveyAreaKind.Building, x, z);

        /// <summary>Whether a spot is out of bounds under the rule this hole measures by.</summary>
        public bool OutOfBounds(float x, float z) => OutOfBoundsUnder(_rules, x, z);

        /// <summary>The property line under the rule in force: what the scene draws and what the round is graded by agree.</summary>
        public IReadOnlyList<Vector2[]> OutOfBoundsLines => LineUnder(_rules).Lines;
        /// <summary>
        /// Any rule can be asked; each shares the cache chosen in LineUnder.
        /// </summary>
        public IReadOnlyList<Vector2[]> OutOfBoundsLinesUnder(OutOfBoundsRules rules) => LineUnder(rules).Lines;
        public bool HasPropertyLine => LineUnder(_rules).Rule != null;
        public bool HasPropertyLineUnder(OutOfBoundsRules rules) => LineUnder(rules).Rule != null;
        public OutOfBoundsRules Rules => _rules;

        /// <summary>The marking of the penalty area or stream at or nearest a spot, within a stream bank's reach.</summary>
        public PenaltyAreaMarking PenaltyAreaAt(float x, float z)
        {
            var result = PenaltyAreaMarking.None;
            // Nothing farther than StreamBank from water or a stream counts; inside water or a
            // stream's width, that marking returns at once.
            float nearest = StreamBank;
            var near = Near(_shapeIndex, x, z);
            if (near != null)
            foreach (int i in near)
            {
                Shape shape = _shapes[i];
                if (shape.Kind != SurveyAreaKind.Water) continue;
                if (shape.Contains(x, z)) return shape.Marking;
                var distance = shape.EdgeDistance(x, z);
                if (distance < nearest) { nearest = distance; result = shape.Marking; }
            }
            var onPaths = Near(_pathIndex, x, z);
            if (onPaths != null)
            foreach (int i in onPaths)
            {
                Path path = _paths[i];
                if (path.Kind != SurveyLineKind.Stream) continue;
                // Distance from the stream's edge, not its centreline, so anything within the
                // stream's width reads zero or less.
                float distance = DistanceToLine(path.Points, new Vector2(x, z), out _) - path.HalfWidth;
                if (distance <= 0f) return path.Marking;
                if (distance < nearest) { nearest = distance; result = path.Marking; }
            }
            return result;
        }

        private static double[] Flat(Vector2[] points)
        {
            var result = new double[points.Length * 2];
            // Interleaves x and z into the flat x, y form the penalty-area helpers take.
            for (int i = 0; i < points.Length; i++) { result[2 * i] = points[i].x; result[2 * i + 1] = points[i].y; }
            return result;
        }

        private bool InShapeOf(SurveyAreaKind kind, float x, float z)
        {
            var near = Near(_shapeIndex, x, z);
            if (near == null) return false;
            foreach (int i in near)
                if (_shapes[i].Kind == kind && _shapes[i].Contains(x, z)) return true;
            return false;
        }

        /// <summary>Whether a recorded tree was cleared for this ground, in local metres.</summary>
        public bool IsTreeRemoved(float x, float z)
        {
            foreach (Vector2 gone in _treesRemoved)
            {
                float dx = gone.x - x, dz = gone.y - z;
                // Compares squared distances, so no root is taken.
                if (dx * dx + dz * dz <= TreeRemovalReach * TreeRemovalReach) return true;
            }
            return false;
        }

        /// <summary>
        /// The built ground at a point: water sunk into its banks, streams cut into the ground,
        /// building pads and roads levelled, unsurveyed tees and greens planed, sand laid in
        /// the bunkers, and the shore run down to the sea.
        /// </summary>
        public float HeightAt(float x, float z)
        {
            // Ground is the reshaped terrain; area collects the lowest water or stream bed. The
            // two combine only at the end, so a later step cannot raise a bed.
            float ground = Ground(x, z);
            float area = float.MaxValue;
            bool onGreen = false;
            var near = Near(_shapeIndex, x, z);
            if (near != null)
            foreach (int i in near)
            {
                Shape shape = _shapes[i];
                if (shape.Kind != SurveyAreaKind.Water) continue;
                // The water's surface, raised 0.12 m, is the starting height its bed and banks
                // use.
                float depth = (shape.FollowsGround ? ground - 0.4f : shape.Height) + 0.12f;
                var distance = shape.EdgeDistance(x, z);
                if (shape.Contains(x, z))
                {
                    float under = Mathf.Clamp01(distance / 3f);
                    // The bed falls with distance in from the edge over 3 m. At 3 m or more, under
                    // is 1, and the bed is the depth less 0.9 less BunkerFaceMin, so 2.2 m under
                    // the water's depth.
                    area = Mathf.Min(area, depth - 0.9f * under - BunkerFaceMin * Smooth(0.15f, BunkerDepth, under));
                    continue;
                }
                // Only level water grades its banks; ground below the depth is raised toward it
                // only right at the edge.
                if (distance < BankWidth && !shape.FollowsGround) ground = Mathf.Lerp(depth, Mathf.Max(ground, depth), Smooth(0f, BankWidth, distance));
            }

            // Streams: cut below the ground under the nearest point of their line, with banks.
            var onPaths = Near(_pathIndex, x, z);
            if (onPaths != null)
            foreach (int i in onPaths)
            {
                Path path = _paths[i];
                if (path.Kind != SurveyLineKind.Stream) continue;
                float distance = DistanceToLine(path.Points, new Vector2(x, z), out float along);
                if (distance >= path.HalfWidth + StreamBank) continue;
                Vector2 p = PointAlong(path.Points, along);
                // Bed and banks follow the ground under the line's nearest point, so a stream
                // descends with the land.
                float depth = Ground(p.x, p.y);
                // With half-width 2, the bed is 0.85 m under the ground at the centreline and 0.45
                // m under it at the edge.
                if (distance <= path.HalfWidth) area = Mathf.Min(area, depth - 0.45f - 0.4f * (1f - distance / path.HalfWidth));
                else ground = Mathf.Lerp(depth - 0.3f, ground, Smooth(0f, StreamBank, distance - path.HalfWidth));
            }

            // Building pads lie level, blended out to the ground around them.
            if (near != null)
            foreach (int i in near)
            {
                Shape shape = _shapes[i];
                if (!shape.Level) continue;
                // Inside a pad the ground is set to its level; the last pad processed wins where
                // pads overlap.
                if (shape.Contains(x, z)) { ground = shape.Height; continue; }
                var distance = shape.EdgeDistance(x, z);
                if (distance < PadBlend) ground = Mathf.Lerp(shape.Height, ground, Smooth(0f, PadBlend, distance));
            }

            if (onPaths != null)
            foreach (int i in onPaths)
            {
                Path path = _paths[i];
                if (path.Kind != SurveyLineKind.Road) continue;
                float distance = DistanceToLine(path.Points, new Vector2(x, z), out float along);
                if (distance >= path.HalfWidth + RoadShoulder) continue;
                // Flush with the ground under its centre.
                Vector2 center = PointAlong(path.Points, along);
                float top = Ground(center.x, center.y);
                // The road surface is flush with the ground under its centreline, and the shoulder
                // blends back to the surrounding ground.
                ground = distance <= path.HalfWidth ? top : Mathf.Lerp(top, ground, Smooth(0f, RoadShoulder, distance - path.HalfWidth));
            }

            if (near != null)
            {
                foreach (int i in near)
                {
                    Shape shape = _shapes[i];
                    // Only unsurveyed tees are levelled; surveyed tees keep their recorded ground.
                    if (shape.Kind != SurveyAreaKind.Tee || shape.Surveyed) continue;
                    if (shape.Contains(x, z)) { ground = shape.Height; continue; }
                    var distance = shape.EdgeDistance(x, z);
                    if (distance < TeeBlend) ground = Mathf.Lerp(shape.Height, ground, Smooth(0f, TeeBlend, distance));
                }
                foreach (int i in near)
                {
                    Shape shape = _shapes[i];
                    if (shape.Kind != SurveyAreaKind.Green) continue;
                    if (shape.Surveyed) { onGreen |= shape.Contains(x, z); continue; } // a surveyed green keeps its recorded ground
                    // Plane height at this point from the green's fitted height and tilt about its
                    // centre.
                    float depth = shape.Height + shape.Tilt.x * (x - shape.Center.x) + shape.Tilt.y * (z - shape.Center.y);
                    // The surface keeps a share of the ground's relief over the plane, capped at
                    // ±0.12 m, so the planed green is not perfectly flat.
                    float surface = depth + Mathf.Clamp(BunkerSandSlope * (Ground(x, z) - depth), -0.12f, 0.12f);
                    if (shape.Contains(x, z)) { ground = surface; onGreen = true; continue; }
                    var distance = shape.EdgeDistance(x, z);
                    if (distance < GreenBlend) ground = Mathf.Lerp(surface, ground, Smooth(0f, GreenBlend, distance));
                }
                // Bunkers are not cut on any point lying on a green, so overlapping outlines leave
                // the green whole.
                if (!onGreen)
                    foreach (int i in near)
                    {
                        Shape shape = _shapes[i];
                        if (shape.Kind != SurveyAreaKind.Bunker || !shape.Contains(x, z)) continue;
                        ground = SandAt(shape, ground, shape.EdgeDistance(x, z), shape.Face);
                    }
            }
            // Ground near the sea level runs down under it.
            if (!float.IsNaN(_seaLevel) && ground < _seaLevel + 0.6f)
                ground = Mathf.Max(_seaLevel - 3f, ground - 1.1f * Smooth(_seaLevel + 0.6f, _seaLevel - 0.2f, ground));
            // The final height is the reshaped ground or the lowest bed, whichever is lower, never
            // under 0.5 m.
            return Mathf.Max(0.5f, Mathf.Min(ground, area));
        }

        /// <summary>The water surface nearest a point: the penalty area or stream nearest it, otherwise the sea level (or zero).</summary>
        public float WaterLevelAt(float x, float z)
        {
            // Without water nearby the level falls back to the sea, or to zero when there is no
            // sea.
            float area = float.MaxValue, level = float.IsNaN(_seaLevel) ? 0f : _seaLevel;
            var near = Near(_shapeIndex, x, z);
            if (near != null)
            foreach (int i in near)
            {
                Shape shape = _shapes[i];
                if (shape.Kind != SurveyAreaKind.Water) continue;
                float distance = shape.Contains(x, z) ? 0f : shape.EdgeDistance(x, z);
                if (distance < area) { area = distance; level = shape.FollowsGround ? Ground(x, z) - 0.4f : shape.Height; }
            }
            var onPaths = Near(_pathIndex, x, z);
            // Streams are consulted only when the point is not inside water, and the nearest water
            // or stream edge wins.
            if (onPaths != null && area > 0f)
            foreach (int i in onPaths)
            {
                Path path = _paths[i];
                if (path.Kind != SurveyLineKind.Stream) continue;
                float distance = Mathf.Max(0f, DistanceToLine(path.Points, new Vector2(x, z), out float along) - path.HalfWidth);
                if (distance < area) { area = distance; Vector2 p = PointAlong(path.Points, along); level = StreamLevel(p.x, p.y); }
            }
            return level;
        }

        private static float SandAt(Shape bunker, float ground, float edgeDistance, float face)
        {
            // Sand never stands above the ground.
            float sand = Mathf.Min(ground, bunker.Sand + BunkerSandSlope * Mathf.Max(0f, ground - bunker.Height));
            // Sand reaches full depth at the face width in from the rim; nearer the edge it blends
            // toward the ground.
            return Mathf.Lerp(ground, sand, Smooth(0f, face, edgeDistance));
        }

        /// <summary>
        /// The same surface rule, 0.3 m under the ground, that the stream ribbons use.
        /// </summary>
        private float StreamLevel(float x, float z) => Ground(x, z) - 0.3f;
        private float Ground(float x, float z) => Survey(x, z) - _offset;

        // --- Heights from the survey ------------------------------------

        /// <summary>
        /// A bicubic read of the survey's terrain grid at a map point, with its finishing
        /// delta, and finer detail patches blended over it.
        /// </summary>
        public static float SurveyHeightAt(CourseSurvey survey, double mapX, double mapY)
        {
            float[,] grid = GridOf(survey);

            SurveyTerrain t = survey.terrain;
            // Map coordinates become fractional grid columns and rows from the terrain's
            // south-west corner.
            float column = (float)((mapX - t.west) / t.cellSize);
            float row = (float)((mapY - t.south) / t.cellSize);
            float height = Bicubic(grid, column, row);

            // The same finishing delta is added over the base grid and over every patch, so
            // blending a patch never removes it.
            float finishing = (float)SurveyFinishing.HeightDelta(survey, mapX, mapY);
            height += finishing;

            // Coarser patches first, then finer ones, each blending in away from its own edge.
            if (survey.detail == null) return height;
            // Coarse patches (cells over 1.5 m) blend first and fine ones second, so fine detail
            // ends up on top where they overlap.
            double patchColumn = 0d, patchRow = 0d;
            for (int level = 0; level < 2; level++)
                foreach (SurveyPatch patch in survey.detail)
                {
                    if (patch == null || !patch.IsUsable || (patch.cellSize > 1.5) != (level == 0)) continue;
                    patch.ToGrid(mapX, mapY, out patchColumn, out patchRow);
                    // The distance in metres from the point to the patch grid's nearest edge; zero
                    // or negative means outside the patch.
                    var reach = (float)(Math.Min(Math.Min(patchColumn, patch.columns - 1 - patchColumn), Math.Min(patchRow, patch.rows - 1 - patchRow)) * patch.cellSize);
                    if (reach <= 0f) continue;
                    // The patch fades in over PatchBlend metres inside its edge.
                    height = Mathf.Lerp(height, Bicubic(PatchGridOf(survey, patch), (float)patchColumn, (float)patchRow) + finishing, Smooth(0f, PatchBlend, reach));
                }
            return height;
        }

        /// <summary>
        /// Catmull-Rom interpolation over the 4x4 neighbourhood the cubic kernel reads.
        /// </summary>
        private static float Bicubic(float[,] grid, float u, float v)
        {
            int columns = grid.GetLength(1), rows = grid.GetLength(0);
            // Clamped just short of the last index, so the base cell i and its fractional part
            // stay valid.
            u = Mathf.Clamp(u, 0f, columns - 1.001f);
            v = Mathf.Clamp(v, 0f, rows - 1.001f);
            int i = (int)u, j = (int)v;
            float tu = u - i, tv = v - j;

            float height = 0f;
            for (int dy = -1; dy <= 2; dy++)
            {
                // Neighbours beyond the grid repeat the edge values.
                int row = Mathf.Clamp(j + dy, 0, rows - 1);
                int c0 = Mathf.Clamp(i - 1, 0, columns - 1);
                int c1 = Mathf.Clamp(i + 1, 0, columns - 1);
                int c2 = Mathf.Clamp(i + 2, 0, columns - 1);
                float a = grid[row, c0], b = grid[row, i], c = grid[row, c1], d = grid[row, c2];
                // Interpolates along the row first, then weights the four rows by their own basis
                // in v.
                float rowHeight = CatmullRom(a, b, c, d, tu);
                height += rowHeight * CatmullRomWeight(dy, tv);
            }
            return height;
        }

        private static float CatmullRom(float a, float b, float c, float d, float t)
        {
            return 0.5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t * t + (3f * b - a - 3f * c + d) * t * t * t);
        }

        /// <summary>Basis weight for one Catmull-Rom tap at offset t in (0,1).</summary>
        private static float CatmullRomWeight(int offset, float t)
        {
            // These four weights sum to 1 for any t, so a flat grid interpolates to its own value.
            float t2 = t * t, t3 = t2 * t;
            switch (offset)
            {
                case -1: return 0.5f * (-t + 2f * t2 - t3);
                case 0: return 0.5f * (2f - 5f * t2 + 3f * t3);
                case 1: return 0.5f * (t + 4f * t2 - 3f * t3);
                default: return 0.5f * (-t2 + t3);
            }
        }

        // --- Areas --------------------------------------------------

        private void Prepare(Shape shape)
        {
            var centroid = Vector2.zero;
            foreach (Vector2 p in shape.Ring) centroid += p;
            // Center is the mean of the ring's vertices, not an area centroid.
            shape.Center = centroid / shape.Ring.Length;
            // Greens need a patch of 1.5 m or finer at their centre to count as surveyed; tees
            // accept 2.5 m.
            shape.Surveyed = (shape.Kind == SurveyAreaKind.Green || shape.Kind == SurveyAreaKind.Tee) && FinestSurveyAt(shape.Center.x, shape.Center.y) <= (shape.Kind == SurveyAreaKind.Green ? 1.5f : 2.5f);

            switch (shape.Kind)
            {
                case SurveyAreaKind.Green:
                    // A surveyed green keeps its recorded ground; an unsurveyed one gets a plane.
                    if (!shape.Surveyed) FitPlane(shape);
                    return;

                case SurveyAreaKind.Bunker:
                {
                    // The rim is a low quantile of the ground around the ring.
                    var ringHeights = new List<float>();
                    // The ring is densified to 2 m so the rim quantile is not biased by long
                    // edges.
                    foreach (Vector2 p in Densify(shape.Ring, 2f, true)) ringHeights.Add(Ground(p.x, p.y));
                    ringHeights.Sort();
                    // The rim is the 15th-percentile ground height around the ring; with 40
                    // samples that is the seventh lowest.
                    float rim = ringHeights[Mathf.Clamp(Mathf.RoundToInt(ringHeights.Count * 0.15f), 0, ringHeights.Count - 1)];

                    var inside = new List<float>();
                    float deepest = 0f;
                    // Samples every metre inside the bounds; deepest ends as the greatest distance
                    // any interior sample lies from the edge.
                    for (float z = shape.MinZ; z <= shape.MaxZ; z++)
                        for (float x = shape.MinX; x <= shape.MaxX; x++)
                        {
                            if (!shape.Contains(x, z)) continue;
                            var distance = shape.EdgeDistance(x, z);
                            deepest = Mathf.Max(deepest, distance);
                            // Only samples at least 1.5 m in from the edge count as floor, away
                            // from the face.
                            if (distance >= 1.5f) inside.Add(Ground(x, z));
                        }

                    inside.Sort();
                    // A surveyed bunker keeps its recorded floor where that lies under the rim.
                    bool surveyed = FinestSurveyAt(shape.Center.x, shape.Center.y) <= 2.5f && inside.Count > 0;
                    // A surveyed bunker's floor is the 30th-percentile interior ground; an
                    // unsurveyed one takes no floor.
                    float floor = surveyed ? inside[Mathf.Clamp(Mathf.RoundToInt(inside.Count * 0.3f), 0, inside.Count - 1)] : float.MaxValue;
                    // The sand sits 0.5 m under the rim when surveyed, or BunkerDepth under it
                    // when not, or lower still where the recorded floor is.
                    shape.Sand = Mathf.Min(floor, rim - (surveyed ? 0.5f : BunkerDepth));
                    shape.Height = rim;
                    // The face is half the deepest interior distance, capped by the block-wide
                    // face width and never below BunkerFaceMin.
                    shape.Face = Mathf.Max(BunkerFaceMin, Mathf.Min(_bunkerFace, 0.5f * deepest));
                    return;
                }

                case SurveyAreaKind.Tee:
                {
                    // An unsurveyed tee pad is levelled a little above the mean of its ground.
                    if (!shape.Surveyed)
                    {
                        float sum = 0f;
                        int count = 0;
                        for (float z = shape.MinZ; z <= shape.MaxZ; z += 2f)
                            for (float x = shape.MinX; x <= shape.MaxX; x += 2f)
                                if (shape.Contains(x, z)) { sum += Ground(x, z); count++; }
                        // Ground sampled every 2 m inside is averaged, then raised 0.3 m; a tee
                        // too small for any sample uses its centre.
                        shape.Height = (count > 0 ? sum / count : Ground(shape.Center.x, shape.Center.y)) + 0.3f;
                    }
                    return;
                }

                case SurveyAreaKind.Water:
                {
                    var levels = new List<float>();
                    foreach (Vector2 p in Densify(shape.Ring, 5f, true)) levels.Add(Ground(p.x, p.y));
                    levels.Sort();
                    // The 10th and 90th percentiles of rim ground measure how much the rim rises.
                    float lower = levels[Mathf.Clamp(Mathf.RoundToInt(levels.Count * 0.1f), 0, levels.Count - 1)];
                    float upper = levels[Mathf.Clamp(Mathf.RoundToInt(levels.Count * 0.9f), 0, levels.Count - 1)];

                    // Water whose rim rises more than a couple of metres follows the ground.
                    shape.FollowsGround = upper - lower > 2.5f;
                    // A level water surface sits 0.3 m under the 20th-percentile rim height.
                    shape.Height = levels[Mathf.Clamp(Mathf.RoundToInt(levels.Count * 0.2f), 0, levels.Count - 1)] - 0.3f;
                    return;
                }
            }
        }

        /// <summary>A least-squares plane through the shape's ground, its tilt capped.</summary>
        private void FitPlane(Shape shape)
        {
            double count = 0d, sumX = 0d, sumZ = 0d, sumH = 0d, sumXX = 0d, sumZZ = 0d, sumXZ = 0d, sumXH = 0d, sumZH = 0d;
            // Ground inside the outline is sampled every 3 m, with offsets measured from the
            // shape's centre.
            for (float z = shape.MinZ; z <= shape.MaxZ; z += 3f)
                for (float x = shape.MinX; x <= shape.MaxX; x += 3f)
                {
                    if (!shape.Contains(x, z)) continue;
                    double dx = x - shape.Center.x, dz = z - shape.Center.y, h = Ground(x, z);
                    count++;
                    sumX += dx; sumZ += dz; sumH += h;
                    sumXX += dx * dx; sumZZ += dz * dz; sumXZ += dx * dz;
                    sumXH += dx * h; sumZH += dz * h;
                }
            shape.Tilt = Vector2.zero;
            shape.Height = Ground(shape.Center.x, shape.Center.y);
            // With fewer than four samples the green stays flat at its centre's ground.
            if (count < 4d) return;
            double meanX = sumX / count, meanZ = sumZ / count, meanH = sumH / count;
            double xx = sumXX - count * meanX * meanX;
            double zz = sumZZ - count * meanZ * meanZ;
            // Sums are centred about their means to give covariances for the two-variable fit.
            double xz = sumXZ - count * meanX * meanZ;
            double xh = sumXH - count * meanX * meanH;
            double zh = sumZH - count * meanZ * meanH;
            double determinant = xx * zz - xz * xz;
            // A degenerate spread, such as samples along a single line, leaves the green flat at
            // the mean height.
            if (Math.Abs(determinant) < 1e-6) { shape.Height = (float)meanH; return; }
            // Solves the 2x2 normal equations by Cramer's rule for slopes along x and z.
            var tilt = new Vector2((float)((xh * zz - zh * xz) / determinant), (float)((zh * xx - xh * xz) / determinant));
            if (tilt.magnitude > MaxGreenTilt) tilt = tilt.normalized * MaxGreenTilt;
            shape.Tilt = tilt;
            // Re-centres the height so the plane passes through the sample means with the possibly
            // capped tilt.
            shape.Height = (float)(meanH - tilt.x * meanX - tilt.y * meanZ);
        }

        private Shape GreenShape()
        {
            Shape found = null;
            foreach (Shape shape in _shapes)
                if (shape.Kind == SurveyAreaKind.Green && shape.Contains(GreenCenter.x, GreenCenter.y)) found = shape;
            return found;
        }

        private PinSheet MakePinSheet()
        {
            Shape green = GreenShape();
            // Without a green outline, the sheet holds the usual pin alone.
            if (green == null) return PinSheet.UsualOnly(UsualPin.x, UsualPin.y);
            Vector2 forward = ApproachInto(_line, GreenCenter, TeePosition(TeeSet.Middle));
            return PinSheet.For(new PinGreen
            {
                MinX = green.MinX,
                MinZ = green.MinZ,
                MaxX = green.MaxX,
                MaxZ = green.MaxZ,
                OnGreen = (x, z) => green.Contains((float)x, (float)z) && SurfaceAt((float)x, (float)z) == SurfaceType.Green,
                EdgeDistance = (x, z) => green.EdgeDistance((float)x, (float)z),
                Height = (x, z) => HeightAt((float)x, (float)z),
                Hazard = (x, z) =>
                {
                    SurfaceType surface = SurfaceAt((float)x, (float)z);
                    return surface == SurfaceType.Bunker || surface == SurfaceType.Water;
                },
                ForwardX = forward.x,
                ForwardZ = forward.y,
                UsualX = UsualPin.x,
                UsualZ = UsualPin.y,
            });
        }

        /// <summary>The direction play comes into the green: from the last line point more than 25 m out, otherwise from the tee.</summary>
        public static Vector2 ApproachInto(Vector2[] line, Vector2 green, Vector2 tee)
        {
            if (line != null)
                for (int i = line.Length - 1; i >= 0; i--)
                    if ((line[i] - green).sqrMagnitude > 625f) return (green - line[i]).normalized;
            // Falls back to tee-to-green, and to +z when tee and green coincide.
            return (green - tee).sqrMagnitude > 1f ? (green - tee).normalized : Vector2.up;
        }

        /// <summary>The flattest spot on the green within eight metres of a pin, kept clear of the edge.</summary>
        private Vector2 PinOnFlatGround(Vector2 pin)
        {
            float SlopeAt(Vector2 at)
            {
                // Central differences over 2 m give the slope of the recorded ground, not of the
                // built height.
                float alongX = (Ground(at.x + 1f, at.y) - Ground(at.x - 1f, at.y)) * 0.5f;
                float alongZ = (Ground(at.x, at.y + 1f) - Ground(at.x, at.y - 1f)) * 0.5f;
                return Mathf.Sqrt(alongX * alongX + alongZ * alongZ);
            }

            Shape green = GreenShape();
            if (green == null) return pin;
            float slope = SlopeAt(pin);
            // A pin already inside the green on a slope of 3 percent or less stays put.
            if (slope <= 0.03f && green.Contains(pin.x, pin.y)) return pin;
            Vector2 best = pin;
            float bestScore = slope;
            for (float dz = -8f; dz <= 8f; dz++)
                for (float dx = -8f; dx <= 8f; dx++)
                {
                    // Only whole-metre offsets inside an 8 m circle are tried.
                    if (dx * dx + dz * dz > 64f) continue;
                    var spot = new Vector2(pin.x + dx, pin.y + dz);
                    // Candidates must lie inside the green and at least 3.5 m from its edge.
                    if (!green.Contains(spot.x, spot.y) || green.EdgeDistance(spot.x, spot.y) < 3.5f) continue;
                    // Each metre moved costs 0.0006 in score, and a candidate must beat the best
                    // by 0.003, so small gains do not move the pin.
                    float score = SlopeAt(spot) + 0.0006f * Mathf.Sqrt(dx * dx + dz * dz);
                    if (score < bestScore - 0.003f) { bestScore = score; best = spot; }
                }
            return best;
        }

        /// <summary>Stakes just outside a penalty area's edge, on this ground, at most 28.</summary>
        private Vector2[] Stakes(Shape water)
        {
            var stakes = new List<Vector2>();
            // A stake is tried every 22 m around the ring, set 1.6 m outward from the centre and
            // kept only if it lies outside the water and 3 m inside the block.
            foreach (Vector2 p in Densify(water.Ring, 22f, true))
            {
                Vector2 outward = p - water.Center;
                if (outward.sqrMagnitude < 0.0001f) continue;
                Vector2 stake = p + outward.normalized * 1.6f;
                if (stake.x > 3f && stake.y > 3f && stake.x < TerrainSize - 3f && stake.y < TerrainSize - 3f && !water.Contains(stake.x, stake.y)) stakes.Add(stake);
            }
            // Only the first 28 stakes in ring order are kept.
            return stakes.Count > 28 ? stakes.GetRange(0, 28).ToArray() : stakes.ToArray();
        }

        private FeatureTree[] PlantMappedTrees()
        {
            var trees = new List<FeatureTree>();
            void Plant(Vector2 at)
            {
                // Trees within 3 m of the block's edge, or on any surface but rough or native, are
                // not planted.
                if (at.x < 3f || at.y < 3f || at.x > TerrainSize - 3f || at.y > TerrainSize - 3f) return;
                SurfaceType surface = SurfaceAt(at.x, at.y);
                if (surface != SurfaceType.Rough && surface != SurfaceType.Native) return;
                // A hash of the rounded position and the seed picks one of five variants and a
                // scale between 0.95 and 1.34, stable for each spot.
                int hash = Mathf.Abs(Mathf.RoundToInt(at.x * 73.1f) * 31 + Mathf.RoundToInt(at.y * 91.7f) + Seed);
                trees.Add(new FeatureTree(at.x, at.y, hash % 5, 0.95f + hash / 7 % 40 / 100f));
            }

            foreach (Vector2 spot in ToLocal(SurveyPoints.Parse(_survey.trees))) Plant(spot);
            foreach (Path path in _paths)
                if (path.Kind == SurveyLineKind.TreeRow)
                    foreach (Vector2 spot in Densify(path.Points, 9f)) Plant(spot);
            foreach (SurveyBuildings.HousePlan plan in _houses)
                if (plan.trees != null)
                    foreach (Vector2 spot in ToLocal(plan.trees))
                        if (ClearOfPlay(spot, YardTreeClearance)) Plant(spot);
            return trees.ToArray();
        }

        private bool ClearOfPlay(Vector2 at, float clearance)
        {
            // Probes eight directions at half and at the full clearance, then the spot itself; any
            // played surface rejects it.
            for (int ring = 1; ring <= 2; ring++)
                for (int k = 0; k < 8; k++)
                {
                    float angle = k * Mathf.PI * 0.25f;
                    float radius = clearance * ring * 0.5f;
                    if (IsPlayed(SurfaceAt(at.x + Mathf.Cos(angle) * radius, at.y + Mathf.Sin(angle) * radius))) return false;
                }
            return !IsPlayed(SurfaceAt(at.x, at.y));
        }

        private static bool IsPlayed(SurfaceType surface) => surface == SurfaceType.Fairway || surface == SurfaceType.Green || surface == SurfaceType.Tee || surface == SurfaceType.Bunker;

        /// <summary>The green outline holding a map point, otherwise the nearest within 45 m.</summary>
        private double[] GreenAt(double mapX, double mapY)
        {
            double[] nearest = null;
            double nearestDistance = 45d;
            foreach (SurveyArea area in _survey.areas)
            {
                if (area == null || area.kind != SurveyAreaKind.Green) continue;
                double[] ring = SurveyPoints.Parse(area.outline);
                double distance = double.MaxValue;
                // Nearest distance counts only the outline's vertices, not its edges.
                for (int i = 0; i + 1 < ring.Length; i += 2)
                    distance = Math.Min(distance, Math.Sqrt((ring[i] - mapX) * (ring[i] - mapX) + (ring[i + 1] - mapY) * (ring[i + 1] - mapY)));
                bool inside = false;
                // An even-odd crossing test on the flat pairs; a green holding the point wins at
                // once over any nearer one.
                for (int i = 0, j = ring.Length / 2 - 1; i < ring.Length / 2; j = i++)
                    if ((ring[2 * i + 1] > mapY) != (ring[2 * j + 1] > mapY) && mapX < (ring[2 * j] - ring[2 * i]) * (mapY - ring[2 * i + 1]) / (ring[2 * j + 1] - ring[2 * i + 1]) + ring[2 * i])
                        inside = !inside;
                if (inside) return ring;
                if (distance < nearestDistance) { nearestDistance = distance; nearest = ring; }
            }
            return nearest;
        }

        private bool OnThisGround(Vector2[] points, float margin)
        {
            Bounds(points, out float minX, out float minZ, out float maxX, out float maxZ);
            // True when the points' bounds overlap the block grown by the margin.
            return maxX >= -margin && minX <= TerrainSize + margin && maxZ >= -margin && minZ <= TerrainSize + margin;
        }

        private void AddPath(SurveyLineKind kind, Vector2[] points, float width, bool drive = false, string tags = null)
        {
            if (points.Length < 2 || !OnThisGround(points, 10f)) return;
            var path = new Path { Kind = kind, Points = points, HalfWidth = width * 0.5f, Drive = drive };
            // A stream's marking depends on its tags and on whether this hole's line crosses it.
            if (kind == SurveyLineKind.Stream) path.Marking = PenaltyAreas.Of(tags, PenaltyAreas.Crosses(Flat(_line), Flat(points), false));
            Bounds(points, out path.MinX, out path.MinZ, out path.MaxX, out path.MaxZ);
            _paths.Add(path);
        }

        private bool Touches(Vector2[] line)
        {
            foreach (Vector2 p in line)
                if (p.x > -30f && p.y > -30f && p.x < TerrainSize + 30f && p.y < TerrainSize + 30f) return true;
            return false;
        }

        private bool InsideTerrain(Shape shape, float margin)
        {
            // True when the bounds reach past the margin inside the block on every side.
            return shape.MaxX > margin && shape.MaxZ > margin && shape.MinX < TerrainSize - margin && shape.MinZ < TerrainSize - margin;
        }

        /// <summary>A line densified and cut into the pieces that lie inside this ground by a margin.</summary>
        private List<Vector2[]> Clip(Vector2[] line, float margin, float spacing = 4f)
        {
            var pieces = new List<Vector2[]>();
            var piece = new List<Vector2>();
            foreach (Vector2 p in Densify(line, spacing))
            {
                // Points must lie strictly more than the margin inside the block; any point
                // outside ends the current piece.
                if (p.x > margin && p.y > margin && p.x < TerrainSize - margin && p.y < TerrainSize - margin) piece.Add(p);
                else
                {
                    // Runs of fewer than two points are dropped.
                    if (piece.Count >= 2) pieces.Add(piece.ToArray());
                    piece.Clear();
                }
            }
            if (piece.Count >= 2) pieces.Add(piece.ToArray());
            return pieces;
        }

        /// <summary>A stream line cut where it runs through still ponds, each piece reaching just into the pond.</summary>
        private List<Vector2[]> OutOfPonds(Vector2[] line)
        {
            var ponds = new List<Shape>();
            bool InPond(Vector2 point)
            {
                foreach (Shape pond in ponds)
                    if (pond.Contains(point.x, point.y)) return true;
                return false;
            }
            Vector2 JustInside(Vector2 outside, Vector2 inside)
            {
                float length = Vector2.Distance(outside, inside);
                float low = 0f, high = 1f;
                // Ten halvings narrow the pond's edge along the segment to about a thousandth of
                // its length.
                for (int step = 0; step < 10; step++)
                {
                    float mid = 0.5f * (low + high);
                    if (InPond(Vector2.Lerp(outside, inside, mid))) high = mid; else low = mid;
                }
                // Steps a further metre past the found edge, as a fraction of the segment. On a 4
                // m segment with the edge at 0.5, the end lands at 0.75, capped at the inside
                // point.
                return Vector2.Lerp(outside, inside, Mathf.Min(1f, high + 1f / Mathf.Max(0.01f, length)));
            }

            foreach (Shape shape in _shapes)
                if (shape.Kind == SurveyAreaKind.Water && !shape.FollowsGround) ponds.Add(shape);
            var pieces = new List<Vector2[]>();
            if (ponds.Count == 0 || line.Length < 2)
            {
                pieces.Add(line);
                return pieces;
            }
            var piece = new List<Vector2>();
            bool wasIn = InPond(line[0]);
            if (!wasIn) piece.Add(line[0]);
            for (int i = 1; i < line.Length; i++)
            {
                bool isIn = InPond(line[i]);
                // Entering a pond ends the piece just inside it; leaving one starts a new piece
                // just inside the pond.
                if (!wasIn && isIn)
                {
                    piece.Add(JustInside(line[i - 1], line[i]));
                    if (piece.Count >= 2) pieces.Add(piece.ToArray());
                    piece.Clear();
                }
                else if (wasIn && !isIn)
                {
                    piece.Add(JustInside(line[i], line[i - 1]));
                    piece.Add(line[i]);
                }
                else if (!isIn) piece.Add(line[i]);
                wasIn = isIn;
            }
            // A final run of two or more points is kept; a line that ends inside a pond leaves no
            // trailing piece.
            if (piece.Count >= 2) pieces.Add(piece.ToArray());
            return pieces;
        }

        private static Vector2[] Densify(Vector2[] line, float spacing, bool closed = false)
        {
            var points = new List<Vector2>();
            int segments = closed ? line.Length : line.Length - 1;
            for (int i = 0; i < segments; i++)
            {
                Vector2 from = line[i], to = line[(i + 1) % line.Length];
                // Each segment is split into equal steps no longer than the spacing; a 10 m
                // segment at 4 m spacing gives three steps.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / spacing));
                for (int s = 0; s < steps; s++) points.Add(Vector2.Lerp(from, to, (float)s / steps));
            }
            // Open lines add their last point; closed rings stop short of repeating the first.
            if (!closed) points.Add(line[line.Length - 1]);
            return points.ToArray();
        }

        private static void Bounds(Vector2[] points, out float minX, out float minZ, out float maxX, out float maxZ)
        {
            minX = minZ = float.MaxValue;
            maxX = maxZ = float.MinValue;
            foreach (Vector2 p in points)
            {
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y);
                maxZ = Mathf.Max(maxZ, p.y);
            }
        }

        private static bool Inside(Vector2[] ring, float x, float z)
        {
            bool inside = false;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                Vector2 a = ring[i], b = ring[j];
                // The standard even-odd ray crossing test; the horizontal-edge case never divides,
                // because its condition is false first.
                if ((a.y > z) != (b.y > z) && x < (b.x - a.x) * (z - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        private static float RingDistance(Vector2[] ring, float x, float z)
        {
            float nearest = float.MaxValue;
            var point = new Vector2(x, z);
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                nearest = Mathf.Min(nearest, SegmentDistance(point, ring[j], ring[i], out _));
            return nearest;
        }

        private static float DistanceToLine(Vector2[] line, Vector2 point, out float along)
        {
            float nearest = float.MaxValue;
            float walked = 0f;
            along = 0f;
            for (int i = 1; i < line.Length; i++)
            {
                float length = Vector2.Distance(line[i - 1], line[i]);
                float distance = SegmentDistance(point, line[i - 1], line[i], out float t);
                if (distance < nearest)
                {
                    nearest = distance;
                    // Along is measured to the nearest point on the nearest segment; ties keep the
                    // earlier one.
                    along = walked + t * length;
                }
                walked += length;
            }
            return nearest;
        }

        private static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b, out float t)
        {
            Vector2 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            // A zero-length segment reads as its start point.
            t = lengthSquared > 1e-10f ? Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSquared) : 0f;
            return Vector2.Distance(point, a + ab * t);
        }

        private static Vector2 PointAlong(Vector2[] line, float distance)
        {
            // Negative distances clamp to the start, and distances beyond the end land on the last
            // point.
            float left = Mathf.Max(0f, distance);
            for (int i = 1; i < line.Length; i++)
            {
                float length = Vector2.Distance(line[i - 1], line[i]);
                if (left <= length || i == line.Length - 1)
                    return Vector2.Lerp(line[i - 1], line[i], length > 1e-6f ? Mathf.Clamp01(left / length) : 0f);
                left -= length;
            }
            return line[line.Length - 1];
        }

        private static float Smooth(float from, float to, float value)
        {
            float t = Mathf.Clamp01((value - from) / (to - from));
            // Smoothstep from 0 to 1. When from exceeds to, it runs the other way, as the shore
            // blend near the sea uses.
            return t * t * (3f - 2f * t);
        }

        private void AddToIndex(List<int>[,] index, int item, float minX, float minZ, float maxX, float maxZ)
        {
            int fromColumn = Mathf.Clamp(Mathf.FloorToInt(minX / IndexCell), 0, _indexSize - 1);
            int toColumn = Mathf.Clamp(Mathf.FloorToInt(maxX / IndexCell), 0, _indexSize - 1);
            int fromRow = Mathf.Clamp(Mathf.FloorToInt(minZ / IndexCell), 0, _indexSize - 1);
            int toRow = Mathf.Clamp(Mathf.FloorToInt(maxZ / IndexCell), 0, _indexSize - 1);
            // Boxes lying wholly off the block are not entered; the clamped cells above would
            // otherwise pull them onto the edge.
            if (maxX < 0f || maxZ < 0f || minX > TerrainSize || minZ > TerrainSize) return;
            for (int row = fromRow; row <= toRow; row++)
                for (int column = fromColumn; column <= toColumn; column++)
                {
                    List<int> cell = index[row, column] ?? (index[row, column] = new List<int>());
                    // Items are added in rising order, so checking the last entry keeps each item
                    // once per cell even when a path's segments cover the same cell.
                    if (cell.Count == 0 || cell[cell.Count - 1] != item) cell.Add(item);
                }
        }

        private List<int> Near(List<int>[,] index, float x, float z)
        {
            // Points off the block read the nearest edge cell; callers must treat a null result as
            // nothing nearby.
            int column = Mathf.Clamp((int)(x / IndexCell), 0, _indexSize - 1);
            int row = Mathf.Clamp((int)(z / IndexCell), 0, _indexSize - 1);
            return index[row, column];
        }

        private static readonly object s_gridLock = new object();
        private static CourseSurvey s_gridOf;
        private static float[,] s_grid;
        private static Dictionary<SurveyPatch, float[,]> s_patchGrids;
        /// <summary>
        /// Landscape cache, kept with the survey object and the landscape setting it was resolved
        /// under.
        /// </summary>
        private static CourseSurvey s_landscapeOf;
        private static SurveyLandscape s_landscapeAsked;
        private static SurveyLandscape s_landscape;

        /// <summary>The survey's resolved landscape, kept until the survey or its landscape setting changes.</summary>
        private static SurveyLandscape LandscapeOf(CourseSurvey survey)
        {
            lock (s_gridLock)
            {
                // Resolved again when a different survey object is asked for or its landscape
                // setting has changed.
                if (!ReferenceEquals(s_landscapeOf, survey) || s_landscapeAsked != survey.landscape)
                {
                    s_landscape = SurveyLandscapes.Resolve(survey);
                    s_landscapeAsked = survey.landscape;
                    s_landscapeOf = survey;
                }
                return s_landscape;
            }
        }

        /// <summary>The survey's terrain grid, built once and kept beside the survey it was built from.</summary>
        private static float[,] GridOf(CourseSurvey survey)
        {
            lock (s_gridLock)
            {
                // A new survey object replaces the grid and clears every cached patch grid with
                // it.
                if (!ReferenceEquals(s_gridOf, survey))
                {
                    s_grid = survey.terrain.ToHeights();
                    s_patchGrids = new Dictionary<SurveyPatch, float[,]>();
                    s_gridOf = survey;
                }
                return s_grid;
            }
        }

        private static float[,] PatchGridOf(CourseSurvey survey, SurveyPatch patch)
        {
            lock (s_gridLock)
            {
                // A change of survey, or a patch cache not yet made, resets the whole grid cache
                // before the patch is read.
                if (!ReferenceEquals(s_gridOf, survey) || s_patchGrids == null)
                {
                    s_grid = survey.terrain.ToHeights();
                    s_patchGrids = new Dictionary<SurveyPatch, float[,]>();
                    s_gridOf = survey;
                }
                if (!s_patchGrids.TryGetValue(patch, out float[,] heights))
                {
                    // Each patch's heights are built once per survey and reused by every later
                    // height read.
                    heights = patch.ToHeights();
                    s_patchGrids[patch] = heights;
                }
                return heights;
            }
        }
    }
}
