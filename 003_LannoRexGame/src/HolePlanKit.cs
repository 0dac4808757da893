using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The parts of a course site that the planning may read, pinned and laid out once, with
    /// nothing whatsoever decided about any hole. A site that is looked at again without a
    /// change reuses this and spawns nothing while it does.
    /// </summary>
    public sealed class HolePlanKit
    {
        private readonly Trees _own;
        private readonly Dictionary<CourseRegion, Trees> _regions;
        private readonly Dictionary<CourseRegion, int> _shrubs;
        private readonly int _otherShrubs;

        public HolePlanKit(Trees own, IDictionary<CourseRegion, Trees> regions = null,
            bool grass = true, IDictionary<CourseRegion, int> shrubs = null, int otherShrubs = 0,
            bool forestFloor = false, int wallKinds = 0, int roofKinds = 0)
        {
            // A missing tree set becomes an empty one, so TreesFor never returns null.
            _own = own ?? new Trees(null, null, null, null, null);
            // The maps are copied, so later changes to the caller's dictionaries do not reach this
            // kit.
            _regions = regions != null ? new Dictionary<CourseRegion, Trees>(regions) : new Dictionary<CourseRegion, Trees>();
            _shrubs = shrubs != null ? new Dictionary<CourseRegion, int>(shrubs) : new Dictionary<CourseRegion, int>();
            _otherShrubs = otherShrubs;
            Grass = grass;
            HasForestFloor = forestFloor;
            WallKinds = wallKinds;
            RoofKinds = roofKinds;
        }

        /// <summary>Whether a coarse grass field is laid over the plan.</summary>
        public bool Grass { get; }

        /// <summary>Whether the kit carries a forest floor of its own.</summary>
        public bool HasForestFloor { get; }

        /// <summary>How many inner-wall surfaces the kit carries.</summary>
        public int WallKinds { get; }

        /// <summary>How many roof surfaces the kit carries.</summary>
        public int RoofKinds { get; }

        /// <summary>
        /// The shrubs a site set for the place it is in, or what the borrowed kit carries where the
        /// site set none. Reading this instead of the kit means another site can never put its own
        /// shrubs into this hole.
        /// </summary>
        public int ShrubsFor(IHoleLayout layout)
        {
            var surveyed = layout as SurveyedHoleLayout;
            // A region that set zero shrubs counts as unset and falls through to the shrubs of the
            // Unknown region.
            if (surveyed != null && _shrubs.TryGetValue(CourseRegions.Resolve(surveyed.SurveyData), out var made) && made > 0)
                return made;
            return _otherShrubs;
        }

        /// <summary>
        /// The trees for the place a hole is in. A survey says which region it lies in, and only
        /// those trees belong there. A region with no trees of its own keeps the kit's trees.
        /// </summary>
        public Trees TreesFor(IHoleLayout layout)
        {
            var surveyed = layout as SurveyedHoleLayout;
            // Only a surveyed layout has a region; any other layout, or a region with no trees,
            // keeps the kit's own trees.
            if (surveyed != null && _regions.Count > 0
                && _regions.TryGetValue(CourseRegions.Resolve(surveyed.SurveyData), out var own))
                return own;
            return _own;
        }

        /// <summary>
        /// One kit is cached for the whole process; Of rebuilds it when a different kit is asked
        /// for or anything it read has changed.
        /// </summary>
        private static CourseKit s_kitOf;
        private static HolePlanKit s_kit;
        private static List<object> s_readFrom;

        /// <summary>The kit last pinned, or null before any site has been planned.</summary>
        public static HolePlanKit Last { get { return s_kit; } }

        /// <summary>
        /// Clears the cache at subsystem registration, so it does not outlive a play session when
        /// domain reload is turned off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetKit() { s_kitOf = null; s_kit = null; s_readFrom = null; }

        /// <summary>
        /// The kit planning reads, pinned once for the kit and reused for as long as nothing it was
        /// read from has changed.
        /// </summary>
        public static HolePlanKit Of(CourseKit kit)
        {
            if (kit == null) return null;
            // The snapshot is taken before the cache test, so a changed array or element is caught
            // even when the kit object is the same.
            var read = WhatIsRead(kit);
            if (s_kit != null && ReferenceEquals(s_kitOf, kit) && Same(s_readFrom, read)) return s_kit;
            var regions = new Dictionary<CourseRegion, Trees>();
            var shrubs = new Dictionary<CourseRegion, int>();
            var otherShrubs = 0;
            if (kit.regionalAssets != null)
            {
                foreach (CourseRegion region in System.Enum.GetValues(typeof(CourseRegion)))
                {
                    // Only the first set for a region is used; later duplicates for the same
                    // region are ignored.
                    var set = System.Array.Find(kit.regionalAssets, item => item != null && item.region == region);
                    if (set != null && set.trees != null && set.trees.Length > 0)
                        regions[region] = Trees.Of(set.trees);
                    // A region with a set but no shrubs is recorded as 0, which ShrubsFor treats
                    // as unset.
                    if (set != null) shrubs[region] = set.shrubs != null ? set.shrubs.Length : 0;
                }
                // Sets marked Unknown supply the shrub count for sites whose region has none of
                // its own.
                var other = System.Array.Find(kit.regionalAssets, item => item != null && item.region == CourseRegion.Auto);
                otherShrubs = other != null && other.shrubs != null ? other.shrubs.Length : 0;
            }
            var floor = ForestFloorLibrary.Load();
            var forestFloor = floor != null && (floor.needles != null || floor.leaves != null);
            var walls = kit.buildingWalls != null ? kit.buildingWalls.Length : 0;
            var roofs = kit.buildingRoofs != null ? kit.buildingRoofs.Length : 0;
            // The value is discarded; reading the property is what makes the trim library load
            // here.
            var trim = HouseDetails.Trim;   // force the trim library to load now, rather than discovering a missing one at the first house
            s_kit = new HolePlanKit(Trees.Of(kit.treePrefabs), regions,
                grass: kit.RoughTuft != null, shrubs: shrubs, otherShrubs: otherShrubs,
                forestFloor: forestFloor, wallKinds: walls, roofKinds: roofs);
            s_kitOf = kit;
            s_readFrom = read;
            return s_kit;
        }

        /// <summary>
        /// Lists every reference and flag that Of reads, in a fixed order, so that two snapshots
        /// can be compared item by item. Arrays and their elements are both added, so replacing an
        /// element in place still counts as a change.
        /// </summary>
        private static List<object> WhatIsRead(CourseKit kit)
        {
            var floor = ForestFloorLibrary.Load();
            var read = new List<object>
            {
                kit.treePrefabs, kit.regionalAssets, kit.RoughTuft != null, kit.buildingWalls, kit.buildingRoofs,
                floor, floor != null && floor.needles != null, floor != null && floor.leaves != null
            };
            // A change in the element count shifts every later item, so Same sees it as a change
            // through the count check.
            if (kit.treePrefabs != null) read.AddRange(kit.treePrefabs);
            if (kit.regionalAssets != null)
                foreach (var set in kit.regionalAssets)
                {
                    read.Add(set);
                    if (set != null)
                    {
                        read.Add(set.region);
                        read.Add(set.trees);
                        if (set.trees != null) read.AddRange(set.trees);
                        read.Add(set.shrubs);
                    }
                }
            return read;
        }

        private static bool Same(List<object> a, List<object> b)
        {
            // A null snapshot means nothing is cached yet, so the first call always rebuilds.
            if (a == null || b == null || a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (!ReferenceEquals(a[i], b[i]) && !Equals(a[i], b[i])) return false;
            return true;
        }

        /// <summary>The trees a run of a course may draw on, each with the vertical space it claims.</summary>
        public sealed class Trees
        {
            public Trees(string[] names, float[] heights, bool[] conifer, float[] crowns = null, ForestFloor.Kind[] floors = null)
            {
                Names = names ?? new string[0];
                Heights = heights ?? new float[Names.Length];
                Conifer = conifer ?? new bool[Names.Length];
                float fallbackCrown; ForestFloor.Kind unmeasured;
                // Asking ShapeOf about a null prefab gives the default crown and floor that
                // unmeasured trees receive.
                ForestFloor.ShapeOf(null, out fallbackCrown, out unmeasured);
                Crowns = crowns ?? Filled(Names.Length, fallbackCrown);
                Floors = floors ?? FilledKinds(Names.Length, unmeasured);
                // With no trees there is no palette, so callers must handle a null Palette.
                Palette = Names.Length > 0 ? TreePalette.For(Names, Heights, Conifer) : null;
            }

            /// <summary>How many trees of the course there are to choose among.</summary>
            public int Count { get { return Names.Length; } }

            public string[] Names { get; }

            public float[] Heights { get; }

            public bool[] Conifer { get; }

            /// <summary>How wide each tree spreads on the ground.</summary>
            public float[] Crowns { get; }

            /// <summary>What each tree carries on the ground around it.</summary>
            public ForestFloor.Kind[] Floors { get; }

            /// <summary>
            /// The palette measured once for these trees; every hole in the run is planned against this one.
            /// </summary>
            public TreePalette Palette { get; }

            /// <summary>
            /// Reads what is measurable about a set of tree prefabs from the prefabs themselves: the
            /// height from the collision shape's crown, whether the tree is dense enough to count as a
            /// conifer, and its crown and forest floor.
            /// </summary>
            public static Trees Of(GameObject[] prefabs)
            {
                int count = prefabs != null ? prefabs.Length : 0;
                var names = new string[count]; var heights = new float[count]; var conifer = new bool[count];
                var crowns = new float[count]; var floors = new ForestFloor.Kind[count];
                for (var i = 0; i < count; i++)
                {
                    names[i] = prefabs[i] != null ? prefabs[i].name : null;
                    // Trees with no TreeCollisionShape are taken as 12 m tall and not conifers.
                    heights[i] = 12f;
                    if (prefabs[i] != null && prefabs[i].TryGetComponent(out TreeCollisionShape shape))
                    {
                        // The top of the crown is crown centre plus half height, with at least 1
                        // m; for example 8 + 3 gives 11.
                        heights[i] = Mathf.Max(1f, shape.crownCenterHeight + shape.crownHalfHeight);
                        // A density above 1 counts as a conifer, so exactly 1 does not.
                        conifer[i] = shape.density > 1f;
                    }
                    ForestFloor.ShapeOf(prefabs[i], out crowns[i], out floors[i]);
                }
                return new Trees(names, heights, conifer, crowns, floors);
            }
        }

        private static float[] Filled(int count, float value)
        {
            var result = new float[count];
            for (var i = 0; i < count; i++) result[i] = value;
            return result;
        }

        private static ForestFloor.Kind[] FilledKinds(int count, ForestFloor.Kind kind)
        {
            var result = new ForestFloor.Kind[count];
            for (var i = 0; i < count; i++) result[i] = kind;
            return result;
        }
    }
}
