using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// The drill course is furnished, and this is the dressing: scoring rings around the cup in
    /// blocks, distance lines across the fairway, a gate across the fairway, and the
    /// footprints a ladder works down. One merged mesh per piece, laid on top of the terrain
    /// and owned by the built hole, so the next rebuild carries it away. A drill that
    /// needs a piece the pack doesn't carry (the stake is optional) skips that and keeps the
    /// rest.
    /// </summary>
    public static class DrillDressing
    {
        /// <summary>The rings' points, farthest out first.</summary>
        public static readonly int[] RingPoints = { 75, 50, 25 };

        public static readonly Color Gold = new Color(0.94f, 0.78f, 0.47f);

        /// <summary>How far the paint is laid above the terrain.</summary>
        public const float Lift = 0.02f;

        /// <summary>A ladder rung's mark, in metres -- a little coin.</summary>
        public const float MarkDiameter = 0.06f;

        private const float MarkLift = 0.005f;
        private const int MarkSegments = 16;

        /// <summary>The first distance line, in the unit chosen.</summary>
        public const int FirstLine = 200;

        /// <summary>The last distance line, in the unit chosen.</summary>
        public const int LastLine = 350;

        /// <summary>The spacing between distance lines, in the unit chosen.</summary>
        public const int LineEvery = 25;

        /// <summary>Where the gate stands along the line of play, in the unit chosen.</summary>
        public const int GateAt = 230;

        private const float LineWidth = 0.3f;
        private const float WideLineWidth = 0.45f;
        private const float LineSweepDeg = 80f;
        private const int RingSegments = 96;
        private const float RingStepMeters = 1f;
        private const float LineStepMeters = 0.5f;

        /// <summary>Half the gate's width: fifteen yards.</summary>
        public static readonly float GateHalfWidthMeters = (float)UnitConversion.YardsToMeters(15);

        private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// A ring's radius: a distance, turned into the paper the player sees. What the confidence band is
        /// sized with, so the two always agree about how big a ring is.
        /// </summary>
        public static float RingRadius(double distanceMeters, int points) =>
            (float)(Math.Max(0, distanceMeters) * (0.01d + (1d - points / 100d) * (0.18d + 0.01d)));

        /// <summary>A paint band's width: a thin ink line on the paper, however long the hole is.</summary>
        public static float RingWidth(double distanceMeters) => Mathf.Max(0.1f, 0.0035f * (float)distanceMeters);

        /// <summary>Which layouts this is furniture for at all.</summary>
        public static bool Furnishes(DrillKind kind) =>
            kind == DrillKind.ApproachChallenge ||
            kind == DrillKind.WedgeMatrix || kind == DrillKind.UpAndDown || kind == DrillKind.FairwayFinder;

        /// <summary>
        /// Paints <paramref name="layout"/>'s drill. The marks lie on top of the terrain; the lines
        /// only on the fairway, so a line stops where the fairway does, and the stakes -- being objects,
        /// not paper -- stand across the line of play.
        /// </summary>
        public static GameObject Build(
            BuiltHole hole, IHoleLayout layout, DrillKind kind, DrillStation station, Vector2 drop,
            IReadOnlyList<Vector2> rungs, DistanceUnit unit, Material paint, CourseKit kit = null)
        {
            // Without these the pieces have nowhere to parent, no terrain to sit on or nothing to
            // paint with, so nothing is built. The stake kit stays optional and is checked only by
            // the gate.
            if (hole == null || hole.Root == null || hole.Terrain == null || layout == null || station == null || paint == null)
                return null;

            switch (kind)
            {
                case DrillKind.ApproachChallenge:
                    return ScoringRings(hole, layout, station, paint);

                case DrillKind.WedgeMatrix:
                    return DistanceLines(hole, layout, drop, unit, paint);

                case DrillKind.UpAndDown:
                    return LadderMarks(hole, rungs, paint);

                case DrillKind.FairwayFinder:
                    return FairwayGate(hole, layout, drop, unit, kit);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Retires a piece, for good: destroys the ink, so a hole painted and replaced -- and one that never
        /// rebuilds at all -- hands the memory back.
        /// </summary>
        public static void Remove(GameObject furniture)
        {
            if (furniture == null) return;
            // Includes inactive children, so a hidden piece still frees its meshes.
            foreach (var filter in furniture.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only meshes made by Paintwork carry the "Drill " prefix, so this name test is
                // what keeps stake meshes from the shared asset out of the destroy.
                if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("Drill ", StringComparison.Ordinal))
                    UnityEngine.Object.Destroy(filter.sharedMesh);
            }
            // The stake is an instance, owned by the game's own asset; its meshes are not ours to destroy.
            UnityEngine.Object.Destroy(furniture);
        }

        /// <summary>Blocks of rings around the pin, left out over sand and water.</summary>
        private static GameObject ScoringRings(BuiltHole hole, IHoleLayout layout, DrillStation station, Material paint)
        {
            double distance = station.DistanceMeters;
            // A zero or negative distance gives every ring a radius of 0, so nothing is drawn.
            if (distance <= 0) return null;
            var root = NewRoot(hole, "Scoring Rings");
            Vector2 cup = layout.Pin;

            float halfWidth = 0.5f * RingWidth(distance);
            var gold = new MaterialPropertyBlock();
            gold.SetColor(s_baseColor, Gold);

            for (int ring = 0; ring < RingPoints.Length; ring++)
            {
                int points = RingPoints[ring];
                float radius = RingRadius(distance, points);

                // At least 96 segments, and more on big rings to keep each chord near a metre.
                // Worked: a 20 m ring gives ceil(125.7) = 126.
                int count = Mathf.Max(RingSegments, Mathf.CeilToInt(2 * Mathf.PI * radius / RingStepMeters));
                float step = 2f * Mathf.PI / count;

                var band = new Paintwork(hole.Terrain);
                // Step count goes to count, so at(count) lands back on the start angle and closes
                // the ring.
                band.Band(count,
                    k => cup + Radial(k * step) * radius,
                    k => Radial(k * step),
                    halfWidth, Lift,
                    at => !IsHazard(layout.SurfaceAt(at.x, at.y)));

                var mark = band.Place(hole, root.transform, "Ring " + points, paint);
                // Only the first ring in RingPoints (75 points) is tinted gold. A ring that lost
                // every step to hazards returns null and is skipped.
                if (mark != null && ring == 0) mark.SetPropertyBlock(gold);
            }
            return root;
        }

        /// <summary>Distance lines on the fairway, one per step in the unit chosen, wider every fifty.</summary>
        private static GameObject DistanceLines(BuiltHole hole, IHoleLayout layout, Vector2 tee, DistanceUnit unit, Material paint)
        {
            Vector2 toPin = layout.Pin - tee;
            // A tee within a metre of the pin gives no usable bearing to aim the arcs by.
            if (toPin.sqrMagnitude < 1f) return null;
            float toward = Mathf.Atan2(toPin.y, toPin.x);
            // This is the half-angle, so each arc sweeps 160 degrees, centred on the pin's
            // bearing.
            float halfArc = LineSweepDeg * Mathf.Deg2Rad;

            var lines = new Paintwork(hole.Terrain);
            for (int number = FirstLine; number <= LastLine; number += LineEvery)
            {
                float radius = (float)UnitConversion.ToMeters(unit, number);
                // With the 200 to 350 step 25 range, 200, 250, 300 and 350 are wide, and 225, 275
                // and 325 are thin.
                float halfWidth = 0.5f * (number % 50 == 0 ? WideLineWidth : LineWidth);

                // Aims for half-metre chords with a floor of 64. Worked: a 182.88 m radius (200
                // yards) gives ceil(2 × 1.396 × 182.88 / 0.5) = 1022.
                int count = Mathf.Max(64, Mathf.CeilToInt(2f * halfArc * radius / LineStepMeters));
                float step = 2f * halfArc / count;
                float start = toward - halfArc;

                lines.Band(count,
                    k => tee + Radial(start + k * step) * radius,
                    k => Radial(start + k * step),
                    halfWidth, Lift,
                    at => layout.SurfaceAt(at.x, at.y) == SurfaceType.Fairway);
            }

            // Every line can fall off the fairway, and then no root is made at all.
            if (lines.IsEmpty) return null;
            var root = NewRoot(hole, "Distance Lines");
            // All seven arcs share one Paintwork, so they become a single mesh.
            lines.Place(hole, root.transform, "Lines", paint);
            return root;
        }

        /// <summary>Two stakes straddling the fairway, in the boundary stakes' paint and scale.</summary>
        private static GameObject FairwayGate(BuiltHole hole, IHoleLayout layout, Vector2 tee, DistanceUnit unit, CourseKit kit)
        {
            // Both the kit and its stake prefab are optional, so a pack without them gets no gate
            // and no error.
            if (kit == null || kit.hazardStake == null) return null;
            if (!DrillDrops.Along(layout.LineOfPlay, tee,
                    UnitConversion.ToMeters(unit, GateAt), out Vector2 at, out Vector2 ahead))
                return null;

            // Ahead turned a quarter turn clockwise. The two side signs put one stake on each side
            // at the same distance.
            Vector2 across = new Vector2(ahead.y, -ahead.x);
            Vector3 forward = new Vector3(ahead.x, 0f, ahead.y);

            var paint = new MaterialPropertyBlock();
            paint.SetColor(s_baseColor, RuntimeHoleBuilder.OutOfBoundsStakeColor);

            var root = NewRoot(hole, "Fairway Gate");
            foreach (float side in new[] { -1f, 1f })
            {
                Vector2 point = at + across * (side * GateHalfWidthMeters);
                var stake = UnityEngine.Object.Instantiate(kit.hazardStake,
                    RuntimeHoleBuilder.OnTerrain(hole.Terrain, point, 0f), Quaternion.LookRotation(forward, Vector3.up), root.transform);
                stake.name = "Gate Stake";
                // Multiplies the prefab's own scale rather than replacing it.
                stake.transform.localScale = Vector3.Scale(stake.transform.localScale, RuntimeHoleBuilder.OutOfBoundsStakeScale);
                // The stakes keep no colliders, so the gate is visual only.
                foreach (var collider in stake.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(collider);
                // Per-renderer blocks tint the instance without touching the shared material.
                foreach (var renderer in stake.GetComponentsInChildren<Renderer>(true)) renderer.SetPropertyBlock(paint);
            }
            return root;
        }

        /// <summary>Painted discs in the turf where a ladder's rungs stand.</summary>
        private static GameObject LadderMarks(BuiltHole hole, IReadOnlyList<Vector2> rungs, Material paint)
        {
            if (rungs == null || rungs.Count == 0) return null;

            var marks = new Paintwork(hole.Terrain);
            // Each rung adds 17 vertices (hub plus 16 rim) to the one mesh.
            foreach (Vector2 rung in rungs) marks.Disc(rung, 0.5f * MarkDiameter, MarkSegments, MarkLift);

            var root = NewRoot(hole, "Ladder Marks");
            marks.Place(hole, root.transform, "Marks", paint);
            return root;
        }

        private static GameObject NewRoot(BuiltHole hole, string name)
        {
            var root = new GameObject("Drill Furniture (" + name + ")");
            // Parented under the hole root, so destroying the hole takes the pieces with it.
            root.transform.SetParent(hole.Root.transform, worldPositionStays: true);
            return root;
        }

        private static Vector2 Radial(float angle) => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

        private static bool IsHazard(SurfaceType surface) => surface == SurfaceType.Bunker || surface == SurfaceType.Water;

        // ------------------------------------------------------------------

        /// <summary>
        /// Paper laid flat on a <see cref="Terrain"/>: bands and discs, lifted by the caller's amount
        /// and merged into one mesh.
        /// </summary>
        private sealed class Paintwork
        {
            private readonly Terrain _terrain;
            private readonly Vector3 _size;
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<int> _triangles = new List<int>();

            public Paintwork(Terrain terrain)
            {
                _terrain = terrain;
                _size = terrain.terrainData.size;
            }

            public bool IsEmpty => _triangles.Count == 0;

            /// <summary>
            /// A band laid along a curve: <paramref name="at"/> points along it, <paramref name="across"/>
            /// points out of it. A step whose midpoint fails <paramref name="keep"/> is left out, so
            /// the paper ends at a bunker's lip or the water's edge.
            /// </summary>
            public void Band(int count, Func<int, Vector2> at, Func<int, Vector2> across, float halfWidth, float lift, Func<Vector2, bool> keep)
            {
                int left = -1;
                Vector2 previous = at(0);
                for (int i = 0; i < count; i++)
                {
                    Vector2 here = at(i + 1);
                    // A failed step resets left, so the next kept step starts a fresh edge pair.
                    // Without the reset the strip would bridge the gap with one stretched quad.
                    if (!keep(0.5f * (previous + here)))
                    {
                        left = -1;
                        previous = here;
                        continue;
                    }
                    // Consecutive kept steps share their edge pair, so a continuous stretch costs
                    // two vertices per step.
                    if (left < 0) left = Pair(previous, across(i), halfWidth, lift);
                    int right = Pair(here, across(i + 1), halfWidth, lift);
                    Triangle(left, right, left + 1);
                    Triangle(left + 1, right, right + 1);
                    left = right;
                    previous = here;
                }
            }

            /// <summary>A flat coin of paint.</summary>
            public void Disc(Vector2 center, float radius, int segments, float lift)
            {
                int hub = Vertex(center, lift);
                // The first rim vertex sits right after the hub.
                int rim = _vertices.Count;
                for (int i = 0; i < segments; i++)
                    Vertex(center + Radial(2f * Mathf.PI * i / segments) * radius, lift);
                for (int i = 0; i < segments; i++)
                    Triangle(hub, rim + i, rim + (i + 1) % segments);
            }

            public MeshRenderer Place(BuiltHole hole, Transform parent, string name, Material paint)
            {
                if (IsEmpty) return null;
                var mesh = new Mesh { name = "Drill " + name };
                // 16-bit indices stop at 65535 vertices, so long arcs switch to 32-bit. Worked:
                // 1022 steps per arc across seven arcs can reach about 14,000 vertices.
                if (_vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(_vertices);
                mesh.SetNormals(_normals);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
                // The hole takes the mesh, so a rebuild disposes it even if Remove is never
                // called.
                hole.Own(mesh);
                var go = new GameObject(name);
                go.transform.SetParent(parent, worldPositionStays: true);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = paint;
                // Paint lying 2 cm above the turf would throw a visible shadow, so casting is off.
                // Receiving stays on so the paint darkens with the ground.
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = true;
                return renderer;
            }

            private int Pair(Vector2 center, Vector2 across, float halfWidth, float lift)
            {
                int left = Vertex(center - across * halfWidth, lift);
                Vertex(center + across * halfWidth, lift);
                return left;
            }

            private int Vertex(Vector2 local, float lift)
            {
                _vertices.Add(RuntimeHoleBuilder.OnTerrain(_terrain, local, lift));
                // GetInterpolatedNormal takes 0..1 coordinates across the terrain, so the
                // terrain-local metres are divided by its size.
                _normals.Add(_terrain.terrainData.GetInterpolatedNormal(local.x / _size.x, local.y / _size.z));
                return _vertices.Count - 1;
            }

            private void Triangle(int a, int b, int c)
            {
                // The winding is flipped so every face points up. That makes the sign of the
                // across vector and the order of the pair irrelevant.
                var normal = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                _triangles.Add(a);
                if (normal.y >= 0f) { _triangles.Add(b); _triangles.Add(c); }
                else { _triangles.Add(c); _triangles.Add(b); }
            }
        }
    }
}
