using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The buildings a survey mapped, stood up on the course: each outline raised as walls to its
    /// storeys and capped with a flat or a hipped roof, on a level floor at its highest corner,
    /// with a drive out to the nearest road, a walk to its door and a couple of yard trees. A
    /// building named as the clubhouse flies the club's flag.
    ///
    /// The plans are plain data in the survey's map metres (<see cref="PlansOf"/>, kept per survey
    /// until <see cref="Forget"/>), the meshes are worked out off the main thread
    /// (<see cref="Prepare"/>), and only <see cref="Build"/> makes scene objects.
    /// </summary>
    public static class SurveyBuildings
    {
        private const float StoreyHeight = 3.0f;
        private const float DriveReach = 80f;       // a road further than this gets no drive
        private const float DriveWidth = 3.2f;
        private const float WalkLength = 6f;
        private const float LargeFootprint = 400f;  // square metres past which a roof is flat
        private const float PadUnder = 0.02f;

        /// The flag's cloth, in vertices along and down it.
        private const int ClothColumns = 9, ClothRows = 5;
        private const float ClothLength = 1.8f, ClothDepth = 1.2f, PoleHeight = 9f;

        private static readonly object s_lock = new object();
        private static CourseSurvey s_plannedFor;
        private static int s_walls, s_roofs;
        private static List<HousePlan> s_plans;

        /// <summary>One mapped building as it will stand, in map metres.</summary>
        public sealed class HousePlan
        {
            /// <summary>The building's index among the survey's areas.</summary>
            public int area;
            /// <summary>The survey height the building stands level on.</summary>
            public float floor;
            public Vector2[] outline;
            /// <summary>From the floor to the eaves.</summary>
            public float height;
            public bool pitched;
            public bool clubhouse;
            /// <summary>The kit's wall and roof kind it takes.</summary>
            public int wall, roof;
            /// <summary>From the house to the road, or null with no road near.</summary>
            public Vector2[] drive;
            public float driveWidth;
            public Vector2[] walk;
            public Vector2[] trees;
        }

        /// <summary>A planned building's meshes, worked out ahead: x and z in map metres, y above its floor.</summary>
        public sealed class PreparedHouse
        {
            public HousePlan Plan;
            public Vector3[] Vertices;
            public Vector2[] Uvs;
            public int[] Walls;
            public int[] Roof;
        }

        /// <summary>Every building of a survey, prepared for the kit's wall and roof kinds.</summary>
        public sealed class Prepared
        {
            public CourseSurvey Survey;
            public readonly List<PreparedHouse> Houses = new List<PreparedHouse>();
        }

        /// <summary>Drops the plans kept for the last survey, so the next course plans afresh.</summary>
        public static void Forget()
        {
            lock (s_lock)
            {
                s_plannedFor = null;
                s_plans = null;
            }
        }

        /// <summary>The survey's buildings, each given one of the wall and roof kinds.</summary>
        public static List<HousePlan> PlansOf(CourseSurvey survey, int wallKinds, int roofKinds)
        {
            if (survey == null || survey.areas == null) return new List<HousePlan>();
            lock (s_lock)
            {
                if (ReferenceEquals(s_plannedFor, survey) && s_walls == wallKinds && s_roofs == roofKinds) return s_plans;
            }
            var roads = new List<Vector2[]>();
            if (survey.lines != null)
                foreach (var line in survey.lines)
                    if (line != null && line.kind == SurveyLineKind.Road) roads.Add(Points(line.points));

            var plans = new List<HousePlan>();
            for (int a = 0; a < survey.areas.Count; a++)
            {
                var area = survey.areas[a];
                if (area == null || area.kind != SurveyAreaKind.Building) continue;
                var ring = Points(area.outline);
                if (ring.Length < 3) continue;
                float floor = float.MinValue;
                foreach (var p in ring) floor = Mathf.Max(floor, SurveyedHoleLayout.SurveyHeightAt(survey, p.x, p.y));
                float footprint = Mathf.Abs(PolygonTriangulator.SignedArea(ring));
                float storeys = (float)Math.Max(1.0, area.levels ?? 1.0);
                uint hash = TreePalette.Hash((uint)a, 0xB1u);
                var plan = new HousePlan
                {
                    area = a,
                    floor = floor,
                    outline = ring,
                    height = area.height > 0 ? (float)area.height : storeys * StoreyHeight,
                    pitched = area.roofShape != null ? area.roofShape != "flat" : footprint < LargeFootprint,
                    clubhouse = Named(area.name, "club") || string.Equals(area.use, "clubhouse", StringComparison.OrdinalIgnoreCase),
                    wall = (int)(hash % (uint)Math.Max(1, wallKinds)),
                    roof = (int)(TreePalette.Hash(hash, 2u) % (uint)Math.Max(1, roofKinds)),
                };
                Grounds(plan, roads, hash, footprint);
                plans.Add(plan);
            }
            lock (s_lock)
            {
                s_plannedFor = survey;
                s_walls = wallKinds;
                s_roofs = roofKinds;
                s_plans = plans;
            }
            return plans;
        }

        /// <summary>The meshes of every building of a survey; any thread.</summary>
        public static Prepared Prepare(CourseSurvey survey, int wallKinds, int roofKinds)
        {
            var prepared = new Prepared { Survey = survey };
            foreach (var plan in PlansOf(survey, wallKinds, roofKinds)) prepared.Houses.Add(Shape(plan));
            return prepared;
        }

        /// <summary>
        /// Stands the buildings on the hole's ground under the parent, the terrain at the origin;
        /// a building wholly off the hole's ground is left out.
        /// </summary>
        public static void Build(SurveyedHoleLayout layout, CourseKit kit, Transform parent, Vector3 origin, Prepared prepared)
        {
            if (layout == null || kit == null || parent == null) return;
            if (prepared == null || !ReferenceEquals(prepared.Survey, layout.SurveyData))
                prepared = Prepare(layout.SurveyData, kit.buildingWalls.Length, kit.buildingRoofs.Length);
            var holder = new GameObject("Buildings").transform;
            holder.SetParent(parent, false);
            float size = layout.TerrainSize;
            foreach (var house in prepared.Houses)
            {
                var local = new Vector3[house.Vertices.Length];
                float lowest = float.MaxValue, highest = float.MinValue, baseHeight = float.MinValue;
                for (int i = 0; i < local.Length; i++)
                {
                    layout.Frame.ToLocal(house.Vertices[i].x, house.Vertices[i].z, out double x, out double z);
                    local[i] = new Vector3((float)x, house.Vertices[i].y, (float)z);
                    lowest = Mathf.Min(lowest, Mathf.Min(local[i].x, local[i].z));
                    highest = Mathf.Max(highest, Mathf.Max(local[i].x, local[i].z));
                    // The pad is level, so its height anywhere under the walls is the floor.
                    if (house.Vertices[i].y == 0f) baseHeight = Mathf.Max(baseHeight, layout.HeightAt(local[i].x, local[i].z));
                }
                if (highest < 0f || lowest > size) continue;
                for (int i = 0; i < local.Length; i++) local[i] += origin + Vector3.up * (baseHeight + PadUnder);

                var mesh = new UnityEngine.Mesh { name = "Building " + house.Plan.area, subMeshCount = 2 };
                mesh.SetVertices(local);
                mesh.SetUVs(0, house.Uvs);
                mesh.SetTriangles(house.Walls, 0);
                mesh.SetTriangles(house.Roof, 1);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                var go = new GameObject("Building " + house.Plan.area);
                go.transform.SetParent(holder, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                Material wall = kit.buildingWalls.Length > 0 ? kit.buildingWalls[house.Plan.wall % kit.buildingWalls.Length] : null;
                Material roof = kit.buildingRoofs.Length > 0 ? kit.buildingRoofs[house.Plan.roof % kit.buildingRoofs.Length] : wall;
                renderer.sharedMaterials = new[] { wall != null ? HouseDetails.MaterialFrom(wall) : null, roof };
                if (house.Plan.clubhouse) Flag(go.transform, local, house.Plan.height, kit);
            }
        }

        /// <summary>
        /// The flag's cloth for a droop, from limp (0) to flying straight out (1): rows down from
        /// the pole's top, columns out from the pole, in the flag's own frame (x out, y up).
        /// </summary>
        public static void FlagCloth(float hang, List<Vector3> corners)
        {
            corners.Clear();
            // The angle the cloth stands out from hanging straight down.
            float lift = Mathf.Lerp(0.12f, 1.48f, Mathf.Clamp01(hang));
            for (int row = 0; row < ClothRows; row++)
                for (int column = 0; column < ClothColumns; column++)
                {
                    float along = ClothLength * column / (ClothColumns - 1);
                    float down = ClothDepth * row / (ClothRows - 1);
                    // A ripple that grows toward the fly end and with the wind.
                    float ripple = 0.07f * hang * along * Mathf.Sin(along * 4.2f + row * 0.3f);
                    corners.Add(new Vector3(along * Mathf.Sin(lift), -down - along * Mathf.Cos(lift), ripple));
                }
        }

        private static void Flag(Transform building, Vector3[] walls, float eaves, CourseKit kit)
        {
            // The pole stands at the building's first corner, above the eaves.
            Vector3 foot = walls[0] + Vector3.up * eaves;
            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name = "Flagpole";
            pole.transform.SetParent(building, false);
            pole.transform.position = foot + Vector3.up * PoleHeight * 0.5f;
            pole.transform.localScale = new Vector3(0.08f, PoleHeight * 0.5f, 0.08f);

            var cloth = new List<Vector3>();
            FlagCloth(0f, cloth);
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            Rect r = HouseDetails.ClubFlag;
            for (int row = 0; row < ClothRows; row++)
                for (int column = 0; column < ClothColumns; column++)
                {
                    uvs.Add(new Vector2(Mathf.Lerp(r.xMin, r.xMax, column / (float)(ClothColumns - 1)),
                                        Mathf.Lerp(r.yMax, r.yMin, row / (float)(ClothRows - 1))));
                    if (row + 1 < ClothRows && column + 1 < ClothColumns)
                    {
                        int a = row * ClothColumns + column;
                        // Both faces, so the cloth shows from either side.
                        triangles.AddRange(new[] { a, a + 1, a + ClothColumns, a + 1, a + ClothColumns + 1, a + ClothColumns });
                        triangles.AddRange(new[] { a, a + ClothColumns, a + 1, a + 1, a + ClothColumns, a + ClothColumns + 1 });
                    }
                }
            var mesh = new UnityEngine.Mesh { name = "Club Flag" };
            mesh.SetVertices(cloth);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            var flag = new GameObject("Club Flag");
            flag.transform.SetParent(building, false);
            flag.transform.position = foot + Vector3.up * PoleHeight;
            flag.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = flag.AddComponent<MeshRenderer>();
            if (kit.buildingWalls.Length > 0 && kit.buildingWalls[0] != null) renderer.sharedMaterial = HouseDetails.MaterialFrom(kit.buildingWalls[0]);
            flag.AddComponent<ClubhouseFlag>();
        }

        /// <summary>The drive to the nearest road, the walk to the door, and the yard trees.</summary>
        private static void Grounds(HousePlan plan, List<Vector2[]> roads, uint hash, float footprint)
        {
            Vector2 centre = Vector2.zero;
            foreach (var p in plan.outline) centre += p;
            centre /= plan.outline.Length;
            Vector2 road = default;
            float best = DriveReach;
            foreach (var line in roads)
                for (int i = 0; i + 1 < line.Length; i++)
                {
                    Vector2 near = Nearest(centre, line[i], line[i + 1]);
                    float d = Vector2.Distance(centre, near);
                    if (d < best) { best = d; road = near; }
                }
            // The door is the middle of the wall that faces the road, or the first wall with none.
            Vector2 door = (plan.outline[0] + plan.outline[1]) * 0.5f;
            Vector2 away = (door - centre).normalized;
            if (best < DriveReach)
            {
                float doorBest = float.MaxValue;
                for (int i = 0; i < plan.outline.Length; i++)
                {
                    Vector2 middle = (plan.outline[i] + plan.outline[(i + 1) % plan.outline.Length]) * 0.5f;
                    float d = Vector2.Distance(middle, road);
                    if (d < doorBest) { doorBest = d; door = middle; }
                }
                away = (road - centre).normalized;
                plan.drive = new[] { door + away * 1.5f, road };
                plan.driveWidth = DriveWidth;
            }
            plan.walk = new[] { door, door + away * WalkLength };
            if (footprint < LargeFootprint && !plan.clubhouse)
            {
                // Two trees behind the house, on the side away from its door.
                Vector2 side = new Vector2(-away.y, away.x);
                float back = Mathf.Sqrt(footprint) * 0.5f + 6f;
                plan.trees = new[]
                {
                    centre - away * back + side * (3f + 4f * TreePalette.Unit(hash, 1)),
                    centre - away * back - side * (3f + 4f * TreePalette.Unit(hash, 2)),
                };
            }
        }

        /// <summary>Walls round the outline and a roof over it: hipped up to a ridge point when pitched, flat otherwise.</summary>
        private static PreparedHouse Shape(HousePlan plan)
        {
            // Wound one way whichever way the survey drew the ring, so every wall faces out.
            var ring = (Vector2[])plan.outline.Clone();
            if (PolygonTriangulator.SignedArea(ring) > 0f) Array.Reverse(ring);
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var walls = new List<int>();
            var roof = new List<int>();
            Rect face = plan.height > StoreyHeight * 1.5f ? HouseDetails.Concrete : HouseDetails.Brick;
            for (int i = 0; i < ring.Length; i++)
            {
                Vector2 a = ring[i], b = ring[(i + 1) % ring.Length];
                int first = vertices.Count;
                vertices.Add(new Vector3(a.x, 0f, a.y));
                vertices.Add(new Vector3(b.x, 0f, b.y));
                vertices.Add(new Vector3(b.x, plan.height, b.y));
                vertices.Add(new Vector3(a.x, plan.height, a.y));
                uvs.Add(new Vector2(face.xMin, face.yMin)); uvs.Add(new Vector2(face.xMax, face.yMin));
                uvs.Add(new Vector2(face.xMax, face.yMax)); uvs.Add(new Vector2(face.xMin, face.yMax));
                walls.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }

            int eaves = vertices.Count;
            Vector2 centre = Vector2.zero;
            float reach = float.MaxValue;
            foreach (var p in ring) centre += p;
            centre /= ring.Length;
            foreach (var p in ring)
            {
                vertices.Add(new Vector3(p.x, plan.height, p.y));
                uvs.Add(new Vector2(HouseDetails.Gravel.center.x, HouseDetails.Gravel.center.y));
                reach = Mathf.Min(reach, Vector2.Distance(p, centre));
            }
            if (plan.pitched)
            {
                int ridge = vertices.Count;
                vertices.Add(new Vector3(centre.x, plan.height + 0.6f * reach, centre.y));
                uvs.Add(new Vector2(HouseDetails.Gravel.center.x, HouseDetails.Gravel.center.y));
                for (int i = 0; i < ring.Length; i++)
                {
                    int a = eaves + i, b = eaves + (i + 1) % ring.Length;
                    roof.AddRange(new[] { a, ridge, b });
                }
            }
            else
            {
                foreach (int index in PolygonTriangulator.Triangulate(ring)) roof.Add(eaves + index);
            }
            return new PreparedHouse { Plan = plan, Vertices = vertices.ToArray(), Uvs = uvs.ToArray(), Walls = walls.ToArray(), Roof = roof.ToArray() };
        }

        private static Vector2[] Points(string text)
        {
            double[] pairs = SurveyPoints.Parse(text);
            var points = new Vector2[pairs.Length / 2];
            for (int i = 0; i < points.Length; i++) points[i] = new Vector2((float)pairs[2 * i], (float)pairs[2 * i + 1]);
            return points;
        }

        private static Vector2 Nearest(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }

        private static bool Named(string name, string word) =>
            name != null && name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
