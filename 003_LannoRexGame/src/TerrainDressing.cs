using System.Collections.Generic;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// What grows on a hole's own terrain: its trees, as the terrain's tree instances, and the
    /// tufts of the rough and the native grass, as its detail layers.
    ///
    /// The trees are the layout's own feature trees, and on a layout without mapped woods a
    /// scatter over the wild ground (rough and native) thickening with the hole's tree density,
    /// held well off the line of play, the paths and the buildings. Each tree's species comes from
    /// the kit's palette for the spot it stands on. Everything is decided once, as a
    /// <see cref="DressingPlan"/>, on any thread; <see cref="Apply"/> puts it on the terrain.
    /// </summary>
    public static class TerrainDressing
    {
        /// The most trees one hole's terrain carries.
        public const int MaxTrees = 4000;

        /// Cells per side of the grass detail layers.
        public const int DetailResolution = 512;

        private const float Spacing = 9.0f;          // metres between scatter draws
        private const float PlayClearance = 20.0f;   // from the line of play and keep-clear bands
        private const float PathClearance = 4.0f;    // from a cart path
        private const int RoughTufts = 6;            // per detail cell of rough
        private const int TallTufts = 10;            // per detail cell of native grass

        /// <summary>The trees and grass planned for one hole.</summary>
        public sealed class DressingPlan
        {
            /// <summary>Positions normalised to the terrain, as the terrain keeps them.</summary>
            public TreeInstance[] Trees;

            /// <summary>Tufts per detail cell (rows along z), or null with no grass.</summary>
            public int[,] RoughGrass;
            public int[,] TallGrass;
        }

        /// <summary>
        /// The trees and grass for a layout's surfaces (rows along z, columns along x), with the
        /// kit's trees, or none when there are none to plant.
        /// </summary>
        public static DressingPlan PlanDressing(IHoleLayout layout, byte[,] surfaces, HolePlanKit.Trees trees, bool grass)
        {
            var plan = new DressingPlan { Trees = new TreeInstance[0] };
            if (layout == null || surfaces == null) return plan;
            if (trees != null && trees.Count > 0) plan.Trees = PlantTrees(layout, surfaces, trees);
            if (grass)
            {
                plan.RoughGrass = Tufts(surfaces, SurfaceType.Rough, RoughTufts);
                plan.TallGrass = Tufts(surfaces, SurfaceType.Native, TallTufts);
            }
            return plan;
        }

        /// <summary>
        /// Puts a plan on terrain data: the vegetation as its tree prototypes, the trees, and the
        /// two tufts as its detail layers where both the plan and the tuft are there.
        /// </summary>
        public static void Apply(TerrainData data, DressingPlan plan, GameObject[] vegetation, Texture2D roughTuft, Texture2D tallTuft)
        {
            if (data == null || plan == null) return;
            var prototypes = new List<TreePrototype>();
            if (vegetation != null)
                foreach (var prefab in vegetation) prototypes.Add(new TreePrototype { prefab = prefab });
            data.treePrototypes = prototypes.ToArray();
            // A tree whose species the vegetation does not carry is left out, not drawn as another.
            var kept = new List<TreeInstance>();
            if (plan.Trees != null)
                foreach (var tree in plan.Trees)
                    if (tree.prototypeIndex >= 0 && tree.prototypeIndex < prototypes.Count) kept.Add(tree);
            data.treeInstances = kept.ToArray();

            var details = new List<DetailPrototype>();
            var layers = new List<int[,]>();
            if (plan.RoughGrass != null && roughTuft != null) { details.Add(Tuft(roughTuft, 0.5f, 0.9f)); layers.Add(plan.RoughGrass); }
            if (plan.TallGrass != null && tallTuft != null) { details.Add(Tuft(tallTuft, 0.8f, 1.5f)); layers.Add(plan.TallGrass); }
            if (details.Count == 0) return;
            data.SetDetailResolution(DetailResolution, 16);
            data.detailPrototypes = details.ToArray();
            for (int i = 0; i < layers.Count; i++) data.SetDetailLayer(0, 0, i, layers[i]);
        }

        /// <summary>The shortest distance from a point to any of the polylines; infinity with none.</summary>
        public static float DistanceToLines(Vector2 point, IReadOnlyList<Vector2[]> lines)
        {
            float best = float.PositiveInfinity;
            if (lines == null) return best;
            foreach (var line in lines)
            {
                if (line == null || line.Length == 0) continue;
                if (line.Length == 1) best = Mathf.Min(best, Vector2.Distance(point, line[0]));
                for (int i = 0; i + 1 < line.Length; i++)
                {
                    Vector2 a = line[i], ab = line[i + 1] - a;
                    float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
                    best = Mathf.Min(best, Vector2.Distance(point, a + ab * t));
                }
            }
            return best;
        }

        /// <summary>
        /// In open landscape, the share of a canopy cell's trees that stand: the cover itself (0 to
        /// 100 %) made a share, thinned where houses and town are near and thickened a little by water.
        /// </summary>
        public static float OpenCoverChance(float percent, TreeSite site)
        {
            float cover = Mathf.Clamp01(percent / 100f);
            float settled = Mathf.Max(site.Town, site.Houses);
            return Mathf.Clamp01(cover * (1f - 0.5f * settled) * (1f + 0.2f * site.Water));
        }

        private static TreeInstance[] PlantTrees(IHoleLayout layout, byte[,] surfaces, HolePlanKit.Trees trees)
        {
            float size = layout.TerrainSize;
            var sites = trees.Palette != null ? TreeSites.For(layout, surfaces) : null;
            var clear = layout.KeepClear;
            var paths = layout.CartPaths;
            var planted = new List<TreeInstance>();

            void Plant(float x, float z, uint hash, int species, float scale)
            {
                if (planted.Count >= MaxTrees || x < 1f || z < 1f || x > size - 1f || z > size - 1f) return;
                float width = scale;
                if (sites != null)
                {
                    // The palette picks by the spot: near water, near town, and how high it stands.
                    species = trees.Palette.Pick(sites.At(x, z), hash, TreePalette.Hash(hash, 17u), TreePalette.Unit(hash, 3),
                        out scale, out width);
                }
                planted.Add(new TreeInstance
                {
                    position = new Vector3(x / size, Mathf.Clamp01(layout.HeightAt(x, z) / layout.TerrainHeight), z / size),
                    prototypeIndex = Mathf.Clamp(species, 0, trees.Count - 1),
                    heightScale = scale,
                    widthScale = width,
                    rotation = TreePalette.Unit(hash, 4) * Mathf.PI * 2f,
                    color = Color.white,
                    lightmapColor = Color.white,
                });
            }

            uint feature = 0;
            foreach (var tree in layout.FeatureTrees ?? new FeatureTree[0])
                Plant(tree.X, tree.Z, TreePalette.Hash(0xFEu, feature++), tree.Species, tree.Scale);

            // A layout with mapped woods has them planted from the survey (SurveyWoods).
            if (layout.HasMappedWoods) return planted.ToArray();
            float density = Mathf.Clamp01(layout.TreeDensity);
            int cells = (int)(size / Spacing);
            for (int row = 0; row < cells; row++)
                for (int column = 0; column < cells; column++)
                {
                    uint hash = TreePalette.Hash((uint)row + (uint)layout.Seed, (uint)column);
                    float x = (column + 0.5f + 0.8f * (TreePalette.Unit(hash, 6) - 0.5f)) * Spacing;
                    float z = (row + 0.5f + 0.8f * (TreePalette.Unit(hash, 7) - 0.5f)) * Spacing;
                    var surface = SurfaceOf(surfaces, x, z, size);
                    if (surface != SurfaceType.Rough && surface != SurfaceType.Native) continue;
                    if (layout.InBuilding(x, z) || layout.IsTreeRemoved(x, z)) continue;
                    var at = new Vector2(x, z);
                    float fromPlay = DistanceToLines(at, clear);
                    if (fromPlay < PlayClearance || DistanceToLines(at, paths) < PathClearance) continue;
                    // Woods stand thick; elsewhere the chance rises with density and with distance
                    // from play, full at three clearances out.
                    float chance = layout.InWoods(x, z) ? 0.9f
                        : density * Mathf.Clamp01((fromPlay - PlayClearance) / (2f * PlayClearance));
                    if (TreePalette.Unit(hash, 5) >= chance) continue;
                    // Without a palette the conifers (the first two kinds) gather in the woods.
                    int species = layout.InWoods(x, z) || trees.Count < 3
                        ? (int)(TreePalette.Unit(hash, 1) * Mathf.Min(2, trees.Count))
                        : 2 + (int)(TreePalette.Unit(hash, 2) * (trees.Count - 2));
                    Plant(x, z, hash, species, 0.8f + 0.5f * TreePalette.Unit(hash, 3));
                }
            return planted.ToArray();
        }

        private static SurfaceType SurfaceOf(byte[,] surfaces, float x, float z, float size)
        {
            int rows = surfaces.GetLength(0), columns = surfaces.GetLength(1);
            int column = Mathf.Clamp((int)(x / size * columns), 0, columns - 1);
            int row = Mathf.Clamp((int)(z / size * rows), 0, rows - 1);
            return (SurfaceType)surfaces[row, column];
        }

        private static int[,] Tufts(byte[,] surfaces, SurfaceType kind, int count)
        {
            int rows = surfaces.GetLength(0), columns = surfaces.GetLength(1);
            var layer = new int[DetailResolution, DetailResolution];
            bool any = false;
            for (int z = 0; z < DetailResolution; z++)
                for (int x = 0; x < DetailResolution; x++)
                    if ((SurfaceType)surfaces[z * rows / DetailResolution, x * columns / DetailResolution] == kind)
                    {
                        layer[z, x] = count;
                        any = true;
                    }
            return any ? layer : null;
        }

        private static DetailPrototype Tuft(Texture2D texture, float lowest, float highest)
        {
            return new DetailPrototype
            {
                prototypeTexture = texture,
                minHeight = lowest,
                maxHeight = highest,
                minWidth = lowest,
                maxWidth = highest,
                healthyColor = Color.white,
                dryColor = new Color(0.85f, 0.8f, 0.6f),
            };
        }
    }
}
