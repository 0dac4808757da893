using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The bushes that grow around the trees the hole stands up, so that what
    /// runs off the high grass into the trees is a thicket.
    ///
    /// Only wild ground (rough and brush) carries the thicket, clear of
    /// buildings, lanes, drives and keep-clear bands. Where the spots go is
    /// decided once, as a <see cref="Planting"/>, which can be kept and used
    /// again, and only then are the bushes instantiated.
    /// </summary>
    public static class Understory
    {
        /// The most shrubs one course holds.
        public const int MaxShrubs = 420;

        private const float LineClearance = 15.0f;     // from any lane, drive or keep-clear band
        private const float GroundCheck = 3.5f;
        private const float Sunk = 0.06f;

        /// <summary>
        /// Plants the course's understory, or returns null when the hole
        /// carries no trees or the shrub set has no bushes in it.
        /// </summary>
        public static GameObject Build(BuiltHole hole, GameObject[] shrubs) => Build(hole, shrubs, null);

        /// <summary>
        /// Plants with a planting already settled for the hole, or settles it
        /// now. A planting made for a different number of shrubs is settled again.
        /// </summary>
        public static GameObject Build(BuiltHole hole, GameObject[] shrubs, Planting planting)
        {
            if (hole == null || hole.Terrain == null || hole.Layout == null || shrubs == null || shrubs.Length == 0)
            {
                return null;
            }

            // Only the shrub count is checked, so a planting is reused as long as that count
            // matches.
            if (planting == null || planting.Kinds != shrubs.Length)
            {
                var data = hole.Terrain.terrainData;
                var stands = data.treeInstances;
                if (stands.Length == 0)
                {
                    return null;
                }

                // How wide a shrub may stand to a tree, by the prototype the tree stands as.
                var protos = data.treePrototypes;
                var crowns = new float[protos.Length];
                for (var i = 0; i < protos.Length; i++)
                {
                    // Crown radius per tree prototype, read from its prefab.
                    ForestFloor.ShapeOf(protos[i].prefab, out crowns[i], out _);
                }

                planting = Plan(hole.Layout, stands, crowns, shrubs.Length, new TerrainGround(hole.Terrain), hole.Terrain.transform.position);
            }

            return Plant(hole, shrubs, planting);
        }

        /// <summary>
        /// Where the bushes go: up to two around each tree, within its crown,
        /// on wild ground and clear of every lane, drive and keep-clear band.
        /// </summary>
        public static Planting Plan(IHoleLayout layout, TreeInstance[] trees, float[] crowns, int shrubs, IHoleGround ground, Vector3 origin)
        {
            var planting = new Planting { Kinds = shrubs };
            if (layout == null || trees == null || trees.Length == 0 || crowns == null || shrubs <= 0 || ground == null)
            {
                return planting;
            }

            // A copy of the keep-clear bands.
            var clear = new List<Vector2[]>(layout.KeepClear);

            // Seeded from the layout, so the same course plans the same spots.
            var random = new System.Random(layout.Seed ^ 0x3b51a7);
            var spots = new List<Spot>();

            var world = ground.Size;
            foreach (var tree in trees)
            {
                // A tree whose prototype is out of range takes a 3.5 m crown.
                var crown = (tree.prototypeIndex >= 0 && tree.prototypeIndex < crowns.Length ? crowns[tree.prototypeIndex] : 3.5f) * tree.widthScale;

                for (var k = 0; k < 2; k++)
                {
                    // The first shrub by a tree is likelier than the second.
                    var odds = random.NextDouble();
                    // All five draws happen before the odds test. A rejected shrub therefore still
                    // uses its draws and leaves later trees unchanged.
                    var angle = (float)random.NextDouble() * Mathf.PI * 2.0f;
                    // Between 0.35 and 1.2 crowns from the trunk.
                    var reach = crown * (0.35f + 0.85f * (float)random.NextDouble());
                    var scale = 1.0f + 0.9f * (float)random.NextDouble();
                    var yaw = 360.0f * (float)random.NextDouble();
                    var kind = random.Next(shrubs);

                    if (odds > (k == 0 ? 0.62 : 0.3))
                    {
                        continue;
                    }

                    // Tree positions are normalized to the terrain, so multiplying by its size
                    // gives meters.
                    var x = tree.position.x * world.x + Mathf.Cos(angle) * reach;
                    var z = tree.position.z * world.z + Mathf.Sin(angle) * reach;

                    if (!OnWildGround(layout, x, z))
                    {
                        continue;
                    }

                    var clearance = TerrainDressing.DistanceToLines(new Vector2(x, z), clear);
                    if (clearance < LineClearance)
                    {
                        continue;
                    }

                    spots.Add(new Spot { X = x, Z = z, Scale = scale, Yaw = yaw, Prefab = kind, Key = clearance });
                }
            }

            // Past the limit, the spots kept are those with the least
            // clearance; ties keep the order they were planned in.
            if (spots.Count > MaxShrubs)
            {
                var order = new List<int>(spots.Count);
                for (var i = 0; i < spots.Count; i++)
                {
                    order.Add(i);
                }

                // List.Sort is not stable, so ties break on the original index to keep the result
                // repeatable.
                order.Sort((a, b) => spots[a].Key == spots[b].Key ? a.CompareTo(b) : spots[a].Key.CompareTo(spots[b].Key));

                var kept = new List<Spot>(MaxShrubs);
                for (var i = 0; i < MaxShrubs; i++)
                {
                    kept.Add(spots[order[i]]);
                }

                spots = kept;
            }

            planting.Spots = spots.ToArray();

            for (var i = 0; i < planting.Spots.Length; i++)
            {
                var spot = planting.Spots[i];
                // Heights are sampled only for kept spots, and each spot is sunk Sunk meters into
                // the ground.
                planting.Spots[i].Position = new Vector3(origin.x + spot.X, ground.SampleHeight(new Vector2(spot.X, spot.Z)) + origin.y - Sunk, origin.z + spot.Z);
            }

            return planting;
        }

        private static GameObject Plant(BuiltHole hole, GameObject[] shrubs, Planting planting)
        {
            if (planting.Spots.Length == 0)
            {
                return null;
            }

            var parent = new GameObject("Understory").transform;
            parent.SetParent(hole.Root.transform, false);

            foreach (var spot in planting.Spots)
            {
                var prefab = spot.Prefab >= 0 && spot.Prefab < shrubs.Length ? shrubs[spot.Prefab] : null;
                if (prefab == null)
                {
                    continue;
                }

                var shrub = UnityEngine.Object.Instantiate(prefab, spot.Position, Quaternion.Euler(0.0f, spot.Yaw, 0.0f), parent);
                // Scales the prefab's own scale rather than replacing it.
                shrub.transform.localScale = prefab.transform.localScale * spot.Scale;

                // Past its first LOD a shrub casts no shadow.
                var lod = shrub.GetComponent<LODGroup>();
                if (lod != null)
                {
                    var tiers = lod.GetLODs();
                    for (var t = 1; t < tiers.Length; t++)
                    {
                        foreach (var renderer in tiers[t].renderers)
                        {
                            if (renderer != null)
                            {
                                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            }
                        }
                    }
                }
            }

            GolfLog.Info("Course", "Understory: " + parent.childCount + " shrubs under the hole's trees.");
            return parent.gameObject;
        }

        private static bool OnWildGround(IHoleLayout layout, float x, float z)
        {
            // Spots within 1 m of the terrain edge, or inside a building, are rejected.
            if (x < 1.0f || z < 1.0f || x > layout.TerrainSize - 1.0f || z > layout.TerrainSize - 1.0f || layout.InBuilding(x, z))
            {
                return false;
            }

            if (!IsWild(layout.SurfaceAt(x, z)))
            {
                return false;
            }

            // The whole shrub has to stand on brush or in the rough.
            for (var i = 0; i < 6; i++)
            {
                // Six bearings 60° apart, each GroundCheck meters out.
                var bearing = i * Mathf.PI / 3.0f;
                if (!IsWild(layout.SurfaceAt(x + Mathf.Cos(bearing) * GroundCheck, z + Mathf.Sin(bearing) * GroundCheck)))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsWild(LannoRex.Physics.SurfaceType surface) =>
            surface == LannoRex.Physics.SurfaceType.Rough || surface == LannoRex.Physics.SurfaceType.Native;

        /// <summary>
        /// The understory's spots and which prefab each one is, before any
        /// bush has been instantiated.
        /// </summary>
        public sealed class Planting
        {
            /// <summary>
            /// Compared with shrubs.Length to decide whether a planting can be reused.
            /// </summary>
            public int Kinds;                           // how many shrubs the set holds
            public Spot[] Spots = new Spot[0];
        }

        /// <summary>
        /// One place a shrub stands: its position, angle and scale, and which
        /// prefab of the set it uses.
        /// </summary>
        public struct Spot
        {
            public float X;        // metres into the land
            public float Z;
            public float Scale;
            public float Yaw;
            public int Prefab;
            public float Key;      // distance to the nearest lane, drive or keep-clear band
            public Vector3 Position;
        }
    }
}
