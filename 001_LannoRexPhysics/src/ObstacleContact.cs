using LannoRex.Core;

namespace LannoRex.Physics {
    /// <summary>
    /// One collision in a sub-step: which obstacle was hit, where the ball
    /// ended up, and how fast it was moving before the hit.
    /// </summary>
    public readonly struct ObstacleContact {
        /// <summary>
        /// KeepsRoll and Holds default to false so hard hits need only the first four values.
        /// </summary>
        public ObstacleContact(ObstacleKind kind, int obstacleId, Vec3 position, double speedBefore, bool keepsRoll = false, bool holds = false) {
            Kind = kind; ObstacleId = obstacleId; Position = position; SpeedBefore = speedBefore; KeepsRoll = keepsRoll; Holds = holds;
        }
        public ObstacleKind Kind { get; }
        public int ObstacleId { get; }
        public Vec3 Position { get; }
        public double SpeedBefore { get; }
        /// <summary>The contact was a soft roll along the obstacle rather than a hard hit.</summary>
        public bool KeepsRoll { get; }
        /// <summary>The ball was stopped dead and held in place.</summary>
        public bool Holds { get; }
    }
}
