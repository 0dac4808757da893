using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Core;
using UnityEngine;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// The paths a hole is crossed by: the cart paths of the course and the roads around it. This
    /// is the widest step in a planning, the slowest on its own, and the one a course shares by
    /// giving the same result to every hole of the course that lies within reach of it.
    /// </summary>
    public static class HolePlanPaths
    {
        public sealed class Ribbon
        {
            /// <summary>What this ribbon is, for a report: a cart path, a road, a drive.</summary>
            public string Name;
            /// <summary>
            /// Marks a ribbon to be surfaced as asphalt, which only roads are.
            /// </summary>
            public bool Asphalt;
            public Vector2[] Line;
            public float Width;
            public float TileLength;
            /// <summary>
            /// The height in metres the ribbon sits above the ground, so that it does not sink into
            /// the terrain.
            /// </summary>
            public float Lift;
            /// <summary>
            /// How many times the texture is laid across the ribbon; only drives use more than one.
            /// </summary>
            public int Repeats = 1;
            /// <summary>The path this one meets, cut to it rather than crossing it.</summary>
            public PathJunctions.Ribbon Cut;
            /// <summary>
            /// Whether the start or the end of the ribbon is closed with a rounded cap. Only roads and
            /// cart paths that end freely inside the terrain are capped; drives and walks are not.
            /// </summary>
            public bool RoundStart;
            public bool RoundEnd;
            public RibbonMesh Mesh;
        }

        public sealed class RibbonMesh
        {
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Vector2[] Uvs;
            public int[] Triangles;
            /// <summary>True when any vertex of the ribbon lies outside the terrain.</summary>
            public bool OffTheTerrain;
        }

        // RANK. The order in which paths that cross give way: the lower one is cut where it meets
        // the higher, so a road is laid down whole and cart paths, drives and walks are cut to it.
        private const int WalkRank = 0, DriveRank = 1, PathRank = 2, RoadRank = 3;

        /// <summary>
        /// The spacing, in metres, at which a ribbon's centre line is resampled, and the factor of a
        /// ribbon's width within which a junction slides its rings.
        /// </summary>
        private const float PavedRows = 1.25f;

        public static List<Ribbon> Plan(IHoleLayout layout, IHoleGround ground, Vector3 origin)
        {
            var stroked = new List<PathJunctions.Ribbon>();
            foreach (var path in layout.CartPaths)
                stroked.Add(new PathJunctions.Ribbon { Line = path, HalfWidth = 1.3f, Rank = PathRank });
            foreach (var defined in layout.Roads)
                stroked.Add(new PathJunctions.Ribbon { Line = defined.Line, HalfWidth = 0.5f * defined.Width, Rank = RoadRank });
            foreach (var defined in layout.Driveways)
                stroked.Add(new PathJunctions.Ribbon
                {
                    Line = defined.Line, HalfWidth = 0.5f * defined.Width,
                    // A drive narrower than two metres ranks as a walk.
                    Rank = defined.Width < 2f ? WalkRank : DriveRank
                });

            var ribbons = new List<Ribbon>();
            var drawn = 0;
            // Ends within 8 m of the terrain edge are left square, since the path is taken to run
            // on off the terrain.
            var edge = 8f;
            var size = layout.TerrainSize;
            foreach (var result in PathJunctions.Cut(stroked))
            {
                // The vertical gap between two ribbons at the same `Lift` over ground that varies
                // by almost nothing is a flat z-fight where paths cross; a fixed per-ribbon offset
                // keeps every pair apart without adding a track's worth of elevation anywhere.
                var stagger = 0.002f * (drawn++ % 5);
                var width = 2f * result.HalfWidth;
                var samples = Every(result.Line, PavedRows);
                bool Within(Vector2 at) => at.x > edge && at.y > edge && at.x < size - edge && at.y < size - edge;
                // Only an end that meets no other path and lies inside the margin is rounded.
                var roundStart = result.StartsOn == null && Within(samples[0]);
                var roundEnd = result.EndsOn == null && Within(samples[samples.Length - 1]);
                var ribbon = new Ribbon { Line = samples, Width = width, Cut = result };
                switch (result.Rank)
                {
                    case RoadRank:
                        Set(ribbon, "Road", asphalt: true, tileLength: 6f, lift: 0.05f + stagger, repeats: 1, roundStart: roundStart, roundEnd: roundEnd);
                        break;
                    case PathRank:
                        Set(ribbon, "Cart Path", asphalt: false, tileLength: 3f, lift: 0.035f + stagger, repeats: 1, roundStart: roundStart, roundEnd: roundEnd);
                        break;
                    case DriveRank:
                        // A drive repeats its texture about once every 2.75 m of width, so a 5.5 m
                        // drive gets 2 repeats and a narrow one at least 1.
                        Set(ribbon, "Drive", asphalt: false, tileLength: 3f, lift: 0.025f + stagger, repeats: Mathf.Max(1, Mathf.RoundToInt(width / 2.75f)));
                        break;
                    default:
                        Set(ribbon, "Walk", asphalt: false, tileLength: 1.5f, lift: 0.025f + stagger, repeats: 1);
                        break;
                }
                ribbons.Add(ribbon);
            }
            // Sampling one ribbon reads nothing any other has written, so the ribbons can be sampled
            // side by side. Against a terrain ground the sampling calls into a binding that may not
            // be called off the main thread, so there the loop stays where it is.
            if (ground is TerrainGround)
            {
                foreach (var one in ribbons)
                    one.Mesh = Lay(one, layout, ground, origin);
            }
            else
            {
                // Each task writes only its own index, so the list itself is never resized while
                // the tasks run.
                Parallel.For(0, ribbons.Count, HolePlanner.Options,
                    i => { ribbons[i].Mesh = Lay(ribbons[i], layout, ground, origin); });
            }
            return ribbons;
        }

        private static void Set(Ribbon ribbon, string name, bool asphalt, float tileLength,
            float lift, int repeats, bool roundStart = false, bool roundEnd = false)
        {
            ribbon.Name = name;
            ribbon.Asphalt = asphalt;
            ribbon.TileLength = tileLength;
            ribbon.Lift = lift;
            ribbon.Repeats = repeats;
            ribbon.RoundStart = roundStart;
            ribbon.RoundEnd = roundEnd;
        }

        /// <summary>
        /// The mesh of a planned ribbon, laid on the ground at its own lift and carried over water.
        /// </summary>
        public static RibbonMesh Lay(Ribbon ribbon, IHoleLayout layout, IHoleGround ground, Vector3 origin)
        {
            return Lay(ribbon.Line, ribbon.Width, ribbon.TileLength, null, ribbon.Lift, true,
                ribbon.Cut, ribbon.Repeats, ribbon.RoundStart, ribbon.RoundEnd, layout, ground, origin);
        }

        /// <summary>
        /// New points along a line at no more than `spacing` apart. The road's edges and the level it
        /// is built up to are taken at these, so a sparse bend is not cut across by the edge. Points
        /// closer than a tenth of a metre to the previous one are dropped, except the last.
        /// </summary>
        private static Vector2[] Every(Vector2[] line, float spacing)
        {
            // Assumes at least one point; an empty line would throw here.
            var result = new List<Vector2>{ line[0] };
            for (var i = 1; i < line.Length; i++)
            {
                var from = result[result.Count - 1];
                var length = Vector2.Distance(from, line[i]);
                // Near-duplicate points are skipped so a zero-length step cannot give a NaN
                // tangent; the last point is always kept so the line ends where it was drawn.
                if (length < 0.1f && i < line.Length - 1) continue;
                // For example, a 3 m step at 1.25 m spacing becomes 3 sub-steps of 1 m each.
                var steps = Mathf.Max(1, Mathf.CeilToInt(length / spacing));
                for (var part = 1; part <= steps; part++)
                    result.Add(Vector2.Lerp(from, line[i], (float)part / steps));
            }
            return result.ToArray();
        }

        /// <summary>
        /// The mesh of a ribbon of a given width laid along the ground. Where `levelAt` is given the
        /// ribbon takes that level per ring and faces straight up; otherwise it follows the ground at
        /// `lift` above it and is marked when it leaves the terrain. `cut` is the path the ribbon has
        /// been cut to, which its ends slide against; `repeats` is how many times the texture is laid
        /// across the ribbon.
        /// </summary>
        public static RibbonMesh Lay(Vector2[] centerLine, float width, float tileLength,
            Func<int, float> levelAt, float lift, bool bridgeWater,
            PathJunctions.Ribbon cut, int repeats, bool roundStart, bool roundEnd,
            IHoleLayout layout, IHoleGround ground, Vector3 origin)
        {
            if (centerLine == null || centerLine.Length < 2) return null;
            var off = false;
            var size = ground != null ? ground.Size : new Vector3(layout.TerrainSize, layout.TerrainHeight, layout.TerrainSize);
            // About one column every 0.8 m, kept between 4 and 16; a 6 m road gets 8.
            var across = Mathf.Clamp(Mathf.CeilToInt(width / 0.8f), 4, 16);
            var last = centerLine.Length - 1;
            var length = PathJunctions.LengthOf(centerLine);
            var fromStart = Slides(centerLine, width, across, cut != null ? cut.StartsOn : null, false, out var startLead);
            var fromEnd = Slides(centerLine, width, across, cut != null ? cut.EndsOn : null, true, out var endLead);

            // Each ring of the centre line has across + 1 vertices; triangle indices below rely on
            // this, so cap vertices must come after every ring.
            var vertices = new List<Vector3>(centerLine.Length * (across + 1));
            var normals = new List<Vector3>(vertices.Capacity);
            var uvs = new List<Vector2>(vertices.Capacity);
            var triangles = new List<int>(last * across * 6);

            void Vertex(Vector2 local, float t, float along, int index)
            {
                Vector3 point;
                Vector3 normal;
                if (levelAt != null)
                {
                    point = new Vector3(origin.x + local.x, origin.y + levelAt(index), origin.z + local.y);
                    normal = Vector3.up;
                }
                else
                {
                    // Tracks whether any vertex falls outside the terrain; this only applies where
                    // the ribbon follows the ground.
                    off |= local.x < 0f || local.y < 0f || local.x > size.x || local.y > size.z;
                    point = new Vector3(
                        origin.x + local.x,
                        ground.SampleHeight(local) + origin.y + lift,
                        origin.z + local.y);
                    // The normal is sampled in 0 to 1 coordinates across the terrain, hence the
                    // division by its size.
                    normal = ground.InterpolatedNormal(local.x / size.x, local.y / size.z);
                    // Over water the deck is kept a little above the water's level and faces up.
                    if (bridgeWater && layout.SurfaceAt(local.x, local.y) == SurfaceType.Water)
                    {
                        point.y = Mathf.Max(point.y, origin.y + layout.WaterLevelAt(local.x, local.y) + 0.3f);
                        normal = Vector3.up;
                    }
                }
                vertices.Add(point);
                normals.Add(normal);
                uvs.Add(new Vector2(t * repeats, along / tileLength));
            }

            // A free end of the path is closed with a half disc around the end of the centre line
            // rather than an edge that stops square across it.
            void Cap(bool end)
            {
                var centre = end ? centerLine[last] : centerLine[0];
                var along = end ? (centerLine[last] - centerLine[last - 1]).normalized : (centerLine[0] - centerLine[1]).normalized;
                var outward = end ? along : -along;
                var side = new Vector2(outward.y, -outward.x);
                var run = end ? length : 0f;
                // The cap uses at least 8 segments, or twice the column count when that is larger,
                // so wide ends stay round.
                var rings = Mathf.Max(8, 2 * across);
                var first = vertices.Count;
                Vertex(centre, 0.5f, run, end ? last : 0);
                for (var i = 0; i <= rings; i++)
                {
                    var angle = Mathf.PI * i / rings;
                    var offset = 0.5f * Mathf.Cos(angle);
                    var into = 0.5f * width * Mathf.Sin(angle);
                    Vertex(centre + side * (offset * width) + along * into, 0.5f + offset,
                        run + (end ? into : -into), end ? last : 0);
                }
                for (var i = 0; i < rings; i++)
                {
                    triangles.Add(first);
                    // The winding is flipped between the start and end caps so both face up like
                    // the strip.
                    triangles.Add(first + 1 + (end ? i + 1 : i));
                    triangles.Add(first + 1 + (end ? i : i + 1));
                }
            }

            var distance = 0f;
            for (var line = 0; line <= last; line++)
            {
                // The tangent is the line through the points either side, the range clamped at the
                // ends so a ring at one of them still has a real tangent.
                var before = centerLine[Mathf.Max(0, line - 1)];
                var after = centerLine[Mathf.Min(last, line + 1)];
                var normal = (after - before).normalized;
                var side = new Vector2(normal.y, -normal.x);
                if (line > 0) distance += Vector2.Distance(centerLine[line - 1], centerLine[line]);
                // A slide is measured per ring from each end and blended with how close it is to
                // that end, so the band is pulled back only near the path it meets.
                var head = fromStart != null ? Mathf.Clamp01(1f - distance / startLead) : 0f;
                var tail = fromEnd != null ? Mathf.Clamp01(1f - (length - distance) / endLead) : 0f;
                for (var ring = 0; ring <= across; ring++)
                {
                    var u = (float)ring / across;
                    // Tail slides push forward and head slides pull back, so both ends move away
                    // from the path they meet.
                    var slide = (tail > 0f ? fromEnd[ring] * tail : 0f) - (head > 0f ? fromStart[ring] * head : 0f);
                    Vertex(centerLine[line] + side * ((u - 0.5f) * width) + normal * slide, u, distance + slide, line);
                }
                if (line == 0) continue;
                // These are the first vertices of this ring and the one before, which works
                // because caps are added only after the loop.
                int newer = line * (across + 1), older = newer - (across + 1);
                for (var ring = 0; ring < across; ring++)
                {
                    triangles.Add(older + ring);
                    triangles.Add(newer + ring);
                    triangles.Add(older + ring + 1);
                    triangles.Add(older + ring + 1);
                    triangles.Add(newer + ring);
                    triangles.Add(newer + ring + 1);
                }
            }
            // An end that was cut to another path is never capped, even when it was asked for.
            if (roundStart && fromStart == null) Cap(false);
            if (roundEnd && fromEnd == null) Cap(true);
            return new RibbonMesh
            {
                Vertices = vertices.ToArray(),
                Normals = normals.ToArray(),
                Uvs = uvs.ToArray(),
                Triangles = triangles.ToArray(),
                OffTheTerrain = off
            };
        }

        /// <summary>
        /// How far along the path each ring of the band at the end named by `end` has to slide so as
        /// not to pass through the path `onto`, and the distance (`reach`) those slides are blended
        /// out over. A null path gives no slides, and the band keeps exactly the line it was given.
        /// Each slide is clamped to two thirds of the reach.
        /// </summary>
        private static float[] Slides(Vector2[] centerLine, float width, int across,
            PathJunctions.Ribbon onto, bool end, out float reach)
        {
            reach = 1f;
            if (onto == null) return null;
            var last = centerLine.Length - 1;
            var centre = end ? centerLine[last] : centerLine[0];
            var outward = end ? (centerLine[last] - centerLine[last - 1]).normalized : (centerLine[0] - centerLine[1]).normalized;
            // The side is mirrored at the start, since there the outward direction points backward
            // along the line.
            var side = end ? new Vector2(outward.y, -outward.x) : new Vector2(-outward.y, outward.x);
            var slide = new float[across + 1];
            var most = 0f;
            for (var ring = 0; ring <= across; ring++)
            {
                var u = (float)ring / across;
                // The search for the other path reaches 1.25 times the width plus 0.5 m.
                slide[ring] = PathJunctions.Slide(centre + side * ((u - 0.5f) * width), outward, onto, PavedRows * width + 0.5f);
                most = Mathf.Max(most, Mathf.Abs(slide[ring]));
            }
            var whole = 0.5f * PathJunctions.LengthOf(centerLine);
            // The reach is at least the width, or 1.5 times the largest slide, capped at half the
            // line's length, and never below 0.5 m. For example, width 4 and most 2 give 4.
            reach = Mathf.Max(0.5f, Mathf.Min(whole, Mathf.Max(width, 1.5f * most)));
            // A slide is at most two thirds of the reach, so a ring never slides past the point
            // where the blend ends.
            var limit = reach / 1.5f;
            for (var ring = 0; ring <= across; ring++) slide[ring] = Mathf.Clamp(slide[ring], -limit, limit);
            return slide;
        }
    }
}
