/*
 * Builds a golf hole from a hole spec: the constructor draws every random choice from one seeded
 * generator, in a fixed order, to lay out the line of play, four tee sets, the green, an optional
 * pond, bunkers, the cart path, the water level and a few trees. After construction, `SurfaceAt`
 * and `HeightAt` read only stored state, so `BuildSurfaces` and `BuildHeights` can sample them row
 * by row in parallel. Most geometry goes through `DistanceToLine` and `PointAtAlong`, which
 * convert between world points and distance travelled along the line. The constructor's steps
 * depend on each other's fields: `HalfWidthAt` needs the fairway width and landing spot, bunker
 * placement needs the pond, and tree placement calls `SurfaceAt`, which needs the finished cart
 * path. The pin can be re-cut later through `CutAt`, while the pin sheet is built on first use and
 * then kept.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    // ================================================================== layout

    /// <summary>A procedural hole generated from a <see cref="HoleSpec"/>: a gently winding line of play, four tee sets,
    /// a tilted green, fairway and greenside bunkers and (optionally) one water hazard.</summary>
    public sealed class HoleLayout : IHoleLayout
    {
        /// <summary>
        /// `BuildHeights` divides heights by this and clamps the result to 0–1. Ground above 128 m
        /// therefore saturates.
        /// </summary>
        public const float TerrainHeight = 128f;
        public const float CartPathWidth = 2.6f;
        /// <summary>
        /// Added under the elevation profile in `NaturalHeight`, so ordinary ground sits well above
        /// zero before bowls, dips and pond beds lower it.
        /// </summary>
        private const float BaseHeight = 26f;
        /// <summary>
        /// Outer distance from the line of play, in metres, at which the band of rough ridges has
        /// fully faded.
        /// </summary>
        private const float Margin = 105f;
        /// <summary>
        /// Normalised pond distance below which a cell counts as water. It is also the depth scale
        /// of the pond bed's linear slope in `HeightAt`.
        /// </summary>
        private const float WaterSurfaceLimit = 0.9f;
        /// <summary>
        /// Minimum gap, in metres along the line, between one tee set and the set behind it.
        /// </summary>
        private const float TeeSpacing = 11.5f;

        /// <summary>
        /// The smoothed line of play, already scaled and shifted onto the terrain. It runs from the
        /// back of the hole to the green centre.
        /// </summary>
        private readonly Vector2[] _line;
        /// <summary>
        /// Cumulative distance along `_line` at each point. It starts at 0 and ends at `_length`,
        /// and `PointAtAlong` and `DistanceToLine` depend on it rising monotonically.
        /// </summary>
        private readonly float[] _lineAlong;
        private readonly float _length;
        /// <summary>
        /// Keys of (distance along the line, height offset) for `Profile`. The x values must
        /// ascend; they run from 60 m behind the start to 60 m past the green.
        /// </summary>
        private readonly Vector2[] _profile;
        private readonly Blob _green;
        private readonly Blob[] _bunkers;
        private readonly Blob _water;
        private readonly float _fairwayStart;
        private readonly float _fairwayHalfWidth;
        /// <summary>
        /// Distance along the line of the drive's landing area. The fairway flares around it, and
        /// fairway bunkers and dogleg trees cluster near it.
        /// </summary>
        private readonly float _landingAlong;
        /// <summary>
        /// +1 or −1: the side of the line the cart path runs on. It uses the same sign convention
        /// as the side value from `DistanceToLine`.
        /// </summary>
        private readonly float _pathSide;
        private readonly float _pathOffset;
        private readonly float _relief;
        /// <summary>
        /// Lean of the ground on the negative side of the line. A positive value is a noisy rise
        /// far from the line; a negative value is a gentle fall.
        /// </summary>
        private readonly float _leftSide;
        private readonly float _rightSide;
        /// <summary>
        /// Height, in metres, of the raised border at the terrain edge. It grows with hilliness and
        /// tree density, from 8 up to 21.
        /// </summary>
        private readonly float _rim;
        /// <summary>
        /// Random offset added to coordinates before every Perlin lookup, so each seed samples a
        /// different part of the noise field.
        /// </summary>
        private readonly Vector2 _noise;
        /// <summary>
        /// Height gradient per metre across the green. Its component along the approach is
        /// positive, so the back of the green sits higher than the front.
        /// </summary>
        private readonly Vector2 _greenTilt;
        private readonly float _greenContour;
        private readonly Vector2 _approach;
        /// <summary>
        /// The current cup position. It starts at `UsualPin` and changes only through `CutAt`.
        /// </summary>
        private Vector2 _pin;
        /// <summary>
        /// Lazily built pin sheet; null until `Pins` is first read.
        /// </summary>
        private PinSheet _pins;
        /// <summary>
        /// Indexed by the integer value of the tee set. The placement loop fills index 3 first and
        /// index 0 last, so index 0 is the forward-most set.
        /// </summary>
        private readonly Vector2[] _teePositions = new Vector2[4];
        private readonly Vector2[] _teeForwards = new Vector2[4];
        private readonly float[] _teeAlongs = new float[4];
        /// <summary>
        /// Half extents of a tee pad: x across the line of play, y along it. `TeeDistance` divides
        /// by them.
        /// </summary>
        private readonly Vector2 _teeHalfSize = new Vector2(4.2f, 4.6f);

        public HoleLayout(HoleSpec source)
        {
            // The spec is sanitised before any of its fields are read. Every later draw depends on
            // the sanitised values.
            Spec = source.Clone();
            Spec.Sanitize();
            // One generator feeds every random draw. The same seed gives the same hole only while
            // the draws stay in this order; inserting or moving a `Between` call changes every
            // feature after it.
            var random = new System.Random(Spec.seed);
            // A uniform draw in [lo, hi). Each call consumes one value from the shared generator.
            float Between(float lo, float hi) => lo + (hi - lo) * (float)random.NextDouble();

            _relief = (float)Spec.hilliness;
            _noise = new Vector2(Between(0f, 500f), Between(0f, 500f));
            float length = (float)Spec.lengthMeters;
            float dogleg = (float)Spec.doglegDeg;

            // Corners of the line of play: straight, one bend on a four, two bends on a five.
            var corners = new List<Vector2> { Vector2.zero };
            // Par threes and near-zero doglegs get a single straight leg of the card length.
            // `Heading(0)` is +z, so the unshifted line points up the z axis.
            if (Spec.par == 3 || Mathf.Abs(dogleg) < 1f)
                corners.Add(new Vector2(0f, length));
            else if (Spec.par == 4)
            {
                // Par four: the first leg covers 54–64 % of the length and heads −dogleg/2; the
                // second heads +dogleg/2. The total turn is the full dogleg, e.g. 20° gives legs
                // at −10° and +10°.
                float first = length * Between(0.54f, 0.64f);
                corners.Add(corners[0] + Heading(-dogleg * 0.5f) * first);
                corners.Add(corners[1] + Heading(dogleg * 0.5f) * (length - first));
            }
            else
            {
                // Any par other than three or four takes this three-leg branch. The middle leg
                // runs straight ahead, and the last turn is reversed to −0.3 × dogleg with
                // probability 0.3, making an S-shape.
                float first = length * Between(0.4f, 0.46f);
                float second = length * Between(0.3f, 0.36f);
                float lastTurn = random.NextDouble() < 0.3 ? -dogleg * 0.3f : dogleg * 0.5f;
                corners.Add(corners[0] + Heading(-dogleg * 0.5f) * first);
                corners.Add(corners[1] + Heading(0f) * second);
                corners.Add(corners[2] + Heading(lastTurn) * (length - first - second));
            }

            // Scale the smoothed curve to the card length and centre it on the terrain.
            var smooth = Smooth(corners);
            float curveLength = 0f;
            for (int i = 1; i < smooth.Length; i++) curveLength += Vector2.Distance(smooth[i - 1], smooth[i]);
            // The `Max` with 1 keeps a degenerate zero-length curve from dividing by zero.
            float scale = length / Mathf.Max(1f, curveLength);
            Vector2 lowCorner = smooth[0] * scale, highCorner = lowCorner;
            for (int i = 0; i < smooth.Length; i++)
            {
                smooth[i] *= scale;
                lowCorner = Vector2.Min(lowCorner, smooth[i]);
                highCorner = Vector2.Max(highCorner, smooth[i]);
            }
            // Square terrain side: the curve's larger extent plus 210 m of margin, rounded up to a
            // multiple of 16 and clamped to 336–832. Example: an extent of 400 gives 610/16 =
            // 38.125, which rounds up to 39 × 16 = 624.
            TerrainSize = Mathf.Clamp(Mathf.Ceil((Mathf.Max(highCorner.x - lowCorner.x, highCorner.y - lowCorner.y) + 210f) / 16f) * 16f, 336f, 832f);
            // Moves the centre of the curve's bounding box to the centre of the terrain.
            var shift = new Vector2(TerrainSize, TerrainSize) * 0.5f - (lowCorner + highCorner) * 0.5f;
            _line = new Vector2[smooth.Length];
            _lineAlong = new float[smooth.Length];
            for (int i = 0; i < smooth.Length; i++)
            {
                _line[i] = smooth[i] + shift;
                _lineAlong[i] = i == 0 ? 0f : _lineAlong[i - 1] + Vector2.Distance(_line[i - 1], _line[i]);
            }
            // Taken from the final shifted points, so `_length` matches the polyline that every
            // later lookup walks.
            _length = _lineAlong[_lineAlong.Length - 1];
            GreenCenter = _line[_line.Length - 1];
            // Direction of the last segment into the green centre. It sets the green's
            // orientation, its tilt and the across axis.
            var approach = (_line[_line.Length - 1] - _line[_line.Length - 2]).normalized;

            // Tee sets from the back forward, each at its share of the length and at least TeeSpacing ahead of the one behind.
            float[] lateral = { 3f, -3.2f, 3.4f, 0f };
            float previous = float.MaxValue;
            for (int t = 3; t >= 0; t--)
            {
                // Each set stands at (1 − length factor) of the hole length. For example, a factor
                // of 0.9 puts it 10 % of the way along. The `Max` then keeps each forward set at
                // least `TeeSpacing` ahead of the set placed just before it.
                float along = (1f - (float)TeeBoxes.LengthFactor((TeeSet)t)) * _length;
                if (previous != float.MaxValue) along = Mathf.Max(along, previous + TeeSpacing);
                previous = along;
                _teeAlongs[t] = along;
                var forward = (PointAtAlong(along + 6f) - PointAtAlong(along)).normalized;
                _teeForwards[t] = forward;
                // The lateral offsets stagger the pads to either side along the perpendicular
                // (forward.y, −forward.x). This is the same side that `DistanceToLine` reports as
                // +1.
                _teePositions[t] = PointAtAlong(along) + new Vector2(forward.y, -forward.x) * lateral[t];
            }
            // `Tee`, `TeeForward` and `TeeAimPoint` describe the championship set; the other sets
            // are reached through `TeePosition` and `TeeForwardOf`.
            Tee = _teePositions[(int)TeeSet.Championship];

            float greenRadius = (float)Spec.greenSizeMeters * 0.5f;
            float greenWidth = greenRadius * Between(0.72f, 0.95f);
            // Angle of the approach measured from +z toward +x, matching `Heading`. Rotating blobs
            // by −heading puts their x radius across the approach and their z radius along it.
            float heading = Mathf.Atan2(approach.x, approach.y) * Mathf.Rad2Deg;
            // The green is 72–95 % as wide as it is deep, turned up to 35° off the approach, with
            // a slight lobed edge.
            _green = new Blob(GreenCenter, greenWidth, greenRadius, -heading + Between(-35f, 35f), Between(0.05f, 0.1f), Between(0f, 6f));
            // `PointAt` with scale s yields a point whose `Distance` is exactly s. A scale of
            // 0.1–0.55 therefore always puts the usual pin in the inner half of the green.
            UsualPin = _green.PointAt(Between(0f, Mathf.PI * 2f), Between(0.1f, 0.55f));
            _pin = UsualPin;
            _approach = approach;
            float tilt = Between(0.006f, 0.015f);
            var across = new Vector2(approach.y, -approach.x);
            // The along-approach slope is 0.6–1.5 %; the sideways slope is up to ±0.6 %.
            _greenTilt = approach * tilt + across * Between(-0.006f, 0.006f);
            _greenContour = Between(0.015f, 0.035f);
            _fairwayHalfWidth = (float)Spec.fairwayWidthMeters * 0.5f;
            float frontTee = _teeAlongs[0];
            // On a par three the fairway begins 30–45 m short of the green's depth radius, but no
            // closer than 25 m past the front tee. On longer holes it begins at 95–120 m or 55–70
            // m past the front tee, whichever is farther.
            _fairwayStart = Spec.par == 3
                ? Mathf.Max(frontTee + 25f, _length - greenRadius - Between(30f, 45f))
                : Mathf.Max(Between(95f, 120f), frontTee + Between(55f, 70f));
            // Par threes "land" on the green. Otherwise landing is at 215–240 m, capped at 64 % of
            // the length; for example, a 300 m hole lands at 192 m.
            _landingAlong = Spec.par == 3 ? _length : Mathf.Min(Between(215f, 240f), _length * 0.64f);
            // Must follow the `_fairwayStart` assignment, because `AimPointFrom` clamps against
            // it.
            TeeAimPoint = AimPointFrom(TeeSet.Championship);

            bool waterRight = Spec.water == WaterKind.Right;
            // A front pond is centred on the line, its depth radius plus 11–16 m short of the
            // green's front. It is 20–28 m wide across the line and 10–14 m deep along it.
            if (Spec.water == WaterKind.Front)
            {
                float depth = Between(10f, 14f);
                float back = greenRadius + depth + Between(11f, 16f);
                _water = new Blob(PointAtAlong(_length - back), Between(20f, 28f), depth, -heading, Between(0.12f, 0.2f), Between(0f, 6f));
                HasWater = true;
            }
            else if (Spec.water != WaterKind.None)
            {
                float width = Between(12f, 17f);
                // A side pond sits 35 m to min(120 m, 40 % of the length) short of the green
                // centre.
                float along = _length - Between(35f, Mathf.Min(120f, _length * 0.4f));
                var side = SideAtAlong(along) * (waterRight ? 1f : -1f);
                // Offset from the line: fairway half width plus the pond's width plus 5–9 m, so
                // the pond's near side stays off the fairway.
                float off = HalfWidthAt(along) + width + Between(5f, 9f);
                // Near the green, the offset is raised so the pond also clears the green's depth
                // radius by its own width plus 7 m.
                float clearGreen = _length - along < greenRadius + 45f ? greenRadius + width * 1.3f + 7f : 0f;
                _water = new Blob(PointAtAlong(along) + side * Mathf.Max(off, clearGreen), width, Between(19f, 28f),
                    -heading + Between(-25f, 25f), Between(0.15f, 0.22f), Between(0f, 6f));
                HasWater = true;
            }

            // Fairway bunkers around the landing area, mostly on the outside of the dogleg.
            var bunkers = new List<Blob>();
            // Positive doglegs put the "outside" on the −1 side, and negative ones on the +1 side.
            float outside = dogleg >= 0f ? -1f : 1f;
            for (int n = 0; n < Spec.fairwayBunkers; n++)
            {
                // Up to 12 random tries per bunker. If every try fails `IsClear`, that bunker is
                // dropped, so fewer than the requested number can appear.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // Placed within −35..+45 m of the landing spot. It is clamped to at least 25 m
                    // past the fairway start and at least 45 m plus the green's depth radius short
                    // of the green centre.
                    float along = Mathf.Clamp(_landingAlong + Between(-35f, 45f), _fairwayStart + 25f, _length - greenRadius - 45f);
                    // Even-numbered bunkers favour the outside of the dogleg and odd ones the
                    // inside. Either choice flips with probability 0.2.
                    float side = (n % 2 == 0 ? outside : -outside) * (random.NextDouble() < 0.8 ? 1f : -1f);
                    float size = Between(5f, 8.5f);
                    // The centre sits past the fairway edge by only 0.35–0.8 of the bunker's size,
                    // so the sand can reach into the fairway.
                    var center = PointAtAlong(along) + SideAtAlong(along) * side * (HalfWidthAt(along) + size * Between(0.35f, 0.8f));
                    var bunker = new Blob(center, size, size * Between(0.6f, 0.85f), Between(0f, 180f), Between(0.16f, 0.26f), Between(0f, 6f));
                    if (IsClear(bunker, bunkers))
                    {
                        bunkers.Add(bunker);
                        break;
                    }
                }
            }

            // Greenside bunkers at a few angles around the green.
            float[] angles = { 70f, -70f, 125f, -125f, 180f, 35f, -35f };
            int placed = 0;
            // At most seven candidates are tried. Each is rejected if it touches the green or
            // fails `IsClear`, so fewer greenside bunkers than requested can result.
            for (int i = 0; i < angles.Length && placed < Spec.greensideBunkers; i++)
            {
                // A random 0 or 1 shifts the angle index, so an angle can repeat or be skipped. A
                // further ±14° jitter is added.
                float angle = (angles[(i + random.Next(0, 2)) % angles.Length] + Between(-14f, 14f)) * Mathf.Deg2Rad;
                var dir = -approach * Mathf.Cos(angle) + across * Mathf.Sin(angle);
                float size = Between(4.5f, 7.5f);
                // The centre goes just beyond the green's depth radius plus most of the bunker's
                // size.
                float reach = greenRadius * 1.02f + size * Between(0.75f, 1f) + 1.5f;
                var bunker = new Blob(GreenCenter + dir * reach, size, size * Between(0.55f, 0.8f),
                    -Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg, Between(0.16f, 0.26f), Between(0f, 6f));
                // `Distance` ≥ 1.25 means the bunker's centre sits clear of the green's outline.
                if (_green.Distance(bunker.Center.x, bunker.Center.y) >= 1.25f && IsClear(bunker, bunkers))
                {
                    bunkers.Add(bunker);
                    placed++;
                }
            }
            _bunkers = bunkers.ToArray();

            // Profile heights are relative: the tee end sits at the full drop, falls to about zero
            // near the green, then rises slightly behind it. The middle keys get a random wobble
            // that grows with hilliness.
            float drop = (float)Spec.elevationDropMeters;
            float wobble = 0.3f + 1.8f * _relief;
            _profile = new[]
            {
                new Vector2(-60f, drop + 0.5f),
                new Vector2(0f, drop),
                new Vector2(_length * 0.1f, drop * 0.96f),
                new Vector2(_length * 0.3f, drop * 0.55f + Between(-wobble, wobble)),
                new Vector2(_length * 0.55f, drop * 0.22f + Between(-wobble, wobble)),
                new Vector2(_length * 0.78f, drop * 0.05f + Between(-wobble, wobble) - 0.5f),
                new Vector2(_length * 0.93f, 0.2f),
                new Vector2(_length, 0.9f),
                new Vector2(_length + 60f, 1.2f + Between(0f, 2f) * _relief),
            };
            // Each side independently rises by hilliness × 4–15 m with probability 0.72; otherwise
            // it falls by 1.5–4 m.
            _leftSide = random.NextDouble() < 0.72 ? _relief * Between(4f, 15f) : -Between(1.5f, 4f);
            _rightSide = random.NextDouble() < 0.72 ? _relief * Between(4f, 15f) : -Between(1.5f, 4f);
            // Example: hilliness 0.5 and tree density 0.5 give clamp01(0.75) = 0.75, so the rim is
            // 8 + 13 × 0.75 = 17.75 m.
            _rim = Mathf.Lerp(8f, 21f, Mathf.Clamp01(_relief * 1.2f + (float)Spec.treeDensity * 0.3f));

            // The cart path runs on the side with fewer hazards.
            float hazardSide = 0f;
            // Each bunker adds its side (±1) and a side pond adds ±3. The path takes the opposite
            // sign, and a tie goes to +1.
            foreach (var b in _bunkers) hazardSide += SignedSide(b.Center);
            if (HasWater && Spec.water != WaterKind.Front) hazardSide += waterRight ? 3f : -3f;
            _pathSide = hazardSide > 0f ? -1f : 1f;
            _pathOffset = Between(12f, 16f);
            // `OnCartPath` returns false while `CartPath` is unset. `SurfaceAt` and `HeightAt`
            // only see the path from here on.
            CartPath = BuildCartPath();

            if (HasWater)
            {
                // The surface level is the lowest natural ground on a ring at normalised distance
                // 1.55 outside the pond, minus 0.45 m. This keeps the water below every sampled
                // bank point. Without water, `WaterLevel` stays 0.
                float lowest = float.MaxValue;
                for (int i = 0; i < 28; i++)
                {
                    var p = _water.PointAt(i * Mathf.PI * 2f / 28f, 1.55f);
                    lowest = Mathf.Min(lowest, NaturalHeight(p.x, p.y));
                }
                WaterLevel = lowest - 0.45f;
            }

            var trees = new List<FeatureTree>();
            // Dogleg trees go on the inside of the bend (the opposite of `outside`), beside the
            // landing area. There are three when the dogleg exceeds 8°, otherwise one, and any
            // spot that fails `IsOpenGround` is skipped.
            if (Spec.treeDensity > 0.08 && Spec.par > 3)
            {
                float side = dogleg >= 0f ? 1f : -1f;
                int count = Mathf.Abs(dogleg) > 8f ? 3 : 1;
                for (int i = 0; i < count; i++)
                {
                    float along = _landingAlong + Between(-55f, 10f);
                    var spot = PointAtAlong(along) + SideAtAlong(along) * side * (HalfWidthAt(along) + Between(9f, 16f));
                    if (IsOpenGround(spot)) trees.Add(new FeatureTree(spot.x, spot.y, random.Next(2, 5), Between(1f, 1.3f)));
                }
            }
            if (Spec.treeDensity > 0.08)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    // Greenside trees stand 6–22 m beyond the green centre along the approach, one
                    // on each side outside the green.
                    var spot = GreenCenter + approach * Between(6f, 22f) + across * side * (greenRadius + Between(14f, 22f));
                    if (IsOpenGround(spot)) trees.Add(new FeatureTree(spot.x, spot.y, random.Next(0, 5), Between(0.95f, 1.25f)));
                }
            }
            FeatureTrees = trees.ToArray();
        }

        public HoleSpec Spec { get; }
        public float TerrainSize { get; }

        // ---- IHoleLayout ------------------------------------------------------

        int IHoleLayout.Par => Spec.par;
        int IHoleLayout.Seed => Spec.seed;
        float IHoleLayout.TreeDensity => (float)Spec.treeDensity;
        float IHoleLayout.TerrainHeight => TerrainHeight;
        /// <summary>
        /// `LineOfPlay` returns a fresh array copy on each access.
        /// </summary>
        IReadOnlyList<Vector2[]> IHoleLayout.KeepClear => new[] { LineOfPlay };

        /// <summary>
        /// Fewer than two path points yields an empty list instead of a one-point path.
        /// </summary>
        IReadOnlyList<Vector2[]> IHoleLayout.CartPaths
            => CartPath == null || CartPath.Length < 2 ? new Vector2[0][] : new[] { CartPath };

        IReadOnlyList<WaterRibbon> IHoleLayout.Streams => new WaterRibbon[0];
        IReadOnlyList<RoadRun> IHoleLayout.Roads => new RoadRun[0];
        IReadOnlyList<RoadRun> IHoleLayout.Driveways => new RoadRun[0];

        IReadOnlyList<BunkerFaceProfile> IHoleLayout.BunkerFaces
        {
            get
            {
                // Rebuilt on every access: 128 points at 0.985 of each bunker outline, just inside
                // its edge. Width is a third of the bunker's smaller radius.
                var faces = new BunkerFaceProfile[_bunkers.Length];
                for (int b = 0; b < faces.Length; b++)
                {
                    var rim = new Vector2[128];
                    for (int i = 0; i < 128; i++) rim[i] = _bunkers[b].PointAt(i * Mathf.PI * 2f / 128f, 0.985f);
                    faces[b] = new BunkerFaceProfile { Rim = rim, Width = 0.335f * Mathf.Min(_bunkers[b].RadiusX, _bunkers[b].RadiusZ) };
                }
                return faces;
            }
        }

        bool IHoleLayout.InBuilding(float x, float z) => false;
        bool IHoleLayout.IsTreeRemoved(float x, float z) => false;
        bool IHoleLayout.OutOfBounds(float x, float z) => false;

        /// <summary>
        /// The marking ignores the position. A front pond is yellow, and every other query returns
        /// red, including on holes with no water.
        /// </summary>
        PenaltyAreaMarking IHoleLayout.PenaltyAreaAt(float x, float z)
            => HasWater && Spec.water == WaterKind.Front ? PenaltyAreaMarking.Yellow : PenaltyAreaMarking.Red;

        IReadOnlyList<Vector2[]> IHoleLayout.OutOfBoundsLines => new Vector2[0][];
        bool IHoleLayout.HasMappedWoods => false;
        float IHoleLayout.CanopyAt(float x, float z) => -1f;
        float IHoleLayout.CanopyPercentAt(float x, float z) => -1f;
        bool IHoleLayout.OpenLandscape => false;
        bool IHoleLayout.InWoods(float x, float z) => false;
        float IHoleLayout.WaterLevelAt(float x, float z) => WaterLevel;

        IReadOnlyList<WaterBody> IHoleLayout.Waters
        {
            get
            {
                // Rebuilt on every access, with one level per outline point, all equal to
                // `WaterLevel`.
                if (!HasWater) return new WaterBody[0];
                var outline = WaterOutline(48);
                var levels = new float[outline.Length];
                for (int i = 0; i < levels.Length; i++) levels[i] = WaterLevel;
                return new[] { new WaterBody { Outline = outline, Levels = levels, Stakes = WaterStakes(14), Yellow = Spec.water == WaterKind.Front } };
            }
        }

        // ---- hole -------------------------------------------------------------

        public Vector2 Tee { get; }
        public Vector2 TeeAimPoint { get; }
        public Vector2 GreenCenter { get; }
        /// <summary>Where the cup is cut this visit.</summary>
        public Vector2 Pin => _pin;
        /// <summary>The hole's default pin position on the green.</summary>
        public Vector2 UsualPin { get; }

        /// <summary>Cuts the cup at a spot, remembering the choice it was picked with.</summary>
        public void CutAt(Vector2 spot, PinChoice with) { _pin = spot; CutWith = with; }
        /// <summary>
        /// Records which choice produced the current cut; it is set only by `CutAt`.
        /// </summary>
        public PinChoice CutWith { get; private set; }

        /// <summary>The green as a pin sheet: its bounds, the on-green test, the distance to its edge, its height and the
        /// bunker/water hazard test. Built once, cached.</summary>
        public PinSheet Pins => _pins ?? (_pins = MakePinSheet());
        public Vector2[] CartPath { get; }
        public bool HasWater { get; }
        public float WaterLevel { get; }
        /// <summary>Trees placed beside the landing area and the green.</summary>
        public FeatureTree[] FeatureTrees { get; }

        public float Length => _length;
        /// <summary>The line of play from the back of the hole to the green centre.</summary>
        public Vector2[] LineOfPlay => (Vector2[])_line.Clone();
        public Vector2 WaterCenter => _water.Center;
        /// <summary>The forward direction at the championship tees.</summary>
        public Vector2 TeeForward => _teeForwards[(int)TeeSet.Championship];
        /// <summary>Where each set of tees stands.</summary>
        public Vector2 TeePosition(TeeSet tees) => _teePositions[Index(tees)];
        /// <summary>The line of play's direction at that tee set.</summary>
        public Vector2 TeeForwardOf(TeeSet tees) => _teeForwards[Index(tees)];
        /// <summary>What a tee set actually plays: its distance to the green centre along the line, in metres.</summary>
        public float LengthFrom(TeeSet tees) => _length - _teeAlongs[Index(tees)];
        /// <summary>The point this tee set is aiming at: the green on a par three or when it is within a drive; otherwise
        /// the tee's typical driving distance along the line.</summary>
        public Vector2 AimPointFrom(TeeSet tees)
        {
            // `a` is the tee's distance along the line; `drive` is the typical drive for that set.
            float a = _teeAlongs[Index(tees)], drive = (float)TeeBoxes.DriveMeters(tees);
            // The green is the target when the remaining length is within the drive plus 25 m. For
            // example, 250 m left with a 230 m drive aims at the green.
            if (Spec.par == 3 || _length - a <= drive + 25f) return GreenCenter;
            // Otherwise the aim is a drive ahead, clamped between 25 m past the fairway start and
            // 60 m short of the green. For example, from 20 m along a 400 m hole with a 230 m
            // drive, the aim is at 250 m.
            return PointAtAlong(Mathf.Clamp(a + drive, _fairwayStart + 25f, _length - 60f));
        }

        /// <summary>
        /// Out-of-range tee set values map onto the nearest valid index, 0 or 3.
        /// </summary>
        private static int Index(TeeSet tees) => Mathf.Clamp((int)tees, 0, 3);

        /// <summary>The pond's outline, just inside its edge.</summary>
        public Vector2[] WaterOutline(int points)
        {
            var o = new Vector2[points];
            // Scale 0.96 puts each point just inside the outline, since `Distance` equals the
            // scale for scales up to 1.
            for (int i = 0; i < points; i++) o[i] = _water.PointAt(i * Mathf.PI * 2f / points, 0.96f);
            return o;
        }

        /// <summary>Stakes ringing the pond just outside its edge.</summary>
        public Vector2[] WaterStakes(int points)
        {
            var s = new Vector2[points];
            // Scale 1.22 pushes each stake out to about a fifth of the pond's size beyond its
            // edge.
            for (int i = 0; i < points; i++) s[i] = _water.PointAt(i * Mathf.PI * 2f / points, 1.22f);
            return s;
        }

        /// <summary>The spot <paramref name="meters"/> short of the green centre along the line; true when that spot lies
        /// on the fairway and well past the start of the hole.</summary>
        public bool PointShortOfGreen(float meters, out Vector2 point)
        {
            // `PointAtAlong` clamps, so an overlong distance returns the start of the line. The 40
            // m test rejects such spots.
            point = PointAtAlong(_length - meters);
            return meters < _length - 40f && SurfaceAt(point.x, point.y) == SurfaceType.Fairway;
        }

        PinSheet MakePinSheet()
        {
            var ring = new double[192];
            // 96 points on the green outline, stored as interleaved x, z pairs for
            // `PinSheet.DistanceToRing`.
            for (int i = 0; i < 96; i++) { var p = _green.PointAt(i * Mathf.PI * 2f / 96f, 1f); ring[2 * i] = p.x; ring[2 * i + 1] = p.y; }
            var green = _green;
            float half = (float)green.Reach + 1f;   // farthest the surface reaches from the blob's centre + a 1 m band
            return PinSheet.For(new PinGreen
            {
                MinX = GreenCenter.x - half, MinZ = GreenCenter.y - half, MaxX = GreenCenter.x + half, MaxZ = GreenCenter.y + half,
                OnGreen = (x, z) => green.Distance((float)x, (float)z) <= 1f && SurfaceAt((float)x, (float)z) == SurfaceType.Green,
                EdgeDistance = (x, z) => PinSheet.DistanceToRing(ring, x, z),
                Height = (x, z) => HeightAt((float)x, (float)z),
                Hazard = (x, z) => { var s = SurfaceAt((float)x, (float)z); return s == SurfaceType.Bunker || s == SurfaceType.Water; },
                ForwardX = _approach.x, ForwardZ = _approach.y, UsualX = UsualPin.x, UsualZ = UsualPin.y,
            });
        }

        /// <summary>What the card would say.</summary>
        public string Describe(DistanceUnit unit = DistanceUnit.Yards)
        {
            var parts = new List<string>();
            double dog = Spec.doglegDeg;
            // Positive dogleg angles read as right. The 8° threshold here is looser than the 1°
            // that decides whether the line bends.
            parts.Add(Math.Abs(dog) < 8 ? "Straight" : dog > 0 ? "Dogleg right" : "Dogleg left");
            if (Spec.elevationDropMeters > 7) parts.Add("downhill"); else if (Spec.elevationDropMeters < -3) parts.Add("uphill");
            if (_bunkers.Length > 0) parts.Add(_bunkers.Length + (_bunkers.Length == 1 ? " bunker" : " bunkers"));
            if (HasWater) parts.Add(Spec.water == WaterKind.Front ? "water short of the green" : Spec.water == WaterKind.Left ? "water left" : "water right");
            return string.Join("   ·   ", parts);
        }

        // ---- terrain builder ------------------------------------------------

        public float[,] BuildHeights(int resolution)
        {
            // Rows are independent and HeightAt is a pure read, so parallel rows are bit-identical to the serial loop.
            var heights = new float[resolution, resolution];
            // Dividing by resolution − 1 makes the first and last samples land exactly on 0 and
            // `TerrainSize`, as grid vertices. The row index is z and the column index is x.
            float step = TerrainSize / (resolution - 1);
            Parallel.For(0, resolution, HolePlanner.Options, row =>
            {
                float z = row * step;
                for (int col = 0; col < resolution; col++)
                    heights[row, col] = Mathf.Clamp01(HeightAt(col * step, z) / TerrainHeight);
            });
            return heights;
        }

        public byte[,] BuildSurfaces(int resolution)
        {
            var surfaces = new byte[resolution, resolution];
            // Samples cell centres, unlike `BuildHeights`. Example: resolution 512 on a 624 m
            // terrain gives 1.21875 m cells, with the first centre at 0.609 m.
            float cell = TerrainSize / resolution;
            Parallel.For(0, resolution, HolePlanner.Options, row =>
            {
                float z = (row + 0.5f) * cell;
                for (int col = 0; col < resolution; col++)
                    surfaces[row, col] = (byte)SurfaceAt((col + 0.5f) * cell, z);
            });
            return surfaces;
        }

        public SurfaceType SurfaceAt(float x, float z)
        {
            // Clear the tee pad.
            for (int i = 0; i < 4; i++) if (InsideTee(i, x, z, 1.0f)) return SurfaceType.Tee;
            // Bunkers can overlap the green fringe; the sand wins.
            foreach (var b in _bunkers) if (Near(b, x, z) && b.Distance(x, z) <= 1f) return SurfaceType.Bunker;
            // 9 is a "far away" value for points outside the green's quick-reject circle. It keeps
            // both green thresholds below from matching.
            float onGreen = Near(_green, x, z, 1.5f) ? _green.Distance(x, z) : 9f;
            // Order sets precedence: tee, bunker, green, water, cart path, fairway, then rough.
            if (onGreen <= 1f) return SurfaceType.Green;
            if (HasWater && Near(_water, x, z) && _water.Distance(x, z) <= WaterSurfaceLimit)
                return SurfaceType.Water;

            float d = DistanceToLine(x, z, out float along, out float side);
            // `d * side` is the signed offset from the line; `OnCartPath` needs it to reject the
            // far side. Within 1.3 m of the path centreline is paved.
            if (OnCartPath(x, z, d * side, out float toPath, out _) && toPath <= 1.3f) return SurfaceType.CartPath;
            // Fairway lies between its start and the green centre, inside the local half width
            // narrowed near the start by `StartTaper`.
            if (along >= _fairwayStart && along < _length && d <= HalfWidthAt(along) * StartTaper(along)) return SurfaceType.Fairway;
            // A collar out to normalised distance 1.35 around the green is fairway even outside
            // the fairway strip.
            return onGreen <= 1.35f ? SurfaceType.Fairway : SurfaceType.Rough;
        }

        public float HeightAt(float x, float z)
        {
            float d = DistanceToLine(x, z, out float along, out float side);
            float h = NaturalHeight(x, z, d, along, side);
            // The cart path: eased toward the natural ground under its own line.
            if (OnCartPath(x, z, d * side, out float distToCart, out var cartP) && distToCart < 5.5f)
                h = Mathf.Lerp(h, NaturalHeight(cartP.x, cartP.y), 1f - TerrainMath.EdgeStep(1.7f, 5.5f, distToCart));

            // Water: a flattened bank and a sunken bed; the bed is kept as a ceiling so no later pass (tee flattening,
            // the green's tilt) can raise it.
            float dw = HasWater && Near(_water, x, z, 2.7f) ? _water.Distance(x, z) : 9f;
            float waterWedge = float.MaxValue;
            // From 1 to 2.6 the bank eases down to just above the water surface (floor = level +
            // 0.12). Inside the outline the bed replaces the height entirely.
            if (dw < 2.6f)
            {
                float floor = WaterLevel + 0.12f;
                if (dw >= 1f)
                    h = Mathf.Lerp(floor, Mathf.Max(h, floor), TerrainMath.EdgeStep(1f, 2.6f, dw));
                else
                {
                    float t = 1f - dw;                                // 0 at the shore, 1 at the centre
                    // The bed deepens linearly by `WaterSurfaceLimit` × t, plus up to 1.3 m more
                    // toward the middle. At the centre, t is 1.
                    waterWedge = floor - WaterSurfaceLimit * t - 1.3f * TerrainMath.EdgeStep(0.15f, 0.75f, t);
                    h = waterWedge;
                }
            }

            // Ramps for every tee are applied before any flat top. A neighbouring tee's ramp
            // therefore cannot tilt a pad that is already flattened.
            for (int pass = 0; pass < 2; pass++)             // tee boxes: the blending ramp first, then the flat inside
            {
                for (int i = 0; i < 4; i++)
                {
                    var tee = _teePositions[i];
                    // Quick reject. The ramp ends at `TeeDistance` 2.2, which lies within about
                    // 10.2 m along and 9.3 m across the pad, well inside 16 m.
                    if (Mathf.Abs(x - tee.x) > 16f || Mathf.Abs(z - tee.y) > 16f) continue;
                    float td = TeeDistance(i, x, z);
                    // Pad height is the natural ground under the pad's centre plus 0.5 m.
                    float tl = NaturalHeight(tee.x, tee.y) + 0.5f;
                    if (pass == 0)
                    {
                        float blend = 1f - TerrainMath.EdgeStep(1f, 2.2f, td);
                        if (blend > 0f) h = Mathf.Lerp(h, tl, blend);
                    }
                    else if (td <= 1f)
                        h = tl;
                }
            }

            // The green: raised, tilted along the approach, with a faint contour.
            if (Near(_green, x, z, 2f))
            {
                // Full green height inside the outline, fading out by normalised distance 1.9.
                float ge = 1f - TerrainMath.EdgeStep(1f, 1.9f, _green.Distance(x, z));
                if (ge > 0f)
                {
                    // The green sits 0.9 m above the natural ground at its centre, then adds the
                    // linear tilt and a small sine ripple.
                    float gh = NaturalHeight(GreenCenter.x, GreenCenter.y) + 0.9f
                            + _greenTilt.x * (x - GreenCenter.x) + _greenTilt.y * (z - GreenCenter.y)
                            + _greenContour * Mathf.Sin((x + z) * 0.35f + _noise.x);
                    h = Mathf.Lerp(h, gh, ge);
                }
            }

            // Bunkers: scooped below their rim, rim slightly raised.
            foreach (var b in _bunkers)
            {
                // The cheap circle test comes first, then an exact cut at 1.35, where the lip has
                // faded.
                if (!Near(b, x, z, 1.4f)) continue;
                float dB = b.Distance(x, z);
                if (dB >= 1.35f) continue;
                // Scoops up to 1.15 m below the surrounding ground inside normalised 0.65.
                h -= 1.15f * (1f - TerrainMath.EdgeStep(0.65f, 0.97f, dB));
                // A lip of up to 0.32 m rises from 0.83 to the outline and falls away again by
                // 1.32.
                h += 0.32f * TerrainMath.EdgeStep(0.83f, 1f, dB) * (1f - TerrainMath.EdgeStep(1f, 1.32f, dB));
            }
            return Mathf.Min(h, waterWedge); // nothing after it can raise the pond's floor
        }

        float NaturalHeight(float x, float z)
        {
            // Convenience overload for callers that lack the line distance; it recomputes it with
            // a full segment scan.
            float d = DistanceToLine(x, z, out float along, out float side);
            return NaturalHeight(x, z, d, along, side);
        }

        /// <summary>The natural ground — deterministic from the numbers: travel along the hole, the distance off it and
        /// which side, plus seeded noise.</summary>
        float NaturalHeight(float x, float z, float fromLine, float along, float side)
        {
            float v = fromLine * side;                 // signed: + one side of the line of play, − the other
            float px = x + _noise.x, pz = z + _noise.y;

            // Along the hole: the elevation profile from tee to green.
            float h = BaseHeight + Profile(along);
            // Off the hole: the ground rises away on both sides — a broad bowl.
            h += Mathf.Min((0.0006f + 0.0028f * _relief) * fromLine * fromLine, 2f + 7f * _relief + 0.03f * fromLine);

            // Each side's lean: a noisy rise or a gentle fall, eased in away from the line.
            float bulge = v < 0 ? _leftSide : _rightSide;
            // The side lean only starts 50 m off the line. A rise is modulated by noise
            // (×0.7–1.3), while a fall is smooth and eased in over 60–160 m.
            float lie = TerrainMath.EdgeStep(50f, 135f, fromLine);
            h += bulge > 0 ? bulge * lie * (0.7f + 0.6f * Mathf.PerlinNoise(px / 90f, pz / 90f)) : bulge * TerrainMath.EdgeStep(60f, 160f, fromLine);

            // A band of soft ridges in the rough beside the fairway.
            float band = TerrainMath.EdgeStep(_fairwayHalfWidth + 2f, _fairwayHalfWidth + 19f, fromLine)
                       * (1f - TerrainMath.EdgeStep(70f, Margin, fromLine));
            // Folding the noise about its midpoint makes peaks where the noise is 0.5, giving soft
            // ridge lines. Squaring it narrows them.
            float ridge = 1f - Mathf.Abs(Mathf.PerlinNoise(px / 34f + 17.3f, pz / 34f + 4.4f) * 2f - 1f);
            h += (0.5f + 2.6f * _relief) * band * ridge * ridge;

            // Weight for features away from the fairway: 0 at the fairway edge, rising to 1 forty
            // metres beyond it.
            float flats = TerrainMath.EdgeStep(_fairwayHalfWidth, _fairwayHalfWidth + 40f, fromLine);
            h += (Mathf.PerlinNoise(px / 150f, pz / 150f) * 2f - 1f) * (0.8f + 2.6f * _relief);
            // Contour: gentle slopes and an occasional soft swale or a faint ridge.
            h += (Mathf.PerlinNoise(px / 48f + 11.3f, pz / 48f + 2.9f) * 2f - 1f) * (0.2f + 0.3f * _relief + (0.3f + 0.7f * _relief) * flats);
            // Micro-undulation away from the fairway.
            h += (Mathf.PerlinNoise(px / 11f + 5.5f, pz / 11f + 9.1f) * 2f - 1f) * 0.1f * flats;

            // The ground dips toward the pond.
            if (HasWater && Near(_water, x, z, 3.3f))
            {
                float dw = _water.Distance(x, z);
                // Lowers ground by up to 1 m near the pond, so the water-level ring and the banks
                // sit in a hollow.
                if (dw < 3.2f) h -= 1f * (1f - TerrainMath.EdgeStep(0.6f, 3.2f, dw));
            }

            // A border of higher ground, higher the closer to the perimeter.
            float edge = Mathf.Min(Mathf.Min(x, TerrainSize - x), Mathf.Min(z, TerrainSize - z));
            // The border weight falls from 1 at the edge to 0 at 120 m and is squared, so the rise
            // is concentrated at the perimeter.
            float rim = 1f - TerrainMath.EdgeStep(0f, 120f, edge);
            float swell = 0.7f + 0.6f * Mathf.PerlinNoise(px / 70f + 21.7f, pz / 70f + 13.3f);
            // Near the line of play the border rise keeps only 30 %, so a hole close to the edge
            // is not walled in.
            float keep = 0.3f + 0.7f * TerrainMath.EdgeStep(25f, 95f, fromLine);
            h += _rim * rim * rim * swell * keep;

            return h;
        }

        /// <summary>Catmull-Rom interpolation through the elevation profile points.</summary>
        float Profile(float along)
        {
            int last = _profile.Length - 1;
            // Outside the keyed range the profile holds its end values flat.
            if (along <= _profile[0].x) return _profile[0].y;
            if (along >= _profile[last].x) return _profile[last].y;
            int i = 0;
            while (i < last - 1 && along > _profile[i + 1].x) i++;
            float u = (along - _profile[i].x) / (_profile[i + 1].x - _profile[i].x);
            // End spans reuse the boundary key as the missing neighbour.
            float y0 = _profile[Mathf.Max(0, i - 1)].y;
            float y1 = _profile[i].y;
            float y2 = _profile[i + 1].y;
            float y3 = _profile[Mathf.Min(last, i + 2)].y;
            // Catmull-Rom on the y values only, with u running 0–1 across the span. Spans of
            // different lengths are not reparameterised.
            return 0.5f * (2f * y1 + (y2 - y0) * u + (2f * y0 - 5f * y1 + 4f * y2 - y3) * u * u + (3f * y1 - y0 - 3f * y2 + y3) * u * u * u);
        }

        // ---- geometry helpers -------------------------------------------------

        static Vector2 Heading(float degrees)
        {
            // 0° is +z and 90° is +x, so positive angles turn toward +x.
            float r = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(r), Mathf.Cos(r));
        }

        // A smooth Catmull-Rom-flavored curve through the waypoints (corners pulled in slightly).
        static Vector2[] Smooth(List<Vector2> corners)
        {
            // The guide keeps both end corners and the midpoint of every leg. Each interior corner
            // is replaced by a point pulled 35 % toward its neighbours' midpoint, which softens
            // the bend.
            var guide = new List<Vector2> { corners[0] };
            for (int i = 1; i < corners.Count; i++)
            {
                guide.Add((corners[i - 1] + corners[i]) * 0.5f);
                if (i < corners.Count - 1) guide.Add(Vector2.Lerp(corners[i], (corners[i - 1] + corners[i + 1]) * 0.5f, 0.35f));
            }
            guide.Add(corners[corners.Count - 1]);

            var points = new List<Vector2>();
            for (int i = 0; i < guide.Count - 1; i++)
            {
                var p0 = guide[Mathf.Max(0, i - 1)];
                var p1 = guide[i];
                var p2 = guide[i + 1];
                var p3 = guide[Mathf.Min(guide.Count - 1, i + 2)];
                const int steps = 6;
                // Six samples per guide span. t = 0 reproduces p1 exactly, so the curve passes
                // through every guide point. Two corners give guide [start, mid, end] and 2 × 6 +
                // 1 = 13 points.
                for (int s = 0; s < steps; s++)
                {
                    float t = s / (float)steps;
                    float t2 = t * t, t3 = t2 * t;
                    points.Add(0.5f * ((2f * p1) + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3));
                }
            }
            points.Add(guide[guide.Count - 1]);
            return points.ToArray();
        }

        /// <summary>
        /// Brute-force nearest point over every segment. It returns the distance and, from the
        /// closest segment, the distance along the line and the side.
        /// </summary>
        float DistanceToLine(float x, float z, out float along, out float side)
        {
            var p = new Vector2(x, z);
            float best = float.MaxValue;
            along = 0f;
            side = 1f;
            for (int i = 1; i < _line.Length; i++)
            {
                var a = _line[i - 1];
                var seg = _line[i] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, seg) / seg.sqrMagnitude);
                var closest = a + seg * t;
                var delta = p - closest;
                float d = delta.sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    along = Mathf.Lerp(_lineAlong[i - 1], _lineAlong[i], t);
                    // The cross-product sign picks the side. For a segment heading +z, a point at
                    // +x gets +1, the same side as the perpendicular used by `SideAtAlong` and the
                    // tee offsets.
                    side = (seg.x * delta.y - seg.y * delta.x) > 0f ? -1f : 1f;
                }
            }
            return Mathf.Sqrt(best);
        }

        Vector2 PointAtAlong(float along)
        {
            // Out-of-range distances clamp to the ends of the line.
            along = Mathf.Clamp(along, 0f, _length);
            for (int i = 1; i < _line.Length; i++)
            {
                if (along <= _lineAlong[i])
                    return Vector2.Lerp(_line[i - 1], _line[i], Mathf.InverseLerp(_lineAlong[i - 1], _lineAlong[i], along));
            }
            return _line[_line.Length - 1];
        }

        Vector2 SideAtAlong(float along)
        {
            // Central difference over ±4 m. At the ends the clamp makes it one-sided.
            var dir = (PointAtAlong(along + 4f) - PointAtAlong(along - 4f)).normalized;
            return new Vector2(dir.y, -dir.x);
        }

        float SignedSide(Vector2 point)
        {
            DistanceToLine(point.x, point.y, out _, out float side);
            return side;
        }

        /// <summary>The fairway widens around the landing area and narrows toward the green.</summary>
        float HalfWidthAt(float along)
        {
            // A Gaussian flare with a scale of 70 m around the landing spot. The width runs from
            // 84 % of the half width far away to 100 % at landing.
            float flare = Mathf.Exp(-Mathf.Pow((along - _landingAlong) / 70f, 2f));
            // Over the last 95–25 m before the green centre, the fairway narrows by up to 38 %.
            float closer = 1f - 0.38f * TerrainMath.EdgeStep(_length - 95f, _length - 25f, along);
            return _fairwayHalfWidth * (0.84f + 0.16f * flare) * closer;
        }

        /// <summary>
        /// Half width times the square root of 0.25 at the start, so 50 %, rising to full width 22
        /// m in. Example: 11 m in gives √0.625 ≈ 0.79.
        /// </summary>
        float StartTaper(float along) => Mathf.Sqrt(Mathf.Clamp01((along - _fairwayStart) / 22f) * 0.75f + 0.25f);

        /// <summary>Distance to the tee in tee half-sizes — measured in the tee's own frame, so it is correct
        /// regardless of which way the hole points.</summary>
        float TeeDistance(int tee, float x, float z)
        {
            var d = new Vector2(x, z) - _teePositions[tee];
            var fwd = _teeForwards[tee];
            var side = new Vector2(fwd.y, -fwd.x);
            // Chebyshev distance in half-size units: 1 on the rectangle's border, less inside.
            return Mathf.Max(Mathf.Abs(Vector2.Dot(d, side)) / _teeHalfSize.x, Mathf.Abs(Vector2.Dot(d, fwd)) / _teeHalfSize.y);
        }

        bool InsideTee(int tee, float x, float z, float scale)
        {
            var p = _teePositions[tee];
            // The 10 m box is a quick reject. The pad's corners lie about 6.2 m from its centre,
            // so it never clips a pad at scale 1.
            return Mathf.Abs(x - p.x) < 10f && Mathf.Abs(z - p.y) < 10f && TeeDistance(tee, x, z) <= scale;
        }

        float DistanceToNearestTee(Vector2 point)
        {
            float best = float.MaxValue;
            foreach (var t in _teePositions) best = Mathf.Min(best, Vector2.Distance(point, t));
            return best;
        }

        static bool Near(Blob blob, float x, float z, float factor = 1.05f)
        {
            // A circle of the blob's `Reach` times `factor`, used only as a cheap cull before the
            // exact `Distance`.
            float reach = blob.Reach * factor;
            float dx = x - blob.Center.x, dz = z - blob.Center.y;
            return dx * dx + dz * dz <= reach * reach;
        }

        bool IsClear(Blob bunker, List<Blob> others)
        {
            var c = bunker.Center;
            float r = bunker.Reach;
            // Rejects centres within 40 m of the terrain edge or of any tee.
            if (c.x < 40 || c.y < 40 || c.x > TerrainSize - 40 || c.y > TerrainSize - 40) return false;
            if (DistanceToNearestTee(c) < 40f) return false;
            // Keeps bunkers apart from the pond and leaves a 3 m gap between any two bunkers'
            // reach circles.
            if (HasWater && Vector2.Distance(c, _water.Center) < _water.Reach * 1.35f + r) return false;
            foreach (var o in others) if (Vector2.Distance(c, o.Center) < r + o.Reach + 3f) return false;
            return true;
        }

        bool IsOpenGround(Vector2 spot)
        {
            if (spot.x < 20 || spot.y < 20 || spot.x > TerrainSize - 20 || spot.y > TerrainSize - 20) return false;
            if (HasWater && _water.Distance(spot.x, spot.y) < 1.5f) return false;
            foreach (var b in _bunkers) if (b.Distance(spot.x, spot.y) < 1.8f) return false;
            // Calls `SurfaceAt`, so it depends on `CartPath`. Trees need rough ground more than 25
            // m from every tee.
            return SurfaceAt(spot.x, spot.y) == SurfaceType.Rough && DistanceToNearestTee(spot) > 25f;
        }

        Vector2[] BuildCartPath()
        {
            // Stations every 28 m beside the fairway on the path's side, each pushed clear of the hazards.
            var stations = new List<Vector2>();
            var outward = new List<Vector2>();
            float end = _length + 8f;
            // Stations start 6 m behind the line's start and run every 28 m up to 8 m past its
            // end. Example: 400 m gives stations at −6, 22, …, 386.
            for (float s = -6f; s <= end; s += 28f)
            {
                float along = Mathf.Clamp(s, 0f, _length);
                var at = PointAtAlong(along);
                // At the start, the direction is the tee's forward vector. Elsewhere it is a ±2 m
                // central difference, replaced if it degenerates.
                var dir = along < 1f ? TeeForward : (PointAtAlong(along + 2f) - PointAtAlong(along - 2f)).normalized;
                if (dir.sqrMagnitude < 0.5f) dir = TeeForward;
                var side = new Vector2(dir.y, -dir.x) * _pathSide;
                // At least 9 m of half width, plus the path offset, plus a ±2.5 m sine wander.
                float offset = Mathf.Max(HalfWidthAt(along), 9f) + _pathOffset + 2.5f * Mathf.Sin(s * 0.021f + _noise.x);
                // `s - along` extends stations beyond either end of the line along the local
                // direction, because `along` was clamped.
                var station = at + dir * (s - along) + side * offset;
                // Each station is pushed outward 4 m at a time, up to 12 times, until clear. A
                // station still blocked after that is kept anyway.
                for (int tries = 0; tries < 12 && !PathCanPass(station); tries++) station += side * 4f;
                stations.Add(station);
                outward.Add(side);
            }

            // A smooth curve through the stations; where it still clips a hazard, nudge those stations outward and redo it.
            var path = new List<Vector2>();
            for (int pass = 0; pass < 10; pass++)
            {
                path.Clear();
                for (int i = 0; i < stations.Count - 1; i++)
                {
                    var p0 = stations[Mathf.Max(0, i - 1)];
                    var p1 = stations[i];
                    var p2 = stations[i + 1];
                    var p3 = stations[Mathf.Min(stations.Count - 1, i + 2)];
                    // Five samples per station span, so sample i belongs to span i / 5. The check
                    // below relies on that mapping.
                    for (int k = 0; k < 5; k++)
                    {
                        float t = k / 5f;
                        path.Add(0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (t * t) + (3f * p1 - p0 - 3f * p2 + p3) * (t * t * t)));
                    }
                }
                path.Add(stations[stations.Count - 1]);

                bool clear = true;
                for (int i = 0; i < path.Count; i++)
                {
                    if (PathCanPass(path[i])) continue;
                    clear = false;
                    // Both stations bounding the offending span move 3 m outward. The loop keeps
                    // checking, so one pass can move a station several times.
                    int from = Mathf.Clamp(i / 5, 0, stations.Count - 1);
                    int to = Mathf.Min(stations.Count - 1, from + 1);
                    stations[from] += outward[from] * 3f;
                    if (to != from) stations[to] += outward[to] * 3f;
                }
                // After ten passes, the last curve is returned whether or not it is clear.
                if (clear) break;
            }
            return path.ToArray();
        }

        bool PathCanPass(Vector2 point)
        {
            // Blocked inside 1.45 of the pond's size, and inside 1.7 of the green's or any
            // bunker's.
            if (HasWater && _water.Distance(point.x, point.y) < 1.45f) return false;
            if (_green.Distance(point.x, point.y) < 1.7f) return false;
            foreach (var b in _bunkers) if (b.Distance(point.x, point.y) < 1.7f) return false;
            return true;
        }

        /// <summary>The nearest point of the cart path and the distance to it. Returns false when the point is not on the
        /// path's side of the line of play within reach of it, so the far side stays pure rough.</summary>
        bool OnCartPath(float x, float z, float signedFromLine, out float distance, out Vector2 nearest)
        {
            distance = float.MaxValue;
            nearest = default;
            var path = CartPath;
            if (path == null) return false;

            // Positive only on the path's side of the line. Points within 2 m of the line, or
            // beyond the band that can hold the path, skip the segment scan.
            float side = signedFromLine * _pathSide;
            if (side < 2f || side > _fairwayHalfWidth + _pathOffset + 75f) return false;

            var p = new Vector2(x, z);
            float best = float.MaxValue;
            for (int i = 1; i < path.Length; i++)
            {
                var a = path[i - 1];
                var seg = path[i] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, seg) / seg.sqrMagnitude);
                var onSeg = a + seg * t;
                float d = (p - onSeg).sqrMagnitude;
                if (d < best) { best = d; nearest = onSeg; }
            }
            distance = Mathf.Sqrt(best);
            // True means a nearest point was found, not that the point is on the path. Callers
            // compare `distance` themselves.
            return true;
        }

        // ---- blob geometry ----------------------------------------------------

        readonly struct Blob
        {
            /// <summary>
            /// An ellipse rotated by the constructor's angle, with its outline scaled by a lobed
            /// factor. `Seed` sets the lobes' phases.
            /// </summary>
            public readonly Vector2 Center;
            public readonly float RadiusX, RadiusZ, Cos, Sin, Wobble, Seed;

            public Blob(Vector2 center, float radiusX, float radiusZ, float rotationDeg, float wobble, float seed)
            {
                Center = center;
                RadiusX = radiusX;
                RadiusZ = radiusZ;
                Cos = Mathf.Cos(rotationDeg * Mathf.Deg2Rad);
                Sin = Mathf.Sin(rotationDeg * Mathf.Deg2Rad);
                Wobble = wobble;
                Seed = seed;
            }

            /// <summary>
            /// The larger radius grown by the wobble, used as a cull radius by `Near` and for
            /// spacing tests.
            /// </summary>
            public float Reach => Mathf.Max(RadiusX, RadiusZ) * (1f + Wobble);

            /// <summary>Normalised distance: the radial distance in the blob's own frame divided by the lobed outline's
            /// extent there (1 on the outline).</summary>
            public float Distance(float x, float z)
            {
                float dx = x - Center.x, dz = z - Center.y;
                float u = (dx * Cos + dz * Sin) / RadiusX;
                float v = (-dx * Sin + dz * Cos) / RadiusZ;
                float radial = Mathf.Sqrt(u * u + v * v);
                if (Wobble <= 0f) return radial;
                float outline = Lobes(Mathf.Atan2(v, u));
                // Inside the outline the result is radial distance over the lobed extent, so
                // `PointAt(angle, s)` gives exactly s for s up to 1.
                float norm = radial / outline;
                // Outside the outline, ease back toward the plain ellipse.
                if (norm <= 1f)
                    return norm;
                // Beyond the outline, the divisor blends toward the plain ellipse. By normalised
                // 2.2 it is purely elliptical, which keeps far distances smooth.
                return radial / Mathf.Lerp(outline, 1f, Mathf.Clamp01((norm - 1f) / 1.2f));
            }

            public Vector2 PointAt(float angleRad, float scale)
            {
                // Inverse of `Distance` inside the outline. Scale 1 traces the lobed edge.
                float outline = Wobble > 0f ? Lobes(angleRad) : 1f;
                float u = Mathf.Cos(angleRad) * RadiusX * scale * outline, v = Mathf.Sin(angleRad) * RadiusZ * scale * outline;
                return Center + new Vector2(u * Cos - v * Sin, u * Sin + v * Cos);
            }

            /// <summary>
            /// Sines with 2, 3 and 5 lobes, with amplitudes summing to 1.12 × `Wobble`,
            /// phase-shifted by the seed.
            /// </summary>
            float Lobes(float angle) => 1f + Wobble * (0.55f * Mathf.Sin(2f * angle + Seed) + 0.35f * Mathf.Sin(3f * angle + Seed * 2.3f) + 0.22f * Mathf.Sin(5f * angle + Seed * 4.1f));
        }
    }
}
