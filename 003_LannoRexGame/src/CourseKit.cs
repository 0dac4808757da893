/*
 * Asset that gathers the terrain layers, materials, grass tufts, props and trees that dress each
 * hole, plus regional palettes chosen per course. RegionFor resolves a surveyed layout's region
 * from its survey data and picks the matching palette. UnderstoryFor falls back to the palette
 * marked Auto when that palette has no shrubs. The tuft properties prefer the fuller pack tufts
 * when they are set, and IsComplete checks for twelve non-null terrain layers, at least one tree
 * prefab and a flagstick.
 */
namespace LannoRex.Game
{
    /// <summary>
    /// The terrain, material and trees that dress every hole.
    /// </summary>
    [UnityEngine.CreateAssetMenu(menuName = "LannoRex/Course Kit", fileName = "CourseKit")]
    public sealed class CourseKit : UnityEngine.ScriptableObject
    {
        [UnityEngine.Tooltip("The render pipeline's terrain material (kept here so its shader is in the build).")]
        public UnityEngine.Material terrainMaterial;
        /// <summary>
        /// Serves as the rough's tuft whenever fullRoughTuft is unset.
        /// </summary>
        public UnityEngine.Texture2D grassTuft;
        [UnityEngine.Tooltip("Optional: a tuft of native grass gone to seed (straw, not green). Without it the tall grass wears the rough's tuft.")]
        public UnityEngine.Texture2D tallGrassTuft;
        [UnityEngine.Tooltip("Optional: Advanced Foliage Pack's fuller tuft of rough (Tools > LannoRex > Art > Use Advanced Foliage in Regional Palettes). With it the rough grows it, bigger and thicker, in place of grassTuft.")]
        public UnityEngine.Texture2D fullRoughTuft;
        /// <summary>
        /// Used only when fullRoughTuft is also set; otherwise the native grass takes tallGrassTuft
        /// even if this is assigned.
        /// </summary>
        [UnityEngine.Tooltip("Optional: the pack's dry tuft for the native grass, grown with fullRoughTuft.")]
        public UnityEngine.Texture2D fullTallTuft;
        [UnityEngine.Tooltip("A TerrainData saved with the grass prototypes on it, which every hole's terrain is copied from (Tools > LannoRex > Course > Build Hole Terrain Template). Without it grass shows as white squares in a built player.")]
        public UnityEngine.TerrainData holeTerrainTemplate;
        public UnityEngine.Material waterMaterial;
        public UnityEngine.Material cartPathMaterial;
        [UnityEngine.Tooltip("Optional: what the country round a real hole is drawn with (a plain lit material; the picture of the course is put on it at runtime).")]
        public UnityEngine.Material surroundingsMaterial;
        [UnityEngine.Tooltip("Optional: public roads beside a real course (asphalt). Without it they are drawn like cart paths.")]
        public UnityEngine.Material roadMaterial;

        [UnityEngine.Header("Props (origin on the ground, facing +Z)")]
        public UnityEngine.GameObject teeMarker;
        [UnityEngine.Tooltip("Optional: a broken wooden tee, left lying on a tee box (TeeBoxWear).")]
        public UnityEngine.GameObject brokenTee;
        /// <summary>
        /// Required, since IsComplete is false without it.
        /// </summary>
        public UnityEngine.GameObject flagstick;
        public UnityEngine.GameObject teeSign;
        public UnityEngine.GameObject bench;
        public UnityEngine.GameObject hazardStake;
        public UnityEngine.GameObject yardageDisc;

        /// <summary>
        /// Returns null for layouts that are not surveyed, when the palette array is null, or when
        /// no palette names the resolved region.
        /// </summary>
        public RegionalCourseAssets RegionFor(IHoleLayout layout)
        {
            if (!(layout is SurveyedHoleLayout surveyed) || regionalAssets == null)
            {
                return null;
            }
            var region = LannoRex.Core.CourseRegions.Resolve(surveyed.SurveyData);
            // The first match wins, so of two palettes for one region only the earlier is used;
            // null entries are skipped.
            return System.Array.Find(regionalAssets, item => item != null && item.region == region);
        }

        public UnityEngine.GameObject[] UnderstoryFor(IHoleLayout layout)
        {
            var assets = RegionFor(layout);
            // Falls back to the Auto palette both when no regional palette matched and when the
            // matched one has no shrubs.
            if ((assets == null || assets.shrubs == null || assets.shrubs.Length == 0) && regionalAssets != null)
            {
                assets = System.Array.Find(regionalAssets,
                    item => item != null && item.region == LannoRex.Core.CourseRegion.Auto);
            }
            // Never returns null: it gives an empty array when neither palette has a shrub array,
            // though an Auto palette with an empty array is returned as is.
            return assets == null || assets.shrubs == null ? new UnityEngine.GameObject[0] : assets.shrubs;
        }

        /// <summary>The rough's tuft, the fuller one when the kit has it (Tools > LannoRex > Art > Use Advanced
        /// Foliage in Regional Palettes).</summary>
        public UnityEngine.Texture2D RoughTuft =>
            fullRoughTuft != null ? fullRoughTuft : grassTuft;

        /// <summary>The native grass's tuft, likewise.</summary>
        public UnityEngine.Texture2D TallTuft =>
            fullRoughTuft != null && fullTallTuft != null ? fullTallTuft : tallGrassTuft;

        /// <summary>Whether the kit has been filled in (Tools > LannoRex > Course > Build Course Kit).</summary>
        public bool IsComplete => terrainLayers != null && terrainLayers.Length == 12
            && System.Array.TrueForAll(terrainLayers, layer => layer != null)
            && treePrefabs != null && treePrefabs.Length > 0 && flagstick != null;

        /// <summary>
        /// IsComplete requires exactly 12 entries, none of them null.
        /// </summary>
        [UnityEngine.Tooltip("In TerrainPainting's layer order (tee light/dark, fairway light/dark, rough A/B, green light/dark, bunker, water bed, cart path, native grass).")]
        public UnityEngine.TerrainLayer[] terrainLayers = new UnityEngine.TerrainLayer[0];
        /// <summary>
        /// IsComplete requires at least one entry.
        /// </summary>
        [UnityEngine.Tooltip("Tree species, each with a TreeCollisionShape (conifers first, as TerrainDressing expects).")]
        public UnityEngine.GameObject[] treePrefabs = new UnityEngine.GameObject[0];
        /// <summary>
        /// Defaults to empty, and RegionFor returns null while it is null or holds no matching
        /// region.
        /// </summary>
        [UnityEngine.Tooltip("Regional procedural palettes. Empty palettes fall back to the original trees.")]
        public RegionalCourseAssets[] regionalAssets = new RegionalCourseAssets[0];

        [UnityEngine.Tooltip("Optional: the walls of the buildings beside a real course, a few colors of the same wall (windows and all). Without them no buildings are raised.")]
        public UnityEngine.Material[] buildingWalls = new UnityEngine.Material[0];
        [UnityEngine.Tooltip("Optional: their roofs, a few colors.")]
        public UnityEngine.Material[] buildingRoofs = new UnityEngine.Material[0];

        [UnityEngine.Tooltip("Optional: whole tees, the odd one left standing in a tee box.")]
        public UnityEngine.GameObject[] tees = new UnityEngine.GameObject[0];
    }
}
