using System;
using System.Collections.Generic;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The ground under a wood, derived from the trees themselves.
    ///
    /// This class reads the finished hole: every tree left standing, where it is and
    /// how wide its crown, and from that how much ground around it carries litter.
    ///
    /// No world object of its own and no Update. The meshes are the cost, one quad per
    /// 1 m cell, paid once at course build. The planning step uses plain values only,
    /// so it can run away from the main thread.
    /// </summary>
    public static class ForestFloor
    {
        /// <summary>Vertex spacing, and the resolution of the cover map.</summary>
        public const float Cell = 1f;

        /// <summary>
        /// Side of one patch, in metres. Patches are culled one at a time.
        /// </summary>
        public const float Tile = 128f;

        /// <summary>
        /// How far a tree's cover reaches, as a multiple of its crown radius.
        /// </summary>
        public const float Reach = 1.25f;

        /// <summary>
        /// How far above the ground the litter floats, in metres.
        /// </summary>
        private const float Lift = 0.015f;

        /// <summary>A cell whose four corners all fall below this is left out.</summary>
        private const float MinCover = 0.01f;

        /// <summary>
        /// The crown radius used when the prefab carries no TreeCollisionShape.
        /// </summary>
        private const float DefaultCrown = 3.5f;

        /// <summary>Which floor a species carries. None is no wood.</summary>
        public enum Kind
        {
            None,
            Needles,
            Leaves,
        }

        /// <summary>
        /// Which floor a tree's measured density places it under: 1.15 and above reads
        /// as conifers, 0.9 and above as broadleaves, anything lower as no wood.
        /// </summary>
        public static Kind KindOf(float density)
        {
            // Thresholds are checked from the top down, so a density of 1.2 gives Needles even
            // though it also clears 0.9; a density of 0.5 gives None.
            return density >= 1.15f ? Kind.Needles : density >= 0.9f ? Kind.Leaves : Kind.None;
        }

        /// <summary>
        /// A surface that keeps the litter. Everywhere else it is cleared.
        /// </summary>
        public static bool Wild(SurfaceType surface)
        {
            return surface == SurfaceType.Rough || surface == SurfaceType.Native;
        }

        /// <summary>
        /// Cover from one tree at a distance it reaches. Full out to 55% of the
        /// reach, gone at 100%, eased between the two.
        /// </summary>
        /// <param name="ragged">0 shrinks the reach, 1 widens it.</param>
        public static float Cover(float distance, float crown, float ragged)
        {
            // Noise of 0 scales the reach by 0.8 and noise of 1 by 1.2. A 4 m crown at 0.5 reaches
            // 4 × 1.25 × 1.0 = 5 m.
            var reach = crown * Reach * Mathf.Lerp(0.8f, 1.2f, Mathf.Clamp01(ragged));
            // A zero or negative crown gives no reach, and dividing by it would produce infinity
            // or NaN, so it returns no cover.
            if (reach <= 0f)
            {
                return 0f;
            }

            // At a reach of 5 m, cover stays 1 out to 2.75 m and falls to 0 at 5 m. Anything
            // farther also clamps to 0.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, distance / reach));
        }

        /// <summary>
        /// The trees that carry a floor, as plain values.
        ///
        /// Unity engine objects may not be touched from a job, so the instances are
        /// copied out on the main thread and everything afterwards uses these.
        /// </summary>
        public struct Tree
        {
            /// <summary>Ground position, metres, X then Z.</summary>
            public Vector2 At;

            /// <summary>Crown radius, metres.</summary>
            public float Crown;

            public Kind Kind;
        }

        /// <summary>
        /// Rasterises the trees into one cover map per floor. Keeps the maximum
        /// rather than adding, so overlapping crowns never exceed full cover.
        /// Cells on a surface that is not wild, or inside a building, are cleared.
        /// </summary>
        public static void Covers(IHoleLayout layout, IReadOnlyList<Tree> trees, int count,
            float[] needles, float[] leaves)
        {
            // This gathering radius of 1.5 crowns sits above the widest Cover reach, 1.25 × 1.2 =
            // 1.5, so no cell that could still get cover is skipped.
            var spread = 1.5f;
            foreach (var tree in trees)
            {
                // Trees of kind None have no map, and so leave no litter.
                var map = tree.Kind == Kind.Needles ? needles :
                    tree.Kind == Kind.Leaves ? leaves : null;
                if (map == null || tree.Crown <= 0f)
                {
                    continue;
                }

                var reach = tree.Crown * spread;
                // Tree positions are taken as metres from the map's origin corner. The box is
                // clamped to 0..count-1, so a tree near or past an edge only fills the cells
                // inside the map.
                var x0 = Mathf.Max(0, Mathf.FloorToInt((tree.At.x - reach) / Cell));
                var x1 = Mathf.Min(count - 1, Mathf.CeilToInt((tree.At.x + reach) / Cell));
                var z0 = Mathf.Max(0, Mathf.FloorToInt((tree.At.y - reach) / Cell));
                var z1 = Mathf.Min(count - 1, Mathf.CeilToInt((tree.At.y + reach) / Cell));

                for (var z = z0; z <= z1; z++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        var wx = x * Cell;
                        var wz = z * Cell;
                        var distance = Vector2.Distance(tree.At, new Vector2(wx, wz));
                        if (distance > reach)
                        {
                            continue;
                        }

                        // The noise depends only on the cell's world position, so overlapping
                        // trees give the same raggedness at a shared cell. The edge therefore
                        // stays continuous and does not flicker from tree to tree.
                        var ragged = Mathf.PerlinNoise(wx * 0.23f + 11.3f, wz * 0.23f + 5.7f);
                        var v = Cover(distance, tree.Crown, ragged);
                        var i = z * count + x;
                        // Taking the maximum makes the result the same in any tree order and keeps
                        // cover at 1 or below.
                        if (v > map[i])
                        {
                            map[i] = v;
                        }
                    }
                }
            }

            // The clearing runs after all trees are in, so each cell asks the layout once rather
            // than once per tree. Cells with no cover skip the query altogether.
            for (var z = 0; z < count; z++)
            {
                for (var x = 0; x < count; x++)
                {
                    var i = z * count + x;
                    if (needles[i] <= 0f && leaves[i] <= 0f)
                    {
                        continue;
                    }

                    if (!Wild(layout.SurfaceAt(x * Cell, z * Cell)) || layout.InBuilding(x * Cell, z * Cell))
                    {
                        needles[i] = leaves[i] = 0f;
                    }
                }
            }
        }

        /// <summary>Builds the plain-value form of the terrain's tree instances.</summary>
        public static List<Tree> TreesOf(TreeInstance[] instances, Vector3 size, float[] crowns, Kind[] kinds)
        {
            // The list may come back shorter than the instances, because bad prototype indices are
            // dropped.
            var result = new List<Tree>(instances != null ? instances.Length : 0);
            if (instances == null || crowns == null || kinds == null)
            {
                return result;
            }

            foreach (var instance in instances)
            {
                // An index outside either table is skipped instead of throwing, so crowns and
                // kinds may differ in length.
                if (instance.prototypeIndex < 0 || instance.prototypeIndex >= crowns.Length ||
                    instance.prototypeIndex >= kinds.Length)
                {
                    continue;
                }

                // Instance positions are normalised from 0 to 1 over the terrain, so multiplying
                // by its size gives metres. Only widthScale scales the crown; height does not.
                result.Add(new Tree
                {
                    At = new Vector2(instance.position.x * size.x, instance.position.z * size.z),
                    Crown = crowns[instance.prototypeIndex] * instance.widthScale,
                    Kind = kinds[instance.prototypeIndex],
                });
            }

            return result;
        }

        /// <summary>A prototype's crown and floor, from TreeCollisionShape.</summary>
        public static void ShapeOf(GameObject prefab, out float crown, out Kind kind)
        {
            if (prefab != null && prefab.TryGetComponent<TreeCollisionShape>(out var shape))
            {
                crown = shape.crownRadius;
                kind = KindOf(shape.density);
            }
            else
            {
                // A prefab with no shape still gets a floor, as a 3.5 m broadleaf.
                crown = DefaultCrown;
                kind = Kind.Leaves;
            }
        }

        /// <summary>
        /// Everything that can be decided without a Unity object: the cover maps, the
        /// corners, and the meshes themselves.
        /// </summary>
        /// <param name="layout">The hole the trees belong to. Gates their spread.</param>
        /// <param name="ground">How to sample the finished ground.</param>
        public static List<Patch> Plan(IHoleLayout layout, IReadOnlyList<Tree> trees, IHoleGround ground)
        {
            var result = new List<Patch>();
            // Returns an empty list instead of null, so callers can always iterate the result.
            if (layout == null || trees == null || trees.Count == 0 || ground == null)
            {
                return result;
            }

            var size = ground.Size;
            // +1, not size/Cell: a vertex at the far edge is the one the quad to its
            // west and north reads, and without it that strip would sample cover 0.
            var count = Mathf.FloorToInt(size.x / Cell) + 1;
            var needles = new float[count * count];
            var leaves = new float[count * count];

            Covers(layout, trees, count, needles, leaves);

            // A 128 m tile at 1 m cells gives 128 quads per side and 129 vertices.
            var cells = Mathf.RoundToInt(Tile);
            var corners = new List<Vector2Int>();
            // The loops stop before count-1 because a patch's quads need the next column and row
            // of vertices.
            for (var z0 = 0; z0 < count - 1; z0 += cells)
            {
                for (var x0 = 0; x0 < count - 1; x0 += cells)
                {
                    corners.Add(new Vector2Int(x0, z0));
                }
            }

            // Each corner writes only its own two slots, so the parallel bodies never touch the
            // same element. Patches come out in corner order whichever thread ran them.
            var laid = new Patch[corners.Count * 2];
            void Corner(int i)
            {
                laid[2 * i] = Lay(ground, needles, count, corners[i].x, corners[i].y, cells, Kind.Needles);
                laid[2 * i + 1] = Lay(ground, leaves, count, corners[i].x, corners[i].y, cells, Kind.Leaves);
            }

            // A terrain ground reads Unity objects, so it is sampled on this thread;
            // any other ground is sampled in parallel.
            if (ground is TerrainGround)
            {
                for (var i = 0; i < corners.Count; i++)
                {
                    Corner(i);
                }
            }
            else
            {
                System.Threading.Tasks.Parallel.For(0, corners.Count, HolePlanner.Options, Corner);
            }

            foreach (var patch in laid)
            {
                if (patch != null)
                {
                    result.Add(patch);
                }
            }

            return result;
        }

        /// <summary>
        /// The finished floor: reads the wood off the hole's own trees.
        ///
        /// Null where there is no wood, so an open course costs nothing.
        /// </summary>
        /// <param name="library">Supplied rather than loaded, so callers decide.</param>
        public static GameObject Build(BuiltHole hole, ForestFloorLibrary library)
        {
            if (hole == null || hole.Terrain == null || hole.Layout == null || library == null ||
                (library.needles == null && library.leaves == null))
            {
                return null;
            }

            var data = hole.Terrain.terrainData;
            var instances = data.treeInstances;
            // Returns before any prototype work when the terrain has no trees.
            if (instances.Length == 0)
            {
                return null;
            }

            // A floor whose material is missing is dropped per prototype.
            var prototypes = data.treePrototypes;
            var crowns = new float[prototypes.Length];
            var kinds = new Kind[prototypes.Length];
            for (var i = 0; i < prototypes.Length; i++)
            {
                ShapeOf(prototypes[i].prefab, out crowns[i], out kinds[i]);
                // Turning a prototype's kind to None here drops its trees below, so no cover is
                // laid for a material that cannot be drawn.
                if ((kinds[i] == Kind.Needles && library.needles == null) ||
                    (kinds[i] == Kind.Leaves && library.leaves == null))
                {
                    kinds[i] = Kind.None;
                }
            }

            var trees = TreesOf(instances, data.size, crowns, kinds);
            trees.RemoveAll(tree => tree.Kind == Kind.None);
            if (trees.Count == 0)
            {
                return null;
            }

            // The terrain ground is built here, so Plan takes the single-thread path.
            return Build(hole, library, Plan(hole.Layout, trees, new TerrainGround(hole.Terrain)));
        }

        /// <summary>Instantiates a plan, one object per patch under the hole's terrain.</summary>
        public static GameObject Build(BuiltHole hole, ForestFloorLibrary library, IReadOnlyList<Patch> planned)
        {
            if (hole == null || hole.Terrain == null || library == null || planned == null)
            {
                return null;
            }

            GameObject root = null;
            foreach (var patch in planned)
            {
                var material = patch.Kind == Kind.Needles ? library.needles :
                    patch.Kind == Kind.Leaves ? library.leaves : null;
                if (material == null)
                {
                    continue;
                }

                // The root is made lazily, so a plan with no drawable patch leaves nothing in the
                // scene and returns null.
                if (root == null)
                {
                    root = new GameObject("Forest floor");
                    root.transform.SetParent(hole.Terrain.transform, false);
                }

                Make(hole, root.transform, patch, material);
            }

            return root;
        }

        /// <summary>
        /// One 1 m quad per cell whose corners carry any litter. A corner shared by
        /// several quads is made once.
        /// </summary>
        private static Patch Lay(IHoleGround ground, float[] cover, int count,
            int x0, int z0, int cells, Kind kind)
        {
            // The last patch in each row or column is cut short at the map's edge.
            var x1 = Mathf.Min(x0 + cells, count - 1);
            var z1 = Mathf.Min(z0 + cells, count - 1);
            var side = cells + 1;
            // Each slot holds the vertex index plus one, so 0 means not made yet. This removes the
            // need to fill the array beforehand.
            var slot = new int[side * side];

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var colours = new List<Color32>();
            var triangles = new List<int>();

            var size = ground.Size;
            int Vertex(int x, int z)
            {
                var i = (z - z0) * side + (x - x0);
                if (slot[i] > 0)
                {
                    return slot[i] - 1;
                }

                // Uses the normalised coordinates the ground's interpolation expects. A vertex at
                // the far edge gives exactly 1.
                var u = x * Cell / size.x;
                var v = z * Cell / size.z;
                var n = ground.InterpolatedNormal(u, v);
                // The vertex is lifted along the normal rather than straight up, so on a slope the
                // gap to the ground stays the same.
                vertices.Add(new Vector3(x * Cell, ground.InterpolatedHeight(u, v), z * Cell) + n * Lift);
                normals.Add(n);
                // Cover is stored in vertex alpha, 0 to 255, so the floor's edge can fade out.
                colours.Add(new Color32(255, 255, 255, (byte)(Mathf.RoundToInt(Mathf.Clamp01(cover[z * count + x]) * 255f))));
                slot[i] = vertices.Count;
                return vertices.Count - 1;
            }

            for (var z = z0; z < z1; z++)
            {
                for (var x = x0; x < x1; x++)
                {
                    var i = z * count + x;
                    // A quad is kept if any corner has cover. That way a cell half in the wood
                    // still draws its fade down to 0.
                    if (cover[i] < MinCover && cover[i + 1] < MinCover && cover[i + count] < MinCover &&
                        cover[i + count + 1] < MinCover)
                    {
                        continue;
                    }

                    var a = Vertex(x, z);
                    var b = Vertex(x + 1, z);
                    var c = Vertex(x, z + 1);
                    var d = Vertex(x + 1, z + 1);
                    // The winding is a, c, d then a, d, b, one fixed order for both triangles;
                    // changing it flips which face is front.
                    triangles.Add(a);
                    triangles.Add(c);
                    triangles.Add(d);
                    triangles.Add(a);
                    triangles.Add(d);
                    triangles.Add(b);
                }
            }

            // A patch with no quads returns null, and Plan drops it.
            if (triangles.Count == 0)
            {
                return null;
            }

            return new Patch
            {
                Kind = kind,
                X0 = x0,
                Z0 = z0,
                Vertices = vertices.ToArray(),
                Normals = normals.ToArray(),
                Colours = colours.ToArray(),
                Triangles = triangles.ToArray(),
            };
        }

        private static void Make(BuiltHole hole, Transform parent, Patch patch, Material material)
        {
            var name = patch.Kind == Kind.Needles ? "Needles" : "Leaves";
            var mesh = new Mesh { name = "Forest floor " + name };
            mesh.SetVertices(patch.Vertices);
            mesh.SetNormals(patch.Normals);
            mesh.SetColors(patch.Colours);
            mesh.SetTriangles(patch.Triangles, 0);
            mesh.RecalculateBounds();
            // The mesh is handed to the hole to own, because a new Mesh is not freed along with
            // its GameObject.
            hole.Own(mesh);

            // The name carries the patch's corner cell, so each patch object can be told apart in
            // the hierarchy.
            var go = new GameObject(name + " " + patch.X0 + "," + patch.Z0);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // The litter receives shadows but casts none.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            // No light or reflection probes are sampled for the floor.
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>One floor, in the plain-value form the planning step uses.</summary>
        public sealed class Patch
        {
            /// <summary>The floor's litter class. A patch never mixes the two.</summary>
            public Kind Kind;

            /// <summary>Lowest cell index, in 1 m rather than vertex units.</summary>
            public int X0;

            /// <summary>Lowest cell index, in 1 m rather than vertex units.</summary>
            public int Z0;

            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Color32[] Colours;
            public int[] Triangles;
        }
    }
}
