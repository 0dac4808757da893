/*
 * Declares what a hole layout exposes: par, seed and terrain size, green and pin positions with a
 * way to recut the pin, polylines for line of play, keep-clear zones, cart paths and
 * out-of-bounds, plus water, roads and bunker faces. Point queries cover woods, canopy, buildings,
 * removed trees, out of bounds, penalty areas, surfaces, heights and water level. Per-tee queries
 * give position, forward direction, length and aim point, and height and surface grids are built
 * at a chosen resolution.
 */
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    public interface IHoleLayout
    {
        int Par { get; }
        int Seed { get; }
        float TreeDensity { get; }
        float TerrainSize { get; }
        float TerrainHeight { get; }
        Vector2 GreenCenter { get; }
        Vector2 Pin { get; }
        Vector2 UsualPin { get; }
        PinSheet Pins { get; }
        void CutAt(Vector2 spot, PinChoice @with);
        PinChoice CutWith { get; }
        Vector2[] LineOfPlay { get; }
        IReadOnlyList<Vector2[]> KeepClear { get; }
        IReadOnlyList<Vector2[]> CartPaths { get; }
        IReadOnlyList<WaterBody> Waters { get; }
        IReadOnlyList<WaterRibbon> Streams { get; }
        IReadOnlyList<RoadRun> Roads { get; }
        IReadOnlyList<RoadRun> Driveways { get; }
        IReadOnlyList<BunkerFaceProfile> BunkerFaces { get; }
        FeatureTree[] FeatureTrees { get; }
        bool HasMappedWoods { get; }
        bool InWoods(float x, float z);
        float CanopyAt(float x, float z);
        float CanopyPercentAt(float x, float z);
        bool InBuilding(float x, float z);
        bool IsTreeRemoved(float x, float z);
        bool OutOfBounds(float x, float z);
        IReadOnlyList<Vector2[]> OutOfBoundsLines { get; }
        PenaltyAreaMarking PenaltyAreaAt(float x, float z);
        bool OpenLandscape { get; }
        Vector2 TeePosition(TeeSet tees);
        Vector2 TeeForwardOf(TeeSet tees);
        float LengthFrom(TeeSet tees);
        Vector2 AimPointFrom(TeeSet tees);
        bool PointShortOfGreen(float meters, out Vector2 point);
        /// <summary>
        /// The unit defaults to yards when the caller passes none.
        /// </summary>
        string Describe(DistanceUnit unit = DistanceUnit.Yards);
        float[,] BuildHeights(int resolution);
        byte[,] BuildSurfaces(int resolution);
        SurfaceType SurfaceAt(float x, float z);
        float HeightAt(float x, float z);
        float WaterLevelAt(float x, float z);
    }
}
