using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Placement of one obstacle target: its foot position, facing direction, top height and
    /// half width.
    /// </summary>
    public readonly struct ObstacleStage
    {
        public ObstacleStage(Vector3 foot, Vector3 forward, float topMeters, float halfWidthMeters)
        {
            Foot = foot;
            Forward = forward;
            TopMeters = topMeters;
            HalfWidthMeters = halfWidthMeters;
        }

        public Vector3 Foot { get; }
        public Vector3 Forward { get; }
        public float TopMeters { get; }
        public float HalfWidthMeters { get; }
        /// <summary>
        /// Forward rotated a quarter turn in the ground plane, ignoring Forward.y: forward (0,0,1)
        /// gives right (1,0,0).
        /// </summary>
        public Vector3 Right => new Vector3(Forward.z, 0f, -Forward.x);
    }
}
