using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The ground of a hole read back out of its terrain: heights and normals as the terrain
    /// itself reports them.
    /// </summary>
    public sealed class TerrainGround : IHoleGround
    {
        private readonly Terrain _terrain;
        private readonly TerrainData _data;

        private readonly Vector3 _origin;

        public TerrainGround(Terrain terrain)
        {
            _terrain = terrain;
            // The terrain's data and position are read once; moving the terrain later does not
            // update the origin.
            _data = terrain.terrainData;
            _origin = terrain.transform.position;
            Size = _data.size;
        }

        public Vector3 Size { get; }
        /// <summary>
        /// local is relative to the terrain's corner; y of the vector stands for world z.
        /// </summary>
        public float SampleHeight(Vector2 local) { return _terrain.SampleHeight(_origin + new Vector3(local.x, 0f, local.y)); }
        public float InterpolatedHeight(float u, float v) { return _data.GetInterpolatedHeight(u, v); }
        public Vector3 InterpolatedNormal(float u, float v) { return _data.GetInterpolatedNormal(u, v); }
    }
}
