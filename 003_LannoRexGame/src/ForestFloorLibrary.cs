using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The two litter materials, held in one shared asset.
    /// </summary>
    public sealed class ForestFloorLibrary : ScriptableObject
    {
        /// <summary>
        /// Where the asset is loaded from by Resources.
        /// </summary>
        public const string ResourcePath = "LannoRex/ForestFloorLibrary";

        /// <summary>
        /// A null material removes that kind of floor and all its trees.
        /// </summary>
        [Tooltip("Under conifers (LannoRex/ForestFloor shader).")]
        public Material needles;

        [Tooltip("Under broadleaves (LannoRex/ForestFloor shader).")]
        public Material leaves;

        /// <summary>
        /// Null where the asset is not present.
        /// </summary>
        public static ForestFloorLibrary Load()
        {
            // Returns null if no asset sits at this path. Build treats that as no floor.
            return Resources.Load<ForestFloorLibrary>(ResourcePath);
        }
    }
}
