/*
 * Scatters tree instances over the surveyed land that lies beyond the playable terrain square.
 * Candidates gathers trees from surveyed points, building yards, tree rows, woods areas and canopy
 * cover, and screens each one against a Masks grid of distances to play, water, roads and
 * buildings. The result is cached as a Plan keyed on the survey, the species count, the density
 * and the removed-trees text. Prepare can build a plan ahead of time, PlanOf adopts either that
 * plan or a cached one, and Build keeps up to MaxTrees of the nearer outside candidates and
 * instantiates mesh-only copies of the prefabs. Forget drops the cached plan, and every read or
 * write of it happens under the s_planning lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    public static class SurveyWoods
    {
        /// <summary>
        /// Caps the trees planted per Build. When more candidates lie outside the terrain than
        /// this, the cap also sets the cut used by SpreadAt.
        /// </summary>
        public const int MaxTrees = 3000;
        /// <summary>
        /// Clearances in metres. PlayClearance applies to generated trees, MappedClearance to
        /// surveyed, row and yard trees, and KeepOffClearance is the extra margin added around
        /// water, buildings and lines.
        /// </summary>
        private const float PlayClearance = 20f;
        private const float MappedClearance = 6f;
        private const float KeepOffClearance = 4f;
        /// <summary>
        /// Spacing in metres between mask grid nodes. Every mask distance is multiplied back to
        /// metres by this value.
        /// </summary>
        private const float MaskCell = 4f;
        /// <summary>
        /// About half a mask cell's diagonal (≈2.83 m). Stamping a shape with this radius marks
        /// every node whose cell the shape reaches.
        /// </summary>
        private const float CellReach = 0.7072f * MaskCell;
        /// <summary>
        /// WoodsSpacing is the pitch of the jittered grid inside woods areas, RowSpacing is the
        /// largest gap along a tree row, and CanopyTreesPerCell is the most trees one canopy cell
        /// can yield.
        /// </summary>
        private const float WoodsSpacing = 10f;
        private const float RowSpacing = 9f;
        private const float CanopyTreesPerCell = 4f;
        /// <summary>
        /// No candidate is added within this many metres of any removed-tree point.
        /// </summary>
        private const float TreeRemovalReach = 1.6f;
        private static readonly object s_planning = new object();
        /// <summary>
        /// The last plan Build used. It is reused for as long as IsFor matches.
        /// </summary>
        private static Plan s_plan;
        /// <summary>
        /// Every tree is lowered this many metres below the sampled ground height, in addition to
        /// any sink.
        /// </summary>
        private const float Planted = 0.25f;
        /// <summary>
        /// CrownSpread is the narrowest horizontal stretch. MaxSpread is the widest for ordinary
        /// prefabs and ConiferSpread the widest for dense ones; see SpreadAt.
        /// </summary>
        private const float CrownSpread = 1.35f;
        private const float ClumpReach = 5f;
        private const float MaxSpread = 1.7f;
        private const float ConiferSpread = 1.3f;
        /// <summary>
        /// Added to Chance in the ranking key distance/(Stagger+Chance). A Chance of 0 still gives
        /// a finite key, and trees with a higher Chance rank ahead of nearer ones.
        /// </summary>
        private const float Stagger = 0.35f;
        /// <summary>
        /// Sinking ramps in between 200 m and 500 m beyond the terrain edge.
        /// </summary>
        private const float SinkFrom = 200f;
        private const float SinkFull = 500f;
        /// <summary>
        /// A form's sink depth is the lesser of these shares of trunk height and crown-top height.
        /// </summary>
        private const float SinkTrunkShare = 0.6f;
        private const float SinkHeightShare = 0.15f;

        /// <summary>
        /// Returns null when the inputs can't yield trees, and returns the cached plan when it
        /// still matches. Otherwise it returns a freshly computed plan without storing it; passing
        /// that plan to Build lets PlanOf adopt it. Candidates runs outside the lock, so two
        /// callers may compute the same plan.
        /// </summary>
        public static Plan Prepare(SurveyedHoleLayout layout, HolePlanKit.Trees trees)
        {
            if (layout == null || trees == null || trees.Count == 0 || layout.SurveyData == null
                || layout.SurveyData.terrain == null || !layout.SurveyData.terrain.IsUsable)
                return null;
            var survey = layout.SurveyData;
            float density = Mathf.Clamp01(layout.TreeDensity);
            lock (s_planning)
            {
                var held = s_plan;
                if (held != null && held.IsFor(survey, trees.Count, density)) return held;
            }
            return new Plan
            {
                Survey = survey,
                Species = trees.Count,
                Density = density,
                Removed = survey.treesRemoved,
                Trees = Candidates(survey, trees.Count, density, trees.Palette, layout.OpenLandscape)
            };
        }
        /// <summary>
        /// Returns the object holding all planted trees. Returns null when the input is invalid, or
        /// when no candidate lies beyond the terrain with a usable prefab. Each index into trees is
        /// a species, and Candidate.Species indexes into it.
        /// </summary>
        public static GameObject Build(SurveyedHoleLayout layout, GameObject[] trees, Transform parent,
            Vector3 terrainOrigin, Plan prepared = null)
        {
            if (layout == null || trees == null || trees.Length == 0 || layout.SurveyData == null
                || layout.SurveyData.terrain == null || !layout.SurveyData.terrain.IsUsable)
                return null;
            // Meshes, sink and spread limits are extracted once per prefab and shared by all trees
            // of that species. A prefab without meshes yields null parts, and its trees are
            // skipped below.
            Part[][] parts = new Part[trees.Length][];
            for (int i = 0; i < trees.Length; i++) parts[i] = PartsOf(trees[i]);
            Form[] forms = new Form[trees.Length];
            for (int i = 0; i < trees.Length; i++) forms[i] = FormOf(trees[i]);
            // The palette is only built if PlanOf has to compute a new plan.
            List<Candidate> planned = PlanOf(layout, trees.Length, prepared,
                () => TreePalette.For(trees));
            if (planned.Count == 0) return null;

            var frame = layout.Frame;
            float size = layout.TerrainSize;
            // Map coordinates of the terrain centre. All ranking and spread distances are measured
            // from this point.
            frame.ToMap(size * 0.5, size * 0.5, out double middleX, out double middleY);
            var farthest = new List<KeyValuePair<float, int>>(planned.Count);
            for (int index = 0; index < planned.Count; index++)
            {
                var tree = planned[index];
                frame.ToLocal(tree.X, tree.Y, out double lx, out double lz);
                // Trees whose local position lies on the terrain square [0,size]² are skipped;
                // only trees beyond it are planted here.
                if (lx >= 0 && lz >= 0 && lx <= size && lz <= size) continue;
                if (parts[tree.Species] == null) continue;
                // Ranking key example: trees 700 m out with Chance 0.05 and 0.65 get keys 1750 and
                // 700. The second one outranks a Chance-0.05 tree at 300 m, whose key is 750.
                farthest.Add(new KeyValuePair<float, int>(
                    DistanceOf(tree, middleX, middleY) / (Stagger + tree.Chance), index));
            }
            if (farthest.Count == 0) return null;
            farthest.Sort((a, b) => a.Key.CompareTo(b.Key));

            var woods = new GameObject("Survey Woods");
            woods.transform.SetParent(parent, false);
            int planted = Mathf.Min(MaxTrees, farthest.Count);
            // cut is the largest key kept, or infinity when every candidate fits. Because Chance <
            // 1, each kept tree lies within 1.35·cut. Every tree within Stagger·cut is kept, which
            // is the distance the log reports.
            float cut = planted < farthest.Count ? farthest[planted - 1].Key : float.PositiveInfinity;
            int grown = 0;
            double reach = 0;
            for (int p = 0; p < planted; p++)
            {
                var tree = planned[farthest[p].Value];
                // Trees where the surroundings report no height are skipped and not counted in
                // grown.
                if (!SurveySurroundings.HeightAtMap(layout, tree.X, tree.Y, out float y)) continue;
                frame.ToLocal(tree.X, tree.Y, out double x, out double z);
                float distance = DistanceOf(tree, middleX, middleY);
                Form form = forms[tree.Species];
                // Sink example: 350 m beyond the terrain, InverseLerp gives 0.5 and SmoothStep
                // keeps 0.5, so the tree sinks half of form.Sink·Scale. Within 200 m there is no
                // sink.
                float sink = form.Sink * tree.Scale * Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(SinkFrom, SinkFull, BeyondTerrain(x, z, size)));
                // The local x/z offsets from the terrain origin place the tree. Height is the map
                // height minus the layout's offset, the planting depth and the sink.
                Plant(woods.transform, parts[tree.Species],
                    terrainOrigin + new Vector3((float)x, y - layout.HeightOffset - Planted - sink, (float)z),
                    Quaternion.Euler(0f, tree.Yaw, 0f),
                    tree.Scale, tree.Width * SpreadAt(distance, cut, form.MaxSpread));
                grown++;
                reach = Math.Max(reach, distance);
            }
            GolfLog.Info("Course", string.Format(CultureInfo.InvariantCulture,
                "Survey woods: {0} trees planted of the {1} beyond the terrain (at most {2}), the farthest {3:F0} m from the middle of the hole{4}.",
                grown, farthest.Count, MaxTrees, reach,
                float.IsPositiveInfinity(cut) ? string.Empty
                    : string.Format(CultureInfo.InvariantCulture, ", every one kept out to {0:F0} m", Stagger * cut)));
            return woods;
        }
        /// <summary>
        /// Clears the cache so the next Build computes a new plan or adopts a prepared one.
        /// </summary>
        public static void Forget()
        {
            lock (s_planning) s_plan = null;
        }
        /// <summary>
        /// Builds one tree object. Its localScale stretches X and Z by scale·spread and Y by scale
        /// alone.
        /// </summary>
        private static void Plant(Transform parent, Part[] parts, Vector3 position, Quaternion rotation,
            float scale, float spread)
        {
            var tree = new GameObject("Tree");
            tree.transform.SetParent(parent, false);
            tree.transform.SetPositionAndRotation(position, rotation);
            tree.transform.localScale = new Vector3(scale * spread, scale, scale * spread);
            // A single part with an identity matrix sits on the prefab root, so its mesh goes
            // straight onto the tree object instead of onto a child.
            bool whole = parts.Length == 1 && parts[0].Local == Matrix4x4.identity;
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var target = tree;
                if (!whole)
                {
                    target = new GameObject("Part");
                    target.transform.SetParent(tree.transform, false);
                    // Position, rotation and lossy scale are taken from the part's root-relative
                    // matrix, so the part keeps its place within the tree.
                    target.transform.localPosition = part.Local.GetPosition();
                    target.transform.localRotation = part.Local.rotation;
                    target.transform.localScale = part.Local.lossyScale;
                }
                target.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                var renderer = target.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = part.Materials;
                // Trees receive shadows but cast none.
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = true;
            }
        }
        /// <summary>
        /// One mesh with its materials, and its transform relative to the prefab root.
        /// </summary>
        private struct Part
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Matrix4x4 Local;
        }
        /// <summary>
        /// With an LODGroup, the LODs are tried from the last toward the first, stopping at the
        /// first that yields a mesh part. Without one, or if none yields a part, every MeshRenderer
        /// under the prefab is used, inactive ones included. Returns null when nothing is found.
        /// </summary>
        private static Part[] PartsOf(GameObject prefab)
        {
            if (prefab == null) return null;
            // Multiplying by each renderer's world matrix gives its transform in root space,
            // wherever the prefab itself is placed.
            Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
            var found = new List<Part>();
            if (prefab.TryGetComponent(out LODGroup group))
            {
                var lods = group.GetLODs();
                for (int lod = lods.Length - 1; lod >= 0 && found.Count == 0; lod--)
                    foreach (var renderer in lods[lod].renderers) AddPart(found, renderer, toRoot);
            }
            if (found.Count == 0)
                foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    AddPart(found, renderer, toRoot);
            return found.Count > 0 ? found.ToArray() : null;
        }
        private static void AddPart(List<Part> parts, Renderer renderer, Matrix4x4 toRoot)
        {
            // Non-mesh renderers and renderers without a MeshFilter or mesh are skipped.
            if (!(renderer is MeshRenderer) || !renderer.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null) return;
            parts.Add(new Part { Mesh = filter.sharedMesh, Materials = renderer.sharedMaterials, Local = toRoot * renderer.transform.localToWorldMatrix });
        }
        private struct Form
        {
            public float MaxSpread, Sink;
        }
        /// <summary>
        /// Without a TreeCollisionShape, the form has MaxSpread 1.7 and Sink 0. Example: trunk 4 m
        /// and crown top 10 m give a sink of min(2.4, 1.5) = 1.5 m.
        /// </summary>
        private static Form FormOf(GameObject prefab)
        {
            var form = new Form { MaxSpread = MaxSpread };
            if (prefab != null && prefab.TryGetComponent(out TreeCollisionShape shape))
            {
                // Dense prefabs get 1.3, which SpreadAt lifts to CrownSpread, so those trees are
                // always stretched by exactly 1.35.
                if (shape.density > 1f) form.MaxSpread = ConiferSpread;
                float top = shape.crownCenterHeight + shape.crownHalfHeight;
                form.Sink = Mathf.Max(0f, Mathf.Min(SinkTrunkShare * shape.trunkHeight, SinkHeightShare * top));
            }
            return form;
        }
        /// <summary>
        /// Widens trees nearer the cut. If cut is infinite, gone is 1 and the spread is 1.35. At
        /// distance/cut = 0.5, gone is 0.85 and the spread is 1.59. At 0.8, gone is 0.55 and 2.45
        /// is clamped to widest. gone stays above 0 because kept trees lie within 1.35·cut.
        /// </summary>
        private static float SpreadAt(float distance, float cut, float widest)
        {
            float gone = Mathf.Clamp01(CrownSpread - distance / cut);
            return Mathf.Clamp(CrownSpread / Mathf.Max(gone, 0.01f), CrownSpread, Mathf.Max(CrownSpread, widest));
        }
        private static float DistanceOf(Candidate tree, double middleX, double middleY)
        {
            double dx = tree.X - middleX, dy = tree.Y - middleY;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Distance from a local point to the square [0,size]², and 0 inside it. Example: x = −30
        /// and z = size+40 give 50.
        /// </summary>
        private static float BeyondTerrain(double x, double z, float size)
        {
            double dx = Math.Max(0, Math.Max(-x, x - size));
            double dz = Math.Max(0, Math.Max(-z, z - size));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// Under the lock, returns the cached plan if it matches, otherwise adopts a matching
        /// prepared plan. Failing both, it computes a plan outside the lock and stores it, and the
        /// last writer wins.
        /// </summary>
        private static List<Candidate> PlanOf(SurveyedHoleLayout layout, int species, Plan prepared,
            Func<TreePalette> palette)
        {
            var survey = layout.SurveyData;
            float density = Mathf.Clamp01(layout.TreeDensity);
            lock (s_planning)
            {
                if (s_plan != null && s_plan.IsFor(survey, species, density)) return s_plan.Trees;
                if (prepared != null && prepared.IsFor(survey, species, density))
                {
                    s_plan = prepared;
                    return s_plan.Trees;
                }
            }
            var made = new Plan
            {
                Survey = survey,
                Species = species,
                Density = density,
                Removed = survey.treesRemoved,
                Trees = Candidates(survey, species, density, palette(), layout.OpenLandscape)
            };
            lock (s_planning) s_plan = made;
            return made.Trees;
        }
        /// <summary>
        /// X and Y are map coordinates and Yaw is in degrees. Width is a horizontal factor relative
        /// to Scale, and Chance lies in [0,1) for ranking.
        /// </summary>
        internal struct Candidate
        {
            public double X, Y;
            public int Species;
            public float Scale, Yaw, Width, Chance;
        }
        public sealed class Plan
        {
            internal CourseSurvey Survey;
            internal int Species;
            internal float Density;
            internal string Removed;
            internal List<Candidate> Trees;
            public int Count => Trees == null ? 0 : Trees.Count;
            /// <summary>
            /// The survey is compared by reference and the removed text by value. Editing the
            /// removed trees therefore invalidates the plan.
            /// </summary>
            internal bool IsFor(CourseSurvey survey, int species, float density)
                => Survey == survey && Species == species && Mathf.Approximately(Density, density)
                   && Removed == survey.treesRemoved;
        }
        /// <summary>
        /// Boolean masks and metre distance fields on a MaskCell grid covering the survey terrain.
        /// Nodes sit at west + col·MaskCell and south + row·MaskCell.
        /// </summary>
        private sealed class Masks
        {
            private readonly double _west, _south;
            private readonly int _width, _height;
            private readonly float[] _toPlay, _toWater, _toTown, _toHouses;
            private readonly bool[] _keepOff, _woods;
            public bool HasWoods { get; }
            public Masks(CourseSurvey survey)
            {
                var terrain = survey.terrain;
                _west = terrain.west;
                _south = terrain.south;
                // Example: 257 columns of 1 m cells span 256 m, giving 256/4 + 1 = 65 nodes. At
                // least 2 nodes are kept per axis.
                _width = Mathf.Max(2, Mathf.CeilToInt((float)((terrain.columns - 1) * terrain.cellSize / MaskCell)) + 1);
                _height = Mathf.Max(2, Mathf.CeilToInt((float)((terrain.rows - 1) * terrain.cellSize / MaskCell)) + 1);
                bool[] play = new bool[_width * _height];
                bool[] water = new bool[_width * _height];
                bool[] town = new bool[_width * _height];
                bool[] houses = new bool[_width * _height];
                _keepOff = new bool[_width * _height];
                _woods = new bool[_width * _height];

                foreach (var area in survey.areas)
                {
                    if (area == null) continue;
                    bool[] surface;
                    float stamp;
                    switch (area.kind)
                    {
                        case SurveyAreaKind.Fairway:
                        case SurveyAreaKind.Tee:
                        case SurveyAreaKind.Green:
                        case SurveyAreaKind.Bunker:
                            surface = play;
                            // Play areas are stamped at their outlines with the cell reach, so
                            // boundary cells count as play.
                            stamp = CellReach / MaskCell;
                            break;
                        case SurveyAreaKind.Water:
                        case SurveyAreaKind.Building:
                            surface = _keepOff;
                            // Water and buildings also get the keep-off clearance, one extra cell
                            // (4 m).
                            stamp = CellReach / MaskCell + KeepOffClearance / MaskCell;
                            break;
                        case SurveyAreaKind.Woods:
                            surface = _woods;
                            // Woods mark only their interior and set HasWoods, which enables the
                            // woods grid in Candidates.
                            stamp = 0f;
                            HasWoods = true;
                            break;
                        default:
                            continue;
                    }
                    // Islands are passed with the outline, and Fill's even-odd rule cuts them out
                    // as holes.
                    var rings = new List<Vector2[]> { ToCells(area.outline) };
                    if (area.islands != null) foreach (var island in area.islands) rings.Add(ToCells(island));
                    Fill(surface, rings);
                    if (stamp > 0f) foreach (var ring in rings) StampRing(surface, ring, stamp);
                    // Water and buildings are also recorded in their own masks with a half-cell
                    // stamp, feeding the distance fields SiteAt reads.
                    if (area.kind == SurveyAreaKind.Water || area.kind == SurveyAreaKind.Building)
                    {
                        bool[] marks = area.kind == SurveyAreaKind.Water ? water : town;
                        Fill(marks, rings);
                        foreach (var ring in rings) StampRing(marks, ring, 0.5f);
                        if (area.kind == SurveyAreaKind.Building)
                        {
                            Fill(houses, rings);
                            foreach (var ring in rings) StampRing(houses, ring, 0.5f);
                        }
                    }
                }
                foreach (var line in survey.lines)
                {
                    // Tree rows never block. Cart paths have a half width of 1.5 m; other lines
                    // use half their width, at least 1 m.
                    if (line == null || line.kind == SurveyLineKind.TreeRow) continue;
                    float half = line.kind == SurveyLineKind.CartPath ? 1.5f
                                                                  : Mathf.Max(1f, (float)line.width * 0.5f);
                    // Example: a 6 m road gives 0.75 + 0.7072 + 1 ≈ 2.46 cells of keep-off, about
                    // 9.8 m from its centre line.
                    Stamp(_keepOff, ToCells(line.points), half / MaskCell + CellReach / MaskCell + KeepOffClearance / MaskCell);
                    if (line.kind == SurveyLineKind.Stream)
                        Stamp(water, ToCells(line.points), half / MaskCell + 0.5f);
                    else if (line.kind == SurveyLineKind.Road)
                        Stamp(town, ToCells(line.points), half / MaskCell + 0.5f);
                }
                // Each hole's line is stamped as play, so trees keep clear of it even where no
                // area is mapped.
                if (survey.holes != null)
                    foreach (var hole in survey.holes)
                        if (hole != null) Stamp(play, ToCells(hole.line), CellReach / MaskCell);

                _toPlay = DistanceField(play);
                _toWater = DistanceField(water);
                _toTown = DistanceField(town);
                _toHouses = DistanceField(houses);
            }
            /// <summary>
            /// Points off the grid always fail, here and in CanStand.
            /// </summary>
            public bool ClearOfPlay(double x, double y, float playClearance)
            {
                int i = Index(x, y);
                return i >= 0 && _toPlay[i] >= playClearance;
            }
            /// <summary>
            /// Nearness to water, roads and buildings is read from the distance fields. Off-grid
            /// points get 0 for all three.
            /// </summary>
            public TreeSite SiteAt(double x, double y, float altitude)
                => new TreeSite
                {
                    X = (float)x,
                    Z = (float)y,
                    Water = Index(x, y) >= 0 ? TreeSites.Nearness(_toWater[Index(x, y)], 8f, 60f) : 0f,
                    Town = Index(x, y) >= 0 ? TreeSites.Nearness(_toTown[Index(x, y)], 12f, 70f) : 0f,
                    Houses = Index(x, y) >= 0 ? TreeSites.Nearness(_toHouses[Index(x, y)], 12f, 70f) : 0f,
                    Altitude = altitude
                };
            public bool CanStand(double x, double y, float playClearance)
            {
                int i = Index(x, y);
                return i >= 0 && _toPlay[i] >= playClearance && !_keepOff[i];
            }
            public bool InWoods(double x, double y)
            {
                int i = Index(x, y);
                return i >= 0 && _woods[i];
            }
            /// <summary>
            /// Rounds to the nearest node, or returns −1 outside the grid.
            /// </summary>
            private int Index(double x, double y)
            {
                int col = (int)Math.Round((x - _west) / MaskCell);
                int row = (int)Math.Round((y - _south) / MaskCell);
                if (col < 0 || row < 0 || col >= _width || row >= _height) return -1;
                return row * _width + col;
            }
            /// <summary>
            /// Converts parsed coordinate pairs into grid units; an odd trailing number is ignored.
            /// </summary>
            private Vector2[] ToCells(string text)
            {
                var pairs = SurveyPoints.Parse(text);
                var cells = new Vector2[pairs.Length / 2];
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = new Vector2((float)((pairs[2 * i] - _west) / MaskCell),
                                           (float)((pairs[2 * i + 1] - _south) / MaskCell));
                return cells;
            }
            /// <summary>
            /// Even-odd scanline fill over all rings at once, one scan per node row. Example:
            /// crossings 1.3, 4.8, 6.2 and 9.0 fill columns 2–4 and 7–9.
            /// </summary>
            private void Fill(bool[] mask, List<Vector2[]> rings)
            {
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var ring in rings)
                    foreach (var point in ring)
                    {
                        lo = Mathf.Min(lo, point.y);
                        hi = Mathf.Max(hi, point.y);
                    }
                var crossings = new List<float>();
                for (int row = Mathf.Max(0, Mathf.FloorToInt(lo));
                     row <= Mathf.Min(_height - 1, Mathf.CeilToInt(hi)); row++)
                {
                    crossings.Clear();
                    float scan = row;
                    foreach (var ring in rings)
                    {
                        // Rings with fewer than 3 points add no edges, though their points still
                        // widen the row range.
                        if (ring.Length < 3) continue;
                        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                        {
                            var a = ring[i];
                            var b = ring[j];
                            // The half-open comparison counts a vertex lying exactly on the scan
                            // row once, keeping the crossings paired.
                            if ((a.y > scan) != (b.y > scan))
                                crossings.Add(a.x + (scan - a.y) / (b.y - a.y) * (b.x - a.x));
                        }
                    }
                    crossings.Sort();
                    for (int i = 0; i + 1 < crossings.Count; i += 2)
                    {
                        int from = Mathf.Max(0, Mathf.CeilToInt(crossings[i]));
                        int to = Mathf.Min(_width - 1, Mathf.FloorToInt(crossings[i + 1]));
                        for (int col = from; col <= to; col++) mask[row * _width + col] = true;
                    }
                }
            }
            /// <summary>
            /// Marks every node within half grid units of any segment, a capsule per segment,
            /// scanning only each segment's clamped bounding box. A line with one point has no
            /// segments and marks nothing.
            /// </summary>
            private void Stamp(bool[] mask, Vector2[] line, float half)
            {
                for (int segment = 0; segment + 1 < line.Length; segment++)
                {
                    var a = line[segment];
                    var b = line[segment + 1];
                    int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - half));
                    int x1 = Mathf.Min(_width - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + half));
                    int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - half));
                    int y1 = Mathf.Min(_height - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + half));
                    var d = b - a;
                    float length = d.sqrMagnitude;
                    for (int row = y0; row <= y1; row++)
                        for (int col = x0; col <= x1; col++)
                        {
                            var point = new Vector2(col, row);
                            // For a zero-length segment, t is 0, which stamps a disc around a.
                            float t = length > 1e-6f ? Mathf.Clamp01(Vector2.Dot(point - a, d) / length) : 0f;
                            if ((a + d * t - point).sqrMagnitude <= half * half) mask[row * _width + col] = true;
                        }
                }
            }
            /// <summary>
            /// Adds the closing segment from last to first point; a single-point ring becomes a
            /// disc.
            /// </summary>
            private void StampRing(bool[] mask, Vector2[] ring, float half)
            {
                if (ring.Length == 0) return;
                Stamp(mask, ring, half);
                Stamp(mask, new[] { ring[ring.Length - 1], ring[0] }, half);
            }
            /// <summary>
            /// Two-pass chamfer transform with steps 1 and √2 that approximates distance to the
            /// nearest marked node. Far leaves room to add steps without overflow, and a mask with
            /// no marks ends at float.MaxValue everywhere.
            /// </summary>
            private float[] DistanceField(bool[] marked)
            {
                const float Far = float.MaxValue / 4f;
                float[] d = new float[marked.Length];
                for (int i = 0; i < marked.Length; i++) d[i] = marked[i] ? 0f : Far;
                for (int row = 0; row < _height; row++)
                    for (int col = 0; col < _width; col++)
                    {
                        int i = row * _width + col;
                        float best = d[i];
                        if (col > 0) best = Mathf.Min(best, d[i - 1] + 1f);
                        if (row > 0)
                        {
                            best = Mathf.Min(best, d[i - _width] + 1f);
                            if (col > 0) best = Mathf.Min(best, d[i - _width - 1] + 1.41421356f);
                            if (col < _width - 1) best = Mathf.Min(best, d[i - _width + 1] + 1.41421356f);
                        }
                        d[i] = best;
                    }
                for (int row = _height - 1; row >= 0; row--)
                    for (int col = _width - 1; col >= 0; col--)
                    {
                        int i = row * _width + col;
                        float best = d[i];
                        if (col < _width - 1) best = Mathf.Min(best, d[i + 1] + 1f);
                        if (row < _height - 1)
                        {
                            best = Mathf.Min(best, d[i + _width] + 1f);
                            if (col < _width - 1) best = Mathf.Min(best, d[i + _width + 1] + 1.41421356f);
                            if (col > 0) best = Mathf.Min(best, d[i + _width - 1] + 1.41421356f);
                        }
                        d[i] = best;
                    }
                for (int i = 0; i < d.Length; i++) d[i] *= MaskCell;
                return d;
            }
        }
        /// <summary>
        /// Tries candidates from each source in turn: surveyed trees, yard trees, tree rows, woods
        /// areas, then canopy. Add screens each one, so rejected points leave no candidate.
        /// </summary>
        private static List<Candidate> Candidates(CourseSurvey survey, int species, float density,
                                                   TreePalette palette, bool open = false)
        {
            var masks = new Masks(survey);
            var removed = Points(survey.treesRemoved);
            var trees = new List<Candidate>();
            double? sea = survey.seaLevel;
            // About a third of trees, those with Unit(hash,9) ≥ 0.66, get 0 and no stand. The rest
            // share a seed with every tree in the same 18 m cell, so the palette picks alike for
            // them.
            uint StandOf(double nx, double ny, uint hash)
            {
                if (Unit(hash, 9) >= 0.66f) return 0;
                // The 40000 offset keeps the floor non-negative before the uint cast for
                // coordinates above −720 km.
                uint x = (uint)Math.Floor(nx / 18.0 + 40000);
                uint y = (uint)Math.Floor(ny / 18.0 + 40000);
                // Setting the low bit keeps the seed non-zero, since 0 means no stand.
                return Hash(x + 7919u, y + 104729u) | 1u;
            }
            void Add(double x, double y, uint hash, bool mapped = false, bool yard = false, uint stand = 0)
            {
                // Yard trees only need the mapped clearance from play. All other trees must also
                // avoid keep-off cells.
                if (yard ? !masks.ClearOfPlay(x, y, MappedClearance)
                         : !masks.CanStand(x, y, mapped ? MappedClearance : PlayClearance)) return;
                // Height is sampled only when the palette or the sea test needs it.
                float height = palette != null || sea.HasValue ? SurveyedHoleLayout.SurveyHeightAt(survey, x, y) : 0f;
                if (sea.HasValue && height < sea.Value + 0.3) return;
                foreach (var tree in removed)
                {
                    double dx = tree.x - x, dy = tree.y - y;
                    if (dx * dx + dy * dy <= TreeRemovalReach * TreeRemovalReach) return;
                }
                float climate = Mathf.PerlinNoise((float)(x / 60.0) + 40f,
                                                  (float)(y / 60.0) + 80f);
                // Fallback species pick, used when there is no palette. Above 5 species the pick
                // is uniform. Otherwise a Perlin climate above 0.55 picks 0 or 1 and lower values
                // pick 2–4, capped at species−1. Example: 3 species, climate 0.4, Unit 0.9 gives
                // min(2, 4) = 2.
                int pick = species > 5 ? (int)(Unit(hash, 1) * species) % species
                    : Mathf.Min(species - 1, climate > 0.55f ? (int)(Unit(hash, 1) * 2f)
                            : 2 + (int)(Unit(hash, 2) * 3));
                // Scale ranges from 0.78 to 1.30.
                float scale = 0.78f + 0.52f * Unit(hash, 3);
                float width = 1f;
                if (palette != null)
                {
                    var site = masks.SiteAt(x, y, TreePalette.ZoneAltitude(height, survey.latitude));
                    // The palette replaces pick and scale. Dividing its width by scale makes
                    // Scale·Width later equal the chosen width.
                    pick = palette.Pick(site, stand != 0 ? stand : hash, hash, Unit(hash, 3), out scale, out float chosenWidth);
                    width = chosenWidth / Mathf.Max(0.01f, scale);
                }
                trees.Add(new Candidate
                {
                    X = x, Y = y, Species = Mathf.Clamp(pick, 0, species - 1),
                    Scale = scale,
                    Yaw = 360f * Unit(hash, 4), Chance = Unit(hash, 5),
                    Width = width
                });
            }
            // Surveyed trees are seeded by their pair index, so their draws stay stable while the
            // list keeps its order.
            var pairs = SurveyPoints.Parse(survey.trees);
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                uint hash = Hash(0x51u, (uint)i);
                Add(pairs[i], pairs[i + 1], hash, mapped: true, stand: StandOf(pairs[i], pairs[i + 1], hash));
            }
            uint house = 0;
            // house counts across all building plans, giving each yard tree its own hash.
            foreach (var plan in SurveyBuildings.PlansOf(survey, 1, 1))
                if (plan.trees != null)
                    foreach (var point in plan.trees) Add(point.x, point.y, Hash(0xA7u, house++), yard: true);
            uint treeRow = 0;
            foreach (var line in survey.lines)
            {
                if (line == null || line.kind != SurveyLineKind.TreeRow) continue;
                treeRow++;
                var points = SurveyPoints.Parse(line.points);
                uint along = 0;
                for (int i = 0; i + 3 < points.Length; i += 2)
                {
                    double dx = points[i + 2] - points[i], dy = points[i + 3] - points[i + 1];
                    double metres = Math.Sqrt(dx * dx + dy * dy);
                    // Example: a 20 m segment gives 3 steps 6.67 m apart. The segment's end is
                    // left to the next segment or to the final Add.
                    int steps = Mathf.Max(1, Mathf.CeilToInt((float)(metres / RowSpacing)));
                    for (int step = 0; step < steps; step++)
                        Add(points[i] + dx * step / steps, points[i + 1] + dy * step / steps,
                            Hash(0x7au + treeRow, along++), mapped: true);
                }
                // Adds the row's last point, which the loop never reaches. A single-point row
                // yields only this tree.
                if (points.Length >= 2)
                    Add(points[points.Length - 2], points[points.Length - 1], Hash(0x7au + treeRow, along), mapped: true);
            }
            var terrain = survey.terrain;
            double east = (terrain.columns - 1) * terrain.cellSize;
            double north = (terrain.rows - 1) * terrain.cellSize;
            if (masks.HasWoods)
            {
                int columns = (int)(east / WoodsSpacing);
                int rows = (int)(north / WoodsSpacing);
                for (int row = 0; row <= rows; row++)
                    for (int column = 0; column <= columns; column++)
                    {
                        uint hash = Hash((uint)row, (uint)column);
                        // Jitters each grid point up to ±0.4 of the spacing around its cell
                        // centre.
                        double x = terrain.west + (column + 0.5 + 0.8 * (Unit(hash, 6) - 0.5)) * WoodsSpacing;
                        double y = terrain.south + (row + 0.5 + 0.8 * (Unit(hash, 7) - 0.5)) * WoodsSpacing;
                        if (masks.InWoods(x, y)) Add(x, y, hash);
                    }
            }
            var canopy = survey.canopy;
            if (canopy != null && canopy.IsUsable && (density > 0f || open))
            {
                var cover = canopy.ToCover();
                var settled = new HashSet<long>();
                // In open mode, canopy cells holding a surveyed tree are settled and get no extra
                // trees. Cells are keyed row·100000 + column.
                if (open)
                    for (int i = 0; i + 1 < pairs.Length; i += 2)
                        settled.Add((long)Math.Round((pairs[i + 1] - canopy.south) / canopy.cellSize) * 100000L
                                    + (long)Math.Round((pairs[i] - canopy.west) / canopy.cellSize));
                for (int row = 0; row < canopy.rows; row++)
                    for (int column = 0; column < canopy.columns; column++)
                    {
                        double west = canopy.west + column * canopy.cellSize;
                        double south = canopy.south + row * canopy.cellSize;
                        // Example: relative cover 0.6 at density 0.5 gives 0.3·4 = 1.2, rounded to
                        // 1 tree.
                        int count = Mathf.RoundToInt(Mathf.Clamp01(canopy.RelativeAt(cover, west, south) * density)
                                                    * CanopyTreesPerCell);
                        if (open)
                            count = Mathf.RoundToInt((settled.Contains(row * 100000L + column) ? 0f
                                : TerrainDressing.OpenCoverChance(canopy.PercentAt(cover, west, south),
                                    masks.SiteAt(west, south, 0f)))
                                                    * CanopyTreesPerCell);
                        // The per-cell hash places two clump centres within ±0.35 cell of the
                        // cell's point; even s go to one centre and odd s to the other.
                        uint cell = Hash((uint)(row * canopy.columns + column), 60u);
                        for (int s = 0; s < count; s++)
                        {
                            uint hash = Hash((uint)(row * canopy.columns + column), (uint)(s + 0x9du));
                            uint half = (uint)(s % 2);
                            double half_x = west + (Unit(cell, 10 + 2 * half) - 0.5) * canopy.cellSize * 0.7;
                            double half_y = south + (Unit(cell, 11 + 2 * half) - 0.5) * canopy.cellSize * 0.7;
                            float angle = Unit(hash, 6) * Mathf.PI * 2f;
                            // The square root spreads points evenly over the 5 m clump disc.
                            float metres = ClumpReach * Mathf.Sqrt(Unit(hash, 7));
                            double x = half_x + Mathf.Cos(angle) * metres;
                            double y = half_y + Mathf.Sin(angle) * metres;
                            // Points inside woods areas are skipped, since the woods grid already
                            // fills them.
                            if (!masks.InWoods(x, y)) Add(x, y, hash);
                        }
                    }
            }
            return trees;
        }
        private static Vector2[] Points(string text)
        {
            var pairs = SurveyPoints.Parse(text);
            var points = new Vector2[pairs.Length / 2];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Vector2((float)pairs[2 * i], (float)pairs[2 * i + 1]);
            return points;
        }
        /// <summary>
        /// Mixes two 32-bit values into one. The arithmetic wraps, so any inputs are accepted.
        /// </summary>
        private static uint Hash(uint a, uint b)
        {
            uint h = a * 2654435761u ^ (b + 0x7F4A7C15u) * 0x85EBCA77u;
            h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
            h = (h ^ (h >> 12)) * 0x297A2D39u;
            return h ^ (h >> 15);
        }
        /// <summary>
        /// Takes the low 24 bits over 2^24, giving a value in [0,1). Different salts give
        /// independent draws from the same hash.
        /// </summary>
        private static float Unit(uint hash, uint salt) => (Hash(hash, salt) & 0xFFFFFF) / 16777216f;
    }
}
