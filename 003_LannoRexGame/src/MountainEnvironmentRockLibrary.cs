/*
 * An asset holding mountain terrain layers and prop prefab lists. TerrainLayersFor copies a
 * twelve-layer terrain set and puts this asset's native and water-bed layers into their fixed
 * slots, where those layers are assigned.
 */
using System;
using UnityEngine;

namespace LannoRex.Game
{
    public sealed class MountainEnvironmentRockLibrary : ScriptableObject
    {
        public TerrainLayer rockyRoughA;
        public TerrainLayer rockyRoughB;
        public TerrainLayer rockyNative;
        public TerrainLayer rockyWaterBed;

        public TerrainLayer[] TerrainLayersFor(TerrainLayer[] baseline)
        {
            // Null, or any length other than twelve, is returned as given, because the slots
            // replaced below are fixed indices.
            if (baseline == null || baseline.Length != 12)
            {
                return baseline;
            }

            // Array Clone is shallow, so the baseline array itself is never written.
            TerrainLayer[] layers = (TerrainLayer[])baseline.Clone();
            if (rockyNative != null)
            {
                layers[11] = rockyNative;
            }
            if (rockyWaterBed != null)
            {
                layers[9] = rockyWaterBed;
            }
            return layers;
        }

        public GameObject[] rocks = Array.Empty<GameObject>();
        public GameObject[] environmentProps = Array.Empty<GameObject>();
        public GameObject[] groundPlants = Array.Empty<GameObject>();
        public GameObject[] backgroundTerrains = Array.Empty<GameObject>();
        public GameObject[] gardenShrubs = Array.Empty<GameObject>();
    }
}
