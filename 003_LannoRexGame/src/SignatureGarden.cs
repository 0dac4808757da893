/*
 * Places garden shrub prefabs on the terrain of the one surveyed hole whose survey source id
 * matches a fixed value, under a new child of the hole's root. It returns that parent, or null
 * when the hole is a different one or no shrub prefabs load.
 */
using UnityEngine;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>Garden shrubs on the signature hole.</summary>
    /// <remarks>
    /// Visual only: no colliders. Where the shrubs go is decided by LannoRex.Core.SignatureHole;
    /// this only places them.
    /// </remarks>
    public static class SignatureGarden
    {
        public const string RootName = "Garden";

        public static GameObject Build(BuiltHole built)
        {
            if (built == null || built.Terrain == null || built.Root == null) return null;
            var local = built.Layout as SurveyedHoleLayout;
            // Layouts that are not surveyed, or come from another survey, get no garden.
            if (local == null || local.SurveyData == null || local.SurveyData.sourceId != "home-nine/signature") return null;

            var gardens = Resources.Load<MountainEnvironmentRockLibrary>("LannoRex/MountainEnvironmentRockLibrary");
            var shrubs = gardens != null ? gardens.gardenShrubs : null;
            if (shrubs == null || shrubs.Length == 0) return null;

            var root = new GameObject(RootName);
            root.transform.SetParent(built.Root.transform, false);

            var terrain = built.Terrain;
            var origin = terrain.transform.position;
            var spots = SignatureHole.GardenSpots();
            for (int i = 0; i < spots.Count; i++)
            {
                var spot = spots[i];
                // spot[3] picks the prefab, wrapped by the shrub count: 5 with 3 shrubs picks
                // index 2.
                var prefab = shrubs[(int)spot[3] % shrubs.Length];
                if (prefab == null) continue;
                var xz = local.ToTerrain(spot[0], spot[1]);
                // placement is relative to the terrain, not absolute
                var position = new Vector3(origin.x + xz.x, 0f, origin.z + xz.y);
                // SampleHeight is relative to the terrain, so origin.y is added back; the base
                // sinks 0.05 m below the surface.
                position.y = terrain.SampleHeight(position) + origin.y - 0.05f;
                var instance = Object.Instantiate(prefab, position,
                    Quaternion.Euler(0f, (i * 137.5f) % 360f, 0f), root.transform);
                // spot[2] multiplies the prefab's own scale.
                instance.transform.localScale = prefab.transform.localScale * (float)spot[2];
                foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            return root;
        }
    }
}
