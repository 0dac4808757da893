/*
 * Scatters shrubs, rocks and ground plants over a hole's terrain, and also landmark props when the
 * RockyMountains library supplies them, parenting every instance under one new child of the hole's
 * root. Candidate spots and choices come from a System.Random seeded from the layout's seed, so
 * one seed always yields the same sequence of candidates. A candidate must lie in woods or rough,
 * outside buildings, a per-kind distance from the layout's keep-clear lines, and ringed by native
 * or rough surface. Tries stop after 900 attempts or 160 placements; the clusters added around
 * ground plants do not count toward the 160.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Background plants, trees and rocks for regional courses, placed on terrain with a keep-clear set for play features.</summary>
    public static class RegionalScenery
    {
        public static void Build(BuiltHole hole, RegionalCourseAssets palette)
        {
            var layout = hole.Layout;
            var rocks = palette.rocks;
            var props = (GameObject[])null;
            var ground = palette.groundCover;
            // In that region a library loaded from Resources may replace the rock, ground-plant
            // and prop pools, but only with non-empty arrays; otherwise the palette pools stay,
            // and props stays null so no props are placed.
            if (palette.region == LannoRex.Core.CourseRegion.RockyMountains)
            {
                var provider = Resources.Load<MountainEnvironmentRockLibrary>("LannoRex/MountainEnvironmentRockLibrary");
                if (provider != null && provider.rocks != null && provider.rocks.Length > 0) rocks = provider.rocks;
                if (provider != null && provider.environmentProps != null && provider.environmentProps.Length > 0) props = provider.environmentProps;
                if (provider != null && provider.groundPlants != null && provider.groundPlants.Length > 0) ground = provider.groundPlants;
            }
            var scenery = new GameObject("Regional background vegetation and rocks").transform;
            scenery.SetParent(hole.Root.transform, false);
            var random = new System.Random(layout.Seed ^ 0x624713);
            var keepClear = new List<Vector2[]>(layout.KeepClear);
            int placed = 0;
            for (int i = 0; i < 900 && placed < 160; i++)
            {
                // The 8 m margin keeps candidates off the terrain border: with a TerrainSize of
                // 200, x and z span 8 to 192.
                float x = 8f + (float)random.NextDouble() * (layout.TerrainSize - 16f);
                float z = 8f + (float)random.NextDouble() * (layout.TerrainSize - 16f);
                // The kind is chosen by try index, not by the random stream: every seventh try is
                // a rock, tries where i % 13 == 5 are props, and the remaining multiples of three
                // are ground plants, with shrubs otherwise; for example, i = 5 is a prop and i =
                // 21 a rock.
                bool rock = i % 7 == 0;
                bool environmentProp = !rock && props != null && i % 13 == 5; // special landmarks are rarer than stones and the regular props
                bool groundPlant = !rock && !environmentProp && i % 3 == 0 && ground != null && ground.Length > 0;
                var pool = rock ? rocks : environmentProp ? props : groundPlant ? ground : palette.shrubs;
                if (pool == null || pool.Length == 0 || layout.InBuilding(x, z)) continue;
                if (!(layout.InWoods(x, z) || layout.SurfaceAt(x, z) == LannoRex.Physics.SurfaceType.Rough)) continue; // stray trees and rocks stay off the turf
                // Rocks from the mountain library need only 28 m of room from keep-clear lines,
                // against 55 m for palette rocks; the test compares array references.
                float clearance = rock ? rocks != palette.rocks ? 28f : 55f : environmentProp ? 18f : groundPlant ? 14f : 32f;
                if (TerrainDressing.DistanceToLines(new Vector2(x, z), keepClear) < clearance) continue;
                bool clear = true;
                // Eight probes at 45° steps, on a circle of 14 m for rocks down to 4 m for ground
                // plants, must all land on native or rough surface.
                for (int ring = 0; ring < 8; ring++)
                {
                    float angle = ring * Mathf.PI * 0.25f;
                    float r = rock ? 14f : environmentProp ? 6f : groundPlant ? 4f : 8f;
                    var surface = layout.SurfaceAt(x + Mathf.Cos(angle) * r, z + Mathf.Sin(angle) * r);
                    if (surface != LannoRex.Physics.SurfaceType.Native && surface != LannoRex.Physics.SurfaceType.Rough) { clear = false; break; }
                }

                if (!clear) continue;
                // A null prefab entry spends the try without counting toward the cap.
                var prefab = pool[random.Next(pool.Length)];
                if (prefab == null)
                {
                    continue;
                }
                // The last argument is a per-kind vertical offset: -0.14 for rocks, -0.06 for
                // props, and -0.03 for the rest.
                var position = RuntimeHoleBuilder.OnTerrain(hole.Terrain, new Vector2(x, z), rock ? -0.14f : environmentProp ? -0.06f : -0.03f);
                var instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), scenery);
                // This multiplies the prefab's own scale by a factor from 0.65 to 1.35.
                instance.transform.localScale *= 0.65f + (float)random.NextDouble() * 0.7f;
                placed++;

                if (groundPlant) // a native bed is a handful of plantings, not one spear thrown in a bare angle of wood
                {
                    // Between two and five extra copies of the same prefab land 0.6 to 2 m from
                    // the first; each copy is checked only for surface and buildings, not for
                    // clearance or the probe ring.
                    int extra = 2 + random.Next(4);
                    for (int c = 0; c < extra; c++)
                    {
                        float bearing = (float)random.NextDouble() * Mathf.PI * 2f;
                        float reach = 0.6f + (float)random.NextDouble() * 1.4f;
                        float cx = x + Mathf.Cos(bearing) * reach, cz = z + Mathf.Sin(bearing) * reach;
                        var beside = layout.SurfaceAt(cx, cz);
                        if (beside != LannoRex.Physics.SurfaceType.Rough && beside != LannoRex.Physics.SurfaceType.Native) continue;
                        if (layout.InBuilding(cx, cz)) continue;
                        var at = RuntimeHoleBuilder.OnTerrain(hole.Terrain, new Vector2(cx, cz), -0.03f);
                        UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), scenery)
                             .transform.localScale *= 0.6f + (float)random.NextDouble() * 0.6f;
                    }
                }
            }
        }
    }
}
